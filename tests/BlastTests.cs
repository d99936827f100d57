/*
 * Checks what a burst does. Each test hosts a fresh session through Play, spawns an item, arms it,
 * places players and runs frames until it bursts. It then reads the outcome off named scene
 * objects, players, enemies, doors and the host's sent messages. The tests cover the blast's
 * sound, shake and visuals, how it reaches a listener outside through the exit, who it kills or
 * hurts, and damage by distance.
 */
using System.Linq;
using KillInvincibleMobs;
using UnityEngine;
using Xunit;

namespace VolatileScrap.Tests;

public class BlastTests
{
    /// <summary>
    /// Returns the first live component of type T whose name matches, or null when there is none.
    /// </summary>
    static T Named<T>(string name) where T : Component => Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name);

    /// <summary>
    /// The player arms the crate from beside it, then moves outside 30 units away, so the blast is
    /// only seen and heard. The item is still spawned right after the burst and gone 0.7 s later,
    /// when the destroyed object tests false.
    /// </summary>
    [Fact]
    public void BurstPlaysItsSoundShakesTheCameraShowsTheCloudAndDespawnsTheItem()
    {
        var s = Play.Host();
        var crate = Play.Spawn(s, 2, new Vector3(0, 0, 2));
        Play.Arm(s, crate);
        Play.Place(s.Player, new Vector3(0, 0, 30), false);
        Play.Burst(crate);
        var voice = Named<AudioSource>("Volatile Scrap | Blast sound");
        Assert.Equal(Art.Clips[2], voice.played.Single().clip);
        Assert.Equal(crate.transform.position, voice.transform.position);
        Assert.Equal(ScreenShakeType.Big, s.Hud.shake);
        var cloud = Named<MeshFilter>("Volatile Scrap | Aftershock");
        Assert.NotEmpty(cloud.sharedMesh.vertices);
        Assert.True(crate.Grab.IsSpawned);
        Engine.Run(.7f);
        Assert.False(crate);
    }

    /// <summary>
    /// The player stands inside to arm the crate, then listens from outside, so the blast sound is
    /// expected at the mouth of the exit link rather than at the crate.
    /// </summary>
    [Fact]
    public void BurstInsideIsHeardAndSeenThroughTheExitByAListenerOutside()
    {
        var s = Play.Host();
        var crate = Play.Spawn(s, 2, new Vector3(0, Session.Below, -30));
        Play.Place(s.Player, new Vector3(0, Session.Below, -32), true);
        Play.Arm(s, crate);
        Play.Place(s.Player, new Vector3(0, 0, 30), false);
        UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline = null; // sprite path: tints reach the mesh
        Play.Burst(crate);
        var mouth = new ExitLink(s.Inside, s.Outside).Mouth;
        Assert.True(Vector3.Distance(mouth, Named<AudioSource>("Volatile Scrap | Blast sound").transform.position) < .01f);
        Assert.NotNull(Named<MeshFilter>("Volatile Scrap | Doorway plume"));
        Assert.False(s.Player.isPlayerDead);
        // Fire puffs (warm, cells 8 to 11) climb above the grey smoke pushed low out of the exit.
        Engine.Run(.3f);
        var plume = Named<MeshFilter>("Volatile Scrap | Doorway plume").sharedMesh;
        // Vertices come four to a quad. Colour and uv are read from a quad's first corner, and its
        // height is the sum of its first and third corners, which is enough for comparing
        // averages.
        var puffs = Enumerable.Range(0, plume.vertices.Length / 4).Select(q => q * 4).Where(v => Mathf.Abs(plume.uv[v].y - .2526f) < .001f)
            .Select(v => (warm: plume.colors[v].r - plume.colors[v].b > .2f, y: plume.vertices[v].y + plume.vertices[v + 2].y)).ToArray();
        Assert.True(puffs.Where(p => p.warm).Average(p => p.y) > puffs.Where(p => !p.warm).Average(p => p.y));
        // With no exit list the blast inside is still heard outside, muffled at the floor.
        BlastSound.Play(2, crate.transform.position, true, null);
        Assert.Equal(.145f, Object.FindObjectsOfType<AudioSource>().Last(a => a.name == "Volatile Scrap | Blast sound").volume);
    }

    /// <summary>
    /// The enemy 10 units away inside starts at 50 and must survive with less. The host then
    /// reports that remainder to client 1 in a 13-byte message whose int at offset 9 is checked.
    /// </summary>
    [Fact]
    public void BlastKillsInsideTheCoreHitsEnemiesOpensDoorsAndReportsHealth()
    {
        var s = Play.Host();
        s.AddPlayer(1);
        var tough = s.AddEnemy(new Vector3(10, Session.Below, 0), 50, false);
        var far = s.AddEnemy(new Vector3(0, Session.Below, 40), 10, true);
        var outside = s.AddEnemy(new Vector3(0, 0, 0), 10, true);
        var crate = Play.Spawn(s, 2, new Vector3(0, Session.Below, 0));
        Play.Place(s.Player, new Vector3(0, Session.Below, -2), true);
        Play.Arm(s, crate);
        var vitality = tough.GetComponent<Vitality>();
        Play.Burst(crate);
        Assert.True(s.Player.isPlayerDead);
        Assert.True(s.Enemy.isEnemyDead && s.Enemy.enemyHP == 0);
        int expected = 50 - Rules.Damage(2, Vector3.Distance(tough.transform.position, crate.transform.position), true);
        Assert.InRange(expected, 1, 49);
        Assert.Equal(expected, vitality.Remaining);
        Assert.Equal(expected, tough.enemyHP);
        Assert.Same(s.Player, vitality.LastHitBy);
        var report = Play.Sent(s).Single(m => m.bytes.Length == 13);
        Assert.Equal(1ul, report.target);
        Assert.Equal(expected, System.BitConverter.ToInt32(report.bytes, 9));
        Assert.Equal(10, far.enemyHP);
        Assert.Equal(10, outside.enemyHP);
        Assert.False(s.Door.isLocked);
        Assert.True(s.Door.openedByEnemy && s.Door.GetComponent<AnimatedObjectTrigger>().boolValue);
        Assert.True(s.BigDoor.isDoorOpen);
    }

    /// <summary>
    /// The player stands 1 unit below the crate at the given distance; at 26 the blast does not
    /// reach, so health stays at 100.
    /// </summary>
    [Theory]
    [InlineData(10, 21)]
    [InlineData(26, 100)]
    public void BlastDamagesByDistanceOutToItsRadius(float distance, int health)
    {
        var s = Play.Host();
        var crate = Play.Spawn(s, 2, new Vector3(0, 0, 2));
        Play.Arm(s, crate);
        Play.Place(s.Player, crate.transform.position + new Vector3(0, -1, distance), false);
        Play.Burst(crate);
        Assert.False(s.Player.isPlayerDead);
        Assert.Equal(health, s.Player.health);
    }
}
