/*
 * Runs a custom SideLoader quest whose progress is stored as the stack count of one quest event.
 * On pack load, a quest item is built from a template carrying nine log signatures.
 * UpdateQuestProgress is called on gameplay resume, on quest load and from Harmony patches on an
 * item pickup, a trainer dialogue and skill learning; it advances the stack and writes log
 * entries. The patches pass their reason through the instance field questTrigger, which
 * UpdateQuestProgress resets. The stack normally steps 1 (start), 2 (dungeon), 3 (trainer), 8
 * (upgrade skill), 9 (all upgrades, completed). Non-master clients in a room never advance it.
 */
using DraveZa;
using HarmonyLib;
using SideLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WhispererClass
{
    internal static class MadIDs
    {
		public static int Pathway = -2001;
		public static int BreakDelay = -2002;
		public static int BreakSpeed = -2003;
		public static int SupressPain = -2004;
		public static int Purify = -2007;
		public static int applyMadness = -2010;
		public static int upgraderQ = -2020;

		public static string Insanity = "Insanity";
	}

    public class MadQuestManager : MonoBehaviour
    {
        /// <summary>
        /// This is the singleton that the static Harmony patches use to reach questTrigger and
        /// UpdateQuestProgress.
        /// </summary>
        public static MadQuestManager Instance;

        public SL_Quest QuestTemplate { get; private set; }

        /// <summary>
        /// Holds the reason for the next UpdateQuestProgress call: 0 none, 1 trainer dialogue, 2
        /// upgrade skill learned, 3 all upgrades learned. It is reset to 0 only by the branch that
        /// consumes it.
        /// </summary>
        private int questTrigger = 0;

        private const int QuestID = -2061;
        private const string QuestName = "Mad Calling";

		public const string QUEST_EVENT_FAMILY_NAME = "A_Iggy_MadWhisperer";
		private const string LogSignature_A = "whisperer.objective.a";
		private const string LogSignature_B = "whisperer.objective.b";
		private const string LogSignature_C = "whisperer.objective.c";
		private const string LogSignature_D1 = "whisperer.objective.d1";
		private const string LogSignature_D2 = "whisperer.objective.d2";
		private const string LogSignature_D3 = "whisperer.objective.d3";
		private const string LogSignature_D4 = "whisperer.objective.d4";
		private const string LogSignature_D5 = "whisperer.objective.d5";
		private const string LogSignature_E = "whisperer.objective.e";

		//Skull Quest detection ids
		private static int baseDelayID = -2001;
		private static int breakDelayID = -2002;
		private static int breakSpeedID = -2003;
		private static int ignorePainID = -2004;
		private static int ignorePlusID = -2005;
		private static int etherealSkinID = -2006;
		private static int halfDamageID = -2007;
		private static int purShieldID = -2008;
		private static int purCleanseID = -2009;
		private static int applyMadnessID = -2010;
		private static int drainMadnessID = -2011;
		private static int expellMadnessID = -2012;
		private static int extremismhp = -2013;
		private static int masochism = -2014;
		private static int desperation = -2018;
		private static int shareMadness = -2017;

		private static int secretEffect1ID = -2015;
		private static int secretEffect2ID = -2016;

		private static int upgraderID = -2020;

		/// <summary>
		/// Dialogue started with the character centre within 2 units of this point in
		/// Chersonese_Dungeon3 counts as talking to the quest trainer.
		/// </summary>
		private Vector3 madtrainer1Spawn = new Vector3(-6.7f, 0.03f, -74.6f);

		// ============ QUEST EVENTS ==========
		private static QuestEventSignature QE_WhispererStart;
		
		public static string QE_Scenario_UID { get { return "iggythemad.scenarios.whisperer"; } }


		// ======= LOG SIGNATURES =============

		public Dictionary<string, string> QuestLogSignatures
		{
			// Builds a new dictionary on every read. Its entries feed both the template's log
			// signatures and the entries ReloadLogs replays.
			get 
			{
				return new Dictionary<string, string>()
				{
					{ LogSignature_A, "Decypher the whispering skull riddle: “Bring the skull home, so we may supply. Ghosts will Pass, yet whispers will rise.”" },
					{ LogSignature_B, "At Ghosts Pass: The skull senses it's masters nearby." },
					{ LogSignature_C, "Surrender to madness: Learn all the skills from Iggy The Mad." },
					{ LogSignature_D1, "Riddle: “The masters already Rose from their prisons of Sand. The whispers usher their coming.”" },
					{ LogSignature_D2, "Riddle: “Stand face to Face againts the Ancients. Embrace the cold. Surrender to its grasp.”" },
					{ LogSignature_D3, "Riddle: “The Jade masters will not stand your Quarrels long, mortals. They are coming.”" },
					{ LogSignature_D4, "Riddle: “The masters once brought the world to Ruins. Their legacy is ever Giant.”" },
					{ LogSignature_D5, "Riddle: “Vigil of the scourge, whose purity taken by the Lair of depravity. Thy whispers shall set free.”" },
					{ LogSignature_E, "Your duties are over, mortal... for now..." },
				};
			}
		}

		internal void Awake()
		{
			Instance = this;
			SL.OnPacksLoaded += this.OnPacksLoaded;

			// This event is the quest's progress counter; its stack count is read by every
			// progress check below.
			QE_WhispererStart = CustomQuests.CreateQuestEvent("iggythemad.whisperer.start", false, true, true, QUEST_EVENT_FAMILY_NAME, "CustomEvent", "A custom event created with SideLoader");

            SL.OnGameplayResumedAfterLoading += SL_OnGameplayResumedAfterLoading;
        }

        public void OnPacksLoaded()
        {
			PrepareSLQuest();
        }

        private void SL_OnGameplayResumedAfterLoading()
        {
            // Only the master client, or a game outside a room, restores and advances the quest
            // here.
            if (PhotonNetwork.isNonMasterClientInRoom)
            {
                return;
            }

			Character host = CharacterManager.Instance.GetWorldHostCharacter();

            if (host.Inventory.QuestKnowledge.IsItemLearned(QuestID))
            {
                var quest = host.Inventory.QuestKnowledge.GetItemFromItemID(QuestID) as Quest;

				UpdateQuestProgress(quest);
			}
        }

        #region Create Quest
        public void PrepareSLQuest()
        {
			// Clones item 7011620 into the new item QuestID as a main quest with one quest
			// progress extension, which gets the log signatures built below.
			this.QuestTemplate = new SL_Quest
			{
				Target_ItemID = 7011620,
				New_ItemID = QuestID,

				Name = QuestName,

				IsSideQuest = false,

				ItemExtensions = new SL_ItemExtension[]
				{
					new SL_QuestProgress()
				}
			};

			var logSignatures = new List<SL_QuestLogEntrySignature>();
			foreach (var kvp in this.QuestLogSignatures)
			{
				logSignatures.Add(new SL_QuestLogEntrySignature { UID = kvp.Key, Text = kvp.Value, Type = QuestLogEntrySignatureType.NoTimeStamp });
			}
			(QuestTemplate.ItemExtensions[0] as SL_QuestProgress).LogSignatures = logSignatures.ToArray();

			QuestTemplate.ApplyTemplate();

			// After this, each time SideLoader reports the quest loaded, its progress is re-run
			// and logs are replayed.
			QuestTemplate.OnQuestLoaded += UpdateQuestProgress;
		}

        public Quest GetOrGiveQuestToHost()
        {
			Character host = CharacterManager.Instance.GetWorldHostCharacter();

            if (host.Inventory.QuestKnowledge.IsItemLearned(QuestID))
            {
                return host.Inventory.QuestKnowledge.GetItemFromItemID(QuestID) as Quest;
            }

			// A missing quest is generated over the network, parented under and added to the
			// host's quest knowledge, and marked ONGOING. It is then progressed at once, which at
			// stack 0 starts it and writes log A.
			var quest = ItemManager.Instance.GenerateItemNetwork(QuestID) as Quest;

			quest.transform.SetParent(host.Inventory.QuestKnowledge.transform);

			host.Inventory.QuestKnowledge.AddItem(quest);


			quest.GetComponent<QuestProgress>().m_progressState = QuestProgress.ProgressState.ONGOING;

			UpdateQuestProgress(quest);

			return quest;
		}

		private bool checkAllUpgrades(Character player)
		{
			// One skill from each of five pairs must be learned. For example, ignorePlus,
			// masochism, purShield, extremismhp and shareMadness together return true, while
			// lacking both skills of any pair returns false.
			var applier = player.Inventory.SkillKnowledge.IsItemLearned(ignorePlusID) || player.Inventory.SkillKnowledge.IsItemLearned(etherealSkinID);
			var costBenefit = player.Inventory.SkillKnowledge.IsItemLearned(desperation) || player.Inventory.SkillKnowledge.IsItemLearned(masochism);
			var selfCleanse = player.Inventory.SkillKnowledge.IsItemLearned(purCleanseID) || player.Inventory.SkillKnowledge.IsItemLearned(purShieldID);
			var madRegen = player.Inventory.SkillKnowledge.IsItemLearned(drainMadnessID) || player.Inventory.SkillKnowledge.IsItemLearned(extremismhp);
			var spreadTheLove = player.Inventory.SkillKnowledge.IsItemLearned(expellMadnessID) || player.Inventory.SkillKnowledge.IsItemLearned(shareMadness);
			if (applier && costBenefit && selfCleanse && madRegen && spreadTheLove)
			{
				return true;
			}
			return false;
		}
		#endregion

		public void UpdateQuestProgress(Quest quest)
        {
            if (PhotonNetwork.isNonMasterClientInRoom)
            {
                return;
            }

            // currentStack is read once, so every check in this call sees the value from before
            // events are added here.
            int currentStack = QuestEventManager.Instance.GetEventCurrentStack(QE_WhispererStart.EventUID);
			QuestProgress quest_progress = quest.m_questProgress;

			// At stack 0 the start event and log A are added. If the player is already in the
			// dungeon, the next branch also passes on this same call because currentStack is still
			// 0, bringing the stack to 2.
			if (currentStack < 1)
			{
				QuestEventManager.Instance.AddEvent(QE_WhispererStart, 1);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_A), false);
                ShowUIMessage("“Bring the skull home, so we may supply. Ghosts will Pass, yet whispers will rise.”");
            }

			// At most one of the following branches runs per call, and the dungeon branch is
			// tested first; a pending questTrigger stays set while that branch is taken.
			if (SceneManagerHelper.ActiveSceneName == "Chersonese_Dungeon3" && currentStack < 2)
			{
				QuestEventManager.Instance.AddEvent(QE_WhispererStart, 1);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_B), false);
				ShowUIMessage("“The Mad Ones are here. Open your mind to the masters. Surrender to their will.”");
			}
			else
			if (questTrigger == 1 && currentStack < 3)
			{
				questTrigger = 0;
				QuestEventManager.Instance.AddEvent(QE_WhispererStart, 1);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_C), false);
				ShowUIMessage("“Surrender to madness... Let Iggy The Mad teach you everything about the whispers...”");
			} else if (questTrigger == 2 && currentStack < 4)
			{
				questTrigger = 0;
				// Adds five at once, one per riddle log, which takes the stack from 3 to 8.
				QuestEventManager.Instance.AddEvent(QE_WhispererStart, 5);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_D1), false);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_D2), false);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_D3), false);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_D4), false);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_D5), false);
				ShowUIMessage("“Your mind is overwhelmed with whispering riddles...”");
			}
			else
			if (questTrigger == 3 && currentStack < 9)
			{
				questTrigger = 0;
				QuestEventManager.Instance.AddEvent(QE_WhispererStart, 1);
				quest_progress.UpdateLogEntry(quest_progress.GetLogSignature(LogSignature_E), true);

				quest_progress.DisableQuest(QuestProgress.ProgressState.COMPLETED);
				ShowUIMessage("“Your duties are over, mortal... for now...”");
			}

            // Replays log entries based on the stack as it was before this call; entries added
            // above were already written directly.
            this.ReloadLogs(currentStack, quest_progress);
		}

        public void ReloadLogs(int stack, QuestProgress progress)
        {
            // Counts the entries written and stops writing once it reaches stack. For example,
            // stack 3 writes the first three signatures the dictionary yields, and stack 0 writes
            // none.
            int restored = 0;
            foreach (KeyValuePair<string, string> kvp in this.QuestLogSignatures)
            {
                if(restored < stack)
                {
                    if (kvp.Key != null)
                    {
                        Debug.Log("log: " + kvp.Key);
                        progress.UpdateLogEntry(progress.GetLogSignature(kvp.Key), false);
                        restored++;
                    }
                }
            }
        }

        public void ShowUIMessage(string message)
        {
            // Returns without effect when there is no character manager, the message is empty, or
            // there is no local character.
            if (CharacterManager.Instance == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            Character ch = CharacterManager.Instance.GetFirstLocalCharacter();
            if (!ch)
            {
                return;
            }

            ch.CharacterUI.NotificationPanel
                .ShowNotification(message, 4.0f);
        }

        // ==== PATCH ====

		[HarmonyPatch(typeof(CharacterKnowledge), "AddItem")]
		public class CharacterKnowledge_AddItem
		{
			[HarmonyPostfix]
			public static void Postfix(CharacterKnowledge __instance, Item _item, ref Character ___m_character)
			{
				// ___m_character is Harmony's injection of the knowledge component's private owner
				// field.
				Character ch = ___m_character;
                if(ch == null)
                {
                    return;
                }

                var host = CharacterManager.Instance.GetWorldHostCharacter();

                if (ch.IsLocalPlayer)
                {
					// The quest is read from the host, while skills are checked on the local
					// character that gained the item.
					var quest = host.Inventory.QuestKnowledge.GetItemFromItemID(QuestID) as Quest;
                    if (quest == null)
                    {
                        return;
                    }

                    // Stack 9 means the quest is done, so nothing more is triggered after that.
                    if (QuestEventManager.Instance.GetEventCurrentStack(QE_WhispererStart.EventUID) < 9)
                    {
						if (_item.ItemID == upgraderID)
						{
							Instance.questTrigger = 2;
							Instance.UpdateQuestProgress(quest);
						}
						else if (ch.Inventory.SkillKnowledge.IsItemLearned(upgraderID) && Instance.checkAllUpgrades(ch))
						{
							Instance.questTrigger = 3;
							Instance.UpdateQuestProgress(quest);
						}
					}
				}
            }
		}

		[HarmonyPatch(typeof(CharacterInventory), "GetMostRelevantContainer", new Type[] { typeof(Item) })]
		public class CharacterInventory_GetMostRelevantContainer
		{
			[HarmonyPrefix]
			public static void Prefix(CharacterInventory __instance, Item _item, ref Character ___m_character)
			{
				Character ch = ___m_character;
				if (ch == null)
				{
					return;
				}

				// This runs before the container lookup for item -2049 in a local player's
				// inventory. The quest is handed out only while the start event is still absent.
				if (ch.IsLocalPlayer && _item.ItemID == -2049)
				{
					if (QuestEventManager.Instance.GetEventCurrentStack(QE_WhispererStart.EventUID) < 1)
					{
						Instance.GetOrGiveQuestToHost();
					}

				}
			}
		}

		[HarmonyPatch(typeof(InteractionTriggerBase), "TryActivateBasicAction", new Type[] { typeof(Character), typeof(int) })]
		public class InteractionTriggerBase_TryActivateBasicAction
		{
			[HarmonyPrefix]
			public static void Prefix(InteractionTriggerBase __instance, Character _character, int _toggleState)
			{
				// Only the world host's interactions count, and only inside Chersonese_Dungeon3.
				if (!_character.IsWorldHost)
				{
					return;
				}

				if (SceneManagerHelper.ActiveSceneName != "Chersonese_Dungeon3")
				{
					return;
				}

				if (__instance.CurrentTriggerManager is InteractionActivator)
				{
					InteractionActivator activator = __instance.CurrentTriggerManager as InteractionActivator;
					if (activator.BasicInteraction != null && activator.BasicInteraction is InteractionTrainerDialogue)
					{
						if (Vector3.Distance(_character.CenterPosition, Instance.madtrainer1Spawn) < 2)
						{
							if (PhotonNetwork.isNonMasterClientInRoom)
							{
								return;
							}
							var quest = _character.Inventory.QuestKnowledge.GetItemFromItemID(QuestID) as Quest;
							if (quest == null)
							{
								return;
							}
							// Below stack 3 this dialogue can still advance to log C; the trigger
							// is set just before the call that consumes it.
							if (QuestEventManager.Instance.GetEventCurrentStack(QE_WhispererStart.EventUID) < 3)
							{
								Instance.questTrigger = 1;
								Instance.UpdateQuestProgress(quest);
							}
						}
					}
				}
			}
		}
		
		[HarmonyPatch(typeof(QuestLogEntry), "CreateEntryFromNetworkData")]
		private static class ExceptionFix
		{
			[HarmonyFinalizer]
			private static Exception Finalizer()
			{
				// Returning null from a Harmony finalizer discards any exception
				// CreateEntryFromNetworkData threw, so the caller carries on without it.
				return null;
			}
		}
	}

	// ======== EXTENSIONS ============

	internal static class QuestExtensions
    {
        internal static void UpdateLogEntry(
			this QuestProgress progress,
			QuestLogEntrySignature signature,
			bool displayTime)
        {
            // Overload that reads the UID from the signature and passes both to
            // QuestProgress.UpdateLogEntry.
            progress.UpdateLogEntry(signature.UID, displayTime, signature);
        }
    }
}
