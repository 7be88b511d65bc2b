/*
 * Holds the app's single state object: the current breathing phase, its start time and length, and
 * every stored preference. Each setter saves through Prefs and then raises Changed so open views
 * redraw. Start launches an async run that shows the panel, alternates inhale and exhale for six
 * cycles, marks Done briefly, then returns to Idle and hides the panel. Each run owns a
 * cancellation source. Start and Halt cancel the previous one, and a cancelled run returns at its
 * next sleep without touching Step. Shortcut changes are validated and registered before they are
 * saved.
 */
using System.Diagnostics;
using Yikou.Views;

namespace Yikou.Core;

/// <summary>Where the exercise stands.</summary>
public enum BreathStep { Idle, Inhale, Exhale, Done }

/// <summary>
/// Truth for where the exercise stands and every preference a screen reads back.
/// </summary>
public sealed class BreathModel
{
    /// <summary>
    /// Raised with no argument after any state or preference change; listeners read back what they
    /// need.
    /// </summary>
    public event System.Action? Changed;

    public BreathStep Step { get; private set; } = BreathStep.Idle;
    /// <summary>
    /// A Now timestamp. Together with PhaseDuration, (Now - PhaseBegan) / PhaseDuration gives how
    /// far through the phase Now is; for example, 2 s into a 4 s inhale gives 0.5.
    /// </summary>
    public double PhaseBegan { get; private set; }
    public double PhaseDuration { get; private set; } = 4;

    /// <summary>
    /// One cycle is 4 + 6 = 10 s, so six cycles last 60 s before the 1.2 s Done pause.
    /// </summary>
    public const double InhaleSeconds = 4;
    public const double ExhaleSeconds = 6;
    public const int Cycles = 6;

    public bool SoundOn
    {
        get => _prefs.SoundOn;
        set
        {
            // Equal values return early, so a refresh that echoes the current value neither saves
            // nor notifies.
            if (_prefs.SoundOn == value) return;
            _prefs.SoundOn = value;
            _prefs.Save();
            Notify();
        }
    }

    public ThemeChoice Theme { get; private set; }
    public BreathSkin Skin { get; private set; }

    /// <summary>Each choice's enum index matches its row in the language list.</summary>
    public LanguageChoice Language
    {
        get => Lang.Choice;
        set
        {
            if (Lang.Choice == value) return;
            Lang.Choice = value;
            _prefs.Language = Lang.Store(value);
            _prefs.Save();
            Notify();
        }
    }

    public int HotKeyCode { get; private set; } = HotKey.DefaultKeyCode;
    public int HotKeyModifiers { get; private set; } = HotKey.DefaultModifiers;
    public string HotKeyLabel => HotKey.Label(HotKeyCode, HotKeyModifiers);

    /// <summary>
    /// Set by SetShortcut on a refusal and cleared by the settings window when recording starts.
    /// </summary>
    public HotKeyRejection HotKeyRejection { get; set; }
    /// <summary>
    /// Null for None, which lets the settings window fall back to its standing note.
    /// </summary>
    public string? HotKeyMessage => HotKeyRejection switch
    {
        HotKeyRejection.Settings => Lang.S("Ctrl+, 是设置的。", "Ctrl+, opens Settings."),
        HotKeyRejection.Modifier => Lang.S("需要带上 Ctrl、Alt 或 Win。",
            "Include Ctrl, Alt, or Win."),
        HotKeyRejection.Unusable => Lang.S("这个键不能用作快捷键。", "This key can’t be a shortcut."),
        HotKeyRejection.Taken => Lang.S("这个快捷键被占用了。", "That shortcut is already used."),
        _ => null,
    };

    /// <summary>
    /// Null after a successful change; a localized message after LoginItem.Set fails.
    /// </summary>
    public string? LaunchAtLoginMessage { get; private set; }

    /// <summary>
    /// Started when the type initializes, so Now counts from then.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Seconds for every timeline: monotonic and immune to system clock changes.
    /// </summary>
    public static double Now => Clock.Elapsed.TotalSeconds;

    public bool Running => Step is BreathStep.Inhale or BreathStep.Exhale;

    public static BreathModel Shared { get; } = new BreathModel();

    readonly Prefs _prefs = Prefs.Load();

    BreathModel()
    {
        // Lang is global, and it is seeded from preferences before this model produces any text.
        Lang.Choice = Lang.Parse(_prefs.Language);
        Theme = Themes.Parse(_prefs.Theme);
        Skin = Skins.Parse(_prefs.Skin);
        // A stored shortcut is used only if both parts are present and it passes the same checks a
        // new one must. Otherwise the defaults stay.
        if (_prefs.HotKeyCode is int code && _prefs.HotKeyModifiers is int mods
            && HotKey.Rejection(code, mods) == HotKeyRejection.None)
        {
            HotKeyCode = code;
            HotKeyModifiers = mods;
        }
    }

