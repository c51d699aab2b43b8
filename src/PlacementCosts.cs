/*
 * Geometry helpers for placing characters: a capsule overlap test, a registry of reserved capsules
 * per character and a ring search for the nearest clear spot around an origin. Find runs FindSteps
 * to its end and returns its result. FindSteps yields once per sampled point, so a caller can also
 * spread the search over several frames, and it hands its answer to the callback only at the end.
 * Read picks the agent cost when bound and the world cost otherwise.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace NivalisSlowDays;

internal static class PlacementCosts
    {
        internal static float Read(int area, bool bound, System.Func<int, float> agentCost, System.Func<int, float> worldCost) =>
            bound ? agentCost(area) : worldCost(area);
    }

    internal readonly record struct PlacementCapsule(Vector3 Lower, Vector3 Upper, float Radius)
    {
        internal PlacementCapsule Offset(Vector3 delta) => new(Lower + delta, Upper + delta, Radius);
        internal bool Overlaps(PlacementCapsule other)
        {
            // Native colliders are capsules on Y. Approximate each by its axis segment and
            // include a small personal gap, rather than accepting the old AABB corner contact.
            float vertical = System.Math.Max(0f, System.Math.Max(other.Lower.Y - Upper.Y, Lower.Y - other.Upper.Y));
            // Horizontal distance uses only the lower points, treating each axis as vertical. With
            // radii 0.3 and 0.3 the limit is 0.64, and capsules 0.6 apart at overlapping heights
            // give 0.36 < 0.4096, so they overlap.
            float dx = Lower.X - other.Lower.X, dz = Lower.Z - other.Lower.Z;
            float limit = Radius + other.Radius + 0.04f;
            return dx * dx + vertical * vertical + dz * dz < limit * limit;
        }
    }

    internal sealed class PlacementReservations
    {
        readonly Dictionary<nint, PlacementCapsule> positions = new();
        /// <summary>
        /// One capsule per character; reserving again replaces the earlier one.
        /// </summary>
        internal void Reserve(nint character, PlacementCapsule volume) => positions[character] = volume;
        internal void Release(nint character) => positions.Remove(character);
        internal bool Overlaps(PlacementCapsule candidate)
        {
            foreach (var volume in positions.Values) if (candidate.Overlaps(volume)) return true;
            return false;
        }
    }

    internal static class PlacementSearch
    {
        internal const float Range = 3.2f;
        /// <summary>
        /// The origin is kept only if its projection lands within 0.01 of it (squared 1e-4) and the
        /// spot is clear.
        /// </summary>
        internal static bool CanRetainOrigin(Vector3 origin, Vector3? projected, System.Func<Vector3, bool> clear) =>
            projected.HasValue && (projected.Value - origin).LengthSquared() < 1e-4f && clear(origin);

        internal static Vector3? Find(Vector3 origin, System.Func<Vector3, Vector3?> project,
            System.Func<Vector3, bool> clear)
        {
            Vector3? best = null;
            foreach (var _ in FindSteps(origin, project, clear, result => best = result)) { }
            return best;
        }

        internal static System.Collections.Generic.IEnumerable<byte> FindSteps(Vector3 origin,
            System.Func<Vector3, Vector3?> project, System.Func<Vector3, bool> clear,
            System.Action<Vector3?> completed)
        {
            Vector3? best = null; float score = float.PositiveInfinity;
            // The second, offset pass runs only if the first found no clear spot.
            for (int pass = 0; pass < 2 && best == null; pass++)
            {
                // Pass 0 samples rings 0 to 8 at 0.4 steps, from 0 to 3.2. Pass 1 starts at ring
                // 1, turns each spoke by half a step (11.25°) and uses ring*0.4-0.2, from 0.2 to
                // 3.0, so its points fall between the first pass's.
                for (int ring = pass; ring <= 8; ring++)
                for (int spoke = 0; spoke < (ring == 0 ? 1 : 16); spoke++)
                {
                    // Yields before every sample, including samples later skipped, so each step
                    // costs one point.
                    yield return 0;
                    float azimuth = (spoke + pass * 0.5f) * (MathF.PI / 8);
                    float distance = ring * 0.4f - pass * 0.2f;
                    var point = new Vector3(origin.X + MathF.Cos(azimuth) * distance, origin.Y,
                        origin.Z + MathF.Sin(azimuth) * distance);
                    var candidate = project(point);
                    if (candidate == null) continue;
                    var delta = candidate.Value - origin;
                    float vertical = MathF.Abs(delta.Y), radial = delta.LengthSquared();
                    // Distance is measured from the origin to the projected point and includes
                    // height. Points more than 0.5 off vertically, beyond Range or not strictly
                    // closer than the best are rejected before clear is called.
                    if (vertical > 0.5f || radial > Range * Range || radial >= score) continue;
                    if (clear(candidate.Value)) { best = candidate; score = radial; }
                }
            }
            // Receives null when nothing clear was found, and is reached only if the enumeration
            // runs to its end.
            completed(best);
        }
    }
