// Stand-in for MSBuild.Sdk.SqlProj's DacpacTool PackageBuilder (tool source, not served as a package): a small builder of a
// DacFx TSqlModel for one SQL Server version with the package's name and version, on DacFx.
using System;
using Microsoft.SqlServer.Dac.Model;

namespace MSBuild.Sdk.SqlProj.DacpacTool
{
    public sealed class PackageBuilder : IDisposable
    {
        public string Name { get; private set; }
        public Version Version { get; private set; }
        public SqlServerVersion SqlServerVersion { get; private set; }
        public TSqlModel Model { get; private set; }

        public void SetMetadata(string name, string version)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Version = System.Version.Parse(version);
        }

        public void UsingVersion(SqlServerVersion version)
        {
            SqlServerVersion = version;
            Model?.Dispose();
            Model = new TSqlModel(version, new TSqlModelOptions());
        }

        public void Dispose() => Model?.Dispose();
    }
}
