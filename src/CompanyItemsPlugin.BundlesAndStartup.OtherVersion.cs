/*
 * Configures a BepInEx plugin that registers a wand as ground scrap cloned from a vanilla
 * PhysicsProp item, builds its sounds, and packs scrap into bundles. AddToTape lets a player aim
 * at loose scrap one piece at a time; the third valid pick spawns one bundle prop worth the summed
 * value and despawns the three originals and the tape. Each bundle's contents live in a
 * BundleRecord, keyed by the Id kept in the prop's CrewGear.SaveData and saved per save slot as
 * one ES3 JSON string. LoadBundleRecords must run before records are read or issued; it reloads
 * only when the slot changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PrzedmiotyKompanii;

[BepInPlugin(Id, "Company Items", Version)]
[BepInDependency("evaisa.lethallib", "1.2.0")]
public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    internal const string Id = "galtavo.przedmiotykmp";
    internal const string Version = "0.3.6";
    internal const string WandPrefab = "GaltavoFireballWand";

    private static CompanyItemsPlugin instance;
    private Harmony harmony;
    private Item wand;
    private ConfigEntry<float> chargeSeconds;
    private ConfigEntry<float> blastRadius;
    private ConfigEntry<int> blastDamage;
    private ConfigEntry<float> wandBreakChance;
    private AudioClip chargeSound;
    private AudioClip launchSound;
    private AudioClip burstSound;
    private AudioClip shatterSound;
    /// <summary>
    /// The "/3/" and "/4/" segments keep the wand and gear message names distinct under the shared
    /// Id prefix.
    /// </summary>
    private const string InputMessage = Id + "/3/input";
    private const string EffectMessage = Id + "/3/effect";
    private const int InputSize = 21;
    private const int EffectSize = 41;
    private const float FlightSeconds = 2.6f;
    private const float Speed = 23f;
    private const float HitRadius = 0.16f;
    private int additionalHitLayers;
    private NetworkManager net;
    private StartOfRound round;
    private CustomMessagingManager messenger;
    private GrabbableObject localWand;
    private float localRequested;
    private float localStart;
    private float localDuration;
    private ulong shotSequence;
    private const int EnemyBlastForce = 10;
    private const float LethalPlayerRadius = 0.55f;
    private const float BurstLifetime = 1.4f;
    private Mesh gearBox, gearQuad, gearTube, gearRing;
    private Material gearMetal, gearPaper, gearRubber, gearYellow, gearSilver;
    private const string GearInputMessage = Id + "/4/gear-input";
    private const string GearEventMessage = Id + "/4/gear-event";
    private const int GearInputBytes = 21, GearEventBytes = 49;
    private const float GearEffectDuration = 60f;
    private const float ReceiptChargeSeconds = 1f;
    private float nextGearCheck, snapshotAt;
    private string gearNotice;
    private float gearNoticeUntil;
    private ulong chargingReceipt;
    private float receiptChargeStarted;
    private bool receiptHudActive;
    private const float PowerInterval = 1f / 3f, PowerSpeed = 65f, PowerLifetime = 1.1f, PowerRadius = 0.115f;
    private float localShotAt;
    private ulong powerSequence;
    private Material powerCore, powerGold, powerAmber;
    private Mesh powerFlame, powerWake;
    private Material bubblePink;
    private AudioClip powerCharge, powerPulse, gumPop;
    private ConfigEntry<int> naturalWeightPercent;
    private ConfigEntry<bool> bonusScrapEnabled;
    private ConfigEntry<int> bonusScrapChance;
    private bool bonusScrapRolled;
    private Mesh sphere;
    private Material ember, flame, core, smoke;
    private Mesh splinter;
    private Material staffMetal, staffBrass;
    private const float StaffFoot = -0.865f;
    private const float CrownExtension = 0.17f;
    private int formerShopIndex;
    /// <summary>
    /// ES3 key under which all bundle records of one save slot are written together as a single
    /// JSON string.
    /// </summary>
    private const string BundleSaveKey = Id + ".cargo.v1";
    /// <summary>
    /// Save file name whose records are currently held in bundleRecords; null forces the next
    /// LoadBundleRecords to read from disk.
    /// </summary>
    private string bundleSlot;
    /// <summary>
    /// Highest record Id loaded or issued for the current slot; new bundles take ++bundleSequence,
    /// so Ids start at 1 and never reuse a loaded one.
    /// </summary>
    private int bundleSequence;

    /// <summary>
    /// Clearing bundleSlot as well as the tables means the next load rereads the save even if the
    /// slot name is unchanged.
    /// </summary>
    private void ResetBundles()
    {
        tapeSelections.Clear();
        bundleRecords.Clear();
        bundleSlot = null;
        bundleSequence = 0;
    }

    private void LoadBundleRecords()
    {
        string slot = GameNetworkManager.Instance?.currentSaveFileName;
        // Returns with no work when there is no save file name, or when this slot is already
        // loaded, so callers can invoke it freely before every use.
        if (string.IsNullOrEmpty(slot) || bundleSlot == slot) return;
        bundleSlot = slot;
        // Records from a previously loaded slot are dropped before reading, so they cannot mix
        // into the new slot.
        bundleRecords.Clear();
        bundleSequence = 0;
        try
        {
            // The empty default makes a slot that never stored bundles load as an empty table.
            string json = ES3.Load(BundleSaveKey, slot, string.Empty);
            if (string.IsNullOrEmpty(json)) return;
            foreach (BundleRecord saved in JsonUtility.FromJson<BundleSave>(json)?.Bundles
                ?? Array.Empty<BundleRecord>())
                if (saved != null && saved.Id > 0 && saved.Items?.Length == 3)
                {
                    bundleRecords[saved.Id] = saved;
                    bundleSequence = Math.Max(bundleSequence, saved.Id);
                }
        }
        catch (Exception error)
        {
            // bundleSlot is already set, so a failed read is not retried for this slot; records
            // parsed before the failure stay loaded.
            Logger.LogError("Could not read saved scrap bundles. " + error);
        }
    }

    private void StoreBundleRecords()
    {
        // Loading first makes bundleSlot current; the whole table then overwrites the slot's
        // previous JSON value.
        LoadBundleRecords();
        if (string.IsNullOrEmpty(bundleSlot)) return;
        BundleSave save = new BundleSave { Bundles = bundleRecords.Values.ToArray() };
        ES3.Save(BundleSaveKey, JsonUtility.ToJson(save), bundleSlot);
    }

    private void ReloadBundle(GrabbableObject prop, CrewGear gear)
    {
        LoadBundleRecords();
        // gear.SaveData is the record Id; with no matching record the prop keeps its current
        // weight and display.
        if (!bundleRecords.TryGetValue(gear.SaveData, out BundleRecord record)) return;
        gear.PackedWeight = record.Weight;
        DrawBundleContents(gear, BundleIndices(record));
    }

    /// <summary>
    /// Matches on both the Item asset name and its prefab name; returns null when the item list is
    /// unavailable or nothing matches.
    /// </summary>
    private Item FindPackedItem(PackedItem saved)
    {
        List<Item> items = StartOfRound.Instance?.allItemsList?.itemsList;
        return items == null ? null : items.Find(item =>
            item && item.spawnPrefab && item.name == saved.Name
            && item.spawnPrefab.name == saved.Prefab);
    }

    /// <summary>
    /// Turns each packed entry into its index in allItemsList; an unresolved entry gives
    /// IndexOf(null) = -1, which DrawBundleContents skips, leaving that slot empty.
    /// </summary>
    private Vector3 BundleIndices(BundleRecord record)
    {
        List<Item> items = StartOfRound.Instance.allItemsList.itemsList;
        return new Vector3(items.IndexOf(FindPackedItem(record.Items[0])),
            items.IndexOf(FindPackedItem(record.Items[1])),
            items.IndexOf(FindPackedItem(record.Items[2])));
    }

    /// <summary>
    /// Accepts only a spawned, grabbable, active, one-handed scrap item with a spawn prefab and
    /// positive value that nobody holds or pockets and that is not the tape itself.
    /// </summary>
    private static bool CanPack(GrabbableObject item, GrabbableObject tape) =>
        item && item != tape && item.IsSpawned
        && item.grabbable && !item.deactivated && !item.isHeld && !item.isHeldByEnemy
        && !item.isPocketed && item.itemProperties && item.itemProperties.spawnPrefab
        && item.itemProperties.isScrap && !item.itemProperties.twoHanded
        && item.scrapValue > 0;

    /// <summary>
    /// Each call handles one aim ray: it validates the nearest item, adds it to this tape's
    /// selection, and packs once three distinct items are selected.
    /// </summary>
    private void AddToTape(PlayerControllerB player, GrabbableObject tape, Vector3 direction)
    {
        ulong clientId = player.actualClientId;
        Vector3 origin = player.gameplayCamera
            ? player.gameplayCamera.transform.position
            : player.transform.position + Vector3.up * 1.45f;
        // A camera more than 3 m from the body is ignored and the ray starts 1.45 m above the
        // player's position instead.
        if ((origin - player.transform.position).sqrMagnitude > 3f * 3f) origin =
            player.transform.position + Vector3.up * 1.45f;
        int mask = round.collidersAndRoomMaskAndDefault
            | additionalHitLayers | PickupMask(player);
        GrabbableObject target = null;
        // RaycastNonAlloc returns hits in no set order, so the loop below keeps the nearest one
        // within 4.5 m.
        int count = Physics.RaycastNonAlloc(origin, direction, hitBuffer, 4.5f, mask,
            QueryTriggerInteraction.Collide);
        float near = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hitBuffer[i];
            Collider collider = hit.collider;
            if (!collider || hit.distance >= near || collider.transform.IsChildOf(player.transform)
                    || collider.transform.IsChildOf(tape.transform)
                    || collider.GetComponent<ScanNodeProperties>())
                continue;
            GrabbableObject candidate = collider.GetComponentInParent<GrabbableObject>();
            // Triggers without a GrabbableObject are passed over, but a solid collider without one
            // still becomes the nearest hit with a null target, so a wall in front blocks
            // selection.
            if (collider.isTrigger && !candidate) continue;
            near = hit.distance;
            target = candidate;
        }
        if (!CanPack(target, tape))
        {
            NotifyGear(clientId, 5);
            return;
        }
        // A selection is kept per tape; if another client owned it, a fresh selection starts for
        // this client.
        if (!tapeSelections.TryGetValue(tape.NetworkObjectId, out TapeSelection selection)
                || selection.Owner != clientId)
            tapeSelections[tape.NetworkObjectId] = selection = new TapeSelection { Owner = clientId };
        // Prunes earlier picks that can no longer be packed or are more than 7 m from the player.
        selection.Objects.RemoveAll(objectId =>
        {
            GrabbableObject item = FindGearObject(objectId);
            return !CanPack(item, tape)
                || (item.transform.position - player.transform.position).sqrMagnitude > 7f * 7f;
        });
        ulong selectedId = target.NetworkObjectId;
        // Picking an already selected item sends code 11 and changes nothing.
        if (selection.Objects.Contains(selectedId))
        {
            NotifyGear(clientId, 11);
            return;
        }
        selection.Objects.Add(selectedId);
        if (selection.Objects.Count < 3)
        {
            // The first pick replies with code 6, the second with code 7.
            NotifyGear(clientId, selection.Objects.Count == 1 ? 6 : 7);
            return;
        }
        GrabbableObject[] objects = selection.Objects.Select(FindGearObject).ToArray();
        // Loading before ++bundleSequence keeps the new Id above every saved one; a failed check
        // below still consumes that Id.
        LoadBundleRecords();
        BundleRecord record = new BundleRecord
        {
            Id = ++bundleSequence,
            Weight = 1f,
            Items = new PackedItem[3]
        };
        for (int i = 0; i < objects.Length; i++)
        {
            GrabbableObject item = objects[i];
            // All three items are rechecked at pack time; any failure clears the whole selection
            // so the player starts over.
            if (!CanPack(item, tape) || (item.transform.position - player.transform.position).sqrMagnitude > 7f * 7f)
            {
                selection.Objects.Clear();
                NotifyGear(clientId, 9);
                return;
            }
            // Base weight is 1 and each item adds only its weight above 1. Example: weights 1.2,
            // 1.0 and 1.35 give 1 + 0.2 + 0 + 0.35 = 1.55.
            record.Weight += Mathf.Max(0f, item.itemProperties.weight - 1f);
            record.Items[i] = new PackedItem
            {
                Name = item.itemProperties.name,
                Prefab = item.itemProperties.spawnPrefab.name,
                Value = item.scrapValue
            };
        }
        GrabbableObject bundle;
        try
        {
            // The bundle appears 0.18 m above the last picked item, takes its ship and factory
            // flags, and is worth the three values summed, e.g. 40 + 25 + 60 = 125.
            bundle = SpawnLooseGear(gearItems[Gear.Bundle],
                target.transform.position + Vector3.up * 0.18f, target.isInShipRoom,
                target.isInFactory, record.Items.Sum(entry => entry.Value), record.Id);
        }
        catch (Exception error)
        {
            // On spawn failure nothing has been despawned and no record is stored, so the three
            // items stay in the world.
            selection.Objects.Clear();
            Logger.LogError("Could not bundle the three items. " + error);
            NotifyGear(clientId, 0);
            return;
        }
        // The record is kept only after the bundle exists, and the originals and tape are
        // despawned only after that point.
        bundleRecords[record.Id] = record;
        GearOf(bundle).PackedWeight = record.Weight;
        foreach (GrabbableObject item in objects) item.NetworkObject.Despawn();
        tapeSelections.Remove(tape.NetworkObjectId);
        tape.NetworkObject.Despawn();
        // The event carries the content indices as a Vector3 and the packed weight in its x
        // component.
        PublishGear(GearEvent.Packed, bundle.NetworkObjectId, 0UL, bundle.scrapValue,
            record.Id, BundleIndices(record),
            new Vector3(record.Weight, 0f, 0f));
        NotifyGear(clientId, 8);
        PlayOneShot(shatterSound, bundle.transform.position, 0.35f, 9f);
    }

    private GrabbableObject SpawnLooseGear(Item definition, Vector3 position, bool ship,
        bool inside, int value, int saveData)
    {
        // Items spawned in the ship are parented to the elevator transform.
        GameObject pickup = UnityEngine.Object.Instantiate(definition.spawnPrefab, position,
            Quaternion.Euler(definition.restingRotation), ship ? round.elevatorTransform : null);
        GrabbableObject tool = pickup.GetComponent<GrabbableObject>();
        try
        {
            tool.isInShipRoom = ship;
            tool.isInElevator = ship;
            tool.isInFactory = inside;
            tool.SetScrapValue(value);
            if (definition.requiresBattery) tool.insertedBattery = new Battery(false, 1f);
            // Bundles skip LoadItemSaveData; their saveData goes only to CrewGear.SaveData, where
            // it is read as the record Id.
            if (definition.saveItemVariable && definition != gearItems[Gear.Bundle])
                tool.LoadItemSaveData(saveData);
            CrewGear gear = GearOf(tool);
            if (gear) gear.SaveData = saveData;
            tool.NetworkObject.Spawn();
            return tool;
        }
        catch
        {
            // Any failure removes the half-made object, despawning it if already networked, then
            // rethrows so the caller can report it.
            if (tool && tool.IsSpawned) tool.NetworkObject.Despawn();
            else Destroy(pickup);
            throw;
        }
    }

    private void SetGearValue(GrabbableObject prop, int value, int saveData, Vector3 extras,
        Vector3 models)
    {
        // A value of zero or less keeps the prop's current scrap value.
        if (value > 0) prop.SetScrapValue(value);
        CrewGear gear = GearOf(prop);
        if (!gear) return;
        gear.SaveData = saveData;
        if (gear.Kind == Gear.Bundle)
        {
            // Weights below 1 are ignored because every packed weight starts at 1.
            if (extras.x >= 1f) gear.PackedWeight = extras.x;
            DrawBundleContents(gear, models);
        }
    }

    private void DrawBundleContents(CrewGear gear, Vector3 models)
    {
        // Skips rebuilding when the same indices are already drawn.
        if (gear.PackedModels == models && gear.HasPackedModels) return;
        List<Item> items = StartOfRound.Instance?.allItemsList?.itemsList;
        if (items == null) return;
        if (gear.Display) Destroy(gear.Display);
        gear.PackedModels = models;
        gear.HasPackedModels = true;
        gear.Display = new GameObject("Zawartość paczki");
        gear.Display.transform.SetParent(gear.transform, false);
        for (int i = 0; i < 3; i++)
        {
            // Each vector component is an item list index; -1 or out-of-range indices leave that
            // position empty.
            int index = (int)models[i];
            if (index < 0 || index >= items.Count || !items[index] || !items[index].spawnPrefab)
                continue;
            // Uses the first MeshRenderer, inactive ones included, whose MeshFilter has a shared
            // mesh.
            MeshRenderer source = items[index].spawnPrefab.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(candidate => candidate
                    && candidate.GetComponent<MeshFilter>()?.sharedMesh);
            if (!source) continue;
            Mesh sourceMesh = source.GetComponent<MeshFilter>().sharedMesh;
            Bounds bounds = sourceMesh.bounds;
            // Fits the mesh's largest side to 0.24 m; a 0.6 m side gives scale 0.4. The 0.001
            // floor avoids dividing by a zero-size mesh.
            float scale = 0.24f / Mathf.Max(0.001f, Mathf.Max(bounds.size.x,
                Mathf.Max(bounds.size.y, bounds.size.z)));
            Transform holder = new GameObject("Złożony złom").transform;
            holder.SetParent(gear.Display.transform, false);
            // Places the three models at x = -0.17, 0 and 0.17, with the middle one pushed back
            // 0.055 m.
            holder.localPosition = new Vector3((i - 1) * 0.17f, 0.17f, i % 2 * -0.055f);
            holder.localRotation = Quaternion.Euler(13f + i * 19f, 31f * i, 21f - i * 16f);
            MeshRenderer render = Part("Widoczny przedmiot", holder, sourceMesh,
                source.sharedMaterial ? source.sharedMaterial : gearMetal,
                -bounds.center * scale, Vector3.one * scale).GetComponent<MeshRenderer>();
            // Copies every material so multi-material meshes render as in the source prefab.
            render.sharedMaterials = source.sharedMaterials;
        }
    }

    private static float CarryWeight(GrabbableObject item)
    {
        CrewGear gear = GearOf(item);
        // A bundle with a recorded packed weight uses it; every other item uses its Item weight.
        return gear && gear.Kind == Gear.Bundle && gear.PackedWeight >= 1f
            ? gear.PackedWeight : item.itemProperties.weight;
    }

    private static PlayerControllerB LocalPlayer =>
        GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;

    private void Awake()
    {
        instance = this;
        BindScrapSpawning();
        // The header check runs before the Bind calls below.
        bool migrate = HasOldConfig();
        chargeSeconds = Config.Bind("Fireball Wand", "CzasLadowania", 5f,
            new ConfigDescription("Seconds to fully charge the wand. Set by the host.", new AcceptableValueRange<float>(1f, 12f)));
        blastRadius = Config.Bind("Fireball Wand", "PromienWybuchu", 11f,
            new ConfigDescription("Blast radius in meters. Set by the host.", new AcceptableValueRange<float>(1f, 22f)));
        // Only a config flagged by HasOldConfig that still holds 5.5 has its radius raised to 11.
        if (migrate && Mathf.Approximately(blastRadius.Value, 5.5f)) blastRadius.Value = 11f;
        blastDamage = Config.Bind("Fireball Wand", "Obrazenia", 65,
            new ConfigDescription("Damage to players within the blast radius. Set by the host.", new AcceptableValueRange<int>(1, 100)));
        wandBreakChance = Config.Bind("Fireball Wand", "SzansaRozpadu", 0.5f,
            new ConfigDescription("Chance of the wand breaking after each shot. Set by the host.", new AcceptableValueRange<float>(0f, 1f)));
        // These layers are added to the round's collider mask for the aim rays.
        additionalHitLayers = LayerMask.GetMask("Enemies", "EnemiesNotRendered",
            "Props", "PhysicsObject", "Terrain", "MiscLevelGeometry", "MapHazards",
            "Railing", "Vehicle");
        LoadSounds();
        LoadGearSounds();
        harmony = new Harmony(Id);
        // Patches are applied last, after config, layers and sounds are ready.
        harmony.PatchAll();
    }

    /// <summary>
    /// True only when the config file exists and its first line ends with one of the two listed
    /// suffixes; IO and permission errors count as false.
    /// </summary>
    private bool HasOldConfig()
    {
        try
        {
            if (!File.Exists(Config.ConfigFilePath)) return false;
            string header = File.ReadLines(Config.ConfigFilePath).FirstOrDefault();
            return header != null && (header.EndsWith(" v0.1.0") || header.EndsWith(" v0.1.1"));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private void OnDestroy()
    {
        ResetSession();
        harmony?.UnpatchSelf();
        instance = null;
    }

    private void RegisterItems()
    {
        // Returns early once the wand exists, so repeated calls register nothing twice.
        if (wand) return;
        // The template is the first loaded MetalSheet item whose prefab carries a PhysicsProp.
        Item ruler = Resources.FindObjectsOfTypeAll<Item>()
            .FirstOrDefault(item => item && item.name == "MetalSheet" && item.spawnPrefab
                && item.spawnPrefab.GetComponent<PhysicsProp>());
        if (!ruler)
        {
            Logger.LogError("Could not find the vanilla PhysicsProp template for the wand.");
            return;
        }

        GameObject prefab = NetworkPrefabs.CloneNetworkPrefab(ruler.spawnPrefab, WandPrefab);
        prefab.transform.localScale = Vector3.one;

        // Instantiating the Item copies the template asset, so the settings below leave MetalSheet
        // itself unchanged.
        wand = Instantiate(ruler);
        wand.name = WandPrefab;
        wand.itemName = "Fireball Wand";
        wand.spawnPrefab = prefab;
        wand.creditsWorth = 0;
        wand.isScrap = true;
        wand.minValue = 58;
        wand.maxValue = 95;
        wand.itemSpawnsOnGround = true;
        wand.requiresBattery = false;
        wand.weight = 1.025f;
        wand.twoHanded = false;
        wand.twoHandedAnimation = false;
        wand.canBeGrabbedBeforeGameStart = true;
        wand.holdButtonUse = true;
        wand.syncUseFunction = false;
        wand.usableInSpecialAnimations = false;
        wand.verticalOffset = 0.065f;
        wand.restingRotation = Vector3.zero;
        wand.rotationOffset = new Vector3(-42.05f, 136.53f, 132.35f);
        wand.positionOffset = new Vector3(0.039f, -0.032f, 0.029f);
        wand.meshVariants = Array.Empty<Mesh>();
        wand.materialVariants = Array.Empty<Material>();
        wand.toolTips = new[] { "Charge fireball : [Hold LMB]" };

        GrabbableObject script = prefab.GetComponent<PhysicsProp>();
        script.itemProperties = wand;
        script.grabbable = true;
        prefab.tag = "PhysicsProp";
        CreateWandModel(prefab);
        prefab.AddComponent<WandPose>();

        // Stores the shop item count taken before RegisterGear runs.
        formerShopIndex = Items.shopItems.Count;
        RegisterGear(ruler);
        RegisterWorldScrap(wand, 5);
        Logger.LogInfo("Registered the Fireball Wand as expedition scrap.");
    }

    /// <summary>
    /// Compares Item references, so only props using this plugin's wand asset count.
    /// </summary>
    private bool IsWand(GrabbableObject item) => item && wand
        && item.itemProperties == wand;

    /// <summary>
    /// Returns the wand only for a living, controlled, non-morph player whose held wand is spawned,
    /// not pocketed, and owned by that player's client.
    /// </summary>
    private GrabbableObject HeldWand(PlayerControllerB player)
    {
        if (!player || !player.isPlayerControlled || player.isPlayerDead
                || !player.isHoldingObject || IsMorphPlayer(player))
            return null;
        GrabbableObject item = player.currentlyHeldObjectServer;
        return IsWand(item) && item.IsSpawned && !item.isPocketed
                && item.OwnerClientId == player.actualClientId
            ? item
            : null;
    }

    private void LoadSounds()
    {
        string path = Path.Combine(Paths.ConfigPath, "PrzedmiotyKompanii",
            "I_CAST_FIREBALL.wav");
        // A WAV in the plugin's config folder replaces the synthesized charge sound; if it is
        // missing or fails to load, the synthesized version is used.
        if (File.Exists(path))
            try { chargeSound = ReadWav(path); }
            catch (Exception error) { Logger.LogWarning("Could not load I_CAST_FIREBALL.wav. "
                + error.Message); }
        if (!chargeSound)
            chargeSound = Synth("Narastanie zaklęcia", 5f, (t, p, noise) =>
            {
                float bowl = Mathf.Sin(6.283f * (62f * t + 18f * t * t));
                float spark = Mathf.Sin(6.283f * (164f * t + 13f * t * t))
                    * Mathf.Sin(6.283f * (2f * t + t * t));
                // sin(p·π) fades the sound in and out, while 0.2 + 0.8p makes it louder as it
                // plays.
                return (bowl * 0.18f + spark * 0.1f + noise * 0.015f)
                    * Mathf.Sin(p * Mathf.PI) * (0.2f + 0.8f * p);
            });
        launchSound = Synth("Wystrzał Fireballa", 0.32f, (t, p, noise) =>
        {
            float body = Mathf.Sin(6.283f * (155f * t - 110f * t * t));
            return (noise * (0.34f - 0.16f * p) + 0.11f * body) * Mathf.Sin(p * Mathf.PI) * (1f - p);
        });
        burstSound = Synth("Wybuch Fireballa", 0.72f, (t, p, noise) =>
        {
            float boom = Mathf.Sin(6.283f * (75f * t - 30f * t * t));
            return (noise * 0.32f + 0.43f * boom) * Mathf.Min(1f, t * 170f) * Mathf.Pow(1f - p, 3f);
        });
        shatterSound = Synth("Trzask kostura", 0.33f, (t, p, noise) =>
        {
            float spark = Mathf.Sin(6.283f * t * 1470f);
            return (noise * 0.40f + 0.13f * spark) * Mathf.Exp(-16f * t) * Mathf.Min(1f, 570f * t);
        });
    }

    /// <summary>
    /// Builds a mono 22,050 Hz clip: sample gets time in seconds, progress from 0 to 1, and noise
    /// in [-1, 1). The fixed seed 210 makes every clip identical on each run. Example: 0.32 s gives
    /// ceil(7056) = 7056 frames.
    /// </summary>
    private static AudioClip Synth(string title, float length, System.Func<float, float, float, float> sample)
    {
        int frames = Mathf.CeilToInt(length * 22050f);
        float[] data = new float[frames];
        System.Random random = new System.Random(210);
        for (int i = 0; i < frames; i++) data[i] =
            sample(i / 22050f, (float)i / frames, (float)(random.NextDouble() * 2d - 1d));
        AudioClip clip = AudioClip.Create(title, frames, 1, 22050, false);
        clip.SetData(data, 0);
        return clip;
    }
}
