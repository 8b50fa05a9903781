// Stand-in for the Unity engine's object model (UnityEngine.Object, ScriptableObject, GameObject and
// components): just enough for the AI code to run headless. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Only a null reference is false here; in Unity an object that has been destroyed also
        /// converts to false.
        /// </summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Creates the asset as Unity's loading would: serialized fields of plain serializable
        /// classes and lists are never null.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject asset = (ScriptableObject)Activator.CreateInstance(type, true);
            // The asset is named after its type here, while Unity's CreateInstance leaves the name
            // empty.
            asset.name = type.Name;
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField));
                    Type ft = field.FieldType;
                    bool plain = ft.IsClass && !typeof(Object).IsAssignableFrom(ft) && ft != typeof(string) && !typeof(Delegate).IsAssignableFrom(ft)
                                 && (ft.IsDefined(typeof(SerializableAttribute)) || typeof(IList).IsAssignableFrom(ft))
                                 && ft.GetConstructor(Type.EmptyTypes) != null;
                    if (serialized && plain && field.GetValue(asset) == null)
                    {
                        field.SetValue(asset, Activator.CreateInstance(ft));
                    }
                }
            }
            return asset;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public IEnumerable<Component> Components => _components;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // No Awake or OnEnable runs here; Unity calls them on a MonoBehaviour added to an
            // active GameObject.
            Component component = (Component)Activator.CreateInstance(type, true);
            // The name is copied once, so renaming the GameObject later leaves its components'
            // names unchanged, while in Unity a component's name is always its GameObject's.
            component.name = name;
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.GetComponent<Transform>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Material : Object
    {
    }

    public class Renderer : Component
    {
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) => this.header = header;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}

namespace UnityEngine.Serialization
{
    // The AI code imports this namespace without using anything from it; a namespace exists in
    // another assembly only through a type.
    internal static class NamespaceMarker
    {
    }
}
