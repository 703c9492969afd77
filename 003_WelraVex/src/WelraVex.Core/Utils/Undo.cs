/*
 * Builds an undo script for one database object by scripting it from the live database and
 * fetching the chosen revision from a folder or version-control repository. If the two differ, it
 * returns either the repository text itself or a DacFx deployment script that moves the database
 * back to that revision. UndoAsync drives the flow and uses AddBatchTerminators to give both
 * scripts GO separators before comparing them. UndoAsyncComparingScriptsWithSubstitution extracts
 * the live database twice and swaps the repository's objects into one copy's model, using
 * GetReplacedObjects to clear replaced tables first. It then diffs that copy against the untouched
 * extract, with progress and cancellation flowing through one shared SteadyProgress.
 */
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.VCS;
using WelraVex.Logging;
using SchemaModel = Microsoft.SqlServer.Dac.Model;
using MSBuild.Sdk.SqlProj.DacpacTool;
using WelraVex.Utils.Dac;
using static WelraVex.Forms.CommitProgressForm;
using static WelraVex.Forms.HistoryFormModel;
using WelraVex.Forms;
using SqlServerVersion = Microsoft.SqlServer.Dac.Model.SqlServerVersion;

namespace WelraVex.Utils
{
	/// <summary>
	/// Holds no state of its own; data moves only through parameters and the MemoryStreams each
	/// method creates and disposes.
	/// </summary>
	internal static class Undo
	{
		/// <summary>
		/// Treats two model objects as equal when their names render to the same string, so Except
		/// matches them by name rather than by reference.
		/// </summary>
		internal class TSqlObjectNameComparer : IEqualityComparer<SchemaModel.TSqlObject>
		{
			public bool Equals(SchemaModel.TSqlObject x, SchemaModel.TSqlObject y)
			{
				return x.Name.ToString() == y.Name.ToString();
			}

			public int GetHashCode(SchemaModel.TSqlObject obj)
			{
				return obj.Name.ToString().GetHashCode();
			}
		}

