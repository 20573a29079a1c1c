/*
 * Tallies spam detections per anti-spam plugin from the rows a data adapter returns. Calculate
 * fills a DataSet and reads only its first table. Each row gives a plugin id and a total, and that
 * total goes both into the overall Spam count and into one plugin's counter. The counters persist
 * on the instance between calls.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace MEDigest
{
    public class AntiSpamCounters
    {
        /// <summary>
        /// Fed by two plugin ids, so it sums both rows' totals. Like Spam, it keeps growing if
        /// Calculate runs again on the same instance.
        /// </summary>
        public int Blacklist { get; private set; }
        /// <summary>
        /// Each per-plugin counter below Blacklist is overwritten by its row's total, so if several
        /// rows share an id, the last one wins.
        /// </summary>
        public int HeaderChecking { get; private set; }
        public int KeywordChecking { get; private set; }
        public int Bayesian { get; private set; }
        public int IpDnsBlockList { get; private set; }
        public int Spf { get; private set; }
        public int IpBlocklist { get; private set; }
        public int DirectoryHarvesting { get; private set; }
        public int UriDnsBlockList { get; private set; }
        public int NewSenders { get; private set; }
        public int AntiPhishing { get; private set; }
        public int SpamRazer { get; private set; }
        public int Greylist { get; private set; }
        public int Antispoofing { get; private set; }
        /// <summary>
        /// Sum of every row's Total, including rows whose plugin id falls to the default case.
        /// </summary>
        public int Spam { get; private set; }
        public int LangDetection { get; private set; }

        /// <summary>
        /// The adapter's query must return columns named Total and PluginId, or the row lookups
        /// throw.
        /// </summary>
        public void Calculate(DataAdapter adapter)
        {
            using (DataSet ds = new DataSet())
            {
                adapter.Fill(ds);
                // A fill that yields no table is treated as an error, unlike an empty table, which
                // leaves every counter unchanged.
                if (ds.Tables.Count == 0)
                {
                    throw new InvalidOperationException("DataSet contains no table.");
                }
                if (ds.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // Convert.ToInt32 throws if Total is DBNull.
                        int count = Convert.ToInt32(row["Total"]);
                        Spam += count;
                        // This unboxing cast needs the column to hold exactly the enum's
                        // underlying type, or it throws InvalidCastException.
                        ANTISPAM pluginId = (ANTISPAM)row["PluginId"];
                        switch (pluginId)
                        {
                            // Example: rows (BLACK_LIST_A, 3), (BLACK_LIST_B, 2) and (SPF, 4) give
                            // Blacklist 5, Spf 4 and Spam 9.
                            case ANTISPAM.BLACK_LIST_A:
                            case ANTISPAM.BLACK_LIST_B:
                                Blacklist += count;
                                break;
                            case ANTISPAM.HEADER_CHECKING:
                                HeaderChecking = count;
                                break;
                            case ANTISPAM.KEYWORD_CHECKING:
                                KeywordChecking = count;
                                break;
                            case ANTISPAM.BAYESIAN:
                                Bayesian = count;
                                break;
                            case ANTISPAM.IP_DNSBLOCKLIST:
                                IpDnsBlockList = count;
                                break;
                            case ANTISPAM.SPF:
                                Spf = count;
                                break;
                            case ANTISPAM.DIRECTORY_HARVESTING:
                                DirectoryHarvesting = count;
                                break;
                            case ANTISPAM.URI_BLOCKLIST:
                                UriDnsBlockList = count;
                                break;
                            case ANTISPAM.NEW_SENDERS:
                                NewSenders = count;
                                break;
                            case ANTISPAM.ANTI_PHISPHING:
                                AntiPhishing = count;
                                break;
                            case ANTISPAM.SPAMRAZER:
                                SpamRazer = count;
                                break;
                            case ANTISPAM.GREY_LIST:
                                Greylist = count;
                                break;
                            case ANTISPAM.ANTI_SPOOFING:
                                Antispoofing = count;
                                break;
                            case ANTISPAM.IP_BLOCKLIST:
                                IpBlocklist = count;
                                break;
                            case ANTISPAM.LANGUAGE_DETECTION:
                                LangDetection = count;
                                break;
                            // Unknown ids are only logged, but their totals are already in Spam.
                            default:
                                Trace.TraceWarning("Unexpected value '{0}'.", pluginId);
                                break;
                        }
                    }
                }
            }
        }
    }
}
