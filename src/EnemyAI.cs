using System.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Enemy or civilian on the highway. The server owns its state: it wakes after a short spawn
/// time, takes damage by tier and armour, dies and is despawned, and civilians can be rescued.
/// No movement and no attacks.
/// </summary>
public class EnemyAI : NetworkBehaviour
{
    public enum ActionState { Spawning, Idle, Dead }
    public enum EnemyTier { Tier1_Rebel, Tier2_Mercenary, Tier3_Elite }

    [Header("--- ЗДОРОВЬЕ ПО УРОВНЮ ---")]
    public float tier1Health = 60f;
    public float tier2Health = 100f;
    public float tier3Health = 150f;

    [Header("--- ТАЙМИНГИ ---")]
    public float spawnDuration = 1f;
    public float despawnDelay = 4f;

    public NetworkVariable<EnemyArchetype> archetype = new NetworkVariable<EnemyArchetype>(EnemyArchetype.Soldier);
    public NetworkVariable<ActionState> currentAction = new NetworkVariable<ActionState>(ActionState.Spawning);
    public NetworkVariable<EnemyTier> currentTier = new NetworkVariable<EnemyTier>(EnemyTier.Tier1_Rebel);

    private float _health;
    private float _spawnTimer;
    private AudioSource _audio;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (IsServer)
        {
            currentAction.Value = ActionState.Spawning;
            _spawnTimer = 0f;
            _health = GetMaxHealth(currentTier.Value);
        }
    }

    // Server: set by HighwayManager right after the spawn.
    public void Configure(EnemyArchetype type, EnemyTier tier)
    {
        archetype.Value = type;
        currentTier.Value = tier;
        _health = GetMaxHealth(tier);
    }

    private float GetMaxHealth(EnemyTier tier)
    {
        switch (tier)
        {
            case EnemyTier.Tier2_Mercenary: return tier2Health;
            case EnemyTier.Tier3_Elite: return tier3Health;
            default: return tier1Health;
        }
    }

    private static int GetArmor(EnemyTier tier)
    {
        switch (tier)
        {
            case EnemyTier.Tier2_Mercenary: return 1;
            case EnemyTier.Tier3_Elite: return 2;
            default: return 0;
        }
    }

    private void Update()
    {
        if (!IsServer || currentAction.Value != ActionState.Spawning) return;
        _spawnTimer += Time.deltaTime;
        if (_spawnTimer >= spawnDuration) currentAction.Value = ActionState.Idle;
    }

    // Server only. attackerClientId is ulong.MaxValue when the shooter is unknown.
    public void TakeDamage(float damage, int armorPenetration, ulong attackerClientId)
    {
        if (!IsServer || currentAction.Value == ActionState.Dead) return;

        if (armorPenetration < GetArmor(currentTier.Value)) damage *= 0.5f;
        _health -= damage;
        if (_health > 0f) return;

        _health = 0f;
        currentAction.Value = ActionState.Dead;

        if (archetype.Value == EnemyArchetype.Civilian)
        {
            if (NetworkMenu.ChallengeNoCivilianCasualties) PlayerCombat.IsMatchLost.Value = true;
        }
        else if (attackerClientId != ulong.MaxValue)
        {
            KillCreditRpc(attackerClientId, currentTier.Value.ToString());
        }

        StartCoroutine(DespawnAfterDelay());
    }

    // Each peer credits the kill only to its own local player.
    [Rpc(SendTo.Everyone)]
    private void KillCreditRpc(ulong attackerClientId, string tierName)
    {
        if (NetworkManager.Singleton == null || attackerClientId != NetworkManager.Singleton.LocalClientId) return;
        MatchDebriefManager.RegisterKill();

        // The kill also counts for the weapon in hand and the biome the player is in.
        PlayerCombat combat = LocalCombat();
        InventoryItem weapon = combat != null ? combat.GetActiveWeapon() : null;
        string biome = HighwayAtmosphere.Instance != null ? HighwayAtmosphere.Instance.CurrentBiome.ToString() : null;
        PlayerStatsManager.RecordKill(tierName, weapon != null ? weapon.data.itemName : null, biome);
    }

    // This machine's own player, for what a kill or a rescue credits to it.
    private static PlayerCombat LocalCombat()
    {
        NetworkObject player = NetworkManager.Singleton.SpawnManager != null ? NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject() : null;
        return player != null ? player.GetComponent<PlayerCombat>() : null;
    }

    private IEnumerator DespawnAfterDelay()
    {
        yield return new WaitForSeconds(despawnDelay);
        if (IsSpawned) NetworkObject.Despawn();
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void RescueCivilianServerRpc(RpcParams rpcParams = default)
    {
        if (!IsSpawned || archetype.Value != EnemyArchetype.Civilian || currentAction.Value == ActionState.Dead) return;

        RescuedRpc(rpcParams.Receive.SenderClientId);
        NetworkObject.Despawn();
    }

    // The rescuer's own machine records the rescue and plays its operator's voice line.
    [Rpc(SendTo.Everyone)]
    private void RescuedRpc(ulong rescuerClientId)
    {
        if (NetworkManager.Singleton == null || rescuerClientId != NetworkManager.Singleton.LocalClientId) return;

        PlayerStatsManager.RecordRescue();

        PlayerCombat combat = LocalCombat();
        if (combat != null) combat.PlayRescueCivilianVoice();
    }

    // channel: "Weapon", "Move" or "Hit", each with the profile's enemy volume.
    public void PlayEnemySound(AudioClip clip, string channel)
    {
        if (clip == null) return;

        if (_audio == null)
        {
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 1f;
        }

        float volume = 1f;
        PlayerProfileData profile = EconomyManager.Profile;
        if (profile != null)
        {
            if (channel == "Weapon") volume = profile.enemyWpnVol;
            else if (channel == "Move") volume = profile.enemyMoveVol;
            else if (channel == "Hit") volume = profile.enemyHitVol;
        }

        _audio.PlayOneShot(clip, volume);
    }
}
