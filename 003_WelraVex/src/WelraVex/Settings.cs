using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using WelraVex.Utils;

namespace WelraVex
{
	/// <summary>
	/// The user's global settings (GlobalSettingsForm), and what the add-in remembers between sessions (first run, last commit,
	/// reminders, reviews, trusted certificates). Kept as JSON in <see cref="Common.SettingsDir"/>.
	/// </summary>
	public class Settings
	{
		public const string FileName = "settings.json";

		public enum ProxyChoice
		{
			System,
			None,
			Manual,
			URL
		}

		public enum ProxyType
		{
			HTTP,
			SOCKS4,
			SOCKS5
		}

		public enum UpdateCheckFrequency_Type
		{
			[Description("Every day")]
			Daily,
			[Description("Every week")]
			Weekly,
			[Description("Every month")]
			Monthly
		}

		public enum ReminderFrequency_Type
		{
			[Description("Automatically")]
			Automatically,
			[Description("Daily")]
			Daily,
			[Description("Weekly")]
			Weekly,
			[Description("Monthly")]
			Monthly,
			[Description("Never")]
			Never
		}

		public enum Theme_Type
		{
			Automatic,
			Light,
			Dark
		}

		public enum OperationResult_Type
		{
			Success,
			Info,
			Warning,
			Error,
			Cancel
		}

		public enum CredentialStore_Type
		{
			/// <summary>Both stores: Windows Credential Manager and DPAPI.</summary>
			Both,
			DPAPI,
			WCM
		}

		private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
		{
			Formatting = Formatting.Indented,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			Converters = { new StringEnumConverter() }
		};

		/// <summary>The settings in force.</summary>
		public static Settings CurrentSettings { get; private set; } = new Settings();

		/// <summary>Where the settings are kept.</summary>
		public static string FilePath => Path.Combine(Common.SettingsDir, FileName);

		// Diff and merge tools
		public bool UseInternalDiffViewer { get; set; } = true;
		public string DiffViewerPath { get; set; } = "*";
		public string DiffViewerArgs { get; set; } = "";
		public string MergeToolPath { get; set; } = "*";
		public string MergeToolArgs { get; set; } = "";

		// Updates and proxy
		public bool UpdateCheckEnabled { get; set; } = true;
		public UpdateCheckFrequency_Type UpdateCheckFrequency { get; set; } = UpdateCheckFrequency_Type.Daily;
		public DateTime UpdateCheckLastChecked { get; set; }
		public ProxyChoice UpdateProxyChoice { get; set; } = ProxyChoice.System;
		public ProxyType UpdateProxyType { get; set; } = ProxyType.HTTP;
		public string UpdateProxyIP { get; set; } = "";
		public int UpdateProxyPort { get; set; } = 8080;
		public string UpdateProxyURL { get; set; } = "";

		// Scripting and commits
		public string[] GlobalIgnore { get; set; } = new string[0];
		public int DependencyChunkSize { get; set; } = 100;
		public int MaxSqlConnections { get; set; } = 4;
		public bool ScriptInBulk { get; set; } = true;
		public bool PrewarmTableMetadata { get; set; }
		public bool FileNameLegacyEncoding { get; set; }
		public bool GitAlwaysNormalizeLineEndings { get; set; }
		public bool ReplaceServerNameWithAvailabilityGroupName { get; set; }
		public bool UndoQuick { get; set; }
		public bool StartCommitWithObjectsUnchecked { get; set; }
		public ReminderFrequency_Type CommitReminderFrequency { get; set; } = ReminderFrequency_Type.Automatically;

		// Look and behaviour
		public Theme_Type Theme { get; set; } = Theme_Type.Automatic;
		public OperationResult_Type[] AutoCloseOnResult { get; set; } = { OperationResult_Type.Success };
		public int LogLevel { get; set; } = 2;
		public CredentialStore_Type CredentialStore { get; set; } = CredentialStore_Type.Both;

		// Remembered state
		public bool HadFirstRun { get; set; }
		public DateTimeOffset? LastCommit { get; set; }
		public DateTimeOffset? LastCommitReminder { get; set; }
		public DateTimeOffset? LastReview { get; set; }
		public DateTime LicenseEmailLastReviewed { get; set; }
		public string ContactEmail { get; set; }
		/// <summary>Server certificates the user chose to trust: (host, fingerprint).</summary>
		public HashSet<(string, string)> TrustedCertificates { get; set; } = new HashSet<(string, string)>();

		/// <summary>Reads the settings file into <see cref="CurrentSettings"/>; defaults when there is none.</summary>
		public static void Load()
		{
			var path = FilePath;
			CurrentSettings = File.Exists(path)
				? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path), JsonSettings) ?? new Settings()
				: new Settings();
		}

		/// <summary>Writes <see cref="CurrentSettings"/> to the settings file.</summary>
		public static void Save()
		{
			var path = FilePath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var temp = path + ".tmp";
			File.WriteAllText(temp, JsonConvert.SerializeObject(CurrentSettings, JsonSettings));
			if (File.Exists(path))
				File.Delete(path);
			File.Move(temp, path);
		}

		/// <summary>Remembers that the user just committed.</summary>
		public static void RecordCommit()
		{
			CurrentSettings.LastCommit = DateTimeOffset.Now;
			Save();
		}

		/// <summary>Remembers that a commit reminder was just shown.</summary>
		public static void RecordReminder()
		{
			CurrentSettings.LastCommitReminder = DateTimeOffset.Now;
			Save();
		}

		/// <summary>Remembers that the user was just asked for a review.</summary>
		public static void RecordReviewPrompt()
		{
			CurrentSettings.LastReview = DateTimeOffset.Now;
			Save();
		}

		/// <summary>The proxy for web requests (update check, contact form, KB search), as the user chose it.</summary>
		public static IWebProxy GetUpdateProxy()
		{
			var s = CurrentSettings;
			switch (s.UpdateProxyChoice)
			{
				case ProxyChoice.None:
					return null;
				case ProxyChoice.Manual:
					var scheme = s.UpdateProxyType switch
					{
						ProxyType.SOCKS4 => "socks4",
						ProxyType.SOCKS5 => "socks5",
						_ => "http"
					};
					return new WebProxy(new UriBuilder(scheme, s.UpdateProxyIP, s.UpdateProxyPort).Uri);
				case ProxyChoice.URL:
					return new WebProxy(new Uri(s.UpdateProxyURL));
				default:
					return WebRequest.GetSystemWebProxy();
			}
		}

		/// <summary>Lets the request's proxy use the user's Windows credentials.</summary>
		public static void SetProxyCredentials(HttpWebRequest request)
		{
			if (request?.Proxy != null)
				request.Proxy.Credentials = CredentialCache.DefaultCredentials;
		}
	}

	/// <summary>Reads and writes an object of type <typeparamref name="T"/> as an XML file (e.g. a ConnectionInfo).</summary>
	public class Settings<T> where T : class
	{
		private readonly System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

		public void Save(T obj, string path)
		{
			var temp = path + ".tmp";
			using (var writer = new StreamWriter(temp))
			{
				_serializer.Serialize(writer, obj);
			}
			if (File.Exists(path))
				File.Delete(path);
			File.Move(temp, path);
		}

		public T Load(string file)
		{
			using (var reader = new StreamReader(file))
			{
				return _serializer.Deserialize(reader) as T;
			}
		}
	}
}
