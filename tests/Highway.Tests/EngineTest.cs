using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using UnityEngine;

/// Each test starts from a reset engine and a fresh persistent-data folder.
public abstract class EngineTest : IDisposable
{
    protected readonly string DataPath;

    protected EngineTest()
    {
        DataPath = Path.Combine(Path.GetTempPath(), "highway-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataPath);
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", DataPath);
        Debug.Quiet = true;
        Engine.Reset();
        UnityEngine.Random.InitState(1);
        // Like entering play mode: the game's statics start from their initial values.
        RestoreStatics();
    }

    private static List<KeyValuePair<FieldInfo, object>> s_initialStatics;

    private static void RestoreStatics()
    {
        if (s_initialStatics == null)
        {
            s_initialStatics = new List<KeyValuePair<FieldInfo, object>>();
            foreach (var t in typeof(NetworkMenu).Assembly.GetTypes())
            {
                if (t.IsGenericTypeDefinition) continue;
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsLiteral && !f.IsInitOnly) s_initialStatics.Add(new KeyValuePair<FieldInfo, object>(f, Fresh(f.GetValue(null))));
            }
        }
        foreach (var p in s_initialStatics) p.Key.SetValue(null, Fresh(p.Value));
    }

    /// A new copy of a static's initial value, so no test sees another's collections or variables.
    private static object Fresh(object v)
    {
        if (v == null || v is string || v.GetType().IsValueType) return v;
        var t = v.GetType();
        if (v is Array a) return a.Clone();
        if (v is IDictionary d)
        {
            var nd = (IDictionary)Activator.CreateInstance(t);
            foreach (DictionaryEntry e in d) nd.Add(e.Key, e.Value);
            return nd;
        }
        if (v is IList l)
        {
            var nl = (IList)Activator.CreateInstance(t);
            foreach (var x in l) nl.Add(x);
            return nl;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Unity.Netcode.NetworkVariable<>))
            return Activator.CreateInstance(t, t.GetProperty("Value").GetValue(v), t.GetField("ReadPerm").GetValue(v), t.GetField("WritePerm").GetValue(v));
        return v;
    }

    public virtual void Dispose()
    {
        Engine.Reset();
        try { Directory.Delete(DataPath, true); } catch (IOException) { }
    }
}

/// Tests that run the main scene that play/ builds.
public abstract class SceneTest : EngineTest
{
    protected SceneTest()
    {
        Highway.Play.MainScene.Register();
        Engine.LoadScene(0);
        Engine.Step(2);
    }

    protected static bool OnScreen(string text) { return GUISystem.Screen.Exists(e => e.text != null && e.text.Contains(text)); }
    protected static void Click(string text, int n = 1) { CommandShell.Click(CommandShell.Find(text, n).rect.center, 0); }
    protected static void Key(KeyCode k) { CommandShell.PressKey(k); Engine.Step(1); }

    protected const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    protected static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }
    protected static void Set(object o, string field, object v) { o.GetType().GetField(field, Any).SetValue(o, v); }

    /// A second player (client 1) connected to this host, standing at a point. The stand-in runs
    /// one process, so the client is entered in the manager's tables by hand.
    protected static PlayerCombat AddTeammate(Vector3 at)
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        var client = new Unity.Netcode.NetworkClient { ClientId = 1 };
        Get<Dictionary<ulong, Unity.Netcode.NetworkClient>>(nm, "m_Clients")[1] = client;
        Get<List<ulong>>(nm, "m_ClientIds").Add(1);
        Get<List<Unity.Netcode.NetworkClient>>(nm, "m_ClientList").Add(client);
        // MatchDebriefManager (on the player prefab) destroys a second instance's object in Awake.
        MatchDebriefManager local = MatchDebriefManager.Instance;
        MatchDebriefManager.Instance = null;
        GameObject go = UnityEngine.Object.Instantiate(nm.NetworkConfig.PlayerPrefab, at, Quaternion.identity);
        MatchDebriefManager.Instance = local;
        var no = go.GetComponent<Unity.Netcode.NetworkObject>();
        no.SpawnWithOwnership(1);
        client.PlayerObject = no;
        return go.GetComponent<PlayerCombat>();
    }
}
