using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SSMSAddin.Database.MsSql;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Framework;
using WelraVex.Utils;
using WelraVex.VCS;
using Xunit;
using Column = WelraVex.Utils.StaticDataUpsertExporter.ColumnDefinition;

namespace WelraVex.Tests
{
	/// <summary>What the database layer computes from scripts (no SQL Server here: the input is made by the tests).</summary>
	public class DatabaseScriptingTests : IDisposable
	{
		private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welravex-db-" + Guid.NewGuid().ToString("N"))).FullName;

		public void Dispose()
		{
			try { Directory.Delete(_dir, true); } catch (IOException) { }
		}

		/// <summary>The context of a database as an Object Explorer node gives it (nothing is asked of a server).</summary>
		private static DatabaseContext Db(string server, string database)
		{
			var ctor = typeof(DatabaseContext).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
				.Single(c => c.GetParameters().Length == 5);
			var serverContext = FormatterServices.GetUninitializedObject(ctor.GetParameters()[4].ParameterType);
			return (DatabaseContext)ctor.Invoke(new object[] { null, $"Server={server};Database={database}", server, database, serverContext });
		}

		private static string[] Batches(string script) =>
			script.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
				.Aggregate(new List<string> { "" }, (list, line) =>
				{
					if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)) list.Add("");
					else list[list.Count - 1] += line + "\n";
					return list;
				})
				.Select(b => b.Trim()).Where(b => b.Length > 0).ToArray();

		[Fact]
		public void BatchSeparatorsSplitPermissionsOffModulesButLeaveTriggersAndTablesWhole()
		{
			var proc = BatchSeparatorProcessor.EnsureBatchSeparators("CREATE PROCEDURE dbo.p AS SELECT 1\r\nGRANT EXECUTE ON dbo.p TO r\r\n", ObjectContextMenuGroup.Procedure);
			Assert.Equal(new[] { "CREATE PROCEDURE dbo.p AS SELECT 1", "GRANT EXECUTE ON dbo.p TO r" }, Batches(proc));

			var trigger = "CREATE TRIGGER t ON DATABASE FOR CREATE_TABLE AS PRINT 1\r\nPRINT 2\r\n";
			Assert.Equal(trigger, BatchSeparatorProcessor.EnsureBatchSeparators(trigger, ObjectContextMenuGroup.DdlTrigger));

			var table = BatchSeparatorProcessor.EnsureBatchSeparators("CREATE TABLE dbo.t (a int)\r\nCREATE INDEX i ON dbo.t (a)\r\n", ObjectContextMenuGroup.Table);
			Assert.Equal(new[] { "CREATE TABLE dbo.t (a int)\nCREATE INDEX i ON dbo.t (a)" }, Batches(table));
			Assert.Equal("GO", table.Trim().Split('\n').Last().Trim());
		}

		[Fact]
		public void CreateOrAlterRewritesModulesOnly()
		{
			Assert.Contains("CREATE OR ALTER VIEW dbo.v", CreateOrAlterProcessor.ConvertToCreateOrAlter("CREATE VIEW dbo.v AS SELECT 1 AS a"));
			Assert.Equal("CREATE TABLE dbo.t (a int)", CreateOrAlterProcessor.ConvertToCreateOrAlter("CREATE TABLE dbo.t (a int)").Trim());

			var converted = "ALTER PROCEDURE dbo.p AS SELECT 1\r\nGO\r\nALTER TABLE dbo.t ADD c int\r\nGO\r\nALTER ROLE r ADD MEMBER u\r\nGO\r\n".ConvertCreateToCreateOrAlter();
			Assert.Contains("CREATE OR ALTER PROCEDURE dbo.p", converted);
			Assert.Contains("ALTER TABLE dbo.t ADD c int", converted);
			Assert.DoesNotContain("CREATE OR ALTER TABLE", converted);
			Assert.DoesNotContain("CREATE OR ALTER ROLE", converted);
		}

		/// <summary>Every type the loader produces: its file in the repository and its header lead back to the same type, name and schema.</summary>
		[Fact]
		public void EachLoadedTypeIsIdentifiedBackFromItsHeaderAndFromItsFolder()
		{
			var connection = new ConnectionInfo { RootDirectory = "Repo", Server = "srv", Database = "Shop", PathPluralizeFolderName = true };
			var db = Db("srv", "Shop");
			var types = new[]
			{
				ObjectContextMenuGroup.Table, ObjectContextMenuGroup.View, ObjectContextMenuGroup.Procedure, ObjectContextMenuGroup.ScalarFunction,
				ObjectContextMenuGroup.TableFunction, ObjectContextMenuGroup.Sequence, ObjectContextMenuGroup.Synonym, ObjectContextMenuGroup.UserDefinedDataType,
				ObjectContextMenuGroup.UserDefinedTableType, ObjectContextMenuGroup.DdlTrigger, ObjectContextMenuGroup.SqlAssembly, ObjectContextMenuGroup.User,
				ObjectContextMenuGroup.Role, ObjectContextMenuGroup.Schema, ObjectContextMenuGroup.SecurityPolicy, ObjectContextMenuGroup.Job, ObjectContextMenuGroup.TableData,
			};
			foreach (var type in types)
			{
				var obj = new DBObject(type, "Server=srv", db, "Thing", DBObject.TypeHasSchema(type) ? "sales" : "");
				var path = Path.Combine(_dir, connection.GetPathToDepth_Relative(obj, VersionControlSystem.CommitContext_Type.Item));
				Directory.CreateDirectory(Path.GetDirectoryName(path));

				File.WriteAllText(path, "PRINT 1".PrependScriptHeader(type, obj.Schema, obj.Name));
				Assert.True(SqlObjectIdentifier.TryIdentifyObject(new Uri(path), connection, out var fromHeader), type.ToString());
				Assert.Equal((type, "Thing", obj.Schema), (fromHeader.Type, fromHeader.Name, fromHeader.Schema));

				File.WriteAllText(path, "PRINT 1");
				Assert.True(SqlObjectIdentifier.TryIdentifyObject(new Uri(path), connection, out var fromFolder), type.ToString());
				Assert.Equal((type, "Thing", obj.Schema), (fromFolder.Type, fromFolder.Name, fromFolder.Schema));
			}
			Assert.Equal(Path.Combine("Repo", "srv", "Shop", "sales", "Procedures", "Thing.sql"), connection.GetPathToDepth_Relative(new DBObject(ObjectContextMenuGroup.Procedure, "Server=srv", db, "Thing", "sales"), VersionControlSystem.CommitContext_Type.Item));
			Assert.Equal(Path.Combine("Repo", "srv", "Shop", "Data", "sales", "Thing.sql"), connection.GetPathToDepth_Relative(new DBObject(ObjectContextMenuGroup.TableData, "Server=srv", db, "Thing", "sales"), VersionControlSystem.CommitContext_Type.Item));
		}

		[Fact]
		public void FunctionsInACombinedFolderAndScriptsOutsideTheLayoutAreIdentifiedByParsing()
		{
			var connection = new ConnectionInfo { PutSchemaInFileName = true, PathCombineFunctions = true };
			var function = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "Function")).FullName, "dbo.TopOrders.sql");
			File.WriteAllText(function, "CREATE FUNCTION dbo.TopOrders() RETURNS TABLE AS RETURN SELECT 1 AS a");
			Assert.True(SqlObjectIdentifier.TryIdentifyObject(new Uri(function), connection, out var f));
			Assert.Equal((ObjectContextMenuGroup.TableFunction, "TopOrders", "dbo"), (f.Type, f.Name, f.Schema));

			var loose = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "misc")).FullName, "anything.sql");
			File.WriteAllText(loose, "CREATE SEQUENCE sales.OrderNo AS int START WITH 1\r\nGO\r\n");
			Assert.True(SqlObjectIdentifier.TryIdentifyObject(new Uri(loose), connection, out var s));
			Assert.Equal((ObjectContextMenuGroup.Sequence, "OrderNo", "sales"), (s.Type, s.Name, s.Schema));
		}

		[Fact]
		public void StaticDataLoaderTakesHeaderedAndHeaderlessScriptsUnderTheDataFolderOnly()
		{
			var connection = new ConnectionInfo { StaticDataFolderName = "Reference" };
			var scripts = StaticDataScriptLoader.LoadDiscoveredScripts(new[]
			{
				("INSERT 1".PrependScriptHeader(ObjectContextMenuGroup.TableData, "dbo", "Colors"), "Shop/Reference/x/whatever.sql"),
				("INSERT 2", "Shop/Reference/ref/Sizes.sql"),
				("CREATE PROCEDURE p AS SELECT 1".PrependScriptHeader(ObjectContextMenuGroup.Procedure, "dbo", "p"), "Shop/Reference/dbo/p.sql"),
				("INSERT 3", "Shop/Data/dbo/Other.sql"),
			}, connection);

			Assert.Equal(new[] { ("dbo", "Colors"), ("ref", "Sizes") }, scripts.Select(x => (x.Schema, x.Name)));
		}

		[Fact]
		public void UpsertScriptWritesValuesAsCultureFreeLiterals()
		{
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var metadata = new StaticDataUpsertExporter.TableMetadata("dbo", "Customer", new[]
				{
					new Column("Id", SqlDbType.Int, true, true, false, "INT", null, false),
					new Column("Name", SqlDbType.NVarChar, false, false, false, "NVARCHAR(50)", null, false),
					new Column("Limit", SqlDbType.Decimal, false, false, false, "DECIMAL(9, 2)", null, false),
					new Column("Since", SqlDbType.DateTime2, false, false, false, "DATETIME2(7)", null, false),
					new Column("Photo", SqlDbType.VarBinary, false, false, true, "VARBINARY(MAX)", null, false),
					new Column("Note", SqlDbType.NVarChar, false, false, true, "NVARCHAR(MAX)", null, false),
				});
				var data = new DataTable();
				foreach (var c in metadata.Columns) data.Columns.Add(c.Name, typeof(object));
				data.Rows.Add(7, "O'Brien", 1234.5m, new DateTime(2020, 1, 2, 3, 4, 5), new byte[] { 1, 171 }, DBNull.Value);

				var script = StaticDataUpsertExporter.BuildScript(metadata, data, null);

				Assert.Contains("(7, N'O''Brien', 1234.5, '2020-01-02T03:04:05.0000000', 0x01AB, NULL);", script);
				Assert.Contains("SET IDENTITY_INSERT [dbo].[Customer] ON;", script);
				Assert.Contains(StaticDataUpsertExporter.BuildDeterministicTempTableName("dbo", "Customer"), script);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void InsertScriptPutsAtMostBatchSizeRowsInEachInsert()
		{
			var data = new DataTable();
			data.Columns.Add("Id", typeof(int));
			foreach (var id in new[] { 1, 2, 3 }) data.Rows.Add(id);

			var script = DataInsertExporter.BuildScript("[dbo].[T]", new[] { ("Id", SqlDbType.Int, (string)null) }, true, data, 2, null);

			Assert.Equal(2, script.Split('\n').Count(l => l.StartsWith("INSERT INTO [dbo].[T] ([Id]) VALUES")));
			Assert.Contains("    (2);", script);
			Assert.Contains("SET IDENTITY_INSERT [dbo].[T] OFF;", script);
		}

		[Fact]
		public void ExtendedPropertyIsParsedFromOneAddStatementOnly()
		{
			const string script = "EXEC sys.sp_addextendedproperty @name=N'MS_Description', @value=N'Lists orders', @level0type=N'SCHEMA', @level0name=N'dbo', @level1type=N'PROCEDURE', @level1name=N'GetOrders'";
			Assert.True(ExtendedProperty.TryParse(script, out var ep));
			Assert.Equal(("MS_Description", "Lists orders", "dbo", "GetOrders"), (ep.Name, ep.Value, ep.Schema, ep.Procedure));
			Assert.Equal(script, ep.GetScript());

			Assert.False(ExtendedProperty.TryParse("EXEC dbo.Other @name=N'a', @value=N'b'", out _));
			Assert.False(ExtendedProperty.TryParse(script + "\r\n" + script, out _));
		}

		[Fact]
		public void MsSqlUsesTheSsmsConnectionAndDoesNotRetryAPermanentError()
		{
			var result = new DataSet();
			Assert.Same(result, new MsSql("Server=none", sql => result).ExecuteDataSet("SELECT 1"));

			int calls = 0;
			var error = Assert.Throws<InvalidOperationException>(() => new MsSql("Server=none", sql => { calls++; throw new InvalidOperationException("Invalid column name 'x'"); }).ExecuteDataSet("SELECT x"));
			Assert.Equal(("Invalid column name 'x'", 1), (error.Message, calls));
		}
	}
}
