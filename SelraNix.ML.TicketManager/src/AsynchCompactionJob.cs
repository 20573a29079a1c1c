/*
 * Runs a database compaction through a JetManClass object and reports the result by setting one
 * slot of a shared ManualResetEvent array. The caller calls init, then runJob on a worker thread,
 * may call terminateRunningJob to stop the compaction, and calls uninit afterwards.
 */
using System;
using System.Diagnostics;
using System.Threading;
using LANDETRO.Common.JetMaintenance2;

namespace SelraNix.ML.TicketManager
{
    public class AsynchCompactionJob
    {
        /// <summary>
        /// runJob sets index 1 on success, 2 on error and 3 on abort, so the array needs at least
        /// four events.
        /// </summary>
        private ManualResetEvent[] m_jobEvents;
        private String m_strProvider;
        private String m_strDataSource;
        private JetManClass m_jetMan;

        public AsynchCompactionJob(ManualResetEvent[] jobEvents, String strProvider, String strDataSource)
        {
            m_jobEvents = jobEvents;
            m_strProvider = strProvider;
            m_strDataSource = strDataSource;
            m_jetMan = new JetManClass();
        }

        public void init()
        {
            ((IJetMan)m_jetMan).init("");
        }
        public void uninit()
        {
            ((IJetMan)m_jetMan).uninit();
        }
        public void terminateRunningJob()
        {
            ((IJetManAsynchCompact)m_jetMan).terminateCompact();
        }
        [MTAThreadAttribute()]
        public void runJob()
        {
            IJetManAsynchCompact jetManAsynchCompact = null;
            // An abort during the interface cast still signals slot 3, then returns before any
            // compaction starts.
            try
            {
                jetManAsynchCompact = ((IJetManAsynchCompact)m_jetMan);
            }
            catch (ThreadAbortException e)
            {
                Trace.WriteLine("ThreadAbortException..." + e.Message);
                //signal the job is terminated
                m_jobEvents[3].Set();
                return;
            }
            try
            {
                Trace.WriteLine("Compacting database...");
                Thread.Sleep(TimeSpan.FromSeconds(10));
                // Slot 1 is set only after this call returns.
                jetManAsynchCompact.startCompact(m_strProvider, m_strDataSource);
                Trace.WriteLine("Compacting database...ok");
                m_jobEvents[1].Set();
            }
            catch (ThreadAbortException e)
            {
                Trace.WriteLine("ThreadAbortException..." + e.Message);
                //signal the job is terminated
                m_jobEvents[3].Set();
            }
            catch (Exception e)
            {
                // Other failures set slot 2 and are not rethrown.
                Trace.WriteLine("Error:Compacting database..." + e.Message);
                m_jobEvents[2].Set();
            }
        }
    }
}
