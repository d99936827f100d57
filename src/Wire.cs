/*
 * Carries every volatile-item exchange over one named message channel, telling message kinds apart
 * by their byte length. A player's Request reaches Accept, either directly on the host or as a 9-
 * or 33-byte client message. Accept checks the sender, the item and the kind's sequence, then sets
 * the fuse deadline and flight. Send then broadcasts a 38-byte state, or 76 bytes with the flight.
 * Correct and Explode are host calls that resend the flight or announce the burst, and SetHealth
 * pushes 13-byte enemy health reports; Connect must run first so the static bus and net match the
 * live session.
 */
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace VolatileScrap;

/// One channel carries every intent, and the serialized size bounds acceptance:
/// the host takes a client's request with or without the throw's view, and a
/// client takes the host's state with or without the flight, or the host's
/// health report.
internal static class Wire
{
    private const string Channel = "fennotec.volatile.3";
    /// <summary>
    /// Both are null until Connect sees a listening session, and bus becomes null again once the
    /// session stops listening, which Request checks before sending.
    /// </summary>
    private static CustomMessagingManager bus;
    private static NetworkManager net;

    /// <summary>
    /// These codes occupy the byte after the object id; Motion marks a flight correction that
    /// clients apply without replaying the throw.
    /// </summary>
    internal const byte Start = 1, Toss = 2, Burst = 3, Sync = 4, Health = 5, Motion = 6;

    /// <summary>
    /// Fuse deadlines are stored as absolute server times, so host and clients compare against the
    /// same value.
    /// </summary>
    internal static double Now => NetworkManager.Singleton.ServerTime.Time;

    internal static PlayerControllerB Me => GameNetworkManager.Instance?.localPlayerController;

    /// Invoke every frame: join whichever session is now live, exactly once.
    internal static void Connect()
    {
        var current = NetworkManager.Singleton;
        // A session that is not listening yields a null link, so a stopped session unregisters the
        // handler and leaves bus null.
        var link = current && current.IsListening ? current.CustomMessagingManager : null;
        if (bus == link && net == current) return;                 // already connected

        // Drop the prior registration before joining the new session.
        bus?.UnregisterNamedMessageHandler(Channel);
        net = current;
        bus = link;
        bus?.RegisterNamedMessageHandler(Channel, Receive);
    }

    /// <summary>
    /// True only when the id is still spawned, the object is not destroyed and it carries a Salvage
    /// component; otherwise s stays null.
    /// </summary>
    private static bool Find(ulong id, out Salvage s)
    {
        s = null;
        return net.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj &&
               obj.TryGetComponent(out s);
    }

