/*
 * Adds T-SQL GO batch separators to generated object scripts. EnsureBatchSeparators chooses by
 * object type: triggers are returned as they are, tables only get a trailing GO, and every other
 * type is parsed with ScriptDom's TSql160Parser and rebuilt token by token with a GO after each
 * top-level statement. ParseScriptWithRetry first inserts GO wherever the parser reports a
 * retryable error. It then splits EXECUTE/GRANT/DENY/REVOKE statements that the parser folded into
 * a procedure, function or trigger body, and re-parses so the token stream matches the altered
 * text. Any exception is logged, and the caller falls back to appending a trailing GO.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static WelraVex.Utils.Common;

namespace WelraVex.Utils
{
    internal static class BatchSeparatorProcessor
    {

        /// <summary>
        /// Detection compares against this value ignoring case, but inserted separators are always
        /// written in upper case.
        /// </summary>
        private const string GoToken = "GO";

        // Entry point
        public static string EnsureBatchSeparators(string script, Framework.ObjectContextMenuGroup objectType)
        {
            if (script == null || script.Length == 0) return script;
            if (string.IsNullOrWhiteSpace(script)) return script;  // Whitespace-only doesn't need processing

            // Parse failures surface as exceptions thrown from GetParsedScript, so every route
            // through this block ends in the catch below when the script cannot be parsed.
            try
            {
                // Triggers don't need batch separators
                if (objectType is Framework.ObjectContextMenuGroup.Trigger or Framework.ObjectContextMenuGroup.DdlTrigger) return script;

                // Tables only need a trailing GO
                if (objectType == Framework.ObjectContextMenuGroup.Table)
                    return EnsureTrailingGo(script);

                // All other object types: parse and add GO between statements
                return AddBatchTerminatorsBetweenStatements(script);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "EnsureBatchSeparators");
                // The fallback still ends the script with a single GO, so callers get a terminated
                // batch even when parsing failed.
                return EnsureTrailingGo(script);
            }
        }

        // Parse script to find statement boundaries, then insert GO at exact token positions
        private static string AddBatchTerminatorsBetweenStatements(string script)
        {
            var parsed = ParseScriptWithRetry(script);

            // Statements from every batch are flattened in source order, which matches the order
            // of the token walk below, so one forward index (nextStatement) is enough to track the
            // next statement boundary.
            var allStatements = parsed.Script.Batches.SelectMany(batch => batch.Statements).ToList();
            if (allStatements.Count == 0) return script;

            var tokens = parsed.Script.ScriptTokenStream ?? Array.Empty<TSqlParserToken>();
            if (tokens.Count == 0) return script;

            // Reserves about six extra characters per statement, roughly one GO plus its
            // surrounding line breaks.
            var result = new StringBuilder(script.Length + (allStatements.Count * 6));
            int nextStatement = 0;

            // Example: "SELECT 1 SELECT 2" becomes "SELECT 1", GO on its own line, a blank line,
            // "SELECT 2", and then a final GO, because the end of each statement is matched
            // against its LastTokenIndex.
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                result.Append(token.Text);

                // At end of statement, include following trivia (whitespace/comments) then insert GO
                if (nextStatement < allStatements.Count && i == allStatements[nextStatement].LastTokenIndex)
                {
                    // Statement is already followed by a GO
                    if (NextNonTriviaTokenIsGo(tokens, i + 1))
                    {
                        // A GO that already follows the statement is kept as written; the trivia
                        // before it is copied by the normal loop, so no second GO is added.
                        nextStatement++;
                        continue;
                    }

                    // Include trivia following the statement
                    while (i + 1 < tokens.Count)
                    {
                        // Whitespace and comments that trail the statement are copied before the
                        // GO, so a comment stays attached to the statement it follows instead of
                        // moving into the next batch.
                        var nextToken = tokens[i + 1];
                        if (nextToken.TokenType != TSqlTokenType.WhiteSpace &&
                            nextToken.TokenType != TSqlTokenType.MultilineComment &&
                            nextToken.TokenType != TSqlTokenType.SingleLineComment)
                        {
                            break;
                        }
                        result.Append(nextToken.Text);
                        i++;
                    }

                    // Insert GO with preceding whitespace for formatting
                    AppendGo(result);

                    // Skip following whitespace
                    while (i + 1 < tokens.Count && tokens[i + 1].TokenType == TSqlTokenType.WhiteSpace) i++;

                    // Add newline after GO if it's immediately followed by code
                    if (i + 1 < tokens.Count && tokens[i + 1].TokenType != TSqlTokenType.EndOfFile)
                        result.Append("\r\n");

                    // Advancing only here and in the GO-already-present branch keeps nextStatement
                    // aligned with allStatements while i jumps over trivia.
                    nextStatement++;
                }
            }

            // The output is rebuilt entirely from token text, so any GO inserted during parsing is
            // part of the result.
            return result.ToString();
        }

        // Parse script, retry with GO separators if CREATE/EXECUTE/GRANT/DENY/REVOKE statements detected
        private static ParsedScript ParseScriptWithRetry(string script)
        {
            // The false argument is the parser's initial QUOTED_IDENTIFIER setting.
            var parser = new TSql160Parser(false);
            TSqlScript parsed = null!;
            // The check runs before the decrement, so at most ten separators are inserted. When
            // the eleventh retryable error appears, retries are switched off and the next parse
            // either succeeds or throws.
            int retryCount = 10;  // Maximum GO insertions to prevent infinite loops
            bool checkForRetry = true;
            string currentScript = script;

            do
            {
                // GetParsedScript returns null together with a non-null retryableError when a
                // retry is wanted; otherwise it returns the tree or throws.
                var tsqlRetryableError = GetParsedScript(currentScript, parser, checkForRetry, out var retryableError);

                if (retryableError != null)
                {
                    // With checkForRetry now false, continue re-evaluates the loop condition, and
                    // because parsed is still null the script is parsed once more without retries.
                    if (retryCount-- <= 0)
                    {
                        checkForRetry = false;
                        continue;
                    }

                    // Insert GO before CREATE/EXECUTE/GRANT/DENY/REVOKE to split batches
                    var offset = retryableError.Offset;
                    while (offset > 0 && char.IsWhiteSpace(currentScript[offset - 1])) offset--;

                    // The whitespace between the backed-up offset and the error offset is
                    // replaced, so the GO sits on its own line followed by a blank line. The
                    // keyword that caused the error then starts the next batch.
                    currentScript = currentScript.Substring(0, offset) +
                                    $"{LineEnding}{GoToken}{LineEnding}{LineEnding}" +
                                    currentScript.Substring(retryableError.Offset);
                }
                else
                {
                    // Only a parse that reports no errors reaches this branch, so the loop ends
                    // with parsed matching currentScript.
                    parsed = tsqlRetryableError!;
                }
            }
            while (parsed == null);

            // Insert GO between statements inside procedure/function bodies
            currentScript = SeparateEmbeddedStatements(currentScript, parsed, parser);

            // Re-parse if we modified the script
            if (currentScript != script)
                parsed = GetParsedScript(currentScript, parser, false, out _)!;

            // The returned tree's token offsets refer to ScriptText, not to the caller's original
            // script.
            return new ParsedScript(currentScript, parsed);
        }

        // Separate statements embedded in object bodies (e.g., GRANT/DENY/REVOKE after procedure)
        private static string SeparateEmbeddedStatements(string script, TSqlScript parsed, TSqlParser parser)
        {
            // Each statement contributes at most one offset, the start of its first post-body
            // statement.
            var insertionPoints = new List<int>();

            foreach (var batch in parsed.Batches)
            {
                foreach (var statement in batch.Statements)
                {
                    // Example: in "CREATE PROCEDURE p AS SELECT 1 GRANT EXECUTE ON p TO r" the
                    // parser places GRANT inside the procedure's statement list, so the offset of
                    // GRANT is returned here.
                    int? startOffset = FindEndOfProcedureBody(statement, parsed.ScriptTokenStream);
                    if (startOffset.HasValue)
                    {
                        insertionPoints.Add(startOffset.Value);
                    }
                }
            }

            // Nothing to separate
            if (insertionPoints.Count == 0) return script;

            // Build new string with GO separators inserted at the points we found
            var sb = new StringBuilder(script);
            // The same line-ending and blank-line layout as the retry insertion, so both kinds of
            // separator look alike.
            var GO = $"{LineEnding}GO{LineEnding}{LineEnding}";

            // Insert in reverse order to maintain offset validity
            foreach (var insertPoint in insertionPoints.OrderByDescending(offset => offset))
            {
                // Back up over whitespace so GO goes on its own line
                int actualInsert = insertPoint;
                // Reading the unmodified script is valid because the edits run from the highest
                // offset down and never touch text before the current point.
                while (actualInsert > 0 && char.IsWhiteSpace(script[actualInsert - 1]))
                {
                    actualInsert--;
                }

                // Calculate how much whitespace was removed so we can replace it
                int whitespaceRemoved = insertPoint - actualInsert;

                // Remove whitespace and insert GO separator
                sb.Remove(actualInsert, whitespaceRemoved);
                // Everything after the first post-body statement moves into the new batch with it,
                // so one GO per body is enough.
                sb.Insert(actualInsert, GO);
            }

            var result = sb.ToString();

            return result;
        }

        // Find where statements embedded in the body begin (EXECUTE, GRANT, DENY, REVOKE)
        private static int? FindEndOfProcedureBody(TSqlStatement statement, IList<TSqlParserToken> tokens)
        {
            // Only procedure, function and trigger creation statements have a body to search;
            // every other statement type yields null.
            StatementList? bodyStatements = statement switch
            {
                CreateProcedureStatement proc => proc.StatementList,
                CreateFunctionStatement func => GetFunctionBodyStatements(func),
                CreateTriggerStatement trig => trig.StatementList,
                CreateOrAlterProcedureStatement proc => proc.StatementList,
                CreateOrAlterFunctionStatement func => GetFunctionBodyStatements(func),
                CreateOrAlterTriggerStatement trig => trig.StatementList,
                _ => null
            };

            // A missing or empty statement list means there is nothing to split.
            if (bodyStatements?.Statements == null || bodyStatements.Statements.Count == 0)
                return null;

            var statements = bodyStatements.Statements;

            // Only the first EXECUTE/GRANT/DENY/REVOKE matters, since every later statement
            // already follows it.
            int firstPostBodyIndex = -1;

            for (int i = 0; i < statements.Count; i++)
            {
                // An index of 0 counts as the body itself (for example a procedure whose body is
                // an EXEC), so the check below requires at least one ordinary statement first.
                if (IsPostBodyStatement(statements[i]))
                {
                    firstPostBodyIndex = i;
                    break;
                }
            }

            // If no post-body statements or the body starts with one, nothing to separate
            if (firstPostBodyIndex <= 0)
                return null;

            // Return the token offset of the FIRST post-body statement (EXECUTE/GRANT/DENY/REVOKE)
            var firstPostBodyStatement = statements[firstPostBodyIndex];
            var firstToken = tokens[firstPostBodyStatement.FirstTokenIndex];

            // This is a character offset into the text that was parsed, which the caller uses
            // directly as a string index.
            return firstToken.Offset;
        }

        /// <summary>
        /// Maps each function return kind to the statements that should be searched. An inline
        /// SELECT function is wrapped as a one-statement list, and kinds that match no case yield
        /// null.
        /// </summary>
        private static StatementList? GetFunctionBodyStatements(CreateFunctionStatement func)
        {
            var returnType = func.ReturnType;

            switch (returnType)
            {
                case SelectFunctionReturnType selectReturn:
                    return selectReturn.SelectStatement != null
                        ? WrapInStatementList(selectReturn.SelectStatement)
                        : null;

                // For CREATE FUNCTION, the statement list is used only when a table-variable
                // declaration is present.
                case TableValuedFunctionReturnType tableReturn:
                    // Table-valued functions don't have StatementList for their body
                    return tableReturn.DeclareTableVariableBody != null ? func.StatementList : null;

                case ScalarFunctionReturnType:
                    return func.StatementList;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Same mapping for CREATE OR ALTER FUNCTION, except that a table-valued return is never
        /// searched here.
        /// </summary>
        private static StatementList? GetFunctionBodyStatements(CreateOrAlterFunctionStatement func)
        {
            var returnType = func.ReturnType;

            switch (returnType)
            {
                case SelectFunctionReturnType selectReturn:
                    return selectReturn.SelectStatement != null
                        ? WrapInStatementList(selectReturn.SelectStatement)
                        : null;

                case TableValuedFunctionReturnType:
                    return null;

                case ScalarFunctionReturnType:
                    return func.StatementList;

                default:
                    return null;
            }
        }
        /// <summary>
        /// Builds a new list holding only the given statement, so the caller can treat it like a
        /// body.
        /// </summary>
        private static StatementList WrapInStatementList(TSqlStatement statement) => new StatementList { Statements = { statement } };

        // Check if statement belongs outside object body: EXEC, GRANT, DENY, REVOKE
        private static bool IsPostBodyStatement(TSqlStatement statement)
        {
            // These four statement types mark where a body is considered to end; any other type
            // stays inside the body.
            return statement switch
            {
                ExecuteStatement => true,
                GrantStatement => true,
                DenyStatement => true,
                RevokeStatement => true,
                _ => false
            };
        }

        // Parse script and collect retryable errors
        private static TSqlScript? GetParsedScript(string script, TSqlParser parser, bool checkForRetry, out ParseError? retryableError)
        {
            retryableError = null;

            var reader = new StringReader(script);
            // Parsing uses a fresh reader each time, so the same parser instance can be reused
            // across retries.
            var parsed = parser.Parse(reader, out var errors);

            if (errors.Count > 0)
            {
                if (checkForRetry)
                {
                    // A retry is wanted only for error number 46010 whose message contains one of
                    // these keywords. The Contains checks are case-sensitive.
                    retryableError = errors.FirstOrDefault(x =>
                        x.Number == 46010 &&
                        (x.Message.Contains("CREATE") ||
                        x.Message.Contains("EXECUTE") ||
                        x.Message.Contains("GRANT") ||
                        x.Message.Contains("DENY") ||
                        x.Message.Contains("REVOKE")));
                    // Returning early skips the logging and the throw, so retryable errors are
                    // never logged.
                    if (retryableError != null) return null;
                }

                foreach (var error in errors)
                {
                    // Every error is logged with line, column and offset before the first message
                    // is thrown, which sends control to the catch in EnsureBatchSeparators.
                    ExceptionHandler.Log(new Exception($"Parse error: ({error.Line},{error.Column},{error.Offset}) ({error.Number}) {error.Message}"), "EnsureBatchSeparators");
                }

                throw new Exception("Parse error: " + errors[0].Message);
            }

            // Parse returns a general fragment, so the tree is checked to be a full script before
            // it is used.
            if (parsed is not TSqlScript typedScript)
                throw new InvalidOperationException("Script parse mismatched type: " + parsed.GetType().FullName);
            

            return typedScript;
        }

        private static bool NextNonTriviaTokenIsGo(
            IList<TSqlParserToken> tokens,
            int startIndex)
        {
            for (int i = startIndex; i < tokens.Count; i++)
            {
                var token = tokens[i];

                if (IsTriviaToken(token))
                    continue;

                // Only the first non-trivia token is checked, so a GO further along after other
                // code does not count.
                return EqualsToken(token.Text, GoToken);
            }

            // Reaching the end with only trivia left means no GO follows.
            return false;
        }


        private static int NextNonTriviaTokenIndex(
            IList<TSqlParserToken> tokens,
            int startIndex,
            int endIndex)
        {
            // endIndex is inclusive, and -1 means every token in the range is trivia.
            for (int i = startIndex; i <= endIndex; i++)
            {
                if (!IsTriviaToken(tokens[i]))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Whitespace and both comment styles are trivia, meaning they never end a statement or
        /// separate one from a following GO.
        /// </summary>
        private static bool IsTriviaToken(TSqlParserToken token)
            => token.TokenType switch
            {
                TSqlTokenType.WhiteSpace => true,
                TSqlTokenType.MultilineComment => true,
                TSqlTokenType.SingleLineComment => true,
                _ => false
            };

        /// <summary>
        /// Case-insensitive ordinal comparison, so "go" and "Go" match; a null token never matches.
        /// </summary>
        private static bool EqualsToken(string? token, string value) => string.Equals(
                token,
                value,
                StringComparison.OrdinalIgnoreCase);

        // Ensure script ends with a GO by appending one if needed
        private static string EnsureTrailingGo(string script)
        {
            // Otherwise, the characters in PossibleLineEndings_Char are trimmed from the end
            // before GO is appended with a line ending on each side. Trailing spaces or tabs are
            // left in place.
            if (ScriptEndsWithGo(script))
                return script;

            // Add GO at end
            return script.TrimEnd(PossibleLineEndings_Char) + LineEnding + GoToken + LineEnding;
        }

        // Check if last non-empty line is GO on its own line
        private static bool ScriptEndsWithGo(string script)
        {
            // Splitting on every supported line ending lets a GO be found whichever line break the
            // script uses.
            var lines = script.Split(PossibleLineEndings, StringSplitOptions.None);

            // Blank lines are skipped from the end, so "SELECT 1\r\nGO\r\n\r\n" counts as ending
            // with GO.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var trimmedLine = lines[i];
                if (string.IsNullOrWhiteSpace(trimmedLine))
                    continue;

                // Surrounding spaces are ignored, but any other text on the line, such as "GO --
                // done", means the script does not end with GO.
                var lastLine = trimmedLine.Trim();
                return string.Equals(lastLine, GoToken, StringComparison.OrdinalIgnoreCase);
            }

            // A script made only of blank lines has no GO.
            return false;
        }

        // Append GO on its own line after trimming trailing whitespace
        private static void AppendGo(StringBuilder builder)
        {
            // Trim trailing whitespace
            while (builder.Length > 0)
            {
                // Trailing whitespace is removed, including the line breaks of copied trivia, so
                // only one line ending comes before GO.
                char last = builder[builder.Length - 1];
                if (char.IsWhiteSpace(last))
                {
                    builder.Length--;
                    continue;
                }
                break;
            }

            // The leading line ending puts GO on its own line even when the builder ends with a --
            // comment, which would otherwise swallow the GO.
            builder.Append(LineEnding);
            builder.Append(GoToken);
            builder.Append(LineEnding);
        }

        /// <summary>
        /// Pairs the final, possibly altered, script text with the tree parsed from exactly that
        /// text, so its token stream and offsets stay consistent.
        /// </summary>
        private sealed record ParsedScript(string ScriptText, TSqlScript Script);
    }
}
