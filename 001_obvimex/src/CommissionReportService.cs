/*
 * Answers encrypted report and lookup requests and works out commission amounts. Each public Load
 * method decrypts the request through RemoteInvoker and reads its parameters from a named table in
 * the deserialized DataSet. It then runs one or more parameterised XData queries, adds each result
 * table to one DataSet, and serializes, encrypts and returns it behind a fixed prefix; a query
 * error returns the default key joined to the error text instead. The commission methods share
 * per-slot state in fields: ComputeSlotAmounts fills the four slot amounts from each slot's basis
 * and rate mode, ProcessCommissionLevel writes journal lines and adds to deductedTotal, and
 * WriteSlotResults computes basis-5 slots from whatever deductedTotal holds by then and queues an
 * update of all four amounts.
 */
using System;
using System.Linq;
using System.Data;
using Pelvonor.Database;
using Newtonsoft.Json;

internal sealed partial class CommissionReportService
{
    /// <summary>
    /// Page count from the latest LoadPagedData call, computed from the matching row count and
    /// AppConfig.PageSize.
    /// </summary>
    private long pageCount;
    /// <summary>
    /// Zero-based page requested by the caller; LoadPagedData resets it to 0 when it is past the
    /// last page. Because it is a field, a request with no rows keeps the value from an earlier
    /// call.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Computed commission for each of the four slots, rewritten by ComputeSlotAmounts and
    /// WriteSlotResults and written out by WriteSlotResults.
    /// </summary>
    private decimal slotOneAmount;
    private decimal slotTwoAmount;
    private decimal slotThreeAmount;
    private decimal slotFourAmount;
    private decimal runningTotal;
    /// <summary>
    /// Basis code per slot, used as follows in the shown code: 0 and 5 keep their amount through
    /// ComputeSlotAmounts, 1 sums per row, 2 uses baseAmount, 3 sums GetRateValue per row, 4 uses
    /// gross minus reduction, and 5 is set in WriteSlotResults.
    /// </summary>
    private int slotOneBasis;
    private int slotTwoBasis;
    private int slotThreeBasis;
    private int slotFourBasis;
    /// <summary>
    /// Rate mode per slot: 1 treats the slot rate as a percentage of the basis amount. For bases 2,
    /// 4 and 5 any other mode takes the rate as a flat amount; for basis 1 only mode 2 adds a flat
    /// amount and other modes add nothing.
    /// </summary>
    private int slotOneRateMode;
    private int slotTwoRateMode;
    private int slotThreeRateMode;
    private int slotFourRateMode;
    /// <summary>
    /// Rate per slot, read as a percentage or a flat amount depending on the matching rate mode.
    /// </summary>
    private decimal slotOneRate;
    private decimal slotTwoRate;
    private decimal slotThreeRate;
    private decimal slotFourRate;
    /// <summary>
    /// Running sum of commissions from one level kind in ProcessCommissionLevel; WriteSlotResults
    /// subtracts it from the total before applying basis-5 percentages.
    /// </summary>
    private decimal deductedTotal;
    private CommissionCalculator receiptFormatter;
    private string pendingMessage = string.Empty;
    private string fallbackLabel = string.Empty;
    private string lastStatus = string.Empty;
    private string defaultCode = string.Empty;

