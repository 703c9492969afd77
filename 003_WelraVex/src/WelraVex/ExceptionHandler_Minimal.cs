using System;
using System.IO;
using System.Windows.Forms;
using WelraVex.Logging;

namespace WelraVex;

/// <summary>
/// Last-resort logging for when ExceptionHandler or the logger itself fails: appends a line to the
/// error log file and never throws.
/// </summary>
public static class ExceptionHandler_Minimal
{
	/// <summary>
	/// Appends one line to a file, creating its folder. Returns whether the line was written.
	/// </summary>
	public static bool AppendLineSafely(string path, string line)
	{
		try
		{
			string? directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			File.AppendAllText(path, line + Environment.NewLine);
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Writes the exception (secrets redacted) to the error log file.
	/// </summary>
	/// <param name="showForm">Also tells the user in a plain message box.</param>
	/// <param name="confirmLog">If the log file can't be written, hands the line to the system trace instead.</param>
	public static void LogSafely(Exception ex, string context, bool showForm = false, bool confirmLog = false)
	{
		try
		{
			string line = FormattableString.Invariant(
				$"{DateTimeOffset.Now:u}|ERROR|{context}|{LoggingRedactor.DescribeException(ex)}");
			if (!AppendLineSafely(GetErrorLogPath(), line) && confirmLog)
			{
				System.Diagnostics.Trace.WriteLine(line);
			}

			if (showForm)
			{
				MessageBox.Show(LoggingRedactor.RedactSecrets(ex?.Message ?? context), "WelraVex error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		catch
		{
			// The last resort must never throw.
		}
	}

	private static string GetErrorLogPath()
	{
		try
		{
			return ExceptionHandler.ErrorLogPath;
		}
		catch
		{
			return Path.Combine(Path.GetTempPath(), "WelraVex", "error.log");
		}
	}
}
