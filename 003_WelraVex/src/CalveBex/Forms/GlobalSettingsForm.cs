/*
 * Backs a modal settings dialog. The constructor builds the window and fills the drop-down lists
 * from enum values and log levels. The Load handler copies the current values into the controls
 * from three places: the shared Settings.CurrentSettings object, the per-user Subversion proxy
 * values in the registry, and the global git config. OK runs SaveSettings to write them back.
 * SaveSettings validates as it goes and returns false at the first bad value, which makes
 * btnOK_Click reset DialogResult so the dialog stays open. Checkbox and radio handlers enable or
 * disable the groups of controls that depend on them.
 */
#region

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;
using Newtonsoft.Json;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Utils;
using LibGit2Sharp;
using NLog;

#endregion

namespace WelraVex.Forms {
    public partial class GlobalSettingsForm : Form {
        /// <summary>
        /// Binds the combo to one item per enum member, shown by its GetDescription text and sorted
        /// by enum value, so SelectedValue later reads and writes the enum member itself.
        /// </summary>
        static internal void BindEnumToComboBox<T>(ref ComboBox cmb) where T : Enum {
            // Each item is an anonymous object with Description and Value properties; the
            // DisplayMember and ValueMember strings below must match these property names exactly,
            // because binding looks them up by name.
            cmb.DataSource = Enum.GetValues(typeof(T)).Cast<T>().Select(x => new {
                Description = x.GetDescription(),
                Value = x
            }).OrderBy(x=>x.Value).ToList();
            cmb.DisplayMember = "Description";
            cmb.ValueMember = "Value";
        }
        /// <summary>
        /// Opens on tab index 0, which is the About page in the designer's page order.
        /// </summary>
        public GlobalSettingsForm() : this(0) {

        }

        /// <summary>
        /// startupTabIndex selects the first page shown, counted in designer order: 0 About, 1
        /// Patterns, 2 Diff &amp; Merge, 3 Subversion, 4 Git, 5 Notifications, 6 Advanced. For
        /// example, 4 opens the Git page.
        /// </summary>
        public GlobalSettingsForm(int startupTabIndex) {
            // Any exception during construction is passed to ExceptionHandler.Log and the form is
            // closed.
            try {
                // _notification is created before the controls exist and is only told to start
                // with NotifyOfEvents after InitializeComponent and the theme have run.
                _notification = new Notification(this);
                InitializeComponent();
                // The theme is applied after InitializeComponent because the controls it works on
                // do not exist before that call.
                this.ApplyTheme();
                _notification.NotifyOfEvents();
                tabSettings.SelectedIndex = startupTabIndex;

                // Same binding as BindEnumToComboBox, written out inline: each
                // UpdateCheckFrequency_Type member becomes an item that shows its description and
                // is ordered by value.
                cmbUpdateCheckFrequency.DataSource = Enum.GetValues(typeof (Settings.UpdateCheckFrequency_Type)).Cast
                    <Settings.UpdateCheckFrequency_Type>().Select(x => new {
                        Description = x.GetDescription(),
                        Value = x
                    }).OrderBy(x=>x.Value).ToList();
                cmbUpdateCheckFrequency.DisplayMember = "Description";
                cmbUpdateCheckFrequency.ValueMember = "Value";
                // The same pattern for ReminderFrequency_Type; SaveSettings casts SelectedValue
                // straight back to this enum.
                cmbCommitReminderFrequency.DataSource = Enum.GetValues(typeof(Settings.ReminderFrequency_Type)).Cast
                    <Settings.ReminderFrequency_Type>().Select(x => new {
                        Description = x.GetDescription(),
                        Value = x
                    }).OrderBy(x=>x.Value).ToList();
                cmbCommitReminderFrequency.DisplayMember = "Description";
                cmbCommitReminderFrequency.ValueMember = "Value";


                BindEnumToComboBox<Settings.Theme_Type>(ref cmbTheme);

                // Log levels are bound by Ordinal, an int, rather than by the level object, so
                // SelectedValue is an int here. LoadSettings sets it from an Ordinal and
                // SaveSettings reads it back with an int pattern test. Unlike the enum combos,
                // this list keeps the SelectableLevels order.
                cmbLogLevel.DataSource = WelraVexLog.SelectableLevels.Select(x => new {
                    Description = x.Name,
                    Value = x.Ordinal
                }).ToList();
                cmbLogLevel.DisplayMember = "Description";
                cmbLogLevel.ValueMember = "Value";
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "GlobalSettingsForm.Constructor");
                this.Close();
            }
        }

