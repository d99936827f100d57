/*
 * Per-kind tables, each indexed by kind 0 to 3, feed the rest of the mod. Pick turns a random roll
 * into a kind or -1, and Damage and InstantKill turn a distance from a blast into harm.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VolatileScrap;

internal static class Rules {
    internal static readonly string[] Labels = {"Pop grenade", "Rush dynamite","Explosive crate", "Sundown tactical nuke"};
    internal static readonly int[] Seconds = {2, 5, 8, 18};
    internal static readonly int[] Pounds = {4, 9, 50, 75};
    internal static readonly int[] Credits = {75, 120, 210, 750};
    internal static readonly float[] Floor = {.125f, .167f, .274f, .54f};
    internal static readonly float[] Radius = {8, 14, 25, 75};
    internal static readonly float[] Core = {1.5f, 3, 6, 20};
    private static readonly int[] EnemyPeaks = {4, 8, 30, 30};
    internal static readonly Vector3[] Size =
    {new(.25f, .28f, .24f), new(.26f, .39f, .26f), new(.9f, .55f, .61f), new(.82f, 1.09f, .69f)};

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int Pick(int roll, bool lower) {
        int scale = lower ? 2 : 1;
        if (roll < 12 * scale) return 0;
        if (roll < 18 * scale) return 1;
        if (roll < 22 * scale) return 2;
        return roll < 25 * scale ? 3 : -1;
    }
    internal static bool InstantKill(int k, float distance, bool monster)
        => distance <= Core[k] && (!monster || k == 2 || k == 3);
    /// <summary>
    /// Damage falls linearly from peak at the core edge to zero at Radius and is rounded up. For
    /// example, kind 1 against a monster at 8.5 gives ceil(8*5.5/11)=4. Non-monsters use a peak of
    /// 100.
    /// </summary>
    internal static int Damage(int k, float distance, bool monster) {
        if (distance >= Radius[k]) return 0;
        int peak = monster ? EnemyPeaks[k] : 100;
        if (distance <= Core[k]) return peak;
        return (int)System.Math.Ceiling(peak * (Radius[k] - (double)distance) / (Radius[k] - Core[k]));
    }
}
