// Stand-in for the Unity engine, written for this project: Application, SceneManager and
// ScriptableObject.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// These are plain writable fields here, while Unity's companyName and productName are
        /// read-only.
        /// </summary>
        public static string companyName = "DefaultCompany";
        public static string productName = "Highway";
        public static int targetFrameRate { get; set; } = -1;

        /// UNITY_DATA_PATH when set, else ~/.config/unity3d/companyName/productName.
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
                if (!string.IsNullOrEmpty(env)) return env;
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(home, ".config", "unity3d", companyName, productName);
            }
        }

        /// <summary>
        /// Here Quit only sets a flag for the engine loop, while Unity's Quit closes the player.
        /// </summary>
        public static void Quit() { Engine.QuitRequested = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { buildIndex = Engine.SceneIndex }; }
        /// Like Unity, the load happens at the end of the current frame.
        public static void LoadScene(int sceneBuildIndex) { Engine.RequestScene(sceneBuildIndex); }
    }
}
