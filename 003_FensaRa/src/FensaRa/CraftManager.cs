/*
 * Adds alchemy crafting that starts when a player uses certain items. A Harmony prefix on Item.Use
 * matches the used item against nine recipe item IDs held by DrinkManager and lets the use go
 * ahead. It then starts a coroutine that waits one second, checks for an empty vial and runs the
 * matching recipe. Each recipe tries its reagent sets in a fixed order, consumes the first set
 * that is met plus one vial, grants one product and rolls for a bonus copy. A postfix on the
 * crafting menu applies the same bonus roll to drinks made the normal way. All of this reaches
 * shared state through the static Instance and the DrinkManager cached in Awake.
 */
using System.Collections;
using DraveZa;
using HarmonyLib;
using UnityEngine;

namespace FensaRa
{
    /// <summary>
    /// Must share a GameObject with a DrinkManager, whose fields supply every item, skill and
    /// status ID used here except the literal reagent IDs.
    /// </summary>
    public class CraftManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static patch classes reach this component and its DrinkManager only
        /// through it, so Awake must run before any patched call.
        /// </summary>
        public static CraftManager Instance;

        private DrinkManager drinkManager;

        /// <summary>
        /// Caches the sibling DrinkManager so the static patches and recipe code can read its IDs.
        /// </summary>
        internal void Awake()
        {
            Instance = this;
            drinkManager = GetComponent<DrinkManager>();
        }

        [HarmonyPatch(typeof(Item), "Use", new System.Type[] { typeof(Character) })]
        public class Item_Use
        {
            [HarmonyPrefix]
            public static bool Prefix(Item __instance, Character _character)
            {
                // Returning false skips the original Use, so the instant potion can't be used
                // while its cooldown status effect is on the character; all other items continue
                // below.
                if (__instance.ItemID == Instance.drinkManager.instaPotID && _character.StatusEffectMngr.HasStatusEffect(Instance.drinkManager.instaPotCDID)) { return false; }
                // For any of the nine recipe items the use still proceeds (return true), and the
                // crafting is handed to a coroutine on the singleton because a static patch method
                // cannot yield.
                if (__instance.ItemID == Instance.drinkManager.craftBorrowed || __instance.ItemID == Instance.drinkManager.craftLeechID || __instance.ItemID == Instance.drinkManager.craftCooldownID || __instance.ItemID == Instance.drinkManager.craftImbueID || __instance.ItemID == Instance.drinkManager.craftaPotID
                || __instance.ItemID == Instance.drinkManager.craftPierceID || __instance.ItemID == Instance.drinkManager.craftmaxhealthID || __instance.ItemID == Instance.drinkManager.craftImpactID || __instance.ItemID == Instance.drinkManager.craftBurstID)
                {
                    CraftManager.Instance.StartCoroutine(CraftManager.Instance.CraftElixir(_character, __instance.ItemID));
                }
                return true;
            }
        }

        /// <summary>
        /// Random.Range with int arguments excludes the upper bound, so it returns 1 to 5 and the
        /// bonus hits one time in five, and only for characters who have learned the bonus-crafting
        /// skill.
        /// </summary>
        private void BonusCraft(int _itemID, Character _character)
        {
            if (_character.Inventory.SkillKnowledge.IsItemLearned(Instance.drinkManager.bonusCraftID) && Random.Range(1, 6) == 1)
            {
                _character.CharacterUI.ShowInfoNotification("Your crafting yielded bonus results...");
                _character.Inventory.ReceiveItemReward(_itemID, 1, false);
            }
        }

        /// <summary>
        /// The one-second wait comes before the vial check, so the vial and reagents are counted as
        /// they stand a second after the item was used.
        /// </summary>
        private IEnumerator CraftElixir(Character _character, int _itemID)
        {
            yield return new WaitForSeconds(1f);
            // Without an empty vial nothing is removed and the player only sees a notification.
            if (_character.Inventory.OwnsOrHasEquipped(Instance.drinkManager.emptyVialID))
            {
                Instance.CraftingElixirs(_character, _itemID);
            }
            else
            {
                _character.CharacterUI.ShowInfoNotification("Missing an Empty Vial");
            }
        }

