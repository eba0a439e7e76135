// Part of the SQL Server stand-in: the T-SQL definitions of the tables, which SQLite can't alter
// in place. Each CREATE/ALTER/DROP changes this catalog and (re)builds the SQLite table from it;
// the catalog also fills the sys.* and INFORMATION_SCHEMA tables that T-SQL scripts query.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class ColumnDef
{
    public required string Name { get; init; }
    public required string Type { get; set; }
    public bool Identity { get; init; }
    public bool NotNull { get; init; }
    public string? Default { get; init; }
}

public sealed record KeyDef(string Name, bool Primary, List<string> Columns);
public sealed record IndexDef(string Name, string Table, bool Unique, List<string> Columns);

public sealed class TableDef
{
    public required string Name { get; init; }
    public int ObjectId { get; init; }
    public List<ColumnDef> Columns { get; } = new();
    public List<KeyDef> Keys { get; } = new();
}

public sealed class Catalog
{
    public const string SysTables = """
        CREATE TABLE "sys.schemas" (schema_id INTEGER, name TEXT COLLATE NOCASE);
        CREATE TABLE "sys.tables" (object_id INTEGER, name TEXT COLLATE NOCASE, schema_id INTEGER, is_ms_shipped INTEGER);
        CREATE TABLE "sys.columns" (object_id INTEGER, name TEXT COLLATE NOCASE, column_id INTEGER);
        CREATE TABLE "sys.indexes" (object_id INTEGER, name TEXT COLLATE NOCASE, index_id INTEGER, is_primary_key INTEGER, is_unique INTEGER);
        CREATE TABLE "sys.key_constraints" (parent_object_id INTEGER, name TEXT COLLATE NOCASE, type TEXT);
        CREATE TABLE "INFORMATION_SCHEMA.TABLES" (TABLE_SCHEMA TEXT COLLATE NOCASE, TABLE_NAME TEXT COLLATE NOCASE);
        CREATE TABLE "INFORMATION_SCHEMA.COLUMNS" (TABLE_SCHEMA TEXT COLLATE NOCASE, TABLE_NAME TEXT COLLATE NOCASE, COLUMN_NAME TEXT COLLATE NOCASE)
        """;

    public Dictionary<string, TableDef> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, IndexDef> Indexes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Schemas { get; } = ["dbo"];
    public int NextObjectId { get; set; } = 1000;
    public bool Dirty { get; set; } = true;

    public static (string Schema, string Name) Split(string table) =>
        table.IndexOf('.') is var dot and > 0 ? (table[..dot], table[(dot + 1)..]) : ("dbo", table);

    /// <summary>
    /// CREATE TABLE for SQLite: the T-SQL type name stays as the declared type (it types the result
    /// columns), text compares without case as SQL Server's default collation does, and an IDENTITY
    /// column becomes the rowid ("INTEGER" for int, "integer" for bigint, which SQLite treats alike),
    /// so a key declared over other columns becomes UNIQUE.
    /// </summary>
    public static string CreateSql(TableDef t, string name)
    {
        var identity = t.Columns.FirstOrDefault(c => c.Identity);
        var parts = t.Columns.Select(c =>
        {
            var def = Rewriter.Quote(c.Name) + " ";
            // The IDENTITY column becomes the table's rowid primary key here, so it is always
            // keyed and unique, whereas an IDENTITY column in SQL Server implies no key.
            if (c == identity) def += (c.Type == "BIGINT" ? "integer" : "INTEGER") + " PRIMARY KEY AUTOINCREMENT";
            else
            {
                def += c.Type;
                if (c.NotNull) def += " NOT NULL";
                // SQLite's NOCASE folds only ASCII letters, so text with other letters compares
                // case-sensitively here, unlike SQL Server's case-insensitive collations.
                if (Rewriter.Affinity(c.Type) == "TEXT") def += " COLLATE NOCASE";
            }
            return c.Default == null ? def : def + " DEFAULT (" + c.Default + ")";
        }).ToList();
        foreach (var k in t.Keys)
        {
            if (identity != null && k.Columns.Count == 1 && k.Columns[0].Equals(identity.Name, StringComparison.OrdinalIgnoreCase)) continue;
            parts.Add((k.Primary && identity == null ? "PRIMARY KEY" : "UNIQUE") + " (" + string.Join(", ", k.Columns.Select(Rewriter.Quote)) + ")");
        }
        return $"CREATE TABLE {Rewriter.Quote(name)} ({string.Join(", ", parts)})";
    }

    public static string IndexSql(IndexDef ix) =>
        $"CREATE {(ix.Unique ? "UNIQUE " : "")}INDEX {Rewriter.Quote(ix.Table + "." + ix.Name)} ON {Rewriter.Quote(ix.Table)} ({string.Join(", ", ix.Columns.Select(Rewriter.Quote))})";
}

