/*
 * Drives the inventory, loot, rescue, shop and workbench screens of a hosted match with simulated
 * clicks, drags, context menus and keys, then checks the state of the local player's
 * TacticalInventoryUI and PlayerCombat and the notices drawn on screen. Every test first calls
 * Deploy, which hosts, deploys and caches those two components in fields that the other helpers
 * read. Screen positions come from fixed 1920x1080 coordinate helpers. The gesture helpers wait
 * after each gesture so that presses are not merged into double clicks. Each test ends by
 * asserting that the engine recorded no exceptions.
 */
using System;
using System.IO;
using System.Linq;
using Highway.Play;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// Inventory, loot, rescue, shop and weapon workbench, driven in a match of the play scene.
public class InventoryTests : SceneTest
{
    /// <summary>
    /// Set by Deploy from the local player object. It stays null until Deploy runs, so any helper
    /// that reads it must come after Deploy.
    /// </summary>
    private TacticalInventoryUI _inv;
    private PlayerCombat _combat;

    // Screen points of the inventory (1920x1080): backpack cells, equipment slots, quick slots [4]-[8].
    private static Vector2 Cell(int x, int y) { return new Vector2(925 + 94 * x + 47, 209 + 94 * y + 47); }
    /// <summary>
    /// Cell returns the centre of a 94-pixel square. For example, Cell(0,0) is (972, 256) and
    /// Cell(8,3) is (925+752+47, 209+282+47) = (1724, 538). CellOf reads the item's grid position
    /// when it is called, so after a move or an Add it points at the item's new cell.
    /// </summary>
    private static Vector2 CellOf(InventoryItem i) { return Cell(i.gridX, i.gridY); }
    /// <summary>
    /// Quick slots are 100 pixels apart on one row, so Quick(0) is (967, 153) and Quick(4) is
    /// (1367, 153). In the tests, index i is used with key Alpha(4+i): Alpha7 selects index 3 and
    /// Alpha8 selects index 4.
    /// </summary>
    private static Vector2 Quick(int i) { return new Vector2(967 + 100 * i, 153); }
    /// <summary>
    /// Equipment slots are fixed points, not derived from the backpack grid.
    /// </summary>
    private static readonly Vector2 Primary = new Vector2(1100, 760), PistolSlot = new Vector2(1037, 897),
        HelmetSlot = new Vector2(1276, 897), TacticalSlot = new Vector2(1752, 897);

    /// <summary>
    /// Space leaves the title, OPEN LOBBY hosts, and DEPLOY SQUAD starts the match. The
    /// three-second wait gives the local player object time to spawn before its components are
    /// fetched.
    /// </summary>
    private void Deploy()
    {
        Key(KeyCode.Space);
        Engine.Step(2);
        Click("OPEN LOBBY");
        Engine.Step(5);
        Click("DEPLOY SQUAD");
        Engine.Wait(3);
        NetworkObject player = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
        _inv = player.GetComponent<TacticalInventoryUI>();
        _combat = player.GetComponent<PlayerCombat>();
    }

    // Waits after each gesture so that the next press is no double click.
    private static void Drag(Vector2 a, Vector2 b) { CommandShell.Drag(a, b, 0); Engine.Wait(0.5f); }
    /// <summary>
    /// The second click comes 0.1 s minus two frame times after the first, so it lands close enough
    /// to count as a double click. The closing wait keeps the next gesture separate.
    /// </summary>
    private static void DClick(Vector2 p) { CommandShell.Click(p, 0); Engine.Wait(0.1f - 2 * Engine.FrameTime); CommandShell.Click(p, 0); Engine.Wait(0.5f); }
    /// <summary>
    /// Mouse button 1 opens the context menu. One frame lets it draw before the labelled action is
    /// clicked.
    /// </summary>
    private static void Context(Vector2 p, string action) { CommandShell.Click(p, 1); Engine.Step(1); Click(action); Engine.Wait(0.5f); }
    /// <summary>
    /// Returns the most recently drawn notice starting with "&gt;&gt; ". Last throws if no notice
    /// is on screen.
    /// </summary>
    private static string Notice() { return GUISystem.Screen.Last(e => e.text != null && e.text.StartsWith(">> ")).text; }

