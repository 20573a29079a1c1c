/*
 * Wraps one shared OLE DB connection to a file database and controls every access to it. Ordinary
 * queries, commands and inserts take the reader side of a ReaderWriterLock with a 2.5 second
 * timeout, plus a monitor on the connection. Database compaction takes the writer side instead. It
 * closes the connection, runs an AsynchCompactionJob on a worker thread, then reopens the file,
 * installs a new copy of it or restores it from a backup. initDalTicketMan must run first: it
 * builds the connection string, opens the connection and starts a compaction timer and an hourly
 * timer that increments a clock row. uninitDalTicketMan signals shutdown, waits out any running
 * compaction and closes the connection.
 */
using System;
using System.Threading;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Collections;
using SelraNix.ML.TicketManager.Debug;
using SelraNix.ML.TicketManager.Base;
using System.Timers;

namespace SelraNix.ML.TicketManager
{
    internal class DalOleDBCore
    {
        /// <summary>
        /// Timeout in milliseconds for taking the reader lock. When it expires, callers get L_BUSY
        /// instead of blocking behind a compaction that holds the writer lock.
        /// </summary>
        private const int MAX_LOCKTIME = 2500;

        /// <summary>
        /// Used here only for debug and error logging.
        /// </summary>
        private IMcx m_mcx;
        /// <summary>
        /// The provider and data source are kept so doDatabaseCompaction can hand them to the job
        /// and derive the .bak and .new file names from the data source path.
        /// </summary>
        private string m_strProvider;
        private string m_strDataSource;
        /// <summary>
        /// Holds the full connection string so compaction can open a fresh connection with the same
        /// settings after closing the old one.
        /// </summary>
        private string m_strConnection;
        public string strConnection
        {
            get { return m_strConnection; }
            set { m_strConnection = value; }
        }
        /// <summary>
        /// The single connection shared by all operations. Compaction disposes and replaces it, and
        /// leaves it null when reopening fails, so it is read only while the reader lock is held.
        /// </summary>
        private OleDbConnection m_connection;
        /// <summary>
        /// Readers are the normal operations, which may hold the lock together and are further
        /// serialized by lock(m_connection). The only writer is doDatabaseCompaction, which needs
        /// the connection closed for its whole run.
        /// </summary>
        private ReaderWriterLock m_connection_rwl;

        /// <summary>
        /// Maintenance timer; each tick calls onMaintenanceInterval, which attempts a compaction.
        /// </summary>
        private System.Timers.Timer m_timer;

        /// <summary>
        /// Clock timer; each tick runs doTMTimeUpdate.
        /// </summary>
        System.Timers.Timer time_timer;

        /// <summary>
        /// Set once by uninitDalTicketMan. Compaction waits on it together with the job's outcome
        /// events, and the time update retry loop polls it.
        /// </summary>
        private ManualResetEvent m_evtShutdown;
        /// <summary>
        /// Used as a flag: signaled means no compaction is running. The constructor creates it
        /// signaled so the first maintenance tick can proceed.
        /// </summary>
        private ManualResetEvent m_evtCompactionInProgress;
        /// <summary>
        /// Same flag pattern for the clock update, but it is created in initDalTicketMan rather
        /// than the constructor, so doTMTimeUpdate requires init to have run.
        /// </summary>
        private ManualResetEvent m_evtQssTimeUpdateInProgress;
        
        public DalOleDBCore(IMcx mcx)
        {
            m_mcx = mcx;
            m_connection = new OleDbConnection();
            m_connection_rwl = new ReaderWriterLock();
            m_evtCompactionInProgress = new ManualResetEvent(true);
            m_timer = new System.Timers.Timer();
            m_evtShutdown = new ManualResetEvent(false);
            time_timer = new System.Timers.Timer();
        }

