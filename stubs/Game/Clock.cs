// Stand-in for the game's clock, scene state and small shared types (Nivalis assembly): the clock
// adds deltaTime × timeTickMultiplier game seconds per unpaused frame, and each new game hour
// raises VenueManager.OnHourTick.
using System.Runtime.CompilerServices;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;

namespace Nivalis
{
    public sealed class TimeOfDayManager : Singleton<TimeOfDayManager>
    {
        public float timeTickMultiplier = 3600f;
        public int seconds;
        double carried;
        readonly OverrideableBool paused = new();

        public static int TotalGameSeconds => Instance.seconds;
        public static int GameplayGameDay => TotalGameSeconds / 86400 + 1;
        public static TimeStamp CurrentTime => new(TotalGameSeconds);
        public bool IsPaused => paused.Value;

        public static OverrideableBool.OverrideLock Pause(Il2CppSystem.Object owner) => Instance.paused.Override(owner);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsPaused) return;
            carried += Time.deltaTime * timeTickMultiplier;
            int whole = (int)carried;
            carried -= whole;
            AddTime(whole);
        }

        public void AddTime(int added)
        {
            int before = seconds;
            seconds = checked(seconds + added);
            for (int hour = before / 3600 + 1; hour <= seconds / 3600; hour++)
                if (VenueManager.InstanceExist()) VenueManager.Instance.OnHourTick();
        }

        public readonly struct TimeStamp(int totalGameSeconds)
        {
            public int TotalGameSeconds => totalGameSeconds;
            public int GameplayGameDay => totalGameSeconds / 86400 + 1;
            public int TotalDaySeconds => totalGameSeconds % 86400;
        }
    }

    public sealed class GameSceneManager : Singleton<GameSceneManager>
    {
        public static bool IsUnloadingGameplay { get; set; }
        public bool IsLoading;
    }

    public readonly struct Change<T>(T previous, T current)
    {
        public T Previous => previous;
        public T Current => current;
    }

    /// <summary>A game event with listeners, raised with Call.</summary>
    public sealed class GameEvent<T1, T2>
    {
        public event Action<T1, T2> Raised;
        public void Call(T1 first, T2 second) => Raised?.Invoke(first, second);
    }

    public sealed class ObservableBool
    {
        public bool Value { get; set; }
    }

    /// <summary>What the game shows happening (a phone call, a venue visit, a train board), for the host to print.</summary>
    public static class GameLog
    {
        public static readonly List<string> Events = new();
        public static void Add(string line) => Events.Add($"{Clock(TimeOfDayManager.TotalGameSeconds)} {line}");
        public static string Clock(int time) => $"{time % 86400 / 3600:00}:{time % 3600 / 60:00}";
    }
}

namespace Nivalis.AddressableStatics
{
    public sealed class ManagersBootstrap : Singleton<ManagersBootstrap>
    {
        public bool IsLoadingSaveFile;
    }
}

namespace Nivalis.UI
{
    public static class StringHelper
    {
        /// <summary>Cents as dollars; showSign adds + to positive amounts.</summary>
        public static string PriceToString(int cents, bool showSign = false) =>
            (cents < 0 ? "-" : showSign && cents > 0 ? "+" : "") + "$" + (Math.Abs((long)cents) / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }
}
