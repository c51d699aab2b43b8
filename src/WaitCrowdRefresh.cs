using Cysharp.Threading.Tasks;
using Nivalis;

namespace NivalisSlowDays;

/// <summary>Ownership boundary for the game's asynchronous crowd rebuild.</summary>
internal sealed class WaitCrowdRefresh
{
    private CharacterManager? owner;
    private UniTask? task;
    private bool completed;

    /// <summary>
    /// Starts the crowd rebuild once and reports whether it has completed; a faulted rebuild
    /// throws to the caller.
    /// </summary>
    internal bool Poll()
    {
        if (completed) return true;
        if (task == null)
        {
            owner = CharacterManager.Instance;
            task = owner.RebuildCrowdAsync();
        }
        if (task.Value.Status == UniTaskStatus.Pending) return false;
        // The task is forgotten before its result is read, so a fault is not rethrown twice.
        var finished = task.Value;
        task = null;
        completed = true;
        finished.GetAwaiter().GetResult();
        return true;
    }

    /// <summary>Relinquish a refresh while its owning lifetime stack is unwound.</summary>
    internal void Abandon()
    {
        // The field is cleared before Forget so the task cannot be abandoned twice.
        var refresh = task;
        task = null;
        completed = true;
        if (refresh != null) refresh.Value.Forget();
    }
}
