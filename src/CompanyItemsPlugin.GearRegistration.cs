/*
 * Registers the company gear items and runs several of their effects: friend mimics, fuse clamps
 * and the sounds and gestures tied to using gear. Each Register method calls AddGear, which clones
 * a template prefab and Item, sets the item's properties and then calls BuildGearModel to replace
 * the template's visuals with a built model, a label and an icon. Clamping starts in
 * ApplyFuseClamp, which only publishes a HazardClamped event. ShowClamp records the clamp in
 * hazardClamps and AttachClamp builds it onto the target; TickHazardClamps retries any clamp that
 * has no model. PlayGearCue publishes a cue, and ShowGearCue plays it from the gearCues array
 * filled by LoadGearFeedback.
 */
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Dissonance;
using UnityEngine.SceneManagement;
using GameNetcodeStuff;
using System.Collections.Generic;
using System;
using System.Collections;
using System.IO;
using UnityEngine.AI;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine.UI;
using System.Linq;
using Random = UnityEngine.Random;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Coroutine that waits up to two seconds of unscaled time for the network object with this id
    /// to exist as a MaskedPlayerEnemy with a NavMesh agent, then sets it up once. It stops early
    /// if the NetworkManager changes or is destroyed, and it gives up without any message when the
    /// deadline passes.
    /// </summary>
    private IEnumerator ActivateFriendMimic(NetworkManager session, ulong id, ulong caller, bool inside)
    {
        float deadline = Time.unscaledTime + 2f;
        yield return null;
        // Comparing against the session captured at the start keeps a coroutine from an earlier
        // session from acting on a new one.
        while (net == session && net && Time.unscaledTime < deadline)
        {
            if (net.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject spawned) &&
                spawned && spawned.TryGetComponent(out MaskedPlayerEnemy mask) && mask.agent)
            {
                mask.allowSpawningWithoutPlayer = true;
                mask.SetVisibilityOfMaskedEnemy();
                // Only corrects a mask on the wrong side. For example, inside = true with
                // isOutside = true calls SetEnemyOutside(false).
                if (mask.isOutside == inside) mask.SetEnemyOutside(!inside);
                mask.ventAnimationFinished = true;
                var player = PlayerByClient(caller);
                // Only the server sets a target and switches to behaviour state 1, and only when
                // the calling player is found and the agent is on the NavMesh. Clients get the
                // visibility and placement setup only.
                if (net.IsServer && player && mask.agent.isOnNavMesh)
                {
                    mask.SetMovingTowardsTargetPlayer(player);
                    mask.SwitchToBehaviourState(1);
                }
                yield break;
            }
            yield return null;
        }
    }
    /// <summary>
    /// Sends one FriendMimic event to a single client for every live dispatched mimic, encoding
    /// outside as 0 and inside as 1. Entries that are dead, despawned or destroyed are dropped from
    /// dispatchedMimics.
    /// </summary>
    private void SendFriendSnapshot(ulong client)
    {
        // staleDispatches is a reused list, so it is cleared before it is filled again.
        staleDispatches.Clear();
        foreach (var pair in dispatchedMimics)
        {
            var mask = pair.Value;
            if (mask && mask.IsSpawned && !mask.isEnemyDead)
                SendGearEvent(client, GearEvent.FriendMimic, pair.Key, 0, mask.isOutside ? 0 : 1, 1, default, default);
            else staleDispatches.Add(pair.Key);
        }
        // Removal happens after the loop because changing a Dictionary while enumerating it throws
        // InvalidOperationException.
        foreach (var id in staleDispatches) dispatchedMimics.Remove(id);
    }
    /// <summary>
    /// Prefers the spawned body linked from the player's deadBody. Otherwise it scans every spawned
    /// object for a ragdoll whose bodyID matches the player's client id and which is not a test
    /// body. Returns null when neither is found.
    /// </summary>
    private RagdollGrabbableObject FindFriendCorpse(PlayerControllerB guest)
    {
        if (guest.deadBody && guest.deadBody.grabBodyObject is RagdollGrabbableObject held && held.IsSpawned)
            return held;
        foreach (var spawned in net.SpawnManager.SpawnedObjects.Values)
            if (spawned.TryGetComponent(out RagdollGrabbableObject corpse) &&
                corpse.bodyID == (int)guest.playerClientId && !corpse.testBody) return corpse;
        return null;
    }
    /// <summary>
    /// Casts a 2.8-unit ray from the player's eye that also hits triggers, then picks the nearest
    /// eligible collider. RaycastNonAlloc does not sort its hits, so the loop tracks the closest
    /// distance itself.
    /// </summary>
    private void ApplyFuseClamp(PlayerControllerB player, GrabbableObject kit, Vector3 direction)
    {
        if (!CanDeployFieldGear(player)) return;
        int mask = FieldGeometryMask | additionalHitLayers | PickupMask(player);
        int count = Physics.RaycastNonAlloc(FieldEye(player), direction, hitBuffer, 2.8f, mask,
            QueryTriggerInteraction.Collide);
        RaycastHit aim = default;
        NetworkBehaviour target = null; bool mine = false; float closest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            var hit = hitBuffer[i]; var collider = hit.collider;
            // Skips hits no closer than the current best, the player's own colliders and anything
            // under a scan node.
            if (!collider || hit.distance >= closest || collider.transform.IsChildOf(player.transform) ||
                collider.GetComponentInParent<ScanNodeProperties>()) continue;
            var landmine = collider.GetComponentInParent<Landmine>();
            var turret = collider.GetComponentInParent<Turret>();
            // Trigger colliders only count when they belong to a turret, so a landmine has to be
            // hit through its solid collider.
            if (!landmine && !turret && collider.isTrigger) continue;
            if (landmine && collider.isTrigger) continue;
            aim = hit; closest = hit.distance;
            target = landmine ? landmine : turret; mine = landmine != null;
        }
        // With no target, a despawned target or an exploded mine, the player gets notification 32
        // and the kit is kept. A target that already has a clamp gives notification 33 instead.
        if (!target || !target.IsSpawned || (mine && ((Landmine)target).hasExploded))
        { NotifyGear(player.actualClientId, 32); return; }
        ulong id = target.NetworkObjectId;
        if (hazardClamps.ContainsKey(id)) { NotifyGear(player.actualClientId, 33); return; }
        // The hit point and normal go with the event so that receivers can place the model. The
        // kit is despawned only after the event is published.
        PublishGear(GearEvent.HazardClamped, id, 0, mine ? 1 : 0, 0, aim.point, aim.normal);
        kit.NetworkObject.Despawn();
    }
    /// <summary>
    /// Ignored during the ship phase and for targets that already have a clamp. The clamp is
    /// recorded before AttachClamp runs, so if the target is not found yet, its Model stays null
    /// and TickHazardClamps retries it.
    /// </summary>
    private void ShowClamp(ulong id, bool isMine, Vector3 point, Vector3 normal, bool playLatch)
    {
        if (round.inShipPhase || hazardClamps.ContainsKey(id)) return;
        var clamp = new HazardClamp
        { Mine = isMine, Point = point, Normal = normal, PlayLatch = playLatch };
        hazardClamps.Add(id, clamp);
        AttachClamp(id, clamp);
    }
    private void TickHazardClamps()
    {
        // A clamp whose model was never built, or whose model was destroyed, is attached again on
        // each tick.
        foreach (var pair in hazardClamps)
            if (!pair.Value.Model) AttachClamp(pair.Key, pair.Value);
    }
    /// <summary>
    /// Returns without setting Model when there is no spawn manager, when the object is missing, or
    /// when it lacks the component chosen by the Mine flag. The search includes inactive children.
    /// </summary>
    private void AttachClamp(ulong id, HazardClamp clamp)
    {
        if (net.SpawnManager == null || !net.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject spawned) || !spawned) return;
        Landmine mine = clamp.Mine ? spawned.GetComponentInChildren<Landmine>(true) : null;
        Turret turret = clamp.Mine ? null : spawned.GetComponentInChildren<Turret>(true);
        if (!mine && !turret) return;

        Vector3 up = clamp.Normal.normalized;
        // LookRotation breaks down when the look direction is parallel to the up hint. A floor
        // normal (0,1,0) has a dot of 1, which is above .95, so forward is used as the hint
        // instead.
        Vector3 reference = Mathf.Abs(Vector3.Dot(up, Vector3.up)) > .95f ? Vector3.forward : Vector3.up;
        // The 90° turn about X maps the model's local up onto the surface normal. The model also
        // sits .028 along the normal so it does not clip into the surface.
        Transform kit = CreateFieldModel("Installed Fuse Clamp", clamp.Point + up * .028f, Quaternion.LookRotation(up, reference) * Quaternion.Euler(90, 0, 0), false);
        // Parented with world position kept, so the clamp stays in place and moves with the
        // hazard.
        kit.SetParent(mine ? mine.transform : turret.transform, true);
        PrepareFieldArt(); FuseClampModel(kit, FieldLabel(Gear.FuseClamp));
        Part("Clamped lockout lamp", kit, gearBox, fieldRed, new Vector3(.057f, .056f, -.034f), new Vector3(.036f, .011f, .018f));
        clamp.Model = kit;

        // Disabling happens locally on each client that attaches the clamp. An active turret has
        // its audio and particles stopped, then ToggleTurretEnabledLocalClient is called by name
        // through reflection.
        if (mine) mine.ToggleMineEnabledLocalClient(false);
        else if (turret.turretActive)
        {
            if (turret.mainAudio) turret.mainAudio.Stop();
            if (turret.farAudio) turret.farAudio.Stop();
            if (turret.berserkAudio) turret.berserkAudio.Stop();
            if (turret.bulletCollisionAudio) turret.bulletCollisionAudio.Stop();
            if (turret.bulletParticles) turret.bulletParticles.Stop();
            AccessTools.Method(typeof(Turret), "ToggleTurretEnabledLocalClient").Invoke(turret, new object[] { false });
        }
        if (clamp.PlayLatch) PlayOneShot(clampLatch, clamp.Point, .56f, 14f, 1f);
        // Cleared so that rebuilds from TickHazardClamps do not play the latch sound again.
        clamp.PlayLatch = false;
    }
    /// <summary>
    /// The Count check skips the target lookup entirely while no clamps exist.
    /// </summary>
    private static bool HasFuseClamp(NetworkBehaviour target) =>
        instance && instance.hazardClamps.Count > 0 && target.IsSpawned && instance.hazardClamps.ContainsKey(target.NetworkObjectId);
    private void RegisterGear(Item propSource)
    {
        // The drum needs a BoomboxItem template, which is searched for among all loaded Item
        // assets. If none is found, the drum is skipped and an error is logged.
        Item boombox = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(item =>
            item && item.spawnPrefab && item.spawnPrefab.GetComponent<BoomboxItem>());

        // The arguments are spawn weight, bonus weight, min and max value, carry weight,
        // two-handed, tooltip and collider bounds.
        AddGear(propSource, Gear.Gum, "Shrink Gum", 18, 13, 45, 76, 1.025f, false,
            "Chew : [LMB]", new Vector3(.19f, .056f, .27f));
        AddGear(propSource, Gear.Bean, "Power Bean", 5, 4, 95, 146, 1.035f, false,
            "Eat bean : [LMB]", new Vector3(.15f, .11f, .2f));
        if (boombox) AddGear(boombox, Gear.Drum, "Scrap Drum", 17, 12, 53, 97, 1.09f, true,
            "Play or stop : [LMB]", new Vector3(.49f, .28f, .43f));
        else Logger.LogError("Could not find the boombox template for the drum.");
        AddGear(propSource, Gear.Slime, "Mutagen Slime", 10, 9, 60, 101, 1.06f, false,
            "Eat slime : [LMB]", new Vector3(.18f, .21f, .18f));
        AddGear(propSource, Gear.Tape, "Cargo Tape", 6, 8, 12, 22, 1.04f, false,
            "Aim at scrap and add it to the bundle : [LMB]", new Vector3(.19f, .08f, .19f));
        AddGear(propSource, Gear.Receipt, "Return Receipt", 10, 9, 70, 116, 1.005f, false,
            "Mark location / Return : [LMB]", new Vector3(.15f, .043f, .25f));
        // The bundle gets zero weights and no tooltip. AddGear registers it as a plain item rather
        // than as world scrap.
        AddGear(propSource, Gear.Bundle, "Taped Scrap", 0, 0, 0, 0, 1.2f, true, null,
            new Vector3(.61f, .43f, .54f));
        AddGear(propSource, Gear.UltraGum, "Ultra Shrink Gum", 4, 4, 82, 131, 1.025f, false,
            "Chew : [LMB]", new Vector3(.19f, .056f, .27f));
    }
    private void RegisterEye(Item propSource)
    {
        AddGear(propSource, Gear.Eye, "Split Eye", 10, 13, 65, 106, 1.04f, false,
            "Leave eye : [LMB]", new Vector3(.19f, .17f, .22f));
    }

    private void RegisterZombieGear(Item propSource)
    {
        AddGear(propSource, Gear.BrainJar, "Brain Jar", 6, 13, 60, 101, 1.055f, false,
            "Remove brain : [Hold LMB]", new Vector3(.23f, .30f, .23f));
        AddGear(propSource, Gear.Syringe, "Strange Syringe", 2, 2, 90, 146, 1.02f, false,
            "Inject : [LMB]", new Vector3(.14f, .12f, .42f));
    }
    private void RegisterSmileCannon(Item propSource)
    {
        AddGear(propSource, Gear.SmileCannon, "Smile Cannon", 5, 6, 80, 126, 1.065f, true,
            "Fire smile : [LMB]", new Vector3(.245f, .353f, .918f));
    }
    private void RegisterFriendSpawner(Item propSource)
    {
        AddGear(propSource, Gear.FriendSpawner, "Friend Spawner", 3, 2, 115, 181, 1.045f, false,
            "Send rescue signal : [LMB]", new Vector3(.22f, .14f, .30f));
    }

    private void RegisterFieldGear(Item propSource)
    {
        AddGear(propSource, Gear.PocketBridge, "Pocket Bridge", 6, 6, 45, 77, 1.14f, true,
            "Aim across a gap to preview the bridge. Deploy : [LMB]", new Vector3(.50f, .29f, .34f));
        AddGear(propSource, Gear.FuseClamp, "Fuse Clamp", 8, 8, 37, 65, 1.045f, false,
            "Aim at a turret or mine and clamp it : [LMB]", new Vector3(.21f, .12f, .22f));
        AddGear(propSource, Gear.EmployeeDecoy, "Employee of the Month", 10, 10, 54, 89,
            1.055f, false, "Release inflatable employee : [LMB]", new Vector3(.19f, .22f, .19f));
    }

    /// <summary>
    /// Clones the source prefab under the name "GaltavoGear" plus the kind, and works on a copy of
    /// the source Item so the template is left unchanged. The CrewGear component carries the kind
    /// that the model builder and the use code switch on.
    /// </summary>
    private void AddGear(Item source, Gear kind, string name, int weight, int bonusWeight,
        int min, int max, float mass, bool twoHanded, string tip, Vector3 bounds)
    {
        string gearName = "GaltavoGear" + kind;
        var prefab = NetworkPrefabs.CloneNetworkPrefab(source.spawnPrefab, gearName);
        var item = Instantiate(source);
        var grabbable = prefab.GetComponent<GrabbableObject>();
        var crew = prefab.AddComponent<CrewGear>();
        crew.Kind = kind;
        prefab.transform.localScale = Vector3.one;

        item.name = gearName;
        item.itemName = name;
        item.spawnPrefab = prefab;
        item.isScrap = true;
        item.minValue = min;
        item.maxValue = max;
        item.creditsWorth = 0;
        item.weight = mass;
        item.twoHanded = twoHanded;
        item.twoHandedAnimation = twoHanded;
        item.disallowUtilitySlot = twoHanded;
        item.itemSpawnsOnGround = true;
        // Rests the item on half its collider height. For the gum, .056 × .5 + .018 gives .046.
        item.verticalOffset = bounds.y * .5f + .018f;
        item.restingRotation = Vector3.zero;
        if (kind == Gear.SmileCannon)
        {
            // The smile cannon rests on its side, rolled 90° on Z, so half its width is used
            // instead: .245 × .5 gives .1225.
            item.verticalOffset = bounds.x * .5f;
            item.restingRotation = new Vector3(0, 0, 90);
        }
        // The drum keeps the boombox template's hold offsets, and every other kind uses one shared
        // offset.
        item.positionOffset = kind == Gear.Drum ? source.positionOffset : new Vector3(.025f, -.03f, .07f);
        item.rotationOffset = kind == Gear.Drum ? source.rotationOffset : new Vector3(0, 100, 8);
        item.usableInSpecialAnimations = false;
        item.canBeGrabbedBeforeGameStart = true;
        item.meshVariants = Array.Empty<Mesh>();
        item.materialVariants = Array.Empty<Material>();
        item.toolTips = tip == null ? Array.Empty<string>() : new[] { tip };
        // The drum does not save an item variable, syncs its use, needs a battery and inherits the
        // template's power flag. Only the brain jar uses hold-to-use.
        item.saveItemVariable = kind != Gear.Drum;
        item.holdButtonUse = kind == Gear.BrainJar;
        item.syncUseFunction = kind == Gear.Drum;
        item.requiresBattery = kind == Gear.Drum;
        item.automaticallySetUsingPower = kind == Gear.Drum && source.automaticallySetUsingPower;
        grabbable.itemProperties = item;
        grabbable.grabbable = true;
        if (kind != Gear.Drum) grabbable.useCooldown = .12f;
        if (kind == Gear.Bundle) grabbable.grabbableToEnemies = false;
        BuildGearModel(prefab, crew, item, bounds);
        // Only a clone of a boombox is a BoomboxItem here, and its music is replaced with the
        // composed drum clip.
        if (grabbable is BoomboxItem jam) jam.musicAudios = new AudioClip[] { ComposeDrum() };
        gearItems.Add(kind, item);
        // The bundle goes through plain item registration, with no spawn weights. Every other kind
        // is registered as world scrap using its weights.
        if (kind == Gear.Bundle) LethalLib.Modules.Items.RegisterItem(item);
        else RegisterWorldScrap(kind, item, weight, bonusWeight);
        Logger.LogInfo($"Registered {name}");
    }
    private static CrewGear GearOf(GrabbableObject item)
    {
        return item ? item.GetComponent<CrewGear>() : null;
    }
    private static bool IsShrinkGear(Gear kind)
    {
        return kind == Gear.Gum || kind == Gear.UltraGum;
    }
    /// <summary>
    /// True while the player is in a terminal, chat, special or vehicle animation, or the quick
    /// menu. Callers can use it to block gear use.
    /// </summary>
    private static bool InUseMenu(PlayerControllerB player)
    {
        return player.inTerminalMenu || player.isTypingChat || player.inSpecialInteractAnimation ||
               player.inVehicleAnimation || (player.quickMenuManager && player.quickMenuManager.isMenuOpen);
    }
    private void LoadGearFeedback()
    {
        // Eleven slots indexed by GearCue. Slots left unassigned stay null, and ShowGearCue skips
        // null clips. The closing eye sound is kept in its own field rather than in the array.
        gearCues = new AudioClip[11];
        gearCues[(int)GearCue.EyeOpen] = GearTone("Split Eye opens", .31f, 480, 950, .045f);
        eyeClose = GearTone("Split Eye closes", .28f, 780, 350, .045f);
        gearCues[(int)GearCue.MarkReceipt] = GearTone("Return Receipt mark", .18f, 690, 1110, .045f);
        // Noise fades in and out under a Sin(p·π) envelope, with a fast amplitude flutter from
        // Sin(t·119).
        gearCues[(int)GearCue.PeelTape] = Synth("Cargo Tape peel", .30f, (t, p, noise) =>
            noise * (.13f + .18f * Mathf.Abs(Mathf.Sin(t * 119))) * Mathf.Sin(p * Mathf.PI));
        gearCues[(int)GearCue.SealTape] = Synth(
            "Cargo Tape seal", .41f, (t, p, noise) =>
            .29f * noise * Mathf.Sin(p * Mathf.PI) * (.64f + .36f * Mathf.Sin(t * 125)) +
            .32f * Mathf.Sin(t * 583) * Mathf.Exp(-43 * Mathf.Abs(t - .30f)));
        gearCues[(int)GearCue.FriendClick] = GearTone("Friend Spawner switch", .16f, 740, 430, .46f);
        gearCues[(int)GearCue.LiftJar] = GearTone("Brain Jar latch", .25f, 320, 170, .48f);
        gearCues[(int)GearCue.RaiseSyringe] = Synth("Strange Syringe piston", .32f, (t, p, noise) =>
            (.18f * noise + .14f * Mathf.Sin(t * 2200f)) * Mathf.Pow(1 - p, 3) +
            .23f * noise * Mathf.Sin(p * Mathf.PI) * p);
        gearCues[(int)GearCue.ReturnBrain] = GearTone("Brain restored", .42f, 300, 660, .22f);
    }
    /// <summary>
    /// Builds a chirp whose phase is t × (start + (end − start) × p × .5). The instantaneous
    /// frequency therefore sweeps from start to end; for example, the eye opening goes from 480 to
    /// 950 Hz. The grit noise decays with exp(−6p). The Min(1, 30p) term ramps in over the first
    /// 1/30 of the clip, and (1 − p) fades it to silence.
    /// </summary>
    private static AudioClip GearTone(string name, float duration, float start, float end,
        float grit = .045f)
    {
        return Synth(name, duration, (t, p, noise) =>
            (.25f * Mathf.Sin(6.2831855f * t * (start + (end - start) * p * .5f)) +
             grit * noise * Mathf.Exp(-p * 6f)) *
            Mathf.Min(1f, p * 30) * (1 - p));
    }
    /// <summary>
    /// Publishes the cue with the owner, the item id (or 0 when there is no item) and the cue as a
    /// byte. The position is the item's, or a point above the player. The duration in seconds
    /// travels in the X component of the vector.
    /// </summary>
    private void PlayGearCue(GearCue cue, PlayerControllerB player, GrabbableObject item = null,
        float seconds = 0f)
    {
        PublishGear(GearEvent.Cue, player.OwnerClientId, item ? item.NetworkObjectId : 0,
            (byte)cue, 0, item ? item.transform.position : player.transform.position +
                Vector3.up * 1.45f, new Vector3(seconds, 0f, 0f));
    }
    private void ShowGearCue(GearCue cue, ulong owner, ulong item, Vector3 point, float duration)
    {
        // A cue outside the array is ignored.
        if ((int)cue >= gearCues.Length) return;
        var clip = gearCues[(int)cue];
        if (clip) PlayOneShot(clip, point, .55f, 12f, 1f);
        // Only these cues drive a GearGesture on the owner's player. StopGesture never adds the
        // component, while the other cues add it on first use.
        if (cue == GearCue.LiftJar || cue == GearCue.RaiseSyringe ||
            cue == GearCue.ReturnBrain || cue == GearCue.StopGesture)
        {
            var guest = PlayerByClient(owner);
            if (!guest) return;
            var gesture = guest.GetComponent<GearGesture>();
            if (cue == GearCue.StopGesture) { if (gesture) gesture.Stop(item); return; }
            if (!gesture) gesture = guest.gameObject.AddComponent<GearGesture>();
            gesture.Begin(cue, FindGearObject(item), item, duration);
        }
    }
    /// <summary>
    /// Removes the template's renderers and every collider except those on scan nodes, then adds
    /// one BoxCollider of the given bounds. Next it builds the kind's model under a new child and
    /// sets the icon and the main renderer from it.
    /// </summary>
    private void BuildGearModel(GameObject prefab, CrewGear gear, Item item, Vector3 bounds)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var filter = renderer.GetComponent<MeshFilter>();
            // DestroyImmediate removes the components right away, which a deferred Destroy would
            // not, so the later lookups no longer see the template's parts.
            UnityEngine.Object.DestroyImmediate(renderer);
            if (filter) UnityEngine.Object.DestroyImmediate(filter);
        }
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            if (!collider.GetComponent<ScanNodeProperties>()) UnityEngine.Object.DestroyImmediate(collider);
        var body = prefab.AddComponent<BoxCollider>();
        body.size = bounds;
        if (gear.Kind == Gear.SmileCannon)
            body.center = new Vector3(0, .044f, .048f);

        var scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
        if (scan)
        {
            scan.headerText = item.itemName;
            scan.subText = string.Empty; scan.nodeType = 2;
            // Places the scan node .05 above the top of the collider.
            scan.transform.localPosition = Vector3.up * (bounds.y * .5f + .05f);
        }
        PrepareGearArt();
        var model = new GameObject(item.itemName + " model").transform;
        model.gameObject.layer = prefab.layer;
        model.SetParent(prefab.transform, false);
        var label = LoadGearLabel(gear.Kind);
        item.itemIcon = Sprite.Create(label, new Rect(0, 0, label.width, label.height), new Vector2(.5f, .5f));
        var paperLabel = GearLabelMaterial(label);
        Transform mesh;
        switch (gear.Kind)
        {
            case Gear.Gum: case Gear.UltraGum:
                mesh = GumModel(model, gear, paperLabel, gear.Kind == Gear.UltraGum); break;
            case Gear.Bean: mesh = BeanModel(model, gear, paperLabel); break;
            case Gear.Drum: mesh = DrumModel(model, gear, paperLabel); break;
            case Gear.Slime: mesh = SlimeModel(model, gear, paperLabel);
                gear.LiveContents = gear.Animated; break;
            case Gear.Tape: mesh = TapeModel(model, gear, paperLabel); break;
            case Gear.Receipt: mesh = ReceiptModel(model, gear, paperLabel); break;
            case Gear.Bundle: mesh = BundleModel(model, paperLabel); break;
            case Gear.BrainJar: mesh = BrainJarModel(model, paperLabel);
                prefab.AddComponent<BrainJarPose>();
                gear.BrainContents = BuildBrainContents(model);
                gear.BrainContents.SetActive(false);
                AddUsedStamp(model, gear, new Vector3(0, .151f, -.018f), .076f);
                break;
            case Gear.SmileCannon: mesh = SmileCannonModel(model, paperLabel);
                gear.LiveContents = model.Find("Smiley cartridge");
                prefab.AddComponent<SmileCannonPose>();
                break;
            case Gear.FriendSpawner: mesh = FriendSpawnerModel(model, paperLabel);
                gear.LiveContents = model.Find("Signal lights"); break;
            case Gear.Eye: mesh = EyeModel(model, paperLabel, gear); break;
            case Gear.Syringe: mesh = SyringeModel(model, paperLabel, gear); break;
            case Gear.PocketBridge: mesh = BridgeCaseModel(model, paperLabel, gear, DefaultBridgeMeters); break;
            case Gear.FuseClamp: mesh = FuseClampModel(model, paperLabel); break;
            case Gear.EmployeeDecoy: mesh = DecoyCanisterModel(model, paperLabel, gear); break;
            case Gear.IncidentRecorder: mesh = IncidentRecorderModel(model, paperLabel, gear); break;
            case Gear.ShiftSwap: mesh = ShiftSwapModel(model, paperLabel, gear); break;
            case Gear.ScrapInsurance: mesh = InsuranceModel(model, paperLabel, gear); break;
            // Any Gear value without a case throws, so every new kind needs a model case here.
            default: throw new ArgumentOutOfRangeException(nameof(gear.Kind));
        }
        // The mesh returned for each kind must carry a MeshRenderer, which becomes the item's main
        // renderer.
        prefab.GetComponent<GrabbableObject>().mainObjectRenderer = mesh.GetComponent<MeshRenderer>();
    }
    private void PrepareGearArt()
    {
        // Runs only once: after gearBox is set, the shared meshes and materials are reused by
        // every gear model.
        if (gearBox) return;
        PrepareArt();
        gearBox = PrimitiveMesh(PrimitiveType.Cube);
        gearQuad = PrimitiveMesh(PrimitiveType.Quad);
        gearTube = Prism("Tłoczony metal", 12, new[] { -.5f, -.44f, .44f, .5f },
            new[] { .46f, .5f, .5f, .46f }, false);
        gearRing = RingMesh();
        gearMetal = WornFinish(new Color32(69, 77, 73, 255), new Color32(140, 146, 135, 255), 81);
        gearPaper = WornFinish(new Color32(196, 170, 120, 255), new Color32(231, 211, 158, 255), 82);
        gearRubber = WornFinish(new Color32(45, 39, 35, 255), new Color32(99, 85, 62, 255), 83);
        gearYellow = WornFinish(new Color32(216, 166, 45, 255), new Color32(238, 201, 109, 255), 84);
        gearSilver = WornFinish(new Color32(135, 142, 133, 255), new Color32(207, 212, 195, 255), 85);
    }
    private static Material GearLabelMaterial(Texture2D art)
    {
        var material = Finish(new Color(.89f, .89f, .86f), false);
        // Writes the label to _BaseColorMap when the shader has that property, as HDRP Lit does,
        // and to _MainTex otherwise.
        material.SetTexture(material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex", art);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .18f);
        return material;
    }
    private static Texture2D LoadGearLabel(Gear kind)
    {
        // The resource name is the lower-cased kind plus ".png"; for example, Gear.FuseClamp gives
        // "fuseclamp.png". A missing resource leaves stream null, so CopyTo throws.
        using (var stream = typeof(CompanyItemsPlugin).Assembly.GetManifestResourceStream(kind.ToString().ToLowerInvariant() + ".png"))
        using (var bytes = new MemoryStream())
        {
            stream.CopyTo(bytes);
            // The 2×2 size is only a start value, since LoadImage resizes the texture to the
            // image. Passing true to LoadImage marks it non-readable afterwards.
            var art = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            art.name = kind + " label";
            art.wrapMode = TextureWrapMode.Clamp; art.filterMode = FilterMode.Bilinear;
            ImageConversion.LoadImage(art, bytes.ToArray(), true);
            return art;
        }
    }
    private Transform Panel(Transform root, string name, Material label, Vector3 center,
        float width, float length)
    {
        var panel = Part(name, root, gearQuad, label, center, new Vector3(width, length, 1f));
        // The quad's width and length become X and Y scale. The 90° turn about X lays it flat so
        // it faces local up.
        panel.localRotation = Quaternion.Euler(90, 0, 0);
        return panel;
    }
    private Transform Cylinder(Transform root, string name, Material material, Vector3 center,
        float diameter, float height, bool hollow = false)
    {
        // The tube or ring mesh uses X and Y for diameter and Z for height. The 90° turn about X
        // stands that height along the part's local vertical.
        var cylinder = Part(name, root, hollow ? gearRing : gearTube, material, center,
            new Vector3(diameter, diameter, height));
        cylinder.localRotation = Quaternion.Euler(90, 0, 0);
        return cylinder;
    }
    private static Transform GearModelGroup(Transform root, string name)
    {
        // Creates an empty child on the root's layer for grouping model parts.
        var g = new GameObject(name) { layer = root.gameObject.layer }; g.transform.SetParent(root, false); return g.transform;
    }
}
