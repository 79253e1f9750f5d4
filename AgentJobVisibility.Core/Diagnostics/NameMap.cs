using System.Linq;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core.Diagnostics;

/// <summary>
/// Makes farm output safe to share.
///
/// A bundle is worked on by people who are not the customer asking the
/// question. Server names, addresses, AG names, login names, job names and
/// database names all identify a farm, so the export path passes everything
/// it is about to write through this map.
///
/// Names that testify to a build rather than to the site are left alone:
///  - the SQL Server instance names Microsoft itself writes
///    (MSSQLSERVER, MSSQLLocalDB);
///  - Agent categories that SQL Server created on every install;
///  - the four system databases, which carry the same name everywhere.
///
/// A real name that is scrubbed is replaced by the same placeholder wherever
/// it appears: in a column value and inside free text such as an error
/// message. The database suffixes of contained AGs are kept behind the
/// placeholder.
/// </summary>
public sealed class NameMap
{
    /// <summary>
    /// The outer key is the kind (Host, AG, Db and so on); the inner map takes an original name,
    /// ignoring case, to its placeholder.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _maps = new(StringComparer.Ordinal);

    // Original name to its replacement, longest first when scrubbing text,
    // so the shorter name inside a longer one does not win.
    private readonly Dictionary<string, string> _scrub = new(StringComparer.OrdinalIgnoreCase);

    // Names of two characters or fewer, in the spelling they were registered
    // in. A match that short in free text is only replaced when it has
    // exactly one of these spellings.
    private readonly HashSet<string> _shortSpellings = new(StringComparer.Ordinal);

    // The domain each machine name was first seen with.
    private readonly Dictionary<string, string> _domainOfHost = new(StringComparer.OrdinalIgnoreCase);

    private const char Backslash = '\\';

    private const string ScriptPrefix = "AgentJobVisibility.Sql.";

    // The suffixes of the databases a contained Availability Group carries.
    private static readonly string[] ContainedSuffixes = { "_msdb", "_master" };

