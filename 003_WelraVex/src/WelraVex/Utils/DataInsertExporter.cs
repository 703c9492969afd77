/*
 * Produces a T-SQL script that re-inserts the rows of one table. ExportToString reads the table's
 * columns from the catalog views through the DatabaseContext, selects their data and hands both to
 * BuildScript, which writes batched multi-row INSERT statements. FormatValue turns each value into
 * a literal according to its column's SqlDbType, with Quote, Hex and Bracket doing the escaping.
 * Problems that don't stop the export, such as skipped columns or unscriptable values, go to the
 * optional warning callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using WelraVex.Database;

namespace WelraVex.Utils
{
    /// <summary>
    /// Scripts a static data table as plain INSERT statements (the "Inserts" static data format),
    /// at most <c>batchSize</c> rows per INSERT.
    /// </summary>
    internal sealed class DataInsertExporter
    {
        private readonly DatabaseContext _dbCtx;
        private readonly int _batchSize;
        private readonly Action<string>? _logWarning;

        public DataInsertExporter(DatabaseContext dbCtx, int batchSize, Action<string>? logWarning)
        {
            _dbCtx = dbCtx ?? throw new ArgumentNullException(nameof(dbCtx));
            // Clamped so the batch loop always advances: a batch size of 0 or less gives one row
            // per INSERT.
            _batchSize = Math.Max(batchSize, 1);
            _logWarning = logWarning;
        }

        /// <summary>
        /// UdtTypeName is set only for assembly-typed columns and is the type name used in the CAST
        /// of their values.
        /// </summary>
        private sealed record Column(string Name, SqlDbType SqlType, bool IsIdentity, string? UdtTypeName);

        public string ExportToString(string schema, string name)
        {
            var columns = GetColumns(schema, name);
            if (columns.Count == 0)
            {
                _logWarning?.Invoke($"Table [{schema}].[{name}] has no exportable columns; export skipped.");
                return string.Empty;
            }

            var qualifiedName = $"{Bracket(schema)}.{Bracket(name)}";
            var columnList = string.Join(", ", columns.Select(c => Bracket(c.Name)));
            // Uses the same column list and order as the catalog query, and reads from the
            // context's database by three-part name.
            var data = _dbCtx.ExecuteSqlAgainstServer(
                $"SELECT {columnList} FROM {Bracket(_dbCtx.DatabaseName)}.{qualifiedName}", true).Tables[0];
            return BuildScript(qualifiedName, columns.Select(c => (c.Name, c.SqlType, c.UdtTypeName)).ToList(),
                columns.Any(c => c.IsIdentity), data, _batchSize, _logWarning);
        }

        internal static string BuildScript(string qualifiedName, IReadOnlyList<(string Name, SqlDbType SqlType, string? UdtTypeName)> columns,
            bool hasIdentity, DataTable data, int batchSize, Action<string>? logWarning)
        {
            var sb = new StringBuilder();
            if (data.Rows.Count == 0)
            {
                sb.AppendLine($"-- Table {qualifiedName} had no rows when scripted.");
                return sb.ToString();
            }

            var columnList = string.Join(", ", columns.Select(c => Bracket(c.Name)));
            if (hasIdentity)
                sb.AppendLine($"SET IDENTITY_INSERT {qualifiedName} ON;");
            // Example: 5 rows with batch size 2 give three INSERTs holding rows 0-1, 2-3 and 4;
            // inside a batch each row ends with a comma and the last one with a semicolon.
            for (var start = 0; start < data.Rows.Count; start += batchSize)
            {
                var end = Math.Min(start + batchSize, data.Rows.Count);
                sb.AppendLine($"INSERT INTO {qualifiedName} ({columnList}) VALUES");
                for (var i = start; i < end; i++)
                {
                    var row = data.Rows[i];
                    // Values are looked up by column name, so the DataTable must have a column for
                    // each name in the list.
                    var values = columns.Select(c => FormatValue(row[c.Name], c.SqlType, logWarning, c.UdtTypeName));
                    sb.AppendLine($"    ({string.Join(", ", values)}){(i == end - 1 ? ";" : ",")}");
                }
            }
            if (hasIdentity)
                sb.AppendLine($"SET IDENTITY_INSERT {qualifiedName} OFF;");
            // One GO closes the script after all batches; the empty-table case above returns
            // without it.
            sb.AppendLine("GO");
            return sb.ToString();
        }

        private List<Column> GetColumns(string schema, string name)
        {
            var database = Bracket(_dbCtx.DatabaseName);
            // The name goes into an N'...' literal for OBJECT_ID, so single quotes are doubled
            // after bracketing: a table O'Brien in dbo becomes [db].[dbo].[O''Brien].
            var objectName = $"{Bracket(_dbCtx.DatabaseName)}.{Bracket(schema)}.{Bracket(name)}".Replace("'", "''");
            // TYPE_NAME(system_type_id) gives the underlying system type, so alias types are
            // scripted as their base type; computed columns and those with a nonzero
            // generated_always_type are left out, and column_id keeps the table's column order.
            var sql = $@"SELECT c.name, base_type = TYPE_NAME(c.system_type_id), c.is_identity, t.is_assembly_type, t.is_user_defined,
       udt_schema = SCHEMA_NAME(t.schema_id), udt_name = t.name
FROM   {database}.sys.columns AS c
JOIN   {database}.sys.types   AS t ON c.user_type_id = t.user_type_id
WHERE  c.object_id = OBJECT_ID(N'{objectName}') AND c.is_computed = 0 AND c.generated_always_type = 0 AND c.system_type_id <> 189
ORDER BY c.column_id;";

            var result = new List<Column>();
            foreach (DataRow row in _dbCtx.ExecuteSqlAgainstServer(sql, true).Tables[0].Rows)
            {
                var columnName = (string)row["name"];
                // Assembly types take the UDT path: user-defined ones get a bracketed
                // schema-qualified name, and the others keep their bare type name.
                if ((bool)row["is_assembly_type"])
                {
                    var udtName = (bool)row["is_user_defined"]
                        ? $"{Bracket((string)row["udt_schema"])}.{Bracket((string)row["udt_name"])}"
                        : (string)row["udt_name"];
                    result.Add(new Column(columnName, SqlDbType.Udt, (bool)row["is_identity"], udtName));
                    continue;
                }

                var baseType = row["base_type"] as string ?? string.Empty;
                // Three SQL type names differ from their SqlDbType member and are renamed here;
                // the rest parse case-insensitively, e.g. nvarchar to NVarChar.
                var parseTarget = baseType switch { "numeric" => "Decimal", "sql_variant" => "Variant", "rowversion" => "Timestamp", _ => baseType };
                // A type without a SqlDbType member drops the column from both the SELECT and the
                // INSERTs.
                if (!Enum.TryParse(parseTarget, ignoreCase: true, out SqlDbType sqlType))
                {
                    _logWarning?.Invoke($"Column [{columnName}] of type {baseType} is unsupported; column skipped.");
                    continue;
                }
                result.Add(new Column(columnName, sqlType, (bool)row["is_identity"], null));
            }
            return result;
        }

        /// <summary>
        /// Writes one value as a T-SQL literal of the given column type.
        /// </summary>
        public static string FormatValue(object value, SqlDbType sqlType, Action<string>? logWarning, string? udtTypeName)
        {
            if (value == null || value is DBNull)
                return "NULL";

            switch (sqlType)
            {
                case SqlDbType.Bit:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0";
                case SqlDbType.TinyInt:
                case SqlDbType.SmallInt:
                case SqlDbType.Int:
                case SqlDbType.BigInt:
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                    // Integers and money go through decimal with the invariant culture, so the
                    // decimal point is always '.' and no group separators appear, e.g. 1234.5
                    // stays 1234.5.
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case SqlDbType.Float:
                case SqlDbType.Real:
                    // The round-trip format keeps full precision and may use exponent form, e.g.
                    // 0.00001 becomes 1E-05, which T-SQL reads as a float literal.
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
                case SqlDbType.Char:
                case SqlDbType.VarChar:
                case SqlDbType.Text:
                    return Quote(Convert.ToString(value, CultureInfo.InvariantCulture));
                case SqlDbType.NChar:
                case SqlDbType.NVarChar:
                case SqlDbType.NText:
                case SqlDbType.Xml:
                    return "N" + Quote(Convert.ToString(value, CultureInfo.InvariantCulture));
                case SqlDbType.UniqueIdentifier:
                    return Quote(value.ToString());
                case SqlDbType.Date:
                    return Quote(((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // ISO 8601 with a 'T' separator is read the same whatever the session's language
                // or date format; datetime keeps milliseconds and datetime2 keeps seven fractional
                // digits.
                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                    return Quote(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
                case SqlDbType.DateTime2:
                    return Quote(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture));
                case SqlDbType.DateTimeOffset:
                    return Quote(((DateTimeOffset)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture));
                case SqlDbType.Time:
                    return Quote(((TimeSpan)value).ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture));
                case SqlDbType.Binary:
                case SqlDbType.VarBinary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp:
                    // Binary data becomes a hex literal: bytes 01 AB give 0x01AB, and an empty
                    // array gives 0x.
                    return Hex((byte[])value);
                case SqlDbType.Variant:
                    // sql_variant values are formatted again by the CLR type of the value itself;
                    // an int gives a decimal literal, and a string or any unlisted type gives an
                    // N'...' literal.
                    return FormatValue(value, VariantType(value), logWarning, udtTypeName);
                // A byte array is cast from its hex form, anything else from its quoted text; a
                // UDT column with no type name falls to the default case.
                case SqlDbType.Udt when udtTypeName != null:
                    return value is byte[] bytes
                        ? $"CAST({Hex(bytes)} AS {udtTypeName})"
                        : $"CAST({Quote(value.ToString())} AS {udtTypeName})";
                default:
                    // Any other type writes NULL, so the row is kept but that value is lost; the
                    // warning reports it.
                    logWarning?.Invoke($"Value of type {sqlType} cannot be scripted; NULL written instead.");
                    return "NULL";
            }
        }

        private static SqlDbType VariantType(object value) => value switch
        {
            bool => SqlDbType.Bit,
            byte or short or int or long or decimal => SqlDbType.Decimal,
            float or double => SqlDbType.Float,
            DateTime => SqlDbType.DateTime2,
            DateTimeOffset => SqlDbType.DateTimeOffset,
            TimeSpan => SqlDbType.Time,
            Guid => SqlDbType.UniqueIdentifier,
            byte[] => SqlDbType.VarBinary,
            _ => SqlDbType.NVarChar
        };

        /// <summary>
        /// Single quotes are doubled: O'Brien gives 'O''Brien'.
        /// </summary>
        private static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

        private static string Hex(byte[] bytes) => "0x" + BitConverter.ToString(bytes).Replace("-", string.Empty);

        /// <summary>
        /// Closing brackets are doubled: a]b gives [a]]b].
        /// </summary>
        private static string Bracket(string identifier) => $"[{identifier.Replace("]", "]]")}]";
    }
}
