/*
 * Stand-in for the Unity engine, a host program that is not served. It holds only what the
 * plug-in, the stand-in game and the host call: Object with Unity's rule that a destroyed object
 * equals null and is false, GameObject.AddComponent as a plug-in loader uses it, MonoBehaviour
 * with its coroutines, Time, Vector3, and Frame.Step, with which the host runs one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!(bool)a && !(bool)b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value && this == value;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys the object; a behaviour stops its coroutines and gets OnDestroy, as in Unity.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            value.destroyed = true;
            if (value is MonoBehaviour behaviour) behaviour.Destroyed();
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Creates the component and runs its Awake, as Unity does when a loader adds a plug-in.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.Message("Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        public MonoBehaviour() { Live.Add(this); }

        /// <summary>
        /// Runs the routine to its first yield at once, as Unity does; Frame.Step resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Resume()) coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutine.Stop();
            coroutines.Remove(coroutine);
        }

        internal void Destroyed()
        {
            Live.Remove(this);
            foreach (var coroutine in coroutines) coroutine.Stop();
            coroutines.Clear();
            Message("OnDestroy");
        }

        internal void ResumeCoroutines()
        {
            foreach (var coroutine in coroutines.ToArray())
                if (!coroutine.Resume()) coroutines.Remove(coroutine);
        }

        /// <summary>
        /// Calls the behaviour's own Awake, Update or OnDestroy, public or not, as Unity's messages
        /// do. An exception is logged and the frame goes on.
        /// </summary>
        internal void Message(string name)
        {
            var method = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException error) { System.Console.Error.WriteLine(error.InnerException); }
        }
    }

    /// <summary>
    /// A running coroutine. Whatever a routine yields, it resumes on the next frame.
    /// </summary>
    public sealed class Coroutine
    {
        private IEnumerator routine;

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        /// <summary>
        /// Runs the routine to its next yield; false once it has ended, thrown or been stopped.
        /// </summary>
        internal bool Resume()
        {
            if (routine == null) return false;
            try { if (routine.MoveNext()) return true; }
            catch (Exception error) { System.Console.Error.WriteLine(error); }
            routine = null;
            return false;
        }

        internal void Stop() { routine = null; }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>
    /// The host's frame: Time moves on, every live behaviour's Update runs, then its coroutines.
    /// </summary>
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            foreach (var behaviour in MonoBehaviour.Live.ToArray()) if (behaviour) behaviour.Message("Update");
            foreach (var behaviour in MonoBehaviour.Live.ToArray()) if (behaviour) behaviour.ResumeCoroutines();
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
