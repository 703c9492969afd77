using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using MSBuild.Sdk.SqlProj.DacpacTool;

namespace WelraVex.Utils.Dac
{
	/// <summary>
	/// The DacpacTool PackageBuilder steps WelraVex needs on scripts held in memory: add a script, validate with codes to ignore,
	/// save into a stream and load it back as a DacPackage.
	/// </summary>
	internal static class PackageBuilderExtensions
	{
		public static void AddInput(this PackageBuilder pb, string sql, string fileName)
		{
			pb.Model.AddOrUpdateObjects(sql, fileName, new TSqlObjectOptions());
		}

		/// <summary>Validates the model; errors whose code (e.g. "SQL71501", "SR0029") is in <paramref name="ignored"/> don't count.</summary>
		public static bool ValidateModel_Ext(this PackageBuilder pb, List<string> ignored, out IEnumerable<string> modelErrors)
		{
			var errors = pb.Model.Validate()
				.Where(e => e.MessageType == DacMessageType.Error)
				.Where(e => ignored == null || !ignored.Contains(e.Prefix + e.Number))
				.Select(e => e.ToString())
				.ToList();

			modelErrors = errors;
			return errors.Count == 0;
		}

		public static DacPackage SaveToDacPackage(this PackageBuilder pb, ref Stream s, PackageOptions options)
		{
			DacPackageExtensions.BuildPackage(s, pb.Model, new PackageMetadata { Name = pb.Name, Version = pb.Version?.ToString() }, options);
			s.Seek(0, SeekOrigin.Begin);
			return DacPackage.Load(s, DacSchemaModelStorageType.Memory, FileAccess.ReadWrite);
		}
	}
}
