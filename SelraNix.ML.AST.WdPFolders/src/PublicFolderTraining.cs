/*
 * Trains a spam filter and keeps global block and allow lists up to date, using mail that users
 * drop into a set of public folders reached over WebDAV. Init reads paths and settings from the
 * application configuration and a config database. subInit then opens the Bayesian helper and the
 * WebDAV connection and starts a training timer. A separate 15-minute config timer reloads
 * settings, recreates missing folders and flushes the Bayesian data. Each scan, started from
 * either timer or from ScanNow, runs under a lock on configdb: checkFolder handles the three list
 * folders, checkFolder2 feeds the spam and legitimate folders to the Bayesian helper, and moveitem
 * files each item the loops reach into that folder's Processed subfolder so it is not seen again.
 */
using SelraNix.ML.AST.WdPFolders.Base;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
/// <summary>
/// Selranix namespace
/// </summary>
namespace SelraNix.ML.AST.WdPFolders
{
    /// <summary>
    /// The base class for PFT - Train from public folders
    /// </summary>
  public class PublicFolderTraining : MarshalByRefObject,IPublicFolderTraining, global::ML.Remoting.IRemotingComponent
    {
        #region Definitions
        /// <summary>
        /// Unanchored pattern used by IsValidEmail: one or more local-part characters, an @, then
        /// letters, digits, hyphens or dots. Inside the class "+-/" is a range, so ',' '-' '.' and
        /// '/' also count as local-part characters.
        /// </summary>
        private const string cEmailPattern = @"[\w\d!#$%&'*+-/=?^_`{|}~]+\@[\w\d\-.]+";
        /// <summary>
        /// Created anew by each subInit that enables training; createFolders, checkFolder,
        /// checkFolder2, moveitem and getEmailBody all go through it, so they need such a subInit
        /// first.
        /// </summary>
        private WebDAV webdav;
        /// <summary>
        /// Opened in Init. Besides loading settings it is the lock object that serialises training,
        /// config reloads and ScanNow, so it must exist before any timer fires.
        /// </summary>
        private ConfigDB configdb;
        /// <summary>
        /// Settings most recently applied by subInit; configtimer_Elapsed compares freshly loaded
        /// settings with it to detect a change, and islocalemail reads its localdomains.
        /// </summary>
        private PFTSettings currentSettings;
        /// <summary>
        /// Directory under ProductPath where checkFolder2 spools messages of 6 KB or more.
        /// </summary>
        private string temppath;
        /// <summary>
        /// Replaced by a new timer in each subInit that enables training; the old one is stopped
        /// first.
        /// </summary>
        private System.Timers.Timer traintimer;
        /// <summary>
        /// Fires every 15 minutes once Init has loaded settings successfully.
        /// </summary>
        private System.Timers.Timer configtimer;
        private bool enabled;
        /// <summary>
        /// Set while a scan started by traintimer_Elapsed runs. It is volatile so both timer
        /// handlers, which run on thread-pool threads, read the current value before deciding to
        /// skip.
        /// </summary>
        private volatile bool training = false;
        /// <summary>
        /// Path of the config database, taken from AntispamConfigDbPath or defaulted in Init.
        /// </summary>
        private string dbpath;

        /// <summary>
        /// Bayesian token store. It is rebuilt in subInit from the spam and ham file paths, flushed
        /// by the config timer and disposed in UnInit.
        /// </summary>
        private LibSpamNET.LibSpamHelper libspam;
        /// <summary>
        /// First instance constructed or created; CreateInstance returns it.
        /// </summary>
        private static IPublicFolderTraining _instance;
        /// <summary>
        /// Lock object guarding _instance, shared by the constructor and CreateInstance.
        /// </summary>
        private static Object _classLock = (typeof(PublicFolderTraining));

        /// <summary>
        /// Worker thread of the last ScanNow; its IsAlive state lets only one manual scan run at a
        /// time.
        /// </summary>
        private  System.Threading.Thread scannowThread;

        // folder names
        private readonly string FNameAntiSpam   = "LANDETRO AntiSpam Folders"; // parent folder name
        /// <summary>
        /// These defaults, like the parent name above, are readonly and can be replaced only in the
        /// constructor from the WebDAVCustomFol setting.
        /// </summary>
        private readonly string FNameBlacklist  = "Add to blacklist";
        private readonly string FNameWhitelist  = "Add to whitelist";
        private readonly string FNameDiscusslist = "I want this Discussion list";
        private readonly string FNameLegitimate = "This is legitimate email";
        private readonly string FNameSpam = "This is spam email";
        private readonly string FNameProcessed = "Processed"; // folder name to store processed emails

        /// <summary>
        /// Set in Init to SuitePath\Antispam\data; checkFolder passes it to both list database
        /// handlers.
        /// </summary>
        private string controlListsDBPath = String.Empty; // path to the control list data
        #endregion

