/*
 * Runs the per-player gear effects and the Harmony patches that enforce them. EffectState.Apply
 * starts an effect by Kind, Tick advances it each frame, and Restore undoes it, working from
 * values such as originalScale, originalNearClip and maxHealthBefore. The patches on
 * PlayerControllerB, GrabbableObject, HUDManager, WalkieTalkie, DissonanceComms and EnemyAI check
 * IsMorphPlayer, IsPowerPlayer or AvoidTarget. They then skip or rewrite the game's input, pickup,
 * chat, radio, voice, footstep, damage and targeting logic, and reach the player's EffectState
 * through gearEffects keyed by actualClientId. Bean flight is driven from the Update prefix, and
 * crashes come from the controller-hit postfix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using Unity.Netcode;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        private sealed partial class EffectState
        {
            /// <summary>
            /// Kinds other than Bean, Slime, Gum and UltraGum do nothing here. In the Bean branch,
            /// health is changed only on the owning client, while the aura and sound are built on
            /// every client that runs Apply.
            /// </summary>
            internal void Apply()
            {
                switch (Kind)
                {
                    case Gear.Bean:
                        if (Player.IsOwner)
                        {
                            // The previous value is read, and the setting raised to 1000, only when
                            // it is an int. maxHealthBefore stays empty otherwise, and Restore then
                            // leaves the setting alone.
                            object health = GeneralImprovementsHealth.Value?.GetValue(null);
                            if (health is int old)
                            {
                                maxHealthBefore = old;
                                GeneralImprovementsHealth.Value.SetValue(null, 1000);
                            }
                            // Restore later lowers health to at most healthBefore, so this value
                            // of 1000 lasts only while the effect is active.
                            Player.health = 1000;
                            // Health is now far above any injury level, so the critical state is
                            // cleared to match.
                            Player.MakeCriticallyInjured(false);
                            if (HUDManager.Instance)
                            {
                                // The HUD is refreshed at once so the new health shows without
                                // waiting for damage or healing to update it.
                                HUDManager.Instance.UpdateHealthUI(Player.health, false);
                            }
                        }
                        BuildAura();
                        plugin.PlayOneShot(plugin.powerCharge, Player.transform.position, .6f, 16);
                        break;
                    case Gear.Slime:
                        ApplyMorph();
                        plugin.PlayOneShot(plugin.gumPop, Player.transform.position, .54f, 12);
                        break;
                    case Gear.Gum:
                    case Gear.UltraGum:
                        // Example: UltraGum scales to 5% of the original size. The near clip
                        // becomes 0.05 × 0.16 unless the original was already smaller, so
                        // close walls stay visible to the shrunken camera.
                        float scale = Kind == Gear.UltraGum ? .05f : .2f;
                        // The scale is taken from originalScale rather than the current scale, so
                        // calling Apply again does not shrink the player further.
                        Player.transform.localScale = originalScale * scale;
                        // A zero originalNearClip leaves the camera untouched, and Restore applies
                        // the same check before writing it back.
                        if (originalNearClip > 0)
                        {
                            Player.gameplayCamera.nearClipPlane =
                                Mathf.Min(originalNearClip, scale * .16f);
                        }
                        plugin.ShowGumBubble(Player, .22f);
                        plugin.PlayOneShot(plugin.gumPop, Player.transform.position, .62f, 12);
                        break;
                }
            }
            /// <summary>
            /// Runs each frame. Shrink kinds record safe spots, Slime keeps the morph muted, and
            /// Bean animates the aura and fires shots. Any other kind, or a missing or dead player,
            /// returns without work.
            /// </summary>
            internal void Tick()
            {
                if (!Player || Player.isPlayerDead)
                {
                    return;
                }
                if (IsShrinkGear(Kind))
                {
                    // Only the server samples, once every 0.12 s of unscaled time. LastSpacious
                    // keeps the latest position where FitsAt found room for Height, Radius and
                    // Center.
                    if (plugin.net.IsServer && Time.unscaledTime >= safePositionAt)
                    {
                        safePositionAt = Time.unscaledTime + .12f;
                        if (plugin.FitsAt(Player, Player.transform.position, Height, Radius, Center))
                        {
                            LastSpacious = Player.transform.position;
                        }
                    }
                    // Shrink kinds return here so they never reach the Bean input code below.
                    return;
                }
                if (Kind == Gear.Slime)
                {
                    KeepMorphMuted();
                    return;
                }
                if (Kind != Gear.Bean)
                {
                    return;
                }
                // The aura is animated before the owner-only checks, so remote clients see it move
                // too.
                AnimateAura();
                if (!Player.IsOwner || Player.playerActions == null || !Player.gameplayCamera ||
                    InUseMenu(Player) || plugin.round.shipIsLeaving)
                {
                    return;
                }
                // Holding the use button fires repeatedly, at most once per PowerInterval, because
                // localShotAt is pushed forward on each shot. The shot is only sent as a PowerShot
                // input along the camera's forward direction; what it does is decided where
                // SendGearInput is handled.
                if (Player.playerActions.Movement.ActivateItem.IsPressed() &&
                    Time.unscaledTime >= plugin.localShotAt)
                {
                    plugin.localShotAt = Time.unscaledTime + PowerInterval;
                    plugin.SendGearInput(
                        GearInput.PowerShot,
                        0,
                        Player.gameplayCamera.transform.forward);
                }
            }
            /// <summary>
            /// Called from the Update prefix UsePowerFlight. Whenever the player can't steer (not
            /// owner, dead, animating, climbing, in a menu, or the ship leaving), Thrust is zeroed
            /// so no momentum carries over when control returns.
            /// </summary>
            internal void ApplyFlight()
            {
                if (!Player.IsOwner || !Player.thisController || !Player.gameplayCamera ||
                    Player.playerActions == null || Player.isPlayerDead ||
                    Player.inSpecialInteractAnimation || Player.inVehicleAnimation ||
                    Player.isClimbingLadder || InUseMenu(Player) || plugin.round.shipIsLeaving)
                {
                    Thrust = Vector3.zero;
                    return;
                }
                PlayerActions.MovementActions movement = Player.playerActions.Movement;
                Vector3 target = Vector3.zero;
                if (movement.Jump.IsPressed())
                {
                    // Clamping stops diagonal input from being faster: a stick at (1,1) becomes
                    // about (0.707,0.707).
                    Vector2 move = Vector2.ClampMagnitude(movement.Move.ReadValue<Vector2>(), 1);
                    Vector3 forward =
                        Vector3.ProjectOnPlane(
                            Player.gameplayCamera.transform.forward,
                            Vector3.up).normalized;
                    // Example: full forward stick gives 114 up plus 178 along the flattened camera
                    // forward, a target of about 211 in magnitude. With Jump released the target
                    // is zero.
                    target = Vector3.up * 114f +
                        (forward * move.y + Player.gameplayCamera.transform.right * move.x) * 178f;
                }
                // Thrust eases toward the target at 290 units per second while rising to it and
                // 280 while falling back to zero. From rest, reaching a target of 211 takes about
                // 0.73 s.
                Thrust = Vector3.MoveTowards(
                    Thrust,
                    target,
                    (target == Vector3.zero ? 280f : 290f) * Time.deltaTime);
                // Values with a squared magnitude of 1 or less are not added, so a fading thrust
                // stops pushing just before it reaches zero.
                if (Thrust.sqrMagnitude > 1)
                {
                    Player.externalForces += Thrust;
                }
            }
            /// <summary>
            /// Called from the OnControllerColliderHit postfix. The impact speed is the part of
            /// Thrust pointing into the surface. Triggers, other players and impacts under 83 are
            /// ignored. Example: 178 of forward thrust straight into a wall gives 178 and kills the
            /// player, while the same thrust glancing along the wall gives nearly 0.
            /// </summary>
            internal void FlightCollision(ControllerColliderHit collision)
            {
                if (!Player.IsOwner || Player.isPlayerDead || !collision.collider ||
                    collision.collider.isTrigger ||
                    collision.collider.GetComponentInParent<PlayerControllerB>() ||
                    -Vector3.Dot(Thrust, collision.normal) < 83f)
                {
                    return;
                }
                // A surface whose normal's y exceeds 0.55, hit while thrust points
                // up, is not a crash.
                if (collision.normal.y > .55f && Thrust.y > 0)
                {
                    return;
                }
                // The force is copied before Thrust is cleared, so the death uses the crash force,
                // and later hits find no thrust left.
                Vector3 force = Thrust;
                Thrust = Vector3.zero;
                plugin.PlayOneShot(plugin.shatterSound, collision.point, .7f, 22);
                Player.KillPlayer(force, true, CauseOfDeath.Gravity);
            }
            /// <summary>
            /// Builds the aura under the player transform. The owner gets a dimmer light and fewer
            /// parts (8 flames and 10 sparks) than remote viewers (12 and 22). AnimateAura replaces
            /// these light intensities on its first frame.
            /// </summary>
            private void BuildAura()
            {
                plugin.PreparePowerArt();
                visual = new GameObject("Power Bean aura");
                visual.transform.SetParent(Player.transform, false);
                auraLight = visual.AddComponent<Light>();
                auraLight.range = 3.2f;
                auraLight.color = new Color(1, .75f, .2f);
                auraLight.intensity = Player.IsOwner ? .42f : 1.5f;
                auraLight.shadows = LightShadows.None;
                flames = new Transform[Player.IsOwner ? 8 : 12];
                // Each flame is an empty ribbon holding an outer flame and a smaller, offset
                // bright core, so moving the ribbon in AnimateAura moves both. Every third ribbon
                // uses amber instead of gold.
                for (int index = 0; index < flames.Length; index++)
                {
                    Transform ribbon = new GameObject("Wstęga płomienia").transform;
                    ribbon.SetParent(visual.transform, false);
                    Part(
                        "Złoty płomień",
                        ribbon,
                        plugin.powerFlame,
                        index % 3 == 0 ? plugin.powerAmber : plugin.powerGold,
                        Vector3.zero,
                        Vector3.one);
                    Part(
                        "Jasne wnętrze płomienia",
                        ribbon,
                        plugin.powerFlame,
                        plugin.powerCore,
                        new Vector3(.025f, .04f, -.022f),
                        new Vector3(.39f, .8f, .94f));
                    flames[index] = ribbon;
                }
                sparks = new Transform[Player.IsOwner ? 10 : 22];
                // Sparks start at zero scale and stay invisible until AnimateAura sizes them.
                for (int index = 0; index < sparks.Length; index++)
                {
                    sparks[index] = Part(
                        "Żółta smuga energii",
                        visual.transform,
                        plugin.splinter,
                        index % 3 == 0 ? plugin.powerCore : plugin.powerGold,
                        Vector3.zero,
                        Vector3.zero);
                }
                // PowerArmMotion calls PoseShot in LateUpdate, after the animator has posed the
                // arms.
                visual.AddComponent<PowerArmMotion>().Attach(this);
                // The owner uses the first-person arm mesh and other clients use the full body. If
                // a palm bone is not found it stays null, and ShotOrigin then falls back.
                SkinnedMeshRenderer arms = Player.IsOwner ?
                    Player.thisPlayerModelArms : Player.thisPlayerModel;
                if (arms)
                {
                    leftPalm = arms.bones.FirstOrDefault(bone => bone && bone.name == "hand.L");
                    rightPalm = arms.bones.FirstOrDefault(bone => bone && bone.name == "hand.R");
                }
            }
            /// <summary>
            /// The palm is used only if it exists and lies within about 1.41 units of the fallback
            /// (squared distance under 2); otherwise the fallback position is returned.
            /// </summary>
            internal Vector3 ShotOrigin(Vector3 fallback, bool left)
            {
                Transform palm = left ? leftPalm : rightPalm;
                return palm && (palm.position - fallback).sqrMagnitude < 2 ?
                    palm.position : fallback;
            }
            /// <summary>
            /// Only records when and with which hand the cast began; PoseShot plays the motion over
            /// the next 0.24 s.
            /// </summary>
            internal void AnimateShot(bool left)
            {
                castAt = Time.time;
                leftCast = left;
            }
            internal void PoseShot()
            {
                // t runs from 0 to 1 over 0.24 s. Example: 0.12 s after the cast, t is 0.5 and
                // lift is sin(π/2) = 1, so the hand is pushed fully, 0.3 along the view forward
                // and 0.16 along the view up.
                float t = (Time.time - castAt) / .24f;
                if (t < 0 || t > 1 || !Player || Player.isPlayerDead || InUseMenu(Player))
                {
                    return;
                }
                float lift = Mathf.Sin(t * Mathf.PI);
                Transform head =
                    Player.gameplayCamera ? Player.gameplayCamera.transform : Player.transform;
                Vector3 cast =
                    (head.forward * .3f + head.up * .16f) * lift;
                if (leftCast)
                {
                    WandPose.MoveHand(Player, leftPalm, cast);
                }
                else
                {
                    WandPose.MoveRightHand(Player, cast);
                }
            }
            /// <summary>
            /// Flames are spaced evenly around a ring with a small wobble in angle. A per-flame
            /// wave from 0 to 1 sets the radius (0.47 to 0.58), tilt (−8° to 8°) and height.
            /// </summary>
            private void AnimateAura()
            {
                if (!visual || sparks == null)
                {
                    return;
                }
                float time = Time.time;
                // The camera direction is moved into player-local space so it can be compared with
                // the flames' local outward vectors. Remote viewers get zero, which never shortens
                // a flame.
                Vector3 viewDirection =
                    Player.IsOwner && Player.gameplayCamera ?
                        Player.transform.InverseTransformDirection(
                            Player.gameplayCamera.transform.forward) :
                        Vector3.zero;
                // The light pulses ±13% around its base at 10 radians per second.
                auraLight.intensity =
                    (Player.IsOwner ? .52f : 2.1f) *
                    (.87f + .13f * Mathf.Sin(time * 10));
                for (int index = 0; index < flames.Length; index++)
                {
                    float angle = index * 2 * Mathf.PI / flames.Length +
                        Mathf.Sin(time * 2.9f + index) * .15f;
                    float wave = .5f + .5f * Mathf.Sin(time * (11 + index % 3) + index * 2.35f);
                    Vector3 outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    flames[index].localPosition =
                        outward * (.47f + wave * .11f) +
                        Vector3.up * (.025f + index % 3 * .17f);
                    flames[index].localRotation =
                        Quaternion.LookRotation(outward) *
                        Quaternion.Euler(-8 + wave * 16, 0, 0);
                    // Flames that point along the owner's view are shortened by up to 57%.
                    // Example: a flame straight ahead with wave 1 is (0.85 + 0.73) × 0.43 ≈ 0.68
                    // tall instead of 1.58.
                    float viewCatch = Mathf.Max(0, Vector3.Dot(outward, viewDirection));
                    float height = (.85f + wave * .73f) * (1 - viewCatch * .57f);
                    flames[index].localScale = new Vector3(
                        .82f - wave * .2f,
                        height,
                        1);
                }
                for (int index = 0; index < sparks.Length; index++)
                {
                    // Each spark cycles its life from 0 to 1 at 1.21 to 1.60 cycles per second,
                    // with a per-index offset so they are out of step.
                    float life = Mathf.Repeat(
                        time * (1.21f + index % 4 * .13f) + index * .137f, 1);
                    // Multiplying the index by 2.39996 radians places consecutive sparks far apart
                    // around the circle, and the time term slowly turns the whole pattern.
                    float direction = index * 2.39996f + time * .9f;
                    float radius = .49f + Mathf.Sin(life * Mathf.PI) * .27f;
                    float climb = Player.IsOwner ? 1.12f : 2.14f;
                    sparks[index].localPosition = new Vector3(
                        Mathf.Cos(direction) * radius,
                        .05f + climb * life,
                        Mathf.Sin(direction) * radius);
                    sparks[index].localRotation = Quaternion.LookRotation(
                        new Vector3(
                            Mathf.Cos(direction) * .23f,
                            .95f,
                            Mathf.Sin(direction) * .23f));
                    // Scale follows sin(life·π), which is zero at both ends of the cycle, so a
                    // spark shrinks away before Repeat wraps it back to the bottom.
                    float visibility = Mathf.Sin(life * Mathf.PI);
                    sparks[index].localScale = new Vector3(.033f, .033f, .42f + index % 3 * .16f) *
                        visibility;
                }
            }
            /// <summary>
            /// The Slime morph and the aura are torn down even when the player object is gone. The
            /// scale, camera and health steps below need the player.
            /// </summary>
            internal void Restore()
            {
                if (Kind == Gear.Slime)
                {
                    RestoreMorph();
                }
                if (visual)
                {
                    Destroy(visual);
                }
                if (!Player)
                {
                    return;
                }
                if (IsShrinkGear(Kind))
                {
                    Player.transform.localScale = originalScale;
                    if (originalNearClip > 0 && Player.gameplayCamera)
                    {
                        Player.gameplayCamera.nearClipPlane = originalNearClip;
                    }
                }
                // The setting is written back only if it still reads 1000, so a value changed by
                // something else in the meantime is kept.
                if (Kind == Gear.Bean && maxHealthBefore.HasValue)
                {
                    object current = GeneralImprovementsHealth.Value.GetValue(null);
                    if (current is int currentValue && currentValue == 1000)
                    {
                        GeneralImprovementsHealth.Value.SetValue(null, maxHealthBefore.Value);
                    }
                }
                if (Kind == Gear.Bean && Player.IsOwner && !Player.isPlayerDead)
                {
                    // Example: with healthBefore 80, a current 600 becomes 80, while a current 5
                    // stays 5 and counts as critically injured because it is under 10. Health is
                    // never set below 1, and a dead player is left alone.
                    Player.health = Mathf.Max(1, Mathf.Min(healthBefore, Player.health));
                    Player.MakeCriticallyInjured(Player.health < 10);
                    if (HUDManager.Instance)
                    {
                        HUDManager.Instance.UpdateHealthUI(Player.health, false);
                    }
                }
            }
        }
        /// <summary>
        /// Patches that, for a morphed player, fix walking pace, draw the morph late, and block
        /// item use, chat, voice, radio and the listed human actions.
        /// </summary>
        [HarmonyPatch]
        private static class MutagenControls
        {
            /// <summary>
            /// Runs last among prefixes and swaps in MorphWalkSpeed for the duration of Update
            /// only. The original speed travels in __state to RestorePace, a finalizer that runs
            /// even when Update throws. Sprint input and multiplier are cleared so sprinting cannot
            /// speed the morph up.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void ApplyMorphPace(
                PlayerControllerB __instance, ref bool ___inputHoldingSprint,
                ref float ___sprintMultiplier, out float? __state)
            {
                __state = null;
                if (!__instance.IsOwner || !IsMorphPlayer(__instance))
                {
                    return;
                }
                EffectState state = instance.gearEffects[__instance.actualClientId];
                state.RestoreMorphCamera();
                __state = __instance.movementSpeed;
                __instance.movementSpeed = state.MorphWalkSpeed;
                ___inputHoldingSprint = false;
                ___sprintMultiplier = 1;
            }
            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyFinalizer]
            private static void RestorePace(PlayerControllerB __instance, float? __state)
            {
                if (__state.HasValue)
                {
                    __instance.movementSpeed = __state.Value;
                }
            }
            /// <summary>
            /// Runs after LateUpdate, at the lowest priority among postfixes, so RenderMorph draws
            /// over the game's own late pose and camera work.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void RenderMorphLate(PlayerControllerB __instance)
            {
                if (IsMorphPlayer(__instance))
                {
                    instance.gearEffects[__instance.actualClientId].RenderMorph();
                }
            }
            /// <summary>
            /// Only calls with a true first argument are skipped for a morphed holder; calls with
            /// false still run.
            /// </summary>
            [HarmonyPatch(typeof(GrabbableObject), "UseItemOnClient")]
            [HarmonyPrefix]
            private static bool BlockHeldItem(GrabbableObject __instance, bool __0) =>
                !__0 || !IsMorphPlayer(__instance.playerHeldBy);
            /// <summary>
            /// Only the server drops chat from a morphed player's slot. On clients the prefix
            /// returns true and the call goes through.
            /// </summary>
            [HarmonyPatch(typeof(HUDManager), "AddPlayerChatMessageServerRpc")]
            [HarmonyPrefix]
            private static bool BlockChatBroadcast(HUDManager __instance, int __1) =>
                !__instance.IsServer || !IsMorphSlot(__1);
            /// <summary>
            /// Any attempt to unmute is turned into a mute while the local morph's MutesVoice
            /// accepts this comms instance.
            /// </summary>
            [HarmonyPatch(typeof(DissonanceComms), "IsMuted", MethodType.Setter)]
            [HarmonyPrefix]
            private static void KeepVoiceMuted(DissonanceComms __instance, ref bool __0)
            {
                PlayerControllerB player = LocalPlayer;
                if (IsMorphPlayer(player) &&
                    instance.gearEffects[player.actualClientId].MutesVoice(__instance))
                {
                    __0 = true;
                }
            }
            [HarmonyPatch(typeof(WalkieTalkie), "SetPlayerSpeakingOnWalkieTalkieServerRpc")]
            [HarmonyPrefix]
            private static bool BlockRadioTransmit(WalkieTalkie __instance, int __0) =>
                !__instance.IsServer || !IsMorphSlot(__0);
            /// <summary>
            /// Switching a radio on is blocked for a morphed holder, while switching off still
            /// works; StopPoweredRadio handles a radio that is already on.
            /// </summary>
            [HarmonyPatch(typeof(WalkieTalkie), "SwitchWalkieTalkieOn")]
            [HarmonyPrefix]
            private static bool BlockRadioPower(WalkieTalkie __instance, bool __0) =>
                !__0 || !IsMorphPlayer(__instance.playerHeldBy);
            [HarmonyPatch(typeof(WalkieTalkie), "Update")]
            [HarmonyPostfix]
            private static void StopPoweredRadio(WalkieTalkie __instance)
            {
                if (IsMorphPlayer(__instance.playerHeldBy))
                {
                    StopMorphRadio(__instance, __instance.playerHeldBy);
                }
            }
            /// <summary>
            /// Skips the original method and reports that a morphed player hears no one through a
            /// walkie-talkie.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "PlayerIsHearingOthersThroughWalkieTalkie")]
            [HarmonyPrefix]
            private static bool BlockRadioListening(PlayerControllerB __instance, ref bool __result)
            {
                if (!IsMorphPlayer(__instance))
                {
                    return true;
                }
                __result = false;
                return false;
            }
            /// <summary>
            /// Returns false when there is no round, no player list, or the slot is out of range,
            /// so bad slot numbers from an RPC never index the array.
            /// </summary>
            private static bool IsMorphSlot(int slot)
            {
                StartOfRound round = StartOfRound.Instance;
                PlayerControllerB[] players =
                    round ? round.allPlayerScripts : null;
                return players != null &&
                    slot >= 0 &&
                    slot < players.Length &&
                    IsMorphPlayer(players[slot]);
            }
            /// <summary>
            /// One prefix is applied to each listed PlayerControllerB method, and each is skipped
            /// entirely for a morphed player.
            /// </summary>
            [HarmonyPatch]
            private static class HumanControls
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    foreach (string name in new[]
                    {
                        "Crouch_performed", "Interact_performed", "ClickHoldInteraction",
                        "Discard_performed", "InspectItem_performed", "ScrollMouse_performed",
                        "UseUtilitySlot_performed", "CanUseItem", "CheckConditionsForEmote",
                    })
                    {
                        yield return AccessTools.DeclaredMethod(
                            typeof(PlayerControllerB), name);
                    }
                }
                private static bool Prefix(PlayerControllerB __instance) =>
                    !IsMorphPlayer(__instance);
            }
            /// <summary>
            /// Blocks left and right item interactions, on the client and in the server RPC, for a
            /// morphed holder.
            /// </summary>
            [HarmonyPatch]
            private static class HeldItemSecondary
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.DeclaredMethod(
                        typeof(GrabbableObject), "ItemInteractLeftRightOnClient");
                    yield return AccessTools.DeclaredMethod(
                        typeof(GrabbableObject), "InteractLeftRightServerRpc");
                }
                private static bool Prefix(GrabbableObject __instance) =>
                    !IsMorphPlayer(__instance.playerHeldBy);
            }
            /// <summary>
            /// These chat handlers receive no player, so the check uses the local player.
            /// </summary>
            [HarmonyPatch]
            private static class LocalChat
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.DeclaredMethod(
                        typeof(HUDManager), "EnableChat_performed");
                    yield return AccessTools.DeclaredMethod(
                        typeof(HUDManager), "SubmitChat_performed");
                }
                private static bool Prefix() => !IsMorphPlayer(LocalPlayer);
            }
        }
        /// <summary>
        /// An execution order of 1050 makes this LateUpdate run after scripts at the default order.
        /// Until Attach is called, effect is null and nothing happens.
        /// </summary>
        [DefaultExecutionOrder(1050)]
        private sealed class PowerArmMotion : MonoBehaviour
        {
            private EffectState effect;
            internal void Attach(EffectState state) => effect = state;
            private void LateUpdate() => effect?.PoseShot();
        }
        [HarmonyPatch]
        private static class PlayerEffectPatches
        {
            /// <summary>
            /// Returns true to allow a pickup. Players who avoid targeting, and power players, may
            /// not grab, and the patches below reuse this as their check.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
            [HarmonyPrefix]
            private static bool BlockPickup(PlayerControllerB __instance) =>
                !AvoidTarget(__instance) && !IsPowerPlayer(__instance);
            [HarmonyPatch(typeof(PlayerControllerB), "FirstEmptyItemSlot")]
            [HarmonyPostfix]
            private static void BlockAlternatePickup(PlayerControllerB __instance, ref int __result)
            {
                // A result of −1 reports no empty slot, so other pickup paths that ask for a free
                // slot fail too.
                if (!BlockPickup(__instance))
                {
                    __result = -1;
                }
            }
            /// <summary>
            /// On the server, a pickup that is not allowed is answered by calling
            /// GrabObjectClientRpc(false, reference) through reflection, and the original RPC is
            /// skipped. Calls on non-servers, or allowed pickups, run as usual.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
            [HarmonyPrefix]
            private static bool BlockHostPickup(
                PlayerControllerB __instance, NetworkObjectReference __0)
            {
                if (!__instance.IsServer || BlockPickup(__instance))
                {
                    return true;
                }
                AccessTools.Method(typeof(PlayerControllerB), "GrabObjectClientRpc")
                    .Invoke(__instance, new object[] { false, __0 });
                return false;
            }
            [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
            [HarmonyPrefix]
            private static bool BlockItemUse(PlayerControllerB __instance) =>
                !IsPowerPlayer(__instance) && !IsMorphPlayer(__instance);
            [HarmonyPatch(typeof(PlayerControllerB), "ShowNameBillboard")]
            [HarmonyPrefix]
            private static bool HideMorphName(PlayerControllerB __instance) =>
                !IsMorphPlayer(__instance);
            /// <summary>
            /// Footstep sounds are skipped for morphed players, using the same check as the hidden
            /// name.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepSound")]
            [HarmonyPrefix]
            private static bool ReplaceMorphStep(PlayerControllerB __instance) =>
                HideMorphName(__instance);
            /// <summary>
            /// The footstep noise that enemies hear is dropped for players who avoid targeting, on
            /// the server and locally.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepServer")]
            [HarmonyPrefix]
            private static bool HideFootstepNoise(PlayerControllerB __instance) =>
                !AvoidTarget(__instance);
            [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepLocal")]
            [HarmonyPrefix]
            private static bool HideLocalFootstepNoise(PlayerControllerB __instance) =>
                !AvoidTarget(__instance);
            /// <summary>
            /// Jump is disabled for power players, whose Jump button drives thrust in ApplyFlight,
            /// and for morphed players.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
            [HarmonyPrefix]
            private static bool RebindJumpDuringFlight(PlayerControllerB __instance) =>
                !IsPowerPlayer(__instance) && !IsMorphPlayer(__instance);
            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyPrefix]
            private static void UsePowerFlight(PlayerControllerB __instance)
            {
                if (IsPowerPlayer(__instance))
                {
                    instance.gearEffects[__instance.actualClientId].ApplyFlight();
                }
            }
            [HarmonyPatch(typeof(PlayerControllerB), "OnControllerColliderHit")]
            [HarmonyPostfix]
            private static void PowerCrash(
                PlayerControllerB __instance, ControllerColliderHit __0)
            {
                if (IsPowerPlayer(__instance))
                {
                    instance.gearEffects[__instance.actualClientId].FlightCollision(__0);
                }
            }
            /// <summary>
            /// Finds the first call to Mathf.Clamp(int,int,int) whose result is stored straight
            /// into health. It inserts ldarg.0 before that call, passing the player as a fourth
            /// argument, and redirects the call to ClampHealth. Labels and exception blocks move to
            /// the inserted instruction, so jumps that targeted the call now load the player first.
            /// If no match is found, the method is returned unchanged.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
            [HarmonyTranspiler]
            [HarmonyPriority(Priority.Last)]
            private static IEnumerable<CodeInstruction> RaiseHealthCap(
                IEnumerable<CodeInstruction> original)
            {
                List<CodeInstruction> instructions = original.ToList();
                MethodInfo clamp = AccessTools.Method(
                    typeof(Mathf),
                    nameof(Mathf.Clamp),
                    new[] { typeof(int), typeof(int), typeof(int) });
                FieldInfo health = AccessTools.Field(
                    typeof(PlayerControllerB), nameof(PlayerControllerB.health));
                MethodInfo replacement = AccessTools.Method(
                    typeof(PlayerEffectPatches), nameof(ClampHealth));
                for (int index = 0; index + 1 < instructions.Count; index++)
                {
                    if (instructions[index].Calls(clamp) &&
                        instructions[index + 1].StoresField(health))
                    {
                        instructions.Insert(
                            index,
                            new CodeInstruction(OpCodes.Ldarg_0)
                                .MoveLabelsFrom(instructions[index])
                                .MoveBlocksFrom(instructions[index]));
                        instructions[index + 1].operand = replacement;
                        break;
                    }
                }
                return instructions;
            }
            /// <summary>
            /// The parameter order matches the stack after the rewrite: value, min and max from the
            /// original call, then the player. Power players get a ceiling of 1000 in place of the
            /// original max.
            /// </summary>
            private static int ClampHealth(
                int value, int min, int max, PlayerControllerB player) =>
                Mathf.Clamp(value, min, IsPowerPlayer(player) ?
                    1000 : max);
        }
        [HarmonyPatch]
        private static class ThreatPatches
        {
            /// <summary>
            /// Runs after the game's own check and turns the result to false for any player who
            /// avoids targeting, whatever the enemy decided.
            /// </summary>
            [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
            [HarmonyPostfix]
            private static void FilterTargets(PlayerControllerB __0, ref bool __result)
            {
                if (AvoidTarget(__0))
                {
                    __result = false;
                }
            }
        }
    }
}
