/*
 * Runs the game's front end on Unity Netcode. It shows a press-any-key splash, then an IMGUI lobby
 * with operator, weapon, settings and rules modals, handles hosting or joining over
 * UnityTransport, and draws a small in-game HUD and field menu. Update moves the screen state
 * between PressAnyKey, MainLobby and InGame, times out pending joins, and falls back to the splash
 * when networking stops; OnGUI draws whichever screen that state selects. Buttons never toggle
 * modal flags directly: they write _nextModalState, and ApplyPendingModalChanges applies it on the
 * next Layout event. Lobby data moves as named messages: clients send UpdateSkin, the server keeps
 * _lobbySkins and answers with SyncLobby and SyncMutators, and StartMatch and ReturnLobby move
 * every peer between lobby and match. Choices persist through EconomyManager.Profile, and public
 * static fields hold match rules and auto-host or auto-join requests outside any one instance.
 */
using UnityEngine;
using Unity.Netcode;
using UnityEngine.SceneManagement;
using Unity.Netcode.Transports.UTP;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Awake fetches NetworkManager and UnityTransport with GetComponent and uses them without null
/// checks, so these attributes make Unity add both components whenever this one is added.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
[RequireComponent(typeof(UnityTransport))]
public class NetworkMenu : NetworkBehaviour
{
    /// <summary>
    /// Top-level screen. Update, the network callbacks and the deploy coroutines write it, and
    /// OnGUI reads it to pick what to draw. The field's default value is PressAnyKey, the first
    /// member.
    /// </summary>
    private enum MenuState
    {
        PressAnyKey,
        MainLobby,
        InGame
    }

    /// <summary>
    /// A requested modal change. Unchanged means nothing is pending and None closes every modal.
    /// Each other member names the one view to show; OperatorSkins and WeaponSkins also keep their
    /// parent modal open, because the sub views are drawn inside it.
    /// </summary>
    private enum ModalState
    {
        Unchanged,
        None,
        Operators,
        OperatorSkins,
        Weapons,
        WeaponSkins,
        BattlePass,
        Stats,
        Gacha,
        GameRules,
        Settings,
        ConnectIP,
        FullDesc
    }

    /// <summary>
    /// Index into availableSkins for the local player's operator. Because it is static, it outlives
    /// a single instance; RestoreSelectedOperator reloads it from the profile in Start, using 0
    /// when the saved value is out of range.
    /// </summary>
    public static int SelectedSkinIndex = 0;
    /// <summary>
    /// Rule flags shared by the session. BroadcastMutatorsState writes them in a fixed order and
    /// the SyncMutators handler reads them in that same order, so a client's copies are overwritten
    /// by the host's each time it broadcasts.
    /// </summary>
    public static bool ChallengeNoCivilianCasualties = false;
    public static bool ChallengeTier1Only = false;
    public static bool ChallengeTier2Only = false;
    public static bool ChallengeTier3Only = false;
    public static bool MutatorIncreasedSpeed = false;
    public static bool MutatorAllEnemies = false;
    public static bool MutatorPerpetualSun = false;
    public static bool MutatorPerpetualNight = false;
    /// <summary>
    /// Also travels in SyncMutators, in seventh place. It is forced back to false in Awake, on
    /// local disconnect, in ReturnToLobbyLocal and in Update's fallback, so a new session starts
    /// without it.
    /// </summary>
    public static bool IsGateKeeperMode = false;
    public static bool MutatorDisableSurvival = false;
    /// <summary>
    /// -1 is an int with every bit set. It is sent as the last value of SyncMutators.
    /// </summary>
    public static int EnabledBiomeMask = -1;
    /// <summary>
    /// True from DeploySequence or ClientDeploySequence until the lobby return, disconnect or
    /// fallback. OnGUI draws the HUD only while it is true, and UpdateMenuLoopAudio keeps the loop
    /// silent while it is true.
    /// </summary>
    public static bool IsGameActive = false;
    public static bool IsEscMenuOpen = false;
    
    /// <summary>
    /// Edited live by the lobby text field with no validation, and printed in the in-game HUD.
    /// </summary>
    public static string Callsign = "OPERATIVE";
    /// <summary>
    /// Start reads these once and clears them before starting HostSequence or ConnectSequence, so a
    /// request set before this component's Start fires a single time.
    /// </summary>
    public static bool AutoHostNext = false;
    public static bool AutoJoinNext = false;
    /// <summary>
    /// Static, so the last address typed in the IP modal stays for any later instance.
    /// ConnectSequence copies it into the transport just before StartClient.
    /// </summary>
    private static string _ipAddress = "127.0.0.1";

    /// <summary>
    /// projectName and companyName appear on the splash screen and in the lobby bar.
    /// </summary>
    [Header("MIL-TEC OS Settings")]
    public string projectName = "PROJECT: HIGHWAY";
    public string companyName = "ZALROTRA MILITARY SYSTEMS";
    public string gameVersion = "OS v2.0.0";

    [Header("Visual Styling")]
    public Texture2D menuBackgroundTexture;

    [Header("Operator Skins")]
    public SkinData[] availableSkins;
    
    [Header("Weapons & Skins")]
    public WeaponData[] availableWeapons;

