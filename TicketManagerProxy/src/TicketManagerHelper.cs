/*
 * Exposes a remote ticket manager through COM-callable methods that turn its results into uint
 * status codes. When initRemoting is set, init registers a channel and builds the proxy at once.
 * Otherwise init only stores the URL, and the first ticket call builds the proxy without
 * registering a channel. Exceptions are caught and returned as s_fail.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.InteropServices;
using SelraNix.ML.TicketManager.Base;

namespace TicketManagerProxy
{
	[Guid("F8EF8659-8809-4ab1-A930-C223A4D9018A"), ClassInterface(ClassInterfaceType.None), ComVisible(true)]
	public class TicketManagerHelper : ITicketManagerHelper
	{
		#region Constructor
		public TicketManagerHelper()
		{
		}
		#endregion

		#region Data
		const uint s_ok = 0u;
		const uint s_fail = 0x80004005u;
		ITicketManager tickman = null;
		string url;
		bool initializeRemoting = true;
		#endregion

		#region Private Methods
		void createTickMan(string url, bool initRemoting)
		{
			try 
			{
				if (initRemoting)
				{
					string lower = url.ToLower();
					System.Runtime.Remoting.Channels.IChannel channel = null;
					
					if (lower.StartsWith("ipc"))
					{
						channel = new System.Runtime.Remoting.Channels.Ipc.IpcChannel();
					}
					else
					{
						channel = new System.Runtime.Remoting.Channels.Tcp.TcpChannel();
					}
					ChannelServices.RegisterChannel(channel, false);
				}
			}
			catch {}
			// Errors from channel registration are swallowed above, so the proxy is still created.
			// Activator.GetObject does not contact the server, so a bad URL fails only on a later
			// call.
			tickman = (ITicketManager) Activator.GetObject(typeof(ITicketManager), url);
		}
		#endregion

		#region Public Methods: ITicketManagerHelper implementation
		public uint init(string url, bool initRemoting)
		{
			// After init with initRemoting false, the proxy is still null, so init can be called
			// again.
			if (tickman != null)
				return s_fail;

			try
			{
				if(initRemoting)
				{
					createTickMan(url, initRemoting);
				}
				this.url = url;
				this.initializeRemoting = initRemoting;
				return s_ok;
			}
			catch(Exception)
			{
				tickman = null;
				return s_fail;
			}
		}

		public uint addTicket(string itemid, out string ticketid, out string key)
		{
			key = null;
			ticketid = null;

			try
			{
				if (tickman == null)
				    createTickMan(url,false);
				QSSRESULT res = tickman.addTicket(itemid, out ticketid, out key);
				if (res == QSSRESULT.E_OK)
					return s_ok;
			}
			catch(Exception)
			{
			}
			return s_fail;
		}

		public uint getTicketStatus(string ticketid, string key, bool fdelete, out bool status)
		{
			status = false;
			try
			{
				if (tickman == null)
				    createTickMan(url,false);
				QSSRESULT res = tickman.getTicketStatus(ticketid, key, fdelete, out status);
				if (res == QSSRESULT.E_OK)
					return s_ok;
			}
			catch(Exception)
			{
			}
			return s_fail;
		}
		#endregion
	}
}
