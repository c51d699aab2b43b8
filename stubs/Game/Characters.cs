// Stand-in for the game's characters, player and crowd (Nivalis assembly): plain state that the
// plug-in reads and resets, an animator state per command, and views that follow their ghosts.
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.Player;
using UnityEngine;
using UnityEngine.AI;

namespace Nivalis
{
    public class Character : MonoBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Character> instances = new();
        public int AnimatorUpdateStep;
        public bool CameraVisible = true;
        public bool Snap;
        public bool Bot;
        public int ActionStep, TransitionCounter, waitCommand;
        public float StateCompleteTimer, Pose, BodyOffset;
        public bool animationCoroutine;
        public Spot spot, previousSpot, moveSpot;
        public Il2CppSystem.Object slot;
        public CharacterTask currentTask;
        public readonly Il2CppSystem.Collections.Generic.List<CharacterTask> availableTasks = new();
        public readonly Il2CppSystem.Collections.Generic.List<AgentCommand> avalaibleCommands = new();
        public readonly Il2CppSystem.Collections.Generic.List<int> animationQueue = new();
        public Il2CppSystem.Threading.CancellationTokenSource cancelSource, cancelPoseSource, snapItemSource;
        public CharacterAction DefaultAction = new();
        public CharacterAction currentAction;
        public CharacterIK IK;

