// Stand-in for the host game's enemies, hazards and special items (Assembly-CSharp): EnemyAI and the
// kinds src/ names, Turret, Landmine and the items it treats apart. They hold the fields src/ reads and
// writes; the game's own behaviour is not rebuilt beyond the boombox's music and a walkie's speaker.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Enemies, traps and items here follow a few direct rules in place of the game's AI. A hit
/// subtracts force from enemyHP and kills at zero when canDie is set. Sight is a cone, range and
/// linecast test over allPlayerScripts. Explosions, spikes and shotgun rays damage players on the
/// spot.
/// </summary>
public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canDie = true;
    public bool isOutsideEnemy;
    public GameObject enemyPrefab;
    public bool isDaytimeEnemy;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public UnityEngine.AI.NavMeshAgent agent;
    public Vector3 destination;
    public bool isOutside;
    public float stunNormalizedTimer;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public Transform eye;
    public bool inSpecialAnimation, isInsidePlayerShip, moveTowardsDestination = true;

    /// <summary>
    /// This is empty here, so no enemy moves, chases or syncs. In the game, the base Update drives
    /// the agent toward destination.
    /// </summary>
    public virtual void Update() { }
    /// <summary>
    /// This only sets isEnemyDead here. The game's KillEnemy also plays the death animation and
    /// stops the creature.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false) => isEnemyDead = true;
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie) KillEnemy();
    }
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID) =>
        HitEnemy(force, playerWhoHit >= 0 ? StartOfRound.Instance.allPlayerScripts[playerWhoHit] : null, playHitSFX, hitID);
    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false) =>
        playerScript && playerScript.isPlayerControlled && !playerScript.isPlayerDead && (!cannotBeInShip || !playerScript.isInHangarShipRoom);

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        PlayerControllerB player = other ? other.GetComponentInParent<PlayerControllerB>() : null;
        return !isEnemyDead && !inKillAnimation && PlayerIsTargetable(player) ? player : null;
    }

    public virtual void OnCollideWithPlayer(Collider other) => MeetsStandardPlayerCollisionConditions(other)?.DamagePlayer(20, causeOfDeath: CauseOfDeath.Mauling);

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1) =>
        CheckLineOfSightForClosestPlayer(width, range, proximityAwareness);

    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB closest = null;
        float nearest = range;
        foreach (PlayerControllerB player in StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : Array.Empty<PlayerControllerB>())
        {
            Vector3 offset = player.transform.position - transform.position;
            float distance = offset.magnitude;
            bool inView = distance < proximityAwareness || Vector3.Angle(transform.forward, offset) <= width;
            if (!PlayerIsTargetable(player) || distance >= nearest - bufferDistance || !inView ||
                Physics.Linecast(transform.position, player.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            closest = player;
            nearest = distance;
        }
        return closest;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript?.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return mainScript != null;
    }
    private void OnTriggerStay(Collider other) => mainScript?.OnCollideWithPlayer(other);
}

public class HoarderBugAI : EnemyAI { public AudioClip[] chitterSFX = Array.Empty<AudioClip>(); }
public class PufferAI : EnemyAI
{
    public AudioClip[] footstepsSFX = Array.Empty<AudioClip>(), frightenSFX = Array.Empty<AudioClip>();
    public AudioClip angry, rattleTail;
}
public class FlowermanAI : EnemyAI { public AudioSource creatureAngerVoice; }
public class SpringManAI : EnemyAI { public AudioClip[] springNoises = Array.Empty<AudioClip>(); }
public class CrawlerAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI
{
    public void DodgedEnemyHitServerRpc() { }
    public void HitByEnemyServerRpc() => HitByEnemyClientRpc();
    public void HitByEnemyClientRpc() => HitEnemy();
}
public class MaskedPlayerEnemy : EnemyAI
{
    public bool allowSpawningWithoutPlayer, ventAnimationFinished;
    public void SetEnemyAsHavingNoPlayerServerRpc() => allowSpawningWithoutPlayer = true;
    public void SetEnemyOutside(bool outside = false) => isOutside = outside;
    public void SetVisibilityOfMaskedEnemy() { }
}

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public Transform aimPoint;
    public PlayerControllerB targetPlayerWithRotation;
    public AudioSource mainAudio, berserkAudio, farAudio, bulletCollisionAudio;
    public ParticleSystem bulletParticles;
    public void ToggleTurretEnabled(bool enabled) => ToggleTurretEnabledLocalClient(enabled);
    public void ToggleTurretEnabledLocalClient(bool enabled) => turretActive = enabled;
    /// <summary>
    /// This is empty here, so a turret never turns, targets or fires. The game's turret runs its
    /// detection and firing from Update.
    /// </summary>
    private void Update() { }

    public PlayerControllerB CheckForPlayersInLineOfSight(float radius = 2f, bool angleRangeCheck = false)
    {
        Transform from = aimPoint ? aimPoint : transform;
        if (!Physics.Raycast(new Ray(from.position, from.forward), out RaycastHit hit, 30f, ~0, QueryTriggerInteraction.Ignore)) return null;
        return hit.collider.GetComponentInParent<PlayerControllerB>();
    }
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public bool mineActivated = true;
    public void ToggleMine(bool enabled) => ToggleMineEnabledLocalClient(enabled);
    public void ToggleMineEnabledLocalClient(bool enabled) => mineActivated = enabled;
    private void OnTriggerEnter(Collider other) { }
    private void OnTriggerExit(Collider other)
    {
        if (mineActivated && !hasExploded && other.GetComponentInParent<PlayerControllerB>()) SetOffMineAnimation();
    }
    public void SetOffMineAnimation() => Detonate();
    public void ExplodeMineServerRpc() => SetOffMineAnimation();
    public void Detonate()
    {
        hasExploded = true;
        SpawnExplosion(transform.position + Vector3.up, true, 5.7f, 6f);
    }
    private System.Collections.IEnumerator TriggerOtherMineDelayed(Landmine mine)
    {
        yield return null;
        if (!mine.hasExploded) mine.SetOffMineAnimation();
    }

    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        foreach (PlayerControllerB player in StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : Array.Empty<PlayerControllerB>())
        {
            float distance = Vector3.Distance(player.transform.position, explosionPosition);
            if (distance < killRange) player.KillPlayer(Vector3.up * physicsForce, true, CauseOfDeath.Blast);
            else if (distance < damageRange) player.DamagePlayer(nonLethalDamage, causeOfDeath: CauseOfDeath.Blast);
        }
    }
}

