// Stand-in for the Unity engine, written for this project: Gradient with its GradientColorKey and GradientAlphaKey.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        /// Nothing reads a gradient back, so the keys are not kept.
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }
}
