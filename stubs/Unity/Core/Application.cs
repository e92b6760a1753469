// Stand-in for the Unity engine, written for this project: Application, SceneManager and
// ScriptableObject.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string companyName = "DefaultCompany";
        public static string productName = "Highway";
        public static string version = "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool runInBackground { get; set; }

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

        public static void Quit() { Engine.QuitRequested = true; }
        public static void Quit(int exitCode) { Quit(); }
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
        public string name { get { return "Scene" + buildIndex; } }
        public bool IsValid() { return true; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { buildIndex = Engine.SceneIndex }; }
        /// Like Unity, the load happens at the end of the current frame.
        public static void LoadScene(int sceneBuildIndex) { Engine.RequestScene(sceneBuildIndex); }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { LoadScene(sceneBuildIndex); }
    }
}
