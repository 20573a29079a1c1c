/*
 * Declares the COM-visible contract whose methods report success as uint codes and return tickets,
 * keys and status through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace TicketManagerProxy
{
	[Guid("AF480EF8-3DCF-4ef4-8386-0D7A9BBF2F01"), ComVisible(true)]
	public interface ITicketManagerHelper
	{
		uint init(string url, bool initRemoting);
		uint addTicket(string itemid, out string ticketid, out string key);
		uint getTicketStatus(string ticketid, string key, bool fdelete, out bool status);
	}
}