		/// <summary>
		/// Returns the script to run against the database, or null when a Git, Subversion or TFS
		/// revision pick is not successful; no-op and failure cases surface as
		/// OperationAbortedException. The live object is scripted twice: once for a plain text
		/// comparison with the repository script, then again with system names for the model-based
		/// path.
		/// </summary>
		public static async Task<string> UndoAsync(VCSFile vcsFile, DBObject datum, IProgress<WelraVex.Forms.CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, Action startCommit, IWin32Window parentWindow = null)
		{
			try
			{
				using (var sp = new SteadyProgress(progress, cancellationToken))
				using (var smo = new SMOOperations(datum.ConnectionString, datum.Server, datum.Database, cancellationToken))
				{
					// BUILD: object script (database script)
					datum.GenerateScript(smo);

					// The connection settings decide whether a header is added and whether CREATE
					// OR ALTER is used in the database script before it is compared with the
					// repository text below.
					var connection = ConnectionInfo.Load(datum.DatabaseContext);

					datum.PrepScriptForCompare(false);

					if (connection.IncludeScriptHeader)
						datum.AddScriptHeader();
					else
						datum.TrimScriptHeaderSpacing();

					if (connection.UseCreateOrAlter)
						datum.ConvertToCreateOrAlter();

					// LOAD: repository script
					string scriptFromRepo;
					// Folder reads the stored script directly, the three VCS types open a revision
					// picker through HistoryForm, and any other type leaves the script null so the
					// check below aborts.
					switch (connection.Type)
					{
						case VersionControlSystem.VCS_Type.Folder:
							{
								SteadyProgress.ICounter counter = sp.GetConstantThrobber(MessageType.Reading, "Fetching repository script... {0}");
								try
								{
									scriptFromRepo = await vcsFile.GetRepoScriptAsync();
								}
								finally
								{
									counter?.Dispose();
								}
							}
							break;

						case VersionControlSystem.VCS_Type.Git:
							{
								var historyResult = await HistoryForm.GetRevision(connection, HistoryFormModel.ContextType.Item, parentWindow, progress, cancellationToken, startCommit, new[] { datum });
								// An unsuccessful pick ends the undo with a null result instead of
								// an exception.
								if (!historyResult.IsSuccessful)
									return null;

								// A successful pick with no result still yields null here and is
								// reported as no revision found.
								scriptFromRepo = historyResult.Result?.Script;
							}
							break;

						case VersionControlSystem.VCS_Type.Subversion:
							{
								var historyResult = await HistoryForm.GetRevision(connection, HistoryFormModel.ContextType.Item, parentWindow, progress, cancellationToken, startCommit, new[] { datum });
								if (!historyResult.IsSuccessful)
									return null;

								scriptFromRepo = historyResult.Result?.Script;
							}
							break;

						case VersionControlSystem.VCS_Type.TFS:
							{
								var historyResult = await HistoryForm.GetRevision(connection, HistoryFormModel.ContextType.Item, parentWindow, progress, cancellationToken, startCommit, new[] { datum });
								if (!historyResult.IsSuccessful)
									return null;

								scriptFromRepo = historyResult.Result?.Script;
							}
							break;

						default:
							scriptFromRepo = null;
							break;
					}

					if (scriptFromRepo == null)
					{
						throw new OperationAbortedException(MessageType.Info, "No revision script found.");
					}

					// Exact text comparison, so any difference, including whitespace, moves on to
					// the next steps.
					if (scriptFromRepo == datum.Script)
					{
						throw new OperationAbortedException(MessageType.Info, "Scripts are identical.  Nothing to undo.");
					}

					// Quick undo: for anything but procedures, with UndoQuick set, the repository
					// script is returned as is, without model comparison.
					if (datum.DataObjectType != Framework.ObjectContextMenuGroup.Procedure && Settings.CurrentSettings.UndoQuick)
					{
						return scriptFromRepo;
					}

					string scriptFromDb;
					SqlServerVersion serverVersion;
					string dbName;
					using (sp.GetConstantThrobber(MessageType.Reading, "Fetching database script... {0}"))
					{
						// Set SMO to retrieve system objects, so the script is generated correctly
						var originalIncludeSystemNames = smo.ThrowIfNull(nameof(smo))?.IncludeSystemNames ?? false;
						// System names are switched on only for this regeneration and the previous
						// value is put back right after, because the same smo instance served the
						// first scripting call.
						smo.IncludeSystemNames = true;

						datum.GenerateScript(smo, null, true);

						smo.IncludeSystemNames = originalIncludeSystemNames;

						scriptFromDb = datum.Script;
						// GetVersion throws IndexOutOfRangeException for an unrecognized version,
						// before any dacpac work starts.
						serverVersion = GetVersion(datum.DatabaseContext);
						dbName = datum.Database;
					}

					using (sp.GetConstantThrobber(MessageType.Preparing, "Identifying batches... {0}"))
					{
						// Both scripts get a GO after each statement that lacks one, parsed with
						// the grammar for the server's version, on the thread pool.
						scriptFromRepo = await Task.Run(() => AddBatchTerminators(scriptFromRepo, serverVersion));
						scriptFromDb = await Task.Run(() => AddBatchTerminators(scriptFromDb, serverVersion));
					}

					// Compare scripts and stop if necessary
					if (scriptFromRepo == scriptFromDb)
					{
						throw new OperationAbortedException(MessageType.Info, "Scripts are identical - nothing to undo.");
					}

					// UNDO
					string scriptForDb = await Task.Run(() => UndoAsyncComparingScriptsWithSubstitution(scriptFromRepo, datum.ConnectionString, dbName, serverVersion, cancellationToken, sp));
					// Only scriptFromRepo reaches the comparison step; the database side is
					// extracted fresh from the connection there, so scriptFromDb serves only the
					// equality check above.
					if (scriptForDb == null)
					{
						throw new OperationAbortedException(MessageType.Error, "Script generator output was empty.");
					}

					return scriptForDb;
				}
			}
			catch (DacServicesException ex)
			{
				// DacFx messages are logged by prefix and number only, while their text goes to
				// the progress view; the original exception is then replaced by an abort.
				if (ex.Messages.Count > 0)
				{
					foreach (var message in ex.Messages)
					{
						Logging.ApplicationLog.Error("UndoError", $"{message.Prefix}{message.Number}");
						progress.Error(message.Message);
					}

					throw new OperationAbortedException(MessageType.Error, $"Unable to build script");
				}
				else
				{
					// Without messages, the exception is logged twice with different final flags
					// around reporting its innermost message, then rethrown unchanged.
					ExceptionHandler.Log(ex, nameof(UndoAsync), null, false);

					var innerex = ex.GetInnermostException();

					Logging.ApplicationLog.Error("UndoError", innerex.Message ?? "");
					progress.Error(innerex.Message);

					ExceptionHandler.Log(ex, nameof(UndoAsync), null, true);

					throw;
				}
			}
			catch (Exception ex) when (!ex.IsRoutine())
			{
				// Exceptions that IsRoutine accepts skip this clause and propagate without
				// logging.
				ExceptionHandler.Log(ex, nameof(UndoAsync), null, true);
				throw;
			}
		}

