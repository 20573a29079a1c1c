/*
 * Exposes the ticket store as a remotable service that keeps one process-wide instance and hands
 * every ticket call to a TMOleDB. Init must run before the other calls: it builds the Jet database
 * path from the ProductPath setting, creates and initialises the TMOleDB, and reports exceptions
 * as false. addTicket and getTicketStatus wrap the DAL calls and log the outcome, and turn any
 * exception into FAIL with empty or false out values. UnInit stops the DAL.
 */
#region

using System;
using System.Collections;
using SelraNix.ML.TicketManager.Base;
using SelraNix.ML.TicketManager.Debug;

#endregion

namespace SelraNix.ML.TicketManager
{
    public class TicketManager : MarshalByRefObject, global::ML.Remoting.IRemotingComponent, ITicketManager
    {
        // private
        private TMOleDB tickmanDAL;
        private IMcx m_mcx;
        // singleton
        private static TicketManager _instance;
        /// <summary>
        /// Guards _instance in both the constructor and CreateInstance.
        /// </summary>
        private static object _classLock = typeof (TicketManager);

        public TicketManager()
        {
            // Only the first instance constructed is recorded, and later ones still work on their
            // own. When CreateInstance runs this constructor it already holds this lock, and the
            // lock re-enters on the same thread instead of blocking.
            lock (_classLock)
            {
                if (_instance == null)
                {
                    _instance = this;
                }
            }

            // Each instance opens its own trace context, whether or not it became the recorded
            // instance.
            m_mcx = new McxImpl("TicketManager");
            m_mcx.initContext(TRACERTYPE.TRACER_DBGVIEW);
        }

        override public object InitializeLifetimeService()
        {
            // A null lease gives the remoting object an unlimited lifetime, so it is not
            // disconnected while idle.
            return null;
        }

        public bool Init(string ConfigDir)
        {
            // the "ConfigDir" parameter is not used
            string ProductPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
            // Example: a ProductPath of P yields the database file P\data\ticketmgr.mdb.
            string DataDir = System.IO.Path.Combine(ProductPath, "data");
            string metaDBfilename = "ticketmgr.mdb";
            string metaDBlockfilename = "ticketmgr.ldb";
            string fullMetaDBfilename = System.IO.Path.Combine(DataDir, metaDBfilename);
            m_mcx.logDebugInfo("TicketManager::init starting...");


            try
            {
                tickmanDAL = new TMOleDB(m_mcx);
            }
            catch (Exception ex)
            {
                m_mcx.logDebugError("TicketManager::Exception " + ex.Message);
                return false;
            }

            Hashtable tmDalCnfg = new Hashtable();
            // The Jet 4.0 provider opens Access .mdb files, and the matching .ldb lock file name
            // is passed alongside.
            tmDalCnfg[QssDalSchema.DALPROPID_PROVIDER] = "Microsoft.Jet.OLEDB.4.0";
            tmDalCnfg[QssDalSchema.DALPROPID_METADATAFILENAME] = metaDBfilename;
            tmDalCnfg[QssDalSchema.DALPROPID_METADATALOCKFILENAME] = metaDBlockfilename;
            tmDalCnfg[QssDalSchema.DALPROPID_METADATADIR] = DataDir;
            tmDalCnfg[QssDalSchema.DALPROPID_DATASOURCE] = fullMetaDBfilename;

            try
            {
                // Exceptions from this step are logged and reported as false, like those from
                // creating the DAL.
                tickmanDAL.initTicketManagerDAL(tmDalCnfg);
            }
            catch (Exception ex)
            {
                m_mcx.logDebugError("TicketManager::Exception " + ex.Message);
                return false;
            }
            m_mcx.logDebugInfo("TicketManager::init...OK");
            return true;
        }

        public void UnInit()
        {
            // Needs a successful Init first, since tickmanDAL is created there.
            tickmanDAL.uninitTicketManagerDAL();
            m_mcx.logDebugInfo("TicketManager::uninit end...OK");
        }

        public QSSRESULT addTicket(
            String itemid,
            out String ticketid,
            out String key)
        {
            QSSRESULT ret;
            try
            {
                // Passes 0 for qsstime, and the ticket id is logged only once the DAL call has
                // returned.
                ret = tickmanDAL.addTicket(itemid, 0, out ticketid, out key);
                m_mcx.logDebugInfo(string.Format("AddTicket: {0}", ticketid));
            }
            catch (Exception ex)
            {
                ticketid = "";
                key = "";
                m_mcx.logDebugError("ADD EXCEPTION: " + ex.Message);
                return QSSRESULT.FAIL;
            }

            return ret;
        }

        public QSSRESULT getTicketStatus(
            String ticketid,
            String key,
            bool delete,
            out bool status)
        {
            QSSRESULT ret;
            try
            {
                // The status is logged only when the call returns without an exception.
                ret = tickmanDAL.getTicketStatus(ticketid, key, delete, out status);
                m_mcx.logDebugInfo(string.Format("TicketStat: {0} -> {1} ", ticketid, status));
            }
            catch (Exception ex)
            {
                status = false;
                m_mcx.logDebugError("GET EXCEPTION: " + ex.Message);
                return QSSRESULT.FAIL;
            }
            return ret;
        }

        /// <summary>
        /// Returns the instance recorded by the first constructor run, and constructs one only if
        /// none exists yet.
        /// </summary>
        public static ITicketManager CreateInstance()
        {
            lock (_classLock)
            {
                if (_instance == null)
                {
                    _instance = new TicketManager();
                }
            }
            return _instance;
        }
    }
}
