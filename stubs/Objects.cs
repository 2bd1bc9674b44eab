// Stand-in for the engine's object model (headless, no engine available): Object with deferred
// Destroy and engine-style null checks, GameObject with components and active state, Component,
// Behaviour, MonoBehaviour with coroutines, the inspector attributes, and Instantiate's cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextId;
        internal int InstanceId { get; } = ++s_NextId;
        private string m_Name = "";
        /// <summary>Destroy was called: no more messages; the object goes at the end of the frame.</summary>
        internal bool DestroyRequested { get; set; }
        /// <summary>Really destroyed: compares equal to null from now on.</summary>
        internal bool Destroyed { get; set; }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public static T Instantiate<T>(T original) where T : Object => Cloner.Instantiate(original, null);

        /// <summary>Clones a GameObject hierarchy (or a component's) under parent, keeping local poses.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Instantiate(original, parent);

        /// <summary>Destroys at the end of the frame; messages stop at once.</summary>
        public static void Destroy(Object obj) => EngineHost.RequestDestroy(obj);

        private static bool IsNull(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Equality is plain reference identity, so a destroyed object's Equals(null) gives false
        /// here. In Unity, Equals on a destroyed object reports it equal to null, just as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => InstanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        /// <summary>All components, the transform first.</summary>
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        /// <summary>Set by EngineHost.MakePrefab on a prefab asset and its children.</summary>
        internal bool m_IsPrefab;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true, false)
        {
        }

        internal GameObject(string name, bool intoScene, bool rectTransform)
        {
            this.name = name;
            m_Transform = rectTransform ? new RectTransform() : new Transform();
            m_Transform.Owner = this;
            m_Components.Add(m_Transform);
            if (intoScene)
            {
                m_Transform.AttachTo(null);
            }
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.Owner.m_ActiveSelf || t.Owner.m_IsPrefab)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Active in the hierarchy of the running scene and not being destroyed.</summary>
        internal bool IsLive => !DestroyRequested && activeInHierarchy;

        internal bool InPrefab
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (t.Owner.m_IsPrefab)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }
            bool wasLive = IsLive;
            m_ActiveSelf = value;
            bool isLive = IsLive;
            if (!wasLive && isLive)
            {
                EngineHost.Activated(this);
            }
            else if (wasLive && !isLive)
            {
                EngineHost.Deactivated(this);
            }
        }

        /// <summary>The only generic AddComponent without parameters (found by reflection in src).</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType))
            {
                throw new ArgumentException("AddComponent needs a Component type, not " + componentType);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                {
                    UseRectTransform();
                }
                return componentType.IsInstanceOfType(m_Transform) ? m_Transform : null;
            }
            if (componentType.IsAbstract)
            {
                throw new ArgumentException("Cannot add the abstract component " + componentType);
            }
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            component.Owner = this;
            m_Components.Add(component);
            if (!InPrefab)
            {
                EngineHost.Register(component);
                if (component is MonoBehaviour behaviour && behaviour.enabled && IsLive)
                {
                    EngineHost.SendOnEnable(behaviour);
                }
            }
            return component;
        }

        /// <summary>Swaps the plain transform for a RectTransform, keeping pose, parent and children.</summary>
        private void UseRectTransform()
        {
            Transform old = m_Transform;
            var rect = new RectTransform
            {
                Owner = this,
                m_LocalPosition = old.m_LocalPosition,
                m_LocalRotation = old.m_LocalRotation,
                m_LocalScale = old.m_LocalScale,
                m_Parent = old.m_Parent,
            };
            if (old.m_Parent != null)
            {
                List<Transform> siblings = old.m_Parent.m_Children;
                siblings[siblings.IndexOf(old)] = rect;
            }
            else if (old.m_RootNode != null)
            {
                rect.m_RootNode = old.m_RootNode;
                rect.m_RootNode.Value = rect;
                old.m_RootNode = null;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = rect;
            }
            rect.m_Children.AddRange(old.m_Children);
            old.m_Children.Clear();
            old.m_Parent = null;
            old.Destroyed = true;
            m_Components[0] = rect;
            m_Transform = rect;
        }

        /// <summary>First component of type T (subclasses and interfaces match), or null.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T match)
                {
                    return match;
                }
            }
            return default;
        }

        /// <summary>This object first, then its children depth first, inactive ones included.</summary>
        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            // Children are searched whether they are active or not, and so is this object. Unity's
            // GetComponentInChildren without arguments skips components on inactive GameObjects.
            foreach (Transform child in m_Transform.m_Children)
            {
                T found = child.Owner.GetComponentInChildren<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>This object first, then its parents up to the root.</summary>
        public T GetComponentInParent<T>()
        {
            // No object on the way up is skipped for being inactive. Unity's GetComponentInParent
            // without arguments ignores components on inactive GameObjects.
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                T found = t.Owner.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner { get; set; }

        public GameObject gameObject => Owner;
        public Transform transform => Owner.m_Transform;

        public override string name
        {
            get => Owner.name;
            set => Owner.name = value;
        }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        /// <summary>Enabling a behaviour on an active object sends it OnEnable.</summary>
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                // Turning enabled off sends nothing in this stub. Unity sends OnDisable when a
                // behaviour on an active object is disabled.
                if (value && this is MonoBehaviour behaviour && !DestroyRequested && Owner != null && Owner.IsLive)
                {
                    EngineHost.SendOnEnable(behaviour);
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started { get; set; }
        internal List<Coroutine> Coroutines { get; } = new List<Coroutine>();
        internal Action FixedUpdateCall { get; set; }
        internal Action UpdateCall { get; set; }

        /// <summary>Runs the routine at once up to its first yield, then resumes it from the frame loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);

        public void StopAllCoroutines() => EngineHost.StopCoroutines(this);
    }

    /// <summary>Handle of a running coroutine: a stack of IEnumerators, the innermost on top.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_Behaviour;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_WaitsForFixedUpdate;
        internal long m_YieldFrame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner)
        {
            m_Behaviour = owner;
        }
    }

    /// <summary>Yielded by a coroutine to resume after the next frame's FixedUpdate.</summary>
    public sealed class WaitForFixedUpdate
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    /// <summary>
    /// Instantiate: new components through their parameterless constructors, then the public and
    /// [SerializeField] fields copied, references into the cloned hierarchy pointed at the clones.
    /// </summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original switch
            {
                GameObject go => go,
                Component c => c.Owner,
                null => throw new ArgumentException("The Object you want to instantiate is null."),
                _ => throw new NotSupportedException("Only GameObjects and Components can be instantiated headless."),
            };
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Object, Object)>();
            GameObject root = CloneTree(source, map, pairs);
            foreach ((Object from, Object to) in pairs)
            {
                foreach (FieldInfo field in CopiedFields(from.GetType()))
                {
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
            root.m_Transform.AttachTo(parent);
            EngineHost.Adopt(root);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Object, Object)> pairs)
        {
            // Each clone keeps its source's name, the root included. Unity gives the root clone
            // its source's name with "(Clone)" appended.
            var clone = new GameObject(source.name, false, source.m_Transform is RectTransform)
            {
                m_ActiveSelf = source.m_ActiveSelf,
            };
            map[source] = clone;
            map[source.m_Transform] = clone.m_Transform;
            pairs.Add((source.m_Transform, clone.m_Transform));
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.Destroyed)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Owner = clone;
                clone.m_Components.Add(copy);
                map[component] = copy;
                pairs.Add((component, copy));
            }
            foreach (Transform child in source.m_Transform.m_Children)
            {
                GameObject childClone = CloneTree(child.Owner, map, pairs);
                childClone.m_Transform.m_Parent = clone.m_Transform;
                clone.m_Transform.m_Children.Add(childClone.m_Transform);
            }
            return clone;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out Object clone) ? clone : obj;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        newArray.SetValue(Remap(array.GetValue(i), map), i);
                    }
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(Remap(item, map));
                    }
                    return newList;
                default:
                    // Instances of [Serializable] classes are returned as they are, so the clone's
                    // field shares the source's object. Unity's Instantiate copies such fields by
                    // value, giving the clone its own instance.
                    return value;
            }
        }

        private static FieldInfo[] CopiedFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsCopied(f.FieldType))
                    {
                        fields.Add(f);
                    }
                }
            }
            return s_Fields[type] = fields.ToArray();
        }

        /// <summary>Value types, strings, engine objects, and arrays or lists of them; no events or delegates.</summary>
        private static bool IsCopied(Type t)
        {
            // UnityEvent fields are not copied here, so the clone keeps its own freshly
            // constructed value. Unity serializes UnityEvent fields, so their persistent listeners
            // are carried into the clone.
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(Events.UnityEventBase).IsAssignableFrom(t))
            {
                return false;
            }
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsCopied(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsCopied(t.GetGenericArguments()[0]);
            }
            return t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        }
    }
}
