// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour and ScriptableObject, with Instantiate, Destroy, activation and the messages
// (Awake, OnEnable, Start, OnDisable, OnDestroy) as the mod relies on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && Dead(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects can be copied here; any other Object, such as a component or a
            // ScriptableObject, throws ArgumentException, whereas Unity instantiates those too.
            var go = original as GameObject ?? throw new ArgumentException("Only GameObjects are instantiated here");
            return (T)(Object)Engine.Clone(go, parent, go.transform.localPosition, go.transform.localRotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? throw new ArgumentException("Only GameObjects are instantiated here");
            return (T)(Object)Engine.Clone(go, null, position, rotation);
        }
        public static void Destroy(Object o) => Engine.Destroy(o);
        /// <summary>
        /// Destroy and DestroyImmediate make the same call here, while Unity defers Destroy until
        /// the end of the current frame and destroys at once only in DestroyImmediate.
        /// </summary>
        public static void DestroyImmediate(Object o) => Engine.Destroy(o);
        /// <summary>
        /// An empty body: Unity would keep the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake or OnEnable message is sent to the new instance, unlike Unity, which calls
            // both on a ScriptableObject created this way.
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = "";
            return o;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Engine.Attach(this, transform);
            Engine.objects.Add(this);
        }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parentT is null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (!was && activeInHierarchy) Engine.Wake(this);
            else if (was && !activeInHierarchy) Engine.Sleep(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Engine.Attach(this, c);
            if (activeInHierarchy) Engine.Wake(this);
            return c;
        }

        internal IEnumerable<Component> Live => components.Where(c => !c.destroyed);
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.Live.OfType<T>());
                foreach (var c in g.transform.children.ToArray()) Walk(c.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; !(t is null); t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        /// <summary>Called on the copy that Instantiate made of this component.</summary>
        internal virtual void Cloned() { }
    }

    public class Behaviour : Component
    {
        internal bool awoken, enabledCalled, started;
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!awoken || !gameObject.activeInHierarchy) return;
                if (value && !enabledCalled) { enabledCalled = true; Engine.Send(this, "OnEnable"); }
                else if (!value && enabledCalled) { enabledCalled = false; Engine.Send(this, "OnDisable"); }
            }
        }
        internal override void Cloned() { awoken = enabledCalled = started = false; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine { internal IEnumerator routine; internal float waitUntil; internal MonoBehaviour owner; }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position; var rot = rotation;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only world position and rotation are kept; Unity also adjusts the local scale so
            // that the world scale stays the same.
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (!was && gameObject.activeInHierarchy) Engine.Wake(gameObject);
            else if (was && !gameObject.activeInHierarchy) Engine.Sleep(gameObject);
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => parentT is null ? lp : parentT.TransformPoint(lp);
            set => lp = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = lp + lr * Vector3.Scale(ls, p);
            return parentT is null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var inParent = parentT is null ? w : parentT.InverseTransformPoint(w);
            var v = Quaternion.Inverse(lr) * (inParent - lp);
            return new Vector3(v.x / ls.x, v.y / ls.y, v.z / ls.z);
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part && !c.destroyed);
                if (t is null) return null;
            }
            return t;
        }
    }
}
