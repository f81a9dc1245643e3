/*
 * Exercises cSage100c.pServicos, which turns a service sheet (header, equipment, intervention and
 * material rows) into ERP records, and checks the outcome by reading DOCOBCAB, DOCOBLIN, U_SIT and
 * U_SMT back with plain SQL. Each test builds its own signed-in sandbox through SignedIn, makes
 * input rows with Srv, Seq and Sit plus the shared Materials table, and calls Servico; the using
 * disposes the sandbox afterward. Expected values are worked out from the seed data in SignedIn.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace MivaLin.Tests
{
    public class ServiceTests
    {
        const string SitColumns = "SITEXR SITSER SITNDC SITLIN SITLEQ SITDSC SITEQP SITEDS SITESN SITDTI SITHRI SITDTF SITHRF SITRLI SITSU1 SITSU2 SITSU3 SITSU4 SITSU5 SITSU6 SITSU7 SITSU8 SITSU9 SITACL";
        const string SmtColumns = "SMTEXR SMTSER SMTNDC SMTLEQ SMTLIN SMTART SMTQTD SMTPUN SMTTD1 SMTTD2 SMTTD3 SMTTD4 SMTOBS SMTTPL SMTUND SMTQT2 SMTUN2 SMTACL";
        const string SeqColumns = "SEQEQP SEQESN SEQEDS SEQEDI SEQDFG";

        static Sandbox SignedIn()
        {
            var box = new Sandbox();
            // VAT set '1' has rates 23, 13 and 6 at positions 1 to 3, and each article's IVA
            // column picks a position, which is how the lines end up at 23, 13 and 6. Technician
            // T01 names MO, DESL, MOX and DESLX as its normal and extra labour and travel
            // articles, and only warehouse A1 holds PECA stock: 10 units worth 55.
            Sandbox.Exec(box.Erp, @"INSERT INTO rgiva (CODIGO, TX1, TX2, TX3, TX4) VALUES ('1', 23, 13, 6, 0);
                INSERT INTO PVENTECN (CODIGO, TECNICO, DESLNORM, DESLEXTR, OBRANORM, OBRAEXTR) VALUES ('T01', 'Rui', 'DESL', 'DESLX', 'MO', 'MOX');
                INSERT INTO Artigos (CODIGO, NOME, ARTOUDES, TAXA, IVA) VALUES ('MO', 'Mão de obra', -1, '', 1), ('DESL', 'Deslocação', -1, '', 1),
                    ('MOX', 'Mão de obra extra', -1, '', 1), ('DESLX', 'Deslocação extra', -1, '', 1), ('SERV', 'Limpeza', -1, '', 2), ('PECA', 'Válvula', 0, '', 1), ('JUNTA', 'Junta', 0, '', 3);
                INSERT INTO artarm (ARTIGO, ARMAZEM, EXISTENC, VLREXIST) VALUES ('PECA', 'A0', 0, 0), ('PECA', 'A1', 10, 55), ('JUNTA', 'A1', 0, 0);");
            // The attachment folder exists before sign-in so tests can drop files into it.
            Directory.CreateDirectory(box.ToPC);
            box.SignIn();
            // The customer is created through the API because pServicos refuses an unknown one
            // (see C999). Discounts 7+3 compound to 100 × (1 − 0.93 × 0.97) = 9.79, the DESCCAB
            // asserted on the header.
            DataRow customer = CustomerTests.Cli(("CLICOD", "C100"), ("CLIIVA", "1"), ("CLICVD", "30D"), ("CLITDC", "7+3"));
            Assert.True(cSage100c.pCliente(customer, Sandbox.Salesman(), out string msg), msg);
            return box;
        }

        /// <summary>
        /// Overrides are appended after the defaults, and since Table sets values in order a
        /// repeated name wins, e.g. SRVSER "OB.7" replaces "1". Date and time are compact strings:
        /// 20261213 and 0930 come out as 2026-12-13 and 09:30:00.
        /// </summary>
        static DataRow Srv(params (string, object)[] values) =>
            Sandbox.Row("SRVEXR SRVSER SRVNDC SRVCLI SRVSPB SRVSTP SRVSTS SRVANU SRVDTF SRVDTR SRVHRR SRVACL SRVDPB SRVRPT SRVNCT SRVOBS SRVCTL",
                new (string, object)[] { ("SRVEXR", "SRV"), ("SRVSER", "1"), ("SRVNDC", "5"), ("SRVCLI", "C100"), ("SRVSPB", "AVARIA"), ("SRVSTP", "ASSIST"),
                    ("SRVSTS", "P"), ("SRVDTR", "20261213"), ("SRVHRR", "0930") }.Concat(values).ToArray());

        /// <summary>
        /// SITACL carries two answers split on '|', stored as SITAC1 "ok" and SITAC2 "feito".
        /// </summary>
        static DataRow[] Sit(string description = "Reparação") =>
            Sandbox.Table(SitColumns, new (string, object)[] { ("SITEXR", "SRV"), ("SITSER", "1"), ("SITNDC", "5"), ("SITLIN", "1"), ("SITLEQ", "1"),
                ("SITDSC", description), ("SITACL", "ok|feito") }).Select();

        static (string, object)[] Smt(string line, string article, string quantity, string td1 = "", string td2 = "") =>
            new (string, object)[] { ("SMTEXR", "SRV"), ("SMTSER", "1"), ("SMTNDC", "5"), ("SMTLEQ", "1"), ("SMTLIN", line), ("SMTART", article),
                ("SMTQTD", quantity), ("SMTPUN", "30"), ("SMTTD1", td1), ("SMTTD2", td2), ("SMTUND", "UN") };

        /// <summary>
        /// Seven lines, one per kind: the technician's four labour and travel articles, a service
        /// article (SERV) and two stock articles (PECA, JUNTA). MO's 10 and 5 compound to 100 × (1
        /// − 0.9 × 0.95) = 14.5, and PECA's single 5 stays 5, the TXDESC values asserted later.
        /// </summary>
        static readonly DataTable Materials = Sandbox.Table(SmtColumns, Smt("1", "MO", "2", "10", "5"), Smt("2", "DESL", "1"), Smt("3", "MOX", "1"),
            Smt("4", "DESLX", "1"), Smt("5", "SERV", "1"), Smt("6", "PECA", "2", "5"), Smt("7", "JUNTA", "1"));

        /// <summary>
        /// Repeats one equipment row count times; two rows trigger the refusal for more than one
        /// equipment.
        /// </summary>
        static DataRow[] Seq(int count) =>
            Sandbox.Table(SeqColumns, Enumerable.Repeat(new (string, object)[] { ("SEQEQP", "CALD01"), ("SEQESN", "SN-778"), ("SEQEDI", "20240301") }, count).ToArray()).Select();

        /// <summary>
        /// Fixes Materials and the remaining pServicos arguments so tests vary only the header,
        /// equipment, interventions and salesman.
        /// </summary>
        static bool Servico(DataRow srv, DataRow[] seq, DataRow[] sit, DataRow salesman, out string msg) =>
            cSage100c.pServicos(srv, seq, sit, Materials, null, salesman, "", 1, out msg);

        /// <summary>
        /// Passing any values replaces Salesman's defaults wholesale, so USRCOD and USRSeccao are
        /// restated beside the technician code and warehouse.
        /// </summary>
        static DataRow Technician() => Sandbox.Salesman(("USRCOD", "V01"), ("USRSeccao", "1"), ("USRTECNICO", "T01"), ("USRARMAZEM", "A1"));

        /// <summary>
        /// SQLite's COUNT comes back through Query as a long, hence the cast.
        /// </summary>
        static long Count(Sandbox box, string table) => (long)Sandbox.Query(box.Erp, "SELECT COUNT(1) FROM " + table).Rows[0][0];

        [Fact]
        public void WritesANewSheetWithItsEquipmentInterventionMaterialsAndLines()
        {
            using var box = SignedIn();
            Assert.True(Servico(Srv(), Seq(1), Sit(), Technician(), out string msg), msg);

            DataRow cab = Sandbox.Query(box.Erp, "SELECT * FROM DOCOBCAB").Rows.Cast<DataRow>().Single();
            // Header values follow from Srv: number 5, customer C100, salesman V01, date and time
            // reformatted, status P stored as PD, the compounded 9.79 discount, year 2026, and the
            // equipment's code, serial and install date.
            Assert.Equal(new object[] { "SRV", 5L, "C100", "V01", "2026-12-13", "09:30:00", "2026-12-13 09:30:00", "PD", 9.79, 2026L, "CALD01", "SN-778", "2024-03-01" },
                new[] { "TPDOC", "NNUMDOC", "TERCEIRO", "VENDEDOR", "DATA", "HOURNEW", "SYSTEMENTRYDATE", "STATUS", "DESCCAB", "ANO", "ARTIGO", "NUMSER", "INSTAL" }.Select(c => cab[c]));
            DataRow sit = Sandbox.Query(box.Erp, "SELECT * FROM U_SIT").Rows.Cast<DataRow>().Single();
            Assert.Equal(("Reparação", "1", "ok", "feito"), ((string)sit["SITDSC"], (string)sit["SITTER"], (string)sit["SITAC1"], (string)sit["SITAC2"]));
            Assert.Equal(7L, Count(box, "U_SMT"));

            var lines = Sandbox.Query(box.Erp, "SELECT NUMLINHA, TPLINHA, ARTIGO, HORAKMS, TXDESC, VLMOVSTK, ARMAZEM, IVA FROM DOCOBLIN ORDER BY NUMLINHA").Rows.Cast<DataRow>()
                .Select(r => string.Join(" ", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            // The four technician articles are type 3 with HORAKMS 1 to 4 for normal labour,
            // normal travel, extra labour and extra travel; SERV is type 2 at VAT position 2 (13);
            // stock articles are type 1 from warehouse A1. PECA's VLMOVSTK 11 is A1's unit value
            // 55 / 10 = 5.5 times quantity 2, while JUNTA's stock is worth 0.
            Assert.Equal(new[] { "1 3 MO 1 14.5 0  23", "2 3 DESL 2 0 0  23", "3 3 MOX 3 0 0  23", "4 3 DESLX 4 0 0  23",
                "5 2 SERV 0 0 0  13", "6 1 PECA 0 5 11 A1 23", "7 1 JUNTA 0 0 0 A1 6" }, lines);
        }

        [Fact]
        public void UpdatesTheSameSheetWithoutRepeatingALine()
        {
            using var box = SignedIn();
            // Series "OB.7" splits into TPDOC OB and SERIE 7, and an empty SRVHRR leaves HOURNEW
            // null.
            Assert.True(Servico(Srv(("SRVSER", "OB.7"), ("SRVHRR", "")), Seq(1), Sit(), Technician(), out string msg), msg);
            // The second call hits the same sheet with status F, a note and a new description;
            // Srv's default 0930 now lands in HOURUPD.
            Assert.True(Servico(Srv(("SRVSER", "OB.7"), ("SRVSTS", "F"), ("SRVOBS", "Concluído")), Seq(1), Sit("Substituição"), Technician(), out msg), msg);

            DataRow cab = Sandbox.Query(box.Erp, "SELECT * FROM DOCOBCAB").Rows.Cast<DataRow>().Single();
            Assert.Equal(("OB", "7", "CN", "Concluído", DBNull.Value, "09:30:00"), ((string)cab["TPDOC"], (string)cab["SERIE"], (string)cab["STATUS"], (string)cab["OBSERV"], cab["HOURNEW"], cab["HOURUPD"]));
            Assert.Equal("Substituição", Sandbox.Query(box.Erp, "SELECT SITDSC FROM U_SIT").Rows.Cast<DataRow>().Single()[0]);
            // Counts staying at 7 show the update replaced lines rather than adding more.
            Assert.Equal((7L, 7L), (Count(box, "U_SMT"), Count(box, "DOCOBLIN")));
        }

        [Fact]
        public void RefusesASheetAndRollsItsWritesBack()
        {
            using var box = SignedIn();
            Assert.False(Servico(Srv(), Seq(2), Sit(), Technician(), out string msg));
            Assert.Equal("ERRO: Serviço com mais que um equipamento!", msg);
            Assert.False(Servico(Srv(), Seq(1), Sit(), Sandbox.Salesman(), out msg));
            Assert.Equal("Código do técnico não está preenchido", msg);
            Assert.False(Servico(Srv(("SRVCLI", "C999")), Seq(1), Sit(), Technician(), out msg));
            Assert.Equal("Cliente C999 não existe no Sage!", msg);
            // None of the three refused calls leaves a header, material or line behind.
            Assert.Equal((0L, 0L, 0L), (Count(box, "DOCOBCAB"), Count(box, "U_SMT"), Count(box, "DOCOBLIN")));

            Assert.True(Servico(Srv(), Seq(1), Sit(), Technician(), out msg), msg);
            // Marking the sheet approved directly in the ERP makes the next update refused.
            Sandbox.Exec(box.Erp, "UPDATE DOCOBCAB SET APROVADO = -1");
            Assert.False(Servico(Srv(("SRVOBS", "Alterado")), Seq(1), Sit("Alterada"), Technician(), out msg));
            Assert.Equal("ERRO: Não pode alterar uma folha de obra que está aprovada ou faturada!", msg);
            // OBSERV still empty shows the refused update changed nothing.
            Assert.Equal("", Sandbox.Query(box.Erp, "SELECT OBSERV FROM DOCOBCAB").Rows[0][0]);
        }

        [Fact]
        public void HandsTheAttachmentsOnAndNeedsTheirProfile()
        {
            using var box = SignedIn();
            // A file named with the sheet's SRV_1_5 prefix counts as an attachment of this sheet.
            File.WriteAllText(Path.Combine(box.ToPC, "SRV_1_5_foto.jpg"), "jpg");
            // With an attachment present, pServicos needs database profile 2 in MSDBP, which is
            // still absent, so neither the header nor U_SIT is written.
            Assert.False(Servico(Srv(), Seq(1), Sit(), Technician(), out string msg));
            Assert.Equal("Error loading ERP DB Profile (serviços)", msg);
            Assert.Equal((0L, 0L), (Count(box, "DOCOBCAB"), Count(box, "U_SIT")));

            // Adding profile 2 lets the same call go through.
            Sandbox.Exec(box.Bo, "INSERT INTO MSDBP (DBPNUM, DBPTIP, DBPSRV, DBPDBN, DBPUSR, DBPPWD) VALUES (2, '2', 'localhost', 'erp', 'mobile', 'secret')");
            Assert.True(Servico(Srv(), Seq(1), Sit(), Technician(), out msg), msg);
            Assert.Equal((1L, 1L), (Count(box, "DOCOBCAB"), Count(box, "U_SIT")));
        }
    }
}
