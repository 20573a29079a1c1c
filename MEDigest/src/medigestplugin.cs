/*
 * Runs a service plugin that, once a minute, checks the configured schedules and sends digests
 * whose XML is built by native code in reports.dll. Init extends PATH so the native library can
 * load. Start launches a foreground thread that creates the configuration object and a one-minute
 * timer, and Stop signals that thread to dispose the timer. Each tick goes through
 * CheckDigestSchedule, which uses GetStartDate to decide whether the admin or user digest is due
 * in the current minute; DoAdminDigest or DoUserDigest then fetch the XML, wrap it with
 * PreprocessXML and submit notifications through the buffers of one MEDigestContext shared by all
 * ticks. XmlData separately loads digest XML files and walks their RECIPIENT elements.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using ML.Svc;
using SelraNix.ML.MECS;
using SelraNix.ML.NS;


namespace MEDigest
{
	/// <summary>
	/// Summary description for XmlData.
	/// </summary>
	[Serializable()]
	class XmlData
	{
		private const string CATEGORY = "MEDigest";

		/// <summary>
		/// This format string wraps one RECIPIENT element's outer XML in a DIGEST root, so each
		/// returned string is a standalone document.
		/// </summary>
		private const string ROOTXML = "<DIGEST>{0}</DIGEST>";
		/// <summary>
		/// The path is evaluated from the document node, so it matches RECIPIENT elements that are
		/// direct children of a DIGEST root.
		/// </summary>
		private const string XPATH_RECIPIENT = "DIGEST/RECIPIENT";

		private const string FILE_EXT = ".xml";

		private XmlDocument m_xmldoc;

		/// <summary>
		/// This field holds the RECIPIENT list from the last GetFirstUserData call, and m_iUser is
		/// the cursor into it. GetNextUserData needs GetFirstUserData to run first; otherwise
		/// m_nodeUsers is null, the exception is caught and an empty string is returned.
		/// </summary>
		private XmlNodeList m_nodeUsers;
		private int			m_iUser;

		// Private variables
		private string m_sFilePath = null;
		private string m_sFileAdmin = null;
		private string m_sFileUser = null;
		
		/// <summary>
		/// Each part is trimmed, and a null argument throws here. File paths are later built by
		/// plain concatenation, so sFilePath must end with its directory separator.
		/// </summary>
		public XmlData(
			string sFilePath, 
			string sFileAdmin, 
			string sFileUser)
		{
			m_sFilePath		= sFilePath.Trim();
			m_sFileAdmin	= sFileAdmin.Trim();
			m_sFileUser		= sFileUser.Trim();

			m_xmldoc = new XmlDocument();
		}

		public string GetAdministratorData()
		{
			try
			{
				// This load uses the same XmlDocument as the user file, so admin and user reads
				// replace each other's loaded content.
				m_xmldoc.Load(m_sFilePath + m_sFileAdmin + FILE_EXT);

				Trace.WriteLine("Administrator file opened successfully.", CATEGORY);
				XmlNode node = m_xmldoc.SelectSingleNode(XPATH_RECIPIENT);

				// Only the first RECIPIENT is used for the administrator. A null result means
				// either a load failure or that no such node exists.
				if (node != null)
					return string.Format(ROOTXML, node.OuterXml);

				Trace.WriteLine("No administrator node found in administrator file!", CATEGORY);
				return null;
			}
			catch (Exception e)
			{
				LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
				return null;
			}
		}

		/// <summary>
		/// The result is null when the file fails to load or has no RECIPIENT nodes, and an empty
		/// string when reading the first node fails. The caller must tell these two cases apart.
		/// </summary>
		public string GetFirstUserData(out string sAddress)
		{
			sAddress = null;

			try
			{
				m_xmldoc.Load(m_sFilePath + m_sFileUser + FILE_EXT);
				Trace.WriteLine("User file opened successfully.", CATEGORY);

				m_nodeUsers = m_xmldoc.SelectNodes(XPATH_RECIPIENT);
			}
			catch(Exception e)
			{
				LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
				return null;
			}

			try
			{
				Trace.WriteLine("Getting first user data...", CATEGORY);

				if (m_nodeUsers.Count > 0)
				{
					m_iUser = 0;
					XmlNode node = m_nodeUsers[m_iUser];

					// A RECIPIENT without an address attribute throws here, and the catch turns
					// that into an empty string rather than null.
					sAddress = node.Attributes["address"].Value;

					Trace.WriteLine("First user data obtained...", CATEGORY);
					return string.Format(ROOTXML, node.OuterXml);
				}
				
				Trace.WriteLine("No user nodes found in user file!", CATEGORY);
				return null;
			}
			catch(Exception e)
			{
				LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
				return "";
			}
		}

		public string GetNextUserData(out string sAddress)
		{
			sAddress = null;

			try
			{
				// The cursor advances before the bounds check. With three users, calls after the
				// first return indexes 1 and 2, then null.
				m_iUser++;

				if (m_iUser < m_nodeUsers.Count)
				{
					XmlNode node= m_nodeUsers[m_iUser];

					sAddress = node.Attributes["address"].Value;

					return string.Format(ROOTXML, node.OuterXml);
				}
				else 
					return null;
			}
			catch(Exception e)
			{
				LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
				return "";
			}

		}

	} // Class XmlData


	[Serializable()]
	class DigestPlugin : ML.Svc.IServicePlugin
	{
		#region TESTING VARIABLES
		private int testingCounter_admin = 5;
		private int testingCounter_users = 5;
		#endregion
		
		/// <summary>
		/// The timer period is one minute in milliseconds. It pairs with GetStartDate's check that
		/// the minute is zero, so each schedule fires on a single tick of its hour.
		/// </summary>
		private const int TIME_INTERVAL = 60000;

		private const string CATEGORY = "MEDigest";

		private const string FILE_ADMIN = "admin_digest";
		private const string FILE_USER = "user_digest";

		// Private variables
		private ML.Svc.IServiceHost m_svcHost = null;
	
		private IConfiguration m_config = null;

		private AutoResetEvent m_autoEvent = null;

		/// <summary>
		/// CheckDigestSchedule sets this flag under the instance monitor so that overlapping timer
		/// ticks skip their run; its finally block clears it.
		/// </summary>
		bool		m_bInProgress = false;
		string		m_sTempPath   = null;


		public DigestPlugin()
		{
		}

		#region ML.Svc.IServicePlugin Members

		string ML.Svc.IServicePlugin.GetPluginName()
		{
			return "MEDigest.DigestPlugin";
		}

		bool ML.Svc.IServicePlugin.Init(ML.Svc.IServiceHost host)
		{
			m_svcHost = host;

			Trace.WriteLine("ME14 Digest module initializing ...", CATEGORY);

			AppSettingsReader appReader = new AppSettingsReader();

			// AppSettingsReader.GetValue throws if either key is missing from the application
			// configuration, and that exception leaves Init.
			m_sTempPath		= appReader.GetValue("TempPath", Type.GetType("System.String")).ToString();
			string sNewPath	= appReader.GetValue("ProductPath", Type.GetType("System.String")).ToString();

			string libPath = Environment.GetEnvironmentVariable("PATH");
			// The Reporter folder under ProductPath is appended to this process's PATH, so the
			// Windows loader can find reports.dll when the first DigestInterop call binds it.
			Environment.SetEnvironmentVariable("PATH", libPath + ";" + sNewPath + @"\Reporter" );

			Trace.WriteLine("ME14 Digest module initialized", CATEGORY);

			return true;
		}

		bool ML.Svc.IServicePlugin.Start()
		{
			try
			{
				Trace.WriteLine("ME14 Digest starting up ...", CATEGORY);

				Thread run = new Thread(new ThreadStart(StartPlugin));
				run.Name = "MEDigestGen";
				// As a foreground thread, it keeps the process alive until Stop releases its wait.
				run.IsBackground = false;
				// Created before the worker starts, so Stop has a handle to signal.
				m_autoEvent	 = new AutoResetEvent(false);
				run.Start();

				return true;
			}
			catch(Exception e)
			{
				Trace.WriteLine("Error: " + e.Message, CATEGORY);
				return false;
			}
		}

		/// <summary>
		/// Releases StartPlugin from its wait so it can dispose the timer. m_autoEvent is created
		/// by Start, before the worker thread runs.
		/// </summary>
		void ML.Svc.IServicePlugin.Stop()
		{
			Trace.WriteLine("ME14 Digest unloading ...", CATEGORY);
			m_autoEvent.Set();
			m_autoEvent.Close();
		}

		#endregion

		private void StartPlugin()
		{
			try
			{
				Trace.WriteLine(
								String.Format("Lifetime Services information: LeaseTime {0}; LeaseManagerPollTime {1}; RenewOnCallTime {2}; SponsorshipTimeout {3}",
									LifetimeServices.LeaseTime,
									LifetimeServices.LeaseManagerPollTime,
									LifetimeServices.RenewOnCallTime,
									LifetimeServices.SponsorshipTimeout),
									CATEGORY);


				// This raises the default remoting lease time to 15 minutes; the values logged
				// just above show the previous settings.
				LifetimeServices.LeaseTime = new TimeSpan(0,15,0);




				// The configuration object is assigned before the timer exists, so every callback
				// sees it set.
				m_config	 = SelraNix.ML.MECS.Configuration.CreateInstance();

				// Create the shared Context object for the ThreadPool
				MEDigestContext medigestContext = new MEDigestContext();

				// Create a delegate that invokes CheckDigestSchedule.
				TimerCallback timerDelegate = new TimerCallback(CheckDigestSchedule);

				// Create a timer that signals the delegate to invoke 
				// CheckDigestSchedule immediately, and every minute
				// thereafter.
				Trace.WriteLine("Creating the scheduled timer...", CATEGORY);
				// A due time of 0 runs the first check at once, then every TIME_INTERVAL
				// milliseconds on thread-pool threads. The same MEDigestContext is the state for
				// every tick, and the local reference keeps the timer reachable until Dispose.
				Timer scheduleTimer = new Timer(
					            timerDelegate, 
					            medigestContext, 
					            0, 
					            TIME_INTERVAL);

				// Wait for the stop signal.
				m_autoEvent.WaitOne(Timeout.Infinite, false);



				scheduleTimer.Dispose();

				Trace.WriteLine("ScheduleTimer disposed...", CATEGORY);
			}
		


			catch (Exception e)
			{
				Trace.WriteLine(e.Message, CATEGORY);
			}
	
	
		} // StartPlugin



		/// <summary>
		/// Rewinds the source, empties the destination and writes the source text between DIGEST
		/// tags. It returns the number of characters copied, not counting the tags: a
		/// 5000-character source is read as 1024, 1024, 1024, 1024 and 904 characters, so it
		/// returns 5000. The reader and writer are not disposed, because disposing them would close
		/// the shared streams.
		/// </summary>
		private static int PreprocessXML(Stream xmlStream, Stream dstStream)
		{
			StringBuilder sb = new StringBuilder();

			xmlStream.Position = 0;
			dstStream.SetLength(0);
			dstStream.Position = 0;

			StreamReader reader = new StreamReader(xmlStream);
			StreamWriter writer = new StreamWriter(dstStream);

			writer.Write("<DIGEST>");

			char[] buf = new char[1024];
			int iLen = 0;
			int charsCopied = 0;
			while ((iLen = reader.Read(buf, 0, 1024)) > 0)
			{
				sb.Length = 0;
				for (int ndx = 0; ndx < iLen; ndx++)
				{
					int c = buf[ndx];
					if (c > 31 && c < 127)
						sb.Append((char)c);
				}
			
				writer.Write(buf, 0, iLen);	
				
				charsCopied += iLen;
			}

			writer.Write("</DIGEST>");
			// Flush pushes the buffered text into dstBuf; without it, the later ReadToEnd would
			// see only part of the document.
			writer.Flush();

			return charsCopied;
		}

		/// <summary>
		/// Builds the native context from the admin flags and asks reports.dll for the XML. A zero
		/// return means success: the XML is copied into srcBuf, wrapped into dstBuf and sent with
		/// the administrator as both sender and recipient. Any other return is only logged and
		/// frees nothing.
		/// </summary>
		private void DoAdminDigest(MEDigestContext medigestContext, DateTime startDate, DateTime endDate)
		{
			Trace.WriteLine("===== Start Admin Digest =====", CATEGORY);

			DigestInterop.DigestContextStructure digestContext = new DigestInterop.DigestContextStructure();
			DigestInterop.AdminData adminData				   = new DigestInterop.AdminData();

			digestContext.dStartDate = startDate.ToOADate();
			digestContext.dEndDate   = endDate.ToOADate();

			bool bTotals			 = (m_config.GetAdminDigestProperty(AdminDigest.SendTotal) == 1);
			digestContext.bTotals    = bTotals;

			bool bSpamDistribution = (m_config.GetAdminDigestProperty(AdminDigest.SendSpamTableB) == 1);
			digestContext.bSpamDistribution = bSpamDistribution;

			Trace.WriteLine(String.Format("Creating Admin Digest XML Data [Totals:{0};SpamDist:{1}]", bTotals, bSpamDistribution), CATEGORY);

			if (DigestInterop.GetAdminDigestXML(ref digestContext, ref adminData) == 0)
			{
				// srcBuf is reused across calls, so it is truncated and rewound before the new XML
				// is written.
				medigestContext.srcBuf.SetLength(0);
				medigestContext.srcBuf.Position = 0;

				try
				{
					Trace.WriteLine("Retrieving admin digest xml data from memory buffer", CATEGORY);

					medigestContext.srcWriter.Write(System.Runtime.InteropServices.Marshal.PtrToStringAnsi(adminData.xmlData));
					// srcWriter buffers internally, so PreprocessXML would see stale or partial
					// content without this Flush.
					medigestContext.srcWriter.Flush();

					PreprocessXML(medigestContext.srcBuf, medigestContext.dstBuf);

					Trace.WriteLine("Creating notification object ...", CATEGORY);

					StringBuilder sb = new StringBuilder();

					NotificationObject notification = new NotificationObject("http://templates.landetro.com/selranix/digest");

					try
					{
						Trace.WriteLine("ProcessItem: notification created...", CATEGORY);

						MessageEnvelope message = new MessageEnvelope();

						string sAdministrator = m_config.GetAdministrator();

						Trace.WriteLine(String.Format("Sending administration digest to {0}", sAdministrator), CATEGORY);

						message.Sender = sAdministrator;
						message.AddRecipient(sAdministrator);

						// dstBuf is rewound so that the shared dstReader reads the wrapped
						// document from its start.
						medigestContext.dstBuf.Position = 0;
						sb.Length = 0;
						sb.Append(medigestContext.dstReader.ReadToEnd());

						notification.ResolveTemplates( sb.ToString() );
        
						notification.Submit (message);

						Trace.WriteLine("ProcessItem: manager notification sent", CATEGORY);
					}
					finally
					{
						if (notification != null)
							notification.Dispose();
					}
				}
				catch(Exception e)
				{
					Trace.WriteLine(String.Format("Error: {0}", e.Message), CATEGORY);
					
				}
				finally
				{
					Trace.WriteLine("Freeing admin digest data ...", CATEGORY);
					// This runs whether or not sending succeeded, so each successful
					// GetAdminDigestXML is matched by exactly one free.
					DigestInterop.FreeAdminDigestData(ref adminData);
				}
			}
			else
			{
				Trace.WriteLine("Error: Failed to create administration digest ...", CATEGORY);
			}

			Trace.WriteLine("===== End Admin digest =====", CATEGORY);
		}

		/// <summary>
		/// Joins the configured users with semicolons and lets GetUserList turn them, together with
		/// the IncludeUsers flag, into a semicolon-separated email list. For each non-blank address
		/// it requests that user's digest XML and sends it, with the administrator as sender.
		/// </summary>
		private void DoUserDigest(MEDigestContext medigestContext, DateTime startDate, DateTime endDate)
		{
			int rc = 0;

			DigestInterop.DigestContextStructure digestContext = new DigestInterop.DigestContextStructure();
			DigestInterop.UserData userData					   = new DigestInterop.UserData();

			digestContext.dStartDate = startDate.ToOADate();
			digestContext.dEndDate   = endDate.ToOADate();			

			Trace.WriteLine("===== Executing digest for users =====", CATEGORY);

			bool bTotals				= (m_config.GetUserDigestProperty(UserDigest.SendTotal) == 1);
			digestContext.bTotals		= bTotals;

			bool bSpamDistribution		= (m_config.GetUserDigestProperty(UserDigest.SendSpamTableB) == 1);
			digestContext.bSpamDistribution = bSpamDistribution;

			bool bIncludeUsers			= (m_config.GetUserDigestProperty(UserDigest.IncludeUsers) == 1);
			// The context flag is always true and bSpamList is always false here; the configured
			// IncludeUsers value reaches native code only through GetUserList.
			digestContext.bIncludeUsers = true;
			digestContext.bSpamList		= false;

			ArrayList userList			= m_config.GetUsersList();
			string sUserList			= "";

			// With no configured users and IncludeUsers set, there is nobody to send to, so the
			// method returns. With IncludeUsers clear, an empty string is passed on.
			if (userList.Count == 0)
			{
				if (bIncludeUsers)
				{
					Trace.WriteLine("Warning: No users are included.", CATEGORY);
					return;
				}
			}
			else
			{
				// The separator goes only between entries, so ["a@x", "b@y"] becomes "a@x;b@y".
				bool bFirst = true;
				foreach (string user in userList)
				{
					if (bFirst)
						bFirst = false;
					else
						sUserList += ";";

					sUserList += user;
				}
			}

			try
			{
				IntPtr userListPtr = DigestInterop.GetUserList(bIncludeUsers, sUserList);

				if (userListPtr != IntPtr.Zero)
				{
					string sEmailList = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(userListPtr);

					if (sEmailList.Length > 0)
					{
						Trace.WriteLine(String.Format("Email list retrieved: {0}", sEmailList), CATEGORY);

						// Splitting "a;;b;" yields empty entries, and the loop skips them after
						// trimming.
						string [] recipients = sEmailList.Split(';');

						string sAdministrator	= m_config.GetAdministrator();

						Trace.WriteLine("Starting send-out of recipient digest", CATEGORY);

						StringBuilder sb = new StringBuilder();

						foreach (string recipient in recipients)
						{
							if (recipient == null)
								continue;

							if (recipient.Trim().Length == 0)
								continue;
									
							Trace.WriteLine(String.Format("Retrieving user digest for user {0} ...", recipient.Trim()), CATEGORY);
							
							// One UserData value is reused for every recipient; each
							// GetUserDigestXML call overwrites xmlData, which is freed before the
							// next iteration.
							userData.userAddress = recipient.Trim();

							if (DigestInterop.GetUserDigestXML(ref digestContext, ref userData) == 0)
							{
								Trace.WriteLine(String.Format("User digest for user {0} retrieved successfully ... ", recipient.Trim()), CATEGORY);

								try
								{
									medigestContext.srcBuf.SetLength(0);
									medigestContext.srcBuf.Position = 0;

									medigestContext.srcWriter.Write(System.Runtime.InteropServices.Marshal.PtrToStringAnsi(userData.xmlData));
									medigestContext.srcWriter.Flush();
	
									PreprocessXML(medigestContext.srcBuf, medigestContext.dstBuf);

									Trace.WriteLine("Creating notification object ...", CATEGORY);

									NotificationObject notification = new NotificationObject("http://templates.landetro.com/selranix/digest");

									try
									{
										Trace.WriteLine("ProcessItem: notification created...", CATEGORY);
        
										MessageEnvelope message			= new MessageEnvelope();
                
										Trace.WriteLine(String.Format("Sending recipient digest to {0}", recipient), CATEGORY);
        
										message.Sender					= sAdministrator;
										message.AddRecipient		    (recipient);

										medigestContext.dstBuf.Position = 0;

										sb.Length = 0;
										sb.Append(medigestContext.dstReader.ReadToEnd());

										notification.ResolveTemplates( sb.ToString() );
										notification.Submit (message);

										Trace.WriteLine("ProcessItem: manager notification sent", CATEGORY);
									}
									finally
									{
										if (notification != null)
											notification.Dispose();
									}
								}
								catch(Exception e)
								{
                                    LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
								}
								finally
								{
									Trace.WriteLine("Freeing user digest data ...", CATEGORY);
									// The free runs only after a successful retrieval; when
									// GetUserDigestXML returns non-zero, nothing is freed for that
									// recipient.
									DigestInterop.FreeUserDigestData(ref userData);
								}
							}

							// These sleep statements were required otherwise notification objects can
							// go subscribed on inappropriate notification service queues
							Thread.Sleep(200);
						}
						
						Trace.WriteLine("Send-out of recipient digest finished ...", CATEGORY);
					}
					else
					{
						Trace.WriteLine("Warning: Email address list empty", CATEGORY);
					}

					// This runs on both the empty-list and non-empty-list branches, once the
					// send-out loop has finished.
					DigestInterop.FreeUserList(userListPtr);
				}
				else
				{
					Trace.WriteLine("GetUserList returned null", CATEGORY);
				}
			}
			catch(Exception e)
			{
                LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);

				// rc becomes non-zero only through this catch, which produces the error line
				// below.
				rc = -1;
			}

			if (rc != 0)
			{
				Trace.WriteLine("Error: CreateDigestData(user) returned " + rc, CATEGORY);
			}

			Trace.WriteLine("===== User digest ready =====", CATEGORY);
		}

		/// <summary>
		/// Timer callback that runs once a minute. It holds the instance monitor only while it
		/// checks and sets m_bInProgress, so a tick that comes while a run is in progress skips. The
		/// admin and user parts each check their own schedule, and an admin failure does not stop
		/// the user part.
		/// </summary>
		private void CheckDigestSchedule(Object stateInfo) 
		{
			MEDigestContext medigestContext = (MEDigestContext)stateInfo;

			// Lock the object in case previous thread holds it
			Monitor.Enter(this);

			if (m_bInProgress)
			{
				Monitor.Exit(this);
				Trace.WriteLine("Previous schedule is still in progress. Discarding this schedule...", CATEGORY);
				return;
			}

			m_bInProgress = true;
			Monitor.Exit(this);

			try
			{
				DateTime						endDate, startDate;

				// endDate is sampled once, so the admin and user windows share the same end.
				// startDate is only a placeholder until GetStartDate overwrites it.
				endDate							= DateTime.Now;
				startDate						= DateTime.Now;

				// Following code is for administrator
				try
				{
					bool bIsScheduled = (m_config.GetAdminDigestProperty(AdminDigest.Enable) == 1);

					if(bIsScheduled)
					{
						if(GetStartDate(true, endDate, ref startDate))
						{
							DoAdminDigest(medigestContext, startDate, endDate);
						}
					}
				}
				catch (Exception e)
				{
                    LANDETRO.Common.DebugHelper.LogError(e, CATEGORY);
				}

				// Following code is for users
				if(m_config.GetUserDigestProperty(UserDigest.Enable) == 1)
				{
					if(GetStartDate(false, endDate, ref startDate))
					{
						DoUserDigest(medigestContext, startDate, endDate);
					}
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(e.Message, CATEGORY);
			}
			finally
			{
				m_bInProgress = false;
			}
		}
		
		/// <summary>
		/// Reads the schedule type, hour and day for the admin or user digest. It returns true only
		/// when the current time falls in minute 0 of hour beginAt on a matching day, and it sets
		/// startDate back by one period. For example, with a daily schedule and beginAt 8, a tick
		/// at 08:00:30 returns true and sets startDate to 08:00:30 the day before, while a tick at
		/// 08:01:10 returns false. Unlisted types return false and leave startDate unchanged.
		/// </summary>
		private bool GetStartDate(bool bIsAdmin, DateTime endDate, ref DateTime startDate)
		{
			byte type, beginAt, date;

			if (bIsAdmin)
			{
				type	= m_config.GetAdminDigestProperty(AdminDigest.Schedule);
				beginAt = m_config.GetAdminDigestProperty(AdminDigest.BeginAt);
				date	= m_config.GetAdminDigestProperty(AdminDigest.Date);
			}
			else
			{
				type	= m_config.GetUserDigestProperty(UserDigest.Schedule);
				beginAt = m_config.GetUserDigestProperty(UserDigest.BeginAt);
				date	= m_config.GetUserDigestProperty(UserDigest.Date);
			}

			switch(type)
			{
				// Daily
				case 1:
				{
					if (endDate.Hour == beginAt && endDate.Minute < 1)
					{
						Trace.WriteLine("Daily schedule triggered...", CATEGORY);
						startDate = endDate.AddDays(-1);
						return true;
					}
				}
					break;
	
				// Weekly
				case 2:
				{
					// Converting DayOfWeek gives Sunday as 0 through Saturday as 6, so date must
					// use that numbering.
					if (Convert.ToByte(endDate.DayOfWeek) == date && endDate.Hour == beginAt && endDate.Minute < 1)
					{
						Trace.WriteLine("Weekly schedule triggered...", CATEGORY);
						startDate = endDate.AddDays(-7);
						return true;
					}
				}
					break;
					
				// Monthly
				case 3:
				{
					// date is compared with the day of the month, 1 to 31, so a value above a
					// month's length never matches in that month.
					if (endDate.Day == date && endDate.Hour == beginAt && endDate.Minute < 1)
					{
						Trace.WriteLine("Monthly schedule triggered...", CATEGORY);
						startDate = endDate.AddMonths(-1);
						return true;
					}
				}
					break;
					
				// Testing purposes
				case 10:
				{
					// Type 10 ignores the hour and day and fires on every tick, covering the last
					// four months.
					Trace.WriteLine("Immediate (testing) schedule triggered...", CATEGORY);
					startDate = endDate.AddMonths(-4);	// Assume 4 months, just to be sure we get our desired data for testing
					return true;
				}
			}

			return false;
		}
		
	} // Class DigestPlugin

	/// <summary>
	/// One instance is created in StartPlugin and passed as the timer state to every tick.
	/// srcWriter writes into srcBuf and dstReader reads from dstBuf, and all four objects are
	/// reused across runs, which depends on m_bInProgress allowing only one run at a time.
	/// </summary>
	class MEDigestContext
	{
		public MemoryStream srcBuf	= null;
		public StreamWriter srcWriter = null;

		public MemoryStream dstBuf = null;
		public StreamReader dstReader = null;

		public MEDigestContext()
		{
			// The initial capacity is 1 MB; MemoryStream grows beyond it when a digest is larger.
			srcBuf = new MemoryStream(1024 * 1024);
			dstBuf = new MemoryStream();

			srcWriter = new StreamWriter(srcBuf);
			dstReader = new StreamReader(dstBuf);
		}
	}
}
