/*
 * Runs the network menu's title and lobby flow in one process: hosting, joining by address, named
 * lobby messages, deployment, the loading screen and the escape menu. Reflection reads the
 * handlers the menu registered on NetworkManager's CustomMessagingManager. The tests hand those
 * handlers bytes as if they came from another client, so lobby logic runs without a second peer.
 * Persisted counters are read back from stats.json. Each test ends by asserting that the engine
 * recorded no exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// Host, join by IP, deploy, loading screen, escape menu, return to lobby.
public class LobbyTests : SceneTest
{

    static NetworkManager Net { get { return NetworkManager.Singleton; } }
    /// <summary>
    /// Looked up on every access, so it finds the menu of whatever scene is loaded now.
    /// </summary>
    static NetworkMenu Menu { get { return UnityEngine.Object.FindFirstObjectByType<NetworkMenu>(); } }
    /// <summary>
    /// True when the drawn element with that text is not marked disabled.
    /// </summary>
    static bool Enabled(string text) { return !CommandShell.Find(text).disabled; }

    // The handlers the menu registered on the current CustomMessagingManager.
    static Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate> Handlers()
    {
        // Reads the private handler table of the current messaging manager by reflection. After a
        // restart it holds whatever the menu registered anew.
        return Get<Dictionary<string, CustomMessagingManager.HandleNamedMessageDelegate>>(Net.CustomMessagingManager, "m_Handlers");
    }

    // Hands the bytes a sender wrote to the named handler, as the transport would from that sender.
    static void Deliver(string name, ulong sender, FastBufferWriter w)
    {
        // Builds a reader over the written bytes through a non-public constructor, then calls the
        // named handler with the given sender id. An unregistered name throws from the dictionary
        // lookup.
        var reader = (FastBufferReader)Activator.CreateInstance(typeof(FastBufferReader), Any, null, new object[] { w.ToArray() }, null);
        Handlers()[name](sender, reader);
    }

    /// <summary>
    /// Space leaves the title, and one frame after OPEN LOBBY the host is running.
    /// </summary>
    static void Host() { Key(KeyCode.Space); Click("OPEN LOBBY"); Engine.Step(1); }
    static void Deploy() { Click("DEPLOY SQUAD"); Engine.Wait(1.5f); }
    static void OpenEscMenu() { Key(KeyCode.Tab); Engine.Step(1); Click("MENU"); }

    PlayerStatsData Stats() { return JsonUtility.FromJson<PlayerStatsData>(File.ReadAllText(Path.Combine(DataPath, "stats.json"))); }

    [Fact]
    public void OpenLobbyHostsSpawnsAndShowsDeploy()
    {
        Key(KeyCode.Space);
        Click("OPEN LOBBY");
        Assert.True(OnScreen("> INITIALIZING TACTICAL HOST..."));
        Engine.Step(1);

        Assert.True(Net.IsHost);
        Assert.NotNull(Net.SpawnManager.GetLocalPlayerObject());
        Assert.True(HighwayManager.Instance.IsSpawned);
        Assert.Contains("StartMatch", Handlers().Keys);
        Assert.Contains("ReturnLobby", Handlers().Keys);
        Assert.Contains("UpdateSkin", Handlers().Keys);
        // The host's own entry sits under client id 0 and holds the selected skin.
        Assert.Equal(NetworkMenu.SelectedSkinIndex, Get<Dictionary<ulong, int>>(Menu, "_lobbySkins")[0]);
        Assert.False(OnScreen("> INITIALIZING TACTICAL HOST..."));
        Assert.True(Enabled("DEPLOY SQUAD"));
        Assert.False(OnScreen("OPEN LOBBY"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void LobbyMessagesCarryTheirBytesAndDuplicatesBlockDeploy()
    {
        Host();
        var sent = new Dictionary<string, FastBufferReader>();
        // These handlers replace the menu's on the host, so each broadcast the host receives is
        // stored for replay into a client below.
        Net.CustomMessagingManager.RegisterNamedMessageHandler("SyncLobby", (s, r) => sent["SyncLobby"] = r);
        Net.CustomMessagingManager.RegisterNamedMessageHandler("SyncMutators", (s, r) => sent["SyncMutators"] = r);

        // Client 1 picks the host's operator: UpdateSkin is the int its SendSkinUpdate writes.
        var w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(NetworkMenu.SelectedSkinIndex);
        Deliver("UpdateSkin", 1, w);
        Engine.Step(1);
        // Client 1 now has the same skin as the host, so the lobby shows the duplicate error and
        // disables deploy.
        Assert.True(OnScreen("ERROR: DUPLICATE OPERATORS!"));
        Assert.False(Enabled("DEPLOY SQUAD"));

        NetworkMenu.ChallengeTier2Only = true; NetworkMenu.IsGateKeeperMode = true; NetworkMenu.MutatorPerpetualNight = true; NetworkMenu.EnabledBiomeMask = 5;
        Menu.BroadcastMutatorsState();
        FastBufferReader lobby = sent["SyncLobby"], rules = sent["SyncMutators"];
        // The lobby snapshot is 4 + 2 × 12 = 28 bytes. The 12 per entry matches an 8-byte client
        // id plus a 4-byte skin index for each of the two clients.
        Assert.Equal(4 + 2 * 12, lobby.Length);
        Assert.Equal(10 + 4, rules.Length);

        // A client reads both snapshots back.
        NetworkMenu.ChallengeTier2Only = NetworkMenu.IsGateKeeperMode = NetworkMenu.MutatorPerpetualNight = false; NetworkMenu.EnabledBiomeMask = -1;
        Net.Shutdown();
        Net.StartClient();
        // SetupMessaging runs again so the handlers are registered on the client's messaging
        // manager. The snapshots are then replayed as sent by id 0.
        typeof(NetworkMenu).GetMethod("SetupMessaging", Any).Invoke(Menu, null);
        Handlers()["SyncLobby"](0, lobby);
        Handlers()["SyncMutators"](0, rules);
        var table = Get<Dictionary<ulong, int>>(Menu, "_lobbySkins");
        Assert.Equal(new[] { 0UL, 1UL }, table.Keys);
        Assert.All(table.Values, v => Assert.Equal(NetworkMenu.SelectedSkinIndex, v));
        Assert.True(Get<bool>(Menu, "_hasDuplicateSkins"));
        Assert.True(NetworkMenu.ChallengeTier2Only && NetworkMenu.IsGateKeeperMode && NetworkMenu.MutatorPerpetualNight);
        Assert.False(NetworkMenu.ChallengeTier1Only || NetworkMenu.MutatorIncreasedSpeed || NetworkMenu.MutatorPerpetualSun || NetworkMenu.MutatorDisableSurvival);
        Assert.Equal(5, NetworkMenu.EnabledBiomeMask);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void ConnectViaIpTriesTheTypedAddressThenTimesOut()
    {
        Key(KeyCode.Space);
        Click("CONNECT VIA IP");
        Engine.Step(1);
        Click("127.0.0.1");
        for (int i = 0; i < 9; i++) Key(KeyCode.Backspace);
        CommandShell.TypeText("localhost");
        Click("ACCEPT");
        Engine.Step(1);

        Assert.True(Net.IsClient && !Net.IsConnectedClient);
        Assert.Equal("localhost", Menu.GetComponent<UnityTransport>().ConnectionData.Address);
        Assert.True(OnScreen("> ESTABLISHING DIRECT LINK..."));
        Assert.True(OnScreen("CONNECTING TO localhost..."));

        // The attempt is still listening at 9.5 s and has stopped by 10.1 s, after which the IP
        // prompt returns.
        Engine.Wait(9.5f);
        Assert.True(Net.IsListening);
        Engine.Wait(0.6f);
        Assert.False(Net.IsListening);
        Assert.False(OnScreen("> ESTABLISHING DIRECT LINK..."));
        Assert.True(OnScreen("ENTER TARGET IP ADDRESS:"));
        Click("< BACK");
        Engine.Step(1);
        Assert.True(Enabled("OPEN LOBBY"));

        // While hosting, the join is refused and the loading screen goes away with it.
        Click("OPEN LOBBY");
        Engine.Wait(1f);
        Click("CONNECT VIA IP");
        Engine.Step(1);
        Click("ACCEPT");
        Engine.Step(2);
        Assert.True(Net.IsHost);
        Assert.False(OnScreen("> ESTABLISHING DIRECT LINK..."));
        Assert.True(OnScreen("ENTER TARGET IP ADDRESS:"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void DeploySquadStartsTheMatchOnce()
    {
        Host();
        bool rulesSent = false;
        Net.CustomMessagingManager.RegisterNamedMessageHandler("SyncMutators", (s, r) => rulesSent = true);
        Click("OPERATIVE");
        // The name field starts with OPERATIVE, and typing appends -7, which shows later as OP:
        // OPERATIVE-7.
        CommandShell.TypeText("-7");

        Click("DEPLOY SQUAD");
        Assert.True(OnScreen("> GENERATING SECTOR MATRIX..."));
        Engine.Step(1);
        Assert.True(OnScreen("> INITIATING COMBAT ZONE..."));
        Assert.True(rulesSent);
        Assert.True(NetworkMenu.IsGameActive);
        Assert.NotEmpty(UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None));

        // After this wait the loading screen has gone and the match HUD is drawn.
        Engine.Wait(1.3f);
        Assert.False(OnScreen("> INITIATING COMBAT ZONE..."));
        Assert.True(OnScreen("UPLINK ACTIVE | ID: 0"));
        Assert.True(OnScreen("OP: OPERATIVE-7"));
        Assert.True(OnScreen("M4 CARBINE"));
        Assert.NotNull(Net.SpawnManager.GetLocalPlayerObject().GetComponent<TacticalInventoryUI>().equippedPrimary);
        // The host receives its own StartMatch too, and still counts one deployment.
        Assert.Equal(1, Stats().totalDeployments);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void LoadingScreenDrawsInFrontAndOutlivesASceneLoad()
    {
        LoadingScreen screen = LoadingScreen.Instance;
        screen.Show("ONE");
        Engine.Step(1);
        // The loading text is the last element drawn, which puts it in front of everything else.
        Assert.Equal("ONE", GUISystem.Screen[GUISystem.Screen.Count - 1].text);
        screen.UpdateText("TWO");
        Engine.Step(1);
        Assert.True(OnScreen("TWO") && !OnScreen("ONE"));

        // Kept across a load (the new scene's copy removes itself); the new menu hides it on start.
        SceneManager.LoadScene(0);
        Engine.Step(1);
        // The text survives the first frame after the load. By the next frame the new menu has
        // hidden it and only one LoadingScreen remains.
        Assert.True(OnScreen("TWO"));
        Engine.Step(1);
        Assert.Same(screen, LoadingScreen.Instance);
        Assert.Single(UnityEngine.Object.FindObjectsByType<LoadingScreen>(FindObjectsSortMode.None));
        Assert.False(OnScreen("TWO"));
        screen.Show("THREE");
        Engine.Step(1);
        Assert.Equal("THREE", GUISystem.Screen[GUISystem.Screen.Count - 1].text);
        screen.Hide();
        Engine.Step(1);
        Assert.False(OnScreen("THREE"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void EscMenuResumesAndReturnsTheSquadToTheLobby()
    {
        Host();
        Deploy();
        OpenEscMenu();
        Assert.True(NetworkMenu.IsEscMenuOpen);
        Assert.True(OnScreen("RETURN TO LOBBY"));
        Click("RESUME");
        Assert.False(NetworkMenu.IsEscMenuOpen);
        Assert.True(OnScreen("UPLINK ACTIVE"));

        OpenEscMenu();
        Click("RETURN TO LOBBY");
        Assert.False(NetworkMenu.IsGameActive || NetworkMenu.IsEscMenuOpen);
        Assert.True(Enabled("DEPLOY SQUAD"));

        Deploy();
        Assert.True(NetworkMenu.IsGameActive);
        Assert.True(OnScreen("UPLINK ACTIVE | ID: 0"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void ShutdownGoesToTitleAndTheNextLobbyWorks()
    {
        Host();
        // Client 1 was in the lobby on the host's operator.
        var w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(NetworkMenu.SelectedSkinIndex);
        Deliver("UpdateSkin", 1, w);
        // Shutting down returns to the title. The next Host must start with only the host's entry,
        // with no stale duplicate from client 1.
        Net.Shutdown();
        Engine.Step(1);
        Assert.True(OnScreen("PRESS ANY KEY OR CLICK TO START"));

        Host();
        Assert.True(Net.IsHost);
        Assert.Equal(new[] { 0UL }, Get<Dictionary<ulong, int>>(Menu, "_lobbySkins").Keys);
        Assert.False(OnScreen("ERROR: DUPLICATE OPERATORS!"));
        Deploy();
        OpenEscMenu();
        Click("RETURN TO LOBBY");
        Assert.False(NetworkMenu.IsGameActive);
        Assert.True(OnScreen("DEPLOY SQUAD"));
        Assert.Empty(Engine.Exceptions);
    }
}
