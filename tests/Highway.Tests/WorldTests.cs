/*
 * Checks the highway world of a match by going through the title, optional GAME RULES toggles,
 * lobby and deploy, then walking the local player or moving scene objects and stepping the engine.
 * Deploy, Walk, Enemies and the screen helpers are shared by the tests, and the constructor fixes
 * the random seed so enemy placement repeats. The tests read the shared EconomyManager.Profile,
 * the atmosphere's post-processing Volume and the on-screen GUI list, and assert how they change
 * after frames or seconds pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

/// The highway world of a match in the play scene: distance, sectors and enemies, atmosphere, the
/// CRT look, vehicles, billboards and pickups.
public class WorldTests : SceneTest
{
    public WorldTests()
    {
        // Enemies are spread across the road at random: a fixed seed keeps the walks clear.
        Random.InitState(7);
    }

    // Title, optional GAME RULES toggles, then host and deploy.
    private static void Deploy(params string[] rules)
    {
        // Space leaves the title screen; the GAME RULES panel is opened only when toggles are
        // passed, and each toggle is clicked by its label.
        Key(KeyCode.Space);
        if (rules.Length > 0)
        {
            Click("GAME RULES");
            Engine.Step(2);
            foreach (string rule in rules) Click(rule);
            Click("ACCEPT & CLOSE");
        }
        Click("OPEN LOBBY");
        // Frames are stepped after opening the lobby and after deploying, so the next click or
        // assertion sees the updated screen.
        Engine.Step(5);
        Click("DEPLOY SQUAD");
        Engine.Step(3);
    }

    /// <summary>
    /// Looks the local player up anew on each read through the Netcode spawn manager, so it can
    /// only be used after Deploy has spawned the player.
    /// </summary>
    private static Transform Me { get { return NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().transform; } }

    private static List<EnemyAI> Enemies()
    {
        // Sorting by z makes the first entry the nearest enemy along the road and Last() the
        // furthest, which the sector and civilian-index checks rely on.
        return Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).OrderBy(e => e.transform.position.z).ToList();
    }

    private static void Walk(KeyCode key, float seconds)
    {
        // Holds the key for the given seconds, releases it, then steps one more frame so the
        // release is handled before any assertion.
        Input.Press(key);
        Engine.Wait(seconds);
        Input.Release(key);
        Engine.Step(1);
    }

    /// <summary>
    /// Matches the exact text only, so distance labels must read like "120 M".
    /// </summary>
    private static bool ScreenReads(string text) { return GUISystem.Screen.Exists(e => e.text == text); }

    private static int FullScreenTextures()
    {
        // Counts texture elements drawn at 0,0 with a 1920 by 1080 rect, that is, layers covering
        // the whole screen; the CRT test compares this count before and after turning the effect
        // off.
        return GUISystem.Screen.Count(e => e.kind == "texture" && e.rect.x == 0f && e.rect.y == 0f && e.rect.width == 1920f && e.rect.height == 1080f);
    }

    [Fact]
    public void WalkingForwardCountsMetresSpawnsSectorsAheadAndRaisesTheRecord()
    {
        Deploy();
        Assert.True(ScreenReads("0 M"));
        List<EnemyAI> enemies = Enemies();
        // At deploy six enemies stand within the first 200 m of road.
        Assert.Equal(6, enemies.Count);
        Assert.All(enemies, e => Assert.InRange(e.transform.position.z, 1f, 200f));
        // One in four is a civilian.
        Assert.Equal(new[] { 3 }, Enumerable.Range(0, 6).Where(i => enemies[i].archetype.Value == EnemyArchetype.Civilian));

        Walk(KeyCode.W, 40f);

        HighwayManager highway = HighwayManager.Instance;
        float z = Me.position.z;
        // Holding W for 40 s puts the player between 100 and 200 m, and localDistance follows the
        // player's z to within 0.1.
        Assert.InRange(highway.localDistance, 100f, 200f);
        Assert.Equal(z, highway.localDistance, 0.1f);
        Assert.True(ScreenReads($"{highway.localDistance:F0} M"));
        // Within one sector of the last: the third sector is out.
        Assert.Equal(9, Enemies().Count);
        // Three more enemies than at deploy, the furthest of them in the 200 to 300 m band.
        Assert.InRange(Enemies().Last().transform.position.z, 200f, 300f);
        // The safe zone front stays 60 m ahead of the player: at z 150 it reads 210.
        Assert.Equal(z + 60f, highway.safeZoneFrontZ.Value, 0.1f);
        // Sector 1 of the full route is the underpass: its day look has blended in.
        HighwayAtmosphere.Instance.GetComponent<Volume>().profile.TryGet(out ColorAdjustments color);
        Assert.Equal(0.55f, color.colorFilter.value.b, 2);

        Assert.Equal(highway.localDistance, EconomyManager.Profile.maxDistanceRecord);
        PlayerProfileData saved = JsonUtility.FromJson<PlayerProfileData>(File.ReadAllText(Path.Combine(DataPath, "profile.json")));
        // The live record equals the current distance, while the saved file may lag by up to 25 m,
        // so the file is checked only within that window.
        Assert.InRange(saved.maxDistanceRecord, highway.localDistance - 25f, highway.localDistance);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TierChallengeAndAllHostilesShapeTheSectors()
    {
        Deploy("TIER 2 ONLY", "ALL HOSTILES");

        List<EnemyAI> enemies = Enemies();
        Assert.Equal(6, enemies.Count);
        // ALL HOSTILES leaves no civilian among the six, and TIER 2 ONLY puts every enemy in the
        // mercenary tier.
        Assert.All(enemies, e => Assert.Equal(EnemyArchetype.Soldier, e.archetype.Value));
        Assert.All(enemies, e => Assert.Equal(EnemyAI.EnemyTier.Tier2_Mercenary, e.currentTier.Value));
    }

    [Fact]
    public void ACivilianKilledUnderTheCasualtyChallengeEndsTheMatchAndTheLobbyShowsTheBestRecord()
    {
        Deploy("NO CIVILIAN CASUALTIES");
        Walk(KeyCode.W, 10f);
        // The best distance is captured as text after walking, so the defeat screen and the lobby
        // are matched against the same string.
        string best = $"{EconomyManager.Profile.maxDistanceRecord:F0} M";
        Assert.NotEqual("0 M", best);

        // What a bullet from the host's player does to the civilian it hits.
        Enemies().Single(e => e.archetype.Value == EnemyArchetype.Civilian).TakeDamage(500f, 2, 0);
        Engine.Wait(1f);
        Assert.True(OnScreen("SQUAD ELIMINATED"));
        Assert.True(OnScreen("PERSONAL BEST: " + best));

        Click("QUIT TO LOBBY");
        Engine.Wait(3f);
        // Quitting returns to the title screen, so Space is needed again before the lobby shows
        // the record.
        Key(KeyCode.Space);
        Assert.True(OnScreen("BEST RECORD: " + best));
    }

    [Fact]
    public void TheAtmosphereBlendsIntoTheRouteBiomeAndTheNightLook()
    {
        // Runs before Deploy: the menu scene already holds the atmosphere volume and the main
        // camera.
        HighwayAtmosphere atmosphere = HighwayAtmosphere.Instance;
        Volume volume = atmosphere.GetComponent<Volume>();
        Assert.True(volume.isGlobal);
        Assert.Equal(6, volume.profile.components.Count);
        Assert.True(volume.profile.TryGet(out ColorAdjustments color));
        Assert.True(Camera.main.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing);
        // Outskirts at noon on the menu.
        Assert.Equal(0.80f, color.colorFilter.value.b, 2);

        // Arid desert only, at night.
        Deploy("PERPETUAL NIGHT", "OUTSKIRTS", "UNDERPASS", "BACKWATER TOWN", "LOWLAND MARSH", "SOUTHSHORE");
        Assert.Equal(0f, DayNightCycle.Instance.LocalTime);
        float early = color.colorFilter.value.b;
        // Ten frames later the blue filter has risen by at least 0.01 but is still below 0.95, so
        // the night look blends in over time.
        Engine.Step(10);
        Assert.InRange(color.colorFilter.value.b, early + 0.01f, 0.95f);

        Engine.Wait(5f);
        Assert.Equal(0f, DayNightCycle.Instance.LocalTime);
        Color night = color.colorFilter.value;
        Assert.Equal(0.80f, night.r, 2);
        Assert.Equal(0.85f, night.g, 2);
        Assert.Equal(1.00f, night.b, 2);
        Assert.Equal(0.25f, color.postExposure.value, 2);
        // The same profile with the same six components shows the blend edits the existing
        // overrides rather than replacing the profile.
        Assert.Same(volume.profile, atmosphere.GetComponent<Volume>().profile);
        Assert.Equal(6, volume.profile.components.Count);
    }

    [Fact]
    public void ThePlayerCameraDrawsThroughTheCrtBufferUntilTheSettingTurnsItOff()
    {
        Deploy();
        Engine.Wait(2f);
        Camera cam = Me.GetComponentInChildren<Camera>();
        RetroTerminalVisuals crt = cam.GetComponent<RetroTerminalVisuals>();
        Assert.True(crt.enabled);
        // With the effect on, the player camera renders into a 640 by 360 target texture.
        Assert.Equal(640, cam.targetTexture.width);
        Assert.Equal(360, cam.targetTexture.height);
        int withCrt = FullScreenTextures();

        // What the settings' ACCEPT does with the RETRO CRT EFFECT toggle off.
        RetroTerminalVisuals.SetEffectEnabled(false);
        // One frame lets the change take effect before the checks.
        Engine.Step(1);
        Assert.False(crt.enabled);
        Assert.Null(cam.targetTexture);
        // The buffer, dither, phosphor grid and vignette layers are gone.
        Assert.Equal(withCrt - 4, FullScreenTextures());
    }

    [Fact]
    public void AMovedVehicleRollsItsSoundPlaysOnlyInRangeAndFollowsTheWorldVolume()
    {
        VehicleAudio vehicle = Object.FindFirstObjectByType<VehicleAudio>();
        AudioSource source = vehicle.GetComponent<AudioSource>();
        EconomyManager.Profile.worldEnvVol = 0.5f;

        // A chance of 100 forces the engine loop once the moved vehicle runs a frame.
        vehicle.engineChance = 100f;
        vehicle.transform.position = new Vector3(5f, 0f, 15f);
        Engine.Step(1);
        Assert.True(source.isPlaying && source.loop);
        Assert.Equal("vehicle_EngineIdle", source.clip.name);
        // Volume scales with worldEnvVol: 0.35 at 0.5 and 0.7 at 1.
        Assert.Equal(0.35f, source.volume, 3);
        EconomyManager.Profile.worldEnvVol = 1f;
        Engine.Wait(0.3f);
        Assert.Equal(0.7f, source.volume, 3);

        Transform listener = Object.FindAnyObjectByType<AudioListener>().transform;
        // At z 60 the listener is about 45 m from the vehicle at z 15 and the sound stops; at z
        // -4, about 20 m away, it plays again.
        listener.position = new Vector3(0f, 1.7f, 60f);
        Engine.Wait(0.3f);
        Assert.False(source.isPlaying);
        listener.position = new Vector3(0f, 1.7f, -4f);
        Engine.Wait(0.3f);
        Assert.True(source.isPlaying);

        // Radio: one clip, a pause of 4 to 15 s, then another clip.
        vehicle.engineChance = 0f;
        vehicle.radioChance = 100f;
        vehicle.transform.position = new Vector3(5f, 0f, 25f);
        Engine.Step(1);
        Assert.True(source.isPlaying && !source.loop);
        Assert.StartsWith("vehicle_Radio", source.clip.name);
        int frames = 0;
        while (source.isPlaying && frames++ < 600) Engine.Step(1);
        Assert.Equal(0.5f, source.volume, 3);
        int pause = 0;
        while (!source.isPlaying && pause++ < 1000) Engine.Step(1);
        // Frames are turned into seconds at 60 a second, with a 0.1 s margin around the 4 to 15 s
        // pause.
        Assert.InRange(pause / 60f, 3.9f, 15.1f);
        Assert.StartsWith("vehicle_Radio", source.clip.name);

        // Out of range the radio stays off on every frame: its pauses do not run on.
        listener.position = new Vector3(0f, 1.7f, 70f);
        Engine.Wait(0.3f);
        int heard = 0;
        // 960 frames is 16 s, longer than the longest 15 s pause, so any radio start in range
        // would be counted.
        for (int i = 0; i < 960; i++) { Engine.Step(1); if (source.isPlaying) heard++; }
        Assert.Equal(0, heard);

        vehicle.radioChance = 0f;
        vehicle.transform.position = new Vector3(5f, 0f, 15f);
        Engine.Step(1);
        // With both chances at zero, moving the vehicle back into range leaves it silent.
        Assert.False(source.isPlaying);
    }

    [Fact]
    public void BillboardsFaceThePlayerCamera()
    {
        Deploy();
        // The mouse delta turns the camera right and tilts it down, which the yaw and pitch ranges
        // below check.
        Input.SetMouseDelta(new Vector2(200f, -100f));
        Engine.Wait(1f);

        Transform cam = Me.GetComponentInChildren<Camera>().transform;
        Transform sign = Object.FindFirstObjectByType<Billboard>().transform;
        Transform grass = Object.FindFirstObjectByType<GrassBillboard>().transform;
        Assert.InRange(cam.eulerAngles.y, 10f, 90f);
        Assert.InRange(cam.eulerAngles.x, 5f, 60f);
        // The sign takes the camera's full rotation, within half a degree, while the grass takes
        // only its yaw and stays upright.
        Assert.True(Quaternion.Angle(cam.rotation, sign.rotation) < 0.5f);
        Assert.Equal(0f, grass.eulerAngles.x, 2);
        Assert.Equal(0f, grass.eulerAngles.z, 2);
        Assert.Equal(cam.eulerAngles.y, grass.eulerAngles.y, 1);
    }

    [Fact]
    public void ADroppedSkinnedWeaponShowsItsSkinAndLandsWithTheDropSound()
    {
        // The skin is unlocked and equipped before Deploy so the spawned carbine carries it;
        // lootImpactVol is the volume expected for the drop sound.
        EconomyManager.Profile.unlockedSkins.Add("m4_tiger");
        EconomyManager.Profile.SetEquippedWeaponSkinId("M4 Carbine", "m4_tiger");
        EconomyManager.Profile.lootImpactVol = 0.4f;
        Deploy();
        Engine.Wait(2f);

        Key(KeyCode.Tab);
        CommandShell.Click(CommandShell.Find("icon_m4_tiger").rect.center, 1);
        Click("DROP TO GROUND");

        PickupItem pickup = Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None).Single(p => p.itemData.itemName == "M4 Carbine");
        // The skin id travels on the pickup's network variable and also chooses its sprite.
        Assert.Equal("m4_tiger", pickup.skinId.Value.ToString());
        Assert.Equal("icon_m4_tiger", pickup.GetComponent<SpriteRenderer>().sprite.texture.name);

        AudioSource drop = null;
        // Polls up to 120 frames for the drop clip to start playing.
        for (int i = 0; i < 120 && drop == null; i++)
        {
            Engine.Step(1);
            drop = AudioSystem.PlayingSources().FirstOrDefault(s => s.clip.name == "loot_Drop");
        }
        Assert.NotNull(drop);
        Assert.Equal("DropSound", drop.gameObject.name);
        Assert.Equal(0.4f, drop.volume);
        Assert.Empty(Engine.Exceptions);
    }
}
