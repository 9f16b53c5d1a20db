// Stand-in for Unity's scene objects: UnityEngine.Object (named, destroyable; a destroyed object
// compares equal to null), Component and GameObject (components, children, active state).
// Destroy acts at once rather than at the end of the frame. GameObject.Live and UnloadLevel are
// for the host: the live objects and the level unload.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private string m_Name = "";
        internal bool m_Destroyed;

        // A component shares its GameObject's name.
        public string name
        {
            get => this is Component c ? c.gameObject.name : m_Name;
            set
            {
                if (this is Component c) c.gameObject.name = value;
                else m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object? obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => m_Destroyed = true;

        // Keeps a root GameObject (or the one a component sits on) through level unloads.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject? go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null || go.m_Destroyed || go.transform.parent is not null) return;
            go.m_KeptOnLoad = true;
        }

        // A destroyed object equals null; two live objects are equal only when they are the same.
        public static bool operator ==(Object? x, Object? y)
        {
            if (x is null && y is null) return true;
            if (y is null) return x!.m_Destroyed;
            if (x is null) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object? x, Object? y) => !(x == y);

        public static implicit operator bool(Object? exists) => !(exists == null);

        public override bool Equals(object? other) => other is null ? m_Destroyed : ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public class Component : Object
    {
        internal GameObject m_GameObject = null!;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;

        public T? GetComponent<T>() where T : class => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => m_GameObject.GetComponents<T>();
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>(bool includeInactive = false) where T : class =>
            m_GameObject.GetComponentInParent<T>(includeInactive);

        // A component alone leaves its object; the Transform cannot be removed that way.
        internal override void DestroyNow()
        {
            if (this is Transform) return;
            m_Destroyed = true;
            m_GameObject.m_Components.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_Live = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_KeptOnLoad;
        private bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            s_Live.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform? t = transform; t is not null; t = t.parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value) => m_ActiveSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true)!;
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
        }

        public T? GetComponent<T>() where T : class
        {
            foreach (Component c in m_Components)
                if (c is T t) return t;
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var found = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        // Depth first, this object before its children; inactive objects only when asked.
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found, false);
            return found.ToArray();
        }

        private static bool Collect<T>(Transform t, bool includeInactive, List<T> found, bool firstOnly) where T : class
        {
            GameObject go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.m_Components)
            {
                if (c is T hit)
                {
                    found.Add(hit);
                    if (firstOnly) return true;
                }
            }
            for (int i = 0; i < t.childCount; i++)
                if (Collect(t.GetChild(i), includeInactive, found, firstOnly) && firstOnly) return true;
            return false;
        }

        // This object, then its parent, and so on up.
        public T? GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (Transform? t = transform; t is not null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T? hit = go.GetComponent<T>();
                if (hit is not null) return hit;
            }
            return null;
        }

        // Takes its children and its components with it.
        internal override void DestroyNow()
        {
            m_Destroyed = true;
            var children = new List<Transform>();
            for (int i = 0; i < transform.childCount; i++) children.Add(transform.GetChild(i));
            foreach (Transform child in children) child.gameObject.DestroyNow();
            foreach (Component c in m_Components) c.m_Destroyed = true;
            m_Components.Clear();
            transform.Detach();
            s_Live.Remove(this);
        }

        // For the host: every GameObject not yet destroyed, in the order they were made.
        public static IReadOnlyList<GameObject> Live => s_Live;

        // For the host at a level change: destroys every root object not kept, with its children.
        // Returns how many root objects went.
        public static int UnloadLevel()
        {
            var doomed = new List<GameObject>();
            foreach (GameObject go in s_Live)
                if (go.transform.parent is null && !go.m_KeptOnLoad) doomed.Add(go);
            foreach (GameObject go in doomed) Destroy(go);
            return doomed.Count;
        }
    }
}
