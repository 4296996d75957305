// A stand-in for the Unity engine, not the engine: objects, components, the frame loop and
// coroutines, and the host-side state, with only the members the game's scripts and the start call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the loop: Frame runs one frame, Reset empties the scene.
    /// </summary>
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frame;

        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
            frame = 0;
            Time.time = 0f;
            Application.hasQuit = false;
        }

        // Start and Update on each active object that was there when the frame began, then the
        // coroutines; destroyed objects leave at the end of the frame.
        public static void Frame(float step)
        {
            frame++;
            Time.deltaTime = step;
            Time.time += step;

            foreach (GameObject go in objects.ToArray())
            {
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!go.activeSelf || go.destroyed) break;
                    if (!b.started)
                    {
                        b.started = true;
                        b.Call("Start");
                    }
                    b.Call("Update");
                }
            }

            foreach (Coroutine c in coroutines.ToArray()) c.Resume();
            coroutines.RemoveAll(c => c.done);
            objects.RemoveAll(o => o.destroyed);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Input
    {
        public static Vector3 mousePosition;
    }

    public static class Cursor
    {
        public static bool visible = true;
    }

    public static class Application
    {
        /// <summary>Set by Quit: the host's loop ends on it.</summary>
        public static bool hasQuit;

        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");

        public static void Quit()
        {
            hasQuit = true;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class Object
    {
        public string name;

        /// <summary>A copy of the object and each of its components, placed and active.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.localScale = original.transform.localScale;

            foreach (Component c in original.components)
            {
                if (!(c is Transform)) copy.Add((Component)c.MemberwiseClone());
            }

            return copy;
        }

        /// <summary>A game object leaves at the frame's end; an asset such as a material holds nothing here.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) gameObject.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return Host.objects.Where(o => o.activeSelf && !o.destroyed)
                .SelectMany(o => o.components.OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;

        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Add(new Transform());
            Host.objects.Add(this);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return Add(new T());
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    /// <summary>No parents: local and world position are the same.</summary>
    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Vector3 localPosition
        {
            get => position;
            set => position = value;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }

        /// <summary>Runs the routine at once up to its first yield, then once a frame as the yield asks.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            Host.coroutines.Add(c);
            c.Resume();
            return c;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// A routine and the routines it yields as plain IEnumerators, run nested. Null resumes on the
    /// next frame, WaitForSeconds once that much frame time has passed, a Coroutine once it is done.
    /// </summary>
    public class Coroutine
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        object wait;
        int yieldFrame;
        float resumeAt;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
            yieldFrame = -1;
        }

        internal void Resume()
        {
            if (wait is Coroutine c ? !c.done : Host.frame == yieldFrame || Time.time < resumeAt) return;

            while (routines.Count > 0)
            {
                IEnumerator top = routines.Peek();
                if (!top.MoveNext())
                {
                    routines.Pop();
                    continue;
                }

                wait = top.Current;
                if (wait is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                if (wait is Coroutine other && other.done) continue;

                yieldFrame = Host.frame;
                resumeAt = wait is WaitForSeconds w ? Time.time + w.seconds : 0f;
                return;
            }

            done = true;
        }
    }
}
