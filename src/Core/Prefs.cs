/*
 * The stored preferences, kept as JSON in Yikou/prefs.json under the user's roaming application
 * data folder. Load gives the defaults when the file is missing or unreadable; Save writes the
 * whole file, creating the folder first.
 */
using System.IO;
using System.Text.Json;

namespace Yikou.Core;

public sealed class Prefs
{
    public bool SoundOn { get; set; } = true;
    public string? Language { get; set; }
    public string? Theme { get; set; }
    public string? Skin { get; set; }
    public int? HotKeyCode { get; set; }
    public int? HotKeyModifiers { get; set; }

    static string Location => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Yikou", "prefs.json");

    public static Prefs Load()
    {
        try { return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(Location)) ?? new Prefs(); }
        catch (Exception) { return new Prefs(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Location)!);
        File.WriteAllText(Location, JsonSerializer.Serialize(this));
    }
}
