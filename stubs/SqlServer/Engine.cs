// Part of the SQL Server stand-in: the shared database, and a session per TDS connection that runs
// T-SQL. ScriptDom parses each batch; control flow (DECLARE, SET, IF/ELSE, BEGIN/END, WHILE,
// TRY/CATCH, RETURN, transactions, EXEC) runs here, and every other statement is rewritten by
// Rewriter and run on the session's own SQLite connection to one shared database file.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Imitates SQL Server for tests: each Session runs T-SQL batches parsed by ScriptDom, carries
/// control flow itself, and sends every other statement to its own SQLite connection on one shared
/// file, returning results as Event records. Where it differs from SQL Server, the notes below say
/// so.
/// </summary>
public enum ColType { Int, BigInt, Bit, Float, NVarChar, VarBinary, DateTime2 }
public abstract record Event;
public sealed record ResultSetEvent(string[] Names, ColType[] Types, List<object?[]> Rows) : Event;
public sealed record CountEvent(long Count) : Event;
public sealed record ErrorEvent(string Message, int Number = 50000) : Event;
public sealed record ReturnStatusEvent(int Status) : Event;
public sealed record TranEvent(Session Session, int EnvType) : Event;

public sealed class SqlError(string message, int number = 50000) : Exception(message)
{
    public int Number { get; } = number;
}

public sealed partial class Database
{
    private readonly Dictionary<string, Session> _appLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly string file;

    public Database(string file)
    {
        this.file = file;
        Delete();
        using var db = Open();
        foreach (var sql in Catalog.SysTables.Split(';'))
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    public Catalog Catalog { get; } = new();

    public SqliteConnection Open()
    {
        var db = new SqliteConnection($"Data Source={file};Pooling=False;Default Timeout=60");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=60000;";
        cmd.ExecuteNonQuery();
        return db;
    }

    public void Delete()
    {
        foreach (var f in new[] { file, file + "-wal", file + "-shm" })
            try { File.Delete(f); } catch (IOException) { }
    }

    public static IEnumerable<string> SplitBatches(string text) =>
        GoLine().Split(text).Where(b => !string.IsNullOrWhiteSpace(b));

    /// <summary>sp_getapplock: 0 when granted, -1 when the timeout passed first.</summary>
    public int GetAppLock(string resource, Session owner, int timeoutMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs < 0 ? int.MaxValue : timeoutMs);
        lock (_appLocks)
        {
            while (_appLocks.TryGetValue(resource, out var holder) && holder != owner)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return -1;
                Monitor.Wait(_appLocks, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            }
            _appLocks[resource] = owner;
            // Any grant returns 0, even one that came after waiting, and a repeat grant to the
            // same owner is not counted. SQL Server returns 1 for a grant after a wait, and it
            // needs one release per grant.
            return 0;
        }
    }

    public int ReleaseAppLock(string? resource, Session owner)
    {
        lock (_appLocks)
        {
            foreach (var key in _appLocks.Where(l => l.Value == owner && (resource == null || l.Key.Equals(resource, StringComparison.OrdinalIgnoreCase))).Select(l => l.Key).ToList())
                _appLocks.Remove(key);
            Monitor.PulseAll(_appLocks);
            // Returns 0 even when the owner held no such lock, where SQL Server returns -999.
            return 0;
        }
    }

    [GeneratedRegex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex GoLine();
}

public sealed partial class Session : IDisposable
{
    private static long s_transactions;
    private readonly Database _database;
    private readonly SqliteConnection _db;
    private Dictionary<string, object?> _vars = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _stringVars = new(StringComparer.OrdinalIgnoreCase);
    private List<Event> _events = new();
    private long _rowCount;
    private string? _lastError;
    private readonly List<string> _transactionLocks = new();
    private int _lastErrorNumber;

    public bool InTransaction { get; private set; }
    public long TransactionId { get; private set; }
    public bool NoCount { get; set; }

