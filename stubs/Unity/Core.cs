// Stand-in for the Unity engine (UnityEngine core module): objects, game objects, components, transforms, behaviours, coroutines, time and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// The engine runs entirely in memory. Every Object is registered in a live list. A GameObject
    /// keeps its components in order, with its Transform first. Changes to active state go through
    /// RefreshTree to EngineLoop.Refresh, which calls Awake, OnEnable and OnDisable by reflection.
    /// EngineLoop.Step moves time forward, runs Start, Update, coroutines and LateUpdate, and then
    /// kills whatever Destroy queued during the step. Instantiate copies a whole hierarchy and
    /// points references inside it at the copies.
    /// </summary>
    public enum HideFlags
    {
        None = 0, HideAndDontSave = 61
    }

    public class Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> live = new List<Object>();
        internal string m_name = "";
        internal bool destroyed, dying;

        public Object() { Register(this); }

        public string name
        {
            get => this is Component c && (object)c.m_go != null ? c.m_go.m_name : m_name;
            set { if (this is Component c && (object)c.m_go != null) c.m_go.m_name = value; else m_name = value; }
        }

        public HideFlags hideFlags { get; set; }

        internal static bool Dead(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static void Register(Object o)
        {
            live.Add(o);
            if (o is MonoBehaviour b) EngineLoop.behaviours.Add(b);
        }

        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0) list.RemoveAt(i);
        }

        internal void MarkDead()
        {
            RemoveRef(live, this);
            if (this is MonoBehaviour b) { RemoveRef(EngineLoop.behaviours, b); EngineLoop.StopAll(b); }
            destroyed = true;
        }

        public static void Destroy(Object obj)
        {
            if (Dead(obj) || obj.dying) return;
            // Unity destroys at the end of the frame; outside a frame step there is nothing to wait for.
            if (EngineLoop.stepping) { obj.dying = true; EngineLoop.pending.Add(obj); }
            else Kill(obj);
        }

        internal static void Kill(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go: go.KillTree(); break;
                case Transform _: break; // Unity refuses to destroy a Transform on its own
                case Component c: c.KillComponent(); break;
                default:
                    if (obj is ScriptableObject) { EngineLoop.Call(obj, "OnDisable"); EngineLoop.Call(obj, "OnDestroy"); }
                    obj.MarkDead();
                    break;
            }
        }

        /// <summary>
        /// This does nothing here, because there are no scenes. Unity moves the object's root into
        /// a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in live)
            {
                if (!(o is T t)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.m_go;
                if (o is Component && (object)go == null) continue;
                if (includeInactive || (object)go == null || go.activeInHierarchy) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        private static Object Clone(Object original, Transform parent)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_go;
            if ((object)src == null)
            {
                // Assets (ScriptableObjects and the like): a shallow field copy with its own identity.
                var copy = (Object)original.MemberwiseClone();
                copy.destroyed = copy.dying = false;
                copy.m_name = original.m_name + "(Clone)";
                Register(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(src, map, pairs);
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            root.m_name = src.m_name + "(Clone)";
            Transform rt = root.m_transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.children.Add(rt);
            }
            else
            {
                rt.m_localPosition = src.m_transform.position;
                rt.m_localRotation = src.m_transform.rotation;
            }
            foreach (var p in pairs) p.Value.OnCloned();
            root.RefreshTree();
            return original is GameObject ? root : map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.m_name, src.m_transform.GetType(), false);
            go.m_active = src.m_active;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.m_transform.CopyLocal(src.m_transform);
            map[src] = go;
            map[src.m_transform] = go.m_transform;
            for (int i = 1; i < src.components.Count; i++)
            {
                Component from = src.components[i];
                var c = (Component)FormatterServices.GetUninitializedObject(from.GetType());
                c.m_go = go;
                c.hideFlags = from.hideFlags;
                if (c is Behaviour b) b.m_enabled = ((Behaviour)from).m_enabled;
                go.components.Add(c);
                Register(c);
                map[from] = c;
                pairs.Add(new KeyValuePair<Component, Component>(from, c));
            }
            foreach (Transform child in src.m_transform.children)
            {
                GameObject cc = CopyTree(child.m_go, map, pairs);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.children.Add(cc.m_transform);
            }
            return go;
        }

        // Every field of the component (own and inherited, public and private); the engine's own bookkeeping is rebuilt instead.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Private and non-serialized fields are copied from the original too, and the copy's
            // field initializers never run. Unity copies only serialized fields and leaves the
            // rest at their initial values.
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = from.GetType(); t != null && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(all))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case Array a:
                    var na = (Array)a.Clone();
                    if (a.Rank == 1 && !a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                    return na;
                // Each copy owns its lists and dictionaries, as each Unity object owns its serialized data.
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) nl.Add(Remap(e, map));
                    return nl;
                case IDictionary d when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                    var nd = (IDictionary)Activator.CreateInstance(v.GetType());
                    foreach (DictionaryEntry e in d) nd[Remap(e.Key, map)] = Remap(e.Value, map);
                    return nd;
                default: return v;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform m_transform;
        internal bool m_active = true;

        public GameObject(string name) : this(name, typeof(Transform), false) { }

        public GameObject(string name, params Type[] components)
            : this(name, Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), false)
        {
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool unused)
        {
            m_name = name;
            m_transform = (Transform)Activator.CreateInstance(transformType, true);
            m_transform.m_go = this;
            this.components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && ((object)m_transform.m_parent == null || m_transform.m_parent.m_go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value || destroyed) return;
            m_active = value;
            RefreshTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (!componentType.IsInstanceOfType(m_transform)) SwapTransform(componentType);
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_go = this;
            components.Add(c);
            // UI graphics need a RectTransform; Unity swaps it in.
            if (c is UI.Graphic && !(m_transform is RectTransform)) SwapTransform(typeof(RectTransform));
            if (c is Behaviour b) EngineLoop.Refresh(b);
            return c;
        }

        private void SwapTransform(Type type)
        {
            Transform old = m_transform, t = (Transform)Activator.CreateInstance(type, true);
            t.m_go = this;
            t.CopyLocal(old);
            t.m_parent = old.m_parent;
            if ((object)t.m_parent != null) t.m_parent.children[t.m_parent.children.IndexOf(old)] = t;
            t.children.AddRange(old.children);
            foreach (Transform c in t.children) c.m_parent = t;
            components[0] = m_transform = t;
            old.MarkDead();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (Component c in components) if (c is T t) r.Add(t);
            return r.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            if (!includeInactive && !activeInHierarchy) return r.ToArray();
            foreach (GameObject go in Tree(includeInactive))
                foreach (Component c in go.components) if (c is T t) r.Add(t);
            return r.ToArray();
        }

        /// <summary>
        /// Inactive objects are searched too. Unity's parameterless overload returns only
        /// components on active game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                T c = t.m_go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // This object and its descendants, depth first; inactive branches left out unless asked for.
        internal List<GameObject> Tree(bool includeInactive = true)
        {
            var r = new List<GameObject>();
            Collect(r, includeInactive);
            return r;
        }

        private void Collect(List<GameObject> into, bool includeInactive)
        {
            if (!includeInactive && !m_active) return;
            into.Add(this);
            foreach (Transform c in m_transform.children) c.m_go.Collect(into, includeInactive);
        }

        // Brings every behaviour below here in line with its active state (Awake, OnEnable, OnDisable).
        internal void RefreshTree()
        {
            foreach (GameObject go in Tree())
                foreach (Component c in go.components.ToArray())
                    if (c is Behaviour b) EngineLoop.Refresh(b);
        }

        internal void KillTree()
        {
            List<GameObject> tree = Tree();
            foreach (GameObject go in tree)
                foreach (Component c in go.components.ToArray())
                    if (c is Behaviour b) EngineLoop.Disable(b);
            foreach (GameObject go in tree)
                foreach (Component c in go.components.ToArray())
                {
                    if (c is Behaviour b && b.awoken) EngineLoop.Call(b, "OnDestroy");
                    c.OnEngineDestroy();
                }
            if ((object)m_transform.m_parent != null) RemoveRef(m_transform.m_parent.children, m_transform);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.components) c.MarkDead();
                go.MarkDead();
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public string tag => m_go.tag;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();

        internal virtual void OnEngineDestroy() { }
        internal virtual void OnCloned() { }

        internal void KillComponent()
        {
            if (this is Behaviour b)
            {
                EngineLoop.Disable(b);
                if (b.awoken) EngineLoop.Call(b, "OnDestroy");
            }
            OnEngineDestroy();
            RemoveRef(m_go.components, this);
            MarkDead();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true, awoken, enabledCalled, started;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (awoken) EngineLoop.Refresh(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_go.activeInHierarchy)
            {
                EngineLoop.Log(new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!"));
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(co);
            EngineLoop.Advance(co);
            return co;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var s = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Call(s, "Awake");
            EngineLoop.Call(s, "OnEnable");
            return s;
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal double resumeAt;
        internal Coroutine waitFor;
        internal int frame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public static class Time
    {
        public static float time => (float)EngineLoop.now;
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This advances only by each Step's dt and is not cleared by Reset. In Unity it follows
        /// the real clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)EngineLoop.real;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Stand-in driver (not a Unity API): runs frames over the live behaviours.</summary>
    public static class EngineLoop
    {
        internal static double now, real;
        internal static bool stepping;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pending = new List<Object>();

        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> magic = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>One frame: time moves on, then Start, Update, coroutines, LateUpdate, then end-of-frame destruction.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            // No FixedUpdate, physics or rendering runs in this frame, as it would in Unity.
            if (stepping) throw new InvalidOperationException("EngineLoop.Step is already running.");
            stepping = true;
            try
            {
                now += dt;
                real += dt;
                Time.deltaTime = dt;
                Time.frameCount++;
                MonoBehaviour[] list = behaviours.ToArray();
                foreach (MonoBehaviour b in list)
                {
                    if (b.started || !b.enabledCalled || b.dying || b.destroyed) continue;
                    b.started = true;
                    if (Call(b, "Start") is IEnumerator e && b.enabledCalled) b.StartCoroutine(e);
                }
                foreach (MonoBehaviour b in list)
                    if (b.started && b.enabledCalled && !b.dying && !b.destroyed) Call(b, "Update");
                foreach (Coroutine co in coroutines.ToArray())
                {
                    if (co.done || co.frame >= Time.frameCount) continue;
                    MonoBehaviour b = co.owner;
                    if (b.destroyed || b.dying || !b.m_go.activeInHierarchy) { co.done = true; continue; }
                    if ((co.waitFor != null && !co.waitFor.done) || now + 1e-6 < co.resumeAt) continue;
                    Advance(co);
                }
                coroutines.RemoveAll(c => c.done);
                foreach (MonoBehaviour b in list)
                    if (b.started && b.enabledCalled && !b.dying && !b.destroyed) Call(b, "LateUpdate");
            }
            finally
            {
                stepping = false;
                while (pending.Count > 0)
                {
                    Object o = pending[0];
                    pending.RemoveAt(0);
                    Object.Kill(o);
                }
            }
        }

        /// <summary>Steps frames of dt until the given seconds have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int n = (int)Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < n; i++) Step(dt);
        }

        /// <summary>Destroys every object and zeroes time, for a fresh world.</summary>
        public static void Reset()
        {
            if (stepping) throw new InvalidOperationException("EngineLoop.Reset during a step.");
            foreach (Object o in Object.live.ToArray())
                if (o is GameObject go && (object)go.m_transform.m_parent == null) Object.Kill(go);
            foreach (Object o in Object.live.ToArray()) Object.Kill(o);
            Object.live.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pending.Clear();
            now = 0;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        // Exceptions thrown by magic methods, coroutines and message handlers: Unity logs them and goes on.
        internal static void Log(Exception e) => Console.Error.WriteLine(e);

        // Calls a parameterless magic method (any access, the most derived one) and returns what it returned.
        internal static object Call(Object target, string name)
        {
            Type type = target.GetType();
            if (!magic.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
                magic[type] = byName = new Dictionary<string, MethodInfo>();
            if (!byName.TryGetValue(name, out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                byName[name] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Log(e.InnerException); }
            return null;
        }

        internal static void Refresh(Behaviour b)
        {
            if (b.destroyed) return;
            bool on = b.m_go.activeInHierarchy;
            if (on && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
                if (b.destroyed) return;
            }
            if (on && b.m_enabled)
            {
                if (!b.enabledCalled) { b.enabledCalled = true; Call(b, "OnEnable"); }
            }
            else Disable(b);
            // A deactivated game object stops its coroutines; a disabled behaviour keeps them.
            if (!on && b is MonoBehaviour mb) StopAll(mb);
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            Call(b, "OnDisable");
        }

        internal static void StopAll(MonoBehaviour b)
        {
            foreach (Coroutine co in coroutines)
                if (ReferenceEquals(co.owner, b)) co.done = true;
        }

        // Runs a coroutine up to its next yield.
        internal static void Advance(Coroutine co)
        {
            co.frame = Time.frameCount;
            co.waitFor = null;
            co.resumeAt = 0;
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Log(e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case WaitForSeconds w: co.resumeAt = now + w.m_Seconds; return;
                    case Coroutine other: co.waitFor = other; return;
                    default: return;
                }
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        protected Transform() { }

        internal virtual void CopyLocal(Transform from)
        {
            m_localPosition = from.m_localPosition;
            m_localRotation = from.m_localRotation;
            m_localScale = from.m_localScale;
        }

        public Transform parent => m_parent;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetAsFirstSibling()
        {
            if ((object)m_parent == null) return;
            RemoveRef(m_parent.children, this);
            m_parent.children.Insert(0, this);
        }
        /// <summary>
        /// This walks a copy of the child list, so children can be reparented or destroyed during
        /// the loop without being skipped. Unity's enumerator reads the live list.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if ((object)t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null; // a destroyed parent counts as none
            if (ReferenceEquals(p, m_parent)) return;
            bool wasActive = m_go.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if ((object)m_parent != null) RemoveRef(m_parent.children, this);
            m_parent = p;
            if ((object)p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = (object)p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (m_go.activeInHierarchy != wasActive) m_go.RefreshTree();
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => (object)m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = (object)m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (object)m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => (object)m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // Local space to world space, through every parent (exact even with non-uniform scale).
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return (object)m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)m_parent == null ? position : m_parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }

        internal Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);
    }
}
