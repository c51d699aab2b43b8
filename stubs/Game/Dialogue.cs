// Stand-in for the game's dialogue manager and trains (Nivalis assembly): the phone rings once
// phoneCallDelay game minutes have passed since the last call ended and the clock runs; a call is a dialogue that
// lasts a sixth of a second of real time. A station's schedule shows when its train next arrives.
using System.Runtime.CompilerServices;
using Nivalis.Dialogue;
using UnityEngine;

namespace SocialGameplaySystem
{
    public sealed class PhoneContact(string name)
    {
        public string Name => name;
    }
}

namespace Nivalis.Dialogue
{
    public sealed class DialogueTreeProgressManager : Singleton<DialogueTreeProgressManager>
    {
        public int phoneCallDelay = 60;
        public int lastPhoneCallEndMinute;
        public bool IsInDialogue { get; private set; }
        public readonly List<SocialGameplaySystem.PhoneContact> contacts = new();
        int dialogueEndFrame;

        public static int NowMinutes => TimeOfDayManager.TotalGameSeconds / 60;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeInternal()
        {
            IsInDialogue = false;
            lastPhoneCallEndMinute = NowMinutes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (IsInDialogue)
            {
                if (Time.frameCount < dialogueEndFrame) return;
                IsInDialogue = false;
                lastPhoneCallEndMinute = NowMinutes;
                GameLog.Add("dialogue ended");
                return;
            }
            if (TimeOfDayManager.Instance.IsPaused || NowMinutes - lastPhoneCallEndMinute < phoneCallDelay) return;
            var caller = contacts.Count == 0 ? "Unknown" : contacts[lastPhoneCallEndMinute % contacts.Count].Name;
            StartDialogue($"phone call from {caller}");
        }

        /// <summary>A conversation that runs for ten frames.</summary>
        public void StartDialogue(string what)
        {
            IsInDialogue = true;
            dialogueEndFrame = Time.frameCount + 10;
            GameLog.Add(what);
        }
    }
}

namespace Nivalis
{
    /// <summary>Shuttles between its stops; its timers count game minutes at the native clock speed.</summary>
    public sealed class Train : MonoBehaviour
    {
        public Transform[] stops;
        public bool loop = true, pingPong = true, movingForward = true;
        public float WaitTimer, travelLeft;
        public Vector2 stopTimeMinMax = new(5, 5);
        public float travelMinutes = 20;
        public int stop;

        void Update()
        {
            float minutes = Time.deltaTime * TimeOfDayManager.Instance.timeTickMultiplier / 60f;
            if (WaitTimer > 0)
            {
                if ((WaitTimer -= minutes) > 0) return;
                (WaitTimer, travelLeft, movingForward) = (0, travelMinutes, stop == 0);
            }
            else if ((travelLeft -= minutes) <= 0) (stop, WaitTimer) = (movingForward ? stop + 1 : stop - 1, stopTimeMinMax.x);
        }
    }

    public sealed class TrainStationSchedule : MonoBehaviour
    {
        public Train train;
        public int stationIndex;
        public bool isInCurfew;
        public string board = "";

        public static bool IsInCurfew => TimeOfDayManager.CurrentTime.TotalDaySeconds is >= 7200 and < 28800;

        void Update() => CalculateSchedule();

        public bool StationIsEndStation() => stationIndex == train.stops.Length - 1;
        public bool StationIsStartStation() => stationIndex == 0;

        /// <summary>Minutes of travel until the train reaches this station (of two): 0 while it stands here.</summary>
        public float GetTravelDuration()
        {
            if (train.WaitTimer > 0) return train.stop == stationIndex ? 0f : train.travelMinutes;
            return train.movingForward == (stationIndex == 1) ? train.travelLeft : train.travelLeft + train.stopTimeMinMax.x + train.travelMinutes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateSchedule()
        {
            isInCurfew = IsInCurfew;
            if (isInCurfew) { Show("no service until 08:00"); return; }
            float travel = GetTravelDuration();
            Display(travel < 0.01f ? train.WaitTimer - train.stopTimeMinMax.x : train.WaitTimer + travel, TimeOfDayManager.CurrentTime, 0f);
        }

        /// <summary>Shows the arrival time: duration is in game minutes at the native clock speed.</summary>
        public void Display(float duration, TimeOfDayManager.TimeStamp now, float unserved) =>
            Show("next train " + GameLog.Clock(now.TotalGameSeconds + (int)(Math.Max(0, duration) * 60)));

        void Show(string text)
        {
            if (text == board) return;
            board = text;
            GameLog.Add($"train board {name}: {text}");
        }
    }
}
