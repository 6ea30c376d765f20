/*
 * Registers the production patches once the game's IL2CPP types can be resolved, retrying on late
 * initialization and on every scene load until then. Registration is all-or-nothing: a failed
 * build check applies nothing, and any warning raised while patching removes every patch this mod
 * installed.
 */
using MelonLoader;
using System;

[assembly: MelonInfo(typeof(HalfTimeProduction.ProductionMod), "HalfTime Production", "0.1.0", "HalfTime Production developers")]

namespace HalfTimeProduction;

public sealed class ProductionMod : MelonMod
{
    private bool _registered;
    private bool _waitingReported;

    public override void OnLateInitializeMelon() => TryRegister();
    public override void OnSceneWasInitialized(int buildIndex, string sceneName) => TryRegister();

    private void TryRegister()
    {
        if (_registered) return;
        // The Cauldron type serves as a readiness probe; until it resolves, the waiting message is
        // logged only once.
        if (Resolve("Il2CppScheduleOne.ObjectScripts.Cauldron") == null)
        {
            if (!_waitingReported)
            {
                LoggerInstance.Msg("Waiting for Schedule I IL2CPP types. This preview targets the default Steam branch (0.4.7f12).");
                _waitingReported = true;
            }
            return;
        }
        // Set before the build check, so a mismatched build is reported once and is not retried on
        // later scenes.
        _registered = true;

        if (!GameBuild.IsSupportedProcess(out string buildStatus))
        {
            LoggerInstance.Warning(buildStatus);
            return;
        }
        LoggerInstance.Msg(buildStatus);
        LoggerInstance.Msg("HalfTime Production 0.1.0 PREVIEW: production progress x2.");
        LoggerInstance.Msg("CO-OP: host and every guest must use the same DLL. No automatic peer-version check is provided.");
        LoggerInstance.Msg("Compiled and checked against 0.4.7f12 signatures; live game and multiplayer testing are still required.");
        try
        {
            int incomplete = 0;
            // Every warning from either registrar increments this counter, so even one skipped
            // hook triggers the full unpatch below.
            Action<string> warn = message => { incomplete++; LoggerInstance.Warning(message); };
            CoreTimers.Register(HarmonyInstance, Resolve, LoggerInstance.Msg, warn);
            GrowthTimers.Register(HarmonyInstance, Resolve, LoggerInstance.Msg, warn);
            if (incomplete != 0) { HarmonyInstance.UnpatchSelf(); LoggerInstance.Error("Incomplete timer support; all HalfTime Production patches were removed. Check the warnings above."); }
        }
        catch (Exception ex) { HarmonyInstance.UnpatchSelf(); LoggerInstance.Error("Registration failed; this mod's patches were removed: " + ex); }
    }

    private static Type? Resolve(string fullName)
    {
        // Names starting with ScheduleOne. are first tried with the Il2Cpp prefix; the recursive
        // call goes no deeper because the prefixed name no longer starts with ScheduleOne.
        if (fullName.StartsWith("ScheduleOne.", StringComparison.Ordinal))
        {
            Type? il2cpp = Resolve("Il2Cpp" + fullName);
            if (il2cpp != null) return il2cpp;
        }

        Type? type = Type.GetType(fullName + ", Assembly-CSharp", throwOnError: false);
        if (type != null) return type;
        // Falls back to scanning each loaded assembly and skips any assembly whose lookup throws.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                type = assembly.GetType(fullName, throwOnError: false, ignoreCase: false);
                if (type != null) return type;
            }
            catch (Exception) { }
        }
        return null;
    }
}
