/*
 * Detaches a character's hand and head interaction targets and later resynchronizes any item
 * ghosts whose views were kept. Release unsets IK, unregisters the pooling listener and stops each
 * interaction. An item view still bound to its ghost is recorded and held active; other pooled
 * targets go back to their pool. Afterwards SyncReleased or its stepwise form clears the hold,
 * refreshes each recorded item's placement and marks it for sync, while Abandon drops the records
 * without doing so.
 */
using Nivalis;

namespace NivalisSlowDays;

/// <summary>Pooling cleanup keeps IK target attachments with the character.</summary>
internal static class WaitAttachments
{
    private static readonly UnityEngine.HumanBodyBones[] bones =
    {
        UnityEngine.HumanBodyBones.LeftHand,
        UnityEngine.HumanBodyBones.RightHand,
        UnityEngine.HumanBodyBones.Head
    };
    /// <summary>
    /// Keyed by ghost pointer, so a ghost released twice is recorded once.
    /// </summary>
    private static readonly Dictionary<nint, Nivalis.GhostSystem.Ghost> released = new();

    internal static void Abandon() => released.Clear();
    internal static void SyncReleased()
    {
        // Drains the stepwise enumeration in a single call.
        foreach (byte _ in SyncReleasedSteps()) { }
    }

    internal static IEnumerable<byte> SyncReleasedSteps()
    {
        List<Exception>? errors = null;
        try
        {
            foreach (var ghost in released.Values)
            {
                try
                {
                    ghost.PreventBaseGhostViewDeactivation = false;
                    ghost.UpdateView();
                    if (ghost.IsValid && ghost.HasLoadedView)
                    {
                        if (ghost.LoadedView is IItem item)
                            item.InteractionSlot =
                                SaveManager.GetPlacementForPosition(ghost.GhostPosition);
                        ghost.MarkNeedsSyncNow();
                    }
                }
                catch (Exception error)
                {
                    (errors ??= new List<Exception>()).Add(error);
                }
                // Yields once per ghost so a caller can spread the work across frames; a failure
                // on one ghost is collected and the rest still run.
                yield return 1;
            }
        }
        finally { released.Clear(); }
        // Failures from every ghost surface together, only after the whole pass.
        if (errors != null) throw new AggregateException("Wait: released item cleanup was incomplete.", errors);
    }

    internal static int Release(Character character)
    {
        var interaction = character.Interaction;
        if (interaction == null) return 0;
        int count = 0;
        foreach (var bone in bones)
        {
            var target = interaction.GetTarget(bone);
            if (target == null) continue;
            var view = target.view;
            var targetElement = target.PooledElement;
            // IK is unset only for non-bot characters that have one.
            if (character.IK != null && !character.Bot) character.IK.UnsetTarget(bone, target.transform);
            target.RemoveReleaseListener(interaction.Cast<CharacterTarget.PoolingReleaseListener>());
            interaction.StopInteract(default, bone, default, target.Data.target);

            if (view != null)
            {
                var viewGhost = view.BaseGhost;
                if (viewGhost != null && viewGhost.IsValid && viewGhost.HasLoadedView &&
                    viewGhost.LoadedView.Pointer == view.Pointer)
                {
                    released[viewGhost.Pointer] = viewGhost;
                    viewGhost.PreventBaseGhostViewDeactivation = true;
                    // The game's item ghost returns its view for disabling.
                    // During bulk wait catch-up that would leave the record wrong
                    // until the coroutine's later LateUpdate has a chance to run.
                    view.SnapToGhost();
                }
                else
                    Plugin.ModLog.LogWarning($"Wait attachments: detached item target {target.GetInstanceID()} with an unbound or superseded ghost view; retained object without re-registering it.");
            }
            else if (targetElement != null)
                targetElement.Release();
            // Counts every target found, including one whose view could not be recorded.
            count++;
        }
        interaction.ReleaseTargets();
        return count;
    }

    internal static void Restore(Character character) =>
        character.SnapItem(false, Il2CppSystem.Threading.CancellationToken.None).GetAwaiter().GetResult();
}
