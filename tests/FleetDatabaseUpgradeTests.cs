using System.Data.SqlClient;
using FleetDatabaseUpgrade;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BackEnd.Tests
{
    public class FleetDatabaseUpgradeTests : System.IDisposable
    {
        readonly SqlServerStandIn server = new SqlServerStandIn();

        static string[] TableSteps(string log)
        {
            // Captures the version text after "v" in each completed table step, in log order;
            // "...to database v4.02 completed!" yields "4.02".
            return Regex.Matches(log, @"Table structure upgrade to database v(\S+) completed!").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void UpgradeRunsEveryLaterTableStepOldestFirstAndStampsTheTarget()
        {
            string log = server.RunUpgrade();

            Assert.Equal(new[] { "3.5", "3.5.1", "4.0", "4.0.1", "4.02", "4.03", "4.04", "4.05", "4.06" }, TableSteps(log));
            Assert.Contains("Entire upgrade completed!", log);
            // Row joins the columns with commas, and the null DateOfLastVersionCheck joins as an
            // empty string, giving "4.06,".
            Assert.Equal("4.06,", server.Row("select BuildVersion, DateOfLastVersionCheck from Version"));
        }

        [Theory]
        [InlineData("9.9", new string[0])]
        [InlineData("4.06", new[] { "4.06" })]
        public void StoredVersionUnknownOrAtTheTargetRunsAtMostTheTargetStepAndStampsIt(string stored, string[] steps)
        {
            // Overwrites the stored version before the upgrade runs, so the tool starts from the
            // inlined version.
            server.Row("update Version set BuildVersion=@BuildVersion", new SqlParameter("@BuildVersion", stored));

            string log = server.RunUpgrade();

            Assert.Equal(steps, TableSteps(log));
            Assert.Contains("Entire upgrade completed!", log);
            Assert.Equal("4.06", server.Row("select BuildVersion from Version"));
        }

        [Fact]
        public void KitNumberMapTakesExactThenLowestPrefixMatchAndSkipsRetiredAndUnmatched()
        {
            server.RunUpgrade();

            string battery = "select RadioFamilyId, FM, TIA4950, UL2504Div2, CSA157, ATEX, NFPA from battery where kitn=@kitn";
            // Each expected string lists RadioFamilyId followed by the six certification flags, in
            // query order.
            Assert.Equal("3,1,0,1,0,0,1", server.Row(battery, new SqlParameter("@kitn", "PMNN4407A")));
            Assert.Equal("5,0,1,0,1,1,0", server.Row(battery, new SqlParameter("@kitn", "PMNN4409R")));
            Assert.Equal("0,0,0,0,0,0,0", server.Row(battery, new SqlParameter("@kitn", "PMNN4409X")));
            Assert.Equal("0,0,0,0,0,0,0", server.Row(battery, new SqlParameter("@kitn", "NNTN7777A")));
        }

        [Fact]
        public void ScriptSplitsAtGoLinesWithLfEndingsTrailingSpacesOrAtTheEnd()
        {
            // The script has LF-only endings, a trailing space after the first GO and a final GO
            // with no newline; reading "4.01" proves that both batches ran.
            DBLayer.RunScript("update dbo.version set BuildVersion='4.0'\nGO \nupdate dbo.version set BuildVersion='4.01'\nGO");

            Assert.Equal("4.01", server.Row("select BuildVersion from Version"));
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
