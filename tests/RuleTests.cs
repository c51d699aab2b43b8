/*
 * Pins the plug-in's rules with xUnit: curfew and wait-time arithmetic, the wait pacer, the phone
 * delay clock, override leases, input subscriptions, binding JSON cleanup, train and arrival
 * gates, the Wait shortcut, fault capture and animation completion. Most tests call static policy
 * methods and compare them against worked values. The stateful types (pacer, phone clock, lease,
 * subscriptions, faults) are driven through one instance across a sequence of calls, so the order
 * of the asserts inside those tests matters. The shortcut test also steps the engine frame by
 * frame after simulated presses.
 */
using System.Text.Json;
using Nivalis;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NivalisSlowDays.Tests;

public class RuleTests
{
    /// <summary>
    /// Curfew covers seconds 7200 to 28799 of the day, and available time is what remains until the
    /// next 7200. For example, 82800 has 93600 - 82800 = 10800 left, and -60 wraps to the previous
    /// day, giving 7200 + 60 = 7260.
    /// </summary>
    [Theory]
    [InlineData(7199, false, 1)]
    [InlineData(7200, true, 0)]
    [InlineData(28799, true, 0)]
    [InlineData(28800, false, 64800)]
    [InlineData(82800, false, 10800)]
    [InlineData(-60, false, 7260)] // 23:59 of the previous day
    [InlineData(93600, true, 0)] // 02:00 of the next day
    public void CurfewAndAvailableTime(int time, bool curfew, int available)
    {
        Assert.Equal(curfew, TimePolicy.InCurfew(time));
        Assert.Equal(available, TimePolicy.AvailableSeconds(time));
    }

    [Fact]
    public void TargetIsRoundedAndCapped()
    {
        // 1.5 hours from 0 is 1.5 × 3600 = 5400 seconds.
        Assert.Equal(5400, TimePolicy.Target(0, 1.5));
        Assert.Equal(93600, TimePolicy.Target(82800, 5)); // stops at the next curfew
        // The cap is 28800 + 64800 = 93600, the next curfew start, however large the hour count.
        Assert.Equal(28800 + 64800, TimePolicy.Target(28800, 1e12)); // huge request stays positive
        Assert.Equal(10000, TimePolicy.Target(10000, 2)); // inside the curfew
        Assert.Equal("23:59", TimePolicy.Clock(-60));
        // Zero, negative and non-finite hour counts are rejected instead of producing a target.
        foreach (var hours in new[] { 0, -1, double.NaN, double.PositiveInfinity })
            Assert.Throws<ArgumentOutOfRangeException>(() => TimePolicy.Target(0, hours));
    }

    /// <summary>
    /// Each step runs to the nearest of the next whole minute, the target or the curfew start. From
    /// 30 toward 45 it stops at the target after 15, 7199 stops at curfew after 1, and -1 reaches
    /// the minute boundary at 0 after 1. Once inside curfew or past the target, the step is 0.
    /// </summary>
    [Theory]
    [InlineData(0, 300, 60)]
    [InlineData(59, 300, 1)]
    [InlineData(30, 45, 15)]
    [InlineData(7199, 9999, 1)]
    [InlineData(7200, 9999, 0)]
    [InlineData(100, 50, 0)]
    [InlineData(-1, 100, 1)]
    public void StepEndsOnMinuteTargetOrCurfew(int current, int target, int step) =>
        Assert.Equal(step, TimePolicy.Step(current, target));

    /// <summary>
    /// Rates accept a comma or a dot as the decimal mark and surrounding spaces, and must lie in
    /// the closed range 0 to 2. NaN, Infinity and non-numbers are refused.
    /// </summary>
    [Theory]
    [InlineData("1,5", true, 1.5f)]
    [InlineData(" 0 ", true, 0f)]
    [InlineData("2", true, 2f)]
    [InlineData("2.01", false, 0f)]
    [InlineData("-0.1", false, 0f)]
    [InlineData("NaN", false, 0f)]
    [InlineData("Infinity", false, 0f)]
    [InlineData("x", false, 0f)]
    public void TryRateAcceptsOnlyZeroToTwo(string text, bool ok, float value)
    {
        Assert.Equal(ok, TimePolicy.TryRate(text, out var parsed));
        if (ok) Assert.Equal(value, parsed);
    }

