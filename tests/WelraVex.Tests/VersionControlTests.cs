/*
 * Tests the version-control side of the commit pipeline on real files. The Folder backend writes,
 * updates and deletes scripts and runs its after-commit command; the Git backend commits and
 * pushes to a local bare repository; and a connection keeps a scheduled-commit clock. Db builds a
 * DatabaseContext through its private five-parameter constructor with an unconstructed server
 * context, and Proc gives a DBObject a ready script, so no SQL Server is involved. Each test
 * instance works in its own temp folder, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.Framework;
using WelraVex.VCS;
using Xunit;
using VCS_Type = WelraVex.VCS.VersionControlSystem.VCS_Type;

namespace WelraVex.Tests
{
	/// <summary>
	/// The commit pipeline after the commit dialog's OK (its licence check is not passed here), on scripts the tests supply.
	/// </summary>
	public class VersionControlTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder.
		/// </summary>
		private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welravex-vcs-" + Guid.NewGuid().ToString("N"))).FullName;
		/// <summary>
		/// A progress sink that drops every report.
		/// </summary>
		private readonly IProgress<CommitProgressForm.ProgressLog> _progress = new Progress<CommitProgressForm.ProgressLog>(_ => { });

		public void Dispose()
		{
			// Cleanup errors are swallowed so that they never fail a test.
			try { Directory.Delete(_dir, true); } catch (Exception) { }
		}

		private static DatabaseContext Db(string server, string database)
		{
			// The last parameter's object comes from GetUninitializedObject, which runs no
			// constructor at all.
			var ctor = typeof(DatabaseContext).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single(c => c.GetParameters().Length == 5);
			var serverContext = FormatterServices.GetUninitializedObject(ctor.GetParameters()[4].ParameterType);
			return (DatabaseContext)ctor.Invoke(new object[] { null, $"Server={server};Database={database}", server, database, serverContext });
		}

		/// <summary>A procedure as the database would give it, with its script already read.</summary>
		private static DBObject Proc(DatabaseContext db, string name, string script)
		{
			var datum = new DBObject(ObjectContextMenuGroup.Procedure, "Server=srv", db, name, "dbo");
			// Sets Script by reflection so the object looks already scripted.
			typeof(DBObject).GetProperty(nameof(DBObject.Script)).SetValue(datum, script);
			return datum;
		}

		private static void Write(string path, string text)
		{
			// WriteAllText needs the folder to exist, so the parent folders are created first.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		[Fact]
		public async Task FolderWritesAddedAndChangedScriptsDeletesGoneOnesAndRunsItsAfterSaveCommand()
		{
			// A random database name keeps each run's paths apart.
			var db = Db("srv", "db" + Guid.NewGuid().ToString("N").Substring(0, 8));
			// The after-commit command gets %message replaced by the commit message, as the check
			// on after.txt shows.
			var conn = new ConnectionInfo(db, _dir, VCS_Type.Folder, ConnectionInfo.Protocol_Type.Local, _ => false)
			{
				ExecuteAfterCommit = "echo %message > after.txt",
			};
			var folder = (Folder)VersionControlSystem.Load(conn, db);

			var objects = new List<DBObject> { Proc(db, "added", "CREATE PROCEDURE dbo.added AS SELECT 1\r\n"), Proc(db, "changed", "CREATE PROCEDURE dbo.changed AS SELECT 2\r\n"), Proc(db, "same", "CREATE PROCEDURE dbo.same AS SELECT 3\r\n") };
			// Scripts go under the database-level path, then schema, then object kind, as
			// name.sql.
			var procDir = Path.Combine(_dir, VCSFile.ToLocalPath(conn.RelPath_DatabaseLevel), "dbo", "Procedure");
			Write(Path.Combine(procDir, "changed.sql"), "CREATE PROCEDURE dbo.changed AS SELECT 0\r\n");
			// Same text as the database's but with an LF ending instead of CRLF. It is not
			// reported as a change, so line endings don't count.
			Write(Path.Combine(procDir, "same.sql"), "CREATE PROCEDURE dbo.same AS SELECT 3\n");
			// No object matches this file, so the scan reports it as a deletion.
			Write(Path.Combine(procDir, "gone.sql"), "CREATE PROCEDURE dbo.gone AS SELECT 4\r\n");

			var changes = await folder.FindChangesInDirectory(_dir, folder.GetVcsFileObjects(objects, _dir), VersionControlSystem.CommitContext_Type.Database);

			// Labels each change by where it exists: not in the repo means add, in both means
			// modify, and repo-only means delete. The labels are sorted so the scan's order
			// doesn't matter.
			Assert.Equal(new[] { "added:add", "changed:modify", "gone:delete" },
				changes.Select(x => x.Data.Name + ":" + (!x.IsInRepo ? "add" : x.IsInDB ? "modify" : "delete")).OrderBy(x => x));

			await folder.ExecuteFileChanges(changes);
			Assert.Equal(objects[0].Script, File.ReadAllText(Path.Combine(procDir, "added.sql")));
			Assert.Equal(objects[1].Script, File.ReadAllText(Path.Combine(procDir, "changed.sql")));
			Assert.False(File.Exists(Path.Combine(procDir, "gone.sql")));
			// After the changes are applied, a second scan finds nothing, with same.sql's LF
			// ending still treated as equal.
			Assert.Empty(await folder.FindChangesInDirectory(_dir, folder.GetVcsFileObjects(objects, _dir), VersionControlSystem.CommitContext_Type.Database));

			// The command runs in the folder, so echo's output lands in after.txt there; Trim
			// drops the line break that echo adds.
			Assert.True(await folder.RunPostCommitCommandAsync(_progress, "first commit", CancellationToken.None));
			Assert.Equal("first commit", File.ReadAllText(Path.Combine(_dir, "after.txt")).Trim());
		}

		[Fact]
		public async Task GitCommitsAndPushesTheChangedScriptsToTheRemote()
		{
			// a remote with one commit, as made elsewhere
			var seedPath = Path.Combine(_dir, "seed");
			Repository.Init(seedPath);
			using (var seed = new Repository(seedPath))
			{
				File.WriteAllText(Path.Combine(seedPath, "README.md"), "db scripts");
				Commands.Stage(seed, "README.md");
				var sig = new Signature("Seed", "seed@example.com", DateTimeOffset.Now);
				seed.Commit("Initial commit", sig, sig);
			}
			// A bare clone serves as the remote, because git refuses a push to a non-bare
			// repository's checked-out branch.
			var remotePath = Repository.Clone(seedPath, Path.Combine(_dir, "remote.git"), new CloneOptions { IsBare = true });
			var db = Db("srv", "db" + Guid.NewGuid().ToString("N").Substring(0, 8));
			var conn = new ConnectionInfo(db, remotePath, VCS_Type.Git, ConnectionInfo.Protocol_Type.Local, _ => false)
			{
				Branch = "master",
				Author = new Author { Name = "Tester", Email = "tester@example.com", Source = Author.AuthorSource_Type.Manual },
			};
			var git = VersionControlSystem.Load(conn, db);
			// Load picks the Git backend from VCS_Type.Git.
			Assert.IsType<Git>(git);
			var objects = new List<DBObject> { Proc(db, "p1", "CREATE PROCEDURE dbo.p1 AS SELECT 1\r\n") };

			try
			{
				// The checkout folder that Open works in is removed by DeleteCheckoutDirectory in
				// finally.
				using (var repo = await LibGit2SharpRepo.Open(conn, _progress, CancellationToken.None))
				{
					var changes = await git.FindChangesInDirectory(repo.WorkingDirectoryPath, git.GetVcsFileObjects(objects, repo.WorkingDirectoryPath), VersionControlSystem.CommitContext_Type.Database);
					// Only p1 is new, since the seed commit holds just README.md.
					Assert.Single(changes);

					// Reset comes before the files are written, so the commit starts from the
					// checked-out state.
					await repo.Reset();
					await git.ExecuteFileChanges(changes);
					repo.CommitFiles(changes, "Add p1");
				}

				using (var remote = new Repository(remotePath))
				{
					var tip = remote.Branches["master"].Tip;
					Assert.Equal("Add p1", tip.MessageShort);
					// Tree lookups take '/' separators, hence the Replace in changes_RelPath.
					var blob = (Blob)tip[changes_RelPath(conn, objects[0])].Target;
					// A leading BOM is trimmed so that only the script text is compared.
					Assert.Equal(objects[0].Script, blob.GetContentText().TrimStart('\uFEFF'));
				}
			}
			finally
			{
				conn.DeleteCheckoutDirectory();
			}

			// The path of one object at item depth, relative to the repository root.
			static string changes_RelPath(ConnectionInfo c, DBObject o) => c.GetPathToDepth_Relative(o, VersionControlSystem.CommitContext_Type.Item).Replace('\\', '/');
		}

		[Fact]
		public void ScheduledCommitsGetAFirstRunTimeAndAMissedSlotMovesToTheNextOne()
		{
			var conn = new ConnectionInfo("https://example.com/repo.git", VCS_Type.Git, ConnectionInfo.Protocol_Type.HTTPS)
			{
				ScheduledCommitsEnabled = true,
				ScheduledCommitDays = new HashSet<DayOfWeek> { DayOfWeek.Monday },
				ScheduledCommitTime = new TimeSpan(2, 30, 0),
			};

			// Asking first sets a run time and reports not due.
			Assert.False(conn.IsTimeForScheduledCommit());
			var next = conn.NextScheduledCommitTime.Value;
			Assert.Equal(DayOfWeek.Monday, next.DayOfWeek);
			Assert.Equal(new TimeSpan(2, 30, 0), next.TimeOfDay);
			// A Monday at 02:30 falls within any seven days from now.
			Assert.InRange(next, DateTime.Now, DateTime.Now.AddDays(7));

			// With a clock five minutes past the slot, the commit is due.
			Assert.True(conn.IsTimeForScheduledCommit(() => next.AddMinutes(5)));

			// With the real clock, a slot an hour gone is not due. The stored time moves on to the
			// next Monday 02:30, equal to the first computed time.
			conn.NextScheduledCommitTime = DateTime.Now.AddHours(-1);
			Assert.False(conn.IsTimeForScheduledCommit());
			Assert.Equal(next, conn.NextScheduledCommitTime);
		}
	}
}
