/*
 * Runs every SQL statement of the upgrade against one fixed local database, opening a new
 * connection per call so no state carries over between methods. It reads and writes the stored
 * version, adds a column to dbo.Version on startup, runs multi-batch scripts and parameterised
 * commands, and lists battery kit numbers that have no radio family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;


namespace FleetDatabaseUpgrade
{
    class DBLayer
    {
        /// <summary>
        /// Windows authentication against the local SQL Express instance; every method below
        /// connects with this same string.
        /// </summary>
        private static string connectionString = "Data Source=.\\SQLEXPRESS;Initial Catalog=FleetManagement;Integrated Security=True;Pooling=True;Min Pool Size=5;Max Pool Size=100";

        /// <summary>
        /// Expects dbo.version to hold a row: with none, ExecuteScalar gives null and the ToString
        /// call throws, which ends the run in Main's catch.
        /// </summary>
        public static string GetDBVersion()
        {
            string sql = "select top 1 BuildVersion from dbo.version";
            string version = string.Empty;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                conn.Open();
                version = cmd.ExecuteScalar().ToString().Trim();
                conn.Close();
            }
            return version;
        }

        /// <summary>
        /// Adds the varchar DateOfLastVersionCheck column only when sys.columns shows it missing,
        /// so repeated runs change nothing. A SqlException is logged and not rethrown, so the
        /// upgrade goes on; other exceptions still reach the caller.
        /// </summary>
        public static void InitiDatabase()
        {
            try
            {

                 Monitor.Write("Alter and add date check 1..");
				 string sql =
                    @"
                    IF NOT EXISTS (SELECT * FROM sys.columns WHERE Name = N'DateOfLastVersionCheck' 
                        AND object_id = OBJECT_ID(N'[dbo].[Version]'))
                        ALTER  TABLE [dbo].[Version]  
                            ADD DateOfLastVersionCheck varchar(255);
                    ";
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                     SqlCommand cmd = new SqlCommand(sql, conn);
                     conn.Open();
                     cmd.ExecuteNonQuery();
                     conn.Close();
                }
 
             }
            catch (SqlException ex)
            {
                 Monitor.Write(">>>>>>>>>>>>>>>>>>>>>>>>>>>>   SQL Exception" + ex.Message);
            } 
             Monitor.Write("End of INIT DB");
        }


        public static void RunScript(string script)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Batches split on every GO line, with CRLF or LF endings, trailing spaces or at
                // the very end of the file.
                string[] scripts = Regex.Split(script, @"^GO[ \t]*\r?$", RegexOptions.Multiline).Where(s => s.Trim().Length > 0).ToArray();
                // All batches run in order on one open connection with no transaction. If one
                // fails, the exception stops the rest, while batches already run stay applied.
                foreach(string cmdText in scripts){
                     Console.WriteLine("executing command = {0}", cmdText );
                    // Each batch may run up to 600 seconds instead of the 30 second default.
                    SqlCommand cmd = new SqlCommand(cmdText, conn) { CommandTimeout = 600 };
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
               
                conn.Close();
            }

        }

        public static void RunCommand(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                Console.WriteLine("executing command = {0}", sql);
                SqlCommand cmd = new SqlCommand(sql, conn) { CommandTimeout = 600 };
                // The caller's parameters are added to the command, so values such as kit numbers
                // reach SQL Server as parameters rather than as text inside the statement.
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                conn.Close();
            }
        }

        public static void UpdateVersion(string versionNumber)
        {
            // Has no WHERE clause, so every row of dbo.version gets the new BuildVersion.
            string sql = "update dbo.version set BuildVersion=@BuildVersion";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                SqlParameter paramVersion = new SqlParameter("BuildVersion", versionNumber);
                SqlCommand cmd = new SqlCommand(sql, conn);
                cmd.Parameters.Add(paramVersion);

                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        public static DataSet GetUnknownBattery()
        {
            // Fills one table of distinct kit numbers with radiofamilyid 0, leaving out rows whose
            // BatteryStatusTypeId is 2; Biz reads it as Tables[0].
            SqlDataAdapter sda = new SqlDataAdapter(@"select distinct kitn from dbo.battery where radiofamilyid=0 and BatteryStatusTypeId<>2", connectionString);
            DataSet ds = new DataSet();
            sda.Fill(ds);
            return ds;
        }
    }
}
