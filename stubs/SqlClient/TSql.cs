// Stand-in for SQL Server (not project code): turns the T-SQL that the programs send into
// PostgreSQL. [bracketed] names become quoted lower-case names (SQL Server's names are case-blind,
// PostgreSQL folds plain names to lower case), @parameters lower-case, uniqueidentifier uuid and
// SCOPE_IDENTITY() lastval(), DROP PROCEDURE DROP FUNCTION (procedures are functions there); a
// batch is split into its statements, and IF [NOT] EXISTS (...) becomes a guard that SqlCommand
// checks before it runs the statement that follows.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal class TSqlStatement
    {
        public string Text = "";
        public string Guard;
        public bool GuardNegated;
        public string UseDatabase;
    }

    internal static class TSql
    {
        static readonly Regex Token = new Regex(
            @"(?<ws>\s+)|(?<comment>--[^\n]*|/\*.*?\*/)|(?<str>N?'(?:[^']|'')*')|(?<br>\[(?:[^\]]|\]\])*\])" +
            @"|(?<var>@@?\w+)|(?<word>[A-Za-z_#][\w$#]*)|(?<other>.)", RegexOptions.Singleline);

        static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "SELECT", "INSERT", "UPDATE", "DELETE", "DROP", "CREATE", "ALTER", "USE", "IF", "SET", "TRUNCATE" };

        public static string Name(string bracketed)
        {
            string name = bracketed.Substring(1, bracketed.Length - 2).Replace("]]", "]").ToLowerInvariant();
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public static List<TSqlStatement> Translate(string sql)
        {
            var statements = new List<List<string>>();
            var current = new List<string>();
            int depth = 0;
            bool lineStart = true;
            foreach (Match m in Token.Matches(sql))
            {
                string text = m.Value;
                if (m.Groups["ws"].Success || m.Groups["comment"].Success)
                {
                    lineStart |= text.Contains("\n");
                    if (current.Count > 0) current.Add(" ");
                    continue;
                }
                bool atLineStart = lineStart;
                lineStart = false;
                if (m.Groups["br"].Success) text = Name(text);
                else if (m.Groups["var"].Success) text = text.ToLowerInvariant();
                else if (m.Groups["word"].Success)
                {
                    // Without a semicolon, a new statement starts only where a listed keyword
                    // begins a line outside brackets; SQL Server also splits statements that share
                    // a line.
                    if (depth == 0 && atLineStart && StatementStarts.Contains(text) && current.Any(t => t != " "))
                    {
                        statements.Add(current);
                        current = new List<string>();
                    }
                    if (text.Equals("uniqueidentifier", StringComparison.OrdinalIgnoreCase)) text = "uuid";
                    if (text.Equals("SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase)) text = "lastval";
                    if (text.Equals("PROCEDURE", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(current.LastOrDefault(t => t != " "), "DROP", StringComparison.OrdinalIgnoreCase)) text = "FUNCTION";
                }
                else if (text == "(") depth++;
                else if (text == ")") depth--;
                else if (text == ";" && depth == 0)
                {
                    statements.Add(current);
                    current = new List<string>();
                    continue;
                }
                current.Add(text);
            }
            statements.Add(current);
            return statements.Select(t => string.Concat(t).Trim()).Where(t => t != "").Select(Parse).ToList();
        }

        static readonly Regex Use = new Regex(@"^USE\s+(""(?:[^""]|"""")*""|\w+)$", RegexOptions.IgnoreCase);
        static readonly Regex If = new Regex(@"^IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);

        static TSqlStatement Parse(string text)
        {
            var statement = new TSqlStatement { Text = text };
            Match use = Use.Match(text);
            if (use.Success)
                statement.UseDatabase = use.Groups[1].Value.Trim('"').Replace("\"\"", "\"");
            Match guard = If.Match(text);
            if (guard.Success)
            {
                // The condition runs to the bracket that closes EXISTS (; the rest is the statement.
                int depth = 1, i = guard.Length;
                for (bool quoted = false; depth > 0; i++)
                {
                    if (text[i] == '\'') quoted = !quoted;
                    else if (!quoted && text[i] == '(') depth++;
                    else if (!quoted && text[i] == ')') depth--;
                }
                statement.GuardNegated = guard.Groups[1].Success;
                statement.Guard = text.Substring(guard.Length, i - guard.Length - 1);
                statement.Text = text.Substring(i).Trim();
            }
            return statement;
        }
    }
}
