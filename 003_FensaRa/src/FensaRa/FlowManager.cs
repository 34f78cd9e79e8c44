/*
 * Adds or removes the "FlowStat" status on the local player based on what they hold, but only once
 * they have learned the skill item offHandSpeedID. Harmony prefixes on equipping, unequipping and
 * learning an item each start the checkFlow coroutine through the shared Instance. For that to
 * work, a FlowManager must have run Awake before those game methods fire.
 */
using BepInEx;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FensaRa
{
    public class FlowManager : MonoBehaviour
    {
        public static FlowManager Instance;
        internal void Awake()
        {
            FlowManager.Instance = this;
        }

        /// <summary>
        /// Item ID looked up in the player's skill knowledge; while it is unlearned, checkFlow
        /// changes nothing.
        /// </summary>
        public int offHandSpeedID = -2556;

        public IEnumerator checkFlow(Character player)
        {
            // Prefixes run before the original method, so this wait lets the equipment or
            // knowledge change finish before it is inspected.
            yield return new WaitForSeconds(1f);

            if (player.Inventory.SkillKnowledge.IsItemLearned(Instance.offHandSpeedID))
            {
                // True for any of these two-handed types. An empty main hand is none of them.
                bool isTwoHanded = player.CurrentWeapon != null && (player.CurrentWeapon.Type == Weapon.WeaponType.Axe_2H ||
                               player.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H ||
                               player.CurrentWeapon.Type == Weapon.WeaponType.Halberd_2H ||
                               player.CurrentWeapon.Type == Weapon.WeaponType.Mace_2H ||
                               player.CurrentWeapon.Type == Weapon.WeaponType.Spear_2H ||
                               player.CurrentWeapon.Type == Weapon.WeaponType.Sword_2H);

                // The two conditions are complements, so with the skill learned exactly one branch
                // runs. An empty left hand with no two-handed main weapon adds the status;
                // anything else removes it.
                if (!isTwoHanded && player.LeftHandWeapon == null)
                {
                    player.StatusEffectMngr.AddStatusEffect("FlowStat");
                }
                else if (player.LeftHandWeapon != null || isTwoHanded)
                {
                    player.StatusEffectMngr.RemoveStatusWithIdentifierName("FlowStat");
                }
            }
        }

        #region equip/unequip items base game methods[for checking if player's left hand is empty after equipping/unequipping an item]

        [HarmonyPatch(typeof(CharacterInventory), "EquipItem", new Type[] { typeof(Equipment), typeof(bool) })]
        public class CharacterInventory_EquipItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterInventory __instance, Equipment _itemToEquip, bool _playAnim, ref Character ___m_character)
            {
                if (___m_character == null || !___m_character.IsLocalPlayer) { return; }
                FlowManager.Instance.StartCoroutine(FlowManager.Instance.checkFlow(___m_character));
            }
        }
        [HarmonyPatch(typeof(CharacterInventory), "UnequipItem", new Type[] { typeof(Equipment), typeof(bool) })]
        public class CharacterInventory_UnequipItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterInventory __instance, Equipment _itemToUnequip, bool _playAnim, ref Character ___m_character)
            {
                if (___m_character == null || !___m_character.IsLocalPlayer) { return; }
                FlowManager.Instance.StartCoroutine(FlowManager.Instance.checkFlow(___m_character));
            }
        }
        #endregion


        [HarmonyPatch(typeof(CharacterKnowledge), "AddItem")]
        public class CharacterKnowledge_AddItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterKnowledge __instance, Item _item, ref Character ___m_character)
            {
                // Runs for any item added to knowledge, including the skill itself, so learning it
                // triggers the first check.
                Character player = ___m_character;

                if (player == null) { return; }
                if (!player.IsLocalPlayer) { return; }

                FlowManager.Instance.StartCoroutine(FlowManager.Instance.checkFlow(player));
            }
        }
    }
}
