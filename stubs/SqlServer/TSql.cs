// Stand-in for SQL Server: the bridge from the T-SQL forms that the CMDB's callers send to SQLite.
// It rewrites forms, not statements: TOP n, N'…', sys. and INFORMATION_SCHEMA. names, dbo., string +,
// CONVERT, CROSS APPLY x.nodes(…), x.value(…, type), and in CREATE TABLE the case-insensitive
// comparison that SQL Server gives text and uniqueidentifier columns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Splits T-SQL into tokens and rewrites it token by token into SQLite text, with no parse of
    /// whole statements. T-SQL forms outside those handled pass through unchanged and may fail or
    /// act otherwise in SQLite.
    /// </summary>
    internal enum TokenKind
    {
        Word,
        Name,
        String,
        Number,
        Variable,
        Symbol
    }

    internal sealed class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Start;

        public bool Is(string word)
        {
            return (Kind == TokenKind.Word || Kind == TokenKind.Symbol) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        // an identifier without its brackets or quotes
        public string Identifier
        {
            get
            {
                if (Kind != TokenKind.Name)
                {
                    return Text;
                }
                string close = Text[0] == '[' ? "]" : "\"";
                return Text.Substring(1, Text.Length - 2).Replace(close + close, close);
            }
        }
    }

    internal static class TSql
    {
        /// <summary>
        /// SQLite's NOCASE folds only ASCII letters, so non-ASCII text compares by case here,
        /// unlike SQL Server's case-insensitive collations.
        /// </summary>
        private static readonly string[] CaseInsensitiveTypes = { "uniqueidentifier", "nvarchar", "varchar", "nchar", "char", "ntext", "text", "sysname" };

        public static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && At(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                    continue;
                }
                if (c == '/' && At(sql, i + 1) == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    continue;
                }

                TokenKind kind;
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    kind = TokenKind.String;
                    start = c == '\'' ? i : i + 1;
                    i = Closing(sql, start, '\'');
                }
                else if (c == '[' || c == '"')
                {
                    kind = TokenKind.Name;
                    i = Closing(sql, i, c == '[' ? ']' : '"');
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    kind = c == '@' ? TokenKind.Variable : TokenKind.Word;
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#' || sql[i] == '@'))
                    {
                        i++;
                    }
                }
                else if (char.IsDigit(c))
                {
                    kind = TokenKind.Number;
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'))
                    {
                        i++;
                    }
                }
                else
                {
                    kind = TokenKind.Symbol;
                    i += (c == '<' || c == '>' || c == '!' || c == '|') && "=>|".IndexOf(At(sql, i + 1)) >= 0 ? 2 : 1;
                }
                tokens.Add(new Token { Kind = kind, Text = sql.Substring(start, i - start), Start = start });
            }
            return tokens;
        }

        private static char At(string s, int i)
        {
            return i < s.Length ? s[i] : '\0';
        }

        // the index after the closing quote or bracket; a doubled one stands for itself
        private static int Closing(string s, int open, char close)
        {
            int i = open + 1;
            while (i < s.Length)
            {
                if (s[i] == close)
                {
                    if (At(s, i + 1) != close)
                    {
                        return i + 1;
                    }
                    i++;
                }
                i++;
            }
            throw new Cmdb.SqlError("Unclosed quotation mark after the character string '" + s.Substring(open) + "'.");
        }

        // the index of the token that closes the parenthesis at open
        public static int Matching(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Is("("))
                {
                    depth++;
                }
                else if (t[i].Is(")") && --depth == 0)
                {
                    return i;
                }
            }
            throw new Cmdb.SqlError("Incorrect syntax: a parenthesis is not closed.");
        }

        // the parts of t between the commas (or semicolons) outside parentheses
        public static List<List<Token>> Split(List<Token> t, string separator)
        {
            List<List<Token>> parts = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            foreach (Token token in t)
            {
                depth += token.Is("(") ? 1 : token.Is(")") ? -1 : 0;
                if (depth == 0 && token.Is(separator))
                {
                    parts.Add(new List<Token>());
                }
                else
                {
                    parts[parts.Count - 1].Add(token);
                }
            }
            return parts.Where(p => p.Count > 0).ToList();
        }

        public static string Translate(List<Token> t)
        {
            // CROSS APPLY x.nodes('path') AS alias(column): alias.column is the node
            Dictionary<string, string> nodeColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<int, int> nodesCalls = new Dictionary<int, int>();
            for (int i = 0; i + 1 < t.Count; i++)
            {
                int n = NodesCall(t, i);
                if (n >= 0)
                {
                    nodesCalls[i] = n;
                    nodeColumns[t[n + 5].Identifier] = t[n + 7].Identifier;
                }
            }

            bool createTable = t.Count > 1 && t[0].Is("CREATE") && t[1].Is("TABLE");
            List<string> output = new List<string>();
            string limit = null;
            int k = 0;
            while (k < t.Count)
            {
                Token token = t[k];
                Token next = k + 1 < t.Count ? t[k + 1] : null;
                string identifier = token.Kind == TokenKind.Word || token.Kind == TokenKind.Name ? token.Identifier : null;

                // Only TOP with a bare number is rewritten; TOP (n), PERCENT and WITH TIES stay as
                // written.
                if (token.Is("TOP") && k > 0 && (t[k - 1].Is("SELECT") || t[k - 1].Is("DISTINCT")) && next != null && next.Kind == TokenKind.Number)
                {
                    limit = next.Text;
                    k += 2;
                }
                else if (identifier != null && next != null && next.Is(".") && k + 2 < t.Count
                    && (identifier.Equals("sys", StringComparison.OrdinalIgnoreCase) || identifier.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)))
                {
                    output.Add("[" + identifier + "." + t[k + 2].Identifier + "]");
                    k += 3;
                }
                else if (identifier != null && identifier.Equals("dbo", StringComparison.OrdinalIgnoreCase) && next != null && next.Is("."))
                {
                    k += 2;
                }
                else if (token.Is("CROSS") && nodesCalls.TryGetValue(k + 1, out int n))
                {
                    output.Add("CROSS JOIN json_each(xml_nodes(" + Translate(t.GetRange(k + 2, n - k - 3)) + ", " + t[n + 2].Text + ")) AS " + t[n + 5].Text);
                    k = n + 9;
                }
                else if (identifier != null && next != null && next.Is(".") && k + 2 < t.Count
                    && nodeColumns.TryGetValue(identifier, out string nodeColumn) && t[k + 2].Identifier.Equals(nodeColumn, StringComparison.OrdinalIgnoreCase))
                {
                    output.Add(token.Text + ".value");
                    k += 3;
                }
                else if (token.Is(".") && next != null && next.Is("value") && k + 2 < t.Count && t[k + 2].Is("("))
                {
                    // receiver.value('path', 'type'): the receiver is already in output
                    string receiver = output[output.Count - 1];
                    output.RemoveAt(output.Count - 1);
                    while (output.Count >= 2 && output[output.Count - 1] == ".")
                    {
                        receiver = output[output.Count - 2] + "." + receiver;
                        output.RemoveRange(output.Count - 2, 2);
                    }
                    int close = Matching(t, k + 2);
                    List<List<Token>> args = Split(t.GetRange(k + 3, close - k - 3), ",");
                    string type = args[1][0].Identifier.Trim('\'');
                    output.Add("CAST(xml_value(" + receiver + ", " + Translate(args[0]) + ", '" + type + "') AS " + type + ")");
                    k = close + 1;
                }
                else if (token.Is("CONVERT") && next != null && next.Is("("))
                {
                    int close = Matching(t, k + 1);
                    List<List<Token>> args = Split(t.GetRange(k + 2, close - k - 2), ",");
                    string type = string.Join(string.Empty, args[0].Select(a => a.Text));
                    bool text = type.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0 || type.Equals("xml", StringComparison.OrdinalIgnoreCase);
                    output.Add("CAST(" + Translate(args[1]) + " AS " + (text ? "TEXT" : type) + ")");
                    k = close + 1;
                }
                else if (token.Is("+") && ((k > 0 && t[k - 1].Kind == TokenKind.String) || (next != null && next.Kind == TokenKind.String)))
                {
                    output.Add("||");
                    k++;
                }
                else if (createTable && token.Kind == TokenKind.Word && k > 0 && (t[k - 1].Kind == TokenKind.Word || t[k - 1].Kind == TokenKind.Name)
                    && CaseInsensitiveTypes.Contains(token.Text.ToLowerInvariant()))
                {
                    int end = next != null && next.Is("(") ? Matching(t, k + 1) : k;
                    output.Add(string.Join(string.Empty, t.GetRange(k, end - k + 1).Select(a => a.Text)) + " COLLATE NOCASE");
                    k = end + 1;
                }
                else
                {
                    output.Add(token.Text);
                    k++;
                }
            }

            StringBuilder sql = new StringBuilder();
            string previous = null;
            foreach (string part in output)
            {
                if (previous != null && part != "." && part != "," && part != ")" && previous != "." && previous != "(")
                {
                    sql.Append(' ');
                }
                sql.Append(part);
                previous = part;
            }
            if (limit != null)
            {
                sql.Append(" LIMIT ").Append(limit);
            }
            return sql.ToString();
        }

        // APPLY <receiver> . nodes ( 'path' ) [AS] alias ( column ): the index of "nodes" when t[apply] starts one, else -1
        private static int NodesCall(List<Token> t, int apply)
        {
            if (!t[apply].Is("APPLY"))
            {
                return -1;
            }
            for (int n = apply + 2; n + 8 < t.Count && !t[n].Is("("); n++)
            {
                if (t[n].Is("nodes") && t[n - 1].Is(".") && t[n + 1].Is("(") && t[n + 2].Kind == TokenKind.String && t[n + 3].Is(")")
                    && t[n + 4].Is("AS") && t[n + 6].Is("(") && t[n + 8].Is(")"))
                {
                    return n;
                }
            }
            return -1;
        }
    }
}
