// Stand-in for UnityEngine's Animator, colliders and AI NavMesh. The NavMesh is a list of flat
// walkable floor rectangles; sampling returns the nearest floor point within a distance.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips, Head, LeftHand, RightHand }

    public sealed class AnimationEvent : Il2CppSystem.Object { }

    public sealed class AnimationClip : Object
    {
        public bool isLooping;
        public float length = 1f;
        public Il2CppReferenceArray<AnimationEvent> events = Array.Empty<AnimationEvent>();
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime, speed, speedMultiplier;
    }

    /// <summary>One layer; a state is a full path hash mapped to a clip. Time advances once per frame.</summary>
    public sealed class Animator : Behaviour
    {
        static bool ticking;
        public readonly Dictionary<int, AnimationClip> states = new();
        int current;
        float time;
        public float speed = 1f;
        public bool isInitialized => states.Count > 0;
        public int layerCount => 1;

        public Animator()
        {
            if (ticking) return;
            ticking = true;
            Engine.AfterUpdate += () => { foreach (var animator in Live<Animator>()) if (animator.isActiveAndEnabled) animator.Advance(); };
        }

        void Advance()
        {
            if (states.TryGetValue(current, out var clip)) time += Time.deltaTime * speed / clip.length;
        }

        /// <summary>
        /// Always false in this stub, which has no transitions; Unity returns true while the layer
        /// blends from one state into another.
        /// </summary>
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) =>
            new() { fullPathHash = current, normalizedTime = time, speed = 1f, speedMultiplier = speed };

        public void GetCurrentAnimatorClipInfo(int layer, Il2CppSystem.Collections.Generic.List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (states.TryGetValue(current, out var clip)) clips.Add(new AnimatorClipInfo { clip = clip, weight = 1f });
        }

        /// <summary>A hash of 0 replays the current state, as in Unity.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (stateNameHash != 0) current = stateNameHash;
            time = normalizedTime;
        }

        public void Rebind() { current = states.Keys.FirstOrDefault(); time = 0; }
    }

    public class Collider : Behaviour
    {
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public sealed class CapsuleCollider : Collider
    {
        public int direction = 1;
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        /// <summary>
        /// The height always lies along y here and neither radius nor height is scaled by the
        /// transform. Unity orients the capsule along direction and scales it with the transform.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), new Vector3(radius * 2, height, radius * 2));
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public int mask;
        public bool hit;
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public sealed class NavMeshPath : Il2CppSystem.Object
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Il2CppStructArray<Vector3> corners = Array.Empty<Vector3>();
    }

    public static class NavMesh
    {
        /// <summary>A walkable floor: x and z ranges at one height, in one area.</summary>
        public readonly record struct Floor(float MinX, float MaxX, float MinZ, float MaxZ, float Y, int Area);
        public static readonly List<Floor> floors = new();
        public static readonly float[] areaCosts = { 1f, 1f, 1f, 5f };

        public static float GetAreaCost(int areaIndex) => areaCosts[areaIndex];

        /// <summary>
        /// agentTypeID is ignored here, so every floor counts for every agent type; Unity's
        /// filtered sampling only searches the NavMesh built for that agent type.
        /// </summary>
        public static bool SamplePositionFilter(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int agentTypeID, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            foreach (var floor in floors)
            {
                if ((areaMask & (1 << floor.Area)) == 0) continue;
                var point = new Vector3(Math.Clamp(sourcePosition.x, floor.MinX, floor.MaxX), floor.Y, Math.Clamp(sourcePosition.z, floor.MinZ, floor.MaxZ));
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= best) { best = distance; hit = new NavMeshHit { position = point, mask = 1 << floor.Area, hit = true }; }
            }
            return hit.hit;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float radius = 0.3f, height = 1.8f, baseOffset;
        public int agentTypeID, areaMask = -1;
        readonly float[] costs = (float[])NavMesh.areaCosts.Clone();
        public bool isOnNavMesh => NavMesh.SamplePositionFilter(transform.position, out var hit, 0.05f, agentTypeID, areaMask);
        public float GetAreaCost(int areaIndex) => costs[areaIndex];
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePositionFilter(newPosition, out var hit, 0.1f, agentTypeID, areaMask)) return false;
            transform.position = hit.position;
            return true;
        }
    }
}
