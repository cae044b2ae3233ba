// Stand-in for the game's player script (GameNetcodeStuff.PlayerControllerB) and CauseOfDeath, plain:
// the fields the mod reads, damage, and one small action each for grab, pocket, equip and use.
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Gunshots
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public AudioSource itemAudio;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public Renderer thisPlayerModelArms;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public ulong actualClientId;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public bool isClimbingLadder;
        public bool inSpecialInteractAnimation;
        public bool inVehicleAnimation;
        public bool inShockingMinigame;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public GrabbableObject currentlyHeldObjectServer;

        /// <summary>
        /// Health goes down by damageNumber; at 0 the player is dead and the cause is kept. The other
        /// options (sound, RPC, animation, fall damage, force) change nothing here.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead)
            {
                return;
            }
            health = Mathf.Max(0, health - damageNumber);
            if (health == 0)
            {
                isPlayerDead = true;
                this.causeOfDeath = causeOfDeath;
            }
        }

        /// <summary>
        /// The item goes into this machine's holder for this player: the local holder for the local
        /// player, the server holder for anyone else.
        /// </summary>
        public void GrabObject(GrabbableObject item)
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            item.playerHeldBy = this;
            item.parentObject = this == local ? localItemHolder : serverItemHolder;
            item.isHeld = true;
            item.isPocketed = false;
            currentlyHeldObjectServer = item;
            item.GrabItem();
            item.EquipItem();
        }

        public void PocketHeldItem()
        {
            if (currentlyHeldObjectServer == null)
            {
                return;
            }
            currentlyHeldObjectServer.isPocketed = true;
            currentlyHeldObjectServer.PocketItem();
        }

        public void EquipHeldItem()
        {
            if (currentlyHeldObjectServer == null)
            {
                return;
            }
            currentlyHeldObjectServer.isPocketed = false;
            currentlyHeldObjectServer.EquipItem();
        }

        /// <summary>
        /// A pocketed item is not in the hand, so it is not used.
        /// </summary>
        public void UseHeldItem(bool buttonDown = true)
        {
            if (currentlyHeldObjectServer == null || currentlyHeldObjectServer.isPocketed)
            {
                return;
            }
            currentlyHeldObjectServer.ItemActivate(true, buttonDown);
        }
    }
}
