using System;
using System.Collections;
using System.ServiceProcess;


namespace SelraNix.ML.MEDashBoardPlugin
{
	public interface IDashBoard
	{
		IRemoteDashboardObject getRemoteDashboardObject();
	}

	public enum LogEntryEngineID
	{
		/// <summary>
		/// TNEF reassembly
		/// </summary>
		TRNS = 1,
		/// <summary>
		/// Invoked SMTP Service
		/// </summary>
		SMTP = 5
	}

	/// <summary>
	/// Logged Message Direction
	/// </summary>
	public enum LogEntryMessageDirection
	{
		Inbound = 1,
		Outbound = 2
	}

	/// <summary>
	/// Identifies the type of message log
	/// </summary>
	[Flags]
	public enum LogEntryMessageType
	{
		/// <summary>
		/// This is an information detail type message, requires no special treatment
		/// </summary>
		Information = 0x01,
		/// <summary>
		/// This notice has been generated because the e-mail has been blocked from further processing
		/// </summary>
		Blocked = 0x2,
		/// <summary>
		/// E-mail sender or recepient has been whitelisted
		/// </summary>
		WhiteListed = 0x4,
		/// <summary>
		/// Indicates that an error has been encountered recently in engine
		/// </summary>
		Error = 0x08
	}

	/// <summary>
	/// Log entry can be marked with following status. Log widget or class
	/// doesn't support two datetime entries one for recieved and one for processed
	/// thus this field
	/// </summary>
	public enum LogEntryStatus
	{
		/// <summary>
		/// The current log entry's date time field is for recieved
		/// </summary>
		Recieved = 0x1,
		/// <summary>
		/// THe log entry's date time field is for processed
		/// </summary>
		Processed = 0x2
	}

	public enum MailServerType
	{
		IIS5_6=0,
		Exchange2000=1,
		Exchange2003=2,
		Exchange2007=3
	}
	
	public enum PluginIDs
	{
		Blacklist=1,
		Header_Checking,
		Keyword_Checking,
		Bayesian,
		DNS_Blacklist,
		SPF,
		Dir_Harvest,
		URL_Blacklist,
		Anti_Phishing=10,
		SpamRazer
	}

	/// <summary>
	/// Each entry pairs a localized sentence with the raw status for choosing an icon.
	/// </summary>
	public interface IServiceStatus
	{
		string GetServiceStatusString();
		ServiceControllerStatus GetServicecontrollerstatus();
	}

	/// <summary>
	/// Contract shared by dashboard clients over remoting; changing a signature breaks clients
	/// built against it.
	/// </summary>
	public interface IRemoteDashboardObject
	{
		void Close();
		IServiceStatus[] getServicesStatus();
		ArrayList getMTAlogging(out bool reset_list);
		ArrayList getMTAloggingAll();
		string getP2Elogging(bool LoadAll);
		int[] getEmailsCounts(FilterDurationType Duration);
		int[] getInboundEmails(FilterDurationType Duration);
		int[] getOutboundEmails(FilterDurationType Duration);
		int[] getSpamEmails(FilterDurationType Duration);
		int[] getModuleCounts(FilterDurationType Duration);
		void OpenDB();
		void CloseDB();
		bool getLicenseStatus(ref ServiceStatusIcon icon, ref string s);
	}

    public enum ServiceStatusIcon
    {
        /// <summary>
        /// No warnings, flags etc. will be shown on the status icon
        /// </summary>
        None,
        /// <summary>
        /// A nice bright yellow flag will be shown on the status icon
        /// </summary>
        Warning,
        /// <summary>
        /// A red cross will be shown on the status icon
        /// </summary>
        Error
    }
}
