// Stand-in for Unity's GameObject (UnityEngine): components, active state with OnEnable/OnDisable, tags, Find, SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal Transform tr;
        internal bool active = true;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Scene.All.Add(this);
            tr = (Transform)Scene.Create(this, typeof(Transform));
            Scene.Roots.Add(tr);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => tr;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; Scene.RefreshTree(this); }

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
            var c = Scene.Create(this, type);
            if (c is MonoBehaviour b) Scene.Refresh(b);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null);
        public void SendMessage(string methodName, object value)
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
            if (!found)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        static object Convert(object v, Type t)
        {
            if (v == null || t.IsInstanceOfType(v)) return v;
            if (v is string s && t.IsEnum) return Enum.Parse(t, s, true);
            if (v is IConvertible) return System.Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
            return v;
        }

        /// <summary>
        /// Only a whole name is compared against each object here, whereas Unity also accepts a
        /// slash-separated path such as "Parent/Child".
        /// </summary>
        public static GameObject Find(string name) => Scene.All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        /// <summary>
        /// A tag that is not defined gives an empty array in this stub, whereas Unity throws a
        /// UnityException.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Scene.All.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
    }
}
