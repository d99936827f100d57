/*
 * Drives the four items through a host session the way a player would: pressing and releasing use,
 * holding R while looking at a floored item, and running frames. The tests then check fuse
 * deadlines against the network clock, aiming, throwing, countdown displays, ticking sounds, and
 * whom the burst kills.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace VolatileScrap.Tests;

public class ItemTests
{
    /// <summary>
    /// Pressing use starts the aim preview; releasing throws the grenade and sets its fuse to two
    /// seconds from that moment, and it should land within half a unit of the previewed end.
    /// </summary>
    [Fact]
    public void PopGrenadeAimsWhileHeldThenFliesAndBurstsTwoSecondsAfterTheThrow()
    {
        var s = Play.Host();
        var grenade = Play.Spawn(s, 0, new Vector3(0, 0, 1));
        s.Player.GrabObject(grenade.Grab);
        grenade.Grab.UseItemOnClient(true);
        Engine.Run(.1f);
        Assert.True(grenade.Aiming && grenade.PreviewVisible);
        var aimed = grenade.PreviewEnd;
        grenade.Grab.UseItemOnClient(false);
        double thrown = Wire.Now;
        Engine.Step();
        Assert.True(grenade.Thrown && !grenade.PreviewVisible && !grenade.Grab.isHeld);
        Assert.Equal(thrown + 2, grenade.Deadline, 3);
        Engine.Run(.5f);
        Assert.True(grenade.transform.position.z > 3 && !grenade.Spent);
        Play.Burst(grenade);
        Assert.InRange(Wire.Now - thrown, 1.99, 2.05);
        Assert.True(Vector3.Distance(grenade.Path.Point, aimed) < .5f);
    }

    /// <summary>
    /// The first press lights the fuse 5 s ahead without aiming; after 1.5 s, 3.5 s remain and the
    /// tip shows 4s.
    /// </summary>
    [Fact]
    public void DynamiteLightsOnTheFirstPressShowsItsCountdownAndKillsTheHolderWhenItBurstsInHand()
    {
        var s = Play.Host();
        var dynamite = Play.Spawn(s, 1, new Vector3(0, 0, 1));
        s.Player.GrabObject(dynamite.Grab);
        dynamite.Grab.UseItemOnClient(true);
        Assert.Equal(Wire.Now + 5, dynamite.Deadline, 3);
        Assert.False(dynamite.Aiming);
        Engine.Run(1.5f);
        Assert.Equal("Aim : [Hold LMB]   Throw : [Release]   4s", s.Hud.controlTips.Single());
        Play.Burst(dynamite);
        Assert.True(s.Player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Blast, s.Player.causeOfDeath);
    }

    /// <summary>
    /// A press and release lights it; throwing it later with Play.Throw leaves the deadline as it
    /// was, and bursting out of the hand spares the holder.
    /// </summary>
    [Fact]
    public void LitDynamiteIsThrownOnRelease()
    {
        var s = Play.Host();
        var dynamite = Play.Spawn(s, 1, new Vector3(0, 0, 1));
        s.Player.GrabObject(dynamite.Grab);
        dynamite.Grab.UseItemOnClient(true);
        dynamite.Grab.UseItemOnClient(false);
        double deadline = dynamite.Deadline;
        Engine.Run(1.6f);
        Play.Throw(dynamite);
        Assert.True(dynamite.Thrown);
        Assert.Equal(deadline, dynamite.Deadline);
        Play.Burst(dynamite);
        Assert.False(s.Player.isPlayerDead);
    }

    /// <summary>
    /// Holding R for half the needed second shows 50%, and letting go early leaves the crate
    /// unarmed with a zero deadline. Once armed, 7 to 8 s remain, and 2 s later the header and the
    /// digit meshes 0 and 6 show 6 s.
    /// </summary>
    [Fact]
    public void CrateArmsAfterHoldingRForOneSecondAndCountsDownWithTicksAndLight()
    {
        var s = Play.Host();
        var crate = Play.Spawn(s, 2, new Vector3(0, 0, 2));
        Assert.True(crate.Grounded);
        Play.Look(s.Player, crate.transform.position);
        UnityEngine.InputSystem.Keyboard.current.rKey.isPressed = true;
        Engine.Run(.5f);
        Assert.EndsWith("[Hold R] 50%", s.Player.cursorTip.text);
        UnityEngine.InputSystem.Keyboard.current.rKey.isPressed = false;
        Engine.Run(1);
        Assert.Equal(0, crate.Deadline);
        Play.Arm(s, crate);
        Assert.InRange(crate.Deadline - Wire.Now, 7, 8);
        Assert.False(crate.Grab.grabbable);
        Engine.Run(2);
        var scan = crate.GetComponentInChildren<ScanNodeProperties>(true);
        Assert.Equal("Explosive crate  6s", scan.headerText);
        var digits = crate.Body.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "Seconds").Select(f => f.sharedMesh).ToArray();
        Assert.Equal(new[] { Art.Digit(0), Art.Digit(6) }, digits);
        var sound = crate.GetComponent<AudioSource>();
        Assert.True(sound.played.Count(p => p.clip == Art.Clips[5]) >= 2);
        Assert.Contains(crate.GetComponentsInChildren<Light>(true), l => l.name == "Lamp");
        Play.Burst(crate);
    }

    /// <summary>
    /// One frame after arming, an enemy 30 units away should have heard noise at the nuke's
    /// position.
    /// </summary>
    [Fact]
    public void NukeArmsForEighteenSecondsAndItsTicksAreHeardByEnemies()
    {
        var s = Play.Host();
        var nuke = Play.Spawn(s, 3, new Vector3(0, 0, 2));
        var enemy = s.AddEnemy(new Vector3(0, 0, 30), 10, true);
        Play.Arm(s, nuke);
        Assert.InRange(nuke.Deadline - Wire.Now, 17, 18);
        Engine.Step();
        Assert.Equal(nuke.transform.position, enemy.heardNoise.Value);
    }
}
