/*
 * Tracks which of the three mudra status effects the local player carries and encodes that mix as
 * the level of the ActiveJutsu level status. A Harmony postfix on
 * StatusEffectManager.AddStatusEffect runs after each added status. When the added effect's
 * identifier is one of the mudra effect names, CheckActiveMudras scans all current statuses. If
 * any mudra is present, SetActiveJutsu adds ActiveJutsu when missing and sets its level from the
 * combination.
 */
using DraveZa;
using HarmonyLib;
using SideLoader;
using System;
using UnityEngine;

namespace Shinobi
{
    public static class ShinobiMudraManager
    {

        private static void CheckActiveMudras(StatusEffectManager effectManager)
        {
            bool ten = false;
            bool chi = false;
            bool jin = false;

            string tenEffectName = ShinobiIDs.Mudras[ShinobiIDs.MudraTen];
            string chiEffectName = ShinobiIDs.Mudras[ShinobiIDs.MudraChi];
            string jinEffectName = ShinobiIDs.Mudras[ShinobiIDs.MudraJin];

            // A single pass sets one flag per mudra found; several copies of the same effect just
            // set the same flag again.
            foreach (var effect in effectManager.Statuses)
            {
                if (effect.IdentifierName == tenEffectName)
                {
                    ten = true;
                }
                if (effect.IdentifierName == chiEffectName)
                {
                    chi = true;
                }
                if (effect.IdentifierName == jinEffectName)
                {
                    jin = true;
                }
            }
            // When no mudra is present, ActiveJutsu is left untouched.
            if (ten || chi || jin)
            {
                SetActiveJutsu(effectManager, ten, chi, jin);
            }
        }

        private static void SetActiveJutsu(StatusEffectManager effectManager, bool Ten, bool Chi, bool Jin)
        {
            // ActiveJutsu is added first when missing, so the lookup below finds it.
            if (!effectManager.HasStatusEffect(ShinobiIDs.activeJutsu))
            {
                effectManager.AddStatusEffect(ShinobiIDs.activeJutsu);
            }
            var jutsu = effectManager.GetStatusEffectOfName(ShinobiIDs.activeJutsu) as LevelStatusEffect;

            // The combinations map to levels as follows: Ten gives 1, Chi 2, Jin 3, Ten+Chi 4,
            // Chi+Jin 5, Ten+Jin 6 and all three 7. For example, Ten and Jin without Chi take the
            // Ten branch, then the not-Chi branch, then the Jin case, giving 6. The values match
            // keys 1 to 7 of ShinobiStageManager's tables.
            if (Ten)
            {
                if (Chi)
                {
                    if (Jin)
                        jutsu.m_currentLevel = 7;
                    else
                        jutsu.m_currentLevel = 4;
                }
                else
                {
                    if (Jin)
                        jutsu.m_currentLevel = 6;
                    else
                        jutsu.m_currentLevel = 1;
                }
            } else
            {
                if (Chi)
                {
                    if (Jin)
                        jutsu.m_currentLevel = 5;
                    else
                        jutsu.m_currentLevel = 2;
                } else
                {
                    if (Jin)
                        jutsu.m_currentLevel = 3;
                }
            }
            // Because m_currentLevel is written directly, both notifications are called by hand to
            // push the new level to the manager and the effect.
            jutsu.NotifiyParentManagerOfLevelChange();
            jutsu.OnLevelHasChanged();
        }

        [HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(Character), typeof(string[]) })]
        public class StatusEffectManager_AddStatusEffect
        {
            [HarmonyPostfix]
            public static void Postfix(StatusEffectManager __instance, StatusEffect _statusEffect, Character _dealer, string[] _loadData)
            {
                // Statuses added to any character other than the local player are ignored.
                if (!__instance.m_character.IsLocalPlayer)
                {
                    return;
                }

                if (ShinobiIDs.Mudras.ContainsValue(_statusEffect.IdentifierName))
                {
                    ShinobiMudraManager.CheckActiveMudras(__instance);
                }
            }
        }
    }
}
