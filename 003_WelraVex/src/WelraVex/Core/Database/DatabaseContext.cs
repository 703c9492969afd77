/*
 * Builds and caches per-database context objects for Object Explorer nodes in SQL Server
 * Management Studio. Each object holds a connection string, an optional SMO ServerConnection, a
 * loaded ServerContext and a display name that may be replaced by an availability group name. Init
 * subscribes to Object Explorer context changes and also handles a context that is already
 * present. On a server-level node the handler records the ServerConnection by server name and
 * starts a background task that caches availability groups. Load resolves a node's URN and
 * connection through ConnectionConjurer, then returns the cached instance for "server|database" or
 * builds a new one. Queries try the SMO connection first and fall back to a new MsSql connection
 * built from the connection string.
 */
namespace WelraVex.Database
{
  using System;
  using WelraVex.Extensions;
  using System.Collections.Concurrent;
  using Logging;
  using Microsoft.SqlServer.Management.Common;
  using Microsoft.SqlServer.Management.Sdk.Sfc;
  using Microsoft.SqlServer.Management.Smo;
  using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
  using System.Data;
  using System.Data.SqlClient;
  using System.Threading.Tasks;
  using Framework;

  /// <summary>
  /// Captures contextual information used to configure commands and tool window
  /// </summary>
  internal class DatabaseContext
  {
    /// <summary>
    /// Server facts such as edition, version, Azure, LocalDb and HADR; several properties forward
    /// to it, and it is loaded once in Load.
    /// </summary>
    private readonly ServerContext _serverContext;
    /// <summary>
    /// May be null, in which case every query uses _connectionString.
    /// </summary>
    private readonly ServerConnection _ssmsConnection;
    /// <summary>
    /// Load appends ";Database=&lt;name&gt;" to this when no ";database=" text was found in it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Keyed by "server|database", with "SQLServerAgent" as the database for job URNs. AddOrUpdate
    /// lets the last context built for a key win, and this class never removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DatabaseContext> _cache = new ConcurrentDictionary<string, DatabaseContext>();
    /// <summary>
    /// Maps each server name to the last ServerConnection seen for it in an Object Explorer
    /// context; a null name is stored under "".
    /// </summary>
    public static readonly ConcurrentDictionary<string, ServerConnection> ServerConnections = new ConcurrentDictionary<string, ServerConnection>();

    public static void Init()
    {
      // Subscribing first means later context changes are handled even if the check below finds
      // nothing.
      WelraVex.Framework.CommandManager.ObjectExplorerCurrentContextChange += PrecacheQueryResultsOnConnect;
      // Fire precache immediately if OE context is already available (e.g. plugin loaded late after connection was established)
      try
      {
        // If the context service is null, currentContext is null, the pattern test fails and
        // nothing is cached.
        object currentContext = ServiceCacheProxyFactory.GetContextService()?.CurrentContext;
        if (currentContext is Microsoft.SqlServer.Management.ActionContext ac)
          CacheFromContext(ac);
      }
      catch (Exception ex)
      {
        ExceptionHandler.LogSilently(ex, "DatabaseContext.PrecacheQueryResultsOnConnect");
      }
    }

    public static void Shutdown()
    {
      WelraVex.Framework.CommandManager.ObjectExplorerCurrentContextChange -= PrecacheQueryResultsOnConnect;
    }

    /// <summary>
    /// Acts only when the context's URN skeleton is "Server", so database and object nodes pass
    /// through without caching.
    /// </summary>
    public static void PrecacheQueryResultsOnConnect(object sender, EventArgs e)
    {
      try
      {
        Microsoft.SqlServer.Management.Data.IContext? currentContext = null;
        // Tries the typed interface first. Otherwise it finds the interface by name and reads
        // CurrentContext by reflection, keeping the value only if it is an ActionContext. A null
        // sender throws at GetType, and the catch below logs it.
        if (sender is Microsoft.SqlServer.Management.IContextProvider provider)
          currentContext = provider.CurrentContext;
        else if (sender.GetType().GetInterface("Microsoft.SqlServer.Management.IContextProvider") is not null)
          currentContext = sender.GetType().GetProperty("CurrentContext")?.GetValue(sender) as Microsoft.SqlServer.Management.ActionContext;
        // Both key spellings are checked, and either one equal to "Server" is enough.
        if (currentContext is not null &&
            ((currentContext.ContainsKey("ssms:UrnPathSkelton") && currentContext["ssms:UrnPathSkelton"].ToString() == "Server") ||
             (currentContext.ContainsKey("ssms:UrnPathSkeleton") && currentContext["ssms:UrnPathSkeleton"].ToString() == "Server")))
        {
          CacheFromContext(currentContext);
        }
          
      }
      catch (Exception ex)
      {
        ExceptionHandler.LogSilently(ex, "DatabaseContext.PrecacheQueryResultsOnConnect");
      }
    }

