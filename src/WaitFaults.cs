/*
 * Records the first exception report seen on the current thread between Begin and End, so a wait
 * simulation can fail once native ticks finish. Begin refuses nesting and clears any earlier
 * failure. ObserveException keeps only the first report while active, ThrowIfFailed raises it, and
 * End resets both fields.
 */
namespace NivalisSlowDays;

/// <summary>Captures exceptions raised by native ticks during wait simulation.</summary>
internal static class WaitFaults
{
    [ThreadStatic] private static bool active;
    [ThreadStatic] private static string? failure;

    internal static bool Active => active;
    internal static void Begin()
    {
        if (active) throw new InvalidOperationException("Reentrant wait simulation.");
        failure = null;
        active = true;
    }

    internal static void ObserveException(string message, string source)
    {
        if (active && failure == null) failure = message + "\n" + source;
    }

    internal static void ThrowIfFailed()
    {
        if (failure != null)
            throw new InvalidOperationException(
                "Native simulation logged an exception during waiting. Already-applied progress is retained.\n" + failure);
    }

    internal static void End()
    {
        active = false;
        failure = null;
    }
}
