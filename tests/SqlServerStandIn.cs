using System;
using System.Diagnostics;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

// Every test that needs a server starts the stand-in on the same fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The SQL Server stand-in from stubs/SqlServer, started on a fresh folder with the seeded
    /// FleetManagement database and stopped when disposed.
    /// </summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        public const string Server = "localhost\\SQLEXPRESS";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public SqlServerStandIn()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BackEnd.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string standIn = Path.Combine(root, "stubs", "SqlServer");
            process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" \"{1}\" \"{2}\"",
                Path.Combine(standIn, "bin", "Debug", "net10.0", "SqlServer.dll"), Path.Combine(Folder, "data"), Path.Combine(standIn, "FleetManagement.sql")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            if (process.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start.");
            }
        }

        /// <summary>
        /// Runs the FleetDatabaseUpgrade tool as a user does, in a fresh working folder, and
        /// returns its dbupgrade.log.
        /// </summary>
        public string RunUpgrade()
        {
            string work = Directory.CreateDirectory(Path.Combine(Folder, "work")).FullName;
            using (Process upgrade = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FleetDatabaseUpgrade.exe") + "\"")
            {
                WorkingDirectory = work,
                UseShellExecute = false,
                RedirectStandardOutput = true
            }))
            {
                upgrade.StandardOutput.ReadToEnd();
                upgrade.WaitForExit();
            }
            return File.ReadAllText(Path.Combine(work, "dbupgrade.log"));
        }

        /// <summary>
        /// The first row of a query on FleetManagement, its values joined by commas.
        /// </summary>
        public string Row(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection("Data Source=" + Server + ";Initial Catalog=FleetManagement;Integrated Security=True;Pooling=False"))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)) : null;
                }
            }
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
