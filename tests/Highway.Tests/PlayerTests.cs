/*
 * Tests the local player in a match, covering movement, camera, view model, network variables, HUD
 * and sounds. Each test reaches the match through Deploy and then holds or taps keys, moves the
 * mouse and steps the engine. It measures the transform, camera, CharacterController, network
 * variables, GUISystem's drawn elements and AudioSystem's one-shots. Deploy fills the pc, combat
 * and cam fields, so tests call it before touching them. Profile, NetworkMenu and Content values
 * that should shape the spawned player are set before that call. Speed and Moved turn flattened
 * position change over a timed wait into ground speed. Shots collects sounds frame by frame
 * because OneShots holds only the latest frame's. AddTeammate provides a second player for checks
 * of how someone else looks and sounds.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// The player in a match, from OPEN LOBBY and DEPLOY SQUAD on: movement, camera, skin, weapon
/// view model, HUD and sounds.
public class PlayerTests : SceneTest
{
    /// <summary>
    /// These three fields are filled by Deploy and stay null until it runs.
    /// </summary>
    private PlayerController pc;
    private PlayerCombat combat;
    private Camera cam;

    // Statics that start at their default value are not reset by EngineTest's type initialisers.
    private void Deploy()
    {
        // The same route a user takes: leave the title, open a lobby, deploy; the three-second
        // wait lets the player spawn before it is looked up.
        Key(KeyCode.Space);
        Click("OPEN LOBBY");
        Engine.Step(3);
        Click("DEPLOY SQUAD");
        Engine.Wait(3f);
        // Found once right after deploy, before any teammate is added, so pc refers to the local
        // player.
        pc = Object.FindFirstObjectByType<PlayerController>();
        combat = pc.GetComponent<PlayerCombat>();
        cam = pc.GetComponentInChildren<Camera>();
    }

    /// <summary>
    /// Keys stay down across every following step until Release is called.
    /// </summary>
    private static void Hold(params KeyCode[] keys) { foreach (var k in keys) Input.Press(k); }
    private static void Release(params KeyCode[] keys) { foreach (var k in keys) Input.Release(k); }

    /// <summary>
    /// Height is dropped so jumps and vaults do not count toward ground speed.
    /// </summary>
    private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

    /// Settled ground speed with the keys held; then they are let go and the player stops.
    private float Speed(params KeyCode[] keys)
    {
        Hold(keys);
        // Holding for 1.5 s first lets the speed settle; the half-second window after that gives
        // the speed. For example, 1.5 m covered in 0.5 s gives 3 m/s.
        Engine.Wait(1.5f);
        Vector3 a = Flat(pc.transform.position);
        Engine.Wait(0.5f);
        float speed = Vector3.Distance(a, Flat(pc.transform.position)) / 0.5f;
        Release(keys);
        // One second at rest, so the next measurement also starts from a stop.
        Engine.Wait(1f);
        return speed;
    }

    private float Moved(float seconds)
    {
        Vector3 a = Flat(pc.transform.position);
        Engine.Wait(seconds);
        return Vector3.Distance(a, Flat(pc.transform.position));
    }

    private static List<AudioSystem.OneShot> Shots(int frames)
    {
        var all = new List<AudioSystem.OneShot>();
        // Each frame's one-shots are copied before the next step replaces them.
        for (int i = 0; i < frames; i++) { Engine.Step(1); all.AddRange(AudioSystem.OneShots); }
        return all;
    }

    /// <summary>
    /// The mouse delta applies to exactly one step.
    /// </summary>
    private static void Look(float dx, float dy) { Input.SetMouseDelta(new Vector2(dx, dy)); Engine.Step(1); }

    [Fact]
    public void MouseLookUsesTheProfileSensitivityAndAimingSlowsIt()
    {
        EconomyManager.Profile.mouseSens = 3f;
        Deploy();
        Look(100f, 0f);
        // At sensitivity 3, a delta of 100 turns the player 30 degrees: 100 × 3 × 0.1.
        Assert.Equal(30f, pc.transform.eulerAngles.y, 2);

        Hold(KeyCode.Mouse1);
        Engine.Step(2);
        Assert.True(combat.isADS);
        Look(100f, 0f);
        // While aiming, the same delta turns only 13.5 degrees, 0.45 of the hip-fire turn.
        Assert.Equal(30f + 13.5f, pc.transform.eulerAngles.y, 2);
        Release(KeyCode.Mouse1);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void WalkingSpeedFollowsItsRules()
    {
        Deploy();
        // Walking is 3 m/s. Backwards is 0.75 of that, strafing 0.85, and walking while aiming
        // 0.6.
        Assert.Equal(3f, Speed(KeyCode.W), 1);
        Assert.Equal(3f * 0.75f, Speed(KeyCode.S), 1);
        Assert.Equal(3f * 0.85f, Speed(KeyCode.A), 1);
        Assert.Equal(3f * 0.6f, Speed(KeyCode.W, KeyCode.Mouse1), 1);

        combat.currentHP.Value = 40f;
        // Low health slows the walk: 0.8 of full speed at 40 HP and 0.55 at 20 HP. Health is set
        // back to 100 afterwards so later measurements are unaffected.
        Assert.Equal(3f * 0.8f, Speed(KeyCode.W), 1);
        combat.currentHP.Value = 20f;
        Assert.Equal(3f * 0.55f, Speed(KeyCode.W), 1);
        combat.currentHP.Value = 100f;

        combat.currentHunger.Value = 0f;
        // Empty hunger slows the walk to 0.6 of normal.
        Assert.Equal(3f * 0.6f, Speed(KeyCode.W), 1);
        combat.currentHunger.Value = 100f;

        NetworkMenu.MutatorIncreasedSpeed = true;
        // The increased-speed mutator raises the walk to 4.5 m/s, 1.5 times normal.
        Assert.Equal(4.5f, Speed(KeyCode.W), 1);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SprintDrainsStaminaUntilExhaustedAndItComesBack()
    {
        Deploy();
        Hold(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1.5f);
        Assert.True(pc.isSprinting);
        Assert.Equal(4.5f, Moved(0.5f) / 0.5f, 1);
        // After 2 s of sprinting (1.5 s plus 0.5 s), stamina is 100 − 18 × 2 = 64, which is a
        // drain of 18 per second.
        Assert.Equal(100f - 18f * 2f, pc.currentStamina, 0);
        Engine.Wait(4f);
        // By 6 s the 100 points are spent (100 / 18 is about 5.6 s), and sprinting stops even
        // though Shift is still held.
        Assert.True(pc.isStaminaExhausted);
        Assert.False(pc.isSprinting);
        Engine.Wait(1f);
        // While exhausted, the player moves at walking speed, 3 m/s.
        Assert.Equal(3f, Moved(0.5f) / 0.5f, 1);

        Release(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1f);
        // Exhaustion lasts longer than 1 s of rest but ends by 2.5 s, with at least 25 stamina
        // back.
        Assert.True(pc.isStaminaExhausted);
        Engine.Wait(1.5f);
        Assert.False(pc.isStaminaExhausted);
        Assert.True(pc.currentStamina >= 25f);
    }

    [Fact]
    public void LeftControlCrouchesAndSlidesOutOfASprint()
    {
        Deploy();
        Key(KeyCode.LeftControl);
        Assert.True(pc.isCrouching);
        // Crouching walks at 1.5 m/s. The controller shrinks from 2 m to 0.52 of that, 1.04 m, and
        // the camera sits at the same 1.04.
        Assert.Equal(1.5f, Speed(KeyCode.W), 1);
        Assert.Equal(1.04f, cam.transform.localPosition.y, 2);
        Assert.Equal(2f * 0.52f, pc.GetComponent<CharacterController>().height, 1);
        Key(KeyCode.LeftControl);
        Assert.False(pc.isCrouching);

        Hold(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1f);
        float stamina = pc.currentStamina;
        // Pressing Control during a sprint starts a slide instead of a plain crouch. The slide
        // costs 20 stamina, plays the vault sound and moves faster than 5 m/s.
        CommandShell.PressKey(KeyCode.LeftControl);
        Assert.True(pc.isSliding);
        Assert.Equal(stamina - 20f, pc.currentStamina, 0);
        Assert.Contains(AudioSystem.OneShots, s => s.clip.name == "action_Vault");
        Assert.True(Moved(0.25f) / 0.25f > 5f);
        // The slide is over by 0.85 s after it started, and it leaves the player crouched.
        Engine.Wait(0.6f);
        Assert.False(pc.isSliding);
        Assert.True(pc.isCrouching);
        Release(KeyCode.W, KeyCode.LeftShift);
    }

    [Fact]
    public void SpaceJumpsForStaminaThenWaitsOutTheCooldown()
    {
        Deploy();
        Key(KeyCode.Space);
        // A jump costs 15 stamina up front.
        Assert.Equal(100f - 15f, pc.currentStamina, 0);
        Engine.Step(10);
        // Ten steps after the jump the player is higher than 0.5 m, and one second later it is
        // back on the ground.
        Assert.True(pc.transform.position.y > 0.5f);
        Engine.Wait(1f);
        Assert.Equal(0f, pc.transform.position.y, 1);

        Key(KeyCode.Space);
        Engine.Step(10);
        // A jump right after landing is refused by the cooldown; 1.5 s later a jump works again.
        Assert.Equal(0f, pc.transform.position.y, 1);
        Engine.Wait(1.5f);
        Key(KeyCode.Space);
        Engine.Step(10);
        Assert.True(pc.transform.position.y > 0.5f);
        Engine.Wait(3f);

        Key(KeyCode.LeftControl);
        // While crouched, Space does not jump.
        Key(KeyCode.Space);
        Engine.Step(10);
        Assert.Equal(0f, pc.transform.position.y, 1);
    }

    [Fact]
    public void SpaceVaultsOntoALedgeAhead()
    {
        Deploy();
        var ledge = new GameObject("Ledge");
        // The box's top is at y 1.0 and it runs from z 1 to 2, so it sits directly ahead of a
        // player spawned near the origin facing +z.
        ledge.transform.position = new Vector3(0f, 0.5f, 1.5f);
        ledge.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 1f);

        CommandShell.PressKey(KeyCode.Space);
        Assert.Contains(AudioSystem.OneShots, s => s.clip.name == "action_Vault");
        Engine.Wait(0.5f);
        // The vault ends on top of the ledge, at y 1.05 and z beyond 1, and costs more than 10
        // stamina.
        Assert.Equal(1.05f, pc.transform.position.y, 1);
        Assert.True(pc.transform.position.z > 1f);
        Assert.True(pc.currentStamina < 90f);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void CameraLeansWidensOnSprintAndDipsOnLanding()
    {
        Deploy();
        Hold(KeyCode.Q);
        Engine.Wait(1f);
        // Holding Q moves the camera 0.4 to the left and rolls it 12 degrees; E mirrors the move
        // to +0.4.
        Assert.Equal(-0.4f, cam.transform.localPosition.x, 1);
        Assert.Equal(12f, cam.transform.localEulerAngles.z, 0);
        Release(KeyCode.Q);
        Hold(KeyCode.E);
        Engine.Wait(1f);
        Assert.Equal(0.4f, cam.transform.localPosition.x, 1);
        Release(KeyCode.E);
        Engine.Wait(1f);

        Hold(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1f);
        // PlayerCombat eases the same field of view back to 60 each frame, so the sprint's
        // +3.5 settles between the two.
        Assert.InRange(cam.fieldOfView, 61f, 63.5f);
        Release(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1f);
        // Once the sprint ends, the field of view settles back at 60.
        Assert.Equal(60f, cam.fieldOfView, 0);

        Key(KeyCode.Space);
        float lowest = float.MaxValue;
        var landing = new List<AudioSystem.OneShot>();
        // The lowest camera height is tracked over 60 single steps, and every sound played in that
        // time is kept.
        for (int i = 0; i < 60; i++)
        {
            landing.AddRange(Shots(1));
            lowest = Mathf.Min(lowest, cam.transform.localPosition.y);
        }
        // Landing dips the camera below its standing 1.7 and plays a step sound at 0.85 volume.
        Assert.True(lowest < 1.7f, "dip " + lowest);
        Assert.Contains(landing, s => s.clip.name.StartsWith("step_") && Mathf.Approximately(s.volume, 0.85f));
        Engine.Wait(1f);
        // Standing camera height is 1.76, which is 0.88 of the 2 m controller.
        Assert.Equal(1.76f, cam.transform.localPosition.y, 1);
    }

    [Fact]
    public void FootstepsPayMoneyAndRecordTheDistance()
    {
        Deploy();
        int money = EconomyManager.Profile.totalMoney;
        float stats = StatsDistance();
        float match = MatchDebriefManager.MatchDistance;
        Vector3 start = pc.transform.position;

        Hold(KeyCode.W);
        // 300 frames of walking, keeping only the step sounds.
        var steps = Shots(300).Where(s => s.clip.name.StartsWith("step_")).ToList();
        Release(KeyCode.W);
        Engine.Wait(1f);
        float walked = Vector3.Distance(start, pc.transform.position);

        // One step sound per full 1.4 m walked; for example, 8.5 m walked gives 6 steps.
        Assert.Equal((int)(walked / 1.4f), steps.Count);
        Assert.All(steps, s => Assert.Equal(0.6f, s.volume, 2));
        int paid = EconomyManager.Profile.totalMoney - money;
        // Each step pays between 10 and 30 money.
        Assert.InRange(paid, 10 * steps.Count, 30 * steps.Count);
        // Distance is credited step by step, so both totals can trail the distance walked by less
        // than one 1.4 m stride.
        Assert.InRange(StatsDistance() - stats, walked - 1.4f, walked);
        Assert.InRange(MatchDebriefManager.MatchDistance - match, walked - 1.4f, walked);
    }

    private float StatsDistance()
    {
        string path = System.IO.Path.Combine(DataPath, "stats.json");
        // Reads stats.json directly and returns 0 when the file does not exist yet.
        return System.IO.File.Exists(path) ? JsonUtility.FromJson<PlayerStatsData>(System.IO.File.ReadAllText(path)).totalDistanceMeters : 0f;
    }

    [Fact]
    public void ThePlayerCameraHasTheOnlyListener()
    {
        Deploy();
        Assert.Equal("PlayerLocalCamera", cam.name);
        Assert.Same(pc.transform, cam.transform.parent);
        // Exactly one AudioListener exists in the scene, and it sits on the player's camera.
        Assert.Same(cam.gameObject, Assert.Single(Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None)).gameObject);
    }

    [Fact]
    public void TheChosenOperatorsValuesAreApplied()
    {
        SkinData ghost = Highway.Play.Content.Operators[1];
        // The shared GHOST asset is changed and selected before Deploy, because the player takes
        // the operator's values when it spawns.
        ghost.scaleMultiplier = 1.2f;
        ghost.jumpStaminaCost = 20f;
        NetworkMenu.SelectedSkinIndex = 1;
        Deploy();

        Assert.Equal((3.3f, 5f, 1.8f), (pc.walkSpeed, pc.sprintSpeed, pc.crouchSpeed));
        Assert.Equal((130f, 15f, 20f), (pc.maxStamina, pc.staminaRegen, pc.jumpStaminaCost));
        Assert.Equal(1.2f, combat.aimSettleDuration);
        var cc = pc.GetComponent<CharacterController>();
        // The radius is rounded to two decimals before it is compared.
        Assert.Equal((2.4f, 0.42f), (cc.height, Mathf.Round(cc.radius * 100f) / 100f));
        // The camera sits at 0.88 of GHOST's 2.4 m controller height.
        Assert.Equal(2.4f * 0.88f, cam.transform.localPosition.y, 2);
        Assert.Equal((90f, 90f), (combat.currentHP.Value, combat.GetMaxHP()));
        // scaleMultiplier is applied to the body sprite's z scale.
        Assert.Equal(1.2f, pc.transform.Find("VisualSprite").localScale.z, 2);
        // The HUD shows the ghost's kit: a worn vest and the loose-round shotgun's reserves.
        Assert.True(Drawn("texture", "icon_Plate_Vest"));
        Assert.True(OnScreen("RES: 24 RND (1B)"));
        Assert.Equal(3.3f, Speed(KeyCode.W), 1);
    }

    [Fact]
    public void SkinCrouchAndWeaponAreKeptInNetworkVariables()
    {
        Deploy();
        var skin = pc.GetComponent<PlayerSkinManager>();
        Assert.Equal(0, skin.currentSkinIndex.Value);
        // The match starts with the M4 Carbine held.
        Assert.Equal("M4 Carbine", skin.currentWeaponName.Value.ToString());
        Assert.False(skin.isCrouchingNet.Value);

        Key(KeyCode.LeftControl);
        Assert.True(skin.isCrouchingNet.Value);
        Key(KeyCode.Alpha3);
        // Alpha3 switches to the pistol, and the name network variable changes once the switch
        // finishes.
        Engine.Wait(2f);
        Assert.Equal("P226 Pistol", skin.currentWeaponName.Value.ToString());
        // A name past 29 UTF-8 bytes (a Cyrillic letter takes two) goes out whole.
        Highway.Play.Content.Pistol.itemName = "Пистолет Макарова";
        // Renaming the shared pistol asset reaches the network variable after one step.
        Engine.Step(1);
        Assert.Equal("Пистолет Макарова", skin.currentWeaponName.Value.ToString());

        // A pick made in the menu during the match reaches the variable and the stats.
        NetworkMenu.SelectedSkinIndex = 1;
        Engine.Step(1);
        Assert.Equal(1, skin.currentSkinIndex.Value);
        // The walk speed changes to GHOST's 3.3 along with the index.
        Assert.Equal(3.3f, pc.walkSpeed);

        // The owner never sees its own body or held-weapon sprite.
        Assert.False(skin.playerSpriteRenderer.enabled);
        Assert.False(skin.weaponSpriteRenderer.enabled);
    }

    [Fact]
    public void AnotherPlayersBodyAnimatesAndHoldsItsWeapon()
    {
        Deploy();
        // The teammate is placed 3 m to the side of the local player.
        GameObject other = AddTeammate(new Vector3(3f, 0f, 0f)).gameObject;
        var skin = other.GetComponent<PlayerSkinManager>();
        Transform body = skin.playerSpriteRenderer.transform;
        Engine.Step(1);
        Assert.True(skin.playerSpriteRenderer.enabled);
        // A teammate with no weapon name shows its body but no weapon sprite.
        Assert.False(skin.weaponSpriteRenderer.enabled);

        skin.currentWeaponName.Value = "M4 Carbine";
        Assert.True(skin.weaponSpriteRenderer.enabled);
        Assert.Equal("icon_M4_Carbine", skin.weaponSpriteRenderer.sprite.texture.name);
        // Setting the name shows that weapon's icon, scaled to 0.35.
        Assert.Equal(Vector3.one * 0.35f, skin.weaponTransform.localScale);

        // Breathing at rest: the height swings a little around 1.
        var heights = new List<float>();
        // 90 steps of body height readings while the teammate stands still.
        for (int i = 0; i < 90; i++) { Engine.Step(1); heights.Add(body.localScale.y); }
        Assert.InRange(heights.Max() - heights.Min(), 0.01f, 0.05f);

        // Sprinting (6 m/s): steps squash the body and ghosts trail it.
        for (int i = 0; i < 30; i++) { other.transform.position += Vector3.forward * 0.1f; Engine.Step(1); }
        Assert.True(body.localScale.y < 0.97f);
        Assert.Contains(Engine.LiveObjects(), o => o.name == "GhostTrail");
        // The trails are gone within a second.
        Engine.Wait(1f);
        Assert.DoesNotContain(Engine.LiveObjects(), o => o.name == "GhostTrail");

        skin.isCrouchingNet.Value = true;
        Engine.Wait(1f);
        // A crouching teammate's body is drawn at 0.65 of its height.
        Assert.Equal(0.65f, body.localScale.y, 2);
        skin.isCrouchingNet.Value = false;

        // A hit flinches and reddens the body.
        other.GetComponent<PlayerCombat>().currentHP.Value -= 30f;
        Engine.Step(1);
        Assert.True(skin.playerSpriteRenderer.color.g < 0.5f);
        // The red tint fades back to plain white within 1.5 s.
        Engine.Wait(1.5f);
        Assert.Equal(Color.white, skin.playerSpriteRenderer.color);
        Assert.Empty(Engine.Exceptions);
    }

    /// <summary>
    /// The view model root under the camera; each test that uses it calls Deploy first.
    /// </summary>
    private Transform Holder() { return cam.transform.Find("ViewModel_Holder"); }

    [Fact]
    public void TheSkinsViewModelCarriesItsAttachmentsAndFlashesAtTheMuzzle()
    {
        // Equipped before Deploy, so the first view model built uses the skin.
        EconomyManager.Profile.SetEquippedWeaponSkinId("M4 Carbine", "m4_tiger");
        Deploy();
        Transform holder = Holder();
        // The view model's child is named View_<name>(<skin id>).
        Transform body = holder.Find("View_M4_Tiger(m4_tiger)");
        Assert.NotNull(body);
        Assert.Equal("icon_m4_tiger", body.GetComponent<SpriteRenderer>().sprite.texture.name);

        InventoryItem rifle = combat.GetActiveWeapon();
        // Slot 0 takes a sight and slot 1 a flashlight. The sight is mounted under Socket_Sight at
        // 0.07 scale, and the flashlight under Socket_Laser.
        rifle.attachments[0] = new InventoryItem(Highway.Play.Content.Sight, 0, 0);
        rifle.attachments[1] = new InventoryItem(Highway.Play.Content.Flashlight, 0, 0);
        Engine.Step(1);
        Transform sight = body.Find("Socket_Sight/Attachment_Sight");
        Assert.NotNull(sight);
        Assert.Equal(new Vector3(0.07f, 0.07f, 0.07f), sight.localScale);
        Assert.NotNull(body.Find("Socket_Laser/Attachment_Laser"));

        Vector3 muzzle = body.Find("Socket_Muzzle").position;
        // The muzzle position the component reports is the muzzle socket's world position.
        Assert.Equal(muzzle, pc.GetComponent<PlayerWeaponViewModel>().GetTrueMuzzlePosition());

        Engine.Wait(1f);
        Vector3 rest = holder.localPosition;
        // One frame of fire, measured from a settled rest pose.
        Hold(KeyCode.Mouse0);
        Engine.Step(1);
        Release(KeyCode.Mouse0);
        GameObject flash = Engine.LiveObjects().First(o => o.name == "MuzzleFlash_FX");
        Assert.True(flash.activeSelf);
        Assert.True(Vector3.Distance(muzzle, flash.transform.position) < 0.05f);
        // The flash appears at the muzzle and the holder kicks back by more than 0.01.
        Assert.True(holder.localPosition.z < rest.z - 0.01f, "kicked back");
        Engine.Step(3);
        // Three steps later the flash is hidden, and within a second the holder is back at rest.
        Assert.False(flash.activeSelf);
        Engine.Wait(1f);
        Assert.Equal(rest.z, holder.localPosition.z, 2);
    }

    [Fact]
    public void TheViewModelHidesForPanelsAndSwitching()
    {
        Deploy();
        Transform holder = Holder();
        Assert.NotNull(holder.Find("View_M4_Carbine(weapon_default)"));

        // Tab opens the inventory, which hides the holder and removes its weapon child. Closing
        // the inventory builds the child again.
        Key(KeyCode.Tab);
        Assert.True(TacticalInventoryUI.IsLocalOpen);
        Assert.False(holder.gameObject.activeSelf);
        Assert.Null(holder.Find("View_M4_Carbine(weapon_default)"));
        Key(KeyCode.Tab);
        Assert.True(holder.gameObject.activeSelf);
        Assert.NotNull(holder.Find("View_M4_Carbine(weapon_default)"));

        Key(KeyCode.Alpha3);
        // The holder stays hidden for the whole weapon switch.
        Assert.True(combat.isSwitching);
        Assert.False(holder.gameObject.activeSelf);
        Engine.Wait(2f);
        Assert.True(holder.gameObject.activeSelf);
        Assert.Equal(0, holder.childCount - 1); // the pistol has no view prefab: only MuzzlePoint
    }

    [Fact]
    public void TheViewModelSwaysBobsAndAvoidsWalls()
    {
        Deploy();
        Transform holder = Holder();
        Engine.Wait(1f);
        var hip = new Vector3(0.25f, -0.35f, 0.5f);
        // The settled hip-fire pose.
        Assert.True(Vector3.Distance(hip, holder.localPosition) < 0.01f);

        for (int i = 0; i < 10; i++) Look(50f, 0f);
        // Turning right sways the holder left, against the look.
        Assert.True(holder.localPosition.x < hip.x - 0.01f, "sway against the look");
        Engine.Wait(1f);

        Hold(KeyCode.W);
        var xs = new List<float>();
        for (int i = 0; i < 60; i++) { Engine.Step(1); xs.Add(holder.localPosition.x); }
        // Walking bobs the holder sideways by more than 0.02.
        Assert.True(xs.Max() - xs.Min() > 0.02f, "bob");
        Hold(KeyCode.LeftShift);
        Engine.Wait(1f);
        // Sprinting moves the holder to a lowered pose near (0.2, −0.6, 0.4).
        Assert.True(Vector3.Distance(new Vector3(0.2f, -0.6f, 0.4f), holder.localPosition) < 0.08f, "sprint pose");
        Release(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1.5f);

        var wall = new GameObject("Wall");
        // A wall 1 m in front of the player, facing the same way the player does.
        wall.transform.position = pc.transform.position + pc.transform.forward * 1f + Vector3.up;
        wall.transform.rotation = pc.transform.rotation;
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.2f);
        Engine.Wait(1f);
        // Near the wall the view model is pulled down more than 0.1 below hip height.
        Assert.True(holder.localPosition.y < hip.y - 0.1f, "pulled down from the wall");
        Assert.Empty(Engine.Exceptions);
    }

    private static bool Drawn(string kind, string text) { return GUISystem.Screen.Exists(e => e.kind == kind && e.text == text); }

    [Fact]
    public void TheHudShowsVitalsPortraitAndArmour()
    {
        Deploy();
        // The four vital bars carry tags drawn one letter per line.
        foreach (string tag in new[] { "H\nP", "S\nT\nM", "H\nU\nN", "H\n2\nO" }) Assert.True(Drawn("label", tag), tag);
        Assert.True(Drawn("texture", "portrait_default"));
        Assert.True(Drawn("label", "100"));

        combat.currentHP.Value = 60f;
        var inv = pc.GetComponent<TacticalInventoryUI>();
        // The helmet's fourth constructor argument, 3, shows as "x3" beside its icon.
        inv.equippedHelmet = new InventoryItem(Highway.Play.Content.Helmet, 0, 0, 3);
        Engine.Step(1);
        Assert.True(Drawn("label", "60"));
        Assert.True(Drawn("texture", "icon_Combat_Helmet"));
        Assert.True(Drawn("label", "x3"));

        // With the survival mutator on, the hunger and water bars are no longer drawn.
        NetworkMenu.MutatorDisableSurvival = true;
        Engine.Step(1);
        Assert.False(Drawn("label", "H\nU\nN"));
        Assert.False(Drawn("label", "H\n2\nO"));
    }

    [Fact]
    public void TheWeaponDockShowsSlotsCaliberModeQuickSlotsAndAmmo()
    {
        Deploy();
        // Empty attachment slots show their short labels. The dock also shows the caliber, the
        // fire mode, the quick-slot keys and the magazine count.
        foreach (string t in new[] { "SIG", "LAS", "MUZ", "5.56.45", "SEMI [1]", "[ G ]", "[ 4 ]", "[ 5 ]", "x100", "M4 CARBINE", "30", " / 30" })
            Assert.True(OnScreen(t), t);
        Assert.False(Drawn("label", "STO"));
        Assert.True(OnScreen("MAGS: 2 [ ■2 ▰0 ▱0 ▭0 ▢0 ]"));

        Key(KeyCode.X);
        // X changes the fire mode from semi to auto.
        Assert.True(OnScreen("AUTO [>>>]"));
        InventoryItem rifle = combat.GetActiveWeapon();
        rifle.attachments[0] = new InventoryItem(Highway.Play.Content.Sight, 0, 0);
        Engine.Step(1);
        Assert.False(Drawn("label", "SIG"));
        // A fitted sight replaces its slot label with the item's icon.
        Assert.True(Drawn("texture", "icon_Red_Dot_Sight"));

        var inv = pc.GetComponent<TacticalInventoryUI>();
        // With every weapon slot empty, the dock shows the unarmed text and no caliber.
        inv.equippedPrimary = inv.equippedSecondary = inv.equippedPistol = null;
        Engine.Step(2);
        Assert.True(OnScreen("UNARMED // NO WEAPON"));
        Assert.False(OnScreen("5.56.45"));
    }

    [Fact]
    public void TheCentreWidgetsShowSwitchingReloadingHealingAndRevive()
    {
        Deploy();
        Key(KeyCode.Alpha3);
        // Each action shows its centre text only while it lasts: the switch, the reload and the
        // healing.
        Assert.True(OnScreen("SWITCHING GEAR"));
        Engine.Wait(2f);
        Assert.False(OnScreen("SWITCHING GEAR"));
        Key(KeyCode.R);
        Assert.True(OnScreen("RELOADING SERVICE WEAPON"));
        Engine.Wait(3f);
        Assert.False(OnScreen("RELOADING"));

        combat.currentHP.Value = 50f;
        // With health below full, Alpha4 starts medical care.
        Key(KeyCode.Alpha4);
        Assert.True(OnScreen("APPLYING MEDICAL CARE"));
        Engine.Wait(4f);
        Assert.False(OnScreen("APPLYING MEDICAL CARE"));

        // A downed teammate 1.5 m ahead brings up the revive prompt.
        PlayerCombat mate = AddTeammate(pc.transform.position + pc.transform.forward * 1.5f);
        mate.isDowned.Value = true;
        Engine.Step(2);
        Assert.True(OnScreen("HOLD [ F ] TO REVIVE OPERATIVE"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TheCrosshairShowsForALaserAtTheHipOrASightThatKeepsItInAds()
    {
        Deploy();
        InventoryItem rifle = combat.GetActiveWeapon();
        Assert.False(OnScreen("[ + ]"));
        rifle.attachments[1] = new InventoryItem(Highway.Play.Content.Flashlight, 0, 0);
        Engine.Step(1);
        // A flashlight in slot 1 does not add a crosshair; an item with the Laser archetype does.
        Assert.False(OnScreen("[ + ]"));

        ItemData laser = ScriptableObject.CreateInstance<ItemData>();
        laser.itemName = "Laser";
        laser.attachmentArchetype = AttachmentArchetype.Laser;
        rifle.attachments[1] = new InventoryItem(laser, 0, 0);
        Engine.Step(1);
        Assert.True(OnScreen("[ + ]"));
        Hold(KeyCode.Mouse1);
        Engine.Step(2);
        // Aiming hides the laser's crosshair, and adding the sight brings it back while still
        // aiming.
        Assert.False(OnScreen("[ + ]"));

        rifle.attachments[0] = new InventoryItem(Highway.Play.Content.Sight, 0, 0);
        Engine.Step(1);
        Assert.True(OnScreen("[ + ]"));
        Release(KeyCode.Mouse1);
    }

    [Fact]
    public void TheHudReadsOutDistanceAndOnF3TheSpeed()
    {
        Deploy();
        // The distance readout starts at "0 M", and F3 toggles the velocity and modifier lines.
        Assert.True(Drawn("label", "0 M"));
        Assert.False(OnScreen("VELOCITY"));
        Key(KeyCode.F3);
        Assert.True(Drawn("label", "VELOCITY: 0.0 M/S"));
        Assert.True(Drawn("label", "MODIFIER: 1.00X"));

        Hold(KeyCode.W);
        Engine.Wait(4f);
        Assert.True(Drawn("label", "VELOCITY: 3.0 M/S"));
        Release(KeyCode.W);
        Engine.Wait(1f);
        Assert.True(Drawn("label", HighwayManager.Instance.localDistance.ToString("F0") + " M"));
        // About 4 s of walking at 3 m/s after speeding up gives between 11 and 13 m.
        Assert.InRange(HighwayManager.Instance.localDistance, 11f, 13f);
        Key(KeyCode.F3);
        Assert.False(OnScreen("VELOCITY"));
    }

    private static AudioSystem.OneShot Shot(List<AudioSystem.OneShot> shots, string prefix)
    {
        return shots.First(s => s.clip.name.StartsWith(prefix));
    }

    [Fact]
    public void TheOwnersSoundsPlayFlatAtItsProfileVolumes()
    {
        PlayerProfileData p = EconomyManager.Profile;
        p.uiVol = 0.5f; p.myMoveVol = 0.5f; p.myHitVol = 0.4f; p.myWpnVol = 0.7f;
        Deploy();

        CommandShell.PressKey(KeyCode.X);
        // The owner's sounds play flat, with spatialBlend 0, at the owner's profile volumes. The
        // mode switch plays at 0.5 and fire at myWpnVol 0.7.
        Assert.Equal(0.5f, Shot(AudioSystem.OneShots, "ui_SwitchMode").volume, 3);
        Assert.Equal(0f, Shot(AudioSystem.OneShots, "ui_SwitchMode").source.spatialBlend);

        Hold(KeyCode.Mouse0);
        var fire = Shots(1);
        Release(KeyCode.Mouse0);
        Assert.Equal(0.7f, Shot(fire, "wpn_Fire_").volume, 3);

        Hold(KeyCode.W);
        // A step plays at its base 0.6 times myMoveVol 0.5.
        Assert.Equal(0.6f * 0.5f, Shot(Shots(60), "step_").volume, 3);
        Hold(KeyCode.LeftShift);
        Engine.Wait(1f);
        CommandShell.PressKey(KeyCode.LeftControl);
        Assert.Equal(0.5f, Shot(AudioSystem.OneShots, "action_Vault").volume, 3);
        Release(KeyCode.W, KeyCode.LeftShift);
    }

    private static bool Voiced(string line) { return AudioSystem.OneShots.Exists(s => s.clip.name == line); }

    [Fact]
    public void VoiceLinesWaitOutTheCooldown()
    {
        Deploy();
        Engine.Wait(3f);
        CommandShell.PressKey(KeyCode.Alpha3);
        // Five seconds in, the first switch is voiced. A switch 2 s later is not, and a switch 2 s
        // after that is voiced again.
        Assert.True(Voiced("voice_SwitchWeapon"));
        Engine.Wait(2f);
        CommandShell.PressKey(KeyCode.Alpha1);
        Assert.True(combat.isSwitching);
        Assert.False(Voiced("voice_SwitchWeapon"));
        Engine.Wait(2f);
        CommandShell.PressKey(KeyCode.Alpha3);
        Assert.True(Voiced("voice_SwitchWeapon"));
    }

    [Fact]
    public void AnotherPlayersSoundsPlayInTheWorldAtTeamVolumes()
    {
        PlayerProfileData p = EconomyManager.Profile;
        p.teamMoveVol = 0.5f; p.teamHitVol = 0.3f; p.teamWpnVol = 0.6f;
        Deploy();
        var sm = AddTeammate(new Vector3(3f, 0f, 0f)).GetComponent<PlayerSoundManager>();
        Engine.Step(1);

        // What PlayerCombat and PlayerController call on a teammate's object.
        sm.ExecuteStep(0.6f);
        sm.ExecuteAction(PlayerSoundManager.ActionSound.Hurt);
        sm.PlayWeaponClip(Highway.Play.Content.Rifle.fireSound, sm.IsOwner, false);
        sm.PlayUISound(PlayerSoundManager.UISound.Click);
        sm.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, isImmediate: true);

        var shots = AudioSystem.OneShots.Where(s => s.source.gameObject == sm.gameObject).ToList();
        // Only three of the five play on the teammate's object: the step, the hurt and the fire
        // sounds. They use the team volumes, for example the hurt at teamHitVol 0.3.
        Assert.Equal(3, shots.Count);
        Assert.Equal(0.6f * 0.5f, Shot(shots, "step_").volume, 3);
        Assert.Equal(0.3f, Shot(shots, "action_Hurt").volume, 3);
        Assert.Equal(0.6f, Shot(shots, "wpn_Fire_").volume, 3);
        // Every teammate sound is fully 3D, with spatialBlend 1, so it is placed in the world.
        Assert.All(shots, s => Assert.Equal(1f, s.source.spatialBlend));
    }
}
