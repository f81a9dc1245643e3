// Replacement of the host platform's database library (LORREVEXDatabase), written from what src/
// calls: the BO database and the ERP's company database as SQLite files, the ERP's SQL dialect
// adapted as src/ writes it, one ERP transaction, and the BO settings.
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using MSSDUtils;

namespace LORREVEXDatabase
{
    public static class cDatabase
    {
        /// <summary>The sync folder, set by the host.</summary>
        public static string SyncroPath = "";
        /// <summary>The password that opens the encrypted settings, set by the host.</summary>
        public static string sEncryptionPassword = "";

        static SqliteConnection conBO, conERP;
        static SqliteTransaction tranERP;

        /// <summary>Opens the BO database and the company database; both files must exist.</summary>
        public static void pOpenDatabases(string sBOFile, string sERPFile)
        {
            ERP_RollBackTransaction();
            conBO?.Dispose();
            conERP?.Dispose();
            conBO = Open(sBOFile);
            conERP = Open(sERPFile);
            // The ERP's YEAR() over the code's yyyyMMdd... date strings.
            conERP.CreateFunction("YEAR", (string s) => cConversions.sysStringToInt(cStrings.sysLeft(s, 4)));
        }

        static SqliteConnection Open(string sFile)
        {
            var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sFile, Mode = SqliteOpenMode.ReadWrite }.ToString());
            con.Open();
            return con;
        }

        public static DataTable BO_RunQryWithResult(string sSQL, out string sMsg)
        {
            return Run(conBO, null, sSQL, out sMsg);
        }

        internal static DataTable BO_RunQryWithResult(string sSQL, out string sMsg, params (string, object)[] parameters)
        {
            return Run(conBO, null, sSQL, out sMsg, parameters);
        }

        /// <summary>Runs the ERP's SQL Server dialect on the company database, inside the open transaction if any.</summary>
        public static DataTable ERP_RunQryWithResult(string sSQL, out string sMsg)
        {
            sSQL = Regex.Replace(sSQL ?? "", @"\s+WITH\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            sSQL = Regex.Replace(sSQL, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            return Run(conERP, tranERP, sSQL, out sMsg);
        }

        /// <summary>The rows of a query (none for INSERT and UPDATE); on an error null, with the error in sMsg.</summary>
        static DataTable Run(SqliteConnection con, SqliteTransaction tran, string sSQL, out string sMsg, params (string, object)[] parameters)
        {
            sMsg = "";
            try
            {
                using SqliteCommand cmd = con.CreateCommand();
                cmd.CommandText = sSQL;
                cmd.Transaction = tran;
                foreach ((string sName, object oValue) in parameters)
                    cmd.Parameters.AddWithValue(sName, oValue ?? DBNull.Value);
                using SqliteDataReader reader = cmd.ExecuteReader();
                var dt = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                    dt.Columns.Add(dt.Columns.Contains(reader.GetName(i)) ? reader.GetName(i) + i : reader.GetName(i), typeof(object));
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    dt.Rows.Add(values);
                }
                return dt;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
        }

        public static bool ERP_BeginTransaction(out string sMsg)
        {
            sMsg = "";
            try
            {
                tranERP = conERP.BeginTransaction();
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        public static bool ERP_CommitTransaction(out string sMsg)
        {
            sMsg = "";
            try
            {
                tranERP.Commit();
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
            finally
            {
                tranERP?.Dispose();
                tranERP = null;
            }
        }

        /// <summary>Rolls the open ERP transaction back; true when none is open.</summary>
        public static bool ERP_RollBackTransaction()
        {
            if (tranERP == null)
                return true;
            try
            {
                tranERP.Rollback();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                tranERP.Dispose();
                tranERP = null;
            }
        }

        /// <summary>A BO setting, "" when it is not there.</summary>
        public static string pGetParValue(string sName)
        {
            DataTable dt = BO_RunQryWithResult("SELECT PARVAL FROM MSPAR WHERE PARCOD = $name", out _, ("$name", sName));
            return dt == null || dt.Rows.Count == 0 ? "" : dt.Rows[0][0].ToString();
        }

        /// <summary>The chained discount of a string such as "10+5" (14.5).</summary>
        public static string pCheckSpecialCalc_CalcDesc(string sDesc)
        {
            decimal dRest = 1;
            foreach (string sPart in (sDesc ?? "").Replace(",", ".").Split('+'))
                dRest *= (100 - cConversions.sysStringToDecimal(sPart)) / 100;
            return (100 - dRest * 100).ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
