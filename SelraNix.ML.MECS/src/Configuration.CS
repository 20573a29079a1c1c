#define TRACE

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;

using ML.Remoting;
using MailEssentials.Logger;


namespace SelraNix.ML.MECS
{
	public class Configuration : MarshalByRefObject, IConfiguration, IRemotingComponent
	{
		[DllImport("kernel32", EntryPoint="GetPrivateProfileString", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		static extern int GetPrivateProfileString (string appName,string keyName,  string Default, StringBuilder ReturnedString, int Size, string FileName);

		public static IConfiguration CreateInstance()
		{
			Trace.WriteLine("Configuration.CreateInstance()", CATEGORY);

			if (Configuration.instance != null) {
				Trace.WriteLine("Returning previous instance...", CATEGORY);
				return Configuration.instance;
			} else {
				Trace.WriteLine("Returning new instance...", CATEGORY);
				return new Configuration();
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		#region "Private Members"
		const string CATEGORY = "ASConfigurationServices";
		private static readonly ILoggerEx Log = LogManager.GetLogger(CATEGORY);

		string m_strProductRegistryRoot = "";
		string m_strApplicationPath = "";

		int m_modexch = 0;
		int m_modrole = 0;
		bool m_isclientaccessserver = false;
		bool m_isedgeserver = false;
		bool m_ishubtransportserver = false;
		bool m_ismailboxserver = false;
		bool m_isunifiedmessagingserver = false;
		string m_pickupdirectorypath = "";
		string m_serialnumber = "";
		string m_replaydirectorypath = "";
		string m_administrator = "";

		//digest properties
		byte[] m_bDigestArray = null;
		ArrayList m_userslist = null;
		ArrayList m_localdomains = new ArrayList();

		LogRotation m_logr = null;
		Quarantine m_quar = null;
		DNS_Server m_dns = null;
		Proxy_Settings m_ps = null;
		EDT m_edt = null;

		Dictionary<int, int> m_dle_dbbackend = new Dictionary<int,int>();

		Dictionary<int, int> m_dle_dbtype = new Dictionary<int,int>();

		Dictionary<int, string> m_dle_dbpath = new Dictionary<int,string>();

		Dictionary<int, string> m_dle_dbserver = new Dictionary<int,string>();

		Dictionary<int, string> m_dle_dbdatabase = new Dictionary<int,string>();

		Dictionary<int, string> m_dle_dbuser = new Dictionary<int,string>();

		Dictionary<int, string> m_dle_dbpass = new Dictionary<int,string>();
		
		Dictionary<int, bool> m_dle_enableretention = new Dictionary<int, bool>();

		Dictionary<int, int> m_dle_retentionperiod = new Dictionary<int, int>();

		//static instance
		static Configuration instance = null;

		//refresh
		uint m_refresh = 0;

		static object objLock = new object();

		//connection to Database
		OleDbConnection m_conn = null;
		#endregion

		#region IConfiguration Implementation
		public Configuration()
		{
			Log.Info("ctor() >>");

			if (instance == null) instance = this;

			//init connection
			string configFile = System.Configuration.ConfigurationManager.AppSettings["AntispamConfigDbPath"];
			if (string.IsNullOrEmpty(configFile))
			{
				configFile = System.Configuration.ConfigurationManager.AppSettings["DbPath"];
			}

			Log.Info("Config: " + configFile);

			string cs = ("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=");
			cs += configFile;
			cs += ";";

			Log.Info("Connection String: " + cs);
			
			m_conn = new OleDbConnection(cs);
			m_conn.Open();


			m_strApplicationPath = System.Configuration.ConfigurationManager.AppSettings["ProductPath"];
			Log.Info("Application Path: " + m_strApplicationPath);
			

			StringBuilder RetVal = new StringBuilder(1000, 1000);
			GetPrivateProfileString("registrykey","antispamkey","",RetVal, 1000, m_strApplicationPath+"\\registrykey.ini");
			m_strProductRegistryRoot = RetVal.ToString();
			Log.Info("Registry Root: " + m_strProductRegistryRoot, CATEGORY);

			Log.Info("ctor() <<");
		}

		//Init
		public bool Init(string ConfigDir)
		{
			Log.Info("Init(" + ConfigDir + ")");

			try
			{
				m_refresh = read_refresh();
				read_all();
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR: [Init()] " + ex, CATEGORY);
				return false;
			}

			return true;
		}
		
		//UnInit
		public void UnInit()
		{
			m_conn.Close();
			m_conn = null;
		}
		
		//ReadRefresh
		public uint ReadRefresh()
		{
			return read_refresh();
		}
		
		//WriteRefresh
		public bool WriteRefresh()
		{
			Trace.WriteLine("WriteRefresh >>", CATEGORY);
			try
			{
				lock(objLock)
				{
					using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(m_strProductRegistryRoot + @"\Engines\ENGCFG", true))
					{
						if (regkey == null)
						{
							Trace.WriteLine("Error: Failed to open ENGCFG key", CATEGORY);
							return false;
						}

						object objRefreshVal = regkey.GetValue("Refresh");

						uint refreshVal = 0;
						if(objRefreshVal != null)
						{
							refreshVal = (uint)((int) objRefreshVal);
						}
						Trace.WriteLine("Current Refresh value: " + refreshVal, CATEGORY);

						Random rnd = new Random();
						refreshVal += System.Convert.ToUInt32(rnd.Next(1,5));

						regkey.SetValue("Refresh",refreshVal, RegistryValueKind.DWord);
						Trace.WriteLine("New Refresh value: " + refreshVal, CATEGORY);
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR [WriteRefresh()]: " + ex, CATEGORY);
				Trace.WriteLine("WriteRefresh <<", CATEGORY);
				return false;
			}

			Trace.WriteLine("WriteRefresh <<", CATEGORY);
			return true;


		}
		
		//GetLocalDomains
		public ArrayList GetLocalDomains()
		{
			Trace.WriteLine("GetLocalDomains()", CATEGORY);

			ArrayList entries = new ArrayList();

			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					entries = m_localdomains;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetLocalDomains] " + ex, CATEGORY);
				entries.Clear();
			}

			return entries;
		}
		
		//GetSMTPPickupFolder
		public string GetSMTPPickupFolder()
		{
			Trace.WriteLine("GetSMTPPickupFolder()", CATEGORY);
			string val = "";
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_pickupdirectorypath;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetSMTPPickupFolder] " + ex, CATEGORY);
				val = "";
			}

			return val;
		}
		
		//GetSMTPReplayFolder
		public string GetSMTPReplayFolder()
		{
			Trace.WriteLine("GetSMTPReplayFolder()", CATEGORY);
			string val = "";
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_replaydirectorypath;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetSMTPReplayFolder] " + ex, CATEGORY);
				val = "";
			}

			return val;
		}

		//GetIsMailboxServer
		public bool GetIsMailboxServer()
		{
			Trace.WriteLine("GetIsMailboxServer()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_ismailboxserver;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsMailboxServer] " + ex, CATEGORY);
			}

