// Stand-in for the Unity engine (UnityEngine), which no registry serves. It holds the objects, components,
// transform hierarchy, maths, asset bundles and frame loop that the plug-in and the game stand-in call. It
// draws nothing and simulates no physics: a body sits where its transform is.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public class Object
{
    internal bool destroyed;

    public virtual string name { get; set; } = "";

    /// <summary>
    /// False for null and for destroyed objects, as Unity's own test is.
    /// </summary>
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

    /// <summary>
    /// Clones the hierarchy with its components: public and [SerializeField] fields are copied, and those
    /// that point inside the original point at the copy. Awake runs once the whole copy exists.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var map = new Dictionary<Object, Object>();
        var copy = Copy(original, null, map);
        copy.name = original.name + "(Clone)";
        foreach (var (from, to) in map)
        {
            if (from is Component component && from is not Transform) CopyFields(component, (Component)to, map);
        }
        copy.transform.SetPositionAndRotation(position, rotation);
        PlayerLoop.Wake(copy);
        return copy;
    }

    private static GameObject Copy(GameObject from, Transform parent, Dictionary<Object, Object> map)
    {
        var to = new GameObject(from.name) { layer = from.layer, active = from.activeSelf };
        map[from] = to;
        map[from.transform] = to.transform;
        to.transform.SetParent(parent);
        to.transform.localPosition = from.transform.localPosition;
        to.transform.localRotation = from.transform.localRotation;
        to.transform.localScale = from.transform.localScale;
        foreach (var component in from.components.Where(c => c is not Transform))
            map[component] = to.Attach((Component)Activator.CreateInstance(component.GetType(), true));
        foreach (var child in from.transform.children) Copy(child.gameObject, to.transform, map);
        return to;
    }

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                 BindingFlags.DeclaredOnly))
            {
                if (field.IsInitOnly || !field.IsPublic && !field.IsDefined(typeof(SerializeField))) continue;
                var value = field.GetValue(from);
                // Unity clones serialized lists, arrays and plain serializable objects for the
                // copy. Here any reference that does not point into the copied hierarchy is shared
                // between the original and the copy.
                field.SetValue(to, value is Object target && map.TryGetValue(target, out var copied) ? copied : value);
            }
        }
    }

    /// <summary>
    /// Removes the object at once: OnDestroy runs on each woken behaviour, and the object tests false.
    /// </summary>
    public static void Destroy(Object obj)
    {
        // Unity finishes destroying an object only after the current Update loop. Here OnDestroy
        // has already run and the whole hierarchy tests false before this call returns.
        if (!obj) return;
        if (obj is Component component)
        {
            component.gameObject.components.Remove(component);
            PlayerLoop.Kill(component);
            return;
        }
        var gameObject = (GameObject)obj;
        foreach (var child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
        foreach (var each in gameObject.components) PlayerLoop.Kill(each);
        gameObject.transform.SetParent(null);
        gameObject.destroyed = true;
    }

    /// <summary>
    /// Keeps the object's root when the world it was made in is left.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) =>
        ((target as Component)?.gameObject ?? (GameObject)target).transform.root.gameObject.kept = true;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool active = true;
    internal bool kept;
    private readonly bool asset;
    public int layer;

    public GameObject(string name) : this(name, false)
    {
    }

    /// <summary>
    /// An asset is a prefab: it never wakes, and only its copies live in the world.
    /// </summary>
    internal GameObject(string name, bool asset)
    {
        this.name = name;
        this.asset = asset;
        transform = Attach(new Transform());
    }

    public Transform transform { get; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    internal bool IsAsset => transform.root.gameObject.asset;

    internal T Attach<T>(T component) where T : Component
    {
        component.owner = this;
        components.Add(component);
        return component;
    }

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        // Unity also sends OnEnable on activation and OnDisable on deactivation. This stub sends
        // neither and only wakes behaviours that have not had Awake yet.
        if (value) PlayerLoop.Wake(this);
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return default;
        var own = GetComponent<T>();
        if (own != null) return own;
        foreach (var child in transform.children)
        {
            var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
            if (found != null) return found;
        }
        return default;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// On a live object the new component wakes at once; on a prefab it only waits to be copied.
    /// </summary>
    public Component AddComponent(Type type)
    {
        var component = Attach((Component)Activator.CreateInstance(type, true));
        if (!IsAsset) PlayerLoop.Wake(this);
        return component;
    }
}

public class Component : Object
{
    internal GameObject owner;
    internal bool awoken;
    internal bool started;

    public GameObject gameObject => owner;
    public Transform transform => owner.transform;

    public override string name
    {
        get => owner.name;
        set => owner.name = value;
    }

    public T GetComponent<T>() => owner.GetComponent<T>();

    public T GetComponentInParent<T>()
    {
        for (var each = transform; each != null; each = each.parent)
        {
            var found = each.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);

    public void InvokeRepeating(string methodName, float time, float repeatRate) =>
        PlayerLoop.InvokeRepeating(this, methodName, time, repeatRate);
}

public sealed class Coroutine
{
}

public sealed class WaitForSeconds(float seconds)
{
    internal readonly float seconds = seconds;
}

public enum Space
{
    World,
    Self
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = new(1f, 1f, 1f);

    public Transform parent { get; private set; }
    public Transform root => parent == null ? this : parent.root;
    private Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

    public Vector3 position
    {
        get => parent == null ? localPosition :
            parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
        set
        {
            if (parent == null)
            {
                localPosition = value;
                return;
            }
            var local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
            var scale = parent.lossyScale;
            localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    /// <summary>
    /// Unity's SetParent keeps the world position by default. Here the local position, rotation and
    /// scale stay as they were, so the world pose follows the new parent.
    /// </summary>
    public void SetParent(Transform newParent)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }

    /// <summary>
    /// Follows a path of child names separated by '/'.
    /// </summary>
    public Transform Find(string path)
    {
        var found = this;
        foreach (var part in path.Split('/'))
        {
            found = found.children.Find(child => child.name == part);
            if (found == null) return null;
        }
        return found;
    }

    public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
    {
        position = newPosition;
        rotation = newRotation;
    }

    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
    {
        var turn = Quaternion.Euler(xAngle, yAngle, zAngle);
        if (relativeTo == Space.Self) localRotation *= turn;
        else rotation = turn * rotation;
    }
}

public struct Vector3(float x, float y, float z)
{
    public float x = x;
    public float y = y;
    public float z = z;

    public static Vector3 zero => default;
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
}

public struct Quaternion(float x, float y, float z, float w)
{
    public float x = x;
    public float y = y;
    public float z = z;
    public float w = w;

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>
    /// Degrees about z, then x, then y, the order Unity applies them in.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

    private static Quaternion Axis(float ax, float ay, float az, float degrees)
    {
        var half = degrees * MathF.PI / 360f;
        var sin = MathF.Sin(half);
        return new Quaternion(ax * sin, ay * sin, az * sin, MathF.Cos(half));
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static float Angle(Quaternion a, Quaternion b)
    {
        var dot = MathF.Min(MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
        return dot > 0.999999f ? 0f : MathF.Acos(dot) * 360f / MathF.PI;
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v + 2w(u × v) + 2u × (u × v), with u the vector part.
        var u = new Vector3(q.x, q.y, q.z);
        var t = Cross(u, v) * 2f;
        return v + t * q.w + Cross(u, t);
    }

    private static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);
}

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
    /// <summary>
    /// This is advanced only by PlayerLoop.Step, so it follows simulated frame time, unlike
    /// Unity's, which counts real seconds.
    /// </summary>
    public static float realtimeSinceStartup { get; internal set; }
}

public static class Application
{
    /// <summary>
    /// The stand-in runs as the windowed game, never as a headless server.
    /// </summary>
    public static bool isBatchMode => false;
}

public static class LayerMask
{
    private static readonly string[] Layers = ["Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "piece", "piece_nonsolid"];

    public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
}

public static class Physics
{
    /// <summary>
    /// Bodies here read and write their transform directly, so there is nothing left to sync.
    /// </summary>
    public static void SyncTransforms()
    {
    }
}

public sealed class Rigidbody : Component
{
    public bool isKinematic;
    public bool useGravity = true;
    public Vector3 linearVelocity;
    public Vector3 angularVelocity;

    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }
}

public sealed class SphereCollider : Component
{
    public bool isTrigger;
}

public sealed class Animator : Behaviour
{
    private readonly Dictionary<string, bool> bools = new();

    public bool GetBool(string name) => bools.GetValueOrDefault(name);
    public void SetBool(string name, bool value) => bools[name] = value;
}

/// <summary>
/// Reads the placeholder bundles of this repository: JSON, an array of prefabs, each with a name, an optional
/// local position, its components by type name with field values, and its children.
/// </summary>
public sealed class AssetBundle
{
    private readonly List<GameObject> assets = new();

    public static AssetBundle LoadFromStream(Stream stream)
    {
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var bundle = new AssetBundle();
        foreach (var prefab in document.RootElement.EnumerateArray()) bundle.assets.Add(Read(prefab, null));
        return bundle;
    }

    public T LoadAsset<T>(string name) where T : Object => assets.Find(asset => asset.name == name) as T;

    private static GameObject Read(JsonElement element, Transform parent)
    {
        var gameObject = new GameObject(element.GetProperty("name").GetString(), true);
        gameObject.transform.SetParent(parent);
        if (element.TryGetProperty("position", out var p))
            gameObject.transform.localPosition = new Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle());
        if (element.TryGetProperty("components", out var components))
        {
            foreach (var entry in components.EnumerateObject())
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(entry.Name)).First(t => t != null);
                var component = gameObject.AddComponent(type);
                foreach (var value in entry.Value.EnumerateObject())
                {
                    var field = type.GetField(value.Name);
                    field.SetValue(component, value.Value.Deserialize(field.FieldType));
                }
            }
        }
        if (element.TryGetProperty("children", out var children))
        {
            foreach (var child in children.EnumerateArray()) Read(child, gameObject.transform);
        }
        return gameObject;
    }
}

