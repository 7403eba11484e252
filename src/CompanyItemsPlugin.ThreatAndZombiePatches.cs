/*
 * Guards how a friendly creature can attack and keeps destroyed gadgets out of player inventories,
 * using Harmony patches grouped as nested classes of the plugin. A transpiler swaps player damage,
 * player kill, shotgun and landmine-explosion calls for wrappers that first ask
 * CanSmileEnemyAttack about the enemy behind the call. ZombieState records what it changes on an
 * infected player (microphone and playback mute, bone rotations) so it can put each one back. The
 * PlayerControllerB patches share that state in a fixed order each frame: the Update prefix undoes
 * last frame's pose, the speed finalizer restores movement, and the LateUpdate postfix poses the
 * body again. Other patches clear inventories before an item is destroyed, migrate saved values
 * before ship items load, and replace control tips for spent gear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        private static partial class SmileEnemyAttacks
        {
            /// <summary>
            /// Maps each guarded target method to the wrapper that replaces its call sites; keys
            /// are looked up by exact MethodInfo, so only calls to these declared methods are
            /// rewritten.
            /// </summary>
            static SmileEnemyAttacks()
            {
                GuardedCalls =
                new Dictionary<System.Reflection.MethodInfo, System.Reflection.MethodInfo>
                {
                    { AccessTools.DeclaredMethod(typeof(PlayerControllerB), "DamagePlayer"), AccessTools.DeclaredMethod(typeof(SmileEnemyAttacks), nameof(Damage)) },
                    { AccessTools.DeclaredMethod(typeof(PlayerControllerB), "KillPlayer"), AccessTools.DeclaredMethod(typeof(SmileEnemyAttacks), nameof(Kill)) },
                    { AccessTools.DeclaredMethod(typeof(ShotgunItem), "ShootGun"), AccessTools.DeclaredMethod(typeof(SmileEnemyAttacks), nameof(Shoot)) },
                    { AccessTools.DeclaredMethod(typeof(Landmine), "SpawnExplosion"), AccessTools.DeclaredMethod(typeof(SmileEnemyAttacks), nameof(Explode)) },
                };
            }

            /// <summary>
            /// Rewrites each matching call so the original arguments stay on the stack and the
            /// enemy is pushed as one extra last argument. The wrapper is then called instead; its
            /// signature is the original's parameters, with the instance first for instance
            /// methods, followed by an EnemyAI.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions,
                System.Reflection.MethodBase __originalMethod)
            {
                Type declarer = __originalMethod.DeclaringType;
                // Inside an EnemyAI subclass the instance itself is the attacker, so no field is
                // read; in any other declaring type the attacker is loaded from the field
                // EnemyField returns.
                FieldInfo enemyField = typeof(EnemyAI).IsAssignableFrom(declarer)
                    ? null
                    : EnemyField(declarer);
                foreach (CodeInstruction instruction in instructions)
                {
                    // Both call and callvirt are checked because instance methods such as
                    // DamagePlayer are normally reached through callvirt.
                    if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                        && instruction.operand is System.Reflection.MethodInfo original
                        && GuardedCalls.TryGetValue(original, out System.Reflection.MethodInfo guard))
                    {
                        // Ldarg_0 loads the instance of the method being patched, which is where
                        // the attacker is taken from.
                        CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                        // Branch labels and exception-block markers move to the first new
                        // instruction, so jumps that targeted the call still land at the start of
                        // the replacement sequence.
                        load.labels.AddRange(instruction.labels);
                        load.blocks.AddRange(instruction.blocks);
                        yield return load;
                        if (enemyField != null)
                        {
                            yield return new CodeInstruction(OpCodes.Ldfld, enemyField);
                        }
                        yield return new CodeInstruction(OpCodes.Call, guard);
                        // The original call is dropped; the wrapper makes it itself when the
                        // attack is allowed.
                        continue;
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// When CanSmileEnemyAttack rejects the attacker, the damage call is skipped entirely,
            /// so the player takes no damage and nothing is synced.
            /// </summary>
            private static void Damage(PlayerControllerB player, int damage, bool sound, bool sync, CauseOfDeath cause, int animation, bool fallDamage, Vector3 force, EnemyAI attacker)
            {
                if (CanSmileEnemyAttack(attacker))
                {
                    player.DamagePlayer(damage, sound, sync, cause, animation, fallDamage, force);
                }
            }

            /// <summary>
            /// Same gate for the kill call: a rejected attacker leaves the player alive.
            /// </summary>
            private static void Kill(PlayerControllerB player, Vector3 velocity, bool body, CauseOfDeath cause, int animation, Vector3 positionOffset, bool overrideDrop, EnemyAI attacker)
            {
                if (CanSmileEnemyAttack(attacker))
                {
                    player.KillPlayer(velocity, body, cause, animation, positionOffset, overrideDrop);
                }
            }

            /// <summary>
            /// A rejected attacker means the shotgun never fires, so none of ShootGun's effects
            /// occur.
            /// </summary>
            private static void Shoot(ShotgunItem gun, Vector3 position, Vector3 direction, EnemyAI attacker)
            {
                if (CanSmileEnemyAttack(attacker))
                {
                    gun.ShootGun(position, direction);
                }
            }

            /// <summary>
            /// SpawnExplosion is static, so unlike the other wrappers there is no instance
            /// parameter; the attacker is still the last argument.
            /// </summary>
            private static void Explode(Vector3 position, bool effect, float killRadius, float damageRadius, int damage, float force, GameObject prefab, bool throughCar, EnemyAI attacker)
            {
                if (CanSmileEnemyAttack(attacker))
                {
                    Landmine.SpawnExplosion(position, effect, killRadius, damageRadius, damage, force, prefab, throughCar);
                }
            }
        }

        private sealed class EyeState
        {
            internal ulong Item;
            internal GameObject Marker;
            internal Quaternion Rotation;
            internal Vector3 Aim;
            internal Vector3 LastSentAim;
            internal float NextAim;
            internal float LastAimSentAt;
            internal double Until;
            internal bool Fired;
        }

        [HarmonyPatch(typeof(GrabbableObject), "OnDestroy")]
        private static class ClearDestroyedWand
        {
            /// <summary>
            /// Runs before OnDestroy, while the item is still intact, so every player reference to
            /// it can be cleared. Only wands and gear are handled, and only while the network
            /// session is live and not shutting down.
            /// </summary>
            private static void Prefix(GrabbableObject __instance)
            {
                NetworkManager manager = NetworkManager.Singleton;
                StartOfRound round = StartOfRound.Instance;
                if (!instance || !(instance.IsWand(__instance) || GearOf(__instance)) || !round || !manager
                    || !manager.IsListening || manager.ShutdownInProgress)
                {
                    return;
                }
                foreach (PlayerControllerB player in round.allPlayerScripts)
                {
                    if (!player || player.ItemSlots == null)
                    {
                        continue;
                    }
                    // The item may sit in the item-only slot, in a regular slot, or in both; each
                    // is cleared separately.
                    bool only = player.ItemOnlySlot == __instance;
                    int slot = Array.IndexOf(player.ItemSlots, __instance);
                    if (!only && slot < 0)
                    {
                        continue;
                    }
                    if (only)
                    {
                        player.ItemOnlySlot = null;
                    }
                    if (slot >= 0)
                    {
                        player.ItemSlots[slot] = null;
                    }
                    // The item's contribution is CarryWeight minus 1, because carryWeight starts
                    // from a base of 1. Example: carryWeight 1.35 with an item of CarryWeight 1.2
                    // gives 1.35 - 0.2 = 1.15, clamped to the 1 to 10 range. The weight is removed
                    // once per player even when the item was in two slots.
                    player.carryWeight = Mathf.Clamp(player.carryWeight - (CarryWeight(__instance) - 1f), 1f, 10f);
                    // Whether the item was held is captured before the held references are nulled
                    // below, so the holding flags can still be reset afterward.
                    bool held = player.currentlyHeldObjectServer == __instance || player.currentlyHeldObject == __instance;
                    if (player.currentlyHeldObjectServer == __instance)
                    {
                        player.currentlyHeldObjectServer = null;
                    }
                    if (player.currentlyHeldObject == __instance)
                    {
                        player.currentlyHeldObject = null;
                    }
                    if (player.heldObjectServerCopy == __instance.gameObject)
                    {
                        player.heldObjectServerCopy = null;
                    }
                    if (held)
                    {
                        player.isHoldingObject = false;
                        player.twoHanded = false;
                        player.twoHandedAnimation = false;
                        player.activatingItem = false;
                    }
                    // HUD and animator changes apply only to the player controlled on this client,
                    // since the HUD belongs to that player alone.
                    if (player.IsOwner && HUDManager.Instance)
                    {
                        HUDManager hud = HUDManager.Instance;
                        if (only && hud.itemOnlySlotIcon)
                        {
                            hud.itemOnlySlotIcon.enabled = false;
                        }
                        // Checked against the icon count, because a slot index can exceed the
                        // number of HUD icons.
                        if (slot >= 0 && slot < hud.itemSlotIcons.Length)
                        {
                            hud.itemSlotIcons[slot].enabled = false;
                        }
                        if (held)
                        {
                            hud.ClearControlTips();
                            hud.holdingTwoHandedItem.enabled = false;
                            // cancelHolding plus the Throw trigger take the body animation out of
                            // its holding pose, as if the item had been let go.
                            player.playerBodyAnimator.SetBool("cancelHolding", true);
                            player.playerBodyAnimator.SetTrigger("Throw");
                        }
                        // Called inside the loop, once for each owned player that carried the
                        // item, so the new weight is reported.
                        round.SendChangedWeightEvent();
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Terminal), "Awake")]
        private static class KeepWandCatalogPosition
        {
            /// <summary>
            /// Runs after every Terminal Awake; it is skipped only when no plugin instance exists.
            /// </summary>
            private static void Postfix()
            {
                instance?.RestoreWandCatalogPosition(StartOfRound.Instance);
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        private static class LoadLegacyWandValues
        {
            /// <summary>
            /// Runs on the server only, before the vanilla loader reads the save, so migrated
            /// values are in place when items are loaded.
            /// </summary>
            private static void Prefix(StartOfRound __instance)
            {
                if (!instance || !__instance.IsServer || !GameNetworkManager.Instance)
                {
                    return;
                }
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // Each migration has its own try block, so a failure in one still lets the other
                // run and lets the vanilla load continue; only the error message is logged.
                try
                {
                    instance.MigrateWandValues(__instance, file);
                }
                catch (Exception error)
                {
                    instance.Logger.LogWarning("Could not migrate saved wand values: " + error.Message);
                }
                try
                {
                    MigrateSpentItemData(__instance, file);
                }
                catch (Exception error)
                {
                    instance.Logger.LogWarning("Could not migrate saved gadget data: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Per-player infection state that remembers every mute flag and bone rotation it
        /// overrides, so Restore can return the player to normal.
        /// </summary>
        private sealed class ZombieState
        {
            internal readonly PlayerControllerB Player;
            internal readonly ulong Brain;
            internal readonly bool Infectious;
            internal int Bites;
            internal bool Labeled;
            internal float NextGroan;
            /// <summary>
            /// Microphone module muted for the owner, with its mute state from before, restored
            /// when the module changes or on Restore.
            /// </summary>
            private DissonanceComms voice;
            private bool wasMuted;
            /// <summary>
            /// Voice playback source of this player, as heard on every client, with its earlier
            /// mute state.
            /// </summary>
            private AudioSource playback;
            private bool wasPlaybackMuted;
            private SkinnedMeshRenderer rig;
            private SkinnedMeshRenderer viewRig;
            private Transform leftViewHand, rightViewHand;
            /// <summary>
            /// Local rotation of each bone from before this frame's posing; only the first value
            /// per bone is kept, so RestorePose undoes stacked turns.
            /// </summary>
            private readonly Dictionary<Transform, Quaternion> posed = new Dictionary<Transform, Quaternion>();
            /// <summary>
            /// Bone lookup by name, filled from the model's bone list and then overridden by
            /// humanoid Animator mappings.
            /// </summary>
            private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            private Vector3 priorPosition;
            /// <summary>
            /// Phase of the swaying cycle in radians, plus motion, a smoothed 0 to 1 measure of
            /// horizontal speed.
            /// </summary>
            private float gait;
            private float motion;

            internal ZombieState(PlayerControllerB player, ulong brain, int bites, bool infectious)
            {
                Player = player;
                Brain = brain;
                Bites = bites;
                Infectious = infectious;
                // Starting from the current position keeps the first Shamble call from reading a
                // jump as movement.
                priorPosition = player.transform.position;
            }

            /// <summary>
            /// Re-applies both mutes on every call, so any unmute made between calls is undone. The
            /// owner's microphone is muted and open chat input is closed; on every client the
            /// player's voice playback is silenced.
            /// </summary>
            internal void KeepMuted(StartOfRound round)
            {
                if (Player.IsOwner)
                {
                    DissonanceComms current = round ? round.voiceChatModule : null;
                    // When the voice module has changed, the old module gets its earlier mute
                    // state back before the new one's state is recorded; otherwise wasMuted would
                    // describe the wrong object.
                    if (current != voice)
                    {
                        RestoreMicrophone();
                        voice = current;
                        if (voice)
                        {
                            wasMuted = voice.IsMuted;
                        }
                    }
                    if (voice && !voice.IsMuted)
                    {
                        voice.IsMuted = true;
                    }
                    HUDManager hud = HUDManager.Instance;
                    // Typing is cancelled and the field emptied, so an infected player cannot send
                    // chat.
                    if (Player.isTypingChat && hud && hud.chatTextField)
                    {
                        hud.chatTextField.text = string.Empty;
                        hud.chatTextField.DeactivateInputField(false);
                        Player.isTypingChat = false;
                    }
                }
                // Same swap-and-remember step for the playback source, which can be replaced while
                // the state exists.
                if (playback != Player.currentVoiceChatAudioSource)
                {
                    if (playback)
                    {
                        playback.mute = wasPlaybackMuted;
                    }
                    playback = Player.currentVoiceChatAudioSource;
                    if (playback)
                    {
                        wasPlaybackMuted = playback.mute;
                    }
                }
                if (playback)
                {
                    playback.mute = true;
                }
            }

            internal bool MutesVoice(DissonanceComms comms)
            {
                return voice == comms;
            }

            /// <summary>
            /// Clears the field before restoring, so a second call finds nothing and leaves the
            /// mute state alone.
            /// </summary>
            private void RestoreMicrophone()
            {
                DissonanceComms current = voice;
                voice = null;
                if (current)
                {
                    current.IsMuted = wasMuted;
                }
            }

            internal void Restore()
            {
                RestoreMicrophone();
                if (playback)
                {
                    playback.mute = wasPlaybackMuted;
                }
                RestorePose();
            }

            // Restore first so later vanilla animation and IK start from a clean skeleton.
            internal void RestorePose()
            {
                // posed holds each bone's pre-Shamble rotation, so one pass returns all changed
                // bones at once.
                foreach (KeyValuePair<Transform, Quaternion> bone in posed)
                {
                    if (bone.Key)
                    {
                        bone.Key.localRotation = bone.Value;
                    }
                }
                // Clearing lets the next Shamble save fresh rotations from that frame's animation.
                posed.Clear();
            }

            internal void Shamble()
            {
                // The position is tracked before any early return, so movement during a ladder or
                // interaction does not build up into one large delta afterward.
                Vector3 here = Player.transform.position;
                Vector3 delta = here - priorPosition;
                priorPosition = here;
                delta.y = 0.0f;
                // Horizontal speed divided by 2.5 and clamped gives the target, and motion moves
                // toward it at 5 per second. Example: 0.05 units in a 0.02 s frame is 2.5 u/s, a
                // target of 1, so motion rises by 0.1 that frame. The 0.001 floor avoids dividing
                // by a zero frame time.
                motion = Mathf.MoveTowards(motion, Mathf.Clamp01(
                    delta.magnitude / Mathf.Max(Time.deltaTime, 0.001f) / 2.5f), Time.deltaTime * 5.0f);
                if (!Player.thisPlayerModel || Player.isClimbingLadder || Player.inSpecialInteractAnimation || Player.inVehicleAnimation)
                {
                    return;
                }
                // The bone map is rebuilt only when the model renderer changes; humanoid bones
                // from the Animator then replace same-named entries.
                if (rig != Player.thisPlayerModel)
                {
                    rig = Player.thisPlayerModel;
                    bones.Clear();
                    foreach (Transform bone in rig.bones)
                    {
                        if (bone)
                        {
                            bones[bone.name] = bone;
                        }
                    }
                    Animator animator = Player.playerBodyAnimator;
                    if (animator && animator.isHuman)
                    {
                        BindBone(animator, HumanBodyBones.Spine, "spine");
                        BindBone(animator, HumanBodyBones.Chest, "spine.001");
                        BindBone(animator, HumanBodyBones.Head, "spine.004");
                        BindBone(animator, HumanBodyBones.LeftUpperLeg, "thigh.L");
                        BindBone(animator, HumanBodyBones.RightUpperLeg, "thigh.R");
                        BindBone(animator, HumanBodyBones.RightLowerLeg, "shin.R");
                        BindBone(animator, HumanBodyBones.LeftUpperArm, "arm.L_upper");
                        BindBone(animator, HumanBodyBones.LeftLowerArm, "arm.L_lower");
                        BindBone(animator, HumanBodyBones.LeftHand, "hand.L");
                        BindBone(animator, HumanBodyBones.RightUpperArm, "arm.R_upper");
                        BindBone(animator, HumanBodyBones.RightLowerArm, "arm.R_lower");
                        BindBone(animator, HumanBodyBones.RightHand, "hand.R");
                    }
                }
                // The phase advances at 2 rad/s when standing and 7.5 rad/s at full motion, so the
                // cycle speeds up with walking.
                gait += Time.deltaTime * Mathf.Lerp(2.0f, 7.5f, motion);
                // Stride is zero when still, which stops the legs while the spine keeps swaying.
                float stride = Mathf.Sin(gait) * motion;
                Transform facing = Player.thisPlayerBody ? Player.thisPlayerBody : Player.transform;
                Turn("spine", facing.right, 9.0f + 3.0f * Mathf.Cos(gait * 2.0f));
                Turn("spine.001", facing.forward, 4.0f * Mathf.Sin(gait));
                Turn("spine.004", facing.forward, -9.0f + 3.0f * Mathf.Cos(gait));
                Turn("thigh.L", facing.right, 11.0f * stride);
                Turn("thigh.R", facing.right, -15.0f * stride);
                Turn("shin.R", facing.right, 7.0f * Mathf.Max(0.0f, stride));
                Reach("L", facing, -1.0f, stride);
                // The right arm is left alone while an item is held, so the vanilla holding pose
                // is kept.
                if (!Player.isHoldingObject)
                {
                    Reach("R", facing, 1.0f, -stride);
                }
                PoseViewArms(stride);
            }

            /// <summary>
            /// Poses the first-person arms only for the local owner, and only while those arms are
            /// rendered, the gameplay camera is the active one and no menu is open.
            /// </summary>
            private void PoseViewArms(float stride)
            {
                Camera view = Player.gameplayCamera;
                SkinnedMeshRenderer arms = Player.thisPlayerModelArms;
                if (!Player.IsOwner || !arms || !arms.enabled || !arms.gameObject.activeInHierarchy || arms.forceRenderingOff
                    || !view || !StartOfRound.Instance || StartOfRound.Instance.activeCamera != view || InUseMenu(Player))
                {
                    return;
                }
                // The hand bones are found by name once per arms renderer and cached.
                if (viewRig != arms)
                {
                    viewRig = arms;
                    Transform[] viewBones = arms.bones;
                    leftViewHand = Array.Find(viewBones, delegate (Transform bone)
                    {
                        return bone && bone.name == "hand.L";
                    });
                    rightViewHand = Array.Find(viewBones, delegate (Transform bone)
                    {
                        return bone && bone.name == "hand.R";
                    });
                }
                PoseViewHand(leftViewHand, view.transform, -1.0f, stride);
                if (!Player.isHoldingObject)
                {
                    PoseViewHand(rightViewHand, view.transform, 1.0f, -stride);
                }
            }

            /// <summary>
            /// Needs the hand's parent and grandparent; all three are saved so RestorePose can undo
            /// whatever MoveHand changes along the chain.
            /// </summary>
            private void PoseViewHand(Transform hand, Transform view, float side, float stride)
            {
                Transform wrist = hand ? hand.parent : null;
                Transform elbow = wrist ? wrist.parent : null;
                if (!elbow)
                {
                    return;
                }
                SavePose(elbow);
                SavePose(wrist);
                SavePose(hand);
                // The goal sits in camera space 0.23 to the side, 0.27 below and 0.68 ahead; at
                // stride 1 the height becomes -0.225, so the hands bob as the gait cycles.
                Vector3 goal = view.TransformPoint(new Vector3(
                    side * 0.23f, -0.27f + stride * 0.045f, 0.68f));
                WandPose.MoveHand(Player, hand, goal - hand.position);
                // A tilt of 20 degrees, plus or minus 8 with stride, around the camera's right
                // axis, applied after the hand is placed.
                hand.rotation = Quaternion.AngleAxis(20.0f + stride * 8.0f, view.right) * hand.rotation;
            }

            /// <summary>
            /// Rotates in world space on top of the animated rotation; a missing bone is skipped
            /// without error.
            /// </summary>
            private void Turn(string bone, Vector3 axis, float degrees)
            {
                Transform target;
                if (!bones.TryGetValue(bone, out target) || !target)
                {
                    return;
                }
                SavePose(target);
                target.rotation = Quaternion.AngleAxis(degrees, axis) * target.rotation;
            }

            /// <summary>
            /// A bone is bound only when the Animator maps it, so an unmapped humanoid bone keeps
            /// its name-based entry.
            /// </summary>
            private void BindBone(Animator animator, HumanBodyBones bone, string name)
            {
                Transform transform = animator.GetBoneTransform(bone);
                if (transform)
                {
                    bones[name] = transform;
                }
            }

            /// <summary>
            /// Points the arm down and forward in two steps: the upper arm toward the goal, then
            /// the forearm toward the hand direction. Both use FromToRotation from the segment's
            /// current world direction.
            /// </summary>
            private void Reach(string side, Transform facing, float sign, float stride)
            {
                Transform upper, lower;
                if (!bones.TryGetValue("arm." + side + "_upper", out upper) || !upper
                    || !bones.TryGetValue("arm." + side + "_lower", out lower) || !lower || lower.childCount == 0)
                {
                    return;
                }
                Transform hand;
                // The hand falls back to the forearm's first child, which the childCount check
                // above guarantees.
                hand = bones.TryGetValue("hand." + side, out hand) && hand ? hand : lower.GetChild(0);
                SavePose(upper);
                SavePose(lower);
                // Example at stride 0 on the right side: forward, plus 0.21 right, plus 0.57 down;
                // stride swings the drop between 0.34 and 0.80.
                Vector3 goal = facing.forward + facing.right * (0.21f * sign)
                    + Vector3.down * (0.57f + stride * 0.23f);
                upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, goal) * upper.rotation;
                lower.rotation = Quaternion.FromToRotation(hand.position - lower.position,
                    facing.forward + Vector3.down * (0.12f + stride * 0.26f)) * lower.rotation;
            }

            /// <summary>
            /// Keeps only the first rotation per bone, so later turns in the same frame cannot
            /// overwrite the original.
            /// </summary>
            private void SavePose(Transform part)
            {
                if (!posed.ContainsKey(part))
                {
                    posed.Add(part, part.localRotation);
                }
            }
        }

        [HarmonyPatch]
        private static class ZombiePlayerPatches
        {
            /// <summary>
            /// Runs as the last prefix, so other prefixes see the normal speed. Every client
            /// restores the pose before Update; only the owner also slows down and stops sprinting.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void BeginShamble(PlayerControllerB __instance,
                ref bool ___inputHoldingSprint, ref float ___sprintMultiplier, out float? __state)
            {
                __state = null;
                ZombieState state;
                if (!TryZombie(__instance, out state))
                {
                    return;
                }
                state.RestorePose();
                if (!__instance.IsOwner)
                {
                    return;
                }
                // Saving the speed in __state lets the finalizer restore it. Example: 4.6 becomes
                // 2.76 for this Update and returns to 4.6 afterward, so the 0.6 factor never
                // compounds across frames.
                __state = __instance.movementSpeed;
                __instance.movementSpeed *= 0.6f;
                ___inputHoldingSprint = false;
                ___sprintMultiplier = 1.0f;
            }

            /// <summary>
            /// A finalizer runs even when Update throws, so the saved speed is always written back.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyFinalizer]
            private static void RestoreSpeed(PlayerControllerB __instance, float? __state)
            {
                if (__state.HasValue)
                {
                    __instance.movementSpeed = __state.Value;
                }
            }

            /// <summary>
            /// Posing after vanilla LateUpdate puts the shamble on top of that frame's animation;
            /// the next Update prefix undoes it.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
            [HarmonyPostfix]
            private static void Animate(PlayerControllerB __instance)
            {
                ZombieState state;
                if (TryZombie(__instance, out state))
                {
                    state.Shamble();
                }
            }

            /// <summary>
            /// Runs first and, for a restricted player, always skips vanilla item use. A groan or
            /// call is sent only for the performed phase, by the owner, outside menus and with a
            /// messenger present.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool GroanInsteadOfUsingItem(PlayerControllerB __instance, InputAction.CallbackContext __0)
            {
                if (!IsSpeechRestricted(__instance))
                {
                    return true;
                }
                CompanyItemsPlugin plugin = instance;
                if (__0.performed && __instance.IsOwner && !InUseMenu(__instance) && plugin.messenger != null)
                {
                    plugin.SendGearInput(IsMorphPlayer(__instance) ? GearInput.MorphCall : GearInput.ZombieGroan, 0UL, default);
                }
                return false;
            }

            [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
            [HarmonyPrefix]
            private static bool UseZombieInteraction(PlayerControllerB __instance, InputAction.CallbackContext __0)
            {
                CompanyItemsPlugin plugin = instance;
                // Any failing condition lets vanilla Interact run unchanged.
                if (!__0.performed || !__instance.IsOwner || __instance.isPlayerDead || !__instance.isPlayerControlled
                    || plugin == null || plugin.messenger == null || plugin.zombies.Count == 0
                    || !plugin.ZombieExpedition || InUseMenu(__instance) || !__instance.gameplayCamera)
                {
                    return true;
                }
                Vector3 aim = __instance.gameplayCamera.transform.forward;
                PlayerControllerB target = plugin.AimAtCrewmate(__instance, aim);
                // Vanilla interaction is replaced only when a crewmate is aimed at and has an
                // interaction tip, the same test the tip display uses, so the shown tip matches
                // what the press does.
                if (!target || plugin.ZombieInteractionTip(__instance, target) == null)
                {
                    return true;
                }
                plugin.SendGearInput(GearInput.ZombieInteract, target.OwnerClientId, aim);
                return false;
            }

            /// <summary>
            /// Runs after vanilla sets its hover tip and overrides it when the zombie interaction
            /// applies.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
            [HarmonyPostfix]
            private static void ShowZombieInteraction(PlayerControllerB __instance)
            {
                CompanyItemsPlugin plugin = instance;
                if (!__instance.IsOwner || __instance.isPlayerDead || plugin == null || plugin.messenger == null
                    || plugin.zombies.Count == 0 || !plugin.ZombieExpedition || InUseMenu(__instance) || !__instance.gameplayCamera
                    || !__instance.cursorTip || !__instance.cursorIcon)
                {
                    return;
                }
                PlayerControllerB target = plugin.AimAtCrewmate(__instance, __instance.gameplayCamera.transform.forward);
                if (!target)
                {
                    return;
                }
                string interaction = plugin.ZombieInteractionTip(__instance, target);
                if (interaction == null)
                {
                    return;
                }
                __instance.cursorTip.text = interaction;
                __instance.cursorIcon.enabled = true;
            }

            /// <summary>
            /// Skips scrolling, utility slot use, inspecting and emoting for zombies. Because
            /// CheckConditionsForEmote returns bool, a skipped call leaves its result at the
            /// default false, so emotes are refused.
            /// </summary>
            [HarmonyPatch]
            private static class StopZombieInventoryControls
            {
                private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
                {
                    string[] names = { "ScrollMouse_performed", "UseUtilitySlot_performed", "InspectItem_performed", "CheckConditionsForEmote" };
                    foreach (string name in names)
                    {
                        yield return AccessTools.DeclaredMethod(typeof(PlayerControllerB), name);
                    }
                }

                private static bool Prefix(PlayerControllerB __instance)
                {
                    return !IsZombie(__instance);
                }
            }
        }

        private sealed class ZombieCharge
        {
            internal GearInput Action;
            internal ulong Subject;
            internal float Due, LastHeld;
            internal Vector3 Aim;
        }

        [HarmonyPatch(typeof(GrabbableObject), "SetControlTipsForItem")]
        private static class DynamicGearTips
        {
            /// <summary>
            /// Falls back to vanilla tips for non-gear items or when no HUD exists. A brain jar
            /// keeps its own tip when SetHeldBrainTip handles it, and unspent gear keeps the
            /// vanilla tips.
            /// </summary>
            private static bool Prefix(GrabbableObject __instance)
            {
                CrewGear gear = GearOf(__instance);
                if (!instance || !gear || !HUDManager.Instance)
                {
                    return true;
                }
                if (gear.Kind == Gear.BrainJar && instance.SetHeldBrainTip(__instance))
                {
                    return false;
                }
                if (!gear.IsSpent)
                {
                    return true;
                }
                // Spent gear shows SpentScrapTips instead of its usual controls.
                HUDManager.Instance.ChangeControlTipMultiple(SpentScrapTips, true, __instance.itemProperties);
                return false;
            }
        }
    }
}
