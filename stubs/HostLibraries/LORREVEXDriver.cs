// Replacement of the host platform's driver library (LORREVEXDriver), written from what src/ calls.
using System.Data;
using LORREVEXDatabase;

namespace LORREVEXDriver
{
    public static class cDriver
    {
        /// <summary>The BO database's document type of that code (DOCERP, DOCLigaContab...); null and a message when there is none.</summary>
        public static DataRow pGetDocumentByLORREVEXCode(string sCode, out string sMsg)
        {
            DataTable dt = cDatabase.BO_RunQryWithResult("SELECT * FROM MSDOC WHERE DOCCOD = $code", out sMsg, ("$code", sCode));
            if (dt != null && dt.Rows.Count > 0)
                return dt.Rows[0];
            if (sMsg == "")
                sMsg = "O tipo de documento " + sCode + " não existe";
            return null;
        }
    }
}
