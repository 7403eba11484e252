/*
 * Drives the receipt recall, Mutagen Slime form choice, Power Bean projectiles, the gear HUD and
 * scrap spawn settings for the plugin. For a receipt charge, the server keeps one entry per client
 * in receiptCharges and re-checks it on every TickReceiptCharges call. A charge ends early if the
 * receipt leaves the player's hand. If it reaches its due time while still held, CompleteReceipt
 * validates the anchor and the landing space and then publishes a Recall that ApplyRecall carries
 * out. SpawnPowerShot queues a PowerShot and publishes its launch. On the server, TickPowerShots
 * sweeps each shot forward, applies hits and publishes the impact or removal, while every peer
 * moves its own PowerVisual by elapsed time. BindScrapSpawning must run before RegisterWorldScrap,
 * which reads naturalWeightPercent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using static LethalLib.Modules.Levels;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The local owner gets the event applied directly; a remote owner gets it over the network
    /// only while still listed in ConnectedClients, so a departed client receives nothing.
    /// </summary>
    private void SendReceiptUi(ulong owner, GearEvent action, ulong id)
    {
        if (owner == net.LocalClientId)
            ApplyGearEvent(action, owner, id, 0, 0, default, default);
        else if (net.ConnectedClients.ContainsKey(owner))
            SendGearEvent(owner, action, owner, id, 0, 0, default, default);
    }

    /// <summary>
    /// Removing the entry before notifying means later ticks no longer see this charge.
    /// </summary>
    private void StopReceiptCharge(ulong owner, ulong id)
    {
        receiptCharges.Remove(owner);
        SendReceiptUi(owner, GearEvent.EndReceiptCharge, id);
    }

    /// <summary>
    /// Fails for a missing or dead player, during special or vehicle animations, and in a menu
    /// (checked only for the locally owned player). Otherwise the held item must be spawned, held,
    /// unpocketed, match the receipt id and be owned by this player's actual client.
    /// </summary>
    private static bool StillHoldingReceipt(PlayerControllerB player, ulong id)
    {
        if (!player || player.isPlayerDead || (player.IsOwner && InUseMenu(player))
            || player.inSpecialInteractAnimation || player.inVehicleAnimation)
            return false;
        GrabbableObject item = player.currentlyHeldObjectServer;
        return item && item.IsSpawned && item.isHeld && !item.isPocketed
            && item.NetworkObjectId == id && item.OwnerClientId == player.actualClientId;
    }

    /// <summary>
    /// The first part runs on every peer and hides the local charge bar once the local player stops
    /// holding the charging receipt. Only the server goes on to evaluate charges.
    /// </summary>
    private void TickReceiptCharges()
    {
        if (receiptHudActive && !StillHoldingReceipt(LocalPlayer, chargingReceipt))
        {
            receiptHudActive = false;
            SendGearInput(GearInput.ReceiptHudInactive, chargingReceipt, default);
        }
        if (!net.IsServer || receiptCharges.Count == 0) return;

        // Iterates a copy because StopReceiptCharge removes entries from receiptCharges inside the
        // loop.
        foreach (KeyValuePair<ulong, ReceiptCharge> pair in receiptCharges.ToArray())
        {
            ReceiptCharge charge = pair.Value;
            PlayerControllerB player = PlayerByClient(pair.Key);
            bool held = StillHoldingReceipt(player, charge.Receipt);
            // Dropping the receipt cancels without recalling. Reaching Due while still held stops
            // the charge and then recalls.
            if (!held || Time.unscaledTime >= charge.Due)
            {
                StopReceiptCharge(pair.Key, charge.Receipt);
                if (held) CompleteReceipt(player, charge.Receipt);
            }
        }
    }

    /// <summary>
    /// Re-reads the gear from the held object, so anything other than a receipt, or a receipt whose
    /// SaveData is 1, ends silently. A missing or vanished anchor sends notice 4 instead.
    /// </summary>
    private void CompleteReceipt(PlayerControllerB player, ulong itemId)
    {
        ulong owner = player.actualClientId;
        CrewGear gear = GearOf(player.currentlyHeldObjectServer);
        if (!gear || gear.Kind != Gear.Receipt || gear.SaveData == 1) return;
        if (!ticketAnchors.TryGetValue(itemId, out TicketAnchor anchor) || !AnchorExists(anchor))
        {
            NotifyGear(owner, 4);
            return;
        }

        // Flag bit 2 means the anchor point is stored relative to the elevator, so it is converted
        // with the elevator's current transform. For example, flags 3 uses the elevator, while
        // flags 1 uses anchor.Point as a world position.
        bool inside = (anchor.Flags & 2) != 0;
        Vector3 destination = inside ? round.elevatorTransform.TransformPoint(anchor.Point) : anchor.Point;
        CharacterController body = player.thisController;
        // Without a CharacterController, or when the body would not fit, the player gets the same
        // notice 4 and is not moved.
        if (!body || !FitsAt(player, destination, body.height, body.radius, body.center))
        {
            NotifyGear(owner, 4);
            return;
        }
        // The yaw travels in the x component of the vector argument, and the flags are forwarded
        // so ApplyRecall can restore the location states.
        PublishGear(GearEvent.Recall, owner, itemId, anchor.Flags, 0, destination,
            new Vector3(anchor.Yaw, 0f, 0f));
    }

    /// <summary>
    /// Flag bit 1 sets isInsideFactory; bit 2 sets both isInElevator and isInHangarShipRoom. For
    /// example, flags 2 gives isInsideFactory false and elevator true. Fall gravity is reset before
    /// the teleport.
    /// </summary>
    private void ApplyRecall(PlayerControllerB player, Vector3 destination, float yaw, int flags)
    {
        bool outside = (flags & 1) != 0;
        bool elevator = (flags & 2) != 0;
        Vector3 previous = player.transform.position;
        player.isInsideFactory = outside;
        player.isInElevator = elevator;
        player.isInHangarShipRoom = elevator;
        player.ResetFallGravity();
        player.TeleportPlayer(destination, true, yaw, false, true);

        // Carried items, including the item-only slot, take the same isInFactory value as the
        // player.
        if (player.ItemSlots != null)
            foreach (GrabbableObject item in player.ItemSlots)
                if (item) item.isInFactory = outside;
        if (player.ItemOnlySlot) player.ItemOnlySlot.isInFactory = outside;
        // The launch sound plays where the player stood and the charge sound plays at the arrival
        // point; only the owning local player's camera shakes.
        PlayOneShot(launchSound, previous, 0.4f, 12f);
        PlayOneShot(chargeSound, destination, 0.27f, 10f);
        if (player.IsOwner && HUDManager.Instance)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
    }

    /// <summary>
    /// Builds a capsule from the feet plus the rotated controller center, with endpoints offset by
    /// half the height minus the radius, floored at 0. For example, height 2 and radius 0.5 give an
    /// offset of 0.5 and a capsule radius of 0.455, which is shrunk by 0.045 with a minimum of
    /// 0.02. Colliders under the player's own transform are ignored.
    /// </summary>
    private bool FitsAt(PlayerControllerB player, Vector3 feet, float height, float radius, Vector3 center)
    {
        Vector3 body = feet + player.transform.rotation * center;
        float offset = Mathf.Max(0f, height * 0.5f - radius);
        int mask = round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Terrain", "MiscLevelGeometry");
        int hits = Physics.OverlapCapsuleNonAlloc(body + Vector3.up * offset, body - Vector3.up * offset,
            Mathf.Max(0.02f, radius - 0.045f), initialOverlaps, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
            if (initialOverlaps[i] && !initialOverlaps[i].transform.IsChildOf(player.transform)) return false;
        return true;
    }

    /// <summary>
    /// Mutagen Slime gear is what marks a morph player; without a plugin instance the result is
    /// false.
    /// </summary>
    private static bool IsMorphPlayer(PlayerControllerB player) =>
        (bool)instance && instance.GearFor(player) == Gear.Slime;

    /// <summary>
    /// An owner who is speaking is first stopped through ItemActivate. The radio is switched off if
    /// in use, and the player's walkie flags are cleared in every case.
    /// </summary>
    private static void StopMorphRadio(WalkieTalkie radio, PlayerControllerB player)
    {
        if (player.IsOwner && radio.speakingIntoWalkieTalkie)
            radio.ItemActivate(false, false);
        if (radio.isBeingUsed) radio.SwitchWalkieTalkieOn(false);
        player.holdingWalkieTalkie = false;
        player.speakingToWalkieTalkie = false;
    }

    /// <summary>
    /// Collects the distinct non-zero forms from the current level's enemies. If there are none, it
    /// falls back to forms 1 and 2 for which MorphType still finds a type. It returns 0 when
    /// nothing qualifies, otherwise a pick from itemRandom.
    /// </summary>
    private int ChooseMorph()
    {
        int[] spawnable = round.currentLevel?.Enemies?
            .Select(entry => FormOf(entry.enemyType))
            .Where(form => form > 0)
            .Distinct().ToArray();
        int[] forms = spawnable == null || spawnable.Length == 0
            ? new[] { 1, 2 }.Where(form => MorphType(form)).ToArray()
            : spawnable;
        return forms.Length == 0 ? 0 : forms[itemRandom.Next(forms.Length)];
    }

    /// <summary>
    /// Prefers the current level's enemy entry, then searches every loaded EnemyType asset; form 0
    /// or less returns null.
    /// </summary>
    private EnemyType MorphType(int form)
    {
        if (form <= 0) return null;
        EnemyType type = round?.currentLevel?.Enemies?
            .FirstOrDefault(entry => FormOf(entry.enemyType) == form)?.enemyType;
        return type ? type : Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(entry => FormOf(entry) == form);
    }

    /// <summary>
    /// Outside, daytime, prefab-less or null types are form 0. A HoarderBugAI prefab is form 1 and
    /// a PufferAI prefab is form 2, with HoarderBugAI checked first.
    /// </summary>
    private static int FormOf(EnemyType type)
    {
        if (!type || !type.enemyPrefab || type.isOutsideEnemy || type.isDaytimeEnemy) return 0;
        if (type.enemyPrefab.GetComponent<HoarderBugAI>()) return 1;
        return type.enemyPrefab.GetComponent<PufferAI>() ? 2 : 0;
    }

    /// <summary>
    /// True for shrink gear or Mutagen Slime; false when the plugin instance is gone.
    /// </summary>
    private static bool AvoidTarget(PlayerControllerB player)
    {
        CompanyItemsPlugin plugin = instance;
        if (!plugin) return false;
        Gear gear = plugin.GearFor(player);
        return IsShrinkGear(gear) || gear == Gear.Slime;
    }

    private static bool IsPowerPlayer(PlayerControllerB player) =>
        (bool)instance && instance.GearFor(player) == Gear.Bean;

    /// <summary>
    /// Builds the Power Bean materials and meshes once, using powerCore as the already-built guard.
    /// The two Prism arrays are parallel, seven values each.
    /// </summary>
    private void PreparePowerArt()
    {
        if (powerCore) return;
        PrepareArt();
        powerCore = Finish(new Color(2.6f, 2.25f, 1.18f), true);
        powerGold = Finish(new Color(1.69f, 1.01f, 0.11f), true);
        powerAmber = Finish(new Color(1.17f, 0.7f, 0.035f), true);
        powerFlame = CreateFlameMesh();
        powerWake = Prism("Smuga pocisku energii", 10,
            new[] { -1.8f, -1.1f, -0.57f, -0.23f, 0.01f, 0.21f, 0.32f },
            new[] { 0.008f, 0.021f, 0.064f, 0.125f, 0.176f, 0.135f, 0.01f }, false);
    }

    /// <summary>
    /// Nine vertices zigzag upward as a flat strip. The first seven triangles are repeated with
    /// reversed winding, so the strip renders from both sides.
    /// </summary>
    private static Mesh CreateFlameMesh()
    {
        Mesh mesh = new() { name = "Poszarpany płomień aury" };
        mesh.vertices = new[]
        {
            new Vector3(-0.2f, 0f, 0f), new Vector3(0.21f, 0f, 0f),
            new Vector3(-0.19f, 0.23f, 0.02f), new Vector3(0.14f, 0.29f, 0.04f),
            new Vector3(-0.26f, 0.53f, 0.06f), new Vector3(0.09f, 0.57f, 0.04f),
            new Vector3(-0.11f, 0.73f, 0.12f), new Vector3(0.16f, 0.91f, 0.2f),
            new Vector3(0f, 1.18f, 0.27f)
        };
        mesh.triangles = new[]
        {
            0, 1, 2, 2, 1, 3, 2, 3, 4, 4, 3, 5,
            4, 5, 6, 6, 5, 7, 6, 7, 8,
            2, 1, 0, 3, 1, 2, 4, 3, 2, 5, 3, 4, 6, 5, 4, 7, 5, 6, 8, 7, 6
        };
        // Bounds and normals are computed only after the vertices and triangles are assigned.
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// In each formula the oscillator uses 6.28318 as 2π. In the pop, the pitch slides from 480 Hz
    /// toward 240 Hz as p rises, and the Min(1, t·780) ramp reaches full after about 1.3 ms.
    /// </summary>
    private void LoadGearSounds()
    {
        gumPop = Synth("Pęknięcie balona", 0.26f, (t, p, noise) =>
            (0.39f * noise + 0.16f * Mathf.Sin(6.28318f * t * (480f - 240f * p))) * Mathf.Pow(1f - p, 3.2f)
                * Mathf.Min(1f, t * 780f));
        powerCharge = Synth("Nagły wzrost energii", 0.52f, (t, p, noise) =>
            (0.2f * Mathf.Sin(6.28318f * (94f * t + 600f * t * t)) + noise * 0.08f)
                * Mathf.Sin(p * Mathf.PI));
        powerPulse = Synth("Pocisk energii", 0.15f, (t, p, noise) =>
            (0.24f * Mathf.Sin(6.28318f * t * (670f - 370f * p)) + noise * 0.09f)
                * Mathf.Pow(1f - p, 2.2f) * Mathf.Min(1f, t * 500f));
    }

    /// <summary>
    /// Rate-limits per caster with a 25 ms tolerance, so a shot arriving slightly before the ready
    /// time still fires. Each accepted shot pushes the next ready time to now plus PowerInterval.
    /// </summary>
    private void SpawnPowerShot(PlayerControllerB player, Vector3 direction)
    {
        ulong caster = player.actualClientId;
        float now = Time.unscaledTime;
        if (nextPowerShot.TryGetValue(caster, out float ready) && now + 0.025f < ready) return;
        nextPowerShot[caster] = now + PowerInterval;

        // The camera position is used as the muzzle unless it is more than 3 m from the player
        // (squared distance 9). In that case the muzzle falls back to 1.46 m above the feet.
        Vector3 muzzle = player.gameplayCamera
            ? player.gameplayCamera.transform.position
            : player.transform.position + Vector3.up * 1.46f;
        if ((muzzle - player.transform.position).sqrMagnitude > 9f)
            muzzle = player.transform.position + Vector3.up * 1.46f;

        PowerShot shot = new()
        {
            Id = ++powerSequence, Caster = caster, Point = muzzle, Direction = direction
        };
        // The effect state gives an alternate visual origin chosen by even or odd shot id. If
        // geometry blocks the path from the muzzle to that origin, the muzzle is kept.
        Vector3 visual = gearEffects.TryGetValue(caster, out EffectState effect)
            ? effect.ShotOrigin(muzzle, (shot.Id & 1) == 0) : muzzle;
        if (!Physics.Linecast(muzzle, visual, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            const float probe = 71.5f;
            // Finds where the real aim ray would stop within 71.5 m. The shot is then re-aimed
            // from the visual origin toward that same point, but only if the point lies more than
            // 0.1 ahead along the original direction.
            int hits = Physics.RaycastNonAlloc(muzzle, direction, hitBuffer, probe,
                round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers, QueryTriggerInteraction.Collide);
            float distance = probe;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = hitBuffer[i];
                if (hit.distance < distance && IsImpactCollider(hit.collider, player))
                    distance = hit.distance;
            }
            Vector3 visualDelta = muzzle + direction * distance - visual;
            if (Vector3.Dot(visualDelta, direction) > 0.1f)
            {
                direction = visualDelta.normalized;
                muzzle = visual;
            }
        }
        shot.Point = muzzle;
        shot.Direction = direction;
        powerShots.Add(shot);
        PublishGear(GearEvent.PowerLaunch, shot.Id, caster, 0, 0, muzzle, direction);
    }

    /// <summary>
    /// A local-only pink burst 0.28 in front of the view, made of a sphere and six random splinters
    /// and destroyed after 0.11 s. The pink material is made on first use.
    /// </summary>
    private void ShowGumBubble(PlayerControllerB player, float size)
    {
        PrepareArt();
        if (!bubblePink) bubblePink = Finish(new Color(0.83f, 0.29f, 0.5f), true);
        GameObject root = new("Pękający balon gumy");
        Transform view = player.gameplayCamera ? player.gameplayCamera.transform : player.transform;
        root.transform.position = view.position + view.forward * 0.28f;
        Part("Balon", root.transform, sphere, bubblePink, Vector3.zero, Vector3.one * size);
        for (int i = 0; i < 6; i++)
        {
            Vector3 direction = UnityEngine.Random.onUnitSphere;
            Transform fragment = Part("Rozprysk", root.transform, splinter, bubblePink,
                direction * size * 0.7f, new Vector3(0.026f, 0.026f, 0.09f));
            fragment.localRotation = Quaternion.LookRotation(direction);
        }
        Destroy(root, 0.11f);
    }

    /// <summary>
    /// The server walks shots backwards so RemoveAt does not skip entries. A shot expires when the
    /// ship leaves or its age reaches PowerLifetime.
    /// </summary>
    private void TickPowerShots()
    {
        if (net.IsServer)
        {
            for (int index = powerShots.Count - 1; index >= 0; index--)
            {
                PowerShot shot = powerShots[index];
                if (round.shipIsLeaving || shot.Age >= PowerLifetime)
                {
                    powerShots.RemoveAt(index);
                    PublishGear(GearEvent.PowerRemove, shot.Id, 0, 0, 0, shot.Point, default);
                    continue;
                }
                // The step is clamped to the remaining lifetime, so the last sweep stops at the
                // maximum range and the age lands exactly on PowerLifetime.
                float dt = Mathf.Min(Time.deltaTime, PowerLifetime - shot.Age);
                float step = dt * PowerSpeed;
                PlayerControllerB caster = PlayerByClient(shot.Caster);
                if (TryFindPowerHit(shot, caster, step, out Collider hit, out Vector3 point))
                {
                    powerShots.RemoveAt(index);
                    EnemyAI enemy = ApplyPowerHit(caster, hit, shot.Direction);
                    Logger.LogDebug($"Power Bean shot hit {hit.name}{(enemy ? $" ({enemy.name})" : string.Empty)}");
                    // The attacker is sent as playerClientId + 1 so that 0 can mean no enemy or no
                    // caster; ConfirmOwnPowerHit undoes the offset.
                    PublishGear(GearEvent.PowerImpact, shot.Id, enemy ? enemy.NetworkObjectId : 0,
                        enemy && caster ? (int)caster.playerClientId + 1 : 0, 0, point, default);
                }
                else
                {
                    shot.Point += shot.Direction * step;
                    shot.Age += dt;
                }
            }
        }
        // Runs on every peer. Visuals are positioned from start, direction and unscaled age rather
        // than server updates, and are dropped after about 1.3 s. Keys are gathered first because
        // removal during enumeration would throw.
        expiredPowerVisuals.Clear();
        foreach (var pair in powerVisuals)
        {
            PowerVisual visual = pair.Value;
            float age = Time.unscaledTime - visual.Born;
            if (age > 1.3000001f) { expiredPowerVisuals.Add(pair.Key); continue; }
            visual.Root.transform.position = visual.Start + visual.Direction * (age * PowerSpeed);
            visual.Wake.localRotation = Quaternion.Euler(0f, 0f, age * 690f);
            visual.Wake.localScale = Vector3.one * (1f + 0.1f * Mathf.Sin(age * 38f));
        }
        foreach (ulong id in expiredPowerVisuals)
            RemovePowerVisual(id, Vector3.zero, false);
    }

    /// <summary>
    /// On a shot's first tick an overlap test catches targets already inside the radius at the
    /// muzzle. The sweep then keeps the nearest valid hit, and a hit at nearly zero distance uses
    /// the shot's point because an initial sphere-cast overlap reports no usable contact point.
    /// </summary>
    private bool TryFindPowerHit(PowerShot shot, PlayerControllerB caster, float distance,
        out Collider target, out Vector3 point)
    {
        target = null;
        point = shot.Point;
        int mask = round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers;
        if (shot.Age <= 0f)
        {
            int overlaps = Physics.OverlapSphereNonAlloc(shot.Point, PowerRadius,
                initialOverlaps, mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < overlaps; i++)
                if (IsImpactCollider(initialOverlaps[i], caster))
                { target = initialOverlaps[i]; return true; }
        }

        int hits = Physics.SphereCastNonAlloc(shot.Point, PowerRadius, shot.Direction,
            hitBuffer, distance, mask, QueryTriggerInteraction.Collide);
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = hitBuffer[i];
            if (hit.distance >= nearest || !IsImpactCollider(hit.collider, caster)) continue;
            nearest = hit.distance;
            target = hit.collider;
            point = hit.distance > 0.001f ? hit.point : shot.Point;
        }
        return target;
    }

    /// <summary>
    /// Resolves an enemy through its collision detector or a parent EnemyAI and deals 1 damage
    /// through the client RPC, with caster id or -1. Other targets fall back to any IHittable, and
    /// only the enemy case returns non-null.
    /// </summary>
    private static EnemyAI ApplyPowerHit(PlayerControllerB caster, Collider target, Vector3 direction)
    {
        if (!target) return null;
        EnemyAICollisionDetect detector = target.GetComponentInParent<EnemyAICollisionDetect>();
        EnemyAI enemy = detector ? detector.mainScript : target.GetComponentInParent<EnemyAI>();
        if (enemy && enemy.IsSpawned && !enemy.isEnemyDead && enemy.enemyType && enemy.enemyType.canDie)
        {
            enemy.HitEnemyClientRpc(1, caster ? (int)caster.playerClientId : -1, true, -1);
            return enemy;
        }
        target.GetComponentInParent<IHittable>()?.Hit(1, direction, caster, true, -1);
        return null;
    }

    /// <summary>
    /// Only the local player whose playerClientId equals attacker − 1 applies the hit locally. For
    /// example, attacker 3 matches local id 2.
    /// </summary>
    private void ConfirmOwnPowerHit(ulong enemyId, int attacker)
    {
        PlayerControllerB local = LocalPlayer;
        if (attacker <= 0 || !local || (long)local.playerClientId != attacker - 1) return;
        if (!net.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out NetworkObject spawned) || !spawned)
            return;
        EnemyAI enemy = spawned.GetComponent<EnemyAI>();
        if (enemy && !enemy.isEnemyDead)
            enemy.HitEnemy(1, local, true, -1);
    }

    /// <summary>
    /// The root faces the shot direction, and the shell child carries the wake that TickPowerShots
    /// spins and pulses. Six streaks sit 60° apart on a 0.2 ring, staggered backwards in three
    /// depths.
    /// </summary>
    private void RenderPowerShot(ulong id, Vector3 origin, Vector3 direction)
    {
        PreparePowerArt();
        GameObject root = new("Power Bean projectile");
        root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
        Transform shell = new GameObject("Kometa energii").transform;
        shell.SetParent(root.transform, false);

        Part("Biały rdzeń", root.transform, sphere, powerCore, Vector3.forward * 0.204f,
            new Vector3(0.31f, 0.31f, 0.4f));
        Part("Złota fala", shell, powerWake, powerGold, Vector3.zero, Vector3.one);
        Part("Bursztynowe obrzeże", shell, powerWake, powerAmber, -Vector3.forward * 0.17f,
            new Vector3(1.25f, 1.25f, 1.16f));
        for (int i = 0; i < 6; i++)
        {
            float angle = i * Mathf.PI / 3f;
            Part("Ślad po wystrzale", shell, splinter, i % 2 == 0 ? powerCore : powerGold,
                new Vector3(Mathf.Cos(angle) * 0.2f, Mathf.Sin(angle) * 0.2f, -0.48f - (i % 3) * 0.18f),
                new Vector3(0.035f, 0.035f, 1.26f + i * 0.14f));
        }
        powerVisuals[id] = new()
        {
            Root = root, Start = origin, Direction = direction, Born = Time.unscaledTime, Wake = shell
        };
        PlayOneShot(powerPulse, origin, 0.47f, 20f);
    }

    /// <summary>
    /// The travelling visual is destroyed if present. Only an impact adds a 0.18 s burst of twelve
    /// sparks and a pop at the hit point.
    /// </summary>
    private void RemovePowerVisual(ulong id, Vector3 point, bool impact)
    {
        if (powerVisuals.TryGetValue(id, out PowerVisual visual))
        { Destroy(visual.Root); powerVisuals.Remove(id); }
        if (!impact) return;

        PreparePowerArt();
        GameObject burst = new("Power Bean impact");
        burst.transform.position = point;
        Part("Błysk trafienia", burst.transform, sphere, powerCore, Vector3.zero, Vector3.one * 0.46f);
        for (int i = 0; i < 12; i++)
        {
            Vector3 direction = UnityEngine.Random.onUnitSphere;
            Part("Iskra trafienia", burst.transform, splinter, i % 3 == 0 ? powerCore : powerGold,
                direction * 0.32f, new Vector3(0.035f, 0.035f, 0.52f)).localRotation = Quaternion.LookRotation(direction);
        }
        Destroy(burst, 0.18f);
        PlayOneShot(gumPop, point, 0.37f, 12f);
    }

    /// <summary>
    /// Destroys all live visuals and resets powerSequence, so shot ids restart from 1.
    /// </summary>
    private void ClearPowerShots()
    {
        foreach (PowerVisual visual in powerVisuals.Values)
            if (visual.Root) Destroy(visual.Root);
        powerVisuals.Clear();
        powerShots.Clear();
        localShotAt = 0f;
        powerSequence = 0;
    }

    /// <summary>
    /// An IMGUI overlay scaled to 1080p and clamped to 0.75–2. For example, a 1440-pixel screen
    /// gives scale 1.333 and a 560-wide box. A recent gear notice is appended below the effect
    /// text.
    /// </summary>
    private void DrawGearHud()
    {
        PlayerControllerB player = LocalPlayer;
        if (!player || player.isPlayerDead || !net || InUseMenu(player)) return;
        string effect = GearEffectHud(player);
        if (Time.unscaledTime < gearNoticeUntil)
            effect = effect == null ? gearNotice : effect + "\n" + gearNotice;
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        Rect box = new((Screen.width - 420f * scale) * 0.5f, Screen.height * 0.115f,
            420f * scale, 53f * scale);

        if (effect != null) GUI.Box(box, effect);
        if (!receiptHudActive) return;
        // The receipt box stacks under the effect box when one is shown, and its bar fills over
        // one second from receiptChargeStarted.
        box.y += effect == null ? 0f : box.height + 5f * scale;
        GUI.Box(box, "Returning to the marked location...");
        Rect bar = new(box.x + 14f * scale, box.y + 31f * scale,
            box.width - 28f * scale, 8f * scale);
        Color old = GUI.color;
        GUI.color = new(0.21f, 0.19f, 0.16f);
        GUI.DrawTexture(bar, Texture2D.whiteTexture);
        bar.width *= Mathf.Clamp01((Time.unscaledTime - receiptChargeStarted) / 1f);
        GUI.color = new(0.94f, 0.69f, 0.28f);
        GUI.DrawTexture(bar, Texture2D.whiteTexture);
        GUI.color = old;
    }

    /// <summary>
    /// Returns null when the local player has no effect state or an unlisted gear kind, which hides
    /// the effect box.
    /// </summary>
    private string GearEffectHud(PlayerControllerB player)
    {
        if (!gearEffects.TryGetValue(player.actualClientId, out EffectState state)) return null;
        return state.Kind switch
        {
            Gear.Gum => "SHRINK GUM",
            Gear.Slime => "MUTAGEN SLIME",
            Gear.Bean => $"POWER BEAN  •  {player.health} HP  •  LMB / SPACE",
            _ => null
        };
    }

    private void BindScrapSpawning()
    {
        naturalWeightPercent = Config.Bind("Scrap Spawning", "Natural Spawn Weight Percent",
            10, new ConfigDescription(
                "Percentage of each item's configured weight used by normal scrap generation. " +
                "Set to 0 to disable normal spawning for all Company Items scrap.",
                new AcceptableValueRange<int>(0, 100)));
        bonusScrapEnabled = Config.Bind("Scrap Spawning", "Bonus Spawn Enabled", true,
            "Roll for one extra Company Items scrap item per expedition, in addition to normal scrap generation.");
        bonusScrapChance = Config.Bind("Scrap Spawning", "Bonus Spawn Chance Percent", 100,
            new ConfigDescription("Chance of one extra Company Items scrap item per expedition, from 0 to 100. Set by the host.",
                new AcceptableValueRange<int>(0, 100)));
    }

    /// <summary>
    /// Rounds half up and never returns 0 unless the weight or percent is 0. For example, 25 at 10%
    /// gives (250+50)/100 = 3, while 3 at 10% gives 0, which is raised to 1.
    /// </summary>
    private static int ScaleNaturalWeight(int weight, int percent)
    {
        if (weight == 0 || percent == 0) return 0;
        return Math.Max(1, (weight * percent + 50) / 100);
    }

    /// <summary>
    /// A per-item weight (0–1000) is scaled by the global percent. At 0 the item is still
    /// registered, but with empty level tables, and every item is added to worldScrap.
    /// </summary>
    private void RegisterWorldScrap(Item definition, int defaultWeight)
    {
        int natural = ScaleNaturalWeight(Config.Bind("Występowanie złomu", definition.itemName,
            defaultWeight, new ConfigDescription("Spawn weight for this item. Set to 0 to disable natural spawning.",
            new AcceptableValueRange<int>(0, 1000))).Value, naturalWeightPercent.Value);
        if (natural > 0)
            Items.RegisterScrap(definition, natural, LevelTypes.All);
        else
            Items.RegisterScrap(definition, new Dictionary<LevelTypes, int>(), new Dictionary<string, int>());
        worldScrap.Add(definition);
    }

}
