// Stand-in for the Symantec Management Platform's item store (the host program's API, not served).
using System;
using System.Data;
using System.Data.SqlClient;
using Altiris.NS.ContextManagement;

namespace Altiris.NS.ItemManagement
{
    public class Item
    {
        private Item()
        {
        }

        public static Item GetItem(Guid guid)
        {
            DataTable dt = new DataTable();
            using (DatabaseContext context = DatabaseContext.GetContext())
            {
                ((SqlDataAdapter)context.CreateDataAdapter(string.Format("select Guid from vItem where Guid = '{0}'", guid))).Fill(dt);
            }
            if (dt.Rows.Count == 0)
            {
                throw new ArgumentException("The item " + guid + " does not exist.");
            }
            return new Item();
        }
    }
}
