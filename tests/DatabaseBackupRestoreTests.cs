using System.Data.SqlClient;
using System.IO;
using DatabaseGuiTool;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// DatabaseBackup and DatabaseRestore called as DbBackupRestore calls them, the instance's
    /// Backup folder in ConstantString.InputSourcePath with its Data folder beside it.
    /// </summary>
    public class DatabaseBackupRestoreTests : System.IDisposable
    {
        readonly SqlServerStandIn server = new SqlServerStandIn();
        readonly string backupFolder;
        readonly string dataFolder;

        public DatabaseBackupRestoreTests()
        {
            backupFolder = Directory.CreateDirectory(Path.Combine(server.Folder, "MSSQL", "Backup")).FullName;
            dataFolder = Directory.CreateDirectory(Path.Combine(server.Folder, "MSSQL", "Data")).FullName;
            ConstantString.InputSourcePath = backupFolder;
        }

        [Fact]
        public void RestoreBringsBackTheDatabaseAsItWasAtTheBackup()
        {
            string backupFile = Path.Combine(backupFolder, ConstantString.DefaultOutFileName);
            new DatabaseBackup(SqlServerStandIn.Server, backupFile).StartBackup();
            Assert.True(File.Exists(backupFile));
            // Changes the row after the backup, so the 9 asserted below shows that the restore
            // undid this change.
            server.Row("update battery set RadioFamilyId=@RadioFamilyId where kitn=@kitn", new SqlParameter("@RadioFamilyId", "42"), new SqlParameter("@kitn", "PMNN4407A"));

            new DatabaseRestore(SqlServerStandIn.Server, backupFile).StartRestore();

            Assert.True(File.Exists(Path.Combine(dataFolder, "FleetManagement.mdf")));
            Assert.Equal("9", server.Row("select RadioFamilyId from battery where kitn=@kitn", new SqlParameter("@kitn", "PMNN4407A")));
        }

        [Fact]
        public void RestoreFromAMissingFileRaises3201AndLeavesTheDatabaseOnline()
        {
            SqlException ex = Assert.Throws<SqlException>(() => new DatabaseRestore(SqlServerStandIn.Server, Path.Combine(backupFolder, "missing.bak")).StartRestore());

            Assert.Equal(3201, ex.Number);
            // Reading the Version table shows the database can still be opened, so the failed
            // restore did not leave it offline.
            Assert.Equal("3.4.1", server.Row("select BuildVersion from Version"));
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
