using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace AgentJobVisibility.Core.Import;

/// <summary>What Management Studio has in <c>RegSrvr.xml</c>.</summary>
public sealed record RegisteredServersFile(
    IReadOnlyList<ImportedServer> Servers,
    IReadOnlyList<string> CentralManagementServers);

/// <summary>
/// Reads Management Studio's server lists (<c>RegSrvr.xml</c> / <c>RegSrvr_&lt;version&gt;.xml</c>).
///
/// A folder name exists only as a <c>ServerGroup</c> element that child groups and connections point at
/// by id.
/// </summary>
public static class SsmsRegisteredServers
{
    public const string Source = "SSMS registered servers";

    private const string DatabaseEngine = "DatabaseEngine";
    private const string LocalRoot = "DatabaseEngineServerGroup";
    private const string CentralRoot = "CentralManagementServerGroup";
    private const string RecentRoot = "MruSqlConnectionsGroup";

    /// <summary>
    /// The most recently written <c>RegSrvr*.xml</c> of the current and the older Management Studio
    /// folders, whatever its version.
    /// </summary>
    public static string? FindFile()
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrEmpty(roaming))
            return null;

        var candidates = new List<string>();
        var current = Path.Combine(roaming, "Microsoft", "SQL Server Management Studio");
        var legacy = Path.Combine(roaming, "Microsoft", "Microsoft SQL Server");
        try
        {
            if (Directory.Exists(current))
                candidates.AddRange(Directory.EnumerateFiles(current, "RegSrvr*.xml", SearchOption.TopDirectoryOnly));
            if (Directory.Exists(legacy))
                foreach (var version in Directory.EnumerateDirectories(legacy))
                {
                    var shell = Path.Combine(version, "Tools", "Shell");
                    if (Directory.Exists(shell))
                        candidates.AddRange(Directory.EnumerateFiles(shell, "RegSrvr*.xml", SearchOption.TopDirectoryOnly));
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return candidates.OrderByDescending(SafeWriteTime).FirstOrDefault();
    }

    private static DateTime SafeWriteTime(string path)
    {
        try {
                return File.GetLastWriteTimeUtc(path);
            } catch { return DateTime.MinValue; }
    }

    /// <summary>Never throws on our account: a missing or unreadable file is an empty file.</summary>
    public static RegisteredServersFile Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Parse(XDocument.Load(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            return new RegisteredServersFile(Array.Empty<ImportedServer>(), Array.Empty<string>());
        }
    }

    public static RegisteredServersFile Parse(XDocument document)
    {
        string Text(XElement e, string name) =>
            e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value.Trim() ?? "";

        // Every folder, by its alias: the parent tells whether it sits under "Local Server Groups" or
        // "Central Management Servers" when its own chain does not cross either root.
        var groups = new Dictionary<string, (string Name, string ParentAlias)>(StringComparer.Ordinal);
        // Fragments and files alike wrap everything in <document>.
        var connections = new List<(XElement Element, string ParentAlias)>();

        foreach (var item in from e in document.Descendants()
                             where e.Name.LocalName == "document"
                             select e)
        {
            var alias = item.Descendants().FirstOrDefault(e => e.Name.LocalName == "alias")?.Value.Trim() ?? "";
            var entry = item.Descendants().FirstOrDefault(e => e.Name.LocalName is "ServerGroup" or "RegisteredServer");
            if (entry is null)
                continue;
            if (entry.Name.LocalName == "ServerGroup")
                groups[alias] = (Text(entry, "Name"), ParentUri(entry));
            else
                connections.Add((entry, ParentUri(entry)));
        }

        // Fragments and single hand-made connections may not claim to be part of any document.
        if (connections.Count == 0)
            connections.AddRange(from e in document.Descendants()
                                 where e.Name.LocalName == "RegisteredServer"
                                 select (e, ParentUri(e)));

        // The folder chain, outermost first: the built-in roots are recognised by name — a folder may be
        // called anything, SSMS decides where a connection belongs by it.
        (List<string> Chain, string Root) ChainOf(string alias)
        {
            var chain = new List<string>();
            for (var depth = 0; depth < 64 && groups.TryGetValue(alias, out var group); depth++)
            {
                chain.Insert(0, group.Name);
                alias = group.ParentAlias;
            }
            return (chain, alias);
        }

        var resolved = connections
            .Select(c => (c.Element, Folders: ChainOf(c.ParentAlias), c.ParentAlias))
            .Select(s => (s.Element, s.Folders.Chain, Root: RootOf(s.ParentAlias, s.Folders)));

        var servers = new List<ImportedServer>();
        var central = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (element, chain, root) in resolved.ToList().OrderBy(s => s.Root.Equals(RecentRoot, StringComparison.OrdinalIgnoreCase) ? 1 : 0))
        {
            if (!Text(element, "ServerType").Equals(DatabaseEngine, StringComparison.OrdinalIgnoreCase))
                continue;
            var name = Text(element, "ServerName");
            if (name.Length == 0)
                continue;
            if (root.Equals(CentralRoot, StringComparison.OrdinalIgnoreCase))
            {
                if (!central.Contains(name, StringComparer.OrdinalIgnoreCase))
                    central.Add(name);
                continue;
            }
            if (!seen.Add(ServerNameKey.Of(name)))
                continue;

            var label = Text(element, "Name");
            var description = Text(element, "Description");
            var folder = string.Join(" / ", chain.Skip(chain.Count > 0 && IsBuiltInRoot(chain[0]) ? 1 : 0).Where(n => n.Length > 0));
            var note = string.Join(" · ", (new[] { label.Equals(name, StringComparison.OrdinalIgnoreCase) ? "" : label, description })
                .Where(x => x.Length > 0));
            // SSMS's recent list is a history, not an estate: the "look here" ticks belong to the lists
            // you curated yourself.
            if (root.Equals(RecentRoot, StringComparison.OrdinalIgnoreCase))
                servers.Add(new ImportedServer(name, null, Source, "recent connection in SSMS") { Suggested = false });
            else
                servers.Add(new ImportedServer(name, folder.Length == 0 ? null : folder, Source, note.Length == 0 ? null : note));
        }

        return new RegisteredServersFile(servers, central);
    }

    /// <summary>Whether the text is a registered-servers document at all.</summary>
    public static bool LooksLikeRegisteredServers(string text) =>
        text.TrimStart().StartsWith('<') && text.Contains("RegisteredServer", StringComparison.Ordinal);

    internal static XElement? FirstChild(XElement e, string name) =>
        e.Elements().FirstOrDefault(c => c.Name.LocalName == name);

    internal static string ParentUri(XElement e) =>
        FirstChild(e, "Parent")
            ?.Descendants().FirstOrDefault(d => d.Name.LocalName == "Uri")
            ?.Value.Trim() ?? "";

    internal static bool IsBuiltInRoot(string name) =>
        name == LocalRoot || name == CentralRoot || name == RecentRoot;

    internal static string RootOf(string parent, (List<string> Chain, string Root) chain)
    {
        if (chain.Chain.Count > 0 && IsBuiltInRoot(chain.Chain[0]))
            return chain.Chain[0];
        if (parent.Contains(CentralRoot, StringComparison.Ordinal) || chain.Root.Contains(CentralRoot, StringComparison.Ordinal))
            return CentralRoot;
        if (parent.Contains(RecentRoot, StringComparison.Ordinal) || chain.Root.Contains(RecentRoot, StringComparison.Ordinal))
            return RecentRoot;
        return LocalRoot;
    }
}
