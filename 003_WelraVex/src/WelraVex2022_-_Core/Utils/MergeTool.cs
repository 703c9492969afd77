/*
 * Runs an external merge tool on a repository script and a database script and returns the merged
 * text. The tool path and argument template come from settings. When none is configured,
 * AutoDetectInstalled probes the preset list and saves the first tool found. MergeAsync writes
 * both scripts to fresh temp files, fills in the template's placeholders, starts the tool and
 * waits for it to exit. It then reads the result from a separate output file when the template has
 * %out, or else from the database file the tool overwrote. The VCSFile overload generates the
 * database script if needed, fetches the repository script and delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
    static class MergeTool
    {
        /// <summary>
        /// Default titles for the two sides, substituted for %name1 and %name2.
        /// </summary>
        private const string LeftName = "Repository";
        private const string RightName = "Database";

        /// <summary>
        /// Default template: %1 and %2 become the repository and database temp files, %out the
        /// merged output file.
        /// </summary>
        public const string DEFAULT_ARGS = @"""%1"" ""%2"" -o ""%out""";

        /// <summary>
        /// Tools with argument templates and candidate install paths, probed in list order by
        /// AutoDetectInstalled; paths use %pf% and %LocalAppData% placeholders. Templates without
        /// %out make MergeAsync read back the database file the tool overwrote instead of a
        /// separate output.
        /// </summary>
        public readonly static List<ToolPreset> presets = new List<ToolPreset>
        {
            new ToolPreset("WinMerge", "/u /e /dl \"%name1\" /dr \"%name2 (merged)\" /wl \"%1\" \"%2\" /o \"%out\" /fr", @"%pf%\WinMerge\WinMergeU.exe"),
            new ToolPreset("KDiff3", " --cs \"EscapeKeyQuits=1\" --L1 \"%name1\" --L2 \"%name2\" \"%1\" \"%2\" -o \"%out\""       , @"%pf%\kdiff3\kdiff3.exe"),
            new ToolPreset("Beyond Compare", "\"%1\" \"%2\" /lefttitle=\"%name1\" /righttitle=\"%name2\" /mergeoutput=\"%out\"",
                new List<string>
                {
                    @"%pf%\Beyond Compare 4\bcomp.exe",
                    @"%pf%\bcompare3\bcomp.exe",
                    @"%pf%\Beyond Compare 3\bcomp.exe",
                    @"%pf%\Beyond Compare 2\bcomp.exe",
                    @"%pf%\Beyond Compare\bcomp.exe"
                }),
            new ToolPreset("Meld", "--label \"%name1\" \"%1\" --label \"%name2\" \"%2\" --output \"%out\"", @"%pf%\meld\meld.exe"),
            new ToolPreset("Araxis Merge", "/wait /title1:\"%name1\" /title2:\"%name2\" \"%1\" \"%2\"",
                new List<string>
                    {
                        @"%LocalAppData%\Apps\Araxis\Araxis Merge\compare.exe",
                        @"%pf%\Araxis\Araxis Merge\compare.exe"
                    }),
            new ToolPreset("Code Compare", "/TT=\"%name1\" /MT=\"%name2\" /TF \"%1\" /MF \"%2\" /RF \"%out\" /2", @"%pf%\Devart\Code Compare\codemerge.exe"),
            new ToolPreset("DiffMerge", "-t1=\"%name1\" -t2=\"%name2\" \"%1\" \"%2\"", @"%pf%\SourceGear\Common\DiffMerge\sgdm.exe"),
            new ToolPreset("Visual Studio", "/m \"%1\" \"%2\" \"%2\" \"%out\" \"%name1\" \"%name2\" \"Base\" \"Merged\"",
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
        /// How the merged text is retrieved: OutputFileWrite reads the %out file,
        /// DatabaseFileOverwrite reads back the database temp file edited in place.
        /// </summary>
        enum MergeMode
        {
            OutputFileWrite,
            DatabaseFileOverwrite
        }

        /// <summary>
        /// Saves the first found preset's path and args to settings and returns true. Returns false
        /// when none is found or detection throws, in which case the error is logged.
        /// </summary>
        public static bool AutoDetectInstalled()
        {
            try {
                var (preset, path) = ToolPreset.FirstFoundPath(presets);
                if (path != null)
                {
                    Settings.CurrentSettings.MergeToolPath = path;
                    Settings.CurrentSettings.MergeToolArgs = preset.Args;
                    Settings.Save();
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "MergeTool.AutoDetectInstalled");
            }
            return false;
        }

        /// <summary>
        /// Configured means the path is not blank and not "*". With prompt, an unconfigured tool
        /// asks whether to open the settings form on page 2. The check is evaluated after that form
        /// closes, so a tool set there counts at once.
        /// </summary>
        public static bool IsConfigured(bool prompt = false, IWin32Window parentWindow = null)
        {
            if (prompt && !IsConfigured())
            {
                if (MessageBox.Show("No merge tool configured in settings.  Go there now?",
                    "Merge Tool Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    ApplicationLog.Trace("MergeToolPromptYes");
                    new GlobalSettingsForm(2).ShowDialogWithinSsms(parentWindow);
                }
                else
                {
                    ApplicationLog.Trace("MergeToolPromptNo");
                }
            }
            return (!string.IsNullOrWhiteSpace(Settings.CurrentSettings.MergeToolPath)) && (Settings.CurrentSettings.MergeToolPath != "*");
        }

        /// <summary>
        /// With prompt, it first runs the configuration prompt and offers settings again only when
        /// a path is configured but missing. The file check runs after any prompt, so changes made
        /// there count.
        /// </summary>
        public static bool IsFound(bool prompt = false, IWin32Window parentWindow = null)
        {
            if (prompt && (IsConfigured(prompt, parentWindow) && !IsFound()))
            {
                if (MessageBox.Show("Merge tool file not found.  Check settings now?",
                    "Merge Tool Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    ApplicationLog.Trace("MergeToolPromptYes");
                    new GlobalSettingsForm(2).ShowDialogWithinSsms(parentWindow);
                }
                else
                {
                    ApplicationLog.Trace("MergeToolPromptNo");
                }
            }
            return File.Exists(Settings.CurrentSettings.MergeToolPath);
        }

        public static async Task<string> MergeAsync(string scriptInRepo, string scriptInDB,
            IWin32Window parentWindow, CancellationToken cancellationToken, IProgress<CommitProgressForm.ProgressLog> progress = null,
            string leftName = LeftName, string rightName = RightName)
        {
            // A null repository script means there is nothing to merge against; an empty string is
            // accepted.
            if (scriptInRepo == null)
                throw new Exception("Object is not present in repository. Has it been committed?");

            // Detection runs only when no tool is configured. If it finds nothing, IsFound's
            // prompt lets the user configure one, and declining ends in
            // OperationCanceledException.
            if (!IsConfigured())
            {
                //Autodetect merge tool
                progress?.Preparing("Autodetecting merge tool...");
                await Task.Run(() => AutoDetectInstalled());
            }
            if (!IsFound(true, parentWindow))
                throw new OperationCanceledException();

            // Three distinct, existing empty .sql files: repository input, database input and
            // merged output.
            string tempFileRepo = GetTempFileName("sql");
            string tempFileDB = GetTempFileName("sql");
            string tempFileMerged = GetTempFileName("sql");

            // Start merge tool
            MergeMode mergeMode = MergeMode.DatabaseFileOverwrite;
            // With DEFAULT_ARGS and temp files A and B, args become "A" "B" -o "%out", and the
            // step below makes it "A" "B" -o "M" with the merged file M.
            var args = Settings.CurrentSettings.MergeToolArgs
                .Replace("%1", tempFileRepo)
                .Replace("%2", tempFileDB)
                .Replace("%name1", leftName)
                .Replace("%name2", rightName);
            // The raw template decides the mode: without %out the tool is expected to save its
            // result over the database file.
            if (Settings.CurrentSettings.MergeToolArgs.Contains("%out"))
            {
                mergeMode = MergeMode.OutputFileWrite;
                args = args.Replace("%out", tempFileMerged);
            }

            await scriptInRepo.WriteAllTextAsync(tempFileRepo);
            await scriptInDB.WriteAllTextAsync(tempFileDB);

            // The tool is launched and waited on inside a thread-pool task. Within that task,
            // cancellation is checked only after the tool exits.
            return await
                Task.Run(() =>
                {
                    progress?.Report("Launching merge tool", MessageType.Sending);
                    using (var process = Process.Start(new ProcessStartInfo(Settings.CurrentSettings.MergeToolPath, args)))
                    {
                        progress?.Info("Waiting for merge tool to be closed");
                        process.WaitForExit();
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    progress?.Report("Loading merge tool output", MessageType.Reading);

                    // The result is read before the temp files are deleted, since both modes read
                    // one of them.
                    var result = mergeMode switch
                    {
                        MergeMode.OutputFileWrite => System.IO.File.ReadAllText(tempFileMerged),
                        MergeMode.DatabaseFileOverwrite => System.IO.File.ReadAllText(tempFileDB),
                        _ => throw new NotImplementedException($"Merge mode {mergeMode} not implemented"),
                    };
                    File.Delete(tempFileRepo);
                    File.Delete(tempFileDB);
                    File.Delete(tempFileMerged);

                    // Both exceptions carry IsWarning = true in Data. Output mode rejects an empty
                    // result. Overwrite mode rejects text equal to the original database script,
                    // meaning nothing was saved.
                    if (mergeMode == MergeMode.OutputFileWrite && string.IsNullOrEmpty(result))
                        throw new Exception("Merge output file is empty. Did you save before closing the merge tool?") { Data = { { "IsWarning", true } } };

                    if (mergeMode == MergeMode.DatabaseFileOverwrite && result.Equals(scriptInDB))
                        throw new Exception("Merged database script is unchanged") { Data = { { "IsWarning", true } } };

                    return result;
                },
                cancellationToken)
                .AbortOnCancellation(cancellationToken);
        }

        /// <summary>
        /// Path.GetTempFileName creates a unique .tmp file. It is deleted, then the same name with
        /// the new extension is created with CreateNew, which fails if that name already exists;
        /// for example, tmpAB12.tmp becomes tmpAB12.sql. Only an IOException counts as a failed
        /// attempt, and the tenth throws; the caller gets an existing empty file.
        /// </summary>
        public static string GetTempFileName(string extension)
        {
            for (int i = 0;;)
            {
                try
                {
                    string filenameWithoutExtension = Path.GetTempFileName();
                    File.Delete(filenameWithoutExtension);
                    string tempFileName = Path.ChangeExtension(filenameWithoutExtension, extension);
                    using (new FileStream(tempFileName, FileMode.CreateNew)) {}
                    return tempFileName;
                }
                catch (IOException e)
                {
                    if (++i == 10)
                        throw new IOException("No unique temporary file name is available.", e);
                }
            }
        }

        /// <summary>
        /// The database script is generated through SMO only when it is missing and smo is given;
        /// otherwise a null script is passed on as is. The repository script is fetched before
        /// delegating with the default side names.
        /// </summary>
        public static async Task<string> MergeAsync(VCSFile vcsFile, CancellationToken cancellationToken, SMOOperations smo = null, IProgress<CommitProgressForm.ProgressLog> progress = null, IWin32Window parentWindow = null)
        {
            vcsFile.ThrowIfNull(nameof(vcsFile));

            if (vcsFile.Data.Script == null && smo != null)
            {
                progress?.Preparing("Generating script");
                vcsFile.Data.GenerateScript(smo, progress: progress);
            }

            return await MergeAsync(await vcsFile.GetRepoScriptAsync(), vcsFile.Data.Script, parentWindow, cancellationToken, progress, leftName: LeftName, rightName: RightName);
        }
    }
}
