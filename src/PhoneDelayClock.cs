namespace NivalisSlowDays;

/// <summary>
/// Decides when a pending phone call may ring by accumulating game minutes since the call's end
/// timestamp, scaled back by the clock rate so a slowed clock does not stretch the wait.
/// </summary>
internal sealed class PhoneDelayClock
    {
        bool initialized;
        int lastEnd;
        int lastNow;
        double elapsed;
        internal bool Ready(int now, int ended, float rate, float deltaSeconds, bool paused, int nativeDelay, bool dialogueActive = false)
        {
            // While dialogue runs, the timer is held at zero and the timestamps are adopted, so
            // the delay counts from when dialogue ends.
            if (dialogueActive) { elapsed = 0; initialized = true; lastEnd = ended; lastNow = now; return false; }
            rate = float.IsFinite(rate) ? System.Math.Clamp(rate, 0f, 2f) : 1f;
            // A frozen clock (rate 0) divides by 1 instead, so the delay is measured in unscaled
            // minutes.
            double tempo = rate > 0 ? rate : 1;
            // A new call, a first use, or time moving backwards resets from the timestamps. For
            // example, now 130, ended 100 and rate 0.5 give 60 elapsed.
            if (!initialized || ended != lastEnd || now < lastNow) { elapsed = System.Math.Max(0, (double)now - ended) / tempo; initialized = true; }
            else
            {
                double realMinutes = System.Math.Max(0, (double)now - lastNow);
                // deltaSeconds times 60 is the expected game-minute advance for this frame; it is
                // zero while paused.
                double expected = paused || !float.IsFinite(deltaSeconds) ? 0 : System.Math.Max(0, deltaSeconds) * 60;
                elapsed += expected;
                // Scene loads and unfreeze frames can report huge real/game deltas. When a timer
                // crosses such a gap, use its timestamps once; otherwise resume the measured normal
                // tick. Never let one unreliable native diff delay the phone indefinitely.
                if ((paused && realMinutes > 0) || realMinutes > System.Math.Max(2, expected * tempo + 1)) elapsed += System.Math.Max(0, realMinutes / tempo - expected);
            }
            lastEnd = ended; lastNow = now;
            return elapsed > nativeDelay;
        }
    }
