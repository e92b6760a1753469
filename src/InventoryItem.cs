/*
 * Holds one inventory entry's grid position, ammo, fire mode, inspection flag, slot attachments
 * and skin id; for weapon data the constructor also picks a skin and builds a full default
 * magazine.
 */
using UnityEngine;

[System.Serializable]
public class InventoryItem
{
    public ItemData data;
    public int gridX;
    public int gridY;
    public int currentAmmo;

    public InventoryItem attachedMagazine;

    public bool isInspected;

    public int currentFireModeIndex;

    // --- УСТАНОВКИ (Описывают ТОЛЬКО модификацию) ---
    public string skinId = "weapon_default";

    /// <summary>
    /// Keyed by int; starts empty for every item.
    /// </summary>
    public System.Collections.Generic.Dictionary<int, InventoryItem> attachments = new System.Collections.Generic.Dictionary<int, InventoryItem>();

    public InventoryItem(ItemData itemData, int x, int y, int ammo = 0, string customSkinId = "")
    {
        data = itemData;
        gridX = x;
        gridY = y;
        currentAmmo = ammo;
        isInspected = false;
        currentFireModeIndex = 0;

        // Non-weapon items keep the "weapon_default" field value and get no magazine.
        if (data is WeaponData weapon)
        {
            // Если задан кастомный скин, ставим его
            if (!string.IsNullOrEmpty(customSkinId))
            {
                skinId = customSkinId;
            }
            else if (EconomyManager.Profile != null)
            {
                // Used only when no custom skin is passed and a profile exists, looked up by the
                // weapon's item name.
                skinId = EconomyManager.Profile.GetEquippedWeaponSkinId(weapon.itemName);
            }
            else
            {
                skinId = "weapon_default";
            }

            if (weapon.defaultMagazine != null)
            {
                // Создаем полный магазин
                attachedMagazine = new InventoryItem(weapon.defaultMagazine, -1, -1, weapon.defaultMagazine.maxCapacity, "");
                attachedMagazine.isInspected = false;
            }
        }
    }
}