    /// <summary>
    /// Single throws when no item, or more than one, sits at that grid cell.
    /// </summary>
    private InventoryItem At(int x, int y) { return _inv.backpackItems.Single(i => i.gridX == x && i.gridY == y); }
    /// <summary>
    /// The item is built at (0,0) and marked inspected before the inventory places it. The
    /// assertion fails the test if there is no room, and callers locate the placed item through
    /// CellOf.
    /// </summary>
    private InventoryItem Add(ItemData d, int ammo)
    {
        InventoryItem item = new InventoryItem(d, 0, 0, ammo) { isInspected = true };
        Assert.True(_inv.TryAddExistingItem(item));
        return item;
    }
    /// <summary>
    /// Adds zip ties of 5 uses until TryAddExistingItem refuses one, leaving no free cell.
    /// </summary>
    private void FillBackpack() { while (_inv.TryAddExistingItem(new InventoryItem(Content.ZipTies, 0, 0, 5))) { } }

    /// <summary>
    /// Reads the stats file the game wrote under DataPath, so assertions see persisted counters
    /// rather than in-memory values.
    /// </summary>
    private PlayerStatsData Stats() { return JsonUtility.FromJson<PlayerStatsData>(File.ReadAllText(Path.Combine(DataPath, "stats.json"))); }