			return val;
		}

		//GetIsEdgeServer
		public bool GetIsEdgeServer()
		{
			Trace.WriteLine("GetIsEdgeServer()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_isedgeserver;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsEdgeServer] " + ex, CATEGORY);
			}

			return val;
		}

		//GetIsHubTransportServer
		public bool GetIsHubTransportServer()
		{
			Trace.WriteLine("GetIsHubTransportServer()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_ishubtransportserver;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsHubTransportServer] " + ex, CATEGORY);
			}

			return val;
		}

		//GetIsUnifiedMessagingServer
		public bool GetIsUnifiedMessagingServer()
		{
			Trace.WriteLine("GetIsUnifiedMessagingServer()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_isunifiedmessagingserver;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsUnifiedMessagingServer] " + ex, CATEGORY);
			}

			return val;
		}

		//GetIsClientAccessServer
		public bool GetIsClientAccessServer()
		{
			Trace.WriteLine("GetIsClientAccessServer()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_isclientaccessserver;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsClientAccessServer] " + ex, CATEGORY);
			}

			return val;
		}


        //GetModExch
        public int GetModExch()
		{
			Trace.WriteLine("GetModExch()", CATEGORY);
			int val = 0;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_modexch;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetModExch] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetModRole
		public int GetModRole()
		{
			Trace.WriteLine("GetModRole()", CATEGORY);
			int val = 0;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_modrole;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetModRole] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetAdministrator
		public string GetAdministrator()
		{
			Trace.WriteLine("GetAdministrator()", CATEGORY);
			string val = "";
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_administrator;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetAdministrator] " + ex, CATEGORY);
				val = "";
			}

			return val;
		}
		
		//GetAdminDigestProperty
		public byte GetAdminDigestProperty(AdminDigest adminDigest)
		{
			Trace.WriteLine("GetAdminDigestProperty()", CATEGORY);
			byte val = 0;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_bDigestArray[(byte)adminDigest];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetAdminDigestProperty] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetUserDigestProperty
		public byte GetUserDigestProperty(UserDigest userDigest)
		{
			Trace.WriteLine("GetUserDigestProperty()", CATEGORY);
			byte val = 0;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_bDigestArray[(byte)userDigest];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetUserDigestProperty] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetUsersList
		public ArrayList GetUsersList()
		{
			Trace.WriteLine("GetUsersList()", CATEGORY);
			ArrayList val = null;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_userslist;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetUsersList] " + ex, CATEGORY);
			}

			return val;
		}

		//GetSerialNumber
		public string GetSerialNumber()
		{
			string val = "";
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_serialnumber;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetSerialNumber] " + ex, CATEGORY);
				val = "";
			}

			return val;
		}

		//GetPerimeterIPsList
		public ArrayList GetPerimeterIPsList()
		{
			Trace.WriteLine("GetPerimeterIPsList()", CATEGORY);
			ArrayList entries = new ArrayList();
			
			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
                        selectOleDbCommand.CommandText = "SELECT id,ip FROM perimetersmtpservers";
						using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
						{
							while(rdr.Read())
							{
								if(rdr[1] != System.DBNull.Value)
									entries.Add(rdr.GetString(1));
							}
						}
					}
					return entries;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetPerimeterIPsList] " + ex, CATEGORY);
				return new ArrayList();
			}
		}


		//GetDLEDBackend
		public int GetDLEDBackend(int id)
		{
			Trace.WriteLine("GetDLEDBackend(" + id + ")", CATEGORY);
			
			int val = 0;			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh || !m_dle_dbbackend.ContainsKey(id))
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_dle_dbbackend[id];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetDLEDBackend({0})] {1}", id, ex), CATEGORY);
				val = -1;
			}
					
			return val;
		}
		
		//GetDLEDBType
		public int GetDLEDBType(int id)
		{
			Trace.WriteLine("GetDLEDBType(" + id + ")", CATEGORY);
			
			int val = 0;			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh || !m_dle_dbtype.ContainsKey(id))
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_dle_dbtype[id];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetDLEDBType({0})] {1}", id, ex), CATEGORY);
				val = -1;
			}
					
			return val;
		}
		
		//GetDLEDBPath
		public string GetDLEDBPath(int id)
		{
			Trace.WriteLine("GetDLEDBPath(" + id + ")", CATEGORY);

			string val = "";			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh || !m_dle_dbpath.ContainsKey(id))
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_dle_dbpath[id];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetDLEDBPath({0})] {1}", id, ex), CATEGORY);
				val = "";
			}
					
			return val;
		}
		
		//GetDLEDBServer
		public string GetDLEDBServer(int id)
		{
			Trace.WriteLine("GetDLEDBServer(" + id + ")", CATEGORY);

			string val = "";			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh || !m_dle_dbserver.ContainsKey(id))
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_dle_dbserver[id];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetDLEDBServer({0})] {1}", id, ex), CATEGORY);
				val = "";
			}
					
			return val;
		}
		
		//GetDLEDBDatabase
		public string GetDLEDBDatabase(int id)
		{
			Trace.WriteLine("GetDLEDBDatabase(" + id + ")", CATEGORY);

			string val = "";			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh || !m_dle_dbdatabase.ContainsKey(id))
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_dle_dbdatabase[id];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetDLEDBDatabase({0})] {1}", id, ex), CATEGORY);
				val = "";
			}
					
			return val;
		}
		
		//GetDLEDBUser
		public string GetDLEDBUser(int id)
		{
			Trace.WriteLine("GetDLEDBUser(" + id + ")", CATEGORY);

			string val = "";			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh || !m_dle_dbuser.ContainsKey(id))
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_dle_dbuser[id];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetDLEDBUser({0})] {1}", id, ex), CATEGORY);
				val = "";
			}
					
			return val;
		}
		
		//GetDLEDBPass
		public string GetDLEDBPass(int id)
		{
			Trace.WriteLine("GetDLEDBPass(" + id + ")", CATEGORY);

			string val = "";			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh || !m_dle_dbpass.ContainsKey(id))
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_dle_dbpass[id];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetDLEDBPass({0})] {1}", id, ex), CATEGORY);
				val = "";
			}
					
			return val;
		}

        /// <summary>
        /// Gets the Save to Exchange user and password 
        /// </summary>
        /// <param name="user">the 'user'</param>
        /// <param name="password">the 'password'</param>
        public void GetMoveToExchangeUsernamePassword(out string user, out string password)
        {
            Trace.WriteLine("GetMoveToExchangeUsernamePassword()", CATEGORY);

            user = "";
            password = "";

            try
            {
                using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
                {
                    selectOleDbCommand.CommandText = "SELECT Username,Password FROM move_to_exchange WHERE id=1";
                    using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            if (rdr[0] != System.DBNull.Value)
                            {
                                user = rdr.GetString(0);
                            }
                            if (rdr[1] != System.DBNull.Value)
                            {
                                password = rdr.GetString(1);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR:[GetMoveToExchangeUsernamePassword] " + ex, CATEGORY);


            }
        }

		//GetEDTNotperimetersmtp
		public int GetEDTNotperimetersmtp()
		{
			Trace.WriteLine("GetEDTNotperimetersmtp()", CATEGORY);
			int val = 0;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_edt.NotPerimeterSMTP;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetEDTNotperimetersmtp] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetIsLogRotationEnabled
		public bool GetIsLogRotationEnabled()
		{
			Trace.WriteLine("GetIsLogRotationEnabled()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_logr.IsLogRotationEnabled;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsLogRotationEnabled] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetLogRotationCriteria
		public LogRotationCriteria GetLogRotationCriteria()
		{
			Trace.WriteLine("GetLogRotationCriteria()", CATEGORY);
			LogRotationCriteria val = LogRotationCriteria.error;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					switch(m_logr.LogRotationCriteria)
					{
						case 0:
							val = LogRotationCriteria.Time;
							break;
						case 1:
							val = LogRotationCriteria.Size;
							break;
						default:
							val = LogRotationCriteria.error;
							Trace.WriteLine("ERROR: LogRotationCriteria returned " + m_logr.LogRotationCriteria, CATEGORY);
							break;
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetLogRotationCriteria] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetLogRotationLimit
		public int GetLogRotationLimit()
		{
			Trace.WriteLine("GetLogRotationLimit()", CATEGORY);
			int val = -1;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_logr.LogRotationLimit;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetLogRotationLimit] " + ex, CATEGORY);
			}

			return val;
		}
		
		
		//GetIsUserQuarEnabled
		public bool GetIsUserQuarEnabled()
		{
			Trace.WriteLine("GetIsUserQuarEnabled()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.IsUserQuarEnabled;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsUserQuarEnabled] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetQuarantinePath
		public string GetQuarantinePath()
		{
			Trace.WriteLine("GetQuarantinePath()", CATEGORY);
			string val = "";
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.DBPath;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarantinePath] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetQuarantineRetentionDays
		public int GetQuarantineRetentionDays()
		{
			Trace.WriteLine("GetQuarantineRetentionDays()", CATEGORY);
			int val = 21;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.RetentionDays;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarantineRetentionDays] " + ex, CATEGORY);
			}

			return val;
		}

		//GetQuarantineUserScheduling
		public string[] GetQuarantineUserScheduling()
		{
			Trace.WriteLine("GetQuarantineUserScheduling()", CATEGORY);
			string[] val = null;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.UserQuarSched;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarantineUserScheduling] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetUserQuarPreview
		public bool GetUserQuarPreview()
		{
			Trace.WriteLine("GetUserQuarPreview()", CATEGORY);
			bool val = false;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.UserQuarPreview;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetUserQuarPreview] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetUserQuarUseUsersInList
		public int GetUserQuarUseUsersInList()
		{
			Trace.WriteLine("GetUserQuarUseUsersInList()", CATEGORY);
			int val = -1;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.UserQuarUseUsersInList;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetUserQuarUseUsersInList] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetQuarSiteId
		public int GetQuarSiteId()
		{
			Trace.WriteLine("GetQuarSiteId()", CATEGORY);
			int val = -1;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.SiteId;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarSiteId] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetQuarVirtualDirName
		public string GetQuarVirtualDirName()
		{
			Trace.WriteLine("GetQuarVirtualDirName()", CATEGORY);
			string val = "";
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.VirtualDirName;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarVirtualDirName] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetQuarantineURL
		public string GetQuarantineURL()
		{
			Trace.WriteLine("GetQuarantineURL()", CATEGORY);
			string val = "";
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					val = m_quar.QuarURL;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarantineURL] " + ex, CATEGORY);
			}

			return val;
		}
		
		//GetLastSentQuarDigest
		public DateTime GetLastSentQuarDigest()
		{
			Trace.WriteLine("GetLastSentQuarDigest()", CATEGORY);
			DateTime dt = new DateTime();
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					dt = m_quar.LastSentDigest;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetLastSentQuarDigest] " + ex, CATEGORY);
			}

			return dt;
		}
		
		//GetQuarantineUserList
		public string[] GetQuarantineUserList()
		{
			Trace.WriteLine("GetQuarantineUserList()", CATEGORY);
			string[] users = null;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					users = m_quar.QuarantineUserList;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarantineUserList] " + ex, CATEGORY);
			}

			return users;
		}
		
		//GetActionFlag
		public int GetActionFlag(string id)
		{
			Trace.WriteLine("GetActionFlag(" + id + ")", CATEGORY);

			int retVal = 0;
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT actionsflag FROM actions WHERE stringid=?";
					selectOleDbCommand.Parameters.Add(new OleDbParameter("@stringid", id));
					using (OleDbDataReader rdr=selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							retVal = rdr.GetInt32(0);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetActionFlag({0})] {1}", id, ex), CATEGORY);
			}

			return retVal;
		}
		
		//GetForwardToEmail
		public String GetForwardToEmail(string id)
		{
			Trace.WriteLine("GetForwardToEmail(" + id + ")", CATEGORY);

			string val = "";
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT forwardtoemail FROM actions WHERE stringid=?";
					selectOleDbCommand.Parameters.Add(new OleDbParameter("@stringid", id));
					using (OleDbDataReader rdr=selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							val = rdr.GetString(0);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetForwardToEmail({0})] {1}", id, ex), CATEGORY);
			}
				
			return val;
		}
		
		//GetMoveToFolder
		public string GetMoveToFolder(string id)
		{
			Trace.WriteLine("GetMoveToFolder(" + id + ")", CATEGORY);

			string val = "";
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT movetofolder FROM actions WHERE stringid=?";
					selectOleDbCommand.Parameters.Add(new OleDbParameter("@stringid", id));
					using (OleDbDataReader rdr=selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							val = rdr.GetString(0);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetMoveToFolder({0})] {1}", id, ex), CATEGORY);
			}

			return val;
		}

		//GetDNSServer
		public DNS_Server GetDNSServer()
		{
			Trace.WriteLine("GetDNSServer()", CATEGORY);
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					return m_dns;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetDNSServer] " + ex, CATEGORY);
				return new DNS_Server();
			}
		}	


		//GetProxySettings
		public Proxy_Settings GetProxySettings()
		{
			Trace.WriteLine("GetProxySettings()", CATEGORY);
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					return m_ps;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetProxySettings] " + ex, CATEGORY);
				return new Proxy_Settings();
			}
		}	

		//GetIsReportingDBRetentionEnabled
		public bool GetIsReportingDBRetentionEnabled()
		{
			Trace.WriteLine("GetIsReportingDBRetentionEnabled()", CATEGORY);

			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					return m_dle_enableretention[1];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetIsReportingDBRetentionEnabled] " + ex, CATEGORY);
				return false;
			}
		}

		//GetReportingDBRetentionPeriod
		public int GetReportingDBRetentionPeriod()
		{
			Trace.WriteLine("GetReportingDBRetentionPeriod()", CATEGORY);
	
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					return m_dle_retentionperiod[1];
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetReportingDBRetentionPeriod] " + ex, CATEGORY);
				return 0;
			}
		}

		//GetQuarantineAdministrators
		public string[] GetQuarantineAdministrators()
		{
			Trace.WriteLine("GetQuarantineAdministrators()", CATEGORY);
			string[] admins = null;
			
			try
			{
				lock(objLock)
				{
					uint refreshval = read_refresh();
					if(refreshval != m_refresh)
					{
						Trace.WriteLine("Reading from database", CATEGORY);

						read_all();
						m_refresh = refreshval;
					}
					else
						Trace.WriteLine("Using cached data", CATEGORY);

					admins = m_quar.QuarantineAdministrators;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetQuarantineAdministrators] " + ex, CATEGORY);
			}

			return admins;
		}
		
		//GetListServerAddresses
		public ArrayList GetListServerAddresses()
		{
			Trace.WriteLine("GetListServerAddresses()", CATEGORY);
			ArrayList list = new ArrayList();
			
			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT listname, [domain] FROM ls_settings";
						using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
						{
							while(rdr.Read())
							{
								list.Add(rdr.GetString(0) + "@" + rdr.GetString(1));
							}
						}
					}
					return list;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[GetListServerAddresses] " + ex, CATEGORY);
				return new ArrayList();
			}
		}

		//SetLocalDomains
		public void SetLocalDomains(ArrayList domains)
		{
			Trace.WriteLine("SetLocalDomains()", CATEGORY);
			
			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT id,entry,description FROM domain_list";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE domain_list SET entry = ?,description = ? WHERE id = ?", m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@entry",
							OleDbType.WChar);
						parameter.SourceColumn = "entry";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@description",
							OleDbType.WChar);
						parameter.SourceColumn="description";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@id", 
							OleDbType.Integer);
						parameter.SourceColumn="id";
						parameter.SourceVersion = DataRowVersion.Original;

						myDataAdapter.DeleteCommand = new OleDbCommand("DELETE * FROM domain_list WHERE id = ?", m_conn);
						parameter=myDataAdapter.DeleteCommand.Parameters.Add(
							"@id", 
							OleDbType.Integer);
						parameter.SourceColumn="id";
						parameter.SourceVersion=DataRowVersion.Original;

						myDataAdapter.InsertCommand = new OleDbCommand(
							"INSERT INTO domain_list (entry,description) VALUES(?,?)", m_conn);
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@entry",
							OleDbType.WChar);
						parameter.SourceColumn="entry";
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@description",
							OleDbType.WChar);
						parameter.SourceColumn="description";


						DataSet myDataSet = new DataSet("domain_list");
						myDataAdapter.Fill(myDataSet, "domain_list");
				
						foreach(DataRow currentRow in myDataSet.Tables["domain_list"].Rows)
							currentRow.Delete();
				
						for (int i = 0; i < domains.Count; i++)
						{
							object[] rowValues = new object[3];
							rowValues[1] = domains[i];
							rowValues[2] = String.Empty;
							myDataSet.Tables["domain_list"].Rows.Add(rowValues);
						}

						myDataAdapter.Update(myDataSet, "domain_list");			
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetLocalDomains] " + ex, CATEGORY);
			}
		}

		//SetPerimeterIPsList
		public void SetPerimeterIPsList(ArrayList ips)
		{
			Trace.WriteLine("SetPerimeterIPsList()", CATEGORY);
			
			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT id,ip,description FROM perimetersmtpservers";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE perimetersmtpservers SET ip = ?, description = ? WHERE id = ?", m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@ip",
							OleDbType.WChar);
						parameter.SourceColumn = "ip";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@description",
							OleDbType.WChar);
						parameter.SourceColumn="description";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@id", 
							OleDbType.Integer);
						parameter.SourceColumn="id";
						parameter.SourceVersion = DataRowVersion.Original;

						myDataAdapter.DeleteCommand = new OleDbCommand("DELETE * FROM perimetersmtpservers WHERE id = ?", m_conn);
						parameter=myDataAdapter.DeleteCommand.Parameters.Add(
							"@id", 
							OleDbType.Integer);
						parameter.SourceColumn="id";
						parameter.SourceVersion=DataRowVersion.Original;

						myDataAdapter.InsertCommand = new OleDbCommand(
							"INSERT INTO perimetersmtpservers (ip,description) VALUES(?,?)", m_conn);
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@ip",
							OleDbType.WChar);
						parameter.SourceColumn="ip";
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@description",
							OleDbType.WChar);
						parameter.SourceColumn="description";


						DataSet myDataSet = new DataSet("perimetersmtpservers");
						myDataAdapter.Fill(myDataSet, "perimetersmtpservers");
				
						foreach(DataRow currentRow in myDataSet.Tables["perimetersmtpservers"].Rows)
							currentRow.Delete();
				
						for (int i = 0; i < ips.Count; i++)
						{
							object[] rowValues = new object[3];
							rowValues[1] = ips[i];
							rowValues[2] = String.Empty;
							myDataSet.Tables["perimetersmtpservers"].Rows.Add(rowValues);
						}

						myDataAdapter.Update(myDataSet, "perimetersmtpservers");			
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetPerimeterIPsList] " + ex, CATEGORY);
			}
		}
		
		//SetSMTPPickupFolder
		public void SetSMTPPickupFolder(string pickupfolder)
		{
			Trace.WriteLine("SetSMTPPickupFolder()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT pickupdirectorypath FROM tb_general WHERE id='<General>'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_general SET pickupdirectorypath = ? WHERE id = '<General>'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@pickupdirectorypath",
							OleDbType.WChar);
						parameter.SourceColumn = "pickupdirectorypath";

						DataSet myDataSet = new DataSet("tb_general");
						myDataAdapter.Fill(myDataSet, "tb_general");
				
						DataRow row = myDataSet.Tables["tb_general"].Rows[0];

						row["pickupdirectorypath"] = pickupfolder;
				
						myDataAdapter.Update(myDataSet, "tb_general");				
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetSMTPPickupFolder] " + ex, CATEGORY);
			}
		}
		
		//SetSMTPReplayFolder
		public void SetSMTPReplayFolder(string replayfolder)
		{
			Trace.WriteLine("SetSMTPReplayFolder()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT replaydirectorypath FROM tb_general WHERE id='<General>'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_general SET replaydirectorypath = ? WHERE id = '<General>'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@replaydirectorypath",
							OleDbType.WChar);
						parameter.SourceColumn = "replaydirectorypath";

						DataSet myDataSet = new DataSet("tb_general");
						myDataAdapter.Fill(myDataSet, "tb_general");
				
						DataRow row = myDataSet.Tables["tb_general"].Rows[0];

						row["replaydirectorypath"] = replayfolder;
				
						myDataAdapter.Update(myDataSet, "tb_general");				
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetSMTPReplayFolder] " + ex, CATEGORY);
			}
		}

		//SetIsMailboxServer
		public void SetIsMailboxServer(bool bVal)
		{
			Trace.WriteLine("SetIsMailboxServer()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_exchenv SET ismailboxserver = ? WHERE id = 'exchenv'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@ismailboxserver", 
							OleDbType.Boolean);
						parameter.SourceColumn="ismailboxserver";

						DataSet myDataSet = new DataSet("tb_exchenv");
						myDataAdapter.Fill(myDataSet, "tb_exchenv");
				
						DataRow row = myDataSet.Tables["tb_exchenv"].Rows[0];

						row["ismailboxserver"] = bVal;
				
						myDataAdapter.Update(myDataSet, "tb_exchenv");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetIsMailboxServer] " + ex, CATEGORY);
			}

			return;
		}

		//SetIsEdgeServer
		public void SetIsEdgeServer(bool bVal)
		{
			Trace.WriteLine("SetIsEdgeServer()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_exchenv SET isedgeserver = ? WHERE id = 'exchenv'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@isedgeserver", 
							OleDbType.Boolean);
						parameter.SourceColumn="isedgeserver";

						DataSet myDataSet = new DataSet("tb_exchenv");
						myDataAdapter.Fill(myDataSet, "tb_exchenv");
				
						DataRow row = myDataSet.Tables["tb_exchenv"].Rows[0];

						row["isedgeserver"] = bVal;
				
						myDataAdapter.Update(myDataSet, "tb_exchenv");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetIsEdgeServer] " + ex, CATEGORY);
			}

			return;
		}

		//SetIsHubTransportServer
		public void SetIsHubTransportServer(bool bVal)
		{
			Trace.WriteLine("SetIsHubTransportServer()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_exchenv SET ishubtransportserver = ? WHERE id = 'exchenv'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@ishubtransportserver", 
							OleDbType.Boolean);
						parameter.SourceColumn="ishubtransportserver";

						DataSet myDataSet = new DataSet("tb_exchenv");
						myDataAdapter.Fill(myDataSet, "tb_exchenv");
				
						DataRow row = myDataSet.Tables["tb_exchenv"].Rows[0];

						row["ishubtransportserver"] = bVal;
				
						myDataAdapter.Update(myDataSet, "tb_exchenv");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetIsHubTransportServer] " + ex, CATEGORY);
			}

			return;
		}

		//SetIsUnifiedMessagingServer
		public void SetIsUnifiedMessagingServer(bool bVal)
		{
			Trace.WriteLine("SetIsUnifiedMessagingServer()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_exchenv SET isunifiedmessagingserver = ? WHERE id = 'exchenv'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@isunifiedmessagingserver", 
							OleDbType.Boolean);
						parameter.SourceColumn="isunifiedmessagingserver";

						DataSet myDataSet = new DataSet("tb_exchenv");
						myDataAdapter.Fill(myDataSet, "tb_exchenv");
				
						DataRow row = myDataSet.Tables["tb_exchenv"].Rows[0];

						row["isunifiedmessagingserver"] = bVal;
				
						myDataAdapter.Update(myDataSet, "tb_exchenv");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetIsUnifiedMessagingServer] " + ex, CATEGORY);
			}

			return;
		}

		//SetIsClientAccessServer
		public void SetIsClientAccessServer(bool bVal)
		{
			Trace.WriteLine("SetIsClientAccessServer()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_exchenv SET isclientaccessserver = ? WHERE id = 'exchenv'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@isclientaccessserver", 
							OleDbType.Boolean);
						parameter.SourceColumn="isclientaccessserver";

						DataSet myDataSet = new DataSet("tb_exchenv");
						myDataAdapter.Fill(myDataSet, "tb_exchenv");
				
						DataRow row = myDataSet.Tables["tb_exchenv"].Rows[0];

						row["isclientaccessserver"] = bVal;
				
						myDataAdapter.Update(myDataSet, "tb_exchenv");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetIsClientAccessServer] " + ex, CATEGORY);
			}

			return;
		}


		//SetModExch
		public void SetModExch(int Val)
		{
			Trace.WriteLine("SetModExch(" + Val + ")", CATEGORY);

			try
			{
                lock (objLock)
                {
                    using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
                    {
                        selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";

                        OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
                        myDataAdapter.SelectCommand = selectOleDbCommand;

                        myDataAdapter.UpdateCommand = new OleDbCommand(
                            "UPDATE tb_exchenv SET modexch = ? WHERE id = 'exchenv'", m_conn);
                        OleDbParameter parameter;

                        parameter = myDataAdapter.UpdateCommand.Parameters.Add(
                            "@modexch",
                            OleDbType.Integer);
                        parameter.SourceColumn = "modexch";

                        DataSet myDataSet = new DataSet("tb_exchenv");
                        myDataAdapter.Fill(myDataSet, "tb_exchenv");

                        DataRow row = myDataSet.Tables["tb_exchenv"].Rows[0];

                        row["modexch"] = Val;

                        myDataAdapter.Update(myDataSet, "tb_exchenv");
                    }
                }
            }
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetModExch("+Val+")] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetModRole
		public void SetModRole(int Val)
		{
			Trace.WriteLine("SetModRole(" + Val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE tb_exchenv SET modrole = ? WHERE id = 'exchenv'" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@modrole", 
							OleDbType.Integer);
						parameter.SourceColumn="modrole";

						DataSet myDataSet = new DataSet("tb_exchenv");
						myDataAdapter.Fill(myDataSet, "tb_exchenv");
				
						DataRow row = myDataSet.Tables["tb_exchenv"].Rows[0];

						row["modrole"] = Val;
				
						myDataAdapter.Update(myDataSet, "tb_exchenv");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetModRole("+Val+")] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetDLEDBackend
		public void SetDLEDBackend(int id, int val)
		{
			Trace.WriteLine("SetDLEDBackend(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT dbbackend FROM dledb WHERE id=" + id;

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE dledb SET dbbackend = ? WHERE id = " + id , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@dbbackend", 
							OleDbType.Integer);
						parameter.SourceColumn="dbbackend";

						DataSet myDataSet = new DataSet("dledb");
						myDataAdapter.Fill(myDataSet, "dledb");
				
						DataRow row = myDataSet.Tables["dledb"].Rows[0];

						row["dbbackend"] = val;
				
						myDataAdapter.Update(myDataSet, "dledb");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[SetDLEDBackend({0},{1})] {2}", id, val, ex), CATEGORY);
			}

			return;
		}
		
		//SetDLEDBType
		public void SetDLEDBType(int id, int val)
		{
			Trace.WriteLine("SetDLEDBType(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
                    using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
                    {
                        selectOleDbCommand.CommandText = "SELECT dbtype FROM dledb WHERE id=" + id;

                        OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
                        myDataAdapter.SelectCommand = selectOleDbCommand;

                        myDataAdapter.UpdateCommand = new OleDbCommand(
                            "UPDATE dledb SET dbtype = ? WHERE id = " + id, m_conn);
                        OleDbParameter parameter;

                        parameter = myDataAdapter.UpdateCommand.Parameters.Add(
                            "@dbtype",
                            OleDbType.Integer);
                        parameter.SourceColumn = "dbtype";

                        DataSet myDataSet = new DataSet("dledb");
                        myDataAdapter.Fill(myDataSet, "dledb");

                        DataRow row = myDataSet.Tables["dledb"].Rows[0];

                        row["dbtype"] = val;

                        myDataAdapter.Update(myDataSet, "dledb");
                    }
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[SetDLEDBType({0},{1})] {2}", id, val, ex), CATEGORY);
			}

			return;
		}
		
		//SetDLEDBPath
		public void SetDLEDBPath(int id, string val)
		{
			Trace.WriteLine("SetDLEDBPath(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT dbpath FROM dledb WHERE id=" + id;

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE dledb SET dbpath = ? WHERE id = " + id , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@dbpath", 
							OleDbType.WChar);
						parameter.SourceColumn="dbpath";

						DataSet myDataSet = new DataSet("dledb");
						myDataAdapter.Fill(myDataSet, "dledb");
				
						DataRow row = myDataSet.Tables["dledb"].Rows[0];

						row["dbpath"] = val;
				
						myDataAdapter.Update(myDataSet, "dledb");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[SetDLEDBPath({0},{1})] {2}", id, val, ex), CATEGORY);
			}

			return;
		}
	
		//SetDLEDBServer
		public void SetDLEDBServer(int id, string val)
		{
			Trace.WriteLine("SetDLEDBServer(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT dbserver FROM dledb WHERE id=" + id;

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE dledb SET dbserver = ? WHERE id = " + id, m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@dbserver", 
							OleDbType.WChar);
						parameter.SourceColumn="dbserver";

						DataSet myDataSet = new DataSet("dledb");
						myDataAdapter.Fill(myDataSet, "dledb");
				
						DataRow row = myDataSet.Tables["dledb"].Rows[0];

						row["dbserver"] = val;
				
						myDataAdapter.Update(myDataSet, "dledb");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[SetDLEDBServer({0},{1})] {2}", id, val, ex), CATEGORY);
			}

			return;
		}

		//SetDLEDBDatabase
		public void SetDLEDBDatabase(int id, string val)
		{
			Trace.WriteLine("SetDLEDBDatabase(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT dbdatabase FROM dledb WHERE id=" + id;

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE dledb SET dbdatabase = ? WHERE id = " + id , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@dbdatabase", 
							OleDbType.WChar);
						parameter.SourceColumn="dbdatabase";

						DataSet myDataSet = new DataSet("dledb");
						myDataAdapter.Fill(myDataSet, "dledb");
				
						DataRow row = myDataSet.Tables["dledb"].Rows[0];

						row["dbdatabase"] = val;
				
						myDataAdapter.Update(myDataSet, "dledb");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[SetDLEDBDatabase({0},{1})] {2}", id, val, ex), CATEGORY);
			}

			return;
		}

		//SetDLEDBUser
		public void SetDLEDBUser(int id, string val)
		{
			Trace.WriteLine("SetDLEDBUser(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT dbuser FROM dledb WHERE id=" + id;

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE dledb SET dbuser = ? WHERE id = " + id , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@dbuser", 
							OleDbType.WChar);
						parameter.SourceColumn="dbuser";

						DataSet myDataSet = new DataSet("dledb");
						myDataAdapter.Fill(myDataSet, "dledb");
				
						DataRow row = myDataSet.Tables["dledb"].Rows[0];

						row["dbuser"] = val;
				
						myDataAdapter.Update(myDataSet, "dledb");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[SetDLEDBUser({0},{1})] {2}", id, val, ex), CATEGORY);
			}

			return;
		}
		
		//SetDLEDBPass
		public void SetDLEDBPass(int id, string val)
		{
			Trace.WriteLine("SetDLEDBPass(" + id + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT dbpass FROM dledb WHERE id=" + id;

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE dledb SET dbpass = ? WHERE id = " + id , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@dbpass", 
							OleDbType.WChar);
						parameter.SourceColumn="dbpass";

						DataSet myDataSet = new DataSet("dledb");
						myDataAdapter.Fill(myDataSet, "dledb");
				
						DataRow row = myDataSet.Tables["dledb"].Rows[0];

						row["dbpass"] = val;
				
						myDataAdapter.Update(myDataSet, "dledb");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[SetDLEDBPass({0})] {1}", id, ex), CATEGORY);
			}

			return;
		}

        /// <summary>
        /// Sets the Save to Exchange user and password 
        /// </summary>
        public void SetMoveToExchangeUsernamePassword(string user, string password)
        {
            Trace.WriteLine("SetMoveToExchangeUsernamePassword()", CATEGORY);

            try
            {
                lock (objLock)
                {
                    using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
                    {
                        selectOleDbCommand.CommandText = "SELECT Username,Password FROM move_to_exchange WHERE id=1";

                        OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
                        myDataAdapter.SelectCommand = selectOleDbCommand;

                        myDataAdapter.UpdateCommand = new OleDbCommand(
                            "UPDATE move_to_exchange SET move_to_exchange.Username = ?, move_to_exchange.Password = ? WHERE id=1", m_conn);

                        OleDbParameter parameter;

                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@Username", OleDbType.WChar); parameter.SourceColumn = "Username";
                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@Password", OleDbType.WChar); parameter.SourceColumn = "Password";
                        DataSet myDataSet = new DataSet("move_to_exchange");
                        myDataAdapter.Fill(myDataSet, "move_to_exchange");
                        DataRow row = myDataSet.Tables["move_to_exchange"].Rows[0];
                        row["Username"] = user;
                        row["Password"] = password;
                        myDataAdapter.Update(myDataSet, "move_to_exchange");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR:[SetMoveToExchangeUsernamePassword] " + ex, CATEGORY);
            }

            return;
        }

		//SetEDTNotperimetersmtp
		public void SetEDTNotperimetersmtp(int val)
		{
			Trace.WriteLine("SetEDTNotperimetersmtp(" + val + ")", CATEGORY);

			try
			{
			lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT notperimetersmtp FROM EDT WHERE id=1";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE EDT SET notperimetersmtp = ? WHERE id=1" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@notperimetersmtp", 
							OleDbType.Integer);
						parameter.SourceColumn="notperimetersmtp";

						DataSet myDataSet = new DataSet("EDT");
						myDataAdapter.Fill(myDataSet, "edt");
				
						DataRow row = myDataSet.Tables["EDT"].Rows[0];

						row["notperimetersmtp"] = val;
				
						myDataAdapter.Update(myDataSet, "EDT");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetEDTNotperimetersmtp("+val+")] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetMAXPerimeters
		public void SetMAXPerimeters(int iVal)
		{
			Trace.WriteLine("SetMAXPerimeters(" + iVal + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT usemaxperimeters FROM EDT WHERE id=1";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE EDT SET usemaxperimeters = ? WHERE id=1" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@usemaxperimeters", 
							OleDbType.Integer);
						parameter.SourceColumn="usemaxperimeters";

						DataSet myDataSet = new DataSet("EDT");
						myDataAdapter.Fill(myDataSet, "edt");
				
						DataRow row = myDataSet.Tables["EDT"].Rows[0];

						row["usemaxperimeters"] = iVal;
				
						myDataAdapter.Update(myDataSet, "EDT");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetMAXPerimeters("+iVal+")] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetIsUserQuarEnabled
		public void SetIsUserQuarEnabled(bool bVal)
		{
			Trace.WriteLine("SetIsUserQuarEnabled()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT UserQuarEnabled FROM quarantine";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE quarantine SET UserQuarEnabled = ? " , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@UserQuarEnabled", 
							OleDbType.Integer);
						parameter.SourceColumn="UserQuarEnabled";

						DataSet myDataSet = new DataSet("quarantine");
						myDataAdapter.Fill(myDataSet, "quarantine");
				
						DataRow row = myDataSet.Tables["quarantine"].Rows[0];

						row["UserQuarEnabled"] = Convert.ToInt32(bVal);
						
				
						myDataAdapter.Update(myDataSet, "quarantine");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetIsUserQuarEnabled] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetActionFlag
		public void SetActionFlag(string id, int val)
		{
			Trace.WriteLine("SetActionFlag(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT actionsflag, stringid FROM actions WHERE stringid=?";
						selectOleDbCommand.Parameters.Add(new OleDbParameter("@stringid", id));

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE actions SET actionsflag = ? WHERE stringid = ?" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@actionsflag", 
							OleDbType.Integer);
						parameter.SourceColumn="actionsflag";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@stringid", 
							OleDbType.WChar);
						parameter.SourceColumn="stringid";
						parameter.SourceVersion = DataRowVersion.Original;

						DataSet myDataSet = new DataSet("actions");
						myDataAdapter.Fill(myDataSet, "actions");
				
						DataRow row = myDataSet.Tables["actions"].Rows[0];

						row["actionsflag"] = val;
				
						myDataAdapter.Update(myDataSet, "actions");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetActionFlag(" + id + "," + val + ")] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetForwardToEmail
		public void SetForwardToEmail(string id, string val)
		{
			Trace.WriteLine("SetForwardToEmail(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT forwardtoemail, stringid FROM actions WHERE stringid=?";
						selectOleDbCommand.Parameters.Add(new OleDbParameter("@stringid", id));

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE actions SET forwardtoemail = ? WHERE stringid = ?" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@forwardtoemail", 
							OleDbType.WChar);
						parameter.SourceColumn="forwardtoemail";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@stringid", 
							OleDbType.WChar);
						parameter.SourceColumn="stringid";
						parameter.SourceVersion = DataRowVersion.Original;

						DataSet myDataSet = new DataSet("actions");
						myDataAdapter.Fill(myDataSet, "actions");
				
						DataRow row = myDataSet.Tables["actions"].Rows[0];

						row["forwardtoemail"] = val;
				
						myDataAdapter.Update(myDataSet, "actions");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetForwardToEmail(" + id + "," + val + ")] " + ex, CATEGORY);
			}
				
			return;
		}
		
		//SetMoveToFolder
		public void SetMoveToFolder(string id, string val)
		{
			Trace.WriteLine("SetMoveToFolder(" + id + "," + val + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT movetofolder, stringid FROM actions WHERE stringid=?";
						selectOleDbCommand.Parameters.Add(new OleDbParameter("@stringid", id));

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE actions SET movetofolder = ? WHERE stringid = ?" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@movetofolder", 
							OleDbType.WChar);
						parameter.SourceColumn="movetofolder";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@stringid", 
							OleDbType.WChar);
						parameter.SourceColumn="stringid";
						parameter.SourceVersion = DataRowVersion.Original;

						DataSet myDataSet = new DataSet("actions");
						myDataAdapter.Fill(myDataSet, "actions");
				
						DataRow row = myDataSet.Tables["actions"].Rows[0];

						row["movetofolder"] = val;
				
						myDataAdapter.Update(myDataSet, "actions");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetMoveToFolder(" + id + "," + val + ")] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetDNSServer
		public void SetDNSServer(DNS_Server dns)
		{
			Trace.WriteLine("SetDNSServer()", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT id,name,use_default FROM dns_server";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE dns_server SET name = ?, use_default = ? WHERE id = ?", m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@name",
							OleDbType.WChar);
						parameter.SourceColumn="name";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@use_default",
							OleDbType.Integer);
						parameter.SourceColumn="use_default";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@id", 
							OleDbType.Integer);
						parameter.SourceColumn="id";
						parameter.SourceVersion = DataRowVersion.Original;

						myDataAdapter.DeleteCommand = new OleDbCommand("DELETE * FROM dns_server WHERE id = ?", m_conn);
						parameter=myDataAdapter.DeleteCommand.Parameters.Add(
							"@id", 
							OleDbType.Integer);
						parameter.SourceColumn="id";
						parameter.SourceVersion=DataRowVersion.Original;

						myDataAdapter.InsertCommand = new OleDbCommand(
							"INSERT INTO dns_server (name,use_default) VALUES(?,?)", m_conn);
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@name",
							OleDbType.WChar);
						parameter.SourceColumn="name";
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@use_default",
							OleDbType.Integer);
						parameter.SourceColumn="use_default";

						DataSet myDataSet = new DataSet("dns_server");
						myDataAdapter.Fill(myDataSet, "dns_server");
				
						foreach(DataRow currentRow in myDataSet.Tables["dns_server"].Rows)
							currentRow.Delete();
				
						object[] rowValues = new object[3];
						rowValues[1] = dns.Name;
						rowValues[2] = Convert.ToInt32(dns.Use_Default);
						myDataSet.Tables["dns_server"].Rows.Add(rowValues);

						myDataAdapter.Update(myDataSet, "dns_server");			
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetDNSServer] " + ex, CATEGORY);
			}
		}	
		
		//SetProxySettings
		public void SetProxySettings(Proxy_Settings ps)
		{
			Trace.WriteLine("SetProxySettings()", CATEGORY);

			try
			{
                lock (objLock)
                {
                    using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
                    {
                        selectOleDbCommand.CommandText = "SELECT id,proxy_enabled,proxy_address,proxy_port,use_credentials,proxy_username,proxy_password,proxytype FROM proxy_settings WHERE id=1";

                        OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
                        myDataAdapter.SelectCommand = selectOleDbCommand;

                        myDataAdapter.UpdateCommand = new OleDbCommand(
                            "UPDATE proxy_settings SET proxy_enabled=?,proxy_address=?,proxy_port=?,use_credentials=?,proxy_username=?,proxy_password=?,proxytype=? WHERE id=1", m_conn);

                        OleDbParameter parameter;

                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@proxy_enabled", OleDbType.Integer); parameter.SourceColumn = "proxy_enabled";
                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@proxy_address", OleDbType.WChar); parameter.SourceColumn = "proxy_address";
                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@proxy_port", OleDbType.Integer); parameter.SourceColumn = "proxy_port";
                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@use_credentials", OleDbType.Integer); parameter.SourceColumn = "use_credentials";
                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@proxy_username", OleDbType.WChar); parameter.SourceColumn = "proxy_username";
                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@proxy_password", OleDbType.WChar); parameter.SourceColumn = "proxy_password";
                        parameter = myDataAdapter.UpdateCommand.Parameters.Add("@proxytype", OleDbType.Integer); parameter.SourceColumn = "proxytype";

                        myDataAdapter.DeleteCommand = new OleDbCommand("DELETE * FROM proxy_settings WHERE id = 1", m_conn);

                        myDataAdapter.InsertCommand = new OleDbCommand(
                            "INSERT INTO proxy_settings (proxy_enabled,proxy_address,proxy_port,use_credentials,proxy_username,proxy_password,proxytype) VALUES(?,?,?,?,?,?,?) WHERE id=1", m_conn);

                        parameter = myDataAdapter.InsertCommand.Parameters.Add("@proxy_enabled", OleDbType.Integer); parameter.SourceColumn = "proxy_enabled";
                        parameter = myDataAdapter.InsertCommand.Parameters.Add("@proxy_address", OleDbType.WChar); parameter.SourceColumn = "proxy_address";
                        parameter = myDataAdapter.InsertCommand.Parameters.Add("@proxy_port", OleDbType.Integer); parameter.SourceColumn = "proxy_port";
                        parameter = myDataAdapter.InsertCommand.Parameters.Add("@use_credentials", OleDbType.Integer); parameter.SourceColumn = "use_credentials";
                        parameter = myDataAdapter.InsertCommand.Parameters.Add("@proxy_username", OleDbType.WChar); parameter.SourceColumn = "proxy_username";
                        parameter = myDataAdapter.InsertCommand.Parameters.Add("@proxy_password", OleDbType.WChar); parameter.SourceColumn = "proxy_password";
                        parameter = myDataAdapter.InsertCommand.Parameters.Add("@proxytype", OleDbType.Integer); parameter.SourceColumn = "proxytype";

                        DataSet myDataSet = new DataSet("proxy_settings");
                        myDataAdapter.Fill(myDataSet, "proxy_settings");
                        DataRow row = myDataSet.Tables["proxy_settings"].Rows[0];

                        row["proxy_enabled"] = ps.Enabled;
                        row["proxy_address"] = ps.Address;
                        row["proxy_port"] = ps.Port;
                        row["use_credentials"] = ps.Use_Credentials;
                        row["proxy_username"] = ps.Username;
                        row["proxy_password"] = ps.Password;
                        row["proxytype"] = ps.Type;

                        myDataAdapter.Update(myDataSet, "proxy_settings");
                    }
                }
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetProxySettings] " + ex, CATEGORY);
			}
		}	

		public void AddToWhitelistMIMEFROM(string sEmail)
		{
			Trace.WriteLine("AddToWhitelistMIMEFROM()", CATEGORY);

			AddToWhitelist(sEmail, 1);
		}
		
		public void AddToWhitelistSender(string sEmail)
		{
			AddToWhitelist(sEmail, 5);
		}
		
		public void AddToWhitelist(string sEmail, int type)
		{
			Trace.WriteLine("AddToWhitelistSender(" + sEmail + ") with type: " + type, CATEGORY);

			sEmail = sEmail.ToLower().Trim();

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						// first check for duplicate
						selectOleDbCommand.CommandText = "SELECT Count(*) FROM antispam2_whitelist WHERE antispam2_whitelist.entry = ? and antispam2_whitelist.type = ?;";
						selectOleDbCommand.Parameters.Add(new OleDbParameter("@search", sEmail));
						selectOleDbCommand.Parameters.Add(new OleDbParameter("@emailType", type));
						var result = selectOleDbCommand.ExecuteScalar();

						int duplicateCount;
						int.TryParse(result.ToString(), out duplicateCount);

						if (duplicateCount > 0) {
							
							Trace.WriteLine("This email is already whitelisted as type " + type + ": " + sEmail, CATEGORY);
							return; // already exists
						}
					}

					Trace.WriteLine("AddToWhitelistSender(" + sEmail + ") with type: " + type + " is unique", CATEGORY);

					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT entry,id,type,description FROM antispam2_whitelist";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE antispam2_whitelist SET entry = ?, type = ?, description = ? WHERE id = ?", m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@entry",
							OleDbType.WChar);
						parameter.SourceColumn = "entry";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@type",
							OleDbType.Integer);
						parameter.SourceColumn = "type";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@description",
							OleDbType.WChar);
						parameter.SourceColumn = "description";

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@id",
							OleDbType.Integer);
						parameter.SourceColumn = "id";
						parameter.SourceVersion = DataRowVersion.Original;

						myDataAdapter.DeleteCommand = new OleDbCommand("DELETE * FROM antispam2_whitelist WHERE id = ?", m_conn);

						myDataAdapter.InsertCommand = new OleDbCommand(
							"INSERT INTO antispam2_whitelist (entry,type,description) VALUES(?,?,?)", m_conn);
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@entry",
							OleDbType.WChar);
						parameter.SourceColumn = "entry";
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@type",
							OleDbType.Integer);
						parameter.SourceColumn = "type";
						parameter = myDataAdapter.InsertCommand.Parameters.Add(
							"@description",
							OleDbType.WChar);
						parameter.SourceColumn = "description";

						DataSet myDataSet = new DataSet("antispam2_whitelist");
						myDataAdapter.Fill(myDataSet, "antispam2_whitelist");

						DataRow newRow = myDataSet.Tables["antispam2_whitelist"].NewRow();

						newRow["entry"] = sEmail;
						newRow["type"] = type;
						newRow["description"] = string.Empty;

						myDataSet.Tables["antispam2_whitelist"].Rows.Add(newRow);

						myDataAdapter.Update(myDataSet, "antispam2_whitelist");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[AddToWhitelistSender] " + ex, CATEGORY);
			}
		}
		
		//SetLastSentQuarDigest
		public void SetLastSentQuarDigest(DateTime dt)
		{
			Trace.WriteLine("SetLastSentQuarDigest()", CATEGORY);
			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT lastsentdigest FROM quarantine";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE quarantine SET lastsentdigest = ?" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@lastsentdigest", 
							OleDbType.WChar);
						parameter.SourceColumn="lastsentdigest";

						DataSet myDataSet = new DataSet("quarantine");
						myDataAdapter.Fill(myDataSet, "quarantine");
				
						DataRow row = myDataSet.Tables["quarantine"].Rows[0];

						row["lastsentdigest"] = dt;
				
						myDataAdapter.Update(myDataSet, "quarantine");
						m_quar.LastSentDigest = dt;
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetLastSentQuarDigest] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetQuarSiteId
		public void SetQuarSiteId(int iSiteId)
		{
			Trace.WriteLine("SetQuarSiteId(" + iSiteId + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT siteid FROM quarantine";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE quarantine SET siteid = ? " , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@siteid", 
							OleDbType.Integer);
						parameter.SourceColumn="siteid";

						DataSet myDataSet = new DataSet("quarantine");
						myDataAdapter.Fill(myDataSet, "quarantine");
				
						DataRow row = myDataSet.Tables["quarantine"].Rows[0];

						row["siteid"] = iSiteId;
				
						myDataAdapter.Update(myDataSet, "quarantine");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetQuarSiteId(" + iSiteId + ")] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetQuarURL
		public void SetQuarURL(int iSiteId, string url)
		{
			Trace.WriteLine("SetQuarURL(" + url + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT QuarURL FROM quarantine WHERE SiteId=" + iSiteId;

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE quarantine SET QuarURL = ? WHERE SiteId = " + iSiteId, m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@QuarURL",
							OleDbType.WChar);
						parameter.SourceColumn="QuarURL";

						DataSet myDataSet = new DataSet("quarantine");
						myDataAdapter.Fill(myDataSet, "quarantine");
				
						DataRow row = myDataSet.Tables["quarantine"].Rows[0];

						row["QuarURL"] = url;
				
						myDataAdapter.Update(myDataSet, "quarantine");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetQuarURL] " + ex, CATEGORY);
			}

			return;
		}
		
		//SetQuarantinePath
		public void SetQuarantinePath(string quarantinePath)
		{
			Trace.WriteLine("SetQuarantinePath(" + quarantinePath + ")", CATEGORY);

			try
			{
				lock(objLock)
				{
					using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
					{
						selectOleDbCommand.CommandText = "SELECT DBPath FROM quarantine";

						OleDbDataAdapter myDataAdapter = new OleDbDataAdapter();
						myDataAdapter.SelectCommand = selectOleDbCommand;

						myDataAdapter.UpdateCommand = new OleDbCommand(
							"UPDATE quarantine SET DBPath = ?" , m_conn);
						OleDbParameter parameter;

						parameter = myDataAdapter.UpdateCommand.Parameters.Add(
							"@DBPath", 
							OleDbType.WChar);
						parameter.SourceColumn="DBPath";

						DataSet myDataSet = new DataSet("quarantine");
						myDataAdapter.Fill(myDataSet, "quarantine");
				
						DataRow row = myDataSet.Tables["quarantine"].Rows[0];

						row["DBPath"] = quarantinePath;
				
						myDataAdapter.Update(myDataSet, "quarantine");
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[SetQuarURL] " + ex, CATEGORY);
			}

			return;
		}

		#endregion

		#region Private Implementation

		//read_refresh()
		private uint read_refresh() {
			try {
				using (var regkey = Registry.LocalMachine.OpenSubKey(m_strProductRegistryRoot + @"\Engines\ENGCFG")) {
					var val = regkey.GetValue("Refresh");
					if (val == null) {
						return 0;
					}
					return (uint)((int)val);
				}
			} catch (Exception ex) {
				Trace.WriteLine("ERROR:[read_refresh] " + ex, CATEGORY);
				return 0;
			}
		}

		//read_all()
		private void read_all()
		{
			read_administrator();
			read_digest_properties();
			read_exchenv();
			read_general();

			read_dle(1);
			read_dle(2);
			read_dle(3);

			m_localdomains = read_local_domains();

			read_users_list();
			read_serialnumber();
			read_log_rotation_settings();
			read_quarantine_settings();	
			read_quarantine_user_list();
			read_quarantine_administrators();
			read_dns_server();
			read_proxy_settings();
			read_edt();
		}

		//	read_local_domains()
		private ArrayList read_local_domains()
		{
			ArrayList entries = new ArrayList();
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT entry FROM domain_list";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						while(rdr.Read())
						{
							entries.Add(rdr.GetString(0));
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_local_domains] " + ex, CATEGORY);
			}

			return entries;
		}

		//read_exchenv()
		private void read_exchenv()
		{
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT modexch,modrole,ismailboxserver,ishubtransportserver,isedgeserver,isunifiedmessagingserver,isclientaccessserver FROM tb_exchenv WHERE id='exchenv'";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							m_modexch = rdr.GetInt32(0);
							m_modrole = rdr.GetInt32(1);

							m_ismailboxserver = rdr.GetBoolean(2);
							m_ishubtransportserver = rdr.GetBoolean(3);
							m_isedgeserver = rdr.GetBoolean(4);
							m_isunifiedmessagingserver = rdr.GetBoolean(5);
							m_isclientaccessserver = rdr.GetBoolean(6);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_exchenv] " + ex, CATEGORY);
			}
		}

		//read_general()
		private void read_general()
		{	 
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT pickupdirectorypath,replaydirectorypath FROM tb_general WHERE id='<General>'";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_pickupdirectorypath = rdr.GetString(0);

							if (rdr.GetValue(1) != System.DBNull.Value)
								m_replaydirectorypath = rdr.GetString(1);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_general] " + ex, CATEGORY);
			}
		}

		//read_serialnumber()
		private void read_serialnumber()
		{	 
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
                    selectOleDbCommand.CommandText = "SELECT serial_number FROM registration";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_serialnumber = rdr.GetString(0);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_serialnumber] " + ex, CATEGORY);
			}
		}
		
		//read_dle()
		private void read_dle(int id)
		{	 
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT dbbackend,dbtype,dbpath,dbserver,dbdatabase,dbuser,dbpass,enableretention,retentionperiod FROM dledb WHERE id=" + id;
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_dle_dbbackend[id] = rdr.GetInt32(0);
							
							if (rdr.GetValue(1) != System.DBNull.Value)
								m_dle_dbtype[id] = rdr.GetInt32(1);
							
							if (rdr.GetValue(2) != System.DBNull.Value)
								m_dle_dbpath[id] = rdr.GetString(2);
							
							if (rdr.GetValue(3) != System.DBNull.Value)
								m_dle_dbserver[id] = rdr.GetString(3);
							
							if (rdr.GetValue(4) != System.DBNull.Value)
								m_dle_dbdatabase[id] = rdr.GetString(4);
							
							if (rdr.GetValue(5) != System.DBNull.Value)
								m_dle_dbuser[id] = rdr.GetString(5);
							
							if (rdr.GetValue(6) != System.DBNull.Value)
								m_dle_dbpass[id] = rdr.GetString(6);

							if (rdr.GetValue(7) != System.DBNull.Value)
								m_dle_enableretention[id] = Convert.ToBoolean(rdr.GetInt32(7));

							if (rdr.GetValue(8) != System.DBNull.Value)
								m_dle_retentionperiod[id] = rdr.GetInt32(8);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[read_dle({0})] {1}", id, ex), CATEGORY);
			}
		}
		
		//read_administrator()
		private void read_administrator()
		{	 
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT [object_id] FROM administrator";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_administrator = rdr.GetString(0);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_administrator] " + ex, CATEGORY);
			}
		}
		
		//read_digest_properties()
		private void read_digest_properties()
		{	 
			try
			{
				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT * FROM digest";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							m_bDigestArray = new byte[rdr.FieldCount];

							for(int i = 0; i < rdr.FieldCount; i++)
							{
								if(rdr.GetValue(i) != System.DBNull.Value)
									m_bDigestArray[i] = rdr.GetByte(i);
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_digest_properties] " + ex, CATEGORY);
			}
		}
		
		//read_users_list()
		private void read_users_list()
		{	 
			try
			{
				m_userslist = new ArrayList();

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT email FROM digest_recipients";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(!rdr.Read())
							return;

						do
						{
							m_userslist.Add(rdr.GetString(0));
						}
						while(rdr.Read());
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_users_list] " + ex, CATEGORY);
			}
		}
		
		//read_log_rotation_settings
		private void read_log_rotation_settings()
		{	 
			try
			{
				m_logr = new LogRotation();

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand .CommandText = "SELECT EnableLogRot,LogRotCriteria,LogRotTimePeriod,LogRotSizeAmount FROM log_settings";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_logr.IsLogRotationEnabled = 
									Convert.ToBoolean(rdr.GetInt32(0));

							if (rdr.GetValue(1) != System.DBNull.Value)
								m_logr.LogRotationCriteria = rdr.GetInt32(1);
                        
							if ((rdr.GetValue(2) != System.DBNull.Value) && (m_logr.LogRotationCriteria == 0))
								m_logr.LogRotationLimit = rdr.GetInt32(2);

							if ((rdr.GetValue(3) != System.DBNull.Value) && (m_logr.LogRotationCriteria == 1))
								m_logr.LogRotationLimit = rdr.GetInt32(3);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_log_rotation_settings] " + ex, CATEGORY);
			}
		}
		
		//read_quarantine_settings()
		private void read_quarantine_settings()
		{	 
			try
			{
				m_quar = new Quarantine();

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand .CommandText = "SELECT dbpath,maintenancedays,userquarenabled,userquarpreview,userquarschedmon,userquarschedtue,userquarschedwed,userquarschedthu,userquarschedfri,userquarschedsat,userquarschedsun,userquaruseusersinlist,siteid,virtualdirname,lastsentdigest,quarurl FROM quarantine";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_quar.DBPath = rdr.GetString(0);
                        
							if (rdr.GetValue(1) != System.DBNull.Value)
								m_quar.RetentionDays = rdr.GetInt32(1);
                        
							if (rdr.GetValue(2) != System.DBNull.Value)
								m_quar.IsUserQuarEnabled = Convert.ToBoolean(rdr.GetInt32(2));
                        
							if (rdr.GetValue(3) != System.DBNull.Value)
								m_quar.UserQuarPreview = Convert.ToBoolean(rdr.GetInt32(3));
                        
							if(m_quar.UserQuarSched == null)
								m_quar.UserQuarSched = new string[7];

							for(int i=0; i<m_quar.UserQuarSched.Length; i++)
							{                     
								if (rdr.GetValue(4+i) != System.DBNull.Value)
									m_quar.UserQuarSched[i] = rdr.GetString(4+i);
							}
                        
							if (rdr.GetValue(11) != System.DBNull.Value)
								m_quar.UserQuarUseUsersInList = rdr.GetInt32(11);
                        
							if (rdr.GetValue(12) != System.DBNull.Value)
								m_quar.SiteId = rdr.GetInt32(12);

							if(rdr.GetValue(13) != System.DBNull.Value)
								m_quar.VirtualDirName = rdr.GetString(13);

							if(rdr.GetValue(14) != System.DBNull.Value)
								m_quar.LastSentDigest = rdr.GetDateTime(14);

							if(rdr.GetValue(15) != System.DBNull.Value)
							{
								m_quar.QuarURL = rdr.GetString(15).Trim();
							
								if((m_quar.QuarURL != string.Empty) && (m_quar.QuarURL[m_quar.QuarURL.Length-1] != '/'))
									m_quar.QuarURL += "/";
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_quarantine_settings] " + ex, CATEGORY);
			}
		}
		
		//read_quarantine_user_list()
		private void read_quarantine_user_list()
		{	 
			try
			{
				m_quar.QuarantineUserList = null;

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand .CommandText = "SELECT email FROM quarantineuserlist";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(!rdr.Read())
							return;

						List<string> users = new List<string>();
						do
						{
							if(!users.Contains(rdr.GetString(0)))
								users.Add(rdr.GetString(0));
						}
						while(rdr.Read());

						if(users.Count > 0)
						{
							m_quar.QuarantineUserList = new string[users.Count];

							m_quar.QuarantineUserList = users.ToArray();

							users.Clear();
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_quarantine_user_list] " + ex, CATEGORY);
			}
		}
		
		//read_quarantine_administrators()
		private void read_quarantine_administrators()
		{	 
			try
			{
				m_quar.QuarantineAdministrators = null;

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT email FROM quarantineadmins";

					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(!rdr.Read())
							return;

						ArrayList admins = new ArrayList();
						do
						{
							admins.Add(rdr.GetString(0));
						}
						while(rdr.Read());

						if(admins.Count > 0)
						{
							m_quar.QuarantineAdministrators = new string[admins.Count];

							for(int i=0; i<admins.Count; i++)
								m_quar.QuarantineAdministrators[i] = Convert.ToString(admins[i]);

							admins.Clear();
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_quarantine_administrators] " + ex, CATEGORY);
			}
		}
		
		//read_dns_server()
		private void read_dns_server()
		{	 
			try
			{
				m_dns = new DNS_Server();

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT name,use_default FROM dns_server";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_dns.Name = rdr.GetString(0);

							if (rdr.GetValue(1) != System.DBNull.Value)
								m_dns.Use_Default = Convert.ToBoolean(rdr.GetInt32(1));
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_dns_server] " + ex, CATEGORY);
			}
		}
		
		//read_proxy_settings()
		private void read_proxy_settings()
		{	 
			try
			{
				m_ps = new Proxy_Settings();

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT proxy_enabled,proxy_address,proxy_port,use_credentials,proxy_username,proxy_password,proxytype FROM proxy_settings";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_ps.Enabled = Convert.ToBoolean(rdr.GetInt32(0));

							if (rdr.GetValue(1) != System.DBNull.Value)
								m_ps.Address = rdr.GetString(1);

							if (rdr.GetValue(2) != System.DBNull.Value)
								m_ps.Port = rdr.GetInt32(2);

							if (rdr.GetValue(3) != System.DBNull.Value)
								m_ps.Use_Credentials = Convert.ToBoolean(rdr.GetInt32(3));

							if (rdr.GetValue(4) != System.DBNull.Value)
								m_ps.Username = rdr.GetString(4);

							if (rdr.GetValue(5) != System.DBNull.Value)
								m_ps.Password = rdr.GetString(5);

							if (rdr.GetValue(6) != System.DBNull.Value)
								m_ps.Type = rdr.GetInt32(6);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_proxy_settings] " + ex, CATEGORY);
			}
		}
		
		//read_edt()
		private void read_edt()
		{	 
			try
			{
				m_edt = new EDT();

				using (OleDbCommand selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = "SELECT notperimetersmtp, usemaxperimeters FROM edt";
					using (OleDbDataReader rdr = selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							if (rdr.GetValue(0) != System.DBNull.Value)
								m_edt.NotPerimeterSMTP = rdr.GetInt32(0);

							if (rdr.GetValue(1) != System.DBNull.Value)
								m_edt.UseMAXPerimeters = rdr.GetInt32(1);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ERROR:[read_edt] " + ex, CATEGORY);
			}
		}

		public int GetPluginGroupMembership(int pluginid)
		{
			Trace.WriteLine(String.Format("GetPluginGroupMembership({0})", pluginid), CATEGORY);
			
			int plugingroupid = -1;			
			try
			{
				using (var selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = string.Format("SELECT plugingroupid FROM plugingroupmembership WHERE pluginid={0}", pluginid);
					using (var rdr=selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							plugingroupid = rdr.GetInt32(0);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetPluginGroupMembership({0})] {1}", pluginid, ex), CATEGORY);
			}
					
			return plugingroupid;
		}

		public bool GetPluginGroupEnabled(int plugingroupid)
		{
			Trace.WriteLine(String.Format("GetPluginGroupEnabled({0})", plugingroupid), CATEGORY);
			
			bool enabled = false;			
			try
			{
				using (var selectOleDbCommand = m_conn.CreateCommand())
				{
					selectOleDbCommand.CommandText = string.Format("SELECT enabled FROM plugingroups WHERE id={0}", plugingroupid);
					using (var rdr=selectOleDbCommand.ExecuteReader())
					{
						if(rdr.Read())
						{
							enabled = rdr.GetInt32(0) == 1;
						}
					}
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("ERROR:[GetPluginGroupEnabled({0})] {1}", plugingroupid, ex), CATEGORY);
			}
					
			return enabled;
		}

		#endregion
	}
}
