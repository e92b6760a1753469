// Stand-in for the Unity engine, written for this project: Gradient with its GradientColorKey and GradientAlphaKey.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys =
            { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys =
            { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set => _colorKeys = Sorted(value);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => _alphaKeys = Sorted(value);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = Sorted(colorKeys);
            _alphaKeys = Sorted(alphaKeys);
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = _colorKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _colorKeys[i].time < time) i++;
                if (i == 0) c = _colorKeys[0].color;
                else if (i == n) c = _colorKeys[n - 1].color;
                else
                {
                    GradientColorKey k0 = _colorKeys[i - 1], k1 = _colorKeys[i];
                    c = Color.Lerp(k0.color, k1.color, Mathf.InverseLerp(k0.time, k1.time, time));
                }
            }
            float alpha = 1f;
            n = _alphaKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _alphaKeys[i].time < time) i++;
                if (i == 0) alpha = _alphaKeys[0].alpha;
                else if (i == n) alpha = _alphaKeys[n - 1].alpha;
                else
                {
                    GradientAlphaKey k0 = _alphaKeys[i - 1], k1 = _alphaKeys[i];
                    alpha = Mathf.Lerp(k0.alpha, k1.alpha, Mathf.InverseLerp(k0.time, k1.time, time));
                }
            }
            c.a = alpha;
            return c;
        }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            GradientColorKey[] copy = keys == null ? new GradientColorKey[0] : (GradientColorKey[])keys.Clone();
            System.Array.Sort(copy, (p, q) => p.time.CompareTo(q.time));
            return copy;
        }

        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            GradientAlphaKey[] copy = keys == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])keys.Clone();
            System.Array.Sort(copy, (p, q) => p.time.CompareTo(q.time));
            return copy;
        }
    }
}
