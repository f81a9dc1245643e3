/*
 * Builds a throwaway sync folder per test: two SQLite files get their schemas, the integration's
 * tables and the MSPAR settings that sign-in reads, and the static cDatabase is then pointed at
 * them. Tests reach the files again through the static Query and Exec helpers, and build input
 * rows with Table, Row and Salesman. Since cDatabase holds static state, sandboxes alive at once
 * would overwrite each other's paths, so the assembly runs its tests one at a time.
 */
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
        /// <summary>
        /// A new, uniquely named directory under the system temp folder for each instance, so no
        /// two sandboxes share database files.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("mivalin").FullName;
        public string Bo => Path.Combine(Folder, "bo.db");
        public string Erp => Path.Combine(Folder, "erp.db");
        /// <summary>Terminal 1's attachments, where pServicos looks for them (backslashes and all).</summary>
        public string ToPC => Folder + "\\TR0001\\ToPC\\";

        public Sandbox()
        {
            // MSPAR has to exist in bo.db before the SetPar calls below write to it, so the schema
            // runs first.
            Exec(Bo, File.ReadAllText(Repo("stubs/bo.sql")));
            // erp.db gets the ERP schema with the U_SIT and U_SMT script appended, both run as one
            // batch.
            Exec(Erp, File.ReadAllText(Repo("stubs/erp.sql")) + File.ReadAllText(Repo("src/U_SIT_U_SMT.sql")));
            // The login pair set here must match the UTILIZADORES row inserted next; SignInTests
            // changes one side of it to make sign-in fail.
            foreach (var (name, value) in new[] { ("CFGPathAPI", Folder), ("CFGEmpresa", "erp.db"), ("CFGToPCUserName", "mobile"),
                ("CFGToPCPassword", "secret"), ("CFGMoedaDefault", "EUR"), ("CFGIVAInc", "0"), ("CFGIVALocal", "1") })
                SetPar(name, value);
            Exec(Erp, "INSERT INTO UTILIZADORES (LOGIN, PASSWORD) VALUES ('mobile', 'secret')");
            // cDatabase is static, so each new sandbox repoints it at its own folder and files.
            cDatabase.SyncroPath = Folder;
            cDatabase.pOpenDatabases(Bo, Erp);
        }

        /// <summary>
        /// Climbs from the test binaries' folder until the relative path exists, e.g. from
        /// bin/Debug/&lt;tfm&gt;/ up to the repository root. If no ancestor has it,
        /// GetDirectoryName returns null at the root and Path.Combine throws.
        /// </summary>
        static string Repo(string path)
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, path)))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, path);
        }

        /// <summary>
        /// INSERT OR REPLACE lets a test overwrite a setting the constructor already wrote, as
        /// SignInTests does.
        /// </summary>
        public void SetPar(string name, string value) =>
            Exec(Bo, "INSERT OR REPLACE INTO MSPAR (PARCOD, PARVAL) VALUES ($name, $value)", ("$name", name), ("$value", value));

        /// <summary>
        /// Fails the test with the API's own message if sign-in is refused.
        /// </summary>
        public void SignIn()
        {
            Assert.True(cSage100c.pInitAPI(out string msg), msg);
        }

        /// <summary>A table of these columns (space separated) and rows, each value "" but those given.</summary>
        public static DataTable Table(string columns, params (string, object)[][] rows)
        {
            // Columns added by name are typed string. Values are set in order, so a name given
            // twice keeps its last value, and a name not among the columns throws.
            var dt = new DataTable();
            foreach (string column in columns.Split(' '))
                dt.Columns.Add(column).DefaultValue = "";
            foreach (var values in rows)
            {
                DataRow row = dt.NewRow();
                foreach (var (name, value) in values)
                    row[name] = value;
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// values arrive as a single row, so the table always has exactly one row, all "" when
        /// values is empty.
        /// </summary>
        public static DataRow Row(string columns, params (string, object)[] values) => Table(columns, values).Rows[0];

        /// <summary>The current salesman, his code first.</summary>
        public static DataRow Salesman(params (string, object)[] values) =>
            Row("USRCOD USRZona USRSubZona USRSeccao USRpraca USRS50CCodBanco USRS50CCodCaixa USRS50CCodigoConta USRTECNICO USRARMAZEM",
                values.Length > 0 ? values : new (string, object)[] { ("USRCOD", "V01"), ("USRZona", "NORTE"), ("USRSubZona", "PT"), ("USRSeccao", "1") });

        /// <summary>
        /// Runs through Query and drops the result; Microsoft.Data.Sqlite executes every statement
        /// in the text, so one call can hold several INSERTs.
        /// </summary>
        public static void Exec(string file, string sql, params (string, object)[] parameters) => Query(file, sql, parameters);

        public static DataTable Query(string file, string sql, params (string, object)[] parameters)
        {
            // With pooling off, disposing the connection closes the file, so Dispose can delete
            // the folder.
            using var con = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);
            using var reader = cmd.ExecuteReader();
            // Columns typed object keep SQLite's own values: integers come back as long, reals as
            // double and NULL as DBNull, which is what the tests compare against.
            var dt = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
                dt.Columns.Add(reader.GetName(i), typeof(object));
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                dt.Rows.Add(values);
            }
            return dt;
        }

        public void Dispose()
        {
            // The API is closed before the files it uses are deleted.
            cSage100c.pDisposeAPI();
            Directory.Delete(Folder, true);
            // On Windows ToPC lies inside Folder and is already gone; where backslash is not a
            // separator the path names a sibling of Folder in the temp directory, which needs its
            // own delete.
            if (Directory.Exists(ToPC))
                Directory.Delete(ToPC, true);
        }
    }
}
