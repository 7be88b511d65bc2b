/*
 * Puts the app in the notification area through a Windows Forms NotifyIcon. Right-click opens a
 * menu that toggles a session, opens settings or runs the quit callback passed in by the caller.
 * Left-click toggles a separate menu window. The menu items start with empty labels, and Refresh
 * fills them. Refresh runs again on every Changed event of the shared model, so the tooltip shows
 * the current breath step and the first item reads Start or End.
 */
using System.Drawing;
using System.Windows.Forms;
using Yikou.Core;
using Yikou.Views;
namespace Yikou;
public sealed class Tray : System.IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _start, _settings, _quit;
    private readonly BreathModel _model = BreathModel.Shared;
    private readonly MenuWindow _menu = new();
    public Tray(System.Action quit)
    {
        _start = new ToolStripMenuItem("", null, (_, _) => _model.Toggle());
        _settings = new ToolStripMenuItem("", null, (_, _) => SettingsWindow.Open());
        _quit = new ToolStripMenuItem("", null, (_, _) => quit());
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { _start, _settings, new ToolStripSeparator(), _quit });
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(), ContextMenuStrip = menu, Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _menu.Toggle();
        };
        _model.Changed += Refresh;
        Refresh();
    }
    public void Dispose()
    {
        // Unsubscribing stops the shared model from calling Refresh on a disposed icon. Hiding the
        // icon first takes it off the tray at once.
        _model.Changed -= Refresh;
        _icon.Visible = false; _icon.Dispose();
    }
    private void Refresh()
    {
        _icon.Text = _model.Step switch
        {
            BreathStep.Inhale => Lang.S("吸气", "Inhale"),
            BreathStep.Exhale => Lang.S("呼气", "Exhale"),
            _ => Lang.S("一口", "Yikou"),
        };
        _start.Text = _model.Running ? Lang.S("结束", "End") : Lang.S("开始", "Start");
        _start.ShortcutKeyDisplayString = _model.HotKeyLabel;
        _settings.Text = Lang.S("设置", "Settings");
        _quit.Text = Lang.S("退出", "Quit");
    }
    private static Icon LoadIcon()
    {
        var info = System.Windows.Application.GetResourceStream(new System.Uri("pack://application:,,,/Assets/Yikou.ico"));
        // When the resource lookup returns null, the stock application icon is used instead.
        if (info is null) return SystemIcons.Application;
        using var stream = info.Stream;
        return new Icon(stream, SystemInformation.SmallIconSize);
    }
}
