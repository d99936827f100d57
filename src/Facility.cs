/*
 * ExitLink pairs each teleport with isEntranceToBuilding false to the one with true and the same
 * id. Interior is the centre of the former and Exterior of the latter, plus a horizontal Outward
 * direction at the latter. Reach scales a blast's effect by distance from Interior, and Mouth
 * gives a point just off Exterior. FacilityDoors.Open runs on the server only; it unlocks and
 * opens animated doors and opens terminal big doors within a radius.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace VolatileScrap;

internal readonly struct ExitLink {
    internal readonly int Id; internal readonly Vector3 Interior, Exterior, Outward;
    internal ExitLink(EntranceTeleport from, EntranceTeleport to) {
        Id=from.entranceId;Interior=Center(from);Exterior=Center(to);
        // The horizontal offset from the exterior centre to its entrance point hints at which way
        // is outward.
        Vector3 radial=Vector3.ProjectOnPlane(to.entrancePoint.position-Exterior,Vector3.up);
        var door=to.GetComponent<BoxCollider>();Vector3 outward=radial;
        if (door) {
            Vector3 size=Vector3.Scale(door.size,door.transform.lossyScale);
            // The door's thinner horizontal axis is taken as its facing and flipped to agree with
            // radial. If it is nearly perpendicular to radial (dot under .02), radial is used
            // instead.
            outward=Mathf.Abs(size.x)<Mathf.Abs(size.z)?door.transform.right:door.transform.forward;
            outward=Vector3.ProjectOnPlane(outward,Vector3.up);
            if (Vector3.Dot(outward,radial)<0)outward=-outward;
            if (Mathf.Abs(Vector3.Dot(outward,radial))<.02f)outward=radial;
        }
        // Falls back to the entrance point's forward, then to world forward, so Outward is always
        // a unit vector.
        if (outward.sqrMagnitude<.001f)outward=Vector3.ProjectOnPlane(to.entrancePoint.forward,Vector3.up);
        Outward=outward.sqrMagnitude>.001f?outward.normalized:Vector3.forward;
    }
    private static Vector3 Center(EntranceTeleport e) {
        var b=e.GetComponent<BoxCollider>();
        // Without a box collider, a point 1.2 units above the entrance point is used.
        return b?b.transform.TransformPoint(b.center):e.entrancePoint.position+Vector3.up*1.2f;
    }
    internal static ExitLink[] Find() {
        var all=UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();var result=new List<ExitLink>();
        foreach(var outside in all) {
            if(!outside.isActiveAndEnabled||outside.isEntranceToBuilding||!outside.entrancePoint||outside.entranceId<0)continue;
            foreach(var inside in all) {
                if(inside.isActiveAndEnabled&&inside.isEntranceToBuilding&&inside.entrancePoint&&inside.entranceId==outside.entranceId) {
                    // Only the first pairing per id is kept, and each outer teleport stops at its
                    // first match.
                    if(result.Exists(x=>x.Id==outside.entranceId))break;result.Add(new ExitLink(outside,inside));break;
                }
            }
        }
        return result.ToArray();
    }
    internal float Reach(int kind,Vector3 at) {
        float f=Vector3.Distance(at,Interior)/Rules.Radius[kind];
        // Goes from 1 at Interior down to .15 at the blast edge, and 0 beyond. For example, kind 1
        // (radius 14) at 7 units gives .575.
        return f>=1f?0:Mathf.Lerp(1,.15f,f);
    }
    internal Vector3 Mouth=>Exterior+Outward*.18f;
}

internal static class FacilityDoors {
    private static bool InRange(Component door,Vector3 at,float radius) {
        var b=door.GetComponent<BoxCollider>();
        // Distance is measured to the nearest point of an enabled box collider, otherwise to the
        // transform.
        Vector3 p=b&&b.enabled?b.ClosestPoint(at):door.transform.position;
        return (p-at).sqrMagnitude<radius*radius;
    }
    internal static void Open(Vector3 at,float radius) {
        // Clients return at once; only the server changes doors.
        if(!NetworkManager.Singleton||!NetworkManager.Singleton.IsServer)return;
        foreach(var door in UnityEngine.Object.FindObjectsOfType<DoorLock>()) {
            if(!door||!door.IsSpawned||!door.isActiveAndEnabled||!InRange(door,at,radius))continue;
            try{
                var trigger=door.GetComponent<AnimatedObjectTrigger>();
                // Doors without a spawned bool animated trigger and a door trigger are skipped.
                if(!trigger||!trigger.IsSpawned||!trigger.isBool||!trigger.triggerAnimator||!door.doorTrigger)continue;
                if(door.isLocked)door.UnlockDoorServerRpc();
                if(door.twinDoor&&door.twinDoor.IsSpawned&&door.twinDoor.isLocked)door.twinDoor.UnlockDoorServerRpc();
                // Unlocking happens before this check, so an already open door is still unlocked,
                // twin included.
                if(trigger.boolValue)continue;
                trigger.TriggerAnimationNonPlayer(false,true,false);
                // The enemy-open RPC is sent only if the trigger actually flipped to open.
                if(trigger.boolValue)door.OpenDoorAsEnemyServerRpc();
            }catch(Exception e){Debug.LogWarning("[Volatile Scrap] Door "+door.name+" stayed in its current state. "+e.Message);}
        }
        foreach(var access in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>()) {
            // Only terminal objects flagged as big doors are opened.
            if(!access||!access.IsSpawned||!access.isActiveAndEnabled||!access.isBigDoor||!InRange(access,at,radius))continue;
            try{access.SetDoorOpenServerRpc(true);}
            catch(Exception e){Debug.LogWarning("[Volatile Scrap] Could not open "+access.name+". "+e.Message);}
        }
    }
}
