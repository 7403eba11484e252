/*
 * Lets a player tape three loose scrap items into one bundle, and also sets up the plugin at
 * startup. AddToTape casts a ray from the player's view and collects picks for each tape object in
 * tapeSelections. On the third valid pick it builds a BundleRecord, spawns the bundle with the
 * summed value and the record id as save data, and despawns the three items. Records are kept in
 * bundleRecords for one save slot at a time. They are loaded lazily with ES3 when the slot
 * changes, and redrawn from item-list indices through DrawBundleContents. Awake binds the host
 * settings, loads assets and applies the Harmony patches last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Random = System.Random;

namespace PrzedmiotyKompanii;

[BepInPlugin(Id, "Company Items", Version)]
[BepInDependency("evaisa.lethallib", "1.2.0")]
[BepInDependency("sunnobunno.YippeeMod", BepInDependency.DependencyFlags.SoftDependency)]
public sealed partial class CompanyItemsPlugin : BaseUnityPlugin {

	/// <summary>
	/// All bundle records of a slot are stored under this one ES3 key as a single JSON string.
	/// </summary>
	private const string BundleSaveKey = "galtavo.przedmiotykmp.cargo.v1";

	// The save slot being observed and the last bundle id used in it.
	private string bundleSlot;
	/// <summary>
	/// After a load this holds the largest saved Id, so the pre-increment in AddToTape gives an id
	/// not yet used in the slot.
	/// </summary>
	private int bundleSequence;

	/// <summary>
	/// Id is also the Harmony instance id and the prefix of the custom message names below.
	/// </summary>
	internal const string Id = "galtavo.przedmiotykmp", Version = "0.11.3", WandPrefab = "GaltavoFireballWand";
	private const string YippeeId = "sunnobunno.YippeeMod";
	private static CompanyItemsPlugin instance;
	private Harmony harmony;
	private Item wand;
	private ConfigEntry<float> chargeSeconds, blastRadius, wandBreakChance;
	private ConfigEntry<int> blastDamage;
	private ConfigEntry<Key> swapAcceptKey;
	private AudioClip recorderPing, swapSound, insuranceStamp, insuranceArrival;
	private Material swapEnamel, swapGreen;

	private const float EmployeeLifetime = 14f, InflateSeconds = .24f, DeflateSeconds = .52f, EmployeePulseSeconds = 1.45f;
	private NavMeshPath employeePath;
	private double nextEmployeeScan;
	private AudioClip bridgeOpening, bridgeImpact, clampLatch, decoyInflate, decoyCall, decoyDeflate;
	private int fieldPlacementLayers;
	private Material fieldOlive, fieldOrange, fieldRed, fieldLamp;
	private AudioClip chargeSound, launchSound, burstSound, shatterSound;

	private const string InputMessage = Id + "/3/input", EffectMessage = Id + "/3/effect";
	private const int InputSize = 21, EffectSize = 41;
	private const float FlightSeconds = 2.6f, Speed = 23f, HitRadius = .16f;
	private int additionalHitLayers;
	private NetworkManager net;
	private StartOfRound round;
	private CustomMessagingManager messenger;
	private GrabbableObject localWand;
	private float localRequested, localStart, localDuration;
	private ulong shotSequence;

	private const int EnemyBlastForce = 10;
	private const float LethalPlayerRadius = .55f;
	
	private const float BurstLifetime = 1.4f;
	private Material burstSmoke;
	private MaterialPropertyBlock smokeProperties;
	
	private const int FriendHealth = 50;
	
	private const ulong NoCorpse = ulong.MaxValue;
	/// <summary>
	/// Each flag is a distinct bit, so the values can be combined with OR.
	/// </summary>
	private const int FriendInterior = 1, FriendShipRoom = 2, FriendElevator = 4;
	private EnemyType dispatchMimic;
	private Material dispatchGreen, dispatchAmber;
	private AudioClip dispatchChime, dispatchStatic;
	private AudioClip[] gearCues;
	private AudioClip eyeClose;
	private Mesh gearBox, gearQuad, gearTube, gearRing;
	private Material gearMetal, gearPaper, gearRubber, gearYellow, gearSilver;
	private const string GearInputMessage = Id + "/7/gear-input";
	private const string GearEventMessage = Id + "/7/gear-event";
	private const int GearInputBytes = 21, GearEventBytes = 49;
	private const float GearEffectDuration = 60f, ReceiptChargeSeconds = 1f;
	private float nextGearCheck, snapshotAt;
	private string gearNotice;
	private float gearNoticeUntil;
	
	private ulong chargingReceipt;
	private float receiptChargeStarted;
	private bool receiptHudActive;

	private const float IncidentDuration = 60f;
	private float nextRecorderTick;
	private Material eyeEnamel, eyeIris, eyePupil, eyeIndicator;
	private const float BridgeDropSeconds = 1.25f, BridgeRaisedAngle = 66f, BridgeWidth = 1.05f, BridgeThickness = .12f;
	internal const int MinimumBridgeMeters = 2, DefaultBridgeMeters = 4, MaximumBridgeMeters = 40;
	private Transform bridgePreview;
	private Material bridgePreviewMaterial;
	private float nextBridgePreview;
	private ConfigEntry<Key> bridgeDialKey;
	private AudioClip bridgeDialClick;
	private float nextBridgeDialRepeat;
	private Mesh auraRibbon;
	private Material auraGold, auraWhite, palmGold, palmWhite, powerSleeve;
	private Texture2D auraEdges;
	/// <summary>
	/// One shot every third of a second.
	/// </summary>
	private const float PowerInterval = 1F / 3F, PowerSpeed = 65f, PowerLifetime = 1.1f, PowerRadius = .115f;
	private float localShotAt;
	private ulong powerSequence;
	private Material powerCore, powerGold, powerAmber;
	private Mesh powerWake;
	private Material bubblePink, bubbleViolet, mutagenDrops;
	private AudioClip powerCharge, powerPulse, powerImpact, gumPop, mutagenSplash;
	private ulong? markedScrap;
	private bool insuranceUsed;
	private Transform insuranceTag;
	private ulong? recoveredScrap;
	private Vector3 recoveryLocation;
	private Transform recoveryTray;
	private float recoveryUntil;
	private bool pendingRecoveryMove;
	private int pendingInsuranceNotice;
	private float insuranceNoticeAt;

	private ConfigEntry<int> naturalWeightPercent, bonusScrapChance, bonusScrapCount;
	private ConfigEntry<bool> bonusScrapEnabled;
	private bool bonusScrapRolled;
	private const float SwapRange = 25f, SwapOfferLifetime = 8f;
	private SwapRequest localSwapOffer;
	private int swapSequence;

	private const float SmileEnemySeconds = 60f, SmilePlayerSeconds = 8f, SmileSpeed = 29f, SmileFlightTime = .8f, SmileShotRadius = .082f;
	private ulong smileSequence;
	private Texture2D smileOverlay;
	private Material smilePaint, smileEdge;
	private AudioClip smilePop, smileImpact;
	private Material smileStickerMaterial;
	private const float EyeDuration = 60f, EyeRange = 40f;
	private const int EyeForce = 5;
	private const int OnShip = 1, Fired = 2;
	private ConfigEntry<Key> eyeFireKey;
	private InputAction eyeFireAction;
	private TextMeshProUGUI eyeControlTip;
	private SplitEyeView eyeView;
	private Material eyeLaser, eyeLaserCore;
	private AudioClip eyeLaserSound, eyeImpactSound;
	private Mesh sphere;
	private Material ember, flame, core;
	private Mesh splinter;
	private Material staffBrass;
	private const float StaffFoot = -.865f, CrownExtension = .17f;
	private int formerShopIndex;
	private ConfigEntry<int> maxZombieBites;

	private const ulong NoBrain = ulong.MaxValue;

	private const float BrainRemovalTime = 3f;

	private const float BiteTime = 2f, ZombieReach = 2.4f;
	private GearInput zombieProgress;
	private ulong zombieProgressSubject;
	private float zombieChargeStarted, zombieChargeDuration, nextZombieHeldUpdate;
	private AudioClip[] zombieGroans;

	/// <summary>
	/// Keyed by the tape's NetworkObjectId, so each tape holds at most one pending selection.
	/// </summary>
	private readonly Dictionary<ulong, TapeSelection> tapeSelections = new();
	/// <summary>
	/// Keyed by record Id, which is also the save data given to the spawned bundle; ReloadBundle
	/// looks records up by gear.SaveData.
	/// </summary>
	private readonly Dictionary<int, BundleRecord> bundleRecords = new();
	/// <summary>
	/// Shared buffer for the tape raycast; hits beyond 32 are dropped.
	/// </summary>
	private readonly RaycastHit[] hitBuffer = new RaycastHit[32];
	private readonly Dictionary<Gear, Item> gearItems = new();

	/// <summary>
	/// Reads the player's private pickup layer mask, which AddToTape ORs into its raycast mask.
	/// </summary>
	static readonly AccessTools.FieldRef<PlayerControllerB, int> PickupMask =
		AccessTools.FieldRefAccess<PlayerControllerB, int>("grabbableObjectsMask");

	/// <summary>
	/// Nulling bundleSlot makes the next LoadBundleRecords read from disk again, even for the same
	/// slot.
	/// </summary>
	private void ResetBundles() {
		tapeSelections.Clear();
		bundleRecords.Clear();
		bundleSlot = null;
		bundleSequence = 0;
	}

	/// <summary>
	/// Reads only when the slot name differs from bundleSlot, so records added since the last read
	/// survive repeated calls within one slot.
	/// </summary>
	private void LoadBundleRecords() {
		string slot = GameNetworkManager.Instance?.currentSaveFileName;
		// With no slot name, the records already in memory are left untouched.
		if (string.IsNullOrEmpty(slot) || bundleSlot == slot) return;
		// The slot is marked as read before the read is tried, so a read that throws is not
		// retried for this slot and keeps any records loaded before the error.
		bundleSlot = slot;
		bundleRecords.Clear();
		bundleSequence = 0;
		try {
			// A missing key returns the empty default, which leaves the slot with no records and a
			// sequence of 0.
			string json = ES3.Load<string>(BundleSaveKey, slot, string.Empty);
			if (string.IsNullOrEmpty(json)) return;
			BundleSave save = JsonUtility.FromJson<BundleSave>(json);
			foreach (BundleRecord record in save?.Bundles ?? System.Array.Empty<BundleRecord>()) {
				// Records with a non-positive Id or without exactly three items are skipped.
				if (record != null && record.Id > 0 && record.Items?.Length == 3) {
					bundleRecords[record.Id] = record;
					// Example: saved ids 2, 5 and 3 leave the sequence at 5, so the next bundle
					// gets 6.
					bundleSequence = Math.Max(bundleSequence, record.Id);
				}
			}
		} catch (Exception error) { Logger.LogError("Could not read saved scrap bundles. " + error); }
	}

	/// <summary>
	/// Loading first picks up a slot change before writing; the whole dictionary then overwrites
	/// the slot's key.
	/// </summary>
	private void StoreBundleRecords() {
		LoadBundleRecords();
		if (string.IsNullOrEmpty(bundleSlot)) return;
		BundleSave save = new() { Bundles = bundleRecords.Values.ToArray() };
		ES3.Save(BundleSaveKey, JsonUtility.ToJson(save), bundleSlot);
	}

	private void ReloadBundle(GrabbableObject prop, CrewGear gear) {
		LoadBundleRecords();
		// An unknown id leaves the bundle's weight and drawn contents unchanged.
		if (!bundleRecords.TryGetValue(gear.SaveData, out BundleRecord record)) return;
		gear.PackedWeight = record.Weight;
		DrawBundleContents(gear, BundleIndices(record));
	}

	// Matched by item name and prefab name together.
	private Item FindPackedItem(PackedItem saved) {
		// Returns null when the list is unavailable or no entry matches both names.
		var items = StartOfRound.Instance?.allItemsList?.itemsList;
		return items?.Find(item => item && item.spawnPrefab && item.name == saved.Name && item.spawnPrefab.name == saved.Prefab);
	}

	// Raw indices into the item list. -1 means the item was not found.
	private Vector3 BundleIndices(BundleRecord record) {
		// IndexOf(null) yields -1 for unmatched items. Example: matches at positions 4 and 17 plus
		// one unmatched item give (4, 17, -1). The indices travel as floats and DrawBundleContents
		// casts them back.
		var items = StartOfRound.Instance.allItemsList.itemsList;
		return new Vector3(
			items.IndexOf(FindPackedItem(record.Items[0])),
			items.IndexOf(FindPackedItem(record.Items[1])),
			items.IndexOf(FindPackedItem(record.Items[2])));
	}

	/// <summary>
	/// A null item fails the first test. Only spawned, loose, one-handed scrap with a positive
	/// value and no brain owner qualifies.
	/// </summary>
	private bool CanPack(GrabbableObject item, GrabbableObject tape) => item && item != tape && item.IsSpawned && item.grabbable
		&& !item.deactivated && !item.isHeld && !item.isHeldByEnemy && !item.isPocketed
		&& item.itemProperties && item.itemProperties.spawnPrefab && item.itemProperties.isScrap
		&& !item.itemProperties.twoHanded && item.scrapValue > 0 && BrainOwner(item) == null;

	/// <summary>
	/// Each call adds one pick to the tape's selection. The first two only play a cue and send a
	/// notice, and the third builds the bundle.
	/// </summary>
	private void AddToTape(PlayerControllerB player, GrabbableObject tape, Vector3 direction) {
		ulong playerId = player.actualClientId;
		Vector3 origin = player.gameplayCamera
			? player.gameplayCamera.transform.position
			: player.transform.position + Vector3.up * 1.45f;
		// An origin more than 3 m from the feet (squared distance 9) falls back to the feet plus
		// 1.45 m.
		if ((origin - player.transform.position).sqrMagnitude > 9f) origin = player.transform.position + Vector3.up * 1.45f;
		int mask = round.collidersAndRoomMaskAndDefault | additionalHitLayers | PickupMask(player);
		GrabbableObject item = null;
		// Triggers are included so that trigger colliders of items register. Triggers that do not
		// belong to an item are skipped below.
		int hits = Physics.RaycastNonAlloc(origin, direction, hitBuffer, 4.5f, mask, QueryTriggerInteraction.Collide);
		float closest = float.PositiveInfinity;
		for (int index = 0; index < hits; index++) {
			var hit = hitBuffer[index];
			var collider = hit.collider;
			// The buffer is not ordered by distance, so the nearest hit is tracked by hand. Hits
			// on the player, the tape or scan nodes are ignored.
			if (!collider || hit.distance >= closest || collider.transform.IsChildOf(player.transform) || collider.transform.IsChildOf(tape.transform) || collider.GetComponent<ScanNodeProperties>()) continue;
			var candidate = collider.GetComponentInParent<GrabbableObject>();
			if (collider.isTrigger && !candidate) continue;
			closest = hit.distance;
			// A nearer solid collider that is not an item sets item to null, so a wall in front
			// blocks the pick.
			item = candidate;
		}
		if (!CanPack(item, tape)) { NotifyGear(playerId, 5); return; }

		// A selection started by another player is replaced, which discards that player's picks.
		if (!tapeSelections.TryGetValue(tape.NetworkObjectId, out TapeSelection selection) || selection.Owner != playerId)
			tapeSelections[tape.NetworkObjectId] = selection = new() { Owner = playerId };
		// Earlier picks that can no longer be packed, or that are more than 7 m from the player,
		// are dropped before the new pick is counted.
		selection.Objects.RemoveAll(objectId => {
			var picked = FindGearObject(objectId);
			return !CanPack(picked, tape) || (picked.transform.position - player.transform.position).sqrMagnitude > 7f * 7f;
		});

		ulong itemId = item.NetworkObjectId;
		// Picking the same item twice sends a notice and leaves the selection as it was.
		if (selection.Objects.Contains(itemId)) { NotifyGear(playerId, 11); return; }
		selection.Objects.Add(itemId);
		if (selection.Objects.Count < 3) {
			PlayGearCue(GearCue.PeelTape, player, tape, 0);
			NotifyGear(playerId, selection.Objects.Count == 1 ? 6 : 7);
			return;
		}
		GrabbableObject[] objects = selection.Objects.Select(FindGearObject).ToArray();
		LoadBundleRecords();
		// The id is taken here, so a failure below leaves a gap in the sequence. Weight starts at
		// 1 and gains each item's weight above 1. Example: 1.05, 1.2 and 0.9 give 1 + 0.05 + 0.2 +
		// 0 = 1.25.
		BundleRecord record = new() { Id = ++bundleSequence, Weight = 1, Items = new PackedItem[3] };
		foreach (var picked in objects) {
			// This is the same 7 m limit (49 is 7 squared) as the pruning above. Any stale pick
			// clears the whole selection.
			if (!CanPack(picked, tape) || (picked.transform.position - player.transform.position).sqrMagnitude > 49f) {
				selection.Objects.Clear(); NotifyGear(playerId, 9); return;
			}
			record.Weight += Mathf.Max(0, picked.itemProperties.weight - 1);
		}
		for (int index = 0; index < objects.Length; index++) {
			var picked = objects[index];
			record.Items[index] = new PackedItem { Name = picked.itemProperties.name, Prefab = picked.itemProperties.spawnPrefab.name, Value = picked.scrapValue };
		}
		GrabbableObject bundle;
		try {
			// The bundle spawns 0.18 m above the last picked item and takes that item's ship and
			// factory flags. Example: values 40, 25 and 60 give a bundle worth 125.
			bundle = SpawnLooseGear(gearItems[Gear.Bundle], item.transform.position + Vector3.up * .18f, item.isInShipRoom, item.isInFactory, record.Items.Sum(entry => entry.Value), record.Id);
		} catch (Exception error) {
			// On failure the record is never stored and the three items stay in the world.
			selection.Objects.Clear();
			Logger.LogError("Could not bundle the three items. " + error);
			NotifyGear(playerId, 0);
			return;
		}
		// The record is stored only after a successful spawn. It is kept in memory here, and
		// StoreBundleRecords writes it.
		bundleRecords[record.Id] = record;
		GearOf(bundle).PackedWeight = record.Weight;

		// The items are despawned only after the bundle exists, so a failed spawn loses nothing.
		foreach (var picked in objects) picked.NetworkObject.Despawn();
		tapeSelections.Remove(tape.NetworkObjectId);
		MarkGearSpent(tape);
		// Clients receive the item indices and the packed weight in the x of the last vector;
		// SetGearValue applies that weight.
		PublishGear(GearEvent.Packed, bundle.NetworkObjectId, 0, bundle.scrapValue, record.Id, BundleIndices(record), new(record.Weight, 0, 0));
		NotifyGear(playerId, 8);
		PlayGearCue(GearCue.SealTape, player, bundle, 0);
	}

	/// <summary>
	/// Spawned items on the ship are parented to the elevator transform. If any setup step throws,
	/// the object is despawned or destroyed and the error is rethrown to the caller.
	/// </summary>
	GrabbableObject SpawnLooseGear(Item definition, Vector3 position, bool ship, bool inside, int value, int saveData) {
		var gameObject = Instantiate(definition.spawnPrefab, position, Quaternion.Euler(definition.restingRotation), ship ? round.elevatorTransform : null);
		var prop = gameObject.GetComponent<GrabbableObject>();
		try {
			prop.isInShipRoom = ship; prop.isInElevator = ship; prop.isInFactory = inside;
			prop.SetScrapValue(value);
			if (definition.requiresBattery) prop.insertedBattery = new(false, 1f);
			// A bundle skips LoadItemSaveData; its save data reaches it only through
			// SetSavedState.
			if (definition.saveItemVariable && definition != gearItems[Gear.Bundle]) prop.LoadItemSaveData(saveData);
			CrewGear gear = GearOf(prop);
			if (gear) gear.SetSavedState(saveData);
			prop.NetworkObject.Spawn(false);
			return prop;
		} catch {
			if (prop && prop.IsSpawned) prop.NetworkObject.Despawn();
			else Destroy(gameObject);
			throw;
		}
	}

	/// <summary>
	/// A value of zero or less keeps the current scrap value. Objects that are not bundles stop
	/// after their saved state is set.
	/// </summary>
	void SetGearValue(GrabbableObject prop, int value, int saveData, Vector3 extras, Vector3 models) {
		if (value > 0) prop.SetScrapValue(value);
		CrewGear gear = GearOf(prop);
		if (!gear) return;
		gear.SetSavedState(saveData);
		if (gear.Kind != Gear.Bundle) return;
		// A weight under 1 counts as not sent and leaves the current packed weight.
		if (extras.x >= 1) gear.PackedWeight = extras.x;
		DrawBundleContents(gear, models);
	}

	// Draws the packed items' models inside the bundle; an already-drawn set
	// is not rebuilt.
	void DrawBundleContents(CrewGear gear, Vector3 models) {
		// The flag keeps a first call with the same vector from being taken as already drawn.
		if (gear.PackedModels == models && gear.HasPackedModels) return;
		var items = StartOfRound.Instance?.allItemsList?.itemsList;
		// With no item list, nothing is marked as drawn, so a later call tries again.
		if (items == null) return;
		if (gear.Display) Destroy(gear.Display);
		gear.PackedModels = models; gear.HasPackedModels = true;
		gear.Display = new("Zawartość paczki");
		gear.Display.transform.SetParent(gear.transform, false);
		for (int index = 0; index < 3; index++) {
			int itemIndex = (int)models[index];
			// Indices of -1 or out of range leave their slot empty.
			if (itemIndex < 0 || itemIndex >= items.Count || !items[itemIndex] || !items[itemIndex].spawnPrefab) continue;
			// Uses the first mesh renderer that has a mesh, inactive children included.
			var original = items[itemIndex].spawnPrefab.GetComponentsInChildren<MeshRenderer>(true)
				.FirstOrDefault(candidate => candidate && candidate.GetComponent<MeshFilter>()?.sharedMesh);
			if (!original) continue;
			var mesh = original.GetComponent<MeshFilter>().sharedMesh;
			var bounds = mesh.bounds;
			// Scales the largest dimension to 0.24 m; a largest side of 0.6 gives a factor of 0.4.
			// The 0.001 floor avoids dividing by zero.
			float fit = .24f / Mathf.Max(.001f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
			var slot = new GameObject("Złożony złom").transform;
			slot.SetParent(gear.Display.transform, false);
			// The three slots sit at x = -0.17, 0 and 0.17, with the middle one set back 0.055 m.
			slot.localPosition = new(index * .17f - .17f, .17f, index % 2 * -.055f);
			slot.localRotation = Quaternion.Euler(13 + index * 19, 31 * index, 21 - index * 16);
			// Offsetting by the scaled bounds centre centres the mesh on its slot; the full
			// material set then replaces the single material.
			var renderer = Part("Widoczny przedmiot", slot, mesh, original.sharedMaterial ? original.sharedMaterial : gearMetal, -bounds.center * fit, Vector3.one * fit).GetComponent<MeshRenderer>();
			renderer.sharedMaterials = original.sharedMaterials;
		}
	}

	static float CarryWeight(GrabbableObject item) {
		CrewGear gear = GearOf(item);
		// A bundle whose packed weight is below 1 falls back to the item's own weight.
		return gear && gear.Kind == Gear.Bundle && gear.PackedWeight >= 1 ? gear.PackedWeight : item.itemProperties.weight;
	}


	/// <summary>
	/// Null when no GameNetworkManager exists.
	/// </summary>
	private static PlayerControllerB LocalPlayer => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;

	private void Awake() {
		instance = this;
		// The header is checked before any Bind, since binding can save the file with the current
		// version in its header.
		bool upgradedOldRange = HasOldConfig();
		BindScrapSpawning();
		BindSplitEye();
		BindZombies();
		chargeSeconds = Config.Bind("Fireball Wand", "CzasLadowania", 5f, new ConfigDescription("Seconds to fully charge the wand. Set by the host.", new AcceptableValueRange<float>(1, 12)));
		blastRadius = Config.Bind("Fireball Wand", "PromienWybuchu", 11f, new ConfigDescription("Blast radius in meters. Set by the host.", new AcceptableValueRange<float>(1, 22)));
		// Only an old file still holding the old 5.5 default is raised to 11; any other value is
		// kept.
		if (upgradedOldRange && Mathf.Approximately(blastRadius.Value, 5.5f)) blastRadius.Value = 11f;
		blastDamage = Config.Bind("Fireball Wand", "Obrazenia", 65, new ConfigDescription("Damage to players within the blast radius. Set by the host.", new AcceptableValueRange<int>(1, 100)));
		wandBreakChance = Config.Bind("Fireball Wand", "SzansaRozpadu", .5f, new ConfigDescription("Chance of the wand breaking after each shot. Set by the host.", new AcceptableValueRange<float>(0, 1)));
		// LayerMask.GetMask gives no bit for a name that does not exist.
		additionalHitLayers = LayerMask.GetMask(
			"Enemies",
			"EnemiesNotRendered",
			"Props",
			"PhysicsObject",
			"Terrain",
			"MiscLevelGeometry",
			"MapHazards",
			"Railing",
			"Vehicle");
		fieldPlacementLayers = LayerMask.GetMask("Terrain", "Railing", "MiscLevelGeometry");
		LoadSounds();
		LoadGearSounds();
		LoadGearFeedback();
		LoadFieldGearSounds();
		BindBridgeDial();
		BindCrewUtilities();
		// Patches are applied last, after settings and assets are ready.
		harmony = new(Id);
		harmony.PatchAll();
	}

	// A config file written by v0.1.0 or v0.1.1 gets its old blast radius
	// default upgraded.
	bool HasOldConfig() {
		try {
			// A missing or unreadable file counts as not old.
			if (!File.Exists(Config.ConfigFilePath)) return false;
			string first = File.ReadLines(Config.ConfigFilePath).FirstOrDefault();
			return first is not null && (first.EndsWith(" v0.1.0") || first.EndsWith(" v0.1.1"));
		} catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
	}

	private void OnDestroy() {
		// The null check on harmony covers an Awake that threw before the patcher was created.
		ResetSession();
		DisposeEyeInput();
		harmony?.UnpatchAll(harmony.Id);
		instance = null;
	}
}
