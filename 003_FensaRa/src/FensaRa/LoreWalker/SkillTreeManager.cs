/*
 * Disguises the skill whose ItemID equals Lorewalker.TimeWalkerIDs.hideID. A Harmony postfix on
 * the requirement display renames it "???" and fills its description with random words from
 * LoreHints. A Harmony prefix on slot clicks blocks the panel's handling of that skill and shows a
 * notice. The two patches share only the hideID check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using static DraveZa.CodeHandler;
using static DraveZa.MiscExtensions;
using SideLoader;
using System.IO;
using DraveZa;

namespace FensaRa.LoreWalker
{
    internal class SkillTreeManager
    {
        /// <summary>
        /// Pool of hint words, each ending in an ellipsis; one hint can draw the same entry more
        /// than once.
        /// </summary>
        public static List<string> LoreHints = new List<string>() {
            "Time...",
            "Lore...",
            "Walk...",
            "Cierzo...",
            "Destroy...",
            "True...",
            "Timeline...",
            "Destiny...",
            "Vendavel...",
            "the...",
            "Blue...",
            "Chamber...",
            "Betrayal...",
            "Abandoned...",
            "Path...",
            "Journey...",
            "through...",
            "preserved...",
            "must...",
            "Chrono...",
            "Kairoz...",
            "Mana...",
            "Plague...",
            "Infinity...",
            "a...",
            "thy...",
            "for...",
            "balance...",
            "past...",
            "present...",
            "future...",
            "posibility...",
            "denied...",
            "reach...",
            "Alter...",
            "control...",
            "rewind...",
            "Fast...",
            "forward...",
            "Lock...",
            "Stasis...",
            "Runic...",
            "Lexicon...",
            "Pandemic...",
            "End...",
            "of...",
            "all...",
            "things...",
            "die...",
            "prevent...",
            "learn...",
            "find...",
            "me...",
            "self...",
            "outside...",
            "when...",
            "after...",
            "before...",
            "with...",
            "within...",
            "Haste...",
            "Survival...",
            "time...",
        };

        /// <summary>
        /// Appends each picked word plus one space, so the result always ends in a space; three
        /// picks might give "Time... Lore... Walk... ".
        /// </summary>
        private static string LoreWalkerDynamicHint()
        {
            System.Random ran = new System.Random();
            string hint = "";
            // Unity's integer Range excludes its upper bound, so a hint has 2 to 7 words.
            int wordCount = UnityEngine.Random.Range(2, 8);
            for (int i = 0; i < wordCount; i++)
            {
                hint = hint + (LoreHints[ran.Next(LoreHints.Count)]) +" ";
            }
            return hint;
        }
        
        [HarmonyPatch(typeof(SkillUnlockRequirementDisplay), nameof(SkillUnlockRequirementDisplay.RefreshDisplay), new Type[] { typeof(SkillTreeSlotDisplay)})]
        public class SkillUnlockRequirementDisplay_RefreshDisplay
        {
            [HarmonyPostfix]
            public static void Postfix(SkillUnlockRequirementDisplay __instance, SkillTreeSlotDisplay _display)
            {
                // A null display returns before any member is read, and displays for other
                // characters are left as they are.
                if (_display == null || !_display.LocalCharacter.IsLocalPlayer)
                {
                    return;
                }
                // Runs after the original RefreshDisplay, and each call draws a new hint, so the
                // text changes from one refresh to the next.
                if (_display.FocusedSkillSlot.Skill.ItemID == Lorewalker.TimeWalkerIDs.hideID)
                {
                    _display.FocusedSkillSlot.Skill.m_localizedName = "???";
                    _display.FocusedSkillSlot.Skill.m_localizedDescription = "";
                    _display.FocusedSkillSlot.Skill.m_localizedDescription = LoreWalkerDynamicHint();
                }
            }                
        }


        [HarmonyPatch(typeof(TrainerPanel), nameof(TrainerPanel.OnSkillSlotClicked))]
        public class TrainerPanel_OnSkillSlotClicked
        {
            [HarmonyPrefix]
            public static bool Prefix(TrainerPanel __instance, SkillTreeSlotDisplay _slotDisplay)
            {
                if (_slotDisplay.FocusedSkillSlot.Skill.ItemID == Lorewalker.TimeWalkerIDs.hideID)
                {
                    __instance.LocalCharacter.CharacterUI.ShowInfoNotification("Nothing happens...");
                    // Returning false makes Harmony skip the original OnSkillSlotClicked for the
                    // hidden skill; every other slot returns true and is handled normally.
                    return false;
                }
                return true;
            }
        }

    }
}
