using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Operator asset. skins[0] stands for the base operator. hpBonus and staminaBonus are used as
/// the absolute max HP and max stamina; the movement values are copied to PlayerController.
/// </summary>
public class SkinData : ScriptableObject
{
    [Header("--- IDENTITY ---")]
    public string operatorName = "OPERATOR";
    public OperatorClass operatorClass = OperatorClass.Assault;
    public string description;

    [Header("--- VISUALS ---")]
    public Sprite skinSprite;
    public Sprite portraitSprite;
    public float scaleMultiplier = 1f;
    public List<SkinVariant> skins = new List<SkinVariant>();

    [Header("--- VITALS ---")]
    [Tooltip("Max HP")]
    public float hpBonus = 100f;
    [Tooltip("Max stamina")]
    public float staminaBonus = 100f;
    public float staminaRegenBase = 12f;
    public float jumpStaminaCost = 15f;

    [Header("--- MOVEMENT ---")]
    public float walkSpeedBase = 3f;
    public float sprintSpeedBase = 4.5f;
    public float crouchSpeedBase = 1.5f;

    [Header("--- COMBAT ---")]
    public float aimSettleDuration = 1.5f;
    public WeaponMastery[] masteries = new WeaponMastery[0];

    [Header("--- STARTING KIT ---")]
    public ItemData[] starterItems = new ItemData[0];

    public string GetBaseOperatorName()
    {
        return operatorName;
    }

    public SkinVariant GetVariantById(string skinId)
    {
        if (skins == null || string.IsNullOrEmpty(skinId)) return null;
        foreach (SkinVariant v in skins)
        {
            if (v != null && v.skinId == skinId) return v;
        }
        return null;
    }

    // The variant equipped in the profile, else the first, else null.
    public SkinVariant GetActiveVariant()
    {
        string equippedId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedSkinId(operatorName) : "default";
        SkinVariant v = GetVariantById(equippedId);
        if (v != null) return v;
        return (skins != null && skins.Count > 0) ? skins[0] : null;
    }

    // Never null: a category without a mastery gets neutral multipliers.
    public WeaponMastery GetMasteryFor(WeaponCategory category)
    {
        if (masteries != null)
        {
            foreach (WeaponMastery m in masteries)
            {
                if (m != null && m.category == category) return m;
            }
        }
        return new WeaponMastery { category = category };
    }
}
