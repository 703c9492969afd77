/*
 * Shows a modal feedback dialog that collects a message and an optional reply email, then posts
 * them as JSON to a contact endpoint, opening a web contact page in the browser if that post
 * fails. Static factory methods choose the purpose, title, prompt and placeholder, and the
 * constructor binds the controls to a ContactFormModel, which is also serialized as the request
 * body. Send validates every child control, runs ContactFormModel.Send behind a progress dialog
 * and closes with OK on success. Closing any other way marks the model as cancelled and still
 * posts a non-empty draft in the background, without the browser fallback. Both paths store a
 * valid email in settings for the next time.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Licensing;
using WelraVex.Utils;
using Newtonsoft.Json;
using System.Security.Policy;
using Newtonsoft.Json.Converters;
using System.Net.Http;
using System.Net.Mail;
using System.Diagnostics;

namespace WelraVex.Forms
{
    // https://docs.microsoft.com/en-us/dotnet/framework/winforms/controls/how-to-resize-the-windows-forms-textbox-control-to-fit-its-contents
    public partial class ContactForm : Form
    {
        /// <summary>
        /// Events that may open the dialog on their own through PromptConditionally; the member
        /// name becomes part of the logged source.
        /// </summary>
        internal enum Trigger
        {
            CancelConnectionSetup = 0,
            CloseTour = 1,
        }

        private readonly ContactFormModel _model;

        /// <summary>
        /// Static, so it is shared by all instances for the life of the process and limits
        /// automatic prompts to one per session.
        /// </summary>
        private static bool _promptedThisSession;

        /// <summary>
        /// Returns true only when a dialog was actually shown; once one has been shown, every later
        /// call returns false at once.
        /// </summary>
        internal static bool PromptConditionally(Trigger trigger)
        {
            if (_promptedThisSession)
                return false;

            // For example, Trigger.CloseTour gives the source "Auto_CloseTour".
            var action = $"Auto_{trigger}";
            ContactForm form = null;

            switch (trigger)
            {
                case Trigger.CancelConnectionSetup:
                    form = LookingForSomething(action);
                    break;
                case Trigger.CloseTour:
                    form = LookingForSomething(action);
                    break;
            }
            // The flag is set only when a form was built, so a trigger without a matching case
            // leaves the one prompt per session unused.
            if (form != null)
            {
                _promptedThisSession = true;
                form?.ShowDialog();
                return true;
            }
            return false;
        }

        internal static ContactForm WriteReview(string source)
        {
            return new ContactForm(source, Purpose.Review, "Write a review", "What do you like about WelraVex?", "WelraVex is great because...");
        }


        internal static ContactForm HavingTrouble(string source)
        {
            return new ContactForm(source, Purpose.Help, "Ask for help", "Having trouble?", "It doesn't seem to want to...");
        }
        internal static ContactForm LookingForSomething(string source)
        {
            return new ContactForm(source, Purpose.Help, "Ask the developer", "Looking for something?", "Where do I find...");
        }

        internal static ContactForm ExtendedTrial(string source)
        {
            return new ContactForm(source, Purpose.ExtendedTrial, "Request trial extension", "Happy to send you an extended trial key! Could you tell me a bit about what you're working on?", "See, I have this database...");
        }

        /// <summary>
        /// The rating appears in both the title and the prompt; for example, rating 4 gives a title
        /// ending "rating 4/5". The source is always "PostRating".
        /// </summary>
        internal static ContactForm PostRating(string question, int rating)
        {
            string title = $"WelraVex rating {rating}/5";
            return new ContactForm("PostRating", Purpose.PostRating, title, $"Thank you!  Please tell me more.  Why did you choose {rating}?", "It's because...");
        }

        /// <summary>
        /// The old address is placed in the prompt text so the user can see which contact they are
        /// replacing.
        /// </summary>
        internal static ContactForm UpdateBillingContact(string source, string oldEmail)
        {
            return new ContactForm(source,
                Purpose.RenewalContact,
                "Update renewal contact",
                "If " + oldEmail + " has left or changed roles, let me know so license keys and renewal notices don't land in a dead inbox. Enter the corrected email below:",
                "Jane Doe - jane@company.com");
        }
        /// <summary>
        /// Default entry used from the menu, with the Frown purpose and a fixed set of texts.
        /// </summary>
        public ContactForm() : this("Menu", Purpose.Frown, "Yell at the developer", "Go ahead, I can take it", "WelraVex is terrible because...")
        {

        }

        /// <summary>
        /// InitializeComponent must run first, because every later step reads or changes the
        /// controls it creates.
        /// </summary>
        internal ContactForm(string source, Purpose purpose, string title, string prompt, string placeholder)
        {
            InitializeComponent();
            DarkExtension.ApplyTheme(this);
            _model = new ContactFormModel(title, prompt, purpose, source);
            this.Text = title;
            this.lblPrompt.Text = prompt;
            // Measures the prompt wrapped to the label's current width, plus 2 pixels of slack.
            // For example, if the label is 16 high and the measured height is 30, the desired
            // height is 32 and the difference is 16.
            var lblHeightDesired = TextRenderer.MeasureText(prompt, this.lblPrompt.Font, new Size(this.lblPrompt.Width, int.MaxValue), TextFormatFlags.WordBreak).Height + 2;
            var lblDiff = lblHeightDesired - this.lblPrompt.Height;
            // The dialog only grows and never shrinks. With a difference of 16, the client height
            // goes from 268 to 284 and the message box moves down 16 pixels at the same size, so
            // it no longer overlaps the taller label.
            if (lblDiff > 0)
            {
                var rect = txtMessage.Bounds;
                this.lblPrompt.Height = lblHeightDesired; // don't change label text control width b/c it is used for W.T.H. text sizing
                this.ClientSize = new Size(ClientSize.Width, ClientSize.Height + lblDiff);
                txtMessage.SetBounds(rect.X, rect.Y + lblDiff, rect.Width, rect.Height);
            }
            // Overrides the designer setting for the message box only, so its hint stays visible
            // while the user is typing in it.
            this.txtMessage.ShowPlaceholderWhileFocused = true;
            this.txtMessage.Placeholder = placeholder;

            this.txtEmail.Placeholder = "name@example.com";
            // A saved address from an earlier session pre-fills the box; the null-coalesce keeps
            // Email non-null.
            _model.Email = Settings.CurrentSettings.ContactEmail ?? "";
            if (!string.IsNullOrWhiteSpace(_model.Email)) {
                this.chkEmail.Checked = true;
            }
            // OnPropertyChanged writes IncludeEmail as soon as the box is toggled, not on
            // validation, so the Enabled binding below updates right away.
            this.chkEmail.DataBindings.Add("Checked", _model, "IncludeEmail", false, DataSourceUpdateMode.OnPropertyChanged);
            this.txtEmail.DataBindings.Add("Text", _model, nameof(_model.Email));
            // One-way from the model (Never writes back), so the email box is enabled or disabled
            // to follow the checkbox through IncludeEmail.
            this.txtEmail.DataBindings.Add("Enabled", _model, nameof(_model.IncludeEmail), false, DataSourceUpdateMode.Never);
            this.txtEmail.Validating += ValidateEmailAddress;
            // This uses the default update mode, so Message is written only when the box
            // validates. It can still be null at closing time, and FormClosing handles that case.
            this.txtMessage.DataBindings.Add("Text", _model, nameof(_model.Message));
            this.txtMessage.Validating += ValidateTextboxNotEmpty;
            // Makes any close that is not an explicit successful send count as a cancel.
            DialogResult = DialogResult.Cancel;
            ApplicationLog.Trace("ContactOpen", LogPropertyFactory.ContactForm(_model));
        }

        private void ContactForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Only a successful send sets OK; every other close, including Escape and the
                // title-bar button, goes through this cancel path.
                if (DialogResult != DialogResult.OK)
                {
                    DialogResult = DialogResult.Cancel;
                    _model.Action = FormAction.Cancel;
                    // Reads the raw text when the binding never pushed it, for example when the
                    // user typed and then closed without leaving the box.
                    if (_model.Message == null)
                        _model.Message = txtMessage.Text;
                    if (!string.IsNullOrEmpty(_model.Message))
                    {
                        // Sends without the browser fallback and without awaiting, so closing the
                        // dialog never opens a browser page or waits on the network.
                        _model.Send(false).FireAndForget(nameof(ContactForm_FormClosing), false, true, false);
                    }
                    ApplicationLog.Trace("ContactCancel", LogPropertyFactory.ContactForm(_model));
                }
                // Runs on both the OK and the cancel path. Exceptions are logged, so the form
                // still closes.
                SaveEmailAddress();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ContactForm_FormClosing));
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes through the normal FormClosing path, so it is recorded as a cancel.
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }


        private void ValidateTextboxNotEmpty(object sender, CancelEventArgs e)
        {
            var box = (TextBox)sender;
            if (string.IsNullOrEmpty(box.Text))
            {
                e.Cancel = true;
                // A negative padding pulls the error icon inside the right edge of the box.
                errorProvider1.SetIconPadding(box, -20);
                errorProvider1.SetError(box, "Please type something");
            }
            else
            {
                // An empty string clears any error shown earlier.
                errorProvider1.SetError(box, "");
            }
        }

        private void ValidateEmailAddress(object sender, CancelEventArgs e)
        {
            try
            {
                var box = (TextBox)sender;
                // The address is required only while the checkbox is ticked; unticked, any text
                // passes.
                if (chkEmail.Checked && !IsValidEmailAddress(txtEmail.Text))
                {
                    e.Cancel = true;
                    errorProvider1.SetIconPadding(box, -20);
                    errorProvider1.SetError(box, "Please enter a valid email address");
                }
                else
                {
                    errorProvider1.SetError(box, "");
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(ValidateEmailAddress));
            }
        }

        /// <summary>
        /// The button is disabled during the send so a double click cannot post twice; the finally
        /// block turns it back on and resets Action.
        /// </summary>
        private async void btnSend_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationLog.Debug("ContactSendStart");
                ((Control)sender).Enabled = false;
                // ValidateChildren raises Validating on every child, and the first error text
                // found is shown to the user.
                if (!ValidateChildren())
                {
                    var error = errorProvider1.GetErrors().FirstOrDefault();
                    if (error != null)
                    {
                        Common.ShowWarningMessageBox(error);
                        ApplicationLog.Warn("ContactSendFail", LogPropertyFactory.ContactForm(_model, error));
                        return;
                    }
                }
                _model.Action = FormAction.Send;

                // Started before the progress dialog, so the dialog can wait on the running task.
                Task<Envelope<Method>> sendTask = _model.Send();

                // ConfigureAwait(true) keeps the code after it on the UI thread, which the message
                // boxes and Close need. The second await only reads the result of a task that has
                // already finished.
                await new ProgressBarForm().ShowDialogWhileWaitingFor(sendTask, this).ConfigureAwait(true);
                var response = await sendTask.ConfigureAwait(true);

                if (!response.IsSuccessful)
                {
                    ApplicationLog.Warn("ContactSendFail", LogPropertyFactory.ContactForm(_model, response.Error));
                    Common.ShowErrorMessageBox(response.Error);
                    return;
                }
                ApplicationLog.Debug("ContactSendSuccess", LogPropertyFactory.ContactForm(_model, response.Result.ToString()));
                // A browser fallback (Method.Browser) has already opened a web page, so the
                // confirmation box is shown only for a direct API delivery.
                if (response.Result == Method.ApiCall)
                {
                    var confMessage = "Message received.";
                    if (chkEmail.Checked)
                        confMessage += "  I'll review and get back to you within 1-2 business days.";
                    confMessage += "  Thank you!";
                    Common.ShowInfoMessageBox(confMessage);
                }
                // Setting OK before Close makes FormClosing skip the cancel path and only save the
                // email.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(btnSend_Click));
            }
            finally
            {
                ((Control)sender).Enabled = true;
                _model.Action = FormAction.None;
            }
        }
        private void SaveEmailAddress ()
        {
            // Only a non-empty, parseable address is stored and written to settings.
            if (!string.IsNullOrEmpty(txtEmail.Text) && IsValidEmailAddress(txtEmail.Text))
            {
                Settings.CurrentSettings.ContactEmail = txtEmail.Text;
                Settings.Save();
            }
        }
        /// <summary>
        /// Uses the MailAddress constructor as the parser; any exception it throws, including for
        /// empty or null input, counts as invalid.
        /// </summary>
        private static bool IsValidEmailAddress(string email)
        {
            try
            {
                new MailAddress(email);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }


    /// <summary>
    /// Bindable state of one dialog. Every public property, with the enums written as names, is
    /// serialized as the JSON body of the API post.
    /// </summary>
    [Obfuscation(Exclude = false, Feature = "-rename")]
    class ContactFormModel
    : PropertyChangedBase
    {

        private string _message;
        private string _email;
        private bool _includeEmail = true;

        public string Message { get => _message; set => SetField(ref _message, value); }
        public string Email { get => _email; set => SetField(ref _email, value); }
        public bool IncludeEmail
        {
            get => _includeEmail;
            set
            {
                SetField(ref _includeEmail, value);
            }
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public FormAction Action { get; set; }
        public string Source { get; }
        public string Title { get; }
        public string Prompt { get; }
        [JsonConverter(typeof(StringEnumConverter))]
        public Purpose Purpose { get; }
        /// <summary>
        /// The install identity, or "unk" when none is available.
        /// </summary>
        public string UserId { get; }

        public ContactFormModel(string title, string prompt, Purpose purpose, string source)
        {
            Prompt = prompt;
            this.Purpose = purpose;
            this.Source = source;
            this.UserId = InstallIdentity.GetInstallId() ?? "unk";
            this.Title = title;
        }
        /// <summary>
        /// Runs the post on a worker thread. When the post fails and fallback is allowed, it opens
        /// the browser form synchronously. Otherwise the API result is passed on with
        /// Method.ApiCall.
        /// </summary>
        public async Task<Envelope<Method>> Send(bool browserFallback = true)
        {
            var result = await SendViaApiPostAsync(this).ConfigureAwait(false);
            if (result.IsSuccessful || !browserFallback)
                return result.With(Method.ApiCall);
            return SendViaBrowser(this).With(Method.Browser); // last effort, sync
        }

        private static Envelope SendViaBrowser(ContactFormModel message)
        {
            if (message.Message == null)
            {
                return Envelope.Failure("No message");
            }
            // When the user has declined a reply, a fixed no-reply address is sent in place of
            // their email.
            OpenWebContactForm(message.Message, message.Source, null, message.IncludeEmail ? message.Email : "noreply@contact-portal.example");
            return Envelope.Success();
        }

        public static void OpenWebContactForm(string message, string source, string name, string email) {
            // Missing name and email come from the license holder. Generic holder names such as
            // "Trial user" are replaced by "N/A".
            name ??= LicenseModel.Instance?.Holder?.Name ?? "N/A";
            email ??= LicenseModel.Instance?.Holder?.Email ?? "noreply@contact-portal.example";
            if (name == "Unregistered" || name == "Trial user" || name == "Free user") {
                name = "N/A";
            }
            // Each value is URI-escaped before it goes into the query string. The URL is passed
            // through AppendGaTracking with the source, then handed to Process.Start.
            Process.Start(($"https://www.contact-portal.example/support/?3name={System.Uri.EscapeDataString(name)}&" +
            $"3email={System.Uri.EscapeDataString(email)}&3message=" +
            $"{Uri.EscapeDataString(message)}&ready=1").AppendGaTracking("ContactForm", source));
        }

        private static Task<Envelope> SendViaApiPostAsync(ContactFormModel message)
        {
            return Task.Run(() => SendViaApiPost(message));
        }
        private static Envelope SendViaApiPost(ContactFormModel message)
        {
            try
            {
                var request = System.Net.WebRequest.CreateHttp("https://api.contact-portal.example/contact/");
                request.ContentType = "application/json; charset=utf-8";
                request.Method = "POST";
                request.UseDefaultCredentials = true;
                request.Proxy = Settings.GetUpdateProxy();

                // The StreamWriter writes UTF-8 to match the declared charset, and disposing it
                // closes the request stream before the response is read.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(message);
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                // GetResponse throws a WebException for error statuses, which the catch below
                // handles. Any other non-200 status, such as 204, is reported as a server error.
                var response = request.GetResponse();
                if (((System.Net.HttpWebResponse)response).StatusCode != System.Net.HttpStatusCode.OK)
                {
                    return Envelope.Failure("Server error");
                }
                return Envelope.Success();

            }
            catch (System.Net.WebException ex)
            {
                ExceptionHandler.LogSilently(ex, nameof(SendViaApiPost));
                return Envelope.Failure("Communication error");
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogSilently(ex, nameof(SendViaApiPost));
                return Envelope.Failure("Unknown error");
            }
        }
    }
}
