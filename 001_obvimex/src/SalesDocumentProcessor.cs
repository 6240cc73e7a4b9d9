/*
 * Answers a remote client's requests about sales documents. Each public entry point decrypts its
 * payload into a DataSet, reads or writes the database, and returns JSON that is encrypted and
 * prefixed with a status marker. A failed query instead returns a plain error string.
 * LoadPagedResults and LoadDetailedReport only read. PostImportedOrders validates a header and its
 * lines, then queues header, line, repository and journal commands into one CommandBuilder and
 * executes them once at the end. SettleOpenItems deletes documents that have no open amount, using
 * ReverseLines to queue the undoing records. The charge fields, taxTotal and lineIndex are shared
 * state between the posting helpers, so their call order inside PostImportedOrders matters.
 */
using obvimex;
using System;
using System.Data;

using Pelvonor.Database;

using Newtonsoft.Json;

using obvimex.Utils;

internal sealed partial class SalesDocumentProcessor
{
    /// <summary>
    /// Holds the page total computed by the most recent LoadPagedResults call. It equals the pages
    /// value written into the reply's info table.
    /// </summary>
    private long pageCount;
    /// <summary>
    /// Zero-based page requested by the client. Because it is a field rather than a local, a
    /// request table with no rows leaves the value from the previous call in place.
    /// LoadPagedResults resets it to 0 when it points past the last page.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Four charge slots share a numeric suffix: amount, mode, basis, rate and key.
    /// CalculateCharges fills the amounts first and UpdateChargeTotals may overwrite them. Only
    /// slot 1 goes into the header insert or update and onto journal lines. UpdateChargeTotals
    /// writes all four slots to a separate table.
    /// </summary>
    private decimal chargeAmount1;
    private decimal chargeAmount2;
    private decimal chargeAmount3;
    private decimal chargeAmount4;
    /// <summary>
    /// Running journal line counter passed by ref to every JournalEntryWriter line write.
    /// PostTaxLines, PostChargeLines and the header sequence in PostImportedOrders each increment
    /// it before writing. It is set back to 0 after the last line so the next post numbers from 1
    /// again.
    /// </summary>
    private int lineIndex;
    /// <summary>
    /// Mode codes tested in this class: 0 leaves the amount untouched, 1 accumulates per line, 2
    /// takes a flat value from the header base, 3 sums a scaled rate per line, and 5 is settled
    /// later by UpdateChargeTotals after tax is known. Any nonzero mode first zeroes the amount in
    /// CalculateCharges.
    /// </summary>
    private int chargeMode1;
    private int chargeMode2;
    private int chargeMode3;
    private int chargeMode4;
    /// <summary>
    /// Basis 1 means the rate is a percentage of a base amount. In per-line mode, basis 2 adds the
    /// rate once per line and any other basis adds nothing. In flat mode (2) and mode 5, every
    /// basis other than 1 copies the rate as a fixed amount.
    /// </summary>
    private int chargeBasis1;
    private int chargeBasis2;
    private int chargeBasis3;
    private int chargeBasis4;
    /// <summary>
    /// Rates are filled through ref parameters by JsonQueryService.AccumulateTotals before each
    /// charge calculation. With basis 1 they are read as percentages, so 5 means 5/100 of the base.
    /// </summary>
    private decimal chargeRate1;
    private decimal chargeRate2;
    private decimal chargeRate3;
    private decimal chargeRate4;
    /// <summary>
    /// Reset at the start of PostImportedOrders and increased by PostChargeLines for one charge
    /// type. UpdateChargeTotals then subtracts it from its base. For that reason PostChargeLines
    /// has to run before UpdateChargeTotals inside the same post.
    /// </summary>
    private decimal taxTotal;
    /// <summary>
    /// Set to PricingMode.Standard at the start of each LoadPagedResults call.
    /// </summary>
    private PricingMode pricingMode;
    /// <summary>
    /// Keys handed to AccumulateTotals to select which charge settings fill the rate, mode and
    /// basis slots. They start as empty strings.
    /// </summary>
    private string chargeKey1 = string.Empty;
    private string chargeKey2 = string.Empty;
    private string chargeKey3 = string.Empty;
    private string chargeKey4 = string.Empty;

    /// <summary>
    /// Table name and two column names that are joined into the paging query text. The client's
    /// search text reaches the query only through parameters, never through this concatenation.
    /// </summary>
    private string sourceTable = StringTable.Get(1043482726);
    private string searchColumn1 = StringTable.Get(1043553565);
    private string searchColumn2 = StringTable.Get(1043553547);
    
    /// <summary>
    /// Holds no setup. Every public method creates its own XData, RemoteInvoker and other helpers
    /// per call, so only the charge fields, taxTotal, pageIndex and lineIndex carry over between
    /// calls.
    /// </summary>
    public SalesDocumentProcessor()
    {
    }

    /// <summary>
    /// Returns one page of matching rows plus an info table, as an encrypted JSON reply. It first
    /// runs a count query to size the pages and clamps the requested page into range. It then runs
    /// the data query with an offset of pageIndex times AppConfig.PageSize. Either query failing
    /// returns the error text with TextConstants.DefaultKey instead of encrypted data.
    /// </summary>
    public string LoadPagedResults(string payload)
    {
        string dataQuery, countQuery, filterQuery;
        DataTable infoTable;
        long totalCount, pages;
        DataRow infoRow;
        DataTable resultTable;
        DataSet dataSet;
        string errorMessage = string.Empty;
        string json = string.Empty;
        totalCount = 0L;
        pages = 0L;
        // Reply container. The info table is added first and the result rows second, so a client
        // reading tables by position sees that order.
        dataSet = new DataSet(StringTable.Get(1043516645));

        // This same instance decrypts the request and later encrypts the reply, so both directions
        // use one service address.
        RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);

