/*
 * Builds a per-account statement for a date range from an encrypted request. `BuildReport` reads
 * the range, account code and netting flag, and checks the range against the month bounds that
 * `DataAccess.GetMonthRange` returns for the start date. It loads opening-balance rows and then
 * period entry rows into `workTable`. It walks `workTable` through a sorted `DataView`, carrying a
 * running local and foreign balance per account, and copies each row with its balances into
 * `resultTable`, which it returns as encrypted JSON. The date fields are shared state written by
 * `IsPeriodValid` and `SetPeriod`, so those must run before the queries bind them.
 */
using obvimex;
using System;
using System.Data;
using System.Xml;
using Pelvonor.Database;
using Newtonsoft.Json;

internal sealed class PeriodReport
{
    /// <summary>
    /// An empty account code adds no account filter fragment, although the code is still bound as a
    /// parameter.
    /// </summary>
    private string accountCode = string.Empty;
    /// <summary>
    /// Chooses the entries query and whether each row's debit and credit are netted onto one side.
    /// </summary>
    private bool netAmounts = true;
    private DateTime dateTo = DateTime.Now;
    private DateTime dateFrom = DateTime.Now;
    /// <summary>
    /// `openingFrom` through `openingTo` is the window for the opening-balance query; `periodFrom`
    /// through `periodTo` is the window for the entries query.
    /// </summary>
    private DateTime openingFrom;
    private DateTime openingTo;
    private DateTime periodFrom;
    private DateTime periodTo;
    /// <summary>
    /// The month bounds returned by `DataAccess.GetMonthRange`, used for the range check and as the
    /// start of the opening window.
    /// </summary>
    private DateTime monthStart;
    private DateTime monthEnd;
    private int pageIndex;
    /// <summary>
    /// Opening rows and entry rows before balances are applied.
    /// </summary>
    private DataTable workTable;
    /// <summary>
    /// Has the same columns as `workTable` and receives rows in sorted order with running balances
    /// filled in.
    /// </summary>
    private DataTable resultTable;

    public PeriodReport() { }

    /// <summary>
    /// Defines the report schema. `resultTable` is copied from the still-empty `workTable`, so it
    /// gets the same columns and no rows. Calling this again discards any rows loaded earlier.
    /// </summary>
    private void CreateTables()
    {
        this.workTable = null;
        this.workTable = new DataTable(StringTable.att(1043522518));
        this.workTable.Columns.Add(StringTable.att(1043513944));
        this.workTable.Columns.Add(StringTable.att(1043526468));
        this.workTable.Columns.Add(StringTable.att(1043514000), typeof(int));
        this.workTable.Columns.Add(StringTable.att(1043516248));
        this.workTable.Columns.Add(StringTable.att(1043514035), typeof(DateTime));
        this.workTable.Columns.Add(StringTable.att(1043514025));
        this.workTable.Columns.Add(StringTable.att(1043513930));
        this.workTable.Columns.Add(StringTable.att(1043513885), typeof(decimal));
        this.workTable.Columns.Add(StringTable.att(1043522501), typeof(decimal));
        this.workTable.Columns.Add(StringTable.att(1043522544), typeof(decimal));
        this.workTable.Columns.Add(StringTable.att(1043522530), typeof(decimal));
        this.workTable.Columns.Add(StringTable.att(1043513979), typeof(decimal));
        this.workTable.Columns.Add(StringTable.att(1043513959), typeof(decimal));
        this.workTable.Columns.Add(StringTable.att(1043522541), typeof(decimal));
        this.workTable.Columns.Add(StringTable.att(1043516875));
        this.resultTable = this.workTable.Copy();
    }

    /// <summary>
    /// The opening window ends one millisecond before `dateFrom`; for a `dateFrom` at midnight,
    /// that is 23:59:59.999 on the previous day. It starts at the month start returned for
    /// `periodFrom`. This method does not touch `periodTo`.
    /// </summary>
    private void SetPeriod()
    {
        this.periodFrom = this.dateFrom;
        this.openingTo = this.dateFrom;
        this.openingTo = this.openingTo.AddMilliseconds(-1.0);
        DataAccess.GetMonthRange(this.periodFrom, out this.monthStart, out this.monthEnd);
        this.openingFrom = this.monthStart;
    }

