// Stand-in for Unity's Component, Behaviour and MonoBehaviour (UnityEngine): lifecycle flags, coroutines, Invoke.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go = Scene.Constructing;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        internal override string GetName() => go?.name;
        internal override void SetName(string v) => go.name = v;
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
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
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Scene.Coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in Scene.Coroutines) if (c.owner == (object)this) c.done = true; }

        public void Invoke(string methodName, float time) => Scene.Invokes.Add(new Scene.Invocation { target = this, method = methodName, due = Time.time + time });
    }
}
