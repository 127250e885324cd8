// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        internal static int s_nextId;
        internal int m_id = ++s_nextId;
        internal bool m_destroyed;
        internal bool m_keep;
        private string m_name = "";

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_id; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.m_destroyed;
            bool bn = ReferenceEquals(b, null) || b.m_destroyed;
            if (an || bn) { return an && bn; }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : o == null && !this; }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static void Destroy(Object o) { Destroy(o, 0f); }

        // As the engine: the object goes at the end of the frame (after the delay, if one is given).
        public static void Destroy(Object o, float t)
        {
            if (!o) { return; }
            if (t > 0f) { StubEngine.After(t, () => StubEngine.DestroyAtFrameEnd(o)); return; }
            StubEngine.DestroyAtFrameEnd(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) { return; }
            if (o is GameObject go) { go.DestroyAll(); }
            else if (o is Component c && !(c is Transform)) { c.gameObject.RemoveComponent(c); }
            else { o.m_destroyed = true; }
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) { go.transform.root.gameObject.m_keep = true; }
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, Vector3.zero, Quaternion.identity); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false, Vector3.zero, Quaternion.identity); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, null, true, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Clone(original, parent, true, position, rotation); }
        public static Object Instantiate(Object original) { return Clone(original, null, false, Vector3.zero, Quaternion.identity); }

        private static Object Clone(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // A shallow copy, so a cloned Material or Mesh shares its property dictionary or
                // submesh list with the source, unlike Unity, where the copy is independent.
                Object copy = (Object)original.MemberwiseClone();
                copy.m_id = ++s_nextId;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CopyTree(src, parent);
            clone.name = src.name + "(Clone)";
            if (place) { clone.transform.position = pos; clone.transform.rotation = rot; }
            clone.WakeTree();
            if (original is GameObject) { return clone; }
            return clone.GetComponent(original.GetType());
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type t) { return FindObjectsOfType(t).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        /// <summary>
        /// includeInactive is ignored, so inactive objects are never found, whereas Unity returns
        /// them when it is true.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return FindObjectsOfType<T>(); }
        /// <summary>
        /// The sort mode is ignored; results come in creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return FindObjectsOfType<T>(); }

        public static Object[] FindObjectsOfType(Type t)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go || !go.activeInHierarchy) { continue; }
                if (t.IsInstanceOfType(go)) { found.Add(go); }
                foreach (Component c in go.m_components)
                {
                    if (t.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)) { found.Add(c); }
                }
            }
            return found.ToArray();
        }
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A UI object's transform is its RectTransform.
            bool ui = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AddComponent(ui ? typeof(RectTransform) : typeof(Transform));
            s_all.Add(this);
            foreach (Type t in components) { if (t != typeof(RectTransform)) { AddComponent(t); } }
        }

        private GameObject(bool bare) { s_all.Add(this); }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy { get { return m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public SceneManagement.Scene scene { get { return m_keep ? new SceneManagement.Scene("DontDestroyOnLoad") : SceneManagement.SceneManager.GetActiveScene(); } }
        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (m_active == value) { return; }
            bool was = activeInHierarchy;
            m_active = value;
            if (!was && activeInHierarchy) { WakeTree(); }
            else if (was && !activeInHierarchy) { ForTree(b => StubEngine.Send(b, "OnDisable")); }
        }

        public static GameObject Find(string name)
        {
            // Matches the plain name only, while Unity also accepts a path with '/' through the
            // hierarchy.
            return s_all.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type t)
        {
            // A RectTransform takes the place of the plain Transform, in its parent and over its children.
            if (t == typeof(RectTransform) && m_components.Count > 0 && m_components[0].GetType() == typeof(Transform))
            {
                Transform old = transform;
                var rt = new RectTransform { m_go = this, m_parent = old.m_parent, m_children = old.m_children, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
                if (old.m_parent != null) { old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt; }
                foreach (Transform child in rt.m_children) { child.m_parent = rt; }
                m_components[0] = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_go = this;
            m_components.Add(c);
            if (activeInHierarchy) { StubEngine.Wake(c); }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            StubEngine.Send(c, "OnDisable");
            StubEngine.Send(c, "OnDestroy");
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.m_children.ToArray()) { child.gameObject.DestroyAll(); }
            foreach (Component c in m_components.ToArray())
            {
                if (c is Transform) { continue; }
                RemoveComponent(c);
            }
            transform.SetParent(null);
            transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }

        internal void WakeTree() { if (activeInHierarchy) { ForTree(StubEngine.Wake); } }

        private void ForTree(Action<Component> act)
        {
            foreach (Component c in m_components.ToArray()) { act(c); }
            foreach (Transform child in transform.m_children.ToArray())
            {
                if (child.gameObject.m_active) { child.gameObject.ForTree(act); }
            }
        }

        // A copy of the tree, components shallow-copied and references inside the tree re-pointed.
        internal static GameObject CopyTree(GameObject src, Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject root = CopyNode(src, map);
            foreach (object copy in map.Values.ToArray())
            {
                if (!(copy is Component c) || c is Transform) { continue; }
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v != null && map.TryGetValue(v, out object nv)) { f.SetValue(c, nv); }
                    }
                }
            }
            root.transform.SetParent(parent, false);
            return root;
        }

        private static GameObject CopyNode(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true) { name = src.name, layer = src.layer, tag = src.tag };
            go.m_active = src.m_active;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                Component copy = c.CopyFor(go);
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.m_children)
            {
                GameObject cc = CopyNode(child.gameObject, map);
                cc.transform.m_parent = go.transform;
                go.transform.m_children.Add(cc.transform);
            }
            return go;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type t) { return m_components.FirstOrDefault(t.IsInstanceOfType); }
        public Component GetComponent(string type) { return m_components.FirstOrDefault(c => c.GetType().Name == type); }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() { return m_components.OfType<T>().ToArray(); }
        public Component[] GetComponents(Type t) { return m_components.Where(t.IsInstanceOfType).ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type t) { return GetComponentsInChildren(t, false).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }

        public Component[] GetComponentsInChildren(Type t, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(t, includeInactive, found, true);
            return found.ToArray();
        }

        private void Collect(Type t, bool includeInactive, List<Component> found, bool top)
        {
            if (!includeInactive && !activeInHierarchy) { return; }
            found.AddRange(m_components.Where(t.IsInstanceOfType));
            foreach (Transform child in transform.m_children) { child.gameObject.Collect(t, includeInactive, found, false); }
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        /// <summary>
        /// Inactive objects are searched too, whereas Unity's default skips components on inactive
        /// GameObjects.
        /// </summary>
        public Component GetComponentInParent(Type t)
        {
            for (Transform tr = transform; tr != null; tr = tr.parent)
            {
                Component c = tr.gameObject.GetComponent(t);
                if (c != null) { return c; }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        /// <summary>
        /// includeInactive is ignored and every object up the chain is searched; Unity with false
        /// leaves inactive ones out.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform tr = transform; tr != null; tr = tr.parent) { found.AddRange(tr.gameObject.GetComponents<T>()); }
            return found.ToArray();
        }

        /// <summary>
        /// options is ignored: no error is logged when nothing receives the message, as Unity does
        /// for RequireReceiver.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in m_components.ToArray()) { StubEngine.Send(c, method, value); }
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public partial class Component : Object
    {
        internal GameObject m_go;

        public GameObject gameObject { get { return m_go; } }
        public Transform transform { get { return m_go.transform; } }
        public override string name { get { return m_go != null ? m_go.name : base.name; } set { if (m_go != null) { m_go.name = value; } else { base.name = value; } } }
        public string tag { get { return m_go.tag; } set { m_go.tag = value; } }
        public bool CompareTag(string t) { return m_go.CompareTag(t); }

        internal virtual Component CopyFor(GameObject go)
        {
            // Every field, serialized or not, is copied; Unity's Instantiate copies serialized
            // fields, private [SerializeField] ones included, and leaves the rest at their
            // defaults.
            var c = (Component)MemberwiseClone();
            c.m_id = ++s_nextId;
            c.m_go = go;
            // A serializable plain class held in a field is the copy's own, as the engine copies it.
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                // Only public fields get their own copy, one level deep, while Unity also copies
                // private serialized fields and copies nested objects fully.
                if (f.FieldType.IsClass && f.FieldType.IsSerializable && f.FieldType.Assembly != typeof(object).Assembly && !typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is object v)
                {
                    f.SetValue(c, s_clone.Invoke(v, null));
                }
            }
            c.AfterCopy();
            return c;
        }

        internal virtual void AfterCopy() { }
        private static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public T GetComponent<T>() { return m_go.GetComponent<T>(); }
        public Component GetComponent(Type t) { return m_go.GetComponent(t); }
        public bool TryGetComponent<T>(out T c) { return m_go.TryGetComponent(out c); }
        public T[] GetComponents<T>() { return m_go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_go.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>() { return m_go.GetComponentsInParent<T>(); }
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { m_go.SendMessage(method, value, options); }
    }

    public partial class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) { return; }
                m_enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) { StubEngine.Send(this, value ? "OnEnable" : "OnDisable"); }
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awake;
        internal bool m_started;

        internal override void AfterCopy() { m_awake = false; m_started = false; }

        public Coroutine StartCoroutine(IEnumerator routine) { return StubEngine.StartCoroutine(this, routine); }
        public void StopCoroutine(Coroutine c) { if (c != null) { c.m_done = true; } }
        public void StopCoroutine(IEnumerator routine) { StubEngine.StopCoroutines(this, routine); }
        public void StopAllCoroutines() { StubEngine.StopCoroutines(this, null); }
        public void Invoke(string method, float time) { StubEngine.Invoke(this, method, time, -1f); }
        public void InvokeRepeating(string method, float time, float repeatRate) { StubEngine.Invoke(this, method, time, repeatRate); }
        public void CancelInvoke() { StubEngine.CancelInvoke(this, null); }
        public void CancelInvoke(string method) { StubEngine.CancelInvoke(this, method); }
        public bool IsInvoking(string method) { return StubEngine.IsInvoking(this, method); }
        public static void print(object message) { Debug.Log(message); }
    }
}
