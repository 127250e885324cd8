// Stand-in for the engine's runtime services: Debug, Application, scenes and asset bundles.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Unity] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Unity warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Unity error] " + message); }
        public static void LogException(Exception e) { Console.WriteLine("[Unity exception] " + e); }
    }

    public static partial class Application
    {
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// Fixed at true in this stub, even where Unity would report false.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static bool isQuitting { get; private set; }
        /// <summary>
        /// Unlike Unity, this only sets isQuitting; nothing stops running.
        /// </summary>
        public static void Quit() { isQuitting = true; }
    }

    public partial class AssetBundle : Object
    {
        internal byte[] m_data;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return new AssetBundle { m_data = ms.ToArray(), name = "stream" };
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { return null; }
            return new AssetBundle { m_data = File.ReadAllBytes(path), name = Path.GetFileName(path) };
        }

        // No recompression here: the output is a plain copy of the input.
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low)
        {
            var op = new AssetBundleRecompressOperation();
            try
            {
                File.Copy(inputPath, outputPath, true);
                op.success = true;
                op.humanReadableResult = "Success";
            }
            catch (Exception e) { op.humanReadableResult = e.Message; }
            op.isDone = true;
            return op;
        }

        /// <summary>
        /// The argument is ignored here; Unity uses it to decide whether loaded assets are unloaded
        /// too.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { m_destroyed = true; }
    }

    public partial class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
        public string humanReadableResult { get; internal set; }
    }

    public enum ThreadPriority { Low, BelowNormal, Normal, High }

    public partial struct BuildCompression
    {
        internal string m_kind;
        public static BuildCompression LZ4Runtime { get { return new BuildCompression { m_kind = "LZ4" }; } }
        public static BuildCompression UncompressedRuntime { get { return new BuildCompression { m_kind = "None" }; } }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        private readonly string m_name;
        internal Scene(string name) { m_name = name; }
        public string name { get { return m_name ?? ""; } }
        public bool IsValid() { return m_name != null; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static partial class SceneManager
    {
        private static Scene s_active = new Scene("");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return s_active; }

        // Drops every root object not kept by DontDestroyOnLoad, then makes the scene active.
        public static void LoadScene(string name)
        {
            // Unlike Unity, where loading completes on the next frame, this stub destroys the old
            // objects and raises sceneLoaded immediately.
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go && go.transform.parent == null && !go.m_keep) { Object.DestroyImmediate(go); }
            }
            s_active = new Scene(name);
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }
}

namespace UnityEngine
{
    // No keyboard: a key counts as held only while a caller has put it in Held.
    public static class Input
    {
        public static readonly System.Collections.Generic.HashSet<KeyCode> Held = new System.Collections.Generic.HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
    }
}
