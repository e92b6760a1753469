using UnityEngine;

/// <summary>
/// Hour of the day for the atmosphere: starts at startHour and runs during a match, wrapping at
/// 24. The perpetual sun and night rules hold it at noon or midnight.
/// </summary>
public class DayNightCycle : MonoBehaviour
{
    public static DayNightCycle Instance;

    [Header("--- ВРЕМЯ СУТОК ---")]
    [Range(0f, 24f)] public float startHour = 12f;
    [Tooltip("In-game hours per real second")]
    public float hoursPerSecond = 0.02f;

    public float LocalTime { get; private set; }

    private bool _wasGameActive = false;

    private void Awake()
    {
        Instance = this;
        LocalTime = startHour;
    }

    private void Update()
    {
        bool active = NetworkMenu.IsGameActive;
        // Each match starts at startHour
        if (active && !_wasGameActive) LocalTime = startHour;
        _wasGameActive = active;

        if (NetworkMenu.MutatorPerpetualSun) { LocalTime = 12f; return; }
        if (NetworkMenu.MutatorPerpetualNight) { LocalTime = 0f; return; }
        if (!active) return;

        LocalTime += hoursPerSecond * Time.deltaTime;
        while (LocalTime >= 24f) LocalTime -= 24f;
    }
}
