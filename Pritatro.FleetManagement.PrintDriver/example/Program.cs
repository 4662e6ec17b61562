using System;
using Pritatro.FleetManagement.DataModel;

namespace PrintDriverExample
{
    /// <summary>
    /// Does the host's part: takes the driver through IPrintDriver and prints its region.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            IPrintDriver driver = new Pritatro.FleetManagement.PrintDriver.PrintDriver();
            Console.WriteLine(driver.GetRegion());
        }
    }
}
