/*
 * Serves encrypted JSON requests for the records of one owner and state code. GetPagedJson reads a
 * page index from the request, counts the rows and pages the main query. It returns an encrypted
 * data set of paging info, page rows and a summary. ProcessRecords and ImportRecords first reverse
 * existing sheets, and ProcessRecords then applies the detail rows. PostEntries clears the owner's
 * data after two guard checks. Each writer queues its batches on one CommandBuilder after
 * BeginTransaction and hands them to a single Execute, whose zero result leads to an audit entry
 * and a success reply.
 */
using obvimex;
using Newtonsoft.Json;
using System;
using System.Data;

using obvimex.Utils;

using Pelvonor.Database;

/// <summary>
/// 分页查询数据并处理单据的类。
/// </summary>
internal sealed class PagedReport
{

    //总页数
    private long pageCount = 0;
    //页索引,从0开始
    private Int32 pageIndex = 0;
    /// <summary>
    /// Table names, owner id and state code are read from the string table once per instance, and
    /// they filter every query and batch below.
    /// </summary>
    private string detailTableName = StringTable.Get(1043488832);
    private string mainTableName = StringTable.Get(1043469862);
    private string ownerId = StringTable.Get(1043470292);
    private string stateCode = StringTable.Get(1043498329);

    public PagedReport()
    {

    }

