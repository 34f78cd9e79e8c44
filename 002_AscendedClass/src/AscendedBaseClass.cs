/*
 * Registers a BepInEx plugin whose Awake stores the loaded instance in a static field and writes
 * one line to the Unity log.
 */
using UnityEngine;
using BepInEx;

namespace AscendedClass
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class AscendedBaseClass : BaseUnityPlugin
    {
        const string GUID = "com.jalrivan.ascended";
        const string NAME = "Ascended Class";
        const string VERSION = "1.9";
        /// <summary>
        /// Set only in Awake, so it stays null until Unity runs Awake on this plugin.
        /// </summary>
        public static AscendedBaseClass Instance;

        internal void Awake()
        {
            Instance = this;
            Debug.Log("Ascended Classkilling old versions");
        }
    }
}
