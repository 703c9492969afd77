/*
 * Tests the toast chosen by Logic.GetToastContent for each trigger, the update check's frequency
 * and once-per-session rules, and the contact form's validation. Each test starts from default
 * settings loaded in a temporary settings folder. The constructor sends update requests through a
 * manual HTTP proxy on localhost so none leave the machine. The update test then points that proxy
 * at a local listener that answers 407 to everything. The tests change Settings.CurrentSettings in
 * place, which is why the class joins the shared XDG_CONFIG_HOME collection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using WelraVex.Forms;
using WelraVex.Utils;
using WelraVex.Utils.Toasts;
using Xunit;
using Trigger = WelraVex.Utils.Toasts.Logic.TriggerEventType;

namespace WelraVex.Tests
{
	[Collection("XDG_CONFIG_HOME")] // shares the settings folder variable with the other tests that set it
	public class ToastsAndUpdateTests : TempSettingsFolder
	{
		public ToastsAndUpdateTests()
		{
			Settings.Load(); // a new user: default settings, no connections
			// web requests go to a port on this machine, never out
			Settings.CurrentSettings.UpdateProxyChoice = Settings.ProxyChoice.Manual;
			Settings.CurrentSettings.UpdateProxyType = Settings.ProxyType.HTTP;
			Settings.CurrentSettings.UpdateProxyIP = "localhost";
			// Only the update test swaps this for a listening port.
			Settings.CurrentSettings.UpdateProxyPort = 1;
		}

		/// <summary>
		/// Reads the toast's name from its launch arguments under TOAST_NAME_ARGS_KEY; a null
		/// selection means no toast and gives null.
		/// </summary>
		private static string Shown(ToastSelection selection) =>
			selection == null ? null : ToastArguments.Parse(selection.Builder.Content.Launch)[Logic.TOAST_NAME_ARGS_KEY];

		[Fact]
		public void WalkthroughLeadsToFirstCommitThenReviewComesLater()
		{
			// For a new user, startup shows Welcome, and a first commit success with a context
			// shows CommitSuccess; the same trigger with no context shows nothing.
			Assert.Equal("Welcome", Shown(Logic.GetToastContent(Trigger.Startup)));
			Assert.Equal("CommitSuccess", Shown(Logic.GetToastContent(Trigger.CommitSuccess, new CommitSuccessContext(null))));
			Assert.Null(Logic.GetToastContent(Trigger.CommitSuccess));

			Settings.CurrentSettings.LastCommit = DateTimeOffset.Now.AddDays(-2);
			// Once LastCommit is set, startup shows no toast.
			Assert.Null(Logic.GetToastContent(Trigger.Startup)); // walkthrough finished
			// A commit whose previous commit was two days earlier gets the NPS survey, flagged so
			// that the review prompt is not shown with it.
			var review = Logic.GetToastContent(Trigger.CommitSuccess, new CommitSuccessContext(DateTimeOffset.Now.AddDays(-2)));
			Assert.Equal("NpsSurvey", Shown(review));
			Assert.True(review.SuppressesReviewPrompt);
			// A previous commit only an hour earlier gets no toast.
			Assert.Null(Logic.GetToastContent(Trigger.CommitSuccess, new CommitSuccessContext(DateTimeOffset.Now.AddHours(-1))));

			// A review ten days ago blocks the survey even for the two-day gap.
			Settings.CurrentSettings.LastReview = DateTimeOffset.Now.AddDays(-10);
			Assert.Null(Logic.GetToastContent(Trigger.CommitSuccess, new CommitSuccessContext(DateTimeOffset.Now.AddDays(-2))));
		}

		[Fact]
		public async Task UpdateCheckKeepsToItsFrequencyAndToOncePerSession()
		{
			// other tests' windows may have checked already in this process
			typeof(UpdateCheck).GetField("lastCheck", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
			// the update server is https: through this proxy, which asks for credentials, it goes no further
			var proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			// Serves one connection at a time: it reads the request line and headers up to the
			// blank line, answers 407 with an empty body and closes, until the listener is
			// stopped.
			_ = Task.Run(async () =>
			{
				while (true)
				{
					using var client = await proxy.AcceptTcpClientAsync();
					var stream = client.GetStream();
					var reader = new StreamReader(stream, Encoding.ASCII);
					// Reads the whole CONNECT request before replying, so the client receives the
					// answer to its own request.
					while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
					var reply = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					await stream.WriteAsync(reply, 0, reply.Length);
				}
			});
			var s = Settings.CurrentSettings;
			s.UpdateProxyPort = ((IPEndPoint)proxy.LocalEndpoint).Port;
			s.UpdateCheckFrequency = Settings.UpdateCheckFrequency_Type.Weekly;
			try
			{
				var twoDaysAgo = s.UpdateCheckLastChecked = DateTime.Now.AddDays(-2);
				await UpdateCheck.CheckForNewUpdate(true);
				Assert.Equal(twoDaysAgo, s.UpdateCheckLastChecked); // weekly: not yet

				// Eight days is past a week, so this check runs. It stamps the time even though
				// the proxy refuses, and the 407 becomes ProxyError.
				s.UpdateCheckLastChecked = DateTime.Now.AddDays(-8);
				await UpdateCheck.CheckForNewUpdate(true);
				Assert.True(DateTime.Now - s.UpdateCheckLastChecked < TimeSpan.FromMinutes(1));
				Assert.Equal(UpdateCheck.UpdateStatus_Type.ProxyError, UpdateCheck.UpdateStatus);

				var eightDaysAgo = s.UpdateCheckLastChecked = DateTime.Now.AddDays(-8);
				await UpdateCheck.CheckForNewUpdate(true);
				Assert.Equal(eightDaysAgo, s.UpdateCheckLastChecked); // already checked in this session
				// The failed status is what GetNewVersionText reports afterwards.
				Assert.Equal("Update check failed - please verify that your proxy settings are correct", await UpdateCheck.GetNewVersionText(false));
			}
			finally
			{
				// Stopping the listener also ends the accept loop.
				proxy.Stop();
			}
		}

		[Fact]
		public void ContactFormRefusesEmptyMessageAndBadEmail()
		{
			using var form = new ContactForm();
			// Reaches the form's private controls by field name.
			TextBox Box(string name) => (TextBox)typeof(ContactForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			// Shown so that its controls are visible and selectable, which ValidateChildren needs
			// in order to validate them.
			form.Show();
			Box("txtMessage").Text = "";
			// An empty message fails validation.
			Assert.False(form.ValidateChildren());

			Box("txtMessage").Text = "Where do I find the history?";
			((CheckBox)typeof(ContactForm).GetField("chkEmail", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Checked = true;
			Box("txtEmail").Text = "not an address";
			// With the e-mail box ticked, a malformed address fails even though the message is
			// filled.
			Assert.False(form.ValidateChildren());

			Box("txtEmail").Text = "ann@example.com";
			// A message and a well-formed address pass.
			Assert.True(form.ValidateChildren());
			Box("txtMessage").Text = "";
			form.ValidateChildren(); // nothing left to send on close
		}
	}
}