		/// <summary>
		/// Maps the server's major version to a DacFx version; Azure takes precedence over the
		/// version string. For example "15.0.2000.5" splits to "15" and maps to Sql150, while a
		/// string without a dot or with a major outside 9 to 16 throws.
		/// </summary>
		private static SchemaModel.SqlServerVersion GetVersion(DatabaseContext db)
		{
			if (db.IsSqlAzure)
				return SchemaModel.SqlServerVersion.SqlAzure;

			if (!db.ServerVersion.Contains("."))
				throw new IndexOutOfRangeException($"Unable to identify server version {db.ServerVersion} (edition: {db.ServerEdition})");

			// https://www.sqlservercentral.com/blogs/down-memory-lane-sql-server-versions
			switch (db.ServerVersion.Split('.')[0])
			{
				case "9": return SchemaModel.SqlServerVersion.Sql90; // SQL Server 2005	9.00.1xxx
				case "10": return SchemaModel.SqlServerVersion.Sql100; // SQL Server 2008	10.0.xxxx
				case "11": return SchemaModel.SqlServerVersion.Sql110; // SQL Server 2012	11.0.xxxx
				case "12": return SchemaModel.SqlServerVersion.Sql120; // SQL Server 2014	12.0.xxxx
				case "13": return SchemaModel.SqlServerVersion.Sql130; // SQL Server 2016	13.0.xxxx
				case "14": return SchemaModel.SqlServerVersion.Sql140; // SQL Server 2017	14.0.xxxx
				case "15": return SchemaModel.SqlServerVersion.Sql150; // SQL Server 2019	15.0.xxxx
				case "16": return SchemaModel.SqlServerVersion.Sql160; // SQL Server 2022	16.0.xxxx
				default: throw new IndexOutOfRangeException($"Unable to identify server version {db.ServerVersion} (edition: {db.ServerEdition})");
			}
		}

		/// <summary>
		/// Builds a dacpac from the repository script alone and lets DacServices compare it against
		/// the live database named dbName. DropObjectsNotInSource stays at its default of false, so
		/// objects missing from the script are not dropped.
		/// </summary>
		private static string UndoAsyncToDb(string scriptFromRepo, string connectionString, string dbName, SqlServerVersion serverVersion, CancellationToken cancellationToken)
		{
			using (var s = new System.IO.MemoryStream())
			{
				var dp = BuildDacpac(s, scriptFromRepo, "Repo.sql", serverVersion, null);

				var dbOptions = new DacDeployOptions
				{
					DoNotEvaluateSqlCmdVariables = true,
					CommentOutSetVarDeclarations = false,
				};

				var ds = new DacServices(connectionString);

				return ds.GenerateDeployScript(dp, dbName, dbOptions, cancellationToken);
			}
		}

