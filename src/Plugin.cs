/*
 * Entry point that applies every Harmony patch in the assembly. Only when the freightb1 plugin is
 * loaded does it also hook that plugin's loot seeding; a failure there is logged as a warning and
 * the rest keeps working.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;

namespace VolatileScrap;

[BepInPlugin("fennotec.volatilescrap", "Volatile Scrap", "1.3.0")]
[BepInDependency("fennotec.freightb1", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin {
    private void Awake() {
        var h = new Harmony("fennotec.volatilescrap");
        h.PatchAll(typeof(Plugin).Assembly);
        if (Chainloader.PluginInfos.ContainsKey("fennotec.freightb1")) {
            try { Lower.Install(h); Logger.LogInfo("Sub-Level scrap support enabled"); }
            catch (Exception e) { Logger.LogWarning("Sub-Level hook unavailable. "+e.Message); }
        }
    }
}
