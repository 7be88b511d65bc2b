/*
 * Turns a theme choice into light or dark and paints the app's windows with it. System follows
 * Windows' app theme from the registry, light where that cannot be read. Apply puts implicit
 * styles into the application's resources, so windows opened later pick them up too. Parse and
 * Store turn the choice into the string kept in prefs and back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Yikou.Views;

namespace Yikou.Core;

public static class Themes
{
    /// <summary>Anything unknown or missing gives System.</summary>
    public static ThemeChoice Parse(string? value)
        => Enum.TryParse(value, out ThemeChoice choice) && Enum.IsDefined(choice) ? choice : ThemeChoice.System;

    public static string Store(ThemeChoice choice) => choice.ToString();

    public static bool IsDark(ThemeChoice choice) => choice switch
    {
        ThemeChoice.Dark => true,
        ThemeChoice.Light => false,
        _ => SystemUsesDark(),
    };

    static bool SystemUsesDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The window background and text colours, which MenuWindow paints itself with too.</summary>
    public static Color Background(bool dark) => dark ? Color.FromRgb(0x2B, 0x2B, 0x2E) : Color.FromRgb(0xF7, 0xF7, 0xF8);
    public static Color Text(bool dark) => dark ? Colors.White : Color.FromRgb(0x1C, 0x1C, 0x1E);

    /// <summary>
    /// The TabControl and CheckBox styles are needed because their stock styles set their own text
    /// colour, which would stop the window's from reaching the settings and About pages.
    /// </summary>
    public static void Apply(ThemeChoice choice)
    {
        var dark = IsDark(choice);
        var background = new SolidColorBrush(Background(dark));
        var text = new SolidColorBrush(Text(dark));
        foreach (var type in new[] { typeof(BreathWindow), typeof(SettingsWindow), typeof(TabControl), typeof(CheckBox) })
        {
            var style = new Style(type);
            if (type != typeof(CheckBox)) style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            style.Setters.Add(new Setter(Control.ForegroundProperty, text));
            Application.Current.Resources[type] = style;
        }
    }
}
