/*
 * Keeps timeline and insanity status effects in step with the player's learned skills. When the
 * local player learns the timeline item, the first timeline effect is added and the other two are
 * removed. Unlearning the timeline removes all four timeline effects and stops there. Unlearning
 * any of three Whisperer skills removes the Insanity effect.
 */
using HarmonyLib;
using UnityEngine;

namespace FensaRa
{
    class UnlearnHelper
    {
        [HarmonyPatch(typeof(CharacterKnowledge), "AddItem")]
        public class CharacterKnowledge_AddItem
        {
            [HarmonyPostfix]
            public static void Postfix(CharacterKnowledge __instance, Item _item, ref Character ___m_character)
            {
                Character character = __instance.m_character;
                // Applies only to a non-null local player learning the timeline item; every other
                // item is ignored.
                if (character != null && character.IsLocalPlayer && _item.ItemID == Lorewalker.TimeWalkerIDs.timelineID)
                {
                    character.StatusEffectMngr.AddStatusEffect(Lorewalker.TimeWalkerIDs.timeline1Haste);
                    character.StatusEffectMngr.RemoveStatusWithIdentifierName(Lorewalker.TimeWalkerIDs.timeline2Plague);
                    character.StatusEffectMngr.RemoveStatusWithIdentifierName(Lorewalker.TimeWalkerIDs.timeline3Survival);
                }
            }
        }

        [HarmonyPatch(typeof(CharacterSkillKnowledge), "RemoveItem")]
        public class CharacterSkillKnowledge_RemoveItem
        {
            [HarmonyPostfix]
            public static void Postfix(CharacterSkillKnowledge __instance, Item _item)
            {
                if (!__instance.m_character.IsLocalPlayer) { return; }

                if (_item.ItemID == Lorewalker.TimeWalkerIDs.timelineID)
                {
                    __instance.m_character.StatusEffectMngr.RemoveStatusWithIdentifierName(Lorewalker.TimeWalkerIDs.activeTimelineEffect);
                    __instance.m_character.StatusEffectMngr.RemoveStatusWithIdentifierName(Lorewalker.TimeWalkerIDs.timeline1Haste);
                    __instance.m_character.StatusEffectMngr.RemoveStatusWithIdentifierName(Lorewalker.TimeWalkerIDs.timeline2Plague);
                    __instance.m_character.StatusEffectMngr.RemoveStatusWithIdentifierName(Lorewalker.TimeWalkerIDs.timeline3Survival);
                    // Returns early, so the Whisperer check below is skipped for the timeline
                    // item.
                    return;
                }

                if (_item.ItemID == WhispererClass.MadIDs.Pathway || _item.ItemID == WhispererClass.MadIDs.BreakDelay || _item.ItemID == WhispererClass.MadIDs.BreakSpeed)
                {
                    __instance.m_character.StatusEffectMngr.RemoveStatusWithIdentifierName(WhispererClass.MadIDs.Insanity);
                }
            }
        }
    }
}
