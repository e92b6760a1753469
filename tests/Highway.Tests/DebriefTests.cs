/*
 * Drives the main scene through whole matches and checks how they end: the statics on
 * MatchDebriefManager that count shots, meds, distance and kills, the collection of every player's
 * report with its stars, MVP and bonus, the text of the debrief screen, and the quit and redeploy
 * buttons. Each test starts from SceneTest's freshly loaded scene with the game's statics
 * restored. Deploy hosts a match and keeps the local PlayerCombat. A match is then ended either by
 * setting PlayerCombat.IsMatchLost or by GrenadeAtOwnFeet. Counters can be set directly before the
 * end because they are plain statics.
 */
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// Match end: the match counters, the reports and awards, the debrief screen, quit and redeploy.
public class DebriefTests : SceneTest
{

    /// <summary>
    /// The local player's PlayerCombat; Deploy sets it, so tests that read it must call Deploy
    /// first.
    /// </summary>
    PlayerCombat combat;

    static NetworkManager Net { get { return NetworkManager.Singleton; } }
    static int Money { get { return EconomyManager.Profile.totalMoney; } }

    /// <summary>
    /// Space, OPEN LOBBY and DEPLOY SQUAD host a match; the 1.5 s wait lets the local player object
    /// spawn before it is looked up through the spawn manager.
    /// </summary>
    void Deploy()
    {
        Key(KeyCode.Space);
        Click("OPEN LOBBY");
        Engine.Step(2);
        Click("DEPLOY SQUAD");
        Engine.Wait(1.5f);
        combat = Net.SpawnManager.GetLocalPlayerObject().GetComponent<PlayerCombat>();
    }

    // A grenade thrown at the player's own feet.
    void GrenadeAtOwnFeet()
    {
        // A large downward mouse delta tilts the aim down; two steps apply it before G throws, and
        // the 4 s wait lets the grenade go off and the debrief appear.
        Input.SetMouseDelta(new Vector2(0f, -2000f));
        Engine.Step(2);
        Key(KeyCode.G);
        Engine.Wait(4f);
    }

