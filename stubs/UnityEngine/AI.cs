// Stand-in for Unity's navigation (UnityEngine.AI): the walkable floor is the top of the level geometry
// below a point, NavMesh.Raycast finds no edge, and a NavMeshAgent goes straight to its destination at
// its speed, on that floor.
namespace UnityEngine.AI
{
    /// <summary>
    /// Every area mask is ignored, SetDestination and Warp always return true, and the agent moves
    /// at constant speed without acceleration or turning, where Unity's agent accelerates and can
    /// fail to find a path or navmesh point.
    /// </summary>
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Physics.FloorBelow(sourcePosition, maxDistance, out var top)) return false;
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, top, sourcePosition.z), distance = sourcePosition.y - top };
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool isStopped;
        public Vector3 velocity { get; private set; }
        public Vector3 destination { get; private set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, 1f, NavMesh.AllAreas);
        public Vector3 steeringTarget => hasPath ? destination : transform.position;
        public float remainingDistance
        {
            get { var d = destination - transform.position; d.y = 0f; return hasPath ? d.magnitude : 0f; }
        }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return true;
        }

        public bool Warp(Vector3 position)
        {
            if (NavMesh.SamplePosition(position, out var hit, 2f, NavMesh.AllAreas)) position = hit.position;
            transform.position = position;
            hasPath = false;
            return true;
        }

        void Update()
        {
            var from = transform.position;
            if (!hasPath || isStopped) { velocity = Vector3.zero; return; }
            var flat = destination - from;
            flat.y = 0f;
            var step = Vector3.MoveTowards(Vector3.zero, flat, speed * Time.deltaTime);
            var to = from + step;
            if (NavMesh.SamplePosition(to + Vector3.up * 0.5f, out var hit, 3f, NavMesh.AllAreas)) to.y = hit.position.y;
            transform.position = to;
            velocity = Time.deltaTime > 0f ? step / Time.deltaTime : Vector3.zero;
            if ((flat - step).sqrMagnitude < 1e-6f) hasPath = false;
        }
    }
}
