// Stand-in for the Unity engine: the frame loop (player loop phases, script messages, coroutines, end-of-frame destroy) and Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    // The host's handle on the loop: each RunFrame advances Time by one frame (1/60 s, or the last frame's work time when
    // that is longer, as a vsync'd engine's frame lasts) and walks the current player loop once.
    public static partial class Engine
    {
        public const float FrameTime = 1f / 60f;

        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<AsyncOperation> s_operations = new List<AsyncOperation>();
        static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_messages = new Dictionary<(Type, string, int), MethodInfo>();
        // reused snapshots, so the loop itself makes no garbage each frame
        static readonly List<MonoBehaviour> s_scratch = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coScratch = new List<Coroutine>();
        static long s_step;
        static bool s_inFrame;

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) RunFrame();
        }

        public static void RunFrame()
        {
            if (s_inFrame) throw new InvalidOperationException("Engine.RunFrame called from inside a frame");
            s_inFrame = true;
            try
            {
                Time.BeginFrame();
                RunSystem(LowLevel.PlayerLoop.s_current);
            }
            finally { Time.EndFrame(); s_inFrame = false; }
        }

        static void RunSystem(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try { system.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (system.subSystemList != null)
                foreach (PlayerLoopSystem sub in system.subSystemList) RunSystem(sub);
        }

        // the engine's own steps, as the default player loop holds them
        internal static void StepOperations()
        {
            foreach (AsyncOperation op in s_operations.ToArray()) op.Step();
        }
        /// <summary>
        /// FixedUpdate runs exactly once per RunFrame here, whatever fixedDeltaTime and the frame's
        /// delta are, while Unity runs it zero or more times a frame to keep up with the elapsed
        /// game time.
        /// </summary>
        internal static void StepFixedUpdate()
        {
            RunStarts();
            Time.s_inFixedTimeStep = true;
            try { Broadcast("FixedUpdate"); }
            finally { Time.s_inFixedTimeStep = false; }
            ResumeCoroutines(typeof(WaitForFixedUpdate));
        }
        internal static void StepUpdate()
        {
            RunStarts();
            Broadcast("Update");
        }
        internal static void StepDelayed()
        {
            ResumeCoroutines(null);
        }
        internal static void StepLateUpdate() => Broadcast("LateUpdate");
        /// <summary>
        /// OnGUI is sent once per frame here, whereas Unity calls it several times a frame, for its
        /// layout and repaint events and for each input event.
        /// </summary>
        internal static void StepGUI() => Broadcast("OnGUI");
        internal static void StepEndOfFrame()
        {
            ResumeCoroutines(typeof(WaitForEndOfFrame));
            // what OnDestroy destroys in turn goes in the same frame
            for (int round = 0; round < 100; round++)
            {
                var due = s_destroyQueue.FindAll(d => d.Value <= Time.time);
                if (due.Count == 0) break;
                s_destroyQueue.RemoveAll(d => d.Value <= Time.time);
                foreach (KeyValuePair<Object, float> d in due) DestroyNow(d.Key);
            }
        }

        // ----- script messages -----
        internal static MethodInfo FindMethod(Type type, string name, int parameters)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name, parameters), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == name && m.GetParameters().Length == parameters && !m.IsAbstract && !m.ContainsGenericParameters) { found = m; break; }
                    if (found != null) break;
                }
                s_messages[(type, name, parameters)] = found;
                return found;
            }
        }

        internal static object Send(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMethod(mb.GetType(), message, 0);
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            return null;
        }

        static void Broadcast(string message)
        {
            s_step++;
            s_scratch.Clear();
            s_scratch.AddRange(s_behaviours);
            foreach (MonoBehaviour mb in s_scratch)
                if (mb.m_started && mb.isActiveAndEnabled) Send(mb, message);
            s_scratch.Clear();
        }

        static void RunStarts()
        {
            s_scratch.Clear();
            s_scratch.AddRange(s_behaviours);
            foreach (MonoBehaviour mb in s_scratch)
            {
                if (mb.m_started || !mb.m_awoken || !mb.isActiveAndEnabled) continue;
                mb.m_started = true;
                if (Send(mb, "Start") is IEnumerator routine && mb.isActiveAndEnabled) mb.StartCoroutine(routine);
            }
            s_scratch.Clear();
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.m_awoken) return;
            mb.m_awoken = true;
            Send(mb, "Awake");
            if (mb.isActiveAndEnabled) Send(mb, "OnEnable");
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            s_behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy && !Cloning.s_building) Awaken(mb);
        }

        // Awake (first time) or OnEnable / OnDisable for the behaviours whose game object turned active or inactive
        internal static void HierarchyActivityChanged(GameObject go, bool active)
        {
            foreach (MonoBehaviour mb in ChangedBehaviours(go, true).ToArray())
            {
                if (!Object.IsAlive(mb)) continue;
                if (active)
                {
                    if (!mb.m_awoken) Awaken(mb);
                    else if (mb.enabled) Send(mb, "OnEnable");
                }
                else
                {
                    if (mb.m_awoken && mb.enabled) Send(mb, "OnDisable");
                    StopCoroutines(mb);
                }
            }
        }
        static List<MonoBehaviour> ChangedBehaviours(GameObject go, bool root, List<MonoBehaviour> into = null)
        {
            into = into ?? new List<MonoBehaviour>();
            if (!root && !go.activeSelf) return into;
            foreach (Component c in go.m_components) if (c is MonoBehaviour mb) into.Add(mb);
            foreach (Transform child in go.m_transform.m_children) ChangedBehaviours(child.m_gameObject, false, into);
            return into;
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (Cloning.s_building || !(b is MonoBehaviour mb) || !Object.IsAlive(b) || b.m_gameObject == null || !b.m_gameObject.activeInHierarchy) return;
            if (!mb.m_awoken) { Awaken(mb); return; }
            Send(mb, enabled ? "OnEnable" : "OnDisable");
        }

        // ----- destroy -----
        internal static void QueueDestroy(Object obj, float delay) => s_destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>(go.SelfAndDescendants(true));
                bool wasActive = go.activeInHierarchy;
                if (wasActive)
                    foreach (MonoBehaviour mb in ChangedBehaviours(go, true))
                        if (mb.m_awoken && mb.enabled) Send(mb, "OnDisable");
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.m_components.ToArray())
                    {
                        if (c is MonoBehaviour mb) Release(mb);
                        c.OnEngineDestroy();
                    }
                    g.OnEngineDestroy();
                }
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (obj is MonoBehaviour b)
            {
                if (b.m_awoken && b.isActiveAndEnabled) Send(b, "OnDisable");
                Release(b);
            }
            obj.OnEngineDestroy();
        }

        static void Release(MonoBehaviour mb)
        {
            if (mb.m_awoken) Send(mb, "OnDestroy");
            StopCoroutines(mb);
            s_behaviours.Remove(mb);
        }

        // ----- coroutines and invokes -----
        static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (Coroutine c in s_coroutines.ToArray()) if (c.m_owner == mb) c.Stop();
        }

        internal static void Advance(Coroutine c)
        {
            while (!c.m_done)
            {
                if (c.m_stack.Count == 0) { Finish(c); return; }
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_owner);
                    Finish(c);
                    return;
                }
                if (c.m_done) return;
                if (!more) { c.m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.m_stack.Push(nested); continue; }
                if (y is Coroutine other)
                {
                    if (other.m_done) continue;
                    c.m_wait = other;
                    other.m_waiters.Add(c);
                    return;
                }
                c.m_wait = y;
                c.m_waitFrame = Time.frameCount;
                c.m_waitStep = s_step;
                if (y is WaitForSeconds ws) c.m_waitUntil = Time.time + ws.m_Seconds;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.m_done = true;
            c.m_stack.Clear();
            s_coroutines.Remove(c);
            Coroutine[] waiters = c.m_waiters.ToArray();
            c.m_waiters.Clear();
            foreach (Coroutine w in waiters) if (!w.m_done) { w.m_wait = null; Advance(w); }
        }

        // resume the coroutines whose wait is over at this point of the frame (kind: null for the point after Update)
        static void ResumeCoroutines(Type kind)
        {
            long step = ++s_step;
            s_coScratch.Clear();
            s_coScratch.AddRange(s_coroutines);
            foreach (Coroutine c in s_coScratch)
            {
                if (c.m_done) continue;
                if (!Object.IsAlive(c.m_owner) || !c.m_owner.m_gameObject.activeInHierarchy) { c.Stop(); continue; }
                object w = c.m_wait;
                if (w is Coroutine) continue;
                bool ready;
                if (kind == null)
                {
                    if (w is WaitForEndOfFrame || w is WaitForFixedUpdate) ready = false;
                    else if (w is WaitForSeconds) ready = Time.frameCount > c.m_waitFrame && Time.time >= c.m_waitUntil;
                    else if (w is AsyncOperation op) ready = op.isDone && Time.frameCount > c.m_waitFrame;
                    else ready = Time.frameCount > c.m_waitFrame;
                }
                else ready = w != null && w.GetType() == kind && step > c.m_waitStep;
                if (ready) { c.m_wait = null; Advance(c); }
            }
            s_coScratch.Clear();
        }
    }

    public partial class Time
    {
        static int s_frameCount;
        static double s_time, s_unscaledTime;
        static float s_deltaTime, s_unscaledDeltaTime;
        // the wall time of the frame's work: runs from a frame's start to its end (the host's time between frames is no frame's)
        static readonly Stopwatch s_sinceFrame = new Stopwatch();
        internal static bool s_inFixedTimeStep;

        internal static void BeginFrame()
        {
            s_frameCount++;
            s_unscaledDeltaTime = (float)Math.Max(Engine.FrameTime, s_sinceFrame.Elapsed.TotalSeconds);
            s_deltaTime = Math.Min(s_unscaledDeltaTime * timeScale, maximumDeltaTime);
            s_unscaledTime += s_unscaledDeltaTime;
            s_time += s_deltaTime;
            s_sinceFrame.Restart();
        }
        internal static void EndFrame() => s_sinceFrame.Stop();

        public static int frameCount => s_frameCount;
        /// <summary>
        /// Inside FixedUpdate this still gives the frame's time, where Unity's Time.time gives the
        /// fixed-step time.
        /// </summary>
        public static float time => (float)s_time;
        public static float deltaTime => s_inFixedTimeStep ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        /// <summary>
        /// Starts at 1/60 s here, while the default fixed timestep of a Unity project is 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = Engine.FrameTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static bool inFixedTimeStep => s_inFixedTimeStep;
        // the loop's time at the frame start plus the wall time of this frame's work so far
        public static double realtimeSinceStartupAsDouble => s_unscaledTime + s_sinceFrame.Elapsed.TotalSeconds;
        /// <summary>
        /// Between RunFrame calls this value stands still, while Unity's realtimeSinceStartup
        /// follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
    }
}

