/*
 * Manages a fixed set of eight skill IDs, -2071 to -2078, around two scenes. In CierzoTutorial, a
 * Harmony prefix on CharacterInventory.TryUnlockSkill first removes any of those skills the
 * character already knows other than the one being unlocked, so after the unlock only the new one
 * of the eight remains. When gameplay resumes in CierzoNewTerrain, each local character who still
 * knows -2076 is given 300 silver and loses that skill. Both paths read fields set in Awake, so
 * this component must already exist before either runs.
 */
using UnityEngine;
using TrainersOfSelrerex;
using HarmonyLib;

namespace PastSelf
{
    public class PastManager : MonoBehaviour
    {
        public static PastManager Instance;
        private Character[] players;

        private int[] pastSkills;

        internal void Awake()
        {
            Instance = this;

            this.players = new Character[2];

            this.pastSkills= new int[] { -2071, -2072, -2073, -2074, -2075, -2076, -2077, -2078};
            SideLoader.SL.OnGameplayResumedAfterLoading += OnGameplayResumed;
        }

        private void OnGameplayResumed()
        {
            // Same lookup as LocalsManager: the first local character goes in slot 0 and any other
            // local lobby player in slot 1.
            players[0] = CharacterManager.Instance.GetFirstLocalCharacter();
            if (players[0])
            {
                foreach (PlayerSystem playerSystem in Global.Lobby.PlayersInLobby)
                {
                    if (playerSystem.IsLocalPlayer && playerSystem.ControlledCharacter != players[0])
                    {
                        players[1] = playerSystem.ControlledCharacter;
                    }
                }
                Debug.Log("Player2: " + players[1]);
            }

            if(SceneManagerHelper.ActiveSceneName == "CierzoNewTerrain"){
                foreach(Character localChar in players){
                    if (localChar != null && localChar.Inventory.SkillKnowledge.IsItemLearned(-2076))
                        {
                            // The reward is granted before removal; the learned skill item is
                            // destroyed through ItemManager by its UID and also removed from the
                            // skill list by ID.
                            localChar.Inventory.ReceiveItemReward(this.silverID, 300, true);
                            Item skillItem = localChar.Inventory.SkillKnowledge.GetItemFromItemID(-2076);
                            ItemManager.Instance.DestroyItem(skillItem.UID);
                            localChar.Inventory.SkillKnowledge.RemoveItem(-2076);
                        }
                }
            }
        }
        
        private void Update()
        {

        }

        private int silverID = 9000010;


        [HarmonyPatch(typeof(CharacterInventory), "TryUnlockSkill")]
        public class CharacterInventory_TryUnlockSkill
        {
            /// <summary>
            /// Runs before the unlock, and only in CierzoTutorial.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(CharacterInventory __instance, Skill _skill)
            {
                if(SceneManagerHelper.ActiveSceneName != "CierzoTutorial"){
                    return;
                }

                foreach(int pastSkillID in PastManager.Instance.pastSkills)
                {
                    // Example: unlocking -2073 while -2071 is learned removes -2071 first; -2073
                    // itself is skipped, so relearning a known skill keeps it.
                    if(_skill.ItemID != pastSkillID)
                    {
                        if (__instance.SkillKnowledge.IsItemLearned(pastSkillID))
                        {
                            Debug.Log("REMOVING " + pastSkillID);
                            Item skillItem = __instance.SkillKnowledge.GetItemFromItemID(pastSkillID);
                            ItemManager.Instance.DestroyItem(skillItem.UID);
                            __instance.SkillKnowledge.RemoveItem(pastSkillID);
                        }
                    }
                }
            }
        }
    }
}
