// Gear slot an item goes into. None is for items that fit no slot.
public enum EquipSlot
{
    None,
    Helmet,
    Vest,
    Tactical
}
