using System;

namespace HalfTimeProduction;

/// <summary>Platform-independent timing arithmetic.</summary>
internal static class TimerMath
{
    internal const int Multiplier = 2;

    /// <summary>Scales elapsed tick minutes while preventing integer overflow. Zero remains zero.</summary>
    internal static int ScaleElapsedMinutes(int minutes)
    {
        if (minutes <= 0) return minutes;
        // Results saturate at int.MaxValue. For example, 1,073,741,824 doubled would wrap
        // negative.
        return minutes > int.MaxValue / Multiplier ? int.MaxValue : minutes * Multiplier;
    }

    internal static float ScaleGrowthDelta(float before, float requested)
    {
        // Lowered, equal or non-finite requests return unchanged.
        if (!float.IsFinite(before) || !float.IsFinite(requested) || requested <= before) return requested;
        return Math.Clamp(before + ((requested - before) * Multiplier), 0f, 1f);
    }
}
