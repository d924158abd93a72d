/*
 * These tests check how Lang.Normalize maps locale codes to the supported language keys. They also
 * check that the translated enemy name is applied to the prefab and to a live enemy. With the
 * config set to Auto, the name follows the game's selected locale.
 */
using Pince;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

public class LangTests
{
    [Theory]
    [InlineData("zh-TW", "zh-Hant")] [InlineData("zh_HK", "zh-Hant")] [InlineData("zh-CN", "zh-Hans")]
    [InlineData("es-MX", "es-419")] [InlineData("es-ES", "es")]
    [InlineData("pt-PT", "pt")] [InlineData("pt-BR", "pt-BR")]
    [InlineData("fr-CA", "fr")] [InlineData("fil-PH", "en")] [InlineData("xx", "en")] [InlineData("", "en")] [InlineData(null, "en")]
    public void NormalizeKeepsRegionsWhereTheyMatterAndFallsBackToEnglish(string code, string expected) =>
        Assert.Equal(expected, Lang.Normalize(code));

    [Fact]
    public void NameFollowsTheLanguageOnPrefabAndLiveOnes()
    {
        World.Level("[Language]\nLanguage = de\n");
        var ai = World.Pince(new Vector3(30f, 0f, 20f));
        // Time has to pass before the names are checked, so the name is not expected to change
        // within the same frame.
        Engine.Run(1.1f);
        Assert.Equal("Greifarm", Plugin.Prefab.GetComponent<EnemyParent>().enemyName);
        Assert.Equal("Greifarm", ai.GetComponentInParent<EnemyParent>().enemyName);

        // Auto follows the game's locale through Normalize.
        Lang.Cfg.Value = "Auto";
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("zh-TW");
        // After the locale changes, the live name is only checked once 2.1 s of game time have
        // passed.
        Engine.Run(2.1f);
        Assert.Equal("鐵爪", ai.GetComponentInParent<EnemyParent>().enemyName);
    }
}