        /// <summary>
        /// Expects the caller to have already found an empty vial. It branches on the recipe item
        /// ID; within each recipe the reagent sets are tried top to bottom and only the first one
        /// met is used, so at most one product is made per call. Each successful set removes its
        /// reagents and one empty vial, grants one product, then rolls BonusCraft for that same
        /// product.
        /// </summary>
        private void CraftingElixirs(Character _character, int _itemID)
        {
            if (_itemID == Instance.drinkManager.craftBorrowed)
            {
                // Worked case: with two of 4000030 and two of 4000360, this test fails because it
                // needs three, and the next set takes the two 4000360 instead.
                if (_character.Inventory.ItemCount(4000030) >= 3)
                {
                    _character.Inventory.RemoveItem(4000030, 3);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.tonicBorrowed, 1, true);
                    BonusCraft(Instance.drinkManager.tonicBorrowed, _character);
                }
                else if (_character.Inventory.ItemCount(4000360) >= 2)
                {
                    _character.Inventory.RemoveItem(4000360, 2);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.tonicBorrowed, 1, true);
                    BonusCraft(Instance.drinkManager.tonicBorrowed, _character);
                }
                else if (_character.Inventory.ItemCount(6400130) >= 1)
                {
                    _character.Inventory.RemoveItem(6400130, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.tonicBorrowed, 1, true);
                    BonusCraft(Instance.drinkManager.tonicBorrowed, _character);
                }
                else
                {
                    // Reached only when no set matches; the empty vial is kept.
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftImbueID)
            {
                // Imbue oil: two of 4000130 are preferred over three of 4000210.
                if (_character.Inventory.ItemCount(4000130) >= 2)
                {
                    _character.Inventory.RemoveItem(4000130, 2);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.oilImbueID, 1, true);
                    BonusCraft(Instance.drinkManager.oilImbueID, _character);
                }
                else if (_character.Inventory.ItemCount(4000210) >= 3)
                {
                    _character.Inventory.RemoveItem(4000210, 3);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.oilImbueID, 1, true);
                    BonusCraft(Instance.drinkManager.oilImbueID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftaPotID)
            {
                // Instant potion: one single-reagent set, then three paired sets.
                if (_character.Inventory.ItemCount(4300010) >= 1)
                {
                    _character.Inventory.RemoveItem(4300010, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.instaPotID, 1, true);
                    BonusCraft(Instance.drinkManager.instaPotID, _character);
                }
                else if (_character.Inventory.ItemCount(4000211) >= 1 && _character.Inventory.ItemCount(4000150) >= 1)
                {
                    _character.Inventory.RemoveItem(4000211, 1);
                    _character.Inventory.RemoveItem(4000150, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.instaPotID, 1, true);
                    BonusCraft(Instance.drinkManager.instaPotID, _character);
                }
                else if (_character.Inventory.ItemCount(6600060) >= 1 && _character.Inventory.ItemCount(4000240) >= 1)
                {
                    _character.Inventory.RemoveItem(6600060, 1);
                    _character.Inventory.RemoveItem(4000240, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.instaPotID, 1, true);
                    BonusCraft(Instance.drinkManager.instaPotID, _character);
                }
                else if (_character.Inventory.ItemCount(6600160) >= 1 && _character.Inventory.ItemCount(4000190) >= 1)
                {
                    _character.Inventory.RemoveItem(6600160, 1);
                    _character.Inventory.RemoveItem(4000190, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.instaPotID, 1, true);
                    BonusCraft(Instance.drinkManager.instaPotID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftLeechID)
            {
                // Leech flask: two of 4000050, else one of 4000070, else one of 4000260.
                if (_character.Inventory.ItemCount(4000050) >= 2)
                {
                    _character.Inventory.RemoveItem(4000050, 2);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskLeechID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskLeechID, _character);
                }
                else if (_character.Inventory.ItemCount(4000070) >= 1)
                {
                    _character.Inventory.RemoveItem(4000070, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskLeechID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskLeechID, _character);
                }
                else if (_character.Inventory.ItemCount(4000260) >= 1)
                {
                    _character.Inventory.RemoveItem(4000260, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskLeechID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskLeechID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftImpactID)
            {
                // Impact flask uses single reagents only; 4000211 here works alone, while in the
                // instant-potion recipe it needs a partner, and that recipe's first set is checked
                // first only when the instant-potion item is the one used.
                if (_character.Inventory.ItemCount(6600080) >= 1)
                {
                    _character.Inventory.RemoveItem(6600080, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskImpactID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskImpactID, _character);
                }
                else if (_character.Inventory.ItemCount(4000211) >= 1)
                {
                    _character.Inventory.RemoveItem(4000211, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskImpactID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskImpactID, _character);
                }
                else if (_character.Inventory.ItemCount(6600040) >= 1)
                {
                    _character.Inventory.RemoveItem(6600040, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskImpactID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskImpactID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftBurstID)
            {
                // Burst oil: one of 4000200, else one of 4000280.
                if (_character.Inventory.ItemCount(4000200) >= 1)
                {
                    _character.Inventory.RemoveItem(4000200, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.oilBurstID, 1, true);
                    BonusCraft(Instance.drinkManager.oilBurstID, _character);
                }
                else if (_character.Inventory.ItemCount(4000280) >= 1)
                {
                    _character.Inventory.RemoveItem(4000280, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.oilBurstID, 1, true);
                    BonusCraft(Instance.drinkManager.oilBurstID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftCooldownID)
            {
                // Cooldown flask: two of 4000180, else one of 6000030 as the fallback.
                if (_character.Inventory.ItemCount(4000180) >= 2)
                {
                    _character.Inventory.RemoveItem(4000180, 2);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskCooldownID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskCooldownID, _character);
                }
                else if (_character.Inventory.ItemCount(6000030) >= 1)
                {
                    _character.Inventory.RemoveItem(6000030, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.flaskCooldownID, 1, true);
                    BonusCraft(Instance.drinkManager.flaskCooldownID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftPierceID)
            {
                // Pierce oil: two of 4000290, then two of 4000320, then one of 4000110, in that
                // order of preference.
                if (_character.Inventory.ItemCount(4000290) >= 2)
                {
                    _character.Inventory.RemoveItem(4000290, 2);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.oilPierceID, 1, true);
                    BonusCraft(Instance.drinkManager.oilPierceID, _character);
                }
                else if (_character.Inventory.ItemCount(4000320) >= 2)
                {
                    _character.Inventory.RemoveItem(4000320, 2);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.oilPierceID, 1, true);
                    BonusCraft(Instance.drinkManager.oilPierceID, _character);
                }
                else if (_character.Inventory.ItemCount(4000110) >= 1)
                {
                    _character.Inventory.RemoveItem(4000110, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.oilPierceID, 1, true);
                    BonusCraft(Instance.drinkManager.oilPierceID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
            else if (_itemID == Instance.drinkManager.craftmaxhealthID)
            {
                // Max-health potion: one 4000350 is used before two 4100700 are considered.
                if (_character.Inventory.ItemCount(4000350) >= 1)
                {
                    _character.Inventory.RemoveItem(4000350, 1);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.maxHealthPotID, 1, true);
                    BonusCraft(Instance.drinkManager.maxHealthPotID, _character);
                }
                else if (_character.Inventory.ItemCount(4100700) >= 2)
                {
                    _character.Inventory.RemoveItem(4100700, 2);
                    _character.Inventory.RemoveItem(Instance.drinkManager.emptyVialID, 1);
                    _character.Inventory.ReceiveItemReward(Instance.drinkManager.maxHealthPotID, 1, true);
                    BonusCraft(Instance.drinkManager.maxHealthPotID, _character);
                }
                else
                {
                    _character.CharacterUI.ShowInfoNotification("Not enough reagents.");
                }
            }
        }

        [HarmonyPatch(typeof(CraftingMenu), "GenerateResult")]
        public class CraftingMenu_GenerateResult
        {
            [HarmonyPostfix]
            public static void Postfix(CraftingMenu __instance, ItemReferenceQuantity _result, int resultMultiplier)
            {
                // Only the local player's crafts roll the bonus; a menu with no character, or one
                // for a remote player, does nothing.
                if (__instance.LocalCharacter == null || !__instance.LocalCharacter.IsLocalPlayer) { return; }
                // Only drink results roll, and a successful roll adds one copy of the crafted item
                // through the same one-in-five chance used for elixirs.
                if (_result.RefItem.IsDrink)
                {
                    CraftManager.Instance.BonusCraft(_result.RefItem.ItemID, __instance.LocalCharacter);
                }
            }
        }
    }
}