		/// <summary>
		/// Diffs two script-built dacpacs without a connection: the repository package is the
		/// source, the database package the target, and DropObjectsNotInSource removes anything
		/// found only in the database script.
		/// </summary>
		private static string UndoAsyncComparingScripts(string scriptFromRepo, string scriptFromDb, string dbName, SqlServerVersion serverVersion)
		{
			using (var sr = new System.IO.MemoryStream())
			{
				using (var sd = new System.IO.MemoryStream())
				{
					var repoDacpac = BuildDacpac(sr, scriptFromRepo, "Repo.sql", serverVersion, null);

					var dbDacpac = BuildDacpac(sd, scriptFromDb, "Database.sql", serverVersion, null);

					var dbOptions = new DacDeployOptions
					{
						DoNotEvaluateSqlCmdVariables = true,
						CommentOutSetVarDeclarations = false,
						DropObjectsNotInSource = true,
					};

					return DacServices.GenerateDeployScript(repoDacpac, dbDacpac, dbName, dbOptions);
				}
			}
		}

		/// <summary>
		/// sr holds the repository package, sd a database extract that becomes the modified
		/// baseline, and su a second untouched extract used as the deploy target.
		/// </summary>
		private static string UndoAsyncComparingScriptsWithSubstitution(string scriptFromRepo, string connectionString, string dbName, SqlServerVersion serverVersion, CancellationToken cancellationToken, SteadyProgress sp)
		{
			using (var sr = new System.IO.MemoryStream())
			{
				using (var sd = new System.IO.MemoryStream())
				{
					using (var su = new System.IO.MemoryStream())
					{
						using (var repoDacpac = BuildDacpac(sr, scriptFromRepo, "Repo.sql", serverVersion, sp))
						using (var dbDacpac = BuildDacpacFromDatabase(sd, connectionString, dbName, serverVersion, cancellationToken, sp))
						using (var dbDacpacUpd = BuildDacpacFromDatabase(su, connectionString, dbName, serverVersion, cancellationToken, sp))
						{
							SchemaModel.TSqlModel combinedModel;
							SchemaModel.TSqlModel repoModel;
							IEnumerable<SchemaModel.TSqlObject> repoObjects;
							using (sp.GetConstantThrobber(MessageType.Preparing, "Building database model... {0}"))
							{
								// Loaded from sd, the stream behind dbDacpac, as a script-backed
								// model so its objects keep the source names that DeleteObjects
								// targets.
								combinedModel = SchemaModel.TSqlModel.LoadFromDacpac(sd, new SchemaModel.ModelLoadOptions { LoadAsScriptBackedModel = true });
							}

							using (sp.GetConstantThrobber(MessageType.Preparing, "Building repository model... {0}"))
							{
								// Model errors in the repository script are tolerated here because
								// BuildDacpac has already validated it with its own ignore list.
								repoModel = SchemaModel.TSqlModel.LoadFromDacpac(sr, new SchemaModel.ModelLoadOptions { LoadAsScriptBackedModel = true, ThrowOnModelErrors = false });

								// The query is lazy and is re-run each time repoObjects is
								// enumerated.
								repoObjects = repoModel.GetObjects(SchemaModel.DacQueryScopes.UserDefined, SchemaModel.ModelSchema.SchemaInstance.TopLevelTypes.ToArray())
								// database options are not replaced
								.Where(x => x.ObjectType != SchemaModel.ModelSchema.DatabaseOptions);
							}

							// GetReplacedObjects is an iterator, so its table deletions run only
							// when Except enumerates it inside ReplaceSchemaObjects, not at this
							// line.
							var skippedRepoObjects = GetReplacedObjects(combinedModel, repoObjects, sp);

							// Replaced tables and their children are excluded by name, so only the
							// remaining repository objects are deleted by source name.
							ReplaceSchemaObjects(combinedModel, repoObjects.Except(skippedRepoObjects, new TSqlObjectNameComparer()));

							using (sp.GetConstantThrobber(MessageType.Progress, "Applying changes... {0}"))
							{
								// The whole repository script is added as one new source,
								// re-creating every object just removed from the model.
								combinedModel.AddObjects(scriptFromRepo, new SchemaModel.TSqlObjectOptions { });
							}

							using (sp.GetConstantThrobber(MessageType.Progress, "Updating database model... {0}"))
							{
								// Writes the combined model back into dbDacpac, making it the
								// desired state, while dbDacpacUpd stays the plain extract of the
								// live database.
								dbDacpac.UpdateModel(combinedModel, new PackageMetadata
								{
									Name = "WelraVex Undo",
									Version = Common.ProductVersion.ToString(),
									Description = "Modified baseline for undo script generation",
								});
							}

							var deployOptions = new DacDeployOptions
							{
								DoNotEvaluateSqlCmdVariables = true,
								CommentOutSetVarDeclarations = false,
								DropObjectsNotInSource = true,
							};

							using (sp.GetConstantThrobber(MessageType.Progress, "Generating deployment script... {0}"))
							{
								// With the modified baseline as source and the untouched extract
								// as target, the script brings the live database to the
								// repository's version of the objects; DropObjectsNotInSource
								// drops whatever the combined model no longer holds.
								return DacServices.GenerateDeployScript(dbDacpac, dbDacpacUpd, dbName, deployOptions);
							}
						}
					}
				}
			}

			// Deletes from dbModel whatever was loaded under each repository object's source name,
			// falling back to its name text. Count() enumerates the lazy sequence once, and the
			// loop enumerates it again.
			void ReplaceSchemaObjects(SchemaModel.TSqlModel dbModel, IEnumerable<SchemaModel.TSqlObject> repoObjects)
			{
				int total = repoObjects.Count();

				if (total == 0)
					return;

				using (var counter = sp.GetCounter(MessageType.Progress, "Analyzing schema changes... {0}", total))
				{
					foreach (var x in repoObjects)
					{
						string? sourceName = x.GetSourceInformation()?.SourceName ?? x.Name.ToString();
						if (!string.IsNullOrWhiteSpace(sourceName))
						{
							dbModel.DeleteObjects(sourceName);
							// Only objects with a usable name advance the counter, so it can
							// finish below total.
							counter.Increment();
						}
					}
				}
			}
		}

