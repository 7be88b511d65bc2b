/*
 * Runs the single settings window. Every control is drawn from the shared BreathModel, and every
 * user edit goes back through a model setter. The model's Changed event calls Refresh, which
 * rewrites all texts, colours and selections while _syncing is set, so the control events that
 * rewrite raises are ignored rather than written back. Recording a shortcut suspends the global
 * hotkey and takes the next non-modifier key, with the modifiers held, from PreviewKeyDown.
 * Escape, the Cancel button, deactivating or closing the window ends recording and resumes the
 * hotkey. Closing only hides the window unless the app is quitting.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Yikou.Core;

namespace Yikou.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The one instance that Open reuses. OnClosing hides rather than closes it while the app runs,
    /// so this reference stays showable.
    /// </summary>
    static SettingsWindow? _shared;

    readonly BreathModel _model = BreathModel.Shared;

    public SettingsWindow()
    {
        InitializeComponent();
        // Stays subscribed for the window's lifetime. Any model change, including one this window
        // makes, redraws everything through Refresh.
        _model.Changed += Refresh;
        // PreviewKeyDown reaches the window before the focused control, so a recorded key is
        // caught before a button or box can act on it.
        PreviewKeyDown += OnKey;
        // Leaving the window mid-recording would otherwise keep the global hotkey suspended.
        // Ending recording here resumes it.
        Deactivated += (_, _) => StopRecording();
        Refresh();
    }

    /// <summary>Opens the single settings window, bringing it forward if it was closed.</summary>
    public static void Open()
    {
        // Created on the first call; later calls reuse and re-show the same window.
        _shared ??= new SettingsWindow();
        if (!_shared.IsVisible) _shared.Show();
        if (_shared.WindowState == WindowState.Minimized) _shared.WindowState = WindowState.Normal;
        _shared.Activate();
    }

    /// <summary>
    /// True while Refresh assigns control values, so the change handlers can tell those assignments
    /// from user edits.
    /// </summary>
    bool _syncing;
    /// <summary>
    /// True from pressing Change until a key is accepted or recording is cancelled. The global
    /// hotkey stays suspended for that span.
    /// </summary>
    bool _recording;

    public void Refresh()
    {
        _syncing = true;

        Title = Lang.S("一口设置", "Yikou Settings");
        GeneralTab.Header = Lang.S("设置", "Settings");
        AboutTab.Header = Lang.S("关于", "About");

        bool dark = Themes.IsDark(_model.Theme);
        // Cards are translucent white on both themes: faint over a dark background, mostly opaque
        // over a light one.
        var cardFill = new SolidColorBrush(dark
            ? Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
        var border = new SolidColorBrush(dark
            ? Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x14, 0, 0, 0));
        foreach (var card in new[] { LookCard, KeyCard, SoundCard, LoginCard })
        {
            card.Background = cardFill;
            card.BorderBrush = border;
        }

        LanguageLabel.Text = Lang.S("语言", "Language");
        // Row order must match LanguageChoice: 0 is System, 1 is 中文, 2 is English. Fill selects by
        // the enum's integer value, and OnLanguageChanged casts the index back.
        Fill(LanguageBox, (int)_model.Language,
            Lang.S("跟随系统", "System"), "中文", "English");

        ThemeLabel.Text = Lang.S("主题", "Theme");
        // The same rule holds for ThemeChoice: 0 is System, 1 Light, 2 Dark, read back by
        // OnThemeChanged with a plain cast.
        Fill(ThemeBox, (int)_model.Theme,
            Lang.S("跟随系统", "System"), Lang.S("亮色", "Light"), Lang.S("暗色", "Dark"));

        SkinLabel.Text = Lang.S("皮肤", "Skin");
        BuildSkins(dark);

        ShortcutLabel.Text = Lang.S("快捷键", "Shortcut");
        // While recording, the label becomes a prompt and the button becomes Cancel.
        ShortcutText.Text = _recording ? Lang.S("请按键", "Press a key") : _model.HotKeyLabel;
        ShortcutButton.Content = _recording ? Lang.S("取消", "Cancel") : Lang.S("更改", "Change");
        // A rejection message from the last attempted shortcut replaces the standing note until
        // the rejection is cleared.
        ShortcutNote.Text = _model.HotKeyMessage
            ?? Lang.S("正在进行时再按，不会重来。", "Pressing again during a breath does not restart it.");

        SoundBox.Content = Lang.S("提示音", "Sound");
        SoundBox.IsChecked = _model.SoundOn;
        SoundNote.Text = Lang.S("吸气和呼气交换时有一声很轻的提示。",
            "A very quiet tone marks the turn from inhale to exhale.");

        LoginBox.Content = Lang.S("登录时启动", "Open at login");
        // Shows the state LoginItem reports, not a stored preference. After a failed change the
        // box snaps back to what actually holds, and LoginMessage explains.
        LoginBox.IsChecked = LoginItem.Enabled;
        LoginMessage.Text = _model.LaunchAtLoginMessage ?? "";
        LoginMessage.Visibility = _model.LaunchAtLoginMessage == null ? Visibility.Collapsed : Visibility.Visible;
        LoginNote.Text = Lang.S("登录后在任务栏通知区域里等着。",
            "It waits in the notification area after you sign in.");

        _syncing = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        StopRecording();
        // While quitting, the close goes ahead. Otherwise it is cancelled and the window hidden,
        // so Open can show the same instance again.
        if (BreathPanel.Quitting) return;
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Items are replaced only when their texts differ, as after a language switch. Otherwise the
    /// list is kept and only a changed selection is set, so an ordinary refresh does not clear and
    /// rebuild an unchanged list.
    /// </summary>
    static void Fill(ComboBox box, int selected, params string[] items)
    {
        bool conforms = box.Items.Count == items.Length;
        for (int i = 0; conforms && i < items.Length; i++)
            conforms = Equals(box.Items[i], items[i]);
        if (!conforms)
        {
            box.Items.Clear();
            foreach (var item in items) box.Items.Add(item);
        }
        if (box.SelectedIndex != selected) box.SelectedIndex = selected;
    }

    void BuildSkins(bool dark)
    {
        // Old wells are discarded on every refresh, and their click handlers go with them.
        SkinRow.Children.Clear();
        Brush ring = dark ? Brushes.White : Brushes.Black;
        foreach (var skin in Skins.All)
        {
            var dot = new Ellipse { Width = 16, Height = 16, Fill = new SolidColorBrush(Skins.Glow(skin)) };
            var well = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1.5),
                BorderBrush = skin == _model.Skin ? ring : Brushes.Transparent,
                Background = Brushes.Transparent,
                Child = dot,
                Margin = new Thickness(4, 0, 0, 0),
                Cursor = Cursors.Hand,
                ToolTip = Skins.Name(skin),
            };
            // Each well's handler sets its own skin. The model then raises Changed, and Refresh
            // rebuilds this row with the ring on the new choice.
            well.MouseLeftButtonUp += (_, _) => _model.SetSkin(skin);
            SkinRow.Children.Add(well);
        }
    }

    void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so the combo boxes inside the General tab raise it
        // here too. Only the TabControl's own change counts.
        if (ReferenceEquals(e.Source, Tabs) && Tabs.SelectedItem == AboutTab) About.Enter();
    }

    void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by Refresh. Also skips index -1, which a box reports when it has no
        // selection, such as while its items are cleared.
        if (_syncing || LanguageBox.SelectedIndex < 0) return;
        _model.Language = (LanguageChoice)LanguageBox.SelectedIndex;
        // The model change has already refreshed the window. The About page is entered again, as
        // switching to its tab would do.
        if (Tabs.SelectedItem == AboutTab) About.Enter();
    }

    void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || ThemeBox.SelectedIndex < 0) return;
        _model.SetTheme((ThemeChoice)ThemeBox.SelectedIndex);
    }

    void OnSoundChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        _model.SoundOn = SoundBox.IsChecked == true;
    }

    void OnLoginChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        _model.SetLaunchAtLogin(LoginBox.IsChecked == true);
    }

    void OnRecord(object sender, RoutedEventArgs e)
    {
        // The same button cancels; while recording, its label reads Cancel.
        if (_recording) { StopRecording(); return; }
        _recording = true;
        // Clears the last rejection so the note shows its standing text while waiting for a key.
        _model.HotKeyRejection = HotKeyRejection.None;
        // Unregistered so that pressing the current shortcut reaches this window as a key instead
        // of firing the global action.
        HotKey.Suspend();
        Refresh();
    }

    void StopRecording()
    {
        // Does nothing unless recording, so Deactivated and OnClosing can call it at any time.
        if (!_recording) return;
        _recording = false;
        HotKey.Resume();
        Refresh();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        if (!_recording) return;
        // Every key is swallowed while recording, so Tab, Space or Enter don't act on the focused
        // control.
        e.Handled = true;
        // Alt combinations arrive as Key.System and IME-consumed keys as Key.ImeProcessed. The
        // real key is in SystemKey or ImeProcessedKey.
        Key key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey
            : e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) { StopRecording(); return; }

        int code = KeyInterop.VirtualKeyFromKey(key);
        // Auto-repeat and a lone modifier are ignored, so holding Ctrl waits for the key that
        // completes the combination.
        if (e.IsRepeat || HotKey.IsModifierKey(code)) return;

        // Maps WPF modifier flags to the bit values HotKey defines; for example, Ctrl+Alt gives
        // Control | Alt.
        int mods = 0;
        ModifierKeys m = Keyboard.Modifiers;
        if (m.HasFlag(ModifierKeys.Control)) mods |= HotKey.Control;
        if (m.HasFlag(ModifierKeys.Alt)) mods |= HotKey.Alt;
        if (m.HasFlag(ModifierKeys.Shift)) mods |= HotKey.Shift;
        if (m.HasFlag(ModifierKeys.Windows)) mods |= HotKey.Win;

        // On success the model has already registered the new combination, so recording ends
        // without Resume. On failure, HotKey.Use may have re-registered the old combination while
        // rolling back, so it is suspended again to keep recording.
        if (_model.SetShortcut(code, mods))
        {
            _recording = false;
            Refresh();
        }
        else HotKey.Suspend();
    }
}