    private static void CacheFromContext(Microsoft.SqlServer.Management.Data.IContext currentContext)
    {
      // Returns without effect unless the context carries an SqlConnectionInfoWithConnection.
      if (!currentContext.ContainsKey("ssms:ConnectionInfo") ||
          currentContext["ssms:ConnectionInfo"] is not SqlConnectionInfoWithConnection info)
        return;

      ServerConnections.AddOrUpdate(info.ServerName ?? "", info.ServerConnection, (a, b) => info.ServerConnection);

      Urn urn;
      // Uses UrnPath when it is present and non-empty. Otherwise it takes the URN of a Server
      // object built on the connection and logs a warning.
      if (currentContext.ContainsKey("ssms:UrnPath") && currentContext["ssms:UrnPath"] != null &&
          !string.IsNullOrEmpty(currentContext["ssms:UrnPath"].ToString()))
      {
        urn = new Urn(currentContext["ssms:UrnPath"].ToString());
      }
      else
      {
        urn = new Server(info.ServerConnection.ThrowIfNull("ServerConnection")).Urn;
        ExceptionHandler.Warn(new Exception("SqlConnectionInfo does not contain UrnPath"), "precache-no-urnpath");
      }

      // Runs on a thread-pool task so the Object Explorer event returns at once; FireAndForget is
      // given a label for its handling.
      Task.Run(() => { CheckForAvailabilityGroup(info, urn); }).FireAndForget("CacheFromContext");
    }

    private static void CheckForAvailabilityGroup(SqlConnectionInfoWithConnection info, Urn urn)
    {
      // The SMO connection argument is null, so these queries always go through the
      // connection-string path.
      Func<string, DataSet> executeSql = (s) => ExecuteSqlAgainstServer(s, false, true, info.ConnectionString, null);
      var serverContext = ServerContext.Load(urn, executeSql, out bool pass);
      // Groups are cached only when Load reports pass as false, a context came back, and the
      // server has no entries in the helper's cache yet.
      if (!pass && serverContext != null && !AvailabilityGroupHelper.IsServerInCacheAtAll(serverContext.ServerName))
        AvailabilityGroupHelper.CacheAvailabilityGroupsForServer(serverContext.ServerName, serverContext.IsHadrEnabled, executeSql);
    }

    /// <summary>
    /// Reads the first cell of the first table, parses its text with DateTime.Parse and attaches a
    /// zero offset, so the value is taken as UTC.
    /// </summary>
    public DateTimeOffset GetServerTimeUtc() => new DateTimeOffset(DateTime.Parse(
      ExecuteSqlAgainstServer("SELECT GETUTCDATE()", false, IsSqlAzure, _connectionString, _ssmsConnection).Tables[0].Rows[0].ItemArray[0].ToString())
      , TimeSpan.Zero);

    /// <summary>
    /// Passes this context's Azure flag, connection string and SMO connection to the static
    /// overload.
    /// </summary>
    public DataSet ExecuteSqlAgainstServer(string sql, bool databaseAccessRequired)
    {
      return ExecuteSqlAgainstServer(sql, databaseAccessRequired, IsSqlAzure, _connectionString, _ssmsConnection);
    }

    private static DataSet ExecuteSqlAgainstServer(
      string sql,
      bool databaseAccessRequired,
      bool isSqlAzure,
      string connectionString,
      ServerConnection? ssmsConnection)
    {
      // SMO is skipped only when the connection is null, or when the server is Azure and database
      // access is required. For example, Azure with databaseAccessRequired true goes straight to
      // the connection string, which names the database.
      if (ssmsConnection is not null && !(isSqlAzure && databaseAccessRequired))
      {
        try
        {
          return ssmsConnection.ExecuteWithResults(sql);
        }
        catch (ExecutionFailureException ex) when ((ex.InnerException as SqlException)?.Number == 40515)
        {
          // Tedious identifies 40515 as "normal", so don't raise alarm
          ExceptionHandler.Log(ex, $"ExecuteSqlAgainstServer|{sql}", ssmsConnection.ServerInstance);
        }
        catch (InvalidOperationException ex)
        {
          // Known exception type from SMO; inert, so we just want to log it for "data" purposes
          ExceptionHandler.Warn(ex, "ssms-conn-invalid", sql);
        }
      }

      // Also reached after either caught exception; any other exception from SMO propagates
      // instead.
      return new SSMSAddin.Database.MsSql.MsSql(connectionString).ExecuteDataSet(sql);
    }

