/*
 * Holds the fields every item asset shares, from backpack footprint and ammo to attachment
 * modifiers; subclasses such as ExplosiveData add their own fields on top.
 */
using UnityEngine;

/// <summary>
/// Base item asset. Items are matched across the network by itemName, so it must be unique in
/// allGameItems. Attachment fields are neutral (multipliers 1, bonuses 0) on non-attachments.
/// </summary>
public class ItemData : ScriptableObject
{
    [Header("--- BASE ---")]
    public string itemName = "New Item";
    public ItemType type = ItemType.Misc;
    public EquipSlot equipSlot = EquipSlot.None;
    public Texture2D icon;
    public int price = 100;

    [Header("--- BACKPACK GRID ---")]
    public int gridWidth = 1;
    public int gridHeight = 1;

    [Header("--- AMMO ---")]
    [Tooltip("Rounds held by a magazine, an ammo box or an internal-magazine weapon")]
    public int maxCapacity = 1;
    public AmmoCaliber caliber = AmmoCaliber.None;
    [Tooltip("Ammo box created when a magazine or weapon is unloaded")]
    public ItemData ammoBoxTemplate;

    [Header("--- WORLD ---")]
    public GameObject dropPrefab;

    [Header("--- ATTACHMENT ---")]
    public AttachmentArchetype attachmentArchetype = AttachmentArchetype.Sight;
    public GameObject attachmentViewPrefab;
    public bool isFlashlight = false;
    public float lightRange = 40f;
    public float lightAngle = 50f;
    public bool showCrosshairInADS = false;

    [Header("--- ATTACHMENT MODIFIERS (1 = neutral) ---")]
    public float adsZoomMultiplier = 1f;
    public float adsSpeedModifier = 1f;
    public float fireRateModifier = 1f;
    public float spreadModifier = 1f;
    public float verticalRecoilModifier = 1f;
    public float horizontalRecoilModifier = 1f;
    [Tooltip("Flat damage added per bullet (0 = neutral)")]
    public float damageBonus = 0f;
}
