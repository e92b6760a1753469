/*
 * Runs the owning player's inventory: a backpackCols × backpackRows grid held in backpackItems,
 * five equip slots plus a tactical binding, and five quick-slot references, all drawn with
 * immediate-mode GUI in a virtual space 1080 units tall. Placement checks go through CanFit, which
 * tests bounds, a cell block PlayerCombat reserves during a magazine swap, and overlap with the
 * other entries, while SpawnInGrid, TryAddExistingItem and AutoSortBackpack scan rows top to
 * bottom and columns left to right for the first free spot. Timed actions (inspect, load, unload,
 * insert, consume) are started by StartAction, advanced each frame in Update, finished by
 * CompleteAction and cleared by CancelAction. A world pickup goes from the Update raycast to
 * TryPickupServerRpc, which despawns the object and answers the sender through GrantItemClientRpc,
 * while drops and overflow go through SpawnDropServerRpc, with items matched by itemName in
 * allGameItems.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// Needs a NetworkObject and a TacticalShopUI on the same object; Update returns at once unless
/// this instance is the owner, so only the local player's copy reads input, moves the cursor or
/// runs timed actions, and on other copies the cached component fields stay null.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(TacticalShopUI))]
public class TacticalInventoryUI : NetworkBehaviour
{
    [Header("Настройки сетки")]
    [SerializeField] public int backpackCols = 10;
    [SerializeField] public int backpackRows = 5;
    /// <summary>
    /// Size of one cell in the 1080-tall virtual GUI space, not in screen pixels; the backpack dock
    /// is backpackCols × cellSize + 40 wide, 980 with the defaults.
    /// </summary>
    [SerializeField] public int cellSize = 94; 
    
    [Header("Дебаг")]
    public bool showDebug; 
    public List<ItemData> debugItems = new List<ItemData>();
    /// <summary>
    /// Fallback box template used when emptying rounds out of a magazine or internal weapon whose
    /// ItemData has no ammoBoxTemplate and no same-caliber box with free room exists.
    /// </summary>
    public ItemData defaultAmmoBoxData;
    
    [Header("База данных")]
    public List<ItemData> allGameItems = new List<ItemData>(); 

    [Header("Содержимое инвентаря")]
    public List<InventoryItem> backpackItems = new List<InventoryItem>();
    /// <summary>
    /// Entries are references to items that normally also sit in backpackItems; Update and
    /// DrawRightBackpackLayout rebind or clear entries whose item is gone.
    /// </summary>
    public InventoryItem[] quickHotbars = new InventoryItem[5]; // 5 независимых слоев быстрого доступа 4, 5, 6, 7, 8
    public InventoryItem equippedPrimary;
    public InventoryItem equippedSecondary;
    public InventoryItem equippedPistol;
    public InventoryItem equippedHelmet;
    public InventoryItem equippedVest;
    /// <summary>
    /// Unlike the other slots this is only a reference: TryEquipItem, UseHotbarSlot and the context
    /// menu set it without removing the item from backpackItems, and Update re-picks it from the
    /// backpack when it empties or leaves.
    /// </summary>
    public InventoryItem equippedTactical; // [G] ГРЕНАДА / ТАКТИЧНАЯ СЛОТ

    [Header("Авто-функции")]
    public bool autoLoadMags = false; 

    /// <summary>
    /// Status text shown in the status box until Time.time reaches _notifTimer; Notify sets both.
    /// </summary>
    private string _notification = "";
    /// <summary>
    /// Static, so it is shared by every instance in the process; Update and the MENU and SHOP
    /// buttons keep it exclusive with the shop, mod and escape-menu flags.
    /// </summary>
    public static bool IsLocalOpen; 
    /// <summary>
    /// Held item while dragging; StartDrag removes it from its container, and EndDrag or ReturnItem
    /// must put it somewhere or it leaves the inventory.
    /// </summary>
    private InventoryItem _draggedItem;
    private Vector2 _dragOffset;
    /// <summary>
    /// Grid position at drag start, restored by ReturnItem so a rejected drop lands back where it
    /// came from.
    /// </summary>
    private int _originalX, _originalY;
    private int _dragSource; // 0-Backpack, 1-Primary, 2-Secondary, 3-Helmet, 4-Vest, 5-Pistol, 6-Tactical
    
    /// <summary>
    /// Right-click menu state: _contextPos is the virtual-space click point and _contextTarget the
    /// item the buttons act on.
    /// </summary>
    private bool _showContext;
    private Vector2 _contextPos;
    private InventoryItem _contextTarget;
    private float _notifTimer;

    /// <summary>
    /// Only one timed action runs at a time; None means idle, and Update treats any other value as
    /// an action to advance.
    /// </summary>
    private enum ActionType { None, Inspect, UnloadWeapon, EmptyMag, LoadMag, InsertMag, UseMedkit }
    private ActionType _currentAction = ActionType.None;
    private InventoryItem _actionTargetItem;
    private InventoryItem _actionSourceItem;
    /// <summary>
    /// Start time and length set by StartAction; Update finishes the action with CompleteAction
    /// once Time.time passes _actionStartTime + _actionDuration.
    /// </summary>
    private float _actionStartTime;
    private float _actionDuration;
    /// <summary>
    /// Fraction 0..1 of the running action, recomputed each frame in Update and read by the status
    /// bar and GetMedicalProgress.
    /// </summary>
    private float _visualProgress; 
    /// <summary>
    /// Rounds planned for a LoadMag action, min(box rounds, free capacity), used only in the start
    /// notification; the transfer itself stops when either side runs out.
    /// </summary>
    private int _actionAmmoAmount;
    /// <summary>
    /// Per-metric carry-overs: each frame adds a fractional amount and only the whole part is
    /// applied and charged, so at 30 HP per second and 60 fps (0.5 per frame) one HP is healed
    /// every second frame instead of 0.5 being rounded to zero.
    /// </summary>
    private float _medkitHpAccumulator; 
    private float _hungerActionAccumulator;
    private float _waterActionAccumulator;
    private float _staminaActionAccumulator;
    /// <summary>
    /// Time banked toward the next single-round transfer in LoadMag and EmptyMag; reset to 0 when
    /// either action starts.
    /// </summary>
    private float _ammoActionAccumulator;
    /// <summary>
    /// Earliest time the load sound may play again; each played sound pushes it 0.22 s ahead so a
    /// fast round-by-round transfer does not play it for every round.
    /// </summary>
    private float _nextAmmoSoundTime;
    
    private PlayerCombat _combat;
    private Camera _cam;
    private PlayerSoundManager _soundManager;

    [Header("Настройки подбора")]
    public float interactDistance = 3f;
    /// <summary>
    /// Id of the button under the pointer, shared by every DrawBtn call, so the hover sound plays
    /// once on entry rather than on each repaint.
    /// </summary>
    private string _hoveredBtnId = "";
    private PickupItem _hoveredWorldItem;
    private LootContainer _hoveredContainer;
    private EnemyAI _hoveredCivilian;
    /// <summary>
    /// Raycast mask for pickups and containers; Update ORs in the layer named Enemy so civilians
    /// are hit as well.
    /// </summary>
    public LayerMask pickupLayer; 

    internal GUIStyle _slotHeaderStyle;
    private GUIStyle _slotSubStyle;
    internal GUIStyle _titleGoldStyle;
    internal GUIStyle _headerKhakiStyle;
    internal GUIStyle _textLightStyle;
    internal GUIStyle _textDimStyle;
    private GUIStyle _hpStatusStyle;
    internal GUIStyle _btnStyle;
    private GUIStyle _subtleBtnStyle;
    private GUIStyle _subtleActiveBtnStyle;
    private GUIStyle _contextBtnStyle;
    private GUIStyle _contextHeaderStyle;
    private GUIStyle _hbNumberStyle;
    private GUIStyle _hbTagStyle;
    private GUIStyle _tooltipTitleStyle;
    private GUIStyle _tooltipBodyStyle;
    private bool _stylesInit;
    /// <summary>
    /// Solid-colour textures made by MakeTex, keyed by colour only, so styles asking for the same
    /// colour share one texture.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// Only the owner resets the four static window flags, caches PlayerCombat, PlayerSoundManager
    /// and the child camera, and tries to grant the starter kit.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;
            NetworkMenu.IsEscMenuOpen = false;
            _combat = GetComponent<PlayerCombat>();
            _soundManager = GetComponent<PlayerSoundManager>();
            _cam = GetComponentInChildren<Camera>();
            
            InitializeStarterGear();
        }
    }

    /// <summary>
    /// Second chance at the kit; _starterGearGranted makes whichever call first finds a selected
    /// skin with starter items the only one that grants it, unless force is passed.
    /// </summary>
    private void Start()
    {
        if (IsOwner) InitializeStarterGear();
    }

    /// <summary>
    /// Picks the player's skin. The list comes from PlayerSkinManager here, or from the first
    /// NetworkMenu in the scene when that list is missing or empty. The index falls back from
    /// NetworkMenu.SelectedSkinIndex to the profile's selectedOperatorIndex, then to the manager's
    /// networked currentSkinIndex, then to 0. With 4 skins, SelectedSkinIndex -1 and profile index
    /// 2, skin 2 is returned. Returns null when no list is found.
    /// </summary>
    private SkinData GetSelectedSkinData()
    {
        SkinData[] skins = null;
        var skinMgr = GetComponent<PlayerSkinManager>();
        if (skinMgr != null && skinMgr.availableSkins != null && skinMgr.availableSkins.Length > 0)
        {
            skins = skinMgr.availableSkins;
        }
        else
        {
            // The scene search runs only when this object has no usable skin list.
            var menu = Object.FindFirstObjectByType<NetworkMenu>();
            if (menu != null && menu.availableSkins != null && menu.availableSkins.Length > 0)
            {
                skins = menu.availableSkins;
            }
        }

        if (skins != null && skins.Length > 0)
        {
            // Each fallback below applies only while the index is still out of range for the
            // chosen list.
            int targetIndex = NetworkMenu.SelectedSkinIndex;
            if (targetIndex < 0 || targetIndex >= skins.Length)
            {
                if (EconomyManager.Profile != null)
                    targetIndex = EconomyManager.Profile.selectedOperatorIndex;
            }
            if (targetIndex < 0 || targetIndex >= skins.Length)
            {
                if (skinMgr != null)
                    targetIndex = skinMgr.currentSkinIndex.Value;
            }
            if (targetIndex < 0 || targetIndex >= skins.Length) targetIndex = 0;

            // A null entry at the chosen index falls back to skins[0], which may itself be null.
            if (skins[targetIndex] != null)
            {
                return skins[targetIndex];
            }
            return skins[0];
        }
        return null;
    }

    private bool _starterGearGranted;

    /// <summary>
    /// Rebuilds the loadout from the selected skin's starterItems. Without force it grants once per
    /// instance; Update passes force on each transition into an active game. When no skin or no
    /// starter items are found it returns before touching anything, so the current inventory is
    /// kept; otherwise every slot, the backpack and all quick slots are wiped first.
    /// </summary>
    public void InitializeStarterGear(bool force = false)
    {
        if (_starterGearGranted && !force) return;

        SkinData activeSkin = GetSelectedSkinData();
        if (activeSkin == null || activeSkin.starterItems == null || activeSkin.starterItems.Length == 0) return;

        // Set only after a usable kit is found, so an early call that found no skin leaves a later
        // call free to grant it.
        _starterGearGranted = true;

        // Clear default main rucksack clutter before populating custom kit
        equippedPrimary = null;
        equippedSecondary = null;
        equippedPistol = null;
        equippedHelmet = null;
        equippedVest = null;
        equippedTactical = null;
        backpackItems.Clear();
        // Quick slots are cleared too, so no binding points at an item from the previous kit.
        for (int i = 0; i < 5; i++) quickHotbars[i] = null;

        List<InventoryItem> tempItems = new List<InventoryItem>();

        // 1. Create starter gear instances
        foreach (ItemData item in activeSkin.starterItems)
        {
            if (item == null) continue;

            // Items with maxCapacity 0 or below still get one charge, so a granted item never
            // starts at zero.
            int capacity = item.maxCapacity > 0 ? item.maxCapacity : 1;
            InventoryItem invItem = new InventoryItem(item, 0, 0, capacity);
            invItem.isInspected = true; // pre-inspected for operator baseline

            // pre-initialize internal mag in weapons
            if (invItem.attachedMagazine != null)
            {
                invItem.attachedMagazine.isInspected = true;
            }

            // Weapons fill slots in order: the first pistol goes to the pistol slot, any other
            // weapon, a second pistol included, to primary and then secondary, and a weapon
            // finding both taken goes to the backpack. Non-weapons go to helmet or vest by
            // equipSlot, by Armor type, or by a case-insensitive name containing helmet, vest or
            // armor, only while that slot is empty.
            bool equipped = false;
            WeaponData wd = item.type == ItemType.Weapon ? item as WeaponData : null;
            if (wd != null)
            {
                if (wd.category == WeaponCategory.Pistol && equippedPistol == null)
                {
                    equippedPistol = invItem;
                    equipped = true;
                }
                else if (equippedPrimary == null)
                {
                    equippedPrimary = invItem;
                    equipped = true;
                }
                else if (equippedSecondary == null)
                {
                    equippedSecondary = invItem;
                    equipped = true;
                }
            }
            else if ((item.equipSlot == EquipSlot.Helmet || item.itemName.ToLower().Contains("helmet")) && equippedHelmet == null)
            {
                equippedHelmet = invItem;
                equipped = true;
            }
            else if ((item.equipSlot == EquipSlot.Vest || item.type == ItemType.Armor || item.itemName.ToLower().Contains("vest") || item.itemName.ToLower().Contains("armor")) && equippedVest == null)
            {
                equippedVest = invItem;
                equipped = true;
            }

            if (!equipped)
            {
                tempItems.Add(invItem);
            }
        }

        // 2. Place remaining gear in backpack
        foreach (InventoryItem invItem in tempItems)
        {
            // TryAddExistingItem and the fallback loop below both use a top-to-bottom,
            // left-to-right first-fit scan with CanFit; an item that fits nowhere is added to no
            // slot or list.
            if (!TryAddExistingItem(invItem))
            {
                // Fallback search explicitly to guarantee tiny items (like Zip Ties) are allocated
                bool placed = false;
                for (int y = 0; y <= backpackRows - invItem.data.gridHeight; y++)
                {
                    for (int x = 0; x <= backpackCols - invItem.data.gridWidth; x++)
                    {
                        if (CanFit(invItem, x, y, backpackItems, backpackCols, backpackRows))
                        {
                            invItem.gridX = x;
                            invItem.gridY = y;
                            backpackItems.Add(invItem);
                            placed = true;
                            break;
                        }
                    }
                    if (placed) break;
                }
            }
        }

        // 3. Auto-bind backpack consumables and quick-slot gear to Quick Pouch [4, 5, 6, 7, 8]
        HashSet<string> assignedNames = new HashSet<string>();
        // Quick slots get the first five backpack items, in list order, that are medkits, food,
        // drink or tactical items, one slot per distinct itemName; a sixth qualifying name gets no
        // slot.
        int hotbarIndex = 0;
        foreach (InventoryItem item in backpackItems)
        {
            if (item == null || item.data == null) continue;
            if (assignedNames.Contains(item.data.itemName)) continue;

            // A MedkitData with positive healthPerSecond or staminaRestore counts as a medkit even
            // when its type field says otherwise.
            bool isMedkit = item.data.type == ItemType.Medkit || (item.data is MedkitData && (((MedkitData)item.data).healthPerSecond > 0 || ((MedkitData)item.data).staminaRestore > 0));
            bool isConsumable = item.data.type == ItemType.Food || item.data.type == ItemType.Drink;
            bool isTactical = item.data.type == ItemType.Explosive || item.data is ExplosiveData || item.data.equipSlot == EquipSlot.Tactical;

            // Auto bind Tactical gear (Grenades / Tactical Toys) to G key
            if (isTactical && equippedTactical == null)
            {
                // The first tactical item in backpack order becomes the G binding and stays in the
                // backpack.
                equippedTactical = item;
            }

            if ((isMedkit || isConsumable || isTactical) && hotbarIndex < 5)
            {
                quickHotbars[hotbarIndex] = item;
                assignedNames.Add(item.data.itemName);
                hotbarIndex++;
            }
        }

        // Deploy optimal firearm in hand
        if (_combat != null)
        {
            // Runs after all slots are filled so PlayerCombat chooses among the new weapons;
            // _combat is only set on the owner.
            _combat.AutoSelectFirstAvailableWeapon();
        }
    }

    /// <summary>
    /// Button wrapper that adds UI sounds. The hover sound plays when the pointer enters a button
    /// during a Repaint event, and _hoveredBtnId is cleared on leaving, so each id must be unique
    /// among the buttons this instance draws. A click plays the click sound and keeps the id, so no
    /// hover sound follows it.
    /// </summary>
    internal bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool hovering = r.Contains(Event.current.mousePosition);
        // Layout and input passes leave the hover state alone; only the Repaint pass updates it,
        // once per frame.
        if (Event.current.type == EventType.Repaint)
        {
            if (hovering && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!hovering && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }
        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null)
            {
                _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            }
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Repacks the grid. Any timed action is cancelled and a dragged item returned first, so
    /// nothing is held or referenced mid-transfer while the list is rebuilt. Items are sorted, then
    /// placed first-fit row by row; anything that no longer fits is retried with TryAddExistingItem
    /// and, failing that, kept in the list at its previous coordinates so no item is lost. Fewer
    /// than two items only shows a notice.
    /// </summary>
    public void AutoSortBackpack()
    {
        if (backpackItems == null || backpackItems.Count <= 1)
        {
            Notify("RUCK ALREADY ORGANIZED.");
            return;
        }

        if (_currentAction != ActionType.None) CancelAction();
        if (_draggedItem != null) ReturnItem();

        // Copied before clearing, because CanFit checks against backpackItems and must see only
        // the items already re-placed.
        List<InventoryItem> itemsToSort = new List<InventoryItem>(backpackItems);
        backpackItems.Clear();

        // Sort by category, then larger items first to compress optimally
        itemsToSort.Sort((a, b) =>
        {
            // Null items or data sort to the end; otherwise category priority ascending, then area
            // descending, then height descending, then caliber enum order, then ordinal name. A
            // 4×2 rifle (area 8) is placed before a 3×1 one (area 3) of the same category.
            if (a == null || a.data == null) return 1;
            if (b == null || b.data == null) return -1;

            int priorityA = GetCategoryPriority(a.data.type, a.data);
            int priorityB = GetCategoryPriority(b.data.type, b.data);
            if (priorityA != priorityB) return priorityA.CompareTo(priorityB);
            
            int areaA = a.data.gridWidth * a.data.gridHeight;
            int areaB = b.data.gridWidth * b.data.gridHeight;
            if (areaA != areaB) return areaB.CompareTo(areaA); // Larger items go first!

            if (a.data.gridHeight != b.data.gridHeight) return b.data.gridHeight.CompareTo(a.data.gridHeight);
            if (a.data.caliber != b.data.caliber) return a.data.caliber.CompareTo(b.data.caliber);
            return string.Compare(a.data.itemName, b.data.itemName, System.StringComparison.Ordinal);
        });

        List<InventoryItem> leftovers = new List<InventoryItem>();
        foreach (InventoryItem item in itemsToSort)
        {
            bool placed = false;
            for (int y = 0; y <= backpackRows - item.data.gridHeight; y++)
            {
                for (int x = 0; x <= backpackCols - item.data.gridWidth; x++)
                {
                    if (CanFit(item, x, y, backpackItems, backpackCols, backpackRows))
                    {
                        item.gridX = x;
                        item.gridY = y;
                        backpackItems.Add(item);
                        placed = true;
                        break;
                    }
                }
                if (placed) break;
            }
            // Collected rather than discarded, so the pass below decides where they go.
            if (!placed) leftovers.Add(item);
        }

        foreach (InventoryItem leftover in leftovers)
        {
            if (!TryAddExistingItem(leftover))
            {
                backpackItems.Add(leftover);
            }
        }

        Notify("RUCK ORGANIZED & COMPACTED [1]");
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// Sort rank for AutoSortBackpack; the tests run top to bottom and the first match wins, so a
    /// weapon with a Tactical equipSlot still ranks 1 and an Armor-typed explosive ranks 2.
    /// </summary>
    private static int GetCategoryPriority(ItemType type, ItemData data)
    {
        // 1=Weapon, 2=Armor, 3=Magazine, 4=AmmoBox, 5=Medkit, 6=FoodDrink, 7=Explosive, 8=Tactical/Other
        if (type == ItemType.Weapon) return 1;
        if (type == ItemType.Armor || data.equipSlot == EquipSlot.Helmet || data.equipSlot == EquipSlot.Vest) return 2;
        if (type == ItemType.Magazine) return 3;
        if (type == ItemType.AmmoBox) return 4;
        if (type == ItemType.Medkit) return 5;
        if (type == ItemType.Food || type == ItemType.Drink) return 6;
        if (type == ItemType.Explosive || data.equipSlot == EquipSlot.Tactical || data is ExplosiveData) return 7;
        return 8;
    }

    /// <summary>
    /// Flips the flag Update checks each frame while the inventory is open.
    /// </summary>
    public void ToggleAutoLoadMags()
    {
        autoLoadMags = !autoLoadMags;
        Notify(autoLoadMags ? "AUTO-MAG RELOAD: ENABLED [2]" : "AUTO-MAG RELOAD: DISABLED [2]");
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
    }

    /// <summary>
    /// Starts at most one LoadMag action and returns true if it did. Update calls it each frame
    /// while the inventory is open, idle and not dragging, so loads chain one after another until
    /// nothing qualifies. Priority: the active internal-magazine weapon if not full, then backpack
    /// magazines of the active weapon's caliber, then any partial magazine; each needs a
    /// same-caliber box with rounds.
    /// </summary>
    private bool TryAutoLoadNextMagazine()
    {
        if (backpackItems == null) return false;

        InventoryItem weaponEquip = _combat != null ? _combat.GetActiveWeapon() : null;
        if (weaponEquip != null)
        {
            // 1. If internal-magazine weapon, recharge it from an ammo box
            WeaponData wd = weaponEquip.data as WeaponData;
            // Step 1 needs the active item to be WeaponData with noMagazineRequired and below
            // maxCapacity.
            if (wd != null && wd.noMagazineRequired && weaponEquip.currentAmmo < wd.maxCapacity)
            {
                InventoryItem ammoSrc = FindAmmoBoxForCaliber(wd.caliber);
                if (ammoSrc != null)
                {
                    StartAction(ActionType.LoadMag, weaponEquip, ammoSrc);
                    return true;
                }
            }
        }

        // 2. Refill backpack magazines matching the active weapon's caliber
        if (weaponEquip != null)
        {
            WeaponData wd = weaponEquip.data as WeaponData;
            if (wd != null)
            {
                foreach (InventoryItem item in backpackItems)
                {
                    if (item != null && item.data != null && item.data.type == ItemType.Magazine && item.data.caliber == wd.caliber && item.currentAmmo < item.data.maxCapacity)
                    {
                        InventoryItem ammoSrc = FindAmmoBoxForCaliber(item.data.caliber);
                        if (ammoSrc != null)
                        {
                            StartAction(ActionType.LoadMag, item, ammoSrc);
                            return true;
                        }
                    }
                }
            }
        }

        // 3. Otherwise, load any loose partial magazine in the grid
        foreach (InventoryItem item in backpackItems)
        {
            if (item != null && item.data != null && item.data.type == ItemType.Magazine && item.currentAmmo < item.data.maxCapacity)
            {
                InventoryItem ammoSrc = FindAmmoBoxForCaliber(item.data.caliber);
                if (ammoSrc != null)
                {
                    StartAction(ActionType.LoadMag, item, ammoSrc);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// First ammo box in backpack order with the given caliber and at least one round; null if
    /// none.
    /// </summary>
    private InventoryItem FindAmmoBoxForCaliber(AmmoCaliber cal)
    {
        if (backpackItems == null) return null;
        return backpackItems.Find(b => b != null && b.data != null && b.data.type == ItemType.AmmoBox && b.data.caliber == cal && b.currentAmmo > 0);
    }

    /// <summary>
    /// Owner-only per-frame driver, in order: inventory hotkeys and auto-load, quick-slot and
    /// tactical rebinding, cursor and game-mode transitions, progress of the timed action, world
    /// raycast and F interaction, then the Tab toggle. When no game is active it returns after the
    /// cursor reset, so actions, raycasts and Tab are not processed.
    /// </summary>
    private void Update()
    {
        if (!IsOwner) return;

        if (IsLocalOpen)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
            {
                AutoSortBackpack();
            }
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
            {
                ToggleAutoLoadMags();
            }

            // Only when idle and not dragging, so an auto-started load never replaces a running
            // action or a held item.
            if (autoLoadMags && _currentAction == ActionType.None && _draggedItem == null)
            {
                TryAutoLoadNextMagazine();
            }
        }

        // Bindings are repaired only while the game is active and PlayerCombat was found.
        if (_combat != null && NetworkMenu.IsGameActive)
        {
            // Automatic Quick Pouch clean-up / rebinding system to guarantee qombat readiness
            for (int i = 0; i < 5; i++)
            {
                if (quickHotbars[i] != null && quickHotbars[i].data != null)
                {
                    // A slot whose item is spent or no longer in the backpack, and is not the item
                    // being dragged, is rebound to another backpack item with the same name and
                    // charges left, otherwise cleared. Slot 4 holding an empty bandage while a
                    // second bandage has 3 charges ends up pointing at the second.
                    if (quickHotbars[i] != _draggedItem && (quickHotbars[i].currentAmmo <= 0 || !backpackItems.Contains(quickHotbars[i])))
                    {
                        string savedName = quickHotbars[i].data.itemName;
                        InventoryItem replacement = backpackItems.Find(b => b != null && b.data != null && b.data.itemName == savedName && b.currentAmmo > 0);
                        if (replacement != null)
                        {
                            quickHotbars[i] = replacement;
                        }
                        else
                        {
                            quickHotbars[i] = null;
                        }
                    }
                }
            }

            // Auto-refresh tactical slot [G]
            if (equippedTactical == null || equippedTactical.data == null || equippedTactical.currentAmmo <= 0 || (equippedTactical != _draggedItem && !backpackItems.Contains(equippedTactical)))
            {
                // Only Explosive-typed or ExplosiveData items are chosen here, so an item bound
                // through its Tactical equipSlot alone is replaced once it is spent or leaves the
                // backpack, and the binding becomes null when no explosive with charges remains.
                equippedTactical = backpackItems.Find(b => b != null && b.data != null && b.currentAmmo > 0 && (b.data.type == ItemType.Explosive || b.data is ExplosiveData));
            }
        }

        // Being down or having lost the match counts as open UI, so the cursor is freed even with
        // no window shown.
        bool isSelfDown = _combat != null && _combat.currentHP.Value <= 0;
        bool isMatchLocked = PlayerCombat.IsMatchLost.Value;
        bool anyUIOpen = IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || isSelfDown || isMatchLocked;

        // Reset mouse cursor and UI state immediately if exiting Game mode (Main/Lobby)
        if (!NetworkMenu.IsGameActive)
        {
            // Edge detection with _wasGameActive: leaving the game unlocks the cursor once;
            // entering it locks the cursor, closes every window and re-grants the starter kit with
            // force.
            if (_wasGameActive)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                _wasGameActive = false;
            }
            return;
        }
        else if (!_wasGameActive)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;
            NetworkMenu.IsEscMenuOpen = false;
            _wasGameActive = true;
            InitializeStarterGear(true); // Re-equip starter kit on Play Again / new match!
        }

        // The cursor is changed only on a mismatch, not rewritten every frame.
        if (Cursor.visible != anyUIOpen)
        {
            Cursor.visible = anyUIOpen;
            Cursor.lockState = anyUIOpen ? CursorLockMode.None : CursorLockMode.Locked;
        }

        if (_currentAction != ActionType.None)
        {
            // Max(0.001) keeps the division finite when a duration is zero.
            _visualProgress = Mathf.Clamp01((Time.time - _actionStartTime) / Mathf.Max(0.001f, _actionDuration));

            // Apply continuous survival recovery if Medkit/Food/Drink
            if (_currentAction == ActionType.UseMedkit && _actionTargetItem != null && _actionTargetItem.data != null)
            {
                // Each metric below follows one pattern: rate × deltaTime, capped by the missing
                // amount and by the item's remaining charges, added to its accumulator, with only
                // the whole part applied and subtracted from currentAmmo. All metrics draw on the
                // same charges, so an item restoring hunger and water spends charges for both.
                // With healthPerSecond 25 and a 0.02 s frame, 0.5 is banked per frame and one HP
                // is healed and charged every second frame.
                MedkitData med = _actionTargetItem.data as MedkitData;
                if (med != null)
                {
                    bool anyRestored = false;
                    PlayerController pc = GetComponent<PlayerController>();
                    float maxHP = _combat.maxHP;

                    // 1. Health Recovery
                    if (med.healthPerSecond > 0 && _actionTargetItem.currentAmmo > 0 && _combat.currentHP.Value < maxHP)
                    {
                        float requested = med.healthPerSecond * Time.deltaTime;
                        float missing = maxHP - _combat.currentHP.Value;
                        requested = Mathf.Min(requested, missing);
                        requested = Mathf.Min(requested, _actionTargetItem.currentAmmo);
                        if (requested > 0f)
                        {
                            _medkitHpAccumulator += requested;
                            int deduction = Mathf.FloorToInt(_medkitHpAccumulator);
                            if (deduction > 0)
                            {
                                _medkitHpAccumulator -= deduction;
                                // Healing is requested through a server RPC with the max HP passed
                                // along; only the charge deduction happens locally.
                                _combat.HealServerRpc(deduction, maxHP);
                                _actionTargetItem.currentAmmo -= deduction;
                                _actionTargetItem.isInspected = true;
                                anyRestored = true;
                            }
                        }
                    }

                    // 2. Hunger Recovery
                    if (med.hungerPerSecond > 0 && _actionTargetItem.currentAmmo > 0 && _combat.currentHunger.Value < 100f)
                    {
                        float requested = med.hungerPerSecond * Time.deltaTime;
                        float missing = 100f - _combat.currentHunger.Value;
                        requested = Mathf.Min(requested, missing);
                        requested = Mathf.Min(requested, _actionTargetItem.currentAmmo);
                        if (requested > 0f)
                        {
                            _hungerActionAccumulator += requested;
                            int deduction = Mathf.FloorToInt(_hungerActionAccumulator);
                            if (deduction > 0)
                            {
                                _hungerActionAccumulator -= deduction;
                                // The hunger amount goes in the second argument; the first and
                                // third stay 0.
                                _combat.ConsumeSurvivalMetricsServerRpc(0f, deduction, 0f);
                                _actionTargetItem.currentAmmo -= deduction;
                                _actionTargetItem.isInspected = true;
                                anyRestored = true;
                            }
                        }
                    }

                    // 3. Water Recovery
                    if (med.waterPerSecond > 0 && _actionTargetItem.currentAmmo > 0 && _combat.currentWater.Value < 100f)
                    {
                        float requested = med.waterPerSecond * Time.deltaTime;
                        float missing = 100f - _combat.currentWater.Value;
                        requested = Mathf.Min(requested, missing);
                        requested = Mathf.Min(requested, _actionTargetItem.currentAmmo);
                        if (requested > 0f)
                        {
                            _waterActionAccumulator += requested;
                            int deduction = Mathf.FloorToInt(_waterActionAccumulator);
                            if (deduction > 0)
                            {
                                _waterActionAccumulator -= deduction;
                                // The water amount goes in the third argument.
                                _combat.ConsumeSurvivalMetricsServerRpc(0f, 0f, deduction);
                                _actionTargetItem.currentAmmo -= deduction;
                                _actionTargetItem.isInspected = true;
                                anyRestored = true;
                            }
                        }
                    }

                    // 4. Stamina Recovery
                    if (med.staminaRestore > 0 && _actionTargetItem.currentAmmo > 0 && pc != null && pc.currentStamina < pc.maxStamina)
                    {
                        float requested = med.staminaRestore * Time.deltaTime;
                        float missing = pc.maxStamina - pc.currentStamina;
                        requested = Mathf.Min(requested, missing);
                        requested = Mathf.Min(requested, _actionTargetItem.currentAmmo);
                        if (requested > 0f)
                        {
                            _staminaActionAccumulator += requested;
                            int deduction = Mathf.FloorToInt(_staminaActionAccumulator);
                            if (deduction > 0)
                            {
                                _staminaActionAccumulator -= deduction;
                                // Stamina is applied locally on PlayerController and clamped to
                                // maxStamina, not sent through an RPC.
                                pc.currentStamina = Mathf.Clamp(pc.currentStamina + deduction, 0, pc.maxStamina);
                                _actionTargetItem.currentAmmo -= deduction;
                                _actionTargetItem.isInspected = true;
                                anyRestored = true;
                            }
                        }
                    }

                    // Safety: Force consumption if allowAtFullMetrics is set to true for calorie filling (e.g. MRE/Protein Bar)
                    if (med.allowUseAtFullMetrics && !anyRestored && _actionTargetItem.currentAmmo > 0)
                    {
                        // Items allowed at full metrics still drain when nothing was restored this
                        // frame: charges fall at the highest of the four rates, or 20 per second
                        // if all are zero, without restoring anything. The amount is banked in the
                        // HP accumulator, which CompleteAction later turns into a heal.
                        float urgentRate = Mathf.Max(med.healthPerSecond, Mathf.Max(med.hungerPerSecond, Mathf.Max(med.waterPerSecond, med.staminaRestore)));
                        if (urgentRate <= 0f) urgentRate = 20f;
                        float forced = urgentRate * Time.deltaTime;
                        forced = Mathf.Min(forced, _actionTargetItem.currentAmmo);
                        if (forced > 0f)
                        {
                            _medkitHpAccumulator += forced; // route to HP bucket arbitrary
                            int deduction = Mathf.FloorToInt(_medkitHpAccumulator);
                            if (deduction > 0)
                            {
                                _medkitHpAccumulator -= deduction;
                                _actionTargetItem.currentAmmo -= deduction;
                                _actionTargetItem.isInspected = true;
                            }
                        }
                    }

                    // Stop check
                    bool healComplete = med.healthPerSecond <= 0 || _combat.currentHP.Value >= maxHP;
                    bool hungerComplete = med.hungerPerSecond <= 0 || _combat.currentHunger.Value >= 100f;
                    bool waterComplete = med.waterPerSecond <= 0 || _combat.currentWater.Value >= 100f;
                    bool staminaComplete = pc == null || med.staminaRestore <= 0 || pc.currentStamina >= pc.maxStamina;
                    bool allMetricsComplete = healComplete && hungerComplete && waterComplete && staminaComplete;

                    if (_actionTargetItem.currentAmmo <= 0)
                    {
                        CompleteAction();
                    }
                    else if (!med.allowUseAtFullMetrics && allMetricsComplete)
                    {
                        Notify("SURVIVAL METRICS FULLY SATISFIED.");
                        CompleteAction();
                    }
                }
            }
            // Ammo transfer actions
            else if (_currentAction == ActionType.LoadMag && _actionTargetItem != null && _actionSourceItem != null)
            {
                // LoadMag moves one round each time the banked time passes roundDuration, so at
                // most one round per frame, and the remainder carries over. With 0.05 s rounds and
                // 0.033 s frames the first round moves on the second frame and 0.0167 s carries.
                _ammoActionAccumulator += Time.deltaTime;
                
                float roundDuration = 0.05f;
                WeaponData targetWeapon = _actionTargetItem.data as WeaponData;
                if (targetWeapon != null && targetWeapon.noMagazineRequired)
                {
                    roundDuration = targetWeapon.insertRoundDuration;
                }

                if (_ammoActionAccumulator >= roundDuration)
                {
                    _ammoActionAccumulator -= roundDuration;
                    // A source with no rounds or a full target ends the action through
                    // CancelAction, which leaves transferred rounds where they are.
                    if (_actionSourceItem.currentAmmo > 0 && _actionTargetItem.currentAmmo < _actionTargetItem.data.maxCapacity)
                    {
                        _actionSourceItem.currentAmmo--;
                        _actionTargetItem.currentAmmo++;
                        _actionTargetItem.isInspected = true;
                        _actionSourceItem.isInspected = true;
                        
                        if (Time.time >= _nextAmmoSoundTime)
                        {
                            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                            _nextAmmoSoundTime = Time.time + 0.22f;
                        }

                        // An emptied box is removed from the backpack and the action ends.
                        if (_actionSourceItem.currentAmmo <= 0)
                        {
                            backpackItems.Remove(_actionSourceItem);
                            CancelAction();
                        }
                    }
                    else
                    {
                        CancelAction();
                    }
                }
            }
            else if (_currentAction == ActionType.EmptyMag && _actionTargetItem != null)
            {
                // EmptyMag uses the same 0.05 s tick, moving a round into the first same-caliber
                // box with free room, or into a new one-round box from ammoBoxTemplate or
                // defaultAmmoBoxData when none has room.
                _ammoActionAccumulator += Time.deltaTime;
                float roundDuration = 0.05f;
                if (_ammoActionAccumulator >= roundDuration)
                {
                    _ammoActionAccumulator -= roundDuration;
                    if (_actionTargetItem.currentAmmo > 0)
                    {
                        ItemData ammoTemplateData = _actionTargetItem.data.ammoBoxTemplate;
                        bool reboxed = false;

                        // 1. Try to find existing AmmoBox with matching caliber and open slots
                        foreach (InventoryItem rb in backpackItems)
                        {
                            if (rb != null && rb.data != null && rb.data.type == ItemType.AmmoBox && rb.data.caliber == _actionTargetItem.data.caliber && (rb.data.maxCapacity - rb.currentAmmo) > 0)
                            {
                                rb.currentAmmo++;
                                rb.isInspected = true;
                                reboxed = true;
                                break;
                            }
                        }

                        // 2. If no existing partial box, spawn a new one in an empty backpack slot
                        if (!reboxed)
                        {
                            if (ammoTemplateData == null) ammoTemplateData = defaultAmmoBoxData;
                            
                            if (ammoTemplateData != null)
                            {
                                if (SpawnInGrid(ammoTemplateData, backpackItems, backpackCols, backpackRows, 1)) 
                                {
                                    // SpawnInGrid appends, so the new box is the last entry.
                                    backpackItems[backpackItems.Count - 1].isInspected = true;
                                    reboxed = true;
                                }
                                else
                                {
                                    Notify("NO SPACE FOR NEW AMMO BOXES!");
                                    CancelAction();
                                }
                            }
                            else
                            {
                                Notify("ERROR: NO AMMO BOX TEMPLATE!");
                                CancelAction();
                            }
                        }

                        // The source loses a round only after it was placed somewhere; a failed
                        // placement cancels instead.
                        if (reboxed)
                        {
                            _actionTargetItem.currentAmmo--;
                            _actionTargetItem.isInspected = true;
                            
                            if (Time.time >= _nextAmmoSoundTime)
                            {
                                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
                                _nextAmmoSoundTime = Time.time + 0.22f;
                            }
                        }
                    }
                    else
                    {
                        CancelAction();
                    }
                }
            }

            // Every action also ends here when its duration runs out; Inspect, UnloadWeapon and
            // InsertMag do their actual work only in CompleteAction.
            if (Time.time >= _actionStartTime + _actionDuration)
            {
                CompleteAction();
            }
        }

        if (!anyUIOpen && _cam != null)
        {
            // Camera-forward ray limited to interactDistance; nothing is tested while any UI is
            // open, and the hover fields are cleared then.
            Ray ray = new Ray(_cam.transform.position, _cam.transform.forward);
            int combinedMask = pickupLayer | (1 << LayerMask.NameToLayer("Enemy"));
            if (Physics.Raycast(ray, out RaycastHit hit, interactDistance, combinedMask))
            {
                // The pickup must be on the hit collider itself, while containers and enemies are
                // found on its parents; an enemy counts as a civilian only while its networked
                // archetype is Civilian and it is not dead.
                _hoveredWorldItem = hit.collider.GetComponent<PickupItem>();
                _hoveredContainer = hit.collider.GetComponentInParent<LootContainer>();
                EnemyAI civ = hit.collider.GetComponentInParent<EnemyAI>();
                if (civ != null && civ.archetype.Value == EnemyArchetype.Civilian && civ.currentAction.Value != EnemyAI.ActionState.Dead)
                {
                    _hoveredCivilian = civ;
                }
                else
                {
                    _hoveredCivilian = null;
                }
            }
            else { _hoveredWorldItem = null; _hoveredContainer = null; _hoveredCivilian = null; }

            if (Input.GetKeyDown(KeyCode.F))
            {
                // F priority: civilian rescue, then world pickup, then a searchable container.
                if (_hoveredCivilian != null)
                {
                    // Needs an item named exactly Zip Ties with charges; one charge is spent per
                    // rescue, the item is removed and unbound from quick slots at zero, and
                    // without one nothing happens.
                    InventoryItem ties = backpackItems.Find(item => item != null && item.data != null && item.data.itemName == "Zip Ties" && item.currentAmmo > 0);
                    if (ties != null)
                    {
                        ties.currentAmmo--;
                        if (ties.currentAmmo <= 0)
                        {
                            backpackItems.Remove(ties);
                            for (int i = 0; i < 5; i++)
                            {
                                if (quickHotbars[i] == ties) quickHotbars[i] = null;
                            }
                        }
                        _hoveredCivilian.RescueCivilianServerRpc();
                    }
                }
                else if (_hoveredWorldItem != null)
                {
                    // Pre-check if we have local capacity to carry the item
                    if (HasSpaceFor(_hoveredWorldItem.itemData))
                    {
                        // Space is checked locally first; the server despawns the object on
                        // request, and GrantItemClientRpc checks space again and drops the item if
                        // the grid has filled meanwhile.
                        TryPickupServerRpc(_hoveredWorldItem.GetComponent<NetworkObject>().NetworkObjectId);
                    }
                    else
                    {
                        Notify("NO SPACE IN BACKPACK!");
                    }
                }
                else if (_hoveredContainer != null && _hoveredContainer.isSearchable.Value)
                {
                    // Searching is left to the container's server RPC.
                    _hoveredContainer.SearchServerRpc();
                }
            }
        }
        else { _hoveredWorldItem = null; _hoveredContainer = null; _hoveredCivilian = null; }

        // Tab first closes whichever of the shop, mod or escape windows is open, leaving the
        // inventory closed; only with none open does it toggle the inventory. Closing returns a
        // dragged item and cancels the action so nothing is left held. Ignored while the player is
        // down.
        if (Input.GetKeyDown(KeyCode.Tab) && !isSelfDown)
        {
            if (TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen)
            {
                TacticalShopUI.IsLocalOpen = false;
                TacticalModUI.IsLocalOpen = false;
                NetworkMenu.IsEscMenuOpen = false;
                IsLocalOpen = false;
            }
            else
            {
                IsLocalOpen = !IsLocalOpen;
            }
            if (!IsLocalOpen) 
            { 
                if (_draggedItem != null) ReturnItem(); 
                if (_currentAction != ActionType.None) CancelAction(); 
            }
            _showContext = false;
        }
    }

    /// <summary>
    /// Server side of a pickup: the item name and networked state are read before Despawn, since
    /// the object is gone afterwards, and GrantItemClientRpc is sent only to the requesting client.
    /// Unknown ids or objects without PickupItem are ignored.
    /// </summary>
    [Rpc(SendTo.Server)]
    private void TryPickupServerRpc(ulong objectId, RpcParams rpcParams = default)
    {
        if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject obj))
        {
            PickupItem pick = obj.GetComponent<PickupItem>();
            if (pick != null)
            {
                string itemName = pick.itemData.itemName;
                int ammo = pick.ammo.Value;
                bool inspected = pick.inspected.Value;
                int magAmmo = pick.attachedMagAmmo.Value;
                string attData = pick.serializedAttachments.Value.ToString();
                string skinId = pick.skinId.Value.ToString();
                bool giveXP = pick.grantsXP.Value;
                
                obj.Despawn();
                var clientParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { rpcParams.Receive.SenderClientId } } };
                GrantItemClientRpc(itemName, ammo, inspected, magAmmo, attData, skinId, giveXP, clientParams);
            }
        }
    }

    /// <summary>
    /// Runs on the client that requested the pickup. The item is looked up by name in the local
    /// allGameItems; a name not found there adds nothing. Explosive, Tactical and Other items sent
    /// with 0 or fewer charges start full, or at 1. With no room in the grid the item is sent back
    /// to the server as a drop.
    /// </summary>
    [ClientRpc]
    private void GrantItemClientRpc(string itemName, int ammo, bool inspected, int magAmmo, string attData, string skinId, bool giveXP, ClientRpcParams clientRpcParams = default)
    {
        ItemData targetData = null;
        foreach (ItemData d in allGameItems)
        {
            if (d != null && d.itemName == itemName)
            {
                targetData = d;
                break;
            }
        }

        if (targetData != null)
        {
            int loadedAmmo = ammo;
            if (targetData.type == ItemType.Explosive || targetData.equipSlot == EquipSlot.Tactical || targetData is ExplosiveData || targetData.type == ItemType.Other)
            {
                if (loadedAmmo <= 0) loadedAmmo = targetData.maxCapacity > 0 ? targetData.maxCapacity : 1;
            }

            // On success the new item is the last list entry, since SpawnInGrid appends.
            if (SpawnInGrid(targetData, backpackItems, backpackCols, backpackRows, loadedAmmo, skinId))
            {
                InventoryItem newItem = backpackItems[backpackItems.Count - 1];
                newItem.isInspected = inspected;
                
                // Item Acquisition Rewards!
                if (giveXP && EconomyManager.Instance != null)
                    EconomyManager.Instance.AddXPLocal(25);

                if (targetData.type == ItemType.Weapon)
                {
                    // Magazine code shared with the drop paths: -2 means the weapon had no
                    // magazine, so the one the constructor may have attached is removed; -1 keeps
                    // it as built; any other value is the attached magazine's round count, marked
                    // uninspected.
                    if (magAmmo == -2)
                    {
                        newItem.attachedMagazine = null;
                    }
                    else if (magAmmo != -1 && newItem.attachedMagazine != null)
                    {
                        newItem.attachedMagazine.currentAmmo = magAmmo;
                        newItem.attachedMagazine.isInspected = false; // Fresh drop unknown
                    }
                    
                    // Attachments arrive as comma-separated index:name pairs, the format the drop
                    // paths build; a string 0:Scope,2:Grip fills attachments[0] and attachments[2]
                    // with new items found by name. Pairs without exactly one colon are skipped,
                    // and names missing from allGameItems add nothing.
                    if (!string.IsNullOrEmpty(attData))
                    {
                        string[] parts = attData.Split(',');
                        foreach (string p in parts)
                        {
                            string[] segments = p.Split(':');
                            if (segments.Length == 2)
                            {
                                int bindIndex = int.Parse(segments[0]);
                                string attName = segments[1];
                                foreach (ItemData attItem in allGameItems)
                                {
                                    if (attItem.itemName == attName)
                                    {
                                        newItem.attachments[bindIndex] = new InventoryItem(attItem, -1, -1, 0);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                Notify("PICKED UP: " + itemName);
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
            }
            else { Notify("NO SPACE IN BACKPACK! DROPPED."); SpawnDropServerRpc(itemName, ammo, inspected, magAmmo, attData, skinId); }
        }
    }

    // Helper to check if player has room
    private bool HasSpaceFor(ItemData d)
    {
        // Same first-fit scan as SpawnInGrid with a throwaway item of the same size, so the
        // reserved magazine-swap cells count as taken; true at the first free spot.
        if (d == null) return false;
        for (int y = 0; y <= backpackRows - d.gridHeight; y++)
        {
            for (int x = 0; x <= backpackCols - d.gridWidth; x++)
            {
                if (CanFit(new InventoryItem(d, 0, 0, 0), x, y, backpackItems, backpackCols, backpackRows))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Styles are created lazily from OnGUI because GUI.skin is only available during GUI calls;
    /// _stylesInit makes this run once per instance.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;
        
        Color gold = new Color(1f, 0.78f, 0.2f, 1f);
        Color khaki = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color textLight = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color dimText = new Color(0.7f, 0.8f, 0.7f, 1f);
        Color borderOlive = new Color(0.24f, 0.38f, 0.24f, 0.95f); // Olive outline

        _slotHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = gold }, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow };
        _slotSubStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = khaki }, alignment = TextAnchor.LowerRight, clipping = TextClipping.Overflow };
        _titleGoldStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = gold }, clipping = TextClipping.Overflow };
        _headerKhakiStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = khaki }, clipping = TextClipping.Overflow };
        _textLightStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = textLight }, clipping = TextClipping.Overflow };
        _textDimStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = dimText }, clipping = TextClipping.Overflow };
        _hpStatusStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = gold }, clipping = TextClipping.Overflow };

        // Button frames use MakeBorderTex with a 2-pixel RectOffset border, so the one-pixel
        // outline stays crisp while the centre stretches.
        _btnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(8, 8, borderOlive, new Color(0.12f, 0.18f, 0.12f, 0.95f)), textColor = khaki },
            hover = { background = MakeBorderTex(8, 8, gold, new Color(0.22f, 0.32f, 0.22f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, gold), textColor = Color.black },
            border = new RectOffset(2, 2, 2, 2),
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _subtleBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(8, 8, new Color(0.24f, 0.38f, 0.24f, 0.75f), new Color(0.04f, 0.07f, 0.04f, 0.9f)), textColor = new Color(0.7f, 0.8f, 0.7f, 0.95f) },
            hover = { background = MakeBorderTex(8, 8, gold, new Color(0.14f, 0.22f, 0.14f, 0.95f)), textColor = khaki },
            active = { background = MakeTex(2, 2, gold), textColor = Color.black },
            border = new RectOffset(2, 2, 2, 2),
            padding = new RectOffset(4, 4, 2, 2),
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            clipping = TextClipping.Overflow
        };

        _subtleActiveBtnStyle = new GUIStyle(_subtleBtnStyle)
        {
            normal = { background = MakeBorderTex(8, 8, new Color(0.2f, 0.88f, 0.35f, 0.85f), new Color(0.06f, 0.18f, 0.08f, 0.95f)), textColor = new Color(0.35f, 0.92f, 0.45f, 1f) },
            hover = { background = MakeBorderTex(8, 8, Color.white, new Color(0.1f, 0.25f, 0.12f, 1f)), textColor = Color.white }
        };

        _contextBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.08f, 0.12f, 0.08f, 0.98f)), textColor = textLight },
            hover = { background = MakeTex(2, 2, gold), textColor = Color.black },
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(10, 10, 4, 4)
        };

        _contextHeaderStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.16f, 0.98f)), textColor = gold },
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _hbNumberStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = gold }, alignment = TextAnchor.UpperLeft };
        _hbTagStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = dimText }, alignment = TextAnchor.MiddleCenter };
        
        _tooltipTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = gold } };
        _tooltipBodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, normal = { textColor = textLight }, richText = true };

        _stylesInit = true;
    }

    /// <summary>
    /// Cached by colour alone: a hit returns the stored texture whatever w and h are; every call in
    /// this file asks for 2×2.
    /// </summary>
    internal Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out Texture2D cached) && cached != null) return cached;
        Color[] p = new Color[w * h]; for (int i = 0; i < p.Length; i++) { p[i] = c; }
        Texture2D t = new Texture2D(w, h); t.filterMode = FilterMode.Point; t.SetPixels(p); t.Apply(); 
        _texCache[c] = t; return t;
    }

    /// <summary>
    /// Builds a new, uncached texture each call, at least 4×4, with a one-pixel outline in border
    /// and the rest in fill.
    /// </summary>
    internal Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        w = Mathf.Max(4, w); h = Mathf.Max(4, h);
        Color[] p = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                bool edge = x == 0 || x == w - 1 || y == 0 || y == h - 1;
                p[y * w + x] = edge ? border : fill;
            }
        }
        Texture2D t = new Texture2D(w, h);
        t.filterMode = FilterMode.Point;
        t.SetPixels(p);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Draws a filled rectangle and an optional outline by tinting Unity's white texture through
    /// GUI.color; the four strips lie inside rect, so borderWidth eats into the fill. A Color.clear
    /// border or zero width draws the fill alone, and GUI.color is restored afterwards.
    /// </summary>
    internal void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color originalCol = GUI.color;
        // Draw solid fill
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        
        // Draw thin crisp scalable outline
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = originalCol;
    }

    /// <summary>
    /// Every GUI coordinate in this class lives in a virtual space 1080 units tall; OnGUI scales it
    /// to the real screen height.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;

    /// <summary>
    /// Edge-detection flag for game start and end, checked in Update.
    /// </summary>
    private bool _wasGameActive;

    /// <summary>
    /// Draws world prompts while no window is open, then, for the spawned owner with the inventory
    /// open, the two docks, hover detection, drag handling, context menu and tooltip. The matrix
    /// scales by Screen.height / 1080 and the virtual width is Screen.width divided by that factor;
    /// at 2560×1440 the scale is 1.333 and vW is 1920.
    /// </summary>
    private void OnGUI()
    {
        InitStyles();
        GUI.color = Color.white;
        GUI.contentColor = Color.white;

        float scaleFactor = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scaleFactor, scaleFactor, 1f));

        float vW = Screen.width / scaleFactor;
        float vH = REFERENCE_HEIGHT;

        // 1. Draw Physical Pickup and World Interaction Prompts (if inventory is closed)
        if (!IsLocalOpen && !TacticalShopUI.IsLocalOpen && !TacticalModUI.IsLocalOpen && !NetworkMenu.IsEscMenuOpen)
        {
            // A new style per call, so changing its colour leaves _textLightStyle untouched.
            GUIStyle promptStyle = new GUIStyle(_textLightStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
            if (_hoveredWorldItem != null && _hoveredWorldItem.itemData != null)
            {
                // Space is rechecked every GUI event, so the prompt turns red as soon as the grid
                // fills.
                bool hasSpace = HasSpaceFor(_hoveredWorldItem.itemData);
                string pickupMsg = hasSpace ? "[ F ] TAKE: " + _hoveredWorldItem.itemData.itemName.ToUpper() : "[ NO SPACE ] " + _hoveredWorldItem.itemData.itemName.ToUpper();
                promptStyle.normal.textColor = hasSpace ? new Color(1f, 0.78f, 0.2f, 1f) : new Color(0.95f, 0.25f, 0.25f, 1f);
                GUI.Label(new Rect((vW - 400f) / 2f, vH / 2f + 40f, 400f, 30f), pickupMsg, promptStyle);
            }
            else if (_hoveredContainer != null && _hoveredContainer.isSearchable.Value)
            {
                promptStyle.normal.textColor = new Color(1f, 0.78f, 0.2f, 1f);
                GUI.Label(new Rect((vW - 400f) / 2f, vH / 2f + 40f, 400f, 30f), "[ F ] SEARCH " + _hoveredContainer.containerName.ToUpper(), promptStyle);
            }
            else if (_hoveredCivilian != null)
            {
                // The rescue prompt appears only when a Zip Ties item with charges exists,
                // matching the F handler.
                InventoryItem ties = backpackItems.Find(item => item != null && item.data != null && item.data.itemName == "Zip Ties" && item.currentAmmo > 0);
                if (ties != null)
                {
                    promptStyle.normal.textColor = new Color(0.2f, 0.95f, 0.3f, 1f);
                    GUI.Label(new Rect((vW - 400f) / 2f, vH / 2f + 40f, 400f, 30f), "[ F ] RESCUE CIVILIAN", promptStyle);
                }
            }
        }

        // The prompts above draw on any instance, but the hover fields are only filled by the
        // owner's Update.
        if (!IsSpawned || !IsOwner || !IsLocalOpen) return;

        // 2. Operator Dossier Window - LEFT OPERATIVE DOCK
        float dockX = 35f;
        float dockY = 35f;
        float dockW = 460f;
        float dockH = vH - 70f; // 1010px height

        DrawLeftOperativeLayout(dockX, dockY, dockW, dockH);

        // 3. Right Combat Backpack Dock
        float backpackW = (backpackCols * cellSize) + 40f; // 10 columns * 94 = 940 + 40 = 980px width
        float rightX = vW - backpackW - 35f; // 35px screen margin on right
        float rightY = 35f;
        float rightW = backpackW;
        float rightH = vH - 70f;

        // Returns the rectangles it drew so hit testing here uses the same geometry; EndDrag
        // rebuilds the quick-slot rectangles from matching constants instead.
        DrawRightBackpackLayout(rightX, rightY, rightW, rightH, out float backY, out Rect[] hotbarRects, out Rect pRect, out Rect sRect, out Rect pistolRect, out Rect hRect, out Rect vRect, out Rect tacRect);

        Event evt = Event.current; 
        Vector2 m = evt.mousePosition;
        InventoryItem hoveredItem = null;

        float gX = rightX + 20f;
        // Hover checks run backpack, equip slots, quick slots, and each later hit overrides an
        // earlier one.
        hoveredItem = CheckHover(backpackItems, gX, backY, hoveredItem, m);
        if (equippedPrimary != null && equippedPrimary.data != null && pRect.Contains(m)) hoveredItem = equippedPrimary;
        if (equippedSecondary != null && equippedSecondary.data != null && sRect.Contains(m)) hoveredItem = equippedSecondary;
        if (equippedPistol != null && equippedPistol.data != null && pistolRect.Contains(m)) hoveredItem = equippedPistol;
        if (equippedHelmet != null && equippedHelmet.data != null && hRect.Contains(m)) hoveredItem = equippedHelmet;
        if (equippedVest != null && equippedVest.data != null && vRect.Contains(m)) hoveredItem = equippedVest;
        if (equippedTactical != null && equippedTactical.data != null && tacRect.Contains(m)) hoveredItem = equippedTactical;
        
        // Hover over quick hotbars
        for (int i = 0; i < 5; i++)
        {
            if (hotbarRects[i].Contains(m) && quickHotbars[i] != null) hoveredItem = quickHotbars[i];
        }

        // Pick-ups and menus open on MouseDown, and only while no context menu is open.
        if (evt.type == EventType.MouseDown && !_showContext && hoveredItem != null)
        {
            bool inHotbar = false;
            for (int i = 0; i < 5; i++)
            {
                if (hotbarRects[i].Contains(m) && quickHotbars[i] != null) inHotbar = true;
            }

            // A left click on an occupied quick slot is not turned into a drag, because
            // DrawRightBackpackLayout uses that click to unbind the slot; right clicks there still
            // open the context menu for the bound item.
            if (!inHotbar || evt.button != 0)
            {
                if (evt.button == 0)
                {
                    // A double click equips or unequips through TryEquipItem; a single press picks
                    // the item up.
                    if (evt.clickCount == 2)
                    {
                        TryEquipItem(hoveredItem);
                        evt.Use();
                    }
                    else
                    {
                        StartDrag(hoveredItem); evt.Use(); 
                    }
                }
                else if (evt.button == 1) 
                { 
                    _showContext = true; _contextPos = m; _contextTarget = hoveredItem; evt.Use(); 
                }
            }
        }

        if (_draggedItem != null && _draggedItem.data != null)
        {
            // The held item is drawn at the pointer minus the fixed 20,20 offset at its full grid
            // size; the drop is resolved on left mouse-up.
            Rect dragRect = new Rect(m.x - _dragOffset.x, m.y - _dragOffset.y, _draggedItem.data.gridWidth * cellSize, _draggedItem.data.gridHeight * cellSize);
            DrawItem(_draggedItem, dragRect);
            if (evt.type == EventType.MouseUp && evt.button == 0) 
            { 
                EndDrag(m, dragRect, gX, backY, pRect, sRect, hRect, vRect, pistolRect, tacRect, hoveredItem); 
                evt.Use(); 
            }
        }

        if (_showContext && _contextTarget != null) 
        {
            DrawContextMenu(vW, vH);
        }

        // The tooltip is hidden while dragging or while the menu is open.
        if (hoveredItem != null && _draggedItem == null && !_showContext && hoveredItem.data != null)
        {
            DrawItemTooltip(hoveredItem, m, vW, vH);
        }
    }

    /// <summary>
    /// Left dock: callsign, operator name and HP text, plus a portrait panel whose tinted fill
    /// rises from the bottom in proportion to HP. Above 50 % the tint is green, above 25 % yellow,
    /// otherwise red. The portrait is the active variant's body sprite, else skinSprite, else
    /// portraitSprite.
    /// </summary>
    private void DrawLeftOperativeLayout(float dockX, float dockY, float dockW, float dockH)
    {
        // Main left outer container
        DrawBorderedBox(new Rect(dockX, dockY, dockW, dockH), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.88f), 2f);

        string opName = "OPERATIVE";
        Sprite targetSprite = null;
        SkinData activeSkin = GetSelectedSkinData();
        if (activeSkin != null)
        {
            var activeVariant = activeSkin.GetActiveVariant();
            targetSprite = (activeVariant != null && activeVariant.bodySprite != null) ? activeVariant.bodySprite : (activeSkin.skinSprite != null ? activeSkin.skinSprite : activeSkin.portraitSprite);
            opName = activeSkin.GetBaseOperatorName().ToUpper();
        }

        float currentHP = _combat != null ? _combat.currentHP.Value : 0f;
        // Without PlayerCombat, HP reads 0 of 100.
        float maxHP = _combat != null ? _combat.maxHP : 100f;
        float hpPercent = Mathf.Clamp01(currentHP / maxHP);

        // Header callsign and operator name
        GUI.Label(new Rect(dockX + 20f, dockY + 16f, dockW - 40f, 28f), "CALLSIGN: <color=#FFD700>" + NetworkMenu.Callsign.ToUpper() + "</color>", _titleGoldStyle);
        GUI.Label(new Rect(dockX + 20f, dockY + 46f, dockW - 40f, 20f), "OPERATIVE: <color=#EBD18C>" + opName + "</color>", _headerKhakiStyle);
        
        // Live HP status
        string hpHex = hpPercent > 0.5f ? "#5CD65C" : (hpPercent > 0.25f ? "#FFD700" : "#FF4444");
        GUI.Label(new Rect(dockX + 20f, dockY + 70f, dockW - 40f, 20f), string.Format("HEALTH INTEGRITY: <color={0}>{1:F0} / {2:F0} HP</color>", hpHex, currentHP, maxHP), _hpStatusStyle);

        // Tactical Separator Line
        DrawBorderedBox(new Rect(dockX + 20f, dockY + 96f, dockW - 40f, 2f), new Color(0.24f, 0.38f, 0.24f, 0.6f), Color.clear, 1f);

        // Portrait Holder configuration
        float bottomAreaY = dockY + 108f;
        float bottomAreaH = dockH - 128f;
        Rect portraitArea = new Rect(dockX + 20f, bottomAreaY, dockW - 40f, bottomAreaH);
        
        // Tactical Holographic Area
        DrawBorderedBox(portraitArea, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.03f, 0.05f, 0.03f, 0.75f), 1f);

        Color hpPanelFill = hpPercent > 0.5f ? new Color(0.12f, 0.45f, 0.18f, 0.35f) : (hpPercent > 0.25f ? new Color(0.55f, 0.45f, 0.1f, 0.4f) : new Color(0.6f, 0.12f, 0.12f, 0.45f));
        Color hpBorderCol = hpPercent > 0.5f ? new Color(0.2f, 0.88f, 0.35f, 0.85f) : (hpPercent > 0.25f ? new Color(1f, 0.78f, 0.2f, 0.85f) : new Color(0.95f, 0.25f, 0.25f, 0.9f));
        
        // With the 1080 layout the panel is 882 tall, so 60 % HP gives a fill of (882 − 4) × 0.6 ≈
        // 527 units rising from 2 above its bottom.
        float fillHeight = (portraitArea.height - 4f) * hpPercent;
        Rect fillRect = new Rect(portraitArea.x + 2f, portraitArea.y + portraitArea.height - 2f - fillHeight, portraitArea.width - 4f, fillHeight);
        
        DrawBorderedBox(fillRect, Color.clear, hpPanelFill, 1f);
        // The bright edge line is drawn only strictly between 1 % and 99 %.
        if (hpPercent > 0.01f && hpPercent < 0.99f)
        {
            Rect hpBorderRect = new Rect(portraitArea.x + 2f, fillRect.y, portraitArea.width - 4f, 2f);
            DrawBorderedBox(hpBorderRect, Color.clear, hpBorderCol, 1f);
        }

        if (targetSprite != null && targetSprite.texture != null)
        {
            Texture2D tex = targetSprite.texture;
            Rect r = targetSprite.textureRect;
            // Fits the sprite inside the panel minus 12 units each side: full height first, then
            // shrunk to the width if too wide. Texture coordinates are normalised from
            // textureRect, so a sprite packed in an atlas shows only its own region.
            float aspectRatio = r.width / r.height;

            float availableH = portraitArea.height - 24f;
            float availableW = portraitArea.width - 24f;

            float targetH = availableH;
            float targetW = targetH * aspectRatio;

            if (targetW > availableW)
            {
                targetW = availableW;
                targetH = targetW / aspectRatio;
            }

            Rect drawRect = new Rect(portraitArea.x + (portraitArea.width - targetW) * 0.5f, portraitArea.y + (portraitArea.height - targetH) * 0.5f, targetW, targetH);
            Rect texCoords = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
            GUI.DrawTextureWithTexCoords(drawRect, tex, texCoords, true);
        }
    }

    /// <summary>
    /// Right dock drawn top to bottom: header buttons, five quick slots, the grid with any reserved
    /// reload cells, two weapon slots, four gear slots, the status box and the sort and auto-load
    /// buttons. Slot rectangles go out through out parameters for OnGUI's hit tests, so positions
    /// here and in EndDrag must match.
    /// </summary>
    private void DrawRightBackpackLayout(float dockX, float dockY, float dockW, float dockH, out float backY, out Rect[] hotbarRects, out Rect pRect, out Rect sRect, out Rect pistolRect, out Rect hRect, out Rect vRect, out Rect tacRect)
    {
        // Main right outer container
        DrawBorderedBox(new Rect(dockX, dockY, dockW, dockH), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.92f), 2f);
        
        // Top utility row (MENU, SHOP & CLOSE buttons)
        GUILayout.BeginArea(new Rect(dockX + 20f, dockY + 14f, dockW - 40f, 36f));
        GUILayout.BeginHorizontal();
        GUILayout.Label("TACTICAL STORAGE & RIG", _titleGoldStyle, GUILayout.Width(360f));
        GUILayout.FlexibleSpace();
        // MENU and SHOP hand over by closing the inventory and raising the other window's static
        // flag.
        if (DrawBtn(GUILayoutUtility.GetRect(100f, 34f), "MENU", _btnStyle, "btn_inv_menu")) 
        {
            IsLocalOpen = false;
            NetworkMenu.IsEscMenuOpen = true;
        }
        GUILayout.Space(8f);
        if (DrawBtn(GUILayoutUtility.GetRect(100f, 34f), "SHOP", _btnStyle, "btn_inv_shop")) 
        {
            IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = true;
        }
        GUILayout.Space(8f);
        if (DrawBtn(GUILayoutUtility.GetRect(100f, 34f), "CLOSE", _btnStyle, "btn_inv_close")) IsLocalOpen = false;
        GUILayout.EndHorizontal(); GUILayout.EndArea();

        // Quick Hotbar Row below menu buttons at dockY + 54
        float hotbarBaseY = dockY + 54f;
        GUI.Label(new Rect(dockX + 20f, hotbarBaseY, 340f, 18f), "// QUICK CHEST RIG [ 4 - 8 ]", _slotHeaderStyle);
        hotbarRects = new Rect[5];
        float hotbarGap = 16f;
        float hotbarSlotW = 84f; 
        float firstHotbarX = dockX + 20f;
        for (int i = 0; i < 5; i++)
        {
            // Slot i starts 100 units (84 + 16) right of the previous one.
            Rect slotRect = new Rect(firstHotbarX + (i * (hotbarSlotW + hotbarGap)), hotbarBaseY + 22f, hotbarSlotW, hotbarSlotW);
            hotbarRects[i] = slotRect;
            
            bool occupied = quickHotbars[i] != null && quickHotbars[i].data != null;
            Color border = occupied ? new Color(1f, 0.78f, 0.2f, 0.95f) : new Color(0.2f, 0.3f, 0.2f, 0.6f);
            Color bg = occupied ? new Color(0.08f, 0.14f, 0.08f, 0.9f) : new Color(0.04f, 0.06f, 0.04f, 0.65f);
            DrawBorderedBox(slotRect, border, bg, 1.2f);
            
            // Index i is labelled as key i+4.
            GUI.Label(new Rect(slotRect.x + 6f, slotRect.y + 4f, 30f, 18f), string.Format("[{0}]", i + 4), _hbNumberStyle);
            if (occupied)
            {
                // A binding to an item found in neither the backpack, a weapon slot, the tactical
                // slot nor the drag is cleared while drawing.
                if (!backpackItems.Contains(quickHotbars[i]) && 
                    quickHotbars[i] != equippedPrimary && 
                    quickHotbars[i] != equippedSecondary && 
                    quickHotbars[i] != equippedPistol && 
                    quickHotbars[i] != equippedTactical && 
                    quickHotbars[i] != _draggedItem)
                {
                    quickHotbars[i] = null;
                }
                else
                {
                    Rect itemR = new Rect(slotRect.x + 4f, slotRect.y + 4f, slotRect.width - 8f, slotRect.height - 8f); 
                    DrawItem(quickHotbars[i], itemR, true);
                    
                    // Clicking the hotbar slot itself unbinds it from quick slots (but NEVER while dragging!)
                    if (slotRect.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseDown && Event.current.button == 0 && _draggedItem == null)
                    {
                        // A left click on an occupied slot unbinds it, only while nothing is
                        // dragged, and Use() keeps OnGUI from treating the same press as a
                        // pick-up.
                        quickHotbars[i] = null;
                        Notify("QUICK SLOT UNBOUND.");
                        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                        Event.current.Use();
                    }
                }
            }
            else
            {
                GUI.Label(slotRect, "EMPTY", _hbTagStyle);
            }
        }

        // Main Backpack Grid Row feature starting below the hotbars at backY = dockY + 54 + 84 + 36 = dockY + 174
        backY = hotbarBaseY + hotbarSlotW + 36f; 
        // backY sits 174 below the dock top (54 + 84 + 36).
        GUI.Label(new Rect(dockX + 20f, backY - 18f, 400f, 18f), string.Format("// MAIN RUCK COMPARTMENT [ {0}x{1} CELLS ]", backpackCols, backpackRows), _slotHeaderStyle);
        float gX = dockX + 20f;
        for (int x = 0; x < backpackCols; x++)
        {
            for (int y = 0; y < backpackRows; y++) 
            { 
                Rect gridSlot = new Rect(gX + (x * cellSize), backY + (y * cellSize), cellSize, cellSize);
                DrawBorderedBox(gridSlot, new Color(0.18f, 0.28f, 0.18f, 0.55f), new Color(0.03f, 0.05f, 0.03f, 0.75f), 1f);
                
                // While PlayerCombat reloads, the cells covered by its temporary magazine at
                // MagSwapX, MagSwapY are tinted and labelled; CanFit refuses them too.
                if (_combat != null && _combat.isReloading && _combat.TempMag != null && _combat.TempMag.data != null)
                {
                    int tx = _combat.MagSwapX;
                    int ty = _combat.MagSwapY;
                    int tw = _combat.TempMag.data.gridWidth;
                    int th = _combat.TempMag.data.gridHeight;
                    
                    if (x >= tx && x < tx + tw && y >= ty && y < ty + th)
                    {
                        DrawBorderedBox(gridSlot, new Color(1f, 0.65f, 0.15f, 0.9f), new Color(0.25f, 0.12f, 0.04f, 0.65f), 1f);
                        if (x == tx && y == ty)
                        {
                            GUI.Label(new Rect(gridSlot.x, gridSlot.y + 4f, tw * cellSize, th * cellSize), "RESERVED", _slotHeaderStyle);
                        }
                    }
                }
            }
        }

        // Operator Loadout Frame placed tightly between Backpack Grid and Notification/Sorting container
        float loadoutBaseY = backY + (backpackRows * cellSize) + 22f;
        // The loadout starts 22 below the grid; with 5 rows of 94 that is backY + 492.
        GUI.Label(new Rect(dockX + 20f, loadoutBaseY - 18f, 400f, 18f), "// OPERATIVE LOADOUT & RIG", _slotHeaderStyle);

        float availableWidth = backpackCols * cellSize;

        // TOP ROW: 2 Primary weapons slots taking 50% each (940 / 2 = 470)
        float weaponSlotW = (availableWidth - 16f) * 0.5f; 
        // With the default 940-wide grid each weapon slot is (940 − 16) × 0.5 = 462 wide.
        float weaponSlotH = 120f;

        pRect = new Rect(dockX + 20f, loadoutBaseY, weaponSlotW, weaponSlotH);
        DrawLoadoutSlotRegular(pRect, "PRIMARY WEAPON 1", equippedPrimary, "SLOT 1");

        sRect = new Rect(dockX + 20f + weaponSlotW + 16f, loadoutBaseY, weaponSlotW, weaponSlotH);
        DrawLoadoutSlotRegular(sRect, "SECONDARY WEAPON 2", equippedSecondary, "SLOT 2");

        // BOTTOM ROW: 4 Gear slots taking 25% each (940 / 4 = 235)
        float gearSlotY = loadoutBaseY + weaponSlotH + 12f;
        float gearGap = 14f;
        // Four gear slots with three 14-unit gaps: (940 − 42) × 0.25 = 224.5 each by default.
        float gearSlotW = (availableWidth - (gearGap * 3f)) * 0.25f; 
        float gearSlotH = 128f;

        pistolRect = new Rect(dockX + 20f, gearSlotY, gearSlotW, gearSlotH);
        DrawLoadoutSlotRegular(pistolRect, "PISTOL 3", equippedPistol, "SIDEARM");

        hRect = new Rect(dockX + 20f + (gearSlotW + gearGap) * 1f, gearSlotY, gearSlotW, gearSlotH);
        DrawLoadoutSlotRegular(hRect, "HELMET", equippedHelmet, "HEAD");

        vRect = new Rect(dockX + 20f + (gearSlotW + gearGap) * 2f, gearSlotY, gearSlotW, gearSlotH);
        DrawLoadoutSlotRegular(vRect, "VEST", equippedVest, "CHEST");

        tacRect = new Rect(dockX + 20f + (gearSlotW + gearGap) * 3f, gearSlotY, gearSlotW, gearSlotH);
        DrawLoadoutSlotRegular(tacRect, "TACTICAL", equippedTactical, "[ G ]");

        // BELOW EQUIPPED: Notification Status Box & Auto-Pack small buttons on the right
        float notifY = gearSlotY + gearSlotH + 10f;
        float gridPixelWidth = backpackCols * cellSize;
        Rect notifBox = new Rect(dockX + 20f, notifY, gridPixelWidth, 32f);
        DrawBorderedBox(notifBox, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.05f, 0.07f, 0.05f, 0.85f), 1f);
        
        // Priority: a notification under 3 s old, then the running action with its progress bar,
        // then the idle hint.
        if (Time.time < _notifTimer) 
        {
            GUI.Label(new Rect(notifBox.x + 14f, notifBox.y + 6f, notifBox.width - 28f, 22f), ">> " + _notification.ToUpper(), _headerKhakiStyle);
        }
        else if (_currentAction != ActionType.None)
        {
            string actText = $"ACTION: {_currentAction.ToString().ToUpper()}";
            GUI.Label(new Rect(notifBox.x + 14f, notifBox.y + 6f, 220f, 22f), actText, _textLightStyle);
            Rect progBarBg = new Rect(notifBox.x + 240f, notifBox.y + 8f, notifBox.width - 256f, 16f);
            DrawBorderedBox(progBarBg, new Color(0.12f, 0.18f, 0.12f, 0.5f), new Color(0.05f, 0.07f, 0.05f, 0.85f), 1f);
            if (_visualProgress > 0.001f)
            {
                Rect progBarFg = new Rect(progBarBg.x + 2f, progBarBg.y + 2f, (progBarBg.width - 4f) * Mathf.Clamp01(_visualProgress), progBarBg.height - 4f);
                DrawBorderedBox(progBarFg, Color.clear, new Color(1f, 0.78f, 0.2f, 0.95f), 1f);
            }
        }
        else
        {
            GUI.Label(new Rect(notifBox.x + 14f, notifBox.y + 6f, notifBox.width - 28f, 22f), "RUCK READY // DOUBLE-CLICK: EQUIP // RMB: ACTIONS", _textDimStyle);
        }

        // SMALL BUTTONS directly below right edge of the notification box, small and pretty
        float actionAreaY = notifBox.y + notifBox.height + 6f;
        float sortBtnW = 100f;
        float autoBtnW = 160f;
        float actionBtnH = 26f;

        // Both buttons are right-aligned under the status box with an 8-unit gap.
        Rect sortBtnRect = new Rect(notifBox.x + notifBox.width - sortBtnW - autoBtnW - 8f, actionAreaY, sortBtnW, actionBtnH);
        if (DrawBtn(sortBtnRect, "[1] SORT", _subtleBtnStyle, "btn_inv_sort_below"))
        {
            AutoSortBackpack();
        }

        Rect autoBtnRect = new Rect(notifBox.x + notifBox.width - autoBtnW, actionAreaY, autoBtnW, actionBtnH);
        string autoLbl = autoLoadMags ? "[2] AUTO-LOAD [ON]" : "[2] AUTO-LOAD [OFF]";
        GUIStyle autoStyle = autoLoadMags ? _subtleActiveBtnStyle : _subtleBtnStyle;
        if (DrawBtn(autoBtnRect, autoLbl, autoStyle, "btn_inv_autoload_below"))
        {
            ToggleAutoLoadMags();
        }
    }

    /// <summary>
    /// Title and tag share one rectangle, left- and right-aligned by their styles; the dragged item
    /// is not drawn in its slot.
    /// </summary>
    private void DrawLoadoutSlotRegular(Rect slotRect, string title, InventoryItem item, string tag)
    {
        // Sleek bordered slot frame
        DrawBorderedBox(slotRect, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.05f, 0.07f, 0.05f, 0.75f), 1.2f);

        // Header strictly reserved at top
        GUI.Label(new Rect(slotRect.x + 8f, slotRect.y + 6f, slotRect.width - 16f, 18f), title, _slotHeaderStyle);
        GUI.Label(new Rect(slotRect.x + 8f, slotRect.y + 6f, slotRect.width - 16f, 18f), tag, _slotSubStyle);

        if (item != null && item.data != null && item != _draggedItem)
        {
            Rect itemR = new Rect(slotRect.x + 8f, slotRect.y + 26f, slotRect.width - 16f, slotRect.height - 34f);
            DrawItem(item, itemR);
        }
    }

    /// <summary>
    /// Draws one item frame: green when it is the tactical binding, gold otherwise; weapons use
    /// their skin variant's icon when one exists, the name is shown when there is no icon, and the
    /// first quick slot bound to the item adds its key number.
    /// </summary>
    private void DrawItem(InventoryItem item, Rect r, bool isHotbar = false)
    {
        if (item == null || item.data == null) return;

        bool isTacticalSlot = equippedTactical == item;
        Color borderCol = isTacticalSlot ? new Color(0.25f, 0.95f, 0.35f, 0.95f) : new Color(1f, 0.78f, 0.2f, 0.95f); 
        Color fillCol = isTacticalSlot ? new Color(0.08f, 0.22f, 0.1f, 0.92f) : new Color(0.1f, 0.15f, 0.1f, 0.92f);
        DrawBorderedBox(r, borderCol, fillCol, 1.2f);
        
        Texture2D displayIcon = item.data.icon;
        if (item.data is WeaponData wd)
        {
            var variant = wd.GetVariantById(item.skinId);
            if (variant != null && variant.icon != null)
            {
                displayIcon = variant.icon;
            }
        }

        if (displayIcon != null) 
        {
            GUI.DrawTexture(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), displayIcon, ScaleMode.ScaleToFit);
        }
        else GUI.Label(new Rect(r.x + 4, r.y + 4, r.width, 20), item.data.itemName, _textLightStyle);

        // Draw Hotbar Numbers safely in left side
        for (int h = 0; h < 5; h++)
        {
            if (quickHotbars[h] == item)
            {
                GUI.Label(new Rect(r.x + 6f, r.y + 4f, 35f, 18f), string.Format("[{0}]", h + 4), _hbNumberStyle);
                break;
            }
        }

        DrawItemStatusLabels(item, r, isHotbar); 
    }

    /// <summary>
    /// Weapon corner tag: INT for internal-magazine weapons, else RDY with a magazine and EMP
    /// without. Counts show currentAmmo, or ? until inspected; in a quick slot the count is the
    /// total charges of all same-name backpack items. An item taking part in the timed action shows
    /// a progress badge instead of its count.
    /// </summary>
    private void DrawItemStatusLabels(InventoryItem item, Rect r, bool isHotbar = false)
    {
        string topStatus = "";
        string bottomStatus = "";

        // A weapon counts as the target when its attached magazine is, so inspecting a weapon's
        // magazine badges the weapon.
        bool isActionTarget = _actionTargetItem != null && (item == _actionTargetItem || (item.data.type == ItemType.Weapon && item.attachedMagazine == _actionTargetItem));
        bool isActionSource = _actionSourceItem != null && item == _actionSourceItem;

        if (item.data.type == ItemType.Weapon)
        {
            WeaponData wd = item.data as WeaponData;
            if (wd != null && wd.noMagazineRequired)
            {
                topStatus = "INT"; // Internal action-based magazine
                if (!isActionTarget) bottomStatus = (item.isInspected) ? string.Format("{0}", item.currentAmmo) : "?";
            }
            else
            {
                topStatus = (item.attachedMagazine != null && item.attachedMagazine.data != null) ? "RDY" : "EMP";
                if (item.attachedMagazine != null && item.attachedMagazine.data != null && !isActionTarget) 
                    bottomStatus = (item.attachedMagazine.isInspected) ? string.Format("{0}", item.attachedMagazine.currentAmmo) : "?";
            }
        }
        else if (item.data.type == ItemType.Magazine || item.data.type == ItemType.AmmoBox || item.data.type == ItemType.Medkit || item.data.type == ItemType.Armor || item.data.equipSlot == EquipSlot.Tactical || item.data.type == ItemType.Food || item.data.type == ItemType.Drink || item.data.type == ItemType.Other || item.data.type == ItemType.Misc)
        {
            if (!isActionTarget && !isActionSource)
            {
                if (isHotbar)
                {
                    int sum = 0;
                    foreach (var bp in backpackItems) { if (bp != null && bp.data != null && bp.data.itemName == item.data.itemName) sum += bp.currentAmmo; }
                    // An item outside the backpack is added once, since the loop above only sees
                    // backpack entries.
                    if (!backpackItems.Contains(item)) sum += item.currentAmmo;
                    bottomStatus = string.Format("x{0}", sum);
                }
                else
                {
                    bottomStatus = (item.isInspected) ? string.Format("{0}", item.currentAmmo) : "?";
                }
            }
        }

        if (topStatus != "")
        {
            GUIStyle topStyle = new GUIStyle(_textDimStyle) { alignment = TextAnchor.LowerLeft, fontSize = 12 };
            topStyle.normal.textColor = topStatus == "EMP" ? new Color(0.95f, 0.25f, 0.25f, 1f) : new Color(0.2f, 0.85f, 0.3f, 1f);
            GUI.Label(new Rect(r.x + 6, r.y, r.width - 12, r.height - 4), topStatus, topStyle);
        }

        if (isActionTarget || isActionSource) 
        {
            DrawActionProgress(r, isActionTarget);
        }
        else if (equippedTactical == item && !isHotbar)
        {
            GUI.Label(new Rect(r.x, r.y + 3f, r.width - 6f, 18f), "READY", _slotSubStyle);
        }
        else if (bottomStatus != "")
        {
            GUIStyle bottomStyle = new GUIStyle(_textDimStyle) { alignment = TextAnchor.LowerRight, fontSize = 12 };
            bottomStyle.normal.textColor = new Color(0.92f, 0.82f, 0.55f, 1f);
            GUI.Label(new Rect(r.x + 6, r.y, r.width - 12, r.height - 4), bottomStatus, bottomStyle);
        }
    }

    /// <summary>
    /// 24×20 badge at the item's lower right that fills upward with progress; + marks the receiving
    /// item and - the source. Halfway through, the fill is (20 − 2) × 0.5 = 9 units.
    /// </summary>
    private void DrawActionProgress(Rect itemRect, bool isTarget)
    {
        float w = 24f; float h = 20f;
        float x = itemRect.x + itemRect.width - w - 5f;
        float y = itemRect.y + itemRect.height - h - 5f;
        Rect barRect = new Rect(x, y, w, h);
        DrawBorderedBox(barRect, new Color(1f, 0.78f, 0.2f, 0.95f), new Color(0.08f, 0.11f, 0.08f, 0.95f), 1f);

        float progress = 0f;
        if (_actionDuration > 0.0001f) progress = Mathf.Clamp01((Time.time - _actionStartTime) / _actionDuration);
        if (progress > 0.001f)
        {
            float fillH = (h - 2f) * progress;
            Rect fillRect = new Rect(x + 1f, y + h - 1f - fillH, w - 2f, fillH);
            Color origCol = GUI.color;
            GUI.color = new Color(1f, 0.78f, 0.2f, 0.85f);
            GUI.DrawTexture(fillRect, Texture2D.whiteTexture);
            GUI.color = origCol;
        }
        string txt = isTarget ? "+" : "-";
        GUIStyle centrStyle = new GUIStyle(_textLightStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
        centrStyle.normal.textColor = Color.black;
        GUI.Label(barRect, txt, centrStyle);
    }

    /// <summary>
    /// Placed 20 below-right of the pointer and flipped to the other side when it would cross the
    /// edge minus 10. Caliber names drop the Caliber_ and Shell_ prefixes and turn underscores into
    /// dots, so a value named like Caliber_7_62 prints 7.62.
    /// </summary>
    private void DrawItemTooltip(InventoryItem item, Vector2 mousePos, float vW, float vH)
    {
        float tw = 280f; float th = 110f;
        float tx = mousePos.x + 20f; float ty = mousePos.y + 20f;
        if (tx + tw > vW - 10f) tx = mousePos.x - tw - 10f;
        if (ty + th > vH - 10f) ty = mousePos.y - th - 10f;

        Rect tR = new Rect(tx, ty, tw, th);
        DrawBorderedBox(tR, new Color(1f, 0.78f, 0.2f, 0.95f), new Color(0.05f, 0.08f, 0.05f, 0.98f), 1.5f);
        GUILayout.BeginArea(new Rect(tR.x + 12f, tR.y + 10f, tR.width - 24f, tR.height - 20f)); 
        GUILayout.BeginVertical();
        GUILayout.Label(item.data.itemName.ToUpper(), _tooltipTitleStyle);
        GUILayout.Label("TYPE: <color=#EBD18C>" + item.data.type.ToString().ToUpper() + "</color>", _textDimStyle);
        
        if (item.data is WeaponData wd)
        {
            string cal = wd.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
            GUILayout.Label($"• CALIBER: {cal} | AP: {wd.armorPenetration}", _tooltipBodyStyle);
            GUILayout.Label($"• DAMAGE : {wd.damage:F0} HP | RANGE: {wd.range:F0}M", _tooltipBodyStyle);
        }
        else if (item.data.type == ItemType.Magazine)
        {
            string cal = item.data.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
            GUILayout.Label($"• CALIBER : {cal}", _tooltipBodyStyle);
            GUILayout.Label($"• CAPACITY: {(item.isInspected ? string.Format("{0}", item.currentAmmo) : "?")} / {item.data.maxCapacity} RND", _tooltipBodyStyle);
        }
        else if (item.data.type == ItemType.Medkit)
        {
            GUILayout.Label($"• CHARGES: {(item.isInspected ? string.Format("{0}", item.currentAmmo) : "?")} / {item.data.maxCapacity} HP", _tooltipBodyStyle);
        }
        
        GUILayout.EndVertical(); GUILayout.EndArea();
    }

    /// <summary>
    /// Double-click handler. An equipped item goes back to the backpack, and the tactical binding
    /// is just cleared. Otherwise a pistol swaps into the pistol slot, other weapons take the first
    /// empty of primary and secondary or else swap with primary, helmets and vests swap into their
    /// slot, and explosives become the tactical binding while staying in the backpack; other types
    /// do nothing. A reload of this item is cancelled first.
    /// </summary>
    private void TryEquipItem(InventoryItem item)
    {
        if (item == null || item.data == null) return;

        if (_combat != null && _combat.isReloading)
        {
            InventoryItem active = _combat.GetActiveWeapon();
            if (item == active)
            {
                _combat.CancelReload();
            }
        }

        // The slot checks run in order and the first match wins.
        if (item == equippedPrimary) { UnequipToBackpack(ref equippedPrimary); return; }
        if (item == equippedSecondary) { UnequipToBackpack(ref equippedSecondary); return; }
        if (item == equippedPistol) { UnequipToBackpack(ref equippedPistol); return; }
        if (item == equippedHelmet) { UnequipToBackpack(ref equippedHelmet); return; }
        if (item == equippedVest) { UnequipToBackpack(ref equippedVest); return; }
        if (item == equippedTactical) { equippedTactical = null; return; } // the tactical item is already in the backpack

        if (item.data.type == ItemType.Weapon)
        {
            WeaponData wd = item.data as WeaponData;
            if (wd != null && wd.category == WeaponCategory.Pistol)
            {
                SwapEquipSlot(ref equippedPistol, item);
            }
            else if (equippedPrimary == null || equippedPrimary.data == null)
            {
                backpackItems.Remove(item);
                equippedPrimary = item;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
            }
            else if (equippedSecondary == null || equippedSecondary.data == null)
            {
                backpackItems.Remove(item);
                equippedSecondary = item;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
            }
            else
            {
                // With both weapon slots full, a non-pistol replaces the primary.
                SwapEquipSlot(ref equippedPrimary, item);
            }
        }
        else if (item.data.equipSlot == EquipSlot.Helmet)
        {
            SwapEquipSlot(ref equippedHelmet, item);
        }
        else if (item.data.equipSlot == EquipSlot.Vest)
        {
            SwapEquipSlot(ref equippedVest, item);
        }
        else if (item.data.type == ItemType.Explosive || item.data is ExplosiveData)
        {
            equippedTactical = item;
            Notify("TACTICAL READY [G]");
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
        }
    }

    /// <summary>
    /// Takes the slot by ref so the field is cleared only after the item found room; otherwise it
    /// stays equipped.
    /// </summary>
    private void UnequipToBackpack(ref InventoryItem equippedSlot)
    {
        InventoryItem backpackItem = equippedSlot;
        if (backpackItem == null || backpackItem.data == null) return;
        
        if (TryAddExistingItem(backpackItem))
        {
            equippedSlot = null;
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
        }
        else
        {
            Notify("NO SPACE IN BACKPACK TO UNEQUIP!");
        }
    }

    /// <summary>
    /// The new item leaves the backpack first so its cells are free; the old item then tries the
    /// exact cells the new one left, then any free spot, and failing both is dropped through the
    /// server with its ammo, attachments and magazine code (-2 for no magazine).
    /// </summary>
    private void SwapEquipSlot(ref InventoryItem equippedSlot, InventoryItem backpackItem)
    {
        backpackItems.Remove(backpackItem);
        
        InventoryItem oldEquipped = equippedSlot;
        equippedSlot = backpackItem;

        if (oldEquipped != null && oldEquipped.data != null)
        {
            oldEquipped.gridX = backpackItem.gridX;
            oldEquipped.gridY = backpackItem.gridY;
            if (CanFit(oldEquipped, oldEquipped.gridX, oldEquipped.gridY, backpackItems, backpackCols, backpackRows))
            {
                backpackItems.Add(oldEquipped);
            }
            else if (!TryAddExistingItem(oldEquipped))
            {
                Notify("NO SPACE FOR OLD ITEM! DROPPED.");
                string attData = "";
                // Attachments are serialized as index:name pairs, the format GrantItemClientRpc
                // parses.
                if (oldEquipped.attachments != null) foreach (var kvp in oldEquipped.attachments) attData += (attData != "" ? "," : "") + $"{kvp.Key}:{kvp.Value.data.itemName}";
                SpawnDropServerRpc(oldEquipped.data.itemName, oldEquipped.currentAmmo, oldEquipped.isInspected, oldEquipped.attachedMagazine != null ? oldEquipped.attachedMagazine.currentAmmo : -2, attData, oldEquipped.skinId);
            }
        }
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// Draws every backpack item except the dragged one and returns the last whose rectangle holds
    /// the pointer, or currentHover if none does.
    /// </summary>
    private InventoryItem CheckHover(List<InventoryItem> list, float startX, float startY, InventoryItem currentHover, Vector2 mousePos)
    {
        foreach (InventoryItem item in list) 
        {
            if (item != null && item.data != null && item != _draggedItem) 
            { 
                Rect itemRect = new Rect(startX + (item.gridX * cellSize), startY + (item.gridY * cellSize), item.data.gridWidth * cellSize, item.data.gridHeight * cellSize); 
                DrawItem(item, itemRect); 
                if (itemRect.Contains(mousePos)) currentHover = item; 
            }
        }
        return currentHover;
    }

    /// <summary>
    /// Picks an item up: cancels a timed action using it or its magazine and a reload using it or
    /// the temporary magazine, removes it from its container, and records _dragSource for
    /// ReturnItem. The backpack is searched before the slots, so a tactical item, which sits in the
    /// backpack, comes from source 0 and keeps its binding.
    /// </summary>
    private void StartDrag(InventoryItem item)
    {
        if (item == null || item.data == null) return;

        if (item == _actionTargetItem || item == _actionSourceItem || (item.data.type == ItemType.Weapon && item.attachedMagazine != null && (item.attachedMagazine == _actionTargetItem || item.attachedMagazine == _actionSourceItem)))
        {
            CancelAction();
        }

        if (_combat != null && _combat.isReloading)
        {
            InventoryItem active = _combat.GetActiveWeapon();
            if (item == active || item == _combat.TempMag)
            {
                _combat.CancelReload();
            }
        }

        _draggedItem = item; _originalX = item.gridX; _originalY = item.gridY;
        if (backpackItems.Contains(item)) { _dragSource = 0; backpackItems.Remove(item); }
        else if (equippedPrimary != null && item == equippedPrimary) { _dragSource = 1; equippedPrimary = null; }
        else if (equippedSecondary != null && item == equippedSecondary) { _dragSource = 2; equippedSecondary = null; }
        else if (equippedHelmet != null && item == equippedHelmet) { _dragSource = 3; equippedHelmet = null; }
        else if (equippedVest != null && item == equippedVest) { _dragSource = 4; equippedVest = null; }
        else if (equippedPistol != null && item == equippedPistol) { _dragSource = 5; equippedPistol = null; }
        else if (equippedTactical != null && item == equippedTactical) { _dragSource = 6; equippedTactical = null; }
        // A fixed offset, not the grab point, so the item's corner sits 20 units up-left of the
        // pointer.
        _dragOffset = new Vector2(20f, 20f);
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
    }

    /// <summary>
    /// Resolves a drop in order: quick slots, ammo-box merge, box onto magazine or
    /// internal-magazine weapon, magazine onto weapon, equip slots, then a grid cell. Anything
    /// unhandled goes back to its source, and _draggedItem is cleared at the end.
    /// </summary>
    private void EndDrag(Vector2 m, Rect dragRect, float gX, float backY, Rect pR, Rect sR, Rect hR, Rect vR, Rect pistolRect, Rect tacRect, InventoryItem hoveredItem)
    {
        if (_draggedItem == null || _draggedItem.data == null) return;

        bool handled = false;
        float hbGap = 16f;
        float hbSlotW = 84f;
        float firstHbX = gX;
        for (int i = 0; i < 5; i++)
        {
            // Same geometry as DrawRightBackpackLayout: backY − 84 − 36 + 22 is the quick-slot
            // top.
            Rect hRect = new Rect(firstHbX + (i * (hbSlotW + hbGap)), backY - hbSlotW - 36f + 22f, hbSlotW, hbSlotW);
            if (hRect.Contains(m))
            {
                if (_draggedItem.data.itemName == "Zip Ties")
                {
                    Notify("ZIP TIES CANNOT BE BOUND TO QUICK SLOTS!");
                }
                else if (_draggedItem.data.type == ItemType.Medkit || _draggedItem.data.type == ItemType.Explosive || _draggedItem.data.type == ItemType.Food || _draggedItem.data.type == ItemType.Drink || _draggedItem.data.equipSlot == EquipSlot.Tactical || _draggedItem.data is ExplosiveData) 
                { 
                    // Each itemName holds one quick slot, so earlier bindings of the same name are
                    // cleared first; the item itself returns to where it came from because a
                    // binding is a reference, not a move.
                    for (int j = 0; j < 5; j++) {
                        if (quickHotbars[j] != null && quickHotbars[j].data != null && quickHotbars[j].data.itemName == _draggedItem.data.itemName) quickHotbars[j] = null;
                    }
                    quickHotbars[i] = _draggedItem; 
                    Notify("BOUND TO QUICK POUCH [" + (i + 4) + "]"); 
                    handled = true; 
                }
                else 
                { 
                    Notify("QUICK SLOTS ACCEPT PROVISIONS, MEDS & GRENADES!"); 
                }
                
                ReturnItem(); _draggedItem = null; return;
            }
        }

        // Two boxes with the same name merge, the target taking min(free room, dragged rounds). A
        // 60-round box at 45 receiving a 30-round box ends at 60 while the dragged box keeps 15
        // and returns; a dragged box brought to 0 is not put back, since StartDrag already took it
        // out.
        if (hoveredItem != null && _draggedItem != null && hoveredItem.data != null &&
            _draggedItem.data.type == ItemType.AmmoBox && hoveredItem.data.type == ItemType.AmmoBox && 
            _draggedItem.data.itemName == hoveredItem.data.itemName && _draggedItem != hoveredItem)
        {
            int space = hoveredItem.data.maxCapacity - hoveredItem.currentAmmo;
            if (space > 0)
            {
                int toMove = Mathf.Min(space, _draggedItem.currentAmmo);
                hoveredItem.currentAmmo += toMove;
                _draggedItem.currentAmmo -= toMove;
                if (_draggedItem.currentAmmo <= 0) { if (backpackItems.Contains(_draggedItem)) backpackItems.Remove(_draggedItem); }
                else ReturnItem();
                handled = true; _draggedItem = null;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
                return;
            }
        }
        else if (hoveredItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.AmmoBox)
        {
            if (hoveredItem.data.type == ItemType.Magazine)
            {
                if (_draggedItem.data.caliber == hoveredItem.data.caliber) 
                { 
                    // ReturnItem runs before StartAction so the source box is back in the backpack
                    // while rounds move.
                    if (hoveredItem.currentAmmo < hoveredItem.data.maxCapacity) { ReturnItem(); StartAction(ActionType.LoadMag, hoveredItem, _draggedItem); handled = true; }
                    else { Notify("MAGAZINE IS ALREADY FULL!"); ReturnItem(); handled = true; }
                }
                else { Notify("CALIBER MISMATCH!"); ReturnItem(); handled = true; }
            }
            else if (hoveredItem.data.type == ItemType.Weapon)
            {
                WeaponData wd = hoveredItem.data as WeaponData;
                if (wd != null && wd.noMagazineRequired)
                {
                    if (_draggedItem.data.caliber == hoveredItem.data.caliber) 
                    { 
                        if (hoveredItem.currentAmmo < hoveredItem.data.maxCapacity) { ReturnItem(); StartAction(ActionType.LoadMag, hoveredItem, _draggedItem); handled = true; }
                        else { Notify("WEAPON IS ALREADY FULL!"); ReturnItem(); handled = true; }
                    }
                    else { Notify("CALIBER MISMATCH!"); ReturnItem(); handled = true; }
                }
                else { Notify("DETACH MAGAZINE TO LOAD AMMO!"); ReturnItem(); handled = true; }
            }
        }
        else if (hoveredItem != null && hoveredItem.data != null && _draggedItem.data.type == ItemType.Magazine && hoveredItem.data.type == ItemType.Weapon)
        {
            // Magazine onto weapon: a matching caliber starts InsertMag, and the swap itself
            // happens in CompleteAction.
            WeaponData wd = hoveredItem.data as WeaponData;
            if (wd != null && wd.noMagazineRequired)
            {
                Notify("THIS WEAPON DOES NOT ACCEPT MAGAZINES!"); ReturnItem(); handled = true;
            }
            else if (_draggedItem.data.caliber == hoveredItem.data.caliber)
            {
                ReturnItem(); StartAction(ActionType.InsertMag, hoveredItem, _draggedItem); handled = true;
            }
            else { Notify("CALIBER MISMATCH!"); ReturnItem(); handled = true; }
        }

        if (!handled)
        {
            // Slot drops succeed only into an empty slot; primary and secondary take any Weapon
            // and the pistol slot only the Pistol category, while the tactical drop re-adds the
            // item to the backpack list at its old coordinates and binds it.
            if (pR.Contains(m)) { if (_draggedItem.data.type == ItemType.Weapon) { if (equippedPrimary == null || equippedPrimary.data == null) { equippedPrimary = _draggedItem; handled = true; } else Notify("PRIMARY SLOT OCCUPIED!"); } else Notify("NOT A VALID WEAPON CLASS!"); }
            else if (sR.Contains(m)) { if (_draggedItem.data.type == ItemType.Weapon) { if (equippedSecondary == null || equippedSecondary.data == null) { equippedSecondary = _draggedItem; handled = true; } else Notify("SECONDARY SLOT OCCUPIED!"); } else Notify("NOT A VALID WEAPON CLASS!"); }
            else if (pistolRect.Contains(m)) { if (_draggedItem.data.type == ItemType.Weapon && _draggedItem.data is WeaponData && (_draggedItem.data as WeaponData).category == WeaponCategory.Pistol) { if (equippedPistol == null || equippedPistol.data == null) { equippedPistol = _draggedItem; handled = true; } else Notify("PISTOL SLOT OCCUPIED!"); } else Notify("SLOT EXCLUSIVELY FOR PISTOLS!"); }
            else if (hR.Contains(m)) { if (_draggedItem.data.equipSlot == EquipSlot.Helmet) { if (equippedHelmet == null || equippedHelmet.data == null) { equippedHelmet = _draggedItem; handled = true; } else Notify("HELMET SLOT OCCUPIED!"); } else Notify("NOT A HELMET ITEM!"); }
            else if (vR.Contains(m)) { if (_draggedItem.data.equipSlot == EquipSlot.Vest) { if (equippedVest == null || equippedVest.data == null) { equippedVest = _draggedItem; handled = true; } else Notify("VEST SLOT OCCUPIED!"); } else Notify("NOT A VEST ITEM!"); }
            else if (tacRect.Contains(m)) { if (_draggedItem.data.type == ItemType.Explosive || _draggedItem.data is ExplosiveData) { backpackItems.Add(_draggedItem); equippedTactical = _draggedItem; handled = true; } else Notify("NOT A TACTICAL ITEM!"); }
            else if (m.x >= gX && m.x <= gX + (backpackCols * cellSize) && m.y >= backY && m.y <= backY + (backpackRows * cellSize)) 
            { 
                // The cell comes from the pointer, not the item's corner: a pointer 200 units into
                // the grid gives column 2 with 94-unit cells.
                int nx = Mathf.FloorToInt((m.x - gX) / cellSize); int ny = Mathf.FloorToInt((m.y - backY) / cellSize); 
                if (CanFit(_draggedItem, nx, ny, backpackItems, backpackCols, backpackRows)) { _draggedItem.gridX = nx; _draggedItem.gridY = ny; backpackItems.Add(_draggedItem); handled = true; } 
                else Notify("NO SPACE IN BACKPACK!"); 
            }

            if (!handled) ReturnItem();
            else if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
        }
        _draggedItem = null;
    }
    /// <summary>
    /// Uses the item bound to quick slot idx, 0 to 4, and clears a stale binding. Medkits, food and
    /// drink start a UseMedkit action and set PlayerCombat.isHealing, unless a MedkitData item
    /// would restore nothing and is not allowed at full metrics; explosives become the tactical
    /// binding; other types do nothing.
    /// </summary>
    public void UseHotbarSlot(int idx)
    {
        if (idx < 0 || idx >= 5 || quickHotbars[idx] == null || quickHotbars[idx].data == null) return;
        InventoryItem h = quickHotbars[idx];

        if (!backpackItems.Contains(h) && 
            h != equippedPrimary && 
            h != equippedSecondary && 
            h != equippedPistol && 
            h != equippedTactical && 
            h != _draggedItem)
        {
            quickHotbars[idx] = null;
            return;
        }

        if (h.data.type == ItemType.Medkit || h.data.type == ItemType.Food || h.data.type == ItemType.Drink)
        {
            MedkitData med = h.data as MedkitData;
            var pc = GetComponent<PlayerController>();

            // Smart Use checking: Prevents burning item if HP, Hunger, Water, and Stamina are already full
            if (med != null)
            {
                // Usable when allowed at full metrics or when at least one metric it restores is
                // below its maximum.
                bool canBenefit = med.allowUseAtFullMetrics || 
                                  (_combat.currentHP.Value < _combat.maxHP && med.healthPerSecond > 0) ||
                                  (_combat.currentHunger.Value < 100f && med.hungerPerSecond > 0) ||
                                  (_combat.currentWater.Value < 100f && med.waterPerSecond > 0) ||
                                  (pc != null && pc.currentStamina < pc.maxStamina && med.staminaRestore > 0);

                if (!canBenefit)
                {
                    Notify("SURVIVAL METRICS SATISFIED.");
                    return;
                }
            }

            // If it's food/drink or fully-dependent supply, start the resupply action. 
            StartAction(ActionType.UseMedkit, h);
            if (_combat != null) _combat.isHealing = true;
        }
        else if (h.data.type == ItemType.Explosive || h.data is ExplosiveData)
        {
            equippedTactical = h;
            Notify("EQUIPPED: " + h.data.itemName.ToUpper() + " [G]");
        }
    }

    /// <summary>
    /// Only interrupts consumption; other running actions are left alone.
    /// </summary>
    public void CancelMedkitAction()
    {
        if (_currentAction == ActionType.UseMedkit)
        {
            CancelAction();
            Notify("CONSUMPTION INTERRUPTED.");
        }
    }

    /// <summary>
    /// Progress of whatever action is running, not only medical ones; 0 when idle.
    /// </summary>
    public float GetMedicalProgress()
    {
        return _visualProgress;
    }

    /// <summary>
    /// Server side of a drop: calls from any client other than the owner are ignored. The item is
    /// found by name, its dropPrefab spawned 1.2 units ahead of and 1.2 above the player, and
    /// PickupItem.Setup given ammo, inspected state, magazine code, attachment string and skin. No
    /// match or no prefab spawns nothing.
    /// </summary>
    [Rpc(SendTo.Server)]
    private void SpawnDropServerRpc(string targetItemName, int ammo, bool inspected, int magAmmo, string attData, string skinId = "weapon_default", RpcParams rpcParams = default)
    {
        if (rpcParams.Receive.SenderClientId != NetworkObject.OwnerClientId) return;
        ItemData targetData = null;
        foreach (ItemData d in allGameItems)
        {
            if (d != null && d.itemName == targetItemName) { targetData = d; break; }
        }

        if (targetData != null && targetData.dropPrefab != null)
        {
            Vector3 spawnPos = transform.position + transform.forward * 1.2f + Vector3.up * 1.2f;
            GameObject dropInst = Instantiate(targetData.dropPrefab, spawnPos, Quaternion.identity);
            dropInst.GetComponent<NetworkObject>().Spawn();
            PickupItem pick = dropInst.GetComponent<PickupItem>();
            if (pick != null) pick.Setup(ammo, inspected, magAmmo, attData, skinId, false);
        }
    }

    /// <summary>
    /// Right-click menu. CHECK CAP, SELL and DROP always show, UNLOAD for magazines, magazine
    /// weapons and loaded internal weapons, and one of MODIFICATIONS, CONSUME or EQUIP GRENADE by
    /// type. Height is 28 + 36 per button, 208 for a magazine weapon with five buttons; the menu
    /// flips left or up near an edge and is clamped 10 units inside.
    /// </summary>
    private void DrawContextMenu(float vW, float vH)
    {
        if (_contextTarget == null || _contextTarget.data == null) return;
        
        float menuW = 190f; 
        float btnH = 36f;
        
        WeaponData wd = _contextTarget.data as WeaponData;
        bool isInternalReload = wd != null && wd.noMagazineRequired;
        bool hasMagOrInternal = (_contextTarget.data.type == ItemType.Weapon && !isInternalReload) || 
                                (_contextTarget.data.type == ItemType.Magazine) || 
                                (isInternalReload && _contextTarget.currentAmmo > 0);

        // Zip Ties are excluded by name so they never offer a consume button.
        bool isHealing = (_contextTarget.data.type == ItemType.Medkit || _contextTarget.data.type == ItemType.Food || _contextTarget.data.type == ItemType.Drink) && _contextTarget.data.itemName != "Zip Ties";
        bool isWeapon = _contextTarget.data.type == ItemType.Weapon;
        bool isTactical = _contextTarget.data.type == ItemType.Explosive || _contextTarget.data is ExplosiveData;
        
        int buttonCount = 3 + (hasMagOrInternal ? 1 : 0) + ((isWeapon || isHealing || isTactical) ? 1 : 0);
        float menuH = 28f + (buttonCount * btnH);
        Vector2 contextPos = _contextPos;
        if (contextPos.x + menuW > vW - 10f) contextPos.x = _contextPos.x - menuW;
        if (contextPos.y + menuH > vH - 10f) contextPos.y = _contextPos.y - menuH;
        contextPos.x = Mathf.Clamp(contextPos.x, 10f, vW - menuW - 10f);
        contextPos.y = Mathf.Clamp(contextPos.y, 10f, vH - menuH - 10f);
        
        Rect menu = new Rect(contextPos.x, contextPos.y, menuW, menuH);
        DrawBorderedBox(menu, new Color(1f, 0.78f, 0.2f, 0.95f), new Color(0.06f, 0.09f, 0.06f, 0.98f), 1.5f);
        GUI.Label(new Rect(menu.x, menu.y, menuW, 26f), "// " + _contextTarget.data.itemName.ToUpper(), _contextHeaderStyle);
        
        float currentBtnY = 28f; 

        // Internal weapons and magazines not yet inspected start a timed Inspect, a magazine
        // weapon inspects its attached magazine, and other types report their count at once
        // through StartAction; a known count is just reported.
        if (DrawBtn(new Rect(menu.x + 2, menu.y + currentBtnY, menuW - 4, btnH), "• CHECK CAP", _contextBtnStyle, "ctx_check"))
        {
            if (wd != null && wd.noMagazineRequired)
            {
                if (!_contextTarget.isInspected) 
                {
                    StartAction(ActionType.Inspect, _contextTarget);
                }
                else
                {
                    Notify($"INTERNAL MAG: {_contextTarget.currentAmmo} ROUNDS.");
                }
            }
            else
            {
                if (_contextTarget.data.type == ItemType.Weapon && (_contextTarget.attachedMagazine == null || _contextTarget.attachedMagazine.data == null)) 
                {
                    Notify("NO MAGAZINE TO CHECK.");
                }
                else
                {
                    InventoryItem tgt = _contextTarget.data.type == ItemType.Weapon ? _contextTarget.attachedMagazine : _contextTarget;
                    if (tgt != null && !tgt.isInspected) StartAction(ActionType.Inspect, tgt);
                    else if (tgt != null) 
                    {
                        string unitName = "ROUNDS";
                        // The unit label is chosen by name first, then type, then equipSlot.
                        if (tgt.data.itemName == "Zip Ties") unitName = "PCS";
                        else if (tgt.data.type == ItemType.Medkit) unitName = "HP";
                        else if (tgt.data.type == ItemType.Food || tgt.data.type == ItemType.Drink) unitName = "UNT";
                        else if (tgt.data.type == ItemType.Armor) unitName = "HITS";
                        else if (tgt.data.equipSlot == EquipSlot.Tactical) unitName = "PCS";
                        
                        Notify($"CAPACITY: {tgt.currentAmmo} {unitName}.");
                    }
                }
            }
            _showContext = false;
        }
        
        currentBtnY += btnH;

        if (hasMagOrInternal)
        {
            if (DrawBtn(new Rect(menu.x + 2, menu.y + currentBtnY, menuW - 4, btnH), "• UNLOAD AMMO", _contextBtnStyle, "ctx_unload"))
            {
                // Internal weapons empty round by round into boxes (EmptyMag), magazine weapons
                // detach the whole magazine (UnloadWeapon), and loose magazines empty like
                // internal weapons.
                if (wd != null && wd.noMagazineRequired)
                {
                    if (_contextTarget.currentAmmo > 0) StartAction(ActionType.EmptyMag, _contextTarget);
                    else Notify("INTERNAL MAGAZINE EMPTY.");
                }
                else if (_contextTarget.data.type == ItemType.Weapon)
                {
                    if (_contextTarget.attachedMagazine != null && _contextTarget.attachedMagazine.data != null) StartAction(ActionType.UnloadWeapon, _contextTarget);
                    else Notify("ALREADY UNLOADED.");
                }
                else if (_contextTarget.data.type == ItemType.Magazine)
                {
                    if (_contextTarget.currentAmmo > 0) StartAction(ActionType.EmptyMag, _contextTarget);
                    else Notify("ALREADY EMPTY.");
                }
                _showContext = false;
            }
            currentBtnY += btnH;
        }

        if (isWeapon)
        {
            if (DrawBtn(new Rect(menu.x + 2, menu.y + currentBtnY, menuW - 4, btnH), "• MODIFICATIONS", _contextBtnStyle, "ctx_attach"))
            { 
                // Hands the weapon to the mod window through its static TargetWeapon and closes
                // the inventory.
                IsLocalOpen = false; 
                TacticalModUI.TargetWeapon = _contextTarget; 
                TacticalModUI.IsLocalOpen = true; 
                _showContext = false; 
            }
            currentBtnY += btnH;
        }
        else if (isHealing)
        {
            if (DrawBtn(new Rect(menu.x + 2, menu.y + currentBtnY, menuW - 4, btnH), "• CONSUME / USE", _contextBtnStyle, "ctx_heal"))
            { 
                MedkitData med = _contextTarget.data as MedkitData;
                var pc = GetComponent<PlayerController>();
                if (med != null)
                {
                    bool canUse = med.allowUseAtFullMetrics || 
                                      (_combat.currentHP.Value < _combat.maxHP && med.healthPerSecond > 0) ||
                                      (_combat.currentHunger.Value < 100f && med.hungerPerSecond > 0) ||
                                      (_combat.currentWater.Value < 100f && med.waterPerSecond > 0) ||
                                      (pc != null && pc.currentStamina < pc.maxStamina && med.staminaRestore > 0);

                    if (!canUse)
                    {
                        Notify("SURVIVAL METRICS SATISFIED.");
                    }
                    else
                    {
                        StartAction(ActionType.UseMedkit, _contextTarget); 
                        if (_combat != null) _combat.isHealing = true; 
                    }
                }
                _showContext = false; 
            }
            currentBtnY += btnH;
        }
        else if (isTactical)
        {
            if (DrawBtn(new Rect(menu.x + 2, menu.y + currentBtnY, menuW - 4, btnH), "• EQUIP GRENADE", _contextBtnStyle, "ctx_equip_tac"))
            { 
                equippedTactical = _contextTarget; 
                Notify("TACTICAL READY [G]"); 
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place); 
                _showContext = false; 
            }
            currentBtnY += btnH;
        }

        // Payout is 15 % of the catalogue price for the same name, or of the item's own price when
        // the catalogue has none, rounded and at least 1: price 1200 pays 180, while price 3
        // rounds 0.45 to 0 and pays 1.
        ItemData globalMatch = allGameItems.Find(x => x != null && x.itemName == _contextTarget.data.itemName);
        int basePrice = (globalMatch != null && globalMatch.price > 0) ? globalMatch.price : _contextTarget.data.price;
        int payout = Mathf.Max(1, Mathf.RoundToInt(basePrice * 0.15f));

        if (DrawBtn(new Rect(menu.x + 2, menu.y + currentBtnY, menuW - 4, btnH), $"• SELL (+${payout:N0})", _contextBtnStyle, "ctx_sell"))
        {
            // An item a running action uses is released first, so Update stops moving rounds into
            // or out of it.
            if (_contextTarget == _actionTargetItem || _contextTarget == _actionSourceItem || (_contextTarget.data.type == ItemType.Weapon && _contextTarget.attachedMagazine != null && (_contextTarget.attachedMagazine == _actionTargetItem || _contextTarget.attachedMagazine == _actionSourceItem)))
            {
                CancelAction();
            }

            // Credit goes through EconomyManager.Instance when present, otherwise straight into
            // the static profile, which is then saved, with 10 XP added.
            if (EconomyManager.Instance != null)
            {
                EconomyManager.Instance.AddMoneyLocal(payout);
                EconomyManager.Instance.AddXPLocal(10);
            }
            else if (EconomyManager.Profile != null)
            {
                EconomyManager.Profile.totalMoney += payout;
                EconomyManager.Profile.currentXP += 10;
                EconomyManager.SaveProfile();
            }

            // Removed from the first container holding it; the tactical binding is checked
            // separately because that item also sits in the backpack.
            if (backpackItems.Contains(_contextTarget)) backpackItems.Remove(_contextTarget);
            else if (equippedPrimary == _contextTarget) equippedPrimary = null;
            else if (equippedSecondary == _contextTarget) equippedSecondary = null;
            else if (equippedPistol == _contextTarget) equippedPistol = null;
            else if (equippedHelmet == _contextTarget) equippedHelmet = null;
            else if (equippedVest == _contextTarget) equippedVest = null;
            if (equippedTactical == _contextTarget) equippedTactical = null;

            Notify($"SOLD FOR ${payout:N0}");
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Buy);
            _showContext = false;
        }
        currentBtnY += btnH;

        if (DrawBtn(new Rect(menu.x + 2, menu.y + currentBtnY, menuW - 4, btnH), "• DROP TO GROUND", _contextBtnStyle, "ctx_drop"))
        {
            if (_contextTarget == _actionTargetItem || _contextTarget == _actionSourceItem || (_contextTarget.data.type == ItemType.Weapon && _contextTarget.attachedMagazine != null && (_contextTarget.attachedMagazine == _actionTargetItem || _contextTarget.attachedMagazine == _actionSourceItem)))
            {
                CancelAction();
            }

            // Magazine code read by GrantItemClientRpc: -1 for non-weapons, -2 for a weapon
            // without a magazine, else its round count.
            int magAmmo = -1;
            if (_contextTarget.data.type == ItemType.Weapon)
            {
                if (_contextTarget.attachedMagazine != null && _contextTarget.attachedMagazine.data != null) magAmmo = _contextTarget.attachedMagazine.currentAmmo;
                else magAmmo = -2;
            }
            
            // Builds the index:name list that the pickup side parses.
            string attData = "";
            if (_contextTarget.attachments != null)
            {
                foreach (var kvp in _contextTarget.attachments)
                {
                    if (attData != "") attData += ",";
                    attData += $"{kvp.Key}:{kvp.Value.data.itemName}";
                }
            }
            // The item is removed locally right after the request, whether or not the server
            // spawns a drop.
            SpawnDropServerRpc(_contextTarget.data.itemName, _contextTarget.currentAmmo, _contextTarget.isInspected, magAmmo, attData, _contextTarget.skinId);
            
            if (backpackItems.Contains(_contextTarget)) backpackItems.Remove(_contextTarget);
            else if (equippedPrimary == _contextTarget) equippedPrimary = null;
            else if (equippedSecondary == _contextTarget) equippedSecondary = null;
            else if (equippedPistol == _contextTarget) equippedPistol = null;
            else if (equippedHelmet == _contextTarget) equippedHelmet = null;
            else if (equippedVest == _contextTarget) equippedVest = null;
            if (equippedTactical == _contextTarget) equippedTactical = null;
            Notify("ITEM DROPPED."); _showContext = false;
        }
        
        // Runs after the buttons, so a press outside the menu closes it while presses on its
        // buttons are handled first.
        if (Event.current.type == EventType.MouseDown && !menu.Contains(Event.current.mousePosition)) { _showContext = false; }
    }

    /// <summary>
    /// Replaces the current action without cancelling it and sets its duration. Inspect of
    /// magazines, boxes and internal weapons takes max(0.5, rounds × 0.05) s, 1.5 s for 30 rounds;
    /// UnloadWeapon takes the weapon's reloadTime (1.5 if not WeaponData), at least 0.5; EmptyMag
    /// max(0.2, rounds × 0.05); LoadMag max(0.2, rounds to move × round time), so 18 rounds at 0.05
    /// take 0.9 s; InsertMag the weapon reloadTime (1.0 default) plus the magazine's reloadTime
    /// (2.0 default), at least 0.5.
    /// </summary>
    private void StartAction(ActionType type, InventoryItem target, InventoryItem source = null)
    {
        _currentAction = type; _actionTargetItem = target; _actionSourceItem = source;
        _actionStartTime = Time.time;
        _visualProgress = 0f;

        int ammoCount = 0;
        if (type == ActionType.Inspect) { 
            ammoCount = target.currentAmmo; 
            if (target.data.type == ItemType.Magazine || target.data.type == ItemType.AmmoBox || (target.data is WeaponData w && w.noMagazineRequired)) { 
                _actionDuration = Mathf.Max(0.5f, ammoCount * 0.05f); 
                Notify("INSPECTING..."); 
            }
            else 
            { 
                // Other types need no timed check: the count is revealed and the action cleared in
                // the same call.
                target.isInspected = true; 
                string unitName = "ROUNDS";
                if (target.data.itemName == "Zip Ties") unitName = "PCS";
                else if (target.data.type == ItemType.Medkit) unitName = "HP LEFT";
                else if (target.data.type == ItemType.Food || target.data.type == ItemType.Drink) unitName = "UNITS LEFT";
                else if (target.data.type == ItemType.Armor) unitName = "HITS LEFT";
                else if (target.data.equipSlot == EquipSlot.Tactical) unitName = "PCS";
                
                Notify($"CAPACITY: {target.currentAmmo} {unitName}."); 
                CancelAction(); 
            }
        }
        else if (type == ActionType.UnloadWeapon) { WeaponData w = target.data as WeaponData; _actionDuration = Mathf.Max(0.5f, w != null ? w.reloadTime : 1.5f); Notify("DETACHING MAGAZINE..."); }
        else if (type == ActionType.EmptyMag) { ammoCount = target.currentAmmo; _actionDuration = Mathf.Max(0.2f, ammoCount * 0.05f); _ammoActionAccumulator = 0f; Notify("UNLOADING AMMO..."); }
        else if (type == ActionType.LoadMag) { _actionAmmoAmount = Mathf.Min(source.currentAmmo, target.data.maxCapacity - target.currentAmmo); float roundDuration = 0.05f; WeaponData wItem = target.data as WeaponData; if (wItem != null && wItem.noMagazineRequired) roundDuration = wItem.insertRoundDuration; _actionDuration = Mathf.Max(0.2f, _actionAmmoAmount * roundDuration); _ammoActionAccumulator = 0f; Notify($"LOADING {_actionAmmoAmount} ROUNDS..."); }
        else if (type == ActionType.InsertMag) { WeaponData w = target.data as WeaponData; float insertAnimTime = 2.0f; if (source != null && source.data is MagazineData m) insertAnimTime = m.reloadTime; _actionDuration = Mathf.Max(0.5f, (w != null ? w.reloadTime : 1.0f) + insertAnimTime); Notify("INSERTING MAGAZINE..."); }
        else if (type == ActionType.UseMedkit) 
        { 
            // Register medical usage for performance debriefing
            MatchDebriefManager.RegisterMedAction();

            // UseMedkit duration is the longest time any restored metric needs at its rate, capped
            // by charges divided by the highest rate (20 if all are zero). Missing 40 HP at 20 per
            // second needs 2 s; 100 charges allow 5 s, so 2 s is used.
            MedkitData med = target.data as MedkitData;
            PlayerController pc = GetComponent<PlayerController>();
            float maxHP = _combat.maxHP;
            float missingHP = Mathf.Max(0f, maxHP - _combat.currentHP.Value);
            float missingHunger = Mathf.Max(0f, 100f - _combat.currentHunger.Value);
            float missingWater = Mathf.Max(0f, 100f - _combat.currentWater.Value);
            float missingStamina = pc != null ? Mathf.Max(0f, pc.maxStamina - pc.currentStamina) : 0f;

            float healTime = (med != null && med.healthPerSecond > 0) ? missingHP / med.healthPerSecond : 0f;
            float hungerTime = (med != null && med.hungerPerSecond > 0) ? missingHunger / med.hungerPerSecond : 0f;
            float waterTime = (med != null && med.waterPerSecond > 0) ? missingWater / med.waterPerSecond : 0f;
            float staminaTime = (med != null && med.staminaRestore > 0) ? missingStamina / med.staminaRestore : 0f;

            float requiredDuration = Mathf.Max(healTime, Mathf.Max(hungerTime, Mathf.Max(waterTime, staminaTime)));

            // Cap duration by remaining item charges safety net
            float urgentRate = (med != null) ? Mathf.Max(med.healthPerSecond, Mathf.Max(med.hungerPerSecond, Mathf.Max(med.waterPerSecond, med.staminaRestore))) : 0f;
            if (urgentRate <= 0f) urgentRate = 20f;
            float maxDurationByCharges = target.currentAmmo / urgentRate;

            _actionDuration = Mathf.Min(requiredDuration, maxDurationByCharges);

            // If metrics are full but item allows calorie consumption (e.g. Protein Bar/MRE)
            if (_actionDuration <= 0.1f || (med != null && med.allowUseAtFullMetrics))
            {
                // Items allowed at full metrics, or cases needing 0.1 s or less, get the full
                // charges-over-rate time instead.
                _actionDuration = target.currentAmmo / urgentRate;
            }
            // Never shorter than 1 s.
            _actionDuration = Mathf.Max(1.0f, _actionDuration); // Enforce safety floor

            // Accumulators restart so fractions from a previous use are not carried over.
            _medkitHpAccumulator = 0f;
            _hungerActionAccumulator = 0f;
            _waterActionAccumulator = 0f;
            _staminaActionAccumulator = 0f;
            Notify("USING " + target.data.itemName.ToUpper() + "...");
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.UseMedkit);
        }
    }

    /// <summary>
    /// Applies the result of the finished action and then calls CancelAction. Inspect marks the
    /// item and reports its count; InsertMag attaches the source magazine and puts the old one back
    /// in the grid or on the ground; UnloadWeapon moves the magazine into the grid; UseMedkit
    /// settles the leftover HP fraction and removes a depleted item.
    /// </summary>
    private void CompleteAction()
    {
        if (_currentAction == ActionType.Inspect) { 
            _actionTargetItem.isInspected = true; 
            string unitName = "ROUNDS";
            if (_actionTargetItem.data.itemName == "Zip Ties") unitName = "PCS";
            else if (_actionTargetItem.data.type == ItemType.Medkit) unitName = "HP LEFT";
            else if (_actionTargetItem.data.type == ItemType.Food || _actionTargetItem.data.type == ItemType.Drink) unitName = "UNITS LEFT";
            else if (_actionTargetItem.data.type == ItemType.Armor) unitName = "HITS LEFT";
            else if (_actionTargetItem.data.equipSlot == EquipSlot.Tactical) unitName = "PCS";
            
            Notify($"CAPACITY: {_actionTargetItem.currentAmmo} {unitName}."); 
        }
        else if (_currentAction == ActionType.InsertMag) 
        { 
            InventoryItem oldMag = _actionTargetItem.attachedMagazine; 
            _actionTargetItem.attachedMagazine = _actionSourceItem; 
            // The inserted magazine now lives on the weapon, so it leaves the grid.
            if (backpackItems.Contains(_actionSourceItem)) backpackItems.Remove(_actionSourceItem); 
            
            if (oldMag != null && oldMag.data != null) 
            { 
                InventoryItem mag = new InventoryItem(oldMag.data, 0, 0, 0); 
                // The old magazine first tries the cells the inserted one vacated; the fresh item
                // here is used only for its size.
                if (CanFit(mag, _actionSourceItem.gridX, _actionSourceItem.gridY, backpackItems, backpackCols, backpackRows)) 
                { 
                    oldMag.gridX = _actionSourceItem.gridX; oldMag.gridY = _actionSourceItem.gridY; backpackItems.Add(oldMag); 
                } 
                else if (SpawnInGrid(oldMag.data, backpackItems, backpackCols, backpackRows, oldMag.currentAmmo)) 
                { 
                   // SpawnInGrid makes a new instance with the same rounds, so the inspected flag
                   // is copied onto it.
                   backpackItems[backpackItems.Count - 1].isInspected = oldMag.isInspected; 
                } 
                else { Notify("NO SPACE FOR DETACHED MAG! DROPPED."); SpawnDropServerRpc(oldMag.data.itemName, oldMag.currentAmmo, oldMag.isInspected, -1, "", oldMag.skinId); } 
            }
            Notify("MAGAZINE INSERTED."); 
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.LoadAmmo);
        }
        else if (_currentAction == ActionType.UnloadWeapon) 
        { 
            bool inspectedState = _actionTargetItem.attachedMagazine.isInspected; 
            // A new magazine instance with the same rounds goes into the grid; with no room the
            // weapon keeps its magazine.
            if (SpawnInGrid(_actionTargetItem.attachedMagazine.data, backpackItems, backpackCols, backpackRows, _actionTargetItem.attachedMagazine.currentAmmo)) 
            { 
                backpackItems[backpackItems.Count - 1].isInspected = inspectedState; 
                _actionTargetItem.attachedMagazine = null; 
                Notify("MAGAZINE DETACHED."); 
            } 
            else Notify("NO SPACE FOR MAGAZINE!"); 
        }
        else if (_currentAction == ActionType.EmptyMag) { Notify("UNLOAD COMPLETE."); }
        else if (_currentAction == ActionType.LoadMag) { Notify("LOAD COMPLETE."); }
        else if (_currentAction == ActionType.UseMedkit) 
        { 
            if (_actionTargetItem != null && _actionTargetItem.data is MedkitData m) 
            { 
                // A leftover fraction above 0.05 is rounded up and healed, limited to the
                // remaining charges.
                if (_medkitHpAccumulator > 0.05f) 
                {
                    int remainingHeal = Mathf.CeilToInt(_medkitHpAccumulator);
                    if (remainingHeal > 0 && _actionTargetItem.currentAmmo > 0) 
                    {
                        int effective = Mathf.Min(remainingHeal, _actionTargetItem.currentAmmo);
                        if (effective > 0)
                        {
                            _combat.HealServerRpc(effective, _combat.maxHP); 
                            _actionTargetItem.currentAmmo -= effective;
                        }
                    }
                }
                
                // A depleted item is removed from the backpack; Update's quick-slot pass then
                // rebinds or clears any slot that held it.
                if (_actionTargetItem.currentAmmo <= 0) 
                { 
                    backpackItems.Remove(_actionTargetItem); 
                    Notify("ITEM DEPLETED."); 
                } 
                else 
                {
                    Notify("ITEM CONSUMPTION COMPLETE."); 
                }
            }
        }
        CancelAction();
    }

    /// <summary>
    /// Clears action state and PlayerCombat.isHealing; rounds already moved and charges already
    /// spent stay as they are.
    /// </summary>
    private void CancelAction() 
    { 
        _currentAction = ActionType.None; 
        _actionTargetItem = null; 
        _actionSourceItem = null; 
        _visualProgress = 0f;
        if (_combat != null) _combat.isHealing = false;
    }

    /// <summary>
    /// Creates a new item of data d at the first free cell, scanning rows top to bottom and columns
    /// left to right, and appends it to l; callers rely on the append to read it back at the last
    /// index. Ammo -1 means full capacity, and explosives or Tactical items given 0 or less start
    /// full, or at 1.
    /// </summary>
    private bool SpawnInGrid(ItemData d, List<InventoryItem> l, int c, int r, int ammo = -1, string customSkinId = "")
    {
        int loadedAmmo = ammo == -1 ? d.maxCapacity : ammo;
        if (d.type == ItemType.Explosive || d.equipSlot == EquipSlot.Tactical || d is ExplosiveData)
        {
            if (loadedAmmo <= 0) loadedAmmo = d.maxCapacity > 0 ? d.maxCapacity : 1;
        }
        
        for (int y = 0; y <= r - d.gridHeight; y++) 
        { 
            for (int x = 0; x <= c - d.gridWidth; x++) 
            { 
                if (CanFit(new InventoryItem(d, 0, 0, 0), x, y, l, c, r)) 
                { 
                    l.Add(new InventoryItem(d, x, y, loadedAmmo, customSkinId)); 
                    return true; 
                } 
            } 
        } 
        return false;
    }

    /// <summary>
    /// Places an existing instance at the first free cell with the same scan and updates its gridX
    /// and gridY; on failure its coordinates are left unchanged.
    /// </summary>
    public bool TryAddExistingItem(InventoryItem item)
    {
        for (int y = 0; y <= backpackRows - item.data.gridHeight; y++)
        {
            for (int x = 0; x <= backpackCols - item.data.gridWidth; x++)
            {
                if (CanFit(item, x, y, backpackItems, backpackCols, backpackRows))
                {
                    item.gridX = x;
                    item.gridY = y;
                    backpackItems.Add(item);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Placement rule: the item must lie inside mc × mr, off the cells reserved for PlayerCombat's
    /// temporary magazine during a reload, and clear of every entry in l by rectangle overlap. The
    /// item should not be in l, or it collides with itself. A 2×1 at (3,0) against a 1×1 at (4,0)
    /// overlaps since 3 &lt; 5, 5 &gt; 4, 0 &lt; 1 and 1 &gt; 0.
    /// </summary>
    private bool CanFit(InventoryItem i, int tx, int ty, List<InventoryItem> l, int mc, int mr) 
    {
        if (tx < 0 || ty < 0 || tx + i.data.gridWidth > mc || ty + i.data.gridHeight > mr) return false;

        if (_combat != null && _combat.isReloading && _combat.TempMag != null && _combat.TempMag.data != null)
        {
            int magX = _combat.MagSwapX;
            int magY = _combat.MagSwapY;
            int magW = _combat.TempMag.data.gridWidth;
            int magH = _combat.TempMag.data.gridHeight;

            if (tx < magX + magW && tx + i.data.gridWidth > magX && ty < magY + magH && ty + i.data.gridHeight > magY)
            {
                return false;
            }
        }

        foreach (InventoryItem o in l) 
        { 
            if (o != null && o.data != null && tx < o.gridX + o.data.gridWidth && tx + i.data.gridWidth > o.gridX && ty < o.gridY + o.data.gridHeight && ty + i.data.gridHeight > o.gridY) return false; 
        } 
        return true;
    }

    /// <summary>
    /// Puts the dragged item back into the container named by _dragSource and restores its starting
    /// cell; it expects a dragged item to exist and leaves _draggedItem set for the caller to
    /// clear.
    /// </summary>
    private void ReturnItem()
    {
        if (_dragSource == 0) backpackItems.Add(_draggedItem); else if (_dragSource == 1) equippedPrimary = _draggedItem; else if (_dragSource == 2) equippedSecondary = _draggedItem; else if (_dragSource == 3) equippedHelmet = _draggedItem; else if (_dragSource == 4) equippedVest = _draggedItem; else if (_dragSource == 5) equippedPistol = _draggedItem; else if (_dragSource == 6) equippedTactical = _draggedItem;
        _draggedItem.gridX = _originalX; _draggedItem.gridY = _originalY;
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// Each call replaces the message and restarts its 3 s display.
    /// </summary>
    public void Notify(string m) { _notification = m; _notifTimer = Time.time + 3f; }
    
    /// <summary>
    /// First magazine in backpack order with the caliber and at least one round, partly filled ones
    /// included; null if none.
    /// </summary>
    public InventoryItem GetMagFor(AmmoCaliber c) 
    { 
        foreach (InventoryItem i in backpackItems) 
        {
            if (i != null && i.data != null && i.data.type == ItemType.Magazine && i.data.caliber == c && i.currentAmmo > 0) return i;
        }
        return null; 
    }
}
