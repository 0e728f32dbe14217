// Stand-in for Unity's Component, Behaviour and MonoBehaviour (UnityEngine): lifecycle flags, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go = Scene.Constructing;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        internal override string GetName() => go?.name;
        internal override void SetName(string v) => go.name = v;
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void SendMessage(string methodName) => go.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => go.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => go.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => go.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (this is MonoBehaviour b && go != null) Scene.Refresh(b); }
        }
        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this, root = routine };
            c.stack.Push(routine);
            Scene.Coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Scene.Coroutines) if (c.owner == (object)this && c.root == routine) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Scene.Coroutines) if (c.owner == (object)this) c.done = true; }

        public void Invoke(string methodName, float time) => Scene.Invokes.Add(new Scene.Invocation { target = this, method = methodName, due = Time.time + time });
        public void CancelInvoke() { foreach (var i in Scene.Invokes) if (i.target == (object)this) i.cancelled = true; }
        public void CancelInvoke(string methodName) { foreach (var i in Scene.Invokes) if (i.target == (object)this && i.method == methodName) i.cancelled = true; }
        public bool IsInvoking() => Scene.Invokes.Any(i => i.target == (object)this && !i.cancelled);
        public bool IsInvoking(string methodName) => Scene.Invokes.Any(i => i.target == (object)this && !i.cancelled && i.method == methodName);
    }
}
