/*
 * Exercises cSage100c.pRecibo on a Sandbox seeded by SignedIn. Each receipt is an RCC header row
 * with RCL rows for the settled documents and RCP rows for the payments. The tests check the
 * DOCFIN_CAB and DOCFIN_LIN rows it writes, the bank fields, voiding, repeats, posting to
 * DOCCONTAB and the refusals.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace MivaLin.Tests
{
    public class ReceiptTests
    {
        /// <summary>
        /// By default this is receipt RC 1/10, dated 20261213, for customer C1, with value 100 and
        /// discount 0.
        /// </summary>
        static DataRow Rcc(params (string, object)[] values) =>
            Sandbox.Row("RCCTPD RCCSER RCCNDC RCCDTA RCCCLI RCCVLR RCCVLD RCCTXD RCCANU", new (string, object)[] { ("RCCTPD", "RC"), ("RCCSER", "1"),
                ("RCCNDC", "10"), ("RCCDTA", "20261213"), ("RCCCLI", "C1"), ("RCCVLR", "100"), ("RCCVLD", "0") }.Concat(values).ToArray());

        /// <summary>
        /// A settled document of the given type, series 1 and number 7, dated 20261101, with its
        /// value and an optional RCLACL string.
        /// </summary>
        static DataRow Rcl(string type, string value, string acl = "") =>
            Sandbox.Row("RCLDOT RCLDOS RCLDON RCLDDO RCLVLR RCLACL", ("RCLDOT", type), ("RCLDOS", "1"), ("RCLDON", "7"), ("RCLDDO", "20261101"), ("RCLVLR", value), ("RCLACL", acl));

        /// <summary>
        /// A payment drawn on BCP with number 0001234 and date 20261220. The tests expect these as
        /// BANCO, NODOCBANCARIO and DATAVALOR.
        /// </summary>
        static DataRow Rcp(string type) =>
            Sandbox.Row("RCPTIP RCPBAN RCPNMC RCPDTC", ("RCPTIP", type), ("RCPBAN", "BCP"), ("RCPNMC", "0001234"), ("RCPDTC", "20261220"));

        static bool Recibo(DataRow rcc, DataRow[] rcl, DataRow[] rcp, DataRow salesman, out string msg)
        {
            // This table maps the payment code CHQ to bank document CH, which the tests expect in
            // TPDOCMVBNC. The currency is always EUR.
            DataTable tipoDocBan = Sandbox.Row("CODIGO DOCBAN", ("CODIGO", "CHQ"), ("DOCBAN", "CH")).Table;
            return cSage100c.pRecibo(rcc, rcl, rcp, null, tipoDocBan, salesman, "EUR", out msg);
        }

        static Sandbox SignedIn()
        {
            var box = new Sandbox();
            // RC maps to REC, RL maps to RLC and FT maps to FAC. Only RL has DOCLigaContab set, so
            // only RL receipts are expected to be posted.
            Sandbox.Exec(box.Bo, "INSERT INTO MSDOC (DOCCOD, DOCERP, DOCLigaContab) VALUES ('RC', 'REC', 0), ('RL', 'RLC', 1), ('FT', 'FAC', 0)");
            Sandbox.Exec(box.Erp, "INSERT INTO MEIOSPAG (CODIGO, DOCBANCCLIENTE) VALUES ('CHQ', 'CHQ'), ('NUM', '')");
            // These settings are the company bank that is used when the salesman has none.
            box.SetPar("CFGBalcaoEmp", "0001");
            box.SetPar("CFGNContaEmp", "999");
            box.SetPar("CFGBancoEmp", "CGD");
            box.SignIn();
            return box;
        }

        /// <summary>
        /// The lookup uses the number alone, so each test gives its receipts distinct numbers.
        /// </summary>
        static DataRow Header(Sandbox box, string number) =>
            Sandbox.Query(box.Erp, "SELECT * FROM DOCFIN_CAB WHERE NUMERODOCUMENTO = $n", ("$n", number)).Rows[0];

        [Fact]
        public void WritesAReceiptWithTheDiscountOfEachLine()
        {
            using var box = SignedIn();
            // Value 200, discount 10 and a 3% rate are tried against four lines.
            DataRow rcc = Rcc(("RCCVLR", "200"), ("RCCVLD", "10"), ("RCCTXD", "3"));
            DataRow[] lines = { Rcl("FT", "100"), Rcl("FT", "50", "2|x"), Rcl("XX", "-20"), Rcl("FT", "70") };
            Assert.True(Recibo(rcc, lines, new DataRow[0], Sandbox.Salesman(), out string msg), msg);

            DataRow cab = Header(box, "10");
            Assert.Equal(("REC", 1L, 2026L, new DateTime(2026, 12, 13).ToShortDateString(), "C1", 2L, "1", "EUR"),
                ((string)cab["TIPODOCUMENTO"], (long)cab["SERIE"], (long)cab["ANO"], (string)cab["DATA"], (string)cab["TERCEIRO"], (long)cab["TIPOTERCEIRO"], (string)cab["SECTOR"], (string)cab["MOEDA"]));
            var stored = Sandbox.Query(box.Erp, "SELECT TIPODOCUMENTOLIQ, VALORPAGO, VALORDESCONTO FROM DOCFIN_LIN ORDER BY NUMLINHA").Rows.Cast<DataRow>()
                .Select(r => ((string)r[0], Convert.ToDecimal(r[1]), Convert.ToDecimal(r[2])));
            // FT 100 pays 97 with a discount of 3. The line with RCLACL 2|x has a discount of 2.
            // The XX line has no MSDOC entry, keeps its type and is stored as a positive 20.6,
            // with its 0.6 added. The last line takes the rest, 10 − 3 − 2 − 0.6 = 4.4, so 97 + 48
            // − 20.6 + 65.6 = 190 = 200 − 10.
            Assert.Equal(new[] { ("FAC", 97m, 3m), ("FAC", 48m, 2m), ("XX", 20.6m, 0.6m), ("FAC", 65.6m, 4.4m) }, stored);
        }

        [Fact]
        public void TakesTheBankFromTheSalesmanOrTheSettings()
        {
            using var box = SignedIn();
            DataRow banked = Sandbox.Salesman(("USRSeccao", "1"), ("USRpraca", "PORTO"), ("USRS50CCodBanco", "BPI"), ("USRS50CCodCaixa", "0002"), ("USRS50CCodigoConta", "555"));
            Assert.True(Recibo(Rcc(), new[] { Rcl("FT", "100") }, new[] { Rcp("CHQ") }, banked, out string msg), msg);
            Assert.True(Recibo(Rcc(("RCCNDC", "11")), new[] { Rcl("FT", "100") }, new[] { Rcp("CHQ") }, Sandbox.Salesman(), out msg), msg);
            Assert.True(Recibo(Rcc(("RCCNDC", "12")), new[] { Rcl("FT", "100") }, new[] { Rcp("NUM") }, banked, out msg), msg);

            string[] columns = { "MODODEPAGAMENTO", "AGENCIAEMPRESA", "CONTABNCEMPRESA", "BANCOEMPRESA", "PRACABANCO", "BANCO", "NODOCBANCARIO", "TPDOCMVBNC", "DATAVALOR" };
            string date = new DateTime(2026, 12, 20).ToShortDateString();
            // Receipt 10 uses the bank, branch, account and place of the banked salesman.
            Assert.Equal(new[] { "CHQ", "0002", "555", "BPI", "PORTO", "BCP", "0001234", "CH", date }, columns.Select(c => Header(box, "10")[c].ToString()));
            // Receipt 11 uses the settings CGD, 0001 and 999, with an empty place.
            Assert.Equal(new[] { "CHQ", "0001", "999", "CGD", "", "BCP", "0001234", "CH", date }, columns.Select(c => Header(box, "11")[c].ToString()));
            Assert.Equal(new[] { "NUM", "", "", "", "", "", "", "", "" }, columns.Select(c => Header(box, "12")[c].ToString()));
        }

        [Fact]
        public void RefusesARepeatVoidsOnRequestAndPostsToAccounting()
        {
            using var box = SignedIn();
            DataRow[] lines = { Rcl("FT", "100") };
            Assert.True(Recibo(Rcc(), lines, new DataRow[0], Sandbox.Salesman(), out string msg), msg);
            // A second receipt with the same type, series and number is refused.
            Assert.False(Recibo(Rcc(), lines, new DataRow[0], Sandbox.Salesman(), out msg));
            Assert.Equal("Recibo já existe", msg);
            // RAISE(IGNORE) makes the void's UPDATE touch no row, so Remover reports the document
            // as missing and ANULADO stays 0.
            Sandbox.Exec(box.Erp, "CREATE TRIGGER RECUSA BEFORE UPDATE ON DOCFIN_CAB BEGIN SELECT RAISE(IGNORE); END");
            Assert.False(Recibo(Rcc(("RCCANU", "S")), lines, new DataRow[0], Sandbox.Salesman(), out msg));
            Assert.Equal(("Erro a anular o recibo (O documento não existe)", 0L), (msg, Header(box, "10")["ANULADO"]));
            Sandbox.Exec(box.Erp, "DROP TRIGGER RECUSA");
            Assert.True(Recibo(Rcc(("RCCANU", "S")), lines, new DataRow[0], Sandbox.Salesman(), out msg), msg);
            Assert.Equal(1L, Header(box, "10")["ANULADO"]);

            // Number 11 is not stored yet, so with RCCANU S it is written and then voided.
            Assert.True(Recibo(Rcc(("RCCNDC", "11"), ("RCCANU", "S")), lines, new DataRow[0], Sandbox.Salesman(), out msg), msg);
            Assert.Equal(1L, Header(box, "11")["ANULADO"]);
            Assert.True(Recibo(Rcc(("RCCTPD", "RL"), ("RCCNDC", "12")), lines, new DataRow[0], Sandbox.Salesman(), out msg), msg);
            DataTable posted = Sandbox.Query(box.Erp, "SELECT TIPODOCUMENTO, NUMERODOCUMENTO, VALOR FROM DOCCONTAB");
            // Single proves that only the RL receipt was posted, with VALOR as the sum of its
            // VALORPAGO, 100.
            Assert.Equal(("RLC", 12L, 100m), ((string)posted.Rows.Cast<DataRow>().Single()[0], (long)posted.Rows[0][1], Convert.ToDecimal(posted.Rows[0][2])));
        }

        [Fact]
        public void RefusesAnUnknownPaymentTypeOrReceiptTypeAndAnEmptyReceipt()
        {
            using var box = SignedIn();
            // The three refusals: an unknown payment code, an unknown receipt type, and no lines.
            // The count below shows that none of them wrote a header.
            Assert.False(Recibo(Rcc(), new[] { Rcl("FT", "100") }, new[] { Rcp("ZZ") }, Sandbox.Salesman(), out string msg));
            Assert.Equal("O tipo de pagamento com o código ZZ não existe", msg);
            Assert.False(Recibo(Rcc(("RCCTPD", "QQ")), new[] { Rcl("FT", "100") }, new DataRow[0], Sandbox.Salesman(), out msg));
            Assert.Equal("O tipo de documento QQ não existe", msg);
            Assert.False(Recibo(Rcc(), new DataRow[0], new DataRow[0], Sandbox.Salesman(), out msg));
            Assert.Equal("Erro ao validar recibo (O documento não tem linhas)", msg);
            Assert.Equal(0L, Sandbox.Query(box.Erp, "SELECT COUNT(1) FROM DOCFIN_CAB").Rows[0][0]);
        }
    }
}
