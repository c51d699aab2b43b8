using System;
using System.Diagnostics;
using BepInEx.Core.Logging.Interpolation;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;
using Nivalis.GhostSystem.CustomerLoop;

namespace NivalisSlowDays {
	/// <summary>Drives the native asynchronous venue-hour task and queues further hours for the same venue.</summary>
	internal static partial class HourlyWork {
		internal static bool Pending { get; private set; }
		internal static bool NeedsUnpausedDrain { get; private set; }
		static UniTask task;
		static VenueManager owner;
		static int queued;
		static Stopwatch acceleratedTime;
		internal static string ProgressText { get; private set; } = "Updating venues for the new hour...";
		internal static int FaultSequence { get; private set; }

		internal static bool Start(VenueManager venue) {
			if (TimeController.Current == null) return false;
			// A further hour for the pending venue is queued; other venues are refused.
			if (Pending) {
				// Only one venue hour runs at a time; a request for another venue returns false so
				// the caller can handle it.
				if (owner != null && owner.Pointer == venue.Pointer) queued++; else return false;
				return true;
			}
			// While the clock is busy, the hour is run directly through the wait catch-up.
			if (TimeController.Current.Busy) {
				try { WaitVenueHour.Run(venue); }
				catch (Exception exception) {
					FaultSequence++;
					Plugin.ModLog.LogError($"Native venue catch-up hour failed: {exception}");
				}
				return true;
			}
			owner = venue;
			// Creates the destroy token on demand so the native task always receives a usable
			// cancellation token.
			task = venue.HourlyUpdateTask((venue.onDestroyCancelToken ??= new()).Token);
			Pending = true;
			ProgressText = "Updating venues for the new hour...";
			// Cleared so the completion log only reports time for hours that were actually
			// expedited.
			acceleratedTime = null;
			return true;
		}

		/// <summary>
		/// Finishes the delay that the running hour task awaits, so the hour completes while the
		/// Wait window keeps the clock paused; the task then resumes in the player loop.
		/// </summary>
		static void ExpediteOwnedDelay() {
			var runner = task.source.Cast<AsyncUniTask<VenueManager._HourlyUpdateTask_d__49>>();
			var delay = NativeHourState.Read(runner).__u__1.task.source.Cast<UniTask.DelayPromise>();
			acceleratedTime ??= Stopwatch.StartNew();
			delay.elapsed = delay.delayTimeSpan;
		}

		internal static void Poll() {
			if (!Pending) return;
			try {
				if (task.Status == UniTaskStatus.Pending) {
					// Expedite the owned delay only while the clock is busy and no unpaused drain is needed.
					if (!NeedsUnpausedDrain && (TimeController.Current?.Busy ?? false)) ExpediteOwnedDelay();
					return;
				}
			}
			catch (Exception exception) {
				// Let gameplay drain the original task and keep waiting here.
				if (!NeedsUnpausedDrain) {
					// Set once per fault so repeated polls neither re-log nor re-increment
					// FaultSequence.
					NeedsUnpausedDrain = true;
					FaultSequence++;
					Plugin.ModLog.LogError($"Cannot accelerate the active venue hour. Returning to gameplay to drain its original task: {exception}");
				}
				return;
			}
			Pending = false;
			NeedsUnpausedDrain = false;
			try {
				// Rethrows a fault from the finished task, which drops any queued hours below.
				task.GetAwaiter().GetResult(); task = null;
				if (acceleratedTime != null)
					Plugin.ModLog.LogInfo($"Venue hour completed after {acceleratedTime.Elapsed.TotalSeconds:0.00}s of wait catch-up; venues={owner?._venueGhosts.Count}.");
				// Start the next queued hour for the same venue.
				while (queued > 0 && owner != null && !Pending) { queued--; Start(owner); }
			}
			catch (Exception exception) {
				queued = 0;
				FaultSequence++;
				Plugin.ModLog.LogError($"Native venue hourly update failed: {exception}");
			}
			finally { if (!Pending) { owner = null; task = null; acceleratedTime = null; } }
		}
	}
}
