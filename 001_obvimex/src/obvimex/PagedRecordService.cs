/*
 * Serves encrypted requests. Each public method decrypts its input through a RemoteInvoker built
 * on AppConfig.ServiceUrl, deserializes the JSON into a DataSet and reads values from a named
 * table, where the last row wins. It then queries or changes data through XData or CommandBuilder
 * on DatabaseContext.Connection. Most methods serialize a reply DataSet as indented JSON, encrypt
 * it and return it behind a fixed marker, or return a fixed string when a query returns a positive
 * code; ApplyRecordChange returns a plain message instead. pageIndex lives on the instance, so a
 * paged request with no rows reuses the page from the previous call.
 */
using System;
using System.Data;
using Pelvonor.Database;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
namespace obvimex {
	sealed class PagedRecordService {
		/// <summary>
		/// Total page count computed by the latest paged export on this instance.
		/// </summary>
		private long pageCount;
		/// <summary>
		/// Zero-based page requested. It is set from the request, reset to 0 when it points past
		/// the last page, and kept between calls on the same instance.
		/// </summary>
		private int pageIndex;
        public PagedRecordService()
        {
        }
        /// <summary>
        /// Runs a count query and a page query over the same FROM text and parameters. It returns
        /// an info table (filter, total rows, page index, total pages) followed by the rows of the
        /// requested page.
        /// </summary>
        public string ExportPagedData(string request)
        {
            string filter;
            string dataSql = string.Empty;
            DataTable infoTable;
            long totalRows, totalPages;
            DataRow infoRow;
            string countSql = string.Empty;
            DataTable result;
            DataSet response;
            string fromSql;
            string json = string.Empty;
            totalRows = 0;
            totalPages = 0;
            response = new DataSet(StringTable.Get(1043516645));
            RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
            // The request must hold a table under this name: Tables[name] gives null when it is
            // missing, and the loop below would then throw NullReferenceException.
            DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
            filter = string.Empty;
            // With several rows, only the last row's filter and page index survive. With no rows,
            // filter stays empty and pageIndex keeps its earlier value.
            foreach (DataRow row in requestTable.Rows)
            {
                filter = ValueConverter.ToText(row[StringTable.Get(1043517217)]);
                pageIndex = ValueConverter.ToInt(row[StringTable.Get(1043515603)]);
            }
            fromSql = string.Empty;
            dataSql = StringTable.Get(1043484098);
            countSql = StringTable.Get(1043484367);
            fromSql = StringTable.Get(1043484300);
            // Both statements end with the same fromSql, and both receive the identical set of
            // twelve parameters below.
            dataSql += fromSql;
            countSql += fromSql;
            XData countData = new XData(DatabaseContext.Connection);
            result = null;
            countData.SQLCommand = countSql;
            // All twelve parameters get the same value: the filter with one fixed string on both
            // sides. An empty filter leaves just the two fixed strings.
            countData.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484567), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484545), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484557), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484605), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484591), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484504), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484489), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484534), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043484512), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            countData.AddParameter(StringTable.Get(1043516112), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            // A positive return code ends the call with a fixed string, before anything is
            // encrypted.
            if( countData.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144),ref result,true) >0)
            {return StringTable.Get(1043516722);}
            // When the count query returns no row, totalRows stays 0.
            if( result.Rows.Count > 0 ) {totalRows = Convert.ToInt64(result.Rows[0][StringTable.Get(1043516129)]);}
            // Rounds the page count up. Example with PageSize 20: 45 rows give 45 / 20 + 1 = 3
            // pages, 40 rows give exactly 2, and 0 rows give 0.
            if( totalRows%AppConfig.PageSize ==0)
            {totalPages = totalRows/AppConfig.PageSize;} else {totalPages=(totalRows/AppConfig.PageSize)+1;}
            pageCount = totalPages;
            // A page index past the last page falls back to the first page. Index 5 with 3 pages
            // gives 6 > 3, so the index becomes 0; with 0 pages, any index of 0 or more is reset
            // to 0.
            if( pageIndex+1 > totalPages )
            {pageIndex=0;}
            // The info table reuses the request table's name and goes into the response first,
            // ahead of the page rows.
            infoTable = new DataTable(StringTable.Get(1043516561));
            infoTable.Columns.Add(StringTable.Get(1043516141));
            infoTable.Columns.Add(StringTable.Get(1043516056),typeof(Int64));
            infoTable.Columns.Add(StringTable.Get(1043515603),typeof(Int32));
            infoTable.Columns.Add(StringTable.Get(1043516041),typeof(Int64));
            infoRow = infoTable.NewRow();
            infoRow[StringTable.Get(1043516141)] = filter;
            infoRow[StringTable.Get(1043516056)] = totalRows;
            infoRow[StringTable.Get(1043515603)] = pageIndex;
            infoRow[StringTable.Get(1043516041)] = totalPages;
            infoTable.Rows.Add(infoRow);
            response.Tables.Add(infoTable);
            // Appends a fixed fragment, then the page size and the row offset pageIndex * PageSize
            // as literal numbers; page 2 with PageSize 20 gives an offset of 40. Only these
            // integers are spliced into the text, while the filter travels as parameters.
            dataSql+=StringTable.Get(1043484435);
            dataSql += StringTable.Get(1043525962)+AppConfig.PageSize.ToString()+StringTable.Get(1043516075)+(pageIndex*AppConfig.PageSize).ToString()+StringTable.Get(1043521293);
            XData pageData = new XData(DatabaseContext.Connection);
            result = null;
            pageData.SQLCommand = dataSql;
            // Binds the same twelve parameters again, because the page query uses the same FROM
            // text as the count query.
            pageData.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484567), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484545), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484557), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484605), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484591), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484504), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484489), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484534), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043484512), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            pageData.AddParameter(StringTable.Get(1043516112), StringTable.Get(1043515688) + filter + StringTable.Get(1043515688));
            if( pageData.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931),ref result,true) >0)
            {return StringTable.Get(1043516722);}
            // The page rows become the second table of the response.
            response.Tables.Add(result);
            // The reply is indented JSON, encrypted with the same invoker that decrypted the
            // request and prefixed with a fixed marker.
            json = JsonConvert.SerializeObject(response,Formatting.Indented);
            string encrypted = invoker.EncryptText(json,true);
            return StringTable.Get(1043516894)+encrypted;
        }public string ExportPagedDataAlt(string request)
{
// Repeats ExportPagedData step for step, with the same strings, parameters and paging arithmetic.
// A change to either method has to be carried to the other for their replies to stay the same.
string filter;
string dataSql = string.Empty;
DataTable infoTable;
long totalRows, totalPages;
DataRow infoRow;
string countSql = string.Empty;
DataTable result;
DataSet response;
string fromSql;
string json = string.Empty;
totalRows = 0;
totalPages = 0;
response = new DataSet(StringTable.Get(1043516645));
RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request,true)).Tables[StringTable.Get(1043516561)];
filter = string.Empty;
// The last row wins here as well, and a request with no rows leaves pageIndex at its value from
// the previous call on this instance.
foreach ( DataRow row in requestTable.Rows ) 
{filter = ValueConverter.ToText(row[StringTable.Get(1043517217)]);
pageIndex=ValueConverter.ToInt(row[StringTable.Get(1043515603)]);}
fromSql = string.Empty;
dataSql = StringTable.Get(1043484098);
countSql = StringTable.Get(1043484367);
fromSql = StringTable.Get(1043484300);
dataSql+= fromSql;
countSql+= fromSql;
XData countData = new XData(DatabaseContext.Connection);
result = null;
countData.SQLCommand = countSql;
countData.AddParameter(StringTable.Get(1043481246),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043481226),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484567),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484545),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484557),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484605),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484591),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484504),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484489),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484534),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043484512),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
countData.AddParameter(StringTable.Get(1043516112),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
if( countData.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144),ref result,true) >0)
{return StringTable.Get(1043516722);}
if( result.Rows.Count > 0 ) {totalRows = Convert.ToInt64(result.Rows[0][StringTable.Get(1043516129)]);}
// Same round-up as in ExportPagedData: 21 rows at PageSize 20 give 21 / 20 + 1 = 2 pages.
if( totalRows%AppConfig.PageSize ==0)
{totalPages = totalRows/AppConfig.PageSize;} else {totalPages=(totalRows/AppConfig.PageSize)+1;}
pageCount = totalPages;
// The out-of-range reset happens before the info row is filled, so the reply reports the page
// actually served.
if( pageIndex+1 > totalPages )
{pageIndex=0;}
infoTable = new DataTable(StringTable.Get(1043516561));
infoTable.Columns.Add(StringTable.Get(1043516141));
infoTable.Columns.Add(StringTable.Get(1043516056),typeof(Int64));
infoTable.Columns.Add(StringTable.Get(1043515603),typeof(Int32));
infoTable.Columns.Add(StringTable.Get(1043516041),typeof(Int64));
infoRow = infoTable.NewRow();
infoRow[StringTable.Get(1043516141)] = filter;
infoRow[StringTable.Get(1043516056)] = totalRows;
infoRow[StringTable.Get(1043515603)] = pageIndex;
infoRow[StringTable.Get(1043516041)] = totalPages;
infoTable.Rows.Add(infoRow);
response.Tables.Add(infoTable);
dataSql+=StringTable.Get(1043484435);
// The offset is pageIndex * PageSize: page 0 gives 0, and page 3 with PageSize 25 gives 75.
dataSql+= StringTable.Get(1043525962)+AppConfig.PageSize.ToString()+StringTable.Get(1043516075)+(pageIndex*AppConfig.PageSize).ToString()+StringTable.Get(1043521293);
XData pageData = new XData(DatabaseContext.Connection);
result = null;
pageData.SQLCommand = dataSql;
pageData.AddParameter(StringTable.Get(1043481246),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043481226),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484567),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484545),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484557),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484605),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484591),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484504),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484489),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484534),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043484512),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
pageData.AddParameter(StringTable.Get(1043516112),StringTable.Get(1043515688)+filter+StringTable.Get(1043515688));
if( pageData.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931),ref result,true) >0)
{return StringTable.Get(1043516722);}
response.Tables.Add(result);
json = JsonConvert.SerializeObject(response,Formatting.Indented);
string encrypted = invoker.EncryptText(json,true);
return StringTable.Get(1043516894)+encrypted;}public string ExportRecord(string request)
{
// Reads one code from the request, with the last row winning, and returns the rows of a single
// parameterized query for it as the only table in the reply.
string sql = string.Empty;
string json = string.Empty;
DataSet response = new DataSet(StringTable.Get(1043516645));
RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request,true)).Tables[StringTable.Get(1043516561)];
string code = string.Empty;
foreach ( DataRow row in requestTable.Rows ) 
{code = ValueConverter.ToText(row[StringTable.Get(1043527229)]);}
sql = StringTable.Get(1043484425);
XData data = new XData(DatabaseContext.Connection);
DataTable result = null;
data.SQLCommand = sql;
// The code travels as a parameter, not as part of the SQL text.
data.AddParameter(StringTable.Get(1043498539),code);
if( data.ExecuteSQLQueryToDataTable(StringTable.Get(1043482702),ref result,true) >0)
{return StringTable.Get(1043516722);}
response.Tables.Add(result);
json = JsonConvert.SerializeObject(response,Formatting.Indented);
string encrypted = invoker.EncryptText(json,true);
return StringTable.Get(1043516894)+encrypted;}
public string ApplyRecordChange(string request)
{
DataRow updateRow;
string message = string.Empty;
    new DataSet(StringTable.Get(1043516645));
RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request,true));
DataTable requestTable = requestSet.Tables[StringTable.Get(1043516561)];
// Stays -1 when the request table has no rows; otherwise the last row's value selects the mode.
int action = -1;
foreach ( DataRow row in requestTable.Rows ) 
{action = ValueConverter.ToInt(row[StringTable.Get(1043527120)]);}
DataTable recordTable = requestSet.Tables[StringTable.Get(1043482744)];
// An empty record table stops here with a fixed message, before any access check or database work.
if( recordTable.Rows.Count == 0 )
{
message = StringTable.Get(1043497367);
return message;}
new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
// The generator is keyed by the same string that the insert and the update store in their first
// field.
SequenceNumberGenerator sequence = new SequenceNumberGenerator(DatabaseContext.Connection,StringTable.Get(1043482726));
AccessChecker checker = new AccessChecker();
string denial = string.Empty;
if( action == ValueConverter.AddMode )
{
if( !checker.HasAccess(StringTable.Get(1043482733),AccessChecker.PostingMode.Insert ,out denial) )
{message = StringTable.Get(1043521496)+denial;
return message;}
DataRow insertRow = recordTable.Rows[0];
string code = ValueConverter.ToText(insertRow[StringTable.Get(1043527229)]);
string description = ValueConverter.ToText(insertRow[StringTable.Get(1043527082)]);
// A code equal to this fixed string after trimming is replaced by the next generated number; any
// other code is used as given.
if( code.Trim().Equals(StringTable.Get(1043527165)) )
{
code = sequence.BuildNextNumber();}
XData data = new XData(DatabaseContext.Connection);
// Refuses the insert when the code already exists and names the code in the message. The check
// runs after generation, so a generated code is checked too.
if( data.FoundOnTable(StringTable.Get(1043482652),StringTable.Get(1043527229),code) == 1 )
{
message = StringTable.Get(1043482636)+code+StringTable.Get(1043482665);
return message;}
CommandBuilder builder = new CommandBuilder();
// Most fields are copied as text from the row, some from a differently named column. The rest
// start at 0, as empty, or as a fixed string.
builder.StartNamedBatch(CommandBuilder.CommandKind.Insert,StringTable.Get(1043482652));
builder.AddField(StringTable.Get(1043521749),StringTable.Get(1043482726));
builder.AddField(StringTable.Get(1043483128),code);
builder.AddField(StringTable.Get(1043483109),ValueConverter.ToText(insertRow[StringTable.Get(1043483026)]));
builder.AddField(StringTable.Get(1043483039),ValueConverter.ToText(insertRow[StringTable.Get(1043483018)]));
builder.AddField(StringTable.Get(1043483061),ValueConverter.ToText(insertRow[StringTable.Get(1043483042)]));
builder.AddField(StringTable.Get(1043483055),ValueConverter.ToText(insertRow[StringTable.Get(1043483055)]));
builder.AddField(StringTable.Get(1043482968),ValueConverter.ToText(insertRow[StringTable.Get(1043482968)]));
builder.AddField(StringTable.Get(1043482954),ValueConverter.ToText(insertRow[StringTable.Get(1043482954)]));
builder.AddField(StringTable.Get(1043513930),StringTable.Get(1043502856));
builder.AddField(StringTable.Get(1043482997),0);
builder.AddField(StringTable.Get(1043482986),0);
builder.AddField(StringTable.Get(1043482910),0);
builder.AddField(StringTable.Get(1043482931),ValueConverter.ToText(insertRow[StringTable.Get(1043482931)]));
builder.AddField(StringTable.Get(1043482941),string.Empty);
builder.AddField(StringTable.Get(1043482922),0);
builder.AddField(StringTable.Get(1043483349),ValueConverter.ToText(insertRow[StringTable.Get(1043483349)]));
builder.AddField(StringTable.Get(1043483334),0);
builder.AddField(StringTable.Get(1043483381),0);
builder.AddField(StringTable.Get(1043483366),ValueConverter.ToText(insertRow[StringTable.Get(1043483366)]));
builder.AddField(StringTable.Get(1043483282),ValueConverter.ToText(insertRow[StringTable.Get(1043483282)]));
builder.EndBatch();
string error = string.Empty;
// Execute returning 0 is the success path, which writes the audit entry. Any other result returns
// the prefix followed by the error text.
if( builder.Execute(out error ) == 0 )
{
AuditLogger logger = new AuditLogger();
logger.WriteActionEntry(AuditLogger.ActionKind.Record,code,StringTable.Get(1043483265),AuditLogger.SortOrder.Insert,AccessChecker.CurrentUser,string.Empty,description,AppConfig.SystemUserName,DateTime.Now);
// Returns the code actually stored, joined with a fixed key, so the caller learns a generated
// number.
message = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey,code);}else
{
message = StringTable.Get(1043500245)+error;}}
else
if( action == ValueConverter.EditMode )
{
if( !checker.HasAccess(StringTable.Get(1043482733),AccessChecker.PostingMode.Update ,out denial) )
{message = StringTable.Get(1043521496)+denial;
return message;}
// The update sets the code column to the new code and selects the row by the old one, so a record
// can be renamed. It lists fewer fields than the insert, and the insert's 0 and empty defaults are
// not among them.
updateRow = recordTable.Rows[0];
string updateCode = ValueConverter.ToText(updateRow[StringTable.Get(1043527229)]);
string oldCode = ValueConverter.ToText(updateRow[StringTable.Get(1043483322)]);
string updateDescription = ValueConverter.ToText(updateRow[StringTable.Get(1043527082)]);
CommandBuilder updateBuilder = new CommandBuilder();
updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update,StringTable.Get(1043482652));
updateBuilder.AddField(StringTable.Get(1043521749),StringTable.Get(1043482726));
updateBuilder.AddField(StringTable.Get(1043483128),ValueConverter.ToText(updateRow[StringTable.Get(1043527229)]));
updateBuilder.AddField(StringTable.Get(1043483109),ValueConverter.ToText(updateRow[StringTable.Get(1043483026)]));
updateBuilder.AddField(StringTable.Get(1043483039),ValueConverter.ToText(updateRow[StringTable.Get(1043483018)]));
updateBuilder.AddField(StringTable.Get(1043483061),ValueConverter.ToText(updateRow[StringTable.Get(1043483042)]));
updateBuilder.AddField(StringTable.Get(1043483055),ValueConverter.ToText(updateRow[StringTable.Get(1043483055)]));
updateBuilder.AddField(StringTable.Get(1043482968),ValueConverter.ToText(updateRow[StringTable.Get(1043482968)]));
updateBuilder.AddField(StringTable.Get(1043482954),ValueConverter.ToText(updateRow[StringTable.Get(1043482954)]));
updateBuilder.AddField(StringTable.Get(1043513930),StringTable.Get(1043502856));
updateBuilder.AddField(StringTable.Get(1043482931),ValueConverter.ToText(updateRow[StringTable.Get(1043482931)]));
updateBuilder.AddField(StringTable.Get(1043483349),ValueConverter.ToText(updateRow[StringTable.Get(1043483349)]));
updateBuilder.AddField(StringTable.Get(1043483366),ValueConverter.ToText(updateRow[StringTable.Get(1043483366)]));
updateBuilder.AddField(StringTable.Get(1043483282),ValueConverter.ToText(updateRow[StringTable.Get(1043483282)]));
// The row is matched on the old code, not the new one.
updateBuilder.AddCondition(StringTable.Get(1043483128),StringTable.Get(1043515119),oldCode,string.Empty);
updateBuilder.EndBatch();
string updateError = string.Empty;
if( updateBuilder.Execute(out updateError ) == 0 )
{
AuditLogger updateLogger = new AuditLogger();
// The audit entry records the new code.
updateLogger.WriteActionEntry(AuditLogger.ActionKind.Record,updateCode,StringTable.Get(1043483307),AuditLogger.SortOrder.Update,AccessChecker.CurrentUser,string.Empty,updateDescription,AppConfig.SystemUserName,DateTime.Now);
message = StringTable.Get(1043497784);}else
{
message = StringTable.Get(1043500245)+updateError;}}
return message;}
public string ApplyBatchUpdates(string request)
{
DataTable resultTable;
DataRow errorRow;
string code;
string json = string.Empty;
DataSet response = new DataSet(StringTable.Get(1043516645));
RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request,true));
DataTable recordTable = requestSet.Tables[StringTable.Get(1043527194)];
resultTable = new DataTable(StringTable.Get(1043527177));
resultTable.Columns.Add(StringTable.Get(1043522239));
resultTable.Columns.Add(StringTable.Get(1043527249));
resultTable.Columns.Add(StringTable.Get(1043527210));
string encrypted;
// Each row runs separately, so a failure is recorded and the loop goes on to the next row.
foreach (DataRow row in recordTable.Rows)
{
code = ValueConverter.ToText(row[StringTable.Get(1043527229)]);
string description = ValueConverter.ToText(row[StringTable.Get(1043527082)]);
CommandBuilder builder = new CommandBuilder ();
builder.StartNamedBatch(CommandBuilder.CommandKind.Delete,StringTable.Get(1043482652));
builder.AddCondition(StringTable.Get(1043527229),StringTable.Get(1043515119),code,string.Empty);
builder.EndBatch();
string error = string.Empty;
if( builder.Execute(out error ) == 0 )
{
AuditLogger logger = new AuditLogger();
// Only successful deletes write an audit entry.
logger.WriteActionEntry(AuditLogger.ActionKind.Record,code,StringTable.Get(1043483230),AuditLogger.SortOrder.Delete,AccessChecker.CurrentUser,string.Empty,description,AppConfig.SystemUserName,DateTime.Now);}else
{
errorRow = resultTable.NewRow();
errorRow[StringTable.Get(1043522239)] = code;
errorRow[StringTable.Get(1043527249)] = 1;
errorRow[StringTable.Get(1043527210)] = error; 
resultTable.Rows.Add(errorRow);}}
response.Tables.Add(resultTable);
json = JsonConvert.SerializeObject(response,Formatting.Indented);
encrypted = invoker.EncryptText(json,true);
return StringTable.Get(1043516894)+encrypted;}
public string DeleteRecord(string request)
{
string sql = string.Empty;
string json = string.Empty;
DataSet response = new DataSet(StringTable.Get(1043516645));
RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request,true)).Tables[StringTable.Get(1043516561)];
string key = string.Empty;
foreach ( DataRow row in requestTable.Rows ) 
{key = ValueConverter.ToText(row[StringTable.Get(1043483248)]);}
sql = StringTable.Get(1043483234);
XData data = new XData(DatabaseContext.Connection);
DataTable result = null;
data.SQLCommand = sql;
data.AddParameter(StringTable.Get(1043483537),key);
// A positive return code returns the fixed failure string, unencrypted.
if( data.ExecuteSQLQueryToDataTable(StringTable.Get(1043483522),ref result,true) >0)
{return StringTable.Get(1043516722);}
response.Tables.Add(result);
json = JsonConvert.SerializeObject(response,Formatting.Indented);
string encrypted = invoker.EncryptText(json,true);
return StringTable.Get(1043516894)+encrypted;}
public string DisableRecord(string request)
{
string sql = string.Empty;
string json = string.Empty;
DataSet response = new DataSet(StringTable.Get(1043516645));
RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request,true)).Tables[StringTable.Get(1043516561)];
string key = string.Empty;
foreach ( DataRow row in requestTable.Rows ) 
{key = ValueConverter.ToText(row[StringTable.Get(1043483248)]);}
sql = StringTable.Get(1043483569);
XData data = new XData(DatabaseContext.Connection);
DataTable result = null;
data.SQLCommand = sql;
data.AddParameter(StringTable.Get(1043483537),key);
if( data.ExecuteSQLQueryToDataTable(StringTable.Get(1043483522),ref result,true) >0)
{return StringTable.Get(1043516722);}
response.Tables.Add(result);
json = JsonConvert.SerializeObject(response,Formatting.Indented);
string encrypted = invoker.EncryptText(json,true);
return StringTable.Get(1043516894)+encrypted;}
}
	}
