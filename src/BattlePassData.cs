/*
 * Serializable data for a purchasable season pass, made of a title, a banner, a price and an
 * ordered list of rewards. Each reward can look up its display name and rarity in a linked skin
 * asset by skinId. The lookup tries the operator skin asset first, then the weapon skin asset, and
 * falls back to the reward's own fields when neither has a matching variant.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class BattlePassReward
{
    public string rewardId = "REWARD_01";

    public string rewardName = "REWARD ITEM";

    public int price = 500;

    public Sprite rewardIcon;

    public string skinId = "skin_gold";

    [Header("--- SKIN LINK ---")]
    public SkinData operatorData;   // Ссылка на SO-ассет скинов бронежилетов
    public WeaponData weaponData;   // Ссылка на SO-ассет скинов оружия

    [Header("--- OVERRIDES ---")]
    [Tooltip("Кастомный спрайт оператора в полный рост для правого окна инспектора")]
    public Sprite fullBodyOverride;

    [Header("--- VISUAL SCALE ---")]
    public bool isFeatured;

    /// <summary>Резолвит имя скина из SO-ассета — единый источник правды для всех UI</summary>
    public string GetSkinName()
    {
        // If the operator asset has no variant for skinId, the search continues in the weapon
        // asset. For example, a "skin_gold" missing from operatorData but present in weaponData
        // returns the weapon variant's name.
        if (operatorData != null)
        {
            SkinVariant v = operatorData.GetVariantById(skinId);
            if (v != null) return v.skinName;
        }
        if (weaponData != null)
        {
            WeaponSkinVariant v = weaponData.GetVariantById(skinId);
            if (v != null) return v.skinName;
        }
        // When both lookups fail, a null or empty rewardName falls back to the literal "REWARD".
        return !string.IsNullOrEmpty(rewardName) ? rewardName : "REWARD";
    }

    /// <summary>Резолвит редкость скина из SO-ассета</summary>
    public SkinRarity GetSkinRarity()
    {
        // Uses the same lookup order as GetSkinName, so the name and the rarity always come from
        // the same variant.
        if (operatorData != null)
        {
            SkinVariant v = operatorData.GetVariantById(skinId);
            if (v != null) return v.rarity;
        }
        if (weaponData != null)
        {
            WeaponSkinVariant v = weaponData.GetVariantById(skinId);
            if (v != null) return v.rarity;
        }
        // Common is the fallback when neither asset is set or neither has the skinId.
        return SkinRarity.Common;
    }

    public int indexNumber = 1;     // Визуальный номер ячейки (01, 02, 03...)
}

[System.Serializable]
public class BattlePassData
{
    public string passId = "BP_SEASON_1";
    public string passTitle = "SEASON 1: DESERT APOCALYPSE";

    public Texture2D bannerTexture;  // Загрузочная текстура баннера Боевого Пропуска

    public int passPrice = 1500;

    /// <summary>
    /// Initialized here so a freshly constructed pass never has a null rewards list.
    /// </summary>
    public List<BattlePassReward> rewards = new List<BattlePassReward>();
}
