// Stand-in for the freightb1 plug-in, which adds sub-levels with relic loot: relics carry their price, SeedLoot spawns a
// sub-level's loot, and its own indoor spawn patch sends each indoor prefab through IndoorRoll.Choose.
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace FreightB1
{
    [BepInPlugin("fennotec.freightb1", "FreightB1", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("fennotec.freightb1").PatchAll(typeof(Plugin).Assembly);

        /// Spawns count rolled relics at the spot, seeded by the map seed, and returns their total price.
        public static int SeedLoot(Vector3 at, int count)
        {
            var random = new System.Random(StartOfRound.Instance.randomMapSeed);
            int total = 0;
            for (int n = 0; n < count; n++)
            {
                Item item = RelicCatalog.Roll(random);
                var grab = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity, RoundManager.Instance.spawnedScrapContainer).GetComponent<GrabbableObject>();
                grab.NetworkObject.Spawn();
                int price = grab.GetComponent<Relic>().Price;
                grab.SetScrapValue(price);
                total += price;
            }
            RoundManager.Instance.totalScrapValueInLevel += total;
            return total;
        }
    }

    public class Relic : MonoBehaviour
    {
        public int Price { get; set; }
    }

    public static class RelicCatalog
    {
        static List<Item> relics;

        public static Item Roll(System.Random random)
        {
            relics ??= new[] { ("Brass idol", 45), ("Cargo seal", 90), ("Signal core", 160) }.Select(Make).ToList();
            return relics[random.Next(relics.Count)];
        }

        static Item Make((string name, int price) relic)
        {
            var prefab = Engine.Prefab(relic.name);
            prefab.layer = 6;
            prefab.AddComponent<PhysicsProp>();
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<Relic>().Price = relic.price;
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = relic.name; item.isScrap = true; item.spawnPrefab = prefab;
            item.minValue = item.maxValue = relic.price;
            prefab.GetComponent<GrabbableObject>().itemProperties = item;
            return item;
        }
    }

    /// Replaces each read of an item's spawn prefab in the indoor spawn with Choose.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    public static class IndoorRoll
    {
        /// The prefab that an indoor pick spawns: the item's own.
        public static GameObject Choose(Item item) => item.spawnPrefab;

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var field = AccessTools.Field(typeof(Item), nameof(Item.spawnPrefab));
            foreach (var op in instructions)
                yield return op.LoadsField(field) ? new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(IndoorRoll), nameof(Choose))).MoveLabelsFrom(op) : op;
        }
    }
}