    // Things SQL Server creates by itself wherever it is installed, so they
    // testify to the build rather than to the site. A job's category is left
    // alone only when SQL Server placed it; every created one gets a
    // placeholder like any other name.
    private static readonly HashSet<string> BuiltInCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "[Uncategorized (Local)]",
        "[Uncategorized (Multi-Server)]",
        "[Uncategorized]",
        "Jobs from MSX",
        "Database Maintenance",
        "Database Engine Tuning Advisor",
        "Full-Text",
        "Log Shipping",
        "Data Collector",
        "REPL-Distribution",
        "REPL-Distribution Cleanup",
        "REPL-History Cleanup",
        "REPL-LogReader",
        "REPL-Merge",
        "REPL-Snapshot",
        "REPL-QueueReader",
        "REPL-Subscription Cleanup",
        "REPL-Alert Response",
        "REPL-Checkup",
        "Web Assistant",
    };

    // The authorities SQL Server itself creates principals under. A message
    // such as Login failed for user 'NT AUTHORITY\SYSTEM' explains an error
    // and names nothing of the farm, so a principal wearing one of these
    // authorities is left alone; any other domain becomes <name>.
    private static readonly HashSet<string> BuiltInAuthorities = new(StringComparer.OrdinalIgnoreCase)
    {
        "NT AUTHORITY",
        "NT SERVICE",
        "BUILTIN",
    };

    // Accounts that testify to the operating system rather than to the
    // site: conventional service identities and built-in groups. A principal
    // made of a built-in authority and one of these accounts is left alone
    // wherever it occurs.
    private static readonly HashSet<string> BuiltInAccounts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SYSTEM", "NETWORK SERVICE", "LOCAL SERVICE", "ANONYMOUS LOGON",
        "Administrators", "Users", "MSSQLSERVER", "SQLSERVERAGENT", "SQLWriter",
        "SQLTELEMETRY", "MSSQLFDLauncher", "Winmgmt",
    };

    private static readonly Regex Ipv4 = new(
        // Not preceded by '.' so the tail of a longer dotted number survives.
        @"(?<![\d.])\d{1,3}(?:\.\d{1,3}){3}(?!\.?\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Whitespace is excluded, so a quoted phrase with spaces is caught only by the principal and
    /// object passes.
    /// </summary>
    private static readonly Regex Quoted = new(
        "(['\"])([^'\"\\s]{1,128})\\1",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A name given directly after the word that introduces it (user 'DOMAIN\someone',
    // login "name") is a name, not something to keep for flavour:
    // every part of it that carries a name of the farm becomes <name>.
    private static readonly Regex QuotedPrincipal = new(
        @"(?<=\b(?:user|login|principal|account),?\s)(['""])([^'""\r\n]{1,128})\1",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex QuotedObject = new(
        @"(?<=\b(?:database|server|object|schema|table|column|name|group|replica|listener|job),?\s)(['""])([^'""\r\n]{1,128})\1",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex QuotedPart = new(
        @"[^.\\/,:\[\]]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PlaceholderPart = new(
        // Every kind Placeholder() can mint, plus the contained-AG database
        // suffixes and the three markers
        @"^((Host|Instance|Address|AG|Db|Job|Login|Category)\d+(_msdb|_master)?|<domain>|<name>|<address>)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> SafeWords = new(StringComparer.OrdinalIgnoreCase)
    {
        // system databases, well-known principals in ownership and login
        // messages, the local names SQL Server itself writes, and the
        // ubiquitous default instance names
        "master", "msdb", "model", "tempdb", "dbo", "sys", "guest", "public", "sysadmin", "sa", "INFORMATION_SCHEMA",
        "localhost", "(local)", "(localdb)", "MSSQLSERVER", "MSSQLLocalDB",
    };

    private static readonly Regex SqlComment = new(
        @"--[^\r\n]*|/\*.*?\*/", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex SqlWord = new(
        @"@{0,2}[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Every identifier our own SQL mentions: columns, tables, msdb, dbo.
    private static readonly Lazy<HashSet<string>> QueryIdentifiers = new(() =>
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in typeof(SqlScripts).Assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(ScriptPrefix, StringComparison.Ordinal))
                continue;

            var sql = SqlScripts.Get(resource[ScriptPrefix.Length..]);
            // Comments are removed first so their ordinary words are not taken as identifiers. @
            // and @@ are dropped so a variable matches its bare name in quoted text.
            foreach (Match match in SqlWord.Matches(SqlComment.Replace(sql, " ")))
                words.Add(match.Value.TrimStart('@'));

            // A word in a comment counts only when it carries an underscore,
            // which the ordinary words of an English comment do not.
            foreach (Match comment in SqlComment.Matches(sql))
                foreach (Match match in SqlWord.Matches(comment.Value))
                    if (match.Value.Contains('_'))
                        words.Add(match.Value.TrimStart('@'));
        }
        return words;
    });

    public NameMap(bool enabled) => Enabled = enabled;

    public bool Enabled { get; }

    /// <summary>A SQL Server name: server\instance, protocol prefix and port preserved.</summary>
    public string Host(string name)
    {
        // When disabled, the name comes back untrimmed.
        if (string.IsNullOrWhiteSpace(name) || !Enabled)
            return name ?? "";

        var original = name.Trim();
        var rest = original;
        var protocol = "";

        foreach (var p in Protocols)
        {
            if (rest.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            {
                // Slicing keeps the caller's casing of the prefix, although it was matched
                // ignoring case.
                protocol = rest[..p.Length];
                rest = rest[p.Length..];
                break;
            }
        }

        var port = "";
        // The port is cut before the instance because it comes after it. Example:
        // tcp:srv01\SALES,1433 gives protocol tcp:, port ,1433, instance SALES and host srv01, and
        // returns tcp:Host1\Instance1,1433.
        var comma = rest.LastIndexOf(',');
        if (comma >= 0)
        {
            port = rest[comma..];
            rest = rest[..comma];
        }

        var instance = "";
        var backslash = rest.IndexOf(Backslash);
        if (backslash >= 0)
        {
            instance = rest[(backslash + 1)..];
            rest = rest[..backslash];
        }

        string placeholderHost;
        if (LocalHosts.Contains(rest))
        {
            placeholderHost = rest;
        }
        else if (IPAddress.TryParse(rest, out _))
        {
            placeholderHost = Placeholder("Address", rest, scrub: true);
        }
        else
        {
            var dot = rest.IndexOf('.');
            var machine = dot > 0 ? rest[..dot] : rest;

            // A machine name seen bare and qualified is one host. Only the
            // same machine name under a different domain than the one first
            // seen is kept apart, by its full name.
            var apex = machine;
            // Example: srv01.a.local, then srv01, then srv01.b.local gives Host1.<domain>, Host1
            // and Host2.<domain>. The second domain's entry is keyed by its full name.
            if (dot > 0)
            {
                var domain = rest[(dot + 1)..];
                if (!_domainOfHost.TryGetValue(machine, out var known))
                    _domainOfHost[machine] = domain;
                else if (!known.Equals(domain, StringComparison.OrdinalIgnoreCase))
                    apex = rest;

                Scrub(domain, "<domain>");
            }

            placeholderHost = Placeholder("Host", apex, scrub: true) + (dot > 0 ? ".<domain>" : "");

            // The qualified name maps to the full placeholder here. Placeholder registered the
            // bare machine name as Host1 alone.
            if (dot > 0)
                Scrub(rest, placeholderHost);
        }

        if (instance.Length > 0)
        {
            // Microsoft's own default instance names are not site identity;
            // they testify to the build rather than to the site.
            placeholderHost = placeholderHost + "\\" + (DefaultInstances.Contains(instance) ? instance : Placeholder("Instance", instance, scrub: true));
        }

        return protocol + placeholderHost + port;
    }

    /// <summary>An IP address as stored (10.0.12.5:1433) or bare (10.0.12.5).</summary>
    public string Address(string address) => Simple("Address", address, scrub: true);

    /// <summary>An Availability Group name, both as a name and as a database suffix.</summary>
    public string Ag(string name)
    {
        var placeholder = Simple("AG", name, scrub: true);
        if (Enabled && !string.IsNullOrEmpty(name))
            foreach (var suffix in ContainedSuffixes)
                Scrub(name + suffix, placeholder + suffix);
        return placeholder;
    }

    /// <summary>A login name; for a domain account the account part is scrubbed too.</summary>
    public string Login(string name)
    {
        // A name that testifies to the build and not the site is left
        // alone, as in Requote.
        if (name is not null && IsBuiltInPrincipal(name))
            return name;

        var placeholder = Simple("Login", name, scrub: true);

        if (Enabled && name is not null)
        {
            // Free text may refer to a domain login by the account alone.
            var slash = name.IndexOf(Backslash);
            // Both a domain and an account are required, so DOMAIN\ or \name adds no account
            // entry.
            if (slash > 0 && slash < name.Length - 1)
                Scrub(name[(slash + 1)..], placeholder);
        }

        return placeholder;
    }

    /// <summary>An Agent job name, replaced by its placeholder where it is given as a name.</summary>
    public string Job(string name) => Simple("Job", name, scrub: false);

    /// <summary>
    /// An Agent job category. SQL Server creates some of them on every
    /// install (see <see cref="BuiltInCategories"/>); those testify to the
    /// build rather than to the site and keep their name. Any other category
    /// is replaced by its placeholder.
    /// </summary>
    public string Category(string name)
        => name is not null && BuiltInCategories.Contains(name)
            ? name
            : Simple("Category", name, scrub: false);

    public string Database(string name)
    {
        if (string.IsNullOrEmpty(name) || !Enabled || SystemDatabases.Contains(name))
            return name ?? "";

        foreach (var suffix in ContainedSuffixes)
        {
            // A name that is only the suffix, such as _msdb, is not split and gets a Db
            // placeholder of its own.
            if (name.Length <= suffix.Length ||
                !name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                continue;

            var stem = name[..^suffix.Length];

            // A contained database of a contained AG: reuse the AG placeholder
            // so both spellings of the same AG stay one.
            if (_maps.TryGetValue("AG", out var agMap) && agMap.TryGetValue(stem, out var knownAg))
                return knownAg + suffix;

            // The stem is not scrubbed on its own; only the full database name is replaced in free
            // text.
            var placeholder = Placeholder("Db", stem, scrub: false) + suffix;
            Scrub(name, placeholder);
            return placeholder;
        }

        return Placeholder("Db", name, scrub: true);
    }

    /// <summary>
    /// History grouping scope. An Availability Group scope keeps its prefix
    /// and has the group's name replaced; any other scope is a host.
    /// </summary>
    public string Scope(string scope)
    {
        if (string.IsNullOrEmpty(scope) || !Enabled) return scope ?? "";
        if (!JobSource.IsAgScope(scope)) return Host(scope);
        var agName = JobSource.AgNameOfScope(scope);
        // An AG scope whose group name cannot be read is returned as it is.
        return agName is null ? scope : "AG:" + Ag(agName);
    }

    /// <summary>Register a server name without needing a column to carry it.</summary>
    public void Know(string hostName) => Host(hostName);

    /// <summary>
    /// Removes names of the farm from free text: a SQL error mentions the
    /// database it failed in, a duplicate agent checkin mentions the server.
    /// </summary>
    public string Text(string text)
    {
        if (string.IsNullOrEmpty(text) || !Enabled) return text ?? "";

        if (_scrub.Count > 0)
        {
            // A name is bounded by anything but a letter or digit rather than
            // by \b, so one that follows an underscore, as in
            // 'MSSQLServerMSDBAccount_<account>', is still found. Names of two
            // characters or fewer are only replaced in a spelling they were
            // registered in (_shortSpellings).
            _scrubPattern ??= new Regex(
                @"(?<![\p{L}\p{N}])(?:"
                + string.Join("|", _scrub.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape))
                + @")(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            text = _scrubPattern.Replace(text, m =>
                    m.Value.Length <= 2 && !_shortSpellings.Contains(m.Value)
                        ? m.Value
                        : _scrub.TryGetValue(m.Value, out var replacement) ? replacement : "<name>");
        }

        text = Ipv4.Replace(text, "<address>");

        // A name in quotes after "user"/"login"/"database" (a domain account,
        // a database name SQL Server echoes back) is what the quoting means;
        // every part that could be a name of the farm is replaced, each part
        // of a chain keeping whichever placeholder it already has.
        text = QuotedPrincipal.Replace(text, m => Requote(m, p =>
            IsPlaceholderOrWellKnown(p) || BuiltInAuthorities.Contains(p)));

        // This pass runs after the principal pass. The placeholders and <name> it left match
        // PlaceholderPart, so they pass here and in the bare-quote pass unchanged.
        text = QuotedObject.Replace(text, m => Requote(m, IsSafe));

        // Other quoted text: a known identifier of our own SQL, or an
        // existing placeholder, passes through; anything else is scrubbed.
        return Quoted.Replace(text, m => Requote(m, IsSafe));
    }

    private static string Requote(Match m, Func<string, bool> safe)
    {
        // A whole built-in principal such as NT AUTHORITY\SYSTEM is kept before it is split,
        // because its account part checked alone would become <name>.
        if (IsBuiltInPrincipal(m.Groups[2].Value))
            return m.Value;

        // This splits on the separators a qualified name uses, so 'Host1.<domain>\Instance1' or
        // 'Host1/Login1' is checked part by part and every part passes. Spaces are trimmed only
        // for the check; the part is written back as it was.
        var content = QuotedPart.Replace(m.Groups[2].Value, p => safe(p.Value.Trim()) ? p.Value : "<name>");
        return m.Groups[1].Value + content + m.Groups[1].Value;
    }

    private static bool IsBuiltInPrincipal(string name)
    {
        var slash = name.IndexOf(Backslash);
        return slash > 0
            && BuiltInAuthorities.Contains(name[..slash].Trim())
            && BuiltInAccounts.Contains(name[(slash + 1)..].Trim());
    }

    private static bool IsPlaceholderOrWellKnown(string part)
        => part.Length > 0 && (PlaceholderPart.IsMatch(part) || SafeWords.Contains(part));

    private static bool IsSafe(string part)
    {
        if (IsPlaceholderOrWellKnown(part) || QueryIdentifiers.Value.Contains(part))
            return true;

        // A number of up to five digits, such as a port or an error number,
        // names nothing of the farm.
        return part.Length > 0 && part.All(char.IsDigit) && part.Length <= 5;
    }

    /// <summary>
    /// A database column value, replaced according to what the column's
    /// name says it holds.
    /// </summary>
    public string Column(string column, string value)
    {
        // A null value is written as the literal NULL, even when the map is disabled.
        if (value is null) return "NULL";
        if (!Enabled) return value;

        // Columns are matched by suffix, so primary_server_name or ip_address is covered, and the
        // first rule that matches decides.
        var c = column.ToLowerInvariant();
        if (c.EndsWith("server_name") || c.EndsWith("machine_name") || c == "listener_name")
            return Host(value);
        if (c == "ag_name") return Ag(value);
        if (c.EndsWith("database_name")) return Database(value);
        if (c.EndsWith("login_name")) return Login(value);
        if (c.EndsWith("address")) return Address(value);
        if (c == "job_name") return Job(value);

        return value;
    }

    private string Simple(string kind, string? name, bool scrub)
    {
        if (string.IsNullOrEmpty(name) || !Enabled)
            return name ?? "";

        return Placeholder(kind, name, scrub);
    }

    private string Placeholder(string kind, string original, bool scrub)
    {
        if (!_maps.TryGetValue(kind, out var map))
            _maps[kind] = map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!map.TryGetValue(original, out var placeholder))
        {
            // Numbering is per kind and ignores case: the first host is Host1 and the next
            // distinct one Host2, while srv01 and SRV01 share Host1. A name is never renumbered,
            // so placeholders stay stable for the life of the map.
            placeholder = kind + (map.Count + 1);
            map[original] = placeholder;
        }

        if (!scrub)
            return placeholder;

        // A name already scrubbed under another placeholder gets both,
        // joined by '/', which shows that the two are one name.
        if (_scrub.TryGetValue(original, out var existing) && existing != placeholder)
        {
            if (!existing.Split('/').Contains(placeholder))
                Scrub(original, existing + "/" + placeholder);
        }
        else if (existing is null)
            Scrub(original, placeholder);

        // Short names are kept case-sensitively, so Text replaces a match of two characters or
        // fewer only in this exact spelling.
        if (original.Length <= 2)
            _shortSpellings.Add(original);

        return placeholder;
    }

    private void Scrub(string original, string replacement)
    {
        if (original.Length == 0) return;
        if (_scrub.TryGetValue(original, out var existing) && existing == replacement) return;

        _scrub[original] = replacement;
        // Any change drops the compiled pattern, and the next Text call rebuilds it with the new
        // name.
        _scrubPattern = null;
    }

    // The case-insensitive scrubbing pattern, built once from every name
    // registered so far rather than re-derived (and re-scanned) for each
    // message being anonymised — see Text().
    private Regex? _scrubPattern;

    private static readonly HashSet<string> SystemDatabases = new(StringComparer.OrdinalIgnoreCase)
        { "master", "msdb", "model", "tempdb" };
    private static readonly HashSet<string> LocalHosts = new(StringComparer.OrdinalIgnoreCase)
        { ".", "(local)", "localhost", "(localdb)" };

    // Microsoft's well-known default instance names: every SQL Server
    // install offers MSSQLSERVER, and LocalDB instances are MSSQLLocalDB,
    // so they name the build, not the site, and are never placeholdered.
    private static readonly HashSet<string> DefaultInstances = new(StringComparer.OrdinalIgnoreCase)
        { "MSSQLSERVER", "MSSQLLocalDB" };

    /// <summary>
    /// Prefixes are tried in order, and the first that matches is taken.
    /// </summary>
    private static readonly string[] Protocols = { "tcp:", "np:", "lpc:", "admin:" };
}
