using System.Globalization;
using System.IO;
using System.Text.Json;
using AgentJobVisibility.App.Models;

namespace AgentJobVisibility.App.Services;

/// <summary>Reads and writes <c>settings.json</c> in %APPDATA%\JobTimeline.</summary>
public static class SettingsStore
{
    /// <summary>
    /// The folder the pre-release builds kept their settings in, under the old name.
    /// Settings found there are carried over to the current folder the first time, so
    /// that the servers in it are not lost.
    /// </summary>
    internal static string PreReleaseFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AgentJobVisibility");

    /// <summary>True when the settings folder is overridden with AJV_SETTINGS_FOLDER.</summary>
    public static bool IsOverridden { get; } =
        Environment.GetEnvironmentVariable("AJV_SETTINGS_FOLDER") is { Length: > 0 };

    /// <summary>
    /// The folder the settings file lives in
    /// (<c>%APPDATA%\JobTimeline</c>, or the path in AJV_SETTINGS_FOLDER).
    /// </summary>
    public static string Folder { get; } = ResolveFolder();

    private static string ResolveFolder()
    {
        // copied is true only when settings were carried over from the pre-release folder; it is
        // logged and nothing more.
        var resolved = AgentJobVisibility.Core.SettingsCarryOver.ResolveFolder(
            Environment.GetEnvironmentVariable("AJV_SETTINGS_FOLDER"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JobTimeline"),
            PreReleaseFolder,
            out var copied);
        if (copied)
            DebugLog.Write("settings: copied from the folder of a pre-release build");
        return resolved;
    }

    /// <summary>The settings file.</summary>
    public static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// The version written before the last change. It is a file of its own rather than a
    /// matter of trying the writing again, so the previous version survives whatever
    /// happens to the main file — including the main file being deleted by mistake while
    /// this copy is open.
    /// </summary>
    public static string BackupPath => FilePath + ".bak";

    /// <summary>
    /// What went wrong the last time the file was loaded, in plain language, or null when
    /// it was read.
    /// </summary>
    public static string? LoadWarning { get; private set; }

    /// <summary>
    /// What went wrong the last time the file was saved, in plain language, or null when
    /// the last save went through. Held for the main window to tell the user about,
    /// because a change that cannot be saved would otherwise disappear without a word.
    /// </summary>
    public static string? SaveWarning { get; private set; }

    public static AppSettings Load()
    {
        // Cleared at each load, so a warning from an earlier load is not shown again.
        LoadWarning = null;
        try
        {
            return ReadOrRecover();
        }
        finally
        {
            // However the file was opened, its state now is the one whose changes this
            // copy agrees to write back.
            _fileAsKnown = Stamp();
        }
    }

    private static AppSettings ReadOrRecover()
    {
        // Neither the file nor the previous version exists: this is a first start, and saving
        // stays on.
        if (!File.Exists(FilePath))
        {
            if (!File.Exists(BackupPath))
                return new AppSettings();
            // The file is gone but the version saved just before it is there, so the
            // loss is one change rather than everything.
            var recovered = RestorePrevious(out var noteNotOpened);
            if (recovered != null)
            {
                LoadWarning = "The settings file was missing. The version saved before it is used, so the last change may be missing.";
                DebugLog.Write("settings: missing, the previous version was used");
                return recovered;
            }
            if (noteNotOpened != null)
            {
                // The fallback exists but cannot be opened, and without one the start-up
                // would start empty and then save the empty result into the file that was
                // never replaced, erasing the copy for good. Start empty, but do not save.
                LoadWarning = "The settings file was missing and the version saved before it could not be opened (" + noteNotOpened +
                    "). The tool starts empty, and to keep that version intact nothing is saved in this session. Close the tool, make sure nothing else has " +
                    Path.GetFileName(BackupPath) + " open, and start it again.";
                DebugLog.Write("settings: missing, and the previous version could not be opened; saving is off for this session");
            }
            // When the previous version could not be opened, RestorePrevious has already turned
            // saving off.
            return new AppSettings();
        }
        var (settings, note, damaged) = Read(FilePath);
        if (settings != null)
            return settings;
        // Not damaged means the three attempts in Read ended in I/O errors.
        if (!damaged)
        {
            // It could not be opened rather than being read as damaged: the file is out
            // of use either way, but it must not be replaced next to a file that exists.
            _keepFileAsItIs = true;
            LoadWarning = "The settings file could not be opened (" + note + "). The tool starts empty, and to keep the file intact nothing is saved in this session. Close the tool, make sure nothing else has " +
                Path.GetFileName(FilePath) + " open, and start it again.";
            DebugLog.Write("settings: could not be opened; saving is off for this session");
            return new AppSettings();
        }
        // The file is damaged. It is moved aside rather than deleted, so that nothing is
        // destroyed for good and the bytes remain for whoever needs them. Moving it also
        // frees the name, so the earlier version can be put back whole instead of saving
        // a blank database over the only copy.
        var kept = FilePath + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // The kept name ends in the local time to the second (yyyyMMddHHmmss). A second damaged
        // file within the same second replaces the first.
        try
        {
            File.Move(FilePath, kept, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            kept = FilePath;   // the recovery below still has to be told which file is in the way
        }
        // If the move failed, the main file is still there, and RestorePrevious then uses the
        // previous version without copying it over the file.
        var recoveredFromDamage = RestorePrevious(out var noteNotOpenedAfterDamage);
        if (recoveredFromDamage != null)
        {
            LoadWarning = "The settings file was damaged (" + note + "). The version saved before it is used, so the last change may be missing. The damaged file was kept as " +
                Path.GetFileName(kept) + ".";
            DebugLog.Write("settings: damaged, the previous version was used");
            return recoveredFromDamage;
        }
        if (noteNotOpenedAfterDamage != null)
        {
            // A previous version exists but cannot be opened. Give up this session for the
            // settings rather than start from an empty list and save it over the only copy:
            // a full disk or a virus scanner can lock a file and clear by the next launch.
            LoadWarning = "The settings file was damaged (" + note + ") and the version saved before it could not be opened (" + noteNotOpenedAfterDamage +
                "). The tool starts empty, and to keep that version intact nothing is saved in this session. The damaged file was kept as " +
                Path.GetFileName(kept) + ". Close the tool, make sure nothing else has " + Path.GetFileName(BackupPath) +
                " open, and start it again.";
            DebugLog.Write("settings: damaged, and the previous version could not be opened; saving is off for this session");
            return new AppSettings();
        }
        LoadWarning = "The settings file was damaged (" + note + ") and there is no earlier version, so the tool starts empty. The damaged file was kept as " +
            Path.GetFileName(kept) + " in the settings folder.";
        DebugLog.Write("settings: damaged and no previous version; started empty");
        return new AppSettings();
    }

    /// <summary>
    /// The version written before the last change, or null when there is none to be
    /// read. The main file is rewritten from it when it can be (never replacing a main
    /// file that exists) so that the fallback is used less than once. notOpened is set
    /// only when a fallback exists but could not be opened, which is not the same as
    /// there being none: the caller must not then save an empty list on top of it.
    /// </summary>
    private static AppSettings? RestorePrevious(out string? notOpened)
    {
        // A missing previous version and a damaged one both leave notOpened null, because neither
        // holds anything to protect.
        notOpened = null;
        if (!File.Exists(BackupPath))
            return null;
        var (settings, note, damaged) = Read(BackupPath);
        if (settings == null)
        {
            if (!damaged)
            {
                _keepFileAsItIs = true;
                notOpened = note;
            }
            return null;
        }
        try
        {
            // File.Copy without overwrite also throws if another copy created the file in the
            // meantime; that is caught below.
            if (!File.Exists(FilePath))
                File.Copy(BackupPath, FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The fallback can still be used; the next save puts the file back.
        }
        return settings;
    }

    /// <summary>
    /// The settings in a file and why it could not be, when it cannot. damaged is what
    /// separates the two: a file that was opened but is not valid settings gets moved out
    /// of the way and replaced, while one that is merely in use (SharePoint syncing it
    /// right now, another copy of the tool) is left as it is, because "damaged" would
    /// otherwise move and discard it.
    /// </summary>
    private static (AppSettings? settings, string? note, bool damaged) Read(string path)
    {
        // Up to three reads, 200 ms apart, and only for I/O errors; damaged JSON returns at once.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var text = File.ReadAllText(path);
                var settings = JsonSerializer.Deserialize<AppSettings>(text, JsonDefaults.Options);
                // A file holding JSON null is read as null and counted as damaged.
                return settings == null
                    ? (null, "it is empty", true)
                    : (settings, null, false);
            }
            catch (JsonException ex)
            {
                return (null, ex.Message, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // SharePoint locks the file while syncing it; nothing must fail because of that.
                if (attempt >= 3)
                    return (null, ex.Message, false);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Serializes saves within this process. Other processes are told apart by the file's stamp.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Once set, it stays set for the life of the process, and every later Save returns without
    /// writing.
    /// </summary>
    private static bool _keepFileAsItIs;

    /// <summary>
    /// Where the file was last known to be — what was left in it by this copy's own last
    /// write, or what Load() saw — as exact as the file system, which is what being known
    /// for that copy needs (a time to the tick and a length); null when this copy has no
    /// record of the kind.
    /// </summary>
    private static (DateTime WriteTimeUtc, long Length)? _fileAsKnown;

    /// <summary>
    /// Whether the file is, as this file system reports it, the one last known to hold
    /// the same state: the same length, and either the same last-write time or one that
    /// has merely been rounded to two seconds. The latter is how a file system writes the
    /// times it is asked to keep with more precision than it holds internally: when
    /// another copy wrote the file itself, the stamp this program gets back differs from
    /// the stamp that copy got back, although nothing unseen happened to the file.
    /// </summary>
    private static bool IsAsKnown((DateTime WriteTimeUtc, long Length) onDisk)
    {
        // With no stamp on record the file is never as known, so a file that appeared after Load
        // saw none is not overwritten.
        if (_fileAsKnown is not (var known, var length) || length != onDisk.Length)
            return false;
        var difference = (known - onDisk.WriteTimeUtc).Duration();
        // Two seconds either way: a known write at 12.37 s against 12.00 s on disk, with the same
        // length, still counts as this copy's own.
        return difference <= TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// The file system's stamp for the settings file, or null when there is no file to
    /// stamp: this is how a change made by another copy of the tool while this one is
    /// open is told apart from this copy's own saves.
    /// </summary>
    private static (DateTime WriteTimeUtc, long Length)? Stamp()
    {
        try
        {
            var info = new FileInfo(FilePath);
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A second copy of the tool may be writing the same file right now, so nothing may
    /// ever be written into the middle of the file itself — a copy read in the same
    /// instant would then find it damaged and discard it. The new version is finished
    /// under its own name and put in place in one step; the version it replaces is moved
    /// to the <c>.bak</c> copy, which is what keeps the previous version available.
    /// </summary>
    /// <param name="settings">What to write.</param>
    public static void Save(AppSettings settings)
    {
        if (_keepFileAsItIs)
            return;
        // Every failure below becomes SaveWarning rather than an exception. _keepFileAsItIs is not
        // set, so the next change tries again.
        try
        {
            lock (Gate)
            {
                // Refused when the file has changed since this copy knows about it, so
                // that two open copies cannot traffic control back and forth and throw
                // each other's servers away, and so that a copy that lost the file cannot
                // save an empty list on top of one it never really had.
                if (Stamp() is var onDisk && onDisk is not null && !IsAsKnown(onDisk.Value))
                {
                    _keepFileAsItIs = true;
                    SaveWarning = "Another copy of the tool changed the settings while this one was open. To keep those changes, this copy saves nothing more: what is changed here from now on (servers, groups, settings) is lost when it closes. Close this copy and go on in the other one, or start the tool again.";
                    DebugLog.Write("settings: changed by another copy of the tool; saving is off for this session");
                    return;
                }
                Directory.CreateDirectory(Folder);
                // The process id keeps the temporary files of two copies apart.
                var temp = FilePath + "." + Environment.ProcessId + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonDefaults.Options));
                    if (!File.Exists(FilePath))
                    {
                        // There is no earlier version to keep, so this is a plain move. Move
                        // without overwrite throws if another copy created the file in the
                        // meantime, and that ends in SaveWarning.
                        File.Move(temp, FilePath);
                    }
                    else
                    {
                        try
                        {
                            // Copied under its old name, so the copy and the new version
                            // take up no more space on the drive than two versions do.
                            File.Replace(temp, FilePath, BackupPath, ignoreMetadataErrors: true);
                        }
                        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
                        {
                            // A network drive that refuses the rename exchange the named streams.
                            File.Copy(FilePath, BackupPath, overwrite: true);
                            // The previous version reaches the .bak copy before the main file is
                            // replaced, so it survives a failed move.
                            File.Move(temp, FilePath, overwrite: true);
                        }
                    }
                    // Cleared only once the new version is in place.
                    SaveWarning = null;
                }
                finally
                {
                    // Taken even after a failed write, so the next save compares against the file
                    // as it is now, not as it was before this attempt.
                    _fileAsKnown = Stamp();
                    // After a successful move the temporary file is gone; File.Delete ignores a
                    // missing file.
                    try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        catch (Exception ex)
        {
            // Losing a setting is better than a crash on close, but the user is told.
            SaveWarning = $"The settings could not be saved: {ex.Message} The tool tries again at the next change; until a save goes through, what was changed here is lost when it closes.";
        }
    }
}
