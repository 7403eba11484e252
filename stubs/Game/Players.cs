// Stand-in for the host game's player and round classes (Assembly-CSharp): PlayerControllerB,
// StartOfRound, RoundManager, HUDManager, GameNetworkManager and Terminal. They hold the state src/
// reads and writes; the game's own logic is not rebuilt.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyHeldObject;
        public bool isHoldingObject;
        public float carryWeight = 1f;
        public Camera gameplayCamera;
        public Transform playerEye;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isCrouching;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool quickMenuManager;
        public float movementSpeed = 4.6f;
        public float sprintMeter = 1f;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public AudioSource movementAudio;
        public AudioSource itemAudio;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Math.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            isPlayerDead = true;
            health = 0;
        }

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) => transform.position = pos;
        public void Crouch(bool crouch) => isCrouching = crouch;
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.isHeld = false;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = currentlyHeldObject = null;
            isHoldingObject = false;
        }
    }
}
