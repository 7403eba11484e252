/*
 * Places, previews and animates a pocket bridge, and builds the power-aura art and gear sounds for
 * the plugin. While the bridge is held, a key-driven length dial sends a BridgeLength input;
 * ChangeBridgeLength checks such a request and publishes BridgeLength, which ShowBridgeLength
 * applies by storing the length as the kit's saved state (a Scrap event). Preview and deployment share FindBridgeSpanFrom, which needs floor at
 * both ends, a real gap between them and room for the span to swing. Placed bridges are kept in
 * bridges by id and start raised. TickBridges lowers them; on the server it tests the swing
 * against players and publishes BridgeStruck, which CrushLocalPlayer turns into a death on the
 * struck client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering.HighDefinition;
using Rng = System.Random;

namespace PrzedmiotyKompanii {
public sealed partial class CompanyItemsPlugin : BaseUnityPlugin {
    /// <summary>
    /// Picks the form from the EnemyAI component on the prefab. A missing type or prefab, or an
    /// outside or daytime enemy, gives 0; an inside enemy with none of the listed AI types gives
    /// MorphForm.None.
    /// </summary>
    private static int FormOf(EnemyType type) {
        if (!type || !type.enemyPrefab || type.isOutsideEnemy || type.isDaytimeEnemy) return 0;
        var enemy = type.enemyPrefab.GetComponent<EnemyAI>();
        // The type tests run in order, so the first matching AI class decides the form.
        return enemy is HoarderBugAI ? (int)MorphForm.HoardingBug
            : enemy is PufferAI ? (int)MorphForm.SporeLizard
            : enemy is FlowermanAI ? (int)MorphForm.Bracken
            : enemy is SpringManAI ? (int)MorphForm.CoilHead
            : (int)MorphForm.None;
    }
    /// <summary>
    /// True when the player holds shrink gear or Gear.Slime, or is a zombie. Before a plugin
    /// instance exists it is simply false.
    /// </summary>
    private static bool AvoidTarget(PlayerControllerB player) {
        CompanyItemsPlugin main = instance;
        if (!main) return false;
        Gear holding = main.GearFor(player);
        return IsShrinkGear(holding) || holding == Gear.Slime || IsZombie(player);
    }
    /// <summary>
    /// False whenever no plugin instance exists.
    /// </summary>
    private static bool IsPowerPlayer(PlayerControllerB player) =>
        instance && instance.GearFor(player) == Gear.Bean;

    /// <summary>
    /// The key defaults to R, and the tone built here is the click played on a length change.
    /// </summary>
    private void BindBridgeDial() {
        bridgeDialKey = Config.Bind("Pocket Bridge", "Length Dial Key", Key.R,
            "Turn the length dial while holding Pocket Bridge. Hold Shift to shorten the bridge.");
        bridgeDialClick = GearTone("Pocket Bridge dial", .09f, 760f, 540f, .3f);
    }
    /// <summary>
    /// The kit is despawned only after BridgePlaced has been published with both end points, so it
    /// is used up only when a span fits. A failed search sends a NotifyGear notice to the player's
    /// client and leaves the kit in hand.
    /// </summary>
    private void DeployBridge(PlayerControllerB player, GrabbableObject kit, Vector3 direction) {
        if (!CanDeployFieldGear(player)) return;
        if (!FindBridgeSpan(player, direction, GearOf(kit).BridgeMeters,
            out Vector3 start, out Vector3 end)) NotifyGear(player.actualClientId, 31);
        else {
            PublishGear(GearEvent.BridgePlaced, kit.NetworkObjectId, 0UL, 0, 0, start, end);
            kit.NetworkObject.Despawn(true);
        }
    }
    /// <summary>
    /// Uses the player's feet and FieldEye point, so the preview and deployment run the same test
    /// for the same aim.
    /// </summary>
    private bool FindBridgeSpan(PlayerControllerB player, Vector3 aim, int meters,
        out Vector3 start, out Vector3 end) =>
        FindBridgeSpanFrom(player.transform.position, FieldEye(player), aim, meters, out start, out end);
    /// <summary>
    /// Both ends stay default unless every step passes. The returned ends sit 0.082 above
    /// the floor hits.
    /// </summary>
    private bool FindBridgeSpanFrom(Vector3 foot, Vector3 eye, Vector3 aim, int meters,
        out Vector3 start, out Vector3 end) {
        start = end = default;
        // Only the horizontal part of the aim counts, so looking down does not tilt the span. An
        // aim close to vertical leaves too short a route and fails.
        Vector3 route = Vector3.ProjectOnPlane(aim, Vector3.up);
        // Lengths outside MinimumBridgeMeters..MaximumBridgeMeters are rejected, the same range the
        // dial clamps to.
        if (route.sqrMagnitude < .02f || meters < MinimumBridgeMeters || meters > MaximumBridgeMeters) return false;
        route.Normalize();
        // The near anchor is sought one player radius ahead, then .18 m ahead if that misses, so a
        // player standing right at an edge can still anchor.
        if (!TryFieldFloor(foot + route * .55f, .55f, .5f, out RaycastHit first) &&
            !TryFieldFloor(foot + route * .18f, .55f, .5f, out first)) return false;
        // The eye must have a clear line to a point just above the anchor, so a span cannot be
        // placed through a wall.
        if (Physics.Linecast(eye, first.point + Vector3.up * .19f, FieldGeometryMask,
            QueryTriggerInteraction.Ignore)) return false;
        // The far-floor search widens with length: 2 m gives .26, raised to .46; 10 m gives 1.3;
        // about 27 m or more reaches the 3.5 cap.
        float probe = Mathf.Clamp(meters * .13f, .46f, 3.5f);
        // The far floor is sought at exactly the dialed distance along the route from the near
        // anchor.
        if (!TryFieldFloor(first.point + route * meters, probe, probe, out RaycastHit second) ||
            !SpansGap(first.point, second.point)) return false;
        start = first.point + Vector3.up * .082f;
        end = second.point + Vector3.up * .082f;
        return ClearBridgeSweep(start, end);
    }
    /// <summary>
    /// Casts down from .2 m above interior points spaced about .25 m apart; the end points
    /// themselves are not sampled. A run of misses worth .65 m counts as a gap, and any hit resets
    /// the run. Example: 4 m gives 16 steps of .25 m, so three misses in a row (.75 m) return true,
    /// but two (.5 m) do not.
    /// </summary>
    private bool SpansGap(Vector3 start, Vector3 end) {
        float length = Vector3.Distance(start, end); int steps = Mathf.CeilToInt(length / .25f);
        int missing = 0;
        for (int index = 1; index < steps; index++)
            if (!Physics.Raycast(Vector3.Lerp(start, end, (float)index / steps) + Vector3.up * .2f, Vector3.down,
                .55f, FieldGeometryMask, QueryTriggerInteraction.Ignore)) { if ((missing = missing + 1) * length / steps >= .65f) return true; }
            else missing = 0;
        return false;
    }
    /// <summary>
    /// Returns null unless the player is alive and controlled, has a camera, has no menu open and
    /// no speech restriction, and holds an unspent bridge still confirmed in hand. A null result
    /// also stops the dial and the preview.
    /// </summary>
    private CrewGear HeldBridge(PlayerControllerB player) {
        if (!player || !player.isPlayerControlled || player.isPlayerDead || !player.gameplayCamera ||
            InUseMenu(player) || IsSpeechRestricted(player)) return null;
        GrabbableObject held = player.currentlyHeldObjectServer;
        CrewGear gear = GearOf(held);
        return gear && gear.Kind == Gear.PocketBridge && !gear.IsSpent &&
            StillHoldingGear(player, held.NetworkObjectId) ? gear : null;
    }
    /// <summary>
    /// A fresh press steps at once. Holding the key repeats after .33 s, then every .11 s.
    /// Releasing it resets the timer to 0. Shift makes the step negative.
    /// </summary>
    private void ReadBridgeDial(PlayerControllerB player, CrewGear gear) {
        Keyboard keyboard = Keyboard.current; Key key = bridgeDialKey.Value;
        if (keyboard == null || key == Key.None || !keyboard[key].isPressed) { nextBridgeDialRepeat = 0; return; }
        KeyControl control = keyboard[key]; float now = Time.unscaledTime;
        // A zero timer means no fresh press was seen, so a key already held when the bridge was
        // picked up does not repeat.
        if (!control.wasPressedThisFrame && (nextBridgeDialRepeat == 0 || now < nextBridgeDialRepeat)) return;
        nextBridgeDialRepeat = now + (control.wasPressedThisFrame ? .33f : .11f);
        int delta = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed ? -1 : 1;
        // Only a real change inside MinimumBridgeMeters..MaximumBridgeMeters is sent, and it
        // travels as the x of a vector.
        int next = Mathf.Clamp(gear.BridgeMeters + delta, MinimumBridgeMeters, MaximumBridgeMeters);
        if (next != gear.BridgeMeters && messenger != null)
            SendGearInput(GearInput.BridgeLength, player.currentlyHeldObjectServer.NetworkObjectId,
                Vector3.right * next);
    }
    /// <summary>
    /// The request is dropped unless this player still holds this exact bridge and x is a whole
    /// number of at least 2 with y and z zero. An unchanged length publishes nothing.
    /// </summary>
    private void ChangeBridgeLength(PlayerControllerB player, ulong id, Vector3 requested) {
        CrewGear held = HeldBridge(player);
        if (!held || player.currentlyHeldObjectServer.NetworkObjectId != id ||
            requested.x < MinimumBridgeMeters || requested.x > MaximumBridgeMeters ||
            requested.x != (int)requested.x || requested.y != 0 || requested.z != 0) return;
        int meters = (int)requested.x; if (meters == held.BridgeMeters) return;
        PublishGear(GearEvent.BridgeLength, id, 0UL, meters, 0, default, default);
    }
    /// <summary>
    /// For the kit's owner, a real change resets the preview timer so the next frame redraws at the
    /// new length, and it plays the click. The event is applied whatever the comparison gives.
    /// </summary>
    private void ShowBridgeLength(ulong id, int meters) {
        GrabbableObject grabbable = FindGearObject(id); CrewGear gear = GearOf(grabbable);
        if (gear && gear.Kind == Gear.PocketBridge && gear.BridgeMeters != meters && grabbable.IsOwner) {
            nextBridgePreview = 0; PlayOneShot(bridgeDialClick, grabbable.transform.position, .28f, 4f, 1f);
        }
        ApplyGearEvent(GearEvent.Scrap, id, 0UL, 0, meters, default, default);
    }
    /// <summary>
    /// Shown only while the local player holds a usable bridge. The 270 by 50 px card is centred
    /// horizontally, 87 px below screen centre.
    /// </summary>
    private void DrawBridgeHud() {
        if (!net) return; CrewGear gear = HeldBridge(LocalPlayer); if (!gear) return;
        Rect rect = new((Screen.width - 270f) * .5f, Screen.height * .5f + 87f, 270f, 50f);
        string key = bridgeDialKey.Value == Key.None ? "Length dial key disabled" :
            $"[{bridgeDialKey.Value}] Longer   [Shift+{bridgeDialKey.Value}] Shorter";
        DrawUtilityCard(rect, $"BRIDGE SPAN  {gear.BridgeMeters} m\n{key}", new Color(.33f, .95f, .72f));
    }
    /// <summary>
    /// The dial is read every frame, but the preview is refreshed only every 0.12
    /// seconds of unscaled time. Ship phases, the ship room and the elevator hide it.
    /// </summary>
    private void UpdateBridgePreview() {
        PlayerControllerB player = LocalPlayer; CrewGear gear = HeldBridge(player);
        if (gear) ReadBridgeDial(player, gear);
        else nextBridgeDialRepeat = 0;
        if (!gear || !round.shipHasLanded || round.inShipPhase || round.shipIsLeaving ||
            player.isInHangarShipRoom || player.isInElevator) {
            // Zeroing the timer lets the preview redraw at once when conditions return.
            if (bridgePreview) bridgePreview.gameObject.SetActive(false); nextBridgePreview = 0; return;
        }
        if (Time.unscaledTime < nextBridgePreview) return;
        nextBridgePreview = Time.unscaledTime + .12f;
        // The preview follows the camera's forward vector, which may differ from the direction
        // given to DeployBridge.
        if (!FindBridgeSpan(player, player.gameplayCamera.transform.forward, gear.BridgeMeters,
            out Vector3 start, out Vector3 end)) {
            if (bridgePreview) bridgePreview.gameObject.SetActive(false); return;
        }
        // Built once and reused. Its rails and end bars span local z from 0 to 1, so scaling z by
        // the span length stretches the frame exactly over the span.
        if (!bridgePreview) {
            if (!bridgePreviewMaterial) bridgePreviewMaterial = Finish(new Color(.33f, .95f, .72f), true);
            bridgePreview = CreateFieldModel("Pocket Bridge placement preview", start, Quaternion.identity, false);
            for (int side = -1; side <= 1; side += 2) {
                Part("Preview rail", bridgePreview, gearBox, bridgePreviewMaterial,
                    new Vector3(side * BridgeWidth * .5f, 0, .5f), new Vector3(.035f, .025f, 1));
                Part("Preview end", bridgePreview, gearBox, bridgePreviewMaterial,
                    new Vector3(0, 0, side < 0 ? 0 : 1), new Vector3(BridgeWidth, .025f, .025f));
            }
        }
        // Lifted .08 m and turned to face from start to end.
        bridgePreview.SetPositionAndRotation(start + Vector3.up * .08f, Quaternion.LookRotation(end - start));
        bridgePreview.localScale = new Vector3(1, 1, Vector3.Distance(start, end));
        bridgePreview.gameObject.SetActive(true);
    }
    /// <summary>
    /// Destroys the preview and resets the timer, so a later preview is rebuilt fresh.
    /// </summary>
    private void ClearBridgePreview() {
        if (bridgePreview) Destroy(bridgePreview.gameObject); bridgePreview = null; nextBridgePreview = 0;
    }
    /// <summary>
    /// Fails on any geometry overlap in three tests: a small box at the hinge, the deck swept
    /// through 21 poses from raised to level, and a box whose vertical extent runs from .22 m to
    /// 1.78 m above the span line, shortened by 0.12 at each end.
    /// </summary>
    private bool ClearBridgeSweep(Vector3 start, Vector3 end) {
        Quaternion basis = Quaternion.LookRotation(end - start); float reach = Vector3.Distance(start, end);
        if (Physics.CheckBox(start + Vector3.up * .11f, new Vector3(.29f, .1f, .16f),
            basis, FieldGeometryMask, QueryTriggerInteraction.Ignore)) return false;
        for (int step = 0; step <= 20; step++) {
            float angle = BridgeRaisedAngle * step / 20f;
            Quaternion rotation = BridgeAngle(basis, angle);
            // Each pose uses the shortened reach, trimmed by .18 m so the landing floor does not
            // count as blocking.
            float visible = BridgeReach(reach, angle);
            Vector3 blockArea = new(.525f, .06f, (visible - .18f) * .5f);
            if (Physics.CheckBox(start + rotation * (Vector3.forward * (visible * .5f)),
                blockArea, rotation, FieldGeometryMask, QueryTriggerInteraction.Ignore)) return false;
        }
        return !Physics.CheckBox((start + end) * .5f + Vector3.up, new Vector3(.39f, .78f, reach * .5f - .12f),
            basis, FieldGeometryMask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Tilts the level rotation up about its local x axis by angle degrees; 0 leaves the span
    /// level.
    /// </summary>
    private static Quaternion BridgeAngle(Quaternion basis, float angle) =>
        basis * Quaternion.Euler(-angle, 0, 0);
    /// <summary>
    /// Full length when level. At BridgeRaisedAngle it becomes length times 0.52, and for
    /// spans over 5 m that is capped at 2.6. Longer spans use the exponent length/5, so
    /// they shrink sooner: for 10 m at half the angle, 1 - 0.5² gives .75 of the change.
    /// </summary>
    private static float BridgeReach(float length, float angle) {
        float amount = Mathf.Clamp01(angle / BridgeRaisedAngle);
        if (length <= 5f) return Mathf.Lerp(length, length * .52f, amount);
        return Mathf.Lerp(length, Mathf.Min(length * .52f, 2.6f),
            1 - Mathf.Pow(1 - amount, length / 5f));
    }

    /// <summary>
    /// Ignored for an id already shown or during ship phase. Subtracting elapsed backdates the
    /// start, so a bridge shown late resumes at its current pose, already down if BridgeDropSeconds
    /// have passed. The deck collider is on only once the bridge is down, and the opening sound
    /// plays only within .05 s of placement.
    /// </summary>
    private void ShowBridge(ulong id, Vector3 start, Vector3 end, float elapsed) {
        if (bridges.ContainsKey(id) || round.inShipPhase) return;
        PrepareFieldArt();
        Bridge bridge = new() { Start = start, End = end, Length = Vector3.Distance(start, end),
            LevelRotation = Quaternion.LookRotation(end - start), Started = net.ServerTime.Time - elapsed, Down = elapsed >= BridgeDropSeconds };
        bridge.Root = CreateFieldModel("Pocket Bridge anchor", start, bridge.LevelRotation, true);
        // The anchor is sized by the horizontal span, rounded to whole meters.
        BuildBridgeAnchor(bridge.Root, Mathf.RoundToInt(Vector3.ProjectOnPlane(end - start, Vector3.up).magnitude));
        bridge.Hinge = GearModelGroup(bridge.Root, "Swinging bridge span"); BuildBridgeDeck(bridge.Hinge, bridge.Length);
        bridge.Deck = bridge.Hinge.gameObject.AddComponent<BoxCollider>(); bridge.Deck.center = new Vector3(0, 0, bridge.Length * .5f);
        bridge.Deck.size = new Vector3(BridgeWidth, BridgeThickness, bridge.Length); bridge.Deck.enabled = bridge.Down;
        PoseBridge(bridge, DropAngle(elapsed)); bridges.Add(id, bridge);
        if (elapsed <= .05f) PlayOneShot(bridgeOpening, start, .59f, 18f, 1f);
    }
    /// <summary>
    /// Stays fully raised until 0.16 seconds, then falls with a cubic ease-in. At halfway,
    /// amount .5 still leaves 87.5% of the angle, so most of the fall happens near the end.
    /// </summary>
    private static float DropAngle(float elapsed) {
        float amount = Mathf.InverseLerp(.16f, BridgeDropSeconds, elapsed);
        return BridgeRaisedAngle * (1 - amount * amount * amount);
    }
    private static void PoseBridge(Bridge bridge, float angle) {
        bridge.Hinge.rotation = BridgeAngle(bridge.LevelRotation, angle);
        bridge.Hinge.localScale = new Vector3(1, 1, BridgeReach(bridge.Length, angle) / bridge.Length);
    }
    /// <summary>
    /// Only bridges not yet down are posed. The server checks the sweep only on frames where the
    /// angle fell since the last one. Once the time is up, the bridge is marked down, its deck
    /// collider is enabled and the impact plays at the far end.
    /// </summary>
    private void TickBridges(double now) {
        foreach (Bridge bridge in bridges.Values) if (!bridge.Down) {
            float elapsed = (float)(now - bridge.Started), angle = DropAngle(elapsed);
            PoseBridge(bridge, angle);
            if (net.IsServer && angle < bridge.PreviousAngle) CheckBridgeSweep(bridge, angle);
            bridge.PreviousAngle = angle;
            if (elapsed >= BridgeDropSeconds) {
                bridge.Down = true; bridge.Deck.enabled = true; PlayOneShot(bridgeImpact, bridge.End, .68f, 22f, 1f);
            }
        }
    }
    /// <summary>
    /// Tests each live, controlled player who has a character controller, has not been struck by
    /// this bridge yet, and is within length + 2 m of the hinge.
    /// </summary>
    private void CheckBridgeSweep(Bridge bridge, float angle) {
        foreach (PlayerControllerB target in round.allPlayerScripts)
            if (target && target.isPlayerControlled && !target.isPlayerDead && target.thisController &&
                target.thisController.enabled && !bridge.Struck.Contains(target.actualClientId) &&
                (target.transform.position - bridge.Start).sqrMagnitude <= (bridge.Length + 2) * (bridge.Length + 2)) {
                // Slices keep the deck tip moving about .25 m per test, capped at 3°. For 10 m,
                // .25 rad over the length is about 1.43°, so a 6° drop is tested in 5 slices.
                float maximumArc = Mathf.Min(3f, .25f * Mathf.Rad2Deg / bridge.Length);
                int parts = Mathf.Max(1, Mathf.CeilToInt((bridge.PreviousAngle - angle) / maximumArc));
                for (int index = 1; index <= parts; index++) {
                    float itemAngle = Mathf.Lerp(bridge.PreviousAngle, angle, (float)index / parts);
                    if (!BridgeTouchesPlayer(bridge.Start, BridgeAngle(bridge.LevelRotation, itemAngle),
                        BridgeReach(bridge.Length, itemAngle), target.thisController)) continue;
                    // Recording the client means each bridge strikes a player at most once. The
                    // published force pushes forward along the span and down.
                    bridge.Struck.Add(target.actualClientId);
                    PublishGear(GearEvent.BridgeCrush, target.actualClientId, 0UL, 0, 0, default,
                        bridge.LevelRotation * Vector3.forward * 3f + Vector3.down * 4f);
                    break;
                }
            }
    }
    /// <summary>
    /// Moves the capsule into bridge space, where the deck is a slab .525 wide and .06 thick on
    /// each side of its centre line, running along z from 0.24 to length. Contact means a
    /// sample point lies closer to the slab than the scaled capsule radius.
    /// </summary>
    private static bool BridgeTouchesPlayer(Vector3 pivot, Quaternion rotation,
        float length, CharacterController capsule) {
        Vector3 scale = capsule.transform.lossyScale;
        float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float half = Mathf.Max(0, capsule.height * Mathf.Abs(scale.y) * .5f - radius);
        Vector3 bottom = capsule.transform.TransformPoint(capsule.center),
            local = Quaternion.Inverse(rotation) * (bottom - pivot),
            axis = Quaternion.Inverse(rotation) * capsule.transform.up;
        // Seven points along the capsule axis, from the capsule centre out to half its straight
        // part on each side.
        for (int sample = -3; sample <= 3; sample++) {
            Vector3 point = local + axis * (half * (sample / 3f));
            float sideways = Mathf.Max(0, Mathf.Abs(point.x) - .525f);
            float above = Mathf.Max(0, Mathf.Abs(point.y) - .06f);
            float along = point.z - Mathf.Clamp(point.z, .24f, length);
            if (sideways * sideways + above * above + along * along < radius * radius) return true;
        }
        return false;
    }
    /// <summary>
    /// Only the addressed client acts, killing its own living player with the given force as a
    /// crushing death.
    /// </summary>
    private void CrushLocalPlayer(ulong client, Vector3 force) {
        if (client != net.LocalClientId) return; PlayerControllerB player = LocalPlayer;
        if (player && !player.isPlayerDead)
            player.KillPlayer(force, true, CauseOfDeath.Crushing, 0);
    }
    /// <summary>
    /// Built once, with auraRibbon as the guard. Eight rows of two vertices rise from y 0 to 1 and
    /// taper to a narrow tip, drifting sideways as they rise.
    /// </summary>
    private void PrepareAuraArt() {
        if (auraRibbon) return;
        PreparePowerArt();
        Vector3[] points = new Vector3[16]; Vector2[] uvs = new Vector2[points.Length]; List<int> triangles = new(84);
        for (int index = 0; index < 8; index++) {
            float amount = index / 7f, width = .31f * (.42f + Mathf.Sin(amount * Mathf.PI * .88f)) * (1.02f - amount),
                offset = amount * (.08f + .12f * Mathf.Sin(amount * 13)); int at = index * 2;
            points[at] = new Vector3(offset - width, amount, amount * (.08f - amount * .25f));
            points[at + 1] = new Vector3(offset + width, amount, points[at].z);
            uvs[at] = new Vector2(0, amount); uvs[at + 1] = new Vector2(1, amount);
            // Each quad is listed with both windings so the ribbon shows from either side: 7 quads
            // times 12 indices fills the 84 reserved.
            if (index != 7) triangles.AddRange(new[] { at, at + 2, at + 1, at + 1, at + 2, at + 3,
                at, at + 1, at + 2, at + 1, at + 3, at + 2 });
        }
        auraRibbon = new Mesh { name = "Power aura ribbon", vertices = points, uv = uvs }; auraRibbon.SetTriangles(triangles, 0);
        auraRibbon.normals = Enumerable.Repeat(Vector3.forward, points.Length).ToArray(); auraRibbon.RecalculateBounds();
        // Opacity peaks across the middle of the width, fades in over the bottom ninth, thins
        // toward the top and ripples with flow. The texture is built premultiplied.
        Texture2D texture = AuraTexture("Feathered energy", 64, (x, y) => {
            float body = Mathf.Sin(x * Mathf.PI), flow = .7f + .22f * Mathf.Sin(y * 23f + x * 9) +
                .08f * Mathf.Sin(y * 51 - x * 18);
            return Mathf.Pow(body, 1.35f) * Mathf.SmoothStep(0, 1, y * 9) * Mathf.Pow(1 - y, .58f) *
                flow;
        }, true);
        auraGold = AuraMaterial(texture, new Color(2.4f, 1.02f, .045f, 1));
        auraWhite = AuraMaterial(texture, new Color(2.8f, 2.14f, .52f, 1));
        palmGold = AuraMaterial(texture, new Color(.94f, .42f, .08f, 1));
        palmWhite = AuraMaterial(texture, new Color(.94f, .76f, .3f, 1));
        powerSleeve = WornFinish(new Color32(127, 48, 25, 255), new Color32(205, 96, 56, 255), 163);
        // Zero where the larger of |2x-1| and |2y-1| is at most .7, rising to full at the border
        // over the last .3, with glint adding sparkle.
        auraEdges = AuraTexture("Power Bean peripheral glow", 96, (x, y) => {
            float favouriteView = Mathf.Clamp01((Mathf.Max(Mathf.Abs(2 * x - 1), Mathf.Abs(2 * y - 1)) - .7f) /
                .3f), glint = .74f + .17f * Mathf.Sin(41 * x + 16 * y) +
                .09f * Mathf.Sin(76 * x - 28 * y);
            return Mathf.Pow(favouriteView, 1.5f) * glint;
        });
    }
    /// <summary>
    /// Samples opacity at coordinates normalised to 0..1. Premultiplied output sets the grey level
    /// equal to alpha; otherwise the colour stays white. Apply uploads without mipmaps and drops
    /// the CPU copy.
    /// </summary>
    private static Texture2D AuraTexture(string title, int size, Func<float, float, float> opacity,
        bool premultiplied = false) {
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { name = title,
            filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] bytes = new Color32[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
            byte alpha = (byte)Mathf.RoundToInt(255 * Mathf.Clamp01(opacity(x / (size - 1f), y / (size - 1f))));
            byte color = premultiplied ? alpha : (byte)255; bytes[y * size + x] = new Color32(color, color, color, alpha);
        }
        texture.SetPixels32(bytes); texture.Apply(false, true); return texture;
    }
    /// <summary>
    /// Only materials exposing _UnlitColorMap get the texture, a transparent surface, one-to-one
    /// source and destination blending and no depth writes, so the glow adds light without hiding
    /// what lies behind it.
    /// </summary>
    private static Material AuraMaterial(Texture2D texture, Color tint) {
        Material material = Finish(tint, true);
        if (material.HasProperty("_UnlitColorMap")) {
            material.SetTexture("_UnlitColorMap", texture);
            HDMaterial.SetSurfaceType(material, true); HDMaterial.SetAlphaClipping(material, false);
            material.SetFloat("_BlendMode", 1); HDMaterial.ValidateMaterial(material);
            material.SetFloat("_SrcBlend", 1); material.SetFloat("_DstBlend", 1);
            material.SetFloat("_ZWrite", 0);
        }
        return material;
    }
    /// <summary>
    /// Built once, with powerCore as the guard, after PrepareArt. Channel values above 1 give HDR
    /// glow.
    /// </summary>
    private void PreparePowerArt() {
        if (powerCore) return; PrepareArt();
        powerCore = Finish(new Color(2.6f, 2.25f, 1.18f), true);
        powerGold = Finish(new Color(1.69f, 1.01f, .11f), true);
        powerAmber = Finish(new Color(1.17f, .7f, .035f), true);
        powerWake = Prism("Smuga pocisku energii", 10, new[] { -1.8f, -1.1f,
            -.57f, -.23f, .01f, .21f, .32f }, new[] { .008f, .021f, .064f, .125f, .176f, .135f, .01f }, false);
    }
    /// <summary>
    /// In each formula, the Min(1, t*k) terms fade in over 1/k of t, and the Pow(1-p, …) and Exp
    /// terms decay as p rises. Here the pop tone falls from 480 to 240 as p goes from 0 to 1.
    /// </summary>
    private void LoadGearSounds() {
        gumPop = Synth("Pęknięcie balona", .26f, (t, p, n) => (.39f * n +
            .16f * Mathf.Sin(6.28318f * t * (480 - 240 * p))) *
            Mathf.Pow(1 - p, 3.2f) * Mathf.Min(1, t * 780));
        // The phase 94t + 600t² rises in frequency with t, and sin(pπ) swells and then fades.
        powerCharge = Synth("Nagły wzrost energii", .52f, (t, p, n) => (.2f * Mathf.Sin(6.28318f *
            (94 * t + 600 * t * t)) + n * .08f) * Mathf.Sin(p * Mathf.PI));
        powerPulse = Synth("Pocisk energii", .15f, (t, p, n) => (.24f * Mathf.Sin(6.28318f * t *
            (670 - 370 * p)) + n * .09f) * Mathf.Pow(1 - p, 2.2f) * Mathf.Min(1, t * 500));
        // The main tone falls from 165 to 70 as p runs to 1, under a noise layer and a higher
        // sweep.
        powerImpact = Synth("Power Bean energy impact", .34f, (t, p, n) => (.4f *
            Mathf.Sin(2 * Mathf.PI * t * (165 - 95 * p)) + .29f * n + .11f *
            Mathf.Sin(t * (2350 - 900 * p))) * Mathf.Min(1, t * 470) * Mathf.Pow(1 - p, 2.8f));
        // The tone's phase is wobbled by a sine of t*40, its loudness is pulsed at t*110,
        // and the noise dies away as Exp(-4.5p).
        mutagenSplash = Synth("Mutagen Slime splash", .46f, (t, p, n) => (.23f *
            Mathf.Sin(t * (1700 - 1300 * p) + 3 * Mathf.Sin(t * 40f)) *
            (.66f + .34f * Mathf.Sin(t * 110)) + .36f * n * Mathf.Exp(-p * 4.5f)) *
            Mathf.Min(1, t * 260) * Mathf.Pow(1 - p, 2.2f));
    }
}
}