    public Session(Database database)
    {
        _database = database;
        _db = database.Open();
        // GETDATE and SYSDATETIME give UTC time here, while SQL Server's give the server's local
        // time.
        string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        foreach (var name in new[] { "SYSUTCDATETIME", "GETUTCDATE", "GETDATE", "SYSDATETIME" })
            _db.CreateFunction(name, Now, isDeterministic: false);
        _db.CreateFunction("NEWID", () => Guid.NewGuid().ToString(), isDeterministic: false);
        _db.CreateFunction("ERROR_MESSAGE", () => _lastError, isDeterministic: false);
        _db.CreateFunction("ERROR_NUMBER", () => (long)_lastErrorNumber, isDeterministic: false);
        // Severity and state are fixed at 16 and 1, whatever the error was.
        _db.CreateFunction("ERROR_SEVERITY", () => 16L, isDeterministic: false);
        _db.CreateFunction("ERROR_STATE", () => 1L, isDeterministic: false);
        _db.CreateFunction("QUOTENAME", (string? name) => name == null ? null : "[" + name.Replace("]", "]]") + "]");
        _db.CreateFunction("SCHEMA_NAME", (long id) => id >= 1 && id <= database.Catalog.Schemas.Count ? database.Catalog.Schemas[(int)id - 1] : null, isDeterministic: false);
        _db.CreateFunction("OBJECT_ID", (string name) =>
            database.Catalog.Tables.TryGetValue(string.Join(".", name.Split('.').Select(Rewriter.Unbracket).Where(p => !p.Equals("dbo", StringComparison.OrdinalIgnoreCase))), out var t) ? t.ObjectId : (long?)null, isDeterministic: false);
        _db.CreateFunction("DATEADD", (string unit, double n, string? date) => date == null ? null : ToText(Add(unit, n, Parse(date))));
        _db.CreateFunction("DATEDIFF", (string unit, string? a, string? b) => a == null || b == null ? (long?)null : Diff(unit, Parse(a), Parse(b)));
    }

    public void Dispose()
    {
        if (InTransaction) Rollback();
        _database.ReleaseAppLock(null, this);
        _db.Dispose();
    }

    public void Reset() => NoCount = false;

    // ── Transactions ────────────────────────────────────────────────────────

    public string? Begin()
    {
        // A nested BEGIN TRANSACTION does nothing, so @@TRANCOUNT never exceeds 1 and the first
        // COMMIT ends everything. SQL Server counts nested begins and commits only at the
        // outermost one.
        if (InTransaction) return null;
        Exec("BEGIN");
        InTransaction = true;
        TransactionId = Interlocked.Increment(ref s_transactions);
        return null;
    }

    public string? Commit() => End("COMMIT");
    public string? Rollback() => End("ROLLBACK");

    private string? End(string verb)
    {
        if (!InTransaction) return $"The {verb} TRANSACTION request has no corresponding BEGIN TRANSACTION.";
        InTransaction = false;
        foreach (var resource in _transactionLocks) _database.ReleaseAppLock(resource, this);
        _transactionLocks.Clear();
        try { Exec(verb); return null; }
        catch (SqliteException e) { return e.Message; }
    }

    // ── Batches and procedures ──────────────────────────────────────────────

    private static readonly bool s_trace = Environment.GetEnvironmentVariable("STANDIN_TRACE") == "1";

