using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Highway.Play;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// Weapons, bullets, enemies, hits and armour, down and revive, fog, reload, light and grenades.
public class CombatTests : SceneTest
{

    PlayerCombat combat;
    TacticalInventoryUI inv;
    PlayerController pc;

    static void Hold(KeyCode k) { Input.Press(k); Engine.Step(1); }
    static void Release(KeyCode k) { Input.Release(k); Engine.Step(1); }
    static List<AudioSystem.OneShot> Tap(KeyCode k) { Input.Press(k); var h = Run(1); Input.Release(k); return h; }
    PlayerStatsData Stats() { return JsonUtility.FromJson<PlayerStatsData>(File.ReadAllText(Path.Combine(DataPath, "stats.json"))); }
    static float Pitch(PlayerController p) { return Get<float>(p, "_verticalRotation"); }
    static IEnumerable<T> All<T>() where T : Object { return Object.FindObjectsByType<T>(FindObjectsSortMode.None); }
    static int Count(string name) { return Engine.LiveObjects().Count(g => g.name == name); }

    /// Steps frame by frame, collecting the one-shots played meanwhile.
    static List<AudioSystem.OneShot> Run(int frames)
    {
        var heard = new List<AudioSystem.OneShot>();
        for (int i = 0; i < frames; i++) { Engine.Step(1); heard.AddRange(AudioSystem.OneShots); }
        return heard;
    }
    static bool Heard(List<AudioSystem.OneShot> shots, string clip) { return shots.Exists(s => s.clip != null && s.clip.name == clip); }

    /// Hosts and deploys; the highway's enemies are taken away so each test places its own.
    void Deploy()
    {
        Key(KeyCode.Space);
        Click("OPEN LOBBY");
        Engine.Step(1);
        Click("DEPLOY SQUAD");
        Engine.Wait(1.5f);
        GameObject me = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().gameObject;
        combat = me.GetComponent<PlayerCombat>();
        inv = me.GetComponent<TacticalInventoryUI>();
        pc = me.GetComponent<PlayerController>();
        foreach (EnemyAI e in All<EnemyAI>().ToList()) e.NetworkObject.Despawn();
        HighwayManager.Instance.enemiesPerSector = 0;
        Set(me.GetComponent<PlayerSoundManager>(), "_nextVoiceTime", 0f); // no call-out of those holds the voice back
    }

    static EnemyAI SpawnEnemy(float x, float z, EnemyAI.EnemyTier tier, EnemyArchetype type = EnemyArchetype.Soldier)
    {
        EnemyAI ai = Object.Instantiate(HighwayManager.Instance.enemyPrefab, new Vector3(x, 0f, z), Quaternion.identity).GetComponent<EnemyAI>();
        ai.NetworkObject.Spawn();
        ai.Configure(type, tier);
        return ai;
    }

    static float Health(EnemyAI ai) { return Get<float>(ai, "_health"); }

    /// Aims a little below the horizon (at a body ahead), aiming down sights and settled.
    void AimDownSights()
    {
        Input.SetMouseDelta(new Vector2(0f, -30f));
        Engine.Step(1);
        Hold(KeyCode.Mouse1);
        Engine.Wait(1.6f);
    }

    static List<AudioSystem.OneShot> Shoot() { var h = Tap(KeyCode.Mouse0); h.AddRange(Run(3)); return h; }

