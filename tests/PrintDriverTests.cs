/*
 * Checks that the print driver, reached through its IPrintDriver interface, reports the region
 * "EM".
 */
using Pritatro.FleetManagement.DataModel;
using Xunit;

namespace BackEnd.Tests
{
    public class PrintDriverTests
    {
        [Fact]
        public void HostGetsTheRegionThroughIPrintDriver()
        {
            IPrintDriver driver = new Pritatro.FleetManagement.PrintDriver.PrintDriver();
            Assert.Equal("EM", driver.GetRegion());
        }
    }
}
