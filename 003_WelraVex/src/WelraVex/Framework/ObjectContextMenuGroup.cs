using System;
using System.Linq;

namespace WelraVex.Framework
{
    /// <summary>
    /// The kinds of database objects and Object Explorer folders WelraVex works with. One name per kind:
    /// a leaf type's name is also its repository folder name (see ConnectionInfo.GetObjectTypeOutputFolderName)
    /// and the type written into the script header (ScriptExtensions.PrependScriptHeader), and it is parsed
    /// back from both (SqlObjectIdentifier). Folder kinds end in "Folder" and never name a repository folder.
    /// The order matters where values are sorted or searched in declaration order.
    /// </summary>
    public enum ObjectContextMenuGroup
    {
        Unknown,
        Database,

        // objects that the loader produces and that get scripted
        Table,
        View,
        Procedure,
        ScalarFunction,
        TableFunction,
        UserDefinedFunction,
        Sequence,
        Synonym,
        UserDefinedDataType,
        UserDefinedTableType,
        DdlTrigger,
        SqlAssembly,
        User,
        Role,
        Schema,
        SecurityPolicy,
        Job,
        TableData,

        // other object kinds some callers name
        InlineTableFunction,
        Trigger,
        Index,
        Aggregate,
        ExternalTable,
        ClrStoredProcedure,
        ClrFunction,
        Drop,

        // Object Explorer folders
        TableFolder,
        ViewFolder,
        ProcedureFolder,
        FunctionFolder,
        FunctionFolderScalar,
        FunctionFolderTable,
        SequenceFolder,
        SynonymFolder,
        UserDefinedDataTypeFolder,
        UserDefinedTableTypeFolder,
        DdlTriggerFolder,
        SqlAssemblyFolder,
        SecurityFolder,
        UserFolder,
        RoleFolder,
        SchemaFolder,
        SecurityPolicyFolder,
        JobFolder,
        TriggerFolder,
        RoutineFolder,
    }

    internal static class ObjectContextMenuGroupHelper
    {
        private static readonly string[] SystemPrincipals = { "dbo", "guest", "INFORMATION_SCHEMA", "sys" };

        private static readonly string[] FixedRoles =
        {
            "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin",
            "db_backupoperator", "db_datareader", "db_datawriter",
            "db_denydatareader", "db_denydatawriter"
        };

        // Security nodes of Object Explorer that WelraVex does not script
        private static readonly string[] UnsupportedSecurityTypes =
        {
            "ApplicationRole", "AsymmetricKey", "Certificate", "SymmetricKey", "DatabaseAuditSpecification",
            "DatabaseEncryptionKey", "ColumnMasterKey", "ColumnEncryptionKey", "DatabaseScopedCredential", "Login"
        };

        /// <summary>
        /// True for a security node the menu must not offer: a security object type WelraVex does not script,
        /// or a user or schema the loaders leave out (the built-in principals and, for schemas, the fixed roles' schemas).
        /// </summary>
        public static bool IsUnsupportedSecurityObject(string urnType, string name)
        {
            if (UnsupportedSecurityTypes.Contains(urnType, StringComparer.OrdinalIgnoreCase))
                return true;
            if (string.Equals(urnType, "User", StringComparison.OrdinalIgnoreCase))
                return SystemPrincipals.Contains(name, StringComparer.OrdinalIgnoreCase);
            if (string.Equals(urnType, "Schema", StringComparison.OrdinalIgnoreCase))
                return SystemPrincipals.Concat(FixedRoles).Contains(name, StringComparer.OrdinalIgnoreCase);
            return false;
        }
    }
}