    /// <summary>
    /// default constructor
    /// initializes the required class members
    /// </summary>
        public PublicFolderTraining()
        {
            // Under the class lock the first constructed object registers itself as the shared
            // instance. Later constructions still build separate objects but leave _instance
            // untouched.
            lock (_classLock)
            {
                // If _instance already initialized return that
                if (_instance == null)
                {
                    _instance = this;
                }

            }

            // Both timers are created here so that UnInit and subInit can touch them before Init.
            // Neither is started yet.
            traintimer = new System.Timers.Timer();
            configtimer = new System.Timers.Timer();

            #region process custom folder names
            try
            {
                // The setting holds seven names separated by ';', in the order root, blacklist,
                // whitelist, discussion list, legitimate, spam, processed.
                String appSettingFolderName = System.Configuration.ConfigurationSettings.AppSettings["WebDAVCustomFol"];
                if(appSettingFolderName != null)
                {
                    // remove the leading & trailing separators if exists
                    appSettingFolderName = appSettingFolderName.Trim(new char[] { ';' });

                    // Example: ";A;B;C;D;E;F;G;" trims to "A;B;C;D;E;F;G" and splits into 7 names.
                    // "A;;B;C;D;E;F" also gives 7, but one of them is empty and is rejected below.
                    String[] folderNames = appSettingFolderName.Split(new char[] { ';' });
                    if (folderNames.Length == 7)
                    {
                        // see http://www.ietf.org/rfc/rfc2518.txt 5.2 URIs
                        char[] invalidNameCharacters = new char[] { '/', '\\', ':', '?', '%', '|', '<', '>', '"', '*' };
                        // All seven names are validated before any is assigned, so a throw here
                        // leaves every default name in place.
                        for( int i =0; i < folderNames.Length; i++)
                        {
                            String fname = folderNames[i];
                            // Names are checked but not trimmed, so surrounding spaces stay part
                            // of the folder name.
                            if (fname.Trim() == "") throw new Exception("Empty Folder Name");
                            if(fname.IndexOfAny(invalidNameCharacters) > -1 ) throw new Exception("Illegal Character in Folder Name");
                        }

                        // Assigning readonly fields works here only because this is the
                        // constructor.
                        FNameAntiSpam     = folderNames[0];
                        FNameBlacklist    = folderNames[1];
                        FNameWhitelist    = folderNames[2];
                        FNameDiscusslist  = folderNames[3];
                        FNameLegitimate  = folderNames[4];
                        FNameSpam         = folderNames[5];
                        FNameProcessed    = folderNames[6];

                        debug("-=====Custom Folder Names=====-");
                        debug(String.Format("Root:{0}, Bklst:{1}, Wtlst:{2}, Discuss:{3}, HAM:{4}, SPAM:{5}, Proc:{6}",
                            FNameAntiSpam, FNameBlacklist, FNameWhitelist, FNameDiscusslist,FNameLegitimate, FNameSpam,FNameProcessed));
                    }
                    else
                    {
                        // Any count other than seven keeps all default names.
                        error("Ignoring Custom folder names...incorrect number of folder names specified");
                    }
                    
                }
            }
            catch (Exception _e)
            {
                // The exceptions thrown by the validation above end up here and are only logged.
                error("EXCEPTION in Custom Folder Names: " + _e.Message);
            }
            #endregion
        }

        #region IPublicFolderTraining Members

        /// <summary>
        /// method to initialize the folder names
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public bool Init(string s)
        {
            debug("Init...PublicFolderTraining WEBDAV");
            dbpath = System.Configuration.ConfigurationSettings.AppSettings["AntispamConfigDbPath"];

            PFTSettings settings;
            // ProductPath and SuitePath must be set. Path.Combine throws on a null argument, and
            // these calls sit outside any try, so Init would throw instead of returning false.
            string productpath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
            string suitepath = System.Configuration.ConfigurationSettings.AppSettings["SuitePath"];
            if (String.IsNullOrEmpty(dbpath))
            {
                // Fallback used when AntispamConfigDbPath is absent or empty.
                dbpath = Path.Combine(suitepath, "Antispam\\config.mdb");
            }
            // checkFolder2 creates files directly in this directory, so it must already exist.
            temppath = Path.Combine(productpath, "temp");

            controlListsDBPath = Path.Combine(suitepath, @"Antispam\data");
            debug("Control List Db Path = " + controlListsDBPath);

            configdb = new ConfigDB(dbpath);

            try
            {
                // loadSettings gives defaults for unreadable settings; Init returns false only if it
                // still throws, and the config timer is then never started.
                settings = configdb.loadSettings();
            }
            catch (Exception _ex)
            {
                error("Failed to read config database " + _ex.Message);
                // Returning here leaves both timers stopped and no settings applied, while
                // configdb stays set.
                return false;
            }

            try
            {
                // A failure inside subInit is only logged. Init still starts the config timer and
                // returns true, so a later reload can retry.
                subInit(settings);
            }
            catch (Exception _e)
            {
                error("Init Settings EXCEPTION: " + _e.Message);
            }

            // create a config timer
            // run this every 15 minutes
            configtimer.Elapsed +=new System.Timers.ElapsedEventHandler(configtimer_Elapsed);
            // 15 * 60 * 1000 = 900000 ms. The first reload happens one interval after Init, not
            // immediately.
            configtimer.Interval = 15 * 60 * 1000;
            configtimer.AutoReset = true;
            configtimer.Start();

            debug("Init...ok");
            return true;
        }

