/*
 * Telemetry properties for the database and version-control type at operation start. The
 * constructor reads DatabaseContext values inside a catch-all, and ConnectionSetupProperties adds
 * execution time on top of them. Values left null are dropped by BuildDictionary, while IsLocalDB
 * and VcsType are always emitted.
 */
using System;
using System.Collections.Generic;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils.Toasts;
using WelraVex.VCS;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Telemetry
{
    internal class OperationStartProperties : CommonProperties
    {
        private readonly string DB;
        private readonly string DBEdition;
        private readonly string DBVersion;
        private readonly bool IsLocalDB;
        private readonly string Server;
        private readonly VCS_Type VcsType;

        public OperationStartProperties(VCS_Type vcsType, DatabaseContext dbCtx)
        {
            // Assignments stop at the first exception, which is swallowed, so fields after it keep
            // null or false; a null dbCtx leaves every database field unset.
            try
            {
                DBEdition = dbCtx.ServerEdition;
                IsLocalDB = dbCtx.IsLocalDb;
                DBVersion = dbCtx.ServerVersion;
                // Names are stored as their GetHashCode in lowercase hex; a hash of -1 becomes
                // "ffffffff".
                Server = dbCtx.BaseComponentName.GetHashCode().ToString("x");
                DB = dbCtx.DatabaseName.GetHashCode().ToString("x");
            }
            catch (Exception)
            {
            }

            VcsType = vcsType;
        }

        /// <summary>
        /// IsLocalDB is written as "1" or "0".
        /// </summary>
        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(
                    (nameof(DBEdition), DBEdition),
                    (nameof(IsLocalDB), IsLocalDB ? "1" : "0"),
                    (nameof(DBVersion), DBVersion),
                    (nameof(Server), Server),
                    (nameof(DB), DB),
                    (nameof(VcsType), VcsType.ToShortNameString())
                )
                .CombineWith(base.ToDictionary());
        }
    }

    internal class ConnectionSetupProperties : OperationStartProperties
    {
        /// <summary>
        /// Emitted both as TimeSpan text, such as 00:00:01.5000000, and in rounded form.
        /// </summary>
        public TimeSpan ExecTime;

        public ConnectionSetupProperties(TimeSpan execTime, VCS_Type vcsType, DatabaseContext dbCtx) : base(vcsType,
            dbCtx)
        {
            ExecTime = execTime;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(
                    (nameof(ExecTime), ExecTime.ToString()),
                    (nameof(ExecTime) + "Rounded", ExecTime.RoundToOrderOfMagnitude().ToString())
                )
                .CombineWith(base.ToDictionary());
        }
    }
}
