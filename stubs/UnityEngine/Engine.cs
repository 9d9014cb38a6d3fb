// Stand-in for Unity's player loop: the host drives frames with Engine.Step; each frame runs Start, FixedUpdate,
// Update, the coroutines and the Invokes of the active scripts, then the destroys that were asked for.
// Time, Application, Debug, Resources and the yield instructions live here too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps awake behaviours, live coroutines, pending invokes and deferred destroys in static
    /// lists that every scene in the process shares. Step is the only driver: it advances Time,
    /// calls the messages through a reflection cache keyed by type and name, then flushes destroys.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Behaviour> Scripts = new List<Behaviour>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<Object> ToDestroy = new List<Object>();
        private static readonly List<(MonoBehaviour who, string method, float at, float rate)> Invokes =
            new List<(MonoBehaviour, string, float, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame of dt seconds.
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            // realtimeSinceStartup advances by the frame's dt, not by wall-clock time as in Unity,
            // so WaitForSecondsRealtime counts simulated time here.
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            foreach (var b in Running()) if (!b.Started) { b.Started = true; Send(b, "Start"); }
            // FixedUpdate runs exactly once per Step, with fixedDeltaTime equal to dt, whereas
            // Unity runs it zero or more times per frame on its own fixed timestep.
            foreach (var b in Running()) Send(b, "FixedUpdate");
            foreach (var b in Running()) Send(b, "Update");
            foreach (var c in Routines.ToList()) c.Advance();
            Routines.RemoveAll(c => c.Done);
            RunInvokes();
            foreach (var o in ToDestroy.ToList()) Object.DestroyImmediate(o);
            ToDestroy.Clear();
        }

        // Runs frames until the given game time has passed.
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds; t += dt) Step(dt);
        }

        private static List<Behaviour> Running() =>
            Scripts.Where(b => !b.Destroyed && b.isActiveAndEnabled).ToList();

        internal static void Activate(GameObject go)
        {
            foreach (var g in go.Hierarchy().Where(g => g.activeInHierarchy).ToList())
                foreach (var b in g.Components.OfType<Behaviour>().ToList()) Wake(b);
        }

        internal static void Wake(Behaviour b)
        {
            if (b.Awoken) return;
            b.Awoken = true;
            Scripts.Add(b);
            Send(b, "Awake");
        }

        internal static void Sleep(Behaviour b, bool destroyed)
        {
            if (b.Awoken && destroyed) Send(b, "OnDestroy");
            Scripts.Remove(b);
            Routines.RemoveAll(c => c.Owner == b);
            Invokes.RemoveAll(i => i.who == b);
        }

        internal static void DestroyLater(Object o)
        {
            if (!ToDestroy.Contains(o)) ToDestroy.Add(o);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Routines.Add(c);
            c.Advance();
            return c;
        }

        internal static void Invoke(MonoBehaviour who, string method, float delay, float rate) =>
            Invokes.Add((who, method, Time.time + delay, rate));

        private static void RunInvokes()
        {
            for (int i = 0; i < Invokes.Count; i++)
            {
                var inv = Invokes[i];
                if (inv.at > Time.time || !inv.who.isActiveAndEnabled) continue;
                Invokes[i] = (inv.who, inv.method, inv.at + inv.rate, inv.rate);
                Send(inv.who, inv.method);
            }
        }

        // Calls a parameterless message on the most derived class that declares it.
        private static void Send(Behaviour b, string message)
        {
            var type = b.GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal bool Done;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _until, _realUntil;
        private Coroutine _waitFor;
        private int _frame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal void Advance()
        {
            if (Done || _frame == Time.frameCount) return;
            if (Owner.Destroyed || !Owner.gameObject.activeInHierarchy) { Done = true; return; }
            if (Time.time < _until || Time.realtimeSinceStartup < _realUntil || (_waitFor != null && !_waitFor.Done)) return;
            _frame = Time.frameCount;
            _waitFor = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator inner: _stack.Push(inner); continue;
                    case WaitForSeconds w: _until = Time.time + w.Seconds; return;
                    case WaitForSecondsRealtime w: _realUntil = Time.realtimeSinceStartup + w.Seconds; return;
                    case Coroutine c: _waitFor = c; return;
                    // WaitForEndOfFrame, null and any other yielded value resume on the next Step,
                    // since _frame blocks a second advance this frame; Unity resumes
                    // WaitForEndOfFrame at the end of the same frame.
                    default: return;
                }
            }
            Done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground;
        // Stand-in only: set by Quit, for the host to end its frame loop.
        public static bool QuitRequested { get; private set; }
        public static void Quit() => QuitRequested = true;
        internal static void Log(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public static class Debug
    {
        public static void LogException(Exception e) { Console.WriteLine(e); Application.Log(e.Message, e.StackTrace, LogType.Exception); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            typeof(T) == typeof(GameObject)
                ? GameObject.Live.OfType<T>().ToArray()
                : GameObject.Live.SelectMany(g => g.Components.OfType<T>()).ToArray();
    }
}
