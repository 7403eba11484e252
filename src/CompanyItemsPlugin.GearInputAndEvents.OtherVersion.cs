/*
 * Builds the procedural models for the tape, receipt and bundle gear, a ring mesh and a
 * synthesized drum loop, and runs the networked gear protocol. Clients send fixed-size input
 * messages to the server; the server checks each request against the sender's player and held
 * item, then calls PublishGear, which applies an event locally and sends the same event to every
 * other client. Clients register only the event handler and ask for a snapshot about one second
 * after binding, which replays active effects, receipt marks and item values. TickGear drives
 * effect ticks every frame and does expiry and cleanup work at most ten times a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    private Transform TapeModel(Transform root, Material label)
    {
        // The coil transform is returned as the model's main part; the tube, loose end and label
        // are siblings under the same root.
        Transform coil = Cylinder(root, "Zwinięta taśma", gearYellow, Vector3.zero, 0.185f, 0.056f, true);
        Cylinder(root, "Kartonowa tuleja", gearPaper, Vector3.zero, 0.115f, 0.058f, true);
        Part("Odstający koniec taśmy", root, gearBox, gearYellow, new Vector3(-0.052f, 0.011f, -0.072f), new Vector3(0.036f, 0.012f, 0.092f)).localRotation = Quaternion.Euler(-12f, -21f, 0f);
        Panel(root, "Etykieta taśmy", label, new Vector3(0f, 0.029f, 0.070f), 0.104f, 0.037f);
        return coil;
    }
    /// <summary>
    /// Adds a stamp object and stores it in gear.UsedMark, starting hidden, so other code can show
    /// it once the receipt has been used.
    /// </summary>
    private Transform ReceiptModel(Transform root, CrewGear gear, Material label)
    {
        Transform paper = Part("Papier termiczny", root, gearBox, gearPaper, Vector3.zero, new Vector3(0.135f, 0.007f, 0.227f));
        Panel(root, "Wydruk paragonu", label, new Vector3(0f, 0.004f, 0f), 0.130f, 0.221f);
        // Nine teeth along the far edge, spaced 0.014 apart, so x runs from -0.055 to 0.057.
        for (int i = 0; i < 9; i++) Part("Ząbek wydruku", root, gearBox, gearPaper, new Vector3(-0.055f + i * 0.014f, 0f, 0.114f), new Vector3(0.008f, 0.007f, 0.011f));
        Part("Zagięty narożnik", root, gearBox, gearPaper, new Vector3(-0.043f, 0.009f, 0.094f), new Vector3(0.045f, 0.004f, 0.028f)).localRotation = Quaternion.Euler(13f, 0f, -15f);
        GameObject mark = new("Stempel zużycia");
        mark.transform.SetParent(root, false);
        // A new ink material is made on each call to this method.
        Material ink = Finish(new(0.63f, 0.12f, 0.08f), false);
        // side takes only -1 and 1, giving two strips turned to -34° and +34° that cross as an X.
        for (int side = -1; side <= 1; side += 2) Part("Czerwony stempel", mark.transform, gearBox, ink, new(0f, 0.005f, -0.014f), new(0.012f, 0.002f, 0.115f)).localRotation = Quaternion.Euler(0f, side * 34f, 0f);
        gear.UsedMark = mark;
        mark.SetActive(false);
        return paper;
    }
    private Transform BundleModel(Transform root, Material label)
    {
        Transform box = Part("Paczka z resztek kartonu", root, gearBox, gearPaper, Vector3.zero, new Vector3(0.52f, 0.36f, 0.43f));
        Part("Wystający kawałek złomu", root, gearBox, gearMetal, new Vector3(0.19f, 0.090f, 0.05f), new Vector3(0.24f, 0.18f, 0.32f)).localRotation = Quaternion.Euler(12f, -22f, 9f);
        Part("Drugie umocnienie", root, gearTube, gearSilver, new Vector3(-0.080f, 0.080f, -0.14f), new Vector3(0.13f, 0.13f, 0.28f));
        // lane is -1, 0 and 1, so x is -0.162, 0 and 0.162: three top straps, each twisted by
        // lane*13°, and six side straps at z = ±0.218.
        for (int lane = -1; lane <= 1; lane++)
        {
            float x = lane * 0.162f;
            Part("Wierzchnia taśma", root, gearBox, gearYellow, new Vector3(x, 0.183f, 0f), new Vector3(0.058f, 0.010f, 0.452f)).localRotation = Quaternion.Euler(0f, lane * 13f, 0f);
            for (int side = -1; side <= 1; side += 2) Part("Boczna taśma", root, gearBox, gearYellow, new Vector3(x, 0f, side * 0.218f), new Vector3(0.060f, 0.365f, 0.013f));
        }
        Panel(root, "Oznaczenie paczki", label, new Vector3(0.002f, 0.191f, 0f), 0.192f, 0.123f);
        return box;
    }
    /// <summary>
    /// Each of the 21 angle steps holds 8 vertices: the four ring faces (outer wall, front, inner
    /// wall, back) each get their own pair, so RecalculateNormals keeps hard edges instead of
    /// averaging across faces. Step 20 repeats angle 0 at 2π so the u coordinate can reach 1
    /// without wrapping.
    /// </summary>
    private static Mesh RingMesh()
    {
        const int Segments = 20;
        Vector3[] vertices = new Vector3[(Segments + 1) * 8];
        Vector2[] uvs = new Vector2[vertices.Length];
        // Four quads per segment, two triangles each, three indices per triangle: 24 indices.
        int[] triangles = new int[Segments * 24];
        for (int i = 0; i <= Segments; i++)
        {
            float angle = i * Mathf.PI * 2f / Segments;
            Vector3 direction = new(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            // Outer radius 0.5, inner 0.3, and depth from z -0.5 to +0.5, which fills a unit box.
            Vector3 outer = direction * 0.5f, inner = direction * 0.3f;
            int v = i * 8;
            vertices[v] = outer - Vector3.forward * 0.5f; vertices[v + 1] = outer + Vector3.forward * 0.5f;
            vertices[v + 2] = vertices[v + 1]; vertices[v + 3] = inner + Vector3.forward * 0.5f;
            vertices[v + 4] = vertices[v + 3]; vertices[v + 5] = inner - Vector3.forward * 0.5f;
            vertices[v + 6] = vertices[v + 5]; vertices[v + 7] = vertices[v];
            // Even slots get v 0 and odd slots get v 1, so each face pair spans the texture height
            // while u follows the angle.
            for (int j = 0; j < 4; j++) { int vertex = v + j * 2; uvs[vertex] = new(i / (float)Segments, 0f); uvs[vertex + 1] = new(i / (float)Segments, 1f); }
            // The last step only supplies vertices; triangles join step i to step i+1 through
            // offset +8.
            if (i == Segments) continue;
            int t = i * 24;
            triangles[t] = v; triangles[t + 1] = v + 8; triangles[t + 2] = v + 1; triangles[t + 3] = v + 1; triangles[t + 4] = v + 8; triangles[t + 5] = v + 9;
            triangles[t + 6] = v + 2; triangles[t + 7] = v + 10; triangles[t + 8] = v + 3; triangles[t + 9] = v + 3; triangles[t + 10] = v + 10; triangles[t + 11] = v + 11;
            triangles[t + 12] = v + 4; triangles[t + 13] = v + 12; triangles[t + 14] = v + 5; triangles[t + 15] = v + 5; triangles[t + 16] = v + 12; triangles[t + 17] = v + 13;
            triangles[t + 18] = v + 6; triangles[t + 19] = v + 14; triangles[t + 20] = v + 7; triangles[t + 21] = v + 7; triangles[t + 22] = v + 14; triangles[t + 23] = v + 15;
        }
        Mesh mesh = new() { name = "Obręcz", vertices = vertices, uv = uvs, triangles = triangles };
        mesh.RecalculateNormals();
        return mesh;
    }
    private static AudioClip ComposeDrum()
    {
        // Sixteen steps; a zero plays no tone, so only the noise is heard on that step.
        float[] melody = { 98, 0, 146.83f, 0, 98, 116.54f, 0, 146.83f, 98, 0, 130.81f, 146.83f, 116.54f, 0, 130.81f, 196 };
        return Synth("Nocna zmiana · bęben", 8f, (time, _, noise) =>
        {
            // Four steps per unit of time, so the melody repeats every 4 time units and plays
            // twice within the 8 passed to Synth if time spans that length.
            int step = (int)(time * 4f);
            float local = time - step * 0.25f;
            float note = melody[step % melody.Length];
            // The attack reaches full level after about 0.0019 into the step. The decay is (1 -
            // local*4)^2.5 and hits zero at 0.25, the end of the step. For example, local = 0.125
            // gives 0.5^2.5 ≈ 0.18.
            float envelope = Mathf.Min(1f, local * 530f) * Mathf.Pow(1f - Mathf.Clamp01(local * 4f), 2.5f);
            // The 10*local² phase term raises the pitch during each hit, and a quieter partial at
            // 2.47× the note adds an inharmonic overtone.
            float tone = (Mathf.Sin(2f * Mathf.PI * (note * local + 10f * local * local)) * 0.31f + Mathf.Sin(2f * Mathf.PI * note * 2.47f * local) * 0.10f) * (note > 0f ? 1f : 0f);
            // Every fourth step (step % 4 == 3) gets louder noise, 0.24 instead of 0.10.
            return envelope * (tone + noise * (step % 4 == 3 ? 0.24f : 0.10f));
        });
    }
    private void BindGear()
    {
        // Only the server accepts inputs and only clients accept events, so the host never handles
        // its own broadcasts twice.
        if (net.IsServer) messenger.RegisterNamedMessageHandler(GearInputMessage, ReceiveGearInput);
        else
        {
            messenger.RegisterNamedMessageHandler(GearEventMessage, ReceiveGearEvent);
            // Any nonzero snapshotAt means a snapshot request is pending; TickGear sends it once
            // this time has passed and a local player exists.
            snapshotAt = Time.unscaledTime + 1f;
        }
    }
    private void UnbindGear() { messenger.UnregisterNamedMessageHandler(GearInputMessage); messenger.UnregisterNamedMessageHandler(GearEventMessage); }
    private void ResetGear()
    {
        // Each effect is restored before the maps are cleared, so players do not keep changes made
        // by an effect.
        foreach (EffectState state in gearEffects.Values) state.Restore();
        gearEffects.Clear(); ticketAnchors.Clear(); receiptCharges.Clear(); receiptHudActive = false;
        foreach (GameObject marker in ticketMarkers.Values) if (marker) Destroy(marker);
        ticketMarkers.Clear(); pendingValues.Clear(); nextPowerShot.Clear(); ResetBundles(); ClearPowerShots(); nextGearCheck = 0f; snapshotAt = 0f; gearNotice = null; gearNoticeUntil = 0f;
    }
    private void TickGear()
    {
        // Clearing snapshotAt first makes the request go out only once.
        if (snapshotAt != 0f && Time.unscaledTime >= snapshotAt && LocalPlayer) { snapshotAt = 0f; SendGearInput(GearInput.Snapshot, 0, Vector3.zero); }
        TickPowerShots();
        foreach (EffectState state in gearEffects.Values) state.Tick();
        TickReceiptCharges();
        // Everything below runs at most every 0.1 s, while the calls above run every frame.
        if (Time.unscaledTime < nextGearCheck) return;
        nextGearCheck = Time.unscaledTime + 0.1f;
        // ToArray gives a copy so entries can be removed inside the loop. An entry is applied once
        // its object has spawned here, or dropped after its Until deadline.
        foreach (KeyValuePair<ulong, PendingValue> pending in pendingValues.ToArray())
        {
            GrabbableObject item = FindGearObject(pending.Key);
            if (item) SetGearValue(item, pending.Value.Value, pending.Value.SaveData, pending.Value.Extras, pending.Value.Models);
            if (item || Time.unscaledTime >= pending.Value.Until) pendingValues.Remove(pending.Key);
        }
        if (!net.IsServer) return;
        // Server only: ToArray is needed because PublishGear(End) removes entries from gearEffects
        // while this loop runs. An effect ends when its player is gone or its time is up.
        foreach (KeyValuePair<ulong, EffectState> effect in gearEffects.ToArray())
            if (!PlayerByClient(effect.Key) || Time.unscaledTime >= effect.Value.Until)
            {
                Vector3 position = Vector3.zero;
                int shrink = 0;
                PlayerControllerB owner = PlayerByClient(effect.Key);
                // If a shrink effect ends where the full-size player would not fit, data 1 tells
                // every peer to teleport them back to the last spacious spot. No teleport happens
                // when the ship is leaving or the player is missing.
                if (IsShrinkGear(effect.Value.Kind) && owner && !round.shipIsLeaving && !FitsAt(owner, owner.transform.position, effect.Value.Height, effect.Value.Radius, effect.Value.Center))
                {
                    shrink = 1;
                    position = effect.Value.LastSpacious;
                }
                PublishGear(GearEvent.End, effect.Key, data: shrink, position: position);
            }
        foreach (KeyValuePair<ulong, TicketAnchor> anchor in ticketAnchors.ToArray())
            if (!FindGearObject(anchor.Key) || !AnchorExists(anchor.Value)) PublishGear(GearEvent.ClearMark, anchor.Key);
    }
    /// <summary>
    /// The squared length must lie in 0.9 to 1.1, which allows a length of about 0.95 to 1.05.
    /// </summary>
    private static bool UnitVector(Vector3 vector) => vector.sqrMagnitude >= 0.9f && vector.sqrMagnitude <= 1.1f;
    /// <summary>
    /// Returns null when the network manager or spawn manager is missing, the id is not spawned, or
    /// the object has no GrabbableObject.
    /// </summary>
    private GrabbableObject FindGearObject(ulong id) => net && net.SpawnManager != null && net.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject network) && network ? network.GetComponent<GrabbableObject>() : null;
    private void SendGearInput(GearInput action, ulong item, Vector3 vector)
    {
        // The host handles its own input directly, with no message.
        if (net.IsServer) { AcceptGearInput(net.LocalClientId, action, item, vector); return; }
        using FastBufferWriter writer = new(GearInputBytes, Allocator.Temp);
        byte value = (byte)action;
        writer.WriteValueSafe(in value); writer.WriteValueSafe(in item); writer.WriteValueSafe(in vector);
        // Client id 0 is the server.
        messenger.SendNamedMessage(GearInputMessage, 0, writer);
    }
    private void ReceiveGearInput(ulong sender, FastBufferReader packet)
    {
        // Drops packets with the wrong size or from a client that is not connected. The sender id
        // comes from the messaging layer, not from the payload.
        if (packet.Length - packet.Position != GearInputBytes || !net.ConnectedClients.ContainsKey(sender)) return;
        packet.ReadValueSafe(out byte action); packet.ReadValueSafe(out ulong item); packet.ReadValueSafe(out Vector3 vector);
        AcceptGearInput(sender, (GearInput)action, item, vector);
    }
    private void AcceptGearInput(ulong sender, GearInput action, ulong id, Vector3 direction)
    {
        // Snapshot and CancelReceipt come before the player checks, so they work even when the
        // player cannot use items. A cancel only acts if it names the receipt that is charging.
        if (action == GearInput.Snapshot) { SendSnapshot(sender); return; }
        if (action == GearInput.CancelReceipt)
        {
            if (receiptCharges.TryGetValue(sender, out ReceiptCharge pending) && pending.Receipt == id) StopReceiptCharge(sender, id);
            return;
        }
        PlayerControllerB player = PlayerByClient(sender);
        // Every other action needs a live player who is not morphed and not in a menu, with a
        // direction of about unit length.
        if (!player || IsMorphPlayer(player) || InUseMenu(player) || !UnitVector(direction)) return;
        // A power shot is allowed only while the player's active effect is Bean.
        if (action == GearInput.PowerShot) { if (!round.shipIsLeaving && GearFor(player) == Gear.Bean) SpawnPowerShot(player, direction.normalized); return; }
        if (action != GearInput.UseHeld) return;
        GrabbableObject item = player.currentlyHeldObjectServer;
        // The held item must be the one named by id, owned by the sender and not in a pocket, so
        // one client cannot use another player's item.
        if (!item || !item.IsSpawned || item.NetworkObjectId != id || item.OwnerClientId != sender || item.isPocketed) return;
        CrewGear gear = GearOf(item);
        // && binds tighter than ||, so while the ship is leaving only receipts can be used.
        if (!gear || round.shipIsLeaving && gear.Kind != Gear.Receipt) return;
        switch (gear.Kind)
        {
            case Gear.Gum: case Gear.Bean: case Gear.Slime: case Gear.UltraGum:
                // Consumables do not stack: a player with any active effect gets notice 1, and the
                // item is kept.
                if (GearFor(player) != Gear.None) { NotifyGear(sender, 1); return; }
                // ChooseMorph returning 0 means no form, so a Slime then fails with notice 10 and
                // is not used up.
                int form = gear.Kind == Gear.Slime ? ChooseMorph() : 0;
                if (gear.Kind == Gear.Slime && form == 0) { NotifyGear(sender, 10); return; }
                // The duration goes in vector.x. The item is despawned only after the effect has
                // been published.
                PublishGear(GearEvent.Active, sender, 0, (byte)gear.Kind, form, player.transform.position, new Vector3(GearEffectDuration, 0f, 0f));
                item.NetworkObject.Despawn(); break;
            case Gear.Tape: AddToTape(player, item, direction); break;
            case Gear.Receipt: UseReceipt(player, item, gear); break;
        }
    }
    private void SendSnapshot(ulong client)
    {
        // The host already holds all state locally, so snapshots go only to other connected
        // clients.
        if (!net.ConnectedClients.ContainsKey(client) || client == net.LocalClientId) return;
        // Bundle records are loaded before bundleRecords is read below.
        LoadBundleRecords();
        foreach (KeyValuePair<ulong, EffectState> active in gearEffects)
        {
            EffectState state = active.Value;
            // The remaining time is sent, not the full duration, and is clamped at zero.
            // ApplyGearEvent ignores a zero duration, so an effect that has just expired is not
            // revived.
            SendGearEvent(client, GearEvent.Active, active.Key, 0, (byte)state.Kind, state.Form, state.Player.transform.position, new Vector3(Mathf.Max(0f, state.Until - Time.unscaledTime), 0f, 0f));
        }
        foreach (KeyValuePair<ulong, TicketAnchor> anchor in ticketAnchors)
            SendGearEvent(client, GearEvent.Mark, anchor.Key, 0, anchor.Value.Level << 2 | anchor.Value.Flags, anchor.Value.Seed, anchor.Value.Point, new(anchor.Value.Yaw, 0f, 0f));
        foreach (NetworkObject spawned in net.SpawnManager.SpawnedObjects.Values)
        {
            GrabbableObject item = spawned.GetComponent<GrabbableObject>();
            CrewGear gear = GearOf(item);
            if (!gear) continue;
            // Bundles send their stored contents, and used receipts (SaveData 1) send their value,
            // so late joiners see the same items.
            if (gear.Kind == Gear.Bundle && bundleRecords.TryGetValue(gear.SaveData, out BundleRecord record))
                SendGearEvent(client, GearEvent.Packed, spawned.NetworkObjectId, 0, item.scrapValue, gear.SaveData, BundleIndices(record), new(record.Weight, 0f, 0f));
            if (gear.Kind == Gear.Receipt && gear.SaveData == 1)
                SendGearEvent(client, GearEvent.Scrap, spawned.NetworkObjectId, 0, item.scrapValue, 1, Vector3.zero, Vector3.zero);
        }
    }
    private void PublishGear(GearEvent action, ulong id, ulong item = 0, int data = 0, int extra = 0, Vector3 position = default, Vector3 vector = default)
    {
        // The event is applied locally first, then sent to every other client, so the server's
        // state changes before the broadcasts go out.
        ApplyGearEvent(action, id, item, data, extra, position, vector);
        foreach (ulong client in net.ConnectedClientsIds) if (client != net.LocalClientId) SendGearEvent(client, action, id, item, data, extra, position, vector);
    }
    private void SendGearEvent(ulong client, GearEvent action, ulong id, ulong item, int data, int extra, Vector3 position, Vector3 vector)
    {
        using FastBufferWriter writer = new(GearEventBytes, Allocator.Temp);
        byte value = (byte)action;
        writer.WriteValueSafe(in value); writer.WriteValueSafe(in id); writer.WriteValueSafe(in item);
        writer.WriteValueSafe(in data); writer.WriteValueSafe(in extra); writer.WriteValueSafe(in position); writer.WriteValueSafe(in vector);
        messenger.SendNamedMessage(GearEventMessage, client, writer);
    }
    private void ReceiveGearEvent(ulong sender, FastBufferReader packet)
    {
        // Only events from client 0, the server, with the exact size are applied.
        if (sender != 0 || packet.Length - packet.Position != GearEventBytes) return;
        packet.ReadValueSafe(out byte action); packet.ReadValueSafe(out ulong id); packet.ReadValueSafe(out ulong item);
        packet.ReadValueSafe(out int data); packet.ReadValueSafe(out int extra); packet.ReadValueSafe(out Vector3 position); packet.ReadValueSafe(out Vector3 vector);
        ApplyGearEvent((GearEvent)action, id, item, data, extra, position, vector);
    }
    private void ApplyGearEvent(GearEvent action, ulong id, ulong item, int data, int extra, Vector3 position, Vector3 vector)
    {
        switch (action)
        {
            case GearEvent.Active:
                PlayerControllerB player = PlayerByClient(id);
                // Duplicates are ignored, so an effect that arrives through both a snapshot and a
                // broadcast is applied once, as is one with no remaining time.
                if (player && !(vector.x <= 0f) && !gearEffects.ContainsKey(id))
                {
                    EffectState state = new(this, player, (Gear)(byte)data, extra, vector.x);
                    gearEffects.Add(id, state);
                    state.Apply();
                }
                break;
            case GearEvent.End:
                if (gearEffects.TryGetValue(id, out EffectState effect))
                {
                    // The entry is removed before Restore, and the teleport happens only for a
                    // living player when the server marked the end as cramped.
                    gearEffects.Remove(id);
                    if (data == 1 && effect.Player && !effect.Player.isPlayerDead) effect.Player.TeleportPlayer(position, false);
                    effect.Restore();
                }
                break;
            case GearEvent.Notice:
                if (id == net.LocalClientId) ShowGearNotice(data);
                break;
            case GearEvent.ChargeReceipt:
                // The charge start time is recorded here, so each client's HUD times the charge
                // from when this event arrived.
                chargingReceipt = item; receiptChargeStarted = Time.unscaledTime; receiptHudActive = true;
                break;
            case GearEvent.EndReceiptCharge:
                // Only the receipt that started the charge can hide the HUD.
                if (chargingReceipt == item) receiptHudActive = false;
                break;
            case GearEvent.Mark:
                // Splits the packed data back into Level and Flags; the seed comes from extra and
                // the yaw from vector.x.
                ticketAnchors[id] = new TicketAnchor { Level = data >> 2, Flags = data & 3, Point = position, Yaw = vector.x, Seed = extra };
                DrawTicketMark(id, position, data & 3);
                break;
            case GearEvent.Recall:
                RemoveTicketMark(item);
                CrewGear used = GearOf(FindGearObject(item));
                // A recall uses up the receipt (SaveData 1) on every peer, and UseReceipt then
                // refuses it.
                if (used) used.SaveData = 1;
                PlayerControllerB recalled = PlayerByClient(id);
                if (recalled) ApplyRecall(recalled, position, vector.x, data);
                break;
            case GearEvent.ClearMark: RemoveTicketMark(id); break;
            case GearEvent.Packed:
            case GearEvent.Scrap:
                GrabbableObject existing = FindGearObject(id);
                // Packed and Scrap values can arrive before the object has spawned on this client,
                // so they are held for up to 8 s and TickGear applies them later.
                if (existing) SetGearValue(existing, data, extra, vector, position);
                else pendingValues[id] = new PendingValue { Value = data, SaveData = extra, Extras = vector, Models = position, Until = Time.unscaledTime + 8f };
                break;
            case GearEvent.PowerLaunch:
                // The lowest bit of the shot id picks which variant AnimateShot plays.
                if (gearEffects.TryGetValue(item, out EffectState shooter)) shooter.AnimateShot((id & 1) == 0);
                RenderPowerShot(id, position, vector);
                break;
            case GearEvent.PowerImpact:
                ConfirmOwnPowerHit(item, data);
                RemovePowerVisual(id, position, true);
                break;
            case GearEvent.PowerMiss: RemovePowerVisual(id, position, false); break;
        }
    }
    private void NotifyGear(ulong id, int message)
    {
        // The server shows its own notices directly and sends them to other clients;
        // ApplyGearEvent shows a notice only on the client it names.
        if (id == net.LocalClientId) ShowGearNotice(message);
        else SendGearEvent(id, GearEvent.Notice, id, 0, message, 0, Vector3.zero, Vector3.zero);
    }
    private void ShowGearNotice(int message)
    {
        // Codes 1 to 11 come from the NotifyGear calls; any other code shows the generic failure
        // text.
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
            _ => "Could not use this item.",
        };
        gearNoticeUntil = Time.unscaledTime + 3f;
    }
    /// <summary>
    /// Effects are keyed by actualClientId, the same id used in PublishGear(Active).
    /// </summary>
    private Gear GearFor(PlayerControllerB player) => player && gearEffects.TryGetValue(player.actualClientId, out EffectState state) ? state.Kind : Gear.None;
    private void DrawTicketMark(ulong id, Vector3 point, int flags)
    {
        // A mark already drawn for this receipt is replaced, not duplicated.
        if (ticketMarkers.TryGetValue(id, out GameObject old) && old) Destroy(old);
        GameObject marker = new("Return Receipt marker");
        // Ship marks (flag 2) hold a point in elevator-local space and are parented to the
        // elevator so they move with the ship.
        if ((flags & 2) != 0 && round.elevatorTransform) { marker.transform.SetParent(round.elevatorTransform, false); marker.transform.localPosition = point; }
        else marker.transform.position = point;
        Part("Papier przyklejony do podłogi", marker.transform, gearBox, gearPaper, new Vector3(0f, 0.018f, 0f), new Vector3(0.20f, 0.008f, 0.15f));
        Light light = marker.AddComponent<Light>();
        light.range = 0.75f; light.intensity = 0.45f; light.color = new(1f, 0.53f, 0.14f); light.shadows = LightShadows.None;
        ticketMarkers[id] = marker;
    }
    private void RemoveTicketMark(ulong id)
    {
        ticketAnchors.Remove(id);
        if (ticketMarkers.TryGetValue(id, out GameObject marker) && marker) Destroy(marker);
        ticketMarkers.Remove(id);
    }
    private bool AnchorExists(TicketAnchor anchor)
    {
        // A ship mark stays valid as long as the elevator exists. Other marks need the same level
        // id and map seed they were made with, and a loaded scene.
        if ((anchor.Flags & 2) != 0) return round.elevatorTransform;
        return round.currentLevel && anchor.Level == round.currentLevelID && anchor.Seed == round.randomMapSeed && SceneManager.GetSceneByName(round.currentLevel.sceneName).isLoaded;
    }
    private void UseReceipt(PlayerControllerB player, GrabbableObject item, CrewGear receipt)
    {
        ulong id = player.actualClientId, receiptId = item.NetworkObjectId;
        if (receipt.SaveData == 1) { NotifyGear(id, 3); return; }
        // A receipt with a valid mark starts a one-second charge, which other code completes. A
        // second use while charging does nothing.
        if (ticketAnchors.TryGetValue(receiptId, out TicketAnchor existing) && AnchorExists(existing))
        {
            if (!receiptCharges.ContainsKey(id))
            {
                receiptCharges.Add(id, new ReceiptCharge { Receipt = receiptId, Due = Time.unscaledTime + 1f });
                SendReceiptUi(id, GearEvent.ChargeReceipt, receiptId);
            }
            return;
        }
        Vector3 origin = player.transform.position;
        // Casts 0.75 down from 0.18 above the feet, so marking requires ground close under the
        // player; otherwise notice 4.
        if (!Physics.Raycast(origin + Vector3.up * 0.18f, Vector3.down, 0.75f, round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain"), QueryTriggerInteraction.Ignore)) { NotifyGear(id, 4); return; }
        bool ship = round.shipInnerRoomBounds && round.shipInnerRoomBounds.bounds.Contains(origin + Vector3.up * 0.25f);
        // Flags: 2 for inside the ship, 1 for inside the facility, 0 for outdoors.
        int flags = ship ? 2 : player.isInsideFactory ? 1 : 0;
        // Ship positions are stored relative to the elevator, to match how DrawTicketMark parents
        // ship marks.
        PublishGear(GearEvent.Mark, receiptId, position: ship ? round.elevatorTransform.InverseTransformPoint(origin) : origin, data: round.currentLevelID << 2 | flags, extra: round.randomMapSeed, vector: new(player.transform.eulerAngles.y, 0f, 0f));
        NotifyGear(id, 2);
    }

}
