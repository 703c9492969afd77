using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelraVex.Database;

/// <summary>
/// Represents a SQL Server Extended Property.
/// </summary>
internal record ExtendedProperty : IComparable<ExtendedProperty>
{
    /// <summary>
    /// Record for query result.
    /// </summary>
    private sealed record ExPropQueryResult(string Name, string Value, string Level0type, string Level0name, string Level1type=null, string Level1name=null, string Level2type = null, string Level2name = null)
    {
        /// <summary>
        /// Converts a DataSet to an IEnumerable of ExtendedProperty.ExPropertyQueryResult.
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="tableIndex"></param>
        /// <returns></returns>
        public static IEnumerable<ExPropQueryResult> FromDataSet(System.Data.DataSet ds, int tableIndex = 0)
        {
            if (ds?.Tables.Count > tableIndex)
            {
                System.Data.DataTable table = ds.Tables[tableIndex];
                bool hasLevel1 = table.Columns.Contains("level1type");
                bool hasLevel2 = table.Columns.Contains("level2type");
                foreach (System.Data.DataRow row in table.Rows)
                {
                    yield return new ExPropQueryResult(row["name"].ToString(), row["value"].ToString(), row["level0type"].ToString(), row["level0name"].ToString(),
                        hasLevel1 ? row["level1type"].ToString() : null,
                        hasLevel1 ? row["level1name"].ToString() : null,
                        hasLevel2 ? row["level2type"].ToString() : null,
                        hasLevel2 ? row["level2name"].ToString() : null);
                }
            }
        }
    }

    private readonly (string, string)[] _levels;

    /// <summary>
    /// Creates an extended property.
    /// </summary>
    /// <param name="name">The name of the extended property.</param>
    /// <param name="value">The value of the extended property.</param>
    /// <param name="script">Optional script that was used to create the extended property.</param>
    /// <param name="levels">The levels of the extended property.</param>
    public ExtendedProperty(string name, string value, string script = null, params (string, string)[] levels)
    {
        Name = name;
        Value = value;
        Script = script;
        _levels = levels;
    }

    /// <summary>
    /// Creates an extended property from a query result.
    /// </summary>
    /// <param name="result"></param>
    private ExtendedProperty(ExPropQueryResult result) : this(result.Name, result.Value)
    {
        List<(string, string)> levels = new() { (result.Level0type, result.Level0name) };
        if (result.Level1type != null && result.Level1name != null)
        {
            levels.Add((result.Level1type, result.Level1name));
            if (result.Level2type != null && result.Level2name != null)
                levels.Add((result.Level2type, result.Level2name));
        }
        _levels = levels.ToArray();
    }

    public string Name { get; }
    public string Value { get; }
    private string Script { get; }

    /// <summary>
    /// Returns the name of the level if it exists.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private string GetName(string type) => _levels.FirstOrDefault(x => x.Item1 == type).Item2;
    public string Schema => GetName("SCHEMA");
    public string Table => GetName("TABLE");
    public string Column => GetName("COLUMN");
    public string Procedure => GetName("PROCEDURE");
    public string Parameter => GetName("PARAMETER");
    public string View => GetName("VIEW");
    public string Function => GetName("FUNCTION");

    /// <summary>
    /// Returns a script that can be used to create the extended property.
    /// </summary>
    /// <returns></returns>
    public string GetScript()
    {
        // get parameters and append the values to the script
        ExecuteParameter GetParameter(string name, string value)
        {
            return new ExecuteParameter
            {
                ParameterValue = new StringLiteral { Value = value, IsNational = true },
                Variable = new VariableReference { Name = name }
            };
        }

        if (Script != null)
            return Script;

        // generate a script that can be used to create the extended property
        Sql80ScriptGenerator generator = new();
        

        SchemaObjectName name = new();
        name.Identifiers.Add(new Identifier { Value = "sys" });
        name.Identifiers.Add(new Identifier { Value = "sp_addextendedproperty" });
        ExecutableProcedureReference procedure = new()
        {
            ProcedureReference = new ProcedureReferenceName { ProcedureReference = new ProcedureReference { Name = name } }
        };

        procedure.Parameters.Add(GetParameter("@name", Name));
        procedure.Parameters.Add(GetParameter("@value", Value));
        for (int i = 0; i < _levels.Length; i++)
        {
            procedure.Parameters.Add(GetParameter($"@level{i}type", _levels[i].Item1));
            procedure.Parameters.Add(GetParameter($"@level{i}name", _levels[i].Item2));
        }

        ExecuteStatement statement = new()
        {
            ExecuteSpecification = new ExecuteSpecification
            {
                ExecutableEntity = procedure
            }
        };

        generator.GenerateScript(statement, out string output);
        return output;
    }

