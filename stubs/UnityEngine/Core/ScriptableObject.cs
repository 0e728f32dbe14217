// Stand-in for Unity's ScriptableObject (UnityEngine): CreateInstance calls Awake and OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var s = (ScriptableObject)Activator.CreateInstance(type, true);
            Scene.Assets.Add(s);
            Scene.Call(s, "Awake");
            Scene.Call(s, "OnEnable");
            return s;
        }
    }
}
