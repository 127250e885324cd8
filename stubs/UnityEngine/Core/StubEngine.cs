// Stand-in for the engine's player loop: messages, frames, coroutines, Invoke and simulated time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StubEngine
    {
        private static readonly Dictionary<string, MethodInfo> s_messages = new Dictionary<string, MethodInfo>();
        private static readonly List<Coroutine> s_routines = new List<Coroutine>();
        private static readonly List<Pending> s_invokes = new List<Pending>();
        private static readonly List<Object> s_doomed = new List<Object>();

        private sealed class Pending
        {
            public MonoBehaviour Owner;
            public string Method;
            public Action Act;
            public float Due;
            public float Repeat;
        }

        // Calls a message method (Awake, Update, ...) of any visibility, as the engine does.
        public static void Send(Component c, string message, object arg = null)
        {
            if (!(c is MonoBehaviour)) { return; }
            MethodInfo m = Message(c.GetType(), message);
            if (m == null) { return; }
            try
            {
                object r = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && message == "Start") { StartCoroutine((MonoBehaviour)c, e); }
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static MethodInfo Message(Type t, string message)
        {
            string key = t.AssemblyQualifiedName + ":" + message;
            if (s_messages.TryGetValue(key, out MethodInfo m)) { return m; }
            for (Type at = t; at != null && m == null; at = at.BaseType)
            {
                m = at.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == message && x.GetParameters().Length <= 1);
            }
            s_messages[key] = m;
            return m;
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.m_destroyed) { return; }
            if (!b.m_awake)
            {
                b.m_awake = true;
                Send(b, "Awake");
            }
            if (b.enabled && !b.m_destroyed) { Send(b, "OnEnable"); }
        }

        // One frame: Start for new behaviours, FixedUpdate, Update, coroutines, Invokes, LateUpdate, then the destroyed objects go.
        public static void Frame(float dt = 0.02f)
        {
            Time.Advance(dt);
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour b in live)
            {
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Send(b, "Start"); }
            }
            // FixedUpdate runs exactly once per Frame, whatever fixedDeltaTime is and even at
            // timeScale 0. Unity instead runs it zero or more times per frame, as scaled time
            // allows.
            foreach (MonoBehaviour b in live) { if (b.isActiveAndEnabled) { Send(b, "FixedUpdate"); } }
            foreach (MonoBehaviour b in live) { if (b.isActiveAndEnabled) { Send(b, "Update"); } }
            RunRoutines();
            RunInvokes();
            foreach (MonoBehaviour b in live) { if (b.isActiveAndEnabled) { Send(b, "LateUpdate"); } }
            // What Destroy marked this frame goes now, and what its OnDestroy marks goes with it.
            while (s_doomed.Count > 0)
            {
                Object[] doomed = s_doomed.ToArray();
                s_doomed.Clear();
                foreach (Object o in doomed) { Object.DestroyImmediate(o); }
            }
        }

        internal static void DestroyAtFrameEnd(Object o) { s_doomed.Add(o); }

        // Runs frames for this much simulated time.
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds; t += dt) { Frame(dt); }
        }

        private static List<MonoBehaviour> Live()
        {
            var live = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy) { continue; }
                foreach (Component c in go.m_components)
                {
                    if (c is MonoBehaviour b && b.m_awake) { live.Add(b); }
                }
            }
            return live;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            c.m_stack.Push(routine);
            s_routines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_routines)
            {
                if (c.m_owner == (object)owner && (routine == null || c.m_routine == routine)) { c.m_done = true; }
            }
        }

        private static void RunRoutines()
        {
            foreach (Coroutine c in s_routines.ToArray())
            {
                if (!c.m_done && Ready(c)) { Step(c); }
            }
            s_routines.RemoveAll(c => c.m_done);
        }

        private static bool Ready(Coroutine c)
        {
            object w = c.m_wait;
            if (w == null) { return true; }
            if (w is WaitForSeconds s) { return Time.time >= c.m_since + s.m_seconds; }
            if (w is WaitForSecondsRealtime r) { return Time.realtimeSinceStartup >= c.m_since + r.waitTime; }
            if (w is Coroutine inner) { return inner.m_done; }
            if (w is AsyncOperation op) { return op.isDone; }
            // WaitForEndOfFrame, WaitForFixedUpdate and other values fall through to here, so the
            // routine resumes on the next frame's coroutine pass after Update. Unity resumes these
            // at the end of the frame or after FixedUpdate.
            return true;
        }

        private static void Step(Coroutine c)
        {
            while (true)
            {
                if (!c.m_owner || c.m_stack.Count == 0) { c.m_done = true; return; }
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.m_done = true; return; }
                if (!more) { c.m_stack.Pop(); if (c.m_stack.Count == 0) { c.m_done = true; return; } continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.m_stack.Push(nested); continue; }
                c.m_wait = y;
                c.m_since = y is WaitForSecondsRealtime ? Time.realtimeSinceStartup : Time.time;
                return;
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_invokes.Add(new Pending { Owner = owner, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        // Runs an action after this much simulated time (delayed Destroy and the like).
        public static void After(float time, Action act)
        {
            s_invokes.Add(new Pending { Act = act, Due = Time.time + time, Repeat = -1f });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_invokes.RemoveAll(p => p.Owner == (object)owner && (method == null || p.Method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return s_invokes.Any(p => p.Owner == (object)owner && p.Method == method);
        }

        private static void RunInvokes()
        {
            foreach (Pending p in s_invokes.ToArray())
            {
                if (p.Due > Time.time) { continue; }
                if (p.Repeat > 0f) { p.Due += p.Repeat; } else { s_invokes.Remove(p); }
                if (p.Act != null) { p.Act(); continue; }
                if (!p.Owner) { s_invokes.Remove(p); continue; }
                if (p.Owner.isActiveAndEnabled || p.Repeat <= 0f) { Send(p.Owner, p.Method); }
            }
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_since;
        internal bool m_done;
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        private float m_until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) { m_until = Time.realtimeSinceStartup + waitTime; }
                if (Time.realtimeSinceStartup < m_until) { return true; }
                m_until = -1f;
                return false;
            }
        }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_pred;
        public WaitUntil(Func<bool> predicate) { m_pred = predicate; }
        public override bool keepWaiting { get { return !m_pred(); } }
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_pred;
        public WaitWhile(Func<bool> predicate) { m_pred = predicate; }
        public override bool keepWaiting { get { return m_pred(); } }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get { return isDone ? 1f : 0f; } }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 0.02f;
        /// <summary>
        /// Unlike Unity's wall-clock value, this follows the simulated unscaled time, so realtime
        /// waits advance only as Frame is called.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }
}
