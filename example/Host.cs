// The example start: the host's part of loading the plug-in and starting a round, on the host's machine or as
// the crewmate's sees it, as the game and BepInEx would do it. It sets up what the game itself owns and runs the engine's frames; the plug-in does the rest.
using System;
using System.Linq;
using System.Reflection;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using PrzedmiotyKompanii;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CompanyItems.Example
{
    public static class Host
    {
        /// <summary>The game's layers, named before any plug-in loads.</summary>
        private static readonly (int layer, string name)[] Layers =
        {
            (0, "Default"), (3, "Player"), (6, "Props"), (8, "Room"), (11, "Colliders"), (12, "PhysicsObject"),
            (19, "Enemies"), (21, "MapHazards"), (22, "ScanNode"), (23, "EnemiesNotRendered"), (24, "MiscLevelGeometry"),
            (25, "Terrain"), (28, "Railing"), (30, "Vehicle")
        };

        /// <summary>
        /// Names the layers, sets up the vanilla metal sheet, walkie-talkie and boombox (the items are cloned from the sheet and boombox), loads the
        /// plug-in (its Awake runs) and starts the game's network manager, where the plug-in registers its items.
        /// </summary>
        public static CompanyItemsPlugin Start()
        {
            if (plugin) return plugin;
            // BepInEx keeps the settings under the game's folder.
            BepInEx.Paths.ConfigPath = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            foreach (var (layer, name) in Layers) LayerMask.SetLayerName(layer, name);
            var sheet = VanillaItem("MetalSheet", "Metal sheet", typeof(PhysicsProp));
            sheet.isScrap = true;
            sheet.weight = 1.2f;
            VanillaItem("WalkieTalkie", "Walkie-talkie", typeof(WalkieTalkie));
            var boombox = VanillaItem("Boombox", "Boombox", typeof(BoomboxItem));
            var speaker = boombox.spawnPrefab.AddComponent<AudioSource>();
            boombox.spawnPrefab.GetComponent<BoomboxItem>().boomboxAudio = speaker;

            plugin = new GameObject("BepInEx_Manager").AddComponent<CompanyItemsPlugin>();
            var manager = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            typeof(GameNetworkManager).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
            return plugin;
        }

        private static CompanyItemsPlugin plugin;

        /// <summary>A vanilla item: its prefab carries a NetworkObject, the item component, a collider on the props layer and a scan node.</summary>
        private static Item VanillaItem(string name, string itemName, Type component)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name;
            item.itemName = itemName;
            var prefab = new GameObject(name) { layer = 6 };
            prefab.AddComponent<NetworkObject>();
            ((GrabbableObject)prefab.AddComponent(component)).itemProperties = item;
            prefab.AddComponent<BoxCollider>().size = new Vector3(.4f, .4f, .4f);
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            prefab.AddComponent<MeshRenderer>();
            var scanNode = new GameObject("ScanNode") { layer = 22 };
            scanNode.transform.SetParent(prefab.transform, false);
            scanNode.AddComponent<ScanNodeProperties>().headerText = itemName;
            scanNode.AddComponent<BoxCollider>().isTrigger = true;
            prefab.MarkAsPrefab();
            item.spawnPrefab = prefab;
            return item;
        }

        /// <summary>The round the host starts: its players (this machine's and the other one's), the level's floor and the round's managers.</summary>
        public sealed class Round
        {
            public NetworkManager Network;
            public StartOfRound StartOfRound;
            public RoundManager RoundManager;
            public HUDManager Hud;
            public PlayerControllerB Local, Crewmate;
            public InputActionAsset Actions;
        }

        /// <summary>
        /// Starts a round as the game does: a Netcode host with a crewmate connected, the round with its item
        /// list, players and elevator, the round manager, the HUD, the sound manager, the player settings with their actions,
        /// and the level, landed, with a floor.
        /// </summary>
        public static Round StartRound(params Type[] insideEnemies) => StartRound(false, insideEnemies);

        /// <summary>
        /// The same round as the crewmate's machine sees it: a Netcode client (client 1) whose player is the local
        /// one and the host's the other; what the server spawned arrives as spawned objects, and the ship's items
        /// are the server's to load.
        /// </summary>
        public static Round StartCrewmateRound(params Type[] insideEnemies) => StartRound(true, insideEnemies);

        private static Round StartRound(bool asCrewmate, Type[] insideEnemies)
        {
            Start();
            // Loading the round's scene ends the last one: its network stops, its objects and the last level's creatures are gone.
            NetworkManager.Singleton?.Shutdown();
            foreach (var old in UnityEngine.Object.FindObjectsOfType<GameObject>())
                if (old && old.transform.parent == null && old != plugin.gameObject && !old.GetComponent<GameNetworkManager>()) UnityEngine.Object.Destroy(old);
            foreach (var type in Resources.FindObjectsOfTypeAll<EnemyType>()) { UnityEngine.Object.Destroy(type.enemyPrefab); UnityEngine.Object.Destroy(type); }
            var round = new Round();
            round.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (asCrewmate) round.Network.StartClient();
            else
            {
                round.Network.StartHost();
                round.Network.ConnectClient(1);
            }

            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = "41 Experimentation";
            level.sceneName = "Level1Experimentation";
            foreach (var enemy in insideEnemies) level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Creature(enemy), rarity = 10 });

            var start = Spawned<StartOfRound>("StartOfRound");
            StartOfRound.Instance = start;
            start.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            // The game's items first, then what LethalLib registered, in its order.
            var registered = Items.scrapItems.Select(s => s.item).Concat(Items.shopItems.Select(s => s.item)).Concat(Items.plainItems.Select(p => p.item)).ToList();
            start.allItemsList.itemsList.AddRange(Resources.FindObjectsOfTypeAll<Item>().Where(item => item.spawnPrefab && !registered.Contains(item)));
            start.allItemsList.itemsList.AddRange(registered);
            var ship = new GameObject("HangarShip");
            ship.transform.position = new Vector3(0f, 0f, -30f);
            start.elevatorTransform = ship.transform;
            start.propsContainer = new GameObject("PropsContainer").transform;
            start.playerSpawnPositions = Enumerable.Range(0, 4).Select(i => Child(ship.transform, "PlayerSpawn" + i, new Vector3(i * 1.5f - 2.25f, 0f, 2f))).ToArray();
            var room = new GameObject("ShipInnerRoomBounds").AddComponent<BoxCollider>();
            room.transform.position = ship.transform.position + Vector3.up * 2f;
            room.size = new Vector3(12f, 5f, 8f);
            room.isTrigger = true;
            start.shipBounds = start.shipInnerRoomBounds = room;
            start.voiceChatModule = new GameObject("DissonanceSetup").AddComponent<DissonanceComms>();
            start.currentLevel = level;
            UnityEngine.SceneManagement.SceneManager.LoadScene(level.sceneName, UnityEngine.SceneManagement.LoadSceneMode.Additive);
            start.inShipPhase = false;
            start.shipHasLanded = true;

            round.RoundManager = Spawned<RoundManager>("RoundManager");
            RoundManager.Instance = round.RoundManager;
            round.RoundManager.currentLevel = level;

            round.Hud = Spawned<HUDManager>("HUDManager");
            HUDManager.Instance = round.Hud;
            round.Hud.itemSlotIcons = Enumerable.Range(0, 4).Select(i => new GameObject("Slot" + i).AddComponent<Image>()).ToArray();
            round.Hud.itemOnlySlotIcon = new GameObject("ItemOnlySlot").AddComponent<Image>();
            round.Hud.holdingTwoHandedItem = new GameObject("HoldingTwoHandedItem").AddComponent<Image>();
            round.Hud.chatTextField = new GameObject("ChatTextField").AddComponent<TMP_InputField>();
            round.Hud.gameOverAnimator = new GameObject("GameOverScreen").AddComponent<Animator>();
            round.Hud.audioListenerLowPass = new GameObject("AudioListener").AddComponent<AudioLowPassFilter>();
            var hudCanvas = new GameObject("HUD", typeof(RectTransform)).AddComponent<Canvas>().transform;
            round.Hud.controlTipLines = Enumerable.Range(0, 4).Select(i =>
            {
                var line = new GameObject("ControlTip" + i, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                line.transform.SetParent(hudCanvas, false);
                return line;
            }).ToArray();

            SoundManager.Instance = new GameObject("SoundManager").AddComponent<SoundManager>();

            var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            IngamePlayerSettings.Instance = settings;
            settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
            round.Actions = settings.playerInput.actions = ScriptableObject.CreateInstance<InputActionAsset>();
            round.Actions.AddAction("ActivateItem");
            round.Actions.AddAction("Interact");

            var floor = new GameObject("Floor") { layer = 8 }.AddComponent<BoxCollider>();
            floor.transform.position = new Vector3(0f, -.5f, 0f);
            floor.size = new Vector3(200f, 1f, 200f);
            foreach (var spot in new[] { new Vector3(6f, 0f, 6f), new Vector3(-6f, 0f, 6f) })
                new GameObject("ScrapSpawn") { transform = { position = spot } }.AddComponent<RandomScrapSpawn>().itemSpawnRange = 2f;

            var host = Player(0, "Host", new Vector3(0f, 0f, 0f));
            var crewmate = Player(1, "Crewmate", new Vector3(3f, 0f, 0f));
            start.allPlayerScripts = new[] { host, crewmate };
            (round.Local, round.Crewmate) = asCrewmate ? (crewmate, host) : (host, crewmate);
            start.localPlayerController = round.Local;
            start.ClientPlayerList[0] = 0;
            start.ClientPlayerList[1] = 1;
            start.connectedPlayersAmount = 1;
            start.livingPlayers = 2;
            GameNetworkManager.Instance.localPlayerController = round.Local;
            GameNetworkManager.Instance.isHostingGame = !asCrewmate;
            round.StartOfRound = start;
            if (!asCrewmate) start.LoadShipGrabbableItems();
            return round;
        }

        /// <summary>
        /// A creature of the level as the game's assets have it: its type and a prefab with the AI, an animated
        /// skinned body whose walk clip calls a sound event and a footstep event, and its sound sources.
        /// </summary>
        private static EnemyType Creature(Type ai)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = type.enemyName = ai.Name;
            var prefab = new GameObject(ai.Name) { layer = 19 };
            prefab.AddComponent<NetworkObject>();
            var enemy = (EnemyAI)prefab.AddComponent(ai);
            enemy.enemyType = type;
            enemy.creatureSFX = prefab.AddComponent<AudioSource>();
            enemy.creatureVoice = prefab.AddComponent<AudioSource>();
            enemy.agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
            if (enemy is HoarderBugAI bug) bug.chitterSFX = new[] { AudioClip.Create("Chitter", 22050, 1, 44100, false) };
            var collider = prefab.AddComponent<BoxCollider>();
            collider.center = Vector3.up;
            collider.size = new Vector3(1f, 2f, 1f);
            var body = Child(prefab.transform, "AnimContainer", Vector3.zero).gameObject;
            enemy.creatureAnimator = body.AddComponent<Animator>();
            var walk = new AnimationClip { name = "Walk", length = 1f };
            walk.AddEvent(new AnimationEvent { functionName = "PlayAudio1", time = .2f });
            walk.AddEvent(new AnimationEvent { functionName = "PlayFootstep", time = .5f });
            enemy.creatureAnimator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { walk } };
            body.AddComponent<PlayAudioAnimationEvent>();
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = ai.Name };
            prefab.MarkAsPrefab();
            type.enemyPrefab = prefab;
            return type;
        }

        private static T Spawned<T>(string name) where T : NetworkBehaviour
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>();
            var component = go.AddComponent<T>();
            ServerSpawn(go.GetComponent<NetworkObject>());
            return component;
        }

        /// <summary>The server spawns the object for its owner; on the crewmate's machine, the server's spawn arrives.</summary>
        private static void ServerSpawn(NetworkObject networkObject, ulong owner = NetworkManager.ServerClientId)
        {
            if (NetworkManager.Singleton.IsServer) networkObject.SpawnWithOwnership(owner);
            else NetworkManager.Singleton.ReceiveSpawn(networkObject, owner);
        }

        /// <summary>A player as the game's prefab has it: controller, camera at the eyes, item holder, body and screen.</summary>
        private static PlayerControllerB Player(ulong client, string name, Vector3 position)
        {
            var go = new GameObject("Player" + client) { layer = 3 };
            go.transform.position = position;
            var networkObject = go.AddComponent<NetworkObject>();
            var player = go.AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.playerClientId = player.actualClientId = client;
            player.isPlayerControlled = true;
            player.isInsideFactory = true;
            player.thisController = go.AddComponent<CharacterController>();
            player.thisController.center = Vector3.up;
            player.thisController.isGrounded = true;
            player.playerBodyAnimator = go.AddComponent<Animator>();
            player.thisPlayerBody = go.transform;
            player.thisPlayerModel = Child(go.transform, "ScavengerModel", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            player.thisPlayerModelArms = Child(go.transform, "ScavengerModelArmsOnly", Vector3.up * 1.4f).gameObject.AddComponent<SkinnedMeshRenderer>();
            var eye = Child(go.transform, "PlayerEye", Vector3.up * 1.6f);
            player.playerEye = player.playerGlobalHead = eye;
            player.gameplayCamera = Child(eye, "MainCamera", Vector3.zero).gameObject.AddComponent<Camera>();
            player.localItemHolder = Child(player.gameplayCamera.transform, "LocalItemHolder", new Vector3(.3f, -.3f, .5f));
            player.serverItemHolder = Child(go.transform, "ServerItemHolder", new Vector3(.3f, 1.1f, .4f));
            player.itemAudio = go.AddComponent<AudioSource>();
            player.movementAudio = go.AddComponent<AudioSource>();
            player.currentVoiceChatAudioSource = Child(go.transform, "VoiceAudio", Vector3.up * 1.6f).gameObject.AddComponent<AudioSource>();
            player.quickMenuManager = go.AddComponent<QuickMenuManager>();
            foreach (var action in new[] { player.playerActions.Movement.ActivateItem, player.playerActions.Movement.Jump, player.playerActions.Movement.Move }) action.Enable();
            player.playerScreen = new GameObject("PlayerScreen" + client).AddComponent<Canvas>();
            player.cursorTip = player.playerScreen.gameObject.AddComponent<TextMeshProUGUI>();
            if (client == NetworkManager.Singleton.LocalClientId) StartOfRound.Instance.activeCamera = Camera.main = player.gameplayCamera;
            ServerSpawn(networkObject, client);
            return player;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        /// <summary>The engine's frames: each moves the clock on by the step and runs every behaviour's frame calls.</summary>
        public static void Frames(int count, float step = .05f)
        {
            for (int i = 0; i < count; i++) Time.Advance(step);
        }

        /// <summary>A map hazard the level spawns (a landmine or turret): its casing on the hazards layer, spawned.</summary>
        public static T Hazard<T>(Vector3 position) where T : NetworkBehaviour
        {
            var go = new GameObject(typeof(T).Name) { layer = 21, transform = { position = position } };
            var casing = go.AddComponent<BoxCollider>();
            casing.center = Vector3.up * .1f;
            casing.size = new Vector3(.6f, .2f, .6f);
            go.AddComponent<NetworkObject>();
            var hazard = go.AddComponent<T>();
            ServerSpawn(hazard.NetworkObject);
            return hazard;
        }

        /// <summary>The ship, where the host saves the items that lie in it.</summary>
        public static Vector3 ShipFloor => StartOfRound.Instance.elevatorTransform.position;

        /// <summary>Spawns the item at the position, as the level or the ship does.</summary>
        public static GrabbableObject Spawn(Item item, Vector3 position, int value = 0)
        {
            var prop = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity).GetComponent<GrabbableObject>();
            if (value > 0) prop.SetScrapValue(value);
            prop.isInShipRoom = prop.isInElevator = StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(position);
            ServerSpawn(prop.NetworkObject);
            return prop;
        }

        /// <summary>The player's look input: the camera turns to the point.</summary>
        public static void Aim(PlayerControllerB player, Vector3 point) =>
            player.gameplayCamera.transform.rotation = Quaternion.LookRotation(point - player.gameplayCamera.transform.position);

        /// <summary>The player picks the item up as the game's grab does: the server validates it, the player holds it.</summary>
        public static GrabbableObject Grab(PlayerControllerB player, GrabbableObject prop)
        {
            AccessTools.Method(typeof(PlayerControllerB), "GrabObjectServerRpc").Invoke(player, new object[] { new NetworkObjectReference(prop.NetworkObject) });
            return prop;
        }

        /// <summary>The game's slot switch (scrolling): the item in that slot is held.</summary>
        public static void SwitchSlot(PlayerControllerB player, int slot) =>
            AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot").Invoke(player, new object[] { slot, null });

        /// <summary>The game's input for interact: pressing calls Interact_performed; releasing lets the action go.</summary>
        public static void Interact(PlayerControllerB player, bool down = true)
        {
            var action = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact");
            action.control.Set(down);
            if (down) AccessTools.Method(typeof(PlayerControllerB), "Interact_performed").Invoke(player, new object[] { new InputAction.CallbackContext { action = action } });
        }

        /// <summary>The game's input for use: pressing calls ActivateItem_performed, releasing ActivateItem_canceled.</summary>
        public static void Use(PlayerControllerB player, bool down = true)
        {
            var action = IngamePlayerSettings.Instance.playerInput.actions.FindAction("ActivateItem");
            action.control.Set(down);
            player.playerActions.Movement.ActivateItem.control.Set(down);
            var context = new InputAction.CallbackContext { action = action };
            AccessTools.Method(typeof(PlayerControllerB), down ? "ActivateItem_performed" : "ActivateItem_canceled").Invoke(player, new object[] { context });
        }

        /// <summary>The texts the last frame drew on screen, one a line.</summary>
        public static string OnScreen => string.Join("\n", GUI.Shown);

        /// <summary>The registered item with this name.</summary>
        public static Item ItemNamed(string itemName) => StartOfRound.Instance.allItemsList.itemsList.First(item => item.itemName == itemName);

        public static void Main()
        {
            Start();
            Console.WriteLine("Scrap items:");
            foreach (var scrap in Items.scrapItems) Console.WriteLine("  " + scrap.item.itemName + " (spawn weight " + scrap.leveltypeRarity.Values.Sum() + ")");
            Console.WriteLine("Shop items:");
            foreach (var shop in Items.shopItems) Console.WriteLine("  " + shop.item.itemName + " (" + shop.price + ")");
            Console.WriteLine("Plain items:");
            foreach (var plain in Items.plainItems) Console.WriteLine("  " + plain.item.itemName);
            Console.WriteLine("Network prefabs: " + NetworkPrefabs.Registered.Count);
            Console.WriteLine("Patched methods:");
            foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.Name + "." + m.Name))
                Console.WriteLine("  " + method.DeclaringType?.Name + "." + method.Name);
            var round = StartRound();
            Frames(3);
            Console.WriteLine("Round started on " + round.StartOfRound.currentLevel.PlanetName + "; bound messages:");
            var messages = round.Network.CustomMessagingManager;
            foreach (var name in messages.RegisteredNames) Console.WriteLine("  " + name);
            round.Network.Shutdown();
            Frames(1);
            Console.WriteLine("Network shut down; bound messages left: " + messages.RegisteredNames.Count);
            // Closing the game destroys its objects, the plug-in's among them.
            UnityEngine.Object.Destroy(plugin.gameObject);
            Console.WriteLine("Game closed; the plug-in's patches " + (Harmony.HasAnyPatches(CompanyItemsPlugin.Id) ? "remain" : "are removed"));
        }
    }
}
