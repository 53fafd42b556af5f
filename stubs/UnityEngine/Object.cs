/*
 * Stand-in for the Unity engine's object model (UnityEngine.CoreModule): Object with the engine's
 * null rules, GameObject, Component, Transform, Behaviour and MonoBehaviour, whose messages the
 * engine calls by name. Not the engine: a plain in-memory replacement so that Pitchit runs outside
 * the game. Destroy takes effect at once. Engine.Step and Engine.Quit are this stand-in's own
 * entries (not engine API): they play the host's frame loop and its shutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string nameValue = "";
        /// <summary>A component shares its GameObject's name, as in the engine.</summary>
        public string name
        {
            get => this is Component c && c.gameObjectValue != null ? c.gameObjectValue.name : nameValue;
            set { if (this is Component c && c.gameObjectValue != null) c.gameObjectValue.name = value; else nameValue = value; }
        }
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? (bool)b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject g: g.DestroyTree(); break;
                // Destroying a Transform is ignored here without a word; Unity does not destroy it
                // either, but it logs an error.
                case Transform: break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: o.destroyed = true; break;
            }
        }

        /// <summary>Copies as the engine does: a GameObject with its children and components, whose
        /// fields are copied, references inside the copied tree remapped, and serialisable nested
        /// data (plain classes, arrays and lists of them) copied deeply; other objects are cloned.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject g) return (T)(Object)g.CloneTree(parent);
            // Only the component itself is copied member by member here, and the copy keeps the
            // original's game object. Unity's Instantiate of a component copies the component's
            // whole GameObject and returns the matching component on the new copy.
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            copy.CloneData();
            return copy;
        }

        /// <summary>Deepens a member-wise copy; overridden by objects that own arrays of data.</summary>
        protected virtual void CloneData() { }

        internal static object CopySerialized(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            Type t = value.GetType();
            if (value is Object || value is string || t.IsPrimitive || t.IsEnum || value is Delegate) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopySerialized(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list) copy.Add(CopySerialized(item, map));
                return copy;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false) && !t.IsValueType) return value;
            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(value, null);
            if (!t.IsValueType) map[value] = clone;
            CopyFields(clone, value, map);
            return clone;
        }

        internal static void CopyFields(object target, object source, Dictionary<object, object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly || !f.FieldType.IsValueType)
                        f.SetValue(target, CopySerialized(f.GetValue(source), map));
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = "" };
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObjectValue = this };
            components.Add(transform);
        }

        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            var before = Behaviours(true).Where(b => b.isActiveAndEnabled).ToList();
            activeSelfValue = value;
            if (value) foreach (var b in Behaviours(true)) b.Wake();
            else foreach (var b in before) b.Send("OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectValue = this;
            components.Add(c);
            if (c is MonoBehaviour m) { Engine.behaviours.Add(m); m.Wake(); }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour m)
            {
                if (m.isActiveAndEnabled) m.Send("OnDisable");
                if (m.awake) m.Send("OnDestroy");
                Engine.behaviours.Remove(m);
            }
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var b in Behaviours(true)) if (b.isActiveAndEnabled) b.Send("OnDisable");
            foreach (var b in Behaviours(true)) if (b.awake) b.Send("OnDestroy");
            if (transform.parent) transform.parent.children.Remove(transform);
            foreach (Transform t in transform.Tree())
            {
                foreach (var c in t.gameObject.components) { c.destroyed = true; if (c is MonoBehaviour m) Engine.behaviours.Remove(m); }
                t.gameObject.destroyed = true;
            }
        }

        IEnumerable<MonoBehaviour> Behaviours(bool children) =>
            (children ? transform.Tree() : new[] { transform }).SelectMany(t => t.gameObject.components.OfType<MonoBehaviour>()).ToList();

        internal GameObject CloneTree(Transform parent)
        {
            var map = new Dictionary<object, object>();
            var pairs = new List<(Component, Component)>();
            GameObject Shell(GameObject source, Transform under)
            {
                var copy = new GameObject(source.name) { layer = source.layer, activeSelfValue = source.activeSelfValue };
                map[source] = copy;
                map[source.transform] = copy.transform;
                copy.transform.localPosition = source.transform.localPosition;
                copy.transform.localRotation = source.transform.localRotation;
                copy.transform.localScale = source.transform.localScale;
                if (under) copy.transform.SetParent(under, false);
                foreach (var c in source.components.Where(c => !(c is Transform)))
                {
                    var k = (Component)Activator.CreateInstance(c.GetType(), true);
                    k.gameObjectValue = copy;
                    copy.components.Add(k);
                    map[c] = k;
                    pairs.Add((k, c));
                }
                foreach (var child in source.transform.children.ToList()) Shell(child.gameObject, copy.transform);
                return copy;
            }
            var root = Shell(this, parent);
            root.name = name + "(Clone)";
            foreach (var (copy, source) in pairs) CopyFields(copy, source, map);
            foreach (var (copy, _) in pairs) if (copy is MonoBehaviour m) Engine.behaviours.Add(m);
            foreach (var (copy, _) in pairs) if (copy is MonoBehaviour m) m.Wake();
            return root;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public T GetComponent<T>() => gameObjectValue.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found && (found as Object)) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentValue;

        /// <summary>Keeps the local position, rotation and scale under the new parent.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // Passing true throws here. Unity accepts it and adjusts the local values so that the
            // world position, rotation and scale stay the same.
            if (worldPositionStays) throw new NotSupportedException("the stand-in keeps local placement only");
            if (parentValue) parentValue.children.Remove(this);
            parentValue = p;
            if (p) p.children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix =>
            (parentValue ? parentValue.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parentValue ? parentValue.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, localScale) : localScale;
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t; t = t.parentValue) if (t == p) return true;
            return false;
        }
        internal IEnumerable<Transform> Tree()
        {
            yield return this;
            foreach (var c in children.ToList()) foreach (var t in c.Tree()) yield return t;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                bool was = isActiveAndEnabled;
                enabledValue = value;
                if (this is MonoBehaviour m)
                {
                    if (was && !isActiveAndEnabled) m.Send("OnDisable");
                    else if (!was && isActiveAndEnabled) m.Wake();
                }
            }
        }
        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        /// <summary>Calls Awake once the object is active, then OnEnable while enabled.</summary>
        internal void Wake()
        {
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (!awake) { awake = true; Send("Awake"); }
            if (enabled && !destroyed) Send("OnEnable");
        }

        /// <summary>Finds a message by name, private ones too, the way the engine does.</summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    /// <summary>Stand-in's own entry, not an engine API: plays the host's frame loop.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        /// <summary>One frame: advances Time and calls Update on every enabled behaviour.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            // Update is the only message sent each frame. Unlike Unity, no Start, LateUpdate or
            // FixedUpdate is ever called.
            foreach (var b in behaviours.ToList())
                if (b && b.isActiveAndEnabled) b.Send("Update");
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Quits as the engine does: OnApplicationQuit on every behaviour, then every root
        /// object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            foreach (var b in behaviours.ToList()) b.Send("OnApplicationQuit");
            foreach (var b in behaviours.ToList())
            {
                if (!b) continue;
                Transform root = b.transform;
                while (root.parent) root = root.parent;
                Object.Destroy(root.gameObject);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// This stub has no timeScale, so time and unscaledTime always advance by the same step. In
        /// Unity, scaled time follows Time.timeScale.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }
}
