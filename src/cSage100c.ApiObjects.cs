/*
 * Resolves the Sage1GCOApi10 types once, when the class is first used, and creates one shared
 * Base100C application instance. processaAnexos handles a list of attachment file paths for one
 * service row. It reads ERP connection profile 2 and decrypts its password if needed. For each
 * file not yet registered in CDOC_DocStoreItems, it derives document identifiers and builds a
 * connection string. Success is reported through sMsg and the boolean result.
 */
using System;
using System.Linq;
using System.Data;


namespace MivaLin
{
    public partial class cSage100c
    {
        static string Base100c = "Sage1GCOApi10.Base100C";

        /// <summary>
        /// Each type is first looked up by ProgID, then by assembly-qualified name, so either
        /// lookup may give null. Static initializers run in textual order, so this must stay above
        /// App_100c, or CreateInstance would receive null and the type initializer would fail.
        /// </summary>
        static Type objsage100c = Type.GetTypeFromProgID(Base100c) ?? Type.GetType(Base100c + ", Sage1GCOApi10");
        public static dynamic App_100c = Activator.CreateInstance(objsage100c);

        static string DocumentoComercial = "Sage1GCOApi10.DocumentoComercial";
        static Type DocComercial100c = Type.GetTypeFromProgID(DocumentoComercial) ?? Type.GetType(DocumentoComercial + ", Sage1GCOApi10");

        static string DocumentosLin = "Sage1GCOApi10.DocumentosGcLin";
        static Type DocComercialLin100c = Type.GetTypeFromProgID(DocumentosLin) ?? Type.GetType(DocumentosLin + ", Sage1GCOApi10");

        static string LotesLinha = "Sage1GCOApi10.LotesLinha";
        static Type DocComercialLote100c = Type.GetTypeFromProgID(LotesLinha) ?? Type.GetType(LotesLinha + ", Sage1GCOApi10");

        static string Clientes = "Sage1GCOApi10.Clientes";
        static Type Cliente100c = Type.GetTypeFromProgID(Clientes) ?? Type.GetType(Clientes + ", Sage1GCOApi10");

        static string DocFinan = "Sage1GCOApi10.DocumentoFinanceiro";
        static Type DocFinanceiro100c = Type.GetTypeFromProgID(DocFinan) ?? Type.GetType(DocFinan + ", Sage1GCOApi10");

        static string DocumentosCcLin = "Sage1GCOApi10.DocumentosCcLin";
        static Type DocFinanceiroLin100c = Type.GetTypeFromProgID(DocumentosCcLin) ?? Type.GetType(DocumentosCcLin + ", Sage1GCOApi10");

        static string Armazem = "Sage1GCOApi10.ArtigosArmazens";
        static Type ArtArmazem100c = Type.GetTypeFromProgID(Armazem) ?? Type.GetType(Armazem + ", Sage1GCOApi10");

        static string bancos = "Sage1GCOApi10.Bancos";
        static Type Bancos100c = Type.GetTypeFromProgID(bancos) ?? Type.GetType(bancos + ", Sage1GCOApi10");

        static string DocumentosContabilistico = "Sage1GCOApi10.DocumentoContabilistico";
        static Type DocContab100c = Type.GetTypeFromProgID(DocumentosContabilistico) ?? Type.GetType(DocumentosContabilistico + ", Sage1GCOApi10");

        static string fornecedores = "Sage1GCOApi10.Fornecedores";
        static Type Fornecedor100c = Type.GetTypeFromProgID(fornecedores) ?? Type.GetType(fornecedores + ", Sage1GCOApi10");

        static string unidades_100c = "Sage1GCOApi10.Unidades";
        static Type unidades = Type.GetTypeFromProgID(unidades_100c) ?? Type.GetType(unidades_100c + ", Sage1GCOApi10");

        static string Artigos = "Sage1GCOApi10.Artigos";
        static Type Artigos100c = Type.GetTypeFromProgID(Artigos) ?? Type.GetType(Artigos + ", Sage1GCOApi10");

        static string MeiosPag = "Sage1GCOApi10.MeiosPagamento";
        static Type MeiosPag100 = Type.GetTypeFromProgID(MeiosPag) ?? Type.GetType(MeiosPag + ", Sage1GCOApi10");

