/*
 * Walks a parsed T-SQL fragment and records the first object-creating or object-altering statement
 * of a kind it knows, as type, name and schema. Each override maps one statement or statement-body
 * node to an object type and passes its name to Found. The string overload of Found is the single
 * place where Identification is set.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using WelraVex.Framework;

namespace WelraVex.Utils
{
    /// <summary>
    /// What a script in the repository holds: the object's type, name and schema (empty for types without one).
    /// </summary>
    internal sealed record SqlObjectIdentification(ObjectContextMenuGroup Type, string Name, string Schema);

    /// <summary>
    /// Walks a parsed script and identifies the first object it creates or alters.
    /// <see cref="Identification"/> stays null when the script creates no object WelraVex knows.
    /// </summary>
    internal sealed class IdentificationTSqlFragmentVisitor : TSqlFragmentVisitor
    {
        public SqlObjectIdentification Identification { get; private set; }

        /// <summary>
        /// Splits a possibly schema-qualified name. The schema becomes empty, not null, when the
        /// script gives none, so "CREATE TABLE T" yields name "T" and schema "".
        /// </summary>
        private void Found(ObjectContextMenuGroup type, SchemaObjectName name) =>
            Found(type, name?.BaseIdentifier?.Value, name?.SchemaIdentifier?.Value ?? string.Empty);

        private void Found(ObjectContextMenuGroup type, string name, string schema = "")
        {
            // The first match wins, so later statements in the same script are ignored. A null
            // name records nothing, which leaves the slot open for a later statement.
            if (Identification == null && name != null)
                Identification = new SqlObjectIdentification(type, name, schema);
        }

        public override void ExplicitVisit(CreateTableStatement node) => Found(ObjectContextMenuGroup.Table, node.SchemaObjectName);
        public override void ExplicitVisit(CreateExternalTableStatement node) => Found(ObjectContextMenuGroup.ExternalTable, node.SchemaObjectName);
        /// <summary>
        /// ViewStatementBody is the shared base of the create, alter and create-or-alter view
        /// statements, so one override covers all of them; the same holds for the procedure and
        /// function bodies below.
        /// </summary>
        public override void Visit(ViewStatementBody node) => Found(ObjectContextMenuGroup.View, node.SchemaObjectName);
        public override void Visit(ProcedureStatementBody node) => Found(ObjectContextMenuGroup.Procedure, node.ProcedureReference?.Name);

        /// <summary>
        /// A scalar return type gives ScalarFunction. Any other return type, inline or
        /// multi-statement table, gives TableFunction.
        /// </summary>
        public override void Visit(FunctionStatementBody node) =>
            Found(node.ReturnType is ScalarFunctionReturnType ? ObjectContextMenuGroup.ScalarFunction : ObjectContextMenuGroup.TableFunction, node.Name);

        public override void Visit(TriggerStatementBody node)
        {
            // Normal scope means a trigger on a table or view, which carries a schema. Database-
            // or server-scoped triggers, and a body with no TriggerObject, are recorded as
            // DdlTrigger with only the base name. For example, "CREATE TRIGGER t ON DATABASE"
            // gives DdlTrigger, "t", "".
            if (node.TriggerObject?.TriggerScope == TriggerScope.Normal)
                Found(ObjectContextMenuGroup.Trigger, node.Name);
            else
                Found(ObjectContextMenuGroup.DdlTrigger, node.Name?.BaseIdentifier?.Value);
        }

        public override void ExplicitVisit(CreateSequenceStatement node) => Found(ObjectContextMenuGroup.Sequence, node.Name);
        public override void ExplicitVisit(CreateSynonymStatement node) => Found(ObjectContextMenuGroup.Synonym, node.Name);
        public override void ExplicitVisit(CreateTypeUddtStatement node) => Found(ObjectContextMenuGroup.UserDefinedDataType, node.Name);
        public override void ExplicitVisit(CreateTypeTableStatement node) => Found(ObjectContextMenuGroup.UserDefinedTableType, node.Name);
        public override void ExplicitVisit(CreateAggregateStatement node) => Found(ObjectContextMenuGroup.Aggregate, node.Name);
        public override void ExplicitVisit(CreateSecurityPolicyStatement node) => Found(ObjectContextMenuGroup.SecurityPolicy, node.Name);
        /// <summary>
        /// These statements name the object with a single identifier, so the schema is left at its
        /// empty default.
        /// </summary>
        public override void ExplicitVisit(CreateAssemblyStatement node) => Found(ObjectContextMenuGroup.SqlAssembly, node.Name?.Value);
        public override void ExplicitVisit(CreateUserStatement node) => Found(ObjectContextMenuGroup.User, node.Name?.Value);
        public override void ExplicitVisit(CreateRoleStatement node) => Found(ObjectContextMenuGroup.Role, node.Name?.Value);
        public override void ExplicitVisit(CreateSchemaStatement node) => Found(ObjectContextMenuGroup.Schema, node.Name?.Value);
    }
}