		/// <summary>
		/// Extracts the live database schema into s and reopens it as an in-memory package with
		/// read-write access, so UpdateModel can later rewrite it.
		/// </summary>
		private static DacPackage BuildDacpacFromDatabase(Stream s, string connectionString, string dbName, SchemaModel.SqlServerVersion serverVersion, CancellationToken cancellationToken, SteadyProgress sp)
		{
			using (sp.GetConstantThrobber(MessageType.Reading, "Reading database state... {0}"))
			{
				var dservice = new DacServices(connectionString);
				var eopt = new DacExtractOptions();
				dservice.Extract(s, dbName, nameof(WelraVex), Common.ProductVersionComponents, null, null, eopt, cancellationToken);

				return DacPackage.Load(s, DacSchemaModelStorageType.Memory, FileAccess.ReadWrite);
			}
		}

		/// <summary>
		/// Compiles sqlScript into a dacpac written to s; sp may be null, as the two offline
		/// comparison methods pass. The listed rule code is ignored both in validation and when
		/// saving, other model errors are each logged and the first is thrown, and a null script
		/// gives a package with no input.
		/// </summary>
		private static DacPackage BuildDacpac(Stream s, string sqlScript, string fileName, SchemaModel.SqlServerVersion serverVersion, SteadyProgress sp)
		{
			using (sp?.GetConstantThrobber(MessageType.Preparing, "Processing script... {0}"))
			{
				var ignoredErrors = new List<string> { "SR0029" };

				var pb = new PackageBuilder();
				pb.SetMetadata(nameof(WelraVex) + " " + nameof(Undo), Common.ProductVersion.ToString());
				pb.UsingVersion(serverVersion);
				if (sqlScript != null)
					pb.AddInput(sqlScript, fileName);

				if (!pb.ValidateModel_Ext(ignoredErrors, out var modelErrors))
				{
					foreach (var modelErr in modelErrors)
					{
						ExceptionHandler.Log(new Exception($"Model validation error: {modelErr}"), nameof(BuildDacpac), null, false);
					}

					throw new Exception($"Validation error: {modelErrors.First()}");
				}

				var po = new PackageOptions { IgnoreValidationErrors = ignoredErrors };

				return pb.SaveToDacPackage(ref s, po);
			}
		}