    private string GetAccountFilter()
    {
        string filter = string.Empty;

        // The filter fragment is added only for a non-empty account code.
        if (!this.accountCode.Equals(string.Empty))
        {
            filter = filter + StringTable.att(1043522457);
        }

        return filter;
    }

    private string GetOpeningAccountFilter()
    {
        string filter = string.Empty;

        // Same rule as `GetAccountFilter`, but with the fragment for the opening query.
        if (!this.accountCode.Equals(string.Empty))
        {
            filter = filter + StringTable.att(1043522474);
        }

        return filter;
    }

    /// <summary>
    /// Besides checking the range, this sets `periodFrom`, `periodTo`, the opening window and the
    /// month bounds as side effects. `periodTo` is moved to one millisecond before the next day, so
    /// a `dateTo` at midnight covers up to 23:59:59.999 that day.
    /// </summary>
    private bool IsPeriodValid()
    {
        DateTime startDate;
        DateTime endDate;
        bool valid = false;
        startDate = this.dateFrom;
        endDate = this.dateTo;
        this.periodFrom = this.dateFrom;
        this.periodTo = this.dateTo;
        this.SetPeriod();
        this.periodTo = this.periodTo.AddDays(1.0).AddMilliseconds(-1.0);

        // The range is valid only when both dates are on or after `monthStart` and `dateTo` is on
        // or before `monthEnd`. The raw `dateTo` is compared, not the extended `periodTo`.
        if ((this.monthStart <= startDate) && (this.monthStart <= endDate) && (endDate <= this.monthEnd))
        {
            valid = true;
        }
        else
        {
            TextConstants.ConcatWithSeparator(string.Empty, StringTable.att(1043522422));
            valid = false;
        }

        return valid;
    }

    public string BuildReport(string request)
    {
        DataRow resultRow;
        decimal debit;
        decimal credit;
        DataRow newRow;
        XData data;
        string entryType;
        decimal debitFx;
        decimal creditFx;
        string lastAccount;
        string sql;
        string account;
        decimal rate;
        string currency;
        DataTable table;
        decimal balanceFx;
        decimal balance;
        int lineNo;
        string result = string.Empty;
        DataSet dataSet;
        string rateMode;
        string errorText = string.Empty;
        sql = string.Empty;
        string json = string.Empty;
        dataSet = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];

