/*
 * Runs the match world on every peer but spawns enemies on the server only. Each peer measures its
 * own player's furthest forward travel from where that player stood at match start, maps it to a
 * biome in a rotating order built from NetworkMenu's mask, and saves the profile's distance record
 * in 25 m steps. The server anchors sector 0 at the rearmost player, spawns initialSectors at
 * once, then adds one whenever the leading living player nears the end of the spawned road. It
 * also publishes safeZoneFrontZ, or float.MaxValue outside a match or with nobody alive.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Match world: distance travelled, sectors of road with enemies spawned ahead of the squad,
/// the biome of each sector and the front edge of the safe zone (the fog beyond it).
/// </summary>
public class HighwayManager : NetworkBehaviour
{
    /// <summary>
    /// Last HighwayManager to wake; Awake overwrites it without checking for an existing one.
    /// </summary>
    public static HighwayManager Instance;

    [Header("--- СЕКТОРЫ ---")]
    [Tooltip("Length of one sector of road, metres")]
    public float sectorLength = 100f;
    [Tooltip("Sectors spawned when the match starts")]
    public int initialSectors = 2;
    [Tooltip("Half the road width; enemies are spread across it")]
    public float roadHalfWidth = 6f;

    [Header("--- ВРАГИ ---")]
    public GameObject enemyPrefab;
    public int enemiesPerSector = 3;

    [Header("--- ЗОНА ОТРЯДА ---")]
    [Tooltip("How far ahead of the rearmost living player the safe zone reaches")]
    public float maxSquadSpread = 60f;

    [HideInInspector] public float localDistance = 0f;
    /// <summary>
    /// Written only in UpdateServer, which runs only on the server; the default float.MaxValue also
    /// covers the time before its first update.
    /// </summary>
    public NetworkVariable<float> safeZoneFrontZ = new NetworkVariable<float>(float.MaxValue);

    private bool _matchRunning = false;
    /// <summary>
    /// IsGameActive as of the previous frame, so EndLocalMatch runs once, on the change from true
    /// to false.
    /// </summary>
    private bool _wasGameActive = false;

    // Local player's start (every peer)
    private bool _hasLocalStart = false;
    /// <summary>
    /// Z of the local player when first found after match start; localDistance is measured from it.
    /// </summary>
    private float _localStartZ = 0f;
    /// <summary>
    /// Enabled biomes in enum order, rebuilt at each match start; sector n uses entry n modulo the
    /// count.
    /// </summary>
    private readonly List<BiomeType> _biomeOrder = new List<BiomeType>();

    // Sector generation (server)
    private float _originZ = 0f;
    /// <summary>
    /// The end of the spawned road is _originZ + _sectorsSpawned * sectorLength.
    /// </summary>
    private int _sectorsSpawned = 0;
    /// <summary>
    /// Running count across the match that PickArchetype uses to space out civilians.
    /// </summary>
    private int _enemiesSpawned = 0;
    /// <summary>
    /// Kept so the next StartMatchGeneration can despawn this match's enemies; null entries are
    /// ones destroyed since.
    /// </summary>
    private readonly List<NetworkObject> _spawnedEnemies = new List<NetworkObject>();

    /// <summary>
    /// Record value last written to disk; the next save waits until the record passes it by
    /// RECORD_SAVE_STEP, or until the match ends.
    /// </summary>
    private float _lastSavedRecord = 0f;
    private const float RECORD_SAVE_STEP = 25f;

    private void Awake()
    {
        Instance = this;
    }

    // Host only: called by NetworkMenu when the match is deployed.
    public void StartMatchGeneration()
    {
        // Clients return here; they begin their local match from IsGameActive in Update instead.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

        // Leftovers of a previous match in the same session
        foreach (NetworkObject old in _spawnedEnemies)
        {
            if (old != null) old.Despawn();
        }
        _spawnedEnemies.Clear();

        // Sets _matchRunning, so Update on the host does not begin the match a second time.
        BeginLocalMatch();

        // Sector 0 starts at the rearmost player
        bool anyPlayer = false;
        float minZ = float.MaxValue;
        foreach (PlayerCombat p in FindObjectsByType<PlayerCombat>(FindObjectsSortMode.None))
        {
            anyPlayer = true;
            minZ = Mathf.Min(minZ, p.transform.position.z);
        }
        // E.g. players at Z 10 and 4 give origin 4; with no PlayerCombat found, the local start,
        // else this object's Z, is used.
        _originZ = anyPlayer ? minZ : (_hasLocalStart ? _localStartZ : transform.position.z);

        _sectorsSpawned = 0;
        _enemiesSpawned = 0;
        // With sectorLength 100 and initialSectors 2, enemies fill origin to origin + 200.
        for (int i = 0; i < initialSectors; i++) SpawnNextSector();
    }

    private void BeginLocalMatch()
    {
        _matchRunning = true;
        localDistance = 0f;
        _hasLocalStart = false;
        // If the player object is not spawned yet, UpdateLocalDistance keeps retrying this.
        TryRecordLocalStart();
        BuildBiomeOrder();
        // Baseline for the stepwise saves, so only a gain over the stored record causes a write.
        if (EconomyManager.Profile != null) _lastSavedRecord = EconomyManager.Profile.maxDistanceRecord;
    }

    private void EndLocalMatch()
    {
        _matchRunning = false;
        SaveRecordIfRaised();
    }

    private void BuildBiomeOrder()
    {
        _biomeOrder.Clear();
        System.Array values = System.Enum.GetValues(typeof(BiomeType));
        foreach (BiomeType b in values)
        {
            // Bit i of EnabledBiomeMask enables the biome whose enum value is i; e.g. mask 5
            // enables values 0 and 2.
            if ((NetworkMenu.EnabledBiomeMask & (1 << (int)b)) != 0) _biomeOrder.Add(b);
        }
        // No biome enabled: use them all
        if (_biomeOrder.Count == 0)
        {
            foreach (BiomeType b in values) _biomeOrder.Add(b);
        }
    }

    private Transform GetLocalPlayer()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.SpawnManager == null) return null;
        NetworkObject local = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
        return local != null ? local.transform : null;
    }

    private void TryRecordLocalStart()
    {
        Transform player = GetLocalPlayer();
        if (player == null) return;
        _localStartZ = player.position.z;
        _hasLocalStart = true;
    }

    private void Update()
    {
        bool active = NetworkMenu.IsGameActive;
        if (active && !_matchRunning) BeginLocalMatch(); // clients: the match started by message
        else if (!active && _wasGameActive && _matchRunning) EndLocalMatch();
        _wasGameActive = active;

        if (_matchRunning && active)
        {
            UpdateLocalDistance();
        }

        if (IsServer)
        {
            // The server also calls this outside a match, so safeZoneFrontZ is reset to
            // float.MaxValue.
            UpdateServer(_matchRunning && active);
        }
    }

    private void UpdateLocalDistance()
    {
        if (!_hasLocalStart) TryRecordLocalStart();
        Transform player = GetLocalPlayer();
        if (!_hasLocalStart || player == null) return;

        float travelled = player.position.z - _localStartZ;
        // Only forward progress counts: walking back leaves localDistance at its maximum.
        if (travelled > localDistance) localDistance = travelled;

        // Biome of the sector reached
        if (_biomeOrder.Count > 0 && HighwayAtmosphere.Instance != null && sectorLength > 0f)
        {
            // E.g. 250 m with 100 m sectors is sector 2; with three biomes enabled that is
            // _biomeOrder[2], and 350 m wraps to _biomeOrder[0].
            int sector = Mathf.FloorToInt(localDistance / sectorLength);
            HighwayAtmosphere.Instance.SetBiome(_biomeOrder[sector % _biomeOrder.Count]);
        }

        // Personal best
        PlayerProfileData profile = EconomyManager.Profile;
        if (profile != null && localDistance > profile.maxDistanceRecord)
        {
            profile.maxDistanceRecord = localDistance;
            // The record rises in memory every frame but is written only after a 25 m gain since
            // the last save; EndLocalMatch writes any remainder.
            if (profile.maxDistanceRecord - _lastSavedRecord >= RECORD_SAVE_STEP) SaveRecordIfRaised();
        }
    }

    private void SaveRecordIfRaised()
    {
        PlayerProfileData profile = EconomyManager.Profile;
        // No write when the record has not risen past the saved value.
        if (profile == null || profile.maxDistanceRecord <= _lastSavedRecord) return;
        _lastSavedRecord = profile.maxDistanceRecord;
        EconomyManager.SaveProfile();
    }

    private void UpdateServer(bool inMatch)
    {
        if (!inMatch)
        {
            if (safeZoneFrontZ.Value != float.MaxValue) safeZoneFrontZ.Value = float.MaxValue;
            return;
        }

        bool anyAlive = false;
        float rearZ = float.MaxValue;
        float frontZ = float.MinValue;
        foreach (PlayerCombat p in FindObjectsByType<PlayerCombat>(FindObjectsSortMode.None))
        {
            // Downed or dead players neither anchor the safe zone nor trigger new sectors.
            if (p.currentHP.Value <= 0f || p.isDowned.Value) continue;
            anyAlive = true;
            float z = p.transform.position.z;
            rearZ = Mathf.Min(rearZ, z);
            frontZ = Mathf.Max(frontZ, z);
        }

        // E.g. rearmost living player at Z 30 with maxSquadSpread 60 puts the front at 90.
        float front = anyAlive ? rearZ + maxSquadSpread : float.MaxValue;
        // Assigned only on change, so an unchanged value is not resent each frame.
        if (safeZoneFrontZ.Value != front) safeZoneFrontZ.Value = front;

        // Next sector once the squad is within one sector of the end of the last one
        if (anyAlive && sectorLength > 0f && frontZ + sectorLength >= _originZ + _sectorsSpawned * sectorLength)
        {
            // E.g. origin 0, two 100 m sectors spawned: road ends at 200, so a leader at Z 100
            // adds the third; at most one sector per frame.
            SpawnNextSector();
        }
    }

    private void SpawnNextSector()
    {
        // Start is taken before the increment, so sector k spans origin + k * length to origin +
        // (k + 1) * length.
        float sectorStart = _originZ + _sectorsSpawned * sectorLength;
        _sectorsSpawned++;
        _spawnedEnemies.RemoveAll(n => n == null); // despawned ones
        // The sector still counts when no prefab or count is set, so the road end keeps advancing.
        if (enemyPrefab == null || enemiesPerSector <= 0) return;

        // E.g. 3 enemies in a 100 m sector sit 25, 50 and 75 m past its start.
        for (int i = 0; i < enemiesPerSector; i++)
        {
            // Evenly spaced along the sector, ahead of its start
            float z = sectorStart + sectorLength * (i + 1) / (enemiesPerSector + 1);
            float x = transform.position.x + UnityEngine.Random.Range(-roadHalfWidth, roadHalfWidth);
            Vector3 pos = new Vector3(x, transform.position.y, z);

            // Yaw 180 turns each enemy toward -Z, the side the squad advances from.
            GameObject enemyObj = Instantiate(enemyPrefab, pos, Quaternion.Euler(0f, 180f, 0f));
            NetworkObject netObj = enemyObj.GetComponent<NetworkObject>();
            if (netObj != null)
            {
                // Spawned before Configure, so the health that EnemyAI.OnNetworkSpawn sets is
                // replaced by the chosen tier's.
                netObj.Spawn();
                _spawnedEnemies.Add(netObj);
            }

            EnemyAI ai = enemyObj.GetComponent<EnemyAI>();
            if (ai != null) ai.Configure(PickArchetype(), PickTier());
            // Counted even without an EnemyAI, keeping the civilian cadence tied to spawn slots.
            _enemiesSpawned++;
        }
    }

    /// <summary>
    /// The count is zero-based, so spawns counted 3, 7, 11 (the 4th, 8th, 12th) become civilians.
    /// </summary>
    private EnemyArchetype PickArchetype()
    {
        // Every fourth spawn is a civilian, unless the rule makes everyone hostile
        if (!NetworkMenu.MutatorAllEnemies && _enemiesSpawned % 4 == 3) return EnemyArchetype.Civilian;
        return EnemyArchetype.Soldier;
    }

    private EnemyAI.EnemyTier PickTier()
    {
        // Tier challenges combine: two flags allow both tiers, no flag allows all three; the pick
        // is uniform over the allowed list.
        List<EnemyAI.EnemyTier> allowed = new List<EnemyAI.EnemyTier>();
        if (NetworkMenu.ChallengeTier1Only) allowed.Add(EnemyAI.EnemyTier.Tier1_Rebel);
        if (NetworkMenu.ChallengeTier2Only) allowed.Add(EnemyAI.EnemyTier.Tier2_Mercenary);
        if (NetworkMenu.ChallengeTier3Only) allowed.Add(EnemyAI.EnemyTier.Tier3_Elite);
        if (allowed.Count == 0)
        {
            allowed.Add(EnemyAI.EnemyTier.Tier1_Rebel);
            allowed.Add(EnemyAI.EnemyTier.Tier2_Mercenary);
            allowed.Add(EnemyAI.EnemyTier.Tier3_Elite);
        }
        return allowed[UnityEngine.Random.Range(0, allowed.Count)];
    }
}
