/*
 * Picks the set of SQL strings that matches the reporting database chosen in SettingsManager. Each
 * subclass supplies the seven queries as read-only properties, so callers read them through this
 * base type without knowing the engine.
 */
using System;
using System.Data.Common;

namespace MEDigest
{
    public abstract class DigestQueries
    {
        /// <summary>
        /// Reads ReportDB, which SettingsManager fills while building its connection; any value
        /// other than the two handled ones throws here.
        /// </summary>
        public static DigestQueries Create(SettingsManager settingsManager)
        {
            if (settingsManager.ReportDB == REPORTDB.FIREBIRD)
            {
                return new FirebirdDigestQueries();
            }
            else if (settingsManager.ReportDB == REPORTDB.MSSQL)
            {
                return new SqlDigestQueries();
            }
            else
                throw new Exception("Invalid database type in settingsManager under DigestQueries.Create");
        }

        public abstract string Processed { get; }
        public abstract string UserSpoofed { get; }
        public abstract string UserProcessed { get; }
        public abstract string SpamValues { get; }
        public abstract string UserSpamValues { get; }
        public abstract string Users { get; }
        public abstract string SpamList { get; }
    }
}
