using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace AgentJobVisibility.Core.Import;

/// <summary>
/// Reads lists of servers in the shapes people already have them in: a spreadsheet copied onto the clipboard
/// (Tab separated), a semicolon or pipe separated file from a script, a comma separated file, or connection
/// strings. Nothing here touches the network - a name is never resolved - and every line or cell that may hold
/// a password is replaced by a placeholder before it is shown.
/// </summary>
public static class ServerListParser
{
    /// <summary>A backslash, which stands between a host and its instance name.</summary>
    private const char Backslash = '\\';

    private const char None = '\0';

    /// <summary>Put in place of a line or a cell that held a password, a key or a secret.</summary>
    public const string HiddenLine = "(a line with a password or a key: not shown)";

    /// <summary>Put back where a line had a user and a password with a server name: the text says a server is still shown.</summary>
    public const string HiddenLogin = "(a user and a password before a server name: not shown)";

    /// <summary>Put in place of a text whose colon is neither an address, a port nor a protocol.</summary>
    public const string HiddenColon = "(a text with a colon that is not a server name: not shown)";

    /// <summary>
    /// Put in place of a name with the admin: prefix, because the dedicated administrator connection is not a
    /// place monitoring data is gathered from.
    /// </summary>
    public const string HiddenAdmin = "(a name with the prefix admin: not shown - the dedicated admin connection is not for monitoring)";

    /// <summary>The note a server line the sender may have meant as a heading gets.</summary>
    public const string HeadingOrServer = "a server? Tick it (the first line may also be a column heading)";

    /// <summary>The most characters of a name that is not a server that a note repeats.</summary>
    private const int MaxReported = 80;

    /// <summary>The most characters a text is searched for a password in; a longer one is hidden as a whole.</summary>
    private const int MaxJudged = 2000;

    /// <summary>The end of the note for a row that starts with empty cells and has no server name.</summary>
    public const string NoServerInRow = " (in a row that starts with empty cells and has no server name: not read as a server)";

    /// <summary>The end of the note for names that were left out because they stood behind a password word.</summary>
    private const string NotRead = "were not read";

    /// <summary>The placeholders a hidden text is replaced by.</summary>
    private static readonly string[] placeholders =
    [
        "(a line with a password or a key: not shown)",
        "(a user and a password before a server name: not shown)",
        "(a text with a colon that is not a server name: not shown)",
        "(a name with the prefix admin: not shown - the dedicated admin connection is not for monitoring)",
    ];

    /// <summary>The names of a server column a spreadsheet or a connection string may go by.</summary>
    private static readonly string[] serverColumns =
    [
        "sqlinstance", "servername", "server_name", "sqlservername", "sqlserver", "sql_server",
        "serverinstance", "fullname", "datasource", "data_source", "replica_server_name", "listener",
        "dnsname", "dns_name", "fqdn", "server", "name",
    ];

    /// <summary>The names of a machine column a spreadsheet goes by, where the instance sits in another one.</summary>
    private static readonly string[] hostColumns =
    [
        "computername", "computer_name", "hostname", "host_name", "machinename", "machine_name",
        "host", "machine", "computer",
    ];

    /// <summary>The names of an instance name column.</summary>
    private static readonly string[] instanceColumns = ["instancename", "instance_name", "instance"];

    /// <summary>The names of a port column a spreadsheet goes by.</summary>
    private static readonly string[] portColumns = ["port", "tcpport", "tcp_port"];

    /// <summary>The names of a grouping column a spreadsheet goes by.</summary>
    private static readonly string[] groupColumns =
        ["group", "groupname", "group_name", "grouppath", "group_path", "folder", "environment", "env", "category", "ag"];

    /// <summary>The names of the columns whose text becomes the description of a server.</summary>
    private static readonly string[] detailColumns = ["description", "comment", "comments", "notes", "note", "version"];

    /// <summary>
    /// The names of a columns whose cells are connection strings rather than names, where the server sits
    /// inside a keyword="value" pair.
    /// </summary>
    private static readonly string[] connectionColumns =
        ["connectionstring", "connection_string", "connstring", "connstr", "connection"];

