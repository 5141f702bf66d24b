// Stand-in for the Unity engine (UnityEngine): the members that the plugin and the other stand-ins
// call, with objects, components and messages as a single-threaded host needs them. No rendering,
// scenes or frames: the host sends Update itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name { get; set; }
        /// <summary>False for null or destroyed objects, as in Unity.</summary>
        public static implicit operator bool(Object value) { return value != null && !value.destroyed; }
        /// <summary>A component gets OnDestroy; a game object destroys each of its components.</summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject owner) foreach (var component in owner.components.ToArray()) Destroy(component);
            else GameObject.Invoke(value, "OnDestroy");
            value.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; }
        /// <summary>Creates the component and runs its Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            Invoke(component, "Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        /// <summary>Calls the method of that name, of any visibility, on each live component.</summary>
        public void SendMessage(string methodName) { foreach (var component in components.ToArray()) if (component) Invoke(component, methodName); }
        internal static void Invoke(object target, string methodName)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(target, null); return; }
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>Real seconds since the engine started.</summary>
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public sealed class Sprite : Object { }
}
