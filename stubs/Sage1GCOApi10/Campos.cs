// Stand-in of the ERP's COM API: the fields of a record, kept as named values, so that a job may
// set a field with any type (PLAFON gets a double, then a decimal); saved to and loaded from the
// company database's columns of the same names.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Sage1GCOApi10
{
    public class Campos : DynamicObject
    {
        readonly Dictionary<string, object> valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            valores[binder.Name] = value;
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return valores.TryGetValue(binder.Name, out result);
        }

        internal string Texto(string sCampo)
        {
            return valores.TryGetValue(sCampo, out object valor) ? Convert.ToString(valor, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>Loads the first row of a query; false when there is none.</summary>
        internal bool Carregar(SqliteCommand cmd)
        {
            using SqliteDataReader reader = cmd.ExecuteReader();
            if (!reader.Read())
                return false;
            for (int i = 0; i < reader.FieldCount; i++)
                valores[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            return true;
        }

        /// <summary>INSERT INTO sTabela these fields, and the extra ones.</summary>
        internal void Gravar(string sTabela, SqliteTransaction tran, params (string, object)[] extra)
        {
            using SqliteCommand cmd = Base100C.Ligacao.CreateCommand();
            cmd.Transaction = tran;
            var campos = valores.Select(v => (v.Key, v.Value)).Concat(extra).ToList();
            cmd.CommandText = "INSERT INTO " + sTabela + " (" + string.Join(", ", campos.Select(c => "\"" + c.Item1 + "\""))
                + ") VALUES (" + string.Join(", ", campos.Select((c, i) => Parametro(cmd, i, c.Item2))) + ")";
            cmd.ExecuteNonQuery();
        }

        /// <summary>UPDATE sTabela SET these fields WHERE sCondicao, whose parameters chave holds.</summary>
        internal void Atualizar(string sTabela, string sCondicao, params (string, object)[] chave)
        {
            using SqliteCommand cmd = Base100C.Ligacao.CreateCommand();
            cmd.CommandText = "UPDATE " + sTabela + " SET " + string.Join(", ", valores.Select((v, i) => "\"" + v.Key + "\" = " + Parametro(cmd, i, v.Value)))
                + " WHERE " + sCondicao;
            foreach ((string sNome, object valor) in chave)
                cmd.Parameters.AddWithValue(sNome, valor);
            cmd.ExecuteNonQuery();
        }

        static string Parametro(SqliteCommand cmd, int i, object valor)
        {
            cmd.Parameters.AddWithValue("$p" + i, valor ?? DBNull.Value);
            return "$p" + i;
        }
    }
}
