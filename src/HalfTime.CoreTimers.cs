/*
 * Doubles the minutes passed to the OnTimePass(int) timers of four production station types by
 * installing a Harmony prefix that rewrites that argument. For LabOven it also replaces each
 * OnUncappedMinPass() call with a one-minute call to the already-scaled oven timer. Register must
 * run first: it resets the shared static state, patches the four timers, and only stores the oven
 * target and patches the realtime method once the oven timer itself was patched. After its first
 * error the realtime redirect stays off and warns once.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace HalfTimeProduction;

/// <summary>Patches Schedule I's concrete item-production timer methods.</summary>
public static class CoreTimers
{
    /// <summary>
    /// DeclaredOnly makes lookups ignore inherited methods, so only a method declared on the
    /// resolved type itself matches.
    /// </summary>
    private const BindingFlags InstanceDeclared = BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly Type[] MinuteParameters = { typeof(int) };
    private static MethodInfo? _ovenTimePass;
    private static Action<string>? _warn;
    private static int _ovenRedirectDisabled;
    private static int _ovenFailureReported;
    /// <summary>
    /// Per-thread flag: while the redirect is invoking the oven timer, a nested OnUncappedMinPass
    /// call on the same thread runs the vanilla method instead of redirecting again.
    /// </summary>
    [ThreadStatic] private static bool _insideOvenRedirect;

    public static void Register(Harmony harmony, Func<string, Type?> resolve, Action<string> info, Action<string> warn)
    {
        if (harmony == null) throw new ArgumentNullException(nameof(harmony));
        if (resolve == null) throw new ArgumentNullException(nameof(resolve));
        if (info == null) throw new ArgumentNullException(nameof(info));
        if (warn == null) throw new ArgumentNullException(nameof(warn));
        _warn = warn;
        // Resetting here lets a repeated Register start with the redirect enabled and the failure
        // warning not yet issued.
        _ovenTimePass = null;
        _ovenRedirectDisabled = 0;
        _ovenFailureReported = 0;

        PatchMinuteTimer(harmony, resolve, info, warn, "ChemistryStation");
        PatchMinuteTimer(harmony, resolve, info, warn, "Cauldron");
        PatchMinuteTimer(harmony, resolve, info, warn, "MixingStation");
        MethodInfo? ovenMinute = PatchMinuteTimer(harmony, resolve, info, warn, "LabOven");
        if (ovenMinute == null)
        {
            warn("LabOven realtime redirect skipped: its minute timer was not patched.");
            return;
        }

        MethodInfo? realtime = FindExactVoidMethod(ovenMinute.DeclaringType!, "OnUncappedMinPass", Type.EmptyTypes);
        if (realtime == null)
        {
            warn("Missing exact LabOven.OnUncappedMinPass() signature; realtime oven speed remains unchanged.");
            return;
        }

        // Set before patching so the prefix has its target as soon as it is live; it is cleared
        // again if patching throws, which makes the prefix fall through to vanilla.
        _ovenTimePass = ovenMinute;
        try
        {
            harmony.Patch(realtime, prefix: new HarmonyMethod(typeof(CoreTimers), nameof(OvenRealtimePrefix)));
            info("Patched LabOven.OnUncappedMinPass(): routes one minute through the scaled oven timer.");
        }
        catch (Exception ex)
        {
            _ovenTimePass = null;
            warn("Could not patch LabOven.OnUncappedMinPass(): " + Describe(ex));
        }
    }

    private static MethodInfo? PatchMinuteTimer(Harmony harmony, Func<string, Type?> resolve, Action<string> info, Action<string> warn, string className)
    {
        try
        {
            const string prefix = "Il2CppScheduleOne.ObjectScripts.";
            const string nativePrefix = "ScheduleOne.ObjectScripts.";
            Type? type = resolve(prefix + className) ?? resolve(nativePrefix + className);
            // Requires an exact instance void OnTimePass(int); a type that does not resolve and a
            // missing signature give the same warning.
            MethodInfo? target = type == null ? null : FindExactVoidMethod(type, "OnTimePass", MinuteParameters);
            if (target == null) { warn("Missing exact " + className + ".OnTimePass(int) signature; skipped."); return null; }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(CoreTimers), nameof(ScaleElapsedMinutesPrefix)));
            info("Patched " + className + ".OnTimePass(int): elapsed production minutes x2.");
            return target;
        }
        catch (Exception ex) { warn("Could not patch " + className + ".OnTimePass(int): " + Describe(ex)); return null; }
    }

    private static MethodInfo? FindExactVoidMethod(Type type, string name, Type[] parameters)
    {
        MethodInfo? method = type.GetMethod(name, InstanceDeclared, null, parameters, null);
        return method != null && !method.IsStatic && !method.ContainsGenericParameters && method.ReturnType == typeof(void)
            ? method
            : null;
    }

    private static void ScaleElapsedMinutesPrefix(ref int __0) => __0 = TimerMath.ScaleElapsedMinutes(__0);

    /// <summary>
    /// Returning false makes Harmony skip the original. On success, OnTimePass(1) passes through
    /// its own scaling prefix, so one realtime minute advances the oven by 2. If the oven timer
    /// itself throws, Invoke wraps that in TargetInvocationException and the original is still
    /// skipped. If Invoke fails for another reason, the vanilla method runs. In both error cases
    /// the redirect is disabled.
    /// </summary>
    private static bool OvenRealtimePrefix(object __instance)
    {
        MethodInfo? ovenTimePass = _ovenTimePass;
        if (ovenTimePass == null || Volatile.Read(ref _ovenRedirectDisabled) != 0 || _insideOvenRedirect) return true;

        _insideOvenRedirect = true;
        try
        {
            ovenTimePass.Invoke(__instance, new object[] { 1 });
            return false;
        }
        catch (TargetInvocationException error)
        {
            DisableOvenRedirect(error.InnerException ?? error);
            return false;
        }
        catch (Exception error)
        {
            DisableOvenRedirect(error);
            return true;
        }
        finally
        {
            _insideOvenRedirect = false;
        }
    }

    private static void DisableOvenRedirect(Exception error)
    {
        Volatile.Write(ref _ovenRedirectDisabled, 1);
        // Exchange returns the previous value, so only the first failure logs, even when several
        // threads fail at once.
        if (Interlocked.Exchange(ref _ovenFailureReported, 1) == 0)
        {
            _warn?.Invoke("Oven realtime redirect disabled after an error; subsequent realtime ticks use vanilla speed. " + Describe(error));
        }
    }

    private static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;
}
