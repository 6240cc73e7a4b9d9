/*
 * Builds encrypted JSON reports from shipment rows in vs_temp_harian and related views. Each
 * public Load method decrypts the request through RemoteInvoker and copies its "data" table into
 * fields that the helpers read. The paged methods then run a count-and-totals query and after it a
 * page query. The order matters because getTotalPages clamps p_page, which the header row and
 * getLimit both use. Results go into a DataSet named "kabeh", which is serialized, encrypted and
 * prefixed with "00". A database error instead returns the message joined with
 * TextConstants.DefaultKey.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class PagedReportBuilder
{
private long totalPages;
/// <summary>
/// Zero-based page index from the request. getTotalPages resets it to 0 when it points past the
/// last page, and getLimit turns it into a row offset.
/// </summary>
private int p_page;
private int tahun;
private int bulan;
private int jumlahHari;
private int jumlahBulan;
/// <summary>
/// The request filter values. getSRT, getSRTDetail and the add*Parameters methods read these
/// fields, so each Load method must fill them before it builds or binds its SQL.
/// </summary>
private String c_kode = string.Empty;
private String c_reff = string.Empty;
private String d_username = string.Empty;
private String d_password = string.Empty;
/// <summary>
/// Picks getSRT's posting filter: "POSTED" keeps posted rows, "UNPOSTED" keeps unposted rows, and
/// the starting value "ALL" adds the no-op condition 1 = 1.
/// </summary>
private String reportMode = "ALL";
private String c_terminal = string.Empty;
private String c_unit = string.Empty;

public PagedReportBuilder()
{

}

public String LoadDailyPage(string reqData)
{
new AccessChecker();
String backMsg = string.Empty;
String strSQL = string.Empty;
String strSQL_COUNT = string.Empty;
String respData = string.Empty;

long reqData_COUNT = 0;
long reqData_PAGING = 0;

decimal total_qty = 0;
decimal total_berat = 0;
decimal total_asuransi = 0;
decimal total_tarifcust = 0;

DataSet dsReturn = new DataSet("kabeh");
RemoteInvoker jsn = new RemoteInvoker(AppConfig.ServiceUrl);
// The decrypted request must contain a table named "data", or reqTable is null and the loop below
// throws.
DataTable reqTable = JsonConvert.DeserializeObject<DataSet>(jsn.DecryptText(reqData, true)).Tables["data"];
String reqFormat = string.Empty;

DateTime tglAwal = DateTime.Now; DateTime tglAkhir = DateTime.Now;
// When there are several rows the last one wins. An empty table leaves both dates at the current
// time and the filter fields at whatever the previous call set.
foreach (DataRow dtr in reqTable.Rows)
{
reqFormat = dtr["format"].getString();
tglAwal = dtr["tgl_awal"].getDateTime();
tglAkhir = dtr["tgl_akhir"].getDateTime();

c_kode = dtr["c_kode"].getString();
c_reff = dtr["c_reff"].getString();
d_username = dtr["d_username"].getString();
d_password = dtr["d_password"].getString();
p_page = dtr["page"].getInteger();
}

// With reportMode "ALL", getSRT starts with 1 = 1, so the date range and its own filters can all
// follow with "and".
String resSRT = getSRT();
resSRT += " and (a.created_date between :p1 and :p2) ";
// The unit label joins nama, a space and " (", so nama "Depot" with idunit "07" gives "Depot
// (07)" with two spaces. The left join keeps rows whose unit has no cabang entry, but their label
// is then null.
strSQL = "select a.terminal, a.idunit, a.sumber, a.no_resi, a.berat, a.last_weigh, a.petugas, a.no_sppu, a.barcode, " +
                                "(d.nama || ' ' || ' (' || a.idunit || ')') AS unit, " + "a.kdtarifcust1, a.tarifcust1, a.tarifdasar1, to_char(a.tglmasuk, 'dd/mm/yyyy hh24:mi:ss') as tgl_masuk, a.tglmasuk as t_tgl_masuk, " +
                                "to_char(a.posting, 'dd/mm/yyyy hh24:mi:ss') as posting, a.posting as t_posting, " +
                                "to_char(a.created_date, 'dd/mm/yyyy hh24:mi:ss') as created_date, a.created_date as t_created_date, a.keterangan from vs_temp_harian a " +
                                "left outer join cabang d on ( a.idunit = d.kode ) where ";
// Uses the same where clause as the page query. qty repeats count(*), tarifcust adds tarif_pes to
// tarif_asuransi row by row, and coalesce turns empty sums into 0.
strSQL_COUNT = "select count(*) as n_count, count(*) as qty, coalesce(sum(a.berat), 0) as berat, coalesce(sum(a.tarif_asuransi), 0) as tarif_asuransi, " +
                                "coalesce(SUM(a.tarif_pes+a.tarif_asuransi), 0) AS tarifcust from vs_temp_harian a where ";
strSQL += resSRT;
strSQL_COUNT += resSRT;

XData xdata = new XData(DatabaseContext.Connection);
DataTable tempTable = null;
xdata.SQLCommand = strSQL_COUNT;
addParameters(xdata, tglAwal, tglAkhir);

// A positive return is treated as failure. The error text is returned unencrypted and without the
// "00" prefix.
if (xdata.ExecuteSQLQueryToDataTableErrTxt("resTableCount", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}

// When no row comes back, the count and all totals stay 0.
if (tempTable.Rows.Count > 0)
{
reqData_COUNT = Convert.ToInt64(tempTable.Rows[0]["n_count"]);
total_qty = Convert.ToDecimal(tempTable.Rows[0]["qty"]);
total_berat = Convert.ToDecimal(tempTable.Rows[0]["berat"]);
total_asuransi = Convert.ToDecimal(tempTable.Rows[0]["tarif_asuransi"]);
total_tarifcust = Convert.ToDecimal(tempTable.Rows[0]["tarifcust"]);
}

// Must run before getHeaderTable and getLimit, since it may reset p_page to 0 and both of those
// read p_page.
reqData_PAGING = getTotalPages(reqData_COUNT);

dsReturn.Tables.Add(getHeaderTable(reqFormat, reqData_COUNT, reqData_PAGING, total_qty, total_berat, total_asuransi, total_tarifcust));

// Newest entries come first. Ordering is applied only after the count query has taken its copy of
// strSQL.
strSQL += " order by t_tgl_masuk desc ";
strSQL += getLimit();

// A second command object is used, so every parameter has to be bound again.
XData xdatapag = new XData(DatabaseContext.Connection);
tempTable = null;
xdatapag.SQLCommand = strSQL;
addParameters(xdatapag, tglAwal, tglAkhir);

if (xdatapag.ExecuteSQLQueryToDataTableErrTxt("resTablePaging", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}
dsReturn.Tables.Add(tempTable);

respData = JsonConvert.SerializeObject(dsReturn, Formatting.Indented);

String respVal = jsn.EncryptText(respData, true);

// "00" marks success and is followed by the encrypted JSON.
return "00" + respVal;
}

public String LoadSummaryPage(string reqData)
{
new AccessChecker();
String backMsg = string.Empty;
String strSQL = string.Empty;
String strSQL_COUNT = string.Empty;
String respData = string.Empty;

long reqData_COUNT = 0;
long reqData_PAGING = 0;

decimal total_qty = 0;
decimal total_berat = 0;
decimal total_asuransi = 0;
decimal total_tarifcust = 0;

DataSet dsReturn = new DataSet("kabeh");
RemoteInvoker jsn = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable reqTable = JsonConvert.DeserializeObject<DataSet>(jsn.DecryptText(reqData, true)).Tables["data"];
String reqFormat = string.Empty;

DateTime tglAwal = DateTime.Now; DateTime tglAkhir = DateTime.Now;
foreach (DataRow dtr in reqTable.Rows)
{
reqFormat = dtr["format"].getString();
tglAwal = dtr["tgl_awal"].getDateTime();
tglAkhir = dtr["tgl_akhir"].getDateTime();

c_kode = dtr["c_kode"].getString();
c_reff = dtr["c_reff"].getString();
d_username = dtr["d_username"].getString();
d_password = dtr["d_password"].getString();
p_page = dtr["page"].getInteger();
}

// Produces one row per unit, so in this report pages count units rather than shipments.
strSQL = "select a.idunit, (d.nama || ' ' || ' (' || a.idunit || ')') AS unit, count(*) as qty, sum(a.berat) as berat, " +
                                "sum(a.tarif_asuransi) as tarif_asuransi, SUM(a.tarif_pes+a.tarif_asuransi) AS tarifcust from vs_temp_harian a " +
                                "left outer join cabang d on ( a.idunit = d.kode ) where ";
strSQL += getSRT();
strSQL += " and (a.created_date between :p1 and :p2) ";
strSQL += " group by a.idunit, d.nama";
// Wraps the grouped query, so n_count is the number of units and qty is the sum of their counts.
// For example, three units with 10, 5 and 2 rows give n_count 3 and qty 17. It is built before the
// ordering and limit are added.
strSQL_COUNT = "select count(*) as n_count, coalesce(sum(x.qty), 0) as qty, coalesce(sum(x.berat), 0) as berat, " +
                                "coalesce(sum(x.tarif_asuransi), 0) as tarif_asuransi, coalesce(sum(x.tarifcust), 0) as tarifcust from (" + strSQL + ") x";

XData xdata = new XData(DatabaseContext.Connection);
DataTable tempTable = null;
xdata.SQLCommand = strSQL_COUNT;
addParameters(xdata, tglAwal, tglAkhir);

if (xdata.ExecuteSQLQueryToDataTableErrTxt("resTableCount", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}

if (tempTable.Rows.Count > 0)
{
reqData_COUNT = Convert.ToInt64(tempTable.Rows[0]["n_count"]);
total_qty = Convert.ToDecimal(tempTable.Rows[0]["qty"]);
total_berat = Convert.ToDecimal(tempTable.Rows[0]["berat"]);
total_asuransi = Convert.ToDecimal(tempTable.Rows[0]["tarif_asuransi"]);
total_tarifcust = Convert.ToDecimal(tempTable.Rows[0]["tarifcust"]);
}

reqData_PAGING = getTotalPages(reqData_COUNT);

dsReturn.Tables.Add(getHeaderTable(reqFormat, reqData_COUNT, reqData_PAGING, total_qty, total_berat, total_asuransi, total_tarifcust));

// Sorting by unit code keeps page boundaries stable between requests.
strSQL += " order by a.idunit";
strSQL += getLimit();

XData xdatapag = new XData(DatabaseContext.Connection);
tempTable = null;
xdatapag.SQLCommand = strSQL;
addParameters(xdatapag, tglAwal, tglAkhir);

if (xdatapag.ExecuteSQLQueryToDataTableErrTxt("resTablePaging", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}
dsReturn.Tables.Add(tempTable);

respData = JsonConvert.SerializeObject(dsReturn, Formatting.Indented);

String respVal = jsn.EncryptText(respData, true);

return "00" + respVal;
}

public String LoadDetailPage(string reqData)
{
new AccessChecker();
String backMsg = string.Empty;
String strSQL = string.Empty;
String strSQL_COUNT = string.Empty;
String respData = string.Empty;

long reqData_COUNT = 0;
long reqData_PAGING = 0;

decimal total_berat = 0;
decimal total_tarif = 0;

DataSet dsReturn = new DataSet("kabeh");
RemoteInvoker jsn = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable reqTable = JsonConvert.DeserializeObject<DataSet>(jsn.DecryptText(reqData, true)).Tables["data"];
String reqFormat = string.Empty;

DateTime tglAwal = DateTime.Now; DateTime tglAkhir = DateTime.Now;
foreach (DataRow dtr in reqTable.Rows)
{
reqFormat = dtr["format"].getString();
tglAwal = dtr["tgl_awal"].getDateTime();
tglAkhir = dtr["tgl_akhir"].getDateTime();

// In detail mode, c_kode and c_reff hold the origin and destination codes. getSRTDetail tests
// these two fields for the origin and destination filter.
c_kode = dtr["c_kode_asal"].getString();
c_reff = dtr["c_kode_tujuan"].getString();
d_username = dtr["d_username"].getString();
d_password = dtr["d_password"].getString();
c_terminal = dtr["c_terminal"].getString();
c_unit = dtr["c_unit"].getString();
p_page = dtr["page"].getInteger();
}

// Four sources are joined with union all, so a shipment number present in more than one source
// shows up once for each. All four take the filters; the last branch takes the return rows still
// unposted from before the range, as the third already holds those created inside it.
strSQL = "select * from (";
strSQL += "select a.no_resi, a.berat, a.tarif_asuransi, d.nama from vs_temp_harian a, cabang d where d.kode = a.idunit and (a.created_date between :p1 and :p2) ";
strSQL += getSRTDetail();
strSQL += " union all ";
strSQL += "select a.no_resi, a.berat, a.tarif_asuransi, d.nama from vs_temp_posting a";
strSQL += ", ";
strSQL += "cabang d where d.kode = a.idunit and (a.posting between :p1 and :p2) ";
strSQL += getSRTDetail();
strSQL += " union all ";
strSQL += "select a.no_resi, a.berat, a.tarif_asuransi, d.nama from vs_temp_retur a, cabang d";
strSQL += ", ";
// Only this branch joins tarif, so return rows whose kdtarifcust1 has no tarif entry drop out of
// it.
strSQL += "tarif t where t.kode = a.kdtarifcust1 and d.kode = a.idunit and (a.created_date between :p1 and :p2) ";
strSQL += getSRTDetail();
strSQL += " union all ";
strSQL += "select a.no_resi, a.berat, a.tarif_asuransi, d.nama from vs_temp_retur a, cabang d";
strSQL += " where d.kode = a.idunit";
// This branch reads only :p1. It still gets :p2 bound, because addDetailParameters binds both.
strSQL += " and a.posting is null and a.created_date < :p1";
strSQL += getSRTDetail();
strSQL += ") x";
// Here sum_tarif totals tarif_asuransi alone, while the other reports' tarifcust also adds
// tarif_pes.
strSQL_COUNT = "select count(*) as n_count, coalesce(sum(y.berat), 0) as sum_berat, coalesce(sum(y.tarif_asuransi), 0) as sum_tarif from (" + strSQL + ") y";

XData xdata = new XData(DatabaseContext.Connection);
DataTable tempTable = null;
xdata.SQLCommand = strSQL_COUNT;
// Binds the origin and destination codes as p7 and p8, which getSRTDetail's range test uses.
addDetailParameters(xdata, tglAwal, tglAkhir);

if (xdata.ExecuteSQLQueryToDataTableErrTxt("resTableCount", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}

if (tempTable.Rows.Count > 0)
{
reqData_COUNT = Convert.ToInt64(tempTable.Rows[0]["n_count"]);
total_berat = Convert.ToDecimal(tempTable.Rows[0]["sum_berat"]);
total_tarif = Convert.ToDecimal(tempTable.Rows[0]["sum_tarif"]);
}

reqData_PAGING = getTotalPages(reqData_COUNT);

// Built inline rather than through getHeaderTable. It names its totals jml_berat and jml_tarif and
// has no quantity column.
DataTable respTable = new DataTable("data");
respTable.Columns.Add("no_register");
respTable.Columns.Add("sum_rows", typeof(long));
respTable.Columns.Add("page", typeof(int));
respTable.Columns.Add("totRows", typeof(long));
respTable.Columns.Add("jml_berat", typeof(decimal));
respTable.Columns.Add("jml_tarif", typeof(decimal));

DataRow dtreg = respTable.NewRow();

dtreg["no_register"] = reqFormat;
dtreg["sum_rows"] = reqData_COUNT;
dtreg["page"] = p_page;
dtreg["totRows"] = reqData_PAGING;
dtreg["jml_berat"] = total_berat;
dtreg["jml_tarif"] = total_tarif;

respTable.Rows.Add(dtreg);
dsReturn.Tables.Add(respTable);

// Sorts by shipment number across the union. A number that appears in several sources gives
// adjacent rows.
strSQL += " order by x.no_resi";
strSQL += getLimit();

XData xdatapag = new XData(DatabaseContext.Connection);
tempTable = null;
xdatapag.SQLCommand = strSQL;
addDetailParameters(xdatapag, tglAwal, tglAkhir);

if (xdatapag.ExecuteSQLQueryToDataTableErrTxt("resTablePaging", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}
dsReturn.Tables.Add(tempTable);

respData = JsonConvert.SerializeObject(dsReturn, Formatting.Indented);

String respVal = jsn.EncryptText(respData, true);

return "00" + respVal;
}

public String LoadMonthlyCalendar(string reqData)
{
new AccessChecker();
String backMsg = string.Empty;
String strSQL = string.Empty;
String respData = string.Empty;

DataSet dsReturn = new DataSet("kabeh");
RemoteInvoker jsn = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable reqTable = JsonConvert.DeserializeObject<DataSet>(jsn.DecryptText(reqData, true)).Tables["data"];

// The last row wins. An empty table keeps bulan and tahun from earlier calls, or 0 on a new
// instance, which makes the DateTime below throw.
foreach (DataRow dtr in reqTable.Rows)
{
bulan = dtr["p_bulan"].getInteger();
tahun = dtr["p_tahun"].getInteger();
}

// Moving to the first of the next month and stepping back one millisecond gives the last instant
// of this month. For month 2 of a leap year that is the 29th, so jumlahHari is 29. A bulan outside
// 1 to 12 throws here.
DateTime akhirBulan = new DateTime(tahun, bulan, 1);
akhirBulan = akhirBulan.AddMonths(1).AddMilliseconds(-1d);
jumlahHari = akhirBulan.Day;

// Sums tarif_pes plus tarif_asuransi per day of the month. The inner join means only rows with a
// matching cabang unit count.
strSQL = "select extract(day from a.created_date) as hari, ";
strSQL += "coalesce(sum(a.tarif_pes + a.tarif_asuransi), 0) as total from vs_temp_harian a";
strSQL += ", ";
strSQL += "cabang d";
strSQL += " where d.kode = a.idunit";
strSQL += " and extract(month from a.created_date) = :v_bulan and extract(year from a.created_date) = :v_tahun group by extract(day from a.created_date)";

XData xdata = new XData(DatabaseContext.Connection);
DataTable tempTable = null;
xdata.SQLCommand = strSQL;
xdata.AddParameter("v_bulan", bulan);
xdata.AddParameter("v_tahun", tahun);
xdata.AddParameter("createdby", AppConfig.SystemUserName);

if (xdata.ExecuteSQLQueryToDataTableErrTxt("resTablePaging", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}

DataTable respTable = new DataTable("bulanan");
respTable.Columns.Add("tanggal", typeof(int));
respTable.Columns.Add("total", typeof(decimal));

// Emits one row for every day of the month. Days with no query row get total 0, so the table
// always has jumlahHari rows.
for (int hari = 1; hari <= jumlahHari; hari++)
{
decimal total = 0;
DataRow dtfound = tempTable.getRow("hari", hari.ToString());
if (dtfound != null)
{
total = dtfound["total"].getDecimal();
}

DataRow dtr = respTable.NewRow();
dtr["tanggal"] = hari;
dtr["total"] = total;
respTable.Rows.Add(dtr);
}
dsReturn.Tables.Add(respTable);

respData = JsonConvert.SerializeObject(dsReturn, Formatting.Indented);
String respVal = jsn.EncryptText(respData, true);
return "00" + respVal;
}

public String LoadYearlySummary(string reqData)
{
new AccessChecker();
String backMsg = string.Empty;
String strSQL = string.Empty;
String respData = string.Empty;

DataSet dsReturn = new DataSet("kabeh");
RemoteInvoker jsn = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable reqTable = JsonConvert.DeserializeObject<DataSet>(jsn.DecryptText(reqData, true)).Tables["data"];

foreach (DataRow dtr in reqTable.Rows)
{
tahun = dtr["p_tahun"].getInteger();
}

// The yearly table always has twelve rows, whatever months the query returns.
jumlahBulan = 12;

// Groups by month number within the requested year, again counting only rows that match a cabang
// unit.
strSQL = "select extract(month from a.created_date) as bulan, ";
strSQL += "coalesce(sum(a.tarif_pes + a.tarif_asuransi), 0) as total from vs_temp_harian a ";
strSQL += ", ";
strSQL += "cabang d ";
strSQL += " where d.kode = a.idunit";
strSQL += " and extract(year from a.created_date) = :v_tahun group by extract(month from a.created_date)";

XData xdata = new XData(DatabaseContext.Connection);
DataTable tempTable = null;
xdata.SQLCommand = strSQL;
xdata.AddParameter("v_tahun", tahun);
xdata.AddParameter("createdby", AppConfig.SystemUserName);

if (xdata.ExecuteSQLQueryToDataTableErrTxt("resTablePaging", ref tempTable, out backMsg, true) > 0)
{
return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, backMsg);
}

DataTable respTable = new DataTable("tahunan");
respTable.Columns.Add("bulan", typeof(int));
respTable.Columns.Add("total", typeof(decimal));

// Months missing from the query result are written with total 0.
for (int idx = 1; idx <= jumlahBulan; idx++)
{
decimal total = 0;
DataRow dtfound = tempTable.getRow("bulan", idx.ToString());
if (dtfound != null)
{
total = dtfound["total"].getDecimal();
}

DataRow dtr = respTable.NewRow();
dtr["bulan"] = idx;
dtr["total"] = total;
respTable.Rows.Add(dtr);
}
dsReturn.Tables.Add(respTable);

respData = JsonConvert.SerializeObject(dsReturn, Formatting.Indented);
String respVal = jsn.EncryptText(respData, true);
return "00" + respVal;
}

/// <summary>
/// Binds every filter value whether or not getSRT added its placeholder. p3 and p6 carry c_kode and
/// c_reff, and p4 and p5 carry d_username and d_password.
/// </summary>
private void addParameters(XData xdata, DateTime tglAwal, DateTime tglAkhir)
{
xdata.AddParameter("p1", tglAwal);
xdata.AddParameter("p2", tglAkhir);
xdata.AddParameter("p3", c_kode);
xdata.AddParameter("p6", c_reff);
xdata.AddParameter("p4", d_username);
xdata.AddParameter("p5", d_password);
xdata.AddParameter("createdby", AppConfig.SystemUserName);
}

/// <summary>
/// The detail counterpart of addParameters. c_kode and c_reff go to p7 and p8 for the range test,
/// and terminal and unit go to p9 and p10.
/// </summary>
private void addDetailParameters(XData xdata, DateTime tglAwal, DateTime tglAkhir)
{
xdata.AddParameter("p1", tglAwal);
xdata.AddParameter("p2", tglAkhir);
xdata.AddParameter("p7", c_kode);
xdata.AddParameter("p8", c_reff);
xdata.AddParameter("p4", d_username);
xdata.AddParameter("p5", d_password);
xdata.AddParameter("p9", c_terminal);
xdata.AddParameter("p10", c_unit);
xdata.AddParameter("createdby", AppConfig.SystemUserName);
}

/// <summary>
/// Rounds up. With a PageSize of 20, 45 rows give 2 pages remainder 5, so 3 pages, while 40 rows
/// give exactly 2. If the requested page is past the end, it resets to the first page. For example,
/// with 3 pages, p_page 3 becomes 0, and 0 rows give 0 pages and p_page 0.
/// </summary>
private long getTotalPages(long reqData_COUNT)
{
long reqData_PAGING;

if ((reqData_COUNT % AppConfig.PageSize) == 0)
{
reqData_PAGING = reqData_COUNT / AppConfig.PageSize;
}
else
{
reqData_PAGING = (reqData_COUNT / AppConfig.PageSize) + 1;
}

totalPages = reqData_PAGING;

if (p_page + 1 > reqData_PAGING)
{
p_page = 0;
}

return reqData_PAGING;
}

private String getLimit()
{
// With a PageSize of 20 and p_page 2 this yields " limit 20 offset 40 ", which is the third page.
return " limit " + AppConfig.PageSize.ToString() + " offset " + (p_page * AppConfig.PageSize).ToString() + " ";
}

/// <summary>
/// Builds a one-row "data" table. no_register carries the request's format string, sum_rows holds
/// the row count, totRows holds the page count, and page holds the clamped page index.
/// </summary>
private DataTable getHeaderTable(String reqFormat, long reqData_COUNT, long reqData_PAGING, decimal total_qty, decimal total_berat, decimal total_asuransi, decimal total_tarifcust)
{
DataTable respTable = new DataTable("data");
respTable.Columns.Add("no_register");
respTable.Columns.Add("sum_rows", typeof(long));
respTable.Columns.Add("page", typeof(int));
respTable.Columns.Add("totRows", typeof(long));
respTable.Columns.Add("total_qty", typeof(decimal));
respTable.Columns.Add("total_berat", typeof(decimal));
respTable.Columns.Add("total_asuransi", typeof(decimal));
respTable.Columns.Add("total_tarifcust", typeof(decimal));

DataRow dtreg = respTable.NewRow();

dtreg["no_register"] = reqFormat;
dtreg["sum_rows"] = reqData_COUNT;
dtreg["page"] = p_page;
dtreg["totRows"] = reqData_PAGING;
dtreg["total_qty"] = total_qty;
dtreg["total_berat"] = total_berat;
dtreg["total_asuransi"] = total_asuransi;
dtreg["total_tarifcust"] = total_tarifcust;

respTable.Rows.Add(dtreg);
return respTable;
}

private String getSRT()
{
String resSRT = string.Empty;

if (reportMode.Equals("POSTED"))
{
resSRT += " a.posting is not null";
}
else if (reportMode.Equals("UNPOSTED"))
{
resSRT += " a.posting is null";
}
else if (reportMode.Equals("ALL"))
{
resSRT += " 1 = 1";
}

// The unit and source filter applies only when both values are non-blank. One value on its own is
// ignored.
if (!c_kode.Trim().Equals(string.Empty) && !c_reff.Trim().Equals(string.Empty))
{
resSRT += " and a.idunit = :p3 and a.sumber = :p6";
}

// Likewise, this applies only when both are non-blank. d_username is matched to a.petugas and
// d_password to a.no_sppu.
if (!d_username.Trim().Equals(string.Empty) && !d_password.Trim().Equals(string.Empty))
{
resSRT += " and a.petugas = :p4 and a.no_sppu = :p5";
}

return resSRT;
}

/// <summary>
/// Every clause begins with "and" because each union branch already ends with a condition.
/// </summary>
private String getSRTDetail()
{
String resSRT = string.Empty;

if (!c_kode.Trim().Equals(string.Empty) && !c_reff.Trim().Equals(string.Empty))
{
resSRT += " and a.sumber between :p7 and :p8";
}

if (!d_username.Trim().Equals(string.Empty) && !d_password.Trim().Equals(string.Empty))
{
resSRT += " and a.petugas = :p4 and a.no_sppu = :p5";
}

if (!c_terminal.Trim().Equals(string.Empty))
{
resSRT += " and a.terminal = :p9";
}

// A blank terminal adds only a space, so rows are not filtered by terminal. The same holds for
// unit below.
if (c_terminal.Trim().Equals(string.Empty))
{
resSRT += " ";
}

if (!c_unit.Trim().Equals(string.Empty))
{
resSRT += " and a.idunit = :p10";
}

if (c_unit.Trim().Equals(string.Empty))
{
resSRT += " ";
}

return resSRT;
}
}
