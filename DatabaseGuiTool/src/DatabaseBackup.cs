/*
 * Runs a full BACKUP DATABASE of FleetManagement on a given server into a given file path, as one
 * blocking call. The constructor only stores the server and path. StartBackup builds the
 * connection string and SQL text from the ConstantString templates, opens the connection and runs
 * the statement.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DatabaseGuiTool
{
    public class DatabaseBackup
    {
        string _server = string.Empty;
        string _outputfile = string.Empty;
        public DatabaseBackup(string Server, string OutputFile)
        {
            _server = Server;
            _outputfile = OutputFile;
        }
        public void StartBackup()
        {
            string connectionString = string.Format(ConstantString.ConnectionString, _server);
            // Doubling single quotes keeps the path inside the N'...' literal, so C:\o'b.bak
            // becomes C:\o''b.bak; a null path gives an empty literal.
            string SQLStr = string.Format(ConstantString.BackupSQLTEXT, (_outputfile ?? string.Empty).Replace("'", "''"));
            using (SqlConnection myConnection = new SqlConnection(connectionString))
            {
                try
                {
                    myConnection.Open();
                }
                catch { 
                    // Any failure to open, whatever its cause, is replaced by this one message, so
                    // the original exception detail is not passed on.
                    throw new Exception("Can not connect the database. Please make sure the database is in the computer " + _server); 
                }  

                SqlCommand myCommand = myConnection.CreateCommand();
                myCommand.CommandText = SQLStr;
                myCommand.CommandType = CommandType.Text;
                // No time limit: a large backup runs past the default 30 seconds.
                myCommand.CommandTimeout = 0;
                try
                {
                    myCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    //Error occurs while backup the database.
                    throw ex;
                }
                myConnection.Close();


            }
        }
    }
}
