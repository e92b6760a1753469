using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Highway.Play;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// Weapons, bullets, enemies, hits and armour, down and revive, fog, reload, light and grenades,
/// played in a deployed match.
public class CombatTests : SceneTest
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    PlayerCombat combat;
    TacticalInventoryUI inv;
    PlayerController pc;

    static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }
    static void Set(object o, string field, object v) { o.GetType().GetField(field, Any).SetValue(o, v); }
    static void Hold(KeyCode k) { Input.Press(k); Engine.Step(1); }
    static void Release(KeyCode k) { Input.Release(k); Engine.Step(1); }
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

    /// Hosts and deploys; the enemies the highway spawned are taken away so each test places its own.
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
    }

    static EnemyAI SpawnEnemy(Vector3 at, EnemyAI.EnemyTier tier, EnemyArchetype type = EnemyArchetype.Soldier)
    {
        GameObject go = Object.Instantiate(HighwayManager.Instance.enemyPrefab, at, Quaternion.Euler(0f, 180f, 0f));
        go.GetComponent<NetworkObject>().Spawn();
        EnemyAI ai = go.GetComponent<EnemyAI>();
        ai.Configure(type, tier);
        return ai;
    }

    static float Health(EnemyAI ai) { return Get<float>(ai, "_health"); }

    /// A second player (client 1) connected to this host, standing at a point.
    static PlayerCombat AddMate(Vector3 at)
    {
        NetworkManager nm = NetworkManager.Singleton;
        var client = new NetworkClient { ClientId = 1 };
        Get<Dictionary<ulong, NetworkClient>>(nm, "m_Clients")[1] = client;
        Get<List<ulong>>(nm, "m_ClientIds").Add(1);
        Get<List<NetworkClient>>(nm, "m_ClientList").Add(client);
        // MatchDebriefManager (on the player prefab) destroys a second instance's object in Awake.
        MatchDebriefManager local = MatchDebriefManager.Instance;
        MatchDebriefManager.Instance = null;
        GameObject go = Object.Instantiate(nm.NetworkConfig.PlayerPrefab, at, Quaternion.identity);
        MatchDebriefManager.Instance = local;
        NetworkObject no = go.GetComponent<NetworkObject>();
        no.SpawnWithOwnership(1);
        client.PlayerObject = no;
        return go.GetComponent<PlayerCombat>();
    }

    /// Aims a little below the horizon (at a body ahead), aiming down sights and settled.
    void AimDownSights()
    {
        Input.SetMouseDelta(new Vector2(0f, -30f));
        Engine.Step(1);
        Hold(KeyCode.Mouse1);
        Engine.Wait(1.6f);
    }

    List<AudioSystem.OneShot> Shoot()
    {
        Input.Press(KeyCode.Mouse0);
        var heard = Run(1);
        Input.Release(KeyCode.Mouse0);
        heard.AddRange(Run(1));
        return heard;
    }

    // ---------------------------------------------------------------- weapons

    [Fact]
    public void WeaponsSwitchAimAndFireByTheirModesAndRates()
    {
        Deploy();
        InventoryItem rifle = inv.equippedPrimary;
        inv.equippedSecondary = new InventoryItem(Content.Shotgun, 0, 0, 6);
        Assert.Equal(0, combat.activeSlot);

        // Pistol in 0.5 s, the long guns in 1.5 s, each with its equip sound and the voice line.
        var heard = new List<AudioSystem.OneShot>();
        Input.Press(KeyCode.Alpha3); heard.AddRange(Run(1)); Input.Release(KeyCode.Alpha3);
        Assert.True(combat.isSwitching);
        Assert.True(Heard(heard, "voice_SwitchWeapon") && Heard(heard, "wpn_Equip_M4_Carbine"));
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
        Engine.Wait(1f);
        Assert.False(combat.isADS);
        Assert.Equal(60f, cam.fieldOfView, 1);
        rifle.attachments.Clear();

        // Semi: one round a press, however long it is held.
        int Rounds() { return rifle.attachedMagazine.currentAmmo; }
        Hold(KeyCode.Mouse0);
        Engine.Wait(1f);
        Release(KeyCode.Mouse0);
        Assert.Equal(29, Rounds());
        Assert.True(OnScreen("SEMI [1]"));

        // X cycles the modes: auto fires every fireRate (0.1 s) while held.
        Input.Press(KeyCode.X); heard = Run(1); Input.Release(KeyCode.X);
        Assert.True(Heard(heard, "ui_SwitchMode"));
        Engine.Step(1);
        Assert.True(OnScreen("AUTO [>>>]"));
        // (a frame boundary can add a frame to each gap).
        Hold(KeyCode.Mouse0);
        Engine.Wait(1f);
        Release(KeyCode.Mouse0);
        Assert.InRange(29 - Rounds(), 9, 11);

        // A muzzle attachment's fire-rate modifier halves the time between rounds.
        ItemData brake = ScriptableObject.CreateInstance<ItemData>();
        brake.itemName = "Brake";
        brake.attachmentArchetype = AttachmentArchetype.Muzzle;
        brake.fireRateModifier = 0.5f;
        rifle.attachments[2] = new InventoryItem(brake, 0, 0);
        rifle.attachedMagazine.currentAmmo = 30;
        Hold(KeyCode.Mouse0);
        Engine.Wait(1f);
        Release(KeyCode.Mouse0);
        Assert.InRange(30 - Rounds(), 15, 21);
        rifle.attachments.Clear();

        // Burst: three rounds a press, burstFireRate apart (at least 0.08 s).
        Key(KeyCode.X);
        Engine.Step(1);
        Assert.True(OnScreen("BURST [3]"));
        int before = Rounds();
        Hold(KeyCode.Mouse0);
        Engine.Step(1);
        Assert.Equal(before - 1, Rounds());
        Engine.Wait(0.1f);
        Assert.Equal(before - 2, Rounds());
        Engine.Wait(1f);
        Release(KeyCode.Mouse0);
        Assert.Equal(before - 3, Rounds());
        Key(KeyCode.X);
        Assert.Equal(0, rifle.currentFireModeIndex);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void RecoilAndSpreadShrinkWhenCrouchedSettledAndWithMastery()
    {
        Deploy();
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
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void LowAndOutOfAmmoVoices()
    {
        Deploy();
        InventoryItem rifle = combat.GetActiveWeapon();
        rifle.attachedMagazine.currentAmmo = 7;
        Assert.False(Heard(Shoot(), "voice_LowAmmo"));
        Engine.Wait(0.2f);
        Assert.True(Heard(Shoot(), "voice_LowAmmo"));
        rifle.attachedMagazine.currentAmmo = 0;
        Engine.Wait(3.1f);
        var heard = Shoot();
        Assert.True(Heard(heard, "voice_OutOfAmmo"));
        Assert.False(Heard(heard, "wpn_Fire_M4_Carbine"));
        Assert.Empty(Engine.Exceptions);
    }
}
