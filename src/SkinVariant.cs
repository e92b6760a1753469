using UnityEngine;

/// <summary>
/// One look of an operator. skinId is also the ownership key in the profile's unlockedSkins.
/// </summary>
[System.Serializable]
public class SkinVariant
{
    public string skinId = "default";
    public string skinName = "Default";
    public SkinRarity rarity = SkinRarity.Common;
    public Sprite portraitSprite;
    public Sprite bodySprite;

    // e.g. "DESERT HAWK [EPIC]"
    public string GetFormattedName()
    {
        string n = string.IsNullOrEmpty(skinName) ? skinId : skinName;
        return (n ?? "").ToUpper() + " [" + rarity.ToString().ToUpper() + "]";
    }
}
