/*
 * Starts the tray app once per login session. A named mutex owned at startup lets only the first
 * copy continue, and later copies shut down at once. The first copy applies the theme, builds the
 * tray, binds the hotkey to a quick session and runs a silent update check.
 */
using System.Windows;
using Yikou.Core;
using Yikou.Views;
namespace Yikou;
public partial class App : Application
{
    private System.Threading.Mutex? _single;
    private Tray? _tray;
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // created is true only when this process made the mutex. The field keeps the handle owned
        // until OnExit disposes it.
        _single = new System.Threading.Mutex(true, "Local\\TorviLio.Yikou", out bool created);
        if (!created) { Shutdown(); return; }
        var model = BreathModel.Shared;
        Themes.Apply(model.Theme);
        _tray = new Tray(Quit);
        HotKey.Pressed += model.BeginQuick;
        HotKey.Use(model.HotKeyCode, model.HotKeyModifiers, true);
        UpdateCenter.Shared.Check(false);
    }
    public void Quit()
    {
        BreathPanel.Quitting = true;
        BreathModel.Shared.Halt();
        HotKey.Remove();
        _tray?.Dispose(); _tray = null;
        Shutdown();
    }
    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose(); _single?.Dispose();
        base.OnExit(e);
    }
}
