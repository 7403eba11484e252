/*
 * Runs zombie mode: it checks crew requests, starts and ends zombies, and applies what follows
 * from them. AcceptZombieInput either refreshes a queued held charge or handles groans and
 * interactions. InteractWithZombieCrew starts bite charges, returns brain jars or hands items
 * over. CheckZombieCharge keeps a charge queued until it is due, then finishes or cancels it.
 * Results go out as PublishGear events, which ShowZombie, RemoveZombie and ApplyZombieGift act on,
 * and all of it shares the zombies and zombieCharges maps keyed by client id. CreateZombieGroan
 * synthesizes the groan clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Returns early, leaving the charge queued, while its conditions hold and Due has not passed.
    /// It stops the charge once it is due or broken, and only fires the result if every condition
    /// still holds at that moment.
    /// </summary>
    private void CheckZombieCharge(ulong id, ZombieCharge charge)
    {
        var actor = PlayerByClient(id);
        var held = actor ? actor.currentlyHeldObjectServer : null;
        // The held item must be the exact networked object named by charge.Subject, owned by this
        // client, out of the pocket and not yet spent, so swapping items mid-charge cancels the
        // charge.
        var heldMatches = held && held.IsSpawned && held.OwnerClientId == id &&
            held.NetworkObjectId == charge.Subject && !held.isPocketed && GearOf(held) is { IsSpent: false };
        if (charge.Action == GearInput.Inject)
        {
            var ready = actor && !InUseMenu(actor) && CanBecomeZombie(actor) && heldMatches;
            if (ready && Time.unscaledTime < charge.Due) return;
            StopZombieCharge(id);
            if (!ready) return;
            PlayGearCue(GearCue.Inject, actor, held);
            MarkGearSpent(held);
            // A brain id of NoBrain marks a zombie with no brain jar, which is why ShowZombie
            // and RemoveZombie skip labelling for it.
            PublishGear(GearEvent.ZombieActive, id, NoBrain, maxZombieBites.Value, 3);
            return;
        }
        PlayerControllerB target = null;
        var brainEnding = charge.Action == GearInput.BrainHeld;
        // The client must keep sending held input; a gap of more than 0.65 s since LastHeld counts
        // as letting go and ends the charge.
        var holding = ZombieExpedition && actor && net.ConnectedClients.ContainsKey(id) && !InUseMenu(actor) &&
            Time.unscaledTime - charge.LastHeld <= 0.65f;
        // Assigning target inside the condition means it is set only when the bite path reaches
        // that check, and the target must still be the crewmate named in the charge.
        var complete = brainEnding
            ? holding && CanBecomeZombie(actor) && heldMatches
            : holding && TryZombie(actor, out var zombie) && zombie.Infectious && zombie.Bites > 0 &&
                (target = AimAtCrewmate(actor, charge.Aim)) && target.actualClientId == charge.Subject &&
                CanBecomeZombie(target);
        if (complete && Time.unscaledTime < charge.Due) return;
        StopZombieCharge(id);
        if (!complete) return;
        if (brainEnding)
        {
            CreateCurableZombie(actor, held);
            return;
        }
        // The bitten crewmate gets a newly spawned jar, and a failed spawn leaves the biter's
        // count unchanged.
        if (!CreateCurableZombie(target)) return;
        // Reports the biter's remaining count, for example 3 bites left becomes 2.
        PublishGear(GearEvent.ZombieBites, id, 0, zombies[id].Bites - 1);
    }

    private void AcceptZombieInput(PlayerControllerB player, GearInput action, ulong subject, Vector3 aim)
    {
        var id = player.actualClientId;
        if (action is GearInput.BrainHeld or GearInput.BiteHeld)
        {
            // Held input is accepted only if it matches the queued charge's action and subject, so
            // stray or stale packets cannot keep another charge alive.
            if (!zombieCharges.TryGetValue(id, out var queued) || queued.Action != action ||
                queued.Subject != subject) return;
            // A direction that is not a unit vector cancels the charge instead of being stored,
            // since the aim is later used for raycasts.
            if (!UnitVector(aim))
            {
                StopZombieCharge(id);
                return;
            }
            queued.LastHeld = Time.unscaledTime;
            queued.Aim = aim;
            return;
        }
        if (!ZombieExpedition || InUseMenu(player)) return;
        if (action == GearInput.ZombieGroan)
        {
            if (!TryZombie(player, out var voice) || voice.NextGroan > Time.unscaledTime) return;
            // Rate limit of one groan per 1.4 s for each zombie, measured in unscaled time.
            voice.NextGroan = Time.unscaledTime + 1.4f;
            PublishGear(
                GearEvent.ZombieGroan,
                id,
                0,
                UnityEngine.Random.Range(0, 3),
                0,
                player.transform.position + Vector3.up * 1.35f);
            return;
        }
        if (action == GearInput.ZombieInteract && UnitVector(aim))
        {
            var target = AimAtCrewmate(player, aim);
            if (target && target.actualClientId == subject) InteractWithZombieCrew(player, target, aim);
        }
    }

    private void InteractWithZombieCrew(PlayerControllerB actor, PlayerControllerB target, Vector3 aim)
    {
        // A zombie actor can only bite. A living actor facing a zombie can return that zombie's
        // brain jar or give it the held item.
        if (TryZombie(actor, out var zombie))
        {
            if (!zombie.Infectious || !CanBecomeZombie(target)) return;
            // Bites that fail silently (non-infectious zombie, invalid target) differ from running
            // out, which tells the biter with notice 16.
            if (zombie.Bites == 0)
            {
                NotifyGear(actor.actualClientId, 16);
                return;
            }
            // Only one charge per biter may exist, so repeated interact presses do not restart the
            // 2 s bite timer.
            if (zombieCharges.ContainsKey(actor.actualClientId)) return;
            StartZombieCharge(actor, GearInput.BiteHeld, target.actualClientId, BiteTime, aim);
            NotifyGear(target.actualClientId, 17);
            return;
        }
        if (IsMorphPlayer(actor) || !TryZombie(target, out var recipient)) return;
        var held = actor.currentlyHeldObjectServer;
        // The item must really be in the actor's active hand on every field, or nothing happens.
        if (!held || !held.IsSpawned || held.OwnerClientId != actor.actualClientId || held.isPocketed ||
            !held.isHeld || !actor.isHoldingObject) return;
        var owner = BrainOwner(held);
        if (owner != null)
        {
            // Only the zombie whose brain this jar holds is cured; any other zombie gets notice 18
            // back to the actor.
            if (owner == recipient)
            {
                PlayGearCue(GearCue.ReturnBrain, actor, held, 0.42f);
                EndZombie(target.actualClientId);
            }
            else NotifyGear(actor.actualClientId, 18);
            return;
        }
        if (!IsGiftEligible(held))
        {
            NotifyGear(actor.actualClientId, 19);
            return;
        }
        if (!CanReceiveGift(target))
        {
            NotifyGear(actor.actualClientId, 20);
            return;
        }
        var slot = actor.currentItemSlot;
        // The item must sit in the actor's selected slot, because that slot number is sent with
        // the gift event and used on each peer to detach it.
        if (ItemInSlot(actor, slot) != held) return;
        // Ownership moves before the event is published, so the receiver already owns the item
        // when it is placed in its hand.
        held.NetworkObject.ChangeOwnership(target.actualClientId);
        PublishGear(
            GearEvent.ZombieGive,
            actor.actualClientId,
            held.NetworkObjectId,
            (int)target.playerClientId,
            slot);
    }

    private static bool IsGiftEligible(GrabbableObject item) =>
        item && !item.itemProperties.twoHanded && !item.isBeingUsed;

    /// <summary>
    /// A receiver must hold nothing and have every slot, including the item-only slot, empty; an
    /// empty slot array also refuses the gift.
    /// </summary>
    private static bool CanReceiveGift(PlayerControllerB player) =>
        !player.currentlyHeldObjectServer && !player.ItemOnlySlot &&
        player.ItemSlots is { Length: > 0 } && !player.ItemSlots.Any(item => item);

    private static GrabbableObject ItemInSlot(PlayerControllerB player, int slot)
    {
        // Slot 50 selects the item-only slot, not an index into ItemSlots; any other out-of-range
        // slot yields null.
        if (slot == 50) return player.ItemOnlySlot;
        return slot >= 0 && slot < player.ItemSlots.Length ? player.ItemSlots[slot] : null;
    }

    /// <summary>
    /// Clears the item from the donor's inventory locally and does nothing if the slot no longer
    /// holds this item, so a stale gift event has no effect.
    /// </summary>
    private static void DetachZombieHeldItem(PlayerControllerB player, GrabbableObject item, int slot)
    {
        if (ItemInSlot(player, slot) != item) return;
        if (player.IsOwner)
        {
            var hud = HUDManager.Instance;
            if (slot == 50) hud.itemOnlySlotIcon.enabled = false;
            else hud.itemSlotIcons[slot].enabled = false;
            SetGrabPose(player, false, item);
            if (item.IsOwner && item.insertedBattery != null) item.DiscardItemOnClient();
        }
        if (slot == 50) player.ItemOnlySlot = null;
        else player.ItemSlots[slot] = null;
        player.currentlyHeldObject = null;
        player.currentlyHeldObjectServer = null;
        // Carry weight counts each item as weight minus 1, clamped to 1–10. For example, an item
        // with weight 1.2 takes 0.2 off.
        player.carryWeight = Mathf.Clamp(player.carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
        player.twoHandedAnimation = false;
        player.activatingItem = false;
        SelectInventorySlot(player, slot, null);
        if (player.IsOwner) StartOfRound.Instance.SendChangedWeightEvent();
    }

    private void ApplyZombieGift(ulong donorId, ulong itemId, int receiverSlot, int donorSlot)
    {
        var donor = PlayerByClient(donorId);
        var item = FindGearObject(itemId);
        // receiverSlot is a player index; an out-of-range index, a missing donor, a missing item or
        // a donor slot that no longer holds the item drops the event.
        if (!donor || !item || receiverSlot < 0 || receiverSlot >= round.allPlayerScripts.Length ||
            ItemInSlot(donor, donorSlot) != item) return;
        var receiver = round.allPlayerScripts[receiverSlot];
        if (!receiver || receiver.isPlayerDead || !CanReceiveGift(receiver)) return;
        DetachZombieHeldItem(donor, item, donorSlot);
        // The owning client parents the item to its first-person holder, while other peers use the
        // holder seen by everyone else.
        item.parentObject = receiver.IsOwner ? receiver.localItemHolder : receiver.serverItemHolder;
        item.isHeld = true;
        item.heldByPlayerOnServer = true;
        item.isPocketed = false;
        item.EnablePhysics(false);
        item.EnableItemMeshes(true);
        receiver.SetItemInElevator(receiver.isInHangarShipRoom, receiver.isInElevator, item);
        // Gifts always land in slot 0, which CanReceiveGift ensured was empty.
        SelectInventorySlot(receiver, 0, item);
        if (receiver.IsOwner) receiver.currentlyHeldObject = item;
        receiver.carryWeight = Mathf.Clamp(receiver.carryWeight + (item.itemProperties.weight - 1f), 1f, 10f);
        if (receiver.IsOwner) round.SendChangedWeightEvent();
    }

    /// <summary>
    /// Without a jar argument it spawns a new Brain Jar at the player, 0.35 above the feet. It
    /// returns false only when that spawn throws, and in that case no zombie starts.
    /// </summary>
    private bool CreateCurableZombie(PlayerControllerB player, GrabbableObject emptyJar = null)
    {
        try
        {
            if (!emptyJar)
                emptyJar = SpawnLooseGear(
                    gearItems[Gear.BrainJar],
                    player.transform.position + Vector3.up * 0.35f,
                    player.isInHangarShipRoom || player.isInElevator,
                    player.isInsideFactory, 0, 0);
        }
        catch (Exception error)
        {
            Logger.LogWarning("Could not spawn the named Brain Jar: " + error.Message);
            NotifyGear(player.actualClientId, 0);
            return false;
        }
        PlayGearCue(GearCue.SealJar, player, emptyJar);
        MarkGearSpent(emptyJar);
        // A curable zombie starts with 0 bites and is tied to the jar's network id, so returning
        // that jar ends it.
        PublishGear(GearEvent.ZombieActive, player.actualClientId, emptyJar.NetworkObjectId, 0, 2);
        return true;
    }

    private ZombieState BrainOwner(GrabbableObject jar)
    {
        // Finds the zombie by a linear scan of every zombie's Brain id. Anything that is not a
        // spawned Brain Jar has no owner.
        if (!jar || !jar.IsSpawned || GearOf(jar) is not { Kind: Gear.BrainJar }) return null;
        foreach (var zombie in zombies.Values)
            if (zombie.Brain == jar.NetworkObjectId) return zombie;
        return null;
    }

    private void LabelBrain(ZombieState zombie)
    {
        var gear = GearOf(FindGearObject(zombie.Brain));
        if (!gear) return;
        // Angle brackets in the username are swapped for look-alike characters so the name cannot
        // be read as rich-text tags on the label.
        var name = (zombie.Player.playerUsername ?? string.Empty).Replace('<', '‹').Replace('>', '›');
        gear.SetBrainLabel("Brain: " + name);
        zombie.Labeled = true;
    }

    private bool SetHeldBrainTip(GrabbableObject jar)
    {
        // Returns false when the jar belongs to no zombie or there is no HUD, so other tips can be
        // shown.
        if (BrainOwner(jar) == null || !HUDManager.Instance) return false;
        HUDManager.Instance.ChangeControlTipMultiple(
            new[] { "Return the brain to its owner [Interact]" },
            true,
            jar.itemProperties);
        return true;
    }

    private void ShowZombie(ulong id, ulong brain, int bites, bool infectious, bool live)
    {
        var player = PlayerByClient(id);
        // A duplicate start event for an existing zombie is ignored.
        if (!player || zombies.ContainsKey(id)) return;
        var zombie = new ZombieState(player, brain, bites, infectious);
        zombies.Add(id, zombie);
        // Only a live start on the owning client drops held items and shows notice 21 or 22. A
        // replayed start (live false) rebuilds the state without those side effects.
        if (live && player.IsOwner)
        {
            var camera = player.gameplayCamera.transform;
            var holder = player.localItemHolder;
            player.DropAllHeldItemsAndSync(
                player.transform.position,
                holder.position,
                holder.eulerAngles,
                camera.position,
                camera.eulerAngles);
            ShowGearNotice(infectious ? 21 : 22);
        }
        zombie.KeepMuted(round);
        if (brain != NoBrain) LabelBrain(zombie);
    }

    private void EndZombie(ulong id)
    {
        // Only stops the charge and broadcasts the end; the zombie stays in the map until the end
        // event removes it.
        if (!zombies.ContainsKey(id)) return;
        StopZombieCharge(id);
        PublishGear(GearEvent.ZombieEnd, id);
    }

    private void RemoveZombie(ulong id)
    {
        // Removes the entry before restoring, then clears the jar label if the brain jar still
        // exists.
        if (!zombies.TryGetValue(id, out var zombie)) return;
        zombies.Remove(id);
        var brain = zombie.Brain == NoBrain ? null : GearOf(FindGearObject(zombie.Brain));
        if (brain) brain.SetBrainLabel(null);
        zombie.Restore();
    }

    /// <summary>
    /// Restores every zombie before clearing the maps, then resets zombieProgress to GearInput.Use.
    /// </summary>
    private void ResetZombies()
    {
        foreach (var zombie in zombies.Values) zombie.Restore();
        zombies.Clear();
        zombieCharges.Clear();
        zombieProgress = GearInput.Use;
    }

    private PlayerControllerB AimAtCrewmate(PlayerControllerB actor, Vector3 direction)
    {
        if (!actor || !actor.gameplayCamera) return null;
        var layers = round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers;
        // The owner uses its real camera. Other peers estimate eye height from the body: 0.95
        // crouching, 1.55 standing.
        var origin = actor.IsOwner
            ? actor.gameplayCamera.transform.position
            : actor.transform.position + Vector3.up * (actor.isCrouching ? 0.95f : 1.55f);
        var count = Physics.RaycastNonAlloc(
            origin,
            direction,
            zombieAimHits,
            ZombieReach,
            layers,
            QueryTriggerInteraction.Collide);
        // A full buffer of 40 hits may have dropped some, so the cast is repeated with RaycastAll
        // to get every hit.
        var hits = count == zombieAimHits.Length
            ? Physics.RaycastAll(
                origin,
                direction,
                ZombieReach,
                layers,
                QueryTriggerInteraction.Collide)
            : zombieAimHits;
        if (hits != zombieAimHits)
            count = hits.Length;
        var nearest = float.PositiveInfinity;
        PlayerControllerB result = null;
        // Raycast hits come unsorted, so the loop keeps the nearest valid one. A nearer wall
        // leaves result null, which blocks aiming through it.
        for (var index = 0; index < count; index++)
        {
            var hit = hits[index];
            if (hit.distance >= nearest || !IsImpactCollider(hit.collider, actor)) continue;
            var carried = hit.collider.GetComponentInParent<GrabbableObject>();
            // Items held by someone are skipped so they do not block the player carrying them.
            if (carried && carried.isHeld) continue;
            nearest = hit.distance;
            result = hit.collider.GetComponentInParent<PlayerControllerB>();
        }
        // The nearest hit must belong to a controlled, living player, or the aim counts as a miss.
        return result && result.isPlayerControlled && !result.isPlayerDead ? result : null;
    }

    private void PlayZombieGroan(Vector3 position, int index)
    {
        PlayOneShot(
            zombieGroans[Mathf.Clamp(index, 0, zombieGroans.Length - 1)],
            position,
            0.86f,
            18,
            1);
    }

    /// <summary>
    /// Each take is longer and lower in base pitch, lasting 1.36 s, 1.50 s or 1.64 s for takes 0–2.
    /// Every envelope here is keyed to p over 0–1.
    /// </summary>
    private static AudioClip CreateZombieGroan(int take)
    {
        return Synth(
            "Zombie groan",
            1.36f + take * 0.14f,
            (t, p, noise) =>
            {
                var rise = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.07f, 0.38f, p));
                var fall = 1 - 0.67f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.48f, 0.91f, p));
                // shape rises from 0 to 1 over p 0.07–0.38, then falls to 0.33 over p 0.48–0.91,
                // and drives pitch and vowel.
                var shape = rise * fall;
                // Base frequency used to weight harmonics. For take 0 at p 0.4, shape is 1, so it
                // is 65 + 32 − 9.2 = 87.8.
                var period = 65 + take * 8 + 32 * shape - 23 * p;
                // The sounded pitch comes from this phase, which glides from 77 Hz down by 15 over
                // the clip, with slow and fast wobble added.
                var phase = Mathf.PI * 2 * (t * (77 + take * 8 - 15 * p) +
                    0.54f * Mathf.Sin(t * 6.5f + take) + 0.056f * Mathf.Sin(t * 105));
                var harmonics = 0f;
                for (var harmonic = 1; harmonic <= 23; harmonic++)
                {
                    var frequency = harmonic * period;
                    var vowelA = (frequency - Mathf.Lerp(245, 760, shape)) / 132;
                    var vowelB = (frequency - Mathf.Lerp(830, 1260, shape)) / 170;
                    // Two Gaussian formant bumps move with shape. At shape 1 the first centres on
                    // 760, so harmonic 9 of 87.8 (790.2) gets about exp(−0.052) ≈ 0.95.
                    var formants = Mathf.Exp(-vowelA * vowelA) + 0.48f * Mathf.Exp(-vowelB * vowelB);
                    // The 0.05 floor keeps every harmonic faintly audible, and 1/sqrt(harmonic)
                    // rolls off the higher ones.
                    harmonics += Mathf.Sin(phase * harmonic) * (0.05f + formants) / Mathf.Sqrt(harmonic);
                }
                var lips = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.02f, 0.17f, p));
                var tail = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.61f, 1, p));
                var opening = 0.74f + 0.17f * Mathf.Sin(phase * 0.5f) + 0.09f * Mathf.Sin(t * 47 + take);
                // Breath noise is scaled by sin(pπ), so it is silent at both ends of the clip.
                var breath = (noise * 0.06f + 0.13f * Mathf.Sin(phase * 0.5f)) * Mathf.Sin(p * Mathf.PI);
                // Tanh soft-clips the sum, and 0.9 keeps the output magnitude below 0.9.
                return (float)Math.Tanh(harmonics * opening * lips * tail * 0.95f + breath) * 0.9f;
            });
    }

    /// <summary>
    /// Mirrors the checks in InteractWithZombieCrew so the tip matches what Interact will do, and
    /// returns null when no action applies.
    /// </summary>
    private string ZombieInteractionTip(PlayerControllerB actor, PlayerControllerB target)
    {
        if (TryZombie(actor, out var zombie))
        {
            if (!zombie.Infectious || !CanBecomeZombie(target)) return null;
            return zombie.Bites <= 0
                ? "No bites left"
                : "Bite [Hold Interact]  •  " + zombie.Bites;
        }
        if (IsMorphPlayer(actor) || !TryZombie(target, out var recipient) ||
            !actor.currentlyHeldObjectServer) return null;
        var held = actor.currentlyHeldObjectServer;
        var owner = BrainOwner(held);
        if (owner != null)
            return owner == recipient ? "Return brain [Interact]" : "This brain belongs to someone else.";
        if (!IsGiftEligible(held)) return null;
        return CanReceiveGift(target) ? "Give item [Interact]" : "They are already carrying an item.";
    }

    private readonly Dictionary<ulong, Employee> employees = new();
    private readonly Dictionary<EnemyAI, EmployeePursuit> employeePursuits = new();
    private readonly Dictionary<Type, bool> enemyHearsEmployee = new();
    private readonly List<ulong> expiredEmployees = new();
    private readonly List<EnemyAI> releasedEnemies = new();
    private readonly Dictionary<Gear, Material> fieldLabels = new();
    private readonly Dictionary<ulong, Charge> charges = new();
    private readonly List<Shot> shots = new();
    private readonly Collider[] initialOverlaps = new Collider[20];
    private readonly Dictionary<ulong, ChargeLight> chargeVisuals = new();
    private readonly Dictionary<ulong, FlightLight> flightVisuals = new();
    private readonly List<BurstLight> bursts = new();
    private readonly List<ShatteredStaff> shatteredStaves = new();
    private readonly List<PlayerControllerB> rescueCandidates = new();
    private readonly Dictionary<ulong, MaskedPlayerEnemy> dispatchedMimics = new();
    private readonly List<ulong> staleDispatches = new();
    private readonly Dictionary<ulong, HazardClamp> hazardClamps = new();
    private readonly System.Random itemRandom = new();
    private readonly Dictionary<ulong, EffectState> gearEffects = new();
    private readonly Dictionary<ulong, TicketAnchor> ticketAnchors = new();
    private readonly Dictionary<ulong, ReceiptCharge> receiptCharges = new();
    private readonly Dictionary<ulong, GameObject> ticketMarkers = new();
    private readonly Dictionary<ulong, PendingValue> pendingValues = new();
    private readonly Dictionary<ulong, float> nextPowerShot = new();
    private readonly Dictionary<ulong, ArmedRecorder> armedRecorders = new();
    private readonly Dictionary<ulong, IncidentSignal> incidentSignals = new();
    private readonly List<ulong> staleRecorders = new();
    private readonly List<ulong> staleSignals = new();
    private readonly Dictionary<ulong, Bridge> bridges = new();
    private readonly List<PowerShot> powerShots = new();
    private readonly Dictionary<ulong, PowerVisual> powerVisuals = new();
    private readonly List<ulong> expiredPowerVisuals = new();
    private readonly List<Item> worldScrap = new();
    private readonly Dictionary<Item, ConfigEntry<int>> bonusWeights = new();
    private readonly Dictionary<ulong, SwapRequest> swapRequests = new();
    private readonly List<ulong> closedSwaps = new();
    private readonly List<SmileShot> smileShots = new();
    private readonly Dictionary<ulong, SmileShotVisual> smileShotVisuals = new();
    private readonly Dictionary<ulong, SmileFace> enemySmiles = new();
    private readonly Dictionary<ulong, SmileFace> playerSmiles = new();
    private readonly List<ulong> expiredSmiles = new();
    private readonly Dictionary<ulong, EyeState> eyes = new();
    private readonly List<ulong> expiredEyes = new();
    /// <summary>
    /// Active zombies, keyed by client id.
    /// </summary>
    private readonly Dictionary<ulong, ZombieState> zombies = new();
    /// <summary>
    /// Pending held charges, keyed by the acting client's id; one per client.
    /// </summary>
    private readonly Dictionary<ulong, ZombieCharge> zombieCharges = new();
    private readonly List<ulong> endedZombies = new();
    private readonly List<ulong> activeZombieCharges = new();
    /// <summary>
    /// Fixed buffer for AimAtCrewmate; once it fills, that method falls back to RaycastAll.
    /// </summary>
    private readonly RaycastHit[] zombieAimHits = new RaycastHit[40];
}
