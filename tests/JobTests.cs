/*
 * Drives the plug-in end to end through a Session that each test opens in a using block, so it is
 * disposed when the test ends. Each test then advances frames, presses keys, and types into and
 * clicks named controls. It reads back the clock, the config text, the log and the wait window's
 * text. Much of what is checked is shared static state, such as TimeOfDayManager.TotalGameSeconds,
 * Session.Window, TimeController.Current and GameLog.Events, so a test reads a start value right
 * before the step it measures. The clock figures follow one rule: a frame adds 60 game seconds
 * times the clock rate. That gives 1080 seconds over 60 frames at the default 0.3, 1800 at 0.5,
 * and 3600 once the plug-in is unloaded.
 */
using HarmonyLib;
using Nivalis;
using Nivalis.Dialogue;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.UI.Concrete;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;

namespace NivalisSlowDays.Tests;

/// <summary>Each job of the plug-in from the start: Plugin.Load, the stand-in city and its frames.</summary>
public class JobTests
{
    /// <summary>
    /// Re-evaluated on every access, so each use sees the agents alive at that moment.
    /// </summary>
    static List<Agent> Npcs => City.Live<Agent>();
    /// <summary>
    /// Agents are named "NPC " plus the given name; Single throws when no agent or more than one
    /// has that name, so a missing NPC fails the test at once.
    /// </summary>
    static Character Npc(string name) => Npcs.Single(a => a.name == "NPC " + name).Character;

    /// <summary>
    /// Checks what a wait leaves behind: every NPC stands at height 0 and each pair is at least
    /// 0.64 apart. Because j starts at i + 1, each pair is compared once, for example 6 comparisons
    /// for 4 NPCs.
    /// </summary>
    static void AssertApartOnTheFloor()
    {
        var spots = Npcs.Select(a => a.Character.transform.position).ToList();
        Assert.All(spots, p => Assert.Equal(0f, p.y));
        for (int i = 0; i < spots.Count; i++)
            for (int j = i + 1; j < spots.Count; j++) Assert.True(Vector3.Distance(spots[i], spots[j]) >= 0.64f, $"NPCs {i} and {j} overlap");
    }

