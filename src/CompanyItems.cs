/*
 * Declares the plugin's byte-sized kinds of effects, events and inputs, several small value
 * records, and three per-frame behaviours that move player bones. CrewGear turns a stored integer
 * into an item's visuals, scan header and grab prompt, and each late frame it wobbles a slime or
 * tilts a drum box and taps the holder's hands in time with its music. GearGesture plays one timed
 * hand gesture for a single item id and ends it on timeout, on death or on a matching Stop call.
 * SmileCannonPose aims a held launcher along the camera and bends both arms and fingers onto its
 * grips after animation, then puts the saved bone values back at the next Update or on disable.
 * DefaultExecutionOrder runs the gesture's late pass first, then the launcher pose, then CrewGear.
 */
using BepInEx;
using GameNetcodeStuff;
using System;
using System.Linq;
using UnityEngine;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Values start at 1, so a zero byte matches no named kind.
        /// </summary>
        private enum EffectKind : byte
        {
            Charge = 1,
            Cancel = 2,
            Launch = 3,
            Burst = 4,
            Miss = 5,
            Shatter = 6
        }

        private struct Fragment
        {
            internal Transform Part;
            internal MeshRenderer Renderer;
            internal Vector3 Start;
            internal Vector3 Travel;
            internal Vector3 Size;
            internal Vector3 Spin;
        }

        private enum MorphForm
        {
            None,
            HoardingBug,
            SporeLizard,
            Bracken,
            CoilHead
        }

        /// <summary>
        /// No explicit values, so each member's value is its position from zero (Active is 0,
        /// BridgeLength is 47). Inserting or reordering members shifts every later value, and
        /// anything that stores or exchanges these bytes has to use the same order.
        /// </summary>
        private enum GearEvent : byte
        {
            Active,
            End,
            Notice,
            PowerLaunch,
            PowerImpact,
            PowerMiss,
            Mark,
            Recall,
            ClearMark,
            Packed,
            Scrap,
            ChargeReceipt,
            EndReceiptCharge,
            EyeActive,
            EyeAim,
            EyeEnd,
            EyeBeam,
            EyeHit,
            ZombieActive,
            ZombieEnd,
            ZombieProgress,
            ZombieGroan,
            ZombieGive,
            ZombieConsume,
            ZombieBites,
            SmileLaunch,
            SmileLand,
            SmileActive,
            SmileEnd,
            FriendRevive,
            FriendMimic,
            MorphCall,
            Cue,
            BridgePlaced,
            BridgeCrush,
            HazardClamped,
            DecoyPlaced,
            RecorderArmed,
            RecorderSignal,
            RecorderCleared,
            SwapOffered,
            SwapClosed,
            SwapCompleted,
            InsuranceMarked,
            InsuranceRecovered,
            InsuranceCleared,
            InsuranceResult,
            BridgeLength
        }

        /// <summary>
        /// Numbered by position like GearEvent, but the two enums are separate. Shared names have
        /// different values here: EyeAim is 4 rather than 14, MorphCall is 10 rather than 31, and
        /// BridgeLength is 13 rather than 47.
        /// </summary>
        private enum GearInput : byte
        {
            Use,
            PowerShot,
            Snapshot,
            CancelReceipt,
            EyeAim,
            EyeFire,
            BrainHeld,
            ZombieInteract,
            BiteHeld,
            ZombieGroan,
            MorphCall,
            Inject,
            AcceptSwap,
            BridgeLength
        }

        private struct PendingValue
        {
            internal int Value;
            internal int SaveData;
            internal Vector3 Extras;
            internal Vector3 Models;
            internal float Until;
        }

        private struct ReceiptCharge
        {
            internal ulong Receipt;
            internal float Due;
        }

        private struct StickerTriangle
        {
            internal Vector3 A, B, C;
            internal float InverseArea;
        }

        private struct TicketAnchor
        {
            internal Vector3 Point;
            internal float Yaw;
            internal int Flags, Level, Seed;
        }

        /// <summary>
        /// Starts at 1 like EffectKind, so zero is not a valid kind.
        /// </summary>
        private enum InputKind : byte
        {
            Start = 1,
            Cancel = 2,
            Fire = 3
        }
    }

    /// <summary>
    /// Each gear item keeps one integer of state, and every visual and prompt is derived from it
    /// again when it changes.
    /// </summary>
    [DefaultExecutionOrder(1001)]
    internal sealed class CrewGear : MonoBehaviour
    {
        [SerializeField] internal Gear Kind;
        [SerializeField] internal Transform Animated;
        [SerializeField] internal Transform Second;
        /// <summary>
        /// Only SetSavedState writes this value, so its visual side effects always follow a change.
        /// </summary>
        internal int SaveData { get; private set; }
        /// <summary>
        /// Drum and Bundle are never spent. Any other kind counts as spent exactly when the state
        /// is 1.
        /// </summary>
        internal bool IsSpent => Kind != Gear.Drum && Kind != Gear.Bundle && SaveData == 1;
        internal float PackedWeight;
        internal Vector3 PackedModels;
        internal bool HasPackedModels;
        internal GameObject Display;
        private GrabbableObject prop;
        /// <summary>
        /// A state from 2 to 40 is used as the length, and anything else falls back to 4. For
        /// example, 25 gives 25, while 0, 1 (the spent value) and 41 all give 4.
        /// </summary>
        internal int BridgeMeters => SaveData is >= CompanyItemsPlugin.MinimumBridgeMeters and <= CompanyItemsPlugin.MaximumBridgeMeters
            ? SaveData : CompanyItemsPlugin.DefaultBridgeMeters;

        /// <summary>
        /// Cached here, and RefreshScrapLabel fetches it again if it is still missing.
        /// </summary>
        private void Awake() { prop = GetComponent<GrabbableObject>(); }

        /// <summary>
        /// Returns at once when the value is unchanged. Setting the default 0 on a fresh item
        /// therefore refreshes nothing and leaves the prefab's visuals as they are.
        /// </summary>
        internal void SetSavedState(int value)
        {
            if (SaveData == value) return;
            SaveData = value;
            if (UsedMark) UsedMark.SetActive(IsSpent);
            if (LiveContents) LiveContents.gameObject.SetActive(!IsSpent);
            // The spent plunger sits 0.073 forward, and a fresh one sits at zero; GearGesture.Stop
            // uses the same two values.
            if (SyringePlunger) SyringePlunger.localPosition = Vector3.forward * (IsSpent ? 0.073f : 0);
            if (BridgeKnob) CompanyItemsPlugin.SetBridgeDialDisplay(BridgeKnob, BridgeDigits, BridgeMeters);
            // Bundle items skip this refresh, so their header and grab prompt change only through
            // SetBrainLabel.
            if (Kind != Gear.Bundle) RefreshScrapLabel();
            RefreshHeldTips();
        }


        [SerializeField] internal GameObject UsedMark;
        [SerializeField] internal GameObject BrainContents;
        private string brainLabel;
        [SerializeField] internal Transform LiveContents;
        [SerializeField] internal Transform SyringePlunger;
        [SerializeField] internal Transform DrumBody;
        [SerializeField] internal Transform BridgeKnob;
        [SerializeField] internal GameObject[] BridgeDigits;
        /// <summary>
        /// A non-null label replaces the whole title, with no spent suffix. Null hides the contents
        /// and goes back to the item name.
        /// </summary>
        internal void SetBrainLabel(string label)
        {
            brainLabel = label;
            if (BrainContents) BrainContents.SetActive(label != null);
            RefreshScrapLabel();
            RefreshHeldTips();
        }

        private void RefreshScrapLabel()
        {
            if (!prop) prop = GetComponent<GrabbableObject>();
            // For example, a spent item named "Jar" with no label gets the header "Jar (spent)"
            // and the prompt "Jar (spent) : [E]".
            string title = brainLabel ?? prop.itemProperties.itemName + (IsSpent ? " (spent)" : "");
            // The true argument includes inactive children, so a scan node that is switched off
            // still gets the new header.
            var watch = GetComponentInChildren<ScanNodeProperties>(true);
            if (watch) watch.headerText = title;
            prop.customGrabTooltip = title + " : [E]";
        }

        // Tools set prompts only when picked up or reloaded; keep a change
        // visible to the player already holding the Bundle/drum.
        private void RefreshHeldTips()
        {
            // The tips are rebuilt only for the owning player while the item is in hand and a HUD
            // exists. Remote copies only update their labels.
            if (prop && prop.isHeld && !prop.isPocketed && prop.playerHeldBy &&
                prop.playerHeldBy.IsOwner && HUDManager.Instance) prop.SetControlTipsForItem();
        }

        /// <summary>
        /// Cached for the current drummer and looked up again only when the holder changes.
        /// </summary>
        private Transform leftWrist;
        private PlayerControllerB drummer;

        private void LateUpdate()
        {
            // A sine of period about 1.57 s widens x between 0.126 and 0.146 while y shrinks
            // between 0.118 and 0.088, so the slime squashes as it spreads.
            if (Kind == Gear.Slime && !IsSpent && Animated)
            {
                float wave = Mathf.Sin(Time.time * 4f);
                Animated.localScale = new Vector3(0.136f + wave * 0.01f,
                    0.103f - wave * 0.015f, 0.136f);
                Animated.localRotation = Quaternion.Euler(4f * wave, 0, wave * 7f);
            }

            // The drum animation needs the item to be a BoomboxItem; for any other item the method
            // stops here.
            if (Kind != Gear.Drum || !Animated || !Second || !(prop is BoomboxItem desk)) return;

            PlayerControllerB holder = desk.playerHeldBy;
            bool playing = !desk.isPocketed && desk.isPlayingMusic;
            bool held = holder && desk.isHeld && !desk.isPocketed && holder.gameplayCamera;
            Quaternion wanted = Quaternion.identity;
            if (held)
            {
                // The vector runs from the drum body to the holder's camera in item space. Under
                // 0.1 m the direction is unreliable, so the target stays upright, and otherwise
                // the tilt toward the holder is capped at 68 degrees.
                Vector3 toward = transform.InverseTransformDirection(
                    holder.gameplayCamera.transform.position - DrumBody.position);
                if (toward.sqrMagnitude > 0.01f)
                    wanted = Quaternion.RotateTowards(Quaternion.identity,
                        Quaternion.FromToRotation(Vector3.up, toward.normalized), 68f);
            }
            // Turns at up to 350 degrees per unscaled second. When the item is not held, the
            // target is identity, so the body levels out again.
            DrumBody.localRotation = Quaternion.RotateTowards(DrumBody.localRotation,
                wanted, Time.unscaledDeltaTime * 350f);

            // The phase advances 4 per second of track time. Each tap is 1 at a whole phase and
            // falls off as the fourth power, and the right tap is half a beat later. At 0.25 s the
            // phase is 1, leftTap is 1 and rightTap is 0.5^4 = 0.0625.
            float phase = playing && desk.boomboxAudio ? desk.boomboxAudio.time * 4f : 0f;
            float leftTap = playing ? Mathf.Pow(1f - Mathf.Repeat(phase, 1f), 4f) : 0f;
            float rightTap = playing ? Mathf.Pow(1f - Mathf.Repeat(phase + 0.5f, 1f), 4f) : 0f;
            // A stick rests at 19 degrees and swings to -40 at a full tap. When nothing is
            // playing, both sticks hold at 6.
            Animated.localRotation = Quaternion.Euler(playing ? 19f - 59f * leftTap : 6f, -14f, 6f);
            Second.localRotation = Quaternion.Euler(playing ? 19f - 59f * rightTap : 6f, 14f, -6f);
            if (!playing || !holder || !desk.isHeld) return;
            // The owner is seen through the arms-only mesh and other players through the full
            // model, so the left hand bone is searched in whichever mesh is shown.
            if (drummer != holder)
            {
                drummer = holder;
                SkinnedMeshRenderer body = holder.IsOwner ? holder.thisPlayerModelArms : holder.thisPlayerModel;
                leftWrist = body ? body.bones.FirstOrDefault(bone => bone && bone.name == "hand.L") : null;
            }
            // The hands ride along the player's up axis, from +0.09 at rest to -0.05 at a full
            // tap. The right hand follows leftTap and the left wrist follows rightTap.
            Vector3 wristAxis = holder.transform.up;
            WandPose.MoveRightHand(holder, wristAxis * (0.09f - leftTap * 0.14f));
            WandPose.MoveHand(holder, leftWrist, wristAxis * (0.09f - rightTap * 0.14f));
        }
    }

    /// <summary>
    /// Only one gesture runs per player at a time, and a duration of 0 means idle.
    /// </summary>
    [DefaultExecutionOrder(995)]
    internal sealed class GearGesture : MonoBehaviour
    {
        private PlayerControllerB player;
        private Transform leftHand;
        private GrabbableObject prop;
        private GearCue cue;
        private ulong itemId;
        private float started;
        private float duration;
        private void Awake() { player = GetComponent<PlayerControllerB>(); }

        /// <summary>
        /// Replaces any running gesture without calling Stop. A requested time below 0.12 s,
        /// including zero or negative, becomes 0.12 s.
        /// </summary>
        internal void Begin(GearCue next, GrabbableObject item, ulong id, float seconds)
        {
            cue = next;
            itemId = id;
            prop = item;
            started = Time.unscaledTime;
            duration = Mathf.Max(0.12f, seconds);
            SkinnedMeshRenderer body = player.IsOwner ? player.thisPlayerModelArms : player.thisPlayerModel;
            // The left hand is taken from the mesh this viewer sees, the same choice CrewGear
            // makes.
            leftHand = body ? Array.Find(body.bones, bone => bone && bone.name == "hand.L") : null;
        }

        /// <summary>
        /// Ignores a different id or a gesture that has already ended. A late Stop for an older
        /// item therefore cannot cut short a newer gesture.
        /// </summary>
        internal void Stop(ulong id)
        {
            if (itemId != id || duration <= 0) return;
            duration = 0;
            // Puts the syringe plunger back to the rest position its saved state calls for, the
            // same values SetSavedState uses.
            if (cue == GearCue.RaiseSyringe && prop &&
                prop.TryGetComponent(out CrewGear inject) && inject.SyringePlunger)
                inject.SyringePlunger.localPosition = Vector3.forward * (inject.IsSpent ? 0.073f : 0);
        }


        private void LateUpdate()
        {
            if (duration <= 0) return;
            float age = Time.unscaledTime - started;
            // A gesture ends on timeout, on death, or when the player is no longer controlled.
            if (age >= duration || player.isPlayerDead || !player.isPlayerControlled)
            {
                Stop(itemId);
                return;
            }
            // This only pauses the pose: the timer keeps running while the item is pocketed or not
            // in this player's hand.
            if (!prop || !prop.isHeld || prop.isPocketed || prop.playerHeldBy != player) return;

            Transform camera = player.gameplayCamera ? player.gameplayCamera.transform : player.transform;
            // LiftJar eases in and stays fully raised after about 0.29 s. Other cues follow
            // sin(pi*t), which peaks halfway and returns to 0, so a 1 s gesture at 0.25 s is at
            // 0.707.
            float step = cue == GearCue.LiftJar
                ? Mathf.SmoothStep(0, 1, age * 3.5f)
                : Mathf.Sin(Mathf.PI * Mathf.Clamp01(age / duration));
            Vector3 reach = cue == GearCue.LiftJar
                ? camera.forward * 0.12f + camera.up * 0.2f
                : cue == GearCue.ReturnBrain
                    ? camera.forward * 0.23f + camera.up * 0.06f
                    : cue == GearCue.RaiseSyringe
                        ? -camera.right * 0.25f + camera.up * 0.21f + camera.forward * 0.1f
                        : camera.forward * 0.12f + camera.up * 0.2f;
            // Whatever offset MoveRightHand returns is added to the item, so the item follows the
            // moved hand.
            prop.transform.position += WandPose.MoveRightHand(player, reach * step);
            if (cue != GearCue.ReturnBrain && leftHand)
            {
                Vector3 steady = cue == GearCue.LiftJar
                    ? camera.TransformPoint(-0.17f, -0.2f, 0.26f)
                    : camera.TransformPoint(-0.17f, -0.45f, 0.4f);
                // The left hand is pulled toward a point in camera space by at most 0.33 m, scaled
                // by the same step.
                WandPose.MoveHand(player, leftHand, Vector3.ClampMagnitude(steady - leftHand.position, 0.33f) * step);
            }
            if (cue == GearCue.RaiseSyringe && leftHand)
            {
                // Under about 0.07 m the direction is too short to aim along. Otherwise the
                // syringe turns toward the left hand, at most 78 percent of the way each frame.
                Vector3 aim = leftHand.position - prop.transform.position;
                if (aim.sqrMagnitude > 0.005f)
                    prop.transform.rotation = Quaternion.Slerp(prop.transform.rotation,
                        Quaternion.LookRotation(aim, camera.up), step * 0.78f);
                // The plunger travels from 0 to 0.073 between 48 and 90 percent of the duration.
                // With 1 s, age 0.69 gives (0.69-0.48)/0.42 = 0.5, or 0.0365.
                if (prop.TryGetComponent(out CrewGear injector) && injector.SyringePlunger)
                    injector.SyringePlunger.localPosition = Vector3.forward *
                        (0.073f * Mathf.InverseLerp(duration * 0.48f, duration * 0.9f, age));
            }
        }
    }

    /// <summary>
    /// Bones are posed after animation and put back at the next Update, so each frame starts again
    /// from the animated pose instead of building on the last frame's edits.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class SmileCannonPose : MonoBehaviour
    {
        /// <summary>
        /// Grip and support points are in item space and are turned into world targets for the two
        /// hands.
        /// </summary>
        internal static readonly Vector3 GripCenter = new Vector3(0.012f, -0.066f, -0.143f);
        internal static readonly Vector3 SupportCenter = new Vector3(-0.068f, -0.008f, 0.132f);
        internal static readonly Vector3 MuzzlePoint = new Vector3(0, 0.083f, 0.507f);
        private GrabbableObject item;

        private void Awake() { item = GetComponent<GrabbableObject>(); }
        private void Update() { RestoreArms(); }
        private void OnDisable() { RestoreArms(); }

        /// <summary>
        /// Side 1 is the right firing hand and -1 the left support hand; the sign picks bone
        /// suffixes and mirrors offsets.
        /// </summary>
        private readonly Arm firingArm = new Arm(1);
        private readonly Arm supportArm = new Arm(-1);

        private void LateUpdate()
        {
            PlayerControllerB player = item.playerHeldBy;
            Transform holder = item.parentObject;
            // In any of these states the pose is skipped, and the bones stay as Update restored
            // them.
            if (!item.isHeld || item.isPocketed || !holder || !player || player.isPlayerDead ||
                player.currentlyHeldObjectServer != item || player.inSpecialInteractAnimation ||
                player.inTerminalMenu || player.IsInspectingItem || player.isClimbingLadder ||
                player.inVehicleAnimation || !player.gameplayCamera)
                return;

            Transform mount = holder.parent;
            if (!mount || !mount.parent || !mount.parent.parent) return;
            // The firing hand is found by climbing the holder's parents, and the support hand by a
            // fixed bone path under the shoulder. If either chain is too short, nothing is posed
            // for that hand.
            Transform firingHand = mount.parent.parent;
            Transform palmRoot = firingHand.parent;
            Transform shoulder = palmRoot ? palmRoot.parent : null;
            Transform support = shoulder ? shoulder.Find("shoulder.L/arm.L_upper/arm.L_lower/hand.L") : null;

            Transform eye = player.gameplayCamera.transform;
            Quaternion barrel = Quaternion.LookRotation(eye.forward, eye.up);
            bool firstPerson = player.IsOwner && holder == player.localItemHolder;
            // In first person the mount sits at a fixed point in camera space; for other viewers
            // it is offset from the firing hand and turned with the barrel.
            Vector3 mountPoint = firstPerson
                ? eye.TransformPoint(new Vector3(0.287f, -0.265f, 0.562f))
                : firingHand.position + barrel * new Vector3(0.045f, -0.084f, 0.288f);
            // The launcher is moved and aimed along the camera each frame, whatever its parent
            // does.
            transform.SetPositionAndRotation(mountPoint, barrel);
            firingArm.Place(player, mount, transform.TransformPoint(GripCenter), barrel, firstPerson);
            if (support) supportArm.Place(player, support, transform.TransformPoint(SupportCenter), barrel, firstPerson);
        }

        // Crew poses key fingers by side: thumb, index, middle, ring, pinky.
        private sealed class Arm
        {
            private readonly int side;
            private Transform wrist;
            private Transform elbow;
            private Transform upper;
            /// <summary>
            /// Rest rotations are captured at every Place, before any edit, so Restore undoes
            /// exactly this frame's pose.
            /// </summary>
            private Quaternion wristRest;
            private Quaternion elbowRest;
            private Quaternion upperRest;
            private Vector3 upperPosition;
            private bool movedUpper;
            private Transform fingerRig;
            private bool hasFingers;
            private Quaternion palmAxes;
            private Vector3 palmCenter;
            private readonly Transform[] knuckles = new Transform[5];
            private readonly Transform[] tips = new Transform[5];
            private readonly Quaternion[] knuckleRest = new Quaternion[5];
            private readonly Quaternion[] tipRest = new Quaternion[5];
            // Right-hand finger directions, mirrored for left arms.
            private static readonly Vector3[] KnuckleDirections =
            {
                new Vector3(-0.34f, 0.13f, 0.93f), new Vector3(-0.21f, 0.02f, 0.98f),
                new Vector3(-0.24f, 0.06f, 0.97f), new Vector3(-0.33f, -0.02f, 0.94f),
                new Vector3(-0.39f, -0.03f, 0.92f)
            };
            /// <summary>
            /// The last three tips point backward (negative z) along the barrel, while thumb and
            /// index stay forward.
            /// </summary>
            private static readonly Vector3[] TipDirections =
            {
                new Vector3(-0.57f, -0.57f, 0.59f), new Vector3(-0.31f, -0.14f, 0.94f),
                new Vector3(-0.51f, 0.02f, -0.86f), new Vector3(-0.48f, 0.05f, -0.87f),
                new Vector3(-0.46f, 0.08f, -0.88f)
            };

            internal Arm(int side) { this.side = side; }

            internal void Place(PlayerControllerB player, Transform hand, Vector3 grip,
                Quaternion barrel, bool firstPerson)
            {
                // The wrist's parent is taken as the elbow and the elbow's parent as the upper
                // arm.
                wrist = hand;
                elbow = wrist.parent;
                upper = elbow.parent;
                wristRest = wrist.localRotation;
                elbowRest = elbow.localRotation;
                upperRest = upper.localRotation;
                // Fingers are bound again only when the hand transform changes; if binding fails,
                // the wrist is placed without finger work.
                if (fingerRig != hand) BindFingers(hand);
                // Turns the wrist so its palm frame lines up with the barrel.
                if (hasFingers) wrist.rotation = barrel * Quaternion.Inverse(palmAxes);
                // The grip target is shifted back by the palm's pad offset, or by 0.068 m along
                // the barrel when there are no fingers.
                Vector3 webOffset = hasFingers
                    ? wrist.TransformVector(palmCenter)
                    : barrel * Vector3.forward * 0.068f;
                // Nudges each hand sideways by 0.024 m, in opposite directions for the two sides.
                Vector3 sideOffset = barrel * new Vector3(side * -0.024f, -0.008f, 0.01f);
                Vector3 wrap = grip - webOffset - sideOffset;
                // In first person, the support shoulder is shifted, and then the shoulder is
                // pulled by up to 0.24 m toward a target beyond 96 percent of the arm's reach. For
                // a 0.6 m arm and a 0.7 m distance, the pull is 0.7-0.576 = 0.124.
                if (firstPerson)
                {
                    upperPosition = upper.localPosition;
                    movedUpper = true;
                    if (side < 0) upper.position += barrel * new Vector3(-0.09f, -0.17f, 0.1f);
                    Vector3 fromShoulder = wrap - upper.position;
                    float reach = Vector3.Distance(upper.position, elbow.position) +
                        Vector3.Distance(elbow.position, wrist.position);
                    float pull = Mathf.Clamp(fromShoulder.magnitude - reach * 0.96f, 0f, 0.24f);
                    upper.position += fromShoulder.normalized * pull;
                }
                // The wrist moves by whatever gap is left after the shoulder adjustment.
                WandPose.MoveHand(player, wrist, wrap - wrist.position);
                if (!hasFingers) return;
                for (int i = 0; i < knuckles.Length; i++)
                {
                    Transform knuckle = knuckles[i];
                    Transform tip = tips[i];
                    knuckleRest[i] = knuckle.localRotation;
                    tipRest[i] = tip.localRotation;
                    Vector3 before = tip.position - knuckle.position;
                    // The tip's bend is recorded in the knuckle's frame before the knuckle turns.
                    Vector3 bend = knuckle.InverseTransformDirection(before);
                    // Curl by angle only; no rig is allowed to twist a finger.
                    knuckle.rotation = Quaternion.FromToRotation(before,
                        barrel * Mirror(KnuckleDirections[i])) * knuckle.rotation;
                    tip.rotation = Quaternion.FromToRotation(tip.TransformDirection(bend),
                        barrel * Mirror(TipDirections[i])) * tip.rotation;
                }
            }


            /// <summary>
            /// Flips x for the left side, so the right-hand tables serve both arms.
            /// </summary>
            private Vector3 Mirror(Vector3 value) { return new Vector3(value.x * side, value.y, value.z); }

            /// <summary>
            /// Looks for finger1 to finger5 with the side suffix, each with a .001 tip. The first
            /// missing bone stops the search with hasFingers false. Because fingerRig is set first,
            /// a hand that fails is not searched again every frame.
            /// </summary>
            private void BindFingers(Transform hand)
            {
                fingerRig = hand;
                hasFingers = false;
                for (int i = 0; i < knuckles.Length; i++)
                {
                    string name = $"finger{i + 1}.{(side > 0 ? "R" : "L")}";
                    knuckles[i] = hand.Find(name);
                    if (!knuckles[i]) return;
                    tips[i] = knuckles[i].Find(name + ".001");
                    if (!tips[i]) return;
                }
                // Index and pinky define the grip pad the wrist must face.
                Vector3 middle = (knuckles[1].localPosition + knuckles[4].localPosition) * 0.5f;
                Vector3 across = knuckles[1].localPosition - knuckles[4].localPosition;
                // The index and pinky knuckles must not sit at the wrist or on top of each other,
                // or the frame below has no direction.
                if (middle.sqrMagnitude < 0.0001f || across.sqrMagnitude < 0.0001f) return;
                // Forward points toward the index/pinky midpoint, and up runs from pinky to index.
                palmAxes = Quaternion.LookRotation(middle, across);
                // The firearm webbing rests near the middle/ring knuckles, not midpoint.
                palmCenter = (knuckles[2].localPosition + knuckles[3].localPosition) * 0.365f;
                hasFingers = true;
            }

            /// <summary>
            /// Does nothing if no pose is pending. Clearing the wrist makes a second call in the
            /// same frame, from Update and OnDisable, harmless. The upper arm position is reset
            /// only if first person moved it.
            /// </summary>
            internal void Restore()
            {
                if (!wrist) return;
                if (hasFingers) for (int i = 0; i < knuckles.Length; i++)
                {
                    if (knuckles[i]) knuckles[i].localRotation = knuckleRest[i];
                    if (tips[i]) tips[i].localRotation = tipRest[i];
                }
                if (upper) { if (movedUpper) upper.localPosition = upperPosition; upper.localRotation = upperRest; }
                if (elbow) elbow.localRotation = elbowRest;
                wrist.localRotation = wristRest;
                wrist = null;
                movedUpper = false;
            }
        }

        /// <summary>
        /// Both arms are always restored together, whatever state ended the pose.
        /// </summary>
        private void RestoreArms()
        {
            firingArm.Restore();
            supportArm.Restore();
        }
    }
}
