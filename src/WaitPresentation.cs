/*
 * Freezes NPC presentation during a wait and brings it back afterwards. Begin sets Active and
 * resets each live agent's view, releasing attachments. While Active, the Harmony prefixes below
 * skip view commands, SnapToView, SetTask, EndAction and ExecuteCommand for non-player characters.
 * ResumeSteps then takes each recorded actor through a route or floor restore, placement against
 * shared reservations and a view snap, then the released items, before Abandon clears the shared
 * state. Retire and ExitRetiredTurn handle agents disabled mid-wait, using the resetting set to
 * mark characters being reset.
 */
using System;
using System.Collections.Generic;
using Nivalis;
using Nivalis.GhostSystem.Ai;

namespace NivalisSlowDays
{
    internal static partial class WaitPresentation
    {
        /// <summary>
        /// Character whose SnapToView Hold lets through during SyncPlacedView; zero otherwise.
        /// </summary>
        private static IntPtr restoring;
        /// <summary>
        /// Character being restored; HoldTask keeps its SetTask blocked even while restoring lifts
        /// Hold for it.
        /// </summary>
        private static IntPtr preparing;
        internal static bool Active { get; private set; }

        /// <summary>
        /// Characters in the middle of ResetView or Retire; ExitRetiredTurn acts only on these.
        /// </summary>
        private static readonly HashSet<IntPtr> resetting = new HashSet<IntPtr>();

        /// <summary>
        /// NPC presentation is held while the wait runs, except for the character whose placed view
        /// SyncPlacedView is restoring, so its own snap runs. The player is never held.
        /// </summary>
        internal static bool Hold(Character character) =>
            Active && character.Pointer != restoring && character.TryCast<PlayerCharacter>() == null;

        /// <summary>
        /// An agent without a character is never held.
        /// </summary>
        internal static bool Hold(Agent agent) => agent.Character != null && Hold(agent.Character);

        internal static bool HoldTask(Character character) =>
            Hold(character) || character.Pointer == preparing;

        internal static bool ExitRetiredTurn(Character character, TurnAction.TurnType type)
        {
            // Acts only on a MOVE_TO_SPOT turn of a resetting character that has no spot, or whose
            // spot has Snap set and no slot; returning true makes the Exit prefix skip the
            // original.
            if (!resetting.Contains(character.Pointer) ||
                type != TurnAction.TurnType.MOVE_TO_SPOT ||
                (character.spot != null && (!character.Snap || character.slot != null)))
                return false;
            character.ActionStep = -1;
            character.Animator.speed = 1f;
            character.Movement.EnableObstacle(false);
            return true;
        }

        internal static void Begin()
        {
            Active = true;
            // Active is set before the resets, so Hold already returns true for each NPC while its
            // view is reset.
            foreach (var agent in LiveAgents()) ResetView(agent, true);
        }

        internal static void Resume()
        {
            // Drains every step at once; the AggregateException from ResumeSteps surfaces here.
            foreach (var _ in ResumeSteps()) { }
        }

        /// <summary>
        /// One yield per step. Brings back every NPC view, one after another, then the released
        /// items; a failing NPC is collected and the others go on. The hold ends with Abandon, and
        /// the collected failures are thrown together.
        /// </summary>
        internal static IEnumerable<byte> ResumeSteps()
        {
            var errors = new List<Exception>();
            // Recorded up front, so a view rebound to another NPC meanwhile is skipped.
            var actors = LiveAgents().ConvertAll(agent => new WaitActor(agent));
            var reservations = new PlacementReservations();
            foreach (var actor in actors)
            {
                var steps = Restore(actor, reservations).GetEnumerator();
                // The finally also runs when the caller disposes this iterator early, clearing
                // preparing and disposing the actor's steps.
                try
                {
                    while (MoveNext(steps, errors)) yield return 0;
                }
                finally
                {
                    preparing = IntPtr.Zero;
                    steps.Dispose();
                }
            }
            // Released items are handled only after every NPC has been placed.
            var released = WaitAttachments.SyncReleasedSteps().GetEnumerator();
            while (MoveNext(released, errors)) yield return 0;
            // Abandon runs before the throw, so the hold ends even when some NPCs failed.
            Abandon();
            if (errors.Count > 0)
                throw new AggregateException("Wait: NPC presentation restore was incomplete.", errors);
        }

        private static IEnumerable<byte> Restore(WaitActor actor, PlacementReservations reservations)
        {
            // An actor whose view no longer matches its recorded agent is skipped.
            if (!actor.IsCurrent) yield break;
            var character = actor.Character;
            preparing = character.Pointer;
            // A walking NPC goes back on its route; one at a venue stands on its service floor.
            if (character.Movement.Path?.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
                WaitMovement.RestoreRoute(character);
            else
                WaitMovement.RestoreServiceFloor(character);
            // Movement and placement fall on separate steps.
            yield return 0;
            foreach (var step in WaitPlacement.Place(character, reservations)) yield return step;
            // Checked again because placement can span several steps.
            if (!actor.IsCurrent) yield break;
            SyncPlacedView(actor.Agent);
            WaitAttachments.Restore(character);
            yield return 0;
        }

        internal static void SyncPlacedView(Agent agent)
        {
            // restoring is set only for the snap, and the finally clears it even when SnapToView
            // throws.
            restoring = agent.Character.Pointer;
            try { agent.SnapToView(); }
            finally { restoring = IntPtr.Zero; }
        }

        /// <summary>
        /// An exception is recorded and reported as the end of that enumerator, so the next actor
        /// still runs.
        /// </summary>
        private static bool MoveNext(IEnumerator<byte> steps, List<Exception> errors)
        {
            try
            {
                return steps.MoveNext();
            }
            catch (Exception error)
            {
                errors.Add(error);
                return false;
            }
        }

        internal static void Abandon()
        {
            Active = false;
            restoring = preparing = IntPtr.Zero;
            resetting.Clear();
            WaitAttachments.Abandon();
        }

        private static List<Agent> LiveAgents()
        {
            var result = new List<Agent>();
            var enumerator = Agent.instances.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var agent = enumerator.Current;
                // Skips null agents, agents without a ghost, inactive characters and views owned
                // by HaulerLifecycle.
                if (agent != null && agent.MyGhost is not null &&
                    agent.Character != null && agent.Character.isActiveAndEnabled &&
                    !HaulerLifecycle.OwnsView(agent.MyGhost))
                    result.Add(agent);
            }
            return result;
        }

