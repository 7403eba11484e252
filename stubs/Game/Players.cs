// Stand-in for the host game's player classes (Assembly-CSharp): PlayerControllerB and its input
// actions, the quick menu and the reverb presets. They hold the state src/ reads and writes; the game's own
// logic is not rebuilt beyond the owner's death reaching the server, a validated grab putting the item in hand
// with its physics off (a discard turns them on again), a slot switch pocketing the item that was in hand and
// the owner's frame applying its forces.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    /// <summary>
    /// Tracks a player's health, death and four item slots. A validated GrabObjectClientRpc places
    /// the item through SwitchToItemSlot, which pockets whatever was in hand. DiscardHeldObject,
    /// DestroyItemInSlot and DropAllHeldItemsAndSync empty slots again. Each grab or release moves
    /// carryWeight by the item's weight minus 1.
    /// </summary>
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
        public QuickMenuManager quickMenuManager;
        public float movementSpeed = 4.6f;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public AudioSource movementAudio;
        public AudioSource itemAudio;
        public GrabbableObject ItemOnlySlot;
        public GameObject heldObjectServerCopy;
        public bool twoHanded, twoHandedAnimation, activatingItem, holdingWalkieTalkie, speakingToWalkieTalkie, voiceMuffledByEnemy;
        public bool IsInspectingItem, inSpecialInteractAnimation, inVehicleAnimation, inShockingMinigame, isClimbingLadder, clampLooking;
        public bool disableInteract, disableLookInput, disableMoveInput, disableSyncInAnimation, freeRotationInInteractAnimation;
        public bool isSinking, isUnderwater, isFallingFromJump, hasBeenCriticallyInjured, hasBegunSpectating, overridePoisonValue;
        public bool parentedToElevatorLastFrame, setPositionOfDeadPlayer, snapToServerPosition;
        public int isMovementHindered, sourcesCausingSinking;
        public float hinderedMultiplier = 1f, sinkingValue, isInGameOverAnimation;
        public Vector2 moveInputVector;
        public Vector3 externalForces, externalForceAutoFade, oldPlayerPosition, placeOfDeath;
        public EnemyAI inAnimationWithEnemy, enemyWaitingForBodyRagdoll, redirectToEnemy;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public Transform overrideGameOverSpectatePivot, playerGlobalHead, thisPlayerBody, localVisor;
        public SkinnedMeshRenderer thisPlayerModelArms, thisPlayerModelLOD1, thisPlayerModelLOD2;
        public AudioSource currentVoiceChatAudioSource;
        public ReverbPreset reverbPreset;
        public Light helmetLight;
        public Animator mapRadarDotAnimator;
        public Canvas playerScreen;
        public CanvasGroup usernameAlpha;
        public TMPro.TextMeshProUGUI cursorTip;
        public UnityEngine.UI.Image cursorIcon;
        public PlayerActions playerActions = new PlayerActions();

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // Unlike the game, which applies damage only on the owner, any machine lowers health
            // here. Death still waits for the owner in KillPlayer.
            if (isPlayerDead) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>The owner's death reaching the server, which marks the player dead on every machine.</summary>
        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            isPlayerDead = true;
            health = 0;
        }

        /// <summary>As the game does, only the owner of a living player dies here: it records the place of death and tells the server.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool overrideDropItems = false)
        {
            if (!IsOwner || isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            placeOfDeath = transform.position;
            KillPlayerServerRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        public void ResetFallGravity() => isFallingFromJump = false;
        public void ResetZAndXRotation() => transform.eulerAngles = new Vector3(0f, transform.eulerAngles.y, 0f);
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }
        public void DisableJetpackControlsLocally() { }
        public void ChangeAudioListenerToObject(GameObject addToObject) { }
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            if (thisPlayerModel) thisPlayerModel.enabled = enable;
        }
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60)
        {
            Transform eye = gameplayCamera ? gameplayCamera.transform : transform;
            return Vector3.Distance(eye.position, pos) < range && Vector3.Angle(eye.forward, pos - eye.position) < width &&
                !Physics.Raycast(eye.position, pos - eye.position, Vector3.Distance(eye.position, pos), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }
        /// <summary>Drops every held item where the player stands.</summary>
        public void DropAllHeldItemsAndSync(Vector3 playerPosition, Vector3 holderPosition, Vector3 holderRotation, Vector3 cameraPosition, Vector3 cameraRotation)
        {
            for (int slot = 0; slot < ItemSlots.Length; slot++)
            {
                if (ItemSlots[slot] == null) continue;
                ItemSlots[slot].isHeld = ItemSlots[slot].isPocketed = false;
                ItemSlots[slot].EnablePhysics(true);
                ItemSlots[slot].transform.position = playerPosition;
                carryWeight -= ItemSlots[slot].itemProperties.weight - 1f;
                ItemSlots[slot] = null;
            }
            currentlyHeldObjectServer = currentlyHeldObject = null;
            isHoldingObject = twoHanded = false;
        }

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;
        /// <summary>
        /// This only moves the transform and ignores the rotation and controller arguments that the
        /// game honours.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) => transform.position = pos;
        public void Crouch(bool crouch) => isCrouching = crouch;
        public void ShowNameBillboard() { }
        /// <summary>
        /// This is always false here. The game checks whether this player is listening on a walkie
        /// that is switched on.
        /// </summary>
        public bool PlayerIsHearingOthersThroughWalkieTalkie(PlayerControllerB playerScript = null) => false;

        /// <summary>The owner's frame moves the controller by the forces pushing the player this frame.</summary>
        private void Update()
        {
            if (IsOwner && isPlayerControlled && !isPlayerDead && thisController && externalForces != Vector3.zero)
                thisController.Move(externalForces * Time.deltaTime);
            externalForces = Vector3.zero;
        }
        private void PlayFootstepSound() { }
        private void PlayFootstepServer() => PlayFootstepSound();
        private void PlayFootstepLocal() => PlayFootstepSound();
        /// <summary>
        /// This is empty here, so Jump never lifts the player.
        /// </summary>
        private void Jump_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
        private void ActivateItem_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (context.performed && CanUseItem()) currentlyHeldObjectServer.UseItemOnClient(true);
        }
        /// <summary>Releasing use: a hold-to-use item hears the button go up.</summary>
        private void ActivateItem_canceled(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (CanUseItem() && currentlyHeldObjectServer.itemProperties.holdButtonUse) currentlyHeldObjectServer.UseItemOnClient(false);
        }
        private void OnControllerColliderHit(ControllerColliderHit hit) { }
        /// <summary>
        /// This is empty here, so the interact key never grabs anything. A grab arrives only
        /// through GrabObjectServerRpc or GrabObjectClientRpc.
        /// </summary>
        private void Interact_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
        private void Crouch_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) => Crouch(!isCrouching);
        private void Discard_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) => DiscardHeldObject();
        private void InspectItem_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
        private void ScrollMouse_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
        private void UseUtilitySlot_performed(UnityEngine.InputSystem.InputAction.CallbackContext context) { }
        private void ClickHoldInteraction() { }
        private bool CanUseItem() => isPlayerControlled && !isPlayerDead && currentlyHeldObjectServer != null;
        private bool CheckConditionsForEmote() => isPlayerControlled && !isPlayerDead && !isHoldingObject;
        private void SetHoverTipAndCurrentInteractTrigger() { }
        private void LateUpdate() { }

        private Vector3 walkForce;
        private bool inputHoldingSprint;
        private float sprintMultiplier = 1f;
        private void CalculateGroundNormal() { }

        /// <summary>Makes the given slot the held one; the item that was in hand goes into the pocket.</summary>
        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            var previous = currentlyHeldObjectServer;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            currentItemSlot = slot;
            currentlyHeldObjectServer = currentlyHeldObject = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
            if (previous != null && previous != currentlyHeldObjectServer) { previous.isPocketed = true; previous.PocketItem(); }
            if (isHoldingObject) currentlyHeldObjectServer.isPocketed = false;
        }

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null) =>
            playerBodyAnimator?.SetBool("Grab", setTrue);

        /// <summary>
        /// Returns the lowest empty slot, or -1 when all four are full. The game's version tries
        /// currentItemSlot first.
        /// </summary>
        private int FirstEmptyItemSlot() => Array.IndexOf(ItemSlots, null);

        private void BeginGrabObject() { }

        private System.Collections.IEnumerator GrabObject()
        {
            yield return null;
            carryWeight += currentlyHeldObjectServer.itemProperties.weight - 1f;
        }

        private void GrabObjectServerRpc(NetworkObjectReference grabbedObject) => GrabObjectClientRpc(true, grabbedObject);

        /// <summary>A validated grab puts the item in the first empty slot, in this player's hand and ownership, its physics off.</summary>
        private void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject item)) return;
            int slot = FirstEmptyItemSlot();
            if (slot < 0) return;
            var grabbed = item.GetComponent<GrabbableObject>();
            item.ChangeOwnership(OwnerClientId);
            grabbed.isHeld = true;
            grabbed.playerHeldBy = this;
            grabbed.parentObject = localItemHolder;
            grabbed.EnablePhysics(false);
            SwitchToItemSlot(slot, grabbed);
            grabbed.GrabItem();
            grabbed.EquipItem();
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
            if (currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.isHeld = false;
            currentlyHeldObjectServer.playerHeldBy = null;
            currentlyHeldObjectServer.EnablePhysics(true);
            SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, transform.position, currentlyHeldObjectServer);
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = currentlyHeldObject = null;
            isHoldingObject = false;
        }
    }
}

/// <summary>The host's generated input actions; src/ reads the movement map.</summary>
public class PlayerActions
{
    public MovementActions Movement = new MovementActions();

    public class MovementActions
    {
        public UnityEngine.InputSystem.InputAction ActivateItem = new UnityEngine.InputSystem.InputAction("ActivateItem", UnityEngine.InputSystem.InputActionType.Button);
        public UnityEngine.InputSystem.InputAction Jump = new UnityEngine.InputSystem.InputAction("Jump", UnityEngine.InputSystem.InputActionType.Button);
        public UnityEngine.InputSystem.InputAction Move = new UnityEngine.InputSystem.InputAction("Move");
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class ReverbPreset : ScriptableObject { }
