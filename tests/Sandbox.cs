using System;
using System.Data;
using System.IO;
using LORREVEXDatabase;
using Microsoft.Data.Sqlite;
using MivaLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivaLin.Tests
{
    /// <summary>
    /// A sync folder of its own, joined as the host joins it: bo.db and erp.db made from the
    /// stand-in schemas and the integration's own tables, a few settings, and cDatabase opened on them.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("mivalin").FullName;
        public string Bo => Path.Combine(Folder, "bo.db");
        public string Erp => Path.Combine(Folder, "erp.db");

        public Sandbox()
        {
            Exec(Bo, File.ReadAllText(Repo("stubs/bo.sql")));
            Exec(Erp, File.ReadAllText(Repo("stubs/erp.sql")));
            foreach (var (name, value) in new[] { ("CFGPathAPI", Folder), ("CFGEmpresa", "erp.db"), ("CFGToPCUserName", "mobile"),
                ("CFGToPCPassword", "secret"), ("CFGMoedaDefault", "EUR") })
                SetPar(name, value);
            Exec(Erp, "INSERT INTO UTILIZADORES (LOGIN, PASSWORD) VALUES ('mobile', 'secret')");
            cDatabase.SyncroPath = Folder;
            cDatabase.pOpenDatabases(Bo, Erp);
        }

        static string Repo(string path)
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, path)))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, path);
        }

        public void SetPar(string name, string value) =>
            Exec(Bo, "INSERT OR REPLACE INTO MSPAR (PARCOD, PARVAL) VALUES ($name, $value)", ("$name", name), ("$value", value));

        public void SignIn()
        {
            Assert.True(cSage100c.pInitAPI(out string msg), msg);
        }

        /// <summary>A row of a table of these columns (space separated), each "" but those given.</summary>
        public static DataRow Row(string columns, params (string, object)[] values)
        {
            var dt = new DataTable();
            foreach (string column in columns.Split(' '))
                dt.Columns.Add(column).DefaultValue = "";
            DataRow row = dt.NewRow();
            foreach (var (name, value) in values)
                row[name] = value;
            dt.Rows.Add(row);
            return row;
        }

        /// <summary>The current salesman, his code first.</summary>
        public static DataRow Salesman(params (string, object)[] values) =>
            Row("USRCOD USRZona USRSubZona USRSeccao USRpraca USRS50CCodBanco USRS50CCodCaixa USRS50CCodigoConta USRTECNICO USRARMAZEM",
                values.Length > 0 ? values : new (string, object)[] { ("USRCOD", "V01"), ("USRZona", "NORTE"), ("USRSubZona", "PT"), ("USRSeccao", "1") });

        public static void Exec(string file, string sql, params (string, object)[] parameters) => Query(file, sql, parameters);

        public static DataTable Query(string file, string sql, params (string, object)[] parameters)
        {
            using var con = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);
            var dt = new DataTable();
            using (var reader = cmd.ExecuteReader())
                dt.Load(reader);
            return dt;
        }

        public void Dispose()
        {
            cSage100c.pDisposeAPI();
            Directory.Delete(Folder, true);
        }
    }
}
