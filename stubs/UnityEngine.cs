// Stand-in for the game's engine (UnityEngine): only the members that the plugins and the host
// program in example/ call. Objects live until destroyed; coroutines wait on a game clock that
// the host advances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.destroyed;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return live.OfType<T>().ToArray();
        }

        /// <summary>
        /// Destruction happens at once here: the object, and for a GameObject each of its
        /// components, turns false and drops out of FindObjectsOfType immediately, whereas Unity
        /// destroys at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.destroyed = true;
                live.Remove(obj);
                (obj as GameObject)?.components.ForEach(Destroy);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // As the engine does, the new component's Awake runs before AddComponent returns.
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            live.Add(component);
            componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault(component => component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        // Finds the named method, private ones too, and runs it as a coroutine on the game clock.
        public void StartCoroutine(string methodName, object value)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The coroutine keeps running after its object is destroyed, unlike Unity, which stops
            // a MonoBehaviour's coroutines when that MonoBehaviour is destroyed.
            Time.Resume((IEnumerator)method.Invoke(this, new[] { value }));
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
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

        public static Vector3 zero => new Vector3();

        /// <summary>
        /// Components are compared exactly here, unlike Unity, whose == on vectors and quaternions
        /// treats nearly equal values as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 vector && vector == this;

        public override int GetHashCode() => (x, y, z).GetHashCode();
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1 };

        public static bool operator ==(Quaternion a, Quaternion b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public override bool Equals(object other) => other is Quaternion quaternion && quaternion == this;

        public override int GetHashCode() => (x, y, z, w).GetHashCode();
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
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

    // The game clock. The host advances it; each coroutine resumes once its wait is over.
    public static class Time
    {
        private static readonly List<KeyValuePair<double, IEnumerator>> waiting = new List<KeyValuePair<double, IEnumerator>>();
        private static double now;

        public static void Advance(float seconds)
        {
            now += seconds;
            foreach (KeyValuePair<double, IEnumerator> entry in waiting.Where(entry => entry.Key <= now).ToList())
            {
                waiting.Remove(entry);
                Resume(entry.Value);
            }
        }

        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                waiting.Add(new KeyValuePair<double, IEnumerator>(now + ((routine.Current as WaitForSeconds)?.seconds ?? 0), routine));
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
    }
}
