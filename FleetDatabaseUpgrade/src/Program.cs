/*
 * Drives the whole upgrade and logs each stage. Main first adds the tracking column, then loads
 * the scripts, which fills the version index, and maps the stored and target versions to indexes.
 * It runs the table scripts of every version after the stored one up to the target, then rebuilds
 * procedures and functions from the target's script only. Finally it refreshes the battery kit
 * number mapping. Any exception is written to the log, which ends the run.
 */
using System;
using System.IO;

namespace FleetDatabaseUpgrade
{
    class Monitor
    {
        /// <summary>
        /// A relative path, so the log lands in the process's current directory and is appended to
        /// across runs.
        /// </summary>
        private static string logFile = "dbupgrade.log";
        public static void Write(string log)
        {
            try { 
                using (StreamWriter sw = new StreamWriter(logFile, true))
                {
                    sw.WriteLine(string.Format("{0}:{1}" , DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), log));
                    sw.Dispose();
                    Console.WriteLine(log);
                }
            }
            catch {
                //ignore all the exception when logging
            }
        }
    }

    class Program
    {
        static void Main(string[] args)
        { 
            try
            {
                Monitor.Write("========================Begin========================");

                Monitor.Write("Checking database...");

                Biz.InitiDatabase();

                Monitor.Write("Loading upgrade script...");

                Script[] scripts =  Biz.LoadAllScripts();
                Monitor.Write("Checking database versions...");
                string stringAppVersion = Biz.GetTargetVersion();
                string stringDBVersion = Biz.GetDBVersion();
                Monitor.Write("Target Version:" + stringAppVersion);
                Monitor.Write("Current Version:" + stringDBVersion);

                // Must come after LoadAllScripts, which fills the index; an unknown version yields
                // -1.
                int sourceIndex = Convert.ToInt32(Version.GetVersionOrderIndex(stringDBVersion));
                int targetIndex = Convert.ToInt32(Version.GetVersionOrderIndex(stringAppVersion));


                bool isOverlayRun = false;

                Monitor.Write("sourceIndex: " + sourceIndex.ToString() + ", targetIndex: " + targetIndex.ToString());
                // An unknown or newer stored version skips all table scripts and only reruns the
                // target's rebuild step.
                if (sourceIndex == -1 || sourceIndex > targetIndex)
                {
                    isOverlayRun = true;
                    sourceIndex = targetIndex - 1;
                }
 
                Monitor.Write("Preparing to upgrade...");
                DBUpgrade upgradeHandler = null;
                if (!isOverlayRun)
                {
                    // When the database is already at the target, stepping back one makes the loop
                    // reapply the target's own table script. Example: both at index 21, so the
                    // loop runs i = 21 only.
                    if (sourceIndex == targetIndex)
                    {
                        Monitor.Write("sourceIndex == targetIndex");
                        sourceIndex--;
                    }

                    Monitor.Write("sourceIndex: " + sourceIndex.ToString() + ", targetIndex: " + targetIndex.ToString());

                    // Each new handler wraps the previous one, so the last one holds the whole
                    // chain. Example: stored 4.03 (18) and target 4.06 (21) build handlers for 19,
                    // 20 and 21, and UpdateTables runs them oldest first.
                    for (int i = sourceIndex + 1; i <= targetIndex; i++)
                    {
                        upgradeHandler = new DBUpgrade(upgradeHandler, scripts[i]);
                        upgradeHandler.OnCompleted += new EventHandler(Upgrade_OnCompleted);
                    }

                    Monitor.Write("Upgrading...");
                    upgradeHandler.UpdateTables();
                }
                else
                {
                    upgradeHandler = new DBUpgrade(null, scripts[targetIndex]);
                }

                Monitor.Write("Rebuild Storage Procedure and Functions...");
                // Only the last handler's script is rebuilt, and that call also writes the target
                // version to dbo.version.
                upgradeHandler.RebuildSPandFunction();

                Monitor.Write("Create new Radio Family and Kit Number map...");

                Biz.CreateKitNumberMap();

                Monitor.Write("Entire upgrade completed!");
            }
            catch (Exception ex)
            {
                Monitor.Write(ex.ToString());
            }
        }





        private static void Upgrade_OnCompleted(string versionNumber)
        {
            Monitor.Write(string.Format("Table structure upgrade to database v{0} completed!", versionNumber));

        }


    }
}
