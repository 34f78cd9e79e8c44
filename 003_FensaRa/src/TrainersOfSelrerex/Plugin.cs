/*
 * Entry point of the BepInEx plugin. Awake attaches each feature manager as a component on the
 * plugin's own GameObject, hooks SideLoader's pack-loaded event, applies all Harmony patches in
 * the assembly under the plugin GUID, and registers custom attribute values. Work that needs
 * loaded packs, such as dialogue and trainer spawning setup, waits for SL_OnPacksLoaded, and the
 * avoid-event handler is subscribed in Start. Managers that follow gameplay, like LocalsManager
 * and PastManager, register their own handlers in their Awake, which runs as each one is added to
 * the active object.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CustomAttributes;
using SideLoader;
using FensaRa;
using DraveZa;
using PastSelf;
using Lorewalker;
using WhispererClass;
using AscendedClass;
using MadDelayedDamage;

namespace TrainersOfSelrerex
{
 
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        
        /// <summary>
        /// GUID serves as both the BepInEx plugin ID and the Harmony instance ID, so the patches
        /// applied here can be identified by it.
        /// </summary>
        private const string GUID = "com.jalrivan.trainersofaurai";
        private const string NAME = "Trainers of Selrerex";
        private const string VERSION = "6.0.0";

        public static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource _Log;

        public const string SL_VISUAL_TRANSFORM = "SLVISUALCONTAINER";


        // config toggles
        public static BepInEx.Configuration.ConfigEntry<bool> AddTestItems;
        public static BepInEx.Configuration.ConfigEntry<bool> ShowDebugLog;
        

        internal void Awake()
        {
            Instance = this;
            Debug.Log("Trainers of Selrerex awake");
            GameObject self = this.gameObject;

            _Log = Logger;

            // ------------------ manager objects ------------------
            self.AddComponent<LocalsManager>();

            self.AddComponent<DrinkManager>();
            self.AddComponent<FlowManager>();
            self.AddComponent<PastManager>();
            self.AddComponent<CraftManager>();
            self.AddComponent<HeavyManager>();
            self.AddComponent<DodgePlayerManager>();

            self.AddComponent<MadDamageManager>();
            self.AddComponent<MadExtrasManager>();
            self.AddComponent<MadQuestManager>();

            self.AddComponent<MagesDamageManager>();
            self.AddComponent<MagesExtrasManager>();

            SL.OnPacksLoaded += this.SL_OnPacksLoaded;
            // PatchAll finds every HarmonyPatch-attributed class in this assembly, including
            // nested ones like PastManager's TryUnlockSkill prefix.
            new Harmony(GUID).PatchAll();
            setCustomAttributes();

        }
        

        private void SL_OnPacksLoaded() // We do our loads when SL (Side Loader) says everything is ready; this is our "Start" method!
        {
            DraveZa.DialogueManager.Init();

            DraveZa.TrainerSpawn.Init();

            Shinobi.ShinobiStageManager.ChangeStages();
        }

        internal void Start()
        {
            Debug.Log("Trainers of Selrerex - Loaded");
            CustomAttSub();
        }
        internal void CustomAttSub()
        {
            // Dereferences CustomAttributesBase.Instance directly, so that singleton must already
            // exist when Start runs.
            CustomAttributesBase.Instance.OnCharacterAvoidEvent += Lorewalker.TimeWalkerManager.avoidRewind;
        }
        internal void setCustomAttributes()
        {
            // Each call pairs a skill or status ID with a balance value for the custom attribute
            // system; the gun reloader status is paired with 0f.
            CustomAttributeHelper.StatusAvoidanceStore(TimeWalkerIDs.timeline3Survival, LoreWalkerBalance.survTAvoidChance);
            // luc upgrade
            CustomAttributeHelper.PassiveCritRateStore(SpellslingerIDs.luckyStrikeID, SpellslingerBalance.luckyStrikeCritChance);
            CustomAttributeHelper.StatusCritRateStore(SpellslingerIDs.streakBuffID, SpellslingerBalance.streakBonusChance);
            CustomAttributeHelper.StatusCritCancelerStore(SpellslingerIDs.gunReloaderID, 0f);
            CustomAttributeHelper.PassiveSelfCritStore(SpellslingerIDs.luckyStrikeID, SpellslingerBalance.luckyStrikeCritChanceAI);
            CustomAttributeHelper.PassiveCritScalingStore(SpellslingerIDs.critAdjustID, SpellslingerBalance.critAdjustmentBonus);
        }
    }
}