    /// <summary>
    /// Rates snap to one decimal and clamp to 0..2, so 5 becomes 2 and -1 becomes 0. NaN and
    /// infinity fall back to 0.3.
    /// </summary>
    [Fact]
    public void SnapRateRoundsClampsAndDefaults()
    {
        Assert.Equal(0.3f, TimePolicy.SnapRate(0.25f)); // midpoint away from zero
        Assert.Equal(1f, TimePolicy.SnapRate(1.04f));
        Assert.Equal(2f, TimePolicy.SnapRate(5f));
        Assert.Equal(0f, TimePolicy.SnapRate(-1f));
        Assert.Equal(0.3f, TimePolicy.SnapRate(float.NaN));
        Assert.Equal(0.3f, TimePolicy.SnapRate(float.PositiveInfinity));
    }

    /// <summary>
    /// The loop adds back the whole units each Next call grants and stops when Step reports nothing
    /// left. The 1000-step guard turns a stalled pacer into a failed assert instead of a hang.
    /// </summary>
    [Fact]
    public void PacerCarriesFractionsWithoutOvershoot()
    {
        // Game rate 3 gives 0.75 s steps, so whole units come from carried fractions.
        var pacer = new WaitPacer(6f, 0.5f);
        int current = 0, steps = 0;
        double handed = 0;
        while (TimePolicy.Step(current, 130) > 0 && steps++ < 1000)
        {
            var (pace, whole, simulation) = pacer.Next(current, 130);
            // Each real-time pace stays within 0.25, with a small tolerance for float rounding.
            Assert.InRange(pace, 0f, 0.25f + 1e-6f);
            current += whole;
            // Scaled by 60, the simulation amounts must sum to the same 130 as the whole units, to
            // three decimals, so fractions carried between calls are neither lost nor doubled.
            handed += simulation * 60.0;
        }
        Assert.Equal(130, current);
        Assert.Equal(130, handed, 3);
        // Asking for more once the target is reached throws instead of returning an empty step.
        Assert.Throws<InvalidOperationException>(() => pacer.Next(130, 130));

        // Rate 0 paces as rate 1 instead of dividing by zero.
        var (p0, w0, _) = new WaitPacer(60f, 0f).Next(0, 300);
        // The first step from 0 toward 300 grants 5 whole units at a pace of 5 / 60.
        Assert.Equal(5f / 60f, p0, 5);
        Assert.Equal(5, w0);

        // Construction rejects a zero or NaN multiplier, and a rate that is NaN or outside 0..2.
        foreach (var (multiplier, rate) in new[] { (0f, 1f), (float.NaN, 1f), (60f, -0.1f), (60f, 2.1f), (60f, float.NaN) })
            Assert.Throws<ArgumentOutOfRangeException>(() => new WaitPacer(multiplier, rate));
    }

    /// <summary>
    /// Ready turns true only once the scaled count since the start stamp exceeds the delay;
    /// equality is not enough. In the first sequence, 1060 counts 60 against 60 and stays false,
    /// while 1090 counts 90.
    /// </summary>
    [Fact]
    public void PhoneClockHoldsDuringDialogueAndResetsPerCall()
    {
        var clock = new PhoneDelayClock();
        // Dialogue adopts the timestamps, so 900 old minutes do not count.
        Assert.False(clock.Ready(1000, 100, 1f, 0.5f, false, 60, dialogueActive: true));
        Assert.False(clock.Ready(1030, 100, 1f, 0.5f, false, 60));
        Assert.False(clock.Ready(1060, 100, 1f, 0.5f, false, 60));
        Assert.True(clock.Ready(1090, 100, 1f, 0.5f, false, 60));

        // At rate 0.5 the clock moves 15 a frame but the delay counts 30.
        var slow = new PhoneDelayClock();
        // The first call, at end stamp 100, counts nothing; 115, 130 and 145 then count 30, 60 and
        // 90.
        Assert.False(slow.Ready(100, 100, 0.5f, 0.5f, false, 60));
        Assert.False(slow.Ready(115, 100, 0.5f, 0.5f, false, 60));
        Assert.False(slow.Ready(130, 100, 0.5f, 0.5f, false, 60));
        Assert.True(slow.Ready(145, 100, 0.5f, 0.5f, false, 60));

        // A new call restarts from its end stamp: 10, not 90 + 30.
        Assert.False(slow.Ready(150, 145, 0.5f, 0.5f, false, 60));
        // Time running backwards also restarts: 2, not 10 + 30.
        Assert.False(slow.Ready(146, 145, 0.5f, 0.5f, false, 5));

        // These fresh clocks show the strict comparison again: 60 passes 59, while 30 unscaled
        // does not pass 30.
        Assert.True(new PhoneDelayClock().Ready(130, 100, 0.5f, 0f, false, 59)); // first use: 30 / 0.5
        Assert.False(new PhoneDelayClock().Ready(130, 100, 0f, 0f, false, 30)); // rate 0 counts unscaled
        Assert.True(new PhoneDelayClock().Ready(130, 100, float.PositiveInfinity, 0f, false, 29)); // non-finite is 1
    }

