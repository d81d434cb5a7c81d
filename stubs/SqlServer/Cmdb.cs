// Stand-in for SQL Server: the CMDB database, kept in SQLite. It runs T-SQL batches statement by
// statement (IF, RAISERROR, EXEC and CREATE PROCEDURE here, every other statement bridged by TSql.cs)
// and keeps SQL Server's catalog: sysobjects and INFORMATION_SCHEMA.COLUMNS, read from SQLite's own
// schema, sys.servers (the linked servers: none unless the data adds them) and sys.procedures. It adds
// the functions DB_NAME(), OBJECT_ID(), LIKE with T-SQL patterns, and the xml methods nodes() and value().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// A single SQLite connection plays the server, and each batch runs under one lock. Procedures
    /// are kept as text and run again on EXEC. IF runs just the one statement after its condition,
    /// with no ELSE or BEGIN…END as SQL Server has.
    /// </summary>
    internal enum SqlType
    {
        NVarChar,
        Int,
        BigInt,
        Bit,
        UniqueIdentifier,
        DateTime,
        Float
    }

    internal sealed class Cmdb
    {
        internal sealed class Column
        {
            public string Name;
            public SqlType Type;
        }

        internal sealed class Result
        {
            public List<Column> Columns;
            public List<object[]> Rows;
            public long Count = -1;
        }

        internal sealed class SqlError : Exception
        {
            public SqlError(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Unlike SQL Server, sysobjects lists only tables (U) and views (V), so OBJECT_ID finds no
        /// procedure here. INFORMATION_SCHEMA.COLUMNS gives only these five columns, with no
        /// schema, nullability or default.
        /// </summary>
        private const string Catalog = @"
            CREATE TABLE IF NOT EXISTS [sys.servers] (server_id int, name nvarchar(128) COLLATE NOCASE, is_linked bit);
            CREATE TABLE IF NOT EXISTS [sys.procedures] (name nvarchar(128) COLLATE NOCASE PRIMARY KEY, parameters ntext, definition ntext);
            CREATE TEMP VIEW sysobjects AS
                SELECT rowid AS id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype FROM main.sqlite_master
                WHERE type IN ('table', 'view') AND substr(name, 1, 4) <> 'sys.' AND substr(name, 1, 7) <> 'sqlite_';
            CREATE TEMP VIEW [INFORMATION_SCHEMA.COLUMNS] AS
                SELECT o.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.cid + 1 AS ORDINAL_POSITION,
                    lower(trim(substr(c.type, 1, instr(c.type || '(', '(') - 1))) AS DATA_TYPE,
                    CASE WHEN instr(lower(c.type), 'char(') > 0 THEN CAST(substr(c.type, instr(c.type, '(') + 1) AS int) END AS CHARACTER_MAXIMUM_LENGTH
                FROM sysobjects o JOIN pragma_table_info(o.name, 'main') c;";

        private static readonly string[] StatementKeywords = { "SELECT", "INSERT", "UPDATE", "DELETE", "DROP", "CREATE", "ALTER", "EXEC", "EXECUTE", "RAISERROR", "IF" };

        private static readonly Regex CastColumn = new Regex(@"^CAST\s*\(.*\sAS\s+(\w+)\s*\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly SqliteConnection connection;
        private readonly object gate = new object();

        public Cmdb(string file)
        {
            Name = Path.GetFileNameWithoutExtension(file);
            connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            connection.CreateFunction("db_name", () => Name);
            connection.CreateFunction("object_id", (string name) => ObjectId(name));
            connection.CreateFunction("like", (string pattern, string value) => Like(pattern, value));
            connection.CreateFunction("xml_nodes", (string xml, string path) => XmlNodes(xml, path));
            connection.CreateFunction("xml_value", (string xml, string path, string type) => XmlValue(xml, path, type));
            Query(Catalog, new Dictionary<string, object>());
        }

        public string Name { get; }

        public List<Result> ExecuteBatch(string sql)
        {
            lock (gate)
            {
                List<Result> results = new List<Result>();
                Run(sql, new Dictionary<string, object>(), results);
                return results;
            }
        }

        private void Run(string sql, Dictionary<string, object> parameters, List<Result> results)
        {
            List<Token> tokens = TSql.Tokenize(sql);
            if (tokens.Count > 2 && tokens[0].Is("CREATE") && (tokens[1].Is("PROC") || tokens[1].Is("PROCEDURE")))
            {
                // the body of a procedure is the rest of its batch
                int body = tokens.FindIndex(t => t.Is("AS"));
                Query("INSERT INTO [sys.procedures] (name, parameters, definition) VALUES (@name, @parameters, @definition)", new Dictionary<string, object>
                {
                    { "@name", tokens[2].Identifier },
                    { "@parameters", string.Join(",", tokens.Take(body).Where(t => t.Kind == TokenKind.Variable).Select(t => t.Text)) },
                    { "@definition", sql.Substring(tokens[body + 1].Start) }
                });
                results.Add(new Result());
                return;
            }

            foreach (List<Token> statement in TSql.Split(tokens, ";"))
            {
                RunStatement(statement, parameters, results);
            }
        }

        private void RunStatement(List<Token> t, Dictionary<string, object> parameters, List<Result> results)
        {
            if (t[0].Is("IF"))
            {
                // IF <condition> <statement>: the statement starts at the first statement keyword outside parentheses
                int depth = 0, then = -1;
                for (int i = 1; i < t.Count && then < 0; i++)
                {
                    depth += t[i].Is("(") ? 1 : t[i].Is(")") ? -1 : 0;
                    if (depth == 0 && t[i].Kind == TokenKind.Word && StatementKeywords.Any(t[i].Is))
                    {
                        then = i;
                    }
                }
                if (then < 0)
                {
                    throw new SqlError("Incorrect syntax near the keyword 'IF'.");
                }
                Result condition = Query("SELECT CASE WHEN " + TSql.Translate(t.GetRange(1, then - 1)) + " THEN 1 ELSE 0 END", parameters);
                if (Convert.ToInt64(condition.Rows[0][0]) == 1)
                {
                    RunStatement(t.GetRange(then, t.Count - then), parameters, results);
                }
            }
            else if (t[0].Is("RAISERROR"))
            {
                // Only the message is used and the batch ends here whatever the severity, while
                // SQL Server goes on with the batch and sends a severity of 10 or less only as an
                // informational message.
                throw new SqlError(Convert.ToString(Literal(t[2], parameters), CultureInfo.InvariantCulture));
            }
            else if (t[0].Is("EXEC") || t[0].Is("EXECUTE"))
            {
                string name = t[1].Identifier;
                Result procedure = Query("SELECT parameters, definition FROM [sys.procedures] WHERE name = @name", new Dictionary<string, object> { { "@name", name } });
                if (procedure.Rows.Count == 0)
                {
                    throw new SqlError("Could not find stored procedure '" + name + "'.");
                }
                string[] names = procedure.Rows[0][0].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<List<Token>> args = TSql.Split(t.GetRange(2, t.Count - 2), ",");
                Dictionary<string, object> bound = new Dictionary<string, object>();
                for (int i = 0; i < names.Length; i++)
                {
                    // Arguments bind by position only, and extra ones are dropped. A missing one
                    // becomes NULL, where SQL Server raises an error for a parameter with no
                    // default.
                    bound[names[i]] = i < args.Count ? Literal(args[i][0], parameters) : null;
                }
                Run(procedure.Rows[0][1].ToString(), bound, results);
            }
            else
            {
                Result result = Query(TSql.Translate(t), parameters);
                if (result.Columns == null && !(t[0].Is("INSERT") || t[0].Is("UPDATE") || t[0].Is("DELETE")))
                {
                    result.Count = -1;
                }
                results.Add(result);
            }
        }

        private static object Literal(Token token, Dictionary<string, object> parameters)
        {
            switch (token.Kind)
            {
                case TokenKind.String:
                    return token.Text.Substring(1, token.Text.Length - 2).Replace("''", "'");
                case TokenKind.Number:
                    return token.Text.Contains('.') ? (object)double.Parse(token.Text, CultureInfo.InvariantCulture) : long.Parse(token.Text, CultureInfo.InvariantCulture);
                case TokenKind.Variable:
                    return parameters[token.Text];
                default:
                    return null;
            }
        }

        private Result Query(string sql, Dictionary<string, object> parameters)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    Result result = new Result();
                    if (reader.FieldCount == 0)
                    {
                        result.Count = reader.RecordsAffected;
                        return result;
                    }

                    result.Rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        result.Rows.Add(row);
                    }
                    result.Count = result.Rows.Count;
                    result.Columns = new List<Column>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // an unnamed CAST(… AS type) takes the type, as SQL Server gives it
                        Match cast = CastColumn.Match(reader.GetName(i));
                        result.Columns.Add(new Column
                        {
                            Name = cast.Success ? string.Empty : reader.GetName(i),
                            Type = TypeOf(cast.Success ? cast.Groups[1].Value : reader.GetDataTypeName(i), result.Rows.Select(r => r[i]))
                        });
                    }
                    return result;
                }
            }
        }

        // the SQL Server type of a column from its declared type, else from its values
        private static SqlType TypeOf(string declared, IEnumerable<object> values)
        {
            string d = (declared ?? string.Empty).ToLowerInvariant();
            object first = values.FirstOrDefault(v => !(v is DBNull));
            if (d == "uniqueidentifier")
            {
                return SqlType.UniqueIdentifier;
            }
            if (d == "bit")
            {
                return SqlType.Bit;
            }
            if (d.Contains("char") || d.Contains("text") || d == "xml" || d == "sysname")
            {
                return SqlType.NVarChar;
            }
            if (d.Contains("date"))
            {
                return SqlType.DateTime;
            }
            if (d == "float" || d == "real" || d == "money" || d == "decimal" || d == "numeric" || (!d.Contains("int") && first is double))
            {
                return SqlType.Float;
            }
            if (d.Contains("int") || first is long)
            {
                bool fits = values.All(v => v is DBNull || (Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue));
                return d != "bigint" && fits ? SqlType.Int : SqlType.BigInt;
            }
            return SqlType.NVarChar;
        }

        /// <summary>
        /// Only the one-argument form is registered and the schema part of the name is ignored,
        /// unlike SQL Server, which resolves the name in the given schema.
        /// </summary>
        private object ObjectId(string name)
        {
            if (name == null)
            {
                return null;
            }
            // the object's own name is the last part of [schema].[name]
            string objectName = TSql.Tokenize(name).Last().Identifier;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id FROM sysobjects WHERE name = @name COLLATE NOCASE";
                command.Parameters.AddWithValue("@name", objectName);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Matching always ignores case here, where SQL Server follows the collation.
        /// </summary>
        private static object Like(string pattern, string value)
        {
            if (pattern == null || value == null)
            {
                return null;
            }
            StringBuilder regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                int close = pattern[i] == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (pattern[i] == '%')
                {
                    regex.Append(".*");
                }
                else if (pattern[i] == '_')
                {
                    regex.Append('.');
                }
                else if (close > i)
                {
                    string set = pattern.Substring(i + 1, close - i - 1).Replace("\\", "\\\\").Replace("[", "\\[");
                    regex.Append('[').Append(set).Append(']');
                    i = close;
                }
                else
                {
                    regex.Append(Regex.Escape(pattern[i].ToString()));
                }
            }
            return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        // xml.nodes(path): the nodes as a JSON array of their markup, for json_each
        private static string XmlNodes(string xml, string path)
        {
            List<string> nodes = new List<string>();
            if (xml != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                foreach (XmlNode node in doc.SelectNodes(path))
                {
                    nodes.Add(node.OuterXml);
                }
            }
            return JsonSerializer.Serialize(nodes);
        }

        // node.value(path, type): the text of the first match, as the type
        private static object XmlValue(string xml, string path, string type)
        {
            if (xml == null)
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode node = doc.DocumentElement.SelectSingleNode(path);
            if (node == null)
            {
                return null;
            }
            string text = node.InnerText.Trim();
            switch (type.ToLowerInvariant())
            {
                case "bit":
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
                case "int":
                case "bigint":
                case "smallint":
                case "tinyint":
                    return long.Parse(text, CultureInfo.InvariantCulture);
                case "float":
                case "real":
                    return double.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return node.InnerText;
            }
        }
    }
}
