// Turns one input line into what the user did: a bound button or slider (send), the inspector (set), keys, the mouse, pointer events, waiting, OnGUI panels, and what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Execute reads the first word as the verb and either calls EngineHost directly or resolves a
/// scene object and passes the remaining words to one of the private handlers. No state is kept
/// between lines, and any exception reaches the caller.
/// </summary>
public static class PlayerInput
{
    /// <summary>
    /// Returns the text the line produced, which is the gui list or a show tree, and also writes it
    /// to the console. Action lines return an empty string. A blank line leaves p empty, so p[0]
    /// throws; Program strips comments and skips blank lines before it calls this.
    /// </summary>
    public static string Execute(string line)
    {
        // Runs of spaces count as one separator, but tabs do not split words.
        string[] p = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string output = "";
        // Number(i) parses word i with the invariant culture, so "0.5" works under any locale. A
        // missing word throws IndexOutOfRangeException, and a malformed one throws
        // FormatException.
        float Number(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
        // Each key name is a KeyCode name, matched without case, so "key leftshift w" holds
        // LeftShift and W.
        if (p[0] == "key") EngineHost.HoldKeys(p.Skip(1).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray());
        else if (p[0] == "wait") EngineHost.RunFor(Number(1));
        else if (p[0] == "mouse" && p[1] == "scroll") EngineHost.MoveMouse(0f, 0f, Number(2));
        else if (p[0] == "mouse")
        {
            // Only "left" selects Mouse0, and any other word selects Mouse1. For example, "mouse
            // left 3 -2" holds Mouse0 and sets Mouse X to 3 and Mouse Y to -2.
            EngineHost.HoldKeys(p[1] == "left" ? KeyCode.Mouse0 : KeyCode.Mouse1);
            EngineHost.MoveMouse(Number(2), Number(3), 0f);
        }
        else if (p[0] == "gui" && p.Length > 1) EngineHost.ClickGuiButton(string.Join(" ", p.Skip(1)));
        else if (p[0] == "gui") output = string.Concat(GUILayout.Shown.Select(s => s + "\n"));
        else if (!new[] { "send", "set", "click", "enter", "exit", "show" }.Contains(p[0])) throw new ArgumentException("Unknown input line: " + line);
        else
        {
            // An object's name may hold spaces ("Main Camera"): the longest run of words that names one.
            int n = p.Length - 1;
            while (n > 1 && Lookup(string.Join(" ", p.Skip(1).Take(n))) == null) n--;
            // The search stops at one word, so an unknown name reaches Find alone and throws
            // KeyNotFoundException. In "set Main Camera Camera.fieldOfView 60", n tries 4 and 3
            // words, then matches at 2, which leaves rest = [Camera.fieldOfView, 60].
            GameObject go = Find(string.Join(" ", p.Skip(1).Take(n)));
            string[] rest = p.Skip(1 + n).ToArray();
            switch (p[0])
            {
                case "send": Send(go, rest[0], rest.Skip(1).ToArray()); break;
                // The value words are joined back with single spaces, so a text field can receive
                // several words.
                case "set": Set(go, rest[0], string.Join(" ", rest.Skip(1))); break;
                case "click": case "enter": case "exit": Pointer(p[0], go, rest); break;
                // Printing starts at depth 0 and goes at most three levels below the object.
                case "show": output = Show(go.transform, 0); break;
            }
        }
        if (output.Length > 0) Console.Write(output);
        return output;
    }

    /// <summary>
    /// The fallback scans every Transform, inactive ones included because of the true argument, so
    /// a hidden panel can still be named. If several objects share a name, the first one found
    /// wins.
    /// </summary>
    static GameObject Lookup(string name) => GameObject.Find(name) ?? UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

    static GameObject Find(string name) => Lookup(name) ?? throw new KeyNotFoundException("No object named " + name);

    static void Send(GameObject go, string method, string[] args)
    {
        // This takes the first MonoBehaviour whose type has an instance method of that name,
        // public or not. An overloaded name makes GetMethod throw AmbiguousMatchException.
        var (target, m) = go.GetComponents<MonoBehaviour>().Select(c => (c, c.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))).FirstOrDefault(x => x.Item2 != null);
        if (args.Length == 0 || m == null) { go.SendMessage(method); return; }
        // Word i is converted to parameter i's type. Passing more words than the method has
        // parameters throws IndexOutOfRangeException.
        object[] values = args.Select((a, i) => Convert(a, m.GetParameters()[i].ParameterType)).ToArray();
        // SendMessage carries at most one value, so two or more arguments call the method on the
        // found component by reflection.
        if (values.Length == 1) go.SendMessage(method, values[0]);
        else m.Invoke(target, values);
    }

