// Stand-in for the Unity engine's object model (UnityEngine.dll), not the engine: game objects with a
// child tree and components, Awake once an object is active in the hierarchy, Instantiate as a deep
// copy of a tree, and a frame step that the host calls. Only what this project uses.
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
        public string name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // Copies the game object's tree with its components: fields that point into the tree, also inside
        // new arrays and lists, point at the copy; meshes, materials and clips are shared.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Every field is copied, private and non-serialized ones too, and the copy keeps the
            // original's name, unlike Unity, which copies serialized fields only and adds (Clone)
            // to the name.
            var root = original as GameObject ?? ((Component)(Object)original).gameObject;
            var originals = root.GetComponentsInChildren<Transform>(true).SelectMany(t => t.gameObject.components.Prepend<Object>(t.gameObject)).ToList();
            var map = originals.ToDictionary(item => (object)item, item => RuntimeHelpers.GetUninitializedObject(item.GetType()));
            foreach (var item in originals)
                for (var type = item.GetType(); type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(map[item], Map(field.GetValue(item), map));
            var copy = (GameObject)map[root];
            foreach (var component in copy.GetComponentsInChildren<Component>(true))
            {
                component.awake = false;
                if (component is MonoBehaviour)
                    Component.live.Add(component);
            }
            copy.transform.parent = null;
            copy.transform.SetParent(parent, false);
            copy.Wake();
            return (T)map[original];
        }

        private static object Map(object value, Dictionary<object, object> map)
        {
            if (value != null && map.TryGetValue(value, out var copy))
                return copy;
            if (value is Array array)
            {
                var list = (Array)array.Clone();
                for (var i = 0; i < list.Length; i++)
                    list.SetValue(Map(array.GetValue(i), map), i);
                return list;
            }
            if (value is IList items && value.GetType().IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in items)
                    list.Add(Map(item, map));
                return list;
            }
            return value;
        }

        // There are no scenes to unload here.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public Transform transform;
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            // Only Awake runs here; Unity would also call OnEnable or OnDisable, which this stub
            // never calls.
            Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour)
                Component.live.Add(component);
            Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform transform, bool includeInactive, List<T> found)
        {
            // Only activeSelf is tested, so an object still counts when an ancestor above the
            // starting object is inactive, unlike Unity, which tests activeInHierarchy.
            if (!includeInactive && !transform.gameObject.activeSelf)
                return;
            found.AddRange(transform.gameObject.components.OfType<T>());
            foreach (var child in transform.children)
                Collect(child, includeInactive, found);
        }

        // Runs Awake once on each component that is now active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy)
                return;
            foreach (var component in GetComponentsInChildren<Component>(false).Where(c => !c.awake))
            {
                component.awake = true;
                component.Call("Awake");
            }
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> live = new List<Component>();
        internal bool awake;
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        /// <summary>
        /// Assigning parent directly sets only this field and leaves both children lists unchanged,
        /// unlike Unity, where it reparents as SetParent does.
        /// </summary>
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        // The local pose is kept whatever worldPositionStays says.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = System.Numerics.Matrix4x4.CreateScale(localScale.N) *
                    System.Numerics.Matrix4x4.CreateFromQuaternion(localRotation.N) *
                    System.Numerics.Matrix4x4.CreateTranslation(localPosition.N);
                return new Matrix4x4(parent == null ? local : local * parent.localToWorldMatrix.m);
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                System.Numerics.Matrix4x4.Invert(localToWorldMatrix.m, out var inverse);
                return new Matrix4x4(inverse);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime;

        // The host's frame: Update on every enabled MonoBehaviour whose object is active in the hierarchy.
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in Component.live.ToArray().Cast<Behaviour>())
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    behaviour.Call("Update");
        }
    }
}
