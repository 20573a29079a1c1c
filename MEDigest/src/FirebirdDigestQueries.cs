/*
 * Holds the Firebird form of the digest's report queries as fixed strings returned by the
 * overridden properties. The counting queries join processed emails to their user links and users,
 * then filter by @IsLocal and by the @DateFrom to @DateTo range (BETWEEN, so both ends are
 * included). Each email id is counted once through an inner SELECT DISTINCT, and the per-user
 * variants add @UserId. All table and column names are double-quoted, which under Firebird dialect
 * 3 keeps the lowercase names exact.
 */
namespace MEDigest
{
    /// <summary>
    /// Stateless: each property returns the same string on every call, so one instance can be
    /// shared.
    /// </summary>
    public class FirebirdDigestQueries : DigestQueries
    {
        #region Processed
        /// <summary>
        /// Returns the total number of processed emails.
        /// </summary>
        public override string Processed
        {
            get
            {
                return processed;
            }
        }
        /// <summary>
        /// The comma joins repeat an email once per linked user; for example, an email sent to two
        /// local users gives two rows with the same uniqueguid, DISTINCT folds them into one, and
        /// Total is 1.
        /// </summary>
        string processed = "SELECT COUNT(t.\"uniqueguid\") AS Total "
                            + "FROM (SELECT DISTINCT (\"meces_processed\".\"uniqueguid\") FROM \"meces_processed\", \"meces_emailusers\", \"meces_users\" "
                            + "WHERE \"meces_processed\".\"uniqueguid\" = \"meces_emailusers\".\"emailid\" AND \"meces_emailusers\".\"userid\" = \"meces_users\".\"id\" "
                            + "AND \"meces_users\".\"islocal\" = @IsLocal AND \"meces_processed\".\"datetime\" BETWEEN @DateFrom AND @DateTo ) AS t";
        #endregion

        #region UserProcessed
        /// <summary>
        /// Returns the total number of processed emails.
        /// </summary>
        public override string UserProcessed
        {
            get
            {
                return userProcessed;
            }
        }
        string userProcessed = "SELECT COUNT(t.\"uniqueguid\") AS Total "
                                + "FROM (SELECT DISTINCT (\"meces_processed\".\"uniqueguid\") FROM \"meces_processed\", \"meces_emailusers\", \"meces_users\" "
                                + "WHERE \"meces_processed\".\"uniqueguid\" = \"meces_emailusers\".\"emailid\" AND \"meces_emailusers\".\"userid\" = \"meces_users\".\"id\" "
                                + "AND \"meces_users\".\"islocal\" = @IsLocal AND \"meces_emailusers\".\"userid\" = @UserId AND \"meces_processed\".\"datetime\" BETWEEN @DateFrom AND @DateTo ) AS t";
        #endregion

        #region UserSpoofed
        public override string UserSpoofed
        {
            get
            {
                return userSpoofed;
            }
        }
        /// <summary>
        /// Counts a user's emails that have both a spam row with plugin id 13 and a link of type 2
        /// to that user; both conditions must hold on the same email.
        /// </summary>
        string userSpoofed = "SELECT COUNT(t.\"uniqueguid\") AS Total "
                            + "FROM (SELECT DISTINCT (\"meces_processed\".\"uniqueguid\") FROM \"meces_processed\", \"meces_emailusers\", \"meces_users\", \"meces_spam\" "
                            + "WHERE \"meces_processed\".\"uniqueguid\" = \"meces_emailusers\".\"emailid\" AND \"meces_processed\".\"uniqueguid\" = \"meces_spam\".\"uniqueguid\" "
                            + "AND \"meces_emailusers\".\"userid\" = \"meces_users\".\"id\" AND \"meces_users\".\"islocal\" = @IsLocal AND \"meces_emailusers\".\"userid\" = @UserId "
                            + "AND \"meces_processed\".\"datetime\" BETWEEN @DateFrom AND @DateTo AND \"meces_emailusers\".\"type\" = 2 "
                            + "AND \"meces_spam\".\"pluginid\" = 13) AS t";
        #endregion

