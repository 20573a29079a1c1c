/*
 * Builds the ADO.NET connection for the reporting database from settings fetched through a
 * remoting helper. SetUpConnection runs from the constructor, and again from Connection or
 * ConnectionFactory while their field is null. It gets the reporting configuration from
 * ApplySettings, picks the Firebird or SQL Server provider and connection string, and records the
 * engine in ReportDB for DigestQueries.Create. ApplySettings also stores the suite folder that
 * DigestTempPath builds on, and CleanUp closes the connection.
 */
using System;
using System.Data.Common;
using SelraNix.ML.MECS;
using System.IO;
using System.Configuration;

namespace MEDigest
{
    public class SettingsManager
    {
        private DbConnection connection = null;
        private DbProviderFactory provider = null;
        /// <summary>
        /// Both static: productPath and dbSettings hold whatever the latest ApplySettings call of
        /// any instance fetched.
        /// </summary>
        private static string productPath = string.Empty;
        private static MEC.Configuration.Base.ReportingConfigurationObj dbSettings = null;
        private REPORTDB reportDB;
        private MEC.Configuration.Base.IRemotingHelper remotingHelper = null;
        private IConfiguration configurationServices = null;
        string providerName = String.Empty;
        string connectionString = String.Empty;

        static string szKey = "{00000000-0000-0000-0000-000000000000}";

        public SettingsManager()
        {
            SetUpConnection();
        }

        public DbConnection Connection
        {
            get
            {
                // While setup keeps failing, the field stays null, so each read retries
                // SetUpConnection and may still return null.
                if (connection == null)
                {
                    SetUpConnection();
                }
                return connection;
            }
            set
            {
                connection = value;
            }
        }

        public DbProviderFactory ConnectionFactory
        {
            get
            {
                if (provider == null)
                {
                    SetUpConnection();
                }
                return provider;
            }
        }

        public String ProductPath
        {
            get
            {
                return productPath;
            }
        }

        public String DigestTempPath()
        {
            // Fetches the settings only to learn the suite folder when no earlier call has set it.
            if (String.IsNullOrWhiteSpace(productPath))
            {
                ApplySettings();
            }
            string path = productPath;
            try
            {
                // For a suite folder S the result is S\Temp\Digest, created on first use; if that
                // folder cannot be created, the product path itself is returned.
                path = Path.Combine(productPath, "Temp", "Digest");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                Log.SaveToLog("Error: Creating or location digest temp folder failed. Using product path: " + ex.ToString());
                path = productPath;
            }
            return path;
        }

        void SetUpConnection()
        {
            try
            {
                MEC.Configuration.Base.ReportingConfigurationObj settings = ApplySettings();

                // Only the two engine types set providerName; for any other type it keeps its
                // previous value, and an unknown name makes GetFactory throw, which the catch
                // below logs.
                if (settings.ReportingDatabaseType == MEC.Configuration.Base.ReportingDatabaseType.Firebird)
                {
                    providerName = "FirebirdSql.Data.FirebirdClient";
                    reportDB = REPORTDB.FIREBIRD;
                    //Set the Connection string               
                    // The password is the FirebirdPassword setting of the host's configuration.
                    string firebirdPassword = ConfigurationManager.AppSettings["FirebirdPassword"];
                    connectionString = string.Format("User=SYSDBA;Password={1};Database={0};DataSource=127.0.0.1;Port=3050;Dialect=3;Charset=NONE;Connection lifetime=15;Pooling=true;MinPoolSize=0;MaxPoolSize=50;Packet Size=8192;ServerType=1", settings.FirebirdPath, firebirdPassword);
                    // The password is masked by replacing the exact Password=value; text before
                    // the string is logged.
                    Log.SaveToLog(string.Format("Connected using: {0}", connectionString.Replace("Password=" + firebirdPassword + ";", "Password=****;")));
                }
                else if (settings.ReportingDatabaseType == MEC.Configuration.Base.ReportingDatabaseType.MSSQL_Server)
                {
                    providerName = "System.Data.SqlClient";
                    reportDB = REPORTDB.MSSQL;
                    //Set the Connection string               
                    connectionString = string.Format("Data Source={0};Initial Catalog={1};User Id={2};Password={3};", settings.SQLServer, settings.Database, settings.SQLUser, MEC.Configuration.SimpleEncryption.SimpleDecrypt(settings.SQLPassword));
                    // The decrypted SQL Server password goes only into the connection string; this
                    // log line is built separately with ****.
                    Log.SaveToLog(string.Format("Connected using: Data Source={0};Initial Catalog={1};User Id={2};Password=****;", settings.SQLServer, settings.Database, settings.SQLUser));
                }

                provider = DbProviderFactories.GetFactory(providerName);
                // provider was set on the line above, so ConnectionFactory returns it without
                // re-entering SetUpConnection.
                connection = ConnectionFactory.CreateConnection();
                connection.ConnectionString = connectionString;

            }
            catch (Exception ex)
            {
                // Errors are only logged and the caller sees no exception; fields set before the
                // failing step keep their new values, and the rest keep their old ones.
                Log.SaveToLog("Error: Getting Connection Message: " + ex.ToString());
            }
        }
        
        private MEC.Configuration.Base.ReportingConfigurationObj ApplySettings()
        {
            // The configuration service is created once per instance and kept, while the remoting
            // helper is released and nulled at the end, so every call builds a new helper.
            SetConfigurationServiceInstance();
            if (remotingHelper == null)
            {
                //get the configuration service
                Log.SaveToLog("Creating IRemotingHelper instance...");
                MEC.RemotingActivator RA = new MEC.RemotingActivator();
                remotingHelper = (MEC.Configuration.Base.IRemotingHelper)RA.GetObject(typeof(MEC.Configuration.Base.IRemotingHelper));
            }
            dbSettings = new MEC.Configuration.Base.ReportingConfigurationObj();
            dbSettings = remotingHelper.GetReportingSettings();
            Log.SaveToLog("Database type is " + dbSettings.ReportingDatabaseType.ToString());
            productPath = remotingHelper.GetSuiteFolder();
            // UnInit runs only after both values are read; an exception before it skips UnInit and
            // leaves remotingHelper set, so the next call reuses that helper.
            remotingHelper.UnInit();
            remotingHelper = null;

            return dbSettings;
        }

        private void SetConfigurationServiceInstance()
        {
            if (configurationServices == null)
            {
                Log.SaveToLog("Creating Configuration Service instance...");
                MEC.RemotingActivator RA = new MEC.RemotingActivator();
                configurationServices = (IConfiguration)RA.GetObject(typeof(IConfiguration));
            }
        }


        public bool CleanUp()
        {
            try
            {
                // connection is not set back to null, so after CleanUp the Connection getter
                // returns this disposed object instead of building a new one.
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
                return true;

            }
            catch (Exception ex)
            {
                Log.SaveToLog("Error: ConnectionManager dispose failed: " + ex.Message);
                return false;
            }
        }

        public REPORTDB ReportDB 
        {
            get { return reportDB; }
        }
    }
}
