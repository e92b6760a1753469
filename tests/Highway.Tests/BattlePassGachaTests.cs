/*
 * Drives the battle pass catalog, its reward dossier and the gacha widget and terminal through the
 * lobby screen by clicks, key presses and stepped frames, then checks money, passes, rewards and
 * skins twice: live in EconomyManager.Profile and again as read back from profile.json under
 * DataPath. Lobby seeds the profile before the first lobby frame. Press and DoubleClick each step
 * frames after their input so the next assertion sees the screen drawn after it was handled.
 * SpinUntilAllClaimed works through a banner spin by spin, and the last test calls
 * GachaRoller.Roll directly, without any screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

/// The battle pass and the gacha terminal, driven from the lobby as a player would.
public class BattlePassGachaTests : SceneTest
{
    /// <summary>
    /// The live profile; Saved() rereads the file instead, so a test can tell a change that was
    /// made from one that was also written to disk.
    /// </summary>
    private static PlayerProfileData P => EconomyManager.Profile;

    private PlayerProfileData Saved()
    {
        return JsonUtility.FromJson<PlayerProfileData>(File.ReadAllText(Path.Combine(DataPath, "profile.json")));
    }

    private static void Lobby(int money, params string[] owned)
    {
        // Money and owned skins are set after the key press and before the single step, so the
        // first lobby frame already draws from them.
        Key(KeyCode.Space);
        P.totalMoney = money;
        P.unlockedSkins.AddRange(owned);
        Engine.Step(1);
    }

    /// <summary>
    /// Two frames pass after the click, so the assertions that follow see the screen as redrawn
    /// after the click was handled.
    /// </summary>
    private static void Press(string text, int n = 1) { Click(text, n); Engine.Step(2); }

    private static void DoubleClick(string text)
    {
        // The dclick command takes screen coordinates; clicking the element's centre hits it
        // whatever its size, and the invariant format keeps a dot as the decimal mark under any
        // culture.
        Vector2 c = CommandShell.Find(text).rect.center;
        CommandShell.Execute(FormattableString.Invariant($"dclick {c.x} {c.y}"), TextWriter.Null);
        Engine.Step(1);
    }

    /// <summary>
    /// Counts only elements whose text matches exactly, so "CLAIMED ✓" does not also count "100%
    /// CLAIMED".
    /// </summary>
    private static int Count(string text) { return GUISystem.Screen.FindAll(e => e.text == text).Count; }

    // Spins until the banner is fully claimed; each spin costs spinCost and a duplicate's refund
    // shown in the popup is the money it pays back. Returns how many duplicates came up.
    private static int SpinUntilAllClaimed()
    {
        int duplicates = 0;
        // At most 200 spins, so the loop ends even if the spin button never goes away.
        for (int i = 0; i < 200 && OnScreen("SPIN REQUISITION"); i++)
        {
            int before = P.totalMoney;
            int owned = P.unlockedSkins.Count;
            Press("SPIN REQUISITION");
            // The money a spin pays back, with the cost fixed at 1000: from 5000, a duplicate
            // paying 1500 leaves 5500, and 5500 - (5000 - 1000) = 1500; a new item leaves 4000,
            // giving 0.
            int refund = P.totalMoney - (before - 1000);
            Assert.True(OnScreen("SUPPLY CRATE UNLOCKED // ACQUIRED"));
            if (OnScreen("DUPLICATE REQUISITION DETECTED"))
            {
                duplicates++;
                Assert.True(refund > 0 && OnScreen($"+${refund:N0}"));
                Assert.Equal(owned, P.unlockedSkins.Count);
            }
            else
            {
                Assert.Equal(0, refund);
                Assert.True(OnScreen("NEW UNIQUE ITEM UNLOCKED"));
                Assert.Equal(owned + 1, P.unlockedSkins.Count);
            }
            // The result popup must be dismissed before the next spin.
            Press("CLAIM & CONTINUE");
        }
        return duplicates;
    }

    [Fact]
    public void BattlepassCatalogBuysThePassOnlyWithEnoughMoney()
    {
        Lobby(1000);
        Press("BATTLEPASS");
        Assert.True(OnScreen("SEASON 1: DESERT APOCALYPSE"));
        Assert.True(OnScreen("STATUS: 🔒 LOCKED"));

        // With 1000 of the 1500 needed, the purchase does nothing: money and passes stay as they
        // were.
        Press("BUY WARBOND ($1500)");
        Assert.Equal(1000, P.totalMoney);
        Assert.Empty(P.unlockedBattlePasses);

        Press("INSPECT REWARDS");
        Assert.True(OnScreen("[ WARBOND NOT PURCHASED - REWARDS LOCKED ]"));
        Assert.Equal(3, Count("LOCKED 🔒"));
        // Without the pass, double-clicking the first reward claims nothing.
        DoubleClick("#01");
        Assert.Empty(P.unlockedRewards);

        P.totalMoney = 2000;
        // 2000 - 1500 leaves 500, and both the pass and the new balance must already be on disk.
        Press("BUY BATTLEPASS ($1500)");
        Assert.Equal(500, P.totalMoney);
        Assert.Equal(new List<string> { "BP_SEASON_1" }, Saved().unlockedBattlePasses);
        Assert.Equal(500, Saved().totalMoney);
        // Once the pass is owned, reward #01 offers its claim at $500.
        Assert.True(OnScreen("CLAIM: $500"));

        // A pass with no rewards, like the default one Awake adds, inspects and goes back.
        UnityEngine.Object.FindFirstObjectByType<BattlePassUI>().battlePasses.Add(new BattlePassData { passId = "BP_EMPTY", passTitle = "EMPTY PASS" });
        Press("< BACK TO CATALOG");
        Press("INSPECT REWARDS");
        Assert.True(OnScreen("[ WARBOND NOT PURCHASED - REWARDS LOCKED ]"));
        // The (empty) 420 px dossier panel stands right of the reward tray, not inside it.
        Assert.Contains(GUISystem.Screen, e => e.kind == "texture" && e.rect.width == 420f && e.rect.x == 1430f);
        Press("< BACK TO CATALOG");
        Assert.True(OnScreen("INSPECT REWARDS"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void RewardsAreClaimedInOrderByDoubleClickOrButton()
    {
        Lobby(5000);
        P.unlockedBattlePasses.Add("BP_SEASON_1");
        Press("BATTLEPASS");
        Press("INSPECT REWARDS");
        Assert.True(OnScreen("DOSSIER // REWARD #01"));

        // Rewards go in order: #03 is refused while #01 is unclaimed.
        DoubleClick("#03");
        Assert.True(OnScreen("[ UNLOCK PREVIOUS REWARD FIRST ]"));
        Assert.Empty(P.unlockedRewards);

        DoubleClick("#01");
        // 5000 - 500 for reward #01; both the reward id and the skin it grants are saved.
        Assert.Equal(4500, P.totalMoney);
        Assert.Equal(new List<string> { "BP1_M4_TIGER" }, Saved().unlockedRewards);
        Assert.Equal(new List<string> { "m4_tiger" }, Saved().unlockedSkins);
        // After #01, the next reward shows its $800 price and #03 stays locked.
        Assert.True(OnScreen("CLAIMED ✓") && OnScreen("CLAIM: $800") && OnScreen("LOCKED 🔒"));

        Press("#02");
        Assert.True(OnScreen("TYPE: OPERATIVE SKIN (VIPER)"));
        Press("[ ] SHOW DETAILED STATS");
        Assert.True(OnScreen("--- BIOMETRICS ---"));
        // 4500 - 800 = 3700, and the Viper skin is appended after the M4 one.
        Press("CLAIM REWARD ($800)");
        Assert.Equal(3700, Saved().totalMoney);
        Assert.Equal(new List<string> { "m4_tiger", "viper_desert" }, Saved().unlockedSkins);
        Assert.Equal(2, Count("CLAIMED ✓"));
        Assert.True(OnScreen("CLAIM: $1200"));

        Press("< BACK TO CATALOG");
        // The catalog counts claimed rewards against the pass total.
        Assert.True(OnScreen("REWARDS CLAIMED: 2 / 3"));
        Press("[X] EXIT TO MENU");
        Assert.False(BattlePassUI.IsOpen);
        Assert.True(OnScreen("VIEW LOTS >"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void GachaWidgetCyclesBannersAndTheTerminalShowsTheirLots()
    {
        // Owning all three skins of the banner makes the widget show it as fully claimed; removing
        // one brings the price back.
        Lobby(0, "ghost_base", "m870_rust", "ghost_night");
        Assert.True(OnScreen("SUPPLY REQUISITION // REQUISITION"));
        Assert.True(OnScreen("100% CLAIMED"));
        P.unlockedSkins.Remove("ghost_night");
        Engine.Step(1);
        Assert.True(OnScreen("COST: $1,000"));

        // A second banner, with an empty loot pool.
        GachaUI gacha = UnityEngine.Object.FindFirstObjectByType<GachaUI>();
        GachaBannerData market = ScriptableObject.CreateInstance<GachaBannerData>();
        market.bannerTitle = "Black Market";
        gacha.allBanners = new[] { gacha.allBanners[0], market };
        // The widget turns to the next banner about six seconds on: still on the first at 5.9 s,
        // on the new one by 6.1 s.
        Engine.Wait(5.9f);
        Assert.True(OnScreen("SUPPLY REQUISITION // REQUISITION"));
        Engine.Wait(0.2f);
        Assert.True(OnScreen("SUPPLY REQUISITION // BLACK MARKET"));

        // The terminal opens on the banner the widget shows, here the Black Market with no lots.
        Press("VIEW LOTS >");
        Assert.True(OnScreen("[ PROGRESS: 0 / 0 UNLOCKED ]"));
        Assert.Empty(Engine.Exceptions);
        Press("REQUISITION");
        // Two of the three skins are owned, since ghost_night was removed above.
        Assert.True(OnScreen("[ PROGRESS: 2 / 3 UNLOCKED ]"));
        // Rarest first: Legendary, Epic, Rare.
        Rect owl = CommandShell.Find("NIGHT OWL").rect, ghost = CommandShell.Find("OPERATOR GHOST").rect, rust = CommandShell.Find("RUST BUCKET M870").rect;
        Assert.True(owl.x < ghost.x && ghost.x < rust.x);
        // Owned lots show what a duplicate would pay back.
        Assert.True(OnScreen("DUP: +$1,500"));
        Assert.Equal(2, Count("CLAIMED ✓"));
        Assert.True(OnScreen("DOSSIER // REQUISITION #01"));

        Press("#03");
        Assert.True(OnScreen("TYPE: WEAPON SKIN (M870 SHOTGUN)"));
        Press("[ ] SHOW DETAILED STATS");
        Assert.True(OnScreen("--- TACTICAL SPECS ---"));
        Press("[X] EXIT TO MENU");
        Assert.False(GachaUI.IsOpen);

        // An empty slot gets no tab and the widget skips it; the terminal opened there (IsOpen is
        // shared with outside code) or on a banner without a pool shows no lots.
        market.lootPool = null;
        gacha.allBanners = new[] { gacha.allBanners[0], market, null };
        Engine.Wait(12.2f);
        Assert.False(OnScreen("SUPPLY REQUISITION //"));
        GachaUI.IsOpen = true;
        Engine.Step(2);
        Assert.True(OnScreen("[ PROGRESS: 0 / 0 UNLOCKED ]"));
        // Both the Black Market tab and the terminal's own opening show no lots for a banner whose
        // pool is null.
        Press("BLACK MARKET");
        Assert.True(OnScreen("[ PROGRESS: 0 / 0 UNLOCKED ]"));
        Press("[X] EXIT TO MENU");
        Assert.False(GachaUI.IsOpen);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SpinTakesTheCostAndShowsTheResult()
    {
        Lobby(1500);
        Press("VIEW LOTS >");
        // 1500 - 1000 leaves 500, and the single new skin is saved.
        Press("SPIN REQUISITION");
        Assert.True(OnScreen("NEW UNIQUE ITEM UNLOCKED"));
        Assert.Equal(500, Saved().totalMoney);
        Assert.Single(Saved().unlockedSkins);

        // The "ACQUIRED" notice lasts about five seconds: still up at 4.9 s, gone by 5.1 s.
        Engine.Wait(4.9f);
        Assert.True(OnScreen("ACQUIRED: "));
        Engine.Wait(0.2f);
        Assert.False(OnScreen("ACQUIRED: "));
        // 500 is less than one spin, so the button is disabled; raising the money enables it on
        // the next frame.
        Assert.True(CommandShell.Find("SPIN REQUISITION").disabled);

        P.totalMoney = 100000;
        Engine.Step(1);
        Assert.False(CommandShell.Find("SPIN REQUISITION").disabled);
        // Enough money to spin until every lot is owned; the live and saved balances must then
        // agree.
        SpinUntilAllClaimed();
        Assert.True(OnScreen("[ ALL REWARDS CLAIMED ✓ ]"));
        Assert.Equal(P.totalMoney, Saved().totalMoney);
        Assert.Equal(3, Saved().unlockedSkins.Count);

        Press("[X] EXIT TO MENU");
        Assert.True(OnScreen("100% CLAIMED"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void WonAndClaimedSkinsShowAsOwnedInTheSkinsViews()
    {
        Lobby(100000);
        P.unlockedBattlePasses.Add("BP_SEASON_1");
        Press("BATTLEPASS");
        Press("INSPECT REWARDS");
        DoubleClick("#01");
        Press("[X] EXIT TO MENU");
        Press("VIEW LOTS >");
        SpinUntilAllClaimed();
        Press("[X] EXIT TO MENU");

        Press("WEAPONS");
        Press("WEAPON SKINS");
        // The M4 tiger skin came from battle pass reward #01, the night Ghost portrait from the
        // gacha; both must now be equippable.
        Press("icon_m4_tiger");
        Assert.True(OnScreen("EQUIP THIS SKIN"));
        Press("< BACK");
        Press("< BACK TO MENU");

        Press("OPERATORS");
        Press("GHOST");
        Press("SKINS & VARIANTS");
        Press("portrait_ghost_night");
        Assert.True(OnScreen("EQUIP THIS SKIN"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void RollPicksByRarityWeightAndRefundsDuplicates()
    {
        WeaponData rifle = ScriptableObject.CreateInstance<WeaponData>();
        rifle.itemName = "Test Rifle";
        SkinData op = ScriptableObject.CreateInstance<SkinData>();
        op.operatorName = "TEST OP";
        GachaBannerData banner = ScriptableObject.CreateInstance<GachaBannerData>();
        banner.lootPool = new List<GachaItemEntry>
        {
            new GachaItemEntry { rarity = SkinRarity.Common, targetWeapon = rifle },
            new GachaItemEntry { rarity = SkinRarity.Exotic, targetOperator = op }
        };
        // Roll is called with no money at all, so the final balance is made of refunds only: the
        // roll itself charges nothing.
        P.totalMoney = 0;
        P.unlockedSkins.Clear();

        int common = 0, exotic = 0;
        for (int i = 0; i < 2040; i++)
        {
            GachaRoller.SpinResult r = GachaRoller.Roll(banner);
            if (r.entry.rarity == SkinRarity.Common) common++; else exotic++;
        }
        // Common 50 to Exotic 1: about 40 exotic rolls in 2040.
        Assert.InRange(exotic, 15, 80);
        // Each item unlocks once, under the weapon's itemName or the operator's operatorName, and
        // Roll saves the profile itself.
        Assert.Equal(2, Saved().unlockedSkins.Count);
        Assert.Contains("Test Rifle", Saved().unlockedSkins);
        Assert.Contains("TEST OP", Saved().unlockedSkins);
        // The first roll of each rarity is new and pays nothing; every later one refunds 100 for
        // the Common and 3000 for the Exotic, e.g. 2000 commons and 40 exotics give 100 * 1999 +
        // 3000 * 39.
        Assert.Equal(100 * (common - 1) + 3000 * (exotic - 1), Saved().totalMoney);
    }
}
