/*
 * Writes one field-service record from a mobile terminal into the Sage ERP tables, all inside one
 * ERP transaction that is committed at the end or rolled back on any exception. pServicos first
 * checks the customer and technician, then inserts the DOCOBCAB work-order header or updates it if
 * it already exists, and stores the single optional equipment on it. For each intervention row it
 * records the linked material rows in U_SMT and turns each new one into a DOCOBLIN line of
 * labour/travel, service or part type, then upserts the intervention in U_SIT. Files for the
 * service are then handed to processaAnexos from the terminal's ToPC folder. The caller gets true
 * only when sMsg ends empty; any failure reason is left in sMsg.
 */
using LORREVEXDatabase;
using MSSDUtils;
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace MivaLin
{
    public partial class cSage100c
    {

        /// <summary>
        /// P_SERVICOS: Cria e atualiza Serviços
        /// </summary>
        public static bool pServicos(DataRow dtSRV, DataRow[] dtSEQ, DataRow[] dtSIT, DataTable dtSMT, DataTable dtSLN, DataRow drCurrentSalesman, string sMSSProductVersion, int iTerminal, out string sMsg)
        {
            // sMsg is the single error channel: each cDatabase call reports failure through it
            // rather than by throwing, so every write below is followed by a check that turns a
            // non-empty sMsg into an exception.
            sMsg = "";
            // sSQLHorA starts as the SQL literal null, so HOURNEW and HOURUPD are written as NULL
            // unless SRVHRR has 4 or 6 characters.
            string sSQL = "", sSQLData = "", sSQLHorIns = "", sSQLHorA = "null", sSQLHorD = "";
            string sSQLIns_U_SIT = "", sSQLIns_U_SMT = "", sSQLIns = "", sSQLEdit = "", sSQLDocObLin = "";
            // sInst and sGarantia also start as the literal null and are only replaced by quoted
            // dates when the equipment row carries them; sStatus stays empty for any SRVSTS other
            // than F or P.
            string sInst = "null", sGarantia = "null", sDescCab = "0", sStatus = "";
            string sEXR = "", sSER = "", sERB = "", sERB2 = "", sDocObLin = "", sSITValues = "";
            string sTecnico = "";
            string sCodTecNormal = "", sCodTecExtra = "", sCodObraNormal = "", sCodObraExtra = "";
            // iSM becomes -1 for a cancelled service and is written both to the header's NVIAS and
            // to LINANU of every DOCOBLIN line created here; TipoMao is reused per material row to
            // pick the line kind.
            int iSM = 0, TipoMao = 0;
            try
            {
                // The document type defaults to SRV and the series is the whole SRVSER value.
                sEXR = "SRV";
                sSER = dtSRV["SRVSER"].ToString();
                // A dot after the first character splits SRVSER into type and series, e.g.
                // "FO.2024A" gives sEXR "FO" and sSER "2024A"; a leading dot (IndexOf 0) or no dot
                // leaves the default type and the full string as series.
                if (sSER.IndexOf(".") > 0)
                {
                    sEXR = sSER.Substring(0, sSER.IndexOf("."));
                    sSER = sSER.Substring(sSER.IndexOf(".") + 1, (sSER.Length - (sSER.IndexOf(".") + 1)));
                }
                // The transaction is opened before any ERP read so that every insert and update
                // below is undone together by the rollback in the catch block.
                if (!cDatabase.ERP_BeginTransaction(out sMsg)) { throw new Exception("Erro a iniciar transação ERP: " + sMsg); }

                // The customer row is needed later for discount, payment terms, payment mode and
                // GESCNT, so a missing customer stops the whole service before anything is
                // written.
                DataTable dtCliente = cDatabase.ERP_RunQryWithResult("SELECT * FROM CLIENTES WITH (nolock) WHERE CODIGO=" + cStrings.sysQuotedStr(dtSRV["SRVCLI"].ToString()), out sMsg);
                if (dtCliente == null || dtCliente.Rows.Count == 0) { throw new Exception(string.Format("Cliente {0} não existe no Sage!", dtSRV["SRVCLI"].ToString())); }

                // The technician code comes from the logged-in salesman row; it is used both to
                // look up the technician here and as TECNICO on every DOCOBLIN line.
                if (drCurrentSalesman["USRTECNICO"].ToString() == "") { throw new Exception("Código do técnico não está preenchido"); }
                DataTable dtTecnico = cDatabase.ERP_RunQryWithResult("SELECT * FROM PVENTECN WITH (nolock) WHERE CODIGO=" + cStrings.sysQuotedStr(drCurrentSalesman["USRTECNICO"].ToString()), out sMsg);
                if (dtTecnico == null || dtTecnico.Rows.Count == 0) { throw new Exception(string.Format("Técnico {0} não existe no Sage!", drCurrentSalesman["USRTECNICO"].ToString())); }
                // These four article codes from the technician record decide, per material row,
                // whether that row is posted as a travel or labour line instead of a part or
                // service line.
                sCodTecNormal = dtTecnico.Rows[0]["DESLNORM"].ToString();
                sCodTecExtra = dtTecnico.Rows[0]["DESLEXTR"].ToString();
                sCodObraNormal = dtTecnico.Rows[0]["OBRANORM"].ToString();
                sCodObraExtra = dtTecnico.Rows[0]["OBRAEXTR"].ToString();
                sTecnico = dtTecnico.Rows[0]["TECNICO"].ToString();


                // Problem type and service type are mandatory because they fill ANOMALIA and
                // TIPOPEDI on both the insert and the update of the header.
                if (dtSRV["SRVSPB"].ToString() == "") { throw new Exception("Tipo de problema não preenchido!"); }
                if (dtSRV["SRVSTP"].ToString() == "") { throw new Exception("Tipo de serviço não preenchido!"); }
                // SRVSTS F maps to status CN and P to PD; any other value leaves STATUS as an
                // empty string.
                if (dtSRV["SRVSTS"].ToString() == "F") { sStatus = "CN"; }
                else if (dtSRV["SRVSTS"].ToString() == "P") { sStatus = "PD"; }
                if (dtSRV["SRVANU"].ToString() == "S") { iSM = -1; }
                // Dates shorter than 7 characters are treated as absent, so FIMOBRA is written as
                // SQL NULL in that case.
                if (dtSRV["SRVDTF"].ToString().Length > 6) { sSQLHorD = cStrings.sysQuotedStr(cConversions.sysMSSDateTimeFormated(dtSRV["SRVDTF"].ToString(), 1)); }
                else { sSQLHorD = "null"; }
                // sSQLData stays empty when SRVDTR is short, and is then quoted as '' in DATA,
                // DATENEW, DATEUPD and the line DATA column.
                if (dtSRV["SRVDTR"].ToString().Length > 6) { sSQLData = cConversions.sysMSSDateTimeFormated(dtSRV["SRVDTR"].ToString(), 1); }
                // A 4-character time such as "0930" gets "00" seconds appended before formatting,
                // a 6-character one is used as is, and any other length leaves the system entry
                // time as the bare date and HOURNEW/HOURUPD as NULL.
                if (dtSRV["SRVHRR"].ToString().Length == 4) { sSQLHorIns = cStrings.sysQuotedStr(cConversions.sysMSSDateTimeFormated(dtSRV["SRVDTR"].ToString() + dtSRV["SRVHRR"].ToString() + "00", 3)); sSQLHorA = cStrings.sysQuotedStr(cConversions.sysMSSTimeFormated(dtSRV["SRVHRR"].ToString() + "00", false)); }
                else if (dtSRV["SRVHRR"].ToString().Length == 6) { sSQLHorIns = cStrings.sysQuotedStr(cConversions.sysMSSDateTimeFormated(dtSRV["SRVDTR"].ToString() + dtSRV["SRVHRR"].ToString(), 3)); sSQLHorA = cStrings.sysQuotedStr(cConversions.sysMSSTimeFormated(dtSRV["SRVHRR"].ToString(), false)); }
                else { sSQLHorIns = cStrings.sysQuotedStr(cConversions.sysMSSDateTimeFormated(dtSRV["SRVDTR"].ToString(), 3)); }
                // Install and warranty-end dates come only from the first equipment row; with no
                // equipment they stay NULL and are not used, because the equipment update runs
                // only when exactly one row exists.
                if (dtSEQ.Length > 0 && dtSEQ[0]["SEQEDI"].ToString().Length > 6) { sInst = cStrings.sysQuotedStr(cConversions.sysMSSDateTimeFormated(dtSEQ[0]["SEQEDI"].ToString(), 1)); }
                if (dtSEQ.Length > 0 && dtSEQ[0]["SEQDFG"].ToString().Length > 6) { sGarantia = cStrings.sysQuotedStr(cConversions.sysMSSDateTimeFormated(dtSEQ[0]["SEQDFG"].ToString(), 1)); }

                // The customer's DESCCOMP is turned into a header discount by
                // pCheckSpecialCalc_CalcDesc and any comma is swapped for a dot so the value reads
                // as a decimal in SQL regardless of the current culture.
                sDescCab = cDatabase.pCheckSpecialCalc_CalcDesc(dtCliente.Rows[0]["DESCCOMP"].ToString()).Replace(",", ".");
                // A work order is identified by type, series, number and the year of SRVDTR; this
                // count decides between inserting and updating the header.
                DataTable dtFolha = cDatabase.ERP_RunQryWithResult(string.Format("SELECT COUNT(1) FROM DOCOBCAB WITH (nolock) WHERE TPDOC={0} AND SERIE={1} AND NNUMDOC={2} AND ANO=YEAR({3})", cStrings.sysQuotedStr(sEXR), cStrings.sysQuotedStr(sSER), cConversions.sysStringToInt(dtSRV["SRVNDC"].ToString()), cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString())), out sMsg);
                if (sMsg != "") { throw new Exception("ERRO: Validar se o serviço existe: " + sMsg); }
                // Zero matches means a new work order; any other count goes to the update path.
                if (cConversions.sysStringToInt(dtFolha.Rows[0][0].ToString()) == 0)
                {
                    // The column list here and the value list built below are positional, so
                    // adding or moving a column means changing both in the same order.
                    sSQL = "INSERT INTO DOCOBCAB (TPDOC,NNUMDOC,VNUMDOC,DATA,SERIE,TERCEIRO,VENDEDOR,RGIVA,MOEDA,TOTDOCMB,IVAINC,DESCCAB,DESCPP,TOTDCPT,VLDESCPG,DIARIO,NUMDIA,TOTDOC,TOTMERC,TOTIVA1,TOTIVA2,TOTIVA3,TOTIVA4,TOTCOM,TOTOUTRO,PRAZOPGT,MODOPGT,ANOMALIA,QUEMPED,AVARDESC,RELSERV,LIGCT,LIGST,LIGCC,";
                    sSQL += "NVIAS,[CONVERT],ANO,JALIQ,TPTERC,BASE1,BASE2,BASE3,BASE4,COMVEND,NCONTRIB,LIVRE046,DESCABVL,DESCLIN,TOTPECA,TOTDESP,TOTMOBR,STANDBY,TIPOPEDI,ARREDDOC,ARREDIVA,OBSERV,SECTOR,GESCNT,DTVENC,DATARECE,STARTGAR,ESTADFIS,LIVRE063,STATUS,DOCFINAL,AREAG,TPOPER,NATCONTA,TPFSTCK,MOVSTC,";
                    sSQL += "COMISS,SINALCT,BOMPAG,HORARECE,APROVADO,DATAAPRO,RESAPRO,ACREDITO,ARTIGO,NUMSER,DESCR,GARAINI,GARAFIM,INSTAL,FIMOBRA,TELEFONE,PROCESSO,INTEGRAC,DESCVAL,DESCVALT,DTFIM,OPERNEW,DATENEW,HOURNEW,PROCNEW,OPERUPD,DATEUPD,HOURUPD,PROCUPD,N_CAMBIO,SYSTEMENTRYDATE,HASHCONTROL,HASHCERTIFICATE,HASHSIGN) Values";
                    // VENDEDOR takes the first column of the salesman row, while VAT regime and
                    // currency come from configuration parameters read through pGetParValue.
                    sSQL += "(" + cStrings.sysQuotedStr(sEXR) + "," + cConversions.sysStringToInt(dtSRV["SRVNDC"].ToString()) + ",''," + cStrings.sysQuotedStr(sSQLData) + "," + cStrings.sysQuotedStr(sSER) + "," + cStrings.sysQuotedStr(dtSRV["SRVCLI"].ToString()) + "," + cStrings.sysQuotedStr(drCurrentSalesman[0].ToString()) + "," + cStrings.sysQuotedStr(cDatabase.pGetParValue("CFGIVALocal")) + ",";
                    sSQL += cStrings.sysQuotedStr(cDatabase.pGetParValue("CFGMoedaDefault")) + "," + cDatabase.pGetParValue("CFGIVAInc") + ",0," + cStrings.sysQuotedStr(sDescCab) + "," + cStrings.sysQuotedStr(dtCliente.Rows[0]["DESCPGT"].ToString()) + ",0,0,'VND',0,0,0,0,0,0,0,0,0," + cStrings.sysQuotedStr(dtCliente.Rows[0]["REGVCT"].ToString()) + "," + cStrings.sysQuotedStr(dtCliente.Rows[0]["MODOPGT"].ToString());
                    // ANOMALIA, QUEMPED, AVARDESC and RELSERV take the problem type, the third
                    // field of SRVACL, the problem description and the report text; NVIAS receives
                    // iSM and ANO is computed in SQL from SRVDTR.
                    sSQL += "," + cStrings.sysQuotedStr(dtSRV["SRVSPB"].ToString()) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(dtSRV["SRVACL"].ToString(), 3, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(dtSRV["SRVDPB"].ToString()) + "," + cStrings.sysQuotedStr(dtSRV["SRVRPT"].ToString()) + ",0,0,0," + iSM + ",0,Year(" + cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString()) + "),0,2,0,0,0,0,0,";
                    sSQL += cStrings.sysQuotedStr(dtSRV["SRVNCT"].ToString()) + ",'',0,0,0,0,0,0," + cStrings.sysQuotedStr(dtSRV["SRVSTP"].ToString()) + ",0,0," + cStrings.sysQuotedStr(dtSRV["SRVOBS"].ToString()) + "," + cStrings.sysQuotedStr(drCurrentSalesman["USRSeccao"].ToString()) + "," + cStrings.sysQuotedStr(dtCliente.Rows[0]["GESCNT"].ToString()) + ",null,null,0,'',''," + cStrings.sysQuotedStr(sStatus);
                    // FIMOBRA receives sSQLHorD, already a quoted date or NULL, and TELEFONE takes
                    // SRVCTL; creator and updater are both the configured CFGToPCUserName.
                    sSQL += ",'',4,2,3,2,0,0,0,0,'',0,null,'',0,'','','',null,null,null," + sSQLHorD + "," + cStrings.sysQuotedStr(dtSRV["SRVCTL"].ToString()) + ",'','',0,0,null," + cStrings.sysQuotedStr(cDatabase.pGetParValue("CFGToPCUserName")) + "," + cStrings.sysQuotedStr(sSQLData) + ",";
                    // The same time is stamped as creation and update hour, and SYSTEMENTRYDATE
                    // gets the combined date and time built from SRVDTR and SRVHRR.
                    sSQL += sSQLHorA + ",6," + cStrings.sysQuotedStr(cDatabase.pGetParValue("CFGToPCUserName")) + "," + cStrings.sysQuotedStr(sSQLData) + "," + sSQLHorA + ",6,1," + sSQLHorIns + ",'',0,'')";
                    // The query result is not used; only sMsg tells whether the insert failed.
                    cDatabase.ERP_RunQryWithResult(sSQL, out sMsg);
                    if (sMsg != "") { throw new Exception("ERRO: Serviço não inserido: " + sMsg); }
                }
                else
                {
                    // An existing work order already converted or approved (either flag -1) is
                    // refused, which rolls back the whole service so nothing on it is changed.
                    if (cConversions.sysStringToInt(cDatabase.ERP_RunQryWithResult("Select count(1) from docobcab WITH (nolock) where ([convert]=-1 or aprovado=-1) and TPDOC=" + cStrings.sysQuotedStr(sEXR) + " AND SERIE=" + cStrings.sysQuotedStr(sSER) + " AND NNUMDOC=" + cConversions.sysStringToInt(dtSRV["SRVNDC"].ToString()) + " AND ANO=YEAR(" + cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString()) + ")", out sMsg).Rows[0][0].ToString()) > 0) { throw new Exception("ERRO: Não pode alterar uma folha de obra que está aprovada ou faturada!"); }
                    // The update rewrites the same header fields the insert fills from the service
                    // and customer, but leaves the key, creation stamp, totals and SYSTEMENTRYDATE
                    // untouched.
                    sSQLEdit = "UPDATE DOCOBCAB SET VENDEDOR = " + cStrings.sysQuotedStr(drCurrentSalesman[0].ToString()) + ", RGIVA = " + cStrings.sysQuotedStr(cDatabase.pGetParValue("CFGIVALocal")) + ", MOEDA = " + cStrings.sysQuotedStr(cDatabase.pGetParValue("CFGMoedaDefault"));
                    sSQLEdit += ", DESCCAB = " + cStrings.sysQuotedStr(sDescCab) + ", DESCPP = " + cStrings.sysQuotedStr(dtCliente.Rows[0]["DESCPGT"].ToString()) + ", PRAZOPGT = " + cStrings.sysQuotedStr(dtCliente.Rows[0]["REGVCT"].ToString()) + ", MODOPGT = ";
                    sSQLEdit += cStrings.sysQuotedStr(dtCliente.Rows[0]["MODOPGT"].ToString()) + ", AVARDESC = " + cStrings.sysQuotedStr(dtSRV["SRVDPB"].ToString()) + ", RELSERV = ";
                    sSQLEdit += cStrings.sysQuotedStr(dtSRV["SRVRPT"].ToString()) + ", NVIAS = " + iSM + ", NCONTRIB = " + cStrings.sysQuotedStr(dtSRV["SRVNCT"].ToString()) + ", OBSERV = " + cStrings.sysQuotedStr(dtSRV["SRVOBS"].ToString()) + ", SECTOR = ";
                    sSQLEdit += cStrings.sysQuotedStr(drCurrentSalesman["USRSeccao"].ToString()) + ", GESCNT = " + cStrings.sysQuotedStr(dtCliente.Rows[0]["GESCNT"].ToString()) + ", STATUS = " + cStrings.sysQuotedStr(sStatus) + ", FIMOBRA = " + sSQLHorD + ", TELEFONE = ";
                    sSQLEdit += cStrings.sysQuotedStr(dtSRV["SRVCTL"].ToString()) + ", OPERUPD = " + cStrings.sysQuotedStr(cDatabase.pGetParValue("CFGToPCUserName")) + ", DATEUPD = " + cStrings.sysQuotedStr(sSQLData) + ", HOURUPD = " + sSQLHorA;
                    sSQLEdit += ", ANOMALIA = " + cStrings.sysQuotedStr(dtSRV["SRVSPB"].ToString()) + ", TIPOPEDI = " + cStrings.sysQuotedStr(dtSRV["SRVSTP"].ToString());
                    // The WHERE clause repeats the type, series, number and year key used by the
                    // existence count, so it hits the same header that was counted.
                    sSQLEdit += " WHERE TPDOC=" + cStrings.sysQuotedStr(sEXR) + " AND SERIE=" + cStrings.sysQuotedStr(sSER) + " AND NNUMDOC=" + cConversions.sysStringToInt(dtSRV["SRVNDC"].ToString()) + " AND ANO=YEAR(" + cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString()) + ")";
                    cDatabase.ERP_RunQryWithResult(sSQLEdit, out sMsg);
                    if (sMsg != "") { throw new Exception("ERRO: Serviço não atualizado: " + sMsg); }
                }

                // A service may carry at most one equipment; two or more aborts and rolls back,
                // including the header already written in this transaction.
                if (dtSEQ.Length > 1) { throw new Exception("ERRO: Serviço com mais que um equipamento!"); }
                else if (dtSEQ.Length == 1)
                {
                    // Equipment code, serial number and description go into the header's ARTIGO,
                    // NUMSER and DESCR, with INSTAL and GARAFIM set to the dates prepared earlier
                    // or NULL.
                    sSQLEdit = "UPDATE DOCOBCAB SET ARTIGO=" + cStrings.sysQuotedStr(dtSEQ[0]["SEQEQP"].ToString()) + ", NUMSER=" + cStrings.sysQuotedStr(dtSEQ[0]["SEQESN"].ToString()) + ", DESCR=" + cStrings.sysQuotedStr(dtSEQ[0]["SEQEDS"].ToString()) + ", INSTAL=" + sInst + ", GARAFIM=" + sGarantia;
                    sSQLEdit += " WHERE TPDOC=" + cStrings.sysQuotedStr(sEXR) + " AND SERIE=" + cStrings.sysQuotedStr(sSER) + " AND NNUMDOC=" + cConversions.sysStringToInt(dtSRV["SRVNDC"].ToString()) + " AND ANO=YEAR(" + cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString()) + ")";
                    cDatabase.ERP_RunQryWithResult(sSQLEdit, out sMsg);
                    if (sMsg != "") { throw new Exception("ERRO: Processamento do equipamento: " + sMsg); }
                }

                // Only the shared column prefix of each statement is built here; every row appends
                // its own VALUES tuple to a fresh copy of the prefix.
                sSQLDocObLin = " INSERT INTO DOCOBLIN (TPDOCUM,NNUMDOC,NUMLINHA,TPLINHA,ARTIGO,DESCR,PRUNIT,HORAKMS,QUANT,VALOR,TXDESC,DESCONTO,IVA,SERIE,LIVRE015,LIVRE016,ANO,RUBRICA,VLMOVSTK,DESCVAL,MOVSTC,SECTOR,ARMAZEM,DATA,TECNICO,NOME,LIVRE027,LIVRE028,LIVRE029,UNIDADE,FACTOR,LINANU,TPOPER,LIVRE034,LIVRE035,FORMUL,GARANTIA,HKINI,HKFIM,DESCRRTF) VALUES";
                // U_SIT rows carry the terminal number in SITTER and the ten SITACL fields in
                // SITAC1 to SITA10.
                sSQLIns_U_SIT = "INSERT INTO U_SIT (SITEXR,SITSER,SITNDC,SITLIN,SITLEQ,SITDSC,SITEQP,SITEDS,SITESN,SITDTI,SITHRI,SITDTF,SITHRF,SITRLI,SITSU1,SITSU2,SITSU3,SITSU4,SITSU5,SITSU6,SITSU7,SITSU8,SITSU9,SITTER,SITAC1,SITAC2,SITAC3,SITAC4,SITAC5,SITAC6,SITAC7,SITAC8,SITAC9,SITA10) VALUES";
                // U_SMT material rows likewise store the terminal in SMTTER and six fields from
                // SMTACL.
                sSQLIns_U_SMT = "INSERT INTO U_SMT (SMTEXR,SMTSER,SMTNDC,SMTLEQ,SMTLIN,SMTART,SMTQTD,SMTPUN,SMTTD1,SMTTD2,SMTTD3,SMTTD4,SMTOBS,SMTTPL,SMTUND,SMTQT2,SMTUN2,SMTTER,SMTAC1,SMTAC2,SMTAC3,SMTAC4,SMTAC5,SMTAC6) VALUES ";

                // With dtSIT null no intervention, material or document line is written, and the
                // method goes straight to attachments and commit.
                if (dtSIT != null)
                {
                    foreach (DataRow row in dtSIT)
                    {
                        // Materials belong to an intervention when their EXR, SER and NDC match
                        // and their LEQ equals the intervention's SITLIN; the values are placed as
                        // quoted strings in a DataTable.Select filter.
                        string sWhere = "{0}EXR = '{1}' AND {0}SER = '{2}' AND {0}NDC = '{3}' AND {0}LEQ = {4}";
                        DataRow[] rowSMT = null;

                        if (dtSMT != null)
                        {
                            // For example an intervention with SITLIN 2 selects every dtSMT row
                            // with SMTLEQ 2 for the same document.
                            rowSMT = dtSMT.Select(string.Format(sWhere, "SMT", row["SITEXR"].ToString(), row["SITSER"].ToString(), row["SITNDC"].ToString(), row["SITLIN"].ToString()));
                        }

                        // processar materiais aqui
                        if (rowSMT != null)
                        {
                            // Each material row is first stored in U_SMT and, only when that
                            // succeeds as a new row, turned into one DOCOBLIN line.
                            foreach (DataRow line in rowSMT)
                            {
                                // The tuple follows the U_SMT column order: key fields as
                                // integers, quantity, unit price and the four discounts as quoted
                                // dot-decimal strings, then remarks, type and units.
                                sERB = "(" + cStrings.sysQuotedStr(line["SMTEXR"].ToString()) + "," + cStrings.sysQuotedStr(line["SMTSER"].ToString()) + "," + cConversions.sysStringToInt(line["SMTNDC"].ToString()) + "," + cConversions.sysStringToInt(line["SMTLEQ"].ToString()) + "," + cConversions.sysStringToInt(line["SMTLIN"].ToString()) + "," + cStrings.sysQuotedStr(line["SMTART"].ToString()) + ",";
                                sERB += cStrings.sysQuotedStr(line["SMTQTD"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(line["SMTPUN"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(line["SMTTD1"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(line["SMTTD2"].ToString().Replace(",", "."));
                                sERB += "," + cStrings.sysQuotedStr(line["SMTTD3"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(line["SMTTD4"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(line["SMTOBS"].ToString()) + "," + cStrings.sysQuotedStr(line["SMTTPL"].ToString()) + ",";
                                // SMTTER is the calling terminal, so the same material line sent
                                // by two terminals is stored twice, once per terminal.
                                sERB += cStrings.sysQuotedStr(line["SMTUND"].ToString()) + "," + cStrings.sysQuotedStr(line["SMTQT2"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(line["SMTUN2"].ToString()) + "," + cStrings.sysQuotedStr(iTerminal.ToString()) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(line["SMTACL"].ToString(), 1, cStrings.sMSSSEPACL));
                                sERB += "," + cStrings.sysQuotedStr(cStrings.sysExtractString(line["SMTACL"].ToString(), 2, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(line["SMTACL"].ToString(), 3, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(line["SMTACL"].ToString(), 4, cStrings.sMSSSEPACL)) + ",";
                                sERB += cStrings.sysQuotedStr(cStrings.sysExtractString(line["SMTACL"].ToString(), 5, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(line["SMTACL"].ToString(), 6, cStrings.sMSSSEPACL)) + ")";

                                sSQLIns = sSQLIns_U_SMT + sERB;

                                // A material row already stored for this document, equipment line,
                                // line number and terminal is skipped entirely, so a resent
                                // service creates neither a second U_SMT row nor a second DOCOBLIN
                                // line for it.
                                if (cConversions.sysStringToInt(cDatabase.ERP_RunQryWithResult(" SELECT COUNT(1) FROM U_SMT WITH (nolock) WHERE SMTEXR=" + cStrings.sysQuotedStr(line["SMTEXR"].ToString()) + " AND SMTSER=" + cStrings.sysQuotedStr(line["SMTSER"].ToString()) + " AND SMTNDC=" + cConversions.sysStringToInt(line["SMTNDC"].ToString()) + " AND SMTLEQ=" + cConversions.sysStringToInt(line["SMTLEQ"].ToString()) + " AND SMTLIN=" + cConversions.sysStringToInt(line["SMTLIN"].ToString()) + " AND SMTTER=" + cStrings.sysQuotedStr(iTerminal.ToString()), out sMsg).Rows[0][0].ToString()) <= 0)
                                {
                                    // Insert failures reach sMsg and are raised on the next line,
                                    // which rolls back everything written so far.
                                    cDatabase.ERP_RunQryWithResult(sSQLIns, out sMsg);

                                    if (sMsg != "") { throw new Exception("ERRO: Materiais não inseridos: " + sMsg); }

                                    // The article must exist in Sage; its ARTOUDES and TAXA choose
                                    // between service and part lines, and NOME becomes the line
                                    // description.
                                    DataTable dtArtigo = cDatabase.ERP_RunQryWithResult("SELECT * FROM Artigos WITH (nolock) WHERE CODIGO=" + cStrings.sysQuotedStr(line["SMTART"].ToString()), out sMsg);
                                    if (dtArtigo == null || dtArtigo.Rows.Count == 0) { throw new Exception(string.Format("Artigo {0} na existe no Sage!", line["SMTART"].ToString())); }
                                    string sART = dtArtigo.Rows[0]["ARTOUDES"].ToString();
                                    string sTipoMao = dtArtigo.Rows[0]["TAXA"].ToString();
                                    string sDescricao = dtArtigo.Rows[0]["NOME"].ToString();

                                    // The technician codes are tested in order normal travel,
                                    // extra travel, normal labour, extra labour, so if two of them
                                    // are equal the first match wins; the value chosen (2, 4, 1 or
                                    // 3) is written to HORAKMS.
                                    if (line["SMTART"].ToString() == sCodTecNormal) // Deslocacao Técnica
                                    {
                                        TipoMao = 2;
                                    }
                                    else if (line["SMTART"].ToString() == sCodTecExtra) // Deslocação técnca Extra
                                    {
                                        TipoMao = 4;
                                    }
                                    else if (line["SMTART"].ToString() == sCodObraNormal) // Mão de Obra Normal
                                    {
                                        TipoMao = 1;
                                    }
                                    else if (line["SMTART"].ToString() == sCodObraExtra) // Mão de Obra Extra
                                    {
                                        TipoMao = 3;
                                    }
                                    else
                                    {
                                        TipoMao = 0;
                                    }

                                    // Any technician code match produces a labour or travel line
                                    // of TPLINHA 3 regardless of the article's own ARTOUDES and
                                    // TAXA values.
                                    if (TipoMao > 0)
                                    {
                                        double dIvaCliente = 0;
                                        double dcusto = 0;

                                        // Material rows with SMTLEQ 0 are kept in U_SMT but
                                        // produce no DOCOBLIN line; the same test guards all three
                                        // branches.
                                        if (cConversions.sysStringToInt(line["SMTLEQ"].ToString()) != 0)
                                        {
                                            string sUltimaLinha = cDatabase.ERP_RunQryWithResult(string.Format("select (ISNULL(MAX(NUMLINHA),0) + 1) from docoblin WITH (nolock) where tpdocum={0} and serie = {1} and nnumdoc = {2} and ANO=Year({3})", cStrings.sysQuotedStr(sEXR), cStrings.sysQuotedStr(sSER), cConversions.sysStringToInt(line["SMTNDC"].ToString()), cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString())), out sMsg).Rows[0][0].ToString();
                                            // The article's VAT code 1 to 4 picks TX1 to TX4 of
                                            // the customer's VAT regime; any other code gives a
                                            // NULL rate, which reaches sysStringToDouble as an
                                            // empty string.
                                            DataTable dtIva = cDatabase.ERP_RunQryWithResult("select CASE Artigos.IVA WHEN 1 THEN rgiva.TX1 WHEN 2 THEN rgiva.TX2 WHEN 3 THEN rgiva.TX3 WHEN 4 THEN rgiva.TX4 END as taxaIva from artigos, rgiva, clientes WITH (nolock) where rgiva.codigo = clientes.regiva and artigos.codigo = " + cStrings.sysQuotedStr(line["SMTART"].ToString()) + " and clientes.codigo = " + cStrings.sysQuotedStr(dtSRV["SRVCLI"].ToString()), out sMsg);

                                            if (dtIva != null && dtIva.Rows.Count > 0)
                                            {
                                                dIvaCliente = cConversions.sysStringToDouble(dtIva.Rows[0][0].ToString());
                                            }
                                            else
                                            {
                                                throw new Exception(string.Format("ERRO: Artigo {0} não tem iva para o cliente {1}", line["SMTART"].ToString(), dtSRV["SRVCLI"].ToString()));
                                            }

                                            sDocObLin = sSQLDocObLin;

                                            // The four discounts are joined with plus signs, e.g.
                                            // "10+5+0+0", and pCalDesc reduces them to the single
                                            // TXDESC value stored on the line.
                                            decimal dSMTTD = pCalDesc(line["SMTTD1"].ToString() + "+" + line["SMTTD2"].ToString() + "+" + line["SMTTD3"].ToString() + "+" + line["SMTTD4"].ToString());
                                            // The tuple follows the DOCOBLIN column order: type,
                                            // number, line number, TPLINHA 3, article,
                                            // description, unit price, then TipoMao in HORAKMS.
                                            sERB2 = "(" + cStrings.sysQuotedStr(sEXR) + "," + cConversions.sysStringToInt(line["SMTNDC"].ToString()) + "," + sUltimaLinha + ", 3," + cStrings.sysQuotedStr(line["SMTART"].ToString()) + "," + cStrings.sysQuotedStr(sDescricao) + "," + cStrings.sysQuotedStr(line["SMTPUN"].ToString().Replace(",", ".")) + "," + TipoMao + ",";
                                            sERB2 += cStrings.sysQuotedStr(line["SMTQTD"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(dcusto.ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(dSMTTD.ToString().Replace(",", ".")) + ",0,";
                                            sERB2 += cStrings.sysQuotedStr(dIvaCliente.ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(sSER) + ",'0','0',Year(" + cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString()) + "),'','0.0',0,2,";
                                            sERB2 += cStrings.sysQuotedStr(drCurrentSalesman["USRSeccao"].ToString()) + ",''," + cStrings.sysQuotedStr(sSQLData) + "," + cStrings.sysQuotedStr(drCurrentSalesman["USRTECNICO"].ToString()) + "," + cStrings.sysQuotedStr(sTecnico) + ",0,0,0,'','1.0',";
                                            // LINANU takes iSM, so lines of a cancelled service
                                            // are written with -1; HKINI and HKFIM are fixed at
                                            // 00H00 only on this line kind.
                                            sERB2 += iSM + ",2,'0.0','0.0',0,0,'00H00','00H00','')";

                                            sDocObLin += sERB2;
                                            // A failed labour or travel line aborts and rolls back
                                            // the whole service.
                                            cDatabase.ERP_RunQryWithResult(sDocObLin, out sMsg);
                                            if (sMsg != "") { throw new Exception("ERRO: M.O. e Deslocações não inseridas: " + sMsg); }
                                        }
                                    }
                                    else if (sART == "-1" && sTipoMao == "")
                                    {
                                        // An article with ARTOUDES -1 and no TAXA is posted as a
                                        // service line, TPLINHA 2, with HORAKMS 0 and no
                                        // warehouse, following the same numbering, VAT and
                                        // discount steps.
                                        double dIvaCliente = 0;
                                        double dcusto = 0;
                                        if (cConversions.sysStringToInt(line["SMTLEQ"].ToString()) != 0)
                                        {
                                            string sUltimaLinha = cDatabase.ERP_RunQryWithResult(string.Format("select (ISNULL(MAX(NUMLINHA),0) + 1) from docoblin WITH (nolock) where tpdocum={0} and serie = {1} and nnumdoc = {2} and ANO=Year({3})", cStrings.sysQuotedStr(sEXR), cStrings.sysQuotedStr(sSER), cConversions.sysStringToInt(line["SMTNDC"].ToString()), cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString())), out sMsg).Rows[0][0].ToString();
                                            DataTable dtIva = cDatabase.ERP_RunQryWithResult("select CASE Artigos.IVA WHEN 1 THEN rgiva.TX1 WHEN 2 THEN rgiva.TX2 WHEN 3 THEN rgiva.TX3 WHEN 4 THEN rgiva.TX4 END as taxaIva from artigos, rgiva, clientes WITH (nolock) where rgiva.codigo = clientes.regiva and artigos.codigo = " + cStrings.sysQuotedStr(line["SMTART"].ToString()) + " and clientes.codigo = " + cStrings.sysQuotedStr(dtSRV["SRVCLI"].ToString()), out sMsg);

                                            if (dtIva != null && dtIva.Rows.Count > 0)
                                            {
                                                dIvaCliente = cConversions.sysStringToDouble(dtIva.Rows[0][0].ToString());
                                            }
                                            else
                                            {
                                                throw new Exception(string.Format("ERRO: Artigo {0} não tem iva para o cliente {1}", line["SMTART"].ToString(), dtSRV["SRVCLI"].ToString()));
                                            }

                                            sDocObLin = sSQLDocObLin;

                                            decimal dSMTTD = pCalDesc(line["SMTTD1"].ToString() + "+" + line["SMTTD2"].ToString() + "+" + line["SMTTD3"].ToString() + "+" + line["SMTTD4"].ToString());
                                            // Apart from TPLINHA 2 and HORAKMS 0 this tuple
                                            // matches the labour one, except that HKINI and HKFIM
                                            // are empty strings.
                                            sERB2 = "(" + cStrings.sysQuotedStr(sEXR) + "," + cConversions.sysStringToInt(line["SMTNDC"].ToString()) + "," + sUltimaLinha + ",2," + cStrings.sysQuotedStr(line["SMTART"].ToString()) + "," + cStrings.sysQuotedStr(sDescricao) + "," + cStrings.sysQuotedStr(line["SMTPUN"].ToString().Replace(",", ".")) + ",0,";
                                            sERB2 += cStrings.sysQuotedStr(line["SMTQTD"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(dcusto.ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(dSMTTD.ToString().Replace(",", ".")) + ",0,";
                                            sERB2 += cStrings.sysQuotedStr(dIvaCliente.ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(sSER) + ",'0','0',Year(" + cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString()) + "),'','0.0',0,2,";
                                            sERB2 += cStrings.sysQuotedStr(drCurrentSalesman["USRSeccao"].ToString()) + ",''," + cStrings.sysQuotedStr(sSQLData) + "," + cStrings.sysQuotedStr(drCurrentSalesman["USRTECNICO"].ToString()) + "," + cStrings.sysQuotedStr(sTecnico);
                                            sERB2 += ",0,0,0,'','1.0'," + iSM + ",2,'0.0','0.0',0,0,'','','')";

                                            sDocObLin += sERB2;
                                            cDatabase.ERP_RunQryWithResult(sDocObLin, out sMsg);
                                            if (sMsg != "") { throw new Exception("ERRO: Serviços linhas não inseridos: " + sMsg); }
                                        }
                                      }
                                      else
                                      {
                                         // Every other article is treated as a stock part, TPLINHA
                                         // 1, which needs a stock row in the salesman's warehouse.
                                         double dIvaCliente = 0, dPrUnit = 0, dCusto = 0, dExis = 0;

                                        if (cConversions.sysStringToInt(line["SMTLEQ"].ToString()) != 0)
                                        {
                                            // Line numbering uses the same maximum-plus-one rule,
                                            // so it must run before this row's insert and after
                                            // the previous row's.
                                            string sUltimaLinha = cDatabase.ERP_RunQryWithResult(string.Format("select (ISNULL(MAX(NUMLINHA),0) + 1) from docoblin WITH (nolock) where tpdocum={0} and serie = {1} and nnumdoc = {2} and ANO=Year({3})", cStrings.sysQuotedStr(sEXR), cStrings.sysQuotedStr(sSER), cConversions.sysStringToInt(line["SMTNDC"].ToString()), cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString())), out sMsg).Rows[0][0].ToString();

                                            // Stock quantity and stock value are read for the
                                            // warehouse in the salesman's USRARMAZEM, which is
                                            // also written to the line's ARMAZEM.
                                            DataTable dtArtArm = cDatabase.ERP_RunQryWithResult("select EXISTENC, VLREXIST from artarm WITH (nolock) where artigo = " + cStrings.sysQuotedStr(line["SMTART"].ToString()) + " and armazem = " + cStrings.sysQuotedStr(drCurrentSalesman["USRARMAZEM"].ToString()), out sMsg);

                                            if (dtArtArm != null && dtArtArm.Rows.Count > 0)
                                            {
                                                double dvlex = cConversions.sysStringToDouble(dtArtArm.Rows[0]["VLREXIST"].ToString());
                                                dExis = cConversions.sysStringToDouble(dtArtArm.Rows[0]["EXISTENC"].ToString());
                                                // Stock cost is average unit value times quantity,
                                                // e.g. VLREXIST 100, EXISTENC 20 and SMTQTD 3 give
                                                // 100 / 20 * 3 = 15; zero stock gives cost 0 instead
                                                // of dividing by zero.
                                                dCusto = dExis == 0 ? 0 : dvlex / dExis * cConversions.sysStringToDouble(line["SMTQTD"].ToString());
                                            }
                                            else
                                            {
                                                // A part without a stock row in that warehouse
                                                // aborts the whole service.
                                                throw new Exception(string.Format("ERRO: Artigo {0} não existe na tabela ARTARM", line["SMTART"].ToString()));
                                            }

                                            DataTable dtIva = cDatabase.ERP_RunQryWithResult("select CASE Artigos.IVA WHEN 1 THEN rgiva.TX1 WHEN 2 THEN rgiva.TX2 WHEN 3 THEN rgiva.TX3 WHEN 4 THEN rgiva.TX4 END as taxaIva from artigos, rgiva, clientes WITH (nolock) where rgiva.codigo = clientes.regiva and artigos.codigo = " + cStrings.sysQuotedStr(line["SMTART"].ToString()) + " and clientes.codigo = " + cStrings.sysQuotedStr(dtSRV["SRVCLI"].ToString()), out sMsg);

                                            if (dtIva != null && dtIva.Rows.Count > 0)
                                            {
                                                dIvaCliente = cConversions.sysStringToDouble(dtIva.Rows[0][0].ToString());
                                            }
                                            else
                                            {
                                                throw new Exception(string.Format("ERRO: Artigo {0} não tem iva para o cliente {1}", line["SMTART"].ToString(), dtSRV["SRVCLI"].ToString()));
                                            }

                                            sDocObLin = sSQLDocObLin;

                                            decimal dSMTTD = pCalDesc(line["SMTTD1"].ToString() + "+" + line["SMTTD2"].ToString() + "+" + line["SMTTD3"].ToString() + "+" + line["SMTTD4"].ToString());
                                            // Part lines carry TPLINHA 1 and HORAKMS 0; the
                                            // computed cost goes into VLMOVSTK further on in the
                                            // tuple.
                                            sERB2 = "(" + cStrings.sysQuotedStr(sEXR) + "," + cConversions.sysStringToInt(line["SMTNDC"].ToString()) + "," + sUltimaLinha + ",1," + cStrings.sysQuotedStr(line["SMTART"].ToString()) + "," + cStrings.sysQuotedStr(sDescricao) + "," + cStrings.sysQuotedStr(line["SMTPUN"].ToString().Replace(",", ".")) + ",0,";
                                            sERB2 += cStrings.sysQuotedStr(line["SMTQTD"].ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(dPrUnit.ToString().Replace(",", ".")) + "," + cStrings.sysQuotedStr(dSMTTD.ToString().Replace(",", ".")) + ",0," + cStrings.sysQuotedStr(dIvaCliente.ToString().Replace(",", ".")) + ",";
                                            sERB2 += cStrings.sysQuotedStr(sSER) + ",'0','0',Year(" + cStrings.sysQuotedStr(dtSRV["SRVDTR"].ToString()) + "),''," + cStrings.sysQuotedStr(dCusto.ToString().Replace(",", ".")) + ",0,2," + cStrings.sysQuotedStr(drCurrentSalesman["USRSeccao"].ToString());
                                            // UNIDADE takes the material's SMTUND here, whereas
                                            // service and labour lines leave it empty.
                                            sERB2 += "," + cStrings.sysQuotedStr(drCurrentSalesman["USRARMAZEM"].ToString()) + "," + cStrings.sysQuotedStr(sSQLData) + "," + cStrings.sysQuotedStr(drCurrentSalesman["USRTECNICO"].ToString()) + "," + cStrings.sysQuotedStr(sTecnico) + ",0,0,0," + cStrings.sysQuotedStr(line["SMTUND"].ToString()) + ",'1.0'," + iSM + ",2,'0.0','0.0',0,0,'','','')";

                                            sDocObLin += sERB2;
                                            cDatabase.ERP_RunQryWithResult(sDocObLin, out sMsg);
                                            if (sMsg != "") { throw new Exception("ERRO: Peças não inseridas: " + sMsg); }
                                        }
                                    }
                                }
                            }
                        }

                        // processar linhas aqui
                        if (cConversions.sysStringToInt(cDatabase.ERP_RunQryWithResult(string.Format("SELECT COUNT (1) FROM U_SIT WITH (nolock) WHERE SITEXR={0} AND SITSER={1} AND SITNDC={2} AND SITLIN={3} AND SITTER={4}", cStrings.sysQuotedStr(row["SITEXR"].ToString()), cStrings.sysQuotedStr(row["SITSER"].ToString()), cConversions.sysStringToInt(row["SITNDC"].ToString()), cConversions.sysStringToInt(row["SITLIN"].ToString()), cStrings.sysQuotedStr(iTerminal.ToString())), out sMsg).Rows[0][0].ToString()) > 0)
                        {
                            //actualiza U_SIT
                            string sSQLUpd_U_SIT = "UPDATE U_SIT SET SITLEQ = " + cStrings.sysQuotedStr(row["SITLEQ"].ToString()) + ", SITDSC = " + cStrings.sysQuotedStr(row["SITDSC"].ToString()) + ", SITEQP = " + cStrings.sysQuotedStr(row["SITEQP"].ToString());
                            // An existing U_SIT row for this document, line and terminal is
                            // overwritten field by field; only when none exists is a new one
                            // inserted, so resending an intervention updates it in place.
                            sSQLUpd_U_SIT += ", SITEDS = " + cStrings.sysQuotedStr(row["SITEDS"].ToString()) + ", SITESN = " + cStrings.sysQuotedStr(row["SITESN"].ToString()) + ", SITDTI = " + cStrings.sysQuotedStr(row["SITDTI"].ToString());
                            sSQLUpd_U_SIT += ", SITHRI = " + cStrings.sysQuotedStr(row["SITHRI"].ToString()) + ", SITDTF = " + cStrings.sysQuotedStr(row["SITDTF"].ToString()) + ", SITHRF = " + cStrings.sysQuotedStr(row["SITHRF"].ToString());
                            sSQLUpd_U_SIT += ", SITRLI = " + cStrings.sysQuotedStr(row["SITRLI"].ToString()) + ", SITSU1 = " + cStrings.sysQuotedStr(row["SITSU1"].ToString()) + ", SITSU2 = " + cStrings.sysQuotedStr(row["SITSU2"].ToString());
                            sSQLUpd_U_SIT += ", SITSU3 = " + cStrings.sysQuotedStr(row["SITSU3"].ToString()) + ", SITSU4 = " + cStrings.sysQuotedStr(row["SITSU4"].ToString()) + ", SITSU5 = " + cStrings.sysQuotedStr(row["SITSU5"].ToString());
                            sSQLUpd_U_SIT += ", SITSU6 = " + cStrings.sysQuotedStr(row["SITSU6"].ToString()) + ", SITSU7 = " + cStrings.sysQuotedStr(row["SITSU7"].ToString()) + ", SITSU8 = " + cStrings.sysQuotedStr(row["SITSU8"].ToString());
                            // SITAC1 to SITA10 take fields 1 to 10 of SITACL as returned by
                            // sysExtractString with the sMSSSEPACL separator.
                            sSQLUpd_U_SIT += ", SITSU9 = " + cStrings.sysQuotedStr(row["SITSU9"].ToString()) + ", SITAC1 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 1, cStrings.sMSSSEPACL));
                            sSQLUpd_U_SIT += ", SITAC2 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 2, cStrings.sMSSSEPACL)) + ", SITAC3 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 3, cStrings.sMSSSEPACL)) + ", SITAC4 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 4, cStrings.sMSSSEPACL));
                            sSQLUpd_U_SIT += ", SITAC5 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 5, cStrings.sMSSSEPACL)) + ", SITAC6 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 6, cStrings.sMSSSEPACL)) + ", SITAC7 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 7, cStrings.sMSSSEPACL));
                            sSQLUpd_U_SIT += ", SITAC8 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 8, cStrings.sMSSSEPACL)) + ", SITAC9 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 9, cStrings.sMSSSEPACL)) + ", SITA10 = " + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 10, cStrings.sMSSSEPACL));
                            // The key includes SITTER, so rows stored by other terminals for the
                            // same document and line are never touched.
                            sSQLUpd_U_SIT += " WHERE SITEXR =" + cStrings.sysQuotedStr(row["SITEXR"].ToString()) + " AND SITSER=" + cStrings.sysQuotedStr(row["SITSER"].ToString()) + " AND SITNDC=" + cConversions.sysStringToInt(row["SITNDC"].ToString()) + " AND SITLIN= " + cConversions.sysStringToInt(row["SITLIN"].ToString()) + " AND SITTER= " + cStrings.sysQuotedStr(iTerminal.ToString());

                            // Dates and times are written as the raw strings from the terminal
                            // row, without the formatting applied to the header dates.
                            cDatabase.ERP_RunQryWithResult(sSQLUpd_U_SIT, out sMsg);
                            if (sMsg != "") { throw new Exception("ERRO: Não foi possível atualizar a intervenção: " + sMsg); }
                        }
                        else
                        {
                            // The insert starts from the shared U_SIT prefix each time, so values
                            // from a previous intervention never carry over.
                            sSQLIns = sSQLIns_U_SIT;
                            // Number and line numbers are converted to integers while SITLEQ is
                            // converted too, unlike the update which writes it quoted.
                            sSITValues = "(" + cStrings.sysQuotedStr(row["SITEXR"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSER"].ToString()) + "," + cConversions.sysStringToInt(row["SITNDC"].ToString()) + "," + cConversions.sysStringToInt(row["SITLIN"].ToString()) + "," + cConversions.sysStringToInt(row["SITLEQ"].ToString()) + "," + cStrings.sysQuotedStr(row["SITDSC"].ToString()) + ",";
                            sSITValues += cStrings.sysQuotedStr(row["SITEQP"].ToString()) + "," + cStrings.sysQuotedStr(row["SITEDS"].ToString()) + "," + cStrings.sysQuotedStr(row["SITESN"].ToString()) + "," + cStrings.sysQuotedStr(row["SITDTI"].ToString()) + "," + cStrings.sysQuotedStr(row["SITHRI"].ToString()) + ",";
                            sSITValues += cStrings.sysQuotedStr(row["SITDTF"].ToString()) + "," + cStrings.sysQuotedStr(row["SITHRF"].ToString()) + "," + cStrings.sysQuotedStr(row["SITRLI"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSU1"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSU2"].ToString()) + ",";
                            sSITValues += cStrings.sysQuotedStr(row["SITSU3"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSU4"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSU5"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSU6"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSU7"].ToString()) + ",";
                            // SITTER is placed after SITSU9 to match the column order of the
                            // prefix.
                            sSITValues += cStrings.sysQuotedStr(row["SITSU8"].ToString()) + "," + cStrings.sysQuotedStr(row["SITSU9"].ToString()) + "," + cStrings.sysQuotedStr(iTerminal.ToString()) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 1, cStrings.sMSSSEPACL)) + ",";
                            sSITValues += cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 2, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 3, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 4, cStrings.sMSSSEPACL));
                            sSITValues += "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 5, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 6, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 7, cStrings.sMSSSEPACL));
                            sSITValues += "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 8, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 9, cStrings.sMSSSEPACL)) + "," + cStrings.sysQuotedStr(cStrings.sysExtractString(row["SITACL"].ToString(), 10, cStrings.sMSSSEPACL)) + ")";

                            sSQLIns = sSQLIns + sSITValues;

                            // A failed insert aborts and rolls back every row written for this
                            // service.
                            cDatabase.ERP_RunQryWithResult(sSQLIns, out sMsg);
                            if (sMsg != "") { throw new Exception("ERRO: Intervenção não inserida: " + sMsg); }
                        }
                    }
                }

                // Attachment names are built from the raw SRVEXR and SRVSER columns, not from the
                // type and series split from SRVSER above.
                string sFicheiro = dtSRV["SRVEXR"].ToString() + "_" + dtSRV["SRVSER"].ToString() + "_" + dtSRV["SRVNDC"].ToString() + "_*";
                // Files are read from SyncroPath\TRnnnn\ToPC\ with the terminal padded to four
                // digits, e.g. terminal 7 gives TR0007; a missing folder makes Directory.GetFiles
                // throw, which rolls back the service.
                if (!processaAnexos(Directory.GetFiles(cDatabase.SyncroPath + "\\TR" + iTerminal.ToString("D4") + "\\ToPC\\", sFicheiro), dtSRV, out sMsg)) { throw new Exception(sMsg); }
                // The second pass picks service signature files starting SRV- and ending in _Sig1
                // plus any suffix.
                sFicheiro = "SRV-" + dtSRV["SRVEXR"].ToString() + "_" + dtSRV["SRVSER"].ToString() + "_" + dtSRV["SRVNDC"].ToString() + "_Sig1*";
                if (!processaAnexos(Directory.GetFiles(cDatabase.SyncroPath + "\\TR" + iTerminal.ToString("D4") + "\\ToPC\\", sFicheiro), dtSRV, out sMsg)) { throw new Exception(sMsg); }
                // The third pass picks intervention signature files starting SIT-, with any
                // intervention part between the number and _Sig1.
                sFicheiro = "SIT-" + dtSRV["SRVEXR"].ToString() + "_" + dtSRV["SRVSER"].ToString() + "_" + dtSRV["SRVNDC"].ToString() + "_*_Sig1*";
                if (!processaAnexos(Directory.GetFiles(cDatabase.SyncroPath + "\\TR" + iTerminal.ToString("D4") + "\\ToPC\\", sFicheiro), dtSRV, out sMsg)) { throw new Exception(sMsg); }

                // Commit runs only after every write and all three attachment passes succeed; its
                // own failure goes through the catch and rollback like any other step.
                if (!cDatabase.ERP_CommitTransaction(out sMsg)) { throw new Exception("Erro no commit transação ERP: " + sMsg); }
            }
            catch (Exception ex)
            {
                // The exception text becomes the message returned to the caller, replacing
                // whatever sMsg held.
                sMsg = ex.Message;
                // A failed rollback is not reported through sMsg but thrown out of the method to
                // the caller.
                if (!cDatabase.ERP_RollBackTransaction()) { throw new Exception("Erro no rollback transação ERP"); }
            }
            // Success is judged only by sMsg, so after a commit the result depends on the message
            // that ERP_CommitTransaction leaves in it.
            return sMsg == "";
        }

    }
}
