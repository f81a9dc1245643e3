/*
 * Copies one customer row into a Sage 100c customer object created late-bound from Cliente100c,
 * then saves it: Ler decides whether Alterar updates an existing record or Inserir creates a new
 * one. Fields missing from the customer row come from the current salesman row and the
 * CFGMoedaDefault parameter. Every failure becomes an exception whose text lands in sMsg, and the
 * method returns true only when sMsg is still empty.
 */
using System;
using System.Data;

using MSSDUtils;

namespace MivaLin {
   public partial class cSage100c {
      public static bool pCliente(DataRow dtCLI, DataRow drCurrentSalesman, out string sMsg) {
         sMsg = "";

         // when prospect and setting is set to don't export prospect, return true
         if (dtCLI["CLITIP"].ToString() == "P" && LORREVEXDatabase.cDatabase.pGetParValue("CFGNaoIntegraProspectsNXT").ToString() == "1") {
            return(true);
         }

         // atualiza informação do cliente
         dynamic dwS100Cli = null;
         try {
            dwS100Cli = Activator.CreateInstance(Cliente100c);
            // A result of -1 routes the save to Inserir below, and any other value routes it to
            // Alterar.
            int iLer = dwS100Cli.Ler(dtCLI["CLICOD"].ToString());
            dwS100Cli.Codigo = dtCLI["CLICOD"].ToString();
            dwS100Cli.Nome = dtCLI["CLINOM"].ToString();
            dwS100Cli.Morada = dtCLI["CLIMOR"].ToString();
            dwS100Cli.LOCAL_ = dtCLI["CLILOC"].ToString();
            dwS100Cli.CDPOST = dtCLI["CLICPT"].ToString();
            dwS100Cli.NCONTR = dtCLI["CLINCT"].ToString();
            dwS100Cli.PLAFON = cConversions.sysStringToDouble(dtCLI["CLIPLA"].ToString());
            // Int16.Parse throws on an empty or non-numeric value, and the catch below turns that
            // into sMsg.
            dwS100Cli.TPPREC = Int16.Parse(dtCLI["CLIPRC"].ToString());
            dwS100Cli.TELEF = dtCLI["CLITEL"].ToString();
            dwS100Cli.TELEX = dtCLI["CLITLM"].ToString();
            dwS100Cli.Fax = dtCLI["CLIFAX"].ToString();
            dwS100Cli.REGVCT = dtCLI["CLICVD"].ToString();
            dwS100Cli.Email = dtCLI["CLIEML"].ToString();
            dwS100Cli.OBSERV = dtCLI["CLIOBS"].ToString();
            dwS100Cli.DESCCO = dtCLI["CLITDC"].ToString();
            dwS100Cli.NIB = dtCLI["CLINIB"].ToString();
            dwS100Cli.REGIVA = dtCLI["CLIIVA"].ToString();
            if (iLer == -1) {
               // The salesman is set only when the record is new, so updates keep the existing
               // value. Field 10 of CLIACL is taken and the ETX character is stripped.
               dwS100Cli.VENDED = cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 10, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
            }
            dwS100Cli.Moeda = LORREVEXDatabase.cDatabase.pGetParValue("CFGMoedaDefault");
            if (dtCLI["CLIZON"].ToString() != "") {
               dwS100Cli.ZONAGE = dtCLI["CLIZON"].ToString();
            } else {
               // An empty CLIZON falls back to the salesman's zone.
               dwS100Cli.ZONAGE = drCurrentSalesman["USRZona"].ToString();
            }
            dwS100Cli.PAIS = drCurrentSalesman["USRSubZona"].ToString();
            dwS100Cli.SitioDaEmpresa = cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 12, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
            if (dtCLI["CLITIP"].ToString().ToUpper() == "P") {
               dwS100Cli.PotencialCliente = 1;
            } else {
               dwS100Cli.PotencialCliente = 0;
            }
            switch (dtCLI["CLITPC"].ToString()) {
               case "S":
                  // "S" maps to 1, "N" to 2, and anything else, including empty, to 3.
                  dwS100Cli.TPCRED = 1;
                  break;
               case "N":
                  dwS100Cli.TPCRED = 2;
                  break;
               default:
                  dwS100Cli.TPCRED = 3;
                  break;
            }
            if (dtCLI["CLIPLA"].ToString() != "") {
               // When CLIPLA is non-empty, this decimal conversion replaces the double assigned
               // earlier.
               dwS100Cli.PLAFON = cConversions.sysStringToDecimal(dtCLI["CLIPLA"].ToString());
            }
            if (cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 4, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "") == "S") {
               dwS100Cli.SujeitoPassivo_Simplifica = 2; //Inscrito nas Finanças
            }
            // Validation runs before either save, and a nonzero result aborts with the object's
            // last message.
            if (dwS100Cli.Validar() != 0) {
               throw new Exception("Erro a validar dados do cliente (" + dwS100Cli.UltimaMensagem() + ")");
            }
            if (iLer != -1) {
               if (dwS100Cli.Alterar() != 0) {
                  throw new Exception("Erro a alterar dados do cliente (" + dwS100Cli.UltimaMensagem() + ")");
               }
            } else {
               if (dwS100Cli.Inserir() != 0) {
                  throw new Exception("Erro a inserir dados do cliente (" + dwS100Cli.UltimaMensagem() + ")");
               }
            }
         } catch (Exception ex) {
            // Exceptions from parsing, Validar, Alterar or Inserir all end here as the returned
            // message.
            sMsg = ex.Message;
         }
         return(sMsg == "");
      }
   }
}
