/*
 * GameBuild lets the mod proceed only when the GameAssembly.dll beside the running process has the
 * expected SHA-256 hash. GrowthTimers doubles plant growth and drying rack minutes with the same
 * argument-scaling prefix as the core timers, and doubles the float returned by the drying rack's
 * GetDryMultiplier. It doubles mushroom colony progress only inside that colony's own minute or
 * time-skip calls, and doubles each packaging station's employee speed multiplier once per Unity
 * instance. A missing hook or failed patch is reported once per key through the warn callback from
 * Register and leaves that piece at vanilla timing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;

namespace HalfTimeProduction;

/// <summary>Verifies the exact executable probed for this mod. A different in-place update is left untouched.</summary>
internal static class GameBuild
{
    internal const string SupportedVersion = "0.4.7f12 (default IL2CPP branch)";
    internal const string SupportedNativeSha256 = "61829050e56ca180d67be592e4bfe61ec97d2e9573f720d90a54e318a7e4381d";

    internal static bool IsSupportedProcess(out string explanation)
    {
        try
        {
            // Environment.ProcessPath may be null; the empty string then yields a null directory,
            // and the application base directory is searched instead.
            string? directory = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty);
            string executable = Path.Combine(directory ?? AppContext.BaseDirectory, "GameAssembly.dll");
            if (!File.Exists(executable)) { explanation = "GameAssembly.dll was not found beside the running game."; return false; }

            // FileShare.ReadWrite lets the file open even while another handle has it open for
            // writing; the hash covers the whole stream.
            using var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sha256 = SHA256.Create();
            string actual = Convert.ToHexString(sha256.ComputeHash(stream));
            // Convert.ToHexString emits uppercase, so the comparison ignores case.
            if (!actual.Equals(SupportedNativeSha256, StringComparison.OrdinalIgnoreCase))
            {
                explanation = "This preview supports " + SupportedVersion + "; the installed game binary differs. No production changes were applied.";
                return false;
            }
            explanation = "Supported game build verified.";
            return true;
        }
        catch (Exception ex)
        {
            // Any I/O or hashing error is reported as an unsupported build instead of propagating.
            explanation = "Could not verify the supported game build: " + ex.Message;
            return false;
        }
    }
}

/// <summary>Growth, drying and packaging timers.</summary>
internal static class GrowthTimers
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private const float Speed = 2f;
    /// <summary>
    /// No-op default so WarnOnce can run before Register assigns a callback.
    /// </summary>
    private static Action<string> _warn = _ => { };
    /// <summary>
    /// Keys already warned about are never cleared, so each key warns at most once per process.
    /// </summary>
    private static readonly HashSet<string> Warned = new();
    /// <summary>
    /// Per-thread stack of colony instance IDs whose OnMinPass or OnTimeSkipped is currently
    /// running; nested calls push further entries.
    /// </summary>
    [ThreadStatic] private static List<int>? _colonyScopes;
    /// <summary>
    /// Records the stack height before a push so the finalizer can truncate back to it.
    /// </summary>
    private sealed class ColonyScope { internal readonly int Depth; internal ColonyScope(int depth) { Depth = depth; } }
    /// <summary>
    /// Instance IDs of packaging stations whose multiplier has already been doubled, so a repeated
    /// Awake on the same instance does not double it again.
    /// </summary>
    private static readonly HashSet<int> AcceleratedPackagingStations = new();

    internal static void Register(Harmony harmony, Func<string, Type?> resolve, Action<string> info, Action<string>? warn)
    {
        _warn = warn ?? (_ => {});
        PatchMinutes(harmony, resolve("ScheduleOne.Growing.Plant"), "MinPass", "Weed and coca growth", info);
        PatchMinutes(harmony, resolve("ScheduleOne.ObjectScripts.DryingRack"), "OnTimePass", "Drying progress", info);

        MethodInfo? drying = FindMethod(resolve("ScheduleOne.ObjectScripts.DryingRack"), "GetDryMultiplier", Type.EmptyTypes);
        // Only patched when the method returns float, since the postfix rewrites a float result.
        if (drying != null && drying.ReturnType == typeof(float))
        {
            TryPatch(harmony, drying, postfix: Method(nameof(DryEstimatePostfix)));
        }

        RegisterMushrooms(harmony, resolve("ScheduleOne.Growing.ShroomColony"), info);
        RegisterPackaging(harmony, resolve("ScheduleOne.ObjectScripts.PackagingStation"), info);
    }

    private static void PatchMinutes(Harmony harmony, Type? type, string name, string label, Action<string> info)
    {
        MethodInfo? method = FindMethod(type, name, new[] { typeof(int) });
        if (method == null) { WarnOnce(label, label + " hook unavailable; vanilla timing retained."); return; }
        if (TryPatch(harmony, method, prefix: Method(nameof(ElapsedMinutesPrefix))))
            info(label + ": 2x.");
    }

    private static void RegisterMushrooms(Harmony harmony, Type? type, Action<string> info)
    {
        MethodInfo? minute = FindMethod(type, "OnMinPass", Type.EmptyTypes);
        MethodInfo? skip = FindMethod(type, "OnTimeSkipped", new[] { typeof(int) });
        MethodInfo? setter = FindMethod(type, "SetGrowthPercentage", new[] { typeof(float) });
        if (minute == null || skip == null || setter == null || FindMember(type!, "GrowthProgress") == null)
        {
            WarnOnce("mushrooms", "Mushroom growth hooks unavailable; vanilla timing retained.");
            return;
        }
        // The non-short-circuit & makes all three patch attempts run even after one fails; the
        // info line appears only when all succeed, and each failure has already warned through
        // TryPatch.
        if (TryPatch(harmony, minute, Method(nameof(ColonyScopePrefix)), null, Method(nameof(ColonyScopeFinalizer))) &
            TryPatch(harmony, skip, Method(nameof(ColonyScopePrefix)), null, Method(nameof(ColonyScopeFinalizer))) &
            TryPatch(harmony, setter, Method(nameof(ColonyProgressPrefix)), null, null))
        {
            info("Mushroom growth: 2x, including sleep advances.");
        }
    }

    private static void RegisterPackaging(Harmony harmony, Type? type, Action<string> info)
    {
        MethodInfo? awake = FindMethod(type, "Awake", Type.EmptyTypes);
        MethodInfo? destroy = FindMethod(type, "Destroy", Type.EmptyTypes);
        // Both lifecycle methods and the multiplier member are required, so each doubled station
        // can also be forgotten on Destroy.
        if (awake == null || destroy == null || FindMember(type!, "PackagerEmployeeSpeedMultiplier") == null) { WarnOnce("packaging", "Employee packaging speed hook unavailable; vanilla timing retained."); return; }
        if (TryPatch(harmony, awake, postfix: Method(nameof(PackagingAwakePostfix))) &
            TryPatch(harmony, destroy, prefix: Method(nameof(PackagingDestroyPrefix))))
            info("Employee packaging: 2x. Manual packaging interactions retain normal controls.");
    }

    private static MethodInfo? Method(string name) => typeof(GrowthTimers).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
    private static MethodInfo? FindMethod(Type? type, string name, Type[] args) =>
        type?.GetMethod(name, Members, null, args, null);

    /// <summary>
    /// On failure it warns once, keyed by declaring type and method name, and returns false so the
    /// caller can skip its success message.
    /// </summary>
    private static bool TryPatch(Harmony harmony, MethodInfo target, MethodInfo? prefix = null, MethodInfo? postfix = null, MethodInfo? finalizer = null)
    {
        try
        {
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(prefix),
                postfix: postfix == null ? null : new HarmonyMethod(postfix),
                finalizer: finalizer == null ? null : new HarmonyMethod(finalizer));
            return true;
        }
        catch (Exception ex) { WarnOnce(target.DeclaringType!.FullName + "." + target.Name, "Could not patch " + target.Name + ": " + ex.Message); return false; }
    }

    private static void ElapsedMinutesPrefix(ref int __0) => __0 = TimerMath.ScaleElapsedMinutes(__0);
    /// <summary>
    /// Non-finite or non-positive results pass through unchanged; a result of 1.5 becomes 3.
    /// </summary>
    private static void DryEstimatePostfix(ref float __result)
    {
        if (!float.IsFinite(__result) || __result <= 0f) return;
        __result *= Speed;
    }

    /// <summary>
    /// Harmony hands __state from this prefix to the finalizer of the same call. If the ID lookup
    /// throws, __state stays null and nothing is pushed, so the setter prefix will not match this
    /// colony.
    /// </summary>
    private static void ColonyScopePrefix(object __instance, out object? __state)
    {
        __state = null;
        try
        {
            int id = InstanceId(__instance);
            _colonyScopes ??= new List<int>();
            __state = new ColonyScope(_colonyScopes.Count);
            _colonyScopes.Add(id);
        }
        catch (Exception ex) { WarnOnce("colony-scope", "Mushroom growth left at vanilla speed: " + ex.Message); }
    }

    /// <summary>
    /// Runs whether or not the original threw, and truncating to the recorded depth also drops
    /// entries left by inner calls. Returning the incoming exception rethrows it unchanged; null
    /// means there was none.
    /// </summary>
    private static Exception? ColonyScopeFinalizer(Exception? __exception, object? __state)
    {
        if (__state is ColonyScope scope && _colonyScopes != null && _colonyScopes.Count > scope.Depth) _colonyScopes.RemoveRange(scope.Depth, _colonyScopes.Count - scope.Depth);
        return __exception;
    }

    private static void ColonyProgressPrefix(object __instance, ref float __0)
    {
        try
        {
            // Scales only when the setter is called on the colony at the top of this thread's
            // stack, that is, during its own minute or skip call; other callers set progress
            // unchanged.
            if (_colonyScopes == null || _colonyScopes.Count == 0 || _colonyScopes[_colonyScopes.Count - 1] != InstanceId(__instance)) return;
            float before = ReadFloat(__instance, "GrowthProgress");
            float delta = __0 - before;
            // Only forward steps that start below completion are scaled. A value of 0.40 with 0.45
            // requested gives 0.50. A value of 0.95 with 0.99 requested gives min(1, 1.03) = 1.
            if (float.IsFinite(before) && float.IsFinite(delta) && delta > 0f && before < 1f)
            {
                __0 = Math.Min(1f, before + (delta * Speed));
            }
        }
        catch (Exception ex) { WarnOnce("colony-progress", "Could not accelerate mushroom tick: " + ex.Message); }
    }

    private static void PackagingAwakePostfix(object __instance)
    {
        try
        {
            int id = InstanceId(__instance);
            // A repeated Awake on an already doubled instance leaves the multiplier alone; a zero,
            // negative or non-finite multiplier is left unchanged and not recorded.
            if (AcceleratedPackagingStations.Contains(id)) return;
            float before = ReadFloat(__instance, "PackagerEmployeeSpeedMultiplier");
            if (float.IsFinite(before) && before > 0f)
            {
                WriteFloat(__instance, "PackagerEmployeeSpeedMultiplier", before * Speed);
                AcceleratedPackagingStations.Add(id);
            }
        }
        catch (Exception ex) { WarnOnce("packaging-speed", "Could not accelerate employee packaging: " + ex.Message); }
    }

    private static void PackagingDestroyPrefix(object __instance)
    {
        // Removes the station from the set so IDs of destroyed instances are not kept; any error
        // is ignored.
        try { AcceleratedPackagingStations.Remove(InstanceId(__instance)); }
        catch { }
    }

    private static int InstanceId(object instance)
    {
        // Looks up GetInstanceID by reflection on every call and throws when it is absent; each
        // caller catches this and either warns or ignores it.
        MethodInfo? getter = FindMethod(instance.GetType(), "GetInstanceID", Type.EmptyTypes);
        if (getter == null) throw new MissingMethodException("Unity GetInstanceID unavailable");
        return (int)getter.Invoke(instance, null)!;
    }

    private static MemberInfo? FindMember(Type type, string name)
    {
        // Walks from the runtime type up through its base types, checking for a property before a
        // field at each level, so the most derived declaration wins.
        for (Type? t = type; t != null; t = t.BaseType)
        {
            var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (property != null) return property;
            var field = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field != null) return field;
        }
        return null;
    }

    /// <summary>Uses the Il2Cpp property or backing field that the named property currently uses.</summary>
    private static float ReadFloat(object instance, string name)
    {
        MemberInfo member = FindMember(instance.GetType(), name) ?? throw new MissingMemberException(name);
        if (member is PropertyInfo property) return (float)property.GetValue(instance)!;
        if (member is FieldInfo field) return (float)field.GetValue(instance)!;
        throw new MissingMemberException(name);
    }

    private static void WriteFloat(object instance, string name, float value)
    {
        MemberInfo member = FindMember(instance.GetType(), name) ?? throw new MissingMemberException(name);
        if (member is PropertyInfo property) { property.SetValue(instance, value); return; }
        if (member is FieldInfo field) { field.SetValue(instance, value); return; }
        throw new MissingMemberException(name);
    }

    private static void WarnOnce(string key, string message)
    {
        if (Warned.Add(key)) _warn(message);
    }
}
