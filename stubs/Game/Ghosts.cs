// Stand-in for the game's ghost system (Nivalis assembly): every NPC is a ghost that the
// simulators move along a straight route and send to a venue when the visit action's
// requirements are met; its loaded view (an Agent with a Character) follows it.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;
using UnityEngine.AI;

namespace Nivalis.GhostSystem
{
    public class Ghost : Il2CppSystem.Object
    {
        public int Id;
        public bool IsValid = true;
        public Vector3 GhostPosition;
        public BaseGhostView LoadedView;
        public bool PreventBaseGhostViewDeactivation;
        public bool NeedsSync;
        public bool HasLoadedView => LoadedView != null;
        public void UpdateView() { if (HasLoadedView) LoadedView.SyncFromGhost(); }
        public void MarkNeedsSyncNow() => NeedsSync = true;
    }

    public class BaseGhostView : MonoBehaviour
    {
        public Ghost BaseGhost;
        public void SnapToGhost() => transform.position = BaseGhost.GhostPosition;
        internal virtual void SyncFromGhost() => SnapToGhost();
    }

    public sealed class GhostManager : Singleton<GhostManager>
    {
        public readonly List<Ghost> ghosts = new();
        public readonly Il2CppSystem.Collections.Generic.List<Ghost> _registrationList = new(), _deregistrationList = new();
        public void Register(Ghost ghost) => _registrationList.Add(ghost);
        public void FlushGhostOperationQueues()
        {
            foreach (var ghost in _registrationList) ghosts.Add(ghost);
            foreach (var ghost in _deregistrationList) ghosts.Remove(ghost);
            _registrationList.Clear();
            _deregistrationList.Clear();
        }
    }

    public abstract class GhostSimulator : Il2CppSystem.Object
    {
        public bool IsSkippingTime;
        public abstract void UpdateSimulator(float deltaTime);
        protected static IEnumerable<Ai.AgentGhost> Agents => GhostManager.Instance.ghosts.OfType<Ai.AgentGhost>().Where(g => g.IsValid);
    }
}

namespace Nivalis.GhostSystem.Ai
{
    public enum Activity { Idle, Walking, Eating }

    public sealed class AgentCommand : Il2CppSystem.Object
    {
        public Activity Activity;
        public int StateHash;
    }

    public sealed class AgentGhost : Ghost
    {
        public const float HungerLimit = 20f, MealSeconds = 3f, Speed = 1.5f;
        public string Name;
        public Vector3 Home, RouteStart, RouteEnd;
        public float RouteProgress, Hunger, MealLeft;
        public Activity Activity;
        public Venue Target;

        /// <summary>Routes run on the floor (y 0); a venue's guest walks to the foot of its service point.</summary>
        public void Walk(Vector3 to, Venue venue)
        {
            (RouteStart, RouteEnd) = (new Vector3(GhostPosition.x, 0, GhostPosition.z), new Vector3(to.x, 0, to.z));
            (RouteProgress, Target, Activity) = (0f, venue, Activity.Walking);
        }

        /// <summary>Moves along the route; on arrival at a venue the visit (a meal sold) begins.</summary>
        internal void Move(float seconds)
        {
            if (Activity != Activity.Walking) return;
            float length = Vector3.Distance(RouteStart, RouteEnd);
            RouteProgress = length == 0 ? 1f : Math.Min(1f, RouteProgress + Speed * seconds / length);
            GhostPosition = Vector3.Lerp(RouteStart, RouteEnd, RouteProgress);
            if (RouteProgress < 1f) return;
            if (Target == null) { Activity = Activity.Idle; return; }
            Target.Serve(this);
            (Activity, MealLeft, Hunger, GhostPosition) = (Activity.Eating, MealSeconds, 0f, Target.ServicePoint);
        }
    }

    public sealed class Agent : BaseGhostView
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Agent> instances = new();
        public Character Character;
        public AgentGhost MyGhost => BaseGhost as AgentGhost;
        public int[] States = new int[3];

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
        void OnDisable() { }
        void Update() => UpdateViewCommand();
        void LateUpdate() => SnapToView();

        /// <summary>The view follows its ghost and plays the ghost's activity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateViewCommand()
        {
            var ghost = MyGhost;
            if (ghost == null || Character == null) return;
            Character.ThisTransform.position = ghost.GhostPosition;
            if (ghost.Activity == (Character.currentTask?.command.Activity ?? Activity.Idle)) return;
            if (ghost.Activity == Activity.Idle) Character.EndAction();
            else Character.ExecuteCommand(new AgentCommand { Activity = ghost.Activity, StateHash = States[(int)ghost.Activity] });
        }

