// Stand-in for the Unity engine, written for this project: Sprite, a rectangle of a Texture2D
// with a pivot and a size in world units.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_Pivot; // normalised, 0..1 within the rect
        private float m_PixelsPerUnit;

        private Sprite() { }

        public Texture2D texture { get { return m_Texture; } }
        /// The whole rect is packed as is (a Full Rect sprite).
        public Rect textureRect { get { return m_Rect; } }

        /// Local bounds in world units: size = rect size / pixelsPerUnit, centred against the pivot.
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0f);
                var center = new Vector3((0.5f - m_Pivot.x) * size.x, (0.5f - m_Pivot.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (!IsAlive(texture)) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height
                    + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            if (pixelsPerUnit <= 0f) pixelsPerUnit = 100f;
            return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = pivot, m_PixelsPerUnit = pixelsPerUnit, name = "" };
        }
    }
}