    public List<Event> Run(string sql, Dictionary<string, object?> parameters)
    {
        if (s_trace) Console.Error.WriteLine($"[{GetHashCode()}] {sql.Trim()}");
        var (vars, stringVars, events) = (_vars, _stringVars, _events);
        _vars = new(StringComparer.OrdinalIgnoreCase);
        _stringVars = new(StringComparer.OrdinalIgnoreCase);
        _events = new();
        foreach (var p in parameters) _vars[p.Key.StartsWith('@') ? p.Key : "@" + p.Key] = p.Value;
        try
        {
            var script = new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
            if (errors.Count > 0) throw new SqlError($"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}", 102);
            foreach (var batch in ((TSqlScript)script).Batches)
                if (ExecuteAll(batch.Statements)) break;
        }
        catch (SqlError e) { _events.Add(new ErrorEvent(e.Message, e.Number)); }
        catch (Exception e) { _events.Add(new ErrorEvent(e.Message)); }
        foreach (var table in _tableVariables) Exec($"DROP TABLE IF EXISTS temp.{Rewriter.Quote(table)}");
        _tableVariables.Clear();
        var result = _events;
        if (s_trace) foreach (var e in result.OfType<ErrorEvent>()) Console.Error.WriteLine($"[{GetHashCode()}] ERROR {e.Message}");
        (_vars, _stringVars, _events) = (vars, stringVars, events);
        return result;
    }

    public List<Event> RunProcedure(string name, List<(string Name, object? Value)> parameters)
    {
        if (s_trace) Console.Error.WriteLine($"[{GetHashCode()}] EXEC {name} {string.Join(", ", parameters.Select(p => p.Name + "=" + p.Value))}");
        var args = parameters.ToDictionary(p => p.Name.TrimStart('@'), p => p.Value, StringComparer.OrdinalIgnoreCase);
        try { return [new ReturnStatusEvent(Procedure(name, args))]; }
        catch (SqlError e) { return [new ErrorEvent(e.Message, e.Number)]; }
    }

    private int Procedure(string name, Dictionary<string, object?> args)
    {
        switch (name.Split('.')[^1].Trim('[', ']').ToLowerInvariant())
        {
            case "sp_getapplock":
                var resource = Convert.ToString(args["Resource"])!;
                // LockMode is ignored, so every lock is exclusive, and a Transaction-owned request
                // outside a transaction becomes session-held. SQL Server honours shared modes and
                // rejects that request.
                var status = _database.GetAppLock(resource, this, args.TryGetValue("LockTimeout", out var t) && t != null ? Convert.ToInt32(t) : -1);
                if (status == 0 && InTransaction && !"Session".Equals(args.GetValueOrDefault("LockOwner") as string, StringComparison.OrdinalIgnoreCase))
                    _transactionLocks.Add(resource);
                return status;
            case "sp_releaseapplock":
                return _database.ReleaseAppLock(Convert.ToString(args["Resource"]), this);
            default:
                throw new SqlError($"Could not find stored procedure '{name}'.", 2812);
        }
    }

    private bool ExecuteAll(IEnumerable<TSqlStatement> statements)
    {
        foreach (var s in statements)
            if (Execute(s)) return true;
        return false;
    }

