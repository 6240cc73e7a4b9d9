/*
 * Wraps a database connection for lookups and table queries run through XData, with SQL text taken
 * from StringTable. SaveRows, LookupValue and FindTableByKey bind parameters built from their
 * inputs. GetMonthRange reads a stored month through GetCurrentAndNextMonth and LookupValue on
 * DatabaseContext.Connection, then turns it into a start and an end date.
 */
using System;
using Pelvonor.Database;
using System.Data;
using System.Web;
namespace obvimex
{
    sealed class DataAccess
    {
        private XConnection connection;
        public DataAccess(XConnection dbConnection)
        {
            connection = dbConnection;
        }
        /// <summary>
        /// Builds one placeholder per row from a shared prefix and the row's zero-based index, then
        /// binds each row's column value as text under that same name, so placeholders and
        /// parameters line up by index. Example: three rows give names ending in 0, 1 and 2.
        /// </summary>
        public DataTable SaveRows(DataTable rows)
        {
string sql = string.Empty;
sql = StringTable.Get(1043501551); 
// This extra fragment is added only when at least one row exists.
if( rows.Rows.Count > 0 ) {sql+= StringTable.Get(1043501494);}
string placeholders = string.Empty;
int index = 0;
foreach( DataRow row in rows.Rows )
{
placeholders+= StringTable.Get(1043501486)+index.ToString()+StringTable.Get(1043519771);
index++;}
// Drops the last character, the separator after the final placeholder. The guard matters because
// with zero rows the length is 0, and Substring(0, -1) would throw.
if( index > 0 )
{placeholders = placeholders.Substring(0,placeholders.Length-1);}
sql += placeholders+StringTable.Get(1043519747);
XData data = new XData(connection);
DataTable result = null;
data.SQLCommand = sql;
index=0;
foreach( DataRow row in rows.Rows )
{
data.AddParameter(StringTable.Get(1043501486)+index.ToString(),ValueConverter.ToText(row[StringTable.Get(1043501407)]));
index++;}
if( data.ExecuteSQLQueryToDataTable(StringTable.Get(1043501381),ref result,true) > 0 )
{return result;}
return result; }
        /// <summary>
        /// Returns the column value of the last row read, or the empty string when no row comes
        /// back or the call returns a positive code.
        /// </summary>
        public string LookupValue(string key)
        {
string value = string.Empty;
string sql = StringTable.Get(1043501430);
XData data = new XData(connection);
DataTable result = null;
data.SQLCommand = sql;
data.AddParameter(StringTable.Get(1043516636),key);
if( data.ExecuteSQLQueryToDataTable(StringTable.Get(1043516670),ref result,true) > 0 )
{
return value;}
foreach( DataRow row in result.Rows )
{value = ValueConverter.ToText(row[StringTable.Get(1043501362)]);}
return value;}
/// <summary>
/// Reads the stored month as an integer and gives the one after it, wrapping 12 to 1. The looked-up
/// text must parse as an integer, because an empty lookup makes Convert.ToInt32 throw
/// FormatException.
/// </summary>
public static void GetCurrentAndNextMonth(out int nextMonth, out int currentMonth)
{
DataAccess access = new DataAccess(DatabaseContext.Connection);
int next= 0;
int current = 0;
current = Convert.ToInt32(access.LookupValue(StringTable.Get(1043501346)));
if( current == 12)
{
next= 1;}else{next = current+1;}
nextMonth = next;
currentMonth = current;
}public static void GetMonthRange( DateTime date ,out DateTime startDate,out DateTime endDate)
{
int year,startMonth,month,fromMonth,fromYear,toYear,endMonth;
DateTime end;
DateTime start = System.DateTime.Now;
end = System.DateTime.Now;
startMonth = 0;endMonth = 0;month = date.Month;year = date.Year;fromMonth =0;fromYear = 0;toYear = 0;
// The first out argument is the next month, so startMonth receives the month after the stored one
// and endMonth the stored month itself. Example: stored 6 gives startMonth 7 and endMonth 6, so a
// date in March 2023 takes the third branch and yields 1 July 2022 to the end of June 2023.
GetCurrentAndNextMonth(out startMonth,out endMonth );
if ( month == startMonth || month ==12)
{ fromMonth = startMonth; fromYear = year; toYear = endMonth < startMonth ? year + 1 : year; } 
else if ( month== endMonth ) { fromMonth = startMonth; fromYear =year-1 ; toYear = year; } 
else if ( month < startMonth && month < endMonth ) { fromMonth = startMonth; fromYear = year-1;  toYear = year; } 
else if ( month > startMonth && month <=12 ) { fromMonth = startMonth; fromYear =year;  toYear = year; } 
start = new DateTime(fromYear,fromMonth,1);
end = new DateTime(toYear,endMonth,1);
// Moves end to the last millisecond of endMonth: 1 June 2023 becomes 30 June 2023 23:59:59.999.
end = end.AddMonths(1).AddMilliseconds(-1);
startDate = start;endDate = end;
}public DataTable FindTableByKey(string key)
{
string sql = string.Empty;
sql = StringTable.Get(1043501786);
XData data = new XData(connection);
DataTable result = null;
data.SQLCommand = sql;
data.AddParameter(StringTable.Get(1043501708),key);
// The return code is ignored, and result is returned as the call left it.
data.ExecuteSQLQueryToDataTable(StringTable.Get(1043501731),ref result,true);
return result;}public DataTable FindTableByName(string name)
{
string sql = string.Empty;
// Doubles each single quote in the name, with null treated as empty, before splicing it into the
// SQL text.
sql = StringTable.Get(1043501653)+(name ?? string.Empty).Replace("'", "''")+StringTable.Get(1043519236);
XData data = new XData(connection);
DataTable result = null;
data.SQLCommand = sql;
data.ExecuteSQLQueryToDataTable(StringTable.Get(1043501673),ref result,true);
return result;}}}
