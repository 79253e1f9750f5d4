using System.ComponentModel;
using System.Text;
using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.Core.Diagnostics;

/// <summary>Turns an exception into text a DBA can act on.</summary>
/// <remarks>
/// <para>
/// A SQL error is never a single line, and the part that names the cause
/// is often not the outermost one. The whole inner-exception chain is
/// therefore walked, up to six levels deep.
/// </para>
/// <para>
/// The errors are read from the <see cref="SqlException.Errors"/> collection
/// rather than from the exception's message, because each error there
/// carries its own number, level, state and line.
/// </para>
/// </remarks>
public static class ExceptionDetail
{
    /// <summary>The whole chain, for a log file: types, numbers, and every SQL error.</summary>
    public static string Describe(Exception ex)
    {
        var sb = new StringBuilder();
        var depth = 0;

        // Walks at most six exceptions, the outer one included; any deeper causes are left out of
        // the text.
        for (var current = ex; current is not null && depth < 6; current = current.InnerException)
        {
            // The outermost exception gets no prefix, so the first line of the text is the
            // top-level error.
            if (depth > 0)
                sb.Append("  caused by: ");

            sb.Append(current.GetType().Name).Append(": ")
              .AppendLine(OneLine(current.Message));

            if (current is SqlException sql)
            {
                // The indented block under each cause: "Msg 18461, Level 14,
                // State 1, Line ...: Login failed for user 'X'."
                foreach (SqlError error in sql.Errors)
                    sb.AppendLine($"    Msg {error.Number}, Level {error.Class}, State {error.State}, Line {error.LineNumber}: {OneLine(error.Message)}");
            }
            else if (current is Win32Exception win32)
            {
                sb.AppendLine($"    Windows error {win32.NativeErrorCode}");
            }

            depth++;
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>One line, for the status strip: "Msg 18461, Level 14, State 1: Login failed..."</summary>
    public static string Short(Exception ex)
    {
        // SqlException's Number, Class and State come from the first error in its collection, so
        // later errors are not shown here.
        if (ex is SqlException sql)
            return $"Msg {sql.Number}, Level {sql.Class}, State {sql.State}: {OneLine(sql.Message)}";
        return ex.GetType().Name + ": " + OneLine(ex.Message);
    }

    /// <summary>
    /// CR and LF each become a space, so "a\r\nb" gives "a  b" with two spaces.
    /// </summary>
    private static string OneLine(string text) => text.Replace("\r", " ").Replace("\n", " ").Trim();
}
