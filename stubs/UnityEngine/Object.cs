// Stand-in for the Unity engine (not the engine): the object model that the scripts use. Object with the
// engine's null semantics, GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform and
// ScriptableObject. EngineLoop.cs drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Destroyed at the end of the frame, or once t seconds of game time have passed.</summary>
        public static void Destroy(Object obj, float t = 0f) { if (obj is not null) EngineLoop.ScheduleDestroy(obj, t); }
        /// <summary>There are no scene loads here, so every object stays anyway.</summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T Instantiate<T>(T original) where T : Object => EngineLoop.Clone(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => EngineLoop.Clone(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            EngineLoop.Clone(original, null, (position, rotation));
        /// <summary>Components of objects active in the hierarchy, in creation order.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            EngineLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            !destroyed && activeSelf && (transform.parentField is null || transform.parentField.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object") : this(name, false) { }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) EngineLoop.HierarchyActivated(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // AddComponent<RectTransform>() turns the object's Transform into a RectTransform.
            if (type == typeof(RectTransform)) { MakeRect(); return transform; }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is EventSystems.UIBehaviour && c is not EventSystems.EventSystem) MakeRect();
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }

        private void MakeRect()
        {
            if (transform is RectTransform) return;
            var rt = new RectTransform { gameObject = this };
            rt.TakeOver(transform);
            components[components.IndexOf(transform)] = rt;
            transform = rt;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name) => EngineLoop.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (includeInactive || gameObject.activeInHierarchy)
            {
                var own = gameObject.GetComponent<T>();
                if (own != null) return own;
            }
            foreach (Transform child in transform)
            {
                var found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parentField)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (awoken && !destroyed && gameObject.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform parentField;
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent => parentField;
        // Plain hierarchy: a parent's position carries over, its rotation and scale do not.
        public Vector3 position
        {
            get => parentField is null ? localPosition : parentField.position + localPosition;
            set => localPosition = parentField is null ? value : value - parentField.position;
        }
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        /// <summary>The direct child of that name.</summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var world = position;
            bool was = gameObject.activeInHierarchy;
            Detach();
            parentField = p;
            p?._children.Add(this);
            if (worldPositionStays) position = world;
            if (was != gameObject.activeInHierarchy) EngineLoop.HierarchyActivated(gameObject, !was);
        }

        internal void Detach()
        {
            parentField?._children.Remove(this);
            parentField = null;
        }

        internal void TakeOver(Transform old)
        {
            (localPosition, localRotation, localScale, parentField) = (old.localPosition, old.localRotation, old.localScale, old.parentField);
            if (parentField is not null) parentField._children[parentField._children.IndexOf(old)] = this;
            _children.AddRange(old._children);
            foreach (var c in _children) c.parentField = this;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, sizeDelta;
        /// <summary>Nothing is laid out here: the rect is the size that was set.</summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the instance and sends no Awake or OnEnable, unlike Unity,
        /// which calls both when it creates a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
