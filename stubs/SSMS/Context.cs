// Stand-in for SSMS's context service types (Microsoft.SqlServer.Management IContextProvider, Data.IContext, ActionContext):
// a dictionary of the current Object Explorer context ("ssms:ConnectionInfo", "ssms:UrnPath", "ssms:UrnPathSkeleton").
using System.Collections.Generic;

namespace Microsoft.SqlServer.Management.Data
{
	/// <summary>A context: named values such as "ssms:ConnectionInfo".</summary>
	public interface IContext : IDictionary<string, object>
	{
	}
}

namespace Microsoft.SqlServer.Management
{
	/// <summary>Gives the current Object Explorer context.</summary>
	public interface IContextProvider
	{
		Data.IContext CurrentContext { get; }
	}

	/// <summary>The context of the current Object Explorer selection.</summary>
	public class ActionContext : Dictionary<string, object>, Data.IContext
	{
	}
}
