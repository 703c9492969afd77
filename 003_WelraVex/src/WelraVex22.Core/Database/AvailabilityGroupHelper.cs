using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using WelraVex.Logging;

namespace WelraVex.Database
{
    internal static class AvailabilityGroupHelper
    {
        // thread safe container
        private static readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static bool CacheTryLoad(string serverName, string databaseName, out string agName)
        {
            // look up the cached value, will be null if not found
            var value = $"{serverName}|{databaseName}";
            return _cache.TryGetValue(value, out agName);
        }

        private static void CacheSave(string serverName, string databaseName, string agName)
        {
            // create cache key
            var cacheKey = $"{serverName}|{databaseName}";

            // save to cache
            _cache.AddOrUpdate(cacheKey, agName, (k, v) => agName);
        }
        public static bool IsServerInCacheAtAll(string serverName)
        {
            var prefix = $"{serverName}|";
            return _cache.Keys.Any(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetAvailabilityGroupName(string serverName, string databaseName, bool IsHadrEnabled, Func<string, DataSet> ExecuteSql)
        {
            if (!IsHadrEnabled)
            {
                return null; // not relevant for this server
            }

            // check cache
            if (CacheTryLoad(serverName, databaseName, out string agName))
            {
                return agName;
            }

            // load entire server membership into cache in one shot
            CacheAvailabilityGroupsForServer(serverName, IsHadrEnabled, ExecuteSql);

            // if cache populated but database not in any AG,
            // CacheAvailabilityGroupsForServer already stored null for that database,
            // so this lookup will return null – no need to hit the DB again
            if (CacheTryLoad(serverName, databaseName, out var agName2))
            {
                return agName2;
            }

            // only reached if retrieval genuinely failed and the cache wasn't updated
            CacheSave(serverName, databaseName, null); // avoid hitting this again for this db
            ExceptionHandler.Log(new Exception("Database is in an availability group, but was unable to obtain the availability group name"),
                "GetAvailabilityGroupName", null);
            ApplicationLog.Error("AvailabilityGroupError", "No results");
            return null;
        }

        public static void CacheAvailabilityGroupsForServer(string serverName, bool IsHadrEnabled, Func<string, DataSet> ExecuteSql)
        {
            if (!IsHadrEnabled)
            {
                return; // not relevant for this server
            }

            // cache databases that are not in any availability group
            var dbsAll = GetDatabaseMembership(ExecuteSql);
            var dbsNotInAg = dbsAll.Where(x => x.IsInAg == false).ToList();
            dbsNotInAg.ForEach(x => CacheSave(serverName, x.DatabaseName, null));

            // only check availability groups if there are any databases in one
            if (dbsAll.Any(x => x.IsInAg))
            {
                // retrieve membership into cache
                GetAvailabilityGroups(ExecuteSql).ForEach(x => CacheSave(serverName, x.DatabaseName, x.AgName));
            }
        }

        /// <summary>
        /// Obtains a list of databases and flag their Availability Group membership.
        /// </summary>
        /// <param name="ExecuteSql"></param>
        /// <returns></returns>
        internal static List<(string DatabaseName, bool IsInAg)> GetDatabaseMembership(Func<string, DataSet> ExecuteSql)
        {
            try
            {
                return ExtractDatabaseMembership(ExecuteSql.Invoke("select name as database_name, " +
                                                                   "case when group_database_id is null then 0 else 1 end as is_in_ag from sys.databases")).ToList();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "GetDatabaseMembership", null);
            }

            return new List<(string, bool)>();
        }

        internal static IEnumerable<(string DatabaseName, bool IsInAg)> ExtractDatabaseMembership(DataSet dataSet)
        {
            if (dataSet?.Tables.Count > 0)
            {
                foreach (DataRow item in dataSet.Tables[0].Rows)
                {
                    yield return (DatabaseName: item["database_name"].ToString(), IsInAg: item["is_in_ag"].ToString() == "1");
                }
            }
        }

        /// <summary>
        /// Obtains a list of AvailabilityGroups and the databases associated with them
        /// </summary>
        /// <param name="ExecuteSql"></param>
        /// <returns></returns>
        internal static List<(string DatabaseName, string AgName)> GetAvailabilityGroups(Func<string, DataSet> ExecuteSql)
        {
            try
            {
                return ExtractAvailabilityGroups(ExecuteSql.Invoke(@"SELECT ag.[name] AS ag_name, db.[database_name]
FROM sys.availability_databases_cluster db
JOIN sys.availability_groups_cluster ag ON db.group_id = ag.group_id")).ToList();
            }
            catch (ExecutionFailureException ex) when (ex.InnerException is SqlException sxx && sxx.Number == 208)
            {
                // 208 – object not found (likely unsupported on-prem SQL Server)
                ApplicationLog.Warn("AvailabilityGroupNotSupported");
                ExceptionHandler.Log(new Exception("Database is in an availability group, but encountered an error obtaining the availability group name", sxx),
                    "GetAvailabilityGroups", null);
                return new List<(string, string)>();
            }
            catch (ExecutionFailureException ex) when (ex.InnerException is SqlException sqlEx && (sqlEx.Number == 300 || sqlEx.Number == 297))
            {
                // insufficient permissions
                ApplicationLog.Warn("AvailabilityGroupNotAuthorized");
                ExceptionHandler.Log(new Exception("Database is in an availability group, but encountered an error obtaining the availability group name", sqlEx),
                    "GetAvailabilityGroups", null);
                return new List<(string, string)>();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(new Exception("Database is in an availability group, but encountered an error obtaining the availability group name", ex),
                    "GetAvailabilityGroups", null);
                ApplicationLog.Error("AvailabilityGroupError");
            }

            return new List<(string, string)>();
        }

        internal static IEnumerable<(string DatabaseName, string AgName)> ExtractAvailabilityGroups(DataSet dataSet)
        {
            if (dataSet?.Tables.Count > 0)
            {
                foreach (DataRow item in dataSet.Tables[0].Rows)
                {
                    yield return (
                        DatabaseName: item["database_name"].ToString(),
                        AgName: item["ag_name"].ToString());
                }
            }
        }
    }
}
