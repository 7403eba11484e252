/*
 * Applies and renders the per-player effects of company gear and hooks the game's player, item and
 * chat code to enforce them. EffectState handles the crash on fast flight, builds and animates the
 * power aura, gloves and screen glow each frame, and restores the player's scale, health and
 * visuals when the gear ends. HoardingArm picks and waves rig joints, and ArmedRecorder and
 * IncidentSignal hold per-recorder and per-signal data. On the server, a prefix on the kill RPC
 * captures the wearer's armed recorder and a postfix publishes the death once the player is dead.
 * Further patches slow and freeze morphed players, save and restore their movement speed around
 * each Update, and block item use and chat for speech-restricted players.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        private sealed partial class EffectState
        {
            /// <summary>
            /// Crash test for a controller hit, reached only on the owning client. Example: Thrust
            /// (0,0,-100) against a wall with normal (0,0,1) gives an impact of 100, which is at
            /// least 83, so the player dies; Thrust (0,0,-50) gives 50 and is ignored.
            /// </summary>
            internal void FlightCollision(ControllerColliderHit collision)
            {
                // Triggers, missing colliders and other players' bodies never count, and dead
                // players cannot die again.
                if (!Player.IsOwner || Player.isPlayerDead || !collision.collider ||
                    collision.collider.isTrigger ||
                    collision.collider.GetComponentInParent<PlayerControllerB>() ||
                    -Vector3.Dot(Thrust, collision.normal) < 83f) { return; }
                // Exempts surfaces whose normal points up by more than 0.55 while
                // the thrust is still rising.
                if (collision.normal.y > .55f && Thrust.y > 0f) { return; }
                // The thrust is copied before it is cleared so the kill still gets the impact
                // velocity, and clearing it makes further hits in the same frame fail the 83
                // check.
                Vector3 velocity = Thrust;
                Thrust = Vector3.zero;
                plugin.PlayOneShot(plugin.shatterSound, collision.point, 0.7f, 22f, 1f);
                // The pre-impact thrust becomes the body velocity, with Gravity as the reported
                // cause.
                Player.KillPlayer(velocity, true, CauseOfDeath.Gravity, 0, default(Vector3), false);
            }

            /// <summary>
            /// Kind-specific teardown runs first, while the aura objects still exist; everything
            /// after the visual is destroyed needs a live player object.
            /// </summary>
            internal void Restore()
            {
                if (Kind == Gear.Slime) { RestoreMorph(); }
                if (Kind == Gear.Bean) { RestorePowerPresentation(); }
                if (visual) { Destroy(visual); }
                if (!Player) { return; }
                if (IsShrinkGear(Kind))
                {
                    // Shrink gear puts the saved scale back, and the near clip only when a
                    // positive value was saved.
                    Player.transform.localScale = originalScale;
                    if (originalNearClip > 0f && Player.gameplayCamera)
                    { Player.gameplayCamera.nearClipPlane = originalNearClip; }
                }
                // The shared max-health value is put back only if it still reads 1000, so a value
                // something else has set since then is left alone.
                if (Kind == Gear.Bean && maxHealthBefore.HasValue &&
                    GeneralImprovementsHealth.Value.GetValue(null) is int current &&
                    current == 1000)
                { GeneralImprovementsHealth.Value.SetValue(null, maxHealthBefore.Value); }
                if (Kind == Gear.Bean && Player.IsOwner && !Player.isPlayerDead)
                {
                    // Health is capped at its pre-gear value but kept at least 1. Example:
                    // healthBefore 100 with current 340 gives 100; current 0 gives 1.
                    Player.health = Mathf.Max(1, Mathf.Min(healthBefore, Player.health));
                    // The critical-injury flag follows the capped health, switching on when it is
                    // below 10.
                    Player.MakeCriticallyInjured(Player.health < 10);
                    if (HUDManager.Instance)
                    { HUDManager.Instance.UpdateHealthUI(Player.health, false); }
                }
            }

            /// <summary>
            /// Builds the whole aura under the player: a light at head height, 20 flame ribbons
            /// alternating gold and white, 20 streaks with every fourth one in the core material,
            /// and a wisp cluster for each hand. AnimateAura moves all of these every frame.
            /// </summary>
            private void BuildAura()
            {
                plugin.PrepareAuraArt();
                visual = new GameObject("Power Bean aura");
                visual.transform.SetParent(Player.transform, false);

                Transform lightObject = new GameObject("Power aura light").transform;
                lightObject.SetParent(visual.transform, false);
                lightObject.localPosition = Vector3.up * 1.08f;
                auraLight = lightObject.gameObject.AddComponent<Light>();
                auraLight.range = 3.5f;
                auraLight.color = new Color(1f, 0.7f, 0.23f);
                auraLight.shadows = LightShadows.None;

                flames = new Transform[20];
                for (int i = 0; i < flames.Length; i++)
                {
                    flames[i] = EnergyRibbon("Rising aura flame", i % 2 == 0 ? plugin.auraGold : plugin.auraWhite);
                }
                sparks = new Transform[20];
                for (int i = 0; i < sparks.Length; i++)
                {
                    sparks[i] = Part("Rising power streak", visual.transform, plugin.splinter,
                        i % 4 == 0 ? plugin.powerCore : plugin.powerGold, Vector3.zero, Vector3.zero);
                }
                leftHandFlame = BuildHandAura("Left palm energy");
                rightHandFlame = BuildHandAura("Right palm energy");
                // Only the owner looks through this camera, so only the owner gets first-person
                // gloves and the screen glow; RenderPower uses the same IsOwner split.
                if (Player.IsOwner)
                {
                    plugin.PrepareGearArt();
                    leftViewGlove = BuildViewGlove(-1);
                    rightViewGlove = BuildViewGlove(1);
                    BuildPowerOverlay();
                }
                visual.AddComponent<PowerArmMotion>().Attach(this);
            }

            /// <summary>
            /// The glow goes over the split-eye output image when one exists for the gameplay
            /// camera. Otherwise it gets its own screen-space canvas at sorting order -110.
            /// </summary>
            private void BuildPowerOverlay()
            {
                powerOverlay = new GameObject("Power Bean screen aura", typeof(RectTransform));
                RawImage output = SplitEyeView.FindOutput(Player.gameplayCamera);
                if (output) { SplitEyeView.OverlayOutput((RectTransform)powerOverlay.transform, output); }
                else
                {
                    Canvas canvas = powerOverlay.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = -110;
                }

                RawImage glow = new GameObject("Peripheral glow", typeof(RectTransform)).AddComponent<RawImage>();
                glow.gameObject.layer = powerOverlay.layer;
                glow.transform.SetParent(powerOverlay.transform, false);
                // Anchors from 0 to 1 with zero offsets stretch the glow over the whole parent
                // rect.
                glow.rectTransform.anchorMin = Vector2.zero;
                glow.rectTransform.anchorMax = Vector2.one;
                glow.rectTransform.offsetMin = glow.rectTransform.offsetMax = Vector2.zero;
                glow.texture = plugin.auraEdges;
                // With raycastTarget off, the glow does not catch UI pointer input.
                glow.raycastTarget = false;
                powerVignette = glow;
            }

            /// <summary>
            /// Aura ribbons never cast shadows, so the glow leaves no shadow on the level.
            /// </summary>
            private Transform EnergyRibbon(string name, Material material)
            {
                Transform ribbon = Part(name, visual.transform, plugin.auraRibbon, material, Vector3.zero, Vector3.one);
                ribbon.GetComponent<MeshRenderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                return ribbon;
            }

            /// <summary>
            /// Four wisps sit at 90 degree steps around the pivot. Example: i=1 gives angle π/2 and
            /// radius (0,0,1), so the position is (0, -0.078, 0.117).
            /// </summary>
            private Transform BuildHandAura(string name)
            {
                Transform pivot = new GameObject(name).transform;
                pivot.SetParent(visual.transform, false);
                for (int i = 0; i < 4; i++)
                {
                    Transform ribbon = EnergyRibbon("Hand wisp", i % 2 == 0
                        ? plugin.palmGold : plugin.palmWhite);
                    ribbon.SetParent(pivot, false);
                    float angle = i * Mathf.PI * .5f;
                    Vector3 radius = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    ribbon.localPosition = radius * 0.087f - Vector3.up * 0.078f +
                                           Vector3.forward * 0.03f;
                    ribbon.localRotation = Quaternion.LookRotation(radius);
                    ribbon.localScale = new Vector3(0.18f, 0.21f, 0.4f);
                }
                return pivot;
            }

            /// <summary>
            /// A side of -1 builds the left glove and 1 the right; side mirrors the x offsets and
            /// the yaw.
            /// </summary>
            private Transform BuildViewGlove(int side)
            {
                Transform root = new GameObject(side < 0 ? "Left power glove" : "Right power glove").transform;
                root.SetParent(visual.transform, false);
                // Copying the arm model's layer makes the glove render wherever the first-person
                // arms render.
                if (Player.thisPlayerModelArms)
                { root.gameObject.layer = Player.thisPlayerModelArms.gameObject.layer; }
                Transform sleeve = Part("Suit sleeve", root, plugin.gearTube, plugin.powerSleeve,
                    new Vector3(side * .035f, -.069f, -.162f), new Vector3(.125f, .107f, .285f));
                sleeve.localRotation = Quaternion.Euler(-25f, -side * 8f, 0f);
                Part("Suit cuff", root, plugin.gearTube, plugin.gearRubber,
                    -Vector3.forward * .033f, new Vector3(.104f, .071f, .073f));
                Part("Palm", root, plugin.gearTube, plugin.gearRubber,
                    new Vector3(0f, .003f, .038f), new Vector3(.105f, .054f, .09f));
                for (int i = 0; i < 4; i++)
                {
                    // Fingers spread at -0.0375, -0.0125, 0.0125 and 0.0375 across the palm; their
                    // length shrinks by 0.009 per step of distance between i and 1.4.
                    float lateral = (i - 1.5f) * .025f;
                    float length = .064f - Mathf.Abs(i - 1.4f) * .009f;
                    Transform finger = Part("Glove finger", root, plugin.gearTube, plugin.gearRubber,
                        new Vector3(lateral, .005f, .095f + length * .22f), new Vector3(.024f, .025f, length));
                    finger.localRotation = Quaternion.Euler(12f + i * 3f, (i - 1.5f) * 8f, 0f);
                    Part("Finger seam", finger, plugin.gearTube, plugin.gearMetal,
                        Vector3.forward * .075f, new Vector3(.82f, .85f, .1f));
                }
                Transform thumb = Part("Glove thumb", root, plugin.gearTube, plugin.gearRubber,
                    new Vector3(-side * .055f, -.001f, .048f), new Vector3(.031f, .033f, .074f));
                thumb.localRotation = Quaternion.Euler(12f, -side * 37f, 0f);
                // Gloves start hidden; PoseViewGlove turns them on only in first person.
                root.gameObject.SetActive(false);
                return root;
            }

            /// <summary>
            /// Picks the muzzle point for a shot: the view glove when the owner's left glove is
            /// shown, otherwise the rig hand. It returns the glove position pushed forward by
            /// 0.12 along the view, but only when the glove is within √2 units of the
            /// fallback; otherwise it returns the fallback.
            /// </summary>
            internal Vector3 ShotOrigin(Vector3 fallback, bool left)
            {
                Transform glove = Player.IsOwner && leftViewGlove && leftViewGlove.gameObject.activeSelf
                    ? (left ? leftViewGlove : rightViewGlove)
                    : (left ? leftArm : rightArm).Hand;
                Vector3 forward = Player.gameplayCamera
                    ? Player.gameplayCamera.transform.forward : Player.transform.forward;
                return glove && (glove.position - fallback).sqrMagnitude < 2f
                    ? glove.position + forward * .12f : fallback;
            }

            /// <summary>
            /// RenderPower turns this timestamp and side into a firing weight for the next 0.29
            /// seconds.
            /// </summary>
            internal void AnimateShot(bool left)
            {
                castAt = Time.unscaledTime;
                leftCast = left;
            }

            internal void RestorePowerPose()
            {
                leftArm.Restore();
                rightArm.Restore();
            }

            /// <summary>
            /// Runs each frame to pose the gloves or rig arms, hand auras, vignette and aura.
            /// </summary>
            internal void RenderPower()
            {
                if (!Player || Player.isPlayerDead || !visual) { return; }
                Camera eye = Player.gameplayCamera;
                // First person requires all of these: the owner, this camera being the active
                // round camera, no open menu and no special interaction animation.
                bool firstPerson = Player.IsOwner && eye && plugin.round &&
                    plugin.round.activeCamera == eye && eye.isActiveAndEnabled &&
                    !InUseMenu(Player) && !Player.inSpecialInteractAnimation;
                HideOriginalArms(firstPerson);
                HidePowerHeldItem(Player.currentlyHeldObjectServer);
                Transform aim = eye ? eye.transform : Player.transform;
                SkinnedMeshRenderer power = Player.thisPlayerModel;
                // The arms are rebound only when the model renderer changes, not every frame.
                if (power != powerSkin)
                {
                    powerSkin = power;
                    leftArm.Bind(power);
                    rightArm.Bind(power);
                }
                float sinceCast = Time.unscaledTime - castAt;
                // Firing holds at 1 for 0.052 seconds, then eases to 0 over 0.238 seconds.
                // Example: sinceCast 0.171 gives (0.171 - 0.052) / 0.238 = 0.5, which SmoothStep
                // maps to 0.5.
                float firing = sinceCast >= 0f && sinceCast < 0.29f
                    ? Mathf.SmoothStep(1f, 0f, Mathf.Max(sinceCast - 0.052f, 0f) / 0.238f) : 0f;
                // Hand auras show on other players' rigs and on the owner's gloves in first
                // person, but not for the owner in any other view.
                bool animator = !Player.IsOwner || firstPerson;
                float leftFiring = leftCast ? firing : 0f;
                // Only the hand recorded by AnimateShot gets the firing weight.
                float rightFiring = leftCast ? 0f : firing;
                if (Player.IsOwner)
                {
                    PoseViewGlove(leftViewGlove, aim, -1, firstPerson, leftFiring);
                    PoseViewGlove(rightViewGlove, aim, 1, firstPerson, rightFiring);
                }
                else
                {
                    leftArm.Pose(Player, aim, leftFiring);
                    rightArm.Pose(Player, aim, rightFiring);
                }
                UpdateHandAura(leftHandFlame, firstPerson ? leftViewGlove : leftArm.Hand, animator, leftFiring, -1);
                UpdateHandAura(rightHandFlame, firstPerson ? rightViewGlove : rightArm.Hand, animator, rightFiring, 1);
                if (powerVignette)
                {
                    powerVignette.enabled = firstPerson;
                    // Vignette alpha pulses by 0.04 around 0.25 and rises by 0.12 times
                    // the firing weight.
                    powerVignette.color = new Color(1f, 0.67f, .12f, .25f +
                        0.04f * Mathf.Sin(Time.time * 8f) + .12f * firing);
                }
                AnimateAura(firstPerson, aim, firing);
            }

            /// <summary>
            /// Places a glove in camera space. As firing goes from 0 to 1, it moves from 0.27 to
            /// 0.18 sideways, from -0.22 to -0.14 up, and from 0.57 to 0.8 forward, and
            /// tips its facing from mostly forward to mostly up. A 0.01 bob is offset by side.
            /// </summary>
            private static void PoseViewGlove(Transform glove, Transform aim, int side, bool show, float firing)
            {
                if (!glove) { return; }
                glove.gameObject.SetActive(show);
                if (!show) { return; }
                Vector3 local = new Vector3(
                    side * Mathf.Lerp(0.27f, 0.18f, firing),
                    Mathf.Lerp(-.22f, -.14f, firing) + Mathf.Sin(Time.time * 3.5f + side) * .01f,
                    Mathf.Lerp(.57f, .8f, firing));
                Vector3 orientation = aim.forward * Mathf.Lerp(.92f, .36f, firing) +
                    aim.up * Mathf.Lerp(.36f, .93f, firing);
                glove.SetPositionAndRotation(aim.TransformPoint(local),
                    Quaternion.LookRotation(orientation, aim.up) *
                    Quaternion.Euler(0f, -side * 8f, side * 16f));
            }

            /// <summary>
            /// The arms' own forceRenderingOff is saved when hiding starts, so unhiding returns it
            /// unchanged. The early return on an unchanged state stops our own true from being
            /// saved over it.
            /// </summary>
            private void HideOriginalArms(bool hide)
            {
                SkinnedMeshRenderer arms = Player.thisPlayerModelArms;
                if (!arms || hidingOriginalArms == hide) { return; }
                // Captured only at the start of hiding; while hidden, the flag reads true because
                // of this method.
                if (hide) { originalArmHidden = arms.forceRenderingOff; }
                arms.forceRenderingOff = hide || originalArmHidden;
                hidingOriginalArms = hide;
            }

            /// <summary>
            /// Restores each renderer of the previous item to the flag it had, then force-hides
            /// every renderer of the new item, inactive ones included. Passing null only restores.
            /// The same item is a no-op, so hidden flags are not recaptured as original.
            /// </summary>
            private void HidePowerHeldItem(GrabbableObject item)
            {
                if (powerHeld == item) { return; }
                foreach ((Renderer renderer, bool wasHidden) in powerHeldRenderers)
                {
                    if (renderer) { renderer.forceRenderingOff = wasHidden; }
                }
                powerHeldRenderers.Clear();
                powerHeld = item;
                if (!item) { return; }
                foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
                {
                    powerHeldRenderers.Add((renderer, renderer.forceRenderingOff));
                    renderer.forceRenderingOff = true;
                }
            }

            /// <summary>
            /// The aura is shown only when requested and a hand exists. It spins at 160 degrees per
            /// second, in the direction of side, and pulses 0.91±0.14 in scale plus 0.75 times
            /// energy, up to about 1.8 at full firing.
            /// </summary>
            private static void UpdateHandAura(Transform aura, Transform hand, bool visible, float energy, int side)
            {
                aura.gameObject.SetActive(visible && hand);
                if (!aura.gameObject.activeSelf) { return; }
                aura.position = hand.position;
                aura.rotation = Quaternion.AngleAxis(Time.time * 160f * side, Vector3.up);
                aura.localScale = Vector3.one * (.91f +
                    .14f * Mathf.Sin(Time.time * 13f + side) + .75f * energy);
            }

            /// <summary>
            /// flatAim is the view direction flattened onto the player's horizontal plane and
            /// expressed in player space; first person uses it to keep flames and streaks out of
            /// the camera.
            /// </summary>
            private void AnimateAura(bool firstPerson, Transform aim, float firing)
            {
                float t = Time.time;
                Vector3 flatAim = Player.transform.InverseTransformDirection(
                    Vector3.ProjectOnPlane(aim.forward, Player.transform.up).normalized);
                // In first person, the light moves in front of the camera with a smaller range and
                // intensity, so it lights the gloves without flooding the view.
                auraLight.transform.position = firstPerson
                    ? aim.TransformPoint(new Vector3(0, -0.13f, 0.46f))
                    : visual.transform.TransformPoint(Vector3.up * 1.08f);
                auraLight.range = firstPerson ? 1.55f : 3.5f;
                auraLight.intensity = (firstPerson ? .65f : 2.9f) *
                    (.9f + .1f * Mathf.Sin(t * 10f)) + .75f * firing;
                // Flame and streak heights scale with Height, but never with less than 2.26.
                float vertical = Mathf.Max(2.26f, Height);
                for (int i = 0; i < flames.Length; i++)
                {
                    float x = i * 2.39996f + Mathf.Sin(t * 3.2f + i) * .14f;
                    float high = .5f + .5f * Mathf.Sin(t * (7f + i % 4) + i * 2.35f);
                    Vector3 radius = new Vector3(Mathf.Cos(x), 0f, Mathf.Sin(x));
                    bool gold = i % 2 == 0;
                    // Flames on the camera side shrink: a dot of 0 keeps full size, and a dot of 1
                    // scales them to 0.08 and lowers their height toward 0.74.
                    float behindHead = firstPerson
                        ? Mathf.SmoothStep(1f, .08f, Mathf.Max(0f, Vector3.Dot(radius, flatAim))) : 1f;
                    // Gold flames ring wider and sit at the base, while white ones form an inner
                    // ring stacked in four height tiers.
                    flames[i].localPosition = radius * (gold ? .66f : .49f) +
                        radius * high * .13f + Vector3.up * (gold ? .014f
                        : .25f + .11f * (i % 4));
                    flames[i].localRotation = Quaternion.LookRotation(radius) *
                        Quaternion.Euler(-12f + high * 18f, 0f, 0f);
                    flames[i].localScale = new Vector3(
                        (.99f + high * .54f) * behindHead,
                        Mathf.Lerp(.74f, vertical * (gold ? .82f + high * .47f : .45f + high * .34f), behindHead), 1f);
                }
                for (int i = 0; i < sparks.Length; i++)
                {
                    // Each streak's age loops from 0 to 1 at its own rate, carrying it upward by
                    // 1.2 times vertical.
                    float age = Mathf.Repeat(t * (1.04f + i % 4 * .16f) + i * .137f, 1f);
                    float x = i * 2.39996f + t * .69f;
                    Vector3 radius = new Vector3(Mathf.Cos(x), 0f, Mathf.Sin(x));
                    // Streaks grow and fade with sin(age·π), reaching full size mid-rise and
                    // vanishing at both ends.
                    float arc = Mathf.Sin(age * Mathf.PI);
                    sparks[i].localPosition = radius * (.61f + arc * .22f) +
                        Vector3.up * (.045f + vertical * 1.2f * age);
                    sparks[i].localRotation = Quaternion.LookRotation(Vector3.up + radius * .19f);
                    // In first person, streaks more than 0.4 toward the view direction are scaled
                    // to zero.
                    float insideSkull = firstPerson && Vector3.Dot(radius, flatAim) > .4f ? 0f : 1f;
                    sparks[i].localScale = new Vector3(.027f, .027f, .53f + i % 3 * .22f) * (arc * insideSkull);
                }
            }

            /// <summary>
            /// Undoes the power visuals: the arm pose first, then the held-item and arm visibility,
            /// then the screen overlay; the aura root is only deactivated here because Restore
            /// destroys it afterward.
            /// </summary>
            private void RestorePowerPresentation()
            {
                RestorePowerPose();
                HidePowerHeldItem(null);
                if (Player) { HideOriginalArms(false); }
                if (powerOverlay) { Destroy(powerOverlay); }
                if (visual) { visual.SetActive(false); }
            }
        }

        /// <summary>
        /// A rig joint and its tip on one side (-1 or 1). Score ranks candidate joints, Wave bends
        /// the joint, and Restore reverts the bend.
        /// </summary>
        private sealed class HoardingArm
        {
            internal readonly Transform Joint;
            internal readonly Transform Tip;
            private readonly int side;
            private Quaternion rest;
            private Quaternion applied;
            private bool waving;

            internal HoardingArm(Transform joint, Transform tip, int side)
            {
                Joint = joint;
                Tip = tip;
                this.side = side;
            }

            /// <summary>
            /// Rejects joints on the wrong side, joints on a wrong branch and joints shorter than
            /// 0.045. Others score 3 if the name has "arm", 3 for "front" and 1 for "upper", plus
            /// terms for forward and height position, minus sideways offset times 0.8.
            /// </summary>
            internal float Score(Transform root)
            {
                Vector3 shoulder = root.InverseTransformPoint(Joint.position);
                Vector3 palm = root.InverseTransformPoint(Tip.position);
                if (shoulder.x * side < .014f || IsWrongHoardingBranch(Joint.name) ||
                    Vector3.Distance(shoulder, palm) < .045f) { return float.NegativeInfinity; }
                bool named = Joint.name.IndexOf("arm", StringComparison.OrdinalIgnoreCase) >= 0;
                bool front = Joint.name.IndexOf("front", StringComparison.OrdinalIgnoreCase) >= 0;
                bool upper = Joint.name.IndexOf("upper", StringComparison.OrdinalIgnoreCase) >= 0;
                return (named ? 3f : 0f) + (front ? 3f : 0f) + (upper ? 1f : 0f) +
                    shoulder.z * 5f + palm.z * .6f + shoulder.y * .5f - Mathf.Abs(shoulder.x) * .8f;
            }

            internal void Wave(Transform root, float age, float amount)
            {
                if (!Joint || !Tip) { return; }
                Vector3 current = Tip.position - Joint.position;
                if (current.sqrMagnitude < .0001f) { return; }
                // drive swings between -1 and 1 at 27 radians per second, phase-shifted by side.
                float drive = Mathf.Sin(age * 27f + side * .65f);
                Vector3 desired = root.TransformDirection(new Vector3(
                    side * (.51f + drive * .29f), 0.74f + drive * .17f, 0.62f - drive * .2f));
                // The rotation is saved before the bend and recorded after it, so Restore can tell
                // whether anything else has moved the joint since.
                rest = Joint.localRotation;
                Joint.rotation = Quaternion.Slerp(Joint.rotation,
                    Quaternion.FromToRotation(current, desired) * Joint.rotation, amount);
                applied = Joint.localRotation;
                waving = true;
            }

            internal void Restore()
            {
                // Reverts only if the joint is still within 0.2 degrees of the applied bend; a
                // pose written by something else in between is kept.
                if (waving && Joint && Quaternion.Angle(Joint.localRotation, applied) < .2f)
                { Joint.localRotation = rest; }
                waving = false;
            }
        }

        /// <summary>
        /// Per-wearer recorder data: Item is the gear id for FindGearObject, Inside the last known
        /// indoor state, and LastPosition a fallback death point.
        /// </summary>
        private sealed class ArmedRecorder
        {
            internal ulong Item;
            internal PlayerControllerB Wearer;
            internal Transform Clip;
            internal bool Inside;
            internal Vector3 LastPosition;
            internal float MissingSince = -1f;
        }

        /// <summary>
        /// Data for one signal: the wearer id, indoor flag, location, lamp, and the Until and
        /// NextPing times.
        /// </summary>
        private sealed class IncidentSignal
        {
            internal ulong Wearer;
            internal bool Inside;
            internal Vector3 Point;
            internal Light Lamp;
            internal double Until;
            internal double NextPing;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerServerRpc")]
        private static class CaptureRecordedDeath
        {
            /// <summary>
            /// Runs on the server, outside the ship phase, only when the RPC's first argument is
            /// the player's own id and that player has an armed recorder still being carried. The
            /// indoor flag is read before the kill can change it, and the recorder goes to the
            /// postfix through __state.
            /// </summary>
            private static void Prefix(PlayerControllerB __instance, int __0, out ArmedRecorder __state)
            {
                __state = null;
                var plugin = instance;
                if (!plugin || !plugin.net || !plugin.net.IsServer || plugin.messenger == null ||
                    !plugin.round || plugin.round.inShipPhase || __0 != (int)__instance.playerClientId ||
                    !plugin.armedRecorders.TryGetValue(__instance.actualClientId, out var recorder)) { return; }
                var gear = plugin.FindGearObject(recorder.Item);
                if (!CarriesRecorder(__instance, gear)) { return; }
                if (!__instance.isPlayerDead) { recorder.Inside = __instance.isInsideFactory; }
                __state = recorder;
            }

            /// <summary>
            /// Publishes only if the player is now dead and the same recorder object is still
            /// registered, so a recorder replaced during the call is skipped.
            /// </summary>
            private static void Postfix(PlayerControllerB __instance, ArmedRecorder __state)
            {
                var plugin = instance;
                if (__state == null || !plugin || !__instance.isPlayerDead ||
                    !plugin.armedRecorders.TryGetValue(__instance.actualClientId, out var recorder) ||
                    !ReferenceEquals(recorder, __state)) { return; }
                var gear = plugin.FindGearObject(recorder.Item);
                if (gear) { plugin.MarkGearSpent(gear); }
                Vector3 death = __instance.placeOfDeath;
                // A death point more than 8 units (64 squared) from the last tracked position is
                // replaced by it. Example: a point 10 units off gives 100, so LastPosition is
                // used.
                if ((death - recorder.LastPosition).sqrMagnitude > 64f)
                { death = recorder.LastPosition; }
                ulong wearer = __instance.actualClientId;
                // The death event carries the indoor flag and 60000, and is followed by an end
                // event for the same item.
                plugin.PublishGear(GearEvent.RecorderSignal, wearer, recorder.Item,
                    recorder.Inside ? 1 : 0, 60000, death + Vector3.up * .12f, Vector3.zero);
                plugin.PublishGear(GearEvent.RecorderCleared, wearer, recorder.Item, 0, 0,
                    Vector3.zero, Vector3.zero);
            }
        }

        [HarmonyPatch]
        private static partial class MutagenControls
        {
            /// <summary>
            /// Runs after other Update prefixes and only for the owning morphed player. It resets
            /// the morph camera, updates the gaze check, swaps in the morph walk speed and cancels
            /// sprinting. The original speed goes into __state.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void ApplyMorphPace(PlayerControllerB __instance,
                ref bool ___inputHoldingSprint, ref float ___sprintMultiplier, out float? __state)
            {
                __state = null;
                if (!__instance.IsOwner || !IsMorphPlayer(__instance)) { return; }
                var state = instance.gearEffects[__instance.OwnerClientId];
                state.RestoreMorphCamera();
                state.UpdateCoilGaze();
                // Saved here so RestorePace can put it back after Update.
                __state = __instance.movementSpeed;
                __instance.movementSpeed = state.MorphWalkSpeed;
                ___inputHoldingSprint = false;
                ___sprintMultiplier = 1f;
            }

            /// <summary>
            /// After ground handling, a watched coil clears input and walk force, so the owner
            /// cannot move that frame.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "CalculateGroundNormal")]
            [HarmonyPostfix]
            private static void StopWatchedCoilMovement(PlayerControllerB __instance,
                ref Vector3 ___walkForce)
            {
                if (!__instance.IsOwner || !IsMorphPlayer(__instance) ||
                    !instance.gearEffects[__instance.OwnerClientId].CoilWatched) { return; }
                __instance.moveInputVector = Vector2.zero;
                ___walkForce = Vector3.zero;
            }

            /// <summary>
            /// A finalizer runs even if Update throws, so the swapped speed never persists; a null
            /// state means nothing was changed.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "Update")]
            [HarmonyFinalizer]
            private static void RestorePace(PlayerControllerB __instance, float? __state)
            {
                if (__state.HasValue) { __instance.movementSpeed = __state.Value; }
            }

            /// <summary>
            /// Runs after the player's LateUpdate and other postfixes, so the morph drawing comes
            /// last.
            /// </summary>
            [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void RenderMorphLate(PlayerControllerB __instance)
            {
                if (IsMorphPlayer(__instance))
                { instance.gearEffects[__instance.OwnerClientId].RenderMorph(); }
            }

            /// <summary>
            /// Returning false skips the game's item use; only a use whose first argument is true
            /// is blocked, and only for a speech-restricted holder.
            /// </summary>
            [HarmonyPatch(typeof(GrabbableObject), "UseItemOnClient")]
            [HarmonyPrefix]
            private static bool BlockHeldItem(GrabbableObject __instance, bool __0)
            {
                return !__0 || !IsSpeechRestricted(__instance.playerHeldBy);
            }

            /// <summary>
            /// Only the server drops chat from a restricted slot; on clients, the RPC always passes
            /// through.
            /// </summary>
            [HarmonyPatch(typeof(HUDManager), "AddPlayerChatMessageServerRpc")]
            [HarmonyPrefix]
            private static bool BlockChatBroadcast(HUDManager __instance, int __1)
            {
                return !__instance.IsServer || !SpeechRestrictedSlot(__1);
            }
        }
    }
}