		/// <summary>
		/// Lazily yields repository tables that already exist in dbModel, with their top-level
		/// children, after deleting the database copy of each such table and of every child that
		/// can be uniquely identified. Tables new in the repository are neither deleted nor yielded
		/// and are left to ReplaceSchemaObjects.
		/// </summary>
		internal static IEnumerable<SchemaModel.TSqlObject> GetReplacedObjects(SchemaModel.TSqlModel dbModel, IEnumerable<SchemaModel.TSqlObject> repoObjects, SteadyProgress sp)
		{
			int total = repoObjects.Where(x => x.ObjectType == SchemaModel.ModelSchema.Table).Count();
			if (total == 0)
				yield break;

			using (var counter = sp.GetCounter(MessageType.Progress, "Analyzing table changes... {0}", total))
			{
				foreach (var repoTable in repoObjects.Where(x => x.ObjectType == SchemaModel.ModelSchema.Table))
				{
					var dbTable = dbModel.GetObject(SchemaModel.ModelSchema.Table, repoTable.Name, SchemaModel.DacQueryScopes.UserDefined);
					// A table that exists only in the repository has nothing to remove here.
					if (dbTable == null)
						continue;

					foreach (var dbChild in dbTable.GetChildren().Where(x => SchemaModel.ModelSchema.SchemaInstance.TopLevelTypes.Contains(x.ObjectType)))
					{
						var sourceName = dbChild.Name.ToString();
						// A child can be deleted by its own name only when that name, used as a
						// source name, finds exactly this object; otherwise the source it was
						// loaded from is tried.
						if (!UniquelyIdentify(sourceName, dbChild.ObjectType, dbChild.Name.ToString()))
						{
							sourceName = dbChild.GetSourceInformation()?.SourceName;
							// A child defined in the table's own source goes away with the table
							// delete below, so it is skipped here.
							if (sourceName == dbTable.Name.ToString())
								continue;

							if (!UniquelyIdentify(sourceName, dbChild.ObjectType, dbChild.Name.ToString()))
							{
								sp.Warn($"Unable to uniquely identify {dbChild.ObjectType.Name} {dbChild.Name}");
								ApplicationLog.Warn("UndoWarning", $"UniquelyIdentify failed ({dbChild.ObjectType.Name})");
								continue;
							}
						}

						dbModel.DeleteObjects(sourceName);

						// Re-querying after the delete reveals objects that DeleteObjects could
						// not remove; these produce a warning, not an error.
						if (dbModel.GetObject(dbChild.ObjectType, dbChild.Name, SchemaModel.DacQueryScopes.UserDefined) != null)
						{
							sp.Warn($"Unable to modify {dbChild.ObjectType.Name} {dbChild.Name}");
							ApplicationLog.Warn("UndoWarning", $"Child delete failed ({dbChild.ObjectType.Name})");
						}
					}

					dbModel.DeleteObjects(dbTable.Name.ToString());

					if (dbModel.GetObject(dbTable.ObjectType, dbTable.Name, SchemaModel.DacQueryScopes.UserDefined) != null)
					{
						sp.Warn($"Unable to modify table {dbTable.Name}");
						ApplicationLog.Warn("UndoWarning", "Table delete failed");
					}

					counter.Increment();
					// The repository table and its children are yielded so the caller excludes
					// them from the source-name deletion pass; AddObjects later re-creates them
					// from the repository script.
					yield return repoTable;

					foreach (var repoChild in repoTable.GetChildren().Where(x => SchemaModel.ModelSchema.SchemaInstance.TopLevelTypes.Contains(x.ObjectType)))
						yield return repoChild;
				}
			}

			// True only when a non-blank source name resolves to exactly one object of the
			// expected type and name; a source that also defines another object fails the count
			// check.
			bool UniquelyIdentify(string sourceName, SchemaModel.ModelTypeClass expectedType, string expectedName)
			{
				if (string.IsNullOrWhiteSpace(sourceName))
					return false;

				var original = dbModel.GetObjects(sourceName);

				return original != null && original.Count() == 1 && original.First().ObjectType == expectedType && original.First().Name.ToString() == expectedName;
			}
		}

