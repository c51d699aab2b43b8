/*
 * Plugin entry point and its Harmony patches. Load binds the configuration, snaps the clock rate,
 * applies every patch and adds the time controller, undoing the patches if any step throws. Unload
 * declines while work is pending and otherwise tears down input, the controller, settings and
 * static caches before unpatching. The patches scale the clock's tick multiplier for each Update,
 * hand hour ticks to HourlyWork and add settings rows. They also keep the Wait binding in the mod
 * config rather than in the native binding packet, pass native exceptions to WaitFaults and
 * restart some finished non-looping animations.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using Factions;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Dialogue;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.UI.Concrete;
using SocialGameplaySystem;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisSlowDays;

[BepInPlugin("cyvevia.nivalis.slowdays", "Nivalis Better Time", "2.0.25")]
    [BepInProcess("Nivalis Nights.exe")]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// UnpatchSelf removes only patches made under this id.
        /// </summary>
        readonly Harmony harmony = new("cyvevia.nivalis.slowdays");
        internal static ManualLogSource ModLog = null!;
        internal static ConfigEntry<float> Rate = null!;
        internal static ConfigEntry<bool> BalanceArrivals = null!;
        internal static ConfigEntry<Key> MenuKey = null!;
        internal static ConfigEntry<string> BindingPath = null!;
        internal static ConfigEntry<string> GamepadBindingPath = null!;
        public override void Load()
        {
            ModLog = Log;
            Rate = Config.Bind("Time", "ClockRate", 0.3f,
                new ConfigDescription("Natural clock speed, rounded to tenths: 1 = original, 0.5 = half, 0.1 = tenth, 0 = frozen. Sleep and waiting keep their targets.",
                    new AcceptableValueRange<float>(0f, 2f)));
            BalanceArrivals = Config.Bind("Balance", "ScaleCustomerArrivals", true,
                "Stop new restaurant visits while the clock is frozen, except during an explicit wait. At positive rates, native needs, schedules and visit/search cooldowns follow game time once. No sales-history forecast, first-day exemption or daily income cap. Prices, stock consumption, hourly pay and animation speed retain native rules.");
            MenuKey = Config.Bind("Controls", "TimeMenuKey", Key.T, "Legacy shortcut, migrated to WaitBinding. Use Settings > Controls to rebind Wait.");
            // The default Wait binding comes from the legacy key: Key.T gives "<Keyboard>/t".
            BindingPath = Config.Bind("Controls", "WaitBinding", "<Keyboard>/" + MenuKey.Value.ToString().ToLowerInvariant(), "Wait shortcut, managed by the native Settings > Controls rebinding row.");
            GamepadBindingPath = Config.Bind("Controls", "WaitGamepadBinding", "<Gamepad>/leftTrigger", "Controller Wait shortcut (default LT/L2). Rebind WAIT in Settings > Controls while using a controller.");
            float rate = TimePolicy.SnapRate(Rate.Value);
            // The file is rewritten only when snapping changed the stored rate, so an already
            // snapped value causes no save.
            if (Rate.Value != rate) { Rate.Value = rate; Config.Save(); }
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                _ = AddComponent<TimeController>();
            }
            catch
            {
                // Unpatching before rethrowing means a failed load leaves no partial set of
                // patches active.
                harmony.UnpatchSelf();
                throw;
            }
            Log.LogInfo($"Better Time 2.0.25 loaded (Steam build 25828494 bindings). Clock rate {Rate.Value:F1}; balanced customer arrivals={BalanceArrivals.Value}; Wait binding {BindingPath.Value}; controller Wait binding {GamepadBindingPath.Value}. Native needs and visit/search cooldowns follow game time once. No additional admission multiplier or sales-history forecast.");
        }

        public override bool Unload()
        {
            // Returning false declines the unload, and nothing is torn down while the controller
            // is busy or hourly work is pending.
            if (TimeController.Current?.Busy == true || HourlyWork.Pending) return false;
            try { NativeSettings.StopInputWatch(); }
            catch (Exception error) { TimeController.Current?.Fail(error); return false; }
            // A null controller compares as not false, so a missing controller lets teardown
            // continue.
            if (TimeController.Current?.Shutdown() == false) return false;
            NativeSettings.Shutdown();
            PhoneDelayPatch.Clear();
            SustainedAnimationPatch.Clear();
            harmony.UnpatchSelf();
            return true;
        }
    }

    [HarmonyPatch(typeof(TimeOfDayManager), nameof(TimeOfDayManager.Update))]
    internal static class ClockUpdatePatch
    {
        /// <summary>
        /// The finalizer runs even when Update throws, and Applied limits the restore to runs where
        /// the prefix finished, so the scaling never compounds across frames.
        /// </summary>
        internal struct TickState { public float Original; public bool Applied; }
        [HarmonyPrefix]
        static void Prefix(TimeOfDayManager __instance, out TickState __state)
        {
            __state = new TickState { Original = __instance.timeTickMultiplier };
            var rate = Plugin.Rate.Value;
            // A native multiplier of 1 at rate 0.3 gives 0.3 for this Update only; rates are
            // clamped to 0..2 and a non-finite rate leaves the multiplier unchanged.
            __instance.timeTickMultiplier = __state.Original * (float.IsFinite(rate) ? Math.Clamp(rate, 0f, 2f) : 1f);
            __state.Applied = true;
        }
        [HarmonyFinalizer]
        static void Finalizer(TimeOfDayManager __instance, TickState __state)
        {
            if (__state.Applied) __instance.timeTickMultiplier = __state.Original;
        }
    }

    [HarmonyPatch(typeof(VenueManager), nameof(VenueManager.OnHourTick))]
    internal static class HourlyPatch
    {
        [HarmonyPrefix]
        static bool Prefix(VenueManager __instance) => !HourlyWork.Start(__instance);
    }

    [HarmonyPatch(typeof(GameplaySettingsUI), nameof(GameplaySettingsUI.BeforeDisplay))]
    internal static class SettingsEntryPatch
    {
        [HarmonyPostfix]
        static void Postfix(GameplaySettingsUI __instance)
        {
            try { NativeSettings.Attach(__instance); }
            catch (Exception error) { Plugin.ModLog.LogError($"Unable to add Better Time gameplay settings: {error}"); }
        }
    }

    [HarmonyPatch(typeof(ControlsSettingsUI), nameof(ControlsSettingsUI.Start))]
    internal static class ControlsEntryPatch
    {
        [HarmonyPostfix]
        static void Postfix(ControlsSettingsUI __instance)
        {
            try { NativeSettings.Attach(__instance); }
            catch (Exception error) { Plugin.ModLog.LogError($"Unable to add native Wait binding: {error}"); }
        }
    }

    [HarmonyPatch(typeof(PlayerInputManager), nameof(PlayerInputManager.LoadBindings))]
    internal static class RestoreWaitBindingPatch
    {
        [HarmonyPrefix]
        static void Prefix(PlayerInputManagerSave save) => WaitBindingPersistencePatch.RemoveOwnOverride(save);

        [HarmonyPostfix]
        static void Postfix()
        {
            try { NativeSettings.RestoreBinding(); }
            catch (Exception error) { Plugin.ModLog.LogError($"Unable to restore Wait shortcut after save load: {error}"); }
        }
    }

    [HarmonyPatch(typeof(InputRebindUI), nameof(InputRebindUI.UpdateText))]
    internal static class WaitBindingLabelPatch
    {
        [HarmonyPrefix]
        static bool Prefix(InputRebindUI __instance)
        {
            // The row is found by its GameObject name; every other rebind row keeps its native
            // text update.
            if (__instance.gameObject.name != "Cyvevia.Wait") return true;
            __instance.actionText.text = "WAIT";
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerInputManager), nameof(PlayerInputManager.InitializeInternal))]
    internal static class RegisterWaitInputPatch
    {
        [HarmonyPrefix]
        static void Prefix(Nivalis.ISavePacket packet)
        {
            // TryCast can yield null for a packet of another type, and RemoveOwnOverride returns
            // early on null.
            if (packet != null) WaitBindingPersistencePatch.RemoveOwnOverride(packet.TryCast<PlayerInputManagerSave>());
        }

        [HarmonyPostfix]
        static void Postfix(PlayerInputManager __instance)
        {
            try { NativeSettings.InitializeInput(__instance); }
            catch (Exception error) { Plugin.ModLog.LogError($"Wait input registration failed; vanilla input was left enabled/disabled as owned by the game: {error}"); }
        }
    }

    [HarmonyPatch(typeof(PlayerInputManager), nameof(PlayerInputManager.SaveBindings))]
    internal static class WaitBindingPersistencePatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerInputManagerSave save)
        {
            // The config copy is written first, then the Wait entry is removed from the freshly
            // built native packet.
            NativeSettings.SaveBinding();
            RemoveOwnOverride(save);
        }

        internal static void RemoveOwnOverride(PlayerInputManagerSave? save)
        {
            if (save == null) return;
            string bindings = save.BindingJsonString;
            string cleaned = BindingJson.WithoutWait(bindings);
            // An unchanged string means no Wait entry was present, so nothing is written or
            // logged.
            if (cleaned == bindings) return;
            save.BindingJsonString = cleaned;
            Plugin.ModLog.LogInfo("Kept Wait override in mod config; removed its entry from native binding packet. Other bindings retained.");
        }
    }

    [HarmonyPatch(typeof(Debug), nameof(Debug.LogException), new Type[] { typeof(Il2CppSystem.Exception) })]
    internal static class ObserveWaitNativeException
    {
        [HarmonyPrefix]
        static void Prefix(Il2CppSystem.Exception exception)
        {
            // Exceptions are only observed while a wait is active, and the void prefix lets native
            // logging go ahead unchanged.
            if (!WaitFaults.Active) return;
            string text = exception?.ToString() ?? "Native exception";
            WaitFaults.ObserveException(text, "Unity Debug.LogException");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.DoLateUpdate))]
    internal static class SustainedAnimationPatch
    {
        /// <summary>
        /// State hashes already logged, so each repair is reported once until Clear.
        /// </summary>
        static readonly HashSet<int> reported = new();
        /// <summary>
        /// One list is reused across calls to avoid allocating on every late update.
        /// </summary>
        static Il2CppSystem.Collections.Generic.List<UnityEngine.AnimatorClipInfo>? clips;
        static bool failed;

        internal static void Clear() { clips = null; reported.Clear(); failed = false; }

        [HarmonyPrefix]
        internal static void Prefix(Character __instance)
        {
            // Log once, then become a no-op.
            if (failed) return;
            try
            {
            // Skipped for positive animator update steps, off-camera characters, characters held
            // by the wait presentation and a zero, negative or NaN frame delta.
            if (__instance.AnimatorUpdateStep > 0 || !__instance.CameraVisible || WaitPresentation.Hold(__instance) || !(UnityEngine.Time.deltaTime > 0f)) return;
            var animator = __instance.Animator;
            if (animator == null || !animator.isInitialized || !(animator.speed > 0f) || animator.layerCount == 0 || animator.IsInTransition(0)) return;
            var state = animator.GetCurrentAnimatorStateInfo(0);
            string? wanted = SustainedAnimationPolicy.ClipFor(state.fullPathHash);
            // Only states listed in the policy table whose playback has reached its end at
            // positive speed go on.
            if (wanted == null || !SustainedAnimationPolicy.Completed(state.normalizedTime, state.speed, state.speedMultiplier)) return;
            clips ??= new Il2CppSystem.Collections.Generic.List<UnityEngine.AnimatorClipInfo>();
            animator.GetCurrentAnimatorClipInfo(0, clips);
            bool match = false;
            // Each weighted non-looping clip must be the wanted one, and at least one must match.
            // A non-finite or negative weight, a null clip or another name aborts, while
            // zero-weight and looping clips are ignored.
            for (int clip = 0; clip < clips.Count; clip++)
            {
                var info = clips[clip];
                if (!float.IsFinite(info.weight) || info.weight < 0f) return;
                if (info.weight == 0f) continue;
                var native = info.clip;
                if (native == null) return;
                if (native.isLooping) continue;
                if (native.name != wanted) return;
                match = true;
            }
            if (!match) return;
            // Any weighted clip that carries animation events aborts the restart.
            for (int i = 0; i < clips.Count; i++) { var info = clips[i]; if (info.weight > 0 && info.clip.events.Length != 0) return; }
            // Restarts at the fractional position: a normalized time of 1.25 resumes at 0.25.
            animator.Play(0, 0, state.normalizedTime % 1f);
            if (reported.Add(state.fullPathHash)) Plugin.ModLog.LogInfo($"Restored sustained animation playback: {wanted}");
            }
            catch (Exception error)
            {
                // The flag stays set until Clear, so later calls return at once.
                failed = true;
                Plugin.ModLog.LogError($"Sustained animation repair failed and is disabled for this session: {error}");
            }
        }
    }

    /// <summary>
    /// State hashes not in the table give null, and SustainedAnimationPatch then leaves those
    /// states alone.
    /// </summary>
    internal static class SustainedAnimationPolicy
    {
        // Native Animator state path hash → native (non-looping) clip name.
        internal static string? ClipFor(int fullPathHash) => unchecked((uint)fullPathHash) switch
        {
            0xA4FB3284 => "IN1_X0128.Eat Barstool Sticks_Loop_f_fix",
            0xBF12E607 => "IN1_X0192.Dancing Rave Music_Loop_m_fix_3",
            0x3C6739DA => "IN1_X0167.Sit Ground Hangover_m_fix_2",
            0xFA884CCC => "Freezing_Downstairs_Walk_4_steps_f",
            0xF8CBE6F4 => "IN1_X0295.Kitchen Food Processor_Loop_f_Fix",
            _ => null,
        };
        /// <summary>
        /// Time 1.0 at speed 1 and multiplier 1 counts as completed, while any non-finite or
        /// non-positive speed does not.
        /// </summary>
        internal static bool Completed(float normalizedTime, float speed, float speedMultiplier) =>
            float.IsFinite(normalizedTime) && normalizedTime >= 1 && float.IsFinite(speed) && speed > 0 &&
            float.IsFinite(speedMultiplier) && speedMultiplier > 0;
    }
