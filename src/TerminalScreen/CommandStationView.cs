/*
 * Builds a screen-space overlay canvas with a bordered panel holding a scrolling log, a one-line
 * command prompt, a control hint and, when a monitor is given, a map picture with a name strip and
 * a hidden camera inset. The owner feeds it log text through Render, per-frame map state through
 * UpdateMap and focus through Focus, while typed lines go from Submit to
 * DroneScreen.SubmitStation. Every filled Image and text component is recorded with a tone, so
 * ApplyColours can recolour the whole screen from the configured colour whenever that setting
 * changes. Dispose sets a flag that later calls check, then tears the canvas down.
 */
namespace LCDrone.TerminalScreen;

using System.Collections.Generic;
using LCDrone.Configuration;
using LCDrone.Core.TerminalScreen;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The CRT panel and the canvas behind it, built out of nothing but solid
// colour and text rendered at canvas scale - no sprite to scale up into
// smear.
internal sealed class CommandStationView : System.IDisposable
{
    /// <summary>
    /// Each tone is a fixed fraction of the configured ink colour, applied in Shade; for ink (0.2,
    /// 1, 0.4) a Frame tone comes out as (0.07, 0.35, 0.14) and a Background tone as roughly
    /// (0.013, 0.066, 0.026) at 0.97 alpha.
    /// </summary>
    enum Tone { Ink, Frame, Row, Background }
    const float FrameShade = 0.35f;
    const float RowShade = 0.11f;
    const float BackgroundShade = 0.066f;
    const float BackgroundAlpha = 0.97f;

    readonly GameObject root;
    readonly TextMeshProUGUI log;
    /// <summary>
    /// Every Image made by Fill and every text made by Text lands here, so one pass in ApplyColours
    /// reaches all of them.
    /// </summary>
    readonly List<(Graphic Graphic, Tone Tone)> tinted = new();
    TMP_InputField colouredInput;   // the input field itself, kept so its caret follows the screen colour
    /// <summary>
    /// Starts at -1 so the first fit always runs, since a real log width is positive and never
    /// matches it.
    /// </summary>
    float fittedWidth = -1f;
    readonly TMP_InputField input;
    readonly ScrollRect scroll;

    internal Transform AudioAnchor { get; }
    internal Scrollbar ScrollBar { get; }
    internal System.Action RequestClose { get; }
    internal StationMonitor Monitor { get; }
    /// <summary>
    /// True only while a monitor exists, its map is shown and the prompt is empty.
    /// </summary>
    internal bool CanPanMap => Monitor?.Shown == true && input.text.Length == 0;

    const float LogFontSize = 18f, MinLogFontSize = 11f;

    const float ConsoleWidthWithMap = 0.35f;

    // The head camera's feed, kept out of the way in the map's corner - only
    // when the monitor has it shown, so the map stays the whole picture
    // until then.
    const float CameraInsetWidth = 0.3f;
    readonly GameObject cameraInset;
    bool disposed;
    readonly RectTransform console;
    readonly GameObject mapArea;
    readonly TextMeshProUGUI mapName;
    readonly RawImage mapImage;
    /// <summary>
    /// Reference lines for FitFontToWidth; the log is shrunk until the widest of the three fits on
    /// one line.
    /// </summary>
    static readonly string[] WidestHelpLines = ["select <n|d<n>> locks; d<n> <command> targets n.", "stop - Cancel task; status; y/n - Answer drone.", new('0', DroneScreenText.MaxHelpLineLength)];