    [Fact]
    public void Load_SnapsTheRateWritesItBackPatchesAndStartsTheController()
    {
        // 0.34 is expected back as 0.3, both in the bound setting and in the config text. The
        // trailing newline makes the match reject a longer number such as 0.34.
        using var game = new Session("[Time]\nClockRate = 0.34\n");
        Assert.Equal(0.3f, Plugin.Rate.Value);
        Assert.Contains("ClockRate = 0.3" + Environment.NewLine, game.Config);
        Assert.NotNull(TimeController.Current);
        // A prefix on TimeOfDayManager.Update shows that Load applied the Harmony patches.
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(TimeOfDayManager), "Update")).Prefixes);
        Assert.Contains(game.Log, line => line.Contains("Better Time 2.0.25 loaded") && line.Contains("Clock rate 0.3"));
    }

    [Fact]
    public void ClockRate_ScalesTheNaturalClockAndRestoresTheNativeMultiplier()
    {
        using var game = new Session();
        int start = TimeOfDayManager.TotalGameSeconds;
        game.Frames(60);
        // At the default rate of 0.3, 60 frames give 60 × 18 = 1080 game seconds; the range allows
        // one second less.
        Assert.InRange(TimeOfDayManager.TotalGameSeconds - start, 1079, 1080);
        Assert.Equal(3600f, TimeOfDayManager.Instance.timeTickMultiplier);
        // A rate of 0 freezes the natural clock, so not one second may pass in 60 frames.
        Plugin.Rate.Value = 0f;
        start = TimeOfDayManager.TotalGameSeconds;
        game.Frames(60);
        Assert.Equal(start, TimeOfDayManager.TotalGameSeconds);
    }

    [Fact]
    public void Arrivals_AtAFrozenClockStartNoVisitExceptDuringAWait()
    {
        using var game = new Session("[Time]\nClockRate = 0\n");
        // With the clock frozen, 120 frames let Ada's hunger pass the limit while every NPC stays
        // Idle, so hunger alone must start no visit.
        game.Frames(120);
        Assert.True(Npc("Ada").GetComponent<Agent>().MyGhost.Hunger >= AgentGhost.HungerLimit);
        Assert.DoesNotContain(Npcs, a => a.MyGhost.Activity != Activity.Idle);
        // A two-hour wait is the exception: it must produce a visit event even at rate 0.
        game.Wait("2");
        Assert.Contains(GameLog.Events, e => e.Contains("visit:"));
    }

    [Fact]
    public void TrainBoard_TimesFollowTheClockRate()
    {
        using var game = new Session("[Time]\nClockRate = 0.5\n");
        var station = City.Live<TrainStationSchedule>().Single();
        (station.train.WaitTimer, station.train.travelLeft, station.train.movingForward) = (0f, 20f, true);
        // The train is stopped for 0 minutes and has 20 minutes of travel left going forward, so
        // the board is recomputed from exactly those values.
        station.CalculateSchedule();
        // 20 minutes of travel at the native speed pass in 10 game minutes at half speed.
        Assert.Equal("next train " + GameLog.Clock(TimeOfDayManager.TotalGameSeconds + 600), station.board);
        // At rate 1 the same 20 minutes show as 1200 game seconds ahead.
        Plugin.Rate.Value = 1f;
        station.CalculateSchedule();
        Assert.Equal("next train " + GameLog.Clock(TimeOfDayManager.TotalGameSeconds + 1200), station.board);
    }

    [Fact]
    public void PhoneCalls_WaitRealTimeEquivalentMinutesAndCountFromTheEndOfADialogue()
    {
        using var game = new Session("[Time]\nClockRate = 0.5\n");
        int start = TimeOfDayManager.TotalGameSeconds;
        // At rate 0.5 the first call lands after 60 to 63 frames, the frame count of the native 60
        // minutes. That is only about 30 game minutes, as the 29 to 32 minute range checks.
        Assert.InRange(game.FramesUntil(() => GameLog.Events.Any(e => e.Contains("phone call"))), 60, 63);
        Assert.InRange(TimeOfDayManager.TotalGameSeconds - start, 29 * 60, 32 * 60);
        game.FramesUntil(() => !DialogueTreeProgressManager.Instance.IsInDialogue);
        Plugin.Rate.Value = 1f;
        DialogueTreeProgressManager.Instance.StartDialogue("conversation");
        // Clearing the events drops the first call, so the count below stops at the next one only.
        GameLog.Events.Clear();
        int frames = game.FramesUntil(() => GameLog.Events.Any(e => e.Contains("phone call")));
        // Ten frames of conversation, then the native 60 minutes (a frame each at rate 1).
        Assert.InRange(frames, 70, 73);
    }

    [Fact]
    public void VenueHour_RunsAsTheNativeTaskQueuesTheNextAndIsExpeditedDuringAWait()
    {
        using var game = new Session();
        var venues = VenueManager.Instance;
        var ledger = venues._venueGhosts[0].Venue.RuntimeData.Receipts;
        // Two back-to-back ticks keep work pending. Both hours finish within 110 to 130 frames and
        // leave one receipt each in the first venue's ledger.
        venues.OnHourTick();
        venues.OnHourTick();
        Assert.True(HourlyWork.Pending);
        Assert.InRange(game.FramesUntil(() => !HourlyWork.Pending), 110, 130);
        Assert.Equal(2, ledger.GetReceipts().Count);

        // With the wait window open, a fresh tick is still pending after 10 frames. A one-hour
        // wait must then push it through and log its completion with both venues.
        game.Press(Key.T);
        venues.OnHourTick();
        game.Frames(10);
        Assert.True(HourlyWork.Pending);
        City.Type("hours", "1");
        City.Click("WAIT");
        game.FramesUntil(() => !TimeController.Current.Busy);
        Assert.Contains(game.Log, line => line.Contains("Venue hour completed after") && line.Contains("venues=2"));
        Assert.Contains("Wait complete.", Session.Window);
    }

    [Fact]
    public void WaitWindow_OpensOnTShowsTheArrivalAndClosesOnEscape()
    {
        using var game = new Session();
        game.Press(Key.T);
        // With 1 hour entered, the arrival reads 11:00, one hour after the 10:00 that an
        // unparsable entry shows below; the clock is paused while the window is open.
        Assert.Contains("WAIT FOR | Hours: [1] | [-] | [+] | HOURS | ARRIVE AT | 11:00 | CURFEW  02:00 - 08:00 | 15h 59m until curfew", Session.Window);
        Assert.True(TimeOfDayManager.Instance.IsPaused);
        // The + button steps the hours by 0.25, so 1 becomes 1.25 and the arrival becomes 11:15.
        City.Click("+");
        game.Frames(10);
        Assert.Contains("Hours: [1.25]", Session.Window);
        Assert.Contains("ARRIVE AT | 11:15", Session.Window);
        // Text that does not parse leaves the arrival at the current 10:00 and disables the WAIT
        // button.
        City.Type("hours", "abc");
        game.Frames(10);
        Assert.Contains("ARRIVE AT | 10:00", Session.Window);
        Assert.Contains("[WAIT (disabled)]", Session.Window);
        game.Press(Key.Escape);
        Assert.Null(Session.Window);
        Assert.False(TimeOfDayManager.Instance.IsPaused);
    }

    [Theory]
    [InlineData("talk", "Finish the conversation first.")]
    [InlineData("carry", "Put down the object you are carrying first.")]
    [InlineData("boat", "Leave your vehicle before waiting.")]
    [InlineData("venues", "The city's businesses are still loading.")]
    public void WaitWindow_IsRefusedWhileThePlayerIsBusy(string state, string reason)
    {
        // Each case puts the player in one busy state; T must then open no window, and the log
        // must end with that state's reason.
        using var game = new Session();
        var player = PlayerManager.Instance.LocalPlayer;
        if (state == "talk") DialogueTreeProgressManager.Instance.StartDialogue("conversation");
        if (state == "carry") player.IsHoldingObject = true;
        if (state == "boat") player.Character.DrivenBoat = new Il2CppSystem.Object();
        if (state == "venues") VenueManager.Instance.RuntimeVenueDataIsInitialized = false;
        game.Press(Key.T);
        Assert.Null(Session.Window);
        Assert.Contains(game.Log, line => line.EndsWith(reason));
    }

    [Fact]
    public void Wait_ReachesTheTargetPlacesTheNpcsAndReportsTheCash()
    {
        using var game = new Session();
        game.Frames(100);
        int start = TimeOfDayManager.TotalGameSeconds;
        game.StartWait("2");
        var receipts = Singleton<PlayerManager>.Instance.LocalPlayer.PersonalReceipts;
        // Receipts added after the wait starts count toward its report. The −300 purchase shows as
        // shopping=300 with its sign flipped, and the −200 other entry as otherExpenses=-200 with
        // its sign kept.
        receipts.Add(new(-300, Nivalis.Player.ReceiptType.ItemPurchase));
        receipts.Add(new(-200, Nivalis.Player.ReceiptType.Other));
        game.FramesUntil(() => !TimeController.Current.Busy);
        // A two-hour wait must end exactly 7200 game seconds later, with no tolerance.
        Assert.Equal(start + 7200, TimeOfDayManager.TotalGameSeconds);
        Assert.Contains(game.Log, line => line.Contains("shopping=300;") && line.Contains("otherExpenses=-200;"));
        // The report needs cash in, out and net with cents, plus at least one meal and one visit.
        Assert.Matches(@"Wait complete\. / Cash in: \$\d+\.\d\d   Out: \$\d+\.\d\d   Net: [+-]?\$\d+\.\d\d / Meals: [1-9]\d*   Visits: [1-9]", Session.Window);
        Assert.False(WaitPresentation.Active);
        AssertApartOnTheFloor();
    }

    [Fact]
    public void Wait_CancelStopsAndKeepsTheTimeThatPassed()
    {
        using var game = new Session();
        int start = TimeOfDayManager.TotalGameSeconds;
        game.StartWait("8");
        City.Click("CANCEL WAIT");
        game.FramesUntil(() => !TimeController.Current.Busy);
        Assert.Contains("Waiting cancelled. Time already passed is retained.", Session.Window);
        // An 8-hour wait cancelled at once must keep at least 1 second, yet less than the full
        // 28800.
        Assert.InRange(TimeOfDayManager.TotalGameSeconds - start, 1, 8 * 3600 - 1);
    }

    [Fact]
    public void Placement_KeepsAClearSpotAndMovesAnOverlappingNpcToTheNearestClearPoint()
    {
        using var game = new Session();
        var (ada, bo) = (Npc("Ada"), Npc("Bo"));
        ada.transform.position = bo.transform.position = new Vector3(1, 0, 0);
        var reservations = new PlacementReservations();
        // Place is drained with foreach so that all its steps run; Ada goes first, against an
        // empty set of reservations.
        foreach (var _ in WaitPlacement.Place(ada, reservations)) { }
        foreach (var _ in WaitPlacement.Place(bo, reservations)) { }
        // Ada is searched outwards ring by ring: 0.4 still overlaps Bo, 0.8 is the nearest clear ring.
        Assert.Equal(0.8f, Vector3.Distance(ada.transform.position, bo.transform.position), 3);
        // Bo, placed second, keeps the spot because Ada has already left it.
        Assert.Equal(new Vector3(1, 0, 0), bo.transform.position);
        // A reservation counts like a character: Bo's spot is taken for whoever comes next.
        Assert.True(reservations.Overlaps(new PlacementCapsule(new(1, 0.3f, 0), new(1, 1.5f, 0), 0.3f)));
    }

    [Fact]
    public void Resume_CollectsOneNpcsFailureAndRestoresTheOthers()
    {
        using var game = new Session();
        WaitPresentation.Begin();
        // Ada and Dee overlap, and Bo is given a complete path with one corner at the origin; the
        // test expects Bo alone to fail.
        Npc("Ada").transform.position = Npc("Dee").transform.position = new Vector3(2, 0, 0);
        Npc("Bo").Movement.Path = new NavMeshPath { status = NavMeshPathStatus.PathComplete, corners = new[] { Vector3.zero } };
        // Resume reports one AggregateException after handling every NPC, so Bo's failure does not
        // stop Ada and Dee from being separated.
        var error = Assert.Throws<AggregateException>(WaitPresentation.Resume);
        Assert.Contains("NPC Bo", Assert.Single(error.InnerExceptions).Message);
        Assert.False(WaitPresentation.Active);
        Assert.True(Vector3.Distance(Npc("Ada").transform.position, Npc("Dee").transform.position) >= 0.64f);
    }

    [Fact]
    public void ClockRateRow_ShowsTheRateOnceAndWritesAnExactValue()
    {
        using var game = new Session();
        City.OpenSettings("Gameplay");
        game.Frames(1);
        // Single also proves the row is not added twice.
        Assert.Single(City.SettingsRows(), row => row == "CLOCK RATE | Exact clock rate: [0.3x]");
        // A comma decimal is read as 0.5, and text that does not parse leaves 0.5 in place.
        City.Type("rate", "0,5");
        City.Type("rate", "abc");
        Assert.Equal(0.5f, Plugin.Rate.Value);
        Assert.Contains("ClockRate = 0.5" + Environment.NewLine, game.Config);
        City.CloseSettings();
        City.OpenSettings("Gameplay");
        // Reopening the screen must reuse the row: there is still one, and it now shows 0.5x.
        Assert.Single(City.SettingsRows(), row => row == "CLOCK RATE | Exact clock rate: [0.5x]");
        int start = TimeOfDayManager.TotalGameSeconds;
        City.CloseSettings();
        game.Frames(60);
        // At 0.5, 60 frames give 1800 game seconds.
        Assert.InRange(TimeOfDayManager.TotalGameSeconds - start, 1799, 1800);
    }

    [Fact]
    public void WaitRow_RebindsWaitAndTheBindingSurvivesARestart()
    {
        string folder;
        using (var game = new Session())
        {
            City.OpenSettings("Controls");
            game.Frames(2);
            Assert.Single(City.SettingsRows(), row => row == "WAIT | T | LT");
            // Only the first binding is rebound, to Y; 20 frames later the config holds it, and T
            // no longer opens the window.
            City.Live<InputRebindUI>().Single(r => r.name == "Cyvevia.Wait").Rebind(0, "<Keyboard>/y");
            City.CloseSettings();
            game.Frames(20);
            Assert.Contains("WaitBinding = <Keyboard>/y", game.Config);
            game.Press(Key.T);
            Assert.Null(Session.Window);
            game.Press(Key.Y);
            Assert.NotNull(Session.Window);
            folder = game.Folder;
        }
        // A new Session on the same folder acts as a restart: the binding read back from the
        // config still opens the window with Y.
        using var again = new Session(folder: folder);
        again.Press(Key.Y);
        Assert.NotNull(Session.Window);
    }

    [Fact]
    public void WaitRow_ShowsTheInputStatusUntilWaitIsRegistered()
    {
        // With pluginFirst false, Wait is not registered when Controls opens, so only the status
        // row appears.
        using var game = new Session(pluginFirst: false);
        City.OpenSettings("Controls");
        game.Frames(2);
        Assert.Contains(City.SettingsRows(), row => row.StartsWith("WAIT INPUT: PENDING"));
        Assert.DoesNotContain(City.SettingsRows(), row => row.StartsWith("WAIT |"));
    }

    [Fact]
    public void Bindings_TheWaitEntryStaysInTheModConfigAndReturnsAfterALoad()
    {
        using var game = new Session();
        var input = PlayerInputManager.Instance;
        var wait = input.GameplayControls.FindAction("Wait");
        wait.ApplyBindingOverride(0, "<Keyboard>/y");
        input.GameplayControls.FindAction("Interact").ApplyBindingOverride(0, "<Keyboard>/f");
        // Saving must leave Wait's id out of the game's binding JSON while keeping other
        // overrides, here Interact's; Wait's path goes to the mod config instead.
        input.SaveBindings(City.Save);
        Assert.DoesNotContain(BindingJson.WaitId, City.Save.BindingJsonString);
        Assert.Contains(input.GameplayControls.FindAction("Interact").bindings[0].m_Id, City.Save.BindingJsonString);
        Assert.Contains("WaitBinding = <Keyboard>/y", game.Config);
        // An older save that still holds a Wait entry: the mod's own binding wins.
        City.Save.BindingJsonString = $"{{\"bindings\":[{{\"id\":\"{BindingJson.WaitId}\",\"path\":\"<Keyboard>/u\"}}]}}";
        // Both the live override t and the save's u must lose to the y kept in the config after
        // LoadBindings.
        wait.ApplyBindingOverride(0, "<Keyboard>/t");
        input.LoadBindings(City.Save);
        Assert.Equal("<Keyboard>/y", wait.bindings[0].effectivePath);
    }

    [Fact]
    public void SustainedAnimation_RestartsAFinishedListedStateAndLogsItOnce()
    {
        using var game = new Session();
        var animator = Npc("Cy").Animator;
        // A listed looping state at 0.95 must wrap back into 0 to 0.2 within 10 frames instead of
        // finishing.
        animator.Play(City.EatState, 0, 0.95f);
        game.Frames(10);
        Assert.InRange(animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 0f, 0.2f);
        animator.Play(City.EatState, 0, 0.99f);
        game.Frames(5);
        Assert.InRange(animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 0f, 0.2f);
        // The second restart, from 0.99, is not logged again, so the message appears once.
        Assert.Single(game.Log, line => line.Contains("Restored sustained animation playback: IN1_X0128.Eat Barstool Sticks_Loop_f_fix"));
    }

    [Fact]
    public void Unload_IsRefusedDuringAWaitThenRemovesRowsInputAndPatches()
    {
        using var game = new Session();
        City.OpenSettings("Gameplay");
        City.CloseSettings();
        game.StartWait("8");
        // Unload refuses while the 8-hour wait runs, and succeeds after the wait ends and Escape
        // closes the window.
        Assert.False(game.Plugin.Unload());
        game.FramesUntil(() => !TimeController.Current.Busy);
        game.Press(Key.Escape);
        Assert.True(game.Plugin.Unload());
        Assert.Null(PlayerInputManager.Instance.GameplayControls.FindAction("Wait"));
        Assert.DoesNotContain(City.Live<SliderSettingUI>(), row => row.name == "CyveviaClockRate");
        int start = TimeOfDayManager.TotalGameSeconds;
        game.Frames(60);
        // Without the plug-in, 60 frames give the native 3600 game seconds.
        Assert.InRange(TimeOfDayManager.TotalGameSeconds - start, 3599, 3600);
    }

    [Fact]
    public void SceneChange_DuringAWaitTearsTheWindowDownAndReleasesThePause()
    {
        using var game = new Session();
        var clock = TimeOfDayManager.Instance;
        game.StartWait("8");
        // Loading a save mid-wait must release the pause, end the wait and drop the window within
        // 5 frames.
        City.LoadSave();
        game.Frames(5);
        Assert.False(clock.IsPaused);
        Assert.False(TimeController.Current.Busy);
        Assert.Null(Session.Window);
        Assert.Contains(game.Log, line => line.Contains("Scene transition interrupted waiting"));
        game.Frames(30);
        game.Press(Key.T);
        // After 30 more frames, T opens the window again in the new scene.
        Assert.NotNull(Session.Window);
        var paused = TimeOfDayManager.Instance;
        Engine.Quit();
        // The manager read with the window open must be unpaused by Engine.Quit.
        Assert.False(paused.IsPaused);
    }
}
