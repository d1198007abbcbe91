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

    // A running coroutine: a stack of iterators (nested IEnumerators run inside their parent) and what the top one waits for.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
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
        /// <summary>
        /// The base operation reports only 0 before completion and 1 after, with none of the
        /// partial progress Unity reports for its operations.
        /// </summary>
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
