/*
 * Wraps the data layer and holds the upgrade plan. LoadAllScripts builds the ordered list of
 * per-version scripts and, as a side effect, records each version's position in
 * Version.VersionTree; the caller needs that table filled before it can look up the current and
 * target versions. The other public methods pass straight to DBLayer, except CreateKitNumberMap.
 * That method fills the radio family and certification columns of dbo.battery, first from an exact
 * kit number match and then, for kit numbers still unmatched, from the nearest prefix match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data; 
using System.Data.SqlClient;

namespace FleetDatabaseUpgrade
{
    class Biz
    {
        /// <summary>
        /// The version the upgrade ends at; it has to be one of the keys that LoadAllScripts
        /// registers, or Main gets index -1 for it.
        /// </summary>
        public static string GetTargetVersion()
        {
 
            return Version.V406;
        }

        /// <summary>
        /// Returns the trimmed BuildVersion text as stored, so the later lookup in
        /// Version.VersionTree is an exact string match: a stored "4.0.2" would not find the "4.02"
        /// key.
        /// </summary>
        public static string GetDBVersion()
        {
            return DBLayer.GetDBVersion();
        }

        public static void InitiDatabase()
        {
            DBLayer.InitiDatabase();
        }

        public static void UpdateVersion(string versionNumber)
        {
            DBLayer.UpdateVersion(versionNumber);
        }

        /// <summary>
        /// Each VersionTree value equals the script's position in the returned array, and Main
        /// indexes the array with those values. A new version therefore has to be appended at the
        /// end, with the next number in both places. A null file name means that step has nothing
        /// to run for the version. Hashtable.Add rejects a key already present, so this must run
        /// only once per process.
        /// </summary>
        public static Script[] LoadAllScripts()
        {
            List<Script> lstScripts = new List<Script>();
  
                //upgrade script
                lstScripts.Add(new Script(null, "V1_1.Rebuild_SP_and_Function.sql", Version.V11));
                Version.VersionTree.Add(Version.V11, 0);

                lstScripts.Add(new Script("V1_2.UpgradeScript_for_Table.sql", "V1_2.Rebuild_SP_and_Function.sql", Version.V12));
                Version.VersionTree.Add(Version.V12, 1);

                lstScripts.Add(new Script(null, "V1_3.Rebuild_SP_and_Function.sql", Version.V13));
                Version.VersionTree.Add(Version.V13, 2);

                lstScripts.Add(new Script(null, "V1_4.Rebuild_SP_and_Function.sql", Version.V14));
                Version.VersionTree.Add(Version.V14, 3);

                lstScripts.Add(new Script(null, "V1_5.Rebuild_SP_and_Function.sql", Version.V15));
                Version.VersionTree.Add(Version.V15, 4);

                lstScripts.Add(new Script("V2_0.UpgradeScript_for_Table.sql", "V2_0.Rebuild_SP_and_Function.sql", Version.V20));
                Version.VersionTree.Add(Version.V20, 5);

                lstScripts.Add(new Script("V2_1.UpgradeScript_for_Table.sql", "V2_1.Rebuild_SP_and_Function.sql", Version.V21));
                Version.VersionTree.Add(Version.V21, 6);

                lstScripts.Add(new Script("V3_0.UpgradeScript_for_Table.sql", "V3_0.Rebuild_SP_and_Function.sql", Version.V30));
                Version.VersionTree.Add(Version.V30, 7);

                lstScripts.Add(new Script(null, "V3_1.Rebuild_SP_and_Function.sql", Version.V31));
                Version.VersionTree.Add(Version.V31, 8);

                lstScripts.Add(new Script(null, "V3_2.Rebuild_SP_and_Function.sql", Version.V32));
                Version.VersionTree.Add(Version.V32, 9);

                lstScripts.Add(new Script(null, "V3_3.Rebuild_SP_and_Function.sql", Version.V33));
                Version.VersionTree.Add(Version.V33, 10);

                // Neither file is given, so this entry runs no SQL; it keeps the index chain
                // unbroken and, as a target, would only set the stored version.
                lstScripts.Add(new Script(null, null, Version.V34));
                Version.VersionTree.Add(Version.V34, 11);

                lstScripts.Add(new Script(null, "V3_4.Rebuild_SP_and_Function.sql", Version.V341));
                Version.VersionTree.Add(Version.V341, 12);

                lstScripts.Add(new Script("V3_5.UpgradeScript_for_Table.sql", "V3_5.Rebuild_SP_and_Function.sql", Version.V35));
                Version.VersionTree.Add(Version.V35, 13);

                lstScripts.Add(new Script(null, null, Version.V351));
                Version.VersionTree.Add(Version.V351, 14);

                lstScripts.Add(new Script(null, "V4_0.Rebuild_SP_and_Function.sql", Version.V40));
                Version.VersionTree.Add(Version.V40, 15);

                lstScripts.Add(new Script(null, null, Version.V401));
                Version.VersionTree.Add(Version.V401, 16);

                lstScripts.Add(new Script(null, null, Version.V402));
                Version.VersionTree.Add(Version.V402, 17);

                lstScripts.Add(new Script("V4_03.UpgradeScript_for_Table.sql", "V4_03.Rebuild_SP_and_Function.sql", Version.V403));
                Version.VersionTree.Add(Version.V403, 18);

                lstScripts.Add(new Script(null, "V4_04.Rebuild_SP_and_Function.sql", Version.V404));
                Version.VersionTree.Add(Version.V404, 19);

                lstScripts.Add(new Script(null, "V4_05.Rebuild_SP_and_Function.sql", Version.V405));
                Version.VersionTree.Add(Version.V405, 20);

                lstScripts.Add(new Script(null, "V4_06.Rebuild_SP_and_Function.sql", Version.V406));
                Version.VersionTree.Add(Version.V406, 21);

                return lstScripts.ToArray();
        }

        public static void RunScript(string script)
        {
            DBLayer.RunScript(script);
        }

        /// <summary>
        /// Copies the radio family id and the six certification flags from dbo.RadioFamilyKitNumber
        /// onto every battery with the same kit number. It then sets radiofamilyid to 0 for kit
        /// numbers absent from that table; those zero rows are what UpdateSimilarBattery picks up
        /// next.
        /// </summary>
        public static void CreateKitNumberMap()
        {
            DBLayer.RunScript(@"update a set 
                                    a.RadioFamilyId= b.RadioFamilyId,
                                    a.FM = b.FM,
                                    a.TIA4950 = b.TIA4950,
                                    a.UL2504Div2 = b.UL2504Div2,
                                    a.CSA157 = b.CSA157,
                                    a.ATEX = b.ATEX,
                                    a.NFPA = b.NFPA 
                                from dbo.battery a,dbo.RadioFamilyKitNumber b where a.kitn=b.kitn;
                                update dbo.battery set radiofamilyid=0 where kitn not in (select kitn from dbo.RadioFamilyKitNumber)");

            // Errors in the prefix-based second pass are swallowed, so the exact-match update
            // above stays in place and Main still reports completion.
            try
            {
                UpdateSimilarBattery();
            }
            catch {
            }
        }

        /// <summary>
        /// For each kit number left at radio family 0, cuts it after its last digit. It then copies
        /// the mapping of the first RadioFamilyKitNumber entry, by ascending kit number, that
        /// starts with that prefix. Each kit number runs its own command on a new connection.
        /// </summary>
        private static void UpdateSimilarBattery()
        {

            DataSet ds = DBLayer.GetUnknownBattery();

            // @RadioFamilyid stays null when no kit number matches the prefix, and the IF then
            // leaves the battery row untouched, so its radiofamilyid remains 0.
            string sql = @"
Declare @RadioFamilyid int
Declare @FM bit, @TIA4950 bit, @UL2504Div2 bit, @CSA157 bit, @ATEX bit, @NFPA bit
select top 1 @RadioFamilyid=RadioFamilyid ,@FM=FM, @TIA4950=TIA4950, @UL2504Div2=UL2504Div2, @CSA157=CSA157, @ATEX=ATEX, @NFPA=NFPA from dbo.radiofamilykitnumber where kitn like @SimilarKitn + '%' order by kitn asc
if @RadioFamilyid is not null
update battery set radiofamilyid=@RadioFamilyid, FM=@FM, TIA4950=@TIA4950, UL2504Div2=@UL2504Div2, CSA157=@CSA157, ATEX=@ATEX, NFPA=@NFPA where kitn=@Kitn";

            // Holds the previous kit number so that one repeated in the next row is not processed
            // twice.
            string temp = string.Empty;

            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // A DBNull value turns into an empty string here, so blank kit numbers fail the
                // length check and are skipped.
                if (dr["kitn"] != null && dr["kitn"].ToString().Trim().Length > 0 && temp != dr["kitn"].ToString().Trim())
                {
                    temp = dr["kitn"].ToString().Trim();

                    string newKitn = GetSimilarKitn(temp);

                    DBLayer.RunCommand(sql, new SqlParameter("@SimilarKitn", newKitn), new SqlParameter("@Kitn", temp));

                }

            }
        }



        /// <summary>
        /// Cuts everything after the last digit. Example: "AB12CD" has its last digit at index 3,
        /// so it returns "AB12". When the last digit is at index 0, or there is no digit, cutIndex
        /// stays 0 and the whole string comes back unchanged, e.g. "7XY" and "ABC". An empty string
        /// is returned as is.
        /// </summary>
        private static string GetSimilarKitn(string kitnumber)
        {
            int cutIndex = 0;
            if (kitnumber.Length > 0)
            {
                char[] chArray = kitnumber.ToCharArray();

                for (int i = chArray.Length - 1; i >= 0; i--)
                {
                    if (Char.IsNumber(chArray[i]))
                    {
                        cutIndex = i;
                        break;
                    }
                }

                if (cutIndex == 0)
                {
                    return kitnumber;
                }
                else
                {
                    return kitnumber.Substring(0, cutIndex + 1);
                }
            }

            return kitnumber;

        }




    }
}
