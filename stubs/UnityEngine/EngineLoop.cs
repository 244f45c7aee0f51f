// Stand-in for the Unity engine (not the engine): the player loop. The start program and the tests call
// Tick once a frame; it runs posted continuations, Start, Update, coroutines and the deferred Destroy calls,
// and sends the engine's messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) found by name.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly MainThreadContext _context = new MainThreadContext();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        // While Instantiate puts a clone together, nothing wakes.
        private static bool _loading;

        /// <summary>One frame of deltaTime seconds.</summary>
        public static void Tick(float deltaTime)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_context);
            try
            {
                Time.deltaTime = deltaTime;
                Time.time += deltaTime;
                Time.frameCount++;
                Keyboard.current.NextFrame();
                _context.RunPosted();
                var behaviours = objects.SelectMany(g => g.components).OfType<Behaviour>().ToList();
                foreach (var b in behaviours)
                    if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
                // Only Start and Update are sent each frame. Unlike Unity, this stub never sends
                // FixedUpdate or LateUpdate.
                foreach (var b in behaviours)
                    if (Runs(b) && b.started) Send(b, "Update");
                foreach (var co in _coroutines.ToList()) Resume(co);
                for (int i = 0; i < _destroyQueue.Count; i++)
                {
                    if (_destroyQueue[i].at > Time.time) continue;
                    var obj = _destroyQueue[i].obj;
                    _destroyQueue.RemoveAt(i--);
                    DestroyNow(obj);
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>Destroys every object at once and starts afresh: time 0, prefs read again from their file,
        /// no assets, no pending work. For the tests, which share this static engine.</summary>
        public static void Reset()
        {
            foreach (var go in objects.Where(g => g.transform.parentField is null).ToList()) DestroyNow(go);
            objects.Clear();
            _destroyQueue.Clear();
            _coroutines.Clear();
            _context.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            PlayerPrefs.Forget();
            Resources.Clear();
            Keyboard.current = new Keyboard();
        }

        private static bool Runs(Behaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(Behaviour b, string message)
        {
            var type = b.GetType();
            if (!_messages.TryGetValue((type, message), out var method))
            {
                // A message method declared to return IEnumerator is only called here, so its body
                // never runs. Unity, by contrast, runs such a Start as a coroutine.
                for (var t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                _messages[(type, message)] = method;
            }
            // As in the engine, an exception is logged and the frame goes on.
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{type.Name}.{message}: {e.InnerException}"); }
        }

        internal static void Wake(Component c)
        {
            if (_loading || c is not Behaviour b || b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (Runs(b)) Send(b, "OnEnable");
        }

        internal static void HierarchyActivated(GameObject go, bool active)
        {
            if (_loading) return;
            foreach (var c in go.components.ToList())
            {
                if (active) Wake(c);
                else if (c is Behaviour b && b.awoken && b.enabled) Send(b, "OnDisable");
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf) HierarchyActivated(child.gameObject, active);
        }

        internal static void ScheduleDestroy(Object obj, float t) => _destroyQueue.Add((obj, Time.time + t));

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) HierarchyActivated(go, false);
                go.transform.Detach();
                Dispose(go);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform is silently ignored in this stub, whereas Unity logs an
                // error.
                if (c is Transform) return;
                if (c is Behaviour b)
                {
                    if (Runs(b)) Send(b, "OnDisable");
                    if (b.awoken) Send(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        private static void Dispose(GameObject go)
        {
            foreach (Transform child in go.transform) Dispose(child.gameObject);
            foreach (var b in go.components.OfType<Behaviour>().ToList())
                if (b.awoken) Send(b, "OnDestroy");
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
            objects.Remove(go);
        }

        internal static T Clone<T>(T original, Transform parent, (Vector3 position, Quaternion rotation)? placement) where T : Object
        {
            // Only GameObjects can be cloned in this stub. Unity's Instantiate also accepts a
            // component, cloning its GameObject and returning the copied component, or an asset
            // such as a ScriptableObject.
            var source = original as GameObject ?? throw new ArgumentException("Instantiate: nur GameObjects");
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            _loading = true;
            try
            {
                copy = CopyTree(source, map);
                foreach (var (from, to) in map)
                    if (from is Component) CopyFields(from, to, map);
                copy.name = source.name + "(Clone)";
                copy.transform.SetParent(parent, false);
                if (placement is var (position, rotation)) (copy.transform.position, copy.transform.rotation) = (position, rotation);
            }
            finally { _loading = false; }
            if (copy.activeInHierarchy) HierarchyActivated(copy, true);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform);
            go.SetActive(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source.components)
                if (c is not Transform) map[c] = go.AddComponent(c.GetType());
            foreach (Transform child in source.transform)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        // Public and [SerializeField] fields are copied, references into the cloned tree pointed at the clone;
        // other private state stays fresh, and events keep no listeners.
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        || typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                    var value = f.GetValue(from);
                    // Lists, arrays and instances of serializable classes are shared with the
                    // original here, while Unity's Instantiate gives the clone its own copies.
                    f.SetValue(to, value is Object o && map.TryGetValue(o, out var mapped) ? mapped : value);
                }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogError($"Coroutine: {e}"); more = false; }
            if (!more) { _coroutines.Remove(co); return; }
            co.frame = Time.frameCount;
            // Any yielded value other than WaitForSeconds waits exactly one frame. Unlike Unity,
            // yielding another coroutine or IEnumerator does not wait for it to finish.
            co.resumeAt = co.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }

        private static void Resume(Coroutine co)
        {
            // A coroutine ends with its behaviour or when its object is deactivated.
            if (co.owner == null || !co.owner.gameObject.activeInHierarchy) _coroutines.Remove(co);
            else if (co.frame < Time.frameCount && Time.time >= co.resumeAt) Step(co);
        }

        // Continuations posted from other threads run on the loop's thread during the next frame.
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;
            internal void Clear() => _posted.Clear();
            internal void RunPosted()
            {
                for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var p); n--)
                {
                    try { p.callback(p.state); }
                    catch (Exception e) { Debug.LogError(e.ToString()); }
                }
            }
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;
        internal float resumeAt;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
