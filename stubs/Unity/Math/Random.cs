// Stand-in for the Unity engine, written for this project: UnityEngine.Random, a seedable random source.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random _rng = new System.Random();

        public static void InitState(int seed) { _rng = new System.Random(seed); }

        // A float in [0, 1], both ends included.
        public static float value => (float)(_rng.Next(0, (1 << 24) + 1) / (double)(1 << 24));

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        // The maximum is excluded; with max below min the result lies in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
                return (int)(minInclusive + _rng.NextInt64((long)maxExclusive - minInclusive));
            return (int)(minInclusive - _rng.NextInt64((long)minInclusive - maxExclusive));
        }
    }
}