    /// <summary>
    /// "SQLServerAgent" for job URNs, otherwise the URN's Database Name attribute.
    /// </summary>
    public string DatabaseName { get; }

    public string ServerEdition => _serverContext.ServerEdition;

    // The server name in most cases is not the output you'd expect under HA/DR; the server name is the
    // DR instance, but AG name is what the majority would prefer. This is configurable by the user.
    public string BaseComponentName { get; }

    public string ServerVersion => _serverContext.ProductVersion;

    public bool IsSqlAzure => _serverContext.IsSqlAzure;

    public bool IsLocalDb => _serverContext.IsLocalDb;

    [Obsolete("Inappropriate object access - remove when possible")]
    public string ConnectionString => _connectionString;

    /// <summary>
    /// Selects which string on the node Load parses as the URN.
    /// </summary>
    public enum Context_Type
    {
      Context,
      NavigationContext
    }

    public static DatabaseContext Load(INodeContext node, Context_Type context = Context_Type.Context)
    {
      // ReSharper disable once ConvertSwitchStatementToSwitchExpression - we don't want to force implicit declaration which breaks build
      string ctx;
      switch (context)
      {
        case Context_Type.Context:
          ctx = node.Context;
          break;
        case Context_Type.NavigationContext:
          ctx = node.NavigationContext;
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(context));
      }
      // ConnectionConjurer may return a null ServerConnection, which leaves queries on the
      // connection-string path.
      return Load(new Urn(ctx), ConnectionConjurer.GetConnectionString(node), ConnectionConjurer.GetServerConnection(node));
    }

    public static DatabaseContext Load(Urn urn, string connectionString, ServerConnection? ssmsConnection = null)
    {
      // A cache hit skips all queries and ignores the connection arguments passed in, so the first
      // context built for a key is reused.
      if (TryGetCached(urn, out DatabaseContext? dbCtx) && dbCtx is not null)
        return dbCtx;

      // Checked only on a cache miss.
      connectionString.ThrowIfNull(nameof(connectionString));
      string dbName;

      if (urn.IsSqlJob())
      {
        dbName = "SQLServerAgent";
      }
      else
      {
        dbName = GetDatabaseName(urn);
        // Example: "Server=SQL01;Integrated Security=true" with dbName Sales becomes
        // "...;Database=Sales". A string that already contains ";database=" in any letter case is
        // left as it is.
        if (connectionString.IndexOf(";database=", StringComparison.OrdinalIgnoreCase) == -1)
          connectionString += ";Database=" + dbName;
      }
      // databaseAccessRequired is false in both lambdas, so the Azure flag does not change which
      // path runs; pass is not used here.
      ServerContext serverContext = ServerContext.Load(urn, (sql) => ExecuteSqlAgainstServer(sql, false, true, connectionString, ssmsConnection), out bool pass);
      var baseComponentName = GetBaseComponentName(urn, serverContext.IsHadrEnabled,
        (sql) => ExecuteSqlAgainstServer(sql, false, serverContext.IsSqlAzure, connectionString, ssmsConnection));
      // Repeats TryGetCached's key rules so saved and looked-up keys match. Nothing is cached when
      // the URN lacks a server or database name.
      void CacheSave(Urn urn, DatabaseContext dbCtx)
      {
        var database = urn?.GetAttribute("Name", "Database");
        var server = urn?.GetAttribute("Name", "Server");
        if (urn.IsSqlJob())
          database = "SQLServerAgent";

        if (database == null || server == null)
          return;

        var key = server + "|" + database;

        _cache.AddOrUpdate(key, dbCtx, (a, b) => dbCtx);
      }

      // Built only after both lookups, so a failing query throws before anything is cached.
      dbCtx = new DatabaseContext(ssmsConnection, connectionString, baseComponentName, dbName, serverContext);
      CacheSave(urn, dbCtx);

      return dbCtx;
    }

    internal static bool TryGetCached(Urn urn, out DatabaseContext? dbCtx)
    {
      dbCtx = null;
      // Example: Server[@Name='SQL01']/Database[@Name='Sales'] gives the key "SQL01|Sales".
      var database = urn?.GetAttribute("Name", "Database");
      var server = urn?.GetAttribute("Name", "Server");
      if (urn.IsSqlJob())
        database = "SQLServerAgent";

      if (database == null || server == null)
        return false;

      var key = server + "|" + database;

      return _cache.TryGetValue(key, out dbCtx);
    }

