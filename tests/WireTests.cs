/*
 * Checks the byte messages that carry item actions between clients and the host. A client sends a
 * request to the host (client 0), which checks sender, order and size before acting and then sends
 * state back. Play.Role switches which player is local, and Play.Deliver hands bytes to the
 * receiver as if from a given client. Each message starts with the item's 8-byte network id,
 * followed by a type byte at offset 8.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VolatileScrap.Tests;

public class WireTests
{
    [Fact]
    public void ClientThrowIsAcceptedByTheHostAndBroadcastWithItsFlight()
    {
        var s = Play.Host();
        var friend = s.AddPlayer(1);
        var grenade = Play.Spawn(s, 0, new Vector3(2, 0, 1));
        friend.GrabObject(grenade.Grab);
        Play.Role(s, friend);
        Play.Throw(grenade);
        // The client only asks: the item is not thrown until the host accepts.
        var request = Play.Sent(s).Single();
        Assert.Equal((0ul, 33), (request.target, request.bytes.Length));
        Assert.False(grenade.Thrown);
        Play.Role(s, s.Player);
        Play.Deliver(s, 1, request.bytes);
        Assert.True(grenade.Thrown);
        // Accepting sets a deadline 2 after Wire.Now and records client 1 as the user.
        Assert.Equal(Wire.Now + 2, grenade.Deadline, 3);
        Assert.Equal(1ul, grenade.User);
        var state = Play.Sent(s).Last();
        // The host answers the thrower with a 76-byte Toss state carrying the flight.
        Assert.Equal((1ul, 76, Wire.Toss), (state.target, state.bytes.Length, state.bytes[8]));
    }

    [Fact]
    public void HostRefusesRequestsOutOfSequenceFromTheWrongSenderOrOfTheWrongSize()
    {
        var s = Play.Host();
        var friend = s.AddPlayer(1);
        s.AddPlayer(2);
        var dynamite = Play.Spawn(s, 1, new Vector3(2, 0, 1));
        friend.GrabObject(dynamite.Grab);
        Play.Role(s, friend);
        Wire.Request(dynamite, Wire.Toss);
        Wire.Request(dynamite, Wire.Start);
        // Both requests are captured on the client before switching to the host.
        var (toss, light) = (Play.Sent(s)[0].bytes, Play.Sent(s)[1].bytes);
        Play.Role(s, s.Player);
        // Three refusals follow: a toss before Start, a Start from client 2, who does not hold the
        // item, and a Start one byte too long.
        Play.Deliver(s, 1, toss);
        Play.Deliver(s, 2, light);
        Play.Deliver(s, 1, light.Concat(new byte[1]).ToArray());
        Assert.Equal(0, dynamite.Deadline);
        // Only the client's two requests are in Sent, so the host replied to none of them.
        Assert.Equal(2, Play.Sent(s).Length);
        Play.Deliver(s, 1, light);
        // The same Start, correctly sized and from the holder, is accepted.
        Assert.True(dynamite.Deadline > 0);
    }

    [Fact]
    public void ClientAppliesTheHostsBurstToItsLocalPlayer()
    {
        var s = Play.Host();
        var friend = s.AddPlayer(1);
        var thrown = Play.Spawn(s, 0, new Vector3(0, 0, 1));
        var other = Play.Spawn(s, 0, new Vector3(4, 0, 1));
        s.Player.GrabObject(thrown.Grab);
        Play.Throw(thrown);
        Play.Burst(thrown);
        var burst = Play.Sent(s).Last(m => m.bytes[8] == Wire.Burst).bytes;
        Assert.Equal(38, burst.Length);
        // The other grenade plays the client's copy of the burst item.
        BitConverter.GetBytes(other.Grab.NetworkObjectId).CopyTo(burst, 0);
        // The friend stands one unit below the burst point, close enough to be killed.
        Play.Place(friend, thrown.Path.Point + Vector3.down, false);
        Play.Role(s, friend);
        Play.Deliver(s, 0, burst);
        Assert.True(other.Spent);
        Assert.True(friend.isPlayerDead);
        Engine.Run(1);
        // A second of engine time later, the spent item is still spawned.
        Assert.True(other.Grab.IsSpawned);
    }

    [Fact]
    public void LateJoinerGetsTheStateOfAnArmedItem()
    {
        var s = Play.Host();
        var crate = Play.Spawn(s, 2, new Vector3(0, 0, 2));
        Play.Arm(s, crate);
        var friend = s.AddPlayer(1);
        Play.Role(s, friend);
        Wire.Request(crate, Wire.Sync);
        var ask = Play.Sent(s).Last();
        // A late joiner asks with a bare 9-byte Sync: id and type only.
        Assert.Equal((0ul, 9), (ask.target, ask.bytes.Length));
        Play.Role(s, s.Player);
        Play.Deliver(s, 1, ask.bytes);
        var reply = Play.Sent(s).Last();
        Assert.Equal((1ul, 38, Wire.Sync), (reply.target, reply.bytes.Length, reply.bytes[8]));
        // The reply carries the armed deadline as a double right after the type byte.
        Assert.Equal(crate.Deadline, BitConverter.ToDouble(reply.bytes, 9));
    }
}
