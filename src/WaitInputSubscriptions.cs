/*
 * Registers three callback pairs as a unit and tracks which removals are still owed. Each pending
 * flag is set before its add runs, so an add that throws part way is still treated as needing
 * removal. A failed Start rolls back and marks the instance as stopping. Stop removes whatever is
 * pending and leaves failed removals pending, so a later Stop retries them. Once stopping, Start
 * refuses to register again.
 */
using System.Collections.Generic;

namespace NivalisSlowDays;

/// <summary>Transactional ownership of wait input callbacks.</summary>
internal sealed class WaitInputSubscriptions
{
    private readonly Action addDevice;
    private readonly Action removeDevice;
    private readonly Action addComplete;
    private readonly Action removeComplete;
    private readonly Action addCanceled;
    private readonly Action removeCanceled;
    private bool devicePending;
    private bool completePending;
    private bool canceledPending;
    private bool started;
    private bool stopping;
    private Exception? failure;

    internal bool Active => started && !stopping;

    internal WaitInputSubscriptions(Action addDevice, Action removeDevice, Action addComplete,
        Action removeComplete, Action addCanceled, Action removeCanceled)
    {
        this.addDevice = addDevice;
        this.removeDevice = removeDevice;
        this.addComplete = addComplete;
        this.removeComplete = removeComplete;
        this.addCanceled = addCanceled;
        this.removeCanceled = removeCanceled;
    }

    /// <summary>Register all callbacks or roll every successful registration back.</summary>
    internal void Start()
    {
        if (stopping)
            throw new InvalidOperationException(
                "Wait input callback lifetime is stopped; complete teardown before registering a new lifetime.",
                failure);
        // A repeated Start after success does nothing.
        if (started) return;
        try
        {
            devicePending = true;
            addDevice();
            completePending = true;
            addComplete();
            canceledPending = true;
            addCanceled();
            started = true;
        }
        catch (Exception error)
        {
            stopping = true;
            failure = error;
            var errors = new List<Exception> { error };
            // Rollback appends any removal failures to the list that already holds the
            // registration error.
            RemovePending(ref errors);
            // A lone error means rollback succeeded, so the original exception is rethrown with
            // its stack trace.
            if (errors != null && errors.Count > 1)
                throw new AggregateException("Wait input callback registration and cleanup failed.", errors);
            throw;
        }
    }

    /// <summary>Remove callbacks exactly once, leaving failures retryable.</summary>
    internal void Stop()
    {
        stopping = true;
        started = false;
        List<Exception>? errors = null;
        RemovePending(ref errors);
        if (errors != null)
        {
            // The first removal failure becomes the inner exception of a later refused Start,
            // unless a failure is already stored.
            failure ??= errors[0];
            throw new AggregateException("Wait input callback cleanup is incomplete; pending removals must be retried before unloading.", errors);
        }
    }

    private void RemovePending(ref List<Exception>? errors)
    {
        Remove(ref devicePending, removeDevice, ref errors);
        Remove(ref completePending, removeComplete, ref errors);
        Remove(ref canceledPending, removeCanceled, ref errors);
    }

    private static void Remove(ref bool pending, Action remove, ref List<Exception>? errors)
    {
        if (!pending) return;
        try
        {
            remove();
            // The flag is cleared only after removal succeeds, leaving a failed removal pending
            // for the next Stop.
            pending = false;
        }
        catch (Exception error) { (errors ??= new List<Exception>()).Add(error); }
    }
}
