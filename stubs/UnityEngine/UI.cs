// Stand-in for Unity: RectTransform layout (anchors, pivot, size; a root Canvas spans the screen), UnityEvents,
// the EventSystems interfaces and the uGUI components holding their values; buttons and toggles react to clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f), sizeDelta = new(100f, 100f);
        private Vector2 _anchored;
        internal float _z;
        public Vector2 anchoredPosition { get => _anchored; set => _anchored = value; }
        private bool RootCanvas => _parent is null && _go && _go.GetComponent<Canvas>() != null;
        private Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        // Where the anchors put the pivot inside the parent's rect.
        private Vector2 AnchorRef { get { var pr = ParentRect; return pr.min + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot)); } }
        internal override Vector3 LP
        {
            get { if (RootCanvas) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); var p = AnchorRef + _anchored; return new Vector3(p.x, p.y, _z); }
            set { _anchored = (Vector2)value - AnchorRef; _z = value.z; }
        }
        public Rect rect
        {
            get
            {
                var size = RootCanvas ? new Vector2(Screen.width, Screen.height) : sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentRect.size);
                var pv = RootCanvas ? new Vector2(0.5f, 0.5f) : pivot;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => _anchored - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; _anchored += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => _anchored + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; _anchored += Vector2.Scale(d, pivot); }
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public static class RectTransformUtility
    {
        // Canvas-free: screen points are the UI's world coordinates.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true here; Unity casts a ray through
            // the camera and returns false when that ray misses the rect's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public class Canvas : Behaviour { }
    public class CanvasRenderer : Component { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    [Serializable]
    public class UnityEvent
    {
        /// <summary>
        /// Only listeners added at run time exist in this stub; Unity's UnityEvent also invokes the
        /// persistent listeners stored in its serialized data.
        /// </summary>
        [NonSerialized] private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour { }
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public bool dragging { get; set; }
    }
}

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent, uv0, uv1;
        public Color32 color;
    }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _verts = new();
        private readonly List<int> _indices = new();
        public int currentVertCount => _verts.Count;
        public void Clear() { _verts.Clear(); _indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => AddVert(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back });
        public void AddVert(UIVertex v) => _verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
        public void Dispose() { }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private static readonly HashSet<Graphic> Dirty = new();
        private static Material _default;
        private Material _material;
        private Color _color = Color.white;
        public virtual Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public virtual Material material { get => _material ? _material : _default ??= new Material(Shader.Find("UI/Default")); set => _material = value; }
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        protected virtual void OnEnable() => SetVerticesDirty();
        public virtual void SetVerticesDirty() => Dirty.Add(this);
        // A plain quad over the rect, as uGUI's default.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform ? rectTransform.rect : default;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.up);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.one);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        // The canvas rebuild: each dirty graphic on an active object builds its mesh once.
        internal static void Rebuild()
        {
            if (Dirty.Count == 0) return;
            var list = Dirty.ToList();
            Dirty.Clear();
            foreach (var g in list)
                if (g && g.isActiveAndEnabled)
                    try { using var vh = new VertexHelper(); g.OnPopulateMesh(vh); }
                    catch (Exception e) { Debug.LogException(e); }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        private Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; SetVerticesDirty(); } }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public override Texture mainTexture => _sprite ? _sprite.texture : base.mainTexture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture ? texture : base.mainTexture;
    }

    public class Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
    }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
    }
    public class Outline : Shadow { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] private ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        [SerializeField] private ToggleEvent m_OnValueChanged = new();
        public ToggleEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Graphic graphic { get; set; }
        /// <summary>
        /// Changing isOn here only raises onValueChanged and leaves the graphic untouched, whereas
        /// Unity's Toggle fades the graphic in or out to match the new value.
        /// </summary>
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged?.Invoke(value); } }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) isOn = !isOn;
        }
    }
}
