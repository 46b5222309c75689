// Stand-in for the Unity engine: objects, components, vectors, time, and the frame loop that runs
// Awake on active objects and Update on live behaviours. Not the engine: no rendering, no physics.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        /// <summary>
        /// Unity defers Destroy to the end of the current frame and calls OnDestroy. This stub acts
        /// at once and calls nothing: it deactivates a GameObject and marks it destroyed, or drops
        /// a component from its object's list.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.SetActive(false);
                go.m_destroyed = true;
            }
            else if (obj is Component c)
                c.gameObject.m_components.Remove(c);
        }

        /// <summary>
        /// Unity's DestroyImmediate also acts at once, so the two calls behave alike here.
        /// </summary>
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>A copy of the object with copies of its components, active, Awake run on each.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(false);
            copy.transform.position = position;
            foreach (Component c in original.m_components)
                if (!(c is Transform))
                    copy.m_components.Add(c.CopyTo(copy));
            copy.SetActive(true);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_destroyed;
        private bool m_active = true;
        /// <summary>Active objects in creation order: the frame loop updates these.</summary>
        internal static readonly List<GameObject> s_live = new List<GameObject>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_live.Add(this);
        }

        public Transform transform { get; }

        public void SetActive(bool active)
        {
            if (m_active == active || m_destroyed)
                return;
            m_active = active;
            if (!active)
            {
                s_live.Remove(this);
                return;
            }
            s_live.Add(this);
            foreach (Component c in m_components.ToArray())
                c.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (m_active)
                c.Wake();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
                if (c is T t)
                    return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        private bool m_awake;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal Component CopyTo(GameObject go)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = go;
            copy.m_awake = false;
            return copy;
        }

        internal void Wake()
        {
            if (m_awake)
                return;
            m_awake = true;
            PlayerLoop.Call(this, "Awake");
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component { }

    public sealed class Sprite : Object { }

    /// <summary>The engine's frame loop: Update on every behaviour of every active object.</summary>
    public static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Unity calls Update only on enabled behaviours. This stub has no enabled flag, so every
        /// MonoBehaviour of a live, undestroyed object gets Update on each frame.
        /// </summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (GameObject go in GameObject.s_live.ToArray())
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour && !go.m_destroyed)
                        Call(c, "Update");
        }

        /// <summary>Runs a message method (Awake, Update) declared on the component's class or a base class.</summary>
        public static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            try
            {
                m?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(method + " of " + type.Name + ": " + e.InnerException);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Time.time is read-only in Unity, but here it is a writable field.
        /// </summary>
        public static float time;
        public static float deltaTime;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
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

        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees about z, then x, then y, as the engine turns.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }
}
