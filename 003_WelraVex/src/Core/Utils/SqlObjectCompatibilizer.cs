/*
 * Wraps a given schema and object name in square brackets wherever they occur as identifier tokens
 * in the header of a T-SQL script. EnsureBrackets first filters by object type, then tokenizes
 * with the TSql160 parser. Matching tokens are rewritten in place, and the token texts are
 * concatenated back into a string. Only tokens before the first AS or BEGIN are touched, so
 * references inside the body stay as written. Aggregate returns immediately, unlisted types log a
 * warning, and tokenizing failures return the original script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WelraVex.Framework;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using WelraVex.Database;

namespace WelraVex.Utils
{
    /// <summary>
    /// Provides utilities for ensuring SQL object scripts are safe to execute, 
    /// such as wrapping naively-scripted identifiers in square brackets. 
    /// </summary>
    internal static class SqlObjectCompatibilizer
    {
        /// <summary>
        /// Types in this set are returned unchanged without the warning that types missing from
        /// both sets produce.
        /// </summary>
        private static readonly HashSet<ObjectContextMenuGroup> NoOpTypes = new HashSet<ObjectContextMenuGroup>()
        {
            ObjectContextMenuGroup.Aggregate
        };

        /// <summary>
        /// Bracketing runs only for these types; any type that is in neither set is reported and
        /// returned unchanged.
        /// </summary>
        private static readonly HashSet<ObjectContextMenuGroup> ApplicableTypes = new HashSet<ObjectContextMenuGroup>()
        {
            ObjectContextMenuGroup.Table,
            ObjectContextMenuGroup.ExternalTable,
            ObjectContextMenuGroup.Job,
            ObjectContextMenuGroup.View,
            ObjectContextMenuGroup.ScalarFunction,
            ObjectContextMenuGroup.TableFunction,
            ObjectContextMenuGroup.InlineTableFunction,
            ObjectContextMenuGroup.FunctionFolder,
            ObjectContextMenuGroup.Procedure,
            ObjectContextMenuGroup.ProcedureFolder,
            ObjectContextMenuGroup.ClrStoredProcedure,
            ObjectContextMenuGroup.Trigger,
            ObjectContextMenuGroup.TriggerFolder,
            ObjectContextMenuGroup.RoutineFolder,
            ObjectContextMenuGroup.TableFolder,
            ObjectContextMenuGroup.ViewFolder,
            ObjectContextMenuGroup.ClrFunction
        };


        /// <summary>
        /// Returns the script with identifier tokens matching the schema or name wrapped in square brackets.
        /// Stops at BEGIN or AS.
        /// </summary>
        public static string EnsureBrackets(this string script, string schema, string name, ObjectContextMenuGroup type)
        {
            // The type checks come before the empty check, so an unlisted type is warned about
            // even when the script is null or empty.
            if (NoOpTypes.Contains(type)) return script;
            if (!ApplicableTypes.Contains(type))
            {
                ExceptionHandler.Warn(new System.Exception("Attempted to ensure brackets on unclassified type"), "ensure-brackets-unclassified-type", $"Type: {type}", handleSilently: false);
                return script;
            }
            if (string.IsNullOrEmpty(script)) return script;
        
            var parser = new TSql160Parser(false);
            IList<TSqlParserToken> tokens;
            IList<ParseError> errors;
        
            try
            {
                tokens = parser.GetTokenStream(new StringReader(script), out errors);
            }
            catch (System.Exception ex)
            {
                ExceptionHandler.Warn(ex, "ensure-brackets-tokenize-error", $"Type: {type}", handleSilently: false);
                return script;
            }
        
            // A tokenizing error leaves the script as it is, rather than rendering a stream that
            // may be partial.
            if (tokens == null || tokens.Count == 0 || errors.Count > 0) return script;
        
            BracketMatchingIdentifiers(tokens, schema, name);
            return RenderTokens(tokens, script.Length);
        }
        
        private static void BracketMatchingIdentifiers(IList<TSqlParserToken> tokens, string schema, string name)
        {
            // SMO-generated scripts use explicit brackets on both schema and name. 
            // Users may not always, hence this operation. 

            // Comparisons ignore case because the script author may use a different case than the database.
            foreach (var token in tokens)
            {
                // The enum name is compared as a string. The walk ends at the first As or Begin
                // token, which limits it to the object header.
                var tokenType = token.TokenType.ToString();
                if (tokenType == "As" || tokenType == "Begin") return;  
                if (tokenType != "Identifier") continue;
                // Comparison ignores case. For example, with schema "dbo" and name "MyProc",
                // "CREATE PROCEDURE dbo.MyProc AS" renders as "CREATE PROCEDURE [dbo].[MyProc]
                // AS", while "MyProc" after AS is left alone.
                string stripped = token.Text.Trim('[').Trim(']');
                if (stripped.Equals(schema, StringComparison.OrdinalIgnoreCase) || stripped.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    token.Text = $"[{stripped}]";
                }
            }
        }

        private static string RenderTokens(IList<TSqlParserToken> tokens, int capacityHint)
        {
            // The original length is only a starting capacity; each bracketed token adds two
            // characters.
            var sb = new StringBuilder(capacityHint);
            foreach (var token in tokens)
                sb.Append(token.Text);
            return sb.ToString();
        }
    }
}
