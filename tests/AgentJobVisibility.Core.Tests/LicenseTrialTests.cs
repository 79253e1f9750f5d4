/*
 * Starts and reloads a trial through LicenseManager over a LicenseStore file in a temporary
 * folder. It checks that the trial begins only once, ends in a three-server limit, and that an
 * edited or unreadable file is treated as tampered. Each Manager call builds a fresh manager over
 * the same file, much as a new start of the app would, and an optional clock moves time forward.
 */
using AgentJobVisibility.Core.Licensing;

namespace AgentJobVisibility.Core.Tests;

/// <summary>The trial as the app starts it: a <see cref="LicenseManager"/> over a <see cref="LicenseStore"/>.</summary>
public sealed class LicenseTrialTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ajv-license-").FullName;
    private string FilePath => Path.Combine(_folder, "license.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private LicenseManager Manager(Func<DateTime>? utcNow = null) =>
        new(new LicenseStore(FilePath), new LicenseClient("http://127.0.0.1:9"), "1.0.0", utcNow);

    [Fact]
    public void First_start_begins_the_trial_and_a_second_start_keeps_it()
    {
        var first = Manager();
        // EnsureTrial returns true only when it begins the trial. While the trial runs there is no
        // server limit.
        Assert.True(first.EnsureTrial());
        Assert.Equal(LicenseStatus.Trial, first.Status);
        Assert.Null(first.ServerLimit);

        var second = Manager();
        // The second start finds the stored trial, keeps its key and returns false.
        Assert.False(second.EnsureTrial());
        Assert.Equal(first.State.TrialKey, second.State.TrialKey);
        Assert.Equal(LicenseStatus.Trial, second.Status);
    }

    [Fact]
    public void A_trial_past_its_end_limits_to_three_servers()
    {
        Manager().EnsureTrial();
        var later = Manager(() => DateTime.UtcNow.AddDays(LicenseConstants.TrialDays + 1));
        Assert.False(later.EnsureTrial());
        Assert.Equal(LicenseStatus.TrialExpired, later.Status);
        Assert.Equal(3, later.ServerLimit);
    }

    [Fact]
    public void An_altered_trial_reads_as_tampered()
    {
        Manager().EnsureTrial();
        var text = File.ReadAllText(FilePath);
        var state = System.Text.Json.JsonSerializer.Deserialize<LicenseState>(text)!;
        // Pushing the expiry out by a year through a JSON round trip changes the stored trial
        // without damaging the file. The manager then reads it as tampered, with the three-server
        // limit.
        state.TrialExpiresUtc = state.TrialExpiresUtc!.Value.AddDays(365);
        File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(state));

        var manager = Manager();
        Assert.False(manager.EnsureTrial());
        Assert.Equal(LicenseStatus.Tampered, manager.Status);
        Assert.Equal(3, manager.ServerLimit);
    }

    [Fact]
    public void A_damaged_file_loads_as_unreadable_and_is_not_written_over()
    {
        // A file that is not JSON loads with Unreadable set. EnsureTrial neither starts a new
        // trial nor writes, so the damaged text is still on disk afterwards.
        File.WriteAllText(FilePath, "{ not json");

        var manager = Manager();
        Assert.True(manager.State.Unreadable);
        Assert.False(manager.EnsureTrial());
        Assert.Equal(LicenseStatus.Tampered, manager.Status);
        Assert.Equal("{ not json", File.ReadAllText(FilePath));
    }
}