        // If the request table has several rows, the last row's values win.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            this.dateFrom = ValueConverter.ToDateTime(requestRow[StringTable.att(1043522358)]);
            this.dateTo = ValueConverter.ToDateTime(requestRow[StringTable.att(1043522341)]);
            this.accountCode = ValueConverter.ToText(requestRow[StringTable.att(1043513944)]);
            this.netAmounts = ValueConverter.ToBoolean(requestRow[StringTable.att(1043524826)]);
            this.pageIndex = ValueConverter.ToInt(requestRow[StringTable.att(1043515603)]);
        }

        if (!this.IsPeriodValid())
        {
            // An invalid range returns an empty string, with no prefix and no encryption.
            return result;
        }
        
        dataSet.Tables.Clear();
        this.CreateTables();
        // `SetPeriod` already ran inside `IsPeriodValid`. Repeating it leaves `periodTo` alone, so
        // the end-of-day extension made there survives.
        this.SetPeriod();
        // The opening query is built from fixed pieces plus both account filters. Its placeholders
        // must match the four parameters bound below.
        sql = StringTable.att(1043524804) + this.GetOpeningAccountFilter() + StringTable.att(1043524957) + this.GetAccountFilter() + StringTable.att(1043525242);
            
        table = null;
        data = new XData(DatabaseContext.Connection);
        table = null;
        data.SQLCommand = sql;
        data.AddParameter(StringTable.att(1043525526), this.openingFrom);
        data.AddParameter(StringTable.att(1043525504), this.openingTo);
        data.AddParameter(StringTable.att(1043525553), this.periodTo);
        data.AddParameter(StringTable.att(1043526029), this.accountCode);

        // A non-zero result means failure. The error text is joined with
        // `TextConstants.DefaultKey` and returned unencrypted.
        if (data.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043522518), ref table, out errorText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        decimal openingBalance = new decimal();
        decimal openingBalanceFx = new decimal();

        debit = new decimal();
        credit = new decimal();
        debitFx = new decimal();
        creditFx = new decimal();
        rate = new decimal();
        balanceFx = new decimal();
        balance = new decimal();
        lineNo = 0;
        entryType = string.Empty;
        account = string.Empty;
        lastAccount = string.Empty;
        currency = string.Empty;
        string accountCurrency = string.Empty;
        rateMode = string.Empty;

        foreach (DataRow openingRow in table.Rows)
        {
            entryType = ValueConverter.ToText(openingRow[StringTable.att(1043516875)]);
            debit = ValueConverter.ToDecimal(openingRow[StringTable.att(1043522501)]);
            credit = ValueConverter.ToDecimal(openingRow[StringTable.att(1043522544)]);

            // The sign of the opening balance depends on the entry type. With debit 500 and credit
            // 200, one type gives 300 and two other types give -300. Any other type leaves both
            // variables as the previous row set them.
            if (entryType.Equals(StringTable.att(1043517263)))
            {
                openingBalance = debit - credit;
                // The foreign-currency opening balance starts from the same debit and credit
                // amounts as the local one.
                openingBalanceFx = debit - credit;
            }
            else if (entryType.Equals(StringTable.att(1043513754)) || entryType.Equals(StringTable.att(1043513730)))
            {
                openingBalance = credit - debit;
                openingBalanceFx = credit - debit;
            }

            // An opening row gets line number 0, no date, a fixed text in one column, zero
            // movements, and the opening amounts in both balance columns.
            newRow = this.workTable.NewRow();
            newRow[StringTable.att(1043513944)] = ValueConverter.ToText(openingRow[StringTable.att(1043513944)]);
            newRow[StringTable.att(1043526468)] = ValueConverter.ToText(openingRow[StringTable.att(1043526468)]);
            newRow[StringTable.att(1043514000)] = 0;
            newRow[StringTable.att(1043514035)] = DBNull.Value;
            newRow[StringTable.att(1043516875)] = ValueConverter.ToText(openingRow[StringTable.att(1043516875)]);
            newRow[StringTable.att(1043514025)] = StringTable.att(1043525537);
            newRow[StringTable.att(1043513930)] = ValueConverter.ToText(openingRow[StringTable.att(1043513930)]);
            newRow[StringTable.att(1043513885)] = ValueConverter.ToDecimal(openingRow[StringTable.att(1043513885)]);
            newRow[StringTable.att(1043522501)] = 0;
            newRow[StringTable.att(1043522544)] = 0;
            newRow[StringTable.att(1043522530)] = openingBalance;
            newRow[StringTable.att(1043513979)] = 0;
            newRow[StringTable.att(1043513959)] = 0;
            newRow[StringTable.att(1043522541)] = openingBalanceFx;
            this.workTable.Rows.Add(newRow);
        }

        // The two entries queries bind the same three parameters, so both must use the same
        // placeholders.
        if (this.netAmounts.Equals(true))
        {
            sql = StringTable.att(1043525456) + this.GetAccountFilter() + StringTable.att(1043524086);
        }
        else
        {
            sql = StringTable.att(1043524311) + this.GetAccountFilter() + StringTable.att(1043524534);
        }

        // The same `XData` object is reused for the entries query with a new command.
        data.SQLCommand = sql;
        data.AddParameter(StringTable.att(1043524464), this.periodFrom);
        data.AddParameter(StringTable.att(1043525553), this.periodTo);
        data.AddParameter(StringTable.att(1043526029), this.accountCode);
        table = null;

        if (data.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043522518), ref table, out errorText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        lastAccount = string.Empty;

        foreach (DataRow entryRow in table.Rows)
        {
            entryType = ValueConverter.ToText(entryRow[StringTable.att(1043516875)]);
            debit = ValueConverter.ToDecimal(entryRow[StringTable.att(1043522501)]);
            credit = ValueConverter.ToDecimal(entryRow[StringTable.att(1043522544)]);
            debitFx = ValueConverter.ToDecimal(entryRow[StringTable.att(1043513979)]);
            creditFx = ValueConverter.ToDecimal(entryRow[StringTable.att(1043513959)]);
            rate = ValueConverter.ToDecimal(entryRow[StringTable.att(1043513885)]);
            account = ValueConverter.ToText(entryRow[StringTable.att(1043513944)]);
            currency = ValueConverter.ToText(entryRow[StringTable.att(1043513930)]);
            accountCurrency = ValueConverter.ToText(entryRow[StringTable.att(1043524449)]);
            rateMode = ValueConverter.ToText(entryRow[StringTable.att(1043527441)]);

            // Line numbers restart at 1 each time the account changes between consecutive rows, so
            // the numbering assumes the query returns each account's rows together.
            if (!account.Equals(lastAccount))
            {
                lineNo = 0;
                lastAccount = account;
            }

            lineNo++;

            // When an entry's currency differs from its account's currency, only the local debit
            // and credit are converted; the foreign-currency columns stay as read.
            if (!currency.Equals(accountCurrency))
            {
                debit = ConvertAmount(rateMode, rate, debit);
                credit = ConvertAmount(rateMode, rate, credit);
            }

            newRow = this.workTable.NewRow();
            newRow[StringTable.att(1043513944)] = ValueConverter.ToText(entryRow[StringTable.att(1043513944)]);
            newRow[StringTable.att(1043526468)] = ValueConverter.ToText(entryRow[StringTable.att(1043526468)]);
            newRow[StringTable.att(1043514000)] = lineNo;
            newRow[StringTable.att(1043516248)] = ValueConverter.ToText(entryRow[StringTable.att(1043516248)]);
            newRow[StringTable.att(1043514035)] = ValueConverter.ValueOrDefault(entryRow[StringTable.att(1043514035)]);
            newRow[StringTable.att(1043514025)] = ValueConverter.ToText(entryRow[StringTable.att(1043514025)]);
            newRow[StringTable.att(1043513930)] = currency;
            newRow[StringTable.att(1043513885)] = rate;
            newRow[StringTable.att(1043522501)] = debit;
            newRow[StringTable.att(1043522544)] = credit;
            newRow[StringTable.att(1043513979)] = debitFx;
            newRow[StringTable.att(1043513959)] = creditFx;
            newRow[StringTable.att(1043516875)] = ValueConverter.ToText(entryRow[StringTable.att(1043516875)]);
            this.workTable.Rows.Add(newRow);
        }

        // `AllowEdit` lets the loop write balances back into `workTable` rows through `rowView`.
        DataView view = new DataView(this.workTable);
        view.AllowEdit = true;
        view.Sort = StringTable.att(1043524461);
        lastAccount = string.Empty;
        account = string.Empty;

        foreach (DataRowView rowView in view)
        {
            account = ValueConverter.ToText(rowView[StringTable.att(1043513944)]);
            entryType = ValueConverter.ToText(rowView[StringTable.att(1043516875)]);
            debit = ValueConverter.ToDecimal(rowView[StringTable.att(1043522501)]);
            credit = ValueConverter.ToDecimal(rowView[StringTable.att(1043522544)]);
            debitFx = ValueConverter.ToDecimal(rowView[StringTable.att(1043513979)]);
            creditFx = ValueConverter.ToDecimal(rowView[StringTable.att(1043513959)]);
            rate = ValueConverter.ToDecimal(rowView[StringTable.att(1043513885)]);
            account = ValueConverter.ToText(rowView[StringTable.att(1043513944)]);
            currency = ValueConverter.ToText(rowView[StringTable.att(1043513930)]);

            // Netting moves each row's difference onto one side. Debit 300 with credit 120 gives
            // debit 180 and credit 0; debit 50 with credit 80 gives debit 0 and credit 30. Equal
            // amounts give 0 on both sides. Local and foreign amounts are netted separately.
            if (this.netAmounts.Equals(true))
            {
                decimal netFx = Math.Abs(debitFx - creditFx);
                decimal net = Math.Abs(debit - credit);

                if (debitFx > creditFx)
                {
                    debitFx = netFx;
                    creditFx = 0;
                }
                else
                {
                    creditFx = netFx;
                    debitFx = 0;
                }

                if (debit > credit)
                {
                    debit = net;
                    credit = 0;
                }
                else
                {
                    debit = 0;
                    credit = net;
                }
            }

            // When the account changes, the running balances are seeded from that row's balance
            // columns, which only opening rows fill. The view's sort must therefore place each
            // account's opening row first.
            if (!account.Equals(lastAccount))
            {
                lastAccount = account;
                balanceFx = ValueConverter.ToDecimal(rowView[StringTable.att(1043522541)]);
                balance = ValueConverter.ToDecimal(rowView[StringTable.att(1043522530)]);
            }

            // `AccountLookup.bks` receives the entry type, debit, credit and current balance; its
            // result becomes the new running balance, once for foreign amounts and once for local
            // amounts.
            balanceFx = AccountLookup.bks(entryType, debitFx, creditFx, balanceFx);
            balance = AccountLookup.bks(entryType, debit, credit, balance);
            // Balances are written back into `workTable` through the view as well as copied into
            // the result row.
            rowView[StringTable.att(1043522530)] = balance;
            rowView[StringTable.att(1043522541)] = balanceFx;
            resultRow = this.resultTable.NewRow();
            resultRow[StringTable.att(1043513944)] = account;
            resultRow[StringTable.att(1043526468)] = ValueConverter.ToText(rowView[StringTable.att(1043526468)]);
            resultRow[StringTable.att(1043514000)] = ValueConverter.ToInt(rowView[StringTable.att(1043514000)]);
            resultRow[StringTable.att(1043516248)] = ValueConverter.ToText(rowView[StringTable.att(1043516248)]);
            resultRow[StringTable.att(1043514035)] = ValueConverter.ValueOrDefault(rowView[StringTable.att(1043514035)]);
            resultRow[StringTable.att(1043514025)] = ValueConverter.ToText(rowView[StringTable.att(1043514025)]);
            resultRow[StringTable.att(1043513930)] = currency;
            resultRow[StringTable.att(1043513885)] = rate;
            resultRow[StringTable.att(1043522501)] = debit;
            resultRow[StringTable.att(1043522544)] = credit;
            resultRow[StringTable.att(1043522530)] = balance;
            resultRow[StringTable.att(1043513979)] = debitFx;
            resultRow[StringTable.att(1043513959)] = creditFx;
            resultRow[StringTable.att(1043522541)] = balanceFx;
            resultRow[StringTable.att(1043516875)] = entryType;
            this.resultTable.Rows.Add(resultRow);
        }

        // `workTable` is released; `resultTable` stays in its field and is the only table
        // serialized.
        this.workTable = null;
        dataSet.Tables.Add(this.resultTable);
        json = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);
        {
            string encrypted = invoker.EncryptText(json, true);
            result = StringTable.att(1043516894) + encrypted;
            return result;
        }
    }

    /// <summary>
    /// Converts an amount by its rate. The mode matching the first string, or an empty mode,
    /// divides by the rate; the second mode multiplies; any other mode returns 0. `Math.Round` on a
    /// decimal rounds halves to even, so 100 / 3 gives 33.33 and 2.345 gives 2.34. A zero rate in
    /// the dividing mode throws `DivideByZeroException`.
    /// </summary>
    private decimal ConvertAmount(string rateMode, decimal rate, decimal amount)
    {
        decimal converted = 0;
            
        if ((rateMode.Equals(StringTable.att(1043524359))) || (rateMode.Equals(string.Empty)))
        {
            converted = Math.Round((amount / rate), 2);
        }
        else if (rateMode.Equals(StringTable.att(1043524367)))
        {
            converted = Math.Round((amount * rate), 2);
        }

        return converted;
    }
}