        public QSSRESULT initDalTicketMan(IDictionary dalProps)
        {
            string strProvider;
            string strDataPath;
            string strMetadataDir;
            string strLockFileName;
            string strLockFilepath;
            string strConnectionString;
            int nMaintenanceInterval = 4; //Default Database maintenance interval is 4 hours
            int nMaintenanceIntervalMultiplier = 1000 * 60 * 60;            //Convert hours to milliseconds.
            // The clock interval is fixed at 3,600,000 ms (one hour) and is not read from
            // configuration.
            int nTimeInterval = 1000 * 60 * 60;
            

            try
            {
                // A missing key yields null, and int.Parse then throws, so the catch below falls
                // back to the one-hour multiplier. Non-numeric text falls back the same way.
                nMaintenanceIntervalMultiplier = int.Parse(System.Configuration.ConfigurationSettings.AppSettings["DalOleDbMaintenanceIntervalMultiplier"]);
            }
            catch (Exception /*ex*/)
            {
                nMaintenanceIntervalMultiplier = 1000 * 60 * 60;
            }
            try
            {
                nMaintenanceInterval = int.Parse(System.Configuration.ConfigurationSettings.AppSettings["DalOleDbMaintenanceInterval"]);
            }
            catch (Exception /*ex*/)
            {
                nMaintenanceInterval = 4;
            }
            // Clamps both values: the interval is at least 1 and the multiplier at least 60,000
            // ms. A configured multiplier of 1000 becomes 60,000, so with interval 4 the timer
            // fires every 240,000 ms.
            if (nMaintenanceInterval < 1)
            {
                nMaintenanceInterval = 1;
            }
            if (nMaintenanceIntervalMultiplier < 1000 * 60)
            {
                nMaintenanceIntervalMultiplier = 1000 * 60;
            }
            Trace.WriteLine("Maintenance interval: " + nMaintenanceInterval.ToString());
            Trace.WriteLine("Maintenance interval multiplier: " + nMaintenanceIntervalMultiplier.ToString());

            // Each of the four required properties is checked in turn. A missing one returns
            // FAILED before the connection opens or any timer starts, though values found earlier
            // may already be stored in fields.
            if (dalProps.Contains(QssDalSchema.DALPROPID_PROVIDER))
            {
                strProvider = (string)dalProps[QssDalSchema.DALPROPID_PROVIDER];
                m_strProvider = strProvider;
            }
            else
            {
                return QSSRESULT.FAILED;
            }

            if (dalProps.Contains(QssDalSchema.DALPROPID_DATASOURCE))
            {
                strDataPath = (string)dalProps[QssDalSchema.DALPROPID_DATASOURCE];
                m_strDataSource = strDataPath;
            }
            else
            {
                return QSSRESULT.FAILED;
            }

            if (dalProps.Contains(QssDalSchema.DALPROPID_METADATADIR))
            {
                strMetadataDir = (string)dalProps[QssDalSchema.DALPROPID_METADATADIR];
            }
            else
            {
                return QSSRESULT.FAILED;
            }

            if (dalProps.Contains(QssDalSchema.DALPROPID_METADATALOCKFILENAME))
            {
                strLockFileName = (string)dalProps[QssDalSchema.DALPROPID_METADATALOCKFILENAME];
            }
            else
            {
                return QSSRESULT.FAILED;
            }

            // The lock file path is the metadata directory and the file name joined with a
            // backslash.
            strLockFilepath = strMetadataDir + "\\" + strLockFileName;

            // File.Delete does nothing when the file is absent, so a first run with no leftover
            // lock file is not an error.
            File.Delete(strLockFilepath);

            // Only the provider and data source vary; every other setting is fixed. Share Deny
            // None lets other connections open the same file.
            strConnectionString = "Provider=\"" + strProvider + "\";" +
                                  "Data Source=" + strDataPath + ";" +
                                  "Mode=Share Deny None;" +
                                  "persist security info=False;" +
                                  "Extended Properties=;" +
                                  "Jet OLEDB:Engine Type=5;" +
                                  "Jet OLEDB:Database Locking Mode=1;" +
                                  "Jet OLEDB:Global Bulk Transactions=1;" +
                                  "Jet OLEDB:Global Partial Bulk Ops=2;" +
                                  "Jet OLEDB:Encrypt Database=False;" +
                                  "Jet OLEDB:Create System Database=False;" +
                                  "Jet OLEDB:Don't Copy Locale on Compact=False;" +
                                  "Jet OLEDB:Compact Without Replica Repair=False;" +
                                  "Jet OLEDB:SFP=False;" +
                                  "Jet OLEDB:System database=;" +
                                  "Jet OLEDB:Registry Path=;";

            strConnection = strConnectionString;

            m_connection.ConnectionString = strConnection;
            // Open throws on failure. The exception leaves this method before either timer is
            // started.
            m_connection.Open();


            m_timer.Elapsed += new ElapsedEventHandler(onMaintenanceInterval);
            // With the defaults, 4 × 3,600,000 gives a compaction attempt every 14,400,000 ms
            // (four hours).
            m_timer.Interval = nMaintenanceInterval * nMaintenanceIntervalMultiplier;
            m_timer.Enabled = true;
            m_timer.Start();

            // Created signaled so the first clock tick is not mistaken for an update already in
            // progress.
            m_evtQssTimeUpdateInProgress = new ManualResetEvent(true);
            time_timer.Elapsed += new ElapsedEventHandler(time_timer_Elapsed);
            time_timer.Interval = nTimeInterval;
            time_timer.Enabled = true;
            time_timer.Start();


            return QSSRESULT.OK;
        }

