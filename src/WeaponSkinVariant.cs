using UnityEngine;

/// <summary>
/// One look of a weapon. skinId is matched against InventoryItem.skinId and the profile's
/// equipped weapon skin, and is the ownership key in unlockedSkins.
/// </summary>
[System.Serializable]
public class WeaponSkinVariant
{
    public string skinId = "weapon_default";
    public string skinName = "Standard Issue";
    public SkinRarity rarity = SkinRarity.Common;
    public Texture2D icon;

    [Tooltip("First-person model override (the weapon's own viewPrefab when empty)")]
    public GameObject viewPrefab;
    [Tooltip("Sprite for the held weapon and the world pickup")]
    public Sprite handSprite;

    // e.g. "DESERT HAWK [EPIC]"
    public string GetFormattedName()
    {
        string n = string.IsNullOrEmpty(skinName) ? skinId : skinName;
        return (n ?? "").ToUpper() + " [" + rarity.ToString().ToUpper() + "]";
    }
}
