// Stand-in for the Unity engine: only what Mod.cs uses, computed as Unity documents it, plus the few
// members that the host in stubs/Host needs to drive the world; those say so.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Vector2
{
    public float x, y;
    public static Vector2 zero => new() { x = 0f, y = 0f };
    public static Vector2 one => new() { x = 1f, y = 1f };
}

public struct Color(float r, float g, float b, float a)
{
    public float r = r, g = g, b = b, a = a;

    public static Color cyan => new(0f, 1f, 1f, 1f);
    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color green => new(0f, 1f, 0f, 1f);
}

public static class Mathf
{
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

    // Interpolates from from to to, easing in and out; t is clamped to 0..1.
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
}

public static class Time
{
    // Set by the host each frame; Unity's is read-only.
    public static float unscaledDeltaTime { get; set; }
    // Host: the stand-in's clock, on which destroys fall due.
    public static float time { get; set; }
}

public class Object
{
    private static int lastId;
    private static readonly List<(float due, Object target)> destroys = new();
    private readonly int id = ++lastId;

    public virtual string name { get; set; }
    public int GetInstanceID() => id;
    public static void Destroy(Object obj, float t) => destroys.Add((Time.time + t, obj));

    // Host: removes the objects whose destroy is due.
    public static void DestroyDue()
    {
        foreach (var (_, target) in destroys.Where(d => d.due <= Time.time)) GameObject.live.Remove(target as GameObject);
        destroys.RemoveAll(d => d.due <= Time.time);
    }
}

public sealed class GameObject : Object
{
    // Host: every live object, in the order made.
    public static readonly List<GameObject> live = new();
    // Host and Physics: the components added so far.
    public readonly List<Component> components = new();
    // Read by Physics for layer masks.
    public int layer;

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        live.Add(this);
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }
}

public class Transform : Component
{
    // World space, with no rotation: forward and right are kept as they are set.
    public Vector3 position;
    public Vector3 forward = new(0f, 0f, 1f);
    public Vector3 right = new(1f, 0f, 0f);

    public Transform parent { get; private set; }
    public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
}

public enum AudioRolloffMode { Linear = 1 }
public enum RenderMode { ScreenSpaceCamera = 1 }
public enum TextureFormat { RGBA32 = 4 }
public enum QueryTriggerInteraction { Ignore = 1 }

public sealed class Camera : Component
{
    // Set by the host; null while there is no camera.
    public static Camera main { get; set; }
}

public sealed class Canvas : Component
{
    public RenderMode renderMode;
    public Camera worldCamera;
    public float planeDistance;
    public int sortingOrder;
}

public sealed class Texture2D : Object
{
    // Host: the size, for reading pixels back.
    public readonly int width, height;
    private readonly Color[] pixels;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
        this.height = height;
        pixels = new Color[width * height];
    }

    public void SetPixels(Il2CppStructArray<Color> colors)
    {
        for (var i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
    }

    // Uploads to the graphics card in Unity; the stand-in has none.
    public void Apply() { }

    // Host: reads a pixel back, as Unity's GetPixel does.
    public Color GetPixel(int x, int y) => pixels[y * width + x];
}

public sealed class AudioClip : Object
{
    private float[] samples;
    private int lengthSamples, frequency;

    public float length => (float)lengthSamples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
    {
        name = name, samples = new float[lengthSamples * channels], lengthSamples = lengthSamples, frequency = frequency
    };

    public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        if (offsetSamples < 0 || offsetSamples + data.Length > samples.Length) return false;
        for (var i = 0; i < data.Length; i++) samples[offsetSamples + i] = data[i];
        return true;
    }
}

public sealed class AudioSource : Component
{
    public AudioClip clip;
    public float spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, volume = 1f;
    public AudioRolloffMode rolloffMode;

    // There is no sound card here, so a play is a line on the console.
    public void Play() => Console.WriteLine(FormattableString.Invariant(
        $"Play \"{name}\": clip {clip.name} ({clip.length:F2} s) at {transform.position}, volume {volume:F2}, {minDistance:F2}-{maxDistance:F2} m"));
}

public class Collider : Component { }

// Host: a box collider, centred at its position plus center and aligned with the world axes.
public sealed class BoxCollider : Collider
{
    public Vector3 center, size;
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
}

public struct LayerMask
{
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };
}

public static class Physics
{
    // Every layer but Ignore Raycast (2).
    public const int DefaultRaycastLayers = ~(1 << 2);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    // There are no trigger colliders here, so queryTriggerInteraction changes nothing.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        direction /= direction.magnitude;
        var nearest = maxDistance;
        var boxes = GameObject.live.Where(o => (layerMask & 1 << o.layer) != 0)
            .SelectMany(o => o.components.OfType<BoxCollider>());
        foreach (var box in boxes)
        {
            var enter = Enter(box, origin, direction);
            if (enter >= 0f && enter <= nearest)
            {
                nearest = enter;
                hitInfo.collider = box;
            }
        }
        return hitInfo.collider != null;
    }

    // Slab test: how far along the ray it enters the box, or -1 where it misses the box or starts inside
    // it, which Unity does not count as a hit. A direction of 0 on an axis divides to an infinity.
    private static float Enter(BoxCollider box, Vector3 origin, Vector3 direction)
    {
        var from = origin - box.transform.position - box.center;
        var half = box.size / 2f;
        (float near, float far) Slab(float o, float d, float h) =>
            (MathF.Min((-h - o) / d, (h - o) / d), MathF.Max((-h - o) / d, (h - o) / d));
        var (x, y, z) = (Slab(from.x, direction.x, half.x), Slab(from.y, direction.y, half.y), Slab(from.z, direction.z, half.z));
        var enter = MathF.Max(x.near, MathF.Max(y.near, z.near));
        var exit = MathF.Min(x.far, MathF.Min(y.far, z.far));
        return enter <= exit && enter >= 0f ? enter : -1f;
    }
}