/// <summary>
/// The frame loop that Unity runs. Each step moves the clocks on, starts new behaviours, calls Update, runs
/// due repeating invokes and coroutines, then calls LateUpdate, on active and enabled behaviours.
/// </summary>
public static class PlayerLoop
{
    private static readonly List<MonoBehaviour> Live = new();
    private static readonly List<Routine> Routines = new();
    private static readonly List<Repeat> Repeats = new();
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
    private static long frame;

    public static void Step(float deltaTime)
    {
        ++frame;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.realtimeSinceStartup += deltaTime;
        foreach (var behaviour in Running(false))
        {
            behaviour.started = true;
            Send(behaviour, "Start");
        }
        // Unity also calls FixedUpdate on each physics step; no FixedUpdate is ever sent here.
        foreach (var behaviour in Running(true)) Send(behaviour, "Update");
        foreach (var repeat in Repeats.ToList())
        {
            if (!repeat.Owner) Repeats.Remove(repeat);
            else if (repeat.Owner.gameObject.activeInHierarchy && Time.time >= repeat.Next)
            {
                repeat.Next += repeat.Rate;
                repeat.Method.Invoke(repeat.Owner, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }
        foreach (var routine in Routines.ToList())
        {
            // Unity stops a behaviour's coroutines when its GameObject is deactivated. Here a
            // coroutine keeps running while the object is inactive and ends only when its owner is
            // destroyed or its body runs out.
            if (!routine.Owner) Routines.Remove(routine);
            else if (frame > routine.Frame && Time.time >= routine.ResumeAt && !Advance(routine)) Routines.Remove(routine);
        }
        foreach (var behaviour in Running(true)) Send(behaviour, "LateUpdate");
    }

    /// <summary>
    /// Destroys every root of the world that is left, as a scene change does, except those kept.
    /// </summary>
    internal static void UnloadScene()
    {
        foreach (var root in Live.Select(b => b.transform.root.gameObject).Distinct().Where(g => !g.kept).ToList())
            Object.Destroy(root);
    }

    private static List<MonoBehaviour> Running(bool started) =>
        Live.Where(b => b.started == started && b.enabled && b.gameObject.activeInHierarchy).ToList();

    internal static void Wake(GameObject gameObject)
    {
        if (!gameObject.activeInHierarchy || gameObject.IsAsset) return;
        foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
        {
            behaviour.awoken = true;
            Live.Add(behaviour);
            Send(behaviour, "Awake");
        }
        foreach (var child in gameObject.transform.children.ToList()) Wake(child.gameObject);
    }

    internal static void Kill(Component component)
    {
        if (component is MonoBehaviour { awoken: true } behaviour && Live.Remove(behaviour)) Send(behaviour, "OnDestroy");
        component.destroyed = true;
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
    {
        // The body runs at once up to its first yield, as in Unity.
        var routine = new Routine { Owner = owner, Body = body };
        // Unity refuses to start a coroutine on an inactive GameObject and logs an error; this
        // stub runs it anyway.
        if (Advance(routine)) Routines.Add(routine);
        return new Coroutine();
    }

    internal static void InvokeRepeating(MonoBehaviour owner, string methodName, float time, float repeatRate) =>
        Repeats.Add(new Repeat { Owner = owner, Method = Find(owner.GetType(), methodName), Next = Time.time + time, Rate = repeatRate });

    private static bool Advance(Routine routine)
    {
        if (!routine.Body.MoveNext()) return false;
        routine.Frame = frame;
        routine.ResumeAt = routine.Body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        return true;
    }

    private static void Send(Component component, string message)
    {
        var key = (component.GetType(), message);
        if (!Methods.TryGetValue(key, out var method)) Methods[key] = method = Find(key.Item1, message);
        method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    private static MethodInfo Find(Type type, string name)
    {
        for (; type != null; type = type.BaseType)
        {
            var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                              BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (method != null) return method;
        }
        return null;
    }

    private sealed class Routine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Body;
        internal long Frame;
        internal float ResumeAt;
    }

    private sealed class Repeat
    {
        internal MonoBehaviour Owner;
        internal MethodInfo Method;
        internal float Next;
        internal float Rate;
    }
}
