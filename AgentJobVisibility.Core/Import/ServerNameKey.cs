namespace AgentJobVisibility.Core.Import;

/// <summary>The single answer to "are these two spellings the same server?" used by every server-list reconciliation.</summary>
public static class ServerNameKey
{
    // Checked in order; the first matching prefix is stripped.
    private static readonly string[] Protocols = { "tcp:", "np:", "lpc:" };

    // Host names that stand for the local machine.
    private static readonly HashSet<string> Local = new(StringComparer.OrdinalIgnoreCase) { ".", "(local)", "localhost" };

    private const char Backslash = '\\';

    /// <summary>
    /// The one comparison key for a server: host, instance and port, upper-cased. A protocol prefix is
    /// dropped, a local alias becomes the machine name, the default instance MSSQLSERVER is dropped, and
    /// port 1433 is dropped when no instance is named.
    /// </summary>
    public static string Of(string server)
    {
        var host = server.Trim();
        var matched = Protocols.FirstOrDefault(p => host.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        if (matched is not null) host = host[matched.Length..];

        // The comma first: "host,port" always ends in the port, so the LAST comma splits it.
        var port = "";
        var comma = host.LastIndexOf(',');
        if (comma >= 0)
        {
            port   = host[(comma + 1)..].Trim();
            host   = host[..comma];
        }

        var instance = "";
        var backslash = host.IndexOf(Backslash);
        if (backslash >= 0)
        {
            instance = host[(backslash + 1)..].Trim();
            host     = host[..backslash];
        }

        host = host.Trim();
        // Local aliases take this machine's name, so the same input can give a different key on
        // another machine.
        if (Local.Contains(host)) host = Environment.MachineName;
        // This must run before the port check, so "db1\MSSQLSERVER,1433" reduces all the way to
        // "DB1", the same key as plain "db1".
        if (instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)) instance = "";
        // Port 1433 is kept when an instance is named: "tcp:db1\SALES,1433" gives
        // "DB1\SALES,1433".
        if (port == "1433" && instance.Length == 0) port = "";

        return (host + (instance.Length > 0 ? $"{Backslash}{instance}" : "") + (port.Length > 0 ? $",{port}" : "")).ToUpperInvariant();
    }

    /// <summary>The host alone, domain or suffix gone, without port/instance.</summary>
    public static string ShortHost(string key)
    {
        var cut  = key.IndexOfAny([Backslash, ',']);
        var host = cut < 0 ? key : key[..cut];
        if (System.Net.IPAddress.TryParse(host, out _)) return host;   // an address HAS dots a name does not
        var dot  = host.IndexOf('.');
        return dot > 0 ? host[..dot] : host;
    }

    /// <summary>The domain alone, "" when the host is bare or is an IP address.</summary>
    public static string Domain(string key)
    {
        var cut  = key.IndexOfAny([Backslash, ',']);
        var host = cut < 0 ? key : key[..cut];
        if (System.Net.IPAddress.TryParse(host, out _)) return "";
        var dot  = host.IndexOf('.');
        return dot > 0 ? host[(dot + 1)..] : "";
    }

    /// <summary>Everything Of appended that the host does not cover (the instance or port), or ""; used to compare two same-named spellings by their other differences.</summary>
    public static string Tail(string key)
    {
        var cut = key.IndexOfAny([Backslash, ',']);
        return cut < 0 ? "" : key[cut..];
    }

    /// <summary>
    /// <paramref name="a"/> and <paramref name="b"/> are the same SQL Server node up to a FQDN dot-suffix —
    /// `sql-east-1` and `sql-east-1.contoso.com` — and agree on instance and port.
    /// </summary>
    public static bool Same(string a, string b)
    {
        // The comparison is case-sensitive, so callers should pass keys from Of, which are already
        // upper-cased.
        if (string.Equals(a, b, StringComparison.Ordinal)) return true;
        var (hostA, tailA) = Split(a);
        var (hostB, tailB) = Split(b);
        if (tailA != tailB) return false;                          // instance or port unlike
        // When neither host has a dot, the prefix test below fails unless the hosts are equal.
        var (bare, suffixed) = hostA.Contains('.') ? (hostB, hostA) : (hostA, hostB);
        if (bare.Contains('.') || System.Net.IPAddress.TryParse(suffixed, out _)) return false;
        return suffixed.StartsWith(bare + '.', StringComparison.Ordinal);
    }

    /// <summary>Host and instance/port tail of a raw name, split at the same separators <see cref="ShortHost"/> uses.</summary>
    internal static (string Host, string Tail) Split(string key)
    {
        var cut = key.IndexOfAny([Backslash, ',']);
        return cut < 0 ? (key, "") : (key[..cut], key[cut..]);
    }
}
