/*
 * Static extension helpers shared across the program: string, stream, URI and secure-string
 * conversions, WinForms thread marshalling and dialog display, task cancellation and
 * fire-and-forget wrappers, progress reporting, exception classification, dictionary building and
 * TimeSpan rounding. Most methods stand alone. The dialog helpers all route through the
 * IWin32Window overload of InvokeIfRequired. The progress shorthands all funnel into Report.
 * IsRoutine builds on IsCancellation, which relies on GetInnermostException. The only mutable
 * shared state is the character-count cache used by WrapStringToPixels, which persists across
 * calls for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Forms;
using WelraVex.VCS;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Extensions
{
	internal static class Extensions
	{
		/// <summary>
		/// Converts the string to UTF-8 bytes in a new MemoryStream positioned at 0; a null string
		/// yields an empty stream instead of throwing.
		/// </summary>
		public static Stream ToStream(this string value)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(value ?? ""));
		}

		public static string ReadToString(this Stream stream)
		{
			// Rewinding first means the whole content is read even right after writing, so the
			// stream must be seekable; the reader is never disposed, so the stream stays open for
			// the caller.
			stream.Position = 0;
			return new StreamReader(stream).ReadToEnd();
		}

		/// <summary>
		/// Awaits the task inside an async void method so callers need not await it. Any exception
		/// from the task is caught here and passed to ExceptionHandler.Log with the context label,
		/// unless suppressExceptions is true, in which case it is dropped.
		/// </summary>
		public static async void FireAndForget(this Task task, string context = "FireAndForget", bool alertUserOnException = false, bool suppressExceptions = false, bool writeExceptionsToLogFile = true)
		{
			try
			{
				await task;
			}
			catch (Exception ex)
			{
				if (!suppressExceptions)
				{
					ExceptionHandler.Log(ex, context, null, alertUserOnException);
				}
			}
		}

		/// <summary>
		/// The lambda given to Task.Run awaits the task from a thread-pool thread, and the outer
		/// await passes its completion or exception back to the caller.
		/// </summary>
		public static async Task RunOnBackgroundThread(this Task task)
		{
			await Task.Run(async () => await task);
		}

		/// <summary>
		/// Same wrapping as the non-generic overload, returning the task's result.
		/// </summary>
		public static async Task<T> RunOnBackgroundThread<T>(this Task<T> task)
		{
			return await Task.Run(async () => await task);
		}

		public static string ToBase64(this string plainText)
		{
			var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
			return Convert.ToBase64String(plainTextBytes);
		}

		/// <summary>
		/// Maps each version-control type to its short tag; Folder maps to "cli", and any value not
		/// listed falls through to "oth".
		/// </summary>
		internal static string ToShortNameString(this VersionControlSystem.VCS_Type type)
		{
			switch (type)
			{
				case VersionControlSystem.VCS_Type.Subversion:
					return "svn";
				case VersionControlSystem.VCS_Type.Git:
					return "git";
				case VersionControlSystem.VCS_Type.Mercurial:
					return "hg";
				case VersionControlSystem.VCS_Type.TFS:
					return "tfs";
				case VersionControlSystem.VCS_Type.Folder:
					return "cli";
				case VersionControlSystem.VCS_Type.Unknown:
					return "unk";
				default:
					return "oth";
			}
		}

		/// <summary>
		/// Copies the string one character at a time into a new SecureString; null in gives null
		/// out rather than an empty secure string.
		/// </summary>
		public static SecureString ToSecureString(this string Source)
		{
			if (Source == null)
				return null;
			else
			{
				SecureString ssTemp = new SecureString();
				foreach (char c in Source)
				{
					ssTemp.AppendChar(c);
				}
				return ssTemp;
			}

		}

		/// <summary>
		/// Copies the secure contents into unmanaged memory and builds a managed string from it;
		/// the finally block zeroes and frees that buffer even when the conversion throws.
		/// </summary>
		public static string ToInsecureString(this SecureString value)
		{
			IntPtr ptr = IntPtr.Zero;
			try
			{
				ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
				return Marshal.PtrToStringUni(ptr);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(ptr);
			}
		}

		public static void GenerateLink(this LinkLabel label, string gaContext, string gaAction)
		{
			label.Links.Clear();
			var linkIndexStart = label.Text.IndexOf("https://");
			if (linkIndexStart == -1)
			{
				return;
			}

			int endOfLink = label.Text.IndexOf(' ', linkIndexStart); // text<space>?<space>https://link<space>text
			if (endOfLink == -1)
				endOfLink = label.Text.Length - 1;

			string url = label.Text.Substring(linkIndexStart, endOfLink - linkIndexStart);
			if (gaContext != null && gaAction != null)
			{
				url = url.AppendGaTracking(gaContext, gaAction);
			}

			label.Links.Add(linkIndexStart, endOfLink - linkIndexStart, url);
			// Resets the visited state so the newly generated link shows as unvisited.
			label.LinkVisited = false;
		}

		public static void RemoveLink(this LinkLabel label)
		{
			label.Links.Clear();
		}

		public static string GetLink(this string text)
		{
			var linkIndexStart = text.IndexOf("https://");
			if (linkIndexStart == -1)
			{
				return null;
			}

			int endOfLink = text.IndexOf(' ', linkIndexStart); // text<space>?<space>https://link<space>text
			if (endOfLink == -1)
				endOfLink = text.Length - 1;

			string url = text.Substring(linkIndexStart, endOfLink - linkIndexStart);
			return url;
		}

		/// <summary>
		/// Both outputs start empty, so callers get non-null strings. The user-info part is split
		/// on ':' and each piece is unescaped: "bob:p%40ss" yields "bob" and "p@ss". Only the first
		/// two pieces are used.
		/// </summary>
		public static void GetUsernamePassword(this Uri uri, out string userName, out string password)
		{
			userName = string.Empty;
			password = string.Empty;

			if (uri == null || String.IsNullOrWhiteSpace(uri.UserInfo))
				return;

			var userInfo = uri.UserInfo.Split(':');
			if (userInfo.Length > 0)
				userName = Uri.UnescapeDataString(userInfo[0]);

			if (userInfo.Length > 1)
				password = Uri.UnescapeDataString(userInfo[1]);
		}

		/// <summary>
		/// Returns the window only when it is a Form usable from the current thread. Anything else
		/// becomes null, which lets callers pass the result as an optional owner.
		/// </summary>
		public static IWin32Window IfSameThread(this IWin32Window window)
		{
			if (window is Form fw && !fw.InvokeRequired)
				return window;

			return null;
		}

		public delegate void InvokeIfRequiredWindowDelegate(Form window);
		/// <summary>
		/// Runs execIfSuccessful with the form, going through Form.Invoke when called off the
		/// form's thread. Invoke is synchronous, so the callback has finished when this returns.
		/// When window is not a Form, including null, the fallback runs instead, if one is given.
		/// </summary>
		public static void InvokeIfRequired(this IWin32Window window, InvokeIfRequiredWindowDelegate execIfSuccessful, Action execIfNotSuccessful = null)
		{
			if (window is not (Form form))
			{
				execIfNotSuccessful?.Invoke();
				return;
			}

			if (form.InvokeRequired)
			{
				form.Invoke(execIfSuccessful, form);
				return;
			}

			execIfSuccessful(form);
		}

		public delegate void InvokeIfRequiredDelegate<T>(T control) where T : Control;
		/// <summary>
		/// Control counterpart of the window overload that also waits for the control to become
		/// visible. A null control skips every check and is passed straight to execIfSuccessful.
		/// </summary>
		public static void InvokeIfRequired<T>(this T control, InvokeIfRequiredDelegate<T> execIfSuccessful, InvokeIfRequiredDelegate<T> execIfNotSuccessful) where T : Control
		{
			// Note: Not sure why, but with any encompassing dialog, the main form can be null

			if (control == null)
			{
				execIfSuccessful(control);
				return;
			}

			// Polls Visible up to ten times, blocking the calling thread 50 ms each time, so the
			// longest delay before giving up is 500 ms.
			for (int retry = 10; !control.Visible && retry-- > 0;)
				Thread.Sleep(50);

			if (!control.Visible)
			{
				execIfNotSuccessful(control);
				return;
			}

			// A visible control is then handled as in the window overload: invoked synchronously
			// on its owning thread, or run directly.
			if (control.InvokeRequired)
			{
				control.Invoke(execIfSuccessful, control);
				return;
			}

			execIfSuccessful(control);
		}

		/// <summary>
		/// Both lambdas capture ret. The Form path runs either inline or through the synchronous
		/// Invoke, so ret holds the dialog result by the time it is returned. With a non-Form
		/// parent, the dialog opens without an owner.
		/// </summary>
		public static DialogResult ShowDialogWithInvokeIfNecessary(this Form form, IWin32Window parent)
		{
			DialogResult ret = DialogResult.None;

			parent.InvokeIfRequired(
				(Form w) => ret = form.ShowDialog(w),
				() => ret = form.ShowDialog());

			return ret;
		}

		/// <summary>
		/// Shows the form modelessly, owned by parent and marshalled to its thread when parent is a
		/// Form; otherwise it is shown with no owner.
		/// </summary>
		public static void ShowWithInvokeIfNecessary(this Form form, IWin32Window parent)
		{
			parent.InvokeIfRequired(
				(Form w) => form.Show(w),
				() => form.Show());
		}

		/// <summary>
		/// With a custom parent, the thread-aware path is used; otherwise the dialog is owned by
		/// Utils.Common.SsmsWindowHandle and shown on the calling thread.
		/// </summary>
		public static DialogResult ShowDialogWithinSsms(this Form form, IWin32Window customParent = null)
		{
			if (customParent != null)
				return form.ShowDialogWithInvokeIfNecessary(customParent);

			return form.ShowDialog(Utils.Common.SsmsWindowHandle);
		}

		/// <summary>
		/// Imitates a modal dialog without blocking: the parent is disabled and the form is shown
		/// modelessly. It then polls every 100 ms until the form's DialogResult leaves None, and
		/// finally re-enables and activates the parent. The form must set DialogResult for the loop
		/// to end.
		/// </summary>
		public static async Task<DialogResult> ShowDialogWithoutBlockingUIThread(this Form form, Form customParent)
		{
			customParent.Enabled = false;
			form.ShowWithInvokeIfNecessary(customParent);
			while (form.DialogResult == DialogResult.None)
				await Task.Delay(100);

			customParent.Enabled = true;
			customParent.Activate();
			return form.DialogResult;
		}

		/// <summary>
		/// Cache for WrapStringToPixels. Once a text measures under three quarters of the width,
		/// its length is stored, and any later text shorter than that is returned whole without
		/// measuring, whatever width or font that call uses. It starts at 0, so nothing is skipped
		/// before the first such measurement.
		/// </summary>
		private static int WrapStringToPixels_AutoPassCharacterCount = 0;

		/// <summary>
		/// Lazily splits text into lines that fit the pixel width in the given font, measuring with
		/// TextRenderer. Text that already fits is yielded as one line. Otherwise words are added
		/// greedily while the measured line stays narrower than width.
		/// </summary>
		public static IEnumerable<string> WrapStringToPixels(this string text, int width, System.Drawing.Font font)
		{
			if (text == null || text.Length < WrapStringToPixels_AutoPassCharacterCount)
			{
				yield return text;
				yield break;
			}

			if (TextRenderer.MeasureText(text, font).Width <= width)
			{
				if (TextRenderer.MeasureText(text, font).Width < (width * 0.75))
					WrapStringToPixels_AutoPassCharacterCount = text.Length;

				yield return text;
				yield break;
			}

			string[] words = text.Split();
			string line = "";

			foreach (string word in words)
			{
				var temp = (line + " " + word).TrimStart();
				if (TextRenderer.MeasureText(temp, font).Width < width)
				{
					line = temp;
					continue;
				}

				// A single word too wide for an empty line is yielded alone rather than split, so
				// such a line can exceed width.
				if (line == "")
				{
					yield return word;
					continue;
				}

				// The word that overflowed starts the next line.
				yield return line;
				line = word;
			}

			if (line != "")
				yield return line;
		}

		/// <summary>
		/// Scrolls to the last item and clears the selection only when nothing is selected or the
		/// first selected item is among the last two. A user who selected an earlier item keeps
		/// their position.
		/// </summary>
		public static void AutoScroll(this ListView lst)
		{
			if (lst.SelectedItems.Count == 0 || lst.SelectedItems[0].Index >= lst.Items.Count - 2)
			{
				lst.Items[lst.Items.Count - 1].EnsureVisible();
				lst.SelectedItems.Clear();
			}
		}

		/// <summary>
		/// KeyDown handler meant to be attached to text boxes; senders that are not a TextBox are
		/// ignored.
		/// </summary>
		public static void TextBox_KeyDown_CommonKeyCommands(object sender, KeyEventArgs e)
		{
			var txt = sender as TextBox;
			if (txt == null)
				return;

			// WinForms' native control only supports Home, not Ctrl+Home.
			// We'll fake it and enable the much more common Ctrl+A for "Select All".

			if (e.Control && e.KeyCode == Keys.A)
			{
				txt.SelectAll();
			}

			// WinForms' native control only supports Delete, not Ctrl+Delete.
			// We'll fake it and enable the much more common Ctrl+Back for "delete previous word".
			// It's a bit ugly, but hopefully effective enough for what WelraVex needs.
			// Explanation: Simulated keystroke that's <shift><left><delete>, which means
			// "aim for the previous word and delete it." We then nuke the actual keyboard
			// character so that the "real" control doesn't attempt to handle it.

			if (e.Control && e.KeyCode == Keys.Back)
			{
				e.SuppressKeyPress = true;
				// At the start of the text there is no previous word, so nothing is sent.
				if (txt.SelectionStart > 0)
					SendKeys.Send("+{LEFT}{DEL}");
			}
		}

		/// <summary>
		/// Builds a task that never completes normally and turns cancelled once the token is
		/// cancelled; it is used only to race against another task.
		/// </summary>
		private static Task AsTask(this CancellationToken cancellationToken)
		{
			var completionSource = new TaskCompletionSource<object>();
			cancellationToken.Register(() => completionSource.TrySetCanceled());
			return completionSource.Task;
		}

		/// <summary>
		/// Races t against the token. If cancellation wins, OperationCanceledException is thrown
		/// while t keeps running. Otherwise, awaiting t returns its result or rethrows its
		/// exception.
		/// </summary>
		public static async Task<T> AbortOnCancellation<T>(this Task<T> t, CancellationToken cancellationToken)
		{
			await Task.WhenAny(t, cancellationToken.AsTask());
			cancellationToken.ThrowIfCancellationRequested();
			return await t;
		}

		/// <summary>
		/// Non-generic form of the same race; t's own exception surfaces through the final await.
		/// </summary>
		public static async Task AbortOnCancellation(this Task t, CancellationToken cancellationToken)
		{
			await Task.WhenAny(t, cancellationToken.AsTask());
			cancellationToken.ThrowIfCancellationRequested();
			await t;
		}

		/// <summary>
		/// Each shorthand picks a MessageType and forwards to Report. A null progress is ignored,
		/// so callers can pass null to turn reporting off.
		/// </summary>
		public static void Preparing(this IProgress<ProgressLog> progress, string message, string id = null)
		{
			if (progress != null)
				progress.Report(message, MessageType.Preparing, id);
		}

		public static void Warn(this IProgress<ProgressLog> progress, string message, string id = null)
		{
			if (progress != null)
				progress.Report(message, MessageType.Warning, id);
		}

		public static void Error(this IProgress<ProgressLog> progress, string message, string id = null)
		{
			if (progress != null)
				progress.Report(message, MessageType.Error, id);
		}

		/// <summary>
		/// Unlike the other shorthands, id has no default and must be given.
		/// </summary>
		public static void Progress(this IProgress<ProgressLog> progress, string message, string id)
		{
			if (progress != null)
				progress.Report(message, MessageType.Progress, id);
		}

		public static void Info(this IProgress<ProgressLog> progress, string message, string id = null)
		{
			if (progress != null)
				progress.Report(message, MessageType.Info, id);
		}

		/// <summary>
		/// Wraps type, message and id in a ProgressLog and reports it through the IProgress
		/// instance.
		/// </summary>
		public static void Report(this IProgress<ProgressLog> progress, string message, MessageType type, string id = null)
		{
			if (progress != null)
				progress.Report(new ProgressLog(type, message, id));
		}

		/// <summary>
		/// Returns the same reference, so it can be used inline in an expression or discarded with
		/// _ as a guard.
		/// </summary>
		public static T ThrowIfNull<T>(this T o, string paramName) where T : class
		{
			if (o == null)
				throw new ArgumentNullException(paramName);

			return o;
		}

		/// <summary>
		/// Concatenates the prefixes in order ahead of input: "c".Prepend("a", "b") gives "abc".
		/// </summary>
		public static string Prepend(this string input, params string[] toPrepend)
		{
			return string.Join(string.Empty, toPrepend.Concat(new[] { input }));
		}

		/// <summary>
		/// Returns a new dictionary containing all keys and values found in either existing dictionary.
		/// NO NULL VALUES ALLOWED (obviously)
		/// </summary>
		/// <typeparam name="TKey">Key type</typeparam>
		/// <typeparam name="TValue">Value type (not nullable)</typeparam>
		/// <param name="first">First dictionary to combine</param>
		/// <param name="second">Second dictionary to combine</param>
		/// <returns>Keys and values from both dictionaries. If the same key exists in both, the value from the first dictionary is used.</returns>
		public static IDictionary<TKey, TValue> CombineWith<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
		{
			// Keys from second that are already in first are filtered out before the union, so
			// ToDictionary never sees a duplicate and first's values win.
			return first.Union(second.Where(x => !first.ContainsKey(x.Key))).ToDictionary(k => k.Key, v => v.Value);
		}

		/// <summary>
		/// Unlike a plain TryGetValue, a null dictionary or key throws ArgumentNullException; a
		/// missing key returns defaultValue.
		/// </summary>
		public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
		{
			if (dictionary == null)
				throw new ArgumentNullException(nameof(dictionary));
			if (key == null)
				throw new ArgumentNullException(nameof(key));

			return dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
		}

		/// <summary>
		/// Builds a dictionary in which the first element for each key wins; later elements with an
		/// existing key go to onConflict instead of throwing. keySelector runs twice for every
		/// added element, so it must give the same key both times.
		/// </summary>
		public static Dictionary<TKey, TElement> ToDictionarySafely<TSource, TKey, TElement>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector, IEqualityComparer<TKey> comparer = null, Action<TSource> onConflict = null)
		{
			_ = source.ThrowIfNull(nameof(source));
			_ = keySelector.ThrowIfNull(nameof(keySelector));
			_ = elementSelector.ThrowIfNull(nameof(elementSelector));

			var result = new Dictionary<TKey, TElement>(comparer);
			foreach (TSource element in source)
				if (result.ContainsKey(keySelector(element)))
					onConflict?.Invoke(element);
				else
					result.Add(keySelector(element), elementSelector(element));

			return result;
		}

		/// <summary>
		/// Gathers the conflicting elements into a list through the callback overload and hands
		/// them back via conflicts.
		/// </summary>
		public static Dictionary<TKey, TElement> ToDictionarySafely<TSource, TKey, TElement>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector, out IEnumerable<TSource> conflicts, IEqualityComparer<TKey> comparer = null)
		{
			var conflictList = new List<TSource>();
			var result = source.ToDictionarySafely(keySelector, elementSelector, comparer, element => conflictList.Add(element));

			conflicts = conflictList;
			return result;
		}

		/// <summary>
		/// Rounding units for RoundToOrderOfMagnitude, from one day down to 10 ms.
		/// </summary>
		private static readonly TimeSpan TS_DAY = new TimeSpan(1, 0, 0, 0);
		private static readonly TimeSpan TS_HOUR = new TimeSpan(1, 0, 0);
		private static readonly TimeSpan TS_5MIN = new TimeSpan(0, 5, 0);
		private static readonly TimeSpan TS_MIN = new TimeSpan(0, 1, 0);
		private static readonly TimeSpan TS_5SEC = new TimeSpan(0, 0, 5);
		private static readonly TimeSpan TS_SEC = new TimeSpan(0, 0, 1);
		private static readonly TimeSpan TS_100MS = new TimeSpan(0, 0, 0, 0, 100);
		private static readonly TimeSpan TS_10MS = new TimeSpan(0, 0, 0, 0, 10);
		/// <summary>
		/// The longer the span, the coarser the unit: at least 2 days rounds to days, 2 hours to
		/// hours, 15 minutes to 5 minutes, 2 minutes to minutes, and so on down to 20 ms rounding
		/// to 10 ms. Shorter spans come back as is. Example: 37 minutes rounds in 5-minute steps to
		/// 35. Negative spans fail every check and are returned unchanged.
		/// </summary>
		public static TimeSpan RoundToOrderOfMagnitude(this TimeSpan ts)
		{
			if (ts.TotalDays >= 2)
				return ts.Round(TS_DAY);

			if (ts.TotalHours >= 2)
				return ts.Round(TS_HOUR);

			if (ts.TotalMinutes >= 15)
				return ts.Round(TS_5MIN);

			if (ts.TotalMinutes >= 2)
				return ts.Round(TS_MIN);

			if (ts.TotalSeconds >= 15)
				return ts.Round(TS_5SEC);

			if (ts.TotalSeconds >= 2)
				return ts.Round(TS_SEC);

			if (ts.TotalMilliseconds >= 200)
				return ts.Round(TS_100MS);

			if (ts.TotalMilliseconds >= 20)
				return ts.Round(TS_10MS);

			return ts;
		}

		public static TimeSpan Round(this TimeSpan ts, TimeSpan rnd)
		{
			// A zero unit returns ts unchanged, which also avoids dividing by zero below.
			if (rnd == TimeSpan.Zero)
				return ts;

			// Normal C# rounding is away from zero, which would present things like
			// -0.5 -> -1, and 0.5 -> 1.  This does it away or toward zero equally.
			var adj = Math.Sign(ts.Ticks) * rnd.Ticks / 2;
			// Half a unit is added in the direction of the sign, then integer division truncates
			// toward zero. So 7.5 minutes rounded to 5 gives (7.5 + 2.5) / 5 = 2 units, or 10
			// minutes, and -7.5 gives -10.
			return TimeSpan.FromTicks(((ts.Ticks + adj) / rnd.Ticks) * rnd.Ticks);
		}

		/// <summary>
		/// The invariant culture keeps digits and separators fixed regardless of the user's
		/// regional settings.
		/// </summary>
		public static string ToIsoDateString(this DateTime dateTime)
		{
			return dateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Splits the query after '?' on '&amp;' and '=' into a lookup, so repeated keys keep every
		/// value: "?a=1&amp;b=x%20y&amp;c" gives a→"1", b→"x y" and c→null. Only values are
		/// unescaped, not keys.
		/// </summary>
		public static ILookup<string, string> ParseQueryString(this Uri uri)
		{
			return uri.Query.TrimStart('?').Split('&').Select(p => p.Split('='))
				.ToLookup(p => p[0], p => p.Length <= 1 ? null : Uri.UnescapeDataString(p[1]));
		}

		/// <summary>
		/// Walks the exception tree depth-first, yielding each exception before its inner ones. An
		/// AggregateException's InnerExceptions are followed; for any other exception, its single
		/// InnerException is. With returnAggregateExceptions false, aggregates at any depth are
		/// left out, but their children still appear.
		/// </summary>
		public static IEnumerable<Exception> GetAllExceptions(this Exception ex, bool returnAggregateExceptions = true)
		{
			if (ex == null)
				yield break;

			if (returnAggregateExceptions || !(ex is AggregateException))
				yield return ex;

			var exceptions = Enumerable.Empty<Exception>();

			if (ex is AggregateException ae && ae.InnerExceptions.Count > 0)
				exceptions = ae.InnerExceptions;
			else if (ex.InnerException != null)
				exceptions = new[] { ex.InnerException };

			foreach (var e in exceptions.SelectMany(e => e.GetAllExceptions())
				.Where(e => returnAggregateExceptions || !(e is AggregateException)))
				yield return e;
		}

		/// <summary>
		/// Follows InnerException to the end of the chain; for an AggregateException, that step
		/// takes only its first inner exception.
		/// </summary>
		public static Exception GetInnermostException(this Exception ex)
		{
			_ = ex.ThrowIfNull(nameof(ex));
			while (ex.InnerException != null)
				ex = ex.InnerException;

			return ex;
		}

		/// <summary>
		/// Counts as cancellation: OperationCanceledException, CertificateRejectedException,
		/// LibGit2Sharp's EmptyCommitException, an AggregateException whose first inner exception
		/// qualifies, or a Subversion cancellation at the bottom of the chain. The Subversion type
		/// is matched by name rather than by type.
		/// </summary>
		public static bool IsCancellation(this Exception ex)
		{
			return ex is OperationCanceledException || ex is CertificateRejectedException
				   || ex is LibGit2Sharp.EmptyCommitException
				   || (ex is AggregateException && ex.InnerException.IsCancellation())
				   || (ex.GetInnermostException()?.GetType()?.Name == "SvnOperationCanceledException"
					   && ex.GetInnermostException().IsSvnOperationCancelled());
		}

		/// <summary>Whether a Subversion operation stopped because the user cancelled it.</summary>
		public static bool IsSvnOperationCancelled(this Exception ex)
		{
			return ex.GetType().Name == "SvnOperationCanceledException";
		}

		/// <summary>Whether the URN belongs to SQL Server Agent (the jobs) rather than to a database.</summary>
		public static bool IsSqlJob(this Microsoft.SqlServer.Management.Sdk.Sfc.Urn urn) => Utils.Common.IsSqlJob(urn);

		/// <summary>
		/// Wider than IsCancellation: OperationAbortedException also counts as routine.
		/// </summary>
		public static bool IsRoutine(this Exception ex)
		{
			return ex.IsCancellation() || ex is OperationAbortedException
				   || ex is LibGit2Sharp.EmptyCommitException || ex is CertificateRejectedException;
		}

		public static string RegexReplace(this string input, string pattern, string replacement)
		{
			return Regex.Replace(input, pattern, replacement);
		}

		public static string RemoveWhitespace(this string input)
		{
			// Drops every character Char.IsWhiteSpace accepts, including tabs and newlines, not
			// only spaces.
			return new string(input.ToCharArray().Where(c => !Char.IsWhiteSpace(c)).ToArray());
		}

		public static Uri AppendSubfolderSafely(this Uri rootUri, string relativePath)
		{
			return new Uri(rootUri.EnsureTrailingSlash(), relativePath.TrimStart('\\').TrimStart('/'));
		}

		/// <summary>
		/// Checks the string form and builds a new Uri with "/" appended only when it is missing.
		/// </summary>
		public static Uri EnsureTrailingSlash(this Uri uri)
		{
			if (!uri.ToString().EndsWith("/"))
			{
				return new Uri(uri.ToString() + "/");
			}
			return uri;
		}

		/// <summary>
		/// Null or empty input is returned as is; longer strings are cut to their first maxLength
		/// characters.
		/// </summary>
		public static string Truncate(this string value, int maxLength)
		{
			if (String.IsNullOrEmpty(value))
				return value;

			return value.Length <= maxLength ? value : value.Substring(0, maxLength);
		}

		/// <summary>
		/// Null or empty input stays as is, so chaining this adds no blank line for missing text.
		/// </summary>
		public static string NewlineIfPresent(this string value)
		{
			if (String.IsNullOrEmpty(value))
				return value;

			return value + Environment.NewLine;
		}

		/// <summary>
		/// Works on OriginalString, so the parameters are appended to the URL as written, then
		/// parsed back as an absolute Uri.
		/// </summary>
		public static Uri AppendGaTracking(this Uri value, string context, string actionName)
		{
			return new Uri(value.OriginalString.AppendGaTracking(context, actionName), UriKind.Absolute);
		}

		public static string AppendGaTracking(this string value, string context, string actionName)
		{
			if (value == null || value.Contains("utm_source"))
				return value; // If utm_source is already present, we're good.

			if (!value.Contains("vendor-site.example"))
				return value; // Only append Google Analytics tracking to links on the product website

			return value + (value.Contains("?") ? "&" : "?") // If existing parameters are present...
						+ "utm_source=SSMS" + "&utm_medium=" + context + "&utm_campaign=" + actionName;
		}

		/// <summary>
		/// nth counts from zero: "a,b,c".IndexOfNth(',', 1) finds the second comma at 3. -1 is
		/// returned as soon as an occurrence is missing.
		/// </summary>
		public static int IndexOfNth(this string str, char value, int nth = 0)
		{
			if (nth < 0)
				throw new ArgumentOutOfRangeException(nameof(nth));

			int found = str.IndexOf(value);
			for (int i = 0; i < nth; i++)
			{
				if (found == -1)
					return -1;

				found = str.IndexOf(value, found + 1);
			}
			return found;
		}

		/// <summary>
		/// Checks only the container's direct child controls, yielding each non-empty error message
		/// in control order.
		/// </summary>
		public static IEnumerable<string> GetErrors(this ErrorProvider err)
		{
			for (int i = 0; i < err.ContainerControl.Controls.Count; i++)
			{
				var thisError = err.GetError(err.ContainerControl.Controls[i]);
				if (String.IsNullOrEmpty(thisError))
					continue;

				yield return thisError;
			}
		}

		/// <summary>
		/// Uses the enum member's DescriptionAttribute text when present, otherwise the member's
		/// name.
		/// </summary>
		public static string GetDescription(this Enum value)
		{
			DescriptionAttribute attribute = value.GetAttribute<DescriptionAttribute>();
			return attribute?.Description ?? value.ToString();
		}

		/// <summary>
		/// Finds the enum field named by value.ToString() and returns its first attribute of type
		/// T, or null.
		/// </summary>
		public static T GetAttribute<T>(this Enum value) where T : Attribute
		{
			return (T)value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(T), false).FirstOrDefault();
		}

		/// <summary>
		/// 12.WithMaximumOf(10) gives 10; smaller values pass through unchanged.
		/// </summary>
		public static Int32 WithMaximumOf(this Int32 value, Int32 maximum)
		{
			return Math.Min(value, maximum);
		}

		/// <summary>
		/// Depth-first walk of all nested controls, yielding each one that is a T. T may be an
		/// interface, since only a class constraint applies.
		/// </summary>
		public static IEnumerable<T> Descendants<T>(this Control control) where T : class
		{
			foreach (Control child in control.Controls)
			{
				var childOfT = child as T;
				if (childOfT != null)
					yield return childOfT;

				if (child.HasChildren)
					foreach (var descendant in child.Descendants<T>())
						yield return descendant;
			}
		}

		/// <summary>
		/// Searches ancestors only, never the control itself, and returns the nearest Parent that
		/// is a T, or null at the top of the tree.
		/// </summary>
		public static T GetParentOfType<T>(this Control control) where T : class
		{
			if (control?.Parent == null)
				return null;

			var parent = control.Parent as T;
			if (parent != null)
				return parent;

			return control.Parent.GetParentOfType<T>();
		}

		/// <summary>
		/// Turns each row of the chosen table into a map from column name to text; DBNull becomes
		/// an empty string through ToString.
		/// </summary>
		public static List<Dictionary<string, string>> ToDictionaries(this DataSet ds, int tableIndex = 0)
		{
			var dt = ds.Tables[tableIndex];
			return dt.AsEnumerable().Select(row => dt.Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName, column => row[column].ToString())).ToList();
		}

		/// <summary>
		/// Suspends ListChanged events while adding, so bound controls get one ResetBindings
		/// instead of an event per item. The finally block restores the previous setting even if
		/// enumeration throws, and resets only when events were on.
		/// </summary>
		public static void AddRange<T>(
			this BindingList<T> bindingList,
			IEnumerable<T> collection)
		{
			if (collection == null)
				throw new ArgumentNullException(nameof(collection));

			bool raiseEvents = bindingList.RaiseListChangedEvents;
			try
			{
				bindingList.RaiseListChangedEvents = false;
				foreach (var item in collection)
					bindingList.Add(item);
			}
			finally
			{
				bindingList.RaiseListChangedEvents = raiseEvents;
				if (bindingList.RaiseListChangedEvents)
					bindingList.ResetBindings();
			}
		}

		/// <summary>
		/// Greedy word wrap by character count. Words split on spaces are appended to the last line
		/// while the line, a space and the word fit maxLineLength. Example: "aa bb cc" with 5 gives
		/// "aa bb" (2 + 2 + 1 = 5 fits) and then "cc". Null or empty input yields an empty list.
		/// </summary>
		public static List<string> WordWrap(this string input, int maxLineLength)
		{
			return string.IsNullOrEmpty(input) ? new List<string>() : input.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries)
				.Aggregate(new List<string> { "" }, (lines, word) =>
				{
					var line = lines.Last();
					if (line.Length + word.Length + 1 > maxLineLength)
						lines.Add(word);
					else
						lines[lines.Count - 1] += (line.Length > 0 ? " " : "") + word;
					return lines;
				});
		}

		/// <summary>
		/// String.Contains with an explicit comparison, done through IndexOf.
		/// </summary>
		public static bool Contains(this string str, string value, StringComparison comparison)
		{
			return str.IndexOf(value, comparison) >= 0;
		}

		/// <summary>
		/// Runs ResetBindings on the parent form's thread. No fallback is passed, so nothing
		/// happens when parent is not a Form.
		/// </summary>
		public static void ResetBindingsOnUiThread<T>(this BindingList<T> input, IWin32Window parent)
		{
			parent.InvokeIfRequired((Form _) => input.ResetBindings(), null);
		}
	}
}
