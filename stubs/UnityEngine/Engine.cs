// Stand-in for the rest of the Unity engine that the plugins touch: logging, animator, materials,
// renderers, sprites, textures, asset bundles and scenes. Nothing is drawn; art assets are blank.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            // The stack trace passed is always empty here, whereas Unity passes the real one.
            logMessageReceived?.Invoke(text, "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Write(message, LogType.Log); }
        public static void LogError(object message) { Application.Write(message, LogType.Error); }
        public static void LogException(Exception exception) { Application.Write(exception, LogType.Exception); }
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

        /// <summary>
        /// Parameters are only stored; no state machine reads them, and ResetTrigger does nothing.
        /// </summary>
        public void SetBool(string name, bool value) { m_bools[name] = value; }
        public void ResetTrigger(string name) { }
    }

    public class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// A plain field here, while Unity's material getter gives each renderer its own copy of
        /// the shared material.
        /// </summary>
        public Material material;
    }

    public class ParticleSystem : Component { }

    public class Texture2D : Object
    {
        public int width;
        public int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Reads the size of a PNG image into the texture; false when the data is no PNG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature))
            {
                return false;
            }
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }

    /// <summary>
    /// An asset bundle file. Its art is not read: each asset asked for by name comes back as a blank
    /// placeholder of the asked type, the same object for the same name.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            // Any existing file gives a bundle here, while Unity returns null for a file that is
            // not a valid asset bundle.
            return File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!m_assets.TryGetValue(name, out Object asset))
            {
                asset = typeof(T) == typeof(Material) ? new Material(name) : (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = name;
                m_assets[name] = asset;
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene s_active = new Scene { name = "" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return s_active;
        }

        /// <summary>
        /// The scene switches at once and no object is destroyed, while Unity finishes the load on
        /// the next frame and, in Single mode, unloads the old scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            s_active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
