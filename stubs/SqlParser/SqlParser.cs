// Stands in for Microsoft.SqlServer.Management.SqlParser (the SSMS T-SQL parser, not served here):
// only Parser.Parse and the parts of its result that WelraVex reads. The parsing is handed to ScriptDom.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Microsoft.SqlServer.Management.SqlParser.Parser
{
    public static class Parser
    {
        public static ParseResult Parse(string sql)
        {
            sql = sql ?? string.Empty;
            var parser = new TSql160Parser(true);
            TSqlFragment fragment;
            IList<ParseError> errors;
            using (var reader = new StringReader(sql))
                fragment = parser.Parse(reader, out errors);

            var tokens = (fragment?.ScriptTokenStream ?? (IList<TSqlParserToken>)new List<TSqlParserToken>())
                .Where(t => t.TokenType != TSqlTokenType.EndOfFile)
                .Select(t => new Token(t))
                .ToList();
            var batches = (fragment as TSqlScript)?.Batches
                .Select(b => new SqlBatch(b.Statements.Select(s => new SqlStatement(sql.Substring(s.StartOffset, s.FragmentLength))).ToList()))
                .ToList() ?? new List<SqlBatch>();

            return new ParseResult(
                errors.Select(e => (ErrorBase)new Error(e.Message, e.Offset)).ToList(),
                new SqlScript(tokens, batches));
        }
    }

    public class ParseResult
    {
        internal ParseResult(IEnumerable<ErrorBase> errors, SqlScript script)
        {
            Errors = errors;
            Script = script;
        }

        public IEnumerable<ErrorBase> Errors { get; }
        public SqlScript Script { get; }
    }

    public abstract class ErrorBase
    {
        protected ErrorBase(string message, int offset)
        {
            Message = message;
            Start = new Location(offset);
            End = new Location(offset);
        }

        public string Message { get; }
        public Location Start { get; }
        public Location End { get; }
    }

    public class Error : ErrorBase
    {
        internal Error(string message, int offset) : base(message, offset) { }
    }

    public struct Location
    {
        public Location(int offset) { Offset = offset; }
        public int Offset { get; }
    }
}

namespace Microsoft.SqlServer.Management.SqlParser.SqlCodeDom
{
    public class SqlScript
    {
        internal SqlScript(IList<Token> tokens, IList<SqlBatch> batches)
        {
            Tokens = tokens;
            Batches = batches;
        }

        public IList<Token> Tokens { get; }
        public IList<SqlBatch> Batches { get; }
    }

    public class SqlBatch
    {
        internal SqlBatch(IList<SqlStatement> statements) { Statements = statements; }
        public IList<SqlStatement> Statements { get; }
    }

    public class SqlStatement
    {
        internal SqlStatement(string sql) { Sql = sql; }
        public string Sql { get; }
    }

    /// <summary>One token of the script; Type is named as the SSMS parser names it (e.g. TOKEN_CREATE).</summary>
    public class Token
    {
        internal Token(TSqlParserToken token)
        {
            Text = token.Text;
            IsSignificant = token.TokenType != TSqlTokenType.WhiteSpace
                && token.TokenType != TSqlTokenType.SingleLineComment
                && token.TokenType != TSqlTokenType.MultilineComment;
            Type = token.TokenType == TSqlTokenType.Proc ? "TOKEN_PROCEDURE" : "TOKEN_" + token.TokenType.ToString().ToUpperInvariant();
        }

        public string Text { get; }
        public string Type { get; }
        public bool IsSignificant { get; }
    }
}