public sealed partial class Session
{
    private readonly List<string> _tableVariables = new();

    private static List<string> Columns(IEnumerable<ColumnWithSortOrder> columns) =>
        columns.Select(c => c.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();

    private TableDef TableFrom(string name, TableDefinition definition, int objectId)
    {
        var t = new TableDef { Name = name, ObjectId = objectId };
        // Columns without a data type, such as computed columns, are left out of the table
        // entirely.
        foreach (var col in definition.ColumnDefinitions.Where(c => c.DataType != null))
        {
            t.Columns.Add(ColumnFrom(col));
            foreach (var key in col.Constraints.OfType<UniqueConstraintDefinition>())
                t.Keys.Add(new KeyDef(key.ConstraintIdentifier?.Value ?? $"{(key.IsPrimaryKey ? "PK" : "UQ")}_{name}_{col.ColumnIdentifier.Value}", key.IsPrimaryKey, [col.ColumnIdentifier.Value]));
        }
        // Only PRIMARY KEY and UNIQUE constraints are kept. FOREIGN KEY and CHECK constraints are
        // dropped, so they are not enforced as SQL Server enforces them.
        foreach (var key in definition.TableConstraints.OfType<UniqueConstraintDefinition>())
            t.Keys.Add(new KeyDef(key.ConstraintIdentifier?.Value ?? $"{(key.IsPrimaryKey ? "PK" : "UQ")}_{name}", key.IsPrimaryKey, Columns(key.Columns)));
        return t;
    }

    /// <summary>
    /// Only the base type name is kept, so a length such as the 50 in VARCHAR(50) is not enforced
    /// and IDENTITY seed and increment are ignored. SQL Server rejects over-long strings and
    /// honours the seed and increment.
    /// </summary>
    private ColumnDef ColumnFrom(ColumnDefinition col) => new()
    {
        Name = col.ColumnIdentifier.Value,
        Type = col.DataType.Name.BaseIdentifier.Value.ToUpperInvariant(),
        Identity = col.IdentityOptions != null,
        NotNull = col.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable),
        Default = col.DefaultConstraint == null ? null : Render(col.DefaultConstraint.Expression)
    };

