/*
 * Swaps the materials on a character's visible renderers for a material loaded from a SideLoader
 * asset bundle. DelayedApplyMaterials is a coroutine, so it only runs when passed to
 * StartCoroutine, and it waits one second before loading.
 */
using FensaRa;
using BepInEx;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DraveZa
{
    internal static class VFXManager
    {
        private static string madSLPack = SLPackIDs.madSLPack;
        private static string madBundle = SLPackIDs.madBundle;

        private static string madAstralMat = SLPackIDs.madAstralMatPurple;

        public static IEnumerator DelayedApplyMaterials(Character character)
        {
            yield return new WaitForSeconds(1f);

            Material mad_astral_mat = GetFromAssetBundle<Material>(madSLPack, madBundle, madAstralMat);

            // Nothing changes if packs are not loaded yet or the load finds nothing; particle
            // renderers and the bald hair mesh keep their own materials.
            if (mad_astral_mat != null)
            {
                foreach (Renderer renderer in character.VisualHolderTrans.GetComponentsInChildren<Renderer>())
                {
                    if (renderer.gameObject.GetComponent<ParticleSystem>() == null && renderer.transform.name != "Hair0_Bald")
                    {
                        renderer.material = mad_astral_mat;
                    }
                }
            }
        }


        public static T GetFromAssetBundle<T>(string SLPackName, string AssetBundle, string key) where T : UnityEngine.Object
        {
            if (!SL.PacksLoaded)
                return null;

            else
                return SL.GetSLPack(SLPackName).AssetBundles[AssetBundle].LoadAsset<T>(key);
        }
    }
}
