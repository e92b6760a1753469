// Item category; decides how the inventory sorts, shows and uses an item.
public enum ItemType
{
    Weapon,
    Armor,
    Magazine,
    AmmoBox,
    Medkit,
    Food,
    Drink,
    Explosive,
    Attachment,
    Other,
    Misc
}
