// Stand-in for the Unity engine, written for this project: Camera (its settings, Camera.main) and
// Light, as plain holders of the values the code sets and reads.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public RenderTexture targetTexture;

        /// The first active, enabled camera tagged "MainCamera", else null (as Unity).
        public static Camera main
        {
            get
            {
                foreach (Camera c in Engine.FindAll(typeof(Camera), false))
                    if (c.enabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public float innerSpotAngle = 21.8f;
        public LightShadows shadows = LightShadows.None;
        public float shadowBias = 0.05f;
        public float shadowNormalBias = 0.4f;
        public float shadowNearPlane = 0.2f;
        public int cullingMask = -1;
    }
}
