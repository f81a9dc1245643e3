// Stand-in of the ERP's COM API: the financial documents (ProgIDs Sage1GCOApi10.DocumentoFinanceiro,
// DocumentosCcLin, MeiosPagamento and DocumentoContabilistico), kept in the company database:
// headers in DOCFIN_CAB, lines in DOCFIN_LIN, payment methods in MEIOSPAG, postings in DOCCONTAB.
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Sage1GCOApi10
{
    /// <summary>A line that settles a document; its fields are set by name.</summary>
    public class DocumentosCcLin : Campos
    {
    }

    public class DocumentoFinanceiro
    {
        internal const string Condicao = "TIPODOCUMENTO = $tipo AND SERIE = $serie AND NUMERODOCUMENTO = $numero AND ANO = $ano";

        readonly List<DocumentosCcLin> linhas = new List<DocumentosCcLin>();
        readonly List<string> mensagens = new List<string>();

        public Campos cab { get; } = new Campos();

        public string AllLogFileMessages => string.Join("; ", mensagens);

        /// <summary>Loads the header of that document: 0, or -1 when there is none.</summary>
        public int Ler(string sTipo, int iNumero, short iSerie, short iAno)
        {
            using SqliteCommand cmd = Base100C.Ligacao.CreateCommand();
            cmd.CommandText = "SELECT * FROM DOCFIN_CAB WHERE " + Condicao;
            Parametros(cmd, sTipo, iSerie, iNumero, iAno);
            return cab.Carregar(cmd) ? 0 : -1;
        }

        public int AdicionaLinha(DocumentosCcLin linha)
        {
            linhas.Add(linha);
            return 0;
        }

        /// <summary>0 when the type, the third party and the lines are there; else non-zero, with the reason in UltimaMensagem.</summary>
        public int Validar()
        {
            if (cab.Texto("TipoDocumento") == "")
                return Falha("O tipo de documento não está preenchido");
            if (cab.Texto("Terceiro") == "")
                return Falha("O terceiro não está preenchido");
            return linhas.Count == 0 ? Falha("O documento não tem linhas") : 0;
        }

        /// <summary>Writes the header and its lines in one transaction.</summary>
        public int Inserir()
        {
            using SqliteTransaction tran = Base100C.Ligacao.BeginTransaction();
            try
            {
                cab.Gravar("DOCFIN_CAB", tran);
                for (int i = 0; i < linhas.Count; i++)
                    linhas[i].Gravar("DOCFIN_LIN", tran, ("TIPODOCUMENTO", cab.Texto("TipoDocumento")), ("SERIE", cab.Texto("Serie")),
                        ("NUMERODOCUMENTO", cab.Texto("NumeroDocumento")), ("ANO", cab.Texto("Ano")), ("NUMLINHA", i + 1));
                tran.Commit();
                return 0;
            }
            catch (SqliteException ex)
            {
                return Falha(ex.Message);
            }
        }

        /// <summary>Voids the stored document.</summary>
        public int Remover()
        {
            using SqliteCommand cmd = Base100C.Ligacao.CreateCommand();
            cmd.CommandText = "UPDATE DOCFIN_CAB SET ANULADO = 1 WHERE " + Condicao;
            Chave(cmd);
            return cmd.ExecuteNonQuery() == 1 ? 0 : Falha("O documento não existe");
        }

        public string UltimaMensagem()
        {
            return mensagens.Count == 0 ? "" : mensagens[^1];
        }

        /// <summary>The parameters of Condicao for this document.</summary>
        internal void Chave(SqliteCommand cmd)
        {
            Parametros(cmd, cab.Texto("TipoDocumento"), cab.Texto("Serie"), cab.Texto("NumeroDocumento"), cab.Texto("Ano"));
        }

        static void Parametros(SqliteCommand cmd, object tipo, object serie, object numero, object ano)
        {
            cmd.Parameters.AddWithValue("$tipo", tipo);
            cmd.Parameters.AddWithValue("$serie", serie);
            cmd.Parameters.AddWithValue("$numero", numero);
            cmd.Parameters.AddWithValue("$ano", ano);
        }

        int Falha(string sTexto)
        {
            mensagens.Add(sTexto);
            return 1;
        }
    }

    public class MeiosPagamento
    {
        /// <summary>The customer bank document of the payment method; null when the method is unknown.</summary>
        public string DocBancCliente { get; private set; }

        public int Ler(string sCodigo)
        {
            using SqliteCommand cmd = Base100C.Ligacao.CreateCommand();
            cmd.CommandText = "SELECT DOCBANCCLIENTE FROM MEIOSPAG WHERE CODIGO = $codigo";
            cmd.Parameters.AddWithValue("$codigo", sCodigo);
            object valor = cmd.ExecuteScalar();
            DocBancCliente = valor == null ? null : valor.ToString();
            return valor == null ? -1 : 0;
        }
    }

    /// <summary>The posting of a stored financial document to accounting.</summary>
    public class DocumentoContabilistico
    {
        Sage1GCOApi10.DocumentoFinanceiro origem;
        string sMensagem = "";

        public void DocumentoFinanceiro(Sage1GCOApi10.DocumentoFinanceiro documento)
        {
            origem = documento;
        }

        public int Validar()
        {
            if (origem == null)
            {
                sMensagem = "Não há documento financeiro a lançar";
                return 1;
            }
            return 0;
        }

        /// <summary>Posts the stored document: its key, third party and the sum of its lines.</summary>
        public int Inserir()
        {
            using SqliteCommand cmd = Base100C.Ligacao.CreateCommand();
            cmd.CommandText = "INSERT INTO DOCCONTAB (TIPODOCUMENTO, SERIE, NUMERODOCUMENTO, ANO, TERCEIRO, VALOR) "
                + "SELECT TIPODOCUMENTO, SERIE, NUMERODOCUMENTO, ANO, TERCEIRO, (SELECT SUM(VALORPAGO) FROM DOCFIN_LIN WHERE " + Sage1GCOApi10.DocumentoFinanceiro.Condicao + ") FROM DOCFIN_CAB WHERE " + Sage1GCOApi10.DocumentoFinanceiro.Condicao;
            origem.Chave(cmd);
            if (cmd.ExecuteNonQuery() == 1)
                return 0;
            sMensagem = "O documento financeiro não está gravado";
            return 1;
        }

        public string UltimaMensagem()
        {
            return sMensagem;
        }
    }
}
