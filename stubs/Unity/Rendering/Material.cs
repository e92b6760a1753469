// Stand-in for the Unity engine, written for this project: Shader (found by name) and Material,
// made from a shader.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader() { }

        /// The shader of that name; the same object each time.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_Shaders.TryGetValue(name, out var s) || !IsAlive(s))
                s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { }
    }
}
