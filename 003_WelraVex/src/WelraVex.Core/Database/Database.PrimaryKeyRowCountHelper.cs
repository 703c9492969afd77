using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace WelraVex.Database;

#nullable enable

/// <summary>
/// Provides lookups for table metadata such as primary key columns and approximate row counts.
/// The helper relies on <see cref="DatabaseContext"/> instances to execute SQL.
/// </summary>
internal static class StaticDataMetadataHelper
{
    /// <summary>
    /// Returns the ordered list of primary key columns for a table. Missing tables
    /// simply return an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetPrimaryKeyColumns(DatabaseContext dbCtx, string schema, string table)
    {
        if (dbCtx == null) throw new ArgumentNullException(nameof(dbCtx));
        if (schema == null) throw new ArgumentNullException(nameof(schema));
        if (table == null) throw new ArgumentNullException(nameof(table));

        var safeSchema = EscapeSingleQuotes(schema);
        var safeTable = EscapeSingleQuotes(table);
        var safeDbIdentifier = EscapeClosingBrackets(dbCtx.DatabaseName);
        var safeDbLiteral = EscapeSingleQuotes(dbCtx.DatabaseName);

        const string templateCachedQuery = @"
SELECT c.name
FROM [{0}].sys.indexes i
JOIN [{0}].sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
JOIN [{0}].sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
WHERE i.is_primary_key = 1
  AND i.object_id = OBJECT_ID(QUOTENAME('{3}') + '.' + QUOTENAME('{1}') + '.' + QUOTENAME('{2}'))
ORDER BY ic.key_ordinal";

        var sql = string.Format(templateCachedQuery, safeDbIdentifier, safeSchema, safeTable, safeDbLiteral);

        var ds = dbCtx.ExecuteSqlAgainstServer(sql, databaseAccessRequired: true);

        var cols = new List<string>(ds.Tables.Count > 0 ? ds.Tables[0].Rows.Count : 0);
        if (ds.Tables.Count > 0)
        {
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                if (row[0] is DBNull) continue;
                cols.Add(Convert.ToString(row[0], CultureInfo.InvariantCulture) ?? string.Empty);
            }
        }

        return cols;
    }

    /// <summary>
    /// Cheap helper that determines if the specified table defines a primary key.
    /// </summary>
    public static bool HasPrimaryKey(DatabaseContext dbCtx, string schema, string table)
        => GetPrimaryKeyColumns(dbCtx, schema, table).Count > 0;

    /// <summary>
    /// Returns an approximate row count for a table using sys.partitions.
    /// Returns 0 when the table does not exist or has no data.
    /// </summary>
    public static long EstimateRowCount(DatabaseContext dbCtx, string schema, string table)
    {
        if (dbCtx == null) throw new ArgumentNullException(nameof(dbCtx));
        if (schema == null) throw new ArgumentNullException(nameof(schema));
        if (table == null) throw new ArgumentNullException(nameof(table));

        var safeSchema = EscapeSingleQuotes(schema);
        var safeTable = EscapeSingleQuotes(table);
        var safeDbIdentifier = EscapeClosingBrackets(dbCtx.DatabaseName);
        var safeDbLiteral = EscapeSingleQuotes(dbCtx.DatabaseName);

        const string templateCachedQuery = @"
SELECT SUM(p.rows)
FROM [{0}].sys.partitions p
WHERE p.object_id = OBJECT_ID(QUOTENAME('{3}') + '.' + QUOTENAME('{1}') + '.' + QUOTENAME('{2}'))
  AND p.index_id IN (0,1)";

        var sql = string.Format(templateCachedQuery, safeDbIdentifier, safeSchema, safeTable, safeDbLiteral);

        var ds = dbCtx.ExecuteSqlAgainstServer(sql, databaseAccessRequired: true);

        if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
        {
            return 0L;
        }

        var first = ds.Tables[0].Rows[0][0];
        return first is DBNull ? 0L : Convert.ToInt64(first, CultureInfo.InvariantCulture);
    }

    private static string EscapeSingleQuotes(string? value) => value?.Replace("'", "''") ?? string.Empty;

    private static string EscapeClosingBrackets(string? value) => value?.Replace("]", "]]") ?? string.Empty;
}
