/*
 * Runs one networked player's combat and survival. On the server it drains hunger and water, takes
 * health when either runs out, and turns zero health into a downed state, or into a lost match
 * when fewer than two clients are connected. On the owning client, Update reads input to aim,
 * switch slots, reload, fire, revive teammates and throw tacticals, gated in a fixed order by
 * death, downed, UI and busy states. Reloads and switches share actionEndTime and actionDuration
 * timing. Shots spawn on the shooter at once and are relayed through the server to other clients.
 * Hits go from the server to the owner, who applies helmet and vest absorption and sends the
 * remaining damage back to the server.
 */
using UnityEngine;
using Unity.Netcode; 

[RequireComponent(typeof(CharacterController))]
public class PlayerCombat : NetworkBehaviour
{
    /// <summary>
    /// The downed teammate under the crosshair within 3.5 units. HandleReviveInteraction sets it
    /// and clears it when the aim leaves; it is also cleared while this player is downed.
    /// </summary>
    [HideInInspector] public PlayerCombat targetToRevive;
    /// <summary>
    /// Seconds F has been held on a downed teammate. It resets to 0 on release, when looking away,
    /// and after each revive request.
    /// </summary>
    [HideInInspector] public float reviveTimer = 0f;
    /// <summary>
    /// Seconds of continuous F-holding needed before ReviveServerRpc is sent.
    /// </summary>
    public const float REVIVE_TIME_REQUIRED = 5.0f; 

    /// <summary>
    /// Only server code writes these. HP starts at 100 but is reset to GetMaxHP() on the server at
    /// spawn; hunger and water are clamped to 0..100 wherever they change.
    /// </summary>
    public NetworkVariable<float> currentHP = new NetworkVariable<float>(100f);
    public NetworkVariable<float> currentHunger = new NetworkVariable<float>(100f);
    public NetworkVariable<float> currentWater = new NetworkVariable<float>(100f);

    /// <summary>
    /// Set by the server when HP reaches zero and more than one client is connected; HP is then
    /// pinned at 1 while downed.
    /// </summary>
    public NetworkVariable<bool> isDowned = new NetworkVariable<bool>(false);
    // Netcode syncs only the variables of spawned objects, so the match state lives on the host's
    // player (matchLost) and IsMatchLost points at it once that player spawns.
    public NetworkVariable<bool> matchLost = new NetworkVariable<bool>(false);
    /// <summary>
    /// Survival decay, ApplyDamageServerRpc and CheckForSquadWipe write through this shared static,
    /// so any one player's solo death or squad wipe flips the lost state seen by every PlayerCombat
    /// instance.
    /// </summary>
    public static NetworkVariable<bool> IsMatchLost = new NetworkVariable<bool>(false);
    /// <summary>
    /// Seconds the owner has spent beyond the safe zone's front edge; it drops back to 0 as soon as
    /// the player is inside again.
    /// </summary>
    [HideInInspector] public float fogTimer = 0f;
    /// <summary>
    /// Once fogTimer reaches this many seconds, the owner asks the server for 9999 damage each
    /// frame until the downed or lost state takes over.
    /// </summary>
    public const float MAX_FOG_TIME = 5.0f;

    // Tactical light server replicated state
    public NetworkVariable<bool> isTacticalLightOn = new NetworkVariable<bool>(false);
    /// <summary>
    /// These defaults equal the values UpdateTacticalLight sends when no flashlight attachment is
    /// found.
    /// </summary>
    public NetworkVariable<float> tacticalLightRange = new NetworkVariable<float>(40f);
    public NetworkVariable<float> tacticalLightAngle = new NetworkVariable<float>(50f);

    /// <summary>
    /// Recomputed on every read through GetMaxHP, so a skin change is reflected at once.
    /// </summary>
    public float maxHP
    {
        get { return GetMaxHP(); }
    }

    /// <summary>
    /// Sibling components cached in Awake; any of them may be null, and most uses check for that.
    /// </summary>
    private TacticalInventoryUI _inv;
    /// <summary>
    /// Assigned only on the owner in OnNetworkSpawn, so camera-driven methods return early on every
    /// other instance.
    /// </summary>
    private Camera _cam;
    private PlayerController _controller;
    private PlayerSkinManager _skinManager;
    private PlayerSoundManager _soundManager;
    private PlayerWeaponViewModel _viewModel;

    // Hotbar Equip Slot (0 = Slot 1, 1 = Slot 2, 2 = Slot 3)
    public int activeSlot = 0;
    /// <summary>
    /// Slot chosen by StartSwitching; it becomes activeSlot only when the switch timer expires in
    /// Update.
    /// </summary>
    private int _targetSlot = 0;
    
    // High-accuracy Internal Handling timing
    public bool isReloading = false;
    /// <summary>
    /// isReloading, isSwitching and isHealing block ADS, slot keys, reload, firing and full
    /// movement speed while set.
    /// </summary>
    public bool isSwitching = false;
    /// <summary>
    /// Total length of the current reload or switch; GetActionProgress divides the remaining time
    /// by it.
    /// </summary>
    public float actionDuration = 1f;
    public bool isADS = false;
    private bool _wasADS = false;
    public bool isHealing = false;
    /// <summary>
    /// Time.time at which the current reload or switch completes.
    /// </summary>
    public float actionEndTime = 0f;
    /// <summary>
    /// Earliest Time.time at which a new trigger pull can fire. Cancelling a reload by clicking
    /// pushes it 0.2 s ahead.
    /// </summary>
    private float _nextFireTime = 0f;
    
    /// <summary>
    /// Replaced with the owner camera's own FOV at spawn; HandleCameraZoom eases back to it when
    /// not aiming.
    /// </summary>
    private float _defaultFOV = 60f;
    /// <summary>
    /// Seconds the controller has reported standing still. Once it reaches aimSettleDuration,
    /// ExecuteShot halves spread and scales recoil by 0.8.
    /// </summary>
    public float aimSettleTimer = 0f;
    public float aimSettleDuration = 1.5f;

    // Mag swapping
    private InventoryItem _magToLoad;
    /// <summary>
    /// The magazine pulled out of the weapon when a reload starts. FinishReload stores it in the
    /// backpack at the fresh magazine's old grid cell; CancelReload returns it or drops it.
    /// </summary>
    private InventoryItem _tempMag;

    // Revolver per-round chamber reload (Fallout-style)
    private bool _isInternalReload = false;
    /// <summary>
    /// Weapon being loaded round by round; the reload aborts if it is no longer in any equipped
    /// slot.
    /// </summary>
    private InventoryItem _internalReloadWeapon;
    /// <summary>
    /// Ammo box rounds are drawn from; it is looked up again whenever it empties.
    /// </summary>
    private InventoryItem _internalReloadAmmoSource;
    /// <summary>
    /// Accumulated time toward the next single-round insertion.
    /// </summary>
    private float _internalReloadTimer;
    /// <summary>
    /// Grid cell the fresh magazine occupied, reused for the magazine it replaces.
    /// </summary>
    private int _magSwapX, _magSwapY;

    // Burst State
    private int _burstShotsRemaining = 0;
    /// <summary>
    /// Time.time at which HandleBurst fires the next round of a burst.
    /// </summary>
    private float _nextBurstShotTime = 0f;
    /// <summary>
    /// Weapon captured at the trigger pull, so the remaining burst rounds come from that item.
    /// </summary>
    private InventoryItem _burstWeapon;

    /// <summary>
    /// Local latch set once HP hits zero outside the downed state, or when the match is lost. It
    /// keeps death sounds and stats to one per death and is cleared while alive.
    /// </summary>
    private bool _isDead = false;
    /// <summary>
    /// Edge detector so the downed sound plays once per downing, not every frame.
    /// </summary>
    private bool _wasDownedLocally = false;

    private Light _tacticalLight;
    /// <summary>
    /// Next Time.time at which the enemy-spotting raycast may run, giving two scans a second.
    /// </summary>
    private float _enemySpotScanTimer = 0f;

    /// <summary>
    /// -1 marks "not built yet"; the first Awake builds the mask and every instance then shares it.
    /// </summary>
    private static int _combatIgnoreMask = -1;

    /// <summary>
    /// Read-only views of the in-progress magazine swap for other components.
    /// </summary>
    public InventoryItem TempMag => _tempMag;
    public int MagSwapX => _magSwapX;
    public int MagSwapY => _magSwapY;

    private void Awake() 
    { 
        _inv = GetComponent<TacticalInventoryUI>(); 
        _controller = GetComponent<PlayerController>();
        _skinManager = GetComponent<PlayerSkinManager>();
        _soundManager = GetComponent<PlayerSoundManager>();
        _viewModel = GetComponent<PlayerWeaponViewModel>();

        // Clears the bits of the Ignore Raycast, Loot, Decal and Player layers and leaves every
        // other layer hittable by shots.
        if (_combatIgnoreMask == -1)
        {
            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
            int lootLayer = LayerMask.NameToLayer("Loot");
            int decalLayer = LayerMask.NameToLayer("Decal");
            int characterLayer = LayerMask.NameToLayer("Player"); // Character layer
            _combatIgnoreMask = ~((1 << ignoreRaycastLayer) | (1 << lootLayer) | (1 << decalLayer) | (1 << characterLayer));
        }
    }

