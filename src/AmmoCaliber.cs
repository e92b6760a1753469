// Shown with the prefix stripped and "_" turned into ".": Caliber_9_19 -> 9.19, Shell_12_70 -> 12.70.
public enum AmmoCaliber
{
    None,
    Caliber_9_19,
    Caliber_5_56_45,
    Caliber_7_62_39,
    Shell_12_70
}