        /// <summary>
        /// method to frees the resources used by this library
        /// </summary>
        public void UnInit()
        {
            debug("UnInit...");
            // stop timers
            try
            {
                // Errors from stopping the timers are swallowed so the Bayesian data below still
                // gets flushed.
                if (traintimer.Enabled) traintimer.Stop();
                configtimer.Stop();
            }
            catch { }

            // flush the db
            try
            {
                // The flush writes pending tokens before Dispose; a false result or an exception
                // is logged and UnInit still completes. libspam keeps its reference after
                // disposal.
                if( libspam != null)
                {
                    if (!libspam.flush())  error("Bayesian FLUSH failed");
                    libspam.Dispose();
                }
            }
            catch (Exception _eB)
            {
                error("Bayesian FLUSH failed Exception " + _eB.Message);
            }
            

            debug("UnInit...ok");
        }

        /// <summary>
        /// Overrides the MarshalByRefObject lease so remoting clients keep reaching this same
        /// object.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            // null means lifetime is infinite
            return null;
        }
        #endregion

        /// <summary>
        /// method to initialize/timeout values
        /// </summary>
        /// <param name="settings"></param>
        private void subInit(PFTSettings settings)
        {
            debug("subInit...Enabled: " + settings.isEnabled());
            // Stored before the enabled check, so islocalemail and the config timer's change test
            // see the new settings even when training is off.
            currentSettings = settings;

            if (settings.isEnabled())
            {
                // init antispam logic
                try
                {
                    // The previous helper is disposed before its replacement is opened. If
                    // construction throws, libspam keeps pointing at the disposed helper or stays
                    // null, and checkFolder2 then logs a Bayesian exception for each message.
                    if (libspam != null) libspam.Dispose();
                    System.Collections.Hashtable antispamSetting = configdb.antispamSettings();
                    // The spam and ham file paths come from the "spamfile" and "hamfile" entries
                    // of the config database's antispam settings.
                    libspam = new LibSpamNET.LibSpamHelper((String)antispamSetting["spamfile"],(String)antispamSetting["hamfile"]);
                }
                catch (Exception _eB)
                {
                    error("Bayesian EXCEPTION: " + _eB.Message);
                }

                // init train timer
                enabled = true;
                // settings.timeout is in minutes. For example, 10 gives 600000 ms, which is raised
                // to the 960000 ms (16 minute) floor, while 30 gives 1800000 ms.
                double timeout = settings.timeout * 60 * 1000;
                if (timeout <= 16 * 60 * 1000) timeout = 16 * 60 * 1000;
                debug("subInit...Train Timeout " + timeout.ToString());

                if(traintimer.Enabled) traintimer.Stop();

                // A new connection is built from the current host and credentials each time, so a
                // credential change takes effect on the next scan.
                webdav = new WebDAV(settings.host, settings.username, settings.password, settings.domain);

                // A fresh timer replaces the old one, so the handler is attached once to the timer
                // that runs; the stopped timer keeps its own handler but nothing restarts it.
                traintimer = new System.Timers.Timer();
                traintimer.Elapsed += new System.Timers.ElapsedEventHandler(traintimer_Elapsed);
                traintimer.Interval = timeout;
                traintimer.AutoReset = true;
                traintimer.Start();
                debug("Train Timer Started");
                
            }
            else
            {
                // stop train timer
                enabled = false;
                // Disabling stops training but leaves webdav and libspam as they were.
                if (traintimer.Enabled)
                {
                    traintimer.Stop();
                    debug("Train Timer Stopped");
                }
            }
            
        }