        public QSSRESULT uninitDalTicketMan()
        {
            m_mcx.logDebugInfo("Dal::uninitDal...");

            // Timers are stopped first so ticks stop being scheduled before shutdown proceeds.
            m_timer.Stop();
            m_timer.Enabled = false;

            time_timer.Stop();
            time_timer.Enabled = false;

            // Shutdown is signaled before waiting so a running compaction wakes on index 0 of its
            // WaitAny and abandons the job. Without this, the wait below could last the whole
            // compaction.
            m_evtShutdown.Set();

            m_mcx.logDebugInfo("Dal::uninitDal,Waiting...");
            // Used only as a barrier: acquiring the reader lock blocks until any writer, i.e. a
            // compaction, has released it. The lock is then dropped at once.
            m_connection_rwl.AcquireReaderLock(System.Threading.Timeout.Infinite);
            m_mcx.logDebugInfo("Dal::uninitDal,Waiting...ok");

            m_connection_rwl.ReleaseReaderLock();

            // The connection may already be null, left that way by a compaction that ended on
            // shutdown or failed to reopen.
            if (m_connection != null)
            {
                if (m_connection.State != ConnectionState.Closed)
                {
                    m_connection.Close();
                }
                m_connection.Dispose();
                m_connection = null;
            }
            m_mcx.logDebugInfo("Dal::uninitDal...ok");

            return QSSRESULT.OK;
        }

        /// <summary>
        /// Runs a raw SQL select and fills a new untyped DataSet with the result.
        /// </summary>
        public QSSRESULT getDataSetFromQuery(string strSelectQuery, out DataSet dataSet)
        {

            try
            {
                // AcquireReaderLock throws when the timeout passes. Any exception here is reported
                // as L_BUSY with dataSet null, so callers can retry after waitWriteClearance.
                m_connection_rwl.AcquireReaderLock(MAX_LOCKTIME);
            }
            catch (Exception e)
            {
                dataSet = null;
                return (QSSRESULT.L_BUSY);
            }

            OleDbCommand selectCommand = new OleDbCommand();
            OleDbDataAdapter dataAdapter = new OleDbDataAdapter();

            dataSet = new DataSet();

            selectCommand.CommandText = strSelectQuery;
            dataAdapter.SelectCommand = selectCommand;
            selectCommand.Connection = m_connection;

            try
            {
                // The reader lock only keeps compaction out, and several readers can hold it at
                // once. This monitor makes sure one operation at a time uses the connection
                // object.
                lock (m_connection)
                {
                    // Exceptions from Fill propagate to the caller after the finally block
                    // releases the reader lock.
                    dataAdapter.Fill(dataSet);
                }
            }
            finally
            {
                dataAdapter.Dispose();
                selectCommand.Dispose();

                m_connection_rwl.ReleaseReaderLock();
            }
            return QSSRESULT.OK;
        }

