// The host's part: opens the sync folder's two databases and data, signs in to the ERP, runs one
// job on each of the data's rows, and signs out.
// Usage: dotnet run --project example -- <folder> <cliente|fornecedor|recibo|servico> [terminal]
using System;
using System.Data;
using System.IO;
using LORREVEXDatabase;
using MivaLin;

string[] jobs = { "cliente", "fornecedor", "recibo", "servico" };
// Exit code 2 means a bad command line. The job must be one of the four names, matched
// case-sensitively.
if (args.Length < 2 || Array.IndexOf(jobs, args[1]) < 0)
{
    Console.Error.WriteLine("usage: example <folder> <" + string.Join("|", jobs) + "> [terminal]");
    return 2;
}
string sFolder = Path.GetFullPath(args[0]);
// The terminal defaults to 1. A non-numeric value makes int.Parse throw before anything is opened.
int iTerminal = args.Length > 2 ? int.Parse(args[2]) : 1;

cDatabase.SyncroPath = sFolder;
// This must be set before pInitAPI, which uses it to decrypt an "ENCRYPTED:" password. An unset
// variable gives an empty key.
cDatabase.sEncryptionPassword = Environment.GetEnvironmentVariable("ENCRYPTION_PASSWORD") ?? "";
cDatabase.pOpenDatabases(Path.Combine(sFolder, "bo.db"), Path.Combine(sFolder, "erp.db"));
var ds = new DataSet();
ds.ReadXml(Path.Combine(sFolder, "data.xml"));

if (!cSage100c.pInitAPI(out string sMsg))
{
    Console.WriteLine(sMsg);
    return 1;
}
// The first USR row is the salesman for every job. An empty table throws here.
DataRow drSalesman = ds.Tables["USR"].Rows[0];
// A relation absent from data.xml yields no child rows rather than an error.
DataRow[] Children(DataRow dr, string sRelation) => ds.Relations.Contains(sRelation) ? dr.GetChildRows(sRelation) : new DataRow[0];
void Report(string sKey, bool bOk, string sMessage) => Console.WriteLine(sKey + ": " + (bOk ? "ok" : sMessage));

switch (args[1])
{
    case "cliente":
    case "fornecedor":
        foreach (DataRow dr in ds.Tables["CLI"].Rows)
        {
            bool bOk = args[1] == "cliente" ? cSage100c.pCliente(dr, drSalesman, out sMsg) : cSage100c.pFornecedor(dr, drSalesman, out sMsg);
            Report(dr["CLICOD"].ToString(), bOk, sMsg);
        }
        break;
    case "recibo":
        foreach (DataRow dr in ds.Tables["RCC"].Rows)
        {
            bool bOk = cSage100c.pRecibo(dr, Children(dr, "RCC_RCL"), Children(dr, "RCC_RCP"), null, ds.Tables["TipoDocBan"], drSalesman,
                cDatabase.pGetParValue("CFGMoedaDefault"), out sMsg);
            Report(dr["RCCTPD"] + " " + dr["RCCSER"] + "/" + dr["RCCNDC"], bOk, sMsg);
        }
        break;
    case "servico":
        foreach (DataRow dr in ds.Tables["SRV"].Rows)
        {
            bool bOk = cSage100c.pServicos(dr, Children(dr, "SRV_SEQ"), Children(dr, "SRV_SIT"), ds.Tables["SMT"], ds.Tables["SLN"], drSalesman, "", iTerminal, out sMsg);
            Report(dr["SRVEXR"] + " " + dr["SRVSER"] + "/" + dr["SRVNDC"], bOk, sMsg);
        }
        break;
}
cSage100c.pDisposeAPI();
Console.WriteLine("signed out");
return 0;
