/*
 * Reads mail log statistics from a SQL Server database whose server, database, user and password
 * come from configuration entry 1, with the password passed through SimpleDecrypt first. The
 * constructor opens one SqlConnection that every query reuses until Close or the finalizer shuts
 * it. Each query method turns a FilterDurationType into a start time (midnight today, the latest
 * Sunday, or the first of the month), then runs its SQL under a lock shared by all instances, so
 * only one command runs at a time across every connection. Count methods return totals; array
 * methods return per-hour, per-weekday or per-day buckets.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace SelraNix.ML.MEDashBoardPlugin
{
	internal class MSSqlConnection : IMEDBConnection
	{
		/// <summary>
		/// Opened in the constructor; each method creates its own SqlCommand but runs it on this
		/// connection.
		/// </summary>
		private SqlConnection connection;
		/// <summary>
		/// Set by Close so the finalizer does not close the connection a second time.
		/// </summary>
		private bool closed;
		/// <summary>
		/// Static, so the lock serialises queries across all MSSqlConnection instances, not just
		/// within one connection.
		/// </summary>
		private static object m_LockObject = new object();
		/// <summary>
		/// The out parameters hand the resolved connection details back to the caller; if Open
		/// fails the constructor throws and no object is returned.
		/// </summary>
		public MSSqlConnection(SelraNix.ML.MECS.IConfiguration cfg, out string server, out string database, out string username, out string password)
		{
			// Get the database connection info
			server = cfg.GetDLEDBServer(1);
			database = cfg.GetDLEDBDatabase(1);
			username = cfg.GetDLEDBUser(1);
			// The stored value is decrypted here, and the plain result is what the caller receives
			// through the password parameter.
			password = SimpleEncryption.SimpleDecrypt(cfg.GetDLEDBPass(1));

			// Open the connection
			SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
			sb.DataSource = server;
			// Uses SQL Server authentication with the configured user and password instead of
			// Windows credentials.
			sb.IntegratedSecurity = false;
			sb.InitialCatalog = database;
			sb.UserID = username;
			sb.Password = password;
			connection = new SqlConnection();
			connection.ConnectionString = sb.ConnectionString;
			connection.Open();
			
		}

		/// <summary>
		/// Finalizer fallback: closes the connection only when Close was never called.
		/// </summary>
		~MSSqlConnection() 
		{
			if(!closed)
				Close();
		}

		/// <summary>
		/// Closes the SqlConnection and sets the flag.
		/// </summary>
		public void Close()
		{
			// Set flag so destructor does not try closing again
			closed = true;
			// The flag is set before closing, so even if this call throws the finalizer will not
			// try again.
			connection.Close();
		}
			
		/// <summary>
		/// Inbound total is the log_in rows plus the filtered log_as rows since the window start,
		/// summed.
		/// </summary>
		public int getInboundEmailCount(FilterDurationType duration)
		{
			// Get start time
			DateTime fromTime;
			// Week subtracts DayOfWeek (Sunday is 0) from today, so on a Wednesday (3) it goes
			// back three days to Sunday midnight; Month subtracts Day-1, so on the 17th it goes
			// back 16 days to the 1st.
			switch(duration)
			{
				case FilterDurationType.Today:
					fromTime = DateTime.Today;
					break;
				case FilterDurationType.Week:
					int nDayNum = (int) DateTime.Today.DayOfWeek; //0 to 6
					fromTime = DateTime.Today.AddDays(-nDayNum);
					break;
				case FilterDurationType.Month:
					fromTime = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
					break;
				default:
					// Should not get here
					fromTime = DateTime.Today;
					break;
			}			

			// Get count
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			// The same @fromTime parameter serves both statements run below.
			command.Parameters.AddWithValue("@fromTime", fromTime);
			lock(m_LockObject)
			{
				command.CommandText = "SELECT COUNT(*) FROM log_in WHERE date>=@fromTime";
				int inCount = (int) command.ExecuteScalar();
				// log_as rows count only when module_id is not 9 and bit 9 (value 512) of
				// action_id is clear; e.g. 1536/512 is 3, 3%2 is 1, so excluded, while 1024/512 is
				// 2, 2%2 is 0, so included.
				command.CommandText = "SELECT COUNT(*) FROM log_as WHERE date>=@fromTime AND module_id!=9  AND ((action_id / 512)%2)=0";
				int asCount = (int) command.ExecuteScalar();
				return inCount + asCount;
			}
		}

		/// <summary>
		/// Counts log_as rows except module 9, without the action_id bit filter that the inbound
		/// count applies.
		/// </summary>
		public int getSpamEmailCount(FilterDurationType duration)
		{
			// Get start time
			DateTime fromTime;
			switch(duration)
			{
				case FilterDurationType.Today:
					fromTime = DateTime.Today;
					break;
				case FilterDurationType.Week:
					int nDayNum = (int) DateTime.Today.DayOfWeek; //0 to 6
					fromTime = DateTime.Today.AddDays(-nDayNum);
					break;
				case FilterDurationType.Month:
					fromTime = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
					break;
				default:
					// Should not get here
					fromTime = DateTime.Today;
					break;
			}			

			// Get count
			int asCount = 0;
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandText = "SELECT COUNT(*) FROM log_as WHERE date>=@fromTime AND module_id!=9";
			command.Parameters.AddWithValue("@fromTime", fromTime);
			lock(m_LockObject)
			{
				asCount = (int) command.ExecuteScalar();
			}
			return asCount;
		}

		/// <summary>
		/// Counts log_out rows since the window start, with one query under the shared lock.
		/// </summary>
		public int getOutboundEmailCount(FilterDurationType duration)
		{
			// Get start time
			DateTime fromTime;
			switch(duration)
			{
				case FilterDurationType.Today:
					fromTime = DateTime.Today;
					break;
				case FilterDurationType.Week:
					int nDayNum = (int) DateTime.Today.DayOfWeek; //0 to 6
					fromTime = DateTime.Today.AddDays(-nDayNum);
					break;
				case FilterDurationType.Month:
					fromTime = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
					break;
				default:
					// Should not get here
					fromTime = DateTime.Today;
					break;
			}			

			// Get count
			int outCount = 0;
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandText = "SELECT COUNT(*) FROM log_out WHERE date>=@fromTime";
			command.Parameters.AddWithValue("@fromTime", fromTime);
			lock(m_LockObject)
			{
				outCount = (int) command.ExecuteScalar();
			}
			return outCount;
		}

		/// <summary>
		/// Returns a histogram instead of a total: matching timestamps are read into a list, then
		/// bucketed by the requested duration.
		/// </summary>
		public int[] getInboundEmail(FilterDurationType duration)
		{
			// Get start time
			DateTime fromTime = DateTime.Today;
			// Today, and any unrecognised value, start at midnight through the default branch.
			switch(duration)
			{
				case FilterDurationType.Week:
					int nDayNum = (int) DateTime.Today.DayOfWeek; //0 to 6
					fromTime = DateTime.Today.AddDays(-nDayNum);
					break;
				case FilterDurationType.Month:
					fromTime = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
					break;
				default:
					// Get start time for today
					fromTime = DateTime.Today;
					break;
			}			
			
			// Get dates
			ArrayList dates = new ArrayList();
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandText = "SELECT date FROM log_in WHERE date>=@fromTime ORDER BY date";
			command.Parameters.AddWithValue("@fromTime", fromTime);
			lock(m_LockObject)
			{
				// This reader is closed before the second ExecuteReader because the connection
				// string does not enable multiple active result sets, so one open reader blocks
				// another command.
				SqlDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					dates.Add(reader.GetDateTime(0));
				}
				reader.Close();
				
				// Same filter as getInboundEmailCount, so summing the histogram gives that count
				// for the same window.
				command.CommandText = "SELECT date FROM log_as WHERE date>=@fromTime AND module_id!=9  AND ((action_id / 512)%2)=0";
				reader = command.ExecuteReader();
				while(reader.Read())
				{
					dates.Add(reader.GetDateTime(0));
				}
				reader.Close();
			}

			// Process dates
			int[] counts = null;
			// Today uses 24 hour slots, Week 7 slots indexed Sunday=0, Month 31 day slots; e.g. a
			// row dated the 5th at 14:20 lands in counts[14] for Today or counts[4] for Month.
			switch(duration)
			{
				case FilterDurationType.Today:
					counts = new int[24];
					for(int hour=0; hour<counts.Length; hour++)
					{
						counts[hour] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[date.Hour]++;
					}
					break;
				case FilterDurationType.Week:
					counts = new int[7];
					for(int day=0; day<counts.Length; day++)
					{
						counts[day] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[(int) date.DayOfWeek]++;
					}
					break;
				case FilterDurationType.Month:
					// Thirty-one slots cover the longest month; days past the current month's
					// length stay 0.
					counts = new int[31];
					for(int d=0; d<counts.Length; d++)
					{
						counts[d] = 0;
					}
					foreach(DateTime date in dates)
					{
						// Day is 1-based, hence the minus one to reach a 0-based index.
						counts[date.Day-1]++;
					}
					break;
				// For an unrecognised duration the method returns null, so callers must allow for
				// a null array.
				default:
					// Should not get here
					break;
			}
			return counts;
		}

		/// <summary>
		/// Same bucketing as getInboundEmail, but from log_out alone with a single reader.
		/// </summary>
		public int[] getOutboundEmail(FilterDurationType duration)
		{
			// Get start time
			DateTime fromTime = DateTime.Today;
			switch(duration)
			{
				case FilterDurationType.Week:
					int nDayNum = (int) DateTime.Today.DayOfWeek; //0 to 6
					fromTime = DateTime.Today.AddDays(-nDayNum);
					break;
				case FilterDurationType.Month:
					fromTime = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
					break;
				default:
					// Get start time for today
					fromTime = DateTime.Today;
					break;
			}			

			// Get dates
			ArrayList dates = new ArrayList();
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandText = "SELECT date FROM log_out WHERE date>=@fromTime ORDER BY date";
			command.Parameters.AddWithValue("@fromTime", fromTime);
			lock(m_LockObject)
			{
				SqlDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					dates.Add(reader.GetDateTime(0));
				}
				reader.Close();
			}

			// Process dates
			int[] counts = null;
			switch(duration)
			{
				case FilterDurationType.Today:
					counts = new int[24];
					for(int hour=0; hour<counts.Length; hour++)
					{
						counts[hour] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[date.Hour]++;
					}
					break;
				case FilterDurationType.Week:
					counts = new int[7];
					for(int day=0; day<counts.Length; day++)
					{
						counts[day] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[(int) date.DayOfWeek]++;
					}
					break;
				case FilterDurationType.Month:
					counts = new int[31];
					for(int d=0; d<counts.Length; d++)
					{
						counts[d] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[date.Day-1]++;
					}
					break;
				default:
					// Should not get here
					break;
			}
			return counts;
		}

		/// <summary>
		/// Same bucketing as getInboundEmail; rows are all log_as entries except module 9, matching
		/// getSpamEmailCount.
		/// </summary>
		public int[] getSpamEmail(FilterDurationType duration)
		{
			// Get start time
			DateTime fromTime = DateTime.Today;
			switch(duration)
			{
				case FilterDurationType.Week:
					int nDayNum = (int) DateTime.Today.DayOfWeek; //0 to 6
					fromTime = DateTime.Today.AddDays(-nDayNum);
					break;
				case FilterDurationType.Month:
					fromTime = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
					break;
				default:
					// Get start time for today
					fromTime = DateTime.Today;
					break;
			}			
			
			// Get dates
			ArrayList dates = new ArrayList();
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandText = "SELECT date FROM log_as WHERE date>=@fromTime AND module_id!=9 ORDER BY date";
			command.Parameters.AddWithValue("@fromTime", fromTime);
			lock(m_LockObject)
			{
				SqlDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					dates.Add(reader.GetDateTime(0));
				}
				reader.Close();
			}

			// Process dates
			int[] counts = null;
			switch(duration)
			{
				case FilterDurationType.Today:
					counts = new int[24];
					for(int hour=0; hour<counts.Length; hour++)
					{
						counts[hour] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[date.Hour]++;
					}
					break;
				case FilterDurationType.Week:
					counts = new int[7];
					for(int day=0; day<counts.Length; day++)
					{
						counts[day] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[(int) date.DayOfWeek]++;
					}
					break;
				case FilterDurationType.Month:
					counts = new int[31];
					for(int d=0; d<counts.Length; d++)
					{
						counts[d] = 0;
					}
					foreach(DateTime date in dates)
					{
						counts[date.Day-1]++;
					}
					break;
				default:
					// Should not get here
					break;
			}
			return counts;
		}
			
		/// <summary>
		/// Returns per-module log_as counts in a 12-slot array where slot module_id-1 holds that
		/// module's total.
		/// </summary>
		public int[] getModuleCounts(FilterDurationType duration)
		{
			// Get start time
			DateTime fromTime;
			switch(duration)
			{
				case FilterDurationType.Today:
					fromTime = DateTime.Today;
					break;
				case FilterDurationType.Week:
					int nDayNum = (int) DateTime.Today.DayOfWeek; //0 to 6
					fromTime = DateTime.Today.AddDays(-nDayNum);
					break;
				case FilterDurationType.Month:
					fromTime = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
					break;
				default:
					// Should not get here
					fromTime = DateTime.Today;
					break;
			}			

			// Get counts
			int[] counts = new int[12];
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.Parameters.AddWithValue("@fromTime", fromTime);
			// Created once as a typed Int parameter; only its Value changes per pass, so one
			// command serves all eleven queries.
			SqlParameter moduleParam = command.Parameters.Add("@moduleId", SqlDbType.Int);
			lock(m_LockObject)
			{
				for(int moduleid=1; moduleid<=12; moduleid++)
				{
					if(moduleid!=9) // Exclude MailScanner
					{
						command.CommandText = "SELECT COUNT(*) FROM log_as WHERE date>=@fromTime AND module_id=@moduleId";
						moduleParam.Value = moduleid;
						counts[moduleid-1] = (int) command.ExecuteScalar();
					}
				}
			}
			return counts;
		}
	}
}
