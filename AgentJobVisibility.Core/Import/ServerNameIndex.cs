namespace AgentJobVisibility.Core.Import;

/// <summary>
/// A set of server names loaded once, for many comparisons. Every question is
/// a dictionary lookup.
/// </summary>
public sealed class ServerNameIndex
{
    // one bucket per host and tail, holding its distinct known domains, so a pair
    // can be decided without scanning every known name
    private readonly Dictionary<string, HashSet<string>> _domains = new(StringComparer.Ordinal);

    public ServerNameIndex(IEnumerable<string> keys)
    {
        foreach (string key in keys)
        {
            string domain = ServerNameKey.Domain(key);
            // A name without a domain adds nothing here. Only names carrying a domain can make a
            // host ambiguous.
            if (domain.Length != 0)
            {
                string slot = Slot(key);
                if (!_domains.TryGetValue(slot, out HashSet<string>? domains))
                {
                    _domains[slot] = domains = new HashSet<string>(StringComparer.Ordinal);
                }
                domains.Add(domain);
            }
        }
    }

    private static string Slot(string key)
    {
        return ServerNameKey.ShortHost(key) + ServerNameKey.Tail(key);
    }

    /// <summary>
    /// Identical identity, or the same instance under a host that is known
    /// under at most one domain.
    /// </summary>
    public bool Same(string a, string b)
    {
        // Once two or more domains are known for a's host and tail, a loose match is not trusted.
        return string.Equals(a, b, StringComparison.Ordinal)
               || (ServerNameKey.Same(a, b) && (!_domains.TryGetValue(Slot(a), out HashSet<string>? shared) || shared.Count <= 1));
    }
}
