/*
 * Implements IPrintDriver with a region lookup returning one constant code.
 */
using Pritatro.FleetManagement.DataModel;

namespace Pritatro.FleetManagement.PrintDriver
{
    public class PrintDriver : IPrintDriver
    {
        public string GetRegion()
        {
            return "EM";
        }
    }
}
