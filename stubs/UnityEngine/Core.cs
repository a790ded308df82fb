// Stand-in for UnityEngine (not the real engine): Object (fake null), GameObject/Component/Transform hierarchy, components, assets, Time, Application, Resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum HumanBodyBones { LeftIndexIntermediate, LeftIndexDistal, RightIndexIntermediate, RightIndexDistal }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int id = Interlocked.Increment(ref nextId);
        internal bool destroyed;
        string objName = "";

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public T TryCast<T>() where T : class => this as T;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => id;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // Destruction takes effect at once (Unity defers it to the end of the frame).
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) return;
            if (obj is GameObject go) go.transform.SetParent(null, false);
            obj.Kill();
        }

        internal virtual void Kill()
        {
            destroyed = true;
            lock (Live) Live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go ?? new GameObject(GetType().Name, this);
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            base.Kill();
            go?.comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, null) { }
        // A component made without a GameObject (new X()) gets one of its own on first use.
        internal GameObject(string name, Component owner)
        {
            this.name = name;
            if (owner is Transform t) transform = t;
            else transform = new Transform();
            Attach(transform);
            if (owner != null && owner != transform) Attach(owner);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        void Attach(Component c) { c.go = this; comps.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();

        // Like Unity, only components on active objects are found.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.comps)
                        if (c is T found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.comps.OfType<T>());
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        internal override void Kill()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in comps.ToArray()) c.Kill();
            base.Kill();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT)
                if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
    }

    public class Renderer : Component
    {
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Camera : Behaviour
    {
        static Camera mainCam;
        // Host side: Camera.main is set by the host (Unity finds the camera tagged MainCamera).
        public static Camera main { get => mainCam; set => mainCam = value; }
        public static Camera[] allCameras =>
            Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToArray();
        public bool stereoEnabled { get; set; }
    }

    public class Animator : Behaviour
    {
        // Host side: the humanoid bone map (isHuman is true once a bone is set).
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();
        public bool isHuman => Bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => Bones.TryGetValue(humanBoneId, out var t) ? t : null;
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend { get; set; }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class ParticleSystem : Component
    {
        // Host side: the live particle count is set by the host.
        public int particleCount { get; set; }
        public void Clear(bool withChildren = true)
        {
            if (!withChildren) { particleCount = 0; return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.particleCount = 0;
        }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            lock (known)
            {
                if (!known.TryGetValue(name, out var s) || s == null) known[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        // URP shaders carry _BaseColor, the others _Color.
        public bool HasProperty(string name) => props.ContainsKey(name)
            || name == (shader != null && shader.name.StartsWith("Universal Render Pipeline") ? "_BaseColor" : "_Color");
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetInt(string name, int value) => props[name] = value;
    }

    public class Font : Object
    {
        public Material material { get; set; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public static Texture2D whiteTexture => white ?? (white = new Texture2D { name = "UnityWhite" });
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) return Object.Live.OfType<T>().ToArray();
        }

        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (type != typeof(Font)) return null;
            lock (builtin)
            {
                if (!builtin.TryGetValue(path, out var f) || f == null)
                    builtin[path] = f = new Font { name = System.IO.Path.GetFileNameWithoutExtension(path), material = new Material(Shader.Find("GUI/Text Shader")) };
                return f;
            }
        }
    }

    public static class Application
    {
        // Host side: settable; a PC platform by default.
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
    }

    public static class Time
    {
        static double real, scaled;
        static float dt, udt;
        public static float realtimeSinceStartup => (float)Volatile.Read(ref real);
        public static float time => (float)Volatile.Read(ref scaled);
        public static float deltaTime => dt;
        public static float unscaledDeltaTime => udt;
        public static float timeScale { get; set; } = 1f;

        // Host side: starts a new frame of dt seconds (also ends last frame's one-frame input and GUI record).
        public static void Advance(float seconds)
        {
            udt = seconds;
            dt = seconds * timeScale;
            Volatile.Write(ref real, real + seconds);
            Volatile.Write(ref scaled, scaled + dt);
            InputSystem.Keyboard.NewFrame();
            GUI.NewFrame();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        // Host side: the name of the active scene.
        public static string ActiveSceneName = "";
        public static Scene GetActiveScene() => new Scene { name = ActiveSceneName };
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { }
}

namespace UnityEngine.Events
{
    public class UnityEvent { }
}

namespace UnityEngine.ParticleSystemJobs
{
    public interface IJobParticleSystem { }
}
