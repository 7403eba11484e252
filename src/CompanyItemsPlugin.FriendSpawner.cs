/*
 * Adds the rescue signal item and per-frame animation for several transient effects. UpdateVisuals
 * advances charge orbs, flying projectiles, explosion bursts and shattered wreckage from their
 * start times, and ClearVisuals destroys them all at once. UseFriendSpawner runs the item's use:
 * it checks that the item is unused and that the ship has landed, then either finds a spot beside
 * the caller for a random dead player and publishes a revive, or spawns a hostile masked enemy
 * there. ApplyFriendRevive and BeginFriendMimic are where those published events take effect, and
 * each plays the signal sound and ring.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        private void UpdateVisuals()
        {
            // Each charge effect is timed with unscaled time, so pausing or slowing game time does
            // not stall it. The loop walks a snapshot because removing entries from a dictionary
            // while enumerating it directly would throw.
            if (chargeVisuals.Count > 0)
                foreach (var entry in chargeVisuals.ToArray())
                {
                    var visual = entry.Value;
                    var age = Time.unscaledTime - visual.Start;
                    // An effect is dropped once its root object is gone or three seconds past its
                    // charge duration, which catches charges that were never stopped.
                    if (!visual.Root || age > visual.Duration + 3f)
                    {
                        StopChargeEffect(entry.Key);
                        continue;
                    }
                    var progress = Mathf.Clamp01(age / visual.Duration);
                    // The orb grows from 0.055 to 0.18 as the charge fills, for example 0.1175 at
                    // half charge.
                    visual.Orb.localScale = Vector3.one * (0.055f + progress * 0.125f);
                    visual.Light.intensity = .8f + progress * 2.8f;
                }
            if (flightVisuals.Count > 0)
                foreach (var entry in flightVisuals.ToArray())
                {
                    // A projectile moves along a straight line at constant Speed from where it
                    // started, and is removed 2.85 seconds after launch.
                    var visual = entry.Value; var age = Time.time - visual.Started;
                    if (age > 2.85f) RemoveFlightEffect(entry.Key);
                    else visual.Root.transform.position = visual.Start + visual.Direction * (Speed * age);
                }
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (var i = bursts.Count - 1; i >= 0; i--)
            {
                var burst = bursts[i]; var age = Time.time - burst.Started;
                if (age >= BurstLifetime) { UnityEngine.Object.Destroy(burst.Root); bursts.RemoveAt(i); continue; }
                // The ring uses ease-out over 0.64 s: at p = 0.5, e = 1 - 0.25 = 0.75, so it
                // covers three quarters of its radius in half the time.
                var p = Mathf.Clamp01(age / .64f); var e = 1 - (1 - p) * (1 - p);
                var listener = round ? round.activeCamera : null;
                // With no active camera the listener distance defaults to 5, which is past the 1.3
                // fade range, so the flash keeps full size.
                var distance = listener ? Vector3.Distance(listener.transform.position, burst.Root.transform.position) : 5f;
                var flash = Mathf.Clamp01(age / .085f);
                var proximity = Mathf.Clamp01(distance / 1.3f);
                var fade = Mathf.Pow(1 - Mathf.Clamp01(age / .58f), 2);
                // The flash swells and collapses within 0.085 s, peaking at 0.0425 s. It shrinks
                // when the camera is within 1.3 units so it does not fill the view.
                burst.Flash.localScale = Vector3.one * (Mathf.Sin(flash * Mathf.PI) * Mathf.Min(.94f, burst.Radius * .085f) * proximity);
                // The light fades quadratically and reaches zero at 0.58 s.
                burst.Light.intensity = fade * 7.5f;
                burst.Wave.widthMultiplier = (1 - p) * .12f * burst.Radius / 11f;
                // Rebuilds the shock ring as a horizontal circle of evenly spaced points at the
                // current radius e × Radius.
                for (int j = 0; j < burst.Wave.positionCount; j++)
                {
                    var angle = j * Mathf.PI * 2 / burst.Wave.positionCount;
                    burst.Wave.SetPosition(j, new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (e * burst.Radius));
                }
                var ballistic = Mathf.Clamp01(age / .34f);
                var mist = Mathf.Clamp01((age - .07f) / 1.3f);
                foreach (var ember in burst.Fire)
                {
                    // Embers fly out with ease-out over 0.34 s, and their size rises and falls as
                    // a sine hump that ends at zero.
                    ember.Part.localPosition = ember.Travel * (1 - (1 - ballistic) * (1 - ballistic));
                    var proximityScale = listener ? Mathf.Clamp01(Vector3.Distance(ember.Part.position, listener.transform.position) / 1.25f) : 1f;
                    ember.Part.localScale = ember.Size * (Mathf.Sin(ballistic * Mathf.PI) * proximityScale);
                }
                // One shared property block tints every puff. Its alpha rises and falls over 1.3 s
                // after a 0.07 s delay, with a peak of 0.48.
                smokeProperties.SetColor(SmokeTint, new Color(.25f, .21f, .18f, Mathf.Sin(mist * Mathf.PI) * .48f));
                foreach (var puff in burst.Smoke)
                {
                    // Puffs start at 23% of their travel, drift out to the full distance and rise
                    // 1.6 units as the mist phase runs.
                    puff.Part.localPosition = puff.Travel * (.23f + mist * .77f) + Vector3.up * mist * 1.6f;
                    var viewer = listener ? puff.Part.position - listener.transform.position : Vector3.forward;
                    // The puff is turned to face the camera. The check skips LookRotation when the
                    // puff sits at the camera position, where the direction vector would be near
                    // zero.
                    if (viewer.sqrMagnitude > .001f) puff.Part.rotation = Quaternion.LookRotation(viewer);
                    // Puffs closer than 0.42 units to the camera vanish and reach full size at
                    // 1.35 units, so smoke does not cover the screen when standing inside it.
                    var distanceFade = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.42f, 1.35f, viewer.magnitude));
                    puff.Part.localScale = puff.Size * (.4f + mist * .6f) * distanceFade;
                    puff.Renderer.SetPropertyBlock(smokeProperties);
                }
                var force = Mathf.Clamp01(age / 1.1f);
                // Sparks shoot out fast (square root of time), fall by 2·force² and shrink to
                // nothing by the end of 1.1 seconds.
                foreach (var spark in burst.Sparks) { spark.Part.localPosition = spark.Travel * Mathf.Sqrt(force) + Vector3.down * (2 * force * force); spark.Part.localScale = spark.Size * (1 - force); }
            }
            for (var i = shatteredStaves.Count - 1; i >= 0; i--)
            {
                // Here p is elapsed seconds rather than a fraction, so shard Travel and Spin are
                // per-second rates.
                var wreckage = shatteredStaves[i]; var p = Time.time - wreckage.Started;
                if (p >= .92f) { UnityEngine.Object.Destroy(wreckage.Root); shatteredStaves.RemoveAt(i); continue; }
                // This applies free fall of ½·9.8·t² in world space, converted to the wreckage's
                // local space so that a rotated root still drops straight down. At 0.5 s that is
                // 1.225 units.
                var gravity = wreckage.Root.transform.InverseTransformVector(Vector3.down * (4.9f * p * p));
                // Shards keep full size until 0.42 s, then shrink linearly to zero at 0.92 s, when
                // the wreckage is destroyed.
                var fade = 1 - Mathf.InverseLerp(.42f, .92f, p);
                foreach (var shard in wreckage.Shards)
                {
                    shard.Part.localPosition = shard.Start + shard.Travel * p + gravity;
                    shard.Part.localRotation = Quaternion.Euler(shard.Spin * p);
                    shard.Part.localScale = shard.Size * fade;
                }
            }
        }

        private void ClearVisuals()
        {
            // Keys are copied first because the stop methods are handed keys from the same
            // dictionaries that are being enumerated.
            foreach (var client in chargeVisuals.Keys.ToArray()) StopChargeEffect(client);
            foreach (var client in flightVisuals.Keys.ToArray()) RemoveFlightEffect(client);
            foreach (var burst in bursts) UnityEngine.Object.Destroy(burst.Root);
            bursts.Clear();
            foreach (var wreckage in shatteredStaves) UnityEngine.Object.Destroy(wreckage.Root);
            shatteredStaves.Clear();
        }

        /// <summary>
        /// Draws the other HUD layers every GUI pass, then the fireball charge bar only while a
        /// local wand charge with positive duration is active.
        /// </summary>
        private void OnGUI()
        {
            DrawGearHud();
            DrawCrewUtilityHud();
            DrawBridgeHud();
            DrawSmileOverlay();
            if (!localWand || localDuration <= 0) return;
            // The bar is 212 pixels wide, so starting 106 pixels left of centre centres it
            // horizontally; it sits 43 pixels below screen centre.
            var width = Screen.width * .5f - 106; var top = Screen.height * .5f + 43;
            // Charge is the fraction of duration elapsed in unscaled time. For example, 1 s into a
            // 2 s charge gives a 106-pixel fill.
            var charge = Mathf.Clamp01((Time.unscaledTime - localStart) / localDuration);
            // GUI.color is global state, so the previous value is saved here and restored after
            // the fill is drawn.
            var old = GUI.color; GUI.color = new Color(.12f, .07f, .045f, .92f);
            // The dark backing panel extends 10 pixels beyond the bar on each side (232 = 212 +
            // 20).
            GUI.DrawTexture(new Rect(width - 10, top - 4, 232, 41), Texture2D.whiteTexture); GUI.color = Color.white;
            GUI.Label(new Rect(width, top, 212, 22), "Charging Fireball"); GUI.color = new Color(1f, .54f, .14f);
            GUI.DrawTexture(new Rect(width, top + 24, 212 * charge, 5), Texture2D.whiteTexture); GUI.color = old;
        }

        /// <summary>
        /// Ends every effect keyed to this client before a revive, so that no zombie, gear, eye,
        /// receipt or smile state carries over into the new life.
        /// </summary>
        private void ClearRetiredEffects(ulong client)
        {
            StopZombieCharge(client);
            if (zombies.ContainsKey(client)) EndZombie(client);
            if (gearEffects.ContainsKey(client)) PublishGear(GearEvent.End, client, 0, 0, 0, default, default);
            EyeState state;
            if (eyes.TryGetValue(client, out state)) PublishGear(GearEvent.EyeEnd, client, state.Item, 0, 0, default, default);
            ReceiptCharge receipt;
            if (receiptCharges.TryGetValue(client, out receipt)) StopReceiptCharge(client, receipt.Receipt);
            if (playerSmiles.ContainsKey(client)) PublishGear(GearEvent.SmileEnd, client, 0, 0, 0, default, default);
        }

        /// <summary>
        /// Applies a published revive on every peer. It does nothing unless the id maps to a valid
        /// slot whose player is still dead, so a repeated event for an already living player is
        /// ignored.
        /// </summary>
        private void ApplyFriendRevive(ulong id, ulong corpseId, int flags, int sourceSlot, Vector3 position, float yaw)
        {
            if (!round.ClientPlayerList.TryGetValue(id, out var slot) || slot < 0 || slot >= round.allPlayerScripts.Length) return;
            var player = round.allPlayerScripts[slot];
            if (!player || player.actualClientId != id || !player.isPlayerDead) return;
            var corpse = player.deadBody;
            // The sender encodes "no corpse" as -1 cast to ulong, which is this all-ones value. In
            // that case the player's own ragdoll's grab object is used.
            var proxy = corpseId != 0xffffffffffffffff ? FindGearObject(corpseId) : null;
            if (!proxy && corpse) proxy = corpse.grabBodyObject;
            // The corpse item is taken out of whoever carries it before it is destroyed, so no
            // inventory slot keeps a reference to a destroyed object.
            if (proxy) ForgetCorpseInInventory(proxy);
            player.deadBody = null;
            if (corpse) UnityEngine.Object.Destroy(corpse.gameObject);
            player.ResetPlayerBloodObjects(true);
            // This block clears every death, animation, sinking, hindrance and holding state field
            // so the body starts clean instead of inheriting what it had when it died.
            player.setPositionOfDeadPlayer = player.snapToServerPosition = false;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.inVehicleAnimation = player.inSpecialInteractAnimation = false;
            player.inAnimationWithEnemy = player.enemyWaitingForBodyRagdoll = player.redirectToEnemy = null;
            player.disableSyncInAnimation = player.freeRotationInInteractAnimation = false;
            player.disableMoveInput = player.disableLookInput = player.disableInteract = false;
            player.clampLooking = player.isClimbingLadder = player.inShockingMinigame = false;
            player.overridePoisonValue = false;
            player.isSinking = player.isUnderwater = false;
            player.sinkingValue = 0f;
            player.sourcesCausingSinking = 0;
            player.hinderedMultiplier = 1f;
            player.isMovementHindered = 0;
            player.externalForces = player.externalForceAutoFade = Vector3.zero;
            player.isFallingFromJump = false;
            player.ResetFallGravity();
            player.DisableJetpackControlsLocally();
            player.Crouch(false);
            player.health = FriendHealth;
            player.criticallyInjured = player.hasBeenCriticallyInjured = player.bleedingHeavily = false;
            player.activatingItem = player.twoHanded = player.twoHandedAnimation = player.isHoldingObject = false;
            player.currentlyHeldObject = player.currentlyHeldObjectServer = null;
            player.carryWeight = 1f;
            player.holdingWalkieTalkie = player.speakingToWalkieTalkie = player.voiceMuffledByEnemy = false;
            // Location flags use bit 1 for inside the factory, bit 2 for the ship room and bit 4
            // for the elevator, matching how TryFriendArrival packs them.
            player.isInElevator = (flags & FriendElevator) != 0;
            player.isInHangarShipRoom = (flags & FriendShipRoom) != 0;
            player.isInsideFactory = (flags & FriendInterior) != 0;
            player.parentedToElevatorLastFrame = false;
            player.overrideGameOverSpectatePivot = null;
            player.isInGameOverAnimation = 0f;
            player.hasBegunSpectating = false;
            player.spectatedPlayerScript = null;
            player.ResetZAndXRotation();
            player.DisablePlayerModel(player.gameObject, true, true);
            if (player.helmetLight) player.helmetLight.enabled = false;
            if (player.mapRadarDotAnimator) player.mapRadarDotAnimator.SetBool("dead", false);
            if (player.playerBodyAnimator)
            {
                player.playerBodyAnimator.SetBool("Limp", false);
                player.playerBodyAnimator.SetBool("cancelHolding", true);
                player.playerBodyAnimator.SetTrigger("SA_stopAnimation");
            }
            // Teleports to the arrival spot with the given yaw, and records the resulting position
            // as the previous one so the next movement update does not see a jump.
            player.TeleportPlayer(position, true, yaw, false, true);
            player.oldPlayerPosition = player.transform.localPosition;
            // Round bookkeeping is updated on every peer, so the round no longer counts everyone
            // as dead.
            round.livingPlayers++;
            round.allPlayersDead = false;
            // Only the revived player's own client switches back to its gameplay camera. A
            // spectating local player just refreshes the spectate boxes.
            if (player == LocalPlayer) RestoreFriendView(player, sourceSlot);
            else if (LocalPlayer && LocalPlayer.isPlayerDead) HUDManager.Instance.UpdateBoxesSpectateUI();
            round.UpdatePlayerVoiceEffects();
            PlayFriendSignal(position, true);
        }

        /// <summary>
        /// Restores the local first-person view and HUD after death: it switches the camera and
        /// audio listener, shows the arms, resets game-over UI, filters and ear ringing, and sets
        /// visor cracks and health to the revive values.
        /// </summary>
        private void RestoreFriendView(PlayerControllerB player, int sourceSlot)
        {
            round.SetSpectateCameraToGameOverMode(false, player);
            round.SwitchCamera(player.gameplayCamera);
            player.ChangeAudioListenerToObject(player.gameplayCamera.gameObject);
            player.thisPlayerModel.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            player.thisPlayerModelArms.enabled = true;
            player.playerScreen.enabled = true;
            // The reverb preset is copied from the calling player, who stands next to the arrival
            // spot, so audio matches the surrounding room.
            if (sourceSlot >= 0 && sourceSlot < round.allPlayerScripts.Length && round.allPlayerScripts[sourceSlot])
                player.reverbPreset = round.allPlayerScripts[sourceSlot].reverbPreset;
            var hud = HUDManager.Instance;
            hud.RemoveSpectateUI();
            hud.gameOverAnimator.ResetTrigger("gameOver");
            hud.gameOverAnimator.SetTrigger("revive");
            hud.HideHUD(false);
            hud.SetCracksOnVisor(50);
            hud.UpdateHealthUI(FriendHealth, false);
            hud.audioListenerLowPass.enabled = false;
            hud.SetNearDepthOfFieldEnabled(false);
            hud.setUnderwaterFilter = false;
            hud.cadaverFilter = 0f;
            SoundManager.Instance.earsRingingTimer = 0f;
            SoundManager.Instance.alternateEarsRinging = false;
            round.SendChangedWeightEvent();
            ShowGearNotice(29);
        }

        /// <summary>
        /// Removes a corpse item from its holder's inventory without dropping it into the world.
        /// </summary>
        private static void ForgetCorpseInInventory(GrabbableObject proxy)
        {
            var holder = proxy.playerHeldBy;
            if (!holder || holder.ItemSlots == null) return;
            // When the corpse sits in the item-only slot, 50 is used as the marker value
            // for that slot. Otherwise the slot is its index in ItemSlots, or -1 if it is absent.
            var slot = holder.ItemOnlySlot == proxy ? 50 : Array.IndexOf(holder.ItemSlots, proxy);
            if (slot < 0) return;
            // If the corpse is the item currently in hand, the separate held-item detach path is
            // used instead of just clearing the slot.
            if (holder.currentlyHeldObjectServer == proxy && holder.currentItemSlot == slot)
            {
                DetachZombieHeldItem(holder, proxy, slot);
                return;
            }
            if (slot == 50) holder.ItemOnlySlot = null;
            else holder.ItemSlots[slot] = null;
            // Each item adds weight minus one to carry weight, so that amount is subtracted back.
            // For example, a weight of 1.3 lowers carry weight by 0.3, clamped to the range 1 to
            // 10.
            holder.carryWeight = Mathf.Clamp(holder.carryWeight - (proxy.itemProperties.weight - 1f), 1f, 10f);
            // Only the owner's client has HUD icons and sends the weight change.
            if (!holder.IsOwner) return;
            var hud = HUDManager.Instance;
            if (slot == 50) hud.itemOnlySlotIcon.enabled = false;
            else hud.itemSlotIcons[slot].enabled = false;
            StartOfRound.Instance.SendChangedWeightEvent();
        }

        private void PlayFriendSignal(Vector3 position, bool rescue)
        {
            PrepareGearArt();
            // Materials and sounds are built once, on the first signal, and cached in fields for
            // later calls.
            if (!dispatchGreen)
            {
                dispatchGreen = Finish(new Color(.37f, 1.13f, .69f), true);
                dispatchAmber = Finish(new Color(1.51f, .42f, .095f), true);
                // The rescue chime is a rising sine sweep with a little noise. Its envelope
                // reaches full volume within 1/42 of the clip, then decays.
                dispatchChime = Synth("Rescue signal", .64f, (t, p, noise) =>
                    (.28f * Mathf.Sin(Mathf.PI * 2f * (445f * t + 190f * t * t)) + .045f * noise) *
                    Mathf.Pow(1f - p, 1.7f) * Mathf.Min(1, p * 42f));
                // The interference sound is a falling sweep buried in noise, swelled by a sine
                // envelope and chopped by a fast absolute-sine pulse.
                dispatchStatic = Synth("Signal interference", .64f, (t, p, noise) =>
                    (.25f * Mathf.Sin(Mathf.PI * 2f * (310f * t - 145f * t * t)) + .38f * noise) *
                    Mathf.Sin(Mathf.PI * p) * Mathf.Abs(Mathf.Sin(42f * t)));
            }
            // A successful rescue plays the chime and green ring; a summoned enemy plays static
            // and an amber ring.
            PlayOneShot(rescue ? dispatchChime : dispatchStatic, position + Vector3.up * .85f, .92f * 0.80f, 19f, 1f);
            StartCoroutine(AnimateFriendSignal(position, rescue ? dispatchGreen : dispatchAmber));
        }

        private IEnumerator AnimateFriendSignal(Vector3 position, Material color)
        {
            // The coroutine captures the network manager at its start and stops early if it
            // changes, so a ring started in one session does not continue into another.
            var session = net;
            var signal = new GameObject("Friend Spawner signal");
            signal.transform.position = position;
            var ring = Part("Signal halo", signal.transform, gearRing, color, Vector3.zero, Vector3.one);
            ring.localRotation = Quaternion.Euler(90f, 0, 0);
            // Over 0.53 s the halo rises from 0.14 to 1.82 units and widens from 0.23 to 1.2
            // radius, staying thin at 0.018.
            var end = Time.unscaledTime + .53f;
            while (net == session && Time.unscaledTime < end && signal)
            {
                var progress = 1 - (end - Time.unscaledTime) / .53f;
                ring.localPosition = Vector3.up * Mathf.Lerp(.14f, 1.82f, progress);
                var radius = Mathf.Lerp(.23f, 1.2f, progress);
                ring.localScale = new Vector3(radius, radius, .018f);
                yield return null;
            }
            if (signal) UnityEngine.Object.Destroy(signal);
        }

        /// <summary>
        /// Handles one use of the rescue item and publishes the resulting event. A nonzero SaveData
        /// on the gear makes the use stop with a notice.
        /// </summary>
        private void UseFriendSpawner(PlayerControllerB caller, GrabbableObject item, CrewGear gear, Vector3 aim)
        {
            if (gear.SaveData != 0) { NotifyGear(caller.actualClientId, 24); return; }
            var manager = RoundManager.Instance;
            // Use is only allowed while landed on a level that spawns enemies and scrap, and not
            // while the ship is in its ship phase or leaving.
            if (!round.shipHasLanded || round.inShipPhase || round.shipIsLeaving || !manager || !manager.currentLevel || !manager.currentLevel.spawnEnemiesAndScrap)
            { NotifyGear(caller.actualClientId, 25); return; }
            FindRescueCandidates();
            // Picks one dead player at random with the item's own random source; with nobody dead,
            // the code falls through to the enemy spawn.
            var guest = rescueCandidates.Count == 0 ? null : rescueCandidates[itemRandom.Next(rescueCandidates.Count)];
            var direction = Vector3.ProjectOnPlane(aim, Vector3.up);
            // A squared length under 0.04 means the horizontal part of the aim is shorter than
            // 0.2, as when looking almost straight up or down, so the body's forward direction is
            // used instead.
            if (direction.sqrMagnitude < .04f) direction = Vector3.ProjectOnPlane(caller.transform.forward, Vector3.up);
            direction.Normalize();
            if (guest)
            {
                // The arrival spot is found before any state changes, so a failed search leaves
                // the dead player and the item untouched.
                if (!TryFriendArrival(caller, guest, direction, null, out var arrival, out var flags)) { NotifyGear(caller.actualClientId, 26); return; }
                var corpse = FindFriendCorpse(guest);
                ClearRetiredEffects(guest.actualClientId);
                MarkFriendSignalUsed(caller, item);
                // The revived player faces back along the search direction, towards the caller.
                var rotation = Quaternion.LookRotation(-direction, Vector3.up);
                var yaw = rotation.eulerAngles.y;
                PublishGear(GearEvent.FriendRevive, guest.actualClientId,
                    (ulong)(corpse ? (long)corpse.NetworkObjectId : -1L), flags, (int)caller.playerClientId, arrival, new Vector3(yaw, 0, 0));
                // The corpse object is despawned after the revive is published. ApplyFriendRevive
                // then finds nothing to destroy by id on peers where it is already gone.
                if (corpse && corpse.IsSpawned) corpse.NetworkObject.Despawn(true);
                NotifyGear(caller.actualClientId, 28);
                return;
            }
            var type = FriendMimicType();
            // An enemy is never summoned from the ship room or elevator, and TryFriendArrival also
            // rejects ship-interior spots when given an enemy type.
            if (!type || caller.isInHangarShipRoom || caller.isInElevator || !TryFriendArrival(caller, caller, direction, type, out var position, out _))
            { NotifyGear(caller.actualClientId, 27); return; }
            var mimic = SpawnFriendMimic(manager, type, position, -direction);
            if (!mimic) { NotifyGear(caller.actualClientId, 27); return; }
            MarkFriendSignalUsed(caller, item);
            PublishGear(GearEvent.FriendMimic, mimic.NetworkObjectId, caller.actualClientId, caller.isInsideFactory ? 1 : 0, 0, position, default);
        }

        private void MarkFriendSignalUsed(PlayerControllerB player, GrabbableObject item)
        {
            PlayGearCue(GearCue.FriendClick, player, item, 0f);
            MarkGearSpent(item);
        }

        /// <summary>
        /// Collects dead players whose client is still connected and whose slot mapping is in range
        /// and matches the client id back to the same player.
        /// </summary>
        private void FindRescueCandidates()
        {
            rescueCandidates.Clear();
            foreach (var entry in round.ClientPlayerList)
            {
                if (!net.ConnectedClients.ContainsKey(entry.Key) ||
                    entry.Value < 0 || entry.Value >= round.allPlayerScripts.Length) continue;
                var player = round.allPlayerScripts[entry.Value];
                if (player && player.actualClientId == entry.Key && player.isPlayerDead) rescueCandidates.Add(player);
            }
        }

        /// <summary>
        /// Searches for a free standing spot near the caller. It tries every angle at each distance
        /// before moving on to the next distance, and the first spot that passes all checks wins.
        /// </summary>
        private bool TryFriendArrival(PlayerControllerB caller, PlayerControllerB guest, Vector3 aim, EnemyType mimic,
            out Vector3 arrival, out int flags)
        {
            arrival = default; flags = 0;
            var mask = round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain", "MiscLevelGeometry");
            var origin = caller.transform.position;
            var eyes = Vector3.up * .75f;
            var controller = guest.thisController;
            // Enemy spawns use a fixed capsule. Player revives use the guest's controller, but
            // never shorter than 1.65, with the centre raised to at least 53% of the height; with
            // height 1.65 that is at least 0.8745.
            var height = mimic ? 1.65f : Mathf.Max(1.65f, controller.height);
            var radius = mimic ? .42f : controller.radius;
            var center = mimic ? Vector3.up * (height * .5f) : controller.center;
            center.y = Mathf.Max(center.y, height * .53f);
            var template = mimic ? mimic.enemyPrefab.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true) : null;
            // For enemies, the nav-mesh query uses the prefab agent's type and area mask.
            // Otherwise it uses agent type 0 and all areas.
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = template ? template.agentTypeID : 0, areaMask = template ? template.areaMask : ~0 };
            foreach (var distance in FriendSearchDistances)
                foreach (var angle in FriendSearchAngles)
                {
                    var ring = origin + Quaternion.Euler(0, angle, 0) * aim * distance;
                    // A spot needs a clear line at eye height from the caller, ground within 1.9
                    // units below, and a normal with y at least 0.65, a slope of about 49° or
                    // less.
                    if (Physics.Linecast(origin + eyes, ring + eyes, mask, QueryTriggerInteraction.Ignore) ||
                        !Physics.Raycast(ring + eyes, Vector3.down, out var hit, 1.9f, mask, QueryTriggerInteraction.Ignore) ||
                        hit.normal.y < .65f) continue;
                    var candidate = hit.point + Vector3.up * .055f;
                    if (mimic)
                    {
                        // Enemy spots must also lie on the nav mesh within 0.68 units, no more
                        // than 0.42 units above or below the floor hit, and remain visible from
                        // the caller.
                        if (!UnityEngine.AI.NavMesh.SamplePosition(candidate, out var navigable, .68f, filter) ||
                            Mathf.Abs(navigable.position.y - hit.point.y) > .42f ||
                            Physics.Linecast(origin + eyes, navigable.position + eyes, mask, QueryTriggerInteraction.Ignore)) continue;
                        candidate = navigable.position;
                    }
                    if (!FitsAt(guest, candidate + Vector3.up * .045f, height, radius, center) || OccupiedFriendSpot(candidate)) continue;
                    var inside = round.shipInnerRoomBounds && round.shipInnerRoomBounds.bounds.Contains(candidate + eyes);
                    // The spot must be inside the ship room exactly when the caller is, so nobody
                    // is placed through the ship wall.
                    if (inside != caller.isInHangarShipRoom || (inside && mimic)) continue;
                    arrival = candidate;
                    // Packs bit 1 for inside the factory and bit 4 for elevator from the caller's
                    // state, and bit 2 from the spot's own ship-room test.
                    flags = (caller.isInsideFactory ? FriendInterior : 0) | (inside ? FriendShipRoom : 0) |
                        (caller.isInElevator ? FriendElevator : 0);
                    return true;
                }
            return false;
        }

        private bool OccupiedFriendSpot(Vector3 position)
        {
            foreach (var player in round.allPlayerScripts)
            {
                if (!player || player.isPlayerDead || !player.isPlayerControlled) continue;
                var offset = position - player.transform.position;
                // A living, controlled player within 1.2 units vertically and about 0.85 units
                // horizontally (the square root of 0.72) blocks the spot.
                if (Mathf.Abs(offset.y) < 1.2f && offset.x * offset.x + offset.z * offset.z < .72f) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds and caches the first loaded enemy type whose prefab has a MaskedPlayerEnemy
        /// component. It returns null if none is loaded, and searches again on later calls until
        /// one is found.
        /// </summary>
        private EnemyType FriendMimicType()
        {
            if (dispatchMimic) return dispatchMimic;
            foreach (var type in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (type && type.enemyPrefab && type.enemyPrefab.GetComponent<MaskedPlayerEnemy>())
                { dispatchMimic = type; break; }
            return dispatchMimic;
        }

        private MaskedPlayerEnemy SpawnFriendMimic(RoundManager manager, EnemyType type, Vector3 position, Vector3 direction)
        {
            try
            {
                // The spawn yaw comes from the facing direction, and any exception during spawning
                // is logged and turned into a null result.
                NetworkObjectReference reference = manager.SpawnEnemyGameObject(position,
                    Quaternion.LookRotation(direction).eulerAngles.y, -1, type);
                if (reference.TryGet(out var no, net) && no.TryGetComponent(out MaskedPlayerEnemy mimic))
                {
                    mimic.allowSpawningWithoutPlayer = true;
                    // The spawned enemy is flagged as spawned without a player, both locally and
                    // through its server RPC.
                    mimic.SetEnemyAsHavingNoPlayerServerRpc();
                    return mimic;
                }
            }
            catch (Exception error)
            { Logger.LogWarning("Friend Spawner could not spawn a Masked: " + error.GetBaseException().Message); }
            return null;
        }

        /// <summary>
        /// Receives the published summon event. Snapshot replays skip the sound and ring, only the
        /// server records the spawned enemy by network id, and every peer starts the activation
        /// coroutine with the current network manager.
        /// </summary>
        private void BeginFriendMimic(ulong id, ulong caller, bool inside, bool snapshot, Vector3 position)
        {
            if (!snapshot) PlayFriendSignal(position, false);
            if (net.IsServer && net.SpawnManager.SpawnedObjects.TryGetValue(id, out var networked) &&
                networked.TryGetComponent(out MaskedPlayerEnemy mimic)) dispatchedMimics[id] = mimic;
            StartCoroutine(ActivateFriendMimic(net, id, caller, inside));
        }
    }
}
