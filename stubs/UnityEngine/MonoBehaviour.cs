// Stand-in for the Unity engine: MonoBehaviour, coroutines and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Engine.s_coroutines.Add(c);
            Engine.Advance(c);
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Engine.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var c = StartCoroutine((IEnumerator)m.Invoke(this, value == null ? null : new[] { value }));
            if (c != null) c.m_methodName = methodName;
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Engine.s_coroutines.ToArray()) if (c.m_owner == this && c.m_routine == routine) c.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in Engine.s_coroutines.ToArray()) if (c.m_owner == this && c.m_methodName == methodName) c.Stop();
        }
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }

    // A running coroutine: a stack of iterators (nested IEnumerators run inside their parent) and what the top one waits for.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame;
        internal long m_waitStep;
        internal float m_waitUntil;
        internal bool m_done;
        internal readonly List<Coroutine> m_waiters = new List<Coroutine>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            if (m_done) return;
            m_done = true;
            m_stack.Clear();
            Engine.s_coroutines.Remove(this);
            foreach (Coroutine w in m_waiters.ToArray()) { w.m_wait = null; w.m_waitFrame = -1; w.m_waitStep = -1; }
            m_waiters.Clear();
        }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; }
        public virtual float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        protected void Complete()
        {
            if (isDone) return;
            isDone = true;
            completed?.Invoke(this);
        }
        // the engine's own progress on the operation, once a frame
        internal virtual void Step() { }
    }

    // Object.InstantiateAsync: the copy is built on the next frame's preloading step (progress 0.9) and lands then,
    // or on the first frame that allows it (allowSceneActivation); WaitForCompletion lands it at once.
    public partial class AsyncInstantiateOperation : AsyncOperation
    {
        public virtual void Cancel() { }
        public virtual void WaitForCompletion() { }
    }
    public partial class AsyncInstantiateOperation<T> : AsyncInstantiateOperation where T : Object
    {
        readonly Func<T> m_make;
        bool m_built;
        T[] m_result = Array.Empty<T>();

        internal AsyncInstantiateOperation(Func<T> make)
        {
            m_make = make;
            Engine.s_operations.Add(this);
        }
        public T[] Result => m_result;
        public override float progress => isDone ? 1f : (m_built ? 0.9f : 0f);
        public override void Cancel()
        {
            if (isDone) return;
            Engine.s_operations.Remove(this);
            Complete();
        }
        public override void WaitForCompletion() { if (!isDone) Finish(); }
        internal override void Step()
        {
            if (isDone) return;
            m_built = true;
            if (allowSceneActivation) Finish();
        }
        void Finish()
        {
            Engine.s_operations.Remove(this);
            try { m_result = new[] { m_make() }; }
            catch (Exception e) { Debug.LogException(e); }
            Complete();
        }
    }
}
