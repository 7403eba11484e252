/*
 * Registers the plugin's crew items by cloning a base-game metal-sheet prop into a network prefab,
 * then adds item data, a built-in model and synthesized sounds to each clone. It also runs the
 * per-frame logic for the crew utilities and the inflatable decoy. RegisterItems builds the wand
 * first and then calls the other registration helpers, passing each the same source Item. The
 * utility tick, reset and snapshot methods share the armed-recorder, swap-request and
 * insured-scrap state. The decoy code keeps Employee decoys keyed by source object id, plus a map
 * of enemies drawn to one; LateUpdate steers those enemies and restores their earlier navigation
 * when a pursuit ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using GameNetcodeStuff;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PrzedmiotyKompanii {
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin {
        /// <summary>
        /// Runs only once, because a non-null wand field makes repeat calls return early. It
        /// searches every loaded Item asset, including ones not in a scene, for the vanilla
        /// "MetalSheet" whose spawn prefab carries a PhysicsProp. If none matches, nothing is
        /// registered: neither the wand nor any of the later items.
        /// </summary>
        private void RegisterItems() {
            if (wand) return;
            Item source = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(
                item => item && item.name == "MetalSheet" && item.spawnPrefab &&
                item.spawnPrefab.GetComponent<PhysicsProp>());
            if (!source) {
                Logger.LogError("Could not find the vanilla PhysicsProp template for the wand.");
                return;
            }
            // The clone is registered as a network prefab under the WandPrefab name so Netcode can
            // spawn it on every client. Its scale is reset so it does not keep the template's
            // transform scale.
            GameObject prefab = NetworkPrefabs.CloneNetworkPrefab(source.spawnPrefab, WandPrefab);
            prefab.transform.localScale = Vector3.one;
            // Instantiate copies the Item ScriptableObject, so the edits below change only the
            // wand's data and leave the vanilla metal sheet as it was.
            wand = Instantiate(source);
            wand.name = WandPrefab;
            wand.itemName = "Fireball Wand";
            wand.spawnPrefab = prefab;
            // The wand has no shop price and spawns as scrap, with its value rolled from the 105
            // to 169 range.
            wand.creditsWorth = 0;
            wand.isScrap = true;
            wand.minValue = 105;
            wand.maxValue = 169;
            wand.itemSpawnsOnGround = true;
            wand.requiresBattery = false;
            wand.weight = 1.025f;
            wand.twoHanded = false;
            wand.twoHandedAnimation = false;
            wand.canBeGrabbedBeforeGameStart = true;
            // Turning on holdButtonUse matches the hold-to-charge tooltip set below.
            wand.holdButtonUse = true;
            wand.saveItemVariable = true;
            wand.syncUseFunction = false;
            wand.usableInSpecialAnimations = false;
            wand.verticalOffset = 0.065f;
            wand.restingRotation = Vector3.zero;
            wand.rotationOffset = new Vector3(-42.05f, 136.53f, 132.35f);
            wand.positionOffset = new Vector3(0.039f, -0.032f, 0.029f);
            // Empty variant arrays stop the template's alternate meshes and materials from being
            // applied to the wand.
            wand.meshVariants = Array.Empty<Mesh>();
            wand.materialVariants = Array.Empty<Material>();
            wand.toolTips = new[] { "Charge fireball : [Hold LMB]" };

            // The cloned PhysicsProp must point at the new Item, or it keeps reporting the metal
            // sheet's properties. IsWand compares itemProperties against wand by reference, so
            // this assignment is what identifies a held wand.
            GrabbableObject physicsItem = prefab.GetComponent<PhysicsProp>();
            physicsItem.itemProperties = wand;
            physicsItem.grabbable = true;
            prefab.tag = "PhysicsProp";
            prefab.AddComponent<CrewGear>().Kind = Gear.Wand;
            CreateWandModel(prefab);
            prefab.AddComponent<WandPose>();
            // Records the shop list's size before the registrations below run, since any of them
            // may add shop entries.
            formerShopIndex = Items.shopItems.Count;
            RegisterGear(source);
            RegisterWorldScrap(Gear.Wand, wand, 5, 5);
            RegisterEye(source);
            RegisterZombieGear(source);
            RegisterSmileCannon(source);
            RegisterFriendSpawner(source);
            RegisterFieldGear(source);
            RegisterCrewUtilities(source);
            Logger.LogInfo("Registered the Fireball Wand as expedition scrap.");
        }

        /// <summary>
        /// Compares Item assets by reference. It is false when either object is null or destroyed,
        /// because Unity objects convert to false in that case.
        /// </summary>
        private bool IsWand(GrabbableObject item) {
            return item && wand && item.itemProperties == wand;
        }

        /// <summary>
        /// Returns the held wand only when the player is alive, controlled and not
        /// speech-restricted, and the item is a spawned, unpocketed, unspent wand owned by that
        /// player's client; in every other case it returns null. If the item has no CrewGear,
        /// GearOf gives null and the item counts as not spent.
        /// </summary>
        private GrabbableObject HeldWand(PlayerControllerB player) {
            if (!player || !player.isPlayerControlled || player.isPlayerDead ||
                !player.isHoldingObject || IsSpeechRestricted(player)) return null;
            GrabbableObject held = player.currentlyHeldObjectServer;
            return !IsWand(held) || GearOf(held)?.IsSpent == true || !held.IsSpawned ||
                   held.isPocketed || held.OwnerClientId != player.actualClientId ? null : held;
        }
        #region Shift Swap and crew utilities

        private void BindCrewUtilities() {
            // Setting the key to Key.None turns the shortcut off, as the description says.
            swapAcceptKey = Config.Bind("Shift Swap", "Accept Key", Key.F4,
                "Accept a crewmate's swap request. Set to None to disable this shortcut.");
            recorderPing = GearTone("Incident Recorder chirp", 0.28f, 1380f, 910f, 0.030f);
            // If p runs from 0 to 1, the tone sweeps from 1820 to 4680 units of t-phase, and the
            // Sin(PI*p) factor fades it in and back out to silence at both ends.
            swapSound = Synth("Shift Swap transfer", 0.44f,
                (t, p, noise) => (0.26f * Mathf.Sin(t * (1820f + 2860f * p)) + noise * 0.11f) *
                                 Mathf.Sin(Mathf.PI * p));
            // A noise burst that decays by Exp(-4p) and is ramped in linearly by the Min term, so
            // the sound does not click at its start.
            insuranceStamp = Synth("Policy punch", 0.24f,
                (t, p, noise) => (noise * 0.38f + 0.18f * Mathf.Sin(t * 920f)) *
                                 Mathf.Exp(-p * 4f) * Mathf.Min(1f, p * 25f));
            insuranceArrival = GearTone("Recovered Property delivery", 0.43f, 425f, 810f, 0.12f);
        }

        private void RegisterCrewUtilities(Item source) {
            // All three utilities are built from the same metal-sheet template; each gets its own
            // tooltip and model size vector.
            AddGear(source, Gear.IncidentRecorder, "Incident Recorder", 9, 9, 44, 76,
                1.05f, false, "Arm recorder : [LMB]", new Vector3(0.19f, 0.15f, 0.26f));
            AddGear(source, Gear.ShiftSwap, "Shift Swap", 6, 6, 67, 108,
                1.04f, false, "Aim at a crewmate to request a swap : [LMB]", new Vector3(0.15f, 0.13f, 0.26f));
            AddGear(source, Gear.ScrapInsurance, "Scrap Insurance", 5, 5, 29, 53,
                1.015f, false, "Aim at loose scrap to insure it : [LMB]", new Vector3(0.16f, 0.07f, 0.24f));
        }

        private void TickCrewUtilities() {
            // While in orbit, recorder state is cleared only if something is left over, insurance
            // use is made available again, and any insurance mark is removed. The recorders tick
            // only during a landing.
            if (round.inShipPhase) {
                if (armedRecorders.Count > 0 || incidentSignals.Count > 0) ClearIncidentRecorders();
                insuranceUsed = false;
                if (markedScrap.HasValue) RemoveInsuranceMark(markedScrap.Value);
            } else {
                TickIncidentRecorders();
            }
            // Swaps and insurance tick in every phase, including orbit.
            TickShiftSwaps();
            TickInsurance();
        }

        private void ResetCrewUtilities() {
            // Clears all utility state, including swap sequencing and the recovery tray, so a
            // fresh session starts with no pending offers or marks.
            ClearIncidentRecorders();
            swapRequests.Clear();
            localSwapOffer = null;
            swapSequence = 0;
            if (markedScrap.HasValue) RemoveInsuranceMark(markedScrap.Value);
            insuranceUsed = false;
            ClearRecoveryTray();
            QueueInsuranceNotice(0);
        }

        private void SendCrewUtilitySnapshot(ulong client) {
            // Sends the current utility state to one client. Recorder data is sent only during a
            // landing, while the insurance mark and the recovery crate are replayed as gear events
            // that carry the scrap id and, for the crate, its location.
            if (!round.inShipPhase) SendRecorderSnapshot(client);
            if (markedScrap.HasValue) SendGearEvent(client, GearEvent.InsuranceMarked,
                markedScrap.Value, 0, 1, 0, Vector3.zero, Vector3.zero);
            if (recoveredScrap.HasValue) SendGearEvent(client, GearEvent.InsuranceRecovered,
                recoveredScrap.Value, 0, 1, 0, recoveryLocation, Vector3.zero);
        }

        private void DrawCrewUtilityHud() {
            PlayerControllerB player = LocalPlayer;
            // Nothing is drawn without a network manager, without a living and controlled local
            // player, or while a use menu is open.
            if (!net || !player || player.isPlayerDead || !player.isPlayerControlled || InUseMenu(player)) return;
            DrawSwapOffer();
            DrawIncidentCompass(player);
        }

        private static void DrawUtilityCard(Rect rect, string text, Color accent) {
            // Draws a dark translucent background, then a 3-pixel accent stripe on the left, then
            // the text inset by 10 pixels. GUI.color is restored at the end so later IMGUI draws
            // are not tinted.
            Color old = GUI.color;
            GUI.color = new Color(0.07f, 0.09f, 0.09f, 0.94f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = accent;
            GUI.DrawTexture(new Rect(rect.x, rect.y, 3f, rect.height), Texture2D.whiteTexture);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 4f, rect.width - 16f, rect.height - 4f), text);
            GUI.color = old;
        }

        private static string PlayerLabel(PlayerControllerB player) {
            // Angle brackets are replaced with look-alike characters so a username cannot form
            // rich-text tags in the label. A null player gives "Crewmate", and a null name gives
            // an empty string.
            return !player ? "Crewmate" : (player.playerUsername ?? "").Replace('<', '‹').Replace('>', '›');
        }

        #endregion
        #region Crew utility models, the inflatable decoy and field gear sounds

        private Transform IncidentRecorderModel(Transform root, Material label, CrewGear gear) {
            // Parts are parented under root. The shell is returned as the body, and LiveContents
            // is set to the status lamp so other code can reach that single part.
            PrepareFieldArt();
            Transform body = Part("Orange recorder shell", root, gearBox, fieldOrange, Vector3.zero, new Vector3(0.17f, 0.117f, 0.223f));
            Part("Protective bumper", root, gearBox, gearRubber, Vector3.down * 0.048f, new Vector3(0.186f, 0.039f, 0.236f));
            Part("Belt clip", root, gearBox, gearMetal, new Vector3(0f, -0.071f, 0.023f), new Vector3(0.084f, 0.019f, 0.125f));
            Panel(root, "Recorder plate", label, new Vector3(0f, 0.059f, -0.022f), 0.151f, 0.125f);
            Part("Recessed controls", root, gearBox, gearRubber, new Vector3(0f, 0.048f, 0.081f), new Vector3(0.142f, 0.021f, 0.043f));
            Cylinder(root, "Orange record key", gearYellow, new Vector3(0.033f, 0.061f, 0.079f), 0.032f, 0.014f, false);
            gear.LiveContents = Part("Tape status lamp", root, gearBox, fieldLamp, new Vector3(-0.036f, 0.062f, 0.077f), new Vector3(0.039f, 0.008f, 0.017f));
            // Four speaker slots stacked 0.011 apart, at heights 0.009, 0.020, 0.031 and 0.042.
            for (int row = 0; row < 4; row++) {
                Part("Speaker cutout", root, gearBox, gearRubber, new Vector3(0.086f, 0.009f + row * 0.011f, 0.002f), new Vector3(0.004f, 0.005f, 0.098f));
            }
            return body;
        }

        private Transform ShiftSwapModel(Transform root, Material label, CrewGear gear) {
            PrepareFieldArt();
            // The null check means the two materials are built once and reused by every later
            // Shift Swap model.
            if (!swapEnamel) {
                // These two materials are created only when the Shift Swap model is first built.
                swapEnamel = WornFinish(new Color32(40, 84, 86, 255), new Color32(91, 139, 130, 255), 173);
                swapGreen = Finish(new Color(0.26f, 0.86f, 0.68f), true);
            }
            Transform body = Part("Portable swap housing", root, gearBox, swapEnamel, Vector3.zero, new Vector3(0.128f, 0.071f, 0.214f));
            Part("Insulated grip", root, gearBox, gearRubber, new Vector3(0f, -0.035f, -0.032f), new Vector3(0.143f, 0.026f, 0.142f));
            Part("Transponder face", root, gearBox, gearSilver, new Vector3(0f, 0.022f, 0.106f), new Vector3(0.128f, 0.087f, 0.042f));
            Panel(root, "Shift Swap transfer instructions", label, new Vector3(0f, 0.037f, -0.044f), 0.115f, 0.099f);
            // LiveContents is a group node here rather than a single part. Both green indicators
            // are parented to it, so acting on the group affects them together, while the dials
            // stay under root.
            gear.LiveContents = GearModelGroup(root, "Ready indicators");
            // Side takes only the values -1 and 1, which mirrors each dial and indicator across
            // the x axis, for example a dial at x = -0.035 and one at x = +0.035.
            for (int side = -1; side <= 1; side += 2) {
                Cylinder(root, "Channel dial", gearMetal, new Vector3(0.035f * side, 0.048f, 0.039f), 0.039f, 0.028f, false);
                Part("Channel indicator", gear.LiveContents, gearBox, swapGreen, new Vector3(0.036f * side, 0.066f, 0.107f), new Vector3(0.037f, 0.010f, 0.019f));
            }
            return body;
        }

        private Transform InsuranceModel(Transform root, Material label, CrewGear gear) {
            PrepareFieldArt();
            Transform body = Part("Manila claims folio", root, gearBox, gearPaper, Vector3.zero, new Vector3(0.155f, 0.037f, 0.216f));
            Part("Cloth-bound spine", root, gearBox, fieldOlive, Vector3.back * 0.104f, new Vector3(0.159f, 0.044f, 0.026f));
            Part("Exposed claim forms", root, gearBox, gearSilver, new Vector3(0f, 0.006f, 0.037f), new Vector3(0.147f, 0.018f, 0.145f));
            Panel(root, "Insurance policy stamp", label, new Vector3(0f, 0.021f, -0.012f), 0.149f, 0.144f);
            // The detachable seal becomes LiveContents for the insurance item.
            gear.LiveContents = Part("Detachable seal", root, gearBox, gearYellow,
                new Vector3(0.018f, 0.029f, 0.078f), new Vector3(0.106f, 0.009f, 0.048f));
            Part("Brass seal clasp", root, gearBox, gearSilver, new Vector3(0.055f, 0.027f, -0.092f), new Vector3(0.044f, 0.009f, 0.032f));
            return body;
        }

        private void BuildRecoveryCrate(Transform tray) {
            // Builds a base, two sides at x = ±0.294 and two ends at z = ±0.248. Each end gets
            // five warning bands at x = -0.416 to 0.416 in steps of 0.104, making ten bands in
            // total.
            PrepareFieldArt();
            Part("Recovered Property base", tray, gearBox, gearRubber, new Vector3(0f, 0.021f, 0f), new Vector3(0.62f, 0.042f, 0.52f));
            for (int side = -1; side <= 1; side += 2) {
                Part("Recovered Property side", tray, gearBox, fieldOlive, new Vector3(side * 0.294f, 0.076f, 0f), new Vector3(0.033f, 0.108f, 0.51f));
                Part("Recovered Property end", tray, gearBox, fieldOlive, new Vector3(0f, 0.064f, side * 0.248f), new Vector3(0.554f, 0.083f, 0.032f));
                for (int band = -2; band <= 2; band++)
                    Part("Recovery crate warning band", tray, gearBox, gearYellow, new Vector3(band * 0.104f, 0.074f, side * 0.267f), new Vector3(0.051f, 0.027f, 0.008f));
            }
            Panel(tray, "Recovery slip", FieldLabel(Gear.ScrapInsurance), new Vector3(-0.208f, 0.047f, -0.155f), 0.16f, 0.112f);
        }

        private void DeployEmployee(PlayerControllerB player, GrabbableObject canister) {
            // The facing is flattened to horizontal. The code tries the floor 0.47 m behind the
            // player first, then directly under the player. If both fail, the client gets
            // notification 34 and the canister is not used up.
            if (!CanDeployFieldGear(player)) return;
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            Vector3 origin = player.transform.position;
            if (!TryFieldFloor(origin - forward * 0.47f, 0.55f, 1.1f, out RaycastHit hit) &&
                !TryFieldFloor(origin, 0.55f, 1.1f, out hit)) {
                NotifyGear(player.actualClientId, 34);
                return;
            }
            // The canister is marked spent before the event goes out. The event carries the
            // canister id as its key, 0 or 1 for inside or outside the factory, the floor hit
            // point and the flattened facing.
            MarkGearSpent(canister);
            PublishGear(GearEvent.DecoyPlaced, canister.NetworkObjectId, 0, 0,
                player.isInsideFactory ? 0 : 1, hit.point, forward);
        }

        private void ShowEmployee(ulong source, Vector3 point, Vector3 facing, float elapsed, bool outside) {
            // Ignores the event in orbit, after the decoy's lifetime has passed, when the same
            // source already has a decoy, or when facing is not a unit vector. That last case
            // covers a player looking straight up, whose flattened forward normalizes to zero.
            if (round.inShipPhase || elapsed >= EmployeeLifetime || employees.ContainsKey(source) || !UnitVector(facing)) return;
            PrepareFieldArt();
            // Started is backdated by elapsed so every client measures age from the same server
            // moment. NextPulse skips the pulses already missed; with elapsed at 0, the first call
            // is due at InflateSeconds.
            Employee employee = new Employee {
                Point = point, Facing = facing, Outside = outside,
                Started = net.ServerTime.Time - elapsed,
                NextPulse = InflateSeconds + Mathf.Floor(elapsed / EmployeePulseSeconds) * EmployeePulseSeconds
            };
            employee.Root = CreateFieldModel("Employee of the Month", point + Vector3.up * 0.018f,
                Quaternion.LookRotation(facing), false);
            employee.Inflatable = BuildInflatableEmployee(employee.Root, out employee.LeftArm, out employee.RightArm);
            PoseEmployee(employee, elapsed);
            employees.Add(source, employee);
            // The inflation sound plays only for a decoy that is practically new, so a client
            // catching up on an older decoy does not hear it.
            if (elapsed <= 0.05f) PlayOneShot(decoyInflate, point, 0.64f, 15f, 1f);
        }

        private void TickEmployeeVisuals(double now) {
            // Age is taken from server time so every client poses the decoy alike. At 14.52 s the
            // model is destroyed, and its key is removed after the loop because a Dictionary
            // cannot change while it is being enumerated.
            foreach (KeyValuePair<ulong, Employee> item in employees) {
                Employee employee = item.Value;
                float age = (float)(now - employee.Started);
                if (age >= 14.52f) {
                    Destroy(employee.Root.gameObject);
                    expiredEmployees.Add(item.Key);
                    continue;
                }
                PoseEmployee(employee, age);
                // Once the lifetime is reached, the deflation sound plays a single time, guarded
                // by PlayedDeflation, and pulses stop.
                if (age >= EmployeeLifetime) {
                    if (!employee.PlayedDeflation) PlayOneShot(decoyDeflate, employee.Point, 0.51f, 14f, 1f);
                    employee.PlayedDeflation = true;
                } else if (age >= employee.NextPulse) {
                    // NextPulse moves forward by one period per frame, so a long frame yields at
                    // most one call.
                    employee.NextPulse += EmployeePulseSeconds;
                    Vector3 mouth = employee.Point + Vector3.up * 1.35f;
                    PlayOneShot(decoyCall, mouth, 0.84f, 24f, 1f);
                    // Only the server raises the game noise, so enemies receive one noise per
                    // pulse rather than one per client. The count passed rises by one with each
                    // pulse.
                    if (net.IsServer && RoundManager.Instance)
                        RoundManager.Instance.PlayAudibleNoise(mouth, 21f, 1f,
                            Mathf.FloorToInt(age / EmployeePulseSeconds), false, 5);
                }
            }
            foreach (ulong key in expiredEmployees) employees.Remove(key);
            expiredEmployees.Clear();
        }

        private static void PoseEmployee(Employee employee, float age) {
            // fill eases from 0.04 to 1 over InflateSeconds. empty stays at 1 until the lifetime
            // ends, because a negative ratio clamps to 0, and then eases down to 0.035 over
            // DeflateSeconds.
            float fill = Mathf.SmoothStep(0.04f, 1f, Mathf.Clamp01(age / InflateSeconds));
            float empty = Mathf.SmoothStep(1f, 0.035f, Mathf.Clamp01((age - EmployeeLifetime) / DeflateSeconds));
            float flutter = Mathf.Sin(age * 9f);
            // Height shrinks with fill times empty, and depth narrows toward 0.74 of full as empty
            // falls. Width flutters by ±2.5%, so at age 0 the model is about 4% of full size.
            employee.Inflatable.localScale = new Vector3(
                fill * (1f + flutter * 0.025f), fill * empty, fill * Mathf.Lerp(0.74f, 1f, empty));
            employee.Inflatable.localRotation = Quaternion.Euler(
                Mathf.Sin(age * 5f) * 5f, Mathf.Sin(age * 3.8f) * 12f, flutter * 6f);
            employee.LeftArm.localRotation = Quaternion.Euler(0f, -12f, 30f + 43f * flutter);
            employee.RightArm.localRotation = Quaternion.Euler(0f, 17f, -36f + 38f * Mathf.Sin(age * 8f + 1f));
        }

        private bool EmployeeActive(Employee employee, double now) {
            // A decoy counts as active for 14.0 s, a little before the 14.52 s visual removal, so
            // enemies are released while it is still deflating.
            return employee.Root && now - employee.Started < 14.0;
        }

        private static bool EnemyCanFollowEmployee(EnemyAI enemy) {
            // Only the owning instance steers an enemy. The enemy must also be alive, not in an
            // animation, unstunned, outside the ship, and on an enabled NavMesh agent that is not
            // on an off-mesh link.
            return enemy && enemy.IsOwner && !enemy.isEnemyDead && !enemy.inSpecialAnimation &&
                   enemy.stunNormalizedTimer <= 0f && !enemy.isInsidePlayerShip && enemy.agent &&
                   enemy.agent.enabled && enemy.agent.isOnNavMesh && !enemy.agent.isOnOffMeshLink;
        }

        private void LateUpdate() {
            // Returns at once when there are no decoys and no pursuits. Otherwise, every 0.22 s of
            // server time it looks for a decoy for each eligible enemy that is not already
            // pursuing one.
            if (!net || !round || (employees.Count == 0 && employeePursuits.Count == 0)) return;
            double now = net.ServerTime.Time;
            if (now >= nextEmployeeScan && RoundManager.Instance) {
                nextEmployeeScan = now + 0.22f;
                foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies) {
                    if (EnemyCanFollowEmployee(enemy) && !employeePursuits.ContainsKey(enemy))
                        FindEmployeeFor(enemy, now);
                }
            }

            foreach (KeyValuePair<EnemyAI, EmployeePursuit> item in employeePursuits) {
                EnemyAI enemy = item.Key;
                EmployeePursuit pursuit = item.Value;
                // A pursuit ends when the enemy can no longer follow, the decoy is no longer
                // active, or the enemy and decoy are on different sides of the factory. Released
                // enemies are removed after the loop.
                if (!EnemyCanFollowEmployee(enemy) || !EmployeeActive(pursuit.Decoy, now) ||
                    enemy.isOutside != pursuit.Decoy.Outside) {
                    ReleaseEmployeePursuit(enemy, pursuit);
                    releasedEnemies.Add(enemy);
                    continue;
                }
                // The game's enemy logic recalculates normal targets during Update;
                // reapplying here keeps each agent on the decoy it chose.
                enemy.movingTowardsTargetPlayer = false;
                enemy.moveTowardsDestination = true;
                enemy.destination = pursuit.Destination;
                // The agent is re-pathed only when its destination has drifted more than 0.5 m
                // (0.25 squared) and it is not stopped, which avoids recalculating the path every
                // frame.
                if (!enemy.agent.isStopped && (enemy.agent.destination - pursuit.Destination).sqrMagnitude > 0.25f)
                    enemy.agent.SetDestination(pursuit.Destination);
            }
            foreach (EnemyAI enemy in releasedEnemies) employeePursuits.Remove(enemy);
            releasedEnemies.Clear();
        }

        private void FindEmployeeFor(EnemyAI enemy, double now) {
            // Without an eye transform, the enemy's position plus one metre up is used as the eye,
            // with the enemy's forward as its gaze.
            Vector3 eye = enemy.eye ? enemy.eye.position : enemy.transform.position + Vector3.up;
            Vector3 gaze = enemy.eye ? enemy.eye.forward : enemy.transform.forward;
            Employee best = null;
            Vector3 bestPoint = default;
            // Distances are compared squared, starting at 28 m. Because bestDistance shrinks each
            // time a decoy qualifies, the closest qualifying decoy wins.
            float bestDistance = 28f * 28f;
            foreach (Employee employee in employees.Values) {
                // Skips inactive decoys, decoys younger than 0.12 s, and decoys on the other side
                // of the factory from the enemy.
                if (!EmployeeActive(employee, now) || now - employee.Started < 0.12f || employee.Outside != enemy.isOutside) continue;
                Vector3 mouth = employee.Point + Vector3.up * 1.35f;
                Vector3 offset = mouth - eye;
                float distanceSqr = offset.sqrMagnitude;
                if (distanceSqr >= bestDistance) continue;
                bool blocked = Physics.Linecast(eye, mouth, FieldGeometryMask, QueryTriggerInteraction.Ignore);
                // Sight needs a clear line, and either closeness (under about 3.46 m, since 12 is
                // the squared limit) or the decoy lying within 65 degrees of the gaze.
                // MouthDogAI never notices a decoy by sight.
                bool seen = !(enemy is MouthDogAI) && !blocked &&
                            (distanceSqr < 12f || Vector3.Angle(gaze, offset) < 65f);
                // Hearing reaches 9 m through geometry and 20 m in the open, and only for enemy
                // types that override DetectNoise. For example, an unblocked decoy 15 m away is
                // heard (225 ≤ 400), but a blocked one at that distance is not.
                bool heard = distanceSqr <= (blocked ? 9f * 9f : 20f * 20f) && RespondsToNoise(enemy);
                if (!seen && !heard) continue;
                // The decoy point is snapped to the enemy's NavMesh areas. The decoy is rejected
                // if no nearby point exists, or if geometry lies between the decoy and the snapped
                // point.
                if (!NavMesh.SamplePosition(employee.Point, out NavMeshHit sample, 1.45f, enemy.agent.areaMask) ||
                    Physics.Linecast(employee.Point + Vector3.up * 0.35f,
                                     sample.position + Vector3.up * 0.35f,
                                     FieldGeometryMask, QueryTriggerInteraction.Ignore)) continue;
                // A single NavMeshPath is created lazily and reused for every check. Only a
                // complete path counts.
                employeePath ??= new NavMeshPath();
                if (!enemy.agent.CalculatePath(sample.position, employeePath) ||
                    employeePath.status != NavMeshPathStatus.PathComplete) continue;
                best = employee;
                bestPoint = sample.position;
                bestDistance = distanceSqr;
            }
            if (best == null) return;
            // The enemy's previous destination and chase flags are stored so
            // ReleaseEmployeePursuit can restore them later.
            employeePursuits.Add(enemy, new EmployeePursuit {
                Decoy = best, Destination = bestPoint,
                PreviousDestination = enemy.destination,
                PreviousChase = enemy.movingTowardsTargetPlayer,
                PreviousMove = enemy.moveTowardsDestination
            });
        }

        private bool RespondsToNoise(EnemyAI enemy) {
            Type type = enemy.GetType();
            // Reflection runs once per enemy type, and the result is cached. A type counts as
            // hearing only if the public DetectNoise(Vector3, float, int, int) it exposes is
            // declared below EnemyAI, meaning the type overrides it.
            if (!enemyHearsEmployee.TryGetValue(type, out bool hears)) {
                MethodInfo method = type.GetMethod("DetectNoise",
                    new[] { typeof(Vector3), typeof(float), typeof(int), typeof(int) });
                hears = method != null && method.DeclaringType != typeof(EnemyAI);
                enemyHearsEmployee.Add(type, hears);
            }
            return hears;
        }

        private static void ReleaseEmployeePursuit(EnemyAI enemy, EmployeePursuit pursuit) {
            // Restores nothing if the game has already retargeted the enemy, meaning its
            // destination is no longer the decoy's or it is chasing a player, so the game's newer
            // choice is kept. The chase flag comes back only if the target player is still alive.
            if (!enemy || !enemy.IsOwner || enemy.isEnemyDead || enemy.inSpecialAnimation ||
                enemy.destination != pursuit.Destination || enemy.movingTowardsTargetPlayer) return;
            enemy.movingTowardsTargetPlayer = pursuit.PreviousChase && enemy.targetPlayer &&
                                              !enemy.targetPlayer.isPlayerDead;
            enemy.moveTowardsDestination = pursuit.PreviousMove;
            enemy.destination = pursuit.PreviousDestination;
            if (!enemy.agent || !enemy.agent.enabled || !enemy.agent.isOnNavMesh || enemy.agent.isOnOffMeshLink) return;
            // When the restored state is heading to a destination, the agent is sent back there;
            // otherwise its path is cleared.
            if (!enemy.movingTowardsTargetPlayer && pursuit.PreviousMove)
                enemy.agent.SetDestination(pursuit.PreviousDestination);
            else enemy.agent.ResetPath();
        }

        private void ResetEmployees() {
            // Every pursuit is released before the maps are cleared, so enemies get their earlier
            // navigation back. Resetting the scan time lets the next decoy be noticed at once.
            foreach (Employee employee in employees.Values)
                if (employee.Root) Destroy(employee.Root.gameObject);
            employees.Clear();
            foreach (KeyValuePair<EnemyAI, EmployeePursuit> item in employeePursuits)
                ReleaseEmployeePursuit(item.Key, item.Value);
            employeePursuits.Clear();
            releasedEnemies.Clear();
            expiredEmployees.Clear();
            nextEmployeeScan = 0.0;
        }

        private void LoadFieldGearSounds() {
            // Each clip is synthesized from a function of t, p and noise. The ratchet repeats a
            // decaying click at a rate that rises with p.
            bridgeOpening = Synth("Pocket Bridge ratchet", 1.25f, (t, p, noise) =>
                noise * 0.40f * Mathf.Pow(1f - Mathf.Repeat(t * (13f + p * 10f), 1f), 7f) * Mathf.Sin(Mathf.PI * p) +
                0.12f * Mathf.Sin(t * 2150f) * (1f - p));
            bridgeImpact = Synth("Pocket Bridge landing", 0.48f, (t, p, noise) =>
                (noise * 0.39f + 0.30f * Mathf.Sin(t * 435f) + 0.18f * Mathf.Sin(t * 170f)) * Mathf.Exp(-t * 13f));
            clampLatch = Synth("Fuse Clamp latch", 0.40f, (t, p, noise) =>
                0.44f * noise * (Mathf.Exp(-t * 55f) + Mathf.Exp(-Mathf.Abs(t - 0.16f) * 65f)) +
                0.16f * Mathf.Sin(t * 1450f) * Mathf.Exp(-t * 8f));
            decoyInflate = Synth("Employee inflation", 0.27f, (t, p, noise) =>
                (noise * 0.44f + Mathf.Sin(t * (2300f + p * 740f)) * 0.12f) * (1f - p));
            // The horn wobbles in pitch through two sine terms and adds harmonics near 2 and 3
            // times its base. The gate opens over the first twentieth of p and then follows a sine
            // swell.
            decoyCall = Synth("Employee horn", 0.60f, (t, p, noise) => {
                float vibrato = t * (2160f + 290f * Mathf.Sin(t * 24f)) + 19f * Mathf.Sin(t * 47f);
                float gate = Mathf.Min(p * 20f, 1f) * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(p * Mathf.PI)), 1.2f);
                return (0.27f * Mathf.Sin(vibrato) + 0.15f * Mathf.Sin(vibrato * 1.99f) +
                        0.08f * Mathf.Sin(vibrato * 3.08f) + noise * 0.07f) * gate;
            });
            // The pitch falls from 1880 toward 780 as p goes from 0 to 1, while the amplitude
            // falls as (1 - p) squared.
            decoyDeflate = Synth("Employee deflates", 0.60f, (t, p, noise) =>
                (noise * 0.35f + 0.17f * Mathf.Sin(t * (1880f - p * 1100f))) * (1f - p) * (1f - p));
        }

        private bool CanDeployFieldGear(PlayerControllerB player) {
            // Deployment is allowed only when the ship has landed, is not in orbit or leaving, and
            // the player is outside both the ship room and the elevator. Otherwise notification 35
            // goes to that client.
            if (round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving &&
                !player.isInHangarShipRoom && !player.isInElevator) return true;
            NotifyGear(player.actualClientId, 35);
            return false;
        }

        /// <summary>
        /// Combines the game's collider and room layers with this plugin's own placement layers for
        /// line and floor tests.
        /// </summary>
        private int FieldGeometryMask => round.collidersAndRoomMaskAndDefault | fieldPlacementLayers;

        private Vector3 FieldEye(PlayerControllerB player) {
            Vector3 feet = player.transform.position;
            // Uses the camera position unless there is no camera or it sits more than 2.5 m (6.25
            // squared) from the feet. In those cases the eye falls back to the feet plus
            // 1.45 m upward.
            Vector3 eye = player.gameplayCamera ? player.gameplayCamera.transform.position : feet + Vector3.up * 1.45f;
            return (eye - feet).sqrMagnitude <= 6.25f ? eye : feet + Vector3.up * 1.45f;
        }
        #endregion
    }
}
