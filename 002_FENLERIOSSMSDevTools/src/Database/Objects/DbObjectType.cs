/*
 * Kinds of database object that the metadata and scripting queries accept; unsupported kinds are
 * rejected by those queries.
 */
namespace SSMSAddin.Database.Objects
{
    public enum DbObjectType
    {
        Unkown,
        Table,
        View,
        Procedure,
        Function,
        Sequence,
        Synonym,
        UserDefinedType,
        UserDefinedTableType,
        UserDefinedDataType
    }
}
