/*
 * Caches server properties (edition, product version, HADR and LocalDB flags), keyed by the server
 * name read from an SFC Urn. Load checks the cache first. Only on a miss does it run one
 * SERVERPROPERTY query through the caller's delegate and store the result. GetServerName strips
 * the trailing hash from LocalDB names so that each instance maps to one key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using WelraVex.Extensions;

namespace WelraVex.Database;

#nullable enable

internal record ServerContext(string ServerName, string ServerEdition, string ProductVersion, bool IsHadrEnabled, bool IsLocalDb)
{
    private static readonly ConcurrentDictionary<string, ServerContext> _cache = new ConcurrentDictionary<string, ServerContext>();

    /// <summary>
    /// Case-insensitive match anywhere in the edition text.
    /// </summary>
    public bool IsSqlAzure => ServerEdition.IndexOf("azure", StringComparison.OrdinalIgnoreCase) >= 0;
    public static ICollection<ServerContext> CachedDatabaseContexts => _cache.Values;

    public static ServerContext Load(Urn urn, Func<string, DataSet> ExecuteSql, out bool cacheHit)
    {
        var serverName = GetServerName(urn);

        if (_cache.TryGetValue(serverName, out var serverCtx) && serverCtx != null)
        {
            cacheHit = true;
            return serverCtx;
        }

        cacheHit = false;

        var params_ = ExecuteSql.Invoke(@"SELECT serverproperty('Edition') as server_edition, serverproperty('ProductVersion') as product_version, serverproperty('IsHadrEnabled') as is_hadr_enabled, serverproperty('IsLocalDB') as is_local_db").Tables[0].Rows[0];

        // A flag is true only when the property's text is exactly "1", so a DBNull, which gives an
        // empty string, counts as false.
        var newCtx = new ServerContext(serverName, params_["server_edition"].ToString(), params_["product_version"].ToString(), params_["is_hadr_enabled"].ToString() == "1", params_["is_local_db"].ToString() == "1");

        // If another call stored an entry meanwhile, it is replaced and the last writer wins.
        return _cache.AddOrUpdate(serverName, newCtx, (_, _) => newCtx);
    }

    public static string GetServerName(Urn urn)
    {
        var serverName = urn.ThrowIfNull(nameof(urn)).GetAttribute("Name", "Server") ?? throw new InvalidCastException("Urn does not contain server information");
        return CleanLocalDbHash(serverName);
    }

    private static string CleanLocalDbHash(string serverName)
    {
        // Case-sensitive match, so "PC\LOCALDB#AB" becomes "PC\LOCALDB".
        if (serverName.Contains(@"\LOCALDB#"))
        {
            serverName = serverName.Substring(0, serverName.LastIndexOf("#", StringComparison.Ordinal));
        }

        return serverName;
    }
}
