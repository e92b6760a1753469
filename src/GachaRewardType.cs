/// <summary>
/// What a loot-pool prize grants: an operator or weapon, or a skin for one.
/// </summary>
public enum GachaRewardType
{
    OperatorSkin,
    WeaponSkin,
    Operator,
    Weapon
}
