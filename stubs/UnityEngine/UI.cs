// Stand-in for the host assembly UnityEngine (Unity's engine): UI, TextMeshPro, the input system and the
// HD render pipeline types the plug-in names. They hold the values set on them and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; }
    }

    public class Scrollbar : Behaviour
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public float value { get; set; }
        public float size { get; set; }
        public RectTransform handleRect { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public float verticalNormalizedPosition { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    public class Mask : Behaviour { public bool showMaskGraphic { get; set; } }
    public class RectMask2D : Behaviour { }
}

namespace UnityEngine
{
    public sealed class Sprite : Object { }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : Behaviour { }

    public sealed class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public sealed class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This does nothing, whereas Unity recalculates the layout under the root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject go) => currentSelectedGameObject = go;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action a) => listeners.Add(a);
        public void RemoveListener(Action a) => listeners.Remove(a);
        public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
    }

    /// <summary>
    /// The calls an event keeps with its asset: a target and the name of its method, called without
    /// arguments. A copy of the asset points them at its own objects.
    /// </summary>
    public abstract class UnityEventBase
    {
        List<(Object target, string method)> persistentCalls = new List<(Object, string)>();

        public void AddPersistentListener(Object target, string method) => persistentCalls.Add((target, method));

        protected void InvokePersistent()
        {
            foreach (var (target, method) in persistentCalls)
                if (target != null) target.GetType().GetMethod(method, Type.EmptyTypes)?.Invoke(target, null);
        }

        internal UnityEventBase CopyFor(Dictionary<Object, Object> copies)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            copy.persistentCalls = persistentCalls.ConvertAll(c => (copies.TryGetValue(c.target, out Object mapped) ? mapped : c.target, c.method));
            return copy;
        }
    }

    public class UnityEvent<T> : UnityEventBase
    {
        readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> a) => listeners.Add(a);
        public void RemoveListener(Action<T> a) => listeners.Remove(a);
        public void Invoke(T value) { InvokePersistent(); foreach (Action<T> a in listeners.ToArray()) a(value); }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, MidlineLeft = 4097, BottomLeft = 1025 }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate = 3 }
    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleLines { get; set; }
        /// <summary>
        /// This counts one font size per newline-separated line, with no wrapping or line spacing,
        /// unlike TextMeshPro's measured layout.
        /// </summary>
        public float preferredHeight => fontSize * (text.Split('\n').Length);
        public Material fontSharedMaterial { get; set; }
        public bool isOrthographic { get; set; }
        /// <summary>A monospace estimate: 0.6 of the font size per character, one font size per line.</summary>
        public Vector2 GetPreferredValues(string s, float width, float height)
        {
            // The width and height arguments are ignored, so no wrapping is measured.
            var lines = s.Split('\n');
            var longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * fontSize * 0.6f, lines.Length * fontSize);
        }
        public void ForceMeshUpdate() { }
        public void SetText(string s) => text = s;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Behaviour
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        /// <summary>
        /// Setting text raises no event here, while TextMeshPro's input field raises
        /// onValueChanged, and characterLimit is not enforced either.
        /// </summary>
        public string text { get; set; } = "";
        public int caretPosition { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public TMP_Text textComponent { get; set; }
        public bool isFocused { get; private set; }
        public bool interactable { get; set; } = true;
        public bool richText { get; set; } = true;
        public RectTransform textViewport { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public bool wasCanceled { get; set; }
        public void SetTextWithoutNotify(string value) => text = value;
        public UnityEngine.Events.UnityEvent<string> onSubmit { get; } = new UnityEngine.Events.UnityEvent<string>();
        public UnityEngine.Events.UnityEvent<string> onValueChanged { get; } = new UnityEngine.Events.UnityEvent<string>();
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
        public void Select() => isFocused = true;
        /// <summary>
        /// The shift argument is ignored, so no selection is extended.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = text.Length;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Tab, Backspace, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, PageDown, PageUp, Home, End, Delete }

    public sealed class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
        public bool wasReleasedThisFrame { get; set; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Controls are made on first use and hold whatever is set on them, and this class never
        /// clears the per-frame flags.
        /// </summary>
        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl k) ? k : keys[key] = new KeyControl();
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public IReadOnlyList<KeyControl> allKeys { get { var all = new List<KeyControl>(); foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) all.Add(this[k]); return all; } }
        /// <summary>
        /// This returns a new control with only wasPressedThisFrame filled in, from keys already
        /// looked up, so its isPressed is always false.
        /// </summary>
        public KeyControl anyKey { get { var any = new KeyControl(); foreach (var k in keys.Values) any.wasPressedThisFrame |= k.wasPressedThisFrame; return any; } }
    }

    public sealed class InputAction
    {
        public struct CallbackContext { public bool performed { get; set; } }
        public string name { get; set; }
        public bool enabled { get; private set; } = true;
        public bool pressed { get; set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>
        /// This stays true for as long as pressed is set, not just in the frame of the press, and
        /// the performed event below is never raised.
        /// </summary>
        public bool WasPressedThisFrame() => enabled && pressed;
        public event Action<CallbackContext> performed;
    }

    public sealed class InputActionAsset
    {
        readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();
        /// <summary>
        /// An unknown name makes and keeps a new action, and throwIfNotFound is ignored, whereas
        /// Unity returns null or throws.
        /// </summary>
        public InputAction FindAction(string name, bool throwIfNotFound = false) => actions.TryGetValue(name, out InputAction a) ? a : actions[name] = new InputAction { name = name };
    }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; } = new InputActionAsset();
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// These events are never raised in this stub, so handlers added to them do not run.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
    }

    public sealed class CommandBuffer
    {
        /// <summary>
        /// This records and draws nothing, and the same holds for DrawFullScreen and
        /// CustomPassUtils.DrawRenderers.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
    }

    public struct RenderStateBlock { }

    [Flags]
    public enum SortingCriteria { None = 0, SortingLayer = 1, RenderQueue = 2, BackToFront = 4, QuantizedFrontToBack = 8, OptimizeStateChanges = 16, CanvasOrder = 32, RendererPriority = 64, CommonOpaque = 59, CommonTransparent = 23 }
    public static class CoreUtils
    {
        public static void DrawFullScreen(CommandBuffer cmd, Material material, MaterialPropertyBlock properties = null, int shaderPassId = 0) { }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class HDAdditionalLightData : Behaviour
    {
        public float intensity { get; set; }
        public float range { get; set; }
        public bool affectsVolumetric { get; set; }
        public float lightDimmer { get; set; } = 1f;
        public float volumetricDimmer { get; set; } = 1f;
        public Color color { get; private set; } = Color.white;
        public void SetColor(Color value) => color = value;
        public void SetIntensity(float value) => intensity = value;
        public void SetRange(float value) => range = value;
    }

    public sealed class HDAdditionalCameraData : Behaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public ClearColorMode clearColorMode { get; set; }
        public Color backgroundColorHDR { get; set; }
        public bool customRenderingSettings { get; set; }
        public bool hasPersistentHistory { get; set; }
    }

    public enum CustomPassInjectionPoint { BeforeRendering, AfterOpaqueDepthAndNormal, BeforeTransparent, BeforePostProcess, AfterPostProcess }
    public enum CustomPassTargetBuffer { Camera, Custom, None }

    public struct CustomPassContext
    {
        public CommandBuffer cmd;
        public HDCamera hdCamera;
    }

    public sealed class HDCamera { public Camera camera; }

    public abstract class CustomPass
    {
        public string name { get; set; }
        public bool enabled { get; set; } = true;
        public CustomPassTargetBuffer targetColorBuffer { get; set; }
        public CustomPassTargetBuffer targetDepthBuffer { get; set; }
        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }
        protected virtual bool executeInSceneView => true;
        public enum RenderQueueType { OpaqueNoAlphaTest, OpaqueAlphaTest, AllOpaque, Transparent, All }
    }

    public sealed class CustomPassVolume : Behaviour
    {
        public bool isGlobal { get; set; }
        public CustomPassInjectionPoint injectionPoint { get; set; }
        public List<CustomPass> customPasses { get; } = new List<CustomPass>();
        public Camera targetCamera { get; set; }
        public float priority { get; set; }
        /// <summary>
        /// The pass is only stored, and nothing in this stub calls its Setup, Execute or Cleanup.
        /// </summary>
        public CustomPass AddPassOfType<T>() where T : CustomPass, new() { var pass = new T(); customPasses.Add(pass); return pass; }
    }

    public static class CustomPassUtils
    {
        public static void DrawRenderers(in CustomPassContext ctx, LayerMask layerMask, CustomPass.RenderQueueType renderQueueFilter = CustomPass.RenderQueueType.All, Material overrideMaterial = null, int overrideMaterialIndex = 0,
            RenderStateBlock overrideRenderState = default, SortingCriteria sorting = SortingCriteria.CommonOpaque) { }
    }
}
