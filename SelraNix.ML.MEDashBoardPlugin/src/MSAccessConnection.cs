/*
 * Reads email statistics for a dashboard from an Access (Jet) database over a single OLE DB
 * connection, which the constructor opens and which stays open until Close or finalization. Each
 * query method first turns a FilterDurationType into a start date: midnight today, the most recent
 * Sunday, or the first of the month. It then reads the rows dated on or after that date from the
 * log_in, log_out and log_as tables. The count methods return one total, the array methods sort
 * the fetched dates into buckets by hour, weekday or day of month, and getModuleCounts returns one
 * total per module. Every command runs under one shared lock, so calls from different threads take
 * turns on the connection.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using SelraNix.ML.MECS;

namespace SelraNix.ML.MEDashBoardPlugin {
    class MSAccessConnection : IMEDBConnection {
        /// <summary>
        /// Shared by every query method and set to null by Close. Nothing in this class reopens it,
        /// so all queries assume it is still open.
        /// </summary>
        OleDbConnection connection;

        /// <summary>
        /// Each ExecuteScalar and ExecuteReader call in this class runs while holding this lock,
        /// because they all share the one connection.
        /// </summary>
        private Object m_lockableObject=new object();
        // open connection
        public MSAccessConnection(IConfiguration cfg, out string mdbpath) {
            // The database file path comes from the configuration (GetDLEDBPath with argument 1)
            // and is also handed back to the caller through mdbpath.
            mdbpath =cfg.GetDLEDBPath(1);
            // Uses the Jet 4.0 OLE DB provider, with the file path as the Data Source.
            String connectionString="Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + mdbpath;

            connection = new OleDbConnection(connectionString);
            // Opened once here and then left open for the life of the object.
            connection.Open();
        }
        // close when finalized
        ~MSAccessConnection() {
            // Releases the connection if the owner never called Close. Close sets the field to
            // null, so running it both explicitly and from here closes the connection only once.
            Close();
        }

        public void Close() {
            // A second call finds the field null and does nothing.
            if (connection != null) {
                connection.Close();
                connection = null;
            }
        }

        public int getInboundEmailCount(FilterDurationType duration) {
            DateTime refDate;

            // Start date for the query, always at midnight. Week goes back to Sunday, e.g. on a
            // Wednesday DayOfWeek is 3, so AddDays(-3) gives the Sunday before. Month goes back
            // Day-1 days, e.g. on the 17th AddDays(-16) gives the 1st. The queries have no end
            // date, so every row dated on or after refDate is counted.
            switch (duration) {
                case FilterDurationType.Today:
                    refDate = DateTime.Today;
                    break;
                case FilterDurationType.Week:
                    int dow = (int)DateTime.Today.DayOfWeek; // 0 == Sunday.
                    refDate = DateTime.Today.AddDays(-dow);
                    break;
                case FilterDurationType.Month:
                    refDate = DateTime.Today.AddDays(-(DateTime.Today.Day-1)); // day 1 of month
                    break;
                default:
                    refDate = DateTime.Today;
                    break;
            }

            OleDbCommand dataCommand = new OleDbCommand();
            dataCommand.Connection = connection;
            // The parameter is added once and stays on the command. Both queries below have a
            // single ?, so each is bound to the same refDate.
            dataCommand.Parameters.Add("@date", OleDbType.Date).Value = refDate;
            lock(m_lockableObject){
                dataCommand.CommandText = "SELECT COUNT(*) FROM log_in WHERE date >= ?";
                // First term: all log_in rows from refDate onward.
                int count = (int)dataCommand.ExecuteScalar();
                // A log_as row counts as inbound only when bit 9 of action_id is clear. Jet's "/"
                // divides in floating point, so the bit is read in whole numbers: action_id Mod 1024
                // is below 512 exactly when bit 9 is clear (512 and 1023 are excluded, 1024 is
                // included). Module 9 is always left out.
                dataCommand.CommandText = "SELECT COUNT(*) FROM log_as WHERE date>= ? AND module_id<>9 AND (action_id Mod " + (1 << 10).ToString() + ")<" + (1 << 9).ToString();
                // The inbound total is log_in rows plus the log_as rows that pass the action_id
                // test.
                return count + (int)dataCommand.ExecuteScalar(); ;
            }
        }


        public int getSpamEmailCount(FilterDurationType duration) {
            DateTime refDate;

            switch (duration) {
                case FilterDurationType.Today:
                    refDate = DateTime.Today;
                    break;
                case FilterDurationType.Week:
                    int dow = (int)DateTime.Today.DayOfWeek; // 0 == Sunday.
                    refDate = DateTime.Today.AddDays(-dow);
                    break;
                case FilterDurationType.Month:
                    refDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1)); // day 1 of month
                    break;
                default:
                    refDate = DateTime.Today;
                    break;
            }

            OleDbCommand dataCommand = new OleDbCommand();
            dataCommand.Connection = connection;
            // Spam counts every log_as row except module 9, without the action_id test that the
            // inbound count applies. Rows that pass that test are therefore counted both here and
            // as inbound.
            dataCommand.CommandText = "SELECT COUNT(*) FROM log_as WHERE date>= ? AND module_id<>9";
            dataCommand.Parameters.Add("@date", OleDbType.Date).Value = refDate;
            int count = 0;
            lock (m_lockableObject)
            {
                count = (int)dataCommand.ExecuteScalar();
            }
            return count;
        }

        public int getOutboundEmailCount(FilterDurationType duration)
        {
            DateTime refDate;

            switch (duration) {
                case FilterDurationType.Today:
                    refDate = DateTime.Today;
                    break;
                case FilterDurationType.Week:
                    int dow = (int)DateTime.Today.DayOfWeek; // 0 == Sunday.
                    refDate = DateTime.Today.AddDays(-dow);
                    break;
                case FilterDurationType.Month:
                    refDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1)); // day 1 of month
                    break;
                default:
                    refDate = DateTime.Today;
                    break;
            }

            OleDbCommand dataCommand = new OleDbCommand();
            dataCommand.Connection = connection;
            // Outbound is simply the log_out rows from refDate onward.
            dataCommand.CommandText = "SELECT COUNT(*) FROM log_out WHERE date>= ?";
            dataCommand.Parameters.Add("@date", OleDbType.Date).Value = refDate;
            int count = 0;
            lock (m_lockableObject)
            {
                count = (int)dataCommand.ExecuteScalar();
            }
            return count;
        }

        public int[] getInboundEmail(FilterDurationType duration)
        {
            // Today has no case of its own here and is handled by the default branch; both give
            // midnight today.
            DateTime refDate=DateTime.Today;

            switch (duration) {
                case FilterDurationType.Week:
                    int dow = (int)DateTime.Today.DayOfWeek; // 0 == Sunday.
                    refDate = DateTime.Today.AddDays(-dow);
                    break;
                case FilterDurationType.Month:
                    refDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1)); // day 1 of month
                    break;
                default:
                    refDate = DateTime.Today;
                    break;
            }

            OleDbCommand dataCommand = new OleDbCommand();
            dataCommand.Connection = connection;
            // Fetches the date of each matching row so that the counting into buckets happens in
            // memory after the lock is released.
            dataCommand.CommandText = "SELECT date FROM log_in WHERE date >= ?";
            dataCommand.Parameters.Add("@date", OleDbType.Date).Value = refDate;
            ArrayList dates = new ArrayList();
            lock (m_lockableObject)
            {
                // OLE DB allows only one open reader per connection, so this reader must be closed
                // before the command runs its second query.
                OleDbDataReader reader = dataCommand.ExecuteReader();
                while (reader.Read())
                {
                    dates.Add(reader.GetDateTime(0));
                }
                reader.Close();
                // Same filter as getInboundEmailCount, and the command keeps its refDate
                // parameter. For the same duration, the buckets therefore add up to that method's
                // total.
                dataCommand.CommandText = "SELECT date FROM log_as WHERE date >= ? AND module_id <> 9 AND (action_id Mod " + (1 << 10).ToString() + ")<" + (1 << 9).ToString();
                reader = dataCommand.ExecuteReader();
                while (reader.Read())
                {
                    dates.Add(reader.GetDateTime(0));
                }
                reader.Close();
            }
            // Stays null if duration is not Today, Week or Month, and the null is returned to the
            // caller.
            int[] countArray = null;
            switch (duration) {
                case FilterDurationType.Today:
                    countArray = new int[24];
                    for (int i = 0; i < countArray.Length; ++i) {
                        countArray[i] = 0;
                    }
                    foreach (DateTime dt in dates) {
                        // Buckets by hour of day, e.g. a row stamped 14:30 adds to index 14.
                        countArray[dt.Hour]++;
                    }
                    break;
                case FilterDurationType.Week:
                    countArray = new int[7];
                    for(int i=0;i<countArray.Length;++i) {
                        countArray[i] =0;
                    }
                    foreach(DateTime dt in dates) {
                        // Buckets by weekday, with Sunday at index 0 and Saturday at 6. Because
                        // there is no end date, a row dated in a later week would also land in the
                        // bucket for its weekday.
                        countArray[(int)dt.DayOfWeek]++;
                    }
                    break;
                case FilterDurationType.Month:
                    countArray = new int[31];
                    for(int i=0;i<countArray.Length;++i) {
                        countArray[i] =0 ;
                    }
                    foreach(DateTime dt in dates) {
                        // Buckets by day of month, e.g. a row on the 17th adds to index 16. There
                        // are always 31 entries, so in shorter months the last ones stay 0.
                        countArray[dt.Day-1]++;
                    }
                    break;
            }
            return countArray;
        }

        /// <summary>
        /// Same start dates and bucketing as getInboundEmail, applied to log_out rows only, so the
        /// totals match getOutboundEmailCount.
        /// </summary>
        public int[] getOutboundEmail(FilterDurationType duration) {
            DateTime refDate = DateTime.Today;

            switch (duration) {
                case FilterDurationType.Week:
                    int dow = (int)DateTime.Today.DayOfWeek; // 0 == Sunday.
                    refDate = DateTime.Today.AddDays(-dow);
                    break;
                case FilterDurationType.Month:
                    refDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1)); // day 1 of month
                    break;
                default:
                    refDate = DateTime.Today;
                    break;
            }

            OleDbCommand dataCommand = new OleDbCommand();
            dataCommand.Connection = connection;
            dataCommand.CommandText = "SELECT date FROM log_out WHERE date >= ?";
            dataCommand.Parameters.Add("@date", OleDbType.Date).Value = refDate;
            ArrayList dates = new ArrayList();
            lock (m_lockableObject)
            {
                OleDbDataReader reader = dataCommand.ExecuteReader();
                while (reader.Read())
                {
                    dates.Add(reader.GetDateTime(0));
                }
                reader.Close();
            }
            int[] countArray = null;
            switch (duration) {
                case FilterDurationType.Today:
                    countArray = new int[24];
                    for (int i = 0; i < countArray.Length; ++i) {
                        countArray[i] = 0;
                    }
                    foreach (DateTime dt in dates) {
                        countArray[dt.Hour]++;
                    }
                    break;
                case FilterDurationType.Week:
                    countArray = new int[7];
                    for (int i = 0; i < countArray.Length; ++i) {
                        countArray[i] = 0;
                    }
                    foreach (DateTime dt in dates) {
                        countArray[(int)dt.DayOfWeek]++;
                    }
                    break;
                case FilterDurationType.Month:
                    countArray = new int[31];
                    for (int i = 0; i < countArray.Length; ++i) {
                        countArray[i] = 0;
                    }
                    foreach (DateTime dt in dates) {
                        countArray[dt.Day - 1]++;
                    }
                    break;
            }
            return countArray;
        }

        /// <summary>
        /// Same bucketing over log_as rows other than module 9, matching what getSpamEmailCount
        /// totals.
        /// </summary>
        public int[] getSpamEmail(FilterDurationType duration) {
            DateTime refDate = DateTime.Today;

            switch (duration) {
                case FilterDurationType.Week:
                    int dow = (int)DateTime.Today.DayOfWeek; // 0 == Sunday.
                    refDate = DateTime.Today.AddDays(-dow);
                    break;
                case FilterDurationType.Month:
                    refDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1)); // day 1 of month
                    break;
                default:
                    refDate = DateTime.Today;
                    break;
            }

            OleDbCommand dataCommand = new OleDbCommand();
            dataCommand.Connection = connection;
            dataCommand.CommandText = "SELECT date FROM log_as WHERE date >= ? AND module_id <> 9";
            dataCommand.Parameters.Add("@date", OleDbType.Date).Value = refDate;
            ArrayList dates = new ArrayList();
            lock (m_lockableObject)
            {
                OleDbDataReader reader = dataCommand.ExecuteReader();
                while (reader.Read())
                {
                    dates.Add(reader.GetDateTime(0));
                }
                reader.Close();
            }
            int[] countArray = null;
            switch (duration) {
                case FilterDurationType.Today:
                    countArray = new int[24];
                    for (int i = 0; i < countArray.Length; ++i) {
                        countArray[i] = 0;
                    }
                    foreach (DateTime dt in dates) {
                        countArray[dt.Hour]++;
                    }
                    break;
                case FilterDurationType.Week:
                    countArray = new int[7];
                    for (int i = 0; i < countArray.Length; ++i) {
                        countArray[i] = 0;
                    }
                    foreach (DateTime dt in dates) {
                        countArray[(int)dt.DayOfWeek]++;
                    }
                    break;
                case FilterDurationType.Month:
                    countArray = new int[31];
                    for (int i = 0; i < countArray.Length; ++i) {
                        countArray[i] = 0;
                    }
                    foreach (DateTime dt in dates) {
                        countArray[dt.Day - 1]++;
                    }
                    break;
            }
            return countArray;
        }

        public int[] getModuleCounts(FilterDurationType duration) {
            DateTime refDate;

            switch (duration) {
                case FilterDurationType.Today:
                    refDate = DateTime.Today;
                    break;
                case FilterDurationType.Week:
                    int dow = (int)DateTime.Today.DayOfWeek; // 0 == Sunday.
                    refDate = DateTime.Today.AddDays(-dow);
                    break;
                case FilterDurationType.Month:
                    refDate = DateTime.Today.AddDays(-(DateTime.Today.Day - 1)); // day 1 of month
                    break;
                default:
                    refDate = DateTime.Today;
                    break;
            }

            // Index i-1 holds the count for module_id i, for modules 1 to 12. Module 9 is skipped,
            // so index 8 is always 0.
            int[] resultArray = new int[12];
            
            OleDbCommand dataCommand = new OleDbCommand();
            dataCommand.Connection = connection;
            lock (m_lockableObject)
            {
                // A single command is reused for all eleven queries while the lock is held for the
                // whole loop.
                for (int i = 1; i <= 12; ++i) {
                    if (i != 9) {
                        dataCommand.CommandText = "SELECT COUNT(*) FROM log_as WHERE date >= ? AND module_id=? ";
                        // Add appends to the collection, so the parameters from the previous pass
                        // must be removed. OLE DB binds ? placeholders by position, so the date
                        // must be added before the module id to match the query.
                        dataCommand.Parameters.Clear();
                        dataCommand.Parameters.Add("@date", OleDbType.Date).Value = refDate;
                        dataCommand.Parameters.Add("@module_id", OleDbType.Integer).Value = i;
                        // Stores the count of log_as rows for module i dated on or after refDate.
                        resultArray[i - 1] = (int)dataCommand.ExecuteScalar();
                    }
                }
            }
            return resultArray;
        }
    
    
        
    }
}