        /// <summary>
        /// Returns true only when sMsg ends empty. sMsg is overwritten by every helper call that
        /// outputs it, so the result reflects the last such call or a caught exception message. A
        /// null files array throws inside the try and yields false.
        /// </summary>
        static private bool processaAnexos(string[] files, System.Data.DataRow dtSRV, out string sMsg)
        {
            sMsg = "";
            try
            {
                // An empty array skips all work and returns true.
                if (files.Length > 0)
                {
                    string sERPPWD = "";
                    // Profile 2 must exist; a null or empty result is turned into an exception so
                    // the catch reports it.
                    System.Data.DataTable dtERPConn = LORREVEXDatabase.cDatabase.BO_RunQryWithResult("SELECT DBPTIP, DBPSRV, DBPDBN, DBPUSR, DBPPWD FROM MSDBP WHERE DBPNUM = 2", out sMsg);
                    if (dtERPConn == null || dtERPConn.Rows.Count == 0)
                        throw new Exception("Error loading ERP DB Profile (serviços)");
                    string sERPTIP = dtERPConn.Rows[0][0].ToString();
                    string sERPSRV = dtERPConn.Rows[0][1].ToString();
                    string sERPDBN = dtERPConn.Rows[0][2].ToString();
                    string sERPUSR = dtERPConn.Rows[0][3].ToString();
                    string sERPPWDStored = dtERPConn.Rows[0][4].ToString();
                    // Stored passwords prefixed with "ENCRYPTED:" have the text after that prefix
                    // decrypted; any other value is used as plain text.
                    if (MSSDUtils.cStrings.sysLeft(sERPPWDStored, "ENCRYPTED:".Length) == "ENCRYPTED:")
                    {
                        sERPPWDStored = MSSDUtils.cStrings.sysMiddle(sERPPWDStored, "ENCRYPTED:".Length);
                        MSSDUtils.cEncryption.Decrypt_LORREVEX(sERPPWDStored, LORREVEXDatabase.cDatabase.sEncryptionPassword, "<ENCRYPTION_KEY>", out sERPPWD, out sMsg);
                    }
                    else
                        sERPPWD = sERPPWDStored;

                    foreach (string sFile in files)
                    {
                        // DocSource is compared with the full file string, and only files with a
                        // count of zero are processed. A null query result throws and ends the
                        // whole loop through the catch.
                        if (MSSDUtils.cConversions.sysStringToInt(LORREVEXDatabase.cDatabase.ERP_RunQryWithResult("select count(1) from CDOC_DocStoreItems where DocSource= " + MSSDUtils.cStrings.sysQuotedStr(sFile), out sMsg).Rows[0][0].ToString()) <= 0)
                        {
                            string sTMP = "SRV";
                            string sRef100c = dtSRV["SRVSER"].ToString();
                            string sRef100c2 = sRef100c;
                            // SRVSER is split at its first dot only when the dot is not the first
                            // character, e.g. "OB.A1" gives sTMP "OB" and sRef100c2 "A1". "A.B.C"
                            // gives "A" and "B.C". ".X" keeps the "SRV" default and the whole
                            // value.
                            if (sRef100c.IndexOf(".") > 0)
                            {
                                sTMP = sRef100c.Substring(0, sRef100c.IndexOf("."));
                                sRef100c2 = sRef100c.Substring(sRef100c.IndexOf(".") + 1, sRef100c.Length - (sRef100c.IndexOf(".") + 1));
                            }

                            string sOSTMDocId100 = "DOCOBC_" + sTMP + " - Folha de obra";
                            string sOSTMDocIdInt = sRef100c2;
                            // The parts are joined with no separator, e.g. "OB", "A1", then SRVNDC
                            // and SRVEXR.
                            string sOmecDocAux = sTMP + sRef100c2 + dtSRV["SRVNDC"].ToString() + dtSRV["SRVEXR"].ToString();
                            // Profile type "1" uses an ODBC DSN string, which carries no database
                            // name. Any other type gets a SQL Server style string with Initial
                            // Catalog.
                            if (sERPTIP == "1")//1 = ODBC 100 
                            {
                                string sODBCString = "Dsn=" + sERPSRV + "; Uid=" + sERPUSR + ";Pwd=" + sERPPWD + ";";
                            }
                            else
                            {
                                string sSQLCon = "Data Source = " + sERPSRV + "; Initial Catalog=" + sERPDBN + "; User Id=" + sERPUSR + ";Password=" + sERPPWD + ";";
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                sMsg = err.Message;
            }

            return sMsg == "";

        }
    }
}
