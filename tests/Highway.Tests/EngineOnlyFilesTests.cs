/*
 * Checks three pieces without the main scene: the size of RetroTerminalVisuals' low-resolution
 * render texture, GrassBillboard turning only about Y toward the local player's camera, and the
 * PlayerStatsData tally helpers. The first two build their objects by hand on a reset engine; the
 * tally test needs no engine.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class RetroTerminalVisualsTests : EngineTest
{
    /// <summary>
    /// The object stays inactive until both fields are set, so the component first runs on
    /// activation with them already in place.
    /// </summary>
    private static RetroTerminalVisuals MakeCamera(string name, int width, bool lock16x9)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<Camera>();
        var v = go.AddComponent<RetroTerminalVisuals>();
        v.targetHorizontalResolution = width;
        v.lock16x9Aspect = lock16x9;
        go.SetActive(true);
        return v;
    }

    [Fact]
    public void BufferFollowsResolutionAndAspectLock()
    {
        // Locked to 16:9, a width of 640 gives a height of 640 * 9 / 16 = 360.
        var locked = MakeCamera("Locked", 640, true).GetComponent<Camera>().targetTexture;
        Assert.Equal(640, locked.width);
        Assert.Equal(360, locked.height);

        // Below 160 the width is raised to 160; without the lock the screen's aspect is used.
        Screen.SetResolution(1600, 1200, FullScreenMode.Windowed);
        // A width of 100 is raised to 160, and the 4:3 window gives 160 * 3 / 4 = 120.
        var free = MakeCamera("Free", 100, false).GetComponent<Camera>().targetTexture;
        Assert.Equal(160, free.width);
        Assert.Equal(120, free.height);
    }
}

public class BillboardTests : EngineTest
{
    /// <summary>
    /// The prefab sits under an inactive holder so it never runs itself; hosting then spawns a
    /// player whose child camera has the given rotation.
    /// </summary>
    private static GameObject HostWithPlayerCamera(Quaternion camRotation)
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var prefab = new GameObject("Player");
        prefab.transform.SetParent(holder.transform);
        prefab.AddComponent<NetworkObject>();
        var cam = new GameObject("Cam");
        cam.transform.SetParent(prefab.transform);
        cam.AddComponent<Camera>();
        cam.transform.localRotation = camRotation;

        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.NetworkConfig.PlayerPrefab = prefab;
        return nm.gameObject;
    }

    [Fact]
    public void GrassBillboardTurnsOnlyAboutYAndKeepsItsYawLookingStraightDown()
    {
        // The camera is pitched 30° and turned 90°; the grass takes only the 90° yaw.
        var nm = HostWithPlayerCamera(Quaternion.Euler(30f, 90f, 0f)).GetComponent<NetworkManager>();
        var grass = new GameObject("Grass").AddComponent<GrassBillboard>();
        nm.StartHost();
        Engine.Step(1);
        Vector3 e = grass.transform.rotation.eulerAngles;
        Assert.Equal(0f, e.x, 2);
        Assert.Equal(90f, e.y, 2);
        Assert.Equal(0f, e.z, 2);

        var cam = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().GetComponentInChildren<Camera>();
        // With the camera looking straight down, the grass keeps its 90° yaw.
        cam.transform.rotation = Quaternion.Euler(90f, 200f, 0f);
        Engine.Step(1);
        Assert.Equal(90f, grass.transform.rotation.eulerAngles.y, 2);
    }
}

public class PlayerStatsDataTests
{
    [Fact]
    public void TalliesCountReadAndPickTheirTopKey()
    {
        // An empty or null list reads 0, and an empty list's top key is "NONE".
        var list = new List<StatEntry>();
        Assert.Equal(0, PlayerStatsData.GetValue(list, "Rifle"));
        Assert.Equal(0, PlayerStatsData.GetValue(null, "Rifle"));
        Assert.Equal("NONE", PlayerStatsData.GetTopKey(list));

        // Increments add 3, 3 and 1; the null list is ignored, leaving two entries with Rifle at
        // 4.
        PlayerStatsData.Increment(list, "Rifle", 3);
        PlayerStatsData.Increment(list, "Pistol", 3);
        PlayerStatsData.Increment(list, "Rifle");
        PlayerStatsData.Increment(null, "Rifle");
        Assert.Equal(2, list.Count);
        Assert.Equal(4, PlayerStatsData.GetValue(list, "Rifle"));
        Assert.Equal("Rifle", PlayerStatsData.GetTopKey(list));

        // Ties keep the first; nothing above zero gives the fallback.
        PlayerStatsData.Increment(list, "Pistol");
        Assert.Equal("Rifle", PlayerStatsData.GetTopKey(list));
        // A lone entry at zero yields the given fallback.
        var zero = new List<StatEntry> { new StatEntry("AK", 0) };
        Assert.Equal("-", PlayerStatsData.GetTopKey(zero, "-"));
    }
}
