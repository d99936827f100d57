// Stand-in for the KillInvincibleMobs plug-in: every enemy that cannot die gets a Vitality, a health pool that blasts
// and weapons can drain; at zero the enemy dies.
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace KillInvincibleMobs
{
    [BepInPlugin("fennotec.killinvinciblemobs", "KillInvincibleMobs", "1.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("fennotec.killinvinciblemobs").PatchAll(typeof(Plugin).Assembly);
    }

    [HarmonyPatch(typeof(EnemyAI), "Start")]
    static class Attach
    {
        static void Postfix(EnemyAI __instance)
        {
            if (!__instance.enemyType.canDie && !__instance.GetComponent<Vitality>()) __instance.gameObject.AddComponent<Vitality>();
        }
    }

    public class Vitality : MonoBehaviour
    {
        public int Remaining { get; private set; }
        public PlayerControllerB LastHitBy { get; private set; }

        void Awake() => Remaining = GetComponent<EnemyAI>().enemyHP;

        public void Damage(int amount, PlayerControllerB by)
        {
            Remaining = System.Math.Max(0, Remaining - amount);
            LastHitBy = by;
            if (Remaining > 0) return;
            var enemy = GetComponent<EnemyAI>();
            enemy.isEnemyDead = true;
            enemy.NetworkObject.Despawn();
        }
    }
}
