/*
 * Registers one system-wide key combination on a hidden message-only window and raises Pressed
 * when Windows reports it. The current combination lives in static fields. Use swaps it, Suspend
 * and Resume unregister and re-register it unchanged, and Remove also disposes the window.
 * Registration can retry on a dispatcher timer for a few seconds, while Rejection and Label judge
 * and name combinations for the settings screen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Yikou.Core;

/// <summary>
/// A global shortcut through RegisterHotKey.
/// </summary>
public static class HotKey
{
    /// <summary>
    /// Modifier bits are combined with |. Shift alone does not satisfy Rejection.
    /// </summary>
    public const int Shift = 0x04;

    /// <summary>Ctrl+Alt+Y by default.</summary>
    public const int DefaultKeyCode = 0x59;            // VK_Y
    public const int DefaultModifiers = Alt | Control; // Ctrl+Alt+Y
    public const int Control = 0x02;
    public const int Alt = 0x01;
    public const int Win = 0x08;
    const int ModNoRepeat = 0x4000;
    const int WmHotKey = 0x0312;
    const int Id = 0x796B;
    const int CommaKey = 0xBC;                         // VK_OEM_COMMA, the one Ctrl+, is ours
    const nint HwndMessageParent = -3;                 // HWND_MESSAGE

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint hWnd, int id, int fsModifiers, int vk);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// The combination Register uses. Use changes it; Suspend and Resume leave it alone.
    /// </summary>
    static int _keyCode = DefaultKeyCode, _modifiers = DefaultModifiers;
    static HwndSource? _source;

    /// <summary>
    /// Replaces the combination, rolling back on a refusal so nothing is
    /// left unregistered. With retry it keeps trying at intervals up to a cap.
    /// </summary>
    public static bool Use(int keyCode, int modifiers, bool retry)
    {
        // Kept so a refused combination can be undone.
        int oldKey = _keyCode, oldMods = _modifiers;
        _keyCode = keyCode;
        _modifiers = modifiers;
        // Each change gets a fresh retry budget.
        _attempts = 0;
        // The old combination is unregistered first. Otherwise Register's already-registered check
        // would return true without registering the new one.
        Suspend();
        if (Register(retry)) return true;
        // With retry, a timer keeps trying the new combination, so there is nothing to roll back
        // yet.
        if (retry) return false;
        _keyCode = oldKey;
        _modifiers = oldMods;
        // Re-registering the previous combination keeps the old shortcut working after a refusal.
        Register(false);
        return false;
    }

    public static void Suspend()
    {
        if (!_registered || _source == null) return;
        UnregisterHotKey(_source.Handle, Id);
        _registered = false;
    }

    public static void Resume() => Register(false);

    public static void Remove()
    {
        Suspend();
        // Disposing the source destroys the window. A later Register creates a new one through
        // EnsureSource.
        _source?.Dispose();
        _source = null;
    }

    public static event Action? Pressed;

    // Ctrl+, is Settings's shortcut; refusing it as a binding outright
    // guarantees the two can never collide.
    public static HotKeyRejection Rejection(int keyCode, int modifiers)
    {
        // Only plain Ctrl+, is refused; Ctrl+Shift+, passes this check.
        if (keyCode == CommaKey && modifiers == Control) return HotKeyRejection.Settings;
        // At least one of Ctrl, Alt or Win is required, so Shift+A is refused here.
        if ((modifiers & (Control | Alt | Win)) == 0) return HotKeyRejection.Modifier;
        // Keys without a name in Glyph can't be bound, which keeps every accepted shortcut
        // displayable by Label.
        if (Glyph(keyCode) == null) return HotKeyRejection.Unusable;
        return HotKeyRejection.None;
    }

    public static string Label(int keyCode, int modifiers)
    {
        // Fixed order Ctrl, Alt, Shift, Win, then the key; the defaults give Ctrl+Alt+Y.
        var parts = new List<string>();
        if ((modifiers & Control) != 0) parts.Add("Ctrl");
        if ((modifiers & Alt) != 0) parts.Add("Alt");
        if ((modifiers & Shift) != 0) parts.Add("Shift");
        if ((modifiers & Win) != 0) parts.Add("Win");
        parts.Add(Glyph(keyCode) ?? "");
        return string.Join("+", parts);
    }

    /// <summary>Modifier keys are never the key: pressing one alone cannot become a shortcut.</summary>
    public static bool IsModifierKey(int keyCode) => keyCode is
        0x10 or 0x11 or 0x12 or 0x14 or 0x5B or 0x5C
        or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5;

    static bool Register(bool retry)
    {
        if (_registered) return true;
        // ModNoRepeat keeps a held combination from firing again on auto-repeat.
        if (RegisterHotKey(EnsureSource().Handle, Id, _modifiers | ModNoRepeat, _keyCode))
        {
            _registered = true;
            return true;
        }
        if (!retry) return false;
        _attempts++;
        // The eighth failure stops the retries, so a combination gets eight tries spread over
        // about 2.8 s.
        if (_attempts >= MaxAttempts) return false;
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(0.4) };
        // One-shot: the timer stops itself before the next attempt, and that attempt schedules its
        // own timer if it fails again.
        timer.Tick += (_, _) => { timer.Stop(); Register(retry: true); };
        timer.Start();
        return false;
    }

    static bool _registered;
    // Gives another application time to release the combination.
    const int MaxAttempts = 8;
    static int _attempts;

    static HwndSource EnsureSource()
    {
        if (_source != null) return _source;
        // HWND_MESSAGE as the parent makes a message-only window, which never appears but still
        // receives WM_HOTKEY.
        _source = new HwndSource(new HwndSourceParameters("YikouHotKey")
        {
            ParentWindow = HwndMessageParent,
            WindowStyle = 0,
        });
        _source.AddHook(Hook);
        return _source;
    }

    // The app's own message-only window receives WM_HOTKEY.
    static nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // wParam carries the registration id, so only this class's hotkey is claimed.
        if (message == WmHotKey && wParam.ToInt32() == Id)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return nint.Zero;
    }

    static string? Glyph(int keyCode) => keyCode switch
    {
        >= '0' and <= '9' or >= 'A' and <= 'Z' => ((char)keyCode).ToString(),
        >= 0x70 and <= 0x7B => $"F{keyCode - 0x6F}",   // F1 through F12
        0x20 => Lang.S("空格", "Space"),
        0x0D => "Enter",
        0x09 => "Tab",
        0x08 => "Backspace",
        0x2E => "Delete",
        0x25 => "←", 0x26 => "↑", 0x27 => "→", 0x28 => "↓",
        0xBA => ";", 0xBB => "=", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xBF => "/",
        0xC0 => "`", 0xDB => "[", 0xDC => "\\", 0xDD => "]", 0xDE => "'",
        _ => null,
    };
}
