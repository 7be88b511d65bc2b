using System.Globalization;
using Xunit;
using Yikou.Core;

namespace Yikou.Tests;

public class ModelTests
{
    readonly BreathModel _model = BreathModel.Shared;

    public ModelTests() => _model.Language = LanguageChoice.English;

    [Fact]
    public void StoredShortcutThatBreaksTheRulesLeavesTheDefault()
    {
        // Setup stored Shift+A, which needs Ctrl, Alt or Win.
        Assert.Equal("Ctrl+Alt+Y", _model.HotKeyLabel);
    }

    [Theory]
    [InlineData(0xBC, HotKey.Control, HotKeyRejection.Settings, "Ctrl+, opens Settings.")]
    [InlineData(0x41, HotKey.Shift, HotKeyRejection.Modifier, "Include Ctrl, Alt, or Win.")]
    [InlineData(0x7C, HotKey.Control, HotKeyRejection.Unusable, "This key can’t be a shortcut.")]
    public void RefusedShortcutIsExplainedAndNotTaken(int key, int modifiers, HotKeyRejection why, string message)
    {
        Assert.False(_model.SetShortcut(key, modifiers));
        Assert.Equal(why, _model.HotKeyRejection);
        Assert.Equal(message, _model.HotKeyMessage);
        Assert.Equal("Ctrl+Alt+Y", _model.HotKeyLabel);
    }

    [Fact]
    public void OnlyPlainCtrlCommaBelongsToSettings()
    {
        Assert.Equal(HotKeyRejection.None, HotKey.Rejection(0xBC, HotKey.Control | HotKey.Shift));
        Assert.Equal("Ctrl+Shift+Win+,", HotKey.Label(0xBC, HotKey.Control | HotKey.Shift | HotKey.Win));
    }

    [Fact]
    public void PreferenceSetThroughTheModelIsFoundByAFreshLoad()
    {
        _model.SoundOn = false;
        _model.SetSkin(BreathSkin.Dusk);
        var stored = Prefs.Load();
        Assert.False(stored.SoundOn);
        Assert.Equal(BreathSkin.Dusk, Skins.Parse(stored.Skin));
        _model.SoundOn = true;
        _model.SetSkin(Skins.All[0]);
    }

    [Fact]
    public void LanguageChoicePicksTheTextAndIsStored()
    {
        _model.Language = LanguageChoice.Chinese;
        Assert.Equal("这个快捷键被占用了。", HotKeyMessageFor(HotKeyRejection.Taken));
        Assert.Equal(LanguageChoice.Chinese, Lang.Parse(Prefs.Load().Language));

        // System follows the UI culture.
        var culture = CultureInfo.CurrentUICulture;
        _model.Language = LanguageChoice.System;
        CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
        Assert.Equal("空格", HotKey.Label(0x20, 0));
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        Assert.Equal("That shortcut is already used.", HotKeyMessageFor(HotKeyRejection.Taken));
        CultureInfo.CurrentUICulture = culture;
    }

    [Fact]
    public void UnknownStoredChoicesFallBackToTheDefaults()
    {
        Assert.Equal(LanguageChoice.System, Lang.Parse("Klingon"));
        Assert.Equal(ThemeChoice.System, Themes.Parse(null));
        Assert.Equal(Skins.All[0], Skins.Parse("7"));
        // Without Windows' theme setting to read, System is light.
        Assert.False(Themes.IsDark(ThemeChoice.System));
        Assert.True(Themes.IsDark(ThemeChoice.Dark));
    }

    [Fact]
    public void OpenAtLoginFailureIsReportedByTheModel()
    {
        _model.SetLaunchAtLogin(true);
        Assert.Equal("The startup setting could not be changed.", _model.LaunchAtLoginMessage);
        Assert.False(LoginItem.Enabled);
    }

    string? HotKeyMessageFor(HotKeyRejection rejection)
    {
        _model.HotKeyRejection = rejection;
        var message = _model.HotKeyMessage;
        _model.HotKeyRejection = HotKeyRejection.None;
        return message;
    }
}
