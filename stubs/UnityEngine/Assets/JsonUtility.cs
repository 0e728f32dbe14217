// Stand-in for UnityEngine.JsonUtility (UnityEngine): Unity's field rules (public or [SerializeField] fields of [Serializable] types, no properties) through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new UnityFields(), ObjectCreationHandling = ObjectCreationHandling.Replace });

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            using var r = new JsonTextReader(new StringReader(json));
            return Serializer.Deserialize(r, type) ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
        }
        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return "";
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 }) Serializer.Serialize(w, obj);
            return sw.ToString();
        }

        sealed class UnityFields : DefaultContractResolver
        {
            static bool Serializable(Type t, bool inList = false)
            {
                if (t.IsArray) return !inList && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !inList && Serializable(t.GetGenericArguments()[0], true);
                if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
                // Fields holding a UnityEngine.Object are left out entirely here, whereas Unity's
                // JsonUtility writes them as instanceID entries.
                if (t.IsAbstract || t.IsInterface || typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.Namespace?.StartsWith("System") == true) return false;
                return t.IsDefined(typeof(SerializableAttribute), false) || t.IsValueType && t.Namespace == "UnityEngine";
            }

            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && !(t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t)); t = t.BaseType) chain.Insert(0, t);
                return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType))
                    .Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.PropertyName = member.Name; // Unity names a field by its own name, whatever Newtonsoft attributes say
                p.Readable = p.Writable = true;
                p.ValueProvider = new NullAsEmpty(p.ValueProvider, ((FieldInfo)member).FieldType);
                return p;
            }
        }

        sealed class NullAsEmpty : IValueProvider
        {
            readonly IValueProvider inner; readonly Type type;
            public NullAsEmpty(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public void SetValue(object target, object value) => inner.SetValue(target, value);
            public object GetValue(object target) => inner.GetValue(target) ?? (type == typeof(string) ? "" : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type));
        }
    }
}
