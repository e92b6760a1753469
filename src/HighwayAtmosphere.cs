/*
 * Drives one global post-processing volume whose color grading and lens effects follow the current
 * biome and the local time of day. Awake finds or creates the Volume, its profile and six effect
 * overrides, then seeds the blended state with the Outskirts midday palette. SetBiome only records
 * the biome. Each Update rebuilds the target palette from that biome and the day-night clock,
 * moves the current values a fraction of the way toward it, and writes the result into the
 * overrides. The camera is found lazily and given post-processing so the volume is visible on it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Центральный контроллер кинематографической атмосферы Сороки.
/// Реализует плавные переходы цветокоррекции URP Post-Processing между 6 уникальными биомами,
/// а также управляет визуальными эффектами (зерно, виньетка, хроматическая аберрация, искажение объектива).
/// </summary>
public class HighwayAtmosphere : MonoBehaviour
{
    /// <summary>
    /// Assigned by the first instance to wake, so other components can reach the controller without
    /// a scene reference.
    /// </summary>
    public static HighwayAtmosphere Instance { get; private set; }

    [Header("--- НАСТРОЙКИ СМЕШИВАНИЯ ---")]
    [Tooltip("Скорость плавного перехода между палитрами биомов")]
    public float biomeTransitionSpeed = 2.0f;

    private Volume _postProcessVolume;
    /// <summary>
    /// These point at overrides inside the profile. GetOrCreateEffects fills them once and
    /// ApplySettingsToURP writes them every frame.
    /// </summary>
    private ColorAdjustments _colorAdjustments;
    private Vignette _vignette;
    private FilmGrain _filmGrain;
    private ChromaticAberration _chromaticAberration;
    private LiftGammaGain _liftGammaGain;
    private LensDistortion _lensDistortion;

    /// <summary>
    /// Cached camera that must render post-processing. It is replaced whenever it is destroyed or
    /// becomes inactive.
    /// </summary>
    private Camera _targetCamera;
    private UniversalAdditionalCameraData _cameraData;

    /// <summary>
    /// _currentSettings is the blended palette that is actually applied. _targetSettings is rebuilt
    /// every frame and is what the blend moves toward.
    /// </summary>
    private BiomeVisualSettings _currentSettings;
    private BiomeVisualSettings _targetSettings;
    private BiomeType _currentBiome;
    public BiomeType CurrentBiome => _currentBiome;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);

        // The volume and its profile must exist first, because GetOrCreateEffects reads the
        // profile.
        InitializeVolume();
        GetOrCreateEffects();
        
        // Базовые параметры
        _currentSettings = GetBiomeSettings(BiomeType.Outskirts, 12f);
        _targetSettings = _currentSettings;
    }

    /// <summary>
    /// Only stores the biome, and a repeated call with the same biome does nothing. The visible
    /// change appears gradually, because Update reads _currentBiome on the next frame and blends
    /// toward the new palette.
    /// </summary>
    public void SetBiome(BiomeType newBiome)
    {
        if (_currentBiome != newBiome)
        {
            _currentBiome = newBiome;
        }
    }

    private void InitializeVolume()
    {
        _postProcessVolume = GetComponent<Volume>();
        if (_postProcessVolume == null)
        {
            _postProcessVolume = gameObject.AddComponent<Volume>();
        }

        // Being global makes the volume apply wherever the camera is. The high priority lets its
        // overrides win over volumes with lower priority.
        _postProcessVolume.isGlobal = true;
        _postProcessVolume.priority = 999f;
        
        if (_postProcessVolume.profile == null)
        {
            _postProcessVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        }
    }

    private void GetOrCreateEffects()
    {
        VolumeProfile profile = _postProcessVolume.profile;

        // Overrides already in the profile are reused. Missing ones are added with overriding off,
        // so only parameters later set through Override take effect.
        if (!profile.TryGet(out _colorAdjustments)) _colorAdjustments = profile.Add<ColorAdjustments>(false);
        if (!profile.TryGet(out _vignette)) _vignette = profile.Add<Vignette>(false);
        if (!profile.TryGet(out _filmGrain)) _filmGrain = profile.Add<FilmGrain>(false);
        if (!profile.TryGet(out _chromaticAberration)) _chromaticAberration = profile.Add<ChromaticAberration>(false);
        if (!profile.TryGet(out _liftGammaGain)) _liftGammaGain = profile.Add<LiftGammaGain>(false);
        if (!profile.TryGet(out _lensDistortion)) _lensDistortion = profile.Add<LensDistortion>(false);

        // Включаем нужные блоки
        _colorAdjustments.active = true;
        _vignette.active = true;
        _filmGrain.active = true;
        // Grain type is set once here and is not part of the per-biome blend.
        _filmGrain.type.Override(FilmGrainLookup.Medium3);
        _chromaticAberration.active = true;
        _liftGammaGain.active = true;
        _lensDistortion.active = true;

        // Лёгкое искажение объектива
        _lensDistortion.intensity.Override(-0.15f);
        _lensDistortion.scale.Override(1.02f);
    }

    private BiomeVisualSettings GetBiomeSettings(BiomeType type, float time)
    {
        // Night spans both ends of the clock: 4.5 and 5 count as night, 5.1 and 12 as day, and 20
        // or later as night again.
        bool isNight = time >= 20f || time <= 5f;
        BiomeVisualSettings s = new BiomeVisualSettings();

        // A biome not listed below returns s exactly as freshly constructed.
        switch (type)
        {
            case BiomeType.Outskirts:
                s.exposure = isNight ? -0.1f : 0.05f;
                s.contrast = 22f;
                s.saturation = -28f;
                s.colorFilter = isNight ? new Color(0.68f, 0.75f, 0.72f) : new Color(0.78f, 0.85f, 0.80f);
                s.lift = new Vector4(-0.03f, 0.02f, 0.02f, 0f);
                s.gamma = new Vector4(0f, -0.01f, 0.01f, 0f);
                s.gain = Vector4.zero;
                s.vignetteIntensity = 0.35f;
                s.grainIntensity = 0.25f;
                s.chromaticIntensity = 0.10f;
                break;

            case BiomeType.Underpass:
                s.exposure = isNight ? -0.75f : -0.50f;
                s.contrast = 45f;      // Жёсткий контраст
                s.saturation = -55f;    // Приглушённые цвета подземелья
                s.colorFilter = new Color(0.20f, 0.38f, 0.55f); // Сине-бирюзовый фильтр
                s.lift = new Vector4(-0.12f, -0.06f, 0.02f, 0f);
                s.gamma = new Vector4(-0.08f, -0.03f, 0.05f, 0f);
                s.gain = new Vector4(-0.05f, 0f, 0.05f, 0f);
                s.vignetteIntensity = 0.55f;
                s.grainIntensity = 0.45f;
                s.chromaticIntensity = 0.35f;
                break;

            case BiomeType.BackwaterTown:
                s.exposure = isNight ? 0f : 0.10f;
                s.contrast = 20f;
                s.saturation = -20f;
                s.colorFilter = isNight ? new Color(0.65f, 0.60f, 0.68f) : new Color(0.90f, 0.85f, 0.78f);
                s.lift = new Vector4(0.02f, 0f, 0.02f, 0f);
                s.gamma = Vector4.zero;
                s.gain = Vector4.zero;
                s.vignetteIntensity = 0.30f;
                s.grainIntensity = 0.20f;
                s.chromaticIntensity = 0.08f;
                break;

            case BiomeType.AridDesert:
                s.exposure = isNight ? 0.25f : 0.30f;
                s.contrast = 30f;
                s.saturation = 15f;
                s.colorFilter = isNight ? new Color(0.80f, 0.85f, 1.00f) : new Color(1.00f, 0.88f, 0.60f);
                s.lift = new Vector4(-0.04f, -0.01f, 0.06f, 0f);
                s.gamma = new Vector4(0.02f, 0.01f, -0.02f, 0f);
                s.gain = new Vector4(0.10f, 0.06f, -0.02f, 0f);
                s.vignetteIntensity = 0.22f;
                s.grainIntensity = 0.12f;
                s.chromaticIntensity = 0.05f;
                break;

            case BiomeType.LowlandMarsh:
                s.exposure = isNight ? -0.20f : -0.10f;
                s.contrast = 28f;
                s.saturation = -35f;
                s.colorFilter = isNight ? new Color(0.48f, 0.60f, 0.52f) : new Color(0.60f, 0.70f, 0.52f);
                s.lift = new Vector4(-0.02f, 0.03f, -0.01f, 0f);
                s.gamma = new Vector4(0f, 0.02f, 0f, 0f);
                s.gain = Vector4.zero;
                s.vignetteIntensity = 0.38f;
                s.grainIntensity = 0.28f;
                s.chromaticIntensity = 0.15f;
                break;

            case BiomeType.Southshore:
                s.exposure = isNight ? 0.10f : 0.40f;
                s.contrast = 32f;
                s.saturation = 22f;
                s.colorFilter = isNight ? new Color(0.90f, 0.78f, 0.65f) : new Color(1.00f, 0.88f, 0.62f);
                s.lift = new Vector4(0.04f, 0.01f, -0.03f, 0f);
                s.gamma = new Vector4(0.05f, 0.02f, -0.02f, 0f);
                s.gain = new Vector4(0.10f, 0.06f, 0f, 0f);
                s.vignetteIntensity = 0.20f;
                s.grainIntensity = 0.10f;
                s.chromaticIntensity = 0.06f;
                break;
        }

        return s;
    }

    private void Update()
    {
        EnsureCameraSetup();

        // Without a day-night clock, time defaults to 12, which always selects the day variant of
        // each palette.
        float currentDayTime = DayNightCycle.Instance != null ? DayNightCycle.Instance.LocalTime : 12f;
        _targetSettings = GetBiomeSettings(_currentBiome, currentDayTime);

        // At 60 fps with speed 2, t is about 0.033, so each frame closes about 3.3% of the
        // remaining gap. After one second roughly 87% of the change is done, since 0.967 to the
        // 60th power is about 0.13.
        float lerpSpeed = Time.deltaTime * biomeTransitionSpeed;

        // Плавная интерполяция значений
        _currentSettings.exposure = Mathf.Lerp(_currentSettings.exposure, _targetSettings.exposure, lerpSpeed);
        _currentSettings.contrast = Mathf.Lerp(_currentSettings.contrast, _targetSettings.contrast, lerpSpeed);
        _currentSettings.saturation = Mathf.Lerp(_currentSettings.saturation, _targetSettings.saturation, lerpSpeed);
        _currentSettings.colorFilter = Color.Lerp(_currentSettings.colorFilter, _targetSettings.colorFilter, lerpSpeed);
        
        _currentSettings.lift = Vector4.Lerp(_currentSettings.lift, _targetSettings.lift, lerpSpeed);
        _currentSettings.gamma = Vector4.Lerp(_currentSettings.gamma, _targetSettings.gamma, lerpSpeed);
        _currentSettings.gain = Vector4.Lerp(_currentSettings.gain, _targetSettings.gain, lerpSpeed);

        _currentSettings.vignetteIntensity = Mathf.Lerp(_currentSettings.vignetteIntensity, _targetSettings.vignetteIntensity, lerpSpeed);
        _currentSettings.grainIntensity = Mathf.Lerp(_currentSettings.grainIntensity, _targetSettings.grainIntensity, lerpSpeed);
        _currentSettings.chromaticIntensity = Mathf.Lerp(_currentSettings.chromaticIntensity, _targetSettings.chromaticIntensity, lerpSpeed);

        // Blended values are written only after every field has been stepped, so all effects use
        // the same frame's palette.
        ApplySettingsToURP();
    }

    private void EnsureCameraSetup()
    {
        // The camera is reselected only when the cached one is gone or inactive, so the lookup and
        // component setup do not run every frame.
        if (_targetCamera == null || !_targetCamera.gameObject.activeInHierarchy)
        {
            // The camera tagged MainCamera is preferred, and any camera in the scene is the
            // fallback.
            _targetCamera = Camera.main;
            if (_targetCamera == null)
            {
                _targetCamera = FindFirstObjectByType<Camera>();
            }

            if (_targetCamera != null)
            {
                _cameraData = _targetCamera.GetComponent<UniversalAdditionalCameraData>();
                if (_cameraData == null)
                {
                    _cameraData = _targetCamera.gameObject.AddComponent<UniversalAdditionalCameraData>();
                }
                // Without this flag the camera ignores volumes, and none of the grading below
                // would be visible.
                _cameraData.renderPostProcessing = true;
            }
        }
    }

    private void ApplySettingsToURP()
    {
        // Each block is guarded separately, so a missing override skips only its own parameters.
        if (_colorAdjustments != null)
        {
            _colorAdjustments.postExposure.Override(_currentSettings.exposure);
            _colorAdjustments.contrast.Override(_currentSettings.contrast);
            _colorAdjustments.saturation.Override(_currentSettings.saturation);
            _colorAdjustments.colorFilter.Override(_currentSettings.colorFilter);
        }

        if (_liftGammaGain != null)
        {
            _liftGammaGain.lift.Override(_currentSettings.lift);
            _liftGammaGain.gamma.Override(_currentSettings.gamma);
            _liftGammaGain.gain.Override(_currentSettings.gain);
        }

        if (_vignette != null)
        {
            // Clamp01 keeps the intensities within 0 to 1, even while a blend passes through
            // values between palettes.
            _vignette.intensity.Override(Mathf.Clamp01(_currentSettings.vignetteIntensity));
        }

        if (_filmGrain != null)
        {
            _filmGrain.intensity.Override(Mathf.Clamp01(_currentSettings.grainIntensity));
        }

        if (_chromaticAberration != null)
        {
            _chromaticAberration.intensity.Override(Mathf.Clamp01(_currentSettings.chromaticIntensity));
        }
    }
}
