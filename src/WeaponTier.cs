// Tier1 is 0: the power score uses ((int)tier + 1) * 1000.
public enum WeaponTier
{
    Tier1,
    Tier2,
    Tier3
}