    /// <summary>
    /// The owner binds its camera and closes menu and loading overlays. Every instance then builds
    /// its own spot light: on the camera for the owner, on the body for others. The light starts
    /// disabled until SyncTacticalLightVisuals turns it on.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            // Reached only by the owner, so non-owner copies of this player never get a camera
            // reference.
            _cam = GetComponentInChildren<Camera>();
            if (_cam != null) _defaultFOV = _cam.fieldOfView;
            NetworkMenu.IsEscMenuOpen = false; 

            if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
        }

        // Create tactical light visually matching players
        GameObject lightObj = new GameObject("TacticalLight");
        // An owner without a child camera falls through to the body-mounted placement.
        if (IsOwner && _cam != null)
        {
            lightObj.transform.SetParent(_cam.transform);
            lightObj.transform.localPosition = new Vector3(0.10f, -0.10f, 0.35f);
            lightObj.transform.localRotation = Quaternion.identity;
        }
        else
        {
            // Non-owners: attach to character body
            lightObj.transform.SetParent(transform);
            // Body mount 1.5 units up and 0.35 forward, so other players see the beam leave near
            // the torso.
            lightObj.transform.localPosition = new Vector3(0f, 1.5f, 0.35f);
            lightObj.transform.localRotation = Quaternion.identity;
        }

        _tacticalLight = lightObj.AddComponent<Light>();
        _tacticalLight.type = LightType.Spot;
        _tacticalLight.shadows = LightShadows.Soft;
        _tacticalLight.shadowBias = 0.02f;
        _tacticalLight.shadowNormalBias = 0.1f;
        _tacticalLight.shadowNearPlane = 0.1f;
        _tacticalLight.cullingMask = ~0; // cast beams on ALL surfaces including walls, floor and ceilings
        _tacticalLight.enabled = false;

        // Each instance of the host's player rebinds the static to its own replicated matchLost,
        // so clients and host read one server-written flag.
        if (NetworkObject.OwnerClientId == NetworkManager.ServerClientId) IsMatchLost = matchLost;
        if (IsServer)
        {
            // Only the server may write a NetworkVariable, so the starting HP is set here rather
            // than on clients.
            currentHP.Value = GetMaxHP();
        }
    }

    /// <summary>
    /// Runs after Awake, so _inv is already cached when the owner picks a starting slot.
    /// </summary>
    private void Start()
    {
        if (IsOwner)
        {
            AutoSelectFirstAvailableWeapon();
        }
    }

    /// <summary>
    /// Returns a skin's hpBonus as the full maximum, not as an addition. It looks first at this
    /// player's skin manager, then at the profile's selected operator in the scene menu's skin
    /// list, and otherwise uses 100. For example, an active skin with hpBonus 120 gives a maximum
    /// of 120.
    /// </summary>
    public float GetMaxHP()
    {
        // Local skin manager check
        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            // The index is replicated, so the server and all clients resolve the same skin for
            // this player.
            int idx = _skinManager.currentSkinIndex.Value;
            if (idx >= 0 && idx < _skinManager.availableSkins.Length && _skinManager.availableSkins[idx] != null)
            {
                return _skinManager.availableSkins[idx].hpBonus;
            }
        }

        // Remote operator check (when spawned in-game, only EconomyManager persists)
        if (EconomyManager.Profile != null)
        {
            int op = EconomyManager.Profile.selectedOperatorIndex;
            // A scene search that runs on each call reaching this fallback, including the
            // per-frame starvation damage clamp.
            var menu = Object.FindFirstObjectByType<NetworkMenu>();
            if (menu != null && menu.availableSkins != null && op >= 0 && op < menu.availableSkins.Length && menu.availableSkins[op] != null)
            {
                return menu.availableSkins[op].hpBonus;
            }
        }
        return 100f;
    }

    /// <summary>
    /// Slots 0, 1 and 2 map to primary, secondary and pistol. A slot counts only when both the item
    /// and its data exist; any other slot number is false.
    /// </summary>
    public bool HasWeaponInSlot(int slot)
    {
        if (_inv == null) return false;
        if (slot == 0) return _inv.equippedPrimary != null && _inv.equippedPrimary.data != null;
        if (slot == 1) return _inv.equippedSecondary != null && _inv.equippedSecondary.data != null;
        if (slot == 2) return _inv.equippedPistol != null && _inv.equippedPistol.data != null;
        return false;
    }

    /// <summary>
    /// Priority is primary, then secondary, then pistol. When all three are empty, activeSlot is
    /// left unchanged.
    /// </summary>
    public void AutoSelectFirstAvailableWeapon()
    {
        if (HasWeaponInSlot(0)) activeSlot = 0;
        else if (HasWeaponInSlot(1)) activeSlot = 1;
        else if (HasWeaponInSlot(2)) activeSlot = 2;
    }

    /// <summary>
    /// Returns the first AmmoBox in backpack order with a matching caliber and rounds left. List
    /// order therefore decides which box drains first.
    /// </summary>
    private InventoryItem FindAmmoForCaliber(AmmoCaliber caliber)
    {
        if (_inv == null || _inv.backpackItems == null) return null;
        return _inv.backpackItems.Find(item => 
            item != null && item.data != null && 
            item.data.type == ItemType.AmmoBox && 
            item.data.caliber == caliber && 
            item.currentAmmo > 0);
    }

    /// <summary>
    /// Magazine-less weapons count rounds on the item itself; others read the attached magazine.
    /// With no magazine attached the count is 0, which also blocks firing during a reload.
    /// </summary>
    private int GetCurrentWeaponAmmo(InventoryItem w)
    {
        if (w == null || w.data == null) return 0;
        if (w.data is WeaponData wData && wData.noMagazineRequired)
        {
            return w.currentAmmo;
        }
        if (w.attachedMagazine == null) return 0;
        return w.attachedMagazine.currentAmmo;
    }

    /// <summary>
    /// Server RPC that receives handling sound requests and broadcasts them to all clients.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void PlayHandlingSoundServerRpc(int actionId, string itemName)
    {
        // Echoes the request with this player's NetworkObjectId. The item travels by name and is
        // resolved against allGameItems on each receiver. Action ids are 0 equip, 1 unequip, 2
        // magazine out, 3 magazine in and 4 ADS.
        PlayHandlingSoundClientRpc(actionId, itemName, NetworkObject.NetworkObjectId);
    }

    /// <summary>
    /// Client RPC that receives from server and plays the handling sound on all instances.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void PlayHandlingSoundClientRpc(int actionId, string itemName, ulong playerId)
    {
        // Find the target player object
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(playerId, out NetworkObject netObj))
            return;

        // Sound plays from the identified player's sound manager; ids not spawned on this client,
        // or players without one, play nothing.
        PlayerSoundManager soundMgr = netObj.GetComponent<PlayerSoundManager>();
        if (soundMgr == null) return;

        // Resolve the actual ItemData from the shared registry on client side!
        ItemData targetData = null;
        // Linear name search where the first match wins; an unknown name plays nothing.
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (var item in _inv.allGameItems)
            {
                if (item != null && item.itemName == itemName)
                {
                    targetData = item;
                    break;
                }
            }
        }
        
        if (targetData == null) return; // Safety check

        // The action id must match the data type. For example, id 2 with a weapon's name finds no
        // MagazineData branch and stays silent.
        AudioClip clip = null;
        if (actionId == 0 && targetData is WeaponData equipWeapon)
            clip = equipWeapon.equipSound;
        else if (actionId == 1 && targetData is WeaponData unequipWeapon)
            clip = unequipWeapon.unequipSound;
        else if (actionId == 2 && targetData is MagazineData ejectMag)
            clip = ejectMag.reloadOutSound;
        else if (actionId == 3 && targetData is MagazineData insertMag)
            clip = insertMag.reloadInSound;
        else if (actionId == 4 && targetData is WeaponData adsWeapon)
            clip = adsWeapon.adsSound;

        // Also tells PlayWeaponClip whether that sound manager belongs to the local owner.
        if (clip != null)
            soundMgr.PlayWeaponClip(clip, soundMgr.IsOwner, false);
    }

    /// <summary>
    /// Runs every frame on every instance, using only replicated values plus the local dead flag.
    /// The inner cone is 60% of the outer one, so a 50° beam gets a 30° bright core.
    /// </summary>
    private void SyncTacticalLightVisuals()
    {
        if (_tacticalLight == null) return;

        bool shouldBeOn = isTacticalLightOn.Value && NetworkMenu.IsGameActive && !isDowned.Value && !_isDead && !IsMatchLost.Value;
        _tacticalLight.enabled = shouldBeOn;

        if (shouldBeOn)
        {
            _tacticalLight.range = tacticalLightRange.Value;
            _tacticalLight.spotAngle = tacticalLightAngle.Value;
            _tacticalLight.innerSpotAngle = tacticalLightAngle.Value * 0.6f;
            _tacticalLight.color = new Color(1.0f, 0.96f, 0.92f);
            _tacticalLight.intensity = 150f;
        }
    }

    /// <summary>
    /// Order matters. Light sync and the server's survival tick run for every instance first.
    /// Non-owners then leave, and the owner passes through match-lost, fog, downed, dead and UI
    /// gates before action completion and input run.
    /// </summary>
    private void Update()
    {
        // Always keep the tactical light visual synced for all players on all clients
        SyncTacticalLightVisuals();

        // UI overlay escape pause check (generalized)
        bool isUIBlocking = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen;

        // --- SURVIVAL STATS DECAY SERVER-SIDE (AUTHORITY) ---
        if (IsServer && NetworkMenu.IsGameActive && !NetworkMenu.MutatorDisableSurvival && currentHP.Value > 0 && !isDowned.Value)
        {
            // Hunger and Water (Base Decay: 0% in 30 minutes / 1800 seconds = 100/1800 = 0.055556% per second)
            // Thirst is twice as fast: 100/900 = 0.11111% per second
            float multiplier = (_controller != null && _controller.isSprinting) ? 1.5f : 1.0f;
            // Sprinting scales both rates by 1.5: hunger 0.0833 per second (100 to 0 in 1200 s)
            // and water 0.1667 per second (100 to 0 in 600 s).
            float hungerDecay = 0.05556f * multiplier;
            float thirstDecay = 0.11111f * multiplier;

            currentHunger.Value = Mathf.Clamp(currentHunger.Value - (Time.deltaTime * hungerDecay), 0f, 100f);
            currentWater.Value = Mathf.Clamp(currentWater.Value - (Time.deltaTime * thirstDecay), 0f, 100f);

            // Deep-Fatigue Damage (if empty: drain 1.5 HP/s)
            if (currentHunger.Value <= 0f || currentWater.Value <= 0f)
            {
                float damagePerSec = 1.5f;
                // With both meters empty the drain is 3 HP/s, so 100 HP lasts about 33 s.
                if (currentHunger.Value <= 0f && currentWater.Value <= 0f) damagePerSec *= 2.0f; // Double damage if starving AND thirsty

                // The upper clamp uses the skin-based maximum, so HP above it is pulled down while
                // starving.
                currentHP.Value = Mathf.Clamp(currentHP.Value - (Time.deltaTime * damagePerSec), 0f, GetMaxHP());
                if (currentHP.Value <= 0f)
                {
                    // Same rule as ApplyDamageServerRpc: with other clients connected the player
                    // goes down; alone, the match is lost at once.
                    int connectedCount = Unity.Netcode.NetworkManager.Singleton.ConnectedClients.Count;
                    if (connectedCount > 1)
                    {
                        isDowned.Value = true;
                        // Holding HP at 1 keeps the owner's death branch (HP <= 0 and not downed)
                        // from firing while downed.
                        currentHP.Value = 1f; // Wounded/Downed state trigger
                        PlayerStatsManager.RecordDown();
                        MatchDebriefManager.RegisterDown();
                        CheckForSquadWipe();
                    }
                    else
                    {
                        IsMatchLost.Value = true;
                        PlayerStatsManager.RecordDeath();
                    }
                }
            }
        }

        // --- LOCAL PLAYER INPUT BLOCK ---
        if (!IsOwner || !NetworkMenu.IsGameActive)
        {
            // Non-owners and inactive games only clear aim state. HandleCameraZoom returns at once
            // where there is no camera.
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            return;
        }

        // A lost match freezes all owner input. Only the local death sound and aim reset happen
        // here.
        if (IsMatchLost.Value)
        {
            // The server records the death; the owner only hears it, once.
            if (currentHP.Value <= 0 && !_isDead)
            {
                _isDead = true;
                if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Death);
            }
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            return;
        }

        // High-Tech Fog Survival Management
        if (HighwayManager.Instance != null && transform.position.z > HighwayManager.Instance.safeZoneFrontZ.Value)
        {
            // Accumulates while transform z is past the replicated safe-zone front. At 60 fps the
            // 5 s limit is hit after about 300 frames outside.
            fogTimer += Time.deltaTime;
            if (fogTimer >= MAX_FOG_TIME && !isDowned.Value && !_isDead)
            {
                ApplyDamageServerRpc(9999f); // Injure / Down the player
            }
        }
        else
        {
            fogTimer = 0f;
        }

        // Handle downed local sound trigger
        if (isDowned.Value && !_wasDownedLocally)
        {
            // Plays the downed sound once, on the frame the replicated flag first reads true here.
            _wasDownedLocally = true;
            if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Downed);
        }
        else if (!isDowned.Value && _wasDownedLocally)
        {
            _wasDownedLocally = false;
        }

        if (isDowned.Value)
        {
            // Downed players are forced to the pistol slot. The method returns before any reload,
            // aim, revive or firing code below runs.
            if (activeSlot != 2) activeSlot = 2;
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;

            // Reset revival state if downed
            targetToRevive = null;
            reviveTimer = 0f;

            HandleCameraZoom();
            if (isReloading) CancelReload();
            isHealing = false;
            return;
        }

        // HP at zero without the downed state means the solo-death path. Stats and the sound are
        // recorded only on the frame the latch first sets.
        if (currentHP.Value <= 0 && !isDowned.Value)
        {
            if (!_isDead)
            {
                _isDead = true;
                PlayerStatsManager.RecordDeath();
                if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Death);
            }

            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            isHealing = false;
            if (isReloading) CancelReload();
            return;
        }
        // Reaching this line means the player is alive and up, so the latch can rearm for a later
        // death.
        _isDead = false;

        // Right-click cancels medical sequence safely outside keycode repeats
        if (isHealing && !isUIBlocking && Input.GetMouseButtonDown(1))
        {
            // The medkit sequence itself lives in the inventory; this only forwards the
            // right-click cancel.
            if (_inv != null) _inv.CancelMedkitAction();
        }

        // Handle Switch actions finishing
        if (isSwitching && Time.time >= actionEndTime)
        {
            // The slot changes only now, at the end of the switch timer, and the new weapon's
            // equip sound is broadcast.
            isSwitching = false;
            activeSlot = _targetSlot;

            InventoryItem weapon = GetActiveWeapon();
            if (weapon != null && weapon.data != null)
                PlayHandlingSoundServerRpc(0, weapon.data.itemName);
        }

        // Handle ongoing reloads
        if (isReloading)
        {
            // Either mouse button aborts any reload. The 0.2 s delay keeps the same click from
            // also firing once the reload flags clear.
            if (!isUIBlocking && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
            {
                CancelReload();
                _nextFireTime = Time.time + 0.2f;
            }
            else if (_isInternalReload)
            {
                // Aborts if the weapon being loaded was unequipped or moved out of all three
                // slots.
                if (_internalReloadWeapon == null || _inv == null || 
                   (_internalReloadWeapon != _inv.equippedPrimary && 
                    _internalReloadWeapon != _inv.equippedSecondary && 
                    _internalReloadWeapon != _inv.equippedPistol))
                {
                    CancelReload();
                }
                else
                {
                    UpdateInternalReload();
                }
            }
            else if (Time.time >= actionEndTime)
            {
                // Only magazine swaps finish on the timer; round-by-round reloads end inside
                // UpdateInternalReload.
                FinishReload();
            }
        }

        // Quickslot hotkeys
        if (_inv != null)
        {
            // Keys 4 to 8 use hotbar slots 0 to 4. This runs before the UI gate, so they work with
            // overlays open. The healing voice plays only if the slot use started a heal.
            if (Input.GetKeyDown(KeyCode.Alpha4)) { _inv.UseHotbarSlot(0); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, isImmediate: false);}
            if (Input.GetKeyDown(KeyCode.Alpha5)) { _inv.UseHotbarSlot(1); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, isImmediate: false);}
            if (Input.GetKeyDown(KeyCode.Alpha6)) { _inv.UseHotbarSlot(2); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, isImmediate: false);}
            if (Input.GetKeyDown(KeyCode.Alpha7)) { _inv.UseHotbarSlot(3); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, isImmediate: false);}
            if (Input.GetKeyDown(KeyCode.Alpha8)) { _inv.UseHotbarSlot(4); if (isHealing && _soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, isImmediate: false);}
        }

        // Open overlays stop reviving, scanning, aiming, slot keys, reloading and shooting, but
        // not the hotkeys above.
        if (isUIBlocking)
        {
            isADS = false;
            _wasADS = false;
            aimSettleTimer = 0f;
            HandleCameraZoom();
            return;
        }

        // Both raycast from the owner camera and only run while no UI overlay is open.
        HandleReviveInteraction();
        ScanForEnemiesInSight();

        // Without a controller reference the timer is reset every frame, so the settled-aim bonus
        // never applies.
        if (_controller != null && !_controller.IsMoving())
            aimSettleTimer += Time.deltaTime;
        else
            aimSettleTimer = 0f;

        // Busy actions and sprinting end here, so slot keys, R, fire-mode, G, bursts and firing
        // are all skipped in those frames.
        if (isReloading || isSwitching || isHealing || (_controller != null && _controller.isSprinting))
        {
            isADS = false;
            _wasADS = false;
            HandleCameraZoom();
            return;
        }

        // Recovers when the active slot's weapon has been removed, for example through the
        // inventory.
        if (!HasWeaponInSlot(activeSlot) && !isSwitching)
        {
            AutoSelectFirstAvailableWeapon();
        }

        // ADS only allowed if weapon has ammo or no mag required
        InventoryItem currentWeaponState = GetActiveWeapon();
        // Magazine weapons may aim with any magazine attached, even an empty one; magazine-less
        // weapons need at least one loaded round.
        bool hasAmmoForADS = false;
        if (currentWeaponState != null)
        {
            WeaponData adsData = currentWeaponState.data as WeaponData;
            if (adsData != null && adsData.noMagazineRequired)
            {
                hasAmmoForADS = (currentWeaponState.currentAmmo > 0);
            }
            else
            {
                hasAmmoForADS = (currentWeaponState.attachedMagazine != null);
            }
        }

        isADS = Input.GetButton("Fire2") && hasAmmoForADS;

        // Play ADS sound effect when starting to aim
        if (isADS && !_wasADS)
        {
            if (currentWeaponState != null && currentWeaponState.data != null)
            {
                // Sent only on the frame aiming starts, using the isADS/_wasADS pair as an edge
                // detector.
                PlayHandlingSoundServerRpc(4, currentWeaponState.data.itemName);
            }
        }

        _wasADS = isADS;

        HandleCameraZoom(); 

        // The owner sends light changes only from here, so an open UI or busy action delays light
        // updates.
        UpdateTacticalLight();

        // Input - Slot switching
        if (Input.GetKeyDown(KeyCode.Alpha1) && activeSlot != 0 && HasWeaponInSlot(0)) StartSwitching(0);
        // Keys 1 to 3 start a switch to slots 0 to 2 only when that slot differs from the active
        // one and holds a weapon.
        if (Input.GetKeyDown(KeyCode.Alpha2) && activeSlot != 1 && HasWeaponInSlot(1)) StartSwitching(1);
        if (Input.GetKeyDown(KeyCode.Alpha3) && activeSlot != 2 && HasWeaponInSlot(2)) StartSwitching(2);
        if (Input.GetKeyDown(KeyCode.R)) StartReload();
        if (Input.GetKeyDown(KeyCode.X)) CycleFireMode(); 

        // Throw Tactical
        if (Input.GetKeyDown(KeyCode.G) && _inv != null && _inv.equippedTactical != null && !isReloading && !isSwitching && !isDowned.Value)
        {
            // Thrown only when a tactical is equipped and the player is not reloading, switching
            // or downed.
            ThrowTactical();
        }

        // Runs before HandleShooting, which returns while burst rounds remain, so a burst cannot
        // overlap a new trigger pull.
        HandleBurst();
        HandleShooting();
    }

    /// <summary>
    /// Moves one round from box to weapon each time the timer passes insertTime, keeping the
    /// leftover time. For example, with insertTime 0.5 and a 0.6 s frame, one round goes in and 0.1
    /// s carries over. It stops when the weapon is full or no matching box remains.
    /// </summary>
    private void UpdateInternalReload()
    {
        if (_internalReloadWeapon == null || _internalReloadWeapon.data == null)
        {
            FinishInternalReload();
            return;
        }

        WeaponData wData = _internalReloadWeapon.data as WeaponData;
        // Insert time is floored at 0.05 s; 0.5 s is used when the item is not WeaponData.
        float insertTime = (wData != null) ? Mathf.Max(0.05f, wData.insertRoundDuration) : 0.5f;

        _internalReloadTimer += Time.deltaTime;
        if (_internalReloadTimer >= insertTime)
        {
            _internalReloadTimer -= insertTime; // preserve leftover for continuous tight spacing

            // Re-verify current ammo box reference before withdrawing rounds
            if (_internalReloadAmmoSource == null || _internalReloadAmmoSource.currentAmmo <= 0)
            {
                // Picks up the next matching box if the current one emptied or was removed.
                _internalReloadAmmoSource = FindAmmoForCaliber(wData.caliber);
            }

            if (_internalReloadAmmoSource != null && _internalReloadAmmoSource.currentAmmo > 0 && _internalReloadWeapon.currentAmmo < wData.maxCapacity)
            {
                _internalReloadAmmoSource.currentAmmo--;
                _internalReloadWeapon.currentAmmo++;

                // Both items are marked inspected when rounds move between them.
                _internalReloadWeapon.isInspected = true;
                _internalReloadAmmoSource.isInspected = true;

                if (_soundManager != null)
                {
                    _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                }

                // If the source ammo box is finished, immediately remove from the grid and find another
                if (_internalReloadAmmoSource.currentAmmo <= 0 && _inv != null)
                {
                    // An emptied box is removed from the backpack list right away, so it cannot be
                    // chosen again.
                    _inv.backpackItems.Remove(_internalReloadAmmoSource);
                    _internalReloadAmmoSource = FindAmmoForCaliber(wData.caliber); // Next stack in backpack
                }
            }

            // Ends when the cylinder is full or no matching box with rounds remains; rounds
            // already inserted stay.
            if (_internalReloadWeapon.currentAmmo >= wData.maxCapacity || _internalReloadAmmoSource == null)
            {
                FinishInternalReload();
            }
        }
    }

    /// <summary>
    /// Clears the round-by-round state. actionEndTime is left as is, but GetActionProgress returns
    /// 0 once isReloading is false.
    /// </summary>
    private void FinishInternalReload()
    {
        isReloading = false;
        _isInternalReload = false;
        _internalReloadWeapon = null;
        _internalReloadAmmoSource = null;
        _internalReloadTimer = 0f;
    }

    /// <summary>
    /// For a magazine swap, the swap is unwound. The active weapon ends with no magazine; the
    /// removed magazine goes back to the backpack and the fresh one to its old cell, or either is
    /// dropped when it no longer fits. A round-by-round reload just stops with its inserted rounds
    /// kept.
    /// </summary>
    public void CancelReload()
    {
        if (isReloading && !_isInternalReload)
        {
            // Save target stack references to safe local variables BEFORE resetting loop states!
            InventoryItem magToLoad = _magToLoad;
            InventoryItem tempMag = _tempMag;
            int saveX = _magSwapX;
            int saveY = _magSwapY;

            isReloading = false;
            _isInternalReload = false;
            _internalReloadWeapon = null;
            _internalReloadAmmoSource = null;
            _internalReloadTimer = 0f;
            _magToLoad = null;
            _tempMag = null;

            actionDuration = 0f;
            actionEndTime = 0f;

            // Detach from character model
            InventoryItem w = GetActiveWeapon();
            if (w != null)
            {
                // The swapped-out magazine is not reattached here; it is handled as a backpack
                // item below.
                w.attachedMagazine = null;
            }

            // Safely return or drop old mag rounds
            if (tempMag != null && _inv != null)
            {
                // When the backpack refuses it, the server spawns a world pickup carrying the
                // magazine's ammo, inspected flag and skin. The -1 and empty string are the
                // magazine-ammo and attachment arguments.
                if (!_inv.TryAddExistingItem(tempMag))
                {
                    // DEDICATED SERVER DROP NOTICE: Server owns the NetworkObject spawning loop.
                    SpawnDropServerRpc(tempMag.data.itemName, tempMag.currentAmmo, tempMag.isInspected, -1, "", tempMag.skinId);
                }
            }

            // Safely return or drop replacement mag inside the old grid coordinates
            if (magToLoad != null && _inv != null)
            {
                // Skipped when the fresh magazine is already in the list, to avoid a duplicate
                // entry.
                if (!_inv.backpackItems.Contains(magToLoad))
                {
                    magToLoad.gridX = saveX; 
                    magToLoad.gridY = saveY;
                    if (!_inv.TryAddExistingItem(magToLoad))
                    {
                        // DEDICATED SERVER DROP NOTICE: Server owns the NetworkObject spawning loop.
                        SpawnDropServerRpc(magToLoad.data.itemName, magToLoad.currentAmmo, magToLoad.isInspected, -1, "", magToLoad.skinId);
                    }
                }
            }
        }
        else
        {
            isReloading = false;
            _isInternalReload = false;
            _internalReloadWeapon = null;
            _internalReloadAmmoSource = null;
            _internalReloadTimer = 0f;
            _magToLoad = null;
            _tempMag = null;
            actionDuration = 0f;
            actionEndTime = 0f;
        }
    }

    /// <summary>
    /// Limited to one ray every 0.5 s, cast 40 units from the camera with Physics default layers
    /// rather than the combat mask. The Kamikaze archetype is checked before tier, so a kamikaze of
    /// any tier gets the kamikaze callout. Dead and spawning enemies are ignored.
    /// </summary>
    private void ScanForEnemiesInSight()
    {
        if (Time.time < _enemySpotScanTimer) return;
        _enemySpotScanTimer = Time.time + 0.5f;

        if (_cam == null || _soundManager == null) return;

        Ray ray = new Ray(_cam.transform.position, _cam.transform.forward);
        if (Physics.Raycast(ray, out RaycastHit hit, 40f))
        {
            EnemyAI enemy = hit.collider.GetComponentInParent<EnemyAI>();
            if (enemy != null && enemy.currentAction.Value != EnemyAI.ActionState.Dead && enemy.currentAction.Value != EnemyAI.ActionState.Spawning)
            {
                if (enemy.archetype.Value == EnemyArchetype.Kamikaze)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedKamikaze, isImmediate: false);
                }
                else if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier1_Rebel)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier1, isImmediate: false);
                }
                else if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier2_Mercenary)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier2, isImmediate: false);
                }
                else if (enemy.currentTier.Value == EnemyAI.EnemyTier.Tier3_Elite)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SpottedTier3, isImmediate: false);
                }
            }
        }
    }

    /// <summary>
    /// Takes the first attachment on the active weapon that is a Laser-archetype flashlight and
    /// uses its range and angle. It sends an RPC only when on/off state differs or range or angle
    /// moves more than 0.01, not every frame.
    /// </summary>
    private void UpdateTacticalLight()
    {
        if (!IsOwner) return;

        bool hasAttachedLight = false;
        float newRange = 40f;
        float newAngle = 50f;

        InventoryItem w = GetActiveWeapon();
        if (w != null && w.attachments != null && !isDowned.Value && !_isDead && !IsMatchLost.Value)
        {
            foreach (var att in w.attachments.Values)
            {
                if (att.data != null && att.data.attachmentArchetype == AttachmentArchetype.Laser && att.data.isFlashlight)
                {
                    hasAttachedLight = true;
                    newRange = att.data.lightRange;
                    newAngle = att.data.lightAngle;
                    break;
                }
            }
        }

        // Sync with server if light state or beams parameters changed
        if (hasAttachedLight != isTacticalLightOn.Value || 
            Mathf.Abs(newRange - tacticalLightRange.Value) > 0.01f || 
            Mathf.Abs(newAngle - tacticalLightAngle.Value) > 0.01f)
        {
            SetTacticalLightServerRpc(hasAttachedLight, newRange, newAngle);
        }
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SetTacticalLightServerRpc(bool isOn, float range, float angle)
    {
        // These replicate to every client, where each copy's SyncTacticalLightVisuals applies them
        // to its local Light.
        isTacticalLightOn.Value = isOn;
        tacticalLightRange.Value = range;
        tacticalLightAngle.Value = angle;
    }

    /// <summary>
    /// Casts 3.5 units with the combat mask plus the Player layer, which that mask excludes.
    /// Releasing F or aiming at anything other than a downed teammate resets the timer.
    /// </summary>
    private void HandleReviveInteraction()
    {
        if (_cam == null) return;

        RaycastHit hit;
        // Raycast downed bodies (ignoring Loot and Ignore Raycast layers)
        if (Physics.Raycast(_cam.transform.position, _cam.transform.forward, out hit, 3.5f, _combatIgnoreMask | (1 << LayerMask.NameToLayer("Player"))))
        {
            PlayerCombat targetCombat = hit.collider.GetComponentInParent<PlayerCombat>();

            if (targetCombat != null && targetCombat.isDowned.Value && targetCombat != this)
            {
                targetToRevive = targetCombat;
                if (Input.GetKey(KeyCode.F))
                {
                    reviveTimer += Time.deltaTime;
                    if (reviveTimer >= REVIVE_TIME_REQUIRED)
                    {
                        // The request goes to the server; the timer restarts so holding F would
                        // start a new 5 s count.
                        ReviveServerRpc(targetCombat.NetworkObjectId);
                        MatchDebriefManager.RegisterMedAction();
                        reviveTimer = 0f;
                    }
                }
                else
                {
                    reviveTimer = 0f;
                }
            }
            else
            {
                targetToRevive = null;
                reviveTimer = 0f;
            }
        }
        else
        {
            targetToRevive = null;
            reviveTimer = 0f;
        }
    }

    [Rpc(SendTo.Server)]
    public void ReviveServerRpc(ulong targetId)
    {
        // Acts only if the target is still downed, so a second request arriving after a revive
        // changes nothing. HP returns at a quarter of the target's maximum, e.g. 120 max gives 30
        // HP.
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject netObj))
        {
            PlayerCombat playerCombat = netObj.GetComponent<PlayerCombat>();
            if (playerCombat != null && playerCombat.isDowned.Value)
            {
                playerCombat.isDowned.Value = false;
                playerCombat.currentHP.Value = playerCombat.GetMaxHP() * 0.25f; // Restore to safe 25%
            }
        }
    }

    /// <summary>
    /// Aiming FOV is the default times 0.65, divided by the highest zoom multiplier among the
    /// weapon and its attachments. Ease speed starts at 12 and is scaled by each attachment and the
    /// skin's weapon mastery. For example, FOV 60 with a 2x multiplier aims toward 19.5.
    /// </summary>
    private void HandleCameraZoom()
    {
        if (_cam == null) return;

        float adsSpeed = 12f;
        float zoomFactor = 0.65f; 
        
        InventoryItem w = GetActiveWeapon();
        if (w != null && w.data is WeaponData wData)
        {
            float highestZoomMult = wData.adsZoomMultiplier;

            if (w.attachments != null)
            {
                foreach (var att in w.attachments.Values)
                {
                    if (att.data.adsZoomMultiplier > highestZoomMult) highestZoomMult = att.data.adsZoomMultiplier;
                    adsSpeed *= att.data.adsSpeedModifier;
                }
            }

            // Multipliers at or below 0.1 are ignored, so the 0.65 factor stays and there is no
            // division by zero.
            if (highestZoomMult > 0.1f) zoomFactor /= highestZoomMult;
            
            int skinIdx = (_skinManager != null && _skinManager.availableSkins != null) ? _skinManager.currentSkinIndex.Value : -1;
            // Mastery per weapon category comes from the active skin; an invalid index skips it.
            if (skinIdx >= 0 && skinIdx < _skinManager.availableSkins.Length)
            {
                var mastery = _skinManager.availableSkins[skinIdx].GetMasteryFor(wData.category);
                adsSpeed *= mastery.adsSpeedMult;
            }
        }

        float targetFOV = isADS ? _defaultFOV * zoomFactor : _defaultFOV;
        // Lerping by deltaTime times speed each frame eases toward the target and never overshoots
        // while that product stays at or below 1.
        _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, targetFOV, Time.deltaTime * adsSpeed);
    }

    /// <summary>
    /// Steps to the next allowed fire mode and wraps, e.g. index 2 of three modes becomes 0.
    /// Weapons with one mode or none are left alone and play no click.
    /// </summary>
    private void CycleFireMode()
    {
        InventoryItem w = GetActiveWeapon();
        if (w == null || w.data == null || !(w.data is WeaponData wData)) return;

        if (wData.allowedFireModes == null || wData.allowedFireModes.Count <= 1) return;

        w.currentFireModeIndex++;
        if (w.currentFireModeIndex >= wData.allowedFireModes.Count)
        {
            w.currentFireModeIndex = 0;
        }

        if (_soundManager != null)
        {
            _soundManager.PlayUISound(PlayerSoundManager.UISound.SwitchMode);
        }
    }

    /// <summary>
    /// Cancels any reload and pending burst before starting the timer. The unequip sound uses the
    /// outgoing weapon, because activeSlot still points at it until the switch finishes.
    /// </summary>
    private void StartSwitching(int newSlot)
    {
        if (!HasWeaponInSlot(newSlot)) return;
        if (isReloading) CancelReload();
        isSwitching = true;
        _targetSlot = newSlot;
        _burstShotsRemaining = 0;
        
        // Elite handling speed: 0.5s for pistol, 1.5s for primary/secondary
        if (newSlot == 2) actionDuration = 0.5f; 
        else actionDuration = 1.5f; 

        actionEndTime = Time.time + actionDuration;

        // Play the unequip sound of the weapon being put away
        InventoryItem w = GetActiveWeapon();
        if (w != null && w.data != null)
        {
            PlayHandlingSoundServerRpc(1, w.data.itemName);
        }
        
        // Play weapon switching operator voice
        if (_soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.SwitchWeapon, isImmediate: false);
        }
    }

    /// <summary>
    /// Magazine-less weapons start a round-by-round reload from backpack ammo. Other weapons swap
    /// the attached magazine for one supplied by the inventory. Either path sets actionEndTime so
    /// the progress bar has a length.
    /// </summary>
    private void StartReload()
    {
        if (isHealing || isReloading) return; // Check both flags to block if mid-insertion but weapon ready
        _burstShotsRemaining = 0;

        InventoryItem weapon = GetActiveWeapon();
        if (weapon == null || weapon.data == null) return;
        if (!(weapon.data is WeaponData wData)) return;

        if (wData.noMagazineRequired)
        {
            // Direct per-round reload for Revolvers (Fallout style)
            int roundsNeeded = wData.maxCapacity - weapon.currentAmmo;
            // For example, capacity 6 with 2 loaded needs 4 rounds; a full cylinder returns
            // without sound.
            if (roundsNeeded <= 0) return; // Already fully loaded

            // Find any ammo box in backpack matching caliber
            InventoryItem foundAmmo = FindAmmoForCaliber(wData.caliber);
            if (foundAmmo == null || foundAmmo.currentAmmo <= 0)
            {
                // No ammo — play empty sound + UI notify
                if (_soundManager != null)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.OutOfAmmo, isImmediate: false);
                }
                if (_inv != null)
                {
                    _inv.Notify("NO AMMO IN BACKPACK!");
                }
                return;
            }

            // Sizes only the progress bar. For example, 4 rounds at 0.5 s gives 2 s; the loop
            // itself may keep drawing from further boxes.
            int roundsToInsert = Mathf.Min(roundsNeeded, foundAmmo.currentAmmo);
            if (roundsToInsert <= 0) return;

            // Internal loop parameters setup
            float singleInsertTime = Mathf.Max(0.05f, wData.insertRoundDuration);
            
            isReloading = true;
            _isInternalReload = true;
            _internalReloadWeapon = weapon;
            _internalReloadAmmoSource = foundAmmo;
            _internalReloadTimer = 0f;

            actionDuration = roundsToInsert * singleInsertTime;
            actionEndTime = Time.time + actionDuration;

            // Set target state to 'Reloading'
            if (_soundManager != null)
            {
                _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Reloading, isImmediate: false);
            }
        }
        else
        {
            // When the inventory supplies no magazine, the reload does nothing and gives no
            // feedback.
            InventoryItem freshMag = _inv.GetMagFor(wData.caliber);
            if (freshMag != null)
            {
                // The old magazine is detached now, so the weapon reads 0 ammo and cannot fire
                // until the swap completes.
                _tempMag = weapon.attachedMagazine;
                weapon.attachedMagazine = null; 
                
                float singleMagInTime = 2f;
                if (freshMag.data is MagazineData mData)
                {
                    singleMagInTime = mData.reloadTime;

                    // Play mag eject sound synchronized!
                    PlayHandlingSoundServerRpc(2, mData.itemName);
                }

                isReloading = true; _isInternalReload = false;
                // Weapon reload time plus the magazine's own time, e.g. 1.5 + 2 = 3.5 s. It falls
                // back to 2 s when the item is not MagazineData.
                actionDuration = wData.reloadTime + singleMagInTime;
                actionEndTime = Time.time + actionDuration;
                
                // Records the fresh magazine's cell before removing it, so the outgoing magazine
                // can take its place.
                _magSwapX = freshMag.gridX; _magSwapY = freshMag.gridY;
                _inv.backpackItems.Remove(freshMag);
                _magToLoad = freshMag;

                // Set target state to 'Reloading'
                if (_soundManager != null)
                {
                    _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Reloading, isImmediate: false);
                }
            }
        }
    }

    /// <summary>
    /// For a magazine swap, it attaches the fresh magazine to whichever weapon is active now and
    /// adds the old one to the backpack list at the saved cell. The add bypasses
    /// TryAddExistingItem, so no fit check or drop happens here.
    /// </summary>
    private void FinishReload()
    {
        isReloading = false;

        if (_isInternalReload)
        {
            FinishInternalReload();
        }
        else
        {
            if (_magToLoad != null && _magToLoad.data is MagazineData loadedMag) PlayHandlingSoundServerRpc(3, loadedMag.itemName);

            InventoryItem weapon = GetActiveWeapon();
            if (weapon != null)
            {
                // Direct swap of loaded magazine
                weapon.attachedMagazine = _magToLoad;

                // Strictly put the old empty or partial mag back into the backpack bag
                if (_tempMag != null) 
                {
                    _tempMag.gridX = _magSwapX; 
                    _tempMag.gridY = _magSwapY;
                    _inv.backpackItems.Add(_tempMag);
                }
            }
            _magToLoad = null; _tempMag = null;
        }
    }

    /// <summary>
    /// Fires one queued round each time the interval passes. The interval is burstFireRate times
    /// every attachment's fire-rate modifier, floored at 0.08 s. Running out of ammo or losing the
    /// weapon clears the rest of the burst.
    /// </summary>
    private void HandleBurst()
    {
        if (_burstShotsRemaining > 0 && Time.time >= _nextBurstShotTime)
        {
            var w = _burstWeapon;
            int weaponAmmo = GetCurrentWeaponAmmo(w);
            if (w != null && weaponAmmo > 0)
            {
                WeaponData wData = w.data as WeaponData;
                float currentFireRate = wData.burstFireRate;

                if (w.attachments != null)
                {
                    foreach (var att in w.attachments.Values)
                        currentFireRate *= att.data.fireRateModifier;
                }
                currentFireRate = Mathf.Max(0.08f, currentFireRate); 

                ExecuteShot(w, wData);
                _burstShotsRemaining--;
                _nextBurstShotTime = Time.time + currentFireRate;
            }
            else
            {
                _burstShotsRemaining = 0;
            }
        }
    }

    /// <summary>
    /// Auto fire repeats while the button is held; other modes fire once per press. Burst fills
    /// HandleBurst's queue with up to three rounds and sets the next trigger pull twice the fire
    /// interval later. For example, a 0.1 s interval allows a new burst 0.2 s after the first.
    /// </summary>
    private void HandleShooting()
    {
        if (_controller != null && _controller.isSprinting) return;
        if (_burstShotsRemaining > 0) return;

        InventoryItem w = GetActiveWeapon();
        if (w == null || w.data == null || !(w.data is WeaponData wData)) return;

        int weaponAmmo = GetCurrentWeaponAmmo(w);

        // A press on an empty weapon plays the out-of-ammo voice and fires nothing.
        if (Input.GetMouseButtonDown(0) && weaponAmmo <= 0)
        {
            if (_soundManager != null) _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.OutOfAmmo);
            return;
        }

        // Bounds check for out-of-bounds index OOB get errors
        if (wData.allowedFireModes == null || wData.allowedFireModes.Count == 0) return;
        // Resets an index left out of range, for example after the weapon's mode list got shorter.
        if (w.currentFireModeIndex >= wData.allowedFireModes.Count)
        {
            w.currentFireModeIndex = 0;
        }

        FireMode currentFireMode = wData.allowedFireModes[w.currentFireModeIndex];
        float currentFireRate = wData.fireRate;

        if (w.attachments != null)
        {
            foreach (var att in w.attachments.Values)
                currentFireRate *= att.data.fireRateModifier;
        }

        if ((currentFireMode == FireMode.Auto ? Input.GetMouseButton(0) : Input.GetMouseButtonDown(0)) 
            && Time.time >= _nextFireTime && weaponAmmo > 0)
        {
            if (currentFireMode == FireMode.Burst)
            {
                _burstWeapon = w;
                _burstShotsRemaining = Mathf.Min(3, weaponAmmo);
                _nextBurstShotTime = Time.time;
                _nextFireTime = Time.time + (currentFireRate * 2.0f); 
            }
            else
            {
                ExecuteShot(w, wData);
                _nextFireTime = Time.time + currentFireRate;
            }
        }
    }

    /// <summary>
    /// Order: drain one round, record stats, maybe call low ammo, build spread, recoil and damage
    /// from base values and modifiers, aim from muzzle toward what the crosshair hits, scatter each
    /// pellet, apply recoil, then spawn bullets locally and relay them.
    /// </summary>
    private void ExecuteShot(InventoryItem w, WeaponData wData)
    {
        // Drain ammo correctly for both Revolver loose rounds and Magazine rounds
        if (wData.noMagazineRequired)
        {
            w.currentAmmo--;
        }
        else if (w.attachedMagazine != null)
        {
            w.attachedMagazine.currentAmmo--;
        }

        PlayerStatsManager.RecordShot(wData.itemName);
        MatchDebriefManager.RegisterShot(wData.itemName);

        // Low Ammo Oral Radio Chatter Trigger (only when ammo drops below 15%)
        int ammoLeft = GetCurrentWeaponAmmo(w);
        // The threshold rounds up: a 30-round weapon triggers at 5 or fewer (ceil of 4.5), and
        // never at zero.
        if (ammoLeft > 0 && ammoLeft <= Mathf.CeilToInt(wData.maxCapacity * 0.15f) && _soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.LowAmmo, isImmediate: false);
        }

        // Dynamic ADS/Hip recoil and spread lookup
        float currentSpread = isADS ? wData.adsSpread : wData.hipSpread;
        float currentVerticalRecoil = isADS ? wData.adsVerticalRecoil : wData.hipVerticalRecoil;
        float currentHorizontalRecoil = isADS ? wData.adsHorizontalRecoil : wData.hipHorizontalRecoil;
        float currentDamage = wData.damage;

        // Attachments multiply spread and recoil but add to damage, so two +5 bonuses give +10.
        if (w.attachments != null)
        {
            foreach (var att in w.attachments.Values)
            {
                currentSpread *= att.data.spreadModifier;
                currentVerticalRecoil *= att.data.verticalRecoilModifier;
                currentHorizontalRecoil *= att.data.horizontalRecoilModifier;
                currentDamage += att.data.damageBonus;
            }
        }

        int skinIdx = (_skinManager != null && _skinManager.availableSkins != null) ? _skinManager.currentSkinIndex.Value : -1;
        if (skinIdx >= 0 && skinIdx < _skinManager.availableSkins.Length)
        {
            var mastery = _skinManager.availableSkins[skinIdx].GetMasteryFor(wData.category);
            currentSpread *= mastery.spreadMult;
            currentVerticalRecoil *= mastery.recoilMult;
            currentHorizontalRecoil *= mastery.recoilMult;
        }

        // Dynamic Stance bonus: Crouch stability
        if (_controller != null && _controller.isCrouching)
        {
            currentSpread *= 0.65f;
            currentVerticalRecoil *= 0.75f;
            currentHorizontalRecoil *= 0.75f;
        }

        // Settled-aim bonus stacks on top of the crouch bonus.
        if (aimSettleTimer >= aimSettleDuration)
        {
            currentSpread *= 0.5f;
            currentVerticalRecoil *= 0.8f;
            currentHorizontalRecoil *= 0.8f;
        }

        // The ray from the camera finds the crosshair point; with no hit, the point is full weapon
        // range ahead. Aiming the muzzle at that point keeps bullets converging on the crosshair.
        Vector3 origin = _cam.transform.position;
        Vector3 targetPoint = origin + _cam.transform.forward * wData.range;

        // Perform raycast on the valid combat mask (excludes Ignore Raycast, Loot, Decal and Player layers)
        if (Physics.Raycast(origin, _cam.transform.forward, out RaycastHit hit, wData.range, _combatIgnoreMask, QueryTriggerInteraction.Ignore))
        {
            targetPoint = hit.point;
        }

        Vector3 muzzlePos = (_viewModel != null) ? _viewModel.GetTrueMuzzlePosition() : (origin + _cam.transform.forward * 0.8f);

        Vector3 baseDirection = (targetPoint - muzzlePos).normalized;
        // Shotguns send pelletsCount directions in one volley; other weapons send one.
        int pellets = wData.isShotgun ? wData.pelletsCount : 1;
        Vector3[] pelletDirs = new Vector3[pellets];

        // Spread is a random offset of up to ±spread added to each axis of the unit direction
        // before normalizing, not an angle. For example, 0.02 shifts each component by at most
        // 0.02.
        for (int i = 0; i < pellets; i++)
        {
            Vector3 randomizedDir = baseDirection;
            randomizedDir.x += Random.Range(-currentSpread, currentSpread);
            randomizedDir.y += Random.Range(-currentSpread, currentSpread);
            randomizedDir.z += Random.Range(-currentSpread, currentSpread);
            pelletDirs[i] = randomizedDir.normalized;
        }

        if (_controller != null)
        {
            _controller.ApplyRecoil(currentVerticalRecoil, currentHorizontalRecoil);
        }
        if (_viewModel != null)
        {
            _viewModel.TriggerVisualRecoil();
            _viewModel.PlayMuzzleFlash();
        }

        // Spawn locally right away, then broadcast to the other clients via the server
        SpawnBulletLocally(muzzlePos, pelletDirs, wData.itemName, currentDamage, NetworkObjectId);
        ShootServerRpc(muzzlePos, pelletDirs, wData.itemName, currentDamage);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void ShootServerRpc(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, RpcParams rpcParams = default)
    {
        // Echoes to every client with the shooter's id so each can attribute the sound and bullet
        // owner.
        SpawnBulletClientRpc(origin, directions, weaponName, actualDamage, NetworkObjectId);
    }

    [Rpc(SendTo.Everyone)]
    private void SpawnBulletClientRpc(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, ulong shooterObjId)
    {
        // The owner already spawned these shots locally. On the host, other players' shots arrive
        // here with IsServer true, and that copy is the one set to deal damage.
        if (IsOwner && shooterObjId == NetworkObjectId) return; // prevent double local tracers
        SpawnBulletLocally(origin, directions, weaponName, actualDamage, shooterObjId);
    }

    /// <summary>
    /// Finds the weapon by name, plays its fire sound through the shooter's player or enemy
    /// component, and creates one bullet per direction. Nothing spawns when the name is unknown or
    /// the weapon has no bullet prefab.
    /// </summary>
    private void SpawnBulletLocally(Vector3 origin, Vector3[] directions, string weaponName, float actualDamage, ulong shooterObjId)
    {
        // Look up the weapon data locally by name
        ItemData targetData = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (var item in _inv.allGameItems)
            {
                if (item != null && item.itemName == weaponName)
                {
                    targetData = item;
                    break;
                }
            }
        }

        GameObject shooterObj = null;
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(shooterObjId, out NetworkObject nob))
        {
            shooterObj = nob.gameObject;
        }

        if (targetData is WeaponData wData)
        {
            if (shooterObj != null)
            {
                PlayerSoundManager playerSM = shooterObj.GetComponent<PlayerSoundManager>();
                EnemyAI enemyAI = shooterObj.GetComponent<EnemyAI>();

                if (playerSM != null)
                {
                    playerSM.PlayWeaponClip(wData.fireSound, playerSM.IsOwner, false);
                }
                else if (enemyAI != null)
                {
                    enemyAI.PlayEnemySound(wData.fireSound, "Weapon");
                }
            }

            if (wData.bulletPrefab != null)
            {
                foreach (Vector3 dir in directions)
                {
                    GameObject bullet = Instantiate(wData.bulletPrefab, origin, Quaternion.LookRotation(dir));
                    
                    // Setup bullet component dynamically
                    PhysicalBullet bulletStats = bullet.GetComponent<PhysicalBullet>();
                    // Prefabs without the bullet component get one added, so Setup can always run.
                    if (bulletStats == null)
                    {
                        bulletStats = bullet.AddComponent<PhysicalBullet>();
                    }

                    bulletStats.Setup(
                        dir, 
                        wData.bulletSpeed, 
                        wData.bulletDrop, 
                        actualDamage, 
                        wData.armorPenetration,
                        wData.decalPrefab,
                        wData.decalScale,
                        wData.bloodPrefab,
                        wData.bloodScale,
                        wData.bulletScale,
                        IsServer, // True only on the actual server/host so damage fires exactly once
                        shooterObj, // Pass cached reference securely local!
                        wData.bulletHitFlesh,
                        wData.bulletHitEnv
                    );
                }
            }
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins. For example, a downed player with the
    /// inventory open gets 0.3, not 0.15. ADS while starving gives 0.6 × 0.6 = 0.36.
    /// </summary>
    public float GetSpeedMultiplier()
    {
        // Block player movement while UI overlay is open
        if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || isReloading || isSwitching || isHealing)
        {
            return 0.3f; // Locked shuffling floor speed
        }
        if (isDowned.Value) return 0.15f; // Heavily reduced crawling speed

        float mult = 1.0f;
        if (isADS) mult = 0.6f; // ADS Slowdown

        // Critical Fatigue: Starvation / Dehydration (skipped if Mutator active)
        if (!NetworkMenu.MutatorDisableSurvival)
        {
            if (currentHunger.Value <= 0 || currentWater.Value <= 0)
            {
                mult *= 0.6f; // 40% sluggish penalty
            }
        }

        return mult;
    }

    /// <summary>
    /// Expects _inv to be set; slot numbers outside 0..2 give null.
    /// </summary>
    public InventoryItem GetActiveWeapon()
    {
        if (activeSlot == 0) return _inv.equippedPrimary;
        if (activeSlot == 1) return _inv.equippedSecondary;
        if (activeSlot == 2) return _inv.equippedPistol;
        return null;
    }

    /// <summary>
    /// For example, a 2 s action with 0.5 s left gives 0.75. Zero-length actions report done, and
    /// idle states report 0.
    /// </summary>
    public float GetActionProgress()
    {
        if (!isReloading && !isSwitching) return 0f;
        if (actionDuration <= 0.0001f) return 1f;
        return Mathf.Clamp01(1f - ((actionEndTime - Time.time) / actionDuration));
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void HealServerRpc(float amount, float maxHp)
    {
        // The cap is the larger of the caller's maximum and the server's own, so either side's
        // skin can raise it.
        float cap = Mathf.Max(maxHp, GetMaxHP());
        currentHP.Value = Mathf.Clamp(currentHP.Value + amount, 0f, cap);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void ConsumeSurvivalMetricsServerRpc(float hpAmt, float hungerAmt, float waterAmt)
    {
        // Each stat is clamped separately, so negative amounts can also drain. The voice plays on
        // the owning client.
        currentHP.Value = Mathf.Clamp(currentHP.Value + hpAmt, 0f, GetMaxHP());
        currentHunger.Value = Mathf.Clamp(currentHunger.Value + hungerAmt, 0f, 100f);
        currentWater.Value = Mathf.Clamp(currentWater.Value + waterAmt, 0f, 100f);
        PlayHealingVoiceOwnerRpc();
    }

    [Rpc(SendTo.Owner)]
    private void PlayHealingVoiceOwnerRpc()
    {
        if (_soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.Healing, isImmediate: false);
        }
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void TakeHitServerRpc(float damage, int armorDamage = 1)
    {
        // Forwarded to the owner because the helmet and vest durability it spends live in the
        // owner's inventory.
        TakeHitClientRpc(damage, armorDamage);
    }

    [Rpc(SendTo.Owner)]
    private void TakeHitClientRpc(float damage, int armorDamage)
    {
        // Armor durability is stored in currentAmmo. The helmet absorbs first, then the vest, and
        // HP damage is scaled by the fraction left unabsorbed. For example, armorDamage 3 with a
        // 1-point helmet and a 1-point vest leaves 1, so HP takes damage × 1/3 and both pieces
        // break.
        if (_inv == null) return;

        int remainingArmorDamage = armorDamage;

        if (_inv.equippedHelmet != null && remainingArmorDamage > 0)
        {
            int helmetAbsorb = Mathf.Min(_inv.equippedHelmet.currentAmmo, remainingArmorDamage);
            _inv.equippedHelmet.currentAmmo -= helmetAbsorb;
            remainingArmorDamage -= helmetAbsorb;

            if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit);

            if (_inv.equippedHelmet.currentAmmo <= 0)
            {
                _inv.equippedHelmet = null;
                _inv.Notify("HELMET DESTROYED!");
            }
            else
            {
                _inv.Notify("HELMET ABSORBED HIT!");
            }
        }

        if (_inv.equippedVest != null && remainingArmorDamage > 0)
        {
            int vestAbsorb = Mathf.Min(_inv.equippedVest.currentAmmo, remainingArmorDamage);
            _inv.equippedVest.currentAmmo -= vestAbsorb;
            remainingArmorDamage -= vestAbsorb;

            if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.ArmorHit);

            if (_inv.equippedVest.currentAmmo <= 0)
            {
                _inv.equippedVest = null;
                _inv.Notify("VEST DESTROYED!");
            }
            else
            {
                _inv.Notify("VEST ABSORBED HIT!");
            }
        }

        // Fully absorbed hits cost no HP and play no hurt sound.
        if (remainingArmorDamage <= 0) return;

        // Max(1, …) keeps the divisor positive, though armorDamage 0 already returned above.
        float ratio = (float)remainingArmorDamage / Mathf.Max(1, armorDamage);
        float finalDamage = damage * ratio;

        if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Hurt);
        ApplyDamageServerRpc(finalDamage);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void ApplyDamageServerRpc(float damage)
    {
        // Downed, dead or lost players ignore further damage, which also absorbs repeated fog
        // requests.
        if (_isDead || isDowned.Value || IsMatchLost.Value) return; // Standalone Authority Immunity
        // Clamped to the skin-based maximum as well as to zero.
        currentHP.Value = Mathf.Clamp(currentHP.Value - damage, 0f, GetMaxHP());

        if (currentHP.Value <= 0f)
        {
            int connectedCount = Unity.Netcode.NetworkManager.Singleton.ConnectedClients.Count;
            if (connectedCount > 1)
            {
                isDowned.Value = true;
                currentHP.Value = 1f; // Downed trigger
                PlayerStatsManager.RecordDown();
                MatchDebriefManager.RegisterDown();
                CheckForSquadWipe();
            }
            else
            {
                IsMatchLost.Value = true;
                PlayerStatsManager.RecordDeath();
            }
        }
    }

    /// <summary>
    /// The match is lost only when no connected client's player is found both not downed and not
    /// flagged dead on the server's copy. Only the server runs it.
    /// </summary>
    private void CheckForSquadWipe()
    {
        if (!IsServer) return;
        bool anyAlive = false;
        foreach (var client in Unity.Netcode.NetworkManager.Singleton.ConnectedClientsList)
        {
            PlayerCombat combat = client.PlayerObject.GetComponent<PlayerCombat>();
            if (combat != null && !combat.isDowned.Value && !combat._isDead)
            {
                anyAlive = true;
                break;
            }
        }

        if (!anyAlive)
        {
            IsMatchLost.Value = true;
            PlayerStatsManager.RecordDeath();
        }
    }

    /// <summary>
    /// Spawns the tactical half a unit ahead of the camera at 15 forward plus 3 up, plus the body's
    /// current velocity. It then uses one from the stack. An emptied stack is removed, the next
    /// stack with the same name is equipped, and hotbar references are redirected to it.
    /// </summary>
    private void ThrowTactical()
    {
        if (_inv.equippedTactical == null || _inv.equippedTactical.data == null) return;

        ExplosiveData expData = _inv.equippedTactical.data as ExplosiveData;
        if (expData == null) return;

        Vector3 spawnPos = _cam.transform.position + _cam.transform.forward * 0.5f;
        Vector3 throwVelocity = _cam.transform.forward * 15f + Vector3.up * 3f;
        
        CharacterController charCtrl = null;
        if (_controller != null) charCtrl = _controller.GetComponent<CharacterController>();
        // Adding the body's velocity makes a tactical thrown while running carry that motion.
        if (charCtrl != null) throwVelocity += charCtrl.velocity;

        SpawnTacticalServerRpc(expData.itemName, spawnPos, throwVelocity);

        // Consume tactical
        string currentThrownName = _inv.equippedTactical.data.itemName;
        InventoryItem thrownTactical = _inv.equippedTactical;

        // The server spawn is already requested, so the stack count drops after the throw goes
        // out.
        _inv.equippedTactical.currentAmmo--;
        if (_inv.equippedTactical.currentAmmo <= 0)
        {
            _inv.backpackItems.Remove(thrownTactical);
            _inv.equippedTactical = null;
            
            // AUTO-EQUIP NEXT STACK FOR RAPID-FIRE THROWING
            InventoryItem nextTactical = null;
            foreach (var item in _inv.backpackItems)
            {
                if (item != null && item.data != null && item.data.itemName == currentThrownName && item.currentAmmo > 0)
                {
                    nextTactical = item;
                    _inv.equippedTactical = item; 
                    _inv.Notify("AUTO-EQUIPPED NEXT: " + currentThrownName);
                    break;
                }
            }
            
            // Replace or empty matching hotbar slot reference if original equipped died
            for (int i = 0; i < 5; i++)
            {
                // All five hotbar slots are checked; entries pointing at the spent stack take the
                // replacement or null.
                if (_inv.quickHotbars[i] == thrownTactical)
                {
                    _inv.quickHotbars[i] = nextTactical; // Falls back to null if no extra stacks are found
                }
            }
        }

        if (_soundManager != null)
        {
            _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
        }
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SpawnTacticalServerRpc(string itemName, Vector3 pos, Vector3 vel)
    {
        // Resolves the explosive by name on the server, spawns its network object, then passes the
        // velocity to NetworkExplosive.
        ItemData targetData = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (var item in _inv.allGameItems) { if (item != null && item.itemName == itemName) { targetData = item; break; } }
        }

        if (targetData is ExplosiveData expData && expData.physicalPrefab != null)
        {
            GameObject explosive = Instantiate(expData.physicalPrefab, pos, Quaternion.identity);
            NetworkObject netObj = explosive.GetComponent<NetworkObject>();
            if (netObj != null) netObj.Spawn();

            NetworkExplosive expScript = explosive.GetComponent<NetworkExplosive>();
            if (expScript != null) expScript.Initialize(expData, vel);
        }
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void SpawnDropServerRpc(string targetItemName, int ammo, bool inspected, int magAmmo, string attData, string skinId = "weapon_default", RpcParams rpcParams = default)
    {
        // Rejects drops not sent by this player's owning client.
        if (rpcParams.Receive.SenderClientId != NetworkObject.OwnerClientId) return;
        ItemData targetData = null;
        if (_inv != null && _inv.allGameItems != null)
        {
            foreach (var item in _inv.allGameItems)
            {
                if (item != null && item.itemName == targetItemName) { targetData = item; break; }
            }
        }

        if (targetData != null && targetData.dropPrefab != null)
        {
            // Drops appear 1.2 units ahead of and above the player's origin.
            Vector3 dropPos = transform.position + transform.forward * 1.2f + Vector3.up * 1.2f;
            GameObject dropped = Instantiate(targetData.dropPrefab, dropPos, Quaternion.identity);
            // The drop prefab must carry a NetworkObject; the pickup then receives the item state
            // sent by the client.
            dropped.GetComponent<NetworkObject>().Spawn();
            PickupItem dropPickup = dropped.GetComponent<PickupItem>();
            if (dropPickup != null) dropPickup.Setup(ammo, inspected, magAmmo, attData, skinId, false);
        }
    }

    /// <summary>
    /// Owner-only and immediate, so the callout plays at once rather than being queued.
    /// </summary>
    public void PlayRescueCivilianVoice()
    {
        if (IsOwner && _soundManager != null)
        {
            _soundManager.PlayOperatorVoice(PlayerSoundManager.VoiceType.RescueCivilian, isImmediate: true);
        }
    }
}
