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
