// Weapon slot an attachment fits; also names the view-model socket ("Socket_" + value).
public enum AttachmentArchetype
{
    Sight,
    Muzzle,
    Grip,
    Laser,
    Stock
}
