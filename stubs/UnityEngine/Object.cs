// Stand-in for the Unity engine (UnityEngine.dll): objects, GameObjects, components and MonoBehaviours
// with the engine rules the plugins rely on. Not the engine: nothing is rendered and the clock is
// simulated by PlayerLoop.Step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value; } }

        private static bool IsNull(Object obj)
        {
            return (object)obj == null || obj.m_destroyed;
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        /// <summary>
        /// Gives the bare name, while Unity's ToString adds the type in parentheses after the name.
        /// </summary>
        public override string ToString()
        {
            return name;
        }

        internal virtual void OnDestroyInternal()
        {
            m_destroyed = true;
        }

        /// <summary>
        /// Unlike Unity, which destroys the object at the end of the current frame, this stub
        /// destroys it at once, so it tests false straight after the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        /// <summary>
        /// The delay is ignored and the object is destroyed at once, whereas Unity waits that many
        /// seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay)
        {
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                obj.OnDestroyInternal();
            }
        }

        /// <summary>
        /// Empty in this stub, while Unity keeps the target alive across scene loads; the stub's
        /// LoadScene destroys nothing anyway.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.s_all.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_components).OfType<T>().Where(c => c).ToArray();
        }

        /// <summary>
        /// Clones a GameObject, or the GameObject of a component, with a shallow copy of every
        /// component's fields; the clone's Awake runs after the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original is Component comp ? comp.gameObject : original as GameObject;
            GameObject clone = CloneGameObject(source, null);
            if (original is GameObject)
            {
                return clone as T;
            }
            return clone.GetComponent(original.GetType()) as T;
        }

        private static GameObject CloneGameObject(GameObject source, Transform parent)
        {
            var clone = new GameObject(source.name);
            clone.m_activeSelf = source.m_activeSelf;
            var awaken = new List<MonoBehaviour>();
            foreach (Component c in source.m_components)
            {
                if (c is Transform t)
                {
                    clone.transform.position = t.position;
                    clone.transform.rotation = t.rotation;
                    continue;
                }
                Component copy = clone.AddComponentNoAwake(c.GetType());
                for (Type type = c.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Fields declared on engine base classes, such as enabled, are skipped, so
                        // a cloned behaviour always starts enabled, whereas Unity copies the
                        // enabled state.
                        if (type.Assembly == typeof(Object).Assembly && type != c.GetType())
                        {
                            continue;
                        }
                        // Values are copied as they are, so references to objects inside the
                        // source hierarchy still point at the source, while Unity remaps them to
                        // the matching cloned objects.
                        field.SetValue(copy, field.GetValue(c));
                    }
                }
                if (copy is MonoBehaviour mb)
                {
                    awaken.Add(mb);
                }
            }
            if (parent != null)
            {
                clone.transform.SetParent(parent);
            }
            foreach (Transform child in source.transform.m_children.ToList())
            {
                CloneGameObject(child.gameObject, clone.transform);
            }
            foreach (MonoBehaviour mb in awaken)
            {
                mb.InternalAwake();
            }
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dying;
        private readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            s_all.Add(this);
            m_transform = (Transform)AddComponentNoAwake(typeof(Transform));
        }

        public Transform transform { get { return m_transform; } }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get { return m_activeSelf && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable and runs any Awake it
        /// held back.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// As in Unity, the new component's Awake runs before AddComponent returns.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = AddComponentNoAwake(type);
            // Awake runs here even on an inactive GameObject, while Unity waits until the
            // GameObject is activated.
            if (c is MonoBehaviour mb)
            {
                mb.InternalAwake();
            }
            return c;
        }

        internal Component AddComponentNoAwake(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public Component GetComponent(Type type)
        {
            return m_components.FirstOrDefault(type.IsInstanceOfType);
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf)
            {
                return;
            }
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        internal override void OnDestroyInternal()
        {
            m_dying = true;
            foreach (Transform child in m_transform.m_children.ToList())
            {
                child.gameObject.OnDestroyInternal();
            }
            foreach (Component c in m_components.ToList())
            {
                c.OnDestroyInternal();
            }
            m_transform.SetParent(null);
            s_all.Remove(this);
            base.OnDestroyInternal();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal override void OnDestroyInternal()
        {
            // A GameObject keeps its Transform while it lives.
            if (this is Transform && !m_gameObject.m_dying)
            {
                return;
            }
            m_gameObject.m_components.Remove(this);
            base.OnDestroyInternal();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it sends no OnEnable or OnDisable, unlike Unity's
        /// property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        /// <summary>
        /// A plain field that does not follow the parent, so moving a parent leaves its children in
        /// place, unlike Unity's world position.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Transform parent { get { return m_parent; } }

        public void SetParent(Transform newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        internal void InternalAwake()
        {
            PlayerLoop.Register(this);
            PlayerLoop.CallMessage(this, "Awake");
        }

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            PlayerLoop.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.m_done = true;
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_coroutines)
            {
                co.m_done = true;
            }
        }

        /// <summary>
        /// Calls the named method of this behaviour after the given simulated time.
        /// </summary>
        public void Invoke(string methodName, float time)
        {
            // The delayed call runs as a coroutine here, so StopAllCoroutines cancels it; in Unity
            // only CancelInvoke or destroying the behaviour does.
            StartCoroutine(InvokeLater(methodName, time));
        }

        private System.Collections.IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            PlayerLoop.CallMessage(this, methodName);
        }

        internal override void OnDestroyInternal()
        {
            StopAllCoroutines();
            base.OnDestroyInternal();
        }
    }
}
