/*
 * Advances the ghost simulation by one wait step. It checks the step lengths and marks every
 * simulator as skipping time. It then drains pending view and ghost work, runs agent actions and
 * each simulator, and adds game seconds to the clock, draining again after each stage. Shared
 * state is set up before the try block and put back in the finally block: the hauler lifecycle
 * generation, WaitFaults, WaitViewTime, the simulator array and the ForceSimulateAll flags. Each
 * restoration is guarded separately, so one failure does not skip the others. SyncViews applies
 * the same bracketing around a zero-length SkipTime, WaitVenueHour replays the venue manager's
 * working-hours pass, and the Harmony prefixes swap in the wait delta for agents whose view is
 * loaded.
 */
using System;
using System.Collections.Generic;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;

namespace NivalisSlowDays;

internal static class WaitSimulation
{
    internal static void DrainLifecycle()
    {
        // Draining calls PooledStartCallback.Start itself, so it is refused while a Start callback
        // is already running.
        if (PooledStartCallback.startingElements.Count != 0)
            throw new InvalidOperationException("Wait cannot drain view initialization from inside a pooled Start callback.");

        var manager = GhostManager.Instance;
        // Each Start or flush can queue more work, so passes repeat until all three queues are
        // empty. The loop returns at that point, or throws after 32 passes.
        for (int pass = 0; pass < 32; pass++)
        {
            PooledStartCallback.Start();
            manager.FlushGhostOperationQueues();
            if (PooledStartCallback.elements.Count == 0 &&
                manager._registrationList.Count == 0 &&
                manager._deregistrationList.Count == 0)
            {
                return;
            }
        }

        throw new InvalidOperationException(
            "Wait view/ghost initialization did not settle after 32 passes. Waiting stopped before further simulation.");
    }

    internal static void Advance(
        AgentGhostSimulator simulator,
        TimeOfDayManager clock,
        float actionSeconds,
        int gameSeconds,
        float? simulationSeconds = null)
    {
        // Zero game seconds is allowed and leaves the clock unchanged.
        if (gameSeconds is < 0 or > WaitPacer.StepSeconds)
            throw new ArgumentOutOfRangeException(nameof(gameSeconds));

        float dt = simulationSeconds ?? TimePolicy.SimulationSeconds(gameSeconds);
        // The simulator delta must lie in (0, 1/12]. For example, 0.05 passes, while 0.1 and 0
        // throw.
        if (!float.IsFinite(dt) || dt <= 0f || dt > 1f / 12f)
            throw new ArgumentOutOfRangeException(nameof(simulationSeconds));
        if (!float.IsFinite(actionSeconds) || actionSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(actionSeconds));

        // The original array is kept so the finally block can put it back after the clock step
        // empties it.
        var saved = simulator.simulators;
        var viewFlags = new List<(AgentViewSimulator View, bool ForceSimulate)>();
        // Only view and state-update simulators are accepted. View flags are recorded before any
        // work, so the finally block restores the values seen here.
        foreach (var simulatorEntry in saved)
        {
            var view = simulatorEntry.TryCast<AgentViewSimulator>();
            if (view != null)
            {
                viewFlags.Add((view, view.ForceSimulateAll));
            }
            else if (simulatorEntry.TryCast<AgentStateUpdateSimulator>() == null)
            {
                throw new InvalidOperationException("Unsupported waiting simulator.");
            }
        }

        Exception? failure = null;
        // The generation returned here must be passed back to HaulerLifecycle.End in the finally
        // block.
        long generation = HaulerLifecycle.Begin();
        WaitFaults.Begin();
        try
        {
            foreach (var entry in saved) entry.IsSkippingTime = true;
            DrainLifecycle();
            WaitFaults.ThrowIfFailed();

            // Agent actions use actionSeconds, while the simulators below use the shorter dt.
            simulator.UpdateAgentActions(actionSeconds);
            WaitFaults.ThrowIfFailed();

            // View time is switched on only now, so the movement prefixes change deltas only for
            // the UpdateSimulator calls and later stages.
            WaitViewTime.Begin(actionSeconds);
            foreach (var entry in saved)
            {
                entry.UpdateSimulator(dt);
                WaitFaults.ThrowIfFailed();
            }

            // Drain queued view and ghost work before committing the clock.
            DrainLifecycle();
            WaitFaults.ThrowIfFailed();

            // The array is emptied only after every simulator has run. The simulator holds no
            // simulators from here until the finally block.
            simulator.simulators = Array.Empty<GhostSimulator>();

            // Even with no clock change, the drain below still runs.
            if (gameSeconds > 0) clock.AddTime(gameSeconds);
            DrainLifecycle();
            WaitFaults.ThrowIfFailed();
        }
        catch (Exception error)
        {
            // The original error is kept so that, if cleanup also fails, it leads the aggregate
            // exception.
            failure = error;
            throw;
        }
        finally
        {
            var cleanupFailures = new List<Exception>();
            try { HaulerLifecycle.End(generation); }
            catch (Exception error) { cleanupFailures.Add(error); }
            try { WaitFaults.End(); }
            catch (Exception error) { cleanupFailures.Add(error); }
            try { WaitViewTime.End(); }
            catch (Exception error) { cleanupFailures.Add(error); }
            try { simulator.simulators = saved; }
            catch (Exception error) { cleanupFailures.Add(error); }
            foreach (var view in viewFlags)
            {
                try { view.View.ForceSimulateAll = view.ForceSimulate; }
                catch (Exception error) { cleanupFailures.Add(error); }
            }
            if (cleanupFailures.Count > 0)
            {
                if (failure is not null) cleanupFailures.Insert(0, failure);
                // This replaces the rethrown exception only when a restoration failed; otherwise
                // the original error, or a normal return, goes through unchanged.
                throw new AggregateException(
                    "Waiting restoration failed; committed progress retained.",
                    cleanupFailures);
            }
        }
    }

