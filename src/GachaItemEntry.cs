using UnityEngine;

/// <summary>
/// One prize of a banner's loot pool. The unlock key is targetSkinId, else the operator's name,
/// else the weapon's itemName (GachaRoller.GetUnlockKey).
/// </summary>
[System.Serializable]
public class GachaItemEntry
{
    public string rewardName = "REWARD";
    public SkinRarity rarity = SkinRarity.Common;
    public GachaRewardType rewardType = GachaRewardType.OperatorSkin;

    [Header("--- TARGET ---")]
    public SkinData targetOperator;
    public WeaponData targetWeapon;
    [Tooltip("Variant id inside the target operator or weapon")]
    public string targetSkinId;

    [Header("--- ART ---")]
    public Sprite fullSizeSprite;
    public Texture2D previewIcon;
}
