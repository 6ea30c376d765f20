// Stand-in for MelonLoader, the mod loader, which is not to be had here: only the members that
// the mod uses. Log lines go to the console; the Harmony instance is Lib.Harmony's.
using System;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader;

/// <summary>Names the mod type that the loader creates.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
    }

    public Type SystemType { get; }
    public string Name { get; }
}

public abstract class MelonMod
{
    protected MelonMod()
    {
        Assembly assembly = GetType().Assembly;
        LoggerInstance = new MelonLogger.Instance(assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
        HarmonyInstance = new Harmony(assembly.GetName().Name!);
    }

    public MelonLogger.Instance LoggerInstance { get; }
    public Harmony HarmonyInstance { get; }

    public virtual void OnLateInitializeMelon() { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
}

public static class MelonLogger
{
    /// <summary>Prints each message as one console line, tagged with the mod's name and the level.</summary>
    public sealed class Instance
    {
        private readonly string _name;

        public Instance(string name) => _name = name;

        public void Msg(string message) => Write("Msg", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);

        private void Write(string level, string message) => Console.WriteLine("[" + _name + "] [" + level + "] " + message);
    }
}

/// <summary>HarmonyX's UnpatchSelf(), which Lib.Harmony lacks.</summary>
public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
