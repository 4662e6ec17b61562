/*
 * Defines the per-version upgrade step and the version ordering. A Script loads its table-change
 * and rebuild SQL from embedded resources. DBUpgrade links scripts into a chain in which each node
 * points back to the previous version, so UpdateTables applies table changes oldest first, while
 * RebuildSPandFunction acts on its own script only. Version holds the version strings and the
 * shared index table that LoadAllScripts fills and Main reads.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;

namespace FleetDatabaseUpgrade
{
    /// <summary>
    /// Called with the version whose table changes have just finished.
    /// </summary>
    public delegate void EventHandler(string versionNumber);

    interface IDBUpgradeHandler
    {
        event EventHandler OnCompleted;

        void UpdateTables();
        void RebuildSPandFunction();
    }

    class DBUpgrade : IDBUpgradeHandler
    {

        protected IDBUpgradeHandler lastUpgradeHandler;
        protected Script script;

        public DBUpgrade(IDBUpgradeHandler lastVersionHandler, Script script)
        {
            this.lastUpgradeHandler = lastVersionHandler;
            this.script = script;
        }

        /// <summary>
        /// Recurses into the earlier handler before running its own script, so changes apply in
        /// version order. OnCompleted fires after this node's script, once per version in the
        /// chain.
        /// </summary>
        public void UpdateTables()
        {
            if (lastUpgradeHandler != null)
            {
                lastUpgradeHandler.UpdateTables();
            }
            script.UpdateTables();

            if (OnCompleted != null)
            {
                OnCompleted(script.Version);
            }
        }

        /// <summary>
        /// Does not follow the chain; only this node's rebuild script runs.
        /// </summary>
        public void RebuildSPandFunction()
        {
            script.RebuildSPandFunction();
        }

        public event EventHandler OnCompleted;

    }


    class Script
    {
        protected string sql_tablechange = string.Empty;
        protected string sql_rebuildSP = string.Empty;

        public string Version = string.Empty;

        /// <summary>
        /// Resources are looked up as "FleetDatabaseUpgrade." plus the file name. A name with no
        /// matching resource gives a null stream, and the StreamReader constructor then throws. A
        /// null file name leaves the SQL empty, which the run methods skip.
        /// </summary>
        public Script(string tableFileName, string spFileName, string version)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            if (tableFileName != null)
            {
                using (StreamReader sr = new StreamReader(assembly.GetManifestResourceStream("FleetDatabaseUpgrade." + tableFileName)))
                {

                    sql_tablechange = sr.ReadToEnd();
                    sr.Close();
                    sr.Dispose();
                }
            }



            if (spFileName != null)
            {
                using (StreamReader sr = new StreamReader(assembly.GetManifestResourceStream("FleetDatabaseUpgrade." + spFileName)))
                {
                    sql_rebuildSP = sr.ReadToEnd();

                    sr.Close();
                    sr.Dispose();
                }
            }
            this.Version = version;

        }

        /// <summary>
        /// Writes this script's version to dbo.version even when there is no rebuild SQL, so
        /// entries without files still move the stored version.
        /// </summary>
        public virtual void RebuildSPandFunction()
        {

            if (sql_rebuildSP.Length > 0)
            {
                Console.WriteLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>REBUILD TABLES");

                Biz.RunScript(sql_rebuildSP);

            }
            Biz.UpdateVersion(Version);

        }

        /// <summary>
        /// Table changes never update the stored version; that happens only in
        /// RebuildSPandFunction.
        /// </summary>
        public virtual void UpdateTables()
        {
            if (sql_tablechange.Length > 0)
            {
                Console.WriteLine(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>UPDATING TABLES");

                Biz.RunScript(sql_tablechange);

            }
        }

    }

    class Version
    {
        public const string V11 = "1.1";
        public const string V12 = "1.2";
        public const string V13 = "1.3";
        public const string V14 = "1.4";
        public const string V15 = "1.5";
        public const string V20 = "2.0";
        public const string V21 = "2.1";
        public const string V30 = "3.0";
        public const string V31 = "3.1";
        public const string V32 = "3.2"; 
        public const string V33 = "3.3";
        public const string V34 = "3.4";
        public const string V341 = "3.4.1";
        public const string V35 = "3.5";
        public const string V351 = "3.5.1";
        public const string V40 = "4.0";
        public const string V401 = "4.0.1";
        public const string V402 = "4.02";
        public const string V403 = "4.03";
        public const string V404 = "4.04";
        public const string V405 = "4.05";
        public const string V406 = "4.06";

        /// <summary>
        /// Maps each version string to its position in the script array; it stays empty until
        /// LoadAllScripts runs.
        /// </summary>
        public static Hashtable VersionTree = new Hashtable();

        /// <summary>
        /// Returns the index as text, or "-1" for a version not in the table; Main converts it to
        /// an integer.
        /// </summary>
        public static string GetVersionOrderIndex(string version)
        {
            if (VersionTree.ContainsKey(version))
            {
                return VersionTree[version].ToString().Trim();
            }
            else
            {
                return "-1";
            }
        }
    }
}
