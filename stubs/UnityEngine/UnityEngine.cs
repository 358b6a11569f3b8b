// Stand-in for the Unity engine (UnityEngine.dll): only the members VaM LeanCore and the VaM stand-in call.
// PlayerLoop is the stand-in's own: the host calls it where Unity would call Awake, Update and OnDestroy.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();

        public Object()
        {
            // Every object made with new is registered here and stays findable until
            // PlayerLoop.Quit, whereas Unity's FindObjectsOfType returns only objects the engine
            // created itself, such as components added to a GameObject.
            lock (Live) Live.Add(this);
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            lock (Live) return Live.FindAll(type.IsInstanceOfType).ToArray();
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public static class PlayerLoop
    {
        public static void Awake(MonoBehaviour behaviour)
        {
            Send(behaviour, "Awake");
        }

        public static void Frame()
        {
            foreach (Object live in Object.FindObjectsOfType(typeof(MonoBehaviour)))
                Send(live, "Update");
        }

        public static void Quit()
        {
            foreach (Object live in Object.FindObjectsOfType(typeof(MonoBehaviour)))
                Send(live, "OnDestroy");
            lock (Object.Live) Object.Live.Clear();
        }

        private static void Send(Object target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method != null) method.Invoke(target, null);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)Clock.Elapsed.TotalSeconds; }
        }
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

        public override string ToString()
        {
            return "(" + x.ToString("F3") + ", " + y.ToString("F3") + ", " + z.ToString("F3") + ")";
        }
    }

    // Column-major, as Unity lays it out: element (row r, column c) is field m{r}{c}.
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public static Matrix4x4 identity
        {
            get { return new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f }; }
        }
    }
}
