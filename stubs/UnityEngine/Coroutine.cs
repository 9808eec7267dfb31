// Stand-in for the Unity engine's coroutines and script messages (UnityEngine), not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Yielded like any IEnumerator: the routine waits while keepWaiting holds.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float m_Until;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
            // The end time is fixed here when the object is made, so setting waitTime later
            // changes nothing and the instance cannot be reused. Unity's own class starts its
            // clock on the first keepWaiting check and resets once the wait is over, so it can be
            // yielded again.
            m_Until = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal bool m_Done;
        // What the routine waits on: a frame, a time, the end of a frame, or another routine.
        int m_Frame;
        double m_Until = double.NegativeInfinity;
        int m_EndOfFrame = -1;
        Coroutine m_Inner;
        readonly List<Coroutine> m_Waiters = new List<Coroutine>();

        Coroutine()
        {
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { m_Owner = owner, m_Routine = routine };
            s_Running.Add(c);
            c.Step();
            return c;
        }

        internal void Stop()
        {
            m_Done = true;
            s_Running.Remove(this);
        }

        void Step()
        {
            object current;
            try
            {
                if (!m_Routine.MoveNext())
                {
                    Finish();
                    return;
                }
                current = m_Routine.Current;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish();
                return;
            }
            m_Frame = Time.frameCount;
            m_Until = double.NegativeInfinity;
            m_EndOfFrame = -1;
            m_Inner = null;
            if (current is WaitForSeconds w)
            {
                m_Until = Time.s_Time + w.m_Seconds;
            }
            else if (current is WaitForEndOfFrame)
            {
                m_EndOfFrame = HostLoop.s_InFrame ? Time.frameCount : Time.frameCount + 1;
            }
            else if (current is Coroutine inner)
            {
                WaitFor(inner);
            }
            else if (current is IEnumerator nested)
            {
                WaitFor(Start(m_Owner, nested));
            }
        }

        void WaitFor(Coroutine inner)
        {
            if (inner.m_Done)
            {
                return;
            }
            m_Inner = inner;
            inner.m_Waiters.Add(this);
        }

        // A finished routine wakes whatever waited on it straight away.
        void Finish()
        {
            Stop();
            foreach (Coroutine w in m_Waiters.ToArray())
            {
                if (!w.m_Done && w.m_Inner == this)
                {
                    w.m_Inner = null;
                    w.Step();
                }
            }
            m_Waiters.Clear();
        }

        // The pass after Update (endOfFrame false) or at the end of the frame (true).
        internal static void RunAll(bool endOfFrame)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done)
                {
                    continue;
                }
                if (c.m_Owner == null)
                {
                    c.Stop();
                    continue;
                }
                bool ready = endOfFrame
                    ? c.m_EndOfFrame >= 0 && Time.frameCount >= c.m_EndOfFrame
                    : c.m_EndOfFrame < 0 && c.m_Inner == null && Time.frameCount > c.m_Frame && Time.s_Time >= c.m_Until;
                if (ready)
                {
                    c.Step();
                }
            }
        }
    }

    // Finds script messages by name (private ones and base classes' too) and sends them.
    internal static class Messages
    {
        internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6;
        /// <summary>
        /// Only these seven messages are ever looked up, so FixedUpdate, OnGUI, collision, trigger
        /// and the other messages Unity sends are never called here.
        /// </summary>
        static readonly string[] s_Names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> s_Cache = new Dictionary<Type, MethodInfo[]>();

        internal static MethodInfo Find(Type type, int message)
        {
            if (!s_Cache.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = new MethodInfo[s_Names.Length];
                for (int i = 0; i < s_Names.Length; i++)
                {
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    {
                        methods[i] = t.GetMethod(s_Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (methods[i] != null)
                        {
                            break;
                        }
                    }
                }
                s_Cache[type] = methods;
            }
            return methods[message];
        }

        internal static bool Has(Object target, int message) => Find(target.GetType(), message) != null;

        // An exception is logged, as the engine does, and the caller carries on.
        internal static void Send(Object target, int message)
        {
            MethodInfo m = Find(target.GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb && message == Start)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