    /// <summary>
    /// Everything a server name may be made of: an optional protocol, letters, digits and the usual punctuation
    /// of a host, then an optional instance and an optional port. A semicolon or a space is never part of it.
    /// </summary>
    private static readonly Regex ValidServer = new(
        @"^(?:(?:tcp|np|lpc):)?[\p{L}\p{N}_.\-()$#@\[\]:]+(?:\\[\p{L}\p{N}_.\-$#@]+)?(?:,\d{1,5})?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>A host followed by one colon and a port.</summary>
    private static readonly Regex HostColonPort = new(
        @"^([^:\[\]\\,]+):(\d{1,5})$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>A bracketed host followed by a colon and a port: [host]:port.</summary>
    private static readonly Regex BracketColonPort = new(
        @"^(\[[^\]]+\]):(\d{1,5})$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>The connection string keywords that name a server, including the SqlConnectionStringBuilder aliases.</summary>
    private static readonly Regex ServerKeyword = new(
        @"(?<![^;""'\s])(?<keyword>server|data source|addr|address|network address)\s*=\s*[""']?(?<value>[^;""'<>&]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>Excel's sep= first line, which names the separator of the rest of the file.</summary>
    private static readonly Regex SeparatorHint = new(
        @"^sep=(.?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Column names that may also be the name of a server when they stand alone on the first line.</summary>
    private static readonly HashSet<string> AmbiguousAlone = new(StringComparer.Ordinal)
    {
        "server", "sqlserver", "host", "machine", "computer", "name", "instance", "listener",
    };

    /// <summary>Every column name recognized.</summary>
    private static readonly HashSet<string> KnownColumns = new(serverColumns.Concat(hostColumns).Concat(instanceColumns)
        .Concat(portColumns).Concat(groupColumns).Concat(detailColumns), StringComparer.Ordinal);

    /// <summary>The note for a second or later name on a line that was read as a server.</summary>
    public static string OneOfNames(int place, int names)
        => $"a group or a description? Untick it (name {place} of {names} on its line)";

    /// <summary>Reads a list of servers.</summary>
    public static ServerListResult Parse(string text, string source = "List") => Parse(text, source, null);

    /// <summary>The note for names that were left out because they stood behind a password word.</summary>
    public static string NamesNotRead(string firstName, int names)
        => $"{firstName}: {names} name(s) behind a password word on its line {NotRead}";

    /// <summary>True when a note says that a server on its line may not have been read.</summary>
    public static bool SaysAServerMayBeMissing(string message)
        => message.EndsWith(NotRead, StringComparison.Ordinal) || message.EndsWith(NoServerInRow, StringComparison.Ordinal);

    /// <summary>
    /// Reads the bytes of a file as UTF-8, or in the ANSI code page (1252 when there is none) when they are not
    /// valid UTF-8.
    /// </summary>
    public static string Decode(byte[] bytes, int? ansiCodePage = null)
    {
        try
        {
            // This UTF8Encoding throws on invalid bytes instead of putting in replacement
            // characters. A byte order mark of another Unicode encoding still switches the reader
            // to that encoding.
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            // Code pages such as 1252 are available on .NET only once this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var codePage = ansiCodePage ?? CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            // 65001 is UTF-8, which the bytes just failed. 0 or less means the culture has no ANSI
            // code page.
            if (codePage <= 0 || codePage == 65001)
            {
                codePage = 1252;
            }

            return Encoding.GetEncoding(codePage).GetString(bytes);
        }
    }

    /// <summary>The text with every line and cell that may hold a password replaced by its placeholder.</summary>
    public static string WithoutSecrets(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        var lines = SplitLines(text);
        // Parse writes placeholders into lines by index, so both must come from SplitLines. When
        // nothing was hidden the text comes back as it was, line endings included; otherwise the
        // lines are joined with CRLF.
        var original = (string[])lines.Clone();
        Parse(text, "", lines);
        return lines.SequenceEqual(original) ? text : string.Join("\r\n", lines);
    }

    /// <summary>
    /// Reads the text into servers and notes. When box is given, it holds the lines of the same
    /// text as SplitLines cut them. Every hidden line or cell is written into it at the same index,
    /// and the result is built all the same.
    /// </summary>
    private static ServerListResult Parse(string text, string source, string[]? box)
    {
        // Until rows exist, notes go straight into notes, since said and current are not set yet.
        var context = new Context { box = box, source = source, servers = new(), notes = new() };
        if (string.IsNullOrWhiteSpace(text))
        {
            return context.Finish();
        }

        var kept = new List<string>();
        var lineNumbers = new List<int>();
        var indents = new List<int>();
        var lines = SplitLines(text);
        var connectionColumn = HasConnectionColumn(lines);
        for (var index = 0; index < lines.Length; index++)
        {
            // Trim leaves a byte order mark, which is not white space, so it is taken off the
            // start separately.
            var line = lines[index].Trim().TrimStart('\uFEFF');
            if (line.Length == 0)
            {
                continue;
            }

            if (IsComment(line))
            {
                // Comments are never read for servers. With a box, a comment holding a secret
                // keeps its mark so the rewritten line is still a comment.
                if (context.box is not null)
                {
                    var hide = Secrets.Of(line);
                    if (hide != Hide.No)
                    {
                        context.box[index] = CommentMark(line) + " "
                            + (hide == Hide.Colon ? HiddenColon : hide == Hide.Login ? HiddenLogin : HiddenLine);
                    }
                }

                continue;
            }

            // Tabs are counted on the untrimmed line, since the trimmed one has lost them.
            var indent = LeadingTabs(lines[index]);
            // A connection string is cut down to its server, in the box too, so the rest of the
            // string is not kept. Its tabs no longer stand for cells, so its indent is dropped.
            var server = ConnectionStringServer(line, connectionColumn);
            if (server is not null)
            {
                line = server;
                indent = 0;
                if (context.box is not null)
                {
                    context.box[index] = server;
                }
            }

            // A line equal to HiddenLine was hidden by an earlier pass and stays hidden.
            if (line == HiddenLine || Secrets.InLine(line))
            {
                context.notes.Add((index, HiddenLine));
                if (context.box is not null)
                {
                    context.box[index] = HiddenLine;
                }
            }
            else if (line.Length != 0)
            {
                kept.Add(line);
                lineNumbers.Add(index);
                indents.Add(indent);
            }
        }

        char delimiter;
        List<Row> rows;
        // Each pass takes out the lines that are a single hidden cell and detects the delimiter
        // again, because those lines were counted by DetectDelimiter.
        while (true)
        {
            if (kept.Count == 0)
            {
                return context.Finish();
            }

            var hint = SeparatorHint.Match(kept[0]);
            // A sep= line with nothing after the equals sign selects a tab. The hint line itself
            // never becomes a row.
            delimiter = !hint.Success
                ? DetectDelimiter(kept)
                : hint.Groups[1].Length > 0 ? hint.Groups[1].Value[0] : '\t';
            rows = new List<Row>(kept.Count);
            for (var i = hint.Success ? 1 : 0; i < kept.Count; i++)
            {
                // Leading tabs are kept only when tab separated, where they stand for empty cells
                // in front of the row.
                rows.Add(new Row(lineNumbers[i], kept[i], delimiter, delimiter == '\t' ? new string('\t', indents[i]) : ""));
            }

            // a line that is one hidden cell is taken out, and the delimiter is looked for again without it
            var secretLines = rows
                .Where(r => r.Cells.Count == 1 && Hidden(Unquote(r.Cells[0])).Instead == HiddenLine)
                .Select(r => r.Line)
                .ToHashSet();
            // The loop always ends: a pass that does not break takes out at least one line of
            // kept.
            if (secretLines.Count == 0)
            {
                break;
            }

            var nextKept = new List<string>(kept.Count);
            var nextLineNumbers = new List<int>(kept.Count);
            var nextIndents = new List<int>(kept.Count);
            for (var i = 0; i < kept.Count; i++)
            {
                if (!secretLines.Contains(lineNumbers[i]))
                {
                    nextKept.Add(kept[i]);
                    nextLineNumbers.Add(lineNumbers[i]);
                    nextIndents.Add(indents[i]);
                }
                else
                {
                    context.notes.Add((lineNumbers[i], HiddenLine));
                    if (context.box is not null)
                    {
                        context.box[lineNumbers[i]] = HiddenLine;
                    }
                }
            }

            kept = nextKept;
            lineNumbers = nextLineNumbers;
            indents = nextIndents;
        }

        // Only the sep= line was left.
        if (rows.Count == 0)
        {
            return context.Finish();
        }

        context.current = rows[0];
        context.said = new();
        context.seen = new(StringComparer.Ordinal);
        context.columns = null;
        context.headings = null;
        var first = rows[0].Cells;
        var header = Header(first);
        if (header is not null)
        {
            // A first line that is only a word like server or host may be a heading or a machine
            // of that name. Alone, it is added as a server. Above other rows, it is added unticked
            // with HeadingOrServer as its description, and the rows below are read without
            // columns.
            if (first.Count == 1 && AmbiguousAlone.Contains(ColumnName(first[0])))
            {
                rows.RemoveAt(0);
                if (rows.Count == 0)
                {
                    context.Add(first[0], null, null, true);
                }
                else
                {
                    context.Add(first[0], null, HeadingOrServer, false);
                }
            }
            else if (rows.Count > 1 || first.All(f => f.Length == 0 || IsColumnName(f)))
            {
                // A lone line that names a column but also holds other text, such as server;prod,
                // does not get here and is read as data.
                context.columns = header;
                context.headings = rows[0];
                context.FileCells(rows[0]);
                rows.RemoveAt(0);
            }
        }
        else if (rows.Count > 1 && first.Count == 1)
        {
            // A one-cell title above a row with at least two column names: the title is judged and
            // noted, and the second row becomes the headings.
            if (rows[1].Cells.Count(IsColumnName) >= 2)
            {
                var below = Header(rows[1].Cells);
                if (below is not null)
                {
                    context.EmitColumns(rows[0], null, 0, false);
                    context.Note(Reportable(rows[0].Cells[0]) + " (a line above the column headings)");
                    context.columns = below;
                    context.headings = rows[1];
                    context.FileCells(rows[1]);
                    rows.RemoveRange(0, 2);
                }
            }
        }

        if (context.headings is { } headings && delimiter == '\t')
        {
            // rows copied from an indented spreadsheet carry leading tabs that stand for empty cells
            var columns = context.columns!;
            var indent = headings.Lead.Length;
            var least = rows.Count == 0 ? 0 : rows.Min(r => r.Lead.Length - indent);
            // Rows copied from an indented sheet may start with more tabs than their headings. The
            // extra tabs are taken as margin rather than empty cells in two cases: every row would
            // then be wider than the headings, or no row would have a server or host value in its
            // column. For example, headings with 1 tab and 3 cells and rows with 2 tabs and 3
            // cells would be 4 wide, so indent becomes 2 and nothing is shifted.
            if (least > 0)
            {
                if (rows.All(r => r.Cells.Count + r.Lead.Length - indent > headings.Cells.Count)
                    || !rows.Any(r =>
                    {
                        var offset = r.Lead.Length - indent;
                        foreach (var column in new[] { columns.Server, columns.Host })
                        {
                            var index = column - offset;
                            if (index >= 0 && index < r.Cells.Count && Unquote(r.Cells[index]).Length > 0)
                            {
                                return true;
                            }
                        }

                        return false;
                    }))
                {
                    indent += least;
                }
            }

            foreach (var row in rows)
            {
                // A row gets one empty cell for each tab beyond indent. A row with fewer tabs than
                // the headings gets none.
                row.StartAt(Math.Max(0, row.Lead.Length - indent));
            }
        }

        foreach (var row in rows)
        {
            // Every row is judged for secrets before names are read from it. width is the number
            // of headings, or 0 without them.
            context.EmitColumns(row, context.columns, context.headings?.Cells.Count ?? 0, false);
        }

        // Without headings, a comma file is always read as lists of names; other delimiters only
        // when IsLinesOfNames says so.
        var linesOfNames = context.columns is null && delimiter != '\0'
            && (delimiter == ',' || IsLinesOfNames(rows.Select(r => r.Cells).ToList()));
        // Plain rows are judged again with keyNames, so a key name hides every later cell but a
        // port right after it. Cells hidden by the first pass stay hidden.
        if (context.columns is null && delimiter != '\0' && !linesOfNames)
        {
            foreach (var row in rows)
            {
                context.EmitColumns(row, null, 0, true);
            }
        }

        foreach (var row in rows)
        {
            context.current = row;
            var cells = row.Cells;
            if (context.columns is not null)
            {
                var (name, group, detail) = FromColumns(cells, context.columns);
                // A row shifted by leading tabs with no server in its column is not dropped
                // silently. It gets a note ending in NoServerInRow, which SaysAServerMayBeMissing
                // looks for.
                if (name.Length == 0 && row.EmptyCells > 0)
                {
                    var firstCell = cells.Select(Unquote).FirstOrDefault(cell => cell.Length > 0);
                    if (firstCell is not null)
                    {
                        context.Note(Reportable(firstCell) + NoServerInRow);
                        continue;
                    }
                }

                context.Add(name, group, detail, true);
            }
            else if (linesOfNames && cells.Count > 1)
            {
                var found = new List<string>();
                for (var i = 0; i < cells.Count; i++)
                {
                    var cell = Unquote(cells[i]);
                    // A port in the next cell joins the name and is skipped: db1 then 1433 gives
                    // db1,1433.
                    if (i + 1 < cells.Count && IsPort(cells[i + 1]) && !cell.Contains(','))
                    {
                        cell = cell + "," + Unquote(cells[++i]);
                    }

                    found.Add(cell);
                }

                string? firstName = null;
                var read = 0;
                for (var i = 0; i < found.Count; i++)
                {
                    // In a comma list every name is equal. With other delimiters, a later name may
                    // be a group or a description, so it gets a note. place counts the found
                    // cells, whether read or not.
                    if (context.Add(found[i], null, i > 0 && delimiter != ',' ? OneOfNames(i + 1, found.Count) : null, true))
                    {
                        firstName ??= Normalize(found[i]);
                        read++;
                    }
                }

                if (delimiter != ',' && read > 1)
                {
                    context.Note($"{firstName}: {read - 1} more name(s) on its line were read as servers; untick the ones that are a group or a description");
                }

                if (firstName is not null)
                {
                    // Hidden cells behind a password word may have been servers, so their number
                    // is reported.
                    var behind = BehindAKey(cells);
                    if (behind > 0)
                    {
                        context.Note(NamesNotRead(firstName, behind));
                    }
                }
            }
            else
            {
                var (name, group, detail, used) = FromPlain(cells);
                // unused counts the non-empty cells past the name, group and description. Add also
                // returns true for a repeat, so a repeat gets this note too.
                var unused = cells.Skip(used).Count(f => Unquote(f).Length > 0);
                if (context.Add(name, group, detail, true) && unused > 0)
                {
                    context.Note($"{Normalize(name)}: {unused} more column(s) on its line were not used");
                }
            }
        }

        return context.Finish();
    }

    /// <summary>What a text is replaced by, and how strongly it says the rest of its row holds a secret.</summary>
    private static Verdict Hidden(string text)
    {
        // A text already holding a placeholder comes back as that placeholder, with no key and no
        // spill. Text hidden once, for example by WithoutSecrets, therefore comes out the same
        // when read again.
        if (PlaceholderIn(text) is { } placeholder)
        {
            return new Verdict(placeholder, Key.No, false, false);
        }

        // A text too long to search is hidden whole and taints the rest of its row.
        if (text.Length > MaxJudged)
        {
            return new Verdict(HiddenLine, Key.No, false, true);
        }

        var server = Normalize(text);
        // admin: followed by a blank is prose and goes on to the checks below. admin:db1 gets its
        // own placeholder.
        if (server.Length > 6 && server.StartsWith("admin:", StringComparison.OrdinalIgnoreCase) && !char.IsWhiteSpace(server[6]))
        {
            return new Verdict(HiddenAdmin, Key.No, false, false);
        }

        if (IsServerName(server) || IsPort(text))
        {
            var host = HostOf(server);
            var whole = host.Length == server.Length;
            // A name whose host is a password word stays when it has no protocol, instance or port
            // and only marks a password word; with any of them it is hidden and spills. pwd stays,
            // while pwd,1433 is hidden.
            if (Secrets.IsWord(host))
            {
                return new Verdict(whole ? null : HiddenLine, Secrets.KeyOf(host), whole, !whole);
            }

            // A kept name may still end in a spelled-out password word, as dbPassword does. That
            // makes it a strong key for the taint of its row.
            return new Verdict(null, whole && Secrets.KeyOf(server) == Key.Strong ? Key.Strong : Key.No, false, false);
        }

        // Anything else goes to Secrets.Of. Only a password spills; a login or a colon is hidden
        // alone.
        return Secrets.Of(text) switch
        {
            Hide.Password => new Verdict(HiddenLine, Secrets.KeyOf(text), Secrets.IsWord(text), true),
            Hide.Login => new Verdict(HiddenLogin, Key.No, false, false),
            Hide.Colon => new Verdict(HiddenColon, Key.No, false, false),
            _ => new Verdict(null, Secrets.KeyOf(text), Secrets.IsWord(text), false),
        };
    }

    /// <summary>The placeholder a text already holds, if any.</summary>
    private static string? PlaceholderIn(string text)
    {
        foreach (var placeholder in placeholders)
        {
            // Contains, not equals: a cell holding a placeholder among other text counts as that
            // placeholder.
            if (text.Contains(placeholder, StringComparison.Ordinal))
            {
                return placeholder;
            }
        }

        return null;
    }

    /// <summary>The text with every placeholder replaced by a space, so a placeholder's own words are not judged.</summary>
    private static string WithoutPlaceholders(string text)
    {
        foreach (var placeholder in placeholders)
        {
            // The space keeps the words on each side apart.
            text = text.Replace(placeholder, " ");
        }

        return text;
    }

    /// <summary>The text a note may repeat: its placeholder when it is hidden, else the text cut to its first characters.</summary>
    private static string Reportable(string text)
    {
        var instead = Hidden(text).Instead;
        if (instead is null)
        {
            if (text.Length <= MaxReported)
            {
                return text;
            }

            // A name of 100 characters is cut to its first 80 and an ellipsis. A hidden text is
            // never repeated, only its placeholder.
            instead = text[..MaxReported] + "…";
        }

        return instead;
    }

    /// <summary>The number of tabs a line starts with, ignoring spaces and a byte order mark between them.</summary>
    private static int LeadingTabs(string line)
    {
        // Blanks and byte order marks between tabs are passed over, so space, tab, space, tab
        // counts 2.
        var tabs = 0;
        foreach (var ch in line)
        {
            if (ch == '\t')
            {
                tabs++;
            }
            else if (ch != ' ' && ch != '\uFEFF')
            {
                break;
            }
        }

        return tabs;
    }

    /// <summary>The number of hidden cells that follow a password word or another hidden cell on a row.</summary>
    private static int BehindAKey(List<string> row)
    {
        var afterKey = false;
        var count = 0;
        foreach (var cell in row)
        {
            var value = Unquote(cell);
            if (value.Length == 0)
            {
                continue;
            }

            var hidden = PlaceholderIn(value) == HiddenLine;
            if (afterKey && hidden)
            {
                count++;
            }

            // Cells db1, password, then two hidden cells give 2.
            afterKey |= hidden || Hidden(value).Word;
        }

        return count;
    }

    /// <summary>True when the server, host, label or port cell of a row is only a password word.</summary>
    private static bool NameIsAWord(List<string> row, Columns columns)
    {
        bool Word(int index)
        {
            if (index >= 0 && index < row.Count)
            {
                var value = Unquote(row[index]);
                if (value.Length > 0)
                {
                    return Secrets.IsWord(value) || Secrets.IsWord(HostOf(Normalize(value)));
                }
            }

            return false;
        }

        return Word(columns.Server) || Word(columns.Host) || Word(columns.Label) || Word(columns.Port);
    }

    /// <summary>
    /// CRLF, a lone CR and LF all end a line. The indexes of this array are the line numbers used
    /// everywhere, box included.
    /// </summary>
    private static string[] SplitLines(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    private static bool IsComment(string line)
        => line.StartsWith('#') || line.StartsWith("--") || line.StartsWith("//");

    /// <summary>
    /// -- and // are both two characters long.
    /// </summary>
    private static string CommentMark(string line)
        => line.StartsWith('#') ? "#" : line[..2];

    /// <summary>The server a connection string on the line names, looking at no more than eight keywords.</summary>
    private static string? ConnectionStringServer(string line, bool connectionColumn)
    {
        var count = 0;
        // At most eight keyword matches are tried, and the first one NamesTheServer accepts wins.
        // Server=db1;Database=x gives db1.
        for (var match = ServerKeyword.Match(line); match.Success && count < 8; match = match.NextMatch(), count++)
        {
            if (NamesTheServer(line, match.Groups["keyword"].Index, connectionColumn))
            {
                return match.Groups["value"].Value.Trim();
            }
        }

        return null;
    }

    /// <summary>True when the first line that is not a comment names a connection string column.</summary>
    private static bool HasConnectionColumn(string[] lines)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || IsComment(line) || SeparatorHint.IsMatch(line))
            {
                continue;
            }

            // Only the first line that is not blank, a comment or a sep= line is looked at. It is
            // split on every separator at once, with no regard to quotes.
            return line.Split('\t', ';', '|', ',').Any(field => connectionColumns.Contains(ColumnName(field)));
        }

        return false;
    }

    /// <summary>
    /// True when the keyword at the given place belongs to a connection string: another keyword=value part
    /// stands beside it, nothing stands before it, or it follows a quote, a bracket, a colon, a semicolon, an
    /// equals sign or a tab while no other column names a server.
    /// </summary>
    private static bool NamesTheServer(string line, int keyword, bool connectionColumn)
    {
        static bool Closing(string part) => !part.Any(char.IsLetterOrDigit);
        static bool KeyAndValue(string part) => part.TrimStart().IndexOf('=') > 0;

        var parts = line.Split(';');
        var index = 0;
        var offset = 0;
        // Finds the ;-separated part that holds the keyword. offset is where that part starts in
        // the line.
        while (index < parts.Length - 1 && keyword > offset + parts[index].Length)
        {
            offset += parts[index].Length + 1;
            index++;
        }

        // The nearest part on each side that holds a letter or a digit decides. When it is a
        // keyword=value pair, this keyword belongs to a connection string.
        for (var i = index - 1; i >= 0; i--)
        {
            if (Closing(parts[i]))
            {
                continue;
            }

            if (KeyAndValue(parts[i]))
            {
                return true;
            }

            break;
        }

        for (var i = index + 1; i < parts.Length; i++)
        {
            if (Closing(parts[i]))
            {
                continue;
            }

            if (KeyAndValue(parts[i]))
            {
                return true;
            }

            break;
        }

        // Next, a keyword with nothing but blanks or punctuation before it counts.
        var before = line[..keyword];
        if (!before.Any(char.IsLetterOrDigit))
        {
            return true;
        }

        // trimmed is never empty here, since before holds a letter or a digit.
        var trimmed = before.TrimEnd();
        var marked = trimmed[^1] is '"' or '\'' or '(' or ':' or ';' or '=';
        // Otherwise it needs a quote, bracket, colon, semicolon or equals sign just before it, or
        // a tab among the blanks before it. It also needs either a connection string column in the
        // file or no other field that is a server name. web01, a tab, then server=db1 is therefore
        // not read as a connection string.
        return (marked || before.IndexOf('\t', trimmed.Length) >= 0)
            && (connectionColumn || !AnotherColumnIsAServer(line, keyword));
    }

    /// <summary>True when a field of the line other than the one holding the keyword is a server name.</summary>
    private static bool AnotherColumnIsAServer(string line, int keyword)
    {
        var quoted = false;
        var start = 0;
        // i runs one past the end so the last field is checked too. A separator between double
        // quotes does not end a field.
        for (var i = 0; i <= line.Length; i++)
        {
            if (i < line.Length)
            {
                if (line[i] == '"')
                {
                    quoted = !quoted;
                }

                if (quoted || line[i] is not ('\t' or ',' or ';' or '|'))
                {
                    continue;
                }
            }

            // The field holding the keyword is skipped. A port field is skipped as well, since
            // digits alone pass IsServerName.
            if (keyword < start || keyword > i)
            {
                var field = line[start..i];
                if (!IsPort(field) && IsServerName(Normalize(field)))
                {
                    return true;
                }
            }

            start = i + 1;
        }

        return false;
    }

    /// <summary>
    /// True when the text can be written as a server in a connection string: no longer than 256 characters,
    /// made of a host's characters, holding a letter or a digit, without the admin: prefix and with colons only
    /// as an address.
    /// </summary>
    private static bool IsServerName(string server)
    {
        var length = server.Length;
        // The pattern allows no blank or semicolon, so prose and connection strings fail here.
        if (length <= 0 || length > 256 || !ValidServer.IsMatch(server))
        {
            return false;
        }

        // A name of punctuation alone, such as (), is no server.
        if (!server.Any(char.IsLetterOrDigit))
        {
            return false;
        }

        if (server.StartsWith("admin:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return ColonsAreAnAddress(server);
    }

    /// <summary>
    /// Says whether the colons in a name, behind a known prefix, belong to an IPv6 address; a name without
    /// colons passes too.
    /// </summary>
    private static bool ColonsAreAnAddress(string server)
    {
        var protocol = server.IndexOf(':');
        if (protocol > 0 && IsKnownPrefix(server[..protocol]))
        {
            server = server[(protocol + 1)..];
        }

        if (!server.Contains(':'))
        {
            return true;
        }

        // A backslash or a comma ends the host part of the name; what follows them is an instance name or a
        // port, and is not looked at here.
        var index = server.IndexOfAny([Backslash, ',']);
        // Only the host is checked. tcp:[fe80::1],1433 passes; db1:1433 does not.
        return IsIpv6((index < 0 ? server : server[..index]).Trim('[', ']'));
    }

    /// <summary>True when the text is an IPv6 address.</summary>
    private static bool IsIpv6(string host)
        => IPAddress.TryParse(host, out var address) && address.AddressFamily == AddressFamily.InterNetworkV6;

    /// <summary>The host part of a name: without a leading protocol, an instance or a port.</summary>
    private static string HostOf(string server)
    {
        // Only tcp, np and lpc are taken off; admin: stays part of the host.
        var protocol = server.IndexOf(':');
        if (protocol > 0 && IsProtocol(server[..protocol]))
        {
            server = server[(protocol + 1)..];
        }

        var end = server.IndexOfAny([Backslash, ',']);
        return end < 0 ? server : server[..end];
    }

    /// <summary>A value with no value in it - nothing, blanks, NULL - is no description at all.</summary>
    private static string? Blank(string? value)
        => !string.IsNullOrWhiteSpace(value) && !value.Trim().Equals("NULL", StringComparison.OrdinalIgnoreCase)
            ? value.Trim()
            : null;

    /// <summary>
    /// The separator most lines are split by: a tab, a semicolon or a pipe, unless more lines are split by a
    /// comma that is not just a port; no separator when none splits a line.
    /// </summary>
    private static char DetectDelimiter(List<string> lines)
    {
        var best = '\0';
        var bestCount = 0;
        foreach (var candidate in new[] { '\t', ';', '|' })
        {
            // Ties go to the earlier candidate: tab, then semicolon, then pipe.
            var count = lines.Count(l => Split(l, candidate).Count > 1);
            if (count > bestCount)
            {
                best = candidate;
                bestCount = count;
            }
        }

        // A line counts for commas when it has three or more fields, or two whose second is not a
        // port. db1,1433 is a host and a port, not two cells.
        var commas = lines.Count(l =>
        {
            var fields = Split(l, ',');
            return fields.Count > 2 || (fields.Count == 2 && !IsPort(fields[1]));
        });
        // The comma wins only when it splits more lines than the best other separator. A file of
        // lines like db1,1433 gets no separator, so each line is one name.
        if (bestCount > 0 && bestCount >= commas)
        {
            return best;
        }

        return commas > 0 ? ',' : '\0';
    }

    /// <summary>
    /// True when the rows are lists of server names rather than a server with its group and description: some
    /// row has more cells than a plain row uses, rows of several cells differ in width, every cell is a server
    /// name, and no name repeats in the same later column.
    /// </summary>
    private static bool IsLinesOfNames(List<List<string>> rows)
    {
        // Some row must hold more non-empty cells than FromPlain uses for a name, group and
        // description.
        if (!rows.Any(r => r.Count(f => Unquote(f).Length > 0) > FromPlain(r).Used))
        {
            return false;
        }

        // Two rows of several cells with the same width look like a table rather than lists.
        if (rows.Where(r => r.Count > 1).GroupBy(r => r.Count).Any(g => g.Count() > 1))
        {
            return false;
        }

        var seen = new HashSet<(int, string)>();
        foreach (var row in rows)
        {
            var afterWord = false;
            for (var i = 0; i < row.Count; i++)
            {
                var cell = Unquote(row[i]);
                if (cell.Length == 0 || (i > 0 && IsPort(cell)))
                {
                    continue;
                }

                var placeholder = PlaceholderIn(cell);
                if (placeholder is not null)
                {
                    // A colon or login placeholder is allowed anywhere, a hidden line only after a
                    // password word. Any other placeholder means the rows are not lists.
                    if (placeholder == HiddenColon || placeholder == HiddenLogin || (placeholder == HiddenLine && afterWord))
                    {
                        continue;
                    }

                    return false;
                }

                if (!IsServerName(Normalize(cell)))
                {
                    return false;
                }

                afterWord |= Hidden(cell).Word;
                // The same name twice in the same later column looks like a group column. Names
                // are compared in capitals.
                if (i > 0 && !seen.Add((i, cell.ToUpperInvariant())))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>True when the text is one to five digits.</summary>
    private static bool IsPort(string value)
    {
        var text = Unquote(value);
        // Only the number of digits and their being digits are checked.
        return text.Length is > 0 and <= 5 && text.All(char.IsDigit);
    }

    private static List<string> Split(string line, char delimiter) => Split(line, delimiter, null);

    /// <summary>
    /// Splits a line by its separator, keeping a separator between double quotes in its cell, and records where
    /// each cell stands in the line without its surrounding blanks.
    /// </summary>
    private static List<string> Split(string line, char delimiter, List<(int, int)>? spans)
    {
        void Span(int start, int end)
        {
            if (spans is null)
            {
                return;
            }

            while (start < end && char.IsWhiteSpace(line[start]))
            {
                start++;
            }

            while (end > start && char.IsWhiteSpace(line[end - 1]))
            {
                end--;
            }

            spans.Add((start, end));
        }

        // Without a delimiter the whole line is one cell.
        if (delimiter == '\0')
        {
            Span(0, line.Length);
            return [Unquote(line)];
        }

        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        var from = 0;
        // A double quote only switches quoting and is not kept in the cell, so "a;b";c split on ;
        // gives a;b and c. The spans still cover the quotes, so a replaced quoted cell loses its
        // quotes too.
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                quoted = !quoted;
            }
            else if (ch == delimiter && !quoted)
            {
                cells.Add(cell.ToString().Trim());
                cell.Clear();
                Span(from, i);
                from = i + 1;
            }
            else
            {
                cell.Append(ch);
            }
        }

        cells.Add(cell.ToString().Trim());
        Span(from, line.Length);
        return cells;
    }

    private static string Unquote(string value) => value.Trim().Trim('"', '\'').Trim();

    private static string ColumnName(string field)
        => Unquote(field).Trim('[', ']').Replace(" ", "").ToLowerInvariant();

    private static bool IsColumnName(string field) => KnownColumns.Contains(ColumnName(field));

    /// <summary>
    /// The columns a heading row names, or null when it names neither a server nor a host. A lone instance
    /// column is read as the server column; a "name" column beside a host column is a label.
    /// </summary>
    private static Columns? Header(List<string> first)
    {
        var names = first.Select(ColumnName).ToList();

        // Find takes the first wanted name that is present, not the leftmost column. With both
        // SqlInstance and Name, SqlInstance is the server.
        int Find(string[] wanted)
        {
            foreach (var name in wanted)
            {
                var index = names.IndexOf(name);
                if (index >= 0)
                {
                    return index;
                }
            }

            return -1;
        }

        var server = Find(serverColumns);
        var host = Find(hostColumns);
        var instance = Find(instanceColumns);
        // A file with only an instance column reads it as the server.
        if (server < 0 && host < 0 && instance >= 0)
        {
            server = instance;
            instance = -1;
        }

        if (server < 0 && host < 0)
        {
            return null;
        }

        var label = -1;
        // Name beside a host column, as in ComputerName;Name, is a label.
        if (server >= 0 && host >= 0 && names[server] == "name")
        {
            label = server;
            server = -1;
        }

        return new Columns(server, host, instance, Find(portColumns), Find(groupColumns), Find(detailColumns), label);
    }

    /// <summary>The server, group and description a row of a file with headings gives.</summary>
    private static (string Name, string? Group, string? Detail) FromColumns(List<string> row, Columns columns)
    {
        string At(int index) => index < 0 || index >= row.Count ? "" : Unquote(row[index]);

        // The server column wins; the host column is used when the server cell is empty.
        var server = Normalize(At(columns.Server));
        if (server.Length == 0)
        {
            server = Normalize(At(columns.Host));
        }

        if (server.Length == 0)
        {
            return ("", null, null);
        }

        // A hidden name goes back unchanged so that Add notes its placeholder.
        if (PlaceholderIn(server) is not null)
        {
            return (server, null, null);
        }

        var label = At(columns.Label);
        if (columns.Label >= 0)
        {
            // A label naming the same machine either replaces the server or is dropped, so it is
            // not repeated in the description.
            var named = ServerInName(label, server);
            if (named is not null)
            {
                server = named;
                label = "";
            }
            else if (IsTheMachine(label, server))
            {
                label = "";
            }
        }

        var instance = At(columns.Instance);
        // The instance is appended unless it is MSSQLSERVER, the name of the default instance, or
        // NULL, or unless the server already has an instance or a port.
        if (instance.Length > 0 && !instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            && !instance.Equals("NULL", StringComparison.OrdinalIgnoreCase) && !server.Contains('\\') && !server.Contains(','))
        {
            server = server + "\\" + instance;
        }

        var port = At(columns.Port);
        // The port is appended unless it is 0 or 1433, the default port, or unless the server
        // already has an instance or a port. Host db1, instance SALES and port 1500 give
        // db1\SALES.
        if (IsPort(port) && port != "0" && port != "1433" && !server.Contains(',') && !server.Contains('\\'))
        {
            server = server + "," + port;
        }

        // The label and the description are joined with a middle dot; a blank or NULL one is left
        // out.
        var detail = string.Join(" · ", new[] { Blank(label), Blank(At(columns.Detail)) }.Where(x => x != null));
        return (server, At(columns.Group), detail);
    }

    /// <summary>
    /// The server a label names when it is the same machine as the host column: the label when it is more
    /// complete, or the host with the label's instance or port.
    /// </summary>
    private static string? ServerInName(string name, string host)
    {
        var server = Normalize(name);
        if (!IsServerName(server))
        {
            return null;
        }

        // A host that already has an instance or a port is kept as it is.
        if (host.IndexOfAny([Backslash, ',']) >= 0)
        {
            return null;
        }

        var sameHost = ServerNameKey.ShortHost(ServerNameKey.Of(server)) == ServerNameKey.ShortHost(ServerNameKey.Of(host));
        var end = server.IndexOfAny([Backslash, ',']);
        // Without an instance or a port, the label wins only when ShortHost finds both the same
        // and the label has a dot the host lacks.
        if (end < 0)
        {
            return sameHost && server.Contains('.') && !host.Contains('.') ? server : null;
        }

        // With an instance or a port the label is taken, except when it is the same host without a
        // dot while the host has one. Then the host keeps its dots and takes the label's instance
        // or port.
        return !sameHost || !host.Contains('.') || server[..end].Contains('.') ? server : host + server[end..];
    }

    /// <summary>True when a label only names the machine the server runs on.</summary>
    private static bool IsTheMachine(string name, string server)
    {
        var machine = Normalize(name);
        return IsServerName(machine) && machine.IndexOfAny([Backslash, ',']) < 0
            && ServerNameKey.Same(ServerNameKey.Of(machine), ServerNameKey.Of(HostOf(server)));
    }

    /// <summary>
    /// The server, group and description of a row without headings, and the number of cells that makes: a port
    /// in the second cell joins the name.
    /// </summary>
    private static (string Name, string? Group, string? Detail, int Used) FromPlain(List<string> row)
    {
        // row[0] always exists, since Split returns at least one cell.
        var name = Unquote(row[0]);
        var used = 1;
        if (row.Count > 1 && IsPort(row[1]) && !name.Contains(','))
        {
            name = name + "," + Unquote(row[1]);
            used = 2;
        }

        // used + 2 also counts the group and description cells. db1;1433;Prod;Main gives db1,1433,
        // Prod, Main and 4.
        return (name, row.Count > used ? Unquote(row[used]) : null, row.Count > used + 1 ? Unquote(row[used + 1]) : null, used + 2);
    }

    /// <summary>
    /// A name as a connection string writes it: without quotes and brackets around a host, empty for NULL or
    /// dashes, and with host:port written as host,port.
    /// </summary>
    private static string Normalize(string server)
    {
        // Trailing commas go first, so db1, reads as db1.
        server = Unquote(server.Trim().TrimEnd(','));
        // Brackets around a plain host are dropped, so [db1] gives db1. An IPv6 address keeps
        // them, because its colons would otherwise read as a port.
        if (server.Length > 2 && server[0] == '[' && server.IndexOf(']') == server.Length - 1 && !IsIpv6(server[1..^1]))
        {
            server = server[1..^1];
        }

        // NULL, an empty text, and rules of dashes or equals signs such as ----- under a heading
        // all give an empty name.
        if (server.Equals("NULL", StringComparison.OrdinalIgnoreCase) || server.All(ch => ch is ' ' or '-' or '='))
        {
            return "";
        }

        var colon = server.IndexOf(':');
        var protocol = colon > 0 && IsProtocol(server[..colon]) ? server[..(colon + 1)] : "";
        var rest = server[protocol.Length..];
        var hostPort = HostColonPort.Match(rest);
        // host:port becomes host,port, so tcp:db1:1433 gives tcp:db1,1433. admin:1433 is left
        // alone, since its host would be a prefix.
        if (hostPort.Success && !IsKnownPrefix(hostPort.Groups[1].Value))
        {
            return protocol + hostPort.Groups[1].Value + "," + hostPort.Groups[2].Value;
        }

        // [fe80::1]:1433 gives [fe80::1],1433.
        var bracketPort = BracketColonPort.Match(rest);
        if (bracketPort.Success)
        {
            return protocol + bracketPort.Groups[1].Value + "," + bracketPort.Groups[2].Value;
        }

        return server;
    }

    private static bool IsProtocol(string value)
        => value.Equals("tcp", StringComparison.OrdinalIgnoreCase)
            || value.Equals("np", StringComparison.OrdinalIgnoreCase)
            || value.Equals("lpc", StringComparison.OrdinalIgnoreCase);

    private static bool IsKnownPrefix(string value)
        => IsProtocol(value) || value.Equals("admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What a text is replaced by (null when it stays), how strongly its words name a password, whether it is
    /// a password word alone, and whether it taints the rest of its row.
    /// </summary>
    private readonly record struct Verdict(
        string? Instead,
        Key Key = Key.No,
        bool Word = false,
        bool Spills = false);

    /// <summary>How sure a text's words are to name a password.</summary>
    private enum Key
    {
        No = 0,

        /// <summary>A secret, token, credential or key word, or pass and pw.</summary>
        Weak = 1,

        /// <summary>password, passwd, pwd and the other spelled-out password words.</summary>
        Strong = 2
    }

    /// <summary>How much of the rest of a row is hidden after a cell that names or holds a secret.</summary>
    private enum Taint
    {
        /// <summary>
        /// Ordered from weakest to strongest. EmitColumns compares them with &gt; and &gt;= and
        /// only ever raises a row's taint.
        /// </summary>
        None = 0,
        Note = 1,
        Rest = 2,
        All = 3
    }

    /// <summary>Finds passwords, keys and logins in a text.</summary>
    private static class Secrets
    {
        private const RegexOptions Options =
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled;

        /// <summary>Words that are a password by themselves.</summary>
        private const string FullWords =
            @"passwords?|passwd|passphrase|passcode|wachtwoord|passwort|kennwort|contrase[nñ]a";

        /// <summary>The password words together with pwd.</summary>
        private const string LongWords =
            @"passwords?|passwd|passphrase|passcode|wachtwoord|passwort|kennwort|contrase[nñ]a|pwd";

        /// <summary>The French two-word spelling.</summary>
        private const string Phrase = @"mot\s+de\s+passe";

        /// <summary>The words that are a secret next to a password but not a password by themselves.</summary>
        private const string OtherWords = @"secrets?|tokens?|credentials?|api[\s_\-]?keys?";

        /// <summary>The English abbreviations.</summary>
        private const string ShortWords = "pass|pw";

        /// <summary>
        /// The start of a word: no letter or digit before it, or a change from a small to a capital letter.
        /// </summary>
        private const string WordStart = @"(?:(?<![\p{L}\p{N}])|(?-i:(?<=[a-z])(?=[A-Z]))|(?-i:(?<=[A-Z])(?=[A-Z][a-z])))";

        /// <summary>
        /// What has to follow a secret name for it to be an assignment: an optional closing bracket or quote,
        /// then a colon or an equals sign.
        /// </summary>
        private const string BeforeValue = @"\s*(?:[""'\]\)]+\s*)?[:=]";

        /// <summary>True when a whole line assigns a password, a key or a secret, or builds a credential in a script.</summary>
        public static bool InLine(string line) => Line.IsMatch(WithoutPlaceholders(line)) || Script.IsMatch(WithoutPlaceholders(line));

        /// <summary>What part of a text has to be hidden.</summary>
        public static Hide Of(string text)
        {
            if (text.Length > MaxJudged)
            {
                return Hide.Password;
            }

            text = WithoutPlaceholders(text);

            // A password is looked for before a login and a colon, so a text with both is hidden
            // as a password. Switch matches only capital -P and -U.
            if (Line.IsMatch(text) || Assigned.IsMatch(text) || Script.IsMatch(text) || Switch.IsMatch(text)
                || MentionNextToMore(text))
            {
                return Hide.Password;
            }

            if (UserAndPassword.IsMatch(text))
            {
                return Hide.Login;
            }

            return ColonBetweenWords(text) ? Hide.Colon : Hide.No;
        }

        /// <summary>True when the whole text is a password word, a secret word or the French two-word spelling.</summary>
        public static bool IsWord(string text) => Word.IsMatch(Bare(text));

        /// <summary>How sure the text is to name a password: a spelled-out password word is strong, a secret word or an abbreviation weak.</summary>
        public static Key KeyOf(string text)
        {
            var bare = Bare(text);
            // Bare strips punctuation at both ends, so "Password": still reads as Password.
            if (bare.Length == 0 || bare.Length > MaxJudged)
            {
                return Key.No;
            }

            // Strong for a whole spelled-out password word, or one ending the text at a word
            // start, as in sa_password or SQLPassword. Weak for a whole secret word or
            // abbreviation, or one that is the last blank-separated word, as in db pass.
            return LongWord.IsMatch(bare) || EndsWithLongWord.IsMatch(bare)
                ? Key.Strong
                : Word.IsMatch(bare) || EndsWithOtherWord.IsMatch(bare)
                    ? Key.Weak
                    : Key.No;
        }

        /// <summary>The text without the characters other than letters and digits at its start and end.</summary>
        private static string Bare(string text)
        {
            var start = 0;
            var end = text.Length;
            while (start < end && !char.IsLetterOrDigit(text[start]))
            {
                start++;
            }

            while (end > start && !char.IsLetterOrDigit(text[end - 1]))
            {
                end--;
            }

            return text[start..end];
        }

        /// <summary>True when a password or secret word stands in a text that also holds other letters or digits.</summary>
        private static bool MentionNextToMore(string text)
        {
            // A password word alone, such as a heading Password, is not hidden; next to other
            // letters or digits, as in sa Password, it is.
            for (var match = Mention.Match(text); match.Success; match = match.NextMatch())
            {
                if (text.Remove(match.Index, match.Length).Any(char.IsLetterOrDigit))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when a word of the text holds a colon that is not an address, a port, a protocol, a path or a
        /// time made of digits.
        /// </summary>
        private static bool ColonBetweenWords(string text)
        {
            foreach (var raw in text.Split(Blanks, StringSplitOptions.RemoveEmptyEntries))
            {
                var token = Scheme.Replace(raw.Trim('"', '\'', '(', ')', '{', '}', '<', '>', ',', ';', '.'), "");

                var scheme = token.IndexOf(':');
                if (scheme > 0 && ServerListParser.IsProtocol(token[..scheme]))
                {
                    token = token[(scheme + 1)..];
                }

                if (token.Contains(':') && !IsAddress(token))
                {
                    var colon = token.IndexOf(':');
                    while (colon >= 0)
                    {
                        // A colon counts only inside a word. It must not be first or last, not
                        // part of ::, and not before / or \ as in C:\data. It must not stand
                        // between two digits as in 10:30, and what follows must not be digits
                        // alone as in dbx:1433. user:secret counts.
                        if (colon != 0 && colon != token.Length - 1 && token[colon - 1] != ':'
                            && token[colon + 1] is not (':' or '/' or '\\')
                            && (!char.IsDigit(token[colon - 1]) || !char.IsDigit(token[colon + 1])))
                        {
                            var next = token.IndexOf(':', colon + 1);
                            var part = next >= 0 ? token[(colon + 1)..next] : token[(colon + 1)..];
                            if (!part.All(char.IsDigit))
                            {
                                return true;
                            }
                        }

                        colon = token.IndexOf(':', colon + 1);
                    }
                }
            }

            return false;
        }

        /// <summary>True when the word is an IPv6 address, bracketed or followed by a comma and a port.</summary>
        private static bool IsAddress(string token)
        {
            var close = token.IndexOf(']');
            return IsIpv6(token.StartsWith('[') && close > 0 ? token[1..close] : token.Split(',')[0]);
        }

        /// <summary>
        /// A password assigned with a colon or an equals sign, a secret, token or key assigned with an equals
        /// sign, or a user and a password inside an address.
        /// </summary>
        private static readonly Regex Line = new(
            @"(?:password|passwd|pwd)\s*(?:[""']\s*)?[:=]|(?:secret|token|key)\s*(?:[""']\s*)?=|://[^\s/@:]+:[^\s/@]+@",
            Options);

        /// <summary>A PowerShell secure string or credential.</summary>
        private static readonly Regex Script = new(@"securestring|pscredential", Options);

        /// <summary>A password, secret or abbreviation name followed by an assignment.</summary>
        private static readonly Regex Assigned = new(
            @$"(?:{LongWords})[\p{{L}}\p{{N}}_.\-]{{0,30}}{BeforeValue}"
            + @$"|(?:{Phrase}|{OtherWords}|{WordStart}(?:{ShortWords}))\s*(?:[""'\]\)]+\s*)?[:=]", Options);

        /// <summary>A password or secret word standing on its own, a password word with digits after it included.</summary>
        private static readonly Regex Mention = new(
            @$"(?<!\p{{N}})(?:(?:{FullWords})\d*|pwd)(?![\p{{L}}\p{{N}}_\-])|(?<![\p{{L}}\p{{N}}])(?:{Phrase}|{OtherWords}|pass|pw)(?![\p{{L}}\p{{N}}_\-])",
            Options);

        /// <summary>A whole text that is one password word, secret word, abbreviation or the two-word spelling.</summary>
        private static readonly Regex Word = new(
            @$"^(?:{FullWords}|pwd|{Phrase}|{OtherWords}|{ShortWords})$", Options);

        /// <summary>A whole text that is one spelled-out password word.</summary>
        private static readonly Regex LongWord = new(@$"^(?:{FullWords}|pwd|{Phrase})$", Options);

        /// <summary>A spelled-out password word at the end of a text, with up to four digits after it.</summary>
        private static readonly Regex EndsWithLongWord = new(
            @$"{WordStart}(?:{FullWords}|pwd|{Phrase})$|{WordStart}(?:{FullWords})\d{{1,4}}$", Options);

        /// <summary>A secret word or an abbreviation as the last word of a text.</summary>
        private static readonly Regex EndsWithOtherWord = new(@$"(?:^|\s)(?:{OtherWords}|{ShortWords})$", Options);

        /// <summary>A user name and a password separated by a colon or a slash and followed by an at-sign.</summary>
        private static readonly Regex UserAndPassword = new(
            @"[^\s:/@]{1,64}[:/][^\s/@]{1,128}@[^\s@]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>A sqlcmd -P password switch, alone or next to a -U login.</summary>
        private static readonly Regex Switch = new(
            @"(?<![\w\-])-P\s+\S|(?<![\w\-])-U\s*\S.*(?<![\w\-])-P\S|(?<![\w\-])-P\S.*(?<![\w\-])-U\s*\S",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>A URL scheme like http:// at the start of a word.</summary>
        private static readonly Regex Scheme = new(@"^(?:[a-z][a-z0-9+.\-]*:)+//", Options);

        /// <summary>The spaces and tabs a text is split into words by.</summary>
        private static readonly char[] Blanks = [' ', '\t'];
    }

    /// <summary>What part of a text has to be hidden.</summary>
    private enum Hide
    {
        /// <summary>Nothing about it is hidden.</summary>
        No = 0,

        /// <summary>A password, a key or a secret.</summary>
        Password = 1,

        /// <summary>A user name and a password.</summary>
        Login = 2,

        /// <summary>A colon that is neither an address nor a user name.</summary>
        Colon = 3
    }

    /// <summary>One line as read, split into its cells.</summary>
    private sealed class Row
    {
        public Row(int line, string text, char delimiter, string lead)
        {
            Line = line;
            Text = text;
            Lead = lead;
            // Spans must match Cells one to one; StartAt and WriteBack rely on that.
            Cells = Split(text, delimiter, Spans);
        }

        /// <summary>The number of the line in the text.</summary>
        public int Line { get; }

        /// <summary>The line as read, trimmed.</summary>
        public string Text { get; }

        /// <summary>The tabs the line started with.</summary>
        public string Lead { get; }

        /// <summary>The cells the row was read into; a hidden cell holds its placeholder.</summary>
        public List<string> Cells { get; }

        /// <summary>The empty cells put before the row's own cells.</summary>
        public int EmptyCells { get; private set; }

        /// <summary>Where each cell stands in <see cref="Text"/>.</summary>
        public List<(int, int)> Spans { get; } = new();

        /// <summary>The cells that were replaced by a placeholder.</summary>
        public SortedSet<int> Replaced { get; } = new();

        /// <summary>Puts the given number of empty cells before the row's own cells.</summary>
        public void StartAt(int column)
        {
            EmptyCells = column;
            for (var i = 0; i < column; i++)
            {
                // An inserted cell gets an empty span at 0. It is empty, so it is never replaced.
                Cells.Insert(0, "");
                Spans.Insert(0, (0, 0));
            }
        }

        /// <summary>True when the cell was written between double quotes.</summary>
        public bool InQuotes(int cell)
        {
            var (start, end) = Spans[cell];
            return end - start >= 2 && Text[start] == '"' && Text[end - 1] == '"';
        }
    }

    /// <summary>The indexes of the server, host, instance, port, group, detail and label columns; -1 where there is none.</summary>
    private sealed record Columns(int Server, int Host, int Instance, int Port, int Group, int Detail, int Label);

    /// <summary>Collects the servers and notes of an import while the rows are walked.</summary>
    private sealed class Context
    {
        /// <summary>
        /// servers and notes are set when the Context is made. said, seen, current and the columns
        /// are set by Parse once there are rows.
        /// </summary>
        public List<ImportedServer> servers = null!;
        public List<(int Line, string Note)> notes = null!;
        public HashSet<(int Line, string Note)> said = null!;
        public Row current = null!;
        public string[]? box;
        public HashSet<string> seen = null!;
        public string source = null!;
        public Row? headings;
        public Columns? columns;

        /// <summary>
        /// Notes are sorted by line, and OrderBy keeps the order of notes on the same line.
        /// </summary>
        public ServerListResult Finish()
            => new(servers, notes.OrderBy(n => n.Line).Select(n => n.Note).ToList());

        public void Note(string note)
        {
            // A note holding a placeholder is given once per line; other notes may repeat.
            if (PlaceholderIn(note) is not null && !said.Add((current.Line, note)))
            {
                return;
            }

            notes.Add((current.Line, note));
        }

        /// <summary>Hides the cells of a row that hold a secret, and those a secret beside them taints.</summary>
        public void EmitColumns(Row row, Columns? columns, int width, bool keyNames)
        {
            var cells = row.Cells;

            void Replace(int index, string instead)
            {
                if (cells[index] == instead)
                {
                    return;
                }

                cells[index] = instead;
                row.Replaced.Add(index);
            }

            // a row no wider than its headings
            var inWidth = columns is not null && cells.Count <= width;

            // a server, host, label or port cell that is only a password word hides every other cell of the row
            var passwordNames = columns is not null && NameIsAWord(cells, columns);

            // a label column beside a host column counts as a name only when it names that host
            var labelNames = false;
            // labelNames needs a host that is a server name and a label that names the same
            // machine, either more fully or as the host itself.
            if (columns is not null && columns.Label >= 0 && columns.Label < cells.Count
                && columns.Host >= 0 && columns.Host < cells.Count)
            {
                var normalized = Normalize(Unquote(cells[columns.Host]));
                var label = Unquote(cells[columns.Label]);
                labelNames = normalized.Length > 0 && IsServerName(normalized)
                    && (ServerInName(label, normalized) is not null || IsTheMachine(label, normalized));
            }

            var taint = Taint.None;
            var lead = false;
            var lost = false;
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = Unquote(cells[i]);
                if (cell.Length == 0)
                {
                    continue;
                }

                var named = columns is not null
                    && (i == columns.Server || i == columns.Host || i == columns.Instance
                        || (i == columns.Label && labelNames) || (i == columns.Port && IsPort(cell)));

                bool mistaken;
                // A server, host, label or port cell that is a password word alone makes the row
                // read as keys and values, so every cell but the password words is hidden.
                if (passwordNames)
                {
                    mistaken = !Secrets.IsWord(cell);
                }
                else if (columns is null)
                {
                    // Without headings a taint hides every later cell. In the keyNames pass, a
                    // port right after a key name is the one exception.
                    mistaken = taint != Taint.None && (!lead || !IsPort(cell));
                }
                else if (named)
                {
                    // A name column is hidden only by the strongest taint.
                    mistaken = taint == Taint.All;
                }
                else
                {
                    // Other columns are hidden from Rest up. Note spares only the group column of
                    // a row no wider than its headings.
                    mistaken = taint >= Taint.Rest || (taint == Taint.Note && (!inWidth || i != columns.Group));
                }

                lead = false;
                if (mistaken)
                {
                    Replace(i, PlaceholderIn(cell) ?? ServerListParser.HiddenLine);
                    // Set only when taint from another cell hid a name, not in the keys and values
                    // case.
                    lost |= named && !passwordNames;
                    continue;
                }

                var verdict = Hidden(cell);
                if (verdict.Instead is { } instead)
                {
                    Replace(i, instead);
                }

                var whatItSays = verdict.Spills ? Taint.Rest : Taint.None;
                if (verdict.Key != Key.No)
                {
                    // a cell that stays as it is and is not a password word alone
                    var login = verdict.Instead is null && !verdict.Word;
                    // Without headings, a cell that is hidden or a password word alone hides all
                    // that follows. A kept cell that only mentions a key does so only in the
                    // keyNames pass.
                    if (columns is null)
                    {
                        if (!login)
                        {
                            whatItSays = Taint.All;
                        }
                        else if (keyNames)
                        {
                            // a port may still follow the key name
                            whatItSays = Taint.All;
                            lead = true;
                        }
                    }
                    else if (login && i == columns.Label && !labelNames)
                    {
                        // A kept label that mentions a key and does not name the host hides
                        // everything after it, names included.
                        whatItSays = Taint.All;
                    }
                    else if (login)
                    {
                        // A kept cell that mentions a key hides the other columns after it, but
                        // not the names.
                        whatItSays = Taint.Rest;
                    }
                    else if (i == columns.Label)
                    {
                        // A label that is hidden or a word alone: a spelled-out password word
                        // hides everything after it, a weaker word only the other columns.
                        whatItSays = verdict.Key == Key.Strong ? Taint.All : Taint.Rest;
                    }
                    else if (i == columns.Server || i == columns.Host)
                    {
                        // A server or host cell that mentions a key spares the later names when it
                        // is kept, and hides them too when it is hidden.
                        whatItSays = verdict.Instead is null ? Taint.Rest : Taint.All;
                    }
                    else
                    {
                        // In any other column, only a spelled-out password word standing alone
                        // hides the names after it.
                        whatItSays = verdict.Key == Key.Strong && verdict.Word ? Taint.All : Taint.Rest;
                    }
                }

                if (whatItSays > taint)
                {
                    taint = whatItSays;
                }
            }

            if (lost)
            {
                // a name that was hidden must not survive in its server or host column
                foreach (var index in new[] { columns!.Server, columns.Host })
                {
                    if (index >= 0 && index < cells.Count
                        && Unquote(cells[index]).Length > 0 && PlaceholderIn(cells[index]) is null)
                    {
                        Replace(index, HiddenLine);
                    }
                }
            }

            WriteBack(row);
        }

        /// <summary>Hides the cells of a heading row that are not column names; after a password word, every one of them.</summary>
        public void FileCells(Row row)
        {
            var after = false;
            for (var i = 0; i < row.Cells.Count; i++)
            {
                var cell = Unquote(row.Cells[i]);
                if (cell.Length == 0)
                {
                    continue;
                }

                // a known column name, or a word of letters and underscores, is a heading
                if (IsColumnName(cell) || (ColumnName(cell).All(ch => char.IsLetter(ch) || ch == '_')
                    && cell.Count(char.IsWhiteSpace) < 2))
                {
                    // A heading is a known column name, or letters and underscores with at most
                    // one blank, like Server Name. A password word among the headings hides every
                    // later cell that is not a heading.
                    after |= Secrets.IsWord(cell);
                    continue;
                }

                // After a password heading a cell is hidden whatever it holds; before one, only
                // when Hidden says so.
                var instead = after ? PlaceholderIn(cell) ?? HiddenLine : Hidden(cell).Instead;
                if (instead is { } value && value != cell)
                {
                    row.Cells[i] = value;
                    row.Replaced.Add(i);
                }
            }

            WriteBack(row);
        }

        /// <summary>
        /// Rewrites the cells a secret was found in where they were, leaving the rest of the line alone -
        /// quotes, spacing and columns included - so the screen and the list keep the file's own words.
        /// </summary>
        public void WriteBack(Row row)
        {
            // Nothing is written when no cell was replaced or when no box was given.
            if (row.Replaced.Count == 0 || box is null)
            {
                return;
            }

            // Replaced is sorted, so the spans are visited left to right and the text between them
            // is copied as it stands. Text was trimmed, so the leading tabs come back from Lead,
            // which is empty unless the row is tab separated.
            var text = new StringBuilder(row.Lead);
            var last = 0;
            foreach (var index in row.Replaced)
            {
                var (start, end) = row.Spans[index];
                text.Append(row.Text, last, start - last).Append(row.Cells[index]);
                last = end;
            }

            box[row.Line] = text.Append(row.Text, last, row.Text.Length - last).ToString();
        }

        public bool Add(string name, string? group, string? detail, bool suggested = true)
        {
            // A hidden name is noted with its placeholder and not added.
            if (PlaceholderIn(name) is { } missing)
            {
                Note(missing);
                return false;
            }

            var server = Normalize(name);
            if (server.Length == 0)
            {
                // A name that is empty after Normalize, such as NULL or dashes, is left out
                // without a note.
                return false;
            }

            if (!IsServerName(server))
            {
                Note(ServerListParser.Reportable(name));
                return false;
            }

            // A host that is a password word alone is never added, and the note is HiddenLine
            // rather than the name.
            if (Secrets.IsWord(HostOf(server)))
            {
                Note(ServerListParser.HiddenLine);
                return false;
            }

            // A repeat, by ServerNameKey.Of, is not added again but still counts as read.
            if (!seen.Add(ServerNameKey.Of(server)))
            {
                return true;
            }

            var withheld = false;

            string? KeptCell(string? value)
            {
                var kept = Blank(value);
                if (kept is null)
                {
                    return null;
                }

                // A group or description that would be hidden is dropped, and the server gets a
                // note instead.
                if (Hidden(kept).Instead is null)
                {
                    return kept;
                }

                withheld = true;
                return null;
            }

            servers.Add(new ImportedServer(server, KeptCell(group), source, KeptCell(detail)) { Suggested = suggested });
            if (withheld)
            {
                Note($"{server}: a column that may hold a password was not shown");
            }

            return true;
        }
    }
}
