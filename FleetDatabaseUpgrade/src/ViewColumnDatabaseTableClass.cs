/*
 * Holds one view column as a name string and a sort-order string, both set to empty rather than
 * null on construction.
 */
using System;

namespace FleetDatabaseUpgrade
{
    public class ViewColumnDatabaseTableClass
    {
        public String ColumnName_Column_Item_String { get; set; }
        public String SortOrder_Column_Item_String { get; set; }

        public ViewColumnDatabaseTableClass()
        {
            ColumnName_Column_Item_String = "";
            SortOrder_Column_Item_String = "";
        }
    }
}