        private static void Cancel(Il2CppSystem.Threading.CancellationTokenSource source)
        {
            if (source is null) return;
            // Dispose runs even when Cancel throws; a null source is ignored.
            try { source.Cancel(); }
            finally { source.Dispose(); }
        }

        internal static void Retire(Agent agent)
        {
            // Outside a wait, disabling an agent needs no cleanup.
            if (!Active || agent.Character == null) return;
            var character = agent.Character;
            // Marking the character lets ExitRetiredTurn end a MOVE_TO_SPOT turn that exits while
            // commands are cancelled.
            resetting.Add(character.Pointer);
            try
            {
                DetachCommands(character);
                CancelPresentation(character);
            }
            finally
            {
                resetting.Remove(character.Pointer);
            }
        }

        private static void DetachCommands(Character character)
        {
            if (character.currentTask is not null)
                character.currentTask.command = null;
            var tasks = character.availableTasks.GetEnumerator();
            while (tasks.MoveNext()) tasks.Current.command = null;
        }

        private static void CancelPresentation(Character character)
        {
            // Each field is cleared before any source is cancelled, so the character no longer
            // refers to them even if cancelling throws.
            var cancelSource = character.cancelSource;
            character.cancelSource = null;
            var cancelPoseSource = character.cancelPoseSource;
            character.cancelPoseSource = null;
            var snapItemSource = character.snapItemSource;
            character.snapItemSource = null;
            var errors = new List<Exception>();
            // All three sources are tried, and failures are gathered and thrown together
            // afterwards.
            foreach (var source in new[] { cancelSource, cancelPoseSource, snapItemSource })
            {
                try { Cancel(source); }
                catch (Exception error) { errors.Add(error); }
            }
            if (errors.Count > 0)
                throw new AggregateException("Unable to cancel old NPC presentation.", errors);
        }

        private static int ResetView(Agent agent, bool releaseAttachments = false)
        {
            var character = agent.Character;
            resetting.Add(character.Pointer);
            try
            {
                DetachCommands(character);
                CancelPresentation(character);
                character.Animator.Rebind();
                character.SetAction(character.DefaultAction, true);
                // This second cancel takes whatever sources are present after Rebind and
                // SetAction.
                CancelPresentation(character);
                character.currentTask = null;
                character.availableTasks.Clear();
                character.avalaibleCommands.Clear();
                character.animationQueue.Clear();
                character.animationCoroutine = false;
                character.TransitionCounter = 0;
                character.ActionStep = 0;
                character.StateCompleteTimer = 0f;
                character.waitCommand = 0;
                if (character.spot != null)
                    character.RemoveSpot(character.spot);
                character.previousSpot = null;
                character.moveSpot = null;
                character.Pose = 0f;
                character.BodyOffset = 0f;
                // Begin asks for the release; the count is returned only then and is otherwise 0.
                return releaseAttachments ? WaitAttachments.Release(character) : 0;
            }
            finally
            {
                resetting.Remove(character.Pointer);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TurnAction), nameof(TurnAction.Exit))]
    internal static class RetiredWaitTurnTarget
    {
        /// <summary>
        /// Returning false skips the original Exit when ExitRetiredTurn has already handled the
        /// turn.
        /// </summary>
        private static bool Prefix(TurnAction __instance, Character character) =>
            !WaitPresentation.ExitRetiredTurn(character, __instance.type);
    }

    [HarmonyLib.HarmonyPatch(typeof(Agent), "OnDisable")]
    internal static class RetireWaitView
    {
        private static void Prefix(Agent __instance)
        {
            // Failures are logged, not thrown, so the game's OnDisable still runs.
            try { WaitPresentation.Retire(__instance); }
            catch (Exception error)
            { Plugin.ModLog.LogError($"Wait view retirement cleanup failed: {error}"); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Agent), nameof(Agent.UpdateViewCommand))]
    internal static class HoldWaitViewCommand
    {
        /// <summary>
        /// Each prefix below returns false to skip the game's method while the character is held.
        /// </summary>
        private static bool Prefix(Agent __instance) => !WaitPresentation.Hold(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(Agent), nameof(Agent.SnapToView))]
    internal static class HoldWaitPositionFeedback
    {
        private static bool Prefix(Agent __instance) => !WaitPresentation.Hold(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.SetTask))]
    internal static class HoldWaitVisualTask
    {
        /// <summary>
        /// Uses HoldTask, so the character being prepared cannot take a task during its own snap.
        /// </summary>
        private static bool Prefix(Character __instance) => !WaitPresentation.HoldTask(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.EndAction))]
    internal static class HoldWaitVisualCompletion
    {
        private static bool Prefix(Character __instance) => !WaitPresentation.Hold(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.ExecuteCommand))]
    internal static class HoldWaitVisualExecution
    {
        private static bool Prefix(Character __instance) => !WaitPresentation.Hold(__instance);
    }
}
