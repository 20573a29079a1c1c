/*
 * Names the three time windows by which the statistics queries are filtered.
 */
namespace SelraNix.ML.MEDashBoardPlugin
{
    public enum FilterDurationType
    {
        Today = 0,
        Week = 1,
        Month = 2
    }
}
