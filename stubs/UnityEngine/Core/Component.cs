// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enabledCalled, started;

        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);

        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => go.TryGetComponent(type, out component);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => go.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => go.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => go.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => go.GetComponentsInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (value == enabledField) return;
                enabledField = value;
                if (destroyed || go == null || !go.activeInHierarchy) return;
                if (value) Engine.Wake(this); else Engine.Sleep(this);
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledCalled;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Engine.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var e = m.Invoke(this, value == null ? null : new[] { value }) as IEnumerator;
            return e == null ? null : Engine.StartCoroutine(this, e, methodName);
        }
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutines(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(this, c => c.root == routine);
        public void StopCoroutine(string methodName) => Engine.StopCoroutines(this, c => c.methodName == methodName);
        public void StopAllCoroutines() => Engine.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvokes(this, methodName);
        public bool IsInvoking() => Engine.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
