using System;
using ML.Remoting;
using System.Diagnostics;
using System.Runtime.Remoting.Lifetime;
namespace SelraNix.ML.MEDashBoardPlugin
{
	/// <summary>
	/// Remoted entry point for the dashboard; all statistics calls go through the object returned
	/// by getRemoteDashboardObject.
	/// </summary>
	public class DashBoardStatistics : MarshalByRefObject, IDashBoard, IRemotingComponent
	{
		IRemoteDashboardObject m_IRemoteDashboardObject = new StatisticsServerObject();
		private const string CATEGORY = "MEDashBoardPlugin";
		private static DashBoardStatistics instance=null;
		
		public IRemoteDashboardObject getRemoteDashboardObject()
		{
			return m_IRemoteDashboardObject;
		}

		public DashBoardStatistics()
		{
			Trace.WriteLine("DashBoardStatistics::DashBoardStatistics()", CATEGORY);
			// Only the first constructed object is remembered, so later constructions do not
			// replace the instance CreateInstance hands out.
			if(instance == null)
			{
				instance = this;
			}
		}

		/// <summary>
		/// classes using IRemotingComponent Interface should implement Init()
		/// this will be invoked just after client retreives IRemotingComponent reference from 
		/// our Remoting library 
		/// </summary>
		public bool Init(string ConfigDir)
		{
			return true;
		}

		/// <summary>
		/// all IRemotingComponent should implement it 
		/// invoked just before releasing IRemotingComponent reference
		/// </summary>
		public void UnInit()
		{
		}

		/// <summary>
		/// Returns the remembered instance when one exists, so repeated calls share one object.
		/// </summary>
		public static IDashBoard CreateInstance()
		{
			if(instance != null)
			{
				return instance;
			}
			return new DashBoardStatistics();
		}

		// Return null so the remoted object never expires
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
