/*
 * Compares two scripts, normally the committed and the database version of an object, either in a
 * built-in side-by-side window or by launching an external tool. The VCSFile overloads of
 * DiffAsync fill in the database script when needed, fetch the repository script and then pass to
 * the string overload. For an external tool, the path and argument template come from the
 * settings. When none is set, AutoDetectInstalled tries the preset list and saves the first match,
 * and IsConfigured and IsFound can prompt the user to open Global Settings. Both scripts are
 * written to temp files whose paths replace the placeholders in the arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Logging;
using WelraVex.VCS;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Utils
{
    /// <summary>
    /// Shows the difference between the repository and database scripts of an object, in the diff viewer
    /// configured in Global Settings (Diff &amp; Merge): the built-in viewer or an external tool.
    /// </summary>
    static class DiffViewer
    {
        /// <summary>
        /// Default panel titles: repository on the left, database on the right.
        /// </summary>
        private const string LeftName = "Repository";
        private const string RightName = "Database";

        /// <summary>
        /// The placeholders %1 and %2 are replaced by the left and right temp file paths in
        /// DiffAsync.
        /// </summary>
        public const string DEFAULT_ARGS = @"""%1"" ""%2""";

        /// <summary>Index of the Diff &amp; Merge tab in <see cref="GlobalSettingsForm"/>.</summary>
        private const int DiffAndMergeTabIndex = 2;

        /// <summary>
        /// Each preset holds a display name, an argument template using the same placeholders plus
        /// %name1 and %name2 for the panel titles, and one or more candidate paths containing %pf%
        /// or %LocalAppData% tokens; the list is handed to ToolPreset.FirstFoundPath in this order.
        /// </summary>
        public readonly static List<ToolPreset> presets = new List<ToolPreset>
        {
            new ToolPreset("WinMerge", "/u /e /dl \"%name1\" /dr \"%name2\" \"%1\" \"%2\"", @"%pf%\WinMerge\WinMergeU.exe"),
            new ToolPreset("KDiff3", "--cs \"EscapeKeyQuits=1\" --L1 \"%name1\" --L2 \"%name2\" \"%1\" \"%2\"", @"%pf%\kdiff3\kdiff3.exe"),
            new ToolPreset("Beyond Compare", "\"%1\" \"%2\" /lefttitle=\"%name1\" /righttitle=\"%name2\"",
                new List<string>
                {
                    @"%pf%\Beyond Compare 4\bcomp.exe",
                    @"%pf%\bcompare3\bcomp.exe",
                    @"%pf%\Beyond Compare 3\bcomp.exe",
                    @"%pf%\Beyond Compare 2\bcomp.exe",
                    @"%pf%\Beyond Compare\bcomp.exe"
                }),
            new ToolPreset("Meld", "--label \"%name1\" \"%1\" --label \"%name2\" \"%2\"", @"%pf%\meld\meld.exe"),
            new ToolPreset("Araxis Merge", "/title1:\"%name1\" /title2:\"%name2\" \"%1\" \"%2\"",
                new List<string>
                    {
                        @"%LocalAppData%\Apps\Araxis\Araxis Merge\compare.exe",
                        @"%pf%\Araxis\Araxis Merge\compare.exe"
                    }),
            new ToolPreset("Code Compare", "/TT=\"%name1\" /MT=\"%name2\" \"%1\" \"%2\"", @"%pf%\Devart\Code Compare\CodeCompare.exe"),
            new ToolPreset("DiffMerge", "-t1=\"%name1\" -t2=\"%name2\" \"%1\" \"%2\"", @"%pf%\SourceGear\Common\DiffMerge\sgdm.exe"),
            new ToolPreset("Visual Studio", "\"%1\" \"%2\" \"%name1\" \"%name2\"",
                new List<string>
                    {
                        @"%pf%\Microsoft Visual Studio\2019\Enterprise\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                        @"%pf%\Microsoft Visual Studio\2019\Professional\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                        @"%pf%\Microsoft Visual Studio\2019\Community\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                        @"%pf%\Microsoft Visual Studio\2017\Enterprise\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                        @"%pf%\Microsoft Visual Studio\2017\Professional\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                        @"%pf%\Microsoft Visual Studio\2017\Community\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe"
                    })
        };

        /// <summary>
        /// Looks for an installed diff tool from <see cref="presets"/>; if one is found it is saved as the configured diff viewer.
        /// </summary>
        public static bool AutoDetectInstalled()
        {
            // Any failure while detecting or saving is logged and reported as false, so callers
            // never see an exception from here.
            try
            {
                var (preset, path) = ToolPreset.FirstFoundPath(presets);
                // A null path means no preset was found; otherwise both the path and that preset's
                // arguments are saved and persisted.
                if (path != null)
                {
                    Settings.CurrentSettings.DiffViewerPath = path;
                    Settings.CurrentSettings.DiffViewerArgs = preset.Args;
                    Settings.Save();
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "DiffViewer.AutoDetectInstalled");
            }
            return false;
        }

        /// <summary>
        /// Whether an external diff tool path is set. With <paramref name="prompt"/>, offers to open Global Settings when it is not.
        /// </summary>
        public static bool IsConfigured(bool prompt = false, IWin32Window parentWindow = null)
        {
            // The inner call, without prompt, only checks. The dialog opens on the Diff & Merge
            // tab, and the check below runs again after it closes, so a path set there counts.
            if (prompt && !IsConfigured())
            {
                if (MessageBox.Show("No diff viewer configured in settings.  Go there now?",
                    "Diff Viewer Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    ApplicationLog.Trace("DiffViewerPromptYes");
                    new GlobalSettingsForm(DiffAndMergeTabIndex).ShowDialogWithinSsms(parentWindow);
                }
                else
                {
                    ApplicationLog.Trace("DiffViewerPromptNo");
                }
            }
            // A blank path and "*" both count as not configured.
            return (!string.IsNullOrWhiteSpace(Settings.CurrentSettings.DiffViewerPath)) && (Settings.CurrentSettings.DiffViewerPath != "*");
        }

        /// <summary>
        /// Whether the configured external diff tool exists. With <paramref name="prompt"/>, offers to open Global Settings when it does not.
        /// </summary>
        public static bool IsFound(bool prompt = false, IWin32Window parentWindow = null)
        {
            // Prompts only when a path is configured but missing; if none is configured,
            // IsConfigured itself prompts first.
            if (prompt && (IsConfigured(prompt, parentWindow) && !IsFound()))
            {
                if (MessageBox.Show("Diff viewer file not found.  Check settings now?",
                    "Diff Viewer Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    ApplicationLog.Trace("DiffViewerPromptYes");
                    new GlobalSettingsForm(DiffAndMergeTabIndex).ShowDialogWithinSsms(parentWindow);
                }
                else
                {
                    ApplicationLog.Trace("DiffViewerPromptNo");
                }
            }
            // Read again after any dialog; a missing or blank path gives false.
            return File.Exists(Settings.CurrentSettings.DiffViewerPath);
        }

        /// <summary>
        /// Diffs the repository script of <paramref name="vcsFile"/> against its (already loaded) database script.
        /// </summary>
        public static Task DiffAsync(VCSFile vcsFile)
        {
            // With no SMO operations nothing is generated, so a database script that isn't loaded
            // yet is shown as empty.
            return DiffAsync(vcsFile, null, null, null);
        }

        /// <summary>
        /// Diffs the repository script of <paramref name="vcsFile"/> against its database script,
        /// generating the database script through <paramref name="smo"/> if it is not loaded yet.
        /// </summary>
        public static async Task DiffAsync(VCSFile vcsFile, SMOOperations smo, IProgress<ProgressLog> progress, IWin32Window parentWindow)
        {
            vcsFile.ThrowIfNull(nameof(vcsFile));

            // The script is generated only when it is not yet loaded and an SMO object is given;
            // otherwise a null script stays null.
            if (vcsFile.Data.Script == null && smo != null)
            {
                progress?.Preparing("Generating script");
                vcsFile.Data.GenerateScript(smo, progress: progress);
            }

            progress?.Report("Loading script from repository", MessageType.Reading);
            var scriptInRepo = await vcsFile.GetRepoScriptAsync();
            // A null repository script means the object has no committed file, which is treated as
            // an error rather than shown as an empty side.
            if (scriptInRepo == null)
                throw new Exception("Object is not present in repository. Has it been committed?");

            await DiffAsync(scriptInRepo, vcsFile.Data.Script, parentWindow, progress, LeftName, RightName);
        }

        /// <summary>
        /// Shows the difference of two scripts, in the built-in viewer or the configured external tool.
        /// </summary>
        /// <param name="leftScript">Older text; null is shown as empty</param>
        /// <param name="rightScript">Newer text; null is shown as empty</param>
        public static async Task DiffAsync(string leftScript, string rightScript, IWin32Window parentWindow,
            IProgress<ProgressLog> progress, string leftName = LeftName, string rightName = RightName)
        {
            // The built-in viewer skips every external-tool check and setting below.
            if (Settings.CurrentSettings.UseInternalDiffViewer)
            {
                ShowInternal(leftScript, rightScript, parentWindow, leftName, rightName);
                return;
            }

            // Auto-detection runs only when no tool is configured, and on a worker thread so the
            // caller's thread is not blocked by the file checks.
            if (!IsConfigured())
            {
                progress?.Preparing("Autodetecting diff viewer...");
                await Task.Run(() => AutoDetectInstalled());
            }
            // If the tool is still not found after the prompt, the operation ends as cancelled
            // rather than as an error.
            if (!IsFound(true, parentWindow))
                throw new OperationCanceledException();

            // Each side is written to its own temp .sql file; a null script is written as empty
            // text.
            string tempFileLeft = MergeTool.GetTempFileName("sql");
            string tempFileRight = MergeTool.GetTempFileName("sql");
            await (leftScript ?? string.Empty).WriteAllTextAsync(tempFileLeft);
            await (rightScript ?? string.Empty).WriteAllTextAsync(tempFileRight);

            // Titles are substituted before paths, so a %1 or %2 inside a title is also replaced;
            // with DEFAULT_ARGS the result is the two quoted temp file paths.
            var args = Settings.CurrentSettings.DiffViewerArgs
                .Replace("%name1", leftName)
                .Replace("%name2", rightName)
                .Replace("%1", tempFileLeft)
                .Replace("%2", tempFileRight);

            progress?.Report("Launching diff viewer", MessageType.Sending);
            ApplicationLog.Debug("DiffViewerLaunch");
            // The tool is started without waiting for it to exit. Start may return null, and
            // disposing the returned Process only releases its handle.
            Process.Start(new ProcessStartInfo(Settings.CurrentSettings.DiffViewerPath, args))?.Dispose();
        }

        private static void ShowInternal(string leftScript, string rightScript, IWin32Window parentWindow, string leftName, string rightName)
        {
            // A plain modeless form, so the call returns as soon as it is shown.
            var form = new Form
            {
                Text = "WelraVex Diff - " + leftName + " / " + rightName,
                Size = new Size(1100, 700),
                StartPosition = FormStartPosition.CenterScreen,
                ShowIcon = false,
            };
            // A side-by-side DiffPlex viewer filling the form; null texts become empty.
            var viewer = new DiffPlex.WindowsForms.Controls.DiffViewer
            {
                Dock = DockStyle.Fill,
                IsSideBySide = true,
                OldTextHeader = leftName,
                NewTextHeader = rightName,
                OldText = leftScript ?? string.Empty,
                NewText = rightScript ?? string.Empty,
            };
            form.Controls.Add(viewer);
            form.ApplyTheme();
            // With an owner the window stays above it; without one it is a free top-level window.
            if (parentWindow != null)
                form.Show(parentWindow);
            else
                form.Show();
        }
    }
}
