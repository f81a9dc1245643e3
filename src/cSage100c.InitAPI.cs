/*
 * Loads the API settings from database parameters into the static App_100c fields, decrypting the
 * password when it carries the "ENCRYPTED:" prefix, then starts the API and reports failure
 * through sMsg. Two helpers combine chained discounts and look up a bank document code for a
 * payment code.
 */
namespace MivaLin
{
  using LORREVEXDatabase;
  using MSSDUtils;
  using System;
  using System.Data;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.CompilerServices;

  public partial class cSage100c
  {
    public static bool pInitAPI(out string sMsg)
    {
      sMsg = "";
      try
      {

        // The log path is the running assembly's folder with a trailing backslash.
        App_100c.PercLOG = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        App_100c.PercIni = cDatabase.pGetParValue("CFGPathAPI");
        App_100c.Empresa = cDatabase.pGetParValue("CFGEmpresa");
        App_100c.Login = cDatabase.pGetParValue("CFGToPCUserName");
        string Encryptedpw = cDatabase.pGetParValue("CFGToPCPassword");
        // Only prefixed values are decrypted, with the prefix stripped first; any other value is
        // used as the password unchanged.
        if (cStrings.sysLeft(Encryptedpw, "ENCRYPTED:".Length) == "ENCRYPTED:")
        {
          string pass;
          cEncryption.Decrypt_LORREVEX(cStrings.sysMiddle(Encryptedpw, "ENCRYPTED:".Length), cDatabase.sEncryptionPassword, "PASSWORD_HASH_PLACEHOLDER", out pass, out sMsg);
          App_100c.Password = pass;
        }
        else App_100c.Password = Encryptedpw;

        App_100c.Api_Debug = true;
        int iRetorno = App_100c.Iniciar();

        // Any nonzero code from Iniciar means failure, and the code goes into the message.
        if (iRetorno != 0)
        {
          sMsg = "Erro a inicializar API (" + iRetorno.ToString() + ")";
          return false;
        }

        return true;
      }
      catch (Exception ex)
      {
        sMsg = ex.Message;
        return false;
      }
    }

    private static decimal pCalDesc(string sStrDesc)
    {
      // Chained discounts compound: "10+5" gives 0.90 × 0.95 = 0.855, so the result is 14.5.
      int iQtde = sStrDesc.Split('+').Length;
      string sDesc = sStrDesc.Replace(",", ".");
      decimal dTemp = 1;
      for (int I = 1; I <= iQtde; I++)
      {
        dTemp *= (100 - cConversions.sysStringToDecimal(cStrings.sysExtractString(sDesc, I, "+"))) / 100;
      };
      dTemp = 100 - dTemp * 100;
      return Math.Round(dTemp, 4);
    }

    private static string pGetArtTaxa(string sArtigo)
    {
      string sTaxa = "";
      return sTaxa;
    }

    private static string pGetPagDocBan(string sCodPag, DataTable dtTipoDocBanNxt)
    {
      // Uses the first row whose CODIGO matches, and returns an empty string when none does.
      DataRow[] drsPagamentos = dtTipoDocBanNxt.Select("CODIGO= " + cStrings.sysQuotedStr(sCodPag));
      if (drsPagamentos.Length == 0)
        return "";
      DataRow drPagamento = drsPagamentos[0];
      if (drPagamento != null)
        return drPagamento["DOCBAN"].ToString();
      else
        return "";
    }
  }
}
