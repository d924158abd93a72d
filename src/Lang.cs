/*
 * Picks this monster's display name from a fixed table and writes it into the game's enemy
 * records. Bind registers a language setting. Code reads that setting, or on Auto the game's
 * selected locale, and Normalize maps it onto one of the table's codes. Pick looks the code up,
 * falling back to English, and Tick pushes the result onto the prefab and each live instance.
 * Until Bind runs, Code acts as Auto.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace Pince
{
    /// At runtime, sets the name the game shows for this monster
    /// from its language config, or the game's language on Auto.
    internal static class Lang
    {
        /// <summary>
        /// Besides its English fallback, Normalize only returns codes from this list, and NameTable
        /// has an entry for each. With Auto in front, they are also the allowed config values.
        /// </summary>
        internal static readonly string[] Codes =
        {
            "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl", "tr",
            "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th"
        };

        internal static ConfigEntry<string> Cfg; // one language for all of this mod's texts

        internal static void Bind(ConfigFile config)
        {
            var opts = new List<string> { "Auto" };
            opts.AddRange(Codes);
            // AcceptableValueList limits the setting to Auto plus Codes.
            Cfg = config.Bind("Language", "Language", "Auto",
                new ConfigDescription(
                    "Language of this monster's in-game texts (its name when grabbed). Auto = the game's language (English if the game's language is not one of these).",
                    new AcceptableValueList<string>(opts.ToArray())));
        }

        /// Once a second, applies the current name to the prefab and every live instance.
        internal static void Tick()
        {
            if (Time.unscaledTime < nextTick) return;
            // Scheduling from unscaledTime keeps the one-second pace even when the game's time
            // scale is changed or zero.
            nextTick = Time.unscaledTime + 1f;
            try
            {
                string nm = Name;
                if (Plugin.Prefab)
                {
                    var ep = Plugin.Prefab.GetComponentInChildren<EnemyParent>(true);
                    // The prefab's EnemyParent is renamed too, so copies made from it carry the
                    // current name.
                    if (ep) ep.enemyName = nm;
                }
                foreach (var ai in PinceAI.All)
                {
                    if (!ai) continue;
                    // Passing true also finds an EnemyParent that is inactive, and the name is
                    // only written when it differs.
                    var ep = ai.GetComponentInParent<EnemyParent>(true);
                    if (ep && ep.enemyName != nm) ep.enemyName = nm;
                }
            }
            catch (Exception) { }
        }

        internal static string Code
        {
            get
            {
                // Throttled: re-read at most once a second.
                if (Time.unscaledTime - codeAt < 1f) return code;
                // codeAt starts at -99, so the first read always resolves the language instead of
                // returning the cached "en".
                codeAt = Time.unscaledTime;

                string c = Cfg != null ? Cfg.Value : "Auto";
                if (string.IsNullOrEmpty(c) || c.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    // English remains if no locale is selected or reading it throws.
                    c = "en";
                    try
                    {
                        var loc = LocalizationSettings.SelectedLocale;
                        if (loc != null) c = loc.Identifier.Code;
                    }
                    catch (Exception) { }
                }
                code = Normalize(c);
                return code;
            }
        }

        /// Game codes ("fr", "ja") and region codes ("pt-BR", "zh-TW") are accepted;
        /// Chinese, Spanish and Portuguese keep their regional form, everything else
        /// matches by base language, and anything unknown falls back to English.
        internal static string Normalize(string c)
        {
            // For example, null gives "en", "PT_br" becomes "pt-br" and then "pt-BR", "zh_TW"
            // gives "zh-Hant", "de-AT" gives "de", and "xx" gives "en".
            c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();
            if (c.StartsWith("zh"))
                return (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") || c.Contains("mo"))
                    ? "zh-Hant" : "zh-Hans";
            if (c.StartsWith("es"))
                return c == "es" || c == "es-es" ? "es" : "es-419";
            if (c.StartsWith("pt"))
                return c == "pt-br" ? "pt-BR" : "pt";
            string i = c.Split('-')[0];
            return Array.IndexOf(Codes, i) < 0 ? "en" : i;
        }

        internal static string Pick(Dictionary<string, string> t)
        {
            // A missing or empty entry falls back to t["en"], so every table passed in needs an
            // "en" key or the lookup throws.
            return t.TryGetValue(Code, out string v) && !string.IsNullOrEmpty(v) ? v : t["en"];
        }

        static string code = "en";
        static float codeAt = -99f;
        static float nextTick;

        internal static readonly Dictionary<string, string> NameTable =
            new Dictionary<string, string>
        {
            { "en", "Claw" }, { "fr", "Pince" }, { "de", "Greifarm" }, { "es", "Garra" },
            { "es-419", "Garra" }, { "it", "Artiglio" }, { "pt", "Garra" }, { "pt-BR", "Garra" },
            { "ru", "Клешня" }, { "uk", "Клішня" }, { "pl", "Chwytak" }, { "tr", "Kıskaç" },
            { "ja", "クレーン" }, { "ko", "집게" },
            { "zh-Hans", "铁爪" }, { "zh-Hant", "鐵爪" },
            { "ar", "المخلب" }, { "da", "Griber" }, { "fi", "Kahmari" }, { "sv", "Gripklo" },
            { "th", "ก้ามคีบ" },
        };

        internal const bool HasMessages = false;

        /// <summary>
        /// Each read goes through Code, so a changed setting shows up within about a second.
        /// </summary>
        internal static string Name { get { return Pick(NameTable); } }
    }
}