    /// <summary>Runs a DDL statement against the catalog and SQLite.</summary>
    private void Ddl(TSqlStatement s)
    {
        var catalog = _database.Catalog;
        lock (catalog)
        {
            switch (s)
            {
                case CreateTableStatement c:
                {
                    var t = TableFrom(Name(c.SchemaObjectName), c.Definition, catalog.NextObjectId++);
                    Exec(Catalog.CreateSql(t, t.Name));
                    catalog.Tables[t.Name] = t;
                    break;
                }
                case DeclareTableVariableStatement d:
                {
                    var name = Rewriter.TableVariable(d.Body.VariableName.Value);
                    Exec(Catalog.CreateSql(TableFrom(name, d.Body.Definition, 0), name).Replace("CREATE TABLE", "CREATE TEMP TABLE"));
                    _tableVariables.Add(name);
                    return;
                }
                case CreateIndexStatement ci:
                {
                    var ix = new IndexDef(ci.Name.Value, Name(ci.OnName), ci.Unique, Columns(ci.Columns));
                    Exec(Catalog.IndexSql(ix));
                    catalog.Indexes[ix.Table + "." + ix.Name] = ix;
                    break;
                }
                case DropIndexStatement di:
                    foreach (var clause in di.DropIndexClauses)
                    {
                        var (table, index) = clause switch
                        {
                            DropIndexClause c => (Name(c.Object), c.Index.Value),
                            BackwardsCompatibleDropIndexClause b => (b.Index.SchemaIdentifier == null ? b.Index.BaseIdentifier.Value
                                : Name(new SchemaObjectName { Identifiers = { b.Index.SchemaIdentifier, b.Index.BaseIdentifier } }), b.Index.ChildIdentifier.Value),
                            _ => throw new SqlError("Unsupported DROP INDEX form.")
                        };
                        // The index is dropped with IF EXISTS whatever the statement said, so
                        // dropping a missing index passes silently, where SQL Server raises an
                        // error.
                        Exec($"DROP INDEX IF EXISTS {Rewriter.Quote(table + "." + index)}");
                        catalog.Indexes.Remove(table + "." + index);
                    }
                    break;
                case DropTableStatement dt:
                    foreach (var o in dt.Objects)
                    {
                        var name = Name(o);
                        Exec($"DROP TABLE {(dt.IsIfExists ? "IF EXISTS " : "")}{Rewriter.Quote(name)}");
                        catalog.Tables.Remove(name);
                        foreach (var key in catalog.Indexes.Where(i => i.Value.Table.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(i => i.Key).ToList())
                            catalog.Indexes.Remove(key);
                    }
                    break;
                case CreateSchemaStatement cs:
                    // A schema name that already exists is added again, whereas SQL Server refuses
                    // it.
                    catalog.Schemas.Add(cs.Name.Value);
                    break;
                case AlterTableAddTableElementStatement add:
                {
                    var t = Table(add.SchemaObjectName);
                    var added = TableFrom(t.Name, add.Definition, 0);
                    t.Columns.AddRange(added.Columns);
                    t.Keys.AddRange(added.Keys);
                    Rebuild(t);
                    break;
                }
                case AlterTableDropTableElementStatement drop:
                {
                    var t = Table(drop.SchemaObjectName);
                    foreach (var e in drop.AlterTableDropTableElements)
                    {
                        var name = e.Name.Value;
                        t.Keys.RemoveAll(k => k.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                            || (e.TableElementType == TableElementType.Column && k.Columns.Contains(name, StringComparer.OrdinalIgnoreCase)));
                        if (e.TableElementType == TableElementType.Column)
                        {
                            t.Columns.RemoveAll(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                            foreach (var ix in catalog.Indexes.Where(i => i.Value.Table == t.Name && i.Value.Columns.Contains(name, StringComparer.OrdinalIgnoreCase)).Select(i => i.Key).ToList())
                                catalog.Indexes.Remove(ix);
                        }
                    }
                    Rebuild(t);
                    break;
                }
                case AlterTableAlterColumnStatement alter when alter.DataType != null:
                {
                    var t = Table(alter.SchemaObjectName);
                    // Only the type changes here. A NULL or NOT NULL in the same ALTER COLUMN
                    // leaves the column's nullability as it was, unlike SQL Server.
                    t.Columns.Single(c => c.Name.Equals(alter.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase)).Type =
                        alter.DataType.Name.BaseIdentifier.Value.ToUpperInvariant();
                    Rebuild(t);
                    break;
                }
                default:
                    return; // REBUILD, SET, NOCHECK and like options change nothing the statements rely on
            }
            catalog.Dirty = true;
        }
    }

    private TableDef Table(SchemaObjectName name) =>
        _database.Catalog.Tables.TryGetValue(Name(name), out var t) ? t : throw new SqlError($"Cannot find the object \"{Name(name)}\".", 4902);

    /// <summary>Recreates a table from its definition, keeping the rows of the columns that remain.</summary>
    private void Rebuild(TableDef t)
    {
        var temp = t.Name + "#rebuild";
        var existing = Exec($"SELECT name FROM pragma_table_info('{t.Name.Replace("'", "''")}')").Rows.Select(r => (string)r[0]!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var common = string.Join(", ", t.Columns.Where(c => existing.Contains(c.Name)).Select(c => Rewriter.Quote(c.Name)));
        Exec(Catalog.CreateSql(t, temp));
        if (common.Length > 0) Exec($"INSERT INTO {Rewriter.Quote(temp)} ({common}) SELECT {common} FROM {Rewriter.Quote(t.Name)}");
        Exec($"DROP TABLE {Rewriter.Quote(t.Name)}");
        Exec($"ALTER TABLE {Rewriter.Quote(temp)} RENAME TO {Rewriter.Quote(t.Name)}");
        foreach (var ix in _database.Catalog.Indexes.Values.Where(i => i.Table.Equals(t.Name, StringComparison.OrdinalIgnoreCase)))
            Exec(Catalog.IndexSql(ix));
    }

    /// <summary>Fills the sys.* and INFORMATION_SCHEMA tables from the catalog, when a query reads them.</summary>
    private void RefreshSystemTables()
    {
        var catalog = _database.Catalog;
        lock (catalog)
        {
            if (!catalog.Dirty) return;
            catalog.Dirty = false;
            Exec("SAVEPOINT sys_refresh");
            foreach (var table in new[] { "sys.schemas", "sys.tables", "sys.columns", "sys.indexes", "sys.key_constraints", "INFORMATION_SCHEMA.TABLES", "INFORMATION_SCHEMA.COLUMNS" })
                Exec($"DELETE FROM {Rewriter.Quote(table)}");
            // sys.schemas lists only the schemas in the catalog, numbered from 1 in creation
            // order. SQL Server also lists its built-in schemas and gives user schemas ids from 5
            // up.
            for (var i = 0; i < catalog.Schemas.Count; i++) Insert("sys.schemas", i + 1, catalog.Schemas[i]);
            foreach (var t in catalog.Tables.Values)
            {
                var (schema, name) = Catalog.Split(t.Name);
                Insert("sys.tables", t.ObjectId, name, catalog.Schemas.FindIndex(s => s.Equals(schema, StringComparison.OrdinalIgnoreCase)) + 1, 0);
                Insert("INFORMATION_SCHEMA.TABLES", schema, name);
                for (var c = 0; c < t.Columns.Count; c++)
                {
                    Insert("sys.columns", t.ObjectId, t.Columns[c].Name, c + 1);
                    Insert("INFORMATION_SCHEMA.COLUMNS", schema, name, t.Columns[c].Name);
                }
                foreach (var k in t.Keys)
                {
                    Insert("sys.key_constraints", t.ObjectId, k.Name, k.Primary ? "PK" : "UQ");
                    // Every primary key gets index_id 1 and every UNIQUE key gets 2, so several
                    // keys can share an id, where SQL Server gives each index its own.
                    Insert("sys.indexes", t.ObjectId, k.Name, k.Primary ? 1 : 2, k.Primary ? 1 : 0, 1);
                }
                var n = 10;
                foreach (var ix in catalog.Indexes.Values.Where(i => i.Table.Equals(t.Name, StringComparison.OrdinalIgnoreCase)))
                    Insert("sys.indexes", t.ObjectId, ix.Name, n++, 0, ix.Unique ? 1 : 0);
            }
            Exec("RELEASE sys_refresh");
        }
    }

    private void Insert(string table, params object[] values) => Insert(table, "", values);

    private void Insert(string table, string columns, object?[] values)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = $"INSERT INTO {Rewriter.Quote(table)} {columns} VALUES ({string.Join(", ", values.Select((_, i) => "@p" + i))})";
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, ToSqlite(values[i]));
        cmd.ExecuteNonQuery();
    }

