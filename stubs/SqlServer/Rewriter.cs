// Part of the SQL Server stand-in: turns one T-SQL fragment, as ScriptDom parsed it, into SQLite
// text by general rules. Each rule edits tokens (replace, insert before or after); what no rule
// touches passes through as written.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Rewriter : TSqlFragmentVisitor
{
    private const string DateFormat = "'%Y-%m-%d %H:%M:%f', ";
    private readonly IList<TSqlParserToken> _t;
    private readonly Func<string, bool> _isStringVariable;
    private readonly Func<string, string> _globalVariable;
    private readonly Dictionary<int, string> _replace = new();
    private readonly Dictionary<int, string> _before = new();
    private readonly Dictionary<int, string> _after = new();
    private readonly List<Action> _finish = new();
    private string _suffix = "";

    private Rewriter(TSqlFragment f, Func<string, bool> isStringVariable, Func<string, string> globalVariable)
    {
        _t = f.ScriptTokenStream;
        _isStringVariable = isStringVariable;
        _globalVariable = globalVariable;
    }

    /// <summary>The SQLite text of a fragment; names of variables are lowered to match the bound parameters.</summary>
    public static string Render(TSqlFragment f, Func<string, bool> isStringVariable, Func<string, string> globalVariable)
    {
        var r = new Rewriter(f, isStringVariable, globalVariable);
        f.Accept(r);
        for (var i = r._finish.Count - 1; i >= 0; i--) r._finish[i]();
        return r.Emit(f.FirstTokenIndex, f.LastTokenIndex).TrimEnd().TrimEnd(';') + r._suffix;
    }

    /// <summary>The temporary table that stands for a table variable.</summary>
    public static string TableVariable(string name) => "tv_" + name.TrimStart('@').ToLowerInvariant();

    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public static string Unbracket(string text) =>
        text.StartsWith('[') ? text[1..^1].Replace("]]", "]") : text.StartsWith('"') ? text[1..^1].Replace("\"\"", "\"") : text;

    /// <summary>A T-SQL type reduced to the SQLite type name that gives the same affinity.</summary>
    public static string TypeName(DataTypeReference type) => Affinity(type.Name.BaseIdentifier.Value.ToUpperInvariant());

    public static string Affinity(string name)
    {
        if (name.Contains("INT") || name == "BIT") return "INTEGER";
        if (name.Contains("CHAR") || name.Contains("TEXT") || name is "UNIQUEIDENTIFIER" or "XML" or "SYSNAME") return "TEXT";
        if (name.Contains("BINARY") || name == "IMAGE") return "BLOB";
        // DECIMAL, NUMERIC and MONEY fall through to REAL, so they are stored as binary floating
        // point in this stub, unlike SQL Server, which keeps them as exact decimals.
        return "REAL";
    }

    private static bool IsDateType(DataTypeReference type, out bool dateOnly)
    {
        var name = type.Name.BaseIdentifier.Value.ToUpperInvariant();
        dateOnly = name == "DATE";
        return name.Contains("DATE") || name == "TIME";
    }

    private string Tok(int i)
    {
        var t = _t[i];
        return t.TokenType switch
        {
            TSqlTokenType.QuotedIdentifier => Quote(Unbracket(t.Text)),
            TSqlTokenType.Variable => t.Text.ToLowerInvariant(),
            TSqlTokenType.UnicodeStringLiteral => t.Text[1..],
            TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment => " ",
            _ => t.Text
        };
    }

    private string Emit(int a, int b)
    {
        var sb = new StringBuilder();
        for (var i = a; i <= b; i++)
        {
            if (_before.TryGetValue(i, out var pre)) sb.Append(pre);
            sb.Append(_replace.TryGetValue(i, out var r) ? r : Tok(i));
            if (_after.TryGetValue(i, out var post)) sb.Append(post);
        }
        return sb.ToString();
    }

    private string Emit(TSqlFragment f) => Emit(f.FirstTokenIndex, f.LastTokenIndex);
    private void Delete(int a, int b) { for (var i = a; i <= b; i++) _replace[i] = ""; }
    private void Delete(TSqlFragment f) => Delete(f.FirstTokenIndex, f.LastTokenIndex);
    private void Append(Dictionary<int, string> map, int i, string text) => map[i] = map.GetValueOrDefault(i, "") + text;

    private int Next(int i)
    {
        do i++; while (i < _t.Count && _t[i].TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment);
        return i;
    }

    private int Previous(int i)
    {
        do i--; while (i >= 0 && _t[i].TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment);
        return i;
    }

    public override void Visit(FunctionCall node)
    {
        var name = node.FunctionName.FirstTokenIndex;
        switch (node.FunctionName.Value.ToUpperInvariant())
        {
            case "ISNULL": _replace[name] = "IFNULL"; break;
            case "SCOPE_IDENTITY": _replace[name] = "last_insert_rowid"; break;
            // length counts trailing spaces, unlike SQL Server's LEN, which ignores them.
            case "LEN": _replace[name] = "length"; break;
            case "DATEADD" or "DATEDIFF" or "DATEPART" when node.Parameters.Count > 0:
                var unit = node.Parameters[0];
                _replace[unit.FirstTokenIndex] = "'" + _t[unit.FirstTokenIndex].Text + "'";
                break;
        }
    }

    public override void Visit(CastCall node) => Convert(node.FirstTokenIndex, node.DataType, node.Parameter, null, node.LastTokenIndex);

    public override void Visit(ConvertCall node) => Convert(node.FirstTokenIndex, node.DataType, node.Parameter, node.Style, node.LastTokenIndex);

    private void Convert(int call, DataTypeReference type, ScalarExpression value, ScalarExpression? style, int close)
    {
        var typeFirst = type.FirstTokenIndex;
        var convert = typeFirst < value.FirstTokenIndex;
        Delete(convert ? typeFirst : Next(value.LastTokenIndex), convert ? value.FirstTokenIndex - 1 : close - 1);
        // The CONVERT style argument is deleted along with the rest after the value, so a style
        // such as 112 has no effect in this stub, unlike SQL Server, which formats the result by
        // it.
        if (convert) Delete(value.LastTokenIndex + 1, close - 1);
        // TIME counts as a date type here, so CAST or CONVERT to TIME yields a full date-and-time
        // string in this stub, unlike SQL Server, which returns only the time of day.
        if (IsDateType(type, out var dateOnly))
        {
            _replace[call] = dateOnly ? "date" : "strftime";
            if (!dateOnly) Append(_before, value.FirstTokenIndex, DateFormat);
        }
        else
        {
            _replace[call] = "CAST";
            Append(_after, value.LastTokenIndex, " AS " + TypeName(type));
        }
    }

    public override void Visit(QuerySpecification node)
    {
        if (node.TopRowFilter is not { } top) return;
        _finish.Add(() =>
        {
            var limit = Emit(top.Expression);
            Delete(top);
            Append(_after, node.LastTokenIndex, " LIMIT " + limit);
        });
    }

    public override void Visit(NamedTableReference node)
    {
        if (node.TableHints.Count == 0) return;
        var open = Previous(node.TableHints[0].FirstTokenIndex);
        var with = Previous(open);
        var start = _t[with].TokenType == TSqlTokenType.With ? with : open;
        // Table hints such as NOLOCK are removed and have no effect on locking in this stub,
        // unlike SQL Server, which honors them.
        Delete(start, Next(node.TableHints[^1].LastTokenIndex));
    }

    public override void Visit(SchemaObjectName node)
    {
        if (node.SchemaIdentifier == null || node.BaseIdentifier == null) return;
        var schema = node.SchemaIdentifier.Value;
        Delete(node.FirstTokenIndex, node.BaseIdentifier.FirstTokenIndex - 1);
        if (!schema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            _replace[node.BaseIdentifier.FirstTokenIndex] = Quote(schema + "." + node.BaseIdentifier.Value);
    }

    public override void Visit(OutputClause node) => Returning(node, node.SelectColumns);

    public override void Visit(OutputIntoClause node) => Returning(node, node.SelectColumns);

    private void Returning(TSqlFragment clause, IList<SelectElement> columns) => _finish.Add(() =>
    {
        _suffix = " RETURNING " + OutputPrefix().Replace(string.Join(", ", columns.Select(Emit)), "");
        Delete(clause);
    });

    public override void Visit(VariableTableReference node) =>
        _replace[node.Variable.FirstTokenIndex] = Quote(TableVariable(node.Variable.Name));

    public override void Visit(DeleteSpecification node)
    {
        var hasFrom = _t[Previous(node.Target.FirstTokenIndex)].TokenType == TSqlTokenType.From;
        if (!hasFrom && node.FromClause == null && node.TopRowFilter == null)
            Append(_before, node.Target.FirstTokenIndex, "FROM ");
        Target(node, node.Target, node.FromClause, node.TopRowFilter, node.WhereClause, hasFrom ? "" : "FROM ");
    }

    public override void Visit(UpdateSpecification node) =>
        Target(node, node.Target, node.FromClause, node.TopRowFilter, node.WhereClause, "");

    /// <summary>
    /// UPDATE/DELETE alias ... FROM table alias becomes UPDATE/DELETE FROM table AS alias, and
    /// TOP (n) becomes a rowid IN (... LIMIT n) condition, as SQLite has neither form.
    /// </summary>
    private void Target(TSqlFragment node, TableReference target, FromClause? from, TopRowFilter? top, WhereClause? where, string keyword)
    {
        var aliased = from is { TableReferences: [NamedTableReference { Alias: { } alias } table] }
            && target is NamedTableReference t && t.SchemaObject.Identifiers.Count == 1
            && t.SchemaObject.BaseIdentifier.Value.Equals(alias.Value, StringComparison.OrdinalIgnoreCase) ? table : null;
        if (aliased == null && top == null) return;
        _finish.Add(() =>
        {
            var named = aliased ?? (NamedTableReference)target;
            var name = Emit(named.SchemaObject) + (named.Alias == null ? "" : " AS " + Quote(named.Alias.Value));
            var limit = top == null ? null : Emit(top.Expression);
            if (top != null) Delete(top);
            if (aliased != null) Delete(from!);
            Delete(target);
            _replace[target.FirstTokenIndex] = keyword + name;
            if (limit == null) return;
            var filter = $"rowid IN (SELECT rowid FROM {name}";
            if (where?.SearchCondition is { } condition)
            {
                Append(_before, condition.FirstTokenIndex, filter + " WHERE ");
                Append(_after, condition.LastTokenIndex, $" LIMIT {limit})");
            }
            else Append(_after, node.LastTokenIndex, $" WHERE {filter} LIMIT {limit})");
        });
    }

    public override void Visit(InlineDerivedTable node)
    {
        if (node.Columns.Count == 0) return;
        _finish.Add(() =>
        {
            // SELECT ... UNION ALL SELECT ..., as SQLite's VALUES can't refer to outer columns.
            var rows = node.RowValues.Select(r => "SELECT " + string.Join(", ", r.ColumnValues.Select((v, i) => Emit(v) + " AS " + Quote(node.Columns[i].Value)))).ToList();
            Delete(node);
            _replace[node.FirstTokenIndex] = $"({string.Join(" UNION ALL ", rows)}) AS {Quote(node.Alias.Value)}";
        });
    }

    public override void Visit(PrimaryExpression node)
    {
        // A COLLATE clause is dropped, so comparisons use SQLite's default collation instead of
        // the one named, unlike SQL Server, which applies the named collation.
        if (node.Collation != null) Delete(Previous(node.Collation.FirstTokenIndex), node.Collation.LastTokenIndex);
    }

    public override void Visit(StatementWithCtesAndXmlNamespaces node)
    {
        if (node.OptimizerHints.Count > 0)
            Delete(Previous(Previous(node.OptimizerHints[0].FirstTokenIndex)), Next(node.OptimizerHints[^1].LastTokenIndex));
    }

    public override void Visit(BinaryExpression node)
    {
        if (node.BinaryExpressionType != BinaryExpressionType.Add || !(IsString(node.FirstExpression) || IsString(node.SecondExpression))) return;
        for (var i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
            if (_t[i].TokenType == TSqlTokenType.Plus) _replace[i] = "||";
    }

    private bool IsString(ScalarExpression e) => e switch
    {
        StringLiteral => true,
        VariableReference v => _isStringVariable(v.Name),
        BinaryExpression b => b.BinaryExpressionType == BinaryExpressionType.Add && (IsString(b.FirstExpression) || IsString(b.SecondExpression)),
        ParenthesisExpression p => IsString(p.Expression),
        CastCall c => TypeName(c.DataType) == "TEXT",
        ConvertCall c => TypeName(c.DataType) == "TEXT",
        _ => false
    };

    public override void Visit(SelectSetVariable node) => Delete(node.FirstTokenIndex, node.Expression.FirstTokenIndex - 1);

    public override void Visit(GlobalVariableExpression node) => _replace[node.FirstTokenIndex] = _globalVariable(node.Name);

    [GeneratedRegex(@"(?i)\b(inserted|deleted)\.")]
    private static partial Regex OutputPrefix();
}
