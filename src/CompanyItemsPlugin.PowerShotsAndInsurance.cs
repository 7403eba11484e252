/*
 * Runs the company gear effects for a salvage run: power-bean projectiles, short-lived gum and
 * slime effects, a status HUD, and a one-use scrap insurance sticker. For the bean, SpawnPowerShot
 * records a shot and publishes a launch event. On the server, TickPowerShots sweeps each shot
 * forward, applies hits through ApplyPowerHit and publishes hit or expiry events. On every
 * instance it also moves the models that RenderPowerShot built. For insurance, ApplyScrapInsurance
 * validates the aimed item and publishes the mark, and RecoverInsuredScrap later chooses an
 * outcome and publishes it. ShowInsuredScrap, ShowRecoveredScrap and TickInsurance keep the seal
 * and the recovery site in step with those events, sharing markedScrap, recoveredScrap and the
 * reused hitBuffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Fires one bean shot for a player, limited per caster by nextPowerShot and keyed by
    /// actualClientId.
    /// </summary>
    private void SpawnPowerShot(PlayerControllerB player, Vector3 direction)
    {
        ulong caster = player.actualClientId;
        float now = Time.unscaledTime;
        // The 0.025 s slack lets a request that arrives a frame early still fire instead of being
        // dropped.
        if (nextPowerShot.TryGetValue(caster, out float ready) && now + 0.025f < ready) return;

        nextPowerShot[caster] = now + PowerInterval;
        Vector3 origin = player.gameplayCamera ? player.gameplayCamera.transform.position :
            player.transform.position + Vector3.up * 1.46f;
        // A camera more than 3 m from the body (squared distance 9) is treated as detached, so the
        // shot starts 1.46 m above the feet instead.
        if ((origin - player.transform.position).sqrMagnitude > 9f)
            origin = player.transform.position + Vector3.up * 1.46f;
        ulong id = ++powerSequence;
        Vector3 shellOrigin = gearEffects.TryGetValue(caster, out EffectState caps) ?
            caps.ShotOrigin(origin, (id & 1) == 0) : origin;
        // The muzzle is used only when nothing solid lies between eye and muzzle. Otherwise the
        // shot stays on the eye ray.
        if (!Physics.Linecast(origin, shellOrigin, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            int mask = round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers;
            int count = Physics.RaycastNonAlloc(origin, direction, hitBuffer, 71.5f, mask,
                QueryTriggerInteraction.Collide);
            // Hits from RaycastNonAlloc are unordered, so the nearest impact collider is searched
            // for. With no hit, the aim point is 71.5 m out.
            float obstacle = 71.5f;
            for (int i = 0; i < count; i++)
                if (hitBuffer[i].distance < obstacle && IsImpactCollider(hitBuffer[i].collider, player))
                    obstacle = hitBuffer[i].distance;
            // The shot is re-aimed from the muzzle at the point the eye ray reaches, so it
            // converges on the crosshair. Example: eye (0,1.46,0) looking along +z at a wall 10 m
            // away, muzzle (0.3,1.2,0.5), gives correction (-0.3,0.26,9.5).
            Vector3 correction = origin + direction * obstacle - shellOrigin;
            // Re-aiming needs a forward component above 0.1. This keeps a target closer than the
            // muzzle offset from turning the shot sideways or backwards.
            if (Vector3.Dot(correction, direction) > 0.1f)
            {
                direction = correction.normalized;
                origin = shellOrigin;
            }
        }
        PowerShot shot = new() { Id = id, Caster = caster, Point = origin, Direction = direction };
        powerShots.Add(shot);
        PublishGear(GearEvent.PowerLaunch, shot.Id, caster, 0, 0, origin, direction);
    }
    /// <summary>
    /// Builds a bubble sphere ringed by six splinters 0.154 m out, each pointing away from the
    /// centre, and destroys the whole group after 0.11 s. Each material is created on first use and
    /// reused afterwards.
    /// </summary>
    private void ShowGumBubble(PlayerControllerB player, bool ultra)
    {
        PrepareArt();
        if (!bubblePink) bubblePink = Finish(new Color(0.83f, 0.29f, 0.50f), true);
        if (!bubbleViolet) bubbleViolet = Finish(new Color(0.52f, 0.26f, 0.91f), true);
        Material art = ultra ? bubbleViolet : bubblePink;

        Transform eyes = player.gameplayCamera ? player.gameplayCamera.transform : player.transform;
        GameObject root = new("Pękający balon gumy");
        root.transform.position = eyes.position + eyes.forward * 0.28f;
        Part("Balon", root.transform, sphere, art, Vector3.zero, Vector3.one * 0.22f);
        for (int i = 0; i < 6; i++)
        {
            Vector3 direction = Random.onUnitSphere;
            Part("Rozprysk", root.transform, splinter, art, direction * 0.22f * 0.7f,
                new Vector3(0.026f, 0.026f, 0.09f)).localRotation = Quaternion.LookRotation(direction);
        }
        Destroy(root, 0.11f);
    }

    private void ShowMutagenSplash(PlayerControllerB player)
    {
        PrepareArt();
        if (!mutagenDrops) mutagenDrops = Finish(new Color(0.38f, 0.56f, 0.10f), true);
        GameObject root = new("Mutagen Slime droplets");
        root.transform.position = player.transform.position + Vector3.up * 0.91f;
        // Ten drops are spawned here.
        Transform[] drops = new Transform[10];
        Vector3[] speeds = new Vector3[10];
        for (int i = 0; i < 10; i++)
        {
            // Steps of 2.39996 rad (the golden angle) spread the drops around the circle without
            // two landing on the same bearing.
            float angle = i * 2.39996f;
            // The upward part cycles 0.65, 0.9, 1.15 with i, and the overall speed grows by 0.25
            // per step over a cycle of four, so the drops fan out unevenly.
            speeds[i] = new Vector3(Mathf.Cos(angle), 0.65f + i % 3 * 0.25f,
                Mathf.Sin(angle)) * (1.1f + i % 4 * 0.25f);
            // Each drop starts where 0.1 s of flight would put it, which matches ScatterMutagen's
            // position at age zero.
            drops[i] = Part("Mutagen drop", root.transform, sphere, mutagenDrops,
                speeds[i] * 0.1f, new Vector3(0.072f, 0.075f + i % 3 * 0.026f, 0.072f));
        }
        PlayOneShot(mutagenSplash, root.transform.position, 0.63f, 13f, 1.00f);
        StartCoroutine(ScatterMutagen(root, drops, speeds));
    }

    /// <summary>
    /// Moves each drop ballistically for 0.48 s: velocity times (age + 0.1) minus half of 9.8 times
    /// age squared. It stops early if root was destroyed elsewhere, and destroys root at the end.
    /// </summary>
    private IEnumerator ScatterMutagen(GameObject root, Transform[] drops, Vector3[] speeds)
    {
        float start = Time.time;
        while (root && Time.time - start < 0.48f)
        {
            float age = Time.time - start;
            for (int i = 0; i < drops.Length; i++)
                drops[i].localPosition = speeds[i] * (age + 0.1f) - Vector3.up * (4.9f * age * age);
            yield return null;
        }
        if (root) Destroy(root);
    }
    /// <summary>
    /// Advances shots on the server only, then animates local visuals on every instance.
    /// </summary>
    private void TickPowerShots()
    {
        if (net.IsServer)
        {
            // The loop runs backwards so RemoveAt does not skip the following shot.
            for (int i = powerShots.Count - 1; i >= 0; i--)
            {
                PowerShot shot = powerShots[i];
                // All shots expire when the ship leaves, and otherwise once they reach
                // PowerLifetime. Each expiry is published at the shot's last point.
                if (round.shipIsLeaving || shot.Age >= PowerLifetime)
                {
                    powerShots.RemoveAt(i);
                    PublishGear(GearEvent.PowerMiss, shot.Id, 0, 0, 0, shot.Point, default);
                    continue;
                }
                // The step is clamped so total travel never exceeds PowerLifetime times
                // PowerSpeed, even after a long frame.
                float travel = Mathf.Min(Time.deltaTime, PowerLifetime - shot.Age);
                float distance = travel * PowerSpeed;
                PlayerControllerB caster = PlayerByClient(shot.Caster);
                if (TryTraceGearShot(shot.Point, shot.Direction, PowerRadius, distance,
                        shot.Age <= 0f, caster, out Collider target, out Vector3 impact))
                {
                    powerShots.RemoveAt(i);
                    EnemyAI enemy = ApplyPowerHit(caster, target, shot.Direction);
                    Logger.LogDebug("Power Bean shot hit " + target.name +
                        (enemy ? " (" + enemy.name + ")" : string.Empty));
                    PublishGear(GearEvent.PowerImpact, shot.Id, enemy ? enemy.NetworkObjectId : 0,
                        enemy && caster ? (int)caster.playerClientId + 1 : 0, 0, impact, default);
                }
                else
                {
                    shot.Point += shot.Direction * distance;
                    shot.Age += travel;
                }
            }
        }

        // Visual positions come from elapsed unscaled time rather than server updates. Expired ids
        // are collected first because the dictionary cannot change while it is enumerated.
        expiredPowerVisuals.Clear();
        foreach (KeyValuePair<ulong, PowerVisual> pair in powerVisuals)
        {
            PowerVisual visual = pair.Value;
            float age = Time.unscaledTime - visual.Born;
            // Visuals are removed after 1.3 s without an impact effect, whether or not a hit event
            // arrived.
            if (age > 1.3000001f) { expiredPowerVisuals.Add(pair.Key); continue; }
            visual.Root.transform.position = visual.Start + visual.Direction * (age * PowerSpeed);
            visual.Wake.localRotation = Quaternion.Euler(0, 0, age * 690f);
            visual.Wake.localScale = Vector3.one * (1f + 0.1f * Mathf.Sin(age * 38f));
        }
        foreach (ulong id in expiredPowerVisuals) RemovePowerVisual(id, Vector3.zero, false);
    }
    /// <summary>
    /// Finds the nearest impact collider a sphere of the given radius meets along one step. It
    /// returns false with point equal to origin when nothing qualifies.
    /// </summary>
    private bool TryTraceGearShot(Vector3 origin, Vector3 direction, float radius, float distance,
        bool firstStep, PlayerControllerB caster, out Collider target, out Vector3 point)
    {
        target = null; point = origin;
        int mask = round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers;
        if (firstStep)
        {
            int touching = Physics.OverlapSphereNonAlloc(origin, radius, initialOverlaps, mask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < touching; i++)
                if (IsImpactCollider(initialOverlaps[i], caster)) { target = initialOverlaps[i]; return true; }
        }

        int count = Physics.SphereCastNonAlloc(origin, radius, direction, hitBuffer, distance, mask,
            QueryTriggerInteraction.Collide);
        // A full buffer may have dropped hits, so the sweep is repeated with SphereCastAll and its
        // result is used instead.
        RaycastHit[] hits = count == hitBuffer.Length
            ? Physics.SphereCastAll(origin, radius, direction, distance, mask, QueryTriggerInteraction.Collide)
            : hitBuffer;
        if (!ReferenceEquals(hits, hitBuffer)) count = hits.Length;
        float closest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit candidate = hits[i];
            // Farther or non-impact colliders are skipped, so the nearest valid one wins in any
            // order.
            if (candidate.distance >= closest || !IsImpactCollider(candidate.collider, caster)) continue;
            closest = candidate.distance;
            target = candidate.collider;
            // A hit at near-zero distance began inside the sphere, so origin is used as the impact
            // point.
            point = candidate.distance > 0.001f ? candidate.point : origin;
        }
        return target;
    }

    /// <summary>
    /// Damages the hit object by 1 and returns the enemy only when an enemy took the hit.
    /// </summary>
    private static EnemyAI ApplyPowerHit(PlayerControllerB caster, Collider target, Vector3 direction)
    {
        if (!target) return null;
        EnemyAICollisionDetect proxy = target.GetComponentInParent<EnemyAICollisionDetect>();
        // Collision proxies are checked first because an enemy's colliders may carry a proxy that
        // points to its main script.
        EnemyAI enemy = proxy ? proxy.mainScript : target.GetComponentInParent<EnemyAI>();
        // Only spawned, living enemies whose type can die are hit through the RPC, with -1 as
        // attacker when there is no caster. Anything else falls through to IHittable.
        if (enemy && enemy.IsSpawned && !enemy.isEnemyDead && enemy.enemyType && enemy.enemyType.canDie)
        {
            enemy.HitEnemyClientRpc(1, caster ? (int)caster.playerClientId : -1, true,
                -1);
            return enemy;
        }
        target.GetComponentInParent<IHittable>()?.Hit(1, direction, caster, true, -1);
        return null;
    }

    /// <summary>
    /// Applies a published hit locally only on the attacker's own instance. Example: attacker 3
    /// matches the local player with playerClientId 2. Unknown, destroyed or dead enemies are
    /// ignored.
    /// </summary>
    private void ConfirmOwnGearHit(ulong enemyId, int attacker, int force)
    {
        PlayerControllerB local = LocalPlayer;
        if (attacker <= 0 || !local || local.playerClientId != (uint)(attacker - 1)) return;
        if (!net.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out NetworkObject spawned) || !spawned) return;
        EnemyAI enemy = spawned.GetComponent<EnemyAI>();
        if (enemy && !enemy.isEnemyDead) enemy.HitEnemy(force, local, true, -1);
    }
    /// <summary>
    /// Builds the bean model facing direction. The energy child is the part TickPowerShots spins
    /// and pulses.
    /// </summary>
    private void RenderPowerShot(ulong id, Vector3 origin, Vector3 direction)
    {
        PreparePowerArt();
        GameObject root = new("Power Bean projectile");
        root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));

        Transform energy = new GameObject("Kometa energii").transform;
        energy.SetParent(root.transform, false);

        Part("Biały rdzeń", root.transform, sphere, powerCore, Vector3.forward * 0.204f,
            new Vector3(0.31f, 0.31f, 0.40f));
        Part("Złota fala", energy, powerWake, powerGold, Vector3.zero, Vector3.one);
        Part("Bursztynowe obrzeże", energy, powerWake, powerAmber, -Vector3.forward * 0.17f,
            new Vector3(1.25f, 1.25f, 1.16f));
        for (int i = 0; i < 6; i++)
        {
            // Six streaks sit every 60 degrees on a 0.2 m ring. They step back 0.48, 0.66 and 0.84
            // m in a cycle of three and lengthen by 0.14 m per index.
            float angle = i * Mathf.PI / 3f;
            Part("Ślad po wystrzale", energy, splinter, i % 2 == 0 ? powerCore : powerGold,
                new Vector3(Mathf.Cos(angle) * 0.2f, Mathf.Sin(angle) * 0.2f, -0.48f - i % 3 * 0.18f),
                new Vector3(0.035f, 0.035f, 1.26f + i * 0.14f));
        }

        powerVisuals[id] = new PowerVisual { Root = root, Start = origin, Direction = direction,
            Born = Time.unscaledTime, Wake = energy };
        PlayOneShot(powerPulse, origin, 0.47f, 20f, 1.00f);
    }

    /// <summary>
    /// Drops the flight model for id if one exists. Only impact adds the flash, 12 outward sparks
    /// (every third in the core colour) that vanish after 0.18 s, and a sound.
    /// </summary>
    private void RemovePowerVisual(ulong id, Vector3 point, bool impact)
    {
        if (powerVisuals.TryGetValue(id, out PowerVisual visual))
        {
            Destroy(visual.Root);
            powerVisuals.Remove(id);
        }
        if (!impact) return;

        PreparePowerArt();
        GameObject root = new("Power Bean impact");
        root.transform.position = point;
        Part("Błysk trafienia", root.transform, sphere, powerCore, Vector3.zero, Vector3.one * 0.46f);
        for (int i = 0; i < 12; i++)
        {
            Vector3 direction = Random.onUnitSphere;
            Part("Iskra trafienia", root.transform, splinter, i % 3 == 0 ? powerCore : powerGold,
                direction * 0.32f, new Vector3(0.035f, 0.035f, 0.52f)).localRotation =
                Quaternion.LookRotation(direction);
        }
        Destroy(root, 0.18f);
        PlayOneShot(powerImpact, point, 0.57f, 15f, 1f);
    }

    /// <summary>
    /// Resets bean state. Setting powerSequence to zero makes the next shot id start again at 1.
    /// </summary>
    private void ClearPowerShots()
    {
        foreach (PowerVisual visual in powerVisuals.Values) if (visual.Root) Destroy(visual.Root);
        powerVisuals.Clear();
        powerShots.Clear();
        localShotAt = 0;
        powerSequence = 0;
    }

    /// <summary>
    /// Draws the HUD with IMGUI and nothing while dead, without a network manager, or in a menu.
    /// </summary>
    private void DrawGearHud()
    {
        PlayerControllerB player = LocalPlayer;
        if (!player || player.isPlayerDead || !net || InUseMenu(player)) return;
        string status = GearEffectHud(player);
        if (Time.unscaledTime < gearNoticeUntil)
            status = status == null ? gearNotice : status + "\n" + gearNotice;
        // The scale follows screen height against 1080 and is clamped to 0.75–2. At 1440 lines it
        // is 1.33, giving a box 560 wide.
        float s = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        Rect line = new((Screen.width - 420f * s) / 2, Screen.height * 0.115f, 420f * s, 53 * s);
        if (status != null) GUI.Box(line, status);

        if (!receiptHudActive && zombieProgress == GearInput.Use) return;
        // The progress box takes the status box's place when there is none, and otherwise sits 5
        // scaled pixels below it.
        line.y += status == null ? 0f : line.height + 5f * s;
        string progress = receiptHudActive ? "Returning to the marked location..." :
            zombieProgress == GearInput.BrainHeld ? "Removing brain..." : "Biting...";
        GUI.Box(line, progress);
        Rect bar = new(line.x + 14f * s, line.y + 31 * s, line.width - 28f * s, 8f * s);
        Color previous = GUI.color;
        GUI.color = new Color(0.21f, 0.19f, 0.16f);
        GUI.DrawTexture(bar, Texture2D.whiteTexture);
        // The receipt charge fills over 1 s and the zombie charge over zombieChargeDuration. The
        // clamp keeps the fill inside the track.
        float charge = receiptHudActive ? (Time.unscaledTime - receiptChargeStarted) / ReceiptChargeSeconds :
            (Time.unscaledTime - zombieChargeStarted) / zombieChargeDuration;
        bar.width *= Mathf.Clamp01(charge);
        GUI.color = new Color(0.94f, 0.69f, 0.28f);
        GUI.DrawTexture(bar, Texture2D.whiteTexture);
        // The previous colour is restored so later IMGUI drawing is not tinted.
        GUI.color = previous;
    }

    /// <summary>
    /// Returns null when there is nothing to show, which DrawGearHud uses to skip the box. Zombie
    /// state wins over any gear effect.
    /// </summary>
    private string GearEffectHud(PlayerControllerB player)
    {
        if (TryZombie(player, out ZombieState zombie))
            return zombie.Infectious ? "INFECTIOUS ZOMBIE  •  Groan [LMB]" : "YOU ARE A ZOMBIE  •  Groan [LMB]";
        if (!gearEffects.TryGetValue(player.OwnerClientId, out EffectState state)) return null;
        switch (state.Kind)
        {
            case Gear.Gum: case Gear.UltraGum: return "SHRINK GUM";
            case Gear.Slime: return "MUTAGEN SLIME";
            case Gear.Bean: return "POWER BEAN  •  " + player.health + " HP  •  LMB / SPACE";
            default: return null;
        }
    }

    /// <summary>
    /// Checks in order: the player may deploy gear, the level spawns scrap and is not a challenge
    /// file, and the sticker is unused. Each failure sends its own notice code.
    /// </summary>
    private void ApplyScrapInsurance(PlayerControllerB player, GrabbableObject policy, Vector3 direction)
    {
        if (!CanDeployFieldGear(player)) return;
        if (!round.currentLevel || !round.currentLevel.spawnEnemiesAndScrap || round.isChallengeFile)
        {
            NotifyGear(player.actualClientId, 46);
            return;
        }
        if (insuranceUsed)
        {
            NotifyGear(player.actualClientId, 43);
            return;
        }

        // Explicit insurance only accepts loose, fixed physical scrap. A held sticker
        // must never instead adopt a random item from the aimer's backpack or hand.
        GrabbableObject scrap = AimAtInsuranceScrap(player, direction);
        if (CanInsureScrap(scrap) && !IsOnSalesCounter(scrap))
        {
            // insuranceUsed is one flag, so only one application is accepted while it stays set.
            // The sticker is marked spent before the mark is published.
            insuranceUsed = true;
            MarkGearSpent(policy);
            PublishGear(GearEvent.InsuranceMarked, scrap.NetworkObjectId, 0, 0, 0, default, default);
            NotifyGear(player.actualClientId, 44);
        }
        else NotifyGear(player.actualClientId, 42);
    }

    /// <summary>
    /// Returns the item under a 4 m ray from FieldEye, or null. The nearest non-ignored hit
    /// decides, so a solid wall in front sets result to null and hides any item behind it.
    /// </summary>
    private GrabbableObject AimAtInsuranceScrap(PlayerControllerB player, Vector3 direction)
    {
        int mask = FieldGeometryMask | additionalHitLayers | PickupMask(player);
        int count = Physics.RaycastNonAlloc(FieldEye(player), direction, hitBuffer, 4f, mask, QueryTriggerInteraction.Collide);
        float closest = float.PositiveInfinity;
        GrabbableObject result = null;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hitBuffer[i];
            Collider collider = hit.collider;
            // The player's own colliders and scan nodes are ignored. Triggers count only when they
            // belong to an item.
            if (!collider || hit.distance >= closest || collider.transform.IsChildOf(player.transform) ||
                collider.GetComponentInParent<ScanNodeProperties>()) continue;
            GrabbableObject item = collider.GetComponentInParent<GrabbableObject>();
            if (collider.isTrigger && !item) continue;
            closest = hit.distance;
            result = item;
        }
        return result;
    }

    /// <summary>
    /// Accepts only loose, spawned, grabbable scrap with positive value. It rejects anything held,
    /// pocketed or held by an enemy, inside the ship or elevator, a ragdoll, parented under another
    /// item, or claimed by BrainOwner.
    /// </summary>
    private bool CanInsureScrap(GrabbableObject item)
    {
        return item && item.IsSpawned && item.grabbable && !item.deactivated && !item.isHeld && !item.isPocketed &&
            !item.isHeldByEnemy && !item.isInShipRoom && !item.isInElevator &&
            !round.shipBounds.bounds.Contains(item.transform.position) &&
            item is not RagdollGrabbableObject && item.itemProperties && item.itemProperties.isScrap &&
            item.scrapValue > 0 && (!item.parentObject || !item.parentObject.GetComponentInParent<GrabbableObject>()) &&
            BrainOwner(item) == null;
    }

    /// <summary>
    /// Searches the scene on every call and returns false when no desk exists.
    /// </summary>
    private static bool IsOnSalesCounter(GrabbableObject item)
    {
        DepositItemsDesk desk = FindObjectOfType<DepositItemsDesk>();
        return desk && desk.itemsOnCounter.Contains(item);
    }

    /// <summary>
    /// Does nothing for the id already marked. Otherwise it replaces the single existing mark. If
    /// the object is not found yet, TickInsurance attaches the seal later.
    /// </summary>
    private void ShowInsuredScrap(ulong id, bool playSound)
    {
        if (markedScrap == id) return;
        if (markedScrap.HasValue) RemoveInsuranceMark(markedScrap.Value);
        markedScrap = id;
        AttachInsuranceTag();
        if (playSound && insuranceTag)
            PlayOneShot(insuranceStamp, insuranceTag.position, 0.54f, 11f, 1.00f);
    }

    private void AttachInsuranceTag()
    {
        // Returns early if a seal already exists or nothing is marked, so repeated calls are
        // harmless.
        if (insuranceTag || !markedScrap.HasValue) return;
        GrabbableObject item = FindGearObject(markedScrap.Value);
        if (!item) return;

        PrepareFieldArt();
        insuranceTag = GearModelGroup(item.transform, "Scrap Insurance seal");
        Collider collider = item.GetComponentInChildren<Collider>();
        // The seal sits centred on the first child collider, 0.021 m above its top. It falls back
        // to the item's pivot when there is no collider.
        Vector3 anchor = collider ? collider.bounds.center : item.transform.position;
        if (collider) anchor.y = collider.bounds.max.y;
        insuranceTag.position = anchor + Vector3.up * 0.021f;

        Panel(insuranceTag, "Applied insurance sticker", FieldLabel(Gear.ScrapInsurance),
            Vector3.zero, 0.14f, 0.082f);
        Part("Seal corner", insuranceTag, gearBox, fieldLamp, new Vector3(-0.054f, 0.002f, 0.024f),
            new Vector3(0.023f, 0.009f, 0.022f));
    }

    private void RemoveInsuranceMark(ulong id)
    {
        // Stale ids are ignored so clearing an old mark cannot remove a newer one.
        if (markedScrap != id) return;
        markedScrap = null;
        if (insuranceTag) Destroy(insuranceTag.gameObject);
        insuranceTag = null;
    }

    private void TickInsurance()
    {
        if (pendingInsuranceNotice != 0 && round.inShipPhase)
        {
            // The delay starts once, when the ship phase is first seen. The notice then waits
            // until the local player is alive and out of menus.
            if (insuranceNoticeAt == 0f)
                insuranceNoticeAt = Time.unscaledTime + 2f;
            if (Time.unscaledTime >= insuranceNoticeAt && LocalPlayer && !LocalPlayer.isPlayerDead &&
                !InUseMenu(LocalPlayer))
            {
                ShowGearNotice(pendingInsuranceNotice);
                gearNoticeUntil = Time.unscaledTime + 8f;
                // Clearing the notice also resets the timer for the next one.
                QueueInsuranceNotice(0);
            }
        }
        if (markedScrap.HasValue && !insuranceTag) AttachInsuranceTag();
        if (!recoveredScrap.HasValue) return;
        GrabbableObject item = FindGearObject(recoveredScrap.Value);
        // The replacement may appear after the recovery was announced; show the
        // recovery site once it exists and is lying loose.
        if (item && !recoveryTray && !item.isHeld && !item.isPocketed)
            BuildRecoveryTrayFor(item, pendingRecoveryMove);
        // The recovery site is cleared when the item vanishes while shown, or when no site
        // appeared within the 8 s window. It is also cleared once the item is picked up or moved
        // more than 0.8 m (0.64 squared) from its elevator-relative spot.
        if (!item && recoveryTray || (!recoveryTray && Time.unscaledTime >= recoveryUntil) ||
            (item && (item.isHeld || item.isPocketed ||
                (item.transform.position - round.elevatorTransform.TransformPoint(recoveryLocation)).sqrMagnitude > 0.64f)))
            ClearRecoveryTray();
    }

    /// <summary>
    /// Zeroing the time makes TickInsurance restart its 2 s delay for the new notice.
    /// </summary>
    private void QueueInsuranceNotice(int notice)
    {
        pendingInsuranceNotice = notice;
        insuranceNoticeAt = 0f;
    }

    /// <summary>
    /// Chooses the insurance outcome outside the ship phase while something is marked.
    /// </summary>
    private void RecoverInsuredScrap()
    {
        if (!markedScrap.HasValue || round.inShipPhase) return;
        ulong id = markedScrap.Value;
        GrabbableObject item = FindGearObject(id);
        bool someoneReturned = false;
        foreach (PlayerControllerB candidate in round.allPlayerScripts)
            if (candidate && candidate.isPlayerControlled && !candidate.isPlayerDead &&
                round.shipBounds.bounds.Contains(candidate.transform.position))
            { someoneReturned = true; break; }

        int notice;
        // The first matching case sets the notice code: no living player aboard or everyone dead,
        // item already in the ship room, item gone or no longer insurable, or no free spot. Only
        // the last case publishes a replacement.
        if (!someoneReturned || round.allPlayersDead) notice = 50;
        else if (item && item.isInShipRoom) notice = 48;
        else if (!item || !CanInsureScrap(item) || IsOnSalesCounter(item)) notice = 49;
        else if (!TryFindRecoveryLocation(out Vector3 location)) notice = 51;
        else
        {
            PublishGear(GearEvent.InsuranceRecovered, id, 0, 0, 0, location, default);
            notice = 47;
        }
        // Every outcome clears the mark and then publishes the result code in the third argument.
        PublishGear(GearEvent.InsuranceCleared, id, 0, 0, 0, default, default);
        PublishGear(GearEvent.InsuranceResult, id, 0, notice, 0, default, default);
    }

    /// <summary>
    /// Searches for a clear floor spot inside the ship room and returns it relative to the elevator
    /// so it moves with the ship.
    /// </summary>
    private bool TryFindRecoveryLocation(out Vector3 local)
    {
        // Transforms are synced so the casts see the ship's current pose.
        Physics.SyncTransforms();
        Transform elevator = round.elevatorTransform;
        Bounds room = round.shipInnerRoomBounds.bounds;
        Quaternion rotation = Quaternion.Euler(0, elevator.eulerAngles.y, 0);
        float deck = RecoveryDeckHeight(room);
        // The grid spacing is 0.55, turned with the ship's yaw, and the search stops
        // after at most 16 rings.
        int rings = Mathf.Min(16, Mathf.CeilToInt(new Vector2(room.extents.x, room.extents.z).magnitude / 0.55f));
        int bodies = LayerMask.GetMask("Props", "PhysicsObject", "Player");
        // Floor rays skip props, physics objects and players so they land on the deck. The
        // clearance box then includes them so the spot is empty.
        int floors = FieldGeometryMask & ~bodies;
        int space = FieldGeometryMask | bodies;
        for (int ring = 0; ring <= rings; ring++)
            for (int x = -ring; x <= ring; x++)
                for (int z = -ring; z <= ring; z++)
                {
                    // Only cells on the ring's edge are tested, so each cell is checked once. Ring
                    // 0 is the centre and ring 1 adds 8 cells.
                    if (Mathf.Abs(x) != ring && Mathf.Abs(z) != ring) continue;
                    Vector3 start = room.center + rotation * new Vector3(x * 0.55f, 0, z * 0.55f);
                    start.y = Mathf.Min(room.center.y, deck + 0.65f);
                    if (!room.Contains(start) || !Physics.Raycast(start, Vector3.down, out RaycastHit hit, 1.8f,
                        floors, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.72f || hit.point.y > deck + 0.18f)
                        continue;
                    Vector3 position = hit.point + Vector3.up * 0.04f;
                    // The box centred 0.35 m above the floor must lie inside the room and touch
                    // nothing.
                    Vector3 chest = position + Vector3.up * 0.31f;
                    if (!room.Contains(chest) || Physics.CheckBox(chest,
                        new Vector3(0.32f, 0.26f, 0.27f), rotation, space, QueryTriggerInteraction.Ignore)) continue;
                    local = elevator.InverseTransformPoint(position);
                    return true;
                }
        local = default;
        return false;
    }

    /// <summary>
    /// Uses the first player spawn point that is inside the bounds 0.4 m up as the deck height.
    /// Otherwise it uses the bounds centre.
    /// </summary>
    private float RecoveryDeckHeight(Bounds bounds)
    {
        foreach (Transform authored in round.playerSpawnPositions)
            if (authored && bounds.Contains(authored.position + Vector3.up * 0.4f)) return authored.position.y;
        return bounds.center.y;
    }

    /// <summary>
    /// Does nothing for an id already shown. Otherwise it replaces the previous site and opens an 8
    /// s window. The site is built now only if the item is present and loose, and otherwise by
    /// TickInsurance once it appears.
    /// </summary>
    private void ShowRecoveredScrap(ulong id, Vector3 local, bool move)
    {
        if (recoveredScrap == id) return;
        ClearRecoveryTray();
        recoveredScrap = id;
        recoveryLocation = local;
        recoveryUntil = Time.unscaledTime + 8f;
        pendingRecoveryMove = move;
        GrabbableObject landed = FindGearObject(id);
        if (landed && !landed.isHeld && !landed.isPocketed) BuildRecoveryTrayFor(landed, move);
    }

}
