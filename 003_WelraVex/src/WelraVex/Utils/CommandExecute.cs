/*
 * First the command's placeholders are filled in from the variables, asking the user for any value
 * that has a prompt. The command then runs through cmd.exe /c on Windows or /bin/sh -c elsewhere,
 * in the working directory and with no window. Standard output and error lines are collected as
 * they arrive and reported as Info and Warning progress. The method waits on a
 * TaskCompletionSource that the Exited event completes. Success means only that the exit code was
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Logging;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Utils
{
    /// <summary>
    /// Runs a user's command line (Folder connections' after-save command and custom commands) in a working
    /// directory, with placeholders like %message replaced, and reports its output as progress.
    /// </summary>
    internal static class CommandExecute
    {
        /// <summary>A placeholder in the command; if <see cref="Prompt"/> is set and the command uses it, the user is asked for its value.</summary>
        internal class Variable
        {
            public Variable(string name, string value, string prompt = null)
            {
                Name = name;
                Value = value;
                Prompt = prompt;
            }

            public string Name { get; }
            /// <summary>
            /// This is settable because a prompt's answer replaces the value, and the caller's
            /// Variable object keeps it.
            /// </summary>
            public string Value { get; set; }
            public string Prompt { get; }
        }

        internal class Result
        {
            public bool Success { get; set; }

            /// <summary>What the command wrote to its error stream, or the reason it did not run; null if nothing.</summary>
            public string Error { get; set; }

            /// <summary>The output lines, trimmed and without empty ones, when asked for.</summary>
            public List<string> Output { get; set; }
        }

        /// <param name="autoClose">Whether the command's window closes by itself; output is captured here, so no window stays open.</param>
        /// <param name="returnTrimmedOutput">Whether to return the output lines in <see cref="Result.Output"/>.</param>
        public static async Task<Result> RunCommandAsync(string workingDirectory, string command, List<Variable> variables, IProgress<ProgressLog> progress,
            CancellationToken cancellationToken, bool autoClose, bool returnTrimmedOutput)
        {
            if (string.IsNullOrWhiteSpace(command))
                return new Result { Success = false, Error = "No command given" };

            // A null list is treated as empty. A variable whose name is not in the command is
            // skipped, so its prompt is never shown.
            foreach (var variable in variables ?? new List<Variable>())
            {
                if (command.IndexOf(variable.Name, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (variable.Prompt != null)
                {
                    // The dialog opens with the current value filled in. Cancelling returns a
                    // failure before any process starts.
                    var dialog = new Ookii.Dialogs.WinForms.InputDialog { WindowTitle = "WelraVex", MainInstruction = variable.Prompt, Input = variable.Value };
                    if (dialog.ShowDialog(Common.SsmsWindowHandle) != DialogResult.OK)
                        return new Result { Success = false, Error = "Cancelled by user" };
                    variable.Value = dialog.Input;
                }

                // A null value is replaced by an empty string.
                command = ReplaceIgnoreCase(command, variable.Name, variable.Value ?? string.Empty);
            }

            var isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // On the non-Windows path, backslashes and double quotes are escaped and the command
            // is wrapped in quotes, so sh gets it as one -c argument. For example, echo "hi"
            // becomes -c "echo \"hi\"".
            var startInfo = new ProcessStartInfo
            {
                FileName = isWindows ? "cmd.exe" : "/bin/sh",
                Arguments = isWindows ? "/c " + command : "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            var output = new List<string>();
            var errors = new List<string>();
            // EnableRaisingEvents is required for the Exited event to fire.
            using (var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<bool>();
                process.OutputDataReceived += (s, e) =>
                {
                    // A null Data marks the end of the stream and is not recorded.
                    if (e.Data == null) return;
                    // The handlers run on other threads, so the lists are locked.
                    lock (output) output.Add(e.Data);
                    progress?.Report(new ProgressLog(MessageType.Info, e.Data));
                };
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (errors) errors.Add(e.Data);
                    progress?.Report(new ProgressLog(MessageType.Warning, e.Data));
                };
                process.Exited += (s, e) => exited.TrySetResult(true);

                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    // If the process cannot start, its exception message becomes the Error and no
                    // output is read.
                    return new Result { Success = false, Error = ex.Message };
                }
                // Asynchronous reading may only begin after Start; the handlers were attached
                // earlier, so no line is missed.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Cancelling kills the process if it is still running and cancels the task, so the
                // await below throws instead of returning a Result. If the token is already
                // cancelled, this happens immediately.
                using (cancellationToken.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
                    exited.TrySetCanceled();
                }))
                {
                    await exited.Task.ConfigureAwait(false);
                }
                // let the output readers finish
                await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);

                // Stderr lines are joined with newlines. With no stderr and a non-zero exit code,
                // for example 2, the Error is "Command exited with code 2". A command that writes
                // to stderr but exits with 0 succeeds with Error set.
                var error = errors.Count > 0 ? string.Join(Environment.NewLine, errors) : null;
                ApplicationLog.Debug("CommandExecuted", LogPropertyBag.Create(("ExitCode", process.ExitCode)));
                return new Result
                {
                    Success = process.ExitCode == 0,
                    Error = error ?? (process.ExitCode == 0 ? null : $"Command exited with code {process.ExitCode}"),
                    Output = returnTrimmedOutput ? output.Select(x => x.Trim()).Where(x => x.Length > 0).ToList() : null,
                };
            }
        }

        /// <summary>
        /// Each search resumes after the inserted value, so a value that contains the name is not
        /// replaced again. For example, "git %m" with "%m" replaced by "x%m" gives "git x%m", and
        /// the next search starts at index 7 and finds nothing.
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string oldValue, string newValue)
        {
            var index = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                input = input.Substring(0, index) + newValue + input.Substring(index + oldValue.Length);
                index = input.IndexOf(oldValue, index + newValue.Length, StringComparison.OrdinalIgnoreCase);
            }
            return input;
        }
    }
}
