/*
 * Harmony patches that change how players under item effects interact with the game, plus small
 * data holders for bridges, arm poses, shots, faces and swap requests. Voice, radio, chat and
 * input patches ask IsMorphPlayer, IsSpeechRestricted and the zombie state whether to skip the
 * original method or force its result. Pickup, flight, health and threat patches look up
 * per-player effects through the static `instance` and its `gearEffects`, keyed by OwnerClientId.
 * Enemy-attack patches find their targets by scanning enemy IL for damage or kill calls. Round
 * hooks clear the bonus-scrap flag when a level loads, add bonus scrap at the scrap sync, and
 * recover insured scrap on the server when the ship leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        private static partial class MutagenControls
        {
            /// <summary>
            /// Runs before every assignment to IsMuted and rewrites the incoming value to true, so
            /// no caller can unmute the local player while the morph gear or the zombie state mutes
            /// this comms object. Because &amp;&amp; binds tighter than ||, the gearEffects lookup
            /// happens only after IsMorphPlayer passes, and the zombie test runs only if the morph
            /// branch failed.
            /// </summary>
            [HarmonyPatch(typeof(DissonanceComms), "IsMuted", MethodType.Setter)]
            [HarmonyPrefix]
            private static void KeepVoiceMuted(DissonanceComms __instance, ref bool __0)
            {
                PlayerControllerB player = LocalPlayer;
                if (IsMorphPlayer(player) && instance.gearEffects[player.OwnerClientId].MutesVoice(__instance) ||
                    TryZombie(player, out ZombieState zombie) && zombie.MutesVoice(__instance))
                {
                    __0 = true;
                }
            }

            /// <summary>
            /// Off the server the prefix returns true, so the client still sends the RPC. On the
            /// server the RPC body is skipped when the player in slot __0 is speech-restricted, so
            /// that player is never marked as speaking on the walkie-talkie.
            /// </summary>
            [HarmonyPatch(typeof(WalkieTalkie), "SetPlayerSpeakingOnWalkieTalkieServerRpc")]
            [HarmonyPrefix]
            private static bool BlockRadioTransmit(WalkieTalkie __instance, int __0)
            {
                return !__instance.IsServer || !SpeechRestrictedSlot(__0);
            }

            /// <summary>
            /// Only a switch-on request (__0 true) can be blocked. Switching off always goes
            /// through, so a restricted holder can still power the radio down.
            /// </summary>
            [HarmonyPatch(typeof(WalkieTalkie), "SwitchWalkieTalkieOn")]
            [HarmonyPrefix]
            private static bool BlockRadioPower(WalkieTalkie __instance, bool __0)
            {
                return !__0 || !IsSpeechRestricted(__instance.playerHeldBy);
            }

            /// <summary>
            /// Runs after every Update, so a radio that was already on when its holder became
            /// restricted is still stopped on the next frame.
            /// </summary>
            [HarmonyPatch(typeof(WalkieTalkie), "Update")]
            [HarmonyPostfix]
            private static void StopPoweredRadio(WalkieTalkie __instance)
            {
                if (IsSpeechRestricted(__instance.playerHeldBy))
                {
                    StopMorphRadio(__instance, __instance.playerHeldBy);
                }
            }

            /// <summary>
            /// Skipping the original and setting __result to false tells the caller that a
            /// restricted player hears nobody through a walkie-talkie.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "PlayerIsHearingOthersThroughWalkieTalkie")]
            [HarmonyPrefix]
            private static bool BlockRadioListening(PlayerControllerB __instance, ref bool __result)
            {
                if (!IsSpeechRestricted(__instance))
                {
                    return true;
                }
                __result = false;
                return false;
            }

            /// <summary>
            /// The slot is checked against allPlayerScripts before indexing. A slot of -1, or one
            /// equal to or past the array length, counts as unrestricted, as does a missing
            /// StartOfRound, so the transmit is let through.
            /// </summary>
            private static bool SpeechRestrictedSlot(int slot)
            {
                StartOfRound round = StartOfRound.Instance;
                PlayerControllerB[] players = round ? round.allPlayerScripts : null;
                return players != null && slot >= 0 && slot < players.Length && IsSpeechRestricted(players[slot]);
            }

            /// <summary>
            /// TargetMethods yields each of the nine listed PlayerControllerB methods. The shared
            /// prefix skips them all for morph players. For the two bool methods, CanUseItem and
            /// CheckConditionsForEmote, skipping leaves __result at its default of false, so the
            /// player cannot use items or emote.
            /// </summary>
            [HarmonyPatch]
            private static class HumanControls
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    foreach (string name in new[] { "Crouch_performed", "Interact_performed", "ClickHoldInteraction", "Discard_performed", "InspectItem_performed", "ScrollMouse_performed", "UseUtilitySlot_performed", "CanUseItem", "CheckConditionsForEmote" })
                    {
                        yield return AccessTools.DeclaredMethod(typeof(PlayerControllerB), name);
                    }
                }

                private static bool Prefix(PlayerControllerB __instance)
                {
                    return !IsMorphPlayer(__instance);
                }
            }

            /// <summary>
            /// Both the local left/right item interaction and its server RPC are gated, so a
            /// restricted holder's secondary item action is stopped on the client and again on the
            /// server.
            /// </summary>
            [HarmonyPatch]
            private static class HeldItemSecondary
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.DeclaredMethod(typeof(GrabbableObject), "ItemInteractLeftRightOnClient");
                    yield return AccessTools.DeclaredMethod(typeof(GrabbableObject), "InteractLeftRightServerRpc");
                }

                private static bool Prefix(GrabbableObject __instance)
                {
                    return !IsSpeechRestricted(__instance.playerHeldBy);
                }
            }

            /// <summary>
            /// Both chat hooks test only the local player, since chat input comes from this machine
            /// alone. Skipping them keeps the chat box from opening and messages from being
            /// submitted.
            /// </summary>
            [HarmonyPatch]
            private static class LocalChat
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.DeclaredMethod(typeof(HUDManager), "EnableChat_performed");
                    yield return AccessTools.DeclaredMethod(typeof(HUDManager), "SubmitChat_performed");
                }

                private static bool Prefix()
                {
                    return !IsSpeechRestricted(LocalPlayer);
                }
            }
        }

        /// <summary>
        /// Working state for one bridge. Struck is a set of ids, so each id is recorded at most
        /// once. PreviousAngle starts at 66 until an angle is stored.
        /// </summary>
        private sealed class Bridge
        {
            internal Transform Root, Hinge;
            internal BoxCollider Deck;
            internal Vector3 Start, End;
            internal Quaternion LevelRotation;
            internal readonly HashSet<ulong> Struck = new HashSet<ulong>();
            internal float Length, PreviousAngle = 66f;
            internal double Started;
            internal bool Down;
        }

        /// <summary>
        /// One arm's bone chain, hand to forearm to upper arm. `side` is negative for the left arm
        /// and positive for the right; its sign picks the ".L" or ".R" bone suffix and mirrors the
        /// sideways offsets in Pose.
        /// </summary>
        private sealed class PowerArm
        {
            private readonly int side;
            private Transform forearm, upper;
            private Quaternion palmAxes;
            private bool hasPalmAxes;
            private Quaternion handRotation, forearmRotation, upperRotation;
            private bool posed;

            internal Transform Hand { get; private set; }

            internal PowerArm(int side)
            {
                this.side = side;
            }

            /// <summary>
            /// Finds the hand bone by name, then takes its parent as the forearm and that parent as
            /// the upper arm. Palm axes are built from the index (finger2) and little (finger5)
            /// finger offsets: forward is their midpoint and belly runs from little to index. If
            /// the cross product is near zero, the two vectors are parallel or zero, LookRotation
            /// would be ill-defined, and hasPalmAxes stays false.
            /// </summary>
            internal void Bind(SkinnedMeshRenderer skin)
            {
                string suffix = side < 0 ? ".L" : ".R";
                Hand = skin ? System.Linq.Enumerable.FirstOrDefault(skin.bones, bone => bone && bone.name == "hand" + suffix) : null;
                forearm = Hand ? Hand.parent : null;
                upper = forearm ? forearm.parent : null;
                hasPalmAxes = false;
                if (!Hand)
                {
                    return;
                }
                Transform index = Hand.Find("finger2" + suffix);
                Transform little = Hand.Find("finger5" + suffix);
                if (!index || !little)
                {
                    return;
                }
                Vector3 forward = (index.localPosition + little.localPosition) * 0.5f;
                Vector3 belly = index.localPosition - little.localPosition;
                if (Vector3.Cross(forward, belly).sqrMagnitude < 1e-7f)
                {
                    return;
                }
                palmAxes = Quaternion.LookRotation(forward, belly);
                hasPalmAxes = true;
            }

            /// <summary>
            /// A null upper also means the hand and forearm were missing, because Bind derives
            /// upper from them, so the later uses are safe. The three local rotations are saved
            /// before any change so Restore can undo the pose. The wrist target is an offset in aim
            /// space: at firing 0 it is (side*0.075, -0.25, 0.4); at firing 1 it moves up by
            /// 0.24 and forward to 0.71.
            /// </summary>
            internal void Pose(PlayerControllerB player, Transform aim, float firing)
            {
                if (!upper)
                {
                    return;
                }
                handRotation = Hand.localRotation;
                forearmRotation = forearm.localRotation;
                upperRotation = upper.localRotation;
                posed = true;
                Vector3 wristTip = upper.position + aim.TransformDirection(new Vector3(side * 0.075f, -0.25f + 0.24f * firing, 0.4f + 0.31f * firing));
                WandPose.MoveHand(player, Hand, wristTip - Hand.position);
                if (hasPalmAxes)
                {
                    // The palm direction swings from mostly forward, with a little up, at firing 0
                    // to mostly up at firing 1.
                    Vector3 palmForward = Vector3.Slerp(aim.forward * 0.87f + aim.up * 0.48f, aim.up * 0.9f + aim.forward * 0.44f, firing);
                    // Multiplying by the inverse of palmAxes lines up the palm frame measured in
                    // Bind, rather than the bone's own axes, with the target direction.
                    Hand.rotation = Quaternion.LookRotation(palmForward, aim.right * side) * Quaternion.Inverse(palmAxes);
                }
            }

            /// <summary>
            /// Restores only after a Pose call, and clears the flag first, so a second call cannot
            /// write stale rotations. Each bone is checked on its own in case it was destroyed
            /// after posing.
            /// </summary>
            internal void Restore()
            {
                if (!posed)
                {
                    return;
                }
                posed = false;
                if (upper)
                {
                    upper.localRotation = upperRotation;
                }
                if (forearm)
                {
                    forearm.localRotation = forearmRotation;
                }
                if (Hand)
                {
                    Hand.localRotation = handRotation;
                }
            }
        }

        /// <summary>
        /// Order 1050 makes these callbacks run after default-order scripts. The pose is undone in
        /// Update and redrawn in LateUpdate, after animation, so the arm bones never build on the
        /// previous frame's power pose. OnDisable also restores, so disabling never leaves the arm
        /// posed. Before Attach, the null-conditional calls do nothing.
        /// </summary>
        [DefaultExecutionOrder(1050)]
        private sealed class PowerArmMotion : MonoBehaviour
        {
            private EffectState effect;
            internal void Attach(EffectState state) { effect = state; }
            private void Update() { effect?.RestorePowerPose(); }
            private void LateUpdate() { effect?.RenderPower(); }
            private void OnDisable() { effect?.RestorePowerPose(); }
        }

        /// <summary>
        /// One travelling power shot: its id, the casting client, its current point and direction,
        /// and its age.
        /// </summary>
        private sealed class PowerShot
        {
            internal ulong Id, Caster;
            internal Vector3 Point, Direction;
            internal float Age;
        }

        /// <summary>
        /// The spawned visuals for a shot, with their start, direction, birth time and wake
        /// transform.
        /// </summary>
        private sealed class PowerVisual
        {
            internal GameObject Root;
            internal Vector3 Start, Direction;
            internal float Born;
            internal Transform Wake;
        }

        /// <summary>
        /// A prefix, so recovery runs before the game's own ship-departure handling. It runs only
        /// on the server and only when the plugin, its `net` and its messenger all exist. `is
        /// object` is a plain reference test that bypasses Unity's overloaded null check.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
        private static class DeliverInsuredSalvage
        {
            private static void Prefix(StartOfRound __instance)
            {
                if (instance && __instance.IsServer && instance.net && instance.messenger is object)
                {
                    instance.RecoverInsuredScrap();
                }
            }
        }

        /// <summary>
        /// Clears the flag on every level load, so the new level can get a fresh bonus-scrap roll.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        private static class ResetBonusScrapRoll
        {
            private static void Prefix()
            {
                if (instance)
                {
                    instance.bonusScrapRolled = false;
                }
            }
        }

        /// <summary>
        /// The spawned-object references (__0) and their parallel ints (__1) are passed by ref, so
        /// AddBonusScrap can swap in longer arrays before the original syncs them. Any exception is
        /// logged by its base message and swallowed, so the original still runs with whatever
        /// arrays are current.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
        private static class AddBonusScrapToRound
        {
            private static void Prefix(RoundManager __instance, ref NetworkObjectReference[] __0, ref int[] __1)
            {
                if (!instance)
                {
                    return;
                }
                try
                {
                    instance.AddBonusScrap(__instance, ref __0, ref __1);
                }
                catch (Exception error)
                {
                    instance.Logger.LogWarning("Could not spawn bonus scrap: " + error.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// A pending item hand-over between two client ids. Token and Until hold its matching value
        /// and its end time.
        /// </summary>
        private sealed class SwapRequest
        {
            internal ulong Sender;
            internal ulong Receiver;
            internal ulong Item;
            internal int Token;
            internal double Until;
        }

        /// <summary>
        /// A smile shot in flight, with distance travelled along Direction from Origin.
        /// </summary>
        private sealed class SmileShot
        {
            internal ulong Id;
            internal PlayerControllerB Shooter;
            internal Vector3 Origin;
            internal Vector3 Direction;
            internal float Travel;
        }

        /// <summary>
        /// Visual for a smile shot, with both the logical origin and the muzzle point it is drawn
        /// from.
        /// </summary>
        private sealed class SmileShotVisual
        {
            internal Transform Root;
            internal Vector3 Origin;
            internal Vector3 Muzzle;
            internal Vector3 Direction;
            internal float Born;
        }

        /// <summary>
        /// A face visual, held until the Until time and placed by a point and facing in local
        /// space.
        /// </summary>
        private sealed class SmileFace
        {
            internal double Until;
            internal Transform Visual;
            internal Mesh Mesh;
            internal MeshRenderer Renderer;
            internal Vector3 LocalPoint, LocalFacing;
        }

        /// <summary>
        /// When CanSmileEnemyAttack refuses, the original collision check is skipped and returns
        /// null, so the enemy sees no player to touch.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.MeetsStandardPlayerCollisionConditions))]
        private static class SmileContactGrab
        {
            private static bool Prefix(EnemyAI __instance, ref PlayerControllerB __result)
            {
                if (CanSmileEnemyAttack(__instance))
                {
                    return true;
                }
                __result = null;
                return false;
            }
        }

        /// <summary>
        /// Tongue hits use a server RPC then a client RPC. Each is gated by the same check.
        /// </summary>
        [HarmonyPatch]
        private static class SmileTongueGrab
        {
            [HarmonyPatch(typeof(BushWolfEnemy), nameof(BushWolfEnemy.HitByEnemyServerRpc))]
            [HarmonyPrefix]
            private static bool CheckTongueHit(BushWolfEnemy __instance)
            {
                // On a refused hit the server reports a dodge instead of running the hit, so the
                // wolf's tongue grab resolves as a miss.
                if (CanSmileEnemyAttack(__instance))
                {
                    return true;
                }
                __instance.DodgedEnemyHitServerRpc();
                return false;
            }

            [HarmonyPatch(typeof(BushWolfEnemy), nameof(BushWolfEnemy.HitByEnemyClientRpc))]
            [HarmonyPrefix]
            private static bool ApplyTongueHit(BushWolfEnemy __instance)
            {
                return CanSmileEnemyAttack(__instance);
            }
        }

        [HarmonyPatch]
        private static partial class SmileEnemyAttacks
        {
            /// <summary>
            /// Keys are the player damage and kill methods that TargetMethods searches enemy IL
            /// for. Each value is the method in this class paired with that call.
            /// </summary>
            private static readonly Dictionary<MethodInfo, MethodInfo> GuardedCalls;

            /// <summary>
            /// Walks every type in the game assembly that is EnemyAI or derives from it, and yields
            /// each declared method whose IL calls one of the guarded methods. Nested types are
            /// also checked through their MoveNext method, but only when they hold an instance
            /// field of an EnemyAI type.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (Type enemyType in typeof(EnemyAI).Assembly.GetTypes())
                {
                    if (!typeof(EnemyAI).IsAssignableFrom(enemyType))
                    {
                        continue;
                    }
                    foreach (MethodInfo method in AccessTools.GetDeclaredMethods(enemyType))
                    {
                        if (HasAttackCall(method))
                        {
                            yield return method;
                        }
                    }
                    foreach (Type nested in enemyType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (EnemyField(nested) == null)
                        {
                            continue;
                        }
                        MethodInfo move = AccessTools.DeclaredMethod(nested, "MoveNext");
                        if (HasAttackCall(move))
                        {
                            yield return move;
                        }
                    }
                }
            }

            /// <summary>
            /// Null covers a nested type with no MoveNext. Static, open-generic and bodiless
            /// methods are rejected before reading IL. The method's original instructions are
            /// scanned for a call or callvirt whose operand is a guarded key.
            /// </summary>
            private static bool HasAttackCall(MethodInfo method)
            {
                if (method == null || method.IsStatic || method.ContainsGenericParameters || method.GetMethodBody() == null)
                {
                    return false;
                }
                return PatchProcessor.GetOriginalInstructions(method).Any(instruction =>
                {
                    if ((instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) ||
                        !(instruction.operand is MethodInfo called))
                    {
                        return false;
                    }
                    return GuardedCalls.ContainsKey(called);
                });
            }

            /// <summary>
            /// Returns the first instance field typed as EnemyAI or a subclass, or null if there is
            /// none.
            /// </summary>
            private static FieldInfo EnemyField(Type type)
            {
                return AccessTools.GetDeclaredFields(type).FirstOrDefault(field =>
                    !field.IsStatic && typeof(EnemyAI).IsAssignableFrom(field.FieldType));
            }
        }

        [HarmonyPatch]
        private static class PlayerEffectPatches
        {
            [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
            [HarmonyPrefix]
            private static bool BlockPickup(PlayerControllerB __instance)
            {
                // Players that enemies avoid, and power players, cannot start a grab.
                return !AvoidTarget(__instance) && !IsPowerPlayer(__instance);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "FirstEmptyItemSlot")]
            [HarmonyPostfix]
            private static void BlockAlternatePickup(PlayerControllerB __instance, ref int __result)
            {
                // Reports no free slot (-1) under the same rule as BlockPickup, so pickup paths
                // that ask for an empty slot also fail.
                if (!BlockPickup(__instance))
                {
                    __result = -1;
                }
            }

            [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
            [HarmonyPrefix]
            private static bool BlockHostPickup(PlayerControllerB __instance, NetworkObjectReference __0)
            {
                // Clients and allowed players run the RPC normally.
                if (!__instance.IsServer || BlockPickup(__instance))
                {
                    return true;
                }
                // A blocked grab on the server sends GrabObjectClientRpc with false and the same
                // object reference, then skips the original. The method is looked up by reflection
                // on each call.
                MethodInfo clientGrab = AccessTools.Method(typeof(PlayerControllerB), "GrabObjectClientRpc");
                clientGrab.Invoke(__instance, new object[] { false, __0 });
                return false;
            }

            [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
            [HarmonyPrefix]
            private static bool BlockItemUse(PlayerControllerB __instance)
            {
                // Power and morph players cannot activate held items.
                return !IsPowerPlayer(__instance) && !IsMorphPlayer(__instance);
            }

            [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ShowNameBillboard))]
            [HarmonyPrefix]
            private static bool HideMorphName(PlayerControllerB __instance)
            {
                return !IsMorphPlayer(__instance);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepSound")]
            [HarmonyPrefix]
            private static bool ReplaceMorphStep(PlayerControllerB __instance)
            {
                // Uses the same morph test as the name billboard, so morph players play no normal
                // footstep sound.
                return HideMorphName(__instance);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepServer")]
            [HarmonyPrefix]
            private static bool HideFootstepNoise(PlayerControllerB __instance)
            {
                // Skipping both footstep paths keeps avoided players from making footstep noise,
                // on the server and locally.
                return !AvoidTarget(__instance);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "PlayFootstepLocal")]
            [HarmonyPrefix]
            private static bool HideLocalFootstepNoise(PlayerControllerB __instance)
            {
                return !AvoidTarget(__instance);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
            [HarmonyPrefix]
            private static bool RebindJumpDuringFlight(PlayerControllerB __instance)
            {
                // Normal jumping is skipped for power and morph players.
                return !IsPowerPlayer(__instance) && !IsMorphPlayer(__instance);
            }

            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyPrefix]
            private static void UsePowerFlight(PlayerControllerB __instance)
            {
                // A prefix, so flight is applied before the player's own Update each frame.
                if (IsPowerPlayer(__instance))
                {
                    instance.gearEffects[__instance.OwnerClientId].ApplyFlight();
                }
            }

            [HarmonyPatch(typeof(PlayerControllerB), "OnControllerColliderHit")]
            [HarmonyPostfix]
            private static void PowerCrash(PlayerControllerB __instance, ControllerColliderHit __0)
            {
                if (IsPowerPlayer(__instance))
                {
                    // Each controller collision during power flight goes to FlightCollision.
                    instance.gearEffects[__instance.OwnerClientId].FlightCollision(__0);
                }
            }

            /// <summary>
            /// Priority.Last runs this after other transpilers, so it matches the IL as they leave
            /// it. It finds the first Mathf.Clamp(int,int,int) whose result is stored straight into
            /// `health`, and pushes `this` before that call. It then swaps the call for
            /// ClampHealth, whose fourth parameter takes that pushed player. Labels and blocks move
            /// to the inserted load, so jumps to the clamp still land before the extra argument. If
            /// no match is found, the IL is unchanged.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
            [HarmonyTranspiler]
            [HarmonyPriority(Priority.Last)]
            private static IEnumerable<CodeInstruction> RaiseHealthCap(IEnumerable<CodeInstruction> original)
            {
                List<CodeInstruction> instructions = original.ToList();
                MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(int), typeof(int), typeof(int) });
                FieldInfo health = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.health));
                MethodInfo replacement = AccessTools.Method(typeof(PlayerEffectPatches), nameof(ClampHealth));
                for (int index = 0; index + 1 < instructions.Count; index++)
                {
                    if (!instructions[index].Calls(clamp) || !instructions[index + 1].StoresField(health))
                    {
                        continue;
                    }
                    instructions.Insert(index, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instructions[index]).MoveBlocksFrom(instructions[index]));
                    instructions[index + 1].operand = replacement;
                    break;
                }
                return instructions;
            }

            /// <summary>
            /// Same clamp, but power players get a ceiling of 1000. With value 950 and max 100, a
            /// normal player gets 100 and a power player keeps 950.
            /// </summary>
            private static int ClampHealth(int value, int min, int max, PlayerControllerB player)
            {
                return Mathf.Clamp(value, min, IsPowerPlayer(player) ? 1000 : max);
            }
        }

        [HarmonyPatch]
        private static class ThreatPatches
        {
            [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.PlayerIsTargetable))]
            [HarmonyPostfix]
            private static void FilterTargets(PlayerControllerB __0, ref bool __result)
            {
                // Only ever turns a targetable player untargetable. It never makes a player
                // targetable.
                if (AvoidTarget(__0))
                {
                    __result = false;
                }
            }

            [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetMovingTowardsTargetPlayer))]
            [HarmonyPrefix]
            private static bool PreventChase(PlayerControllerB __0)
            {
                // Skipping the original leaves the enemy not moving towards that player.
                return !AvoidTarget(__0);
            }

            [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.Update))]
            [HarmonyPostfix]
            private static void ForgetHiddenTarget(EnemyAI __instance)
            {
                // Runs after every enemy Update and drops a target that became avoided, clearing
                // both the target and the chase flag.
                if (!AvoidTarget(__instance.targetPlayer))
                {
                    return;
                }
                __instance.targetPlayer = null;
                __instance.movingTowardsTargetPlayer = false;
            }

            [HarmonyPatch(typeof(Turret), "Update")]
            [HarmonyPrefix]
            private static void ForgetTurretTarget(Turret __instance)
            {
                // Clears a shrunk target before the turret's Update logic uses it.
                if (IgnoreTurret(__instance.targetPlayerWithRotation))
                {
                    __instance.targetPlayerWithRotation = null;
                }
            }

            private static bool IgnoreTurret(PlayerControllerB player)
            {
                // With no plugin instance, no player is ignored.
                return instance && IsShrinkGear(instance.GearFor(player));
            }

            /// <summary>
            /// Shared buffer for RayPastSmallPlayer. Hit counts above its 24 slots fall back to
            /// RaycastAll.
            /// </summary>
            private static readonly RaycastHit[] TurretHits = new RaycastHit[24];

            [HarmonyPatch(typeof(Turret), nameof(Turret.CheckForPlayersInLineOfSight))]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> IgnoreSmallInTurretRay(IEnumerable<CodeInstruction> original)
            {
                MethodInfo raycast = AccessTools.Method(typeof(Physics), nameof(Physics.Raycast), new[]
                {
                    typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction)
                });
                MethodInfo ignoredRay = AccessTools.Method(typeof(ThreatPatches), nameof(RayPastSmallPlayer));
                foreach (CodeInstruction instruction in original)
                {
                    if (instruction.Calls(raycast))
                    {
                        instruction.operand = ignoredRay;
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Keeps the plain raycast result unless its nearest hit belongs to a shrunk player. In
            /// that case it gathers every hit and returns the nearest collider not on a shrunk
            /// player. Example: shrunk player at 3, wall at 5 gives the wall. A shrunk player alone
            /// gives false.
            /// </summary>
            private static bool RayPastSmallPlayer(Ray ray, out RaycastHit hit, float range, int mask, QueryTriggerInteraction trigger)
            {
                if (!Physics.Raycast(ray, out hit, range, mask, trigger))
                {
                    return false;
                }
                if (!IgnoreTurret(hit.collider.GetComponentInParent<PlayerControllerB>()))
                {
                    return true;
                }
                int count = Physics.RaycastNonAlloc(ray, TurretHits, range, mask, trigger);
                // A full buffer may have dropped hits, so RaycastAll is used then to see every
                // collider.
                RaycastHit[] hits = count == TurretHits.Length ? Physics.RaycastAll(ray, range, mask, trigger) : TurretHits;
                if (hits != TurretHits)
                {
                    count = hits.Length;
                }
                float nearest = float.PositiveInfinity;
                hit = default(RaycastHit);
                // Non-alloc results are not sorted, so the loop searches all of them for the
                // minimum distance.
                for (int index = 0; index < count; index++)
                {
                    RaycastHit candidate = hits[index];
                    if (candidate.distance >= nearest)
                    {
                        continue;
                    }
                    if (IgnoreTurret(candidate.collider.GetComponentInParent<PlayerControllerB>()))
                    {
                        continue;
                    }
                    nearest = candidate.distance;
                    hit = candidate;
                }
                // hit was reset to default, so a null collider means no usable hit, and false is
                // returned.
                return hit.collider;
            }

            [HarmonyPatch]
            private static class FilterVisibility
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.CheckLineOfSightForPlayer));
                    yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.CheckLineOfSightForClosestPlayer));
                }

                /// <summary>
                /// Both line-of-sight checks return null instead of an avoided player.
                /// </summary>
                private static void Postfix(ref PlayerControllerB __result)
                {
                    if (AvoidTarget(__result))
                    {
                        __result = null;
                    }
                }
            }

            [HarmonyPatch]
            private static class IgnoreContacts
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(EnemyAICollisionDetect), "OnTriggerStay");
                    yield return AccessTools.Method(typeof(Landmine), "OnTriggerEnter");
                    yield return AccessTools.Method(typeof(Landmine), "OnTriggerExit");
                    yield return AccessTools.Method(typeof(SpikeRoofTrap), "OnTriggerStay");
                    yield return AccessTools.Method(typeof(SandSpiderWebTrap), "OnTriggerStay");
                }

                /// <summary>
                /// `object __instance` lets one prefix serve all five target types. For enemy
                /// contact triggers, avoided players are ignored, and a player's contact counts
                /// only if CanSmileEnemyAttack allows the enemy; non-player colliders skip that
                /// test. For landmines, spike traps and webs, shrunk players neither trigger them
                /// nor leave them.
                /// </summary>
                private static bool Prefix(Collider __0, object __instance)
                {
                    PlayerControllerB player = __0 ? __0.GetComponentInParent<PlayerControllerB>() : null;
                    EnemyAICollisionDetect contact = __instance as EnemyAICollisionDetect;
                    if (contact is object)
                    {
                        return !AvoidTarget(player) && (!player || CanSmileEnemyAttack(contact.mainScript));
                    }
                    return !instance || !IsShrinkGear(instance.GearFor(player));
                }
            }
        }
    }
}