    /// <summary>
    /// 获取当前页的数据
    /// </summary>
    /// <returns>返回加密后的json数据</returns>
    public string GetPagedJson(string strJsonData)
    {
        DataTable dataTable;
        DataTable pageTable;
        int execResult = -1;
        long totalCount = 0;
        long totalPages = 0;
        DataSet dsResult = new DataSet(StringTable.Get(1043516645));
        DataRow pageRow;
        string pageSql = StringTable.Get(1043470278);
        string jsonText = string.Empty;
        // The same invoker decrypts the request and later encrypts the reply, so both go through
        // AppConfig.ServiceUrl.
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        string countSql = StringTable.Get(1043468525);
        string summarySql = StringTable.Get(1043468755);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(strJsonData, true)).Tables[StringTable.Get(1043516561)];
        // pageIndex takes the value from the last request row. With no rows, it keeps whatever an
        // earlier call on this instance left in the field.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            pageIndex = ValueConverter.ToInt(requestRow[StringTable.Get(1043515603)]);
        }

        //总记录数
        XData countData = new XData(DatabaseContext.Connection);
        dataTable = null;
        countData.SQLCommand = countSql;
        countData.AddParameter(StringTable.Get(1043515707), ownerId);
        // A positive result is handled as a failure, and a fixed error string is returned instead
        // of encrypted JSON.
        execResult = countData.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144), ref dataTable, true);
        if (execResult > 0)
        {
            return StringTable.Get(1043516722);
        }
        // With no rows, totalCount stays 0, which gives 0 pages.
        if (dataTable.Rows.Count > 0)
        {
            totalCount = Convert.ToInt64(dataTable.Rows[0][StringTable.Get(1043516129)]);
        }

        // Ceiling division by AppConfig.PageSize, which must be non-zero. For example, 45 rows at
        // 20 per page give 45 / 20 + 1 = 3 pages, while 40 rows give exactly 2.
        if (totalCount % AppConfig.PageSize == 0)
        {
            totalPages = totalCount / AppConfig.PageSize;
        }
        else
        {
            totalPages = totalCount / AppConfig.PageSize + 1;
        }
        // pageCount is updated here, before the page and summary queries, so it keeps this value
        // even if a later query fails.
        pageCount = totalPages;
        // An index past the last page falls back to the first page. With 3 pages, index 3 gives 4
        // > 3 and becomes 0. With 0 pages, every index of 0 or more becomes 0.
        if (pageIndex + 1 > totalPages)
        {
            pageIndex = 0;
        }

        //分页信息
        pageTable = new DataTable(StringTable.Get(1043468558));
        // This first column is added without a type, and the row below leaves it empty. The other
        // three columns carry the total, the index and the page count.
        pageTable.Columns.Add(StringTable.Get(1043516141));
        pageTable.Columns.Add(StringTable.Get(1043516056), typeof(long));
        pageTable.Columns.Add(StringTable.Get(1043515603), typeof(int));
        pageTable.Columns.Add(StringTable.Get(1043516041), typeof(long));
        pageRow = pageTable.NewRow();
        pageRow[StringTable.Get(1043516056)] = totalCount;
        pageRow[StringTable.Get(1043515603)] = pageIndex;
        pageRow[StringTable.Get(1043516041)] = totalPages;
        pageTable.Rows.Add(pageRow);
        dsResult.Tables.Add(pageTable);

        //当前页数据
        pageSql = pageSql + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075)
            + (pageIndex * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);
        // The SQL run here is the base query with the page size and the offset pageIndex *
        // PageSize appended as text. For example, index 2 at size 20 gives an offset of 40.
        XData pageData = new XData(DatabaseContext.Connection);
        dataTable = null;
        pageData.SQLCommand = pageSql;
        pageData.AddParameter(StringTable.Get(1043515707), ownerId);
        execResult = pageData.ExecuteSQLQueryToDataTable(StringTable.Get(1043469862), ref dataTable, true);
        if (execResult > 0)
        {
            return StringTable.Get(1043516722);
        }
        // Each page row gets the JSON export for its product code written into another column, so
        // the returned rows carry that data as text.
        foreach (DataRow dataRow in dataTable.Rows)
        {
            string productCode = ValueConverter.ToText(dataRow[StringTable.Get(1043522239)]);
            dataRow[StringTable.Get(1043498304)] = JsonQueryService.ExportTableAsJson(productCode);
        }
        // Tables are added in a fixed order: paging info, page rows, then the summary.
        dsResult.Tables.Add(dataTable);

        //汇总数据
        XData summaryData = new XData(DatabaseContext.Connection);
        dataTable = null;
        summaryData.SQLCommand = summarySql;
        summaryData.AddParameter(StringTable.Get(1043515707), ownerId);
        execResult = summaryData.ExecuteSQLQueryToDataTable(StringTable.Get(1043468605), ref dataTable, true);
        if (execResult > 0)
        {
            return StringTable.Get(1043516722);
        }
        dsResult.Tables.Add(dataTable);

        jsonText = JsonConvert.SerializeObject(dsResult, Formatting.Indented);
        string encryptedText = invoker.EncryptText(jsonText, true);
        // The reply is the indented JSON, encrypted by the invoker and prefixed with a fixed
        // string-table marker.
        return StringTable.Get(1043516894) + encryptedText;
    }

    /// <summary>
    /// 处理单据明细
    /// </summary>
    /// <param name="strJsonData">加密的json数据</param>
    /// <returns></returns>
    public string ProcessRecords(string strJsonData)
    {
        CommandBuilder sqlClsDb;
        SalesRepository cls_apInWare = new SalesRepository();
        string baseMessage = string.Empty;
        string supplierId = string.Empty;
        string strError = string.Empty;
        string logType = StringTable.Get(1043498329);
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        string decryptedJson = invoker.DecryptText(strJsonData, true);
        // Every update, insert and sale record below is stamped with the first day of the
        // configured period.
        DateTime periodDate = GetPeriodStartDate();

        // The decrypted request is read as three tables: sheet rows to reverse, detail rows to
        // apply, and a table that supplies the supplier id.
        ZALVATECJsonDataset apd = new ZALVATECJsonDataset(decryptedJson);
        DataSet dsBaseData = apd.ToDataset();
        DataTable dtSheetBase = dsBaseData.Tables[StringTable.Get(1043469011)];
        DataTable dtDetail = dsBaseData.Tables[StringTable.Get(1043468992)];
        DataTable dataTable_Sup_Cus_Dept = dsBaseData.Tables[StringTable.Get(1043469041)];

        // Detail rows are checked for conflicts before the transaction starts, so a conflict
        // returns its message with nothing queued.
        string checkMessage = CheckForDuplicate(dtDetail, StringTable.Get(1043495124));
        if (checkMessage != string.Empty)
        {
            baseMessage = checkMessage;
            return baseMessage;
        }

        sqlClsDb = new CommandBuilder();
        // Later batches are collected on this builder and handed to the single Execute call below.
        sqlClsDb.BeginTransaction();

        // supplierId ends up with the value from the last row. With an empty table it stays empty,
        // and generated record ids then carry an empty segment.
        foreach (DataRow dataRow in dataTable_Sup_Cus_Dept.Rows)
        {
            supplierId = ValueConverter.ToText(dataRow[StringTable.Get(1043527082)]);
        }

        foreach (DataRow dataRow in dtSheetBase.Rows)
        {
            // The script runs for every sheet row with the same arguments. A false result returns
            // the prefixed error, and the Execute call below is never reached.
            ProcedureInvoker Business_Obj = new ProcedureInvoker(DatabaseContext.Connection);

            if (Business_Obj.TryExecuteScript(mainTableName, StringTable.Get(1043516248), StringTable.Get(1043527441), stateCode, out strError) == false)
            {
                baseMessage = StringTable.Get(1043521496) + strError;
                return baseMessage;
            }

            string serverSheetID = ValueConverter.ToText(dataRow[StringTable.Get(1043469026)]);
            string productCode = ValueConverter.ToText(dataRow[StringTable.Get(1043522190)]);
            decimal inCompleteQty = ValueConverter.ToDecimal(dataRow[StringTable.Get(1043521770)]);
            string stateValue = ValueConverter.ToText(dataRow[StringTable.Get(1043521749)]);
            string storeHourseCode = ValueConverter.ToText(dataRow[StringTable.Get(1043468947)]);
            string productProdSpec = ValueConverter.ToText(dataRow[StringTable.Get(1043522120)]);
            decimal amount = ValueConverter.ToDecimal(dataRow[StringTable.Get(1043492152)]);

            // Each existing sheet is reversed. Its main-table row is deleted by id, its quantity
            // is queued with the opposite sign (5 becomes -5) together with its amount, and its
            // detail records are queued for removal.
            sqlClsDb.StartNamedBatch(CommandBuilder.CommandKind.Delete, mainTableName);
            sqlClsDb.AddCondition(StringTable.Get(1043468958), StringTable.Get(1043515119), serverSheetID, string.Empty);
            sqlClsDb.EndBatch();

            cls_apInWare.QueueFlaggedRecord(productCode, storeHourseCode, productProdSpec, decimal.MinusOne * inCompleteQty,
                amount, stateValue, false, ref sqlClsDb);

            cls_apInWare.QueueRemovalByKind(serverSheetID, ownerId, stateCode, SalesRepository.LookupKind.Detail, ref sqlClsDb);
        }

        // Line numbers for new rows continue from the database's current row number. rowNumber is
        // incremented before use, so if it reads 7, the first new row gets 8 and the next gets 9.
        int rowNumber = GetCurrentRowNumber();
        foreach (DataRow detailRow in dtDetail.Rows)
        {
            string recordId = string.Empty;
            string action = ValueConverter.ToText(detailRow[StringTable.Get(1043468940)]);
            // Math.Round with AppConfig.ThreadCount as the digit count needs a value from 0 to 28,
            // or it throws. The rounded price feeds only the sale records; the batches below store
            // the unrounded price.
            decimal roundedPrice = Math.Round(ValueConverter.ToDecimal(detailRow[StringTable.Get(1043522150)]), AppConfig.ThreadCount);

            // The action column picks one of three branches by exact string match. A row that
            // matches none of them is skipped without error.
            if (action.Equals(StringTable.Get(1043527260)))
            {
                //修改
                recordId = ValueConverter.ToText(detailRow[StringTable.Get(1043469026)]);
                string productCode = ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]);
                string sourceCode = ValueConverter.ToText(detailRow[StringTable.Get(1043468991)]);
                string productProdSpec = ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]);
                string targetCode = ValueConverter.ToText(detailRow[StringTable.Get(1043468974)]);
                string storeHourseCode = ValueConverter.ToText(detailRow[StringTable.Get(1043468947)]);
                decimal oldQty = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043468865)]);
                decimal quantity = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043521770)]);
                string stateValue = ValueConverter.ToText(detailRow[StringTable.Get(1043521749)]);
                // The scaled value is fetched with a factor of one. It is stored as a field and
                // also passed as the value on both sides of the detail record.
                decimal scaledValue = cls_apInWare.FetchScaledValue(productCode, productProdSpec, decimal.One, ref sqlClsDb);

                // The existing row, found by record id, is overwritten with the owner, state,
                // period date, the row's own line number, its current values and a timestamp.
                sqlClsDb.StartNamedBatch(CommandBuilder.CommandKind.Update, mainTableName);
                sqlClsDb.AddField(StringTable.Get(1043514066), ownerId);
                sqlClsDb.AddField(StringTable.Get(1043521749), stateCode);
                sqlClsDb.AddField(StringTable.Get(1043529518), periodDate);
                sqlClsDb.AddField(StringTable.Get(1043527925), ValueConverter.ToInt(detailRow[StringTable.Get(1043527925)]));
                sqlClsDb.AddField(StringTable.Get(1043522239), ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]));
                sqlClsDb.AddField(StringTable.Get(1043529480), ValueConverter.ToText(detailRow[StringTable.Get(1043468947)]));
                sqlClsDb.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043521770)]));
                sqlClsDb.AddField(StringTable.Get(1043522120), ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]));
                sqlClsDb.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043522150)]));
                sqlClsDb.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043516129)]));
                sqlClsDb.AddField(StringTable.Get(1043468913), DateTime.Now);
                sqlClsDb.AddField(StringTable.Get(1043495082), scaledValue);
                sqlClsDb.AddCondition(StringTable.Get(1043468958), StringTable.Get(1043515119), recordId, string.Empty);
                sqlClsDb.EndBatch();

                // The old quantity goes in negated and the new quantity as is. For example, old 10
                // and new 12 are passed as -10 and 12.
                cls_apInWare.QueueFlaggedDetailRecord(productCode, targetCode, sourceCode, decimal.MinusOne * oldQty, scaledValue,
                    storeHourseCode, productProdSpec, quantity, scaledValue, stateValue, false, ref sqlClsDb);

                // The sale record is keyed by the same id column as recordId.
                string saleId = ValueConverter.ToText(detailRow[StringTable.Get(1043469026)]);
                cls_apInWare.QueueTaxedSaleRecord(saleId, ownerId, periodDate, stateCode, storeHourseCode,
                    ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043521770)]),
                    ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]), roundedPrice, decimal.Zero, decimal.Zero, scaledValue, ref sqlClsDb);
                AfterRecordUpdated(recordId);
            }
            else if (action.Equals(StringTable.Get(1043527240)))
            {
                //新增
                rowNumber++;
                int lineNumber = rowNumber;
                string storeHourseCode = ValueConverter.ToText(detailRow[StringTable.Get(1043468947)]);
                // New ids join the owner id, store code, current tick count, supplier id and line
                // number with one separator. Because the line number increases, ids stay distinct
                // within one call even when two rows read the same tick count.
                recordId = ownerId + StringTable.Get(1043514111) + storeHourseCode + StringTable.Get(1043514111) + DateTime.Now.Ticks.ToString()
                    + StringTable.Get(1043514111) + supplierId + StringTable.Get(1043514111) + lineNumber.ToString();
                string productCode = ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]);
                string productProdSpec = ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]);
                decimal quantity = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043521770)]);
                string stateValue = ValueConverter.ToText(detailRow[StringTable.Get(1043521749)]);
                decimal scaledValue = cls_apInWare.FetchScaledValue(productCode, productProdSpec, decimal.One, ref sqlClsDb);

                sqlClsDb.StartNamedBatch(CommandBuilder.CommandKind.Insert, mainTableName);
                sqlClsDb.AddField(StringTable.Get(1043468958), recordId);
                sqlClsDb.AddField(StringTable.Get(1043527925), lineNumber);
                sqlClsDb.AddField(StringTable.Get(1043514066), ownerId);
                sqlClsDb.AddField(StringTable.Get(1043521749), stateCode);
                sqlClsDb.AddField(StringTable.Get(1043529518), periodDate);
                sqlClsDb.AddField(StringTable.Get(1043522239), ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]));
                sqlClsDb.AddField(StringTable.Get(1043529480), ValueConverter.ToText(detailRow[StringTable.Get(1043468947)]));
                sqlClsDb.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043521770)]));
                sqlClsDb.AddField(StringTable.Get(1043522120), ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]));
                sqlClsDb.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043522150)]));
                sqlClsDb.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043516129)]));
                sqlClsDb.AddField(StringTable.Get(1043495082), scaledValue);
                sqlClsDb.AddField(StringTable.Get(1043468913), DateTime.Now);
                sqlClsDb.EndBatch();

                // A new row's quantity is queued with a positive sign, the opposite of the negated
                // quantity used when sheets are reversed.
                cls_apInWare.QueueFlaggedRecord(productCode, storeHourseCode, productProdSpec, quantity, scaledValue, stateValue, false, ref sqlClsDb);
                cls_apInWare.QueueSaleRecord(recordId, ownerId, periodDate, stateCode, storeHourseCode,
                    ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043521770)]),
                    ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]), roundedPrice, decimal.Zero, decimal.Zero, scaledValue, ref sqlClsDb);
            }
            else if (action.Equals(StringTable.Get(1043468899)))
            {
                recordId = ValueConverter.ToText(detailRow[StringTable.Get(1043469026)]);
                string productCode = ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]);
                string productProdSpec = ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]);
                string storeHourseCode = ValueConverter.ToText(detailRow[StringTable.Get(1043468947)]);
                decimal scaledValue = cls_apInWare.FetchScaledValue(productCode, productProdSpec, decimal.One, ref sqlClsDb);
                // In this branch, the stored scaled value is updated only when the fetched value
                // is zero or negative. The sale record is queued either way.
                if (scaledValue <= decimal.Zero)
                {
                    sqlClsDb.StartNamedBatch(CommandBuilder.CommandKind.Update, mainTableName);
                    sqlClsDb.AddField(StringTable.Get(1043495082), scaledValue);
                    sqlClsDb.AddCondition(StringTable.Get(1043468958), StringTable.Get(1043515119), recordId, string.Empty);
                    sqlClsDb.EndBatch();
                }

                cls_apInWare.QueueSaleRecord(recordId, ownerId, periodDate, stateCode, storeHourseCode,
                    ValueConverter.ToText(detailRow[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043521770)]),
                    ValueConverter.ToText(detailRow[StringTable.Get(1043522120)]), roundedPrice, decimal.Zero, decimal.Zero, scaledValue, ref sqlClsDb);
            }
        }

        string strMessage = string.Empty;

        // A result of 0 is handled as success. Any other result returns Execute's message under
        // the tertiary key.
        int eventCount = sqlClsDb.Execute(out strMessage);
        sqlClsDb = null;

        if (eventCount == 0)
        {
            //保存单据操作事件
            AuditLogger dzTrd = new AuditLogger();

            // Only a successful run is written to the audit log, with no sort order and the
            // supplier id read earlier.
            dzTrd.WriteStatusEntry(AuditLogger.StatusCode.Completed, logType, StringTable.Get(1043525537), string.Empty,
                ownerId, AuditLogger.SortOrder.None, AccessChecker.CurrentUserId, string.Empty, supplierId,
                AppConfig.SystemUserName, DateTime.Now);

            // The success reply joins the secondary key with the owner id.
            baseMessage = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, ownerId);
        }
        else
        {
            baseMessage = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, strMessage);
        }

        return baseMessage;
    }

    /// <summary>
    /// 获取当前期间的起始日期
    /// </summary>
    /// <returns></returns>
    private DateTime GetPeriodStartDate()
    {
        // AppConfig.FirstPeriod is used as the month, so it must be between 1 and 12, or the
        // DateTime constructor throws.
        return new DateTime(AppConfig.PeriodYear, AppConfig.FirstPeriod, 1);
    }

    /// <summary>
    /// 检查基础数据
    /// </summary>
    /// <returns></returns>
    public string CheckForDuplicate(DataTable dtCurrectUser, string message)
    {
        string strMessage = string.Empty;
        string strProductCode = string.Empty;
        // A null table counts as no conflict and returns the empty string, which callers treat as
        // success.
        if (dtCurrectUser is null) return strMessage;

        foreach (DataRow drCurrectlUser in dtCurrectUser.Rows)
        {
            XData xp = new XData(DatabaseContext.Connection);

            strProductCode = ValueConverter.ToText(drCurrectlUser[StringTable.Get(1043522190)]);

            // Each row runs its own query by product code. The first result row whose column
            // equals the string-table value ends the scan.
            xp.SQLCommand = StringTable.Get(1043495196);
            xp.AddParameter(StringTable.Get(1043503529), strProductCode);

            DataTable dataTable = null;
            xp.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref dataTable, true);

            foreach (DataRow drRow in dataTable.Rows)
            {

                if (ValueConverter.ToText(drRow[StringTable.Get(1043497247)]) == StringTable.Get(1043513850))
                {
                    // The caller's label is wrapped between two fixed string-table texts, and this
                    // non-empty result makes the caller stop.
                    strMessage = StringTable.Get(1043495821) + message + StringTable.Get(1043495865);
                    return strMessage;
                }
            }
        }
        return strMessage;
    }

    private void AfterRecordUpdated(string strAccount)
    {

    }

    /// <summary>
    /// 获取当前的行号
    /// </summary>
    /// <returns></returns>
    private int GetCurrentRowNumber()
    {
        string strSql = StringTable.Get(1043468817);

        XData cDb = new XData(DatabaseContext.Connection);

        System.Data.DataTable cDs = null;
        cDb.SQLCommand = strSql;
        cDb.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144), ref cDs, true);

        // The query must return at least one row with a convertible value in this column;
        // otherwise indexing or conversion throws.
        return Convert.ToInt32(cDs.Rows[0][StringTable.Get(1043527925)]);
    }

    /// <summary>
    /// 导入单据
    /// </summary>
    /// <param name="strJsonData">加密的json数据</param>
    /// <returns></returns>
    public string ImportRecords(string strJsonData)
    {
        CommandBuilder sqlClsDb;
        string strMemo = string.Empty;
        SalesRepository cls_check = new SalesRepository();
        DataTable dtSheetBase;
        string message = string.Empty;
        string logType = StringTable.Get(1043498329);
        string supplierId = string.Empty;
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        string decryptedJson = invoker.DecryptText(strJsonData, true);

        // Only the sheet table is read. Its rows are checked for conflicts under a different label
        // than ProcessRecords uses, then each sheet is reversed as in ProcessRecords. The
        // difference is that the source code is passed where ProcessRecords passes the product
        // spec.
        ZALVATECJsonDataset jsData = new ZALVATECJsonDataset(decryptedJson);
        DataSet dsBaseData = jsData.ToDataset();

        dtSheetBase = dsBaseData.Tables[StringTable.Get(1043469011)];

        string checkMessage = CheckForDuplicate(dtSheetBase, StringTable.Get(1043469270));
        if (checkMessage != string.Empty)
        {
            return checkMessage;
        }
        sqlClsDb = new CommandBuilder();
        sqlClsDb.BeginTransaction();

        foreach (DataRow TRDRow in dtSheetBase.Rows)
        {
            ProcedureInvoker cls_invoker = new ProcedureInvoker(DatabaseContext.Connection);

            if (cls_invoker.TryExecuteScript(mainTableName, StringTable.Get(1043516248), StringTable.Get(1043527441), stateCode, out message) == false)
            {
                strMemo = StringTable.Get(1043521496) + message;
                return strMemo;
            }

            string reserialID = ValueConverter.ToText(TRDRow[StringTable.Get(1043469026)]);
            string productCode = ValueConverter.ToText(TRDRow[StringTable.Get(1043522190)]);
            // The reversed quantity comes from a different column than in ProcessRecords and is
            // queued negated.
            decimal reserialQty = ValueConverter.ToDecimal(TRDRow[StringTable.Get(1043469258)]);
            string stateValue = ValueConverter.ToText(TRDRow[StringTable.Get(1043521749)]);
            string storageLocationCode = ValueConverter.ToText(TRDRow[StringTable.Get(1043468947)]);
            string sourceCode = ValueConverter.ToText(TRDRow[StringTable.Get(1043468991)]);
            decimal amount = ValueConverter.ToDecimal(TRDRow[StringTable.Get(1043492152)]);

            sqlClsDb.StartNamedBatch(CommandBuilder.CommandKind.Delete, mainTableName);
            sqlClsDb.AddCondition(StringTable.Get(1043468958), StringTable.Get(1043515119), reserialID, string.Empty);
            sqlClsDb.EndBatch();

            cls_check.QueueFlaggedRecord(productCode, storageLocationCode, sourceCode, decimal.MinusOne * reserialQty, amount,
                stateValue, false, ref sqlClsDb);

            cls_check.QueueRemovalByKind(reserialID, ownerId, stateCode, SalesRepository.LookupKind.Detail, ref sqlClsDb);
        }

        string strMessage = string.Empty;

        //保存
        int intExecCount = sqlClsDb.Execute(out strMessage);
        sqlClsDb = null;
        if (intExecCount == 0)
        {
            AuditLogger dzTrd = new AuditLogger();
            // supplierId is never assigned in this method, so the audit entry carries an empty
            // supplier id. Unlike ProcessRecords, this entry uses descending sort order.
            dzTrd.WriteStatusEntry(AuditLogger.StatusCode.Completed, logType, StringTable.Get(1043469305), string.Empty, ownerId,
                AuditLogger.SortOrder.Descending, AccessChecker.CurrentUserId, string.Empty, supplierId,
                AppConfig.SystemUserName, DateTime.Now);
            strMemo = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, ownerId);
        }
        else
        {
            strMemo = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, strMessage);
        }
        return strMemo;
    }

    private void QueueLinkedEntries(string message, ref CommandBuilder cDb)
    {
        System.Data.DataTable cDs;
        SalesRepository cls_apInWare = new SalesRepository();
        string productCode;

        string strTrdPrefix = StringTable.Get(1043490499);

        // The linked rows are selected immediately, not queued, so they reflect the database
        // before any batch on cDb has run.
        XData oDb = new XData(DatabaseContext.Connection) { SQLCommand = strTrdPrefix };

        oDb.AddParameter(StringTable.Get(1043515707), message);
        cDs = null;
        // A positive result code or a null table returns without queuing anything.
        if (oDb.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref cDs, true) > 0)
        {
            return;
        }

        if (cDs == null)
        {
            return;
        }

        foreach (System.Data.DataRow cDr in cDs.Rows)
        {
            string strReserialId = ValueConverter.ToText(cDr[StringTable.Get(1043527328)]);
            productCode = ValueConverter.ToText(cDr[StringTable.Get(1043522239)]);
            decimal incompleteQty = ValueConverter.ToDecimal(cDr[StringTable.Get(1043513866)]);
            decimal toAppBookingQty = ValueConverter.ToDecimal(cDr[StringTable.Get(1043495082)]);

            // Each linked row is queued for a zeroed status, and its stored quantities are queued
            // with their sign unchanged, through the caller's builder.
            cls_apInWare.QueueZeroedStatusRecord(strReserialId, message, productCode, ref cDb);

            cls_apInWare.QueueFlaggedRecord(productCode, ValueConverter.ToText(cDr[StringTable.Get(1043495049)]), ValueConverter.ToText(cDr[StringTable.Get(1043522171)]),
                incompleteQty, toAppBookingQty, ValueConverter.ToText(cDr[StringTable.Get(1043521749)]), false, ref cDb);
        }

        cDs = null;
    }

    /// <summary>
    /// 过账
    /// </summary>
    /// <param name="strJsonData">json数据</param>
    /// <returns></returns>
    public string PostEntries(string strJsonData)
    {
        CommandBuilder sqlClsDb;
        string message = string.Empty;
        SalesRepository cls_apInWare;
        string strResult;
        string strMemo = string.Empty;
        string logType = StringTable.Get(1043498329);

        cls_apInWare = new SalesRepository();
        string supplierId = string.Empty;

        // Two guards run before any batch is built. A non-empty outstanding message is returned as
        // is, and a summary result of 2 returns a formatted message with the owner id.
        strResult = cls_apInWare.BuildOutstandingMessage(string.Empty, ownerId, stateCode, string.Empty);

        if (strResult != string.Empty)
        {
            message = strResult;
            return message;
        }

        if (cls_apInWare.BuildSummaryMessage(ownerId, stateCode) == 2)
        {
            message = strResult = string.Format(StringTable.Get(1043469204), ownerId);
            return message;
        }
        sqlClsDb = new CommandBuilder();
        sqlClsDb.BeginTransaction();

        // Removals are queued in this order: master records, paired records, linked entries, then
        // every main-table and detail-table row of the owner. The single Execute below handles
        // them all.
        cls_apInWare.QueueRemovalByKind(string.Empty, ownerId, stateCode, SalesRepository.LookupKind.Master, ref sqlClsDb);
        cls_apInWare.QueueRemovalPair(ownerId, stateCode, ref sqlClsDb);
        // QueueLinkedEntries queries at once, so it still sees the owner's rows that the later
        // deletes remove.
        QueueLinkedEntries(ownerId, ref sqlClsDb);

        sqlClsDb.StartNamedBatch(CommandBuilder.CommandKind.Delete, mainTableName);
        sqlClsDb.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), ownerId, string.Empty);
        sqlClsDb.EndBatch();

        sqlClsDb.StartNamedBatch(CommandBuilder.CommandKind.Delete, detailTableName);
        sqlClsDb.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), ownerId, string.Empty);
        sqlClsDb.EndBatch();
        //保存
        int intExecCount = sqlClsDb.Execute(out strMemo);
        sqlClsDb = null;

        if (intExecCount == 0)
        {
            AuditLogger dzTrd = new AuditLogger();
            dzTrd.WriteStatusEntry(AuditLogger.StatusCode.Completed, logType, StringTable.Get(1043469172), string.Empty, ownerId,
                AuditLogger.SortOrder.Descending, AccessChecker.CurrentUserId, string.Empty, supplierId,
                AppConfig.SystemUserName, System.DateTime.Now);

            message = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, ownerId);
        }
        else
        {
            message = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, strMemo);
        }
        return message;
    }
}
