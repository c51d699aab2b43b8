/*
 * Adds a clock-rate slider row to the gameplay settings screen and a WAIT rebinding row to the
 * controls screen by cloning native rows. It also registers a "Wait" button action in the game's
 * gameplay action map. InitializeInput must run while no action map of the asset is enabled; on
 * success it publishes action, reference and owner and sets inputReady. Until then, controls
 * screens wait in pendingControls behind a status row, and RefreshPendingInputUi (run first by
 * CheckVisibleLayouts) attaches them later. Each clone is registered with its
 * CanvasBehaviourManager and tracked in rows, canvasOwners and layoutChecks, which
 * CheckVisibleLayouts prunes and Shutdown empties when it removes the rows and the action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Data.Input;
using Nivalis;
using Nivalis.Localization;
using Il2CppInterop.Runtime.Attributes;
using Nivalis.UI.Concrete;

namespace NivalisSlowDays;

internal static partial class NativeSettings
{
    /// <summary>
    /// Controls screens whose WAIT row is deferred; RefreshPendingInputUi drops destroyed entries
    /// and attaches the ones that are active once input is ready.
    /// </summary>
    private static readonly List<ControlsSettingsUI> pendingControls = new();
    /// <summary>
    /// Placeholder status rows, at most one per controls screen, found again by checking which one
    /// sits under the screen's transform.
    /// </summary>
    private static readonly List<GameObject> inputStatusRows = new();
    /// <summary>
    /// Shortcut state that Pressed polls; it is cleared on restore, device changes, rebind
    /// completion or cancellation, registration and Shutdown, and logs its own errors through the
    /// mod log.
    /// </summary>
    private static readonly WaitShortcut shortcut = new((message, ex) => Plugin.ModLog.LogError($"{message}\n{ex}"));
    /// <summary>
    /// Every added clock-rate and WAIT row; destroyed rows compare equal to null and are pruned in
    /// CheckVisibleLayouts.
    /// </summary>
    private static readonly List<GameObject> rows = new();
    /// <summary>
    /// Keyed by instance ID rather than by the GameObject so an entry can still be removed after
    /// its row is destroyed.
    /// </summary>
    private static readonly Dictionary<int, CanvasBehaviourManager> canvasOwners = new();
    private static readonly List<RowCheck> layoutChecks = new();
    /// <summary>
    /// Row names double as markers: Attach returns early when a row with this name is already in
    /// the screen's list.
    /// </summary>
    private const string RateName = "CyveviaClockRate";
    private const string WaitName = "Cyvevia.Wait";
    /// <summary>
    /// The Wait action added to the gameplay map; it stays null until a registration succeeds and
    /// is reset by Shutdown or by a failed attempt that had published it.
    /// </summary>
    private static InputAction action;
    private static bool inputReady;
    private static Exception inputFailure;
    private static InputActionReference reference;
    /// <summary>
    /// Asset the Wait action was added to; InitializeInput skips work for the same asset when
    /// ready, and Shutdown pauses this asset's actions while removing Wait.
    /// </summary>
    private static InputActionAsset owner;
    private static LocObjRef<LocStringSingle> waitText;
    /// <summary>
    /// Set from the device-change callback and consumed by the next CheckVisibleLayouts call, which
    /// refreshes the WAIT key labels once.
    /// </summary>
    private static bool refreshBindingDisplays;
    /// <summary>
    /// Delegates are kept in fields so the same instances that were subscribed can be unsubscribed.
    /// </summary>
    private static Il2CppSystem.Action<InputDevice, InputDeviceChange> deviceChanged;
    private static Il2CppSystem.Action bindingChanged;
    /// <summary>
    /// Set only while a rollback removal or destroy is running; if that step throws, the value
    /// survives and FinishInputRollback retries it on the next InitializeInput or Shutdown.
    /// </summary>
    private static InputAction rollbackAction;
    private static InputActionReference rollbackReference;
    private static WaitInputSubscriptions inputSubscriptions;
    /// <summary>
    /// Shown upper-cased in the controls status row, for example "WAIT INPUT: PENDING" before any
    /// registration attempt.
    /// </summary>
    internal static string InputStatus => inputReady
        ? "Ready"
        : inputFailure == null
            ? "Pending"
            : "Failed: " + inputFailure.Message;

    /// <summary>
    /// The delegates and subscription object are built once and reused, so repeated calls only
    /// restart the same subscriptions. Device changes clear the shortcut and flag the key labels
    /// for refresh; a completed or cancelled rebind only clears the shortcut.
    /// </summary>
    private static void WatchDevices()
    {
        if (inputSubscriptions == null)
        {
            // The managed lambda is cast first to a System delegate and then converted to the
            // Il2Cpp delegate type that the native event expects.
            deviceChanged = (Il2CppSystem.Action<InputDevice, InputDeviceChange>)(System.Action<InputDevice, InputDeviceChange>)((_, __) =>
            {
                shortcut.Clear();
                refreshBindingDisplays = true;
            });
            bindingChanged = (Il2CppSystem.Action)new System.Action(shortcut.Clear);
            inputSubscriptions = new WaitInputSubscriptions(
                () => InputSystem.onDeviceChange += deviceChanged,
                () => InputSystem.onDeviceChange -= deviceChanged,
                () => PlayerInputManager.OnRebindComplete += bindingChanged,
                () => PlayerInputManager.OnRebindComplete -= bindingChanged,
                () => PlayerInputManager.OnRebindCanceled += bindingChanged,
                () => PlayerInputManager.OnRebindCanceled -= bindingChanged);
        }

        inputSubscriptions.Start();
    }

    /// <summary>
    /// Clears shortcut state even when no action exists, then reapplies the configured paths to
    /// binding 0 (keyboard) and binding 1 (gamepad), the order in which InitializeInput adds them.
    /// </summary>
    internal static void RestoreBinding()
    {
        shortcut.Clear();
        if (action == null)
        {
            return;
        }

        // Apply the configured paths directly to the action.
        action.ApplyBindingOverride(0, Plugin.BindingPath.Value);
        action.ApplyBindingOverride(1, Plugin.GamepadBindingPath.Value);
    }

    /// <summary>
    /// Reads the action's current keyboard and gamepad paths through the shortcut helper and writes
    /// both config entries only when at least one differs. Save is then called through the
    /// BindingPath entry's config file.
    /// </summary>
    internal static void SaveBinding()
    {
        if (action == null)
        {
            return;
        }

        // Refreshes the helper's view of the action before its binding paths are read.
        shortcut.RefreshBindings(action);
        var keyboard = shortcut.BindingPath(action, 0);
        var gamepad = shortcut.BindingPath(action, 1);
        if (keyboard == Plugin.BindingPath.Value &&
            gamepad == Plugin.GamepadBindingPath.Value)
        {
            return;
        }

        Plugin.BindingPath.Value = keyboard;
        Plugin.GamepadBindingPath.Value = gamepad;
        Plugin.BindingPath.ConfigFile.Save();
    }

    /// <summary>
    /// Returns false without polling unless registration succeeded, the action exists and the
    /// device/rebind subscriptions are active.
    /// </summary>
    internal static bool Pressed =>
        inputReady && action != null && inputSubscriptions?.Active == true &&
        shortcut.PollBindings(action);
    /// <summary>
    /// Adds the clock-rate row once per gameplay screen (BeforeDisplay runs on every show): a copy
    /// of one of its slider rows, covering 0 to 2 in tenths, with an exact text field.
    /// </summary>
    internal static void Attach(GameplaySettingsUI settings)
    {
        // Repeated calls find the named row already in the element list and add nothing.
        if (settings._elements.Any(element => element != null && element.gameObject.name == RateName))
        {
            return;
        }

        // Null elements become null through the conditional cast, so the first real slider row is
        // the template; a screen without one throws.
        var source = settings._elements.Select(element => element?.TryCast<SliderSettingUI>())
            .FirstOrDefault(element => element != null)
            ?? throw new InvalidOperationException("Native Settings has no slider row to copy.");
        var row = CloneRow(source.gameObject, settings.transform);
        row.name = RateName;
        row.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "CLOCK RATE";
        var setting = row.GetComponent<SliderSettingUI>();
        // Fractional values with a 0.1 step over 0 to 2 give 21 positions, for example 1.3
        // displayed as "1.3x".
        setting.slider.wholeNumbers = false;
        setting.slider.minValue = 0f;
        setting.slider.maxValue = 2f;
        setting.step = 0.1f;
        setting.format = "0.0x";
        // Setting the initial value without notification keeps opening the screen from rewriting
        // and saving the config.
        setting.slider.SetValueWithoutNotify(Plugin.Rate.Value);
        setting.slider.onValueChanged.AddListener((UnityEngine.Events.UnityAction<float>)(System.Action<float>)((value) =>
        {
            // Each change is snapped before it is stored, and the config file is saved on every
            // change.
            Plugin.Rate.Value = TimePolicy.SnapRate(value);
            Plugin.Rate.ConfigFile.Save();
        }));
        // The exact-value field is built before RegisterRow, so its new viewport is already inside
        // the row's hierarchy when the row is registered.
        AddPreciseValue(setting);
        RegisterRow(row);
        PlaceRow(row, source.gameObject);
        row.SetActive(true);
        // The array is replaced with a longer copy that includes the new setting; Shutdown later
        // filters the row back out of it.
        settings._elements = settings._elements.Append(setting).ToArray();
        rows.Add(row);
    }

    /// <summary>
    /// Adds the WAIT rebinding row once per Controls screen: a copy of one of its rebind rows,
    /// pointed at the registered Wait action. Until the Wait input is ready and the screen is
    /// active, the screen waits in pendingControls and shows the input status instead.
    /// </summary>
    internal static void Attach(ControlsSettingsUI settings)
    {
        if (settings.controls.Any(control => control != null && control.gameObject.name == WaitName))
        {
            return;
        }

        // The first non-null rebind row is the template; a screen with none throws before anything
        // is queued.
        var source = settings.controls.FirstOrDefault(control => control != null)
            ?? throw new InvalidOperationException("Native Controls has no rebind row to copy.");
        var status = inputStatusRows.Find(row => row != null && row.transform.IsChildOf(settings.transform));
        // The row is deferred until the Wait action is registered and the screen is actually
        // active in the hierarchy.
        if (!inputReady || !settings.gameObject.activeInHierarchy)
        {
            // The queue holds each screen once, even though Attach may run on every show.
            if (!pendingControls.Contains(settings))
            {
                pendingControls.Add(settings);
            }

            if (status == null)
            {
                // The status row is a copy of the source row without its rebinding behaviour.
                status = CloneRow(source.gameObject, settings.transform);
                status.name = WaitName + ".Status";
                // With its InputRebindUI removed, the copy is only a label, so it cannot start a
                // rebind.
                UnityEngine.Object.Destroy(status.GetComponent<InputRebindUI>());
                RegisterRow(status);
                // The status row is parented beside the rows without PlaceRow, so it gets no
                // sibling position and no layout check.
                status.transform.SetParent(source.transform.parent, false);
                status.SetActive(true);
                inputStatusRows.Add(status);
            }

            // The label is rewritten on each deferred call, so later calls show the current
            // Pending or Failed state.
            status.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "WAIT INPUT: " + InputStatus.ToUpperInvariant();
            return;
        }

        // Once the real row can be built, the placeholder is dropped from tracking, unregistered
        // from its canvas and destroyed.
        if (status != null)
        {
            inputStatusRows.Remove(status);
            RetireInputStatus(status);
        }

        var row = CloneRow(source.gameObject, settings.transform);
        row.name = WaitName;
        var rebind = row.GetComponent<InputRebindUI>();
        // The clone is pointed at the registered Wait reference; InitializeInput repoints existing
        // rows if the action is registered again.
        rebind.action.actionReference = reference;
        // The localized name object is created on first use and shared by every WAIT row.
        rebind.actionName = waitText ??= new LocObjRef<LocStringSingle>(new LocStringSingle("WAIT"));
        RegisterRow(row);
        PlaceRow(row, source.gameObject);
        row.SetActive(true);
        // Adding to the controls list lets the screen treat the row as one of its own; Shutdown
        // removes it again.
        settings.controls.Add(rebind);
        rows.Add(row);
        rebind.UpdateText();
        rebind.UpdateBindingDisplayUI();
    }

    /// <summary>
    /// Returns an inactive copy parented under the staging transform with local values kept.
    /// Callers then register it, place it and only then activate it, and CheckVisibleLayouts later
    /// compares its layout with the original.
    /// </summary>
    private static GameObject CloneRow(GameObject original, Transform staging)
    {
        var clone = UnityEngine.Object.Instantiate(original, staging, false);
        // Keep the row inert until registration restores canvas state.
        clone.SetActive(false);
        // A clone instantiated from the active row can inherit components that
        // the canvas manager disabled; re-enable them on the clone.
        var restored = RestoreCanvasBehaviours(
            original.transform,
            clone.transform,
            original.GetComponentInParent<CanvasBehaviourManager>());
        CopyGeometry(original.transform, clone.transform);
        Plugin.ModLog.LogInfo(
            $"Native Settings clone {original.name}: restored {restored} canvas-managed disabled components before registration.");
        return clone;
    }

    /// <summary>
    /// Walks the source row and its clone in parallel, pairing components by index and children by
    /// position, which relies on the clone having the same component order and child structure as
    /// its source. A clone component is enabled when the matching source component is disabled and
    /// listed by the manager. For example, one such Image on the row and one such text on its label
    /// return 2.
    /// </summary>
    private static int RestoreCanvasBehaviours(Transform source, Transform target, CanvasBehaviourManager manager)
    {
        // A source row with no CanvasBehaviourManager among its parents throws, so a row cannot be
        // cloned outside a managed canvas.
        if (manager == null)
        {
            throw new InvalidOperationException("Native Settings canvas owner is missing.");
        }

        var restored = 0;
        var sourceComponents = source.GetComponents<Behaviour>();
        var targetComponents = target.GetComponents<Behaviour>();
        for (var i = 0; i < sourceComponents.Length; i++)
        {
            if (!sourceComponents[i].enabled &&
                manager.canvasBehaviours.Contains(sourceComponents[i]))
            {
                targetComponents[i].enabled = true;
                restored++;
            }
        }

        for (var i = 0; i < source.childCount; i++)
        {
            restored += RestoreCanvasBehaviours(source.GetChild(i), target.GetChild(i), manager);
        }

        return restored;
    }

    /// <summary>
    /// The manager returned by registration is stored by instance ID so the row can be unregistered
    /// later, even after it is destroyed; a missing manager throws.
    /// </summary>
    private static void RegisterRow(GameObject row)
    {
        CanvasBehaviourManager.RegisterRuntimeChildren(row, out var manager);
        if (manager == null)
        {
            throw new InvalidOperationException("Native Settings row was not registered with its canvas.");
        }

        canvasOwners[row.GetInstanceID()] = manager;
    }

    /// <summary>
    /// Copies RectTransform values recursively across the same parallel hierarchy that
    /// RestoreCanvasBehaviours walks.
    /// </summary>
    private static void CopyGeometry(Transform source, Transform target)
    {
        CopyRect(
            source.GetComponent<RectTransform>(),
            target.GetComponent<RectTransform>());
        for (var i = 0; i < source.childCount; i++)
        {
            CopyGeometry(source.GetChild(i), target.GetChild(i));
        }
    }

    /// <summary>
    /// Anchors and pivot are copied before size and position, because sizeDelta and
    /// anchoredPosition3D are only meaningful relative to them.
    /// </summary>
    private static void CopyRect(RectTransform source, RectTransform target)
    {
        target.localScale = source.localScale;
        target.localRotation = source.localRotation;
        target.anchorMin = source.anchorMin;
        target.anchorMax = source.anchorMax;
        target.pivot = source.pivot;
        target.sizeDelta = source.sizeDelta;
        target.anchoredPosition3D = source.anchoredPosition3D;
    }

    /// <summary>
    /// Moves the row under the source row's parent, directly after it, copies its rect values again
    /// under the new parent, and queues a layout check that pairs the row with its source.
    /// </summary>
    private static void PlaceRow(GameObject row, GameObject original)
    {
        // Unity's hierarchy is authoritative; the logical settings list can be
        // cleared during pause-menu shutdown before these rows are destroyed.
        row.transform.SetParent(original.transform.parent, false);
        // Beside its source row.
        row.transform.SetSiblingIndex(original.transform.GetSiblingIndex() + 1);
        CopyRect(
            original.GetComponent<RectTransform>(),
            row.GetComponent<RectTransform>());
        layoutChecks.Add(new RowCheck
        {
            Source = original,
            Row = row,
            RowId = row.GetInstanceID()
        });
    }

    /// <summary>
    /// Attaches deferred controls rows first, then refreshes WAIT labels if devices changed. It
    /// then drops bookkeeping for destroyed rows and reports the layout of each visible row once
    /// per activation.
    /// </summary>
    internal static void CheckVisibleLayouts()
    {
        RefreshPendingInputUi();

        if (refreshBindingDisplays)
        {
            // The flag is cleared before the loop, so one device change produces one refresh pass
            // even if a row fails.
            refreshBindingDisplays = false;
            foreach (var row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                var rebind = row.GetComponent<InputRebindUI>();
                // Refresh visible Wait rows after devices change.
                if (rebind != null)
                {
                    // A failure on one row is logged and the remaining rows are still refreshed.
                    try
                    {
                        rebind.UpdateBindingDisplayUI();
                    }
                    catch (Exception ex)
                    {
                        Plugin.ModLog.LogError(
                            $"Unable to refresh Wait key label after an input-device change: {ex}");
                    }
                }
            }
        }

        var released = 0;
        // Iterating backwards lets entries be removed by index without skipping the next one.
        for (var i = layoutChecks.Count - 1; i >= 0; i--)
        {
            var check = layoutChecks[i];
            // Drop bookkeeping for destroyed rows by their recorded instance ID.
            if (check.Row == null)
            {
                // The stored RowId removes the canvas entry without calling into the destroyed
                // object.
                canvasOwners.Remove(check.RowId);
                layoutChecks.RemoveAt(i);
                released++;
            }
        }

        for (var i = rows.Count - 1; i >= 0; i--)
        {
            if (rows[i] == null)
            {
                rows.RemoveAt(i);
            }
        }

        if (released > 0)
        {
            Plugin.ModLog.LogInfo(
                $"Released bookkeeping for {released} destroyed native settings row(s); {rows.Count} live row(s) retained.");
        }

        foreach (var check in layoutChecks)
        {
            if (check.Row == null || check.Source == null)
            {
                continue;
            }
            // The canvas owner's state distinguishes background items from
            // the open Settings panel.
            if (!canvasOwners.TryGetValue(check.Row.GetInstanceID(), out var canvasOwner) ||
                canvasOwner == null)
            {
                continue;
            }

            // A hidden row or disabled canvas resets the check, so the next activation is measured
            // and reported again.
            if (!check.Row.activeInHierarchy || !canvasOwner.GetCanvasIsEnabled())
            {
                check.VisibleFrame = -1;
                // Native settings reuses row objects as the pause UI opens and
                // closes. Diagnose each genuine activation exactly once.
                check.Reported = false;
                continue;
            }

            if (check.Reported)
            {
                continue;
            }

            if (check.VisibleFrame < 0)
            {
                check.VisibleFrame = Time.frameCount;
            }

            // A row first seen visible at frame 100 is reported on the first call at frame 105 or
            // later, since 105 - 100 = 5 is not below 5.
            if (Time.frameCount - check.VisibleFrame < 5)
            {
                continue;
            }

            check.Reported = true;
            var sourceRow = check.Source.GetComponent<RectTransform>();
            var row = check.Row.GetComponent<RectTransform>();
            var sourceLabel = sourceRow.GetChild(0).GetComponent<RectTransform>();
            var label = row.GetChild(0).GetComponent<RectTransform>();
            // The left edge of each label's rect is converted to world x, so rows under
            // differently scaled parents compare in the same units.
            var labelLeft = label.TransformPoint(
                new Vector3(label.rect.xMin, 0f, 0f)).x;
            var sourceLabelLeft = sourceLabel.TransformPoint(
                new Vector3(sourceLabel.rect.xMin, 0f, 0f)).x;
            // Aligned means a positive row width within 2 units of the native row, a label wider
            // than 50, and label left edges within 2 units; for example, widths of 600 and 601.5
            // pass the width test.
            var aligned = row.rect.width > 0f &&
                Math.Abs(row.rect.width - sourceRow.rect.width) < 2f &&
                label.rect.width > 50f &&
                Math.Abs(labelLeft - sourceLabelLeft) < 2f;
            var message =
                $"Native Settings layout {check.Row.name}: " +
                $"width={row.rect.width:0.0} native={sourceRow.rect.width:0.0}, " +
                $"labelWidth={label.rect.width:0.0}, " +
                $"leftDelta={labelLeft - sourceLabelLeft:0.0}, " +
                $"aligned={aligned}.";
            // Misalignment is logged as an error, while a matching layout is logged as info.
            if (aligned)
            {
                Plugin.ModLog.LogInfo(message);
            }
            else
            {
                Plugin.ModLog.LogError(message);
            }
        }
    }
    /// <summary>
    /// Wraps the slider's value text in a new viewport that takes the text's place, size and layout
    /// values. The text is then stretched to fill the viewport, and a single-line TMP_InputField is
    /// built on the viewport around that text. Committing an edit parses the text and moves the
    /// slider, which saves through the slider listener, and the field is then rewritten from the
    /// setting.
    /// </summary>
    private static TMP_InputField AddPreciseValue(SliderSettingUI setting)
    {
        var text = setting.valueText;
        var source = text.rectTransform;
        var viewport = new GameObject("Exact clock rate").AddComponent<RectTransform>();
        viewport.SetParent(source.parent, false);
        // Taking the text's sibling index puts the viewport where the text was in a layout group.
        viewport.SetSiblingIndex(source.GetSiblingIndex());
        viewport.anchorMin = source.anchorMin;
        viewport.anchorMax = source.anchorMax;
        viewport.pivot = source.pivot;
        viewport.sizeDelta = source.sizeDelta;
        viewport.anchoredPosition = source.anchoredPosition;

        var sourceLayout = source.GetComponent<LayoutElement>();
        var layout = viewport.gameObject.AddComponent<LayoutElement>();
        // Without a LayoutElement on the text, the current rect size supplies the minimum and
        // preferred sizes.
        layout.minWidth = sourceLayout != null
            ? sourceLayout.minWidth
            : source.rect.width;
        layout.preferredWidth = sourceLayout != null
            ? sourceLayout.preferredWidth
            : source.rect.width;
        layout.minHeight = sourceLayout != null
            ? sourceLayout.minHeight
            : source.rect.height;
        layout.preferredHeight = sourceLayout != null
            ? sourceLayout.preferredHeight
            : source.rect.height;
        if (sourceLayout != null)
        {
            layout.flexibleWidth = sourceLayout.flexibleWidth;
            layout.flexibleHeight = sourceLayout.flexibleHeight;
            layout.layoutPriority = sourceLayout.layoutPriority;
        }

        // Preserve the source text component inside the new viewport.
        source.SetParent(viewport, false);
        source.anchorMin = Vector2.zero;
        source.anchorMax = Vector2.one;
        source.offsetMin = source.offsetMax = Vector2.zero;

        var input = viewport.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = viewport;
        input.textComponent = text;
        input.targetGraphic = text;
        // The text is the field's target graphic, so it has to receive raycasts for clicks to
        // focus the field.
        text.raycastTarget = true;
        input.contentType = TMP_InputField.ContentType.Standard;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.characterLimit = 16;
        input.richText = false;
        var navigation = input.navigation;
        // With navigation off, directional input does not move selection into or out of the field.
        navigation.mode = Navigation.Mode.None;
        input.navigation = navigation;
        // One decimal in invariant culture with an "x" suffix, for example 0.5 shown as "0.5x"
        // whatever the system locale.
        input.SetTextWithoutNotify(Plugin.Rate.Value.ToString("F1", CultureInfo.InvariantCulture) + "x");
        input.onEndEdit.AddListener((UnityEngine.Events.UnityAction<string>)(System.Action<string>)((value) =>
        {
            try
            {
                // Surrounding spaces and any trailing x or X are stripped, so " 1.5x " is parsed
                // as "1.5"; text that does not parse leaves the slider unchanged.
                if (TimePolicy.TryRate(value.Trim().TrimEnd('x', 'X'), out var rate))
                {
                    // Setting value, rather than setting it without notification, fires
                    // onValueChanged, so the slider listener snaps and saves the rate.
                    setting.slider.value = TimePolicy.SnapRate(rate);
                }

                // The field is rewritten from the setting's current choice in every case, so
                // rejected input reverts to the shown value.
                input.SetTextWithoutNotify(
                    setting.CurrentChoice.ToString("F1", CultureInfo.InvariantCulture) + "x");
            }
            catch (Exception ex)
            {
                Plugin.ModLog.LogError($"Unable to edit clock rate: {ex}");
            }
        }));
        return input;
    }

    /// <summary>
    /// Stops the subscriptions but keeps the object, so a later WatchDevices call starts the same
    /// subscriptions again.
    /// </summary>
    internal static void StopInputWatch()
    {
        inputSubscriptions?.Stop();
    }

    /// <summary>
    /// Unregisters the row only when a live canvas owner is recorded, then drops its entry and
    /// destroys it.
    /// </summary>
    private static void RetireInputStatus(GameObject row)
    {
        var id = row.GetInstanceID();
        if (canvasOwners.TryGetValue(id, out var manager) && manager != null)
        {
            CanvasBehaviourManager.UnregisterRuntimeChildren(row.transform, manager);
        }

        canvasOwners.Remove(id);
        UnityEngine.Object.Destroy(row);
    }

    /// <summary>
    /// Stops watching and completes any pending rollback first. It then detaches every added row
    /// from its screen's lists, unregisters and destroys it, and retires the status rows. Finally
    /// it removes the Wait action from its asset and resets all input state, so a later
    /// InitializeInput starts from nothing.
    /// </summary>
    internal static void Shutdown()
    {
        StopInputWatch();
        FinishInputRollback();
        shortcut.Clear();
        refreshBindingDisplays = false;
        foreach (var row in rows)
        {
            if (row == null)
            {
                continue;
            }

            var settings = row.GetComponentInParent<GameplaySettingsUI>();
            if (settings != null)
            {
                // Keeps every element except nulls and the element on this row, undoing the append
                // made in Attach.
                settings._elements = settings._elements
                    .Where((e) => e != null && e.gameObject != row)
                    .ToArray();
            }

            var controlsSettings = row.GetComponentInParent<ControlsSettingsUI>();
            if (controlsSettings != null)
            {
                controlsSettings.controls.Remove(row.GetComponent<InputRebindUI>());
            }

            if (canvasOwners.TryGetValue(row.GetInstanceID(), out var manager) &&
                manager != null)
            {
                CanvasBehaviourManager.UnregisterRuntimeChildren(row.transform, manager);
            }
            UnityEngine.Object.Destroy(row);
        }
        rows.Clear();

        // Remove the retired input status rows and their canvas registrations.
        foreach (var statusRow in inputStatusRows)
        {
            if (statusRow != null)
            {
                RetireInputStatus(statusRow);
            }
        }

        inputStatusRows.Clear();
        canvasOwners.Clear();
        layoutChecks.Clear();

        // Pause the currently enabled actions only across removal, then
        // restore their exact set; never invoke the manager's whole-game
        // Disable/Enable wrappers.
        if (action != null && owner != null)
        {
            // Collects the actions enabled before shutdown, except Wait, so only those are
            // re-enabled afterwards.
            var enabled = new List<InputAction>();
            foreach (var map in owner.actionMaps)
            {
                foreach (var candidate in map.actions)
                {
                    if (candidate.enabled && candidate != action)
                    {
                        enabled.Add(candidate);
                    }
                }
            }

            // The whole asset is disabled while the action is removed, matching the registration
            // rule that the asset is changed only while nothing in it is enabled.
            owner.Disable();
            try
            {
                action.RemoveAction();
            }
            finally
            {
                // Restore the exact prior enabled action set. A gameplay map
                // disabled when shutdown began remains disabled.
                foreach (var candidate in enabled)
                {
                    candidate.Enable();
                }
            }
        }

        if (reference != null)
        {
            UnityEngine.Object.Destroy(reference);
        }

        action = null;
        reference = null;
        owner = null;
        inputReady = false;
        inputFailure = null;
        // Queued screens are forgotten; a later Attach queues them again if input is not ready.
        pendingControls.Clear();
        // Expire the device/rebind subscriptions even when the shortcut was
        // never installed.
        inputSubscriptions = null;
        deviceChanged = null;
        bindingChanged = null;
    }

    /// <summary>
    /// Finishes a rollback step that threw earlier; each field is cleared only after its step
    /// succeeds.
    /// </summary>
    private static void FinishInputRollback()
    {
        if (rollbackAction != null)
        {
            rollbackAction.RemoveAction();
            rollbackAction = null;
        }

        if (rollbackReference != null)
        {
            UnityEngine.Object.Destroy(rollbackReference);
            rollbackReference = null;
        }
    }

    /// <summary>
    /// Does nothing until input is ready. It iterates over a copy so entries can be removed during
    /// the loop, and inactive screens stay queued for a later call.
    /// </summary>
    internal static void RefreshPendingInputUi()
    {
        if (!inputReady)
        {
            return;
        }

        foreach (var pending in pendingControls.ToArray())
        {
            if (pending == null)
            {
                pendingControls.Remove(pending);
            }
            else if (pending.gameObject.activeInHierarchy)
            {
                // The screen is removed before Attach runs, so a row that throws is logged once
                // instead of being retried on every call.
                pendingControls.Remove(pending);
                try
                {
                    Attach(pending);
                }
                catch (Exception ex)
                {
                    Plugin.ModLog.LogError($"Wait input is ready, but its queued Controls row failed: {ex}");
                }
            }
        }
    }

    internal static void InitializeInput(PlayerInputManager manager)
    {
        var asset = manager.Input.asset;
        // Registration for the same asset is done at most once while it stays ready; a new asset
        // or a failed attempt runs the full setup.
        if (owner == asset && inputReady)
        {
            return;
        }

        // Pressed returns false while registration is in progress or after it fails.
        inputReady = false;
        InputAction createdAction = null;
        InputActionReference createdReference = null;
        InputActionMap targetMap = null;
        bool mutatedAsset = false;
        try
        {
            // Subscriptions that exist but are inactive are discarded here, so WatchDevices builds
            // new ones.
            if (inputSubscriptions != null && !inputSubscriptions.Active)
            {
                inputSubscriptions.Stop();
                inputSubscriptions = null;
                deviceChanged = null;
                bindingChanged = null;
            }
            FinishInputRollback();

            // Any enabled map in the asset aborts registration before the asset is changed.
            foreach (var map in asset.actionMaps)
            {
                // Mutate the asset only while no map is enabled.
                if (map.enabled)
                {
                    throw new InvalidOperationException(
                        "Wait must be registered before native input actions are enabled.");
                }
            }

            // Reuse the manager's exact device groups.
            var keyboardGroup = WaitBindingGroups.Find(asset, new[] { "Keyboard", "Mouse" });
            if (string.IsNullOrEmpty(keyboardGroup))
            {
                throw new InvalidOperationException("Native keyboard binding group was not found.");
            }

            var gamepadGroup = WaitBindingGroups.Find(asset, new[] { "Gamepad" });
            if (string.IsNullOrEmpty(gamepadGroup))
            {
                throw new InvalidOperationException("Native controller binding group was not found.");
            }

            // The native gameplay map is the map used by rebinding and reset.
            targetMap = manager.GameplayControls;
            // An existing Wait action aborts registration, so the asset never ends up with two
            // actions of that name.
            if (targetMap.FindAction("Wait", false) != null)
            {
                throw new InvalidOperationException(
                    "A Wait action already exists without completed Better Time ownership.");
            }

            // Marked before AddAction, so if that call fails partway, the rollback can still look
            // up and remove a Wait action by name.
            mutatedAsset = true;
            createdAction = targetMap.AddAction(
                "Wait",
                type: InputActionType.Button,
                binding: "<Keyboard>/t",
                interactions: null,
                processors: null,
                groups: keyboardGroup,
                expectedControlLayout: "Button");
            // Use fixed persistent IDs so existing binding profiles remain
            // compatible.
            createdAction.m_Id = "6697fae0-b29e-493c-9cc9-d76d317452c7";
            // AddAction appends its binding at the end of the map's binding array; the element is
            // a struct, so it is copied, given its ID and written back.
            var keyboardBinding = targetMap.m_Bindings[targetMap.m_Bindings.Length - 1];
            keyboardBinding.m_Id = BindingJson.WaitId;
            targetMap.m_Bindings[targetMap.m_Bindings.Length - 1] = keyboardBinding;
            // The gamepad binding is added second, making it binding index 1 to the keyboard's 0,
            // the indices used for the overrides and in SaveBinding.
            createdAction.AddBinding(
                "<Gamepad>/leftTrigger",
                interactions: null,
                processors: null,
                groups: gamepadGroup);
            var gamepadBinding = targetMap.m_Bindings[targetMap.m_Bindings.Length - 1];
            gamepadBinding.m_Id = BindingJson.WaitGamepadId;
            targetMap.m_Bindings[targetMap.m_Bindings.Length - 1] = gamepadBinding;
            // The map's lookup data is rebuilt after its arrays were edited directly, so the new
            // action and IDs can be found.
            targetMap.ClearActionLookupTable();
            targetMap.OnSetupChanged();

            createdReference = InputActionReference.Create(createdAction);
            createdAction.ApplyBindingOverride(0, Plugin.BindingPath.Value);
            createdAction.ApplyBindingOverride(1, Plugin.GamepadBindingPath.Value);
            // Watch device and rebind changes without enabling the shared asset.
            WatchDevices();
            // The old reference is kept until existing WAIT rows point at the new one, and only
            // then destroyed.
            var previousReference = reference;
            // Do not enable the action as part of registration.
            action = createdAction;
            reference = createdReference;
            owner = asset;
            inputReady = true;
            inputFailure = null;
            shortcut.Clear();
            // Failures while repointing rows are logged here instead of reaching the outer catch,
            // which would roll back an action that is already published.
            try
            {
                foreach (var row in rows)
                {
                    if (row == null)
                    {
                        continue;
                    }

                    var controlUi = row.GetComponent<InputRebindUI>();
                    if (controlUi != null)
                    {
                        controlUi.action.actionReference = reference;
                    }
                }

                if (previousReference != null)
                {
                    UnityEngine.Object.Destroy(previousReference);
                }
            }
            catch (Exception ex)
            {
                // The action is live even if the settings table is in an
                // unexpected state, so do not discard its reference.
                Plugin.ModLog.LogError(
                    $"Wait input registered, but its Controls UI could not refresh: {ex}");
            }

            Plugin.ModLog.LogInfo(
                "Registered native Wait action before input activation; vanilla input was not disabled or re-enabled.");
        }
        catch (Exception ex)
        {
            // Collects the original exception and any cleanup failures. Each cleanup step runs in
            // its own try, so one failing step does not skip the others.
            var failures = new List<Exception> { ex };
            try
            {
                inputSubscriptions?.Stop();
                inputSubscriptions = null;
                deviceChanged = null;
                bindingChanged = null;
            }
            catch (Exception cleanupEx)
            {
                failures.Add(cleanupEx);
            }

            try
            {
                // When AddAction itself failed, the action is looked up by name in case it was
                // partly added.
                if (createdAction == null && mutatedAsset)
                {
                    createdAction = targetMap?.FindAction("Wait", false);
                }

                if (createdAction != null)
                {
                    rollbackAction = createdAction;
                    createdAction.RemoveAction();
                    rollbackAction = null;
                }
            }
            catch (Exception cleanupEx)
            {
                failures.Add(cleanupEx);
            }

            try
            {
                if (createdReference != null)
                {
                    rollbackReference = createdReference;
                    UnityEngine.Object.Destroy(createdReference);
                    rollbackReference = null;
                }
            }
            catch (Exception cleanupEx)
            {
                failures.Add(cleanupEx);
            }

            // After a failure, InputStatus reports "Failed" with this message until a later
            // registration succeeds or Shutdown clears it. A registration published earlier for
            // another asset is kept, so Shutdown still removes its action and reference.
            if (action == createdAction)
            {
                action = null;
                reference = null;
                owner = null;
            }
            inputReady = false;
            // Aggregate all setup and rollback failures for the UI, while
            // rethrowing the original native setup exception.
            inputFailure = failures.Count == 1
                ? ex
                : new AggregateException("Wait registration and cleanup failed", failures);
            throw inputFailure;
        }
    }

    /// <summary>
    /// Layout-check state for one placed row; VisibleFrame is -1 while the row is hidden, and
    /// Reported stays set until the row is hidden again.
    /// </summary>
    private sealed class RowCheck
    {
        internal GameObject Source;
        internal GameObject Row;
        internal int RowId;
        internal bool Reported;
        internal int VisibleFrame = -1;
    }
}
