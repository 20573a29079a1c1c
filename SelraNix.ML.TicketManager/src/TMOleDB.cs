/*
 * Stores short-lived access tickets in an OLE DB table named ticketstore, where each row binds a
 * random ticket id and key to an item id, an insertion time and a time-to-live.
 * initTicketManagerDAL runs first: it reads the TTL from configuration, initialises the shared
 * DalOleDBCore and starts an hourly timer, and uninitTicketManagerDAL stops that timer and closes
 * the core. Adding, checking, deleting and expiring tickets all go through the core, and each core
 * call that returns E2_WAITWRITECLEARANCE is repeated after waitWriteClearance until another
 * result comes back. On each tick the timer deletes rows whose insertion time plus TTL lies before
 * the core's current time.
 */
#region

using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Timers;
using SelraNix.ML.TicketManager.Base;
using SelraNix.ML.TicketManager.Debug;

#endregion

namespace SelraNix.ML.TicketManager
{
    public interface IDalTicketManager
    {
        /// <summary>
        /// initializes the ticket manager DB
        /// </summary>
        /// <param>
        /// IDictionary dalProps - initialization information
        /// </param>
        /// <returns>
        /// QSSRESULT by definition
        /// </returns>
        QSSRESULT initTicketManagerDAL(IDictionary dalProps);

        /// <summary>
        /// uninitializes the ticket manager DB
        /// </summary>
        /// <returns>
        /// QSSRESULT by definition
        /// </returns>
        QSSRESULT uninitTicketManagerDAL();

        /// <summary>
        /// gets a ticket and its status
        /// </summary>
        /// <param>
        /// string ticketid - TICKETID generated during addTicket
        /// string key - KEY required to access ticket
        /// bool delete - the ticket to be removed upon access (deleting)
        /// </param>
        /// <out>
        /// bool status - returned
        /// </out>
        /// <returns>
        /// QSSRESULT by definition
        /// </returns>
        QSSRESULT getTicketStatus(string ticketid, string key, bool delete, out bool status);

        /// <summary>
        /// adds a ticket to the ticket manager
        /// </summary>
        /// <param>
        /// string itemid - ID of the item in ITEMSTORE
        /// </param>
        /// <out>
        /// string ticketid - Generated ticket ID
        /// string key - GUID required to access tickets
        /// </out>
        /// <returns>
        /// QSSRESULT by definition
        /// </returns>
        QSSRESULT addTicket(string itemid, long qsstime, out string ticketid, out string key);
    }

    internal class TMOleDB : IDalTicketManager
    {
        /// <summary>
        /// Shared by every method and also the source of the current time, so it must be
        /// initialised by initTicketManagerDAL before tickets are added, checked or expired.
        /// </summary>
        private DalOleDBCore tickmanDal;
        private IMcx m_mcx;

        // timer
        private Timer ttlTimer;
        /// <summary>
        /// Written into each new row's tick_ttl and added to tick_instime by the expiry query, so a
        /// change here only affects tickets added afterwards.
        /// </summary>
        private Int64 ttl = 1; // by default ttl - 1 hour

        public TMOleDB(IMcx mcx)
        {
            m_mcx = mcx;
            tickmanDal = new DalOleDBCore(m_mcx);
        }

        public QSSRESULT initTicketManagerDAL(IDictionary dalProps)
        {
            string ttlStr;
            try
            {
                // A missing or empty TickManTime gives 1, values below 1 are raised to 1, and text
                // that Convert.ToInt32 rejects, such as "abc" or a number beyond Int32, lands in
                // the catch and also gives 1; "3" gives 3.
                ttlStr = System.Configuration.ConfigurationSettings.AppSettings["TickManTime"];
                if (ttlStr == null || ttlStr == "")
                {
                    ttlStr = "1";
                }
                ttl = System.Convert.ToInt32(ttlStr);
                if (ttl < 1)
                {
                    ttl = 1;
                }
            }
            catch (Exception ex)
            {
                ttl = 1;
            }

            // The core's result is handed back to the caller, and the timer below is started after
            // this call whatever that result is.
            QSSRESULT ret = tickmanDal.initDalTicketMan(dalProps);

            // start timer
            ttlTimer = new Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default,
            // so the expiry handler runs every interval, concurrently with calls to the other
            // methods.
            ttlTimer.Elapsed += new ElapsedEventHandler(ttlTimer_Elapsed);
            // 60 mins
            ttlTimer.Interval = 60*60*1000;

            ttlTimer.Enabled = true;
            ttlTimer.Start();
            return ret;
        }

        /// <summary>
        /// Expects initTicketManagerDAL to have run, since ttlTimer is created there; the timer is
        /// stopped before the core is closed so no new expiry pass begins afterwards.
        /// </summary>
        public QSSRESULT uninitTicketManagerDAL()
        {
            //stop timer
            ttlTimer.Enabled = false;
            ttlTimer.Stop();
            return tickmanDal.uninitDalTicketMan();
        }

