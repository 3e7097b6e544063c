using System;
using System.Collections.Generic;
using LCDrone.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LCDrone.TerminalScreen;

/// <summary>
/// The main computer screen: a terminal-like console for talking to the drones,
/// with an optional map of the selected drone beside it.
/// </summary>
internal sealed class CommandStationView : IDisposable
{
    /// <summary>
    /// One colour from the config is the only ink on this screen: every other tone
    /// is that hue dimmed, so the whole screen reads in the chosen colour.
    /// </summary>
    private const float FrameShade = 0.35f,
        RowShade = 0.11f,
        BackgroundShade = 0.066f,
        BackgroundAlpha = 0.97f;

    private enum Tone { Ink, Frame, Row, Background }

    /// <summary>
    /// What the colour tints; cached so a colour change costs nothing per press.
    /// </summary>
    private readonly List<(Graphic Graphic, Tone Tone)> tinted = new();

    /// <summary>
    /// The input field, kept typed so its caret follows the ink.
    /// </summary>
    private TMP_InputField colouredInput;

    private readonly GameObject root;
    private readonly TextMeshProUGUI log;
    private readonly TMP_InputField input;
    private readonly ScrollRect scroll;

    /// <summary>
    /// The whole console, stretched out or squeezed in by the map flap.
    /// </summary>
    private readonly RectTransform console;

    private readonly GameObject mapArea;
    private readonly TextMeshProUGUI mapName;
    private readonly RawImage mapImage;

    /// <summary>
    /// The corner of the map where the drone's camera is drawn.
    /// </summary>
    private readonly GameObject cameraInset;

    private bool disposed;

    /// <summary>
    /// How much of the screen the console leaves once the map flap is up.
    /// </summary>
    private const float ConsoleWidthWithMap = 0.35f,
        CameraInsetWidth = 0.3f;

    internal Transform AudioAnchor { get; }

    /// <summary>
    /// The history's scroll bar.
    /// </summary>
    internal Scrollbar ScrollBar { get; }

    /// <summary>
    /// Leaves the station.
    /// </summary>
    internal Action RequestClose { get; }

    /// <summary>
    /// What the map shows.
    /// </summary>
    internal StationMonitor Monitor { get; }

