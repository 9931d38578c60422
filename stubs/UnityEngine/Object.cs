/*
 * Stand-in for Unity's scene objects: Object (with its bool conversion), GameObject, Component,
 * Transform and MonoBehaviour. A GameObject holds its components; Destroy marks an object gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";

        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.m_components.Skip(1).ToList()) Destroy(c);
            }
            else if (o is Component c)
            {
                c.gameObject.m_components.Remove(c);
                c.InvokeMessage("OnDestroy");
                if (c is MonoBehaviour b) MonoBehaviour.s_live.Remove(b);
            }
            o.m_destroyed = true;
        }


        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = source.CloneInto(new GameObject(source.name + "(Clone)"), position, rotation);
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            return Instantiate(original, source.transform.position, source.transform.rotation);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        bool m_active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            s_all.RemoveAll(g => !g);
            s_all.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            m_active = value;
            if (activeInHierarchy) Wake();
        }

        /// <summary>Calls Awake once on each behaviour of this active object and its children, as Unity does on activation.</summary>
        void Wake()
        {
            foreach (var behaviour in m_components.OfType<MonoBehaviour>().Where(b => !b.m_awake).ToList())
            {
                behaviour.m_awake = true;
                behaviour.InvokeMessage("Awake");
            }
            foreach (var child in transform.m_children.ToList()) if (child.gameObject.m_active) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            component.name = name;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Add(behaviour);
                if (activeInHierarchy) Wake();
            }
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() =>
            m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => GetComponent<T>() is { } own && own is not null ? own : transform.parent != null ? transform.parent.gameObject.GetComponentInParent<T>() : default;

        /// <summary>A deep copy of this object's components (their fields copied) and children, put into target.</summary>
        internal GameObject CloneInto(GameObject target, Vector3 position, Quaternion rotation)
        {
            target.layer = layer;
            target.m_active = m_active;
            target.transform.position = position;
            target.transform.rotation = rotation;
            var map = new Dictionary<Component, Component>();
            foreach (var c in m_components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = target;
                copy.name = target.name;
                target.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (var (from, to) in map)
                for (var type = from.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsInitOnly) continue; // as in Unity, readonly fields are not copied: the copy keeps its own
                        var value = field.GetValue(from);
                        field.SetValue(to, value is Component ref1 && map.TryGetValue(ref1, out var mapped) ? mapped : value);
                    }
            foreach (var child in transform.m_children)
                child.gameObject.CloneInto(new GameObject(child.gameObject.name), child.position - transform.position + position, child.rotation).transform.SetParent(target.transform);
            MonoBehaviour.s_live.AddRange(map.Values.OfType<MonoBehaviour>());
            if (target.activeInHierarchy) target.Wake();
            return target;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent<T>();

        internal void InvokeMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new();
        internal bool m_awake;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }
}
