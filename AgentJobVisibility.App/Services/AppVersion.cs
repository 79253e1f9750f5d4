using System.Reflection;

namespace AgentJobVisibility.App.Services;

public static class AppVersion
{
    /// <summary>
    /// Reads the product version from the informational version attribute, without any
    /// source-link metadata, and falls back to the assembly version when it is absent.
    /// </summary>
    private static string Read()
    {
        var asm = typeof(AppVersion).Assembly;
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0];   // strip source-link metadata
        if (!string.IsNullOrWhiteSpace(informational))
            return informational;
        var version = asm.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Computed once when the type is initialized, and every later read returns that cached string.
    /// </summary>
    public static string Current { get; } = Read();

    /// <summary>
    /// The copyright string compiled into the assembly.
    /// An empty string if the attribute is absent.
    /// </summary>
    public static string Copyright =>
        typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
}