        /// <summary>
        /// The caller builds the command and keeps ownership of it; only its Connection is
        /// replaced. The adapter is disposed here, and results land in a table named "Table".
        /// </summary>
        public QSSRESULT getDataSetFromCommand(System.Data.IDbCommand command, out DataSet dataSet)
        {
            try
            {
                m_connection_rwl.AcquireReaderLock(MAX_LOCKTIME);
            }
            catch (Exception e)
            {
                dataSet = null;
                return (QSSRESULT.L_BUSY);
            }

            OleDbDataAdapter dataAdapter = new OleDbDataAdapter(); 
            dataSet = new DataSet();
            // The cast requires an OleDbCommand; any other IDbCommand throws InvalidCastException
            // while the reader lock is still held.
            dataAdapter.SelectCommand = (OleDbCommand)command;
            command.Connection = m_connection;

            try
            {
                lock (m_connection)
                {
                    dataAdapter.Fill(dataSet, "Table");
                }
            }
            finally
            {
                dataAdapter.Dispose();

                m_connection_rwl.ReleaseReaderLock();
            }
            return QSSRESULT.OK;
        }

        /// <summary>
        /// Executes raw SQL text. It returns L_BUSY when the reader lock times out and OK when the
        /// statement runs; SQL errors propagate as exceptions.
        /// </summary>
        public QSSRESULT executeNonQuery(string strCommandText)
        {
            try
            {
                m_connection_rwl.AcquireReaderLock(MAX_LOCKTIME);
            }
            catch (Exception e)
            {
                return (QSSRESULT.L_BUSY);
            }

            OleDbCommand command = new OleDbCommand();
            command.CommandText = strCommandText;
            command.Connection = m_connection;
            try
            {
                lock (m_connection)
                {
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                command.Dispose();
                
                m_connection_rwl.ReleaseReaderLock();
            }
            return QSSRESULT.OK;
        }
        
        /// <summary>
        /// Unlike getDataSetFromCommand, this disposes the caller's command in the finally block,
        /// so the caller must not reuse it afterwards.
        /// </summary>
        public QSSRESULT executeNonQueryCommand(OleDbCommand command)
        {
            try
            {
                m_connection_rwl.AcquireReaderLock(MAX_LOCKTIME);
            }
            catch (Exception e)
            {
                return (QSSRESULT.L_BUSY);
            }

            command.Connection = m_connection;

            try
            {
                lock (m_connection)
                {
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                command.Dispose();
                
                m_connection_rwl.ReleaseReaderLock();
            }
            return QSSRESULT.OK;
        }

        /// <summary>
        /// Returns a new empty DataSetTicketManager instance without touching the database or any
        /// lock.
        /// </summary>
        public QSSRESULT getDataSetTicketManager(out DataSet dsTicketManager)
        {
            dsTicketManager = new DataSetTicketManager();
            return QSSRESULT.OK;
        }

        /// <summary>
        /// Builds an insert-only adapter. The ? placeholders are positional, so the parameters must
        /// be added in the same order as the VALUES list. Each parameter takes its value from the
        /// same-named column of the row being inserted.
        /// </summary>
        private OleDbDataAdapter getInsertDataAdapterTicketManager()
        {
            OleDbDataAdapter dataAdapter = new OleDbDataAdapter();
            OleDbCommand insertCommand = new OleDbCommand();
            insertCommand.CommandText = "INSERT INTO ticketstore(tick_instime, tick_id, tick_itemid, tick_key, tick_ttl) VALUES (?, ?, ?, ?, ?)";
            insertCommand.Connection = m_connection;
            insertCommand.Parameters.Add(new OleDbParameter("tick_instime", OleDbType.Integer, 0, "tick_instime"));
            insertCommand.Parameters.Add(new OleDbParameter("tick_id", OleDbType.VarWChar, 255, "tick_id"));
            insertCommand.Parameters.Add(new OleDbParameter("tick_itemid", OleDbType.VarWChar, 255, "tick_itemid"));
            insertCommand.Parameters.Add(new OleDbParameter("tick_key", OleDbType.VarWChar, 255, "tick_key"));
            insertCommand.Parameters.Add(new OleDbParameter("tick_ttl", OleDbType.Integer, 0, "tick_ttl"));
            dataAdapter.InsertCommand = insertCommand;
            // Maps the adapter's default source table "Table" to the DataTable "ticketmanager".
            // Update(DataSet) therefore reads its rows from that table.
            dataAdapter.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] {
                                                                                            new System.Data.Common.DataTableMapping("Table", "ticketmanager", new System.Data.Common.DataColumnMapping[] {
                                                                                                                                                                                            new System.Data.Common.DataColumnMapping("tick_instime", "tick_instime"),
                                                                                                                                                                                            new System.Data.Common.DataColumnMapping("tick_id", "tick_id"),
                                                                                                                                                                                            new System.Data.Common.DataColumnMapping("tick_itemid", "tick_itemid"),
                                                                                                                                                                                            new System.Data.Common.DataColumnMapping("tick_key", "tick_key"),
                                                                                                                                                                                            new System.Data.Common.DataColumnMapping("tick_ttl", "tick_ttl")})});
            return dataAdapter;
        }