    [Fact]
    public void StarterKitFillsTheSlotsTheBackpackAndTheQuickSlots()
    {
        // GHOST, with a helmet added to the kit
        EconomyManager.Profile.unlockedSkins.Add("ghost_base");
        // Selects operator and skin index 1 after unlocking that skin. Appending the helmet before
        // Deploy makes it part of the kit handed out at spawn.
        EconomyManager.Profile.selectedOperatorIndex = 1;
        NetworkMenu.SelectedSkinIndex = 1;
        Content.Operators[1].starterItems = Content.Operators[1].starterItems.Append(Content.Helmet).ToArray();
        Deploy();

        Assert.Same(Content.Shotgun, _inv.equippedPrimary.data);
        Assert.Null(_inv.equippedSecondary);
        Assert.Same(Content.Pistol, _inv.equippedPistol.data);
        Assert.Same(Content.Vest, _inv.equippedVest.data);
        Assert.Same(Content.Helmet, _inv.equippedHelmet.data);
        // The backpack order here is the order in which the kit items were placed.
        Assert.Equal(new[] { "12ga Shell Box", "Pistol Magazine", "Medkit", "Tactical Flashlight", "Zip Ties" }, _inv.backpackItems.Select(i => i.data.itemName));
        Assert.Same(Content.Medkit, _inv.quickHotbars[0].data);
        Assert.All(_inv.quickHotbars.Skip(1), Assert.Null);
        Assert.Equal(0, _combat.activeSlot);
        Assert.True(OnScreen("M870 SHOTGUN"));

        // A new match from the lobby re-equips the kit.
        Key(KeyCode.Tab);
        // Selling the item at (0,0), the shell box, makes the next assertion show that returning
        // to the lobby and redeploying restores the full kit.
        Context(Cell(0, 0), "SELL");
        Click("MENU");
        Click("RETURN TO LOBBY");
        Click("DEPLOY SQUAD");
        Engine.Wait(3);
        Assert.Equal(new[] { "12ga Shell Box", "Pistol Magazine", "Medkit", "Tactical Flashlight", "Zip Ties" }, _inv.backpackItems.Select(i => i.data.itemName));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TabOpensAndClosesTheInventoryWithItsButtonsAndTheCursor()
    {
        Deploy();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        Key(KeyCode.Tab);
        Assert.True(OnScreen("TACTICAL STORAGE & RIG"));
        Engine.Step(1);
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        Click("SHOP");
        Engine.Step(1);
        Assert.True(OnScreen("TACTICAL SUPPLY DEPOT"));
        Assert.False(OnScreen("TACTICAL STORAGE & RIG"));
        // Tab closes both the shop and the inventory, and the cursor returns to locked and hidden.
        Key(KeyCode.Tab);   // closes the shop too
        Engine.Step(1);
        Assert.False(TacticalShopUI.IsLocalOpen || TacticalInventoryUI.IsLocalOpen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);

        Key(KeyCode.Tab);
        // Opening the escape menu closes the inventory. The following Tab closes the menu without
        // reopening the inventory.
        Click("MENU");
        Assert.True(NetworkMenu.IsEscMenuOpen);
        Assert.False(TacticalInventoryUI.IsLocalOpen);
        Key(KeyCode.Tab);
        Assert.False(NetworkMenu.IsEscMenuOpen || TacticalInventoryUI.IsLocalOpen);

        Key(KeyCode.Tab);
        Click("CLOSE");
        Engine.Step(1);
        Assert.False(TacticalInventoryUI.IsLocalOpen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void DragAndDropMovesRefusesAndDoubleClickEquipsUnequipsAndSwaps()
    {
        Deploy();
        Key(KeyCode.Tab);
        // With the default operator's kit, the rifle magazine sits at (0,0), the medkit at (3,0)
        // and the grenade at (5,0).
        InventoryItem mag = At(0, 0), medkit = At(3, 0), grenade = At(5, 0);

        Drag(Cell(0, 0), Cell(8, 3));
        Assert.Equal((8, 3), (mag.gridX, mag.gridY));
        Drag(Cell(3, 0), Primary);
        Assert.Equal(">> NOT A VALID WEAPON CLASS!", Notice());
        Assert.Equal((3, 0), (medkit.gridX, medkit.gridY));
        Assert.Same(medkit, _inv.quickHotbars[0]);   // a dragged item keeps its quick slot
        // The target cell (8,3) is now taken by the magazine, so the drop is refused with the
        // no-space notice and nothing moves.
        Drag(Cell(3, 0), Cell(8, 3));
        Assert.Equal(">> NO SPACE IN BACKPACK!", Notice());
        Drag(Cell(3, 0), HelmetSlot);
        Assert.Equal(">> NOT A HELMET ITEM!", Notice());
        Drag(Cell(3, 0), PistolSlot);
        Assert.Equal(">> SLOT EXCLUSIVELY FOR PISTOLS!", Notice());

        // The tactical slot points at a grenade that stays in the backpack.
        Drag(Cell(5, 0), TacticalSlot);
        Assert.Same(grenade, _inv.equippedTactical);
        // A double click on the tactical slot leaves the grenade both in the backpack and bound as
        // tactical.
        DClick(TacticalSlot);
        Assert.Single(_inv.backpackItems, i => i == grenade);
        Assert.Same(grenade, _inv.equippedTactical);

        InventoryItem pistol = _inv.equippedPistol;
        // Double-clicking an equipped slot unequips the pistol into the backpack. The next drag
        // proves that an occupied primary slot is reported before any class check.
        DClick(PistolSlot);
        Assert.Null(_inv.equippedPistol);
        Assert.Contains(pistol, _inv.backpackItems);
        Drag(CellOf(pistol), Primary);
        Assert.Equal(">> PRIMARY SLOT OCCUPIED!", Notice());
        DClick(CellOf(pistol));
        Assert.Same(pistol, _inv.equippedPistol);

        InventoryItem h1 = Add(Content.Helmet, 3), h2 = Add(Content.Helmet, 3);
        // h2's cell is recorded before the swap. Equipping h2 while h1 is worn must move h1 into
        // exactly that cell.
        int x2 = h2.gridX, y2 = h2.gridY;
        DClick(CellOf(h1));
        Assert.Same(h1, _inv.equippedHelmet);
        DClick(CellOf(h2));
        Assert.Same(h2, _inv.equippedHelmet);
        Assert.Contains(h1, _inv.backpackItems);
        Assert.Equal((x2, y2), (h1.gridX, h1.gridY));

        // A rifle swapped out with no room left is dropped with its sight.
        InventoryItem rifle = _inv.equippedPrimary;
        // The sight sits outside the grid at (-1,-1) as a rifle attachment, so the pickup check
        // below can see whether it travels with the dropped rifle.
        rifle.attachments[0] = new InventoryItem(Content.Sight, -1, -1, 0);
        DClick(CellOf(Add(Content.Shotgun, 0)));
        InventoryItem shotgun = Add(Content.Shotgun, 0);
        FillBackpack();
        // With the backpack full, equipping the second shotgun is expected to leave the rifle on
        // the ground. Its pickup serialises attachments as "slot:name", here slot 0 and the sight.
        DClick(CellOf(shotgun));
        Assert.Same(shotgun, _inv.equippedPrimary);
        Assert.Equal("0:Red Dot Sight", UnityEngine.Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None).Single(p => p.itemData == Content.Rifle).serializedAttachments.Value.ToString());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void QuickSlotsBindByDragUnbindByClickAndUseTheirItem()
    {
        Deploy();
        Key(KeyCode.Tab);
        InventoryItem medkit = At(3, 0), ration = At(4, 0);

        // The item at (2,0) is not a provision, med or grenade, so the slot refuses it. Zip ties
        // at (6,0) get their own refusal.
        Drag(Cell(2, 0), Quick(3));
        Assert.Equal(">> QUICK SLOTS ACCEPT PROVISIONS, MEDS & GRENADES!", Notice());
        Drag(Cell(6, 0), Quick(3));
        Assert.Equal(">> ZIP TIES CANNOT BE BOUND TO QUICK SLOTS!", Notice());
        Assert.Null(_inv.quickHotbars[3]);
        // Binding the medkit to slot 4 clears slot 0, so an item is bound to one quick slot at a
        // time.
        Drag(Cell(3, 0), Quick(4));
        Assert.Same(medkit, _inv.quickHotbars[4]);
        Assert.Null(_inv.quickHotbars[0]);
        // A single click on a bound slot unbinds it and posts a notice.
        CommandShell.Click(Quick(2), 0);
        Assert.Null(_inv.quickHotbars[2]);
        Assert.Equal(">> QUICK SLOT UNBOUND.", Notice());

        InventoryItem grenade2 = Add(Content.Grenade, 1);
        // One frame passes after the add before the drag.
        Engine.Step(1);
        Drag(CellOf(grenade2), Quick(3));
        // Tab closes the inventory first so the number keys act on the quick slots. Alpha7 uses
        // slot 3 and makes grenade2 the tactical item.
        Key(KeyCode.Tab);
        Key(KeyCode.Alpha7);
        Assert.Same(grenade2, _inv.equippedTactical);

        // A medkit heals over time and is used up.
        medkit.currentAmmo = 20;
        _combat.currentHP.Value = 50f;
        Key(KeyCode.Alpha8);
        Engine.Wait(2);
        Assert.Equal(70f, _combat.currentHP.Value, 1);
        Assert.DoesNotContain(medkit, _inv.backpackItems);
        Assert.Null(_inv.quickHotbars[4]);

        // Food fills hunger over time from its units.
        _combat.currentHunger.Value = 50f;
        // Alpha5 uses quick slot 1. After one second, hunger must have passed 65 and the ration
        // must hold fewer than 45 units.
        Key(KeyCode.Alpha5);
        Engine.Wait(1);
        Assert.True(_combat.currentHunger.Value > 65f);
        Assert.True(ration.currentAmmo < 45);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AmmoIsCheckedUnloadedLoadedMergedInsertedAutoLoadedAndSorted()
    {
        Deploy();
        Key(KeyCode.Tab);
        // Both are rifle magazines from the kit.
        InventoryItem mag = At(0, 0), mag2 = At(1, 0);

        Context(Cell(0, 0), "CHECK CAP");
        Assert.Equal(">> CAPACITY: 30 ROUNDS.", Notice());
        // Unloading takes time, so the wait comes before the checks. The 30 rounds reappear as a
        // new 5.56 box.
        Context(Cell(0, 0), "UNLOAD AMMO");
        Engine.Wait(2);
        Assert.Equal(0, mag.currentAmmo);
        InventoryItem box = _inv.backpackItems.Single(i => i.data == Content.RifleAmmo);
        Assert.Equal(30, box.currentAmmo);
        // Dropping the box on the empty magazine loads all 30 rounds and consumes the emptied box.
        Drag(CellOf(box), Cell(0, 0));
        Engine.Wait(2);
        Assert.Equal(30, mag.currentAmmo);
        Assert.DoesNotContain(box, _inv.backpackItems);

        InventoryItem b1 = Add(Content.RifleAmmo, 20), b2 = Add(Content.RifleAmmo, 30);
        // Merging boxes moves every round into the target: 20 + 30 = 50, and the source box is
        // removed.
        Drag(CellOf(b1), CellOf(b2));
        Assert.Equal(50, b2.currentAmmo);
        Assert.DoesNotContain(b1, _inv.backpackItems);

        InventoryItem rifle = _inv.equippedPrimary;
        Context(Primary, "UNLOAD AMMO");
        Engine.Wait(2.5f);
        Assert.Null(rifle.attachedMagazine);
        // The detached magazine joins mag and mag2, which gives three rifle magazines in the
        // backpack.
        Assert.Equal(3, _inv.backpackItems.Count(i => i.data == Content.RifleMag));
        Drag(Cell(1, 0), Primary);
        Engine.Wait(4.5f);
        Assert.Same(mag2, rifle.attachedMagazine);
        Assert.DoesNotContain(mag2, _inv.backpackItems);

        InventoryItem shotgun = Add(Content.Shotgun, 0), shells = Add(Content.ShellBox, 24);
        // Shells load straight into the shotgun. It ends at 6 rounds and the box at 24 − 6 = 18.
        Drag(CellOf(shells), CellOf(shotgun));
        Engine.Wait(3.5f);
        Assert.Equal(6, shotgun.currentAmmo);
        Assert.Equal(18, shells.currentAmmo);

        mag.currentAmmo = 10;
        // Alpha2 turns on auto-loading. Mag is topped up from 10 to 30 from b2, which drops from
        // 50 to 50 − 20 = 30.
        Key(KeyCode.Alpha2);
        Assert.True(_inv.autoLoadMags);
        Engine.Wait(1.5f);
        Assert.Equal(30, mag.currentAmmo);
        Assert.Equal(30, b2.currentAmmo);

        Key(KeyCode.Alpha1);
        // Alpha1 sorts and compacts the backpack, and the notice carries the bracketed count. The
        // shotgun ends up at (0,0).
        Assert.Equal(">> RUCK ORGANIZED & COMPACTED [1]", Notice());
        Assert.Equal((0, 0), (shotgun.gridX, shotgun.gridY));

        // A refused load keeps its own notice and puts the item back.
        Drag(CellOf(b2), CellOf(mag));
        // Loading into a full magazine shows its own notice, and the box stays in the backpack.
        Assert.Equal(">> MAGAZINE IS ALREADY FULL!", Notice());
        Assert.Contains(b2, _inv.backpackItems);
        InventoryItem pistolMag = _inv.backpackItems.First(i => i.data == Content.PistolMag);
        Drag(CellOf(pistolMag), Primary);
        Assert.Equal(">> CALIBER MISMATCH!", Notice());
        Assert.Contains(pistolMag, _inv.backpackItems);

        // A short magazine swapped in with no room for the long one drops the long one.
        MagazineData shortMag = ScriptableObject.CreateInstance<MagazineData>();
        shortMag.itemName = "Short Magazine"; shortMag.type = ItemType.Magazine; shortMag.caliber = Content.RifleMag.caliber; shortMag.maxCapacity = 20;
        InventoryItem s20 = Add(shortMag, 20);
        // Filling the backpack leaves no room for the magazine taken out of the rifle. The check
        // below expects it as one pickup with 30 rounds.
        FillBackpack();
        Drag(CellOf(s20), Primary);
        Engine.Wait(4.5f);
        Assert.Same(s20, rifle.attachedMagazine);
        Assert.Single(UnityEngine.Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None), p => p.itemData == Content.RifleMag && p.ammo.Value == 30);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SellDropAndPickUpKeepTheWeaponAndRefuseAFullBackpack()
    {
        Deploy();
        Key(KeyCode.Tab);
        PlayerProfileData profile = EconomyManager.Profile;
        InventoryItem mag = At(1, 0);
        int xp = profile.currentXP;

        // The profile starts with no money here, so the sale price becomes the total: $9, plus 10
        // XP.
        Context(Cell(1, 0), "SELL");
        Assert.Equal(">> SOLD FOR $9", Notice());
        Assert.Equal(9, profile.totalMoney);
        Assert.Equal(xp + 10, profile.currentXP);
        Assert.DoesNotContain(mag, _inv.backpackItems);

        InventoryItem rifle = _inv.equippedPrimary;
        // Sight, round count and skin are set before the drop so the pickup can be checked for
        // carrying all three back.
        rifle.attachments[0] = new InventoryItem(Content.Sight, -1, -1, 0);
        rifle.attachedMagazine.currentAmmo = 27;
        rifle.skinId = "m4_tiger";
        Context(Primary, "DROP TO GROUND");
        Assert.Null(_inv.equippedPrimary);
        Key(KeyCode.Tab);
        Engine.Wait(1);
        // Looking down brings the dropped rifle under the crosshair so the take prompt appears.
        Input.SetMouseDelta(new Vector2(0, -300));   // look down at it
        Engine.Step(2);
        Assert.True(OnScreen("[ F ] TAKE: M4 CARBINE"));
        Key(KeyCode.F);
        InventoryItem got = _inv.backpackItems.Single(i => i.data == Content.Rifle);
        Assert.Equal(27, got.attachedMagazine.currentAmmo);
        Assert.Same(Content.Sight, got.attachments[0].data);
        Assert.Equal("m4_tiger", got.skinId);
        Assert.Equal(xp + 10, profile.currentXP);   // a dropped item grants no XP

        Key(KeyCode.Tab);
        // Drops the item at (2,0), the pistol magazine, and closes the inventory. After the fill,
        // the prompt reads NO SPACE and F leaves the pickup where it is.
        Context(Cell(2, 0), "DROP TO GROUND");
        Key(KeyCode.Tab);
        FillBackpack();
        Engine.Wait(1);
        Assert.True(OnScreen("[ NO SPACE ] PISTOL MAGAZINE"));
        Key(KeyCode.F);
        PickupItem dropped = UnityEngine.Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None).Single(p => p.itemData == Content.PistolMag);
        int rounds = dropped.ammo.Value;

        // A pickup reply that finds the backpack full (it filled after the request) drops the item again.
        typeof(TacticalInventoryUI).GetMethod("TryPickupServerRpc", Any).Invoke(_inv, new object[] { dropped.NetworkObjectId, default(RpcParams) });
        Engine.Step(1);
        // Unity's == treats a destroyed object as null. The item comes back as a new pickup with
        // the same rounds.
        Assert.True(dropped == null);
        Assert.Single(UnityEngine.Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None), p => p.itemData == Content.PistolMag && p.ammo.Value == rounds);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void CrateDropsItsItemsAsPickupsAndZipTiesRescueACivilian()
    {
        Deploy();
        Transform player = _inv.transform;
        LootContainer crate = UnityEngine.Object.FindFirstObjectByType<LootContainer>();
        // Places the player half a unit lower and 2.5 units in front of the crate so the search
        // prompt can show.
        player.position = crate.transform.position + new Vector3(0f, -0.5f, -2.5f);
        Input.SetMouseDelta(new Vector2(0, -180));   // look down at the crate
        Engine.Step(2);
        Assert.True(OnScreen("[ F ] SEARCH SUPPLY CRATE"));
        Key(KeyCode.F);
        Assert.False(crate.isSearchable.Value);
        // Only pickups with z between 6 and 7.5 count, which keeps the crate's drops apart from
        // other pickups in the scene.
        PickupItem[] drops = UnityEngine.Object.FindObjectsByType<PickupItem>(FindObjectsSortMode.None).Where(p => p.transform.position.z < 7.5f && p.transform.position.z > 6f).ToArray();
        Assert.Equal(new[] { "5.56 Ammo Box", "Medkit", "Pistol Magazine", "Ration" }, drops.Select(p => p.itemData.itemName).OrderBy(n => n));
        // Every drop from the crate arrives at its full capacity.
        Assert.All(drops, p => Assert.Equal(p.itemData.maxCapacity, p.ammo.Value));
        Engine.Wait(2);
        // After the search the crate is no longer searchable, so its prompt disappears.
        Assert.False(OnScreen("[ F ] SEARCH"));

        // A loot pickup grants XP.
        PickupItem ration = drops.Single(p => p.itemData == Content.Ration);
        // Stands 1.2 units short of the ration and looks down at it.
        player.position = new Vector3(ration.transform.position.x, 0f, ration.transform.position.z - 1.2f);
        Input.SetMouseDelta(new Vector2(0, -120));
        Engine.Step(2);
        Assert.True(OnScreen("[ F ] TAKE: RATION"));
        int xp = EconomyManager.Profile.currentXP;
        Key(KeyCode.F);
        // Looting grants 25 XP, unlike the dropped-rifle pickup. The ration joins the kit's own,
        // making two.
        Assert.Equal(xp + 25, EconomyManager.Profile.currentXP);
        Assert.Equal(2, _inv.backpackItems.Count(i => i.data == Content.Ration));

        EnemyAI civilian = UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).First(e => e.archetype.Value == EnemyArchetype.Civilian);
        player.position = civilian.transform.position + new Vector3(0f, 0f, -2f);
        Input.SetMouseDelta(new Vector2(0, 300));   // level again
        Engine.Step(2);
        Assert.True(OnScreen("[ F ] RESCUE CIVILIAN"));
        // PressKey is used without a wait so the rescue voice line can be checked among the
        // one-shots of that same press.
        CommandShell.PressKey(KeyCode.F);
        Assert.Contains(AudioSystem.OneShots, o => o.clip.name == "voice_RescueCivilian");
        Engine.Step(1);
        // The civilian is destroyed on the next frame. The zip ties then read 4 uses, and the
        // rescue is persisted to the stats file.
        Assert.True(civilian == null);
        Assert.Equal(4, _inv.backpackItems.Single(i => i.data == Content.ZipTies).currentAmmo);
        Assert.Equal(1, Stats().totalCiviliansRescued);
        Assert.Empty(Engine.Exceptions);
    }

    private static void AddOffer(string itemName)
    {
        // The ADD button is matched by sitting 14 pixels below the label's y, within one pixel.
        // Single throws if no ADD button, or more than one, matches.
        DrawnElement label = CommandShell.Find(itemName);
        DrawnElement add = GUISystem.Screen.Single(e => e.text == "ADD" && Math.Abs(e.rect.y - label.rect.y - 14f) < 1f);
        CommandShell.Click(add.rect.center, 0);
    }

    [Fact]
    public void ShopCheckoutRefusesWithoutFundsOrRoomElseDeliversAndCounts()
    {
        Deploy();
        EconomyManager.Profile.totalMoney = 100;
        Key(KeyCode.Tab);
        Click("SHOP");
        Engine.Step(1);
        Assert.True(OnScreen("$120"));   // auto: price x quantity 1
        Assert.True(OnScreen("$140"));   // manual price for two boxes
        int count = _inv.backpackItems.Count;

        // $120 exceeds the $100 balance, so checkout refuses and no money is taken.
        AddOffer("5.56 AMMO BOX");
        Click("CHECKOUT");
        Assert.True(OnScreen("INSUFFICIENT FUNDS: NEED $120, HAVE $100"));
        Assert.Equal(100, EconomyManager.Profile.totalMoney);

        EconomyManager.Profile.totalMoney = 10000;
        Click("REMOVE");
        Click("GEAR");
        // Five vests do not fit in the backpack. The refusal leaves both the money and the
        // backpack unchanged, so no partial order is delivered.
        for (int i = 0; i < 5; i++) AddOffer("PLATE VEST");
        Click("CHECKOUT");
        Assert.True(OnScreen("NO SPACE IN BACKPACK FOR THE FULL ORDER!"));
        Assert.Equal(10000, EconomyManager.Profile.totalMoney);
        Assert.Equal(count, _inv.backpackItems.Count);

        // Removing four leaves one vest. One ration offer is added, and the total comes to $1,080.
        for (int i = 0; i < 4; i++) Click("REMOVE");
        Click("MEDICAL");
        AddOffer("RATION");
        Assert.True(OnScreen("TOTAL: $1,080"));
        Click("CHECKOUT");
        Assert.Contains(AudioSystem.OneShots, o => o.clip.name == "ui_Buy");
        // 10000 − 1080 = 8920. The vest arrives with 5 as its currentAmmo.
        Assert.Equal(8920, EconomyManager.Profile.totalMoney);
        Assert.Equal(1, _inv.backpackItems.Count(i => i.data == Content.Vest && i.currentAmmo == 5));
        // One ration offer delivers three rations (the itemsBought entry below), which with the
        // kit's one makes four. The purchase count of 4 is therefore 1 vest + 3 rations.
        Assert.Equal(4, _inv.backpackItems.Count(i => i.data == Content.Ration));
        Assert.Equal(1080, MatchDebriefManager.MatchMoneySpent);
        PlayerStatsData stats = Stats();
        Assert.Equal(4, stats.totalItemsPurchased);
        Assert.Equal(1080, stats.totalMoneySpentOnShop);
        Assert.Contains(stats.itemsBought, e => e.key == "Ration" && e.value == 3);

        Click("BACK");
        // BACK leaves the shop and reopens the inventory.
        Assert.True(TacticalInventoryUI.IsLocalOpen);
        Assert.False(TacticalShopUI.IsLocalOpen);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void WorkbenchMountsSwapsDetachesPreviewsAndGoesBack()
    {
        Deploy();
        Key(KeyCode.Tab);
        InventoryItem rifle = _inv.equippedPrimary;
        // Two identical sights make the workbench list two compatible modules and let SWAP
        // exchange one for the other.
        InventoryItem s1 = Add(Content.Sight, 0), s2 = Add(Content.Sight, 0);

        // Opening the workbench closes the inventory.
        Context(Primary, "MODIFICATIONS");
        Assert.True(OnScreen("TACTICAL ARMORY WORKBENCH // M4 CARBINE"));
        Assert.False(TacticalInventoryUI.IsLocalOpen);
        Assert.True(OnScreen("COMPATIBLE MODULES [2]"));

        // Hovering a module previews its effect on the stat cards. Moving the pointer away
        // restores the base 1.0x.
        Input.SetPointer(CommandShell.Find("RED DOT SIGHT").rect.center);   // preview on the stat cards
        Engine.Step(2);
        Assert.True(OnScreen("2.0x [+1 ▲]"));
        Input.SetPointer(new Vector2(300, 900));
        Engine.Step(2);
        Assert.True(OnScreen("1.0x"));

        // Either sight may be mounted, so only membership is checked. The mounted sight leaves the
        // backpack.
        Click("MOUNT");
        InventoryItem first = rifle.attachments[0];
        Assert.True(first == s1 || first == s2);
        Assert.DoesNotContain(first, _inv.backpackItems);
        // SWAP mounts the other sight and returns the first one to the backpack.
        Click("SWAP");
        Assert.NotSame(first, rifle.attachments[0]);
        Assert.Contains(first, _inv.backpackItems);

        // Clicking the MOUNTED entry detaches the sight into the backpack.
        Click("MOUNTED");   // detach
        Assert.Empty(rifle.attachments);
        Assert.Contains(s1, _inv.backpackItems);
        Assert.Contains(s2, _inv.backpackItems);

        Click("MOUNT");
        FillBackpack();
        // With the backpack full, detaching is refused and the sight stays mounted. Its notice is
        // checked after returning to the inventory.
        Click("MOUNTED");
        Assert.Single(rifle.attachments);

        Click("RETURN TO RUCK");
        Assert.True(TacticalInventoryUI.IsLocalOpen);
        Assert.Equal(">> NO SPACE IN INVENTORY!", Notice());

        Context(Primary, "MODIFICATIONS");
        // Escape closes only the workbench and returns to the inventory. Tab, tried next, closes
        // the workbench as well.
        Key(KeyCode.Escape);
        Assert.False(TacticalModUI.IsLocalOpen);
        Assert.True(TacticalInventoryUI.IsLocalOpen);
        Context(Primary, "MODIFICATIONS");
        Key(KeyCode.Tab);
        Assert.False(TacticalModUI.IsLocalOpen);
        Assert.Empty(Engine.Exceptions);
    }
}
