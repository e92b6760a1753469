/*
 * Holds a player's running counters, with per-key tallies kept as lists of key/value entries.
 * Static helpers read, add to and rank such a list, treating a missing key as zero.
 */
using System.Collections.Generic;

[System.Serializable]
public class StatEntry
{
    public string key;
    public int value;

    public StatEntry(string k, int v)
    {
        key = k;
        value = v;
    }
}

[System.Serializable]
public class PlayerStatsData
{
    public int totalBulletsFired = 0;
    public float totalDistanceMeters = 0f;
    public int totalDeaths = 0;
    public int totalDowns = 0;
    public int totalEnemiesKilled = 0;
    public int totalCiviliansRescued = 0;
    public int totalDeployments = 0;
    public int totalItemsPurchased = 0;
    public int totalMoneySpentOnShop = 0;

    public List<StatEntry> weaponShots = new List<StatEntry>();
    public List<StatEntry> weaponKills = new List<StatEntry>();
    public List<StatEntry> tierKills = new List<StatEntry>();
    public List<StatEntry> biomeKills = new List<StatEntry>();
    public List<StatEntry> itemsBought = new List<StatEntry>();
    public List<StatEntry> operatorDeployments = new List<StatEntry>();

    /// <summary>
    /// Searches in order and returns the first entry whose key matches; a null list or an absent
    /// key gives 0.
    /// </summary>
    public static int GetValue(List<StatEntry> list, string key)
    {
        if (list == null) return 0;
        foreach (var entry in list)
            if (entry.key == key) return entry.value;
        return 0;
    }

    /// <summary>
    /// Adds amount to the first matching entry, or appends a new entry starting at amount; a null
    /// list is left untouched and nothing is recorded.
    /// </summary>
    public static void Increment(List<StatEntry> list, string key, int amount = 1)
    {
        if (list == null) return;
        foreach (var entry in list)
        {
            if (entry.key == key)
            {
                entry.value += amount;
                return;
            }
        }
        list.Add(new StatEntry(key, amount));
    }

    public static string GetTopKey(List<StatEntry> list, string fallback = "NONE")
    {
        if (list == null || list.Count == 0) return fallback;
        string topKey = fallback;
        // Starting at -1 lets the first entry always win, and the strict comparison keeps the
        // earliest key on ties.
        int topVal = -1;
        foreach (var entry in list)
        {
            if (entry.value > topVal)
            {
                topVal = entry.value;
                topKey = entry.key;
            }
        }
        // A top value of zero or below counts as no data, so entries ("A",0) and ("B",0) give the
        // fallback.
        return topVal <= 0 ? fallback : topKey;
    }
}
