using System;
using System.Data;

namespace SelraNix.ML.TicketManager.Base
{
    /// <summary>
    /// Typed data set of new tickets: its one table, ticketmanager, has the columns that the
    /// insert adapter maps to ticketstore.
    /// </summary>
    public class DataSetTicketManager : DataSet
    {
        public DataSetTicketManager()
        {
            DataSetName = "DataSetTicketManager";
            DataTable table = new DataTable("ticketmanager");
            table.Columns.Add("tick_instime", typeof(int));
            table.Columns.Add("tick_id", typeof(string));
            table.Columns.Add("tick_itemid", typeof(string));
            table.Columns.Add("tick_key", typeof(string));
            table.Columns.Add("tick_ttl", typeof(int));
            Tables.Add(table);
        }
    }
}
