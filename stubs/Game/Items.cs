// Stand-in for the host game's item classes (Assembly-CSharp): Item, GrabbableObject and its subclasses,
// AllItemsList and the scan node's properties. They hold the fields src/ reads and writes; the game's own
// item logic is not rebuilt.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Item data is held as plain fields. Grabbing, dropping and use go only through the virtual hooks,
/// which do nothing unless a subclass overrides them.
/// </summary>
public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public int creditsWorth;
    public float weight = 1f;
    public bool twoHanded, twoHandedAnimation, disallowUtilitySlot, itemSpawnsOnGround = true, usableInSpecialAnimations, automaticallySetUsingPower = true;
    public Material[] materialVariants = Array.Empty<Material>();
    public Mesh[] meshVariants = Array.Empty<Mesh>();
    public bool canBeGrabbedBeforeGameStart;
    public bool saveItemVariable;
    public Sprite itemIcon;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public float verticalOffset;
    public string[] toolTips = Array.Empty<string>();
    public bool requiresBattery;
    public bool holdButtonUse;
    public bool syncUseFunction;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool isInFactory = true;
    public bool heldByPlayerOnServer;
    public bool scrapPersistedThroughRounds;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public string customGrabTooltip;
    public bool isBeingUsed;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public float fallTime;
    public MeshRenderer mainObjectRenderer;
    public ScanNodeProperties scanNode => GetComponentInChildren<ScanNodeProperties>();
    public Battery insertedBattery;
    public float useCooldown;
    public bool isHeldByEnemy;

    public virtual void Start() { }
    /// <summary>
    /// This is empty here. The game's Update moves a dropped item down toward targetFloorPosition.
    /// </summary>
    public virtual void Update() { }
    /// <summary>
    /// This is empty here. The game's LateUpdate keeps a held item at its parentObject.
    /// </summary>
    public virtual void LateUpdate() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }
    public void ItemInteractLeftRightOnClient(bool right) => ItemInteractLeftRight(right);
    private void InteractLeftRightServerRpc(bool right) => ItemInteractLeftRightOnClient(right);
    public void UseItemOnClient(bool buttonDown = true) => ItemActivate(true, buttonDown);
    public override void OnDestroy() => base.OnDestroy();
    public virtual void EquipItem() { }
    public virtual void PocketItem() { }
    public virtual void DiscardItem() { }
    public void DiscardItemOnClient()
    {
        if (playerHeldBy) playerHeldBy.DiscardHeldObject();
        DiscardItem();
    }
    public virtual void GrabItem() { }
    public virtual void OnBroughtToShip() { }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }
    public virtual void SetControlTipsForItem() { }
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = scanNode;
        if (node != null) { node.scrapValue = setValueTo; node.subText = $"Value: ${setValueTo}"; }
    }
    public void EnablePhysics(bool enable) { foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = enable; }
    public void EnableItemMeshes(bool enable) { foreach (var r in GetComponentsInChildren<MeshRenderer>()) r.enabled = enable; }
}

public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class PhysicsProp : GrabbableObject { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
    public int nodeType;
}
