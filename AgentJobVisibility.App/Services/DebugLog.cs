using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// A rolling log of what the app is doing, kept in memory so that a diagnostics
/// report can carry its own history.
///
/// Lines are always kept in memory. They are also appended to a file when
/// JOBTIMELINE_DEBUG=1 or AJV_DEBUG=1 is set in the environment; that is read
/// once at start-up.
///
/// Routine lines go to their own, smaller buffer: a line whose shape (the text
/// with the named servers masked and digits removed) repeats the last one for
/// the same server, and every line of a long run of the same shape.
/// </summary>
public static class DebugLog
{
    #region Declarations

    private const int Capacity = 400;
    private const int RoutineCapacity = 200;
    private const int RunShown = 10;

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object Gate = new();
    private static readonly Queue<(long Number, string Line)> Lines = new();
    private static readonly Queue<(long Number, string Line)> Routine = new();

    private static readonly Dictionary<string, string> LastShape =
        new(StringComparer.OrdinalIgnoreCase);

    private static string? _runShape;
    private static int _runLength;
    private static readonly HashSet<string> Servers = new(StringComparer.Ordinal);
    private static long _number;

    /// <summary>Whether lines are also written to the file; read once at start-up.</summary>
    public static bool Enabled { get; } =
        Environment.GetEnvironmentVariable("JOBTIMELINE_DEBUG") == "1"
        || Environment.GetEnvironmentVariable("AJV_DEBUG") == "1";

    /// <summary>Where the log file goes: the temp folder.</summary>
    public static string FilePath { get; } =
        Path.Combine(Path.GetTempPath(), "jobtimeline-debug.log");

    #endregion

    #region Writing

    /// <summary>
    /// Records one event. The servers named are remembered, and masked out of the
    /// message when its shape is compared with the last one for the first server.
    /// </summary>
    public static void Write(string message, params string[] servers)
    {
        // The timestamp is taken before the lock, so two threads can store lines in the opposite
        // order to their times. The report orders by sequence number, not by time.
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} +{Clock.Elapsed.TotalSeconds,9:0.000}s  " +
            $"[{Environment.CurrentManagedThreadId}] {message}");
        lock (Gate)
        {
            string? firstServer = null;
            foreach (var server in servers)
            {
                if (!string.IsNullOrWhiteSpace(server))
                {
                    // Blank names are skipped and names are stored trimmed. The set compares
                    // case-sensitively, while LastShape ignores case.
                    Servers.Add(server.Trim());
                    firstServer ??= server.Trim();
                }
            }

            var shape = message;
            foreach (var server in servers)
            {
                if (!string.IsNullOrWhiteSpace(server))
                    shape = shape.Replace(server.Trim(), "*", StringComparison.OrdinalIgnoreCase);
            }
            // Digits are dropped so counts and timings don't split a shape. "polled * in 12 ms"
            // and "polled * in 7 ms" compare equal.
            shape = new string(shape.Where(c => !char.IsDigit(c)).ToArray());

            var repeated = false;
            if (firstServer is not null)
            {
                // A line counts as repeated only if it matches the last shape for its first
                // server. A server's first line, or a line naming no server, goes to the main
                // buffer unless the run rule below applies.
                repeated = LastShape.TryGetValue(firstServer, out var previous)
                    && previous == shape;
                LastShape[firstServer] = shape;
            }

            // A run of the same shape, whatever the server: after the first few
            // lines the rest of the run goes to the routine buffer.
            _runLength = shape == _runShape ? _runLength + 1 : 1;
            _runShape = shape;
            // With RunShown at 10, the 11th and later lines of a run are routine.
            if (_runLength > RunShown) repeated = true;

            var target = repeated ? Routine : Lines;
            // One sequence number spans both buffers, so ForReport can merge them back into write
            // order.
            target.Enqueue((++_number, line));
            while (target.Count > (repeated ? RoutineCapacity : Capacity)) target.Dequeue();

            // Lines are kept in memory whether or not file logging is on.
            if (!Enabled) return;

            // Appending inside the lock keeps lines from different threads whole, but a slow disk
            // holds up every writer.
            try { File.AppendAllText(FilePath, line + Environment.NewLine); }
            catch { /* a broken log file must not break the app */ }
        }
    }

    #endregion

    #region Reading

    /// <summary>The most recent lines, oldest first.</summary>
    public static IReadOnlyList<string> Recent()
        => ForReport(Capacity, RoutineCapacity);

    /// <summary>
    /// The most recent lines of both buffers, merged and oldest first. Used by the
    /// diagnostics report.
    /// </summary>
    public static IReadOnlyList<string> ForReport(int events = 200, int routine = 40)
    {
        lock (Gate)
        {
            var due = Lines.TakeLast(events)
                .Concat(Routine.TakeLast(routine))
                .OrderBy(l => l.Number);
            // A copied array is returned, so callers can enumerate it outside the lock.
            return due.Select(l => l.Line).ToArray();
        }
    }

    /// <summary>
    /// Every server any line was written about. Kept separately from the lines,
    /// so that it survives the buffers rolling over.
    /// </summary>
    public static IReadOnlyList<string> KnownServers()
    {
        lock (Gate) return Servers.ToArray();
    }

    #endregion
}
