// Stand-in for Unity's UnityEngine.Transform (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp = Vector3.zero;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        protected Transform() { }

        /// <summary>
        /// Only this transform's own setters raise the flag; moving a parent does not flag its
        /// children, unlike Unity, which marks the moved hierarchy.
        /// </summary>
        public bool hasChanged { get; set; } = true;
        void Changed() => hasChanged = true;

        public Vector3 localPosition { get => lp; set { lp = value; Changed(); } }
        public Quaternion localRotation { get => lr; set { lr = value; Changed(); } }
        public Vector3 localScale { get => ls; set { ls = value; Changed(); } }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT == null ? lp : parentT.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(lp, lr, ls); return parentT == null ? m : parentT.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; Changed(); }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        public void Translate(Vector3 translation, Space relativeTo = Space.Self) =>
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo) =>
            position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            for (var a = p; a != null; a = a.parentT)
                if (a == this) { Debug.LogError("Cannot make a Transform a child of itself or of its own descendant"); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = go.activeInHierarchy;
            AttachRaw(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null) { var s = p.lossyScale; ls = new Vector3(Div(ws.x, s.x), Div(ws.y, s.y), Div(ws.z, s.z)); }
                else ls = ws;
            }
            Changed();
            if (was != go.activeInHierarchy) Engine.ActiveChanged(go, !was);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal void AttachRaw(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            if (p != null)
            {
                p.children.Add(this);
                foreach (var g in Engine.Subtree(go)) g.sceneHandle = p.go.sceneHandle;
            }
        }

        internal void CopyLocalFrom(Transform src) { lp = src.lp; lr = src.lr; ls = src.ls; }

        internal Transform ReplaceWith(Type type)
        {
            var n = (Transform)Activator.CreateInstance(type, true);
            n.go = go; n.CopyLocalFrom(this);
            n.parentT = parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = n;
            foreach (var c in children) { c.parentT = n; n.children.Add(c); }
            children.Clear();
            go.comps[go.comps.IndexOf(this)] = n;
            go.tr = n;
            destroyed = true;
            Engine.RegisterComponent(n);
            Engine.Wake(n);
            return n;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.parentT) if (t == parent) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : Engine.RootIndex(go);
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) { Engine.SetRootIndex(go, index); return; }
            var list = parentT.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
