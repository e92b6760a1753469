/*
 * Exercises the main menu the way a user would, starting from the lobby screen. Each test presses
 * keys and clicks labelled buttons, steps the engine, and then checks three things: what GUISystem
 * drew, the static NetworkMenu and EconomyManager state, and the profile.json or stats.json files
 * under DataPath. The helpers at the top set the order a test needs. Lobby leaves the title
 * screen, Host opens a networked lobby, and Deploy always hosts before it starts a match. Catch
 * listens for a named network message so a test can count or read what the host broadcasts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Highway.Play;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

/// The main menu's jobs, driven from the lobby screen as a user does.
public class MenuTests : SceneTest
{
    /// <summary>
    /// Looked up on every access rather than cached, so it always finds the NetworkMenu of the
    /// scene that is currently loaded.
    /// </summary>
    private static NetworkMenu Menu { get { return UnityEngine.Object.FindFirstObjectByType<NetworkMenu>(); } }
    /// <summary>
    /// The command's text output goes to TextWriter.Null and is thrown away; only its effect on the
    /// scene is checked.
    /// </summary>
    private static void Run(string command) { CommandShell.Execute(command, TextWriter.Null); }
    /// <summary>
    /// Space leaves the title screen, and one step lets the lobby draw before any click searches
    /// for its buttons.
    /// </summary>
    private static void Lobby() { Key(KeyCode.Space); Engine.Step(1); }
    /// <summary>
    /// The two steps after the click let the opened panel draw, so the next IndexOf or OnScreen
    /// sees it; n picks the nth element with that label.
    /// </summary>
    private static void Open(string button, int n = 1) { Click(button, n); Engine.Step(2); }
    /// <summary>
    /// The one-second wait lets the network session start, which Catch needs before it registers
    /// handlers on NetworkManager.Singleton.
    /// </summary>
    private static void Host() { Click("OPEN LOBBY"); Engine.Wait(1f); }
    /// <summary>
    /// DEPLOY SQUAD is clicked only after a lobby exists, then two seconds pass so the match is
    /// running before the test checks it.
    /// </summary>
    private static void Deploy() { Host(); Click("DEPLOY SQUAD"); Engine.Wait(2f); }
    /// <summary>
    /// Returns -1 when no drawn element has exactly this text. The order checks built on it
    /// therefore need every label to be present, and they treat draw order as on-screen order.
    /// </summary>
    private static int IndexOf(string text) { return GUISystem.Screen.FindIndex(e => e.text == text); }
    /// <summary>
    /// Sliders are numbered in draw order, so Sliders()[9] is the tenth slider on the settings page
    /// that is currently open.
    /// </summary>
    private static List<DrawnElement> Sliders() { return GUISystem.Screen.Where(e => e.kind == "slider").ToList(); }
    // A click at a fraction of a slider's width sets it to that fraction of its range.
    private static void SlideTo(DrawnElement slider, float t) { CommandShell.Click(new Vector2(slider.rect.x + slider.rect.width * t, slider.rect.center.y), 0); Engine.Step(1); }
    /// <summary>
    /// Reads the file back from disk rather than EconomyManager.Profile, so an assert on it shows
    /// the menu really wrote the value.
    /// </summary>
    private PlayerProfileData Saved() { return JsonUtility.FromJson<PlayerProfileData>(File.ReadAllText(Path.Combine(DataPath, "profile.json"))); }

    // Named messages the host sends to all, caught as any receiver would.
    private static List<int> Catch(string message)
    {
        // The handler fills this list as messages arrive, so the caller sees new entries only
        // after later engine steps.
        var got = new List<int>();
        NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler(message, (sender, reader) =>
        {
            // For SyncLobby the payload is read as a count, a client id and an index, and only the
            // index is kept; picking GHOST records 1. For any other message only the payload
            // length is stored, so only the number of entries matters.
            if (message == "SyncLobby") { int n; ulong id; int idx; reader.ReadValueSafe(out n); reader.ReadValueSafe(out id); reader.ReadValueSafe(out idx); got.Add(idx); }
            else got.Add(reader.Length);
        });
        return got;
    }

    [Fact]
    public void CallsignTypedInTheStatusBoxIsShownInGame()
    {
        Lobby();
        Click("OPERATIVE");
        // One Backspace per character of the default OPERATIVE empties the box before the new
        // callsign is typed.
        for (int i = 0; i < "OPERATIVE".Length; i++) Key(KeyCode.Backspace);
        CommandShell.TypeText("HAWK");
        Assert.Equal("HAWK", NetworkMenu.Callsign);

        Deploy();
        // The callsign set in the lobby carries into the match HUD.
        Assert.True(OnScreen("OP: HAWK"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void OperatorsSelectAnOwnedOneRefuseALockedOneAndShowTheDossier()
    {
        Lobby();
        Host();
        // Registered after Host, so every operator pick from here on is recorded as the index it
        // broadcasts.
        List<int> lobby = Catch("SyncLobby");
        Open("OPERATORS");
        // Draw order shows each operator listed under its own division heading: ASSAULT, then
        // VIPER, then RECON, then GHOST.
        Assert.True(IndexOf(">> DIVISION: ASSAULT") < IndexOf("VIPER") && IndexOf("VIPER") < IndexOf(">> DIVISION: RECON") && IndexOf(">> DIVISION: RECON") < IndexOf("GHOST"));

        Open("GHOST");
        // GHOST is still locked, so the selection stays at 0 and no SyncLobby message goes out,
        // yet its dossier and lock notice are still drawn.
        Assert.Equal(0, NetworkMenu.SelectedSkinIndex);
        Assert.Empty(lobby);
        Assert.True(OnScreen("DOSSIER: GHOST") && OnScreen("LOCKED IN BATTLEPASS"));

        // Owning the skin id "ghost_base" is enough to unlock the operator, as the last test in
        // this class also checks.
        EconomyManager.Profile.unlockedSkins.Add("ghost_base");
        Open("GHOST");
        // An owned pick changes the static index, writes it to profile.json and broadcasts index
        // 1, all from one click.
        Assert.Equal(1, NetworkMenu.SelectedSkinIndex);
        Assert.Equal(1, Saved().selectedOperatorIndex);
        Assert.Equal(1, lobby.Last());
        // GHOST's dossier lists 90 HP and 130 SP, the same values PlayerTests finds on the spawned
        // player.
        Assert.True(OnScreen("• HEALTH           : 90 HP") && OnScreen("• STAMINA          : 130 SP"));
        Assert.True(OnScreen("• Shotgun: Recoil x0.8 | Spread x0.85 | ADS x1") && OnScreen("• Pistol: Recoil x0.9"));

        Open("VIPER");
        // The pointer rests over the dossier panel, and the two scrolls move that panel before the
        // full-dossier button is clicked.
        Input.SetPointer(new Vector2(1600, 700));
        Run("scroll 1600 700 10"); Run("scroll 1600 700 10");
        Open("[ READ FULL DOSSIER ]");
        Assert.True(OnScreen("VIPER // DOSSIER") && OnScreen(Content.Operators[0].description));
        Open("CLOSE DOSSIER");
        Assert.True(OnScreen("OPERATIVE SELECTION MATRIX"));

        Open("SKINS & VARIANTS");
        Assert.True(OnScreen("SKINS & VARIANTS // VIPER (ASSAULT)"));
        Open("< BACK TO DOSSIER");
        Engine.Wait(0.5f);
        // Double-clicking an operator opens its skins page straight away.
        Run("dclick \"VIPER\""); Engine.Step(2);
        Assert.True(OnScreen("SKINS & VARIANTS // VIPER (ASSAULT)"));
        // VIPER was picked again, so the last broadcast index is back to 0.
        Assert.Equal(0, lobby.Last());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void OperatorSkinsInspectRefuseALockedVariantAndEquipAnOwnedOne()
    {
        Lobby();
        Open("OPERATORS");
        Open("SKINS & VARIANTS");
        Assert.True(OnScreen("SKIN: STANDARD [COMMON]") && OnScreen("[ CURRENTLY EQUIPPED ]"));

        // A locked skin can be inspected, but the equipped skin for VIPER stays "default".
        Run("dclick \"portrait_viper_desert\""); Engine.Step(2);
        Assert.True(OnScreen("SKIN: DESERT HAWK [EPIC]") && OnScreen("[ SKIN IS LOCKED ]"));
        Assert.Equal("default", EconomyManager.Profile.GetEquippedSkinId("VIPER"));

        EconomyManager.Profile.unlockedSkins.Add("viper_desert");
        // The step redraws the page with the skin now owned, so the EQUIP THIS SKIN button is
        // there to click.
        Engine.Step(1);
        Open("EQUIP THIS SKIN");
        Assert.True(OnScreen("[ CURRENTLY EQUIPPED ]"));
        Assert.Equal("viper_desert", Saved().GetEquippedSkinId("VIPER"));

        Engine.Wait(0.5f);
        // Double-clicking the default portrait equips it again, and the change is saved at once.
        Run("dclick \"portrait_default\""); Engine.Step(2);
        Assert.True(OnScreen("SKIN: STANDARD [COMMON]") && OnScreen("[ CURRENTLY EQUIPPED ]"));
        Assert.Equal("default", Saved().GetEquippedSkinId("VIPER"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void WeaponsSortByPowerShowTheSpecificationAndEquipASkinForNewItems()
    {
        // A Tier1 rifle is added so the RIFLE category holds two weapons; it is listed before M4
        // CARBINE.
        WeaponData carbine = ScriptableObject.CreateInstance<WeaponData>();
        carbine.itemName = "Mini Carbine"; carbine.category = WeaponCategory.Rifle; carbine.weaponTier = WeaponTier.Tier1;
        carbine.fireRate = 0.1f; carbine.damage = 20f; carbine.range = 80f;
        Menu.availableWeapons = new[] { Content.Rifle, Content.Pistol, Content.Shotgun, carbine };
        Lobby();
        Open("WEAPONS");
        int[] order = { IndexOf(">> CATEGORY: PISTOL"), IndexOf("P226 PISTOL"), IndexOf(">> CATEGORY: RIFLE"), IndexOf("MINI CARBINE"), IndexOf("M4 CARBINE"), IndexOf(">> CATEGORY: SHOTGUN") };
        // The indices must already be in ascending order, so categories run PISTOL, RIFLE,
        // SHOTGUN, with each weapon under its heading.
        Assert.Equal(order.OrderBy(i => i), order);

        Open("M4 CARBINE");
        Assert.True(OnScreen("DOSSIER: M4 CARBINE") && OnScreen("• FIRE RATE (RPM): 600 RPM") && OnScreen("• ARMOR PENETRATION: 1 AP"));

        EconomyManager.Profile.unlockedSkins.Add("m4_tiger");
        Open("WEAPON SKINS");
        Assert.True(OnScreen("WEAPON SKINS // M4 CARBINE (RIFLE)"));
        // Double-clicking an owned weapon skin equips it and saves it under the weapon's item name
        // "M4 Carbine", not its display name.
        Run("dclick \"icon_m4_tiger\""); Engine.Step(2);
        Assert.True(OnScreen("SKIN: TIGER STRIPE [RARE]") && OnScreen("[ CURRENTLY EQUIPPED ]"));
        Assert.Equal("m4_tiger", Saved().GetEquippedWeaponSkinId("M4 Carbine"));

        Open("< BACK");
        Input.SetPointer(new Vector2(1600, 950));
        Open("[ READ FULL SPECIFICATION ]");
        Assert.True(OnScreen("M4 CARBINE // SPECIFICATION") && OnScreen(Content.Rifle.description));
        Open("CLOSE DOSSIER");

        Open("< BACK TO MENU");
        Deploy();
        TacticalInventoryUI inv = UnityEngine.Object.FindFirstObjectByType<TacticalInventoryUI>();
        // The rifle can be in either equipped slot or in the backpack, so all of them are
        // searched. The equipped weapon skin follows the item into the match.
        InventoryItem rifle = new[] { inv.equippedPrimary, inv.equippedSecondary }.Concat(inv.backpackItems).First(i => i != null && i.data == Content.Rifle);
        Assert.Equal("m4_tiger", rifle.skinId);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SettingsSaveAndApplyTheDisplayAndAudioChoicesAndCancelDropsThem()
    {
        Lobby();
        Open("SETTINGS");
        // Both sliders take effect while the panel is still open, so the menu loop already plays
        // at 0.25 before anything is saved.
        SlideTo(Sliders()[9], 0.5f);
        SlideTo(Sliders()[10], 0.5f);
        Assert.True(OnScreen("INTERFACE & MENU VOLUME: 50%"));
        Assert.Equal(0.25f, AudioSystem.PlayingSources().Single(s => s.clip.name == "music_MenuLoop").volume, 2);
        Open("< CANCEL");
        Assert.False(OnScreen("SYSTEM CONFIGURATION MATRIX"));
        // CANCEL closes the panel and leaves the profile's uiVol at 1.
        Assert.Equal(1f, EconomyManager.Profile.uiVol);

        Open("SETTINGS");
        // Opening the panel again shows 100%, which shows the cancelled value was dropped rather
        // than kept in the panel.
        Assert.True(OnScreen("INTERFACE & MENU VOLUME: 100%"));
        SlideTo(Sliders()[9], 0.5f);
        Open("2. DISPLAY & GRAPHICS");
        Open("WINDOWED");
        // The second ">" is clicked twice and the first "<" once. After saving, the asserts below
        // find 2560 width and a target frame rate of 120.
        Open(">", 2);
        Open("<", 1);
        Open("RETRO CRT EFFECT");
        // This preset sets a render scale of 0.67 with FSR upscaling, which is applied to the URP
        // asset on save.
        Open("BALANCED (67%)");
        Open("VSYNC: ENABLED");
        // The last slider changes mouseSens as it moves; at its midpoint the value reads about
        // 2.55 to one decimal.
        SlideTo(Sliders().Last(), 0.5f);
        float sens = EconomyManager.Profile.mouseSens;
        Assert.Equal(2.55f, sens, 1);
        Open("ACCEPT & SAVE PROFILE");

        Assert.False(OnScreen("SYSTEM CONFIGURATION MATRIX"));
        Assert.Equal(2560, Screen.width);
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(120, Application.targetFrameRate);
        var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        Assert.Equal(0.67f, urp.renderScale, 3);
        Assert.Equal(UpscalingFilterSelection.FSR, urp.upscalingFilter);
        Assert.False(RetroTerminalVisuals.IsEffectEnabled);
        Assert.Equal(0, PlayerPrefs.GetInt("RetroVisualsEnabled", 1));

        PlayerProfileData p = Saved();
        Assert.Equal(0.5f, p.uiVol, 2);
        // The WINDOWED choice is saved as windowMode 2, and VSYNC turned off is saved as
        // vsyncCount 0.
        Assert.Equal(new[] { 2560, 1440, 120, 2, 0 }, new[] { p.resolutionWidth, p.resolutionHeight, p.targetRefreshRate, p.windowMode, p.vsyncCount });
        Assert.True(p.useFSR);
        Assert.Equal(sens, p.mouseSens);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void GameRulesChangeForTheHostAndAreBroadcastButAreReadOnlyForAClient()
    {
        Lobby();
        Open("GAME RULES");
        // Before hosting, the rules change only on this machine. Clicking the ticked ARID DESERT
        // clears its bit from a mask that starts as -1 (all bits set), which leaves 5 of the 6
        // biomes.
        Open("[ ] NO CIVILIAN CASUALTIES");
        Open("[X] ARID DESERT");
        Assert.True(NetworkMenu.ChallengeNoCivilianCasualties);
        Assert.Equal(~(1 << (int)BiomeType.AridDesert), NetworkMenu.EnabledBiomeMask);
        Assert.True(OnScreen("ACTIVE ROUTE: 5 / 6 BIOMES"));
        Open("ACCEPT & CLOSE");

        Host();
        // Registered after Host, so only the host's changes from here on are counted.
        List<int> sync = Catch("SyncMutators");
        Open("GAME RULES");
        Open("[ ] TIER 2 ONLY (MERCENARIES)");
        Open("[ ] ARID DESERT");
        Assert.True(NetworkMenu.ChallengeTier2Only);
        // Ticking ARID DESERT again sets the cleared bit back, so the mask returns to -1.
        Assert.Equal(-1, NetworkMenu.EnabledBiomeMask);
        // Each change the host makes broadcasts one SyncMutators message: two changes so far, two
        // messages.
        Assert.Equal(2, sync.Count);
        Open("ACCEPT & CLOSE");
        // This toggle is clicked from the lobby after the rules panel closes, and it sends a third
        // broadcast.
        Open("[ ] SURVIVAL MODE (GATE KEEPER)");
        Assert.True(NetworkMenu.IsGateKeeperMode);
        Assert.Equal(3, sync.Count);

        // After shutdown the same menu is used as a client, where the rules panel only displays
        // the host's values.
        NetworkManager.Singleton.Shutdown();
        Engine.Step(2);
        Lobby();
        NetworkManager.Singleton.StartClient();
        Engine.Step(2);
        Open("GAME RULES");
        Assert.True(OnScreen("RULES ARE SET BY THE HOST // READ ONLY"));
        Open("[ ] PERPETUAL NIGHT");
        // A client's click leaves the mutator unchanged.
        Assert.False(NetworkMenu.MutatorPerpetualNight);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void StatsPanelShowsTheLifetimeRecordLoadedFromStatsJson()
    {
        // An earlier run's deployments, shots, distance, downs and death, saved to stats.json.
        PlayerStatsManager.RecordDeployment("GHOST");
        // Two of the three shots are with the M4, which makes it the most fired weapon with a
        // count of 2.
        PlayerStatsManager.RecordShot("M4 Carbine"); PlayerStatsManager.RecordShot("M4 Carbine"); PlayerStatsManager.RecordShot("P226 Pistol");
        // 1234.4 metres appears as "1,234 M", with a thousands separator and no fraction.
        PlayerStatsManager.RecordDistance(1234.4f);
        PlayerStatsManager.RecordDown();
        PlayerStatsManager.RecordDeath();
        Assert.True(File.Exists(Path.Combine(DataPath, "stats.json")));
        // The records are loaded back from the file, so the panel shows what was saved.
        PlayerStatsManager.LoadStats();

        Lobby();
        Open("STATS");
        Assert.True(OnScreen("OPERATIVE SERVICE RECORD"));
        // Each row's value is the element drawn right after its title.
        string Row(string title) { int i = IndexOf(title); return GUISystem.Screen[i + 1].text; }
        Assert.Equal(new[] { "1", "1,234 M", "3", "1", "1" }, new[] { Row("DEPLOYMENTS"), Row("DISTANCE COVERED"), Row("ROUNDS FIRED"), Row("TIMES DOWNED"), Row("KIA") });
        Assert.Equal("GHOST (1)", Row("FAVOURITE OPERATOR"));
        Assert.Equal("M4 CARBINE (2)", Row("MOST FIRED WEAPON"));

        Open("CLOSE");
        Assert.False(PlayerStatsManager.IsOpen);
        Assert.False(OnScreen("OPERATIVE SERVICE RECORD"));
        // After the panel closes, the STATS button can be clicked again.
        Assert.False(GUISystem.Screen.Single(e => e.text == "STATS").disabled);
    }

    [Fact]
    public void ExitQuitsTheProgram()
    {
        Lobby();
        // No step follows the click: the quit request is made within the click itself.
        Click("EXIT");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void MenuSoundsPlayOnceAtTheUiVolumeAndTheLoopStopsInAMatch()
    {
        // Set before the lobby opens, so the menu's volumes come from these values once SETTINGS
        // reloads them.
        EconomyManager.Profile.uiVol = 0.4f;
        EconomyManager.Profile.worldEnvVol = 0.6f;
        Lobby();
        Open("SETTINGS"); // reloads the menu's volumes from the profile
        Open("< CANCEL");
        // The pointer is parked away from any button, so the next move counts as entering WEAPONS.
        Input.SetPointer(new Vector2(10, 500));
        Engine.Step(1);

        Input.SetPointer(CommandShell.Find("WEAPONS").rect.center);
        Engine.Step(1);
        // Entering a button plays one hover sound at uiVol, 0.4.
        Assert.Equal(new[] { ("ui_MenuHover", 0.4f) }, AudioSystem.OneShots.Select(o => (o.clip.name, o.volume)));
        Engine.Step(1);
        // One step later, with the pointer still over the button, nothing plays: the hover sound
        // fires only on entry.
        Assert.Empty(AudioSystem.OneShots);
        Click("WEAPONS");
        Assert.Equal(new[] { ("ui_MenuClick", 0.4f) }, AudioSystem.OneShots.Select(o => (o.clip.name, o.volume)));

        AudioSource loop = AudioSystem.PlayingSources().Single(s => s.clip.name == "music_MenuLoop");
        Assert.True(loop.loop);
        // The loop's volume is the menu's menuLoopVolumeMod times worldEnvVol, which is 0.6 here.
        Assert.Equal(Menu.menuLoopVolumeMod * 0.6f, loop.volume, 3);

        Engine.Step(2);
        Open("< BACK TO MENU");
        Deploy();
        // The same AudioSource stops playing once the match begins.
        Assert.False(loop.isPlaying);
    }

    [Fact]
    public void UnlockChecksAndTierListsFollowTheProfileAndTheWeapons()
    {
        NetworkMenu menu = Menu;
        SkinData viper = Content.Operators[0], ghost = Content.Operators[1];
        // VIPER counts as unlocked with nothing owned. GHOST is unlocked by either the id "GHOST"
        // or "ghost_base", and a fresh SkinData counts as unlocked.
        Assert.True(menu.IsOperatorUnlocked(viper));
        Assert.False(menu.IsOperatorUnlocked(ghost));
        EconomyManager.Profile.unlockedSkins.Add("GHOST");
        Assert.True(menu.IsOperatorUnlocked(ghost));
        EconomyManager.Profile.unlockedSkins.Clear();
        EconomyManager.Profile.unlockedSkins.Add("ghost_base");
        Assert.True(menu.IsOperatorUnlocked(ghost));
        Assert.True(menu.IsOperatorUnlocked(ScriptableObject.CreateInstance<SkinData>()));

        WeaponData locked = ScriptableObject.CreateInstance<WeaponData>();
        locked.itemName = "AK Gold";
        locked.skins = new List<WeaponSkinVariant> { new WeaponSkinVariant { skinId = "ak_gold" } };
        // The rifle is unlocked with nothing owned. The "AK Gold" weapon is unlocked by either its
        // skin variant id or its item name.
        Assert.True(menu.IsWeaponUnlocked(Content.Rifle));
        Assert.False(menu.IsWeaponUnlocked(locked));
        EconomyManager.Profile.unlockedSkins.Add("ak_gold");
        Assert.True(menu.IsWeaponUnlocked(locked));
        EconomyManager.Profile.unlockedSkins.Clear();
        EconomyManager.Profile.unlockedSkins.Add("AK Gold");
        Assert.True(menu.IsWeaponUnlocked(locked));

        // With the menu's own weapon list, each tier list holds exactly one weapon.
        Assert.Equal(new[] { Content.Pistol }, menu.GetWeaponsForTier1());
        Assert.Equal(new[] { Content.Rifle }, menu.GetWeaponsForTier2());
        Assert.Equal(new[] { Content.Shotgun }, menu.GetWeaponsForTier3());
    }
}
