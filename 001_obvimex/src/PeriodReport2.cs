/*
 * Turns an encrypted period request into an encrypted result set. ProcessPeriod decrypts the JSON
 * DataSet, reads a period text, two codes and a level number, then calls ComputePeriodDates to
 * parse the period and fill the date fields. Those dates become parameters of a non-query
 * statement, and a second query then reads a result table. The reply holds that table plus a
 * one-row table with the formatted month bounds, serialized and encrypted. The date fields are
 * instance state, so ComputePeriodDates must run after the request loop has set periodText.
 */
using obvimex;
using System;
using System.Data;

using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class PeriodReport2
{
    private DateTime baseDate;

    /// <summary>
    /// Only ComputePeriodDates sets these. The first three are bound as statement parameters, and
    /// monthStart and monthEnd are returned as formatted text.
    /// </summary>
    private DateTime previousDate, fromDate, toDate, monthStart, monthEnd;

    private string periodText = string.Empty;

    public PeriodReport2()
    {
    }

    public string ProcessPeriod(string request)
    {
        DataTable rangeTable;
        string sql;
        DataSet resultSet;
        DataTable resultTable;
        DataRow rangeRow;
        string errorText = string.Empty;
        sql = string.Empty;
        string json = string.Empty;
        resultSet = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        string firstCode = string.Empty;
        string secondCode = string.Empty;
        int levelNumber = 0;
        new XData(DatabaseContext.Connection);
        resultTable = null;
        // Only the last row's values survive. With no rows the codes stay empty, levelNumber stays
        // 0, and the empty periodText makes DateTime.Parse throw in ComputePeriodDates.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            periodText = ValueConverter.ToText(requestRow[StringTable.att(1043522341)]);
            firstCode = ValueConverter.ToText(requestRow[StringTable.att(1043502192)]);
            secondCode = ValueConverter.ToText(requestRow[StringTable.att(1043513930)]);
            levelNumber = ValueConverter.ToInt(requestRow[StringTable.att(1043502205)]);
        }

        ComputePeriodDates();
        sql = StringTable.att(1043503024);
        XData calculation = new XData(DatabaseContext.Connection);
        resultTable = null;
        calculation.SQLCommand = sql;
        calculation.AddParameter(StringTable.att(1043525526), baseDate);
        calculation.AddParameter(StringTable.att(1043525504), previousDate);
        calculation.AddParameter(StringTable.att(1043502537), fromDate);
        calculation.AddParameter(StringTable.att(1043502580), toDate);
        calculation.AddParameter(StringTable.att(1043502566), firstCode);
        calculation.AddParameter(StringTable.att(1043502482), secondCode);
        calculation.AddParameter(StringTable.att(1043502488), 1);
        calculation.AddParameter(StringTable.att(1043502468), levelNumber);
        // Any positive return ends the method early with the default key, so the query below runs
        // only when the statement returns zero or less.
        if (calculation.ExecuteSQLNonQuery() > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        sql = StringTable.att(1043502499);
        XData query = new XData(DatabaseContext.Connection);
        resultTable = null;
        query.SQLCommand = sql;
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref resultTable, out errorText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        // The reply holds the query table first and the one-row range table second. Both month
        // values are written as text with the same format string.
        resultSet.Tables.Add(resultTable);
        rangeTable = new DataTable(StringTable.att(1043502790));
        rangeTable.Columns.Add(StringTable.att(1043502832), typeof(string));
        rangeTable.Columns.Add(StringTable.att(1043502818), typeof(string));
        {
            rangeRow = rangeTable.NewRow();
            rangeRow[StringTable.att(1043502832)] = monthStart.ToString(StringTable.att(1043502739));
            rangeRow[StringTable.att(1043502818)] = monthEnd.ToString(StringTable.att(1043502739));
            rangeTable.Rows.Add(rangeRow);
            resultSet.Tables.Add(rangeTable);
            json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
            {
                string encrypted = invoker.EncryptText(json, true);
                return StringTable.att(1043516894) + encrypted;
            }
        }
    }

    private void ComputePeriodDates()
    {
        // Both dates come from the same text, so the formatted comparison below matches and
        // fromDate, toDate and previousDate all end as the parsed value. For example, text parsing
        // to the 15th leaves previousDate on the 15th.
        fromDate = DateTime.Parse(periodText);
        toDate = DateTime.Parse(periodText);
        previousDate = toDate.AddDays(-1);
        if (fromDate.ToString(StringTable.att(1043502977)).Equals(toDate.ToString(StringTable.att(1043502977))))
        {
            fromDate = toDate;
            previousDate = toDate;
        }

        // baseDate takes the monthStart value that GetMonthRange fills from fromDate, and it is
        // bound as the first statement parameter.
        DataAccess.GetMonthRange(fromDate, out monthStart, out monthEnd);
        baseDate = monthStart;
    }
}