    /// <summary>
    /// Returns one page of rows that match a keyword, preceded by a page-info table holding the
    /// keyword, matching row count, page index and page count. The mode argument can append one of
    /// two extra filter clauses.
    /// </summary>
    public string LoadPagedData(string request, string mode)
    {
        string simpanErrMsg = string.Empty;
        string sqlData = string.Empty;
        string sqlCount = string.Empty;
        string jsonText = string.Empty;
        long ProdPage = 0;
        long ProdMaxPage = 0;
        // Never changed here, so the page-info table's last column always gets zero.
        decimal reservedValue = decimal.Zero;

        DataSet tabl = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request must decrypt to a DataSet containing the named parameter table, or the
        // lookup yields null and the loop below fails.
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        string keyword = string.Empty;
        // Each row overwrites the values, so only the last row's keyword and page index count.
        foreach (DataRow row in requestTable.Rows)
        {
            keyword = ValueConverter.ToText(row[StringTable.att(1043517217)]);
            pageIndex = ValueConverter.ToInt(row[StringTable.att(1043515603)]);
        }

        string whereText = string.Empty;
        sqlData = StringTable.att(1043565050);
        sqlCount = StringTable.att(1043564838);
        whereText = StringTable.att(1043565140);
        whereText += StringTable.att(1043496047);
        // A mode matching neither value adds no extra clause.
        if (mode == StringTable.att(1043478057))
        {
            whereText += StringTable.att(1043570025);
        }
        else if (mode == StringTable.att(1043478486))
        {
            whereText += StringTable.att(1043569978);
        }
        // The count and data queries share the same filter text so the count matches the rows that
        // can be paged.
        sqlData += whereText;
        sqlCount += whereText;

        // The keyword is wrapped on both sides with the same fixed text and bound to four
        // parameters in each query.
        string likeKeyword = StringTable.att(1043515688) + keyword + StringTable.att(1043515688);

        XData countQuery = new XData(DatabaseContext.Connection);
        DataTable resultTable = null;
        countQuery.SQLCommand = sqlCount;
        countQuery.AddParameter(StringTable.att(1043529131), likeKeyword);
        countQuery.AddParameter(StringTable.att(1043479835), likeKeyword);
        countQuery.AddParameter(StringTable.att(1043580419), likeKeyword);
        countQuery.AddParameter(StringTable.att(1043529048), likeKeyword);
        // The system user name is bound in both queries alongside the keyword.
        countQuery.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        // A result above zero means the query failed; the error text goes back to the caller and
        // no page is built.
        if (countQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref resultTable, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        // With no result row the count stays 0, which gives 0 pages below.
        if (resultTable.Rows.Count > 0)
        {
            ProdPage = Convert.ToInt64(resultTable.Rows[0][StringTable.att(1043516129)]);
        }

        // Ceiling division: with PageSize 20, a count of 45 gives 45 / 20 = 2 plus 1 = 3 pages,
        // while 40 gives exactly 2. PageSize must be nonzero or the modulo throws.
        if (ProdPage % AppConfig.PageSize == 0)
        {
            ProdMaxPage = ProdPage / AppConfig.PageSize;
        }
        else
        {
            ProdMaxPage = ProdPage / AppConfig.PageSize + 1;
        }
        pageCount = ProdMaxPage;
        // The index is zero-based, so with 3 pages index 3 gives 4 > 3 and falls back to 0; with 0
        // pages any index falls back to 0.
        if (pageIndex + 1 > ProdMaxPage)
        {
            pageIndex = 0;
        }

        // The page-info table reuses the request table's name, so the caller can read it the same
        // way it wrote the request.
        DataTable pageInfo = new DataTable(StringTable.att(1043516561));
        pageInfo.Columns.Add(StringTable.att(1043516141));
        pageInfo.Columns.Add(StringTable.att(1043516056), typeof(long));
        pageInfo.Columns.Add(StringTable.att(1043515603), typeof(int));
        pageInfo.Columns.Add(StringTable.att(1043516041), typeof(long));
        pageInfo.Columns.Add(StringTable.att(1043495999), typeof(long));
        DataRow infoRow = pageInfo.NewRow();
        infoRow[StringTable.att(1043516141)] = keyword;
        infoRow[StringTable.att(1043516056)] = ProdPage;
        infoRow[StringTable.att(1043515603)] = pageIndex;
        infoRow[StringTable.att(1043516041)] = ProdMaxPage;
        infoRow[StringTable.att(1043495999)] = reservedValue;
        pageInfo.Rows.Add(infoRow);
        tabl.Tables.Add(pageInfo);

        // A fixed clause is appended, then a window built from PageSize and pageIndex × PageSize;
        // for example, index 2 with PageSize 20 places 40 after 20.
        sqlData += StringTable.att(1043495983);
        sqlData = sqlData + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);

        // A fresh XData object is used so the data query gets its own parameter list, bound with
        // the same five values as the count query.
        XData dataQuery = new XData(DatabaseContext.Connection);
        resultTable = null;
        dataQuery.SQLCommand = sqlData;
        dataQuery.AddParameter(StringTable.att(1043529131), likeKeyword);
        dataQuery.AddParameter(StringTable.att(1043479835), likeKeyword);
        dataQuery.AddParameter(StringTable.att(1043580419), likeKeyword);
        dataQuery.AddParameter(StringTable.att(1043529048), likeKeyword);
        dataQuery.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        if (dataQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref resultTable, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        // The DataSet now holds the page-info table first and the page rows second.
        tabl.Tables.Add(resultTable);

        jsonText = JsonConvert.SerializeObject(tabl, Formatting.Indented);
        // The second argument to EncryptText matches the one passed to DecryptText on the request.
        string encrypted = invoker.EncryptText(jsonText, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Returns rows for one node and series value, read from the request's parameter table.
    /// </summary>
    public string LoadLookupData(string request)
    {
        DataSet tabl = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        string decrypted = invoker.DecryptText(request, true);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(decrypted).Tables[StringTable.att(1043516561)];
        string seri = string.Empty;
        string node = string.Empty;
        // Only the last request row's values are kept.
        foreach (DataRow row in requestTable.Rows)
        {
            node = ValueConverter.ToText(row[StringTable.att(1043527082)]);
            seri = ValueConverter.ToText(row[StringTable.att(1043502192)]);
        }
        string simpanErrMsg = string.Empty;

        string sqlText = string.Empty;
        string jsonText = string.Empty;

        sqlText = StringTable.att(1043565553);
        XData query = new XData(DatabaseContext.Connection);
        {
            DataTable tablDetailJurnal = null;
            query.SQLCommand = sqlText;
            // The series value is upper-cased before binding, so the request's letter case does
            // not change which rows match.
            query.AddParameter(StringTable.att(1043502566), seri.ToUpper());
            query.AddParameter(StringTable.att(1043565388), node);
            if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref tablDetailJurnal, out simpanErrMsg, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
            }
            // The result is the only table in the returned DataSet.
            tabl.Tables.Add(tablDetailJurnal);
            jsonText = JsonConvert.SerializeObject(tabl, Formatting.Indented);
            string encrypted = invoker.EncryptText(jsonText, true);
            return StringTable.att(1043516894) + encrypted;
        }
    }

    /// <summary>
    /// Returns detail rows for one id and node, read from the request's parameter table.
    /// </summary>
    public string LoadDetailData(string request)
    {
        DataSet tabl = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        string decrypted = invoker.DecryptText(request, true);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(decrypted).Tables[StringTable.att(1043516561)];
        string eid = string.Empty;
        string node = string.Empty;
        // Only the last request row's values are kept.
        foreach (DataRow row in requestTable.Rows)
        {
            eid = ValueConverter.ToText(row[StringTable.att(1043483248)]);
            node = ValueConverter.ToText(row[StringTable.att(1043522239)]);
        }
        string simpanErrMsg = string.Empty;

        string sqlText = string.Empty;
        string jsonText = string.Empty;

        sqlText = StringTable.att(1043565436);
        XData query = new XData(DatabaseContext.Connection);
        {
            DataTable tablDetailJurnal = null;
            query.SQLCommand = sqlText;
            query.AddParameter(StringTable.att(1043483537), eid);
            query.AddParameter(StringTable.att(1043503529), node);
            if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref tablDetailJurnal, out simpanErrMsg, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
            }
            // The result is the only table in the returned DataSet.
            tabl.Tables.Add(tablDetailJurnal);
            tablDetailJurnal = null;
            jsonText = JsonConvert.SerializeObject(tabl, Formatting.Indented);
            string encrypted = invoker.EncryptText(jsonText, true);
            return StringTable.att(1043516894) + encrypted;
        }
    }

    /// <summary>
    /// Builds a two-table summary for one document number. Two existence checks each choose one of
    /// two SQL fragments, so the main query has four possible forms; a second, fixed query follows.
    /// </summary>
    public string LoadSummaryReport(string request)
    {
        string sqlText = string.Empty;
        XData query;
        string simpanErrMsg = string.Empty;
        sqlText = string.Empty;

        DataTable tablDetailJurnal;
        DataSet tabl = new DataSet(StringTable.att(1043516645));

        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        string decrypted = invoker.DecryptText(request, true);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(decrypted).Tables[StringTable.att(1043516561)];

        string waktu, jsonText;

        string documentNo = string.Empty;

        // Only the last request row's document number is used.
        foreach (DataRow row in requestTable.Rows)
        {
            documentNo = ValueConverter.ToText(row[StringTable.att(1043516248)]);
        }
        sqlText = StringTable.att(1043576036);
        query = new XData(DatabaseContext.Connection);
        DataTable checkTable = null;
        query.SQLCommand = sqlText;
        query.AddParameter(StringTable.att(1043529131), documentNo);
        string headerSource = string.Empty;
        // The first check's row count chooses the header fragment: one fragment when any row
        // exists, the other when none do.
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043502037), ref checkTable, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        if (checkTable.Rows.Count > 0)
        {
            headerSource = StringTable.att(1043575934);
        }
        else
        {
            headerSource = StringTable.att(1043576277);
        }

        // The second check reuses the same query object with new SQL and chooses the detail
        // fragment the same way.
        sqlText = StringTable.att(1043576207);
        checkTable = null;
        query.SQLCommand = sqlText;
        query.AddParameter(StringTable.att(1043529131), documentNo);
        string detailSource = string.Empty;
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043502037), ref checkTable, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        if (checkTable.Rows.Count > 0)
        {
            detailSource = StringTable.att(1043576073);
        }
        else
        {
            detailSource = StringTable.att(1043576527);
        }

