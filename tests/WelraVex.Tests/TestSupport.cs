using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using WelraVex.Database;

namespace WelraVex.Tests
{
	/// <summary>Points the add-in's settings folder (XDG_CONFIG_HOME) at a temp folder for each test; classes deriving from it share the "XDG_CONFIG_HOME" collection.</summary>
	public abstract class TempSettingsFolder : IDisposable
	{
		protected readonly string Home = Path.Combine(Path.GetTempPath(), "welravex-" + Guid.NewGuid().ToString("N"));

		protected TempSettingsFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);

		public virtual void Dispose()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
			try { Directory.Delete(Home, true); } catch (IOException) { }
		}
	}

	internal static class TestDatabase
	{
		private static ConcurrentDictionary<string, DatabaseContext> Cache =>
			(ConcurrentDictionary<string, DatabaseContext>)typeof(DatabaseContext).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		/// <summary>The context of a database as DatabaseContext.Load makes it, less its server queries (no SQL Server here); with <paramref name="cached"/>, cached as Load caches it for the database's nodes.</summary>
		internal static DatabaseContext Context(string server, string database, bool cached = false)
		{
			var ctor = typeof(DatabaseContext).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single(c => c.GetParameters().Length == 5);
			var db = (DatabaseContext)ctor.Invoke(new object[] { null, $"Server={server};Database={database}", server, database, FormatterServices.GetUninitializedObject(ctor.GetParameters()[4].ParameterType) });
			if (cached)
				Cache[server + "|" + database] = db;
			return db;
		}

		internal static void Forget(string server, string database) => Cache.TryRemove(server + "|" + database, out _);
	}

	internal static class LocalHttp
	{
		/// <summary>An HTTP listener on a free port of 127.0.0.1.</summary>
		internal static HttpListener Listen(out int port)
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			return listener;
		}
	}
}