        public QSSRESULT addTicket(String itemid, long qsstime, out String ticketid, out String key)
        {
            QSSRESULT ret;
            int insTime;
            // The insertion time comes from the core rather than the local clock, so it shares a
            // time base with the curTime used by the expiry query.
            ret = tickmanDal.getTMTime(out insTime);
            while (ret == QSSRESULT.E2_WAITWRITECLEARANCE)
            {
                tickmanDal.waitWriteClearance();
                ret = tickmanDal.getTMTime(out insTime);
            }
            // On any other result both out values are empty strings and no row is written.
            if (ret != QSSRESULT.OK)
            {
                ticketid = "";
                key = "";
                return ret;
            }

            // Two independent GUIDs in the 36-character hyphenated form: the ticket id locates the
            // row, and the key must be presented to getTicketStatus for the ticket to validate.
            ticketid = Guid.NewGuid().ToString();
            key = Guid.NewGuid().ToString();

            DataSet tmDset = null;
            QSSRESULT addret;
            // The new row goes into the first table of the DataSet the core supplies, and that
            // same DataSet is then passed to insertTMItem to be written.
            tickmanDal.getDataSetTicketManager(out tmDset);
            DataTable tmDtable = tmDset.Tables[0];
            DataRow tmRow = tmDtable.NewRow();

            tmRow["tick_id"] = ticketid;
            tmRow["tick_itemid"] = itemid;
            tmRow["tick_key"] = key;
            tmRow["tick_ttl"] = ttl;
            tmRow["tick_instime"] = insTime;
            tmDtable.Rows.Add(tmRow);
            addret = tickmanDal.insertTMItem(tmDset);
            while (addret == QSSRESULT.E2_WAITWRITECLEARANCE)
            {
                tickmanDal.waitWriteClearance();
                addret = tickmanDal.insertTMItem(tmDset);
            }

            return QSSRESULT.OK;
        }

        public QSSRESULT getTicketStatus(String ticketid, String key, bool delete, out bool status)
        {
            // Stays false on every path except an exact key match.
            status = false;

            QSSRESULT ret;
            // OleDb binds ? placeholders by position, so the one parameter added below fills
            // tick_id.
            OleDbCommand sqlCmd = new OleDbCommand();
            sqlCmd.CommandText = "SELECT * FROM ticketstore WHERE (tick_id = ?);";

            OleDbParameter param = new OleDbParameter();
            param.SourceColumn = "tick_id";
            param.Value = ticketid;
            param.OleDbType = OleDbType.VarWChar;
            param.Size = 255;
            sqlCmd.Parameters.Add(param);

            DataSet msgDset;
            ret = tickmanDal.getDataSetFromCommand(sqlCmd, out msgDset);

            while (ret == QSSRESULT.E2_WAITWRITECLEARANCE)
            {
                tickmanDal.waitWriteClearance();
                ret = tickmanDal.getDataSetFromCommand(sqlCmd, out msgDset);
            }

            // No table or no row means the id is unknown, or the ticket was already deleted or
            // expired; this still returns OK, with status false.
            if (msgDset.Tables.Count == 0 || msgDset.Tables[0].Rows.Count == 0)
            {
                return QSSRESULT.OK;
            }

            DataRow ticketRow = msgDset.Tables[0].Rows[0];
            // String == compares ordinally, so the key must match exactly, including case; only
            // the first matching row is examined.
            if ((string) ticketRow["tick_key"] == key)
            {
                status = true;
            }
            else
            {
                return QSSRESULT.OK;
            }

            // Deletion happens only after a key match, so presenting a wrong key never removes a
            // ticket.
            if (delete == true)
            {
                deleteTicket(ticketid);
            }
            return QSSRESULT.OK;
        }

        /// <summary>
        /// Removes every row with the given tick_id, retrying while the core asks to wait, and then
        /// reports OK.
        /// </summary>
        private QSSRESULT deleteTicket(String ticketid)
        {
            QSSRESULT ret;
            OleDbCommand sqlCmd = new OleDbCommand();
            sqlCmd.CommandText = "DELETE FROM ticketstore WHERE (tick_id = ?);";

            OleDbParameter param = new OleDbParameter();
            param.SourceColumn = "tick_id";
            param.Value = ticketid;
            param.OleDbType = OleDbType.VarWChar;
            sqlCmd.Parameters.Add(param);

            ret = tickmanDal.executeNonQueryCommand(sqlCmd);

            while (ret == QSSRESULT.E2_WAITWRITECLEARANCE)
            {
                tickmanDal.waitWriteClearance();
                ret = tickmanDal.executeNonQueryCommand(sqlCmd);
            }

            return QSSRESULT.OK;
        }

        /// <summary>
        /// Runs once per timer interval on a timer thread, independently of callers.
        /// </summary>
        private void ttlTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_mcx.logDebugInfo("TTL Elapsed....");
            int curTime;
            QSSRESULT ret = tickmanDal.getTMTime(out curTime);
            while (ret == QSSRESULT.E2_WAITWRITECLEARANCE)
            {
                tickmanDal.waitWriteClearance();
                ret = tickmanDal.getTMTime(out curTime);
            }

            OleDbCommand sqlCmd = new OleDbCommand();
            // Example: a row with tick_instime 100 and tick_ttl 1 is deleted when curTime is 102,
            // because 101 < 102, but is kept when curTime is 101, because 101 < 101 is false.
            sqlCmd.CommandText = "DELETE FROM ticketstore WHERE (tick_instime + tick_ttl) < ?;";

            OleDbParameter param = new OleDbParameter();
            param.Value = curTime;
            param.OleDbType = OleDbType.Integer;
            sqlCmd.Parameters.Add(param);

            QSSRESULT queryResult;
            queryResult = tickmanDal.executeNonQueryCommand(sqlCmd);

            while (queryResult == QSSRESULT.E2_WAITWRITECLEARANCE)
            {
                tickmanDal.waitWriteClearance();
                queryResult = tickmanDal.executeNonQueryCommand(sqlCmd);
            }
            m_mcx.logDebugInfo("TTL Elapsed....ok");
        }
    }
}
