/*
 * Hooks freightb1's SeedLoot when that plugin is present. A prefix reseeds a random from the map
 * seed. A transpiler inserts Choose after the RelicCatalog.Roll call, so the rolled item may
 * become one of the four kinds. It also replaces the Relic fetch and Price read with Value, which
 * returns fixed credits for these items and Relic.Price otherwise.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using OpCodes=System.Reflection.Emit.OpCodes;

namespace VolatileScrap;
internal static class Lower {
    private static System.Random rng;
    private static Type relic;
    private static MethodInfo price;
    internal static void Install(Harmony h) {
        relic=AccessTools.TypeByName("FreightB1.Relic");price=AccessTools.PropertyGetter(relic,"Price");
        // Throwing here lets Plugin log a warning and skip the hook.
        if (price==null) throw new MissingMemberException("Relic.Price");
        h.Patch(AccessTools.Method(AccessTools.TypeByName("FreightB1.Plugin"),"SeedLoot"),
            prefix:new HarmonyMethod(typeof(Lower),nameof(Reset)),
            transpiler:new HarmonyMethod(typeof(Lower),nameof(Expand)));
    }
    private static void Reset() => rng=new System.Random(StartOfRound.Instance.randomMapSeed^0x326EEB);
    private static Item Choose(Item fallback) {
        // Lower mode doubles the thresholds, so 50 of 1200 rolls, about 4%, pick a kind.
        int k=Rules.Pick(rng.Next(1200),true);
        return k<0?fallback:Catalog.Items[k];
    }
    private static int Value(Component c)
        => c.TryGetComponent(out Salvage salvage)?Rules.Credits[salvage.Kind]:(int)price.Invoke(c.GetComponent(relic),null);
    private static IEnumerable<CodeInstruction> Expand(IEnumerable<CodeInstruction> instructions) {
        var list=instructions.ToList();int point=0,read=0;
        for(int k=0;k<list.Count;k++) {
            if (!(list[k].operand is MethodInfo op)) continue;
            if (op.Name=="Roll"&&op.DeclaringType.FullName=="FreightB1.RelicCatalog") point=k;
            // Keeps the last Price call whose preceding call returns a Relic.
            if (op==price&&k>0&&list[k-1].operand is MethodInfo prev&&prev.ReturnType==relic) read=k;
        }
        // Both calls must be found, with the price read after the roll; otherwise the method is
        // returned unchanged.
        if (point<=0||read<=point) { Debug.LogWarning("[Volatile Scrap] Unrecognized Sub-Level layout");return list; }
        // The Relic-returning call becomes a call to Value on the same stack argument, and the
        // Price call becomes a no-op, so Value's int sits where the price was.
        list[read-1].opcode=OpCodes.Call;list[read-1].operand=AccessTools.Method(typeof(Lower),nameof(Value));
        list[read].opcode=OpCodes.Nop;list[read].operand=null;
        list.Insert(point+1,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Lower),nameof(Choose))));
        return list;
    }
}
