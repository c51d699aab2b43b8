/*
 * Builds and runs an overlay menu where the player picks a number of in-game hours to wait,
 * previews the clock time they will arrive at, and watches progress while a wait runs. The
 * constructor builds the whole hierarchy once under a root kept across scene loads, copies the
 * existing world-state HUD strip, borrows sprites found among loaded resources, and then leaves
 * the canvas pieces switched off. Show and Hide switch those pieces and the panel's visibility on
 * and off, and save and restore the event-system selection. The controller calls Refresh
 * repeatedly with its message, busy flag and start and target seconds, and button clicks go back
 * to the TimeController. Dispose hides the menu and then destroys the root, sprite and texture; a
 * later call resumes any step that failed.
 */
using Nivalis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NivalisSlowDays;

internal sealed class TimeMenu : IDisposable
{
    /// <summary>
    /// Amber marks headings and accents, Blue marks live values and selection, and Muted marks
    /// secondary hint text.
    /// </summary>
    static readonly Color Amber = new(0.82f, 0.67f, 0.43f, 1f), Blue = new(0.32f, 0.61f, 0.87f, 1f), Muted = new(0.63f, 0.61f, 0.57f, 1f);
    readonly TimeController controller;
    readonly WorldStateDisplayUI source;
    readonly GameObject root, presentation;
    readonly Canvas canvas; readonly CanvasScaler canvasScaler; readonly GraphicRaycaster raycaster; readonly UIPanel panel;
    readonly TMP_InputField hours;
    readonly TextMeshProUGUI textStyle, destination, available, status, progress, waitLabel, hudTime, hudDay, hudMoney;
    readonly RectTransform hourHand, minuteHand;
    readonly Button wait, minus, plus, close;
    readonly Texture2D clockTexture;
    readonly Sprite clockSprite, panelSprite, buttonSprite, outlineSprite;
    readonly Image nativeFrame, dimmer, progressFill;
    /// <summary>
    /// Pairs each text label found while copying the HUD with its copy, so the constructor can look
    /// up the copied time, day and money labels by their originals.
    /// </summary>
    readonly List<(TextMeshProUGUI Original, TextMeshProUGUI Copy)> hudLabels = [];
    /// <summary>
    /// Selection that was current when Show ran; Hide restores it if it is still active in the
    /// hierarchy.
    /// </summary>
    GameObject previousSelection;
    /// <summary>
    /// Frame on which Show ran; button clicks on this frame or the next are ignored, so the input
    /// that opened the menu cannot also press a button.
    /// </summary>
    int shownFrame;
    /// <summary>
    /// hidePending and focusPending are set by Show and cleared only when the matching part of Hide
    /// succeeds, so a failed Hide can be repeated. stopping hides the menu from Visible as soon as
    /// Dispose starts. The three Destroyed flags record which cleanup steps are done.
    /// </summary>
    bool hidePending, focusPending, disposed, stopping, rootDestroyed, spriteDestroyed, textureDestroyed;
    /// <summary>
    /// Collects the exceptions from each Step in SetPresentationEnabled; the list stays null until
    /// the first failure.
    /// </summary>
    sealed class TransactionFailures { public List<Exception> Values; }

