/*
 * Harmony prefixes give the local player's plague status effects their custom behaviour inside the
 * game's damage and hit handling. When a single-target damage tick comes from a source whose ID
 * contains the plague family string, its positive damage entries are rewritten to a flat or
 * burnout-scaled value, and then PlagueEffects applies that plague's side effect, scaled by the
 * timeline multiplier. An area tick from the pandemic effect starts a coroutine that copies every
 * plague the caster has learned onto nearby hostile AI. A qualifying weapon hit by the local
 * player on an enemy with burnout shifts the burnout's age and adds the tracker effect whose level
 * later sets burnout damage. ClearPlagues is a separate coroutine that strips other plagues and
 * weakness from a status manager unless the player has the pandemic effect.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TrainersOfSelrerex;
using UnityEngine;

namespace Lorewalker
{
    internal static class PlagueManager
    {
        // Standard Plague hits
        [HarmonyPatch(typeof(PunctualDamage), "ActivateLocally")]
        public class PunctualDamage_ActivateLocally
        {
            [HarmonyPrefix]
            public static void Prefix(PunctualDamage __instance, Character _targetCharacter, object[] _infos)
            {
                // Ticks without a source character are left as the game made them, since every
                // later step reads the source's status effects or skills.
                if (!__instance.SourceCharacter)
                {
                    return;
                }

                // The match is a substring test, so every source ID containing the family string
                // takes this path, not just one plague variant.
                if (__instance.SourceID.Contains(TimeWalkerIDs.TimePlagueFamily))
                {
                    Debug.Log("IdentifierName: " + __instance.m_parentStatusEffect.IdentifierName);
                    Debug.Log("Time: " + __instance.m_parentStatusEffect.RemainingLifespan);

                    // Timeline mode needs the active timeline effect at exactly level 1; at any
                    // other level the tick takes the normal path with multiplier 1.
                    bool isTimeline = __instance.SourceCharacter.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.activeTimelineEffect) && __instance.SourceCharacter.StatusEffectMngr.GetStatusLevel(TimeWalkerIDs.activeTimelineEffect) == 1;
                    int timelineMult = 1;

                    if (isTimeline)
                    {
                        timelineMult = LoreWalkerBalance.timelinePlagueMult;
                        // Only entries that are non-null and already above zero are rewritten, so
                        // damage types the effect never dealt stay at zero.
                        for (int j = 0; j < __instance.DamagesAI.Length; j++)
                        {
                            if (__instance.DamagesAI[j] != null && __instance.DamagesAI[j].Damage > 0f)
                            {
                                if (__instance.m_parentStatusEffect.IdentifierName == TimeWalkerIDs.TimePlagueCburnout)
                                {
                                    if (__instance.OwnerCharacter.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.plagueBurnoutTracker))
                                    {
                                        Debug.Log("Level: " + __instance.OwnerCharacter.StatusEffectMngr.GetStatusLevel(TimeWalkerIDs.plagueBurnoutTracker).ToString());

                                        // Burnout damage equals the tracker level, so a tracker at
                                        // level 3 deals 3 per entry here and 1.5 outside a
                                        // timeline.
                                        __instance.DamagesAI[j].Damage = __instance.OwnerCharacter.StatusEffectMngr.GetStatusLevel(TimeWalkerIDs.plagueBurnoutTracker);
                                    }
                                    else
                                    {
                                        // With no tracker present, burnout falls back to the same
                                        // flat 1 as the other plagues.
                                        __instance.DamagesAI[j].Damage = 1f;
                                    }
                                }
                                else
                                {
                                    __instance.DamagesAI[j].Damage = 1f;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Outside a timeline every value is halved: 0.5 flat, or tracker level
                        // divided by 2 for burnout.
                        for (int j = 0; j < __instance.DamagesAI.Length; j++)
                        {
                            if (__instance.DamagesAI[j] != null && __instance.DamagesAI[j].Damage > 0f)
                            {
                                if (__instance.m_parentStatusEffect.IdentifierName == TimeWalkerIDs.TimePlagueCburnout)
                                {
                                    if (__instance.OwnerCharacter.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.plagueBurnoutTracker))
                                    {
                                        Debug.Log("Level: " + __instance.OwnerCharacter.StatusEffectMngr.GetStatusLevel(TimeWalkerIDs.plagueBurnoutTracker).ToString());

                                        __instance.DamagesAI[j].Damage = __instance.OwnerCharacter.StatusEffectMngr.GetStatusLevel(TimeWalkerIDs.plagueBurnoutTracker) / 2f;
                                    }
                                    else
                                    {
                                        __instance.DamagesAI[j].Damage = 0.5f;
                                    }
                                }
                                else
                                {
                                    __instance.DamagesAI[j].Damage = 0.5f;
                                }
                            }
                        }
                    }

                    // Side effects run after the damage rewrite, with a multiplier of 1 normally
                    // or timelinePlagueMult (2) in a timeline.
                    PlagueEffects(__instance, timelineMult);
                }
            }
        }

        // Pandemic AoE
        [HarmonyPatch(typeof(PunctualDamageAoE), "ActivateLocally")]
        public class PunctualDamageAoE_ActivateLocally
        {
            [HarmonyPrefix]
            public static void Prefix(PunctualDamageAoE __instance, Character _targetCharacter, object[] _infos)
            {
                // Only the local player's casts are handled, so the spread coroutine is started on
                // the caster's side alone.
                if (!__instance.SourceCharacter || !__instance.SourceCharacter.IsLocalPlayer)
                {
                    return;
                }

                // The parent effect is null-checked before its name is tested for the pandemic
                // substring.
                if (__instance.m_parentStatusEffect && __instance.m_parentStatusEffect.IdentifierName.Contains(TimeWalkerIDs.pandemicEffect))
                {
                    Plugin.Instance.StartCoroutine(PandemicPlagues(__instance.SourceCharacter));
                }
            }
        }

        private static int level = 1;

        [HarmonyPatch(typeof(Character), "OnReceiveHit")]
        public class Character_OnReceiveHit
        {
            [HarmonyPrefix]
            public static void Prefix(Character __instance, Weapon _weapon, float _damage, DamageList _damageList, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
            {
                // Only hits dealt by the local player that carry both a weapon and a damage list
                // can refresh burnout.
                if (!_dealerChar || !_dealerChar.IsLocalPlayer || _weapon == null || _damageList == null)
                {
                    return;
                }

                RefreshBurnPlague(__instance, _dealerChar, _damage);
            }
        }

        /// <summary>
        /// The side effect is chosen by exact equality on the parent effect's identifier name; a
        /// plague whose name matches none of the four branches gets no side effect.
        /// </summary>
        public static void PlagueEffects(PunctualDamage _plagueDmg, int timelineMult)
        {
            if (_plagueDmg.m_parentStatusEffect.IdentifierName == TimeWalkerIDs.TimePlagueAcooldown)
            {
                // Each non-passive skill on cooldown loses plagueCDrestore times the multiplier
                // per tick, so 0.5 s normally and 1 s in a timeline, clamped so it never goes
                // below zero.
                foreach (Skill skill in _plagueDmg.SourceCharacter.Inventory.SkillKnowledge.m_learnedItems)
                {
                    if (!skill.IsPassive && skill.InCooldown())
                    {
                        skill.m_remainingCooldownTime -= LoreWalkerBalance.plagueCDrestore * timelineMult;
                        if (skill.m_remainingCooldownTime <= 0f)
                        {
                            skill.m_remainingCooldownTime = 0f;
                        }
                    }
                }
            }
            else if (_plagueDmg.m_parentStatusEffect.IdentifierName == TimeWalkerIDs.TimePlagueBweakness)
            {
                // Weakness is added once per multiplier step, so a timeline tick adds it twice.
                for (int j = 0; j < timelineMult; j++)
                {
                    _plagueDmg.OwnerCharacter.StatusEffectMngr.AddStatusEffect(TimeWalkerIDs.weaknessEffect);
                }

                // Once the weakness plague's lifespan has run out, the weakness effect is removed
                // so it does not outlast its plague.
                if (_plagueDmg.m_parentStatusEffect.RemainingLifespan <= 0)
                {
                    _plagueDmg.OwnerCharacter.StatusEffectMngr.RemoveStatusWithIdentifierName(TimeWalkerIDs.weaknessEffect);
                }
            }
            else if (_plagueDmg.m_parentStatusEffect.IdentifierName == TimeWalkerIDs.TimePlagueDstability)
            {
                // Drain is 15 normally and 15 × 1.5 = 22.5 in a timeline.
                _plagueDmg.OwnerCharacter.Stability -= LoreWalkerBalance.plagueStabilityDrain * (timelineMult == 1 ? 1 : LoreWalkerBalance.stabPlagueMult);
            }
            else if (_plagueDmg.m_parentStatusEffect.IdentifierName == TimeWalkerIDs.TimePlagueEstun)
            {
                // No stun roll is made while the target is already in knockback.
                if (_plagueDmg.OwnerCharacter.IsInKnockback)
                {
                    return;
                }

                // The integer overload of Random.Range excludes its upper bound, so this rolls 1
                // to 20.
                int d20 = (global::UnityEngine.Random.Range(1, 21));
                // The target is 3 normally (15%) and 6 in a timeline (30%); blocking adds another
                // 3, so a blocking target in a timeline is stunned on 9 or less (45%).
                int target = timelineMult * LoreWalkerBalance.plagueStunChance;

                if (_plagueDmg.OwnerCharacter.Blocking)
                {
                    target += LoreWalkerBalance.plagueStunChance;
                }

                Debug.Log("StunChance: " + d20.ToString() + "/" + target.ToString());

                if (d20 <= target)
                {
                    _plagueDmg.OwnerCharacter.Knock(false);
                }
            }
        }

        /// <summary>
        /// Does nothing while the player has the pandemic effect; otherwise it removes each plague
        /// on the manager whose name is not contained in the given effect's identifier. Each
        /// removal waits 0.1 s first, so clearing three plagues takes about 0.3 s.
        /// </summary>
        public static IEnumerator ClearPlagues(StatusEffectManager statusManager, StatusEffect _statusEffect, Character player)
        {
            Debug.Log("CLEAR PLAGUES");

            if (!player.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.pandemicEffect))
            {
                foreach (string plague in TimeWalkerIDs.LorePlagues.Values)
                {
                    if (statusManager.HasStatusEffect(plague) && !_statusEffect.IdentifierName.Contains(plague))
                    {
                        yield return new WaitForSeconds(0.1f); // Waits as to allow time for Chained plagues to Pandemic
                        statusManager.RemoveStatusWithIdentifierName(plague);
                    }
                }

                // Weakness belongs to the weakness plague, so it is kept when the given effect is
                // that plague.
                if (statusManager.HasStatusEffect(TimeWalkerIDs.weaknessEffect) && !_statusEffect.IdentifierName.Contains(TimeWalkerIDs.TimePlagueBweakness))
                {
                    yield return new WaitForSeconds(0.1f);
                    statusManager.RemoveStatusWithIdentifierName(TimeWalkerIDs.weaknessEffect);
                }
            }
        }

        /// <summary>
        /// Waits 0.4 s, then gathers characters within 8 units of where the player stands at that
        /// moment. For each plague whose cast skill the player has learned, it applies that plague
        /// to every hostile AI in range and sets the player as its source, which lets the damage
        /// prefix above treat the new plague's ticks as the player's.
        /// </summary>
        public static IEnumerator PandemicPlagues(Character player)
        {
            List<Character> enemies = new List<Character>();

            yield return new WaitForSeconds(0.4f);
            CharacterManager.Instance.FindCharactersInRange(player.transform.position, 8f, ref enemies);

            foreach (int plagueID in TimeWalkerIDs.LorePlagues.Keys)
            {
                if (player.Inventory.SkillKnowledge.IsItemLearned(plagueID))
                {
                    // The key comes from the same dictionary, so this lookup always finds a value.
                    TimeWalkerIDs.LorePlagues.TryGetValue(plagueID, out string plague);

                    foreach (Character enemy in enemies)
                    {
                        if (enemy.IsAI && !enemy.IsAlly(player))
                        {
                            StatusEffect newPlague = enemy.StatusEffectMngr.AddStatusEffect(plague);

                            newPlague.m_sourceCharacter = player;
                            // Applications are spread one per frame, with 0.1 s between plague
                            // types; three plagues on two enemies take six frames plus 0.3 s.
                            yield return new WaitForEndOfFrame();
                        }
                    }

                    yield return new WaitForSeconds(0.1f);
                }
            }
        }

        public static void RefreshBurnPlague(Character enemy, Character player, float _damage)
        {
            // Requires an AI target, a local player dealer, damage of at least 1, and an existing
            // burnout effect on the target.
            if (enemy.IsAI && player.IsLocalPlayer && _damage >= 1f && enemy.StatusEffectMngr.HasStatusEffect(TimeWalkerIDs.TimePlagueCburnout))
            {
                StatusEffect burnout = enemy.StatusEffectMngr.GetStatusEffectOfName(TimeWalkerIDs.TimePlagueCburnout);

                // The remaining time is truncated before subtracting, so 2.7 s remaining passes 2
                // − 6 = −4 to IncreaseAge, and 9 s remaining passes 3.
                burnout.IncreaseAge((int)burnout.m_remainingTime - LoreWalkerBalance.burnoutDuration);

                // The tracker's level is what the damage prefix reads as burnout tick damage.
                enemy.StatusEffectMngr.AddStatusEffect(TimeWalkerIDs.plagueBurnoutTracker);
            }
        }
    }
}
