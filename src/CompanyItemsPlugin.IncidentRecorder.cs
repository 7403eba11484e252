/*
 * Manages the incident recorder and builds the procedural gadget models. A player arms a recorder
 * by publishing an event; `armedRecorders` is filled only in ShowArmedRecorder and emptied
 * in RemoveRecorder and ClearIncidentRecorders. On the server, TickIncidentRecorders
 * runs TickArmedRecorders, which tracks each wearer and publishes a release once the recorder is
 * no longer carried. `incidentSignals` holds placed beacon lights that blink, ping and expire on
 * server time, and DrawIncidentCompass points at the nearest one. SendRecorderSnapshot sends both
 * collections to a single client so it can rebuild them.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Case-insensitive substring test, so a name such as "LeftWing" or "JAW_lower" counts, and
        /// any one of the three fragments is enough to return true.
        /// </summary>
        private static bool IsWrongHoardingBranch(string name)
        {
            return name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("anten", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("jaw", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rejects a second arming in two cases: the player already has an armed entry, or this
        /// item is already armed by anyone. Either case sends notice 37 and publishes nothing. On
        /// success it only publishes the armed event; nothing is added to `armedRecorders` here.
        /// </summary>
        private void ArmIncidentRecorder(PlayerControllerB player, GrabbableObject recorder)
        {
            if (!CanDeployFieldGear(player)) return;
            if (armedRecorders.ContainsKey(player.actualClientId))
            {
                NotifyGear(player.actualClientId, 37);
                return;
            }
            foreach (var active in armedRecorders.Values)
            {
                if (active.Item == recorder.NetworkObjectId)
                {
                    NotifyGear(player.actualClientId, 37);
                    return;
                }
            }
            PublishGear(GearEvent.RecorderArmed, player.actualClientId, recorder.NetworkObjectId, 0, 0, Vector3.zero, Vector3.zero);
            NotifyGear(player.actualClientId, 36);
        }

        /// <summary>
        /// Ignored during the ship phase and when the owner already has an entry, so the first
        /// arming per owner wins. The entry starts from the wearer's current position and
        /// inside/outside flag.
        /// </summary>
        private void ShowArmedRecorder(ulong owner, ulong item)
        {
            if (round.inShipPhase || armedRecorders.ContainsKey(owner)) return;
            PlayerControllerB player = PlayerByClient(owner);
            if (!player) return;
            ArmedRecorder active = new ArmedRecorder
            {
                Item = item,
                Wearer = player,
                Inside = player.isInsideFactory,
                LastPosition = player.transform.position
            };
            // Only other clients get the clipped model on the wearer's back. The wearer's own
            // client stores the entry with Clip unset, which RemoveRecorder and
            // ClearIncidentRecorders allow for through their null checks.
            if (!player.IsOwner)
            {
                PrepareFieldArt();
                active.Clip = GearModelGroup(player.transform, "Clipped incident recorder");
                active.Clip.localPosition = new Vector3(-0.19f, 1.25f, -0.29f);
                active.Clip.localRotation = Quaternion.Euler(0f, 180f, 0f);
                Part("Recorder case on suit", active.Clip, gearBox, fieldOrange, Vector3.zero,
                     new Vector3(0.12f, 0.16f, 0.065f));
                Part("Armed light", active.Clip, sphere, fieldLamp, new Vector3(-0.025f, 0.04f, 0.039f), Vector3.one * 0.024f);
            }
            armedRecorders.Add(owner, active);
        }

        /// <summary>
        /// Removes the entry only when the item also matches, so a late release for an older item
        /// leaves a newer arming by the same owner in place.
        /// </summary>
        private void RemoveRecorder(ulong owner, ulong item)
        {
            ArmedRecorder active;
            if (!armedRecorders.TryGetValue(owner, out active) || active.Item != item) return;
            if (active.Clip) Destroy(active.Clip.gameObject);
            armedRecorders.Remove(owner);
        }

        /// <summary>
        /// A null or destroyed item returns false through Unity's bool conversion. The item must be
        /// owned by this player's client, must be held or pocketed, and must sit in the hand, the
        /// ItemOnlySlot or any ItemSlots entry. The player itself is not null-checked, so callers
        /// must check it.
        /// </summary>
        private static bool CarriesRecorder(PlayerControllerB player, GrabbableObject item)
        {
            if (!item || item.OwnerClientId != player.actualClientId || (!item.isHeld && !item.isPocketed))
                return false;
            return player.currentlyHeldObjectServer == item || player.ItemOnlySlot == item ||
                   (player.ItemSlots != null && Array.IndexOf(player.ItemSlots, item) >= 0);
        }

        /// <summary>
        /// Throttled to one pass per 0.08 s of unscaled time, about 12.5 per second. When both
        /// collections are empty it returns before moving nextRecorderTick, so the first tick after
        /// a new entry runs at once.
        /// </summary>
        private void TickIncidentRecorders()
        {
            float now = Time.unscaledTime;
            if (now < nextRecorderTick || armedRecorders.Count + incidentSignals.Count == 0) return;
            nextRecorderTick = now + 0.08f;
            // Carrier tracking and release decisions run only on the server. Every client still
            // animates and expires its own beacon lights.
            if (net.IsServer) TickArmedRecorders(now);
            double gameNow = net.ServerTime.Time;
            foreach (KeyValuePair<ulong, IncidentSignal> pair in incidentSignals)
            {
                IncidentSignal signal = pair.Value;
                // Expiry uses network server time, so all clients drop a signal at the same
                // moment. Keys are collected and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                if (gameNow >= signal.Until)
                {
                    if (signal.Lamp) Destroy(signal.Lamp.gameObject);
                    staleSignals.Add(pair.Key);
                    continue;
                }
                // The clamped sine raised to the 7th power gives a short flash on a dim base. For
                // example, sin = 1 gives 0.22 + 0.95 = 1.17, while sin = 0.5 gives 0.5^7 ≈ 0.008,
                // so about 0.227. The cycle lasts 2π/10 ≈ 0.63 s, sampled at the 0.08 s tick.
                if (signal.Lamp) signal.Lamp.intensity = 0.22f + 0.95f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(now * 10f)), 7f);
                // NextPing starts equal to the creation time, so a new signal pings on its first
                // tick and then every 4 s of server time until it expires.
                if (gameNow >= signal.NextPing)
                {
                    signal.NextPing = gameNow + 4d;
                    PlayOneShot(recorderPing, signal.Point, 0.44f, 13f, 1f);
                }
            }
            foreach (ulong item in staleSignals) incidentSignals.Remove(item);
            staleSignals.Clear();
        }

        /// <summary>
        /// A tick that finds the recorder carried refreshes the last known position and inside
        /// flag, which is where a later signal would be placed from.
        /// </summary>
        private void TickArmedRecorders(float now)
        {
            foreach (KeyValuePair<ulong, ArmedRecorder> wearer in armedRecorders)
            {
                ArmedRecorder active = wearer.Value;
                PlayerControllerB player = active.Wearer;
                GrabbableObject item = FindGearObject(active.Item);
                // The recorder counts as carried only while the wearer exists, is
                // player-controlled, is alive and still holds the item through CarriesRecorder.
                bool carried = player && player.isPlayerControlled && !player.isPlayerDead && CarriesRecorder(player, item);
                if (carried)
                {
                    active.Inside = player.isInsideFactory;
                    active.LastPosition = player.transform.position;
                    active.MissingSince = -1f;
                    continue;
                }
                // A negative MissingSince, as the carried branch leaves it, means the recorder was
                // carried on the previous check. This tick therefore stamps the start of the
                // absence.
                if (active.MissingSince < 0f) active.MissingSince = now;
                // A missing player or item releases the recorder at once. Otherwise it needs a gap
                // over 0.65 s: missing at 10.00 survives the 10.64 tick (0.64) and is released at
                // 10.72 (0.72). Short slot swaps therefore do not release it.
                if (!player || !item || now - active.MissingSince > 0.65f) staleRecorders.Add(wearer.Key);
            }
            // Release events go out only after the enumeration of armedRecorders has finished.
            // Each owner's item is read before its event is published.
            foreach (ulong owner in staleRecorders)
                PublishGear(GearEvent.RecorderCleared, owner, armedRecorders[owner].Item, 0, 0, Vector3.zero, Vector3.zero);
            staleRecorders.Clear();
        }

        /// <summary>
        /// Keyed by item id, so a second signal for the same item is ignored while the first one
        /// lasts. Zero or negative durations and the ship phase are rejected as well.
        /// </summary>
        private void ShowIncidentSignal(ulong owner, ulong item, Vector3 point, bool inside, float seconds)
        {
            if (seconds <= 0f || round.inShipPhase || incidentSignals.ContainsKey(item)) return;
            GameObject lampObject = CreateFieldModel("Incident Recorder signal", point, Quaternion.identity, false).gameObject;
            Light lamp = lampObject.AddComponent<Light>();
            // An orange, short-range point light with shadows off, so each beacon only lights its
            // immediate surroundings.
            lamp.color = new Color(1f, 0.44f, 0.085f);
            lamp.range = 1.45f;
            lamp.intensity = 0.95f;
            lamp.shadows = LightShadows.None;
            double now = net.ServerTime.Time;
            incidentSignals.Add(item, new IncidentSignal
            {
                Wearer = owner,
                Inside = inside,
                Point = point,
                Lamp = lamp,
                Until = now + seconds,
                NextPing = now
            });
        }

        /// <summary>
        /// Sends a single client every armed entry first, then every signal with its remaining life
        /// in milliseconds. For example, Until 130.5 at server time 128.0 sends 2500.
        /// </summary>
        private void SendRecorderSnapshot(ulong client)
        {
            foreach (KeyValuePair<ulong, ArmedRecorder> pair in armedRecorders)
                SendGearEvent(client, GearEvent.RecorderArmed, pair.Key, pair.Value.Item, 0, 0, Vector3.zero, Vector3.zero);
            foreach (KeyValuePair<ulong, IncidentSignal> pair in incidentSignals)
            {
                IncidentSignal signal = pair.Value;
                // The cast truncates toward zero, so a signal with less than 1 ms left, or already
                // past Until, is skipped instead of being sent with a non-positive duration.
                int milliseconds = (int)((signal.Until - net.ServerTime.Time) * 1000d);
                if (milliseconds > 0)
                    SendGearEvent(client, GearEvent.RecorderSignal, signal.Wearer, pair.Key, signal.Inside ? 1 : 0, milliseconds, signal.Point, Vector3.zero);
            }
        }

        /// <summary>
        /// Considers only signals on the same side of the factory boundary as the player, because a
        /// beacon on the other side cannot be walked to directly. The nearest one is picked by
        /// squared distance, and a single square root is taken at the end.
        /// </summary>
        private void DrawIncidentCompass(PlayerControllerB player)
        {
            IncidentSignal nearest = null;
            float nearestSqr = float.PositiveInfinity;
            foreach (IncidentSignal signal in incidentSignals.Values)
            {
                if (signal.Inside != player.isInsideFactory) continue;
                float sqr = (signal.Point - player.transform.position).sqrMagnitude;
                if (sqr >= nearestSqr) continue;
                nearestSqr = sqr;
                nearest = signal;
            }
            if (nearest == null) return;
            float distance = Mathf.Sqrt(nearestSqr);
            // Flattening onto the horizontal plane keeps height differences from skewing the
            // arrow. The printed distance still includes the vertical part.
            Vector3 direction = Vector3.ProjectOnPlane(nearest.Point - player.transform.position, Vector3.up);
            // SignedAngle gives −180..180, so dividing by 45 and rounding gives −4..4, and +8 mod
            // 8 maps that to 0..7. For example, −90° becomes −2, then 6; 100° becomes 2.22, then
            // 2, then 10 % 8 = 2.
            int arrow = (Mathf.RoundToInt(Vector3.SignedAngle(player.transform.forward, direction, Vector3.up) / 45f) + 8) % 8;
            // A 205×29 card centred horizontally, 16% of the screen height from the top.
            DrawUtilityCard(new Rect((Screen.width - 205f) * 0.5f, Screen.height * 0.16f, 205f, 29f),
                            string.Format("RECORDER    {0}    {1:0} m", CompassArrows[arrow], distance),
                            new Color(1f, 0.58f, 0.22f));
        }

        /// <summary>
        /// Destroys every clip model and beacon light before emptying all four collections.
        /// Resetting nextRecorderTick lets the next tick run immediately.
        /// </summary>
        private void ClearIncidentRecorders()
        {
            foreach (ArmedRecorder active in armedRecorders.Values)
                if (active.Clip) Destroy(active.Clip.gameObject);
            foreach (IncidentSignal signal in incidentSignals.Values)
                if (signal.Lamp) Destroy(signal.Lamp.gameObject);
            armedRecorders.Clear();
            incidentSignals.Clear();
            staleRecorders.Clear();
            staleSignals.Clear();
            nextRecorderTick = 0f;
        }

        /// <summary>
        /// Static so it can be called without an instance reference. It returns false when no
        /// plugin instance exists.
        /// </summary>
        private static bool IsMorphPlayer(PlayerControllerB player)
        {
            return instance && instance.GearFor(player) == Gear.Slime;
        }

        /// <summary>
        /// Looks up the plugin registered under YippeeId and reads its static field newSFX through
        /// reflection. A missing plugin, a missing field or an array with no non-null clip all fall
        /// back to the bug's own chitterSFX.
        /// </summary>
        private static AudioClip[] HoardingChitter(HoarderBugAI bug)
        {
            PluginInfo yippee;
            if (Chainloader.PluginInfos.TryGetValue(YippeeId, out yippee) && yippee.Instance)
            {
                FieldInfo sounds = AccessTools.Field(yippee.Instance.GetType(), "newSFX");
                AudioClip[] clips = sounds?.GetValue(null) as AudioClip[];
                if (clips != null && clips.Any(clip => clip)) return clips;
            }
            return bug.chitterSFX;
        }

        private static void StopMorphRadio(WalkieTalkie radio, PlayerControllerB player)
        {
            // Transmission is ended only on the owning client, because ItemActivate runs from the
            // holder's side. The radio is then switched off if in use, and the player's walkie
            // flags are cleared on every client.
            if (player.IsOwner && radio.speakingIntoWalkieTalkie) radio.ItemActivate(false, false);
            if (radio.isBeingUsed) radio.SwitchWalkieTalkieOn(false);
            player.holdingWalkieTalkie = false;
            player.speakingToWalkieTalkie = false;
        }

        private Transform EyeModel(Transform root, Material label, CrewGear gear = null)
        {
            // The four eye materials are created together on first use and reused afterwards, so
            // checking eyeEnamel alone is enough.
            if (!eyeEnamel)
            {
                eyeEnamel = WornFinish(new Color32(175, 166, 128, 255), new Color32(205, 203, 181, 255), 155);
                eyeIris = Finish(new Color(0.08f, 0.7f, 0.61f), true);
                eyePupil = Finish(new Color(0.025f, 0.075f, 0.06f), false);
                eyeIndicator = Finish(new Color(1f, 0.31f, 0.21f), true);
            }
            Transform shell = Part("Optic shell", root, gearTube, eyeEnamel, Vector3.back * 0.026f,
                                   new Vector3(0.143f, 0.132f, 0.14f));
            Part("Rear rubber cap", root, gearTube, gearRubber, Vector3.back * 0.087f,
                 new Vector3(0.13f, 0.125f, 0.037f));
            Part("Knurled retaining collar", root, gearTube, gearMetal, Vector3.forward * 0.045f,
                 new Vector3(0.182f, 0.16f, 0.046f));
            Part("Lens bezel", root, gearRing, gearSilver, Vector3.forward * 0.068f,
                 new Vector3(0.156f, 0.16f, 0.027f));
            // The iris, aperture, glint and light hang under a separate Optics group, which
            // becomes gear.LiveContents when gear is given. This lets that group be handled apart
            // from the shell.
            Transform optics = GearModelGroup(root, "Optics");
            if (gear) gear.LiveContents = optics;
            Part("Teal iris", optics, sphere, eyeIris, Vector3.forward * 0.075f, new Vector3(0.098f, 0.098f, 0.038f));
            Part("Dark aperture", optics, sphere, eyePupil, Vector3.forward * 0.092f,
                 new Vector3(0.044f, 0.044f, 0.018f));
            Part("Lens glint", optics, sphere, gearSilver, new Vector3(-0.017f, 0.019f, 0.098f),
                 new Vector3(0.015f, 0.012f, 0.008f));
            Part("Recording light", optics, sphere, eyeIndicator, new Vector3(0.066f, 0.038f, 0.077f),
                 Vector3.one * 0.018f);
            Part("Mounting shoe", root, gearBox, gearMetal, new Vector3(0f, -0.066f, -0.038f),
                 new Vector3(0.11f, 0.025f, 0.081f));
            // The label is optional here; a null material skips the panel.
            if (label) Panel(root, "Optic service label", label, new Vector3(0f, 0.064f, -0.036f), 0.105f, 0.055f);
            return shell;
        }

        private Transform BrainJarModel(Transform root, Material label)
        {
            // Unlike the eye materials, this clamp material is created again on every call.
            Material clamp = WornFinish(new Color32(76, 88, 54, 255), new Color32(154, 153, 106, 255), 156);
            // The pedestal, not the glass, is the returned transform, even though the variable is
            // named glass.
            Transform glass = Cylinder(root, "Brain Jar pedestal", gearMetal, Vector3.down * 0.125f,
                                       0.205f, 0.045f, false);
            Cylinder(root, "Sample jar lid", clamp, Vector3.up * 0.118f, 0.211f, 0.054f, false);
            Cylinder(root, "Gasket", gearRubber, Vector3.up * 0.09f, 0.195f, 0.022f, false);
            // The glass alpha of 0.23 takes effect through GadgetGlass, which switches the
            // material to transparent.
            Cylinder(root, "Tinted glass", GadgetGlass(new Color(0.53f, 0.71f, 0.69f, 0.23f)),
                     Vector3.zero, 0.181f, 0.224f, false);
            Cylinder(root, "Specimen tray", gearSilver, Vector3.down * 0.092f, 0.154f, 0.016f, false);
            Panel(root, "Specimen number", label, Vector3.up * 0.148f, 0.152f, 0.082f);
            // Three struts at yaw 30°, 150° and 270°, each 0.091 from the centre and rotated to
            // face outward along its own direction.
            for (int rib = 0; rib < 3; rib++)
            {
                Vector3 side = Quaternion.Euler(0f, rib * 120f + 30f, 0f) * Vector3.forward;
                Transform strut = Part("Shock guard", root, gearBox, gearMetal, side * 0.091f,
                                       new Vector3(0.019f, 0.218f, 0.018f));
                strut.localRotation = Quaternion.LookRotation(side);
            }
            return glass;
        }

        private GameObject BuildBrainContents(Transform root)
        {
            // Copying the root's layer keeps the specimen on the same render and culling layer as
            // the model it sits in. SetParent with false keeps the local placement.
            GameObject brain = new GameObject("Brain specimen");
            brain.layer = root.gameObject.layer;
            brain.transform.SetParent(root, false);
            Material tissue = WornFinish(new Color32(167, 95, 108, 255), new Color32(224, 155, 157, 255), 157);
            // side takes only −1 and +1, giving two mirrored hemispheres at x = ±0.032.
            for (int side = -1; side <= 1; side += 2)
            {
                Part("Folded brain hemisphere", brain.transform, sphere, tissue,
                     new Vector3(side * 0.032f, 0.007f, 0f), new Vector3(0.074f, 0.092f, 0.126f));
                for (int fold = 0; fold < 6; fold++)
                {
                    // Six folds at 60° steps around each hemisphere. Fold 0 sits at y = 0.044, z =
                    // 0, and fold 3 at y = −0.024.
                    float angle = fold * Mathf.PI / 3f;
                    Vector3 position = new Vector3(side * 0.043f, Mathf.Cos(angle) * 0.034f + 0.01f,
                                                   Mathf.Sin(angle) * 0.042f);
                    Transform ridge = Part("Cortical fold", brain.transform, sphere, tissue, position,
                                           new Vector3(0.05f, 0.032f, 0.041f));
                    ridge.localRotation = Quaternion.Euler(fold * 24f, side * 18f, 0f);
                }
            }
            return brain;
        }

        /// <summary>
        /// gear must not be null, because both LiveContents and SyringePlunger are assigned on it.
        /// The reagent and plunger are kept as references so they can be changed after building.
        /// </summary>
        private Transform SyringeModel(Transform root, Material label, CrewGear gear)
        {
            Transform shell = Part("Injector steel jacket", root, gearRing, gearMetal,
                                   Vector3.back * 0.035f, new Vector3(0.091f, 0.091f, 0.18f));
            Part("Glass ampoule", root, gearTube, GadgetGlass(new Color(0.56f, 0.75f, 0.44f, 0.24f)), Vector3.zero,
                 new Vector3(0.076f, 0.076f, 0.175f));
            gear.LiveContents = Part("Lime reagent", root, gearTube, Finish(new Color(0.47f, 0.76f, 0.19f), true),
                                     Vector3.forward * 0.018f,
                                     new Vector3(0.059f, 0.059f, 0.117f));
            Part("Yellow tip cover", root, gearTube, gearYellow, Vector3.forward * 0.111f,
                 new Vector3(0.061f, 0.061f, 0.068f));
            // The piston and pad are grouped under one transform, so moving SyringePlunger moves
            // both together.
            gear.SyringePlunger = GearModelGroup(root, "Moving plunger");
            Part("Thumb piston", gear.SyringePlunger, gearTube, gearSilver, Vector3.back * 0.146f,
                 new Vector3(0.034f, 0.034f, 0.102f));
            Part("Piston pad", gear.SyringePlunger, gearBox, gearRubber, Vector3.back * 0.201f,
                 new Vector3(0.09f, 0.045f, 0.025f));
            Part("Finger flange", root, gearBox, gearMetal, Vector3.back * 0.103f,
                 new Vector3(0.137f, 0.021f, 0.031f));
            Transform bracket = Part("Reagent bracket", root, gearBox, gearMetal,
                                     new Vector3(0f, 0.043f, -0.008f), new Vector3(0.073f, 0.008f, 0.143f));
            // The label is placed from the bracket's position, 0.005 above it, giving (0, 0.048,
            // −0.008).
            Panel(root, "Injector stock label", label, bracket.localPosition + Vector3.up * 0.005f,
                  0.071f, 0.133f);
            return shell;
        }

        private Transform FriendSpawnerModel(Transform root, Material label)
        {
            Material rescueOrange = WornFinish(new Color32(159, 74, 42, 255), new Color32(192, 141, 97, 255),
                                               158);
            Material statusGreen = Finish(new Color(0.27f, 0.67f, 0.53f), true);
            Transform transponder = Part("Rescue transponder", root, gearBox, rescueOrange, Vector3.zero,
                                         new Vector3(0.19f, 0.102f, 0.228f));
            Part("Gasketed battery tray", root, gearBox, gearRubber, Vector3.down * 0.047f,
                 new Vector3(0.176f, 0.027f, 0.214f));
            Part("Status display", root, gearBox, gearMetal, new Vector3(-0.019f, 0.054f, 0.035f),
                 new Vector3(0.117f, 0.018f, 0.073f));
            Transform actives = new GameObject("Signal lights").transform;
            actives.gameObject.layer = root.gameObject.layer;
            actives.SetParent(root, false);
            // Five status lights along x from −0.058 to 0.018 in steps of 0.019.
            for (int index = 0; index < 5; index++)
                Part("Status light", actives, gearBox, statusGreen,
                     new Vector3(-0.058f + index * 0.019f, 0.065f, 0.033f), new Vector3(0.01f, 0.005f, 0.031f));
            Cylinder(root, "Arm button", gearYellow, new Vector3(0.064f, 0.068f, 0.032f), 0.037f, 0.02f, false);
            Part("Stub antenna", root, gearTube, gearRubber, new Vector3(0.063f, 0f, 0.155f),
                 new Vector3(0.03f, 0.03f, 0.103f));
            Part("Antenna tip", root, sphere, gearSilver, new Vector3(0.063f, 0f, 0.207f),
                 Vector3.one * 0.026f);
            Panel(root, "Rescue dispatch label", label, new Vector3(0f, 0.052f, -0.049f), 0.168f, 0.092f);
            return transponder;
        }

        private Transform SmileCannonModel(Transform root, Material label)
        {
            // Every barrel part shares the axis height y = 0.083, so the parts line up along z.
            Transform barrel = Part("Launcher tube", root, gearTube, gearYellow, new Vector3(0f, 0.083f, 0.024f),
                                    new Vector3(0.175f, 0.175f, 0.736f));
            Part("Pressure housing", root, gearTube, gearMetal, new Vector3(0f, 0.083f, -0.227f),
                 new Vector3(0.193f, 0.193f, 0.216f));
            Part("Rear vent", root, gearRing, gearRubber, new Vector3(0f, 0.083f, -0.356f),
                 new Vector3(0.224f, 0.224f, 0.098f));
            Part("Rear grille", root, gearTube, gearMetal, new Vector3(0f, 0.083f, -0.382f),
                 new Vector3(0.142f, 0.142f, 0.022f));
            // Five slots at x = −0.044..0.044 across the rear grille.
            for (int slot = -2; slot <= 2; slot++)
                Part("Vent slots", root, gearBox, gearRubber, new Vector3(0.022f * slot, 0.083f, -0.394f),
                     new Vector3(0.009f, 0.082f, 0.005f));
            Part("Front collar", root, gearTube, gearMetal, new Vector3(0f, 0.083f, 0.362f),
                 new Vector3(0.197f, 0.197f, 0.094f));
            Part("Flared muzzle", root, gearRing, gearSilver, new Vector3(0f, 0.083f, 0.441f),
                 new Vector3(0.235f, 0.235f, 0.123f));
            Part("Dark bore", root, gearTube, gearRubber, new Vector3(0f, 0.083f, 0.409f),
                 new Vector3(0.149f, 0.149f, 0.018f));
            // Bands at z = −0.064, 0.086 and 0.236.
            for (int band = 0; band < 3; band++)
                Part("Reinforcing band", root, gearTube, gearMetal, new Vector3(0f, 0.083f, -0.064f + band * 0.15f),
                     new Vector3(0.184f, 0.184f, 0.023f));
            Transform stock = Part("Rubber shoulder rest", root, gearBox, gearRubber, new Vector3(0f, -0.034f, -0.266f),
                                   new Vector3(0.111f, 0.052f, 0.209f));
            stock.localRotation = Quaternion.Euler(-5f, 0f, 0f);
            Part("Trigger unit", root, gearBox, gearMetal, new Vector3(0f, -0.019f, -0.133f),
                 new Vector3(0.09f, 0.062f, 0.138f));
            // The grip position comes from SmileCannonPose.GripCenter, so the model and any use of
            // that value agree on where the grip sits.
            Transform grip = Part("Firing grip", root, gearBox, gearRubber, SmileCannonPose.GripCenter,
                                  new Vector3(0.046f, 0.101f, 0.059f));
            grip.localRotation = Quaternion.Euler(11f, 0f, 0f);
            Transform guard = Part("Trigger guard", root, gearRing, gearMetal, new Vector3(0f, -0.045f, -0.075f),
                                   new Vector3(0.091f, 0.058f, 0.022f));
            guard.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Part("Trigger", root, gearBox, gearSilver, new Vector3(0f, -0.045f, -0.09f),
                 new Vector3(0.016f, 0.034f, 0.012f));
            Transform support = Part("Foregrip", root, gearTube, gearRubber, SmileCannonPose.SupportCenter,
                                     new Vector3(0.045f, 0.048f, 0.12f));
            support.localRotation = Quaternion.Euler(90f, 0f, -32f);
            Part("Sight rail", root, gearBox, gearMetal, new Vector3(0f, 0.173f, 0.042f),
                 new Vector3(0.041f, 0.023f, 0.317f));
            Part("Front sight", root, gearBox, gearPaper, new Vector3(0f, 0.199f, 0.251f),
                 new Vector3(0.018f, 0.024f, 0.021f));
            // Runs for each side, −1 and +1, mirroring the rear sights, badge mounts and labels.
            // Each label is turned 90° the opposite way from the other.
            for (int side = -1; side <= 1; side += 2)
            {
                Part("Rear sight", root, gearBox, gearMetal, new Vector3(side * 0.02f, 0.191f, -0.098f),
                     new Vector3(0.014f, 0.028f, 0.043f));
                Part("Badge mount", root, gearBox, gearMetal, new Vector3(side * 0.084f, 0.083f, 0.163f),
                     new Vector3(0.037f, 0.097f, 0.208f));
                Transform badge = Part("Smile Cannon label", root, gearQuad, label,
                                       new Vector3(side * 0.103f, 0.083f, 0.163f),
                                       new Vector3(0.197f, 0.084f, 1f));
                badge.localRotation = Quaternion.Euler(0f, -90f * side, 0f);
            }
            Transform face = new GameObject("Smiley cartridge").transform;
            face.gameObject.layer = root.gameObject.layer;
            face.SetParent(root, false);
            face.localPosition = new Vector3(0f, 0.083f, 0.466f);
            Part("Cartridge face", face, gearTube, gearYellow, Vector3.zero, new Vector3(0.133f, 0.133f, 0.029f));
            for (int side = -1; side <= 1; side += 2)
                Part("Smiley eye", face, sphere, gearRubber, new Vector3(side * 0.021f, 0.018f, 0.015f),
                     new Vector3(0.016f, 0.023f, 0.004f));
            // The smile follows y = −0.022 + 17x². The centre sits at −0.022, and the ends at
            // index ±4 (x = ±0.03) rise to about −0.0067, so the curve bends upward.
            for (int index = -4; index <= 4; index++)
            {
                float x = index * 0.0075f;
                Part("Smiley curve", face, sphere, gearRubber, new Vector3(x, -0.022f + x * x * 17f, 0.015f),
                     new Vector3(0.013f, 0.01f, 0.005f));
            }
            return barrel;
        }

        /// <summary>
        /// The tint's alpha becomes visible only because the surface is switched to transparent.
        /// ValidateMaterial then updates the HDRP keywords and passes for the changed settings.
        /// </summary>
        private static Material GadgetGlass(Color tint)
        {
            Material material = Finish(tint, false);
            HDMaterial.SetSurfaceType(material, true);
            HDMaterial.SetAlphaClipping(material, false);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.83f);
            HDMaterial.ValidateMaterial(material);
            return material;
        }

        /// <summary>
        /// Draws from the forms of the current level's enemies, and falls back to every loaded
        /// EnemyType when there is no level, no enemy list or no usable form. It returns 0 when
        /// none exists.
        /// </summary>
        private int ChooseMorph()
        {
            int[] forms = round.currentLevel?.Enemies?
                .Select(entry => FormOf(entry.enemyType))
                .Where(form => form > 0)
                .Distinct()
                .ToArray();
            if (forms == null || forms.Length == 0)
            {
                forms = Resources.FindObjectsOfTypeAll<EnemyType>()
                                 .Select(FormOf)
                                 .Where(form => form > 0)
                                 .Distinct()
                                 .ToArray();
            }
            return forms.Length == 0 ? 0 : forms[itemRandom.Next(forms.Length)];
        }

        /// <summary>
        /// Prefers the current level's EnemyType for the form, so the level's own asset is used
        /// when present. Otherwise it takes the first loaded match, and returns null for
        /// non-positive forms or when nothing matches.
        /// </summary>
        private EnemyType MorphType(int form)
        {
            if (form <= 0) return null;
            EnemyType exact = round?.currentLevel?.Enemies?
                .FirstOrDefault(entry => FormOf(entry.enemyType) == form)?.enemyType;
            return exact ? exact : Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(entry => FormOf(entry) == form);
        }
    }
}