    internal CommandStationView(Transform anchor, Action close, bool gamepad, StationMonitor monitor)
    {
        Monitor = monitor;
        AudioAnchor = anchor;
        RequestClose = close;

        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // With no Terminal or screen text found, the font stays null and Text keeps TextMeshPro's
        // default.
        TMP_FontAsset font = terminal != null && terminal.screenText != null ? terminal.screenText.textComponent.font : null;

        root = new GameObject("LCDrone Command Station Screen", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // The screen is built hidden and only shown once layout and colours are applied, so no
        // untinted frame is drawn.
        root.SetActive(false);
        try
        {
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30;

            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Every offset below is in pixels of this 1280 by 720 reference. A match of 0.5 scales
            // evenly by width and height.
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = 0.5f;

            // With a map there is more to show, so the screen takes more of it.
            Vector2 min = monitor != null ? new Vector2(0.06f, 0.1f) : new Vector2(0.18f, 0.13f);
            Vector2 max = monitor != null ? new Vector2(0.94f, 0.9f) : new Vector2(0.82f, 0.87f);

            RectTransform frame = Rect(root.transform, "Frame", min, max);
            Fill(frame, Tone.Frame);

            RectTransform panel = Rect(frame, "Panel", Vector2.zero, Vector2.one);
            panel.offsetMin = new Vector2(2, 2);
            panel.offsetMax = new Vector2(-2, -2);
            Fill(panel, Tone.Background);

            // Everything stretches and squeezes as a group, so once the map flap is
            // up the console steps aside for it instead of being drawn over.
            console = Rect(panel, "Console", Vector2.zero, Vector2.one);

            // ---- The history --------------------------------------------------
            RectTransform history = Rect(console, "History", Vector2.zero, Vector2.one);
            // The 72 px left below hold the command row (34 to 64) and the controls line (8 to
            // 30).
            history.offsetMin = new Vector2(22, 72);
            history.offsetMax = new Vector2(-22, -18);
            scroll = history.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            RectTransform viewport = Rect(history, "Viewport", Vector2.zero, Vector2.one);
            // This leaves room for the 7 px scroll bar on the right, with a gap.
            viewport.offsetMax = new Vector2(-14, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            // Pinned to the top of the viewport by hand: a ScrollRect holds its
            // content's anchors and pivot still, so anchoring it to the bottom
            // would let the whole log slide down into the empty space beneath it.
            RectTransform content = Rect(viewport, "Log", new Vector2(0, 1), Vector2.one);
            content.pivot = new Vector2(0.5f, 1);

            log = Text(content, font, 18f, TextAlignmentOptions.TopLeft);
            log.enableWordWrapping = true;
            log.overflowMode = TextOverflowModes.Overflow;

            ContentSizeFitter fit = content.gameObject.AddComponent<ContentSizeFitter>();
            // The log grows to its text's height, so the scroll range is the text height minus the
            // viewport.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewport;
            scroll.content = content;

            RectTransform bar = Rect(history, "Scroll Bar", new Vector2(1, 0), Vector2.one);
            bar.offsetMin = new Vector2(-7, 0);
            Fill(bar, Tone.Row);

            ScrollBar = bar.gameObject.AddComponent<Scrollbar>();
            ScrollBar.direction = Scrollbar.Direction.BottomToTop;
            RectTransform area = Rect(bar, "Slide Area", Vector2.zero, Vector2.one);
            RectTransform thumb = Rect(area, "Thumb", Vector2.zero, Vector2.one);
            ScrollBar.targetGraphic = Fill(thumb, Tone.Frame);
            ScrollBar.handleRect = thumb;
            scroll.verticalScrollbar = ScrollBar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // ---- The command line: one row, at the bottom ---------------------
            RectTransform command = Rect(console, "Command", Vector2.zero, new Vector2(1, 0));
            command.offsetMin = new Vector2(22, 34);
            command.offsetMax = new Vector2(-22, 64);
            Fill(command, Tone.Row);

            RectTransform prompt = Rect(command, "Prompt", Vector2.zero, Vector2.up);
            prompt.offsetMin = new Vector2(8, 0);
            prompt.offsetMax = new Vector2(26, 0);
            Text(prompt, font, 19f, TextAlignmentOptions.MidlineLeft).text = "> ";

            // The field is built by hand: its children are the text that is drawn,
            // and the viewport that masks it.
            RectTransform field = Rect(command, "Input", Vector2.zero, Vector2.one);
            field.offsetMin = new Vector2(26, 0);
            field.offsetMax = new Vector2(-8, 0);
            field.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI typed = Text(Rect(field, "Text", Vector2.zero, Vector2.one), font, 19f, TextAlignmentOptions.MidlineLeft);
            // Rich text is off on both the label and the field, so typed tags show as written.
            typed.richText = false;
            typed.enableWordWrapping = false;

            input = field.gameObject.AddComponent<TMP_InputField>();
            input.textComponent = typed;
            input.textViewport = field;
            // A typed line is at most 64 characters.
            input.characterLimit = 64;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            // Without this, the caret colour set in ApplyColours is ignored.
            input.customCaretColor = true;
            colouredInput = input;
            input.onSubmit.AddListener(Submit);

            // ---- How to leave -------------------------------------------------
            RectTransform controls = Rect(console, "Controls", Vector2.zero, new Vector2(1, 0));
            controls.offsetMin = new Vector2(22, 8);
            controls.offsetMax = new Vector2(-22, 30);
            Text(controls, font, 14f, TextAlignmentOptions.MidlineLeft).text =
                gamepad ? "Interact to type   |   Start to leave" : "Enter to send   |   Esc / Tab to leave";

            // ---- The map flap -------------------------------------------------
            if (monitor != null)
            {
                // The map starts at the same 0.35 the console's right edge moves to, so the two
                // meet edge to edge.
                RectTransform map = Rect(panel, "Map", new Vector2(ConsoleWidthWithMap, 0), Vector2.one);
                map.offsetMin = new Vector2(0, 18);
                map.offsetMax = new Vector2(-22, -18);
                mapArea = map.gameObject;

                RectTransform picture = Rect(map, "Picture Frame", Vector2.zero, Vector2.one);
                // The bottom 30 px are kept for the drone name row, which is 26 tall.
                picture.offsetMin = new Vector2(0, 30);
                AspectRatioFitter fitter = picture.gameObject.AddComponent<AspectRatioFitter>();
                fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                Texture mapTexture = monitor.Texture;
                // A missing texture or zero height falls back to square rather than dividing by
                // zero.
                fitter.aspectRatio = mapTexture != null && mapTexture.height > 0
                    ? (float)mapTexture.width / mapTexture.height
                    : 1f;
                Fill(picture, Tone.Frame);

                RectTransform pictureFill = Rect(picture, "Picture", Vector2.zero, Vector2.one);
                pictureFill.offsetMin = new Vector2(2, 2);
                pictureFill.offsetMax = new Vector2(-2, -2);
                mapImage = pictureFill.gameObject.AddComponent<RawImage>();
                mapImage.texture = monitor.Texture;
                mapImage.raycastTarget = false;

                // This is null when the monitor has no camera texture; UpdateMap checks for that.
                cameraInset = CreateCameraInset(pictureFill, monitor.HeadCamTexture);

                RectTransform info = Rect(map, "Target", Vector2.zero, new Vector2(1, 0));
                info.offsetMax = new Vector2(0, 26);
                mapName = Text(info, font, 16f, TextAlignmentOptions.Center);
            }

            ApplyMapShown();
            ApplyColours();
            // This is unsubscribed in Dispose. Until then, a colour change retints every cached
            // graphic.
            Plugin.BoundConfig.CommandStationScreenColor.SettingChanged += OnColourChanged;

            root.SetActive(true);
        }
        catch
        {
            // Nothing half-built is left behind.
            UnityEngine.Object.Destroy(root);
            throw;
        }
    }

    /// <summary>
    /// Advances the map and keeps the picture, the camera corner and the drone's
    /// name in step with it.
    /// </summary>
    internal void UpdateMap(float deltaTime)
    {
        if (disposed || Monitor == null)
        {
            return;
        }

        Monitor.Update(deltaTime);

        // The picture is hidden while no drone is selected. It is written only on a change.
        if (mapImage != null && mapImage.enabled != (Monitor.TargetName != null))
        {
            mapImage.enabled = Monitor.TargetName != null;
        }

        bool cameraShown = Monitor.HeadCamShown;
        if (cameraInset != null && cameraInset.activeSelf != cameraShown)
        {
            cameraInset.SetActive(cameraShown);
        }

        if (mapName != null)
        {
            string name = Monitor.TargetName ?? "No drone selected";
            if (mapName.text != name)
            {
                mapName.text = name;
            }
        }
    }

    /// <summary>
    /// The picture-in-picture corner: the view out of the drone's camera, drawn in
    /// the map's corner and hidden until it is to be shown.
    /// </summary>
    private GameObject CreateCameraInset(RectTransform mapPicture, Texture texture)
    {
        if (texture == null)
        {
            return null;
        }

        float aspect = texture.height > 0 ? (float)texture.width / texture.height : 1f;

        // The inset is pinned to the picture's bottom-left corner and is 30% of its width. The
        // height comes from the camera's aspect. Example: a 400 wide picture with a 16:9 camera
        // gives a 120 by 67.5 frame and a 116 by 63.5 view inside its 2 px border.
        RectTransform inset = Rect(mapPicture, "Camera Frame", Vector2.zero, new Vector2(CameraInsetWidth, 0));
        inset.pivot = Vector2.zero;
        AspectRatioFitter fit = inset.gameObject.AddComponent<AspectRatioFitter>();
        fit.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
        fit.aspectRatio = aspect;
        Fill(inset, Tone.Frame);

        RectTransform camera = Rect(inset, "Camera", Vector2.zero, Vector2.one);
        camera.offsetMin = new Vector2(2, 2);
        camera.offsetMax = new Vector2(-2, -2);
        RawImage image = camera.gameObject.AddComponent<RawImage>();
        image.texture = texture;
        image.raycastTarget = false;

        // The inset starts hidden; UpdateMap shows it when the monitor says to.
        inset.gameObject.SetActive(false);
        return inset.gameObject;
    }

    /// <summary>
    /// Opens or closes the map flap, returning what it now says — or false where
    /// there never was one. The console is stretched in or out to make room.
    /// </summary>
    internal bool ToggleMap(out bool shown)
    {
        // When false is returned, shown is always false too.
        shown = false;
        if (disposed || Monitor == null)
        {
            return false;
        }

        Monitor.Shown = !Monitor.Shown;
        shown = Monitor.Shown;
        ApplyMapShown();
        return true;
    }

    private void ApplyMapShown()
    {
        // mapArea exists only if a monitor was given at construction. Without one, the console
        // always stays full width.
        bool shown = Monitor != null && Monitor.Shown && mapArea != null;
        if (mapArea != null)
        {
            mapArea.SetActive(shown);
        }

        // Example: with the map shown, the console covers 0 to 0.35 of the panel's width; with it
        // hidden, the whole width.
        console.anchorMax = new Vector2(shown ? ConsoleWidthWithMap : 1, 1);
    }

    /// <summary>
    /// Put the field back in reach after the player has clicked away.
    /// </summary>
    internal void Focus()
    {
        if (!disposed && !input.isFocused)
        {
            input.Select();
            input.ActivateInputField();
        }
    }

    /// <summary>
    /// Shows the history and keeps the view where it is once the player has scrolled
    /// away from the bottom.
    /// </summary>
    internal void Render(string text, bool scrollToBottom)
    {
        // This is read before the log changes. 0 is the bottom, so under 0.05 means the view sat
        // within the last 5% of the scroll range. The log then follows new lines only while the
        // view was already at the bottom.
        bool away = scroll.verticalNormalizedPosition < 0.05f;

        // The trailing prompt is left off the log.
        log.text = text[..^"> ".Length].Trim('\n');

        // The layout has to catch up with the log's new height before the scroll
        // can be read against it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);

        if (scrollToBottom || away)
        {
            // 0 is the bottom edge here, matching the BottomToTop scroll bar.
            scroll.verticalNormalizedPosition = 0;
        }
    }

    internal void Submit(string line)
    {
        // Esc cancels the edit and fires the field's submit path as well, so a
        // deliberate way out is not the same thing as sending an empty line.
        if (disposed || input.wasCanceled)
        {
            return;
        }

        // The field is cleared without raising its change event, before the line is handled.
        input.SetTextWithoutNotify(string.Empty);

        try
        {
            DroneScreen.SubmitStation(this, line);
        }
        catch (Exception error)
        {
            Plugin.Logger.LogError($"The Command Station failed to handle the typed line: {error}");
        }

        Focus();
    }

    private void OnColourChanged(object sender, EventArgs e)
    {
        if (!disposed)
        {
            ApplyColours();
        }
    }

    /// <summary>
    /// The screen's tones are the chosen colour, dimmed into three shades: a frame,
    /// a row and a panel. The drone's own camera view is never tinted.
    /// </summary>
    private void ApplyColours()
    {
        Color ink = PluginConfig.ReadMapColor(Plugin.BoundConfig.CommandStationScreenColor);

        foreach ((Graphic graphic, Tone tone) in tinted)
        {
            if (graphic != null)
            {
                graphic.color = Shade(ink, tone);
            }
        }

        if (colouredInput != null)
        {
            colouredInput.caretColor = ink;
        }
    }

    /// <summary>
    /// Example: ink (1, 0.5, 0) gives Frame (0.35, 0.175, 0, 1), Row (0.11, 0.055, 0, 1) and
    /// Background (0.066, 0.033, 0, 0.97). Only the background is see-through.
    /// </summary>
    private static Color Shade(Color ink, Tone tone) => tone switch
    {
        Tone.Frame => new Color(ink.r * FrameShade, ink.g * FrameShade, ink.b * FrameShade, 1f),
        Tone.Row => new Color(ink.r * RowShade, ink.g * RowShade, ink.b * RowShade, 1f),
        Tone.Background => new Color(ink.r * BackgroundShade, ink.g * BackgroundShade, ink.b * BackgroundShade, BackgroundAlpha),
        // The text: the full colour.
        _ => ink,
    };

    // ------------------------------------------------------------------------

    public void Dispose()
    {
        // This is set first, so the colour handler, UpdateMap, Focus and Submit all ignore any
        // call that arrives after this point.
        disposed = true;

        Plugin.BoundConfig.CommandStationScreenColor.SettingChanged -= OnColourChanged;

        // The monitor is disposed even when there is no screen to tear down.
        Monitor?.Dispose();

        if (root == null)
        {
            return;
        }

        input.onSubmit.RemoveListener(Submit);

        // Unity does not drop selection when the object is destroyed, and a dangling
        // reference there has thrown from the event system before.
        input.DeactivateInputField(false);
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == input.gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }

        // Destroy takes effect only later in the frame. Deactivating first stops the screen
        // drawing and taking input for the rest of it.
        root.SetActive(false);
        UnityEngine.Object.Destroy(root);
    }

    // ------------------------------------------------------------------------

    private static RectTransform Rect(Transform parent, string name, Vector2 min, Vector2 max)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        // With worldPositionStays false, anchors and offsets stay relative to the new parent.
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        // Zero offsets make the rect fill its anchors exactly; callers then inset it.
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return rect;
    }

    private Image Fill(RectTransform rect, Tone tone)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        // Only graphics made through Fill or Text are tinted. The RawImages of the map and camera
        // are not, so their pictures keep their own colours.
        tinted.Add((image, tone));
        return image;
    }

    private TextMeshProUGUI Text(RectTransform rect, TMP_FontAsset font, float size, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
    {
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            label.font = font;
        }

        label.fontSize = size;
        tinted.Add((label, Tone.Ink));
        label.alignment = align;
        // Labels never block clicks meant for the field or the scroll bar.
        label.raycastTarget = false;
        return label;
    }
}
