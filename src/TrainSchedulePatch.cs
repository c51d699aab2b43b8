/*
 * Replaces the station schedule calculation with one scaled by the configured rate whenever that
 * rate is not 1. The prefix lets the original method run when the manager is missing, time is
 * paused, the stop index is invalid, the train is inactive or the curfew applies. Otherwise
 * TrainSchedulePolicy computes a scaled duration and an unserved stop time, which are displayed,
 * and returning false skips the original.
 */
using HarmonyLib;
using Nivalis;

namespace NivalisSlowDays;

[HarmonyPatch(typeof(TrainStationSchedule), nameof(TrainStationSchedule.CalculateSchedule))]
internal static class TrainSchedulePatch
{
    [HarmonyPrefix]
    internal static bool Prefix(TrainStationSchedule __instance)
    {
        float rate = Plugin.Rate.Value;
        // A non-finite setting is treated as 1, which hands control back to the original method.
        rate = float.IsFinite(rate) ? Math.Clamp(rate, 0f, 2f) : 1f;
        if (rate == 1f) return true;
        var manager = Singleton<TimeOfDayManager>.Instance;
        var train = __instance.train;
        if (manager == null || manager.IsPaused || train == null || train.stops == null ||
            __instance.stationIndex < 0 || __instance.stationIndex >= train.stops.Length ||
            !train.gameObject.activeSelf || TrainStationSchedule.IsInCurfew) return true;
        float travel = __instance.GetTravelDuration();
        bool end = __instance.StationIsEndStation();
        bool start = __instance.StationIsStartStation();
        // A ping-pong loop train at either end station turns around, so its stop time counts
        // twice.
        bool turnaround = train.loop && train.pingPong && (start || end);
        bool arrivingDirection = (train.movingForward && end) || (!train.movingForward && start);
        var (duration, unserved) = TrainSchedulePolicy.Estimate(travel, train.WaitTimer,
            train.stopTimeMinMax.x, turnaround, arrivingDirection, rate);
        __instance.isInCurfew = false;
        __instance.Display(duration, TimeOfDayManager.CurrentTime, unserved);
        return false;
    }
}

internal static class TrainSchedulePolicy
{
    internal static (float Duration, float Unserved) Estimate(
        float travel, float wait, float stop, bool turnaround, bool arrivingDirection, float rate)
    {
        wait = Math.Max(0f, wait);
        float multiplier = turnaround ? 2f : 1f;
        // Near-zero travel is treated as stopped, and the scaled value is the wait less the stop
        // time. With wait 30, stop 10, rate 2 and no turnaround this gives (30 - 10) * 2 = 40;
        // with travel 50 it gives (30 + 50) * 2 = 160.
        float duration = (travel < 0.01f
            ? wait - stop * (turnaround && !arrivingDirection ? 2f : 1f)
            : wait + travel) * rate;
        // This is the stop time added by the rate. Stop 10 with a turnaround at rate 2 gives 10 *
        // 2 * 2 - 10 * 2 = 20, and rates below 1 make it negative.
        float unserved = stop * multiplier * rate - stop * multiplier;
        return (duration, unserved);
    }
}
