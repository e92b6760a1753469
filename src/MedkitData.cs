using UnityEngine;

/// <summary>
/// Medkits, food and drink. Every rate is applied per second of use.
/// </summary>
public class MedkitData : ItemData
{
    [Header("--- RESTORE PER SECOND ---")]
    public float healthPerSecond = 0f;
    public float hungerPerSecond = 0f;
    public float waterPerSecond = 0f;
    public float staminaRestore = 0f;

    [Tooltip("May be used while the restored stats are already full")]
    public bool allowUseAtFullMetrics = false;
}
