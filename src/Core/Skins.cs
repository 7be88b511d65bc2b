/*
 * The colours of each skin: Glow is the main colour (the aura, the button under white text, the
 * settings well), and particles are mixed between Deep and Light. Colours are built in the methods,
 * not kept in static fields, so Parse and Store run without WPF. A skin is kept in prefs by name.
 */
using System.Windows.Media;

namespace Yikou.Core;

public static class Skins
{
    public static IReadOnlyList<BreathSkin> All { get; } = Enum.GetValues<BreathSkin>();

    /// <summary>Anything unknown or missing gives the first skin.</summary>
    public static BreathSkin Parse(string? value)
        => Enum.TryParse(value, out BreathSkin skin) && Enum.IsDefined(skin) ? skin : All[0];

    public static string Store(BreathSkin skin) => skin.ToString();

    public static Color Glow(BreathSkin skin) => Colours(skin).Glow;
    public static Color Deep(BreathSkin skin) => Colours(skin).Deep;
    public static Color Light(BreathSkin skin) => Colours(skin).Light;

    static (Color Glow, Color Deep, Color Light) Colours(BreathSkin skin) => skin switch
    {
        BreathSkin.Jade => (Color.FromRgb(0x2E, 0x9E, 0x86), Color.FromRgb(0x17, 0x6B, 0x5A), Color.FromRgb(0xA6, 0xE8, 0xD6)),
        BreathSkin.Dusk => (Color.FromRgb(0x8A, 0x5C, 0xD6), Color.FromRgb(0x5A, 0x36, 0xA0), Color.FromRgb(0xD6, 0xC2, 0xFF)),
        BreathSkin.Ember => (Color.FromRgb(0xE0, 0x7A, 0x3A), Color.FromRgb(0xA8, 0x4A, 0x1C), Color.FromRgb(0xFF, 0xD2, 0xA8)),
        _ => (Color.FromRgb(0x34, 0x78, 0xF6), Color.FromRgb(0x1E, 0x4F, 0xC8), Color.FromRgb(0xA8, 0xC8, 0xFF)),
    };

    public static string Name(BreathSkin skin) => skin switch
    {
        BreathSkin.Jade => Lang.S("青瓷", "Jade"),
        BreathSkin.Dusk => Lang.S("暮紫", "Dusk"),
        BreathSkin.Ember => Lang.S("暖橙", "Ember"),
        _ => Lang.S("天蓝", "Sky"),
    };

    /// <summary>Alpha is an opacity from 0 to 1.</summary>
    public static Color WithAlpha(Color color, double alpha)
        => Color.FromArgb(Channel(alpha * 255), color.R, color.G, color.B);

    /// <summary>The colour t of the way from one to the other, with opacity alpha.</summary>
    public static Color Mix(Color from, Color to, double t, double alpha)
        => Color.FromArgb(Channel(alpha * 255),
            Channel(from.R + (to.R - from.R) * t),
            Channel(from.G + (to.G - from.G) * t),
            Channel(from.B + (to.B - from.B) * t));

    static byte Channel(double value) => (byte)Math.Round(Math.Clamp(value, 0, 255));
}
