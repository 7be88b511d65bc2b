using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Yikou.Core;

namespace Yikou.Tests;

public class UpdateTests
{
    readonly UpdateCenter _updates = UpdateCenter.Shared;

    [Fact]
    public async Task ManualCheckAgainstANewerFeedEndsAvailable()
    {
        using var feed = Feed.Start("9.1.0");
        await _updates.Check(manual: true);
        Assert.Equal(UpdateState.Available, _updates.State);
        Assert.Equal("9.1.0", _updates.LatestVersion);
    }

    [Fact]
    public async Task CheckAgainstTheCurrentVersionEndsCurrentOrIdleWhenSilent()
    {
        using var feed = Feed.Start(UpdateCenter.CurrentVersion);
        var check = _updates.Check(manual: true);
        // A second check while one runs is ignored.
        Assert.True(_updates.Check(manual: true).IsCompleted);
        Assert.Equal(UpdateState.Checking, _updates.State);
        await check;
        Assert.Equal(UpdateState.Current, _updates.State);
        await _updates.Check(manual: false);
        Assert.Equal(UpdateState.Idle, _updates.State);
    }

    [Fact]
    public async Task UnreachableFeedFailsAndASilentCheckStaysQuiet()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Environment.SetEnvironmentVariable("YIKOU_UPDATE_URL", $"http://127.0.0.1:{port}/");
        await _updates.Check(manual: true);
        Assert.Equal(UpdateState.Failed, _updates.State);
        await _updates.Check(manual: false);
        Assert.Equal(UpdateState.Idle, _updates.State);
    }

    /// <summary>The stand-in feed from stubs/, with YIKOU_UPDATE_URL pointed at it.</summary>
    sealed class Feed : IDisposable
    {
        readonly Process _server;

        Feed(Process server) => _server = server;

        public static Feed Start(string version)
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "update_feed.py"))) root = Path.GetDirectoryName(root)!;
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            foreach (var argument in new[] { Path.Combine(root, "stubs", "update_feed.py"), "0", version, "https://example.invalid/yikou" })
                start.ArgumentList.Add(argument);
            var server = Process.Start(start)!;
            Environment.SetEnvironmentVariable("YIKOU_UPDATE_URL", $"http://127.0.0.1:{server.StandardOutput.ReadLine()}/");
            return new Feed(server);
        }

        public void Dispose() => _server.Kill();
    }
}
