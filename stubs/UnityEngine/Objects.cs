// A stand-in for the Unity engine: objects, the scene hierarchy, the frame loop, time, input
// and the console log. Only what the plugin and the other stand-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Every object stays in GameObject.Live until it is released. Each GameObject owns its
    /// component list, and each Transform owns its child list. Awake and OnDestroy are found by
    /// reflection and called when objects are woken or released, while the host-driven Engine frame
    /// loop sends Update and LateUpdate. Instantiate copies a hierarchy by reflection and points
    /// references inside it at their copies.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string objectName = "";
        [NonSerialized] internal bool destroyed;
        public HideFlags hideFlags { get; set; }
        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>A destroyed object is false, and equal to null, as in the engine.</summary>
        public static implicit operator bool(Object target) => target is not null && !target.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a.destroyed;
            if (a is null) return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object target ? this == target : other is null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// This returns only the name, while Unity's ToString also adds the type in parentheses
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Destroys at once: children, components, and OnDestroy on each behaviour.</summary>
        public static void Destroy(Object target)
        {
            // Unity waits until the end of the current frame before it destroys the object. Code
            // that expects the object to last until then will behave differently here.
            if (target) target.Release();
        }

        internal virtual void Release() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original switch
            {
                GameObject gameObject => gameObject,
                Component component => component.gameObject,
                _ => throw new NotSupportedException("Only game objects and components are copied."),
            };
            var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = Copier.CopyTree(source, copies);
            copy.name = source.name + "(Clone)";
            foreach (var pair in copies.ToArray())
                if (pair.Value is Component component) Copier.CopyFields((Component)pair.Key, component, copies);
            // Awake runs once the copy is whole and in its place.
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)copies[original];
        }

        /// <summary>
        /// Copies as the engine's serializer does: values, references inside the copied hierarchy
        /// pointed at their copies, lists, arrays, events and serializable classes copied too.
        /// Other fields keep what the new object's constructor gave them.
        /// </summary>
        private static class Copier
        {
            internal static GameObject CopyTree(GameObject source, Dictionary<object, object> copies)
            {
                // Inactive while it is built, so nothing in it wakes before its fields are copied.
                var copy = new GameObject(source.name, source.transform.GetType()) { layer = source.layer, tag = source.tag, activeSelf = false };
                copies[source] = copy;
                copies[source.transform] = copy.transform;
                foreach (var component in source.components)
                {
                    if (component is Transform) continue;
                    var made = (Component)Activator.CreateInstance(component.GetType(), true);
                    made.owner = copy;
                    copy.components.Add(made);
                    copies[component] = made;
                }
                foreach (var child in source.transform.children)
                    CopyTree(child.gameObject, copies).transform.SetParent(copy.transform, false);
                copy.activeSelf = source.activeSelf;
                return copy;
            }

            internal static void CopyFields(object source, object target, Dictionary<object, object> copies)
            {
                for (var type = source.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Private fields are copied too, even without SerializeField. In Unity's
                        // clone, private fields that are not serialized keep their default values.
                        if (field.IsDefined(typeof(NonSerializedAttribute)) || field.IsInitOnly && field.FieldType.IsClass) continue;
                        var value = field.GetValue(source);
                        if (TryCopy(value, field.FieldType, copies, out var copied)) field.SetValue(target, copied);
                    }
            }

            private static bool TryCopy(object value, Type type, Dictionary<object, object> copies, out object copied)
            {
                copied = value;
                if (value is null || type.IsValueType || value is string) return true;
                if (value is Object target)
                {
                    if (copies.TryGetValue(target, out var inside)) copied = inside;
                    return true;
                }
                if (value is Array array)
                {
                    var made = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        if (TryCopy(array.GetValue(i), made.GetType().GetElementType(), copies, out var element)) made.SetValue(element, i);
                    copied = made;
                    return true;
                }
                var valueType = value.GetType();
                if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(valueType);
                    var elementType = valueType.GetGenericArguments()[0];
                    foreach (var item in (IList)value)
                        list.Add(TryCopy(item, elementType, copies, out var element) ? element : null);
                    copied = list;
                    return true;
                }
                if (value is UnityEventBase unityEvent)
                {
                    copied = unityEvent.Copy();
                    return true;
                }
                if (valueType.IsDefined(typeof(SerializableAttribute), false) && valueType.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(valueType))
                {
                    var made = Activator.CreateInstance(valueType, true);
                    CopyFields(value, made, copies);
                    copied = made;
                    return true;
                }
                return false;
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) : this(name, typeof(Transform)) { }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            var place = componentTypes.FirstOrDefault(type => typeof(Transform).IsAssignableFrom(type)) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(place, true);
            transform.owner = this;
            components.Add(transform);
            Live.Add(this);
            foreach (var type in componentTypes)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            // Only Awake is sent here. Unlike Unity, this stub never calls OnEnable or OnDisable
            // when an object is activated or deactivated.
            Wake();
        }

        /// <summary>Calls Awake once on each behaviour that has become active in the hierarchy.</summary>
        internal void Wake()
        {
            foreach (var behaviour in Walk(false).OfType<MonoBehaviour>())
                if (!behaviour.awoken)
                {
                    behaviour.awoken = true;
                    behaviour.Call("Awake");
                }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            Wake();
            return component;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(component => component is T);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var component in Walk(includeInactive).OfType<T>()) return component;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).OfType<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Walk(includeInactive).OfType<T>());
        }

        /// <summary>This object's components, then each child's, depth first.</summary>
        internal IEnumerable<Component> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var component in components.ToArray()) yield return component;
            foreach (var child in transform.children.ToArray())
                foreach (var component in child.gameObject.Walk(includeInactive)) yield return component;
        }

        internal override void Release()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) component.Release();
            transform.SetParent(null, false);
            Live.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);

        internal override void Release()
        {
            owner.components.Remove(this);
            destroyed = true;
            if (this is MonoBehaviour { awoken: true } behaviour) behaviour.Call("OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Unlike Unity, setting this sends neither OnEnable nor OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Calls a message method of any visibility, declared here or on a base class.</summary>
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            gameObject.Wake();
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            var parentScale = newParent?.lossyScale ?? Vector3.one;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }

        /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
            {
                found = found.children.FirstOrDefault(child => child.name == part);
                if (found is null) return null;
            }
            return found;
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform is null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var step = this; step is not null; step = step.parentTransform)
                if (step == ancestor) return true;
            return false;
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public void SetLocalPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            localPosition = newPosition;
            localRotation = newRotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>The anchors' share of the parent's rectangle, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform area ? area.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    /// <summary>The stand-in's own frame loop, which the host drives in place of the engine.</summary>
    public static class Engine
    {
        /// <summary>
        /// Advances the clock by one frame, then calls Update and afterwards LateUpdate on each
        /// enabled behaviour of an active object.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            // There is no time scale, so deltaTime always equals unscaledDeltaTime. In Unity,
            // deltaTime is scaled by Time.timeScale.
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Start, FixedUpdate and OnEnable are never sent. Unity calls Start before a
            // behaviour's first Update.
            Send("Update");
            Send("LateUpdate");
        }

        private static void Send(string message)
        {
            var behaviours = GameObject.Live.ToArray().SelectMany(gameObject => gameObject.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var behaviour in behaviours)
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Call(message);
        }

        /// <summary>Destroys every object in the scene, so a host can start a fresh one.</summary>
        public static void DestroyAll()
        {
            foreach (var gameObject in GameObject.Live.ToArray())
                if (gameObject && gameObject.transform.parent is null) Object.Destroy(gameObject);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Warnings and errors go to standard output with a text prefix. They do not go to a
        /// separate stream or carry their own log type as they do in Unity's console.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, LeftControl, LeftAlt, Mouse0, Mouse1, Mouse2,
    }

    public static class Input
    {
        /// <summary>The keys the host holds down.</summary>
        public static readonly HashSet<KeyCode> heldKeys = new();
        public static bool GetKey(KeyCode key) => heldKeys.Contains(key);
    }
}
