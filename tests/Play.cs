using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VolatileScrap.Tests;

/// Loads the plug-ins once, as BepInEx does, and drives a host session the way the game does.
static class Play
{
    static Play() => Chainloader.Load(new[] { "FreightB1", "KillInvincibleMobs", "VolatileScrap" }
        .Select(n => Path.Combine(AppContext.BaseDirectory, n + ".dll")).ToArray());

    internal static Session Host(int seed = 1)
    {
        UnityEngine.InputSystem.Keyboard.current.rKey.isPressed = false;
        return Session.Host(seed);
    }

    /// Spawns one of the four items at a spot, as the host, and lets it settle.
    internal static Salvage Spawn(Session s, int kind, Vector3 at)
    {
        var clone = UnityEngine.Object.Instantiate(Catalog.Items[kind].spawnPrefab, at, Quaternion.identity, s.Map.spawnedScrapContainer);
        clone.GetComponent<GrabbableObject>().NetworkObject.Spawn();
        Engine.Step();
        return clone.GetComponent<Salvage>();
    }

    internal static void Place(PlayerControllerB p, Vector3 feet, bool inside)
    {
        p.transform.position = feet;
        p.isInsideFactory = inside;
    }

    internal static void Look(PlayerControllerB p, Vector3 at)
    {
        var eye = p.gameplayCamera.transform;
        eye.rotation = Quaternion.LookRotation(at - eye.position, Vector3.up);
    }

    /// Arms a floored crate or nuke by holding R for a second while looking at it.
    internal static void Arm(Session s, Salvage item)
    {
        Look(s.Player, item.transform.position);
        UnityEngine.InputSystem.Keyboard.current.rKey.isPressed = true;
        Engine.Run(1.1f);
        UnityEngine.InputSystem.Keyboard.current.rKey.isPressed = false;
    }

    /// Holds the use button for a few frames, then releases it.
    internal static void Throw(Salvage item)
    {
        item.Grab.UseItemOnClient(true);
        Engine.Run(.1f);
        item.Grab.UseItemOnClient(false);
        Engine.Step();
    }

    /// Runs frames until the item has burst.
    internal static void Burst(Salvage item)
    {
        for (int n = 0; n < 2000 && !item.Spent; n++) Engine.Step();
        Assert.True(item.Spent);
    }

    internal static void Role(Session s, PlayerControllerB me)
    {
        s.Net.IsServer = s.Net.IsHost = me == s.Player;
        s.Net.LocalClientId = me.actualClientId;
        GameNetworkManager.Instance.localPlayerController = me;
    }

    internal static (string channel, ulong target, byte[] bytes)[] Sent(Session s) => s.Net.CustomMessagingManager.Outbox.ToArray();

    internal static void Deliver(Session s, ulong sender, byte[] bytes) =>
        s.Net.CustomMessagingManager.Deliver("fennotec.volatile.3", sender, bytes);
}
