/*
 * Captures an agent together with its character and ghost at construction, and later checks
 * whether that binding still holds. IsCurrent is false when the agent or character is gone or
 * disabled. It is true when the agent still points at the recorded character and ghost. It throws
 * when the ghost's loaded view is this agent but the recorded identities no longer match.
 */
using Nivalis;
using Nivalis.GhostSystem.Ai;

namespace NivalisSlowDays;

/// <summary>Identity recorded for an independently simulated NPC.</summary>
internal sealed class WaitActor
{
    internal readonly Agent Agent;
    internal readonly Character Character;
    internal readonly AgentGhost? Ghost;

    internal WaitActor(Agent agent)
    {
        Agent = agent;
        Character = agent.Character;
        Ghost = agent.MyGhost;
    }

    internal bool IsCurrent
    {
        get
        {
            if (Agent == null || !Agent.isActiveAndEnabled || Character == null || !Character.isActiveAndEnabled)
                return false;
            if (Ghost != null && Agent.Character?.Pointer == Character.Pointer &&
                Agent.MyGhost?.Pointer == Ghost.Pointer)
                return true;
            if (Ghost != null && Ghost.IsValid && Ghost.HasLoadedView && Ghost.LoadedView?.Pointer == Agent.Pointer)
                throw new InvalidOperationException($"Wait view binding is inconsistent for agent {Ghost.Id}.");
            return false;
        }
    }
}
