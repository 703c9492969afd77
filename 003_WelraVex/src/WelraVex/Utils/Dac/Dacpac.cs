/*
 * Holds a DacFx package in a memory stream, built either by extracting a live database or by
 * compiling scripts through a PackageBuilder, so that two of them can be compared into a
 * deployment script. LoadFromDatabase and LoadFromScripts report progress through the
 * SteadyProgress they are given and honour the cancellation token. LoadFromScripts needs a target
 * version, which GetServerVersion derives from a DatabaseContext. Each Dacpac owns its package and
 * the stream behind it, and releases both in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using MSBuild.Sdk.SqlProj.DacpacTool;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils.Dac;
using MessageType = WelraVex.Forms.CommitProgressForm.MessageType;

namespace WelraVex.Utils
{
	/// <summary>
	/// A DacFx package built from a live database or from scripts, held in memory; compared by GenerateDeploymentScript (Deploy).
	/// </summary>
	internal sealed class Dacpac : IDisposable
	{
		// "SR0029" as in Undo: a code-analysis rule, not a build error.
		private static readonly List<string> IgnoredErrors = new List<string> { "SR0029" };

		private readonly Stream _stream;

		public DacPackage Package { get; }

		private Dacpac(Stream stream, DacPackage package)
		{
			_stream = stream;
			Package = package;
		}

		public static SqlServerVersion GetServerVersion(DatabaseContext db)
		{
			if (db == null)
				throw new ArgumentNullException(nameof(db));

			if (db.IsSqlAzure)
				return SqlServerVersion.SqlAzure;

			// Only the part before the first dot is used: "15.0.2000.5" gives 15, then "Sql150",
			// which parses only if the enum has that member; a null or non-numeric version fails
			// and reaches the throw.
			var major = (db.ServerVersion ?? string.Empty).Split('.')[0];
			// 9 -> Sql90, 10 -> Sql100 ... 16 -> Sql160: the versions this DacFx knows
			if (int.TryParse(major, out var m) && Enum.TryParse<SqlServerVersion>("Sql" + (m * 10), out var version))
				return version;

			throw new IndexOutOfRangeException($"Unable to identify server version {db.ServerVersion} (edition: {db.ServerEdition})");
		}

		public static async Task<Dacpac> LoadFromDatabase(DatabaseContext db, SteadyProgress sp, CancellationToken cancellationToken, bool bypassValidation)
		{
			using (sp.GetConstantThrobber(MessageType.Reading, $"Reading database {db.DatabaseName}... {{0}}"))
			{
				return await Task.Run(() =>
				{
					var stream = new MemoryStream();
					var options = new DacExtractOptions { VerifyExtraction = !bypassValidation };
					new DacServices(db.ConnectionString).Extract(stream, db.DatabaseName, nameof(WelraVex), Common.ProductVersionComponents, null, null, options, cancellationToken);
					// Extract leaves the stream at its end; rewinding lets Load read the package
					// from the start.
					stream.Seek(0, SeekOrigin.Begin);
					return new Dacpac(stream, DacPackage.Load(stream, DacSchemaModelStorageType.Memory, FileAccess.ReadWrite));
				}, cancellationToken);
			}
		}

		public static Dacpac LoadFromScripts(List<(string Script, string Filename)> scripts, SqlServerVersion serverVersion, SteadyProgress sp, CancellationToken cancellationToken, bool bypassValidation)
		{
			using (var pb = new PackageBuilder())
			{
				pb.SetMetadata(nameof(WelraVex) + " Deploy", Common.ProductVersion.ToString());
				pb.UsingVersion(serverVersion);

				using (var counter = sp.GetCounter(MessageType.Preparing, "Processing scripts... {0}", scripts.Count))
				{
					foreach (var (script, filename) in scripts)
					{
						cancellationToken.ThrowIfCancellationRequested();
						pb.AddInput(script, filename);
						counter.Increment();
					}
				}

				// A copy, so the codes added below never grow the shared static list across calls.
				var ignored = new List<string>(IgnoredErrors);
				using (sp.GetConstantThrobber(MessageType.Preparing, "Validating model... {0}"))
				{
					if (!pb.ValidateModel_Ext(ignored, out var modelErrors))
					{
						if (!bypassValidation)
							throw new Exception($"Validation error: {modelErrors.First()}");

						// Bypass: package in spite of the model's errors.
						foreach (var err in modelErrors)
							sp.Warn(err);
						// With bypass, the code of every message the model reports, of any type,
						// is added to the ignore list so that the package build below does not
						// reject the same errors.
						ignored.AddRange(pb.Model.Validate().Select(e => e.Prefix + e.Number).Distinct());
					}
				}

				using (sp.GetConstantThrobber(MessageType.Preparing, "Building package... {0}"))
				{
					Stream stream = new MemoryStream();
					// SaveToDacPackage writes into the stream, rewinds it and loads it; the Dacpac
					// then owns that stream.
					var package = pb.SaveToDacPackage(ref stream, new PackageOptions { IgnoreValidationErrors = ignored });
					return new Dacpac(stream, package);
				}
			}
		}

		/// <summary>The script that makes a database like <paramref name="to"/> into <paramref name="from"/>; null if DacFx gave none.</summary>
		public static string GenerateDeploymentScript(Dacpac from, Dacpac to, string destinationDbName, SteadyProgress sp, bool dropObjectsNotInSource)
		{
			var options = new DacDeployOptions
			{
				CommentOutSetVarDeclarations = false,
				DropObjectsNotInSource = dropObjectsNotInSource,
			};

			var script = DacServices.GenerateDeployScript(from.Package, to.Package, destinationDbName, options);
			return string.IsNullOrWhiteSpace(script) ? null : script;
		}

		public void Dispose()
		{
			// The package is disposed before the stream it was loaded from.
			Package?.Dispose();
			_stream?.Dispose();
		}
	}
}
