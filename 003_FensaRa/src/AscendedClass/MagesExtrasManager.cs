using FensaRa.Apothecary;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using MadDelayedDamage;

namespace AscendedClass
{
    //a class to manage every new class being added in, as it will save time on making a ton of behaviours
    public class MagesExtrasManager : MonoBehaviour
    {
        public static MagesExtrasManager Instance;
        private MagesDamageManager dmgManager;

        internal void Awake()
        {
            Instance = this;
            dmgManager = FindObjectOfType<MagesDamageManager>();
        }

        //soulmagerelated
        public string confluxCenter = "Chersonese_Dungeon4_CommonPath";
        /// <summary>
        /// The soul mage spawns here, and the summon check measures distance from this point.
        /// </summary>
        public Vector3 soulTCoords = new Vector3(-436.5f, -8.6f, -95.8f);
        private Character soulTrainer;
        //also no longer under a sceneview cause I don't really feel like making it so since I'm pretty sure it's always global
        private IEnumerator SpawnSoulTrainer(bool active)
        {

            Vector3 trainerRot = new Vector3(0f, 62.6f, 0f);
            //give it a moment to actually load
            yield return new WaitForSeconds(2f);

            // One summoned trainer at a time; another can come once it is gone with its scene.
            if (!soulTrainer)
            {
                soulTrainer = SideLoader.SL.GetSLPack(DraveZa.SLPackIDs.ascendSLPack).CharacterTemplates[DraveZa.TrainerIDs.soulMage].Spawn(soulTCoords, trainerRot, UID.Generate(), null);
            }
            yield break;
        }

        //soul mage's reveal soul behaviour
        [HarmonyLib.HarmonyPatch(typeof(Item), "Use", new Type[] { typeof(Character) })]
        public class Item_Usage
        {
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(Item __instance, Character _character)
            {
                if (_character.IsAI) { return; }

                //soulmage summon
                if (__instance.ItemID == VanillaIDs.revealSoulID)
                {
                    // The caster needs at least 1 max mana, the conflux scene, and to be within 50
                    // units of the trainer point.
                    if (_character.Stats.MaxMana >= 1f && SceneManagerHelper.ActiveSceneName == Instance.confluxCenter && Vector3.Distance(Instance.soulTCoords, _character.transform.position) <= 50f)
                    {
                        Instance.StartCoroutine(Instance.SpawnSoulTrainer(true));
                    }
                }
            }
        }
    }
}
