/*
 * Holds the SQL text templates and connection strings for backing up and restoring the
 * FleetManagement database. It also holds static fields through which the window hands the chosen
 * instance and file paths to the worker code. DatabaseBackup and DatabaseRestore fill the {0}, {1}
 * and {2} slots with string.Format. Because the path fields are static, one selection is shared by
 * every window and thread that reads them.
 */
using System;

namespace DatabaseGuiTool
{
    public class ConstantString
    {
        public const string BackupSQLTEXT = "BACKUP DATABASE [FleetManagement] TO  DISK = N'{0}' WITH NOFORMAT, INIT,  NAME = N'FleetManagement-whole database backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10";
        /// <summary>
        /// {0} is the backup file, and {1} and {2} are the new locations of the data and log files;
        /// REPLACE lets the restore overwrite an existing database of that name.
        /// </summary>
        public const string RestoreSQLTEXT = @"
USE [master]
RESTORE DATABASE [FleetManagement] FROM DISK = N'{0}' WITH NOREWIND,REPLACE,MOVE 'FleetManagement' TO '{1}', MOVE 'FleetManagement_log' TO '{2}', NOUNLOAD, STATS = 10
";
        public const string ConnectionString = "Data Source={0};Initial Catalog=FleetManagement;Integrated Security=True;Pooling=True;Min Pool Size=5;Max Pool Size=100";
        public const string MasterConnectionString = "Data Source={0};Initial Catalog=master;Integrated Security=True;Pooling=True;Min Pool Size=5;Max Pool Size=100";
        public static string DefaultServer = System.Environment.MachineName;
        public static string DefaultOutFileName = "FleetManagementBackup(" + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.DateTimeFormatInfo.InvariantInfo) + ").bak";
        public static string InputFilePath = string.Empty;
        public static string InputSourcePath = string.Empty;
        public static string OutputFilePath = string.Empty;
        public static string OutputSourcePath = string.Empty;
        public static string InitialDictory = string.Empty;
        public static string SelectServer = string.Empty;
    }
}
