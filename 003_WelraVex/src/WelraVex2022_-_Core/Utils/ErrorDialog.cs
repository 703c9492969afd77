/*
 * Runs async work and, when it throws a non-routine exception, shows a task dialog so the user can
 * retry, cancel or pick troubleshooter actions. Try keeps calling the function until it succeeds;
 * if the dialog returns anything but Retry, it rethrows the original exception. ShowDialog counts
 * open dialogs in a shared counter and falls back to a plain message box if the task dialog fails.
 * While the dialog is open, a troubleshooter task runs in the background; timer ticks poll it,
 * animate a spinner, then show its messages and add command-link buttons whose operations set the
 * result through the dialog's Tag. The result is stored in each exception's Data so a later dialog
 * for the same exception returns it without asking.
 */
using Newtonsoft.Json;
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Troubleshooting;

namespace WelraVex.Utils
{
    static class ErrorDialog
    {
        /// <summary>
        /// Each non-routine failure builds a State and shows the dialog: Retry loops to invoke func
        /// again, and any other result rethrows with the original stack via throw. Exceptions for
        /// which IsRoutine is true pass straight through with no dialog.
        /// </summary>
        public static async Task<T> Try<T>(Func<Task<T>> func, ErrorContext context, IWin32Window window, AdditionalInformation info)
        {
            // The loop ends only by returning func's value or by an exception escaping.
            while (true)
            {
                try
                {
                    return await func.Invoke();
                }
                catch (Exception ex) when (!ex.IsRoutine())
                {
                    var state = new State(context, window, ex, info, true);
                    if (ShowDialog(state) != DialogResult.Retry)
                        throw;
                }
            }
        }

        /// <summary>
        /// Wraps func in a lambda that returns a dummy true, so the generic retry loop can be
        /// reused; the bool is discarded.
        /// </summary>
        public static Task Try(Func<Task> func, ErrorContext context, IWin32Window window, AdditionalInformation info)
        {
            return Try(async () =>
            {
                await func();
                return true;
            }, context, window, info);
        }

        /// <summary>
        /// Count of error dialogs currently inside ShowDialog across all threads; changed only
        /// through Interlocked so concurrent dialogs keep it accurate.
        /// </summary>
        private static int _showing;

        /// <summary>True while an error dialog is open (on any thread).</summary>
        internal static bool IsShowing => Volatile.Read(ref _showing) > 0;

        /// <summary>
        /// The counter goes up before showing and down in finally, so IsShowing stays right even
        /// when showing throws. Any exception from building or running the dialog is logged and
        /// replaced by a plain error message box, whose result is returned instead. The attribute
        /// lets this method catch corrupted-state exceptions such as access violations on .NET
        /// Framework.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public static DialogResult ShowDialog(State state)
        {
            Interlocked.Increment(ref _showing);
            try
            {
                return ShowDialog_Exec(state);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "ErrorDialog.ShowDialog");
                return Common.ShowErrorMessageBox(state.ErrorMessage);
            }
            finally
            {
                Interlocked.Decrement(ref _showing);
            }
        }

