// Stand-in for the Unity engine's object model: Object lifetime, GameObject, Component, Behaviour,
// MonoBehaviour and Transform, with activation (Awake, OnEnable, OnDisable, OnDestroy) and
// Instantiate. Plain code written for this project; no rendering, no physics simulation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain code. Destroyed objects compare equal to null, and
    /// each GameObject owns its Transform as its first component. Engine runs the frame loop, sends
    /// the script messages by reflection and clones hierarchies for Instantiate.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// In this stub Destroy acts at once, the same as DestroyImmediate. Unity defers the real
        /// destruction until after the current Update loop, so there the object still reads as live
        /// for the rest of that frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) Engine.DestroyTree(go);
            else if (o is Transform tr) Engine.DestroyTree(tr.gameObject);
            else if (o is Component c) Engine.DestroyComponent(c);
            else o.destroyed = true;
        }
        /// <summary>
        /// The body is empty here. In Unity this call keeps the root object alive across scene
        /// loads, and nothing in this stub loads scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool asset;
        private bool active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            asset = Engine.BuildingAssets;
            components.Add(new Transform { owner = this });
            if (!asset) Engine.All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && !asset && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveQuiet(bool value) => active = value;
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public T[] GetComponents<T>() { var r = new List<T>(); foreach (var c in components) if (c is T t && !c.destroyed) r.Add(t); return r.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { var r = GetComponentsInChildren<T>(includeInactive); return r.Length > 0 ? r[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(this, includeInactive, r);
            return r.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && !c.destroyed) into.Add(t);
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, into);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Calls the named method on every script of this object, as Unity's messages do.
        public void SendMessage(string methodName, object value)
        {
            // A script without the named method is skipped silently here. Unity's default
            // SendMessageOptions.RequireReceiver logs an error when no script receives the
            // message.
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour b && !b.destroyed) Engine.Call(b, methodName, value);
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
        public void SendMessage(string methodName, object value) => owner.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (this is MonoBehaviour b && gameObject.activeInHierarchy) { if (value) Engine.Wake(b); else Engine.Sleep(b); }
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && owner.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly IEnumerator routine;
        internal float resumeAt;
        internal Coroutine(IEnumerator r) { routine = r; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledCalled, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        /// <summary>
        /// This stub starts the routine even when the object is inactive. Unity refuses to start a
        /// coroutine on an inactive object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            routines.Add(c);
            Engine.Advance(this, c);
            return c;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos, localScl = Vector3.one;
        private Quaternion localRot = Quaternion.identity;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 TransformPoint(Vector3 p)
        {
            var inParent = localPos + localRot * Vector3.Scale(localScl, p);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRot) * (inParent - localPos);
            return new Vector3(v.x / localScl.x, v.y / localScl.y, v.z / localScl.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
            Engine.ActivationChanged(gameObject, was);
        }

        /// <summary>
        /// Only direct children with this exact name match here. Unity's Transform.Find also takes
        /// slash-separated paths to deeper descendants.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in children) if (c.name == n && !c.destroyed) return c;
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets no Awake or OnEnable here, whereas Unity's
        /// ScriptableObject.CreateInstance calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    // The engine's frame loop and object registry: the stand-in's control that example/ and the
    // tests drive in the host's place.
    public static class Engine
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static bool BuildingAssets;
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedLeft;

        // Builds an asset (a prefab): its objects never wake, and only their copies run.
        public static T Asset<T>(Func<T> build)
        {
            BuildingAssets = true;
            try { return build(); } finally { BuildingAssets = false; }
        }

        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Input.NextFrame();
            fixedLeft += dt;
            while (fixedLeft >= Time.fixedDeltaTime)
            {
                fixedLeft -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (var b in Live()) if (b.isActiveAndEnabled) Call(b, "FixedUpdate");
                Time.deltaTime = dt;
            }
            foreach (var b in Live()) if (b.isActiveAndEnabled && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in Live()) if (b.isActiveAndEnabled) Call(b, "Update");
            // Disabling a script pauses its coroutines here, because only active and enabled
            // scripts advance, and they resume on re-enable. Unity keeps a disabled behaviour's
            // coroutines running and stops them only on deactivation or destruction.
            foreach (var b in Live())
                foreach (var c in b.routines.ToArray())
                    if (b.isActiveAndEnabled && Time.time >= c.resumeAt) Advance(b, c);
            foreach (var b in Live()) if (b.isActiveAndEnabled) Call(b, "LateUpdate");
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Frame(dt);
        }

        // Destroys every object of the scene; assets, time and statics stay.
        public static void Reset()
        {
            foreach (var go in All.ToArray()) if (go && go.transform.parent == null) Object.DestroyImmediate(go);
            All.Clear();
            Input.Clear();
        }

        // The scene's live objects of that name.
        public static GameObject[] Find(string name) => All.FindAll(g => g && g.name == name).ToArray();

        private static List<MonoBehaviour> Live()
        {
            var r = new List<MonoBehaviour>();
            foreach (var go in All.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components.ToArray()) if (c is MonoBehaviour b && b.isEnabled) r.Add(b);
            return r;
        }

        internal static void Advance(MonoBehaviour b, Coroutine c)
        {
            if (!c.routine.MoveNext()) { b.routines.Remove(c); return; }
            // Every yield other than WaitForSeconds, including a nested IEnumerator or Coroutine,
            // resumes on the next frame here. Unity instead waits for a nested routine to finish.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time + 1e-6f;
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.isEnabled && !b.enabledCalled && b.gameObject.activeInHierarchy) { b.enabledCalled = true; Call(b, "OnEnable"); }
        }

        internal static void Sleep(MonoBehaviour b)
        {
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            Call(b, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var t in Tree(go))
                foreach (var c in t.components.ToArray())
                {
                    if (now && t.activeInHierarchy) Wake(c);
                    else if (!now && c is MonoBehaviour b) { Sleep(b); b.routines.Clear(); }
                }
        }

        private static List<GameObject> Tree(GameObject go)
        {
            var r = new List<GameObject> { go };
            for (int i = 0; i < r.Count; i++) foreach (var ch in r[i].transform.children) r.Add(ch.gameObject);
            return r;
        }

        internal static void DestroyTree(GameObject go)
        {
            var tree = Tree(go);
            foreach (var t in tree) foreach (var c in t.components.ToArray()) if (c is MonoBehaviour b) Sleep(b);
            foreach (var t in tree) foreach (var c in t.components.ToArray()) if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
            go.transform.parentT?.children.Remove(go.transform);
            go.transform.parentT = null;
            foreach (var t in tree)
            {
                foreach (var c in t.components) c.destroyed = true;
                t.destroyed = true;
                All.Remove(t);
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b) { Sleep(b); if (b.awoken) Call(b, "OnDestroy"); }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        internal static void Call(object target, string name, params object[] args)
        {
            var key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = target.GetType(); t != null && m == null; t = t.BaseType)
                    foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length <= 1) { m = mi; break; }
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { args.Length > 0 ? args[0] : null }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Object.Instantiate: copies the hierarchy with its components' field values; references
        // into the copied hierarchy point at the copies, other reference fields stay as the new
        // object's constructor made them (arrays are copied).
        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 pos, Quaternion rot)
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return copy;
            }
            var source = original is Component comp ? comp.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            var tr = root.transform;
            bool was = root.activeInHierarchy;
            tr.parentT = parent;
            parent?.children.Add(tr);
            if (placed) { tr.position = pos; tr.rotation = rot; }
            if (root.activeInHierarchy)
                foreach (var t in Tree(root))
                    foreach (var c in t.components.ToArray()) if (t.activeInHierarchy) Wake(c);
            return original is Component ? map[original] : root;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go.SetActiveQuiet(src.activeSelf);
            map[src] = go;
            var t = go.transform;
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            map[src.transform] = t;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.owner = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var ch in src.transform.children)
            {
                var cc = CopyTree(ch.gameObject, map);
                cc.transform.parentT = t;
                t.children.Add(cc.transform);
            }
            return go;
        }

        private static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).isEnabled = fb.isEnabled;
            // Private value and string fields are copied too. Unity's Instantiate copies only
            // serialized fields, so there a private field without SerializeField keeps the value
            // its constructor gave it.
            for (var type = from.GetType(); type != null && !engineBases.Contains(type); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    if (v is Object o) f.SetValue(to, map.TryGetValue(o, out var mapped) ? mapped : o);
                    else if (v is Array a)
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                        f.SetValue(to, copy);
                    }
                    else if (f.FieldType.IsValueType || f.FieldType == typeof(string)
                        || v is null && (f.FieldType.IsInterface || typeof(Object).IsAssignableFrom(f.FieldType))) f.SetValue(to, v);
                }
        }
    }
}
