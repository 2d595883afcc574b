/*
 * Stand-in for the Unity engine: only the members the mod and the game stand-in call. Objects live
 * in memory with no rendering; Destroy takes effect at once, and Instantiate copies a GameObject
 * with its components and children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null and tests false, as in the engine.
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object left, Object right) => left ? right ? ReferenceEquals(left, right) : false : !right;
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object value && this == value;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object value)
        {
            if (value is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                gameObject.Tear();
            }
            else if (value is Component component && component)
            {
                // Unity refuses to destroy a Transform and logs an error; here a Transform is
                // taken off its object like any other component.
                component.gameObject.Detach(component);
                component.destroyed = true;
                SendMessage(component, "OnDestroy");
            }
            else if (value) value.destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only a GameObject can be cloned here, and a component makes this cast throw, while
            // Unity's Instantiate also takes a component, clones its whole GameObject and returns
            // the matching component. The copies also get no Awake here, unlike Unity.
            GameObject copy = ((GameObject)(Object)original).Copy();
            copy.name += "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)(Object)copy;
        }

        /// <summary>Calls a message method such as Awake the way the engine does: private or public, on the type or a base.</summary>
        internal static void SendMessage(Component target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in types.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        private GameObject() { }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the object's enabled
        /// behaviours when its active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs at once even on an inactive object; Unity holds it back until the object
            // first becomes active.
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !active) return [];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform added) transform = added;
            components.Add(component);
        }

        internal void Detach(Component component) => components.Remove(component);

        internal void Tear()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Transform child in transform.children.ToList()) child.gameObject.Tear();
            foreach (Component component in components.ToList())
            {
                component.destroyed = true;
                SendMessage(component, "OnDestroy");
            }
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject { name = name, active = active };
            foreach (Component component in components) copy.Attach(component.CopyFor(copy));
            foreach (Transform child in transform.children) child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>A field-by-field copy owned by the given object; Instantiate uses it.</summary>
        internal virtual Component CopyFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored because nothing here has a position; when it is true,
        /// Unity adjusts local position, rotation and scale so the world ones stay.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Finds a child by name, or by a path of names separated by slashes.</summary>
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(child => child.name == part)) == null) return null;
            return found;
        }

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        /// <summary>
        /// A transform with no parent throws here, and GetSiblingIndex gives 0 for every root;
        /// Unity orders root objects within their scene.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this);
        }

        internal override Component CopyFor(GameObject owner)
        {
            Transform copy = (Transform)base.CopyFor(owner);
            copy.parentTransform = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        /// <summary>The size, from sizeDelta plus the stretch between the anchors, measured from the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect outer = parent is RectTransform owner ? owner.rect : default;
                float width = sizeDelta.x + (anchorMax.x - anchorMin.x) * outer.width;
                float height = sizeDelta.y + (anchorMax.y - anchorMin.y) * outer.height;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect outer = parent is RectTransform owner ? owner.rect : default;
            if (axis == Axis.Horizontal) sizeDelta.x = size - (anchorMax.x - anchorMin.x) * outer.width;
            else sizeDelta.y = size - (anchorMax.y - anchorMin.y) * outer.height;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(float scale, Vector2 v) => new Vector2(scale * v.x, scale * v.y);

        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public class Sprite : Object
    {
        public Sprite(string name) => this.name = name;
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The namespace holds the engine's input events; the mod names it but calls nothing in it.</summary>
    public interface IEventSystemHandler { }
}
