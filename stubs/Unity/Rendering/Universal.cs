// Stand-in for URP (UnityEngine.Rendering.Universal), written for this project: the
// post-processing volume components the code drives, with URP's default parameter values, the
// camera's URP data and the pipeline asset settings.
namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Unlike URP's ColorAdjustments, this stub has no hueShift parameter, so its parameters list
    /// holds four entries, not five.
    /// </summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    /// <summary>
    /// URP's Vignette also carries color, center, smoothness and rounded; this stub keeps only
    /// intensity.
    /// </summary>
    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public enum FilmGrainLookup { Thin1 = 0, Medium3 = 4 }

    public sealed class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup>
    {
        public FilmGrainLookupParameter(FilmGrainLookup value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
        public ClampedFloatParameter scale = new ClampedFloatParameter(1f, 0.01f, 5f);
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
    }

    public enum UpscalingFilterSelection { Auto, Linear, FSR = 3 }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        private float m_RenderScale = 1f;
        /// Clamped to 0.1..2 as in URP.
        public float renderScale { get { return m_RenderScale; } set { m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); } }
        public UpscalingFilterSelection upscalingFilter = UpscalingFilterSelection.Auto;
    }
}
