// Stand-in for the MelonLoader mod loader: the mod's base class, its logger and its preferences,
// saved as TOML in UserData/MelonPreferences.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type SystemType => type;
    public string Name => name;
    public string Version => version;
    public string Author => author;
}

public abstract class MelonMod
{
    // Set by the host before OnInitializeMelon, as the loader does.
    public MelonLogger.Instance LoggerInstance { get; set; }
    public HarmonyLib.Harmony HarmonyInstance { get; set; }

    public virtual void OnInitializeMelon() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
}

public static class MelonLogger
{
    // Kept out of line so that the calling assembly is the mod's, whose name is printed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Msg(string txt) => Write(Assembly.GetCallingAssembly(), txt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Error(string txt) => Write(Assembly.GetCallingAssembly(), "Error: " + txt);

    /// <summary>
    /// Lines go to standard output with only the mod's name in brackets, whereas MelonLoader's
    /// console also shows a time stamp and colours errors.
    /// </summary>
    private static void Write(Assembly caller, string txt) =>
        Console.WriteLine($"[{caller.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? caller.GetName().Name}] {txt}");

    public sealed class Instance
    {
        private readonly string name;

        public Instance(string name) => this.name = name;

        public void Msg(string txt) => Console.WriteLine($"[{name}] {txt}");
    }
}

public static class MelonPreferences
{
    private const string FilePath = "UserData/MelonPreferences.cfg";
    private static readonly List<MelonPreferences_Category> categories = new();
    private static TomlDocument saved;

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        var category = new MelonPreferences_Category(identifier);
        categories.Add(category);
        return category;
    }

    public static void Save()
    {
        var document = TomlDocument.CreateEmpty();
        foreach (var category in categories)
        {
            var table = new TomlTable { ForceNoInline = true };
            foreach (var (identifier, value) in category.Entries) table.PutValue(identifier, value());
            document.PutValue(category.Identifier, table);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, document.SerializedValue);
    }

    // The saved value of an entry, or null where the file has none.
    internal static TomlValue Saved(string category, string identifier)
    {
        saved ??= File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
        return saved.TryGetValue(category, out var table) && table is TomlTable entries &&
               entries.TryGetValue(identifier, out var value) ? value : null;
    }
}

public sealed class MelonPreferences_Category
{
    internal readonly string Identifier;
    internal readonly Dictionary<string, Func<TomlValue>> Entries = new();

    internal MelonPreferences_Category(string identifier) => Identifier = identifier;

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
    {
        var saved = MelonPreferences.Saved(Identifier, identifier);
        var entry = new MelonPreferences_Entry<T> { Value = saved == null ? default_value : TomletMain.To<T>(saved) };
        Entries[identifier] = () => TomletMain.ValueFrom(entry.Value);
        return entry;
    }
}

public sealed class MelonPreferences_Entry<T>
{
    public T Value { get; set; }
}
