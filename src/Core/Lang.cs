/*
 * Holds the app-wide language choice and picks between the Chinese and English text that every
 * caller passes in. System follows the UI culture. Parse and Store turn the choice into the string
 * kept in prefs and back.
 */
using System.Globalization;

namespace Yikou.Core;

public static class Lang
{
    /// <summary>Seeded by BreathModel from prefs before any text is produced.</summary>
    public static LanguageChoice Choice { get; set; }

    public static bool Chinese => Choice == LanguageChoice.Chinese
        || (Choice == LanguageChoice.System && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh");

    public static string S(string chinese, string english) => Chinese ? chinese : english;

    /// <summary>Anything unknown or missing gives System.</summary>
    public static LanguageChoice Parse(string? value)
        => Enum.TryParse(value, out LanguageChoice choice) && Enum.IsDefined(choice) ? choice : LanguageChoice.System;

    public static string Store(LanguageChoice choice) => choice.ToString();
}
