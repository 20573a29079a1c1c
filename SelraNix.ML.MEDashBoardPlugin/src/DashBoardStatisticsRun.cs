/*
 * Provides Init and Close entry points whose bodies perform no work.
 */
namespace SelraNix.ML.MEDashBoardPlugin
{
	public class DashBoardStatisticsRun
	{
		public void Init()
		{

		}
		public void Close()
		{

		}
	}
}
