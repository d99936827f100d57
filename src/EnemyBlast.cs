/*
 * Applies a blast's damage to spawned enemies on one side, inside or outside. Damage is credited
 * to the player who used the item or, failing that, the first living player. If a
 * KillInvincibleMobs Vitality component is present, its Damage is called and its Remaining read.
 * Otherwise health is set directly, and enemies at zero are killed if they can die and despawned
 * if still alive.
 */
using HarmonyLib;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace VolatileScrap;
internal static class EnemyBlast {
    private static readonly Type Vitality=AccessTools.TypeByName("KillInvincibleMobs.Vitality");
    private static readonly PropertyInfo Remaining=Vitality==null?null:AccessTools.Property(Vitality,"Remaining");
    private static readonly MethodInfo Damage=Vitality==null?null:AccessTools.Method(Vitality,"Damage",new[]{typeof(int),typeof(PlayerControllerB)});
    private static PlayerControllerB Credit(ulong user) {
        PlayerControllerB fallback=null;
        foreach(var p in StartOfRound.Instance.allPlayerScripts) {
            if(!p||!p.isPlayerControlled||p.isPlayerDead)continue;
            if(p.actualClientId==user)return p;
            if(!fallback)fallback=p;
        }
        return fallback;
    }
    internal static void Apply(int kind,Vector3 at,ulong user,RoundManager map,bool inside=true) {
        // seen skips an enemy listed twice; the array copy lets the list change during the loop.
        var credit=Credit(user);var seen=new HashSet<ulong>();
        foreach(var enemy in map.SpawnedEnemies.ToArray()) {
            // Skips enemies whose isOutside equals inside, meaning those on the other side of the
            // building.
            if(!enemy||!enemy.IsSpawned||enemy.isEnemyDead||!seen.Add(enemy.NetworkObjectId)||enemy.isOutside==inside)continue;
            float d=Vector3.Distance(enemy.transform.position,at);int p=Rules.Damage(kind,d,true);if(p<=0)continue;
            try{Resolve(enemy,p,Rules.InstantKill(kind,d,true),credit);}
            catch(Exception e){Debug.LogError("[Volatile Scrap] Enemy health update failed on "+enemy.name+" "+e);}
        }
    }
    private static void Resolve(EnemyAI enemy,int points,bool lethal,PlayerControllerB credit) {
        var v=Remaining!=null&&Damage!=null?enemy.GetComponent(Vitality):null;
        int before=v?(int)Remaining.GetValue(v):enemy.enemyHP;
        if(v&&before<=0)return;
        // A lethal hit, or damage at least equal to health, leaves 0; for example, 12 health hit
        // for 8 leaves 4.
        int remaining=lethal||before<=points?0:before-points;
        if(v&&credit) {
            Damage.Invoke(v,new object[]{before-remaining,credit});
            // If Vitality reached the expected value, health is synced only while above zero.
            // Otherwise handling falls through to the direct path below.
            if((int)Remaining.GetValue(v)==remaining) { if(remaining>0)Wire.SetHealth(enemy,remaining);return; }
        }
        if(remaining>0){Wire.SetHealth(enemy,remaining);return;}
        enemy.enemyHP=0;if(enemy.enemyType&&enemy.enemyType.canDie)enemy.KillEnemyServerRpc(false);
        if(enemy&&enemy.IsSpawned&&!enemy.isEnemyDead)enemy.NetworkObject.Despawn(true);
    }
}
