// Stand-in for the game's IL2CPP types, which are not to be had here: only the members that the
// mod looks up, with the signatures that it checks. Each timer advances a public progress value
// by the minutes it is given. Timers are never inlined, so every call runs through a patch.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = ++_lastInstanceId;

        public int GetInstanceID() => _instanceId;
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class ChemistryStation
    {
        public int Minutes;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTimePass(int minutes) => Minutes += minutes;
    }

    public class Cauldron
    {
        public int Minutes;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTimePass(int minutes) => Minutes += minutes;
    }

    public class MixingStation
    {
        public int Minutes;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTimePass(int minutes) => Minutes += minutes;
    }

    public class LabOven
    {
        public int Minutes;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTimePass(int minutes) => Minutes += minutes;
        /// <summary>The realtime tick: one minute.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnUncappedMinPass() => Minutes += 1;
    }

    public class DryingRack
    {
        public int Minutes;
        public float DryMultiplier = 1f;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTimePass(int minutes) => Minutes += minutes;
        [MethodImpl(MethodImplOptions.NoInlining)] public float GetDryMultiplier() => DryMultiplier;
    }

    public class PackagingStation : UnityEngine.Object
    {
        public float PackagerEmployeeSpeedMultiplier = 1f;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Destroy() { }
    }
}

namespace Il2CppScheduleOne.Growing
{
    public class Plant
    {
        public int Minutes;
        [MethodImpl(MethodImplOptions.NoInlining)] public void MinPass(int minutes) => Minutes += minutes;
    }

    public class ShroomColony : UnityEngine.Object
    {
        public float GrowthPerMinute = 0.01f;
        public float GrowthProgress { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnMinPass() => SetGrowthPercentage(GrowthProgress + GrowthPerMinute);
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTimeSkipped(int minutes) => SetGrowthPercentage(GrowthProgress + (minutes * GrowthPerMinute));
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetGrowthPercentage(float percentage) => GrowthProgress = Math.Clamp(percentage, 0f, 1f);
    }
}
