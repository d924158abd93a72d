// Stand-in for the Unity engine's player loop, with Time, Input and Resources. Engine is the host's
// handle: Frame() runs one frame (Start/Update, FixedUpdate, the physics step, LateUpdate, coroutines),
// Press() feeds a key for the next frame, Reset() empties the world (time keeps running).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Frame sends Update before the fixed steps and resumes coroutines after LateUpdate; Unity
    /// runs FixedUpdate before Update and resumes most coroutines before LateUpdate.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> nextPressed = new HashSet<KeyCode>();
        /// <summary>Exceptions thrown by a message (Awake, Update, ...), logged and kept as Unity does.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Live components of a type, in creation order.</summary>
        public static List<T> All<T>() where T : Component =>
            components.OfType<T>().Where(c => !c.destroyed).ToList();

        internal static void Attach(GameObject go, Component c)
        {
            c.owner = go;
            go.components.Add(c);
            components.Add(c);
        }

        internal static void Send(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                // A message returning IEnumerator, such as a coroutine Start, is invoked and its
                // enumerator dropped, unlike Unity, which runs it as a coroutine.
                for (var t = b.GetType(); m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e)
            {
                Exceptions.Add(e.InnerException);
                Console.Error.WriteLine($"Exception in {b.GetType().Name}.{message}: {e.InnerException}");
            }
        }

        static IEnumerable<GameObject> Tree(GameObject go) =>
            new[] { go }.Concat(go.transform.children.ToList().SelectMany(c => Tree(c.gameObject)));

        /// <summary>Awake, then OnEnable, for the behaviours that are now active in the hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            foreach (var g in Tree(go).ToList())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var b in g.components.OfType<Behaviour>().ToList())
                {
                    if (b.destroyed || !g.activeInHierarchy) continue;
                    if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
                    if (b.enabled && !b.enabledCalled && !b.destroyed) { b.enabledCalled = true; Send(b, "OnEnable"); }
                }
            }
        }

        internal static void Sleep(GameObject go)
        {
            foreach (var b in Tree(go).SelectMany(g => g.components).OfType<Behaviour>().ToList())
                if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
        }

        internal static void Destroy(Object o)
        {
            // Acts at once, running OnDisable and OnDestroy during the call; Unity's
            // Object.Destroy waits until after the current Update loop.
            if (!o) return;
            // A Transform here destroys its GameObject; Unity refuses to destroy a Transform and
            // logs an error.
            if (o is GameObject go)
            {
                foreach (var c in go.transform.children.ToList()) Destroy(c.gameObject);
                foreach (var c in go.components.ToList()) DestroyComponent(c);
                go.transform.parentT?.children.Remove(go.transform);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (o is Transform t) Destroy(t.gameObject);
            else if (o is Component c) { DestroyComponent(c); c.owner.components.Remove(c); }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.awoken)
            {
                if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
                Send(b, "OnDestroy");
            }
            c.destroyed = true;
            components.Remove(c);
        }

        /// <summary>Copies a hierarchy with its components. References into the copied hierarchy point at the
        /// copy; UnityEvents, lists and arrays are new in the copy.</summary>
        internal static GameObject Clone(GameObject src, Transform parent, Vector3 pos, Quaternion rot)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<Component>();
            GameObject Copy(GameObject s, Transform p)
            {
                var g = new GameObject(s.name) { layer = s.layer, hideFlags = s.hideFlags };
                g.selfActive = s.selfActive;
                map[s] = g;
                map[s.transform] = g.transform;
                g.transform.SetParent(p, false);
                g.transform.localPosition = s.transform.localPosition;
                g.transform.localRotation = s.transform.localRotation;
                g.transform.localScale = s.transform.localScale;
                foreach (var c in s.components.Where(c => !(c is Transform) && !c.destroyed))
                {
                    // All fields are copied, unserialized private ones included; Unity's
                    // Instantiate copies only serialized fields.
                    var copy = (Component)c.ShallowCopy();
                    copy.destroyed = false;
                    Attach(g, copy);
                    copy.Cloned();
                    map[c] = copy;
                    made.Add(copy);
                }
                foreach (var child in s.transform.children.ToList()) Copy(child.gameObject, g.transform);
                return g;
            }
            var root = Copy(src, parent);
            root.name = src.name + "(Clone)";
            // Given a parent, pos and rot are ignored; Unity's Instantiate with pose and parent
            // places the copy at that world pose.
            if (parent is null) { root.transform.localPosition = pos; root.transform.localRotation = rot; }
            foreach (var c in made)
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.FieldType.IsValueType) f.SetValue(c, Remap(f.GetValue(c), map));
            if (root.activeInHierarchy) Wake(root);
            return root;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) list.Add(Remap(x, map));
                    return list;
                default: return v;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = owner };
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) { coroutines.Remove(c); return; }
            // Only WaitForSeconds delays; any other yielded value, nested routines included,
            // resumes next frame, where Unity honours each instruction and waits for nested
            // routines.
            c.waitUntil = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }

        /// <summary>A key press that Input.GetKeyDown sees during the next frame.</summary>
        public static void Press(KeyCode key) => nextPressed.Add(key);

        static List<Behaviour> Running() => components.OfType<Behaviour>()
            .Where(b => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy).ToList();

        static void Each(string message)
        {
            foreach (var b in Running())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Send(b, message);
        }

        /// <summary>One frame of dt seconds (at most one fixed step, as at 60 Hz).</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            pressed.Clear();
            pressed.UnionWith(nextPressed);
            nextPressed.Clear();
            foreach (var b in Running().Where(b => !b.started)) { b.started = true; Send(b, "Start"); }
            Each("Update");
            Time.fixedAccumulator += dt;
            while (Time.fixedAccumulator >= Time.fixedDeltaTime * 0.999f)
            {
                Time.fixedAccumulator -= Time.fixedDeltaTime;
                Each("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Each("LateUpdate");
            // Coroutines go on while the owner's GameObject is inactive and are dropped when the
            // owner is destroyed; Unity stops them on deactivation.
            foreach (var c in coroutines.ToList())
                if (c.owner && Time.time >= c.waitUntil) Advance(c);
                else if (!c.owner) coroutines.Remove(c);
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public static void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds * 60f); i < n; i++) Frame();
        }

        /// <summary>Destroys every object; time goes on.</summary>
        public static void Reset()
        {
            foreach (var go in objects.Where(g => g.transform.parentT is null).ToList()) Destroy(go);
            objects.Clear();
            components.Clear();
            coroutines.Clear();
            pressed.Clear();
            nextPressed.Clear();
            Exceptions.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Unity's default fixed timestep is 0.02 s, not 1/60.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        internal static float fixedAccumulator;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.pressed.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>The game's assets by exact path; the game stand-in (GameAssets) makes them.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => GameAssets.Load(path) as T;
    }
}
