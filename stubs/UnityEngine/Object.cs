// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject), Instantiate and Destroy. Written from the plug-ins' calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }
    public enum Space { World = 0, Self = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public partial class Object
    {
        private static int nextInstanceId = 1;
        internal bool isDestroyed;
        private readonly int instanceId = nextInstanceId++;
        private string objectName;

        public string name
        {
            get => this is Component c && c.attachedObject != null ? c.attachedObject.name : objectName ?? "";
            set
            {
                if (this is Component c && c.attachedObject != null) c.attachedObject.name = value;
                else objectName = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.isDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, null, null, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, position, rotation, null, false);

        /// <summary>Queues the object for removal at the end of the frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Host.QueueDestroy(obj, t);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, so prefab-marked objects are destroyed as well. Unity
        /// refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            Host.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // This marks the root of the target's hierarchy, so a child target keeps its whole
            // tree. Unity only honours DontDestroyOnLoad on root objects or on components of root
            // objects, and warns otherwise.
            if (go != null) go.transform.root.gameObject.keepAcrossScenes = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Host.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    if (c is T t && !IsNull(c) && (!(c is Behaviour b) || b.enabled)) found.Add(t);
                }
                if (go is T self) found.Add(self);
            }
            return found.ToArray();
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;
        internal bool keepAcrossScenes;
        private bool activeSelfFlag = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            Host.RegisterObject(this);
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>Used by Instantiate: a bare object whose Transform is added by the cloner.</summary>
        internal GameObject(bool bare)
        {
            Host.RegisterObject(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here. Unity throws when a tag that is not defined in the project
        /// is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy
        {
            get
            {
                if (isDestroyed || !activeSelfFlag) return false;
                Transform p = components.Count > 0 ? transform.parent : null;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            bool now = activeInHierarchy;
            if (was != now) Host.OnHierarchyActiveChanged(this, now);
        }

        internal void SetActiveRaw(bool value) { activeSelfFlag = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            Component c = AddComponentInternal(type);
            Host.OnComponentAdded(c);
            return c;
        }

        internal Component AddComponentInternal(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.attachedObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!IsNull(c) && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>() => components.Where(c => !IsNull(c) && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// The whole name is compared here, so a path such as "a/b" finds nothing. Unity treats '/'
        /// as a hierarchy path separator.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Host.LiveObjects())
            {
                if (go.activeInHierarchy && go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }

    public partial class Component : Object
    {
        internal GameObject attachedObject;

        public GameObject gameObject => attachedObject;
        public Transform transform => attachedObject?.transform;

        public T GetComponent<T>() => attachedObject.GetComponent<T>();
        public T[] GetComponents<T>() => attachedObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        private bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb) Host.OnEnabledChanged(mb, value);
            }
        }

        public bool isActiveAndEnabled => enabledFlag && !IsNull(this) && attachedObject != null && attachedObject.activeInHierarchy;
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal Coroutine waitingOn;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// The coroutine starts even on an inactive object; it then advances only while its
        /// behaviour runs. Unity refuses to start a coroutine on an inactive GameObject and logs an
        /// error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            Host.AdvanceCoroutine(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            // No Awake or OnEnable is called on the new instance, unlike Unity, which calls both
            // when a ScriptableObject is created.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }

    /// <summary>Instantiate: copies a hierarchy with its components and re-points inner references.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent, bool worldPositionStays)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var all = new List<GameObject>();
            Collect(root.transform, all);
            foreach (GameObject src in all)
            {
                var copy = new GameObject(true) { name = src.name };
                copy.layer = src.layer;
                copy.tag = src.tag;
                map[src] = copy;
                foreach (Component c in src.components)
                {
                    if (Object.IsNull(c)) continue;
                    Component cc = copy.AddComponentInternal(c.GetType());
                    map[c] = cc;
                }
            }
            foreach (GameObject src in all)
            {
                foreach (Component c in src.components)
                {
                    if (Object.IsNull(c)) continue;
                    CopyFields(c, (Component)map[c], map);
                }
                var copy = (GameObject)map[src];
                if (src != root) copy.transform.SetParentRaw((Transform)map[src.transform.parent]);
                copy.SetActiveRaw(src.activeSelf);
            }

            GameObject newRoot = (GameObject)map[root];
            newRoot.name = root.name + "(Clone)";
            Transform t = newRoot.transform;
            if (parent != null)
            {
                Vector3 wp = root.transform.position;
                Quaternion wr = root.transform.rotation;
                t.SetParentRaw(parent);
                if (worldPositionStays) { t.position = wp; t.rotation = wr; }
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;

            foreach (GameObject src in all)
            {
                foreach (Component c in ((GameObject)map[src]).components.ToArray()) Host.OnComponentAdded(c);
            }
            return original is GameObject ? newRoot : (Object)map[original];
        }

        private static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (Transform child in t.children) Collect(child, all);
        }

        /// <summary>
        /// Every instance field is copied, including private fields without SerializeField. Unity's
        /// Instantiate copies only serialized fields and leaves the rest at their initial values.
        /// Arrays and List&lt;&gt; get new containers with remapped elements, while other reference
        /// values are shared with the original.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && (type == typeof(GameObject) || type == typeof(Component) || type == typeof(Transform) || type == typeof(MonoBehaviour))) continue;
                    if (type == typeof(Component) || (type == typeof(Transform) && (f.Name == "parentTransform" || f.Name == "children"))) continue;
                    if (type == typeof(MonoBehaviour)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Array arr)
            {
                var copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object o in list) copy.Add(Remap(o, map));
                return copy;
            }
            return value;
        }
    }
}
