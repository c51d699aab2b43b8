/*
 * Runs an in-game wait window that moves the game clock forward in small steps while businesses
 * and customers keep being simulated. Each frame, Update retries pending cleanup and polls
 * HourlyWork. It then attaches the menu to the HUD once gameplay is ready, handles the open and
 * close keys, and, while a wait is busy, advances the clock in bounded batches through
 * WaitSimulation. Opening the window takes override leases that pause time and block movement,
 * camera, interactions and menu shortcuts, and starting a wait adds a save lock. A wait ends
 * through Finish, which runs a crowd refresh, a view sync and a budgeted presentation iterator
 * before FinishImmediate releases the save lock and reports the cash ledger delta. Releases or
 * disposals that fail stay pending in PumpCleanup and block reopening until they finish.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using Nivalis.AddressableStatics;
using Nivalis.Dialogue;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.UI;
using Nivalis.UI.InGameMenu;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using PlayerInputManager = Nivalis.PlayerInputManager;

namespace NivalisSlowDays
{
    public sealed partial class TimeController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. Cleared by Shutdown only after cleanup has finished, or by OnDestroy when
        /// the application is quitting.
        /// </summary>
        internal static TimeController Current;

        private TimeMenu menu;
        private AgentGhostSimulator simulator;
        private WaitPacer pacer;
        private WaitCrowdRefresh crowdRefresh;
        private string completionMessage;
        private float handoffStarted;
        /// <summary>
        /// Enumerator from WaitPresentation.ResumeSteps that TickWait steps in the last phase of a
        /// wait; it is null at all other times.
        /// </summary>
        private IEnumerator<byte> presentationSteps;
        /// <summary>
        /// When true, FinishImmediate closes the window once the wait ends. Fail and the
        /// venue-recovery stop set it so the window closes after the handoff rather than
        /// interrupting it.
        /// </summary>
        private bool closeAfterHandoff;
        private float nextSettingsCheck;
        private float nextHudCheck;
        private int simulationTicks;
        private float waitStarted;
        private bool quitting;
        /// <summary>
        /// Lease on PreventSaving taken by BeginWait. Its release is requested when the wait
        /// finishes, and the lease is kept until it reports Complete.
        /// </summary>
        private OverrideLease saveLock;
        private bool busy;
        private bool cancel;
        private bool reopenPlayerMenu;
        private bool uiFailed;
        private bool shuttingDown;
        /// <summary>
        /// Frame on which the window last opened or closed. Input is read only from two frames
        /// later, so the key press that toggled the window is not read a second time.
        /// </summary>
        private int openedFrame;
        private int start;
        /// <summary>
        /// Clock value in game seconds at which the current wait ends, computed by
        /// TimePolicy.Target from start.
        /// </summary>
        private int target;
        /// <summary>
        /// Clock value the last advance should have produced; any other reading means something
        /// outside the wait changed the clock.
        /// </summary>
        private int expectedTime;
        /// <summary>
        /// Snapshot of HourlyWork.FaultSequence taken at wait start; a different value later means
        /// a venue update failed during the wait.
        /// </summary>
        private int faultSequence;
        private float lastRefresh;
        private float taskStarted;
        private WaitLedger before;
        /// <summary>
        /// Created once in the constructor and passed to every lease Request and Tick, so all
        /// cleanup errors go to CleanupError.
        /// </summary>
        private readonly Action<Exception> cleanupReport;
        /// <summary>
        /// Menu whose Dispose threw, kept so PumpCleanup can retry it. There is one slot, and
        /// RetireMenu throws if it is already taken.
        /// </summary>
        private TimeMenu retiredMenu;
        /// <summary>
        /// Presentation iterator whose Dispose threw, kept so PumpCleanup can retry it in the same
        /// way as the menu.
        /// </summary>
        private IEnumerator<byte> retiredSteps;
        private int menuAttempts;
        private int stepsAttempts;
        /// <summary>
        /// Next retry times, in Stopwatch seconds from CleanupNow, for the retired menu and
        /// iterator.
        /// </summary>
        private double menuDue;
        private double stepsDue;
        /// <summary>
        /// Leases taken by Open. Each one is asked to release through Request and is removed from
        /// the list once it reports Complete.
        /// </summary>
        private readonly List<OverrideLease> locks = new List<OverrideLease>();
        private bool enabledMod = true;
        private string status = "Choose your pace. Stay until the city closes.";

        /// <summary>
        /// Il2Cpp-injected constructor that wraps the native object pointer.
        /// </summary>
        public TimeController(nint pointer) : base(pointer)
        {
            cleanupReport = CleanupError;
        }

        [HideFromIl2Cpp]
        internal Exception Failure { get; private set; }

        [HideFromIl2Cpp]
        internal Exception CleanupFailure { get; private set; }

        /// <summary>
        /// True while any lease, the save lock, or a retired menu or iterator still awaits cleanup.
        /// Open refuses to run while it holds, and Shutdown reports failure.
        /// </summary>
        [HideFromIl2Cpp]
        internal bool CleanupPending =>
            locks.Count != 0 || saveLock != null || retiredMenu != null || retiredSteps != null;

        /// <summary>
        /// Monotonic seconds from Stopwatch, which does not depend on Unity's time scale, so retry
        /// delays keep running while the game clock is paused.
        /// </summary>
        private static double CleanupNow =>
            (double)System.Diagnostics.Stopwatch.GetTimestamp() /
            System.Diagnostics.Stopwatch.Frequency;

        [HideFromIl2Cpp]
        private void CleanupError(Exception error)
        {
            // Keeps only the first cleanup error; later ones are still logged and still set the
            // status text.
            if (CleanupFailure == null) CleanupFailure = error;
            status = "Restoration failed. See BepInEx/LogOutput.log; " +
                "reopening is blocked until restoration finishes.";
            // Logging failures are swallowed so an error while reporting cannot break the cleanup
            // path that called this.
            try
            {
                Plugin.ModLog.LogError($"Better Time restoration: {error}");
            }
            catch
            {
            }
        }

        [HideFromIl2Cpp]
        private void PumpCleanup()
        {
            // Nothing is owed in the common case, so this returns at once.
            if (!CleanupPending) return;
            double now = CleanupNow;
            saveLock?.Tick(now, cleanupReport);
            if (saveLock?.Complete == true) saveLock = null;
            // Walks the list backwards so RemoveAt does not skip the next element.
            for (int i = locks.Count - 1; i >= 0; i--)
            {
                locks[i].Tick(now, cleanupReport);
                if (locks[i].Complete) locks.RemoveAt(i);
            }
            // Up to four Dispose attempts, one second apart. A due time of 0 means the first try
            // runs on the next pump; if it throws at t=10, retries follow at about 11, 12 and 13.
            // After the fourth failure the iterator stays retired, so CleanupPending stays true
            // and reopening remains blocked.
            if (retiredSteps != null && stepsAttempts < 4 && now >= stepsDue)
            {
                stepsAttempts++;
                stepsDue = now + 1;
                try
                {
                    retiredSteps.Dispose();
                    // Cleared only after Dispose returns without throwing.
                    retiredSteps = null;
                }
                catch (Exception ex)
                {
                    CleanupError(stepsAttempts == 4
                        ? new AggregateException("Wait iterator cleanup exhausted; obligation retained.", ex)
                        : ex);
                }
            }
            // Same four-attempt, one-second retry schedule for the menu, counted separately from
            // the iterator.
            if (retiredMenu != null && menuAttempts < 4 && now >= menuDue)
            {
                menuAttempts++;
                menuDue = now + 1;
                try
                {
                    retiredMenu.Dispose();
                    retiredMenu = null;
                }
                catch (Exception ex)
                {
                    CleanupError(menuAttempts == 4
                        ? new AggregateException("Wait menu cleanup exhausted; obligation retained.", ex)
                        : ex);
                }
            }
        }

        [HideFromIl2Cpp]
        private void RetireSteps()
        {
            // Moves ownership of the live iterator into the retry slot so PumpCleanup disposes it.
            if (presentationSteps == null) return;
            if (retiredSteps != null)
                throw new InvalidOperationException("Previous wait iterator cleanup is unresolved.");
            retiredSteps = presentationSteps;
            presentationSteps = null;
            // Resetting the counter and due time lets the newly retired object get a first attempt
            // at once.
            stepsAttempts = 0;
            stepsDue = 0;
        }

        [HideFromIl2Cpp]
        private void RetireMenu()
        {
            // Moves ownership of the live menu into the retry slot, leaving menu null so a new one
            // can be attached once cleanup finishes.
            if (menu == null) return;
            if (retiredMenu != null)
                throw new InvalidOperationException("Previous wait menu cleanup is unresolved.");
            retiredMenu = menu;
            menu = null;
            menuAttempts = 0;
            menuDue = 0;
        }

        [HideFromIl2Cpp]
        internal bool Busy => busy;

        public void Awake() => Current = this;

        /// <summary>
        /// A save is loaded and normal gameplay runs: the managers the window uses exist, the local
        /// player and its character exist, and no gameplay unload, scene load or save load is under
        /// way.
        /// </summary>
        [HideFromIl2Cpp]
        internal static bool GameplayReady() =>
            !GameSceneManager.IsUnloadingGameplay &&
            !(GameSceneManager.InstanceExist() && GameSceneManager.Instance.IsLoading) &&
            !(ManagersBootstrap.InstanceExist() && ManagersBootstrap.Instance.IsLoadingSaveFile) &&
            TimeOfDayManager.InstanceExist() && PlayerInputManager.InstanceExist() &&
            PlayerManager.InstanceExist() && PlayerManager.Instance.LocalPlayer?.Character != null;

        /// <summary>
        /// Returns the first reason that blocks waiting, or null when nothing blocks it.
        /// GameplayReady is checked before LocalPlayer and Character are dereferenced, because it
        /// guarantees both exist.
        /// </summary>
        [HideFromIl2Cpp]
        private static string BlockReason()
        {
            if (HourlyWork.NeedsUnpausedDrain)
                return "The previous venue update is recovering. Return to gameplay briefly.";
            if (!GameplayReady()) return "Load a save and return to normal gameplay.";
            if (DialogueTreeProgressManager.InstanceExist() &&
                DialogueTreeProgressManager.Instance.IsInDialogue)
                return "Finish the conversation first.";
            PlayerManager.Player player = PlayerManager.Instance.LocalPlayer;
            if (player.IsHoldingObject) return "Put down the object you are carrying first.";
            if (player.Character.DrivenBoat != null) return "Leave your vehicle before waiting.";
            if (!VenueManager.InstanceExist() || !VenueManager.Instance.RuntimeVenueDataIsInitialized)
                return "The city's businesses are still loading.";
            return null;
        }

        public void Update()
        {
            // Pending cleanup is pumped first, before the enabled and shutdown checks, so retries
            // go on after Shutdown.
            PumpCleanup();
            if (!enabledMod || shuttingDown) return;
            // HourlyWork is polled even after a UI failure. Its errors go to Fail, which stops the
            // UI but lets a running wait continue.
            try { HourlyWork.Poll(); } catch (Exception exception) { Fail(exception); }
            // After a UI failure no input or HUD work runs, but a busy wait keeps ticking so it
            // can finish and release its leases. If ticking throws here, everything is abandoned
            // and closed directly.
            if (uiFailed)
            {
                if (busy)
                {
                    try { TickWait(); }
                    catch (Exception ex)
                    {
                        CleanupError(ex);
                        busy = false;
                        cancel = false;
                        RetireSteps();
                        try { crowdRefresh?.Abandon(); } catch (Exception cleanup) { CleanupError(cleanup); }
                        crowdRefresh = null;
                        completionMessage = null;
                        try { WaitPresentation.Abandon(); } catch (Exception cleanup) { CleanupError(cleanup); }
                        Close();
                        PumpCleanup();
                    }
                }
                return;
            }
            try
            {
                // During a gameplay unload, scene load or save load, the window is torn down
                // without the arrival handoff and all other work is skipped.
                if (GameSceneManager.IsUnloadingGameplay ||
                    (GameSceneManager.InstanceExist() && GameSceneManager.Instance.IsLoading) ||
                    (ManagersBootstrap.InstanceExist() && ManagersBootstrap.Instance.IsLoadingSaveFile))
                {
                    if (menu != null) CloseForSceneChange();
                    return;
                }
                if (Time.unscaledTime >= nextSettingsCheck)
                {
                    // Settings binding and layout checks are limited to every 0.25 s of unscaled
                    // time.
                    nextSettingsCheck = Time.unscaledTime + 0.25f;
                    NativeSettings.SaveBinding();
                    NativeSettings.CheckVisibleLayouts();
                }
                if (menu == null && !uiFailed && Time.unscaledTime >= nextHudCheck)
                {
                    // The HUD search is limited to every 0.5 s, because FindObjectOfType searches
                    // every loaded object.
                    nextHudCheck = Time.unscaledTime + 0.5f;
                    if (GameplayReady())
                    {
                        WorldStateDisplayUI hud = FindObjectOfType<WorldStateDisplayUI>();
                        if (hud != null) AttachMenu(hud);
                    }
                }
                if (menu == null) return;
                if (busy) TickWait();
                // Input is read only while the application has focus and at least two frames after
                // the last open or close.
                if (Application.isFocused && Time.frameCount > openedFrame + 1)
                {
                    if (menu.Visible)
                    {
                        // Escape or the game's own Cancel action. While busy this only sets
                        // cancel, so TickWait ends the wait at a step boundary.
                        bool cancelKey = Keyboard.current?.escapeKey.wasPressedThisFrame == true ||
                            PlayerInputManager.Instance.Input.MenuControls.Cancel.WasPressedThisFrame();
                        if (cancelKey)
                        {
                            if (busy) cancel = true;
                            else Close();
                        }
                        else if (!menu.Editing && NativeSettings.Pressed)
                        {
                            if (busy) cancel = true;
                            else Close();
                        }
                    }
                    else if (NativeSettings.Pressed && GameplayReady() &&
                        !PlayerInputManager.Instance.PreventGameplayMenuShortcuts.Value &&
                        !PlayerInputManager.Instance.PreventAllMenuShortcuts.Value &&
                        PlayerManager.Instance.LocalPlayer.Character.Controller.CanMove &&
                        !TimeOfDayManager.Instance.IsPaused)
                        Open(false);
                }
                if (!menu.Visible) return;
                menu.EnsureControllerSelection();
                // Outside an explicit Refresh call, the menu text is redrawn at most every 0.15 s.
                if (Time.unscaledTime - lastRefresh > 0.15f) Refresh();
            }
            catch (Exception exception) { Fail(exception); }
        }

        [HideFromIl2Cpp]
        internal void Fail(Exception ex)
        {
            // Only the first failure is stored and logged; every call still forces cancel and a
            // close after the handoff.
            bool first = Failure == null;
            uiFailed = true;
            if (Failure == null) Failure = ex;
            cancel = true;
            closeAfterHandoff = true;
            reopenPlayerMenu = false;
            if (first)
                try { Plugin.ModLog.LogError($"Time & Wait error; menu stopped for this session: {ex}"); } catch { }
            status = "Waiting stopped after an error. Progress is retained; see the BepInEx log.";
            // While a wait is busy, closing is left to FinishImmediate through closeAfterHandoff.
            if (!busy) Close();
        }

        [HideFromIl2Cpp]
        internal void AttachMenu(WorldStateDisplayUI hud)
        {
            // No new menu is attached while any earlier menu, iterator or requested lease is still
            // being cleaned up.
            if (shuttingDown || uiFailed || retiredMenu != null || retiredSteps != null ||
                locks.Any(x => x.Requested)) return;
            try { if (menu == null) menu = new TimeMenu(this, hud); }
            catch { uiFailed = true; throw; }
        }

        [HideFromIl2Cpp]
        internal void Open(bool fromPlayerMenu)
        {
            // Exits quietly when the window cannot open; block reasons are logged, not shown.
            if (shuttingDown || uiFailed || CleanupPending || menu == null || menu.Visible) return;
            string blocked = BlockReason();
            if (blocked != null)
            {
                Plugin.ModLog.LogInfo(blocked);
                return;
            }
            reopenPlayerMenu = fromPlayerMenu;
            if (fromPlayerMenu) InGameMenuUi.Instance.Hide();
            try
            {
                // Leases are added one at a time, so if a later one throws, the Close in the catch
                // releases those already taken.
                locks.Add(new OverrideLease(PlayerInputManager.Instance.PreventAllMenuShortcuts.Override(this)));
                PlayerCharacter player = PlayerManager.Instance.LocalPlayer.Character;
                locks.Add(new OverrideLease(TimeOfDayManager.Pause(this)));
                locks.Add(new OverrideLease(player.Controller.DisableMovement(this)));
                locks.Add(new OverrideLease(player.Controller.LockCamera(this)));
                locks.Add(new OverrideLease(player.Interaction.DisableInteractions(this)));
                openedFrame = Time.frameCount;
                menu.Show();
                // Curfew is checked first, then a rate of 0, which freezes the natural clock.
                status = TimePolicy.InCurfew(TimeOfDayManager.TotalGameSeconds)
                    ? "Curfew is in effect. Go to bed and sleep; waiting resumes at 08:00."
                    : Plugin.Rate.Value == 0
                        ? "Clock frozen: waiting simulates at normal speed."
                        : "Businesses continue serving customers while you wait.";
                Refresh();
            }
            catch
            {
                Close();
                throw;
            }
        }

        [HideFromIl2Cpp]
        internal void Close()
        {
            // A busy wait is never closed here; it only gets a cancel request and closes through
            // the finish path.
            if (busy)
            {
                cancel = true;
                return;
            }
            openedFrame = Time.frameCount;
            try { menu?.Hide(); }
            catch (Exception ex) { uiFailed = true; CleanupError(ex); RetireMenu(); }
            finally { ReleaseLocks(); }
            bool reopen = reopenPlayerMenu;
            reopenPlayerMenu = false;
            // The game menu is reopened only when opened from it and nothing is left to clean up.
            if (reopen && !CleanupPending)
                try
                {
                    if (GameplayReady() && InGameMenuUi.Instance != null)
                        InGameMenuUi.Instance.Reopen();
                }
                catch (Exception ex) { CleanupError(ex); }
        }

        [HideFromIl2Cpp]
        private void ReleaseLocks()
        {
            // Requests release of the save lock and every lease at one shared timestamp, then
            // pumps once so leases that complete at once are removed.
            double now = CleanupNow;
            saveLock?.Request(now, cleanupReport);
            foreach (OverrideLease lease in locks) lease.Request(now, cleanupReport);
            PumpCleanup();
        }

        [HideFromIl2Cpp]
        internal void BeginWait()
        {
            // Does nothing while a wait runs, the UI has failed, or any lease or retired object is
            // still pending.
            if (uiFailed || busy || menu == null || retiredMenu != null || retiredSteps != null ||
                saveLock != null || locks.Any(x => x.Requested)) return;
            string blocked = BlockReason();
            if (blocked != null)
            {
                status = blocked;
                Refresh();
                return;
            }
            // A comma is replaced with a dot, so "1,5" reads as 1.5. AllowDecimalPoint rejects
            // signs, exponents and thousands separators, and the value must lie in (0, 24].
            if (!double.TryParse(menu.HoursText.Replace(',', '.'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double hours) ||
                !double.IsFinite(hours) || hours <= 0 || hours > 24)
            {
                status = "Enter a duration greater than 0 and no more than 24 hours.";
                Refresh();
                return;
            }
            start = TimeOfDayManager.TotalGameSeconds;
            target = TimePolicy.Target(start, hours);
            // TimePolicy.Target can give a target at or before start; in curfew this is how
            // waiting is refused.
            if (target <= start)
            {
                status = TimePolicy.InCurfew(start)
                    ? "Waiting is unavailable during curfew (02:00-08:00). Go to bed and sleep."
                    : "Choose a duration of at least one game second.";
                Refresh();
                return;
            }
            simulator = FindObjectOfType<AgentGhostSimulator>();
            if (simulator == null || !simulator._isInitialized)
            {
                status = "The customer simulation is not ready. Return to gameplay and try again.";
                Refresh();
                return;
            }
            // Both the view simulator and the state-update simulator must be registered before any
            // time is advanced.
            if (!simulator.simulators.Any(x => x.TryCast<AgentViewSimulator>() != null) ||
                !simulator.simulators.Any(x => x.TryCast<AgentStateUpdateSimulator>() != null))
            {
                status = "Required native movement/needs simulators are unavailable. Waiting was not started.";
                Refresh();
                return;
            }
            TimeOfDayManager.TimeStamp fresh = simulator._lastRecordedTime;
            // The simulator's last recorded time must equal the clock; otherwise it has not yet
            // caught up with the current second.
            if (fresh.TotalGameSeconds != start)
            {
                status = "The city clock is synchronising. Return to gameplay briefly and try again.";
                Refresh();
                return;
            }
            // The pacer takes the native tick multiplier and the configured rate to size each
            // step.
            pacer = new WaitPacer(
                TimeOfDayManager.Instance.timeTickMultiplier,
                Plugin.Rate.Value);
            saveLock = new OverrideLease(
                PlayerInputManager.Instance.PreventSaving.Override(this));
            // Ledger snapshot that FinishImmediate compares against to report cash and visits for
            // this wait.
            before = WaitLedger.Read();
            completionMessage = null;
            closeAfterHandoff = false;
            simulationTicks = 0;
            waitStarted = Time.unscaledTime;
            expectedTime = start;
            // Counters and the expected clock are reset before busy is set, so the first TickWait
            // starts from a clean state.
            faultSequence = HourlyWork.FaultSequence;
            cancel = false;
            busy = true;
            WaitSimulation.DrainLifecycle();
            WaitPresentation.Begin();
            taskStarted = Time.unscaledTime;
            Plugin.ModLog.LogInfo(
                $"Wait started: {start} -> {target}; natural clock rate={Plugin.Rate.Value}; " +
                $"native baseline={TimeOfDayManager.Instance.timeTickMultiplier}; <=5 game-second " +
                "and <=0.25 action-second steps; actions and loaded commands honor positive clock rate " +
                "(0 uses 1x); needs/offscreen movement use game seconds / 60. Native menu selection and " +
                "transactions retained.");
            Refresh();
        }

        [HideFromIl2Cpp]
        private void TickWait()
        {
            // Arrival phase: the clock no longer moves. Either the presentation iterator is
            // stepped, or the crowd refresh is polled.
            if (completionMessage != null)
            {
                if (presentationSteps != null)
                {
                    long stepsStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                    const double budget = 0.004;
                    // At most 128 iterator steps or about 4 ms per frame, so restoring characters
                    // does not stall a frame. When the iterator ends, FinishImmediate completes
                    // the wait.
                    for (int i = 0; i < 128; i++)
                    {
                        if (!presentationSteps.MoveNext())
                        {
                            presentationSteps.Dispose();
                            presentationSteps = null;
                            FinishImmediate(completionMessage);
                            return;
                        }
                        if ((System.Diagnostics.Stopwatch.GetTimestamp() - stepsStarted) /
                            (double)System.Diagnostics.Stopwatch.Frequency >= budget) break;
                    }
                    return;
                }
                if (crowdRefresh.Poll())
                {
                    BeginHandoff();
                    return;
                }
                // A crowd refresh that takes over 30 s throws; Update passes the exception to
                // Fail, or in the failed-UI path abandons the wait.
                if (Time.unscaledTime - handoffStarted > 30)
                    throw new TimeoutException(
                        "Arrival crowd refresh did not finish within 30 seconds. " +
                        "See native logs; no further time was advanced.");
                return;
            }
            if (HourlyWork.NeedsUnpausedDrain)
            {
                closeAfterHandoff = true;
                reopenPlayerMenu = false;
                Finish("Waiting stopped so the active venue update can recover " +
                    "in normal gameplay. See the BepInEx log.");
                return;
            }
            // While a venue update is pending, nothing advances. Cancel is checked only after
            // this, so it takes effect once the update finishes.
            if (HourlyWork.Pending)
            {
                // The 30 s is counted from taskStarted, which each advancing tick resets, so it
                // measures time without progress.
                status = Time.unscaledTime - taskStarted > 30
                    ? "A venue update is taking longer than expected. Waiting is paused; Cancel stops after it finishes."
                    : HourlyWork.ProgressText;
                return;
            }
            if (HourlyWork.FaultSequence != faultSequence)
            {
                Finish("A venue update failed. Waiting stopped; see the BepInEx log.");
                return;
            }
            if (cancel) { Finish("Waiting cancelled. Time already passed is retained."); return; }
            string blocked = BlockReason();
            if (blocked != null) { Finish(blocked); return; }
            int now = TimeOfDayManager.TotalGameSeconds;
            // A clock that moved between frames without this code means another event changed
            // time, so the wait stops.
            if (now != expectedTime) { Finish("Another game event changed the clock. Waiting stopped."); return; }
            if (now >= target)
            {
                Finish(TimePolicy.InCurfew(now) ? "Curfew has begun. Go to bed and sleep." : "Wait complete.");
                return;
            }
            if (simulator == null || !simulator._isInitialized)
            {
                Finish("Customer simulation became unavailable. Waiting stopped.");
                return;
            }
            long frame = System.Diagnostics.Stopwatch.GetTimestamp();
            const double budgetSeconds = 0.024;
            // Runs at most 512 steps or about 24 ms per frame. It stops early when the target is
            // reached, a venue update becomes pending, or a new fault is recorded.
            for (int i = 0; i < 512; i++)
            {
                (float actionSeconds, int seconds, float simulationSeconds) =
                    pacer.Next(now, target);
                // checked makes an overflowing clock sum throw instead of wrapping.
                expectedTime = checked(now + seconds);
                WaitSimulation.Advance(
                    simulator, TimeOfDayManager.Instance, actionSeconds, seconds, simulationSeconds);
                simulationTicks++;
                now = TimeOfDayManager.TotalGameSeconds;
                if (now != expectedTime)
                {
                    Finish("Another game event changed the clock. Waiting stopped.");
                    return;
                }
                if (now >= target || HourlyWork.Pending ||
                    HourlyWork.FaultSequence != faultSequence ||
                    (System.Diagnostics.Stopwatch.GetTimestamp() - frame) /
                    (double)System.Diagnostics.Stopwatch.Frequency >= budgetSeconds) break;
            }
            taskStarted = Time.unscaledTime;
            status = $"Waiting  {TimePolicy.Clock(now)}  >  {TimePolicy.Clock(target)}";
        }

        [HideFromIl2Cpp]
        private void Finish(string message)
        {
            // When not busy, or when gameplay is not ready for the arrival refresh, the wait
            // finishes at once without a handoff.
            if (!busy || !GameplayReady())
            {
                FinishImmediate(message);
                return;
            }
            // A second call during the handoff is ignored, so the first stop reason stays the
            // final message.
            if (completionMessage != null) return;
            completionMessage = message;
            crowdRefresh = new WaitCrowdRefresh();
            handoffStarted = Time.unscaledTime;
            status = "Updating the city for your arrival...";
            Refresh();
        }

        [HideFromIl2Cpp]
        private void BeginHandoff()
        {
            // The refresh has finished polling here; Abandon clears it before views are synced.
            crowdRefresh?.Abandon();
            crowdRefresh = null;
            try
            {
                if (simulator != null && simulator._isInitialized)
                    WaitSimulation.SyncViews(simulator);
            }
            catch (Exception ex)
            {
                Plugin.ModLog.LogError(
                    $"Wait view synchronization failed; recovering NPC presentation: {ex}");
                completionMessage =
                    "Waiting stopped after a view synchronization error. See the BepInEx log.";
            }
            presentationSteps = WaitPresentation.ResumeSteps().GetEnumerator();
            status = "Restoring character positions and animations...";
        }

        [HideFromIl2Cpp]
        private void FinishImmediate(string message)
        {
            crowdRefresh?.Abandon();
            crowdRefresh = null;
            completionMessage = null;
            // busy is cleared before the report runs, so a throw during the report cannot leave
            // the wait running.
            bool wasBusy = busy;
            busy = false;
            cancel = false;
            saveLock?.Request(CleanupNow, cleanupReport);
            PumpCleanup();
            status = message;
            try
            {
                if (wasBusy && GameplayReady())
                {
                    WaitLedger after = WaitLedger.Read();
                    WaitLedger delta = after.Since(before);
                    // Loss is negated for display, and checked makes an overflowing negation throw
                    // rather than showing a wrong sign.
                    status += $"\nCash in: {StringHelper.PriceToString(delta.Gain)}   Out: " +
                        $"{StringHelper.PriceToString(checked(-delta.Loss))}   Net: " +
                        $"{StringHelper.PriceToString(delta.NetCash, true)}\nMeals: {delta.Meals}   Visits: {delta.Visits}. Stock costs excluded; not profit.";
                    Plugin.ModLog.LogInfo($"{message} Clock={TimeOfDayManager.TotalGameSeconds}; meals={delta.Meals}; visits={delta.Visits}; income={delta.Gain}; expenses={delta.Loss}; mealSales={delta.MealSales}; shopping={delta.Shopping}; staffPay={delta.StaffPay}; otherIncome={delta.OtherIncome}; otherExpenses={delta.OtherExpenses}; netCash={delta.NetCash}; actionTicks={simulationTicks}; wallSeconds={Time.unscaledTime-waitStarted:F2}. Amounts are cents; shopping includes all shop purchases; net cash is not profit or ingredient cost of sales.");
                }
                else if (wasBusy) WaitPresentation.Abandon();
            }
            finally
            {
                // The pending close runs in finally, so a failed report does not keep the window
                // open.
                if (closeAfterHandoff)
                {
                    closeAfterHandoff = false;
                    Close();
                }
            }
            Refresh();
        }

        [HideFromIl2Cpp]
        private void Refresh()
        {
            // Nothing is drawn after a UI failure.
            if (uiFailed) return;
            lastRefresh = Time.unscaledTime;
            menu?.Refresh(status, busy, start, target);
        }

        [HideFromIl2Cpp]
        private void CloseForSceneChange()
        {
            // Hard reset for scene changes, with no arrival handoff. The iterator and menu move
            // into retry slots, and all leases are asked to release.
            bool wasBusy = busy;
            busy = false;
            cancel = false;
            reopenPlayerMenu = false;
            closeAfterHandoff = false;
            completionMessage = null;
            simulator = null;
            RetireSteps();
            RetireMenu();
            try { crowdRefresh?.Abandon(); } catch (Exception ex) { CleanupError(ex); }
            crowdRefresh = null;
            try { WaitPresentation.Abandon(); } catch (Exception ex) { CleanupError(ex); }
            if (wasBusy)
                try { Plugin.ModLog.LogWarning("Scene transition interrupted waiting; committed time is retained."); } catch { }
            ReleaseLocks();
            PumpCleanup();
        }

        [HideFromIl2Cpp]
        internal bool Shutdown()
        {
            // Returns false while cleanup is still pending. The mod then stays registered as
            // Current so Update can go on pumping retries.
            shuttingDown = true;
            CloseForSceneChange();
            if (CleanupPending) return false;
            enabledMod = false;
            Current = null;
            return true;
        }
        public void OnApplicationQuit()
        {
            // On quit, leases are released and the menu is retired without abandoning the
            // presentation; quitting tells OnDestroy only to clear Current.
            quitting = true;
            RetireMenu();
            ReleaseLocks();
            PumpCleanup();
        }
        public void OnDestroy()
        {
            // Only the registered instance tears down. Outside a quit, it goes through Shutdown so
            // the same cleanup rules apply.
            if (Current != this) return;
            if (quitting) Current = null;
            else Shutdown();
        }
    }
}
