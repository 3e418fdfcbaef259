// Stand-in for Unity's coroutine and yield instruction types (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int yieldFrame;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1f;
                return false;
            }
        }
        public override void Reset() => until = -1f;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal string sceneName;
        internal LoadSceneMode sceneMode;
        Action<AsyncOperation> onCompleted;
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        /// <summary>
        /// The priority is stored, but nothing in this stub reads it: pending async loads run in
        /// the order they were requested. In Unity, priority orders queued async operations.
        /// </summary>
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else onCompleted += value; }
            remove { onCompleted -= value; }
        }
        internal void Complete()
        {
            var main = Engine.context.thread;
            if (main != null && System.Threading.Thread.CurrentThread != main) { Engine.context.Post(_ => Complete(), null); return; }
            if (isDone) return;
            isDone = true; progress = 1f;
            var c = onCompleted; onCompleted = null;
            try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static AsyncOperation Done() { var op = new AsyncOperation(); op.Complete(); return op; }
    }
}
