// Stand-in for the Unity engine: the player loop (life cycle by reflection, coroutines, destroy queue, IMGUI
// passes). `Host` is the host side, used by the game stand-in, tests and the example; the plug-ins never call it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Host
    {
        public sealed class DrawCall
        {
            public string Kind;
            public Rect Rect;
            public string Text;
            public override string ToString() => $"{Kind} {Rect} {Text}";
        }

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        private static readonly List<Event> guiQueue = new List<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;

        /// <summary>What GUI.Label/Box/Button/DrawTexture drew in the last frame.</summary>
        public static List<DrawCall> Drawn { get; private set; } = new List<DrawCall>();

        /// <summary>Exceptions thrown by life-cycle methods (logged and swallowed, as the engine does).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static bool Drawing;

        public static string ScreenText() => string.Join("\n", Drawn.Where(d => !string.IsNullOrEmpty(d.Text)).Select(d => d.Text));

        /// <summary>Runs frames of <paramref name="dt"/> seconds until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / dt));
            for (int i = 0; i < frames; i++) Step(dt);
        }

        /// <summary>Advances one frame of <paramref name="dt"/> unscaled seconds.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.awoken && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Invoke(mb, "Start");
                }
            }

            fixedAccumulator += Time.deltaTime;
            // This runs as many fixed steps as the accumulated scaled time covers, with no cap,
            // unlike Unity, which limits fixed-step catch-up per frame through
            // Time.maximumDeltaTime. For example, a Step with dt 0.1 and fixedDeltaTime 0.02 gives
            // five FixedUpdate passes.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                foreach (MonoBehaviour mb in Snapshot()) if (Runs(mb)) Invoke(mb, "FixedUpdate");
            }

            foreach (MonoBehaviour mb in Snapshot()) if (Runs(mb)) Invoke(mb, "Update");

            foreach (MonoBehaviour mb in Snapshot())
            {
                if (!Runs(mb)) continue;
                foreach (Coroutine co in mb.coroutines.ToArray()) AdvanceCoroutine(co);
            }

            foreach (MonoBehaviour mb in Snapshot()) if (Runs(mb)) Invoke(mb, "LateUpdate");

            RunGui();
            FlushDestroys();
        }

        /// <summary>Queues an IMGUI key event for the next frame's OnGUI passes.</summary>
        public static void KeyDown(KeyCode key) => guiQueue.Add(new Event { type = EventType.KeyDown, keyCode = key });
        public static void KeyUp(KeyCode key) => guiQueue.Add(new Event { type = EventType.KeyUp, keyCode = key });
        /// <summary>Queues a mouse event at a GUI position (origin top-left).</summary>
        public static void MouseDown(Vector2 guiPosition) => guiQueue.Add(new Event { type = EventType.MouseDown, mousePosition = guiPosition });

        /// <summary>Marks an object and its hierarchy as a prefab asset: no life cycle, not found by searches.</summary>
        public static void MarkPrefab(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.isPrefab = true;
                foreach (Component c in t.gameObject.components)
                {
                    if (c is MonoBehaviour mb) behaviours.Remove(mb);
                }
            }
        }

        /// <summary>Destroys every live scene object not kept by DontDestroyOnLoad at once (a fresh scene for a new test).</summary>
        public static void DestroyAllSceneObjects() => LoadScene(null);

        /// <summary>A scene load: destroys every live root object but those kept by DontDestroyOnLoad or by <paramref name="keep"/>.</summary>
        public static void LoadScene(Func<GameObject, bool> keep)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.isPrefab && !go.isDestroyed && go.transform.parent == null && !go.keepAcrossScenes && (keep == null || !keep(go))) DestroyNow(go);
            }
            destroyQueue.Clear();
            guiQueue.Clear();
        }

        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(o => !o.isDestroyed && !o.isPrefab).ToArray();

        internal static void RegisterObject(GameObject go) => objects.Add(go);

        private static MonoBehaviour[] Snapshot() => behaviours.ToArray();

        private static bool Runs(MonoBehaviour mb) => mb.awoken && mb.started && mb.isActiveAndEnabled;

        internal static void OnComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb) || c.gameObject.isPrefab) return;
            behaviours.Add(mb);
            if (c.gameObject.activeInHierarchy) Awaken(mb);
        }

        private static void Awaken(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Invoke(mb, "Awake");
            if (mb.enabled && !mb.isDestroyed) Invoke(mb, "OnEnable");
        }

        internal static void OnHierarchyActiveChanged(GameObject go, bool active)
        {
            if (go.isPrefab) return;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb)) continue;
                    if (active)
                    {
                        if (!mb.awoken) Awaken(mb);
                        else if (mb.enabled) Invoke(mb, "OnEnable");
                    }
                    else if (mb.awoken && mb.enabled)
                    {
                        Invoke(mb, "OnDisable");
                    }
                }
            }
        }

        internal static void OnEnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (!mb.awoken || mb.gameObject == null || !mb.gameObject.activeInHierarchy) return;
            Invoke(mb, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void QueueDestroy(Object obj, float delay) => destroyQueue.Add((obj, Time.time + delay));

        private static void FlushDestroys()
        {
            foreach (var entry in destroyQueue.ToArray())
            {
                if (entry.at > Time.time + 1e-6f) continue;
                destroyQueue.Remove(entry);
                if (!Object.IsNull(entry.obj)) DestroyNow(entry.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToArray()) DestroyComponent(c, true);
                    go.transform.SetParentRaw(null);
                    go.isDestroyed = true;
                    objects.Remove(go);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c, false);
                    break;
                default:
                    obj.isDestroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool withObject)
        {
            if (c.isDestroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken)
                {
                    if (mb.enabled && mb.gameObject.activeInHierarchy) Invoke(mb, "OnDisable");
                    Invoke(mb, "OnDestroy");
                }
                mb.StopAllCoroutines();
                behaviours.Remove(mb);
            }
            c.isDestroyed = true;
            if (!withObject) c.gameObject.components.Remove(c);
        }

        internal static void AdvanceCoroutine(Coroutine co)
        {
            if (co.done) return;
            if (co.waitingOn != null && !co.waitingOn.done) return;
            if (Time.time + 1e-6f < co.waitUntil) return;
            co.waitingOn = null;
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(co.owner, "coroutine", e);
                    more = false;
                    co.stack.Clear();
                    break;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is WaitForSeconds w)
                {
                    co.waitUntil = Time.time + w.seconds;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other)
                {
                    co.waitingOn = other;
                    return;
                }
                return;
            }
            co.done = true;
            co.owner.coroutines.Remove(co);
        }

        private static void RunGui()
        {
            // Each OnGUI call gets either one queued input event or one Repaint event, and no
            // Layout event is ever sent. Unity, by contrast, sends a Layout event before these so
            // that GUILayout can measure its controls.
            Event[] queued = guiQueue.ToArray();
            guiQueue.Clear();
            foreach (Event e in queued)
            {
                foreach (MonoBehaviour mb in Snapshot())
                {
                    if (!Runs(mb) || e.type == EventType.Used) continue;
                    Event.current = e;
                    Invoke(mb, "OnGUI");
                }
            }

            var drawn = new List<DrawCall>();
            Drawn = drawn;
            Drawing = true;
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (!Runs(mb)) continue;
                Event.current = new Event { type = EventType.Repaint };
                Invoke(mb, "OnGUI");
            }
            Drawing = false;
            Event.current = null;
        }

        internal static void Record(string kind, Rect rect, string text)
        {
            if (Drawing) Drawn.Add(new DrawCall { Kind = kind, Rect = rect, Text = text });
        }

        internal static void Invoke(MonoBehaviour mb, string name, object arg = null)
        {
            MethodInfo m = FindMethod(mb.GetType(), name);
            if (m == null || mb.isDestroyed) return;
            try
            {
                object result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator routine && name == "Start") mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Report(mb, name, e.InnerException);
            }
        }

        private static void Report(MonoBehaviour mb, string where, Exception e)
        {
            Exceptions.Add(e);
            // Errors go straight to standard error here. Unity logs them to its own console
            // through Debug.LogException.
            Console.Error.WriteLine($"[Exception in {mb?.GetType().Name}.{where}] {e}");
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (methodCache.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsAbstract);
            }
            methodCache[(type, name)] = found;
            return found;
        }
    }

    public static partial class Time
    {
        /// <summary>
        /// These are public writable fields here, while in Unity they are properties and, of these,
        /// only timeScale and fixedDeltaTime can be set by scripts; Host.Step advances time,
        /// unscaledTime and frameCount itself.
        /// </summary>
        public static float time;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
        public static float unscaledTime;
        public static float unscaledDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
    }
}
