using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using SharpSvn;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.Framework;
using WelraVex.Utils;
using WelraVex.VCS;
using Xunit;
using VCS_Type = WelraVex.VCS.VersionControlSystem.VCS_Type;

namespace WelraVex.Tests
{
	[Collection("XDG_CONFIG_HOME")] // the settings (trusted certificates) and the credential store go to a temp settings folder
	public class CredentialsAndUndoTests : TempSettingsFolder
	{
		public CredentialsAndUndoTests()
		{
			Settings.Load();
		}

		private class ServerCert : CertificateX509
		{
			public ServerCert(X509Certificate cert) => Certificate = cert;
			public override X509Certificate Certificate { get; }
		}

		[Fact]
		public async Task SavedCredentialIsWhatGitAuthHandsLibGit2SharpForTheRemote()
		{
			using var listener = LocalHttp.Listen(out int port);
			string received = null;
			var server = Task.Run(async () =>
			{
				// A remote that wants basic auth; once it gets some it says the repository is not there, so the clone stops.
				while (received == null)
				{
					var ctx = await listener.GetContextAsync();
					received = ctx.Request.Headers["Authorization"];
					ctx.Response.StatusCode = received == null ? 401 : 404;
					if (received == null) ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"git\"");
					ctx.Response.Close();
				}
			});
			string url = $"http://127.0.0.1:{port}/team/db.git";
			CredentialStore.Save(url, new SecureUsernamePasswordCredentials { Username = "ann", Password = new NetworkCredential("", "s3cret").SecurePassword });
			var conn = new ConnectionInfo(url, VCS_Type.Git, ConnectionInfo.Protocol_Type.HTTPS) { EnableOAuth = false };

			var open = LibGit2SharpRepo.Open(conn, new Progress<CommitProgressForm.ProgressLog>(_ => { }), CancellationToken.None);
			Assert.Same(open, await Task.WhenAny(open, Task.Delay(TimeSpan.FromSeconds(30))));
			await Assert.ThrowsAnyAsync<LibGit2SharpException>(() => open);

			Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ann:s3cret")), received);
			await Task.WhenAny(server, Task.Delay(TimeSpan.FromSeconds(5)));
		}

		[Fact]
		public void CertificateTrustedPermanentlyOutlivesTheSessionAndSessionTrustStaysOutOfTheSettings()
		{
			// a self-signed certificate for git.example.com, as a server with an in-house CA would present it
			var x509 = new X509Certificate(Convert.FromBase64String(
				"MIIBiDCCAS+gAwIBAgIUVT1ReM6654RebsyYwpkFd1UjZCAwCgYIKoZIzj0EAwIwGjEYMBYGA1UEAwwPZ2l0LmV4YW1wbGUuY29tMB4XDTI2MTIxMDE5MTMwMloXDTM2MTIwNzE5MTMwMlowGjEYMBYGA1UEAwwPZ2l0LmV4YW1wbGUuY29tMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2hCQQRbd4yeJushC9XclKtYzGMosBKds+Zehx06R5IOrliSQ" +
				"wA0kWzn+4ZdIx3QPWXw+30H+P5usU8uigrG3JqNTMFEwHQYDVR0OBBYEFLymW1bN95OEI6WJxLCJI+PMnf66MB8GA1UdIwQYMBaAFLymW1bN95OEI6WJxLCJI+PMnf66MA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDRwAwRAIgRfuwvfqy64BDGkFsyOyDpTET7ObSBeuuf/ilHgTv1i8CIE86tOFAlDHQT/JUPDu1EoHiGCKV0WoeQs7JVwTulDtE"));
			var hash = x509.GetCertHashString().ToUpper();
			var fingerprint = string.Join(":", Enumerable.Range(0, hash.Length / 2).Select(i => hash.Substring(i * 2, 2)));
			var cert = new ServerCert(x509);
			bool Accepts(string host) // an untrusted certificate would open the trust prompt: fail instead of waiting on it
			{
				var check = Task.Run(() => CertificateChecker.LibGit2SharpHandler(cert, false, host));
				Assert.True(check.Wait(TimeSpan.FromSeconds(10)), "the certificate was not trusted for " + host);
				return check.Result;
			}

			CertificateChecker.TrustCertPermanently("git.example.com", fingerprint);
			CertificateChecker.TrustCertForThisSession("mirror.example.com", fingerprint);
			Settings.Load(); // as at the next start of SSMS

			Assert.Equal(new[] { ("git.example.com", fingerprint) }, Settings.CurrentSettings.TrustedCertificates);
			Assert.True(Accepts("git.example.com"));
			Assert.True(Accepts("mirror.example.com"));
			Assert.False(CertificateChecker.IsTrustedCert("other.example.com", fingerprint));
		}

		private class Reports : IProgress<CommitProgressForm.ProgressLog>
		{
			public readonly System.Collections.Generic.List<CommitProgressForm.ProgressLog> Items = new();
			public void Report(CommitProgressForm.ProgressLog value) => Items.Add(value);
		}

		[Fact]
		public void SubversionLockToggleAsksTheRepositoryAndReportsNothingWhenItFails()
		{
			var db = TestDatabase.Context("srv", "Sales");
			var conn = new ConnectionInfo(db, "https://svn.example.com/repo/trunk", VCS_Type.Subversion, ConnectionInfo.Protocol_Type.HTTPS, _ => false);
			var datum = new DBObject(ObjectContextMenuGroup.Procedure, "Server=srv", db, "GetOrders", "dbo");
			var progress = new Reports();
			var svn = (Subversion)VersionControlSystem.Load(conn, db);

			Assert.Throws<OperationCanceledException>(() => svn.ToggleLock(datum, null, new CancellationToken(true), progress, null));
			Assert.Throws<SvnException>(() => svn.ToggleLock(datum, null, CancellationToken.None, progress, null));
			Assert.Empty(progress.Items);
		}

		[Fact]
		public void UndoPutsBatchSeparatorsBetweenTheStatementsOfBothScriptsBeforeComparingThem()
		{
			// Undo.AddBatchTerminators(script, SqlServerVersion.Sql160); the test project has no reference to DacFx's enum
			var addBatchTerminators = typeof(Undo).GetMethod(nameof(Undo.AddBatchTerminators), BindingFlags.NonPublic | BindingFlags.Static);
			string AddBatchTerminators(string script) => (string)addBatchTerminators.Invoke(null, new[] { script, Enum.Parse(addBatchTerminators.GetParameters()[1].ParameterType, "Sql160") });
			string nl = Environment.NewLine;
			var fromDb = "CREATE TABLE dbo.Orders (Id int)\r\nCREATE INDEX IX_Orders ON dbo.Orders (Id)\r\nGO\r\n";
			var fromRepo = "CREATE TABLE dbo.Orders (Id int)\r\nCREATE PROCEDURE dbo.GetOrders AS SELECT Id FROM dbo.Orders";

			Assert.Equal("CREATE TABLE dbo.Orders (Id int)\r\nGO\r\n\r\n\r\nCREATE INDEX IX_Orders ON dbo.Orders (Id)\r\nGO\r\n",
				AddBatchTerminators(fromDb));
			Assert.Equal($"CREATE TABLE dbo.Orders (Id int)\r\n{nl}GO{nl}{nl}CREATE PROCEDURE dbo.GetOrders AS SELECT Id FROM dbo.Orders\r\nGO",
				AddBatchTerminators(fromRepo));
		}
	}
}
