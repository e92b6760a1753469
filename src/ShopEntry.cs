/*
 * Serializable shop listing that holds an item, a manual price, a price-override flag and a
 * quantity, with Unity tooltips on two fields.
 */
using UnityEngine;

[System.Serializable]
public class ShopEntry
{
    [Tooltip("Если включено, будет использована ручная цена 'price' вместо авто-расчёта.")]
    public bool overrideAutoPrice = false;

    public ItemData itemData;
    
    [Tooltip("Ручная базовая цена. Игнорируется, если включен авто-расчёт.")]
    public int price = 100;
    
    public int quantity = 1;
}
