using System;

namespace WelraVex.Framework
{
	/// <summary>Where the menu framework reports the errors of the menu items it runs.</summary>
	public interface ILogger
	{
		void WriteLog(Exception ex, object dte, string context, string? connectionString = null);
	}
}