        /// <summary>
        /// Inserts the Added rows of the set's "ticketmanager" table through the insert-only
        /// adapter. It returns L_BUSY when the reader lock times out.
        /// </summary>
        public QSSRESULT insertTMItem(DataSet dsTicketManager)
        {
            try
            {
                m_connection_rwl.AcquireReaderLock(MAX_LOCKTIME);
            }
            catch (Exception e)
            {
                return (QSSRESULT.L_BUSY);
            }

            OleDbDataAdapter dataAdapter = getInsertDataAdapterTicketManager();
            OleDbTransaction oleDBTransaction;
            try
            {
                lock (m_connection)
                {
                    // All rows in the set are inserted in one transaction. If Update throws, the
                    // transaction is rolled back and the exception passed on.
                    oleDBTransaction = m_connection.BeginTransaction();
                    try
                    {
                        // A command on a connection with a pending local transaction must carry
                        // that transaction, so it is attached before Update.
                        dataAdapter.InsertCommand.Transaction = oleDBTransaction;
                        dataAdapter.Update(dsTicketManager);
                        oleDBTransaction.Commit();
                    }
                    catch
                    {
                        oleDBTransaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                // The lock is released before the adapter is disposed, and release happens on the
                // rethrow path too.
                m_connection_rwl.ReleaseReaderLock();
                dataAdapter.Dispose();
            }

            return QSSRESULT.OK;
        }

        /// <summary>
        /// Blocks with no timeout until no compaction holds the writer lock, then returns at once.
        /// Callers use it to wait before retrying after L_BUSY.
        /// </summary>
        public QSSRESULT waitWriteClearance()
        {
            m_connection_rwl.AcquireReaderLock(System.Threading.Timeout.Infinite);
            m_connection_rwl.ReleaseReaderLock();

            return QSSRESULT.OK;
        }

        /// <summary>
        /// Runs under the writer lock for its whole length. It frees the database file, lets the
        /// job work on it, waits for an outcome, then installs, reopens or restores the file.
        /// </summary>
        public void doDatabaseCompaction()
        {
            string fn = m_strDataSource;
            string fn_baseline = fn;
            fn_baseline += ".bak";
            string fn_new = fn;
            fn_new += ".new";
            // The job receives the whole array. Going by the trace messages, index 0 is shutdown,
            // 1 success, 2 failure and 3 abandoned.
            ManualResetEvent[] evtArray = new ManualResetEvent[] {m_evtShutdown, new ManualResetEvent(false),
                                                                  new ManualResetEvent(false), new ManualResetEvent(false)};
            int evtCode = -1;
            // When true, the finally block neither installs a new file nor reopens the connection.
            bool skipRollback = false;

            AsynchCompactionJob asynchJob;
            Thread thread;
            WaitHandle[] evtArray_sub;
            int evtCode_sub;

            // Waits with no timeout until every reader has released. Readers arriving meanwhile
            // time out with L_BUSY.
            m_connection_rwl.AcquireWriterLock(System.Threading.Timeout.Infinite);
            try
            {
                try
                {
                    // Closes the connection, releases the OLE DB object pool and forces a
                    // collection so that no pooled or unreleased handle keeps the file open while
                    // the job works on it.
                    if ((m_connection != null) && (m_connection.State != ConnectionState.Closed))
                    {
                        m_connection.Close();
                        m_connection.Dispose();
                        m_connection = null;
                        OleDbConnection.ReleaseObjectPool();
                        GC.Collect();
                    }
                    asynchJob = null;
                    try
                    {
                        asynchJob = new AsynchCompactionJob(evtArray, m_strProvider, m_strDataSource);
                        asynchJob.init();
                    }
                    catch (Exception e)
                    {
                        // If job setup fails, a fresh connection is opened on the unchanged file
                        // and the method returns early. The outer finally still releases the
                        // writer lock.
                        Trace.WriteLine("Error:Initializing asynchJob...EXCEPTION:" + e.Message);
                        //inner rollback
                        try
                        {
                            Trace.WriteLine("Opening fresh connection...");
                            m_connection = new OleDbConnection();
                            m_connection.ConnectionString = strConnection;
                            m_connection.Open();
                            Trace.WriteLine("Opening fresh connection...ok");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Opening fresh connection...FAILED!!!");
                            m_connection = null;
                        }
                        skipRollback = true;
                        return;
                    }

                    // A background MTA thread runs the job; being a background thread, it does not
                    // keep the process alive on exit.
                    thread = new Thread(new ThreadStart(asynchJob.runJob));
                    thread.ApartmentState = ApartmentState.MTA;
                    thread.IsBackground = true;
                    Trace.WriteLine("Launching worker thread...");
                    thread.Start();
                    Trace.WriteLine("Launching worker thread...ok");

                    Trace.WriteLine("Control thread waiting...");
                    // WaitAny returns the index of the first signaled event, so evtCode selects
                    // the case below.
                    evtCode = WaitHandle.WaitAny(evtArray);

                    switch (evtCode)
                    {
                        case 0:
                            //Shutdown
                            Trace.WriteLine("Control thread waiting...Shutdown event received.");
                            // On shutdown the connection is left closed, the thread is aborted and
                            // the job is told to terminate. This thread then waits, with no
                            // timeout, for the job to signal one of its outcome events.
                            skipRollback = true;
                            thread.Abort();
                            asynchJob.terminateRunningJob();
                            // Indices shift in this subset: 0 is success, 1 failure, 2 abandoned.
                            evtArray_sub = new WaitHandle[] { evtArray[1], evtArray[2], evtArray[3] };

                            Trace.WriteLine("Control thread waiting...");
                            evtCode_sub = WaitHandle.WaitAny(evtArray_sub);
                            switch (evtCode_sub)
                            {
                                case 0:
                                    Trace.WriteLine("Control thread waiting...Job Success event received.");
                                    break;
                                case 1:
                                    Trace.WriteLine("Control thread waiting...Job Failure event received.");
                                    break;
                                case 2:
                                    Trace.WriteLine("Control thread waiting...Job Abandoned event received.");
                                    break;
                                default:
                                    Trace.WriteLine("Control thread waiting...Unrecognized event received.");
                                    break;
                            }
                            break;
                        case 1:
                            Trace.WriteLine("Control thread waiting...Job Success event received.");
                            break;
                        case 2:
                            Trace.WriteLine("Control thread waiting...Job Failure event received.");
                            break;
                        case 3:
                            Trace.WriteLine("Control thread waiting...Job Abandoned event received.");
                            break;
                        default:
                            Trace.WriteLine("Control thread waiting...Unrecognized event received.");
                            break;
                    }
                    Trace.WriteLine("Control thread waiting...ok");

                    try
                    {
                        // Errors from uninit are only traced, so the finally block below still
                        // runs.
                        asynchJob.uninit();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Error:Uninitializing asynchJob...EXCEPTION:" + e.Message);
                    }

                }
                finally
                {
                    // Only a job success (evtCode 1) on a non-shutdown path leads to installing
                    // the new file.
                    if (!skipRollback && evtCode == 1)
                    {
                        //This code creates a backup copy of the database, prior to installing the compacted database.
                        FileInfo fi = new FileInfo(fn);

                        // The dated copy and the install of the .new file happen only after the job
                        // succeeded and when the active file is over this size. Otherwise the file
                        // at fn is reopened as it is.
                        if (fi.Length > 1825361100.8)
                        {
                            // Builds a yyyyMMdd suffix; month 3 becomes 03 and day 5 becomes 05,
                            // giving the data source path followed by a dot and eight digits.
                            DateTime now = DateTime.Now;
                            string dt_year = now.Year.ToString();
                            string dt_month = now.Month.ToString();
                            string dt_day = now.Day.ToString();
                            if (dt_month.Length == 1) dt_month = dt_month.Insert(0, "0");
                            if (dt_day.Length == 1) dt_day = dt_day.Insert(0, "0");
                            string dt_fn = dt_year;
                            dt_fn += dt_month;
                            dt_fn += dt_day;

                            string fileName = fn;
                            fileName += ".";
                            fileName += dt_fn;
                            string copyName = fileName;
                            int index = 0;
                            // If the dated name already exists, (1), (2) and so on are appended
                            // until a free name is found. A second copy on the same day gets the
                            // dated name plus (1).
                            while (File.Exists(copyName))
                            {
                                index ++;
                                copyName = fileName;
                                copyName += "(";
                                copyName += index.ToString();
                                copyName += ")";
                            }
                            // Moving the active file away frees its path, so File.Copy, which does
                            // not overwrite, can place the .new file there.
                            fi.MoveTo(copyName);
                        
                            Trace.WriteLine("Installing new active database from " + fn_new + "...");
                            System.IO.File.Copy(fn_new, fn);
                            Trace.WriteLine("Installing new active database from " + fn_new + "...ok");
                        }
                    }
                    /*outer rollback*/
                    if (!skipRollback)
                    {
                        // Reopen attempt. If it fails, the active file is replaced by a copy of
                        // the .bak file next to it and opening is tried again. If that also fails,
                        // m_connection stays null.
                        try
                        {
                            Trace.WriteLine("Opening fresh connection...");
                            m_connection = new OleDbConnection();
                            m_connection.ConnectionString = strConnection;
                            m_connection.Open();
                            Trace.WriteLine("Opening fresh connection...ok");
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                File.Delete(fn);
                                File.Copy(fn_baseline, fn);
                                m_connection = new OleDbConnection();
                                m_connection.ConnectionString = strConnection;
                                m_connection.Open();
                            }
                            catch (Exception ex)
                            {
                                m_connection = null;
                            }
                        }
                    }
                    /*outer rollback*/
                    //Even if compaction fails, we take our chances with the old db.
                }
            }
            finally
            {
                // The writer lock is released on every path, including the early return and any
                // exception.
                Trace.WriteLine("Releasing RWL...");
                m_connection_rwl.ReleaseWriterLock();
                Trace.WriteLine("Releasing RWL...ok");
            }
        }

        /// <summary>
        /// Runs a compaction unless one is already running. dalProps is not read, so the timer
        /// handler passes null. It returns OK in all cases, including when compaction is skipped or
        /// throws.
        /// </summary>
        public QSSRESULT doDatabaseMaintenance(IDictionary dalProps)
        {
            bool gotLock = false;

            try
            {
                // The monitor on the event object makes the check and the reset one atomic step,
                // so two overlapping timer ticks cannot both start a compaction.
                Monitor.Enter(m_evtCompactionInProgress, ref gotLock);
                if (!m_evtCompactionInProgress.WaitOne(0, false))
                {
                    m_mcx.logDebugInfo("Database compaction already in progress.");

                    return QSSRESULT.OK;
                }
                else
                {
                    m_evtCompactionInProgress.Reset();
                }
            }
            finally
            {
                if (gotLock) Monitor.Exit(m_evtCompactionInProgress);
            }

            try
            {
                // Exceptions from compaction are logged and not passed on.
                doDatabaseCompaction();
            }
            catch (Exception e)
            {
                m_mcx.logDebugError("Exception thrown by database compaction: " + e.Message);
            }
            finally
            {
                gotLock = false;

                try
                {
                    // The flag is set back to signaled in the finally block so a failed run does
                    // not block later ones.
                    Monitor.Enter(m_evtCompactionInProgress, ref gotLock);
                    m_evtCompactionInProgress.Set();
                }
                finally
                {
                    if (gotLock) Monitor.Exit(m_evtCompactionInProgress);
                }
            }

            return QSSRESULT.OK;
        }

        /// <summary>
        /// Elapsed events are raised on pool threads and can overlap, which is why
        /// doDatabaseMaintenance checks the in-progress flag.
        /// </summary>
        public void onMaintenanceInterval(object source, ElapsedEventArgs args)
        {
            doDatabaseMaintenance(null);
        }

        private void time_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_mcx.logDebugInfo("Time update...");
            doTMTimeUpdate();
            m_mcx.logDebugInfo("Time update...end");
        }

