using System.IO;
using System.Text.Json;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// The local archive of one scope's finished runs, kept in a file so the history reaches back
/// further than msdb keeps it. One file per scope, merged on every full read.
/// </summary>
internal sealed class HistoryArchive
{
    /// <summary>The longest window the settings allow; older runs can never be shown.</summary>
    private const int KeepDays = 3650;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _path;
    /// <summary>
    /// One entry per run, keyed by source, job and start time in ticks; a later run with the same
    /// key replaces the earlier one.
    /// </summary>
    private Dictionary<(string Source, Guid JobId, long Start), ArchivedRun> _runs = new();

    public HistoryArchive(string folder, string fileName)
    {
        // Invalid file-name characters and ':' become '_', so a name such as "host:1433" gives the
        // file "host_1433.json".
        var safe = string.Concat(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c));
        _path = Path.Combine(folder, safe + ".json");
    }

    /// <summary>Set when the file could not be read; it is then started anew.</summary>
    public string? LoadWarning { get; private set; }

    /// <summary>Runs <paramref name="work"/> while holding the file's lock, which other instances wait for.</summary>
    public async Task<T> WithLockAsync<T>(Func<Task<T>> work)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        FileStream? held = null;
        while (held is null)
        {
            try
            {
                // FileShare.None makes a second open, in this process or another, throw
                // IOException until the holder lets go, and DeleteOnClose then removes the lock
                // file. Once the 30 seconds are up, the exception is no longer caught and reaches
                // the caller.
                held = new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }
        // The lock is held across every await in work and is released whether work succeeds or
        // throws.
        await using (held)
            return await work();
    }

    public void Load()
    {
        // Cleared first, so a missing or damaged file leaves an empty archive rather than the
        // previous contents.
        _runs = new();
        if (!File.Exists(_path)) return;
        try
        {
            foreach (var run in JsonSerializer.Deserialize<List<ArchivedRun>>(File.ReadAllText(_path), Json) ?? [])
                _runs[(run.Source, run.JobId, run.Start.Ticks)] = run;
        }
        catch (JsonException)
        {
            // Only damaged JSON is forgiven; I/O errors reach the caller. The damaged file is
            // overwritten at the next Save.
            LoadWarning = $"The local history archive {Path.GetFileName(_path)} was damaged and has been started again.";
        }
    }

    /// <summary>Takes in the finished live runs; a live run replaces the archived copy of the same run.</summary>
    public void Merge(List<JobRun> scopeRuns)
    {
        // Running runs have no final duration or outcome yet, and runs taken from the archive are
        // already held.
        foreach (var run in scopeRuns)
            if (!run.FromArchive && run.Outcome != RunOutcome.Running)
                _runs[(run.SourceDatabase, run.JobId, run.Start.Ticks)] = new ArchivedRun(run.SourceDatabase, run.JobId, run.JobName,
                    run.InstanceId, run.Start, run.Duration, run.Outcome, run.Message, run.ExecutedOn);
    }

    public void Save(DateTime serverNow)
    {
        // The cut-off is measured from serverNow, not from the local clock.
        var keep = _runs.Values.Where(r => r.Start >= serverNow.AddDays(-KeepDays)).OrderBy(r => r.Start).ToList();
        var tmp = _path + ".tmp";
        // Written under a temporary name and then moved over the file, so a reader never finds it
        // half written.
        File.WriteAllText(tmp, JsonSerializer.Serialize(keep, Json));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>The live runs, plus the archived runs the server no longer holds, from the window on.</summary>
    public List<JobRun> Combine(List<JobRun> scopeRuns, IReadOnlyDictionary<JobKey, AgentJob> jobsByKey, string scope, DateTime? window)
    {
        var combined = new List<JobRun>(scopeRuns);
        var live = scopeRuns.Select(r => (r.SourceDatabase, r.JobId, r.Start.Ticks)).ToHashSet();
        foreach (var (key, a) in _runs)
        {
            // A run the server still holds is taken from the server. A null window takes every
            // archived run.
            if (live.Contains(key) || a.Start < (window ?? DateTime.MinValue)) continue;
            // The job's current name is preferred; the archived name is used for jobs the scope no
            // longer lists.
            combined.Add(new JobRun
            {
                Server = scope,
                SourceDatabase = a.Source,
                JobId = a.JobId,
                JobName = jobsByKey.TryGetValue(new JobKey(scope, a.Source, a.JobId), out var job) ? job.Name : a.JobName,
                InstanceId = a.InstanceId,
                Start = a.Start,
                Duration = a.Duration,
                Outcome = a.Outcome,
                Message = a.Message,
                ExecutedOn = a.ExecutedOn,
                FromArchive = true,
            });
        }
        return combined;
    }

    /// <summary>
    /// With the archive fresh, the scope's archive-only runs are taken from those in memory
    /// rather than read again. Returns how many were added.
    /// </summary>
    public static int CarryArchiveOnly(List<JobRun> combined, List<JobRun> scopeRuns, IReadOnlyList<JobRun> inMemory, string scope)
    {
        // Matched on the DateTime rather than on ticks. DateTime equality compares ticks, so this
        // finds the same runs as the archive's key.
        var live = scopeRuns.Select(r => (r.SourceDatabase, r.JobId, r.Start)).ToHashSet();
        var carried = inMemory.Where(r => r.FromArchive && r.Server.Equals(scope, StringComparison.OrdinalIgnoreCase)
                                          && !live.Contains((r.SourceDatabase, r.JobId, r.Start))).ToList();
        combined.AddRange(carried);
        return carried.Count;
    }

    private sealed record ArchivedRun(string Source, Guid JobId, string JobName, long InstanceId, DateTime Start,
        TimeSpan Duration, RunOutcome Outcome, string Message, string ExecutedOn);
}
