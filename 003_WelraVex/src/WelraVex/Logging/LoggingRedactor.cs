/*
 * Turns log content into forms that keep their structure but drop secrets and identifying text.
 * RedactSecrets is the base step: it masks key=value secrets and bearer tokens, and the other
 * methods fall back to it when parsing fails. Connection strings are reduced to a fixed set of
 * builder fields, and URLs and paths have each segment masked. SQL is either normalized (literals,
 * numbers, bracketed names) or tokenized so that only listed keywords survive. Property
 * dictionaries are routed key by key through RedactProperty. Blank string input is returned
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelraVex.Logging
{
    internal static class LoggingRedactor
    {
        /// <summary>
        /// These are matched as case-insensitive substrings of a property key, so keys such as
        /// "DbPassword" or "X-ApiKey" count as sensitive.
        /// </summary>
        private static readonly string[] SensitiveKeyFragments = new[]
        {
            "password", "pwd", "token", "secret", "authorization", "authheader",
            "apikey", "api_key", "email", "accesskey", "access_key", "clientsecret",
            "licensekey", "refresh_token", "pat"
        };

        /// <summary>
        /// The pattern is case-insensitive and ignores pattern whitespace. The value runs up to the
        /// next semicolon, comma or line break, so "pwd = abc;Server=s" becomes
        /// "pwd=&lt;redacted&gt;;Server=s".
        /// </summary>
        private static readonly Regex KeyValueSecretPattern = new Regex(
            @"(?ix)
            (?<key>password|pwd|token|secret|authorization|api[_-]?key|client[_-]?secret|refresh[_-]?token|pat)
            \s*[:=]\s*
            (?<value>[^;\r\n,]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches "bearer", whitespace and a run of token characters with optional trailing "="
        /// padding; the whole match is replaced.
        /// </summary>
        private static readonly Regex BearerTokenPattern = new Regex(
            @"(?ix)bearer\s+[a-z0-9\-\._~\+\/]+=*",
            RegexOptions.Compiled);

        /// <summary>
        /// Tokens in this list survive AnonymizeSqlScript, lowercased; every other word token is
        /// masked.
        /// </summary>
        private static readonly string[] SqlRedactionKeywords = new[]
        {
            "create", "alter", "drop", "function", "procedure", "proc", "view", "table",
            "index", "trigger", "schema", "database", "constraint", "primary", "foreign",
            "key", "default", "check", "execute", "exec", "update", "insert", "delete",
            "merge", "set", "select", "from", "where", "join", "into", "values", "begin",
            "end", "as", "on", "and", "or", "not", "null"
        };

        internal static string RedactSecrets(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // Key-value secrets are replaced first and keep the key as written; the bearer pass
            // then runs on the already-redacted text.
            string redacted = KeyValueSecretPattern.Replace(text, match =>
                $"{match.Groups["key"].Value}=<redacted>");
            redacted = BearerTokenPattern.Replace(redacted, "Bearer <redacted>");

            return redacted;
        }

        internal static string DescribeConnectionString(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return connectionString;

            try
            {
                // The builder parses the string; a malformed one throws, and the catch returns the
                // RedactSecrets fallback instead.
                var builder = new SqlConnectionStringBuilder(connectionString);
                var parts = new List<string>();

                // Only these fields are emitted, each named after its builder property. The
                // password is never read, and the three boolean fields always appear because their
                // text is "True" or "False".
                AddIfPresent(parts, nameof(builder.DataSource), builder.DataSource);
                AddIfPresent(parts, nameof(builder.InitialCatalog), builder.InitialCatalog);
                AddIfPresent(parts, nameof(builder.IntegratedSecurity), builder.IntegratedSecurity.ToString());
                AddIfPresent(parts, nameof(builder.Encrypt), builder.Encrypt.ToString());
                AddIfPresent(parts, nameof(builder.TrustServerCertificate), builder.TrustServerCertificate.ToString());
                AddIfPresent(parts, nameof(builder.ApplicationName), builder.ApplicationName);

                // The user name is reported only as present, never by value.
                if (!string.IsNullOrWhiteSpace(builder.UserID))
                    parts.Add("UserID=<redacted>");

                return string.Join(";", parts);
            }
            catch
            {
                return RedactSecrets(connectionString);
            }
        }

        internal static string DescribeProperties(IDictionary<string, string> properties)
        {
            if (properties == null || properties.Count == 0)
                return string.Empty;

            var builder = new StringBuilder();
            // Keys are sorted case-insensitively, so the output order does not depend on the
            // dictionary's own order.
            foreach (var kvp in properties.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (builder.Length > 0)
                    builder.Append("; ");

                builder.Append(kvp.Key);
                builder.Append('=');
                builder.Append(RedactProperty(kvp.Key, kvp.Value));
            }

            return builder.ToString();
        }

        internal static string DescribeException(Exception exception)
        {
            return RedactSecrets(exception?.ToString() ?? "Null exception");
        }

        internal static string AnonymizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            try
            {
                string trimmed = url;
                // Strings containing "://" are parsed as absolute URIs: credentials, query and
                // fragment are cleared, and each path segment is masked while scheme and host are
                // kept. Anything else is treated as a path with backslashes turned into slashes,
                // so "dir\file.sql" becomes "xxx/xxxx.xxx".
                if (trimmed.Contains("://"))
                {
                    var uri = new Uri(trimmed, UriKind.Absolute);
                    var builder = new UriBuilder(uri)
                    {
                        UserName = string.Empty,
                        Password = string.Empty,
                        Query = string.Empty,
                        Fragment = string.Empty
                    };

                    var segments = uri.AbsolutePath
                        .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(AnonymizeString)
                        .ToArray();
                    builder.Path = string.Join("/", segments);

                    trimmed = builder.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
                }
                else
                {
                    trimmed = string.Join("/",
                        trimmed.Replace('\\', '/')
                            .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(AnonymizeString));
                }

                // The result still passes through RedactSecrets; a URI parse failure falls back to
                // redacting the raw input.
                return RedactSecrets(trimmed);
            }
            catch
            {
                return RedactSecrets(url);
            }
        }

        internal static string AnonymizeString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            var builder = new StringBuilder(value.Length);
            // Each letter or digit becomes 'x' and every other character stays, so length and
            // punctuation survive: "dbo_Orders2" becomes "xxx_xxxxxxx".
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                    builder.Append('x');
                else
                    builder.Append(ch);
            }

            return builder.ToString();
        }

        internal static string AnonymizeSqlTableScript(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            try
            {
                string normalized = sql;
                // String literals, including N'' and doubled quotes, are replaced first so that
                // digits or brackets inside them are not touched later. For example, "[Orders]
                // DEFAULT N'it''s'" becomes "[xxxxxx] DEFAULT '<value>'". Unbracketed names are
                // left as written.
                normalized = Regex.Replace(normalized, @"N?'(?:''|[^'])*'", "'<value>'", RegexOptions.Singleline);
                normalized = Regex.Replace(normalized, @"\b\d+(\.\d+)?\b", "<num>");
                normalized = Regex.Replace(normalized, @"\[[^\]]+\]", match =>
                    $"[{AnonymizeString(match.Value.Trim('[', ']'))}]");

                return CollapseWhitespace(normalized);
            }
            catch
            {
                return CollapseWhitespace(RedactSecrets(sql));
            }
        }

        internal static string AnonymizeSqlScript(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            try
            {
                // Whitespace is collapsed, then Regex.Split with a capturing group keeps the
                // separator runs as tokens. Whitespace-only tokens are dropped and only the first
                // 200 remaining tokens, separators included, are kept. So "SELECT Name FROM dbo.T"
                // becomes "select xxxx from xxx . x".
                var tokens = Regex.Split(CollapseWhitespace(sql), @"(\W+)")
                    .Where(token => !string.IsNullOrWhiteSpace(token))
                    .Take(200)
                    .Select(token => PreserveSqlKeyword(token) ? token.ToLowerInvariant() : AnonymizeString(token));

                return string.Join(" ", tokens);
            }
            catch
            {
                return CollapseWhitespace(RedactSecrets(sql));
            }
        }

        internal static string RedactProperty(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // The sensitive-key check runs before the connection check, so a key like
            // "ConnectionPassword" is fully redacted rather than summarized.
            if (IsSensitiveKey(key))
                return "<redacted>";

            if (key?.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0)
                return DescribeConnectionString(value);

            return RedactSecrets(value);
        }

        private static bool IsSensitiveKey(string key)
        {
            return !string.IsNullOrWhiteSpace(key) &&
                   SensitiveKeyFragments.Any(fragment => key.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void AddIfPresent(ICollection<string> values, string key, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            values.Add($"{key}={RedactSecrets(value)}");
        }

        private static bool PreserveSqlKeyword(string token)
        {
            // The comparison is on the whole token and ignores case, so "Select" is kept but
            // "Selected" is masked.
            return SqlRedactionKeywords.Contains(token, StringComparer.OrdinalIgnoreCase);
        }

        private static string CollapseWhitespace(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? value
                : Regex.Replace(value, @"\s+", " ").Trim();
        }
    }
}
