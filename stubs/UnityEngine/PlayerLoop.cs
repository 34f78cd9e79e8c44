// Stand-in for Unity's frame loop, clock and coroutines. The host (example, tests) steps frames with
// PlayerLoop.Step; nothing sleeps. Frame order as in Unity: Start, Update, coroutines waiting on null or
// WaitForSeconds, LateUpdate, coroutines waiting on WaitForEndOfFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Time carries the simulated clock that Step advances before any message runs, and Coroutine
    /// keeps a stack of enumerators and what it last yielded, from which IsDue picks the pass that
    /// resumes it and Advance runs it to its next yield.
    /// </summary>
    public static class Time
    {
        internal static double s_time;
        public static float deltaTime { get; internal set; }
        public static float time { get { return (float)s_time; } }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal object m_waitingOn;
        internal double m_resumeAt;
        internal int m_yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }
    }

    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        internal static void Register(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
        }

        /// <summary>
        /// Runs one frame of the given length in simulated seconds.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.s_time += deltaTime;
            Time.frameCount++;
            s_behaviours.RemoveAll(b => b.m_destroyed);
            List<MonoBehaviour> live = s_behaviours.Where(b => b.isActiveAndEnabled).ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.m_started))
            {
                b.m_started = true;
                CallMessage(b, "Start");
            }
            foreach (MonoBehaviour b in live.Where(b => !b.m_destroyed))
            {
                CallMessage(b, "Update");
            }
            ResumeCoroutines(false);
            foreach (MonoBehaviour b in live.Where(b => !b.m_destroyed))
            {
                CallMessage(b, "LateUpdate");
            }
            ResumeCoroutines(true);
        }

        /// <summary>
        /// Runs frames of the given length until the given simulated time has passed.
        /// </summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += deltaTime)
            {
                Step(deltaTime);
            }
        }

        internal static void CallMessage(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(behaviour, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        // As in Unity, an exception in one message is logged and the frame goes on.
                        Debug.LogException(e.InnerException);
                    }
                    return;
                }
            }
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            var due = new List<Coroutine>();
            foreach (MonoBehaviour b in s_behaviours.ToList())
            {
                b.m_coroutines.RemoveAll(c => c.m_done);
                // Coroutines of an inactive GameObject are only skipped here and carry on once it
                // is active again, whereas Unity stops them for good when the GameObject is
                // deactivated.
                if (b.m_destroyed || !b.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Coroutine co in b.m_coroutines)
                {
                    if (IsDue(co, endOfFrame))
                    {
                        due.Add(co);
                    }
                }
            }
            foreach (Coroutine co in due)
            {
                if (!co.m_done)
                {
                    Advance(co);
                }
            }
        }

        private static bool IsDue(Coroutine co, bool endOfFrame)
        {
            switch (co.m_waitingOn)
            {
                case WaitForEndOfFrame _:
                    return endOfFrame;
                case WaitForSeconds _:
                    return !endOfFrame && Time.s_time >= co.m_resumeAt - 1e-6;
                case Coroutine inner:
                    return !endOfFrame && inner.m_done;
                default:
                    return !endOfFrame && Time.frameCount > co.m_yieldFrame;
            }
        }

        /// <summary>
        /// Runs the coroutine until its next yield, following nested enumerators.
        /// </summary>
        internal static void Advance(Coroutine co)
        {
            while (co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_done = true;
                    return;
                }
                if (co.m_done)
                {
                    return;
                }
                if (!more)
                {
                    co.m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                co.m_waitingOn = current;
                co.m_yieldFrame = Time.frameCount;
                if (current is WaitForSeconds wait)
                {
                    co.m_resumeAt = Time.s_time + wait.m_seconds;
                }
                return;
            }
            co.m_done = true;
        }
    }
}