namespace UnityEngine.LowLevel
{
    public partial struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
        public override string ToString() => type?.Name;

        internal PlayerLoopSystem Copy()
        {
            PlayerLoopSystem c = this;
            if (subSystemList != null)
            {
                c.subSystemList = new PlayerLoopSystem[subSystemList.Length];
                for (int i = 0; i < subSystemList.Length; i++) c.subSystemList[i] = subSystemList[i].Copy();
            }
            return c;
        }
    }

    public partial class PlayerLoop
    {
        internal static PlayerLoopSystem s_current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_current.Copy();
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_current = loop.Copy();

        static PlayerLoopSystem Step(Type type, PlayerLoopSystem.UpdateFunction fn) => new PlayerLoopSystem { type = type, updateDelegate = fn };
        static PlayerLoopSystem Phase(Type type, params PlayerLoopSystem[] subs) => new PlayerLoopSystem { type = type, subSystemList = subs };

        /// <summary>
        /// The default loop here has only these script steps under the phase types, and
        /// Initialization and PreUpdate are empty. Unity's default loop holds many more engine
        /// subsystems, so code that searches this loop for any other step type finds none.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(UnityEngine.PlayerLoop.Initialization)),
                Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate),
                    Step(typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdatePreloading), Engine.StepOperations)),
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate),
                    Step(typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), Engine.StepFixedUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.Update),
                    Step(typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), Engine.StepUpdate),
                    Step(typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate), Engine.StepDelayed)),
                Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                    Step(typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), Engine.StepLateUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                    Step(typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases), Engine.StepGUI),
                    Step(typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Engine.StepEndOfFrame)),
            }
        };
    }
}

namespace UnityEngine.PlayerLoop
{
    public partial struct Initialization { }
    public partial struct EarlyUpdate { public partial struct UpdatePreloading { } }
    public partial struct FixedUpdate { public partial struct ScriptRunBehaviourFixedUpdate { } }
    public partial struct PreUpdate { }
    public partial struct Update
    {
        public partial struct ScriptRunBehaviourUpdate { }
        public partial struct ScriptRunDelayedDynamicFrameRate { }
    }
    public partial struct PreLateUpdate { public partial struct ScriptRunBehaviourLateUpdate { } }
    public partial struct PostLateUpdate
    {
        public partial struct PlayerUpdateCanvases { }
        public partial struct FinishFrameRendering { }
    }
}
