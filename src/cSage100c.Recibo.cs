/*
 * Posts one receipt to the ERP from its header row (`dtRCC`), its line rows (`dtRCL`) and its
 * payment rows (`dtRCP`), using late-bound ERP objects held in `dynamic` variables. The receipt is
 * first looked up by type, number, series and year. If it already exists, it is either removed,
 * when flagged as cancelled, or rejected. Otherwise a header is filled in, one ERP line is added
 * per settled document with the discount spread across lines, and the document is validated and
 * inserted. After insertion it is either removed again, when flagged as cancelled, or posted to
 * accounting when the document type is linked to it.
 */
using LORREVEXDatabase;
using LORREVEXDriver;
using MSSDUtils;
using System;
using System.Data;

namespace MivaLin
{
    public partial class cSage100c
    {
        #region Recibo
        /// <summary>
        /// Returns true only when `sMsg` ends empty. Every failure is thrown inside the try and
        /// ends up as the message text, so callers read `sMsg` rather than catching exceptions.
        /// </summary>
        public static bool pRecibo(DataRow dtRCC, DataRow[] dtRCL, DataRow[] dtRCP, DataTable dtRCI, DataTable dtTipoDocBanNxt,
            DataRow drCurrentSalesman, string sMoeda, out string sMsg)
        {
            sMsg = "";

            dynamic cabTMP = null;
            dynamic cabOrigem = null;
            dynamic myDoc = null;
            dynamic myMeioPag = null;
            try
            {
                // A row from the "DCC" table reaching this method means a document category is
                // configured as a receipt, so the call is refused before any ERP object is
                // created.
                if (dtRCC.Table.TableName == "DCC") throw new Exception("Erro de conferência de categoria de documento. Existem documentos configurados com categoria de Recibo");
                // A non-empty message from the type lookup aborts the method. `drTipoDocumento`
                // supplies both the ERP type code and the accounting-link flag used after
                // insertion.
                DataRow drTipoDocumento = cDriver.pGetDocumentByLORREVEXCode(dtRCC["RCCTPD"].ToString(), out sMsg);
                if (sMsg != "") throw new Exception(sMsg);

                cabTMP = Activator.CreateInstance(DocFinanceiro100c);
                // `Ler` returning 0 means the receipt was found. The year argument is the first
                // four characters of `RCCDTA`, so that value must start with the year.
                if (cabTMP.Ler(drTipoDocumento["DOCERP"].ToString(), cConversions.sysStringToInt(dtRCC["RCCNDC"].ToString()), (short)cConversions.sysStringToInt(dtRCC["RCCSER"].ToString()),
                    (short)cConversions.sysStringToInt(cStrings.sysLeft(dtRCC["RCCDTA"].ToString(), 4))) == 0)
                {
                    // An existing receipt is only removed when it is flagged as cancelled; in that
                    // case nothing is rebuilt and the method returns success once the ERP removes it.
                    if (dtRCC["RCCANU"].ToString() == "S")
                    {
                        if (cabTMP.Remover() != 0)
                            throw new Exception("Erro a anular o recibo (" + cabTMP.UltimaMensagem() + ")");
                        cabTMP = null;
                    }
                    else
                    {
                        // An existing receipt that is not flagged as cancelled is never
                        // overwritten.
                        throw new Exception("Recibo já existe");
                    }
                }
                else
                {
                    // The header keys repeat those passed to `Ler`, so the inserted receipt is the
                    // one that was not found.
                    cabTMP.cab.TipoDocumento = drTipoDocumento["DOCERP"].ToString();
                    cabTMP.cab.Serie = (short)cConversions.sysStringToInt(dtRCC["RCCSER"].ToString());
                    cabTMP.cab.NumeroDocumento = cConversions.sysStringToInt(dtRCC["RCCNDC"].ToString());
                    cabTMP.cab.Ano = (short)cConversions.sysStringToInt(cStrings.sysLeft(dtRCC["RCCDTA"].ToString(), 4));
                    cabTMP.cab.Data = cConversions.sysLORREVEXDateToDateTime(dtRCC["RCCDTA"].ToString()).ToShortDateString();
                    cabTMP.cab.Sector = drCurrentSalesman["USRSeccao"].ToString();
                    cabTMP.cab.Moeda = sMoeda;

                    cabTMP.cab.Terceiro = dtRCC["RCCCLI"].ToString();
                    cabTMP.cab.TipoTerceiro = 2;
                    // Bank fields default to empty. They are only filled below when the payment
                    // mode has a client bank document type.
                    cabTMP.cab.AgenciaEmpresa = "";
                    cabTMP.cab.ContaBncEmpresa = "";
                    cabTMP.cab.BancoEmpresa = "";
                    cabTMP.cab.PracaBanco = "";
                    cabTMP.cab.Banco = "";
                    cabTMP.cab.NoDocBancario = "";

                    // Only the first payment row is read. With no payment rows, `ModoDePagamento`
                    // and `TpDocMvBnc` are left unset.
                    if (dtRCP != null && dtRCP.Length > 0)
                    {
                        DataRow drRCP = dtRCP[0];
                        cabTMP.cab.ModoDePagamento = drRCP["RCPTIP"].ToString();

                        myMeioPag = Activator.CreateInstance(MeiosPag100);
                        // An unknown payment code, or one whose `DocBancCliente` is null, ends the
                        // method with a message naming the code.
                        if (myMeioPag.Ler(drRCP["RCPTIP"].ToString()) != 0 || myMeioPag.DocBancCliente == null) throw new Exception("O tipo de pagamento com o código " + drRCP["RCPTIP"].ToString() + " não existe");

                        if (myMeioPag.DocBancCliente != "" && myMeioPag.DocBancCliente != null)
                        {
                            cabTMP.cab.PracaBanco = drCurrentSalesman["USRpraca"].ToString();
                            // An empty bank code on the salesman row means the company's
                            // configured branch, account and bank parameters are used. Otherwise
                            // all three come from the salesman row.
                            if (drCurrentSalesman["USRS50CCodBanco"].ToString() == "")
                            {
                                cabTMP.cab.AgenciaEmpresa = cDatabase.pGetParValue("CFGBalcaoEmp");
                                cabTMP.cab.ContaBncEmpresa = cDatabase.pGetParValue("CFGNContaEmp");
                                cabTMP.cab.BancoEmpresa = cDatabase.pGetParValue("CFGBancoEmp");
                            }
                            else
                            {
                                cabTMP.cab.AgenciaEmpresa = drCurrentSalesman["USRS50CCodCaixa"].ToString();
                                cabTMP.cab.ContaBncEmpresa = drCurrentSalesman["USRS50CCodigoConta"].ToString();
                                cabTMP.cab.BancoEmpresa = drCurrentSalesman["USRS50CCodBanco"].ToString();
                            }
                            cabTMP.cab.PracaBanco = drCurrentSalesman["USRpraca"].ToString();
                            cabTMP.cab.Banco = drRCP["RCPBAN"].ToString();

                            cabTMP.cab.NoDocBancario = drRCP["RCPNMC"].ToString();
                            // The bank movement document type is resolved from the payment code
                            // through the `dtTipoDocBanNxt` table.
                            cabTMP.cab.TpDocMvBnc = pGetPagDocBan(drRCP["RCPTIP"].ToString(), dtTipoDocBanNxt);

                            // An empty `RCPDTC` gives an empty value date rather than a converted
                            // one.
                            if (drRCP["RCPDTC"].ToString() == "") cabTMP.cab.DataValor = ""; else cabTMP.cab.DataValor = cConversions.sysLORREVEXDateToDateTime(drRCP["RCPDTC"].ToString()).ToShortDateString();
                        }
                        else
                        {
                            cabTMP.cab.TpDocMvBnc = "";
                        }
                    }

                    // `rccTotal` and `rccToLiquidate` are running remainders. Each line subtracts
                    // its own value and discount, so the line whose value equals what is left
                    // takes all the remaining discount.
                    decimal rccTotal = cConversions.sysStringToDecimal(dtRCC["RCCVLR"].ToString());
                    decimal rccToLiquidate = cConversions.sysStringToDecimal(dtRCC["RCCVLD"].ToString());

                    foreach (DataRow drLinha in dtRCL)
                    {
                        // The type lookup's message is cleared further down, so an unknown
                        // settled-document type does not fail the receipt.
                        DataRow drTipoDocumentoLiq = cDriver.pGetDocumentByLORREVEXCode(drLinha["RCLDOT"].ToString(), out sMsg);

                        string tipoDocLiq;
                        if (drTipoDocumentoLiq == null)
                        {
                            // With no mapping found, the raw code from the line is passed to the
                            // ERP as the settled document type.
                            tipoDocLiq = drLinha["RCLDOT"].ToString();
                        }
                        else
                        {
                            tipoDocLiq = drTipoDocumentoLiq["DOCERP"].ToString();
                        }

                        sMsg = "";
                        myDoc = Activator.CreateInstance(DocFinanceiroLin100c);
                        myDoc.TipoDocumentoLiq = tipoDocLiq;
                        myDoc.SerieDoLiquidado = (short)cConversions.sysStringToInt(drLinha["RCLDOS"].ToString());
                        myDoc.NumeroDocumentoLiq = cConversions.sysStringToInt(drLinha["RCLDON"].ToString());

                        decimal rccValorDesconto;
                        // Negative line values take a mirrored branch where the discount's sign is
                        // flipped.
                        if (cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString()) < 0)
                        {
                            //DevoluçãoRecibos
                            if (rccTotal == cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString()))
                            {
                                // The line equals the remaining (negative) total, so it receives
                                // the negated remaining discount pool.
                                rccValorDesconto = rccToLiquidate * -1;
                            }
                            else if (rccTotal == cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString()))
                            {
                                rccValorDesconto = rccToLiquidate;
                            }
                            else if (drLinha["RCLACL"].ToString() != "")
                            {
                                // When `RCLACL` is present, its first separated field is the
                                // discount, negated like the other branches.
                                rccValorDesconto = cConversions.sysStringToDecimal(cStrings.sysExtractString(drLinha["RCLACL"].ToString(), 1, cStrings.sMSSSEPACL)) * -1;
                            }
                            else
                            {
                                // Example: `RCLVLR` -50 and `RCCTXD` 2 give a discount of 50 * 2 /
                                // 100 = 1.
                                rccValorDesconto = cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString()) * -1;
                                rccValorDesconto = rccValorDesconto * cConversions.sysStringToDecimal(dtRCC["RCCTXD"].ToString()) / 100;
                            }

                            // Continuing that example, `ValorPago` = (-50 - 1) * -1 = 51.
                            myDoc.ValorPago = (cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString()) - rccValorDesconto) * -1;
                        }
                        else
                        {
                            // Example: `RCCVLR` 100 with lines of 60 and 40, `RCCVLD` 2 and
                            // `RCCTXD` 2. The 60 line falls to the rate branch and gets a discount
                            // of 1.2. The 40 line then equals the remaining total of 40 and takes
                            // the remaining 0.8.
                            if (rccTotal == cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString()))
                            {
                                rccValorDesconto = rccToLiquidate;
                            }
                            else if (drLinha["RCLACL"].ToString() != "")
                            {
                                rccValorDesconto = cConversions.sysStringToDecimal(cStrings.sysExtractString(drLinha["RCLACL"].ToString(), 1, cStrings.sMSSSEPACL));
                            }
                            else
                            {
                                rccValorDesconto = cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString());
                                rccValorDesconto = rccValorDesconto * cConversions.sysStringToDecimal(dtRCC["RCCTXD"].ToString()) / 100;
                            }
                            // In the example, the 60 line pays 58.8 and the 40 line pays 39.2.
                            myDoc.ValorPago = cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString()) - rccValorDesconto;
                        }

                        // Both remainders shrink after every line, whichever branch chose the
                        // discount.
                        rccToLiquidate -= rccValorDesconto;
                        rccTotal -= cConversions.sysStringToDecimal(drLinha["RCLVLR"].ToString());

                        // The settled document's year is taken from the first four characters of
                        // `RCLDDO`.
                        myDoc.Anol = (short)cConversions.sysStringToInt(cStrings.sysLeft(drLinha["RCLDDO"].ToString(), 4));
                        myDoc.ValorDesconto = rccValorDesconto;
                        // A non-zero return from `AdicionaLinha` stops the receipt before
                        // validation, quoting the ERP's last message.
                        if (cabTMP.AdicionaLinha(myDoc) != 0)
                        {
                            throw new Exception("Erro ao adicionar linha do recibo (" + cabTMP.UltimaMensagem() + ")");
                        }
                        // The reference is cleared so the finally block only sees a line object
                        // when an error interrupted the loop.
                        myDoc = null;
                    }


                    // Inserir
                    if (cabTMP.Validar() != 0)
                        throw new Exception("Erro ao validar recibo (" + cabTMP.UltimaMensagem() + ")");
                    // Validation must succeed before `Inserir` is tried. A zero return from
                    // `Inserir` means the receipt was stored.
                    if (cabTMP.Inserir() == 0)
                    {
                        // A new receipt flagged as cancelled is inserted and then removed straight
                        // away, and it is not posted to accounting.
                        if (dtRCC["RCCANU"].ToString() == "S")
                        {
                            if (cabTMP.Remover() != 0)
                                throw new Exception("Erro a anular o recibo (" + cabTMP.UltimaMensagem() + ")");
                        }
                        else if (drTipoDocumento["DOCLigaContab"].ToString() == "1")
                        {
                            cabOrigem = Activator.CreateInstance(DocContab100c);
                            cabOrigem.DocumentoFinanceiro(cabTMP);
                            // Both accounting validation and insertion must return 0. Either
                            // failure is reported with the accounting object's message.
                            if (cabOrigem.Validar() == 0)
                            {
                                if (cabOrigem.Inserir() != 0)
                                {
                                    throw new Exception("Erro ao inserir documento na contabilidade (" + cabOrigem.UltimaMensagem() + ")");
                                }
                            }
                            else
                            {
                                throw new Exception("Erro ao validar documento na contabilidade (" + cabOrigem.UltimaMensagem() + ")");
                            }
                            cabOrigem = null;
                        }

                    }
                    else
                        throw new Exception("Erro ao inserir recibo (" + cabTMP.AllLogFileMessages + ")");
                }
            }
            catch (Exception ex)
            {
                // Every exception is turned into the message text, which makes the return value
                // false.
                sMsg = ex.Message;
            }
            finally
            {
                // The finally block only drops the references to the ERP objects. No ERP call is
                // made here.
                if (cabOrigem != null)
                    cabOrigem = null;
                if (myDoc != null)
                    myDoc = null;
                if (cabTMP != null)
                    cabTMP = null;
            }

            // Success is judged only by the message being empty, including when an existing
            // cancelled receipt was removed.
            return sMsg == "";
        }
        #endregion Recibo        
    }
}