    /// <summary>
    /// Runs a zero-second SkipTime between two drains, with the same flag capture, fault tracking
    /// and restoration as Advance, but without a hauler generation or view time.
    /// </summary>
    internal static void SyncViews(AgentGhostSimulator simulator)
    {
        var saved = simulator.simulators;
        var viewFlags = new List<(AgentViewSimulator View, bool ForceSimulate)>();
        foreach (var entry in saved)
        {
            var view = entry.TryCast<AgentViewSimulator>();
            if (view != null) viewFlags.Add((view, view.ForceSimulateAll));
            else if (entry.TryCast<AgentStateUpdateSimulator>() == null)
                throw new InvalidOperationException("Unsupported view synchronization simulator.");
        }

        Exception? failure = null;
        WaitFaults.Begin();
        try
        {
            DrainLifecycle();
            WaitFaults.ThrowIfFailed();
            simulator.SkipTime(0f, false);
            DrainLifecycle();
            WaitFaults.ThrowIfFailed();
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            var cleanupFailures = new List<Exception>();
            try { WaitFaults.End(); }
            catch (Exception error) { cleanupFailures.Add(error); }
            try { simulator.simulators = saved; }
            catch (Exception error) { cleanupFailures.Add(error); }
            foreach (var view in viewFlags)
            {
                try { view.View.ForceSimulateAll = view.ForceSimulate; }
                catch (Exception error) { cleanupFailures.Add(error); }
            }
            if (cleanupFailures.Count > 0)
            {
                if (failure is not null) cleanupFailures.Insert(0, failure);
                throw new AggregateException("View synchronization restoration failed.", cleanupFailures);
            }
        }
    }
}

/// <summary>Runs one venue working-hours pass without calling VenueManager.LateUpdate.</summary>
internal static class WaitVenueHour
{
    internal static void Run(VenueManager manager)
    {
        // If the last tick was on an earlier gameplay day, each open venue's record for that day
        // gets that day's remaining seconds. For example, a tick at Day − 600 seconds adds 600.
        // Checked arithmetic throws on overflow.
        var previous = manager._lastTickTime;
        if (previous.GameplayGameDay != TimeOfDayManager.GameplayGameDay)
        {
            var record = manager.GetOpenTimeRecord(previous.GameplayGameDay);
            foreach (var ghost in manager._venueGhosts)
            {
                if (!ghost.Venue.RuntimeData.IsOpen.Value) continue;
                int day = record[ghost.Venue];
                record[ghost.Venue] = checked(day + TimePolicy.Day - previous.TotalDaySeconds);
            }
        }

        // The tick time is stamped before the loop, so a handler that throws does not cause the
        // day rollover to be applied twice.
        manager._lastTickTime = TimeOfDayManager.CurrentTime;
        foreach (var ghost in manager._venueGhosts)
        {
            bool inHours = ghost.IsInStaffHours && !ghost.IsCrime;
            bool wasInHours = manager._currentlyInWorkingHours[ghost.Venue];
            // The change event is raised only when a venue's in-hours state flips, carrying the
            // old and new values. OnHourUpdate still runs for every venue ghost.
            if (inHours != wasInHours)
            {
                manager._currentlyInWorkingHours[ghost.Venue] = inHours;
                manager.OnVenueInWorkingHoursChanged.Value.Call(ghost.Venue,
                    new Change<bool>(wasInHours, inHours));
            }

            ghost.OnHourUpdate();
        }
    }
}

internal static class WaitViewTime
{
    /// <summary>
    /// Thread-static fields, so only the thread that called Begin sees the override.
    /// </summary>
    [ThreadStatic] private static bool active;
    [ThreadStatic] private static float loadedSeconds;

    internal static bool Active => active;

    internal static void Begin(float seconds)
    {
        active = true;
        loadedSeconds = seconds;
    }

    /// <summary>
    /// For example, if active with loadedSeconds 0.5, an agent with a loaded view gets 0.5 and one
    /// without keeps its native delta.
    /// </summary>
    internal static float Delta(float nativeSeconds, bool loaded) =>
        active && loaded ? loadedSeconds : nativeSeconds;

    internal static void End()
    {
        active = false;
        loadedSeconds = 0f;
    }
}

[HarmonyLib.HarmonyPatch(typeof(AgentViewSimulator), nameof(AgentViewSimulator.SimulateMoveCommand))]
internal static class WaitLoadedMovementTime
{
    /// <summary>
    /// Rewrites deltaTime by reference before SimulateMoveCommand runs. An agent counts as loaded
    /// when its LoadedView casts to Agent.
    /// </summary>
    private static void Prefix(ref float deltaTime, AgentGhost agentGhost)
    {
        if (WaitViewTime.Active)
            deltaTime = WaitViewTime.Delta(deltaTime, ((Ghost)agentGhost).LoadedView?.TryCast<Agent>() != null);
    }
}

[HarmonyLib.HarmonyPatch(typeof(AgentViewSimulator), nameof(AgentViewSimulator.Simulate))]
internal static class WaitLoadedCommandTime
{
    /// <summary>
    /// Same rewrite for Simulate, so command timing matches movement timing during a wait.
    /// </summary>
    private static void Prefix(ref float deltaTime, AgentGhost agentGhost)
    {
        if (WaitViewTime.Active)
            deltaTime = WaitViewTime.Delta(deltaTime, ((Ghost)agentGhost).LoadedView?.TryCast<Agent>() != null);
    }
}
