// Stand-in for Unity's navigation module (UnityEngine.AI). There is no baked nav mesh here: the solid
// surface of the level's geometry layers counts as walkable, found by a ray cast downwards, and a path
// is the straight line.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID;
        public int areaMask;
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners = new Vector3[0];
    }

    public static class NavMesh
    {
        /// <summary>
        /// areaMask is ignored here, unlike Unity, which samples only the nav mesh areas named in
        /// the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            int walkable = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain", "MiscLevelGeometry");
            if (!Physics.Raycast(sourcePosition + Vector3.up * maxDistance, Vector3.down, out RaycastHit ground, maxDistance * 2f,
                walkable == 0 ? Physics.DefaultRaycastLayers : walkable, QueryTriggerInteraction.Ignore)) return false;
            if (Vector3.Distance(ground.point, sourcePosition) > maxDistance) return false;
            hit = new NavMeshHit { position = ground.point, distance = Vector3.Distance(ground.point, sourcePosition), hit = true };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
    }

    public class NavMeshAgent : Behaviour
    {
        public int areaMask = ~0;
        public int agentTypeID;
        public bool isOnNavMesh = true;
        public bool isOnOffMeshLink;
        public bool isStopped;
        public Vector3 destination;

        /// <summary>
        /// Setting a destination never moves the agent in this stub; Unity steers the agent along a
        /// computed path toward the target.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return isOnNavMesh;
        }

        public void ResetPath() => destination = transform.position;

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.corners = new[] { transform.position, targetPosition };
            path.status = isOnNavMesh ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return isOnNavMesh;
        }
    }
}
