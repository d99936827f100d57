/*
 * Checks the pure rules and the flight model. It covers how a roll maps to a kind with and without
 * the lower flag, and how damage and instant kills depend on kind and distance. It also checks
 * that a thrown item's simulated flight rebounds from a wall instead of passing through it.
 */
using UnityEngine;
using Xunit;

namespace VolatileScrap.Tests;

public class RulesTests
{
    /// <summary>
    /// Without the flag, 0–11 gives kind 0, 12–17 gives 1, 18–21 gives 2, 22–24 gives 3, and 25
    /// upward gives -1. With it, 23 gives 0, 24 gives 1, 43 gives 2, 49 gives 3 and 50 gives -1.
    /// </summary>
    [Theory]
    [InlineData(0, false, 0)] [InlineData(11, false, 0)] [InlineData(12, false, 1)] [InlineData(17, false, 1)]
    [InlineData(18, false, 2)] [InlineData(21, false, 2)] [InlineData(22, false, 3)] [InlineData(24, false, 3)]
    [InlineData(25, false, -1)] [InlineData(1199, false, -1)]
    [InlineData(23, true, 0)] [InlineData(24, true, 1)] [InlineData(43, true, 2)] [InlineData(49, true, 3)] [InlineData(50, true, -1)]
    public void PickTurnsARollIntoAKind(int roll, bool lower, int kind) => Assert.Equal(kind, Rules.Pick(roll, lower));

    [Fact]
    public void DamageFallsFromThePeakAtTheCoreToNothingAtTheRadius()
    {
        Assert.Equal(100, Rules.Damage(0, 1.5f, false));
        Assert.Equal(4, Rules.Damage(1, 8.5f, true));
        // Kind 3 still deals 1 at 74.99 but 0 at 75, so damage runs out exactly at its radius of
        // 75.
        Assert.Equal(1, Rules.Damage(3, 74.99f, false));
        Assert.Equal(0, Rules.Damage(3, 75, false));
        // Kind 0 kills outright at 1.5 but not at 1.6, so its instant-kill edge lies between them.
        Assert.True(Rules.InstantKill(0, 1.5f, false));
        Assert.False(Rules.InstantKill(0, 1.6f, false));
        Assert.False(Rules.InstantKill(1, 1, true));
        Assert.True(Rules.InstantKill(2, 6, true));
    }

    [Fact]
    public void FlightBouncesOffAWallAndNeverPassesIt()
    {
        var s = Play.Host();
        var wall = new GameObject("Wall") { layer = 8 };
        wall.transform.position = new Vector3(0, 1, 4);
        wall.AddComponent<BoxCollider>().size = new Vector3(10, 10, 1);
        // The wall is centred at z 4 with depth 1, so its near face is at z 3.5, straight ahead of
        // the launch point.
        var flight = Flight.Launch(0, new Vector3(0, 1.8f, 0), Vector3.forward, 0);
        float nearest = float.MaxValue;
        for (int n = 0; n < 120; n++)
        {
            flight.Advance(0, Flight.Step);
            // nearest tracks the smallest gap between the item's centre and the wall's near face
            // over 120 steps, enough to reach the wall and rebound.
            nearest = Mathf.Min(nearest, 3.5f - flight.Point.z);
        }
        Assert.True(flight.Contacts > 0);
        Assert.True(flight.Velocity.z <= 0);
        // The gap may shrink to the item's radius, with .01 slack, but not below it, so the item
        // touches the face without entering the wall.
        Assert.InRange(nearest, Flight.Radius(0) - .01f, 1);
    }
}
