/*
 * Generates a re-runnable T-SQL script that brings a table's rows in line with the rows it holds
 * now. ExportToString reads the primary key and column catalog data, checks that the table can be
 * scripted, selects all rows in key order and passes them to BuildScript. The script loads the
 * rows into a temp table, inserts the source rows missing from the target, updates the target rows
 * whose non-key values differ, and can delete target rows absent from the source. Tables whose
 * columns cannot be mapped come out as an empty string, with a warning where a logger is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelraVex.Database;
using static WelraVex.Database.DBObject;

namespace WelraVex.Utils
{
    internal sealed class StaticDataUpsertExporter
    {
        /// <summary>
        /// SQL Server accepts at most 1000 rows in one VALUES list, so temp-table inserts are split
        /// into statements of this size.
        /// </summary>
        private const int MaxRowsPerInsertStatement = 1000;

        private readonly DatabaseContext _dbCtx;
        /// <summary>
        /// Row count above which a warning is logged; it only triggers the warning and does not
        /// change how rows are read or scripted.
        /// </summary>
        private readonly int _streamThreshold;
        /// <summary>
        /// Optional sink for warnings; every call site uses null-conditional invocation, so passing
        /// null silences warnings without changing results.
        /// </summary>
        private readonly Action<string>? _logWarning;

        public StaticDataUpsertExporter(DatabaseContext dbCtx, int streamThreshold, Action<string>? logWarning)
        {
            _dbCtx = dbCtx ?? throw new ArgumentNullException(nameof(dbCtx));
            _streamThreshold = streamThreshold;
            _logWarning = logWarning;
        }


        /// <summary>
        /// Runs the whole pipeline: metadata, validation, data, then script text. Returns an empty
        /// string when no exportable columns were found, which is also how GetColumns reports an
        /// unsupported or incomplete column type. A missing primary key or a table with only
        /// computed columns is logged and then thrown, because the generated upsert needs both a
        /// key to match on and at least one column to insert.
        /// </summary>
        public string ExportToString(string schema, string table)
        {
            if (schema == null)
                throw new ArgumentNullException(nameof(schema));
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            var metadata = LoadMetadata(schema, table);
            if (metadata.Columns.Count == 0) return string.Empty;

            if (metadata.PrimaryKeyColumns.Count == 0)
            {
                var message = $"Table [{metadata.Schema}].[{metadata.Table}] lacks a primary key so static data cannot be scripted. Add a primary key or unmark the table as static data.";
                _logWarning?.Invoke(message);
                throw ScriptException.StaticDataExportFailed(table: metadata.Table, message);
            }

            if (metadata.InsertableColumns.Count == 0)
            {
                var message = $"Table [{metadata.Schema}].[{metadata.Table}] only contains computed columns so static data cannot be scripted. Add a regular column or unmark the table as static data.";
                _logWarning?.Invoke(message);
                throw ScriptException.StaticDataExportFailed(table: metadata.Table, message);
            }

            var data = LoadData(metadata);
            WarnIfRowCountExceedsThreshold(metadata.Schema, metadata.Table, data.Rows.Count);

            return BuildScript(metadata, data, _logWarning);
        }

        /// <summary>
        /// Primary keys are read first because GetColumns needs them to flag key columns and to
        /// move them to the front of the column list.
        /// </summary>
        private TableMetadata LoadMetadata(string schema, string table)
        {
            var primaryKeys = GetPrimaryKeys(schema, table);
            var columns = GetColumns(schema, table, primaryKeys);

            return new TableMetadata(schema, table, columns);
        }

        /// <summary>
        /// Selects every column, computed ones included, so the temp table gets the same values.
        /// Sorting by the key columns makes the emitted INSERT rows deterministic, so repeated
        /// exports of unchanged data produce identical scripts.
        /// </summary>
        private DataTable LoadData(TableMetadata metadata)
        {
            var selectList = string.Join(", ", metadata.Columns.Select(c => Bracket(c.Name)));
            var orderByList = string.Join(", ", metadata.PrimaryKeyColumns.Select(c => Bracket(c.Name)));

            // Each identifier passes through Bracket, so a name such as a]b becomes [a]]b] and
            // cannot break out of the quoted name.
            var query = $"SELECT {selectList} FROM {Bracket(_dbCtx.DatabaseName)}.{Bracket(metadata.Schema)}.{Bracket(metadata.Table)} ORDER BY {orderByList}";
            return _dbCtx.ExecuteSqlAgainstServer(query, true).Tables[0];
        }

        /// <summary>
        /// Reads one row per column from sys.columns joined to sys.types and turns each into a
        /// ColumnDefinition with a type declaration for the temp table and a SqlDbType for value
        /// formatting. Returns an empty list as soon as any single column cannot be mapped, so the
        /// caller skips the whole table instead of scripting part of it. The result puts key
        /// columns first, in key order, followed by the rest in column_id order.
        /// </summary>
        private IReadOnlyList<ColumnDefinition> GetColumns(string schema, string table, IReadOnlyList<string> primaryKeys)
        {
            // Single quotes are doubled because these names end up inside string literals passed
            // to QUOTENAME, which then builds the bracketed name OBJECT_ID resolves.
            var safeSchema = schema.Replace("'", "''");
            var safeTable = table.Replace("'", "''");
            var database = Bracket(_dbCtx.DatabaseName);
            var safeDatabase = _dbCtx.DatabaseName.Replace("'", "''");

            var sql = $@"SELECT c.name,
          base_type = t.name,
          c.is_identity,
          is_assembly_type = t.is_assembly_type,
          udt_schema = SCHEMA_NAME(t.schema_id),
          udt_name   = t.name,
          c.max_length,
          c.precision,
          c.scale,
          c.is_nullable,
          t.is_user_defined,
          c.is_computed
    FROM   {database}.sys.columns AS c
    JOIN   {database}.sys.types   AS t
           ON c.system_type_id = t.user_type_id
    WHERE  c.object_id = OBJECT_ID(
             QUOTENAME('{safeDatabase}') + '.' + QUOTENAME('{safeSchema}') + '.' + QUOTENAME('{safeTable}')
           )
      AND c.generated_always_type = 0
      AND c.system_type_id <> 189
    ORDER BY c.column_id;";

            var resultSet = _dbCtx.ExecuteSqlAgainstServer(sql, true).Tables[0];
            // No rows means OBJECT_ID found no table or every column was filtered out; the empty
            // result makes ExportToString return an empty string.
            if (resultSet.Rows.Count == 0)
            {
                _logWarning?.Invoke(
                    $"Table [{schema}].[{table}] has no exportable columns; export skipped.");
                return Array.Empty<ColumnDefinition>();
            }


            // Case-insensitive so a key name matches its column whatever casing the catalog
            // returns.
            var primaryKeySet = new HashSet<string>(primaryKeys, StringComparer.OrdinalIgnoreCase);
            var result = new List<ColumnDefinition>(resultSet.Rows.Count);

            foreach (DataRow row in resultSet.Rows)
            {
                var columnName = (string)row["name"];
                var baseType = (string)row["base_type"];
                var isIdentity = (bool)row["is_identity"];
                var isUdt = (bool)row["is_assembly_type"];
                var udtSchema = row["udt_schema"] as string;
                var udtName = row["udt_name"] as string;
                // The catalog reports max_length in bytes, with -1 for MAX types;
                // BuildSqlTypeDeclaration converts it to characters for Unicode types.
                var maxLength = (short)row["max_length"];
                var precision = (byte)row["precision"];
                var scale = (byte)row["scale"];
                var isNullable = (bool)row["is_nullable"];
                var isUser = (bool)row["is_user_defined"];
                var isComputed = (bool)row["is_computed"];

                string typeDef;
                SqlDbType sqlType;

                // User-defined and CLR types are declared by their own schema-qualified name, and
                // that same name is passed on as UdtTypeName for value formatting.
                if (isUdt || isUser)
                {
                    if (string.IsNullOrEmpty(udtSchema) || string.IsNullOrEmpty(udtName))
                    {
                        _logWarning?.Invoke($"UDT column [{columnName}] lacks type metadata; table skipped.");
                        return Array.Empty<ColumnDefinition>();
                    }

                    sqlType = SqlDbType.Udt;
                    typeDef = $"{Bracket(udtSchema)}.{Bracket(udtName)}";
                }
                else
                {
                    typeDef = BuildSqlTypeDeclaration(baseType, maxLength, precision, scale);
                    // Catalog names that differ from SqlDbType member names are translated first;
                    // for example numeric becomes Decimal. Other names such as nvarchar parse
                    // directly, ignoring case, into SqlDbType.NVarChar.
                    var parseTarget = baseType switch
                    {
                        "numeric" => "Decimal",
                        "sql_variant" => "Variant",
                        "rowversion" => "Timestamp",
                        _ => baseType
                    };

                    if (!Enum.TryParse(parseTarget, ignoreCase: true, out sqlType))
                    {
                        _logWarning?.Invoke($"Column [{columnName}] of type {baseType} is unsupported; table skipped.");
                        return Array.Empty<ColumnDefinition>();
                    }
                }

                result.Add(new ColumnDefinition(
                    columnName, sqlType,
                    primaryKeySet.Contains(columnName),
                    isIdentity, isNullable, typeDef,
                    isUdt || isUser ? typeDef : null,
                    isComputed));
            }

            // Builds the final order: each key name in key_ordinal order, then every column not
            // yet taken. For keys (B, A) over columns A, B, C, the result is B, A, C.
            var orderedList = new List<ColumnDefinition>(result.Count);

            foreach (var pkName in primaryKeys)
            {
                var match = result.FirstOrDefault(c => c.Name.Equals(pkName, StringComparison.OrdinalIgnoreCase));
                if (match is not null) orderedList.Add(match);
            }
            foreach (var col in result)
            {
                if (!orderedList.Any(c => c.Name.Equals(col.Name, StringComparison.OrdinalIgnoreCase)))
                    orderedList.Add(col);
            }
            return orderedList;
        }

        /// <summary>
        /// Returns key column names ordered by key_ordinal, the order in which the key is declared.
        /// The list is empty when the table has no primary key.
        /// </summary>
        private IReadOnlyList<string> GetPrimaryKeys(string schema, string table)
        {
            var safeSchema = schema.Replace("'", "''");
            var safeTable = table.Replace("'", "''");
            var database = Bracket(_dbCtx.DatabaseName);
            var safeDatabase = _dbCtx.DatabaseName.Replace("'", "''");

            var query = $@"SELECT c.name FROM {database}.sys.indexes i JOIN {database}.sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id JOIN {database}.sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id WHERE i.is_primary_key = 1 AND i.object_id = OBJECT_ID(QUOTENAME('{safeDatabase}') + '.' + QUOTENAME('{safeSchema}') + '.' + QUOTENAME('{safeTable}')) ORDER BY ic.key_ordinal";

            var dataSet = _dbCtx.ExecuteSqlAgainstServer(query, true);
            var result = new List<string>();

            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                result.Add((string)row["name"]);
            }

            return result;
        }

        private void WarnIfRowCountExceedsThreshold(string schema, string table, long rowCount)
        {
            // The warning is raised only when the count is strictly above the threshold; with a
            // threshold of 1000, exactly 1000 rows stays silent.
            if (_logWarning == null || rowCount <= _streamThreshold)
                return;

            var server = _dbCtx.BaseComponentName;
            var database = _dbCtx.DatabaseName;

            _logWarning(
                $"Table [{server}].[{database}].[{schema}].[{table}] has {rowCount.ToString("N0", CultureInfo.InvariantCulture)} rows, exceeding warning threshold of {_streamThreshold.ToString("N0", CultureInfo.InvariantCulture)}.");
        }

        /// <summary>
        /// Emits multi-row INSERTs into the temp table, covering every column including computed
        /// ones. For 2500 rows it writes three statements of 1000, 1000 and 500 rows. The last row
        /// of each batch ends with a semicolon and the others with a comma. Each value is read from
        /// the data row by column name and formatted by DataInsertExporter.FormatValue using the
        /// column's SqlDbType and UDT name.
        /// </summary>
        private static void AppendTempTableInserts(StringBuilder sb, TableMetadata metadata, DataTable data, Action<string>? logWarning, string tempTableName)
        {
            var columnList = BuildColumnList(metadata.Columns);
            var rowCount = data.Rows.Count;
            var processedRows = 0;

            while (processedRows < rowCount)
            {
                var batchSize = Math.Min(MaxRowsPerInsertStatement, rowCount - processedRows);
                sb.AppendLine($"INSERT INTO {tempTableName} ({columnList}) VALUES");

                for (var i = 0; i < batchSize; i++)
                {
                    var row = data.Rows[processedRows + i];
                    var values = metadata.Columns
                        .Select(column => DataInsertExporter.FormatValue(row[column.Name], column.SqlType, logWarning, column.UdtTypeName))
                        .ToArray();

                    var suffix = i == batchSize - 1 ? ";" : ",";
                    sb.AppendLine($"    ({string.Join(", ", values)}){suffix}");
                }

                sb.AppendLine();
                processedRows += batchSize;
            }
        }

        internal static string BuildScript(TableMetadata metadata, DataTable data, Action<string>? logWarning)
        {
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (metadata.InsertableColumns.Count == 0)
                throw new InvalidOperationException("Cannot build a static data script without insertable columns.");

            var identifiers = BuildTempTableIdentifiers(metadata);
            var tempTableName = identifiers.TableName;
            var primaryKeyConstraintName = identifiers.PrimaryKeyConstraintName;
            var sb = new StringBuilder();
            // schema.table with single quotes doubled, because it is embedded inside the PRINT
            // string literals.
            var escapedName = (metadata.Schema + "." + metadata.Table).Replace("'", "''");
            var qualifiedObjectName = metadata.QualifiedName;
            var insertColumnList = BuildColumnList(metadata.InsertableColumns);

            // Dropping any existing temp table of the same name first lets the script be rerun in
            // one session without a create error.
            sb.AppendLine($"IF OBJECT_ID('tempdb..{tempTableName}') IS NOT NULL DROP TABLE {tempTableName};");
            sb.AppendLine($"CREATE TABLE {tempTableName} (");

            foreach (var column in metadata.Columns)
            {
                var nullability = column.IsNullable ? "NULL" : "NOT NULL";
                // Every column line ends with a comma because the primary key constraint always
                // follows as the last element.
                sb.AppendLine($"    [{column.Name}] {column.SqlTypeDeclaration} {nullability},");
            }

            sb.Append($"    CONSTRAINT {primaryKeyConstraintName} PRIMARY KEY (");
            sb.Append(string.Join(", ", metadata.PrimaryKeyColumns.Select(c => $"[{c.Name}]")));
            sb.AppendLine(")");
            sb.AppendLine(");");
            sb.AppendLine();

            if (data.Rows.Count > 0)
            {
                AppendTempTableInserts(sb, metadata, data, logWarning, tempTableName);
            }
            else
            {
                sb.AppendLine($"-- Table [{metadata.Schema}].[{metadata.Table}] had no rows when scripted.");
                sb.AppendLine();
            }

            
            // Identity insert is switched on only when a key column is an identity, since the key
            // values from the source must be written explicitly for the join on the key to match
            // later.
            if (metadata.HasIdentityPrimaryKey)
            {
                sb.AppendLine($"SET IDENTITY_INSERT {qualifiedObjectName} ON;");
            }
            // Anti-join insert: a source row is inserted only when no target row has the same key,
            // which the IS NULL check on the target's key columns detects.
            sb.AppendLine($"INSERT INTO {qualifiedObjectName} ({insertColumnList})");
            sb.AppendLine($"SELECT {BuildColumnList(metadata.InsertableColumns, "s")}");
            sb.AppendLine($"FROM {tempTableName} AS s");
            sb.AppendLine($"LEFT JOIN {qualifiedObjectName} AS t");
            sb.AppendLine($"  ON {BuildPrimaryKeyJoin(metadata.PrimaryKeyColumns, "t", "s")}");
            sb.AppendLine($"WHERE {BuildPrimaryKeyNullCheck(metadata.PrimaryKeyColumns, "t")};");
            if (metadata.HasIdentityPrimaryKey)
            {
                sb.AppendLine($"SET IDENTITY_INSERT {qualifiedObjectName} OFF;");
            }
            sb.AppendLine($"PRINT '{escapedName} INSERT ' + CAST(@@ROWCOUNT AS varchar(20));");
            sb.AppendLine();

            // Only non-key, non-computed columns are updated; when there are none, a fixed zero
            // count is printed so the output keeps the same shape.
            if (metadata.NonKeyColumns.Count > 0)
            {
                sb.AppendLine($"UPDATE t");
                sb.AppendLine("SET");
                for (var i = 0; i < metadata.NonKeyColumns.Count; i++)
                {
                    var column = metadata.NonKeyColumns[i];
                    var suffix = i < metadata.NonKeyColumns.Count - 1 ? "," : string.Empty;
                    sb.AppendLine($"  [{column.Name}] = s.[{column.Name}]{suffix}");
                }
                sb.AppendLine($"FROM {qualifiedObjectName} AS t");
                sb.AppendLine($"JOIN {tempTableName} AS s");
                sb.AppendLine($"  ON {BuildPrimaryKeyJoin(metadata.PrimaryKeyColumns, "s", "t")}");
                sb.AppendLine("WHERE");
                // Limits the update to rows where at least one column really differs, so unchanged
                // rows are not rewritten and the printed count reflects real changes.
                sb.AppendLine(BuildNullSafeConditions(metadata.NonKeyColumns));
                sb.AppendLine($"PRINT '{escapedName} UPDATE ' + CAST(@@ROWCOUNT AS varchar(20));");
            }
            else
            {
                sb.AppendLine($"PRINT '{escapedName} UPDATE 0';");
            }
            sb.AppendLine();
            // Deletes run only when the SQLCMD variable StaticDataEnableDeletes converts to the
            // integer 1; a non-numeric value makes TRY_CONVERT return NULL, which COALESCE turns
            // into 0.
            sb.AppendLine(";IF COALESCE(TRY_CONVERT(int, N'$(StaticDataEnableDeletes)'), 0) = 1");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"  DELETE t");
            sb.AppendLine($"  FROM {qualifiedObjectName} AS t");
            sb.AppendLine($"  LEFT JOIN {tempTableName} AS s");
            sb.AppendLine($"    ON {BuildPrimaryKeyJoin(metadata.PrimaryKeyColumns, "s", "t")}");
            sb.AppendLine($"  WHERE {BuildPrimaryKeyNullCheck(metadata.PrimaryKeyColumns, "s")};");
            sb.AppendLine($"  PRINT '{escapedName} DELETE ' + CAST(@@ROWCOUNT AS varchar(20));");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"  PRINT '{escapedName} DELETE skipped (StaticDataEnableDeletes=0)';");
            sb.AppendLine("END");
            sb.AppendLine();
            sb.AppendLine($"DROP TABLE {tempTableName};");
            // GO closes the batch, so scripts for several tables can be concatenated.
            sb.AppendLine("GO");

            return sb.ToString();
        }

        /// <summary>
        /// Pairs the temp table name with its constraint name so both come from one computation.
        /// </summary>
        private readonly struct TempTableIdentifiers
        {
            public TempTableIdentifiers(string tableName, string primaryKeyConstraintName)
            {
                TableName = tableName;
                PrimaryKeyConstraintName = primaryKeyConstraintName;
            }

            public string TableName { get; }

            public string PrimaryKeyConstraintName { get; }
        }

        private static TempTableIdentifiers BuildTempTableIdentifiers(TableMetadata metadata)
        {
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));

            var tableName = BuildDeterministicTempTableName(metadata.Schema, metadata.Table);
            // The constraint name is derived from the table name, so a given source table always
            // gets the same constraint name.
            var constraintName = $"PK_{tableName}";

            return new TempTableIdentifiers(tableName, constraintName);
        }

        /// <summary>
        /// Derives a stable temp table name from schema and table: both are canonicalized and
        /// joined with a dot, and the result is named #vsql_src_ followed by 16 lowercase hex
        /// characters of its SHA-512 hash. Because of canonicalization, [dbo].[Items] and dbo.items
        /// yield the same name.
        /// </summary>
        internal static string BuildDeterministicTempTableName(string schema, string table)
        {
            if (schema == null)
                throw new ArgumentNullException(nameof(schema));
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            var canonicalSchema = CanonicalizeIdentifier(schema);
            var canonicalTable = CanonicalizeIdentifier(table);
            var hash = ComputeHashPrefix($"{canonicalSchema}.{canonicalTable}");

            return $"#vsql_src_{hash}";
        }

        /// <summary>
        /// Trims, drops every square bracket, collapses whitespace runs to one space, applies NFKC
        /// normalization and lowercases, so spelling variants of one name canonicalize identically.
        /// </summary>
        private static string CanonicalizeIdentifier(string identifier)
        {
            return CollapseWhitespace(identifier.Trim()
                    .Replace("[", string.Empty)
                    .Replace("]", string.Empty))
                .Normalize(NormalizationForm.FormKC)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Hex-encodes the full SHA-512 digest without dashes, lowercases it and keeps the first 16
        /// characters, which are the first 8 bytes of the hash.
        /// </summary>
        private static string ComputeHashPrefix(string canonicalName)
        {
            using var sha = new SHA512CryptoServiceProvider();
            var bytes = Encoding.UTF8.GetBytes(canonicalName);
            var hash = sha.ComputeHash(bytes);

            return BitConverter.ToString(hash)
                .Replace("-", string.Empty)
                .ToLowerInvariant()
                .Substring(0, 16);
        }

        /// <summary>
        /// Replaces each run of whitespace characters with a single space and trims the ends; for
        /// example, a tab and three spaces between two words become one space.
        /// </summary>
        private static string CollapseWhitespace(string value)
        {
            var builder = new StringBuilder(value.Length);
            var previousWasWhitespace = false;

            foreach (var ch in value)
            {
                if (char.IsWhiteSpace(ch))
                {
                    if (!previousWasWhitespace)
                    {
                        builder.Append(' ');
                        previousWasWhitespace = true;
                    }

                    continue;
                }

                builder.Append(ch);
                previousWasWhitespace = false;
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Names are wrapped in brackets without doubling any closing bracket they contain, unlike
        /// Bracket. With alias s the output looks like s.[A], s.[B].
        /// </summary>
        private static string BuildColumnList(IEnumerable<ColumnDefinition> columns, string? alias = null)
        {
            return string.Join(", ", columns.Select(c =>
                alias == null ? $"[{c.Name}]" : $"{alias}.[{c.Name}]"));
        }

        /// <summary>
        /// Produces an equality term for each key column, joined by AND; two keys A and B with
        /// aliases t and s give t.[A] = s.[A] AND t.[B] = s.[B].
        /// </summary>
        private static string BuildPrimaryKeyJoin(IEnumerable<ColumnDefinition> primaryKeys, string leftAlias, string rightAlias)
        {
            return string.Join(" AND ", primaryKeys.Select(pk => $"{leftAlias}.[{pk.Name}] = {rightAlias}.[{pk.Name}]"));
        }

        /// <summary>
        /// ANDs an IS NULL test for each key column on the outer-joined side, so a row passes only
        /// when the join found no match. An empty key list yields 1 = 1.
        /// </summary>
        private static string BuildPrimaryKeyNullCheck(IEnumerable<ColumnDefinition> primaryKeys, string alias)
        {
            var checks = primaryKeys.Select(pk => $"{alias}.[{pk.Name}] IS NULL").ToList();
            if (checks.Count == 0)
                return "1 = 1";

            return string.Join(" AND ", checks);
        }

        /// <summary>
        /// Builds one parenthesized test per column, joined by OR. Each test covers both the case
        /// where both values are non-null and unequal and the cases where exactly one value is
        /// NULL, because a plain &lt;&gt; comparison with NULL is never true.
        /// </summary>
        private static string BuildNullSafeConditions(IReadOnlyList<ColumnDefinition> columns)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < columns.Count; i++)
            {
                if (i > 0)
                {
                    sb.AppendLine("  OR");
                }

                var column = columns[i];
                sb.Append("  (");
                sb.Append($"(t.[{column.Name}] <> s.[{column.Name}]) OR (t.[{column.Name}] IS NULL AND s.[{column.Name}] IS NOT NULL) OR (t.[{column.Name}] IS NOT NULL AND s.[{column.Name}] IS NULL)");
                sb.Append(')');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Turns catalog type data into a declaration for the temp table. Length-based types take
        /// their length from max_length; for example, nvarchar with 100 bytes becomes NVARCHAR(50),
        /// varchar with 100 bytes becomes VARCHAR(100), and -1 becomes MAX. Decimal types use
        /// precision and scale, the date and time types use scale, and any other type name is
        /// simply uppercased with no parameters.
        /// </summary>
        private static string BuildSqlTypeDeclaration(string baseType, short maxLength, byte precision, byte scale)
        {
            string FormatLength(short lengthBytes, bool unicode)
            {
                if (lengthBytes == -1)
                    return "MAX";
                var chars = unicode ? lengthBytes / 2 : lengthBytes;
                return chars.ToString(CultureInfo.InvariantCulture);
            }

            var lower = baseType.ToLowerInvariant();
            var sqlType = lower switch
            {
                "nvarchar" => $"NVARCHAR({FormatLength(maxLength, unicode: true)})",
                "nchar" => $"NCHAR({FormatLength(maxLength, unicode: true)})",
                "varchar" => $"VARCHAR({FormatLength(maxLength, unicode: false)})",
                "char" => $"CHAR({FormatLength(maxLength, unicode: false)})",
                "varbinary" => $"VARBINARY({FormatLength(maxLength, unicode: false)})",
                "binary" => $"BINARY({FormatLength(maxLength, unicode: false)})",
                "decimal" => $"DECIMAL({precision}, {scale})",
                "numeric" => $"NUMERIC({precision}, {scale})",
                "datetime2" => $"DATETIME2({scale})",
                "datetimeoffset" => $"DATETIMEOFFSET({scale})",
                "time" => $"TIME({scale})",
                _ => lower.ToUpperInvariant()
            };

            return sqlType;
        }

        /// <summary>
        /// Holds one column's catalog data. UdtTypeName is the bracketed schema.type name for
        /// user-defined and CLR types and null for every other type.
        /// </summary>
        internal sealed record ColumnDefinition(
            string Name,
            SqlDbType SqlType,
            bool IsPrimaryKey,
            bool IsIdentity,
            bool IsNullable,
            string SqlTypeDeclaration,
            string? UdtTypeName,
            bool IsComputed);

        /// <summary>
        /// Derives the column subsets once, at construction, keeping the order of Columns, so
        /// PrimaryKeyColumns follow key order as set up by GetColumns. InsertableColumns excludes
        /// computed columns, and NonKeyColumns excludes both key and computed columns.
        /// </summary>
        internal sealed class TableMetadata
        {
            public TableMetadata(string schema, string table, IReadOnlyList<ColumnDefinition> columns)
            {
                Schema = schema ?? throw new ArgumentNullException(nameof(schema));
                Table = table ?? throw new ArgumentNullException(nameof(table));
                Columns = columns ?? throw new ArgumentNullException(nameof(columns));
                PrimaryKeyColumns = Columns.Where(c => c.IsPrimaryKey).ToList();
                InsertableColumns = Columns.Where(c => !c.IsComputed).ToList();
                NonKeyColumns = Columns.Where(c => !c.IsPrimaryKey && !c.IsComputed).ToList();
            }

            public string Schema { get; }

            public string Table { get; }

            public IReadOnlyList<ColumnDefinition> Columns { get; }

            public IReadOnlyList<ColumnDefinition> PrimaryKeyColumns { get; }

            public IReadOnlyList<ColumnDefinition> InsertableColumns { get; }

            public IReadOnlyList<ColumnDefinition> NonKeyColumns { get; }

            /// <summary>
            /// True when any key column is an identity; BuildScript uses it to wrap the insert in
            /// IDENTITY_INSERT ON and OFF.
            /// </summary>
            public bool HasIdentityPrimaryKey => PrimaryKeyColumns.Any(c => c.IsIdentity);

            public string QualifiedName => $"{Bracket(Schema)}.{Bracket(Table)}";
        }

        /// <summary>
        /// Wraps a name in square brackets and doubles any closing bracket inside it, so a]b
        /// becomes [a]]b].
        /// </summary>
        private static string Bracket(string identifier)
        {
            return $"[{identifier.Replace("]", "]]")}]";
        }
    }
}
