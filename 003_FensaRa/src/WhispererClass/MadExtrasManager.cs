/*
 * Keeps one whispering-skull item in step with a learned passive skill, rewrites the skull's
 * description by scene, position and learned skills, and spawns trainer characters after each
 * load. Awake stores the instance in a static field and subscribes two handlers: TrainerSpawn to
 * SideLoader's post-load event and SkullDescriptionModifier to DescriptionHelper's description
 * event. Harmony prefixes on inventory, menu, shop and knowledge methods call static helpers and
 * start coroutines through Instance, so those patches depend on Awake having run. A LateUpdate
 * timer polls local players every five seconds for proximity alerts, and stopNotify holds alerts
 * back until the next load clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SideLoader;
using HarmonyLib;
using BepInEx;
using MadDelayedDamage;
using FensaRa;

namespace WhispererClass
{
    public class MadExtrasManager : MonoBehaviour 
    {
        /// <summary>
        /// Set in Awake. The static Harmony patches reach coroutines and instance state only
        /// through this field. It stays null until a manager wakes, and a later manager's Awake
        /// overwrites it.
        /// </summary>
        public static MadExtrasManager Instance;
        internal void Awake()
        {
            madGhosts = new List<Character>();
            Instance = this;
            // TrainerSpawn runs each time gameplay resumes after a load, which also resets the
            // per-scene alert flag.
            SL.OnGameplayResumedAfterLoading += TrainerSpawn;
            // Every description change raised by DescriptionHelper passes through
            // SkullDescriptionModifier, which acts only on the skull item.
            DescriptionHelper.OnDescriptionModified += SkullDescriptionModifier;
        }

        /// <summary>
        /// Description texts for the skull; SkullDescriptionModifier picks one by scene, distance
        /// and learned skills.
        /// </summary>
        string skullStart = "The skull whispers to you constantly. It slowly takes over your mind...“I will guide your path...”";
        string skullTalking = "The whispers fill your mind with lust and pain. “The voices here... They call your name... The Mad ones...”";
        string skullDrop = "The whispers are eternal...";
        string skullSilent = "The skull seems silent. For now. “...”";

        string skullTeasing = "The skull invades your mind: “The Mad Ones are here. Open your mind to the masters. Surrender to their will.”";
        string skullMadTalk = "The whispers fill your mind with thoughts of madness “A Mad one is here... find him. Madness take over.”";
        string skullPureTalk = "The whispers make you feel enraged. In need of cleansing the world: “A Mad One... He's watching you.”";
        string skullInsTalk = "The insanity fills your body, overpowering your thoughts: “Purge these fools. Claim your prize. Bow before the Mad One.”";
        string skullPainTalk = "The whispers overwhelm your body. The Pain is unbearable: “Embrace the Mad One in the cold. Enjoy the pain of mortality”";
        string skullSecret1Talk = "The skull fills your mind with doubt and confusion: “A Mad One? Here? I can hear its whispers. But where is it...”";

        string skullNearbyTalk = "The whispers become louder as you feel a presence nearby: “There's a Mad One nearby. One of these places. Find him.”";
        string skullFuture = "The whispers seem to be planning something. You are filled with lust of power. “Rest for now, whisperer. I will make use of you soon.”";
        string skullHarmTalk = "The whispers cloud your mind. Chills shiver your body: “Slaughter... Murder... Betrayal... and a Mad One. Here.”";


        /// <summary>
        /// World-space reference points for proximity tests. Each is compared with the full 3D
        /// Vector3.Distance against a position, so height difference counts toward the range.
        /// </summary>
        Vector3 hollowSmallPos = new Vector3(1810f, 0, 30f);
        Vector3 cherzSmallPos = new Vector3(1199f, 0, -1f);
        Vector3 chersNearby = new Vector3(1294, 25, 1207f);
        Vector3 emercarNearby = new Vector3(1422, -18, 1715f);
        Vector3 abrassarNearby = new Vector3(-732, 100, -715f);
        Vector3 hallowNearbyJade = new Vector3(1675, -61, 575f);
        Vector3 hallowNearbyGiant = new Vector3(890, -50, 1468f);
        Vector3 antiqueNearby = new Vector3(964.600f, 48, 460f);


        Vector3 antiqueSmallPos = new Vector3(2100.2f, .1f, 13.5f);


        /// <summary>
        /// Radius around the open-world points. For example, a player 120 units from emercarNearby
        /// is inside it; at 160 units the player is outside.
        /// </summary>
        float notifyRange = 150;
        bool blockNotifs;

        /// <summary>
        /// Tighter radius used with the small-dungeon points hollowSmallPos, antiqueSmallPos and
        /// cherzSmallPos.
        /// </summary>
        float smallNotifyRange = 50;



        List<Character> madGhosts;



        int ghostTrigger;
        /// <summary>
        /// Assigned by SpawnTrainer when the mystery trainer ID is spawned; it holds the template
        /// object.
        /// </summary>
        SL_Character mysteryMan;

        /// <summary>
        /// Item IDs looked up in a character's skill knowledge. Later code groups most of them in
        /// pairs, and knowing either ID of a pair counts as that pair being learned.
        /// </summary>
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

        private static int skullDropChance = 20;

        /// <summary>
        /// whispSkull is the inventory item and whispPassive the learned skill tied to it. The drop
        /// block, sell handling and duplicate checks act only while whispPassive is learned.
        /// </summary>
        private static int whispSkull = -2049;
        private static int whispPassive = -2050;


        /// <summary>
        /// Prefix on DropItem. Returning false makes Harmony skip the game's method, so a local
        /// player who knows whispPassive cannot drop the skull. Every other case returns true and
        /// the drop runs normally.
        /// </summary>
        [HarmonyPatch(typeof(CharacterInventory), nameof(CharacterInventory.DropItem), new Type[] {typeof(Item), typeof(Transform), typeof(bool)})]
        public class CharacterInventory_DropItem
        {
            [HarmonyPrefix]
            public static bool Prefix(CharacterInventory __instance, Item _item, Transform _newParent, bool _playAnim, ref Character ___m_character)
            {
                if (_item.ItemID == whispSkull)
                {
                    // Only the local player's skull is held back; skulls owned by other characters
                    // drop as usual.
                    if (_item.OwnerCharacter.IsLocalPlayer)
                    {
                        if (_item.OwnerCharacter.Inventory.SkillKnowledge.IsItemLearned(whispPassive))
                        {
                            // dont drop item
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Runs before the shop confirms a transaction and scans the merchant's sell cart. The
        /// prefix returns void, so the sale itself always proceeds. Selling the skull strips
        /// whispPassive, which also ends the drop block and the duplicate checks for that player.
        /// </summary>
        [HarmonyPatch(typeof(ShopMenu), nameof(ShopMenu.OnConfirmTransaction))]
        public class ItemDisplay_OnConfirmSell
        {
            [HarmonyPrefix]
            public static void Prefix(ShopMenu __instance)
            {
                if (__instance.LocalCharacter.Inventory.SkillKnowledge.IsItemLearned(whispPassive))
                {
                    foreach (ItemQuantity item in __instance.m_merchant.SellCart.ItemsInCart)
                    {
                        if (item.Item.ItemID == whispSkull)
                        {
                            UnityEngine.Debug.Log("IS SELLING SKULL-------------");

                            // The passive's Item is fetched first because its UID is needed for
                            // DestroyItem before it leaves skill knowledge.
                            Item passive = __instance.LocalCharacter.Inventory.SkillKnowledge.GetItemFromItemID(whispPassive);

                            ItemManager.Instance.DestroyItem(passive.UID);

                            __instance.LocalCharacter.Inventory.SkillKnowledge.RemoveItem(whispPassive);
                            __instance.LocalCharacter.CharacterUI.ShowInfoNotification("The burden of the Whispering Skull has been passed...");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Trims inventory copies of the skull down to one, or grants a new one when none is owned
        /// or equipped. Does nothing unless whispPassive is learned. The equip, unequip and
        /// menu-open prefixes call it.
        /// </summary>
        static void checkSkulls(Character player)
        {
            if (!player.Inventory.SkillKnowledge.IsItemLearned(whispPassive))
            {
                return;
            }
            bool ownsOrEquipsSkull = player.Inventory.OwnsOrHasEquipped(whispSkull);
            List<Item> ownedSkulls = player.Inventory.GetOwnedItems(whispSkull);
            // Counts only items in the inventory. Equipped state is tracked apart in
            // ownsOrEquipsSkull.
            int skullCount = ownedSkulls.Count;

            // The single | evaluates both sides. Neither side has side effects, so it behaves like
            // ||. A player who only has the skull equipped enters here with skullCount 0, and
            // nothing is removed.
            if (skullCount > 1 | ownsOrEquipsSkull)
            {
                // Removes one per extra copy until one remains. With 3 owned, two are removed and
                // skullCount ends at 1. With skullCount equal to 1 the loop removes nothing.
                foreach (Item skull in ownedSkulls)
                {

                    if (skullCount > 1)
                    {
                        skull.RemoveQuantity(1);
                        skullCount--;
                    }
                }
            }
            else if (skullCount == 0)
            {
                // Reached only with no copy owned or equipped. BlockNotifs keeps blockNotifs
                // raised for one second while the reward is granted.
                if (!ownsOrEquipsSkull)
                {
                    Instance.StartCoroutine(Instance.BlockNotifs());
                    player.Inventory.ReceiveItemReward(whispSkull, 1, false);
                }
            }
        }

        /// <summary>
        /// As prefixes, the equip and unequip checks run before the game changes equipment, so
        /// checkSkulls sees the state from before the change.
        /// </summary>
        [HarmonyPatch(typeof(CharacterInventory), nameof(CharacterInventory.EquipItem), new Type[] {typeof(Equipment), typeof(bool)})]
        public class CharacterInventory_EquipItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterInventory __instance, Equipment _itemToEquip, bool _playAnim, ref Character ___m_character)
            {
                Character player = ___m_character;
                // Non-local characters are skipped, so checkSkulls only grants or removes items
                // for this client's player.
                if (player == null || !player.IsLocalPlayer)
                {
                    return;
                }
                checkSkulls(player);
            }
        }
        [HarmonyPatch(typeof(CharacterInventory), nameof(CharacterInventory.UnequipItem), new Type[] { typeof(Equipment), typeof(bool) })]
        public class CharacterInventory_UnequipItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterInventory __instance, Equipment _itemToUnequip, bool _playAnim, ref Character ___m_character)
            {
                Character player = ___m_character;
                if (player == null || !player.IsLocalPlayer)
                {
                    return;
                }
                checkSkulls(player);
            }
        }
        /// <summary>
        /// Opening any character menu screen triggers the same check for the UI's target character.
        /// </summary>
        [HarmonyPatch(typeof(CharacterUI), nameof(CharacterUI.ShowMenu), new Type[] { typeof(CharacterUI.MenuScreens) })]
        public class CharacterUI_ShowMenu
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterUI __instance, CharacterUI.MenuScreens _menu)
            {
                Character character = __instance.TargetCharacter;
                if (character == null || !character.IsLocalPlayer)
                {
                    return;
                }
                checkSkulls(character);
            }
        }
        /// <summary>
        /// When whispPassive is about to be learned in ChersoneseDungeonsSmall, the Unfade sequence
        /// starts. Other items and scenes pass through with no effect.
        /// </summary>
        [HarmonyPatch(typeof(CharacterKnowledge), nameof(CharacterKnowledge.AddItem))]
        public class CharacterKnowledge_AddItem
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterKnowledge __instance, Item _item)
            {
                if (_item.ItemID != whispPassive)
                {
                    return;
                }
                Character character = __instance.m_character;
                if (SceneManagerHelper.ActiveSceneName == "ChersoneseDungeonsSmall")
                {
                    Instance.StartCoroutine(Instance.Unfade(character));
                }
            }
        }

        /// <summary>
        /// Holds blockNotifs true for one second, then clears it. Overlapping runs each clear it at
        /// their own end, so the first one to finish lowers it.
        /// </summary>
        IEnumerator BlockNotifs()
        {
            blockNotifs = true;
            yield return new WaitForSeconds(1);
            blockNotifs = false;
        }


        /// <summary>
        /// Timed sequence of 3.5 seconds in total. After 0.5 s the fade starts with true. After 2.5
        /// s more, AI characters within 6 units are deactivated and the player is knocked. After a
        /// final 0.5 s the fade starts with false.
        /// </summary>
        IEnumerator Unfade(Character player)
        {
            yield return new WaitForSeconds(.5f);
            BlackFade.Instance.StartFade(true);
            yield return new WaitForSeconds(2.5f);

            List<Character> chars = new List<Character>();
            // FindCharactersInRange fills the list passed by ref with characters within 6 units of
            // the player's CenterPosition.
            CharacterManager.Instance.FindCharactersInRange(player.CenterPosition, 6, ref chars);
            foreach (Character character in chars)
            {
                if (character.IsAI)
                {
                    // SetActive(false) hides these AI objects rather than destroying them. Player
                    // characters in range are left active.
                    character.gameObject.SetActive(false);
                }
            }

            player.AutoKnock(true, Vector3.back, player);
            yield return new WaitForSeconds(.5f);

            BlackFade.Instance.StartFade(false);
        }

        // change skull description depending on what the player learned!
        void SkullDescriptionModifier(Item item, ref string description)
        {
            // All other items, and a skull no character owns, keep their normal description.
            if (item.ItemID == whispSkull && item.OwnerCharacter != null)
            {
                // check if duplicates are owned
                Character owner = item.OwnerCharacter;

                // With more than one skull in the inventory, the handler returns before any
                // SetDescription call, so the text stays as it was. The ref description parameter
                // is never assigned here; every text change goes through
                // CustomItems.SetDescription.
                if (owner.Inventory.ItemCount(whispSkull) > 1)
                {
                    UnityEngine.Debug.Log("much skulls, wow");
                    return;
                }

                // Each checker is true when either skill of its pair is learned. A branch below
                // speaks only while its checker is still false.
                bool upgradeChecker = owner.Inventory.SkillKnowledge.IsItemLearned(upgraderID);
                bool ignoreChecker = owner.Inventory.SkillKnowledge.IsItemLearned(ignorePlusID) || owner.Inventory.SkillKnowledge.IsItemLearned(etherealSkinID);
                bool foodChecker = owner.Inventory.SkillKnowledge.IsItemLearned(desperation) || owner.Inventory.SkillKnowledge.IsItemLearned(masochism);
                bool purChecker = owner.Inventory.SkillKnowledge.IsItemLearned(purCleanseID) || owner.Inventory.SkillKnowledge.IsItemLearned(purShieldID);
                bool ghostChecker = owner.Inventory.SkillKnowledge.IsItemLearned(drainMadnessID) || owner.Inventory.SkillKnowledge.IsItemLearned(extremismhp);
                bool shareChecker = owner.Inventory.SkillKnowledge.IsItemLearned(expellMadnessID) || owner.Inventory.SkillKnowledge.IsItemLearned(shareMadness);
                
                // if skull is in starter region
                if (SceneManagerHelper.ActiveSceneName == "ChersoneseNewTerrain")
                {
                    // if(the mysteryman is in range)
                    if (Vector3.Distance(chersNearby, owner.transform.position) < notifyRange && !owner.Inventory.SkillKnowledge.IsItemLearned(upgraderID))
                    {
                        // This open-world branch needs upgraderID unlearned, the opposite of the
                        // other open-world scenes.
                        UpdateDesc(owner, item, skullNearbyTalk);
                    }
                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }

                // upgrade 1
                else if (SceneManagerHelper.ActiveSceneName == "Emercar")
                {
                    // Example: upgrader learned, neither ignore skill, and 100 units from
                    // emercarNearby. Since 100 < 150, skullNearbyTalk is set. At 200 units, or
                    // with either ignore skill learned, the skull goes silent.
                    float upgradeRange1 = Vector3.Distance(emercarNearby, owner.transform.position);
                    if (upgradeChecker && upgradeRange1 < notifyRange && !ignoreChecker)
                    {
                        UpdateDesc(owner, item, skullNearbyTalk);
                    }
                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }
                // upgrade 3
                else if (SceneManagerHelper.ActiveSceneName == "HallowedMarshNewTerrain")
                {
                    if (upgradeChecker)
                    {
                        // The giant point is tested first. If upgrader is learned but neither
                        // point qualifies, no UpdateDesc call happens, so the description keeps
                        // whatever text it already had.
                        float jadeDistance = Vector3.Distance(hallowNearbyJade, owner.transform.position);

                        if (Vector3.Distance(hallowNearbyGiant, owner.transform.position) < notifyRange && !foodChecker)
                        {
                            UpdateDesc(owner, item, skullNearbyTalk);
                        }

                        else if (jadeDistance < notifyRange && !ghostChecker)
                        {
                            UpdateDesc(owner, item, skullNearbyTalk);
                        }
                    }
                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }
                // upgrade 2
                else if (SceneManagerHelper.ActiveSceneName == "Abrassar")
                {
                    float upgradeRange = Vector3.Distance(abrassarNearby, owner.transform.position);
                    if (upgradeChecker && upgradeRange < notifyRange && !purChecker)
                    {
                        UpdateDesc(owner, item, skullNearbyTalk);
                    }
                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }
                // upgrade 4
                else if (SceneManagerHelper.ActiveSceneName == "AntiqueField")
                {
                    float upgradeRange = Vector3.Distance(antiqueNearby, owner.transform.position);
                    if (upgradeChecker && upgradeRange < notifyRange && !shareChecker)
                    {
                        UpdateDesc(owner, item, skullNearbyTalk);
                    }
                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }

                // dungeons    
                else if (SceneManagerHelper.ActiveSceneName == "Chersonese_Dungeon3")
                {
                    // In this dungeon the teasing text shows only before upgraderID is learned;
                    // afterward the skull is silent.
                    if (upgradeChecker)
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                    else
                    {
                        UpdateDesc(owner, item, skullTeasing);
                    }
                }
                // upgrade 1
                else if (SceneManagerHelper.ActiveSceneName == "Emercar_Dungeon4")
                {
                    // The large-dungeon branches use no distance test, only the learned state of
                    // the upgrader and the scene's pair.
                    if (upgradeChecker && !ignoreChecker)
                    {
                        UpdateDesc(owner, item, skullPainTalk);
                    }

                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }
                // upgrade 2
                else if (SceneManagerHelper.ActiveSceneName == "Abrassar_Dungeon6")
                {
                    if (upgradeChecker && !purChecker)
                    {
                        UpdateDesc(owner, item, skullPureTalk);
                    }

                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }
                // upgrade 3
                else if (SceneManagerHelper.ActiveSceneName == "Hallowed_Dungeon1")
                {
                    if (upgradeChecker && !ghostChecker)
                    {
                        UpdateDesc(owner, item, skullMadTalk);
                    }

                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }

                // small dungeons

                // upgrade 4
                else if (SceneManagerHelper.ActiveSceneName == "HallowedDungeonsSmall")
                {
                    // Small-dungeon branches add a 50-unit distance test against a point inside
                    // the scene. Example: 40 units from hollowSmallPos, with upgrader learned and
                    // neither food skill, gives skullInsTalk.
                    float hollowSmallRange = Vector3.Distance(hollowSmallPos, owner.transform.position);

                    if (upgradeChecker && hollowSmallRange < smallNotifyRange && !foodChecker)
                    {
                        UpdateDesc(owner, item, skullInsTalk);
                    }


                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }

                }

                // upgrade 5
                else if (SceneManagerHelper.ActiveSceneName == "AntiqueFieldDungeonsSmall")
                {
                    float antiqueSmallRange = Vector3.Distance(antiqueSmallPos, owner.transform.position);

                    if (upgradeChecker && antiqueSmallRange < smallNotifyRange && !shareChecker)
                    {
                        UpdateDesc(owner, item, skullHarmTalk);
                    }

                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }

                }

                // secret
                else if (SceneManagerHelper.ActiveSceneName == "ChersoneseDungeonsSmall")
                {
                    // The secret branch needs only the upgrader and the distance test, with no
                    // pair checker.
                    float cherzSmallRange = Vector3.Distance(cherzSmallPos, owner.transform.position);

                    if (upgradeChecker && cherzSmallRange < smallNotifyRange)
                    {
                        UpdateDesc(owner, item, skullSecret1Talk);
                    }

                    else
                    {
                        UpdateDesc(owner, item, skullSilent);
                    }
                }

                else
                {
                    // No changes
                    UpdateDesc(owner, item, skullSilent);
                }



                // FUTURE PREDICTION!!!!!!!!
                if (ignoreChecker && foodChecker && purChecker && ghostChecker && shareChecker)
                {
                    // Checked after the scene branch, and overrides it once all five pairs have a
                    // learned skill. It calls SetDescription directly and so skips UpdateDesc's
                    // ownership test.
                    CustomItems.SetDescription(item, skullFuture);
                }



            }
        }

        // Updates the description whilst ensuring the item is owned or equipped
        void UpdateDesc(Character player, Item item, string desc)
        {
            // Ownership is tested by item ID on the player, not on the passed item instance.
            if (player.Inventory.OwnsOrHasEquipped(whispSkull))
            {
                CustomItems.SetDescription(item, desc);
            }
        }

        void TrainerSpawn()
        {
            // Each load lets the proximity alert fire once again in the new scene.
            stopNotify = false;
            // Continues only when the world host's character is this client's local player. On
            // other clients, nothing spawns from here.
            if (!CharacterManager.Instance.GetWorldHostCharacter().IsLocalPlayer)
            {
                return;
            }

            StartCoroutine(delayedTrainerSpawn());
        }

        /// <summary>SPAWNS TRAINERS</summary>
        IEnumerator delayedTrainerSpawn()
        {


            // Spawning begins one second after the resume event fires.
            yield return new WaitForSeconds(1);
            // Any spawn sets this flag and stops later local lobby players from entering the spawn
            // block in this pass. It is tested only on entry to the block.
            bool spawned = false;
            foreach (PlayerSystem lobbyPlayer in Global.Lobby.PlayersInLobby)
            {
                // skull
                bool ownSkull = lobbyPlayer.ControlledCharacter.Inventory.OwnsOrHasEquipped(whispSkull);
                bool upgradeChecker = lobbyPlayer.ControlledCharacter.Inventory.SkillKnowledge.IsItemLearned(upgraderID);
                string scene = SceneManagerHelper.ActiveSceneName;

                if (lobbyPlayer.IsLocalPlayer && !spawned)
                {
                    // This test stands apart from the else-if chain that starts below. In
                    // ChersoneseDungeonsSmall, a local player without whispPassive but with
                    // upgraderID therefore gets both the mystery trainer and the secret trainer.
                    if (scene == "ChersoneseDungeonsSmall" && !(lobbyPlayer.ControlledCharacter.Inventory.SkillKnowledge.IsItemLearned(whispPassive)))

                    {
                        Vector3 trainerPos = new Vector3(6.7f, -3f, 29.8f);
                        Vector3 trainerRot = new Vector3(0, 150.5f, 0);
                        string trainer = DraveZa.TrainerIDs.whisperMystery;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                    }
                    // The main trainer needs only a skull owned or equipped, with no upgrader
                    // requirement. Every later branch needs upgraderID.
                    if (scene == "Chersonese_Dungeon3" && ownSkull)
                    {
                        Vector3 trainerPos = new Vector3(-6.7f, .1f, -74.6f);
                        Vector3 trainerRot = new Vector3(0, 90, 0);
                        string trainer = DraveZa.TrainerIDs.whisperMain;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                        SkullNotifyFX(lobbyPlayer.ControlledCharacter);

                    }

                    else if (scene == "Emercar_Dungeon4" & upgradeChecker)
                    {
                        // The & on two bools evaluates both operands and gives the same result as
                        // &&.
                        Vector3 trainerPos = new Vector3(34.8f, -25f, 185.2f);
                        Vector3 trainerRot = new Vector3(0, 164.6f, 0);
                        string trainer = DraveZa.TrainerIDs.whisperUpgrade1;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                        SkullNotifyFX(lobbyPlayer.ControlledCharacter);
                    }

                    else if (scene == "Abrassar_Dungeon6" & upgradeChecker)
                    {
                        Vector3 trainerPos = new Vector3(-85.5f, 3.2f, 24.3f);
                        Vector3 trainerRot = new Vector3(0, 42.4f, 0);
                        string trainer = DraveZa.TrainerIDs.whisperUpgrade2;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                        SkullNotifyFX(lobbyPlayer.ControlledCharacter);
                    }
                    else if (scene == "Hallowed_Dungeon1" & upgradeChecker)
                    {
                        Vector3 trainerPos = new Vector3(34.8f, 26.8f, 473.3f);
                        Vector3 trainerRot = new Vector3(0, 315.1f, 0);
                        string trainer = DraveZa.TrainerIDs.whisperUpgrade3;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                        SkullNotifyFX(lobbyPlayer.ControlledCharacter);
                    }
                    else if (scene == "HallowedDungeonsSmall" & upgradeChecker)
                    {
                        Vector3 trainerPos = new Vector3(1791.9f, -4.8f, 44.4f);
                        Vector3 trainerRot = new Vector3(0, 92.5f, 0);
                        string trainer = DraveZa.TrainerIDs.whisperUpgrade4;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                        // The small-dungeon trainer always spawns here. The alert fires only if
                        // the PlayerSystem's transform is within 50 units of the scene point.
                        if (Vector3.Distance(hollowSmallPos, lobbyPlayer.transform.position) < smallNotifyRange)
                        {
                            SkullNotifyFX(lobbyPlayer.ControlledCharacter);
                        }
                    }
                    else if (scene == "AntiqueFieldDungeonsSmall" & upgradeChecker)
                    {
                        Vector3 trainerPos = new Vector3(2144.9f, -25.1f, 8.2f);
                        Vector3 trainerRot = new Vector3(0, 359.7f, 0);
                        string trainer = DraveZa.TrainerIDs.whisperUpgrade5;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                        if (Vector3.Distance(antiqueSmallPos, lobbyPlayer.transform.position) < smallNotifyRange)
                        {
                            SkullNotifyFX(lobbyPlayer.ControlledCharacter);
                        }
                    }

                    else if (scene == "ChersoneseDungeonsSmall" & upgradeChecker)
                    {
                        Vector3 trainerPos = new Vector3(1223.5f, 0, -2.8f);
                        Vector3 trainerRot = new Vector3(0, 307, 0);
                        string trainer = DraveZa.TrainerIDs.whisperSecret1;
                        SpawnTrainer(trainer, trainerPos, trainerRot);

                        spawned = true;
                        if (Vector3.Distance(cherzSmallPos, lobbyPlayer.transform.position) < smallNotifyRange)
                        {
                            SkullNotifyFX(lobbyPlayer.ControlledCharacter);
                        }
                    }
                }
            }
        }

        // trainer spawn, for you!
        void SpawnTrainer(string trainerID, Vector3 trainerPos, Vector3 trainerRot)
        {
            // Takes the character template by trainer ID from the mod's SL pack.
            SL_Character trainerTemplate = SL.GetSLPack(DraveZa.SLPackIDs.madSLPack).CharacterTemplates[trainerID];
            // Each call spawns a new character with a freshly generated UID, so reloading a scene
            // spawns the trainer again.
            trainerTemplate.Spawn(trainerPos, trainerRot, UID.Generate());
            if (trainerID == DraveZa.TrainerIDs.whisperMystery)
            {
                // Only the template reference is kept; the spawned character is not captured.
                mysteryMan = trainerTemplate;
            }
        }

        // gives the buff effect to show u the skull ones
        void SkullNotifyFX(Character player)
        {
            // Three signals fire together: the status effect named SkullNotif, an info
            // notification, and a notification panel message with 4 as its second argument.
            player.StatusEffectMngr.AddStatusEffect("SkullNotif");
            player.CharacterUI.ShowInfoNotification("The Skull is trying to talk to you");
            player.CharacterUI.NotificationPanel.ShowNotification("The Skull is trying to talk to you", 4);
        }

        float nearbyTimer;
        Vector3 lastPos = new Vector3(8.3f, -3.8f, 4.4f);
        private void LateUpdate()
        {
            // Accumulates frame time and polls once the total reaches 5 seconds. The timer resets
            // to 0 rather than subtracting 5, so the last frame's overshoot is dropped. At 60 fps
            // that is roughly every 300 frames.
            nearbyTimer += Time.deltaTime;
            if (nearbyTimer >= 5)
            {
                nearbyTimer = 0;
                foreach (PlayerSystem player in Global.Lobby.PlayersInLobby)
                {
                    if (!player.IsLocalPlayer)
                    {
                        continue;
                    }
                    else
                    {
                        // Only local players holding or wearing the skull get proximity checks.
                        if (player.ControlledCharacter.Inventory.OwnsOrHasEquipped(whispSkull))
                        {
                            NearbyNotification(player.ControlledCharacter);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Once set, it blocks every later proximity alert from this manager until the next scene
        /// load clears it.
        /// </summary>
        bool stopNotify;
        void NearbyNotification(Character player)
        {
            // Same pair checkers as SkullDescriptionModifier, recomputed on each 5-second poll.
            bool ignoreChecker = player.Inventory.SkillKnowledge.IsItemLearned(ignorePlusID) || player.Inventory.SkillKnowledge.IsItemLearned(etherealSkinID);
            bool foodChecker = player.Inventory.SkillKnowledge.IsItemLearned(desperation) || player.Inventory.SkillKnowledge.IsItemLearned(masochism);
            bool purChecker = player.Inventory.SkillKnowledge.IsItemLearned(purCleanseID) || player.Inventory.SkillKnowledge.IsItemLearned(purShieldID);
            bool ghostChecker = player.Inventory.SkillKnowledge.IsItemLearned(drainMadnessID) || player.Inventory.SkillKnowledge.IsItemLearned(extremismhp);
            bool shareChecker = player.Inventory.SkillKnowledge.IsItemLearned(expellMadnessID) || player.Inventory.SkillKnowledge.IsItemLearned(shareMadness);

            // Before upgraderID is learned, only the Chersonese point can raise an alert; after
            // that, only the four upgrade scenes can. The else-if below repeats this test and is
            // always true when reached.
            if (!player.Inventory.SkillKnowledge.IsItemLearned(upgraderID))
            {
                // stopNotify is tested alongside each scene name. Once any alert fires, later
                // polls skip until TrainerSpawn clears the flag.
                if (SceneManagerHelper.ActiveSceneName == "ChersoneseNewTerrain" && !stopNotify)
                {
                    if (Vector3.Distance(chersNearby, player.transform.position) < notifyRange)
                    {
                        SkullNotifyFX(player);
                        stopNotify = true;
                    }

                }
            }

            else if (player.Inventory.SkillKnowledge.IsItemLearned(upgraderID))
            {
                if (SceneManagerHelper.ActiveSceneName == "Emercar" && !stopNotify)
                {
                    if (!ignoreChecker && Vector3.Distance(emercarNearby, player.transform.position) < notifyRange)
                    {
                        SkullNotifyFX(player);
                        stopNotify = true;
                    }
                }

                else if (SceneManagerHelper.ActiveSceneName == "Abrassar" && !stopNotify)
                {
                    if (!purChecker && Vector3.Distance(abrassarNearby, player.transform.position) < notifyRange)
                    {
                        SkullNotifyFX(player);
                        stopNotify = true;
                    }
                }

                else if (SceneManagerHelper.ActiveSceneName == "HallowedMarshNewTerrain" && !stopNotify)
                {
                    float hallowJade = Vector3.Distance(hallowNearbyJade, player.transform.position);
                    float hallowGiant = Vector3.Distance(hallowNearbyGiant, player.transform.position);


                    // The jade and giant tests are separate ifs. Both can fire in the same poll,
                    // giving two alerts, before stopNotify takes effect.
                    if (!ghostChecker && hallowJade < notifyRange)
                    {
                        SkullNotifyFX(player);
                        stopNotify = true;
                    }

                    if (!foodChecker && hallowGiant < notifyRange)
                    {
                        SkullNotifyFX(player);
                        stopNotify = true;
                    }
                }

                else if (SceneManagerHelper.ActiveSceneName == "AntiqueField" && !stopNotify)
                {
                    if (!shareChecker && Vector3.Distance(antiqueNearby, player.transform.position) < notifyRange)
                    {
                        SkullNotifyFX(player);
                        stopNotify = true;
                    }
                }
            }




        }
    }
}
