using Microsoft.Win32;
using SSMSAddin.Database.MsSql;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using WelraVex.Logging;
using Framework = WelraVex.Framework;
using ErrorDialog = WelraVex.Utils.ErrorDialog;

namespace WelraVex;

public static class ExceptionHandler
{
	/// <summary>
	/// Path to the error log file.
	/// </summary>
	public static readonly string ErrorLogFile = Path.Combine(Common.LogDir, "error.log");

	/// <summary>
	/// Path to the debug log file.
	/// </summary>
	public static readonly string DebugLogFile = Path.Combine(Common.LogDir, "debug.log");

	/// <summary>
	/// Path to the warning log file.
	/// </summary>
	public static readonly string WarnLogFile = DebugLogFile;

	internal static string ErrorLogPath { get; set; } = ErrorLogFile;

	internal static string WarnLogPath { get; set; } = WarnLogFile;

	internal static string DebugLogPath { get; set; } = DebugLogFile;

	internal static string LogDirectory { get; set; } = Common.LogDir;

	public static void DebugLog(string message, bool writeToLogFile = false)
	{
		string? formattedMessage = BuildStructuredMessage(
			"Debug",
			("Message", LoggingRedactor.RedactSecrets(message) ?? string.Empty));
		string loggerName = ResolveLoggerName();

		if (!TryWriteWithNLog(global::NLog.LogLevel.Debug, loggerName, formattedMessage))
		{
			ExceptionHandler_Minimal.AppendLineSafely(DebugLogPath, BuildFallbackLine("DEBUG", loggerName, formattedMessage));
		}
	}

	/// <param name="show">Also opens the error dialog.</param>
	/// <param name="handleSilently">Accepted for the callers; a warning is always only written to the log unless <paramref name="show"/>.</param>
	public static void Warn(this Exception ex, string id, string? info = null, bool writeToLogFile = false, bool show = false, bool handleSilently = true)
	{
		try
		{
			string? formattedMessage = BuildWarningMessage(ex, id, info);
			string loggerName = ResolveLoggerName();

			if (!TryWriteWithNLog(global::NLog.LogLevel.Warn, loggerName, formattedMessage))
			{
				ExceptionHandler_Minimal.AppendLineSafely(WarnLogPath, BuildFallbackLine("WARN", loggerName, formattedMessage));
			}
		}
		catch (Exception exx)
		{
			ExceptionHandler_Minimal.LogSafely(exx, "Warn", false, true);
			ExceptionHandler_Minimal.LogSafely(ex, id, false, true);
		}

		if (show)
		{
			ShowErrorDialog(ex);
		}
	}

	// preventing code redundancy
	public static void LogSilently(this Exception ex, string context = null)
	{
		Log(ex, context, null, false);
	}

	/// <summary>
	/// Writes a given exception to the error log. Also provides SSMS dialog to user to share additional context.
	/// </summary>
	/// <param name="ex">Exception to document</param>
	/// <param name="context"></param>
	/// <param name="connectionString"></param>
	/// <param name="alertUser"></param>
	/// <param name="handleSilently">True: only logs (the same as alertUser false).</param>
	/// <param name="show">False: only logs (the same as alertUser false).</param>
	/// <param name="onlyFirstExceptionDetail">Logs only the first exception's type and message, not the inner exceptions and stack.</param>
	/// <param name="logAsInfo">Logs at Info level: an expected failure, not an error.</param>
	/// <param name="includeInMetric">False: a failure the caller handles itself (retries or rethrows): logged as a warning, no dialog.</param>
	public static void Log(this Exception ex, string context = null, string? connectionString = null, bool alertUser = true,
		bool handleSilently = false, bool show = true, bool onlyFirstExceptionDetail = false, bool logAsInfo = false,
		bool includeInMetric = true)
	{
		alertUser = alertUser && show && !handleSilently && includeInMetric;
		var level = logAsInfo ? global::NLog.LogLevel.Info
			: includeInMetric ? global::NLog.LogLevel.Error
			: global::NLog.LogLevel.Warn;
		try
		{
			string errorMessage = BuildErrorMessage(ex, context, connectionString, onlyFirstExceptionDetail);
			string loggerName = ResolveLoggerName();

			if (!TryWriteWithNLog(level, loggerName, errorMessage))
			{
				ExceptionHandler_Minimal.AppendLineSafely(ErrorLogPath, BuildFallbackLine("ERROR", loggerName, errorMessage));
			}
		}
		catch (Exception anyerr1)
		{
			ExceptionHandler_Minimal.LogSafely(anyerr1, "Log Catch-all", alertUser, true);
			ExceptionHandler_Minimal.LogSafely(ex, context, alertUser, true);
		}
		finally
		{
			if (alertUser)
			{
				ShowErrorDialog(ex);
			}
		}
	}

