/*
 * These tests cover the spawn paths. They check the regular draw through EnemyDirector, removal
 * from the picks when PoolWeight is 0, and the host-only bonus spawn after a level starts. They
 * also check the F8 debug key, which places the claw in front of the player or brings back the
 * existing one. Placement checks use Plugin.MinPlayerDistance and the horizontal distance.
 */
using System.Linq;
using Photon.Realtime;
using Photon.Pun;
using Pince;
using UnityEngine;
using Xunit;

public class LevelTests
{
    /// <summary>
    /// Distance on the ground plane only, ignoring y.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>
    /// Min throws on an empty player list, so a player must be spawned first.
    /// </summary>
    static float NearestPlayer(Vector3 p) => SemiFunc.PlayerGetList().Min(pl => Vector3.Distance(pl.transform.position, p));

    [Fact]
    public void DrawnLikeAnyMonsterAndPlacedAtAQuietPointWithItsChute()
    {
        World.Load();
        PlayerAvatar.Spawn("Host", new Vector3(3f, 0f, 3f), true);
        EnemyDirector.instance.enemiesDifficulty2.RemoveAt(0);
        LevelGenerator.Generate();
        Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemyList);
        var ai = PinceAI.Existing();
        Assert.True(ai.GetComponentInParent<EnemyParent>().Spawned);
        Assert.True(NearestPlayer(ai.transform.position) >= Plugin.MinPlayerDistance);
        var chute = Engine.All<MeshFilter>().Single(f => f.name == "Pince Prize Chute");
        Assert.Same(PrefabBuilder.ChuteMesh, chute.sharedMesh);
        // The chute is placed more than 20 m from the truck.
        Assert.True(Vector3.Distance(chute.transform.position, LevelGenerator.Instance.LevelPathTruck.transform.position) > 20f);
        // After 1.25 s the claw has left Spawn and is patrolling.
        Engine.Run(1.25f);
        Assert.Equal(PinceAI.State.Patrol, ai.state);
    }

    [Fact]
    public void PoolWeightZeroStripsItByReferenceOrNameBeforeTheDraw()
    {
        World.Load("[Spawn]\nPoolWeight = 0\n");
        var copy = ScriptableObject.CreateInstance<EnemySetup>();
        copy.name = "Enemy - Pince";
        // A separate object with the same name in tier 1 shows that removal matches by name as
        // well as by reference.
        EnemyDirector.instance.enemiesDifficulty1.Add(copy);
        EnemyDirector.instance.enemiesDifficulty2.RemoveAt(0);
        // AmountSetup is the method LoadTests shows the plugin's prefix attached to.
        EnemyDirector.instance.AmountSetup();
        Assert.DoesNotContain(Plugin.Setup, EnemyDirector.instance.enemiesDifficulty2);
        Assert.DoesNotContain(copy, EnemyDirector.instance.enemiesDifficulty1);
        Assert.DoesNotContain(Plugin.Setup, EnemyDirector.instance.enemyList);
        Assert.Contains("Removed from the regular monster picks", World.Log);
    }

    [Fact]
    public void BonusSpawnComesOnceFourSecondsAfterTheLevelAwayFromPlayers()
    {
        var host = World.Level("[Spawn]\nBonusChance = 100\n");
        // Nothing has spawned at 3.9 s; by 5.1 s the bonus has arrived.
        Engine.Run(3.9f);
        Assert.Null(PinceAI.Existing());
        Engine.Run(1.2f);
        var ai = PinceAI.Existing();
        Assert.NotNull(ai);
        Assert.True(NearestPlayer(ai.transform.position) >= Plugin.MinPlayerDistance);
        Assert.Contains("Level Pince spawned at", World.Log);
        Engine.Run(5f);
        // Five more seconds pass without a second spawn.
        Assert.Single(PinceAI.All);
    }

    [Theory]
    [InlineData("[Spawn]\nBonusChance = 0\n", false, false)]
    [InlineData("[Spawn]\nBonusChance = 100\n", true, false)]
    [InlineData("[Spawn]\nBonusChance = 100\n", false, true)]
    public void NoBonusSpawnWhenOffOnAClientOrWithOneThere(string config, bool client, bool drawn)
    {
        World.Level(config);
        if (client)
        {
            GameManager.instance.gameMode = 1;
            // Multiplayer mode with another player as master makes this instance a client.
            PhotonNetwork.MasterClient = new Player(2);
        }
        if (drawn) World.Pince(new Vector3(30f, 0f, 20f));
        Engine.Run(8f);
        // Destroyed objects compare as false, so only live instances are counted.
        Assert.Equal(drawn ? 1 : 0, PinceAI.All.Count(a => a));
    }

    [Fact]
    public void SpawnKeySpawnsInFrontFacingThePlayerThenBringsTheSameOne()
    {
        var host = World.Level("[Debug]\nEnableSpawnKey = true\n");
        // A 90° turn about y makes the host face +x.
        host.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Engine.Press(KeyCode.F8);
        Engine.Frame();
        var ai = PinceAI.Existing();
        var at = new Vector3(7f, 0f, 3f);
        Assert.True(Flat(ai.transform.position, at) < 0.01f);
        // The claw appears 4 m ahead at (7, 0, 3) and faces −x, back toward the player.
        Assert.True(Vector3.Dot(ai.transform.forward, -Vector3.right) > 0.99f);

        host.transform.position = new Vector3(20f, 0f, 20f);
        Engine.Run(0.5f);
        Engine.Press(KeyCode.F8);
        Engine.Run(0.1f);
        // A press half a second after the first leaves the claw where it was.
        Assert.True(Flat(ai.transform.position, at) < 0.5f);
        Engine.Run(0.3f);
        Engine.Press(KeyCode.F8);
        Engine.Frame();
        Assert.Same(ai, PinceAI.Existing());
        Assert.Single(PinceAI.All);
        // A press 0.9 s after the first moves the same instance 4 m ahead of the host's new
        // position and puts it back in Spawn.
        Assert.True(Flat(ai.transform.position, new Vector3(24f, 0f, 20f)) < 0.01f);
        Assert.Equal(PinceAI.State.Spawn, ai.state);
    }

    [Fact]
    public void SpawnKeyRefusesClientsAndPlacesOutsideALevel()
    {
        // World.Load without World.Level runs outside a level, so the first press is refused.
        World.Load("[Debug]\nEnableSpawnKey = true\n");
        PlayerAvatar.Spawn("Host", Vector3.zero, true);
        Engine.Press(KeyCode.F8);
        Engine.Frame();
        Assert.Contains("[Debug] Spawn key only works inside a level.", World.Log);
        GameManager.instance.gameMode = 1;
        // The same setup as a client is refused with a different message.
        PhotonNetwork.MasterClient = new Player(2);
        Engine.Run(1f);
        Engine.Press(KeyCode.F8);
        Engine.Frame();
        Assert.Contains("[Debug] Only the host can spawn the Pince.", World.Log);
        Assert.Null(PinceAI.Existing());
    }
}
