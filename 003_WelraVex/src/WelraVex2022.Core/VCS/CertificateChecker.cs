/*
 * Decides whether to accept a server certificate that failed normal TLS validation, for both
 * LibGit2Sharp connections and .NET HTTPS validation callbacks. Each entry point accepts at once
 * when validation passed. Otherwise it looks up the (host, fingerprint) pair in an in-memory
 * session set and then in the persisted settings. If neither holds the pair, it asks the user
 * through a task dialog or, failing that, a message box. Accepting for the session adds the pair
 * to the static set, accepting permanently adds it to Settings.CurrentSettings and saves, and
 * declining throws CertificateRejectedException. Both paths format fingerprints as uppercase
 * colon-separated hex, so their stored keys are comparable.
 */
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WelraVex.Logging;

namespace WelraVex.VCS
{
    internal static class CertificateChecker
    {
        /// <summary>
        /// The user's answer from the prompt; Unaccepted also covers Cancel and any other button or
        /// dialog result.
        /// </summary>
        private enum Accept_Type
        {
            Unaccepted,
            Session,
            Permanently
        }

        /// <summary>
        /// Pairs of (host, fingerprint) accepted for this session only. The set is static, so it
        /// lasts for the process lifetime and is never written to settings. Tuple equality means
        /// the same fingerprint seen on a different host is not trusted.
        /// </summary>
        private static readonly HashSet<(string, string)> _trustedForThisSession = new HashSet<(string, string)>();

        /// <summary>
        /// Reads git's http.sslVerify setting. When the setting is absent, the null result falls
        /// back to true, so verification stays on by default.
        /// </summary>
        private static bool VerifyServerCertificate => LibGit2SharpRepo.GetSetting<bool>("http.sslVerify")?.Value ?? true;

        /// <summary>
        /// Handler given to LibGit2Sharp, where returning true lets the connection proceed. The
        /// checks run cheapest first: the library's own verdict, the sslVerify opt-out, the stored
        /// trust lists, and only then a modal prompt.
        /// </summary>
        public static readonly CertificateCheckHandler LibGit2SharpHandler = (cert, valid, host) =>
        {
            if (valid) { return true; }

            // With http.sslVerify set to false, every invalid certificate is accepted and only a
            // warning is logged.
            if (!VerifyServerCertificate)
            {
                ApplicationLog.Warn("CertNoVerify");
                return true;
            }

            if (cert is null)
            { throw new ArgumentNullException("cert", "Certificate is null"); }

            // GetFingerprint returns null for a non-X509 certificate, and IsTrustedCert treats a
            // null fingerprint as untrusted, so such certificates always reach the prompt.
            if (IsTrustedCert(host, cert.GetFingerprint()))
            {
                ApplicationLog.Debug("CertTrusted", BuildCertificateProperties(host, cert.GetFingerprint()));
                return true;
            }

            // A Session or Permanently answer returns true even when the fingerprint is null and
            // nothing gets stored, so the same certificate is prompted for again on the next
            // connection.
            switch (PromptForAcceptance(cert, host))
            {
                case Accept_Type.Session:
                    ApplicationLog.Info("CertTrustSession", BuildCertificateProperties(host, cert.GetFingerprint()));
                    TrustCertForThisSession(host, cert.GetFingerprint());
                    return true;

                case Accept_Type.Permanently:
                    ApplicationLog.Info("CertTrustPermanently", BuildCertificateProperties(host, cert.GetFingerprint()));
                    TrustCertPermanently(host, cert.GetFingerprint());
                    return true;

                default:
                    ApplicationLog.Debug("CertTrustCancel", BuildCertificateProperties(host, cert.GetFingerprint()));
                    // Cancel surfaces as this exception rather than as a false return, so every
                    // path that completes normally returns true.
                    throw new CertificateRejectedException();
            }
        };

        /// <summary>
        /// Extension used on LibGit2Sharp certificates; it logs and returns null for non-X509 input
        /// or an empty hash string.
        /// </summary>
        private static string GetFingerprint(this Certificate cert)
        {
            if (!(cert is CertificateX509 x509))
            {
                ExceptionHandler.Log(new Exception("Server certificate not x509"), "GetFingerprint");
                return null;
            }

            var fingerprint = x509.Certificate.GetCertHashString();
            if (string.IsNullOrEmpty(fingerprint))
            {
                ExceptionHandler.Log(new Exception("Server certificate fingerprint null"), "GetFingerprint");
                return null;
            }

            // Inserts a colon after each two-character pair except the last, so the hash "ab12cd"
            // becomes "AB:12:CD". This is the key format stored in both trust lists.
            return Regex.Replace(fingerprint.ToUpper(), ".{2}(?!$)", "$0:");
        }

