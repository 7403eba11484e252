/*
 * Runs a networked fireball wand. A client's button press asks the host to start a charge. The
 * host confirms it with a Charge effect, which starts the caster's local countdown. When the
 * countdown ends the client sends Fire with its aim, and the host checks the timing and spawns a
 * shot. The host moves each shot every frame until it hits something or times out. Every outcome
 * is sent as an effect message, which each peer plays locally; each peer also applies blast damage
 * to its own player. Host state lives in charges and shots, caster state in localWand and
 * localDuration, and visuals in chargeVisuals, flightVisuals and bursts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using BepInEx;
using BepInEx.Configuration;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Loads a RIFF WAV file into a mono AudioClip. Only 16-bit PCM, mono or stereo, at 8000–96000
    /// Hz is accepted. Files over 16 MiB and malformed chunks throw InvalidDataException.
    /// </summary>
    private static AudioClip ReadWav(string file)
    {
        using var reader = new BinaryReader(File.OpenRead(file));
        if (reader.BaseStream.Length > 16 * 1024 * 1024 || new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Expected a 16-bit PCM WAV file.");
        reader.ReadInt32(); if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid WAV file.");
        int rate = 0, channels = 0; byte[] data = null;
        // Each chunk starts with a 4-byte id and a 4-byte size, so the loop runs only while a full
        // 8-byte header remains.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4)); int size = reader.ReadInt32();
            long end = reader.BaseStream.Position + size;
            // A negative size, or one that runs past the end of the file, is rejected before any
            // chunk body is read.
            if (size < 0 || end > reader.BaseStream.Length) throw new InvalidDataException("Invalid WAV header.");
            if (id == "fmt " && size >= 16)
            {
                // The fmt body holds format, channels, rate, byte rate, block align and bits. The
                // byte rate and block align are read and discarded.
                ushort format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32();
                reader.ReadInt32(); reader.ReadUInt16(); ushort bits = reader.ReadUInt16();
                if (format != 1 || bits != 16 || channels is < 1 or > 2 || rate is < 8000 or > 96000) throw new InvalidDataException("Use 16-bit PCM WAV, mono or stereo.");
            }
            else if (id == "data") data = reader.ReadBytes(size);
            // Jumping to the recorded end skips any bytes this loop did not read, such as fmt
            // extensions. The extra size & 1 skips the pad byte after an odd-sized chunk, so a
            // 7-byte chunk advances 8 bytes.
            reader.BaseStream.Position = end + (size & 1);
        }
        // The data chunk must hold whole frames. For stereo a frame is 4 bytes, so 10 bytes of
        // data is rejected.
        if (data == null || rate == 0 || data.Length < 2 * channels || data.Length % (2 * channels) != 0) throw new InvalidDataException("The WAV file contains no audio samples.");
        var samples = new float[data.Length / (2 * channels)];
        for (int frame = 0; frame < samples.Length; frame++)
        {
            int offset = frame * channels * 2;
            // Channels are averaged into one sample. A stereo frame of 16384 and -16384 gives 0.25
            // + -0.25 = 0, and full-scale values land in [-1, 1).
            for (int ch = 0; ch < channels; ch++) samples[frame] += BitConverter.ToInt16(data, offset + ch * 2) / (32768f * channels);
        }
        var created = AudioClip.Create("I CAST FIREBALL!", samples.Length, 1, rate, false);
        created.SetData(samples, 0);
        return created;
    }

    /// <summary>
    /// Fits the tail of chargeSound to the charge duration so the sound ends as the charge
    /// completes. For a 2 s clip and a 1 s charge, pitch is 2, time is 0 and delay is 0. For an 8 s
    /// clip, pitch clamps to 3 and playback starts at 5 s. For a 2 s clip and a 3 s charge, pitch
    /// is 1 and playback is delayed 1 s.
    /// </summary>
    private void PlayCharge(GameObject obj, float duration, bool local)
    {
        var source = obj.AddComponent<AudioSource>();
        source.clip = chargeSound;
        // The caster hears the charge sound flat (2D), while everyone else hears it positioned in
        // space.
        source.spatialBlend = local ? 0 : 1;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 1.8f; source.maxDistance = 16; source.volume = 0.78f;
        source.pitch = Mathf.Clamp(chargeSound.length / duration, 1, 3);
        source.time = Mathf.Max(0, chargeSound.length - duration * source.pitch);
        float delay = duration - (chargeSound.length - source.time) / source.pitch;
        if (delay > 0.01f) source.PlayDelayed(delay);
        else source.Play();
    }
    /// <summary>
    /// Plays a clip from a temporary object, which is destroyed 0.15 s after the clip's length has
    /// elapsed.
    /// </summary>
    private void PlayOneShot(AudioClip clip, Vector3 position, float volume, float range)
    {
        var obj = new GameObject(clip.name) { transform = { position = position } };
        var source = obj.AddComponent<AudioSource>();
        source.spatialBlend = 1; source.rolloffMode = AudioRolloffMode.Logarithmic; source.minDistance = 2; source.maxDistance = range;
        source.PlayOneShot(clip, volume);
        Destroy(obj, clip.length + 0.15f);
    }
    /// <summary>
    /// When networking stops or the round object is not spawned, all session state is torn down. A
    /// change of manager or round instance also resets the session before the new one is adopted.
    /// </summary>
    private void Update()
    {
        var manager = NetworkManager.Singleton;
        var start = StartOfRound.Instance;
        if (!manager || !manager.IsListening || !start || !start.IsSpawned)
        {
            if (net != null) ResetSession();
            return;
        }
        if (manager != net || start != round) { ResetSession(); net = manager; round = start; }
        // Handlers are bound before the ticks so input and effects can flow in the same frame.
        // Only the server runs host simulation.
        BindMessages(); TickGear(); TickLocalCharge();
        if (net.IsServer) TickHost();
        UpdateVisuals();
    }
    /// <summary>
    /// Binds once per session. The host handles input messages and clients handle effect messages.
    /// The host needs no effect handler because Broadcast plays every effect on the host directly.
    /// </summary>
    private void BindMessages()
    {
        if (messenger != null || net.CustomMessagingManager == null) return;
        messenger = net.CustomMessagingManager;
        if (net.IsServer) messenger.RegisterNamedMessageHandler(InputMessage, ReceiveInput);
        else messenger.RegisterNamedMessageHandler(EffectMessage, ReceiveEffect);
        BindGear();
    }
    private void ResetSession()
    {
        // Both message names are unregistered, whichever one was actually registered.
        if (messenger != null) { UnbindGear(); messenger.UnregisterNamedMessageHandler(InputMessage); messenger.UnregisterNamedMessageHandler(EffectMessage); }
        messenger = null; net = null; round = null; localWand = null; localDuration = 0; charges.Clear(); shots.Clear(); ResetGear(); ClearVisuals();
    }

    /// <summary>
    /// A button release cancels only the wand currently charging. A press is ignored while another
    /// charge is pending, when the item is not the held wand, or while the ship is leaving.
    /// localRequested lets TickLocalCharge give up if the host never confirms.
    /// </summary>
    private void OnWandInput(GrabbableObject item, bool buttonDown)
    {
        if (!net || messenger == null) return;
        if (!buttonDown) { if (localWand == item) CancelLocal(); return; }
        if (localWand || item != HeldWand(LocalPlayer) || round.shipIsLeaving) return;
        localWand = item; localRequested = Time.unscaledTime; localDuration = 0;
        SendInput(InputKind.Start, item.NetworkObjectId, Vector3.zero);
    }
    /// <summary>
    /// Local state is cleared before notifying the host, so a later Charge effect will not restart
    /// the countdown.
    /// </summary>
    private void CancelLocal()
    {
        var item = localWand; localWand = null; localDuration = 0; StopChargeEffect(net.LocalClientId);
        if (item) SendInput(InputKind.Cancel, item.NetworkObjectId, Vector3.zero);
    }
    /// <summary>
    /// localDuration stays 0 until the host's Charge effect sets it. An unconfirmed request is
    /// dropped after 2 s. Being unable to act, opening a menu or typing in chat also cancels the
    /// charge.
    /// </summary>
    private void TickLocalCharge()
    {
        if (!localWand) return;
        var player = LocalPlayer;
        if (round.shipIsLeaving || HeldWand(player) != localWand || player.disableInteract || player.inTerminalMenu ||
            player.isTypingChat || (player.quickMenuManager && player.quickMenuManager.isMenuOpen) ||
            (localDuration == 0 && Time.unscaledTime - localRequested > 2f)) { CancelLocal(); return; }
        if (localDuration == 0 || Time.unscaledTime - localStart < localDuration) return;
        // The wand is cleared before sending, so Fire is sent at most once per charge, using the
        // camera's forward vector as aim.
        ulong item = localWand.NetworkObjectId; localWand = null; localDuration = 0;
        SendInput(InputKind.Fire, item, player.gameplayCamera.transform.forward);
    }
    private PlayerControllerB PlayerByClient(ulong client)
    {
        foreach (var player in round.allPlayerScripts)
            if (player && player.actualClientId == client && player.isPlayerControlled && !player.isPlayerDead) return player;
        return null;
    }
    /// <summary>
    /// The host calls AcceptInput directly. Clients send a 21-byte packet: 1 byte for the kind, 8
    /// for the item id and 12 for the aim vector.
    /// </summary>
    private void SendInput(InputKind action, ulong item, Vector3 aim)
    {
        if (net.IsServer) { AcceptInput(net.LocalClientId, action, item, aim); return; }
        using var writer = new FastBufferWriter(1 + 8 + 12, Allocator.Temp);
        byte kind = (byte)action; writer.WriteValueSafe(kind); writer.WriteValueSafe(item); writer.WriteValueSafe(aim);
        messenger.SendNamedMessage(InputMessage, NetworkManager.ServerClientId, writer);
    }
    private void ReceiveInput(ulong sender, FastBufferReader packet)
    {
        // The packet must be exactly 21 bytes and come from a connected client, or it is dropped.
        if (packet.Length - packet.Position != 1 + 8 + 12 || !net.ConnectedClients.ContainsKey(sender)) return;
        packet.ReadValueSafe(out byte kind); packet.ReadValueSafe(out ulong item); packet.ReadValueSafe(out Vector3 aim);
        AcceptInput(sender, (InputKind)kind, item, aim);
    }
    /// <summary>
    /// A Cancel only needs the pending charge to match the item. Start and Fire both need the
    /// sender to be alive and holding that wand.
    /// </summary>
    private void AcceptInput(ulong sender, InputKind action, ulong item, Vector3 aim)
    {
        if (action == InputKind.Cancel) { if (charges.TryGetValue(sender, out var own) && own.Item == item) CancelHost(sender); return; }
        var player = PlayerByClient(sender); var wand = HeldWand(player);
        if (!wand || wand.NetworkObjectId != item || round.shipIsLeaving) return;
        // The duration is read from config once, when the charge starts. A repeated Start while
        // charging is ignored.
        if (action == InputKind.Start && !charges.ContainsKey(sender))
        {
            float duration = chargeSeconds.Value;
            charges.Add(sender, new Charge { Item = item, Started = Time.unscaledTime, Duration = duration });
            Broadcast(EffectKind.Charge, sender, amount: duration);
        }
        // Fire needs a charge on the same item, at least duration minus 0.04 s elapsed, and an aim
        // with squared length between 0.9 and 1.1. The negated comparisons also reject a NaN aim,
        // because every NaN comparison is false.
        if (action != InputKind.Fire || !charges.TryGetValue(sender, out var charge) || charge.Item != item ||
            Time.unscaledTime - charge.Started < charge.Duration - 0.04f ||
            !(aim.sqrMagnitude >= 0.9f) || !(aim.sqrMagnitude <= 1.1f)) return;
        charges.Remove(sender); Broadcast(EffectKind.Cancel, sender);
        Vector3 origin = player.gameplayCamera.transform.position;
        // If the camera is more than 3 m from the body (squared 9), the shot starts 1.45 m above
        // the body instead.
        if ((origin - player.transform.position).sqrMagnitude > 9f) origin = player.transform.position + Vector3.up * 1.45f;
        var shot = new Shot { Id = ++shotSequence, Caster = sender, Position = origin, Direction = aim.normalized };
        shots.Add(shot);
        Broadcast(EffectKind.Launch, shot.Id, shot.Position, shot.Direction);
        // A chance of 1 or more always breaks the wand; a positive chance breaks it on a random
        // roll. The Shatter broadcast reads the wand's transform before the wand is despawned, and
        // it carries EnemyBlastForce, which the caster takes as damage.
        if (wandBreakChance.Value >= 1f || wandBreakChance.Value > 0 && itemRandom.NextDouble() < wandBreakChance.Value)
        {
            Broadcast(EffectKind.Shatter, sender, wand.transform.position, wand.transform.forward, damage: EnemyBlastForce);
            wand.NetworkObject.Despawn();
        }
        Logger.LogDebug($"Fireball cast by client {sender}.");
    }
    private void CancelHost(ulong sender)
    {
        charges.Remove(sender); Broadcast(EffectKind.Cancel, sender);
    }
    /// <summary>
    /// Charges are copied to an array because CancelHost removes entries during the loop. A charge
    /// is dropped once its wand is gone or it passes duration + 3 s, so a 1.5 s charge never fired
    /// is cancelled after 4.5 s.
    /// </summary>
    private void TickHost()
    {
        if (charges.Count > 0)
        {
            foreach (var pair in charges.ToArray())
            {
                var wand = HeldWand(PlayerByClient(pair.Key));
                if (!wand || wand.NetworkObjectId != pair.Value.Item || round.shipIsLeaving ||
                    Time.unscaledTime - pair.Value.Started > pair.Value.Duration + 3) CancelHost(pair.Key);
            }
        }
        // The list is walked backwards so RemoveAt leaves the indices still to visit unchanged.
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            var shot = shots[i];
            if (round.shipIsLeaving || shot.Age >= FlightSeconds) { Broadcast(EffectKind.Miss, shot.Id); shots.RemoveAt(i); continue; }
            // The step is clamped to the remaining flight time. With 0.02 s left and a 0.05 s
            // frame, the shot moves only 0.02 × Speed.
            float delta = Mathf.Min(Time.deltaTime, FlightSeconds - shot.Age), distance = delta * Speed;
            if (FindImpact(shot, distance, out Vector3 impact))
            {
                shots.RemoveAt(i);
                Broadcast(EffectKind.Burst, shot.Id, impact, damage: blastDamage.Value, amount: blastRadius.Value);
                DamageEnemiesAndMines(impact, blastRadius.Value);
                Logger.LogDebug($"Fireball exploded at {impact.ToString("F2")}.");
            }
            else { shot.Position += shot.Direction * distance; shot.Age += delta; }
        }
    }
    /// <summary>
    /// On a shot's first tick, an overlap test catches a shot that spawned inside a collider. After
    /// that, a sphere cast finds the nearest valid hit along this frame's path. The impact point is
    /// lifted 0.12 m along the surface normal; a hit at zero distance uses the shot's current
    /// position.
    /// </summary>
    private bool FindImpact(Shot shot, float distance, out Vector3 impact)
    {
        int mask = round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers;
        var caster = PlayerByClient(shot.Caster);
        if (shot.Age == 0)
        {
            int started = Physics.OverlapSphereNonAlloc(shot.Position, HitRadius, initialOverlaps, mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < started; i++)
                if (IsImpactCollider(initialOverlaps[i], caster)) { impact = shot.Position; return true; }
        }
        int count = Physics.SphereCastNonAlloc(shot.Position, HitRadius, shot.Direction, hitBuffer, distance, mask, QueryTriggerInteraction.Collide);
        float nearest = float.PositiveInfinity; impact = default;
        for (int i = 0; i < count; i++)
        {
            var hit = hitBuffer[i]; var collider = hit.collider;
            if (hit.distance >= nearest || !IsImpactCollider(collider, caster)) continue;
            nearest = hit.distance;
            impact = hit.distance > 0.001f ? hit.point + hit.normal * 0.12f : shot.Position;
        }
        return !float.IsPositiveInfinity(nearest);
    }
    /// <summary>
    /// The caster's own colliders and held object are never hit. Trigger colliders count only when
    /// they belong to an enemy collision detector or a player.
    /// </summary>
    private static bool IsImpactCollider(Collider collider, PlayerControllerB caster)
    {
        if (!collider) return false;
        if (caster && (collider.transform.IsChildOf(caster.transform) || (caster.currentlyHeldObjectServer &&
            collider.transform.IsChildOf(caster.currentlyHeldObjectServer.transform)))) return false;
        return !collider.isTrigger || collider.GetComponentInParent<EnemyAICollisionDetect>() ||
               collider.GetComponentInParent<PlayerControllerB>();
    }
    /// <summary>
    /// Plays the effect on the host first, then sends the same 41-byte packet (1+8+12+12+4+4) to
    /// every other client. Unused fields travel as zeros.
    /// </summary>
    private void Broadcast(EffectKind effect, ulong id, Vector3 position = default, Vector3 direction = default, float amount = 0, int damage = 0)
    {
        PlayEffect(effect, id, position, direction, amount, damage);
        using var writer = new FastBufferWriter(1 + 8 + 12 + 12 + 4 + 4, Allocator.Temp);
        byte kind = (byte)effect; writer.WriteValueSafe(kind); writer.WriteValueSafe(id); writer.WriteValueSafe(position);
        writer.WriteValueSafe(direction); writer.WriteValueSafe(amount); writer.WriteValueSafe(damage);
        foreach (ulong client in net.ConnectedClientsIds)
            if (client != net.LocalClientId) messenger.SendNamedMessage(EffectMessage, client, writer);
    }
    /// <summary>
    /// Only packets from the server with exactly EffectSize bytes remaining are applied.
    /// </summary>
    private void ReceiveEffect(ulong sender, FastBufferReader packet)
    {
        if (sender != NetworkManager.ServerClientId || packet.Length - packet.Position != EffectSize) return;
        packet.ReadValueSafe(out byte kind); packet.ReadValueSafe(out ulong id);
        packet.ReadValueSafe(out Vector3 position); packet.ReadValueSafe(out Vector3 direction);
        packet.ReadValueSafe(out float amount); packet.ReadValueSafe(out int damage);
        PlayEffect((EffectKind)kind, id, position, direction, amount, damage);
    }
    /// <summary>
    /// id means a client id for Charge, Cancel and Shatter, and a shot id for Launch, Miss and
    /// Burst.
    /// </summary>
    private void PlayEffect(EffectKind effect, ulong id, Vector3 position, Vector3 direction, float amount, int damage)
    {
        switch (effect)
        {
        case EffectKind.Charge:
            var caster = PlayerByClient(id);
            if (caster) BeginChargeEffect(id, caster, amount);
            // Only the caster, still holding localWand, starts the countdown that TickLocalCharge
            // waits on.
            if (id == net.LocalClientId && localWand) { localStart = Time.unscaledTime; localDuration = amount; }
            break;
        case EffectKind.Cancel: StopChargeEffect(id); break;
        case EffectKind.Launch: LaunchEffect(id, position, direction); break;
        case EffectKind.Miss: RemoveFlightEffect(id); break;
        // For Burst, amount carries the blast radius. Each peer damages only its own player.
        case EffectKind.Burst: RemoveFlightEffect(id); BurstEffect(position, amount); DamageLocalPlayer(position, amount, damage); break;
        case EffectKind.Shatter:
            ShatterEffect(position, direction); PlayOneShot(shatterSound, position, 0.72f, 18);
            // Only the client whose wand broke takes the shatter damage.
            if (id == net.LocalClientId && LocalPlayer && !LocalPlayer.isPlayerDead) LocalPlayer.DamagePlayer(damage); break;
        }
    }
    /// <summary>
    /// Camera shake depends only on distance: big under 14 m, small under 25 m. Damage applies only
    /// inside the radius.
    /// </summary>
    private void DamageLocalPlayer(Vector3 position, float radius, int damage)
    {
        var player = LocalPlayer;
        if (!player || !player.IsOwner || player.isPlayerDead || !player.isPlayerControlled) return;
        float distance = Vector3.Distance(position, player.transform.position);
        if (HUDManager.Instance)
        {
            if (distance < 14) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (distance < 25) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }
        if (distance >= radius) return;
        Vector3 body = player.transform.position + Vector3.up * 0.3f;
        // A blocked line spares the player beyond 4 m. Within 4 m only a vehicle in the way
        // protects them.
        if (BlastBlocked(position, body) && (distance > 4 || Physics.Linecast(position, body, LayerMask.GetMask("Vehicle"), QueryTriggerInteraction.Ignore))) return;
        // Push strength is 80 divided by the camera's distance, floored at 0.5 m: 40 at 2 m and at
        // most 160.
        Vector3 push = (player.gameplayCamera.transform.position - position).normalized * (80 / Mathf.Max(0.5f, (player.gameplayCamera.transform.position - position).magnitude));
        if (distance < LethalPlayerRadius) player.KillPlayer(push, causeOfDeath: CauseOfDeath.Blast);
        else player.DamagePlayer(damage, causeOfDeath: CauseOfDeath.Blast, force: push);
    }
    /// <summary>
    /// Runs only on the host, from TickHost. Occlusion is tested against the closest point on each
    /// collider's bounds. The hash sets make sure an enemy or mine with several colliders is
    /// handled once.
    /// </summary>
    private void DamageEnemiesAndMines(Vector3 position, float radius)
    {
        var enemies = new HashSet<EnemyAI>(); var mines = new HashSet<Landmine>();
        int mask = LayerMask.GetMask("Enemies", "EnemiesNotRendered", "MapHazards");
        foreach (var collider in Physics.OverlapSphere(position, radius, mask, QueryTriggerInteraction.Collide))
        {
            Vector3 surface = collider.bounds.ClosestPoint(position);
            if (BlastBlocked(position, surface)) continue;
            var detect = collider.GetComponentInParent<EnemyAICollisionDetect>();
            var enemy = detect ? detect.mainScript : collider.GetComponentInParent<EnemyAI>();
            if (enemy && enemy.IsSpawned && !enemy.isEnemyDead && enemies.Add(enemy))
            {
                // Spring-type enemies are despawned outright. Other enemies are hit only if their
                // type can die.
                if (enemy is SpringManAI) enemy.NetworkObject.Despawn();
                else if (enemy.enemyType && enemy.enemyType.canDie) enemy.HitEnemyClientRpc(EnemyBlastForce, -1, false, -1);
                continue;
            }
            var mine = collider.GetComponentInParent<Landmine>();
            // Mines are triggered only within 6 m (squared 36) of the blast, whatever the radius.
            if (mine && mine.IsSpawned && !mine.hasExploded && (surface - position).sqrMagnitude < 36 && mines.Add(mine)) mine.ExplodeMineServerRpc();
        }
    }
    /// <summary>
    /// Static room and default colliders and vehicles block a blast; triggers are ignored.
    /// </summary>
    private bool BlastBlocked(Vector3 position, Vector3 target) =>
        Physics.Linecast(position, target, round.collidersAndRoomMaskAndDefault |
            LayerMask.GetMask("Vehicle"), QueryTriggerInteraction.Ignore);

    /// <summary>
    /// True while a charge visual exists for that player. False when no plugin instance is set.
    /// </summary>
    internal static bool IsWandCharging(ulong playerId) => instance && instance.chargeVisuals.ContainsKey(playerId);
    /// <summary>
    /// Replaces any previous charge visual for the player. It attaches at WandTip on the held
    /// object, or 1.3 m above the player when nothing is held. The charge sound lives on the root
    /// so StopChargeEffect can find and stop it.
    /// </summary>
    private void BeginChargeEffect(ulong id, PlayerControllerB player, float duration)
    {
        StopChargeEffect(id); PrepareArt();
        var parent = player.currentlyHeldObjectServer ? player.currentlyHeldObjectServer.transform : player.transform;
        var root = new GameObject("Charging Fireball"); root.transform.SetParent(parent, false);
        root.transform.localPosition = parent == player.transform ? Vector3.up * 1.3f : WandTip;
        var orb = Part("Żar podczas ładowania", root.transform, sphere, core, Vector3.zero, Vector3.one * 0.075f);
        chargeVisuals[id] = new ChargeLight { Root = root, Orb = orb, Light = AddGlow(root, 1.65f, 1.1f),
            Start = Time.unscaledTime, Duration = duration };
        PlayCharge(root, duration, id == net.LocalClientId);
    }
    private void StopChargeEffect(ulong id)
    {
        if (!chargeVisuals.TryGetValue(id, out var effect)) return;
        if (effect.Root) { var source = effect.Root.GetComponent<AudioSource>(); if (source) source.Stop(); Destroy(effect.Root); }
        chargeVisuals.Remove(id);
    }
    /// <summary>
    /// Seven trailing spheres spiral at 0.04 m, turning 2.4 rad per step and sitting 0.115 m
    /// further back each time. Their size shrinks from 0.125 to 0.035. The first three use flame
    /// and the rest ember. The root is stored under the shot id so Miss and Burst can remove it.
    /// </summary>
    private void LaunchEffect(ulong id, Vector3 origin, Vector3 direction)
    {
        PrepareArt();
        var root = new GameObject("Fireball"); root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
        Part("Pomarańczowy płomień", root.transform, sphere, flame, Vector3.zero, new Vector3(0.23f, 0.23f, 0.31f));
        Part("Rozżarzone jądro", root.transform, sphere, core, Vector3.forward * 0.105f, Vector3.one * 0.12f);
        for (int i = 1; i <= 7; i++)
            Part("Ognisty ogon", root.transform, sphere, i < 4 ? flame : ember,
                new Vector3(Mathf.Sin(i * 2.4f) * 0.04f, Mathf.Cos(i * 2.4f) * 0.04f, -0.115f * i), Vector3.one * (0.14f - i * 0.015f));
        AddGlow(root, 3.4f, 3); PlayOneShot(launchSound, origin, 0.65f, 22);
        flightVisuals[id] = new FlightLight { Root = root, Start = origin, Direction = direction, Started = Time.time };
    }
    private void RemoveFlightEffect(ulong id)
    { if (flightVisuals.TryGetValue(id, out var effect)) { Destroy(effect.Root); flightVisuals.Remove(id); } }
    /// <summary>
    /// The ring is a 56-point looped line in local space. The light's range and the cloud spreads
    /// scale with the radius, and each burst is kept in bursts with its start time and radius.
    /// </summary>
    private void BurstEffect(Vector3 position, float radius)
    {
        PrepareArt();
        var root = new GameObject("Wybuch Fireballa"); root.transform.position = position;
        var flash = Part("Błysk wybuchu", root.transform, sphere, core, Vector3.zero, Vector3.one * 0.25f);
        var wave = root.AddComponent<LineRenderer>();
        wave.useWorldSpace = false; wave.loop = true; wave.sharedMaterial = flame; wave.positionCount = 56;
        bursts.Add(new BurstLight { Root = root, Flash = flash, Wave = wave, Light = AddGlow(root, radius * 1.4f, 14),
            Fire = BurstCloud(root.transform, "Płomień", 10, flame, ember, radius * 0.36f, false),
            Smoke = BurstCloud(root.transform, "Dym", 11, smoke, smoke, radius * 0.32f, false),
            Sparks = BurstCloud(root.transform, "Iskra", 26, core, ember, radius * 0.9f, true),
            Started = Time.time, Radius = radius });
        PlayOneShot(burstSound, position, 0.85f, 34);
    }
}
