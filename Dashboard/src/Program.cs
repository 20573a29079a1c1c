/*
 * Exercises the dashboard plug-in from the console. It opens a plug-in connection and the remote
 * dashboard object, then prints the service states, the transfer and download logs, the e-mail and
 * module counts for one duration, and the licence status. It closes the two in reverse order.
 * Every query goes through the same connection, so Init comes before the first query and Close
 * after the last.
 */
using System;
using SelraNix.ML.MEDashBoardPlugin;

namespace Dashboard
{
	/// <summary>
	/// Runs each query of the dashboard plug-in once, for the duration named on the command line
	/// (Today, Week or Month; Today by default), and prints what comes back.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// Enum.Parse with ignoreCase true takes "week" as Week; an unknown name throws
			// ArgumentException before any query runs.
			FilterDurationType duration = args.Length > 0 ? (FilterDurationType)Enum.Parse(typeof(FilterDurationType), args[0], true) : FilterDurationType.Today;
			DashboardPluginConnection connection = new DashboardPluginConnection();
			connection.Init();
			IRemoteDashboardObject plugin = DashBoardStatistics.CreateInstance().getRemoteDashboardObject();
			plugin.OpenDB();

			foreach (IServiceStatus status in connection.getGFIservicesStatus())
				Console.WriteLine("Service: " + (status == null ? "" : status.GetServiceStatusString() + " (" + status.GetServicecontrollerstatus() + ")"));

			bool reset_list;
			MTALogEntry[] entries = connection.UpdateMTA(out reset_list);
			Console.WriteLine("Transfer log (reset_list " + reset_list + "):");
			Print(entries);
			Console.WriteLine("Transfer log, all:");
			Print(connection.UpdateMTAAllItems());
			Console.WriteLine("Download log:");
			Console.WriteLine(connection.UpdateP2E(true));

			Console.WriteLine("Counts (inbound, spam, outbound) " + duration + ": " + string.Join(" ", connection.getEmailsCounts(duration)));
			Console.WriteLine("Inbound: " + string.Join(" ", connection.getInboundEmails(duration)));
			Console.WriteLine("Outbound: " + string.Join(" ", connection.getOutboundEmails(duration)));
			Console.WriteLine("Spam: " + string.Join(" ", connection.getSpamEmails(duration)));
			Console.WriteLine("Modules: " + string.Join(" ", connection.getModuleCounts(duration)));

			ServiceStatusIcon icon = ServiceStatusIcon.None;
			string text = "";
			// icon and text go by ref, so they keep None and the empty string unless
			// getLicenseStatus assigns them.
			bool licence = plugin.getLicenseStatus(ref icon, ref text);
			Console.WriteLine("Licence: " + licence + " " + icon + " " + text);

			plugin.CloseDB();
			connection.Close();
		}

		/// <summary>
		/// Prints one tab-separated line per entry, with the two message types joined as
		/// "type/type2"; an empty array prints nothing.
		/// </summary>
		static void Print(MTALogEntry[] entries)
		{
			foreach (MTALogEntry e in entries)
				Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}", e.ReceivedTime, e.ProcessedTime, e.EngineID, e.MessageType + "/" + e.MessageType2, e.Sender, e.Recipient, e.MessageID, e.Subject, e.Description);
		}
	}
}
