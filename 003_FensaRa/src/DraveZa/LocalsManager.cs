/*
 * Tracks up to two local player characters so other code can tell split-screen players apart.
 * Awake publishes the instance and hooks SideLoader's post-load event, and each time gameplay
 * resumes the array is refilled; GetSlot then maps a character to index 0 or 1.
 */
using UnityEngine;
using BepInEx;
using HarmonyLib;
using SideLoader;

using TrainersOfSelrerex;

namespace DraveZa
{
    // our first manager to take a look over players
    public class LocalsManager : MonoBehaviour
    {
        public static LocalsManager Instance;

        public Character[] players;

        internal void Awake()
        {
            Instance = this;

            this.players = new Character[2];

            SL.OnGameplayResumedAfterLoading += this.OnGameplayResumed;
        }

        // Fill the player list
        private void OnGameplayResumed()
        {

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
            }
        }

        public int GetSlot(Character _character)
        {
            int slot;
            // Any character other than players[0], including null or a non-player, gets slot 1.
            if(_character == players[0])
            {
                slot = 0;
            } else
            {
                slot = 1;
            }

            return slot;
        }

    }
}
