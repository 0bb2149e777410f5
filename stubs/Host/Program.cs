// Stand-in host: loads the mod as MelonLoader does, then plays the game's part from commands typed on
// standard input, one a line. The README lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using Timeline.WorldRecording.Recorders;
using UnityEngine;
using UnityEngine.UI;

namespace Host;

public static class Program
{
    private const float FrameTime = 1f / 90f;
    private static readonly List<Projectile> pool = new();
    // The enabled projectiles, with how long each has flown.
    private static readonly Dictionary<Projectile, float> flying = new();
    private static MelonMod mod;
    private static GameObject player;
    private static int scenes;

    public static void Main()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Only the first DLL beside the host that carries a MelonInfo attribute is loaded, whereas
        // MelonLoader loads every mod in its Mods folder.
        var info = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(MelonInfo).First(i => i != null);
        Console.WriteLine($"Loading {info.Name} {info.Version}.");
        mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.HarmonyInstance = new Harmony(info.Name);
        mod.OnInitializeMelon();
        // The build index passed here and by the scene command is a count of scenes loaded so far,
        // starting at 0, not the scene's index in the build as Unity reports it.
        mod.OnSceneWasLoaded(scenes, "Start");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) continue;
            try
            {
                Run(words);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
            {
                Console.WriteLine($"Cannot read \"{line.Trim()}\": {e.Message}");
            }
        }
    }

    private static MelonInfoAttribute MelonInfo(string path)
    {
        try
        {
            return Assembly.LoadFrom(path).GetCustomAttribute<MelonInfoAttribute>();
        }
        catch (Exception e) when (e is BadImageFormatException or FileLoadException or FileNotFoundException)
        {
            return null;
        }
    }

    private static void Run(string[] words)
    {
        float Number(int i) => float.Parse(words[i], NumberStyles.Float);
        Vector3 At(int i) => new(Number(i), Number(i + 1), Number(i + 2));
        var rest = string.Join(' ', words.Skip(1));
        switch (words[0])
        {
            case "head":
                if (player == null)
                {
                    player = new GameObject("Player Head");
                    Camera.main = player.AddComponent<Camera>();
                    BoneLib.Player.Head = player.transform;
                }
                player.transform.position = At(1);
                break;
            case "wall":
                new GameObject(words[1]) { transform = { position = At(2) } }.AddComponent<BoxCollider>().size = At(5);
                break;
            case "shot":
                var projectile = pool.FirstOrDefault(p => !flying.ContainsKey(p));
                if (projectile == null)
                {
                    projectile = new GameObject("Projectile").AddComponent<Projectile>();
                    pool.Add(projectile);
                }
                projectile.transform.position = At(1);
                projectile.velocity = At(4);
                flying[projectile] = 0f;
                projectile.OnEnable();
                break;
            case "replay":
                var gun = new GameObject(words[1]).AddComponent<Gun>();
                gun.firePointTransform = new GameObject("Fire Point") { transform = { position = At(2) } }.transform;
                gun.firePointTransform.forward = At(5) / At(5).magnitude;
                gun.firePointTransform.SetParent(gun.transform, false);
                new GunRecorder { playbackGun = gun }.PlayGunSFX();
                break;
            case "menu":
                foreach (var page in Page.Root.Pages)
                {
                    Console.WriteLine($"Page {page.Name}");
                    foreach (var e in page.Elements) Console.WriteLine($"  {e.Name}{(e.Value == null ? "" : $" = {e.Value}")}");
                }
                break;
            case "set":
                var element = Find(string.Join(' ', words[1..^1]));
                element.Value = element.Value switch
                {
                    bool => bool.Parse(words[^1]),
                    float => Math.Clamp(Number(words.Length - 1), element.Min, element.Max),
                    _ => throw new FormatException($"{element.Name} is not a setting"),
                };
                element.Callback.DynamicInvoke(element.Value);
                break;
            case "press":
                if (Find(rest).Callback is not Action press) throw new FormatException($"{rest} is not a button");
                press();
                break;
            case "wait":
                // Frames run only while a wait lasts, each a fixed 1/90 s, where the game updates
                // every frame at a varying rate; wait 0.02 rounds to 2 frames.
                for (var frames = (int)Math.Round(Number(1) / FrameTime); frames > 0; frames--) Frame();
                break;
            case "scene":
                GameObject.live.RemoveAll(o => o != player && !pool.Any(p => p.gameObject == o));
                mod.OnSceneWasLoaded(++scenes, rest);
                break;
            case "look":
                foreach (var o in GameObject.live) Look(o);
                break;
            default:
                throw new FormatException("unknown command");
        }
    }

    private static void Frame()
    {
        Time.unscaledDeltaTime = FrameTime;
        Time.time += FrameTime;
        foreach (var projectile in flying.Keys) projectile.Update();
        mod.OnUpdate();
        UnityEngine.Object.DestroyDue();
        // A projectile goes back to the pool, disabled, once it has flown a second.
        foreach (var projectile in flying.Keys.ToList())
        {
            if ((flying[projectile] += FrameTime) >= 1f - FrameTime / 2f) flying.Remove(projectile);
        }
    }

    private static Element Find(string name) =>
        Page.Root.Pages.SelectMany(p => p.Elements).FirstOrDefault(e => e.Name == name) ??
        throw new FormatException($"no menu element {name}");

    private static void Look(GameObject o)
    {
        Console.WriteLine($"{o.name} {o.transform.position}");
        foreach (var image in o.components.OfType<RawImage>())
        {
            var texture = image.texture;
            float Dark(int x, int y) => image.color.a * texture.GetPixel(x, y).a;
            Console.WriteLine($"  alpha {image.color.a:F2}; dark at centre {Dark(texture.width / 2, texture.height / 2):F2}, " +
                $"side {Dark(0, texture.height / 2):F2}, corner {Dark(0, 0):F2}");
        }
    }
}
