/*
 * Moves a character's NavMesh agent and transform back onto walkable mesh after a wait, in one of
 * two ways. RestoreServiceFloor does nothing if the character already stands on the mesh, and
 * otherwise lowers it onto a nearby floor that is on the mesh. RestoreRoute puts the character at
 * its current progress along a complete path, and throws if the path, the progress or the
 * resulting point is invalid. Both warp the agent when it is active and on the mesh, then set the
 * transform and clear Snap.
 */
using Nivalis;
using UnityEngine;
using UnityEngine.AI;

namespace NivalisSlowDays;

internal static class WaitMovement {
    internal static void RestoreServiceFloor(Character character) {
        var position = character.ThisTransform.position;
        var agent = character.Movement.Agent;
        // Standing within 0.05 of mesh of this agent type and area mask counts as already
        // restored.
        if (UnityEngine.AI.NavMesh.SamplePositionFilter(
                position, out var hit, 0.05f, agent.agentTypeID, agent.areaMask) &&
            Vector3.Distance(position, hit.position) <= 0.05f) return;

        var floor = CharacterUtils.DetectFloorPosition(position, 2.5f);
        // Drop is positive when the floor is below: standing at y 3.4 over a floor at y 3.0 gives
        // 0.4, which is accepted, while a drop of 2.0 is rejected for exceeding 1.25.
        float drop = position.y - floor.y;
        UnityEngine.AI.NavMeshHit confirmed;
        // A failed check here returns quietly, unlike RestoreRoute, which throws; a non-finite
        // drop also returns.
        if (!float.IsFinite(drop) || drop <= 0.05f || drop > 1.25f ||
            !UnityEngine.AI.NavMesh.SamplePositionFilter(
                floor, out confirmed, 0.1f, agent.agentTypeID, agent.areaMask) ||
            Vector3.Distance(floor, confirmed.position) > 0.1f) return;
        // Warp is tried only for an active agent on the mesh; otherwise only the transform moves.
        if (agent.isActiveAndEnabled && agent.isOnNavMesh && !agent.Warp(confirmed.position))
            throw new System.InvalidOperationException(
                "Wait service floor warp failed for " + character.name + ".");
        character.ThisTransform.position = confirmed.position;
        character.Snap = false;
        Plugin.ModLog.LogInfo(
            $"Wait service floor restored: character={character.name}; " +
            $"from={position}; position={confirmed.position}.");
    }

    internal static void RestoreRoute(Character character) {
        var movement = character.Movement;
        var path = movement.Path;
        // The caller already picks this method only for PathComplete paths, but it is checked
        // again here, along with the need for at least two corners.
        if (path is null || path.status != UnityEngine.AI.NavMeshPathStatus.PathComplete ||
            path.corners.Length < 2)
            throw new System.InvalidOperationException(
                "Wait movement has no complete native route for " + character.name + ".");
        float progress = movement.PathProgress;
        if (!float.IsFinite(progress) || progress < 0f || progress > 1f)
            throw new System.InvalidOperationException(
                $"Wait movement has invalid route progress {progress} for {character.name}.");

        var route = movement.PathPosition(progress);
        var agent = movement.Agent;
        UnityEngine.AI.NavMeshHit hit;
        // The route point must be finite and within 0.1 of mesh; the sampled hit, not the raw
        // point, becomes the position.
        if (!float.IsFinite(route.x) || !float.IsFinite(route.y) ||
            !float.IsFinite(route.z) ||
            !UnityEngine.AI.NavMesh.SamplePositionFilter(
                route, out hit, 0.1f, agent.agentTypeID, agent.areaMask) ||
            Vector3.Distance(route, hit.position) > 0.1f)
            throw new System.InvalidOperationException(
                $"Wait movement route position is off mesh for {character.name}: {route}.");
        if (agent.isActiveAndEnabled && agent.isOnNavMesh &&
            !agent.Warp(hit.position))
            throw new System.InvalidOperationException(
                "Wait movement warp failed for " + character.name + ".");
        character.ThisTransform.position = hit.position;
        character.Snap = false;
    }
}
