/*
 * Holds URI-shaped string constants that serve as property identifiers for the provider, metadata
 * directory, metadata and lock file names, and data source; no values are stored here.
 */
namespace SelraNix.ML.TicketManager
{
    public class QssDalSchema
    {
        #region const string
        public const string DALPROPID_PROVIDER = "http://qss/dal/provider";
        public const string DALPROPID_METADATADIR = "http://qss/dal/metadatadir";
        public const string DALPROPID_METADATAFILENAME = "http://qss/dal/metadatafilename";
        public const string DALPROPID_METADATALOCKFILENAME = "http://qss/dal/metadatalockfilename";
        public const string DALPROPID_DATASOURCE = "http://qss/dal/datasource";
        #endregion
    }
}
