// Stand-in for the Unity engine's core (UnityEngine), which no registry serves: live objects and
// their components, transforms, renderers, materials, colours, vectors, time, raycasts down onto
// box colliders, and Engine.Step, the host's frame step. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object {
    internal static readonly List<Object> live = new List<Object>();
    private bool destroyed;

    public Object() {
        live.Add(this);
    }

    public string name { get; set; } = "";

    /// <summary>
    /// Destroys at once and sends OnDestroy before returning, whereas Unity delays the actual
    /// destruction until the end of the frame.
    /// </summary>
    public static void Destroy(Object obj) {
        if (obj is null || obj.destroyed) return;
        obj.destroyed = true;
        live.Remove(obj);
        if (obj is GameObject gameObject) {
            foreach (Component component in gameObject.components.ToArray()) Destroy(component);
        }
        if (obj is Component destroyed) {
            destroyed.gameObject.components.Remove(destroyed);
            Engine.Send(destroyed, "OnDestroy");
        }
    }

    /// <summary>Scenes are never unloaded here, so every object already outlives a load.</summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object {
        return live.OfType<T>().Where(o => includeInactive || (o as GameObject ?? (o as Component)?.gameObject)?.activeSelf != false).ToArray();
    }

    /// <summary>A destroyed object compares equal to null, as the engine's objects do.</summary>
    public static bool operator ==(Object? x, Object? y) => ReferenceEquals(Alive(x), Alive(y));
    public static bool operator !=(Object? x, Object? y) => !(x == y);
    public override bool Equals(object? other) => base.Equals(other);
    public override int GetHashCode() => base.GetHashCode();
    private static Object? Alive(Object? obj) => obj is { destroyed: false } ? obj : null;
}

public enum PrimitiveType { Sphere }

public sealed class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name) {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; private set; } = true;

    public void SetActive(bool value) => activeSelf = value;

    /// <summary>Calls the new component's Awake at once, as the engine does.</summary>
    public T AddComponent<T>() where T : Component, new() {
        // Only Awake is sent here; Unity also calls OnEnable right after Awake and Start before
        // the component's first Update, and this stub never calls either.
        T component = new T { gameObject = this };
        components.Add(component);
        Engine.Send(component, "Awake");
        return component;
    }

    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault()!;

    public static GameObject CreatePrimitive(PrimitiveType type) {
        GameObject primitive = new GameObject(type.ToString());
        primitive.AddComponent<MeshRenderer>();
        primitive.AddComponent<SphereCollider>();
        return primitive;
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
}

public class Transform : Component {
    public Vector3 position { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;
}

public class Behaviour : Component {
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public class Collider : Component { }

public class SphereCollider : Collider { }

public class BoxCollider : Collider {
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public class Renderer : Component {
    public bool enabled { get; set; } = true;
    /// <summary>
    /// The getter returns the shared material itself, whereas Unity's Renderer.material gives the
    /// renderer its own copy the first time it is read.
    /// </summary>
    public Material material { get; set; } = null!;
    public Material sharedMaterial { get => material; set => material = value; }
    public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
    public bool receiveShadows { get; set; }
}

public class MeshRenderer : Renderer { }

public enum LineAlignment { View, TransformZ }

public class LineRenderer : Renderer {
    private Vector3[] positions = Array.Empty<Vector3>();

    public bool useWorldSpace { get; set; }
    public int numCornerVertices { get; set; }
    public int numCapVertices { get; set; }
    public LineAlignment alignment { get; set; }
    public float startWidth { get; set; }
    public float endWidth { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }

    public int positionCount {
        get => positions.Length;
        set => Array.Resize(ref positions, value);
    }

    public void SetPositions(Vector3[] points) => positions = (Vector3[])points.Clone();
    public void SetPosition(int index, Vector3 position) => positions[index] = position;
    public Vector3 GetPosition(int index) => positions[index];
}

public class Shader : Object {
    /// <summary>
    /// Never returns null: any name is wrapped in a new Shader, whereas Unity's Shader.Find returns
    /// null for a shader it does not have.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

/// <summary>A store of named shader values; color is "_Color".</summary>
public class Material : Object {
    private readonly Dictionary<string, object> values;
    private readonly HashSet<string> keywords;

    public Material(Shader shader) {
        this.shader = shader;
        values = new Dictionary<string, object>();
        keywords = new HashSet<string>();
    }

    public Material(Material source) {
        shader = source.shader;
        values = new Dictionary<string, object>(source.values);
        keywords = new HashSet<string>(source.keywords);
        renderQueue = source.renderQueue;
    }

    public Shader shader { get; }
    public int renderQueue { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public bool HasProperty(string name) => values.ContainsKey(name);
    public void SetColor(string name, Color value) => values[name] = value;
    public Color GetColor(string name) => values.TryGetValue(name, out object? value) ? (Color)value : default;
    public void SetFloat(string name, float value) => values[name] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
}

public record struct Color(float r, float g, float b, float a) {
    public static Color operator *(Color color, float factor) => new Color(color.r * factor, color.g * factor, color.b * factor, color.a * factor);
}

public static class ColorUtility {
    /// <summary>Reads #RGB, #RRGGBB and #RRGGBBAA; anything else is false.</summary>
    public static bool TryParseHtmlString(string htmlString, out Color color) {
        color = default;
        // Unity's version also reads #RGBA and a set of colour names written without '#'; here all
        // of those give false.
        string hex = htmlString != null && htmlString.StartsWith('#') ? htmlString.Substring(1) : "";
        if (hex.Length == 3) hex = string.Concat(hex.Select(digit => $"{digit}{digit}"));
        if (hex.Length == 6) hex += "FF";
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgba)) return false;
        color = new Color((rgba >> 24) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba & 255) / 255f);
        return true;
    }
}

public record struct Vector3(float x, float y, float z) {
    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

    public static float Distance(Vector3 a, Vector3 b) {
        Vector3 d = a - b;
        return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
    }

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public static class Mathf {
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
}

public static class LayerMask {
    private static readonly string[] builtinLayers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

    public static int NameToLayer(string layerName) => Array.IndexOf(builtinLayers, layerName);
}

public static class Time {
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}

public struct RaycastHit {
    public Vector3 point;
}

public static class Physics {
    /// <summary>Casts straight down only: the nearest top face of an active BoxCollider in the mask.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
        hitInfo = default;
        float nearest = float.MaxValue;
        foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>(false)) {
            Vector3 center = box.transform.position + box.center;
            float top = center.y + box.size.y / 2f;
            float distance = origin.y - top;
            bool under = Math.Abs(origin.x - center.x) <= box.size.x / 2f && Math.Abs(origin.z - center.z) <= box.size.z / 2f;
            if ((layerMask & 1 << box.gameObject.layer) != 0 && under && distance >= 0f && distance <= maxDistance && distance < nearest) {
                nearest = distance;
                hitInfo.point = new Vector3(origin.x, top, origin.z);
            }
        }
        return nearest != float.MaxValue;
    }
}

/// <summary>The host's side of the engine loop; not an engine API.</summary>
public static class Engine {
    /// <summary>One frame: time moves on, input is read, then Update runs on every enabled
    /// MonoBehaviour of an active GameObject.</summary>
    public static void Step(float deltaTime) {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        InputSystem.InputSystem.Update();
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>(false)) {
            if (behaviour != null && behaviour.enabled) Send(behaviour, "Update");
        }
    }

    internal static void Send(Component target, string message) {
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }
}
