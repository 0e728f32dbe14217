// Stand-in for Unity's GameObject (UnityEngine): components, active state with OnEnable/OnDisable, tags, Find, SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool active = true;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Scene.All.Add(this);
            tr = (Transform)Scene.Create(this, typeof(Transform));
            Scene.Roots.Add(tr);
            foreach (var t in components) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => tr;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; Scene.RefreshTree(this); }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in r.types) if (t != null && GetComponent(t) == null) AddComponent(t);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(tr is RectTransform)) Scene.SwapToRect(this);
                return type.IsInstanceOfType(tr) ? tr : null;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            var c = Scene.Create(this, type);
            if (c is MonoBehaviour b) Scene.Refresh(b);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => comps.Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Scene.InChildren(this, includeInactive).SelectMany(g => g.comps).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Scene.InChildren(this, includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            EngineHost.EnsureContext();
            bool found = false;
            foreach (var c in comps.OfType<MonoBehaviour>().ToArray())
            {
                if (c.destroyed) continue;
                MethodInfo m = null;
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == methodName && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length == (value == null ? 0 : 1) ? 0 : 1).FirstOrDefault();
                if (m == null) continue;
                found = true;
                var ps = m.GetParameters();
                object[] args = ps.Length == 0 ? null : new[] { Convert(value, ps[0].ParameterType) };
                try { m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null); }
                catch (Exception e) { Debug.LogException(e, c); }
            }
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        static object Convert(object v, Type t)
        {
            if (v == null || t.IsInstanceOfType(v)) return v;
            if (v is string s && t.IsEnum) return Enum.Parse(t, s, true);
            if (v is IConvertible) return System.Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
            return v;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var r in Scene.Roots.ToArray())
                    if (r.name == parts[0] && r.gameObject.activeInHierarchy)
                    {
                        var t = parts.Length == 1 ? r : r.Find(string.Join("/", parts.Skip(1)));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return Scene.All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject[] FindGameObjectsWithTag(string tag) => Scene.All.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
        public static GameObject FindWithTag(string tag) => Scene.All.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
    }
}
