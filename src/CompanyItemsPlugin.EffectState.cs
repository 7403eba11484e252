/*
 * Holds one player's active item effect and applies it: a shrink for the two gum kinds, huge
 * health with an aura, flight and power shots for the bean, or a creature morph for the slime. The
 * constructor records the player's scale, camera near clip, health, last position and controller
 * capsule before Apply changes anything, so those values stay available as the baseline. Tick runs
 * each frame: for gum the server keeps the last position where the full capsule fits, for slime it
 * keeps the voice muted, and for bean it turns held use input into throttled shot requests. The
 * morph code clones and filters animation clips, hides human renderers while recording their old
 * flags in morphHidden, and drives the creature animator from observed motion. RestoreMorph undoes
 * the mute and renderer changes through that shared state and destroys the cloned clips and
 * override controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        private sealed partial class EffectState
        {
            /// <summary>
            /// Until uses unscaled time, so the expiry ignores Time.timeScale. The controller
            /// capsule is read as it is at construction and is later passed to FitsAt.
            /// </summary>
            internal EffectState(CompanyItemsPlugin plugin, PlayerControllerB player, Gear kind, int form, float duration)
            {
                this.plugin = plugin;
                Player = player;
                Kind = kind;
                Form = form;
                Until = Time.unscaledTime + duration;
                originalScale = player.transform.localScale;
                // Zero marks that there is no owned camera to adjust, and Apply skips the
                // near-clip change in that case.
                originalNearClip = player.IsOwner && player.gameplayCamera ? player.gameplayCamera.nearClipPlane : 0f;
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
            /// The scale, health, aura and morph changes run whether or not presentActivation is
            /// set. Only the bubble, sounds and splash depend on it.
            /// </summary>
            internal void Apply(bool presentActivation)
            {
                switch (Kind)
                {
                    case Gear.Gum:
                    case Gear.UltraGum:
                        // UltraGum shrinks to 0.05 and Gum to 0.2. With an original scale of
                        // (1,1,1), Gum gives (0.2,0.2,0.2).
                        var stature = Kind == Gear.UltraGum ? 0.05f : 0.2f;
                        if (presentActivation)
                        {
                            plugin.ShowGumBubble(Player, Kind == Gear.UltraGum);
                            plugin.PlayOneShot(plugin.gumPop, Player.transform.position, 0.62f, 12f);
                        }
                        // Scaling the captured original instead of the current scale keeps a
                        // repeated Apply from compounding the shrink.
                        Player.transform.localScale = originalScale * stature;
                        // Mathf.Min never raises the near clip above its original value. It only
                        // lowers it for the shrunken view on the owner's camera.
                        if (originalNearClip > 0f)
                            Player.gameplayCamera.nearClipPlane = Mathf.Min(originalNearClip, stature * 0.16f);
                        break;
                    case Gear.Bean:
                        // Only the owning client writes health and refreshes its HUD. The aura
                        // below is built on every machine.
                        if (Player.IsOwner)
                        {
                            // The value is stored in maxHealthBefore, and the setting raised to
                            // 1000, only when the optional source exists and yields an int.
                            // Otherwise maxHealthBefore keeps its current value.
                            var maxHealth = GeneralImprovementsHealth.Value?.GetValue(null);
                            if (maxHealth is int health) { maxHealthBefore = health; GeneralImprovementsHealth.Value.SetValue(null, 1000); }
                            Player.health = 1000;
                            Player.MakeCriticallyInjured(false);
                            if (HUDManager.Instance) HUDManager.Instance.UpdateHealthUI(Player.health, false);
                        }
                        BuildAura();
                        if (presentActivation) plugin.PlayOneShot(plugin.powerCharge, Player.transform.position, 0.6f, 16f);
                        break;
                    case Gear.Slime:
                        ApplyMorph();
                        if (presentActivation) plugin.ShowMutagenSplash(Player);
                        break;
                }
            }

            internal void Tick()
            {
                // Both a destroyed player and a dead player stop every per-frame effect.
                if (!Player || Player.isPlayerDead) return;
                if (IsShrinkGear(Kind))
                {
                    // Only the server samples positions, and at most once per 0.12
                    // seconds. LastSpacious moves only when the recorded full-size capsule fits at
                    // the current spot.
                    if (plugin.net.IsServer && Time.unscaledTime >= safePositionAt)
                    {
                        safePositionAt = Time.unscaledTime + 0.12f;
                        if (plugin.FitsAt(Player, Player.transform.position, Height, Radius, Center)) LastSpacious = Player.transform.position;
                    }
                    return;
                }
                if (Kind == Gear.Slime)
                {
                    // The mute is reasserted every tick because the voice module or the player's
                    // playback source can change while the morph is active.
                    KeepMorphMuted();
                    return;
                }
                // Power shots come from the owner only, with a camera and input available. No menu
                // may be open and the ship may not be leaving.
                if (Kind != Gear.Bean || !Player.IsOwner || Player.playerActions == null || !Player.gameplayCamera || InUseMenu(Player) || plugin.round.shipIsLeaving)
                    return;
                // localShotAt lives on the plugin rather than on this state, so the PowerInterval
                // throttle is shared by everything that reads it. Holding the button sends one
                // PowerShot per interval along the camera's forward direction.
                if (Player.playerActions.Movement.ActivateItem.IsPressed() && Time.unscaledTime >= plugin.localShotAt)
                {
                    plugin.localShotAt = Time.unscaledTime + PowerInterval;
                    plugin.SendGearInput(GearInput.PowerShot, 0, Player.gameplayCamera.transform.forward);
                }
            }

            internal void ApplyFlight()
            {
                // Any blocking state, such as death, a ladder, a vehicle, a special animation or
                // an open menu, zeroes Thrust at once instead of letting it decay.
                if (!Player.IsOwner || !Player.thisController || !Player.gameplayCamera || Player.playerActions == null ||
                    Player.isPlayerDead || Player.inSpecialInteractAnimation || Player.inVehicleAnimation || Player.isClimbingLadder ||
                    InUseMenu(Player) || plugin.round.shipIsLeaving)
                {
                    Thrust = Vector3.zero;
                    return;
                }
                var actions = Player.playerActions.Movement;
                var target = Vector3.zero;
                if (actions.Jump.IsPressed())
                {
                    // Stick input is clamped to length 1, and forward is flattened onto the
                    // horizontal plane, so pitching the camera does not change horizontal speed.
                    var move = Vector2.ClampMagnitude(actions.Move.ReadValue<Vector2>(), 1f);
                    var forward = Vector3.ProjectOnPlane(Player.gameplayCamera.transform.forward, Vector3.up).normalized;
                    // Full forward stick gives up*114 + forward*178, with a magnitude of about
                    // 211. Releasing Jump makes the target zero.
                    target = Vector3.up * 114f + forward * move.y * 178f + Player.gameplayCamera.transform.right * move.x * 178f;
                }
                // Thrust moves toward the target at 290 units per second when steering and at 280
                // when easing back to zero. At that rate, reaching the full-forward target of
                // about 211 takes about 0.73 seconds.
                Thrust = Vector3.MoveTowards(Thrust, target, (target == Vector3.zero ? 280f : 290f) * Time.deltaTime);
                // Thrust with a magnitude of 1 or less is not added, so residue left while easing
                // to zero produces no drift.
                if (Thrust.sqrMagnitude > 1f) Player.externalForces += Thrust;
            }

            private void ConfigureMorph(EnemyAI enemy)
            {
                // Each supported enemy type supplies its own movement sounds, source and call
                // clip. Other enemy types leave these fields untouched.
                if (enemy is HoarderBugAI hoarder)
                {
                    morphSounds = HoardingChitter(hoarder);
                    morphSoundSource = hoarder.creatureVoice;
                    morphCall = morphSounds?.FirstOrDefault(clip => clip);
                    BindHoardingHands();
                }
                else if (enemy is PufferAI puffer)
                {
                    morphSounds = puffer.footstepsSFX;
                    morphSoundSource = puffer.creatureSFX;
                    // The first non-null frighten clip is used. If the array is null or holds no
                    // valid clip, the angry clip is used instead.
                    morphCall = puffer.frightenSFX?.FirstOrDefault(clip => clip) ?? puffer.angry;
                    morphCallAccent = puffer.rattleTail;
                }
                else if (enemy is FlowermanAI bracken)
                {
                    morphCall = bracken.creatureAngerVoice ? bracken.creatureAngerVoice.clip : null;
                }
                else if (enemy is SpringManAI coil) morphCall = coil.springNoises?.FirstOrDefault(clip => clip);
                // HoardingBug gets no animation name, so no clip matches and the method returns
                // early. Its call is shown by waving the hands in RenderMorph.
                var animationName = CreatureForm == MorphForm.SporeLizard ? "PufferAlert" :
                    CreatureForm == MorphForm.Bracken ? "StandUp" :
                    CreatureForm == MorphForm.CoilHead ? "StopSuddenly" : null;
                var sourceCall = morph.runtimeAnimatorController.animationClips
                    .FirstOrDefault(clip => clip && clip.name == animationName);
                if (!sourceCall) return;
                // The clone has its events stripped, so sampling it during a call triggers no
                // animation events. It is tracked so RestoreMorph can destroy it.
                morphCallAnimation = Instantiate(sourceCall);
                morphCallAnimation.name = sourceCall.name;
                morphCallAnimation.events = Array.Empty<AnimationEvent>();
                clonedMorphClips.Add(morphCallAnimation);
            }

            private void BindMorphAnimation()
            {
                // Each lookup yields 0 when the float parameter is missing. RenderMorph treats 0
                // as a signal to skip that SetFloat.
                var parameters = morph.parameters;
                var spore = CreatureForm == MorphForm.SporeLizard;
                motionX = MorphParameter(parameters, spore ? "moveX" : "VelocityX");
                motionZ = MorphParameter(parameters, spore ? "moveZ" : "VelocityZ");
                motionSpeed = MorphParameter(parameters,
                    CreatureForm == MorphForm.Bracken ? "speedMultiplier" :
                    CreatureForm == MorphForm.CoilHead ? "walkSpeed" : "movementSpeed");
            }

            private void PrepareMorphSounds()
            {
                // The override controller is created even when no overrides are applied later, and
                // RestoreMorph destroys it.
                morphController = new AnimatorOverrideController(morph.runtimeAnimatorController);
                var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(morphController.overridesCount);
                morphController.GetOverrides(overrides);
                for (var i = 0; i < overrides.Count; i++)
                {
                    var pair = overrides[i];
                    var clip = pair.Value ? pair.Value : pair.Key;
                    var events = clip.events;
                    // Clips without events are left as they are and never count as sound clips.
                    if (events.Length == 0) continue;
                    // Only events named in MorphAudioEvents are kept. For example, a clip with
                    // three events of which one is audio becomes a clone holding that single
                    // event.
                    var soundEvents = events.Where(e => MorphAudioEvents.Contains(e.functionName)).ToArray();
                    // A clip is cloned only when some events were dropped. A clip whose events are
                    // all audio is used as is, and a clip with no audio events becomes a clone
                    // with no events.
                    if (soundEvents.Length != events.Length)
                    {
                        clip = Instantiate(clip);
                        clip.events = soundEvents;
                        clonedMorphClips.Add(clip);
                        overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, clip);
                    }
                    // morphSoundClips lets PlayMorphMovementAudio skip its own footsteps while a
                    // clip that already makes sound is playing.
                    if (soundEvents.Length > 0) morphSoundClips.Add(clip);
                }
                // Without any sound clips the original controller stays in place and fireEvents is
                // left unchanged.
                if (morphSoundClips.Count == 0) return;
                morphController.ApplyOverrides(overrides);
                morph.runtimeAnimatorController = morphController;
                morph.fireEvents = true;
            }

            private void HideHumanModel()
            {
                // Each of the four renderers is null-checked in HideMorphRenderer, so a missing
                // LOD or arms model is skipped.
                var renderers = new[]
                {
                    Player.thisPlayerModel,
                    Player.thisPlayerModelLOD1,
                    Player.thisPlayerModelLOD2,
                    Player.thisPlayerModelArms
                };
                foreach (var renderer in renderers) HideMorphRenderer(renderer);
                HideHumanBranch(Player.thisPlayerBody);
                HideHumanBranch(Player.playerGlobalHead);
                // Only the owner hides the visor. Cosmetics are found by the runtime type name
                // string, with no compile-time type.
                if (Player.IsOwner) HideHumanBranch(Player.localVisor);
                foreach (var behaviour in Player.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour && behaviour.GetType().Name == "CosmeticInstance")
                        HideHumanBranch(behaviour.transform);
            }

            private void HideHumanBranch(Transform root)
            {
                if (!root) return;
                // Renderers under the morph visual are skipped, so the creature stays visible even
                // when it sits inside a hidden branch.
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                    if (!renderer.transform.IsChildOf(visual.transform)) HideMorphRenderer(renderer);
            }

            private void HideMorphRenderer(Renderer renderer)
            {
                if (!renderer) return;
                // TryAdd records only the first flag seen. Hiding a renderer again cannot
                // overwrite its original value with true before RestoreMorph.
                morphHidden.TryAdd(renderer, renderer.forceRenderingOff);
                renderer.forceRenderingOff = true;
            }

            internal void RenderMorph()
            {
                // This runs before the early return, so it also happens while the player is dead
                // or the visual is missing.
                RestoreHoardingHands();
                if (Player.isPlayerDead || !visual || !morph) return;
                if (CreatureForm == MorphForm.CoilHead)
                {
                    // Owners skip this call here. Other clients work out the gaze locally, and a
                    // watched Coil-Head keeps the rotation it had when watching began.
                    if (!Player.IsOwner) UpdateCoilGaze();
                    visual.transform.rotation = CoilWatched ? coilStoppedRotation : Player.transform.rotation;
                }
                if (Player.usernameAlpha) Player.usernameAlpha.alpha = 0f;
                // The full renderer search is throttled to every 0.25 seconds. Between searches,
                // the loop over morphHidden below forces every known renderer off again each frame.
                if (Time.unscaledTime >= nextMorphVisibilityCheck)
                {
                    nextMorphVisibilityCheck = Time.unscaledTime + 0.25f;
                    HideHumanModel();
                }
                // An item no longer held, dropped or pocketed, gets its renderers' flags back.
                if (morphHeldItem && morphHeldItem != Player.currentlyHeldObjectServer)
                    foreach (var renderer in morphHeldItem.GetComponentsInChildren<Renderer>(true))
                        if (morphHidden.Remove(renderer, out var flag) && renderer) renderer.forceRenderingOff = flag;
                morphHeldItem = Player.currentlyHeldObjectServer;
                foreach (var renderer in morphHidden.Keys) if (renderer) renderer.forceRenderingOff = true;
                // Held-item renderers are hidden every frame, because the held object can change
                // between searches.
                if (Player.currentlyHeldObjectServer)
                    foreach (var renderer in Player.currentlyHeldObjectServer.GetComponentsInChildren<Renderer>(true))
                        HideMorphRenderer(renderer);

                // The floor of 0.001 keeps the velocity division finite when deltaTime is zero.
                var delta = Mathf.Max(0.001f, Time.deltaTime);
                var position = visual.transform.position;
                // This is only the horizontal movement of the visual since the last frame, capped
                // at 1 unit, so a teleport cannot spike the animation.
                var observed = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(position - previousMorphPosition, Vector3.up), 1f);
                previousMorphPosition = position;
                var spore = CreatureForm == MorphForm.SporeLizard;
                // The movement becomes a velocity in the visual's local space, scaled down by 5
                // for the spore lizard and by 2 otherwise. For example, 0.1 units moved in 0.02
                // seconds gives 5 per second, or 2.5 for other forms before clamping.
                var local = visual.transform.InverseTransformDirection(observed / (delta * (spore ? 5f : 2f)));
                // The smoothing factor is delta*10, or 0.2 at 50 fps. The spore lizard's motion is
                // negated, and a watched Coil-Head is frozen at zero.
                morphMotion = CoilWatched ? Vector3.zero : Vector3.Lerp(morphMotion, spore ? -local : local, delta * 10f);
                var limit = spore ? 2f : 1f;
                if (motionX != 0) morph.SetFloat(motionX, Mathf.Clamp(morphMotion.x, -limit, limit));
                if (motionZ != 0) morph.SetFloat(motionZ, Mathf.Clamp(morphMotion.z, -limit, limit));
                if (motionSpeed != 0)
                {
                    // For a Bracken, motion below 0.03 gives 0, and a magnitude of 0.5 gives 0.36
                    // (limits 0.18 to 2). A Coil-Head scales by 2.1 up to 6. Other forms use the
                    // unsmoothed local speed.
                    var speed = CreatureForm switch
                    {
                        MorphForm.Bracken => morphMotion.magnitude > 0.03f ?
                            Mathf.Clamp(morphMotion.magnitude * 0.72f, 0.18f, 2f) : 0f,
                        MorphForm.CoilHead => Mathf.Clamp(morphMotion.magnitude * 2.1f, 0f, 6f),
                        _ => Mathf.Clamp(local.magnitude, 0f, limit)
                    };
                    morph.SetFloat(motionSpeed, speed);
                }
                // When the call ends, fireEvents is turned back on only if sound clips exist,
                // because without them it was never enabled.
                if (morphCallUntil > 0f && Time.unscaledTime >= morphCallUntil)
                {
                    morph.fireEvents = morphSoundClips.Count > 0;
                    if (morphCallSource) morphCallSource.Stop();
                    morphCallUntil = 0f;
                }
                else if (morphCallUntil > 0f)
                {
                    if (CreatureForm == MorphForm.HoardingBug) WaveHoardingHands();
                    else if (morphCallAnimation) RenderMorphCall();
                    if (morphCallSource)
                        morphCallSource.volume = Mathf.Clamp01((morphCallUntil - Time.unscaledTime) / 0.16f);
                }
                // Movement sounds pause for the whole call.
                if (morphCallUntil == 0f) PlayMorphMovementAudio();
                if (Player.IsOwner) MoveMorphCamera();
            }

            internal void UpdateCoilGaze()
            {
                if (CreatureForm != MorphForm.CoilHead || !visual) return;
                var watched = HasCoilObserver();
                // The rotation is captured only on the change from unwatched to watched, so it
                // stays fixed for as long as watching lasts.
                if (watched && !CoilWatched) coilStoppedRotation = visual.transform.rotation;
                CoilWatched = watched;
            }

            private bool HasCoilObserver()
            {
                var position = Player.transform.position;
                foreach (var other in plugin.round.allPlayerScripts)
                    if (other && other != Player && other.isPlayerControlled && !other.isPlayerDead && other.playerEye)
                    {
                        var toPlayer = Vector3.ProjectOnPlane(position - other.transform.position, Vector3.up);
                        // The first filter compares the observer's forward direction with the
                        // flattened direction to this player. Line-of-sight is then tested at two
                        // heights, and the first observer who passes returns true.
                        if (Vector3.Angle(other.transform.forward, toPlayer) >= 68f) continue;
                        if (other.HasLineOfSightToPosition(position + Vector3.up * 0.6f, 68f) ||
                            other.HasLineOfSightToPosition(position + Vector3.up * 3f, 68f)) return true;
                    }
                return false;
            }

            internal void PlayMorphCall()
            {
                if (!morph) return;
                // Timing starts even when there is no call clip, so the call animation or the hand
                // wave still plays silently.
                morphCallStarted = Time.unscaledTime;
                morphCallUntil = morphCallStarted + MorphCallDuration;
                // Animation events are off during the call so footstep events do not overlap it.
                // RenderMorph turns them back on at the end.
                morph.fireEvents = false;
                if (!morphCall) return;
                // The source is created once under the visual and reused for later calls. It uses
                // 3D logarithmic rolloff from 2 to 22 units.
                if (!morphCallSource)
                {
                    var child = new GameObject(morphCall.name);
                    child.transform.SetParent(visual.transform, false);
                    child.transform.localPosition = Vector3.up * (CreatureForm == MorphForm.Bracken || CreatureForm == MorphForm.CoilHead ? 1.4f : 0.63f);
                    morphCallSource = child.AddComponent<AudioSource>();
                    morphCallSource.playOnAwake = false;
                    morphCallSource.spatialBlend = 1f;
                    morphCallSource.minDistance = 2f;
                    morphCallSource.maxDistance = 22f;
                    morphCallSource.rolloffMode = AudioRolloffMode.Logarithmic;
                }
                morphCallSource.volume = 1f;
                morphCallSource.PlayOneShot(morphCall, 0.88f);
                if (morphCallAccent) morphCallSource.PlayOneShot(morphCallAccent, 0.55f);
            }

            private void RenderMorphCall()
            {
                // SampleAnimation can move the morph root itself, so its local pose is saved and
                // put back afterwards and only the child bones follow the clip.
                var transform = morph.transform;
                var localPosition = transform.localPosition;
                var localRotation = transform.localRotation;
                var localScale = transform.localScale;
                // Progress through the call maps onto the clip length. Halfway through the call
                // samples the clip at half its length.
                var time = Mathf.InverseLerp(morphCallStarted, morphCallUntil, Time.unscaledTime);
                morphCallAnimation.SampleAnimation(morph.gameObject, time * morphCallAnimation.length);
                transform.SetLocalPositionAndRotation(localPosition, localRotation);
                transform.localScale = localScale;
            }

            private void PlayMorphMovementAudio()
            {
                // A squared-magnitude threshold of 0.06 means motion below about 0.245 makes no
                // sound.
                if (!morphSoundSource || morphSounds == null || morphSounds.Length == 0 || morphMotion.sqrMagnitude < 0.06f ||
                    Time.unscaledTime < nextMorphSound) return;
                currentMorphClips.Clear();
                morph.GetCurrentAnimatorClipInfo(0, currentMorphClips);
                // Only layer 0 is checked. A clip with weight above 0.1 that already fires audio
                // events suppresses the extra sound.
                if (currentMorphClips.Any(info => info.weight > 0.1f && morphSoundClips.Contains(info.clip))) return;
                nextMorphSound = Time.unscaledTime + (CreatureForm == MorphForm.HoardingBug ? 1.35f : 0.39f);
                // The integer Random.Range excludes its upper bound, so every index is valid.
                var sound = morphSounds[Random.Range(0, morphSounds.Length)];
                if (sound) morphSoundSource.PlayOneShot(sound);
            }

            private static int MorphParameter(AnimatorControllerParameter[] parameters, string name)
            {
                // The hash is returned only for a float parameter with the exact name. Otherwise
                // the result is 0.
                return parameters.FirstOrDefault(parameter => parameter.name == name &&
                    parameter.type == AnimatorControllerParameterType.Float)?.nameHash ?? 0;
            }

            private void MoveMorphCamera()
            {
                var camera = Player.gameplayCamera;
                // The camera is moved only while it is the round's active camera, so other views
                // are left alone.
                if (!camera || !camera.isActiveAndEnabled || !plugin.round || plugin.round.activeCamera != camera) return;
                var camTransform = camera.transform;
                var forward = camTransform.forward;
                var normalHeight = CreatureForm == MorphForm.HoardingBug ? 0.78f :
                    CreatureForm == MorphForm.Bracken ? 1.3f :
                    CreatureForm == MorphForm.CoilHead ? 1.45f : 0.53f;
                var headHeight = normalHeight;
                var target = visual.transform.position + Vector3.up * headHeight;
                // The offset points behind the view: 3 units back for heads higher than 1 and 2.45
                // otherwise, plus fixed up and right shifts. Its height is floored at 0.34.
                var offset = -forward * (headHeight > 1f ? 3f : 2.45f) +
                    Vector3.up * 0.55f + camTransform.right * 0.24f;
                offset.y = Mathf.Max(0.34f, offset.y);
                var direction = offset.normalized;
                var distance = offset.magnitude;
                // The sphere cast runs from the head point toward the camera spot. On a hit, the
                // camera stops 0.06 short of the obstacle, and never closer than 0.09 to the head.
                if (Physics.SphereCast(target, 0.12f, direction, out var hit, distance,
                    plugin.round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    distance = Mathf.Max(0.09f, hit.distance - 0.06f);
                movedCamera = camera;
                // The saved pose is the camera's local pose at this call. It matches the normal
                // first-person pose only if RestoreMorphCamera ran after the last move.
                cameraPosition = camTransform.localPosition;
                cameraRotation = camTransform.localRotation;
                var morphCameraPosition = target + direction * distance;
                camTransform.SetPositionAndRotation(morphCameraPosition,
                    Quaternion.LookRotation(target + forward * 0.36f - morphCameraPosition));
            }

            internal void RestoreMorphCamera()
            {
                if (movedCamera) movedCamera.transform.SetLocalPositionAndRotation(cameraPosition, cameraRotation);
                // Clearing movedCamera makes repeated restores do nothing.
                movedCamera = null;
            }

            private void KeepMorphMuted()
            {
                if (Player.IsOwner)
                {
                    var comms = plugin.round ? plugin.round.voiceChatModule : null;
                    // When the voice module changes, the old module gets its own remembered mute
                    // state back, and the new module's current state is saved before muting it.
                    if (comms && comms != voice)
                    {
                        var previous = voice;
                        // voice is cleared first, so MutesVoice reports false for the previous
                        // module while its mute flag is reset.
                        voice = null;
                        if (previous) previous.IsMuted = priorMute;
                        voice = comms;
                        priorMute = voice.IsMuted;
                    }
                    if (voice) voice.IsMuted = true;
                    var hud = HUDManager.Instance;
                    // The owner's open chat input is emptied and closed, so the morphed player
                    // cannot type.
                    if (Player.isTypingChat && hud && hud.chatTextField)
                    {
                        hud.chatTextField.text = string.Empty;
                        hud.chatTextField.DeactivateInputField();
                        Player.isTypingChat = false;
                    }
                }
                // The playback source is tracked on every machine, and its original mute flag is
                // restored whenever the source changes.
                if (playback != Player.currentVoiceChatAudioSource)
                {
                    if (playback) playback.mute = priorPlaybackMute;
                    playback = Player.currentVoiceChatAudioSource;
                    if (playback) priorPlaybackMute = playback.mute;
                }
                if (playback) playback.mute = true;
            }

            /// <summary>
            /// This is true only while muteMorphVoice is set and only for the module this state
            /// muted.
            /// </summary>
            internal bool MutesVoice(DissonanceComms comms) => muteMorphVoice && voice == comms;

            private void RestoreMorph()
            {
                // The camera is restored before the visual is hidden, putting the owner's view
                // back in first person.
                RestoreMorphCamera();
                muteMorphVoice = false;
                if (voice) voice.IsMuted = priorMute;
                if (playback) playback.mute = priorPlaybackMute;
                // The name label alpha is restored only when a previous value was saved.
                if (Player && Player.usernameAlpha && previousNameAlpha.HasValue) Player.usernameAlpha.alpha = previousNameAlpha.Value;
                if (visual) visual.SetActive(false);
                // Each hidden renderer gets back the first flag recorded for it.
                foreach (var renderer in morphHidden)
                    if (renderer.Key) renderer.Key.forceRenderingOff = renderer.Value;
                if (morphController) Destroy(morphController);
                foreach (var clip in clonedMorphClips) if (clip) Destroy(clip);
            }

            private readonly HoardingArm[] hoardingArms = new HoardingArm[2];
            /// <summary>
            /// Maps each renderer hidden for the morph to its forceRenderingOff value from before
            /// the morph.
            /// </summary>
            private readonly Dictionary<Renderer, bool> morphHidden = new Dictionary<Renderer, bool>();
            /// <summary>
            /// The item whose renderers RenderMorph hid last frame.
            /// </summary>
            private GrabbableObject morphHeldItem;
            /// <summary>
            /// Clip clones owned by this state. RestoreMorph destroys them.
            /// </summary>
            private readonly List<AnimationClip> clonedMorphClips = new List<AnimationClip>();
            private readonly HashSet<AnimationClip> morphSoundClips = new HashSet<AnimationClip>();
            /// <summary>
            /// A reused buffer for GetCurrentAnimatorClipInfo, so checking movement audio allocates
            /// no new list.
            /// </summary>
            private readonly List<AnimatorClipInfo> currentMorphClips = new List<AnimatorClipInfo>();
            /// <summary>
            /// The two arms differ only in the -1 and 1 passed to their constructors.
            /// </summary>
            private readonly PowerArm leftArm = new PowerArm(-1), rightArm = new PowerArm(1);
            private readonly List<(Renderer, bool)> powerHeldRenderers = new List<(Renderer, bool)>();
            private float castAt = -10f;
        }
    }
}
