/*
 * Stands in for UnityEngine's Object, GameObject, Component, Transform and MonoBehaviour: a plain
 * scene of named objects with components, a parent hierarchy with local and world poses, active
 * flags, unique instance ids and destruction, which turns an object into Unity's "fake null".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    private static int nextId;
    private readonly int id = --nextId;
    private string ownName = "";
    internal bool destroyed;
    public virtual string name { get => ownName; set => ownName = value; }
    public int GetInstanceID() => id;
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    /// <summary>
    /// A destroyed object equals null, as in Unity.
    /// </summary>
    public static bool operator ==(Object a, Object b) => !a ? !b : b && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o && this == o;
    public override int GetHashCode() => id;
    /// <summary>
    /// Destruction takes effect at once; a GameObject takes its components and children with it.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (!obj) return;
        if (obj is GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in go.components) component.destroyed = true;
            go.transform.SetParent(null, false);
            GameObject.all.Remove(go);
        }
        else if (obj is Component component) component.gameObject.components.Remove(component);
        obj.destroyed = true;
    }
    public static void DestroyImmediate(Object obj) => Destroy(obj);
    /// <summary>
    /// Live components of type T on active objects.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.all.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    public GameObject(string name)
    {
        this.name = name;
        AddComponent<Transform>();
        all.Add(this);
    }
    public int layer { get; set; }
    private bool activeSelf = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public Transform transform => (Transform)components[0];
    public void SetActive(bool value) => activeSelf = value;
    /// <summary>
    /// An Il2Cpp-injected type (one built only from a pointer) must be registered with
    /// ClassInjector first.
    /// </summary>
    public T AddComponent<T>() where T : Component
    {
        var type = typeof(T);
        T component;
        if (type.GetConstructor(Type.EmptyTypes) != null) component = (T)Activator.CreateInstance(type);
        else if (Il2CppInterop.Runtime.Injection.ClassInjector.IsRegistered(type)) component = (T)Activator.CreateInstance(type, IntPtr.Zero);
        else throw new InvalidOperationException(type.Name + " is not registered in Il2Cpp.");
        component.gameObject = this;
        components.Add(component);
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    /// <summary>
    /// Looks at this object first, then up through its parents.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is T found) return found;
        return default;
    }
    /// <summary>
    /// This object and everything below it, depth first; inactive objects only when asked.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var result = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Walk(child);
        }
        Walk(transform);
        return result.ToArray();
    }
}

public class MonoBehaviour : Component
{
    public MonoBehaviour() { }
    /// <summary>
    /// The constructor that Il2Cpp-injected types call.
    /// </summary>
    public MonoBehaviour(IntPtr pointer) { }
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    internal Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 position
    {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 up => rotation * Vector3.up;
    public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(rotation) * (point - position); var scale = lossyScale;
        return new(local.x / scale.x, local.y / scale.y, local.z / scale.z);
    }
    public void SetParent(Transform value, bool worldPositionStays)
    {
        Vector3 worldPosition = position; Quaternion worldRotation = rotation;
        parent?.children.Remove(this);
        parent = value;
        value?.children.Add(this);
        if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
    }
    public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation) { position = worldPosition; rotation = worldRotation; }
    /// <summary>
    /// A direct child by name.
    /// </summary>
    public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    public bool IsChildOf(Transform ancestor)
    {
        for (var t = this; t != null; t = t.parent) if (t == ancestor) return true;
        return false;
    }
}