        #region SpamValues
        public override string SpamValues
        {
            get
            {
                return spamValues;
            }
        }
        /// <summary>
        /// DISTINCT runs on the (uniqueguid, pluginid) pair, so an email flagged by two plugins is
        /// counted once under each plugin, and the outer GROUP BY gives one Total per plugin id;
        /// plugins with no hits in the range produce no row.
        /// </summary>
        string spamValues = "SELECT COUNT(t.\"uniqueguid\") AS Total, t.PluginId "
                            + "FROM (SELECT DISTINCT (\"meces_processed\".\"uniqueguid\"), \"meces_spam\".\"pluginid\" AS PluginId "
                            + "FROM \"meces_processed\", \"meces_spam\", \"meces_emailusers\", \"meces_users\" "
                            + "WHERE \"meces_processed\".\"uniqueguid\" = \"meces_spam\".\"uniqueguid\" AND \"meces_processed\".\"uniqueguid\" = \"meces_emailusers\".\"emailid\" "
                            + "AND \"meces_emailusers\".\"userid\" = \"meces_users\".\"id\" AND \"meces_users\".\"islocal\" = @IsLocal "
                            + "AND \"meces_processed\".\"datetime\" BETWEEN @DateFrom AND @DateTo ) AS t GROUP BY t.PluginId";
        #endregion

        #region UserSpamValues
        public override string UserSpamValues
        {
            get
            {
                return userSpamValues;
            }
        }
        string userSpamValues = "SELECT COUNT(t.\"uniqueguid\") AS Total, t.PluginId "
                                + "FROM (SELECT DISTINCT (\"meces_processed\".\"uniqueguid\"), \"meces_spam\".\"pluginid\" AS PluginId "
                                + "FROM \"meces_processed\", \"meces_spam\", \"meces_emailusers\", \"meces_users\" "
                                + "WHERE \"meces_processed\".\"uniqueguid\" = \"meces_spam\".\"uniqueguid\" AND \"meces_processed\".\"uniqueguid\" = \"meces_emailusers\".\"emailid\" "
                                + "AND \"meces_emailusers\".\"userid\" = \"meces_users\".\"id\" "
                                + "AND \"meces_users\".\"islocal\" = @IsLocal AND \"meces_emailusers\".\"userid\" = @UserId "
                                + "AND \"meces_emailusers\".\"type\" = 1 "
                                + "AND \"meces_processed\".\"datetime\" BETWEEN @DateFrom AND @DateTo ) AS t GROUP BY t.PluginId";
        #endregion

        #region Users
        public override string Users
        {
            get
            {
                return users;
            }
        }
        string users = "SELECT \"meces_users\".\"id\", \"meces_users\".\"emailaddress\" "
                        + "FROM \"meces_users\" WHERE \"meces_users\".\"islocal\" = @IsLocal";
        #endregion

        #region SpamList
        public override string SpamList
        {
            get
            {
                return spamList;
            }
        }
        string spamList = "SELECT \"meces_spam\".\"uniqueguid\" AS Uid, \"meces_processed\".\"subject\" AS Subject, \"meces_processed\".\"datetime\" AS ProcessedDate, \"meces_spam\".\"pluginid\" AS PluginId, "
                            + "\"meces_users\".\"id\" AS UserId, \"meces_users\".\"emailaddress\" AS EmailAddress, \"meces_users\".\"islocal\" AS LocalUser, \"meces_emailusers\".\"type\" AS Direction "
                            + "FROM \"meces_processed\" "
                            + "INNER JOIN ((\"meces_spam\" INNER JOIN \"meces_emailusers\" ON \"meces_spam\".\"uniqueguid\" = \"meces_emailusers\".\"emailid\") "
                            + "INNER JOIN \"meces_users\" ON \"meces_emailusers\".\"userid\" = \"meces_users\".\"id\") "
                            + "ON \"meces_processed\".\"uniqueguid\" = \"meces_spam\".\"uniqueguid\" "
                            + "WHERE \"meces_processed\".\"datetime\" BETWEEN @DateFrom AND @DateTo "
                            + "ORDER BY \"meces_processed\".\"datetime\", \"meces_spam\".\"uniqueguid\", \"meces_emailusers\".\"type\"";
        #endregion
    }
}
