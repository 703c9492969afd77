using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using WelraVex.Forms;
using WelraVex.Utils;
using WelraVex.VCS;
using Xunit;

namespace WelraVex.Tests
{
	public class HistoryAndBranchTests : IDisposable
	{
		private readonly string _origin = Path.Combine(Path.GetTempPath(), "wvx-hist-" + Guid.NewGuid().ToString("N"));
		private readonly IProgress<CommitProgressForm.ProgressLog> _progress = new Progress<CommitProgressForm.ProgressLog>(_ => { });

		/// <summary>A bare "remote" repository with three commits of one table script under the connection's database folder.</summary>
		private ConnectionInfo MakeRepo()
		{
			var work = _origin + "-work";
			Repository.Init(work);
			using (var repo = new Repository(work))
			{
				var rel = Path.Combine("WelraVex", "SRV", "DB", "Tables", "dbo.T.sql");
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, rel)));
				for (int i = 1; i <= 3; i++)
				{
					var sig = new Signature("Tester", "tester@example.com", DateTimeOffset.Now.AddMinutes(i - 10));
					File.WriteAllText(Path.Combine(work, rel), $"CREATE TABLE dbo.T (c{i} int)\n");
					Commands.Stage(repo, rel);
					repo.Commit($"change {i}", sig, sig);
				}
			}
			Repository.Clone(work, _origin, new CloneOptions { IsBare = true });
#pragma warning disable CS0618
			return new ConnectionInfo(_origin, VersionControlSystem.VCS_Type.Git, ConnectionInfo.Protocol_Type.Local)
			{
				Server = "SRV", Database = "DB", Branch = "master",
			};
#pragma warning restore CS0618
		}

		[Fact]
		public async Task History_ListsCommitsFilesAndScriptAtRevision()
		{
			var conn = MakeRepo();
			using (var model = new HistoryFormModel(conn, HistoryFormModel.ContextType.Database, null, _progress, false, false, CancellationToken.None))
			{
				Assert.True((await model.LoadHistory()).IsSuccessful);
				Assert.Equal(new[] { "change 3", "change 2", "change 1" }, model.History.Select(x => x.Message.Trim()));

				model.SelectedRevisionIndex = 1;
				await model.LoadFiles();
				var file = Assert.Single(model.Files);
				Assert.Equal("WelraVex/SRV/DB/Tables/dbo.T.sql", file.repoRelativePath);

				Assert.Equal("CREATE TABLE dbo.T (c2 int)\n", await model.GetScriptAtRevision(file, model.SelectedRevision.Id));
				Assert.Equal("change 1", model.PreviousRevision.Message.Trim());
			}
		}

		[Fact]
		public async Task SwitchBranch_CreatesPushesAndSwitches_RefusesEmptyName()
		{
			var conn = MakeRepo();
			var model = new SwitchBranchFormModel(conn);
			Assert.True((await model.LoadBranches(null, _progress, CancellationToken.None)).IsSuccessful);
			Assert.Contains(model.Branches, x => x.Value == "master");

			var notified = new List<string>();
			model.PropertyChanged += (s, e) => notified.Add(e.PropertyName);
			model.SelectedBranch = SwitchBranchFormModel.NEW_BRANCH_VALUE;
			Assert.False(model.IsSelectionProbablyValid);
			Assert.False((await model.Save(null, _progress, CancellationToken.None)).IsSuccessful);

			model.NewBranchName = "feature-x";
			model.NewFromBranchName = "master";
			Assert.Contains(nameof(SwitchBranchFormModel.IsSelectionProbablyValid), notified.SkipWhile(x => x != nameof(SwitchBranchFormModel.NewBranchName)));
			Assert.True(model.IsSelectionProbablyValid);

			Assert.True((await model.Save(null, _progress, CancellationToken.None)).IsSuccessful);
			Assert.Equal("feature-x", conn.Branch);
			using (var origin = new Repository(_origin))
				Assert.NotNull(origin.Branches["feature-x"]);
		}

		[Theory]
		[InlineData("https://dev.azure.com/org/Proj/_versionControl?path=$/Proj/Db", "https://dev.azure.com/org", "$/Proj/Db")]
		[InlineData("https://tfs.example.com/tfs/Coll/Proj", "https://tfs.example.com/tfs/Coll", "$/Proj")]
		[InlineData("https://org.visualstudio.com/Proj/_versionControl", "https://dev.azure.com/org", "$/Proj")]
		public void TfvcUrl_ParsesCollectionAndServerPath(string url, string collection, string serverItem)
		{
			Assert.True(TfvcUtilities.TryParseCollectionWebUrl(url, out var collectionUri, out var item));
			Assert.Equal(collection, collectionUri.AbsoluteUri.TrimEnd('/'));
			Assert.Equal(serverItem, item);
		}

		[Fact]
		public void StaticDataPostDeploy_AppendsEachScriptAsItsOwnBatch()
		{
			var scripts = new List<StaticDataScript>
			{
				new StaticDataScript("dbo", "Colour", "INSERT INTO dbo.Colour VALUES (1)"),
				new StaticDataScript("dbo", "Animal", "INSERT INTO dbo.Animal VALUES (1)\nGO"),
			};

			var result = StaticDataPostDeployComposer.AppendPostDeploySection("CREATE TABLE x (a int)\nGO", scripts, "abc123", "SRV\\DB", DateTimeOffset.UtcNow);

			Assert.StartsWith("CREATE TABLE x (a int)\nGO", result);
			Assert.Contains("abc123", result);
			Assert.True(result.IndexOf("dbo].[Animal]") < result.IndexOf("dbo].[Colour]"));
			var colour = result.Substring(result.IndexOf("INSERT INTO dbo.Colour"));
			Assert.StartsWith("INSERT INTO dbo.Colour VALUES (1)" + Environment.NewLine + "GO", colour);
			Assert.DoesNotContain("INSERT INTO dbo.Animal VALUES (1)\nGO" + Environment.NewLine + "GO", result);
		}

		public void Dispose()
		{
			foreach (var dir in new[] { _origin, _origin + "-work" })
			{
				try
				{
					foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
						File.SetAttributes(f, FileAttributes.Normal);
					Directory.Delete(dir, true);
				}
				catch { }
			}
		}
	}
}
