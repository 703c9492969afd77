// Polyfill: lets records and init accessors compile for net48 (the framework lacks this type).
namespace System.Runtime.CompilerServices
{
	public static class IsExternalInit { }
}
