// Stand-in for the Unity engine, written for this project: UnityEngine.Rendering - the render
// pipeline setting, ShadowCastingMode, and the volume framework (Volume, VolumeProfile,
// VolumeComponent and its parameters) as plain holders of the values the code sets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    /// <summary>
    /// Unlike Unity, where currentRenderPipeline is read-only and follows the quality and graphics
    /// settings, this stub lets code assign it directly.
    /// </summary>
    public static class GraphicsSettings
    {
        /// The active pipeline asset; the scene sets it (null = built-in pipeline).
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get { return m_Value; } set { m_Value = value; } }

        /// Sets the value and marks it overridden.
        public void Override(T x) { overrideState = true; value = x; }

        public override string ToString() { return value + " (override " + overrideState + ")"; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min; this.max = max;
        }

        public override float value { get { return m_Value; } set { m_Value = Mathf.Clamp(value, min, max); } }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        [NonSerialized] private ReadOnlyCollection<VolumeParameter> m_Parameters;

        /// The component's parameter fields, in declaration order.
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                if (m_Parameters == null)
                {
                    var list = new List<VolumeParameter>();
                    foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                        if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) list.Add(p);
                    m_Parameters = list.AsReadOnly();
                }
                return m_Parameters;
            }
        }

        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet<T>(out _)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.name = typeof(T).Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        /// <summary>
        /// This stub matches with "is T", so a subclass of T also counts; Unity's TryGet compares
        /// each component's exact type with typeof(T).
        /// </summary>
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile profile;
    }
}