    /// <summary>
    /// Returns the Tier1 weapons in inspector order. Null entries are skipped, and the result is an
    /// empty array when none match or availableWeapons is null. The two methods below do the same
    /// for Tier2 and Tier3.
    /// </summary>
    public WeaponData[] GetWeaponsForTier1() {
        List<WeaponData> list = new List<WeaponData>();
        if (availableWeapons != null) {
            foreach (WeaponData wd in availableWeapons) {
                if (wd != null && wd.weaponTier == WeaponTier.Tier1) list.Add(wd);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Same filter as GetWeaponsForTier1, keeping only Tier2 entries.
    /// </summary>
    public WeaponData[] GetWeaponsForTier2() {
        List<WeaponData> list = new List<WeaponData>();
        if (availableWeapons != null) {
            foreach (WeaponData wd in availableWeapons) {
                if (wd != null && wd.weaponTier == WeaponTier.Tier2) list.Add(wd);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Same filter as GetWeaponsForTier1, keeping only Tier3 entries.
    /// </summary>
    public WeaponData[] GetWeaponsForTier3() {
        List<WeaponData> list = new List<WeaponData>();
        if (availableWeapons != null) {
            foreach (WeaponData wd in availableWeapons) {
                if (wd != null && wd.weaponTier == WeaponTier.Tier3) list.Add(wd);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Client id to skin index. On the server it is the authoritative lobby roster. A client
    /// replaces it wholesale on every SyncLobby. DrawSquadCharacters and UpdateDuplicateStatus read
    /// it.
    /// </summary>
    private Dictionary<ulong, int> _lobbySkins = new Dictionary<ulong, int>();

    [Header("Menu Sounds")]
    public AudioClip menuHoverSound;
    public AudioClip menuClickSound;
    [Tooltip("Background menu and lobby audio loop")]
    public AudioClip menuBackgroundLoop;
    [Range(0f, 1f)]
    public float menuLoopVolumeMod = 0.5f;
    /// <summary>
    /// Both sources are added in Awake as 2D (spatialBlend 0). _menuLoopAudio loops, and _menuAudio
    /// only plays one-shots.
    /// </summary>
    private AudioSource _menuAudio;
    private AudioSource _menuLoopAudio;

    private NetworkManager _networkManager;
    private UnityTransport _transport;
    /// <summary>
    /// Each of these components is fetched in Awake and added to this GameObject when it is
    /// missing, so they are never null after Awake.
    /// </summary>
    private LobbyMutatorsUI _mutatorsUI;

    /// <summary>
    /// Filled by the READ FULL DOSSIER or READ FULL SPECIFICATION button just before it requests
    /// FullDesc. _fullDescReturnState chooses which list CLOSE DOSSIER goes back to.
    /// </summary>
    private string _fullDescTitle = "";
    private string _fullDescBody = "";
    private Vector2 _fullDescScrollPos = Vector2.zero;
    private ModalState _fullDescReturnState = ModalState.Operators;

    /// <summary>
    /// Changes the render scale and upscaling filter only when the active pipeline is a URP asset;
    /// with any other pipeline just the frame rate is set. The scale is clamped to 0.5–1, so 0.3
    /// becomes 0.5 and 1.2 becomes 1. useFSR picks the FSR filter, otherwise Linear.
    /// </summary>
    public static void ApplyGraphicsPipelineSettings(float scale, bool useFSR, int targetHz)
    {
        UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urpAsset = 
            UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
        
        if (urpAsset != null)
        {
            urpAsset.renderScale = Mathf.Clamp(scale, 0.5f, 1f);
            urpAsset.upscalingFilter = useFSR ? UnityEngine.Rendering.Universal.UpscalingFilterSelection.FSR : UnityEngine.Rendering.Universal.UpscalingFilterSelection.Linear;
        }

        // The -1 entry of _availableRefreshRates, shown as UNCAPPED, and any other value of zero
        // or below end up as targetFrameRate -1.
        if (targetHz > 0) {
            Application.targetFrameRate = targetHz;
        } else {
            Application.targetFrameRate = -1;
        }
    }
    private BattlePassUI _bpUI;
    private GachaUI _gachaUI;

    /// <summary>
    /// Starts as PressAnyKey, the enum's first member.
    /// </summary>
    private MenuState _currentState;
    /// <summary>
    /// ConnectSequence sets the flag and zeroes the timer only when StartClient succeeds. Update
    /// advances the timer, and the flag clears either on the local connect callback or at the
    /// timeout.
    /// </summary>
    private bool _isAttemptingConnection;
    private float _connectionTimer;
    /// <summary>
    /// Seconds a join may stay unconnected before Update shuts the attempt down.
    /// </summary>
    private const float CONNECTION_TIMEOUT = 10f;

    /// <summary>
    /// Starts as Unchanged, the first member. The _show* flags below are written only by
    /// ApplyPendingModalChanges, which derives them all from this field at once.
    /// </summary>
    private ModalState _nextModalState;
    private bool _showOperatorsModal;
    private bool _showSkinsSubModal;
    private bool _showWeaponsModal;
    private bool _showWeaponSkinsSubModal;
    private bool _showIPModal;
    private bool _showSettingsModal;
    private bool _showMutatorsModal;
    private bool _showFullDescModal;

    /// <summary>
    /// Positions being inspected in the operator and weapon lists and their variant lists. The
    /// open-sub-modal helpers preset them to the equipped variant, and the draw methods reset any
    /// out-of-range value to 0.
    /// </summary>
    private int _inspectSkinIndex;
    private int _inspectVariantIndex;
    private int _selectedWeaponIndex;
    private int _inspectWeaponVariantIndex;
    /// <summary>
    /// 0 shows the audio tab and 1 the display tab.
    /// </summary>
    private int _settingsCategoryTab;
    private bool _useFSR;

    /// <summary>
    /// Time.time of the last click in each of the four clickable lists, paired with the matching
    /// _lastClicked*Index to detect double clicks.
    /// </summary>
    private float _lastOpClickTime;
    private float _lastSkinVarClickTime;
    private float _lastWpnClickTime;
    private float _lastWpnSkinVarClickTime;

    /// <summary>
    /// Scroll offsets kept across frames. ApplyPendingModalChanges zeroes the skin list offsets
    /// when returning to the parent list.
    /// </summary>
    private Vector2 _settingsScrollPos = Vector2.zero;
    private Vector2 _operatorsScrollPos = Vector2.zero;
    private Vector2 _skinsScrollPos = Vector2.zero;
    private Vector2 _weaponsScrollPos = Vector2.zero;
    private Vector2 _weaponSkinsScrollPos = Vector2.zero;
    private Vector2 _opDossierScrollPos = Vector2.zero;
    private Vector2 _wpnDossierScrollPos = Vector2.zero;
    /// <summary>
    /// The detail panels read the hovered indices. The pending copies are written during Repaint
    /// and copied over during the next Layout, so Layout and Repaint of one frame see the same
    /// hover value.
    /// </summary>
    private int _hoveredOpModalIndex = -1;
    private int _pendingHoveredOpModalIndex = -1;
    private int _hoveredWeaponModalIndex = -1;
    private int _pendingHoveredWeaponModalIndex = -1;

    /// <summary>
    /// Fixed resolution list stepped with the arrow buttons. Indices are clamped to its bounds, and
    /// the selection is applied only on ACCEPT &amp; SAVE PROFILE.
    /// </summary>
    private Vector2Int[] _commonResolutions = new Vector2Int[] {
        new Vector2Int(1280, 720), new Vector2Int(1600, 900), new Vector2Int(1920, 1080), new Vector2Int(2560, 1440), new Vector2Int(3840, 2160)
    };
    /// <summary>
    /// Index 2 is 1920×1080. InitResolutionsAndHz falls back to it when the saved size is not in
    /// the list.
    /// </summary>
    private int _selectedResIndex = 2;
    /// <summary>
    /// -1 is displayed as UNCAPPED. The default index 3 picks 144.
    /// </summary>
    private int[] _availableRefreshRates = new int[] { 60, 75, 120, 144, 165, 240, -1 };
    private int _selectedHzIndex = 3;

    /// <summary>
    /// Working copies edited by the settings sliders. They reach the profile only on ACCEPT &amp;
    /// SAVE PROFILE and are reloaded from it by SyncLocalVarsWithProfile. Within this class only
    /// _uiVol and _worldEnvVol affect playback, and they take effect while still unsaved.
    /// </summary>
    private float _myMoveVol = 1.0f;
    private float _teamMoveVol = 0.6f;
    private float _enemyMoveVol = 1.0f;
    private float _myHitVol = 0.8f;
    private float _teamHitVol = 0.8f;
    private float _enemyHitVol = 1.0f;
    private float _myWpnVol = 1.0f;
    private float _teamWpnVol = 0.8f;
    private float _enemyWpnVol = 1.0f;
    private float _uiVol = 1.0f;
    private float _worldEnvVol = 1.0f;
    private float _lootImpactVol = 1.0f;
    private float _renderScale = 1.0f;
    /// <summary>
    /// Read from the PlayerPrefs key RetroVisualsEnabled, where a missing key means enabled. It is
    /// toggled locally and applied only on save.
    /// </summary>
    private bool _enableRetroVisuals = true;
    /// <summary>
    /// Id of the button under the mouse. Storing it makes the hover sound play once when the
    /// pointer enters a button rather than on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";

    /// <summary>
    /// All four start at -1, so the first click in any list can never count as a double click.
    /// </summary>
    private int _lastClickedOpIndex = -1;
    private int _lastClickedSkinVarIndex = -1;
    private int _lastClickedWpnIndex = -1;
    private int _lastClickedWpnSkinVarIndex = -1;
    /// <summary>
    /// Seconds between two clicks on the same card. For example, clicks at 10.00 and 10.20 are 0.20
    /// apart, under 0.35, so the second opens or equips; a gap of 0.40 counts as a new single
    /// click.
    /// </summary>
    private const float DOUBLE_CLICK_THRESHOLD = 0.35f;

    /// <summary>
    /// Loads the profile and stats first, because SyncLocalVarsWithProfile and InitResolutionsAndHz
    /// both read EconomyManager.Profile. It then creates the audio sources, finds or adds the
    /// helper components, and subscribes the connect and disconnect callbacks.
    /// </summary>
    private void Awake()
    {
        EconomyManager.LoadProfile();
        PlayerStatsManager.LoadStats();
        SyncLocalVarsWithProfile();
        InitResolutionsAndHz();

        _menuAudio = gameObject.AddComponent<AudioSource>();
        _menuAudio.spatialBlend = 0f;
        _menuAudio.playOnAwake = false;

        _menuLoopAudio = gameObject.AddComponent<AudioSource>();
        _menuLoopAudio.spatialBlend = 0f;
        _menuLoopAudio.loop = true;
        _menuLoopAudio.playOnAwake = false;

        _networkManager = GetComponent<NetworkManager>();
        _transport = GetComponent<UnityTransport>();
        _mutatorsUI = GetComponent<LobbyMutatorsUI>();
        if (_mutatorsUI == null) _mutatorsUI = gameObject.AddComponent<LobbyMutatorsUI>();
        
        _bpUI = GetComponent<BattlePassUI>();
        if (_bpUI == null) _bpUI = gameObject.AddComponent<BattlePassUI>();
        
        _gachaUI = GetComponent<GachaUI>();
        if (_gachaUI == null) _gachaUI = gameObject.AddComponent<GachaUI>();

        // PlayerStatsManager is added only so a component exists on this object; no reference is
        // kept here, and the stats modal is reached through PlayerStatsManager.Instance.
        if (GetComponent<PlayerStatsManager>() == null) gameObject.AddComponent<PlayerStatsManager>();

        // The statics outlive earlier instances, so they are reset here so a new menu starts
        // outside any match.
        IsGameActive = false;
        IsGateKeeperMode = false;
        // Uses the required UnityTransport only when the NetworkConfig has no transport assigned.
        if (_networkManager.NetworkConfig.NetworkTransport == null)
            _networkManager.NetworkConfig.NetworkTransport = _transport;

        _networkManager.OnClientConnectedCallback += (id) =>
        {
            // The local peer has connected, whether as a joining client or as a host receiving its
            // own id. Handlers are registered before SendSkinUpdate so SyncLobby replies triggered
            // by that update have a handler waiting. The loading screen from HostSequence or
            // ConnectSequence is hidden here.
            if (id == _networkManager.LocalClientId)
            {
                _isAttemptingConnection = false;
                _nextModalState = ModalState.None;
                _currentState = MenuState.MainLobby;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                SetupMessaging();
                SendSkinUpdate();
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
            }
            else if (_networkManager.IsServer)
            {
                // A newly joined remote client is first given the host's own index, which
                // UpdateDuplicateStatus counts as a duplicate until the client's UpdateSkin
                // overwrites the entry. Both broadcasts go out so the newcomer receives the roster
                // and the rules.
                _lobbySkins[id] = NetworkMenu.SelectedSkinIndex;
                BroadcastLobbyState();
                BroadcastMutatorsState();
            }
        };

        _networkManager.OnClientDisconnectCallback += (id) =>
        {
            // The local peer left the session. Match statics and the roster are cleared, the
            // handler flag is reset for the next session, and the menu returns to the splash with
            // the cursor freed.
            if (id == _networkManager.LocalClientId)
            {
                IsGameActive = false;
                IsEscMenuOpen = false;
                IsGateKeeperMode = false;
                _msgSetupDone = false;
                _lobbySkins.Clear();
                // With the roster cleared this always sets _hasDuplicateSkins to false.
                UpdateDuplicateStatus();
                _currentState = MenuState.PressAnyKey;
                _nextModalState = ModalState.None;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (_networkManager.IsServer)
            {
                // The server drops the departed client's entry and rebroadcasts, so remaining
                // clients stop drawing that operator.
                if (_lobbySkins.ContainsKey(id)) _lobbySkins.Remove(id);
                BroadcastLobbyState();
            }
        };
    }

    /// <summary>
    /// Runs after Awake has loaded the profile, so RestoreSelectedOperator sees saved data. A
    /// pending auto host or auto join skips the splash and goes straight to the lobby state.
    /// </summary>
    private void Start()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        RestoreSelectedOperator();

        if (AutoHostNext)
        {
            AutoHostNext = false;
            _currentState = MenuState.MainLobby;
            StartCoroutine(HostSequence());
        }
        else if (AutoJoinNext)
        {
            AutoJoinNext = false;
            _currentState = MenuState.MainLobby;
            StartCoroutine(ConnectSequence());
        }
        else if (LoadingScreen.Instance != null)
        {
            // With no automatic start requested, any loading screen still showing is hidden.
            LoadingScreen.Instance.Hide();
        }
    }

    /// <summary>
    /// Keeps the background loop playing only on the splash or lobby screens while no match is
    /// active, and stops it in every other case, including when no loop clip is assigned.
    /// </summary>
    private void UpdateMenuLoopAudio()
    {
        if (_menuLoopAudio == null) return;

        if ((_currentState == MenuState.PressAnyKey || _currentState == MenuState.MainLobby) && !IsGameActive)
        {
            if (menuBackgroundLoop != null)
            {
                // The clip is assigned only when it differs, so a loop that is already playing is
                // not touched each frame.
                if (_menuLoopAudio.clip != menuBackgroundLoop)
                {
                    _menuLoopAudio.clip = menuBackgroundLoop;
                }

                if (!_menuLoopAudio.isPlaying)
                {
                    _menuLoopAudio.Play();
                }
                
                // The volume is refreshed every frame from the unsaved _worldEnvVol, so moving the
                // settings slider changes the loop at once. The early return skips the Stop below.
                _menuLoopAudio.volume = menuLoopVolumeMod * _worldEnvVol;
                return;
            }
        }

        if (_menuLoopAudio.isPlaying)
        {
            _menuLoopAudio.Stop();
        }
    }

    /// <summary>
    /// Leaves SelectedSkinIndex unchanged when there is no profile or no skins.
    /// </summary>
    private void RestoreSelectedOperator()
    {
        if (EconomyManager.Profile != null && availableSkins != null && availableSkins.Length > 0)
        {
            int savedIdx = EconomyManager.Profile.selectedOperatorIndex;
            if (savedIdx >= 0 && savedIdx < availableSkins.Length) SelectedSkinIndex = savedIdx;
            else SelectedSkinIndex = 0;
        }
    }

    /// <summary>
    /// The first variant's skinId stands for the operator, and an operator with no variants uses
    /// "default". The ids operator_default, default and starter are always owned. Any other
    /// operator needs its base id or its operatorName in the profile's unlockedSkins, and a null
    /// profile means locked.
    /// </summary>
    public bool IsOperatorUnlocked(SkinData op)
    {
        if (op == null) return false;
        SkinVariant v = (op.skins != null && op.skins.Count > 0) ? op.skins[0] : null;
        string baseId = v != null ? v.skinId : "default";

        if (baseId == "operator_default" || baseId == "default" || baseId == "starter") return true;
        return EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(baseId) || EconomyManager.Profile.unlockedSkins.Contains(op.operatorName));
    }

    /// <summary>
    /// Same rule for weapons. A weapon without skins falls to weapon_default and counts as owned;
    /// otherwise the first skin's id or itemName must be in unlockedSkins.
    /// </summary>
    public bool IsWeaponUnlocked(WeaponData wd)
    {
        if (wd == null) return false;
        string vid = (wd.skins != null && wd.skins.Count > 0) ? wd.skins[0].skinId : "weapon_default";
        if (vid == "weapon_default" || vid == "default" || vid == "starter") return true;
        return EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(vid) || EconomyManager.Profile.unlockedSkins.Contains(wd.itemName));
    }

    /// <summary>
    /// Maps the saved resolution and rate onto list indices. With no profile the current screen
    /// size and 144 are used. Values not in the lists keep the defaults, so a saved 1366×768
    /// selects index 2 (1920×1080).
    /// </summary>
    private void InitResolutionsAndHz()
    {
        int savedW = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionWidth : Screen.width;
        int savedH = EconomyManager.Profile != null ? EconomyManager.Profile.resolutionHeight : Screen.height;
        _selectedResIndex = 2; 
        for (int i = 0; i < _commonResolutions.Length; i++) {
            if (_commonResolutions[i].x == savedW && _commonResolutions[i].y == savedH) { _selectedResIndex = i; break; }
        }

        int savedHz = EconomyManager.Profile != null ? EconomyManager.Profile.targetRefreshRate : 144;
        _selectedHzIndex = 3; 
        for (int i = 0; i < _availableRefreshRates.Length; i++) {
            if (_availableRefreshRates[i] == savedHz) { _selectedHzIndex = i; break; }
        }
    }

    /// <summary>
    /// Copies saved volumes, render scale, FSR and vsync into the working fields, then reapplies
    /// the pipeline settings. With no profile the fields keep their current values and the pipeline
    /// gets 144 Hz.
    /// </summary>
    private void SyncLocalVarsWithProfile()
    {
        PlayerProfileData p = EconomyManager.Profile;
        if (p != null)
        {
            _myMoveVol = p.myMoveVol; _teamMoveVol = p.teamMoveVol; _enemyMoveVol = p.enemyMoveVol;
            _myHitVol = p.myHitVol; _teamHitVol = p.teamHitVol; _enemyHitVol = p.enemyHitVol;
            _myWpnVol = p.myWpnVol; _teamWpnVol = p.teamWpnVol; _enemyWpnVol = p.enemyWpnVol;
            _uiVol = p.uiVol; _worldEnvVol = p.worldEnvVol; _lootImpactVol = p.lootImpactVol;
            _renderScale = p.renderScale; _useFSR = p.useFSR; QualitySettings.vSyncCount = p.vsyncCount;
        }
        _enableRetroVisuals = PlayerPrefs.GetInt("RetroVisualsEnabled", 1) == 1;
        ApplyGraphicsPipelineSettings(_renderScale, _useFSR, p != null ? p.targetRefreshRate : 144);
    }

    /// <summary>
    /// Draws a layout button and routes it through CheckHoverAndClick, so every button drawn this
    /// way plays hover and click sounds.
    /// </summary>
    private bool DrawLayoutBtn(string text, GUIStyle style, string id, params GUILayoutOption[] options)
    {
        bool clicked = GUILayout.Button(text, style, options);
        CheckHoverAndClick(id, clicked);
        return clicked;
    }

    /// <summary>
    /// Does nothing while GUI.enabled is false, so controls greyed out behind an open modal stay
    /// silent. Hover is tested only on Repaint, using the last layout rect unless an explicit rect
    /// is passed.
    /// </summary>
    private void CheckHoverAndClick(string id, bool clicked, Rect? explicitRect = null)
    {
        if (!GUI.enabled) return;

        if (Event.current.type == EventType.Repaint)
        {
            Rect btnRect = explicitRect ?? GUILayoutUtility.GetLastRect();
            bool isMouseOver = btnRect.Contains(Event.current.mousePosition);
            if (isMouseOver && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (menuHoverSound != null) _menuAudio.PlayOneShot(menuHoverSound, _uiVol);
            }
            else if (!isMouseOver && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }

        // A click sets the hovered id too, so the hover sound does not fire again right after the
        // click sound.
        if (clicked)
        {
            if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
            _hoveredBtnId = id;
        }
    }

    /// <summary>
    /// Starts a host behind the loading screen. The first yield lets the loading text draw for a
    /// frame before StartHost runs.
    /// </summary>
    private IEnumerator HostSequence()
    {
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> INITIALIZING TACTICAL HOST...");
        yield return null;
        _transport.ConnectionData.ServerListenAddress = "0.0.0.0";
        _networkManager.StartHost();
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("> AWAITING SQUAD DEPLOYMENT...");
        // The loading screen stays up at least half a second, although the connect callback may
        // already have hidden it.
        yield return new WaitForSeconds(0.5f);
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Joins the address typed in the IP modal. The first yield lets the loading text draw before
    /// the transport is configured.
    /// </summary>
    private IEnumerator ConnectSequence()
    {
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> ESTABLISHING DIRECT LINK...");
        yield return null;
        _transport.ConnectionData.Address = _ipAddress;
        // The timeout clock starts only if StartClient accepted the request. A refused start
        // leaves no pending attempt and hides the loading screen at once.
        if (_networkManager.StartClient())
        {
            _isAttemptingConnection = true; _connectionTimer = 0f;
        }
        else if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// Server-side match start. It records the deployment, resets match stats, broadcasts the
    /// rules, generates the level, then tells every peer to start.
    /// </summary>
    private IEnumerator DeploySequence()
    {
        if (_menuLoopAudio != null && _menuLoopAudio.isPlaying) _menuLoopAudio.Stop();

        // Falls back to the name "Operative" when SelectedSkinIndex does not point at a skin.
        SkinData localSkin = (availableSkins != null && SelectedSkinIndex >= 0 && SelectedSkinIndex < availableSkins.Length) ? availableSkins[SelectedSkinIndex] : null;
        PlayerStatsManager.RecordDeployment(localSkin != null ? localSkin.GetBaseOperatorName() : "Operative");
        MatchDebriefManager.ResetMatchStats();

        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> GENERATING SECTOR MATRIX...");
        yield return null;

        // The rules go out before StartMatch on the same ReliableSequenced delivery, so each
        // client applies them before it deploys.
        BroadcastMutatorsState();

        // Level generation is started only here, on the server. ClientDeploySequence makes no such
        // call.
        if (HighwayManager.Instance != null) 
        {
            HighwayManager.Instance.StartMatchGeneration();
        }

        // StartMatch carries no payload; the message name alone is the signal.
        FastBufferWriter writer = new FastBufferWriter(0, Unity.Collections.Allocator.Temp);
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("StartMatch", writer, NetworkDelivery.ReliableSequenced);

        // State flips to InGame only after StartMatch is sent, and the loading screen then stays
        // up for 1.2 seconds.
        _currentState = MenuState.InGame;
        IsGameActive = true;
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("> INITIATING COMBAT ZONE...");
        yield return new WaitForSeconds(1.2f);
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }
    
    /// <summary>
    /// Client half of the deploy. It stops the loop, records the deployment, resets stats and
    /// switches to InGame at once, without generation or broadcasts, holding the loading screen for
    /// 1.2 seconds.
    /// </summary>
    private IEnumerator ClientDeploySequence()
    {
        if (_menuLoopAudio != null && _menuLoopAudio.isPlaying) _menuLoopAudio.Stop();

        SkinData localSkin = (availableSkins != null && SelectedSkinIndex >= 0 && SelectedSkinIndex < availableSkins.Length) ? availableSkins[SelectedSkinIndex] : null;
        PlayerStatsManager.RecordDeployment(localSkin != null ? localSkin.GetBaseOperatorName() : "Operative");
        MatchDebriefManager.ResetMatchStats();

        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("> SYNCHRONIZING WITH HOST...");
        _currentState = MenuState.InGame;
        IsGameActive = true;
        yield return new WaitForSeconds(1.2f);
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    private bool _msgSetupDone = false;
    private void SetupMessaging()
    {
        // Handlers are registered at most once per session. The local disconnect (or Update's
        // fallback) clears the flag when networking stops, so a later host or join registers again.
        if (_msgSetupDone) return;
        _msgSetupDone = true;

        // Every peer registers StartMatch and ReturnLobby. Only the server registers UpdateSkin,
        // and only clients register SyncLobby and SyncMutators, since the host applies its own
        // state directly.
        _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("StartMatch", (senderId, payload) =>
        {
            // The host also receives its own StartMatch; DeploySequence already deployed it.
            if (!_networkManager.IsServer) StartCoroutine(ClientDeploySequence());
        });

        _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("ReturnLobby", (senderId, payload) =>
        {
            ReturnToLobbyLocal();
        });

        if (_networkManager.IsServer)
        {
            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("UpdateSkin", (senderId, payload) =>
            {
                // The entry is keyed by the sender's id, so a client can only change its own slot.
                // Each update is rebroadcast to everyone.
                int index; payload.ReadValueSafe(out index);
                _lobbySkins[senderId] = index;
                BroadcastLobbyState();
            });
        }
        else
        {
            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("SyncLobby", (senderId, payload) =>
            {
                // The read order (count, then id and index pairs) must match the write order in
                // BroadcastLobbyState. The roster is cleared first, so clients who left disappear.
                int count; payload.ReadValueSafe(out count);
                _lobbySkins.Clear();
                for (int i = 0; i < count; i++)
                {
                    ulong cid; payload.ReadValueSafe(out cid);
                    int sidx; payload.ReadValueSafe(out sidx);
                    _lobbySkins[cid] = sidx;
                }
                UpdateDuplicateStatus();
            });

            // These eleven reads must stay in exactly the order BroadcastMutatorsState writes
            // them; moving one flag in either method would shift every later value.
            _networkManager.CustomMessagingManager.RegisterNamedMessageHandler("SyncMutators", (senderId, payload) =>
            {
                payload.ReadValueSafe(out ChallengeNoCivilianCasualties);
                payload.ReadValueSafe(out ChallengeTier1Only);
                payload.ReadValueSafe(out ChallengeTier2Only);
                payload.ReadValueSafe(out ChallengeTier3Only);
                payload.ReadValueSafe(out MutatorIncreasedSpeed);
                payload.ReadValueSafe(out MutatorAllEnemies);
                payload.ReadValueSafe(out IsGateKeeperMode);
                payload.ReadValueSafe(out MutatorPerpetualSun);
                payload.ReadValueSafe(out MutatorPerpetualNight);
                payload.ReadValueSafe(out MutatorDisableSurvival);
                payload.ReadValueSafe(out EnabledBiomeMask);
            });
        }
    }

    /// <summary>
    /// Leaves the network session running and only returns this peer's UI to the lobby. Match
    /// statics are cleared and the cursor is released.
    /// </summary>
    public void ReturnToLobbyLocal()
    {
        IsGameActive = false; IsEscMenuOpen = false; IsGateKeeperMode = false;
        _currentState = MenuState.MainLobby; _nextModalState = ModalState.None;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide();
    }

    /// <summary>
    /// The server writes its own entry and rebroadcasts. A client sends a 4-byte int to client id
    /// 0, which is the server in Netcode. With no session neither branch runs.
    /// </summary>
    private void SendSkinUpdate()
    {
        if (_networkManager != null && _networkManager.IsServer)
        {
            _lobbySkins[_networkManager.LocalClientId] = SelectedSkinIndex;
            BroadcastLobbyState();
        }
        else if (_networkManager != null && _networkManager.CustomMessagingManager != null && _networkManager.IsClient)
        {
            FastBufferWriter writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(SelectedSkinIndex);
            _networkManager.CustomMessagingManager.SendNamedMessage("UpdateSkin", 0, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Server only. It recomputes the duplicate flag before sending, so the host's own view is
    /// current too. Capacity is 4 bytes for the count plus 12 per entry (8-byte id, 4-byte index);
    /// three players need 40 bytes.
    /// </summary>
    private void BroadcastLobbyState()
    {
        if (!_networkManager.IsServer || _networkManager.CustomMessagingManager == null) return;
        UpdateDuplicateStatus();
        int capacity = 4 + (_lobbySkins.Count * 12);
        FastBufferWriter writer = new FastBufferWriter(capacity, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(_lobbySkins.Count);
        foreach (var entry in _lobbySkins)
        {
            writer.WriteValueSafe(entry.Key);
            writer.WriteValueSafe(entry.Value);
        }
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("SyncLobby", writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Returns at once without a server, so calling it offline, as the survival toggle can, changes
    /// nothing on the network.
    /// </summary>
    public void BroadcastMutatorsState()
    {
        if (!_networkManager.IsServer || _networkManager.CustomMessagingManager == null) return;
        FastBufferWriter writer = new FastBufferWriter(68, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(ChallengeNoCivilianCasualties);
        writer.WriteValueSafe(ChallengeTier1Only);
        writer.WriteValueSafe(ChallengeTier2Only);
        writer.WriteValueSafe(ChallengeTier3Only);
        writer.WriteValueSafe(MutatorIncreasedSpeed);
        writer.WriteValueSafe(MutatorAllEnemies);
        writer.WriteValueSafe(IsGateKeeperMode);
        writer.WriteValueSafe(MutatorPerpetualSun);
        writer.WriteValueSafe(MutatorPerpetualNight);
        writer.WriteValueSafe(MutatorDisableSurvival);
        writer.WriteValueSafe(EnabledBiomeMask);
        _networkManager.CustomMessagingManager.SendNamedMessageToAll("SyncMutators", writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Sets the flag when any two clients share an index, since HashSet.Add returns false on a
    /// repeat. For example, {1:2, 5:2} is a duplicate; an empty roster is not.
    /// </summary>
    private void UpdateDuplicateStatus()
    {
        _hasDuplicateSkins = false;
        HashSet<int> used = new HashSet<int>();
        foreach (int val in _lobbySkins.Values) { if (!used.Add(val)) { _hasDuplicateSkins = true; break; } }
    }

    /// <summary>
    /// Read by the lobby to disable the deploy button and show the duplicate error.
    /// </summary>
    private bool _hasDuplicateSkins = false;

    /// <summary>
    /// Runs every frame: keeps the menu loop in step, leaves the splash on any key or mouse button,
    /// enforces the join timeout, and falls back to the splash when networking has stopped during a
    /// match.
    /// </summary>
    private void Update()
    {
        UpdateMenuLoopAudio();

        if (_currentState == MenuState.PressAnyKey)
        {
            if (Input.anyKeyDown || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
            {
                if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                _currentState = MenuState.MainLobby;
            }
        }

        if (_isAttemptingConnection)
        {
            _connectionTimer += Time.deltaTime;
            // Shuts down only when the client still is not connected after the timeout; a
            // successful connect has already cleared the flag through the callback.
            if (_connectionTimer >= CONNECTION_TIMEOUT && !_networkManager.IsConnectedClient)
            { _networkManager.Shutdown(false); _isAttemptingConnection = false; if (LoadingScreen.Instance != null) LoadingScreen.Instance.Hide(); }
        }

        // Covers a session that ended without the local disconnect callback running the reset: the
        // same state is cleared here, including the handler flag.
        if (_currentState == MenuState.InGame && !_networkManager.IsClient && !_networkManager.IsServer)
        { _currentState = MenuState.PressAnyKey; IsGameActive = false; IsEscMenuOpen = false; IsGateKeeperMode = false; _msgSetupDone = false; _lobbySkins.Clear(); UpdateDuplicateStatus(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }

    /// <summary>
    /// IMGUI styles are built once, on the first OnGUI, because GUI.skin is only available inside
    /// OnGUI.
    /// </summary>
    private bool _stylesInitialized = false;
    private GUIStyle _screenBgStyle, _modalOverlayStyle, _militaryBoxStyle, _cardBoxStyle;
    private GUIStyle _titleStyle, _subTitleStyle, _pressAnyKeyStyle, _labelStyle, _dimLabelStyle;
    private GUIStyle _brightHeaderStyle, _centeredHeaderStyle;
    private GUIStyle _militaryBtnPrimary, _militaryBtnSecondary, _militaryInput;
    private GUIStyle _compactBtnStyle, _arrowBtnStyle;
    private GUIStyle _settingsBoxStyle, _settingsLabelStyle, _tabActiveStyle, _tabInactiveStyle;
    
    /// <summary>
    /// All layout uses a virtual canvas 1080 units tall; OnGUI scales it to the real screen height.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;
    /// <summary>
    /// Solid-colour textures keyed by colour, so the styles that draw methods rebuild every frame
    /// reuse textures instead of creating new ones.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// Combines this class's flags with the static open flags of BattlePassUI, PlayerStatsManager
    /// and GachaUI, so any of those also blocks the lobby's background controls.
    /// </summary>
    public bool IsAnyModalActive()
    {
        return _showOperatorsModal || _showSkinsSubModal || _showWeaponsModal || _showWeaponSkinsSubModal || _showIPModal || _showSettingsModal || _showMutatorsModal || _showFullDescModal || BattlePassUI.IsOpen || PlayerStatsManager.IsOpen || GachaUI.IsOpen;
    }

    #region Modal Navigation & Double-Click Swaps

    /// <summary>
    /// Clamps the index into availableSkins; with a null array the upper bound is max(0, 1 − 1) =
    /// 0. The variant list opens on the skin the profile has equipped for that operator, or on 0
    /// when none matches.
    /// </summary>
    private void OpenOperatorSkinsSubModal(int opIndex)
    {
        _inspectSkinIndex = Mathf.Clamp(opIndex, 0, Mathf.Max(0, (availableSkins != null ? availableSkins.Length : 1) - 1));
        _inspectVariantIndex = 0;
        if (availableSkins != null && _inspectSkinIndex < availableSkins.Length)
        {
            SkinData op = availableSkins[_inspectSkinIndex];
            if (op != null)
            {
                string eqId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedSkinId(op.operatorName) : "default";
                if (op.skins != null)
                {
                    for (int v = 0; v < op.skins.Count; v++)
                    {
                        if (op.skins[v].skinId == eqId) { _inspectVariantIndex = v; break; }
                    }
                }
            }
        }
        _nextModalState = ModalState.OperatorSkins;
    }

    /// <summary>
    /// Same pattern for weapons: clamps the index, preselects the equipped weapon skin by itemName,
    /// and requests the WeaponSkins view.
    /// </summary>
    private void OpenWeaponSkinsSubModal(int wpnIndex)
    {
        _selectedWeaponIndex = Mathf.Clamp(wpnIndex, 0, Mathf.Max(0, (availableWeapons != null ? availableWeapons.Length : 1) - 1));
        _inspectWeaponVariantIndex = 0;
        if (availableWeapons != null && _selectedWeaponIndex < availableWeapons.Length)
        {
            WeaponData wd = availableWeapons[_selectedWeaponIndex];
            if (wd != null)
            {
                string eqId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(wd.itemName) : "weapon_default";
                if (wd.skins != null)
                {
                    for (int v = 0; v < wd.skins.Count; v++)
                    {
                        if (wd.skins[v].skinId == eqId) { _inspectWeaponVariantIndex = v; break; }
                    }
                }
            }
        }
        _nextModalState = ModalState.WeaponSkins;
    }

    /// <summary>
    /// Applies requested modal and hover changes only during the Layout event. IMGUI needs the
    /// Layout and Repaint passes of one frame to lay out the same controls, and flipping a modal
    /// between them would change that set mid-frame.
    /// </summary>
    private void ApplyPendingModalChanges()
    {
        if (Event.current.type != EventType.Layout) return;

        _hoveredOpModalIndex = _pendingHoveredOpModalIndex;
        _hoveredWeaponModalIndex = _pendingHoveredWeaponModalIndex;

        if (_nextModalState != ModalState.Unchanged)
        {
            // Every flag is recomputed from the single request, so opening one modal closes all
            // others, including the external BattlePass, Stats and Gacha ones.
            _showOperatorsModal    = _nextModalState == ModalState.Operators || _nextModalState == ModalState.OperatorSkins;
            _showSkinsSubModal     = _nextModalState == ModalState.OperatorSkins;
            _showWeaponsModal      = _nextModalState == ModalState.Weapons || _nextModalState == ModalState.WeaponSkins;
            _showWeaponSkinsSubModal = _nextModalState == ModalState.WeaponSkins;
            _showMutatorsModal     = _nextModalState == ModalState.GameRules;
            _showSettingsModal     = _nextModalState == ModalState.Settings;
            _showIPModal           = _nextModalState == ModalState.ConnectIP;
            _showFullDescModal     = _nextModalState == ModalState.FullDesc;
            
            BattlePassUI.IsOpen    = _nextModalState == ModalState.BattlePass;
            PlayerStatsManager.IsOpen = _nextModalState == ModalState.Stats;
            GachaUI.IsOpen         = _nextModalState == ModalState.Gacha;
            
            // Returning to a parent list resets its sub list's scroll, so the next operator or
            // weapon's skins start at the top.
            if (_nextModalState == ModalState.Operators) _skinsScrollPos = Vector2.zero;
            else if (_nextModalState == ModalState.Weapons) _weaponSkinsScrollPos = Vector2.zero;

            // Marks the request as consumed, so later Layout events leave the flags alone until a
            // button asks again.
            _nextModalState = ModalState.Unchanged;
        }
    }

    #endregion

    /// <summary>
    /// Called at the start of every OnGUI, but returns at once after the first successful run.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInitialized) return;

        Color accentKhaki = new Color(0.92f, 0.82f, 0.55f, 1f); 
        Color brightGold = new Color(1f, 0.78f, 0.2f, 1f);      
        Color panelBg = new Color(0.10f, 0.13f, 0.10f, 0.98f); 
        Color modalBg = new Color(0.04f, 0.05f, 0.04f, 0.88f);  
        Color brightText = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color dimText = new Color(0.78f, 0.86f, 0.78f, 1f);

        // Background textures come from MakeTex's cache, so each colour is created once.
        _screenBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.07f, 0.06f, 1f)) } };
        _modalOverlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, modalBg) } };
        _militaryBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, panelBg) } };
        _cardBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.22f, 0.18f, 0.9f)) } };

        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = brightGold } };
        _subTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = accentKhaki } };
        _brightHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = brightGold } };
        _centeredHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = brightGold } };
        _pressAnyKeyStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = brightText } };
        _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = brightText } };
        _dimLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = dimText } };

        // Primary style marks main actions and active tabs; the secondary style marks normal
        // buttons.
        _militaryBtnPrimary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.85f, 0.65f, 0.18f, 1f)), textColor = Color.black },
            hover = { background = MakeTex(2, 2, new Color(1.0f, 0.8f, 0.25f, 1f)), textColor = Color.black },
            active = { background = MakeTex(2, 2, new Color(0.7f, 0.5f, 0.12f, 1f)), textColor = Color.black },
            fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        _militaryBtnSecondary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.20f, 0.26f, 0.20f, 0.95f)), textColor = accentKhaki },
            hover = { background = MakeTex(2, 2, new Color(0.32f, 0.42f, 0.32f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, new Color(0.14f, 0.18f, 0.14f, 1f)), textColor = accentKhaki },
            fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(10, 10, 5, 5)
        };

        // Derived styles copy _militaryBtnSecondary, so its textures and colours are shared, and
        // only padding and font size change.
        _compactBtnStyle = new GUIStyle(_militaryBtnSecondary) { padding = new RectOffset(6, 6, 4, 4), fontSize = 14 };
        _arrowBtnStyle = new GUIStyle(_militaryBtnSecondary) { padding = new RectOffset(0,0,0,0), fontSize = 16, alignment = TextAnchor.MiddleCenter };

        _militaryInput = new GUIStyle(GUI.skin.textField)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.20f, 0.16f, 1f)), textColor = accentKhaki },
            focused = { background = MakeTex(2, 2, new Color(0.25f, 0.32f, 0.25f, 1f)), textColor = Color.white },
            fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(10, 10, 5, 5)
        };

        _settingsBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.15f, 0.20f, 0.15f, 0.95f)) }, padding = new RectOffset(18, 18, 14, 14) };
        _settingsLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = accentKhaki } };
        _tabInactiveStyle = new GUIStyle(_militaryBtnSecondary) { fontSize = 16 };
        _tabActiveStyle = new GUIStyle(_militaryBtnPrimary) { fontSize = 16, padding = new RectOffset(6, 6, 4, 4) };

        _stylesInitialized = true;
    }

    /// <summary>
    /// Draws nothing while no NetworkManager singleton exists or shutdown is in progress. State is
    /// read once at the top, so code run during this call cannot switch which screen draws for this
    /// event.
    /// </summary>
    private void OnGUI()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ShutdownInProgress) return;
        
        MenuState lastStateInLayout = _currentState;
        bool lastGameActiveInLayout = IsGameActive;

        InitStyles();
        ApplyPendingModalChanges();

        // Example: on a 2560×1440 screen the scale is 1440/1080 ≈ 1.333, giving a virtual canvas
        // of 1920×1080. Wider screens get a wider vw, never a taller vh.
        float scaleFactor = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scaleFactor, scaleFactor, 1f));
        float vw = Screen.width / scaleFactor;
        float vh = REFERENCE_HEIGHT;

        if (lastStateInLayout == MenuState.PressAnyKey)
        {
            DrawPressAnyKeyScreen(vw, vh);
        }
        else if (lastStateInLayout == MenuState.MainLobby)
        {
            DrawMainLobbyScreen(vw, vh);
        }
        else if (lastStateInLayout == MenuState.InGame && lastGameActiveInLayout)
        {
            DrawInGameHUD();
            if (IsEscMenuOpen) DrawEscMenu(vw, vh);
        }
    }

    /// <summary>
    /// Draws the splash, darkening a background texture with the modal overlay when one is set.
    /// </summary>
    private void DrawPressAnyKeyScreen(float vw, float vh)
    {
        if (menuBackgroundTexture != null) 
        {
            GUI.DrawTexture(new Rect(0, 0, vw, vh), menuBackgroundTexture);
            GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        }
        else 
        {
            GUI.Box(new Rect(0, 0, vw, vh), "", _screenBgStyle);
        }

        GUI.Label(new Rect(0, vh * 0.35f, vw, 70), projectName, _titleStyle);
        GUI.Label(new Rect(0, vh * 0.43f, vw, 30), companyName + " // TACTICAL ACTION SIMULATOR", _subTitleStyle);
        
        // PingPong over Time.time × 2 fades the prompt from invisible to opaque and back once per
        // second; at 0.25 s alpha is 0.5.
        float alpha = Mathf.PingPong(Time.time * 2f, 1f);
        Color orig = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.Label(new Rect(0, vh * 0.78f, vw, 40), "PRESS ANY KEY OR CLICK TO START", _pressAnyKeyStyle);
        GUI.color = orig;
    }

    /// <summary>
    /// Draws the lobby. Background controls are disabled while any modal is open, the modals
    /// themselves are drawn last with GUI.enabled restored, and the level tooltip is drawn just
    /// before them.
    /// </summary>
    private void DrawMainLobbyScreen(float vw, float vh)
    {
        if (menuBackgroundTexture != null) 
            GUI.DrawTexture(new Rect(0, 0, vw, vh), menuBackgroundTexture);
        else 
            GUI.Box(new Rect(0, 0, vw, vh), "", _screenBgStyle);

        bool anyModalActive = IsAnyModalActive();
        bool lastEnabled = GUI.enabled;
        // Disabling GUI here also silences hover sounds, since CheckHoverAndClick ignores disabled
        // controls.
        if (anyModalActive) GUI.enabled = false;

        bool isHoveringLevelBadge = false;
        float hoverX = 0f, hoverY = 0f;

        float topPadX = 40f;
        float topPadY = 30f;
        float topBtnH = 50f;

        GUILayout.BeginArea(new Rect(topPadX, topPadY, vw - (topPadX * 2f), topBtnH));
        GUILayout.BeginHorizontal();
        GUILayout.Label($"<b>{projectName}</b> <color=#A3C2A3>// LOBBY</color>", _labelStyle, GUILayout.Width(260f));
        
        int lvl = EconomyManager.Profile != null ? EconomyManager.Profile.currentLevel : 1;
        int xp = EconomyManager.Profile != null ? EconomyManager.Profile.currentXP : 0;
        int target = EconomyManager.XP_PER_LEVEL;
        // At or above MAX_LEVEL the label reads MAX RANK instead of the XP count.
        string xpStr = lvl >= EconomyManager.MAX_LEVEL ? "MAX RANK" : $"XP: {xp} / {target}";

        // Both styles are rebuilt each frame; their texture comes from the MakeTex cache.
        GUIStyle lvlTitleStyle = new GUIStyle(_brightHeaderStyle) { fontSize = 16, fontStyle = FontStyle.Bold };
        GUIStyle lvlBadgeStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.25f, 0.18f, 0.95f)), textColor = new Color(1f, 0.78f, 0.2f, 1f) }, fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

        GUILayout.Space(15f);
        GUILayout.Label("LV.", lvlTitleStyle, GUILayout.Width(28f), GUILayout.Height(35f));
        Rect badgeRect = GUILayoutUtility.GetRect(45f, 35f, GUILayout.Width(45f), GUILayout.Height(35f));
        GUI.Box(badgeRect, $"{lvl}", lvlBadgeStyle);
        // badgeRect and the mouse position are local to the top bar area, so the tooltip position
        // adds the area's padding back to place it in canvas coordinates below the badge.
        if (badgeRect.Contains(Event.current.mousePosition))
        {
            isHoveringLevelBadge = true; hoverX = topPadX + badgeRect.x; hoverY = topPadY + badgeRect.y + badgeRect.height + 8f;
        }
        
        GUILayout.Space(8f);
        GUIStyle xpTitleStyle = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
        GUILayout.Label(xpStr, xpTitleStyle, GUILayout.Width(140f), GUILayout.Height(35f));

        GUILayout.FlexibleSpace();
        
        // Seeds the pending hover with the current selection, so the detail panel opens on the
        // equipped operator. Pressing again requests None and closes the modal.
        if (DrawLayoutBtn("OPERATORS", _militaryBtnSecondary, "top_btn_operators", GUILayout.Width(140f), GUILayout.Height(45f))) { 
            _pendingHoveredOpModalIndex = SelectedSkinIndex;
            _nextModalState = _showOperatorsModal ? ModalState.None : ModalState.Operators; 
        }
        GUILayout.Space(8f);
        // Seeds the weapon hover with the selected weapon for the same reason.
        if (DrawLayoutBtn("WEAPONS", _militaryBtnSecondary, "top_btn_weapons", GUILayout.Width(140f), GUILayout.Height(45f))) { 
            _pendingHoveredWeaponModalIndex = _selectedWeaponIndex;
            _nextModalState = _showWeaponsModal ? ModalState.None : ModalState.Weapons; 
        }
        GUILayout.Space(8f);
        if (DrawLayoutBtn("BATTLEPASS", _militaryBtnSecondary, "top_btn_bp", GUILayout.Width(150f), GUILayout.Height(45f))) 
        {
             _nextModalState = BattlePassUI.IsOpen ? ModalState.None : ModalState.BattlePass;
        }
        GUILayout.Space(8f);
        if (DrawLayoutBtn("STATS", _militaryBtnSecondary, "top_btn_stats", GUILayout.Width(120f), GUILayout.Height(45f))) 
        {
            _nextModalState = PlayerStatsManager.IsOpen ? ModalState.None : ModalState.Stats;
        }
        GUILayout.Space(8f);
        if (DrawLayoutBtn("GAME RULES", _militaryBtnSecondary, "top_btn_rules", GUILayout.Width(140f), GUILayout.Height(45f))) { _nextModalState = _showMutatorsModal ? ModalState.None : ModalState.GameRules; }
        
        GUILayout.Space(8f);
        // Reloads the working settings from the profile before opening, so unsaved edits from a
        // cancelled visit are dropped.
        if (DrawLayoutBtn("SETTINGS", _militaryBtnSecondary, "top_btn_settings", GUILayout.Width(130f), GUILayout.Height(45f))) { SyncLocalVarsWithProfile(); _nextModalState = _showSettingsModal ? ModalState.None : ModalState.Settings; }
        GUILayout.Space(8f);
        // Application.Quit has no effect in the editor.
        if (DrawLayoutBtn("EXIT", _militaryBtnSecondary, "top_btn_exit", GUILayout.Width(90f), GUILayout.Height(45f))) { Application.Quit(); }

        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        DrawSquadCharacters(vw, vh);

        // The gacha widget is skipped entirely while any modal is open, rather than drawn
        // disabled.
        if (_gachaUI != null && !anyModalActive) _gachaUI.DrawMainMenuWidget(vw, vh);

        float statusX = 40f;
        float statusY = vh - 240f;
        GUILayout.BeginArea(new Rect(statusX, statusY, 420f, 200f), _militaryBoxStyle);
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
            GUILayout.Label("CALLSIGN:", _dimLabelStyle, GUILayout.Width(100f));
            // Writes straight into the static Callsign every frame the field changes.
            Callsign = GUILayout.TextField(Callsign, _militaryInput, GUILayout.Height(35f));
        GUILayout.EndHorizontal();
        GUILayout.Space(6);
        
        // Falls back to the labels OPERATIVE and DEFAULT GEAR when the index or variant is
        // missing.
        SkinData activeOp = availableSkins != null && SelectedSkinIndex >= 0 && SelectedSkinIndex < availableSkins.Length ? availableSkins[SelectedSkinIndex] : null;
        string opName = activeOp != null ? activeOp.GetBaseOperatorName().ToUpper() : "OPERATIVE";
        SkinVariant activeVar = activeOp != null ? activeOp.GetActiveVariant() : null;
        string skinName = activeVar != null ? activeVar.skinName.ToUpper() : "DEFAULT GEAR";
        
        GUILayout.Label($"OPERATIVE: <color=#FFD700>{opName}</color>", _labelStyle);
        GUILayout.Label($"SKIN: <color=#FFD700>{skinName}</color>", _dimLabelStyle);
        GUILayout.Space(6);

        if (EconomyManager.Profile != null)
        {
            GUILayout.Label($"FUNDS: <color=#5CD65C>${EconomyManager.Profile.totalMoney:N0}</color>", _labelStyle);
            // The distance record is hidden while IsGateKeeperMode is on.
            if (!IsGateKeeperMode) { GUILayout.Label($"BEST RECORD: <color=#FFD700>{EconomyManager.Profile.maxDistanceRecord:F0} M</color>", _dimLabelStyle); }
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();

        float rightBtnsW = 380f;
        float rightX = vw - rightBtnsW - 40f;
        float rightY = vh - 250f;
        GUILayout.BeginArea(new Rect(rightX, rightY, rightBtnsW, 210f));
        GUILayout.BeginVertical();
        if (DrawLayoutBtn("CONNECT VIA IP", _militaryBtnSecondary, "btn_open_ip", GUILayout.Height(42f))) { _nextModalState = ModalState.ConnectIP; }
        GUILayout.Space(10f);
        // True when this peer is the host or has no client session at all. A plain joined client
        // gets false and sees WAITING FOR HOST....
        bool isValidHost = _networkManager != null && (_networkManager.IsHost || !_networkManager.IsClient);
        bool isReady = isValidHost && !_hasDuplicateSkins;
        // The deploy button is further blocked by duplicate operators. The GUI.enabled overrides
        // apply only when no modal is open, so an open modal keeps everything disabled.
        if (!anyModalActive) GUI.enabled = isReady;
        string hostBtnTxt = (_networkManager != null && !_networkManager.IsClient) ? "OPEN LOBBY" : (isValidHost ? "DEPLOY SQUAD" : "WAITING FOR HOST...");
        if (DrawLayoutBtn(hostBtnTxt, _militaryBtnPrimary, "btn_start_game", GUILayout.Height(70f)))
        {
            // With no session the button starts a host; as host it deploys the squad.
            if (_networkManager != null && !_networkManager.IsClient && !_networkManager.IsServer) StartCoroutine(HostSequence());
            else if (isValidHost) StartCoroutine(DeploySequence());
        }
        // Only the host or an offline player can use the survival toggle below.
        if (!anyModalActive) GUI.enabled = isValidHost;
        
        GUILayout.Space(8f);
        string survivalTxt = IsGateKeeperMode ? "[X] " : "[ ] ";
        if (DrawLayoutBtn(survivalTxt + "SURVIVAL MODE (GATE KEEPER)", _militaryBtnSecondary, "btn_survival_mode_toggle", GUILayout.Height(38f)))
        {
            // Offline the toggle changes only the local flag, because BroadcastMutatorsState
            // returns without a server.
            IsGateKeeperMode = !IsGateKeeperMode;
            BroadcastMutatorsState();
        }

        if (_hasDuplicateSkins && isValidHost) { GUILayout.Space(4); GUILayout.Label("<color=#FF4444>ERROR: DUPLICATE OPERATORS!</color>", _dimLabelStyle); }
        GUILayout.EndVertical();
        GUILayout.EndArea();

        // The tooltip appears only while the badge is hovered and no modal is open; it is drawn
        // after the panels so it lies on top of them.
        if (isHoveringLevelBadge && !anyModalActive)
        {
            float ttW = 360f, ttH = 260f;
            Rect ttRect = new Rect(hoverX, hoverY, ttW, ttH);
            DrawBorderedBox(ttRect, new Color(1f, 0.78f, 0.2f, 0.95f), new Color(0.06f, 0.09f, 0.06f, 0.98f), 2f);
            GUIStyle ttStyle = new GUIStyle(GUI.skin.label) { normal = { textColor = Color.white }, fontSize = 13, wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(14,14,12,12) };
            string ttText = $@"<b>OPERATIVE RANK & PROGRESSION</b>
--------------------------------------------------
• Current Rank        : Level {lvl} / {EconomyManager.MAX_LEVEL}
• Level Progress      : {xp} / {target} XP

<b>EARNING EXPERIENCE (XP):</b>
• Enemy Kill (Killer) : +100 XP
• Enemy Kill (Squad)  : +5 XP
• Looting Containers  : +50 XP
• Item Pickups        : +25 XP
• Selling Items       : +10 XP

<b>RANK UP CASH REWARDS:</b>
• Regular Level Up    : +$5,000 Cash
• Milestone (10, 20)  : +$15,000 Cash";
            GUI.Label(ttRect, ttText, ttStyle);
        }

        // Restored before the modals so their own controls stay interactive.
        GUI.enabled = lastEnabled;

        if (_showOperatorsModal) DrawOperatorsModal(vw, vh);
        if (_showWeaponsModal) DrawWeaponsModal(vw, vh);
        if (_showIPModal) DrawIPModal(vw, vh);
        if (_showSettingsModal) DrawSettingsModal(vw, vh);
        if (_showMutatorsModal) DrawMutatorsModal(vw, vh);
        if (_showFullDescModal) DrawFullDescriptionModal(vw, vh);

        // External modals draw after this class's own modals, so they lie on top when open.
        if (BattlePassUI.IsOpen && _bpUI != null) _bpUI.DrawBattlePassModal(vw, vh);
        if (PlayerStatsManager.IsOpen && PlayerStatsManager.Instance != null) PlayerStatsManager.Instance.DrawStatsModal(vw, vh);
        if (GachaUI.IsOpen && _gachaUI != null) _gachaUI.DrawGachaModal(vw, vh);
    }

    /// <summary>
    /// Draws up to three remote squad members behind the local operator, using the client ids from
    /// NetworkManager and skin indices from _lobbySkins.
    /// </summary>
    private void DrawSquadCharacters(float vw, float vh)
    {
        List<ulong> ids = new List<ulong>();
        if (_networkManager != null) ids.AddRange(_networkManager.ConnectedClientsIds);
        // With no ids the list gets id 0, which is skipped below if it equals the local id.
        if (ids.Count == 0) ids.Add(0);

        ulong localId = _networkManager != null ? _networkManager.LocalClientId : 0;
        Vector2 baseCenter = new Vector2(vw * 0.5f, vh * 0.54f);
        // A sine with amplitude 0.022 drives a slight breathing squash; remote figures use half of
        // it.
        float delta = Mathf.Sin(Time.time * 2.5f) * 0.022f;

        int offsetIndex = 0;
        foreach (ulong cid in ids)
        {
            if (cid == localId) continue; 

            // A client without a roster entry yet shows skin 0.
            int sIdx = _lobbySkins.ContainsKey(cid) ? _lobbySkins[cid] : 0;
            Sprite sSprite = GetSpriteForSkin(sIdx);
            if (sSprite != null && sSprite.texture != null)
            {
                Vector2 offsetV = baseCenter;
                // Slots 0, 1 and 2 go left, right and slightly above centre; a fourth or later
                // remote figure gets no offset and draws at the centre. The slot counter advances
                // even when a sprite is missing, so the other figures keep their places.
                if (offsetIndex == 0) offsetV += new Vector2(-280f, -50f);
                else if (offsetIndex == 1) offsetV += new Vector2(280f, -50f);
                else if (offsetIndex == 2) offsetV += new Vector2(0f, -80f);

                DrawCharacterSprite(sSprite, offsetV, 480f, delta * 0.5f, new Color(0.6f, 0.65f, 0.6f, 0.88f));
            }
            offsetIndex++;
        }

        // The local figure is drawn last, larger and untinted, so it covers remote figures where
        // they overlap.
        Sprite lSprite = GetSpriteForSkin(SelectedSkinIndex);
        if (lSprite != null && lSprite.texture != null)
        {
            DrawCharacterSprite(lSprite, baseCenter, 620f, delta, Color.white);
        }
    }

    /// <summary>
    /// Sprite priority is the active variant's body sprite, then its portrait, then the operator's
    /// skinSprite, then its portraitSprite. Out-of-range indices or null entries return null, and
    /// callers skip drawing.
    /// </summary>
    private Sprite GetSpriteForSkin(int index)
    {
        if (availableSkins != null && index >= 0 && index < availableSkins.Length)
        {
            SkinData opSkin = availableSkins[index];
            if (opSkin != null)
            {
                SkinVariant activeVariant = opSkin.GetActiveVariant();
                if (activeVariant != null)
                {
                    if (activeVariant.bodySprite != null) return activeVariant.bodySprite;
                    if (activeVariant.portraitSprite != null) return activeVariant.portraitSprite;
                }
                return opSkin.skinSprite != null ? opSkin.skinSprite : opSkin.portraitSprite;
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps the sprite's aspect ratio while breathing moves height and width in opposite
    /// directions. With baseHeight 620, aspect 0.5 and delta 0.022 the figure is 606.36 tall and
    /// 316.82 wide, centred on center.
    /// </summary>
    private void DrawCharacterSprite(Sprite sprite, Vector2 center, float baseHeight, float breatheDelta, Color tint)
    {
        Texture2D tex = sprite.texture;
        Rect tr = sprite.textureRect;
        float ar = tr.width / tr.height;
        float hDisp = baseHeight * (1f - breatheDelta);
        float wDisp = baseHeight * ar * (1f + breatheDelta);
        Rect dr = new Rect(center.x - wDisp * 0.5f, center.y - hDisp * 0.5f, wDisp, hDisp);
        // Converts the sprite's pixel rect into 0–1 texture coordinates, so sprites packed in an
        // atlas draw only their own region.
        Rect cr = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
        Color orig = GUI.color;
        GUI.color = tint;
        GUI.DrawTextureWithTexCoords(dr, tex, cr);
        GUI.color = orig;
    }

    /// <summary>
    /// One frame serves both views: the skins sub view replaces the operator list inside the same
    /// bordered box.
    /// </summary>
    private void DrawOperatorsModal(float vw, float vh)
    {
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        float mw = vw - 80f, mh = vh - 80f;
        Rect mRect = new Rect(40f, 40f, mw, mh);
        DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(mRect.x + 20f, mRect.y + 20f, mRect.width - 40f, mRect.height - 40f));

        if (_showSkinsSubModal) DrawSkinsSubView(mw - 40f, mh - 40f);
        else DrawMainOperatorsView(mw - 40f, mh - 40f);

        GUILayout.EndArea();
    }

    /// <summary>
    /// Lays out operator cards grouped by class on the left and a dossier for the hovered or
    /// selected operator on the right.
    /// </summary>
    private void DrawMainOperatorsView(float mw, float mh)
    {
        float headerH = 35f; float footerH = 42f; float pad = 10f;
        // The body takes what the header, footer and three gaps leave; on a 1080-tall canvas mh is
        // 960, giving 960 − 35 − 42 − 30 = 853.
        float bodyH = mh - headerH - footerH - (pad * 3);

        GUILayout.Label("OPERATIVE SELECTION MATRIX", _titleStyle, GUILayout.Height(headerH));
        GUILayout.Space(pad);

        GUILayout.BeginHorizontal(GUILayout.Height(bodyH));
        float detailW = 480f;
        float listW = mw - detailW - 15f;
        float cardW = 135f; float cardSpacing = 12f;
        // Example: a 1920-wide canvas passes mw 1800, so listW is 1800 − 480 − 15 = 1305 and cols
        // is floor((1305 − 30) / 147) = 8.
        int cols = Mathf.Max(1, Mathf.FloorToInt((listW - 30f) / (cardW + cardSpacing)));

        GUILayout.BeginVertical(GUILayout.Width(listW), GUILayout.Height(bodyH));
        _operatorsScrollPos = GUILayout.BeginScrollView(_operatorsScrollPos, GUILayout.Width(listW), GUILayout.Height(bodyH));

        int hoveredIndex = -1;
        Vector2 mousePos = Event.current.mousePosition;

        // Classes follow OperatorClass declaration order, and classes with no operators get no
        // header.
        foreach (OperatorClass oc in System.Enum.GetValues(typeof(OperatorClass)))
        {
            List<int> classIndices = new List<int>();
            if (availableSkins != null)
            {
                for (int i = 0; i < availableSkins.Length; i++) { if (availableSkins[i] != null && availableSkins[i].operatorClass == oc) classIndices.Add(i); }
            }
            if (classIndices.Count == 0) continue;

            GUILayout.Label(">> DIVISION: " + oc.ToString().ToUpper(), _brightHeaderStyle);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();

            int itemsInRow = 0;
            foreach (int idx in classIndices)
            {
                // Wraps after every cols cards; with 8 columns the ninth card opens a new row.
                if (itemsInRow > 0 && itemsInRow % cols == 0)
                {
                    GUILayout.EndHorizontal(); GUILayout.Space(10f); GUILayout.BeginHorizontal();
                }

                SkinData op = availableSkins[idx];
                bool isSelected = idx == SelectedSkinIndex;
                bool isUnlocked = IsOperatorUnlocked(op);

                // Green marks the selected card, dull green an owned one, and red a locked one.
                Color borderCol = isSelected ? new Color(0.15f, 0.95f, 0.35f, 1f) : (isUnlocked ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
                Color bgCol = isSelected ? new Color(0.15f, 0.38f, 0.2f, 0.95f) : (isUnlocked ? new Color(0.12f, 0.16f, 0.12f, 0.85f) : new Color(0.15f, 0.08f, 0.08f, 0.85f));
                Texture2D cardBg = MakeTex(2, 2, bgCol);
                GUIStyle cardS = new GUIStyle(GUI.skin.box) { normal = { background = cardBg }, padding = new RectOffset(6, 6, 6, 6) };

                GUILayout.BeginVertical(cardS, GUILayout.Width(cardW), GUILayout.Height(165f));
                // A 123-unit square frame: the border colour fills it and the portrait is drawn 2
                // units inside.
                Rect pr = GUILayoutUtility.GetRect(123f, 123f);
                GUI.DrawTexture(pr, MakeTex(2, 2, borderCol));
                Rect ir = new Rect(pr.x + 2f, pr.y + 2f, pr.width - 4f, pr.height - 4f);

                SkinVariant eqV = op.GetActiveVariant();
                // Card portraits prefer the active variant's portrait, then its body sprite, then
                // the operator's own portrait.
                Sprite port = eqV != null && eqV.portraitSprite != null ? eqV.portraitSprite : (eqV != null ? eqV.bodySprite : op.portraitSprite);

                if (port != null && port.texture != null)
                {
                    Texture2D tex = port.texture; Rect tr = port.textureRect;
                    Rect cr = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
                    Color pColor = GUI.color;
                    if (!isUnlocked) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                    GUI.DrawTextureWithTexCoords(ir, tex, cr);
                    GUI.color = pColor;
                }
                if (!isUnlocked)
                {
                    GUIStyle lockS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                    GUI.Label(ir, "LOCKED", lockS);
                }

                GUILayout.Space(4f);
                GUIStyle nameStyle = new GUIStyle(isSelected ? _labelStyle : _dimLabelStyle) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
                GUILayout.Label(op.GetBaseOperatorName(), nameStyle, GUILayout.Width(123f));
                GUILayout.EndVertical();

                Rect finalCardRect = GUILayoutUtility.GetLastRect();
                // Layout rects are only final outside the Layout pass, so hover is sampled on
                // Repaint.
                if (Event.current.type == EventType.Repaint && finalCardRect.Contains(mousePos)) hoveredIndex = idx;

                // An invisible button over the whole card catches clicks; clicks on locked cards
                // do nothing.
                if (GUI.Button(finalCardRect, GUIContent.none, GUIStyle.none))
                {
                    if (isUnlocked)
                    {
                        // A double click needs the same card twice within DOUBLE_CLICK_THRESHOLD.
                        // The first click of the pair has already selected, saved and sent the
                        // operator.
                        float timeSinceLast = Time.time - _lastOpClickTime;
                        bool isDoubleClick = (_lastClickedOpIndex == idx) && (timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                        
                        _lastClickedOpIndex = idx; _lastOpClickTime = Time.time;
                        SelectedSkinIndex = idx;
                        
                        if (EconomyManager.Profile != null)
                        {
                            EconomyManager.Profile.selectedOperatorIndex = idx;
                            EconomyManager.SaveProfile();
                        }
                        SendSkinUpdate();
                        if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                        if (isDoubleClick)
                        {
                            OpenOperatorSkinsSubModal(idx);
                        }
                    }
                }
                GUILayout.Space(10f); itemsInRow++;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(18f);
        }

        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        // Hover found this frame takes effect at the next Layout, through
        // ApplyPendingModalChanges.
        if (Event.current.type == EventType.Repaint) _pendingHoveredOpModalIndex = hoveredIndex;

        GUILayout.Space(15f);
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(detailW), GUILayout.Height(bodyH));

        // The dossier follows the hovered card and falls back to the selected operator when
        // nothing is hovered.
        int activeInspect = _hoveredOpModalIndex >= 0 && _hoveredOpModalIndex < availableSkins.Length ? _hoveredOpModalIndex : SelectedSkinIndex;

        if (availableSkins != null && activeInspect >= 0 && activeInspect < availableSkins.Length)
        {
            SkinData inspect = availableSkins[activeInspect];
            bool isUnl = IsOperatorUnlocked(inspect);

            GUILayout.Label("DOSSIER: " + inspect.GetBaseOperatorName().ToUpper(), _brightHeaderStyle, GUILayout.Height(22f));
            GUILayout.Label("CLASS: <color=#FFD700>" + inspect.operatorClass.ToString().ToUpper() + "</color>", _dimLabelStyle, GUILayout.Height(16f));
            GUILayout.Space(4);

            float footerHeight = 42f;
            // 90 units are reserved for the dossier header lines and 42 for the footer button. The
            // portrait gets 42% of the rest within 220–380, and the description takes what
            // remains; 600 available gives a 252 portrait and a 348 description.
            float availableBlockH = bodyH - 90f - footerHeight;
            float portraitH = Mathf.Clamp(availableBlockH * 0.42f, 220f, 380f);
            float descH = availableBlockH - portraitH;

            Rect pRect = GUILayoutUtility.GetRect(detailW - 36f, portraitH);
            DrawBorderedBox(pRect, new Color(0.25f, 0.35f, 0.25f, 0.8f), new Color(0.06f, 0.08f, 0.06f, 0.98f), 2f);

            SkinVariant inspectVar = inspect.GetActiveVariant();
            // The large portrait prefers full-body art: variant body, variant portrait, operator
            // skinSprite, then portraitSprite.
            Sprite portS = inspectVar != null && inspectVar.bodySprite != null ? inspectVar.bodySprite : (inspectVar != null && inspectVar.portraitSprite != null ? inspectVar.portraitSprite : (inspect.skinSprite != null ? inspect.skinSprite : inspect.portraitSprite));

            if (portS != null && portS.texture != null)
            {
                Texture2D tex = portS.texture; Rect tr = portS.textureRect;
                float ar = tr.width / tr.height;
                float hS = pRect.height - 12f; float wS = hS * ar;
                // Fits the sprite within 6 units of padding on each side. A 444×300 box with
                // aspect 2 first tries 288 high and 576 wide, which is too wide, so it becomes 432
                // × 216.
                if (wS > pRect.width - 12f) { wS = pRect.width - 12f; hS = wS / ar; }
                Rect dr = new Rect(pRect.x + (pRect.width - wS) * 0.5f, pRect.y + (pRect.height - hS) * 0.5f, wS, hS);
                Rect cr = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
                Color origC = GUI.color;
                if (!isUnl) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTextureWithTexCoords(dr, tex, cr, true);
                GUI.color = origC;
            }

            if (!isUnl)
            {
                GUIStyle lS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 20, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(pRect, "LOCKED IN BATTLEPASS", lS);
            }

            GUILayout.Space(6f);
            _opDossierScrollPos = GUILayout.BeginScrollView(_opDossierScrollPos, GUILayout.Width(detailW - 36f), GUILayout.Height(descH));
            GUILayout.Label("<b>--- BIOMETRICS ---</b>", _labelStyle);
            GUILayout.Label(string.Format("• HEALTH           : <color=#FFD700>{0:0.##} HP</color>", inspect.hpBonus), _dimLabelStyle);
            GUILayout.Label(string.Format("• STAMINA          : <color=#FFD700>{0:0.##} SP</color>", inspect.staminaBonus), _dimLabelStyle);
            GUILayout.Label(string.Format("• STAMINA REGEN    : <color=#FFD700>{0:0.##} SP/sec</color>", inspect.staminaRegenBase), _dimLabelStyle);
            GUILayout.Label(string.Format("• JUMP STAMINA COST: <color=#FFD700>{0:0.##} SP</color>", inspect.jumpStaminaCost), _dimLabelStyle);
            GUILayout.Space(6f);
            GUILayout.Label("<b>--- LOCOMOTION (SPEED) ---</b>", _labelStyle);
            GUILayout.Label(string.Format("• WALK SPEED BASE  : <color=#FFD700>{0:0.##} m/s</color>", inspect.walkSpeedBase), _dimLabelStyle);
            GUILayout.Label(string.Format("• SPRINT SPEED BASE: <color=#FFD700>{0:0.##} m/s</color>", inspect.sprintSpeedBase), _dimLabelStyle);
            GUILayout.Label(string.Format("• CROUCH SPEED BASE: <color=#FFD700>{0:0.##} m/s</color>", inspect.crouchSpeedBase), _dimLabelStyle);
            GUILayout.Space(6f);
            GUILayout.Label("<b>--- WEAPON HANDLING ---</b>", _labelStyle);
            GUILayout.Label(string.Format("• AIM SETTLE TIME  : <color=#FFD700>{0:0.##} sec</color>", inspect.aimSettleDuration), _dimLabelStyle);
            GUILayout.Space(6f);
            GUILayout.Label("<b>--- WEAPON SPECIALIZATION ---</b>", _labelStyle);
            if (inspect.masteries != null && inspect.masteries.Length > 0)
            {
                foreach (WeaponMastery m in inspect.masteries)
                    GUILayout.Label(string.Format("• {0}: Recoil x{1:0.##} | Spread x{2:0.##} | ADS x{3:0.##}", m.category, m.recoilMult, m.spreadMult, m.adsSpeedMult), _dimLabelStyle);
            }
            else
                GUILayout.Label("• Standard Weapon Mastery (No Passive Buffs)", _dimLabelStyle);

            GUILayout.Space(6f);
            GUILayout.Label("<b>TACTICAL PROFILE DESCRIPTION:</b>", _labelStyle);
            string desc = inspect.description ?? "";
            int maxChars = 110;
            bool isTrunc = desc.Length > maxChars;
            // Descriptions over 110 characters are cut to 110, trailing spaces are trimmed, and
            // "..." is appended; a full-text button then appears.
            string shortDesc = isTrunc ? desc.Substring(0, maxChars).TrimEnd() + "..." : desc;

            Texture2D boxTex = MakeTex(2, 2, new Color(0.08f, 0.11f, 0.08f, 0.95f));
            GUIStyle boxStyle = new GUIStyle(GUI.skin.box); boxStyle.normal.background = boxTex; boxStyle.padding = new RectOffset(8, 8, 6, 6);
            GUIStyle tStyle = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };

            GUILayout.BeginVertical(boxStyle, GUILayout.Width(detailW - 56f));
            GUILayout.Label(shortDesc, tStyle);
            GUILayout.EndVertical();

            if (isTrunc)
            {
                GUILayout.Space(4f);
                // The untruncated text opens in the FullDesc modal, which returns to the operator
                // list when closed.
                if (DrawLayoutBtn("[ READ FULL DOSSIER ]", _militaryBtnSecondary, "btn_open_fulldesc", GUILayout.Height(28f)))
                {
                    _fullDescTitle = inspect.GetBaseOperatorName().ToUpper() + " // DOSSIER";
                    _fullDescBody = desc;
                    _fullDescScrollPos = Vector2.zero;
                    _fullDescReturnState = ModalState.Operators;
                    _nextModalState = ModalState.FullDesc;
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Space(6f);
            // Only owned operators offer the skins view; locked ones show a fixed notice.
            if (isUnl)
            {
                if (DrawLayoutBtn("SKINS & VARIANTS", _militaryBtnPrimary, "btn_open_skins_sub", GUILayout.Height(footerHeight)))
                {
                    OpenOperatorSkinsSubModal(activeInspect);
                }
            }
            else 
            {
                GUIStyle lStyle = new GUIStyle(_cardBoxStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 16, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUILayout.Box("LOCKED IN BATTLEPASS", lStyle, GUILayout.Height(footerHeight));
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(pad);
        GUILayout.BeginHorizontal(GUILayout.Height(footerH));
        // Requesting None closes the operators modal along with any sub view.
        if (DrawLayoutBtn("< BACK TO MENU", _militaryBtnSecondary, "btn_ops_back", GUILayout.Width(220f), GUILayout.Height(footerH)))
            _nextModalState = ModalState.None;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// A fixed 680×480 box centred on the canvas, with the body text in a 300-unit scroll view.
    /// </summary>
    private void DrawFullDescriptionModal(float vw, float vh)
    {
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        float mw = 680f; float mh = 480f;
        Rect mRect = new Rect((vw - mw) * 0.5f, (vh - mh) * 0.5f, mw, mh);
        DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(mRect.x + 20f, mRect.y + 20f, mRect.width - 40f, mRect.height - 40f));
        GUILayout.BeginVertical();

        GUILayout.Label(_fullDescTitle, _brightHeaderStyle);
        GUILayout.Label("----------------------------------------------------------------------", _dimLabelStyle);
        GUILayout.Space(10f);

        _fullDescScrollPos = GUILayout.BeginScrollView(_fullDescScrollPos, GUILayout.Height(300f));
        GUIStyle txtStyle = new GUIStyle(_labelStyle) { fontSize = 16, wordWrap = true, alignment = TextAnchor.UpperLeft };
        GUILayout.Label(_fullDescBody, txtStyle);
        GUILayout.EndScrollView();

        GUILayout.FlexibleSpace();
        if (DrawLayoutBtn("CLOSE DOSSIER", _militaryBtnPrimary, "btn_close_fulldesc", GUILayout.Height(45f)))
        {
            // Closing returns to the list the text was opened from, operators or weapons.
            _nextModalState = _fullDescReturnState;
        }

        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Lists the inspected operator's variants with a detail panel. Double-clicking an owned
    /// variant or pressing EQUIP makes it the operator's equipped skin and selects that operator.
    /// </summary>
    private void DrawSkinsSubView(float mw, float mh)
    {
        if (availableSkins == null || availableSkins.Length == 0) return;
        // Resets an out-of-range inspect index to 0 before indexing.
        if (_inspectSkinIndex < 0 || _inspectSkinIndex >= availableSkins.Length) _inspectSkinIndex = 0;
        SkinData op = availableSkins[_inspectSkinIndex];
        string baseOpName = op.GetBaseOperatorName();

        GUIStyle sh = new GUIStyle(_subTitleStyle) { fontSize = 22, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        GUILayout.Label("SKINS & VARIANTS // <color=#FFD700>" + baseOpName.ToUpper() + "</color> (" + op.operatorClass.ToString().ToUpper() + ")", sh);
        GUILayout.Space(12f);

        // An operator with no variants gets a one-item list built from its own sprites each frame.
        // This list is local to the draw and is never stored on the operator.
        List<SkinVariant> variants = op.skins;
        if (variants == null || variants.Count == 0)
        {
            variants = new List<SkinVariant>();
            variants.Add(new SkinVariant { skinId = "operator_default", skinName = op.operatorName, rarity = SkinRarity.Common, portraitSprite = op.portraitSprite, bodySprite = op.skinSprite });
        }
        if (_inspectVariantIndex < 0 || _inspectVariantIndex >= variants.Count) _inspectVariantIndex = 0;

        // The variant grid uses the same column formula as the operator grid, with a 500-unit
        // detail panel and 160 units reserved above and below.
        float contentH = mh - 160f; float detailW = 500f;
        float listW = mw - detailW - 40f; float cW = 135f; float cS = 12f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((listW - 30f) / (cW + cS)));

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(listW));
        _skinsScrollPos = GUILayout.BeginScrollView(_skinsScrollPos, GUILayout.Width(listW), GUILayout.Height(contentH));
        GUILayout.BeginHorizontal();

        int itemsInRow = 0;
        for (int vIdx = 0; vIdx < variants.Count; vIdx++)
        {
            if (itemsInRow > 0 && itemsInRow % cols == 0) { GUILayout.EndHorizontal(); GUILayout.Space(12f); GUILayout.BeginHorizontal(); }
            SkinVariant var = variants[vIdx];
            // The first variant is always owned. Others are owned when their id is
            // operator_default or default or appears in unlockedSkins.
            bool isUnlocked = vIdx == 0 || var.skinId == "operator_default" || var.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(var.skinId));
            bool isInspected = vIdx == _inspectVariantIndex;

            Color bCol = isInspected ? new Color(1f, 0.78f, 0.2f, 1f) : (isUnlocked ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
            Color fillCol = isInspected ? new Color(0.25f, 0.22f, 0.12f, 0.95f) : new Color(0.12f, 0.16f, 0.12f, 0.85f);
            Texture2D cardBg = MakeTex(2, 2, fillCol);
            GUIStyle cardStyle = new GUIStyle(GUI.skin.box) { normal = { background = cardBg }, padding = new RectOffset(6, 6, 6, 6) };

            GUILayout.BeginVertical(cardStyle, GUILayout.Width(cW), GUILayout.Height(170f));
            Rect pr = GUILayoutUtility.GetRect(123f, 123f);
            GUI.DrawTexture(pr, MakeTex(2, 2, bCol));
            Rect ir = new Rect(pr.x + 2f, pr.y + 2f, pr.width - 4f, pr.height - 4f);

            Sprite port = var.portraitSprite != null ? var.portraitSprite : var.bodySprite;
            if (port != null && port.texture != null)
            {
                Texture2D tex = port.texture; Rect tr = port.textureRect;
                Rect cr = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
                Color origC = GUI.color;
                if (!isUnlocked) GUI.color = new Color(0.25f, 0.25f, 0.25f, 0.85f);
                GUI.DrawTextureWithTexCoords(ir, tex, cr);
                GUI.color = origC;
            }
            if (!isUnlocked)
            {
                GUIStyle lockS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                GUI.Label(ir, "LOCKED", lockS);
            }

            // Only the portrait square is clickable here, not the name below it.
            if (GUI.Button(pr, GUIContent.none, GUIStyle.none))
            {
                float timeSinceLast = Time.time - _lastSkinVarClickTime;
                bool isDoubleClick = (_lastClickedSkinVarIndex == vIdx) && (timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                
                _lastClickedSkinVarIndex = vIdx; _lastSkinVarClickTime = Time.time;
                _inspectVariantIndex = vIdx;
                if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                // Equipping by double click also needs the base operator to be owned. It selects
                // the operator, stores the skin, saves, and tells the server.
                if (isDoubleClick && isUnlocked && IsOperatorUnlocked(op))
                {
                    SelectedSkinIndex = _inspectSkinIndex;
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.selectedOperatorIndex = _inspectSkinIndex;
                        EconomyManager.Profile.SetEquippedSkinId(op.operatorName, var.skinId);
                        EconomyManager.SaveProfile();
                    }
                    SendSkinUpdate();
                }
            }

            GUILayout.Space(4f);
            GUIStyle nameStyle = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            GUILayout.Label(var.GetFormattedName(), nameStyle, GUILayout.Width(123f));
            GUILayout.EndVertical();
            GUILayout.Space(12f);
            itemsInRow++;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(detailW), GUILayout.Height(contentH));
        if (_inspectVariantIndex >= 0 && _inspectVariantIndex < variants.Count)
        {
            SkinVariant iv = variants[_inspectVariantIndex];
            bool ivUnl = _inspectVariantIndex == 0 || iv.skinId == "operator_default" || iv.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(iv.skinId));
            GUILayout.Label("SKIN: " + iv.GetFormattedName(), _brightHeaderStyle);
            GUILayout.Label("RARITY: " + iv.rarity.ToString().ToUpper() + " | CLASS: " + op.operatorClass.ToString().ToUpper(), _dimLabelStyle);
            GUILayout.Label("--------------------------------------------------", _dimLabelStyle);
            GUILayout.Space(6f);

            float portraitHeight = contentH - 120f;
            Rect pRect = GUILayoutUtility.GetRect(detailW - 30f, portraitHeight);
            GUI.Box(pRect, "", _cardBoxStyle);

            // The large preview prefers the body sprite, unlike the cards, which prefer the
            // portrait.
            Sprite port = iv.bodySprite != null ? iv.bodySprite : iv.portraitSprite;
            if (port != null && port.texture != null)
            {
                Texture2D tex = port.texture; Rect tr = port.textureRect;
                float ar = tr.width / tr.height;
                float hS = pRect.height - 20f; float wS = hS * ar;
                if (wS > pRect.width - 20f) { wS = pRect.width - 20f; hS = wS / ar; }
                Rect dr = new Rect(pRect.x + (pRect.width - wS) * 0.5f, pRect.y + (pRect.height - hS) * 0.5f, wS, hS);
                Rect cr = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
                Color origC = GUI.color;
                if (!ivUnl) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTextureWithTexCoords(dr, tex, cr, true);
                GUI.color = origC;
            }
            if (!ivUnl)
            {
                GUIStyle lockS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 22, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(pRect, "LOCKED\nUNLOCK VIA BATTLEPASS OR CRATES", lockS);
            }

            GUILayout.Space(8);
            GUILayout.FlexibleSpace();

            if (ivUnl)
            {
                bool opUnl = IsOperatorUnlocked(op);
                string ceId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedSkinId(op.operatorName) : "default";
                // Counts as equipped only when this operator is the selected one and its stored
                // skin id matches the inspected variant.
                bool isEquipped = SelectedSkinIndex == _inspectSkinIndex && ceId == iv.skinId;

                if (!opUnl)
                {
                    GUILayout.Label("<color=#FF8800>[ BASE OPERATIVE NOT OWNED ]</color>", _brightHeaderStyle);
                    GUILayout.Label("You own this camo, but must unlock the base Operative to deploy with it.", _dimLabelStyle);
                }
                else if (isEquipped)
                {
                    GUILayout.Label("<color=#5CD65C>[ CURRENTLY EQUIPPED ]</color>", _brightHeaderStyle);
                }
                else
                {
                    // Same effect as the double click: selects the operator, stores the skin,
                    // saves the profile and sends the update.
                    if (DrawLayoutBtn("EQUIP THIS SKIN", _militaryBtnPrimary, "btn_equip_inspected_skin", GUILayout.Height(50f)))
                    {
                        SelectedSkinIndex = _inspectSkinIndex;
                        if (EconomyManager.Profile != null)
                        {
                            EconomyManager.Profile.selectedOperatorIndex = _inspectSkinIndex;
                            EconomyManager.Profile.SetEquippedSkinId(op.operatorName, iv.skinId);
                            EconomyManager.SaveProfile();
                        }
                        SendSkinUpdate();
                        if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                    }
                }
            }
            else
            {
                GUILayout.Label("<color=#FF4444>[ SKIN IS LOCKED ]</color>", _brightHeaderStyle);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);
        GUILayout.BeginHorizontal();
        // Returns to the operator list; ApplyPendingModalChanges then resets the variant list's
        // scroll.
        if (DrawLayoutBtn("< BACK TO DOSSIER", _militaryBtnSecondary, "btn_skins_back", GUILayout.Width(220f), GUILayout.Height(45f)))
            _nextModalState = ModalState.Operators;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Same frame as the operators modal; the weapon skins view replaces the arsenal list inside
    /// it.
    /// </summary>
    private void DrawWeaponsModal(float vw, float vh)
    {
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        float mw = vw - 80f, mh = vh - 80f;
        Rect mRect = new Rect(40f, 40f, mw, mh);
        DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(mRect.x + 20f, mRect.y + 20f, mRect.width - 40f, mRect.height - 40f));

        if (_showWeaponSkinsSubModal) DrawWeaponSkinsSubView(mw - 40f, mh - 40f);
        else DrawMainWeaponsView(mw - 40f, mh - 40f);

        GUILayout.EndArea();
    }

    /// <summary>
    /// A sort key only. Each tier step adds 1000, fireRate is treated as seconds per shot, and dps
    /// works out to damage / fireRate. For damage 30, fireRate 0.1, AP 3 and range 100: 300 + 360 +
    /// 200 = 860 plus the tier weight.
    /// </summary>
    private float CalculateWeaponPowerScore(WeaponData w)
    {
        if (w == null) return 0f;
        float tierW = ((int)w.weaponTier + 1) * 1000f;
        float rpm = 60f / Mathf.Max(0.01f, w.fireRate);
        float dps = w.damage * (rpm / 60f);
        float pen = w.armorPenetration * 120f;
        float rng = w.range * 2f;
        return tierW + dps + pen + rng;
    }

    /// <summary>
    /// Lays out weapons grouped by category, weakest first within each, with a specification panel
    /// for the hovered or selected weapon.
    /// </summary>
    private void DrawMainWeaponsView(float mw, float mh)
    {
        float headerH = 35f; float footerH = 40f; float pad = 10f;
        float bodyH = mh - headerH - footerH - (pad * 3);

        GUILayout.Label("TACTICAL WEAPONS ARSENAL", _titleStyle, GUILayout.Height(headerH));
        GUILayout.Space(pad);

        GUILayout.BeginHorizontal(GUILayout.Height(bodyH));
        float detailW = 480f;
        float listW = mw - detailW - 15f;
        float cW = 150f; float cS = 12f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((listW - 30f) / (cW + cS)));

        GUILayout.BeginVertical(GUILayout.Width(listW), GUILayout.Height(bodyH));
        _weaponsScrollPos = GUILayout.BeginScrollView(_weaponsScrollPos, GUILayout.Width(listW), GUILayout.Height(bodyH));

        int hWpnIdx = -1;
        Vector2 mPos = Event.current.mousePosition;

        foreach (WeaponCategory wc in System.Enum.GetValues(typeof(WeaponCategory)))
        {
            List<int> catIndices = new List<int>();
            if (availableWeapons != null)
            {
                for (int i = 0; i < availableWeapons.Length; i++) { if (availableWeapons[i] != null && availableWeapons[i].category == wc) catIndices.Add(i); }
            }
            if (catIndices.Count == 0) continue;

            // Sorts ascending by power score, so each category reads from weakest to strongest.
            catIndices.Sort((a, b) => {
                float s1 = CalculateWeaponPowerScore(availableWeapons[a]);
                float s2 = CalculateWeaponPowerScore(availableWeapons[b]);
                return s1.CompareTo(s2);
            });

            GUILayout.Label(">> CATEGORY: " + wc.ToString().ToUpper(), _brightHeaderStyle);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();

            int itemsInRow = 0;
            foreach (int wIdx in catIndices)
            {
                if (itemsInRow > 0 && itemsInRow % cols == 0)
                {
                    GUILayout.EndHorizontal(); GUILayout.Space(10f); GUILayout.BeginHorizontal();
                }

                WeaponData wd = availableWeapons[wIdx];
                bool isSel = wIdx == _selectedWeaponIndex;
                bool isUnl = IsWeaponUnlocked(wd);

                Color bCol = isSel ? new Color(1f, 0.78f, 0.2f, 1f) : (isUnl ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
                Color fill = isSel ? new Color(0.22f, 0.25f, 0.15f, 0.98f) : (isUnl ? new Color(0.12f, 0.16f, 0.12f, 0.85f) : new Color(0.15f, 0.08f, 0.08f, 0.85f));
                Texture2D cardBg = MakeTex(2, 2, fill);
                GUIStyle cardStyle = new GUIStyle(GUI.skin.box) { normal = { background = cardBg }, padding = new RectOffset(6, 6, 6, 6) };

                GUILayout.BeginVertical(cardStyle, GUILayout.Width(cW), GUILayout.Height(155f));
                Rect pr = GUILayoutUtility.GetRect(cW - 12f, 110f);
                DrawBorderedBox(new Rect(pr.x - 2f, pr.y - 2f, pr.width + 4f, pr.height + 4f), bCol, Color.clear, 1f);

                // Turns the enum name into a label by replacing "Tier" with "TIER ", so Tier2
                // shows as TIER 2.
                string tLabel = wd.weaponTier.ToString().Replace("Tier", "TIER ");
                GUIStyle taS = new GUIStyle(_dimLabelStyle) { fontSize = 11, alignment = TextAnchor.UpperLeft };
                taS.normal.textColor = new Color(0.92f, 0.82f, 0.55f, 1f);
                GUI.Label(new Rect(pr.x + 4f, pr.y + 2f, pr.width - 8f, 18f), $"[{tLabel}] AP:{wd.armorPenetration}", taS);

                Rect ir = new Rect(pr.x + 6f, pr.y + 22f, pr.width - 12f, 82f);
                WeaponSkinVariant activeVar = wd.GetActiveVariant();
                // Cards show the active skin's icon and fall back to the weapon's base icon.
                Texture2D iT = activeVar != null && activeVar.icon != null ? activeVar.icon : wd.icon;
                if (iT != null)
                {
                    Color orig = GUI.color;
                    if (!isUnl) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                    GUI.DrawTexture(ir, iT, ScaleMode.ScaleToFit);
                    GUI.color = orig;
                }
                if (!isUnl)
                {
                    GUIStyle lockS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                    GUI.Label(ir, "LOCKED", lockS);
                }

                GUILayout.Space(6f);
                GUIStyle nameStyle = new GUIStyle(isSel ? _labelStyle : _dimLabelStyle) { fontSize = 12, alignment = TextAnchor.MiddleCenter, wordWrap = true, clipping = TextClipping.Clip };
                GUILayout.Label(wd.itemName.ToUpper(), nameStyle, GUILayout.Width(cW - 12f), GUILayout.Height(32f));
                GUILayout.EndVertical();

                Rect fRect = GUILayoutUtility.GetLastRect();
                if (Event.current.type == EventType.Repaint && fRect.Contains(mPos)) hWpnIdx = wIdx;

                // Selecting a weapon here only changes the local index; nothing is saved or sent.
                // A double click on an owned weapon opens its skins.
                if (GUI.Button(fRect, GUIContent.none, GUIStyle.none))
                {
                    float timeSinceLast = Time.time - _lastWpnClickTime;
                    bool isDoubleClick = (_lastClickedWpnIndex == wIdx) && (timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                    
                    _lastClickedWpnIndex = wIdx; _lastWpnClickTime = Time.time;
                    _selectedWeaponIndex = wIdx;
                    if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                    if (isDoubleClick && isUnl)
                    {
                        OpenWeaponSkinsSubModal(wIdx);
                    }
                }
                GUILayout.Space(10f); itemsInRow++;
            }
            GUILayout.EndHorizontal(); GUILayout.Space(18f);
        }

        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        if (Event.current.type == EventType.Repaint) _pendingHoveredWeaponModalIndex = hWpnIdx;

        GUILayout.Space(15f);
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(detailW), GUILayout.Height(bodyH));

        // Same hover-first rule as the operator dossier.
        int activeIdx = _hoveredWeaponModalIndex >= 0 && _hoveredWeaponModalIndex < availableWeapons.Length ? _hoveredWeaponModalIndex : _selectedWeaponIndex;

        if (availableWeapons != null && activeIdx >= 0 && activeIdx < availableWeapons.Length)
        {
            WeaponData inspect = availableWeapons[activeIdx];
            bool isUnl = IsWeaponUnlocked(inspect);
            // Strips the Caliber_ and Shell_ prefixes from the enum name and turns the remaining
            // underscores into dots; a name that becomes "None" is shown as STANDARD.
            string calLabel = inspect.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
            if (calLabel == "None") calLabel = "STANDARD";
            string tierLabel = inspect.weaponTier.ToString().Replace("Tier", "TIER ");

            GUILayout.Label("DOSSIER: " + inspect.itemName.ToUpper(), _brightHeaderStyle);
            GUILayout.Label("TIER: <color=#FFD700>" + tierLabel + "</color> | CLASS: <color=#FFD700>" + inspect.category.ToString().ToUpper() + "</color>", _dimLabelStyle);
            GUILayout.Label("--------------------------------------------------", _dimLabelStyle);
            GUILayout.Space(4f);

            Rect pRect = GUILayoutUtility.GetRect(detailW - 36f, 140f);
            DrawBorderedBox(pRect, new Color(0.25f, 0.35f, 0.25f, 0.8f), new Color(0.08f, 0.11f, 0.08f, 0.95f), 1f);

            WeaponSkinVariant inspV = inspect.GetActiveVariant();
            Texture2D iT = inspV != null && inspV.icon != null ? inspV.icon : inspect.icon;
            if (iT != null)
            {
                Color orig = GUI.color;
                if (!isUnl) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTexture(new Rect(pRect.x + 12f, pRect.y + 12f, pRect.width - 24f, pRect.height - 24f), iT, ScaleMode.ScaleToFit);
                GUI.color = orig;
            }
            if (!isUnl)
            {
                GUIStyle lockS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 20, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(pRect, "LOCKED", lockS);
            }

            GUILayout.Space(6f);
            // The spec scroll gets the body height minus 330 units, but never less than 80.
            float availH = bodyH - 330f;
            if (availH < 80f) availH = 80f;
            _wpnDossierScrollPos = GUILayout.BeginScrollView(_wpnDossierScrollPos, GUILayout.Width(detailW - 36f), GUILayout.Height(availH));

            GUILayout.Label("<b>TACTICAL PERFORMANCE SPECS:</b>", _labelStyle);
            GUILayout.Label("• CALIBER & AMMO : <color=#FFD700>" + calLabel + "</color>", _dimLabelStyle);
            GUILayout.Label(string.Format("• BULLET DAMAGE  : <color=#FFD700>{0:0.##} HP</color>", inspect.damage), _dimLabelStyle);
            // Shots per minute is 60 divided by fireRate, so 0.1 shows 600 RPM.
            GUILayout.Label(string.Format("• FIRE RATE (RPM): <color=#FFD700>{0:F0} RPM</color>", 60f / Mathf.Max(0.001f, inspect.fireRate)), _dimLabelStyle);
            GUILayout.Label(string.Format("• EFFECTIVE RANGE: <color=#FFD700>{0:0.##} M</color>", inspect.range), _dimLabelStyle);
            GUILayout.Label(string.Format("• ARMOR PENETRATION: <color=#FFD700>{0} AP</color>", inspect.armorPenetration), _dimLabelStyle);
            GUILayout.Label(string.Format("• RELOAD TIME BASE : <color=#FFD700>{0:0.##} sec</color>", inspect.reloadTime), _dimLabelStyle);

            GUILayout.Space(6f);
            GUILayout.Label("<b>BALLISTIC RECOIL PROFILE:</b>", _labelStyle);
            GUILayout.Label(string.Format("• HIP SPREAD / RECOIL: {0:0.##}% / V:{1:0.##}", inspect.hipSpread * 100f, inspect.hipVerticalRecoil), _dimLabelStyle);
            GUILayout.Label(string.Format("• ADS SPREAD / RECOIL: {0:0.##}% / V:{1:0.##}", inspect.adsSpread * 100f, inspect.adsVerticalRecoil), _dimLabelStyle);
            GUILayout.Space(6f);

            GUILayout.Label("<b>ARMORY SPECIFICATION:</b>", _labelStyle);
            string desc = inspect.description ?? "";
            int maxChars = 110;
            bool isTrunc = desc.Length > maxChars;
            string shortDesc = isTrunc ? desc.Substring(0, maxChars).TrimEnd() + "..." : desc;

            Texture2D boxTex = MakeTex(2, 2, new Color(0.08f, 0.11f, 0.08f, 0.95f));
            GUIStyle boxStyle = new GUIStyle(GUI.skin.box); boxStyle.normal.background = boxTex; boxStyle.padding = new RectOffset(8, 8, 6, 6);
            GUIStyle tStyle = new GUIStyle(_dimLabelStyle) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };

            GUILayout.BeginVertical(boxStyle, GUILayout.Width(detailW - 56f));
            GUILayout.Label(shortDesc, tStyle);
            GUILayout.EndVertical();

            if (isTrunc)
            {
                GUILayout.Space(4f);
                // Opens the full text and sets the return view to the weapons list.
                if (DrawLayoutBtn("[ READ FULL SPECIFICATION ]", _militaryBtnSecondary, "btn_open_wpn_fulldesc", GUILayout.Height(28f)))
                {
                    _fullDescTitle = inspect.itemName.ToUpper() + " // SPECIFICATION";
                    _fullDescBody = desc;
                    _fullDescScrollPos = Vector2.zero;
                    _fullDescReturnState = ModalState.Weapons;
                    _nextModalState = ModalState.FullDesc;
                }
            }

            GUILayout.EndScrollView();
            GUILayout.FlexibleSpace();
            if (isUnl)
            {
                if (DrawLayoutBtn("WEAPON SKINS", _militaryBtnPrimary, "btn_open_weapon_skins_sub", GUILayout.Height(40f)))
                {
                    OpenWeaponSkinsSubModal(activeIdx);
                }
            }
            else
            {
                GUILayout.Box("LOCKED IN BATTLEPASS OR CRATES", _settingsBoxStyle, GUILayout.Height(40f));
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(pad);
        GUILayout.BeginHorizontal(GUILayout.Height(footerH));
        if (DrawLayoutBtn("< BACK TO MENU", _militaryBtnSecondary, "btn_wpns_back", GUILayout.Width(220f), GUILayout.Height(footerH)))
            _nextModalState = ModalState.None;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Variant browser for the selected weapon. Equipping a weapon skin only changes the profile;
    /// unlike operator skins, nothing is sent to the server.
    /// </summary>
    private void DrawWeaponSkinsSubView(float mw, float mh)
    {
        if (availableWeapons == null || availableWeapons.Length == 0) return;
        if (_selectedWeaponIndex < 0 || _selectedWeaponIndex >= availableWeapons.Length) _selectedWeaponIndex = 0;
        WeaponData wd = availableWeapons[_selectedWeaponIndex];

        GUIStyle sh = new GUIStyle(_subTitleStyle) { fontSize = 22, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        GUILayout.Label("WEAPON SKINS // <color=#FFD700>" + wd.itemName.ToUpper() + "</color> (" + wd.category.ToString().ToUpper() + ")", sh);
        GUILayout.Space(12f);

        List<WeaponSkinVariant> variants = wd.skins;
        // A weapon without skins gets a single Standard Issue entry built from its icon for this
        // draw only.
        if (variants == null || variants.Count == 0)
        {
            variants = new List<WeaponSkinVariant>();
            variants.Add(new WeaponSkinVariant { skinId = "weapon_default", skinName = "Standard Issue", rarity = SkinRarity.Common, icon = wd.icon });
        }
        if (_inspectWeaponVariantIndex < 0 || _inspectWeaponVariantIndex >= variants.Count) _inspectWeaponVariantIndex = 0;

        float contentH = mh - 160f; float detailW = 500f;
        float listW = mw - detailW - 40f; float cW = 150f; float cS = 12f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((listW - 30f) / (cW + cS)));

        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical(GUILayout.Width(listW));
        _weaponSkinsScrollPos = GUILayout.BeginScrollView(_weaponSkinsScrollPos, GUILayout.Width(listW), GUILayout.Height(contentH));
        GUILayout.BeginHorizontal();

        int itemsInRow = 0;
        for (int vIdx = 0; vIdx < variants.Count; vIdx++)
        {
            if (itemsInRow > 0 && itemsInRow % cols == 0) { GUILayout.EndHorizontal(); GUILayout.Space(cS); GUILayout.BeginHorizontal(); }

            WeaponSkinVariant var = variants[vIdx];
            // The first entry is always owned. Others are owned when their id is weapon_default or
            // default or appears in unlockedSkins.
            bool isUnlocked = vIdx == 0 || var.skinId == "weapon_default" || var.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(var.skinId));
            bool isInspected = vIdx == _inspectWeaponVariantIndex;

            Color bCol = isInspected ? new Color(1f, 0.78f, 0.2f, 1f) : (isUnlocked ? new Color(0.3f, 0.4f, 0.3f, 0.8f) : new Color(0.5f, 0.2f, 0.2f, 0.8f));
            Color fillCol = isInspected ? new Color(0.25f, 0.22f, 0.12f, 0.95f) : new Color(0.12f, 0.16f, 0.12f, 0.85f);
            Texture2D cardBg = MakeTex(2, 2, fillCol);
            GUIStyle cardStyle = new GUIStyle(GUI.skin.box) { normal = { background = cardBg }, padding = new RectOffset(6, 6, 6, 6) };

            GUILayout.BeginVertical(cardStyle, GUILayout.Width(cW), GUILayout.Height(155f));
            Rect pr = GUILayoutUtility.GetRect(cW - 12f, 110f);
            GUI.DrawTexture(pr, MakeTex(2, 2, bCol));
            Rect ir = new Rect(pr.x + 2f, pr.y + 2f, pr.width - 4f, pr.height - 4f);

            Texture2D vT = var.icon != null ? var.icon : wd.icon;
            if (vT != null)
            {
                Color orig = GUI.color;
                if (!isUnlocked) GUI.color = new Color(0.25f, 0.25f, 0.25f, 0.85f);
                GUI.DrawTexture(ir, vT, ScaleMode.ScaleToFit);
                GUI.color = orig;
            }
            if (!isUnlocked)
            {
                GUIStyle lockS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18 };
                GUI.Label(ir, "LOCKED", lockS);
            }

            if (GUI.Button(pr, GUIContent.none, GUIStyle.none))
            {
                float timeSinceLast = Time.time - _lastWpnSkinVarClickTime;
                bool isDoubleClick = (_lastClickedWpnSkinVarIndex == vIdx) && (timeSinceLast < DOUBLE_CLICK_THRESHOLD);
                
                _lastClickedWpnSkinVarIndex = vIdx; _lastWpnSkinVarClickTime = Time.time;
                _inspectWeaponVariantIndex = vIdx;
                if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);

                // A double click equips only if both the skin and the base weapon are owned.
                if (isDoubleClick && isUnlocked && IsWeaponUnlocked(wd))
                {
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.SetEquippedWeaponSkinId(wd.itemName, var.skinId);
                        EconomyManager.SaveProfile();
                    }
                }
            }

            GUILayout.Space(4f);
            GUIStyle nameStyle = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            GUILayout.Label(var.GetFormattedName(), nameStyle, GUILayout.Width(cW - 12f));
            GUILayout.EndVertical(); GUILayout.Space(12f);
            itemsInRow++;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(detailW), GUILayout.Height(contentH));
        if (_inspectWeaponVariantIndex >= 0 && _inspectWeaponVariantIndex < variants.Count)
        {
            WeaponSkinVariant iv = variants[_inspectWeaponVariantIndex];
            bool ivUnl = _inspectWeaponVariantIndex == 0 || iv.skinId == "weapon_default" || iv.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(iv.skinId));
            GUILayout.Label("SKIN: " + iv.GetFormattedName(), _brightHeaderStyle);
            GUILayout.Label("RARITY: " + iv.rarity.ToString().ToUpper() + " | WEAPON: " + wd.itemName.ToUpper(), _dimLabelStyle);
            GUILayout.Label("--------------------------------------------------", _dimLabelStyle);
            GUILayout.Space(6f);

            Rect pRect = GUILayoutUtility.GetRect(detailW - 30f, 320f);
            DrawBorderedBox(pRect, new Color(0.2f, 0.3f, 0.2f, 0.9f), new Color(0.06f, 0.08f, 0.06f, 0.95f), 1f);
            Texture2D vT = iv.icon != null ? iv.icon : wd.icon;
            if (vT != null)
            {
                Color orig = GUI.color;
                if (!ivUnl) GUI.color = new Color(0.3f, 0.3f, 0.3f, 0.85f);
                GUI.DrawTexture(new Rect(pRect.x + 12f, pRect.y + 12f, pRect.width - 24f, pRect.height - 24f), vT, ScaleMode.ScaleToFit);
                GUI.color = orig;
            }
            if (!ivUnl)
            {
                GUIStyle lockS = new GUIStyle(_pressAnyKeyStyle) { fontSize = 22, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };
                GUI.Label(pRect, "LOCKED\nUNLOCK VIA BATTLEPASS OR CRATES", lockS);
            }

            GUILayout.Space(8);
            GUILayout.FlexibleSpace();

            if (ivUnl)
            {
                bool wUnl = IsWeaponUnlocked(wd);
                string cEq = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(wd.itemName) : "weapon_default";
                // Weapon skins are tracked per itemName, so equipped status depends only on the
                // skin id.
                bool isEquipped = cEq == iv.skinId;

                if (!wUnl)
                {
                    GUILayout.Label("<color=#FF8800>[ BASE WEAPON NOT OWNED ]</color>", _brightHeaderStyle);
                    GUILayout.Label("You have unlocked this skin, but must acquire the base weapon to equip it.", _dimLabelStyle);
                }
                else if (isEquipped)
                {
                    GUILayout.Label("<color=#5CD65C>[ CURRENTLY EQUIPPED ]</color>", _brightHeaderStyle);
                }
                else
                {
                    if (DrawLayoutBtn("EQUIP THIS SKIN", _militaryBtnPrimary, "btn_equip_inspected_wpn_skin", GUILayout.Height(50f)))
                    {
                        if (EconomyManager.Profile != null)
                        {
                            EconomyManager.Profile.SetEquippedWeaponSkinId(wd.itemName, iv.skinId);
                            EconomyManager.SaveProfile();
                        }
                        if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                    }
                }
            }
            else
            {
                GUILayout.Label("<color=#FF4444>[ SKIN IS LOCKED ]</color>", _brightHeaderStyle);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("< BACK", _militaryBtnSecondary, "btn_wpn_skins_back", GUILayout.Width(220f), GUILayout.Height(45f)))
            _nextModalState = ModalState.Weapons;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// While a join is pending the form is replaced by a countdown. A successful connect closes the
    /// modal through the connect callback, and a timeout brings the form back.
    /// </summary>
    private void DrawIPModal(float vw, float vH)
    {
        GUI.Box(new Rect(0, 0, vw, vH), "", _modalOverlayStyle);
        float mw = 520f; float mh = 290f;
        Rect mRect = new Rect((vw - mw) * 0.5f, (vH - mh) * 0.5f, mw, mh);
        DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(mRect.x + 20f, mRect.y + 20f, mRect.width - 40f, mRect.height - 40f));
        GUILayout.BeginVertical();
        GUILayout.Label("CONNECT TO TACTICAL SERVER", _labelStyle);
        GUILayout.Space(15f);
        if (_isAttemptingConnection)
        {
            GUILayout.Label("CONNECTING TO " + _ipAddress + "...", _dimLabelStyle);
            // Shows the seconds left, e.g. 10 − 3.4 gives 6.6s.
            GUILayout.Label(string.Format("TIMEOUT IN: {0:F1}s", CONNECTION_TIMEOUT - _connectionTimer), _dimLabelStyle);
        }
        else
        {
            GUILayout.Label("ENTER TARGET IP ADDRESS:", _dimLabelStyle);
            _ipAddress = GUILayout.TextField(_ipAddress, _militaryInput, GUILayout.Height(40f));
            GUILayout.Space(25f);
            GUILayout.BeginHorizontal();
            if (DrawLayoutBtn("< BACK", _militaryBtnSecondary, "btn_ip_back", GUILayout.Width(220f), GUILayout.Height(50f))) _nextModalState = ModalState.None;
            GUILayout.FlexibleSpace();
            // The modal stays open after ACCEPT. The pending flag set by ConnectSequence switches
            // this view to the countdown.
            if (DrawLayoutBtn("ACCEPT", _militaryBtnPrimary, "btn_ip_accept", GUILayout.Width(220f), GUILayout.Height(50f))) StartCoroutine(ConnectSequence());
            GUILayout.EndHorizontal();
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Two tabs of settings. Volumes, resolution, refresh rate, retro visuals and render scale stay
    /// in working fields until ACCEPT &amp; SAVE PROFILE, while window mode, vsync and sensitivity
    /// are written straight into the profile.
    /// </summary>
    private void DrawSettingsModal(float vw, float vh)
    {
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        float mw = vw - 80f; float mh = vh - 80f;
        Rect mRect = new Rect(40f, 40f, mw, mh);
        DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(mRect.x + 25f, mRect.y + 20f, mRect.width - 50f, mRect.height - 40f));
        GUILayout.Label("SYSTEM CONFIGURATION MATRIX", _titleStyle);
        GUILayout.Space(15f);

        GUILayout.BeginHorizontal();
        // Two tabs share the row width minus 110 units of margins and gaps.
        float tabW = (mw - 110f) / 2f;
        // Tabs use plain GUILayout.Button, so they play only the click sound and no hover sound.
        if (GUILayout.Button("1. AUDIO SPECS", (_settingsCategoryTab == 0 ? _tabActiveStyle : _tabInactiveStyle), GUILayout.Width(tabW), GUILayout.Height(45f))) { _settingsCategoryTab = 0; if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol); }
        GUILayout.Space(15f);
        if (GUILayout.Button("2. DISPLAY & GRAPHICS", (_settingsCategoryTab == 1 ? _tabActiveStyle : _tabInactiveStyle), GUILayout.Width(tabW), GUILayout.Height(45f))) { _settingsCategoryTab = 1; if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol); }
        GUILayout.EndHorizontal();
        GUILayout.Space(15f);

        _settingsScrollPos = GUILayout.BeginScrollView(_settingsScrollPos, GUILayout.Height(mh - 270f));
        if (_settingsCategoryTab == 0)
        {
            // Each block edits three working volumes through ref parameters.
            DrawSliderBlock("MOVEMENT (STEPS/VAULT)", ref _myMoveVol, "LOCAL", ref _teamMoveVol, "SQUAD", ref _enemyMoveVol, "ENEMY");
            DrawSliderBlock("COMBAT (HITS/DEATH)", ref _myHitVol, "LOCAL", ref _teamHitVol, "SQUAD", ref _enemyHitVol, "ENEMY");
            DrawSliderBlock("WEAPONS (FIRE/RELOAD)", ref _myWpnVol, "LOCAL", ref _teamWpnVol, "SQUAD", ref _enemyWpnVol, "ENEMY");

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label($"INTERFACE & MENU VOLUME: {Mathf.RoundToInt(_uiVol * 100f)}%", _settingsLabelStyle);
            _uiVol = GUILayout.HorizontalSlider(_uiVol, 0f, 1f);
            GUILayout.EndVertical();
            GUILayout.Space(12f);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label($"WORLD ENVIRONMENT (AMBIENT/EXPLOSIONS): {Mathf.RoundToInt(_worldEnvVol * 100f)}%", _settingsLabelStyle);
            _worldEnvVol = GUILayout.HorizontalSlider(_worldEnvVol, 0f, 1f);
            GUILayout.EndVertical();
            GUILayout.Space(12f);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label($"LOOT IMPACTS (PHYSICS/DROPS): {Mathf.RoundToInt(_lootImpactVol * 100f)}%", _settingsLabelStyle);
            _lootImpactVol = GUILayout.HorizontalSlider(_lootImpactVol, 0f, 1f);
            GUILayout.EndVertical();
        }
        else
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            float contentBlockW = Mathf.Min(1350f, mw - 60f);
            GUILayout.BeginVertical(GUILayout.Width(contentBlockW));

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> MONITOR DISPLAY MODE", _settingsLabelStyle);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // Window mode is stored as 0, 1 or 2 and turned into a FullScreenMode only on save.
            int activeMode = EconomyManager.Profile.windowMode;
            if (GUILayout.Button("FULLSCREEN", activeMode == 0 ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Height(38f))) { EconomyManager.Profile.windowMode = 0; }
            if (GUILayout.Button("BORDERLESS", activeMode == 1 ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Height(38f))) { EconomyManager.Profile.windowMode = 1; }
            if (GUILayout.Button("WINDOWED", activeMode == 2 ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Height(38f))) { EconomyManager.Profile.windowMode = 2; }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(14f);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> SCREEN RESOLUTION & REFRESH RATE", _settingsLabelStyle);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginHorizontal(GUILayout.Width(600f));
            GUILayout.Label("RESOLUTION:", _dimLabelStyle, GUILayout.Width(150f));
            // The arrows clamp at the list ends instead of wrapping.
            if (GUILayout.Button("<", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f))) { _selectedResIndex = Mathf.Max(0, _selectedResIndex - 1); }
            Vector2Int res = _commonResolutions[_selectedResIndex];
            GUILayout.Label($"{res.x} x {res.y}", _centeredHeaderStyle, GUILayout.Width(180f), GUILayout.Height(38f));
            if (GUILayout.Button(">", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f))) { _selectedResIndex = Mathf.Min(_commonResolutions.Length - 1, _selectedResIndex + 1); }
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal(GUILayout.Width(600f));
            GUILayout.Label("REFRESH RATE:", _dimLabelStyle, GUILayout.Width(150f));
            if (GUILayout.Button("<", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f))) { _selectedHzIndex = Mathf.Max(0, _selectedHzIndex - 1); }
            int selectedHz = _availableRefreshRates[_selectedHzIndex];
            GUILayout.Label(selectedHz > 0 ? $"{selectedHz} HZ" : "UNCAPPED", _centeredHeaderStyle, GUILayout.Width(180f), GUILayout.Height(38f));
            if (GUILayout.Button(">", _arrowBtnStyle, GUILayout.Width(38f), GUILayout.Height(38f))) { _selectedHzIndex = Mathf.Min(_availableRefreshRates.Length - 1, _selectedHzIndex + 1); }
            GUILayout.EndHorizontal();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(14f);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> RETRO TERMINAL CRT VISUALS", _settingsLabelStyle);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_enableRetroVisuals ? "RETRO CRT EFFECT: <color=#5CD65C>[ ENABLED ]</color>" : "RETRO CRT EFFECT: <color=#888888>[ DISABLED ]</color>", _militaryBtnSecondary, GUILayout.Width(340f), GUILayout.Height(38f))) 
                _enableRetroVisuals = !_enableRetroVisuals;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(14f);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> RENDERING SCALE & AMD FSR 1.0 UPSCALING", _settingsLabelStyle);
            GUILayout.Space(8f);
            
            // Quality Preset Buttons
            GUILayout.Label("QUALITY PRESETS:", _dimLabelStyle);
            GUILayout.BeginHorizontal();
            // Presets set scale and FSR together. A preset highlights when the current scale is
            // approximately equal to its value.
            if (GUILayout.Button("100% (MAX)", Mathf.Approximately(_renderScale, 1.0f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36f))) { _renderScale = 1.0f; _useFSR = false; }
            if (GUILayout.Button("QUALITY (77%)", Mathf.Approximately(_renderScale, 0.77f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36f))) { _renderScale = 0.77f; _useFSR = true; }
            if (GUILayout.Button("BALANCED (67%)", Mathf.Approximately(_renderScale, 0.67f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36f))) { _renderScale = 0.67f; _useFSR = true; }
            if (GUILayout.Button("PERFORMANCE (50%)", Mathf.Approximately(_renderScale, 0.50f) ? _tabActiveStyle : _compactBtnStyle, GUILayout.Height(36f))) { _renderScale = 0.50f; _useFSR = true; }
            GUILayout.EndHorizontal();
            
            GUILayout.Space(12f);

            GUILayout.Label($"CUSTOM RENDER SCALE: <color=#FFD700>{Mathf.RoundToInt(_renderScale * 100f)}%</color>", _dimLabelStyle);
            float prevScale = _renderScale;
            _renderScale = GUILayout.HorizontalSlider(_renderScale, 0.5f, 1.0f);
            // Dragging the slider turns FSR on below 0.99 and off above it, whereas pressing the
            // toggle afterwards overrides that.
            if (Mathf.Abs(_renderScale - prevScale) > 0.001f)
            {
                _useFSR = _renderScale < 0.99f;
            }

            GUILayout.Space(12f);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_useFSR ? "AMD FSR 1.0: <color=#5CD65C>[ ENABLED ]</color>" : "AMD FSR 1.0: <color=#888888>[ DISABLED ]</color>", _militaryBtnSecondary, GUILayout.Width(300f), GUILayout.Height(38f))) 
                _useFSR = !_useFSR;

            GUILayout.Space(20f);
            string fsrStatus = "";
            // The status line uses the selected resolution; at 1920×1080 and 0.67 it reports
            // upscaling from 1286×724.
            if (!_useFSR && _renderScale >= 0.99f) fsrStatus = "<color=#888888>Native 100% resolution render active.</color>";
            else if (_useFSR && _renderScale < 0.99f) fsrStatus = $"<color=#5CD65C>✓ FSR Active: UpScaling from {Mathf.RoundToInt(res.x * _renderScale)}x{Mathf.RoundToInt(res.y * _renderScale)} to {res.x}x{res.y}</color>";
            else fsrStatus = "<color=#FFD700>⚠️ FSR disabled at 100% scale.</color>";
            GUILayout.Label(fsrStatus, _dimLabelStyle, GUILayout.Height(38f));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.Space(14f);

            GUILayout.BeginVertical(_settingsBoxStyle);
            GUILayout.Label(">> PERFORMANCE & INPUT SENSITIVITY", _settingsLabelStyle);
            GUILayout.Space(8f);
            // Vsync toggles between 0 and 1 directly in the profile. It is pushed to
            // QualitySettings on save, or by SyncLocalVarsWithProfile.
            bool isVsync = EconomyManager.Profile.vsyncCount > 0;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(isVsync ? "VSYNC: ENABLED" : "VSYNC: DISABLED", isVsync ? _tabActiveStyle : _militaryBtnSecondary, GUILayout.Width(240f), GUILayout.Height(38f))) 
                EconomyManager.Profile.vsyncCount = isVsync ? 0 : 1;
            GUILayout.Space(40f);

            float prevSens = EconomyManager.Profile.mouseSens;
            GUILayout.Label($"SENSITIVITY: <color=#FFD700>{prevSens:F2}</color>", _dimLabelStyle, GUILayout.Width(160f));
            // Sensitivity is written to the profile on every change, within 0.1–5.
            EconomyManager.Profile.mouseSens = GUILayout.HorizontalSlider(prevSens, 0.1f, 5.0f);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.Space(15f);

        GUILayout.BeginHorizontal();
        // Cancel only closes the modal; SyncLocalVarsWithProfile reloads the working values when
        // SETTINGS is pressed again.
        if (DrawLayoutBtn("< CANCEL", _militaryBtnSecondary, "btn_sett_back", GUILayout.Width(200f), GUILayout.Height(48f)))
            _nextModalState = ModalState.None;
        GUILayout.FlexibleSpace();
        // Copies the working values into the profile, applies resolution, window mode, vsync,
        // render pipeline, frame cap and retro effect, then saves and closes.
        if (DrawLayoutBtn("ACCEPT & SAVE PROFILE", _militaryBtnPrimary, "btn_sett_save", GUILayout.Width(350f), GUILayout.Height(48f)))
        {
            EconomyManager.Profile.myMoveVol = _myMoveVol; EconomyManager.Profile.teamMoveVol = _teamMoveVol; EconomyManager.Profile.enemyMoveVol = _enemyMoveVol;
            EconomyManager.Profile.myHitVol = _myHitVol; EconomyManager.Profile.teamHitVol = _teamHitVol; EconomyManager.Profile.enemyHitVol = _enemyHitVol;
            EconomyManager.Profile.myWpnVol = _myWpnVol; EconomyManager.Profile.teamWpnVol = _teamWpnVol; EconomyManager.Profile.enemyWpnVol = _enemyWpnVol;
            EconomyManager.Profile.uiVol = _uiVol; EconomyManager.Profile.worldEnvVol = _worldEnvVol; EconomyManager.Profile.lootImpactVol = _lootImpactVol;

            Vector2Int appliedRes = _commonResolutions[_selectedResIndex];
            EconomyManager.Profile.resolutionWidth = appliedRes.x; EconomyManager.Profile.resolutionHeight = appliedRes.y;
            int appliedHz = _availableRefreshRates[_selectedHzIndex];
            EconomyManager.Profile.targetRefreshRate = appliedHz;
            EconomyManager.Profile.renderScale = _renderScale;
            EconomyManager.Profile.useFSR = _useFSR;

            // windowMode 1 maps to borderless FullScreenWindow and 2 to Windowed; 0 and any other
            // value fall back to ExclusiveFullScreen.
            FullScreenMode fsMode = FullScreenMode.ExclusiveFullScreen;
            if (EconomyManager.Profile.windowMode == 1) fsMode = FullScreenMode.FullScreenWindow;
            else if (EconomyManager.Profile.windowMode == 2) fsMode = FullScreenMode.Windowed;

            Screen.SetResolution(appliedRes.x, appliedRes.y, fsMode);
            QualitySettings.vSyncCount = EconomyManager.Profile.vsyncCount;
            ApplyGraphicsPipelineSettings(_renderScale, _useFSR, appliedHz);
            RetroTerminalVisuals.SetEffectEnabled(_enableRetroVisuals);

            EconomyManager.SaveProfile();
            _nextModalState = ModalState.None;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws one titled row of three 0–1 sliders with percentage labels, writing straight back
    /// through the ref parameters.
    /// </summary>
    private void DrawSliderBlock(string title, ref float v1, string l1, ref float v2, string l2, ref float v3, string l3)
    {
        GUILayout.BeginVertical(_settingsBoxStyle);
        GUILayout.Label(">> " + title, _settingsLabelStyle);
        GUILayout.BeginHorizontal();
        GUILayout.Label($"{l1}: {Mathf.RoundToInt(v1 * 100f)}%", _dimLabelStyle, GUILayout.Width(110f));
        v1 = GUILayout.HorizontalSlider(v1, 0f, 1f);
        GUILayout.Space(15f);
        GUILayout.Label($"{l2}: {Mathf.RoundToInt(v2 * 100f)}%", _dimLabelStyle, GUILayout.Width(110f));
        v2 = GUILayout.HorizontalSlider(v2, 0f, 1f);
        GUILayout.Space(15f);
        GUILayout.Label($"{l3}: {Mathf.RoundToInt(v3 * 100f)}%", _dimLabelStyle, GUILayout.Width(110f));
        v3 = GUILayout.HorizontalSlider(v3, 0f, 1f);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.Space(10f);
    }

    /// <summary>
    /// The rules themselves are drawn by LobbyMutatorsUI; both footer buttons only close this
    /// modal.
    /// </summary>
    private void DrawMutatorsModal(float vw, float vh)
    {
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        float mw = vw - 80f; float mh = vh - 80f;
        Rect mRect = new Rect(40f, 40f, mw, mh);
        DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(mRect.x + 25f, mRect.y + 20f, mRect.width - 50f, mRect.height - 40f));
        GUILayout.Label("GAME RULES & SESSION MUTATORS", _titleStyle);
        GUILayout.Space(15f);
        if (_mutatorsUI != null) _mutatorsUI.DrawMutatorsColumn(mw - 50f, _settingsBoxStyle, _labelStyle, _dimLabelStyle, _settingsLabelStyle, _dimLabelStyle);
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        if (DrawLayoutBtn("< BACK TO MENU", _militaryBtnSecondary, "btn_mutators_back", GUILayout.Width(220f), GUILayout.Height(48f))) _nextModalState = ModalState.None;
        GUILayout.FlexibleSpace();
        if (DrawLayoutBtn("ACCEPT & CLOSE", _militaryBtnPrimary, "btn_mutators_close", GUILayout.Width(280f), GUILayout.Height(48f))) _nextModalState = ModalState.None;
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Shows only when this peer runs as a client (the host included) and no overlay is up: the
    /// field menu, inventory, shop, mod screen, or the match-lost state.
    /// </summary>
    private void DrawInGameHUD()
    {
        if (_networkManager == null || !_networkManager.IsClient) return;
        bool hasModal = IsEscMenuOpen || TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || PlayerCombat.IsMatchLost.Value;
        if (!hasModal)
        {
            GUILayout.BeginArea(new Rect(30, 30, 500, 150)); GUILayout.Label($"UPLINK ACTIVE | ID: {_networkManager.LocalClientId}", _labelStyle); GUILayout.Label("OP: " + Callsign, _labelStyle); GUILayout.EndArea();
        }
    }

    private void DrawEscMenu(float vw, float vh)
    {
        // Opened by the inventory's MENU button. Only the host can send the squad back to the lobby.
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        float mw = 420f; float mh = 260f;
        Rect mRect = new Rect((vw - mw) * 0.5f, (vh - mh) * 0.5f, mw, mh);
        DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);
        GUILayout.BeginArea(new Rect(mRect.x + 20f, mRect.y + 20f, mRect.width - 40f, mRect.height - 40f));
        GUILayout.BeginVertical();
        GUILayout.Label("MIL-TEC OS // FIELD MENU", _labelStyle);
        GUILayout.Space(15f);
        // RESUME only clears the flag; OnGUI stops drawing the menu on the next event.
        if (DrawLayoutBtn("RESUME", _militaryBtnPrimary, "btn_esc_resume", GUILayout.Height(50f))) IsEscMenuOpen = false;
        GUILayout.Space(10f);
        // The && short-circuits, so non-server peers never lay out the button at all.
        if (_networkManager.IsServer && DrawLayoutBtn("RETURN TO LOBBY", _militaryBtnSecondary, "btn_esc_lobby", GUILayout.Height(50f)))
        {
            // The handler registered in SetupMessaging runs ReturnToLobbyLocal on every peer, the host included.
            FastBufferWriter writer = new FastBufferWriter(0, Unity.Collections.Allocator.Temp);
            _networkManager.CustomMessagingManager.SendNamedMessageToAll("ReturnLobby", writer, NetworkDelivery.ReliableSequenced);
        }
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Fills the rect with the fill colour, then draws four strips of borderWidth along its edges.
    /// Color.clear or a zero width skips the border, and GUI.color is restored afterwards.
    /// </summary>
    internal void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color lastColor = GUI.color;
        GUI.color = fillCol; GUI.DrawTexture(rect, Texture2D.whiteTexture);
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = lastColor;
    }

    /// <summary>
    /// Returns the cached texture for a colour when it still exists, otherwise creates and caches a
    /// solid one. The key ignores width and height; every call in this class asks for 2×2.
    /// </summary>
    internal Texture2D MakeTex(int width, int height, Color col)
    {
        Texture2D cached;
        if (_texCache.TryGetValue(col, out cached) && cached != null) return cached;
        Color[] pixels = new Color[width * height]; for (int i = 0; i < pixels.Length; i++) pixels[i] = col;
        Texture2D result = new Texture2D(width, height); result.SetPixels(pixels); result.Apply();
        _texCache[col] = result; return result;
    }
}
