// Stand-in for the host game's round, HUD, network and terminal classes (Assembly-CSharp). They hold
// the state src/ reads and writes; the game's own logic is not rebuilt beyond the ship's save and load,
// the chat and the ship reaching orbit.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    /// <summary>The server's load of the saved ship: each saved item spawns in the ship with its value and its saved data.</summary>
    public void LoadShipGrabbableItems()
    {
        string slot = GameNetworkManager.Instance.currentSaveFileName;
        if (!ES3.KeyExists("shipGrabbableItemIDs", slot)) return;
        int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", slot);
        float[][] positions = ES3.Load("shipGrabbableItemPos", slot, new float[ids.Length][]);
        int[] values = ES3.Load("shipScrapValues", slot, Array.Empty<int>()), data = ES3.Load("shipItemSaveData", slot, Array.Empty<int>());
        int nextValue = 0, nextData = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            Item item = allItemsList.itemsList[ids[i]];
            Vector3 position = positions[i] is { Length: 3 } p ? new Vector3(p[0], p[1], p[2]) : elevatorTransform.position;
            var prop = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity, elevatorTransform).GetComponent<GrabbableObject>();
            prop.isInShipRoom = prop.isInElevator = true;
            prop.scrapPersistedThroughRounds = true;
            if (item.isScrap && nextValue < values.Length) prop.SetScrapValue(values[nextValue++]);
            if (item.saveItemVariable && nextData < data.Length) prop.LoadItemSaveData(data[nextData++]);
            prop.NetworkObject.Spawn();
        }
    }
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public PlayerControllerB localPlayerController;
    public Transform elevatorTransform;
    public Transform propsContainer;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public int currentLevelID;
    public SelectableLevel currentLevel;
    public int connectedPlayersAmount;
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public int collidersRoomMaskDefaultAndPlayers = 1 | 1 << 3 | 1 << 8 | 1 << 11;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public Collider shipBounds, shipInnerRoomBounds;
    public Transform[] playerSpawnPositions = Array.Empty<Transform>();
    public Camera activeCamera;
    public Dissonance.DissonanceComms voiceChatModule;
    public bool allPlayersDead, isChallengeFile;
    public int livingPlayers, currentShipItemCount, randomMapSeed;

    public void SwitchCamera(Camera newCamera) => activeCamera = newCamera;
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { }
    public void UpdatePlayerVoiceEffects() { }
    public void SendChangedWeightEvent() { }

    /// <summary>The ship is off the moon and in orbit.</summary>
    public void ShipHasLeft()
    {
        shipIsLeaving = shipHasLanded = false;
        inShipPhase = true;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public int scrapCollectedInLevel;
    public System.Random LevelRandom = new System.Random();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public SelectableLevel currentLevel;
    public UnityEngine.AI.NavMeshHit navHit;
    public float scrapValueMultiplier = 1f;

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    /// <summary>Spawns the type's prefab at the position, facing yRot, and counts it among the level's enemies.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject spawned = UnityEngine.Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var networkObject = spawned.GetComponent<NetworkObject>();
        networkObject.Spawn(true);
        if (spawned.TryGetComponent(out EnemyAI enemy)) SpawnedEnemies.Add(enemy);
        return new NetworkObjectReference(networkObject);
    }

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        LevelRandom = new System.Random(randomSeed);
    }

    public System.Collections.IEnumerator waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        yield return null;
        for (int i = 0; i < spawnedScrap.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out NetworkObject scrap) && scrap.TryGetComponent(out GrabbableObject item)) item.SetScrapValue(scrapValues[i]);
        }
    }

    /// <summary>A point within radius of pos, horizontally, dropped onto the floor below when there is one.</summary>
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, UnityEngine.AI.NavMeshHit navHit, System.Random randomSeed, int layerMask = -1, float verticalScale = 1f)
    {
        Vector3 point = pos + new Vector3((float)(randomSeed.NextDouble() * 2 - 1) * radius, 0f, (float)(randomSeed.NextDouble() * 2 - 1) * radius);
        return UnityEngine.AI.NavMesh.SamplePosition(point, out navHit, radius * verticalScale + 1f, layerMask) ? navHit.position : pos;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    private void Start() => Instance = this;

    /// <summary>The host's save of the items in the ship: catalogue ids, positions, scrap values and each item's saved data.</summary>
    public void SaveItemsInShip()
    {
        var catalog = StartOfRound.Instance.allItemsList.itemsList;
        var items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(item => item.isInShipRoom && item.itemProperties && !item.deactivated && catalog.Contains(item.itemProperties)).ToArray();
        ES3.Save("shipGrabbableItemIDs", Array.ConvertAll(items, item => catalog.IndexOf(item.itemProperties)), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", Array.ConvertAll(items, item => new[] { item.transform.position.x, item.transform.position.y, item.transform.position.z }), currentSaveFileName);
        ES3.Save("shipScrapValues", Array.ConvertAll(Array.FindAll(items, item => item.itemProperties.isScrap), item => item.scrapValue), currentSaveFileName);
        ES3.Save("shipItemSaveData", Array.ConvertAll(Array.FindAll(items, item => item.itemProperties.saveItemVariable), item => item.GetItemDataToSave()), currentSaveFileName);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    /// <summary>The chat as every machine shows it.</summary>
    public readonly List<string> ChatMessages = new List<string>();
    /// <summary>
    /// This stub adds the raw text to the list at once on the calling machine and ignores playerId;
    /// as a ServerRpc in the game, the call instead runs on the server.
    /// </summary>
    public void AddPlayerChatMessageServerRpc(string chatMessage, int playerId) => ChatMessages.Add(chatMessage);
    /// <summary>The chat key opens the local player's chat box.</summary>
    private void EnableChat_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        var local = GameNetworkManager.Instance.localPlayerController;
        if (local && !local.isPlayerDead) local.isTypingChat = true;
    }
    /// <summary>Submitting sends what the chat box holds and closes it.</summary>
    private void SubmitChat_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        var local = GameNetworkManager.Instance.localPlayerController;
        if (!local || !local.isTypingChat) return;
        local.isTypingChat = false;
        if (chatTextField && !string.IsNullOrEmpty(chatTextField.text)) AddPlayerChatMessageServerRpc(chatTextField.text, (int)local.playerClientId);
    }
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) { }
    public void ShakeCamera(ScreenShakeType shakeType) { }
    public TMPro.TextMeshProUGUI[] controlTipLines = Array.Empty<TMPro.TextMeshProUGUI>();
    public TMPro.TMP_InputField chatTextField;
    public UnityEngine.UI.Image[] itemSlotIcons = Array.Empty<UnityEngine.UI.Image>();
    public UnityEngine.UI.Image itemOnlySlotIcon, holdingTwoHandedItem;
    public Animator gameOverAnimator;
    public AudioLowPassFilter audioListenerLowPass;
    public float cadaverFilter;
    public bool setUnderwaterFilter;
    public void ClearControlTips() { foreach (var line in controlTipLines) if (line) line.text = ""; }
    public void HideHUD(bool hide) { }
    public void RemoveSpectateUI() { }
    public void UpdateBoxesSpectateUI() { }
    public void SetCracksOnVisor(float playerHealth) { }
    public void SetNearDepthOfFieldEnabled(bool enabled) { }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
}

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class Terminal : NetworkBehaviour
{
    private void Awake() { }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; set; }
    public UnityEngine.InputSystem.PlayerInput playerInput;
}
