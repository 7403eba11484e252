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
        private int grabbableObjectsMask = 1 << 6;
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
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit) => DamagePlayer(damageAmount);

        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset) =>
            KillPlayer(bodyVelocity, spawnBody, (CauseOfDeath)causeOfDeath, deathAnimation, positionOffset);

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool overrideDropItems = false)
        {
            isPlayerDead = true;
            health = 0;
        }

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) => transform.position = pos;
        public void Crouch(bool crouch) => isCrouching = crouch;
        public void ShowNameBillboard() { }
        public bool PlayerIsHearingOthersThroughWalkieTalkie(PlayerControllerB playerScript = null) => false;

        private void Update() { }
        private void PlayFootstepSound() { }
        private void PlayFootstepServer() => PlayFootstepSound();
        private void PlayFootstepLocal() => PlayFootstepSound();
        private void Jump_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
        private void ActivateItem_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) =>
            currentlyHeldObjectServer?.ItemActivate(true);
        private void OnControllerColliderHit(ControllerColliderHit hit) { }

        private int FirstEmptyItemSlot() => Array.IndexOf(ItemSlots, null);

        private void BeginGrabObject() { }

        private System.Collections.IEnumerator GrabObject()
        {
            yield return null;
            carryWeight += currentlyHeldObjectServer.itemProperties.weight - 1f;
        }

        private void GrabObjectServerRpc(NetworkObjectReference grabbedObject) => GrabObjectClientRpc(true, grabbedObject);

        private void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject item)) return;
            int slot = FirstEmptyItemSlot();
            if (slot < 0) return;
            ItemSlots[slot] = currentlyHeldObjectServer = item.GetComponent<GrabbableObject>();
            carryWeight += currentlyHeldObjectServer.itemProperties.weight - 1f;
        }

        private void DespawnHeldObjectOnClient() => DestroyItemInSlot(currentItemSlot);
        private void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1) =>
            carryWeight -= dropObject.itemProperties.weight - 1f;
        private void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject) =>
            carryWeight -= placeObject.itemProperties.weight - 1f;

        public void DestroyItemInSlot(int itemSlot)
        {
            if (ItemSlots[itemSlot] == null) return;
            carryWeight -= ItemSlots[itemSlot].itemProperties.weight - 1f;
            ItemSlots[itemSlot] = null;
        }
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.isHeld = false;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = currentlyHeldObject = null;
            isHoldingObject = false;
        }
    }
}
