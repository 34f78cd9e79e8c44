/*
 * Spawns trainer characters after each scene load, but only when the world host is the local
 * player. Init hooks SpawnTrainers to SideLoader's resume event. SpawnTrainers then starts a
 * coroutine on the plugin instance, which waits one second and picks a fixed position and rotation
 * from the active scene name. It then spawns a character template from the main SideLoader pack at
 * that spot. In Chersonese the trainer appears only once a given quest event already exists.
 */
using SideLoader;
using System.Collections;
using UnityEngine;
using TrainersOfSelrerex;

namespace DraveZa
{
    public static class TrainerSpawn
    {
        public static void Init()
        {
            SL.OnGameplayResumedAfterLoading += SpawnTrainers;
        }
        private static void SpawnTrainers()
        {
            // A machine where the world host is not the local player returns here and spawns
            // nothing.
            if (!CharacterManager.Instance.GetWorldHostCharacter().IsLocalPlayer)
            {
                return;
            }
            Plugin.Instance.StartCoroutine(DelayedTrainerSpawn());
        }
        public static IEnumerator DelayedTrainerSpawn()
        {
            yield return new WaitForSeconds(1f);
            Vector3 trainerPos;
            Vector3 trainerRot;
            // Scenes not matched by any case fall through, so no trainer is spawned there.
            switch (SceneManagerHelper.ActiveSceneName)
            {
                case "CierzoNewTerrain":
                    trainerPos = new Vector3(1425.63f, 5.3f, 1802.29f);
                    trainerRot = new Vector3(0f, 266.78f, 0f);
                    SpawnCharacter(TrainerIDs.loreWalkerIntro, trainerPos, trainerRot);
                    break;
                case "ChersoneseNewTerrain":
                    string questUID = "lDHL_XMS7kKEs0uOqrLQjw";
                    // Without this quest event the Chersonese trainer is skipped; the rest of the
                    // switch is unaffected.
                    if (!QuestEventManager.Instance.HasQuestEvent(QuestEventDictionary.GetQuestEvent(questUID)))
                        break;
                    trainerPos = new Vector3(177.3f, 39.3f, 1472.1f);
                    trainerRot = new Vector3(0f, 166.5f, 0f);
                    SpawnCharacter(TrainerIDs.loreWalker, trainerPos, trainerRot);
                    break;
            }
        }

        public static Character SpawnCharacter(string trainerID, Vector3 trainerPos, Vector3 trainerRot)
        {
            // Each call passes a freshly generated UID, so every spawn is a new character
            // instance.
            return SL.GetSLPack(SLPackIDs.mainSLPack).CharacterTemplates[trainerID].Spawn(trainerPos, trainerRot, UID.Generate(), null);
        }
    }
}
