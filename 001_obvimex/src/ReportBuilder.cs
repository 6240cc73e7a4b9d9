/*
 * Produces encrypted JSON reports for a day, a month, one month's summary or a whole year. Each
 * public method decrypts and parses a request, sets the shared date fields through SetDailyPeriod
 * or SetMonthPeriod, runs a command built by CreatePeriodCommand, then reads a fixed query whose
 * rows go straight into the result or are folded by AddSummaryRows into summaryTable.
 * CompleteResult appends the range held in rangeStart and rangeEnd, then serializes, encrypts and
 * prefixes the output. The date fields, month, year and tables are instance state overwritten by
 * every call, and CompleteResult reads whatever the last period setter left there.
 */
using obvimex;
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class ReportBuilder
{
    /// <summary>
    /// Set only by SetDailyPeriod and SetMonthPeriod; the import methods pass them to
    /// CreatePeriodCommand and CompleteResult formats the range pair.
    /// </summary>
    private DateTime balanceStart;
    private DateTime openingEnd;
    private DateTime periodStart;
    private DateTime periodEnd;
    private DateTime rangeStart;
    private DateTime rangeEnd;
    private int month;
    private int year;
    /// <summary>
    /// summaryTable is rebuilt by CreateTables at the start of each summary call, so rows from an
    /// earlier call do not carry over.
    /// </summary>
    private DataTable summaryTable;
    private DataTable detailTable;
    /// <summary>
    /// Text of the day to report, taken from the request in daily mode and parsed by
    /// SetDailyPeriod.
    /// </summary>
    private string reportDate = string.Empty;

    /// <summary>
    /// Replaces both tables with empty ones; summaryTable gets label, decimal amount and month
    /// columns, which AddSummaryRow fills by name.
    /// </summary>
    private void CreateTables()
    {
        summaryTable = new DataTable(StringTable.Get(1043524407));
        summaryTable.Columns.Add(StringTable.Get(1043513944));
        summaryTable.Columns.Add(StringTable.Get(1043524388), typeof(decimal));
        summaryTable.Columns.Add(StringTable.Get(1043502288));

        detailTable = new DataTable(StringTable.Get(1043502300));
        detailTable.Columns.Add(StringTable.Get(1043502325));
        detailTable.Columns.Add(StringTable.Get(1043502312), typeof(decimal));
        detailTable.Columns.Add(StringTable.Get(1043502210));
        detailTable.Columns.Add(StringTable.Get(1043502258), typeof(decimal));
        detailTable.Columns.Add(StringTable.Get(1043502241));
        detailTable.Columns.Add(StringTable.Get(1043502166), typeof(decimal));
        detailTable.Columns.Add(StringTable.Get(1043502288));
    }

    public string ImportMonthlyData(string request)
    {
        string error = string.Empty;
        DataSet result = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable input = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
        string code = string.Empty;
        string branch = string.Empty;
        int accountId = 0;
        string mode = string.Empty;
        XData command;

        // Mode is read first, from the last row, to choose between the daily and monthly paths; an
        // empty input leaves mode empty.
        foreach (DataRow row in input.Rows)
        {
            mode = ValueConverter.ToText(row[StringTable.Get(1043514045)]);
        }

        if (mode.Equals(StringTable.Get(1043502154)))
        {
            foreach (DataRow row in input.Rows)
            {
                reportDate = ValueConverter.ToText(row[StringTable.Get(1043522341)]);
                code = ValueConverter.ToText(row[StringTable.Get(1043502192)]);
                branch = ValueConverter.ToText(row[StringTable.Get(1043513930)]);
                accountId = ValueConverter.ToInt(row[StringTable.Get(1043502205)]);
            }
            SetDailyPeriod();
            // In daily mode the balance start, opening end and period start are all balanceStart,
            // the start of the range computed for the report date, and only the end is the parsed
            // date itself.
            command = CreatePeriodCommand(balanceStart, balanceStart, balanceStart, periodEnd, code, branch, accountId);
        }
        else
        {
            foreach (DataRow row in input.Rows)
            {
                month = ValueConverter.ToInt(row[StringTable.Get(1043502288)]);
                year = ValueConverter.ToInt(row[StringTable.Get(1043502519)]);
                code = ValueConverter.ToText(row[StringTable.Get(1043502192)]);
                branch = ValueConverter.ToText(row[StringTable.Get(1043513930)]);
                accountId = ValueConverter.ToInt(row[StringTable.Get(1043502205)]);
            }
            SetMonthPeriod(month);
            // In monthly mode the four dates come from SetMonthPeriod: the range start, the last
            // millisecond before the month, the month's first day and its last millisecond.
            command = CreatePeriodCommand(balanceStart, openingEnd, periodStart, periodEnd, code, branch, accountId);
        }

        // The command runs before the read query; a positive return stops the call with the error
        // text, otherwise the query's rows go into the result as one table.
        if (command.ExecuteSQLNonQuery() > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }

        XData query = new XData(DatabaseContext.Connection);
        query.SQLCommand = StringTable.Get(1043502499);
        DataTable data = null;
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref data, out error, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }
        result.Tables.Add(data);

        return CompleteResult(result, invoker);
    }

    public string ImportYearlyData(string request)
    {
        string error = string.Empty;
        DataSet result = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable input = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
        string code = string.Empty;
        string branch = string.Empty;
        int accountId = 0;

        CreateTables();
        foreach (DataRow row in input.Rows)
        {
            year = ValueConverter.ToInt(row[StringTable.Get(1043502519)]);
            code = ValueConverter.ToText(row[StringTable.Get(1043502192)]);
            branch = ValueConverter.ToText(row[StringTable.Get(1043513930)]);
            accountId = ValueConverter.ToInt(row[StringTable.Get(1043502205)]);
        }

        // Each month rewrites the shared date fields, runs the command and folds the query result
        // into three summary rows, so a full year adds 36 rows; the first failure stops the loop
        // and discards what was built. When CompleteResult runs, the range fields hold December's
        // values.
        for (int monthNumber = 1; monthNumber <= 12; monthNumber++)
        {
            SetMonthPeriod(monthNumber);
            XData command = CreatePeriodCommand(balanceStart, openingEnd, periodStart, periodEnd, code, branch, accountId);
            if (command.ExecuteSQLNonQuery() > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
            }

            XData query = new XData(DatabaseContext.Connection);
            query.SQLCommand = StringTable.Get(1043502722);
            DataTable data = null;
            if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref data, out error, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
            }
            AddSummaryRows(data, monthNumber);
        }
        result.Tables.Add(summaryTable);

        return CompleteResult(result, invoker);
    }

    public string ImportSingleMonth(string request)
    {
        string error = string.Empty;
        DataSet result = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable input = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
        string code = string.Empty;
        string branch = string.Empty;
        int accountId = 0;

        CreateTables();
        foreach (DataRow row in input.Rows)
        {
            month = ValueConverter.ToInt(row[StringTable.Get(1043502288)]);
            year = ValueConverter.ToInt(row[StringTable.Get(1043502519)]);
            code = ValueConverter.ToText(row[StringTable.Get(1043502192)]);
            branch = ValueConverter.ToText(row[StringTable.Get(1043513930)]);
            accountId = ValueConverter.ToInt(row[StringTable.Get(1043502205)]);
        }

        // Same steps as one pass of the yearly loop, using the requested month; a month outside 1
        // to 12 makes SetMonthPeriod throw.
        SetMonthPeriod(month);
        XData command = CreatePeriodCommand(balanceStart, openingEnd, periodStart, periodEnd, code, branch, accountId);
        if (command.ExecuteSQLNonQuery() > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }

        XData query = new XData(DatabaseContext.Connection);
        query.SQLCommand = StringTable.Get(1043502722);
        DataTable data = null;
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref data, out error, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }
        AddSummaryRows(data, month);
        result.Tables.Add(summaryTable);

        return CompleteResult(result, invoker);
    }

    /// <summary>
    /// Builds, without running, a command from fixed SQL text with eight named parameters: the four
    /// dates, code, branch, the constant 1 and the account id; callers execute it.
    /// </summary>
    private static XData CreatePeriodCommand(DateTime balanceFrom, DateTime openingTo, DateTime from, DateTime to, string code, string branch, int accountId)
    {
        XData command = new XData(DatabaseContext.Connection);
        command.SQLCommand = StringTable.Get(1043502185);
        command.AddParameter(StringTable.Get(1043525526), (object)balanceFrom);
        command.AddParameter(StringTable.Get(1043525504), (object)openingTo);
        command.AddParameter(StringTable.Get(1043502537), (object)from);
        command.AddParameter(StringTable.Get(1043502580), (object)to);
        command.AddParameter(StringTable.Get(1043502566), code);
        command.AddParameter(StringTable.Get(1043502482), branch);
        command.AddParameter(StringTable.Get(1043502488), (object)1);
        command.AddParameter(StringTable.Get(1043502468), (object)accountId);
        return command;
    }

    /// <summary>
    /// Folds query rows into three buckets by type: two type values feed the first, two the second
    /// and one the third, and other types are ignored. A label is set only when a matching row is
    /// seen, so a month with none still gets a row with an empty label and zero total.
    /// </summary>
    private void AddSummaryRows(DataTable data, int monthNumber)
    {
        string firstLabel = string.Empty;
        string secondLabel = string.Empty;
        string thirdLabel = string.Empty;
        decimal firstTotal = 0m;
        decimal secondTotal = 0m;
        decimal thirdTotal = 0m;

        foreach (DataRow row in data.Rows)
        {
            string type = ValueConverter.ToText(row[StringTable.Get(1043513944)]);
            decimal amount = ValueConverter.ToDecimal(row[StringTable.Get(1043524388)]);
            if (type.Equals(StringTable.Get(1043502646)) || type.Equals(StringTable.Get(1043502625)))
            {
                firstLabel = StringTable.Get(1043502636);
                firstTotal += amount;
            }
            if (type.Equals(StringTable.Get(1043503043)) || type.Equals(StringTable.Get(1043503054)))
            {
                secondLabel = StringTable.Get(1043503097);
                secondTotal += amount;
            }
            if (type.Equals(StringTable.Get(1043503077)))
            {
                thirdLabel = StringTable.Get(1043502992);
                thirdTotal += amount;
            }
        }

        AddSummaryRow(monthNumber, firstLabel, firstTotal);
        AddSummaryRow(monthNumber, secondLabel, secondTotal);
        AddSummaryRow(monthNumber, thirdLabel, thirdTotal);
    }

    /// <summary>
    /// The month cell holds the label NameMapper gives for the month number, not the number itself.
    /// </summary>
    private void AddSummaryRow(int monthNumber, string label, decimal total)
    {
        DataRow row = summaryTable.NewRow();
        row[StringTable.Get(1043502288)] = NameMapper.IndexToLabel(monthNumber);
        row[StringTable.Get(1043513944)] = label;
        row[StringTable.Get(1043524388)] = total;
        summaryTable.Rows.Add(row);
    }

    /// <summary>
    /// Adds a one-row table with rangeStart and rangeEnd formatted as text, so a period setter must
    /// run first; then the DataSet is serialized, encrypted and prefixed.
    /// </summary>
    private string CompleteResult(DataSet result, RemoteInvoker invoker)
    {
        DataTable period = new DataTable(StringTable.Get(1043502790));
        period.Columns.Add(StringTable.Get(1043502832), typeof(string));
        period.Columns.Add(StringTable.Get(1043502818), typeof(string));
        DataRow row = period.NewRow();
        row[StringTable.Get(1043502832)] = rangeStart.ToString(StringTable.Get(1043502739));
        row[StringTable.Get(1043502818)] = rangeEnd.ToString(StringTable.Get(1043502739));
        period.Rows.Add(row);
        result.Tables.Add(period);

        string json = JsonConvert.SerializeObject(result, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encrypted;
    }

    /// <summary>
    /// Both period ends come from the same report date text, and DateTime.Parse throws on text it
    /// cannot read. When the two dates format the same, period start and opening end take the end
    /// date, replacing the day-before value.
    /// </summary>
    private void SetDailyPeriod()
    {
        periodStart = DateTime.Parse(reportDate);
        periodEnd = DateTime.Parse(reportDate);
        openingEnd = periodEnd.AddDays(-1d);
        if (periodStart.ToString(StringTable.Get(1043502977)).Equals(periodEnd.ToString(StringTable.Get(1043502977))))
        {
            periodStart = periodEnd;
            openingEnd = periodEnd;
        }
        DataAccess.GetMonthRange(periodStart, out rangeStart, out rangeEnd);
        balanceStart = rangeStart;
    }

    /// <summary>
    /// Example: year 2024, month 2 gives a period from 2024-02-01 to 2024-02-29 23:59:59.999 and an
    /// opening end of 2024-01-31 23:59:59.999. Reads the year field, so year must be set first;
    /// balanceStart copies the range start from DataAccess.GetMonthRange.
    /// </summary>
    private void SetMonthPeriod(int monthNumber)
    {
        periodStart = new DateTime(year, monthNumber, 1);
        periodEnd = periodStart.AddMonths(1).AddMilliseconds(-1d);
        openingEnd = periodStart.AddMilliseconds(-1d);
        DataAccess.GetMonthRange(periodStart, out rangeStart, out rangeEnd);
        balanceStart = rangeStart;
    }
}
