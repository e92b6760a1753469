/// <summary>
/// Firing modes a weapon can use: semi-automatic, burst or fully automatic.
/// </summary>
public enum FireMode
{
    Semi,
    Burst,
    Auto
}