    /// Initiate a change against the host's authoritative copy.
    internal static void Request(Salvage s, byte action)
    {
        Connect();
        if (bus == null || !s.Grab.IsSpawned) return;

        // Only a throw sends the view; other actions leave both vectors zero and omit them from
        // the message.
        var eye = Vector3.zero; var look = Vector3.zero;
        if (action == Toss) { var head = Me.gameplayCamera.transform; eye = head.position; look = head.forward; }

        // On the host the request skips the wire and goes straight to Accept under its own client
        // id.
        if (net.IsServer) { Accept(net.LocalClientId, s, action, eye, look); return; }

        // 33 bytes hold the largest request: 8 for the id, 1 for the action and 12 for each
        // vector; without the vectors it is 9 bytes, the sizes Receive accepts.
        using var writer = new FastBufferWriter(33, Allocator.Temp);
        var id = s.Grab.NetworkObjectId; writer.WriteValueSafe(in id); writer.WriteByteSafe(action);
        if (action == Toss) { writer.WriteValueSafe(in eye); writer.WriteValueSafe(in look); }
        bus.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer);
    }

    internal static void SetHealth(EnemyAI enemy, int hp)
    {
        // Zero or negative health is neither stored nor sent, and clients drop such values as
        // well.
        if (!net || !net.IsServer || hp <= 0) return;
        enemy.enemyHP = hp;
        // 13 bytes: 8 for the enemy id, 1 for the Health code and 4 for the value, the length
        // clients check first.
        using var writer = new FastBufferWriter(13, Allocator.Temp);
        var id = enemy.NetworkObjectId;
        writer.WriteValueSafe(in id); writer.WriteByteSafe(Health); writer.WriteValueSafe(in hp);
        foreach (var peer in net.ConnectedClientsIds)
            if (peer != net.LocalClientId) bus.SendNamedMessage(Channel, peer, writer);
    }

    private static void Receive(ulong sender, FastBufferReader r)
    {
        // A 13-byte host message is read as a health report before any other size check, and is
        // ignored unless its code is Health, the value positive and the enemy alive here.
        if (!net.IsServer && sender == NetworkManager.ServerClientId && r.Length - r.Position == 13)
        {
            r.ReadValueSafe(out ulong id); r.ReadByteSafe(out byte code); r.ReadValueSafe(out int authoritative);
            if (code == Health && authoritative > 0 &&
                net.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj &&
                obj.TryGetComponent(out EnemyAI enemy) && !enemy.isEnemyDead) enemy.enemyHP = authoritative;
            return;
        }

        int size = r.Length - r.Position;
        // Clients accept only host messages of 38 bytes (id, action, deadline, player, position,
        // inside flag) or 76 with the flight appended.
        if (net.IsServer ? size is not (9 or 33)                        // without / with the flight
                         : sender != NetworkManager.ServerClientId || size is not (38 or 76)) return;
        r.ReadValueSafe(out ulong target); r.ReadByteSafe(out byte action);
        if (!Find(target, out var s)) return;

        if (net.IsServer)
        {
            if ((action == Toss) != (size == 33)) return;               // size adds up only one way
            var eye = Vector3.zero; var look = Vector3.zero;
            if (action == Toss) { r.ReadValueSafe(out eye); r.ReadValueSafe(out look); }
            Accept(sender, s, action, eye, look);
            return;
        }

        // The deadline and credited player always arrive; the position is the host's flight point
        // or, for a burst, the spot Explode chose.
        r.ReadValueSafe(out double deadline); r.ReadValueSafe(out ulong who);
        r.ReadValueSafe(out Vector3 at); r.ReadByteSafe(out byte where);
        s.Inside = where != 0;

        // A flight already under way is only corrected, never replayed.
        if (action == Toss || action == Motion)
        {
            // Flights are dropped for spent items, for kinds above 1 and for messages without the
            // flight body.
            if (size != 76 || s.Spent || s.Kind > 1) return;
            var f = new Flight { Point = at };
            r.ReadValueSafe(out f.Clock); r.ReadValueSafe(out f.Velocity);
            r.ReadValueSafe(out f.Rotation); r.ReadByteSafe(out f.Contacts);
            r.ReadByteSafe(out byte halt); f.Stopped = halt != 0;
            s.SetFlight(f);
            // An item already thrown here only takes the corrected flight; one not yet thrown, as
            // on a late joiner sent Motion, goes on to Apply as a Toss.
            if (s.Thrown) return;
            action = Toss;
        }

        s.Apply(action, deadline, who, at);
    }

    /// The host is the only writer; a request it refuses is ignored rather
    /// than answered.
    private static void Accept(ulong user, Salvage s, byte action, Vector3 eye, Vector3 look)
    {
        var grab = s.Grab;
        // Spent items and senders no longer connected get no answer at all.
        if (s.Spent || !net.ConnectedClients.ContainsKey(user)) return;

        if (action == Sync)                                          // late joiner
        {
            // The reply goes to the asker alone, only for an armed item, and is not applied on the
            // host.
            if (s.Deadline > 0) Send(s, s.Thrown ? Motion : Sync, s.User, s.Path.Point, user);
            return;
        }

        // The sender must be a live player under control.
        var who = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(
            x => x && x.isPlayerControlled && x.actualClientId == user);
        if (!who || !who.isPlayerControlled || who.isPlayerDead || who.inTerminalMenu || !grab.IsSpawned) return;

        // Kinds 0 and 1 must be in the sender's hands; higher kinds are armed with Start while
        // grounded and within reach.
        if (s.Kind < 2)
        {
            // The item must be in the sender's hands and owned by him.
            if (grab.playerHeldBy != who || !grab.isHeld || grab.isPocketed ||
                who.currentlyHeldObjectServer != grab || user != grab.OwnerClientId) return;

            // Each kind accepts only its own sequence; the first wins.
            if (s.Kind == 0) { if (action != Toss || s.Deadline > 0) return; }
            else if (action != (s.Deadline > 0 ? Toss : Start) || s.Thrown) return;

            // Example: kind 0 accepts one Toss while Deadline is 0, which both launches it and
            // starts the fuse; kind 1 takes Start first, then one Toss that keeps the running
            // Deadline.
            if (action == Toss)
            {
                // No throw once the fuse has run out, and the view must be a
                // unit vector from near the thrower's head.
                if (s.Deadline > 0 && Now >= s.Deadline) return;
                // A squared length between 0.98 and 1.02 allows a length of roughly 0.99 to 1.01;
                // the vector is still normalized before launch.
                if (!(look.sqrMagnitude is > 0.98f and < 1.02f)) return;
                var torso = who.transform.position + Vector3.up * (who.isCrouching ? 1.15f : 1.85f);
                // 6.25 is 2.5 squared, so the eye may be at most 2.5 units from the torso point,
                // which sits 1.15 up when crouching and 1.85 standing.
                if (!((eye - torso).sqrMagnitude <= 6.25f)) return;
                // A remote eye behind geometry is pulled back to the torso.
                if (user != net.LocalClientId && Physics.Linecast(torso, eye,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    eye = torso;
                s.SetFlight(Flight.Launch(s.Kind, eye, look.normalized, Now));
            }
        }
        else if (action != Start || !s.Grounded || s.Deadline > 0 || !s.InReach(who)) return;

        s.Inside = who.isInsideFactory;
        // The first accepted action sets the fuse from Rules.Seconds for the kind and credits that
        // player.
        if (s.Deadline == 0) { s.Deadline = Now + Rules.Seconds[s.Kind]; s.User = user; }
        if (action == Toss) s.User = user;                          // credit the thrower

        Send(s, action, user, s.Path.Point);
    }

    /// Host only: resend the flight so the clients can correct theirs.
    internal static void Correct(Salvage s)
    {
        // A count above one means someone besides this host is connected.
        if (net.ConnectedClientsIds.Count > 1) Send(s, Motion, s.User, s.Path.Point);
    }

    /// Host only: announce the burst where the item is.
    internal static void Explode(Salvage s)
    {
        var grab = s.Grab;
        // A kind 1 item not thrown takes its inside flag from its holder, or from its own location
        // flags when nobody holds it.
        if (!s.Thrown && s.Kind == 1)
            s.Inside = grab.playerHeldBy && (grab.isHeld || grab.isPocketed)
                       ? grab.playerHeldBy.isInsideFactory
                       : grab.isInFactory && !grab.isInShipRoom && !grab.isInElevator;
        // Burst position: the flight point if thrown, one unit above a player holding or pocketing
        // it, otherwise the item's own position.
        var at = s.Thrown ? s.Path.Point
               : grab.playerHeldBy && (grab.isHeld || grab.isPocketed) ? grab.playerHeldBy.transform.position + Vector3.up
               : s.transform.position;
        Send(s, Burst, s.User, at);
    }

    private static void Send(Salvage s, byte action, ulong who, Vector3 pos, ulong only = ulong.MaxValue)
    {
        // 80 bytes leave room for the 76-byte flight message.
        using var writer = new FastBufferWriter(80, Allocator.Temp);
        var id = s.Grab.NetworkObjectId; var fuse = s.Deadline; var where = (byte)(s.Inside ? 1 : 0);
        writer.WriteValueSafe(in id); writer.WriteByteSafe(action); writer.WriteValueSafe(in fuse);
        writer.WriteValueSafe(in who); writer.WriteValueSafe(in pos); writer.WriteByteSafe(where);
        if (action == Toss || action == Motion)
        {
            var f = s.Path;
            writer.WriteValueSafe(in f.Clock); writer.WriteValueSafe(in f.Velocity);
            writer.WriteValueSafe(in f.Rotation); writer.WriteByteSafe(f.Contacts); writer.WriteByteSafe((byte)(f.Stopped ? 1 : 0));
        }

        // ulong.MaxValue marks a broadcast; any other value sends to that one client, and the host
        // never messages itself.
        foreach (var peer in net.ConnectedClientsIds)
            if (peer != net.LocalClientId && (only == ulong.MaxValue || only == peer))
                bus.SendNamedMessage(Channel, peer, writer);

        // A broadcast also takes effect on the host; a motion correction does not.
        if (only == ulong.MaxValue && action != Motion) s.Apply(action, fuse, who, pos);
    }
}