        // Composed as fixed prefix, header fragment, detail fragment, fixed suffix; for example,
        // rows found only in the first check give the first header fragment with the second detail
        // fragment.
        sqlText = StringTable.att(1043576452) + headerSource + detailSource + StringTable.att(1043575003);
        query = new XData(DatabaseContext.Connection);

        tablDetailJurnal = null;

        query.SQLCommand = sqlText;

        query.AddParameter(StringTable.att(1043529131), documentNo);

        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043502037), ref tablDetailJurnal, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }

        tabl.Tables.Add(tablDetailJurnal);

        tablDetailJurnal = null;

        // This second query does not depend on the checks; its table is added after the main one.
        sqlText = StringTable.att(1043574900);
        query = new XData(DatabaseContext.Connection);

        tablDetailJurnal = null;

        query.SQLCommand = sqlText;

        query.AddParameter(StringTable.att(1043529131), documentNo);

        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043496764), ref tablDetailJurnal, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }

        tabl.Tables.Add(tablDetailJurnal);

        jsonText = JsonConvert.SerializeObject(tabl, Formatting.Indented);

        waktu = invoker.EncryptText(jsonText, true);
        return StringTable.att(1043516894) + waktu;
    }

    /// <summary>
    /// Builds a statement for one document in three or four tables. It uses the same two existence
    /// checks as LoadSummaryReport, fills two columns per main row through CommissionCalculator,
    /// adds optional columns chosen by the print mode, and ends with a lookup keyed by the template
    /// code.
    /// </summary>
    public string LoadStatementReport(string request)
    {
        string sqlText = string.Empty;
        string simpanErrMsg = string.Empty;
        string documentNo = string.Empty;
        string printMode = string.Empty;
        string headerSource = string.Empty;
        string detailSource = string.Empty;
        string templateCode = string.Empty;
        string optionalColumns = string.Empty;
        string jsonText = string.Empty;

        DataSet tabl = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        string decrypted = invoker.DecryptText(request, true);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(decrypted).Tables[StringTable.att(1043516561)];
        // Only the last request row's document number and print mode are used.
        foreach (DataRow row in requestTable.Rows)
        {
            documentNo = ValueConverter.ToText(row[StringTable.att(1043516248)]);
            printMode = ValueConverter.ToText(row[StringTable.att(1043504206)]);
        }

        sqlText = StringTable.att(1043576036);
        XData query = new XData(DatabaseContext.Connection);
        DataTable checkTable = null;
        query.SQLCommand = sqlText;
        query.AddParameter(StringTable.att(1043529131), documentNo);
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043502037), ref checkTable, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        if (checkTable.Rows.Count > 0)
        {
            headerSource = StringTable.att(1043575934);
        }
        else
        {
            headerSource = StringTable.att(1043576277);
        }

        sqlText = StringTable.att(1043576207);
        checkTable = null;
        query.SQLCommand = sqlText;
        query.AddParameter(StringTable.att(1043529131), documentNo);
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043502037), ref checkTable, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        if (checkTable.Rows.Count > 0)
        {
            detailSource = StringTable.att(1043576073);
        }
        else
        {
            detailSource = StringTable.att(1043576527);
        }

        // Same four-way composition as in LoadSummaryReport, with a different fixed prefix.
        sqlText = StringTable.att(1043575221) + headerSource + detailSource + StringTable.att(1043575003);
        query = new XData(DatabaseContext.Connection);
        DataTable tablDetailJurnal = null;
        query.SQLCommand = sqlText;
        query.AddParameter(StringTable.att(1043529131), documentNo);
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043502037), ref tablDetailJurnal, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        // Each row's template code, amount and date go to a new CommissionCalculator. The rendered
        // text and the static CommissionCalculator.RateMode read right after rendering are written
        // back into the row before the table is added.
        foreach (DataRow row in tablDetailJurnal.Rows)
        {
            // templateCode keeps the last row's value after the loop and feeds the final template
            // query; with no rows it keeps its initial value.
            templateCode = ValueConverter.ToText(row[StringTable.att(1043521571)]);
            decimal amount = ValueConverter.ToDecimal(row[StringTable.att(1043575696)]);
            DateTime docDate = ValueConverter.ToDateTime(row[StringTable.att(1043514035)]);
            CommissionCalculator calculator = new CommissionCalculator();
            string rendered = calculator.RenderTemplate(docDate, amount, templateCode);
            row[StringTable.att(1043575681)] = CommissionCalculator.RateMode;
            row[StringTable.att(1043575728)] = rendered;
        }
        tabl.Tables.Add(tablDetailJurnal);
        tablDetailJurnal = null;

        // When printMode equals the set value, an extra column fragment goes between the fixed
        // prefix and suffix; otherwise a different fixed fragment is used.
        optionalColumns = printMode.Equals(StringTable.att(1043513850)) ? StringTable.att(1043575712) : StringTable.att(1043521293);
        sqlText = StringTable.att(1043575647) + optionalColumns + StringTable.att(1043575597);
        query = new XData(DatabaseContext.Connection);
        tablDetailJurnal = null;
        query.SQLCommand = sqlText;
        query.AddParameter(StringTable.att(1043529131), documentNo);
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043496764), ref tablDetailJurnal, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        tabl.Tables.Add(tablDetailJurnal);

        // The template query runs on its own, keyed only by templateCode, and its table is added
        // last.
        sqlText = StringTable.att(1043577931);
        query = new XData(DatabaseContext.Connection);
        tablDetailJurnal = null;
        query.SQLCommand = sqlText;
        query.AddParameter(StringTable.att(1043483537), templateCode);
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043482652), ref tablDetailJurnal, out simpanErrMsg, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, simpanErrMsg);
        }
        tabl.Tables.Add(tablDetailJurnal);

        jsonText = JsonConvert.SerializeObject(tabl, Formatting.Indented);
        string encrypted = invoker.EncryptText(jsonText, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Sets the four slot amounts from their basis codes, rate modes and rates. It uses the fixed
    /// amounts passed in and, for per-row bases, the rows of the given table. The result is left in
    /// the slot fields for WriteSlotResults.
    /// </summary>
    private void ComputeSlotAmounts(DataTable rows, decimal baseAmount, decimal grossAmount, decimal reduction)
    {
        // Slots with basis 0 or 5 are not reset, so they keep any amount set before this call;
        // every other basis starts from zero.
        if (slotOneBasis != 0 && slotOneBasis != 5)
        {
            slotOneAmount = decimal.Zero;
        }
        if (slotTwoBasis != 0 && slotTwoBasis != 5)
        {
            slotTwoAmount = decimal.Zero;
        }
        if (slotThreeBasis != 0 && slotThreeBasis != 5)
        {
            slotThreeAmount = decimal.Zero;
        }
        if (slotFourBasis != 0 && slotFourBasis != 5)
        {
            slotFourAmount = decimal.Zero;
        }

        // Basis 2 uses baseAmount: in mode 1 a rate of 5 on 2000 gives 5 / 100 × 2000 = 100; in
        // any other mode the rate itself is the amount.
        if (slotOneBasis == 2)
        {
            if (slotOneRateMode == 1)
            {
                slotOneAmount = slotOneRate / 100m * baseAmount;
            }
            else
            {
                slotOneAmount = slotOneRate;
            }
        }
        if (slotTwoBasis == 2)
        {
            if (slotTwoRateMode == 1)
            {
                slotTwoAmount = slotTwoRate / 100m * baseAmount;
            }
            else
            {
                slotTwoAmount = slotTwoRate;
            }
        }
        if (slotThreeBasis == 2)
        {
            if (slotThreeRateMode == 1)
            {
                slotThreeAmount = slotThreeRate / 100m * baseAmount;
            }
            else
            {
                slotThreeAmount = slotThreeRate;
            }
        }
        if (slotFourBasis == 2)
        {
            if (slotFourRateMode == 1)
            {
                slotFourAmount = slotFourRate / 100m * baseAmount;
            }
            else
            {
                slotFourAmount = slotFourRate;
            }
        }

        // Basis 4 applies to gross minus reduction: a 10 percent rate on 1500 − 300 gives 120; a
        // negative difference gives a negative amount, as nothing clamps it here.
        if (slotOneBasis == 4)
        {
            if (slotOneRateMode == 1)
            {
                slotOneAmount = slotOneRate / 100m * (grossAmount - reduction);
            }
            else
            {
                slotOneAmount = slotOneRate;
            }
        }
        if (slotTwoBasis == 4)
        {
            if (slotTwoRateMode == 1)
            {
                slotTwoAmount = slotTwoRate / 100m * (grossAmount - reduction);
            }
            else
            {
                slotTwoAmount = slotTwoRate;
            }
        }
        if (slotThreeBasis == 4)
        {
            if (slotThreeRateMode == 1)
            {
                slotThreeAmount = slotThreeRate / 100m * (grossAmount - reduction);
            }
            else
            {
                slotThreeAmount = slotThreeRate;
            }
        }
        if (slotFourBasis == 4)
        {
            if (slotFourRateMode == 1)
            {
                slotFourAmount = slotFourRate / 100m * (grossAmount - reduction);
            }
            else
            {
                slotFourAmount = slotFourRate;
            }
        }

        // With no row table, basis 1 and 3 slots stay at the zero set above.
        if (rows == null)
        {
            return;
        }
        foreach (DataRow row in rows.Rows)
        {
            // Basis 1 accumulates per row: mode 1 adds the rate percentage of the row's value
            // column, and mode 2 adds the flat rate once per row, so rate 2 over three rows adds
            // 6.
            if (slotOneBasis == 1)
            {
                if (slotOneRateMode == 1)
                {
                    slotOneAmount += slotOneRate / 100m * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
                }
                else if (slotOneRateMode == 2)
                {
                    slotOneAmount += slotOneRate;
                }
            }
            if (slotTwoBasis == 1)
            {
                if (slotTwoRateMode == 1)
                {
                    slotTwoAmount += slotTwoRate / 100m * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
                }
                else if (slotTwoRateMode == 2)
                {
                    slotTwoAmount += slotTwoRate;
                }
            }
            if (slotThreeBasis == 1)
            {
                if (slotThreeRateMode == 1)
                {
                    slotThreeAmount += slotThreeRate / 100m * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
                }
                else if (slotThreeRateMode == 2)
                {
                    slotThreeAmount += slotThreeRate;
                }
            }
            if (slotFourBasis == 1)
            {
                if (slotFourRateMode == 1)
                {
                    slotFourAmount += slotFourRate / 100m * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
                }
                else if (slotFourRateMode == 2)
                {
                    slotFourAmount += slotFourRate;
                }
            }
            // Basis 3 ignores the rate mode and adds GetRateValue for the row's item, unit and
            // quantity. This runs one database query per row for each basis-3 slot.
            if (slotOneBasis == 3)
            {
                slotOneAmount += GetRateValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
            }
            if (slotTwoBasis == 3)
            {
                slotTwoAmount += GetRateValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
            }
            if (slotThreeBasis == 3)
            {
                slotThreeAmount += GetRateValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
            }
            if (slotFourBasis == 3)
            {
                slotFourAmount += GetRateValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
            }
        }
    }

    /// <summary>
    /// Completes basis-5 slots, then adds to the command an update batch that writes all four slot
    /// amounts for the document.
    /// </summary>
    private void WriteSlotResults(string documentNo, decimal totalAmount, ref CommandBuilder command)
    {
        // In mode 1 a basis-5 slot takes the rate percentage of totalAmount minus deductedTotal
        // and is clamped at zero: rate 10 with total 1000 and deducted 1200 gives −20, stored as
        // 0. A flat rate is used as is.
        if (slotOneBasis == 5)
        {
            if (slotOneRateMode == 1)
            {
                slotOneAmount = slotOneRate / 100m * (totalAmount - deductedTotal);
                if (slotOneAmount < decimal.Zero)
                {
                    slotOneAmount = decimal.Zero;
                }
            }
            else
            {
                slotOneAmount = slotOneRate;
            }
        }
        if (slotTwoBasis == 5)
        {
            if (slotTwoRateMode == 1)
            {
                slotTwoAmount = slotTwoRate / 100m * (totalAmount - deductedTotal);
                if (slotTwoAmount < decimal.Zero)
                {
                    slotTwoAmount = decimal.Zero;
                }
            }
            else
            {
                slotTwoAmount = slotTwoRate;
            }
        }
        if (slotThreeBasis == 5)
        {
            if (slotThreeRateMode == 1)
            {
                slotThreeAmount = slotThreeRate / 100m * (totalAmount - deductedTotal);
                if (slotThreeAmount < decimal.Zero)
                {
                    slotThreeAmount = decimal.Zero;
                }
            }
            else
            {
                slotThreeAmount = slotThreeRate;
            }
        }
        if (slotFourBasis == 5)
        {
            if (slotFourRateMode == 1)
            {
                slotFourAmount = slotFourRate / 100m * (totalAmount - deductedTotal);
                if (slotFourAmount < decimal.Zero)
                {
                    slotFourAmount = decimal.Zero;
                }
            }
            else
            {
                slotFourAmount = slotFourRate;
            }
        }

        // The document number is trimmed so surrounding spaces do not affect the match in the
        // update condition.
        string key = documentNo.Trim();
        // The batch is added to the shared command; this method does not run it.
        command.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043502037));
        command.AddField(StringTable.att(1043578288), slotOneAmount);
        command.AddField(StringTable.att(1043578274), slotTwoAmount);
        command.AddField(StringTable.att(1043578284), slotThreeAmount);
        command.AddField(StringTable.att(1043578206), slotFourAmount);
        command.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), key, string.Empty);
        command.EndBatch();
    }

    /// <summary>
    /// Looks up the rate for an item and unit and multiplies it by the quantity. Only the last
    /// returned row's rate is used, and with no rows the result is 0.
    /// </summary>
    public decimal GetRateValue(string itemCode, string unitCode, decimal quantity)
    {
        XData query = new XData(DatabaseContext.Connection) { SQLCommand = StringTable.att(1043578184) };
        query.AddParameter(StringTable.att(1043503529), itemCode);
        query.AddParameter(StringTable.att(1043480242), unitCode);
        DataTable rateTable = null;
        // This call has no error-text output, and its result is not checked before the rows are
        // read.
        query.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref rateTable, true);
        decimal rate = decimal.Zero;
        foreach (DataRow row in rateTable.Rows)
        {
            rate = ValueConverter.ToDecimal(row[StringTable.att(1043500495)]);
        }
        return rate * quantity;
    }

    /// <summary>
    /// Writes journal lines for one commission level of a source document. levelKind picks the
    /// amount and key columns and how each returned row becomes an amount. lineNumber, journal and
    /// command are passed by ref so changes made by the writer reach the caller.
    /// </summary>
    private void ProcessCommissionLevel(string sourceKey, string levelKind, string accountCode, string deductMode, decimal markupRate, decimal discountPercent, ref int lineNumber, ref JournalEntryWriter journal, ref CommandBuilder command)
    {
        string amountColumn = string.Empty;
        string keyColumn = string.Empty;
        string sourceCode = string.Empty;
        string sqlText = string.Empty;
        string targetCode = string.Empty;
        decimal amount = decimal.Zero;

        // Five level kinds are recognised; any other kind leaves both column names at their
        // initial value.
        if (levelKind.Equals(StringTable.att(1043495797)))
        {
            amountColumn = StringTable.att(1043495779);
            keyColumn = StringTable.att(1043495700);
        }
        else if (levelKind.Equals(StringTable.att(1043495000)))
        {
            amountColumn = StringTable.att(1043495686);
            keyColumn = StringTable.att(1043495700);
        }
        else if (levelKind.Equals(StringTable.att(1043495712)))
        {
            amountColumn = StringTable.att(1043495725);
            keyColumn = StringTable.att(1043489999);
        }
        else if (levelKind.Equals(StringTable.att(1043490045)))
        {
            amountColumn = StringTable.att(1043490026);
            keyColumn = StringTable.att(1043489922);
        }
        else if (levelKind.Equals(StringTable.att(1043489928)))
        {
            amountColumn = StringTable.att(1043489979);
            keyColumn = StringTable.att(1043489883);
        }

        decimal commission;
        SalesRepository repository = new SalesRepository();
        sourceCode = sourceKey;
        // The third and fourth kinds use a different SQL prefix. All kinds splice the chosen
        // column names into the text, so the columns come only from the fixed set above.
        if (levelKind.Equals(StringTable.att(1043495712)) || levelKind.Equals(StringTable.att(1043490045)))
        {
            sqlText = StringTable.att(1043578152) + amountColumn + StringTable.att(1043489832) + keyColumn + StringTable.att(1043578531) + amountColumn;
        }
        else
        {
            sqlText = StringTable.att(1043578490) + amountColumn + StringTable.att(1043489832) + keyColumn + StringTable.att(1043578531) + amountColumn;
        }
        commission = decimal.Zero;
        decimal markup = decimal.Zero;
        DataTable levelTable = null;
        // The select runs through the shared command builder with the source code bound as its
        // only field.
        command.StartBatch(CommandBuilder.CommandKind.Select);
        command.SetFilter(sqlText);
        command.AddField(StringTable.att(1043514066), sourceCode);
        // A failed select throws, so the caller never executes its pending transaction.
        if (command.GetResult(ref levelTable) > 0)
        {
            throw new InvalidOperationException();
        }
        // Each row gives an amount and the target code the journal line is written for.
        foreach (DataRow row in levelTable.Rows)
        {
            amount = ValueConverter.ToDecimal(row[StringTable.att(1043490056)]);
            targetCode = ValueConverter.ToText(row[StringTable.att(1043490105)]);
            // For the first two kinds the row amount is not used. The commission comes from the
            // repository and is written only if positive. For the first kind it is also added to
            // deductedTotal, even when it is zero or negative.
            if (levelKind.Equals(StringTable.att(1043495797)) || levelKind.Equals(StringTable.att(1043495000)))
            {
                commission = repository.FetchPayloadName(sourceCode, StringTable.att(1043502856), decimal.One, targetCode, levelKind, ref command);
                if (commission > decimal.Zero)
                {
                    journal.WriteAmountLine(targetCode, accountCode, commission, ref lineNumber, ref command);
                }
                if (levelKind.Equals(StringTable.att(1043495797)))
                {
                    deductedTotal += commission;
                }
            }
            else if (amount > decimal.Zero)
            {
                if (deductMode.Equals(StringTable.att(1043578895)))
                {
                    if (discountPercent > decimal.Zero)
                    {
                        decimal discount = discountPercent / 100m * amount;
                        amount -= Math.Round(discount, AppConfig.ThreadCount);
                    }
                    if (levelKind.Equals(StringTable.att(1043495712)) || levelKind.Equals(StringTable.att(1043490045)))
                    {
                        // markupRate only gates this step; the markup used comes from the row. The
                        // part computed by CalculateNetOfMarkup is subtracted only when that row
                        // value is positive.
                        if (markupRate > decimal.Zero)
                        {
                            markup = ValueConverter.ToDecimal(row[StringTable.att(1043521932)]);
                            decimal markupPart = repository.CalculateNetOfMarkup(amount, markup);
                            if (markup > decimal.Zero)
                            {
                                amount -= markupPart;
                            }
                        }
                    }
                }
                // The adjusted amount is written even if the subtractions above took it to zero or
                // below.
                journal.WriteAmountLine(targetCode, accountCode, amount, ref lineNumber, ref command);
            }
        }
    }

    /// <summary>
    /// Checks each row against a status query chosen by checkKind and returns a message at the
    /// first row whose status equals the set value. An empty message means no such row was found or
    /// the table was null.
    /// </summary>
    public string ValidateRows(DataTable rows, string checkKind)
    {
        XData query;
        string sqlText = string.Empty;
        string message = string.Empty;
        string documentNo = string.Empty;
        string itemCode = string.Empty;
        if (rows == null)
        {
            return message;
        }
        foreach (DataRow row in rows.Rows)
        {
            // A new XData per row keeps parameters from earlier rows off this row's query.
            query = new XData(DatabaseContext.Connection);
            // The first kind checks by the row's item code; the other two check by its document
            // number with different queries.
            if (checkKind == StringTable.att(1043495124))
            {
                itemCode = ValueConverter.ToText(row[StringTable.att(1043522239)]);
                sqlText = StringTable.att(1043495196);
                query.SQLCommand = sqlText;
                query.AddParameter(StringTable.att(1043503529), itemCode);
            }
            else if (checkKind == StringTable.att(1043495646))
            {
                documentNo = ValueConverter.ToText(row[StringTable.att(1043516248)]);
                sqlText = StringTable.att(1043495626);
                query.SQLCommand = sqlText;
                query.AddParameter(StringTable.att(1043529131), documentNo);
            }
            else if (checkKind == StringTable.att(1043495111))
            {
                documentNo = ValueConverter.ToText(row[StringTable.att(1043516248)]);
                sqlText = StringTable.att(1043495550);
                query.SQLCommand = sqlText;
                query.AddParameter(StringTable.att(1043529131), documentNo);
            }
            DataTable statusTable = null;
            query.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref statusTable, true);
            // The first matching status ends the whole check, so later rows are not queried; the
            // message wraps checkKind between two fixed texts.
            foreach (DataRow statusRow in statusTable.Rows)
            {
                if (ValueConverter.ToText(statusRow[StringTable.att(1043497247)]) == StringTable.att(1043513850))
                {
                    message = StringTable.att(1043495821) + checkKind + StringTable.att(1043495865);
                    return message;
                }
            }
        }
        return message;
    }
}
