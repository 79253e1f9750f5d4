using System.IO;
using System.Reflection;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// The licence and third-party notice texts shown under Help: About.
///
/// They are read from the embedded manifest resource whose name ends in the
/// file name; failing that, from the file beside the executable.
/// </summary>
public static class LegalTexts
{
    #region Declarations

    public const string EulaFileName = "EULA.md";
    public const string NoticesFileName = "THIRD-PARTY-NOTICES.txt";

    #endregion

    #region Text

    /// <summary>
    /// The text is read again on every access; nothing is cached.
    /// </summary>
    public static string Eula => Load(EulaFileName);

    public static string ThirdPartyNotices => Load(NoticesFileName);

    private static string Load(string fileName)
    {
        var assembly = typeof(LegalTexts).Assembly;

        // Manifest resource names carry a namespace prefix, hence the suffix match. The first
        // match wins, ignoring case.
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        if (resource is not null)
        {
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is not null)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }

        var beside = Path.Combine(AppContext.BaseDirectory, fileName);
        // If there is neither a resource nor a file, a message is returned in place of the text.
        return File.Exists(beside)
            ? File.ReadAllText(beside)
            : fileName + " is not available in this installation. " +
              "See https://www.vendor.example/job-timeline.";
    }

    #endregion
}
