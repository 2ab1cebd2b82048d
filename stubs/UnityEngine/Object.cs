// A plain stand-in for Unity's engine objects and scene hierarchy (Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, Coroutine), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The base of every engine object. A destroyed object compares equal to null and converts to
    /// false; Equals and GetHashCode stay by reference.
    /// </summary>
    public class Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();

        private string _name = "";
        internal bool destroyed;
        internal bool dying;
        internal bool keptOnLoad;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        public static void Destroy(Object obj)
        {
            if (obj is Transform t && !t.owner.dying)
            {
                throw new InvalidOperationException("A Transform cannot be destroyed; destroy its GameObject instead");
            }
            if (!IsNull(obj)) { obj.DestroyNow(); }
        }

        internal void DestroyNow()
        {
            if (dying) { return; }
            dying = true;
            OnDestroyed();
        }

        /// <summary>Marks the object to survive scene loads (this stand-in loads no scenes).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) { return; }
            target.keptOnLoad = true;
        }

        // Ends the object; GameObject and Component add their own teardown.
        internal virtual void OnDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        /// <summary>Every live object of the type, active or not.</summary>
        internal static T[] FindAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
            {
                if (o is T t) { found.Add(t); }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (Type type in components) { AddComponent(type); }
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;
                return !dying && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>The first live, active GameObject with the name; null if there is none.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in FindAll<GameObject>())
            {
                if (go.name == name && go.activeInHierarchy) { return go; }
            }
            return null;
        }

        internal static void AwakeTree(Transform t)
        {
            foreach (Component c in t.gameObject._components.ToArray())
            {
                if (c is MonoBehaviour b) { b.AwakeOnce(); }
            }
            foreach (Transform child in t.Children.ToArray()) { AwakeTree(child); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds a component of the type; a behaviour in an active hierarchy gets Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            if (destroyed) { throw new InvalidOperationException("AddComponent on destroyed GameObject " + name); }
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
            {
                throw new ArgumentException("Cannot add a component of type " + type);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.All.Add(behaviour);
                if (activeInHierarchy) { behaviour.AwakeOnce(); }
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            _components.Add(component);
        }

        internal void Detach(Component component) { _components.Remove(component); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed) { return c; }
            }
            return null;
        }

        internal T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in _components)
            {
                if (c is T t && !c.destroyed) { found.Add(t); }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>This object's and its descendants' components of the type, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) { return; }
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.Children) { Collect(child, includeInactive, found); }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return (T)(object)GetComponentInParent(typeof(T), includeInactive);
        }

        /// <summary>The first component of the type on this object or the nearest ancestor.</summary>
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) { continue; }
                Component c = t.gameObject.GetComponent(type);
                if (c != null) { return c; }
            }
            return null;
        }

        /// <summary>
        /// Invokes the named one-parameter instance method (public or not) on every active and
        /// enabled MonoBehaviour here, as physics messages are delivered.
        /// </summary>
        internal void SendMessageToBehaviours(string method, object argument)
        {
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour b && b.isActiveAndEnabled)
                {
                    MethodInfo m = MonoBehaviour.FindMessage(b.GetType(), method, 1);
                    if (m != null && (argument == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(argument)))
                    {
                        MonoBehaviour.Call(b, m, new[] { argument });
                    }
                }
            }
        }

        /// <summary>Destroys the children first, then the components (behaviours get OnDestroy), then this.</summary>
        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) { child.gameObject.DestroyNow(); }
            foreach (Component c in _components.ToArray())
            {
                if (!(c is Transform)) { c.DestroyNow(); }
            }
            transform.SetParent(null, false);
            transform.DestroyNow();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get { return owner.tag; } }
        public override string name { get { return owner != null ? owner.name : base.name; } set { if (owner != null) { owner.name = value; } else { base.name = value; } } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return owner.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type, bool includeInactive = false) { return owner.GetComponentInParent(type, includeInactive); }

        /// <summary>Removes this component from its GameObject.</summary>
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            owner?.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; } = true;
        public bool isActiveAndEnabled => !dying && enabled && owner != null && owner.activeInHierarchy;
    }

    /// <summary>A running coroutine, as StartCoroutine returns it.</summary>
    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal bool finished;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        /// <summary>
        /// Runs the routine to its next yield unless it still waits on an operation. A yielded
        /// IEnumerator runs nested; a yielded AsyncOperation is waited on until done.
        /// </summary>
        internal void Step()
        {
            if (waitingOn is AsyncOperation op && !op.isDone) { return; }
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    (top as IDisposable)?.Dispose();
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is AsyncOperation wait && !wait.isDone) { waitingOn = wait; }
                return;
            }
            finished = true;
        }

        // Ends the routine, running its finally blocks.
        internal void Stop()
        {
            finished = true;
            while (stack.Count > 0) { (stack.Pop() as IDisposable)?.Dispose(); }
        }
    }

    /// <summary>A script. The engine loop finds its Awake, Start, FixedUpdate, Update, LateUpdate,
    /// OnGUI and OnDestroy by name, public or not.</summary>
    public class MonoBehaviour : Behaviour
    {
        // Every behaviour ever added and not yet destroyed, in order of adding.
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> Messages = new Dictionary<(Type, string, int), MethodInfo>();

        internal bool awoken;
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Starts the routine and runs it to its first yield now.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) { throw new ArgumentNullException(nameof(routine)); }
            if (!isActiveAndEnabled) { throw new InvalidOperationException("Coroutine couldn't be started because " + name + " is inactive"); }
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        private void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray()) { c.Stop(); }
            coroutines.Clear();
        }

        internal void AwakeOnce()
        {
            if (awoken || destroyed) { return; }
            awoken = true;
            SendMessage("Awake");
        }

        /// <summary>Calls the named parameterless instance method, public or not, if the type has one.</summary>
        internal void SendMessage(string method)
        {
            MethodInfo m = FindMessage(GetType(), method, 0);
            if (m != null) { Call(this, m, null); }
        }

        internal static MethodInfo FindMessage(Type type, string method, int parameterCount)
        {
            var key = (type, method, parameterCount);
            if (Messages.TryGetValue(key, out MethodInfo found)) { return found; }
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == method && m.GetParameters().Length == parameterCount) { found = m; break; }
                }
            }
            Messages[key] = found;
            return found;
        }

        /// <summary>Calls a message; an exception is reported and the loop goes on, as the engine does.</summary>
        internal static void Call(MonoBehaviour target, MethodInfo method, object[] args)
        {
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("Exception in " + target.GetType().Name + "." + method.Name + ": " + ex.InnerException);
            }
        }

        internal override void OnDestroyed()
        {
            StopAllCoroutines();
            if (awoken) { SendMessage("OnDestroy"); }
            All.Remove(this);
            base.OnDestroyed();
        }
    }

    /// <summary>Position, rotation and scale, local to the parent and composed into world space.</summary>
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return _parent; } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        /// <summary>The world scale: the local scales multiplied up the hierarchy (rotation ignored).</summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>Re-parents; with worldPositionStays the world position, rotation and (as far as it can) scale are kept.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == _parent) { return; }
            for (Transform t = newParent; t != null; t = t._parent)
            {
                if (t == this) { throw new InvalidOperationException("Cannot parent " + name + " under its own child"); }
            }
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
                localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            if (newParent != null && gameObject.activeInHierarchy) { GameObject.AwakeTree(this); }
        }

        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        /// <summary>True for this transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform other)
        {
            if (other == null) { return false; }
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other) { return true; }
            }
            return false;
        }

    }
}
