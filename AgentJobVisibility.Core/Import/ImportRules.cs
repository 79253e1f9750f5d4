/*
 * Decides how closely a workspace server matches a server name the user typed, and turns the
 * counts from an import into one line of text. Match goes from the strictest test to the loosest:
 * exact ordinal text, then ServerNameKey.Same against the typed name, then against the name the
 * instance answered under. In that last test, two differing non-empty domains cancel the match.
 * Summary leaves out every zero count except the added one.
 */
namespace AgentJobVisibility.Core.Import;

public static class ImportRules
{
    /// <summary>
    /// How close a workspace server is to what the user typed for it.
    /// </summary>
    public static WorkspaceMatch Match(string candidateKey, string typedKey, string? instanceKey)
    {
        // Checked first, so an exact text match is reported as Listed and never as the weaker
        // Probably.
        if (string.Equals(candidateKey, typedKey, StringComparison.Ordinal))
        {
            return WorkspaceMatch.Listed;
        }

        if (ServerNameKey.Same(candidateKey, typedKey))
        {
            // one host written two ways
            return WorkspaceMatch.Probably;
        }

        // When instanceKey is null this test is skipped and the result is None.
        if (instanceKey is not null && ServerNameKey.Same(candidateKey, instanceKey))
        {
            // the workspace knows the machine by another name than it answered
            // under; that only counts while the two names don't carry different
            // domains
            string candidateDomain = ServerNameKey.Domain(candidateKey);
            string typedDomain = ServerNameKey.Domain(typedKey);
            // Only two non-empty domains that differ give None; if either name has no domain, the
            // result is Probably.
            return candidateDomain.Length > 0 && typedDomain.Length > 0 && !string.Equals(candidateDomain, typedDomain, StringComparison.Ordinal)
                ? WorkspaceMatch.None
                : WorkspaceMatch.Probably;
        }

        return WorkspaceMatch.None;
    }

    public static string Summary(int added, int withNote, int alreadyThere, int unreachableKept, int unreachableLeftOut, int refusedKept, int refusedLeftOut, int notTried, string? stoppedBecause)
    {
        // The added count always comes first, even when it is 0, so the text is never empty.
        var parts = new List<string> { $"{added} added" };
        if (withNote > 0)
        {
            parts.Add($"{withNote} of them with a note");
        }

        if (alreadyThere > 0)
        {
            parts.Add($"{alreadyThere} already in the workspace");
        }

        if (unreachableKept > 0)
        {
            parts.Add($"{unreachableKept} could not be read (kept in the list, tried again later)");
        }

        if (unreachableLeftOut > 0)
        {
            parts.Add($"{unreachableLeftOut} could not be read (left out)");
        }

        if (refusedKept > 0)
        {
            parts.Add($"{refusedKept} refused the login (kept in the list, not tried again until the login is edited on the row)");
        }

        if (refusedLeftOut > 0)
        {
            // The count picks the word: 1 gives "it", 2 or more give "them".
            parts.Add($"{refusedLeftOut} refused the login (not kept: add {(refusedLeftOut == 1 ? "it" : "them")} again with the right login)");
        }

        if (notTried > 0)
        {
            parts.Add($"{notTried} not tried");
        }

        // Example: added 3, withNote 1 and every other count 0 give "3 added · 1 of them with a
        // note.".
        string result = string.Join(" · ", parts) + ".";
        // The stop reason goes after the final period, so the counts are read first.
        return stoppedBecause is null ? result : result + " Stopped: " + stoppedBecause;
    }
}