        /// <summary>
        /// method to interact with webdav and create folders
        /// if folder exists nothing is created
        /// </summary>
        public void createFolders()
        {
            #region create parent folder
            // A WebDAV SEARCH with a shallow traversal of the root lists only its visible direct
            // subfolders, whose display names are then compared with the parent name.
            String soapBody = @"<?xml version=""1.0""?>
                                <D:searchrequest xmlns:D = ""DAV:"">
                                  <D:sql>
                                        SELECT ""DAV:displayname""
                                        FROM SCOPE ('SHALLOW TRAVERSAL OF """ + webdav.RootURI + @"""')
                                        WHERE ""DAV:ishidden"" = false AND ""DAV:isfolder"" = true
                                  </D:sql>
                                </D:searchrequest>";

            
            bool foundparent = false;
            // webdav is set only by a subInit that enabled training; without it this call throws,
            // and every caller catches and logs that.
            XmlDocument part = webdav.Search(soapBody);
            // GetElementsByTagName matches the qualified name literally, so this relies on the
            // server returning DAV: properties under the "a:" prefix; with another prefix no names
            // are found.
            XmlNodeList disp = part.GetElementsByTagName("a:displayname");

            for(int i=0;i<disp.Count;i++)
            {
                String foldername = disp[i].InnerText;
                // The comparison is exact and case-sensitive.
                if (foldername == FNameAntiSpam) foundparent = true;
            }

            if (!foundparent)
            {
                debug("Creating Root Folder..." + FNameAntiSpam);
                webdav.CreateFolder(FNameAntiSpam);
            }

            #endregion

            #region create sub folders
            // A second search lists the parent's direct subfolders. Each missing list folder is
            // then created together with its Processed subfolder.
            String rootfolderuri = webdav.RootURI + "/" + FNameAntiSpam;

            System.Collections.ArrayList folders = new System.Collections.ArrayList();
            String soapBody2 = @"<?xml version=""1.0""?>
                                <D:searchrequest xmlns:D = ""DAV:"">
                                  <D:sql>
                                        SELECT ""DAV:displayname""
                                        FROM SCOPE ('SHALLOW TRAVERSAL OF """ + rootfolderuri + @"""')
                                        WHERE ""DAV:ishidden"" = false AND ""DAV:isfolder"" = true
                                  </D:sql>
                                </D:searchrequest>";
            part = webdav.Search(soapBody2);
            disp = part.GetElementsByTagName("a:displayname");

            for (int i = 0; i < disp.Count; i++)
            {
                String foldername = disp[i].InnerText;
                folders.Add(foldername);
            }

            // create blacklist
            if (!folders.Contains(FNameBlacklist))
            {
                debug("Creating Blacklist Folder..." + FNameBlacklist);
                // Processed is only created together with a new list folder; if it is removed
                // later, moveitem recreates it on the first failed move.
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameBlacklist);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameBlacklist + "/" + FNameProcessed); // create processed folder
            }

            // create whitelist
            if (!folders.Contains(FNameWhitelist))
            {
                debug("Creating Whitelist Folder..." + FNameWhitelist);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameWhitelist);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameWhitelist + "/" + FNameProcessed); // create processed folder
            }

            // create discusslist
            if (!folders.Contains(FNameDiscusslist))
            {
                debug("Creating Discusslist Folder..." + FNameDiscusslist);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameDiscusslist);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameDiscusslist + "/" + FNameProcessed); // create processed folder
            }

            // create ham
            if (!folders.Contains(FNameLegitimate))
            {
                debug("Creating Legitimate Folder..." + FNameLegitimate);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameLegitimate);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameLegitimate + "/" + FNameProcessed); // create processed folder
            }

            // create spam
            if (!folders.Contains(FNameSpam))
            {
                debug("Creating Spam Folder..." + FNameSpam);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameSpam);
                webdav.CreateFolder(FNameAntiSpam + "/" + FNameSpam + "/" + FNameProcessed); // create processed folder
            }
            #endregion
        }

        /// <summary>
        /// helper function to convert string into byte[]
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] StrToByteArray(string str)
        {
            // GetBytes emits no byte order mark; for example, "é" becomes two bytes.
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Black List and White List Processing
        /// </summary>
        /// <param name="foldername"></param>
        public void checkFolder(String foldername)
        {
            debug("Checking Folder .... " + foldername);


            // Build the folder URI
            string folderuri = webdav.RootURI + "/" + FNameAntiSpam + "/" + foldername;

            // Now create an XML document and do the search

            String soapBody = @"<?xml version=""1.0""?>
                                <D:searchrequest xmlns:D = ""DAV:"">
                                  <D:sql>
                                        SELECT ""DAV:displayname"", 
                                               ""urn:schemas:httpmail:subject"", 
                                               ""urn:schemas:httpmail:to"",
                                               ""DAV:getcontenttype"",
                                               ""urn:schemas:httpmail:from"",
                                               ""http://schemas.microsoft.com/exchange/outlookmessageclass""
                                        FROM """ + folderuri + @"""
                                        WHERE ""DAV:isfolder"" = false
                                  </D:sql>
                                </D:searchrequest>";
            
            // Now load the database
            MailEssentials.ControlLists.GWL.CGWL_DBHandler wlDB = new MailEssentials.ControlLists.CDBFactory(MailEssentials.ControlLists.SetupType.Database).GetGlobalWhitelistDB();
            // Both list handlers are built and initialised on every call. An Init failure is only
            // logged, and the loop still calls AddOrUpdate on that handler.
            if (wlDB.Init(controlListsDBPath))
                debug("Successfully Initialized Global Whitelist");
            else
                error("Failed to Initialized Global Whitelist");

            MailEssentials.ControlLists.GBL.CGBL_DBHandler blDB = new MailEssentials.ControlLists.CDBFactory(MailEssentials.ControlLists.SetupType.Database).GetGlobalBlacklistDB();
            if (blDB.Init(controlListsDBPath))
                debug("Successfully Initialized Global Blacklist");
            else
                error("Failed to Initialized Global Blacklist");



            try
            {
                // The WHERE clause keeps subfolders such as Processed out of the results, so
                // already handled items are not listed.
                XmlDocument xmldoc = webdav.Search(soapBody);

                // Each list holds one node per returned item, and index i is used across all of
                // them, so every item is expected to carry all selected properties in the same
                // order.
                XmlNodeList disp = xmldoc.GetElementsByTagName("a:displayname");
                XmlNodeList subj = xmldoc.GetElementsByTagName("d:subject");
                XmlNodeList from = xmldoc.GetElementsByTagName("d:from");
                XmlNodeList to = xmldoc.GetElementsByTagName("d:to");
                XmlNodeList href = xmldoc.GetElementsByTagName("a:href");
                XmlNodeList ctype = xmldoc.GetElementsByTagName("a:getcontenttype");
                XmlNodeList outlookClass = xmldoc.GetElementsByTagName("e:outlookmessageclass");

                for (int i = 0; i < disp.Count; i++)
                {
                    String name = disp[i].InnerText;
                    String uri = href[i].InnerText;
                    String contenttype = ctype[i].InnerText.ToLowerInvariant();
                    String outlookmessageclass = outlookClass[i].InnerText.ToLowerInvariant();

                    debug("Checking email with subject [" + subj[i].InnerText + "]");
                    
                    // Delivery reports are recognised either by a multipart/report content type or
                    // by a non-delivery message class; both strings were lowercased above.
                    if (contenttype.Contains("multipart/report") || outlookmessageclass.Contains("report.ipm.note.ndr"))
                    {
                        // NDR do nothing but move on
                        debug("NDR ... Skipping");
                    }
                    else if (islocalemail(from[i].InnerText) || (foldername == FNameDiscusslist && islocalemail(getemailaddr(to[i].InnerText))))
                    {
                        // Mail from a local domain is never listed. In the discussion folder a
                        // local recipient is also skipped, because that folder lists the recipient
                        // address rather than the sender.
                        debug("Local Email ... Skipping");
                    }
                    else
                    {
                        debug("Not NDR and NOT local email");
                        // Put into database
                        if (foldername == FNameBlacklist)
                        {
                            String email = getemailaddr(from[i].InnerText);
                            if (IsValidEmail(email))
                            {
                                debug("Adding [" + email + "] to Blacklist");
                                
                                
                                // Blacklists the sender as a full address entry.
                                blDB.AddOrUpdate(new MEC.Configuration.Base.ControlLists.GlobalBlacklist(email, MEC.Configuration.Base.ControlLists.EmailType.tFullEntry));
                                
                                
                            }

                        }
                        else if (foldername == FNameWhitelist)
                        {
                            String email = getemailaddr(from[i].InnerText);
                            if (IsValidEmail(email))
                            {
                                debug("Adding [" + email + "] to Whitelist");
                               
                                
                                // Whitelists the sender as a full address entry.
                                wlDB.AddOrUpdate(new MEC.Configuration.Base.ControlLists.GlobalWhitelist(email, MEC.Configuration.Base.ControlLists.EmailType.tFullEntry));
                               
                            }

                        }
                        else if (foldername == FNameDiscusslist)
                        {
                            // The discussion folder whitelists the To address, stored with the
                            // domain entry type rather than as a full address.
                            String email = getemailaddr(to[i].InnerText);
                            if (IsValidEmail(email))
                            {
                                debug("Adding [" + email + "] to Whitelist");
                               
                                
                                wlDB.AddOrUpdate(new MEC.Configuration.Base.ControlLists.GlobalWhitelist(email, MEC.Configuration.Base.ControlLists.EmailType.tEmailDomain));
                                
                            }
                        }
                        else
                        {
                            // Reached only if foldername matches none of the three list names.
                            debug("Unknown Folder Name");
                        }

                    }

                    // Now move the item to the processed folder
                    try
                    {
                        // Every item the loop reaches is moved to Processed so the next scan does
                        // not see it again. This includes reports, local mail and invalid
                        // addresses.
                        moveitem(foldername, uri);
                    }
                    catch (Exception)
                    {
                        error("moveitem failed!");
                    }
                } // for disp.count
            } // try
            catch (Exception _e)
            {
                // An exception here, for example from the search, ends the pass over this folder;
                // items not yet moved stay for the next scan.
                error("Exception " + _e.Message);
            }

            
        }

        /// <summary>
        /// method to check if this email address is valid
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public bool IsValidEmail(string email)
        {
            // A null or empty string gives false before the regex runs.
            if (String.IsNullOrEmpty(email)) return false;

            // Because the match is unanchored, "Ann <a@b>" passes as long as some substring fits
            // the pattern.
            return Regex.IsMatch(email, cEmailPattern);
            
        }

        /// <summary>
        /// method to re-train
        /// </summary>
        /// <param name="foldername"></param>
        public void checkFolder2(String foldername)
        {
            debug("Checking Folder 2.... " + foldername);


            // Build the folder URI
            string folderuri = webdav.RootURI + "/" + FNameAntiSpam + "/" + foldername;

            // Now create an XML document and do the search

            String soapBody = @"<?xml version=""1.0""?>
                                <D:searchrequest xmlns:D = ""DAV:"">
                                  <D:sql>
                                        SELECT ""DAV:displayname"", ""DAV:id"", 
                                               ""DAV:getcontenttype"",
                                               ""urn:schemas:httpmail:from"",
                                               ""DAV:getcontentlength"",
                                               ""urn:schemas:httpmail:subject"",
                                               ""http://schemas.microsoft.com/exchange/outlookmessageclass""
                                        FROM """ + folderuri + @"""
                                        WHERE ""DAV:isfolder"" = false
                                  </D:sql>
                                </D:searchrequest>";
            try
            {
                // Same kind of search as checkFolder, plus the item id and size. The loop runs
                // over the id nodes and indexes the other lists with the same i.
                XmlDocument xmldoc = webdav.Search(soapBody);

                XmlNodeList id = xmldoc.GetElementsByTagName("a:id");
                XmlNodeList disp = xmldoc.GetElementsByTagName("a:displayname");
                XmlNodeList subj = xmldoc.GetElementsByTagName("d:subject");
                
                XmlNodeList ctype = xmldoc.GetElementsByTagName("a:getcontenttype");
                XmlNodeList from = xmldoc.GetElementsByTagName("d:from");
                XmlNodeList outlookClass = xmldoc.GetElementsByTagName("e:outlookmessageclass");
                XmlNodeList len = xmldoc.GetElementsByTagName("a:getcontentlength");
                XmlNodeList href = xmldoc.GetElementsByTagName("a:href");
                for (int i = 0; i < id.Count; i++)
                {
                    String idstr = id[i].InnerText;
                    String name = disp[i].InnerText;
                    String contenttype = ctype[i].InnerText.ToLowerInvariant();
                    String outlookmessageclass = outlookClass[i].InnerText.ToLowerInvariant();
                    String uri = href[i].InnerText;
                    debug("Checking email with subject [" + subj[i].InnerText + "]");
                    if (contenttype.Contains("multipart/report") || outlookmessageclass.Contains("report.ipm.note.ndr"))
                    {
                        // NDR do nothing but move on
                        debug("NDR ... do nothing");
                    }
                    else
                    {

                        long length = 0;
                        try
                        {
                            // The size comes from getcontentlength. If it is missing or cannot be
                            // parsed, the 5 MB fallback forces the disk path.
                            length = Convert.ToInt64(len[i].InnerText);
                        }
                        catch (Exception)
                        {
                            length = 5 * 1024 * 1024;
                        }

                        Stream stream = null;
                        String filename = null;
                        // 6 * 1024 = 6144 bytes. For example, a 4000-byte message is buffered in
                        // memory, while a 7000-byte one is spooled to a GUID-named .pft file in
                        // temppath.
                        if (length < 6 * 1024) // if size < 6 KB
                        {
                            stream = new MemoryStream();
                        }
                        else
                        {
                            debug("Using Disk to download email...");
                            String tempfilename = Guid.NewGuid().ToString() + ".pft";

                            filename = Path.Combine(temppath, tempfilename);

                            // CreateNew throws if the file exists. An exception here is not caught
                            // inside the loop and ends this folder's pass.
                            stream = new FileStream(filename, FileMode.CreateNew);
                        }
                        
                        // Now download the email
                        try
                        {
                            // stream is passed by ref. A download failure is only logged, and the
                            // code goes on with whatever was written.
                            webdav.getEmailFrom(uri, ref stream);
                            debug("Download email ok");
                        }
                        catch (Exception _e)
                        {
                            error("Download email EXCEPTION: " + _e.Message);
                        }

                        if (!outlookmessageclass.Contains("report.ipm.note.ndr"))
                        {
                            // Now train...try here for debugging
                            try
                            {
                                // An empty stream is not trained. The folder name decides whether
                                // the message feeds the spam tokens or the legitimate ones.
                                if (stream.Length > 0)
                                {
                                    if (foldername == FNameSpam)
                                    {
                                        libspam.extractSPAMTokens(stream);
                                    }
                                    else if (foldername == FNameLegitimate)
                                    {
                                        libspam.extractHAMTokens(stream);
                                    }
                                    else
                                    {
                                        debug("Unknown Folder Name");
                                    }

                                }

                            }
                            catch (Exception _eB)
                            {
                                error("Calling Bayesian EXCEPTION: " + _eB.Message);
                            }

                            #region close/free stream
                            try
                            {
                                // Temp files are deleted right after closing, while memory streams
                                // are just closed. A failure here is logged and the item is still
                                // moved.
                                if (stream is MemoryStream)
                                {
                                    stream.Close();
                                }
                                else
                                {
                                    stream.Close();
                                    File.Delete(filename);
                                    debug("TempFile Deleted");
                                }
                                stream = null;

                            }
                            catch (Exception _e4)
                            {
                                error("Close/Free Stream Exception " + _e4.Message);
                            }
                            #endregion
                        }


                    }
                    // Now move the item to the processed folder
                    try
                    {
                        // The item is moved whether or not training succeeded, so a message that
                        // failed is not retried on the next scan.
                        moveitem(foldername, uri);
                    }
                    catch (Exception)
                    {
                        error("moveitem failed!");
                    }
                }


                
            }
            catch (Exception _e)
            {
                error("Exception " + _e.Message);
            }

            
        }

        /// <summary>
        /// method to move items - core webdav logic
        /// </summary>
        /// <param name="foldername"></param>
        /// <param name="href"></param>
        private void moveitem(String foldername, String href)
        {
                // A fresh GUID file name keeps moved items from colliding with earlier ones in
                // Processed.
                String uuidstr = Guid.NewGuid().ToString();
                
                // now move it
                String destfilename = uuidstr + ".eml";
                // The destination joins RootURI, the parent, the source folder, Processed and the
                // .eml name, and is passed through WebDAV.formatURL.
                String destpath = WebDAV.formatURL(String.Format("{0}{1}/{2}/{3}/{4}",
                                                       webdav.RootURI,
                                                       FNameAntiSpam,
                                                       foldername,
                                                       FNameProcessed,
                                                       destfilename));

                try
                {
                    webdav.Move(href, destpath);
                }
                catch (Exception _e1)
                {
                    debug("Move Exception " + _e1.Message);

                    // Folder may have been deleted, create it and try again
                    webdav.CreateFolder(FNameAntiSpam + "/" + foldername + "/" + FNameProcessed);
                    // Only one retry is made, and a second failure is logged. An exception from
                    // CreateFolder itself propagates to the caller, which logs "moveitem failed!".
                    try
                    {
                        webdav.Move(href, destpath);
                    }
                    catch (Exception _e2)
                    {
                        error("Move EXCEPTION x2 " + _e2.Message);
                    }
                }
            
        }

        /// <summary>
        /// method to get email body raw data as string
        /// </summary>
        /// <param name="href"></param>
        /// <returns></returns>
        private String getEmailBody(String href)
        {
            // Downloads the whole message into memory, allocates a buffer of the stream's length
            // and decodes it as UTF-8.
            Stream stream = new System.IO.MemoryStream();
            webdav.getEmailFrom(href, ref stream);
            byte[] fromWebDAVStream = new byte[stream.Length];

            stream.Read(fromWebDAVStream, 0, fromWebDAVStream.Length);

            String _result = System.Text.Encoding.UTF8.GetString(fromWebDAVStream);
            stream.Close();

            return _result;

        }

        /// <summary>
        /// method when traintime has elapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void traintimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The flag is checked before the lock, so a tick that arrives while a scan runs
            // returns at once instead of queueing.
            if (training) return; // we're already training, ignore it
            debug("Training...starting");
            // Locking configdb serialises this scan with config reloads and ScanNow. The lock is
            // re-entrant, so the call from configtimer_Elapsed, which already holds it, does not
            // block.
            lock (configdb)
            {
                try
                {
                    training = true;
                    doScanning();
                    
                }
                catch (Exception _eB)
                {
                    error("Training Excepiton: " + _eB.Message);
                }
                finally
                {
                    // finally clears the flag even when doScanning throws.
                    training = false;
                }
            }
            debug("Training...finished");
        }

        /// <summary>
        /// method to time out settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void configtimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (training) return; // we're already training, ignore it

            lock (configdb)
            {
                // check to see if there are any sub-folders missing
                try
                {
                    debug("Config Timer...");
                    // Settings are loaded under the lock so a reload cannot interleave with a
                    // running scan.
                    PFTSettings settings = configdb.loadSettings();
                    // Change detection relies on PFTSettings.Equals; on any difference subInit
                    // reapplies the settings.
                    if (!settings.Equals(currentSettings))
                    {
                        debug("Configuration Changed...reloading");
                        subInit(settings);
                        // With training now enabled, folders are ensured and a scan runs straight
                        // away. Returning here skips the flush and the second createFolders below.
                        if (currentSettings.isEnabled())
                        {
                            // if the timer returns without exception run the scan 
                            // to get the webdav credentials up

                            try
                            {
                                createFolders();
                            }
                            catch(Exception _cfe)
                            {
                                error("Config Timer..Create Folders Exc " + _cfe.Message);
                                // If the folders cannot be created, the immediate scan is skipped;
                                // the train timer started by subInit still runs.
                                return;
                            }
                            // if we re-configured do a scan
                            traintimer_Elapsed(null, null);
                            debug("Config Timer &Training ...Finished");
                            return;
                        }
                    }

                    debug("Config Timer...ok");
                }
                catch (Exception _e)
                {
                    error("Config Timer....Load Config Error" + _e.Message);
                }

                // Reached when settings are unchanged, when they changed to disabled, or after a
                // load error. The flush runs only if the current settings enable training.
                if (currentSettings.isEnabled())
                {
                    // flush the db
                    try
                    {
                        if (!libspam.flush()) error("Bayesian FLUSH Failed");

                    }
                    catch(Exception _eB)
                    {
                        error("Bayesian FLUSH EXCEPTION: " + _eB.Message);
                    }
                }
                
            }
            // create the folders outside the lock
            if (currentSettings.isEnabled())
            {
                // Runs outside the lock on every enabled tick, so deleted folders come back within
                // 15 minutes.
                try
                {
                    createFolders();
                }
                catch (Exception _ex)
                {
                    error("Create Folders Exception: " + _ex.Message);
                }
            }
            
            
        }

        /// <summary>
        /// method to check for black list and white list folders
        /// </summary>
        private void doScanning()
        {
#region Check BlackList and WhiteList Folders
            // List folders are processed before the training folders. checkFolder and checkFolder2
            // catch errors from their search and item loops, so such a failure does not stop the
            // later folders.
            checkFolder(FNameBlacklist);
            checkFolder(FNameWhitelist);
            checkFolder(FNameDiscusslist);
#endregion
#region Check Positive and Negative folders
            checkFolder2(FNameLegitimate);
            checkFolder2(FNameSpam);
#endregion
            
        }

        /// <summary>
        /// method to return email address parts
        /// </summary>
        /// <param name="emailaddr"></param>
        /// <returns></returns>
        private String getemailaddr(String emailaddr)
        {
            int start = emailaddr.IndexOf('<');
            if (start > -1)
            {
                int end = emailaddr.LastIndexOf('>');
                if (end < start) end = emailaddr.Length; // no closing bracket: take the rest
                String addr = emailaddr.Substring(start + 1, end - (start + 1));
                return addr.ToLowerInvariant();
            }
            else
                return emailaddr.ToLowerInvariant();
        }

        /// <summary>
        /// method to determine if the email address is local
        /// </summary>
        /// <param name="emailaddr"></param>
        /// <returns></returns>
        private Boolean islocalemail(String emailaddr)
        {
            string wrk = emailaddr.ToLowerInvariant();

            for (int i = 0; i < currentSettings.localdomains.Count; i++)
            {
                String domain = "@" + currentSettings.localdomains[i];

                // The domain must end there, so "@example.com" does not match "@example.com.evil.org".
                if (Regex.IsMatch(wrk, Regex.Escape(domain) + @"(?![\w.-])")) return true;
            }

            return false;
        }