        /// <summary>
        /// Builds the multi-line prompt text with CRLF between lines. Each field falls back on its
        /// own: hostname to the requested host, issuer to the raw Issuer string, and the dates and
        /// fingerprint to "unknown".
        /// </summary>
        private static string GetDescription(this Certificate cert, string host)
        {
            var nativeCert = (cert as CertificateX509)?.Certificate;
            // The X509Certificate2 wrapper is needed for GetNameInfo and is disposed once the
            // string is built. A non-X509 certificate leaves it null, which the using statement
            // accepts.
            using (var cert2 = nativeCert != null ? new X509Certificate2(nativeCert) : null)
                return "Hostname: " + (cert2?.GetNameInfo(X509NameType.DnsName, false) ?? host) + "\r\nIssuer: " + (cert2?.GetNameInfo(X509NameType.SimpleName, true) ?? nativeCert?.Issuer ?? "unknown") + "\r\nCreated: " + (nativeCert?.GetEffectiveDateString() ?? "unknown") + "\r\nExpires: " + (nativeCert?.GetExpirationDateString() ?? "unknown") + "\r\nFingerprint: " + (cert?.GetFingerprint() ?? "unknown");
        }

        /// <summary>
        /// On .NET Framework, this lets the catch below also handle corrupted-state exceptions such
        /// as access violations raised while the native task dialog runs.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static Accept_Type PromptForAcceptance(Certificate cert, string host)
        {
            // Fallback prompt: Yes means permanent, No means this session, and the default button
            // is Cancel, so pressing Enter declines.
            Accept_Type ShowNonTaskDialog(Certificate h, string i)
            {
                switch (MessageBox.Show("The server certificate did not pass validation:" + Environment.NewLine + GetDescription(h, i) + Environment.NewLine + Environment.NewLine + "Do you want to trust this certificate?  Click Yes to trust this certificate permanently, No to accept the certificate for this session only, or Cancel to cancel the operation.", "Certificate validation failed", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button3))
                {
                    case DialogResult.Yes:
                        return Accept_Type.Permanently;
                    case DialogResult.No:
                        return Accept_Type.Session;
                }

                return Accept_Type.Unaccepted;
            }

            // Task dialogs need OS support; without it, a debug entry is logged and the message
            // box is shown instead.
            if (TaskDialog.OSSupportsTaskDialogs)
            {
                var taskDialog = new TaskDialog
                {
                    ButtonStyle = TaskDialogButtonStyle.CommandLinks,
                    MainIcon = TaskDialogIcon.Warning,
                    MainInstruction = "The server certificate did not pass validation",
                    WindowTitle = "Certificate validation failed",
                    Content = GetDescription(cert, host)
                };
                // The permanent-accept button is this dialog's default, unlike the message box,
                // whose default is Cancel.
                var btnAccept = new TaskDialogButton(ButtonType.Custom)
                {
                    Text = "Accept this certificate permanently",
                    Default = true
                };
                var btnSession = new TaskDialogButton(ButtonType.Custom)
                {
                    Text = "Accept this certificate for this session only",
                    Default = false
                };
                var btnReject = new TaskDialogButton(ButtonType.Cancel) { Default = false };
                taskDialog.Buttons.Add(btnAccept);
                taskDialog.Buttons.Add(btnSession);
                taskDialog.Buttons.Add(btnReject);
                try
                {
                    var button = taskDialog.ShowDialog();
                    // Buttons are compared by reference, and any result that is not one of the two
                    // accept buttons counts as a rejection.
                    if (button == btnReject) { return Accept_Type.Unaccepted; }
                    else if (button == btnSession) { return Accept_Type.Session; }
                    else if (button == btnAccept) { return Accept_Type.Permanently; }
                    else { return Accept_Type.Unaccepted; }
                }
                catch (Exception ex)
                {
                    // If showing the task dialog throws, the error is logged and the user is asked
                    // again through the message box, rather than being treated as having declined.
                    ExceptionHandler.Log(ex, "CertificateChecker.PromptForAcceptance.ShowDialog");
                    return ShowNonTaskDialog(cert, host);
                }
            }

            ApplicationLog.Debug("CertTaskDialogNotSupported");
            return ShowNonTaskDialog(cert, host);
        }

        /// <summary>
        /// A null fingerprint only raises a warning and stores nothing, so IsTrustedCert keeps
        /// reporting the certificate as untrusted.
        /// </summary>
        internal static void TrustCertForThisSession(string host, string fingerprint)
        {
            if (fingerprint is null)
            {
                ExceptionHandler.Warn(new Exception("Unable to locate certificate fingerprint"), "CertFingerprintNull", null, true);
                return;
            }

            // HashSet.Add leaves the set unchanged when the pair is already present.
            _trustedForThisSession.Add((host, fingerprint));
        }

