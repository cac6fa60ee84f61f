// Stand-in for the Unity engine: only the members FBCross calls, enough to run its code outside Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    /// <summary>
    /// Values are held in memory for the life of the process.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static string GetString(string key)
        {
            return values.TryGetValue(key, out string value) ? value : string.Empty;
        }

        public static void SetString(string key, string value)
        {
            values[key] = value;
        }

        public static void DeleteKey(string key)
        {
            values.Remove(key);
        }

        public static void Save() { }
    }

    public class Object
    {
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.liveObjects.Remove(gameObject);
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> liveObjects = new List<GameObject>();

        readonly string name;
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            liveObjects.Add(this);
        }

        public static GameObject Find(string name)
        {
            return liveObjects.Find(o => o.name == name);
        }

        /// <summary>
        /// Creates the component on this object and runs its Awake, as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Invoke(component, "Awake");
            return component;
        }

        /// <summary>
        /// Calls the named method, public or not, on every component of this object that has it.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in components.ToArray())
            {
                Invoke(component, methodName, value);
            }
        }

        static void Invoke(Component component, string methodName, params object[] arguments)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }
}
