// Stand-in for the Unity engine, not its real code: a plain scene of GameObjects with components
// and children, and a frame loop for the host, written from what the mod and the example host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Insert, Delete, Home, End }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) { var d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        // Degrees about Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0, y, 0) * Axis(x, 0, 0) * Axis(0, 0, z);
        private static Quaternion Axis(float x, float y, float z)
        {
            float half = (float)((x + y + z) * Math.PI / 360.0), s = (float)Math.Sin(half);
            return new Quaternion(x != 0 ? s : 0, y != 0 ? s : 0, z != 0 ? s : 0, (float)Math.Cos(half));
        }
        public override string ToString() => FormattableString.Invariant($"({x:0.###}, {y:0.###}, {z:0.###}, {w:0.###})");
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Time
    {
        /// <summary>
        /// Unity keeps these as read-only properties; here they are plain fields that only
        /// HostLoop.Frame advances.
        /// </summary>
        public static float unscaledTime;
        public static int frameCount;
    }

    /// <summary>
    /// The host's part of the engine: one call runs a frame.
    /// </summary>
    public static class HostLoop
    {
        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            // Coroutines started during this frame's updates step from the next frame on.
            var routines = MonoBehaviour.s_routines.ToArray();
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                if (behaviour != null) behaviour.Call("Update");
            foreach (var routine in routines)
            {
                try { if (!routine.MoveNext()) MonoBehaviour.s_routines.Remove(routine); }
                catch (Exception ex) { MonoBehaviour.s_routines.Remove(routine); Console.WriteLine("[log Error] " + ex); }
            }
        }

        /// <summary>
        /// Destroys every object, for a new game.
        /// </summary>
        public static void Reset()
        {
            foreach (var go in GameObject.s_all.ToArray()) Object.Destroy(go);
            MonoBehaviour.s_routines.Clear();
        }
    }

    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;
        public virtual string name { get => _name; set => _name = value; }

        // Like the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => (a is null || a.m_destroyed) ? (b is null || b.m_destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The object is destroyed at once, and OnDestroy runs right away; Unity delays actual
        /// destruction until after the current update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.m_destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                GameObject.s_all.Remove(go);
                foreach (var c in go.m_components) { c.m_destroyed = true; c.Call("OnDestroy"); }
            }
            else if (obj is Component c) { c.gameObject.m_components.Remove(c); c.Call("OnDestroy"); }
        }

        /// <summary>
        /// Copies the object with its components' fields and its children under the parent,
        /// keeping its local pose, then wakes the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var woken = new List<Component>();
            var copy = Copy(original, parent, original.name + "(Clone)", woken);
            // Awake runs here even on copies whose object is inactive; Unity waits until such an
            // object becomes active.
            foreach (var c in woken) c.Call("Awake");
            return copy;
        }

        private static GameObject Copy(GameObject source, Transform parent, string name, List<Component> woken)
        {
            var go = new GameObject(name) { layer = source.layer };
            go.SetActive(source.activeSelf);
            var from = source.transform;
            go.transform.localPosition = from.localPosition;
            go.transform.localRotation = from.localRotation;
            go.transform.localScale = from.localScale;
            go.transform.SetParent(parent);
            foreach (var c in source.m_components.Where(c => !(c is Transform)))
            {
                var clone = c.Clone();
                clone.m_gameObject = go;
                go.m_components.Add(clone);
                woken.Add(clone);
            }
            foreach (var child in from.m_children) Copy(child.gameObject, go.transform, child.name, woken);
            return go;
        }

        /// <summary>
        /// Components of T on objects in the scene; without includeInactive, only on active
        /// objects and only enabled behaviours.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : class
        {
            return GameObject.s_all.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.m_components)
                .Where(c => includeInactive || !(c is Behaviour b) || b.enabled).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        // Every live object in the scene; prefabs held as assets are not.
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            s_all.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also sends OnEnable or OnDisable, and a first Awake when the
        /// object becomes active.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        /// <summary>
        /// Makes this object and its children an asset, outside the scene.
        /// </summary>
        public void MakeAsset()
        {
            s_all.Remove(this);
            foreach (var child in transform.m_children) child.gameObject.MakeAsset();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            // Awake runs at once even when this object is inactive, unlike Unity, which holds it
            // until the object is activated.
            c.Call("Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return m_components.OfType<T>().Concat(transform.m_children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Clone() => (Component)MemberwiseClone();

        // Calls a message method such as Awake or Update by name, as the engine does.
        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        // Parents' scale is left out of the world pose.
        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        /// <summary>
        /// Only a direct child with exactly this name is found; Unity's Find also accepts paths
        /// separated by '/'.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(t => t.name == name);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<IEnumerator> s_routines = new List<IEnumerator>();

        // Runs to the first yield now; the host's frame loop steps it once a frame after that.
        public void StartCoroutine(IEnumerator routine)
        {
            // Returns nothing, and each later step comes one frame after the last, whatever the
            // routine yielded. The routine also keeps running after its behaviour is destroyed or
            // disabled. Unity returns a Coroutine, honours yield instructions such as
            // WaitForSeconds, and stops a behaviour's coroutines when its object is destroyed or
            // deactivated.
            if (routine.MoveNext()) s_routines.Add(routine);
        }
    }

    public class Collider : Component { public bool enabled = true; }
    public class Joint : Component { }
    public class Rigidbody : Component { }
    public class ParticleSystem : Component { }
    public class ParticleSystemForceField : Behaviour { }
    public class Light : Behaviour { }
    public class AudioSource : Behaviour { }
    public class Sprite : Object { }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial => _materials.Length > 0 ? _materials[0] : null;
        // Read as a copy of the array, as the engine does, so changing it changes nothing.
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats;
        public Material(string name, Dictionary<string, float> floats) { this.name = name; _floats = floats; }
        public Material(Material source) : this(source.name, new Dictionary<string, float>(source._floats)) { }
        public bool HasProperty(string property) => _floats.ContainsKey(property);
        public float GetFloat(string property) => _floats[property];
        public void SetFloat(string property, float value) { _floats[property] = value; }
    }

    public static class LayerMask
    {
        // The layer names the game's project defines, set by the host; a layer is its index.
        public static readonly List<string> s_names = new List<string> { "Default" };
        public static int NameToLayer(string name) => s_names.IndexOf(name);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
