// Stand-in for the Jet compaction engine LANDETRO.Common.JetMaintenance2 (JetManClass, IJetMan,
// IJetManAsynchCompact) that the ticket manager's AsynchCompactionJob drives. The suite's Jet
// databases are SQLite files here (see stubs/OleDb), so startCompact writes a compacted copy of
// the named file to "<file>.new" with SQLite's VACUUM INTO, and terminateCompact interrupts it.
// Compiled into the using part as internal source.
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace LANDETRO.Common.JetMaintenance2
{
    internal interface IJetMan
    {
        void init(string param);
        void uninit();
    }

    internal interface IJetManAsynchCompact
    {
        void startCompact(string provider, string dataSource);
        void terminateCompact();
    }

    internal class JetManClass : IJetMan, IJetManAsynchCompact
    {
        private SqliteCommand m_command;
        private bool m_terminated;

        public void init(string param)
        {
            m_terminated = false;
        }

        public void uninit()
        {
        }

        public void startCompact(string provider, string dataSource)
        {
            string target = dataSource + ".new";
            File.Delete(target);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + dataSource))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "VACUUM INTO @target";
                    command.Parameters.AddWithValue("@target", target);
                    lock (this)
                    {
                        if (m_terminated)
                            throw new OperationCanceledException("Compaction terminated.");
                        m_command = command;
                    }
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    finally
                    {
                        lock (this)
                            m_command = null;
                    }
                }
            }
        }

        public void terminateCompact()
        {
            lock (this)
            {
                m_terminated = true;
                if (m_command != null)
                    m_command.Cancel();
            }
        }
    }
}
