// Stand-in for Unity's Localization package: the game's selected locale, which the host sets.
namespace UnityEngine.Localization
{
    /// <summary>
    /// SelectedLocale stays null until set; Unity's picks one through startup selectors.
    /// </summary>
    public struct LocaleIdentifier
    {
        public string Code { get; }
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code)
        {
            var l = CreateInstance<Locale>();
            l.Identifier = new LocaleIdentifier(code);
            l.name = code;
            return l;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
