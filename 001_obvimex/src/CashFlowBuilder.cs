/*
 * Builds a cash-flow report from an encrypted JSON request: it reads company, branch, month and
 * year, derives the reporting period and an opening window, then sums an opening query into a
 * starting balance. A second query returns the period's movements, which get a synthetic opening
 * row and a running-balance column, while in/out totals and opening/closing balances go into a
 * one-row totals table. Movements, totals and a company query result go into one DataSet that is
 * serialized to JSON, encrypted and prefixed. Any query that reports failure ends the call with an
 * error string instead.
 */
using obvimex;
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class CashFlowBuilder
{
    /// <summary>
    /// Returns the SQL fragment for the given key only when branch differs from a fixed table
    /// string; when it matches, the branch condition is left out and the query is not narrowed by
    /// branch. Branch must not be null, since Equals is called on it.
    /// </summary>
    private static string Filter(string branch, int fragment)
    {
        string clause = string.Empty;
        if (!branch.Equals(StringTable.Get(1043512229)))
        {
            clause += StringTable.Get(fragment);
        }
        return clause;
    }

    public string BuildCashFlowReport(string request)
    {
        string error = string.Empty;
        DataSet result = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable input = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
        DataAccess access = new DataAccess(DatabaseContext.Connection);

        string company = string.Empty;
        string branch = string.Empty;
        string monthText = string.Empty;
        int requestedMonth = 0;
        int requestedYear = 0;
        // Each row overwrites the previous values, so only the last row counts; an empty table
        // leaves year at zero, and the year-end DateTime constructor below then throws on either
        // path.
        foreach (DataRow row in input.Rows)
        {
            company = ValueConverter.ToText(row[StringTable.Get(1043522239)]);
            branch = ValueConverter.ToText(row[StringTable.Get(1043506210)]);
            monthText = ValueConverter.ToText(row[StringTable.Get(1043502288)]);
            // The month column is read twice: as text for the whole-year check and as a number for
            // single-month periods.
            requestedMonth = ValueConverter.ToInt(row[StringTable.Get(1043502288)]);
            requestedYear = ValueConverter.ToInt(row[StringTable.Get(1043502519)]);
        }

        bool wholeYear = monthText.Equals(StringTable.Get(1043506221));
        int month;
        int year;
        int previousMonth;
        int previousYear;
        DateTime start;
        DateTime end;
        // Whole-year mode: the comparison month is January and the previous period is December of
        // the year before, e.g. 2024 gives 12/2023. If the year matches either of two looked-up
        // year settings, the period starts at that setting's month instead of January, and the
        // first match wins.
        if (wholeYear)
        {
            month = 1;
            year = requestedYear;
            previousYear = year - 1;
            previousMonth = 12;
            if (year == Convert.ToInt16(access.LookupValue(StringTable.Get(1043502022))))
            {
                start = new DateTime(Convert.ToInt16(access.LookupValue(StringTable.Get(1043502022))), Convert.ToInt16(access.LookupValue(StringTable.Get(1043502079))), 1);
            }
            else if (year == Convert.ToInt16(access.LookupValue(StringTable.Get(1043501961))))
            {
                start = new DateTime(Convert.ToInt16(access.LookupValue(StringTable.Get(1043501961))), Convert.ToInt16(access.LookupValue(StringTable.Get(1043501975))), 1);
            }
            else
            {
                start = new DateTime(year, month, 1);
            }
            // December 1 plus one month minus one millisecond gives December 31 23:59:59.999, so
            // the period end covers the whole last day.
            end = new DateTime(year, 12, 1).AddMonths(1).AddMilliseconds(-1d);
        }
        else
        {
            month = requestedMonth;
            year = requestedYear;
            // January wraps to December of the prior year; e.g. 1/2024 gives 12/2023, while 5/2024
            // gives 4/2024.
            if (month == 1)
            {
                previousYear = year - 1;
                previousMonth = 12;
            }
            else
            {
                previousYear = year;
                previousMonth = month - 1;
            }
            start = new DateTime(year, month, 1);
            // The same last-millisecond step: month 2 of 2024 ends at 2024-02-29 23:59:59.999, so
            // leap years need no special case.
            end = new DateTime(year, month, 1).AddMonths(1).AddMilliseconds(-1d);
        }

        // The opening window starts on the first day of a looked-up year and month and ends one
        // second before the period start, e.g. start 2024-03-01 gives openingTo 2024-02-29
        // 23:59:59. Convert.ToInt16 throws if a looked-up value is not a number that fits in
        // Int16.
        DateTime openingFrom = new DateTime(Convert.ToInt16(access.LookupValue(StringTable.Get(1043501961))), Convert.ToInt16(access.LookupValue(StringTable.Get(1043501975))), 1);
        DateTime dayBefore = start.AddDays(-1d);
        DateTime openingTo = new DateTime(dayBefore.Year, dayBefore.Month, dayBefore.Day, 23, 59, 59);
        // When the period year equals the looked-up year, whole-year mode or a period month equal
        // to the looked-up month makes the window start and end at openingFrom. In whole-year mode
        // month is 1, so the second test compares January with the looked-up month.
        if (year == Convert.ToInt16(access.LookupValue(StringTable.Get(1043501961))))
        {
            if (wholeYear)
            {
                openingTo = openingFrom;
            }
            if (month == Convert.ToInt16(access.LookupValue(StringTable.Get(1043501975))))
            {
                openingTo = openingFrom;
            }
        }

        // The opening SQL alternates fixed text with Filter results, so for the matching branch
        // value every branch fragment is dropped at once; fragment keys repeat across several
        // pieces.
        string sql = StringTable.Get(1043506624) + Filter(branch, 1043506251)
            + StringTable.Get(1043506775) + Filter(branch, 1043512145)
            + StringTable.Get(1043505346) + Filter(branch, 1043512163)
            + StringTable.Get(1043505477) + Filter(branch, 1043512079)
            + StringTable.Get(1043506174) + Filter(branch, 1043512079)
            + StringTable.Get(1043508247) + Filter(branch, 1043512163)
            + StringTable.Get(1043508864) + Filter(branch, 1043512145)
            + StringTable.Get(1043508996) + Filter(branch, 1043512163)
            + StringTable.Get(1043507524) + Filter(branch, 1043506393)
            + StringTable.Get(1043507747) + Filter(branch, 1043506410)
            + StringTable.Get(1043485847) + Filter(branch, 1043506357)
            + StringTable.Get(1043486044) + Filter(branch, 1043506357)
            + StringTable.Get(1043486262);
        XData openingQuery = new XData(DatabaseContext.Connection) { SQLCommand = sql };
        // Branch is bound even when Filter dropped every branch condition, so the parameter list
        // is the same in both cases.
        openingQuery.AddParameter(StringTable.Get(1043516620), branch);
        openingQuery.AddParameter(StringTable.Get(1043503529), company);
        openingQuery.AddParameter(StringTable.Get(1043524464), (object)openingFrom);
        openingQuery.AddParameter(StringTable.Get(1043525553), (object)openingTo);
        openingQuery.AddParameter(StringTable.Get(1043486705), (object)previousMonth);
        openingQuery.AddParameter(StringTable.Get(1043486718), (object)previousYear);
        DataTable opening = null;
        // A positive return is treated as failure: the method stops and returns the error text
        // joined to a default key, and nothing is encrypted.
        if (openingQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043486699), ref opening, out error, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }

        decimal balance = 0m;
        // Sums one column over every opening row; no rows leave the balance at zero.
        // openingBalance keeps this value because balance keeps changing below.
        foreach (DataRow row in opening.Rows)
        {
            balance += ValueConverter.ToDecimal(row[StringTable.Get(1043513866)]);
        }
        decimal openingBalance = balance;

        sql = StringTable.Get(1043486617) + Filter(branch, 1043512145)
            + StringTable.Get(1043485124) + Filter(branch, 1043512163)
            + StringTable.Get(1043485304) + Filter(branch, 1043512079)
            + StringTable.Get(1043487900) + Filter(branch, 1043512079)
            + StringTable.Get(1043488037) + Filter(branch, 1043512163)
            + StringTable.Get(1043488577) + Filter(branch, 1043512145)
            + StringTable.Get(1043487220) + Filter(branch, 1043512163)
            + StringTable.Get(1043487292) + Filter(branch, 1043506393)
            + StringTable.Get(1043481786) + Filter(branch, 1043506410)
            + StringTable.Get(1043481905) + Filter(branch, 1043506357)
            + StringTable.Get(1043482596) + Filter(branch, 1043506357)
            + StringTable.Get(1043480651);
        XData movementQuery = new XData(DatabaseContext.Connection) { SQLCommand = sql };
        movementQuery.AddParameter(StringTable.Get(1043503529), company);
        movementQuery.AddParameter(StringTable.Get(1043524464), (object)start);
        movementQuery.AddParameter(StringTable.Get(1043525553), (object)end);
        movementQuery.AddParameter(StringTable.Get(1043516620), branch);
        DataTable movements = null;
        if (movementQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043480599), ref movements, out error, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }

        DataTable totals = new DataTable(StringTable.Get(1043480583));
        totals.Columns.Add(StringTable.Get(1043480628), typeof(decimal));
        totals.Columns.Add(StringTable.Get(1043480618), typeof(decimal));
        totals.Columns.Add(StringTable.Get(1043481049), typeof(decimal));
        totals.Columns.Add(StringTable.Get(1043481033), typeof(decimal));

        // Adds the running-balance column, then inserts a synthetic row at index 0 holding the
        // opening balance, so the loop below visits it before any movement.
        movements.Columns.Add(StringTable.Get(1043522541), typeof(decimal));
        DataRow openingRow = movements.NewRow();
        openingRow[StringTable.Get(1043516248)] = string.Empty;
        openingRow[StringTable.Get(1043527441)] = StringTable.Get(1043498329);
        openingRow[StringTable.Get(1043522541)] = balance;
        movements.Rows.InsertAt(openingRow, 0);

        decimal totalIn = 0m;
        decimal totalOut = 0m;
        // Per row, a positive incoming amount is added to the balance, otherwise the outgoing
        // amount is subtracted; e.g. from 100, a row with in 50 gives 150, then a row with in 0
        // and out 30 gives 120. Both amounts go into the totals whichever one moved the balance,
        // and each row also gets its code mapped by NameMapper.
        foreach (DataRow row in movements.Rows)
        {
            string code = ValueConverter.ToText(row[StringTable.Get(1043527441)]);
            decimal amountIn = ValueConverter.ToDecimal(row[StringTable.Get(1043481080)]);
            decimal amountOut = ValueConverter.ToDecimal(row[StringTable.Get(1043481060)]);
            if (amountIn > decimal.Zero)
            {
                balance += amountIn;
            }
            else
            {
                balance -= amountOut;
            }
            totalIn += amountIn;
            totalOut += amountOut;
            row[StringTable.Get(1043514025)] = NameMapper.MapCodeC(code);
            row[StringTable.Get(1043522541)] = balance;
        }

        // The totals table gets one row: total out, total in, the opening balance and the final
        // running balance as closing balance.
        DataRow totalsRow = totals.NewRow();
        totalsRow[StringTable.Get(1043480628)] = totalOut;
        totalsRow[StringTable.Get(1043480618)] = totalIn;
        totalsRow[StringTable.Get(1043481049)] = openingBalance;
        totalsRow[StringTable.Get(1043481033)] = balance;
        totals.Rows.InsertAt(totalsRow, 0);
        result.Tables.Add(movements);
        result.Tables.Add(totals);

        // Company details are queried by the company parameter and added as the third table, after
        // movements and totals.
        XData companyQuery = new XData(DatabaseContext.Connection);
        companyQuery.SQLCommand = StringTable.Get(1043480983);
        companyQuery.AddParameter(StringTable.Get(1043503529), company);
        DataTable companyTable = null;
        if (companyQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043498967), ref companyTable, out error, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, error);
        }
        result.Tables.Add(companyTable);

        // On success the DataSet is serialized as indented JSON, encrypted and prefixed with a
        // fixed table string.
        string json = JsonConvert.SerializeObject(result, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encrypted;
    }
}