    /// <summary>
    /// The count between calls is the whole timestamp gap divided by the rate, so a 100-minute leap
    /// satisfies a delay of 50 at once.
    /// </summary>
    [Fact]
    public void PhoneClockUsesTimestampsAcrossJumps()
    {
        var clock = new PhoneDelayClock();
        Assert.False(clock.Ready(100, 100, 1f, 0.5f, false, 50));
        Assert.True(clock.Ready(200, 100, 1f, 0f, false, 50));

        var slow = new PhoneDelayClock();
        Assert.False(slow.Ready(100, 100, 0.5f, 0f, false, 30));
        Assert.True(slow.Ready(120, 100, 0.5f, 0f, false, 30)); // 20 real minutes / 0.5

        // While paused any real advance counts, even below the jump threshold.
        var paused = new PhoneDelayClock();
        // Even a delay of 0 needs a positive count: the call at 100 is false, and one minute later
        // it is true.
        Assert.False(paused.Ready(100, 100, 1f, 0.5f, true, 0));
        Assert.True(paused.Ready(101, 100, 1f, 0.5f, true, 0));
    }

    /// <summary>
    /// A lease releases its override when Request runs. A failed release is reported once, retried
    /// only by Tick, and kept as Failure.
    /// </summary>
    [Fact]
    public void LeaseReleasesRetriesAndExhausts()
    {
        var target = new OverrideableBool();
        var owner = new Il2CppSystem.Object();
        var reports = new List<Exception>();
        var ok = new OverrideLease(target.Override(owner));
        // A clean release completes at once and returns the target to false.
        ok.Request(0, reports.Add);
        Assert.True(ok.Complete);
        Assert.False(target.Value);
        Assert.Empty(reports);

        var handle = target.Override(owner);
        // With the handle's target cleared, the release throws and the lease stays incomplete.
        handle._target = null;
        var retry = new OverrideLease(handle);
        retry.Request(0, reports.Add);
        Assert.Single(reports);
        Assert.False(retry.Complete);
        retry.Request(0.5, reports.Add); // idempotent: no second attempt
        handle._target = target;
        // The retry is not due before 1, one unit after the failed attempt at 0. At 1 it succeeds
        // and adds no report.
        retry.Tick(0.99, reports.Add);
        Assert.False(retry.Complete);
        retry.Tick(1, reports.Add);
        Assert.True(retry.Complete);
        Assert.Single(reports);
        Assert.Same(reports[0], retry.Failure);

        reports.Clear();
        handle = target.Override(owner);
        // Without an owner, the release never succeeds.
        handle._owner = null;
        var stuck = new OverrideLease(handle);
        stuck.Request(0, reports.Add);
        for (int t = 1; t <= 10; t++) stuck.Tick(t, reports.Add);
        // Ten ticks give four reports in all, and then the lease is exhausted. The final report
        // wraps the first failure in an AggregateException, and the target keeps its overridden
        // true value.
        Assert.Equal(4, reports.Count);
        Assert.True(stuck.Exhausted);
        var last = Assert.IsType<AggregateException>(reports[3]);
        Assert.Same(stuck.Failure, last.InnerExceptions[0]);
        Assert.Same(reports[0], stuck.Failure);
        Assert.True(target.Value);
    }