        /// <summary>Position feedback: the ghost takes the view's position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SnapToView()
        {
            if (MyGhost != null && Character != null) MyGhost.GhostPosition = Character.ThisTransform.position;
        }

        /// <summary>Brings the view to its ghost: position, and the route while walking.</summary>
        internal override void SyncFromGhost()
        {
            var ghost = MyGhost;
            Character.ThisTransform.position = ghost.GhostPosition;
            var movement = Character.Movement;
            movement.Path = new NavMeshPath();
            if (ghost.Activity != Activity.Walking) return;
            movement.Path.status = NavMeshPathStatus.PathComplete;
            movement.Path.corners = new[] { ghost.RouteStart, ghost.RouteEnd };
            movement.PathProgress = ghost.RouteProgress;
        }
    }

    public sealed class AgentGhostSimulator : MonoBehaviour
    {
        public bool _isInitialized;
        public Il2CppReferenceArray<GhostSystem.GhostSimulator> simulators;
        public TimeOfDayManager.TimeStamp _lastRecordedTime;
        public readonly VisitVenueAgentActionType visit = new();

        void Update()
        {
            if (!_isInitialized || !(Time.deltaTime > 0f)) return;
            UpdateAgentActions(Time.deltaTime);
            foreach (var simulator in simulators) simulator.UpdateSimulator(Time.deltaTime);
        }

        void LateUpdate() => _lastRecordedTime = TimeOfDayManager.CurrentTime;

        /// <summary>Meals end and the diner walks home; a hungry idle agent walks to the nearest venue that admits it.</summary>
        public void UpdateAgentActions(float seconds)
        {
            foreach (var ghost in GhostManager.Instance.ghosts.OfType<AgentGhost>().Where(g => g.IsValid))
            {
                if (ghost.Activity == Activity.Eating && (ghost.MealLeft -= seconds) <= 0) ghost.Walk(ghost.Home, null);
                else if (ghost.Activity == Activity.Idle && ghost.Hunger >= AgentGhost.HungerLimit)
                {
                    var venue = VenueManager.Instance._venueGhosts.Select(v => v.Venue)
                        .OrderBy(v => Vector3.Distance(v.ServicePoint, ghost.GhostPosition))
                        .FirstOrDefault(v => visit.MeetsRequirements(ghost, v));
                    if (venue != null) ghost.Walk(venue.ServicePoint, venue);
                }
            }
        }

        /// <summary>Runs the simulators over the skipped time, then brings every loaded view to its ghost.</summary>
        public void SkipTime(float seconds, bool force)
        {
            foreach (var simulator in simulators) simulator.IsSkippingTime = true;
            try
            {
                if (seconds > 0) foreach (var simulator in simulators) simulator.UpdateSimulator(seconds);
                foreach (var ghost in GhostManager.Instance.ghosts) ghost.UpdateView();
            }
            finally { foreach (var simulator in simulators) simulator.IsSkippingTime = false; }
        }
    }

    /// <summary>Moves agents with a loaded view (all agents when ForceSimulateAll is set).</summary>
    public sealed class AgentViewSimulator : GhostSystem.GhostSimulator
    {
        public bool ForceSimulateAll;

        public override void UpdateSimulator(float deltaTime)
        {
            foreach (var ghost in Agents.ToList())
            {
                if (!ghost.HasLoadedView && !ForceSimulateAll) continue;
                Simulate(deltaTime, ghost);
                SimulateMoveCommand(deltaTime, ghost);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Simulate(float deltaTime, AgentGhost agentGhost)
        {
            if (agentGhost.Activity == Activity.Walking && agentGhost.Target != null && !agentGhost.Target.RuntimeData.IsOpen.Value)
                agentGhost.Walk(agentGhost.Home, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SimulateMoveCommand(float deltaTime, AgentGhost agentGhost) => agentGhost.Move(deltaTime);
    }

    /// <summary>Needs grow with simulated time; agents without a loaded view move here.</summary>
    public sealed class AgentStateUpdateSimulator : GhostSystem.GhostSimulator
    {
        public override void UpdateSimulator(float deltaTime)
        {
            foreach (var ghost in Agents.ToList())
            {
                ghost.Hunger += deltaTime;
                if (!ghost.HasLoadedView) ghost.Move(deltaTime);
            }
        }
    }
}
