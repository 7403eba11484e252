// Stand-in for Unity's object model (UnityEngine.CoreModule): Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform, plus Time, Debug, Application, LayerMask and the attributes src/ uses.
// GameObject.AddComponent creates the component and runs its Awake as the engine would; a destroyed
// Object compares equal to null, as in Unity. Transform keeps a real parent/child hierarchy.
// Instantiate points a copy's references into the original hierarchy at the copy's own parts, and a copy of
// a script takes only the fields Unity serializes from its original; a prefab
// (MarkAsPrefab) takes no part in the scene; Time.Advance is the engine's frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        internal static readonly List<Object> Live = new List<Object>();
        public string name { get; set; } = "";

        protected Object() => Live.Add(this);

        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => name;

        /// <summary>
        /// The object is destroyed at once here; Unity only marks it, destroys it at the end of the
        /// current frame, and it still compares unequal to null until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float delay)
        {
            if (delay <= 0f) DestroyImmediate(obj);
            else if (obj is not null) Delayed.Add((obj, Time.time + delay));
        }

        internal static readonly List<(Object target, float at)> Delayed = new List<(Object, float)>();

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.OnDestroying();
            obj.destroyed = true;
            Live.Remove(obj);
        }

        internal virtual void OnDestroying() { }

        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneObject(parent);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!instantiateInWorldSpace) return Instantiate(original, parent);
            var clone = (T)original.CloneObject(null);
            (clone is GameObject go ? go.transform : (clone as Component)?.transform)?.SetParent(parent, true);
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The copy's Awake has already run inside CloneObject before its position and rotation
            // are set here; Unity places the copy before its Awake runs.
            var clone = (T)original.CloneObject(null);
            var transform = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            if (transform != null) { transform.position = position; transform.rotation = rotation; }
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = Instantiate(original, position, rotation);
            var transform = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            transform?.SetParent(parent, true);
            return clone;
        }

        /// <summary>
        /// A component given to Instantiate is copied alone: the copy still points at the
        /// original's GameObject and does not join its component list. Unity copies the whole
        /// GameObject and returns the matching component.
        /// </summary>
        internal virtual Object CloneObject(Transform parent)
        {
            var copy = (Object)MemberwiseClone();
            Live.Add(copy);
            copy.name = name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => o != null && InScene(o)).ToArray();

        /// <summary>As in Unity, prefabs and inactive objects are not found in the scene.</summary>
        internal static bool InScene(Object o) => o switch
        {
            GameObject g => g.inScene && g.activeInHierarchy,
            Component c => c.gameObject != null && c.gameObject.inScene && c.gameObject.activeInHierarchy,
            _ => true
        };
        /// <summary>
        /// The sort mode is ignored, and results come in the live list's order either way; Unity
        /// sorts by instance id when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf_ = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
        }
        private bool isPrefab;
        /// <summary>The host's prefab asset: it and its children take no part in physics, searches or frames.</summary>
        public void MarkAsPrefab() => isPrefab = true;
        internal bool inScene => !transform.root.gameObject.isPrefab;

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This is always the default Scene here, whose null name makes isLoaded false; Unity
        /// returns the scene the object belongs to.
        /// </summary>
        public Scene scene => default;

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            activeSelf_ = value;
            // Only this object's own scripts get OnEnable or OnDisable, even disabled ones and
            // even under an inactive parent. Unity sends these messages to every enabled script in
            // the hierarchy whose active-in-hierarchy state changes.
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
                Component.Invoke(behaviour, value ? "OnEnable" : "OnDisable");
        }

        public bool CompareTag(string other) => tag == other;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var component = AddComponentInternal(type);
            // Awake runs at once here, even on an inactive object; Unity defers Awake until the
            // object becomes active.
            Component.Invoke(component, "Awake");
            if (activeInHierarchy && component is Behaviour { enabled: true }) Component.Invoke(component, "OnEnable");
            return component;
        }

        /// <summary>As in Unity, a RectTransform takes the place of the plain Transform.</summary>
        private Transform ReplaceTransform(Type type)
        {
            var old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var replacement = (Transform)Activator.CreateInstance(type, true);
            replacement.gameObject = this;
            replacement.name = name;
            replacement.TakeHierarchyFrom(old);
            components[0] = replacement;
            DestroyImmediate(old);
            return replacement;
        }

        private Component AddComponentInternal(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.Where(c => c != null).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c != null && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c != null).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject Find(string name) => FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Cylinder, Plane and Quad all get a MeshCollider here, whereas Unity gives its
                // cylinder primitive a CapsuleCollider.
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal override void OnDestroying()
        {
            // As in Unity, every OnDestroy of the hierarchy runs while the whole object is still there.
            foreach (var component in transform.GetComponentsInChildren<Component>(true)) component.NotifyDestroy();
            foreach (Transform child in transform.Cast<Transform>().ToArray()) DestroyImmediate(child.gameObject);
            transform.SetParent(null);
            foreach (var component in components.ToArray().Reverse()) DestroyImmediate(component);
        }

        internal override Object CloneObject(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(map);
            copy.name = name + "(Clone)";
            foreach (var clone in map.Values.OfType<Component>()) if (clone is not Transform) RemapFields(clone, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var clone in map.Values.OfType<Component>().ToArray()) if (clone is not Transform) Component.Invoke(clone, "Awake");
            return copy;
        }

        /// <summary>Copies this object, its components and children; the map pairs each original part with its copy.</summary>
        private GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag };
            copy.activeSelf_ = activeSelf_;
            var t = copy.transform;
            t.localPosition = transform.localPosition; t.localRotation = transform.localRotation; t.localScale = transform.localScale;
            map[this] = copy;
            map[transform] = t;
            foreach (var component in components.Skip(1))
            {
                var clone = component.CloneComponent();
                clone.gameObject = copy;
                copy.components.Add(clone);
                Live.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in transform.Cast<Transform>().ToArray()) child.gameObject.CloneTree(map).transform.SetParent(t, false);
            return copy;
        }

        /// <summary>As in Unity, a copy's references to parts of the original point at the copy's parts, and its arrays and lists are its own.</summary>
        private static void RemapFields(Component clone, Dictionary<Object, Object> map)
        {
            object Remap(object value) => value is Object o && map.TryGetValue(o, out var mapped) ? mapped : value;
            for (var type = clone.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(clone);
                    if (value is Array array)
                    {
                        var copy = (Array)array.Clone();
                        for (var i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i)), i);
                        field.SetValue(clone, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) copy.Add(Remap(item));
                        field.SetValue(clone, copy);
                    }
                    else if (value is Object) field.SetValue(clone, Remap(value));
                }
            }
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                // The starting object is judged by its own active flag. So with includeInactive
                // false, an active object under an inactive parent is still searched, where Unity
                // checks activeInHierarchy.
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        /// <summary>
        /// Inactive ancestors are searched too; Unity's GetComponentInParent skips inactive objects
        /// unless asked to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }
        public bool CompareTag(string other) => gameObject.CompareTag(other);

        internal virtual Component CloneComponent() => (Component)MemberwiseClone();

        private bool destroyNotified;

        internal virtual void NotifyDestroy()
        {
            if (destroyNotified) return;
            destroyNotified = true;
            Invoke(this, "OnDestroy");
        }

        internal override void OnDestroying()
        {
            NotifyDestroy();
            gameObject?.components.Remove(this);
        }

        private static readonly Dictionary<(Type, string, Type), MethodInfo> Messages = new Dictionary<(Type, string, Type), MethodInfo>();

        internal static bool Handles(object target, string method) => FindMessage(target.GetType(), method, null) != null;

        /// <summary>The engine's message method on the type or a base type, taking no parameter or the one given.</summary>
        private static MethodInfo FindMessage(Type targetType, string method, Type parameter)
        {
            if (Messages.TryGetValue((targetType, method, parameter), out var found)) return found;
            var parameters = parameter == null ? Type.EmptyTypes : new[] { parameter };
            for (var type = targetType; type != null && type != typeof(Component); type = type.BaseType)
            {
                found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                if (found != null) break;
            }
            return Messages[(targetType, method, parameter)] = found;
        }

        internal static void Invoke(object target, string method) => Invoke(target, method, null);

        /// <summary>Sends the engine's message to the target, with the argument when one is given.</summary>
        internal static void Invoke(object target, string method, object argument)
        {
            var m = FindMessage(target.GetType(), method, argument?.GetType());
            if (m == null) return;
            try { m.Invoke(target, argument == null ? null : new[] { argument }); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Behaviour : Component
    {
        private bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                // OnEnable or OnDisable runs here even when the GameObject is inactive; Unity
                // sends them only to an object that is active in the hierarchy.
                if (this is MonoBehaviour) Invoke(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled_ && gameObject.activeInHierarchy;
    }

    public class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal bool done;
        /// <summary>When the routine last yielded.</summary>
        internal float yieldedAt;

        /// <summary>True while what the routine last yielded still holds it: a wait, an unfinished routine or a custom instruction.</summary>
        internal bool Waiting => routine.Current switch
        {
            WaitForSeconds wait => Time.time < yieldedAt + wait.seconds,
            Coroutine inner => !inner.done,
            CustomYieldInstruction custom => custom.keepWaiting,
            _ => false
        };
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class CustomYieldInstruction : IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    /// <summary>
    /// Runs coroutines step by step: StartCoroutine advances the routine to its first yield, and
    /// the host's frame loop (Time.Advance) resumes every live routine once per frame.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly List<(MonoBehaviour owner, Coroutine coroutine)> Running = new List<(MonoBehaviour, Coroutine)>();
        private bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine, yieldedAt = Time.time };
            if (routine.MoveNext()) Running.Add((this, coroutine));
            else coroutine.done = true;
            return coroutine;
        }

        public void StopAllCoroutines() => Running.RemoveAll(r => r.owner == this);

        /// <summary>
        /// The delay is ignored and the method runs at once; Unity calls it after that many
        /// seconds.
        /// </summary>
        public void Invoke(string methodName, float time) => Invoke(this, methodName);

        /// <summary>
        /// As in Unity, a copy of a script takes from its original only the fields Unity serializes (public or
        /// [SerializeField], not readonly or [NonSerialized], of a serializable type); its other fields start from
        /// their initializers, as a new component's do. The stand-ins' own classes keep all their state, as the
        /// engine's native parts and the game's serialized fields do.
        /// </summary>
        internal override Component CloneComponent()
        {
            var copy = base.CloneComponent();
            if (GetType().Assembly == typeof(MonoBehaviour).Assembly) return copy;
            var fresh = (Object)Activator.CreateInstance(GetType(), true);
            Live.Remove(fresh);
            for (var type = GetType(); type.Assembly != typeof(MonoBehaviour).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField))) || !Serializable(field.FieldType))
                        field.SetValue(copy, field.GetValue(fresh));
            return copy;
        }

        private static bool Serializable(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) ||
            (type.IsValueType && type.Namespace == typeof(Object).Namespace) ||
            (type.IsArray ? Serializable(type.GetElementType()) :
             type.IsGenericType ? type.GetGenericTypeDefinition() == typeof(List<>) && Serializable(type.GetGenericArguments()[0]) :
             (type.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(type) && type.Namespace?.StartsWith("System") != true);

        internal static void StepCoroutines()
        {
            foreach (var entry in Running.ToArray())
            {
                var (owner, coroutine) = entry;
                // A coroutine keeps running while its owner is disabled or its object is inactive,
                // and stops only when the owner is destroyed or StopAllCoroutines runs; Unity
                // stops coroutines when their object is deactivated. A yielded IEnumerator that is
                // not a Coroutine only waits one frame here, instead of running as a nested
                // routine.
                if (!Running.Contains(entry) || (owner != null && coroutine.Waiting)) continue;
                if (owner == null || !coroutine.routine.MoveNext()) { coroutine.done = true; Running.Remove(entry); }
                else coroutine.yieldedAt = Time.time;
            }
        }

        /// <summary>
        /// The engine's frame: Start once, then Update on every live, enabled behaviour in the scene, the
        /// coroutines, LateUpdate and OnGUI; a thrown exception is logged and the frame goes on, as in Unity.
        /// </summary>
        internal static void RunFrame()
        {
            var behaviours = Live.OfType<MonoBehaviour>().Where(b => b != null && InScene(b)).ToArray();
            // No FixedUpdate pass runs, and DefaultExecutionOrder is not applied: scripts run in
            // the order they joined the live list.
            foreach (var method in new[] { "Update", null, "LateUpdate", "OnGUI" })
            {
                if (method == null) { StepCoroutines(); continue; }
                if (method == "OnGUI") GUI.Shown.Clear();
                foreach (var behaviour in behaviours)
                {
                    if (behaviour == null || !behaviour.isActiveAndEnabled || !behaviour.gameObject.inScene) continue;
                    try
                    {
                        if (!behaviour.started) { behaviour.started = true; Invoke(behaviour, "Start"); }
                        if (Handles(behaviour, method)) Invoke(behaviour, method);
                    }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        internal override void OnDestroying()
        {
            StopAllCoroutines();
            base.OnDestroying();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parent_;

        internal void TakeHierarchyFrom(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            parent_ = old.parent_;
            if (parent_ != null) parent_.children[parent_.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var child in children) child.parent_ = this;
            old.parent_ = null;
            old.children.Clear();
        }
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parent_; set => SetParent(value); }
        public Transform root => parent_ == null ? this : parent_.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent_ == null ? 0 : parent_.children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (parent_ == null) return; parent_.children.Remove(this); parent_.children.Insert(Mathf.Clamp(index, 0, parent_.children.Count), this); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 lossyScale => parent_ == null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);

        public Vector3 position
        {
            get => parent_ == null ? localPosition : parent_.TransformPoint(localPosition);
            set => localPosition = parent_ == null ? value : parent_.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent_ == null ? localRotation : parent_.rotation * localRotation;
            set => localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            var worldRotation = rotation;
            parent_?.children.Remove(this);
            parent_ = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) { var local = InverseTransformDirection(vector); var scale = lossyScale; return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z); }
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);

        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(Vector3 eulers, Space relativeTo) => rotation = relativeTo == Space.World ? Quaternion.Euler(eulers) * rotation : rotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var direction = worldPosition - position;
            if (direction.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(direction, worldUp);
        }
        public void LookAt(Transform target) => LookAt(target.position);

        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part || c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent_) if (t == ancestor) return true;
            return false;
        }

        internal override Component CloneComponent() => throw new InvalidOperationException("Transforms are cloned with their GameObject.");
    }

    public enum Space { World, Self }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 0.02f;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// timeScale is stored but never applied, so time and deltaTime move by the full step and
        /// the unscaled values equal the scaled ones; in Unity, timeScale scales both time and
        /// deltaTime.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>The engine's frame step: moves the clock on, runs the frame, plays audio on, then destroys what is due.</summary>
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
            MonoBehaviour.RunFrame();
            foreach (var source in Object.FindObjectsOfType<AudioSource>()) source.Advance(seconds);
            foreach (var due in Object.Delayed.Where(d => d.at <= time).ToArray())
            {
                Object.Delayed.Remove(due);
                Object.DestroyImmediate(due.target);
            }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Log and LogWarning only write to the console and never raise
        /// Application.logMessageReceived, which Unity raises for every log message.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) { Console.Error.WriteLine(message); Application.Report(message?.ToString(), "", LogType.Error); }
        public static void LogException(Exception exception) { Console.Error.WriteLine(exception); Application.Report(exception.Message, exception.StackTrace, LogType.Exception); }
    }

    public static class Application
    {
        /// <summary>The user's save folder; the host may point it elsewhere.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CompanyItemsHost");
        /// <summary>
        /// This is a fixed value here; Unity returns the project's version setting.
        /// </summary>
        public static string version => "0";
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Report(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        /// <summary>
        /// All layers start unnamed, so even "Default" gives -1 until the host calls SetLayerName;
        /// in Unity, built-in layers such as Default (layer 0) are always named.
        /// </summary>
        private static readonly string[] Names = new string[32];

        /// <summary>The host names its layers; unnamed layers answer -1 to NameToLayer.</summary>
        public static void SetLayerName(int layer, string name) => Names[layer] = name;
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var n in layerNames) { var layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The order is kept, but the frame loop never uses it; Unity runs scripts with a lower order
    /// earlier.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The type is discarded, so AddComponent adds no required component here; Unity adds the
        /// required component first.
        /// </summary>
        public RequireComponent(Type type) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => name != null;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        private static Scene active = new Scene { name = "SampleSceneRelay" };
        private static readonly List<Scene> loaded = new List<Scene> { active };
        public static Scene GetSceneByName(string name) => loaded.Find(scene => scene.name == name);

        /// <summary>The host's scene load: a single load replaces the loaded scenes and becomes active; an additive one joins them.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { name = sceneName };
            // A single load here only resets the scene list and destroys no object, whereas Unity
            // unloads the old scenes' objects.
            if (mode == LoadSceneMode.Single) { loaded.Clear(); active = scene; }
            loaded.RemoveAll(other => other.name == sceneName);
            loaded.Add(scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace UnityEngine
{
    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message) : base(message) { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        /// <summary>
        /// Neither event class here has AddListener, so their listener lists stay empty and Invoke
        /// does nothing; Unity's events call every added listener.
        /// </summary>
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not called here, unlike Unity's CreateInstance, which calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class JsonUtility
    {
        private static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// System.Text.Json with IncludeFields writes public fields and public properties, but no
        /// private [SerializeField] field; Unity's JsonUtility writes the fields Unity serializes
        /// and no properties.
        /// </summary>
        public static string ToJson(object obj) => System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), Options);
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);
    }
}
