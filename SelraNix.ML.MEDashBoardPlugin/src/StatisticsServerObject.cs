/*
 * Serves dashboard data over .NET Remoting: the state of six Windows services, entries from two
 * mail log files, mail statistics from a database, and licence notices. The constructor reads a
 * registry key name from an ini file next to the assembly. From that key it reads the install path
 * and the UI language, then builds the two log readers from files under that path. Database access
 * goes through a single IMEDBConnection. OpenDB creates it, or rebuilds it when the configured
 * backend or its settings change, and CloseDB drops it. The five statistics queries, OpenDB and
 * CloseDB all share one lock. The statistics queries trace failures and return zeros or empty
 * arrays instead of throwing.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.Permissions;
using System.ServiceProcess;

using Microsoft.Win32;

namespace SelraNix.ML.MEDashBoardPlugin
{
    public class StatisticsServerObject : MarshalByRefObject, IRemoteDashboardObject
    {
        const string CATEGORY="MEDashBoardPlugin";
		string m_LogsFilePath;
        string m_ApplicationPath;
		DBtype m_dbtype;
		/// <summary>
		/// Settings the current MSSql connection was opened with; open_database compares fresh
		/// configuration against these to decide whether to reconnect.
		/// </summary>
		string m_mssql_server, m_mssql_database, m_mssql_username, m_mssql_password;
		/// <summary>
		/// Database file path of the current Access connection, filled by MSAccessConnection and
		/// compared in the same way.
		/// </summary>
		string m_mdbpath="";
		IMEDBConnection m_dbconnection;
		MailServerType m_MailServerType;
		/// <summary>
		/// Each reader stays null if its constructor threw during this object's construction.
		/// </summary>
		MTALogReader mtalog;
		P2ELogReader p2elog;
        string m_language="";
		/// <summary>
		/// Guards m_dbconnection and the stored connection settings across concurrent remoting
		/// calls.
		/// </summary>
		object critical_section_dbconnection=new object();

        /// <summary>
        /// The value comes back through lpReturnString, so the caller passes a string whose length
        /// matches nSize.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint="GetPrivateProfileStringW", SetLastError=true, CharSet=CharSet.Unicode, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);

        public StatisticsServerObject()
		{
			string inipath=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string REGISTRY_KEY;
			// 1024 spaces, matching the nSize argument; the padding and the terminator are
			// stripped below.
			string buf=new string(' ',1024);
			GetPrivateProfileString("registrykey","usekey","",buf,1024,inipath+Path.DirectorySeparatorChar+"registrykey.ini");
			// Trim drops the space padding but not a NUL terminator, so a value such as "Key\0"
			// plus padding first trims to "Key\0".
			buf=buf.Trim();
			int chrind=buf.IndexOf('\0');
			if(chrind!=-1)
			{
				// Only one character is removed, the first NUL, which turns "Key\0" into "Key".
				buf=buf.Remove(chrind,1);
			}
			
			REGISTRY_KEY=buf;
			// A missing key is fatal: without the install path the object cannot be constructed.
			using(RegistryKey ks=Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
			{
				if(ks==null)
				{
					throw new Exception("Could not open registry key: "+REGISTRY_KEY);
				}
				// Install path, empty if the value is absent; the log file paths and the licence
				// check both build on it.
				m_ApplicationPath=(string)ks.GetValue("Path","");
				m_LogsFilePath=m_ApplicationPath;
			}
			using(RegistryKey configk=Registry.LocalMachine.OpenSubKey(REGISTRY_KEY+"\\config"))
			{
				if(configk==null)
				{
					throw new Exception("Could not open registry key: "+REGISTRY_KEY+"\\config");
				}
				m_language=(string)configk.GetValue("language","");
			}
			set_culture();
			// Each log reader is built in its own try, so one unreadable log file does not stop
			// the other reader or the constructor.
			try
			{
				string mtalogfilename=m_LogsFilePath+Path.DirectorySeparatorChar+"GFIMON"+Path.DirectorySeparatorChar+"mtastrdbu.log";
				mtalog=new MTALogReader(mtalogfilename);
			}
			catch(Exception exx)
			{
				Trace.WriteLine("error: loading mtastrdb.log: "+exx.ToString(),CATEGORY);
			}
			try
			{
				string p2elogfilename=m_LogsFilePath+Path.DirectorySeparatorChar+"GFIMON"+Path.DirectorySeparatorChar+"Popstru.log";
				p2elog=new P2ELogReader(p2elogfilename);
			}
			catch(Exception exx)
			{
				Trace.WriteLine("error: loading popstr.log: "+exx.ToString());
			}
		}	// Constructor

		/// <summary>
		/// Maps the configured language name, case-insensitively, to a culture on
		/// MEDashBoardPlugin; any other value, including empty, leaves the culture unchanged.
		/// </summary>
		private void set_culture()
		{
			if(m_language.ToLower()=="german")
			{
				SelraNix.ML.MEDashBoardPlugin.MEDashBoardPlugin.Culture=new CultureInfo("de-DE");
			}
			else if(m_language.ToLower()=="spanish")
			{
				SelraNix.ML.MEDashBoardPlugin.MEDashBoardPlugin.Culture=new CultureInfo("es-ES");
			}
			else if(m_language.ToLower()=="italian")
			{
				SelraNix.ML.MEDashBoardPlugin.MEDashBoardPlugin.Culture=new CultureInfo("it-IT");
			}
			else if(m_language.ToLower()=="russian")
			{
				SelraNix.ML.MEDashBoardPlugin.MEDashBoardPlugin.Culture=new CultureInfo("ru-RU");
			}
		}

		/// <summary>
		/// On first use this creates the connection; afterwards it compares the configured backend
		/// and settings with those stored by _open_database and reconnects only when something
		/// differs, so repeated OpenDB calls reuse a live connection. Any failure leaves
		/// m_dbconnection null, which the query methods treat as no data.
		/// </summary>
		void open_database()
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration cfg=SelraNix.ML.MECS.Configuration.CreateInstance();
				if(m_dbconnection==null)
				{
					// instantiate connection wrapper
					_open_database(cfg);
				}
				else
				{
					DBtype newdbtype=(DBtype)cfg.GetDLEDBackend(1);
					if(m_dbtype==newdbtype)
					{
						switch(m_dbtype)
						{
							case DBtype.MSAccess:
								string path=cfg.GetDLEDBPath(1);
								if(path!=m_mdbpath)
								{
									close_database();
									_open_database(cfg);
								}
								break;
							case DBtype.MSSql:
								string server=cfg.GetDLEDBServer(1);
								string database=cfg.GetDLEDBDatabase(1);
								string username=cfg.GetDLEDBUser(1);
								// The configured password is decrypted here so it can be compared
								// with the password stored at the last open.
								string password=SimpleEncryption.SimpleDecrypt(
									cfg.GetDLEDBPass(1));

								// Example: if only the username changed, the connection is closed
								// and reopened with the new settings; if all four values are
								// equal, the connection is kept.
								if(server!=m_mssql_server || database!=m_mssql_database ||
									username!=m_mssql_username || password!=m_mssql_password)
								{
									close_database();
									_open_database(cfg);
								}
								break;
						}
					}
					else
					{
						// The backend type changed, for example from Access to MSSql, so the old
						// connection is dropped before a new one is built.
						close_database();
						_open_database(cfg);
					}
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine("error: creating database connection: "+exc.Message,CATEGORY);
				m_dbconnection=null;
			}
		}
        
		/// <summary>
		/// Records the backend and mail server type, then lets the connection class fill the stored
		/// settings through out parameters for later comparison. Both callers reach this with
		/// m_dbconnection null, so a backend value matching no case leaves it null.
		/// </summary>
		private void _open_database(SelraNix.ML.MECS.IConfiguration cfg)
		{
			m_dbtype=(DBtype)cfg.GetDLEDBackend(1);
			m_MailServerType=(MailServerType)cfg.GetModExch();

			switch(m_dbtype)
			{
				case DBtype.MSAccess:
					Trace.WriteLine("using MSAccess",CATEGORY);
					m_dbconnection=new MSAccessConnection(cfg,out m_mdbpath);
					break;
				case DBtype.MSSql:
					Trace.WriteLine("using MSSql",CATEGORY);
					m_dbconnection=new MSSqlConnection(cfg,
						out m_mssql_server, out m_mssql_database,
						out m_mssql_username, out m_mssql_password);
					break;
			}
		}

		/// <summary>
		/// Errors from Close are ignored, and finally still clears the field so the next open
		/// starts fresh.
		/// </summary>
		void close_database()
		{
			if(m_dbconnection!=null)
			{
				try
				{
					m_dbconnection.Close();
				}
				catch(Exception)
				{
				}
				finally
				{
					m_dbconnection=null;
				}
			}
		}

		/// <summary>
		/// Closes any connection still held when the object is collected; any exception is only
		/// traced.
		/// </summary>
		~StatisticsServerObject()
		{
			try
			{
				m_dbconnection.Close();
			}
			catch(Exception exc)
			{
				Trace.WriteLine("warning: failed to close database connection: "+exc.Message);
			}
		}	// Destructor
        
		/// <summary>
		/// Unlike CloseDB, this does not take the lock and keeps the reference after closing.
		/// </summary>
		public void Close()
		{
			if(m_dbconnection!=null)
				m_dbconnection.Close();
		}
		
		/// <summary>
		/// Maps each ServiceControllerStatus to its localized text; a value that matches none gives
		/// an empty string.
		/// </summary>
		string get_service_status_localized_string(ServiceControllerStatus status)
		{
			if(status==ServiceControllerStatus.ContinuePending)
				return MEDashBoardPlugin.CONTINUEPENDING;
			if(status==ServiceControllerStatus.Paused)
				return MEDashBoardPlugin.PAUSED;
			if(status==ServiceControllerStatus.PausePending)
				return MEDashBoardPlugin.PAUSEPENDING;
			if(status==ServiceControllerStatus.Running)
				return MEDashBoardPlugin.RUNNING;
			if(status==ServiceControllerStatus.StartPending)
				return MEDashBoardPlugin.STARTPENDING;
			if(status==ServiceControllerStatus.Stopped)
				return MEDashBoardPlugin.STOPPED;
			if(status==ServiceControllerStatus.StopPending)
				return MEDashBoardPlugin.STOPPENDING;

			return "";
		}

		/// <summary>
		/// Returns six fixed slots, one per service, in a set order. If querying a service throws,
		/// for example because it is not installed, its slot stays null, so callers must skip null
		/// entries.
		/// </summary>
		public IServiceStatus[] getServicesStatus()
		{
			IServiceStatus[] ss=new IServiceStatus[6];

			try
			{
				
				System.ServiceProcess.ServiceController sc=new System.ServiceProcess.ServiceController("listserv");
				// The text is the display name, then MEDashBoardPlugin.IS, then the localized
				// state.
				ServiceStatus stat=new ServiceStatus(sc.DisplayName+" "+MEDashBoardPlugin.IS+" "+this.get_service_status_localized_string(sc.Status),sc.Status);
				ss[0]=stat;
			}
			catch(Exception exc)
			{
				Trace.WriteLine("error: retrieving 'LANDETRO List Server' service status: "+exc.ToString(),CATEGORY);
			}

			try
			{
				
				System.ServiceProcess.ServiceController sc=new System.ServiceProcess.ServiceController("Gfiasmlhost");
				ServiceStatus stat=new ServiceStatus(sc.DisplayName+" "+MEDashBoardPlugin.IS+" "+this.get_service_status_localized_string(sc.Status),sc.Status);
				ss[1]=stat;
			}
			catch(Exception exc)
			{
				Trace.WriteLine("error: retrieving 'LANDETRO MailEssentials Managed Attendant Service' service status: "+exc.ToString(),CATEGORY);
			}


			
			try
			{
				System.ServiceProcess.ServiceController sc=new System.ServiceProcess.ServiceController("LANDETRO MailEssentials Legacy Attendant Service");
				ServiceStatus stat=new ServiceStatus(sc.DisplayName+" "+MEDashBoardPlugin.IS+" "+this.get_service_status_localized_string(sc.Status),sc.Status);
				ss[2]=stat;
			}
			catch(Exception exc)
			{
				Trace.WriteLine("error: retrieving 'LANDETRO MailEssentials Legacy Attendant Service' service status: "+exc.ToString(),CATEGORY);
			}


			try
			{
				System.ServiceProcess.ServiceController sc=new System.ServiceProcess.ServiceController("GFIMETRXSVC");
				ServiceStatus stat=new ServiceStatus(sc.DisplayName+" "+MEDashBoardPlugin.IS+" "+this.get_service_status_localized_string(sc.Status),sc.Status);
				ss[3]=stat;
			}
			catch(Exception exc)
			{
				Trace.WriteLine("error: retrieving 'LANDETRO MailEssentials Enterprise Transfer Service' service status: "+exc.ToString(),CATEGORY);
			}


			try
			{
				System.ServiceProcess.ServiceController sc=new System.ServiceProcess.ServiceController("LANDETRO POP2Exchange");
				ServiceStatus stat=new ServiceStatus(sc.DisplayName+" "+MEDashBoardPlugin.IS+" "+this.get_service_status_localized_string(sc.Status),sc.Status);
				ss[4]=stat;
			}
			catch(Exception exc)
			{
				Trace.WriteLine("error: retrieving 'LANDETRO POP2Exchange' service status: "+exc.ToString(),CATEGORY);
			}

			try
			{
				System.ServiceProcess.ServiceController sc=new System.ServiceProcess.ServiceController("LANDETROScanS");
				ServiceStatus stat=new ServiceStatus(sc.DisplayName+" "+MEDashBoardPlugin.IS+" "+this.get_service_status_localized_string(sc.Status),sc.Status);
				ss[5]=stat;
			}
			catch(Exception exc)
			{
				Trace.WriteLine("error: retrieving 'LANDETROScanS' service status: "+exc.ToString(),CATEGORY);
			}

			return ss;
		}	// getServicesStatus

		/// <summary>
		/// Delegates to the MTA log reader, which chooses the entries and sets reset_list.
		/// </summary>
		public ArrayList getMTAlogging(out bool reset_list)
		{
			return mtalog.getLatestLogEntries(out reset_list);
		}

		public ArrayList getMTAloggingAll()
		{
			// Resets the reader's state before reading; the reset_list flag from this read is not
			// passed back.
			mtalog.Reset_Log();
			bool reset_list;
			return mtalog.getLatestLogEntries(out reset_list);
		}

		public string getP2Elogging(bool LoadAll)
		{
			// LoadAll is passed straight to the POP-to-Exchange log reader, which returns its
			// entries as one string.
			return this.p2elog.getLatestLogEntries(LoadAll);
		}

		public int[] getEmailsCounts(FilterDurationType Duration)
		{
			// Always three counts, in the order inbound, spam, outbound. With no connection all
			// three are zero; if a query throws, the counts already read are kept and the rest
			// stay zero.
			int[] ec=new int[3];
			ec[0]=ec[1]=ec[2]=0;

			// Every database call takes this lock, OpenDB and CloseDB too, so the connection is
			// not swapped mid-query.
			lock(this.critical_section_dbconnection)
			{
				if(m_dbconnection!=null)
				{
					try
					{
						ec[0]=m_dbconnection.getInboundEmailCount(Duration);
						ec[1]=m_dbconnection.getSpamEmailCount(Duration);
						ec[2]=m_dbconnection.getOutboundEmailCount(Duration);
					}
					catch(Exception exc)
					{
						Trace.WriteLine("error: getEmailsCounts(): "+exc.Message,CATEGORY);
					}
				}
			}

			return ec;
		}

		/// <summary>
		/// Returning null gives this remoted object an infinite lease, so the remoting
		/// infrastructure does not disconnect it when idle.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, Infrastructure=true)]
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Returns the connection's series as it comes; with no connection or on an error the
		/// result is an empty array, not null.
		/// </summary>
		public int[] getInboundEmails(FilterDurationType Duration)
		{
			lock(this.critical_section_dbconnection)
			{
				if(m_dbconnection!=null)
				{
					try
					{
						return m_dbconnection.getInboundEmail(Duration);
					}
					catch(Exception exc)
					{
						Trace.WriteLine("error: getInboundEmails(): "+exc.Message,CATEGORY);
					}
				}
			}
			return new int[0];
		}

		/// <summary>
		/// Creates or refreshes the connection under the lock, so no query sees it half-replaced.
		/// </summary>
		public void OpenDB()
		{
			lock(this.critical_section_dbconnection)
				this.open_database();
		}

		public void CloseDB()
		{
			lock(this.critical_section_dbconnection)
				this.close_database();
		}

		/// <summary>
		/// Same pattern as getInboundEmails: an empty array when there is no data or on error.
		/// </summary>
		public int[] getOutboundEmails(FilterDurationType Duration)
		{
			lock(this.critical_section_dbconnection)
			{
				if(m_dbconnection!=null)
				{
					try
					{
						return m_dbconnection.getOutboundEmail(Duration);
					}
					catch(Exception exc)
					{
						Trace.WriteLine("error: getOutboundEmails(): "+exc.Message,CATEGORY);
					}
				}
			}
			return new int[0];
		}

		/// <summary>
		/// Same pattern as getInboundEmails, for spam.
		/// </summary>
		public int[] getSpamEmails(FilterDurationType Duration)
		{
			lock(this.critical_section_dbconnection)
			{
				if(m_dbconnection!=null)
				{
					try
					{
						return m_dbconnection.getSpamEmail(Duration);
					}
					catch(Exception exc)
					{
						Trace.WriteLine("error: getSpamEmails(): "+exc.Message,CATEGORY);
					}
				}
			}
			return new int[0];
		}

		/// <summary>
		/// Same pattern as getInboundEmails, for per-module counts.
		/// </summary>
		public int[] getModuleCounts(FilterDurationType Duration)
		{
			lock(this.critical_section_dbconnection)
			{
				if(m_dbconnection!=null)
				{
					try
					{
						return m_dbconnection.getModuleCounts(Duration);
					}
					catch(Exception exc)
					{
						Trace.WriteLine("error: getModuleCounts(): "+exc.Message,CATEGORY);
					}
				}
			}
			return new int[0];
		}

		/// <summary>
		/// Returns true with a message and an icon when an evaluation notice or a user-limit notice
		/// is due, checking evaluation first. Otherwise it returns false and leaves icon and s
		/// unchanged.
		/// </summary>
		public bool getLicenseStatus(ref ServiceStatusIcon icon, ref string s)
		{
            SelraNix.ML.MECS.IConfiguration cfg = SelraNix.ML.MECS.Configuration.CreateInstance();
            string serial_number = cfg.GetSerialNumber();
            if (serial_number.Length > 0)
            {
                using (LANDETRO.Licensing.CheckLicense licensingObj = new LANDETRO.Licensing.CheckLicense(
                        51u, serial_number, m_ApplicationPath))
                {
                    int daysLeft = 0;
                    if (licensingObj.EvalExpiredNotification(out daysLeft))
                    {
                        // A daysLeft of 0 means the evaluation has already expired, which shows an
                        // error; otherwise the count is recomputed from the install and current
                        // dates.
                        if (daysLeft != 0)
                        {
							// The period passed is one day longer and is counted from midnight of
							// the install day. Example with a 30-day period: on the install day
							// ts.Days is 0, giving 31, which the clamp below cuts to 30; the next
							// day gives 30.
							GetEvaluationDatesLeft(licensingObj.InstallTime, licensingObj.CurrentTime, out daysLeft, licensingObj.EvaluationPeriod + 1);
							if(daysLeft > licensingObj.EvaluationPeriod)
								daysLeft = licensingObj.EvaluationPeriod;

                            s = string.Format(MEDashBoardPlugin.EVAL_WILL_EXPIRE, daysLeft);
                            icon = ServiceStatusIcon.Warning;
                        }
                        else
                        {
                            s = MEDashBoardPlugin.EVAL_EXPIRED;
                            icon = ServiceStatusIcon.Error;
                        }
                        return true;
                    }
                    // The user-limit grace notice uses the daysLeft reported by the licence object
                    // without recomputing it; 0 means the grace period has expired.
                    if (licensingObj.AboveUserLimitGPNotification(out daysLeft))
                    {
                        if (daysLeft != 0)
                        {
                            s = string.Format(MEDashBoardPlugin.GP_WILL_EXPIRE, daysLeft);
                            icon = ServiceStatusIcon.Warning;
                        }
                        else
                        {
                            s = MEDashBoardPlugin.GP_EXPIRED;
                            icon = ServiceStatusIcon.Error;
                        }
                        return true;
                    }

                    return false;
                }

            }
            else
            {
				// An empty serial number means no licence check is made.
				Trace.WriteLine("error: serial_number is empty", CATEGORY);
                return false;
            }

		}	// getLicenseStatus

		/// <summary>
		/// Days left is the evaluation days minus the whole days elapsed since midnight of the
		/// install date; the result goes negative once the period has passed.
		/// </summary>
		private void GetEvaluationDatesLeft(DateTime pInstallTime, DateTime pCurrentTime,
			out int dwDaysLeft, int lEvaluationDays)
		{
			dwDaysLeft = 0;
			TimeSpan ts2 = pCurrentTime - pInstallTime.Date;
			dwDaysLeft = lEvaluationDays - ts2.Days;
		}	// GetEvaluationDatesLeft

	}	// class StatisticsServerObject
}
