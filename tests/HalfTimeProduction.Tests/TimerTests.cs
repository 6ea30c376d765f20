using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;
using Xunit;

namespace HalfTimeProduction.Tests;

/// <summary>
/// Registers the stand-in game types once for the run, as ProductionMod does behind the build
/// check. The rejected registrations come first: each CoreTimers.Register resets the oven
/// redirect, and GrowthTimers warns once per hook for the whole process.
/// </summary>
public sealed class RegisteredTimers
{
    public readonly Harmony Rejected = new("HalfTimeProduction.Tests.Rejected");
    public readonly List<string> MissingTypeWarnings = new();
    public readonly List<string> WrongSignatureWarnings = new();
    public readonly List<string> Warnings = new();

    public RegisteredTimers()
    {
        CoreTimers.Register(Rejected, _ => null, _ => { }, MissingTypeWarnings.Add);
        CoreTimers.Register(Rejected, _ => typeof(StaticTimers), _ => { }, WrongSignatureWarnings.Add);
        GrowthTimers.Register(Rejected, _ => typeof(StaticTimers), _ => { }, WrongSignatureWarnings.Add);

        Assembly game = typeof(Cauldron).Assembly;
        // Short "ScheduleOne." names get the IL2CPP prefix, as ProductionMod's resolver gives them.
        Func<string, Type?> resolve = name => game.GetType(name) ?? game.GetType("Il2Cpp" + name);
        var harmony = new Harmony("HalfTimeProduction.Tests");
        CoreTimers.Register(harmony, resolve, _ => { }, Warnings.Add);
        GrowthTimers.Register(harmony, resolve, _ => { }, Warnings.Add);
    }

    /// <summary>The timers' names, but static: not the instance signatures that the mod asks for.</summary>
    private static class StaticTimers
    {
        public static void OnTimePass(int minutes) { }
        public static void MinPass(int minutes) { }
    }
}

public class TimerTests : IClassFixture<RegisteredTimers>
{
    private readonly RegisteredTimers _timers;

    public TimerTests(RegisteredTimers timers) => _timers = timers;

    [Fact]
    public void StationProductionIsDoubled()
    {
        var chemistry = new ChemistryStation();
        var cauldron = new Cauldron();
        var mixing = new MixingStation();
        var oven = new LabOven();
        chemistry.OnTimePass(3);
        cauldron.OnTimePass(3);
        mixing.OnTimePass(3);
        oven.OnTimePass(3);
        Assert.Equal(new[] { 6, 6, 6, 6 }, new[] { chemistry.Minutes, cauldron.Minutes, mixing.Minutes, oven.Minutes });
    }

    [Fact]
    public void LabOvenRealtimeMinuteIsDoubledUntilItsTimerFails()
    {
        var oven = new LabOven();
        oven.OnUncappedMinPass();
        Assert.Equal(2, oven.Minutes);

        // Two more minutes overflow, so the oven timer throws inside the redirect.
        oven.Minutes = int.MaxValue - 1;
        oven.OnUncappedMinPass();
        Assert.Equal(int.MaxValue - 1, oven.Minutes);
        Assert.Single(_timers.Warnings, warning => warning.StartsWith("Oven realtime redirect disabled", StringComparison.Ordinal));

        oven.OnUncappedMinPass();
        Assert.Equal(int.MaxValue, oven.Minutes);
        Assert.Single(_timers.Warnings);
    }

    [Fact]
    public void PlantGrowthIsDoubled()
    {
        var plant = new Plant();
        plant.MinPass(5);
        Assert.Equal(10, plant.Minutes);
    }

    [Fact]
    public void DryingIsDoubled()
    {
        var rack = new DryingRack { DryMultiplier = 1.5f };
        rack.OnTimePass(4);
        Assert.Equal(8, rack.Minutes);
        Assert.Equal(3f, rack.GetDryMultiplier());
    }

    [Fact]
    public void MushroomGrowthIsDoubledOnlyInTheColonysOwnTicks()
    {
        var colony = new ShroomColony();
        colony.OnMinPass();
        Assert.Equal(0.02f, colony.GrowthProgress, 5);
        colony.OnTimeSkipped(10);
        Assert.Equal(0.22f, colony.GrowthProgress, 5);

        colony.SetGrowthPercentage(0.5f);
        Assert.Equal(0.5f, colony.GrowthProgress);
        colony.OnTimeSkipped(40);
        Assert.Equal(1f, colony.GrowthProgress);
    }

    [Fact]
    public void EmployeePackagingIsDoubledOncePerStationLife()
    {
        var station = new PackagingStation();
        station.Awake();
        station.Awake();
        Assert.Equal(2f, station.PackagerEmployeeSpeedMultiplier);

        station.Destroy();
        station.Awake();
        Assert.Equal(4f, station.PackagerEmployeeSpeedMultiplier);
    }

    [Fact]
    public void RegistrarsWarnAndPatchNothingWithoutATypeOrItsExactSignature()
    {
        // The four stations, then the oven redirect that rests on them.
        Assert.Equal(5, _timers.MissingTypeWarnings.Count);
        // CoreTimers' five, then plants, drying, mushrooms and packaging.
        Assert.Equal(9, _timers.WrongSignatureWarnings.Count);
        Assert.Empty(_timers.Rejected.GetPatchedMethods());
    }
}

public class TimerMathTests
{
    [Fact]
    public void ElapsedMinutesSaturateAndLeaveZeroAndNegativesAlone()
    {
        Assert.Equal(int.MaxValue - 1, TimerMath.ScaleElapsedMinutes(int.MaxValue / 2));
        Assert.Equal(int.MaxValue, TimerMath.ScaleElapsedMinutes((int.MaxValue / 2) + 1));
        Assert.Equal(0, TimerMath.ScaleElapsedMinutes(0));
        Assert.Equal(-5, TimerMath.ScaleElapsedMinutes(-5));
    }
}