	/// <summary>
	/// Opens the error dialog for a logged failure. The dialog and its troubleshooters log their own
	/// failures through Log: while an error dialog is open, a failure is only logged, so one failing
	/// dialog can't open the next without end.
	/// </summary>
	private static void ShowErrorDialog(Exception ex)
	{
		try
		{
			if (ErrorDialog.IsShowing)
			{
				return;
			}
			var state = new State(ErrorContext.Logger, Common.SsmsWindowHandle, ex, null, false);
			ErrorDialog.ShowDialog(state);
		}
		catch (Exception anyerr2)
		{
			ExceptionHandler_Minimal.LogSafely(anyerr2, "Log", false, true);
		}
	}

	public static void LogDebug(string message, string context, EnvDTE80.DTE2 dte = null, string? connectionString = null)
	{
	}

	internal static string GetSqlServerVersion(string connectionString, DatabaseContext? dbCtx = null)
	{
		if (dbCtx != null)
		{
			return dbCtx.ServerVersion;
		}

		SSMSAddin.Database.MsSql.MsSql core = new(connectionString, null);
		return core.ExecuteDataSet("SELECT serverproperty('ProductVersion')").Tables[0].Rows[0].ItemArray[0].ToString()!;
	}

	internal static string GetSqlServerCollation(string connectionString)
	{
		SSMSAddin.Database.MsSql.MsSql core = new(connectionString, null);
		return core.ExecuteDataSet("SELECT serverproperty('Collation')").Tables[0].Rows[0].ItemArray[0].ToString()!;
	}

	internal static string GetSqlServerEdition(string connectionString, DatabaseContext? dbCtx = null)
	{
		if (dbCtx != null)
		{
			return dbCtx.ServerEdition;
		}

		SSMSAddin.Database.MsSql.MsSql core = new(connectionString, null);
		return core.ExecuteDataSet("SELECT serverproperty('edition')").Tables[0].Rows[0].ItemArray[0].ToString()!;
	}

	private static string BuildErrorMessage(Exception ex, string context, string? connectionString, bool onlyFirstExceptionDetail = false)
	{
		return BuildStructuredMessage("Error",
			("Context", string.IsNullOrWhiteSpace(context) ? "unidentified module" : context),
			("Connection", connectionString),
			("Exception", onlyFirstExceptionDetail && ex != null
				? LoggingRedactor.RedactSecrets($"{ex.GetType().FullName}: {ex.Message}")
				: LoggingRedactor.DescribeException(ex)));
	}

	private static string BuildWarningMessage(Exception ex, string id, string? info)
	{
		return BuildStructuredMessage("Warning",
			("WarningId", id ?? "unknown"),
			("Info", info),
			("Exception", ex == null ? null : LoggingRedactor.DescribeException(ex)));
	}

	private static string BuildStructuredMessage(string action, params (string Key, string? Value)[] parts)
	{
		var properties = parts
			.Where(part => !string.IsNullOrWhiteSpace(part.Value))
			.ToDictionary(part => part.Key, part => part.Value!);
		string structuredDetails = LoggingRedactor.DescribeProperties(properties);
		if (string.IsNullOrWhiteSpace(structuredDetails))
			return $"Action={action}";
		return $"Action={action}; {structuredDetails}";
	}

	private static string BuildFallbackLine(string level, string loggerName, string message)
	{
		return FormattableString.Invariant($"{DateTimeOffset.Now:u}|{level}|{loggerName}|{message}");
	}

	private static bool TryWriteWithNLog(global::NLog.LogLevel logLevel, string loggerName, string message)
	{
		try
		{
			if (!WelraVexLog.EnsureConfigured())
			{
				return false;
			}

			WelraVexLog.Write(WelraVexLog.Get(loggerName), logLevel, message);
			return true;
		}
		catch (Exception exx)
		{
			ExceptionHandler_Minimal.LogSafely(exx, "TryWriteWithNLog", false, true);
			return false;
		}
	}

	private static string ResolveLoggerName()
	{
		return WelraVexLog.ResolveCallerLoggerName(typeof(ExceptionHandler));
	}
}

public class ExceptionHandlerILogger : Framework.ILogger
{
	public void WriteLog(Exception ex, object dte, string context, string? connectionString = null)
	{
		ExceptionHandler.Log(ex, context, connectionString, false);
	}
}
