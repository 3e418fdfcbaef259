// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent) (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> calls = new List<Delegate>();

        protected void AddCall(Delegate d) { if (d != null) calls.Add(d); }
        protected void RemoveCall(Delegate d) => calls.RemoveAll(c => c.Equals(d));
        protected Delegate[] Snapshot() => calls.ToArray();

        public void RemoveAllListeners() => calls.Clear();
        // Scenes here are built in code, so events carry no persistent (serialized) listeners.
        public int GetPersistentEventCount() => 0;
        /// <summary>
        /// With no persistent listeners every index is out of range, so this always throws.
        /// </summary>
        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke()
        {
            foreach (UnityAction a in Snapshot()) a();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in Snapshot()) a(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (UnityAction<T0, T1> a in Snapshot()) a(arg0, arg1);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (UnityAction<T0, T1, T2> a in Snapshot()) a(arg0, arg1, arg2);
        }
    }
}