        /// <summary>
        /// Returns early with a message box when the OS lacks task dialogs, or with the stored
        /// result when the base exception already holds an ErrorDialogResponse. Otherwise the
        /// result comes from the dialog Tag, but only when a custom troubleshooter button closed
        /// the dialog. Any other way of closing gives Cancel.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private static DialogResult ShowDialog_Exec(State state)
        {
            if (!TaskDialog.OSSupportsTaskDialogs)
            {
                ApplicationLog.Warn("ErrDlgTaskDialogNotSupported");
                return Common.ShowErrorMessageBox(state.ErrorMessage);
            }
            // If the same exception is rethrown by one Try and caught by an outer one, this stored
            // response is returned, so the user answers only once. A value that is not a
            // DialogResult is ignored and the dialog is shown.
            if (state.BaseException?.Data.Contains("ErrorDialogResponse") == true)
            {
                var existing = state.BaseException.Data["ErrorDialogResponse"];
                if (existing is DialogResult result)
                    return result;
            }

            // Measures how long the dialog stays open; the elapsed time is logged with the chosen
            // button.
            var timer = Stopwatch.StartNew();
            using (var dlg = new TaskDialog())
            {
                dlg.EnableHyperlinks = true;
                dlg.WindowTitle = "WelraVex Troubleshooter";
                string contextmessage;
                // Unlisted contexts fall to default and get no suffix: Database gives "WelraVex
                // hit a snag while communicating with the database", while an unlisted context
                // gives just "WelraVex hit a snag".
                switch(state.Context)
                {
                    default:
                        contextmessage = "";
                        break;
                    case ErrorContext.Database:
                        contextmessage = " while communicating with the database";
                        break;
                    case ErrorContext.VCS:
                        contextmessage = " while communicating with the version control server";
                        break;
                    case ErrorContext.FileRead:
                        contextmessage = " while reading a file";
                        break;
                    case ErrorContext.FileWrite:
                        contextmessage = " while writing a file";
                        break;
                }
                dlg.MainInstruction = "WelraVex hit a snag" + contextmessage;

                dlg.ExpandFooterArea = false;
                dlg.CollapsedControlText = "Show original error message text";
                dlg.ExpandedControlText = "Hide original error message text";
                dlg.ExpandedInformation = "Original error message:" + Environment.NewLine + state.ErrorMessage;
                dlg.ExpandedByDefault = true;
                // Timer ticks drive polling of the troubleshooter task; HandleDialogTimerEvent
                // turns them off once results are shown.
                dlg.RaiseTimerEvent = true;
                dlg.Footer = "Need help? <a href=\"action:contactsupport\">Click here</a> to contact support";
                dlg.FooterIcon = TaskDialogIcon.Information;
                // The only built-in button; troubleshooter action buttons are added later from the
                // timer handler.
                var button = new TaskDialogButton() {  ButtonType = ButtonType.Cancel, Default = false};
                dlg.Buttons.Add(button);
                // Hyperlink
                dlg.HyperlinkClicked += (sender, e) =>
                {
                    try
                    {
                        // Only https links are opened, with tracking parameters appended; the
                        // action: link opens the support form, and any other href is ignored.
                        // Exceptions are logged so a failing link does not break the dialog.
                        if (e.Href.StartsWith("https://"))
                        {
                            ApplicationLog.Trace("ErrDlgLink", e.Href);
                            Process.Start(e.Href.AppendGaTracking("ErrorDialog", "Click"));
                        } else if (e.Href == "action:contactsupport")
                        {
                            ApplicationLog.Trace("ErrDlgContactSupport");
                            ContactSupportTroubleshooter.OpenWebContactForm(state.ErrorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "ErrorDialog.HyperlinkClicked");
                    }
                };

                dlg.HelpRequested += (sender, e) =>
                {
                    ApplicationLog.Trace("ErrDlgHelpRequested");
                };

                // Expand
                dlg.ExpandButtonClicked += (sender, e) =>
                {
                    try
                    {
                        ApplicationLog.Trace("ErrDlgExpand", e.Expanded.ToString());
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "ExpandButtonClicked", alertUser: false);
                    }
                };

                // Troubleshooter
                var cancellationTokenSource = new CancellationTokenSource();
                // Troubleshooting starts before the dialog opens and runs alongside it; the token
                // is cancelled once the dialog closes.
                var troubleshooterTask = Troubleshooter.Troubleshoot(state, cancellationTokenSource.Token);

                // An async event handler has no caller to observe its exceptions, so they are
                // caught and logged here.
                dlg.Timer += async (sender, e) =>
                {
                    try
                    {
                        await HandleDialogTimerEvent((TaskDialog) sender, state.ErrorMessage, troubleshooterTask).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "Timer", alertUser: false);
                    }
                };

                // Dialog
                TaskDialogButton tagdlg;
                try
                {
                    // Blocks until the dialog closes; the timer and click handlers run during this
                    // call.
                    tagdlg = dlg.ShowDialog();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "ErrorDialog.ShowDialog_Exec.ShowDialog");
                    return Common.ShowErrorMessageBox(state.ErrorMessage);
                }
                // Stops the troubleshooter if it is still running, since its results can no longer
                // be shown.
                cancellationTokenSource.Cancel();

                string msg;
                // Tag is set by the action-button handler to the operation's result. If an action
                // returns Retry and its custom button closes the dialog, the result is Retry.
                // Closing through the Cancel button yields Cancel even if Tag was set by an
                // earlier click.
                var result = tagdlg.ButtonType == ButtonType.Custom && dlg.Tag is DialogResult dr ? dr : DialogResult.Cancel;
                switch (result)
                {
                    case DialogResult.Retry:
                        msg = "ErrDlgRetry";
                        break;
                    case DialogResult.Cancel:
                        msg = "ErrDlgCancel";
                        break;
                    case DialogResult.Abort:
                        msg = "ErrDlgAbort";
                        break;
                    default:
                        msg = "ErrDlgClose";
                        break;
                }
                ApplicationLog.Debug(msg, LogPropertyFactory.Timed(timer.Elapsed, string.IsNullOrEmpty(tagdlg.Text) ? tagdlg.ButtonType.ToString() : tagdlg.Text));