    // ── MERGE ───────────────────────────────────────────────────────────────

    /// <summary>
    /// MERGE as SQLite statements: the source rows go to a temporary table, then each WHEN clause
    /// runs as an UPDATE ... FROM, a DELETE or an INSERT ... SELECT ... WHERE NOT EXISTS, all
    /// judged against the rows as they stood before the MERGE.
    /// </summary>
    private void Merge(MergeSpecification m)
    {
        var target = Render(((NamedTableReference)m.Target).SchemaObject);
        var targetAlias = Rewriter.Quote(m.TableAlias?.Value ?? ((NamedTableReference)m.Target).SchemaObject.BaseIdentifier.Value);
        var (body, sourceAlias, columns) = m.TableReference switch
        {
            InlineDerivedTable i => ("VALUES " + string.Join(", ", i.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(Render)) + ")")), i.Alias, i.Columns),
            QueryDerivedTable q => (Render(q.QueryExpression), q.Alias, q.Columns),
            _ => throw new SqlError("Unsupported MERGE source.")
        };
        var source = Rewriter.Quote(sourceAlias.Value);
        var on = Render(m.SearchCondition);
        Exec($"CREATE TEMP TABLE merge_source AS WITH {source} ({string.Join(", ", columns.Select(c => Rewriter.Quote(c.Value)))}) AS ({body}) SELECT * FROM {source}");
        try
        {
            var unmatched = $"NOT EXISTS (SELECT 1 FROM {target} AS {targetAlias} WHERE {on})";
            var statements = new List<string>();
            foreach (var clause in m.ActionClauses)
            {
                var extra = clause.SearchCondition == null ? "" : $" AND ({Render(clause.SearchCondition)})";
                // A target row that matches several source rows is updated from one of them, where
                // SQL Server's MERGE raises an error. WHEN NOT MATCHED BY SOURCE clauses are
                // refused.
                statements.Add((clause.Condition, clause.Action) switch
                {
                    (MergeCondition.Matched, UpdateMergeAction u) =>
                        $"UPDATE {target} AS {targetAlias} SET {string.Join(", ", u.SetClauses.OfType<AssignmentSetClause>().Select(c => Rewriter.Quote(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + " = " + Render(c.NewValue)))} FROM merge_source AS {source} WHERE ({on}){extra}",
                    (MergeCondition.Matched, DeleteMergeAction) =>
                        $"DELETE FROM {target} AS {targetAlias} WHERE EXISTS (SELECT 1 FROM merge_source AS {source} WHERE ({on}){extra})",
                    (MergeCondition.NotMatched or MergeCondition.NotMatchedByTarget, InsertMergeAction i) =>
                        $"INSERT INTO {target} ({string.Join(", ", i.Columns.Select(c => Rewriter.Quote(c.MultiPartIdentifier.Identifiers[^1].Value)))}) SELECT {string.Join(", ", ((ValuesInsertSource)i.Source).RowValues[0].ColumnValues.Select(Render))} FROM merge_source AS {source} WHERE {unmatched}{extra}",
                    _ => throw new SqlError("Unsupported MERGE clause.")
                });
            }
            // Inserts are judged before any update changes what matches.
            _rowCount = statements.OrderBy(s => s.StartsWith("INSERT") ? 0 : 1).Sum(s => (long)Exec(s).Records);
            if (!NoCount) _events.Add(new CountEvent(_rowCount));
        }
        finally { Exec("DROP TABLE temp.merge_source"); }
    }
}
