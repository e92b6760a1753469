/*
 * Drives the title screen and the saved profile through the scene harness: one test presses a key
 * and checks that the menu labels replace the start prompt, and the other writes a profile to
 * disk, clears it in memory and reads it back.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests : SceneTest
{
    [Fact]
    public void AnyKeyOnTheTitleScreenOpensTheLobby()
    {
        Assert.True(OnScreen("PRESS ANY KEY OR CLICK TO START"));
        Assert.False(OnScreen("OPEN LOBBY"));

        Key(KeyCode.Space);

        Assert.False(OnScreen("PRESS ANY KEY OR CLICK TO START"));
        foreach (var t in new[] { "OPERATORS", "WEAPONS", "BATTLEPASS", "STATS", "GAME RULES", "SETTINGS", "EXIT", "OPEN LOBBY", "FUNDS: $0", "VIEW LOTS >" })
            Assert.True(OnScreen(t), t);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SavedProfileIsReadBack()
    {
        EconomyManager.Profile.totalMoney = 4321;
        EconomyManager.Profile.unlockedSkins.Add("ghost_night");
        EconomyManager.Profile.SetEquippedWeaponSkinId("M4 Carbine", "m4_desert");
        EconomyManager.SaveProfile();
        Assert.True(File.Exists(Path.Combine(DataPath, "profile.json")));

        // Clearing the profile before loading means every value checked below must come from
        // profile.json, not from the object edited above.
        EconomyManager.Profile = null;
        EconomyManager.LoadProfile();
        Assert.Equal(4321, EconomyManager.Profile.totalMoney);
        Assert.Contains("ghost_night", EconomyManager.Profile.unlockedSkins);
        Assert.Equal("m4_desert", EconomyManager.Profile.GetEquippedWeaponSkinId("M4 Carbine"));
        // The pistol was never given a skin, so its lookup returns the default id.
        Assert.Equal("weapon_default", EconomyManager.Profile.GetEquippedWeaponSkinId("P226 Pistol"));
    }
}
