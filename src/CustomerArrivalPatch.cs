using HarmonyLib;

namespace NivalisSlowDays {
	/// <summary>
	/// Applies the player's ratio to the native customer gate; a zero rate admits only an explicit faulted-wait rescue.
	/// </summary>
	[HarmonyPatch(typeof(Nivalis.GhostSystem.CustomerLoop.VisitVenueAgentActionType), nameof(Nivalis.GhostSystem.CustomerLoop.VisitVenueAgentActionType.MeetsRequirements))]
	internal static class CustomerArrivalPatch {
		/// <summary>
		/// Only narrows a native yes; a native refusal is never turned into an admission.
		/// </summary>
		static void Postfix(ref bool __result) {
			if (!__result || !Plugin.BalanceArrivals.Value) return;
			__result = CustomerArrivalPolicy.Admit(Plugin.Rate.Value, WaitFaults.Active);
		}
	}

	internal static class CustomerArrivalPolicy {
		internal static bool Admit(float rate, bool explicitWait) {
			// A NaN or infinite ratio is treated as 1.
			if (!float.IsFinite(rate)) rate = 1f;
			rate = System.Math.Clamp(rate, 0f, 2f);
			// Zero is a closed gate unless an explicitly recognized faulted wait needs its arrival.
			return rate > 0f || explicitWait;
		}
	}
}
