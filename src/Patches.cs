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
        static void Finalizer(DialogueTreeProgressManager __instance, int __state) => __instance.phoneCallDelay = __state;
        static nint owner;
        static PhoneDelayClock clock = new();
        internal static void Clear() { owner = default; clock = new(); }
    }

    [HarmonyPatch(typeof(DialogueTreeProgressManager), nameof(DialogueTreeProgressManager.InitializeInternal))]
    internal static class ResetPhoneDelayPatch { static void Postfix() => PhoneDelayPatch.Clear(); }
