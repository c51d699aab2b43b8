using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.UI.Concrete;
using TMPro;
using UnityEngine;
using System.Numerics;
using Nivalis.Dialogue;
using Factions;
using SocialGameplaySystem;

namespace NivalisSlowDays;

[HarmonyPatch(typeof(DialogueTreeProgressManager), nameof(DialogueTreeProgressManager.Update))]
    internal static class PhoneDelayPatch
    {
        /// <summary>
        /// The native delay is kept in __state. The native Update rings only when the clock says so:
        /// a delay of zero lets it ring now and the largest one holds it back, for this call alone.
        /// </summary>
        static void Prefix(DialogueTreeProgressManager __instance, out int __state)
        {
            __state = __instance.phoneCallDelay;
            // Another manager (a new save) starts a fresh count.
            if (__instance.Pointer != owner) { owner = __instance.Pointer; clock = new(); }
            bool ready = clock.Ready(TimeOfDayManager.TotalGameSeconds / 60, __instance.lastPhoneCallEndMinute, Plugin.Rate.Value,
                Time.deltaTime, TimeOfDayManager.Instance.IsPaused, __state, __instance.IsInDialogue);
            __instance.phoneCallDelay = ready ? 0 : int.MaxValue;
        }
        static void Finalizer(DialogueTreeProgressManager __instance, int __state) => __instance.phoneCallDelay = __state;
        static nint owner;
        static PhoneDelayClock clock = new();
        internal static void Clear() { owner = default; clock = new(); }
    }

    [HarmonyPatch(typeof(DialogueTreeProgressManager), nameof(DialogueTreeProgressManager.InitializeInternal))]
    internal static class ResetPhoneDelayPatch { static void Postfix() => PhoneDelayPatch.Clear(); }
