using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Scene singleton kept across scene loads. Owns the local profile (persistentDataPath/profile.json):
/// money and XP earned in a match go through Instance, everything else reads Profile directly.
/// </summary>
public class EconomyManager : MonoBehaviour
{
    public static EconomyManager Instance;
    public static PlayerProfileData Profile;

    public const int XP_PER_LEVEL = 1500;
    public const int MAX_LEVEL = 999;

    private static string ProfilePath => Application.persistentDataPath + "/profile.json";

    private void Awake()
    {
        // A second manager (the scene rebuilt after a reload) removes itself.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        if (Profile == null) LoadProfile();
    }

    // Always leaves a non-null Profile with no null list.
    public static void LoadProfile()
    {
        PlayerProfileData loaded = null;
        string path = ProfilePath;
        if (File.Exists(path))
        {
            string json = File.ReadAllText(path);
            if (!string.IsNullOrWhiteSpace(json)) loaded = JsonUtility.FromJson<PlayerProfileData>(json);
        }

        Profile = loaded ?? new PlayerProfileData();
        EnsureLists(Profile);
    }

    public static void SaveProfile()
    {
        if (Profile == null) return;
        EnsureLists(Profile);
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(ProfilePath, JsonUtility.ToJson(Profile, true));
    }

    public void AddMoneyLocal(int amount)
    {
        Profile.totalMoney += amount;
        SaveProfile();
    }

    // Every full 1500 XP becomes a level, up to MAX RANK (999).
    public void AddXPLocal(int amount)
    {
        Profile.currentXP = Mathf.Max(0, Profile.currentXP + amount);
        while (Profile.currentXP >= XP_PER_LEVEL && Profile.currentLevel < MAX_LEVEL)
        {
            Profile.currentXP -= XP_PER_LEVEL;
            Profile.currentLevel++;
        }
        if (Profile.currentLevel >= MAX_LEVEL)
        {
            Profile.currentLevel = MAX_LEVEL;
            Profile.currentXP = 0;
        }
        SaveProfile();
    }

    private static void EnsureLists(PlayerProfileData p)
    {
        if (p.unlockedSkins == null) p.unlockedSkins = new List<string>();
        if (p.unlockedRewards == null) p.unlockedRewards = new List<string>();
        if (p.unlockedBattlePasses == null) p.unlockedBattlePasses = new List<string>();
        if (p.equippedSkins == null) p.equippedSkins = new List<EquippedSkinEntry>();
        if (p.equippedWeaponSkins == null) p.equippedWeaponSkins = new List<EquippedSkinEntry>();
    }
}
