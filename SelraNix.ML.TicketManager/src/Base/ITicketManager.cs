using System;

namespace SelraNix.ML.TicketManager.Base
{
    /// <summary>
    /// The ticket manager as its remote callers see it.
    /// </summary>
    public interface ITicketManager
    {
        QSSRESULT addTicket(String itemid, out String ticketid, out String key);

        QSSRESULT getTicketStatus(String ticketid, String key, bool delete, out bool status);
    }
}
