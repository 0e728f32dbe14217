// Stand-in for UnityEngine.Material / Shader (UnityEngine): a plain record of the shader name and the values set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a shader in this stub, unlike Unity, where Find returns null for an
        /// unknown name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { name = shader?.name ?? ""; }
        public Material(Material source) { name = source.name; values = new Dictionary<string, object>(source.values); }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : new Color(1, 1, 1, 1);
        public void SetBuffer(string name, ComputeBuffer value) => values[name] = value;
    }
}
