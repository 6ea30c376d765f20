using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using Xunit;

// Harmony patches, the registrars' static fields and the console are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HalfTimeProduction.Tests;

public class ProductionModTests
{
    [Fact]
    public void StartReportsTheBuildCheckRefusalOnceAndPatchesNothing()
    {
        Assert.False(GameBuild.IsSupportedProcess(out string refusal));
        Assert.Equal("GameAssembly.dll was not found beside the running game.", refusal);

        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        MelonMod mod;
        try
        {
            // As the loader does: the type that MelonInfo names, started, then a scene load.
            MelonInfoAttribute info = typeof(ProductionMod).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
            mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.OnLateInitializeMelon();
            mod.OnSceneWasInitialized(1, "Main");
        }
        finally { Console.SetOut(console); }

        Assert.Equal("[HalfTime Production] [Warning] " + refusal + Environment.NewLine, output.ToString());
        Assert.Empty(mod.HarmonyInstance.GetPatchedMethods());
    }
}
