using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace WelraVex.Utils
{
	/// <summary>The add-in's common places, versions, message boxes and small helpers.</summary>
	public static class Common
	{
		public const string ProductName = "WelraVex";

		/// <summary>Where the update check asks for the latest version.</summary>
		public const string UpdateUrl = "https://www.updates.example/version/";

		/// <summary>Where a new version is downloaded.</summary>
		public const string UpdateDownloadUrl = "https://www.updates.example/update/";

		/// <summary>The standard line ending of the scripts the add-in writes.</summary>
		public const string LineEnding = "\r\n";

		public static readonly string[] PossibleLineEndings = { "\r\n", "\n", "\r" };

		public static readonly char[] PossibleLineEndings_Char = { '\r', '\n' };

		/// <summary>The folder of the add-in's own assembly.</summary>
		public static string AppRoot => Path.GetDirectoryName(typeof(Common).Assembly.Location);

		/// <summary>The folder of the host (SSMS) program.</summary>
		public static string SsmsDir => Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar);

		/// <summary>The add-in's folder in the user's application data.</summary>
		public static string SettingsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);

		/// <summary>The folder the settings are actually written to (created when missing).</summary>
		public static string EffectiveSettingsDir => Directory.CreateDirectory(SettingsDir).FullName;

		/// <summary>Where the database connections to version control are kept, one file each.</summary>
		public static string ConnectionsDir => Path.Combine(SettingsDir, "Connections");

		/// <summary>Where the log files are written.</summary>
		public static string LogDir => Path.Combine(SettingsDir, "Logs");

		/// <summary>Where working copies and temporary files go.</summary>
		public static string TempDir => Path.Combine(Path.GetTempPath(), ProductName);

		/// <summary>The add-in's version.</summary>
		public static Version ProductVersionComponents => typeof(Common).Assembly.GetName().Version;

		public static string ProductVersion => ProductVersionComponents.ToString();

		/// <summary>The host's version.</summary>
		public static string SSMSVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

		/// <summary>The host's main window, owner of the add-in's dialogs.</summary>
		public static IWin32Window SsmsWindowHandle { get; private set; }

		public static void SetSsmsWindowHandle(NativeWindow window)
		{
			SsmsWindowHandle = window;
		}

		public static DialogResult ShowInfoMessageBox(string message)
			=> MessageBox.Show(SsmsWindowHandle, message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);

		public static DialogResult ShowWarningMessageBox(string message)
			=> MessageBox.Show(SsmsWindowHandle, message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

		public static DialogResult ShowErrorMessageBox(string message)
			=> MessageBox.Show(SsmsWindowHandle, message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);

		public static string GetOsDescription()
			=> $"{Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit)";

		/// <summary>Base64 of the UTF-8 text, in the file-name-safe alphabet ('-' and '_' for '+' and '/').</summary>
		public static string Base64Encode(string text)
			=> Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('+', '-').Replace('/', '_');

		public static string Base64Decode(string base64)
			=> Encoding.UTF8.GetString(Convert.FromBase64String(base64.Replace('-', '+').Replace('_', '/')));

		/// <summary>A server name (e.g. HOST\INSTANCE) as a folder name.</summary>
		public static string EscapeServerName(string serverName) => EscapeFileName(serverName, false);

		/// <summary>A database, schema or object name as a file or folder name; with <paramref name="escapeDots"/> its dots are escaped too, so that "schema.name.sql" stays unambiguous.</summary>
		public static string EscapeNonServerName(string name, bool escapeDots) => EscapeFileName(name, escapeDots);

		private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars().Union("<>:\"/\\|?*").ToArray();

		private static string EscapeFileName(string name, bool escapeDots)
		{
			if (name == null)
				return null;
			var legacy = Settings.CurrentSettings.FileNameLegacyEncoding;
			var sb = new StringBuilder(name.Length);
			foreach (var c in name)
			{
				if (InvalidFileNameChars.Contains(c) || c == '%' && !legacy || escapeDots && c == '.')
					sb.Append(legacy ? "_" : $"%{(int)c:X2}");
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>Whether a node belongs to SQL Server Agent (the jobs) rather than to a database.</summary>
		public static bool IsSqlJob(INodeContext node) => IsSqlJob(node?.NavigationContext);

		public static bool IsSqlJob(string navigationContext)
			=> !string.IsNullOrEmpty(navigationContext) && IsSqlJob(new Urn(navigationContext));

		public static bool IsSqlJob(Urn urn)
		{
			for (var u = urn; u != null; u = u.Parent)
			{
				if (u.Type == "JobServer")
					return true;
			}
			return false;
		}
	}
}
