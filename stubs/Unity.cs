// Stand-in for Unity (UnityEngine, UnityEngine.Events, UnityEngine.UI and TextMeshPro), which can't
// be had here. The engine is not rebuilt: objects, components, hierarchy and plain 2-D offsets for
// layout, with only the members that Deep Chest and its host call.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; } = "";

        // Unity's null rules: a destroyed object is false and equals null.
        public static implicit operator bool(Object? target) => target is not null && !target.destroyed;
        public static bool operator ==(Object? a, Object? b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        /// <summary>
        /// Reference equality only, so a destroyed object does not Equals null here, while Unity's
        /// Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here, marking the object and removing its components
        /// and children in the same call; Unity delays it until after the current Update loop.
        /// </summary>
        public static void Destroy(Object? target)
        {
            if (!target) return;
            target!.destroyed = true;
            target.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>
        /// Clones the object and its components as "name(Clone)"; each clone then wakes.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            // Only the root's components are copied, each by a shallow member copy, so children
            // are not cloned and other reference fields still point at the original's objects;
            // Unity clones the whole hierarchy and remaps references inside it, and does not wake
            // the components of an inactive clone.
            var clone = new GameObject(original.name + "(Clone)",
                original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            clone.SetActive(original.activeSelf);
            foreach (var component in original.components.Skip(1).Select(c => clone.Attach((Component)c.Copy())).ToList())
                GameObject.Send(component, "Awake");
            return clone;
        }

        /// <summary>
        /// Components of live, active objects only, so prefabs kept inactive are left out.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            live.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var component in components.Where(t => t != typeof(RectTransform)).Select(Create).ToList())
                Send(component, "Awake");
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent!.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also calls OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type type)
        {
            var component = Create(type);
            // Awake runs here even on an inactive object; Unity defers it until the object is
            // activated.
            Send(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>
        /// Calls the named method of every component that has one; the host runs a frame's
        /// "Update" this way.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray()) Send(component, methodName);
        }

        internal static void Send(Component component, string method)
        {
            if (component is MonoBehaviour)
                AccessTools.Method(component.GetType(), method, Type.EmptyTypes)?.Invoke(component, null);
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        private Component Create(Type type) => Attach((Component)Activator.CreateInstance(type)!);

        private protected override void OnDestroyed()
        {
            live.Remove(this);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (var component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node; node = node.parent!)
                if (node.gameObject.GetComponent<T>() is { } found) return found;
            return default!;
        }

        private protected override void OnDestroyed()
        {
            GameObject.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform? parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;

        public Transform? parent => parentTransform;
        public Vector3 position => (parentTransform ? parentTransform!.position : Vector3.zero) + localPosition;

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept, so the world position moves
        /// with the new parent, which Unity does only when the argument is false.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only direct children match, by exact name; Unity's Find also takes a slash-separated
        /// path.
        /// </summary>
        public Transform? Find(string childName) => children.FirstOrDefault(child => child.name == childName);
        /// <summary>
        /// Only the position offset applies here; Unity also applies rotation and scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => point + position;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    /// <summary>
    /// Anchors and offsets are kept as set; only the pivot, the size and the anchored position
    /// place the rect.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new(0.5f, 0.5f), sizeDelta, offsetMin, offsetMax;

        public Vector2 anchoredPosition { get => localPosition; set => localPosition = value; }
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new(x + width / 2f, y + height / 2f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        /// <summary>
        /// The host advances it.
        /// </summary>
        public static float unscaledTime { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction? calls;
        public void AddListener(UnityAction call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0>? calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class RectMask2D : MonoBehaviour { }

    public class Selectable : MonoBehaviour
    {
        public Graphic? targetGraphic;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new();
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content = null!;
        public RectTransform? viewport;
        public bool vertical = true;

        /// <summary>
        /// The stand-in has no inertia to stop.
        /// </summary>
        public void StopMovement() { }

        /// <summary>
        /// 1 shows the top of the content and 0 its bottom, as in Unity.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get => Scrollable > 0f ? 1f - content.anchoredPosition.y / Scrollable : 1f;
            set => content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * Scrollable);
        }

        private float Scrollable => content.rect.height - (viewport ? viewport! : (RectTransform)transform).rect.height;
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { Left }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset? font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool richText = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }

        private string value = "";
        public RectTransform? textViewport;
        public TMP_Text? textComponent;
        public Graphic? placeholder;
        public int characterLimit;
        public LineType lineType;
        public UnityEvent<string> onValueChanged = new();
        /// <summary>
        /// The host sets it, as a click into the box would.
        /// </summary>
        public bool isFocused { get; set; }

        public string text
        {
            get => value;
            set
            {
                string old = this.value;
                SetTextWithoutNotify(value);
                if (this.value != old) onValueChanged.Invoke(this.value);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = characterLimit > 0 && input.Length > characterLimit ? input[..characterLimit] : input;
            if (textComponent) textComponent!.text = value;
        }
    }
}
