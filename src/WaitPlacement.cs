using System.Collections.Generic;
using System.Numerics;
using Nivalis;

namespace NivalisSlowDays
{
    internal static class WaitPlacement
    {
        private static Vector3 Numerics(UnityEngine.Vector3 v) =>
            new Vector3(v.x, v.y, v.z);

        private static UnityEngine.Vector3 Unity(Vector3 v) =>
            new UnityEngine.Vector3(v.X, v.Y, v.Z);

        private static PlacementCapsule Volume(Character character)
        {
            // Packs the character's clearance capsule into System.Numerics types for
            // PlacementCapsule.
            Cyvevia.NivalisMods.CharacterClearance.Volume(
                character, out var lower, out var upper, out float radius);
            return new PlacementCapsule(Numerics(lower), Numerics(upper), radius);
        }

        /// <summary>
        /// Keeps the character where it stands when that spot is on the NavMesh and clear, else moves
        /// it to the nearest clear point found step by step; then reserves its volume there. Clear
        /// means its capsule overlaps no other character's and no reservation, and the point's area
        /// costs no more than the area it stood in.
        /// </summary>
        internal static IEnumerable<byte> Place(Character character, PlacementReservations reservations)
        {
            var volume = Volume(character);
            var origin = Numerics(character.ThisTransform.position);
            var agent = character.Movement.Agent;
            var others = new List<PlacementCapsule>();
            foreach (var other in CharacterSnapshot())
                if (other != null && other.Pointer != character.Pointer && other.isActiveAndEnabled) others.Add(Volume(other));
            bool bound = agent.isActiveAndEnabled && agent.isOnNavMesh;
            // The hit's mask has the single bit of its area.
            float Cost(int mask) => PlacementCosts.Read(BitOperations.TrailingZeroCount(mask), bound, agent.GetAreaCost,
                UnityEngine.AI.NavMesh.GetAreaCost);
            bool onMesh = UnityEngine.AI.NavMesh.SamplePositionFilter(Unity(origin), out var start, 0.5f, agent.agentTypeID, agent.areaMask);
            // The origin's own area sets the limit, so its projection always passes it.
            float limit = onMesh ? Cost(start.mask) : float.PositiveInfinity;
            Vector3? Project(Vector3 point) =>
                UnityEngine.AI.NavMesh.SamplePositionFilter(Unity(point), out var hit, 0.5f, agent.agentTypeID, agent.areaMask) &&
                Cost(hit.mask) <= limit ? Numerics(hit.position) : null;
            bool Clear(Vector3 point)
            {
                var moved = volume.Offset(point - origin);
                return !reservations.Overlaps(moved) && !others.Exists(moved.Overlaps);
            }
            Vector3? projected = onMesh ? Numerics(start.position) : null;
            Vector3? target = null;
            if (PlacementSearch.CanRetainOrigin(origin, projected, Clear)) target = origin;
            else foreach (var step in PlacementSearch.FindSteps(origin, Project, Clear, found => target = found)) yield return step;
            if (target == null)
                throw new System.InvalidOperationException("Wait placement found no clear floor near " + character.name + ".");
            if (target.Value != origin)
            {
                if (agent.isActiveAndEnabled && agent.isOnNavMesh && !agent.Warp(Unity(target.Value)))
                    throw new System.InvalidOperationException("Wait placement warp failed for " + character.name + ".");
                character.ThisTransform.position = Unity(target.Value);
            }
            reservations.Reserve(character.Pointer, volume.Offset(target.Value - origin));
        }

        /// <summary>
        /// Copies the instance collection into a list, so callers can iterate it while characters
        /// are added or removed.
        /// </summary>
        private static List<Character> CharacterSnapshot()
        {
            var result = new List<Character>();
            var enumerator = Character.instances.GetEnumerator();
            while (enumerator.MoveNext()) result.Add(enumerator.Current);
            return result;
        }
    }
}
