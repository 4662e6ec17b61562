// Part of the SQL Server stand-in (see Program.cs): runs the T-SQL that the project sends as a
// handful of rewrites into SQLite, with IF / BEGIN..END / DECLARE / select @v=col and the database
// statements (CREATE, USE, ALTER ... SET ONLINE/OFFLINE, BACKUP, RESTORE) done here. It is not a
// general T-SQL parser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    /// <summary>
    /// master: sysdatabases(name, filename, status), status 512 meaning offline as in SQL Server.
    /// </summary>
    static class Catalog
    {
        public static readonly object Gate = new object();
        public static string Folder;

        public static void Init(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            Master("create table if not exists sysdatabases(name text primary key collate nocase, filename text, status int)");
            Master("insert or ignore into sysdatabases values('master', @file, 0)", Path.Combine(Folder, "master.db"));
        }

        /// <summary>
        /// Connections are not pooled, so that a restore can replace a file that was in use.
        /// </summary>
        public static SqliteConnection Open(string file, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Runs one statement on master, the values bound to its @names in the order they appear.
        /// </summary>
        public static object Master(string sql, params object[] values)
        {
            lock (Gate)
            {
                using SqliteConnection connection = Open(Path.Combine(Folder, "master.db"));
                using SqliteCommand command = new SqliteCommand(sql, connection);
                string[] names = Regex.Matches(sql, @"@\w+").Select(x => x.Value).ToArray();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue(names[i], values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        public static string FileOf(string database, bool offlineToo)
        {
            return Master("select filename from sysdatabases where name=@name and status & @status = 0", database, offlineToo ? 0 : 512) as string;
        }
    }

    class Session
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex StatementStart = new Regex(@"\G[ \t\r]*(select|insert|update|delete|create|alter|drop|if|begin|end|declare|use|backup|restore)\b", Options);

        string database;
        SqliteConnection connection;
        Dictionary<string, object> variables;
        Tokens output;

        public Session(string database)
        {
            this.database = database;
        }

        /// <summary>
        /// Runs one batch; the values are the named parameters of an sp_executesql call.
        /// </summary>
        public void Execute(string sql, IEnumerable<KeyValuePair<string, object>> values, Tokens output)
        {
            lock (Catalog.Gate)
            {
                this.output = output;
                variables = new Dictionary<string, object>(values ?? new KeyValuePair<string, object>[0], StringComparer.OrdinalIgnoreCase);
                List<string> statements = Split(Rewrite(sql));
                try
                {
                    for (int i = 0; i < statements.Count;)
                    {
                        Execute(statements, ref i, true);
                    }
                }
                finally
                {
                    connection?.Dispose();
                    connection = null;
                }
            }
        }

        /// <summary>
        /// Rewrites the T-SQL shapes that the project sends into SQLite.
        /// </summary>
        static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"^[ \t]*--[^\n]*", "", RegexOptions.Multiline);
            sql = Regex.Replace(sql, @"sys\.columns\s+where\s+(.*?)\s+and\s+object_id\s*=\s*object_id\(N?'\[dbo\]\.\[(\w+)\]'\)", "pragma_table_info('$2') where $1", Options);
            sql = Regex.Replace(sql, @"\[?dbo\]?\.|master\.\.", "", Options);
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            sql = Regex.Replace(sql, @"'\s*\+", "' ||");
            sql = Regex.Replace(sql, @"\+\s*'", "|| '");
            // update a set a.X=b.X from T1 a, T2 b where ... becomes update T1 as a set X=b.X from T2 as b where ...
            return Regex.Replace(sql, @"update\s+(\w+)\s+set\s+(.*?)\s+from\s+(\w+)\s+\1\s*,\s*(\w+)\s+(\w+)\s+where", m =>
                "update " + m.Groups[3] + " as " + m.Groups[1] + " set " + Regex.Replace(m.Groups[2].Value, @"\b" + m.Groups[1] + @"\.", "")
                + " from " + m.Groups[4] + " as " + m.Groups[5] + " where", Options);
        }

        /// <summary>
        /// Splits at ; and at lines that begin with a statement keyword, outside quotes.
        /// </summary>
        static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i <= sql.Length; i++)
            {
                if (i == sql.Length || !quoted && (sql[i] == ';' || sql[i] == '\n' && StatementStart.IsMatch(sql, i + 1)))
                {
                    if (current.ToString().Trim().Length > 0)
                    {
                        statements.Add(current.ToString().Trim());
                    }
                    current.Clear();
                    continue;
                }
                quoted ^= sql[i] == '\'';
                current.Append(sql[i]);
            }
            return statements;
        }

        void Execute(List<string> statements, ref int i, bool run)
        {
            string statement = statements[i++];
            if (Regex.IsMatch(statement, @"^begin\b", Options))
            {
                while (i < statements.Count && !Regex.IsMatch(statements[i], @"^end\b", Options))
                {
                    Execute(statements, ref i, run);
                }
                i++;
            }
            else if (Regex.IsMatch(statement, @"^if\b", Options))
            {
                Execute(statements, ref i, run && Convert.ToInt64(Command("select case when " + statement.Substring(2) + " then 1 else 0 end").ExecuteScalar()) == 1);
            }
            else if (run)
            {
                Run(statement);
            }
        }

        void Run(string statement)
        {
            Match m;
            if ((m = Regex.Match(statement, @"^use\s+\[?(\w+)\]?", Options)).Success)
            {
                // An offline database gives 911 ("does not exist") here, since FileOf leaves
                // offline ones out, where SQL Server reports that it is offline.
                if (Catalog.FileOf(m.Groups[1].Value, false) == null)
                {
                    throw new SqlError(911, "Database '" + m.Groups[1].Value + "' does not exist. Make sure that the name is entered correctly.");
                }
                database = m.Groups[1].Value;
                connection?.Dispose();
                connection = null;
            }
            else if ((m = Regex.Match(statement, @"^create\s+database\s+\[?(\w+)\]?", Options)).Success)
            {
                string file = Path.Combine(Catalog.Folder, m.Groups[1].Value + ".db");
                Catalog.Open(file).Dispose();
                // SQL Server refuses a name that is already taken (error 1801). Here insert or
                // replace registers it again without an error and keeps what that file already
                // holds.
                Catalog.Master("insert or replace into sysdatabases values(@name, @file, 0)", m.Groups[1].Value, file);
            }
            else if ((m = Regex.Match(statement, @"^alter\s+database\s+\[?(\w+)\]?\s+set\s+(online|offline)\b", Options)).Success)
            {
                // A name missing from sysdatabases updates no row and raises nothing here, where
                // SQL Server reports an error.
                Catalog.Master("update sysdatabases set status=@status where name=@name", m.Groups[2].Value.ToLowerInvariant() == "offline" ? 512 : 0, m.Groups[1].Value);
            }
            else if ((m = Regex.Match(statement, @"^backup\s+database\s+\[?(\w+)\]?\s+to\s+disk\s*=\s*'((?:[^']|'')*)'", Options)).Success)
            {
                string file = Catalog.FileOf(m.Groups[1].Value, false) ?? throw new SqlError(911, "Database '" + m.Groups[1].Value + "' does not exist.");
                string disk = DiskPath(m.Groups[2].Value);
                // INIT: the backup replaces what the file held.
                Device(disk, () =>
                {
                    // The file is always replaced here, whatever options the statement has.
                    // Without INIT, SQL Server appends a new backup set to an existing media file.
                    File.Delete(disk);
                    using SqliteConnection source = Catalog.Open(file);
                    using SqliteCommand vacuum = new SqliteCommand("vacuum into @disk", source);
                    vacuum.Parameters.AddWithValue("@disk", disk);
                    vacuum.ExecuteNonQuery();
                });
            }
            else if ((m = Regex.Match(statement, @"^restore\s+database\s+\[?(\w+)\]?\s+from\s+disk\s*=\s*'((?:[^']|'')*)'", Options)).Success)
            {
                string name = m.Groups[1].Value;
                string disk = DiskPath(m.Groups[2].Value);
                Match move = Regex.Matches(statement, @"move\s+'([^']*)'\s+to\s+'((?:[^']|'')*)'", Options).FirstOrDefault(x => x.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase));
                // Only a MOVE whose name equals the database name is used, and any other MOVE,
                // such as one for the log, is dropped. SQL Server matches MOVE to the logical file
                // names held in the backup.
                string file = move != null ? DiskPath(move.Groups[2].Value) : Catalog.FileOf(name, true) ?? Path.Combine(Catalog.Folder, name + ".db");
                Device(disk, () =>
                {
                    using SqliteConnection backup = Catalog.Open(disk, SqliteOpenMode.ReadOnly);
                    new SqliteCommand("select count(*) from sqlite_master", backup).ExecuteScalar();
                });
                // The copy is made even while the database is in use and without REPLACE. SQL
                // Server needs exclusive access to restore.
                File.Copy(disk, file, true);
                Catalog.Master("insert or replace into sysdatabases values(@name, @file, 0)", name, file);
            }
            else if (Regex.IsMatch(statement, @"^declare\b", Options))
            {
                foreach (Match variable in Regex.Matches(statement, @"@(\w+)"))
                {
                    // Each variable starts as null, and a value in the DECLARE (declare @n int =
                    // 5) is dropped, where SQL Server assigns it.
                    variables[variable.Groups[1].Value] = null;
                }
            }
            else
            {
                // Only a literal number after TOP becomes LIMIT; TOP (@n) or TOP n PERCENT reach
                // SQLite unchanged.
                Query(Regex.Replace(statement, @"^select\s+(distinct\s+)?top\s+(\d+)\s+(.*)$", "select $1$3 limit $2", Options));
                return;
            }
            output.Done(0, 0);
        }

        /// <summary>
        /// A query or change in the current database; select @v=col, ... sets the variables from the
        /// first row.
        /// </summary>
        void Query(string statement)
        {
            Match assign = Regex.Match(statement, @"^select\s+(@.*?)\s+(from\s.*)$", Options);
            string[][] targets = assign.Success ? assign.Groups[1].Value.Split(',').Select(x => x.Split('=', 2)).ToArray() : null;
            using SqliteCommand command = Command(assign.Success ? "select " + string.Join(", ", targets.Select(x => x[1])) + " " + assign.Groups[2].Value : statement);
            using SqliteDataReader reader = command.ExecuteReader();
            if (assign.Success)
            {
                if (reader.Read())
                {
                    for (int i = 0; i < targets.Length; i++)
                    {
                        variables[targets[i][0].Trim().TrimStart('@')] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                }
                output.Done(0, 0);
            }
            else if (reader.FieldCount > 0)
            {
                output.Rows(reader);
            }
            else
            {
                output.Done((ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), Math.Max(reader.RecordsAffected, 0));
            }
        }

        /// <summary>
        /// A command on the current database with the variables that it names bound.
        /// </summary>
        SqliteCommand Command(string sql)
        {
            if (connection == null)
            {
                connection = Catalog.Open(Catalog.FileOf(database, false) ?? throw new SqlError(942, "Database '" + database + "' cannot be opened because it is offline."));
            }
            SqliteCommand command = new SqliteCommand(sql, connection);
            foreach (Match name in Regex.Matches(sql, @"@(\w+)"))
            {
                if (!command.Parameters.Contains(name.Value) && variables.TryGetValue(name.Groups[1].Value, out object value))
                {
                    command.Parameters.AddWithValue(name.Value, value ?? DBNull.Value);
                }
            }
            return command;
        }

        /// <summary>
        /// Paths come Windows-style inside a T-SQL literal.
        /// </summary>
        static string DiskPath(string literal)
        {
            return literal.Replace("''", "'").Replace('\\', '/');
        }

        /// <summary>
        /// A backup file that can't be opened, written or read is error 3201.
        /// </summary>
        static void Device(string disk, Action use)
        {
            try
            {
                use();
            }
            catch (Exception ex)
            {
                throw new SqlError(3201, "Cannot open backup device '" + disk + "'. Operating system error: " + ex.Message);
            }
        }
    }
}
