/*
 * Checks the release feed for a newer version. The feed's address comes from the environment
 * variable YIKOU_UPDATE_URL, and the feed is a small JSON document: {"version": "1.2.0", "url":
 * "<download page>"}. A check ends Available when the feed's version is newer than this build,
 * else Current, and Failed on any error, an unset address among them. A silent check reports only
 * Available and otherwise goes back to Idle. State changes may be raised off the UI thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Yikou.Core;

public sealed class UpdateCenter : INotifyPropertyChanged
{
    public static UpdateCenter Shared { get; } = new UpdateCenter();

    /// <summary>This build's version, from the project's Version.</summary>
    public static string CurrentVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public event PropertyChangedEventHandler? PropertyChanged;

    UpdateState _state;
    public UpdateState State
    {
        get => _state;
        private set { _state = value; PropertyChanged?.Invoke(this, new(nameof(State))); }
    }

    string? _latestVersion;
    public string? LatestVersion
    {
        get => _latestVersion;
        private set { _latestVersion = value; PropertyChanged?.Invoke(this, new(nameof(LatestVersion))); }
    }

    string? _download;

    UpdateCenter() { }

    /// <summary>Ignored while a check runs. The task ends with the check.</summary>
    public Task Check(bool manual)
    {
        if (State == UpdateState.Checking) return Task.CompletedTask;
        State = UpdateState.Checking;
        return Run(manual);
    }

    async Task Run(bool manual)
    {
        UpdateState outcome;
        try
        {
            var address = Environment.GetEnvironmentVariable("YIKOU_UPDATE_URL")
                ?? throw new InvalidOperationException("No update feed is set.");
            using var feed = JsonDocument.Parse(await Http.GetStringAsync(address).ConfigureAwait(false));
            var version = feed.RootElement.GetProperty("version").GetString()!;
            var url = feed.RootElement.GetProperty("url").GetString()!;
            outcome = Version.Parse(version) > Version.Parse(CurrentVersion) ? UpdateState.Available : UpdateState.Current;
            if (outcome == UpdateState.Available)
            {
                _download = url;
                LatestVersion = version;
            }
        }
        catch (Exception) { outcome = UpdateState.Failed; }
        State = manual || outcome == UpdateState.Available ? outcome : UpdateState.Idle;
    }

    /// <summary>Opens the latest version's download page in the user's browser.</summary>
    public void OpenDownload()
    {
        if (_download is null) return;
        Process.Start(new ProcessStartInfo(_download) { UseShellExecute = true });
    }
}