		#region Batch Terminators

		/// <summary>
		/// Reparses the script so every statement ends with a GO line; null passes through as null,
		/// and Azure uses the 160 grammar.
		/// </summary>
		internal static string AddBatchTerminators(string script, SchemaModel.SqlServerVersion serverVersion)
		{
			if (script == null)
				return null;

			TSqlParser parser;
			switch (serverVersion)
			{
				case SchemaModel.SqlServerVersion.Sql90: parser = new TSql90Parser(false); break;
				case SchemaModel.SqlServerVersion.Sql100: parser = new TSql100Parser(false); break;
				case SchemaModel.SqlServerVersion.Sql110: parser = new TSql110Parser(false); break;
				case SchemaModel.SqlServerVersion.Sql120: parser = new TSql120Parser(false); break;
				case SchemaModel.SqlServerVersion.Sql130: parser = new TSql130Parser(false); break;
				case SchemaModel.SqlServerVersion.Sql140: parser = new TSql140Parser(false); break;
				case SchemaModel.SqlServerVersion.Sql150: parser = new TSql150Parser(false); break;
				case SchemaModel.SqlServerVersion.Sql160: parser = new TSql160Parser(false); break;
				case SchemaModel.SqlServerVersion.SqlAzure: parser = new TSql160Parser(false); break;
				default: throw new IndexOutOfRangeException($"Unable to parse script, unhandled server version {serverVersion}");
			}

			TSqlScript scriptModel = null;
			// Each parse that fails with a 46010 error mentioning CREATE or EXECUTE inserts a GO
			// at the error offset and retries. After ten insertions checkForRetry is turned off,
			// so the next parse either succeeds or throws.
			int loopCount = 10;
			bool checkForRetry = true;

			do
			{
				ParseError retryableError;
				scriptModel = GetNormalScript(script, parser, checkForRetry, out retryableError);

				if (retryableError != null)
				{
					if (loopCount-- <= 0)
					{
						checkForRetry = false;
						continue;
					}

					// The inserted GO starts a new batch right before the statement that must lead
					// one, such as a CREATE VIEW that follows another statement.
					script = script.Insert(retryableError.Offset, $"{System.Environment.NewLine}GO{System.Environment.NewLine}{System.Environment.NewLine}");
				}
			} while (scriptModel == null);

			// Statements of all batches in script order, so each statement's last token is reached
			// before the next one's.
			List<TSqlStatement> statements = scriptModel.Batches
				.SelectMany(batch => batch.Statements)
				.ToList();

			// Helper to decide if a token should be considered non-trivia when scanning forward for a potential existing GO
			static bool NextNonTriviaTokenIsGo(IList<TSqlParserToken> tokens, int startIndex)
			{
				// Whitespace and comments are skipped, the first other token decides, and reaching
				// the end means no GO follows.
				for (int i = startIndex; i < tokens.Count; i++)
				{
					var tk = tokens[i];
					switch (tk.TokenType)
					{
						case TSqlTokenType.WhiteSpace:
						case TSqlTokenType.SingleLineComment:
						case TSqlTokenType.MultilineComment:
							continue; // still trivia
						default:
							return string.Equals(tk.Text, "GO", StringComparison.OrdinalIgnoreCase);
					}
				}
				return false;
			}

			// With no statements, such as a script of comments only, the text returns unchanged
			// apart from any GO the retry loop inserted.
			if (statements.Count == 0)
				return script;

			var tokensList = scriptModel.ScriptTokenStream ?? Array.Empty<TSqlParserToken>();
			if (tokensList.Count == 0)
				return script;

			// The capacity is only a starting estimate for the rebuilt text.
			var rebuiltScript = new StringBuilder(script.Length + statements.Count * 6);
			int nextStatementIndex = 0;

			// Every token is copied back verbatim, including those after the last statement, so
			// the output is the input plus the added separators.
			for (int tokenIndex = 0; tokenIndex < tokensList.Count; tokenIndex++)
			{
				var tk = tokensList[tokenIndex];
				rebuiltScript.Append(tk.Text);

				if (nextStatementIndex >= statements.Count)
					continue;

				var currentStatement = statements[nextStatementIndex];

				if (tokenIndex == currentStatement.LastTokenIndex)
				{
					// An existing GO after the statement is kept and no second one is added.
					if (NextNonTriviaTokenIsGo(tokensList, tokenIndex + 1))
					{
						nextStatementIndex++;
						continue;
					}

					// Example: two statements with no GO between them get "\r\nGO\r\n\r\n" after
					// the first and "\r\nGO" after the second; the blank line is omitted after the
					// last statement.
					rebuiltScript.Append("\r\nGO");
					if (nextStatementIndex < statements.Count - 1)
					{
						rebuiltScript.Append("\r\n\r\n");
					}
					nextStatementIndex++;
				}
			}
			return rebuiltScript.ToString();
		}

