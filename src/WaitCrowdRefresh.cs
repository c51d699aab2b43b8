using Cysharp.Threading.Tasks;
using Nivalis;

namespace NivalisSlowDays;

/// <summary>Ownership boundary for the game's asynchronous crowd rebuild.</summary>
internal sealed class WaitCrowdRefresh
{
    private CharacterManager? owner;
    private UniTask? task;
    private bool completed;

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
