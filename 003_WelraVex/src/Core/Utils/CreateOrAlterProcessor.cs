/*
 * Rewrites T-SQL so that procedure, view, function and trigger definitions use CREATE OR ALTER.
 * The script is parsed with the ScriptDom TSql160 parser, and each statement is classified to find
 * the token index of its CREATE or ALTER keyword. The token stream is then re-rendered with those
 * tokens rewritten. When the input has no GO lines, AddBatchTerminators3 is applied before parsing
 * and GO lines are removed from the result afterwards. Parse errors, scripts with nothing to
 * convert, and exceptions all return the caller's original script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using WelraVex.Extensions;

namespace WelraVex.Utils
{
    /// <summary>
    /// Converts CREATE and ALTER statements to CREATE OR ALTER using ScriptDom.
    /// </summary>
    internal static class CreateOrAlterProcessor
    {
        /// <summary>
        /// Callers always get usable text back: any exception from the conversion is logged, not
        /// silently, and the unmodified script is returned.
        /// </summary>
        public static string ConvertToCreateOrAlter(string script)
        {
            // Null, empty and whitespace-only scripts are returned as they are, without ever
            // reaching the parser.
            if (script == null || script.Length == 0) return script;
            if (string.IsNullOrWhiteSpace(script)) return script;

            try
            {
                return ConvertStatements(script);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ConvertToCreateOrAlter), handleSilently: false);
                return script;
            }
        }

        private static string ConvertStatements(string script)
        {
            // This is checked on the caller's text before anything is added, so GO lines are
            // stripped at the end only when the caller had none; a script that already uses GO
            // keeps them as written.
            bool hadGo = HasGoLines(script);

            string input = script;
            if (!hadGo)
            {
                try
                {
                    // If the extension throws, the exception is swallowed and the unmodified
                    // script is parsed instead.
                    input = script.AddBatchTerminators3();
                }
                catch {}
            }

            // Parse with TSql160
            var parser = new TSql160Parser(false);
            IList<ParseError> errors;
            var fragment = parser.Parse(new System.IO.StringReader(input), out errors);
            // On any parse error, or a result that is not a TSqlScript, the original script is
            // returned, not the augmented input.
            if (errors.Count > 0 || !(fragment is TSqlScript tsqlScript))
                return script;

            // The FirstTokenIndex and LastTokenIndex of each statement index into this stream, so
            // both classification and rendering address tokens by position here.
            var tokens = tsqlScript.ScriptTokenStream;
            if (tokens == null || tokens.Count == 0) return script;

            // Each statement contributes at most one entry: the index of its first CREATE or ALTER
            // token.
            var replacements = new List<(int tokenIndex, ReplacementKind kind)>();
            foreach (var batch in tsqlScript.Batches)
            foreach (var statement in batch.Statements)
            {
                var result = ClassifyStatement(statement, tokens);
                if (result != null) replacements.Add(result.Value);
            }
            if (replacements.Count == 0) return script;

            // The dictionary gives a lookup per token while rendering. A duplicate index would
            // make ToDictionary throw, and the catch in ConvertToCreateOrAlter would then return
            // the original script.
            var replacementMap = replacements.ToDictionary(r => r.tokenIndex, r => r.kind);
            // The 12 extra characters per replacement cover the growth: " OR ALTER" adds 9
            // characters, and "CREATE OR ALTER" in place of "ALTER" adds 10.
            var sb = new StringBuilder(input.Length + replacements.Count * 12);
            // Every token, including whitespace and comments, is appended in order, so all text
            // outside the rewritten keywords is reproduced exactly.
            for (int i = 0; i < tokens.Count; i++)
            {
                if (replacementMap.TryGetValue(i, out var kind))
                {
                    switch (kind)
                    {
                        case ReplacementKind.InsertOrAlterAfterCreate:
                            // The original keyword text is kept, so its casing survives; for
                            // example, "create procedure p" becomes "create OR ALTER procedure p".
                            sb.Append(tokens[i].Text);
                            sb.Append(" OR ALTER");
                            break;
                        case ReplacementKind.ReplaceAlterWithCreateOrAlter:
                            // The ALTER token's own text is dropped; for example, "alter view
                            // dbo.V" becomes "CREATE OR ALTER view dbo.V".
                            sb.Append("CREATE OR ALTER");
                            break;
                    }
                }
                else sb.Append(tokens[i].Text);
            }

            string result2 = sb.ToString();

            // Stripping here also rejoins every line with "\r\n", so a script that had no GO comes
            // back with CRLF line endings.
            if (!hadGo) result2 = StripGoLines(result2);
            return result2;
        }

        private static bool HasGoLines(string script)
        {
            // A line counts only when its trimmed text is exactly GO, in any case, so "GO 5" or GO
            // followed by a comment is not detected.
            foreach (var line in script.Split(Common.PossibleLineEndings, StringSplitOptions.None))
                if (string.Equals(line.Trim(), "GO", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static string StripGoLines(string script)
        {
            var lines    = script.Split(Common.PossibleLineEndings, StringSplitOptions.None);
            var filtered = new System.Collections.Generic.List<string>(lines.Length);
            // After a GO line, only the single following line is inspected, and it is dropped only
            // if it is blank.
            bool skipNext = false;

            foreach (var line in lines)
            {
                if (string.Equals(line.Trim(), "GO", StringComparison.OrdinalIgnoreCase))
                {
                    skipNext = true;
                    continue;
                }

                // Drop the line immediately after GO if it is blank (the CRLF split artifact)
                if (skipNext && string.IsNullOrWhiteSpace(line))
                {
                    skipNext = false;
                    continue;
                }

                skipNext = false;
                filtered.Add(line);
            }

            // Lines are always joined with CRLF, whatever endings the input used.
            return string.Join("\r\n", filtered);
        }

        // -----------------------------------------------------------------------
        // Statement classification
        // -----------------------------------------------------------------------

        private enum ReplacementKind
        {
            InsertOrAlterAfterCreate,  // CREATE PROCEDURE -> CREATE OR ALTER PROCEDURE
            ReplaceAlterWithCreateOrAlter // ALTER PROCEDURE -> CREATE OR ALTER PROCEDURE
        }

        /// <summary>
        /// Only the four plain CREATE kinds and the four plain ALTER kinds produce a token
        /// location. CREATE OR ALTER statements and every other statement return null and are
        /// rendered exactly as written.
        /// </summary>
        private static (int tokenIndex, ReplacementKind kind)? ClassifyStatement(
            TSqlStatement statement, IList<TSqlParserToken> tokens)
        {
            switch (statement)
            {
                // Plain CREATE — needs OR ALTER inserted
                case CreateProcedureStatement _:
                case CreateViewStatement _:
                case CreateFunctionStatement _:
                case CreateTriggerStatement _:
                    return FindCreateToken(statement, tokens);

                // Plain ALTER — replace with CREATE OR ALTER
                case AlterProcedureStatement _:
                case AlterViewStatement _:
                case AlterFunctionStatement _:
                case AlterTriggerStatement _:
                    return FindAlterToken(statement, tokens);

                // Already CREATE OR ALTER — leave untouched
                case CreateOrAlterProcedureStatement _:
                case CreateOrAlterViewStatement _:
                case CreateOrAlterFunctionStatement _:
                case CreateOrAlterTriggerStatement _:
                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Finds the index of the CREATE keyword token within the statement's token range.
        /// We insert OR ALTER immediately after it.
        /// </summary>
        private static (int, ReplacementKind)? FindCreateToken(
            TSqlStatement statement, IList<TSqlParserToken> tokens)
        {
            // The scan stays inside this statement's own token range, so a keyword belonging to
            // another statement is never picked. The first CREATE token in the range is the one
            // chosen.
            int first = statement.FirstTokenIndex;
            int last  = statement.LastTokenIndex;

            for (int i = first; i <= last; i++)
            {
                if (tokens[i].TokenType == TSqlTokenType.Create)
                    return (i, ReplacementKind.InsertOrAlterAfterCreate);
            }
            return null;
        }

        /// <summary>
        /// Finds the index of the ALTER keyword token within the statement's token range.
        /// We replace it with CREATE OR ALTER.
        /// </summary>
        private static (int, ReplacementKind)? FindAlterToken(
            TSqlStatement statement, IList<TSqlParserToken> tokens)
        {
            int first = statement.FirstTokenIndex;
            int last  = statement.LastTokenIndex;

            // As with CREATE, the first ALTER token within the statement's own range is the one
            // replaced.
            for (int i = first; i <= last; i++)
            {
                if (tokens[i].TokenType == TSqlTokenType.Alter)
                    return (i, ReplacementKind.ReplaceAlterWithCreateOrAlter);
            }
            return null;
        }
    }
}