    [Fact]
    public void ShotsAndMedsFeedTheMatchCounters()
    {
        Deploy();
        // One left click fires one round, counted both in the total and under the weapon's name.
        CommandShell.Click(new Vector2(960f, 540f), 0);
        Assert.Equal(1, MatchDebriefManager.MatchBulletsFired);
        Assert.Equal(1, MatchDebriefManager.MatchWeaponShots["M4 Carbine"]);

        // HP is lowered to 50 before key 4 is pressed; that use then counts as one med.
        combat.currentHP.Value = 50f;
        Key(KeyCode.Alpha4);
        Assert.Equal(1, MatchDebriefManager.MatchRevivesAndMeds);

        // Another player's object spawning mid-match leaves the local counters alone.
        Object.Instantiate(Net.NetworkConfig.PlayerPrefab, new Vector3(3f, 0f, 0f), Quaternion.identity);
        // One step gives the new player object its first frame, so anything it does on start would
        // already show in the counters.
        Engine.Step(1);
        Assert.Equal(1, MatchDebriefManager.MatchBulletsFired);
        Assert.Equal(1, MatchDebriefManager.MatchRevivesAndMeds);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void LosingCollectsEveryReportThenAwardsStarsMvpAndPaysTheBonusOnce()
    {
        Deploy();
        PlayerCombat mate = AddTeammate(new Vector3(3f, 0f, 0f));
        // The squad walks past 200 m in well under 45 s.
        combat.transform.position += Vector3.forward * 260f;
        Engine.Step(2);
        // The host's own numbers are set directly: 60 rounds, 260 m and 3 kills, against the
        // mate's 5 kills, 100 m, 2 meds and 1500 spent.
        MatchDebriefManager.MatchBulletsFired = 60;
        MatchDebriefManager.MatchDistance = 260f;
        MatchDebriefManager.MatchKills = 3;
        int before = Money;

        PlayerCombat.IsMatchLost.Value = true;
        Engine.Step(1);
        // The host's report waits for client 1's.
        Assert.False(MatchDebriefManager.DebriefReady);
        Assert.Empty(MatchDebriefManager.SquadReports);

        // With client 1's report in, every report is present, so the debrief is built; 260 m
        // clears the 200 m minimum.
        mate.GetComponent<MatchDebriefManager>().SubmitMatchReportServerRpc(new MatchPlayerReport
        {
            clientId = 1, callsign = "MATE", operativeName = "GHOST", kills = 5, distanceWalked = 100f, revivesAndMeds = 2, moneySpent = 1500, favoriteWeapon = "P226 Pistol"
        });
        Assert.True(MatchDebriefManager.DebriefReady && MatchDebriefManager.SquadQualified);
        MatchPlayerReport me = MatchDebriefManager.SquadReports.Find(r => r.clientId == 0);
        MatchPlayerReport other = MatchDebriefManager.SquadReports.Find(r => r.clientId == 1);
        // The host: bullets, distance and ironclad (no downs past 200 m); the mate takes the kills.
        Assert.True(me.wonBullets && me.wonDistance && me.wonDowns && !me.wonKills && !me.wonMeds && !me.wonMoney);
        Assert.True(other.wonKills && other.wonMeds && other.wonMoney && !other.wonDistance && !other.wonDowns);
        // Each gets three stars: host bullets, distance and downs; mate kills, meds and money.
        Assert.Equal(3, me.totalStarsWon);
        Assert.Equal(3, other.totalStarsWon);
        // A tie in stars goes to the first report.
        Assert.True(me.isOverallMVP && !other.isOverallMVP);
        // Only the host's 25000 goes to this machine's money, and profile.json in the test data
        // folder holds the same total.
        Assert.Equal(25000, me.totalBonusEarned);
        Assert.Equal(15000, other.totalBonusEarned);
        Assert.Equal(before + 25000, Money);
        Assert.Equal(before + 25000, JsonUtility.FromJson<PlayerProfileData>(System.IO.File.ReadAllText(System.IO.Path.Combine(DataPath, "profile.json"))).totalMoney);

        // A second broadcast pays nothing more.
        MatchDebriefManager.Instance.OnMatchEnded();
        // Ending again and resubmitting the same report leaves the money at before plus 25000.
        mate.GetComponent<MatchDebriefManager>().SubmitMatchReportServerRpc(other);
        Assert.Equal(before + 25000, Money);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TheDebriefShowsTheCardsTheQualificationAndThePersonalBest()
    {
        // A stored best of 321 m is what the debrief prints as PERSONAL BEST.
        EconomyManager.Profile.maxDistanceRecord = 321f;
        Deploy();
        CommandShell.Click(new Vector2(960f, 540f), 0);
        // 45 s of match time qualifies the squad even though it walked 0 m.
        Engine.Wait(45f);
        GrenadeAtOwnFeet();

        Assert.True(PlayerCombat.IsMatchLost.Value);
        // One round fired from the M4, no kills, no meds and no awards, each text checked on its
        // own so a failure names the missing one.
        foreach (var t in new[] { "SQUAD ELIMINATED // AFTER ACTION DEBRIEFING", "SECTOR DISTANCE: 0 M  |  PERSONAL BEST: 321 M", "[ MISSION QUALIFIED: HONORS ACTIVE ]",
            "CALLSIGN: OPERATIVE", "(YOU)", "OP: VIPER", "1 RNDS", "M4 CARBINE", "0 KILLS", "0 TIMES", "★ 0 AWARDS", "+$0", "QUIT TO LOBBY", "REDEPLOY NEXT SEED" })
            Assert.True(OnScreen(t), t);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TimeInTheLobbyDoesNotQualifyTheSquad()
    {
        Key(KeyCode.Space);
        Click("OPEN LOBBY");
        // 50 s spent in the lobby do not count, so even 60 rounds earn no stars and no money.
        Engine.Wait(50f);
        Click("DEPLOY SQUAD");
        Engine.Wait(1.5f);
        MatchDebriefManager.MatchBulletsFired = 60;
        int before = Money;
        GrenadeAtOwnFeet();

        Assert.False(MatchDebriefManager.SquadQualified);
        Assert.True(OnScreen("[ DISQUALIFIED: MINIMUM SECTOR DISTANCE (200M) NOT REACHED ]"));
        Assert.True(OnScreen("[ REWARDS DISABLED: NOT QUALIFIED ]"));
        Assert.Equal(0, MatchDebriefManager.SquadReports[0].totalStarsWon);
        Assert.Equal(before, Money);
    }

    [Fact]
    public void RedeployHostsANewSeedAndQuitReturnsToTheMenu()
    {
        Deploy();
        GrenadeAtOwnFeet();
        LoadingScreen loading = LoadingScreen.Instance;
        HighwayManager oldWorld = HighwayManager.Instance;
        Click("REDEPLOY NEXT SEED");
        // Redeploy sets AutoHostNext and puts the loading screen up.
        Assert.True(NetworkMenu.AutoHostNext);
        Assert.True(OnScreen("TERMINATING SECURE CONNECTION..."));
        // The loading screen stays up until the scene loads again.
        while (oldWorld != null)
        {
            Assert.True(OnScreen("TERMINATING SECURE CONNECTION...") || OnScreen("GENERATING NEW WORLD SEED..."));
            Engine.Step(1);
        }
        // The same loading screen survives the scene reload.
        Assert.Same(loading, LoadingScreen.Instance);
        Engine.Step(2);
        // After the reload AutoHostNext is used up: the host is running again, the match is not
        // lost and no restart runner is left.
        Assert.False(NetworkMenu.AutoHostNext);
        Assert.True(Net.IsHost);
        Assert.False(PlayerCombat.IsMatchLost.Value);
        Assert.True(OnScreen("DEPLOY SQUAD"));
        Assert.Empty(Object.FindObjectsByType<PlayerHUD.RestartSequenceRunner>(FindObjectsSortMode.None));

        Click("DEPLOY SQUAD");
        Engine.Wait(1.5f);
        GrenadeAtOwnFeet();
        // Quit shows the return message for a moment, then stops networking and shows the title
        // screen.
        Click("QUIT TO LOBBY");
        Engine.Wait(1.6f);
        Assert.True(OnScreen("RETURNING TO MIL-TEC OS ROOT..."));
        Engine.Wait(0.5f);
        Assert.False(Net.IsListening);
        Assert.False(NetworkMenu.AutoHostNext);
        Assert.True(OnScreen("PRESS ANY KEY OR CLICK TO START"));
        Assert.False(OnScreen("RETURNING TO MIL-TEC OS ROOT..."));
        Assert.Empty(Engine.Exceptions);
    }
}
