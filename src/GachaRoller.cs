using System.Collections.Generic;

/// <summary>
/// Rolls a banner's loot pool, weighted by rarity. A new prize is unlocked in the profile; a
/// duplicate pays cash compensation instead. The spin cost is taken by the caller.
/// </summary>
public static class GachaRoller
{
    public class SpinResult
    {
        public GachaItemEntry entry;
        public bool isDuplicate;
        public int compensationMoney;
    }

    // Roll weights: Common 50, Rare 30, Epic 14, Legendary 5, Exotic 1 (out of 100).
    private static int GetRarityWeight(SkinRarity rarity)
    {
        switch (rarity)
        {
            case SkinRarity.Common: return 50;
            case SkinRarity.Rare: return 30;
            case SkinRarity.Epic: return 14;
            case SkinRarity.Legendary: return 5;
            case SkinRarity.Exotic: return 1;
            default: return 0;
        }
    }

    // Cash paid for rolling something already owned.
    public static int GetCompensation(SkinRarity rarity)
    {
        switch (rarity)
        {
            case SkinRarity.Common: return 100;
            case SkinRarity.Rare: return 250;
            case SkinRarity.Epic: return 600;
            case SkinRarity.Legendary: return 1500;
            case SkinRarity.Exotic: return 3000;
            default: return 0;
        }
    }

    // The plain key kept in Profile.unlockedSkins: variant id, else operator name, else weapon name.
    public static string GetUnlockKey(GachaItemEntry entry)
    {
        if (entry == null) return "";
        if (!string.IsNullOrEmpty(entry.targetSkinId)) return entry.targetSkinId;
        if (entry.targetOperator != null) return entry.targetOperator.operatorName;
        if (entry.targetWeapon != null) return entry.targetWeapon.itemName;
        return "";
    }

    public static SpinResult Roll(GachaBannerData banner)
    {
        if (banner == null || banner.lootPool == null) return null;

        // Weighted pick over the non-null entries.
        List<GachaItemEntry> pool = new List<GachaItemEntry>();
        int totalWeight = 0;
        foreach (GachaItemEntry e in banner.lootPool)
        {
            if (e == null) continue;
            pool.Add(e);
            totalWeight += GetRarityWeight(e.rarity);
        }
        if (pool.Count == 0) return null;

        GachaItemEntry picked = pool[pool.Count - 1];
        if (totalWeight > 0)
        {
            float roll = UnityEngine.Random.Range(0f, totalWeight);
            float acc = 0f;
            foreach (GachaItemEntry e in pool)
            {
                acc += GetRarityWeight(e.rarity);
                if (roll < acc) { picked = e; break; }
            }
        }

        SpinResult result = new SpinResult { entry = picked };

        PlayerProfileData p = EconomyManager.Profile;

        string key = GetUnlockKey(picked);
        if (!string.IsNullOrEmpty(key) && p.unlockedSkins.Contains(key))
        {
            result.isDuplicate = true;
            result.compensationMoney = GetCompensation(picked.rarity);
            p.totalMoney += result.compensationMoney;
        }
        else if (!string.IsNullOrEmpty(key))
        {
            p.unlockedSkins.Add(key);
        }

        EconomyManager.SaveProfile();
        return result;
    }
}
