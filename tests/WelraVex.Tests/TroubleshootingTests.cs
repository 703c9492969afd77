/*
 * Tests the troubleshooting pipeline, the GitHub restriction report, the GitLab author lookup and
 * error logging. Troubleshooter.Troubleshoot runs a list of modules against one State and collects
 * their resolutions; FixedModule lets a test supply a set result or a throw. The GitLab test runs
 * OAuthAuthorInfoService against a local HttpListener through LocalContext. The logging test
 * points ExceptionHandler's three log paths at a temp folder and restores them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GitCredentialManager;
using WelraVex.Logging;
using WelraVex.Troubleshooting;
using WelraVex.VCS;
using WelraVex.VCS.OAuth2;
using Xunit;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;

namespace WelraVex.Tests
{
	public class TroubleshootingTests
	{
		/// <summary>
		/// Supported for any state. Because _result runs before Task.FromResult, a throwing
		/// delegate makes Execute throw at once rather than return a faulted task.
		/// </summary>
		private class FixedModule : IModule<State, TroubleshootingResolution>
		{
			private readonly Func<TroubleshootingResolution> _result;
			public FixedModule(Func<TroubleshootingResolution> result) => _result = result;
			public Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken) => Task.FromResult(_result());
			public bool IsSupported(State input) => true;
		}

		[Fact]
		public async Task TroubleshooterPutsResolvedFirstKeepsModuleOrderAndDropsFailures()
		{
			// The test keeps this object, because the branch fix empties its Branch.
			var connection = new ConnectionInfo { Branch = "feature" };
			// A VCS-context failure whose inner exception reports branch 'feature' missing for
			// this connection.
			var state = new State(ErrorContext.VCS, null, new Exception("Fetch failed", new LibGit2SharpRepo.BranchNotFoundException(connection, "feature", null)), null, true);
			var modules = new IModule<State, TroubleshootingResolution>[]
			{
				new ContactSupportTroubleshooter(),
				new GitHubTroubleshooter(),
				new FixedModule(() => throw new InvalidOperationException("module broke")),
				new GitBranchMissingTroubleshooter(),
				new FixedModule(() => Resolution.Resolved.Report("Known fix")),
			};

			// Five modules, three results: the throwing module and one other contribute no entry.
			var results = await Troubleshooter.Troubleshoot(state, modules, CancellationToken.None);

			// Resolved comes first, then the rest in module order. Only the first 23 characters
			// are compared; Math.Min keeps a short message in range, and a null message stays null
			// through '?.'.
			Assert.Equal(new[] { "Known fix", null, "This repository appears" }, results.Select(x => x.Message?.Substring(0, Math.Min(23, x.Message.Length))));
			Assert.Equal(new[] { Resolution.Resolved, Resolution.Suggestion, Resolution.Suggestion }, results.Select(x => x.Result).ToArray());
			// The missing-branch suggestion has a single option. Running it returns Retry and
			// empties the connection's branch.
			var useDefault = results[2].Options.Single();
			Assert.Equal("Use the default branch now", useDefault.Title);
			Assert.Equal(DialogResult.Retry, await useDefault.Operation());
			Assert.Equal("", connection.Branch);
		}

		[Fact]
		public void GitHubReadOnlyAndOrgRestrictionsAreReportedForTheRepository()
		{
			var uri = new Uri("https://github.com/acme/sales-db.git");

			// Read-only access is reported as Resolved and names the owner/repository in quotes.
			// An organisation block is a Suggestion with one option, to grant access.
			var readOnly = GitHubTroubleshooter.ReportRestriction(uri, GitHubTroubleshooter.RepoAccessRestriction.ReadOnlyAccess);
			var orgDenied = GitHubTroubleshooter.ReportRestriction(uri, GitHubTroubleshooter.RepoAccessRestriction.OrgDeniedAppAccess);

			Assert.Equal(Resolution.Resolved, readOnly.Result);
			Assert.Contains("'acme/sales-db'", readOnly.Message);
			Assert.Equal(Resolution.Suggestion, orgDenied.Result);
			Assert.Equal("Grant organization access", orgDenied.Options.Single().Title);
		}

		/// <summary>
		/// Command context for OAuthAuthorInfoService in which only Trace and HttpClientFactory are
		/// set and every other member is null. NoProxy gives no proxy address, so requests go
		/// straight to the local listener.
		/// </summary>
		private class LocalContext : DisposableObject, ICommandContext
		{
			private class NoProxy : ISettings
			{
				public string CredentialNamespace => "git";
				public bool IsCertificateVerificationEnabled => true;
				public string ProxyAddress => null;
				public void Dispose() { }
			}
			public ISettings Settings => null;
			public IStandardStreams Streams => null;
			public ITerminal Terminal => null;
			public ISessionManager SessionManager => null;
			public ITrace Trace { get; } = new GitCredentialManager.Trace();
			public IFileSystem FileSystem => null;
			public ICredentialStore CredentialStore => null;
			public IHttpClientFactory HttpClientFactory { get; } = new HttpClientFactory(null, null, null, new NoProxy(), null);
			public IGit Git => null;
			public IEnvironment Environment => null;
			public ISystemPrompts SystemPrompts => null;
			public IProcessManager ProcessManager => null;
			public ITrace2 Trace2 => null;
		}

		[Fact]
		public async Task GitLabAuthorFallsBackToPrivateTokenAndConfirmedEmail()
		{
			using var listener = LocalHttp.Listen(out int port);
			var server = Task.Run(async () =>
			{
				// Like GitLab before 14.0: Bearer is refused, Private-Token works; the profile has no e-mail.
				for (int i = 0; i < 4; i++)
				{
					var ctx = await listener.GetContextAsync();
					// Without a Private-Token of 'tok', the body stays null and the reply is 401.
					// With it, /api/v4/user gives a profile with a null e-mail, and any other path
					// gives one unconfirmed and one confirmed address.
					bool privateToken = ctx.Request.Headers["Private-Token"] == "tok";
					string body = !privateToken ? null
						: ctx.Request.Url.AbsolutePath == "/api/v4/user" ? "{\"name\":\"Ada Lovelace\",\"username\":\"ada\",\"email\":null}"
						: "[{\"email\":\"old@example.com\",\"confirmed\":false},{\"email\":\"ada@example.com\",\"confirmed\":true}]";
					ctx.Response.StatusCode = body == null ? 401 : 200;
					var bytes = Encoding.UTF8.GetBytes(body ?? "");
					ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
					ctx.Response.Close();
				}
			});

			var service = new OAuthAuthorInfoService(new LocalContext());
			// The host and port come from this repository URL, which is how the requests reach the
			// listener.
			var lookup = service.GetAuthorInfoAsync(AuthorInfoHostType.GitLab, "tok", new Uri($"http://127.0.0.1:{port}/team/db.git"), "oauth2");
			// WhenAny returns the lookup only if it finished within 20 seconds, so a stalled
			// lookup fails here instead of hanging the run.
			Assert.Same(lookup, await Task.WhenAny(lookup, Task.Delay(TimeSpan.FromSeconds(20))));

			// The name comes from the profile and the e-mail from the confirmed entry, passing
			// over the unconfirmed one.
			Assert.Equal(("Ada Lovelace", "ada@example.com"), await lookup);
			// Gives the server loop up to five seconds to finish its four requests; its outcome is
			// not asserted.
			await Task.WhenAny(server, Task.Delay(TimeSpan.FromSeconds(5)));
		}

		[Fact]
		public void LoggedFailureReachesTheErrorLogWithSecretsRedacted()
		{
			string dir = Path.Combine(Path.GetTempPath(), "welravex-log-" + Guid.NewGuid().ToString("N"));
			// The three paths are static, so they are saved and put back in finally.
			var (oldDir, oldError, oldDebug) = (ExceptionHandler.LogDirectory, ExceptionHandler.ErrorLogPath, ExceptionHandler.DebugLogPath);
			ExceptionHandler.LogDirectory = dir;
			ExceptionHandler.ErrorLogPath = Path.Combine(dir, "error.log");
			ExceptionHandler.DebugLogPath = Path.Combine(dir, "debug.log");
			try
			{
				WelraVexLog.Shutdown();
				var failure = new InvalidOperationException("Cannot open database: password=Hunter2 was refused");

				// The message and the connection string each carry a password. The log must keep
				// the operation, message and database name but neither password.
				failure.Log("CommitDatabase", "Data Source=db01;Initial Catalog=Sales;User ID=sa;Password=S3cret!", alertUser: false);
				WelraVexLog.Shutdown();

				string log = File.ReadAllText(ExceptionHandler.ErrorLogPath);
				Assert.Contains("CommitDatabase", log);
				Assert.Contains("Cannot open database", log);
				Assert.Contains("Sales", log);
				Assert.DoesNotContain("S3cret", log);
				Assert.DoesNotContain("Hunter2", log);
			}
			finally
			{
				// Runs even if an assert failed, so later tests log to the usual paths.
				WelraVexLog.ResetForTests();
				(ExceptionHandler.LogDirectory, ExceptionHandler.ErrorLogPath, ExceptionHandler.DebugLogPath) = (oldDir, oldError, oldDebug);
			}
		}
	}
}
