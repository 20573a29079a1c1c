namespace SelraNix.ML.TicketManager.Base
{
    /// <summary>
    /// Result codes of the ticket manager and its data access layer. E_OK is the name the proxy
    /// tests for the OK that the ticket manager returns; E2_WAITWRITECLEARANCE is the name the
    /// ticket layer retries on for the L_BUSY that the data access layer returns while compaction
    /// holds the database, so each pair is one value.
    /// </summary>
    public enum QSSRESULT
    {
        OK = 0,
        E_OK = OK,
        FAIL = 1,
        FAILED = 2,
        L_BUSY = 3,
        E2_WAITWRITECLEARANCE = L_BUSY
    }
}
