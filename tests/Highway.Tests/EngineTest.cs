using System;
using System.IO;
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
        // Like entering play mode: the game's statics start from their initial values.
        foreach (var t in typeof(NetworkMenu).Assembly.GetTypes())
            if (!t.IsGenericTypeDefinition) t.TypeInitializer?.Invoke(null, null);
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
}