    static void Set(GameObject go, string target, string value)
    {
        string[] t = target.Split('.');
        // The component is matched by its exact type name, and First throws if none matches. A
        // target with no dot skips both loops and sets nothing.
        Component c = go.GetComponents<Component>().First(x => x.GetType().Name == t[0]);
        object owner = c;
        var path = new List<(object owner, FieldInfo f, PropertyInfo pr)>();
        for (int i = 1; i < t.Length; i++)
        {
            Type type = owner.GetType();
            // Fields of any visibility are tried first, and only public properties come after
            // them. A name that is neither leaves both null, and the next line throws
            // NullReferenceException.
            FieldInfo f = type.GetField(t[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            PropertyInfo pr = f == null ? type.GetProperty(t[i]) : null;
            Type valueType = f?.FieldType ?? pr.PropertyType;
            // Every member except the last is recorded with its owner so that struct copies can be
            // written back. Owner holds a boxed copy, and the final SetValue changes that box.
            if (i < t.Length - 1) { path.Add((owner, f, pr)); owner = f != null ? f.GetValue(owner) : pr.GetValue(owner); continue; }
            object v = Convert(value, valueType);
            if (f != null) f.SetValue(owner, v); else pr.SetValue(owner, v);
        }
        // A struct on the way (a position's x) was a copy: write each one back into its owner.
        for (int j = path.Count - 1; j >= 0 && owner.GetType().IsValueType; j--)
        {
            // For "Transform.localPosition.x", x is set on the boxed Vector3, which is then stored
            // into the transform. The transform is a reference type, so the loop ends there.
            var (o, f, pr) = path[j];
            if (f != null) f.SetValue(o, owner); else pr.SetValue(o, owner);
            owner = o;
        }
    }

    static object Convert(string s, Type type)
    {
        if (type == typeof(string)) return s;
        if (type.IsEnum) return Enum.Parse(type, s, true);
        // "1,2,3" gives Vector3(1, 2, 3), and fewer than three parts throws
        // IndexOutOfRangeException.
        if (type == typeof(Vector3)) { var v = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray(); return new Vector3(v[0], v[1], v[2]); }
        // For a component type, this returns the named object's first component of that type, or
        // null if it has none.
        if (typeof(UnityEngine.Object).IsAssignableFrom(type)) { var go = Find(s); return type == typeof(GameObject) ? go : (object)go.GetComponent(type); }
        // ChangeType uses the invariant culture, so numbers must use '.' as the decimal point.
        // Booleans accept "true" or "False".
        return System.Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
    }

    static void Pointer(string kind, GameObject go, string[] mods)
    {
        // Any modifier other than "shift" maps to LeftControl.
        var held = mods.Select(m => m == "shift" ? KeyCode.LeftShift : KeyCode.LeftControl).ToArray();
        if (held.Length > 0) EngineHost.HoldKeys(held);
        // The event gets no EventSystem, and its position and button keep their defaults.
        var data = new PointerEventData(null);
        // Every MonoBehaviour on the object receives the call. No raycast or blocking check is
        // made.
        foreach (var c in go.GetComponents<MonoBehaviour>())
        {
            if (kind == "click" && c is IPointerClickHandler ch) ch.OnPointerClick(data);
            if (kind == "enter" && c is IPointerEnterHandler eh) eh.OnPointerEnter(data);
            if (kind == "exit" && c is IPointerExitHandler xh) xh.OnPointerExit(data);
        }
    }

    static string Show(Transform t, int depth)
    {
        var sb = new StringBuilder();
        var go = t.gameObject;
        sb.Append(new string(' ', depth * 2)).Append(go.name).Append(go.activeSelf ? "" : " (inactive)");
        // Only the x component of the scale is printed.
        if (t.localScale != Vector3.one) sb.Append(" scale=").Append(t.localScale.x.ToString(CultureInfo.InvariantCulture));
        if (t.position != Vector3.zero) sb.Append(" position=").Append(t.position.ToString());
        foreach (var c in go.GetComponents<Component>())
        {
            switch (c)
            {
                case TMP_InputField f: sb.Append(" input=\"").Append(f.text).Append('"'); break;
                case TMP_Text x: sb.Append(" text=\"").Append(x.text).Append('"'); break;
                case Button b: sb.Append(b.interactable ? " interactable" : " not-interactable"); break;
                case Slider s: sb.Append(" value=").Append(s.value.ToString(CultureInfo.InvariantCulture)); break;
                // The when guards make a component without an icon or texture add nothing to the
                // line.
                case Michsky.MUIP.ButtonManager m when m.buttonIcon != null: sb.Append(" icon=\"").Append(m.buttonIcon.name).Append('"'); break;
                case RawImage r when r.texture != null: sb.Append(" image=").Append(r.texture.width).Append('x').Append(r.texture.height); break;
            }
        }
        sb.Append('\n');
        // Depths 0 through 3 are printed, so deeper descendants are left out of the tree.
        if (depth < 3) foreach (Transform child in t) sb.Append(Show(child, depth + 1));
        return sb.ToString();
    }
}
