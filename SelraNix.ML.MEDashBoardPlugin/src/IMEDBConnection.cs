/*
 * Declares the two database back ends and the query contract that both connection classes
 * implement: mail totals and per-period series, each filtered by a FilterDurationType.
 */
namespace SelraNix.ML.MEDashBoardPlugin
{
	/// <summary>
	/// These values are produced by casting the configured backend number, so 0 and 1 must keep
	/// their meaning.
	/// </summary>
	internal enum DBtype
	{
		MSAccess = 0,
		MSSql = 1
	}

	internal interface IMEDBConnection
	{
		void Close();
		int getInboundEmailCount(FilterDurationType duration);
		int getSpamEmailCount(FilterDurationType duration);
		int getOutboundEmailCount(FilterDurationType duration);
		int[] getInboundEmail(FilterDurationType duration);
		int[] getOutboundEmail(FilterDurationType duration);
		int[] getSpamEmail(FilterDurationType duration);
		int[] getModuleCounts(FilterDurationType duration);
	}
}
