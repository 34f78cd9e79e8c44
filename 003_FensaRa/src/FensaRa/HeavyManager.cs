/*
 * Turns a held attack into a charged heavy attack for local players who have learned the
 * heavy-hits skill. Postfixes on StartAttack and NextAttack start one ChargingAttack coroutine per
 * player slot. It nearly freezes the swing while the light-attack or special button is held, takes
 * stamina, and after a full charge replays the swing fast with the heavyAttack flag raised. The
 * hit prefixes read the shared per-slot flags: heavyAttack doubles knockback and raises damage
 * against AI targets, and being struck while charging quadruples the player's own knockback and
 * cancels the charge through InterruptHeavy. A non-null chargeCO entry acts as a lock, so only one
 * charge runs per slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DraveZa;
using HarmonyLib;
using UnityEngine;

namespace FensaRa
{
    /// <summary>
    /// Charged heavy attacks, tracked per local player slot. Every array is indexed by
    /// locals.GetSlot and sized 2, so GetSlot must return 0 or 1.
    /// </summary>
    public class HeavyManager : MonoBehaviour
    {
        /// <summary>
        /// Skill identifier checked with IsItemLearned in every patch here; players without it are
        /// never affected.
        /// </summary>
        public int heavyHitsID = -2551;

        /// <summary>
        /// Measured in seconds, since the charge counter adds Time.deltaTime each frame: a hold of
        /// at least 0.6 s makes a full heavy, and holding ends on its own at 1.2 s.
        /// </summary>
        private float minCharge = 0.6f;
        private float maxCharge = 1.2f;

        /// <summary>
        /// Status effect identifier added once the charge passes minCharge, and only if the
        /// character doesn't already have it.
        /// </summary>
        public string chargedFX = "chargedFX";

        public static HeavyManager Instance;

        LocalsManager locals;

        internal void Awake()
        {
            Instance = this;
            locals = GetComponent<LocalsManager>();
            if (locals == null)
            {
                Debug.LogError("LOCALE NULL---------");
            }

            // These arrays must exist before any patch runs, because every patch and the coroutine
            // index straight into them by slot.
            chargeCO = new Coroutine[2];
            heavyAttack = new bool[2];
            chargingHeavy = new bool[2];
        }

        [HarmonyPatch(typeof(Character), "StartAttack")]
        public class Character_StartAttack
        {
            [HarmonyPostfix]
            public static void Postfix(Character __instance, int _type, int _id = 0)
            {
                if (!__instance.IsLocalPlayer) { return; }

                if (__instance.Inventory.SkillKnowledge.IsItemLearned(HeavyManager.Instance.heavyHitsID))
                {
                    // Bows never charge, and a charge needs at least 1 stamina to begin.
                    if (__instance.CurrentWeapon == null || __instance.CurrentWeapon.Type == Weapon.WeaponType.Bow) { return; }
                    if (__instance.Stats.CurrentStamina < 1) { return; }
                    int slot = Instance.locals.GetSlot(__instance);

                    // A non-null handle means a charge is already running for this slot, so
                    // repeated attack calls don't stack coroutines; the handle is cleared at the
                    // end of ChargingAttack or in InterruptHeavy.
                    if (HeavyManager.Instance.chargeCO[slot] == null)
                    {
                        HeavyManager.Instance.chargeCO[slot] = HeavyManager.Instance.StartCoroutine(HeavyManager.Instance.ChargingAttack(__instance, _type, _id));
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "NextAttack")]
        public class Character_NextAttack
        {
            [HarmonyPostfix]
            public static void Postfix(Character __instance, int _type, int _id = 0)
            {
                if (!__instance.IsLocalPlayer) { return; }

                if (__instance.Inventory.SkillKnowledge.IsItemLearned(HeavyManager.Instance.heavyHitsID))
                {
                    // Combo follow-ups can be charged too, under the same weapon and stamina rules.
                    if (__instance.CurrentWeapon == null || __instance.CurrentWeapon.Type == Weapon.WeaponType.Bow) { return; }
                    if (__instance.Stats.CurrentStamina < 1) { return; }
                    int slot = Instance.locals.GetSlot(__instance);

                    if (HeavyManager.Instance.chargeCO[slot] == null)
                    {
                        HeavyManager.Instance.chargeCO[slot] = HeavyManager.Instance.StartCoroutine(HeavyManager.Instance.ChargingAttack(__instance, _type, _id));
                    }
                }
            }
        }


        /// <summary>
        /// Per-slot state shared by the coroutine and the hit patches: chargingHeavy is true while
        /// the button is held (and for a short grace after a partial charge), and heavyAttack is
        /// true while the charged swing counts as heavy.
        /// </summary>
        public Coroutine[] chargeCO;
        public bool[] heavyAttack;
        public bool[] chargingHeavy;

        private IEnumerator ChargingAttack(Character _character, int _type, int _id)
        {
            // The 0.1 s wait lets the attack animation begin before it is slowed to 0.07 speed;
            // whether the button is still held after this wait decides whether any charge happens.
            yield return new WaitForSeconds(0.1f);
            _character.Animator.speed = 0.07f;
            float ticks = 0f;
            float resetDelay = 0f;
            bool isSpecial = false;

            int idslot = Instance.locals.GetSlot(_character);

            float mult = 1f;
            float dur = 0.25f;
            float speedy = 2f;

            // One input is followed per charge: light attack is checked first, then the special
            // action. If neither is held, ticks stays 0 and the coroutine only resets.
            if (ControlsInput.Attack1Press(idslot))
            {
                // Each frame waits for the end of the frame and then adds that frame's deltaTime,
                // so the final ticks can pass maxCharge by up to one frame.
                while (ControlsInput.Attack1Press(idslot) && ticks < maxCharge)
                {
                    chargingHeavy[idslot] = true;
                    yield return new WaitForEndOfFrame();
                    ticks += 1f * Time.deltaTime;
                    if (ticks >= minCharge && !_character.StatusEffectMngr.HasStatusEffect(chargedFX))
                    {
                        _character.StatusEffectMngr.AddStatusEffect(chargedFX);
                    }
                }
            }
            else if (ControlsInput.m_playerInputManager[idslot].GetButton(ControlsInput.GetGameplayActionName(ControlsInput.GameplayActions.SpecialAction)))
            {
                // Selects the special-action table of durations and speeds below.
                isSpecial = true;
                while (ControlsInput.m_playerInputManager[idslot].GetButton(ControlsInput.GetGameplayActionName(ControlsInput.GameplayActions.SpecialAction)) && ticks < maxCharge)
                {
                    chargingHeavy[idslot] = true;
                    yield return new WaitForEndOfFrame();
                    ticks += 1f * Time.deltaTime;
                    if (ticks >= minCharge && !_character.StatusEffectMngr.HasStatusEffect(chargedFX))
                    {
                        _character.StatusEffectMngr.AddStatusEffect(chargedFX);
                    }
                }
            }

            // A hold of 0.2 s or less counts as a tap: no stamina is taken and the animator speed
            // is restored further down.
            if (ticks <= 0.2f)
            {
                chargingHeavy[idslot] = false;
            }
            else if (ticks > 0.2f)
            {
                // Costs 10 stamina per second held; a 0.5 s hold costs 5 and a full 1.2 s hold
                // about 12.
                _character.Stats.AffectStamina(-10f * ticks);
                // A partial charge between 0.2 s and minCharge plays on at normal speed, and
                // chargingHeavy stays true for 0.4 s more, so a hit in that window still gets the
                // 4x knockback and the interruption in ReceiveHit.
                if (ticks < minCharge)
                {
                    _character.Animator.speed = 1f;
                    yield return new WaitForSeconds(0.4f);
                    Instance.chargingHeavy[idslot] = false;
                }
                else if (ticks >= minCharge)
                {
                    // Clearing chargingHeavy before the fast swing means ReceiveHit no longer
                    // cancels the swing once it is released.
                    Instance.chargingHeavy[idslot] = false;

                    // mult is attack speed squared and shortens the fast window. For example,
                    // speed 1.2 gives mult 1.44, so dur 0.4 becomes resetDelay of about 0.28 s.
                    float speed = _character.Stats.GetAmplifiedAttackSpeed(new Tag[0], _character.CurrentWeapon.BaseAttackSpeed);
                    mult = speed * speed;
                    // ReceiveHit and VitalityHit read this flag for extra knockback and damage. It
                    // stays on for resetDelay during the fast swing and again after the speed resets.
                    heavyAttack[idslot] = true;


                    // Each weapon type sets dur, the base length of the fast window in seconds,
                    // and speedy, the animator speed during it; any type not listed uses the final
                    // branch.
                    if (isSpecial)
                    {
                        if (_character.CurrentWeapon.Type == Weapon.WeaponType.Mace_2H) 
                        {
                            dur = 0.8f;
                            speedy = 1.9f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Sword_2H) 
                        {
                            dur = 0.6f;
                            speedy = 2f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H) 
                        {
                            dur = 0.6f;
                            speedy = 1.6f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Axe_2H) 
                        {
                            dur = 0.6f;
                            speedy = 1.8f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Halberd_2H)
                        {
                            dur = 0.5f;
                            speedy = 1.5f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Mace_1H) 
                        {
                            dur = 0.5f;
                            speedy = 2f;
                        }
                        else
                        {
                            dur = 0.4f;
                            speedy = 2f;
                        }
                    }
                    else
                    {
                        if (_character.CurrentWeapon.Type == Weapon.WeaponType.Mace_2H) 
                        {
                            dur = 0.3f;
                            speedy = 1.8f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Sword_2H) 
                        {
                            dur = 0.4f;
                            speedy = 1.9f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.FistW_2H) 
                        {
                            dur = 0.5f;
                            speedy = 1.5f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Axe_2H) 
                        {
                            dur = 0.4f;
                            speedy = 2f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Halberd_2H) 
                        {
                            dur = 0.4f;
                            speedy = 1.8f;
                        }
                        else if (_character.CurrentWeapon.Type == Weapon.WeaponType.Mace_1H) 
                        {
                            dur = 0.3f;
                            speedy = 2f;
                        }
                        else
                        {
                            dur = 0.3f;
                            speedy = 1.9f;
                        }
                    }
                    _character.Animator.speed = speedy;
                    resetDelay = dur / mult;
                    // Floor of 0.15 s: a Mace_2H normal charge with dur 0.3 and attack speed 1.5
                    // gives 0.3 / 2.25 ≈ 0.13, which is raised to 0.15.
                    if (resetDelay < 0.15f) { resetDelay = 0.15f; }
                    yield return new WaitForSeconds(resetDelay);

                }
            }
            ticks = 0f;
            _character.Animator.speed = 1f;
            // resetDelay is still 0 for short and partial holds, so their flags clear with no added
            // delay.
            yield return new WaitForSeconds(resetDelay);
            Instance.heavyAttack[idslot] = false;
            // Releasing the handle last lets the StartAttack and NextAttack patches begin a new
            // charge for this slot.
            Instance.chargeCO[idslot] = null;
        }


        [HarmonyPatch(typeof(Character), "ReceiveHit", new Type[] { typeof(UnityEngine.Object), typeof(DamageList), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float), typeof(bool) })]
        public class Character_ReceiveHit
        {
            [HarmonyPrefix]
            public static void Prefix(Character __instance, UnityEngine.Object _damageSource, DamageList _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, ref float _knockBack, bool _hitInventory)
            {
                // Hits with no dealer character are ignored.
                if (__instance == null || _dealerChar == null) { return; }

                // The first branch covers an AI target hit by a local player during a heavy swing,
                // where knockback doubles. The else branch runs only when that test fails, such as
                // when a local player is struck while charging.
                if (__instance.IsAI && _dealerChar.IsLocalPlayer && _dealerChar.Inventory.SkillKnowledge.IsItemLearned(HeavyManager.Instance.heavyHitsID))
                {
                    int slot = Instance.locals.GetSlot(_dealerChar);
                    if (Instance.heavyAttack[slot])
                    {
                        _knockBack = _knockBack * 2f;
                    }
                }
                else if (__instance.IsLocalPlayer && __instance.Inventory.SkillKnowledge.IsItemLearned(HeavyManager.Instance.heavyHitsID))
                {
                    int slot = Instance.locals.GetSlot(__instance);
                    if (Instance.chargingHeavy[slot])
                    {
                        // Getting hit mid-charge quadruples the player's knockback and cancels the
                        // charge at once.
                        _knockBack = _knockBack * 4f;
                        Instance.InterruptHeavy(__instance, slot);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "VitalityHit")]
        public class Character_VitalityHit
        {
            [HarmonyPrefix]
            public static void Prefix(Character __instance, Character _dealerChar, ref float _damage, Vector3 _hitVector)
            {
                if (_dealerChar == null) { return; }

                if (_dealerChar.IsLocalPlayer && __instance.IsAI)
                {
                    if (_dealerChar.Inventory.SkillKnowledge.IsItemLearned(HeavyManager.Instance.heavyHitsID))
                    {
                        int slot = Instance.locals.GetSlot(_dealerChar);
                        if (Instance.heavyAttack[slot])
                        {
                            // A heavy hit on an AI target deals 40% more; 50 damage becomes 70.
                            _damage = _damage * 1.4f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The stopped coroutine never reaches its own cleanup, so this method restores the
        /// animator speed, clears the charging flag and frees the handle itself, which lets a new
        /// charge start.
        /// </summary>
        public void InterruptHeavy(Character _character, int idslot)
        {
            if (chargeCO[idslot] != null)
            {
                Instance.StopCoroutine(chargeCO[idslot]);
            }
            _character.Animator.speed = 1f;
            Instance.chargingHeavy[idslot] = false;
            Instance.chargeCO[idslot] = null;
        }
    }
}
