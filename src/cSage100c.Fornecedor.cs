/*
 * Copies one row of partner data into a supplier object created at runtime, then writes it as an
 * update or an insert. The code is read first to see whether the supplier exists, and the result
 * of that lookup picks the write path. Any failure is caught and turned into the returned message,
 * so callers only see a boolean and the text.
 */
using System;
using System.Data;
using LORREVEXDriver;
using LORREVEXDatabase;
using MSSDUtils;

namespace MivaLin
{
    public partial class cSage100c
    {
        /// <summary>
        /// Returns true only when sMsg stays empty. Errors from creation, reading, validation and
        /// writing are all caught and reported through sMsg.
        /// </summary>
        public static bool pFornecedor(DataRow dtCLI, DataRow drCurrentSalesman, out string sMsg)
        {
            sMsg = "";
            // Declared dynamic, so each member below is resolved at runtime against whatever type
            // Fornecedor100c names.
            dynamic oFor = null;
            int iResult = -1;
            try
            {
                oFor = Activator.CreateInstance(Fornecedor100c);
                string sFornecedorID = dtCLI["CLICOD"].ToString();
                // Example: "f.123" becomes "123", since the check ignores case; a code shorter
                // than two characters is kept as it is.
                if (cStrings.sysLeft(sFornecedorID, 2).ToUpper() == "F.")
                {
                    sFornecedorID = sFornecedorID.Substring(2, sFornecedorID.Length - 2);
                }
                // The lookup result is kept for the choice at 53: -1 leads to Inserir, any other
                // value leads to Alterar.
                iResult = oFor.Ler(sFornecedorID);
                oFor.Codigo = sFornecedorID;
                oFor.Nome = dtCLI["CLINOM"].ToString();
                oFor.Morada = dtCLI["CLIMOR"].ToString();
                oFor.LOCAL_ = dtCLI["CLILOC"].ToString();
                oFor.CDPOST = dtCLI["CLICPT"].ToString();
                oFor.NCONTR = dtCLI["CLINCT"].ToString();
                oFor.PLAFON = cConversions.sysStringToDouble(dtCLI["CLIPLA"].ToString());
                oFor.TELEF = dtCLI["CLITEL"].ToString();
                oFor.TELEX = dtCLI["CLITLM"].ToString();
                oFor.Fax = dtCLI["CLIFAX"].ToString();
                oFor.REGVCT = dtCLI["CLICVD"].ToString();
                oFor.Email = dtCLI["CLIEML"].ToString();
                oFor.OBSERV = dtCLI["CLIOBS"].ToString();
                oFor.DESCCO = dtCLI["CLITDC"].ToString();
                oFor.NIB = dtCLI["CLINIB"].ToString();
                oFor.REGIVA = dtCLI["CLIIVA"].ToString();
                // The currency comes from the configuration parameter rather than from the row.
                oFor.Moeda = LORREVEXDatabase.cDatabase.pGetParValue("CFGMoedaDefault");

                // The country is taken from the salesman row, not from the partner row.
                oFor.PAÍS = drCurrentSalesman["USRSubZona"].ToString();
                // Takes field 12 of CLIACL, split on the separator, and strips every ETX character
                // from it.
                oFor.SitioDaEmpresa= cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 12, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");

                // Validation runs before either write, so invalid data never reaches Alterar or
                // Inserir.
                if (oFor.Validar() != 0)
                {
                    throw new Exception("Erro a validar dados do fornecedor (" + oFor.UltimaMensagem() + ")");
                }
                if (iResult != -1)
                {
                    iResult = oFor.Alterar();
                    if (iResult != 0)
                    {
                        throw new Exception("Erro a alterar dados do fornecedor (" + oFor.UltimaMensagem() + ")");
                    }
                }
                else
                {
                    iResult = oFor.Inserir();
                    if (iResult != 0)
                    {
                        throw new Exception("Erro a inserir dados do fornecedor (" + oFor.UltimaMensagem() + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
            return (sMsg == "");
        }
    }
}
