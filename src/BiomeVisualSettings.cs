using UnityEngine;

/// <summary>
/// Post-processing look of a biome; HighwayAtmosphere blends between two of these every frame.
/// </summary>
[System.Serializable]
public struct BiomeVisualSettings
{
    public float exposure;
    public float contrast;
    public float saturation;
    public Color colorFilter;
    public Vector4 lift;
    public Vector4 gamma;
    public Vector4 gain;
    public float vignetteIntensity;
    public float grainIntensity;
    public float chromaticIntensity;
}
