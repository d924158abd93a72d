/*
 * These tests cover plugin start-up. They check the registration in difficulty tier 2, the Harmony
 * prefix on EnemyDirector.AmountSetup, and the clamping of out-of-range config values. They check
 * the failure path, where the setup stays null and the spawn key does nothing. They also check the
 * prefab built from the template: its hierarchy, model offsets, materials, sounds, light and idle
 * music source.
 */
using System.Linq;
using HarmonyLib;
using Pince;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoaderStartsThePluginWhichRegistersThePinceInItsTier()
    {
        World.Load();
        Assert.Contains("[Info   : Pince] Pince v1.0.0 loaded: enemy prefab built and registered with REPOLib.", World.Log);
        var director = EnemyDirector.instance;
        Assert.Contains(Plugin.Setup, director.enemiesDifficulty2);
        // The setup is in tier 2 only, in neither of the other tiers.
        Assert.DoesNotContain(Plugin.Setup, director.enemiesDifficulty1.Concat(director.enemiesDifficulty3));
        Assert.Equal(100f, Plugin.Setup.rarityPreset.chance);
        // The setup spawns exactly one object, the built prefab.
        Assert.Same(Plugin.Prefab, Plugin.Setup.spawnObjects.Single().Prefab);
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyDirector), "AmountSetup"));
        Assert.Contains(patches.Prefixes, p => p.owner == Plugin.GUID);
    }

    [Fact]
    public void ConfigFileSetsWhatIsBoundAndRangesHold()
    {
        // BonusChance 250 is clamped to 100, and the unknown language xx falls back to Auto, while
        // DifficultyTier 3 moves the setup to tier 3.
        World.Load("[Spawn]\nDifficultyTier = 3\nBonusChance = 250\n[Pince]\nHealth = 40\n[Language]\nLanguage = xx\n");
        Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemiesDifficulty3);
        Assert.Equal(40, Plugin.CfgHealth.Value);
        Assert.Equal(100, Plugin.CfgSpawnChance.Value);
        Assert.Equal("Auto", Lang.Cfg.Value);
    }

    [Fact]
    public void MissingTemplateLogsTheFailureAndLeavesSetupNull()
    {
        // The second argument names a resource the load goes without, so building the prefab
        // fails.
        World.Load("[Debug]\nEnableSpawnKey = true\n", "Enemies/Enemy - Valuable Thrower");
        Assert.Contains("Failed to build/register the Pince", World.Log);
        Assert.Null(Plugin.Setup);
        LevelGenerator.Generate();
        PlayerAvatar.Spawn("Host", new Vector3(3f, 0f, 3f), true);
        Engine.Press(KeyCode.F8);
        // With the setup null, pressing F8 in a level still spawns nothing after 6 s.
        Engine.Run(6f);
        Assert.Null(PinceAI.Existing());
    }

    [Fact]
    public void PrefabIsBuiltFromTheTemplate()
    {
        World.Load();
        var prefab = Plugin.Prefab;
        // The prefab is inactive, and building it creates no live PinceAI.
        Assert.False(prefab.activeInHierarchy);
        Assert.Empty(PinceAI.All);
        Assert.Equal("Pince", prefab.GetComponent<EnemyParent>().enemyName);
        var visuals = prefab.transform.Find("Enable/Visuals");
        Assert.Null(prefab.GetComponentInChildren<EnemyValuableThrower>(true));
        Assert.Null(visuals.GetComponent<Animator>());
        Assert.Null(prefab.transform.Find("Plane"));
        // Visuals keep exactly the vision transform and the model, in that order.
        Assert.Equal(new[] { "Vision Transform", "PinceModel" }, visuals.Cast<Transform>().Select(t => t.name));
        Assert.NotNull(prefab.transform.Find("Enable/Controller").GetComponent<PinceAI>());
        Assert.Equal(150, prefab.GetComponentInChildren<EnemyHealth>(true).health);

        var model = visuals.Find("PinceModel");
        var head = model.Find("carriage/head");
        // Each joint's local position is the difference between its pivot and its parent's pivot,
        // so for the head that is pivot 2 minus pivot 0.
        Assert.Equal(ModelLayout.Pivots[2] - ModelLayout.Pivots[0], head.localPosition);
        Assert.Equal(ModelLayout.Pivots[4] - ModelLayout.Pivots[2], head.Find("prong1").localPosition);
        Assert.Equal(Vector3.one * 1.6f, head.localScale);
        Assert.NotNull(PrefabBuilder.RailMesh);
        Assert.NotNull(PrefabBuilder.ChuteMesh);

        var mats = PrefabBuilder.Materials;
        // Eight materials share the Vase Lit shader. Neon has emission on at 2.2, and lacquer has
        // it off and black.
        Assert.Equal(8, mats.Length);
        Assert.All(mats, m => Assert.Equal("Vase Lit", m.shader.name));
        Assert.True(mats[PrefabBuilder.M_NEON].IsKeywordEnabled("_EMISSION"));
        Assert.Equal(2.2f, mats[PrefabBuilder.M_NEON].GetColor("_EmissionColor").r, 3);
        Assert.False(mats[PrefabBuilder.M_LACQ].IsKeywordEnabled("_EMISSION"));
        Assert.Equal(0f, mats[PrefabBuilder.M_LACQ].GetColor("_EmissionColor").r);
        Assert.Equal(4, mats[0].mainTexture.width);

        Assert.Equal("Win win.wav", Sounds.Win.Sounds.Single().name);
        // The generated music clip has 1102 samples.
        Assert.Equal(1102, Sounds.Music.Sounds[0].samples);
        Assert.Equal("Bang Death", Sounds.Death.Sounds[0].name);
        Assert.Equal("Beamer Stun Outro", Sounds.StunOutro.Sounds[0].name);
        var light = model.GetComponentInChildren<Light>(true);
        Assert.Equal(0.35f, light.color.g, 3);
        var music = model.Find("Pince Music").GetComponent<AudioSource>();
        Assert.True(music.loop);
        // The music source loops but starts silent.
        Assert.Equal(0f, music.volume);
    }
}
