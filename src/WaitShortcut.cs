/*
 * Decides whether any binding of an input action was pressed this frame by resolving each binding
 * path to button controls on every added, enabled input device. An action's binding paths are read
 * once and reused until a different action is passed or RefreshBindings is called. Resolved
 * buttons are cached per path, and the whole cache is emptied when it reaches eight entries. A
 * failure on one device or control goes to the supplied callback, and the remaining devices and
 * controls are still checked. Clear drops both caches, so the next poll rereads the bindings and
 * resolves every path again.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace NivalisSlowDays;

/// <summary>Matches an action's InputSystem bindings against every active input device.</summary>
internal sealed class WaitShortcut
{
    private readonly Action<string, Exception> reportError;
    /// <summary>
    /// Cache of resolved buttons, keyed by the exact path string.
    /// </summary>
    private readonly Dictionary<string, ResolvedButton[]> controls = new(StringComparer.Ordinal);
    /// <summary>
    /// A null value means bindingPaths must be reread before it is used.
    /// </summary>
    private InputAction? bindingOwner;
    private string[] bindingPaths = Array.Empty<string>();

    internal WaitShortcut(Action<string, Exception> reportError) => this.reportError = reportError;

    internal void Clear()
    {
        controls.Clear();
        bindingOwner = null;
        bindingPaths = Array.Empty<string>();
    }

    private void ReadBindings(InputAction action)
    {
        // This is a reference check, so edits to the same action's bindings are only seen after
        // RefreshBindings or Clear.
        if (ReferenceEquals(bindingOwner, action)) return;
        // Cleared before reading, so if reading throws, the next call tries again instead of using
        // a half-filled array.
        bindingOwner = null;
        var source = action.bindings;
        int count = source.Count;
        // The existing array is reused when the binding count is unchanged.
        var paths = bindingPaths.Length == count ? bindingPaths : new string[count];
        for (int index = 0; index < paths.Length; index++)
        {
            paths[index] = source[index].effectivePath;
        }

        bindingPaths = paths;
        bindingOwner = action;
    }

    internal void RefreshBindings(InputAction action)
    {
        bindingOwner = null;
        ReadBindings(action);
    }

    internal string BindingPath(InputAction action, int index)
    {
        ReadBindings(action);
        // The index is not range-checked here, and a null effective path is returned as an empty
        // string.
        return bindingPaths[index] ?? "";
    }

    internal bool PollBindings(InputAction action)
    {
        ReadBindings(action);
        for (int index = 0; index < bindingPaths.Length; index++)
        {
            if (Pressed(bindingPaths[index])) return true;
        }

        return false;
    }

    internal bool Pressed(string path)
    {
        // An empty or null path never counts as pressed and is never cached.
        if (string.IsNullOrEmpty(path)) return false;

        if (!controls.TryGetValue(path, out var buttons))
        {
            var resolved = new List<ResolvedButton>();
            var devices = InputSystem.devices;
            for (int deviceIndex = 0; deviceIndex < devices.Count; deviceIndex++)
            {
                try
                {
                    var device = devices[deviceIndex];
                    // Skipped devices are left out of the cached result, so a device enabled later
                    // is only seen once this path is resolved again.
                    if (!device.added || !device.enabled) continue;

                    var matches = InputControlPath.TryFindControls(device, path);
                    if (matches == null) continue;

                    for (int index = 0; index < matches.Length; index++)
                    {
                        var button = matches[index]?.TryCast<ButtonControl>();
                        // Matches that are not buttons are dropped. The device is stored with the
                        // button so its state can be checked on every read.
                        if (button != null) resolved.Add(new ResolvedButton(button, button.device));
                    }
                }
                catch (Exception error)
                {
                    reportError(
                        $"Unable to resolve Wait shortcut '{path}' on device index {deviceIndex}. Other devices remain usable; this device will be retried after input configuration changes.",
                        error);
                }
            }

            // When eight paths are already cached, the whole cache is dropped before the new path
            // is added, so it never holds more than eight entries.
            if (controls.Count >= 8) controls.Clear();
            // An empty result is cached as well, so a path with no matches is not searched again
            // every frame.
            controls[path] = buttons = resolved.ToArray();
        }

        for (int index = 0; index < buttons.Length; index++)
        {
            var (button, device) = buttons[index];
            // Skips entries that were blanked after a read failure.
            if (button is null || device is null) continue;
            try
            {
                if (device.added && device.enabled && button.wasPressedThisFrame) return true;
            }
            catch (Exception error)
            {
                // The entry is blanked in the cached array, so a failing control is not read again
                // until its path is resolved again.
                buttons[index] = default;
                reportError(
                    $"Unable to read Wait shortcut '{path}' at match index {index}. Other controls remain usable; this control will be retried after input configuration changes.",
                    error);
            }
        }

        return false;
    }

    private readonly record struct ResolvedButton(ButtonControl Button, InputDevice Device);
}
