using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LibGit2Sharp;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.VCS;
using Xunit;
using VCS_Type = WelraVex.VCS.VersionControlSystem.VCS_Type;

namespace WelraVex.Tests
{
	[Collection("XDG_CONFIG_HOME")] // tests that point the settings folder elsewhere must not run at the same time
	public class SettingsTests : TempSettingsFolder
	{
		private readonly string _repo;
		private string[] _gitGlobalPaths;

		public SettingsTests()
		{
			_repo = Directory.CreateDirectory(Path.Combine(Home, "repo")).FullName;
		}

		public override void Dispose()
		{
			if (_gitGlobalPaths != null)
				GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.Global, _gitGlobalPaths);
			base.Dispose();
		}

		/// <summary>The context of a database the Object Explorer node points at (no SQL Server is needed to connect it to version control).</summary>
		private static DatabaseContext Db(string server, string database) => TestDatabase.Context(server, database);

		private SettingsFormModel FolderModel(DatabaseContext db)
		{
			var model = new SettingsFormModel(db, ConnectionInfo.Load(db))
			{
				Type = VCS_Type.Folder,
				VersionControlUrl = _repo,
				IncludeServerNameInPath = false,
				UseCreateOrAlter = true,
				ScheduledCommitsEnabled = true,
			};
			model.ScheduledCommitDays.Add(DayOfWeek.Friday);
			model.AddStaticDataTable("dbo", "[Country]");
			model.CustomCommands.Add(new ConnectionInfo.CustomCommand("List", "dir \"%dbpath\"", true));
			return model;
		}

		[Fact]
		public void SaveWritesConnectionThatLoadReadsBack()
		{
			var db = Db("SQLHOST", "Sales");
			Assert.False(new SettingsFormModel(db, ConnectionInfo.Load(db)).IsLoaded);

			var saved = FolderModel(db).Save(null).GetAwaiter().GetResult();
			Assert.NotNull(saved);

			ConnectionInfo.Init(); // read the connection files again
			var loaded = ConnectionInfo.Load(db);
			Assert.Equal(VCS_Type.Folder, loaded.Type);
			Assert.StartsWith(_repo, loaded.VersionControlUrl);
			Assert.False(loaded.IncludeServerNameInPath);
			Assert.True(loaded.UseCreateOrAlter);
			Assert.Equal("dbo.Country", loaded.StaticDataTables.Single().Name);
			Assert.Equal("List", loaded.CustomCommands.Single().Name);
			Assert.NotNull(loaded.NextScheduledCommitTime);
			Assert.Equal(DayOfWeek.Friday, loaded.NextScheduledCommitTime.Value.DayOfWeek);

			var reopened = new SettingsFormModel(db, loaded);
			Assert.True(reopened.IsLoaded);
			Assert.Equal(Path.Combine(loaded.VersionControlUrl, "WelraVex", "Sales"), reopened.SchemaFolderPath);

			reopened.RemoveConnection();
			Assert.Null(ConnectionInfo.Load(db));
		}

		[Fact]
		public void ExportThenImportGivesTheSameSettingsForThisDatabase()
		{
			var source = Db("SQLHOST", "Orders");
			var model = FolderModel(source);
			Assert.NotNull(model.Save(null).GetAwaiter().GetResult());
			var file = Path.Combine(Home, "orders.xml");
			model.ExportTo(file);

			var target = Db("OTHERHOST", "OrdersCopy");
			var imported = new SettingsFormModel(target, null).ImportFrom(file);
			Assert.Equal("OTHERHOST", imported.Server);
			Assert.Equal("OrdersCopy", imported.Database);

			var importedModel = new SettingsFormModel(target, imported);
			Assert.Equal(VCS_Type.Folder, importedModel.Type);
			Assert.Equal("dbo.Country", importedModel.StaticDataTables.Single().Table);
			Assert.Contains(DayOfWeek.Friday, importedModel.ScheduledCommitDays);
			Assert.False(importedModel.IncludeServerNameInPath);
		}

		[Fact]
		public void SaveRefusesMissingRepositoryAndManualAuthorWithoutEmail()
		{
			var model = new SettingsFormModel(Db("SQLHOST", "Hr"), null);
			Assert.False(model.IsSaveEnabled);
			Assert.NotNull(model.Validate());

			model.VersionControlUrl = _repo;
			Assert.True(model.IsSaveEnabled);
			Assert.Null(model.Validate());

			model.AuthorAutodetect = false;
			model.AuthorName = "Ann";
			Assert.Contains("email", model.Validate());
			model.AuthorEmail = "ann@example.com";
			Assert.Null(model.Validate());

			model.AddStaticDataTable("dbo", "Country");
			model.AddStaticDataTable("DBO", "[country]");
			Assert.Single(model.StaticDataTables);
		}

		[Fact]
		public void GlobalSettingsOkSavesWhatSettingsLoadReadsAndCancelReturnsCancel()
		{
			Settings.Load(); // defaults: the temp folder has no settings file yet
			_gitGlobalPaths = GlobalSettings.GetConfigSearchPaths(ConfigurationLevel.Global).ToArray();
			GlobalSettings.SetConfigSearchPaths(ConfigurationLevel.Global, Home);
			using (var form = new GlobalSettingsForm(2))
			{
				form.Show();
				((NumericUpDown)form.Controls.Find("nudDependencyChunkSize", true).Single()).Value = 321;
				form.Controls.Find("txtGitUserInfoName", true).Single().Text = "Ann Tester";
				((Button)form.Controls.Find("btnOK", true).Single()).PerformClick();
				Assert.Equal(DialogResult.OK, form.DialogResult);
			}
			Settings.Load();
			Assert.Equal(321, Settings.CurrentSettings.DependencyChunkSize);
			Assert.Contains("name = Ann Tester", File.ReadAllText(Path.Combine(Home, ".gitconfig")));

			using (var form = new GlobalSettingsForm())
			{
				form.Show();
				((Button)form.Controls.Find("btnCancel", true).Single()).PerformClick();
				Assert.Equal(DialogResult.Cancel, form.DialogResult);
			}
		}
	}
}
