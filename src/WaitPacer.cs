/*
 * Splits a Wait from current to target into paced steps. Each Next call advances at most 5 game
 * seconds, at most a quarter second of presentation time at the game rate, and no more than the
 * span from TimePolicy.Step less the uncommitted fraction. Whole seconds are handed out as they
 * accumulate, and the fraction carries in pendingGameSeconds. Next throws once nothing remains, so
 * callers stop before then.
 */
using System;

namespace NivalisSlowDays
{
    /// <summary>
    /// Presentation pacing for long Wait commands.
    /// </summary>
    internal sealed class WaitPacer
    {
        // Longest pacing step in game seconds.
        internal const int StepSeconds = 5;

        private readonly float nativeClockMultiplier;
        private readonly float clockRate;
        private double pendingGameSeconds;

        internal WaitPacer(float nativeClockMultiplier = 60f, float clockRate = 1f)
        {
            if (!float.IsFinite(nativeClockMultiplier) || nativeClockMultiplier <= 0f)
                throw new ArgumentOutOfRangeException(nameof(nativeClockMultiplier));
            this.nativeClockMultiplier = nativeClockMultiplier;
            if (!float.IsFinite(clockRate) || clockRate < 0f || clockRate > 2f)
                throw new ArgumentOutOfRangeException(nameof(clockRate));
            // A rate of zero falls back to 1, so gameRate in Next never becomes zero.
            this.clockRate = clockRate == 0f ? 1f : clockRate;
        }

        /// <summary>
        /// Next step: presentation seconds, whole units committed now, and the
        /// step's length divided by 60. The carried fraction stays for the next step.
        /// </summary>
        internal (float pace, int wholeSeconds, float simulationSeconds) Next(
                int current, int target)
        {
            // With the defaults, gameRate is 60 and the quarter-second cap is 15 game seconds, so
            // the 5-second step binds; at clockRate 0.05, gameRate is 3 and the cap becomes 0.75.
            double gameRate = (double)this.nativeClockMultiplier *
                              this.clockRate;
            // The pending fraction is already paced but not yet committed to current, so it comes
            // off the remaining span.
            double remaining = TimePolicy.Step(current, target) -
                               this.pendingGameSeconds;
            double gameSeconds = Math.Min(Math.Min(StepSeconds, remaining),
                                          0.25 * gameRate);
            if (gameSeconds <= 0d)
                throw new InvalidOperationException(
                    "Wait step has no remaining time.");
            this.pendingGameSeconds += gameSeconds;
            // Steps of 0.75 give pending 1.5 on the second call, which commits 1 and keeps 0.5;
            // the 1e-9 lets a sum just under a whole number count as that number.
            int wholeSeconds = (int)Math.Floor(this.pendingGameSeconds + 1e-9);
            this.pendingGameSeconds = Math.Max(0,
                this.pendingGameSeconds - wholeSeconds);
            // Five game seconds at gameRate 60 give a pace of about 0.083 seconds.
            float pace = (float)(gameSeconds / gameRate);
            return (pace, wholeSeconds, (float)(gameSeconds / 60.0));
        }
    }
}