        /// <summary>
        /// Runs after the constructor when the form is shown. The open is traced only if loading
        /// succeeded; on failure the error is logged and the form closes.
        /// </summary>
        private void GlobalSettingsForm_Load(object sender, EventArgs e) {
            try {
                GlobalSettingsFormLoad_Handler();
                ApplicationLog.Trace("DialogOpen", LogPropertyBag.Create(("Dialog", "GlobalSettingsForm")));
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "GlobalSettingsForm.GlobalSettingsForm_Load");
                this.Close();
            }

        }
        /// <summary>
        /// LoadSettings must run first, because the diff-viewer enabled state and the browse
        /// dialog's start folder below depend on the values it places in the controls.
        /// </summary>
        private void GlobalSettingsFormLoad_Handler() {
            LoadSettings();
            // Called directly because setting chkDiffInternal.Checked raises CheckedChanged only
            // when the value actually changes; this call makes the enabled state of the
            // external-viewer fields match the loaded value in every case.
            chkDiffInternal_CheckedChanged(null, EventArgs.Empty);

            // The shared browse dialog starts at an existing diff tool, then at an existing merge
            // tool, and otherwise at Program Files. File.Exists returns false for an empty path,
            // so blank boxes fall through to the next case.
            if (File.Exists(this.txtDiff.Text)) {
                dlgBrowse.InitialDirectory = Path.GetDirectoryName(this.txtDiff.Text);
                dlgBrowse.FileName = this.txtDiff.Text;
            } else if (File.Exists(this.txtMerge.Text)) {
                dlgBrowse.InitialDirectory = Path.GetDirectoryName(this.txtMerge.Text);
                dlgBrowse.FileName = this.txtMerge.Text;
            } else {
                dlgBrowse.InitialDirectory = Environment.ExpandEnvironmentVariables("%programfiles%");
            }

            // These handlers are attached in the Load handler, so each form instance adds them
            // once. Each drop-down passes DiffViewer.presets and the same default args string that
            // SaveSettings falls back to. Exceptions are logged rather than escaping the UI event.
            cmbDiffArgs.DropDown += (sender, e) => {
                 
                    try {
                        cmbDiffArgs.ComboBoxDropDownHandler(DiffViewer.presets, "\"%1\" \"%2\"");
                    } catch (Exception ex) {
                        ExceptionHandler.Log(ex, "DropDown");
                    }
                };
            // Paired close handler for the diff args list; as in the other lambdas, a failure is
            // logged under a short tag.
            cmbDiffArgs.DropDownClosed +=
                (sender, e) => {
                  
                        try {
                            cmbDiffArgs.ComboBoxDropDownClosedHandler();
                        } catch (Exception ex) {
                            ExceptionHandler.Log(ex, "DropDownClosed");
                        }
                    };
            // Merge counterpart; the default string includes the -o "%out" part, matching both the
            // designer text and the fallback in SaveSettings.
            cmbMergeArgs.DropDown +=
                (sender, e) => {
                 
                        try {
                            cmbMergeArgs.ComboBoxDropDownHandler(MergeTool.presets, "\"%1\" \"%2\" -o \"%out\"");
                        } catch (Exception ex) {
                            ExceptionHandler.Log(ex, "DropDown");
                        }
                    };
            cmbMergeArgs.DropDownClosed +=
                (sender, e) => {
               
                        try {
                            cmbMergeArgs.ComboBoxDropDownClosedHandler();
                        } catch (Exception ex) {
                            ExceptionHandler.Log(ex, "DropDownClosed");
                        }
                    };

        }

        /// <summary>
        /// The designer gives OK DialogResult.OK, so a click would close the modal dialog on its
        /// own. Setting DialogResult to None when SaveSettings returns false cancels that close so
        /// the user can correct the value.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e) {
            try {
                if (!SaveSettings()) {
                    this.DialogResult = DialogResult.None;
                    return;
                }
                this.Close();
            } catch (Exception ex) {
                // If SaveSettings throws, DialogResult is still OK from the button, so after the
                // error is logged the modal dialog still closes.
                ExceptionHandler.Log(ex, "GlobalSettingsForm.btnOK_Click");
            }
        }

        /// <summary>
        /// Path relative to HKEY_CURRENT_USER; the six http-proxy-* values under this key are the
        /// ones the Subversion tab reads and rewrites.
        /// </summary>
        const string subversionServerRegistryPath = @"SOFTWARE\Tigris.org\Subversion\Servers\global\";

        /// <summary>
        /// Copies every stored value into the controls. Setting Checked on checkboxes and radios
        /// here fires their CheckedChanged handlers whenever the value differs from the designer
        /// default, and those handlers enable or disable the dependent fields.
        /// </summary>
        private void LoadSettings() {

            // Patterns are shown one per line; a null GlobalIgnore shows as an empty box.
            txtGlobalIgnore.Text = string.Join(Environment.NewLine, (Settings.CurrentSettings.GlobalIgnore??new string[0]));
            // Clamped into the control's 50 to 500 range before assignment, because
            // NumericUpDown.Value throws outside Minimum..Maximum. For example, a stored 20 shows
            // as 50 and a stored 1000 shows as 500.
            nudDependencyChunkSize.Value = Math.Min(Math.Max(Settings.CurrentSettings.DependencyChunkSize, 50), 500);
            chkDiffInternal.Checked = Settings.CurrentSettings.UseInternalDiffViewer;
            // A stored path of "*" is shown as an empty box. SaveSettings writes the trimmed box
            // text back, so after a save the stored value is whatever the box held.
            this.txtDiff.Text = Settings.CurrentSettings.DiffViewerPath == "*"
                ? ""
                : Settings.CurrentSettings.DiffViewerPath;
            this.cmbDiffArgs.Text = Settings.CurrentSettings.DiffViewerArgs;
            this.txtMerge.Text = Settings.CurrentSettings.MergeToolPath == "*"
                ? ""
                : Settings.CurrentSettings.MergeToolPath;
            this.cmbMergeArgs.Text = Settings.CurrentSettings.MergeToolArgs;

            this.chkCheckForUpdates.Checked = Settings.CurrentSettings.UpdateCheckEnabled;
            // None and any unlisted value select the system-proxy radio, so a save without
            // touching this tab stores System in their place.
            switch (Settings.CurrentSettings.UpdateProxyChoice) {
                case Settings.ProxyChoice.Manual:
                    this.rdoUpdateProxyManual.Checked = true;
                    break;
                case Settings.ProxyChoice.URL:
                    this.rdoUpdateProxyURL.Checked = true;
                    break;
                case Settings.ProxyChoice.System:
                case Settings.ProxyChoice.None:
                default:
                    this.rdoUpdateProxySystem.Checked = true;
                    break;
            }
            this.txtUpdateProxyIP.Text = Settings.CurrentSettings.UpdateProxyIP;
            // The designer limits this control to 1 through 65535, with 80 as its initial value.
            this.numUpdateProxyPort.Value = Settings.CurrentSettings.UpdateProxyPort;
            // HTTP is also the fallback for any unlisted proxy type.
            switch (Settings.CurrentSettings.UpdateProxyType) {
                case Settings.ProxyType.SOCKS4:
                    rdoUpdateProxyType4.Checked = true;
                    break;
                case Settings.ProxyType.SOCKS5:
                    rdoUpdateProxyType5.Checked = true;
                    break;
                case Settings.ProxyType.HTTP:
                default:
                    rdoUpdateProxyTypeHTTP.Checked = true;
                    break;
            }
            this.txtUpdateProxyURL.Text = Settings.CurrentSettings.UpdateProxyURL;
            // SelectedValue is matched against the bound Value members, so it only selects an item
            // when the stored enum value is one of the listed members.
            cmbUpdateCheckFrequency.SelectedValue = Settings.CurrentSettings.UpdateCheckFrequency;
            cmbCommitReminderFrequency.SelectedValue = Settings.CurrentSettings.CommitReminderFrequency;

            // OpenSubKey without the write flag returns a read-only key, or null when the key does
            // not exist. Either a missing key or a missing http-proxy-host value means no
            // Subversion proxy.
            using (RegistryKey sslnk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subversionServerRegistryPath)) {
                if (sslnk == null || sslnk.GetValue("http-proxy-host")==null) {
                    // The designer checks this box by default, so unchecking it here fires its
                    // handler and disables the proxy group.
                    this.chkSubversionProxyEnable.Checked = false;
                }  else {
                    chkSubversionProxyEnable.Checked = true;
                    txtSubversionProxyServerAddress.Text =
                        (sslnk.GetValue("http-proxy-host") ?? "")
                        .ToString();
                    txtSubversionProxyPassword.Text =
                        (sslnk.GetValue("http-proxy-password") ?? "")
                        .ToString();
                    // Registry values may be stored as text or as numbers, so each one is turned
                    // into a string and parsed; a missing or non-numeric value leaves 0.
                    int gspPort = 0;
                    int.TryParse((sslnk.GetValue("http-proxy-port") ?? "0")
                        .ToString(), out gspPort);

                    // Clamped into the control's range of 0 (the NumericUpDown default minimum) to
                    // 65535. For example, a stored 70000 shows as 65535.
                    this.numSubversionProxyServerPort.Value = Math.Min(this.numSubversionProxyServerPort.Maximum,
                        Math.Max(this.numSubversionProxyServerPort.Minimum, gspPort));
                    // A port of 0 is shown as blank text. SaveSettings relies on this:
                    // SetValueIfAny skips blank strings, so no port value is written.
                    if (gspPort == 0) this.numSubversionProxyServerPort.Text = "";

                    int svtimeout = 0;
                    int.TryParse((sslnk.GetValue("http-proxy-timeout") ?? "0")
                        .ToString(), out svtimeout);
                    numSubversionProxyServerTimeout.Value = Math.Min(numSubversionProxyServerTimeout.Maximum,
                        Math.Max(numSubversionProxyServerTimeout.Minimum, svtimeout));
                    // Same blanking rule for a zero timeout.
                    if (svtimeout == 0) this.numSubversionProxyServerTimeout.Text = "";

                    txtSubversionProxyUsername.Text =
                        (sslnk.GetValue("http-proxy-username") ?? "").ToString();

                    txtSubversionProxyExceptions.Text =
                        (sslnk.GetValue("http-proxy-exceptions") ?? "").ToString();
                }
            }
            // Any error while reading git config is logged and does not stop the remaining
            // settings from loading.
            try {
                // Create a "dummy" git repo
                using (DummyGitRepo gitrepo = new DummyGitRepo()) {
                    // get GLOBAL settings
                    this.txtGitUserInfoName.Text =
                        gitrepo.Repo.Config.Get<string>("user.name", ConfigurationLevel.Global)?.Value ?? "";
                    // LibGit2Sharp returns a null entry for a missing key, so an unset name or
                    // email shows as an empty box.
                    this.txtGitUserInfoEmail.Text =
                        gitrepo.Repo.Config.Get<string>("user.email", ConfigurationLevel.Global)?.Value
                        ?? "";
                    Uri url;
                    // When a global proxy is found, its URI is split back into the address, port
                    // and credential fields.
                    if (gitrepo.TryGetGlobalProxy(out url)) {
                        this.numGitProxyPort.Value = url.Port;
                        this.txtGitProxyAddress.Text = url.Host;
                        if (url.GetLeftPart(UriPartial.Scheme) != "http://") {
                            this.txtGitProxyAddress.Text = url.GetLeftPart(UriPartial.Scheme) +
                                                           this.txtGitProxyAddress.Text;
                        }
                        url.GetUsernamePassword(out string username, out string password);
                        this.txtGitProxyUsername.Text = username;
                        this.txtGitProxyPassword.Text = password;
                        // The enable box is set here only when a username is present; with a proxy
                        // but no username it keeps its designer state, which is checked.
                        if (!string.IsNullOrWhiteSpace(this.txtGitProxyUsername.Text)) {
                            this.chkGitProxyEnable.Checked = true;
                        }
                    } else {
                        // With no proxy, unchecking the box disables the proxy group through its
                        // handler, and the port is shown blank while holding 0.
                        this.chkGitProxyEnable.Checked = false;
                        this.numGitProxyPort.Text = "";
                        this.numGitProxyPort.Value = 0;
                        this.txtGitProxyAddress.Text = "";
                        this.txtGitProxyPassword.Text = "";
                        this.txtGitProxyUsername.Text = "";

                    }
                }
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "LoadSettings-Git", null, false);
            }
            // advanced
            this.chkFileNameLegacyEncoding.Checked = Settings.CurrentSettings.FileNameLegacyEncoding;
            chkGitAlwaysNormalizeLineEndings.Checked = Settings.CurrentSettings.GitAlwaysNormalizeLineEndings;
            // The designer sets this control's minimum to 1 and leaves the maximum at the
            // NumericUpDown default of 100.
            this.numMaxSqlConnections.Value = Settings.CurrentSettings.MaxSqlConnections;
            chkUseAGNameForServerName.Checked = Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName;
            chkScriptInBulk.Checked = Settings.CurrentSettings.ScriptInBulk;
            chkPrewarmTableMetadata.Checked = Settings.CurrentSettings.PrewarmTableMetadata;
            this.cmbTheme.SelectedValue = Settings.CurrentSettings.Theme;
            // The checked-list items are the OperationResult_Type member names as text, so each
            // one is parsed back to the enum to test membership. An item text that is not a member
            // name would make Enum.Parse throw.
            for (int i = 0; i < chkAutoClose.Items.Count; i++) {
                var o = chkAutoClose.Items[i];
                var cnv = (Settings.OperationResult_Type)Enum.Parse(typeof (Settings.OperationResult_Type), o.ToString());
                if (Settings.CurrentSettings.AutoCloseOnResult.Contains(cnv)) {
                    chkAutoClose.SetItemCheckState(i, CheckState.Checked);
                } else {
                    chkAutoClose.SetItemCheckState(i, CheckState.Unchecked);

                }
            }
            chkUndoQuickNonTable.Checked = Settings.CurrentSettings.UndoQuick;
            chkStartCommitWithObjectsUnchecked.Checked = Settings.CurrentSettings.StartCommitWithObjectsUnchecked;
            // The stored int is first passed through NormalizeLevel, and its Ordinal is used
            // because the combo's item values are Ordinals.
            var normalizedLevel = WelraVexLog.NormalizeLevel(Settings.CurrentSettings.LogLevel);
            cmbLogLevel.SelectedValue = normalizedLevel.Ordinal;
        }

        /// <summary>
        /// Writes the controls back to Settings.CurrentSettings roughly in tab order, logging each
        /// change through ApplicationLog.SettingChanged with the old value before overwriting it.
        /// Returns false at the first invalid value. Settings already assigned stay on the
        /// in-memory object, but Settings.Save is reached only when every check passes.
        /// </summary>
        private bool SaveSettings() {
            // The control already enforces 50 to 500; this clamp repeats the bound before the cast
            // to int.
            Settings.CurrentSettings.DependencyChunkSize =
                (int) Math.Min(Math.Max(nudDependencyChunkSize.Value, 50), 500);
            // Splitting on Environment.NewLine with StringSplitOptions.None keeps blank lines. For
            // example, "a\r\n\r\nb" gives three entries, and an empty box gives one empty string.
            string[] pat = txtGlobalIgnore.Text.Split(new string[] {Environment.NewLine}, StringSplitOptions.None);
            // Old and new lists are logged joined with no separator, with the pattern count as the
            // detail text.
            ApplicationLog.SettingChanged<string>(string.Join("", Settings.CurrentSettings.GlobalIgnore ?? new string[0]),
                string.Join("", pat), "GlobalIgnore", $"{pat.Length}");
            Settings.CurrentSettings.GlobalIgnore = pat;
            ApplicationLog.SettingChanged<bool>(Settings.CurrentSettings.UseInternalDiffViewer,
                chkDiffInternal.Checked, "UseInternalDiffViewer",
                "Changed: " + (chkDiffInternal.Checked ? "true" : "false"));

            Settings.CurrentSettings.UseInternalDiffViewer = chkDiffInternal.Checked;
            // Stars are removed from both values only for the change log; the stored path keeps
            // the trimmed box text.
            ApplicationLog.SettingChanged<string>(Settings.CurrentSettings.DiffViewerPath?.Replace("*", ""),
                txtDiff.Text.Replace("*", "").Trim(), "DiffViewerPath", "Changed");

            Settings.CurrentSettings.DiffViewerPath = txtDiff.Text.Trim();

            // Blank args fall back to the default form, which passes the two input paths in
            // quotes.
            Settings.CurrentSettings.DiffViewerArgs = string.IsNullOrWhiteSpace(cmbDiffArgs.Text)
                ? "\"%1\" \"%2\""
                : cmbDiffArgs.Text;

            // These checks run after the path and args are stored on CurrentSettings. When
            // IsConfigured(false) is false, AutoDetectInstalled is called and no validation
            // follows. Otherwise both placeholders must be present and the executable must be
            // found.
            if (!DiffViewer.IsConfigured(false)) {
                DiffViewer.AutoDetectInstalled();
            } else {
                // Both %1 and %2 must appear. For example, args of "%1" alone show this error, and
                // the false return keeps the dialog open.
                if (!Settings.CurrentSettings.DiffViewerArgs.Contains("%1") ||
                    !Settings.CurrentSettings.DiffViewerArgs.Contains("%2")) {
                    Common.ShowErrorMessageBox(
                        "Diff viewer arguments must contain \"%1\" and \"%2\" for WelraVex to supply input file paths at runtime");
                    return false;
                }

                if (!DiffViewer.IsFound(false)) {

                    Common.ShowErrorMessageBox("Diff viewer executable not found");
                    return false;
                }

            }

            // Same sequence as the diff viewer: log, store the trimmed path, default blank args,
            // then validate.
            ApplicationLog.SettingChanged<string>(Settings.CurrentSettings.MergeToolPath?.Replace("*", ""),
                txtMerge.Text.Replace("*", "").Trim(), "MergeToolPath", "Changed");
            Settings.CurrentSettings.MergeToolPath = txtMerge.Text.Trim();
            Settings.CurrentSettings.MergeToolArgs = string.IsNullOrWhiteSpace(cmbMergeArgs.Text)
                ? "\"%1\" \"%2\" -o \"%out\""
                : cmbMergeArgs.Text;

            // Only %1 and %2 are required here; %out may be left out of the merge args.
            if (!MergeTool.IsConfigured(false)) {
                MergeTool.AutoDetectInstalled();
            } else {
                if (!Settings.CurrentSettings.MergeToolArgs.Contains("%1") ||
                    !Settings.CurrentSettings.MergeToolArgs.Contains("%2")) {
                    Common.ShowErrorMessageBox(
                        "Merge tool arguments must contain \"%1\" and \"%2\" for WelraVex to supply input file paths at runtime");
                    return false;
                }

                if (!MergeTool.IsFound(false)) {
                    Common.ShowErrorMessageBox("Merge tool executable not found");
                    return false;
                }

            }
            ApplicationLog.SettingChanged<bool>(Settings.CurrentSettings.UpdateCheckEnabled,
                this.chkCheckForUpdates.Checked, "UpdateCheckEnabled", $"{this.chkCheckForUpdates.Checked}");
            // The old choice is captured before the radios are read, so the change log below
            // compares before and after.
            var oldUpdateProxyChoice = Settings.CurrentSettings.UpdateProxyChoice;
            Settings.CurrentSettings.UpdateCheckEnabled = this.chkCheckForUpdates.Checked;
            // Manual mode only requires a non-blank address; the port and type below are stored
            // whichever radio is selected.
            if (this.rdoUpdateProxyManual.Checked) {
                if (string.IsNullOrWhiteSpace(this.txtUpdateProxyIP.Text)) {
                    Common.ShowWarningMessageBox("Please enter a proxy URL/path or select a different proxy type");
                    return false;
                } else {
                    Settings.CurrentSettings.UpdateProxyChoice = Settings.ProxyChoice.Manual;
                }
            } else if (this.rdoUpdateProxyURL.Checked) {
                if (!Uri.IsWellFormedUriString(this.txtUpdateProxyURL.Text, UriKind.Absolute)) {
                    Common.ShowWarningMessageBox("Please enter a valid proxy URL or select a different proxy type");
                    return false;
                } else {
                    Settings.CurrentSettings.UpdateProxyChoice = Settings.ProxyChoice.URL;
                }
            } else if (this.rdoUpdateProxySystem.Checked) {
                Settings.CurrentSettings.UpdateProxyChoice = Settings.ProxyChoice.System;
            }
            ApplicationLog.SettingChanged(oldUpdateProxyChoice, Settings.CurrentSettings.UpdateProxyChoice,
                "UpdateProxyChoice", $"{Settings.CurrentSettings.UpdateProxyChoice}");

            // URL, address, port and type are stored even when another mode is chosen, so
            // switching back later shows them again.
            Settings.CurrentSettings.UpdateProxyURL = this.txtUpdateProxyURL.Text;
            Settings.CurrentSettings.UpdateProxyIP = this.txtUpdateProxyIP.Text;
            Settings.CurrentSettings.UpdateProxyPort = (int) this.numUpdateProxyPort.Value;

            if (this.rdoUpdateProxyType4.Checked) {
                Settings.CurrentSettings.UpdateProxyType = Settings.ProxyType.SOCKS4;
            } else if (this.rdoUpdateProxyType5.Checked) {
                Settings.CurrentSettings.UpdateProxyType = Settings.ProxyType.SOCKS5;
            } else if (this.rdoUpdateProxyTypeHTTP.Checked) {
                Settings.CurrentSettings.UpdateProxyType = Settings.ProxyType.HTTP;
            }
            // SelectedValue holds the enum member because the combo is bound with ValueMember
            // Value; the cast unboxes it directly.
            ApplicationLog.SettingChanged(Settings.CurrentSettings.UpdateCheckFrequency,
                (Settings.UpdateCheckFrequency_Type) this.cmbUpdateCheckFrequency.SelectedValue,
                "UpdateCheckFrequency", $"{(Settings.UpdateCheckFrequency_Type) this.cmbUpdateCheckFrequency.SelectedValue}");

            Settings.CurrentSettings.UpdateCheckFrequency =
                (Settings.UpdateCheckFrequency_Type) this.cmbUpdateCheckFrequency.SelectedValue;

            ApplicationLog.SettingChanged(Settings.CurrentSettings.CommitReminderFrequency,
                (Settings.ReminderFrequency_Type)this.cmbCommitReminderFrequency.SelectedValue,
                "CommitReminderFrequency", $"{(Settings.ReminderFrequency_Type)this.cmbCommitReminderFrequency.SelectedValue}");

            Settings.CurrentSettings.CommitReminderFrequency =
                (Settings.ReminderFrequency_Type)this.cmbCommitReminderFrequency.SelectedValue;
            // write subversion proxy settings
            using (RegistryKey sslnk =
                Registry.CurrentUser.OpenSubKey(GlobalSettingsForm.subversionServerRegistryPath, true)) {
                // All six values are removed through a writable key before any are written, so a
                // field cleared in the form leaves no old value behind. DeleteValueIfPresent
                // returns early when the key does not exist.
                DeleteValueIfPresent(sslnk, "http-proxy-host");
                DeleteValueIfPresent(sslnk, "http-proxy-password");
                DeleteValueIfPresent(sslnk, "http-proxy-port");
                DeleteValueIfPresent(sslnk, "http-proxy-timeout");
                DeleteValueIfPresent(sslnk, "http-proxy-username");
                DeleteValueIfPresent(sslnk, "http-proxy-exceptions");
            }
            // A blank address turns the Subversion proxy off whatever the checkbox says, and a
            // zero port is blanked so that no port value is written.
            if (string.IsNullOrWhiteSpace(this.txtSubversionProxyServerAddress.Text)) {
                this.chkSubversionProxyEnable.Checked = false;
            }
            if (this.numSubversionProxyServerPort.Value == 0) {
                this.numSubversionProxyServerPort.Text = "";
            }
            // The key is created when missing and then reopened for writing, because the first
            // OpenSubKey call is read-only.
            if (chkSubversionProxyEnable.Checked) {
                using (RegistryKey sslnk =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subversionServerRegistryPath)) {
                    if (sslnk == null) {
                        Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subversionServerRegistryPath);
                    }
                }
                using (RegistryKey sslnk =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subversionServerRegistryPath, true)) {
                    SetValueIfAny(sslnk, "http-proxy-host", txtSubversionProxyServerAddress.Text);
                    SetValueIfAny(sslnk, "http-proxy-password", txtSubversionProxyPassword.Text);
                    // The numeric controls' Text is written rather than their Value, so a blanked
                    // port or timeout is skipped instead of being stored as 0.
                    SetValueIfAny(sslnk, "http-proxy-port", numSubversionProxyServerPort.Text);
                    SetValueIfAny(sslnk, "http-proxy-timeout", numSubversionProxyServerTimeout.Text);
                    SetValueIfAny(sslnk, "http-proxy-username", txtSubversionProxyUsername.Text);
                    SetValueIfAny(sslnk, "http-proxy-exceptions", txtSubversionProxyExceptions.Text);
                }
            }
            // Set once a git config write is attempted; it is passed as logAsInfo when the git
            // block throws.
            bool gitChanged = false;
            try {
                // A blank proxy address disables the git proxy, and a zero port is blanked so that
                // no port suffix is appended below.
                if (string.IsNullOrWhiteSpace(txtGitProxyAddress.Text)) {
                    this.chkGitProxyEnable.Checked = false;
                }
                if (numGitProxyPort.Value == 0) {
                    numGitProxyPort.Text = "";
                }
                // Create a "dummy" git repo
                using (DummyGitRepo gitrepo = new DummyGitRepo()) {

                    // When LibGit2Sharp has no global config search path, the user profile folder
                    // is set as one, so the global .gitconfig has a folder to live in.
                    if (!GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global).Any()) {
                        GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.Global,
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                    }
                    // Picks the first search path that already holds a .gitconfig. If none does,
                    // it takes the user profile path when that path is listed, because
                    // OrderByDescending on the case-insensitive match puts it first; otherwise it
                    // takes the first path. For example, paths [C:\A, profile] with no files give
                    // profile\.gitconfig.
                    var gitconfigfile =
                        GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global)
                            .Select(x => Path.Combine(x,".gitconfig"))
                            .FirstOrDefault(x => File.Exists(x)) ??
                        Path.Combine(
                            GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global)
                                .OrderByDescending(x =>
                                    x.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                        StringComparison.OrdinalIgnoreCase))
                                .First(), ".gitconfig");

                    // An empty file is created so that the global Set and Unset calls below have a
                    // file to work on.
                    if (!File.Exists(gitconfigfile)) {
                        File.WriteAllText(gitconfigfile, "");
                    }
                    // get GLOBAL settings
                    string oldfn = gitrepo.Repo.Config.Get<string>("user.name", ConfigurationLevel.Global)?.Value ?? "";
                    string oldemail = gitrepo.Repo.Config.Get<string>("user.email", ConfigurationLevel.Global)?.Value
                                      ?? "";
                    string newfn = this.txtGitUserInfoName.Text.Trim();
                    string newemail = this.txtGitUserInfoEmail.Text.Trim();
                    ApplicationLog.SettingChanged<string>(oldfn, newfn, "GitConfigName", $"{!string.IsNullOrWhiteSpace(newfn)}");
                    ApplicationLog.SettingChanged<string>(oldemail, newemail, "GitConfigEmail", $"{!string.IsNullOrWhiteSpace(newemail)}");
                    // Only changed values are written; an emptied name unsets user.name instead of
                    // storing an empty string. The same rule applies to the email below.
                    if (oldfn != newfn) {
                        gitChanged = true;
                        if (string.IsNullOrEmpty(newfn)) {
                            gitrepo.Repo.Config.Unset("user.name", ConfigurationLevel.Global);
                        } else {
                            gitrepo.Repo.Config.Set("user.name", newfn, ConfigurationLevel.Global);
                        }

                    }
                    if (oldemail != newemail) {
                        gitChanged = true;
                        if (string.IsNullOrEmpty(newemail)) {
                            gitrepo.Repo.Config.Unset("user.email", ConfigurationLevel.Global);
                        } else {
                            gitrepo.Repo.Config.Set("user.email", newemail, ConfigurationLevel.Global);
                        }
                    }
                    // With the proxy disabled, http.proxy is unset from the global config on every
                    // save.
                    if (!this.chkGitProxyEnable.Checked) {
                        gitChanged = true;
                        gitrepo.Repo.Config.Unset("http.proxy", ConfigurationLevel.Global);
                    } else {
                        // Credentials are percent-encoded for use inside the URI; for example, a
                        // password p@ss becomes p%40ss.
                        var gitUsername = Uri.EscapeDataString(this.txtGitProxyUsername.Text);
                        var gitPassword = Uri.EscapeDataString(this.txtGitProxyPassword.Text);
                        var gitURI = this.txtGitProxyAddress.Text;
                        var gitProxy = "";

                        if (gitURI.Contains("//")) {
                            string protocol = gitURI.Split('/')[0] + "//";
                            gitProxy += protocol;
                            gitURI = gitURI.Replace(protocol, "");
                        } else {
                            gitProxy += "http://";
                        }
                        // Credentials are added only when both username and password are
                        // non-blank; a username on its own is dropped.
                        if (!string.IsNullOrWhiteSpace(gitUsername) && !string.IsNullOrWhiteSpace(gitPassword)) {
                            gitProxy += gitUsername + ":" + gitPassword + "@";
                        }

                        gitProxy += gitURI;
                        if (!string.IsNullOrWhiteSpace(numGitProxyPort.Text)) {
                            gitProxy += ":" + numGitProxyPort.Text;
                        }
                        // An invalid result shows the built string and returns false. Name and
                        // email changes made above have already been written to the global config
                        // by this point.
                        if (Uri.IsWellFormedUriString(gitProxy, UriKind.Absolute)) {

                            gitChanged = true;
                            gitrepo.Repo.Config.Set("http.proxy", gitProxy, ConfigurationLevel.Global);

                        } else {
                            Common.ShowErrorMessageBox("Not a valid http URI: " + gitProxy);
                            return false;
                        }
                    }
                }
            } catch (Exception ex) {
                // A git failure does not stop the save; the settings below are still stored and
                // saved.
                ExceptionHandler.Log(ex, "GlobalSettingsForm.SaveSettings.Git", logAsInfo: gitChanged);

            }

            // Each remaining setting follows the same pair of steps: log the old and new values,
            // then assign the new one.
            ApplicationLog.SettingChanged<bool>(Settings.CurrentSettings.FileNameLegacyEncoding,
                chkFileNameLegacyEncoding.Checked,
                "FileNameLegacyEncoding", $"{chkFileNameLegacyEncoding.Checked}");
            Settings.CurrentSettings.FileNameLegacyEncoding = chkFileNameLegacyEncoding.Checked;
            ApplicationLog.SettingChanged<bool>(Settings.CurrentSettings.GitAlwaysNormalizeLineEndings,
                chkGitAlwaysNormalizeLineEndings.Checked,
                "GitAlwaysNormalizeLineEndings", $"{chkGitAlwaysNormalizeLineEndings.Checked}");
            Settings.CurrentSettings.GitAlwaysNormalizeLineEndings = chkGitAlwaysNormalizeLineEndings.Checked;

            ApplicationLog.SettingChanged<int>(Settings.CurrentSettings.MaxSqlConnections,
                (int) this.numMaxSqlConnections.Value,
                "MaxSqlConnections", $"{numMaxSqlConnections.Value}");
            Settings.CurrentSettings.MaxSqlConnections = (int) this.numMaxSqlConnections.Value;
            ApplicationLog.SettingChanged<bool>(Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName,
                chkUseAGNameForServerName.Checked,
                "ReplaceServerNameWithAvailabilityGroupName", $"{chkUseAGNameForServerName.Checked}");
            Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName = chkUseAGNameForServerName.Checked;
            ApplicationLog.SettingChanged<bool>(Settings.CurrentSettings.ScriptInBulk,
                chkScriptInBulk.Checked,
                "ScriptInBulk", $"{chkScriptInBulk.Checked}");
            Settings.CurrentSettings.ScriptInBulk = chkScriptInBulk.Checked;
            ApplicationLog.SettingChanged<bool>(Settings.CurrentSettings.PrewarmTableMetadata,
                chkPrewarmTableMetadata.Checked,
                "PrewarmTableMetadata", $"{chkPrewarmTableMetadata.Checked}");
            Settings.CurrentSettings.PrewarmTableMetadata = chkPrewarmTableMetadata.Checked;
            ApplicationLog.SettingChanged(Settings.CurrentSettings.Theme, (Settings.Theme_Type)cmbTheme.SelectedValue,
                "Theme", $"{(Settings.Theme_Type)cmbTheme.SelectedValue}");
            Settings.CurrentSettings.Theme = (Settings.Theme_Type)cmbTheme.SelectedValue;

            ApplicationLog.SettingChanged(string.Join(",",
                Settings.CurrentSettings.AutoCloseOnResult.OrderBy(x => x)),
                string.Join(",", chkAutoClose.CheckedItems.Cast<string>().OrderBy(x => x)), "AutoCloseOnResult",
                string.Join(",", chkAutoClose.CheckedItems.Cast<string>().OrderBy(x => x)));

            // Checked items are sorted by their text before parsing, so checking Warning and
            // Cancel stores [Cancel, Warning].
            Settings.CurrentSettings.AutoCloseOnResult = chkAutoClose.CheckedItems.Cast<string>()
                .OrderBy(x => x)
                .Select(x => (Settings.OperationResult_Type)Enum.Parse(typeof(Settings.OperationResult_Type), x))
                .ToArray();
            ApplicationLog.SettingChanged(Settings.CurrentSettings.UndoQuick, chkUndoQuickNonTable.Checked,
                "UndoQuick", $"{chkUndoQuickNonTable.Checked}");
            Settings.CurrentSettings.UndoQuick = chkUndoQuickNonTable.Checked;
            ApplicationLog.SettingChanged(
                Settings.CurrentSettings.StartCommitWithObjectsUnchecked,
                chkStartCommitWithObjectsUnchecked.Checked,
                "StartCommitWithObjectsUnchecked", $"{chkStartCommitWithObjectsUnchecked.Checked}");
            Settings.CurrentSettings.StartCommitWithObjectsUnchecked = chkStartCommitWithObjectsUnchecked.Checked;

            // SelectedValue is an int Ordinal from the binding; with no selection, NLog's Info
            // ordinal is used.
            int logLevel = cmbLogLevel.SelectedValue is int selectedLevel
                ? selectedLevel
                : NLog.LogLevel.Info.Ordinal;

            ApplicationLog.SettingChanged(Settings.CurrentSettings.LogLevel, logLevel,
                "LogLevel", cmbLogLevel.Text);
            Settings.CurrentSettings.LogLevel = logLevel;
            // The only call that persists the settings, reached only when no earlier check
            // returned false.
            Settings.Save();
            return true;
        }

        /// <summary>
        /// Skips null, empty or whitespace values so blanks are not stored; a string value is
        /// written as a registry string.
        /// </summary>
        void SetValueIfAny(RegistryKey key, string name, string value) {
            if (string.IsNullOrWhiteSpace(value)) return;
            key.SetValue(name, value);
        }

        /// <summary>
        /// Returns quietly for a null key or an absent value, so clearing an already-clear value
        /// does nothing.
        /// </summary>
        static void DeleteValueIfPresent(RegistryKey key, string name) {
            if (key == null || key.GetValue(name) == null) return;
            key.DeleteValue(name);
        }

        /// <summary>
        /// The button is also the form's CancelButton, so Escape ends here too. Nothing is saved on
        /// this path.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e) {
            try {
                this.Close();
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "btnCancel_Click");
            }
        }

        /// <summary>
        /// Turning update checks off disables the whole proxy group and the frequency list; the
        /// Check Now button stays enabled.
        /// </summary>
        private void chkCheckForUpdates_CheckedChanged(object sender, EventArgs e) {
            try {
                this.grpUpdateProxy.Enabled = this.chkCheckForUpdates.Checked;
                this.cmbUpdateCheckFrequency.Enabled = this.chkCheckForUpdates.Checked;
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "chkCheckForUpdates_CheckedChanged");
            }
        }

        /// <summary>
        /// All manual-proxy fields follow the Manual radio. The three mode radios share
        /// grpUpdateProxy, so choosing another mode clears this one and fires this handler as well.
        /// </summary>
        private void rdoUpdateProxyManual_CheckedChanged(object sender, EventArgs e) {
            try {
                this.txtUpdateProxyIP.Enabled = this.rdoUpdateProxyManual.Checked;
                this.lblUpdateProxyManualPort.Enabled = this.rdoUpdateProxyManual.Checked;
                this.numUpdateProxyPort.Enabled = this.rdoUpdateProxyManual.Checked;
                this.pnlUpdateProxyManualType.Enabled = this.rdoUpdateProxyManual.Checked;
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "rdoUpdateProxyManual_CheckedChanged");
            }
        }

        private void rdoUpdateProxyURL_CheckedChanged(object sender, EventArgs e) {
            try {
                this.txtUpdateProxyURL.Enabled = this.rdoUpdateProxyURL.Checked;
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "rdoUpdateProxyURL_CheckedChanged");
            }
        }

        /// <summary>
        /// The button is disabled while the check runs and re-enabled in finally even if it throws.
        /// The await resumes on the UI thread, so setting Enabled there is allowed.
        /// </summary>
        private async void btnUpdates_Click(object sender, EventArgs e) {
            try {
                btnUpdates.Enabled = false;
                await btnUpdates_Click_Handler();

            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "GlobalSettingsForm.btnUpdates_Click");
            } finally {
                btnUpdates.Enabled = true;
            }
        }
        /// <summary>
        /// An empty result is split by UpdateCheck.UpdateStatus: 0 shows the communication-problem
        /// message, and any other value shows the up-to-date message. Non-empty text is shown as it
        /// is.
        /// </summary>
        private static async Task btnUpdates_Click_Handler() {

            string releaseText = await UpdateCheck.GetNewVersionText(false);
            if (string.IsNullOrEmpty(releaseText)) {

                if (UpdateCheck.UpdateStatus == 0) {
                    Common.ShowInfoMessageBox(
                        "There has been a problem communicating with the update server.  Please try again later.");
                } else {
                    Common.ShowInfoMessageBox("WelraVex is up to date");
                }
            } else {
                Common.ShowInfoMessageBox(releaseText);
            }

        }

        /// <summary>
        /// Returns true only when the user picks OK; Cancel is the default button, so pressing
        /// Enter cancels.
        /// </summary>
        private bool ConfirmValue(string message) {
            return System.Windows.Forms.MessageBox.Show(message, "Confirm value",
                       System.Windows.Forms.MessageBoxButtons.OKCancel,
                       System.Windows.Forms.MessageBoxIcon.Question,
                       System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.OK;
        }

        /// <summary>
        /// The proxy group is usable only while the enable box is checked.
        /// </summary>
        private void chkSubversionProxyEnable_CheckedChanged(object sender, EventArgs e) {
            try {
                this.grpSubversionProxy.Enabled = this.chkSubversionProxyEnable.Checked;
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "chkSubversionProxyEnable_CheckedChanged");
            }
        }

        /// <summary>
        /// Opens the per-user servers file under the roaming application data folder in Notepad. If
        /// the file is missing, a warning is shown and nothing is created.
        /// </summary>
        private void btnSubversionProxySettingsFileEdit_Click(object sender, EventArgs e) {
            try {
                string subversionProxySettingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Subversion\servers"
                );
                if (!File.Exists(subversionProxySettingsPath)) {
                    Common.ShowWarningMessageBox("Subversion servers file does not exist");
                    return;
                }
                Process.Start("notepad.exe", subversionProxySettingsPath);
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "btnSubversionProxySettingsFileEdit_Click");
            }
        }

        /// <summary>
        /// Selects all the text on entry so that typing replaces the whole port.
        /// </summary>
        private void numSubversionProxyServerPort_Enter(object sender, EventArgs e) {
            try {
                this.numSubversionProxyServerPort.Select(0, this.numSubversionProxyServerPort.Text.Length);
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "numSubversionProxyServerPort_Enter");
            }
        }

        /// <summary>
        /// Same select-all on entry for the timeout box.
        /// </summary>
        private void numSubversionProxyServerTimeout_Enter(object sender, EventArgs e) {
            try {
                numSubversionProxyServerTimeout.Select(0, numSubversionProxyServerTimeout.Text.Length);
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "numSubversionProxyServerTimeout_Enter");
            }
        }

        /// <summary>
        /// The git proxy fields are usable only while the enable box is checked.
        /// </summary>
        private void chkGitProxyEnable_CheckedChanged(object sender, EventArgs e) {
            try {
                this.grpGitProxySettings.Enabled = this.chkGitProxyEnable.Checked;
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "chkGitProxyEnable_CheckedChanged");
            }
        }

        /// <summary>
        /// Reselects the whole port text after each value change, including changes made by
        /// LoadSettings.
        /// </summary>
        private void numGitProxyPort_ValueChanged(object sender, EventArgs e) {
            try {
                this.numGitProxyPort.Select(0, this.numGitProxyPort.Text.Length);
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "numGitProxyPort_ValueChanged");
            }
        }

        /// <summary>
        /// On OK the chosen file fills the path box, and InitialDirectory is cleared so later
        /// openings are not forced back to the folder set in the Load handler. The merge button
        /// uses the same dialog.
        /// </summary>
        private void btnDiffBrowse_Click(object sender, EventArgs e) {
            try {
                if (this.dlgBrowse.ShowDialog() == DialogResult.OK) {
                    this.txtDiff.Text = this.dlgBrowse.FileName;
                    this.dlgBrowse.InitialDirectory = null;
                }
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "btnDiffBrowse_Click");
            }
        }

        private void btnMergeBrowse_Click(object sender, EventArgs e) {
            try {
                if (this.dlgBrowse.ShowDialog() == DialogResult.OK) {
                    this.txtMerge.Text = this.dlgBrowse.FileName;
                    this.dlgBrowse.InitialDirectory = null;
                }
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "btnMergeBrowse_Click");
            }
        }

        /// <summary>
        /// Opens the documentation page for ignore patterns through the shell and traces the click.
        /// </summary>
        private void lnkIgnoreDocs_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            try {
                Process.Start("https://www.product-docs.example/help/documentation/global-settings/global-ignore-patterns/");
                ApplicationLog.Trace("SettingsDocumentationLink", "GitIgnore");
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "lnkIgnoreDocs_LinkClicked");
            }
        }

        /// <summary>
        /// Created first in the constructor and started only after the controls exist.
        /// </summary>
        private Notification _notification;

        /// <summary>
        /// Traces every close together with its CloseReason, whether the user pressed OK, Cancel or
        /// Escape.
        /// </summary>
        private void GlobalSettingsForm_FormClosing(object sender, FormClosingEventArgs e) {
            ApplicationLog.Trace("DialogClose", LogPropertyBag.Create(("Dialog", "GlobalSettingsForm"), ("Reason", e.CloseReason)));
        }

        /// <summary>
        /// EnsureConfigured runs first; when OpenLogDirectory returns false, the user is told the
        /// log folder does not exist yet.
        /// </summary>
        private void btnOpenLogs_Click(object sender, EventArgs e) {
            try {
                WelraVexLog.EnsureConfigured();
                if (!WelraVexLog.OpenLogDirectory()) {
                    Common.ShowInfoMessageBox("Log folder has not been created yet.");
                }
            } catch (Exception ex) {
                ExceptionHandler.Log(ex, "btnOpenLogs_Click", null, false);
            }
        }

        /// <summary>
        /// When the internal viewer is chosen, the external path, browse button, args and their
        /// labels are disabled. The Load handler also calls this directly with a null sender.
        /// </summary>
        private void chkDiffInternal_CheckedChanged(object sender, EventArgs e) {
            txtDiff.Enabled = !chkDiffInternal.Checked;
            btnDiffBrowse.Enabled = !chkDiffInternal.Checked;
            cmbDiffArgs.Enabled = !chkDiffInternal.Checked;
            lblDiffArgs.Enabled = !chkDiffInternal.Checked;
            lblDiffPath.Enabled = !chkDiffInternal.Checked;
            lblDiffHelp.Enabled = !chkDiffInternal.Checked;
        }
    }
}
