// Stand-in for the Unity engine, written for this project: Renderer, SpriteRenderer and
// TrailRenderer, plain holders of the values the code sets and reads. A trail draws no points
// here, so one set to autodestruct destroys its object once its time has run out.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public int sortingLayerID;
        public int sortingOrder;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public float minVertexDistance = 0.1f;
        private bool m_Autodestruct;
        public bool autodestruct { get { return m_Autodestruct; } set { m_Autodestruct = value; if (value) Object.Destroy(gameObject, time); } }
        public Gradient colorGradient = new Gradient();
    }
}
