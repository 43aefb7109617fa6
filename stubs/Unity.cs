// Stand-in for the Unity engine (UnityEngine and TMPro), which can't be had here. It is not the
// engine: only the members that the plug-in and the game's start call, working on plain objects.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Every component of every GameObject that hasn't been destroyed.</summary>
        internal static readonly List<Component> live = new List<Component>();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return live.OfType<T>().ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return live.OfType<T>().FirstOrDefault();
        }

        public static void Destroy(GameObject go)
        {
            // The components go at once; Unity destroys at the end of the frame, after which the
            // object compares equal to null, which never happens here.
            foreach (Component c in go.components) live.Remove(c);
            go.components.Clear();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>As in Unity, a MonoBehaviour's Awake runs as soon as it is added.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            live.Add(c);
            // Only Awake is run; Unity also calls Start before the first Update, which this stub
            // never does, so a test calls Start itself.
            if (c is MonoBehaviour)
            {
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (awake != null) awake.Invoke(c, null);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class Collider : Component
    {
        public Bounds bounds;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public bool Contains(Vector3 p)
        {
            return Math.Abs(p.x - center.x) <= size.x / 2 && Math.Abs(p.y - center.y) <= size.y / 2 && Math.Abs(p.z - center.z) <= size.z / 2;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>Seconds the tests skip ahead, so a wait needn't be sat through.</summary>
        internal static float skipped;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds + skipped;
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
