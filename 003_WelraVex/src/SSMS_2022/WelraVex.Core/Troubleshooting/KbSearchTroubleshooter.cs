/*
 * Finds a troubleshooting article for an error by sending parts of the exception messages to an
 * online knowledge-base endpoint, then turns the reply into a resolution. The search starts in the
 * constructor and runs in the background. Execute only links the caller's token to the internal
 * cancellation source and returns that same task. GetSuggestion walks the exceptions,
 * SearchVariants tries several forms of each message, and RetrieveArticle makes one HTTP request.
 * A failed lookup or a web-only article falls back to SearchSuggestion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using Newtonsoft.Json;
using WelraVex.Logging;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;

namespace WelraVex.Troubleshooting
{
    internal class KbSearchTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        /// <summary>
        /// One JSON item from the endpoint. Only content.rendered is read. It is shown as article
        /// HTML unless it equals the marker "disabled" or "webonly".
        /// </summary>
        private class Response
        {
            public class Content
            {
                public string rendered { get; set; }

                internal string ToDialogText()
                {
                    if (rendered == null)
                        return null;
                    // Decodes entities, then drops every tag except those beginning with "<a" or
                    // "</a", so links survive. For example "<p>See <a href=x>this</a></p>" becomes
                    // "See <a href=x>this</a>".
                    return Regex.Replace(WebUtility.HtmlDecode(rendered), "</?[^>]*(?<!</a)(?<!<a[^>]*)>", String.Empty);
                }

                internal bool IsKbDisabled()
                {
                    return rendered == "disabled";
                }

                internal bool IsKbWebOnly()
                {
                    return rendered == "webonly";
                }
            }

            public Content content { get; set; }
        }

        /// <summary>
        /// Set once by the constructor and returned by every Execute call, so one instance searches
        /// only once.
        /// </summary>
        private readonly Task<TroubleshootingResolution> _searchProcess;
        private readonly CancellationTokenSource _cancelSearch = new CancellationTokenSource();

        public KbSearchTroubleshooter(State input)
        {
            // The search observes the internal token, not the token later passed to Execute.
            this._searchProcess = GetSuggestion(input, this._cancelSearch.Token);
        }

        public Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => { this._cancelSearch.Cancel(); });
            return this._searchProcess;
        }

        ~KbSearchTroubleshooter()
        {
            this._cancelSearch.Cancel();
        }

        private async Task<TroubleshootingResolution> GetSuggestion(State input, CancellationToken cancellationToken)
        {
            try
            {
                Exception searched = input.BaseException;
                Response[] items = null;
                // Stops at the first exception whose search failed (null) or found something. An
                // empty array means no article for that message, so the next exception is tried.
                foreach (Exception ex in input.Exceptions.Reverse())
                {
                    items = await Task.Run(
                        () => this.SearchVariants(ex.Message, cancellationToken),
                        new CancellationTokenSource(5000).Token);
                    if (items == null || items.Length > 0)
                    {
                        searched = ex;
                        break;
                    }
                }

                // Null means the lookup failed, or there were no exceptions to search, so the
                // browser search is offered instead.
                if (items == null)
                    return this.SearchSuggestion(input.ErrorMessage);
                
                // Empty means every exception was searched without a hit. In that case searched
                // still holds BaseException for the log.
                if (items.Length == 0)
                {
                    ApplicationLog.Debug("TsKbResultEmpty", searched.Message);
                    ExceptionHandler.Log(new InvalidDataException("No KB results for " + searched?.ToString(), input.TopLevelException), "KbSearchTroubleshooter.Execute.NoResults");
                    return TroubleshootingExtensions.Report(Resolution.Unresolved, "No results found in WelraVex online documentation", null);
                }

                if (items.Length > 1)
                {
                    ApplicationLog.Debug("TsKbResultMultiple", searched.Message);
                    ExceptionHandler.Log(new InvalidDataException("Multiple KB results for " + searched?.ToString(), input.TopLevelException), "KbSearchTroubleshooter.Execute.NoResults");
                }

                Response.Content content = items.Select(x => x.content).FirstOrDefault(x => x != null);
                if (content == null)
                {
                    ApplicationLog.Warn("TsKbResultEmpty", "KB content deserialized to null");
                    ExceptionHandler.Log(new InvalidDataException("KB content deserialized to null", input.TopLevelException), "KbSearchTroubleshooter.Execute");
                    return TroubleshootingExtensions.Report(Resolution.Unresolved, (string)null, null);
                }

                if (content.IsKbDisabled())
                {
                    ApplicationLog.Warn("TsKbResultDisabled");
                    return TroubleshootingExtensions.Report(Resolution.Unresolved, (string)null, null);
                }
                // Web-only articles are not shown in the dialog.
                if (content.IsKbWebOnly())
                {
                    ApplicationLog.Debug("TsKbResultWebOnly");
                    return this.SearchSuggestion(input.ErrorMessage);
                }

                return TroubleshootingExtensions.Report(Resolution.Resolved, content.ToDialogText(), null);
            }

            catch (Exception e)
            {
                ExceptionHandler.Log(e, "KbSearchTroubleshooter.Execute");

                return this.SearchSuggestion(input.ErrorMessage);
            }
        }

        private TroubleshootingResolution SearchSuggestion(string errorMessage)
        {
            return TroubleshootingExtensions.Report(Resolution.Suggestion, new TroubleshootingResolution.Option("Search documentation", "Find more information about this in WelraVex's online documentation",
                () =>
                {
                    ApplicationLog.Trace("TsKbClick");
                    // Quoted text is removed before escaping, so quoted names drop out of the
                    // search terms.
                    Process.Start(("https://www.vendor.example/help/search/" + Uri.EscapeDataString(this.StripQuotedText(errorMessage)) + "/").AppendGaTracking(
                        "Troubleshooter",
                        "SearchDocs"));
                    return DialogResult.None;
                }), null);
        }

        public bool IsSupported(State input)
        {
            return !string.IsNullOrEmpty(input.ErrorMessage);
        }

        private string StripQuotedText(string query)
        {
            // Removes double-quoted spans, then single-quoted spans, and trims the ends. "Table
            // 'X' not found" becomes "Table  not found".
            return query.RegexReplace(@"\"".*?\""", string.Empty).RegexReplace(@"'.*?'", string.Empty).Trim();
        }

        private Response[] SearchVariants(string query, CancellationToken cancellationToken)
        {
            // Variants are the stripped message, then the raw message if it has no backslash,
            // slash or colon, then each period-separated piece of the stripped message. "Login
            // failed for 'sa'. Retry." gives "Login failed for . Retry.", the raw text, "Login
            // failed for " and " Retry".
            List<string> variants = new List<string>() {this.StripQuotedText(query)};
            if (!query.Any(x => new[] {'\\', '/', ':'}.Contains(x)))
                variants.Add(query);
            variants.AddRange(this.StripQuotedText(query).Split(new[] {"."}, StringSplitOptions.RemoveEmptyEntries));
            
            Response[] results = null;
            // Moves past both null and empty results and stops at the first non-empty array or on
            // cancellation, so the value returned comes from the last variant tried.
            for (int i = 0; i < variants.Count && (results == null || results.Length == 0); i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                results = RetrieveArticle(variants[i]);
            }

            return results;
        }

        private Response[] RetrieveArticle(string query)
        {
            try
            {
                // The query is escaped into the path, and the configured update proxy and
                // credentials are applied to this synchronous call with a five-second timeout.
                HttpWebRequest req = WebRequest.CreateHttp("https://www.vendor.example/troubleshooter-kb/" + Uri.EscapeDataString(query));
                req.UseDefaultCredentials = true;
                req.Proxy = Settings.GetUpdateProxy();
                Settings.SetProxyCredentials(req);
                req.Timeout = 5000;
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    ApplicationLog.Warn("TsKbFail", resp.StatusCode.ToString());
                    return null;
                }

                return JsonConvert.DeserializeObject<Response[]>(
                    new StreamReader(resp.GetResponseStream(), Encoding.UTF8).ReadToEnd());
            }

            catch (WebException e) when (e.Status == WebExceptionStatus.Timeout)
            {
                // Both catches return null, so callers treat this as a failed lookup rather than
                // an empty one.
                ApplicationLog.Warn("TsKbFail", "Timeout");
                return null;
            }

            catch (Exception e)
            {
                ExceptionHandler.Log(e, "KbSearchTroubleshooter.RetrieveArticle");
                return null;
            }
        }
    }
}
