/*
 * Restores FleetManagement from a backup file on a given server, replacing any existing copy.
 * StartRestore connects to master and takes the database offline if it exists. It then restores
 * with the data and log files moved into a Data folder derived from
 * ConstantString.InputSourcePath, which must be set before the call. If the restore fails, the
 * database is set online again before the error is rethrown.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.IO;
namespace DatabaseGuiTool
{
    public class DatabaseRestore
    {
        string _server;
        string _inputfile;
        public DatabaseRestore(string Server, string InputFile)
        {
            _server = Server;
            _inputfile = InputFile;
        }
        public void StartRestore()
        {
            // Example: with InputSourcePath C:\SQL\Backup, Parent is C:\SQL, so the files go to
            // C:\SQL\Data\FleetManagement.mdf and C:\SQL\Data\FleetManagement.ldf.
            DirectoryInfo myDirectory = new DirectoryInfo(ConstantString.InputSourcePath);

            // The connection uses master because the target database is taken offline and
            // overwritten while this connection stays open.
            string connectionString = string.Format(ConstantString.MasterConnectionString, _server);
            string SQLStr = string.Empty;
            using (SqlConnection myConnection = new SqlConnection(connectionString))
            {
                try
                {
                    myConnection.Open();

                    //************ Take the database offline ************
                    string Takeofflin = @"
USE [master]
IF exists(select 1 from master..sysdatabases where name='FleetManagement')
Begin
ALTER DATABASE [FleetManagement]
SET OFFLINE WITH ROLLBACK IMMEDIATE
ALTER DATABASE [FleetManagement]
SET OFFLINE
End
";

                    string DatabaseOnline = @"USE [master]
ALTER DATABASE [FleetManagement]
SET ONLINE";
                    // ROLLBACK IMMEDIATE rolls back other sessions' open transactions so the
                    // offline step is not blocked; the existence check lets a restore onto a
                    // server without the database skip this step.
                    try
                    {
                        SqlCommand TakeOffLinCommand = new SqlCommand(Takeofflin, myConnection);
                        TakeOffLinCommand.CommandType = CommandType.Text;
                        TakeOffLinCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex1)
                    {
                        //Error occurs while take database offline.
                        throw ex1;
                    }

                    //********* Restore Database ***********


                    try
                    {
                        // Single quotes in all three paths are doubled so each one stays inside
                        // its SQL string literal.
                        SQLStr = string.Format(ConstantString.RestoreSQLTEXT, (_inputfile ?? string.Empty).Replace("'", "''"),
                        (myDirectory.Parent.FullName + @"\Data\FleetManagement.mdf").Replace("'", "''"),
                        (myDirectory.Parent.FullName + @"\Data\FleetManagement.ldf").Replace("'", "''"));

                        SqlCommand myCommand = new SqlCommand(SQLStr, myConnection);
                        // No time limit: a large restore runs past the default 30 seconds.
                        myCommand.CommandTimeout = 0;
                        myCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex2)
                    {
                        //Error occurs while restore the database
                        SqlCommand DoOnLinCommand = new SqlCommand(DatabaseOnline, myConnection);
                        // Brings the offline database back so a failed restore does not leave it
                        // unavailable; if this command itself fails, its exception replaces the
                        // restore error.
                        DoOnLinCommand.CommandType = CommandType.Text;
                        DoOnLinCommand.ExecuteNonQuery();
                        throw ex2;
                    }
                }
                catch (Exception ex3)
                {
                    //Error occurs while connect to database
                    throw ex3;
                }
                myConnection.Close();
            }
        }
    }
}
