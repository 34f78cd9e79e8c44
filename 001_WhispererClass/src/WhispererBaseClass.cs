/*
 * Registers a BepInEx plugin that, once Unity calls Awake, stores itself in a static field and
 * writes one log line.
 */
using BepInEx;
using UnityEngine;

namespace WhispererClass
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class WhispererBaseClass : BaseUnityPlugin
    {
        private const string GUID = "com.jalrivan.whisperer";
        private const string NAME = "Whisperer Class";
        private const string VERSION = "1.9";
        /// <summary>
        /// Stays null until Awake runs, so code reading it earlier gets no plugin.
        /// </summary>
        public static WhispererBaseClass Instance;

        internal void Awake()
        {
            Instance = this;
            Debug.Log("Whisperer Class=> killing old versions");
        }

        private void SL_OnPacksLoaded() { }
        internal void Start() { }
    }
}
