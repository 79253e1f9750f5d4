using System.Text.Json;

namespace AgentJobVisibility.Core.Licensing;

public sealed class LicenseStore(string? path = null)
{
    public static string DefaultPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JobTimeline", "license.json");

    /// <summary>
    /// A null path falls back to the per-user application data location.
    /// </summary>
    public string Path { get; } = path ?? DefaultPath;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Reads the file: a new state when there is none, one marked unreadable when it cannot be
    /// parsed or read. The file is left as it is.
    /// </summary>
    public LicenseState Load()
    {
        // A missing file is a fresh state, distinct from an unreadable one.
        if (!File.Exists(Path)) return new LicenseState();

        // the file may be held by a save for a moment, so retry before giving up
        string text;
        // Up to three reads: the first two IOExceptions wait 100 ms and retry, and the third, or
        // any UnauthorizedAccessException at once, returns an unreadable state.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                text = File.ReadAllText(Path);
                break;
            }
            catch (IOException) when (attempt < 2)
            {
                Thread.Sleep(100);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new LicenseState { Unreadable = true };
            }
        }

        try
        {
            // A file holding only the JSON literal null deserializes to null and is treated as
            // unreadable.
            return JsonSerializer.Deserialize<LicenseState>(text, Json) ?? new LicenseState { Unreadable = true };
        }
        catch (JsonException)
        {
            return new LicenseState { Unreadable = true };
        }
    }

    public void Save(LicenseState state)
    {
        // Empty for a bare file name, in which case no folder is created and the file goes in the
        // working directory.
        string dir = System.IO.Path.GetDirectoryName(Path)!;
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string text = JsonSerializer.Serialize(state, Json);
        string tmp = Path + ".tmp";
        // Writing the temp first means a failure here leaves the existing license file untouched;
        // the exception reaches the caller.
        File.WriteAllText(tmp, text);

        // the replace may be blocked for a moment, so retry before falling back
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                File.Move(tmp, Path, overwrite: true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(100);
            }
        }

        // The fallback writes the target directly; any exception from it reaches the caller, and
        // the temp file remains.
        File.WriteAllText(Path, text);
        try
        {
            File.Delete(tmp);
        }
        catch
        {
            // leftover temp is harmless, next save rewrites it
        }
    }

    public bool Exists => File.Exists(Path);
}
