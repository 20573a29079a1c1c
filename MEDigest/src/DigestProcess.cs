/*
 * Builds an administrator spam digest and per-user spam digests from reporting-database queries,
 * and writes each one as an XML file in the digest temp directory. Each Generate method fills a
 * RECIPIENT in a fixed order: first the processed total, then per-plugin spam counts, which become
 * FILTER entries and a spam percentage. It then drops sections the options turn off and serializes
 * the result through Save, keeping the saved file's path for DigestPath and GetDigestString. Every
 * query goes through GetDataAdapter, which attaches the user id, period and local-flag parameters
 * that each SQLProcess asks for. The user spam list is fetched once for all users and cached on
 * the instance, so later user digests filter that cache.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using System.Data.Common;

namespace MEDigest
{
    /// <summary>
    /// An instance holds state between calls: the spam-list cache and the last digest path. One
    /// instance therefore serves one reporting period, while a DigestQueries set is rebuilt from
    /// settingsManager inside each query method.
    /// </summary>
    class DigestProcess
    {
        #region Constructors

        /// <summary>
        /// Creates a private SettingsManager, which then supplies the connection, the database
        /// kind, the query set and the temp directory.
        /// </summary>
        public DigestProcess()
        {
            settingsManager = new SettingsManager();
        }

        /// <summary>
        /// Shares the given manager and does not check it. A null manager fails at the first query
        /// or DigestTempPath call, and those failures surface inside the Generate methods' catch
        /// blocks.
        /// </summary>
        public DigestProcess(SettingsManager settingsManager)
        {
            this.settingsManager = settingsManager;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when the admin digest was built and written to disk. The new file's
        /// path is then available from DigestPath. On any failure it logs and returns false, and
        /// digestPath keeps whatever value it had before.
        /// </summary>
        public bool GenerateAdminDigest(AdminParams aParams, AdminOptions aOpt)
        {
            try
            {
                // Totals, FILTERS and Headers are used below without being assigned here, so a new
                // RECIPIENT must already hold them. Otherwise the first access throws and the
                // catch returns false.
                RECIPIENT adminDigest = new RECIPIENT();
                adminDigest.Type = "admin";

                // Processed values must be loaded before spam values, because GlobalSpamValues
                // divides by Totals.PROCESSED to get the spam percentage.
                GlobalProcessedValues(adminDigest, aParams); 
                GlobalSpamValues(adminDigest, aParams);

                //If Totals are set to false in option, remove them before saving the xml
                if (!aOpt.Totals)
                    adminDigest.Totals = null;

                //Same as above for Spam Distribution
                if (!aOpt.SpamDistribution)
                    adminDigest.FILTERS = null;

                //Save to disk
                //Save to temporary directory under a unique name with extension xml
                String xmlPath =   System.IO.Path.Combine(settingsManager.DigestTempPath(), System.Guid.NewGuid().ToString());
                // A GUID string has no dot, so ChangeExtension just appends ".xml". Each call
                // therefore writes a new file rather than overwriting an earlier digest.
                xmlPath        =    System.IO.Path.ChangeExtension(xmlPath, "xml");

                // Save swallows its own exceptions and reports them through its return value, so a
                // write failure arrives here as false rather than reaching the catch below.
                if (Save(adminDigest, xmlPath))
                {
                    // digestPath changes only after a successful write, and GetDigestString later
                    // reads the file it points to.
                    digestPath = xmlPath;
                    Log.SaveToLog("Administrator Digest created and saved on disk.");
                    return true;
                }
                else
                {
                    Log.SaveToLog("Administrator Digest created but failed to be saved on disk.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the queries, the casts or missing RECIPIENT members ends
                // here. The partly filled digest is dropped and no file is written.
                Log.SaveToLog(String.Format("Error: Failure whilst generating Administrator Digest at GenerateAdminDigest(): {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Builds one user's digest for the period in uParams. It returns false, without writing a
        /// file, when the user processed nothing or when every processed message was counted as
        /// directory harvesting. When the options ask for a spam list, it also uses or fills the
        /// instance-wide spam-list cache.
        /// </summary>
        public bool GenerateUserDigest(UserParams uParams, UserOptions uOpt)
        {
            try
            {
                RECIPIENT UserDigest = new RECIPIENT();
                UserDigest.Type = "user";
                // The address is copied into the digest itself; the queries below select by
                // uParams.UserId, not by address.
                UserDigest.Address = uParams.EmailAddress;

                // As in the admin path, processed values come first, because UserSpamValues
                // computes the percentage from Totals.PROCESSED.
                UserProcessedValues(UserDigest, uParams);
                UserSpamValues(UserDigest, uParams);

                // The check runs before the options can null Totals, which would otherwise make
                // this read throw. PROCESSED is already net of spoofed messages at this point, so
                // a user whose every message was spoofed also stops here.
                if (UserDigest.Totals.PROCESSED == 0) {
                    Log.SaveToLog("User Digest will not be created because Total Processed is zero. Failing...");
                    return false;
                }

                // Index 6 is the directory-harvesting filter only because UserSpamValues adds its
                // filters in a fixed order, with KC at 0 and CHECKUSERS at 6. Reordering those
                // blocks changes which count this compares. For example, 40 processed and 40
                // harvesting means no digest.
                if (UserDigest.Totals.PROCESSED == Convert.ToInt32(UserDigest.FILTERS[6].Value))
                {
                    Log.SaveToLog(String.Format("User Total Processed: {0}", UserDigest.Totals.PROCESSED));
                    Log.SaveToLog(String.Format("User Directory Harvesting spam: {0}", UserDigest.FILTERS[6].Value));
                    Log.SaveToLog("User Digest will not be created because Total Processed is equal to Directory Harvesting Spam. Failing...");
                    return false;
                }
            
                // Sections are removed only after both checks above, since those checks read
                // Totals and FILTERS.
                if(!uOpt.Totals)
                    UserDigest.Totals = null;

                if(!uOpt.SpamDistribution)
                    UserDigest.FILTERS = null;

                // The spam list goes into SPAMLIST, which is separate from FILTERS, so it is added
                // even when the spam distribution was just removed.
                if (uOpt.SpamList)
                   UserSpamList(UserDigest, uParams);

                //Save to xml
                String xmlPath = System.IO.Path.Combine(settingsManager.DigestTempPath(), System.Guid.NewGuid().ToString());
                // The file is named the same way as in GenerateAdminDigest, giving one fresh
                // GUID-named .xml file per digest.
                xmlPath = System.IO.Path.ChangeExtension(xmlPath, "xml");

                if (Save(UserDigest, xmlPath))
                {
                    digestPath = xmlPath;                                        
                    Log.SaveToLog("User Digest created and saved on disk.");
                    return true;
                }
                else
                {
                    Log.SaveToLog("User Digest created but failed to be saved on disk.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.SaveToLog(String.Format("Error: Failure whilst generating User Digest at GenerateUserDigest(): {0}", ex.Message));
                return false;
            }         
        }

        /// <summary>
        /// Sets userDigest.Totals.PROCESSED to the user's processed count for the period minus the
        /// user's spoofed count, never going below zero. It runs two queries through the same
        /// SQLProcess.
        /// </summary>
        private void UserProcessedValues(RECIPIENT userDigest, UserParams uParams)
        {
            SQLProcess sqlProcess        =  new SQLProcess();
            DigestQueries queries        =  DigestQueries.Create(settingsManager);
            sqlProcess.Query             =  queries.UserProcessed;
            // Both flags make GetDataAdapter add @UserId, @DateFrom and @DateTo, so the
            // UserProcessed query text must use those parameter names.
            sqlProcess.IsPeriodRequired  =  true;
            sqlProcess.IsUserIdRequired  =  true;
            sqlProcess.UserId            =  uParams.UserId;
            sqlProcess.FromDate          =  uParams.FromDate;
            sqlProcess.ToDate            =  uParams.ToDate;

            using (DataAdapter da = GetDataAdapter(sqlProcess))
            {
                using (DataSet dsResult = new DataSet())
                {
                    // The query must return at least one result set; Tables[0] is read unguarded
                    // and throws if Fill produced none.
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        // Each row overwrites PROCESSED, so when several rows come back, the last
                        // row's Total is the one kept.
                        for (Int32 i = 0; i < dsResult.Tables[0].Rows.Count; i++)
                        {
                            DataRow dr = dsResult.Tables[0].Rows[i];
                            userDigest.Totals.PROCESSED = Convert.ToInt32(dr["Total"]);
                        }
                    }
                }
            }
            
            /*Remove messages that were spoofed (hence spoofed messages increment the processed count by one) from the processed count for the user:*/
            sqlProcess.Query = queries.UserSpoofed;

            // Only Query was changed, so the spoofed query runs with the same user id and
            // truncated period as the processed query.
            using (DataAdapter da = GetDataAdapter(sqlProcess))
            {
                using (DataSet dsResult = new DataSet())
                {
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        for (Int32 i = 0; i < dsResult.Tables[0].Rows.Count; i++)
                        {
                            DataRow dr = dsResult.Tables[0].Rows[i];

                            Int32 spoofedCount = Convert.ToInt32(dr["Total"]);

                            // Subtracts each spoofed row in turn and clamps at zero. For example,
                            // 120 processed and 20 spoofed gives 100, while 120 processed and 150
                            // spoofed gives 0.
                            if (spoofedCount < userDigest.Totals.PROCESSED)
                                userDigest.Totals.PROCESSED = userDigest.Totals.PROCESSED - spoofedCount;
                            else
                                userDigest.Totals.PROCESSED = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds 15 FILTER entries to userDigest in fixed order, one per counter, with user-facing
        /// category strings from Resources. It also sets Totals.SPAM and Totals.SPAMPRCNT.
        /// Totals.PROCESSED must already be loaded.
        /// </summary>
        private void UserSpamValues(RECIPIENT userDigest, UserParams uParams)
        {
            SQLProcess sp              =  new SQLProcess();
            DigestQueries queries      =  DigestQueries.Create(settingsManager);
            sp.Query                   =  queries.UserSpamValues;
            sp.IsPeriodRequired        =  true;
            sp.IsUserIdRequired        =  true;
            sp.UserId                  =  uParams.UserId;
            sp.FromDate                =  uParams.FromDate;
            sp.ToDate                  =  uParams.ToDate;

            
            //Query Results
            Int32 blWlTotal       =  0;
            // Every counter starts at zero, so a plugin with no row in the results still gets a
            // FILTER entry, with the value "0".
            Int32 hcTotal         =  0;
            Int32 kcTotal         =  0;
            Int32 mwTotal         =  0;
            Int32 dnsblTotal      =  0;
            Int32 spfTotal        =  0;
            Int32 checkUsTotal    =  0;
            Int32 surblTotal      =  0;
            Int32 newsTotal       =  0;
            Int32 purblTotal      =  0;
            Int32 spamrazTotal    =  0;
            Int32 greylistTotal   =  0;
            Int32 antiSpfTotal    =  0;
            Int32 ipBlTotal       =  0;
            Int32 langDetT        =  0;
            // totalSpam is summed over every row, including rows whose plugin id has no case
            // below, so it can exceed the sum of the individual filters.
            Int32 totalSpam       =  0;

            using (DataAdapter da = GetDataAdapter(sp))
            {
                using (DataSet dsResult = new DataSet())
                {
                    da.Fill(dsResult);
                
                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        for (Int32 i = 0; i < dsResult.Tables[0].Rows.Count; i++)
                        {
                            DataRow dr = dsResult.Tables[0].Rows[i];
                            
                            /*totalSpam field is the total spam per user*/
                            totalSpam += Convert.ToInt32(dr["Total"]);

                            // This unboxes the column value straight to the enum, so the column's
                            // runtime type must match ANTISPAM's underlying type. A mismatch
                            // throws, and the caller's catch turns that into a failed digest.
                            ANTISPAM pluginId = (ANTISPAM)dr["PluginId"];

                            switch (pluginId)
                            {
                                // The two black-list plugin ids share one filter, so their rows
                                // are added together rather than assigned.
                                case ANTISPAM.BLACK_LIST_A:
                                case ANTISPAM.BLACK_LIST_B:
                                    blWlTotal += Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.HEADER_CHECKING:
                                    // This case and the ones after it assign rather than add. If a
                                    // plugin id appears in more than one row, its filter keeps
                                    // only the last row's Total, while totalSpam still counts
                                    // every row.
                                    hcTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.KEYWORD_CHECKING:
                                    kcTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.BAYESIAN:
                                    mwTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.IP_DNSBLOCKLIST:
                                    dnsblTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.SPF:
                                    spfTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.DIRECTORY_HARVESTING:
                                    checkUsTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.URI_BLOCKLIST:
                                    surblTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.NEW_SENDERS:
                                    newsTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.ANTI_PHISPHING:
                                    purblTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.SPAMRAZER:
                                    spamrazTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.GREY_LIST:
                                    greylistTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.ANTI_SPOOFING:
                                    antiSpfTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.IP_BLOCKLIST:
                                    ipBlTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.LANGUAGE_DETECTION:
                                    langDetT = Convert.ToInt32(dr["Total"]);
                                    break;
                            }
                        }
                    }
                }
            }

            // The order of the Add calls from here down sets the FILTERS indexes that
            // GenerateUserDigest relies on. Each block also sets the matching Headers label.
            FILTER keywordCheckFilter = new FILTER();
            userDigest.Headers.KC = Resources.KC;
            keywordCheckFilter.CATEGORY = Resources.KCc;
            keywordCheckFilter.NAME = Resources.KCs;
            keywordCheckFilter.Value = kcTotal.ToString();
            userDigest.FILTERS.Add(keywordCheckFilter);

            FILTER headerCheckFilter = new FILTER();
            userDigest.Headers.HC = Resources.HC;
            headerCheckFilter.CATEGORY = Resources.HCc;
            headerCheckFilter.NAME = Resources.HCs;
            headerCheckFilter.Value = hcTotal.ToString();
            userDigest.FILTERS.Add(headerCheckFilter);

            FILTER blackListFilter = new FILTER();
            userDigest.Headers.BLWL = Resources.BLWL;
            blackListFilter.CATEGORY = Resources.BLWLc;
            blackListFilter.NAME = Resources.BLWLs;
            blackListFilter.Value = blWlTotal.ToString();
            userDigest.FILTERS.Add(blackListFilter);

            FILTER mwFilter = new FILTER();
            userDigest.Headers.MW = Resources.MW;
            mwFilter.CATEGORY = Resources.MWc;
            mwFilter.NAME = Resources.MWs;
            mwFilter.Value = mwTotal.ToString();
            userDigest.FILTERS.Add(mwFilter);

            FILTER dnsblFilter = new FILTER();
            userDigest.Headers.DNSBL = Resources.DNSBL;
            dnsblFilter.CATEGORY = Resources.DNSBLc;
            dnsblFilter.NAME = Resources.DNSBLs;
            dnsblFilter.Value = dnsblTotal.ToString();
            userDigest.FILTERS.Add(dnsblFilter);

            FILTER spfFilter = new FILTER();
            userDigest.Headers.SPF = Resources.SPF;
            spfFilter.CATEGORY = Resources.SPFc;
            spfFilter.NAME = Resources.SPFs;
            spfFilter.Value = spfTotal.ToString();
            userDigest.FILTERS.Add(spfFilter);

            // The seventh entry added, at index 6. GenerateUserDigest compares its value with
            // Totals.PROCESSED.
            FILTER checkUsFilter = new FILTER();
            userDigest.Headers.CHECKUSERS = Resources.CHECKUSERS;
            checkUsFilter.CATEGORY = Resources.CHECKUSERSc;
            checkUsFilter.NAME = Resources.CHECKUSERSs;
            checkUsFilter.Value = checkUsTotal.ToString();
            userDigest.FILTERS.Add(checkUsFilter);

            FILTER SURBLfilter = new FILTER();
            userDigest.Headers.SURBL = Resources.SURBL;
            SURBLfilter.CATEGORY = Resources.SURBLc;
            SURBLfilter.NAME = Resources.SURBLs;
            SURBLfilter.Value = surblTotal.ToString();
            userDigest.FILTERS.Add(SURBLfilter);

            FILTER NEWSENDERSfilter = new FILTER();
            userDigest.Headers.NEWSENDERS = Resources.NEWSENDERS;
            NEWSENDERSfilter.CATEGORY = Resources.NEWSENDERSc;
            NEWSENDERSfilter.NAME = Resources.NEWSENDERSs;
            NEWSENDERSfilter.Value = newsTotal.ToString();
            userDigest.FILTERS.Add(NEWSENDERSfilter);

            FILTER PURBLfilter = new FILTER();
            userDigest.Headers.PURBL = Resources.PURBL;
            PURBLfilter.CATEGORY = Resources.PURBLc;
            PURBLfilter.NAME = Resources.PURBLs;
            PURBLfilter.Value = purblTotal.ToString();
            userDigest.FILTERS.Add(PURBLfilter);

            FILTER SPAMRAZfilter = new FILTER();
            userDigest.Headers.SPAMRAZ = Resources.SPAMRAZ;
            SPAMRAZfilter.CATEGORY = Resources.SPAMRAZc;
            SPAMRAZfilter.NAME = Resources.SPAMRAZs;
            SPAMRAZfilter.Value = spamrazTotal.ToString();
            userDigest.FILTERS.Add(SPAMRAZfilter);

            FILTER GREYLISTfilter = new FILTER();
            userDigest.Headers.GREYLIST = Resources.GREYLIST;
            GREYLISTfilter.CATEGORY = Resources.GREYLISTc;
            GREYLISTfilter.NAME = Resources.GREYLISTs;
            GREYLISTfilter.Value = greylistTotal.ToString();
            userDigest.FILTERS.Add(GREYLISTfilter);

            FILTER ANTISPOOFINGfilter = new FILTER();
            userDigest.Headers.ANTISPOOFING = Resources.ANTISPOOFING;
            ANTISPOOFINGfilter.CATEGORY = Resources.ANTISPOOFINGc;
            ANTISPOOFINGfilter.NAME = Resources.ANTISPOOFINGs;
            ANTISPOOFINGfilter.Value = antiSpfTotal.ToString();
            userDigest.FILTERS.Add(ANTISPOOFINGfilter);

            FILTER IPBLOCKLISTfilter = new FILTER();
            userDigest.Headers.IPBLOCKLIST = Resources.IPBLOCKLIST;
            IPBLOCKLISTfilter.CATEGORY = Resources.IPBLOCKLISTc;
            IPBLOCKLISTfilter.NAME = Resources.IPBLOCKLISTs;
            IPBLOCKLISTfilter.Value = ipBlTotal.ToString();
            userDigest.FILTERS.Add(IPBLOCKLISTfilter);

            FILTER langDetFilter = new FILTER();
            userDigest.Headers.LANGUAGEDETECTION = Resources.LANGUAGEDETECTION;
            langDetFilter.CATEGORY = Resources.LANGUAGEDETECTIONc;
            langDetFilter.NAME = Resources.LANGUAGEDETECTIONs;
            langDetFilter.Value = langDetT.ToString();
            userDigest.FILTERS.Add(langDetFilter);

            // SPAM is the sum over all rows; the percentage is skipped when there is no spam.
            userDigest.Totals.SPAM = totalSpam;

            if (totalSpam == 0)
                userDigest.Totals.SPAMPRCNT = "0";
            else
            {
                // The percentage is rounded to a whole number by the "#0" format. For example, 37
                // spam out of 150 processed gives 24.67, stored as "25". Double division does not
                // throw when PROCESSED is zero.
                double val = (double)userDigest.Totals.SPAM / (double)userDigest.Totals.PROCESSED * 100;
                userDigest.Totals.SPAMPRCNT = val.ToString("#0");
            }
        }

        /// <summary>
        /// Adds the user's spam messages to SPAMLIST. The first call that finds the cache null or
        /// empty runs the all-users query; later calls only filter the cache. Later calls therefore
        /// reuse the period of the call that filled it.
        /// </summary>
        private void UserSpamList(RECIPIENT userDigest, UserParams uParams)
        {
            // An empty cache also triggers a new query, so a period with no spam rows is queried
            // again for every user.
            if (spamDataList == null || spamDataList.Count == 0)
            {
                spamDataList = new List<SpamItem>();
                // AggregateSpamData both fills the cache and writes this user's entries.
                AggregateSpamData(userDigest, uParams);
            }
            else
            {
                if (spamDataList.Count > 0)
                    WriteSpamList(userDigest, uParams.UserId);
            }
        }

        /// <summary>
        /// Loads spam items for every user in the period into spamDataList, then writes the entries
        /// for uParams.UserId into userDigest. Rows with direction 1 or 3 create items. Rows with
        /// any other direction only fill in the Sender of items already created with the same Uid.
        /// </summary>
        private void AggregateSpamData(RECIPIENT userDigest, UserParams uParams)
        {
            SQLProcess sp             = new SQLProcess();
            DigestQueries queries  = DigestQueries.Create(settingsManager);
            sp.Query               = queries.SpamList;
            sp.IsPeriodRequired    = true;
            // Neither @UserId nor @IsLocal is attached, so the SpamList query returns rows for all
            // users and the cache serves every later user digest.
            sp.IsUserIdRequired    = false;
            sp.IsLocalRequired     = false;
            sp.UserId              = uParams.UserId;
            sp.FromDate            = uParams.FromDate;
            sp.ToDate              = uParams.ToDate;
            
            using (DataAdapter da = GetDataAdapter(sp))
            {
                using (DataSet dsResult = new DataSet())
                {
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        for (Int32 i = 0; i < dsResult.Tables[0].Rows.Count; i++)
                        {
                            DataRow dr = dsResult.Tables[0].Rows[i];
                            String uid = Convert.ToString(dr["Uid"]);
                            Boolean localUser = Convert.ToBoolean(dr["LocalUser"]);
                            Int32 direction = Convert.ToInt32(dr["Direction"]);

                            /*This will be the recipient in the email. The local user in VirtualRelayDelivery*/
                            Int32 userId = -1;
                            
                            // Only direction 1 and 3 rows read the UserId column and create an
                            // item; userId stays -1 for other rows and is not used by them.
                            if ( (direction == 1 || direction == 3) )
                            {
                                userId = Convert.ToInt32(dr["UserId"]);

                                SpamItem item = new SpamItem(); 
                                item.UID = uid;                               
                                item.UserId = userId;
                                item.Subject = Convert.ToString(dr["Subject"]);
                                item.ProcessedDate = Convert.ToString(dr["ProcessedDate"]);
                                item.PluginId = Convert.ToInt32(dr["PluginId"]);
                                item.LocalRecipient = Convert.ToString(dr["EmailAddress"]);

                                // For direction 3, the same EmailAddress column fills both
                                // LocalRecipient and Sender. For direction 1, the Sender is a
                                // placeholder until a matching row of another direction replaces
                                // it.
                                if (direction == 3) //outbound spam
                                    item.Sender = Convert.ToString(dr["EmailAddress"]);
                                else
                                    item.Sender = Resources.EmailNotRetrieved;

                                spamDataList.Add(item);
                            }
                            else
                            {
                                // This matches by Uid only among items already added. A sender row
                                // that comes before its item row in the result order finds
                                // nothing, and that item keeps its placeholder sender.
                                List<SpamItem> items = spamDataList.FindAll(x => x.UID == uid);

                                foreach (SpamItem item in items)
                                    item.Sender = Convert.ToString(dr["EmailAddress"]);
                            } 
                        }
                    }
                }
            }

            // The cache is already assigned, so an empty result leaves an empty list and writes no
            // entries.
            if (spamDataList.Count > 0)
                WriteSpamList(userDigest, uParams.UserId);
        }

        /// <summary>
        /// Turns the cached items that belong to userId into MAIL entries on SPAMLIST, labeling
        /// each with the category text for its plugin.
        /// </summary>
        private void WriteSpamList(RECIPIENT userDigest, Int32 userId)
        {
            // Items are matched on the UserId taken from the row, so a user with no cached items
            // gets no SPAMLIST entries.
            List<SpamItem> userSpamData = spamDataList.FindAll(x => x.UserId == userId);
            
            foreach (SpamItem item in userSpamData)
            {
                MAIL mail = new MAIL();
                mail.SUBJECT = item.Subject;
                mail.DATE = item.ProcessedDate;
                mail.SENDER = item.Sender;

                // PluginId was stored as an int, so this is a plain numeric cast and does not
                // throw for unknown values.
                ANTISPAM pluginId = (ANTISPAM)item.PluginId;

                // Plugin ids without a case, including LANGUAGE_DETECTION, leave mail.CATEGORY
                // unassigned, and the entry is still added.
                switch (pluginId)
                {
                    case ANTISPAM.BLACK_LIST_A:
                    case ANTISPAM.BLACK_LIST_B:
                        mail.CATEGORY = Resources.BLWLc;
                        break;

                    case ANTISPAM.HEADER_CHECKING:
                        mail.CATEGORY = Resources.HCc;
                        break;

                    case ANTISPAM.KEYWORD_CHECKING:
                        mail.CATEGORY = Resources.KCc;
                        break;

                    case ANTISPAM.BAYESIAN:
                        mail.CATEGORY = Resources.MWc;
                        break;

                    case ANTISPAM.IP_DNSBLOCKLIST:
                        mail.CATEGORY = Resources.DNSBLc;
                        break;

                    case ANTISPAM.SPF:
                        mail.CATEGORY = Resources.SPFc;
                        break;

                    case ANTISPAM.DIRECTORY_HARVESTING:
                        mail.CATEGORY = Resources.CHECKUSERSc;
                        break;

                    case ANTISPAM.URI_BLOCKLIST:
                        mail.CATEGORY = Resources.SURBLc;
                        break;

                    case ANTISPAM.NEW_SENDERS:
                        mail.CATEGORY = Resources.NEWSENDERSc;
                        break;

                    case ANTISPAM.ANTI_PHISPHING:
                        mail.CATEGORY = Resources.PURBLc;
                        break;

                    case ANTISPAM.SPAMRAZER:
                        mail.CATEGORY = Resources.SPAMRAZc;
                        break;

                    case ANTISPAM.GREY_LIST:
                        mail.CATEGORY = Resources.GREYLISTc;
                        break;

                    case ANTISPAM.ANTI_SPOOFING:
                        mail.CATEGORY = Resources.ANTISPOOFINGc;
                        break;

                    case ANTISPAM.IP_BLOCKLIST:
                        mail.CATEGORY = Resources.IPBLOCKLISTc;
                        break;
                }
                
                userDigest.SPAMLIST.Add(mail);
            }
        }

        /// <summary>
        /// Returns one User per row of the Users query, with no period, user or local parameters
        /// attached. An empty result gives an empty list.
        /// </summary>
        public List<User> GetReportingUsers()
        {
            List<User> users             =  new List<User>();
            SQLProcess sp                =  new SQLProcess();
            DigestQueries queries        =  DigestQueries.Create(settingsManager);
            sp.Query                     =  queries.Users;
            sp.IsPeriodRequired          =  false;
            sp.IsUserIdRequired          =  false;

            using (DataAdapter da = GetDataAdapter(sp))
            {
                using (DataSet dsUsers = new DataSet())
                {
                    da.Fill(dsUsers);

                    if (dsUsers.Tables[0].Rows.Count > 0)
                    {
                        for (Int32 i = 0; i < dsUsers.Tables[0].Rows.Count; i++)
                        {
                            DataRow drUsers = dsUsers.Tables[0].Rows[i];
                            // Columns are read by position: the first column must be the numeric
                            // id and the second the value passed as the User's text.
                            users.Add(new User(Convert.ToInt32(drUsers[0]), Convert.ToString(drUsers[1])));
                        }
                    }
                }
            }

            return users;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sets adminDigest.Totals.PROCESSED from the period-wide Processed query. Unlike the user
        /// path, no spoofed count is subtracted.
        /// </summary>
        private void GlobalProcessedValues(RECIPIENT adminDigest, AdminParams aParams)
        {
            SQLProcess sp                =  new SQLProcess();
            DigestQueries queries        =  DigestQueries.Create(settingsManager);
            sp.Query                     =  queries.Processed;
            sp.IsPeriodRequired          =  true;
            sp.IsUserIdRequired          =  false;
            sp.FromDate                  =  aParams.FromDate;
            sp.ToDate                    =  aParams.ToDate;

            using (DataAdapter da = GetDataAdapter(sp))
            {
                using (DataSet dsResult = new DataSet())
                {
                    da.Fill(dsResult);

                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        for (Int32 i = 0; i < dsResult.Tables[0].Rows.Count; i++)
                        {
                            DataRow dr = dsResult.Tables[0].Rows[i];
                            // As in the user path, each row overwrites PROCESSED, so the last
                            // row's Total wins.
                            adminDigest.Totals.PROCESSED = Convert.ToInt32(dr["Total"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The all-users version of UserSpamValues: the counters, the summing and the FILTER order
        /// are the same. The difference is that most FILTER categories are fixed literal strings
        /// rather than Resources values.
        /// </summary>
        private void GlobalSpamValues(RECIPIENT adminDigest, AdminParams aParams)
        {
            SQLProcess sp              =  new SQLProcess();
            DigestQueries queries      =  DigestQueries.Create(settingsManager);
            sp.Query                   =  queries.SpamValues;
            sp.IsPeriodRequired        =  true;
            sp.IsUserIdRequired        =  false;
            sp.FromDate                =  aParams.FromDate;
            sp.ToDate                  =  aParams.ToDate;

            //Query Results
            Int32 blWlTotal       =  0;
            Int32 hcTotal         =  0;
            Int32 kcTotal         =  0;
            Int32 mwTotal         =  0;
            Int32 dnsblTotal      =  0;
            Int32 spfTotal        =  0;
            Int32 checkUsTotal    =  0;
            Int32 surblTotal      =  0;
            Int32 newsTotal       =  0;
            Int32 purblTotal      =  0;
            Int32 spamrazTotal    =  0;
            Int32 greylistTotal   =  0;
            Int32 antiSpfTotal    =  0;
            Int32 ipBlTotal       =  0;
            Int32 langDetT        =  0;
            Int32 totalSpam       =  0;

            using (DataAdapter da = GetDataAdapter(sp))
            {
                using (DataSet dsResult = new DataSet())
                {
                    da.Fill(dsResult);
                    
                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        for (Int32 i = 0; i < dsResult.Tables[0].Rows.Count; i++)
                        {
                            DataRow dr = dsResult.Tables[0].Rows[i];
                            
                            /*Total spam counted in Global section*/
                            totalSpam += Convert.ToInt32(dr["Total"]);
                            
                            // The same direct unboxing as in UserSpamValues, so the PluginId
                            // column type must match ANTISPAM's underlying type here too.
                            ANTISPAM pluginId = (ANTISPAM)dr["PluginId"];

                            switch (pluginId)
                            {
                                case ANTISPAM.BLACK_LIST_A:
                                case ANTISPAM.BLACK_LIST_B:
                                    blWlTotal += Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.HEADER_CHECKING:
                                    hcTotal   =  Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.KEYWORD_CHECKING:
                                    kcTotal   =  Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.BAYESIAN:
                                    mwTotal   =  Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.IP_DNSBLOCKLIST:
                                    dnsblTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.SPF:
                                    spfTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.DIRECTORY_HARVESTING:
                                    checkUsTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.URI_BLOCKLIST:
                                    surblTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.NEW_SENDERS:
                                    newsTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.ANTI_PHISPHING:
                                    purblTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.SPAMRAZER:
                                    spamrazTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.GREY_LIST:
                                    greylistTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.ANTI_SPOOFING:
                                    antiSpfTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.IP_BLOCKLIST:
                                    ipBlTotal = Convert.ToInt32(dr["Total"]);
                                    break;

                                case ANTISPAM.LANGUAGE_DETECTION:
                                    langDetT = Convert.ToInt32(dr["Total"]);
                                    break;
                            }
                        }
                    }
                }
            }

            FILTER keywordCheckFilter   =  new FILTER();
            adminDigest.Headers.KC          =  Resources.KC;
            // The admin digest writes fixed literal category values for the first twelve filters;
            // changing them changes the admin XML output.
            keywordCheckFilter.CATEGORY =  "2";
            keywordCheckFilter.NAME     =  Resources.KCs;
            keywordCheckFilter.Value    =  kcTotal.ToString();
            adminDigest.FILTERS.Add(keywordCheckFilter);

            FILTER headerCheckFilter    =  new FILTER();
            adminDigest.Headers.HC          =  Resources.HC;
            headerCheckFilter.CATEGORY  =  "2";
            headerCheckFilter.NAME      =  Resources.HCs;
            headerCheckFilter.Value     =  hcTotal.ToString();
            adminDigest.FILTERS.Add(headerCheckFilter);

            FILTER blackListFilter      =  new FILTER();
            adminDigest.Headers.BLWL       =  Resources.BLWL;
            blackListFilter.CATEGORY    =  "3";
            blackListFilter.NAME        =  Resources.BLWLs;
            blackListFilter.Value       =  blWlTotal.ToString();
            adminDigest.FILTERS.Add(blackListFilter);

            FILTER mwFilter          =  new FILTER();
            adminDigest.Headers.MW   =  Resources.MW;
            mwFilter.CATEGORY        =  "2";
            mwFilter.NAME            =  Resources.MWs;
            mwFilter.Value           =  mwTotal.ToString();
            adminDigest.FILTERS.Add(mwFilter);

            FILTER dnsblFilter      =    new FILTER();
            adminDigest.Headers.DNSBL   =    Resources.DNSBL;
            dnsblFilter.CATEGORY    =    "3";
            dnsblFilter.NAME        =    Resources.DNSBLs;
            dnsblFilter.Value       =    dnsblTotal.ToString();
            adminDigest.FILTERS.Add(dnsblFilter);

            FILTER spfFilter        =    new FILTER();
            adminDigest.Headers.SPF     =    Resources.SPF;
            spfFilter.CATEGORY      =    "2";
            spfFilter.NAME          =    Resources.SPFs;
            spfFilter.Value         =    spfTotal.ToString();
            adminDigest.FILTERS.Add(spfFilter);

            FILTER checkUsFilter    =    new FILTER();
            adminDigest.Headers.CHECKUSERS =  Resources.CHECKUSERS;
            checkUsFilter.CATEGORY  =    "3";
            checkUsFilter.NAME      =    Resources.CHECKUSERSs;
            checkUsFilter.Value     =    checkUsTotal.ToString();
            adminDigest.FILTERS.Add(checkUsFilter);

            FILTER SURBLfilter      =    new FILTER();
            adminDigest.Headers.SURBL   =    Resources.SURBL;
            SURBLfilter.CATEGORY    =    "3";
            SURBLfilter.NAME        =    Resources.SURBLs;
            SURBLfilter.Value       =    surblTotal.ToString();
            adminDigest.FILTERS.Add(SURBLfilter);

            FILTER NEWSENDERSfilter     = new FILTER();
            adminDigest.Headers.NEWSENDERS  =    Resources.NEWSENDERS;
            NEWSENDERSfilter.CATEGORY   =    "1";
            NEWSENDERSfilter.NAME       =    Resources.NEWSENDERSs;
            NEWSENDERSfilter.Value      =    newsTotal.ToString();
            adminDigest.FILTERS.Add(NEWSENDERSfilter);

            FILTER PURBLfilter      =    new FILTER();
            adminDigest.Headers.PURBL   =    Resources.PURBL;
            PURBLfilter.CATEGORY    =    "3";
            PURBLfilter.NAME        =    Resources.PURBLs;
            PURBLfilter.Value       =    purblTotal.ToString();
            adminDigest.FILTERS.Add(PURBLfilter);

            FILTER SPAMRAZfilter    =    new FILTER();
            adminDigest.Headers.SPAMRAZ =    Resources.SPAMRAZ;
            SPAMRAZfilter.CATEGORY  =    "3";
            SPAMRAZfilter.NAME      =    Resources.SPAMRAZs;
            SPAMRAZfilter.Value     =    spamrazTotal.ToString();
            adminDigest.FILTERS.Add(SPAMRAZfilter);

            FILTER GREYLISTfilter   =    new FILTER();
            adminDigest.Headers.GREYLIST  =    Resources.GREYLIST;
            GREYLISTfilter.CATEGORY =    "3";
            GREYLISTfilter.NAME     =    Resources.GREYLISTs;
            GREYLISTfilter.Value    =    greylistTotal.ToString();
            adminDigest.FILTERS.Add(GREYLISTfilter);

            FILTER ANTISPOOFINGfilter   =    new FILTER();
            adminDigest.Headers.ANTISPOOFING  =    Resources.ANTISPOOFING;
            // The last three filters take their category from Resources, as in the user digest.
            ANTISPOOFINGfilter.CATEGORY =    Resources.ANTISPOOFINGc;
            ANTISPOOFINGfilter.NAME     =    Resources.ANTISPOOFINGs;
            ANTISPOOFINGfilter.Value    =    antiSpfTotal.ToString();
            adminDigest.FILTERS.Add(ANTISPOOFINGfilter);

            FILTER IPBLOCKLISTfilter    =    new FILTER();
            adminDigest.Headers.IPBLOCKLIST  =    Resources.IPBLOCKLIST;
            IPBLOCKLISTfilter.CATEGORY  =    Resources.IPBLOCKLISTc;
            IPBLOCKLISTfilter.NAME      =    Resources.IPBLOCKLISTs;
            IPBLOCKLISTfilter.Value     =    ipBlTotal.ToString();
            adminDigest.FILTERS.Add(IPBLOCKLISTfilter);

            FILTER langDetFilter = new FILTER();
            adminDigest.Headers.LANGUAGEDETECTION = Resources.LANGUAGEDETECTION;
            langDetFilter.CATEGORY = Resources.LANGUAGEDETECTIONc;
            langDetFilter.NAME = Resources.LANGUAGEDETECTIONs;
            langDetFilter.Value = langDetT.ToString();
            adminDigest.FILTERS.Add(langDetFilter);

            // There is no zero-processed check on this path, so an admin digest is written even
            // for an empty period.
            adminDigest.Totals.SPAM    =    totalSpam;

            if (totalSpam == 0)
                adminDigest.Totals.SPAMPRCNT = "0";
            else
            {
                // The same whole-number rounding as the user path; for example, 5 spam out of 8
                // processed gives 62.5, formatted as a whole number.
                double val = (double)adminDigest.Totals.SPAM / (double)adminDigest.Totals.PROCESSED * 100;
                adminDigest.Totals.SPAMPRCNT = val.ToString("#0");
            }
        }

        /// <summary>
        /// Builds an unopened adapter whose SELECT command runs sp.Query on the shared connection,
        /// attaching only the parameters the flags ask for. The caller disposes the adapter, and
        /// Fill runs the query.
        /// </summary>
        private DataAdapter GetDataAdapter(SQLProcess sp)
        {
            DbCommand cm = settingsManager.Connection.CreateCommand();
            cm.CommandType =  CommandType.Text;
            // A timeout of zero lets long reporting queries run to completion instead of failing
            // after the provider's default timeout.
            cm.CommandTimeout = 0; //0 means never timeout
           
            StringBuilder query  =  new StringBuilder();
            query.Append(sp.Query);

            DbParameter param = null;
                        
            // The IsLocalRequired flag is read by this method but is only set, to false, in
            // AggregateSpamData; the other callers leave it at whatever default SQLProcess gives
            // it.
            if (sp.IsLocalRequired)
            {
                param = settingsManager.ConnectionFactory.CreateParameter();
                param.ParameterName = "@IsLocal";

                // On MSSQL the flag is sent as a Boolean true; every other database kind gets the
                // integer 1.
                if (settingsManager.ReportDB == REPORTDB.MSSQL)
                {
                    param.DbType = DbType.Boolean;
                    param.Value = true;
                }
                else
                {
                    param.DbType = DbType.Int32;
                    param.Value = 1;
                }

                cm.Parameters.Add(param);
            }

            // The Int32 DbType means UserId must fit a 32-bit value.
            if (sp.IsUserIdRequired)
            {
                param = settingsManager.ConnectionFactory.CreateParameter();
                param.ParameterName = "@UserId";
                param.DbType = DbType.Int32;
                param.Value = sp.UserId;
                cm.Parameters.Add(param);
            }

            DateTime dtFrom, dtTo;

            if (sp.IsPeriodRequired)
            {
                // Both period ends are cut to whole minutes. For example, 14:37:52.800 becomes
                // 14:37:00, so a range query never sees seconds.
                dtFrom = new DateTime(sp.FromDate.Year, sp.FromDate.Month, sp.FromDate.Day, sp.FromDate.Hour, sp.FromDate.Minute, 0);
                dtTo = new DateTime(sp.ToDate.Year, sp.ToDate.Month, sp.ToDate.Day, sp.ToDate.Hour, sp.ToDate.Minute, 0);

                // No DbType is set on the date parameters, so the provider infers it from the
                // DateTime value.
                param = settingsManager.ConnectionFactory.CreateParameter();
                param.ParameterName = "@DateFrom";
                param.Value = dtFrom;
                cm.Parameters.Add(param);

                param = settingsManager.ConnectionFactory.CreateParameter();
                param.ParameterName = "@DateTo";
                param.Value = dtTo;
                cm.Parameters.Add(param);
            }

            // Line breaks become spaces, but tabs are removed outright. Query text must not use a
            // tab as the only separator between tokens: "SELECT\tTotal" would become
            // "SELECTTotal".
            cm.CommandText    =   query.ToString().Replace("\n", " ").Replace("\t", "").Replace("\r", " ");
            // The adapter comes from the configured provider factory, so it matches the
            // connection's database kind.
            DbDataAdapter da  =   settingsManager.ConnectionFactory.CreateDataAdapter();
            da.SelectCommand  =   cm;
            // Every query's flattened text is logged before it runs; parameter values are not
            // included.
            Log.SaveToLog(String.Format("SQL Command text for DataAdapter: {0}", cm.CommandText));
            return da;
        }

        /// <summary>
        /// Reads a RECIPIENT back from an XML file written by Save. It returns null, after logging,
        /// when the file is missing or unreadable or the XML does not match the type.
        /// </summary>
        public RECIPIENT Load(String filename)
        {
            try
            {
                XmlSerializer sl = new XmlSerializer(typeof(RECIPIENT));
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are rejected and no external resources are fetched while reading.
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;

                // FileMode.Open throws for a missing file, and the catch turns that into null.
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    using (XmlReader xmlReader = XmlReader.Create(fs, readerSettings))
                    {
                        return (RECIPIENT)sl.Deserialize(xmlReader);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveToLog(String.Format("Error: Failure whilst loading xml data file: {0} with error {1}", filename, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Serializes obj as a RECIPIENT into filename and returns whether it succeeded; errors are
        /// logged, not thrown.
        /// </summary>
        public Boolean Save(Object obj, String filename)
        {
            try
            {
                XmlSerializerNamespaces sNameSpaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // its default xsi and xsd namespace declarations to the root element.
                sNameSpaces.Add(String.Empty, String.Empty);
                XmlWriterSettings sWriterSettings = new XmlWriterSettings();
                // The output has no leading XML declaration.
                sWriterSettings.OmitXmlDeclaration = true;

                // The serializer is built for RECIPIENT, so passing any other type throws, and the
                // method returns false.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(RECIPIENT));

                // StreamWriter creates the file or overwrites an existing one, using UTF-8 by
                // default.
                using (StreamWriter streamWriter = new StreamWriter(filename))
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(streamWriter, sWriterSettings))
                    {
                        xmlSerializer.Serialize(xmlWriter, obj, sNameSpaces);
                    }
                }

                Log.SaveToLog(String.Format("Xml data file saved on disk at: [{0}]", filename));
                return true;

            }
            catch (Exception ex)
            {
                Log.SaveToLog(String.Format("Error: Failure whilst saving xml data file: [{0}] with error {1}", filename, ex.Message));
                return false;
            }

        }

        /// <summary>
        /// Removes a digest file, logging and swallowing any error. A missing file is not an error
        /// for FileInfo.Delete.
        /// </summary>
        public void Delete(String filename)
        {
            try
            {
                FileInfo fi = new FileInfo(filename);
                // Nothing in this file calls Delete, so removing saved digests is left to the
                // caller.
                fi.Delete();
            }
            catch (Exception ex)
            {
                Log.SaveToLog(String.Format("Error: Failure whilst deleting xml data file: [{0}] with error {1}", filename, ex.Message));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the full text of the last digest a Generate method saved. Call it only after one
        /// returned true; before that, digestPath holds no file path, and opening it throws, which
        /// this method does not catch.
        /// </summary>
        public String GetDigestString()
        {
            String digestString = String.Empty;

            // Reading the whole file at once is fine here, since a digest holds one recipient.
            using (StreamReader sReader = new StreamReader(digestPath))
            {
                digestString = sReader.ReadToEnd();
            }

            return digestString;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Path of the most recent successfully saved digest. A failed Generate call does not clear
        /// it, so it can still point to an earlier file.
        /// </summary>
        public String DigestPath
        {
            get { return digestPath; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Supplies the connection, provider factory, database kind, queries and temp path for
        /// every method.
        /// </summary>
        private SettingsManager settingsManager;
        /// <summary>
        /// All-users spam cache for one period. It is null until the first spam-list request, and
        /// only an empty or null list is refilled.
        /// </summary>
        private List<SpamItem> spamDataList;
        /// <summary>
        /// Set only after a successful Save inside a Generate method.
        /// </summary>
        private String digestPath = String.Empty;

        #endregion
        
    }
}