public class SpikeRoofTrap : NetworkBehaviour
{
    /// <summary>
    /// This kills any player standing in the trigger on every physics step. The game's spike trap
    /// kills only as the spikes slam down.
    /// </summary>
    private void OnTriggerStay(Collider other) => other.GetComponentInParent<PlayerControllerB>()?.KillPlayer(Vector3.down, true, CauseOfDeath.Crushing);
}

public class SandSpiderWebTrap : MonoBehaviour
{
    /// <summary>
    /// This is empty here, so webs never slow or snag a player as the game's webs do.
    /// </summary>
    private void OnTriggerStay(Collider other) { }
}

public class WalkieTalkie : GrabbableObject
{
    public bool speakingIntoWalkieTalkie;
    public void SwitchWalkieTalkieOn(bool on) => isBeingUsed = on;
    public override void Update() { }
    public void SetPlayerSpeakingOnWalkieTalkieServerRpc(int playerId) => StartOfRound.Instance.allPlayerScripts[playerId].speakingToWalkieTalkie = true;
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded;

    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        if (shellsLoaded <= 0) return;
        shellsLoaded--;
        if (Physics.Raycast(shotgunPosition, shotgunForward, out RaycastHit hit, 30f))
            hit.collider.GetComponentInParent<PlayerControllerB>()?.DamagePlayer(100, causeOfDeath: CauseOfDeath.Gunshots);
    }
}

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
    public int bodyID;
    public bool testBody;
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public GrabbableObject grabBodyObject;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public float itemSpawnRange;
    public bool spawnUsed;
    public bool spawnedItemsCopyPosition;
    public Transform spawnWithParent;
}

public class BoomboxItem : GrabbableObject
{
    public AudioClip[] musicAudios = Array.Empty<AudioClip>();
    public AudioSource boomboxAudio;
    public bool isPlayingMusic;

    /// <summary>Use starts one of the music clips, and the next use stops it.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isPlayingMusic = !isPlayingMusic && musicAudios.Length > 0;
        if (!boomboxAudio) return;
        if (!isPlayingMusic) { boomboxAudio.Stop(); return; }
        boomboxAudio.clip = musicAudios[UnityEngine.Random.Range(0, musicAudios.Length)];
        boomboxAudio.Play();
    }
}

public class FlashlightItem : GrabbableObject
{
    public void SwitchFlashlight(bool on) => isBeingUsed = on;
}

public class DepositItemsDesk : NetworkBehaviour
{
    public System.Collections.Generic.List<GrabbableObject> itemsOnCounter = new System.Collections.Generic.List<GrabbableObject>();
}

public class PlayAudioAnimationEvent : MonoBehaviour
{
    public AudioClip audioToPlay, audioToPlayB;
    public GameObject destroyObject;
    public UnityEngine.Events.UnityEvent onAnimationEventCalled;
    public bool playAudibleNoise;
    // The sound events a creature's clips call by name; no clip fires them here.
    public void PlayAudio1() { }
    public void PlayAudio1RandomClip() { }
    public void PlayAudio2RandomClip() { }
    public void PlayAudioB1() { }
    public void PlayAudio1Oneshot() { }
    public void PlayAudio2() { }
    public void PlayAudioB2() { }
    public void PlayAudio2Oneshot() { }
    public void PlayAudio3Oneshot() { }
    public void StopAudio() { }
    public void PauseAudio() { }
    public void PlayAudio1DefaultClip() { }
    public void PlayAudio1DefaultClipIfNotPlaying() { }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; set; }
    public float earsRingingTimer;
    public bool alternateEarsRinging;
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}
