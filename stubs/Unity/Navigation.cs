// Stand-in for Unity's navigation (UnityEngine.AI): the walkable ground is the plane y = 0, and an
// agent walks straight to its destination.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Finds the point of the ground plane below or above the position, when it lies within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float distance = System.Math.Abs(sourcePosition.y);
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), distance = distance, hit = distance <= maxDistance };
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, acceleration = 8f;
        public bool isStopped;
        public Vector3 velocity, destination;
        public bool hasPath;

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        private void Update()
        {
            if (!hasPath || isStopped) { velocity = Vector3.zero; return; }
            Vector3 to = destination - transform.position;
            float step = speed * Time.deltaTime;
            if (to.magnitude <= step) { transform.position = destination; ResetPath(); return; }
            velocity = to.normalized * speed;
            transform.position += velocity * Time.deltaTime;
        }
    }
}
