/*
 * Releases a native override lock and confirms that its owner has left the target's override owner
 * set, retrying when that fails. Request makes the first attempt, and only once. Tick makes
 * further attempts while the lease is incomplete, fewer than four attempts have run and the due
 * time has come. Each attempt reads the target and owner from the handle, releases as needed and
 * reports any error through the callback.
 */
using UnityEngine;

namespace NivalisSlowDays;

internal sealed class OverrideLease(Nivalis.OverrideableBool.OverrideLock handle)
    {
        Nivalis.OverrideableBool? target;
        Il2CppSystem.Object? owner;
        int attempts;
        double due;
        internal bool Requested { get; private set; }
        internal bool Complete { get; private set; }
        /// <summary>
        /// Four attempts without completion, one initial plus three retries, mark the lease
        /// exhausted, and Tick then stops retrying.
        /// </summary>
        internal bool Exhausted => Requested && !Complete && attempts >= 4;
        internal System.Exception? Failure { get; private set; }
        internal void Request(double now, System.Action<System.Exception>? report)
        {
            if (Requested) return;
            Requested = true;
            Attempt(now, report);
        }
        internal void Tick(double now, System.Action<System.Exception>? report)
        {
            if (Requested && !Complete && attempts < 4 && now >= due) Attempt(now, report);
        }
        void Attempt(double now, System.Action<System.Exception>? report)
        {
            attempts++;
            // The next retry waits one unit of the caller's clock past this attempt, whether or
            // not it failed.
            due = now + 1.0;
            System.Exception? failure = null;
            try
            {
                // Once read, target and owner stay cached even if the handle's fields later become
                // null.
                target ??= handle._target;
                owner ??= handle._owner;
                if (target == null || owner == null) throw new System.InvalidOperationException("Override lock target or owner is unavailable; restoration retained.");
                if (!target._overrideOwners.Contains(owner)) Complete = true;
                else
                {
                    try
                    {
                        // If the handle already reports released but the owner is still recorded,
                        // removal goes through the target directly.
                        if (handle.IsReleased) target.ReleaseOverride(owner);
                        else handle.Release();
                    }
                    catch (System.Exception error)
                    {
                        failure = error;
                    }
                    // Completion is judged by the owner set rather than by whether the release
                    // threw, so a throwing release that still removed the owner counts as
                    // complete.
                    Complete = !target._overrideOwners.Contains(owner);
                    if (!Complete && failure == null) failure = new System.InvalidOperationException("Native override removal did not remove the recorded owner.");
                }
            }
            catch (System.Exception error)
            {
                failure = failure == null ? error : new System.AggregateException(failure, error);
            }
            if (failure == null) return;
            // Failure keeps the first error across attempts. The callback gets the current one, or
            // on the fourth failed attempt an aggregate of the first and current errors.
            Failure ??= failure;
            try { report?.Invoke(Exhausted ? new System.AggregateException("Override cleanup exhausted its initial attempt and three scheduled retries; owner remains unresolved.", Failure, failure) : failure); }
            catch { }
        }
    }
