/*
 * Builds the four item definitions and their network prefabs once, from a copied two-handed scrap
 * template. It registers the prefabs with each new network manager and adds the items to the
 * round's item list. During indoor scrap spawning, a transpiler passes each chosen prefab through
 * Choose, which may swap scrap for one of the four kinds using a seeded random. The price sync RPC
 * then overwrites the values sent for these items with their fixed credits.
 */
using HarmonyLib;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace VolatileScrap;
[HarmonyPatch(typeof(GameNetworkManager), "Start")]
internal static class Catalog {
    internal static readonly Item[] Items = new Item[4];
    /// <summary>
    /// Holds the manager that last received the prefabs, so a repeated Start on it does not
    /// register them again.
    /// </summary>
    private static NetworkManager last;
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(GameNetworkManager __instance) {
        var manager = __instance.GetComponent<NetworkManager>(); if (!manager || manager==last) return;
        // Items are built on the first run only; later managers reuse them and are only
        // registered.
        if (!Items[0]) {
            // The template must be two-handed scrap whose prefab is an asset rather than a scene
            // object, with a plain PhysicsProp and a NetworkObject. The V-type engine is
            // preferred, the rest are ordered by name, and First throws if nothing matches.
            var template = Resources.FindObjectsOfTypeAll<Item>().Where(t=>t && t.isScrap&&t.twoHanded&&t.spawnPrefab&&!t.spawnPrefab.scene.IsValid()&&t.spawnPrefab.GetComponent<GrabbableObject>()?.GetType()==typeof(PhysicsProp)&&t.spawnPrefab.GetComponent<NetworkObject>()).OrderBy(t=>t.itemName=="V-type engine"?0:1).ThenBy(t=>t.name,StringComparer.Ordinal).First();
            // Clones are parented to an inactive holder kept across scene loads, so they stay
            // disabled.
            var holder = new GameObject("Volatile Scrap templates"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); Art.Load();
            for (int k=0;k<4;k++) {
                // Weight is 1 plus pounds/105, so 50 lb gives about 1.476. Kinds 2 and 3 are
                // two-handed.
                var item=Items[k]=UnityEngine.Object.Instantiate(template);item.name="VolatileScrap"+k;item.itemId=57810+k;item.itemName=Rules.Labels[k];item.twoHandedAnimation=item.twoHanded=k >= 2;item.weight=1+Rules.Pounds[k]/105f;item.verticalOffset=Rules.Floor[k];item.restingRotation=Vector3.zero;
                // Kinds 0 and 1 are hold-to-use one-handers with empty animations. Kind 1's grip
                // offset adds a small vector rotated by its handle rotation.
                item.saveItemVariable=false;item.requiresBattery=false;item.syncUseFunction=false;item.holdButtonUse=k<2;if (k<2) {item.grabAnim=item.useAnim=item.throwAnim=item.pocketAnim="";item.grabAnimationTime=0;var handle=k==0 ? Quaternion.Euler(-1.3f,95.17f,0):Quaternion.Euler(-12.48f,92.44f,-256.3f);item.positionOffset=k==0?new Vector3(-.01f,.18f,-.02f):new Vector3(-.01f,.11f,-.06f)+handle*new Vector3(0,.0054f,.047f);item.rotationOffset=(handle*Quaternion.Euler(90f,0,0)).eulerAngles;}
                item.maxValue=item.minValue=Rules.Credits[k];item.itemIcon=Art.Icons[k];item.toolTips=new[]{k==0?"Aim : [Hold LMB]   Throw : [Release]":k==1?"Light : [LMB]":"Drop to set timer : [G]"};
                var prefab=UnityEngine.Object.Instantiate(template.spawnPrefab,holder.transform);prefab.name=item.name;item.spawnPrefab=prefab;prefab.transform.localScale=Vector3.one;
                // Every box collider, inactive ones included, is reset to the prefab origin and
                // resized to the kind's size.
                foreach (var box in prefab.GetComponentsInChildren<BoxCollider>(true)) {box.transform.localScale=Vector3.one;box.transform.localPosition=Vector3.zero;box.transform.localRotation=Quaternion.identity;box.size=Rules.Size[k];box.center=Vector3.zero;}
                prefab.GetComponent<GrabbableObject>().itemProperties=item;
                // A fixed hash per kind gives each clone the same network id wherever it is built.
                AccessTools.Field(typeof(NetworkObject),"GlobalObjectIdHash").SetValue(prefab.GetComponent<NetworkObject>(),0xB327EA80u+(uint)k);
                prefab.AddComponent<Salvage>().Kind=k;
            }
        }
        // This runs for each new manager, even when Items already exist.
        foreach (var item in Items) manager.AddNetworkPrefab(item.spawnPrefab);
        last=manager;
    }
}

[HarmonyPatch(typeof(StartOfRound), "Awake")]
internal static class Inventory {
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(StartOfRound __instance) {
        var list = __instance.allItemsList?.itemsList;
        if (list==null) return;
        // Null entries and items already listed are skipped, so repeated Awake calls add nothing
        // twice.
        foreach (var item in Catalog.Items) if (item && !list.Contains(item)) list.Add(item);
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
internal static class Indoor {
    private static System.Random rng;
    /// <summary>
    /// Reseeded from the map seed before each spawn pass, so a given seed yields the same roll
    /// sequence.
    /// </summary>
    private static void Prefix() { rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x4BD142); }
    private static GameObject Choose(GameObject original) {
        // Null or non-scrap prefabs pass through unchanged and consume no roll.
        if (!original || !original.TryGetComponent(out GrabbableObject grab) || !grab.itemProperties.isScrap) return original;
        // Of the 1200 possible rolls, 25 pick a kind, about 2%.
        int k = Rules.Pick(rng.Next(1200), false);
        return k < 0 ? original : Catalog.Items[k].spawnPrefab;
    }
    [HarmonyAfter("fennotec.freightb1"), HarmonyPriority(Priority.Last)]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
        var field = AccessTools.Field(typeof(Item), nameof(Item.spawnPrefab));
        foreach (var op in instructions) {
            yield return op;
            // After each load of Item.spawnPrefab, or after freightb1's own Choose call, a call to
            // Choose is inserted. It takes the GameObject on the stack and leaves its replacement
            // there.
            if (op.LoadsField(field) || (op.operand is System.Reflection.MethodInfo call
                && call.Name == "Choose" && call.DeclaringType.FullName == "FreightB1.IndoorRoll"))
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(Indoor), nameof(Choose)));
        }
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
internal static class Prices {
    private static void Prefix(NetworkObjectReference[] __0, int[] __1) {
        if (__0==null||__1==null) return;
        for (int k=0;k<__0.Length&&k<__1.Length;k++)
            if (__0[k].TryGet(out var found,null)&&found.TryGetComponent(out Salvage salvage)) __1[k]=Rules.Credits[salvage.Kind];
    }
}