    /// <summary>
    /// Start runs the adds in order. On failure it runs the removes, in the same forward order, for
    /// every add that was attempted.
    /// </summary>
    [Fact]
    public void SubscriptionsRollBackAndRetryRemovals()
    {
        var log = new List<string>();
        var failOn = new HashSet<string>();
        // Each name in failOn throws only once, because HashSet.Remove returns true only the first
        // time.
        Action Step(string name) => () =>
        {
            log.Add(name);
            if (failOn.Remove(name)) throw new InvalidOperationException(name);
        };
        WaitInputSubscriptions Make() => new(Step("+d"), Step("-d"), Step("+c"), Step("-c"), Step("+x"), Step("-x"));

        // The throwing add is rolled back too; adds that never ran are not.
        failOn.Add("+c");
        var broken = Make();
        var error = Assert.Throws<InvalidOperationException>(broken.Start);
        Assert.Equal(new[] { "+d", "+c", "-d", "-c" }, log);
        // A broken instance refuses to start again and throws a new InvalidOperationException that
        // wraps the first error.
        Assert.Same(error, Assert.Throws<InvalidOperationException>(broken.Start).InnerException);

        log.Clear();
        failOn.UnionWith(new[] { "+x", "-d" });
        // When an add and a rollback remove both fail, both errors come back in one
        // AggregateException, and every remove still runs.
        Assert.Equal(2, Assert.Throws<AggregateException>(Make().Start).InnerExceptions.Count);
        Assert.Equal(new[] { "+d", "+c", "+x", "-d", "-c", "-x" }, log);

        log.Clear();
        var subs = Make();
        subs.Start();
        // A second Start while active does nothing, so only three adds are logged.
        subs.Start();
        Assert.True(subs.Active);
        Assert.Equal(3, log.Count);
        failOn.Add("-c");
        // Stop marks the set inactive even when one remove throws.
        Assert.Throws<AggregateException>(subs.Stop);
        Assert.False(subs.Active);
        log.Clear();
        // This Stop retries only the failed -c. A third Stop does nothing, and Start after Stop is
        // refused.
        subs.Stop();
        Assert.Equal(new[] { "-c" }, log);
        subs.Stop();
        Assert.Single(log);
        Assert.Throws<InvalidOperationException>(subs.Start);
    }

    /// <summary>
    /// Input with nothing to remove comes back as the same string instance, not a rewritten copy.
    /// That covers JSON with no bindings, bindings given as an object, and bindings with no wait
    /// id.
    /// </summary>
    [Fact]
    public void BindingJsonRemovesOnlyWaitBindings()
    {
        Assert.Null(BindingJson.WithoutWait(null));
        foreach (var text in new[] { "{\"name\":\"a\"}", "{\"bindings\":{}}", "{ \"bindings\": [ {\"id\":\"other\"} ] }" })
            Assert.Same(text, BindingJson.WithoutWait(text));

        // The wait id is written in upper case and is still removed. The other binding, the bare
        // number and the numeric id survive in order, and the sibling properties are kept.
        var json = $$"""
            {"name":"Player","extra":{"k":[1,2]},"bindings":[
              {"id":"{{BindingJson.WaitId.ToUpperInvariant()}}","path":"<Keyboard>/f9"},
              {"id":"{{BindingJson.WaitGamepadId}}"},
              {"id":"other","path":"<Keyboard>/e"},5,{"id":3}],"maps":[]}
            """;
        var root = JsonDocument.Parse(BindingJson.WithoutWait(json)).RootElement;
        Assert.Equal("Player", root.GetProperty("name").GetString());
        Assert.Equal(2, root.GetProperty("extra").GetProperty("k").GetArrayLength());
        Assert.Equal(0, root.GetProperty("maps").GetArrayLength());
        var kept = root.GetProperty("bindings").EnumerateArray().ToArray();
        Assert.Equal(3, kept.Length);
        Assert.Equal("<Keyboard>/e", kept[0].GetProperty("path").GetString());
        Assert.Equal(5, kept[1].GetInt32());
        Assert.Equal(3, kept[2].GetProperty("id").GetInt32());
    }

    /// <summary>
    /// Estimate returns a Duration and an Unserved value. A negative second argument leaves the
    /// travelling Duration at 30.
    /// </summary>
    [Fact]
    public void TrainEstimateAndArrivalGate()
    {
        Assert.Equal((20f, -2.5f), TrainSchedulePolicy.Estimate(30, 10, 5, false, false, 0.5f)); // travelling
        Assert.Equal((12f, 4f), TrainSchedulePolicy.Estimate(0.005f, 10, 4, false, false, 2)); // at the station
        Assert.Equal((4f, 8f), TrainSchedulePolicy.Estimate(0, 10, 4, true, false, 2)); // turnaround ahead
        Assert.Equal((12f, 8f), TrainSchedulePolicy.Estimate(0, 10, 4, true, true, 2));
        Assert.Equal(30f, TrainSchedulePolicy.Estimate(30, -5, 4, false, false, 1).Duration);
        Assert.Equal(-0.8f, TrainSchedulePolicy.Estimate(0, 10, 4, true, true, 0.9f).Unserved, 3); // turnaround just below 1

        // Admit refuses zero and negative values unless the second flag is set, and NaN is
        // admitted.
        Assert.True(CustomerArrivalPolicy.Admit(0.1f, false));
        Assert.False(CustomerArrivalPolicy.Admit(0f, false));
        Assert.False(CustomerArrivalPolicy.Admit(-1f, false));
        Assert.True(CustomerArrivalPolicy.Admit(0f, true));
        Assert.True(CustomerArrivalPolicy.Admit(float.NaN, false));
    }

