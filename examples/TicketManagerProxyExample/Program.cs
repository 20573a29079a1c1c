// Example caller of the ticket manager proxy (TicketManagerProxy) against the running example host: for each
// URL given (tcp://127.0.0.1:<RemotingPort>/TicketManager, ipc://<IpcPortName>/TicketManager) it
// adds a ticket and checks it as a caller of the library would.
using System;

using TicketManagerProxy;

namespace TicketManagerProxyExample
{
	class Program
	{
		static int Main(string[] args)
		{
			foreach (string url in args)
			{
				ITicketManagerHelper helper = new TicketManagerHelper();
				Console.WriteLine("{0}: init -> 0x{1:x}", url, helper.init(url, true));

				string ticketid, key;
				uint res = helper.addTicket("item-" + Guid.NewGuid().ToString("N"), out ticketid, out key);
				Console.WriteLine("addTicket -> 0x{0:x} ticket {1} key {2}", res, ticketid, key);

				bool status;
				res = helper.getTicketStatus(ticketid, key, false, out status);
				Console.WriteLine("getTicketStatus(right key) -> 0x{0:x} {1}", res, status);
				res = helper.getTicketStatus(ticketid, "wrong-key", false, out status);
				Console.WriteLine("getTicketStatus(wrong key) -> 0x{0:x} {1}", res, status);
				res = helper.getTicketStatus(ticketid, key, true, out status);
				Console.WriteLine("getTicketStatus(right key, fdelete) -> 0x{0:x} {1}", res, status);
				res = helper.getTicketStatus(ticketid, key, false, out status);
				Console.WriteLine("getTicketStatus after delete -> 0x{0:x} {1}", res, status);

				Console.WriteLine("second init -> 0x{0:x}", helper.init(url, true));
			}
			return 0;
		}
	}
}