#region public method calls


        /// <summary>
        /// public method to trigger a scan immediately
        /// by default the scan is a backgound process
        /// control returns when a thread is started
        /// </summary>
        /// <returns></returns>
        public bool ScanNow()
        {
            // check to see if a thread is already executing
            // if it is then dont do anything
            if (scannowThread != null && scannowThread.IsAlive)
            {
                // Returns false while an earlier ScanNow thread is still alive. Otherwise it
                // starts a new thread and returns true without waiting for the scan.
                debug("ScanNow...one at a time please...exiting");
                return false;
            }

            debug("ScanNow...Starting Thread");

            // instantiate the new thread and go, return immediately
            // we'll worry about errors later..
            scannowThread = new System.Threading.Thread(new System.Threading.ThreadStart(scannow));
            // New threads are foreground by default, so a running scan keeps the process alive
            // until it ends.
            scannowThread.Start();
            debug("ScanNow...Thread  Started");

            return true;
        }

        /// <summary>
        /// private method called from a delegate to do the scanning
        /// </summary>
        private void scannow()
        {
            
            try
            {
                debug("ScanNow...");
                // Unlike the timer path, this reloads and reapplies settings unconditionally, then
                // creates folders and scans under the same configdb lock. training is not set
                // here, so timer ticks during the scan wait on the lock.
                lock (configdb)
                {
                    debug("ScanNow...starting");

                    PFTSettings settings = configdb.loadSettings();

                    // When training is enabled, subInit replaces the train timer, so its next tick
                    // comes a full interval after this manual scan.
                    subInit(settings);

                    // do the create first, if exception abort all
                    try
                    {
                        createFolders();
                    
                    }
                    catch (Exception _eC)
                    {
                        error("Create Folder EXCEPTION: " + _eC.Message);
                    }
                    // Runs even if createFolders failed; missing folders then show up as search
                    // errors logged per folder.
                    doScanning();
                }
                debug("ScanNow...finished");

            }
            catch (Exception _e)
            {
                error("ScanNow ...EXCEPTION: " + _e.Message);
            }
        }



        

        #endregion


        /// <summary>
        /// a done-nothing call to remoting to ensure this instance
        /// is operational
        /// </summary>
        /// <returns></returns>
        public bool TestConfig()
        {
            try
            {
                debug("TestConfig....");

                // Reads settings fresh and builds a separate WebDAV connection, checking the
                // stored credentials without touching webdav or the timers. Any exception,
                // including configdb not yet set by Init, yields false.
                PFTSettings settings = configdb.loadSettings();
                WebDAV _webdav = new WebDAV(settings.host, settings.username, settings.password, settings.domain);
                String soapBody = @"<?xml version=""1.0""?>
                            <D:searchrequest xmlns:D = ""DAV:"">
                              <D:sql>
                                    SELECT ""DAV:displayname""
                                    FROM SCOPE ('SHALLOW TRAVERSAL OF """ + _webdav.RootURI + @"""')
                                    WHERE ""DAV:ishidden"" = false AND ""DAV:isfolder"" = true
                              </D:sql>
                            </D:searchrequest>";

                // The result is discarded; only whether the search succeeds matters.
                _webdav.Search(soapBody);

                debug("TestConfig.....ok");
            }
            catch (Exception _e)
            {
                error("TestConfig EXCEPTION: " + _e.Message);
                return false;
            }

            return true;
        }


        /// <summary>
        /// static create instance
        /// </summary>
        /// <returns></returns>
        public static IPublicFolderTraining CreateInstance()
        {
            // Lazy creation under the class lock. If the constructor was already called directly,
            // that first object is returned instead.
            lock (_classLock)
            {
                // If _instance already initialized return that
                if (_instance == null)
                {
                    _instance = new PublicFolderTraining();
                }

            }
            return _instance;
        }

       
        #region diagnostic methods
        private void debug( String msg)
        {
            
            // Writes to the trace listeners under the "PFTrain" category; error adds an "error:"
            // prefix to the same output.
            System.Diagnostics.Trace.WriteLine(msg,"PFTrain");
        }
        private void error( String msg)
        {
            System.Diagnostics.Trace.WriteLine("error:"+msg, "PFTrain");
        }
        #endregion
    }
}
