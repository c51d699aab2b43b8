/*
 * Reads the "stateMachine" field of the native async runner for the venue-hour task through IL2CPP
 * runtime calls, and wraps the returned pointer in the managed proxy type.
 */
using System;
using Cysharp.Threading.Tasks.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis.GhostSystem.CustomerLoop;

namespace NivalisSlowDays {
	internal static class NativeHourState {
		/// <summary>
		/// The field handle is looked up once at type initialization; a zero handle only fails
		/// later, in Read.
		/// </summary>
		static readonly IntPtr field = IL2CPP.il2cpp_class_get_field_from_name(
			Il2CppClassPointerStore<AsyncUniTask<VenueManager._HourlyUpdateTask_d__49>>.NativeClassPtr, "stateMachine");

		internal static VenueManager._HourlyUpdateTask_d__49 Read(AsyncUniTask<VenueManager._HourlyUpdateTask_d__49> runner) {
			if (field == IntPtr.Zero) throw new MissingFieldException("Native venue-hour stateMachine field was not found.");
			var pointer = IL2CPP.il2cpp_field_get_value_object(field, runner.Pointer);
			// A zero pointer means the field held no object to wrap.
			if (pointer == IntPtr.Zero) throw new InvalidOperationException("Native venue-hour state could not be read.");
			return new VenueManager._HourlyUpdateTask_d__49(pointer);
		}
	}
}
