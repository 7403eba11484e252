/*
 * Keeps company gear in step between the host and every client through one fixed-size named
 * message. The host calls PublishGear, which runs ApplyGearEvent locally and sends the same packet
 * to every other client. ReceiveGearEvent feeds accepted packets into that same handler, so host
 * and clients change state through one code path. SendSnapshot replays current effects, return
 * marks, eyes, zombies and per-object values to one joining client. The receipt flow starts in
 * UseReceipt, is timed by TickReceiptCharges and ends in CompleteReceipt and ApplyRecall. Players
 * see only numbered notices, which ShowGearNotice turns into text.
 */
using LethalLib.Modules;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
  private void SendSnapshot(ulong client)
  {
    // Unknown clients are skipped, and so is the host's own id, because the host already holds
    // this state. LoadBundleRecords runs first so that bundleRecords is filled before the
    // spawned-object loop below reads it.
    if (!net.ConnectedClients.ContainsKey(client) || client == net.LocalClientId) return;
    LoadBundleRecords();
    foreach (KeyValuePair<ulong, EffectState> effect in gearEffects)
    {
      var state = effect.Value;
      // Only the time left is sent, clamped at zero; an effect with Until 30 at time 25 sends
      // vector.x = 5. The receiver ignores a zero, so effects that have already run out are not
      // replayed. vector.y = 1 makes the receiver call Apply(false), marking the call as a replay.
      SendGearEvent(client, GearEvent.Active, effect.Key, 0, (byte)state.Kind, state.Form,
        state.Player.transform.position, new(Mathf.Max(0, state.Until - Time.unscaledTime), 1, 0));
    }

    // Level and Flags share one int, with Flags in the low two bits. Level 3 with Flags 1 packs to
    // 13, and the Mark case splits it again with data & 3 and data >> 2.
    foreach (KeyValuePair<ulong, TicketAnchor> mark in ticketAnchors) SendGearEvent(client, GearEvent.Mark,
      mark.Key, 0, (mark.Value.Level << 2) | mark.Value.Flags, mark.Value.Seed, mark.Value.Point,
      new(mark.Value.Yaw, 0, 0));
    foreach (KeyValuePair<ulong, EyeState> eye in eyes) SendEyeSnapshot(client, eye.Key, eye.Value);
    // Infectious goes in bit 0 of extra. ShowZombie also reads bit 1, which this snapshot never
    // sets.
    foreach (KeyValuePair<ulong, ZombieState> zombie in zombies) SendGearEvent(client, GearEvent.ZombieActive,
      zombie.Key, zombie.Value.Brain, zombie.Value.Bites, zombie.Value.Infectious ? 1 : 0, default, default);
    SendSmileSnapshot(client);
    SendFriendSnapshot(client);
    SendFieldGearSnapshot(client);
    SendCrewUtilitySnapshot(client);
    // Per-object values are sent only for objects that GearOf recognises. A bundle sends its
    // value, save key, item indices and weight. Otherwise a spent item is sent as Scrap, and a
    // pocket bridge with non-zero SaveData sends its length.
    foreach (NetworkObject spawned in net.SpawnManager.SpawnedObjects.Values)
    {
      var item = spawned.GetComponent<GrabbableObject>();
      var state = GearOf(item);
      if (!state) continue;
      if (state.Kind == Gear.Bundle && bundleRecords.TryGetValue(state.SaveData, out BundleRecord record))
        SendGearEvent(client, GearEvent.Packed, spawned.NetworkObjectId, 0,
          item.scrapValue, state.SaveData, BundleIndices(record), new(record.Weight, 0, 0));
      if (state.IsSpent) SendGearEvent(client, GearEvent.Scrap, spawned.NetworkObjectId,
        0, item.scrapValue, 1, Vector3.zero, Vector3.zero);
      else if (state.Kind == Gear.PocketBridge && state.SaveData != 0) SendGearEvent(client,
        GearEvent.BridgeLength, spawned.NetworkObjectId, 0, state.BridgeMeters, 0, default, default);
    }
  }

  /// <summary>
  /// The event is applied locally before it is sent. Receivers accept packets only from the server
  /// id, so this fan-out reaches clients only when it runs on the host.
  /// </summary>
  private void PublishGear(GearEvent action, ulong id, ulong item = 0, int data = 0,
    int extra = 0, Vector3 position = default, Vector3 vector = default)
  {
    ApplyGearEvent(action, id, item, data, extra, position, vector);
    foreach (ulong client in net.ConnectedClientsIds) if (client != net.LocalClientId)
      SendGearEvent(client, action, id, item, data, extra, position, vector);
  }

  private void SendGearEvent(ulong client, GearEvent action, ulong id, ulong item, int data,
    int extra, Vector3 position, Vector3 vector)
  {
    // The field order written here must match the read order in ReceiveGearEvent exactly.
    // GearEventBytes is both the buffer size here and the exact length the receiver requires.
    using var packet = new FastBufferWriter(GearEventBytes, Allocator.Temp);
    var code = (byte)action;
    packet.WriteValueSafe(ref code);
    packet.WriteValueSafe(ref id);
    packet.WriteValueSafe(ref item);
    packet.WriteValueSafe(ref data);
    packet.WriteValueSafe(ref extra);
    packet.WriteValueSafe(ref position);
    packet.WriteValueSafe(ref vector);
    // Only EyeAim goes unreliable. A lost or late aim update is simply dropped, and the next one
    // overwrites Aim in full.
    messenger.SendNamedMessage(GearEventMessage, client, packet,
      action == GearEvent.EyeAim ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced);
  }

  private void ReceiveGearEvent(ulong sender, FastBufferReader packet)
  {
    // Packets from anyone but the server are dropped, and so are packets whose remaining length is
    // not exactly one event, before anything is read.
    if (sender != NetworkManager.ServerClientId ||
      packet.Length - packet.Position != GearEventBytes) return;
    packet.ReadValueSafe(out byte code);
    packet.ReadValueSafe(out ulong id); packet.ReadValueSafe(out ulong item);
    packet.ReadValueSafe(out int data); packet.ReadValueSafe(out int extra);
    packet.ReadValueSafe(out Vector3 position); packet.ReadValueSafe(out Vector3 vector);
    ApplyGearEvent((GearEvent)code, id, item, data, extra, position, vector);
  }

  /// <summary>
  /// Every action reuses the same seven fields. What id, item, data, extra, position and vector
  /// mean depends on the case, so senders and the matching case here must change together.
  /// </summary>
  private void ApplyGearEvent(GearEvent action, ulong id, ulong item, int data,
    int extra, Vector3 position, Vector3 vector)
  {
    switch (action)
    {
      case GearEvent.Active:
        var newPlayer = PlayerByClient(id);
        // An effect is created only for a known player with positive time left, and only if that
        // client has no effect yet. Duplicates are ignored, not replaced.
        if (newPlayer && vector.x > 0 && !gearEffects.ContainsKey(id))
        {
          var state = new EffectState(this, newPlayer, (Gear)data, extra, vector.x);
          var heldTool = newPlayer.currentlyHeldObjectServer;
          // For Bean, the owning client drops the held item only when it is the item named in the
          // event and is already spent.
          if (state.Kind == Gear.Bean && newPlayer.IsOwner && heldTool && heldTool.NetworkObjectId == item && GearOf(heldTool)?.IsSpent == true)
            newPlayer.DiscardHeldObject();
          gearEffects.Add(id, state);
          // The argument is true only when vector.y is zero; snapshot replays send 1.
          state.Apply(vector.y == 0);
        }
        break;
      case GearEvent.End:
        if (gearEffects.TryGetValue(id, out var ending))
        {
          // The entry is removed before Restore runs. With data 1, a living player is first
          // teleported to position.
          gearEffects.Remove(id);
          if (data == 1 && ending.Player && !ending.Player.isPlayerDead)
            ending.Player.TeleportPlayer(position, false, 0, false, true);
          ending.Restore();
        }
        break;
      case GearEvent.Notice:
        if (id == net.LocalClientId) ShowGearNotice(data);
        break;
      case GearEvent.ChargeReceipt:
        // The start time is recorded here so the local charge display has a reference point.
        chargingReceipt = item; receiptChargeStarted = Time.unscaledTime; receiptHudActive = true;
        break;
      case GearEvent.EndReceiptCharge:
        // The end is honoured only for the receipt currently charging, so a late end for an older
        // receipt does not hide a newer charge.
        if (chargingReceipt == item) receiptHudActive = false;
        break;
      case GearEvent.Mark:
        // An existing anchor for this receipt is overwritten, not duplicated. Flags and Level are
        // decoded from the packing used by UseReceipt and SendSnapshot.
        ticketAnchors[id] = new() { Point = position, Flags = data & 3, Level = data >> 2,
          Yaw = vector.x, Seed = extra };
        DrawTicketMark(id, position, data & 3);
        break;
      case GearEvent.Recall:
        RemoveTicketMark(item);
        // Recall removes the mark, sets the receipt's saved state to 1 where the object exists
        // locally, and moves the player named by id.
        var recalled = GearOf(FindGearObject(item));
        if (recalled) recalled.SetSavedState(1);
        var returning = PlayerByClient(id);
        if (returning) ApplyRecall(returning, position, vector.x, data);
        break;
      case GearEvent.ClearMark:
        RemoveTicketMark(id);
        break;
      case GearEvent.Packed:
      case GearEvent.Scrap:
        var applied = FindGearObject(id);
        // If the object has not spawned on this peer yet, the values wait in pendingValues for up
        // to 8 seconds. For Packed, position carries the bundle indices and vector.x the weight.
        if (applied) SetGearValue(applied, data, extra, vector, position);
        else pendingValues[id] = new() { Value = data, SaveData = extra, Extras = vector, Models = position,
          Until = Time.unscaledTime + 8 };
        break;
      case GearEvent.PowerLaunch:
        // The parity of id is passed to AnimateShot; even ids pass true.
        if (gearEffects.TryGetValue(item, out var blaster)) blaster.AnimateShot((id & 1) == 0);
        RenderPowerShot(id, position, vector);
        break;
      case GearEvent.PowerImpact:
        ConfirmOwnGearHit(item, data, 1); RemovePowerVisual(id, position, true);
        break;
      case GearEvent.PowerMiss:
        RemovePowerVisual(id, position, false);
        break;
      case GearEvent.EyeActive: ShowEye(id, item, data, extra, position, vector); break;
      case GearEvent.EyeAim:
        if (eyes.TryGetValue(id, out var liveEye) && liveEye.Item == item) liveEye.Aim = vector;
        break;
      case GearEvent.EyeEnd: RemoveEye(id, item); break;
      case GearEvent.EyeBeam:
        if (eyes.TryGetValue(id, out var beamEye) && beamEye.Item == item)
        { beamEye.Fired = true; DrawEyeBeam(position, vector, data != 0, id == net.LocalClientId); }
        break;
      case GearEvent.EyeHit: ConfirmOwnGearHit(item, data, EyeForce); break;
      case GearEvent.Cue: ShowGearCue((GearCue)data, id, item, position, vector.x); break;
      case GearEvent.ZombieActive: ShowZombie(id, item, data, (extra & 1) != 0, (extra & 2) != 0); break;
      case GearEvent.ZombieEnd: RemoveZombie(id); break;
      case GearEvent.ZombieProgress: SetZombieProgress(item, (GearInput)data, vector.x); break;
      case GearEvent.ZombieGroan: PlayZombieGroan(position, data); break;
      case GearEvent.ZombieGive: ApplyZombieGift(id, item, data, extra); break;
      case GearEvent.ZombieBites:
        if (zombies.TryGetValue(id, out var chewer)) chewer.Bites = data;
        break;
      case GearEvent.ZombieConsume: break;
      case GearEvent.MorphCall:
        if (gearEffects.TryGetValue(id, out var morphing) && morphing.Kind == Gear.Slime)
          morphing.PlayMorphCall();
        break;
      // ---- Smile Cannon ----
      case GearEvent.SmileLaunch: ShowSmileShot(id, item, position, vector); break;
      case GearEvent.SmileLand: RemoveSmileShot(id, position, data != 0); break;
      // extra carries thousandths, so 1500 becomes 1.5. The bridge, decoy, recorder and swap cases
      // below decode data or extra by dividing by 1000 in the same way.
      case GearEvent.SmileActive: ApplySmileMark(id, data != 0, extra * .001, position, vector); break;
      case GearEvent.SmileEnd: RemoveSmile(id, data != 0); break;
      case GearEvent.FriendRevive: ApplyFriendRevive(id, item, data, extra, position, vector.x); break;
      case GearEvent.FriendMimic: BeginFriendMimic(id, item, data != 0, extra != 0, position); break;
      case GearEvent.BridgePlaced: ShowBridge(id, position, vector, data / 1000f); break;
      case GearEvent.BridgeLength: ShowBridgeLength(id, data); break;
      case GearEvent.BridgeCrush: CrushLocalPlayer(id, vector); break;
      case GearEvent.HazardClamped: ShowClamp(id, data != 0, position, vector, extra == 0); break;
      case GearEvent.DecoyPlaced: ShowEmployee(id, position, vector, data / 1000f, extra != 0); break;
      case GearEvent.RecorderArmed: ShowArmedRecorder(id, item); break;
      case GearEvent.RecorderSignal: ShowIncidentSignal(id, item, position, data != 0, extra / 1000f); break;
      case GearEvent.RecorderCleared: RemoveRecorder(id, item); break;
      case GearEvent.SwapOffered: ShowShiftSwapOffer(id, item, data, extra / 1000f); break;
      case GearEvent.SwapClosed: CloseShiftSwapOffer(data); break;
      case GearEvent.SwapCompleted: PerformShiftSwap(id, item, position, vector); break;
      case GearEvent.InsuranceMarked: ShowInsuredScrap(id, data == 0); break;
      case GearEvent.InsuranceCleared: RemoveInsuranceMark(id); break;
      case GearEvent.InsuranceResult: QueueInsuranceNotice(data); break;
      case GearEvent.InsuranceRecovered: ShowRecoveredScrap(id, position, data == 0); break;
    }
  }

  private void NotifyGear(ulong id, int message)
  {
    // The host shows its own notice directly. Other clients get a Notice event whose id is the
    // target, and ApplyGearEvent shows it only when that id matches the receiving client.
    if (id == net.LocalClientId) ShowGearNotice(message);
    else SendGearEvent(id, GearEvent.Notice, id, 0, message, 0, Vector3.zero, Vector3.zero);
  }

  private void ShowGearNotice(int message)
  {
    // Codes 1 to 54 have fixed texts, and any other value shows the generic failure line.
    gearNotice = message switch
    {
      1 => "Wait for the current effect to end.",
      2 => "Return point marked.",
      3 => "This receipt has already been used.",
      4 => "The return point is unavailable.",
      5 => "Aim at a one-handed piece of scrap on the ground.",
      6 => "1 of 3 items selected.",
      7 => "2 of 3 items selected.",
      8 => "Three items sealed into a bundle.",
      9 => "Keep all selected items on the ground nearby.",
      10 => "No creature form is available.",
      11 => "This item is already selected.",
      12 => "The split view is unavailable.",
      13 => "There is no room to leave the eye here.",
      14 => "You can use this after landing.",
      15 => "Hold the jar and interact with its owner to return the brain.",
      16 => "No bites left on this expedition.",
      17 => "A zombie is trying to bite you. Get away!",
      18 => "This brain belongs to someone else.",
      19 => "Give them a one-handed item that is switched off.",
      20 => "They are already carrying an item.",
      21 => "You are contagious. Hold Interact while aiming at a crewmate to bite.",
      22 => "Your brain is in the jar. Ask a crewmate to bring it back.",
      23 => "The Smile Cannon has already fired.",
      24 => "The Friend Spawner has already sent its signal.",
      25 => "The rescue signal only works during an expedition.",
      26 => "Aim toward clear ground in front of you.",
      27 => "No safe place for the incoming signal. Move onto open ground.",
      28 => "A crewmate answered the rescue signal.",
      29 => "You have been rescued. Your equipment is where you died.",
      30 => "This item is spent and can still be sold.",
      31 => "Adjust the dial until both ends reach solid ground and the green preview appears.",
      32 => "Aim at the casing of a nearby turret or landmine.",
      33 => "That hazard already has a clamp fitted.",
      34 => "Move onto solid ground to release the employee.",
      35 => "Use this equipment on a moon, outside the ship.",
      36 => "Recorder armed. Keep it in your inventory.",
      37 => "You already have an armed recorder.",
      38 => "Aim at a crewmate within 25 m inside the facility.",
      39 => "Swap requested. Waiting for your crewmate.",
      40 => "The swap needs two clear spots on solid ground.",
      41 => "The swap request expired.",
      42 => "Aim at loose scrap to apply the policy.",
      43 => "The crew already used its insurance policy for this expedition.",
      44 => "Scrap insured for this departure.",
      45 => "There is already a swap request involving this crewmate.",
      46 => "Insurance is available during a standard scrap expedition.",
      47 => "Insurance paid out. Your insured scrap is on board.",
      48 => "The insured scrap was already on board.",
      49 => "Claim closed. The insured scrap could not be recovered.",
      50 => "Claim denied. No crew member made it back to the ship.",
      51 => "Claim closed. There was no space for the crate on board.",
      52 => "Swap cancelled. The players or device are no longer ready.",
      53 => "Swap cancelled. Your crewmate is out of range.",
      54 => "Places swapped.",
      _ => "Could not use this item.",
    };
    // Unscaled time keeps the three-second display independent of the game's time scale.
    gearNoticeUntil = Time.unscaledTime + 3f;
  }

  private Gear GearFor(PlayerControllerB player)
  {
    // None is returned unless the player is spawned and the effect stored under its owner id
    // belongs to this same player object.
    return !player || !player.IsSpawned
      || !gearEffects.TryGetValue(player.OwnerClientId, out var state) || state.Player != player
      ? Gear.None : state.Kind;
  }

  private void DrawTicketMark(ulong id, Vector3 point, int flags)
  {
    // Any earlier marker for the same receipt is destroyed first, so each receipt has at most one.
    if (ticketMarkers.TryGetValue(id, out var old) && old) Destroy(old);
    var parent = new GameObject("Return Receipt marker");
    // Flag value 2 means the point is stored relative to the ship, so the marker is parented to
    // the elevator and moves with it. Without an elevator the point is used as a world position.
    if ((flags & 2) != 0 && round.elevatorTransform)
    {
      parent.transform.SetParent(round.elevatorTransform, false);
      parent.transform.localPosition = point;
    }
    else parent.transform.position = point;
    Part("Papier przyklejony do podłogi", parent.transform, gearBox, gearPaper,
      new(0, 0.018f, 0), new(0.2f, 0.008f, 0.15f));
    var light = parent.AddComponent<Light>();
    light.range = 0.75f; light.intensity = 0.45f; light.color = new(1, 0.53f, 0.14f);
    light.shadows = LightShadows.None;
    ticketMarkers[id] = parent;
  }

  private void RemoveTicketMark(ulong id)
  {
    // Both the anchor and its marker are cleared. Missing entries are not an error.
    ticketAnchors.Remove(id);
    if (ticketMarkers.TryGetValue(id, out var marker) && marker) Destroy(marker);
    ticketMarkers.Remove(id);
  }

  private bool AnchorExists(TicketAnchor anchor)
  {
    // A ship anchor is valid whenever the elevator exists. Any other anchor needs the same level
    // id, the same map seed and a loaded scene, so a mark from an earlier round or another moon
    // fails.
    if ((anchor.Flags & 2) != 0) return round.elevatorTransform;
    return round.currentLevel && anchor.Level == round.currentLevelID
      && anchor.Seed == round.randomMapSeed
      && SceneManager.GetSceneByName(round.currentLevel.sceneName).isLoaded;
  }

  private void UseReceipt(PlayerControllerB player, GrabbableObject item)
  {
    var owner = player.actualClientId;
    var id = item.NetworkObjectId;
    // Without a valid anchor, using the receipt sets a mark; with one, it starts the recall
    // charge.
    if (!ticketAnchors.TryGetValue(id, out var anchor) || !AnchorExists(anchor))
    {
      var origin = player.transform.position;
      // The ray starts 0.18 m above the feet and reaches 0.75 m down, so there must be ground
      // within about 0.57 m below them.
      if (!Physics.Raycast(origin + Vector3.up * .18f, Vector3.down, .75f,
        round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain"), QueryTriggerInteraction.Ignore))
      { NotifyGear(owner, 4); return; }
      bool inShip = round.shipInnerRoomBounds
        && round.shipInnerRoomBounds.bounds.Contains(origin + Vector3.up * .25f);
      // The ship takes priority over the factory. A mark inside the facility on level 5 packs to
      // (5 << 2) | 1 = 21.
      int flags = inShip ? 2 : player.isInsideFactory ? 1 : 0;
      PublishGear(GearEvent.Mark, id, 0, (round.currentLevelID << 2) | flags, round.randomMapSeed,
        inShip ? round.elevatorTransform.InverseTransformPoint(origin) : origin,
        new(player.transform.eulerAngles.y, 0, 0));
      PlayGearCue(GearCue.MarkReceipt, player, item);
      NotifyGear(owner, 2);
      return;
    }
    // Each client can run one charge at a time, and a second use while charging does nothing. The
    // charge becomes due one second later.
    if (receiptCharges.ContainsKey(owner)) return;
    receiptCharges.Add(owner, new() { Receipt = id, Due = Time.unscaledTime + ReceiptChargeSeconds });
    SendReceiptUi(owner, GearEvent.ChargeReceipt, id);
  }

  private void SendReceiptUi(ulong owner, GearEvent action, ulong id)
  {
    // The host applies the HUD change directly. A remote owner is messaged only while still
    // connected.
    if (owner == net.LocalClientId) ApplyGearEvent(action, owner, id, 0, 0, default, default);
    else if (net.ConnectedClients.ContainsKey(owner))
      SendGearEvent(owner, action, owner, id, 0, 0, default, default);
  }

  private void StopReceiptCharge(ulong owner, ulong id)
  {
    receiptCharges.Remove(owner);
    SendReceiptUi(owner, GearEvent.EndReceiptCharge, id);
  }

  private static bool StillHoldingGear(PlayerControllerB player, ulong id)
  {
    // A dead player, an open menu on the owner's side, or a special or vehicle animation all count
    // as no longer holding.
    if (!player || player.isPlayerDead
      || player.IsOwner && InUseMenu(player) || player.inSpecialInteractAnimation || player.inVehicleAnimation)
      return false;
    var held = player.currentlyHeldObjectServer;
    // The item must be held in hand, not pocketed, be the same network object and be owned by this
    // player's client.
    return held && held.IsSpawned && held.isHeld && !held.isPocketed
      && held.NetworkObjectId == id && held.OwnerClientId == player.actualClientId;
  }

  private void TickReceiptCharges()
  {
    // Every peer checks its own display and asks to end the charge as soon as the local player
    // lets go.
    if (receiptHudActive && !StillHoldingGear(LocalPlayer, chargingReceipt))
    { receiptHudActive = false; SendGearInput(GearInput.CancelReceipt, chargingReceipt, default); }
    if (!net.IsServer || receiptCharges.Count == 0) return;
    // The loop works on a copy because StopReceiptCharge removes entries while it runs.
    foreach (var pair in receiptCharges.ToArray())
    {
      var charge = pair.Value;
      var player = PlayerByClient(pair.Key);
      bool holding = StillHoldingGear(player, charge.Receipt);
      bool finished = Time.unscaledTime >= charge.Due;
      // Each charge is stopped when the player lets go or the time runs out. Recall follows only
      // if the player is still holding when time runs out, so letting go early cancels.
      if (!holding || finished)
      {
        StopReceiptCharge(pair.Key, charge.Receipt);
        if (holding)
          CompleteReceipt(player, charge.Receipt);
      }
    }
  }

  private void CompleteReceipt(PlayerControllerB player, ulong itemId)
  {
    var owner = player.actualClientId;
    var held = GearOf(player.currentlyHeldObjectServer);
    // The held item is checked again here because the charge tracked only its network id.
    if (!held || held.Kind != Gear.Receipt || held.IsSpent) return;
    if (!ticketAnchors.TryGetValue(itemId, out var anchor) || !AnchorExists(anchor))
    { NotifyGear(owner, 4); return; }
    // Ship anchors are turned back into world space from the elevator's current pose.
    Vector3 destination = (anchor.Flags & 2) != 0 ? round.elevatorTransform.TransformPoint(anchor.Point)
      : anchor.Point;
    var controller = player.thisController;
    // The player's own controller capsule decides whether the destination has room.
    if (!controller || !FitsAt(player, destination, controller.height, controller.radius, controller.center))
    { NotifyGear(owner, 4); return; }
    // The receipt is marked spent before Recall goes out, so it cannot complete twice.
    MarkGearSpent(player.currentlyHeldObjectServer);
    PublishGear(GearEvent.Recall, owner, itemId, anchor.Flags, 0, destination, new(anchor.Yaw, 0, 0));
  }

  private void ApplyRecall(PlayerControllerB player, Vector3 destination, float yaw, int flags)
  {
    // The flags restore the inside, ship and hangar states of the mark, and held items get the
    // same factory flag. Otherwise they would keep the state of the place just left.
    bool inside = (flags & 1) != 0;
    bool ship = (flags & 2) != 0;
    var departure = player.transform.position;
    player.isInsideFactory = inside;
    player.isInElevator = ship;
    player.isInHangarShipRoom = ship;
    player.ResetFallGravity();
    player.TeleportPlayer(destination, true, yaw, false, true);
    if (player.ItemSlots != null)
      foreach (var held in player.ItemSlots) if (held) held.isInFactory = inside;
    if (player.ItemOnlySlot) player.ItemOnlySlot.isInFactory = inside;
    // One sound plays where the player left and one where they arrive. Only the owner's camera
    // shakes.
    PlayOneShot(launchSound, departure, .4f, 12f, 1f);
    PlayOneShot(chargeSound, destination, .27f, 10f, 1f);
    if (player.IsOwner && HUDManager.Instance) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
  }

  private bool FitsAt(PlayerControllerB player, Vector3 feet, float height, float radius, Vector3 center)
  {
    // The capsule centre follows the player's rotation. half is the distance from the centre to
    // each sphere centre and is clamped at zero.
    var body = feet + player.transform.rotation * center;
    float half = Mathf.Max(0, height * .5f - radius);
    int mask = round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain", "MiscLevelGeometry");
    // The radius is shrunk by 0.045 m with a 0.02 m floor, to allow slight contact. With height
    // 2.5 and radius 0.4, half is 0.85 and the test radius is 0.355.
    int overlapping = Physics.OverlapCapsuleNonAlloc(body + Vector3.up * half,
      body - Vector3.up * half, Mathf.Max(.02f, radius - .045f), initialOverlaps, mask,
      QueryTriggerInteraction.Ignore);
    // Colliders that belong to the player's own hierarchy are ignored; any other hit means there
    // is no room.
    for (int i = 0; i < overlapping; i++) if (initialOverlaps[i] &&
      !initialOverlaps[i].transform.IsChildOf(player.transform)) return false;
    return true;
  }
}