    /// <summary>
    /// Compares two extended properties and returns an integer representing their relative order.
    /// </summary>
    /// <param name="other">An extended property to compare with this one.</param>
    /// <returns>
    /// A value indicating the relative order of the extended properties. The return
    /// value has the following meanings:
    /// <list type="table">
    /// <listheader>
    /// <term>Value</term>
    /// <description>Description</description>
    /// </listheader>
    /// <item>
    /// <term>Return value</term>
    /// <term>Description</term>
    /// </item>
    /// <item>
    /// <term>Less than zero</term>
    /// <term>This instance precedes <paramref name="other"/> in the sort order.</term>
    /// </item>
    /// <item>
    /// <term>Zero</term>
    /// <term>This instance is in the same position in the sort order as <paramref name="other"/>.</term>
    /// </item>
    /// <item>
    /// <term>Greater than zero</term>
    /// <term>This instance follows <paramref name="other"/> in the sort order.</term>
    /// </item>
    /// </list>
    /// </returns>
    public int CompareTo(ExtendedProperty other)
    {
        if (other is null)
            return 1;
        int len = Math.Max(_levels.Length, other._levels.Length);
        for (int i = 0; i < len; i++)
        {
            // check to see which levels are shorter than the other
            if (i >= _levels.Length)
                return -1;
            if (i >= other._levels.Length)
                return 1;
            int cmp = string.Compare(_levels[i].Item1, other._levels[i].Item1, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0)
                return cmp;
            cmp = string.Compare(_levels[i].Item2, other._levels[i].Item2, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0)
                return cmp;
        }
        // if we reach here, the levels are the same
        // now order by name and value
        int nameCmp = string.Compare(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        if (nameCmp != 0)
            return nameCmp;
        return string.Compare(Value, other.Value, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Tries to parse a T-SQL script to determine if it is an existing extended property.
    /// </summary>
    /// <param name="script">The script to parse.</param>
    /// <param name="ep">Extended property, if found.</param>
    /// <returns>True if the script is an extended property.</returns>
    public static bool TryParse(string script, out ExtendedProperty ep)
    {
        ep = null;
        TSql80Parser parser = new(false);
        StatementList list = parser.ParseStatementList(new StringReader(script), out _);
        if (list == null || list.Statements.Count == 0 || list.Statements[0] is not ExecuteStatement statement)
            return false;
        if ((statement.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference)?.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value != "sp_addextendedproperty")
            return false;
        // should be at most one statement
        if (list.Statements.Count > 1)
            return false;

        // get the parameters
        Dictionary<string, string> parameters = statement.ExecuteSpecification.ExecutableEntity.Parameters.ToDictionary(
            k => k.Variable.Name,
            v => ((v.ParameterValue as Literal)?.Value) ??
                string.Concat(v.ParameterValue.ScriptTokenStream.Skip(v.ParameterValue.FirstTokenIndex).Take(v.ParameterValue.LastTokenIndex - v.ParameterValue.FirstTokenIndex + 1).Select(x => x.Text)));


        // the parameters we're looking for are @name and @value
        if (!parameters.TryGetValue("@name", out string name) || !parameters.TryGetValue("@value", out string value))
            return false;
        if (name is null || value is null)
            return false;
        // get the levels
        List<(string Level, string Name)> levels = new();
        for (int i = 0; i < 3; i++)
        {
            if (parameters.TryGetValue($"@level{i}type", out string level) && parameters.TryGetValue($"@level{i}name", out string levelname) && level != null && levelname != null)
                levels.Add((level, levelname));
        }


        ep = new ExtendedProperty(name, value, script, levels.ToArray());
        return true;
    }

    private const string SQL_PROCEDURES = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'PROCEDURE' AS level1type, o.name AS level1name
FROM sys.extended_properties ep
 JOIN sys.procedures o ON ep.major_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1 AND ep.minor_id = 0";

    private const string SQL_PROCEDURE_PARAMETERS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'PROCEDURE' AS level1type, o.name AS level1name,
'PARAMETER' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.parameters o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.parameter_id
 JOIN sys.procedures o ON o2.object_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 2";

    private const string SQL_VIEWS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'VIEW' AS level1type, o.name AS level1name
FROM sys.extended_properties ep
 JOIN sys.views o ON ep.major_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1 AND ep.minor_id = 0";

    private const string SQL_VIEW_COLUMNS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'VIEW' AS level1type, o.name AS level1name,
'COLUMN' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.columns o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.column_id
 JOIN sys.views o ON o2.object_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1";

    private const string SQL_VIEW_INDEXES = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'VIEW' AS level1type, o.name AS level1name,
'INDEX' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.indexes o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.index_id
 JOIN sys.views o ON o2.object_id = o.object_id 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 7";


    // functions can be either SCALAR_FUNCTION or TABLE_VALUED_FUNCTION or INLINE_TABLE_VALUED_FUNCTION
    private const string SQL_FUNCTIONS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'FUNCTION' AS level1type, o.name AS level1name
FROM sys.extended_properties ep
 JOIN sys.objects o ON ep.major_id = o.object_id  AND o.type IN ('FN', 'IF', 'TF')
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.minor_id = 0";

    private const string SQL_FUNCTION_PARAMETERS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'FUNCTION' AS level1type, o.name AS level1name,
'PARAMETER' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.parameters o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.parameter_id
 JOIN sys.objects o ON o2.object_id = o.object_id AND o.type IN ('FN', 'IF', 'TF') 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 2";

    private const string SQL_FUNCTION_COLUMNS = @"SELECT ep.name AS [name], ep.value AS [value], 
'SCHEMA' AS level0type, s.name AS level0name,
'FUNCTION' AS level1type, o.name AS level1name,
'COLUMN' AS level2type, o2.name AS level2name
FROM sys.extended_properties ep
 JOIN sys.columns o2 ON ep.major_id = o2.object_id AND ep.minor_id = o2.column_id
 JOIN sys.objects o ON o2.object_id = o.object_id AND o.type IN ('FN', 'IF', 'TF') 
 JOIN sys.schemas s ON o.schema_id = s.schema_id 
WHERE ep.class = 1";


    /// <summary>
    /// Returns the extended properties of the stored procedures and their parameters in a database.
    /// </summary>
    /// <param name="db"></param>
    /// <returns></returns>
    public static IEnumerable<ExtendedProperty> GetForStoredProcedures(Microsoft.SqlServer.Management.Smo.Database db)
    {
        return Get(db, [SQL_PROCEDURES, SQL_PROCEDURE_PARAMETERS]);
    }

    internal static IEnumerable<ExtendedProperty> GetForViews(Microsoft.SqlServer.Management.Smo.Database db)
    {
        return Get(db, [SQL_VIEWS, SQL_VIEW_COLUMNS, SQL_VIEW_INDEXES]);
    }

    internal static IEnumerable<ExtendedProperty> GetForFunctions(Microsoft.SqlServer.Management.Smo.Database db)
    {
        return Get(db, [SQL_FUNCTIONS, SQL_FUNCTION_PARAMETERS, SQL_FUNCTION_COLUMNS]);
    }

    private static IEnumerable<ExtendedProperty> Get(Microsoft.SqlServer.Management.Smo.Database db, string[] queries)
    {
        return queries.SelectMany(x  => ExPropQueryResult.FromDataSet(db.ExecuteWithResults(x))).Select(x => new ExtendedProperty(x));
    }
}
