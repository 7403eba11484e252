// Stand-in for the host game's enemies, hazards and special items (Assembly-CSharp): EnemyAI and the
// kinds src/ names, Turret, Landmine and the items it treats apart. They hold the fields src/ reads and
// writes; the game's own behaviour is not rebuilt.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canDie = true;
    public bool isOutsideEnemy;
    public GameObject enemyPrefab;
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

    public virtual void Update() { }
    public virtual void DoAIInterval() { }
    public virtual void KillEnemy(bool destroy = false) => isEnemyDead = true;
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie) KillEnemy();
    }
    public void SetDestinationToPosition(Vector3 position, bool checkForPath = false) => destination = position;
    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;
}

public class HoarderBugAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { }
public class MaskedPlayerEnemy : EnemyAI { }

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public void ToggleTurretEnabled(bool enabled) => turretActive = enabled;
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public bool mineActivated = true;
    public void ToggleMine(bool enabled) => mineActivated = enabled;
}

public class WalkieTalkie : GrabbableObject
{
    public bool isBeingUsed;
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded;
    public bool safetyOn = true;
}

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public int spawnableItems;
    public float itemSpawnRange;
    public bool spawnUsed;
}
