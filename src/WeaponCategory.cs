// Weapon class; the armory groups weapons by it in this order.
public enum WeaponCategory
{
    Pistol,
    Rifle,
    Shotgun,
    SMG,
    Sniper
}
