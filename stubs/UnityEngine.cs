// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, the scene and
// the frame loop. A destroyed Object compares equal to null; Start, Update and OnDestroy are
// called by name, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.destroyed;
            var bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj) Engine.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (var component in go.components.Skip(1).ToArray()) DestroyImmediate(component);
                go.transform.Detach();
                go.transform.destroyed = true;
                Engine.objects.Remove(go);
            }
            else if (obj is Component component)
            {
                // A Transform goes only with its GameObject.
                if (component is Transform) return;
                Engine.Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Only a GameObject can be copied here, because a Component fails the cast. Unity instead
        /// clones that component's whole GameObject and returns the matching component. Awake also
        /// runs on every copied component even when the copy is inactive, while Unity waits until
        /// the object is activated.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var source = (GameObject)(Object)original;
            var copies = new Dictionary<Object, Object>();
            var copy = CopyTree(source, copies);
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var pair in copies)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, (Component)pair.Value, copies);
            foreach (var pair in copies)
                if (pair.Value is Component component && !(component is Transform))
                    Engine.Call(component, "Awake");
            return (T)(Object)copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(source.name + (source.transform.parent == null ? "(Clone)" : ""))
            {
                layer = source.layer,
                tag = source.tag,
            };
            copy.active = source.active;
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var added = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(added);
                copies[component] = added;
            }
            foreach (var child in source.transform.children)
                CopyTree(child.gameObject, copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Field values are copied; references into the copied hierarchy point at the copies.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> copies)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(from);
                    if (value is Object reference && copies.TryGetValue(reference, out var mapped))
                        value = mapped;
                    field.SetValue(to, value);
                }
            if (to is MonoBehaviour behaviour) behaviour.started = false;
        }

        /// <summary>
        /// Components on inactive GameObjects are included, since only InScene filters here.
        /// Unity's FindObjectsOfType leaves inactive objects out by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(go => go.InScene).SelectMany(go => go.components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        // Set on a prefab's root: it and its children are out of the scene.
        internal bool isPrefab;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Engine.objects.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool InScene
        {
            get
            {
                var root = transform;
                while (root.parent != null) root = root.parent;
                return !destroyed && !root.gameObject.isPrefab;
            }
        }

        /// <summary>
        /// Only the flag flips, with no OnEnable or OnDisable called as in Unity. What changes is
        /// whether RunFrame starts and updates the object's components.
        /// </summary>
        public void SetActive(bool value) => active = value;

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake is called at once even on an inactive GameObject, where Unity waits for the
            // object to become active.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var component in t.gameObject.components.OfType<T>())
                    return component;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive gets a BoxCollider and a renderer but no MeshFilter, whatever the
            // type. Unity adds a MeshFilter and a collider matching the shape, such as a
            // SphereCollider for a sphere.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        private Vector3 local;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 scale = Vector3.one;
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            Detach();
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept and localScale is left as it was, whereas Unity
            // also adjusts it to keep the world scale.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public Vector3 localPosition { get => local; set => local = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => scale; set => scale = value; }
        public Vector3 lossyScale => parent == null ? scale : Vector3.Scale(parent.lossyScale, scale);

        public Vector3 position
        {
            get => parent == null ? local : parent.TransformPoint(local);
            set => local = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRot : parent.rotation * localRot;
            set => localRot = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var d = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    // The frame loop and the machine's output: a stand-in call of its own, made by example/.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Where this machine's printed lines go.
        public static Action<string> Output = Console.WriteLine;

        public static void Seed(int seed) => Random.generator = new System.Random(seed);

        public static void Print(string line) => Output(line);

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Unity.Netcode.NetworkManager.Singleton?.TakeIncoming();

            var live = objects.Where(go => go.InScene && go.activeInHierarchy).SelectMany(go => go.components).ToArray();
            foreach (var behaviour in live.OfType<MonoBehaviour>())
                if (!behaviour.started && behaviour && behaviour.enabled)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            foreach (var component in live)
            {
                if (!component || !(component is Behaviour behaviour) || !behaviour.enabled) continue;
                if (component is AI.NavMeshAgent agent) agent.Move(deltaTime);
                else if (component is MonoBehaviour) Call(component, "Update");
            }

            var destroys = pendingDestroys.ToArray();
            pendingDestroys.Clear();
            foreach (var obj in destroys) Object.DestroyImmediate(obj);
        }

        // Calls a message method such as Start or Update, private or not, when the type has one.
        internal static void Call(Component component, string message)
        {
            var type = component.GetType();
            if (!methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(Component); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Print("EXCEPTION in " + type.Name + "." + message + ": " + e.InnerException);
            }
        }
    }
}