        /// <summary>
        /// Adds the pair to the persisted settings and saves them at once; Settings.Save runs only
        /// when the set actually changed.
        /// </summary>
        internal static void TrustCertPermanently(string host, string fingerprint)
        {
            if (fingerprint is null)
            {
                ExceptionHandler.Warn(new Exception("Unable to locate certificate fingerprint"), "CertFingerprintNull", null, true);
                return;
            }

            // Creates the set on first use, so settings loaded without any trusted certificates
            // still work.
            if (Settings.CurrentSettings.TrustedCertificates is null)
            { Settings.CurrentSettings.TrustedCertificates = new HashSet<(string, string)>(); }
            // A duplicate is logged and returns before saving.
            if (Settings.CurrentSettings.TrustedCertificates.Contains((host, fingerprint)))
            {
                ExceptionHandler.Log(new Exception("Server certificate already trusted"), "TrustCertPermanently");
                return;
            }

            Settings.CurrentSettings.TrustedCertificates.Add((host, fingerprint));
            Settings.Save();
        }

        /// <summary>
        /// Checks the session set before the saved settings. A null host or fingerprint never
        /// matches, and missing saved settings are treated as an empty set.
        /// </summary>
        internal static bool IsTrustedCert(string host, string fingerprint)
        {
            if (host is null || fingerprint is null) { return false; }
            if (_trustedForThisSession.Contains((host, fingerprint)))
                return true;
            if ((Settings.CurrentSettings.TrustedCertificates ?? new HashSet<(string, string)>()).Contains((host, fingerprint)))
                return true;
            return false;
        }

        internal static bool ValidateVssServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Only SslPolicyErrors.None is accepted straight away. Any policy error, such as a
            // name mismatch or an untrusted chain, leads to the trust lookup and the prompt.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None) { return true; }

            if (certificate is null)
                throw new ArgumentNullException(nameof(certificate), "Certificate is null");

            // Converting to X509Certificate2 gives the overloads below access to name info. The
            // fingerprint format matches the LibGit2Sharp path, so a pair trusted through one path
            // is also trusted through the other.
            X509Certificate2 cert = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
            // The host comes from the request when it is available, so the trust key is the host
            // that was asked for rather than the name in the certificate.
            string host = GetHostFromSender(sender, cert);
            string fingerprint = GetFingerprint(cert);

            if (IsTrustedCert(host, fingerprint))
            {
                ApplicationLog.Debug("CertTrusted", BuildCertificateProperties(host, fingerprint));
                return true;
            }

            // Same outcomes as the LibGit2Sharp handler: session and permanent acceptance return
            // true, and anything else throws CertificateRejectedException.
            switch (PromptForAcceptance(cert, host))
            {
                case Accept_Type.Session:
                    ApplicationLog.Info("CertTrustSession", BuildCertificateProperties(host, fingerprint));
                    TrustCertForThisSession(host, fingerprint);
                    return true;
                case Accept_Type.Permanently:
                    ApplicationLog.Info("CertTrustPermanently", BuildCertificateProperties(host, fingerprint));
                    TrustCertPermanently(host, fingerprint);
                    return true;
                default:
                    ApplicationLog.Debug("CertTrustCancel", BuildCertificateProperties(host, fingerprint));
                    throw new CertificateRejectedException();
            }
        }

        /// <summary>
        /// HttpWebRequest is tested before the general WebRequest case so that its Address can
        /// serve as a second fallback. Any exception while reading the request is logged, and the
        /// certificate's DNS name is used instead. If that is missing too, the host becomes
        /// "unknown", and trust entries are then stored under that name.
        /// </summary>
        private static string GetHostFromSender(object sender, X509Certificate2 cert)
        {
            try
            {
                if (sender is HttpRequestMessage request)
                {
                    return request.RequestUri?.Host ?? GetCertificateDnsName(cert) ?? "unknown";
                }

                if (sender is System.Net.HttpWebRequest webRequest)
                {
                    return webRequest.RequestUri?.Host
                           ?? webRequest.Address?.Host
                           ?? GetCertificateDnsName(cert)
                           ?? "unknown";
                }

                if (sender is System.Net.WebRequest genericRequest)
                {
                    return genericRequest.RequestUri?.Host ?? GetCertificateDnsName(cert) ?? "unknown";
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "GetHostFromSender");
            }

            return GetCertificateDnsName(cert) ?? "unknown";
        }

        /// <summary>
        /// Returns null rather than an empty string, so the callers' ?? chains move on to their
        /// next fallback. Lookup errors are logged and also yield null.
        /// </summary>
        private static string GetCertificateDnsName(X509Certificate2 cert)
        {
            try
            {
                var name = cert?.GetNameInfo(X509NameType.DnsName, false);
                if (!string.IsNullOrEmpty(name)) { return name; }
            }
            catch(Exception ex)
            {
                ExceptionHandler.Log(ex, "GetCertificateDnsName");
            }

            return null;
        }

