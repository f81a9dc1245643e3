// Stand-in of the ERP's COM API (ProgID Sage1GCOApi10.Base100C): the session. Iniciar opens the
// company database PercIni/Empresa (an SQLite file) and checks Login and Password against its
// users; the other classes of this assembly keep their records in that database.
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Sage1GCOApi10
{
    public class Base100C
    {
        static SqliteConnection ligacao;

        public string PercLOG { get; set; }
        public string PercIni { get; set; }
        public string Empresa { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool Api_Debug { get; set; }

        /// <summary>0 when signed in; 1 when the company database is not there, 2 when the user or password is wrong.</summary>
        public int Iniciar()
        {
            Terminar();
            string sFicheiro = Path.Combine(PercIni ?? "", Empresa ?? "");
            if (!File.Exists(sFicheiro))
                return 1;
            var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sFicheiro, Mode = SqliteOpenMode.ReadWrite }.ToString());
            con.Open();
            using SqliteCommand cmd = con.CreateCommand();
            cmd.CommandText = "SELECT COUNT(1) FROM UTILIZADORES WHERE LOGIN = $login AND PASSWORD = $password";
            cmd.Parameters.AddWithValue("$login", Login ?? "");
            cmd.Parameters.AddWithValue("$password", Password ?? "");
            if ((long)cmd.ExecuteScalar() == 0)
            {
                con.Dispose();
                return 2;
            }
            ligacao = con;
            return 0;
        }

        public void Terminar()
        {
            ligacao?.Dispose();
            ligacao = null;
        }

        /// <summary>The open session's company database.</summary>
        internal static SqliteConnection Ligacao => ligacao ?? throw new InvalidOperationException("A sessão da API não está iniciada");
    }
}
