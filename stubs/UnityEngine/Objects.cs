// Stand-in for the Unity engine (UnityEngine), not Unity itself: scene objects, components and the
// engine's loop, with only the members that the game's code, the example and the Firebase stand-in call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // a deep copy of a GameObject with its children and their components
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                EngineLoop.objects.Remove(go);
            }
        }

        internal virtual Object Copy() => (Object)MemberwiseClone();
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public readonly Transform transform;
        readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            EngineLoop.objects.Add(this);
        }

        public bool activeSelf => active;
        internal IEnumerable<MonoBehaviour> behaviours => components.OfType<MonoBehaviour>();

        public void SetActive(bool value)
        {
            if (active && !value)
                foreach (var behaviour in behaviours) EngineLoop.Call(behaviour, "OnDisable");
            active = value;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Awake runs at once, Start before the object's first frame
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.Call(behaviour, "Awake");
                EngineLoop.starting.Add(behaviour);
            }
            return component;
        }

        // calls the method of that name, of any visibility, on each behaviour of the object
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (var behaviour in behaviours)
            {
                var method = behaviour.GetType().GetMethod(methodName, EngineLoop.AnyInstance);
                if (method == null) continue;
                received = true;
                var args = method.GetParameters().Length == 0 ? null : new[] { value };
                method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Console.Error.WriteLine("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject FindGameObjectWithTag(string tag) =>
            EngineLoop.objects.FirstOrDefault(o => o.tag == tag && o.activeSelf);

        internal override Object Copy()
        {
            var copy = new GameObject(name) { tag = tag, active = active };
            foreach (var component in components)
            {
                var clone = (Component)component.Copy();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform)
                ((GameObject)child.gameObject.Copy()).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        Transform parent;
        readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        // "a/b/c", inactive children too
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (var part in path.Split('/'))
            {
                found = found.children.Find(child => child.gameObject.name == part);
                if (found == null) return null;
            }
            return found;
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }

        // over a copy, so that destroying children inside the loop is safe
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        // starts the IEnumerator method of that name: it runs to its first yield at once
        public void StartCoroutine(string methodName) =>
            EngineLoop.StartRoutine((IEnumerator)GetType().GetMethod(methodName, EngineLoop.AnyInstance).Invoke(this, null));

        public static void print(object message) => Console.WriteLine(message);
    }

    // The engine's loop: frames on a simulated clock, so that waits take no real time.
    public static class EngineLoop
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const double FrameTime = 1.0 / 60;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> starting = new List<MonoBehaviour>();
        static readonly List<(IEnumerator routine, double wake)> routines = new List<(IEnumerator, double)>();
        static double time;

        internal static void Call(MonoBehaviour behaviour, string methodName) =>
            behaviour.GetType().GetMethod(methodName, AnyInstance, Type.EmptyTypes)?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);

        // null resumes on the next frame, WaitForSeconds once its time has passed
        internal static void StartRoutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                routines.Add((routine, time + Math.Max(FrameTime, (routine.Current as WaitForSeconds)?.seconds ?? 0)));
        }

        // runs frames until no Start, coroutine or database request is left
        public static void RunUntilIdle()
        {
            while (starting.Count > 0 || routines.Count > 0)
            {
                foreach (var behaviour in starting.ToArray())
                {
                    starting.Remove(behaviour);
                    Call(behaviour, "Start");
                }
                if (routines.Count == 0) continue;
                time = routines.Min(r => r.wake);
                var due = routines.FindAll(r => r.wake <= time);
                routines.RemoveAll(r => r.wake <= time);
                foreach (var r in due) StartRoutine(r.routine);
            }
        }

        // ends the scene as Unity does on quit: OnDisable of every active behaviour
        public static void Quit()
        {
            foreach (var go in objects.ToArray())
                if (go.activeSelf)
                    foreach (var behaviour in go.behaviours) Call(behaviour, "OnDisable");
            NewScene();
        }

        public static void NewScene()
        {
            objects.Clear();
            starting.Clear();
            routines.Clear();
        }
    }
}
