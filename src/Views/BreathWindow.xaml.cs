/*
 * Binds the floating window to the shared BreathModel. Every Changed event reruns Refresh, which
 * copies phase timing into the sphere and switches between the sphere and the idle text. The
 * button, Esc and the checkbox call back into the model. BreathPanel keeps a single window, so
 * closing only stops the session and hides it unless Quitting is set.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Yikou.Core;

namespace Yikou.Views;

/// <summary>呼吸悬浮窗：小球在上，结束键与「提示音」复选框在下。空闲时隐藏球；关窗即停会话并隐藏。</summary>
public partial class BreathWindow : Window
{
    private readonly BreathModel _model = BreathModel.Shared;
    /// <summary>
    /// True while Refresh writes controls, so the change handlers it triggers don't write back into
    /// the model.
    /// </summary>
    private bool _syncing;

    public BreathWindow()
    {
        InitializeComponent();
        // The model is shared, so this subscription must be removed in OnClosed or the window
        // stays referenced.
        _model.Changed += Refresh;
        PreviewKeyDown += OnKey;
        Refresh();
    }

    public void Refresh()
    {
        _syncing = true;
        Title = Lang.S("一口", "Yikou");
        var running = _model.Running;
        Sphere.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        IdlePanel.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        Sphere.Skin = _model.Skin;
        Sphere.Started = _model.PhaseBegan;
        Sphere.Duration = _model.PhaseDuration;
        Sphere.Inhaling = _model.Step == BreathStep.Inhale;
        Sphere.Word = _model.Step == BreathStep.Inhale ? Lang.S("吸气", "Inhale") : Lang.S("呼气", "Exhale");
        var done = _model.Step == BreathStep.Done;
        IdleTitle.Text = done ? Lang.S("好了", "Done") : Lang.S("一口", "Yikou");
        IdleSubtitle.Text = done ? Lang.S("这一分钟到了。", "That minute is done.") : Lang.S("跟着呼吸一分钟。", "Breathe for one minute.");
        ToggleButton.Content = running ? Lang.S("结束", "End") : Lang.S("开始", "Start");
        // 皮肤主色作按钮底
        ToggleButton.Background = new System.Windows.Media.SolidColorBrush(Skins.Glow(_model.Skin));
        EscHint.Text = running ? Lang.S("Esc 结束", "Esc to end") : "";
        SoundBox.Content = Lang.S("提示音", "Sound");
        // Setting IsChecked raises Checked or Unchecked. OnSoundChanged ignores those events
        // because _syncing is still true.
        SoundBox.IsChecked = _model.SoundOn;
        _syncing = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only a real shutdown lets the close go through. Otherwise the window is kept for
        // BreathPanel to show again.
        if (BreathPanel.Quitting) return;
        e.Cancel = true;
        _model.Halt();
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        _model.Changed -= Refresh;
        base.OnClosed(e);
    }

    // Esc 结束会话
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        _model.Stop();
    }

    private void OnToggle(object sender, RoutedEventArgs e) => _model.Toggle();

    private void OnSoundChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        _model.SoundOn = SoundBox.IsChecked == true;
    }
}

/// <summary>单例持有，关掉即停。</summary>
public static class BreathPanel
{
    private static BreathWindow? _window;
    public static bool Quitting { get; set; }

    public static void Show()
    {
        // The window is created lazily on first use and reused after later hides.
        _window ??= new BreathWindow();
        if (!_window.IsVisible) _window.Show();
        // A minimized window is restored before activation so it actually comes to the front.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public static void Hide() => _window?.Hide();
}
