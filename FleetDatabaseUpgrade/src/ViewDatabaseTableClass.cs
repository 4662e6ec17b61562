/*
 * Holds one view record as a set of string fields plus a list of its column entries. The
 * constructor sets every string to empty and creates the list, so callers can read fields or add
 * columns without null checks.
 */
using System;
using System.Collections.Generic;

namespace FleetDatabaseUpgrade
{
    public class ViewDatabaseTableClass
    {
        public String ViewId_Column_Item_String { get; set; }
        public String Name_Column_Item_String { get; set; }
        public String ViewType_Column_Item_String { get; set; }
        public String QueryRowFilter_Column_Item_String { get; set; }
        public String QuerySort_Column_Item_String { get; set; }
        public String QueryInformation_Column_Item_String { get; set; }
        public String Statistic_Column_Item_String { get; set; }
        public List<ViewColumnDatabaseTableClass> viewColumnDatabaseTableClass_instances { get; set; }

        public ViewDatabaseTableClass()
        {
            ViewId_Column_Item_String = "";
            Name_Column_Item_String = "";
            ViewType_Column_Item_String = "";
            QueryRowFilter_Column_Item_String = "";
            QuerySort_Column_Item_String = "";
            QueryInformation_Column_Item_String = "";
            Statistic_Column_Item_String = "";
            // The list starts with no entries, and each entry it later holds has its own two
            // strings starting empty.
            viewColumnDatabaseTableClass_instances = new List<ViewColumnDatabaseTableClass>();
        }
    }
}
