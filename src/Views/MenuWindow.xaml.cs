/*
 * Shows a borderless, topmost popup that mirrors the shared breath model and update center,
 * repainting whenever either raises its change event. The popup is created once and reused:
 * closing is turned into hiding unless the app is quitting, and every hide records a timestamp
 * that Toggle reads. When shown, it is measured while invisible, then placed next to the cursor
 * inside the work area. Its buttons hide the menu first and then hand off to the model, the
 * settings window, the update download or the app's quit.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Yikou.Core;
using Color = System.Windows.Media.Color;

namespace Yikou.Views;

public partial class MenuWindow
{
    private readonly BreathModel _model = BreathModel.Shared;
    private readonly UpdateCenter _updates = UpdateCenter.Shared;
    /// <summary>
    /// MinValue makes the gap to now very large, so the first Toggle always opens the menu.
    /// </summary>
    private DateTime _hiddenAt = DateTime.MinValue;

    public MenuWindow()
    {
        InitializeComponent();
        _model.Changed += Refresh;
        _updates.PropertyChanged += OnUpdateChanged;
        // Clicking anywhere outside the menu hides it, as a context menu would.
        Deactivated += (_, _) => Dismiss();
        PreviewKeyDown += OnKey;
        // Fills the text and colours before the first Show, so the window is never shown empty.
        Refresh();
    }

    /// Shows or hides the menu. A call right after the menu hid counts as
    /// a close, so the tray icon's own click doesn't reopen it.
    public void Toggle()
    {
        if (IsVisible || (DateTime.Now - _hiddenAt).TotalMilliseconds < 300)
        {
            Dismiss();
            return;
        }
        Refresh();
        // The window is shown at zero opacity and laid out first, so ActualWidth and ActualHeight
        // hold real sizes when Place reads them, and it is not seen at its old position.
        Opacity = 0;
        Show();
        UpdateLayout();
        Place();
        Opacity = 1;
        Activate();
    }

    /// Repaints only what reflects state.
    public void Refresh()
    {
        var dark = Themes.IsDark(_model.Theme);
        var glow = Skins.Glow(_model.Skin);
        Frame.Background = new SolidColorBrush(Themes.Background(dark));
        Frame.BorderBrush = new SolidColorBrush(dark
            ? Color.FromArgb(64, 255, 255, 255)
            : Color.FromArgb(38, 0, 0, 0));
        Foreground = new SolidColorBrush(Themes.Text(dark));
        StatusCard.Background = new SolidColorBrush(Skins.WithAlpha(glow, 0.09));

        TitleText.Text = Lang.S("一口", "Yikou");
        // Any step other than the three named ones falls through to the invitation text.
        SubtitleText.Text = _model.Step switch
        {
            BreathStep.Inhale => Lang.S("吸气", "Inhale"),
            BreathStep.Exhale => Lang.S("呼气", "Exhale"),
            BreathStep.Done => Lang.S("好了", "Done"),
            _ => Lang.S("跟着呼吸一分钟", "Breathe for one minute"),
        };
        ToggleButton.Content = _model.Running ? Lang.S("结束", "End") : Lang.S("开始", "Start");
        ToggleButton.Background = new SolidColorBrush(glow);
        StartHint.Text = Lang.S($"{_model.HotKeyLabel} 开始", $"{_model.HotKeyLabel} start");
        SettingsHint.Text = Lang.S("Ctrl+, 设置", "Ctrl+, Settings");
        SettingsButton.Content = Lang.S("设置", "Settings");
        QuitButton.Content = Lang.S("退出", "Quit");
        QuitButton.Foreground = Foreground;

        // The button text is set on every call, but the button is only visible while an update is
        // Available.
        var available = _updates.State == UpdateState.Available;
        UpdateButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        UpdateButton.Content = Lang.S($"有新版本 {_updates.LatestVersion}",
                                      $"Version {_updates.LatestVersion} is available");
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Without the quit flag, Close is cancelled and becomes a hide, so the single window stays
        // alive for the next Toggle.
        if (BreathPanel.Quitting)
        {
            return;
        }
        e.Cancel = true;
        Dismiss();
    }

    private void Dismiss()
    {
        if (!IsVisible)
        {
            return;
        }
        Hide();
        // Read by Toggle to ignore a reopen that arrives within 300 ms of this hide.
        _hiddenAt = DateTime.Now;
    }

    private void Place()
    {
        var work = SystemParameters.WorkArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The Windows Forms cursor position is in device pixels, so it is divided by the DPI scale
        // to get WPF units: at 150% scale, pixel 1500 becomes 1000.
        var cursor = System.Windows.Forms.Cursor.Position;
        var x = cursor.X / dpi.DpiScaleX;
        var y = cursor.Y / dpi.DpiScaleY;
        // The menu is centred on the cursor and kept 8 units inside the work area. Math.Max keeps
        // the upper bound from falling below the lower one when the menu is wider than the area,
        // since Math.Clamp throws in that case. For example, a 1920-wide area, a 300-wide menu and
        // a cursor at 1900 give 1750, clamped to 1612.
        Left = Math.Clamp(x - ActualWidth / 2, work.Left + 8,
                          Math.Max(work.Left + 8, work.Right - ActualWidth - 8));
        // A click in the lower half puts the menu at the bottom of the work area.
        Top = y > work.Top + work.Height / 2 ? work.Bottom - ActualHeight - 8
                                             : work.Top + 8;
    }

    private void OnUpdateChanged(object? sender, PropertyChangedEventArgs e)
        => Dispatcher.Invoke(Refresh);

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Dismiss();
            e.Handled = true;
        }
        else if (e.Key == Key.OemComma)
        {
            // Modifiers must be exactly Control, so Ctrl+Shift+Comma does nothing.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                OnSettings(this, e);
                e.Handled = true;
            }
        }
    }

    private void OnToggle(object sender, RoutedEventArgs e)
    {
        // The menu hides before the session starts or ends.
        Dismiss();
        _model.Toggle();
    }

    private void OnUpdate(object sender, RoutedEventArgs e) => _updates.OpenDownload();

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        Dismiss();
        SettingsWindow.Open();
    }

    private void OnQuit(object sender, RoutedEventArgs e) => ((App)Application.Current).Quit();
}
