/*
 * Runs several host-driven gear systems on one plugin instance. Config values are bound first, and
 * RegisterWorldScrap fills worldScrap and bonusWeights, which the once-per-round bonus roll reads
 * when it appends spawned items to the round's scrap arrays. A swap offer is stored on the server
 * keyed by its receiver and shown on that client; the receiver's accept key sends input back, and
 * AcceptShiftSwap either closes the offer with a notice or publishes both destinations. Smile
 * shots are queued by FireSmile and traced each frame only on the server; hits publish timed marks
 * into enemySmiles and playerSmiles, which CanSmileEnemyAttack consults before an enemy may
 * attack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Random = System.Random;

namespace PrzedmiotyKompanii {
public sealed partial class CompanyItemsPlugin : BaseUnityPlugin {
    /// <summary>
    /// The item is moved only while a move is pending and it is outside the ship room; the tray is
    /// built only if the item then rests near the recovery point.
    /// </summary>
    void BuildRecoveryTrayFor(GrabbableObject item, bool playSound) {
        var ship = round.elevatorTransform; var target = ship.TransformPoint(recoveryLocation);
        if (pendingRecoveryMove && !item.isInShipRoom) {
            // The item is lifted by its vertical offset, at least .05, plus .03; for an offset of
            // .2 it sits .23 above the target.
            var position = target + Vector3.up * (Mathf.Max(.05f, item.itemProperties.verticalOffset) + .03f);
            item.parentObject = null; item.transform.SetParent(ship, true);
            item.transform.SetPositionAndRotation(position, Quaternion.Euler(item.itemProperties.restingRotation));
            item.isInFactory = false; item.isInElevator = item.isInShipRoom = true;
            // Floor target and fall start are set to the same ship-local point, and with fallTime
            // 1 and the ground flags set, the item is treated as already landed rather than
            // dropping.
            item.targetFloorPosition = item.startFallingPosition = ship.InverseTransformPoint(position);
            item.fallTime = 1f; item.hasHitGround = item.reachedFloorTarget = true; item.EnablePhysics(true);
            round.currentShipItemCount++;
            // Scrap kept from earlier rounds is not counted again toward the level's collected
            // value.
            if (!item.scrapPersistedThroughRounds && RoundManager.Instance) {
                RoundManager.Instance.scrapCollectedInLevel += item.scrapValue; item.OnBroughtToShip();
            }
        }
        // The flag is cleared whether or not the move ran, so a later call cannot move the item a
        // second time.
        pendingRecoveryMove = false;
        // 0.64 is 0.8 squared, so the tray and sound appear only when the item is within 0.8 units
        // of the target.
        if ((item.transform.position - target).sqrMagnitude > 0.64f) return;
        recoveryTray = GearModelGroup(ship, "Recovered Property"); recoveryTray.localPosition = recoveryLocation;
        BuildRecoveryCrate(recoveryTray);
        if (playSound) PlayOneShot(insuranceArrival, target, .48f, 12, 1);
    }

    void ClearRecoveryTray() {
        if (recoveryTray) Destroy(recoveryTray.gameObject);
        recoveryTray = null; recoveredScrap = null; pendingRecoveryMove = false;
    }

    /// <summary>
    /// The legacy check runs before any Bind call, so it reads the file as it was saved before this
    /// startup.
    /// </summary>
    void BindScrapSpawning() {
        var legacyCount = HasLegacyBonusCount();
        naturalWeightPercent = Config.Bind("Scrap Spawning", "Natural Spawn Weight Percent", 10, new ConfigDescription("Percentage of each item's configured weight used by normal scrap generation. Set to 0 to disable normal spawning for all Company Items scrap.", new AcceptableValueRange<int>(0, 100)));
        bonusScrapEnabled = Config.Bind("Scrap Spawning", "Bonus Spawn Enabled", true, "Enable the configured extra Company Items scrap rolls per expedition, in addition to normal scrap generation.");
        bonusScrapChance = Config.Bind("Scrap Spawning", "Bonus Spawn Chance Percent", 100, new ConfigDescription("Chance for each extra Company Items scrap item per expedition, from 0 to 100. Set by the host.", new AcceptableValueRange<int>(0, 100)));
        bonusScrapCount = Config.Bind("Scrap Spawning", "Bonus Spawn Count", 1, new ConfigDescription("Number of extra Company Items scrap rolls per expedition. Each roll uses Bonus Spawn Chance Percent. Set by the host.", new AcceptableValueRange<int>(0, 10)));
        // A file whose count line reads 2 under a "Default value: 2" header is treated as legacy
        // and its count is lowered to the current default of 1.
        if (legacyCount && bonusScrapCount.Value == 2) bonusScrapCount.Value = 1;
    }

    /// <summary>
    /// Read or permission failures count as "not legacy" instead of stopping startup.
    /// </summary>
    bool HasLegacyBonusCount() {
        try {
            return File.Exists(Config.ConfigFilePath) && UsesLegacyBonusCount(File.ReadAllLines(Config.ConfigFilePath));
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>
    /// The scan starts at index 2 so lines[i - 2] exists. The range line is not trimmed, so it must
    /// begin at the start of its line.
    /// </summary>
    static bool UsesLegacyBonusCount(string[] lines) {
        for (var i = 2; i < lines.Length; i++)
            if (lines[i].Trim() == "Bonus Spawn Count = 2" && lines[i - 2].Trim() == "# Default value: 2" &&
                lines[i - 1].StartsWith("# Acceptable value range:", StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Rounds to the nearest whole weight with a floor of 1 for any non-zero input. Weight 30 at
    /// 50% gives (1500 + 50) / 100 = 15; weight 1 at 10% gives 60 / 100 = 0, raised to 1.
    /// </summary>
    static int ScaleNaturalWeight(int weight, int percent) {
        if (weight == 0 || percent == 0) return 0;
        return Math.Max(1, (weight * percent + 50) / 100);
    }

    void RegisterWorldScrap(Gear kind, Item definition, int defaultWeight, int bonusWeight) {
        // Device kinds get no natural weight and no bonus entry and never join worldScrap, so
        // bonus rolls cannot pick them.
        var deviceOnly = kind == Gear.IncidentRecorder || kind == Gear.PocketBridge || kind == Gear.ScrapInsurance || kind == Gear.ShiftSwap;
        var naturalWeight = 0;
        if (!deviceOnly) {
            naturalWeight = ScaleNaturalWeight(Config.Bind("Występowanie złomu", definition.itemName, defaultWeight,
                new ConfigDescription("Spawn weight for this item. Set to 0 to disable natural spawning.", new AcceptableValueRange<int>(0, 1000))).Value, naturalWeightPercent.Value);
            bonusWeights.Add(definition, Config.Bind("Bonus Scrap Weights", definition.itemName, bonusWeight,
                new ConfigDescription("Relative weight in the extra Company Items roll. Set to 0 to exclude this item from bonus rolls.", new AcceptableValueRange<int>(0, 1000))));
            worldScrap.Add(definition);
        }
        // Items with zero weight are still registered, but with empty level tables, so they exist
        // without spawning naturally.
        if (naturalWeight > 0) Items.RegisterScrap(definition, naturalWeight, Levels.LevelTypes.All);
        else Items.RegisterScrap(definition, new Dictionary<Levels.LevelTypes, int>(), new Dictionary<string, int>());
    }

    /// <summary>
    /// Sums the live config values, so changes take effect on the next roll.
    /// </summary>
    int TotalBonusWeight() {
        var total = 0; foreach (var item in worldScrap) total += bonusWeights[item].Value; return total;
    }

    /// <summary>
    /// Walks worldScrap in order, subtracting weights until the ticket goes negative. With weights
    /// 5, 0, 3 and ticket 6: 6-5=1, 1-0=1, 1-3=-2 picks the third. A zero weight never turns a
    /// non-negative ticket negative, so it is never chosen.
    /// </summary>
    Item PickBonusScrap(int ticket) {
        if (ticket < 0) return null;
        foreach (var item in worldScrap) { ticket -= bonusWeights[item].Value; if (ticket < 0) return item; }
        return null;
    }

    /// <summary>
    /// Runs once per round, only on the server, and only when the two arrays are parallel, because
    /// SpawnBonusScrap grows them in step.
    /// </summary>
    void AddBonusScrap(RoundManager manager, ref NetworkObjectReference[] spawnedScrap, ref int[] scrapValues) {
        if (bonusScrapRolled || !manager.IsServer || !manager.currentLevel ||
            !manager.currentLevel.spawnEnemiesAndScrap || spawnedScrap == null || scrapValues == null ||
            spawnedScrap.Length != scrapValues.Length)
            return;
        // The roll is marked done before the enable and chance checks, so a disabled roll still
        // counts as the round's roll.
        bonusScrapRolled = true;
        var attempts = bonusScrapCount.Value;
        var chance = bonusScrapChance.Value;
        if (!bonusScrapEnabled.Value || attempts == 0 || chance == 0) return;
        var totalWeight = TotalBonusWeight();
        if (totalWeight == 0) return;
        var markers = FindObjectsOfType<RandomScrapSpawn>();
        if (markers.Length == 0) {
            Logger.LogWarning("Bonus scrap skipped because this interior has no scrap spawn points."); return;
        }
        // Each roll removes its marker from this list. Once the list is empty, any marker may be
        // reused, and removing a marker that is not in the list does nothing.
        var available = markers.Where(marker => !marker.spawnUsed).ToList();
        for (var i = 0; i < attempts; i++) {
            // At 100 no draw is made; otherwise Next(100) yields 0 to 99, so a chance of 30 passes
            // on 30 of 100 values.
            if (chance < 100 && itemRandom.Next(100) >= chance) continue;
            var item = PickBonusScrap(itemRandom.Next(totalWeight));
            var marker = available.Count > 0 ? available[itemRandom.Next(available.Count)] : markers[itemRandom.Next(markers.Length)];
            SpawnBonusScrap(manager, marker, item, ref spawnedScrap, ref scrapValues);
            available.Remove(marker);
        }
    }

    void SpawnBonusScrap(RoundManager manager, RandomScrapSpawn marker, Item item, ref NetworkObjectReference[] spawnedScrap, ref int[] scrapValues) {
        // Copy-position markers use their parent's or their own exact position. Other markers get
        // a random navmesh point within range, and the item's vertical offset is added only in
        // this branch.
        var position = marker.spawnedItemsCopyPosition ? marker.spawnWithParent ? marker.spawnWithParent.position : marker.transform.position :
            manager.GetRandomNavMeshPositionInBoxPredictable(marker.transform.position, marker.itemSpawnRange, manager.navHit, itemRandom, -8193) +
            Vector3.up * item.verticalOffset;
        // The upper bound of Next is exclusive. With min 40, max 80 and multiplier .4, a draw of
        // 60 gives 24 credits, and a result of zero is raised to 1.
        var value = Mathf.Max(1, (int)(itemRandom.Next(item.minValue, item.maxValue) * manager.scrapValueMultiplier));
        var index = spawnedScrap.Length;
        var expandedRefs = spawnedScrap;
        var expandedValues = scrapValues;
        // Resizing works on local copies; the caller's arrays are replaced only after the spawn
        // succeeds.
        Array.Resize(ref expandedRefs, index + 1); Array.Resize(ref expandedValues, index + 1);
        var instance = default(GameObject);
        var deferred = default(NetworkObject);
        try {
            instance = Instantiate(item.spawnPrefab, position, Quaternion.Euler(item.restingRotation));
            var grabbable = instance.GetComponent<GrabbableObject>();
            deferred = grabbable.NetworkObject;
            grabbable.fallTime = 0f; grabbable.SetScrapValue(value); deferred.Spawn();
            expandedRefs[index] = deferred; expandedValues[index] = value;
        } catch {
            // The bookkeeping arrays below remain untouched until the network spawn succeeds.
            if (deferred && deferred.IsSpawned) deferred.Despawn();
            else if (instance) Destroy(instance);
            // The exception is rethrown after cleanup, so the caller sees the failure and keeps
            // its original arrays.
            throw;
        }
        // Only copy-position markers are flagged as used, and only after a successful spawn.
        if (marker.spawnedItemsCopyPosition) marker.spawnUsed = true;
        spawnedScrap = expandedRefs; scrapValues = expandedValues;
        Logger.LogInfo($"Spawned bonus scrap: {item.itemName} ({value} credits).");
    }

    /// <summary>
    /// Both players must be alive and controlled inside the facility, off ladders, out of water,
    /// and upright: up.y above .96 is within about 16 degrees of vertical. GearFor must also report
    /// Gear.None.
    /// </summary>
    bool CanSwap(PlayerControllerB player) =>
        player && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory &&
        !player.isInElevator && !player.isInHangarShipRoom && !player.isClimbingLadder && !player.isSinking && !player.isUnderwater &&
        !player.inAnimationWithEnemy && player.transform.up.y > .96f && player.thisController && player.thisController.enabled &&
        GearFor(player) == Gear.None && !IsSpeechRestricted(player) && !InUseMenu(player);

    /// <summary>
    /// The receiver is the valid player nearest the aim line: dot at least .988, about 9 degrees,
    /// and within 25 units. Equal scores fall to the nearer player. If the sender fails CanSwap, no
    /// candidate is checked and notice 38 is sent.
    /// </summary>
    void OfferShiftSwap(PlayerControllerB sender, GrabbableObject device, Vector3 aim) {
        if (!CanDeployFieldGear(sender)) return;
        var eye = FieldEye(sender); PlayerControllerB receiver = null;
        float bestScore = .988f, bestDistance = float.PositiveInfinity;
        if (CanSwap(sender)) foreach (var player in round.allPlayerScripts) {
            if (player == sender || !CanSwap(player)) continue;
            var offset = player.transform.position + Vector3.up * 1.25f - eye;
            var distance = offset.sqrMagnitude; var score = Vector3.Dot(aim, offset.normalized);
            if (distance > SwapRange * SwapRange || score < bestScore || Mathf.Approximately(score, bestScore) && distance >= bestDistance) continue;
            receiver = player; bestScore = score; bestDistance = distance;
        }
        if (!receiver) { NotifyGear(sender.actualClientId, 38); return; }
        var senderId = sender.actualClientId; var receiverId = receiver.actualClientId;
        // A player may appear in only one open request, as either sender or receiver, so a second
        // offer involving either side is refused with notice 45.
        foreach (var open in swapRequests.Values) if (open.Sender == senderId || open.Receiver == senderId || open.Sender == receiverId || open.Receiver == receiverId) { NotifyGear(senderId, 45); return; }
        var token = ++swapSequence;
        // Requests are keyed by receiver and last 8 seconds of server time, matching the 8000 ms
        // sent to the receiver.
        swapRequests.Add(receiverId, new SwapRequest { Sender = senderId, Receiver = receiverId, Item = device.NetworkObjectId, Token = token, Until = net.ServerTime.Time + 8 });
        SendSwapState(receiverId, GearEvent.SwapOffered, senderId, token, 8000);
        NotifyGear(senderId, 39);
    }

    /// <summary>
    /// The host's own player gets the event applied directly. A remote receiver that is no longer
    /// connected gets nothing.
    /// </summary>
    void SendSwapState(ulong receiver, GearEvent action, ulong sender, int token, int milliseconds = 0) {
        if (receiver == net.LocalClientId) ApplyGearEvent(action, receiver, sender, token, milliseconds, default, default);
        else if (net.ConnectedClients.ContainsKey(receiver)) SendGearEvent(receiver, action, receiver, sender, token, milliseconds, default, default);
    }

    /// <summary>
    /// Only the targeted local client stores the offer, with its deadline measured on that client's
    /// server clock.
    /// </summary>
    void ShowShiftSwapOffer(ulong target, ulong source, int token, float seconds) {
        if (target != net.LocalClientId || seconds <= 0) return;
        localSwapOffer = new SwapRequest { Sender = source, Receiver = target, Token = token, Until = net.ServerTime.Time + seconds };
    }
    /// <summary>
    /// The token check stops a close meant for an older offer from clearing a newer one.
    /// </summary>
    void CloseShiftSwapOffer(int token) { if (localSwapOffer != null && localSwapOffer.Token == token) localSwapOffer = null; }

    void EndShiftSwap(SwapRequest request, int notice = 0) {
        swapRequests.Remove(request.Receiver);
        SendSwapState(request.Receiver, GearEvent.SwapClosed, request.Sender, request.Token);
        if (notice != 0) {
            if (net.ConnectedClients.ContainsKey(request.Sender)) NotifyGear(request.Sender, notice);
            if (net.ConnectedClients.ContainsKey(request.Receiver)) NotifyGear(request.Receiver, notice);
        }
    }

    /// <summary>
    /// The first part handles the local offer: expiry, then the accept key. The second part, on the
    /// server only, expires stored requests.
    /// </summary>
    void TickShiftSwaps() {
        var now = net.ServerTime.Time;
        if (localSwapOffer != null) {
            var expired = now >= localSwapOffer.Until || round.inShipPhase || round.shipIsLeaving || !LocalPlayer || LocalPlayer.isPlayerDead;
            if (expired) localSwapOffer = null;
            else if (swapAcceptKey.Value != Key.None && Keyboard.current != null && Keyboard.current[swapAcceptKey.Value].wasPressedThisFrame && CanSwap(LocalPlayer))
                SendGearInput(GearInput.AcceptSwap, (ulong)localSwapOffer.Token, default);
        }
        if (!net.IsServer || swapRequests.Count == 0) return;
        foreach (var request in swapRequests.Values) {
            // Requests to close are collected first and ended in a second loop, because
            // EndShiftSwap removes them from swapRequests, which the first loop is enumerating.
            if (now >= request.Until || round.inShipPhase || round.shipIsLeaving || !PlayerByClient(request.Receiver) ||
                !StillHoldingGear(PlayerByClient(request.Sender), request.Item)) closedSwaps.Add(request.Receiver);
        }
        foreach (var receiver in closedSwaps) {
            var request = swapRequests[receiver];
            // Requests past their deadline get notice 41; those closed for any other reason get
            // 52.
            EndShiftSwap(request, now >= request.Until ? 41 : 52);
        }
        closedSwaps.Clear();
    }

    void AcceptShiftSwap(PlayerControllerB receiver, ulong token) {
        // The token arrives as a ulong and is compared as a long; a stale or mismatched token is
        // ignored without a notice.
        if (!swapRequests.TryGetValue(receiver.actualClientId, out var request) || request.Token != (long)token) return;
        var sender = PlayerByClient(request.Sender); var device = FindGearObject(request.Item);
        if (!round.shipHasLanded || round.inShipPhase || round.shipIsLeaving || !CanSwap(sender) || !CanSwap(receiver) ||
            !device || GearOf(device)?.Kind != Gear.ShiftSwap || GearOf(device).IsSpent || !StillHoldingGear(sender, request.Item))
            { EndShiftSwap(request, 52); return; }
        // Checks run in order and each ends the request with its own notice: state 52, timeout 41,
        // distance over 25 units 53, no perch 40.
        if (net.ServerTime.Time >= request.Until) { EndShiftSwap(request, 41); return; }
        if ((sender.transform.position - receiver.transform.position).sqrMagnitude > SwapRange * SwapRange) { EndShiftSwap(request, 53); return; }
        // Each player's destination is taken at the other player's current position.
        if (!FindSwapPerch(sender, receiver, out var senderDestination) || !FindSwapPerch(receiver, sender, out var receiverDestination))
            { EndShiftSwap(request, 40); return; }
        // The request is removed before publishing, so the same token cannot be accepted twice.
        EndShiftSwap(request, 54);
        MarkGearSpent(device);
        PublishGear(GearEvent.SwapCompleted, request.Sender, request.Receiver, 0, 0, senderDestination, receiverDestination);
    }

    /// <summary>
    /// Finds floor under the departing player, raises the point .065, and checks the arriving
    /// capsule fits there. Any other live player within 0.9 units (.81 squared) blocks it; the two
    /// swapping players are excluded because both are moving.
    /// </summary>
    bool FindSwapPerch(PlayerControllerB arriving, PlayerControllerB departing, out Vector3 point) {
        point = default;
        if (!TryFieldFloor(departing.transform.position, .12f, .32f, out var hit)) return false;
        point = hit.point + Vector3.up * .065f;
        var capsule = arriving.thisController;
        if (!FitsAt(arriving, point, capsule.height, capsule.radius, capsule.center)) return false;
        foreach (var candidate in round.allPlayerScripts)
            if (candidate && candidate != arriving && candidate != departing && candidate.isPlayerControlled && !candidate.isPlayerDead &&
                (candidate.transform.position - point).sqrMagnitude < .81f) return false;
        return true;
    }

    void PerformShiftSwap(ulong source, ulong target, Vector3 sourceDestination, Vector3 targetDestination) {
        MoveSwapPlayer(PlayerByClient(source), sourceDestination);
        MoveSwapPlayer(PlayerByClient(target), targetDestination);
        PlayOneShot(swapSound, sourceDestination, .62f, 14, 1); PlayOneShot(swapSound, targetDestination, .62f, 14, 1);
    }

    /// <summary>
    /// Fall gravity is reset before teleporting, and the camera shakes only on the client that owns
    /// the player.
    /// </summary>
    static void MoveSwapPlayer(PlayerControllerB player, Vector3 position) {
        if (!player) return;
        player.ResetFallGravity(); player.TeleportPlayer(position);
        if (player.IsOwner && HUDManager.Instance) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
    }

    void DrawSwapOffer() {
        if (localSwapOffer == null || net.ServerTime.Time >= localSwapOffer.Until) return;
        var offer = localSwapOffer; var sender = PlayerLabel(PlayerByClient(offer.Sender));
        var key = swapAcceptKey.Value == Key.None ? "Accept key disabled" : $"[{swapAcceptKey.Value}] Accept";
        // A 320 by 48 card, centered horizontally and 127 pixels below the screen middle.
        DrawUtilityCard(new Rect((Screen.width - 320) * .5f, Screen.height * .5f + 127, 320, 48), $"{sender} wants to swap places.\n{key}", new Color(.62f, .88f, .79f));
    }

    /// <summary>
    /// A non-zero SaveData refuses the shot with notice 23. If the camera is more than 3 units (9
    /// squared) from the body, the origin falls back to body height plus crouch or standing eye
    /// height.
    /// </summary>
    void FireSmile(PlayerControllerB player, GrabbableObject item, CrewGear gear, Vector3 direction) {
        if (gear.SaveData != 0) { NotifyGear(player.actualClientId, 23); return; }
        if (!player.gameplayCamera) return;
        var origin = player.gameplayCamera.transform.position;
        if ((origin - player.transform.position).sqrMagnitude > 9f) origin = player.transform.position + Vector3.up * (player.isCrouching ? .95f : 1.55f);
        var shot = new SmileShot { Id = ++smileSequence, Shooter = player, Origin = origin, Direction = direction };
        smileShots.Add(shot);
        MarkGearSpent(item);
        PublishGear(GearEvent.SmileLaunch, shot.Id, item.NetworkObjectId, 0, 0, origin, direction);
    }

    /// <summary>
    /// Only the server traces hits; every client moves the shot visuals and drops them after 1.04
    /// seconds or when the ship leaves.
    /// </summary>
    void TickSmiles() {
        if (net.IsServer) TickSmileShots();
        expiredSmiles.Clear();
        foreach (var pair in smileShotVisuals) {
            var shot = pair.Value; var age = Time.unscaledTime - shot.Born;
            if (round.shipIsLeaving || age >= 1.04f) expiredSmiles.Add(pair.Key);
            else {
                var travel = SmileSpeed * Mathf.Min(age, SmileFlightTime);
                // The visual blends from the muzzle toward the shot's path point, and the blend
                // grows with distance travelled.
                shot.Root.position = Vector3.Lerp(shot.Muzzle, shot.Origin + shot.Direction * travel, travel / 1.45f);
            }
        }
        // Expired ids are gathered during the loop and removed only afterwards.
        foreach (var id in expiredSmiles) RemoveSmileShot(id, default, false);
        TickSmileFaces(false); TickSmileFaces(true);
    }

    void TickSmileShots() {
        const float range = 23.2f;
        // The loop runs backwards so RemoveAt does not skip the next shot.
        for (var i = smileShots.Count - 1; i >= 0; i--) {
            var shot = smileShots[i]; var position = shot.Origin + shot.Direction * shot.Travel;
            // The step is clamped to the distance left in the 23.2 range. At full range the step
            // is 0 and the shot expires, publishing a miss (flag 0) at its last position.
            var step = Mathf.Min(SmileSpeed * Time.unscaledDeltaTime, range - shot.Travel);
            var expired = round.shipIsLeaving || !shot.Shooter || step <= 0;
            if (!expired && TryTraceGearShot(position, shot.Direction, SmileShotRadius, step, shot.Travel == 0, shot.Shooter, out var collider, out var surface)) {
                LandSmile(collider, surface, -shot.Direction);
                PublishGear(GearEvent.SmileLand, shot.Id, 0UL, 1, 0, surface, default); expired = true;
            } else if (expired) PublishGear(GearEvent.SmileLand, shot.Id, 0UL, 0, 0, position, default);
            if (expired) smileShots.RemoveAt(i); else shot.Travel += step;
        }
    }

    void LandSmile(Collider collider, Vector3 surface, Vector3 facing) {
        var collision = collider.GetComponentInParent<EnemyAICollisionDetect>();
        // An enemy is found through its collision helper first, then through any EnemyAI parent.
        var enemy = collision ? collision.mainScript : collider.GetComponentInParent<EnemyAI>();
        // Enemies get a 60-second mark stored in enemy-local space, so it follows the enemy as it
        // moves; a live player hit instead gets 8 seconds.
        if (enemy && enemy.IsSpawned && !enemy.isEnemyDead)
            PublishGear(GearEvent.SmileActive, enemy.NetworkObjectId, 0, 1, 60000, enemy.transform.InverseTransformPoint(surface), enemy.transform.InverseTransformDirection(facing));
        else {
            var player = collider.GetComponentInParent<PlayerControllerB>();
            if (player && player.isPlayerControlled && !player.isPlayerDead)
                PublishGear(GearEvent.SmileActive, player.actualClientId, 0, 0, 8000, default, default);
        }
    }

    EnemyAI SmileEnemy(ulong id) => net.SpawnManager.SpawnedObjects.TryGetValue(id, out var value) && value ? value.GetComponent<EnemyAI>() : null;
    /// <summary>
    /// Static, so it reaches state through instance. Attacking is allowed whenever anything is
    /// missing and is blocked only while a mark's deadline is still ahead.
    /// </summary>
    static bool CanSmileEnemyAttack(EnemyAI enemy) => !enemy || !instance || !instance.net || !enemy.IsSpawned ||
        !instance.enemySmiles.TryGetValue(enemy.NetworkObjectId, out var face) || face.Until <= instance.net.ServerTime.Time;

    /// <summary>
    /// Sends one client every enemy and player mark that is still active.
    /// </summary>
    void SendSmileSnapshot(ulong client) {
        foreach (var pair in enemySmiles) SendSmileFace(client, pair.Key, pair.Value, true);
        foreach (var pair in playerSmiles) SendSmileFace(client, pair.Key, pair.Value, false);
    }
    void SendSmileFace(ulong client, ulong id, SmileFace face, bool enemy) {
        // Sends only remaining time; with Until 130.5 and now 100 it sends 30500 ms. Expired faces
        // are skipped.
        var remaining = face.Until - net.ServerTime.Time;
        if (remaining > 0) SendGearEvent(client, GearEvent.SmileActive, id, 0, enemy ? 1 : 0, (int)(remaining * 1000), face.LocalPoint, face.LocalFacing);
    }

    /// <summary>
    /// Creates the face if absent; a repeat hit replaces the deadline rather than adding to it.
    /// </summary>
    void ShowSmile(ulong id, bool enemy, double duration) {
        var faces = enemy ? enemySmiles : playerSmiles;
        if (!faces.TryGetValue(id, out var face)) faces.Add(id, face = new SmileFace());
        face.Until = net.ServerTime.Time + duration;
    }

    void ApplySmileMark(ulong id, bool enemy, double duration, Vector3 point, Vector3 facing) {
        ShowSmile(id, enemy, duration);
        var face = (enemy ? enemySmiles : playerSmiles)[id];
        // The old sticker is released only when the hit point or facing changed.
        if (face.LocalPoint != point || face.LocalFacing != facing) ReleaseSmileSticker(face);
        face.LocalPoint = point; face.LocalFacing = facing;
    }
}
}