        /// <summary>
        /// Adds one to the stored clock, retrying while the reader lock is busy. It uses the same
        /// in-progress flag pattern as doDatabaseMaintenance.
        /// </summary>
        public QSSRESULT doTMTimeUpdate()
        {
            bool gotLock = false;

            try
            {
                Monitor.Enter(m_evtQssTimeUpdateInProgress, ref gotLock);
                if (!m_evtQssTimeUpdateInProgress.WaitOne(0, false))
                {
                    m_mcx.logDebugInfo("time update already in progress.");

                    return QSSRESULT.OK;
                }
                else
                {
                    m_evtQssTimeUpdateInProgress.Reset();
                }
            }
            finally
            {
                if (gotLock) Monitor.Exit(m_evtQssTimeUpdateInProgress);
            }

            try
            {
                // Each successful run adds 1 to tmtime in every row of tmclock.
                string strSQUpdate = "UPDATE tmclock SET tmtime = tmtime + 1";

                // L_BUSY means a compaction holds the writer lock. The loop stops retrying on
                // shutdown; otherwise it blocks in waitWriteClearance until the compaction ends,
                // then tries once more.
                while (QSSRESULT.L_BUSY == executeNonQuery(strSQUpdate))
                {
                    if (m_evtShutdown.WaitOne(0, false))
                    {
                        break;
                    }
                    waitWriteClearance();
                }
            }
            catch (Exception e)
            {
                // SQL or connection errors are logged and the method still returns OK.
                m_mcx.logDebugError("Exception thrown during Time Update: " + e.Message);
            }
            finally
            {
                gotLock = false;

                try
                {
                    Monitor.Enter(m_evtQssTimeUpdateInProgress, ref gotLock);
                    m_evtQssTimeUpdateInProgress.Set();
                }
                finally
                {
                    if (gotLock) Monitor.Exit(m_evtQssTimeUpdateInProgress);
                }
            }

            return QSSRESULT.OK;
        }

