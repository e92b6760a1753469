/*
 * Holds the local profile as plain serializable fields, plus two key/value lists that stand in for
 * dictionaries: one maps operators to equipped skins, the other maps weapons to equipped weapon
 * skins. The public getters and setters all go through GetEntry and SetEntry, which search a list
 * from the front by key. A key therefore keeps one entry as long as entries are only added through
 * SetEntry.
 */
using System.Collections.Generic;

/// <summary>
/// Equipped skin of one operator or weapon. JsonUtility stores no dictionaries, so the equipped
/// skins are lists of these, one entry per key (as PlayerStatsData does with its tallies).
/// </summary>
[System.Serializable]
public class EquippedSkinEntry
{
    public string key;
    public string value;

    public EquippedSkinEntry() { }

    public EquippedSkinEntry(string k, string v)
    {
        key = k;
        value = v;
    }
}

/// <summary>
/// The local persistent profile (profile.json), loaded and saved by EconomyManager.
/// Defaults match NetworkMenu's local copies of the settings.
/// </summary>
[System.Serializable]
public class PlayerProfileData
{
    // --- PROGRESSION ---
    public int totalMoney = 0;
    public int currentLevel = 1;
    public int currentXP = 0;
    public float maxDistanceRecord = 0f;
    public int selectedOperatorIndex = 0;

    // --- OWNERSHIP ---
    public List<string> unlockedSkins = new List<string>();
    public List<string> unlockedRewards = new List<string>();
    public List<string> unlockedBattlePasses = new List<string>();

    // --- EQUIPPED SKINS ---
    public List<EquippedSkinEntry> equippedSkins = new List<EquippedSkinEntry>();
    public List<EquippedSkinEntry> equippedWeaponSkins = new List<EquippedSkinEntry>();

    // --- GRAPHICS ---
    public int resolutionWidth = 1920;
    public int resolutionHeight = 1080;
    public int targetRefreshRate = 144;
    public int windowMode = 0; // 0 exclusive fullscreen, 1 borderless, 2 windowed
    public int vsyncCount = 1;
    public float renderScale = 1f;
    public bool useFSR = false;

    // --- INPUT ---
    public float mouseSens = 1.8f;

    // --- AUDIO ---
    public float myMoveVol = 1f;
    public float teamMoveVol = 0.6f;
    public float enemyMoveVol = 1f;
    public float myHitVol = 0.8f;
    public float teamHitVol = 0.8f;
    public float enemyHitVol = 1f;
    public float myWpnVol = 1f;
    public float teamWpnVol = 0.8f;
    public float enemyWpnVol = 1f;
    public float uiVol = 1f;
    public float worldEnvVol = 1f;
    public float lootImpactVol = 1f;

    public string GetEquippedSkinId(string operatorName)
    {
        // An operator with no entry, or with a null or empty value, reads as "default".
        return GetEntry(equippedSkins, operatorName, "default");
    }

    public void SetEquippedSkinId(string operatorName, string skinId)
    {
        SetEntry(equippedSkins, operatorName, skinId);
    }

    public string GetEquippedWeaponSkinId(string weaponItemName)
    {
        // Same lookup as for operators, but the fallback is "weapon_default".
        return GetEntry(equippedWeaponSkins, weaponItemName, "weapon_default");
    }

    public void SetEquippedWeaponSkinId(string weaponItemName, string skinId)
    {
        SetEntry(equippedWeaponSkins, weaponItemName, skinId);
    }

    private static string GetEntry(List<EquippedSkinEntry> list, string key, string fallback)
    {
        // A null key returns the fallback at once instead of matching an entry whose key is null.
        if (key == null) return fallback;
        foreach (var entry in list)
        {
            // Null entries in a loaded list are skipped. The first entry with the key wins, so a
            // duplicate later in the list is never read.
            if (entry != null && entry.key == key)
                return string.IsNullOrEmpty(entry.value) ? fallback : entry.value;
        }
        return fallback;
    }

    private static void SetEntry(List<EquippedSkinEntry> list, string key, string value)
    {
        // A null key is dropped without storing anything.
        if (key == null) return;
        foreach (var entry in list)
        {
            if (entry != null && entry.key == key)
            {
                // An existing entry is overwritten in place, even with a null or empty value,
                // which GetEntry then reads as the fallback.
                entry.value = value;
                return;
            }
        }
        // Only a new key appends: SetEquippedSkinId("X", "a") then ("X", "b") leaves the single
        // entry X = b.
        list.Add(new EquippedSkinEntry(key, value));
    }
}