    internal TimeMenu(TimeController controller, WorldStateDisplayUI source)
    {
        this.controller = controller;
        this.source = source;
        textStyle = source.dayTMP;
        nativeFrame = source.transform.Find("NavigationGraphic").GetComponent<Image>();
        var art = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        // Scans every loaded sprite, including sprites not in the scene, and keeps the first one
        // found for each of five names. A name that is never found makes GetArt return null, and
        // every caller then falls back to another sprite.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (candidate == null) continue;
            string name = candidate.name;
            // The count is checked only after a successful TryAdd, so duplicate names cannot end
            // the loop early.
            if ((name == "9S_HUD_Panel" || name == "9S_ButtonResponse" || name == "9S_Square-2-Outline" || name == "9s_PopupFrame" || name == "9S_TitleFrame_Filled")
                && art.TryAdd(name, candidate) && art.Count == 5) break;
        }
        Sprite GetArt(string name) => art.GetValueOrDefault(name);
        panelSprite = GetArt("9S_HUD_Panel"); buttonSprite = GetArt("9S_ButtonResponse"); outlineSprite = GetArt("9S_Square-2-Outline");
        // The root is created inactive so that the panel and other components are fully configured
        // before they first run, when the root is activated near the end.
        root = new GameObject("Cyvevia.Wait");
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        // If any step of the build throws, the root and the clock assets are destroyed before the
        // exception is rethrown, so no half-built menu is left behind.
        try
        {
            // A sorting order of 30000 draws the menu above overlay canvases with lower orders.
            canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
            // All positions and sizes below are in this 1920x1080 reference space; Expand scales
            // the layout so it fits the screen in both directions.
            canvasScaler = root.AddComponent<CanvasScaler>(); canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; canvasScaler.referenceResolution = new(1920f, 1080f); canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            raycaster = root.AddComponent<GraphicRaycaster>(); var canvasGroup = root.AddComponent<CanvasGroup>();
            // The panel starts hidden, needs the mouse, and pauses time while open; closing on
            // pause or cancel is switched off here.
            panel = root.AddComponent<UIPanel>(); panel._canvasGroup = canvasGroup; panel._startVisible = false; panel.requiresMouse = true; panel.pauseTimeCompletely = panel.pauseTimeWhenOpen = true; panel.closeWithPause = panel.closeWithCancel = false;
            // This stretch-to-fill child is what SetPresentationEnabled switches on and off.
            var presentationRect = Rect(root.transform, "Wait presentation", 0f, 0f, 0f, 0f);
            presentationRect.anchorMin = Vector2.zero; presentationRect.anchorMax = Vector2.one; presentationRect.offsetMin = presentationRect.offsetMax = Vector2.zero;
            presentation = presentationRect.gameObject;

            dimmer = Box(presentation.transform, "Dimmer", 0f, 0f, 1920f, 1080f, new Color(0f, 0f, 0f, .55f));
            dimmer.rectTransform.anchorMin = Vector2.zero; dimmer.rectTransform.anchorMax = Vector2.one; dimmer.rectTransform.offsetMin = dimmer.rectTransform.offsetMax = Vector2.zero;
            var panelRect = Rect(presentation.transform, "Wait composition", 0f, 0f, 1080f, 720f);
            var nativeWindow = Box(panelRect, "Native popup frame", 0f, 0f, 1080f, 720f, Color.white);
            // Uses the popup frame if it was found, otherwise the HUD panel sprite, otherwise the
            // HUD's own navigation frame sprite.
            nativeWindow.sprite = GetArt("9s_PopupFrame") ?? panelSprite ?? nativeFrame.sprite; nativeWindow.type = Image.Type.Sliced; nativeWindow.pixelsPerUnitMultiplier = 2f; nativeWindow.raycastTarget = false;
            var nativeTitle = Box(panelRect, "Native title frame", 0f, 305f, 670f, 102f, Color.white);
            nativeTitle.sprite = GetArt("9S_TitleFrame_Filled") ?? nativeFrame.sprite; nativeTitle.preserveAspect = true; nativeTitle.raycastTarget = false;
            Label(nativeTitle.transform, "WAIT", 0f, 4f, 520f, 48f, 30f, Amber);
            var hudRow = Rect(panelRect, "Native world state strip", 0f, -20f, 800f, 160f);
            foreach (var childName in new[] { "NavigationGraphic", "TimeDisplay", "MoneyWrapper", "Date", "TimerIcon" })
                CopyVisualTree(source.transform.Find(childName).Cast<RectTransform>(), hudRow);
            // Single throws unless each original label appears exactly once among the copies,
            // which fails construction.
            hudTime = hudLabels.Single(x => x.Original == source.timeTMP).Copy; hudDay = hudLabels.Single(x => x.Original == source.dayTMP).Copy; hudMoney = hudLabels.Single(x => x.Original == source.moneyDisplay.valueText).Copy;
            var durationWing = Wing(panelRect, "Duration", -300f, 115f);
            Label(durationWing, "WAIT FOR", 0f, 49f, 210f, 30f, 21f, Amber);
            hours = Field(durationWing, 0f, -5f, 110f, 58f, "1");
            // The minus and plus buttons step the duration by a quarter hour through Adjust.
            minus = Button(durationWing, "-", -94f, -5f, 52f, 52f, () => Adjust(-0.25));
            plus = Button(durationWing, "+", 94f, -5f, 52f, 52f, () => Adjust(.25));
            Label(durationWing, "HOURS", 0f, -51f, 210f, 25f, 19f, Muted);
            var arrivalWing = Wing(panelRect, "Arrival", 300f, 115f);
            Label(arrivalWing, "ARRIVE AT", 0f, 49f, 210f, 30f, 21f, Amber);
            destination = Label(arrivalWing, "--:--", 0f, -5f, 220f, 64f, 48f, Blue);
            Label(arrivalWing, "CURFEW  02:00 - 08:00", 0f, -51f, 232f, 28f, 17f, Muted);
            var clockFace = Box(panelRect, "Clock face", 0f, 132f, 240f, 240f, Color.white);
            // The clock face art is embedded in the assembly; if the resource is missing,
            // construction fails.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NivalisSlowDays.Assets.clock-face.png") ?? throw new InvalidOperationException("Embedded clock art is missing."))
            using (var ownedBytes = new MemoryStream())
            {
                // Copies the stream into memory because LoadImage needs the whole file as one byte
                // array.
                stream.CopyTo(ownedBytes);
                // The 2x2 texture is only a placeholder; LoadImage resizes it to the decoded image
                // and leaves it readable.
                clockTexture = new Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, mipChain: false);
                if (!UnityEngine.ImageConversion.LoadImage(clockTexture, ownedBytes.ToArray(), false)) throw new InvalidOperationException("Clock art could not be decoded.");
            }
            clockTexture.filterMode = FilterMode.Bilinear;
            clockSprite = Sprite.Create(clockTexture, new Rect(0f, 0f, clockTexture.width, clockTexture.height), new Vector2(.5f, .5f), 100f);
            clockFace.sprite = clockSprite; clockFace.preserveAspect = true; clockFace.raycastTarget = false;
            // Each hand is a zero-size pivot at the centre of the face, so rotating the returned
            // transform swings the bar around the hub.
            hourHand = Hand(clockFace.transform, "Hour hand", 6f, 58f, Amber); minuteHand = Hand(clockFace.transform, "Minute hand", 3f, 82f, new(.85f, .84f, .79f));
            var hub = Box(clockFace.transform, "Hub", 0f, 0f, 10f, 10f, Amber); hub.rectTransform.localEulerAngles = new(0f, 0f, 45f); hub.raycastTarget = false;
            available = Label(panelRect, "", 0f, -97f, 820f, 30f, 20f, Amber);
            status = Label(panelRect, "", 0f, -147f, 820f, 75f, 20f, Muted);
            var progressTrack = Box(panelRect, "Wait progress track", 0f, -194f, 800f, 4f, new(.2f, .19f, .17f)); progressTrack.raycastTarget = false;
            // The fill is anchored and pivoted on the left with zero width; Refresh widens it to
            // 800 times the progress fraction.
            progressFill = Box(progressTrack.transform, "Elapsed time", 0f, 0f, 800f, 4f, Blue); progressFill.rectTransform.anchorMin = progressFill.rectTransform.anchorMax = new(0f, .5f); progressFill.rectTransform.pivot = new(0f, .5f); progressFill.rectTransform.sizeDelta = new(0f, 4f); progressFill.raycastTarget = false;
            // The same button starts a wait, or cancels it through Close while the controller is
            // busy.
            wait = Button(panelRect, "WAIT", 112f, -226f, 208f, 50f, () => { if (controller.Busy) controller.Close(); else controller.BeginWait(); });
            waitLabel = wait.GetComponentInChildren<TextMeshProUGUI>();
            close = Button(panelRect, "CLOSE", -112f, -226f, 208f, 50f, controller.Close);
            // Takes the hours field out of navigation so a controller cannot move onto it;
            // EnsureControllerSelection also moves selection off it.
            var hoursNavigation = hours.navigation; hoursNavigation.mode = Navigation.Mode.None; hours.navigation = hoursNavigation;
            // The four buttons form two rows that wrap left and right (minus and plus, close and
            // wait). Up and down link minus with close and plus with wait.
            SetNavigation(minus, close, close, plus, plus); SetNavigation(plus, wait, wait, minus, minus);
            SetNavigation(close, minus, minus, wait, wait); SetNavigation(wait, plus, plus, close, close);
            progress = Label(panelRect, "ESC  /  CLOSE", 0f, -271f, 820f, 24f, 17f, Muted);
            panel.firstSelected = wait.gameObject;
            // The root is activated with the panel set invisible at once, and then the
            // presentation is switched off until Show.
            root.SetActive(true); panel.SetInvisibleImmediate();
            if (!SetPresentationEnabled(false)) throw new InvalidOperationException("Wait menu presentation could not be disabled after initialization.");
        }
        catch
        {
            UnityEngine.Object.Destroy(root);
            if (clockSprite != null) UnityEngine.Object.Destroy(clockSprite);
            if (clockTexture != null) UnityEngine.Object.Destroy(clockTexture);
            throw;
        }
    }

    /// <summary>
    /// Turns false as soon as Dispose starts, even before the panel is actually hidden.
    /// </summary>
    internal bool Visible => !stopping && !disposed && panel.IsVisible;
    internal bool Editing => hours.isFocused;
    /// <summary>
    /// Raw, unparsed field text; it may be empty or not a number.
    /// </summary>
    internal string HoursText => hours.text;

    internal void Show()
    {
        shownFrame = Time.frameCount;
        // Saved so Hide can hand focus back to whatever was selected before the menu opened.
        previousSelection = EventSystem.current?.currentSelectedGameObject;
        // Both flags are set before anything is enabled, so a later Hide has work to undo even if
        // enabling throws partway.
        hidePending = focusPending = true;
        if (!SetPresentationEnabled(true))
            throw new InvalidOperationException("Wait menu presentation could not be enabled.");
        panel.SetVisibleImmediate();
        // Only controller input gets a starting selection; mouse users start with none.
        if (PlayerInputManager.Instance.IsController)
            wait.Select();
    }

    internal void Hide()
    {
        // Does nothing unless a Show left something to undo.
        if (disposed || (!hidePending && !focusPending)) return;
        List<Exception> failures = null;
        if (hidePending)
        {
            try
            {
                if (!rootDestroyed && panel != null && panel.IsVisible)
                    panel.SetInvisibleImmediate();
                // SetPresentationEnabled either returns true or throws, so hidePending stays true
                // after a failure and the next Hide retries the disable.
                hidePending = !SetPresentationEnabled(false);
                if (hidePending)
                    (failures ??= new()).Add(new InvalidOperationException("Wait menu presentation disable remains incomplete."));
            }
            catch (Exception exception) { (failures ??= new()).Add(exception); }
        }
        try
        {
            var eventSystem = focusPending ? EventSystem.current : null;
            // Selection is restored only if it is still inside the menu; if the player has already
            // moved focus elsewhere, it is left alone. A previous selection that is no longer
            // active is replaced by no selection.
            if (focusPending && !rootDestroyed && eventSystem != null && eventSystem.currentSelectedGameObject != null && eventSystem.currentSelectedGameObject.transform.IsChildOf(root.transform))
                eventSystem.SetSelectedGameObject(previousSelection != null && previousSelection.activeInHierarchy ? previousSelection : null);
            previousSelection = null;
            focusPending = false;
        }
        catch (Exception exception) { (failures ??= new()).Add(exception); }
        // Both parts are always attempted, so focus is restored even when hiding failed; their
        // errors are reported together.
        if (failures != null)
            throw new AggregateException("Wait menu hide/focus restoration incomplete.", failures);
    }

    /// <summary>
    /// Every step is attempted even when an earlier one fails. Enabling goes from the canvas inward
    /// to the presentation, and disabling runs in the reverse order. Returns true only when all
    /// steps succeed, and throws with every failure collected otherwise.
    /// </summary>
    bool SetPresentationEnabled(bool enabled)
    {
        var transaction = new TransactionFailures();
        void Step(Action action)
        {
            try { action(); } catch (Exception exception) { (transaction.Values ??= new()).Add(exception); }
        }
        if (enabled)
        {
            Step(() => canvas.enabled = true);
            Step(() => canvasScaler.enabled = true);
            Step(() => raycaster.enabled = true);
            Step(() => presentation.SetActive(true));
        }
        else
        {
            Step(() => presentation.SetActive(false));
            Step(() => raycaster.enabled = false);
            Step(() => canvasScaler.enabled = false);
            Step(() => canvas.enabled = false);
        }
        if (transaction.Values != null)
            throw new AggregateException("Wait menu presentation state change failed.", transaction.Values);
        return true;
    }

    /// <summary>
    /// Sets all four directions explicitly, which replaces Unity's automatic neighbour finding for
    /// this control.
    /// </summary>
    static void SetNavigation(Selectable item, Selectable up, Selectable down, Selectable left, Selectable right)
    {
        var navigation = item.navigation;
        navigation.mode = Navigation.Mode.Explicit; navigation.selectOnUp = up; navigation.selectOnDown = down; navigation.selectOnLeft = left; navigation.selectOnRight = right;
        item.navigation = navigation;
    }

    /// <summary>
    /// Acts only for controller input while the menu is visible and the field is not being typed
    /// in. It keeps the current selection if that is an active, interactable control inside the
    /// menu other than the field; otherwise it selects Wait, or Close when Wait is disabled.
    /// </summary>
    internal void EnsureControllerSelection()
    {
        if (!Visible || hours.isFocused || !PlayerInputManager.Instance.IsController || EventSystem.current == null) return;
        var current = EventSystem.current.currentSelectedGameObject;
        Selectable currentSelectable = current != null ? current.GetComponent<Selectable>() : null;
        if (current != null && current.transform.IsChildOf(root.transform) && currentSelectable != null && currentSelectable != hours && currentSelectable.IsActive() && currentSelectable.IsInteractable()) return;
        if (wait.IsInteractable()) wait.Select(); else close.Select();
    }

    /// <summary>
    /// Builds a 260x162 side panel; without the HUD panel sprite, it copies the look of the HUD's
    /// own navigation frame instead.
    /// </summary>
    RectTransform Wing(Transform parent, string name, float x, float y)
    {
        var image = Box(parent, name, x, y, 260f, 162f, Color.white);
        if (panelSprite != null) { image.sprite = panelSprite; image.type = Image.Type.Sliced; }
        else { image.sprite = nativeFrame.sprite; image.type = nativeFrame.type; image.color = nativeFrame.color; }
        return image.rectTransform;
    }

    static RectTransform Hand(Transform parent, string name, float width, float length, Color color)
    {
        var rotation = Rect(parent, name, 0f, 0f, 0f, 0f);
        // The bar is offset so it starts 7 units behind the centre: a 58-long hand is centred at
        // 22 and runs from -7 to 51.
        var image = Box(rotation, "Hand", 0f, length / 2f - 7f, width, length, color); image.raycastTarget = false;
        return rotation;
    }

    /// <summary>
    /// Accepts a comma as the decimal point and treats text that cannot be parsed, including signed
    /// text, as 1. The result is clamped to 0.25..24 and shown with up to two decimals: "1.5" plus
    /// 0.25 gives "1.75", "24" plus 0.25 stays "24", and "abc" minus 0.25 gives "0.75".
    /// </summary>
    void Adjust(double change)
    {
        if (!double.TryParse(hours.text.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value)) value = 1;
        hours.text = Math.Clamp(value + change, 0.25, 24).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal void Refresh(string message, bool busy, int start, int target)
    {
        // Skips the update while the menu is hidden or gameplay is not ready.
        if (!Visible || !TimeController.GameplayReady()) return;
        // The backdrop turns fully opaque while a wait is running.
        dimmer.color = new(0.025f, 0.03f, 0.04f, busy ? 1f : 0.55f);
        var now = TimeOfDayManager.TotalGameSeconds;
        // Valid means a finite number greater than 0 and at most 24; for example "0,5" parses as
        // 0.5.
        bool valid = double.TryParse(hours.text.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value > 0 && value <= 24;
        // While busy, the controller's real target is shown. Otherwise it shows the policy's
        // preview for the typed hours, or the current time if the input is invalid.
        var displayedTarget = busy ? target : valid ? TimePolicy.Target(now, value) : now;
        hudTime.text = TimePolicy.Clock(now);
        hudDay.text = source.dayTMP.text;
        hudMoney.text = source.moneyDisplay.valueText.text;
        destination.text = TimePolicy.Clock(displayedTarget);
        // The hour hand turns 360 degrees per 43200 seconds, which is 1/120 degree per second, and
        // the sign is negated for clockwise motion: 10800 s gives -90 degrees. The minute hand
        // turns one degree per 10 seconds, so 1800 s gives -180 degrees.
        hourHand.localEulerAngles = new(0f, 0f, -(now % 43200) / 120f);
        minuteHand.localEulerAngles = new(0f, 0f, -(now % 3600) / 10f);
        int remaining = TimePolicy.AvailableSeconds(now);
        // Zero remaining seconds shows the curfew notice. If the preview reaches the full
        // requested length, or while busy or invalid, it shows a countdown: 5400 s reads "1h 30m
        // until curfew". If the target falls short of value*3600, the wait is cut off, so the
        // curfew note is shown instead.
        available.text = remaining == 0 ? "CURFEW  /  Sleep in your bed to continue." : busy || !valid || displayedTarget - now >= value * 3600 ? $"{remaining / 3600}h {(remaining % 3600) / 60:00}m until curfew" : "Waiting stops at the 02:00 curfew.";
        status.text = message;
        minus.interactable = plus.interactable = hours.interactable = !busy;
        // Wait stays clickable while busy because it then acts as cancel.
        wait.interactable = busy || (valid && remaining > 0);
        waitLabel.text = busy ? "CANCEL WAIT" : "WAIT";
        // Progress fraction, guarded against a zero or negative span. With start 1000, target 4600
        // and now 2800, the fill is 0.5: 400 units wide and shown as "50%".
        float fill = busy && target > start ? Mathf.Clamp01((float)(now - start) / (target - start)) : 0f;
        progressFill.rectTransform.sizeDelta = new(800f * fill, 4f);
        // The key hints switch between controller and keyboard wording.
        string closeKey = PlayerInputManager.Instance.IsController ? "B / CIRCLE" : "ESC";
        progress.text = busy ? $"{fill * 100f:0}%   /   {closeKey} TO CANCEL" : PlayerInputManager.Instance.IsController ? "D-PAD / STICK  SELECT    A / CROSS  CONFIRM    B / CIRCLE  CLOSE" : "ESC  /  CLOSE";
        EnsureControllerSelection();
    }

    /// <summary>
    /// Recursively rebuilds a static copy of a HUD subtree. It copies the rect layout plus the
    /// Image, text, LayoutElement, HorizontalLayoutGroup and ContentSizeFitter settings; no other
    /// components are copied, and raycasts are off. Each copied text label is recorded in
    /// hudLabels.
    /// </summary>
    RectTransform CopyVisualTree(RectTransform original, Transform parent)
    {
        var copy = Rect(parent, original.name, 0, 0, 0, 0);
        copy.anchorMin = original.anchorMin; copy.anchorMax = original.anchorMax; copy.pivot = original.pivot; copy.sizeDelta = original.sizeDelta; copy.anchoredPosition = original.anchoredPosition; copy.localScale = original.localScale; copy.localRotation = original.localRotation;
        var graphic = original.GetComponent<Image>();
        if (graphic != null) { var image = copy.gameObject.AddComponent<Image>(); image.sprite = graphic.sprite; image.color = graphic.color; image.material = graphic.material; image.type = graphic.type; image.preserveAspect = graphic.preserveAspect; image.fillCenter = graphic.fillCenter; image.pixelsPerUnitMultiplier = graphic.pixelsPerUnitMultiplier; image.raycastTarget = false; }
        var source = original.GetComponent<TextMeshProUGUI>();
        // The copied text is a snapshot; Refresh later updates only the time, day and money
        // copies.
        if (source != null) { var text = copy.gameObject.AddComponent<TextMeshProUGUI>(); CopyTextStyle(source, text); text.text = source.text; hudLabels.Add((source, text)); }
        var layoutElement = original.GetComponent<LayoutElement>();
        if (layoutElement != null) { var copiedLayoutElement = copy.gameObject.AddComponent<LayoutElement>(); copiedLayoutElement.minWidth = layoutElement.minWidth; copiedLayoutElement.minHeight = layoutElement.minHeight; copiedLayoutElement.preferredWidth = layoutElement.preferredWidth; copiedLayoutElement.preferredHeight = layoutElement.preferredHeight; copiedLayoutElement.flexibleWidth = layoutElement.flexibleWidth; copiedLayoutElement.flexibleHeight = layoutElement.flexibleHeight; copiedLayoutElement.ignoreLayout = layoutElement.ignoreLayout; }
        var layoutGroup = original.GetComponent<HorizontalLayoutGroup>();
        if (layoutGroup != null) { var copiedGroup = copy.gameObject.AddComponent<HorizontalLayoutGroup>(); copiedGroup.padding = layoutGroup.padding; copiedGroup.spacing = layoutGroup.spacing; copiedGroup.childAlignment = layoutGroup.childAlignment; copiedGroup.childControlWidth = layoutGroup.childControlWidth; copiedGroup.childControlHeight = layoutGroup.childControlHeight; copiedGroup.childForceExpandWidth = layoutGroup.childForceExpandWidth; copiedGroup.childForceExpandHeight = layoutGroup.childForceExpandHeight; }
        var contentFitter = original.GetComponent<ContentSizeFitter>();
        if (contentFitter != null) { var copiedFitter = copy.gameObject.AddComponent<ContentSizeFitter>(); copiedFitter.horizontalFit = contentFitter.horizontalFit; copiedFitter.verticalFit = contentFitter.verticalFit; }
        for (int index = 0; index < original.childCount; index++) CopyVisualTree(original.GetChild(index).Cast<RectTransform>(), copy);
        // Active state is copied after the children are built, so a hidden original gives a hidden
        // copy.
        copy.gameObject.SetActive(original.gameObject.activeSelf);
        return copy;
    }

    /// <summary>
    /// Copies only font, material, size, style, colour, alignment, margin and wrapping, and turns
    /// raycasts off on the target.
    /// </summary>
    static void CopyTextStyle(TextMeshProUGUI source, TextMeshProUGUI target)
    {
        target.font = source.font; target.fontSharedMaterial = source.fontSharedMaterial; target.spriteAsset = source.spriteAsset;
        target.fontSize = source.fontSize; target.fontStyle = source.fontStyle; target.color = source.color; target.alignment = source.alignment;
        target.margin = source.margin; target.enableWordWrapping = source.enableWordWrapping; target.raycastTarget = false;
    }
    /// <summary>
    /// Anchors at the parent's centre, so x and y are offsets from that centre; SetParent with
    /// false keeps the local values as given.
    /// </summary>
    static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>(); rect.SetParent(parent, false);
        Vector2 centered = new(.5f, .5f); rect.anchorMax = centered; rect.anchorMin = centered; rect.sizeDelta = new(width, height); rect.anchoredPosition = new(x, y);
        return rect;
    }
    static Image Box(Transform parent, string name, float x, float y, float w, float h, Color color)
    {
        var image = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Image>(); image.color = color; return image;
    }
    /// <summary>
    /// Starts from the HUD day label's style, then overrides size, colour and centring. Rich text
    /// is off so the text is shown literally.
    /// </summary>
    TextMeshProUGUI Label(Transform parent, string text, float x, float y, float w, float h, float size, Color color)
    {
        var label = Rect(parent, "Label", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        CopyTextStyle(textStyle, label);
        label.fontSize = size; label.color = color; label.text = text; label.alignment = TextAlignmentOptions.Center; label.enableWordWrapping = true; label.margin = Vector4.zero; label.richText = false;
        return label;
    }
    Button Button(Transform parent, string text, float x, float y, float w, float h, Action action)
    {
        var image = Box(parent, text, x, y, w, h, new(.16f, .15f, .14f));
        image.sprite = buttonSprite ?? panelSprite ?? nativeFrame.sprite; image.type = Image.Type.Sliced; image.pixelsPerUnitMultiplier = 4f;
        var border = Box(image.transform, "Focus border", 0, 0, w, h, Color.white);
        border.sprite = outlineSprite ?? buttonSprite ?? nativeFrame.sprite; border.type = Image.Type.Sliced; border.pixelsPerUnitMultiplier = 8f; border.raycastTarget = false;
        // The button tints the focus border rather than the background, so hover, selection and
        // press show up as border colour changes.
        var button = image.gameObject.AddComponent<Button>(); button.targetGraphic = border;
        var colors = button.colors; colors.normalColor = new(.52f, .43f, .30f); colors.highlightedColor = Amber; colors.selectedColor = Blue; colors.pressedColor = Color.white; colors.disabledColor = new(.32f, .31f, .29f, .5f); button.colors = colors;
        Label(image.transform, text, 0f, 0f, w - 16f, h - 8f, 22f, Amber);
        // Ignores clicks while the menu is not visible or within one frame of Show. Any exception
        // from the action goes to controller.Fail instead of escaping the click event.
        button.onClick.AddListener(new Action(() => { if (!Visible || Time.frameCount <= shownFrame + 1) return; try { action(); } catch (Exception exception) { controller.Fail(exception); } }));
        return button;
    }
    /// <summary>
    /// Text is clipped to the viewport by the RectMask2D. The content type is Standard, so any
    /// characters can be typed, up to 10 of them; parsing later decides validity.
    /// </summary>
    TMP_InputField Field(Transform parent, float x, float y, float w, float h, string value)
    {
        var container = Box(parent, "Hours", x, y, w, h, new(0, 0, 0, .35f)); container.sprite = buttonSprite ?? panelSprite ?? nativeFrame.sprite; container.type = Image.Type.Sliced; container.pixelsPerUnitMultiplier = 4;
        var viewport = Rect(container.transform, "Viewport", 0, 0, w - 12, h - 4);
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = Label(viewport, "", 0, 0, w - 12, h - 4, 38, Blue);
        var input = container.gameObject.AddComponent<TMP_InputField>(); input.textViewport = viewport; input.textComponent = text; input.targetGraphic = container; input.contentType = TMP_InputField.ContentType.Standard; input.lineType = TMP_InputField.LineType.SingleLine; input.characterLimit = 10; input.richText = false; input.customCaretColor = true; input.caretColor = Amber;
        input.selectionColor = new(.25f, .40f, .55f, .7f); input.text = value; return input;
    }
    /// <summary>
    /// Plain disposal uses Unity's deferred Destroy.
    /// </summary>
    public void Dispose() => Dispose(false);
    internal void Dispose(bool immediate)
    {
        if (disposed) return;
        // Set first, so Visible turns false and button clicks are ignored during teardown.
        stopping = true;
        List<Exception> failures = null;
        bool hidden = false;
        // The root is destroyed only after Hide succeeds, so selection restoration runs while the
        // menu objects still exist.
        try { Hide(); hidden = true; } catch (Exception exception) { (failures ??= new()).Add(exception); }
        if (hidden && !rootDestroyed)
        {
            try { if (immediate) UnityEngine.Object.DestroyImmediate(root); else UnityEngine.Object.Destroy(root); rootDestroyed = true; }
            catch (Exception exception) { (failures ??= new()).Add(exception); }
        }
        // The clock sprite and texture are released only after the root that displays them is
        // gone.
        if (rootDestroyed && !spriteDestroyed)
        {
            try { UnityEngine.Object.Destroy(clockSprite); spriteDestroyed = true; }
            catch (Exception exception) { (failures ??= new()).Add(exception); }
        }
        if (rootDestroyed && !textureDestroyed)
        {
            try { UnityEngine.Object.Destroy(clockTexture); textureDestroyed = true; }
            catch (Exception exception) { (failures ??= new()).Add(exception); }
        }
        // Marked disposed only when all three resources are gone; otherwise a later call resumes
        // the remaining steps while stopping stays true.
        disposed = rootDestroyed && spriteDestroyed && textureDestroyed;
        if (failures != null) throw new AggregateException("Wait menu resource cleanup incomplete.", failures);
    }
}
