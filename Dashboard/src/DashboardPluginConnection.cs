/*
 * Passes dashboard data through from a plugin. Every data method calls
 * DashBoardStatistics.CreateInstance, asks the new instance for its remote dashboard object,
 * forwards one call and returns the result. The class keeps no fields, so nothing is shared or
 * cached between calls. Init and Close are empty, so callers need no set-up or tear-down order.
 */
using System;
using SelraNix.ML.MEDashBoardPlugin;
using System.Runtime.Remoting.Lifetime;

namespace Dashboard
{
	class DashboardPluginConnection
	{
		public DashboardPluginConnection()
		{

		}

		public void Init()
		{
		}

		public IServiceStatus[] getGFIservicesStatus()
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			return IRDashboardObject.getServicesStatus();
		}

		/// <summary>
		/// reset_list is set by the remote getMTAlogging call and handed back to the caller
		/// unchanged, together with the entries.
		/// </summary>
		public MTALogEntry[] UpdateMTA(out bool reset_list)
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			// The remote call returns an untyped list. ToArray with typeof(MTALogEntry) builds an
			// array of that element type, so the cast to MTALogEntry[] holds as long as every
			// element is an MTALogEntry.
			return (MTALogEntry[])IRDashboardObject.getMTAlogging(out reset_list).ToArray(typeof(MTALogEntry));
		}

		public MTALogEntry[] UpdateMTAAllItems()
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			// The same conversion as UpdateMTA, but it uses getMTAloggingAll and has no reset
			// flag.
			return (MTALogEntry[])IRDashboardObject.getMTAloggingAll().ToArray(typeof(MTALogEntry));
		}

		public string UpdateP2E(Boolean LoadAll)
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			// LoadAll is passed through unchanged, and the log comes back as one string.
			return IRDashboardObject.getP2Elogging(LoadAll);
		}

		public void Close()
		{
		}

		/// <summary>
		/// Duration is forwarded unchanged, and the count array is returned as the remote object
		/// builds it. The three methods below follow the same pattern.
		/// </summary>
		public int[] getEmailsCounts(FilterDurationType Duration)
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			return IRDashboardObject.getEmailsCounts(Duration);
		}

		public int[] getInboundEmails(FilterDurationType Duration)
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			return IRDashboardObject.getInboundEmails(Duration);
		}

		public int[] getOutboundEmails(FilterDurationType Duration)
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			return IRDashboardObject.getOutboundEmails(Duration);
		}

		public int[] getSpamEmails(FilterDurationType Duration)
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			return IRDashboardObject.getSpamEmails(Duration);
		}

		public int[] getModuleCounts(FilterDurationType Duration)
		{
			IDashBoard LANDETRODashboardPlugin = DashBoardStatistics.CreateInstance();
			IRemoteDashboardObject IRDashboardObject = LANDETRODashboardPlugin.getRemoteDashboardObject();
			return IRDashboardObject.getModuleCounts(Duration);
		}
	}
}
