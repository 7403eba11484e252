/*
 * Hooks the game through Harmony and holds the state for a player's creature disguise. Before the
 * ship's items are saved, the host stores bundle records. A transpiler sends held-item weight
 * reads through CarryWeight. Items are registered when the network manager starts, and item
 * activation is forwarded to wand or crew-gear input. Receipt and bundle gear keep their own save
 * value. EffectState records the player's voice, name, renderer and camera state, builds a
 * script-free creature model parented to the player, animates it from the player's motion each
 * frame, and puts everything back when RestoreMorph runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs before the game writes the ship's items, and only on the hosting game, so the
        /// bundle records are stored before that save reads the ship.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveItemsInShip))]
        private static class SaveBundleContents
        {
            private static void Prefix(GameNetworkManager __instance)
            {
                // instance is the plugin's static reference; Unity's bool conversion also skips it
                // once that object has been destroyed.
                if (instance && __instance.isHostingGame)
                {
                    instance.StoreBundleRecords();
                }
            }
        }

        [HarmonyPatch]
        private static class PackedCarryWeight
        {
            /// <summary>
            /// Yields every player method whose weight arithmetic is rewritten. GrabObject is a
            /// coroutine, so its body lives in the compiler-built enumerator and that MoveNext is
            /// patched instead of the method itself.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type player = typeof(PlayerControllerB);
                string[] methods =
                {
                    "BeginGrabObject",
                    "GrabObjectClientRpc",
                    "DespawnHeldObjectOnClient",
                    "SetObjectAsNoLongerHeld",
                    "PlaceGrabbableObject",
                    "DestroyItemInSlot"
                };
                foreach (string name in methods)
                {
                    yield return AccessTools.Method(player, name);
                }
                yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(player, "GrabObject"));
            }

            /// <summary>
            /// Finds each pair in which an ldfld of itemProperties is directly followed by an ldfld
            /// of weight. The GrabbableObject reference that the first load would have consumed is
            /// left on the stack and passed to CarryWeight, whose result replaces the item's listed
            /// weight.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                List<CodeInstruction> code = original.ToList();
                FieldInfo itemProperties = AccessTools.Field(typeof(GrabbableObject), "itemProperties");
                FieldInfo itemWeight = AccessTools.Field(typeof(Item), "weight");
                MethodInfo adjusted = AccessTools.Method(typeof(CompanyItemsPlugin), nameof(CarryWeight));
                // Starts at 1 because every match also inspects the instruction before it.
                for (int i = 1; i < code.Count; i++)
                {
                    if (!code[i].LoadsField(itemWeight) || !code[i - 1].LoadsField(itemProperties))
                    {
                        continue;
                    }
                    // The first instruction becomes a nop instead of being removed, so list
                    // indices and any labels or blocks attached to it stay valid for branches.
                    code[i - 1].opcode = OpCodes.Nop;
                    code[i - 1].operand = null;
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = adjusted;
                }
                return code;
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static class RegisterAtStartup
        {
            /// <summary>
            /// Runs before GameNetworkManager's own Start, so the items are registered before the
            /// manager's startup code runs.
            /// </summary>
            private static void Prefix()
            {
                instance?.RegisterItems();
            }
        }

        /// <summary>
        /// Charge record: the item as a ulong id, with its start time and length.
        /// </summary>
        private sealed class Charge
        {
            internal ulong Item;
            internal float Started;
            internal float Duration;
        }

        /// <summary>
        /// In-flight shot: its id, the caster's id, where it is and where it heads, plus its age.
        /// </summary>
        private sealed class Shot
        {
            internal ulong Id;
            internal ulong Caster;
            internal Vector3 Position;
            internal Vector3 Direction;
            internal float Age;
        }

        /// <summary>
        /// Visual pieces of a charge effect, with the timing needed to grow the orb and light.
        /// </summary>
        private sealed class ChargeLight
        {
            internal GameObject Root;
            internal Transform Orb;
            internal Light Light;
            internal float Start;
            internal float Duration;
        }

        /// <summary>
        /// Flying effect object, with its starting point, heading and launch time, from which its
        /// current position can be worked out.
        /// </summary>
        private sealed class FlightLight
        {
            internal GameObject Root;
            internal Vector3 Start;
            internal Vector3 Direction;
            internal float Started;
        }

        /// <summary>
        /// Parts of an explosion effect: flash, light, shock-wave line and three fragment groups,
        /// with start time and radius.
        /// </summary>
        private sealed class BurstLight
        {
            internal GameObject Root;
            internal Transform Flash;
            internal Light Light;
            internal LineRenderer Wave;
            internal Fragment[] Fire;
            internal Fragment[] Smoke;
            internal Fragment[] Sparks;
            internal float Started;
            internal float Radius;
        }

        /// <summary>
        /// Shard fragments of a broken staff, with the time they started.
        /// </summary>
        private sealed class ShatteredStaff
        {
            internal GameObject Root;
            internal Fragment[] Shards;
            internal float Started;
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
        private static class UseWand
        {
            /// <summary>
            /// __1 is ItemActivate's second argument, handed to the wand input unchanged. Only the
            /// owning client acts, so each press is handled once.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, bool __1)
            {
                CompanyItemsPlugin plugin = instance;
                if (!plugin || !plugin.IsWand(__instance) || !__instance.IsOwner)
                {
                    return;
                }
                plugin.OnWandInput(__instance, __1);
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
        private static class UseCrewGear
        {
            /// <summary>
            /// Also a postfix on ItemActivate, so it runs beside UseWand. It reacts only when __1
            /// is true.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, bool __1)
            {
                CompanyItemsPlugin plugin = instance;
                CrewGear gear = GearOf(__instance);
                // Keybinds only use equipment that the player deliberately carries.
                if (!__1 || !gear || gear.Kind == Gear.Drum || gear.Kind == Gear.Bundle
                    || !__instance.IsOwner || !plugin || !plugin.net || plugin.messenger == null)
                {
                    return;
                }
                // The item must be the one the local player is holding, with no menu open. The
                // camera's forward vector is sent as the use direction.
                PlayerControllerB player = LocalPlayer;
                if (!player || InUseMenu(player) || !player.gameplayCamera
                    || __instance != player.currentlyHeldObjectServer)
                {
                    return;
                }
                plugin.SendGearInput(GearInput.Use, __instance.NetworkObjectId,
                    player.gameplayCamera.transform.forward);
            }
        }
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetItemDataToSave))]
        private static class SaveGearItem
        {
            /// <summary>
            /// For receipts and bundles the game's saved integer is replaced by the gear's own
            /// SaveData. Other items keep the value the game computed.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, ref int __result)
            {
                CrewGear gear = GearOf(__instance);
                if (gear && (gear.Kind == Gear.Receipt || gear.Kind == Gear.Bundle))
                {
                    __result = gear.SaveData;
                }
            }
        }
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LoadItemSaveData))]
        private static class LoadGearItem
        {
            /// <summary>
            /// __0 is the saved integer passed to LoadItemSaveData. Receipts and bundles take it
            /// back as SaveData, and bundles are then rebuilt from it.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, int __0)
            {
                CrewGear gear = GearOf(__instance);
                if (!gear || (gear.Kind != Gear.Receipt && gear.Kind != Gear.Bundle))
                {
                    return;
                }
                gear.SaveData = __0;
                if (instance && gear.Kind == Gear.Bundle)
                {
                    instance.ReloadBundle(__instance, gear);
                }
            }
        }

        private sealed partial class EffectState
        {
            /// <summary>
            /// Animation event function names that PrepareMorphSounds keeps on clips. Every other
            /// event is stripped, so the creature's own clip callbacks never fire on the disguise.
            /// </summary>
            private static readonly HashSet<string> MorphAudioEvents = new HashSet<string>
            {
                nameof(PlayAudioAnimationEvent.AnimationEventA),
                nameof(PlayAudioAnimationEvent.AnimationEventB)
            };
            /// <summary>
            /// The player, kind, form and end time are fixed at creation. Until uses unscaled time,
            /// so a change to Time.timeScale does not shorten or lengthen the effect.
            /// </summary>
            internal readonly PlayerControllerB Player;
            internal readonly Gear Kind;
            internal readonly int Form;
            internal readonly float Until;
            /// <summary>
            /// Height, Radius and Center are the player's CharacterController values at creation.
            /// They stay zero when the player has no controller.
            /// </summary>
            internal readonly float Height;
            internal readonly float Radius;
            internal readonly Vector3 Center;
            internal Vector3 LastSpacious;
            internal Vector3 Thrust;
            private readonly CompanyItemsPlugin plugin;
            private readonly Vector3 originalScale;
            private readonly float originalNearClip;
            private readonly int healthBefore;
            /// <summary>
            /// Maps each renderer hidden for the disguise to its forceRenderingOff value from
            /// before, so restoring brings back earlier state and not simply visible.
            /// </summary>
            private readonly Dictionary<Renderer, bool> morphHidden = new Dictionary<Renderer, bool>();
            private GrabbableObject morphHeldItem;
            private readonly List<AnimationClip> clonedMorphClips = new List<AnimationClip>();
            private readonly HashSet<AnimationClip> morphSoundClips = new HashSet<AnimationClip>();
            /// <summary>
            /// Each prior* field pairs with a setting this state overrides and is written back on
            /// restore.
            /// </summary>
            private int? maxHealthBefore;
            private GameObject visual;
            private Animator morph;
            private AnimatorOverrideController morphController;
            private AudioClip[] morphSounds;
            private AudioSource morphSoundSource;
            private readonly List<AnimatorClipInfo> currentMorphClips = new List<AnimatorClipInfo>();
            private float nextMorphSound;
            private Vector3 previousMorphPosition;
            private Vector3 morphMotion;
            private int motionX;
            private int motionZ;
            private int motionSpeed;
            private DissonanceComms voice;
            private bool priorMute;
            private bool muteMorphVoice;
            private AudioSource playback;
            private bool priorPlaybackMute;
            private Camera movedCamera;
            private Vector3 cameraPosition;
            private Quaternion cameraRotation;
            private Light auraLight;
            private Transform[] flames;
            private Transform[] sparks;
            private float safePositionAt;
            private Transform leftPalm;
            private Transform rightPalm;
            private float castAt = -10f;
            private bool leftCast;
            private float? previousNameAlpha;
            /// <summary>
            /// Form 1 walks at 6, any other form at 4.
            /// </summary>
            internal float MorphWalkSpeed => Form == 1 ? 6f : 4f;

            /// <summary>
            /// Captures scale, near clip plane, health and controller shape before any change. The
            /// near clip value is read only for the owner with a camera and is otherwise 0.
            /// </summary>
            internal EffectState(CompanyItemsPlugin plugin, PlayerControllerB player,
                Gear kind, int form, float duration)
            {
                this.plugin = plugin;
                Player = player;
                Kind = kind;
                Form = form;
                Until = Time.unscaledTime + duration;
                originalScale = player.transform.localScale;
                originalNearClip = player.IsOwner && player.gameplayCamera
                    ? player.gameplayCamera.nearClipPlane : 0f;
                healthBefore = player.health;
                LastSpacious = player.transform.position;
                if (player.thisController)
                {
                    Height = player.thisController.height;
                    Radius = player.thisController.radius;
                    Center = player.thisController.center;
                }
            }

            /// <summary>
            /// The mute flag is set before KeepMorphMuted, so MutesVoice reports true from the
            /// moment the voice is first muted.
            /// </summary>
            private void ApplyMorph()
            {
                muteMorphVoice = true;
                KeepMorphMuted();
                // The held radio and every radio in the slots are stopped, and both walkie-talkie
                // flags are cleared afterwards.
                if (Player.currentlyHeldObjectServer is WalkieTalkie heldRadio && heldRadio)
                {
                    StopMorphRadio(heldRadio, Player);
                }
                if (Player.ItemSlots != null)
                {
                    foreach (GrabbableObject item in Player.ItemSlots)
                    {
                        if (item is WalkieTalkie slotRadio && slotRadio)
                        {
                            StopMorphRadio(slotRadio, Player);
                        }
                        else if (item is FlashlightItem flashlight && flashlight
                                 && flashlight.isBeingUsed)
                        {
                            // Hide only the player's flashlight beam.
                            flashlight.SwitchFlashlight(false);
                        }
                    }
                }
                Player.holdingWalkieTalkie = false;
                Player.speakingToWalkieTalkie = false;
                // Only the owner stands the player up. The owner's crouch state reaches other
                // clients through the game's own syncing.
                if (Player.IsOwner && Player.isCrouching)
                {
                    Player.Crouch(false);
                }
                if (Player.usernameAlpha)
                {
                    // The name alpha is saved once here and then zeroed; RenderMorph keeps it at
                    // zero each frame.
                    previousNameAlpha = Player.usernameAlpha.alpha;
                    Player.usernameAlpha.alpha = 0f;
                }
                // BuildMorph throws when the creature has no animated skin. The half-built model
                // is destroyed and morph cleared, so RenderMorph's early return leaves the player
                // with no disguise drawn. Voice, radio and name changes stay in place.
                try
                {
                    BuildMorph();
                }
                catch (Exception error)
                {
                    if (visual)
                    {
                        Destroy(visual);
                    }
                    visual = null;
                    morph = null;
                    plugin.Logger.LogWarning("Could not build the mutagen disguise: "
                        + error.GetBaseException().Message);
                }
            }

            private void BuildMorph()
            {
                // An unknown form or a type without a prefab returns with visual still null, the
                // same outcome as a failed build.
                EnemyType type = plugin.MorphType(Form);
                if (!type || !type.enemyPrefab)
                {
                    return;
                }
                // Construct the disguise while it is still inactive. No prefab
                // script runs while its synchronized hierarchy is being copied.
                visual = new GameObject("Mutagen morph");
                // Unity does not call Awake or OnEnable on objects created under an inactive
                // parent. The prefab's scripts can therefore be stripped before any of them runs.
                visual.SetActive(false);
                visual.transform.SetParent(Player.transform, false);
                GameObject model = Instantiate(type.enemyPrefab, visual.transform, false);
                model.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                EnemyAI ai = model.GetComponent<EnemyAI>();
                // The AI's own creatureAnimator is preferred. Otherwise the first Animator found
                // in the children, inactive ones included, drives the disguise.
                morph = ai && ai.creatureAnimator ? ai.creatureAnimator
                    : model.GetComponentInChildren<Animator>(true);
                if (!morph || !morph.runtimeAnimatorController
                    || !model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Any(skin => skin.sharedMesh))
                {
                    throw new MissingComponentException(
                        "The creature prefab has no animated skin.");
                }
                // Only hoarder bugs and puffers supply movement sounds and a voice source. Other
                // creatures get neither, and PlayMorphMovementAudio returns at once for them.
                if (ai is HoarderBugAI hoarder)
                {
                    morphSounds = hoarder.chitterSFX;
                    morphSoundSource = hoarder.creatureVoice;
                }
                else if (ai is PufferAI puffer)
                {
                    morphSounds = puffer.footstepsSFX;
                    morphSoundSource = puffer.creatureSFX;
                }
                // Only PlayAudioAnimationEvent components on the animator's own object are kept.
                // These are what the audio filter and PrepareMorphSounds rely on.
                PlayAudioAnimationEvent[] events = morph.GetComponents<PlayAudioAnimationEvent>();
                foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!behaviour)
                    {
                        continue;
                    }
                    // The disguise uses the animation's own sound events. Its
                    // callbacks, target destruction and audible noise are
                    // switched off; every other prefab script is removed.
                    if (behaviour is PlayAudioAnimationEvent soundEvent
                        && soundEvent.gameObject == morph.gameObject)
                    {
                        soundEvent.onAnimationEventCalled = null;
                        soundEvent.destroyObject = null;
                        soundEvent.playAudibleNoise = false;
                        continue;
                    }
                    if (behaviour.GetType().Namespace == "UnityEngine.Animations.Rigging")
                    {
                        // Rigging constraints recompute model transforms during
                        // the body Animator's rigging phase. Destroying a
                        // constraint must not mutate that transform hierarchy
                        // in the middle of the iteration Unity is using.
                        continue;
                    }
                    // DestroyImmediate is needed because Destroy is deferred to the end of the
                    // frame, and the model is activated later in this same call, which would wake
                    // the removed scripts.
                    DestroyImmediate(behaviour);
                }
                // Colliders, rigidbodies, NavMesh agents and lights are removed so the copy cannot
                // block, fall, path-find or light the scene.
                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
                {
                    DestroyImmediate(collider);
                }
                foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
                {
                    DestroyImmediate(body);
                }
                foreach (UnityEngine.AI.NavMeshAgent agent in model.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
                {
                    DestroyImmediate(agent);
                }
                foreach (Light light in model.GetComponentsInChildren<Light>(true))
                {
                    DestroyImmediate(light);
                }
                // Keep only the creature's voice and the animation's own sound sources.
                foreach (AudioSource audio in model.GetComponentsInChildren<AudioSource>(true))
                {
                    // playOnAwake is cleared before activation. A source stays enabled only if it
                    // is the creature voice or is the A or B target of a kept sound event.
                    audio.playOnAwake = false;
                    audio.enabled = audio == morphSoundSource
                        || events.Any(soundSource => soundSource.audioToPlay == audio
                            || soundSource.audioToPlayB == audio);
                }
                // Activate the whole cloned chain before choosing animated
                // renderers; inactive parents would make Unity ignore them.
                model.SetActive(true);
                // Walks from the animator up to the disguise root and activates every ancestor on
                // the way. The root itself stays inactive until setup ends.
                for (Transform active = morph.transform; active != visual.transform;
                    active = active.parent)
                {
                    active.gameObject.SetActive(true);
                }
                // Keep every skin rendering, also offscreen and on a layer the
                // owner's camera can see.
                foreach (SkinnedMeshRenderer skin in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skin.sharedMesh)
                    {
                        skin.forceRenderingOff = false;
                        skin.updateWhenOffscreen = true;
                        // Only on the owner: a skin whose layer bit is missing from the camera's
                        // culling mask moves to Default. For example, a skin on layer 23 where bit
                        // 1 << 23 is clear would otherwise never show in the owner's third-person
                        // view.
                        if (Player.IsOwner && Player.gameplayCamera
                            && (Player.gameplayCamera.cullingMask
                                & (1 << skin.gameObject.layer)) == 0)
                        {
                            skin.gameObject.layer =
                                LayerMask.NameToLayer("Default");
                        }
                    }
                }
                // Without root motion the animation cannot move the model off the player.
                // AlwaysAnimate keeps it posed when offscreen. Events stay off unless
                // PrepareMorphSounds finds sound clips.
                morph.applyRootMotion = false;
                morph.fireEvents = false;
                morph.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Connect animation's SFX while keeping every root, collider,
                // rigidbody, NavMesh agent and ordinary AI evaluation disabled.
                morph.enabled = true;
                if (events.Length != 0)
                {
                    PrepareMorphSounds();
                }
                visual.SetActive(true);
                HideHumanModel();
                // Starting from the current position makes the first RenderMorph frame report no
                // movement.
                previousMorphPosition = visual.transform.position;
                AnimatorControllerParameter[] parameters = morph.parameters
                    .Where(p => p.type == AnimatorControllerParameterType.Float).ToArray();
                // Form 1 reads VelocityX/VelocityZ, other forms moveX/moveZ. Only float parameters
                // are searched.
                motionX = MorphParameter(parameters, Form == 1 ? "VelocityX" : "moveX");
                motionZ = MorphParameter(parameters, Form == 1 ? "VelocityZ" : "moveZ");
                motionSpeed = MorphParameter(parameters, "movementSpeed");
            }

            private void PrepareMorphSounds()
            {
                // Keep only the sound events on each clip. Clips with other
                // events are replaced by copies without them; clips that still
                // carry sound events are remembered.
                morphController = new AnimatorOverrideController(
                    morph.runtimeAnimatorController);
                // GetOverrides fills pairs of original clip and its override. The override is used
                // when present, otherwise the original.
                List<KeyValuePair<AnimationClip, AnimationClip>> overrides =
                    new List<KeyValuePair<AnimationClip, AnimationClip>>(
                        morphController.overridesCount);
                morphController.GetOverrides(overrides);
                for (int i = 0; i < overrides.Count; i++)
                {
                    KeyValuePair<AnimationClip, AnimationClip> pair = overrides[i];
                    AnimationClip source = pair.Value ? pair.Value : pair.Key;
                    AnimationEvent[] events = source.events;
                    if (events.Length == 0)
                    {
                        continue;
                    }
                    AnimationEvent[] sounds = events
                        .Where(e => MorphAudioEvents.Contains(e.functionName))
                        .ToArray();
                    // Example: a clip with one AnimationEventA and two other events is copied with
                    // the single sound event and is listed both as a clone and as a sound clip. A
                    // clip with only non-sound events is copied with none and is not a sound clip.
                    if (sounds.Length != events.Length)
                    {
                        source = Instantiate(source);
                        source.events = sounds;
                        clonedMorphClips.Add(source);
                        overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(
                            pair.Key, source);
                    }
                    if (sounds.Length != 0)
                    {
                        morphSoundClips.Add(source);
                    }
                }
                // With no sound clips the overrides are not applied and events stay off. The
                // controller and any clones remain tracked, and RestoreMorph destroys them.
                if (morphSoundClips.Count == 0)
                {
                    return;
                }
                morphController.ApplyOverrides(overrides);
                morph.runtimeAnimatorController = morphController;
                morph.fireEvents = true;
            }

            private void HideHumanModel()
            {
                // Hide every level of detail of the human body and the arms.
                SkinnedMeshRenderer[] standard =
                {
                    Player.thisPlayerModel, Player.thisPlayerModelLOD1,
                    Player.thisPlayerModelLOD2, Player.thisPlayerModelArms
                };
                foreach (SkinnedMeshRenderer renderer in standard)
                {
                    HideMorphRenderer(renderer);
                }
                // Hide the cosmetics attached to the player as well.
                foreach (MonoBehaviour behaviour in Player.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Cosmetics are matched by type name, so no reference to their assembly is
                    // needed.
                    if (behaviour && behaviour.GetType().Name == "CosmeticInstance")
                    {
                        foreach (Renderer renderer in behaviour.GetComponentsInChildren<Renderer>(true))
                        {
                            HideMorphRenderer(renderer);
                        }
                    }
                }
            }

            private void HideMorphRenderer(Renderer renderer)
            {
                // A renderer already recorded is skipped, so a second hide cannot overwrite its
                // saved flag with true.
                if (!renderer || morphHidden.ContainsKey(renderer))
                {
                    return;
                }
                morphHidden.Add(renderer, renderer.forceRenderingOff);
                renderer.forceRenderingOff = true;
            }

            internal void RenderMorph()
            {
                // Dead players and disguises that failed to build are left alone.
                if (Player.isPlayerDead || !visual || !morph)
                {
                    return;
                }
                // Keep vanilla's own username/chat handling running. Alpha
                // zero makes the floating name invisible instead.
                if (Player.usernameAlpha)
                {
                    Player.usernameAlpha.alpha = 0f;
                }
                // An item no longer held, dropped or pocketed, gets its renderers' flags back.
                if (morphHeldItem && morphHeldItem != Player.currentlyHeldObjectServer)
                    foreach (Renderer renderer in morphHeldItem.GetComponentsInChildren<Renderer>(true))
                        if (morphHidden.Remove(renderer, out bool flag) && renderer) renderer.forceRenderingOff = flag;
                morphHeldItem = Player.currentlyHeldObjectServer;
                if (Player.currentlyHeldObjectServer)
                {
                    foreach (Renderer renderer in Player.currentlyHeldObjectServer
                        .GetComponentsInChildren<Renderer>(true))
                    {
                        HideMorphRenderer(renderer);
                    }
                }
                // The 0.001 s floor keeps the division below finite on a zero-length frame.
                float delta = Mathf.Max(0.001f, Time.deltaTime);
                Vector3 position = visual.transform.position;
                // Horizontal displacement since last frame, capped at 1 m, so a teleport cannot
                // give a huge speed.
                Vector3 velocity = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(
                    position - previousMorphPosition, Vector3.up), 1f);
                previousMorphPosition = position;
                // Example: form 0 moving 0.05 m in a 1/60 s frame gives 0.05 / (0.0167 × 5) ≈ 0.6
                // in the model's local axes. Form 1 divides by 2 instead, giving about 1.5.
                Vector3 movement = visual.transform.InverseTransformDirection(
                    velocity / (delta * (Form == 1 ? 2f : 5f)));
                // Smoothing factor is delta × 10, about 0.17 per frame at 60 fps. Forms other than
                // 1 feed the negated direction to their parameters.
                morphMotion = Vector3.Lerp(
                    morphMotion, Form == 1 ? movement : -movement, delta * 10f);
                float limit = Form == 1 ? 1f : 2f;
                if (motionX != 0)
                {
                    morph.SetFloat(motionX, Mathf.Clamp(morphMotion.x, -limit, limit));
                }
                if (motionZ != 0)
                {
                    morph.SetFloat(motionZ, Mathf.Clamp(morphMotion.z, -limit, limit));
                }
                if (motionSpeed != 0)
                {
                    // The speed parameter takes the unsmoothed magnitude, clamped to 0..1 for form
                    // 1 and 0..2 for other forms.
                    morph.SetFloat(motionSpeed, Mathf.Clamp(movement.magnitude,
                        0f, limit));
                }
                PlayMorphMovementAudio();
                if (Player.IsOwner)
                {
                    MoveMorphCamera();
                }
            }

            private void PlayMorphMovementAudio()
            {
                // A small movement threshold avoids idle animation noise. The
                // per-form delay keeps the sounds from overlapping.
                if (!morphSoundSource || morphSounds == null || morphSounds.Length == 0
                    || morphMotion.sqrMagnitude < 0.06f
                    || Time.unscaledTime < nextMorphSound)
                {
                    return;
                }
                currentMorphClips.Clear();
                morph.GetCurrentAnimatorClipInfo(0, currentMorphClips);
                // A layer-0 clip with weight above 0.1 that carries sound events already plays its
                // own sounds, so no extra one is added.
                if (currentMorphClips.Any(info => info.weight > 0.1f
                    && morphSoundClips.Contains(info.clip)))
                {
                    return;
                }
                // The current clip carries no sound events of its own, so play
                // one of the creature's sounds instead.
                nextMorphSound = Time.unscaledTime + (Form == 1 ? 1.35f : 0.39f);
                AudioClip sound = morphSounds[UnityEngine.Random.Range(
                    0, morphSounds.Length)];
                if (sound)
                {
                    morphSoundSource.PlayOneShot(sound);
                }
            }

            private static int MorphParameter(AnimatorControllerParameter[] parameters,
                string name)
            {
                return parameters.FirstOrDefault(parameter => parameter.name == name)?.nameHash ?? 0;
            }

            private void MoveMorphCamera()
            {
                Camera activeCamera = Player.gameplayCamera;
                // Vanilla death and terminal views legitimately own active cameras.
                if (!activeCamera || !activeCamera.isActiveAndEnabled || !plugin.round
                    || plugin.round.activeCamera != activeCamera)
                {
                    return;
                }
                Transform camera = activeCamera.transform;
                Vector3 forward = camera.forward;
                Vector3 target = visual.transform.position + Vector3.up
                    * (Form == 1 ? 0.78f : 0.53f);
                // Place a third-person camera about 2.45 m behind, above and
                // slightly right of the creature. A cast keeps it out of walls.
                Vector3 desired = -forward * 2.45f + Vector3.up * 0.55f
                    + camera.right * 0.24f;
                desired.y = Mathf.Max(0.34f, desired.y);
                Vector3 direction = desired.normalized;
                float distance = desired.magnitude;
                // A 0.12 m sphere cast from the target ignores triggers. On a hit the camera stops
                // 0.06 m short of it, but never closer than 0.09 m.
                if (Physics.SphereCast(target, 0.12f, direction, out RaycastHit hit,
                    distance, plugin.round.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
                {
                    distance = Mathf.Max(0.09f, hit.distance - 0.06f);
                }
                // The camera and its local pose are recorded before moving it, and
                // RestoreMorphCamera writes that pose back.
                movedCamera = activeCamera;
                cameraPosition = camera.localPosition;
                cameraRotation = camera.localRotation;
                Vector3 observer = target + direction * distance;
                // Aims at a point 0.36 m ahead of the creature along the view direction, so the
                // view leads the body.
                camera.SetPositionAndRotation(observer, Quaternion.LookRotation(
                    target + forward * 0.36f - observer));
            }

            internal void RestoreMorphCamera()
            {
                if (movedCamera)
                {
                    movedCamera.transform.SetLocalPositionAndRotation(
                        cameraPosition, cameraRotation);
                }
                // Clearing the reference makes a second call do nothing.
                movedCamera = null;
            }

            private void KeepMorphMuted()
            {
                if (Player.IsOwner)
                {
                    DissonanceComms comms = plugin.round
                        ? plugin.round.voiceChatModule : null;
                    // When the voice module changes, the old one gets its earlier mute state back
                    // before the new one's is read. voice is cleared first so MutesVoice(previous)
                    // is false while that happens.
                    if (comms && comms != voice)
                    {
                        DissonanceComms previous = voice;
                        voice = null;
                        if (previous)
                        {
                            previous.IsMuted = priorMute;
                        }
                        voice = comms;
                        priorMute = voice.IsMuted;
                    }
                    if (voice)
                    {
                        voice.IsMuted = true;
                    }
                    // Close the chat field so the disguised player cannot type.
                    HUDManager hud = HUDManager.Instance;
                    // Clearing the text and deactivating the field stops a message already being
                    // typed from being sent.
                    if (Player.isTypingChat && hud && hud.chatTextField)
                    {
                        hud.chatTextField.text = string.Empty;
                        hud.chatTextField.DeactivateInputField(false);
                        Player.isTypingChat = false;
                    }
                }
                // Runs for every player, not only the owner: this player's voice source is muted
                // on this client, and the earlier mute of each newly seen source is saved first.
                if (playback != Player.currentVoiceChatAudioSource)
                {
                    if (playback)
                    {
                        playback.mute = priorPlaybackMute;
                    }
                    playback = Player.currentVoiceChatAudioSource;
                    if (playback)
                    {
                        priorPlaybackMute = playback.mute;
                    }
                }
                if (playback)
                {
                    playback.mute = true;
                }
            }
            internal bool MutesVoice(DissonanceComms comms)
            {
                // True only while the disguise is applied and comms is the module captured by
                // KeepMorphMuted.
                return muteMorphVoice && voice == comms;
            }

            private void RestoreMorph()
            {
                // The camera goes back first, and the mute flag is cleared before the voice is
                // unmuted, so MutesVoice is already false when IsMuted changes.
                RestoreMorphCamera();
                muteMorphVoice = false;
                if (voice)
                {
                    voice.IsMuted = priorMute;
                }
                if (playback)
                {
                    playback.mute = priorPlaybackMute;
                }
                if (Player && Player.usernameAlpha && previousNameAlpha.HasValue)
                {
                    Player.usernameAlpha.alpha = previousNameAlpha.Value;
                }
                // The disguise is only deactivated here, not destroyed.
                if (visual)
                {
                    visual.SetActive(false);
                }
                // Each recorded renderer gets its earlier flag back. Renderers destroyed meanwhile
                // are skipped.
                foreach (KeyValuePair<Renderer, bool> hidden in morphHidden)
                {
                    if (hidden.Key)
                    {
                        hidden.Key.forceRenderingOff = hidden.Value;
                    }
                }
                // The override controller and every cloned clip were created by PrepareMorphSounds
                // and are destroyed here.
                if (morphController)
                {
                    Destroy(morphController);
                }
                foreach (AnimationClip clip in clonedMorphClips)
                {
                    if (clip)
                    {
                        Destroy(clip);
                    }
                }
            }
        }
    }
}
