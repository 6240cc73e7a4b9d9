/*
 * Decrypts a request and reads its format from the "data" table. For "html" or "txt" it
 * concatenates QueryBuilder's rendering of each fixed column name, and any other format yields an
 * empty string. The result is encrypted and prefixed with "00".
 */
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class ReportQueryService
{
private XConnection connection;

public ReportQueryService()
{

}

public string RenderReport(string reqData)
{
string result = string.Empty;
connection = DatabaseContext.Connection;
QueryBuilder builder = new QueryBuilder(connection, QueryBuilder.QueryMode.Default);

RemoteInvoker jsn = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable reqTable = JsonConvert.DeserializeObject<DataSet>(jsn.DecryptText(reqData, true)).Tables["data"];

string reqFormat = string.Empty;
// The last row's format wins. An empty table leaves the format empty, so an empty result is
// encrypted.
foreach (DataRow dtr in reqTable.Rows)
{
reqFormat = dtr["format"].getString();
}

string[] columns =
{
"terminal", "idunit", "sumber", "no_resi", "berat", "last_weigh", "petugas", "no_sppu", "barcode",
"unit", "kdtarifcust1", "tarifcust1", "tarifdasar1", "tgl_masuk", "posting", "created_date", "keterangan"
};

if (reqFormat == "html")
{
foreach (string column in columns)
{
result += builder.RenderHtml(column);
}
}
else if (reqFormat == "txt")
{
foreach (string column in columns)
{
result += builder.RenderText(column);
}
}
else
{
result = string.Empty;
}

string respVal = jsn.EncryptText(result, true);
return "00" + respVal;
}
}