        /// <summary>
        /// Reads the stored clock value, returning L_BUSY when the reader lock times out.
        /// </summary>
        public QSSRESULT getTMTime(out int tmTime)
        {
            tmTime = 0;
            string sqExecute = "SELECT tmtime FROM tmclock;";

            try
            {
                m_connection_rwl.AcquireReaderLock(MAX_LOCKTIME);
            }
            catch (Exception e)
            {
                return (QSSRESULT.L_BUSY);
            }

            OleDbCommand command = new OleDbCommand();
            command.CommandText = sqExecute;
            command.Connection = m_connection;
            object value = null;
            try
            {
                lock (m_connection)
                {
                    // ExecuteScalar returns the first column of the first row, or null when
                    // tmclock has no rows.
                    value = command.ExecuteScalar();
                }
            }
            finally
            {
                command.Dispose();
                m_connection_rwl.ReleaseReaderLock();
            }

            // An empty table or a NULL tmtime gives FAILED with tmTime left at 0.
            if (null == value || value == System.DBNull.Value)
            {
                return QSSRESULT.FAILED;
            }

            // Convert.ToInt32 accepts any numeric column type, so a stored 42 yields tmTime 42.
            tmTime = System.Convert.ToInt32(value);


            return QSSRESULT.OK;
        }

    }
}
