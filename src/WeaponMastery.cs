/// <summary>
/// An operator's passive handling for one weapon category. 1 = neutral on every multiplier.
/// </summary>
[System.Serializable]
public class WeaponMastery
{
    public WeaponCategory category = WeaponCategory.Rifle;
    public float recoilMult = 1f;
    public float spreadMult = 1f;
    public float adsSpeedMult = 1f;
}
