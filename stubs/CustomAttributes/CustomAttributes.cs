// Stand-in for the CustomAttributes plugin, which gives characters crit and avoidance from values other
// plugins store by status identifier or passive skill ID. It puts its component on every character and,
// on the game's hit, rolls the victim's avoidance (an avoided hit is cancelled) and the dealer's crit
// (a crit hits 1.5 times as hard), raising its avoid and crit events.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CustomAttributes
{
    [BepInPlugin(GUID, "CustomAttributes", "1.0.0")]
    public class CustomAttributesBase : BaseUnityPlugin
    {
        public const string GUID = "com.customattributes";

        public static CustomAttributesBase Instance;

        public delegate void CharacterAvoidEvent(Character _victim, Character _dealerChar, float _damage);
        public delegate void CharacterCritEvent(Character _dealerChar, Character _victim, float _damage);

        public event CharacterAvoidEvent OnCharacterAvoidEvent;
        public event CharacterCritEvent OnCharacterCritEvent;

        internal void Awake()
        {
            Instance = this;
            new Harmony(GUID).PatchAll(typeof(CustomAttributesBase).Assembly);
        }

        internal void RaiseAvoid(Character victim, Character dealer, float damage)
        {
            OnCharacterAvoidEvent?.Invoke(victim, dealer, damage);
        }

        internal void RaiseCrit(Character dealer, Character victim, float damage)
        {
            OnCharacterCritEvent?.Invoke(dealer, victim, damage);
        }
    }

    /// <summary>
    /// The stored values, in percent: by status identifier while the character has the status, or by
    /// passive skill ID while it is learned.
    /// </summary>
    public static class CustomAttributeHelper
    {
        public static readonly Dictionary<string, float> StatusAvoidance = new Dictionary<string, float>();
        public static readonly Dictionary<string, float> StatusCritRate = new Dictionary<string, float>();
        public static readonly Dictionary<string, float> StatusCritCanceler = new Dictionary<string, float>();
        public static readonly Dictionary<int, float> PassiveCritRate = new Dictionary<int, float>();
        public static readonly Dictionary<int, float> PassiveSelfCrit = new Dictionary<int, float>();
        public static readonly Dictionary<int, float> PassiveCritScaling = new Dictionary<int, float>();

        public static void StatusAvoidanceStore(string _statusIdentifier, float _value) { StatusAvoidance[_statusIdentifier] = _value; }
        public static void StatusCritRateStore(string _statusIdentifier, float _value) { StatusCritRate[_statusIdentifier] = _value; }
        /// <summary>
        /// While the status is on, the crit rate is held at the value.
        /// </summary>
        public static void StatusCritCancelerStore(string _statusIdentifier, float _value) { StatusCritCanceler[_statusIdentifier] = _value; }
        /// <summary>
        /// Crit rate of the passive's owner on player characters.
        /// </summary>
        public static void PassiveCritRateStore(int _passiveID, float _value) { PassiveCritRate[_passiveID] = _value; }
        /// <summary>
        /// Crit rate of the passive's owner when an AI holds it.
        /// </summary>
        public static void PassiveSelfCritStore(int _passiveID, float _value) { PassiveSelfCrit[_passiveID] = _value; }
        /// <summary>
        /// The passive raises the whole crit rate by the value in percent.
        /// </summary>
        public static void PassiveCritScalingStore(int _passiveID, float _value) { PassiveCritScaling[_passiveID] = _value; }
    }

    public class CustomAttributeComponent : MonoBehaviour
    {
        private Character m_character;

        private void Awake()
        {
            m_character = GetComponent<Character>();
        }

        private bool Learned(int passiveID)
        {
            return m_character.Inventory.SkillKnowledge.IsItemLearned(passiveID);
        }

        private float FromStatuses(Dictionary<string, float> store)
        {
            return store.Where(kv => m_character.StatusEffectMngr.HasStatusEffect(kv.Key)).Sum(kv => kv.Value);
        }

        /// <summary>
        /// The character's crit rate in percent, from the base rate and the stored values.
        /// </summary>
        public float CalculateFinalCritRate(float _baseCritRate)
        {
            var canceler = CustomAttributeHelper.StatusCritCanceler.Where(kv => m_character.StatusEffectMngr.HasStatusEffect(kv.Key)).ToList();
            if (canceler.Count > 0)
            {
                return canceler.Min(kv => kv.Value);
            }
            var passives = m_character.IsAI ? CustomAttributeHelper.PassiveSelfCrit : CustomAttributeHelper.PassiveCritRate;
            float rate = _baseCritRate + passives.Where(kv => Learned(kv.Key)).Sum(kv => kv.Value) + FromStatuses(CustomAttributeHelper.StatusCritRate);
            float scaling = CustomAttributeHelper.PassiveCritScaling.Where(kv => Learned(kv.Key)).Sum(kv => kv.Value);
            return rate * (1f + scaling / 100f);
        }

        public bool ShouldCrit()
        {
            float rate = CalculateFinalCritRate(0f);
            return rate > 0f && Random.Range(0f, 100f) < rate;
        }

        public float CalculateAvoidance()
        {
            return FromStatuses(CustomAttributeHelper.StatusAvoidance);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class Character_Awake
    {
        private static void Postfix(Character __instance)
        {
            __instance.gameObject.AddComponent<CustomAttributeComponent>();
        }
    }

    [HarmonyPatch(typeof(Character), "ReceiveHit")]
    internal static class Character_ReceiveHit
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, DamageList _damage, Character _dealerChar)
        {
            var victim = __instance.GetComponent<CustomAttributeComponent>();
            float avoidance = victim ? victim.CalculateAvoidance() : 0f;
            if (avoidance > 0f && Random.Range(0f, 100f) < avoidance)
            {
                CustomAttributesBase.Instance.RaiseAvoid(__instance, _dealerChar, _damage.TotalDamage);
                return false;
            }
            var dealer = _dealerChar ? _dealerChar.GetComponent<CustomAttributeComponent>() : null;
            if (dealer && dealer.ShouldCrit())
            {
                foreach (DamageType damage in _damage.List)
                {
                    damage.Damage *= 1.5f;
                }
                CustomAttributesBase.Instance.RaiseCrit(_dealerChar, __instance, _damage.TotalDamage);
            }
            return true;
        }
    }
}
