/*
 * Adds custom combat behaviour for two mage skill sets, one built on soul gems and mana and one on
 * a mana-fired pistol. Almost all of it runs through Harmony prefix and postfix patches on game
 * methods, which reach this component through the static Instance and start their delayed effects
 * as coroutines on it. Per-player state lives in two-slot arrays: slot 0 is the first local
 * character and slot 1 is any other local character, and both are filled when gameplay resumes.
 * Incoming damage to a local player can be paid from mana through manaShieldAbsorb, and hits on AI
 * targets are reshaped in ReceiveHit and VitalityHit. A pistol shot runs ShootGunEffects, then
 * BulletSelector, then QuickReloader, and the dodge is replaced by a mana-priced teleport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AscendedClass;
using DraveZa;
using BepInEx;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace AscendedClass
{
    public class MagesDamageManager : MonoBehaviour
    {
        public int mundusWrathID = -222105;
        public int hardenedManaID = -222106;

        /// <summary>
        /// Maps a character UID to the Time.time of its most recent HasHit call. Entries are
        /// written for every character that HasHit runs on, and only DodgeInput reads them.
        /// </summary>
        private Dictionary<string, float> PlayerLastHitTimes = new Dictionary<string, float>();
        /// <summary>
        /// Set in Awake with no null check. Every patch dereferences it directly, so the component
        /// must have woken before any patched method runs.
        /// </summary>
        public static MagesDamageManager Instance;
        public LocalsManager locals;
        public bool manaHit;
        /// <summary>
        /// Handle to the running shatterManaBack coroutine for each slot. Code stops the old handle
        /// before starting a new one, so each slot has at most one refund running at a time.
        /// </summary>
        public Coroutine[] shatterRegenCO;
        /// <summary>
        /// Handle to the pending UnstableChecker for each slot. Gem pickups and drops stop and
        /// restart it, so a burst of inventory changes leads to one check 0.5 s after the last
        /// change. The coroutine sets the handle back to null when it finishes.
        /// </summary>
        public Coroutine[] unstableCheckCO;
        /// <summary>
        /// Set to true for a slot when a shot crits, and reset to false 1.2 s later by
        /// GunCritLateReset or when gameplay resumes.
        /// </summary>
        public bool[] gunCrit;
        /// <summary>
        /// Pending bullet kind for each slot, where 0 means none. BulletSelector stores the imbue
        /// preset ID or 2, and ReceiveHit stores 1 for electric gun hits. VitalityHit turns the
        /// value into a bound status and clears it, and BulletReset also clears it after 1.2 s.
        /// </summary>
        public int[] bulletType;
        public int localPlayers;
        public Character player;
        /// <summary>
        /// Slot lookup for most patches: a character equal to players[0] is slot 0, and any other
        /// character, including one matching neither entry, is treated as slot 1.
        /// </summary>
        public Character[] players;
        /// <summary>
        /// For each slot, the last character hit by a non-bow projectile weapon from a bolt-draw
        /// player. The Attack1 postfix teleports behind it, and the entry is cleared after that
        /// teleport or when ShotSpeed ends.
        /// </summary>
        public Character[] teleportChar;

        internal void Awake()
        {
            Instance = this;
            // All the two-slot arrays are created here, before any patch can index them by slot.
            this.players = new Character[2];
            this.players[0] = null;
            this.players[1] = null;
            this.teleportChar = new Character[2];
            this.teleportChar[0] = null;
            this.teleportChar[1] = null;
            this.gunCrit = new bool[2];
            this.bulletType = new int[2];
            this.shatterRegenCO = new Coroutine[2];
            this.unstableCheckCO = new Coroutine[2];
            // LocalsManager must sit on the same GameObject. If it is missing, the error is only
            // logged, and the patches that call locals.GetSlot use the field without a check.
            this.locals = base.GetComponent<LocalsManager>();
            if (this.locals == null)
            {
                Debug.LogError("LOCALE NULL--------- Dodger");
            }
            // Player slots can only be resolved once gameplay has resumed after loading, so
            // OnGameplayResumed is hooked here.
            SL.OnGameplayResumedAfterLoading += this.OnGameplayResumed;
        }

        private void Start()
        {
            // Subscribes in Start rather than Awake, so CustomAttributesBase.Instance only has to
            // exist by the time all Awake calls have run.
            CustomAttributes.CustomAttributesBase.Instance.OnCharacterCritEvent += OnCharacterCritEventHandler;
        }

        private void OnCharacterCritEventHandler(Character _dealerChar, Character _victim, float _damage)
        {
            // Crits reported by the attribute system feed the hot-streak buff only while the
            // dealer lacks the gunReloader status. ShootGunEffects counts a gun crit itself, and
            // QuickReloader adds that status right after, so hits landed in that window are not
            // counted a second time.
            if (!_dealerChar.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunReloaderID))
            {
                Instance.SlingerCritBuffManager(_dealerChar);
            }
        }

        public void Testing()
        {
        }

        private void OnGameplayResumed()
        {
            // Slot 0 is taken from the first local character on every resume. Slot 1 is only
            // written while split screen is active.
            players[0] = CharacterManager.Instance.GetFirstLocalCharacter();
            if (SplitScreenManager.Instance.IsSplitActive == true)
            {
                var chars = FindObjectsOfType<Character>();
                foreach (var character in chars)
                {
                    // Any local, non-AI character other than slot 0 qualifies for slot 1. If
                    // several match, the last one found wins.
                    if (character.IsAI == false && character != players[0] && character.IsLocalPlayer == true)
                    {
                        players[1] = character;
                    }
                }
            }

            foreach (var character in players)
            {
                if (character == null)
                {
                    // This is return, not continue. An empty slot 0 means slot 1 is never
                    // processed, and an empty slot 1 simply ends the pass.
                    return;
                }

                if (character.IsLocalPlayer == false)
                {
                    continue;
                }

                int _charSlot;
                if (character == players[0])
                {
                    _charSlot = 0;
                }
                else
                {
                    _charSlot = 1;
                }

                // Clears any crit flag left over from before the load.
                Instance.gunCrit[_charSlot] = false;
                if (character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.quickDrawID))
                {
                    // A quick-draw learner gets a reload check 0.5 s later, which adds a bullet
                    // only if the left-hand weapon reports NeedReload.
                    Instance.StartCoroutine(Instance.ReloadChecker(character, 0.5f));
                }
                if (character.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulbindID))
                {
                    // When a soulbind learner comes back with max health under 10, the mana points
                    // are set to 0 and the character is resurrected before TradeMana starts.
                    if (character.Stats.MaxHealth < 10)
                    {
                        character.Stats.SetManaPoint(0);
                        character.Resurrect();
                    }
                    // TradeMana begins after 5 s and may hand out mana points again.
                    Instance.StartCoroutine(Instance.TradeMana(character, 5f));
                }
            }
        }

        /// <summary>
        /// Starts when a quick-draw shot with bolt draw is used. The slot's teleport target stays
        /// usable until the end of this coroutine.
        /// </summary>
        public static IEnumerator ShotSpeed(Character player, int idslot)
        {
            yield return new WaitForSeconds(0.3f);
            // If the pistol cast is still running after 0.3 s, the animation plays at triple speed
            // for 0.2 s and then returns to normal. The teleport window therefore closes about 0.7
            // s after the shot in that case, or about 0.3 s after it otherwise.
            if (player.CurrentSpellCast == Character.SpellCastType.PistolShot)
            {
                player.Animator.speed = 3;
                yield return new WaitForSeconds(0.2f);
                player.Animator.speed = 1;
                yield return new WaitForSeconds(0.2f);
            }
            Instance.teleportChar[idslot] = null;
        }

        private void Update()
        {
        }

        private IEnumerator TradeMana(Character chara, float timer)
        {
            // Runs only when the character starts with at least 15 max health and at least 35 max
            // stamina. Otherwise the coroutine ends at once without touching mana points.
            if (chara.Stats.MaxHealth >= 15 && chara.Stats.MaxStamina >= 35)
            {
                // Resets the mana points to 5 before the trading loop begins.
                chara.Stats.SetManaPoint(5);
                var maxhpReducer = 0f;
                var maxstamReducer = 0f;
                // Totals the values of every AffectStat effect on MaxHealth and MaxStamina across
                // all current statuses. The totals are taken once, so statuses added or removed
                // later are not reflected in them.
                for (var j = 0; j < chara.StatusEffectMngr.Statuses.Count; j++)
                {
                    for (var k = 0; k < chara.StatusEffectMngr.Statuses[j].m_effectList.Count; k++)
                    {
                        if (chara.StatusEffectMngr.Statuses[j].m_effectList[k] is AffectStat)
                        {
                            var affectstat = chara.StatusEffectMngr.Statuses[j].m_effectList[k] as AffectStat;
                            if (affectstat.AffectedStat.Tag.TagName == "MaxHealth")
                            {
                                maxhpReducer += affectstat.Value;
                            }
                            else if (affectstat.AffectedStat.Tag.TagName == "MaxStamina")
                            {
                                maxstamReducer += affectstat.Value;
                            }
                        }
                    }
                }

                yield return new WaitForSeconds(timer);
                // The status totals are subtracted, so only the base maxima are compared. For
                // example, 120 max health with +20 from statuses is checked as 100 against the
                // threshold of 15.
                var hp = chara.Stats.MaxHealth - maxhpReducer;
                var stam = chara.Stats.MaxStamina - maxstamReducer;
                // Gives one mana point every 0.5 s, rechecking both adjusted maxima after each
                // wait. The loop ends only when one of them drops below its threshold.
                while (hp >= 15 && stam >= 35)
                {
                    chara.Stats.GiveManaPoint(1);
                    yield return new WaitForSeconds(0.5f);
                    hp = chara.Stats.MaxHealth - maxhpReducer;
                    stam = chara.Stats.MaxStamina - maxstamReducer;
                }
            }
        }

        /// <summary>
        /// Returns how much of the incoming damage gets through, spending the character's mana to
        /// cover the rest. Without transfusion learned, the damage comes back unchanged. Both the
        /// ReceiveDamage prefix and the dealer-less VitalityHit prefix call this for local players.
        /// </summary>
        private float manaShieldAbsorb(float _damage, Character chara)
        {
            var damageRed = _damage;
            if (chara.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.transfusionID))
            {
                if (chara.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulbindID))
                {
                    // With soulbind as well, the shield covers the whole hit at damage times
                    // manaShieldMult in mana, and nothing gets through when that cost can be paid.
                    var soulbindCost = _damage * SoulBalance.manaShieldMult;
                    if (chara.Stats.CurrentMana >= soulbindCost)
                    {
                        chara.Stats.SetMana(chara.Stats.CurrentMana - soulbindCost);
                        damageRed = 0f;
                    }
                    else
                    {
                        // When mana can't cover the cost, all of the current mana is spent and
                        // subtracted one-for-one from the raw damage, not from the cost. For
                        // example, 10 damage against 3 mana lets 7 damage through, and never
                        // less than 0.
                        damageRed = Mathf.Max(0f, _damage - chara.Stats.CurrentMana);
                        chara.Stats.SetMana(0f);
                    }

                    return damageRed;
                }

                // Transfusion alone absorbs half of the hit. The mana price is half the damage
                // times either the soul-tap multiplier or the small-shield multiplier.
                float shieldCost;
                if (chara.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID))
                {
                    shieldCost = _damage * 0.5f * SoulBalance.tapShieldMult;
                }
                else
                {
                    shieldCost = _damage * 0.5f * SoulBalance.smallShieldMult;
                }

                if (chara.Stats.CurrentMana >= shieldCost)
                {
                    chara.Stats.SetMana(chara.Stats.CurrentMana - shieldCost);
                    // Example: 20 damage with the cost paid lets 10 through, however large the
                    // multiplier was.
                    damageRed = _damage * 0.5f;
                }
                else
                {
                    // When mana is short, all of it is spent and subtracted from the full damage.
                    // For example, 20 damage against 4 mana lets 16 through.
                    damageRed = _damage - chara.Stats.CurrentMana;
                    chara.Stats.SetMana(0f);
                }

                return damageRed;
            }

            return damageRed;
        }

        /// <summary>
        /// Refunds the shatter cost over five seconds. The final consumption of shatterCost is
        /// taken once at the start, and a fifth of it is restored each second. For example, a final
        /// cost of 20 gives 4 mana per second, 20 in all.
        /// </summary>
        private IEnumerator shatterManaBack(Character _player)
        {
            // The Tag array holds three null entries and is passed as the tag list for the stat
            // calls.
            float manaCost = _player.Stats.GetFinalManaConsumption(new Tag[3], SoulBalance.shatterCost);
            for (int ix = 5; ix > 0; ix--)
            {
                yield return new WaitForSeconds(1f);
                _player.Stats.RestaureMana(new Tag[3], manaCost / 5f);
            }
        }

        /// <summary>
        /// Waits the given time, then restores the absolute value of the amount. Callers can
        /// compute a negative amount, and Abs turns it into a positive refund of the same size.
        /// </summary>
        private static IEnumerator refundMana(Character character, float amount, float timer)
        {
            yield return new WaitForSeconds(timer);
            character.Stats.RestaureMana(new Tag[3], Mathf.Abs(amount));
        }

        /// <summary>
        /// Same body as refundMana. It is used for the fixed reveal-soul mana bonus.
        /// </summary>
        private static IEnumerator revealMana(Character character, float amount, float timer)
        {
            yield return new WaitForSeconds(timer);
            character.Stats.RestaureMana(new Tag[3], Mathf.Abs(amount));
        }

        /// <summary>
        /// Records which bullet the slot just fired. A left-hand weapon with an imbue stores that
        /// imbue's preset ID, and any other case stores 2. Each call starts its own BulletReset,
        /// which sets the slot back to 0 after 1.2 s.
        /// </summary>
        private void BulletSelector(Character _character, int charSlot)
        {
            if ((_character.LeftHandWeapon?.FirstImbue) != null)
            {
                bulletType[charSlot] = _character.LeftHandWeapon.FirstImbue.ImbuedEffectPrefab.PresetID;
                base.StartCoroutine(this.BulletReset(charSlot));
                return;
            }

            bulletType[charSlot] = 2;
            base.StartCoroutine(this.BulletReset(charSlot));
        }

        private IEnumerator BulletReset(int charSlot)
        {
            yield return new WaitForSeconds(1.2f);
            bulletType[charSlot] = 0;
        }

        /// <summary>
        /// Pays out soul gems 1.5 s after a soul shatter, but only if the soulCaptor status is
        /// present by then.
        /// </summary>
        private IEnumerator SoulCapture(Character _player, int charSlot)
        {
            yield return new WaitForSeconds(1.5f);

            if (_player.StatusEffectMngr.HasStatusEffect(SoulMageIDs.soulCaptorID) == true)
            {
                int gems;

                // Range with int bounds returns 0 to 9. Rolls 0 to 4 give 1 gem (50%), 5 to 8 give
                // 2 (40%) and 9 gives 3 (10%).
                var rng = UnityEngine.Random.Range(0, 10);
                if (rng < 5)
                {
                    gems = 1;
                }
                else if (rng > 8)
                {
                    gems = 3;
                }
                else
                {
                    gems = 2;
                }

                // The captor status is removed before the gems are given, so a single status pays
                // out once.
                _player.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.soulCaptorID);
                _player.Inventory.ReceiveItemReward(SoulMageIDs.soulgemID, gems, false);
                // Characters without soul tap also get the five-second shatter mana refund. Any
                // refund already running for the slot is restarted.
                if (!_player.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID))
                {
                    if (Instance.shatterRegenCO[charSlot] != null)
                    {
                        Instance.StopCoroutine(Instance.shatterRegenCO[charSlot]);
                    }

                    Instance.shatterRegenCO[charSlot] = Instance.StartCoroutine(Instance.shatterManaBack(_player));
                    yield break;
                }

                yield break;
            }

            yield break;
        }

        /// <summary>
        /// Decides whether a quick-draw shot crits and applies the result. A forced crit needs a
        /// locked target at 95% health or more and lucky strike learned. Otherwise a crit is
        /// possible only when CalculateFinalCritRate(0) is at least 1 and then ShouldCrit succeeds.
        /// </summary>
        public void ShootGunEffects(Character _character)
        {
            var critFormula = _character.GetComponent<CustomAttributes.CustomAttributeComponent>();
            var crit = false;
            if (_character.TargetingSystem.Locked)
            {
                var targetStats = _character.TargetingSystem?.LockedCharacter?.Stats;
                // Example: a target at 96 of 100 health gives 0.96, which forces a crit if lucky
                // strike is learned.
                crit = (targetStats.CurrentHealth / targetStats.MaxHealth >= 0.95f) && _character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.luckyStrikeID);
            }
            else
            {
                crit = false;
            }

            if (crit || critFormula.CalculateFinalCritRate(0f) >= 1)
            {
                int _charSlot;
                // The slot here comes from GetFirstLocalCharacter rather than from the players
                // array.
                if (_character == CharacterManager.Instance.GetFirstLocalCharacter())
                {
                    _charSlot = 0;
                }
                else
                {
                    _charSlot = 1;
                }

                if (crit || critFormula.ShouldCrit())
                {
                    // A crit consumes a bullet unless leyline bullets is learned. It also feeds
                    // the hot streak and raises gunCrit for 1.2 s.
                    if (!_character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.leylineBulletsID))
                    {
                        _character.Inventory.RemoveItem(VanillaIDs.baseBulletID, 1);
                    }

                    Instance.SlingerCritBuffManager(_character);
                    this.gunCrit[_charSlot] = true;
                    Instance.StartCoroutine(Instance.GunCritLateReset(_charSlot));
                }
                else
                {
                    // A non-crit consumes a bullet and adds gunNerfer. While gunNerfer is active,
                    // ReceiveHit scales the gun damage by quickDrawMult and the AddStatusEffect
                    // prefix stops statuses from reaching AI targets.
                    _character.Inventory.RemoveItem(VanillaIDs.baseBulletID, 1);
                    _character.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.gunNerferID);
                }
            }
            else
            {
                _character.Inventory.RemoveItem(VanillaIDs.baseBulletID, 1);
                _character.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.gunNerferID);
            }
        }

        private IEnumerator GunCritLateReset(int charSlot)
        {
            yield return new WaitForSeconds(1.2f);
            gunCrit[charSlot] = false;
        }

        /// <summary>
        /// Optionally creates one base bullet through the networked item generator and puts it in
        /// the inventory. It always adds gunReloader, which blocks the next quick-draw shot in
        /// Item.Use and marks the post-shot window that ReceiveHit, VitalityHit and the Attack1
        /// teleport check for.
        /// </summary>
        public void QuickReloader(Character _character, bool addAmmo)
        {
            if (addAmmo == true)
            {
                var bullet = ItemManager.Instance.GenerateItemNetwork(VanillaIDs.baseBulletID);
                _character.Inventory.TakeItem(bullet, false);
            }
            _character.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.gunReloaderID);
        }

        /// <summary>
        /// Hot-streak handling runs only when hot streak is learned.
        /// </summary>
        public void SlingerCritBuffManager(Character chara)
        {
            if (chara.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.hotStreakID))
            {
                // If the streak status is missing or its level is under 3, the status is added
                // again.
                if (chara.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.streakBuffID) == false || chara.StatusEffectMngr.GetStatusLevel(SpellslingerIDs.streakBuffID) < 3)
                {
                    chara.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.streakBuffID);
                }
                else if (chara.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.streakBuffID) == true && chara.StatusEffectMngr.GetStatusLevel(SpellslingerIDs.streakBuffID) >= 3)
                {
                    if (chara.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.clarityID))
                    {
                        chara.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.clearcastBuffID);
                    }

                    chara.StatusEffectMngr.RemoveStatusWithIdentifierName(SpellslingerIDs.streakBuffID);
                }
            }
        }

        /// <summary>
        /// Clears unstableSoul at once, waits the given time, and then applies it again from the
        /// current gem count. The count is therefore read after the inventory change has settled.
        /// </summary>
        private IEnumerator UnstableChecker(Character player, int itemID, int charSlot, float timer)
        {
            if (player.StatusEffectMngr.HasStatusEffect(SoulMageIDs.unstableSoulID))
            {
                player.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.unstableSoulID);
            }

            yield return new WaitForSeconds(timer);
            UnstableApply(player);
            unstableCheckCO[charSlot] = null;
        }

        /// <summary>
        /// Adds one unstable stack when the gem count is above limit1 and a second one when it is
        /// also above limit2. For example, with limits of 3 and 6, holding 5 gems gives one add and
        /// holding 7 gives two.
        /// </summary>
        private void UnstableApply(Character player)
        {
            if (player.Inventory.ItemCount(SoulMageIDs.soulgemID) > SoulBalance.soulGemLimit1)
            {
                player.StatusEffectMngr.AddStatusEffect(SoulMageIDs.unstableSoulID);
                if (player.Inventory.ItemCount(SoulMageIDs.soulgemID) > SoulBalance.soulGemLimit2)
                {
                    player.StatusEffectMngr.AddStatusEffect(SoulMageIDs.unstableSoulID);
                }
            }
        }

        /// <summary>
        /// After the delay, quick reload runs with a generated bullet only when a left-hand weapon
        /// exists and reports NeedReload.
        /// </summary>
        private IEnumerator ReloadChecker(Character _character, float timer)
        {
            yield return new WaitForSeconds(timer);
            if (_character.LeftHandWeapon != null && _character.LeftHandWeapon.NeedReload == true)
            {
                Instance.QuickReloader(_character, true);
            }
        }

        /// <summary>
        /// Started after every handled dodge input. It waits 0.25 s, then checks each frame until
        /// the character's next state is locomotion, and then clears the private m_dodging flag
        /// through reflection.
        /// </summary>
        private IEnumerator DodgeLateFix(Character character)
        {
            yield return new WaitForSeconds(0.25f);
            while (!character.NextIsLocomotion)
            {
                yield return null;
            }

            SideLoader.At.SetField(character, "m_dodging", false);
        }

        private void SendDodge(Character self, float manaCost, Vector3 _direction)
        {
            // Current mana is read from the private m_mana field through reflection.
            float mana = (float)SideLoader.At.GetField(self.Stats, "m_mana");
            float finalManaCost = self.Stats.GetFinalManaConsumption(new Tag[3], manaCost);
            // The dodge goes ahead either when the borrow status is active and stamina is at least
            // the base cost times borrowCostMult, or when mana covers the final consumption. The
            // borrow check uses the unmodified cost.
            if ((self.StatusEffectMngr.HasStatusEffect(FensaRa.Apothecary.ApothecaryIDs.borrowEffectID) && self.Stats.CurrentStamina >= manaCost * FensaRa.Apothecary.ApothecaryBalance.borrowCostMult) || mana >= finalManaCost)
            {
                // Before the dodge trigger is broadcast, dodging within an action is turned off,
                // zoom is left, the current action is force-cancelled and the cast type is reset.
                SideLoader.At.SetField(self, "m_dodgeAllowedInAction", 0);
                if (self.CharacterCamera && self.CharacterCamera.InZoomMode)
                {
                    self.SetZoomMode(false);
                }

                self.ForceCancel(false, true);
                self.ResetCastType();
                // The dodge trigger is sent by RPC to all clients, and the trigger is reset
                // locally 0.1 s later.
                self.photonView.RPC("SendDodgeTriggerTrivial", PhotonTargets.All, new object[]
                {
                    _direction
                });
                self.Invoke("ResetDodgeTrigger", 0.1f);
                // DodgeStopAnim cuts the dodge animation short after 0.25 s, and the teleport
                // status is applied.
                Instance.StartCoroutine(Instance.DodgeStopAnim(self));
                self.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.teleportID);
                // Clearcast makes the dodge free. Otherwise mana is charged and bolt fatigue is
                // added, which doubles the cost DodgeInput computes for the next dodge.
                if (!self.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.clearcastBuffID))
                {
                    self.Stats.UseMana(new Tag[3], manaCost);
                    self.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.boltFatigueID);
                }
            }
        }

        /// <summary>
        /// Force-cancels the character and resets its cast type 0.25 s after the dodge starts.
        /// </summary>
        private IEnumerator DodgeStopAnim(Character character)
        {
            yield return new WaitForSeconds(0.25f);
            character.ForceCancel(true, true);
            character.ResetCastType();
        }

        [HarmonyPatch(typeof(Character), "OnReceiveHit")]
        public class Character_OnReceiveHit
        {
            [HarmonyPrefix]
            public static void Prefix(Character __instance, Weapon _weapon, float _damage, DamageList _damageList, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
            {
                // Only hits dealt by a local player with both a weapon and a damage list count.
                if (!_dealerChar || _dealerChar.IsLocalPlayer == false || _weapon == null || _damageList == null)
                {
                    return;
                }

                // Records the victim as the slot's teleport target whenever a bolt-draw learner
                // hits with a projectile weapon that is not a bow.
                if (_dealerChar.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.boltDrawID) && _weapon is ProjectileWeapon && _weapon.Type != Weapon.WeaponType.Bow)
                {
                    int _charSlot = MagesDamageManager.Instance.locals.GetSlot(_dealerChar);
                    MagesDamageManager.Instance.teleportChar[_charSlot] = __instance;
                }
            }
        }

        [HarmonyPatch(typeof(ControlsInput), "Attack1")]
        public class ControlsInput_Attack1
        {
            [HarmonyPostfix]
            public static void Postfix(ref bool __result, ControlsInput __instance, int _playerID)
            {
                // Acts only when the attack input actually fired.
                if (!__result)
                {
                    return;
                }

                foreach (PlayerSystem playerSystem in Global.Lobby.PlayersInLobby)
                {
                    // Finds the local lobby player whose ID matches the input's player ID.
                    if (!playerSystem.IsLocalPlayer || playerSystem.PlayerID != _playerID)
                    {
                        continue;
                    }

                    Character character = playerSystem.ControlledCharacter;
                    int charSlot = MagesDamageManager.Instance.locals.GetSlot(character);
                    // The teleport needs all of the following: bolt draw learned, locomotion
                    // allowed, a recorded target for the slot, and an active gunReloader window
                    // after a shot.
                    if (character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.boltDrawID) && character.m_locomotionAllowed == true && MagesDamageManager.Instance.teleportChar[charSlot] != null && character.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunReloaderID))
                    {
                        float manaCost = 0f;
                        // With the cost fixed at 0, this check passes whenever mana is not
                        // negative.
                        if (character.Stats.CurrentMana >= manaCost)
                        {
                            character.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.teleportAttackID);
                            // Subtracting the unit forward vector places the player one unit
                            // behind the target, with the same rotation as the target.
                            Vector3 behindTarget = MagesDamageManager.Instance.teleportChar[charSlot].transform.position - MagesDamageManager.Instance.teleportChar[charSlot].transform.forward;
                            character.Teleport(behindTarget, MagesDamageManager.Instance.teleportChar[charSlot].transform.rotation);
                            if (!character.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.clearcastBuffID))
                            {
                                character.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.boltFatigueID);
                            }
                        }

                        // The target is cleared whenever the conditions held, so each recorded hit
                        // allows at most one teleport.
                        MagesDamageManager.Instance.teleportChar[charSlot] = null;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), "ReceiveHit", typeof(UnityEngine.Object), typeof(DamageList), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float), typeof(Character), typeof(float), typeof(bool))]
        public class Character_ReceiveHit
        {
            [HarmonyPrefix]
            public static void Prefix(Character __instance, UnityEngine.Object _damageSource, DamageList _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack, bool _hitInventory)
            {
                if (__instance == null || _dealerChar == null)
                {
                    return;
                }

                // Changes apply only when an AI character is hit by a local player.
                if (__instance.IsAI && _dealerChar.IsLocalPlayer)
                {
                    // While gunReloader is active, the hit is treated as a quick-draw shot and its
                    // damage list is rewritten in place. The original ReceiveHit then uses the
                    // rewritten list.
                    if (_dealerChar.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunReloaderID))
                    {
                        int _charSlot;
                        if (_dealerChar == MagesDamageManager.Instance.players[0])
                        {
                            _charSlot = 0;
                        }
                        else
                        {
                            _charSlot = 1;
                        }

                        DamageType.Types damageType = DamageType.Types.Physical;
                        int typeIndex;
                        // The first type present is chosen in this order: electric, decay, frost,
                        // fire. Anything else, physical included, becomes ethereal. Each type is
                        // paired here with the index it reads from the dealer's damage-attack
                        // array.
                        if (_damage.Contains(DamageType.Types.Electric))
                        {
                            damageType = DamageType.Types.Electric;
                            // An electric hit also marks the slot's bullet as 1, so VitalityHit
                            // applies the electric bound effect.
                            MagesDamageManager.Instance.bulletType[_charSlot] = 1;
                            typeIndex = 3;
                        }
                        else if (_damage.Contains(DamageType.Types.Decay))
                        {
                            damageType = DamageType.Types.Decay;
                            typeIndex = 2;
                        }
                        else if (_damage.Contains(DamageType.Types.Frost))
                        {
                            damageType = DamageType.Types.Frost;
                            typeIndex = 4;
                        }
                        else if (_damage.Contains(DamageType.Types.Fire))
                        {
                            damageType = DamageType.Types.Fire;
                            typeIndex = 5;
                        }
                        else
                        {
                            damageType = DamageType.Types.Ethereal;
                            typeIndex = 1;
                        }

                        // The total of all types is scaled and then replaced by a single entry.
                        // For example, 10 fire plus 5 physical becomes 15 times the dealer's
                        // attack value at index 5, all as fire, and is multiplied by quickDrawMult
                        // as well if gunNerfer is active.
                        float _damageFin = _damage.TotalDamage * _dealerChar.Stats.m_totalDamageAttack[typeIndex];
                        if (_dealerChar.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunNerferID))
                        {
                            _damageFin *= SpellslingerBalance.quickDrawMult;
                        }

                        _damage.Clear();
                        _damage.Add(new DamageType(damageType, _damageFin));
                    }

                    // Soul tap converts a hit into mana only while ManaLimit is absent. Adding
                    // ManaLimit afterwards blocks further gains until that status is gone. Gun
                    // hits rewritten above no longer contain physical or raw damage, so they do
                    // not reach this step.
                    if (_dealerChar.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID) && !_dealerChar.StatusEffectMngr.HasStatusEffect(SoulMageIDs.ManaLimitID))
                    {
                        if (_damage.Contains(DamageType.Types.Physical) || _damage.Contains(DamageType.Types.Raw))
                        {
                            // The physical part is copied into a separate list, so mitigating it
                            // against the target's defences leaves the real damage list untouched.
                            DamageList _physicalDamage = new DamageList();
                            if (_damage.Contains(DamageType.Types.Physical))
                            {
                                _physicalDamage.Add(new DamageType(DamageType.Types.Physical, _damage[DamageType.Types.Physical].Damage));
                            }

                            __instance.Stats.GetMitigatedDamage(null, ref _physicalDamage, false);
                            float _rawDamage = 0;
                            if (_damage.Contains(DamageType.Types.Raw))
                            {
                                _rawDamage = _damage[DamageType.Types.Raw].Damage;
                            }

                            // Example: 20 physical mitigated down to 12, plus 5 raw, restores 17
                            // mana.
                            float _damageFin = _physicalDamage.TotalDamage + _rawDamage;
                            _dealerChar.Stats.RestaureMana(new Tag[3], _damageFin);
                            _dealerChar.StatusEffectMngr.AddStatusEffect(SoulMageIDs.ManaTapID);
                            _dealerChar.StatusEffectMngr.AddStatusEffect(SoulMageIDs.ManaLimitID);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(PunctualDamageAoE), "ActivateLocally")]
        public class PunctualDamageAoE_ActivateLocally
        {
            [HarmonyPrefix]
            public static void Prefix(PunctualDamageAoE __instance, Character _targetCharacter, object[] _infos)
            {
                // Only AoE hits whose source is a local player are handled.
                if (__instance.ParentSynchronizer.SourceCharacter == null)
                {
                    return;
                }

                if (!__instance.SourceCharacter.IsLocalPlayer)
                {
                    return;
                }

                Character _playerCharacter = __instance.ParentSynchronizer.SourceCharacter;
                // Each activation of a soulstorm source restores soulstormRestore mana to the
                // caster, or twice that much with soul tap.
                if (__instance.SourceID.Contains(SoulMageIDs.soulstormSourceID))
                {
                    float _restoration = SoulBalance.soulstormRestore;
                    if (_playerCharacter.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID))
                    {
                        _restoration *= 2;
                    }

                    _playerCharacter.Stats.RestaureMana(new Tag[3], _restoration);
                }
            }
        }

        [HarmonyPatch(typeof(CharacterKnowledge), "AddItem")]
        public class CharacterKnowledge_AddItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterKnowledge __instance, Item _item, ref Character ___m_character)
            {
                // The owner is read from the private m_character field, and knowledge with no
                // owner is skipped.
                Character _character = ___m_character;
                if (_character == null)
                {
                    return;
                }

                if (_character.IsLocalPlayer == true)
                {
                    if (_item.ItemID == SoulMageIDs.soulbindID)
                    {
                        // Learning soulbind starts mana trading after 2 s. The return skips the
                        // quick-draw check, which cannot match the same item anyway.
                        MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.TradeMana(_character, 2f));
                        return;
                    }

                    if (_item.ItemID == SpellslingerIDs.quickDrawID)
                    {
                        // In this one scene, learning quick draw also gives a basic pistol if the
                        // character neither owns nor wears one.
                        if (SceneManagerHelper.ActiveSceneName == "Chersonese_Dungeon9")
                        {
                            if (!___m_character.Inventory.OwnsOrHasEquipped(VanillaIDs.basicPistolID))
                            {
                                ___m_character.Inventory.ReceiveItemReward(VanillaIDs.basicPistolID, 1, true);
                            }
                        }

                        // A reload check follows 0.5 s after quick draw is learned, so a pistol
                        // that is already equipped and empty gets loaded.
                        MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.ReloadChecker(___m_character, 0.5f));
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CharacterStats), "ReceiveDamage")]
        public class Character_ReceiveDamage
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterStats __instance, ref float _damage, ref Character ___m_character)
            {
                if (___m_character.IsLocalPlayer == true)
                {
                    // Every damage amount reaching a local player's stats is first reduced by the
                    // mana shield. Whatever the shield returns is what the original ReceiveDamage
                    // applies.
                    _damage = MagesDamageManager.Instance.manaShieldAbsorb(_damage, ___m_character);
                }
            }
        }

        [HarmonyPatch(typeof(CharacterStats), "AffectHealth")]
        public class CharacterStats_AffectHealth
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterStats __instance, ref float _quantity)
            {
                Character _character = __instance.m_character;
                // For soulbind learners, any negative health change is zeroed and passed to
                // ReceiveDamage as a positive amount, so it also goes through the mana shield. For
                // example, AffectHealth(-8) becomes ReceiveDamage(8). Healing is left alone.
                if (_character.IsLocalPlayer && _quantity < 0f && _character.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulbindID))
                {
                    float receivedDamage = Mathf.Abs(_quantity);
                    _quantity = 0f;
                    __instance.ReceiveDamage(receivedDamage);
                }
            }
        }

        /// <summary>
        /// Equilibrium makes stamina costs in combat come out of mana. Blocking doubles the mana
        /// price. When mana runs short, stamina takes 1.5 times the cost. The cost paid here is set
        /// to 0, so the original UseStamina that runs after it charges nothing more.
        /// </summary>
        [HarmonyPatch(typeof(CharacterStats), "UseStamina", new Type[]
        {
            typeof(float),
            typeof(float)
        })]
        public class Character_UseStamina
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterStats __instance, ref float _staminaConsumed, float _burnRatioModifier, ref Character ___m_character)
            {
                Character _character = ___m_character;
                if (_character.IsLocalPlayer == false)
                {
                    return;
                }

                float multiplier = 1f;
                // Characters without equilibrium keep the normal stamina cost.
                if (_character.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.equilibriumID))
                {
                    if (_character.InCombat)
                    {
                        if (_character.Blocking)
                        {
                            multiplier = 2f;
                        }
                        else
                        {
                            multiplier = 1f;
                        }

                        // Example: a cost of 10 while blocking needs 20 mana. With 25 mana it
                        // leaves 5 mana, and with 15 mana it takes 15 stamina instead and leaves
                        // mana alone.
                        if (_character.Stats.CurrentMana >= _staminaConsumed * multiplier)
                        {
                            _character.Stats.SetMana(_character.Stats.CurrentMana - _staminaConsumed * multiplier);
                            _staminaConsumed = 0f;
                            return;
                        }
                        else
                        {
                            _character.Stats.AffectStamina(-Mathf.Abs(_staminaConsumed * 1.5f));
                            _staminaConsumed = 0f;
                            return;
                        }
                    }
                    else
                    {
                        // Out of combat, the cost is taken from stamina at the same rate, but
                        // directly through AffectStamina. The consumed value is still set to 0.
                        _character.Stats.AffectStamina(-Mathf.Abs(_staminaConsumed * 1f));
                        _staminaConsumed = 0f;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CharacterStats), "UpdateVitalStats")]
        public class Character_UpdateVitalStats
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterStats __instance, ref Character ___m_character)
            {
                if (___m_character.IsLocalPlayer == false)
                {
                    return;
                }

                // Only sprinting equilibrium learners are affected, and the original stat update
                // still runs after this prefix.
                if (___m_character.Sprinting && ___m_character.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.equilibriumID))
                {
                    if (___m_character.InCombat)
                    {
                        // In combat, with at least 1.5 mana, the sprint cost is taken from mana at
                        // SprintStaminaCost per second, scaled by the frame's deltaTime. With less
                        // mana it is taken from stamina at the same rate.
                        if (___m_character.Stats.CurrentMana >= 1.5f)
                        {
                            float sprintStaminaCost = ___m_character.Stats.SprintStaminaCost;
                            ___m_character.Stats.SetMana(___m_character.Stats.CurrentMana - sprintStaminaCost * Time.deltaTime);
                            return;
                        }
                        else
                        {
                            ___m_character.Stats.AffectStamina(-(___m_character.Stats.SprintStaminaCost * 1f * Time.deltaTime));
                            return;
                        }
                    }
                    else
                    {
                        // Out of combat, the sprint cost is taken from stamina, scaled by
                        // deltaTime.
                        ___m_character.Stats.AffectStamina(-(___m_character.Stats.SprintStaminaCost * 1f * Time.deltaTime));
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
                // A local player hit without a dealer character has the damage passed through the
                // mana shield.
                if (!_dealerChar && __instance.IsLocalPlayer)
                {
                    _damage = MagesDamageManager.Instance.manaShieldAbsorb(_damage, __instance);
                }
                else if (!_dealerChar)
                {
                    return;
                }
                else if (__instance.IsLocalPlayer)
                {
                    // A local player hit by a character takes less damage while the soul shape
                    // aura is active, and the cut is doubled with soul tap.
                    if (__instance.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulShapeID) && __instance.StatusEffectMngr.HasStatusEffect(SoulMageIDs.soulshapeAuraID))
                    {
                        var shapeMult = SoulBalance.shapeDmgMult;
                        if (__instance.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID))
                        {
                            shapeMult *= 2;
                        }

                        // Mana values are scaled by 1/500. For example, 250 max mana gives 0.5. Above
                        // 1 mana, the hit is cut by the multiplier times the missing mana share. At
                        // 1 mana or less, only max mana reduces the hit.
                        float _maxManaShare = __instance.Stats.MaxMana / 500;
                        float _currentManaShare = __instance.Stats.CurrentMana / 500;
                        if (__instance.Stats.CurrentMana > 1f)
                        {
                            // Example: 100 damage, 500 max mana and 250 current mana, with a
                            // multiplier of 0.4, gives 100 - 100 × (0.4 - 0.2) = 80.
                            _damage = _damage - _damage * ((_maxManaShare * shapeMult) - (_currentManaShare * shapeMult));
                        }
                        else
                        {
                            _damage = _damage - _damage * _maxManaShare;
                        }
                    }
                }
                else if (__instance.IsAI && _dealerChar.IsLocalPlayer)
                {
                    // The slot is needed for bulletType and shatterRegenCO in the outgoing-hit
                    // steps below.
                    int _charSlot;
                    if (_dealerChar == MagesDamageManager.Instance.players[0])
                    {
                        _charSlot = 0;
                    }
                    else
                    {
                        _charSlot = 1;
                    }

                    // Soul shape adds damage in proportion to current mana. For example, 50
                    // damage, 40 mana and a multiplier of 0.5 add 50 / 100 × 20 = 10, for 60 in
                    // total.
                    if (_dealerChar.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulShapeID) && _dealerChar.StatusEffectMngr.HasStatusEffect(SoulMageIDs.soulshapeAuraID) && _dealerChar.Stats.CurrentMana > 1f)
                    {
                        var shapeMult = SoulBalance.shapeDmgMult;
                        if (_dealerChar.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID))
                        {
                            shapeMult *= 2;
                        }

                        float _damageFin = _damage / 100f * (_dealerChar.Stats.CurrentMana * shapeMult);
                        _damage = _damage + _damageFin;
                    }

                    // A spellbound target hit for at least 5 damage during the gunReloader window
                    // turns the slot's pending bullet into a bound status.
                    if (__instance.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.spellboundAuraID) && _dealerChar.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunReloaderID) && _damage >= 5f && MagesDamageManager.Instance.bulletType[_charSlot] > 0)
                    {
                        // 1 is the electric mark set in ReceiveHit, and 2 is the plain bullet set
                        // by BulletSelector. Any other value is compared with the vanilla imbue
                        // IDs.
                        if (MagesDamageManager.Instance.bulletType[_charSlot] == 1)
                        {
                            __instance.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.boundElectricID);
                        }
                        else if (MagesDamageManager.Instance.bulletType[_charSlot] == 2)
                        {
                            __instance.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.boundNormalID);
                        }
                        else if (MagesDamageManager.Instance.bulletType[_charSlot] == VanillaIDs.frostBulletID)
                        {
                            __instance.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.boundFrostID);
                        }
                        else if (MagesDamageManager.Instance.bulletType[_charSlot] == VanillaIDs.bloodBulletID)
                        {
                            __instance.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.boundBloodID);
                        }
                        else if (MagesDamageManager.Instance.bulletType[_charSlot] == VanillaIDs.shatterBulletID)
                        {
                            __instance.StatusEffectMngr.AddStatusEffect(SpellslingerIDs.boundShatterID);
                        }

                        // The pending bullet and the aura are spent even when the value matched
                        // none of the cases.
                        MagesDamageManager.Instance.bulletType[_charSlot] = 0;
                        __instance.StatusEffectMngr.RemoveStatusWithIdentifierName(SpellslingerIDs.spellboundAuraID);
                    }

                    if (__instance.StatusEffectMngr.HasStatusEffect(SoulMageIDs.drainingEnemyAuraID) && _dealerChar.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.drainSoulID))
                    {
                        float manaGen;
                        // Draining restores mana equal to the damage, capped at drainManaCap.
                        if (_damage <= SoulBalance.drainManaCap)
                        {
                            manaGen = _damage;
                        }
                        else
                        {
                            manaGen = SoulBalance.drainManaCap;
                        }

                        _dealerChar.Stats.RestaureMana(new Tag[3], manaGen);
                    }

                    if (__instance.StatusEffectMngr.HasStatusEffect(SoulMageIDs.shatterRecoverID))
                    {
                        // A target carrying shatterRecover triggers the refund once: the status is
                        // removed from the target, the dealer's shatterRegen is re-added, and the
                        // slot's mana-back coroutine is restarted. The return skips the
                        // killing-blow check below.
                        __instance.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.shatterRecoverID);
                        _dealerChar.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.shatterRegenID);
                        _dealerChar.StatusEffectMngr.AddStatusEffect(SoulMageIDs.shatterRegenID);
                        if (MagesDamageManager.Instance.shatterRegenCO[_charSlot] != null)
                        {
                            MagesDamageManager.Instance.StopCoroutine(MagesDamageManager.Instance.shatterRegenCO[_charSlot]);
                        }

                        MagesDamageManager.Instance.shatterRegenCO[_charSlot] = MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.shatterManaBack(_dealerChar));
                        return;
                    }

                    // A dealer carrying shatterRecover also triggers the refund when this hit's
                    // damage is at least the target's current health, measured before the damage
                    // is applied.
                    if (_dealerChar.StatusEffectMngr.HasStatusEffect(SoulMageIDs.shatterRecoverID) && __instance.Stats.CurrentHealth <= _damage)
                    {
                        _dealerChar.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.shatterRecoverID);
                        _dealerChar.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.shatterRegenID);
                        _dealerChar.StatusEffectMngr.AddStatusEffect(SoulMageIDs.shatterRegenID);
                        if (MagesDamageManager.Instance.shatterRegenCO[_charSlot] != null)
                        {
                            MagesDamageManager.Instance.StopCoroutine(MagesDamageManager.Instance.shatterRegenCO[_charSlot]);
                        }

                        MagesDamageManager.Instance.shatterRegenCO[_charSlot] = MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.shatterManaBack(_dealerChar));
                        return;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Skill), "HasEnoughMana")]
        private class Skill_HasEnoughMana
        {
            private static bool Prefix(ref bool __result, Skill __instance, bool _tryingToActivate)
            {
                // Out of combat, with collector learned, reveal soul always counts as affordable
                // and the original mana check is skipped. Item.Use then refunds the cost.
                if (__instance.ItemID == VanillaIDs.revealSoulID && !__instance.OwnerCharacter.InCombat && __instance.OwnerCharacter.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.collectorID))
                {
                    __result = true;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(Item), "Use", new Type[]
        {
            typeof(Character)
        })]
        public class Item_Usage
        {
            [HarmonyPrefix]
            public static bool Prefix(Item __instance, Character _character)
            {
                // Items used by characters that are not local players go to the original method
                // untouched.
                if (_character.IsLocalPlayer == false)
                {
                    return true;
                }

                // This is null for items that are not skills. It is only read in the branches for
                // specific skill IDs.
                var skill = __instance as Skill;
                int _charSlot;
                if (_character == MagesDamageManager.Instance.players[0])
                {
                    _charSlot = 0;
                }
                else
                {
                    _charSlot = 1;
                }

                // Using any of these three soul skills triggers a fresh unstable check 0.5 s
                // later.
                if (__instance.ItemID == SoulMageIDs.drainSoulID || __instance.ItemID == SoulMageIDs.soulShapeID || __instance.ItemID == SoulMageIDs.soulstormID)
                {
                    MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.UnstableChecker(_character, __instance.ItemID, _charSlot, 0.5f));
                }

                if (__instance.ItemID == SoulMageIDs.soulShatterID && _character.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.collectorID))
                {
                    // With soul tap, a shatter costing 20 after reductions refunds 10 after 1 s
                    // when mana is at least 20. With 14 mana it refunds 14 - 10 = 4. Under 10 mana
                    // it refunds nothing.
                    if (_character.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID))
                    {
                        float finalCostReduced = _character.Stats.GetFinalManaConsumption(null, skill.ManaCost);
                        if (_character.Stats.CurrentMana >= finalCostReduced / 2)
                        {
                            var amount = _character.Stats.CurrentMana >= finalCostReduced ? finalCostReduced / 2f : _character.Stats.CurrentMana - finalCostReduced / 2f;
                            MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.refundMana(_character, amount, 1f));
                        }
                    }

                    // SoulCapture runs 1.5 s later, after the shatter has had time to apply the
                    // captor status.
                    MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.SoulCapture(_character, _charSlot));
                }
                else if (__instance.ItemID == SoulMageIDs.soulgemID)
                {
                    // Using a soul gem marks the character as soulstoned and rechecks gem
                    // instability.
                    _character.StatusEffectMngr.AddStatusEffect(SoulMageIDs.soulstonedID);
                    MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.UnstableChecker(_character, __instance.ItemID, _charSlot, 0.5f));
                }
                else if (__instance.ItemID == VanillaIDs.revealSoulID)
                {
                    if (!_character.InCombat && _character.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.collectorID))
                    {
                        // The refund is the full listed cost after 1.5 s. This condition is the
                        // same as the inner comparison, so the ManaCost side is always the one
                        // chosen.
                        if (_character.Stats.CurrentMana >= skill.ManaCost)
                        {
                            float amount = _character.Stats.CurrentMana >= skill.ManaCost ? skill.ManaCost : __instance.m_ownerCharacter.Stats.CurrentMana - skill.ManaCost;
                            MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.refundMana(_character, amount, 1.5f));
                        }
                    }

                    if (__instance.OwnerCharacter.InCombat == false && __instance.OwnerCharacter.Inventory.SkillKnowledge.IsItemLearned(SoulMageIDs.soulTapID))
                    {
                        // With soul tap, reveal soul out of combat also grants
                        // revealSoulManaRestore after 1.8 s, on top of any refund.
                        MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.revealMana(__instance.OwnerCharacter, SoulBalance.revealSoulManaRestore, 1.8f));
                    }

                    // A soulstoned character who reveals a soul trades that status for
                    // soulmending.
                    if (_character.StatusEffectMngr.HasStatusEffect(SoulMageIDs.soulstonedID))
                    {
                        _character.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.soulstonedID);
                        _character.StatusEffectMngr.AddStatusEffect(SoulMageIDs.soulmendingID);
                    }
                }
                else if (_character.StatusEffectMngr.HasStatusEffect(SoulMageIDs.soulstonedID))
                {
                    if (__instance.ItemID == VanillaIDs.conjureID || __instance.ItemID == VanillaIDs.ruptureID || __instance.ItemID == VanillaIDs.sparkID)
                    {
                        _character.StatusEffectMngr.RemoveStatusWithIdentifierName(SoulMageIDs.soulstonedID);
                        _character.StatusEffectMngr.AddStatusEffect(SoulMageIDs.soulforcerID);
                    }
                }

                if (_character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.quickDrawID) && __instance.ItemID == VanillaIDs.baseShotID)
                {
                    if (_character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.boltDrawID))
                    {
                        int _charSlot3 = MagesDamageManager.Instance.locals.GetSlot(_character);
                        // The bolt-draw teleport window is opened here for every quick-draw shot
                        // attempt, including ones blocked below.
                        MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.ShotSpeed(_character, _charSlot3));
                    }

                    if (_character.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunReloaderID))
                    {
                        // While gunReloader is active, the shot is refused and the original Use is
                        // skipped.
                        return false;
                    }

                    float cost = SpellslingerBalance.quickDrawCost;
                    if (_character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.leylineBulletsID))
                    {
                        cost = SpellslingerBalance.leylineBulletsCost;
                    }

                    // Affordability is checked against the final consumption, but UseMana below is
                    // passed the base cost.
                    float manaCost = _character.Stats.GetFinalManaConsumption(new Tag[3], cost);
                    bool borrow = _character.StatusEffectMngr.HasStatusEffect(FensaRa.Apothecary.ApothecaryIDs.borrowEffectID) && _character.Stats.CurrentStamina >= manaCost * FensaRa.Apothecary.ApothecaryBalance.borrowCostMult;
                    // Clearcast with a bullet in the inventory fires without charging mana.
                    if (_character.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.clearcastBuffID) && _character.Inventory.OwnsItem(VanillaIDs.baseBulletID))
                    {
                        // ShootGunEffects may remove a bullet. QuickReloader then generates one
                        // and starts the gunReloader window, and BulletSelector in between records
                        // which bullet was fired.
                        MagesDamageManager.Instance.ShootGunEffects(_character);
                        MagesDamageManager.Instance.BulletSelector(_character, _charSlot);
                        MagesDamageManager.Instance.QuickReloader(_character, true);
                    }
                    else if (borrow || _character.Stats.CurrentMana >= manaCost)
                    {
                        if (_character.Inventory.OwnsItem(VanillaIDs.baseBulletID))
                        {
                            MagesDamageManager.Instance.ShootGunEffects(_character);
                            _character.Stats.UseMana(new Tag[3], cost);
                            MagesDamageManager.Instance.BulletSelector(_character, _charSlot);
                            MagesDamageManager.Instance.QuickReloader(_character, true);
                        }
                        else
                        {
                            // With no bullet, or with neither mana nor borrow available, the shot
                            // is refused and a reload check runs on the next frame.
                            MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.ReloadChecker(_character, 0f));
                            return false;
                        }
                    }
                    else
                    {
                        MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.ReloadChecker(_character, 0f));
                        return false;
                    }
                }

                // Returning true lets the original Use perform the shot or skill.
                return true;
            }
        }

        [HarmonyPatch(typeof(CharacterInventory), "EquipItem", new Type[]
        {
            typeof(Equipment),
            typeof(bool)
        })]
        public class CharacterInventory_EquipItem
        {
            [HarmonyPostfix]
            public static void Postfix(CharacterInventory __instance, Equipment _itemToEquip, bool _playAnim, ref Character ___m_character)
            {
                if (___m_character == null || ___m_character.IsLocalPlayer == false)
                {
                    return;
                }

                // Equipping a left-hand item while quick draw is known triggers a reload check 0.5
                // s later.
                if (__instance.SkillKnowledge.IsItemLearned(SpellslingerIDs.quickDrawID) && _itemToEquip.EquipSlot == EquipmentSlot.EquipmentSlotIDs.LeftHand)
                {
                    MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.ReloadChecker(___m_character, 0.5f));
                }
            }
        }

        [HarmonyPatch(typeof(CharacterInventory), "GetMostRelevantContainer", typeof(Item))]
        public class CharacterInventory_GetMostRelevantContainer
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterInventory __instance, Item _item, ref Character ___m_character)
            {
                // Runs when the game looks for a container for a soul gem, and the unstable check
                // is restarted for the owning local player.
                if (_item.ItemID != SoulMageIDs.soulgemID)
                {
                    return;
                }

                if (___m_character == null || ___m_character.IsLocalPlayer == false)
                {
                    return;
                }

                int _charSlot;
                if (___m_character == MagesDamageManager.Instance.players[0])
                {
                    _charSlot = 0;
                }
                else
                {
                    _charSlot = 1;
                }

                // The pending check is stopped before a new one starts, so only the most recent
                // gem change is evaluated.
                if (MagesDamageManager.Instance.unstableCheckCO[_charSlot] != null)
                {
                    MagesDamageManager.Instance.StopCoroutine(MagesDamageManager.Instance.unstableCheckCO[_charSlot]);
                }

                MagesDamageManager.Instance.unstableCheckCO[_charSlot] = MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.UnstableChecker(___m_character, _item.ItemID, _charSlot, 0.5f));
            }
        }

        [HarmonyPatch(typeof(CharacterInventory), "DropItem", new Type[]
        {
            typeof(Item),
            typeof(Transform),
            typeof(bool)
        })]
        public class CharacterInventory_DropItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterInventory __instance, Item _item, Transform _newParent, bool _playAnim, ref Character ___m_character)
            {
                // Dropping a soul gem, or any item that moves its stack as one, also restarts the
                // unstable check, since either can change the gem count.
                if (_item.ItemID == SoulMageIDs.soulgemID || _item.MoveStackAsOne)
                {
                    if (___m_character == null || ___m_character.IsLocalPlayer == false)
                    {
                        return;
                    }

                    int _charSlot;
                    if (___m_character == MagesDamageManager.Instance.players[0])
                    {
                        _charSlot = 0;
                    }
                    else
                    {
                        _charSlot = 1;
                    }

                    if (MagesDamageManager.Instance.unstableCheckCO[_charSlot] != null)
                    {
                        MagesDamageManager.Instance.StopCoroutine(MagesDamageManager.Instance.unstableCheckCO[_charSlot]);
                    }

                    MagesDamageManager.Instance.unstableCheckCO[_charSlot] = MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.UnstableChecker(___m_character, _item.ItemID, _charSlot, 0.5f));
                }
            }
        }

        [HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffect", typeof(StatusEffect), typeof(Character))]
        public class StatusEffectManager_AddStatusEffect
        {
            [HarmonyPrefix]
            public static bool Prefix(StatusEffectManager __instance, StatusEffect _statusEffect, Character _dealer, ref Character ___m_character)
            {
                if (___m_character == null || _dealer == null)
                {
                    return true;
                }

                // Status effects from a local player onto an AI target are blocked only while the
                // player has both gunReloader and gunNerfer, which is the window after a non-crit
                // shot.
                if (___m_character.IsAI && _dealer.IsLocalPlayer)
                {
                    if (_dealer.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunReloaderID))
                    {
                        if (_dealer.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.gunNerferID))
                        {
                            return false;
                        }

                        return true;
                    }

                    return true;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "HasHit")]
        public class Character_HasHit
        {
            [HarmonyPrefix]
            public static bool Prefix(Character __instance, Weapon _weapon, float _damage, Vector3 _hitDir, Vector3 _hitPoint, float _angle, bool _blocked, Character _target, float _knockback, int _attackID = -999)
            {
                // Stores the current time for the character HasHit runs on. HasHit itself always
                // continues.
                if (MagesDamageManager.Instance.PlayerLastHitTimes.ContainsKey(__instance.UID))
                {
                    MagesDamageManager.Instance.PlayerLastHitTimes[__instance.UID] = Time.time;
                }
                else
                {
                    MagesDamageManager.Instance.PlayerLastHitTimes.Add(__instance.UID, Time.time);
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "DodgeInput", new Type[]
        {
            typeof(Vector3)
        })]
        public class Character_DodgeInput
        {
            [HarmonyPrefix]
            public static bool Prefix(Character __instance, Vector3 _direction)
            {
                Character _character = __instance;
                // Only blink learners get the replaced dodge.
                if (!_character.Inventory.SkillKnowledge.IsItemLearned(SpellslingerIDs.blinkID))
                {
                    return true;
                }

                // AI characters and characters not owned by this Photon client keep the normal
                // dodge.
                if (_character.IsAI || !_character.IsPhotonPlayerLocal)
                {
                    return true;
                }

                float manaCost;
                if (!_character.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.clearcastBuffID))
                {
                    if (_character.StatusEffectMngr.HasStatusEffect(SpellslingerIDs.boltFatigueID))
                    {
                        // Each bolt fatigue level doubles the cost. For example, a base cost of 10
                        // at level 2 gives 40, feather dodge halves that to 20, and acrobatics
                        // then makes it 30. Clearcast sets the cost to 0.
                        manaCost = SpellslingerBalance.boltRushCost * Mathf.Pow(2f, _character.StatusEffectMngr.GetStatusLevel(SpellslingerIDs.boltFatigueID));
                    }
                    else
                    {
                        manaCost = SpellslingerBalance.boltRushCost;
                    }

                    if (_character.Inventory.SkillKnowledge.IsItemLearned(VanillaIDs.featherDodgeID))
                    {
                        manaCost /= 2f;
                    }

                    if (_character.Inventory.SkillKnowledge.IsItemLearned(VanillaIDs.acrobaticsID))
                    {
                        manaCost *= 1.5f;
                    }
                }
                else
                {
                    manaCost = 0f;
                }

                // Puts the animator back to normal speed when mana covers the cost. ShotSpeed can
                // leave it at triple speed during a shot.
                if (_character.Stats.CurrentMana >= manaCost)
                {
                    _character.Animator.speed = 1;
                }
                float alwaysDodgeThreshold = 0;
                float hurtDuration = 0.6f;
                float knockdownHurtDuration = 2f;
                // With the threshold at 0, a dodge is refused only when the last recorded hit
                // happened at this very Time.time. In that case no dodge is sent and DodgeLateFix
                // does not start.
                if (MagesDamageManager.Instance.PlayerLastHitTimes.ContainsKey(_character.UID) && Time.time - MagesDamageManager.Instance.PlayerLastHitTimes[_character.UID] <= alwaysDodgeThreshold)
                {
                    return false;
                }

                Character.HurtType _hurtType = (Character.HurtType)SideLoader.At.GetField(_character, "m_hurtType");
                float hurtWindow = hurtDuration;
                // The hurt window is 0.6 s, or 2 s after a knockdown, counted from the last
                // stability hit read through reflection.
                if (_hurtType == Character.HurtType.Knockdown)
                {
                    hurtWindow = knockdownHurtDuration;
                }

                float timeOfLastStabilityHit = (float)SideLoader.At.GetField(_character, "m_timeOfLastStabilityHit");
                // Once the window has passed, the hurt state is cleared on the character itself. A
                // dodge during the window is not sent.
                if (Time.time - timeOfLastStabilityHit > hurtWindow)
                {
                    _hurtType = Character.HurtType.NONE;
                    SideLoader.At.SetField(_character, "m_hurtType", _hurtType);
                }
                if (!_character.Dodging && _hurtType == Character.HurtType.NONE)
                {
                    // SendDodge makes its own affordability check, so an unaffordable dodge is
                    // silently dropped.
                    MagesDamageManager.Instance.SendDodge(_character, manaCost, _direction);
                }

                // DodgeLateFix starts on every path that reaches this point, whether or not a
                // dodge was sent. Returning false keeps the original DodgeInput from ever running
                // for these characters.
                MagesDamageManager.Instance.StartCoroutine(MagesDamageManager.Instance.DodgeLateFix(_character));
                return false;
            }
        }
    }
}
