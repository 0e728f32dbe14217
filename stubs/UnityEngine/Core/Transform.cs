// Stand-in for Unity's Transform and RectTransform (UnityEngine): hierarchy, local/world TRS, directions, point/vector transforms, hasChanged.
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace UnityEngine
{

    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform par;
        internal readonly List<Transform> children = new List<Transform>();
        public bool hasChanged { get; set; } = true;
        internal void Changed() { hasChanged = true; foreach (var c in children) c.Changed(); }

        public Transform parent { get => par; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, par)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot set parent: the new parent is a child of " + name); return; }
            Vector3 wp = position, wsc = lossyScale;
            Quaternion wr = rotation;
            bool wasActive = go.activeInHierarchy;
            Attach(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                var s = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(wsc.x, s.x), Div(wsc.y, s.y), Div(wsc.z, s.z));
            }
            Changed();
            if (wasActive != go.activeInHierarchy) Scene.RefreshTree(go);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        internal void Attach(Transform p) { (par == null ? Scene.Roots : par.children).Remove(this); par = p; (p == null ? Scene.Roots : p.children).Add(this); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.par) if (ReferenceEquals(t, p)) return true; return false; }

        public Vector3 localPosition { get => lp; set { lp = value; Changed(); } }
        public Quaternion localRotation { get => lr; set { lr = value; Changed(); } }
        public Vector3 localScale { get => ls; set { ls = value; Changed(); } }
        public Vector3 position
        {
            get => par == null ? lp : par.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => localPosition = par == null ? value : par.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => par == null ? lr : par.rotation * lr;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix => par == null ? Matrix4x4.TRS(lp, lr, ls) : par.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public int childCount => children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }
        /// <summary>
        /// Only the names of direct children are compared here, whereas Unity also follows a
        /// slash-separated path such as "Child/Grandchild".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public int GetSiblingIndex() => (par == null ? Scene.Roots : par.children).IndexOf(this);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    /// <summary>
    /// The class body is empty here, so it has none of the anchors, pivot, sizeDelta or rect that
    /// Unity's RectTransform provides.
    /// </summary>
    public sealed class RectTransform : Transform
    {
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
}