    /// <summary>
    /// PollBindings is true only on the frame a bound control goes down: F9 gives true, then false
    /// on the next frame. A null binding yields an empty path, which never counts as pressed and
    /// reports no error. RefreshBindings picks up the override on binding 0, so F10 then triggers.
    /// </summary>
    [Fact]
    public void ShortcutResolvesPressedBindings()
    {
        var errors = new List<string>();
        var shortcut = new WaitShortcut((message, _) => errors.Add(message));
        var action = new InputActionMap("rules").AddAction("Wait", binding: "<Keyboard>/f9");
        action.AddBinding(null);
        action.AddBinding("<Gamepad>/buttonNorth");
        Assert.Equal("", shortcut.BindingPath(action, 1));
        Assert.False(shortcut.Pressed(""));

        Keyboard.current.Press(Key.F9);
        Engine.Frame();
        Assert.True(shortcut.PollBindings(action));
        Assert.False(shortcut.Pressed("<Keyboard>/f10"));
        Engine.Frame();
        Assert.False(shortcut.PollBindings(action));

        Gamepad.current.Press("buttonNorth");
        Engine.Frame();
        Assert.True(shortcut.PollBindings(action));

        action.ApplyBindingOverride(0, "<Keyboard>/f10");
        shortcut.RefreshBindings(action);
        Keyboard.current.Press(Key.F10);
        Engine.Frame();
        Assert.True(shortcut.PollBindings(action));
        Assert.False(shortcut.Pressed("<Keyboard>/f9"));
        Assert.Empty(errors);
    }

    /// <summary>
    /// Faults are captured only between Begin and End, and Begin cannot nest. The idle report
    /// before Begin is ignored. Only the first failure, with its stack joined by a newline, goes
    /// into the thrown message. End clears the state, so ThrowIfFailed passes again.
    /// </summary>
    [Fact]
    public void FaultsKeepFirstFailureOfOneWait()
    {
        WaitFaults.ObserveException("idle", "s");
        WaitFaults.Begin();
        try
        {
            WaitFaults.ThrowIfFailed();
            Assert.Throws<InvalidOperationException>(WaitFaults.Begin);
            WaitFaults.ObserveException("first", "s1");
            WaitFaults.ObserveException("second", "s2");
            var error = Assert.Throws<InvalidOperationException>(WaitFaults.ThrowIfFailed);
            Assert.Contains("first\ns1", error.Message);
            Assert.DoesNotContain("second", error.Message);
        }
        finally { WaitFaults.End(); }
        Assert.False(WaitFaults.Active);
        WaitFaults.ThrowIfFailed();
    }

    /// <summary>
    /// ClipFor maps the listed state value to a clip name and maps 0 to null. By these cases,
    /// Completed needs a finite first value that reaches the second, with the second and third
    /// values positive and finite.
    /// </summary>
    [Fact]
    public void SustainedAnimationNeedsKnownStateAndForwardCompletion()
    {
        Assert.Equal("Freezing_Downstairs_Walk_4_steps_f", SustainedAnimationPolicy.ClipFor(unchecked((int)0xFA884CCC)));
        Assert.Null(SustainedAnimationPolicy.ClipFor(0));
        Assert.True(SustainedAnimationPolicy.Completed(1f, 1f, 0.5f));
        Assert.False(SustainedAnimationPolicy.Completed(0.999f, 1f, 1f));
        Assert.False(SustainedAnimationPolicy.Completed(float.PositiveInfinity, 1f, 1f));
        Assert.False(SustainedAnimationPolicy.Completed(1f, 0f, 1f));
        Assert.False(SustainedAnimationPolicy.Completed(1f, float.PositiveInfinity, 1f));
        Assert.False(SustainedAnimationPolicy.Completed(1f, 1f, 0f));
        Assert.False(SustainedAnimationPolicy.Completed(1f, 1f, float.NaN));
    }
}
