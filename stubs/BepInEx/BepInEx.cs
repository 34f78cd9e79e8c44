// Stand-in for BepInEx, the plugin loader the game runs the plugins under: the plugin attribute, the
// plugin base class with its logger, config entries, and a small chainloader that puts every
// [BepInPlugin] class of the given assemblies on one GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private Logging.ManualLogSource m_logger;

        public BepInPlugin Info { get { return GetType().GetCustomAttribute<BepInPlugin>(); } }

        protected Logging.ManualLogSource Logger
        {
            get { return m_logger ??= new Logging.ManualLogSource(Info?.Name ?? GetType().Name); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds every plugin class of the assemblies to the manager GameObject, in the given order:
        /// each Awake runs as it is added, and Start on the next frame.
        /// </summary>
        public static List<BaseUnityPlugin> Start(params Assembly[] assemblies)
        {
            ManagerObject ??= new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    Debug.Log("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                    plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
                }
            }
            return plugins;
        }
    }
}
