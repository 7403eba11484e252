/*
 * Runs the host side of a charge-and-fire wand and replays its effects on every client.
 * AcceptInput turns client input into at most one Charge per client in charges. A valid fire
 * becomes a Shot and may shatter the wand. TickHost drops stale charges and moves each shot
 * forward by sphere casts until it hits something or times out, and the host alone then damages
 * enemies and mines. Each visible result passes through Broadcast, which plays it locally and
 * sends one fixed-size packet to every other client, where ReceiveEffect feeds the same
 * PlayEffect. Each client applies blast damage only to its own local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Because Charge effects are broadcast, chargeVisuals holds an entry on every machine
        /// while that player charges; returns false when no plugin instance exists.
        /// </summary>
        internal static bool IsWandCharging(ulong playerId) { return instance && instance.chargeVisuals.ContainsKey(playerId); }
        void AcceptInput(ulong sender, InputKind action, ulong item, Vector3 aim)
        {
            if (action == InputKind.Cancel)
            {
                // A Cancel only counts when it names the wand that is charging, so a stale cancel
                // from a previous wand leaves a newer charge alone.
                if (charges.TryGetValue(sender, out var cancelled) && cancelled.Item == item)
                    CancelHost(sender);
                return;
            }
            var player = PlayerByClient(sender); var wand = HeldWand(player);
            // Input is dropped unless the sender holds a wand whose network id matches the item in
            // the message, and also while the ship is leaving.
            if (!wand || wand.NetworkObjectId != item || round.shipIsLeaving) return;
            // A repeated Start during a charge is ignored, so the first start time stays in force.
            if (action == InputKind.Start && !charges.ContainsKey(sender))
            {
                // The duration is read once at start, so a config change during a charge does not
                // alter that charge.
                var duration = chargeSeconds.Value;
                charges.Add(sender, new Charge { Item = item, Started = Time.unscaledTime, Duration = duration });
                Broadcast(EffectKind.Charge, sender, amount: duration);
            }
            // Fire needs a matching charge held for at least the duration minus 0.04 s: with
            // duration 1.5 started at 10.0, a fire at 11.47 passes (1.47 ≥ 1.46) but one at 11.45
            // fails. The aim's squared length must be at least 0.9 and at most 1.1.
            if (action != InputKind.Fire || !charges.TryGetValue(sender, out var c) || c.Item != item ||
                Time.unscaledTime - c.Started < c.Duration - 0.04f || !(aim.sqrMagnitude >= 0.9f) || !(aim.sqrMagnitude <= 1.1f)) return;
            // The charge ends before launch so that every client removes the charging orb.
            charges.Remove(sender); Broadcast(EffectKind.Cancel, sender);
            var origin = player.gameplayCamera.transform.position;
            // When the camera sits more than 3 units from the body (squared distance 9), the shot
            // starts 1.45 units above the player's feet instead.
            if ((origin - player.transform.position).sqrMagnitude > 9f) origin = player.transform.position + Vector3.up * 1.45f;
            // Pre-increment makes the first id 1; clients use this id to key the flight visual.
            var shot = new Shot { Id = ++shotSequence, Caster = sender, Position = origin, Direction = aim.normalized }; shots.Add(shot);
            Broadcast(EffectKind.Launch, shot.Id, shot.Position, shot.Direction);
            // A chance of 1 or more always breaks the wand without drawing a random number, and 0
            // or less never does; 0.25 breaks when NextDouble returns below 0.25.
            if (wandBreakChance.Value >= 1f || (wandBreakChance.Value > 0f && itemRandom.NextDouble() < wandBreakChance.Value))
            {
                // EnemyBlastForce is passed as the damage, which PlayEffect applies only on the
                // caster's own client.
                Broadcast(EffectKind.Shatter, sender, wand.transform.position, wand.transform.forward, 0f, EnemyBlastForce);
                MarkGearSpent(wand);
            }
            Logger.LogDebug($"Fireball cast by client {sender}.");
        }
        /// <summary>
        /// Ends the charge on the host and tells every client to remove its charge visual.
        /// </summary>
        void CancelHost(ulong sender) { charges.Remove(sender); Broadcast(EffectKind.Cancel, sender); }
        void TickHost()
        {
            if (charges.Count > 0)
                foreach (var held in charges.ToArray())
                {
                    var p = PlayerByClient(held.Key); var w = HeldWand(p);
                    // A charge is cancelled if the wand is gone or swapped, the ship is leaving,
                    // or it is held 3 s past its duration: a 1.5 s charge started at 10.0 is
                    // cancelled after 14.5.
                    if (!w || w.NetworkObjectId != held.Value.Item || round.shipIsLeaving || Time.unscaledTime - held.Value.Started > held.Value.Duration + 3f) CancelHost(held.Key);
                }
            // Walking backwards lets RemoveAt drop a shot without skipping the next one.
            for (var i = shots.Count - 1; i >= 0; i--)
            {
                var shot = shots[i];
                if (round.shipIsLeaving || shot.Age >= FlightSeconds) { Broadcast(EffectKind.Miss, shot.Id); shots.RemoveAt(i); continue; }
                // The step is clamped so total flight never exceeds FlightSeconds: with 0.01 s
                // left and a 0.016 s frame, delta is 0.01 and the distance is 0.01 × Speed.
                var delta = Mathf.Min(Time.deltaTime, FlightSeconds - shot.Age); var distance = delta * Speed;
                // On a hit the shot is removed, clients get the burst with radius and damage, and
                // the host damages enemies and mines; otherwise the shot advances by the distance
                // it cast.
                if (FindImpact(shot, distance, out var impact))
                { shots.RemoveAt(i); Broadcast(EffectKind.Burst, shot.Id, impact, amount: blastRadius.Value, damage: blastDamage.Value); DamageEnemiesAndMines(impact, blastRadius.Value); Logger.LogDebug($"Fireball exploded at {impact:F2}."); }
                else { shot.Position += shot.Direction * distance; shot.Age += delta; }
            }
        }
        bool FindImpact(Shot shot, float distance, out Vector3 impact)
        {
            var hitMask = round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers;
            var caster = PlayerByClient(shot.Caster);
            // On the first step only, an overlap test catches colliders already around the launch
            // point, and the shot bursts where it stands.
            if (shot.Age == 0f)
            {
                // Only as many overlaps as initialOverlaps can hold are examined.
                var overlaps = Physics.OverlapSphereNonAlloc(shot.Position, HitRadius, initialOverlaps, hitMask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < overlaps; i++) if (IsImpactCollider(initialOverlaps[i], caster)) { impact = shot.Position; return true; }
            }
            var count = Physics.SphereCastNonAlloc(shot.Position, HitRadius, shot.Direction, hitBuffer, distance, hitMask, QueryTriggerInteraction.Collide);
            // Cast hits are not assumed sorted, so the loop keeps the nearest accepted one in
            // closest.
            var closest = float.PositiveInfinity; impact = default;
            for (int i = 0; i < count; i++)
            {
                var hit = hitBuffer[i]; var collider = hit.collider;
                if (hit.distance >= closest || !IsImpactCollider(collider, caster)) continue;
                // The impact is pushed out from the surface by 0.12 along the normal;
                // hits at near-zero distance use the shot's own position.
                closest = hit.distance; impact = hit.distance > 0.001f ? hit.point + hit.normal * 0.12f : shot.Position;
            }
            // True only when some hit passed IsImpactCollider.
            return !float.IsPositiveInfinity(closest);
        }
        /// <summary>
        /// Ignores null colliders, the caster's own body and the item the caster holds. A solid
        /// collider always counts; a trigger counts only when it belongs to an enemy collision
        /// detector or to a player.
        /// </summary>
        static bool IsImpactCollider(Collider collider, PlayerControllerB caster)
        {
            if (!collider) return false;
            if (caster && (collider.transform.IsChildOf(caster.transform) ||
                (caster.currentlyHeldObjectServer && collider.transform.IsChildOf(caster.currentlyHeldObjectServer.transform)))) return false;
            return !collider.isTrigger || collider.GetComponentInParent<EnemyAICollisionDetect>() ||
                collider.GetComponentInParent<PlayerControllerB>();
        }
        /// <summary>
        /// Plays the effect locally, then sends it to every other client with reliable, sequenced
        /// delivery so clients apply effects in the order the host sent them. The field order
        /// written here must match ReceiveEffect and fill exactly EffectSize bytes. The id is a
        /// client id for Charge, Cancel and Shatter and a shot id for Launch, Miss and Burst.
        /// </summary>
        void Broadcast(EffectKind effect, ulong id, Vector3 position = default, Vector3 direction = default, float amount = 0f, int damage = 0)
        {
            PlayEffect(effect, id, position, direction, amount, damage);
            using var writer = new FastBufferWriter(EffectSize, Unity.Collections.Allocator.Temp);
            var kind = (byte)effect; writer.WriteValueSafe(in kind); writer.WriteValueSafe(in id); writer.WriteValueSafe(in position); writer.WriteValueSafe(in direction); writer.WriteValueSafe(in amount); writer.WriteValueSafe(in damage);
            foreach (var client in net.ConnectedClientsIds) if (client != net.LocalClientId) messenger.SendNamedMessage(EffectMessage, client, writer, NetworkDelivery.ReliableSequenced);
        }
        void ReceiveEffect(ulong sender, FastBufferReader packet)
        {
            // Packets that did not come from the server, or whose remaining length is not exactly
            // EffectSize, are dropped before anything is read.
            if (sender != NetworkManager.ServerClientId || packet.Length - packet.Position != EffectSize) return;
            packet.ReadValueSafe(out byte kind); packet.ReadValueSafe(out ulong id); packet.ReadValueSafe(out Vector3 position); packet.ReadValueSafe(out Vector3 direction); packet.ReadValueSafe(out float amount); packet.ReadValueSafe(out int damage);
            PlayEffect((EffectKind)kind, id, position, direction, amount, damage);
        }
        void PlayEffect(EffectKind effect, ulong id, Vector3 position, Vector3 direction, float amount, int damage)
        {
            switch (effect)
            {
                case EffectKind.Charge:
                    {
                        var player = PlayerByClient(id);
                        if (player) BeginChargeEffect(id, player, amount);
                        // Only the owning client stores the start and duration, and only when it
                        // has a localWand.
                        if (id == net.LocalClientId && localWand) { localStart = Time.unscaledTime; localDuration = amount; }
                        break;
                    }
                case EffectKind.Cancel: StopChargeEffect(id); break;
                case EffectKind.Launch: LaunchEffect(id, position, direction); break;
                case EffectKind.Miss: RemoveFlightEffect(id); break;
                case EffectKind.Burst:
                    // Every client removes the flight visual, shows the burst and then checks its
                    // own player for blast damage.
                    RemoveFlightEffect(id); BurstEffect(position, amount); DamageLocalPlayer(position, amount, damage); break;
                case EffectKind.Shatter:
                    ShatterEffect(position, direction); PlayOneShot(shatterSound, position, 0.72f, 18f);
                    // Only the client whose id was sent takes shatter damage, and only while
                    // alive.
                    if (id == net.LocalClientId && LocalPlayer && !LocalPlayer.isPlayerDead)
                        LocalPlayer.DamagePlayer(damage, causeOfDeath: CauseOfDeath.Unknown);
                    break;
            }
        }
        void DamageLocalPlayer(Vector3 position, float radius, int damage)
        {
            var player = LocalPlayer;
            // Runs only for the locally owned, living, controlled player, so each client damages
            // only itself.
            if (!player || !player.IsOwner || player.isPlayerDead || !player.isPlayerControlled) return;
            var distance = Vector3.Distance(position, player.transform.position);
            // Screen shake is chosen from distance alone, independent of radius: Big within
            // 14 m, Small within 25 m.
            if (HUDManager.Instance)
            {
                if (distance < 14f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                else if (distance < 25f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
            if (distance >= radius) return;
            var target = player.transform.position + Vector3.up * 0.3f;
            // Cover stops the blast beyond 4 units; within 4 units only a Vehicle collider in
            // between prevents damage.
            if (BlastBlocked(position, target) &&
                (distance > 4f || Physics.Linecast(position, target, LayerMask.GetMask("Vehicle"), QueryTriggerInteraction.Ignore))) return;
            // The push points from the blast to the camera with strength 80 / max(0.5, distance):
            // 40 at 2 units, and capped at 160 below 0.5.
            var push = (player.gameplayCamera.transform.position - position).normalized *
                (80f / Mathf.Max(0.5f, (player.gameplayCamera.transform.position - position).magnitude));
            if (distance < LethalPlayerRadius)
                player.KillPlayer(push, true, CauseOfDeath.Blast);
            else
                player.DamagePlayer(damage, true, true, CauseOfDeath.Blast, default, false, push);
        }
        /// <summary>
        /// Runs on the host only. The HashSets ensure that an enemy or mine with several colliders
        /// is hit once.
        /// </summary>
        void DamageEnemiesAndMines(Vector3 position, float radius)
        {
            var enemies = new HashSet<EnemyAI>(); var mines = new HashSet<Landmine>();
            var mask = LayerMask.GetMask("Enemies", "EnemiesNotRendered", "MapHazards");
            var overlaps = Physics.OverlapSphere(position, radius, mask, QueryTriggerInteraction.Collide);
            foreach (var overlap in overlaps)
            {
                // The nearest point of the collider's bounds is the line-of-sight target, so a
                // large body partly behind cover can still be reached.
                var target = overlap.bounds.ClosestPoint(position);
                if (BlastBlocked(position, target)) continue;
                // An enemy collision detector's mainScript is preferred; otherwise the nearest
                // EnemyAI parent is used.
                var detector = overlap.GetComponentInParent<EnemyAICollisionDetect>(); var enemy = detector ? detector.mainScript : overlap.GetComponentInParent<EnemyAI>();
                if (enemy && enemy.IsSpawned && !enemy.isEnemyDead && enemies.Add(enemy))
                {
                    // SpringManAI is despawned outright. Other enemies are hit only if their type
                    // can die, and any found enemy skips the mine check.
                    if (enemy is SpringManAI)
                        enemy.NetworkObject.Despawn(true);
                    else if (enemy.enemyType && enemy.enemyType.canDie)
                        enemy.HitEnemyClientRpc(EnemyBlastForce, -1, false, -1);
                    continue;
                }
                var mine = overlap.GetComponentInParent<Landmine>();
                // A mine explodes only when its nearest point is within 6 units (36 squared), even
                // if the blast radius is larger.
                if (mine && mine.IsSpawned && !mine.hasExploded && (target - position).sqrMagnitude < 36f && mines.Add(mine)) mine.ExplodeMineServerRpc();
            }
        }
        bool BlastBlocked(Vector3 position, Vector3 target)
        {
            // Triggers are ignored; room geometry, default colliders and vehicles block the blast.
            return Physics.Linecast(position, target, round.collidersAndRoomMaskAndDefault | LayerMask.GetMask("Vehicle"),
                QueryTriggerInteraction.Ignore);
        }
        void BeginChargeEffect(ulong id, PlayerControllerB player, float duration)
        {
            // Any earlier orb for this player is destroyed first, so only one exists per player.
            StopChargeEffect(id); PrepareArt();
            var parent = player.currentlyHeldObjectServer ? player.currentlyHeldObjectServer.transform : player.transform;
            var root = new GameObject("Charging Fireball"); root.transform.SetParent(parent, false);
            // The orb attaches to the held item at WandTip, or 1.3 units above the player's feet
            // when nothing is held.
            root.transform.localPosition = parent == player.transform ? Vector3.up * 1.3f : WandTip;
            var orb = Part("Żar podczas ładowania", root.transform, sphere, core, Vector3.zero, Vector3.one * 0.075f);
            chargeVisuals[id] = new ChargeLight { Root = root, Orb = orb, Light = AddGlow(root, 1.65f, 1.1f), Start = Time.unscaledTime, Duration = duration };
            // The last argument tells PlayCharge whether this is the local player's own charge.
            PlayCharge(root, duration, id == net.LocalClientId);
        }
        void StopChargeEffect(ulong id)
        {
            // Returns without effect when no visual is recorded, so a repeated Cancel does
            // nothing.
            if (!chargeVisuals.TryGetValue(id, out var visual)) return;
            if (visual.Root)
            {
                // The sound is stopped before the root is destroyed.
                var source = visual.Root.GetComponent<AudioSource>();
                if (source) source.Stop();
                UnityEngine.Object.Destroy(visual.Root);
            }
            // The entry is removed even when Root was already destroyed.
            chargeVisuals.Remove(id);
        }
        void LaunchEffect(ulong id, Vector3 origin, Vector3 direction)
        {
            PrepareArt(); var root = new GameObject("Fireball"); root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
            Part("Pomarańczowy płomień", root.transform, sphere, flame, Vector3.zero, new Vector3(0.23f, 0.23f, 0.31f));
            Part("Rozżarzone jądro", root.transform, sphere, core, Vector3.forward * 0.105f, Vector3.one * 0.12f);
            // Seven tail puffs spiral at 2.4-radian steps and shrink by 0.015 each, from 0.125 to
            // 0.035. The first three use flame and the rest use ember.
            for (int i = 1; i <= 7; i++)
            {
                var local = new Vector3(Mathf.Sin(i * 2.4f) * 0.04f, Mathf.Cos(i * 2.4f) * 0.04f, -0.115f * i);
                Part("Ognisty ogon", root.transform, sphere, i < 4 ? flame : ember, local, Vector3.one * (0.14f - i * 0.015f));
            }
            AddGlow(root, 3.4f, 3f); PlayOneShot(launchSound, origin, 0.65f, 22f);
            // Keyed by shot id so that a later Miss or Burst can find and destroy it.
            flightVisuals[id] = new FlightLight { Root = root, Start = origin, Direction = direction, Started = Time.time };
        }
        void RemoveFlightEffect(ulong id)
        {
            // An unknown id, such as a second Miss for the same shot, is ignored.
            if (!flightVisuals.TryGetValue(id, out var visual)) return;
            UnityEngine.Object.Destroy(visual.Root); flightVisuals.Remove(id);
        }
        void BurstEffect(Vector3 position, float radius)
        {
            PrepareGearArt();
            var root = new GameObject("Wybuch Fireballa"); root.transform.position = position;
            var flash = Part("Błysk wybuchu", root.transform, sphere, core, Vector3.zero, Vector3.one * 0.25f);
            // The ring is a closed loop in local space with 56 points; this method does not set
            // the point positions.
            var wave = root.AddComponent<LineRenderer>(); wave.useWorldSpace = false; wave.loop = true; wave.sharedMaterial = flame;
            const int waveSegments = 56; wave.positionCount = waveSegments;
            bursts.Add(new BurstLight
            {
                Root = root, Flash = flash, Wave = wave, Light = AddGlow(root, radius * 1.4f, 7.5f),
                Fire = BurstCloud(root.transform, "Płomień", 7, flame, ember, radius * 0.28f),
                Smoke = MakeBurstSmoke(root.transform, radius),
                Sparks = BurstCloud(root.transform, "Iskra", 30, core, ember, radius * 0.9f, true), Started = Time.time, Radius = radius
            });
            PlayOneShot(burstSound, position, 0.85f, 34f);
        }
        Fragment[] BurstCloud(Transform root, string name, int count, Material hot, Material outer, float radius, bool sparks = false)
        {
            var fragments = new Fragment[count];
            for (int i = 0; i < count; i++)
            {
                // Each direction is biased upward by 0.26 before normalising, then scaled to 0.4
                // to 1 times the radius.
                var direction = (UnityEngine.Random.onUnitSphere + Vector3.up * 0.26f).normalized * UnityEngine.Random.Range(0.4f, 1f) * radius;
                var size = sparks ? new Vector3(0.065f, 0.065f, 0.34f) : new Vector3(0.84f, 1f, 0.77f) * radius * UnityEngine.Random.Range(0.18f, 0.34f);
                // Parts start at zero scale with their target Size stored beside them; every third
                // part uses the hot material.
                var part = Part(name, root, sparks ? splinter : sphere, i % 3 == 0 ? hot : outer, Vector3.zero, Vector3.zero);
                // Sparks face along their travel direction.
                if (sparks) part.localRotation = Quaternion.LookRotation(direction);
                fragments[i] = new Fragment { Part = part, Travel = direction, Size = size };
            }
            return fragments;
        }
        Fragment[] MakeBurstSmoke(Transform root, float radius)
        {
            // The smoke texture and material are built on first use and cached in burstSmoke for
            // later bursts.
            if (!burstSmoke)
            {
                var texture = new Texture2D(48, 48, TextureFormat.RGBA32, true) { name = "Fireball smoke opacity", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var pixels = new Color32[48 * 48];
                for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++)
                {
                    // Alpha falls off with distance from the texture centre and reaches zero at
                    // 1/2.05 of the UV range out; Perlin noise scales it by a factor between 0.42
                    // and 1.
                    var uv = new Vector2(x, y) / 47f; var edge = 1f - Mathf.Clamp01((uv - Vector2.one / 2f).magnitude * 2.05f);
                    var noise = 0.42f + 0.58f * Mathf.PerlinNoise(uv.x * 5f + 31f, uv.y * 5f);
                    pixels[y * 48 + x] = new Color(1f, 1f, 1f, Mathf.Pow(edge, 1.25f) * noise);
                }
                // Builds mipmaps and marks the texture no longer readable from script.
                texture.SetPixels32(pixels); texture.Apply(true, true);
                burstSmoke = Finish(new Color(0.25f, 0.21f, 0.18f, 0.44f), unlit: true);
                burstSmoke.SetFloat("_BlendMode", 0f); burstSmoke.SetFloat("_EnableFogOnTransparent", 0f);
                HDMaterial.SetSurfaceType(burstSmoke, transparent: true);
                burstSmoke.SetTexture("_UnlitColorMap", texture);
                HDMaterial.SetAlphaClipping(burstSmoke, true); HDMaterial.SetAlphaCutoff(burstSmoke, 0.012f);
                HDMaterial.ValidateMaterial(burstSmoke);
                burstSmoke.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                burstSmoke.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                smokeProperties = new MaterialPropertyBlock();
            }
            var clouds = new Fragment[8];
            for (int i = 0; i < clouds.Length; i++)
            {
                var angle = i * Mathf.PI * 2f / clouds.Length;
                // Eight clouds sit 45 degrees apart on a ring, and i % 3 steps their rise and
                // travel.
                var direction = new Vector3(Mathf.Cos(angle), 0.17f + i % 3 * 0.09f, Mathf.Sin(angle));
                var part = Part("Translucent Fireball smoke", root, gearQuad, burstSmoke, Vector3.zero, Vector3.zero);
                var renderer = part.GetComponent<MeshRenderer>(); renderer.shadowCastingMode = ShadowCastingMode.Off;
                // Travel and Size are scaled by radius, so larger blasts spread wider smoke.
                clouds[i] = new Fragment { Part = part, Renderer = renderer, Travel = direction * radius * (0.23f + i % 3 * 0.035f), Size = new Vector3(1f, 0.77f, 1f) * radius * (0.25f + i % 4 * 0.032f) };
            }
            return clouds;
        }

        void ShatterEffect(Vector3 position, Vector3 direction)
        {
            // Builds nine splinters near the wand tip. The first seven alternate between flame and
            // ember; the last two use staffBrass. Each gets a random start within 0.2 behind
            // WandTip.z, an outward travel biased forward, and a random spin of up to 660 in
            // magnitude.
            PrepareArt(); var root = new GameObject("Wand crystal shatter"); root.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
            var shards = new Fragment[9];
            for (int index = 0; index < shards.Length; index++)
            {
                var crownShard = index < 7;
                var high = UnityEngine.Random.Range(WandTip.z - 0.2f, WandTip.z);
                var local = new Vector3(UnityEngine.Random.Range(-0.035f, 0.035f), UnityEngine.Random.Range(-0.035f, 0.035f), high);
                var size = crownShard ? new Vector3(0.048f, 0.042f, 0.1f) : new Vector3(0.07f, 0.05f, 0.12f);
                var travel = (UnityEngine.Random.onUnitSphere + Vector3.forward * 0.2f) * UnityEngine.Random.Range(1.2f, 3.2f);
                var part = Part("Wand crown fragment", root.transform, splinter, crownShard ? index % 2 == 0 ? flame : ember : staffBrass, local, size);
                shards[index] = new Fragment { Part = part, Start = local, Travel = travel, Size = size, Spin = UnityEngine.Random.insideUnitSphere * 660f };
            }
            shatteredStaves.Add(new ShatteredStaff { Root = root, Shards = shards, Started = Time.time });
        }
        /// <summary>
        /// Adds a shadowless orange point light to the root and returns it so callers can keep it.
        /// </summary>
        static Light AddGlow(GameObject root, float range, float intensity)
        {
            var light = root.AddComponent<Light>(); light.type = LightType.Point; light.color = new Color(1f, 0.48f, 0.14f); light.range = range; light.intensity = intensity; light.shadows = LightShadows.None;
            return light;
        }
    }
}