    internal CommandStationView(Transform anchor, System.Action close, bool gamepad, StationMonitor monitor)
    {
        Monitor = monitor;
        AudioAnchor = anchor;
        RequestClose = close;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        // Borrows the font of the game's terminal text; when there is none, the text components
        // keep their default font.
        TMP_FontAsset font = terminal != null && terminal.screenText != null ? terminal.screenText.textComponent.font : null;

        root = new("LCDrone Command Station Screen", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // The hierarchy is built while inactive and switched on only at the end, once layout and
        // colours are in place.
        root.SetActive(false);
        try
        {
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new(1280f, 720f);
            // With a 0.5 match the canvas scale blends width and height against the 1280x720
            // reference.
            scaler.matchWidthOrHeight = 0.5f;

            // With a monitor the panel spans 88% by 80% of the screen to make room for the map;
            // without one it spans 64% by 74%.
            Vector2 min = monitor != null ? new(0.06f, 0.1f) : new(0.18f, 0.13f);
            Vector2 max = monitor != null ? new(0.94f, 0.9f) : new(0.82f, 0.87f);
            RectTransform frame = Rect(root.transform, "Frame", min, max);
            Fill(frame, Tone.Frame);
            RectTransform panel = Rect(frame, "Panel", Vector2.zero, Vector2.one);
            // The 2-pixel inset leaves a border of the Frame fill showing around the Background
            // fill.
            panel.offsetMin = new(2f, 2f);
            panel.offsetMax = new(-2f, -2f);
            Fill(panel, Tone.Background);

            console = Rect(panel, "Console", Vector2.zero, Vector2.one);

            RectTransform viewport = Rect(console, "History", Vector2.zero, Vector2.one);
            // The bottom offset of 72 keeps the history above the prompt strip (34 to 64) and the
            // control hint (8 to 30).
            viewport.offsetMin = new(22f, 72f);
            viewport.offsetMax = new(-22f, -18f);
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            RectTransform clip = Rect(viewport, "Viewport", Vector2.zero, Vector2.one);
            // Leaves 14 pixels on the right of the text for the 7-pixel scroll bar that hangs on
            // the history's right edge.
            clip.offsetMax = new(-14f, 0f);
            clip.gameObject.AddComponent<RectMask2D>();
            RectTransform lines = Rect(clip, "Log", new(0f, 1f), Vector2.one);
            // Anchored to the top with a top pivot, so the log grows downward as lines are added.
            lines.pivot = new(0.5f, 1f);
            log = Text(lines, font, LogFontSize, TextAlignmentOptions.TopLeft);
            log.enableWordWrapping = true;
            log.overflowMode = TextOverflowModes.Overflow;
            // The log grows to its preferred height, so the scroll bar is
            // sized for the whole text.
            ContentSizeFitter fitter = lines.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = clip;
            scroll.content = lines;

            // A stock Scrollbar bound to the ScrollRect, so dragging the bar
            // shows you the history you're reading, and the thumb's size is that
            // history against the panel.
            RectTransform bar = Rect(viewport, "Scroll Bar", new(1f, 0f), Vector2.one);
            // Anchored to the right edge, this gives the bar a width of 7 pixels.
            bar.offsetMin = new(-7f, 0f);
            Fill(bar, Tone.Row);
            ScrollBar = bar.gameObject.AddComponent<Scrollbar>();
            ScrollBar.direction = Scrollbar.Direction.BottomToTop;
            RectTransform area = Rect(bar, "Slide Area", Vector2.zero, Vector2.one);
            RectTransform thumb = Rect(area, "Thumb", Vector2.zero, Vector2.one);
            ScrollBar.targetGraphic = Fill(thumb, Tone.Frame);
            ScrollBar.handleRect = thumb;
            scroll.verticalScrollbar = ScrollBar;
            // AutoHide hides the bar while the whole log fits in the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The command prompt, below the history.
            RectTransform inputStrip = Rect(console, "Command", Vector2.zero, Vector2.right);
            // Anchored along the bottom edge, the strip is 30 pixels tall, from 34 to 64 above the
            // panel's bottom.
            inputStrip.offsetMin = new(22f, 34f);
            inputStrip.offsetMax = new(-22f, 64f);
            Fill(inputStrip, Tone.Row);
            RectTransform prompt = Rect(inputStrip, "Prompt", Vector2.zero, Vector2.up);
            prompt.offsetMin = new(8f, 0f);
            // The prompt occupies x 8 to 26, which is where the input area begins.
            prompt.offsetMax = new(26f, 0f);
            Text(prompt, font, 19f, TextAlignmentOptions.MidlineLeft).text = "> ";
            RectTransform text = Rect(inputStrip, "Input", Vector2.zero, Vector2.one);
            text.offsetMin = new(26f, 0f);
            text.offsetMax = new(-8f, 0f);
            text.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI entryText = Text(Rect(text, "Text", Vector2.zero, Vector2.one), font, 19f, TextAlignmentOptions.MidlineLeft);
            entryText.richText = false;
            entryText.enableWordWrapping = false;
            input = text.gameObject.AddComponent<TMP_InputField>();
            input.textComponent = entryText;
            input.textViewport = text;
            // Input is capped at 64 characters on a single line, and Submit receives the line when
            // it is submitted.
            input.characterLimit = 64;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            // The caret takes the screen colour in ApplyColours.
            input.customCaretColor = true;
            colouredInput = input;
            input.onSubmit.AddListener(Submit);

            RectTransform controls = Rect(console, "Controls", Vector2.zero, Vector2.right);
            controls.offsetMin = new(22f, 8f);
            controls.offsetMax = new(-22f, 30f);
            // The hint text depends on whether the player uses a gamepad.
            Text(controls, font, 14f, TextAlignmentOptions.MidlineLeft).text = gamepad ? "Interact to type   |   Start to leave" : "Enter to send   |   Esc / Tab to leave";

            // The map, right of the console and as tall as the panel. Its
            // picture keeps the texture's own shape.
            if (monitor != null)
            {
                RectTransform mapRect = Rect(panel, "Map", new(ConsoleWidthWithMap, 0f), Vector2.one);
                // The map sits right of the 35% console share, inset 18 pixels at the bottom and
                // top and 22 on the right.
                mapRect.offsetMin = new(0f, LogFontSize);
                mapRect.offsetMax = new(-22f, -18f);
                mapArea = mapRect.gameObject;
                RectTransform picturePanel = Rect(mapRect, "Picture Frame", Vector2.zero, Vector2.one);
                // Room for the name strip below the picture.
                picturePanel.offsetMin = new(0f, 30f);
                AspectRatioFitter fit = picturePanel.gameObject.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                Texture mapTexture = monitor.Texture;
                // A texture with zero height falls back to a square aspect rather than dividing by
                // zero.
                fit.aspectRatio = mapTexture != null && mapTexture.height > 0 ? (float)mapTexture.width / mapTexture.height : 1f;
                Fill(picturePanel, Tone.Frame);
                RectTransform picture = Rect(picturePanel, "Picture", Vector2.zero, Vector2.one);
                picture.offsetMin = new(2f, 2f);
                picture.offsetMax = new(-2f, -2f);
                mapImage = picture.gameObject.AddComponent<RawImage>();
                mapImage.texture = monitor.Texture;
                mapImage.raycastTarget = false;
                // The inset is null when the monitor has no head-camera texture; UpdateMap checks
                // for that.
                cameraInset = CreateCameraInset(picture, monitor.HeadCamTexture);
                RectTransform name = Rect(mapRect, "Target", Vector2.zero, Vector2.right);
                name.offsetMax = new(0f, 26f);
                mapName = Text(name, font, 16f, TextAlignmentOptions.Center);
            }
            // Sets the console width and the log font for the starting map state before anything
            // is shown.
            ApplyMapShown();
            ApplyColours();
            // Unsubscribed in Dispose; OnColourChanged checks the disposed flag in case of late
            // events.
            Plugin.BoundConfig.CommandStationScreenColor.SettingChanged += OnColourChanged;
            root.SetActive(true);
        }
        catch
        {
            // A half-built canvas is destroyed before the exception goes on, so no stray overlay
            // stays in the scene.
            Object.Destroy(root);
            throw;
        }
    }

    // The camera feed goes in the map picture's corner, framed like the map,
    // and starts hidden.
    GameObject CreateCameraInset(RectTransform mapPicture, Texture texture)
    {
        if (texture == null) return null;
        // Anchored at the picture's bottom-left corner, a share of its width
        // wide; the height follows the feed's aspect.
        float aspect = texture.height > 0 ? (float)texture.width / texture.height : 1f;
        // The anchors give a zero-height strip 30% of the picture wide; the fitter derives the
        // height, so with a 600-pixel picture and a 16:9 feed the inset is 180 by about 101
        // pixels, growing up from the bottom-left corner thanks to the zero pivot.
        RectTransform frame = Rect(mapPicture, "Camera Frame", Vector2.zero, new(CameraInsetWidth, 0f));
        frame.pivot = Vector2.zero;
        AspectRatioFitter fit = frame.gameObject.AddComponent<AspectRatioFitter>();
        fit.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
        fit.aspectRatio = aspect;
        Fill(frame, Tone.Frame);
        RectTransform cam = Rect(frame, "Camera", Vector2.zero, Vector2.one);
        cam.offsetMin = new(2f, 2f);
        cam.offsetMax = new(-2f, -2f);
        RawImage image = cam.gameObject.AddComponent<RawImage>();
        image.texture = texture;
        image.raycastTarget = false;
        frame.gameObject.SetActive(false);
        return frame.gameObject;
    }

    /// <summary>
    /// Advances the monitor, then mirrors its state: the map image shows only while a target is
    /// named, the inset follows HeadCamShown, and the name strip falls back to a placeholder. Each
    /// value is compared before writing, so unchanged frames assign nothing.
    /// </summary>
    internal void UpdateMap(float deltaTime)
    {
        if (disposed || Monitor == null) return;
        Monitor.Update(deltaTime);
        if (mapImage != null && mapImage.enabled != (Monitor.TargetName != null)) mapImage.enabled = Monitor.TargetName != null;
        bool headCam = Monitor.HeadCamShown;
        if (cameraInset != null && cameraInset.activeSelf != headCam) cameraInset.SetActive(headCam);
        if (mapName != null)
        {
            string target = Monitor.TargetName ?? "No drone selected";
            if (mapName.text != target) mapName.text = target;
        }
    }

    // Flips the picture, and gives the console the room back when it closes;
    // returns whether there is a map to flip.
    internal bool ToggleMap(out bool shown)
    {
        // When the view is disposed or there is no monitor, this reports false, and shown stays
        // false.
        shown = false;
        if (disposed || Monitor == null) return false;
        Monitor.Shown = !Monitor.Shown;
        shown = Monitor.Shown;
        ApplyMapShown();
        return true;
    }

    void ApplyMapShown()
    {
        // The map counts as shown only when a monitor exists, its flag is set and the map area was
        // built.
        bool shown = Monitor != null && Monitor.Shown && mapArea != null;
        if (mapArea != null) mapArea.SetActive(shown);
        console.anchorMax = new(shown ? ConsoleWidthWithMap : 1f, 1f);
        // Changing the console's anchors changes the log width, so the font is fitted again.
        FitFontToWidth();
    }

    // Shrinks the log font until the widest help line fits the log's width.
    void FitFontToWidth()
    {
        if (log == null || console == null) return;
        // Forces layout, so the rect width read below reflects any anchor change made just before.
        Canvas.ForceUpdateCanvases();
        float width = log.rectTransform.rect.width;
        // Skips the work when the width has not changed since the last fit, or when layout has not
        // produced a width yet.
        if (width <= 0f || Mathf.Approximately(width, fittedWidth)) return;
        fittedWidth = width;
        // Measuring happens at the full size, because GetPreferredValues uses the current font
        // size.
        log.fontSize = LogFontSize;
        float widest = 0f;
        foreach (string help in WidestHelpLines)
            widest = Mathf.Max(widest, log.GetPreferredValues(help, float.PositiveInfinity, float.PositiveInfinity).x);
        // Scales the size by width over widest and clamps it at 11: a 300-pixel log with a
        // 400-pixel widest line gets 13.5, but a 600-pixel widest line would give 9 and is raised
        // to 11.
        log.fontSize = widest <= width ? LogFontSize : Mathf.Max(MinLogFontSize, LogFontSize * width / widest);
    }

    // Selects the input field so it is ready to type into.
    internal void Focus()
    {
        // Does nothing while the field already has focus, so calling this every frame stays cheap.
        if (disposed || input.isFocused) return;
        input.Select();
        input.ActivateInputField();
    }

    // `text` always ends in vanilla's trailing "> " - strip it for the hud.
    internal void Render(string text, bool scrollToBottom)
    {
        // Normalized position 0 is the bottom, so a reader within 5% of the bottom is treated as
        // following the tail; this is read before the text changes the content height.
        bool followTail = scroll.verticalNormalizedPosition < 0.05f;
        FitFontToWidth();
        string normalized = text.Substring(0, text.Length - "> ".Length).Trim('\n');
        log.text = normalized;
        // Rebuilds the content size now, so the scroll position set below applies to the new
        // height rather than the old one.
        LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
        if (scrollToBottom || followTail)
            scroll.verticalNormalizedPosition = 0f;
    }

    internal void Submit(string line)
    {
        // A submit caused by cancelling the field is ignored.
        if (disposed || input.wasCanceled) return;
        // The field is cleared before dispatch without raising its change events.
        input.SetTextWithoutNotify(string.Empty);
        try
        {
            DroneScreen.SubmitStation(this, line);
        }
        catch (System.Exception exception)
        {
            // The failure is logged instead of thrown, so the field is still refocused below.
            Plugin.Logger.LogError($"The Command Station failed to handle the typed line: {exception}");
        }
        Focus();
    }

    void OnColourChanged(object sender, System.EventArgs e)
    {
        if (!disposed) ApplyColours();
    }

    void ApplyColours()
    {
        // The caret uses the plain ink colour, and every recorded graphic gets its tone's shade of
        // it.
        Color ink = Configuration.PluginConfig.ReadColor(Plugin.BoundConfig.CommandStationScreenColor);
        foreach (var (graphic, tone) in tinted)
        {
            // Recorded graphics whose objects have been destroyed compare equal to null and are
            // skipped.
            if (graphic != null) graphic.color = Shade(ink, tone);
        }
        if (colouredInput != null) colouredInput.caretColor = ink;
    }

    static Color Shade(Color ink, Tone tone) => tone switch
    {
        Tone.Frame => new(ink.r * FrameShade, ink.g * FrameShade, ink.b * FrameShade, 1f),
        Tone.Row => new(ink.r * RowShade, ink.g * RowShade, ink.b * RowShade, 1f),
        Tone.Background => new(ink.r * BackgroundShade, ink.g * BackgroundShade, ink.b * BackgroundShade, BackgroundAlpha),
        _ => ink,
    };

    public void Dispose()
    {
        // Set first, so any callback arriving during or after teardown returns early.
        disposed = true;
        Plugin.BoundConfig.CommandStationScreenColor.SettingChanged -= OnColourChanged;
        Monitor?.Dispose();
        if (root == null) return;
        input.onSubmit.RemoveListener(Submit);
        // Leave nothing selected in the event system, so it does not keep
        // pointing at the field being destroyed.
        input.DeactivateInputField();
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == input.gameObject)
            EventSystem.current.SetSelectedGameObject(null);
        // Object.Destroy only takes effect later in the frame, so the canvas is hidden at once in
        // the meantime.
        root.SetActive(false);
        Object.Destroy(root);
    }

    static RectTransform Rect(Transform parent, string name, Vector2 min, Vector2 max)
    {
        // Parenting without keeping world position, with offsets zeroed, makes the new rect match
        // its anchors exactly.
        RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return rect;
    }

    /// <summary>
    /// Returns the Image so a caller can also use it, as the scroll bar's thumb does, as a target
    /// graphic.
    /// </summary>
    Image Fill(RectTransform rect, Tone tone)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        tinted.Add((image, tone));
        return image;
    }

    TextMeshProUGUI Text(RectTransform rect, TMP_FontAsset font, float size, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
    {
        TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = size;
        tinted.Add((text, Tone.Ink));
        text.alignment = align;
        // Text never takes raycasts, so it does not block pointer events meant for the field or
        // scroll bar.
        text.raycastTarget = false;
        return text;
    }
}
