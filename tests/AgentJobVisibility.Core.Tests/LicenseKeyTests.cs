/*
 * Applies licence keys through a LicenseManager whose LicenseClient talks to a local licence
 * server, covering refused, malformed and unreachable cases. Each test starts from a trial already
 * past its end, so the three-server limit shows whenever no key holds. The server counts its
 * requests, which shows whether a key was sent at all.
 */
using AgentJobVisibility.Core.Licensing;
using LicenseServerStandIn;

namespace AgentJobVisibility.Core.Tests;

/// <summary>Key validation through <see cref="LicenseClient"/> against the licence server stand-in.</summary>
public sealed class LicenseKeyTests : IDisposable
{
    private const string Key = "12345678-1234-1234-1234-123456789abc";
    private readonly string _folder = Directory.CreateTempSubdirectory("ajv-key-").FullName;
    private readonly LicenseServer _server = new LicenseServer(0).Start();
    /// <summary>
    /// This is a field rather than a local so that the clock the manager reads can be moved on
    /// after the manager is built.
    /// </summary>
    private DateTime _now = DateTime.UtcNow;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>A manager whose trial has ended, as the app builds it.</summary>
    private LicenseManager ExpiredTrial(string serviceUrl)
    {
        var store = new LicenseStore(Path.Combine(_folder, "license.json"));
        // The first manager uses the real clock to write a trial into the store. The second reads
        // the same store with a clock set past the trial's length.
        new LicenseManager(store, new LicenseClient(serviceUrl), "1.0.0").EnsureTrial();
        _now = DateTime.UtcNow.AddDays(LicenseConstants.TrialDays + 1);
        return new LicenseManager(store, new LicenseClient(serviceUrl), "1.0.0", () => _now);
    }

    [Fact]
    public async Task A_refused_key_is_invalid_with_the_servers_message_and_keeps_the_limit()
    {
        var manager = ExpiredTrial(_server.ServiceUrl);

        Assert.Equal(LicenseStatus.Invalid, await manager.ApplyKeyAsync(Key));
        Assert.Contains($"is not valid for {LicenseConstants.ProductName} 1.0.0 on ", manager.State.Message);
        Assert.Equal(3, manager.ServerLimit);
        // The refusal came from exactly one request, and the limit stays at three.
        Assert.Equal(1, _server.Requests);
    }

    [Fact]
    public async Task A_malformed_key_is_refused_before_the_server_is_asked()
    {
        var manager = ExpiredTrial(_server.ServiceUrl);

        // The bad format is rejected with an exception before any request is made, and no key is
        // stored.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.ApplyKeyAsync("not-a-key"));
        Assert.Null(manager.State.LicenseKey);
        Assert.Equal(0, _server.Requests);
    }

    [Fact]
    public async Task An_unreachable_server_leaves_the_key_unverified_for_its_grace_days_only()
    {
        var url = _server.ServiceUrl;
        // Disposing the server first leaves its address with nothing answering.
        _server.Dispose();
        var manager = ExpiredTrial(url);

        Assert.Equal(LicenseStatus.Unverified, await manager.ApplyKeyAsync(Key));
        Assert.StartsWith("License service not reachable", manager.State.Message);
        // There is no limit while the key is unverified. Once the grace days pass, the key reads
        // as invalid and the three-server limit returns.
        Assert.Null(manager.ServerLimit);

        _now = _now.AddDays(LicenseConstants.UnverifiedGraceDays + 1);
        Assert.Equal(LicenseStatus.Invalid, manager.Status);
        Assert.Equal(3, manager.ServerLimit);
    }
}