        public Animator Animator => GetComponent<Animator>();
        public CharacterMovement Movement => GetComponent<CharacterMovement>();
        public CharacterInteraction Interaction => GetComponent<CharacterInteraction>();
        public Collider Collide => GetComponent<Collider>();
        public Transform ThisTransform => transform;

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
        void LateUpdate() => DoLateUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoLateUpdate() { if (AnimatorUpdateStep > 0) AnimatorUpdateStep--; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteCommand(AgentCommand command) => SetTask(new CharacterTask { command = command });

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTask(CharacterTask task)
        {
            currentTask = task;
            Animator.Play(task.command.StateHash, 0, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndAction()
        {
            currentTask = null;
            ActionStep = 0;
            Animator.Rebind();
        }

        public void SetAction(CharacterAction action, bool force)
        {
            currentAction?.Exit(this);
            currentAction = action;
        }

        public void RemoveSpot(Spot old)
        {
            if (old.Occupant == this) old.Occupant = null;
            if (spot == old) spot = null;
        }

        /// <summary>Puts carried items back in the hands; nothing is carried over a frame here.</summary>
        public UniTask SnapItem(bool instant, Il2CppSystem.Threading.CancellationToken token) => default;
    }

    public sealed class PlayerCharacter : Character
    {
        public Il2CppSystem.Object DrivenBoat;
        public PlayerController Controller => GetComponent<PlayerController>();
    }

    public sealed class PlayerController : MonoBehaviour
    {
        readonly OverrideableBool movementDisabled = new(), cameraLocked = new();
        public bool CanMove => !movementDisabled.Value;
        public OverrideableBool.OverrideLock DisableMovement(Il2CppSystem.Object owner) => movementDisabled.Override(owner);
        public OverrideableBool.OverrideLock LockCamera(Il2CppSystem.Object owner) => cameraLocked.Override(owner);
    }

    public sealed class PlayerManager : Singleton<PlayerManager>
    {
        public Player LocalPlayer;

        public sealed class Player : Il2CppSystem.Object
        {
            public bool IsHoldingObject;
            public PlayerCharacter Character;
            public int StartingCash;
            public readonly IReceiptList PersonalReceipts = new();
            public readonly List<Venue> OwnedVenues = new();
            public void GetOwnedVenues(Il2CppSystem.Collections.Generic.List<Venue> venues) { foreach (var venue in OwnedVenues) venues.Add(venue); }
            public int Cash => StartingCash + PersonalReceipts.Total + OwnedVenues.Sum(v => v.RuntimeData.Receipts.Total);
        }
    }

    public sealed class CharacterManager : Singleton<CharacterManager>
    {
        /// <summary>Rebuilds the crowd a frame later: every agent's view is brought up to its ghost.</summary>
        public UniTask RebuildCrowdAsync() => UniTask.DelayFrame(1).ContinueWith(() =>
        {
            foreach (var ghost in GhostManager.Instance.ghosts) if (ghost.IsValid) ghost.UpdateView();
        });
    }

    public class CharacterAction : Il2CppSystem.Object
    {
        public virtual void Exit(Character character) { }
    }

    public sealed class TurnAction : CharacterAction
    {
        public enum TurnType { TURN, MOVE_TO_SPOT }
        public TurnType type;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Exit(Character character)
        {
            character.ActionStep = -1;
            if (type == TurnType.MOVE_TO_SPOT) character.spot.Occupant = character;
        }
    }

    public sealed class CharacterTask : Il2CppSystem.Object
    {
        public AgentCommand command;
    }

    public sealed class Spot : Il2CppSystem.Object
    {
        public Character Occupant;
    }

    public sealed class CharacterMovement : MonoBehaviour
    {
        public NavMeshPath Path;
        public float PathProgress;
        public bool Obstacle;
        public NavMeshAgent Agent => GetComponent<NavMeshAgent>();
        public void EnableObstacle(bool enabled) => Obstacle = enabled;

        /// <summary>The point at a fraction of the route's length.</summary>
        public Vector3 PathPosition(float fraction)
        {
            var corners = Path.corners;
            float total = 0;
            for (int i = 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
            float left = total * fraction;
            for (int i = 1; i < corners.Length; i++)
            {
                float leg = Vector3.Distance(corners[i - 1], corners[i]);
                if (left <= leg) return Vector3.Lerp(corners[i - 1], corners[i], leg == 0 ? 1 : left / leg);
                left -= leg;
            }
            return corners[corners.Length - 1];
        }
    }

    public sealed class CharacterInteraction : MonoBehaviour, CharacterTarget.PoolingReleaseListener
    {
        readonly Dictionary<HumanBodyBones, CharacterTarget> targets = new();
        readonly OverrideableBool disabled = new();
        public CharacterTarget GetTarget(HumanBodyBones bone) => targets.GetValueOrDefault(bone);
        public void StopInteract(Il2CppSystem.Object item, HumanBodyBones bone, bool instant, Transform target) => targets.Remove(bone);
        public void ReleaseTargets() => targets.Clear();
        public OverrideableBool.OverrideLock DisableInteractions(Il2CppSystem.Object owner) => disabled.Override(owner);
    }

    public sealed class CharacterTarget : MonoBehaviour
    {
        public interface PoolingReleaseListener { }
        readonly List<PoolingReleaseListener> listeners = new();
        public BaseGhostView view;
        public PooledElement PooledElement;
        public TargetData Data = new();
        public void RemoveReleaseListener(PoolingReleaseListener listener) => listeners.Remove(listener);

        public sealed class TargetData : Il2CppSystem.Object { public Transform target; }
    }

    public sealed class PooledElement : Il2CppSystem.Object
    {
        public bool Released;
        public void Release() => Released = true;
    }

    public sealed class CharacterIK : Il2CppSystem.Object
    {
        public readonly Dictionary<HumanBodyBones, Transform> targets = new();
        public void UnsetTarget(HumanBodyBones bone, Transform target) { if (targets.GetValueOrDefault(bone) == target) targets.Remove(bone); }
    }

    public interface IItem
    {
        PlacementSlot InteractionSlot { get; set; }
    }

    public sealed class PlacementSlot(Vector3 position) : Il2CppSystem.Object
    {
        public Vector3 Position => position;
    }

    public static class SaveManager
    {
        public static PlacementSlot GetPlacementForPosition(Vector3 position) => new(position);
    }

    public static class CharacterUtils
    {
        /// <summary>The highest NavMesh floor at or below the point within the distance; no floor gives -infinity.</summary>
        public static Vector3 DetectFloorPosition(Vector3 from, float distance)
        {
            float best = float.NegativeInfinity;
            foreach (var floor in NavMesh.floors)
                if (from.x >= floor.MinX && from.x <= floor.MaxX && from.z >= floor.MinZ && from.z <= floor.MaxZ &&
                    floor.Y <= from.y && from.y - floor.Y <= distance && floor.Y > best) best = floor.Y;
            return new Vector3(from.x, best, from.z);
        }
    }

    /// <summary>Pooled views waiting for their Start callback.</summary>
    public static class PooledStartCallback
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Action> elements = new(), startingElements = new();
        public static void Start()
        {
            foreach (var element in elements) startingElements.Add(element);
            elements.Clear();
            foreach (var element in startingElements) element();
            startingElements.Clear();
        }
    }
}
