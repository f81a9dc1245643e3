/*
 * Exercises cSage100c.pCliente and pFornecedor against a fresh Sandbox per test, always signed in
 * first, by building CLI rows with Cli and reading back the stored CLIENTES or FORNECEDORES row.
 * The cases cover insert then update of one code, the prospect setting, validation failures and a
 * call after sign-out.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace MivaLin.Tests
{
    public class CustomerTests
    {
        /// <summary>
        /// The space-separated CLI columns that each test row is built with.
        /// </summary>
        const string Columns = "CLICOD CLINOM CLIMOR CLILOC CLICPT CLINCT CLIPLA CLIPRC CLITEL CLITLM CLIFAX CLICVD CLIEML CLIOBS CLITDC CLINIB CLIIVA CLIACL CLIZON CLITIP CLITPC";

        /// <summary>
        /// Every row starts as code C1, name Oficina and price list 1. The given pairs follow the
        /// defaults, and the tests expect them to win, as in CLICOD f.123 later.
        /// </summary>
        internal static DataRow Cli(params (string, object)[] values) =>
            Sandbox.Row(Columns, new (string, object)[] { ("CLICOD", "C1"), ("CLINOM", "Oficina"), ("CLIPRC", "1") }.Concat(values).ToArray());

        /// <summary>
        /// Rows[0] throws when no stored record has that code, which fails the test.
        /// </summary>
        static DataRow Stored(Sandbox box, string table, string code) =>
            Sandbox.Query(box.Erp, "SELECT * FROM " + table + " WHERE CODIGO = $c", ("$c", code)).Rows[0];

        [Fact]
        public void InsertsACustomerThenUpdatesItKeepingTheSalesman()
        {
            using var box = new Sandbox();
            box.SignIn();
            // Split on "|", CLIACL has S as field 4, V07 closed by sMSSETX as field 10, and the
            // website as field 12.
            DataRow cli = Cli(("CLIPLA", "1500.5"), ("CLIACL", "|||S||||||V07\u0003||www.oficina.pt"), ("CLITIP", "C"), ("CLITPC", "S"));
            Assert.True(cSage100c.pCliente(cli, Sandbox.Salesman(), out string msg), msg);
            DataRow row = Stored(box, "CLIENTES", "C1");
            // NORTE and PT are not in this CLI row, yet the stored record is expected to carry
            // them.
            Assert.Equal(("Oficina", "V07", "NORTE", "PT", "www.oficina.pt"), ((string)row["NOME"], (string)row["VENDED"], (string)row["ZONAGE"], (string)row["PAIS"], (string)row["SITIODAEMPRESA"]));
            // PLAFON is CLIPLA as a number, and TPPREC is the price list 1; with CLITPC S, TPCRED
            // is expected to be 1.
            Assert.Equal((1500.5, 1L, 0L, 1L, 2L, "EUR"), ((double)row["PLAFON"], (long)row["TPPREC"], (long)row["POTENCIALCLIENTE"], (long)row["TPCRED"], (long)row["SUJEITOPASSIVO_SIMPLIFICA"], (string)row["MOEDA"]));

            cli["CLINOM"] = "Oficina Nova";
            cli["CLIZON"] = "SUL";
            cli["CLITPC"] = "N";
            cli["CLIACL"] = "||||||||||V09";
            // The same code a second time must update the record rather than add one. The new
            // CLIACL string is expected to leave VENDED at V07.
            Assert.True(cSage100c.pCliente(cli, Sandbox.Salesman(), out msg), msg);
            row = Stored(box, "CLIENTES", "C1");
            Assert.Equal(("Oficina Nova", "V07", "SUL", 2L), ((string)row["NOME"], (string)row["VENDED"], (string)row["ZONAGE"], (long)row["TPCRED"]));
        }

        [Fact]
        public void SkipsAProspectOnlyWhenTheSettingSaysSo()
        {
            using var box = new Sandbox();
            box.SignIn();
            // With this setting at 1, a CLITIP P row still returns true but writes nothing; at 0
            // it is stored as a prospect, with TPCRED 3 when CLITPC is unset.
            box.SetPar("CFGNaoIntegraProspectsNXT", "1");
            Assert.True(cSage100c.pCliente(Cli(("CLITIP", "P")), Sandbox.Salesman(), out string msg), msg);
            Assert.Equal(0L, Sandbox.Query(box.Erp, "SELECT COUNT(1) FROM CLIENTES").Rows[0][0]);

            box.SetPar("CFGNaoIntegraProspectsNXT", "0");
            Assert.True(cSage100c.pCliente(Cli(("CLITIP", "P")), Sandbox.Salesman(), out msg), msg);
            DataRow row = Stored(box, "CLIENTES", "C1");
            Assert.Equal((1L, 3L), ((long)row["POTENCIALCLIENTE"], (long)row["TPCRED"]));
        }

        [Fact]
        public void RefusesABadPriceListAndAnEmptyName()
        {
            using var box = new Sandbox();
            box.SignIn();
            // An empty or non-numeric CLIPRC fails with a parse message that contains "format".
            Assert.False(cSage100c.pCliente(Cli(("CLIPRC", "")), Sandbox.Salesman(), out string msg));
            Assert.Contains("format", msg);
            Assert.False(cSage100c.pCliente(Cli(("CLIPRC", "A")), Sandbox.Salesman(), out msg));
            Assert.Contains("format", msg);
            Assert.False(cSage100c.pCliente(Cli(("CLINOM", "")), Sandbox.Salesman(), out msg));
            // The Validar reason is wrapped in the job's own text, and the count below shows that
            // none of the three rows was written.
            Assert.Equal("Erro a validar dados do cliente (O nome não está preenchido)", msg);
            Assert.Equal(0L, Sandbox.Query(box.Erp, "SELECT COUNT(1) FROM CLIENTES").Rows[0][0]);
        }

        [Fact]
        public void WritesNothingOnceSignedOut()
        {
            using var box = new Sandbox();
            box.SignIn();
            cSage100c.pDisposeAPI();
            Assert.False(cSage100c.pCliente(Cli(), Sandbox.Salesman(), out string msg));
            // After sign-out the message is the one Base100C.Ligacao throws.
            Assert.Equal("A sessão da API não está iniciada", msg);
        }

        [Fact]
        public void InsertsThenUpdatesASupplierWithoutItsPrefix()
        {
            using var box = new Sandbox();
            box.SignIn();
            // The f. prefix is dropped, so the record is stored as 123; the second call updates
            // it, hence the count of 1.
            Assert.True(cSage100c.pFornecedor(Cli(("CLICOD", "f.123")), Sandbox.Salesman(), out string msg), msg);
            Assert.True(cSage100c.pFornecedor(Cli(("CLICOD", "f.123"), ("CLINOM", "Armazém")), Sandbox.Salesman(), out msg), msg);
            DataRow row = Stored(box, "FORNECEDORES", "123");
            Assert.Equal(("Armazém", "PT"), ((string)row["NOME"], (string)row["PAÍS"]));
            Assert.Equal(1L, Sandbox.Query(box.Erp, "SELECT COUNT(1) FROM FORNECEDORES").Rows[0][0]);

            // A bare F is stored unchanged.
            Assert.True(cSage100c.pFornecedor(Cli(("CLICOD", "F")), Sandbox.Salesman(), out msg), msg);
            Assert.Equal("Oficina", Stored(box, "FORNECEDORES", "F")["NOME"]);
        }
    }
}
