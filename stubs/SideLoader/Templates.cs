// Stand-in for SideLoader's templates: characters that spawn as the game's trainers, items made from
// a template, quests with their log signatures, and statuses.
using System;
using System.Linq;
using System.Xml.Serialization;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Tasks.Actions;
using UnityEngine;

namespace SideLoader
{
    public class SL_Character
    {
        public string UID;
        public string Name;

        public event Action<Character, string> OnSpawn;

        /// <summary>
        /// Spawns the character as the game's trainer NPC (stats, starting equipment, dialogue actor,
        /// trainer and the basic trainer dialogue), then raises OnSpawn.
        /// </summary>
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID, string extraRpcData = null)
        {
            Character character = CharacterManager.Instance.SpawnCharacter(Name, false, position);
            character.transform.rotation = Quaternion.Euler(rotation);
            character.UID = characterUID;
            character.gameObject.AddComponent<StartingEquipment>();
            character.gameObject.AddComponent<DialogueActor>().SetName(Name);
            character.gameObject.AddComponent<Trainer>();
            var graph = new DialogueTree();
            graph._actorParameters.Add(new DialogueTree.ActorParameter { name = Name });
            var greeting = graph.AddNode<StatementNodeExt>();
            greeting.statement = new Statement("...");
            var train = graph.AddNode<ActionNode>();
            train.action = new TrainDialogueAction();
            graph.ConnectNodes(greeting, train);
            graph.primeNode = greeting;
            character.gameObject.AddComponent<DialogueTreeController>().graph = graph;
            OnSpawn?.Invoke(character, extraRpcData);
            return character;
        }
    }

    [XmlInclude(typeof(SL_QuestProgress))]
    public class SL_ItemExtension { }

    public class SL_QuestLogEntrySignature
    {
        public string UID;
        public string Text;
        public QuestLogEntrySignatureType Type;
    }

    public class SL_QuestProgress : SL_ItemExtension
    {
        public SL_QuestLogEntrySignature[] LogSignatures = new SL_QuestLogEntrySignature[0];

        internal void Apply(Quest quest)
        {
            QuestProgress progress = quest.gameObject.AddComponent<QuestProgress>();
            progress.m_logSignatures = LogSignatures.Select(s => new QuestLogEntrySignature { UID = s.UID, Text = s.Text, Type = s.Type }).ToArray();
            quest.m_questProgress = progress;
        }
    }

    public class SL_Item
    {
        public int Target_ItemID;
        public int New_ItemID;
        public string Name;
        public string Description;
        public SL_ItemExtension[] ItemExtensions = new SL_ItemExtension[0];

        /// <summary>
        /// The game type the new item is made of; by default the target item's.
        /// </summary>
        protected virtual Type ItemType { get { return ResourcesPrefabManager.Instance.GetItemPrefab(Target_ItemID).GetType(); } }

        /// <summary>
        /// Registers the new item as a game prefab under New_ItemID.
        /// </summary>
        public virtual void ApplyTemplate()
        {
            var add = typeof(ResourcesPrefabManager).GetMethod(nameof(ResourcesPrefabManager.AddItemPrefab)).MakeGenericMethod(ItemType);
            var item = (Item)add.Invoke(ResourcesPrefabManager.Instance, new object[] { New_ItemID, Name });
            item.m_localizedDescription = Description ?? "";
            ApplyToItem(item);
        }

        protected virtual void ApplyToItem(Item item) { }
    }

    public class SL_LevelAttackSkill : SL_Item
    {
        protected override Type ItemType { get { return typeof(LevelAttackSkill); } }
    }

    public class SL_Quest : SL_Item
    {
        public bool IsSideQuest;

        public event Action<Quest> OnQuestLoaded;

        protected override Type ItemType { get { return typeof(Quest); } }

        protected override void ApplyToItem(Item item)
        {
            foreach (SL_QuestProgress progress in ItemExtensions.OfType<SL_QuestProgress>())
            {
                progress.Apply((Quest)item);
            }
        }
    }

    public class SL_StatusEffect
    {
        public string StatusIdentifier;
        public float Lifespan;
        public float RefreshRate;
        public bool IsHidden;
        public bool DisplayInHUD = true;

        protected virtual Type StatusType { get { return typeof(StatusEffect); } }

        public void ApplyTemplate()
        {
            var add = typeof(ResourcesPrefabManager).GetMethod(nameof(ResourcesPrefabManager.AddStatusEffectPrefab)).MakeGenericMethod(StatusType);
            var status = (StatusEffect)add.Invoke(ResourcesPrefabManager.Instance, new object[] { StatusIdentifier });
            status.StartLifespan = Lifespan;
            status.RefreshRate = RefreshRate;
            status.IsHidden = IsHidden;
            status.DisplayInHud = DisplayInHUD;
            ApplyToStatus(status);
        }

        protected virtual void ApplyToStatus(StatusEffect status) { }
    }

    public class SL_LevelStatusEffect : SL_StatusEffect
    {
        public int MaxLevel = 1;

        protected override Type StatusType { get { return typeof(LevelStatusEffect); } }

        protected override void ApplyToStatus(StatusEffect status)
        {
            ((LevelStatusEffect)status).m_maxLevel = MaxLevel;
        }
    }
}
