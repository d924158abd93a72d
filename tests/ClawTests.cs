/*
 * These tests drive the claw enemy's state machine end to end in a simulated level. Each test
 * builds a level from a config string with World.Level and spawns a PinceAI with World.Pince. It
 * then advances time with Engine.Run or World.RunUntil and checks the state, log lines, player
 * health, played sounds and private fields, which World.Field reads by name. The Sure prefix turns
 * off the miss roll and the monster range, and every test here that uses it gets its prize
 * delivered into the chute.
 */
using System.Collections.Generic;
using System.Linq;
using Pince;
using UnityEngine;
using Xunit;

public class ClawTests
{
    /// <summary>
    /// Other tests append further keys and sections to this string, so it has to end with a
    /// newline.
    /// </summary>
    const string Sure = "[Pince]\nMissChance = 0\nMonsterRange = 0\n";

    /// <summary>
    /// The field is read by its name string, so renaming "victim" in PinceAI breaks these tests
    /// only at run time.
    /// </summary>
    static PlayerAvatar Victim(PinceAI ai) => World.Field<PlayerAvatar>(ai, "victim");
    /// <summary>
    /// Gives the body's height above the controller transform, which is not the body's world
    /// height.
    /// </summary>
    static float Height(PinceAI ai) => World.Body(ai).position.y - ai.transform.position.y;

