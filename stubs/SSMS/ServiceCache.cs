// Stand-in for SSMS's VSIntegration ServiceCache and script editor factory (Microsoft.SqlServer.Management.UI.VSIntegration(.Editors)).
// The host sets the services it offers; the add-in reads them.
using System;

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
	public enum ScriptType
	{
		Sql,
		Mdx,
		Dmx,
		Xmla
	}

	/// <summary>Opens query windows.</summary>
	public interface IScriptFactory
	{
		/// <summary>Opens a new empty query window of the given kind and makes it the active document; returns the window.</summary>
		object CreateNewBlankScript(ScriptType scriptType);
	}
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
	using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;

	/// <summary>The host's services.</summary>
	public static class ServiceCache
	{
		/// <summary>Opens query windows.</summary>
		public static IScriptFactory ScriptFactory { get; set; }

		/// <summary>The host's automation object (EnvDTE.DTE / EnvDTE80.DTE2).</summary>
		public static object ExtensibilityModel { get; set; }

		/// <summary>The host's other services: IObjectExplorerService, IContextProvider.</summary>
		public static IServiceProvider ServiceProvider { get; set; }
	}
}