		/// <summary>
		/// On parse errors with checkForRetry set, returns null and hands back the first 46010
		/// error mentioning CREATE or EXECUTE, even if other errors exist. Otherwise every error is
		/// logged and the first is thrown, and a result that is not a TSqlScript raises
		/// InvalidOperationException.
		/// </summary>
		internal static TSqlScript GetNormalScript(string script, TSqlParser parser, bool checkForRetry, out ParseError retryableError)
		{
			retryableError = null;

			TSqlFragment scriptFragment;
			IList<ParseError> parserErrors;
			using (var scriptReader = new StringReader(script))
				scriptFragment = parser.Parse(scriptReader, out parserErrors);

			if (parserErrors.Count > 0)
			{
				if (checkForRetry)
				{
					// 46010 "{0}" must be the first statement in a query batch.
					// https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/mssqlserver-46010-database-engine-error?view=sql-server-ver16
					retryableError = parserErrors.FirstOrDefault(x => (x.Number == 46010 && (x.Message.Contains("CREATE") || x.Message.Contains("EXECUTE"))));
				}

				if (retryableError != null)
					return null;

				foreach (var pe in parserErrors)
					ExceptionHandler.Log(new Exception($"Parse error: ({pe.Line},{pe.Column},{pe.Offset}) ({pe.Number}) {pe.Message}"), nameof(AddBatchTerminators), null, false);

				throw new Exception($"Parse error: {parserErrors[0].Message}");
			}

			var result = scriptFragment as TSqlScript;
			if (!(scriptFragment is TSqlScript))
				throw new InvalidOperationException($"Script parse mismatched type: {scriptFragment.GetType().FullName}");

			return result;
		}

		#endregion Batch Terminators

		#region Debug

		/// <summary>
		/// Lists the model's user-defined top-level objects as "type | name" lines, sorted, one per
		/// line.
		/// </summary>
		internal static string Describe(SchemaModel.TSqlModel model)
		{
			// DEBUG UTILITY

			// Get all objects in the model
			var allObjects = model.GetObjects(
					SchemaModel.DacQueryScopes.UserDefined,
					SchemaModel.ModelSchema.SchemaInstance.TopLevelTypes.ToArray())
				.Select(x => $"{x.ObjectType.Name} | {x.Name}");

			var joined = string.Join(Environment.NewLine, allObjects.OrderBy(x => x));
			return joined;
		}

		#endregion Debug
	}
}