    /// <summary>Runs one statement; true when a RETURN ends the batch.</summary>
    private bool Execute(TSqlStatement s)
    {
        switch (s)
        {
            case DeclareVariableStatement d:
                foreach (var e in d.Declarations)
                {
                    if (Rewriter.TypeName(e.DataType) == "TEXT") _stringVars.Add(e.VariableName.Value);
                    _vars[e.VariableName.Value] = e.Value == null ? null : Eval(e.Value);
                }
                return false;
            case SetVariableStatement v:
                _vars[v.Variable.Name] = Eval(v.Expression);
                return false;
            case PredicateSetStatement p:
                if (p.Options.HasFlag(SetOptions.NoCount)) NoCount = p.IsOn;
                return false;
            // These are accepted and dropped, so IDENTITY_INSERT has no effect and PRINT sends no
            // informational message as it would in SQL Server.
            case SetTransactionIsolationLevelStatement or SetCommandStatement or SetIdentityInsertStatement or PrintStatement or UseStatement:
                return false;
            case IfStatement i:
                var branch = Test(i.Predicate) ? i.ThenStatement : i.ElseStatement;
                return branch != null && Execute(branch);
            case BeginEndBlockStatement b:
                return ExecuteAll(b.StatementList.Statements);
            case WhileStatement w:
                while (Test(w.Predicate))
                    if (Execute(w.Statement)) return true;
                return false;
            case TryCatchStatement t:
                try { return ExecuteAll(t.TryStatements.Statements); }
                catch (Exception e)
                {
                    _lastError = e.Message;
                    _lastErrorNumber = e is SqlError se ? se.Number : 50000;
                    return ExecuteAll(t.CatchStatements.Statements);
                }
            case ReturnStatement r:
                if (r.Expression != null) _events.Add(new ReturnStatusEvent(Convert.ToInt32(Eval(r.Expression))));
                return true;
            case BeginTransactionStatement:
                Raise(Begin());
                _events.Add(new TranEvent(this, 8));
                return false;
            case CommitTransactionStatement:
                Raise(Commit());
                _events.Add(new TranEvent(this, 9));
                return false;
            case RollbackTransactionStatement:
                Raise(Rollback());
                _events.Add(new TranEvent(this, 10));
                return false;
            case ThrowStatement th:
                throw new SqlError(th.Message == null ? _lastError ?? "" : Convert.ToString(Eval(th.Message))!,
                    th.ErrorNumber == null ? _lastErrorNumber : Convert.ToInt32(Eval(th.ErrorNumber)));
            case RaiseErrorStatement re:
                // RAISERROR always raises error 50000 into CATCH, ignoring severity and format
                // arguments. In SQL Server, severity 10 or lower is only informational.
                throw new SqlError(Convert.ToString(Eval(re.FirstParameter))!);
            case ExecuteStatement ex:
                Exec(ex.ExecuteSpecification);
                return false;
            case CreateTableStatement or CreateIndexStatement or DropIndexStatement or DropTableStatement or AlterTableStatement
                or CreateSchemaStatement or DeclareTableVariableStatement:
                Ddl(s);
                return false;
            case MergeStatement m:
                Merge(m.MergeSpecification);
                return false;
            case SelectStatement sel when sel.QueryExpression is QuerySpecification q && q.SelectElements.Any(e => e is SelectSetVariable):
                var rows = Exec(Render(sel)).Rows;
                _rowCount = rows.Count;
                foreach (var row in rows)
                    for (var k = 0; k < q.SelectElements.Count; k++)
                    {
                        var set = (SelectSetVariable)q.SelectElements[k];
                        var old = _vars.GetValueOrDefault(set.Variable.Name);
                        _vars[set.Variable.Name] = set.AssignmentKind != AssignmentKind.AddEquals ? row[k]
                            : old is string || row[k] is string ? Convert.ToString(old, CultureInfo.InvariantCulture) + Convert.ToString(row[k], CultureInfo.InvariantCulture)
                            : Convert.ToDouble(old ?? 0) + Convert.ToDouble(row[k] ?? 0);
                    }
                return false;
            default:
                var result = Exec(Render(s));
                var into = s switch
                {
                    InsertStatement i => i.InsertSpecification.OutputIntoClause,
                    UpdateStatement u => u.UpdateSpecification.OutputIntoClause,
                    DeleteStatement d => d.DeleteSpecification.OutputIntoClause,
                    _ => null
                };
                if (into != null)
                {
                    var table = into.IntoTable is VariableTableReference v ? Rewriter.TableVariable(v.Variable.Name) : Name(((NamedTableReference)into.IntoTable).SchemaObject);
                    var columns = into.IntoTableColumns.Count > 0 ? "(" + string.Join(", ", into.IntoTableColumns.Select(c => Rewriter.Quote(c.MultiPartIdentifier.Identifiers[^1].Value))) + ")" : "";
                    foreach (var row in result.Rows) Insert(table, columns, row);
                    result = (Array.Empty<string>(), Array.Empty<ColType>(), result.Rows, result.Records);
                }
                if (result.Names.Length > 0)
                {
                    _events.Add(new ResultSetEvent(result.Names, result.Types, result.Rows));
                    _rowCount = result.Rows.Count;
                }
                else if (s is DataModificationStatement)
                {
                    _rowCount = result.Records;
                    _events.Add(new CountEvent(NoCount ? -1 : result.Records));
                }
                return false;
        }
    }

