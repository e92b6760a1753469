// The int values rise with rarity (the gacha sorts rarest first by them).
public enum SkinRarity
{
    Common = 0,
    Rare = 1,
    Epic = 2,
    Legendary = 3,
    Exotic = 4
}
