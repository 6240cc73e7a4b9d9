/*
 * Answers encrypted paging requests. Each public method decrypts the request, reads its parameters
 * from the last row of a named table and builds two SQL texts over two sources: a count-and-totals
 * query and a list query. The count result gives the total page count and checks the requested
 * page index. The list query is then limited to that page, and a one-row summary table plus the
 * page rows are serialized to indented JSON, encrypted and prefixed. The two public methods differ
 * only in the fragments of their select lists. Both write the shared pageIndex and pageCount
 * fields, so one instance should not serve overlapping calls.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;
internal sealed class PageReportBuilder {
    /// <summary>
    /// Total page count from the most recent call; overwritten on each call.
    /// </summary>
    private long pageCount;
    /// <summary>
    /// Requested page index. It is read from the request, reset to 0 when out of range, then used
    /// for both the summary row and the offset.
    /// </summary>
    private int pageIndex;
    public PageReportBuilder() {
    }
    /// <summary>
    /// Returns either the prefixed, encrypted JSON or, when a query fails, the plain error text
    /// joined to TextConstants.DefaultKey without encryption.
    /// </summary>
    public string BuildReport(string request) {
        new AccessChecker();
        string errorText = string.Empty;
        string listQuery = string.Empty;
        string countQuery = string.Empty;
        string json = string.Empty;
        string rangeStart = string.Empty;
        string rangeEnd = string.Empty;
        long recordCount = 0L;
        long totalPages = 0L;
        decimal firstTotal = default(decimal);
        decimal secondTotal = default(decimal);
        // The output DataSet collects the summary table first and the page rows second, and is
        // serialized in that order.
        DataSet result = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request must decrypt to JSON for a DataSet that holds the named table; if that table
        // is absent, the indexer yields null and the loop below throws.
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        string caption = string.Empty;
        DateTime date = DateTime.Now;
        // When several rows are present, only the last row's values remain. With no rows, date
        // stays DateTime.Now, the range stays empty and pageIndex keeps its value from an earlier
        // call.
        foreach (DataRow row in requestTable.Rows) {
            caption = ValueConverter.ToText(row[StringTable.att(1043517217)]);
            date = ValueConverter.ToDateTime(row[StringTable.att(1043522341)]);
            rangeStart = ValueConverter.ToText(row[StringTable.att(1043472802)]);
            rangeEnd = ValueConverter.ToText(row[StringTable.att(1043472722)]);
            this.pageIndex = ValueConverter.ToInt(row[StringTable.att(1043515603)]);
        }
        // The date is used twice: as formatted text spliced into the query, and as the first bound
        // parameter.
        string dateText = date.ToString(StringTable.att(1043502977));
        string firstSource = StringTable.att(1043476398);
        string secondSource = StringTable.att(1043476317);
        // The list query is two selects, one over each source, joined by a fixed fragment. Each
        // select gets its own range condition.
        listQuery = StringTable.att(1043476337) + dateText + StringTable.att(1043474547) + firstSource + StringTable.att(1043503258);
        listQuery += this.BuildFirstCondition(rangeStart, rangeEnd);
        listQuery += StringTable.att(1043475010);
        listQuery = listQuery + StringTable.att(1043475056) + dateText + StringTable.att(1043475270) + secondSource + StringTable.att(1043503258);
        listQuery += this.BuildSecondCondition(rangeStart, rangeEnd);
        // The count query has the same two-source shape as the list query, so its count and totals
        // match the rows the list query pages through.
        countQuery = StringTable.att(1043584386);
        countQuery = countQuery + StringTable.att(1043584361) + firstSource + StringTable.att(1043503258);
        countQuery += this.BuildFirstCondition(rangeStart, rangeEnd);
        countQuery += StringTable.att(1043475010);
        countQuery = countQuery + StringTable.att(1043584878) + secondSource + StringTable.att(1043503258);
        countQuery += this.BuildSecondCondition(rangeStart, rangeEnd);
        countQuery += StringTable.att(1043583399);
        XData countData = new XData(DatabaseContext.Connection);
        DataTable table = null;
        countData.SQLCommand = countQuery;
        // All three parameters are bound every time, even when both range strings are blank and no
        // condition refers to them.
        countData.AddParameter(StringTable.att(1043583323), date);
        countData.AddParameter(StringTable.att(1043475603), rangeStart);
        countData.AddParameter(StringTable.att(1043475613), rangeEnd);
        // A positive return value means failure. The method returns at once, with no summary table
        // and no encryption.
        if (countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref table, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }
        // If no row comes back, the count and both totals stay 0, which gives 0 pages below.
        if (table.Rows.Count > 0) {
            recordCount = Convert.ToInt64(table.Rows[0][StringTable.att(1043516129)]);
            firstTotal = Convert.ToDecimal(table.Rows[0][StringTable.att(1043475530)]);
            secondTotal = Convert.ToDecimal(table.Rows[0][StringTable.att(1043583307)]);
        }
        // Rounds up to whole pages: 45 records at page size 20 gives 45 % 20 = 5, so 2 + 1 = 3
        // pages; 40 records gives exactly 2.
        if (recordCount % AppConfig.PageSize == 0L) {
            totalPages = recordCount / AppConfig.PageSize;
        } else {
            totalPages = recordCount / AppConfig.PageSize + 1L;
        }
        this.pageCount = totalPages;
        // A requested index at or past the last page falls back to the first page. For example,
        // index 5 with 3 pages becomes 0. With 0 pages every index resets to 0.
        if (this.pageIndex + 1 > totalPages) {
            this.pageIndex = 0;
        }
        // The summary table reuses the request table's name and carries exactly one row: caption,
        // record count, page index, page count and the two totals.
        DataTable pageTable = new DataTable(StringTable.att(1043516561));
        pageTable.Columns.Add(StringTable.att(1043516141));
        pageTable.Columns.Add(StringTable.att(1043516056), typeof(long));
        pageTable.Columns.Add(StringTable.att(1043515603), typeof(int));
        pageTable.Columns.Add(StringTable.att(1043516041), typeof(long));
        pageTable.Columns.Add(StringTable.att(1043475530), typeof(decimal));
        pageTable.Columns.Add(StringTable.att(1043583307), typeof(decimal));
        DataRow pageRow = pageTable.NewRow();
        pageRow[StringTable.att(1043516141)] = caption;
        pageRow[StringTable.att(1043516056)] = recordCount;
        pageRow[StringTable.att(1043515603)] = this.pageIndex;
        pageRow[StringTable.att(1043516041)] = totalPages;
        pageRow[StringTable.att(1043475530)] = firstTotal;
        pageRow[StringTable.att(1043583307)] = secondTotal;
        pageTable.Rows.Add(pageRow);
        result.Tables.Add(pageTable);
        listQuery += StringTable.att(1043583354);
        // Appends the page size and the starting offset pageIndex × PageSize; page 2 at size 20
        // skips 40 rows. This must follow the reset above so the offset stays within the counted
        // records.
        listQuery = listQuery + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (this.pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        XData listData = new XData(DatabaseContext.Connection);
        table = null;
        listData.SQLCommand = listQuery;
        listData.AddParameter(StringTable.att(1043583323), date);
        listData.AddParameter(StringTable.att(1043475603), rangeStart);
        listData.AddParameter(StringTable.att(1043475613), rangeEnd);
        // The summary table is already built at this point, but on failure it is dropped and only
        // the error text is returned.
        if (listData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref table, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }
        result.Tables.Add(table);
        json = JsonConvert.SerializeObject(result, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        // The fixed prefix goes before the ciphertext; a caller has to strip it before decrypting.
        return StringTable.att(1043516894) + encrypted;
    }
    /// <summary>
    /// Follows the same steps, parameters, paging and output as BuildReport, and shares the same
    /// fields. Only the select-list fragments of the list and count queries differ.
    /// </summary>
    public string BuildSummary(string request) {
        new AccessChecker();
        string errorText = string.Empty;
        string listQuery = string.Empty;
        string countQuery = string.Empty;
        string json = string.Empty;
        string rangeStart = string.Empty;
        string rangeEnd = string.Empty;
        long recordCount = 0L;
        long totalPages = 0L;
        decimal firstTotal = default(decimal);
        decimal secondTotal = default(decimal);
        DataSet result = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        string caption = string.Empty;
        DateTime date = DateTime.Now;
        foreach (DataRow row in requestTable.Rows) {
            caption = ValueConverter.ToText(row[StringTable.att(1043517217)]);
            date = ValueConverter.ToDateTime(row[StringTable.att(1043522341)]);
            rangeStart = ValueConverter.ToText(row[StringTable.att(1043472802)]);
            rangeEnd = ValueConverter.ToText(row[StringTable.att(1043472722)]);
            this.pageIndex = ValueConverter.ToInt(row[StringTable.att(1043515603)]);
        }
        string dateText = date.ToString(StringTable.att(1043502977));
        string firstSource = StringTable.att(1043476398);
        string secondSource = StringTable.att(1043476317);
        // These fragments between the date text and the first source are where this query differs
        // from BuildReport's list query.
        listQuery = StringTable.att(1043476337) + dateText + StringTable.att(1043583241) + firstSource + StringTable.att(1043503258);
        listQuery += this.BuildFirstCondition(rangeStart, rangeEnd);
        listQuery += StringTable.att(1043475010);
        listQuery = listQuery + StringTable.att(1043475056) + dateText + StringTable.att(1043583747) + secondSource + StringTable.att(1043503258);
        listQuery += this.BuildSecondCondition(rangeStart, rangeEnd);
        countQuery = StringTable.att(1043584386);
        // The count query's select fragments also differ from BuildReport's, but the closing
        // fragment and the total columns read afterwards are the same.
        countQuery = countQuery + StringTable.att(1043586370) + firstSource + StringTable.att(1043503258);
        countQuery += this.BuildFirstCondition(rangeStart, rangeEnd);
        countQuery += StringTable.att(1043475010);
        countQuery = countQuery + StringTable.att(1043586942) + secondSource + StringTable.att(1043503258);
        countQuery += this.BuildSecondCondition(rangeStart, rangeEnd);
        countQuery += StringTable.att(1043583399);
        XData countData = new XData(DatabaseContext.Connection);
        DataTable table = null;
        countData.SQLCommand = countQuery;
        countData.AddParameter(StringTable.att(1043583323), date);
        countData.AddParameter(StringTable.att(1043475603), rangeStart);
        countData.AddParameter(StringTable.att(1043475613), rangeEnd);
        if (countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref table, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }
        if (table.Rows.Count > 0) {
            recordCount = Convert.ToInt64(table.Rows[0][StringTable.att(1043516129)]);
            firstTotal = Convert.ToDecimal(table.Rows[0][StringTable.att(1043475530)]);
            secondTotal = Convert.ToDecimal(table.Rows[0][StringTable.att(1043583307)]);
        }
        if (recordCount % AppConfig.PageSize == 0L) {
            totalPages = recordCount / AppConfig.PageSize;
        } else {
            totalPages = recordCount / AppConfig.PageSize + 1L;
        }
        this.pageCount = totalPages;
        // Same fallback as in BuildReport: an index past the last page is reset to the first page.
        if (this.pageIndex + 1 > totalPages) {
            this.pageIndex = 0;
        }
        DataTable pageTable = new DataTable(StringTable.att(1043516561));
        pageTable.Columns.Add(StringTable.att(1043516141));
        pageTable.Columns.Add(StringTable.att(1043516056), typeof(long));
        pageTable.Columns.Add(StringTable.att(1043515603), typeof(int));
        pageTable.Columns.Add(StringTable.att(1043516041), typeof(long));
        pageTable.Columns.Add(StringTable.att(1043475530), typeof(decimal));
        pageTable.Columns.Add(StringTable.att(1043583307), typeof(decimal));
        DataRow pageRow = pageTable.NewRow();
        pageRow[StringTable.att(1043516141)] = caption;
        pageRow[StringTable.att(1043516056)] = recordCount;
        pageRow[StringTable.att(1043515603)] = this.pageIndex;
        pageRow[StringTable.att(1043516041)] = totalPages;
        pageRow[StringTable.att(1043475530)] = firstTotal;
        pageRow[StringTable.att(1043583307)] = secondTotal;
        pageTable.Rows.Add(pageRow);
        result.Tables.Add(pageTable);
        listQuery += StringTable.att(1043583354);
        listQuery = listQuery + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (this.pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        XData listData = new XData(DatabaseContext.Connection);
        table = null;
        listData.SQLCommand = listQuery;
        listData.AddParameter(StringTable.att(1043583323), date);
        listData.AddParameter(StringTable.att(1043475603), rangeStart);
        listData.AddParameter(StringTable.att(1043475613), rangeEnd);
        if (listData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref table, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }
        result.Tables.Add(table);
        json = JsonConvert.SerializeObject(result, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }
    /// <summary>
    /// Adds the first source's range condition only when both bounds are non-blank after trimming.
    /// If either bound is blank, an empty string comes back and the select covers the whole source.
    /// A null bound throws on Trim.
    /// </summary>
    private string BuildFirstCondition(string rangeStart, string rangeEnd) {
        string condition = string.Empty;
        if (!rangeStart.Trim().Equals(string.Empty)) {
            if (!rangeEnd.Trim().Equals(string.Empty)) {
                condition += StringTable.att(1043476371);
            }
        }
        return condition;
    }
    /// <summary>
    /// Uses the same both-bounds rule as BuildFirstCondition, but returns the fragment written for
    /// the second source.
    /// </summary>
    private string BuildSecondCondition(string rangeStart, string rangeEnd) {
        string condition = string.Empty;
        if (!rangeStart.Trim().Equals(string.Empty)) {
            if (!rangeEnd.Trim().Equals(string.Empty)) {
                condition += StringTable.att(1043585454);
            }
        }
        return condition;
    }
}