    private void Exec(ExecuteSpecification spec)
    {
        switch (spec.ExecutableEntity)
        {
            case ExecutableStringList list:
                AddEvents(Run(string.Concat(list.Strings.Select(Eval)), new()));
                break;
            case ExecutableProcedureReference proc:
                var name = proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                var args = proc.Parameters.Select((p, i) => (Name: p.Variable?.Name ?? $"@{i}", Value: Eval(p.ParameterValue))).ToList();
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    AddEvents(Run(Convert.ToString(args[0].Value) ?? "", args.Skip(2).ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase)));
                    break;
                }
                var status = Procedure(name, args.ToDictionary(a => a.Name.TrimStart('@'), a => a.Value, StringComparer.OrdinalIgnoreCase));
                if (spec.Variable != null) _vars[spec.Variable.Name] = (long)status;
                break;
        }
    }

    private void AddEvents(List<Event> events)
    {
        var error = events.OfType<ErrorEvent>().FirstOrDefault();
        _events.AddRange(events.Where(e => e is not ErrorEvent));
        if (error != null) throw new SqlError(error.Message, error.Number);
    }

    private static void Raise(string? error)
    {
        // Both COMMIT and ROLLBACK without a transaction get 3902, while SQL Server uses 3903 for
        // ROLLBACK.
        if (error != null) throw new SqlError(error, 3902);
    }

    public static string Name(SchemaObjectName n) =>
        n.SchemaIdentifier == null || n.SchemaIdentifier.Value.Equals("dbo", StringComparison.OrdinalIgnoreCase)
            ? n.BaseIdentifier.Value : n.SchemaIdentifier.Value + "." + n.BaseIdentifier.Value;

    // ── Expressions ─────────────────────────────────────────────────────────

    private string Render(TSqlFragment f) => Rewriter.Render(f, _stringVars.Contains, Global);

    private string Global(string name) => name.ToUpperInvariant() switch
    {
        "@@ROWCOUNT" => _rowCount.ToString(CultureInfo.InvariantCulture),
        "@@TRANCOUNT" => InTransaction ? "1" : "0",
        "@@IDENTITY" => "last_insert_rowid()",
        "@@ERROR" => "0",
        _ => "NULL"
    };

    private object? Eval(ScalarExpression e)
    {
        var rows = Exec("SELECT " + Render(e)).Rows;
        return rows.Count == 0 ? null : rows[0][0];
    }

    private bool Test(BooleanExpression e) =>
        Convert.ToInt64(Exec($"SELECT CASE WHEN {Render(e)} THEN 1 ELSE 0 END").Rows[0][0]) == 1;

    // ── SQLite ──────────────────────────────────────────────────────────────

    private (string[] Names, ColType[] Types, List<object?[]> Rows, int Records) Exec(string sql)
    {
        if (sql.Contains("\"sys.", StringComparison.OrdinalIgnoreCase) || sql.Contains("\"INFORMATION_SCHEMA.", StringComparison.OrdinalIgnoreCase))
            RefreshSystemTables();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (Match m in VariableRx().Matches(StringLiteralRx().Replace(sql, "''")))
        {
            if (cmd.Parameters.Contains(m.Value)) continue;
            if (!_vars.TryGetValue(m.Value, out var value))
                throw new SqlError($"Must declare the scalar variable \"{m.Value}\".", 137);
            cmd.Parameters.AddWithValue(m.Value, ToSqlite(value));
        }
        using var reader = s_trace ? TraceErrors(cmd) : cmd.ExecuteReader();
        var n = reader.FieldCount;
        var names = Enumerable.Range(0, n).Select(reader.GetName).ToArray();
        var decls = Enumerable.Range(0, n).Select(reader.GetDataTypeName).ToArray();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[n];
            for (var i = 0; i < n; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        var types = new ColType[n];
        for (var i = 0; i < n; i++)
        {
            types[i] = TypeOf(decls[i] ?? "", rows, i);
            if (types[i] == ColType.DateTime2)
                foreach (var row in rows) row[i] = row[i] is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, out var dt) ? dt : null;
        }
        return (names, types, rows, reader.RecordsAffected);
    }

    private static SqliteDataReader TraceErrors(SqliteCommand cmd)
    {
        try { return cmd.ExecuteReader(); }
        catch (SqliteException) { Console.Error.WriteLine("SQLite text: " + cmd.CommandText); throw; }
    }

    private static ColType TypeOf(string decl, List<object?[]> rows, int i)
    {
        var upper = decl.ToUpperInvariant();
        if (decl == "integer" || upper.Contains("BIGINT")) return ColType.BigInt;
        if (upper is not ("INTEGER" or "REAL" or "TEXT" or "BLOB" or ""))
        {
            if (upper.Contains("INT")) return ColType.Int;
            if (upper == "BIT") return ColType.Bit;
            if (upper.Contains("CHAR") || upper.Contains("TEXT") || upper is "XML" or "UNIQUEIDENTIFIER" or "SYSNAME") return ColType.NVarChar;
            if (upper.Contains("DATE") || upper.Contains("TIME")) return ColType.DateTime2;
            if (upper.Contains("BINARY") || upper == "IMAGE") return ColType.VarBinary;
            return ColType.Float;
        }
        var values = rows.Select(r => r[i]).Where(v => v != null).ToList();
        return (upper is "INTEGER" or "REAL" or "TEXT" ? upper : values.FirstOrDefault()) switch
        {
            "INTEGER" or long => values.All(v => v is long l && l is >= int.MinValue and <= int.MaxValue) ? ColType.Int : ColType.BigInt,
            "REAL" or double => ColType.Float,
            byte[] => ColType.VarBinary,
            _ => ColType.NVarChar
        };
    }

    private static object ToSqlite(object? v) => v switch
    {
        null => DBNull.Value,
        DateTime dt => ToText(dt),
        bool b => b ? 1L : 0L,
        decimal d => (double)d,
        Guid g => g.ToString(),
        TimeSpan t => t.ToString(),
        _ => v
    };

    private static string ToText(DateTime dt) => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    private static DateTime Parse(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

    private static DateTime Add(string unit, double n, DateTime d) => unit.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.AddYears((int)n),
        "month" or "mm" or "m" => d.AddMonths((int)n),
        "day" or "dd" or "d" => d.AddDays(n),
        "hour" or "hh" => d.AddHours(n),
        "minute" or "mi" or "n" => d.AddMinutes(n),
        "second" or "ss" or "s" => d.AddSeconds(n),
        "millisecond" or "ms" => d.AddMilliseconds(n),
        _ => throw new SqlError($"'{unit}' is not a recognized dateadd option.", 155)
    };

    private static long Diff(string unit, DateTime a, DateTime b) => unit.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => b.Year - a.Year,
        "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "day" or "dd" or "d" => (long)(b.Date - a.Date).TotalDays,
        "hour" or "hh" => (long)(b - a).TotalHours,
        "minute" or "mi" or "n" => (long)(b - a).TotalMinutes,
        "second" or "ss" or "s" => (long)(b - a).TotalSeconds,
        _ => (long)(b - a).TotalMilliseconds
    };

    [GeneratedRegex(@"@[A-Za-z0-9_#$@]+")]
    private static partial Regex VariableRx();

    [GeneratedRegex(@"'(?:[^']|'')*'")]
    private static partial Regex StringLiteralRx();
}
