// Stand-in for the Symantec Management Platform's data class rows (the host program's API, not served).
using System.Collections.Generic;

namespace Altiris.NS.ResourceManagement
{
    public class DataClassRow
    {
        internal readonly List<DataClassColumn> Columns = new List<DataClassColumn>();

        public void AddColumn(DataClassColumn column)
        {
            Columns.Add(column);
        }
    }

    public class DataClassColumn
    {
        internal readonly string Name;
        internal readonly string Value;

        public DataClassColumn(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
