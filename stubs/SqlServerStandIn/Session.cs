// Stand-in for SQL Server: one client's session. It runs plain statements on SQLite, with T-SQL variables
// and parameters bound as SQLite parameters, and itself runs only the T-SQL that the shipped procedures
// use: CREATE PROCEDURE, DECLARE, SET, IF ... ELSE, BEGIN ... END and EXEC (@sql).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlError : Exception
    {
        public SqlError(string message) : base(message)
        {
        }
    }

    public class Procedure
    {
        public string Name;
        /// <summary>Each parameter with its default value (null when it has none).</summary>
        public Dictionary<string, object> Parameters = Session.NewVariables();
        public string Body;
    }

    public class Session : IDisposable
    {
        const ushort SelectCommand = 0xC1, InsertCommand = 0xC3, DeleteCommand = 0xC4, UpdateCommand = 0xC5;

        readonly SqliteConnection connection;
        readonly ConcurrentDictionary<string, Procedure> procedures;

        public Session(string dbPath, ConcurrentDictionary<string, Procedure> procedures)
        {
            this.procedures = procedures;
            connection = new SqliteConnection("Data Source=" + dbPath);
            connection.Open();
        }

        public void Dispose() => connection.Dispose();

        /// <summary>A new set of T-SQL variables, their names case-insensitive.</summary>
        public static Dictionary<string, object> NewVariables() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The value of variable name, or the error SQL Server gives for an undeclared one.</summary>
        public static object Variable(Dictionary<string, object> vars, string name)
        {
            if (!vars.TryGetValue(name, out object value))
            {
                throw new SqlError("Must declare the scalar variable \"" + name + "\".");
            }
            return value;
        }

        public void Execute(string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        public void Rollback()
        {
            try
            {
                Execute("ROLLBACK");
            }
            catch (SqliteException)
            {
                // SQLite has already ended the transaction
            }
        }

        public void RunBatch(string sql, Dictionary<string, object> variables, TokenWriter writer)
        {
            var tokens = Token.Read(sql);
            Run(sql, tokens, 0, tokens.Count, variables, writer);
        }

        public void Call(string name, List<string> names, List<object> values, Dictionary<string, object> frame, TokenWriter writer)
        {
            // Only the last part of a dotted name is kept, so schema.P and P find the same
            // procedure, whereas SQL Server resolves the schema.
            name = name.Split('.').Last().Trim('[', ']');
            if (!procedures.TryGetValue(name, out Procedure procedure))
            {
                throw new SqlError("Could not find stored procedure '" + name + "'.");
            }
            foreach (var parameter in procedure.Parameters)
            {
                // Parameters with no default start as null here, so a call that leaves one out
                // runs with NULL; SQL Server stops with an error that the parameter was expected
                // but not supplied.
                frame[parameter.Key] = parameter.Value;
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (!frame.ContainsKey(names[i]))
                {
                    throw new SqlError(names[i] + " is not a parameter for procedure " + name + ".");
                }
                frame[names[i]] = values[i];
            }
            RunBatch(procedure.Body, frame, writer);
        }

        void Run(string sql, List<Token> t, int from, int to, Dictionary<string, object> vars, TokenWriter writer)
        {
            for (int i = from; i < to;)
            {
                if (t[i].Is(";"))
                {
                    i++;
                    continue;
                }
                int end = StatementEnd(t, i, to);
                RunStatement(sql, t, i, end, vars, writer);
                i = end;
            }
        }

        void RunStatement(string sql, List<Token> t, int i, int end, Dictionary<string, object> vars, TokenWriter writer)
        {
            string word = t[i].Word;
            if (word == "BEGIN")
            {
                Run(sql, t, i + 1, MatchingEnd(t, i, end), vars, writer);
            }
            else if (word == "IF")
            {
                int condition = ConditionEnd(t, i + 1, end);
                int thenEnd = StatementEnd(t, condition, end);
                if (Equals(new Expression(t, vars).Evaluate(i + 1, condition), true))
                {
                    RunStatement(sql, t, condition, thenEnd, vars, writer);
                }
                else if (thenEnd < end && t[thenEnd].Word == "ELSE")
                {
                    RunStatement(sql, t, thenEnd + 1, end, vars, writer);
                }
            }
            else if (word == "DECLARE")
            {
                foreach (var (start, stop) in Split(t, i + 1, end))
                {
                    int equals = t.FindIndex(start, stop - start, x => x.Is("="));
                    // The declared type is ignored here and the variable keeps the type of its
                    // expression, as SET below also does; SQL Server converts the value to the
                    // declared type.
                    vars[t[start].Text] = equals < 0 ? null : new Expression(t, vars).Evaluate(equals + 1, stop);
                }
            }
            else if (word == "SET" && t[i + 1].Kind == TokenKind.Variable)
            {
                Variable(vars, t[i + 1].Text);
                if (!t[i + 2].Is("="))
                {
                    throw new SqlError("Incorrect syntax near '" + t[i + 2].Text + "'.");
                }
                vars[t[i + 1].Text] = new Expression(t, vars).Evaluate(i + 3, end);
            }
            else if (word == "SET")
            {
                // SET options such as NOCOUNT do not change what the stand-in sends
            }
            else if ((word == "EXEC" || word == "EXECUTE") && t[i + 1].Is("("))
            {
                object text = new Expression(t, vars).Evaluate(i + 1, end);
                RunBatch(Convert.ToString(text, CultureInfo.InvariantCulture), NewVariables(), writer);
            }
            else if (word == "CREATE" && (t[i + 1].Word == "PROC" || t[i + 1].Word == "PROCEDURE"))
            {
                CreateProcedure(sql, t, i + 2, end, vars);
            }
            else
            {
                RunSql(sql.Substring(t[i].Start, t[end - 1].End - t[i].Start), t.GetRange(i, end - i), vars, writer);
            }
        }

        void CreateProcedure(string sql, List<Token> t, int i, int end, Dictionary<string, object> vars)
        {
            var procedure = new Procedure();
            while ((t[i].Kind == TokenKind.Word && t[i].Word != "AS") || t[i].Is("."))
            {
                procedure.Name = t[i++].Text;
            }
            int body = t.FindIndex(i, end - i, x => x.Word == "AS");
            foreach (var (start, stop) in Split(t, t[i].Is("(") ? i + 1 : i, t[body - 1].Is(")") ? body - 1 : body))
            {
                int equals = t.FindIndex(start, stop - start, x => x.Is("="));
                procedure.Parameters[t[start].Text] = equals < 0 ? null
                    : new Expression(t, vars).Evaluate(equals + 1, t[stop - 1].Word.StartsWith("OUT") ? stop - 1 : stop);
            }
            procedure.Body = sql.Substring(t[body + 1].Start, t[end - 1].End - t[body + 1].Start);
            // A procedure whose name already exists is replaced silently here; SQL Server refuses
            // with an error that an object of that name already exists.
            procedures[procedure.Name] = procedure;
        }

        void RunSql(string text, List<Token> tokens, Dictionary<string, object> vars, TokenWriter writer)
        {
            using var command = connection.CreateCommand();
            // select Top n ... (SelectPagination_By_Sql) becomes select ... LIMIT n
            Match top = Regex.Match(text, @"^select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            // Only a leading select top with a literal count is rewritten. TOP (@n), or TOP in a
            // subquery, reaches SQLite unchanged, and SQLite has no TOP.
            command.CommandText = top.Success ? "select " + text.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : text;
            foreach (Token variable in tokens.Where(x => x.Kind == TokenKind.Variable && !x.Text.StartsWith("@@")))
            {
                object value = Variable(vars, variable.Text);
                if (!command.Parameters.Contains(variable.Text))
                {
                    // Decimal values are bound as double, so they lose the exact scale SQL Server
                    // keeps for them.
                    command.Parameters.AddWithValue(variable.Text, value is decimal number ? (double)number : value ?? DBNull.Value);
                }
            }
            using SqliteDataReader reader = command.ExecuteReader();
            if (reader.FieldCount > 0)
            {
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                writer.Result(names, rows);
                writer.StatementDone(SelectCommand, rows.Count);
                return;
            }
            switch (tokens[0].Word)
            {
                case "INSERT": writer.StatementDone(InsertCommand, reader.RecordsAffected); break;
                case "UPDATE": writer.StatementDone(UpdateCommand, reader.RecordsAffected); break;
                case "DELETE": writer.StatementDone(DeleteCommand, reader.RecordsAffected); break;
                default: writer.StatementDone(0, -1); break;
            }
        }

        /// <summary>The end of the statement at i: a BEGIN ... END block, an IF with its branches, else the next ; (or ELSE) outside parentheses and CASE.</summary>
        static int StatementEnd(List<Token> t, int i, int to)
        {
            if (t[i].Word == "BEGIN")
            {
                return MatchingEnd(t, i, to) + 1;
            }
            if (t[i].Word == "IF")
            {
                int thenEnd = StatementEnd(t, ConditionEnd(t, i + 1, to), to);
                return thenEnd < to && t[thenEnd].Word == "ELSE" ? StatementEnd(t, thenEnd + 1, to) : thenEnd;
            }
            if (t[i].Word == "CREATE")
            {
                return to;
            }
            int depth = 0;
            for (int j = i; j < to; j++)
            {
                if (t[j].Is("(") || t[j].Word == "CASE") depth++;
                else if (t[j].Is(")") || t[j].Word == "END") depth--;
                else if (depth == 0 && (t[j].Is(";") || t[j].Word == "ELSE")) return j;
            }
            return to;
        }

        static int ConditionEnd(List<Token> t, int i, int to)
        {
            string[] starts = { "BEGIN", "SET", "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "EXEC", "EXECUTE", "IF" };
            int depth = 0;
            for (int j = i; j < to; j++)
            {
                if (t[j].Is("(")) depth++;
                else if (t[j].Is(")")) depth--;
                else if (depth == 0 && starts.Contains(t[j].Word)) return j;
            }
            throw new SqlError("Incorrect syntax near 'IF'.");
        }

        static int MatchingEnd(List<Token> t, int i, int to)
        {
            int depth = 0;
            for (int j = i; j < to; j++)
            {
                if (t[j].Word == "BEGIN" || t[j].Word == "CASE") depth++;
                else if (t[j].Word == "END" && --depth == 0) return j;
            }
            throw new SqlError("Incorrect syntax: BEGIN without END.");
        }

        /// <summary>The parts of t[from..to) between commas outside parentheses.</summary>
        static IEnumerable<(int, int)> Split(List<Token> t, int from, int to)
        {
            int depth = 0, start = from;
            for (int j = from; j < to; j++)
            {
                if (t[j].Is("(")) depth++;
                else if (t[j].Is(")")) depth--;
                else if (depth == 0 && t[j].Is(","))
                {
                    yield return (start, j);
                    start = j + 1;
                }
            }
            if (start < to)
            {
                yield return (start, to);
            }
        }
    }

    public enum TokenKind { Word, Variable, String, Number, Symbol }

    public class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Start, End;

        public string Word => Kind == TokenKind.Word ? Text.ToUpperInvariant() : "";

        public bool Is(string symbol) => Kind == TokenKind.Symbol && Text == symbol;

        public static List<Token> Read(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int close = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? s.Length : close + 2;
                    continue;
                }
                var token = new Token { Start = start };
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
                {
                    var text = new StringBuilder();
                    i = s.IndexOf('\'', i) + 1;
                    while (i < s.Length && (s[i] != '\'' || (i + 1 < s.Length && s[i + 1] == '\'')))
                    {
                        if (s[i] == '\'') i++;
                        text.Append(s[i++]);
                    }
                    i++;
                    token.Kind = TokenKind.String;
                    token.Text = text.ToString();
                }
                else if (char.IsDigit(c))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    token.Kind = TokenKind.Number;
                }
                else if (c == '[' || c == '"')
                {
                    int close = s.IndexOf(c == '[' ? ']' : '"', i + 1);
                    i = close < 0 ? s.Length : close + 1;
                    token.Kind = TokenKind.Word;
                    token.Text = s.Substring(start + 1, i - start - 2);
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    token.Kind = c == '@' ? TokenKind.Variable : TokenKind.Word;
                }
                else
                {
                    i += i + 1 < s.Length && (s.Substring(i, 2) is "<=" or ">=" or "<>" or "!=") ? 2 : 1;
                    token.Kind = TokenKind.Symbol;
                }
                token.End = i;
                token.Text ??= s.Substring(start, i - start);
                tokens.Add(token);
            }
            return tokens;
        }
    }

    /// <summary>T-SQL expressions of variables, literals, + - * /, comparisons and CAST, as the shipped procedures use them.</summary>
    public class Expression
    {
        readonly List<Token> t;
        readonly Dictionary<string, object> vars;
        int i, to;

        public Expression(List<Token> tokens, Dictionary<string, object> variables)
        {
            t = tokens;
            vars = variables;
        }

        public object Evaluate(int from, int end)
        {
            i = from;
            to = end;
            object value = Comparison();
            if (i != to)
            {
                throw new SqlError("Incorrect syntax near '" + t[i].Text + "'.");
            }
            return value;
        }

        object Comparison()
        {
            object left = Sum();
            if (i < to && t[i].Kind == TokenKind.Symbol && t[i].Text is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=")
            {
                string op = t[i++].Text;
                object right = Sum();
                if (left == null || right == null)
                {
                    return false;
                }
                int order = IsNumber(left) && IsNumber(right)
                    ? Convert.ToDouble(left).CompareTo(Convert.ToDouble(right))
                    : string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                return op switch
                {
                    "=" => order == 0,
                    "<" => order < 0,
                    ">" => order > 0,
                    "<=" => order <= 0,
                    ">=" => order >= 0,
                    _ => order != 0,
                };
            }
            return left;
        }

        object Sum()
        {
            object value = Product();
            while (i < to && (t[i].Is("+") || t[i].Is("-")))
            {
                bool plus = t[i++].Is("+");
                object right = Product();
                value = value == null || right == null ? null
                    : plus && value is string && right is string ? (string)value + (string)right
                    : Arithmetic(value, right, plus ? '+' : '-');
            }
            return value;
        }

        object Product()
        {
            object value = Unary();
            while (i < to && (t[i].Is("*") || t[i].Is("/")))
            {
                char op = t[i++].Text[0];
                object right = Unary();
                value = value == null || right == null ? null : Arithmetic(value, right, op);
            }
            return value;
        }

        object Unary()
        {
            if (i < to && t[i].Is("-"))
            {
                i++;
                object value = Unary();
                return value == null ? null : Arithmetic(0L, value, '-');
            }
            return Primary();
        }

        object Primary()
        {
            if (i >= to)
            {
                throw new SqlError("Incorrect syntax: an expression is missing.");
            }
            Token token = t[i++];
            switch (token.Kind)
            {
                case TokenKind.String:
                    return token.Text;
                case TokenKind.Number:
                    // A literal with a point becomes a double here; SQL Server reads it as
                    // decimal.
                    return token.Text.Contains('.') ? double.Parse(token.Text, CultureInfo.InvariantCulture) : long.Parse(token.Text, CultureInfo.InvariantCulture);
                case TokenKind.Variable:
                    object value = Session.Variable(vars, token.Text);
                    return value is int or short or byte ? Convert.ToInt64(value) : value;
            }
            if (token.Word == "NULL")
            {
                return null;
            }
            if (token.Is("("))
            {
                object value = Comparison();
                Expect(")");
                return value;
            }
            if (token.Word == "CAST")
            {
                Expect("(");
                object value = Comparison();
                if (t[i++].Word != "AS")
                {
                    throw new SqlError("Incorrect syntax near 'CAST'.");
                }
                string type = t[i].Word;
                int close = i;
                for (int depth = 0; !(depth == 0 && t[close].Is(")")); close++)
                {
                    depth += t[close].Is("(") ? 1 : t[close].Is(")") ? -1 : 0;
                }
                i = close + 1;
                if (value == null)
                {
                    return null;
                }
                // The length in VARCHAR(n) is ignored, so nothing is truncated, and types other
                // than CHAR and INT kinds return the value unchanged. Convert.ToInt64 rounds a
                // double to the nearest even integer (3.7 gives 4, 2.5 gives 2), whereas SQL
                // Server truncates (3.7 gives 3).
                return type.Contains("CHAR") ? Convert.ToString(value, CultureInfo.InvariantCulture)
                    : type.Contains("INT") ? Convert.ToInt64(value, CultureInfo.InvariantCulture)
                    : value;
            }
            throw new SqlError("Incorrect syntax near '" + token.Text + "'.");
        }

        void Expect(string symbol)
        {
            if (i >= to || !t[i++].Is(symbol))
            {
                throw new SqlError("Incorrect syntax: '" + symbol + "' expected.");
            }
        }

        static bool IsNumber(object value) => value is long or int or double or decimal or bool;

        static object Arithmetic(object left, object right, char op)
        {
            if (!IsNumber(left) || !IsNumber(right))
            {
                if (!double.TryParse(Convert.ToString(left, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    || !double.TryParse(Convert.ToString(right, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    throw new SqlError("Conversion failed when converting the varchar value to data type int.");
                }
            }
            // Division by zero throws DivideByZeroException for two longs and gives infinity or
            // NaN for doubles; SQL Server raises a divide-by-zero error for both.
            if (left is long a && right is long b)
            {
                return op switch { '+' => a + b, '-' => a - b, '*' => a * b, _ => a / b };
            }
            double x = Convert.ToDouble(left, CultureInfo.InvariantCulture), y = Convert.ToDouble(right, CultureInfo.InvariantCulture);
            return op switch { '+' => x + y, '-' => x - y, '*' => x * y, _ => x / y };
        }
    }
}