                // A Retry for a state that is not retriable is logged as an error and turned into
                // Cancel, so the caller does not loop.
                if (result == DialogResult.Retry && !state.Retriable)
                {
                    ExceptionHandler.Log(new InvalidOperationException("Dialog returned retry but retry is unavailable", state.TopLevelException), $"{state.Context}: {state.ErrorMessage}");
                    result = DialogResult.Cancel;
                }
                // Records the result on each exception in the state without overwriting an earlier
                // response, so later dialogs for any of them return it at once.
                foreach (var ex in state.Exceptions)
                {
                    if (!ex.Data.Contains("ErrorDialogResponse"))
                        ex.Data.Add("ErrorDialogResponse", result);
                }
                return result;
            }
        }

        /// <summary>
        /// Called on each timer tick. While the task runs, it shows "Troubleshooting" plus the
        /// current spinner frame and returns false. Once the task completes, it writes the
        /// non-empty resolution messages one per line, or a fallback text if there are none. It
        /// then adds one button per option and returns true so ticking stops. Returning true only
        /// once matters, because each call after completion adds the buttons and click handler
        /// again.
        /// </summary>
        private static async Task<bool> TroubleshooterResolve(TaskDialog dlg, Task<List<TroubleshootingResolution>> task, string spinnerText, string errorMessage)
        {
            if (!task.IsCompleted)
            {
                SetContentSafely(dlg, "Troubleshooting " + spinnerText);
                return false;
            }
            // The task has already completed, so this does not wait; it unwraps the list or
            // rethrows the task's exception.
            var options = await task.ConfigureAwait(continueOnCapturedContext: false);
            var text = string.Join(Environment.NewLine, options.Where(x => !string.IsNullOrEmpty(x.Message)).Select(x => x.Message));
            if (string.IsNullOrWhiteSpace(text))
                SetContentSafely(dlg, "Sorry, WelraVex doesn't know what to do with this exception.");
            else
            {
                SetContentSafely(dlg, text);
            }

            var actionButtons = options.Where(x => x.Options?.Count > 0).SelectMany(x => x.Options).Select(x => new TaskDialogActionButton(x.Operation, x.Title, x.Description));
            foreach (var actionButton in actionButtons)
            {
                dlg.Buttons.Add(actionButton);
            }

            // Command-link style and the click handler are applied only when at least one option
            // produced a custom button.
            if (dlg.Buttons.Any(x => x.ButtonType == ButtonType.Custom))
            {
                dlg.ButtonStyle = TaskDialogButtonStyle.CommandLinks;
                dlg.ButtonClicked += async (sender, e) =>
                {
                    try
                    {
                        // Runs the option's operation and stores its result in Tag, which
                        // ShowDialog_Exec reads after close. DialogResult.None cancels the click
                        // so the dialog stays open; any other result lets it close. Buttons that
                        // are not action buttons pass through untouched.
                        if (e.Item is TaskDialogActionButton actionButton)
                        {
                            var result = await actionButton.Operation.Invoke();
                            SetTagSafely((TaskDialog)sender, result);
                            if (result == DialogResult.None)
                                e.Cancel = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "ErrorDialog.ButtonClicked");
                    }
                };
            }

            return true;
        }

        /// <summary>
        /// Index of the current spinner frame, advanced on each tick; static, so it is shared by
        /// every dialog.
        /// </summary>
        static int frame = 0;
        /// <summary>
        /// Spinner frames shown one per timer tick.
        /// </summary>
        readonly static string[] frames = { "●∙∙", "∙●∙", "∙∙●", "∙●∙" };

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private static async Task HandleDialogTimerEvent(TaskDialog dialog, string errorMessage,
            Task<List<TroubleshootingResolution>> troubleshooterTask)
        {
            try
            {
                // When TroubleshooterResolve returns true, results are on screen and further ticks
                // are switched off. Otherwise the frame advances with wraparound: at frame 3, (3 +
                // 1) % 4 goes back to 0.
                if (await TroubleshooterResolve(dialog, troubleshooterTask, frames[frame], errorMessage).ConfigureAwait(continueOnCapturedContext: false))
                {
                    dialog.RaiseTimerEvent = false;
                }
                frame = (frame + 1) % frames.Length;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "ErrorDialog.HandleDialogTimerEvent");
            }
        }

        /// <summary>
        /// Stores the action result for ShowDialog_Exec; an access violation from the native dialog
        /// is caught because of the attribute, then logged.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private static void SetTagSafely(TaskDialog dialog, DialogResult tag)
        {
            try
            {
                dialog.Tag = tag;
            }
            catch (AccessViolationException ex)
            {
                ExceptionHandler.Log(ex, "ErrorDialog.SetTagSafely");
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private static void SetContentSafely(TaskDialog dialog, string content)
        {
            // Empty content is replaced with a single space before assignment. Access violations
            // from the native dialog are caught because of the attribute, then logged.
            try
            {
                if (String.IsNullOrEmpty(content))
                    content = " ";
                dialog.Content = content;
            }
            catch (AccessViolationException ex)
            {
                ExceptionHandler.Log(ex, "ErrorDialog.SetContentSafely");
            }
        }
    }

    /// <summary>
    /// Custom task-dialog button that carries the async operation to run when clicked; the
    /// operation's DialogResult decides whether the dialog closes and what it returns.
    /// </summary>
    class TaskDialogActionButton : TaskDialogButton
    {
        public Func<Task<DialogResult>> Operation { get; }

        public TaskDialogActionButton(Func<Task<DialogResult>> operation, string title, string description = null) : base(ButtonType.Custom)
        {
            this.Text = title;
            // The command-link note is set only for a non-empty description.
            if (!string.IsNullOrEmpty(description))
                this.CommandLinkNote = description;
            this.Operation = operation;
        }
    }
}
