/*
 * Rebuilds the ninjutsu skill prefab into seven stages, one per jutsu level, and cuts its stamina
 * cost. ChangeStages resizes the skill's stage array to seven. It then fills slot n-1 with a new
 * stage that takes its icon from NinjutsuIcon{n}.PNG in the main pack's texture folder and its
 * cast animation from NinjaAnim. A Harmony postfix divides that skill's stamina cost by four.
 */
using DraveZa;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Shinobi
{
    public static class ShinobiStageManager
    {
        public static Dictionary<int, Sprite> NinjaIcons = new Dictionary<int, Sprite>()
        {
            { 1, null },
            { 2, null },
            { 3, null },
            { 4, null },
            { 5, null },
            { 6, null },
            { 7, null },
        };

        /// <summary>
        /// Keys 1 to 7 are stage numbers; key n fills stage slot n-1.
        /// </summary>
        public static Dictionary<int, Character.SpellCastType> NinjaAnim = new Dictionary<int, Character.SpellCastType>()
        {
            { 1, Character.SpellCastType.Sorcery },
            { 2, Character.SpellCastType.NinjaIce },
            { 3, Character.SpellCastType.Corrupt },
            { 4, Character.SpellCastType.Rain },
            { 5, Character.SpellCastType.FireAimed },
            { 6, Character.SpellCastType.AncientIce },
            { 7, Character.SpellCastType.FireSelf },
        };

        /// <summary>
        /// Static initializers run when this class is first used, so the pack and its texture
        /// folder are looked up at that point.
        /// </summary>
        private static SLPack slpack = SL.GetSLPack(SLPackIDs.mainSLPack);
        private static string pathForCategory = slpack.GetPathForCategory<SLPacks.Categories.Texture2DCategory>();

        private static string jutsuIcon = "NinjutsuIcon";

        public static void ChangeStages()
        {
            var original = ResourcesPrefabManager.Instance.GetItemPrefab(ShinobiIDs.ninjutsuID) as LevelAttackSkill;
            // Resize keeps existing entries, but the loop below replaces all seven slots with new
            // stages anyway.
            Array.Resize(ref original.m_skillStages, 7);

            foreach (int index in NinjaAnim.Keys)
            {
                var newStage = new LevelAttackSkill.SkillStage();
                original.m_skillStages[index - 1] = newStage;

                // For index 3 this loads NinjutsuIcon3.PNG and, from the table, the Corrupt cast
                // animation.
                original.m_skillStages[index - 1].StageIcon = LoadSprite(jutsuIcon + index.ToString() + ".PNG");
                original.m_skillStages[index - 1].StageAnim = NinjaAnim[index];
            }
        }
        private static Sprite LoadSprite(string iconName)
        {
            return CustomTextures.CreateSprite(CustomTextures.LoadTexture(Path.Combine(pathForCategory, iconName), false, false));
        }

        [HarmonyPatch(typeof(AttackSkill), "GetStaminaCost")]
        public class AttackSkill_GetStaminaCost
        {
            public static void Postfix(ref float __result, AttackSkill __instance)
            {
                if (__instance.ItemID == ShinobiIDs.ninjutsuID)
                {
                    // For example, a cost of 20 becomes 5; every other skill keeps its cost.
                    __result /= 4;
                }
            }
        }
    }
}