    /// <summary>
    /// Every theme change starts here so the store cannot fall out of step
    /// with what is drawn.
    /// </summary>
    public void SetTheme(ThemeChoice theme)
    {
        if (Theme == theme) return;
        Theme = theme;
        _prefs.Theme = Themes.Store(theme);
        _prefs.Save();
        Themes.Apply(theme);
        Notify();
    }

    public void SetSkin(BreathSkin skin)
    {
        if (Skin == skin) return;
        Skin = skin;
        _prefs.Skin = Skins.Store(skin);
        _prefs.Save();
        Notify();
    }

    /// <summary>False when the combination is refused; HotKeyRejection says why.</summary>
    public bool SetShortcut(int keyCode, int modifiers)
    {
        // Validation comes first, so a refused combination never touches the registered hotkey.
        var rejection = HotKey.Rejection(keyCode, modifiers);
        if (rejection != HotKeyRejection.None)
        {
            HotKeyRejection = rejection;
            Notify();
            return false;
        }
        // Without retry, Use answers at once and restores the previous combination on failure.
        if (!HotKey.Use(keyCode, modifiers, retry: false))
        {
            HotKeyRejection = HotKeyRejection.Taken;
            Notify();
            return false;
        }
        // Only a registered combination is stored, so prefs never hold a shortcut that failed to
        // register.
        HotKeyCode = keyCode;
        HotKeyModifiers = modifiers;
        _prefs.HotKeyCode = keyCode;
        _prefs.HotKeyModifiers = modifiers;
        _prefs.Save();
        HotKeyRejection = HotKeyRejection.None;
        Notify();
        return true;
    }

    public void SetLaunchAtLogin(bool enabled)
    {
        LaunchAtLoginMessage = LoginItem.Set(enabled)
            ? null : Lang.S("没能更新登录启动。", "The startup setting could not be changed.");
        Notify();
    }

    public void Toggle()
    {
        if (Running) Stop();
        else Start();
    }

    /// <summary>Opens without restarting: a second press never starts over.</summary>
    public void BeginQuick()
    {
        if (Running) BreathPanel.Show();
        else Start();
    }

    public void Start()
    {
        // Cancelling first makes any earlier run's next Sleep return false, so two loops never
        // drive Step at once.
        _run?.Cancel();
        _run = new System.Threading.CancellationTokenSource();
        // Not awaited: the loop carries on while Start returns.
        _ = Run(_run.Token);
    }

    public void Stop()
    {
        Halt();
        BreathPanel.Hide();
    }

    /// <summary>
    /// Ends the exercise but leaves the window where it is.
    /// </summary>
    public void Halt()
    {
        // Step is reset here because a cancelled run exits without changing it.
        _run?.Cancel();
        _run = null;
        Step = BreathStep.Idle;
        Notify();
    }

    System.Threading.CancellationTokenSource? _run;

    async System.Threading.Tasks.Task Run(System.Threading.CancellationToken token)
    {
        BreathPanel.Show();
        for (int i = 0; i < Cycles; i++)
        {
            Begin(BreathStep.Inhale, InhaleSeconds, high: true);
            if (!await Sleep(InhaleSeconds, token)) return;
            Begin(BreathStep.Exhale, ExhaleSeconds, high: false);
            if (!await Sleep(ExhaleSeconds, token)) return;
        }
        Step = BreathStep.Done;
        Notify();
        // A cancel during this pause leaves the state to whoever cancelled.
        if (!await Sleep(1.2, token)) return;
        Step = BreathStep.Idle;
        Notify();
        BreathPanel.Hide();
    }

    void Begin(BreathStep step, double seconds, bool high)
    {
        PhaseBegan = Now;
        PhaseDuration = seconds;
        Step = step;
        // The tone starts before Notify, at the same moment PhaseBegan is taken.
        if (SoundOn) Chime.Play(high);
        Notify();
    }

    static async System.Threading.Tasks.Task<bool> Sleep(
        double seconds, System.Threading.CancellationToken token)
    {
        // A cancelled token makes Task.Delay throw TaskCanceledException, which becomes false.
        try { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(seconds), token); }
        catch (System.Threading.Tasks.TaskCanceledException) { return false; }
        // Also catches a cancel that lands just as the delay completes.
        return !token.IsCancellationRequested;
    }

    void Notify() => Changed?.Invoke();
}
