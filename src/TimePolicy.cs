/*
 * Converts a signed time in seconds into a position within an 86,400-second day, and plans waits
 * that stop at a curfew window from 7,200 to 28,800 seconds. Target caps a requested wait at the
 * seconds left before the next curfew start. Step then splits the path to that target into chunks
 * that cross neither a minute boundary nor the curfew start. The remaining helpers scale game
 * seconds, parse and snap a rate within 0 to 2, and format a clock.
 */
using System.Globalization;

namespace NivalisSlowDays;

internal static class TimePolicy
{
    internal const int Day = 86_400;
    internal const int CurfewStart = 7_200;
    internal const int CurfewEnd = 28_800;

    /// <summary>
    /// The double modulo keeps negative times in range: -60 gives ((-60 % 86400) + 86400) % 86400 =
    /// 86340.
    /// </summary>
    internal static int SecondsOfDay(int time) => ((time % Day) + Day) % Day;
    internal static bool InCurfew(int time)
    {
        int value = SecondsOfDay(time);
        return value >= CurfewStart && value < CurfewEnd;
    }

    internal static int AvailableSeconds(int time)
    {
        if (InCurfew(time)) return 0;
        int value = SecondsOfDay(time);
        // Before the curfew the wait runs to today's 7200; after it, the wait runs to tomorrow's
        // 7200. At 72000 that is 86400 - 72000 + 7200 = 21600.
        return value >= CurfewStart ? Day - value + CurfewStart : CurfewStart - value;
    }

    internal static int Target(int time, double hours)
    {
        if (!double.IsFinite(hours) || hours <= 0) throw new ArgumentOutOfRangeException(nameof(hours));
        // Hours above 24 are capped, then rounded to whole seconds, so 1.5 becomes 5400.
        int requested = (int)Math.Round(Math.Min(hours, 24d) * 3600d);
        int duration = Math.Min(AvailableSeconds(time), requested);
        return checked(time + duration);
    }

    internal static int Step(int current, int target)
    {
        int remaining = target - current;
        // Seconds up to the next whole minute, from 1 to 60; at 125 this is 55.
        int minuteBoundary = 60 - SecondsOfDay(current) % 60;
        int availableInPeriod = AvailableSeconds(current);
        int chunk = Math.Min(remaining, Math.Min(minuteBoundary, availableInPeriod));
        // A negative chunk, from a current time past the target, becomes 0, as does any time
        // inside the curfew.
        return Math.Max(0, chunk);
    }

    internal static float SimulationSeconds(int gameSeconds) => gameSeconds / 60f;
    internal static int NetChange(int gain, int signedLoss) => checked(gain + signedLoss);

    /// <summary>
    /// Commas are read as decimal points, so "0,5" parses as 0.5; values outside 0 to 2 are
    /// rejected rather than clamped.
    /// </summary>
    internal static bool TryRate(string text, out float value) =>
        float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
        float.IsFinite(value) && value >= 0 && value <= 2;

    internal static float SnapRate(float value) =>
        !float.IsFinite(value) ? 0.3f : MathF.Round(Math.Clamp(value, 0f, 2f) * 10f, MidpointRounding.AwayFromZero) / 10f;
    internal static string Clock(int time)
    {
        int value = SecondsOfDay(time);
        return $"{value / 3600:00}:{(value % 3600) / 60:00}";
    }
}
