// Stand-in for Unity (UnityEngine objects: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// RectTransform and the attributes the scripts carry), written from this project's calls. Object lifetime,
// null semantics of destroyed objects, the hierarchy and its local and world pose are real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model. A GameObject owns a list of components headed by its
    /// Transform (a RectTransform when a UI type needs one), and a destroyed object equals null
    /// through the overloaded operators and the bool conversion. Each Transform keeps its local
    /// pose and child list and derives its world values by walking up its parents. Creation, added
    /// components, activation and enabling are reported to Engine, and the find methods query
    /// Engine for their results.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type Type; public RequireComponent(Type type) { Type = type; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string ownName = "";
        public virtual string name { get => ownName; set => ownName = value; }
        internal virtual bool Alive => !destroyed;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && o.Alive;
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || !a.Alive, bn = ReferenceEquals(b, null) || !b.Alive;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive;
        public override int GetHashCode() => id;
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object o) { if (o) Engine.Destroy(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) { go = go.transform.root.gameObject; go.scene = Engine.DontDestroyScene; }
        }

        internal Object CloneShallow() { var c = (Object)MemberwiseClone(); c.id = ++nextId; c.destroyed = false; return c; }
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Instantiate(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original, null, false);
        public static T FindAnyObjectByType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored here, so results come in the order Engine.Find yields; Unity
        /// sorts by instance ID when given FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => Engine.Find<T>(inactive == FindObjectsInactive.Include).ToArray();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        public Scene scene { get; internal set; }
        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            scene = Engine.ActiveScene;
            bool rect = types.Any(t => t == typeof(RectTransform) || Engine.NeedsRect(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.Register(this);
            foreach (var t in types) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => Alive && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy; selfActive = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) { Engine.MakeRect(this); return transform; }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.Type != null && !GetComponent(req.Type)) AddComponent(req.Type);
            if (Engine.NeedsRect(type) && !(transform is RectTransform)) Engine.MakeRect(this);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Added(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c.Alive && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c.Alive && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.FindInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.FindAllInChildren<T>(includeInactive);
        /// <summary>
        /// This stub also returns components on inactive parents; Unity's GetComponentInParent
        /// without includeInactive skips inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() => transform.FindInParent<T>();
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => g.activeInHierarchy && (g.name == name || (name.Contains('/') && Engine.PathOf(g.transform).EndsWith(name))));
        public static GameObject CreatePrimitive(PrimitiveType type) => Engine.Primitive(type);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal override bool Alive => !destroyed && gameObject != null && !gameObject.destroyed;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// This stub has only a setter; Unity's Component.tag can also be read.
        /// </summary>
        public string tag { set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (gameObject != null && gameObject.activeInHierarchy) Engine.EnabledChanged(this, value); }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        public Transform parent { get => parentT; }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 wl = lossyScale;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            if (p != null) { p.children.Add(this); gameObject.scene = p.gameObject.scene; }
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? wl.x / ps.x : wl.x, ps.y != 0 ? wl.y / ps.y : wl.y, ps.z != 0 ? wl.z / ps.z : wl.z);
            }
            if (was != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject, !was);
        }
        /// <summary>
        /// This stub leaves a root transform where it is, while Unity reorders it among its scene's
        /// root objects.
        /// </summary>
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.children.Remove(this); parentT.children.Insert(Mathf.Clamp(i, 0, parentT.children.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.Alive && c.gameObject.name == part); if (t == null) return null; }
            return t;
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Matrix4x4 localToWorldMatrix => parentT != null ? parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls) : Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT != null ? parentT.localToWorldMatrix.MultiplyPoint3x4(lp) : lp;
            set => localPosition = parentT != null ? parentT.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value); }
        public void Rotate(Vector3 axis, float angle, Space space) { var q = Quaternion.AngleAxis(angle, axis); if (space == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(result, includeInactive); }
        public Vector3 lossyScale { get { var s = ls; for (var t = parentT; t != null; t = t.parentT) s = Vector3.Scale(s, t.ls); return s; } }
        public Vector3 right { get => rotation * Vector3.right; }
        public Vector3 forward { get => rotation * Vector3.forward; }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { var d = target - position; if (d.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void Rotate(Vector3 euler, Space space = Space.Self) { var q = Quaternion.Euler(euler); if (space == Space.Self) localRotation = lr * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z, Space space = Space.Self) => Rotate(new Vector3(x, y, z), space);

        internal T FindInChildren<T>(bool inactive)
        {
            if (!inactive && !gameObject.activeInHierarchy) return default;
            var own = gameObject.GetComponent<T>(); if (own != null) return own;
            foreach (var c in children) { var r = c.FindInChildren<T>(inactive); if (r != null) return r; }
            return default;
        }
        internal T[] FindAllInChildren<T>(bool inactive) { var list = new List<T>(); Collect(list, inactive); return list.ToArray(); }
        void Collect<T>(List<T> list, bool inactive)
        {
            if (!inactive && !gameObject.activeInHierarchy) return;
            list.AddRange(gameObject.GetComponents<T>());
            foreach (var c in children.ToList()) c.Collect(list, inactive);
        }
        internal T FindInParent<T>()
        {
            for (var t = this; t != null; t = t.parentT) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal void CopyPose(Transform from) { lp = from.lp; lr = from.lr; ls = from.ls; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        bool IsRoot => !(parentT is RectTransform);
        // The rect about its pivot, sized as in its canvas (the parent's size drives the anchors).
        public Rect rect { get { var size = CanvasRect().size; return new Rect(-Vector2.Scale(pivot, size), size); } }
        // The rect in its canvas's units, origin bottom-left of the canvas.
        internal Rect CanvasRect()
        {
            if (IsRoot) return new Rect(Vector2.zero, Engine.CanvasSize(this));
            var pr = ((RectTransform)parentT).CanvasRect(); Vector2 origin = pr.position, ps = pr.size;
            var size = Vector2.Scale(anchorMax - anchorMin, ps) + sizeDelta;
            var anchorRef = origin + Vector2.Scale(ps, anchorMin) + Vector2.Scale(anchorMax - anchorMin, Vector2.Scale(ps, pivot));
            var pivotPos = anchorRef + anchoredPosition;
            return new Rect(pivotPos - Vector2.Scale(pivot, size), size);
        }
        // Corners in the canvas's units about the root's pivot: 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right.
        public void GetWorldCorners(Vector3[] c)
        {
            // Unity gives these corners in world space, through each transform's position,
            // rotation and scale. This stub uses only anchors, pivots, sizes and anchored
            // positions, so moving, rotating or scaling a RectTransform or its canvas leaves the
            // corners unchanged.
            var r = CanvasRect(); var root = this; while (root.parentT is RectTransform up) root = up; var o = Vector2.Scale(Engine.CanvasSize(root), root.pivot);
            c[0] = new Vector2(r.xMin, r.yMin) - o; c[1] = new Vector2(r.xMin, r.yMax) - o; c[2] = new Vector2(r.xMax, r.yMax) - o; c[3] = new Vector2(r.xMax, r.yMin) - o;
        }
        internal void CopyRect(RectTransform o) { anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot; anchoredPosition = o.anchoredPosition; sizeDelta = o.sizeDelta; }
    }
}