    private DatabaseContext(ServerConnection? ssmsConnection, string connectionString, string baseComponentName, string databaseName, ServerContext serverContext)
    {
      _serverContext = serverContext;
      DatabaseName = databaseName;
      _ssmsConnection = ssmsConnection;
      _connectionString = connectionString;
      BaseComponentName = baseComponentName;
    }

    private static string GetDatabaseName(Urn urn)
    {
      // A non-job URN without a database, such as a server node, makes Load throw here.
      var val = urn.ThrowIfNull(nameof(urn)).GetAttribute("Name", "Database");
      if (val == null)
        throw new InvalidCastException("Urn does not contain database information");

      return val;
    }

    /// <summary>
    /// Returns the server name unless the setting is on, the URN is not a job, and the helper finds
    /// a non-null group name; a substitution is logged.
    /// </summary>
    private static string GetBaseComponentName(Urn urn, bool IsHadrEnabled, Func<string, DataSet> ExecuteSql)
    {
      var serverName = ServerContext.GetServerName(urn);

      // SQL Jobs do not get AG names
      if (urn.IsSqlJob())
        return serverName;

      if (WelraVex.Settings.CurrentSettings.ReplaceServerNameWithAvailabilityGroupName)
      {
        var dbName = GetDatabaseName(urn);
        var agName = AvailabilityGroupHelper.GetAvailabilityGroupName(serverName, dbName, IsHadrEnabled, ExecuteSql);
        if (agName != null)
        {
          serverName = agName;
          ApplicationLog.Info("AvailabilityGroupNameUsed");
        }
      }

      return serverName;
    }
  }

  internal static class DatabaseContextExtensions
  {
    public static DatabaseContext GetDatabaseContext(this INodeContext node, DatabaseContext.Context_Type context = DatabaseContext.Context_Type.Context)
    {
      return DatabaseContext.Load(node, context);
    }
  }

  internal static class ConnectionConjurer
  {
    /// <summary>
    /// Reads node.Connection directly. A MissingMethodException switches to reflection on private
    /// members, and any exception from that path reaches the caller.
    /// </summary>
    public static string GetConnectionString(INodeContext node)
    {
      // Slower but future-proofed, in case a connection string is needed from the INodeContext
      try
      {
      return GetDirectly.GetConnectionString(node);
      }
      catch (MissingMethodException)
      {
        try
        {
          return GetWithReflection.GetConnectionString(node);
        }
        catch (ArgumentOutOfRangeException)
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Uses the same fallback, but reflection failures of the two listed types return null, so Load
    /// then works from the connection string alone.
    /// </summary>
    public static ServerConnection? GetServerConnection(INodeContext node)
    {
      try
      {
        return GetDirectly.GetServerConnection(node);
      }
      catch (MissingMethodException)
      {
        try
        {
          return GetWithReflection.GetServerConnection(node);
        }
        catch (InvalidCastException)
        {
          return null;
        }
        catch (ArgumentOutOfRangeException)
        {
          return null;
        }
      }
    }

    private static class GetDirectly
    {
      public static string GetConnectionString(INodeContext node)
      {
        return node.Connection.ConnectionString;
      }

      public static ServerConnection? GetServerConnection(INodeContext node)
      {
        // Null when the node's connection is not an SqlConnectionInfoWithConnection.
        return (node.Connection as SqlConnectionInfoWithConnection)?.ServerConnection;
      }
    }

    private static class GetWithReflection
    {
      public static string GetConnectionString(INodeContext node)
      {
        // Depends on the private member names "connection", "ConnectionString" and
        // "ServerConnection" existing at runtime.
        object connection = SSMSAddin.Utilities.ReflectionPropertyHelper.GetPrivateFieldValue<object>(node, "connection");
        return SSMSAddin.Utilities.ReflectionPropertyHelper.GetPrivatePropertyValue<string>(connection, "ConnectionString");
      }

      public static ServerConnection GetServerConnection(INodeContext node)
      {
        object connection = SSMSAddin.Utilities.ReflectionPropertyHelper.GetPrivateFieldValue<object>(node, "connection");
        return SSMSAddin.Utilities.ReflectionPropertyHelper.GetPrivatePropertyValue<ServerConnection>(connection, "ServerConnection");
      }
    }
  }

  /// <summary>
  /// The parameterless constructor gives an empty Name and the other rejects null; the public
  /// setter has no such check.
  /// </summary>
  public class DataObjectName
  {
    public DataObjectName()
    {
      Name = string.Empty;
    }

    public DataObjectName(string name)
    {
      Name = name ??
             throw new ArgumentNullException(nameof(name));
    }

    /// <summary>
    /// The object name like "OrderLookup". 
    /// </summary>
    public string Name { get; set; }
  }
}
