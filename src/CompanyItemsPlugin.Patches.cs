/*
 * Adds Harmony patches to the game's player, network manager, grabbable items, turrets and
 * landmines, and holds the plugin's shared lookups and small state records. Reads of an item's
 * carry weight in the player's grab, drop and place code are rerouted through CarryWeight. Item
 * activation goes to the wand handler or to crew-gear input, and gear writes its own value into
 * the item save data and reads it back, with bundles reloading their contents. Clamped turrets and
 * mines are kept off, and their triggers, detonation and chain reactions are skipped.
 * EffectState's morph step mutes the player's voice and radios, hides the name tag, then builds a
 * stripped, animated copy of a creature prefab under the player.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        private static readonly byte[] BridgeDigitMasks = [0b1111101,0b1010000,0b0110111,0b1010111,0b1011010,0b1001111,0b1101111,0b1010001,0b1111111,0b1011111];
        /// <summary>
        /// The shader property ID is cached once, so tint writes don't hash the "_UnlitColor" name
        /// on each call.
        /// </summary>
        private static readonly int SmokeTint = Shader.PropertyToID("_UnlitColor");
        private static readonly float[] FriendSearchAngles = [0, -18, 18];
        private static readonly float[] FriendSearchDistances = [3.15f, 2.3f, 4.1f];
        /// <summary>
        /// Eight arrows that turn clockwise from up in 45-degree steps.
        /// </summary>
        private static readonly string[] CompassArrows = ["↑", "↗", "→", "↘", "↓", "↙", "←", "↖"];
        /// <summary>
        /// Looks up another mod's static field by name on first Value and caches the result; Value
        /// is null when that type isn't loaded, so callers must handle null.
        /// </summary>
        private static readonly Lazy<FieldInfo> GeneralImprovementsHealth = new(() =>
        {
            Type type = AccessTools.TypeByName("GeneralImprovements.Patches.PlayerControllerBPatch");
            return type == null ? null : AccessTools.Field(type, "CurrentMaxHealth");
        });
        internal static readonly Vector3 WandTip = new(0.016f, 0.023f, 0.735f);
        /// <summary>
        /// Open-instance delegate to the private SwitchToItemSlot, so the player is passed as the
        /// first argument, followed by the slot and the item.
        /// </summary>
        private static readonly Action<PlayerControllerB, int, GrabbableObject> SelectInventorySlot =
            AccessTools.MethodDelegate<Action<PlayerControllerB, int, GrabbableObject>>(
                AccessTools.DeclaredMethod(typeof(PlayerControllerB), "SwitchToItemSlot"));
        /// <summary>
        /// Same open-instance binding for the private SetSpecialGrabAnimationBool: player first,
        /// then the flag and the item.
        /// </summary>
        private static readonly Action<PlayerControllerB, bool, GrabbableObject> SetGrabPose =
            AccessTools.MethodDelegate<Action<PlayerControllerB, bool, GrabbableObject>>(
                AccessTools.DeclaredMethod(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool"));
        private static readonly string[] SpentScrapTips = ["Spent. Can still be sold."];

        /// <summary>
        /// The capacity of 3 is only an initial size; nothing here caps how many ids the list can
        /// hold.
        /// </summary>
        private sealed class TapeSelection { internal ulong Owner; internal readonly List<ulong> Objects = new(3); }
        /// <summary>
        /// Marked [Serializable] with public fields so Unity serialization can handle it;
        /// BundleSave holds records, and each record holds an id, a weight and its packed items.
        /// </summary>
        [Serializable] private sealed class PackedItem { public string Name; public string Prefab; public int Value; }
        [Serializable] private sealed class BundleRecord { public int Id; public float Weight; public PackedItem[] Items; }
        [Serializable] private sealed class BundleSave { public BundleRecord[] Bundles; }
        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        private static class SaveBundleContents
        {
            /// <summary>
            /// As a prefix, it stores the bundle records before the game's own ship save runs;
            /// non-hosting clients skip it, and so does a missing plugin instance.
            /// </summary>
            private static void Prefix(GameNetworkManager __instance)
            {
                if (instance && __instance.isHostingGame) instance.StoreBundleRecords();
            }
        }
        [HarmonyPatch]
        private static class PackedCarryWeight
        {
            /// <summary>
            /// Six player methods are found by name, plus the MoveNext of the GrabObject iterator,
            /// because that iterator's body runs inside its enumerator.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type player = typeof(PlayerControllerB);
                foreach (string name in new[] { "BeginGrabObject", "GrabObjectClientRpc",
                    "DespawnHeldObjectOnClient", "SetObjectAsNoLongerHeld", "PlaceGrabbableObject",
                    "DestroyItemInSlot" })
                    yield return AccessTools.Method(player, name);
                yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(player, "GrabObject"));
            }
            /// <summary>
            /// Rewrites each pair "load itemProperties, then load weight" into a call:
            /// obj.itemProperties.weight becomes CarryWeight(obj). The object reference already on
            /// the stack becomes the call's argument, so CarryWeight must take that reference and
            /// return a float for the stack to stay balanced.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                List<CodeInstruction> code = original.ToList();
                FieldInfo properties = AccessTools.Field(typeof(GrabbableObject), nameof(GrabbableObject.itemProperties));
                FieldInfo weight = AccessTools.Field(typeof(Item), nameof(Item.weight));
                MethodInfo carryWeight = AccessTools.Method(typeof(CompanyItemsPlugin), nameof(CarryWeight));
                // The loop starts at 1 because each match looks back one instruction.
                for (int i = 1; i < code.Count; i++)
                    if (code[i].LoadsField(weight) && code[i - 1].LoadsField(properties))
                    {
                        // The first instruction becomes a Nop instead of being removed, so the
                        // instruction count stays the same and any labels or branch targets on it
                        // stay valid.
                        code[i - 1].opcode = OpCodes.Nop;
                        code[i - 1].operand = null;
                        code[i].opcode = OpCodes.Call;
                        code[i].operand = carryWeight;
                    }
                return code;
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static class RegisterAtStartup { private static void Prefix() { instance?.RegisterItems(); } }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
        private static class UseWand
        {
            /// <summary>
            /// As a postfix, it runs after the item's own activation. __1, ItemActivate's second
            /// argument, is passed on unchanged, and only the owner of a wand acts on it.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, bool __1)
            {
                CompanyItemsPlugin plugin = instance;
                if (plugin == null || !plugin.IsWand(__instance) || !__instance.IsOwner) return;
                plugin.OnWandInput(__instance, __1);
            }
        }

        private sealed class Employee
        {
            internal Transform Root, Inflatable, LeftArm, RightArm;
            internal Vector3 Point;
            internal Vector3 Facing;
            internal double Started;
            internal float NextPulse;
            internal bool Outside;
            internal bool PlayedDeflation;
        }

        private sealed class EmployeePursuit
        {
            internal Employee Decoy;
            internal Vector3 Destination, PreviousDestination;
            internal bool PreviousChase, PreviousMove;
        }

        private sealed class Charge { internal ulong Item; internal float Started, Duration; }
        private sealed class Shot { internal ulong Id, Caster; internal Vector3 Position, Direction; internal float Age; }
        private sealed class ChargeLight { internal GameObject Root; internal Transform Orb; internal Light Light; internal float Start, Duration; }
        private sealed class FlightLight { internal GameObject Root; internal Vector3 Start, Direction; internal float Started; }
        private sealed class BurstLight
        {
            internal GameObject Root;
            internal Transform Flash;
            internal Light Light;
            internal LineRenderer Wave;
            internal Fragment[] Fire, Smoke, Sparks;
            internal float Started, Radius;
        }
        private sealed class ShatteredStaff { internal GameObject Root; internal Fragment[] Shards; internal float Started; }
        private sealed class HazardClamp
        {
            internal bool Mine;
            internal Vector3 Point, Normal;
            internal Transform Model;
            internal bool PlayLatch;
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.ToggleTurretEnabledLocalClient))]
        private static class KeepTurretDisabled
        {
            /// <summary>
            /// __0 is the requested enabled state. A request to turn on a clamped turret becomes a
            /// request to turn it off, and requests to disable pass through unchanged.
            /// </summary>
            private static void Prefix(Turret __instance, ref bool __0)
            {
                if (__0 && HasFuseClamp(__instance)) __0 = false;
            }
        }

        [HarmonyPatch(typeof(Landmine), nameof(Landmine.ToggleMineEnabledLocalClient))]
        private static class KeepMineDisabled
        {
            /// <summary>
            /// A request to turn on a clamped mine is changed into a request to turn it off;
            /// disabling is left alone.
            /// </summary>
            private static void Prefix(Landmine __instance, ref bool __0)
            {
                if (__0 && HasFuseClamp(__instance)) __0 = false;
            }
        }

        [HarmonyPatch(typeof(Landmine), nameof(Landmine.ToggleMine))]
        private static class PreventManualMineReactivation
        {
            /// <summary>
            /// Returns false, which skips the original, only when enabling a clamped mine;
            /// disabling always runs.
            /// </summary>
            private static bool Prefix(Landmine __instance, bool __0) =>
                !__0 || !HasFuseClamp(__instance);
        }

        [HarmonyPatch]
        private static class SuppressClampedMine
        {
            /// <summary>
            /// One shared prefix covers four methods, so a clamped mine skips trigger entry and
            /// exit, its explosion animation and its detonation.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Landmine), "OnTriggerEnter");
                yield return AccessTools.Method(typeof(Landmine), "OnTriggerExit");
                yield return AccessTools.Method(typeof(Landmine), "SetOffMineAnimation");
                yield return AccessTools.Method(typeof(Landmine), "Detonate");
            }

            private static bool Prefix(Landmine __instance) => !HasFuseClamp(__instance);
        }

        [HarmonyPatch(typeof(Landmine), "TriggerOtherMineDelayed")]
        private static class SuppressClampedMineChainReaction
        {
            /// <summary>
            /// __0 is the mine about to be set off, not the calling mine. For a clamped target, the
            /// coroutine result is swapped for an empty enumerator, so whoever starts it gets one
            /// that finishes at once instead of null.
            /// </summary>
            private static bool Prefix(Landmine __0, ref IEnumerator __result)
            {
                if (!HasFuseClamp(__0)) return true;
                __result = Array.Empty<object>().GetEnumerator();
                return false;
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
        private static class UseCrewGear
        {
            /// <summary>
            /// Covers gear other than drums, bundles and wands, and only for the owner while the
            /// plugin, its network and its messenger exist. On release (__1 false), only the brain
            /// jar acts, by releasing its held input.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, bool __1)
            {
                CompanyItemsPlugin plugin = instance;
                CrewGear gear = GearOf(__instance);
                if (gear == null || gear.Kind == Gear.Drum || gear.Kind == Gear.Bundle || gear.Kind == Gear.Wand || !__instance.IsOwner ||
                    !plugin || !plugin.net || plugin.messenger == null) return;
                if (!__1)
                {
                    if (gear.Kind == Gear.BrainJar) plugin.ReleaseZombieAction(GearInput.BrainHeld);
                    return;
                }
                PlayerControllerB player = LocalPlayer;
                // The local player must have a camera, be outside a menu and be holding this very
                // item, so activation of any other item sends nothing.
                if (!player || InUseMenu(player) || !player.gameplayCamera || __instance != player.currentlyHeldObjectServer) return;
                if (gear.IsSpent) return;
                // If the eye gear can't show its split view, a notice is shown instead and no
                // input is sent.
                if (gear.Kind == Gear.Eye && !plugin.CanDisplaySplitEye(player))
                {
                    plugin.ShowGearNotice(12);
                    return;
                }
                // The item's network id and the camera's forward direction go to the gear input
                // handler.
                plugin.SendGearInput(GearInput.Use, __instance.NetworkObjectId, player.gameplayCamera.transform.forward);
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetItemDataToSave))]
        private static class SaveGearItem
        {
            /// <summary>
            /// When the item type saves a variable, the game's saved int is replaced by the gear's
            /// SaveData; otherwise the result is left as it is.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, ref int __result)
            {
                CrewGear gear = GearOf(__instance);
                if (gear && __instance.itemProperties.saveItemVariable) __result = gear.SaveData;
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LoadItemSaveData))]
        private static class LoadGearItem
        {
            /// <summary>
            /// Mirrors the save: the loaded int goes to SetSavedState. ReloadBundle runs
            /// afterwards, so it receives gear that already has the loaded value.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, int __0)
            {
                CrewGear gear = GearOf(__instance);
                if (!gear || !__instance.itemProperties.saveItemVariable) return;
                gear.SetSavedState(__0);
                if (instance && gear.Kind == Gear.Bundle) instance.ReloadBundle(__instance, gear);
            }
        }

        private sealed partial class EffectState
        {
            static EffectState()
            {
                MorphAudioEvents = new HashSet<string>
                {
                    "PlayAudio1", "PlayAudio1RandomClip", "PlayAudio2RandomClip", "PlayAudioB1",
                    "PlayAudio1Oneshot", "PlayAudio2", "PlayAudioB2", "PlayAudio2Oneshot",
                    "PlayAudio3Oneshot", "StopAudio", "PauseAudio", "PlayAudio1DefaultClip",
                    "PlayAudio1DefaultClipIfNotPlaying",
                };
            }
            private static readonly HashSet<string> MorphAudioEvents;
            private Animator morph;
            private AnimatorOverrideController morphController;
            private AudioClip[] morphSounds;
            private AudioSource morphSoundSource;
            private AudioClip morphCall, morphCallAccent;
            private AudioSource morphCallSource;
            private AnimationClip morphCallAnimation;
            private float morphCallStarted, morphCallUntil, nextMorphSound;
            private float nextMorphVisibilityCheck;
            internal float NextMorphCall;
            private Vector3 previousMorphPosition, morphMotion;
            private int motionX, motionZ;
            private Quaternion coilStoppedRotation;
            private int motionSpeed;
            private Dissonance.DissonanceComms voice;
            private bool priorMute, muteMorphVoice;
            private AudioSource playback;
            private bool priorPlaybackMute;
            private Camera movedCamera;
            private Vector3 cameraPosition;
            private Quaternion cameraRotation;
            /// <summary>
            /// Null means the name-tag alpha was never changed; ApplyMorph stores the old alpha
            /// here before setting it to 0.
            /// </summary>
            private float? previousNameAlpha;
            internal readonly PlayerControllerB Player;
            internal readonly Gear Kind;
            internal readonly int Form;
            internal readonly float Until, Height, Radius;
            internal readonly Vector3 Center;
            internal Vector3 LastSpacious, Thrust;
            internal bool CoilWatched { get; private set; }
            private MorphForm CreatureForm => (MorphForm)Form;
            /// <summary>
            /// Takes the longer of the call clip and call animation lengths, counting a missing one
            /// as 0, then clamps between 1.05 and 2.65. Example: clip 1.2 and animation 3.0
            /// give 3.0, clamped to 2.65. With neither present, the result is 1.05.
            /// </summary>
            internal float MorphCallDuration => Mathf.Clamp(Mathf.Max(morphCall ? morphCall.length : 0f, morphCallAnimation ? morphCallAnimation.length : 0f), 1.05f, 2.65f);

            /// <summary>
            /// Fixed speed per form. A coil head gets 0 while CoilWatched is set, otherwise 14.5 ×
            /// carryWeight (14.5 at a carry weight of 1); other forms get 4.
            /// </summary>
            internal float MorphWalkSpeed => CreatureForm switch { MorphForm.HoardingBug => 6, MorphForm.Bracken => 5.5f,
                MorphForm.CoilHead => CoilWatched ? 0 : 14.5f * Player.carryWeight, _ => 4 };
            private readonly CompanyItemsPlugin plugin;
            private readonly Vector3 originalScale;
            private readonly float originalNearClip;
            private readonly int healthBefore;
            private int? maxHealthBefore;
            private GameObject visual;
            private float safePositionAt;
            private Light auraLight;
            private Transform[] flames, sparks;
            private Transform leftHandFlame, rightHandFlame;
            private Transform leftViewGlove, rightViewGlove;
            private GameObject powerOverlay;
            private RawImage powerVignette;
            private SkinnedMeshRenderer powerSkin;
            private GrabbableObject powerHeld;
            private bool hidingOriginalArms, originalArmHidden;
            private bool leftCast;

            /// <summary>
            /// Collects the distinct bones from every skinned mesh that sit under the animator.
            /// Slot 0 searches side -1 (negative local x) and slot 1 searches side +1. A bone
            /// qualifies if it has a parent, isn't rejected by name and lies more than 0.032 to
            /// that side in the visual's space: local x = -0.05 passes for side -1, while x = 0.02
            /// passes for neither side. The best finite score wins. With no candidate, the default
            /// tuple leaves the slot null.
            /// </summary>
            private void BindHoardingHands()
            {
                Transform[] bones = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(skin => skin.bones).Where(bone => bone && bone.IsChildOf(morph.transform)).Distinct().ToArray();
                for (int index = 0; index < hoardingArms.Length; index++)
                {
                    int side = index == 0 ? -1 : 1;
                    (HoardingArm arm, float score) = bones.Where(bone => bone.parent &&
                            !IsWrongHoardingBranch(bone.name) && (visual.transform.InverseTransformPoint(bone.position).x * side) > 0.032f)
                        .Select(bone => new HoardingArm(bone.parent, bone, side)).Select(arm => (arm, score: arm.Score(visual.transform)))
                        .Where(option => !float.IsNegativeInfinity(option.score)).OrderByDescending(option => option.score).FirstOrDefault();
                    hoardingArms[index] = arm;
                }
            }

            private void RestoreHoardingHands()
            {
                // Only the hoarding-bug form binds arms; null slots are skipped.
                if (CreatureForm != MorphForm.HoardingBug) return;
                foreach (HoardingArm arm in hoardingArms) arm?.Restore();
            }

            private void WaveHoardingHands()
            {
                // Runs on unscaled time, so the wave ignores the game's time scale.
                float time = Time.unscaledTime - morphCallStarted;
                float progress = Mathf.InverseLerp(morphCallStarted, morphCallUntil, Time.unscaledTime);
                // Eases in over the first seventh of the call and out over the last sixth. At
                // progress 0.5 both factors are 1, so amount is 1. At progress 0.07,
                // SmoothStep(0.49) ≈ 0.485 times 1 gives ≈ 0.485. When start and end are equal,
                // progress is 0, so amount is 0.
                float amount = Mathf.SmoothStep(0, 1, Mathf.Clamp01(progress * 7)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01((1 - progress) * 6));
                foreach (HoardingArm arm in hoardingArms) arm?.Wave(visual.transform, time, amount);
            }

            private void ApplyMorph()
            {
                // The voice is muted before the build, and the radios, flashlights, crouch and
                // name tag are changed before it too. If the build throws, only the partial visual
                // is removed, and these changes stay in place.
                muteMorphVoice = true;
                KeepMorphMuted();
                // The type pattern rejects null, and the second test uses Unity's bool operator to
                // reject destroyed objects.
                if (Player.currentlyHeldObjectServer is WalkieTalkie held && held) StopMorphRadio(held, Player);
                if (Player.ItemSlots != null)
                    foreach (GrabbableObject grabbable in Player.ItemSlots)
                    {
                        if (grabbable is WalkieTalkie walkie && walkie) StopMorphRadio(walkie, Player);
                        else if (grabbable is FlashlightItem flashlight && flashlight && flashlight.isBeingUsed) flashlight.SwitchFlashlight(false);
                    }
                Player.holdingWalkieTalkie = false;
                Player.speakingToWalkieTalkie = false;
                // Only the owner un-crouches, since Crouch acts on that player's own controller.
                if (Player.IsOwner && Player.isCrouching) Player.Crouch(false);
                if (Player.usernameAlpha)
                {
                    previousNameAlpha = Player.usernameAlpha.alpha;
                    Player.usernameAlpha.alpha = 0f;
                }
                try { BuildMorph(); }
                catch (Exception error)
                {
                    if (visual) Destroy(visual);
                    visual = null;
                    morph = null;
                    // GetBaseException reports the innermost cause instead of any wrapper
                    // exception.
                    plugin.Logger.LogWarning("Could not build the mutagen disguise: " + error.GetBaseException().Message);
                }
            }

            private void BuildMorph()
            {
                EnemyType type = plugin.MorphType(Form);
                // With no creature type or prefab, it returns without a visual and without
                // throwing, so ApplyMorph logs nothing.
                if (!type || !type.enemyPrefab) return;
                visual = new GameObject("Mutagen morph");
                // The holder starts inactive, so the cloned enemy's scripts don't wake up until
                // after they have been stripped below.
                visual.SetActive(false);
                visual.transform.SetParent(Player.transform, false);
                GameObject copy = Object.Instantiate(type.enemyPrefab, visual.transform, false);
                copy.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                EnemyAI ai = copy.GetComponent<EnemyAI>();
                // Prefers the AI's own creature animator and otherwise takes the first Animator in
                // the copy, including inactive ones.
                morph = ai && ai.creatureAnimator ? ai.creatureAnimator : copy.GetComponentInChildren<Animator>(true);
                // A missing animator, controller or skinned mesh throws here, and ApplyMorph
                // catches it and cleans up.
                if (!morph || !morph.runtimeAnimatorController || !copy.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(skin => skin.sharedMesh))
                    throw new MissingComponentException("The creature prefab has no animated skin.");
                ConfigureMorph(ai);
                // Sound-event scripts on the animator's object are kept but have their callbacks,
                // destroy target and audible noise cleared. Every other script is destroyed,
                // except those from the Animation Rigging namespace.
                PlayAudioAnimationEvent[] soundEvents = morph.GetComponents<PlayAudioAnimationEvent>();
                foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    if (script)
                    {
                        if (script is PlayAudioAnimationEvent extra && extra.gameObject == morph.gameObject)
                        {
                            extra.onAnimationEventCalled = null;
                            extra.destroyObject = null;
                            extra.playAudibleNoise = false;
                        }
                        else if (script.GetType().Namespace != "UnityEngine.Animations.Rigging") DestroyImmediate(script);
                    }
                // Colliders, rigidbodies, navmesh agents and lights are removed, so the copy can't
                // collide, path-find or light the scene.
                foreach (Collider item in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(item);
                foreach (Rigidbody item in copy.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(item);
                foreach (NavMeshAgent item in copy.GetComponentsInChildren<NavMeshAgent>(true)) DestroyImmediate(item);
                foreach (Light item in copy.GetComponentsInChildren<Light>(true)) DestroyImmediate(item);
                foreach (AudioSource audio in copy.GetComponentsInChildren<AudioSource>(true))
                {
                    audio.playOnAwake = false;
                    // An audio source stays enabled only if it is the morph sound source or is
                    // referenced by a kept sound event.
                    audio.enabled = audio == morphSoundSource || soundEvents.Any(events => events.audioToPlay == audio || events.audioToPlayB == audio);
                }
                copy.SetActive(true);
                // Walks from the animator up to the holder and activates each ancestor, since
                // parts of the prefab may be inactive; the holder itself stays off.
                for (Transform parent = morph.transform; parent != visual.transform; parent = parent.parent) parent.gameObject.SetActive(true);
                foreach (SkinnedMeshRenderer skin in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (skin.sharedMesh)
                    {
                        skin.forceRenderingOff = false;
                        skin.updateWhenOffscreen = true;
                        // For the owner, a skin on a layer the camera culls is moved to Default so
                        // it becomes visible. Example: a skin on layer 23 whose mask lacks 1<<23
                        // is moved.
                        if (Player.IsOwner && Player.gameplayCamera &&
                            (Player.gameplayCamera.cullingMask & (1 << skin.gameObject.layer)) == 0)
                            skin.gameObject.layer = LayerMask.NameToLayer("Default");
                    }
                // Root motion is off so the animation can't move the visual away from the player,
                // animation events are off, and the animator keeps animating even off screen.
                morph.applyRootMotion = false;
                morph.fireEvents = false;
                morph.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                morph.enabled = true;
                // Sounds are prepared only when there are sound events. Afterwards the visual is
                // shown, the animation is bound and the human model is hidden. The final position
                // is stored as the baseline for later motion.
                if (soundEvents.Length > 0) PrepareMorphSounds();
                visual.SetActive(true);
                BindMorphAnimation();
                HideHumanModel();
                previousMorphPosition = visual.transform.position;
            }
        }
    }
}
