using System.Collections.Concurrent;

namespace AgentJobVisibility.Core.Msdb;

/// <summary>
/// Loads the .sql files that ship with the module from embedded resources.
/// </summary>
public static class SqlScripts
{
    private const string ResourcePrefix = "AgentJobVisibility.Sql.";
    private static readonly ConcurrentDictionary<string, string> Cache = new();

    /// <summary>
    /// Cached per file name, so each resource is read once. Get("x.sql") reads the resource
    /// "AgentJobVisibility.Sql.x.sql". A missing resource throws and caches nothing, so a later
    /// call tries again.
    /// </summary>
    public static string Get(string fileName) => Cache.GetOrAdd(fileName, name =>
    {
        var resource = ResourcePrefix + name;
        using var stream = typeof(SqlScripts).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Embedded query {name} not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    /// <summary>
    /// Every identifier that appears in the embedded queries, with parameter prefixes stripped.
    /// </summary>
    public static IReadOnlySet<string> Identifiers => IdentifierSet.Value;

    private static readonly Lazy<HashSet<string>> IdentifierSet = new(() =>
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in typeof(SqlScripts).Assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
            // Stripping the prefix lets Get rebuild the same resource name and share its cache.
            var text = Get(resource[ResourcePrefix.Length..]);
            foreach (System.Text.RegularExpressions.Match word in
                System.Text.RegularExpressions.Regex.Matches(text, @"@{0,2}[A-Za-z_][A-Za-z0-9_]*"))
                set.Add(word.Value.TrimStart('@'));
        }
        return set;
    });

    /// <summary>
    /// Re-point the queries at another database by replacing their msdb qualifier.
    /// </summary>
    public static string ForSource(string fileName, JobSource source)
    {
        var text = Get(fileName);
        // Only the exact lowercase text "msdb." is rewritten. When the target is msdb in any
        // casing, the text is returned as is.
        return source.QueryDatabase.Equals("msdb", StringComparison.OrdinalIgnoreCase)
            ? text
            : text.Replace("msdb.", $"{QuoteName(source.QueryDatabase)}.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Brackets the name and doubles any closing bracket, so "a]b" becomes "[a]]b]".
    /// </summary>
    public static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";
}
