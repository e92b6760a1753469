/// <summary>
/// Rarity colours as rich-text hex, the same colours GachaUI.GetRarityColor draws.
/// </summary>
public static class OperatorClassExtensions
{
    /// <summary>
    /// Extends SkinRarity, despite the class name, and maps each listed rarity to a fixed hex
    /// string that can go straight into a rich-text colour tag.
    /// </summary>
    public static string GetRarityHexColor(this SkinRarity rarity)
    {
        switch (rarity)
        {
            case SkinRarity.Common: return "#B3B3B3";    // (0.7, 0.7, 0.7)
            case SkinRarity.Rare: return "#4D99FF";      // (0.3, 0.6, 1)
            case SkinRarity.Epic: return "#9933FF";      // (0.6, 0.2, 1)
            case SkinRarity.Legendary: return "#FFBF33"; // (1, 0.75, 0.2)
            case SkinRarity.Exotic: return "#F24040";    // (0.95, 0.25, 0.25)
            // Any value outside the five named rarities, such as a cast int, falls back to white.
            default: return "#FFFFFF";
        }
    }
}