    [Fact]
    public void WeaponsSwitchAimAndFireByTheirModesAndRates()
    {
        Deploy();
        InventoryItem rifle = inv.equippedPrimary;
        inv.equippedSecondary = new InventoryItem(Content.Shotgun, 0, 0, 6);

        // Pistol in 0.5 s, the long guns in 1.5 s: the unequip sound of the one put away and the
        // voice line, then the equip sound of the one drawn.
        var heard = Tap(KeyCode.Alpha3);
        Assert.True(combat.isSwitching);
        Assert.True(Heard(heard, "voice_SwitchWeapon") && Heard(heard, "wpn_Unequip_M4_Carbine"));
        Engine.Wait(0.45f);
        Assert.Equal(0, combat.activeSlot);
        heard = Run(6);
        Assert.Equal(2, combat.activeSlot);
        Assert.True(Heard(heard, "wpn_Equip_P226_Pistol"));
        Key(KeyCode.Alpha2);
        Engine.Wait(1.45f);
        Assert.Equal(2, combat.activeSlot);
        Engine.Wait(0.1f);
        Assert.Equal(1, combat.activeSlot);
        Key(KeyCode.Alpha1);
        Engine.Wait(1.6f);
        Assert.Same(rifle, combat.GetActiveWeapon());

        // Aiming with the right button narrows the view by the weapon's zoom, more with a 2x sight.
        Camera cam = combat.GetComponentInChildren<Camera>();
        Input.Press(KeyCode.Mouse1);
        heard = Run(60);
        Assert.True(combat.isADS);
        Assert.True(Heard(heard, "wpn_ADS_M4_Carbine"));
        Assert.Equal(60f * 0.65f, cam.fieldOfView, 1);
        rifle.attachments[0] = new InventoryItem(Content.Sight, 0, 0);
        Engine.Wait(1f);
        Assert.Equal(60f * 0.65f / 2f, cam.fieldOfView, 1);
        Release(KeyCode.Mouse1);

        // Semi fires one round a press, however long it is held.
        int Fire(float seconds)
        {
            int before = rifle.attachedMagazine.currentAmmo;
            Hold(KeyCode.Mouse0);
            Engine.Wait(seconds);
            Release(KeyCode.Mouse0);
            return before - rifle.attachedMagazine.currentAmmo;
        }
        Assert.Equal(1, Fire(1f));
        Assert.True(OnScreen("SEMI [1]"));

        // X cycles the modes: auto fires every fireRate (0.1 s, a frame more at times) while held,
        // twice as often with an attachment's fire-rate modifier of 0.5.
        Assert.True(Heard(Tap(KeyCode.X), "ui_SwitchMode"));
        Engine.Step(1);
        Assert.True(OnScreen("AUTO [>>>]"));
        Assert.InRange(Fire(1f), 9, 11);
        Content.Sight.fireRateModifier = 0.5f;
        rifle.attachedMagazine.currentAmmo = 30;
        Assert.InRange(Fire(1f), 15, 21);

        // Burst: three rounds a press, burstFireRate apart (at least 0.08 s).
        Key(KeyCode.X);
        Engine.Step(1);
        Assert.True(OnScreen("BURST [3]"));
        Assert.Equal(2, Fire(0.1f));
        Engine.Wait(0.5f);
        Assert.Equal(3, Fire(1f));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void RecoilAndSpreadShrinkWhenCrouchedSettledAndWithMasteryAndAmmoVoices()
    {
        Deploy();
        InventoryItem rifle = inv.equippedPrimary;
        // VIPER's rifle mastery: recoil x0.85, spread x0.9. Hip recoil 1, ADS recoil 0.5.
        float Kick(bool settled = false)
        {
            if (!settled) combat.aimSettleTimer = 0f;
            float p = Pitch(pc);
            Shoot();
            Engine.Wait(0.3f);
            return p - Pitch(pc);
        }
        // The widest angle between the shotgun's pellets of one shot, drawn from the same random numbers.
        float Cone()
        {
            Random.InitState(5);
            Shoot();
            var dirs = All<PhysicalBullet>().OrderBy(x => x.GetInstanceID()).Skip(-8 + All<PhysicalBullet>().Count()).Select(x => Get<Vector3>(x, "_dir")).ToList();
            Engine.Wait(1f);
            return dirs.SelectMany(a => dirs.Select(b => Vector3.Angle(a, b))).Max();
        }

        Assert.Equal(0.85f, Kick(), 3);
        Key(KeyCode.LeftControl);
        Assert.True(pc.isCrouching);
        Assert.Equal(0.85f * 0.75f, Kick(), 3);
        Engine.Wait(1.5f);
        Assert.Equal(0.85f * 0.75f * 0.8f, Kick(true), 3);
        Key(KeyCode.LeftControl);

        // Spread: 0.65 crouched, half once the aim has settled (no shotgun mastery for VIPER).
        inv.equippedPrimary = new InventoryItem(Content.Shotgun, 0, 0, 6);
        Engine.Wait(0.5f);
        combat.aimSettleTimer = 0f;
        float hip = Cone();
        Key(KeyCode.LeftControl);
        combat.aimSettleTimer = 0f;
        Assert.Equal(0.65f, Cone() / hip, 2);
        Engine.Wait(1.6f);
        Assert.Equal(0.65f * 0.5f, Cone() / hip, 2);

        // The low-ammo voice from 15 % of the capacity (5 of 30), out of ammo on an empty click.
        inv.equippedPrimary = rifle;
        rifle.attachedMagazine.currentAmmo = 7;
        Assert.False(Heard(Shoot(), "voice_LowAmmo"));
        Engine.Wait(0.2f);
        Assert.True(Heard(Shoot(), "voice_LowAmmo"));
        rifle.attachedMagazine.currentAmmo = 0;
        Engine.Wait(3.1f);
        var heard = Shoot();
        Assert.True(Heard(heard, "voice_OutOfAmmo"));
        Assert.False(Heard(heard, "wpn_Fire_M4_Carbine"));

        // A player without skins aims and fires with no mastery: hip recoil 1, crouched x0.75.
        combat.GetComponent<PlayerSkinManager>().availableSkins = new SkinData[0];
        rifle.attachedMagazine.currentAmmo = 30;
        Engine.Wait(0.5f);
        Assert.Equal(0.75f, Kick(), 3);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void BulletsDropHitCollidersAndLeaveMarksThatFade()
    {
        Deploy();
        EconomyManager.Profile.worldEnvVol = 0.4f;

        // In flight the bullet's fall speed grows by bulletDrop (1 m/s2 for the rifle) each second.
        Set(pc, "_verticalRotation", -20f);
        Engine.Step(1);
        Shoot();
        PhysicalBullet bullet = All<PhysicalBullet>().Single();
        float vy = Get<Vector3>(bullet, "_velocity").y;
        Engine.Wait(0.5f);
        Assert.Equal(vy - 0.5f, Get<Vector3>(bullet, "_velocity").y, 2);
        Engine.Wait(5f);
        Assert.Empty(All<PhysicalBullet>());
        Set(pc, "_verticalRotation", 0f);

        // A wall: the bullet stops there with a hole (1 to 3 marks) and the hit sound at the world volume.
        GameObject wall = new GameObject("Wall");
        wall.transform.position = new Vector3(0f, 1.5f, 10f);
        wall.AddComponent<BoxCollider>().size = new Vector3(10f, 3f, 1f);
        AimDownSights();
        float pitch = Pitch(pc);
        Quaternion yaw = pc.transform.rotation;
        var heard = Shoot();
        Assert.Empty(All<PhysicalBullet>());
        Assert.Contains(heard, h => h.clip.name == "hit_Env" && h.volume == 0.4f);
        Assert.InRange(Count("BulletHole(Clone)"), 1, 3);
        Vector3 hitPoint = GameObject.Find("BulletHitSound").transform.position;
        GameObject hole = Engine.LiveObjects().Where(g => g.name == "BulletHole(Clone)").OrderBy(g => (g.transform.position - hitPoint).sqrMagnitude).First();
        Assert.Same(wall.transform, hole.transform.parent);

        // Hit again at the same spot 15 s later: that mark is kept 20 s from then, not from the first hit.
        Engine.Wait(15f);
        Set(pc, "_verticalRotation", pitch);
        pc.transform.rotation = yaw;
        Engine.Step(1);
        Shoot();
        Engine.Wait(9f);
        Assert.True(hole != null);
        Engine.Wait(12f);
        Assert.True(hole == null);
        Assert.Equal(0, Count("BulletHole(Clone)"));
        Release(KeyCode.Mouse1);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TheHostsBulletHurtsAnotherPlayer()
    {
        Deploy();
        PlayerCombat mate = AddTeammate(new Vector3(0f, 0f, 10f));
        AimDownSights();
        Shoot();
        Assert.Equal(70f, mate.currentHP.Value);
        Release(KeyCode.Mouse1);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void EnemiesBleedAndDieByTierAndArmourCreditTheKillAndDespawn()
    {
        NetworkMenu.EnabledBiomeMask = 1 << (int)BiomeType.AridDesert;
        Deploy();
        EnemyAI rebel = SpawnEnemy(0f, 10f, EnemyAI.EnemyTier.Tier1_Rebel);
        Engine.Wait(1.1f);
        AimDownSights();
        // A flesh hit: its sound and blood on the road under it, no bullet hole.
        Assert.True(Heard(Shoot(), "hit_Flesh"));
        Assert.Equal(30f, Health(rebel));
        Assert.Equal(0, Count("BulletHole(Clone)"));
        Assert.Contains(Engine.LiveObjects(), g => g.name == "BloodSplat(Clone)" && g.transform.position.y < 0.05f && Mathf.Abs(g.transform.position.z - 9.6f) < 0.3f);
        Engine.Wait(0.3f);
        Shoot();
        Engine.Step(2);
        Assert.Equal(EnemyAI.ActionState.Dead, rebel.currentAction.Value);
        Assert.Equal(1, MatchDebriefManager.MatchKills);
        Assert.Equal(1, PlayerStatsData.GetValue(Stats().tierKills, "Tier1_Rebel"));
        Assert.Equal(1, PlayerStatsData.GetValue(Stats().weaponKills, "M4 Carbine"));
        Assert.Equal(1, PlayerStatsData.GetValue(Stats().biomeKills, "AridDesert"));
        Engine.Wait(3.5f);
        Assert.True(rebel != null);
        Engine.Wait(0.6f);
        Assert.True(rebel == null);

        // Health 100 and armour 1 for a mercenary, 150 and 2 for an elite; below the armour, half.
        EnemyAI merc = SpawnEnemy(20f, 10f, EnemyAI.EnemyTier.Tier2_Mercenary);
        EnemyAI elite = SpawnEnemy(24f, 10f, EnemyAI.EnemyTier.Tier3_Elite);
        merc.TakeDamage(99f, 1, 0);
        elite.TakeDamage(200f, 1, 0);
        Assert.Equal(1f, Health(merc));
        Assert.Equal(50f, Health(elite));
        merc.TakeDamage(2f, 0, ulong.MaxValue);
        elite.TakeDamage(50f, 2, 0);
        Assert.Equal(EnemyAI.ActionState.Dead, merc.currentAction.Value);
        Assert.Equal(EnemyAI.ActionState.Dead, elite.currentAction.Value);
        // An unknown attacker's kill is nobody's.
        Assert.Equal(2, MatchDebriefManager.MatchKills);
        Assert.Equal(1, PlayerStatsData.GetValue(Stats().tierKills, "Tier3_Elite"));
        Release(KeyCode.Mouse1);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TheCrosshairOnAnEnemyCallsOutItsTierOrAKamikaze()
    {
        Deploy();
        EnemyAI merc = SpawnEnemy(0f, 15f, EnemyAI.EnemyTier.Tier2_Mercenary);
        // Not while it is still spawning.
        Assert.False(Run(30).Exists(h => h.clip.name.StartsWith("voice_Spotted")));
        Assert.True(Heard(Run(60), "voice_SpottedTier2"));
        merc.NetworkObject.Despawn();
        Engine.Wait(3f);
        SpawnEnemy(0f, 15f, EnemyAI.EnemyTier.Tier3_Elite, EnemyArchetype.Kamikaze);
        var heard = Run(90);
        Assert.True(Heard(heard, "voice_SpottedKamikaze"));
        Assert.False(Heard(heard, "voice_SpottedTier3"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void HelmetThenVestAbsorbHitsAndTheRestHurts()
    {
        Deploy();
        inv.equippedHelmet = new InventoryItem(Content.Helmet, 0, 0, 3);
        inv.equippedVest = new InventoryItem(Content.Vest, 0, 0, 5);
        string Notice() { return Get<string>(inv, "_notification"); }
        int Sounds(string clip) { return AudioSystem.OneShots.Count(h => h.clip.name == clip); }

        // A hit costs armorDamage points of durability, the helmet's first.
        combat.TakeHitServerRpc(30f, 2);
        Assert.Equal(1, inv.equippedHelmet.currentAmmo);
        Assert.Equal("HELMET ABSORBED HIT!", Notice());

        combat.TakeHitServerRpc(30f, 3);
        Assert.Null(inv.equippedHelmet);
        Assert.Equal(3, inv.equippedVest.currentAmmo);
        Assert.Equal("VEST ABSORBED HIT!", Notice());
        Assert.Equal(3, Sounds("action_ArmorHit")); // one for each piece, all in this frame
        Assert.Equal(100f, combat.currentHP.Value);
        Engine.Step(1);

        // What the armour could not take passes on in proportion: 1 of 4 points, a quarter of 40.
        combat.TakeHitServerRpc(40f, 4);
        Assert.Null(inv.equippedVest);
        Assert.Equal("VEST DESTROYED!", Notice());
        Assert.Equal(1, Sounds("action_Hurt"));
        Assert.Equal(90f, combat.currentHP.Value);
        combat.TakeHitServerRpc(20f, 1);
        Assert.Equal(70f, combat.currentHP.Value);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void HungerAndThirstDrainAndEmptyOnesCostHealthUntilTheMatchIsLost()
    {
        Deploy();
        combat.currentHunger.Value = 50f;
        combat.currentWater.Value = 50f;
        Engine.Wait(10f);
        Assert.Equal(50f - 10f * 0.05556f, combat.currentHunger.Value, 2);
        Assert.Equal(50f - 10f * 0.11111f, combat.currentWater.Value, 2);
        combat.currentWater.Value = 0f;
        Engine.Wait(2f);
        Assert.Equal(97f, combat.currentHP.Value, 1);
        combat.currentHunger.Value = 0f;
        Engine.Wait(2f);
        Assert.Equal(91f, combat.currentHP.Value, 1);

        // Alone, reaching 0 loses the match (no one could revive), records a death and plays it once.
        var heard = Run(31 * 60);
        Assert.True(PlayerCombat.IsMatchLost.Value && !combat.isDowned.Value);
        Assert.Equal(1, Stats().totalDeaths);
        Assert.Single(heard, s => s.clip.name == "action_Death");
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void DownedWhileATeammateStandsRaisedByHoldingFFor5SecondsLostWhenNoneStands()
    {
        Deploy();
        PlayerCombat mate = AddTeammate(pc.transform.position + pc.transform.forward * 1.5f);
        Engine.Step(1);
        // With a teammate up, 0 HP downs (at 1 HP) instead of ending the match.
        mate.TakeHitServerRpc(500f, 1);
        Assert.True(mate.isDowned.Value);
        Assert.Equal(1f, mate.currentHP.Value);
        Assert.False(PlayerCombat.IsMatchLost.Value);
        Assert.Equal(1, Stats().totalDowns);
        Assert.Equal(1, MatchDebriefManager.MatchDowns);
        Set(pc, "_verticalRotation", 30f);
        Engine.Step(2);
        Assert.Same(mate, combat.targetToRevive);
        Assert.True(OnScreen("HOLD [ F ] TO REVIVE OPERATIVE"));

        // Letting go starts the count again.
        Hold(KeyCode.F);
        Engine.Wait(3f);
        Release(KeyCode.F);
        Assert.Equal(0f, combat.reviveTimer);
        Hold(KeyCode.F);
        Engine.Wait(4.9f);
        Assert.True(mate.isDowned.Value);
        Engine.Wait(0.1f);
        Release(KeyCode.F);
        Assert.False(mate.isDowned.Value);
        Assert.Equal(25f, mate.currentHP.Value);
        Assert.Equal(1, MatchDebriefManager.MatchRevivesAndMeds);

        // Downed: the sound, the notice, only the sidearm; with nobody left standing the match is lost.
        combat.TakeHitServerRpc(500f, 1);
        Assert.True(Heard(Run(2), "action_Downed"));
        Assert.True(OnScreen("CRITICAL CONDITION - AWAITING REVIVE"));
        Assert.Equal(2, combat.activeSlot);
        mate.TakeHitServerRpc(500f, 1);
        Assert.True(PlayerCombat.IsMatchLost.Value);
        Assert.Equal(1, Stats().totalDeaths);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void FiveSecondsPastTheSafeZoneInTheFogDownsAPlayer()
    {
        Deploy();
        AddTeammate(new Vector3(3f, 0f, 0f));
        Engine.Step(2);
        Assert.Equal(60f, HighwayManager.Instance.safeZoneFrontZ.Value, 1);

        pc.transform.position = new Vector3(0f, 0f, 65f);
        Engine.Wait(2f);
        Assert.True(OnScreen("WARNING: SIGNAL LOST IN FOG"));
        Assert.True(OnScreen("RETURN TO SQUAD OR FACE TERMINATION: 3.0s"));
        // Back in the zone the count starts again.
        pc.transform.position = new Vector3(0f, 0f, 50f);
        Engine.Step(2);
        Assert.False(OnScreen("WARNING: SIGNAL LOST IN FOG"));

        pc.transform.position = new Vector3(0f, 0f, 65f);
        Engine.Wait(4.9f);
        Assert.False(combat.isDowned.Value);
        Engine.Wait(0.2f);
        Assert.True(combat.isDowned.Value);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void RSwapsInTheFirstLoadedMagazineOverTheReloadTime()
    {
        Deploy();
        InventoryItem rifle = combat.GetActiveWeapon();
        InventoryItem oldMag = rifle.attachedMagazine;
        oldMag.currentAmmo = 10;
        InventoryItem fresh = inv.GetMagFor(AmmoCaliber.Caliber_5_56_45);
        int fx = fresh.gridX, fy = fresh.gridY;

        var heard = Tap(KeyCode.R);
        Assert.True(combat.isReloading);
        Assert.True(Heard(heard, "mag_Out_Rifle") && Heard(heard, "voice_Reloading"));
        Assert.Null(rifle.attachedMagazine);
        Assert.DoesNotContain(fresh, inv.backpackItems);
        // The old magazine's place is kept for it meanwhile.
        Key(KeyCode.Tab);
        Assert.True(OnScreen("RESERVED"));
        Key(KeyCode.Tab);

        // Rifle 2 s + magazine 2 s.
        Engine.Wait(3.8f);
        Assert.True(combat.isReloading);
        heard = Run(12);
        Assert.False(combat.isReloading);
        Assert.True(Heard(heard, "mag_In_Rifle"));
        Assert.Same(fresh, rifle.attachedMagazine);
        Assert.Contains(oldMag, inv.backpackItems);
        Assert.Equal((fx, fy), (oldMag.gridX, oldMag.gridY));

        // A click cancels: both magazines go back to the backpack, the rifle is left empty.
        Key(KeyCode.R);
        InventoryItem next = Get<InventoryItem>(combat, "_magToLoad");
        Engine.Wait(1f);
        Click(960, 540);
        Assert.False(combat.isReloading);
        Assert.Null(rifle.attachedMagazine);
        Assert.Contains(fresh, inv.backpackItems);
        Assert.Contains(next, inv.backpackItems);
        Assert.Empty(Engine.Exceptions);
    }

    static void Click(float x, float y) { CommandShell.Click(new Vector2(x, y), 0); }

    [Fact]
    public void ALooseRoundWeaponLoadsRoundByRoundFromAmmoBoxes()
    {
        Deploy();
        InventoryItem shotgun = new InventoryItem(Content.Shotgun, 0, 0, 2);
        inv.equippedPrimary = shotgun;
        Engine.Step(1);

        var heard = Tap(KeyCode.R);
        Assert.False(combat.isReloading);
        Assert.True(Heard(heard, "voice_OutOfAmmo"));
        Assert.Equal("NO AMMO IN BACKPACK!", Get<string>(inv, "_notification"));

        // Two boxes: the first runs dry and goes, the next one tops the weapon up to 6.
        InventoryItem small = new InventoryItem(Content.ShellBox, 0, 0, 3);
        InventoryItem big = new InventoryItem(Content.ShellBox, 0, 0, 24);
        inv.TryAddExistingItem(small);
        inv.TryAddExistingItem(big);
        Key(KeyCode.R);
        Assert.True(combat.isReloading);
        heard = Run(30);
        Assert.Equal(3, shotgun.currentAmmo);
        Assert.True(Heard(heard, "ui_LoadAmmo"));
        Engine.Wait(1.5f);
        Assert.Equal(6, shotgun.currentAmmo);
        Assert.DoesNotContain(small, inv.backpackItems);
        Assert.Equal(23, big.currentAmmo);

        // A click stops it between rounds.
        shotgun.currentAmmo = 0;
        Key(KeyCode.R);
        Engine.Wait(1.1f);
        Click(960, 540);
        Engine.Wait(1f);
        Assert.False(combat.isReloading);
        Assert.Equal(2, shotgun.currentAmmo);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AFittedFlashlightLightsTheSpotLightThroughItsNetworkVariables()
    {
        Deploy();
        InventoryItem rifle = combat.GetActiveWeapon();
        Light light = Get<Light>(combat, "_tacticalLight");
        Assert.Equal(LightType.Spot, light.type);
        Assert.False(light.enabled);

        rifle.attachments[1] = new InventoryItem(Content.Flashlight, 0, 0);
        Engine.Step(2);
        Assert.True(combat.isTacticalLightOn.Value);
        Assert.True(light.enabled);
        Assert.Equal(40f, light.range);
        Assert.Equal(50f, light.spotAngle);

        // Another player's light follows that player's variables.
        PlayerCombat mate = AddTeammate(new Vector3(3f, 0f, 0f));
        Engine.Step(1);
        Light mateLight = Get<Light>(mate, "_tacticalLight");
        Assert.False(mateLight.enabled);
        mate.tacticalLightRange.Value = 33f;
        mate.isTacticalLightOn.Value = true;
        Engine.Step(1);
        Assert.True(mateLight.enabled);
        Assert.Equal(33f, mateLight.range);

        rifle.attachments.Remove(1);
        Engine.Step(2);
        Assert.False(combat.isTacticalLightOn.Value);
        Assert.False(light.enabled);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void GThrowsAGrenadeThatBlastsWhatIsNearAfterItsFuse()
    {
        Deploy();
        EconomyManager.Profile.worldEnvVol = 0.7f;
        EnemyAI rebel = SpawnEnemy(0f, 16f, EnemyAI.EnemyTier.Tier1_Rebel);
        EnemyAI elite = SpawnEnemy(1f, 19f, EnemyAI.EnemyTier.Tier3_Elite);
        EnemyAI far = SpawnEnemy(0f, 30f, EnemyAI.EnemyTier.Tier1_Rebel);
        PlayerCombat mate = AddTeammate(new Vector3(-2f, 0f, 15f));
        InventoryItem second = new InventoryItem(Content.Grenade, 0, 0, 1);
        inv.TryAddExistingItem(second);
        inv.equippedPrimary = inv.equippedPistol = null;
        Engine.Wait(1.1f);

        Assert.True(Heard(Tap(KeyCode.G), "ui_Grab"));
        NetworkExplosive grenade = All<NetworkExplosive>().Single();
        // The stack of one is used up: the next is equipped in its place.
        Assert.Same(second, inv.equippedTactical);
        Assert.Equal("AUTO-EQUIPPED NEXT: Frag Grenade", Get<string>(inv, "_notification"));

        Engine.Wait(2.8f);
        Assert.True(grenade != null);
        Vector3 at = grenade.transform.position;
        Assert.InRange(at.z, 14f, 16.5f);
        Engine.Wait(0.3f);
        Assert.True(grenade == null);

        // 150 falling off to nothing at 6 m.
        float Blast(Component c) { return 150f * (1f - Vector3.Distance(at, c.transform.position) / 6f); }
        Assert.Equal(EnemyAI.ActionState.Dead, rebel.currentAction.Value);
        Assert.Empty(Stats().weaponKills);   // thrown from empty hands
        Assert.Equal(150f - Blast(elite), Health(elite), 1);
        Assert.Equal(60f, Health(far));
        Assert.Equal(100f - Blast(mate), mate.currentHP.Value, 1);

        AudioSource boom = GameObject.Find("ExplosionSound").GetComponent<AudioSource>();
        Assert.Equal("fx_Explosion", boom.clip.name);
        Assert.True(boom.isPlaying);
        Assert.Equal(0.7f, boom.volume);
        Engine.Wait(1.7f);
        Assert.Null(GameObject.Find("ExplosionSound"));
        Assert.Empty(Engine.Exceptions);
    }
}
