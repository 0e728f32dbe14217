// Stand-in for Unity's scene and player loop internals (UnityEngine): object registry, lifecycle messages, frame phases, Destroy, Instantiate cloning.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Scene
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static readonly List<Transform> Roots = new List<Transform>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> Assets = new List<ScriptableObject>();
        internal static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> Invokes = new List<Invocation>();
        [ThreadStatic] internal static GameObject Constructing;
        internal class Invocation { internal MonoBehaviour target; internal string method; internal float due; }

        static readonly ConcurrentDictionary<(Type, string), MethodInfo> methods = new ConcurrentDictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Method(Type type, string name) => methods.GetOrAdd((type, name), k =>
        {
            for (var t = k.Item1; t != null; t = t.BaseType)
            {
                var m = t.GetMethod(k.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        });
        internal static void Call(Object target, string name)
        {
            var m = Method(target.GetType(), name);
            if (m == null) return;
            EngineHost.EnsureContext();
            try
            {
                var r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (r is IEnumerator e && target is MonoBehaviour b) b.StartCoroutine(e);
            }
            catch (Exception e) { Debug.LogException(e, target); }
        }

        internal static Component Create(GameObject go, Type type)
        {
            var prev = Constructing;
            Constructing = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Constructing = prev; }
            c.go = go;
            go.comps.Add(c);
            if (c is MonoBehaviour b) Behaviours.Add(b);
            return c;
        }
        internal static void SwapToRect(GameObject go)
        {
            var old = go.tr;
            var prev = Constructing;
            Constructing = go;
            var rt = new RectTransform();
            Constructing = prev;
            rt.go = go; rt.lp = old.lp; rt.lr = old.lr; rt.ls = old.ls; rt.par = old.par;
            rt.children.AddRange(old.children);
            foreach (var c in rt.children) c.par = rt;
            var sib = old.par == null ? Roots : old.par.children;
            sib[sib.IndexOf(old)] = rt;
            go.comps[0] = rt;
            go.tr = rt;
            old.destroyed = true;
        }

        internal static void Refresh(MonoBehaviour b)
        {
            if (b.destroyed) return;
            if (!b.awoken && b.go.activeInHierarchy) { b.awoken = true; Call(b, "Awake"); if (b.destroyed) return; }
            bool act = b.go.activeInHierarchy, want = act && b.awoken;
            if (want && !b.live) { b.live = true; Call(b, "OnEnable"); }
            else if (!want && b.live)
            {
                b.live = false;
                Call(b, "OnDisable");
                if (!act) b.StopAllCoroutines();
            }
        }
        internal static void RefreshTree(GameObject g)
        {
            foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour b) Refresh(b);
            foreach (var t in g.tr.children.ToArray()) RefreshTree(t.go);
        }
        internal static IEnumerable<GameObject> InChildren(GameObject g)
        {
            yield return g;
            foreach (var t in g.tr.children.ToArray()) foreach (var x in InChildren(t.go)) yield return x;
        }
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var r = new List<Object>();
            foreach (var g in All.ToArray())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) r.Add(g);
                foreach (var c in g.comps) if (type.IsInstanceOfType(c)) r.Add(c);
            }
            r.AddRange(Assets.Where(type.IsInstanceOfType));
            return r;
        }

        internal static void QueueDestroy(Object o, float t) => Pending.Add((o, Time.time + t));
        internal static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = Pending.Where(p => p.due <= Time.time).ToList();
                if (due.Count == 0) return;
                Pending.RemoveAll(p => p.due <= Time.time);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }
        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    var tree = InChildren(g).ToList();
                    var bs = tree.SelectMany(x => x.comps.OfType<MonoBehaviour>()).ToList();
                    foreach (var b in bs) if (b.live && !b.destroyed) { b.live = false; Call(b, "OnDisable"); }
                    foreach (var b in bs) if (b.awoken && !b.destroyed) Call(b, "OnDestroy");
                    if (!g.destroyed) (g.tr.par == null ? Roots : g.tr.par.children).Remove(g.tr);
                    foreach (var x in tree)
                    {
                        x.destroyed = true;
                        foreach (var c in x.comps) { c.destroyed = true; if (c is MonoBehaviour b) Behaviours.Remove(b); }
                        All.Remove(x);
                    }
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.live) { mb.live = false; Call(mb, "OnDisable"); }
                        if (mb.awoken) Call(mb, "OnDestroy");
                        Behaviours.Remove(mb);
                    }
                    c.go.comps.Remove(c);
                    c.destroyed = true;
                    break;
                case ScriptableObject s:
                    Call(s, "OnDisable");
                    Call(s, "OnDestroy");
                    Assets.Remove(s);
                    s.destroyed = true;
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }

        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject || original is Component)
            {
                var src = (original as GameObject) ?? ((Component)original).go;
                var root = Mirror(src, null, map);
                root.name = src.name + "(Clone)";
                foreach (var kv in map.ToArray())
                    if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map);
                if (worldStays) { root.tr.lp = src.tr.position; root.tr.lr = src.tr.rotation; root.tr.ls = src.tr.lossyScale; }
                if (parent != null) root.tr.SetParent(parent, worldStays);
                root.active = src.active;
                RefreshTree(root);
                return (Object)map[original];
            }
            var copy = original.CloneShallow();
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so)
            {
                map[original] = copy;
                CopyFields(original, copy, map);
                Assets.Add(so);
                Call(so, "Awake");
                Call(so, "OnEnable");
            }
            return copy;
        }
        static GameObject Mirror(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer, active = parent != null && src.active };
            if (parent != null) g.tr.Attach(parent);
            if (src.tr is RectTransform) SwapToRect(g);
            g.tr.lp = src.tr.lp; g.tr.lr = src.tr.lr; g.tr.ls = src.tr.ls;
            map[src] = g;
            map[src.tr] = g.tr;
            foreach (var c in src.comps.Skip(1)) map[c] = Create(g, c.GetType());
            foreach (var t in src.tr.children) Mirror(t.go, g.tr, map);
            return g;
        }
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            // Every instance field that is not readonly or NonSerialized is copied here, private
            // ones included, whereas Unity copies only serialized fields, so a private field
            // without SerializeField keeps its default value in a Unity clone.
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && f.GetValue(src) is var v && (v == null || v is string || v is Object || v is Array || v.GetType().IsValueType || IsList(v.GetType()) || IsSerializable(v.GetType())))
                        f.SetValue(dst, CloneValue(v, map));
        }
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool IsSerializable(Type t)
        {
            for (; t != null && !(t.Namespace ?? "").StartsWith("System"); t = t.BaseType) if (t.IsDefined(typeof(SerializableAttribute), false)) return true;
            return false;
        }
        static object CloneValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType || v is Delegate) return v;
            if (map.TryGetValue(v, out var m)) return m;
            if (v is Object) return v;
            var t = v.GetType();
            if (v is Array a && a.Rank == 1)
            {
                var c = (Array)a.Clone();
                map[v] = c;
                if (!t.GetElementType().IsValueType) for (int i = 0; i < c.Length; i++) c.SetValue(CloneValue(a.GetValue(i), map), i);
                return c;
            }
            if (IsList(t))
            {
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (var e in (IList)v) l.Add(CloneValue(e, map));
                return l;
            }
            // Here the map keeps one object shared when several fields refer to it, and a null
            // field stays null, whereas Unity's serializer gives each field its own copy and fills
            // a null field with a new instance unless SerializeReference is used.
            if (IsSerializable(t))
            {
                var c = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = c;
                for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                    foreach (var f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, CloneValue(f.GetValue(v), map));
                return c;
            }
            return v;
        }

        internal static void Frame()
        {
            while (true)
            {
                var todo = Behaviours.Where(b => b.live && !b.started).ToList();
                if (todo.Count == 0) break;
                foreach (var b in todo) if (b.live && !b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            }
            Each("Update");
            RunCoroutines();
            foreach (var i in Invokes.ToArray())
            {
                if (i.target.destroyed) { Invokes.Remove(i); continue; }
                if (Time.time < i.due) continue;
                Invokes.Remove(i);
                if (Method(i.target.GetType(), i.method) == null) Debug.LogError("Trying to Invoke method: " + i.target.GetType().Name + "." + i.method + " couldn't be called.");
                else Call(i.target, i.method);
            }
            EngineHost.Context.Drain();
            Each("LateUpdate");
            GUILayout.BeginPass();
            // OnGUI is called once per frame here, whereas Unity calls it several times per frame,
            // once for each GUI event such as layout and repaint.
            Each("OnGUI");
            GUILayout.PendingGuiClick = null;
            ProcessDestroys();
        }
        static void Each(string message)
        {
            foreach (var b in Behaviours.ToArray()) if (b.live && b.started && !b.destroyed) Call(b, message);
        }
        static void RunCoroutines()
        {
            foreach (var c in Coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed) { c.done = true; continue; }
                if (c.Ready()) c.Step();
            }
            Coroutines.RemoveAll(c => c.done);
        }

        internal static void Clear()
        {
            foreach (var t in Roots.ToArray()) DestroyNow(t.go);
            foreach (var s in Assets.ToArray()) DestroyNow(s);
            All.Clear(); Roots.Clear(); Behaviours.Clear(); Assets.Clear(); Pending.Clear(); Coroutines.Clear(); Invokes.Clear();
        }
    }
}
