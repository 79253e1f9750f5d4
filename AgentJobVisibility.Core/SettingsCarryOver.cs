namespace AgentJobVisibility.Core;

/// <summary>
/// Copies the pre-release folder's <see cref="FileName"/> into the unified folder at the first launch
/// that finds the unified folder absent. A copy, not a move: the pre-release folder stays intact.
/// </summary>
public static class SettingsCarryOver
{
    public const string FileName = "settings.json";

    /// <param name="overrideFolder">an explicitly given data folder; <c>null</c> or empty when absent</param>
    /// <param name="folder">the unified folder</param>
    /// <param name="preReleaseFolder">the pre-release folder that may hold <see cref="FileName"/></param>
    /// <param name="carriedOver">true when this call created <paramref name="folder"/>'s settings file</param>
    /// <returns>the override when one was given; otherwise <paramref name="folder"/></returns>
    /// <remarks>An override folder is left untouched. Any failure — permissions, a locked file, a
    /// concurrent first launch — is swallowed, and a file already in place is never replaced.</remarks>
    public static string ResolveFolder(
        string? overrideFolder, string folder, string preReleaseFolder, out bool carriedOver)
    {
        carriedOver = false;
        if (!string.IsNullOrEmpty(overrideFolder))
        {
            return overrideFolder;
        }
        carriedOver = CopyOnce(folder, preReleaseFolder);
        return folder;
    }

    /// <returns>true when this call created <paramref name="folder"/>'s settings file</returns>
    public static bool CopyOnce(string folder, string preReleaseFolder)
    {
        string? tmp = null;
        try
        {
            // An existing unified folder, even an empty one, counts as already set up, so no copy
            // happens.
            if (Directory.Exists(folder))
            {
                return false;
            }
            string source = Path.Combine(preReleaseFolder, FileName);
            if (!File.Exists(source))
            {
                return false;
            }
            // Once this folder exists, later launches skip the copy, whatever happens below.
            Directory.CreateDirectory(folder);
            // A unique temp name keeps concurrent first launches from writing the same file.
            tmp = Path.Combine(folder, FileName + "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.Copy(source, tmp);
            // Move without overwrite throws if a settings file already exists, so it is never
            // replaced and the temp copy is removed below.
            File.Move(tmp, Path.Combine(folder, FileName));
            return true;
        }
        catch
        {
            // A failed cleanup is ignored; the result stays false.
            try
            {
                if (tmp is not null)
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
