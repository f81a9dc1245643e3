// Stand-in of the ERP's COM API: a customer or supplier record (ProgIDs Sage1GCOApi10.Clientes
// and Sage1GCOApi10.Fornecedores), kept in the company database's table of the same name.
using System;
using Microsoft.Data.Sqlite;

namespace Sage1GCOApi10
{
    public abstract class Registo : Campos
    {
        readonly string sTabela;
        string sCodigoLido;
        string sMensagem = "";

        protected Registo(string sTabela)
        {
            this.sTabela = sTabela;
        }

        /// <summary>Loads the record of that code: 0, or -1 when there is none.</summary>
        public int Ler(string sCodigo)
        {
            using SqliteCommand cmd = Base100C.Ligacao.CreateCommand();
            cmd.CommandText = "SELECT * FROM " + sTabela + " WHERE CODIGO = $codigo";
            cmd.Parameters.AddWithValue("$codigo", sCodigo);
            if (!Carregar(cmd))
                return -1;
            sCodigoLido = sCodigo;
            return 0;
        }

        /// <summary>0 when the code and the name are filled in; else non-zero, with the reason in UltimaMensagem.</summary>
        public int Validar()
        {
            if (Texto("Codigo") == "")
                return Falha("O código não está preenchido");
            if (Texto("Nome") == "")
                return Falha("O nome não está preenchido");
            return 0;
        }

        public int Inserir()
        {
            return Escrever(() => Gravar(sTabela, null));
        }

        /// <summary>Writes the fields over the record that Ler loaded.</summary>
        public int Alterar()
        {
            return Escrever(() => Atualizar(sTabela, "CODIGO = $lido", ("$lido", sCodigoLido)));
        }

        public string UltimaMensagem()
        {
            return sMensagem;
        }

        int Escrever(Action escrita)
        {
            try
            {
                escrita();
                return 0;
            }
            catch (SqliteException ex)
            {
                return Falha(ex.Message);
            }
        }

        int Falha(string sTexto)
        {
            sMensagem = sTexto;
            return 1;
        }
    }

    public class Clientes : Registo
    {
        public Clientes() : base("CLIENTES") { }
    }

    public class Fornecedores : Registo
    {
        public Fornecedores() : base("FORNECEDORES") { }
    }
}
