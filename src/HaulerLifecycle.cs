/*
 * Binds once, by reflection, to static non-public methods of a type in a loaded assembly found by
 * name, and exposes them as delegates. The enter/exit pair binds only when a SimulationContract
 * constant equals 1 and both methods exist. The view check binds only when PresentationContract
 * equals 1. Unbound calls fall back: Begin yields -1, OwnsView false, and End ignores it.
 */
using System;
using System.Linq;
using System.Reflection;
using Nivalis.GhostSystem.Ai;

namespace NivalisSlowDays {
	/// <summary>
	/// Optional receipt hold for Unofficial's two supported contracts. It never reflects
	/// a missing member or a different constant and therefore remains inert out of contract.
	/// </summary>
	internal static class HaulerLifecycle {
		static Func<long> enter;
		static Action<long> exit;
		static bool resolved;
		static Func<AgentGhost, bool> ownsView;

		internal static long Begin() {
			Resolve();
			// The value -1 marks "no generation", so that End skips the exit call.
			return enter?.Invoke() ?? -1;
		}

		/// <summary>True only for Unofficial's actual held view.</summary>
		internal static bool OwnsView(AgentGhost agent) {
			Resolve();
			return ownsView?.Invoke(agent) ?? false;
		}

		internal static void End(long generation) {
			// Callers pass back exactly what Begin returned; negative values never reach the exit
			// delegate.
			if (generation >= 0) exit?.Invoke(generation);
		}

		static void Resolve() {
			if (resolved) return;
			// Setting the flag before searching means the lookup runs once, so an assembly loaded
			// later is never picked up.
			resolved = true;
			var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
				a.GetName().Name == "NivalisUnofficialPatch");
			var clock = assembly?.GetType("NivalisUnofficialPatch.Hauling.HaulClock");
			if (clock?.GetField("SimulationContract", BindingFlags.Static | BindingFlags.NonPublic)
						?.GetRawConstantValue() is int simulationContract && simulationContract == 1 &&
					clock.GetMethod("EnterWaitStep", BindingFlags.Static | BindingFlags.NonPublic)
							is MethodInfo enterMethod &&
					clock.GetMethod("ExitWaitStep", BindingFlags.Static | BindingFlags.NonPublic)
							is MethodInfo exitMethod) {
				// CreateDelegate throws if the method's signature does not match the delegate
				// type.
				enter = (Func<long>)enterMethod.CreateDelegate(typeof(Func<long>));
				exit = (Action<long>)exitMethod.CreateDelegate(typeof(Action<long>));
			}

			if (clock?.GetField("PresentationContract", BindingFlags.Static | BindingFlags.NonPublic)
						?.GetRawConstantValue() is int presentationContract && presentationContract == 1 &&
					clock.GetMethod("OwnsWorkerView", BindingFlags.Static | BindingFlags.NonPublic)
							is MethodInfo ownsViewMethod) {
				ownsView = (Func<AgentGhost, bool>)ownsViewMethod.CreateDelegate(typeof(Func<AgentGhost, bool>));
			}
		}
	}
}
