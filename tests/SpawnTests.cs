/*
 * Checks that scrap spawning swaps a small, seed-determined share of items for Salvage kinds. It
 * covers both the round manager's indoor spawn and FreightB1's SeedLoot filling a sub-level. A
 * swapped item is priced from Rules.Credits, while the others keep their usual value. A last check
 * passes an unrecognised instruction list through the Lower.Expand hook and expects it back
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VolatileScrap.Tests;

public class SpawnTests
{
    /// <summary>
    /// Collects every grabbable under the spawned-scrap container, swapped or not.
    /// </summary>
    static List<GrabbableObject> Spawned(Session s) => s.Map.spawnedScrapContainer.GetComponentsInChildren<GrabbableObject>().ToList();

    [Fact]
    public void IndoorSpawningSwapsAboutTwoPercentOfScrapBySeedWithFixedCredits()
    {
        int swapped = 0, total = 0;
        string first = null;
        // Seed 3 runs twice and both runs must give the same kind list, so the swap depends on the
        // seed alone.
        foreach (var seed in new[] { 3, 4, 5, 6, 3 })
        {
            var s = Play.Host(seed);
            s.Map.scrapAmount = 300;
            s.Map.SpawnScrapInLevel();
            var items = Spawned(s);
            var kinds = string.Join(",", items.Select(g => g.TryGetComponent(out Salvage x) ? x.Kind : -1));
            if (seed == 3) { Assert.True(first == null || first == kinds); first = kinds; }
            foreach (var g in items)
                if (g.TryGetComponent(out Salvage x)) { swapped++; Assert.Equal(Rules.Credits[x.Kind], g.scrapValue); }
                else Assert.InRange(g.scrapValue, g.itemProperties.minValue, g.itemProperties.maxValue);
            total += items.Count;
        }
        // Five runs of 300 each give 1500: swapping replaces items and never adds or drops any.
        Assert.Equal(1500, total);
        // About two percent, accepted between 1% and 3.5% of all items.
        Assert.InRange(swapped / (double)total, .01, .035);
    }

    [Fact]
    public void SubLevelLootSwapsAboutFourPercentBySeedValuedByLowerValue()
    {
        int swapped = 0, total = 0;
        foreach (var seed in new[] { 7, 8, 9 })
        {
            var s = Play.Host(seed);
            // Session.Below places the spawn point in the sub-level, and the returned total must
            // equal the sum of the spawned values.
            int value = FreightB1.Plugin.SeedLoot(new Vector3(0, Session.Below, 0), 300);
            var items = Spawned(s);
            Assert.Equal(value, items.Sum(g => g.scrapValue));
            foreach (var g in items)
                if (g.TryGetComponent(out Salvage x)) { swapped++; Assert.Equal(Rules.Credits[x.Kind], g.scrapValue); }
                else Assert.Equal(g.GetComponent<FreightB1.Relic>().Price, g.scrapValue);
            total += items.Count;
        }
        Assert.InRange(swapped / (double)total, .025, .06);
    }

    [Fact]
    public void SubLevelHookLeavesAnUnknownLayoutUnchanged()
    {
        // A body that just returns 0 matches no layout the hook looks for.
        var body = new List<CodeInstruction> { new(OpCodes.Ldc_I4_0), new(OpCodes.Ret) };
        var result = (IEnumerable<CodeInstruction>)AccessTools.Method(typeof(Lower), "Expand").Invoke(null, new object[] { body });
        Assert.Equal(body, result);
    }
}