    /// <summary>
    /// Reads the emission colour from the renderer's property block for that slot, so it sees
    /// per-renderer overrides rather than the shared material's colour.
    /// </summary>
    static Color Glow(PinceAI ai, int kind)
    {
        // Takes the first glow entry whose third item equals kind; First throws if no entry has
        // that kind.
        var (r, slot, _) = World.Field<List<(Renderer, int, int)>>(ai, "glow").First(g => g.Item3 == kind);
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block, slot);
        return block.GetColor("_EmissionColor");
    }

    [Fact]
    public void PlayerBelowIsLockedCaughtCarriedToTheChuteAndDropped()
    {
        var host = World.Level(Sure + "RailSpeed = 6\n");
        var ai = World.Pince(new Vector3(6f, 0f, 3f));
        // The claw spawns 3 m from the host, who is close enough to be locked within 5 s.
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Lock, 5f));
        Assert.Contains("[Pince] Target: player Host", World.Log);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Descend, 2f));
        var beeps = AudioSource.Played.Where(p => p.clip == "Beep beep.wav").Select(p => p.pitch).ToArray();
        // Pitches are rounded to two decimals before comparing, so the check is that there are
        // three beeps rising by 0.08 from 1.08.
        Assert.Equal(new[] { 1.08f, 1.16f, 1.24f }, beeps.Select(p => (float)System.Math.Round(p, 2)));
        // During the descent, glow kind 2 has its red channel at 3.
        Assert.Equal(3f, Glow(ai, 2).r, 3);

        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Lift, 3f));
        // The pinch costs 10 of the host's 100 health at the moment of the catch.
        Assert.Equal(90, host.playerHealth.health);
        Assert.True(host.tumble.isTumbling);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Carry, 8f));
        Assert.True(host.tumble.transform.position.y > 3f);

        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Return, 20f));
        Assert.Contains("[Pince] Prize delivered into the chute.", World.Log);
        Assert.Contains("[Pince] Dropped Host from", World.Log);
        // Health is still 90 when Return begins, so the fall damage lands later and has to be
        // waited for.
        Assert.Equal(90, host.playerHealth.health);
        Assert.True(World.RunUntil(() => host.playerHealth.health < 90, 5f));
        // From the carry height, the drop costs the host at least 20 more.
        Assert.True(host.playerHealth.health <= 70);
        var chute = Engine.All<MeshFilter>().Single(f => f.name == "Pince Prize Chute").transform.position;
        // Only the horizontal distance is compared, because the player lands on the floor below
        // the chute's transform.
        Assert.True(new Vector2(host.tumble.transform.position.x - chute.x, host.tumble.transform.position.z - chute.z).magnitude < 1.5f);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Patrol, 5f));
    }

    [Fact]
    public void ValuableIsCarriedToAMonsterInRange()
    {
        // MonsterRange is left at its default so that the level's Bang monster counts as in range.
        World.Level("[Pince]\nMissChance = 0\n");
        var monster = EnemyDirector.instance.enemiesSpawned.First(e => e.enemyName == "Bang");
        var vase = ValuableObject.Spawn("Vase", new Vector3(40f, 0.2f, 30f), 3f);
        var ai = World.Pince(new Vector3(40f, 0f, 31f));
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Carry, 12f));
        // The log shows the 3 kg mass passed to Spawn formatted to one decimal.
        Assert.Contains("[Pince] Target: valuable Valuable Vase (3.0 kg)", World.Log);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Return, 20f));
        Assert.Contains("[Pince] Prize delivered to a monster.", World.Log);
        Engine.Run(2f);
        // Excludes the Pince itself and takes the nearest remaining enemy to the vase.
        var near = EnemyDirector.instance.enemiesSpawned.Where(e => e.Enemy.GetComponent<PinceAI>() == null)
            .Min(e => Vector3.Distance(e.Enemy.transform.position, vase.transform.position));
        Assert.True(near < 3f, $"{near}");
    }

    [Fact]
    public void PlayerBehindAWallIsNotSeenAndOneWhoHidesAtTheLockEndIsGivenUp()
    {
        var host = World.Level(Sure);
        var level = LevelGenerator.Instance.gameObject;
        // The wall sits at x = 5, between the claw at x = 7 and the host, and is 6 m tall and 40 m
        // long.
        var wall = LevelGenerator.Box(level, "Wall", new Vector3(5f, 3f, 20f), new Vector3(0.2f, 6f, 40f));
        var ai = World.Pince(new Vector3(7f, 0f, 3f));
        Engine.Run(0.5f);
        // For half a second the wall blocks sight, so no target is logged.
        Assert.DoesNotContain("Target:", World.Log);

        Object.Destroy(wall.gameObject);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Lock, 12f));
        // The test counts on the lock still running after this extra second and ending within the
        // next 0.5 s.
        Engine.Run(1f);
        // Just before the lock ends the player steps behind a wall.
        host.transform.position += new Vector3(4f, 0f, 0f);
        // The cover box has the wall's size and is centred 2 m to the −x side of the player's new
        // spot, 3 m up.
        LevelGenerator.Box(level, "Cover", host.transform.position - new Vector3(2f, -3f, 0f), new Vector3(0.2f, 6f, 40f));
        Assert.True(World.RunUntil(() => ai.state != PinceAI.State.Lock, 0.5f));
        Assert.Contains("[Pince] Host is under cover: gives up.", World.Log);
        Assert.Equal(PinceAI.State.Patrol, ai.state);
        Assert.Null(Victim(ai));
        // Giving up means no pinch, so health stays at 100.
        Assert.Equal(100, host.playerHealth.health);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CatchSlipsOnMissChanceOrWhiffsWhenThePlayerMoved(bool slip)
    {
        // MissChance 100 makes every catch slip, while Sure makes every catch hold.
        var host = World.Level(slip ? "[Pince]\nMissChance = 100\nMonsterRange = 0\n" : Sure);
        var ai = World.Pince(new Vector3(6f, 0f, 3f));
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Descend, 8f));
        // Moving the host 3 m along z during the descent leaves the claw closing on nothing.
        if (!slip) host.transform.position += new Vector3(0f, 0f, 3f);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Return, 6f));
        Assert.Contains(slip ? "The catch slips out" : "Whiff: the target moved away.", World.Log);
        // A slip has already pinched for 10 damage; a whiff never touched the player.
        Assert.Equal(slip ? 90 : 100, host.playerHealth.health);
        Assert.Contains(AudioSource.Played, p => p.clip == "Miss miss.wav");
        // Both outcomes set a 3 s cooldown from now, checked to two decimals.
        Assert.Equal(3f, World.Field<float>(ai, "cooldownUntil") - Time.time, 2);
    }

    [Theory]
    [InlineData(50f, false, false, 50)]
    [InlineData(8f, true, false, 0)]
    [InlineData(8f, true, true, 20)]
    public void FallDamageIsClampedAndUnderTwoMetresOnlyTheChuteMinimumCounts(float perMeter, bool lowCeiling, bool chute, int damage)
    {
        // PinchDamage 0 leaves fall damage as the only loss. For the cases: 50 per metre gives
        // exactly 50, so the fall damage is capped. 8 per metre under a low ceiling gives 0 when
        // the drop comes from a hit. The same low carry gives 20 when it ends at the chute.
        var host = World.Level(Sure + "RailSpeed = 6\n[Damage]\nPinchDamage = 0\nFallDamagePerMeter = " + perMeter + "\n");
        if (lowCeiling)
            LevelGenerator.Box(LevelGenerator.Instance.gameObject, "Low", new Vector3(30f, 3.25f, 20f), new Vector3(60f, 0.5f, 40f));
        var ai = World.Pince(new Vector3(6f, 0f, 3f));
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Carry, 12f));
        if (chute) Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Return, 20f));
        else ai.GetComponent<EnemyHealth>().Hurt(1, Vector3.up);
        // Five seconds give the fall time to land and apply its damage.
        Engine.Run(5f);
        Assert.Equal(100 - damage, host.playerHealth.health);
    }

    [Fact]
    public void TwoPlayersHoldingTheCatchWinTheTug()
    {
        var host = World.Level(Sure);
        var ai = World.Pince(new Vector3(6f, 0f, 3f));
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Carry, 12f));
        // Each physGrabber added to this list counts as one player holding the tumbling catch.
        var grabbing = host.tumble.physGrabObject.playerGrabbing;
        grabbing.Add(PlayerAvatar.Spawn("A", new Vector3(10f, 0f, 10f), false).physGrabber);
        Engine.Run(1f);
        // One holder for a full second does not break the hold.
        Assert.Equal(PinceAI.State.Carry, ai.state);
        grabbing.Add(PlayerAvatar.Spawn("B", new Vector3(12f, 0f, 10f), false).physGrabber);
        // A second holder wins the tug within 2.1 s.
        Assert.True(World.RunUntil(() => ai.state != PinceAI.State.Carry, 2.1f));
        Assert.Contains("[Pince] Tug of war won by the team: it lets go.", World.Log);
        Assert.Null(Victim(ai));
        // Letting go after a lost tug does not log the drop line.
        Assert.DoesNotContain("Dropped Host", World.Log);
    }

    [Fact]
    public void MotorHitDropsTheCatchAndShutsItDownAndTheMusicStops()
    {
        var host = World.Level(Sure + "[Counterplay]\nMotorHitDisable = 4\n");
        var ai = World.Pince(new Vector3(6f, 0f, 3f));
        // The music source is found under the parent, including inactive children.
        var music = ai.transform.parent.GetComponentInChildren<AudioSource>(true);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Carry, 12f));
        Assert.True(music.isPlaying && music.volume > 0f);
        var health = ai.GetComponent<EnemyHealth>();
        health.Hurt(10, Vector3.up);
        // The hit switches to Disabled within the same call, with no frame in between, and
        // releases the victim.
        Assert.Equal(PinceAI.State.Disabled, ai.state);
        Assert.Null(Victim(ai));
        Assert.Contains("[Pince] Dropped Host from", World.Log);
        Engine.Run(3.5f);
        // After 3.5 s of the 4 s shutdown, the music has stopped.
        Assert.False(music.isPlaying);
        health.Hurt(10, Vector3.up);
        // A second hit late in the shutdown leaves the state timer at 2 s, which is why Return
        // follows within 2.1 s.
        Assert.Equal(2f, World.Field<float>(ai, "stateTimer"), 2);
        Assert.True(World.RunUntil(() => ai.state == PinceAI.State.Return, 2.1f));
        Assert.Contains(AudioSource.Played, p => p.clip == "PowerUp powerup.wav");
    }

    [Fact]
    public void StunHoldsItUntilItEndsAndDeathDespawnsIt()
    {
        World.Level(Sure);
        var ai = World.Pince(new Vector3(30f, 0f, 20f));
        var enemy = ai.GetComponent<Enemy>();
        enemy.Stun(2f);
        Engine.Frame();
        // One frame is enough for the stun to show in the state.
        Assert.Equal(PinceAI.State.Stunned, ai.state);
        Engine.Run(1.9f);
        Assert.Equal(PinceAI.State.Stunned, ai.state);
        Engine.Run(0.2f);
        // At 1.9 s the 2 s stun still holds; by 2.1 s the claw has moved on to Return.
        Assert.Equal(PinceAI.State.Return, ai.state);

        ai.GetComponent<EnemyHealth>().Hurt(1000, Vector3.up);
        // Lethal damage deactivates the object and marks its EnemyParent as not spawned.
        Assert.False(ai.GetComponentInParent<EnemyParent>(true).Spawned);
        Assert.False(ai.gameObject.activeInHierarchy);
        Assert.Contains(AudioSource.Played, p => p.clip == "Bang Death");
    }

    [Fact]
    public void RidesUnderTheCeilingLowersAheadOfALowOneAndGetsOutOfOne()
    {
        // TargetRange 40 and PlayerPreference 0 make the valuable at x = 36 the target instead of
        // the player.
        World.Level("[Pince]\nTargetRange = 40\nPlayerPreference = 0\n");
        var level = LevelGenerator.Instance.gameObject;
        // The low slab spans x 22 to 40, with its underside at y = 3.5.
        LevelGenerator.Box(level, "Low", new Vector3(31f, 3.75f, 20f), new Vector3(18f, 0.5f, 40f));
        ValuableObject.Spawn("Far", new Vector3(36f, 0.2f, 20f), 3f);
        var ai = World.Pince(new Vector3(12f, 0f, 20f));
        // Before the slab, the body rides at 6 − 0.575 = 5.425 above the controller.
        Assert.True(World.RunUntil(() => System.Math.Abs(Height(ai) - (6f - 0.575f)) < 0.01f, 3f));
        Assert.True(World.RunUntil(() => World.Body(ai).position.x >= 21.9f, 15f));
        // Just short of the slab's edge at x = 22, it has already dropped below 3.5 − 0.535 =
        // 2.965.
        Assert.True(Height(ai) < 3.5f - 0.535f, $"{Height(ai)}");

        // Held still, it is put back below a slab that closes in around its body.
        ai.GetComponent<Enemy>().Stun(5f);
        Engine.Run(0.3f);
        var body = World.Body(ai).position;
        // The slab is 0.4 thick and centred 0.2 above the body, so its underside sits at the
        // body's height and it surrounds the body.
        LevelGenerator.Box(level, "Slab", body + Vector3.up * 0.2f, new Vector3(1.2f, 0.4f, 1.2f));
        Assert.True(World.RunUntil(() => World.Log.Contains("[Pince] Body was inside/above a ceiling"), 0.3f));
        // The body is set back to its old y less 0.535 and a further 0.1.
        Assert.Equal(body.y - 0.535f - 0.1f, Height(ai), 2);
    }

    [Fact]
    public void RailsKeepRailMaxLivePiecesAndUnusedOnesShrinkAway()
    {
        World.Level("[Pince]\nRailMax = 3\nRailLife = 2\n");
        var ai = World.Pince(new Vector3(30f, 0f, 20f));
        var seen = new HashSet<Transform>();
        int maxLive = 0;
        // Steps 1200 frames, 20 s at 60 per second, so pieces can live out RailLife.
        for (int i = 0; i < 60 * 20; i++)
        {
            Engine.Frame();
            var rails = Engine.All<MeshFilter>().Where(f => f.name == "Rail").ToList();
            seen.UnionWith(rails.Select(r => r.transform));
            // Entries of the private rails list whose shrink is below 0 are counted as live,
            // meaning not shrinking.
            var live = World.Field<System.Collections.IList>(ai, "rails").Cast<object>().Count(r => World.Field<float>(r, "shrink") < 0f);
            maxLive = System.Math.Max(maxLive, live);
        }
        Assert.True(seen.Count > 4);
        Assert.Equal(3, maxLive);
        // A destroyed Transform compares as false, so this checks that at least one piece was
        // removed.
        Assert.Contains(seen, t => !t);
    }
}