        /// <summary>
        /// Uses the same formatting as the LibGit2Sharp extension; a null certificate or an empty
        /// hash gives null.
        /// </summary>
        private static string GetFingerprint(X509Certificate2 cert)
        {
            var fingerprint = cert?.GetCertHashString();
            if (string.IsNullOrEmpty(fingerprint))
            {
                ExceptionHandler.Log(new Exception("Server certificate fingerprint null"), "GetFingerprint");
                return null;
            }

            return Regex.Replace(fingerprint.ToUpper(), ".{2}(?!$)", "$0:");
        }

        /// <summary>
        /// Has the same fields as the other description, but separated by bare newlines. The true
        /// argument in the issuer lookup makes GetNameInfo read the issuer's simple name rather
        /// than the subject's.
        /// </summary>
        private static string GetDescription(X509Certificate2 cert, string host)
        {
            string certHost = cert?.GetNameInfo(X509NameType.DnsName, false) ?? host;
            string issuer = cert?.GetNameInfo(X509NameType.SimpleName, true) ?? cert?.Issuer ?? "unknown";
            string created = cert?.GetEffectiveDateString() ?? "unknown";
            string expires = cert?.GetExpirationDateString() ?? "unknown";
            string fingerprint = GetFingerprint(cert) ?? "unknown";

            return "Hostname: " + certHost +
                   "\nIssuer: " + issuer +
                   "\nCreated: " + created +
                   "\nExpires: " + expires +
                   "\nFingerprint: " + fingerprint;
        }

        /// <summary>
        /// Same prompt as the LibGit2Sharp overload, with the same buttons and defaults. It falls
        /// back to a message box when task dialogs are unsupported or showing one throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static Accept_Type PromptForAcceptance(X509Certificate2 cert, string host)
        {
            Accept_Type ShowNonTaskDialog(X509Certificate2 h, string i)
            {
                switch (MessageBox.Show(
                    "The server certificate did not pass validation:" + Environment.NewLine +
                    GetDescription(h, i) + Environment.NewLine + Environment.NewLine +
                    "Do you want to trust this certificate?  Click Yes to trust this certificate permanently, No to accept the certificate for this session only, or Cancel to cancel the operation.",
                    "Certificate validation failed", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button3))
                {
                    case DialogResult.Yes:
                        return Accept_Type.Permanently;
                    case DialogResult.No:
                        return Accept_Type.Session;
                    default:
                        return Accept_Type.Unaccepted;
                }
            }

            if (TaskDialog.OSSupportsTaskDialogs)
            {
                var taskDialog = new TaskDialog
                {
                    ButtonStyle = TaskDialogButtonStyle.CommandLinks,
                    MainIcon = TaskDialogIcon.Warning,
                    MainInstruction = "The server certificate did not pass validation",
                    WindowTitle = "Certificate validation failed",
                    Content = GetDescription(cert, host)
                };
                var btnAccept = new TaskDialogButton(ButtonType.Custom)
                {
                    Text = "Accept this certificate permanently",
                    Default = true
                };
                var btnSession = new TaskDialogButton(ButtonType.Custom)
                {
                    Text = "Accept this certificate for this session only",
                    Default = false
                };
                var btnReject = new TaskDialogButton(ButtonType.Cancel)
                { Default = false };

                taskDialog.Buttons.Add(btnAccept);
                taskDialog.Buttons.Add(btnSession);
                taskDialog.Buttons.Add(btnReject);

                try
                {
                    var button = taskDialog.ShowDialog();
                    if (button == btnReject) { return Accept_Type.Unaccepted; }
                    if (button == btnSession) { return Accept_Type.Session; }
                    if (button == btnAccept) { return Accept_Type.Permanently; }
                    return Accept_Type.Unaccepted;
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "CertificateChecker.PromptForAcceptance.ShowDialog");
                    return ShowNonTaskDialog(cert, host);
                }
            }

            ApplicationLog.Debug("CertTaskDialogNotSupported");
            return ShowNonTaskDialog(cert, host);
        }

        /// <summary>
        /// Logs hex hash codes of the host and fingerprint instead of their text. A blank host and
        /// a null fingerprint are recorded as null.
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, string> BuildCertificateProperties(string host, string fingerprint)
        {
            return LogPropertyBag.Create(
                ("Host", string.IsNullOrWhiteSpace(host) ? null : host.GetHashCode().ToString("x")),
                ("Fingerprint", fingerprint?.GetHashCode().ToString("x")));
        }
    }
}