        // The payload is decrypted, parsed by Json.NET as a DataSet, and the request table is
        // picked by name. The same table name is reused later for the info table sent back.
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true)).Tables[StringTable.Get(1043516561)];
        string searchText = string.Empty;
        this.pricingMode = PricingMode.Standard;
        // When the request table holds several rows, the last one wins for both search text and
        // page index. When it holds none, searchText stays empty and pageIndex keeps its earlier
        // value.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            searchText = ValueConverter.ToText(requestRow[StringTable.Get(1043517217)]);
            this.pageIndex = ValueConverter.ToInt(requestRow[StringTable.Get(1043515603)]);
        }
        filterQuery = string.Empty;
        // The data and count queries start from different prefixes over the same table. Both
        // receive the identical filterQuery below, so the count always describes the same row set
        // that is paged.
        dataQuery = StringTable.Get(1043553594) + this.sourceTable + StringTable.Get(1043553873);
        countQuery = StringTable.Get(1043553886) + this.sourceTable + StringTable.Get(1043553873);
        filterQuery = StringTable.Get(1043554248) + this.searchColumn1 + StringTable.Get(1043554286) + this.searchColumn2 + StringTable.Get(1043554203);
        filterQuery += StringTable.Get(1043554176);
        filterQuery += StringTable.Get(1043554102);
        dataQuery += filterQuery;
        countQuery += filterQuery;

        Pelvonor.Database.XData xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);

        resultTable = null;
        xdata.SQLCommand = countQuery;
        // Four named parameters get the same value: the search text wrapped on both sides by one
        // fixed string. The fifth parameter is the configured system user name. Identical
        // parameters are added again for the data query, because that one runs on a fresh XData
        // instance.
        xdata.AddParameter(StringTable.Get(1043529131), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata.AddParameter(StringTable.Get(1043479835), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata.AddParameter(StringTable.Get(1043580419), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);

        // A positive return from ExecuteSQLQueryToDataTableErrTxt is treated as failure. The
        // method then stops and returns the error message unencrypted, joined to
        // TextConstants.DefaultKey.
        if (xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref resultTable, out errorMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorMessage);
        }
        // A count query that returns no rows leaves totalCount at 0. That gives zero pages and
        // forces pageIndex back to 0 below.
        if (resultTable.Rows.Count > 0)
        {
            totalCount = Convert.ToInt64(resultTable.Rows[0][StringTable.Get(1043516129)]);
        }
        
        // Ceiling division by the configured page size. With PageSize 20: 45 rows gives 45/20=2
        // with remainder 5, so 3 pages; 40 rows gives exactly 2; 0 rows gives 0. A PageSize of
        // zero would throw DivideByZeroException on the modulo.
        if (totalCount % AppConfig.PageSize == 0L)
        {
            pages = totalCount / AppConfig.PageSize;
        }
        else
        {
            pages = totalCount / AppConfig.PageSize + 1L;
        }
        this.pageCount = pages;
        // Pulls an out-of-range page back to the first page. With 3 pages, an index of 3 fails
        // because 3+1>3 and becomes 0, while an index of 2 is kept. With 0 pages every index
        // becomes 0, including negative ones after a zero-row count.
        if (this.pageIndex + 1 > pages)
        {
            this.pageIndex = 0;
        }
        
        // Info table echoed to the client. It holds the search text, the total count, the page
        // index after clamping and the page count. The client can therefore see when its requested
        // page was replaced by page 0.
        infoTable = new DataTable(StringTable.Get(1043516561));
        infoTable.Columns.Add(StringTable.Get(1043516141));
        infoTable.Columns.Add(StringTable.Get(1043516056), typeof(long));
        infoTable.Columns.Add(StringTable.Get(1043515603), typeof(int));
        infoTable.Columns.Add(StringTable.Get(1043516041), typeof(long));
        infoRow = infoTable.NewRow();
        infoRow[StringTable.Get(1043516141)] = searchText;
        infoRow[StringTable.Get(1043516056)] = totalCount;
        infoRow[StringTable.Get(1043515603)] = this.pageIndex;
        infoRow[StringTable.Get(1043516041)] = pages;
        infoTable.Rows.Add(infoRow);
        dataSet.Tables.Add(infoTable);

        // Appends a fixed suffix, then a paging clause built from PageSize and the row offset. For
        // example, pageIndex 2 with PageSize 20 gives an offset of 40. Both numbers are ints
        // formatted into the text, not parameters.
        dataQuery += StringTable.Get(1043552452);
        dataQuery = string.Concat(new string[]
        {
            dataQuery, 
            StringTable.Get(1043525962), 
            AppConfig.PageSize.ToString(), 
            StringTable.Get(1043516075), 
            (this.pageIndex * AppConfig.PageSize).ToString(),
            StringTable.Get(1043521293)
        });

        Pelvonor.Database.XData xdata2 = new Pelvonor.Database.XData(DatabaseContext.Connection);

        // resultTable is cleared so the row query fills a new table. The count table was only read
        // for its first row.
        resultTable = null;
        xdata2.SQLCommand = dataQuery;
        xdata2.AddParameter(StringTable.Get(1043529131), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata2.AddParameter(StringTable.Get(1043479835), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata2.AddParameter(StringTable.Get(1043580419), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata2.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        xdata2.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
        if (xdata2.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref resultTable, out errorMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorMessage);
        }
        // Only reached when both queries succeed, so a reply never holds an info table without its
        // rows.
        dataSet.Tables.Add(resultTable);
        // The whole DataSet is serialized as indented JSON, encrypted with the same RemoteInvoker,
        // and prefixed with a fixed marker that distinguishes success from the error strings
        // above.
        json = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);
        string encoded = remoteInvoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encoded;
    }

    /// <summary>
    /// Returns one document as three tables in a fixed order: header rows, line rows and rows
    /// looked up by the header's currency. The queries run in sequence because the third needs the
    /// currency read from the first, and the second's source depends on the request's status. Any
    /// query failure returns an error string immediately, and tables already gathered are dropped.
    /// </summary>
    public string LoadDetailedReport(string payload)
    {
        DataTable resultTable;
        string query;
        DataSet dataSet;
        string errorMessage = string.Empty;
        query = string.Empty;
        string documentNo;
        string json = string.Empty;
        dataSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true)).Tables[StringTable.Get(1043516561)];
        documentNo = string.Empty;
        string status = string.Empty;
        // Reads the document number and status from the request. The last row wins when there are
        // several. With no rows, both stay empty strings and the queries run with empty
        // parameters.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            documentNo = ValueConverter.ToText(requestRow[StringTable.Get(1043516248)]);
            status = ValueConverter.ToText(requestRow[StringTable.Get(1043504206)]);
        }
        query = StringTable.Get(1043552403);
        Pelvonor.Database.XData xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);
        resultTable = null;
        xdata.SQLCommand = query;
        xdata.AddParameter(StringTable.Get(1043515707), documentNo);
        if (xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043552709), ref resultTable, out errorMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorMessage);
        }
        string currency = string.Empty;
        // Takes the currency value from the last header row. With no header rows it stays empty,
        // and the third query still runs with an empty parameter.
        foreach (DataRow resultRow in resultTable.Rows)
        {
            currency = ValueConverter.ToText(resultRow[StringTable.Get(1043521571)]);
        }
        dataSet.Tables.Add(resultTable);
        // Clearing the local does not affect the table just added. The DataSet keeps its own
        // reference, and the next query fills a new table.
        resultTable = null;
        // An ordinal, case-sensitive comparison of the request status against one fixed value. It
        // picks which of two strings is inserted between the fixed parts of the line query, so one
        // code path serves both line sources.
        string lineSource = status.Equals(StringTable.Get(1043513850)) ? StringTable.Get(1043488881) : StringTable.Get(1043521293);
        query = StringTable.Get(1043552756) + lineSource + StringTable.Get(1043552697);
        Pelvonor.Database.XData xdata2 = new Pelvonor.Database.XData(DatabaseContext.Connection);
        resultTable = null;
        xdata2.SQLCommand = query;
        xdata2.AddParameter(StringTable.Get(1043515707), documentNo);
        if (xdata2.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043552914), ref resultTable, out errorMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorMessage);
        }
        dataSet.Tables.Add(resultTable);
        query = StringTable.Get(1043577931);
        Pelvonor.Database.XData xdata3 = new Pelvonor.Database.XData(DatabaseContext.Connection);
        resultTable = null;
        xdata3.SQLCommand = query;
        xdata3.AddParameter(StringTable.Get(1043483537), currency);
        if (xdata3.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043482652), ref resultTable, out errorMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorMessage);
        }
        // Table order in the reply is header, lines, currency lookup. The client must read them in
        // that order or by name.
        dataSet.Tables.Add(resultTable);
        json = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);
        string encoded = remoteInvoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encoded;
    }

    /// <summary>
    /// Returns a decimal looked up by key, or 0. An empty key returns 0 without touching the
    /// database. A null key does not equal string.Empty, so it does reach the query. When several
    /// rows come back the last row's value is returned, and no rows gives 0.
    /// </summary>
    public decimal GetAmountByKey(string key)
    {
        decimal result;

        result = default(decimal);
        if (key == string.Empty)
        {
            result = default(decimal);
            return result;
        }
        string commandText = StringTable.Get(1043552897);

        Pelvonor.Database.XData xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable resultTable = null;

        xdata.SQLCommand = commandText;
        xdata.AddParameter(StringTable.Get(1043472437), key);
        // The return code of this overload is not checked. Success is judged only by the rows that
        // come back.
        xdata.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref resultTable, true);
        
        foreach (DataRow dataRow in resultTable.Rows)
        {
            result = ValueConverter.ToDecimal(dataRow[StringTable.Get(1043553667)]);
        }

        return result;
    }

    /// <summary>
    /// Computes the four charge amounts from the slot settings. A nonzero mode first zeroes its
    /// amount, so results never stack across calls. Mode 2 is computed once from baseAmount. Modes
    /// 1 and 3 accumulate over the rows. Mode 0 keeps whatever amount the slot already held. The
    /// slots are independent, so the same rows can feed different modes at once.
    /// </summary>
    private void CalculateCharges(DataTable rows, decimal baseAmount)
    {
        // The reset is limited to active slots. A slot with mode 0 keeps its value from an earlier
        // call, and modes 1 and 3 must start from zero before they add per row.
        if (this.chargeMode1 != 0)
        {
            this.chargeAmount1 = default(decimal);
        }
        if (this.chargeMode2 != 0)
        {
            this.chargeAmount2 = default(decimal);
        }
        if (this.chargeMode3 != 0)
        {
            this.chargeAmount3 = default(decimal);
        }
        if (this.chargeMode4 != 0)
        {
            this.chargeAmount4 = default(decimal);
        }
        // Flat mode uses the header base. With rate 5, basis 1 and base 200, the amount is
        // 5/100*200 = 10. With any other basis, the amount is simply the rate, for example 5.
        if (this.chargeMode1 == 2)
        {
            if (this.chargeBasis1 == 1)
            {
                this.chargeAmount1 = this.chargeRate1 / new decimal(100) * baseAmount;
            }
            else
            {
                this.chargeAmount1 = this.chargeRate1;
            }
        }
        if (this.chargeMode2 == 2)
        {
            if (this.chargeBasis2 == 1)
            {
                this.chargeAmount2 = this.chargeRate2 / new decimal(100) * baseAmount;
            }
            else
            {
                this.chargeAmount2 = this.chargeRate2;
            }
        }
        if (this.chargeMode3 == 2)
        {
            if (this.chargeBasis3 == 1)
            {
                this.chargeAmount3 = this.chargeRate3 / new decimal(100) * baseAmount;
            }
            else
            {
                this.chargeAmount3 = this.chargeRate3;
            }
        }
        if (this.chargeMode4 == 2)
        {
            if (this.chargeBasis4 == 1)
            {
                this.chargeAmount4 = this.chargeRate4 / new decimal(100) * baseAmount;
            }
            else
            {
                this.chargeAmount4 = this.chargeRate4;
            }
        }
        // With no rows table, the flat amounts above stand, and per-line slots stay at the zero
        // set during the reset.
        if (rows == null)
        {
            return;
        }

        // Per-line accumulation. With mode 1, basis 1, rate 2 and two rows whose amount column is
        // 100 and 50, the amount becomes 2+1 = 3. With basis 2, rate 4 and three rows, it becomes
        // 12.
        foreach (DataRow dataRow in rows.Rows)
        {
            if (this.chargeMode1 == 1)
            {
                if (this.chargeBasis1 == 1)
                {
                    this.chargeAmount1 += this.chargeRate1 / new decimal(100) * ValueConverter.ToDecimal(dataRow[StringTable.Get(1043516129)]);
                }
                else if (this.chargeBasis1 == 2)
                {
                    this.chargeAmount1 += this.chargeRate1;
                }
            }
            if (this.chargeMode2 == 1)
            {
                if (this.chargeBasis2 == 1)
                {
                    this.chargeAmount2 += this.chargeRate2 / new decimal(100) * ValueConverter.ToDecimal(dataRow[StringTable.Get(1043516129)]);
                }
                else if (this.chargeBasis2 == 2)
                {
                    this.chargeAmount2 += this.chargeRate2;
                }
            }
            if (this.chargeMode3 == 1)
            {
                if (this.chargeBasis3 == 1)
                {
                    this.chargeAmount3 += this.chargeRate3 / new decimal(100) * ValueConverter.ToDecimal(dataRow[StringTable.Get(1043516129)]);
                }
                else if (this.chargeBasis3 == 2)
                {
                    this.chargeAmount3 += this.chargeRate3;
                }
            }
            if (this.chargeMode4 == 1)
            {
                if (this.chargeBasis4 == 1)
                {
                    this.chargeAmount4 += this.chargeRate4 / new decimal(100) * ValueConverter.ToDecimal(dataRow[StringTable.Get(1043516129)]);
                }
                else if (this.chargeBasis4 == 2)
                {
                    this.chargeAmount4 += this.chargeRate4;
                }
            }
            // Mode 3 adds CalculateScaledRate for the row's item, unit and quantity. That costs
            // one database query per row for each slot in mode 3.
            if (this.chargeMode1 == 3)
            {
                this.chargeAmount1 += this.CalculateScaledRate(ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]), ValueConverter.ToText(dataRow[StringTable.Get(1043522171)]), ValueConverter.ToDecimal(dataRow[StringTable.Get(1043513866)]));
            }
            if (this.chargeMode2 == 3)
            {
                this.chargeAmount2 += this.CalculateScaledRate(ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]), ValueConverter.ToText(dataRow[StringTable.Get(1043522171)]), ValueConverter.ToDecimal(dataRow[StringTable.Get(1043513866)]));
            }
            if (this.chargeMode3 == 3)
            {
                this.chargeAmount3 += this.CalculateScaledRate(ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]), ValueConverter.ToText(dataRow[StringTable.Get(1043522171)]), ValueConverter.ToDecimal(dataRow[StringTable.Get(1043513866)]));
            }
            if (this.chargeMode4 == 3)
            {
                this.chargeAmount4 += this.CalculateScaledRate(ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]), ValueConverter.ToText(dataRow[StringTable.Get(1043522171)]), ValueConverter.ToDecimal(dataRow[StringTable.Get(1043513866)]));
            }
        }
    }

    /// <summary>
    /// Looks up a per-unit value for an item and unit pair and multiplies it by quantity. For
    /// example, a looked-up value of 1.5 and a quantity of 4 give 6. When no row matches the result
    /// is 0, and with several rows the last one is used. The query's return code is not checked.
    /// </summary>
    public decimal CalculateScaledRate(string itemCode, string unit, decimal quantity)
    {
        Pelvonor.Database.XData xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);
        xdata.SQLCommand = StringTable.Get(1043578184);
        xdata.AddParameter(StringTable.Get(1043503529), itemCode);
        xdata.AddParameter(StringTable.Get(1043480242), unit);
        DataTable resultTable = null;
        xdata.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref resultTable, true);
        decimal result;
        result = default(decimal);
        foreach (DataRow dataRow in resultTable.Rows)
        {
            result = ValueConverter.ToDecimal(dataRow[StringTable.Get(1043500495)]);
        }
        return result * quantity;
    }

    /// <summary>
    /// Posts an imported sales document in add or edit mode. It runs two scripts, checks
    /// permissions and duplicates, and computes charges. It then queues header, line, repository
    /// and journal commands on one CommandBuilder inside a transaction and executes them together.
    /// An audit entry is written only after a zero Execute result. Every early exit before Execute
    /// leaves the queued commands unexecuted.
    /// </summary>
    public string PostImportedOrders(string payload)
    {
        string result = string.Empty;
        string errorText = string.Empty;
        // Must be reset here because PostChargeLines only ever adds to it. Without the reset, a
        // second post on the same instance would subtract the previous document's tax total in
        // UpdateChargeTotals.
        this.taxTotal = default(decimal);
        // The same document type string feeds both script calls, SequenceNumbering and the entry
        // removal in edit mode.
        string documentType = StringTable.Get(1043553565);
        ProcedureInvoker invoker = new ProcedureInvoker(DatabaseContext.Connection);
        // Two script calls with identical arguments must both succeed before the payload is even
        // decrypted. Each returns its error text behind the same prefix.
        if (!invoker.TryExecuteScript(StringTable.Get(1043552709), StringTable.Get(1043516248), StringTable.Get(1043527441), documentType, out errorText))
        {
            result = StringTable.Get(1043521496) + errorText;
            return result;
        }
        if (!invoker.TryRunScript(StringTable.Get(1043552709), StringTable.Get(1043516248), StringTable.Get(1043527441), documentType, out errorText))
        {
            result = StringTable.Get(1043521496) + errorText;
            return result;
        }
        SequenceNumbering numbering = new SequenceNumbering(documentType);
        JournalEntryWriter journal = new JournalEntryWriter();
        SalesRepository repository = new SalesRepository();
        RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // This path parses the decrypted text through ZALVATECJsonDataset.ToDataset, while the
        // read methods use JsonConvert directly.
        ZALVATECJsonDataset jsonData = new ZALVATECJsonDataset(remoteInvoker.DecryptText(payload, true));
        DataSet request = jsonData.ToDataset();
        DataTable infoTable = request.Tables[StringTable.Get(1043516561)];
        // Mode defaults to -1. If the info table has no rows, or its value matches neither AddMode
        // nor EditMode, no branch runs and the method returns the empty result string.
        int mode = -1;
        foreach (DataRow infoRow in infoTable.Rows)
        {
            mode = ValueConverter.ToInt(infoRow[StringTable.Get(1043527120)]);
        }
        DataTable headerTable = request.Tables[StringTable.Get(1043552709)];
        DataTable lineTable = request.Tables[StringTable.Get(1043552914)];
        // An empty header or line table is rejected with its own message before any permission
        // check or database write.
        if (headerTable.Rows.Count == 0)
        {
            result = StringTable.Get(1043526532);
            return result;
        }
        if (lineTable.Rows.Count == 0)
        {
            result = StringTable.Get(1043527105);
            return result;
        }
        // Two duplicate checks run over the lines, each with its own check type. The first
        // non-empty message is returned as the result, and posting stops.
        string duplicate = this.FindDuplicateEntry(lineTable, StringTable.Get(1043495124));
        if (duplicate != string.Empty)
        {
            result = duplicate;
            return result;
        }
        duplicate = this.FindDuplicateEntry(lineTable, StringTable.Get(1043495111));
        if (duplicate != string.Empty)
        {
            result = duplicate;
            return result;
        }
        AccountLookup accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        JsonQueryService totalsService = new JsonQueryService(DatabaseContext.Connection);
        AccessChecker access = new AccessChecker();
        string accessError = string.Empty;

        // Add mode. The header is inserted, each line is inserted with a new key, and per-line
        // repository records and the journal are queued. All of it runs in one Execute call.
        if (mode == ValueConverter.AddMode)
        {
            // Create permission is required. A denied check returns the prefix plus the checker's
            // message.
            if (!access.HasAccess(StringTable.Get(1043478041), AccessChecker.PostingMode.Create, out accessError))
            {
                result = StringTable.Get(1043521496) + accessError;
                return result;
            }
            // Only the first header row is used, even if the table holds more.
            DataRow header = headerTable.Rows[0];
            string documentNo = ValueConverter.ToText(header[StringTable.Get(1043516248)]);
            // A trimmed document number equal to the fixed marker value asks for a generated
            // number. SequenceNumbering.BuildNumber supplies it before the existence check below.
            if (documentNo.Trim().Equals(StringTable.Get(1043527165)))
            {
                documentNo = numbering.BuildNumber();
            }
            Pelvonor.Database.XData checkData = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // A FoundOnTable result of 1 means the number is already stored, so the post is
            // refused. This check and the insert later are separate database calls.
            if (checkData.FoundOnTable(StringTable.Get(1043552709), StringTable.Get(1043516248), documentNo) == 1)
            {
                result = StringTable.Get(1043529490) + documentNo + StringTable.Get(1043527066);
                return result;
            }
            DateTime documentDate = ValueConverter.ToDateTime(header[StringTable.Get(1043514035)]);
            // When this second permission is granted, the header's date is replaced by the date
            // read from the server through the repository.
            if (access.HasAccess(StringTable.Get(1043478041), AccessChecker.PostingMode.UseServerDate, out accessError))
            {
                documentDate = repository.ReadServerDate();
            }
            string customerCode = ValueConverter.ToText(header[StringTable.Get(1043529480)]);
            string currency = ValueConverter.ToText(header[StringTable.Get(1043514025)]);
            // Accounts are looked up by fixed keys through AccountLookup, created with the
            // connection and system user name. The same fourteen lookups are repeated in edit
            // mode.
            string account1 = accounts.GetAccount(StringTable.Get(1043553719));
            string account2 = accounts.GetAccount(StringTable.Get(1043578649));
            string depositReference = ValueConverter.ToText(header[StringTable.Get(1043521669)]);
            decimal depositAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043521717)]);
            string description = ValueConverter.ToText(header[StringTable.Get(1043521749)]);
            string reference = ValueConverter.ToText(header[StringTable.Get(1043527082)]);
            string account3 = accounts.GetAccount(StringTable.Get(1043552894));
            string account4 = accounts.GetAccount(StringTable.Get(1043587408));
            string account5 = accounts.GetAccount(StringTable.Get(1043552876));
            string account6 = accounts.GetAccount(StringTable.Get(1043552773));
            string account7 = accounts.GetAccount(StringTable.Get(1043552813));
            string account8 = accounts.GetAccount(StringTable.Get(1043553217));
            string account9 = accounts.GetAccount(StringTable.Get(1043553268));
            string account10 = accounts.GetAccount(StringTable.Get(1043553263));
            string account11 = accounts.GetAccount(StringTable.Get(1043553155));
            string account12 = accounts.GetAccount(StringTable.Get(1043577613));
            string account13 = accounts.GetAccount(StringTable.Get(1043579329));
            string account14 = accounts.GetAccount(StringTable.Get(1043553202));
            string taxCode = ValueConverter.ToText(header[StringTable.Get(1043521896)]);
            decimal taxAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043553193)]);
            decimal freightAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043553115)]);
            decimal paymentAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]);
            decimal totalAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]);
            decimal creditAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043573501)]);
            string warehouse = ValueConverter.ToText(header[StringTable.Get(1043521571)]);
            // AccumulateTotals fills the rate, mode and basis slots through ref parameters.
            // CalculateCharges then uses the header total as its base. This has to finish before
            // the header batch, because chargeAmount1 is written into it.
            totalsService.AccumulateTotals(this.chargeKey1, this.chargeKey2, this.chargeKey3, this.chargeKey4, ref this.chargeRate1, ref this.chargeRate2, ref this.chargeRate3, ref this.chargeRate4, ref this.chargeMode1, ref this.chargeMode2, ref this.chargeMode3, ref this.chargeMode4, ref this.chargeBasis1, ref this.chargeBasis2, ref this.chargeBasis3, ref this.chargeBasis4);
            this.CalculateCharges(lineTable, ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]));

            // BeginTransaction opens the unit of work. Each StartNamedBatch or StartBatch through
            // EndBatch pair queues one command, and nothing reaches the database until Execute.
            CommandBuilder builder = new CommandBuilder();
            builder.BeginTransaction();
            builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043552709));
            builder.AddField(StringTable.Get(1043514066), documentNo);
            builder.AddField(StringTable.Get(1043529535), customerCode);
            builder.AddField(StringTable.Get(1043495066), ValueConverter.ToText(header[StringTable.Get(1043495049)]));
            builder.AddField(StringTable.Get(1043529518), documentDate);
            builder.AddField(StringTable.Get(1043521749), ValueConverter.ToText(header[StringTable.Get(1043527441)]));
            builder.AddField(StringTable.Get(1043521587), ValueConverter.ToText(header[StringTable.Get(1043521571)]));
            // This field is added only when the header value is not blank. Otherwise the insert
            // leaves the column to its default.
            if (!ValueConverter.ToText(header[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
            {
                builder.AddField(StringTable.Get(1043576901), ValueConverter.ToText(header[StringTable.Get(1043578825)]));
            }
            builder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(header[StringTable.Get(1043513930)]));
            builder.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(header[StringTable.Get(1043513885)]));
            builder.AddField(StringTable.Get(1043521743), ValueConverter.ToText(header[StringTable.Get(1043514025)]));
            builder.AddField(StringTable.Get(1043553092), ValueConverter.ToDecimal(header[StringTable.Get(1043553146)]));
            builder.AddField(StringTable.Get(1043553128), ValueConverter.ToDecimal(header[StringTable.Get(1043553053)]));
            builder.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(header[StringTable.Get(1043576949)]));
            builder.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]));
            builder.AddField(StringTable.Get(1043553074), ValueConverter.ToDecimal(header[StringTable.Get(1043553084)]));
            builder.AddField(StringTable.Get(1043547347), ValueConverter.ToDecimal(header[StringTable.Get(1043547331)]));
            builder.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]));
            builder.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]));
            // One header amount is written to two destination fields.
            builder.AddField(StringTable.Get(1043547377), ValueConverter.ToDecimal(header[StringTable.Get(1043553193)]));
            builder.AddField(StringTable.Get(1043547363), ValueConverter.ToDecimal(header[StringTable.Get(1043553193)]));
            builder.AddField(StringTable.Get(1043547372), ValueConverter.ToDecimal(header[StringTable.Get(1043547372)]));
            builder.AddField(StringTable.Get(1043547292), ValueConverter.ToDecimal(header[StringTable.Get(1043547292)]));
            builder.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]));
            builder.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]));
            builder.AddField(StringTable.Get(1043521790), ValueConverter.ToText(header[StringTable.Get(1043527881)]));
            builder.AddField(StringTable.Get(1043526518), DateTime.Now);
            builder.AddField(StringTable.Get(1043579587), account3);
            builder.AddField(StringTable.Get(1043547315), account5);
            builder.AddField(StringTable.Get(1043579534), account6);
            builder.AddField(StringTable.Get(1043579632), account2);
            builder.AddField(StringTable.Get(1043579582), account7);
            builder.AddField(StringTable.Get(1043579544), account4);
            builder.AddField(StringTable.Get(1043579566), account8);
            builder.AddField(StringTable.Get(1043576936), account9);
            builder.AddField(StringTable.Get(1043547296), account10);
            builder.AddField(StringTable.Get(1043547216), account11);
            builder.AddField(StringTable.Get(1043547203), account12);
            builder.AddField(StringTable.Get(1043579620), account13);
            builder.AddField(StringTable.Get(1043576856), account14);
            builder.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(header[StringTable.Get(1043579319)]));
            builder.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(header[StringTable.Get(1043573501)]));
            builder.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(header[StringTable.Get(1043573484)]));
            builder.AddField(StringTable.Get(1043547250), ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]));
            builder.AddField(StringTable.Get(1043547235), ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]));
            builder.AddField(StringTable.Get(1043547247), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]));
            // An empty header value is stored as null instead of an empty string. The same rule
            // applies to the next two fields.
            if (ValueConverter.ToText(header[StringTable.Get(1043577670)]) != string.Empty)
            {
                builder.AddField(StringTable.Get(1043547167), ValueConverter.ToText(header[StringTable.Get(1043577670)]));
            }
            else
            {
                builder.AddField(StringTable.Get(1043547167), null);
            }
            if (ValueConverter.ToText(header[StringTable.Get(1043577680)]) != string.Empty)
            {
                builder.AddField(StringTable.Get(1043547186), ValueConverter.ToText(header[StringTable.Get(1043577680)]));
            }
            else
            {
                builder.AddField(StringTable.Get(1043547186), null);
            }
            if (ValueConverter.ToText(header[StringTable.Get(1043577721)]) != string.Empty)
            {
                builder.AddField(StringTable.Get(1043547168), ValueConverter.ToText(header[StringTable.Get(1043577721)]));
            }
            else
            {
                builder.AddField(StringTable.Get(1043547168), null);
            }
            builder.AddField(StringTable.Get(1043547610), ValueConverter.ToText(header[StringTable.Get(1043577763)]));
            builder.AddField(StringTable.Get(1043547599), ValueConverter.ToText(header[StringTable.Get(1043577680)]));
            builder.AddField(StringTable.Get(1043547647), ValueConverter.ToText(header[StringTable.Get(1043577619)]));
            builder.AddField(StringTable.Get(1043521896), ValueConverter.ToText(header[StringTable.Get(1043521896)]));
            builder.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]));
            // Slot 1's charge amount, as computed by CalculateCharges, goes into the header.
            // UpdateChargeTotals may change chargeAmount1 later, but this value is already queued.
            builder.AddField(StringTable.Get(1043577332), this.chargeAmount1);
            builder.AddField(StringTable.Get(1043527082), reference);
            builder.EndBatch();

            // Document line counter, starting at 1 for the first line. It is stored with each line
            // and used as the last part of the line key.
            int lineNo = 0;
            foreach (DataRow line in lineTable.Rows)
            {
                lineNo++;
                string itemCode = ValueConverter.ToText(line[StringTable.Get(1043522239)]);
                string unit = ValueConverter.ToText(line[StringTable.Get(1043522171)]);
                decimal quantity = ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]);
                string lineDescription = ValueConverter.ToText(line[StringTable.Get(1043527441)]);
                decimal lineRate = ValueConverter.ToDecimal(line[StringTable.Get(1043495082)]);
                // Line key built from document number, system user name, current tick count and
                // the line counter, joined by one separator. Lines written in the same tick still
                // get distinct keys through the counter.
                string lineKey = string.Concat(new string[]
                {
                    documentNo,
                    StringTable.Get(1043514111),
                    AppConfig.SystemUserName,
                    StringTable.Get(1043514111),
                    DateTime.Now.Ticks.ToString(),
                    StringTable.Get(1043514111),
                    lineNo.ToString()
                });
                builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043552914));
                builder.AddField(StringTable.Get(1043514087), lineKey);
                builder.AddField(StringTable.Get(1043527925), lineNo);
                builder.AddField(StringTable.Get(1043514066), documentNo);
                builder.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
                builder.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                builder.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043522136)]));
                builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
                builder.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
                builder.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
                builder.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                builder.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
                builder.AddField(StringTable.Get(1043495082), lineRate);
                builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                builder.AddField(StringTable.Get(1043579422), ValueConverter.ToText(line[StringTable.Get(1043582398)]));
                builder.AddField(StringTable.Get(1043514045), ValueConverter.ToText(line[StringTable.Get(1043514045)]));
                builder.AddField(StringTable.Get(1043547539), ValueConverter.ToText(line[StringTable.Get(1043547525)]));
                builder.EndBatch();
                // The line type picks the extra records. One type queues a sale record plus a
                // flagged record with positive quantity. The other queues a flagged record with
                // negated quantity plus a dated record. Lines of any other type get only the line
                // insert.
                if (ValueConverter.ToText(line[StringTable.Get(1043514045)]).Equals(StringTable.Get(1043547574)))
                {
                    // lineNet is the line amount minus what CalculateNetOfMarkup returns for that
                    // amount and a second line value. For example, 110 minus a returned 100 gives
                    // 10.
                    decimal lineNet = ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]) - repository.CalculateNetOfMarkup(ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                    decimal lineValue = ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]);
                    decimal headerValue = ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]);
                    repository.QueueSaleRecord(lineKey, documentNo, documentDate, description, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]), ValueConverter.ToText(line[StringTable.Get(1043522171)]), lineNet, lineValue, headerValue, lineRate, ref builder);
                    repository.QueueFlaggedRecord(itemCode, customerCode, unit, quantity, lineRate, lineDescription, false, ref builder);
                }
                else if (ValueConverter.ToText(line[StringTable.Get(1043514045)]).Equals(StringTable.Get(1043547581)))
                {
                    repository.QueueFlaggedRecord(itemCode, customerCode, unit, decimal.MinusOne * quantity, lineRate, lineDescription, false, ref builder);
                    repository.QueueDatedTypeRecord(lineKey, documentNo, documentDate, description, lineDescription, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), lineRate, ref builder);
                }
            }
            // A credit entry is queued only for a nonzero credit amount. It goes to account4 under
            // the current document number.
            if (creditAmount != decimal.Zero)
            {
                repository.QueueAddEntry(documentNo, account4, documentDate, description, creditAmount, warehouse, customerCode, StringTable.Get(1043547563), ref builder);
            }
            // The tax amount used for journal lines is zeroed only when both the tax code and a
            // configuration value match fixed strings. The extra amount below is zeroed on the tax
            // code match alone.
            if (taxCode.Equals(StringTable.Get(1043578895)) && AppConfig.WarningTitle.Equals(StringTable.Get(1043513665)))
            {
                taxAmount = default(decimal);
            }
            decimal extraAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]);
            if (taxCode == StringTable.Get(1043578895))
            {
                extraAmount = default(decimal);
            }
            decimal postedTax = default(decimal);
            // SetFields fixes document, date, customer, entry type and currency for the following
            // writes. It is called again before the deposit lines so both groups start from the
            // same settings.
            journal.SetFields(documentNo, documentDate, customerCode, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), currency);
            // Order matters. Tax lines come first, then three charge types. The third charge type
            // receives totalAmount as its adjustment. The second charge type accumulates taxTotal,
            // which UpdateChargeTotals reads next.
            this.PostTaxLines(documentNo, ref builder, StringTable.Get(1043495000), taxCode, taxAmount, ref journal, customerCode, out postedTax);
            this.PostChargeLines(documentNo, ref builder, StringTable.Get(1043495000), taxCode, taxAmount, freightAmount, StringTable.Get(1043513362), ref journal, customerCode, decimal.Zero);
            this.PostChargeLines(documentNo, ref builder, StringTable.Get(1043495797), taxCode, taxAmount, freightAmount, StringTable.Get(1043513410), ref journal, customerCode, decimal.Zero);
            this.PostChargeLines(documentNo, ref builder, StringTable.Get(1043495712), taxCode, taxAmount, freightAmount, StringTable.Get(1043513362), ref journal, customerCode, totalAmount);
            // Runs after all PostChargeLines calls so mode-5 slots use a base net of the
            // accumulated taxTotal. It also queues the update of all four charge amounts.
            this.UpdateChargeTotals(documentNo, ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]), ref builder);
            // A separate counter, starting at 1, used only for deposit lines. Those lines do not
            // share lineIndex.
            int depositLine = 1;
            journal.SetFields(documentNo, documentDate, customerCode, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), currency);
            if (depositAmount > decimal.Zero)
            {
                journal.WriteAmountLines(depositReference, account1, depositAmount, ref depositLine, ref builder);
            }
            // Header-level journal lines follow, each incrementing lineIndex first. Tax and
            // several header amounts go to one side and freight to the other. chargeAmount1 is
            // posted twice, once on each side with two different accounts.
            this.lineIndex++;
            journal.WriteAmountLine(account5, StringTable.Get(1043513410), taxAmount, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account6, StringTable.Get(1043513362), freightAmount, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteConditionalLines(account2, account13, StringTable.Get(1043513362), StringTable.Get(1043513410), paymentAmount, ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account3, StringTable.Get(1043513410), extraAmount, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account7, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043579319)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account8, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043573484)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account4, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043573501)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account10, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account11, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account12, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account9, StringTable.Get(1043513410), this.chargeAmount1, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account14, StringTable.Get(1043513362), this.chargeAmount1, ref this.lineIndex, ref builder);
            // Reset so the next post starts journal numbering from 1.
            this.lineIndex = 0;

            string executeError = string.Empty;
            // Runs every queued command. Only a zero result counts as success: it writes an audit
            // entry and returns SecondaryKey with the document number. Any other result returns
            // TertiaryKey with the error text. The audit write happens after Execute, outside the
            // queued work.
            int executeResult = builder.Execute(out executeError);

            builder = null;

            if (executeResult == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteStatusEntry(AuditLogger.StatusCode.SalesOrder, description, StringTable.Get(1043547479), string.Empty, documentNo, AuditLogger.SortOrder.Created, AccessChecker.DefaultAttention, string.Empty, reference, AppConfig.SystemUserName, DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        }
        else if (mode == ValueConverter.EditMode)
        {
            // Edit mode requires Modify permission. The header row is updated in place, and stored
            // lines are matched against the incoming ones by key.
            if (!access.HasAccess(StringTable.Get(1043478041), AccessChecker.PostingMode.Modify, out accessError))
            {
                result = StringTable.Get(1043521496) + accessError;
                return result;
            }
            DataRow header = headerTable.Rows[0];
            string documentNo = ValueConverter.ToText(header[StringTable.Get(1043516248)]);
            string originalNo = ValueConverter.ToText(header[StringTable.Get(1043526991)]);
            // A trimmed, upper-cased document number equal to one fixed value is refused with a
            // formatted message.
            if (documentNo.Trim().ToUpper() == StringTable.Get(1043470822))
            {
                result = string.Format(StringTable.Get(1043470739), documentNo);
                result = StringTable.Get(1043521496) + result;
                return result;
            }
            // When the number changes, the new number must be absent from two tables. Either hit
            // refuses the edit with the same message.
            if (!documentNo.Equals(originalNo))
            {
                Pelvonor.Database.XData checkData = new Pelvonor.Database.XData(DatabaseContext.Connection);
                if (checkData.FoundOnTable(StringTable.Get(1043552709), StringTable.Get(1043514066), documentNo) == 1)
                {
                    result = string.Format(StringTable.Get(1043470764), documentNo);
                    result = StringTable.Get(1043521496) + result;
                    return result;
                }
                if (checkData.FoundOnTable(StringTable.Get(1043513662), StringTable.Get(1043514066), documentNo) == 1)
                {
                    result = string.Format(StringTable.Get(1043470764), documentNo);
                    result = StringTable.Get(1043521496) + result;
                    return result;
                }
            }
            // Same field reads as add mode, but without number generation and without the
            // server-date override.
            DateTime documentDate = ValueConverter.ToDateTime(header[StringTable.Get(1043514035)]);
            string customerCode = ValueConverter.ToText(header[StringTable.Get(1043529480)]);
            string currency = ValueConverter.ToText(header[StringTable.Get(1043514025)]);
            string account1 = accounts.GetAccount(StringTable.Get(1043553719));
            string account2 = accounts.GetAccount(StringTable.Get(1043578649));
            string depositReference = ValueConverter.ToText(header[StringTable.Get(1043521669)]);
            decimal depositAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043521717)]);
            string description = ValueConverter.ToText(header[StringTable.Get(1043521749)]);
            string reference = ValueConverter.ToText(header[StringTable.Get(1043527082)]);
            string account3 = accounts.GetAccount(StringTable.Get(1043552894));
            string account4 = accounts.GetAccount(StringTable.Get(1043587408));
            string account5 = accounts.GetAccount(StringTable.Get(1043552876));
            string account6 = accounts.GetAccount(StringTable.Get(1043552773));
            string account7 = accounts.GetAccount(StringTable.Get(1043552813));
            string account8 = accounts.GetAccount(StringTable.Get(1043553217));
            string account9 = accounts.GetAccount(StringTable.Get(1043553268));
            string account10 = accounts.GetAccount(StringTable.Get(1043553263));
            string account11 = accounts.GetAccount(StringTable.Get(1043553155));
            string account12 = accounts.GetAccount(StringTable.Get(1043577613));
            string account13 = accounts.GetAccount(StringTable.Get(1043579329));
            string account14 = accounts.GetAccount(StringTable.Get(1043553202));
            string taxCode = ValueConverter.ToText(header[StringTable.Get(1043521896)]);
            decimal taxAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043553193)]);
            decimal freightAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043553115)]);
            decimal paymentAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]);
            decimal totalAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]);
            decimal creditAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043573501)]);
            string warehouse = ValueConverter.ToText(header[StringTable.Get(1043521571)]);
            totalsService.AccumulateTotals(this.chargeKey1, this.chargeKey2, this.chargeKey3, this.chargeKey4, ref this.chargeRate1, ref this.chargeRate2, ref this.chargeRate3, ref this.chargeRate4, ref this.chargeMode1, ref this.chargeMode2, ref this.chargeMode3, ref this.chargeMode4, ref this.chargeBasis1, ref this.chargeBasis2, ref this.chargeBasis3, ref this.chargeBasis4);
            this.CalculateCharges(lineTable, ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]));

            CommandBuilder builder = new CommandBuilder();
            builder.BeginTransaction();
            // Header update. The AddCondition on originalNo lets the row be found by its stored
            // number while the number field itself gets the new value.
            builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043552709));
            builder.AddField(StringTable.Get(1043514066), documentNo);
            builder.AddField(StringTable.Get(1043529535), customerCode);
            builder.AddField(StringTable.Get(1043495066), ValueConverter.ToText(header[StringTable.Get(1043495049)]));
            builder.AddField(StringTable.Get(1043529518), documentDate);
            builder.AddField(StringTable.Get(1043521749), ValueConverter.ToText(header[StringTable.Get(1043527441)]));
            builder.AddField(StringTable.Get(1043521587), ValueConverter.ToText(header[StringTable.Get(1043521571)]));
            if (!ValueConverter.ToText(header[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
            {
                builder.AddField(StringTable.Get(1043576901), ValueConverter.ToText(header[StringTable.Get(1043578825)]));
            }
            builder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(header[StringTable.Get(1043513930)]));
            builder.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(header[StringTable.Get(1043513885)]));
            builder.AddField(StringTable.Get(1043521743), ValueConverter.ToText(header[StringTable.Get(1043514025)]));
            builder.AddField(StringTable.Get(1043553092), ValueConverter.ToDecimal(header[StringTable.Get(1043553146)]));
            builder.AddField(StringTable.Get(1043553128), ValueConverter.ToDecimal(header[StringTable.Get(1043553053)]));
            builder.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(header[StringTable.Get(1043576949)]));
            builder.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]));
            builder.AddField(StringTable.Get(1043553074), ValueConverter.ToDecimal(header[StringTable.Get(1043553084)]));
            builder.AddField(StringTable.Get(1043547347), ValueConverter.ToDecimal(header[StringTable.Get(1043547331)]));
            builder.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]));
            builder.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]));
            builder.AddField(StringTable.Get(1043547377), ValueConverter.ToDecimal(header[StringTable.Get(1043553193)]));
            builder.AddField(StringTable.Get(1043547363), ValueConverter.ToDecimal(header[StringTable.Get(1043553193)]));
            builder.AddField(StringTable.Get(1043547372), ValueConverter.ToDecimal(header[StringTable.Get(1043547372)]));
            builder.AddField(StringTable.Get(1043547292), ValueConverter.ToDecimal(header[StringTable.Get(1043547292)]));
            builder.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]));
            builder.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]));
            // Unlike the add batch, this position writes a different field from a different header
            // value. The reference field is not updated.
            builder.AddField(StringTable.Get(1043521886), ValueConverter.ToText(header[StringTable.Get(1043527689)]));
            builder.AddField(StringTable.Get(1043526518), DateTime.Now);
            builder.AddField(StringTable.Get(1043579587), account3);
            builder.AddField(StringTable.Get(1043547315), account5);
            builder.AddField(StringTable.Get(1043579534), account6);
            builder.AddField(StringTable.Get(1043579632), account2);
            builder.AddField(StringTable.Get(1043579582), account7);
            builder.AddField(StringTable.Get(1043579544), account4);
            builder.AddField(StringTable.Get(1043579566), account8);
            builder.AddField(StringTable.Get(1043576936), account9);
            builder.AddField(StringTable.Get(1043547296), account10);
            builder.AddField(StringTable.Get(1043547216), account11);
            builder.AddField(StringTable.Get(1043547203), account12);
            builder.AddField(StringTable.Get(1043579620), account13);
            builder.AddField(StringTable.Get(1043576856), account14);
            builder.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(header[StringTable.Get(1043579319)]));
            builder.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(header[StringTable.Get(1043573501)]));
            builder.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(header[StringTable.Get(1043573484)]));
            builder.AddField(StringTable.Get(1043547250), ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]));
            builder.AddField(StringTable.Get(1043547235), ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]));
            builder.AddField(StringTable.Get(1043547247), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]));
            if (ValueConverter.ToText(header[StringTable.Get(1043577670)]) != string.Empty)
            {
                builder.AddField(StringTable.Get(1043547167), ValueConverter.ToText(header[StringTable.Get(1043577670)]));
            }
            else
            {
                builder.AddField(StringTable.Get(1043547167), null);
            }
            if (ValueConverter.ToText(header[StringTable.Get(1043577680)]) != string.Empty)
            {
                builder.AddField(StringTable.Get(1043547186), ValueConverter.ToText(header[StringTable.Get(1043577680)]));
            }
            else
            {
                builder.AddField(StringTable.Get(1043547186), null);
            }
            if (ValueConverter.ToText(header[StringTable.Get(1043577721)]) != string.Empty)
            {
                builder.AddField(StringTable.Get(1043547168), ValueConverter.ToText(header[StringTable.Get(1043577721)]));
            }
            else
            {
                builder.AddField(StringTable.Get(1043547168), null);
            }
            builder.AddField(StringTable.Get(1043547610), ValueConverter.ToText(header[StringTable.Get(1043577763)]));
            builder.AddField(StringTable.Get(1043547599), ValueConverter.ToText(header[StringTable.Get(1043577680)]));
            builder.AddField(StringTable.Get(1043547647), ValueConverter.ToText(header[StringTable.Get(1043577619)]));
            builder.AddField(StringTable.Get(1043521896), ValueConverter.ToText(header[StringTable.Get(1043521896)]));
            builder.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]));
            builder.AddField(StringTable.Get(1043577332), this.chargeAmount1);
            builder.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), originalNo, string.Empty);
            builder.EndBatch();

            // Stored lines are loaded under originalNo. A query error returns before Execute, so
            // every command queued so far is dropped.
            Pelvonor.Database.XData existingQuery = new Pelvonor.Database.XData(DatabaseContext.Connection);
            existingQuery.SQLCommand = StringTable.Get(1043547469);
            existingQuery.AddParameter(StringTable.Get(1043515707), originalNo);
            DataTable existingLines = null;
            if (existingQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref existingLines, out errorText, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            }
            if (existingLines != null)
            {
                foreach (DataRow existing in existingLines.Rows)
                {
                    string existingKey = ValueConverter.ToText(existing[StringTable.Get(1043514087)]);
                    string existingDescription = ValueConverter.ToText(existing[StringTable.Get(1043521749)]);
                    string existingType = ValueConverter.ToText(existing[StringTable.Get(1043521543)]);
                    decimal existingRate = ValueConverter.ToDecimal(existing[StringTable.Get(1043495082)]);
                    // A stored line whose key is absent from the incoming lines has been removed.
                    // Its records are reversed according to its type and the line row is deleted.
                    // Lines of the first type also lose their row in another table by key.
                    if (ValueConverter.IndexOfRow(lineTable, StringTable.Get(1043514087), existingKey) == -1)
                    {
                        if (existingType == StringTable.Get(1043547574))
                        {
                            repository.QueueFlaggedRecord(ValueConverter.ToText(existing[StringTable.Get(1043522190)]), customerCode, ValueConverter.ToText(existing[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(existing[StringTable.Get(1043521770)]), existingRate, existingDescription, false, ref builder);
                            repository.QueueRemovalByKind(existingKey, documentNo, description, SalesRepository.LookupKind.Line, ref builder);
                            builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043496764));
                            builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingKey, string.Empty);
                            builder.EndBatch();
                        }
                        else if (existingType == StringTable.Get(1043547581))
                        {
                            repository.QueueFlaggedRecord(ValueConverter.ToText(existing[StringTable.Get(1043522190)]), customerCode, ValueConverter.ToText(existing[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(existing[StringTable.Get(1043521770)]), existingRate, existingDescription, false, ref builder);
                            repository.QueueZeroedStatusRecord(existingKey, documentNo, ValueConverter.ToText(existing[StringTable.Get(1043522190)]), ref builder);
                        }
                        // This delete runs for every removed line, whatever its type.
                        builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043552914));
                        builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingKey, string.Empty);
                        builder.EndBatch();
                    }
                }
            }

            // Lines are renumbered from 1 in incoming order. The counter advances at the end of
            // each iteration, so it covers every status branch.
            int lineNo = 1;
            foreach (DataRow line in lineTable.Rows)
            {
                // The incoming key is read from a different column than the stored key, and then
                // used to find the matching stored row for the previous values.
                string lineKey = ValueConverter.ToText(line[StringTable.Get(1043527328)]);
                DataRow previous = ValueConverter.FindRow(existingLines, StringTable.Get(1043514087), lineKey);
                string previousItem = ValueConverter.ToText(previous[StringTable.Get(1043522190)]);
                string itemCode = ValueConverter.ToText(line[StringTable.Get(1043522190)]);
                string previousUnit = ValueConverter.ToText(previous[StringTable.Get(1043522120)]);
                string unit = ValueConverter.ToText(line[StringTable.Get(1043522120)]);
                decimal previousQuantity = ValueConverter.ToDecimal(previous[StringTable.Get(1043521770)]);
                decimal quantity = ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]);
                string lineDescription = ValueConverter.ToText(line[StringTable.Get(1043521749)]);
                decimal lineRate = ValueConverter.ToDecimal(line[StringTable.Get(1043495082)]);
                decimal previousRate = ValueConverter.ToDecimal(previous[StringTable.Get(1043495082)]);
                string lineStatus = ValueConverter.ToText(line[StringTable.Get(1043527249)]);
                string lineType = ValueConverter.ToText(line[StringTable.Get(1043514045)]);
                // The line status picks one of three paths. One status rewrites the whole line by
                // key. Another inserts the line with a newly built key. Any other status only
                // renumbers it and re-points it to the current document number.
                if (lineStatus.Equals(StringTable.Get(1043527260)))
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043552914));
                    builder.AddField(StringTable.Get(1043514087), lineKey);
                    builder.AddField(StringTable.Get(1043527925), lineNo);
                    builder.AddField(StringTable.Get(1043514066), documentNo);
                    builder.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
                    builder.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    builder.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043522136)]));
                    builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
                    builder.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
                    builder.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
                    builder.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                    builder.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
                    builder.AddField(StringTable.Get(1043495082), lineRate);
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddField(StringTable.Get(1043579422), ValueConverter.ToText(line[StringTable.Get(1043582398)]));
                    builder.AddField(StringTable.Get(1043514045), ValueConverter.ToText(line[StringTable.Get(1043514045)]));
                    builder.AddField(StringTable.Get(1043547539), ValueConverter.ToText(line[StringTable.Get(1043547525)]));
                    builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineKey, string.Empty);
                    builder.EndBatch();
                    if (lineType.Equals(StringTable.Get(1043547574)))
                    {
                        decimal lineNet = ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]) - repository.CalculateNetOfMarkup(ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                        decimal lineValue = ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]);
                        decimal headerValue = ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]);
                        repository.QueueTaxedSaleRecord(lineKey, documentNo, documentDate, description, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]), ValueConverter.ToText(line[StringTable.Get(1043522171)]), lineNet, lineValue, headerValue, lineRate, ref builder);
                        // One call carries both the old item, unit, negated quantity and rate and
                        // the new values, so the previous effect is undone and the new one applied
                        // together.
                        repository.QueueFlaggedDetailRecord(previousItem, customerCode, previousUnit, decimal.MinusOne * previousQuantity, previousRate, customerCode, unit, quantity, lineRate, lineDescription, false, ref builder);
                    }
                    else if (lineType.Equals(StringTable.Get(1043547581)))
                    {
                        repository.QueueFlaggedRecord(ValueConverter.ToText(line[StringTable.Get(1043522190)]), customerCode, ValueConverter.ToText(line[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), lineRate, lineDescription, false, ref builder);
                        repository.QueueDatedTypeRecord(ValueConverter.ToText(line[StringTable.Get(1043514087)]), documentNo, documentDate, description, lineDescription, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), lineRate, ref builder);
                    }
                }
                else if (lineStatus.Equals(StringTable.Get(1043527240)))
                {
                    // New lines get a key built the same way as in add mode, with the current
                    // counter value as the last part.
                    string newKey = string.Concat(new string[]
                    {
                        documentNo,
                        StringTable.Get(1043514111),
                        AppConfig.SystemUserName,
                        StringTable.Get(1043514111),
                        DateTime.Now.Ticks.ToString(),
                        StringTable.Get(1043514111),
                        lineNo.ToString()
                    });
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043552914));
                    builder.AddField(StringTable.Get(1043514087), newKey);
                    builder.AddField(StringTable.Get(1043527925), lineNo);
                    builder.AddField(StringTable.Get(1043514066), documentNo);
                    builder.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
                    builder.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    builder.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043522136)]));
                    builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
                    builder.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
                    builder.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
                    builder.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                    builder.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
                    builder.AddField(StringTable.Get(1043495082), lineRate);
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddField(StringTable.Get(1043579422), ValueConverter.ToText(line[StringTable.Get(1043582398)]));
                    builder.AddField(StringTable.Get(1043514045), ValueConverter.ToText(line[StringTable.Get(1043514045)]));
                    builder.AddField(StringTable.Get(1043547539), ValueConverter.ToText(line[StringTable.Get(1043547525)]));
                    builder.EndBatch();
                    if (lineType.Equals(StringTable.Get(1043547574)))
                    {
                        decimal lineNet = ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]) - repository.CalculateNetOfMarkup(ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                        decimal lineValue = ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]);
                        decimal headerValue = ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]);
                        repository.QueueSaleRecord(newKey, documentNo, documentDate, description, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]), ValueConverter.ToText(line[StringTable.Get(1043522171)]), lineNet, lineValue, headerValue, lineRate, ref builder);
                        repository.QueueFlaggedRecord(itemCode, customerCode, unit, quantity, lineRate, lineDescription, false, ref builder);
                    }
                    else if (lineType.Equals(StringTable.Get(1043547581)))
                    {
                        repository.QueueFlaggedRecord(itemCode, customerCode, unit, decimal.MinusOne * quantity, lineRate, lineDescription, false, ref builder);
                        repository.QueueDatedTypeRecord(newKey, documentNo, documentDate, description, lineDescription, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), lineRate, ref builder);
                    }
                }
                else
                {
                    // Unchanged lines only get their sequence and document number updated. Lines
                    // of the first type still re-queue their flagged and taxed sale records. Lines
                    // of the second type re-queue the dated record only when the document number
                    // changed.
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043552914));
                    builder.AddField(StringTable.Get(1043527925), lineNo);
                    builder.AddField(StringTable.Get(1043514066), documentNo);
                    builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineKey, string.Empty);
                    builder.EndBatch();
                    if (lineType.Equals(StringTable.Get(1043547574)))
                    {
                        decimal lineNet = ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]) - repository.CalculateNetOfMarkup(ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                        decimal lineValue = ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]);
                        decimal headerValue = ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]);
                        repository.QueueFlaggedRecord(itemCode, customerCode, unit, quantity, lineRate, lineDescription, false, ref builder);
                        repository.QueueTaxedSaleRecord(lineKey, documentNo, documentDate, description, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]), ValueConverter.ToText(line[StringTable.Get(1043522171)]), lineNet, lineValue, headerValue, lineRate, ref builder);
                    }
                    else if (lineType.Equals(StringTable.Get(1043547581)) && documentNo != originalNo)
                    {
                        repository.QueueDatedTypeRecord(ValueConverter.ToText(line[StringTable.Get(1043514087)]), documentNo, documentDate, description, lineDescription, customerCode, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), lineRate, ref builder);
                    }
                }
                lineNo++;
            }
            // Entries under originalNo are removed before new ones are queued under documentNo. A
            // renumbered document therefore leaves no entries behind under its old number.
            repository.QueueRemoveEntries(originalNo, documentType, ref builder);
            if (creditAmount != decimal.Zero)
            {
                repository.QueueAddEntry(documentNo, account4, documentDate, description, creditAmount, warehouse, customerCode, StringTable.Get(1043547563), ref builder);
            }
            if (taxCode.Equals(StringTable.Get(1043578895)) && AppConfig.WarningTitle.Equals(StringTable.Get(1043513665)))
            {
                taxAmount = default(decimal);
            }
            decimal extraAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]);
            if (taxCode == StringTable.Get(1043578895))
            {
                extraAmount = default(decimal);
            }
            decimal postedTax = default(decimal);
            int depositLine = 1;
            journal.SetFields(documentNo, documentDate, customerCode, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), currency);
            // In edit mode a two-field record for originalNo is written before the tax lines. Add
            // mode has no such step.
            journal.WriteTwoFieldRecord(originalNo, customerCode, ref builder);
            this.PostTaxLines(documentNo, ref builder, StringTable.Get(1043495000), taxCode, taxAmount, ref journal, customerCode, out postedTax);
            this.PostChargeLines(documentNo, ref builder, StringTable.Get(1043495000), taxCode, taxAmount, freightAmount, StringTable.Get(1043513362), ref journal, customerCode, decimal.Zero);
            this.PostChargeLines(documentNo, ref builder, StringTable.Get(1043495797), taxCode, taxAmount, freightAmount, StringTable.Get(1043513410), ref journal, customerCode, decimal.Zero);
            this.PostChargeLines(documentNo, ref builder, StringTable.Get(1043495712), taxCode, taxAmount, freightAmount, StringTable.Get(1043513362), ref journal, customerCode, totalAmount);
            this.UpdateChargeTotals(documentNo, ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]), ref builder);
            journal.SetFields(documentNo, documentDate, customerCode, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), currency);
            if (depositAmount > decimal.Zero)
            {
                journal.WriteAmountLines(depositReference, account1, depositAmount, ref depositLine, ref builder);
            }
            this.lineIndex++;
            journal.WriteAmountLine(account5, StringTable.Get(1043513410), taxAmount, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account6, StringTable.Get(1043513362), freightAmount, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteConditionalLines(account2, account13, StringTable.Get(1043513362), StringTable.Get(1043513410), paymentAmount, ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account3, StringTable.Get(1043513410), extraAmount, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account7, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043579319)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account8, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043573484)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account4, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043573501)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account10, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account11, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account12, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]), ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account9, StringTable.Get(1043513410), this.chargeAmount1, ref this.lineIndex, ref builder);
            this.lineIndex++;
            journal.WriteAmountLine(account14, StringTable.Get(1043513362), this.chargeAmount1, ref this.lineIndex, ref builder);
            this.lineIndex = 0;

            string executeError = string.Empty;
            // Same success and failure handling as add mode, but the audit entry uses a different
            // fixed action text.
            int executeResult = builder.Execute(out executeError);
            builder = null;
            if (executeResult == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteStatusEntry(AuditLogger.StatusCode.SalesOrder, description, StringTable.Get(1043547724), string.Empty, documentNo, AuditLogger.SortOrder.Created, AccessChecker.DefaultAttention, string.Empty, reference, AppConfig.SystemUserName, DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        }
        // This is the empty string when the mode matched neither branch.
        return result;
    }

    /// <summary>
    /// Queries tax rows for the document through the pending builder and posts each positive
    /// rounded amount as a debit and credit pair. The key column and source are set only for one
    /// charge type, and any other type leaves both empty in the query text. postedAmount returns
    /// the last row's rounded amount, even one that was not posted, or 0 when there are no rows.
    /// </summary>
    private void PostTaxLines(string documentNo, ref CommandBuilder builder, string chargeType, string taxCode, decimal taxAmount, ref JournalEntryWriter journal, string customerCode, out decimal postedAmount)
    {
        decimal amount = default(decimal);
        string debitAccount = string.Empty;
        string creditAccount = string.Empty;
        string keyColumn = string.Empty;
        string sourceName = string.Empty;
        AccountLookup accounts = new AccountLookup();
        postedAmount = default(decimal);
        if (chargeType.Equals(StringTable.Get(1043495000)))
        {
            keyColumn = StringTable.Get(1043547754);
            sourceName = StringTable.Get(1043495700);
        }
        string query = StringTable.Get(1043547706) + keyColumn + StringTable.Get(1043548039) + sourceName + StringTable.Get(1043546319) + keyColumn;
        DataTable dataTable = null;
        // This select goes through the builder instead of XData. It reads within the pending work,
        // before the caller's Execute.
        builder.StartBatch(CommandBuilder.CommandKind.Select);
        builder.SetFilter(query);
        builder.AddField(StringTable.Get(1043514066), documentNo);
        // A failed select throws, so the caller never executes its pending transaction.
        if (builder.GetResult(ref dataTable) > 0)
        {
            // Throwing unwinds out of PostImportedOrders, so none of that post's queued commands
            // are executed.
            throw new InvalidOperationException();
        }
        foreach (DataRow dataRow in dataTable.Rows)
        {
            amount = ValueConverter.ToDecimal(dataRow[StringTable.Get(1043490056)]);
            debitAccount = ValueConverter.ToText(dataRow[StringTable.Get(1043470345)]);
            creditAccount = ValueConverter.ToText(dataRow[StringTable.Get(1043546260)]);
            // Rounds to AppConfig.ThreadCount decimals with MidpointRounding.AwayFromZero. With 2
            // decimals, 10.125 becomes 10.13 and -10.125 becomes -10.13.
            amount = Math.Round(amount, AppConfig.ThreadCount, MidpointRounding.AwayFromZero);
            if (amount > Decimal.Zero)
            {
                decimal debitAmount = amount;
                decimal creditAmount = amount;
                // When the tax code and configuration match, the debit side is reduced by
                // taxAmount while the credit keeps the full amount. With amount 100 and taxAmount
                // 15, debit is 85 and credit is 100.
                if (taxCode.Equals(StringTable.Get(1043578895)))
                {
                    decimal taxValue = taxAmount;
                    if (AppConfig.WarningTitle.Equals(StringTable.Get(1043517263)))
                    {
                        debitAmount -= taxValue;
                    }
                }
                // For this charge type, a matching configuration value replaces the row's debit
                // account with one mapped from the customer code.
                if (AppConfig.HintTitle == StringTable.Get(1043517263) && chargeType == StringTable.Get(1043495000))
                {
                    debitAccount = accounts.MapAccount(customerCode);
                }
                // Each write increments the shared lineIndex first, so these lines continue the
                // caller's numbering.
                this.lineIndex++;
                journal.WriteAmountLine(debitAccount, StringTable.Get(1043513410), debitAmount, ref this.lineIndex, ref builder);
                this.lineIndex++;
                journal.WriteAmountLine(creditAccount, StringTable.Get(1043513362), creditAmount, ref this.lineIndex, ref builder);
            }
        }
        postedAmount = amount;
    }

    /// <summary>
    /// Posts journal lines for one charge type. It queries rows through the builder using a key
    /// column and source chosen from five known types, and unknown types leave both empty. Two
    /// types take their amount from FetchRateAlternate. One type rebuilds its amount from
    /// adjustment, freight and tax. The remaining types post the row amount when it is positive.
    /// </summary>
    private void PostChargeLines(string documentNo, ref CommandBuilder builder, string chargeType, string taxCode, decimal taxAmount, decimal freightAmount, string side, ref JournalEntryWriter journal, string customerCode, decimal adjustment = 0m)
    {
        decimal amount = default(decimal);
        string account = string.Empty;
        AccountLookup accounts = new AccountLookup();
        string keyColumn = string.Empty;
        string sourceName = string.Empty;
        if (chargeType.Equals(StringTable.Get(1043495797)))
        {
            keyColumn = StringTable.Get(1043495779);
            sourceName = StringTable.Get(1043495700);
        }
        else if (chargeType.Equals(StringTable.Get(1043495000)))
        {
            keyColumn = StringTable.Get(1043495686);
            sourceName = StringTable.Get(1043495700);
        }
        else if (chargeType.Equals(StringTable.Get(1043495712)))
        {
            keyColumn = StringTable.Get(1043495725);
            sourceName = StringTable.Get(1043489999);
        }
        else if (chargeType.Equals(StringTable.Get(1043490045)))
        {
            keyColumn = StringTable.Get(1043490026);
            sourceName = StringTable.Get(1043489922);
        }
        else if (chargeType.Equals(StringTable.Get(1043489928)))
        {
            keyColumn = StringTable.Get(1043489979);
            sourceName = StringTable.Get(1043489883);
        }
        string query = StringTable.Get(1043547706) + keyColumn + StringTable.Get(1043546246) + sourceName + StringTable.Get(1043546616) + keyColumn;
        decimal rateAmount = default(decimal);
        DataTable dataTable = null;
        builder.StartBatch(CommandBuilder.CommandKind.Select);
        builder.SetFilter(query);
        builder.AddField(StringTable.Get(1043514066), documentNo);
        // A failed select throws, so the caller never executes its pending transaction.
        if (builder.GetResult(ref dataTable) > 0)
        {
            // Same as in PostTaxLines: the exception prevents the caller from reaching Execute.
            throw new InvalidOperationException();
        }
        foreach (DataRow dataRow in dataTable.Rows)
        {
            amount = ValueConverter.ToDecimal(dataRow[StringTable.Get(1043490056)]);
            // Uses the same rounding as PostTaxLines, with AppConfig.ThreadCount decimals and away
            // from zero. The rounded row amount is used only by the last branch, because the rate
            // and adjustment branches replace it.
            amount = Math.Round(amount, AppConfig.ThreadCount, MidpointRounding.AwayFromZero);
            account = ValueConverter.ToText(dataRow[StringTable.Get(1043490105)]);
            SalesRepository repository = new SalesRepository();
            if (chargeType.Equals(StringTable.Get(1043495797)) || chargeType.Equals(StringTable.Get(1043495000)))
            {
                // The rate comes from the repository call and is posted only when positive. The
                // account may be remapped from the customer code for one type under a
                // configuration flag.
                rateAmount = repository.FetchRateAlternate(documentNo, AppConfig.ErrorTitle, decimal.One, account, chargeType, ref builder);
                if (rateAmount > Decimal.Zero)
                {
                    if (AppConfig.HintTitle == StringTable.Get(1043517263) && chargeType == StringTable.Get(1043495000))
                    {
                        account = accounts.MapAccount(customerCode);
                    }
                    this.lineIndex++;
                    journal.WriteAmountLine(account, side, rateAmount, ref this.lineIndex, ref builder);
                }
                if (chargeType.Equals(StringTable.Get(1043495797)))
                {
                    // taxTotal grows by rateAmount for this type even when the rate was not
                    // positive and no line was written. A negative rate therefore lowers the base
                    // used by UpdateChargeTotals.
                    this.taxTotal += rateAmount;
                }
            }
            else if (chargeType.Equals(StringTable.Get(1043495712)))
            {
                // The amount is rebuilt from adjustment. With adjustment 500, freight 20 and tax
                // 30: the first tax code gives 500-20 = 480, the second gives 500+30-20 = 510, and
                // any other code gives 500. The result is posted whatever its sign.
                amount = adjustment;
                if (taxCode.Equals(StringTable.Get(1043578895)))
                {
                    amount -= freightAmount;
                }
                else if (taxCode.Equals(StringTable.Get(1043546502)))
                {
                    if (taxAmount > Decimal.Zero)
                    {
                        amount += taxAmount;
                    }
                    amount -= freightAmount;
                }
                this.lineIndex++;
                journal.WriteAmountLine(account, side, amount, ref this.lineIndex, ref builder);
            }
            else if (amount > Decimal.Zero)
            {
                this.lineIndex++;
                journal.WriteAmountLine(account, side, amount, ref this.lineIndex, ref builder);
            }
        }
    }

    /// <summary>
    /// Settles mode-5 charge slots after tax is known, then queues an update of all four charge
    /// amounts for the trimmed document number. With basis 1, the base is baseAmount minus taxTotal
    /// and negative results are clamped to 0. With rate 10, base 1000 and taxTotal 150, the result
    /// is 10/100*850 = 85. Slots in other modes are written as CalculateCharges left them.
    /// </summary>
    private void UpdateChargeTotals(string documentNo, decimal baseAmount, ref CommandBuilder builder)
    {
        if (this.chargeMode1 == 5)
        {
            if (this.chargeBasis1 == 1)
            {
                this.chargeAmount1 = this.chargeRate1 / new decimal(100) * (baseAmount - this.taxTotal);
                // When taxTotal exceeds the base, the product is negative, and the charge is
                // clamped to zero instead of reducing the total.
                if (this.chargeAmount1 < Decimal.Zero)
                {
                    this.chargeAmount1 = default(decimal);
                }
            }
            else
            {
                this.chargeAmount1 = this.chargeRate1;
            }
        }
        if (this.chargeMode2 == 5)
        {
            if (this.chargeBasis2 == 1)
            {
                this.chargeAmount2 = this.chargeRate2 / new decimal(100) * (baseAmount - this.taxTotal);
                if (this.chargeAmount2 < Decimal.Zero)
                {
                    this.chargeAmount2 = default(decimal);
                }
            }
            else
            {
                this.chargeAmount2 = this.chargeRate2;
            }
        }
        if (this.chargeMode3 == 5)
        {
            if (this.chargeBasis3 == 1)
            {
                this.chargeAmount3 = this.chargeRate3 / new decimal(100) * (baseAmount - this.taxTotal);
                if (this.chargeAmount3 < Decimal.Zero)
                {
                    this.chargeAmount3 = default(decimal);
                }
            }
            else
            {
                this.chargeAmount3 = this.chargeRate3;
            }
        }
        if (this.chargeMode4 == 5)
        {
            if (this.chargeBasis4 == 1)
            {
                this.chargeAmount4 = this.chargeRate4 / new decimal(100) * (baseAmount - this.taxTotal);
                if (this.chargeAmount4 < Decimal.Zero)
                {
                    this.chargeAmount4 = default(decimal);
                }
            }
            else
            {
                this.chargeAmount4 = this.chargeRate4;
            }
        }
        // The condition uses the trimmed number, so padded input still matches the stored row.
        string text = documentNo.Trim();
        builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043502037));
        builder.AddField(StringTable.Get(1043578288), this.chargeAmount1);
        builder.AddField(StringTable.Get(1043578274), this.chargeAmount2);
        builder.AddField(StringTable.Get(1043578284), this.chargeAmount3);
        builder.AddField(StringTable.Get(1043578206), this.chargeAmount4);
        builder.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), text, string.Empty);
        builder.EndBatch();
    }

    /// <summary>
    /// Deletes each requested document whose open amount is not positive. Every document gets its
    /// own CommandBuilder and its own Execute. Failures become rows in a returned table, and
    /// success adds no row. A query error aborts the whole call with a plain error string.
    /// Documents already processed in earlier iterations have been executed by then and stay that
    /// way.
    /// </summary>
    public string SettleOpenItems(string payload)
    {
        string documentNo;
        CommandBuilder builder;
        DataTable failureTable;
        int resultCode;
        string executeError;
        DataRow failureRow;
        Pelvonor.Database.XData xdata;
        string documentType;
        string json = string.Empty;
        resultCode = -1;
        SalesRepository repository = new SalesRepository();
        DataSet dataSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet request = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true));
        DataTable itemTable = request.Tables[StringTable.Get(1043527194)];
        // Failure table returned to the client, with the document number, a status of 1 and the
        // error text for each document that was not deleted.
        failureTable = new DataTable(StringTable.Get(1043527177));
        failureTable.Columns.Add(StringTable.Get(1043516248));
        failureTable.Columns.Add(StringTable.Get(1043527249));
        failureTable.Columns.Add(StringTable.Get(1043527210));
        // One XData instance serves every item. Its command text is set again for each document
        // before the open-amount query.
        xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);
        string queryError = string.Empty;
        executeError = string.Empty;
        decimal openAmount = default(decimal);
        foreach (DataRow item in itemTable.Rows)
        {
            documentNo = ValueConverter.ToText(item[StringTable.Get(1043516248)]);
            documentType = StringTable.Get(1043553565);
            string reference = ValueConverter.ToText(item[StringTable.Get(1043527082)]);
            queryError = string.Empty;
            executeError = string.Empty;
            // Per-item values are cleared so a document with no result row is treated as open
            // amount 0 and is deleted.
            openAmount = default(decimal);
            xdata.SQLCommand = StringTable.Get(1043546544);
            xdata.AddParameter(StringTable.Get(1043515707), documentNo);
            DataTable resultTable = null;
            resultCode = xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref resultTable, out queryError, true);
            if (resultCode > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, queryError);
            }
            // The last result row's value decides whether the document may be removed.
            foreach (DataRow resultRow in resultTable.Rows)
            {
                openAmount = ValueConverter.ToDecimal(resultRow[StringTable.Get(1043522017)]);
            }
            // A fresh builder per document means one document's failure leaves the others' deletes
            // unaffected.
            builder = new CommandBuilder();
            repository.QueueRemoveEntries(documentNo, documentType, ref builder);
            // ReverseLines reads the stored lines now, before the line delete queued below is
            // executed, so it still finds the rows to reverse.
            this.ReverseLines(documentNo, ref builder);
            repository.QueueRemovalByKind(string.Empty, documentNo, documentType, SalesRepository.LookupKind.Document, ref builder);
            // Only a zero or negative open amount allows deletion. Lines are deleted before the
            // header, and a two-field record for the document is written with the system user
            // name.
            if (openAmount <= Decimal.Zero)
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043552914));
                builder.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), documentNo, string.Empty);
                builder.EndBatch();
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043552709));
                builder.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), documentNo, string.Empty);
                builder.EndBatch();
                JournalEntryWriter journal = new JournalEntryWriter();
                journal.WriteTwoFieldRecord(documentNo, AppConfig.SystemUserName, ref builder);
                resultCode = builder.Execute(out executeError);
                builder = null;
            }
            else
            {
                // A positive open amount is refused without touching the database. The failure row
                // carries a fixed message.
                resultCode = -1;
                executeError = StringTable.Get(1043592812);
            }
            // Success writes an audit entry and skips the failure row. Failure falls through to
            // record it.
            if (resultCode == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteStatusEntry(AuditLogger.StatusCode.SalesOrder, documentType, StringTable.Get(1043546774), string.Empty, documentNo, AuditLogger.SortOrder.Deleted, AccessChecker.DefaultAttention, string.Empty, reference, AppConfig.SystemUserName, DateTime.Now);
                continue;
            }
            failureRow = failureTable.NewRow();
            // The document-number column holds the number followed directly by the error text,
            // while the last column repeats the error text alone.
            failureRow[StringTable.Get(1043516248)] = documentNo + executeError;
            failureRow[StringTable.Get(1043527249)] = 1;
            failureRow[StringTable.Get(1043527210)] = executeError;
            failureTable.Rows.Add(failureRow);
        }
        // When every document succeeds, the reply still contains the failure table, just with no
        // rows.
        dataSet.Tables.Add(failureTable);
        json = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);
        string encoded = remoteInvoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encoded;
    }

    /// <summary>
    /// Checks each row against the database for one check type and returns a message built from the
    /// check type on the first hit. It returns the empty string when rows is null, when there are
    /// no rows, or when no result row carries the matching marker value. Each row costs one query,
    /// and the query and parameter depend on the check type.
    /// </summary>
    public string FindDuplicateEntry(DataTable rows, string checkType)
    {
        Pelvonor.Database.XData xdata;
        string commandText;
        string errorMessageText = string.Empty;
        string documentNo;
        string itemCode = string.Empty;
        documentNo = string.Empty;
        commandText = string.Empty;
        if (rows == null)
        {
            return errorMessageText;
        }

        // A new XData per row, so parameters from one row's query do not stay on the next.
        foreach (DataRow dataRow in rows.Rows)
        {
            xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);
            if (checkType == StringTable.Get(1043495124))
            {
                itemCode = ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]);
                commandText = StringTable.Get(1043495196);
                xdata.SQLCommand = commandText;
                xdata.AddParameter(StringTable.Get(1043503529), itemCode);
            }
            else if (checkType == StringTable.Get(1043495646))
            {
                documentNo = ValueConverter.ToText(dataRow[StringTable.Get(1043516248)]);
                commandText = StringTable.Get(1043546765);
                xdata.SQLCommand = commandText;
                xdata.AddParameter(StringTable.Get(1043529131), documentNo);
            }
            else if (checkType == StringTable.Get(1043495111))
            {
                documentNo = ValueConverter.ToText(dataRow[StringTable.Get(1043516248)]);
                commandText = StringTable.Get(1043546667);
                xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);
                rows = null;
                xdata.SQLCommand = commandText;
                xdata.AddParameter(StringTable.Get(1043529131), documentNo);
            }
            DataTable resultTable = null;
            xdata.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref resultTable, true);
            // A result row counts as a hit only when one column equals a fixed marker value. Any
            // other value is skipped. The first hit ends the whole check.
            foreach (DataRow dataRow2 in resultTable.Rows)
            {
                if (!(ValueConverter.ToText(dataRow2[StringTable.Get(1043497247)]) == StringTable.Get(1043513850)))
                {
                    continue;
                }
                errorMessageText = StringTable.Get(1043495821) + checkType + StringTable.Get(1043495865);
                return errorMessageText;
            }
        }
        return errorMessageText;
    }

    /// <summary>
    /// Queues records that undo a document's stored lines before the document is deleted. It reads
    /// lines by document number and reverses each one by type. It then reverses one rate record
    /// using the account and amount from the last line read. A failed query or null table queues
    /// nothing.
    /// </summary>
    private void ReverseLines(string documentNo, ref CommandBuilder builder)
    {
        SalesRepository repository;
        DataTable dataTable;
        string account = string.Empty;
        decimal amount;
        amount = default(decimal);
        repository = new SalesRepository();
        string commandText = StringTable.Get(1043546978);
        Pelvonor.Database.XData xdata = new Pelvonor.Database.XData(DatabaseContext.Connection);
        xdata.SQLCommand = commandText;
        xdata.AddParameter(StringTable.Get(1043515707), documentNo);
        dataTable = null;
        if (xdata.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref dataTable, true) > 0)
        {
            return;
        }
        if (dataTable == null)
        {
            return;
        }

        foreach (DataRow dataRow in dataTable.Rows)
        {
            // Lines of the first type get a flagged record with negated quantity. Lines of the
            // second type get a zeroed status record plus a flagged record with positive quantity.
            // Lines of other types queue no per-line record.
            if (ValueConverter.ToText(dataRow[StringTable.Get(1043514045)]).Equals(StringTable.Get(1043547574)))
            {
                repository.QueueFlaggedRecord(ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]), ValueConverter.ToText(dataRow[StringTable.Get(1043495049)]), ValueConverter.ToText(dataRow[StringTable.Get(1043522171)]), decimal.MinusOne * ValueConverter.ToDecimal(dataRow[StringTable.Get(1043513866)]), ValueConverter.ToDecimal(dataRow[StringTable.Get(1043495082)]), ValueConverter.ToText(dataRow[StringTable.Get(1043521749)]), false, ref builder);
            }
            else
            {
                if (ValueConverter.ToText(dataRow[StringTable.Get(1043514045)]).Equals(StringTable.Get(1043547581)))
                {
                    repository.QueueZeroedStatusRecord(ValueConverter.ToText(dataRow[StringTable.Get(1043527328)]), documentNo, ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]), ref builder);
                    repository.QueueFlaggedRecord(ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]), ValueConverter.ToText(dataRow[StringTable.Get(1043495049)]), ValueConverter.ToText(dataRow[StringTable.Get(1043522171)]), ValueConverter.ToDecimal(dataRow[StringTable.Get(1043513866)]), ValueConverter.ToDecimal(dataRow[StringTable.Get(1043495082)]), ValueConverter.ToText(dataRow[StringTable.Get(1043521749)]), false, ref builder);
                }
            }
            // Overwritten on every row, so only the last line's account and amount reach the rate
            // reversal after the loop.
            account = ValueConverter.ToText(dataRow[StringTable.Get(1043579021)]);
            amount = ValueConverter.ToDecimal(dataRow[StringTable.Get(1043521717)]);
        }
        // A nonzero last amount is reversed by negating it, so 250 becomes -250. A zero amount, or
        // no lines at all, queues no rate record.
        if (amount != Decimal.Zero)
        {
            repository.QueueRateRecord(account, amount * decimal.MinusOne, ref builder);
        }
    }
}
