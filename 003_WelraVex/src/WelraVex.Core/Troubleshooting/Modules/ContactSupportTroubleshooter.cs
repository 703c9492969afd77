/*
 * Offers one "Contact Support" suggestion for any troubleshooting state that carries an error
 * message. IsSupported checks for a non-empty ErrorMessage. Execute wraps the suggestion in an
 * already-completed task. Clicking the option logs a trace, then OpenWebContactForm builds a query
 * string from the configured contact email and the URI-escaped error text, adds tracking
 * parameters and opens the result through Process.Start.
 */
using System;
using WelraVex.Extensions;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;

namespace WelraVex.Troubleshooting
{
    internal class ContactSupportTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public System.Threading.Tasks.Task<TroubleshootingResolution> Execute(State input,
            System.Threading.CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.FromResult(
                TroubleshootingExtensions.Report(Resolution.Suggestion,
                    new TroubleshootingResolution.Option(
                        "Contact Support",
                        () =>
                        {
                            Logging.ApplicationLog.Trace("TsContactSupportClick");
                            OpenWebContactForm(input.ErrorMessage);
                            return System.Windows.Forms.DialogResult.None;

                        })));
        }

        public static void OpenWebContactForm(string errorMessage)
        {
            string name = null;
            // The email parameter is added only when the setting is non-empty, and it ends with
            // '&' so the message parameter can follow it.
            var email = Settings.CurrentSettings.ContactEmail;
            var txt = "https://www.dbtracker.example/support/?";
            if (!string.IsNullOrEmpty(name) && name != "Unregistered" && name != "Trial user" &&
                name != "Free user")
                txt += $"3name={Uri.EscapeDataString(name)}&";
            if (!string.IsNullOrEmpty(email))
                txt += $"3email={Uri.EscapeDataString(email)}&";
            // The message goes last, with no trailing '&'. %0a and %20 are an already-encoded
            // newline and space, so an error "x y" ends the URL as %0aError%20message:%0ax%20y.
            txt += $"3message=%0aError%20message:%0a{Uri.EscapeDataString(errorMessage)}";
            System.Diagnostics.Process.Start(txt.AppendGaTracking("ErrorDialog", "ContactSupport"));
        }

        public bool IsSupported(State input)
        {
            return !string.IsNullOrEmpty(input.ErrorMessage);
        }
    }
}
