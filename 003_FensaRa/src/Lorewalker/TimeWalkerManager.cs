/*
 * Adds time-bending abilities through Harmony patches and coroutines. Alter Time: the Item.Use
 * prefix snapshots position, vitals, burnt stats, skill cooldowns and visible timed status
 * lifespans, adds a tracker status and starts AlterTimeTimer on Plugin.Instance, which restores
 * that snapshot once the tracker is about to end or is removed, whether by a second use or by a
 * lethal fall caught in the TryFallingDamage prefix. Fast Forward is a channel that pays mana or
 * stamina every 0.25 s to cut other skills' cooldowns. Further patches react to statuses the local
 * player puts on AI, grant a haste buff when mana is spent, and let these skills skip the usual
 * requirement checks once a certain skill is learned.
 */
using TrainersOfSelrerex;
using FensaRa.Apothecary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorewalker
{
    /// <summary>
    /// The class is static, so its coroutines are started on Plugin.Instance, which as a
    /// MonoBehaviour can run them.
    /// </summary>
    internal static class TimeWalkerManager
    {
        /// <summary>
        /// Waits for the alterTimeTracker status to end, then puts the character back to the
        /// snapshot passed in by Item_Use.Prefix; the values arrive as parameters, so each cast
        /// keeps its own copy.
        /// </summary>
        private static IEnumerator AlterTimeTimer(
            Character _character,
            Vector3 returnPos,
            Quaternion returnRot,
            float returnHP,
            float returnStam,
            float returnMana,
            float returnStability,
            Dictionary<Skill, float> priorCooldowns,
            Dictionary<StatusEffect, float> priorLifespans,
            Skill alterSkill,
            float returnHPburn,
            float returnStamBurn,
            float returnManaBurn
            )
        {
            // The scene is recorded before any wait, so a scene change during the rewind window
            // can be detected below and the teleport skipped.
            string currentScene = SceneManagerHelper.ActiveSceneName;
            yield return new WaitForSeconds(0.5f); //give it a bit so you feel everything first
            if (alterSkill != null)
            {
                // Zeroing the cooldown lets the skill be used again at once; that second use
                // removes the tracker in Item_Use.Prefix and ends the wait below early.
                alterSkill.m_remainingCooldownTime = 0f;
            }
            //wait while the rewind is still pending, stop if we die in the meantime
            while (_character.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.alterTimeTracker) && _character.StatusEffectMngr.GetStatusEffectOfName(TimeWalkerIDs.alterTimeTracker).m_remainingTime >= 0.2f)
            {
                // A dead character is not rewound: the coroutine ends here and nothing is
                // restored.
                if (_character.Stats.CurrentHealth <= 0f) { yield break; }
                yield return new WaitForSeconds(0.1f);
            }
            //ultra cringe way to re-skill cooldown but it works?
            if (alterSkill != null)
            {
                // The full cooldown starts counting from the moment of the rewind, not from the
                // first cast.
                alterSkill.m_remainingCooldownTime = alterSkill.Cooldown;
            }
            //get caught in some of that fall damage shenanigans
            _character.Knock(false);
            // Clears actions, knock triggers and the falling and sliding flags and animator bools,
            // so the character is not left mid-fall or mid-slide after being moved.
            _character.CancelActions();
            _character.m_animator.ResetTrigger("Knockback");
            _character.m_animator.ResetTrigger("Knockdown");
            _character.m_falling = false;
            _character.m_fallingTriggerTime = 0f;
            _character.m_sliding = false;
            _character.m_slidingStrength = 0f;
            _character.m_animator.SetBool("Sliding", false);
            _character.m_animator.SetBool("Falling", false);
            //sometimes we're trapped somewhere so it's not like we can cancel everything but try
            _character.ForceCancel(false, true);
            _character.m_hurtType = Character.HurtType.NONE;
            //stop ragdollin'
            _character.SetRagdollActive(false);

            //move back
            if (currentScene == SceneManagerHelper.ActiveSceneName)
            {
                // Moving back only makes sense in the scene where the snapshot was taken.
                _character.Teleport(returnPos, returnRot);
            }
            else
            {
                // After a scene change the character is knocked down where it stands instead; the
                // stats below are still restored.
                _character.Knock(true);
            }


            //back to og hp
            _character.Stats.m_burntHealth = returnHPburn;
            _character.Stats.m_burntStamina = returnStamBurn;
            _character.Stats.m_burntMana = returnManaBurn;
            // Current values go back to the snapshot whether they are higher or lower now; e.g. 40
            // HP at cast and 90 now gives 40.
            _character.Stats.CurrentHealth = returnHP;
            _character.Stats.CurrentStamina = returnStam;
            _character.Stats.CurrentMana = returnMana;
            _character.Stability = returnStability;
            //no, im not gonna even bother with using Effect_ReduceCooldown
            foreach (var skillInfo in priorCooldowns)
            {
                // Only skills captured at cast time (non-passive, cooldown of at least 2 s, not
                // Alter Time itself) are reset; skills outside the snapshot keep their present
                // timers.
                skillInfo.Key.m_remainingCooldownTime = skillInfo.Value;
            }

            //statuses
            // A copy is iterated because statuses are added and removed inside the loop, which
            // would change the live collection.
            List<StatusEffect> currentStatuses = _character.StatusEffectMngr.Statuses.ToList();
            // Only statuses present now are walked, so a snapshotted status that is gone without
            // its object still being listed is not brought back.
            foreach (StatusEffect status in currentStatuses)
            {
                // The key is the status object itself, so a same-named status that was replaced by
                // a new object counts as new.
                if (priorLifespans.Keys.Contains(status)){
                    priorLifespans.TryGetValue(status, out float oldValue);
                    // Taking the first branch means the status expired, for instance during one of
                    // this loop's waits, and is added again.
                    if (!_character.StatusEffectMngr.HasStatusEffect(status.IdentifierName))
                    {
                        _character.StatusEffectMngr.AddStatusEffect(status.IdentifierName);
                        StatusEffect newEffect = _character.StatusEffectMngr.GetStatusEffectOfName(status.IdentifierName);
                        // The wait gives the fresh status time to set up; because of it, later
                        // statuses in the copy may change or expire before their turn.
                        yield return new WaitForSeconds(0.1f); //this shit be lagging
                        // Ages the fresh status down to its old remaining time, truncated to whole
                        // seconds; e.g. 30 s fresh and 12.7 s old gives IncreaseAge(17), leaving
                        // 13 s.
                        int decreaseVal = (int)(newEffect.m_remainingTime - oldValue);
                        newEffect.IncreaseAge(decreaseVal);
                    }
                    else
                    {
                        // Gives back the time used since the cast; e.g. 20 s old and 8.4 s now
                        // gives (int)11.6 = 11, and IncreaseAge(-11) leaves 19.4 s.
                        int decreaseVal = (int)(oldValue - status.m_remainingTime);
                        status.IncreaseAge(-decreaseVal);
                    }
                }
                else if (status.StartLifespan >= 1f && !status.IsHidden && status.DisplayInHud && !status.Permanent)
                {
                    // Statuses gained after the cast that pass the same filter the snapshot used
                    // are removed, so buffs or debuffs gained since are undone; hidden, permanent
                    // or under-1 s ones stay.
                    _character.StatusEffectMngr.RemoveStatusWithIdentifierName(status.IdentifierName);
                }

            }
            // Removed last, so Character_TryFallingDamage stops treating the character as in a
            // pending rewind only after everything is restored.
            _character.StatusEffectMngr.RemoveStatusWithIdentifierName(TimeWalkerIDs.alterTimeTracker); // cleanup
        }

        private static IEnumerator SlowTime(
            Character character
            )
        {
            // Slows the target's animation by the balance fraction; e.g. slowTimeAmount 0.3 gives
            // speed 0.7 for slowTimeDuration seconds.
            character.Animator.speed = (1f - LoreWalkerBalance.slowTimeAmount);
            yield return new WaitForSeconds(LoreWalkerBalance.slowTimeDuration);
            // Speed returns to 1, not to whatever it was before the slow.
            character.Animator.speed = 1f;
        }

        public static void avoidRewind(Character _victim, Character _dealerChar, float _damage)
        {
            // The dealer is knocked down only when the victim has the timeline3Survival status and
            // a dealer exists; _damage is not read.
            if (_victim.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.timeline3Survival) && _dealerChar)
            {
                _dealerChar.Knock(true);
            }
        }

        //FAST FORWARD LOGIC
        private static IEnumerator checkFastForward(Character player)
        {
            // Channel loop: speed up briefly for the wind-up, nearly freeze the animation while
            // channelling, then pay and cut cooldowns each 0.25 s tick until a stop condition.
            float castTime = 0f;
            player.Animator.speed = 3f;
            yield return new WaitForSeconds(0.5f);
            // Item_Usage.Prefix set InstantSheathe to true just before starting this coroutine; it
            // is turned back off here after the wind-up.
            player.InstantSheathe = false; //failsafe because sometimes sheathe doesn't wanna happen
            player.Animator.speed = 0.05f;
            player.StatusEffectMngr.AddStatusEffect(TimeWalkerIDs.forwardEffect);
            // Continues for at most 5 s of ticks while the Fastforward cast is still active and
            // the player can pay one more tick: stamina at fastForwardCost times borrowCostMult
            // under the borrow effect, otherwise mana at fastForwardCost.
            while (castTime < 5f && player.CurrentSpellCast == Character.SpellCastType.Fastforward && (player.StatusEffectMngr.HasStatusEffect(ApothecaryIDs.borrowEffectID) ? player.Stats.CurrentStamina >= LoreWalkerBalance.fastForwardCost * ApothecaryBalance.borrowCostMult : player.Stats.CurrentMana >= LoreWalkerBalance.fastForwardCost))
            {
                // Any movement input above 0.1 ends the channel before that tick is paid.
                if (player.CharacterControl.m_moveInput.magnitude > 0.1f) { break; } //if moving or rolling it's all over
                yield return new WaitForSeconds(0.25f);
                // The resource is checked again each tick, so the borrow effect ending mid-channel
                // switches payment back to mana on the next tick.
                if (player.StatusEffectMngr.HasStatusEffect(ApothecaryIDs.borrowEffectID))
                {
                    player.Stats.CurrentStamina -= LoreWalkerBalance.fastForwardCost * ApothecaryBalance.borrowCostMult;
                }
                else
                {
                    player.Stats.CurrentMana -= LoreWalkerBalance.fastForwardCost;
                }
                foreach (Skill skill in player.Inventory.SkillKnowledge.m_learnedItems)
                {
                    if (!skill.IsPassive && skill.InCooldown() && skill.ItemID != TimeWalkerIDs.fastForwardID)
                    {
                        // Each tick cuts the cooldown by the same number as the tick's cost; e.g.
                        // with a cost of 2, 1.5 s remaining goes to -0.5 and is clamped to 0.
                        skill.m_remainingCooldownTime -= LoreWalkerBalance.fastForwardCost;
                        if (skill.m_remainingCooldownTime <= 0f)
                        {
                            skill.m_remainingCooldownTime = 0f;
                        }
                    }
                }

                // Each tick adds the 0.25s it waited, so castTime follows the channel's real length.
                castTime += 0.25f;
            }
            // Leaving the loop by any route removes the visual effect and runs a 1 s speed-up at
            // twice normal speed before returning to normal speed.
            player.StatusEffectMngr.RemoveStatusWithIdentifierName(TimeWalkerIDs.forwardEffect);
            player.Animator.speed = 2f;
            yield return new WaitForSeconds(1f);
            player.Animator.speed = 1f;
            // Shows how long the channel lasted, in 0.25 s steps, up to 5.
            player.CharacterUI.ShowInfoNotification("Cast: " + castTime.ToString());
        }
        /// <summary>
        /// While a rewind is pending, a fall that would kill skips the game's fall damage and
        /// rewinds at once instead.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), "TryFallingDamage")]
        public class Character_TryFallingDamage
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Character __instance)
            {
                if (__instance.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.alterTimeTracker))
                {
                    // The last vertical velocity is negated so a downward fall gives a positive
                    // speed.
                    float fallVelocity = -__instance.m_lastSlopeCastYVel;
                    // Estimates damage as (speed - 10) x 10; e.g. speed 18 gives 80, which is at
                    // least 75 HP, so it counts as lethal.
                    if (fallVelocity > 10f && (fallVelocity - 10f) * 10f >= __instance.Stats.CurrentHealth)
                    {
                        // Removing the tracker ends AlterTimeTimer's wait; returning false skips
                        // the original fall damage method.
                        __instance.StatusEffectMngr.RemoveStatusWithIdentifierName(TimeWalkerIDs.alterTimeTracker);
                        return false;
                    }
                }
                return true;
            }
        }

        //SPECIAL ITEMS
        [HarmonyLib.HarmonyPatch(typeof(Item), "Use", new Type[] { typeof(Character) })]
        public class Item_Use
        {
            // The first use takes the snapshot and starts the timer; using it again while the
            // tracker is active removes the tracker and triggers the rewind early. No AI check is
            // made here.
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(Item __instance, Character _character)
            {
                //time attack
                if (__instance.ItemID == TimeWalkerIDs.alterTimeID)
                {
                    if (!_character.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.alterTimeTracker))
                    {
                        Skill alterSkill = null;
                        Vector3 returnPosition = _character.transform.position;
                        Quaternion returnRotation = _character.transform.rotation;
                        float returnHPburn = _character.Stats.BurntHealth;
                        float returnStamBurn = _character.Stats.BurntStamina;
                        float returnManaBurn = _character.Stats.BurntMana;
                        float returnHP = _character.Stats.CurrentHealth;
                        float returnStam = _character.Stats.CurrentStamina;
                        float returnMana = _character.Stats.CurrentMana;
                        float returnStability = _character.Stability;
                        //skill cooldowns <- unnecessary but i kinda wanna see it work
                        Dictionary<Skill, float> priorCooldowns = new Dictionary<Skill, float>();
                        foreach (Skill skill in _character.Inventory.SkillKnowledge.m_learnedItems)
                        {
                            // Skills with cooldowns under 2 s are not snapshotted, so
                            // AlterTimeTimer leaves them alone.
                            if (skill.ItemID != TimeWalkerIDs.alterTimeID && !skill.IsPassive && skill.Cooldown >= 2f)
                            {
                                priorCooldowns.Add(skill, skill.m_remainingCooldownTime);
                            }
                            else if (skill.ItemID == TimeWalkerIDs.alterTimeID)
                            {
                                alterSkill = skill;
                            }
                        }
                        Dictionary<StatusEffect, float> priorLifespans = new Dictionary<StatusEffect, float>();
                        foreach (StatusEffect status in _character.StatusEffectMngr.Statuses)
                        {
                            // This filter must match the one in AlterTimeTimer, which removes
                            // statuses gained since the cast when they pass it.
                            if (status.StartLifespan >= 1f && !status.IsHidden && status.DisplayInHud && !status.Permanent)
                            {
                                priorLifespans.Add(status, status.RemainingLifespan);
                            }
                        }
                        // The tracker is added before the coroutine starts so that its wait loop
                        // finds it.
                        _character.StatusEffectMngr.AddStatusEffect(TimeWalkerIDs.alterTimeTracker);
                        Plugin.Instance.StartCoroutine(AlterTimeTimer(_character, returnPosition, returnRotation, returnHP, returnStam, returnMana, returnStability, priorCooldowns, priorLifespans, alterSkill, returnHPburn, returnStamBurn, returnManaBurn));
                    }
                    else
                    {
                        _character.StatusEffectMngr.RemoveStatusWithIdentifierName(TimeWalkerIDs.alterTimeTracker);
                    }
                }
            }
        }

        /// <summary>
        /// Reacts only when the local player applies a status to an AI; a dealer with
        /// pandemicEffect is skipped entirely.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(Character), typeof(string[]) })]
        public class StatusEffectManager_AddStatusEffect
        {

            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(StatusEffectManager __instance, StatusEffect _statusEffect, Character _dealer, string[] _loadData)
            {
                if (!__instance.m_character.IsAI || !_dealer || !_dealer.IsLocalPlayer) { return; }
                if (_dealer.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.pandemicEffect)) {  return; }

                // Plague statuses are matched against the values of LorePlagues by identifier name
                // and handed to PlagueManager.ClearPlagues.
                if (TimeWalkerIDs.LorePlagues.Values.Contains(_statusEffect.IdentifierName))
                {
                    Plugin.Instance.StartCoroutine(PlagueManager.ClearPlagues(__instance, _statusEffect, _dealer));
                    return;
                }

                if (_statusEffect.IdentifierName == TimeWalkerIDs.slowTimeEffect)
                {
                    Plugin.Instance.StartCoroutine(TimeWalkerManager.SlowTime(__instance.m_character));
                    return;
                }
            }
        }

        /// <summary>
        /// Returning false for AI characters means the original revive interaction update never
        /// runs for them.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), "UpdateReviveInteraction")]
        public class Character_UpdateReviveInteraction
        {
            [HarmonyLib.HarmonyPrefix]
            public static bool Prefix(Character __instance)
            {
                if (__instance.IsAI)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Spending a positive amount of mana with timeline1Haste either adds the haste buff or,
        /// when it is already active, extends it by 2 s.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(CharacterStats), "UseMana")]
        public class CharacterStats_UseMana
        {
            [HarmonyLib.HarmonyPostfix]
            public static void Postfix(CharacterStats __instance, Tag[] _tags, float _amount)
            {
                if (!__instance.m_character.IsLocalPlayer || _amount <= 0f)
                {
                    return;
                }
                if (__instance.m_character.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.timeline1Haste))
                {
                    if (__instance.m_character.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.timeHasteBuff)) { __instance.m_character.StatusEffectMngr.GetStatusEffectOfName(TimeWalkerIDs.timeHasteBuff).IncreaseAge(-2); }
                    else { __instance.m_character.StatusEffectMngr.AddStatusEffect(TimeWalkerIDs.timeHasteBuff); }
                }
            }
        }

        /// <summary>
        /// Harmony applies this method as a prefix by its name alone. When the local player has
        /// learned intLexicon, these skills skip the game's own requirement checks when off
        /// cooldown with enough mana, and only a required weapon type is still checked.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Skill), "HasAllRequirements")]
        public class Skill_HasAllRequirements
        {
            public static bool Prefix(ref bool __result, Skill __instance, bool _tryingToActivate)
            {
                if (__instance.OwnerCharacter.IsLocalPlayer && TimeWalkerIDs.LorewSkills.Contains(__instance.ItemID) && __instance.OwnerCharacter.Inventory.SkillKnowledge.IsItemLearned(TimeWalkerIDs.intLexicon))
                {
                    // Busy states fall through to the original check: not ready for an attack when
                    // activating, or, regardless of activation, handling a bag or a weapon.
                    if (_tryingToActivate && ((!__instance.m_ownerCharacter.InLocomotion || !__instance.m_ownerCharacter.NextIsLocomotion) && (!__instance.NextAttackable || !__instance.OwnerReadyForAttack())) || __instance.m_ownerCharacter.IsHandlingBag || __instance.m_ownerCharacter.IsHandlingWeapon) { return true; }
                    // Setting __result to true and returning false skips the original; if a
                    // required weapon does not match, the original decides.
                    if (!__instance.InCooldown() && __instance.HasEnoughMana(_tryingToActivate))
                    {
                        if (__instance.GetRequiredWeaponTypes.Count > 0)
                        {
                            foreach (Weapon.WeaponType wepType in __instance.GetRequiredWeaponTypes)
                            {
                                if (__instance.OwnerCharacter.CurrentWeapon?.Type == wepType)
                                {
                                    __result = true; return false;
                                }
                            }
                        }
                        else
                        {
                            __result = true;
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Skill), "UpdateProcessing")]
        public class Skill_UpdateProcessing
        {
            /// <summary>
            /// Marks the quickslot requirements as met whenever the same conditions hold and mana
            /// suffices, so the slot looks usable.
            /// </summary>
            public static void Postfix(Skill __instance)
            {
                if (__instance.OwnerCharacter &&  __instance.OwnerCharacter.IsLocalPlayer && TimeWalkerIDs.LorewSkills.Contains(__instance.ItemID) && __instance.OwnerCharacter.Inventory.SkillKnowledge.IsItemLearned(TimeWalkerIDs.intLexicon) && __instance.HasEnoughMana(false))
                {
                    __instance.m_quickSlotHasBaseReq = true;
                    __instance.m_quickSlotHasAddReq = true;
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Item), "Use", new Type[] { typeof(Character) })]
        public class Item_Usage
        {
            // Runs before Item.Use.
            [HarmonyLib.HarmonyPrefix]
            public static void Prefix(Item __instance, Character _character)
            {
                // Only the local player can start the Fast Forward channel.
                if (!_character.IsLocalPlayer) { return; }

                //fast forward
                if (__instance.ItemID == TimeWalkerIDs.fastForwardID)
                {
                    _character.InstantSheathe = true;
                    Plugin.Instance.StartCoroutine(checkFastForward(_character));
                    return;
                }
            }
        }


    }
}
