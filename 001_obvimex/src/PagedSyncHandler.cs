/*
 * Serves encrypted requests for a table of multi-line entries. It handles paged listing,
 * single-record reads, batched add and edit, and bulk removal. Each public method decrypts its
 * request with RemoteInvoker, reads it as a JSON DataSet, takes its parameters from named tables,
 * and runs XData queries or CommandBuilder batches on DatabaseContext.Connection. It answers with
 * either an encrypted, serialized response DataSet behind a fixed prefix, or a status string built
 * with TextConstants. The two paging methods share the pageIndex and totalPages fields, so an
 * instance carries the page position of its latest paging call.
 */
using obvimex;
/// <summary>
/// Every helper (invoker, XData, builders, loggers) is created inside the method that uses it. The
/// only state kept between calls on one instance is the two paging fields below.
/// </summary>
internal sealed class PagedSyncHandler {
    /// <summary>
    /// Page count from the latest count query, found by ceiling division in the paging methods.
    /// Zero records give zero pages.
    /// </summary>
    private long totalPages;

    /// <summary>
    /// Zero-based page index. Both paging methods overwrite it from the request's parameter rows
    /// and reset it to 0 when it points past the last page. After a call it holds the index that
    /// was used to build the row offset.
    /// </summary>
    private int pageIndex;

    /// <summary>
    /// No setup is needed. Both fields start at zero, so page 0 is the index in effect before any
    /// request sets one.
    /// </summary>
    public PagedSyncHandler() {
    }

    /// <summary>
    /// Returns one page of rows that match a search text and an optional status filter, plus a
    /// one-row summary table of the paging numbers. It runs the count query first, derives the page
    /// count, clamps the page index, and only then builds the offset for the page query. This order
    /// keeps the summary and the returned rows on the same page. If either query fails, it returns
    /// a fixed failure string instead of the prefixed payload.
    /// </summary>
    public string BuildPageResponse(string request) {
        System.Data.DataTable pageInfo;
        string searchText;
        long recordCount;

        long pageCount;
        string whereClause;
        System.Data.DataRow infoRow;
        string pageQuery = string.Empty;
        string countQuery = string.Empty;
        string status;
        System.Data.DataTable result;
        System.Data.DataSet response;
        string json = string.Empty;
        // Both stay zero when the count query returns no rows. That gives a page count of zero
        // and, in turn, a reset page index.
        recordCount = 0L;
        pageCount = 0L;
        // Response container. The summary table goes in first and the page rows second, and that
        // order is kept in the serialized JSON.
        response = new System.Data.DataSet(StringTable.att(1043516645));
        // Only the encryption helpers of RemoteInvoker are used here: one call decrypts the
        // incoming request, the other encrypts the outgoing JSON.
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // After decryption the request must be JSON that Newtonsoft can read as a DataSet, and it
        // must contain the parameter table looked up on the next line.
        System.Data.DataSet requestSet = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
        System.Data.DataTable requestTable = requestSet.Tables[StringTable.att(1043516561)];
        searchText = string.Empty;
        status = string.Empty;
        // Each row overwrites all three values, so with several rows the last one wins. With no
        // rows, the search text and status stay empty and pageIndex keeps whatever an earlier call
        // on this instance left in it.
        foreach (object requestRow in requestTable.Rows) {
            searchText = ValueConverter.ToText(((System.Data.DataRow)requestRow)[StringTable.att(1043517217)]);
            status = ValueConverter.ToText(((System.Data.DataRow)requestRow)[StringTable.att(1043513888)]);
            this.pageIndex = ValueConverter.ToInt(((System.Data.DataRow)requestRow)[StringTable.att(1043515603)]);
        }

        whereClause = string.Empty;
        // The page query is a format string whose three placeholders are filled after the offset
        // is known. The count query, by contrast, is completed by appending the where clause.
        pageQuery = StringTable.att(1043515612);
        countQuery = StringTable.att(1043515886);
        whereClause = StringTable.att(1043515715);
        // The extra condition is appended only when status differs from one fixed value, so that
        // value means no status filter. The status parameter is still bound in both cases.
        if (!status.Equals(StringTable.att(1043515667)))
            whereClause = whereClause + StringTable.att(1043515673);
        // The count query uses the same where clause as the page query, so both count and fetch
        // the same set of records.
        countQuery = countQuery + whereClause;
        // A fresh XData object is used for each query, so parameters added here do not carry over
        // to the page query.
        Pelvonor.Database.XData countData = new Pelvonor.Database.XData(DatabaseContext.Connection);
        result = null;
        countData.SQLCommand = countQuery;
        // The search text is wrapped on both sides in the same fixed string and bound under two
        // different parameter names. Status is bound as given.
        countData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043516102), status);
        // A positive return from ExecuteSQLQueryToDataTable counts as failure. The method returns
        // at this point, before totalPages is updated, although pageIndex has already been
        // overwritten from the request.
        if (countData.ExecuteSQLQueryToDataTable(StringTable.att(1043516144), ref result, true) > 0)
            return StringTable.att(1043516722);
        // Only the first row of the count result is read. An empty result leaves recordCount at 0.
        if (result.Rows.Count > 0)
            recordCount = System.Convert.ToInt64(result.Rows[0][StringTable.att(1043516129)]);
        // Ceiling division. With a PageSize of 10, 20 records leave no remainder and give 20 / 10
        // = 2 pages. 25 records leave a remainder of 5 and give 25 / 10 + 1 = 3 pages.
        if (recordCount % AppConfig.PageSize == 0L) {
            pageCount = recordCount / AppConfig.PageSize;
        } else {
            pageCount = recordCount / AppConfig.PageSize + 1L;
        }

        this.totalPages = pageCount;
        // Resets an out-of-range page to the first one. With 3 pages, a requested index of 3 gives
        // 3 + 1 > 3, so the index becomes 0. With zero pages even index 0 gives 0 + 1 > 0, so it
        // is set to 0 again.
        if (this.pageIndex + 1 > pageCount)
            this.pageIndex = 0;
        // The summary table reuses the request table's name. Its first column has no type given,
        // so it holds strings. The other three are long, int and long, matching the values
        // assigned below.
        pageInfo = new System.Data.DataTable(StringTable.att(1043516561));
        pageInfo.Columns.Add(StringTable.att(1043516141));
        pageInfo.Columns.Add(StringTable.att(1043516056), typeof(long));
        pageInfo.Columns.Add(StringTable.att(1043515603), typeof(int));
        pageInfo.Columns.Add(StringTable.att(1043516041), typeof(long));
        infoRow = pageInfo.NewRow();
        // Echoes the search text, the record count, the effective (possibly reset) page index and
        // the page count, so the response states which page it actually holds.
        infoRow[StringTable.att(1043516141)] = (object)searchText;
        infoRow[StringTable.att(1043516056)] = (object)recordCount;
        infoRow[StringTable.att(1043515603)] = (object)this.pageIndex;
        infoRow[StringTable.att(1043516041)] = (object)pageCount;
        pageInfo.Rows.Add(infoRow);
        response.Tables.Add(pageInfo);
        // Builds the row window from page size and offset. With a PageSize of 10 and pageIndex 2,
        // the clause carries 10 and 2 * 10 = 20 between its fixed pieces. Both numbers come from
        // config and the clamped index and are inserted as text, not bound as parameters.
        string limitClause = StringTable.att(1043516089) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (this.pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        // Fills the three placeholders in order: the where clause, the window clause, then a third
        // fixed string.
        pageQuery = string.Format(pageQuery, (object)whereClause, (object)limitClause, (object)StringTable.att(1043515988));
        Pelvonor.Database.XData pageData = new Pelvonor.Database.XData(DatabaseContext.Connection);
        result = null;
        pageData.SQLCommand = pageQuery;
        // The same three parameters as the count query are needed here, because the same where
        // clause is embedded in the page query.
        pageData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043516102), status);
        // The first argument names the result table. On failure, the summary table already added
        // to the response is dropped along with it.
        if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref result, true) > 0)
            return StringTable.att(1043516722);
        // The page rows become the response's second table, after the summary.
        response.Tables.Add(result);
        // Indented formatting only adds whitespace to the JSON before it is encrypted.
        json = Newtonsoft.Json.JsonConvert.SerializeObject((object)response, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        // A successful response is the fixed prefix followed by the ciphertext. Failure paths
        // return other fixed strings without this prefix.
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Runs the same count, paging and page-row steps as BuildPageResponse, but names its page
    /// result table differently. It adds a third query that reuses the where clause and the same
    /// row window, so its rows cover the same slice of records. The response then holds the
    /// summary, the page rows and these extra rows, in that order. A failure in any of the three
    /// queries returns the same fixed string.
    /// </summary>
    public string BuildPageResponseWithLog(string request) {
        string searchText;
        System.Data.DataTable pageInfo;
        string detailQuery;

        string whereClause;
        System.Data.DataTable result;

        long recordCount;

        long pageCount;

        string status;
        System.Data.DataRow infoRow;
        string pageQuery = string.Empty;
        string countQuery = string.Empty;
        detailQuery = string.Empty;
        System.Data.DataSet response;
        string json = string.Empty;
        recordCount = 0L;
        pageCount = 0L;
        response = new System.Data.DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        System.Data.DataSet requestSet = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
        System.Data.DataTable requestTable = requestSet.Tables[StringTable.att(1043516561)];
        searchText = string.Empty;
        status = string.Empty;
        // As in BuildPageResponse, the last parameter row wins. An empty table leaves the search
        // text and status empty, and leaves pageIndex unchanged.
        foreach (object requestRow in requestTable.Rows) {
            searchText = ValueConverter.ToText(((System.Data.DataRow)requestRow)[StringTable.att(1043517217)]);
            status = ValueConverter.ToText(((System.Data.DataRow)requestRow)[StringTable.att(1043513888)]);
            this.pageIndex = ValueConverter.ToInt(((System.Data.DataRow)requestRow)[StringTable.att(1043515603)]);
        }

        whereClause = string.Empty;
        pageQuery = StringTable.att(1043515612);
        countQuery = StringTable.att(1043515886);
        // Third base query. Like the count query, it is completed by appending text rather than by
        // formatting.
        detailQuery = StringTable.att(1043515909);
        whereClause = StringTable.att(1043515715);
        // The same single-value test decides whether the status condition is added. It applies to
        // all three queries at once, because they share whereClause.
        if (!status.Equals(StringTable.att(1043515667)))
            whereClause = whereClause + StringTable.att(1043515673);
        // The extra query gets the same where clause as the count query, so it must bind the same
        // three parameters.
        detailQuery = detailQuery + whereClause;
        countQuery = countQuery + whereClause;
        Pelvonor.Database.XData countData = new Pelvonor.Database.XData(DatabaseContext.Connection);
        result = null;
        countData.SQLCommand = countQuery;
        countData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043516102), status);
        // A count failure returns before totalPages changes, as in BuildPageResponse.
        if (countData.ExecuteSQLQueryToDataTable(StringTable.att(1043516144), ref result, true) > 0)
            return StringTable.att(1043516722);
        if (result.Rows.Count > 0)
            recordCount = System.Convert.ToInt64(result.Rows[0][StringTable.att(1043516129)]);
        // Same ceiling division: 25 records with a PageSize of 10 give 3 pages, and 30 records
        // give exactly 3.
        if (recordCount % AppConfig.PageSize == 0L) {
            pageCount = recordCount / AppConfig.PageSize;
        } else {
            pageCount = recordCount / AppConfig.PageSize + 1L;
        }

        this.totalPages = pageCount;
        // Out-of-range indices go back to page 0, so the summary, the page rows and the extra rows
        // all use the reset index.
        if (this.pageIndex + 1 > pageCount)
            this.pageIndex = 0;
        pageInfo = new System.Data.DataTable(StringTable.att(1043516561));
        pageInfo.Columns.Add(StringTable.att(1043516141));
        pageInfo.Columns.Add(StringTable.att(1043516056), typeof(long));
        pageInfo.Columns.Add(StringTable.att(1043515603), typeof(int));
        pageInfo.Columns.Add(StringTable.att(1043516041), typeof(long));
        infoRow = pageInfo.NewRow();
        infoRow[StringTable.att(1043516141)] = (object)searchText;
        infoRow[StringTable.att(1043516056)] = (object)recordCount;
        infoRow[StringTable.att(1043515603)] = (object)this.pageIndex;
        infoRow[StringTable.att(1043516041)] = (object)pageCount;
        pageInfo.Rows.Add(infoRow);
        response.Tables.Add(pageInfo);
        // Built once and used by both the page query and the extra query, so the two read the same
        // offset and page size.
        string limitClause = StringTable.att(1043516089) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (this.pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        pageQuery = string.Format(pageQuery, (object)whereClause, (object)limitClause, (object)StringTable.att(1043515988));
        Pelvonor.Database.XData pageData = new Pelvonor.Database.XData(DatabaseContext.Connection);
        result = null;
        pageData.SQLCommand = pageQuery;
        pageData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043516102), status);
        // The page result table gets a different name here than in BuildPageResponse.
        if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043516397), ref result, true) > 0)
            return StringTable.att(1043516722);
        response.Tables.Add(result);
        // A fixed joining string goes between the appended where clause and the window clause.
        detailQuery = detailQuery + StringTable.att(1043516317) + limitClause;
        Pelvonor.Database.XData detailData = new Pelvonor.Database.XData(DatabaseContext.Connection);
        result = null;
        detailData.SQLCommand = detailQuery;
        detailData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        detailData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        detailData.AddParameter(StringTable.att(1043516102), status);
        // Failure here also discards the summary and page tables already added.
        if (detailData.ExecuteSQLQueryToDataTable(StringTable.att(1043516328), ref result, true) > 0)
            return StringTable.att(1043516722);
        // The extra rows are added last, so the response carries three tables on success.
        response.Tables.Add(result);
        json = Newtonsoft.Json.JsonConvert.SerializeObject((object)response, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Fetches the stored rows for one record number, taken from the request's parameter table, and
    /// returns them as the only table of an encrypted response. A query error returns DefaultKey
    /// joined with the database error text, not a fixed string.
    /// </summary>
    public string ReadRecordsAsJson(string request) {
        string query;
        string json;
        System.Data.DataSet response;
        RemoteInvoker invoker;
        string recordNumber;
        System.Data.DataTable result;
        string errorText = string.Empty;
        query = string.Empty;
        json = string.Empty;
        response = new System.Data.DataSet(StringTable.att(1043516645));
        invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        System.Data.DataSet requestSet = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
        System.Data.DataTable requestTable = requestSet.Tables[StringTable.att(1043516561)];
        recordNumber = string.Empty;
        // The last parameter row wins. With no rows, the empty string is bound and the query runs
        // anyway.
        foreach (object requestRow in requestTable.Rows)
            recordNumber = ValueConverter.ToText(((System.Data.DataRow)requestRow)[StringTable.att(1043516248)]);
        query = StringTable.att(1043516238);
        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection);
        result = null;
        data.SQLCommand = query;
        // The record number is bound as it is, with no wrapping, unlike the paging search text.
        data.AddParameter(StringTable.att(1043515707), recordNumber);
        // The ErrTxt variant also returns the database error text, which this method passes to the
        // caller unchanged.
        if (data.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043526704), ref result, out errorText, true) > 0)
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        response.Tables.Add(result);
        result = null;
        json = Newtonsoft.Json.JsonConvert.SerializeObject((object)response, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Writes a multi-line entry in one of two modes read from the request. Add mode inserts every
    /// submitted row as a new line. Edit mode reconciles the stored lines with the submitted rows
    /// using deletes, updates and inserts. All commands for one call are queued in one
    /// CommandBuilder and run by one Execute, and the audit entry is written only when that returns
    /// 0. Any other mode value skips both branches and returns the empty string.
    /// </summary>
    public string ApplyBatchChanges(string request) {
        CommandBuilder updateBuilder;
        CommandBuilder insertBuilder;
        string result = string.Empty;
        System.Data.DataRow firstRow;
        string entryNumber;
        System.Data.DataTable entries;
        string editNumber;

        int editLineNumber;
        string editSide;

        int mode;

        int lineNumber;
        string side;
        string editStatus;
        decimal editDebit;
        decimal editCredit;
        System.Data.DataSet requestSet;
        decimal debit;
        decimal credit;
        System.DateTime editDate;
        string editHeaderTextA;
        string editHeaderTextB;
        decimal editHeaderAmount;
        string editHeaderCodeA;
        string editHeaderCodeB;
        System.Data.DataTable storedLines;
        string storedLineId;
        string editLineId;
        string editLineText;
        string editLineCode;
        decimal editLineAmount;
        string errorText = string.Empty;
        // Numbering source. It is called only when the add path has to generate an entry number.
        SequenceNumbering numbering = new SequenceNumbering(StringTable.att(1043526698));
        new JournalEntryWriter();
        new System.Data.DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        requestSet = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
        System.Data.DataTable requestTable = requestSet.Tables[StringTable.att(1043516561)];
        // Stays -1 when the parameter table has no rows. Otherwise the last row's value wins.
        mode = -1;
        foreach (object requestRow in requestTable.Rows)
            mode = ValueConverter.ToInt(((System.Data.DataRow)requestRow)[StringTable.att(1043527120)]);
        // The submitted entries table has the same name as the stored table that the batches write
        // to. Its first row supplies the header values in both modes.
        entries = requestSet.Tables[StringTable.att(1043513662)];
        // An empty entries table returns a fixed message before any mode check or database access.
        if (entries.Rows.Count == 0) {
            result = StringTable.att(1043527105);
            return result;
        }
        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        if (mode == ValueConverter.AddMode) {
            firstRow = entries.Rows[0];
            entryNumber = ValueConverter.ToText(firstRow[StringTable.att(1043516248)]);
            // If the trimmed number equals one fixed value, BuildNumber supplies the next number.
            // Any other value is used as submitted.
            if (entryNumber.Trim().Equals(StringTable.att(1043527165)))
                entryNumber = numbering.BuildNumber();
            Pelvonor.Database.XData lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // A FoundOnTable result of 1 means the number already exists in the stored table. The
            // reply wraps the number between two fixed strings, and nothing is written.
            if (lookup.FoundOnTable(StringTable.att(1043513662), StringTable.att(1043516248), (object)entryNumber) == 1) {
                result = StringTable.att(1043527146) + entryNumber + StringTable.att(1043527066);
                return result;
            }
            insertBuilder = new CommandBuilder();
            // The header values are read only from the first row and copied onto every inserted
            // line, so different header values in later rows are ignored.
            System.DateTime entryDate = ValueConverter.ToDateTime(firstRow[StringTable.att(1043514035)]);
            string headerTextA = ValueConverter.ToText(firstRow[StringTable.att(1043514045)]);
            string headerTextB = ValueConverter.ToText(firstRow[StringTable.att(1043513930)]);
            string entryStatus = ValueConverter.ToText(firstRow[StringTable.att(1043513987)]);
            decimal headerAmount = ValueConverter.ToDecimal(firstRow[StringTable.att(1043513885)]);
            string headerCodeA = ValueConverter.ToText(firstRow[StringTable.att(1043513909)]);
            string headerCodeB = ValueConverter.ToText(firstRow[StringTable.att(1043513888)]);
            string auditReference = ValueConverter.ToText(firstRow[StringTable.att(1043527082)]);
            // Lines are numbered 1 to n in the row order of the submitted table.
            lineNumber = 1;
            foreach (object entryRow in entries.Rows) {
                string lineCode = ValueConverter.ToText(((System.Data.DataRow)entryRow)[StringTable.att(1043513944)]);
                decimal lineAmount = ValueConverter.ToDecimal(((System.Data.DataRow)entryRow)[StringTable.att(1043513866)]);
                string lineText = ValueConverter.ToText(((System.Data.DataRow)entryRow)[StringTable.att(1043514025)]);
                side = string.Empty;
                debit = ValueConverter.ToDecimal(((System.Data.DataRow)entryRow)[StringTable.att(1043513979)]);
                credit = ValueConverter.ToDecimal(((System.Data.DataRow)entryRow)[StringTable.att(1043513959)]);
                // Side is chosen by comparing the two amounts. Debit 50 with credit 0 picks the
                // first value. Debit 0 with credit 50 picks the second. Equal amounts, including
                // both zero, also pick the second.
                if (debit > credit) {
                    side = StringTable.att(1043513410);
                } else {
                    side = StringTable.att(1043513362);
                }

                // The line id joins the entry number, the system user name, the current tick count
                // and the line number with one separator. The trailing line number keeps ids in
                // one batch distinct even when two rows read the same tick count.
                string lineId = entryNumber + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + lineNumber.ToString();
                // Each line gets its own named insert batch on the stored table. Nothing runs
                // until Execute is called after the loop.
                insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043513662));
                insertBuilder.AddField(StringTable.att(1043514087), (object)lineId);
                insertBuilder.AddField(StringTable.att(1043514000), (object)lineNumber);
                insertBuilder.AddField(StringTable.att(1043514066), (object)entryNumber);
                insertBuilder.AddField(StringTable.att(1043513987), (object)entryStatus);
                insertBuilder.AddField(StringTable.att(1043514035), (object)entryDate);
                insertBuilder.AddField(StringTable.att(1043514045), (object)headerTextA);
                insertBuilder.AddField(StringTable.att(1043514025), (object)lineText);
                insertBuilder.AddField(StringTable.att(1043513944), (object)lineCode);
                insertBuilder.AddField(StringTable.att(1043513930), (object)headerTextB);
                insertBuilder.AddField(StringTable.att(1043513979), (object)debit);
                insertBuilder.AddField(StringTable.att(1043513959), (object)credit);
                insertBuilder.AddField(StringTable.att(1043513874), (object)side);
                insertBuilder.AddField(StringTable.att(1043513885), (object)headerAmount);
                insertBuilder.AddField(StringTable.att(1043513866), (object)lineAmount);
                insertBuilder.AddField(StringTable.att(1043513909), (object)headerCodeA);
                insertBuilder.AddField(StringTable.att(1043513888), (object)headerCodeB);
                // EndBatch closes the current batch, so the next StartNamedBatch starts a separate
                // command.
                insertBuilder.EndBatch();
                lineNumber++;
            }

            string executeError = string.Empty;
            // Runs every queued insert. A result of 0 means success. Otherwise executeError
            // carries the message used in the reply.
            int executeResult = insertBuilder.Execute(out executeError);
            insertBuilder = null;
            if (executeResult == 0) {
                AuditLogger logger = new AuditLogger();
                // Logged only after a successful Execute. It records the entry number, which may
                // have just been generated, and the first row's audit reference.
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.AdjustmentType, StringTable.att(1043527003), string.Empty, entryNumber, string.Empty, AuditLogger.SortOrder.Insert, AccessChecker.bis, string.Empty, auditReference, AppConfig.SystemUserName, System.DateTime.Now);
                // Success returns SecondaryKey joined with an empty value. Failure returns
                // TertiaryKey joined with the builder's error text.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        } else if (mode == ValueConverter.EditMode) {
            System.Data.DataRow headerRow = entries.Rows[0];
            updateBuilder = new CommandBuilder();
            // Stored lines are loaded by this source number. It is read from a different column
            // than the entry number written into the lines.
            string sourceNumber = ValueConverter.ToText(headerRow[StringTable.att(1043526991)]);
            editDate = ValueConverter.ToDateTime(headerRow[StringTable.att(1043514035)]);
            editHeaderTextA = ValueConverter.ToText(headerRow[StringTable.att(1043514045)]);
            editHeaderTextB = ValueConverter.ToText(headerRow[StringTable.att(1043513930)]);
            editStatus = ValueConverter.ToText(headerRow[StringTable.att(1043513987)]);
            editHeaderAmount = ValueConverter.ToDecimal(headerRow[StringTable.att(1043513885)]);
            editHeaderCodeA = ValueConverter.ToText(headerRow[StringTable.att(1043513909)]);
            editHeaderCodeB = ValueConverter.ToText(headerRow[StringTable.att(1043513888)]);
            editNumber = ValueConverter.ToText(headerRow[StringTable.att(1043516248)]);
            string editAuditReference = ValueConverter.ToText(headerRow[StringTable.att(1043527082)]);
            // A header status equal to one fixed value blocks the edit with a fixed message before
            // any query runs. The same value makes MarkItemsProcessed skip an entry.
            if (editStatus.Equals(StringTable.att(1043513378))) {
                result = StringTable.att(1043527009);
                return result;
            }
            Pelvonor.Database.XData linesData = new Pelvonor.Database.XData(DatabaseContext.Connection);
            linesData.SQLCommand = StringTable.att(1043526959);
            linesData.AddParameter(StringTable.att(1043515707), sourceNumber);
            storedLines = null;
            // A query error returns DefaultKey joined with the database error text, and nothing
            // has been queued yet.
            if (linesData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref storedLines, out errorText, true) > 0)
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            // Deletes are queued first. Each stored line whose id is found in no submitted row is
            // deleted, so lines left out of the submission are removed. A null result skips this
            // step.
            if (storedLines != null)
                foreach (object storedRow in storedLines.Rows) {
                    storedLineId = ValueConverter.ToText(((System.Data.DataRow)storedRow)[StringTable.att(1043514087)]);
                    // IndexOfRow returning -1 means no submitted row has this id in the checked
                    // column.
                    if (ValueConverter.IndexOfRow(entries, StringTable.att(1043514087), storedLineId) == -1) {
                        updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043513662));
                        updateBuilder.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), (object)storedLineId, string.Empty);
                        updateBuilder.EndBatch();
                    }
                }
            // Line numbers are reassigned by position for every submitted row, including rows that
            // queue nothing. With rows marked update, unmarked and insert, the written lines get
            // numbers 1 and 3.
            editLineNumber = 1;
            foreach (object editRow in entries.Rows) {
                // The id used in the update condition is read from its own column, not the column
                // checked in the delete step above.
                editLineId = ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043527328)]);
                editSide = string.Empty;
                editDebit = ValueConverter.ToDecimal(((System.Data.DataRow)editRow)[StringTable.att(1043513979)]);
                editCredit = ValueConverter.ToDecimal(((System.Data.DataRow)editRow)[StringTable.att(1043513959)]);
                // Same side rule as the add path: only a strictly larger debit picks the first
                // value.
                if (editDebit > editCredit) {
                    editSide = StringTable.att(1043513410);
                } else {
                    editSide = StringTable.att(1043513362);
                }

                editLineText = ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043514025)]);
                editLineCode = ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043513944)]);
                editLineAmount = ValueConverter.ToDecimal(((System.Data.DataRow)editRow)[StringTable.att(1043513866)]);
                // A flag column picks the action. One value updates the stored line with
                // editLineId, another inserts a new line, and any other value queues nothing for
                // this row.
                if (ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260))) {
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043513662));
                    updateBuilder.AddField(StringTable.att(1043514087), (object)editLineId);
                    updateBuilder.AddField(StringTable.att(1043514000), (object)editLineNumber);
                    updateBuilder.AddField(StringTable.att(1043514066), (object)editNumber);
                    updateBuilder.AddField(StringTable.att(1043513987), (object)editStatus);
                    updateBuilder.AddField(StringTable.att(1043514035), (object)editDate);
                    updateBuilder.AddField(StringTable.att(1043514045), (object)editHeaderTextA);
                    updateBuilder.AddField(StringTable.att(1043514025), (object)editLineText);
                    updateBuilder.AddField(StringTable.att(1043513944), (object)editLineCode);
                    updateBuilder.AddField(StringTable.att(1043513930), (object)editHeaderTextB);
                    updateBuilder.AddField(StringTable.att(1043513979), (object)editDebit);
                    updateBuilder.AddField(StringTable.att(1043513959), (object)editCredit);
                    updateBuilder.AddField(StringTable.att(1043513874), (object)editSide);
                    updateBuilder.AddField(StringTable.att(1043513885), (object)editHeaderAmount);
                    updateBuilder.AddField(StringTable.att(1043513866), (object)editLineAmount);
                    updateBuilder.AddField(StringTable.att(1043513909), (object)editHeaderCodeA);
                    updateBuilder.AddField(StringTable.att(1043513888), (object)editHeaderCodeB);
                    // Restricts the update to the stored line whose id equals editLineId, while
                    // the fields above rewrite every column of that line.
                    updateBuilder.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), (object)editLineId, string.Empty);
                    updateBuilder.EndBatch();
                } else if (ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240))) {
                    // New lines get a fresh id built the same way as in the add path, from the
                    // entry number, the user, the tick count and the current line number.
                    string newLineId = editNumber + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + editLineNumber.ToString();
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043513662));
                    updateBuilder.AddField(StringTable.att(1043514087), (object)newLineId);
                    updateBuilder.AddField(StringTable.att(1043514000), (object)editLineNumber);
                    updateBuilder.AddField(StringTable.att(1043514066), (object)editNumber);
                    updateBuilder.AddField(StringTable.att(1043513987), (object)editStatus);
                    updateBuilder.AddField(StringTable.att(1043514035), (object)editDate);
                    updateBuilder.AddField(StringTable.att(1043514045), (object)editHeaderTextA);
                    updateBuilder.AddField(StringTable.att(1043514025), (object)editLineText);
                    updateBuilder.AddField(StringTable.att(1043513944), (object)editLineCode);
                    updateBuilder.AddField(StringTable.att(1043513930), (object)editHeaderTextB);
                    updateBuilder.AddField(StringTable.att(1043513979), (object)editDebit);
                    updateBuilder.AddField(StringTable.att(1043513959), (object)editCredit);
                    updateBuilder.AddField(StringTable.att(1043513874), (object)editSide);
                    updateBuilder.AddField(StringTable.att(1043513885), (object)editHeaderAmount);
                    updateBuilder.AddField(StringTable.att(1043513866), (object)editLineAmount);
                    updateBuilder.AddField(StringTable.att(1043513909), (object)editHeaderCodeA);
                    updateBuilder.AddField(StringTable.att(1043513888), (object)editHeaderCodeB);
                    updateBuilder.EndBatch();
                }
                editLineNumber++;
            }
            string editError = string.Empty;
            // Deletes, updates and inserts all run in this one Execute, in the order they were
            // queued.
            int editResult = updateBuilder.Execute(out editError);
            updateBuilder = null;
            if (editResult == 0) {
                AuditLogger logger = new AuditLogger();
                // Logged with the Update sort order and the header's entry number, only after a
                // successful Execute.
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.AdjustmentType, StringTable.att(1043527284), string.Empty, editNumber, string.Empty, AuditLogger.SortOrder.Update, AccessChecker.bis, string.Empty, editAuditReference, AppConfig.SystemUserName, System.DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, editError);
            }
        }
        return result;
    }

    /// <summary>
    /// Follows the same add and edit flow as ApplyBatchChanges, with access checks added. Add needs
    /// the Add posting mode and edit needs the Edit mode on one fixed key, and a denial returns a
    /// fixed prefix plus the checker's message. In add mode, passing the ServerDate check replaces
    /// the submitted date with the server's date. On success the entry number follows SecondaryKey
    /// instead of an empty value.
    /// </summary>
    public string ApplyBatchChangesChecked(string request) {
        CommandBuilder updateBuilder;
        CommandBuilder insertBuilder;
        string result = string.Empty;
        System.Data.DataRow firstRow;
        string entryNumber;
        System.Data.DataTable entries;
        string editNumber;

        int editLineNumber;
        string editSide;
        AccessChecker access;

        int mode;

        int lineNumber;
        string side;
        string editStatus;
        decimal editDebit;
        decimal editCredit;
        System.Data.DataSet requestSet;
        string accessMessage;
        System.DateTime entryDate;
        decimal debit;
        decimal credit;
        System.DateTime editDate;
        string editHeaderTextA;
        string editHeaderTextB;
        decimal editHeaderAmount;
        string editHeaderCodeA;
        string editHeaderCodeB;
        System.Data.DataTable storedLines;
        string storedLineId;
        string editLineId;
        string editLineText;
        string editLineCode;
        decimal editLineAmount;
        string errorText = string.Empty;
        // Created up front, but BuildNumber is called only after the Add check has passed.
        SequenceNumbering numbering = new SequenceNumbering(StringTable.att(1043526698));
        new JournalEntryWriter();
        access = new AccessChecker();
        // Used only to read the server date in add mode.
        SalesRepository repository = new SalesRepository();
        new System.Data.DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        requestSet = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
        System.Data.DataTable requestTable = requestSet.Tables[StringTable.att(1043516561)];
        // Stays -1 without parameter rows, and the last row wins otherwise.
        mode = -1;
        foreach (object requestRow in requestTable.Rows)
            mode = ValueConverter.ToInt(((System.Data.DataRow)requestRow)[StringTable.att(1043527120)]);
        entries = requestSet.Tables[StringTable.att(1043513662)];
        // An empty entries table returns before any access check.
        if (entries.Rows.Count == 0) {
            result = StringTable.att(1043527105);
            return result;
        }
        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        accessMessage = string.Empty;
        if (mode == ValueConverter.AddMode) {
            // The Add check comes before any number is generated or looked up, so a denied request
            // reaches neither step.
            if (!access.HasAccess(StringTable.att(1043527272), AccessChecker.PostingMode.Add, out accessMessage)) {
                result = StringTable.att(1043521496) + accessMessage;
                return result;
            }
            firstRow = entries.Rows[0];
            entryNumber = ValueConverter.ToText(firstRow[StringTable.att(1043516248)]);
            // A trimmed number equal to the fixed value is replaced by a generated one, as in
            // ApplyBatchChanges.
            if (entryNumber.Trim().Equals(StringTable.att(1043527165)))
                entryNumber = numbering.BuildNumber();
            Pelvonor.Database.XData lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // An existing number stops the add with the same wrapped message as the unchecked
            // version.
            if (lookup.FoundOnTable(StringTable.att(1043513662), StringTable.att(1043516248), (object)entryNumber) == 1) {
                result = StringTable.att(1043527146) + entryNumber + StringTable.att(1043527066);
                return result;
            }
            insertBuilder = new CommandBuilder();
            // The submitted date is the default and is kept when the ServerDate check is refused.
            entryDate = ValueConverter.ToDateTime(firstRow[StringTable.att(1043514035)]);
            // A refusal here is not an error. It only decides which date goes into every line, and
            // the message it sets is not used.
            if (access.HasAccess(StringTable.att(1043527272), AccessChecker.PostingMode.ServerDate, out accessMessage))
                entryDate = repository.ReadServerDate();
            string headerTextA = ValueConverter.ToText(firstRow[StringTable.att(1043514045)]);
            string headerTextB = ValueConverter.ToText(firstRow[StringTable.att(1043513930)]);
            string entryStatus = ValueConverter.ToText(firstRow[StringTable.att(1043513987)]);
            decimal headerAmount = ValueConverter.ToDecimal(firstRow[StringTable.att(1043513885)]);
            string headerCodeA = ValueConverter.ToText(firstRow[StringTable.att(1043513909)]);
            string headerCodeB = ValueConverter.ToText(firstRow[StringTable.att(1043513888)]);
            string auditReference = ValueConverter.ToText(firstRow[StringTable.att(1043527082)]);
            lineNumber = 1;
            foreach (object entryRow in entries.Rows) {
                string lineCode = ValueConverter.ToText(((System.Data.DataRow)entryRow)[StringTable.att(1043513944)]);
                decimal lineAmount = ValueConverter.ToDecimal(((System.Data.DataRow)entryRow)[StringTable.att(1043513866)]);
                string lineText = ValueConverter.ToText(((System.Data.DataRow)entryRow)[StringTable.att(1043514025)]);
                side = string.Empty;
                debit = ValueConverter.ToDecimal(((System.Data.DataRow)entryRow)[StringTable.att(1043513979)]);
                credit = ValueConverter.ToDecimal(((System.Data.DataRow)entryRow)[StringTable.att(1043513959)]);
                // Only a strictly larger debit picks the first side value. Ties pick the second.
                if (debit > credit) {
                    side = StringTable.att(1043513410);
                } else {
                    side = StringTable.att(1043513362);
                }

                // Same id scheme as the unchecked add path: entry number, user, tick count and
                // line number.
                string lineId = entryNumber + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + lineNumber.ToString();
                insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043513662));
                insertBuilder.AddField(StringTable.att(1043514087), (object)lineId);
                insertBuilder.AddField(StringTable.att(1043514000), (object)lineNumber);
                insertBuilder.AddField(StringTable.att(1043514066), (object)entryNumber);
                insertBuilder.AddField(StringTable.att(1043513987), (object)entryStatus);
                insertBuilder.AddField(StringTable.att(1043514035), (object)entryDate);
                insertBuilder.AddField(StringTable.att(1043514045), (object)headerTextA);
                insertBuilder.AddField(StringTable.att(1043514025), (object)lineText);
                insertBuilder.AddField(StringTable.att(1043513944), (object)lineCode);
                insertBuilder.AddField(StringTable.att(1043513930), (object)headerTextB);
                insertBuilder.AddField(StringTable.att(1043513979), (object)debit);
                insertBuilder.AddField(StringTable.att(1043513959), (object)credit);
                insertBuilder.AddField(StringTable.att(1043513874), (object)side);
                insertBuilder.AddField(StringTable.att(1043513885), (object)headerAmount);
                insertBuilder.AddField(StringTable.att(1043513866), (object)lineAmount);
                insertBuilder.AddField(StringTable.att(1043513909), (object)headerCodeA);
                insertBuilder.AddField(StringTable.att(1043513888), (object)headerCodeB);
                insertBuilder.EndBatch();
                lineNumber++;
            }

            string executeError = string.Empty;
            // One Execute runs every queued insert for the entry.
            int executeResult = insertBuilder.Execute(out executeError);
            insertBuilder = null;
            if (executeResult == 0) {
                AuditLogger logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.AdjustmentType, StringTable.att(1043527003), string.Empty, entryNumber, string.Empty, AuditLogger.SortOrder.Insert, AccessChecker.bis, string.Empty, auditReference, AppConfig.SystemUserName, System.DateTime.Now);
                // Unlike ApplyBatchChanges, success carries the entry number, which may be the one
                // generated above.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, entryNumber);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        } else if (mode == ValueConverter.EditMode) {
            // The Edit check runs before the header row is read, so a denied edit never reaches
            // the status test or the stored-line query.
            if (!access.HasAccess(StringTable.att(1043527272), AccessChecker.PostingMode.Edit, out accessMessage)) {
                result = StringTable.att(1043521496) + accessMessage;
                return result;
            }
            System.Data.DataRow headerRow = entries.Rows[0];
            updateBuilder = new CommandBuilder();
            string sourceNumber = ValueConverter.ToText(headerRow[StringTable.att(1043526991)]);
            editDate = ValueConverter.ToDateTime(headerRow[StringTable.att(1043514035)]);
            editHeaderTextA = ValueConverter.ToText(headerRow[StringTable.att(1043514045)]);
            editHeaderTextB = ValueConverter.ToText(headerRow[StringTable.att(1043513930)]);
            editStatus = ValueConverter.ToText(headerRow[StringTable.att(1043513987)]);
            editHeaderAmount = ValueConverter.ToDecimal(headerRow[StringTable.att(1043513885)]);
            editHeaderCodeA = ValueConverter.ToText(headerRow[StringTable.att(1043513909)]);
            editHeaderCodeB = ValueConverter.ToText(headerRow[StringTable.att(1043513888)]);
            editNumber = ValueConverter.ToText(headerRow[StringTable.att(1043516248)]);
            string editAuditReference = ValueConverter.ToText(headerRow[StringTable.att(1043527082)]);
            // The blocked status is tested after the access check but before any query.
            if (editStatus.Equals(StringTable.att(1043513378))) {
                result = StringTable.att(1043527009);
                return result;
            }
            Pelvonor.Database.XData linesData = new Pelvonor.Database.XData(DatabaseContext.Connection);
            linesData.SQLCommand = StringTable.att(1043526959);
            linesData.AddParameter(StringTable.att(1043515707), sourceNumber);
            storedLines = null;
            if (linesData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref storedLines, out errorText, true) > 0)
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            // Deletes are queued first for stored lines whose ids appear in no submitted row. A
            // null query result skips this step.
            if (storedLines != null)
                foreach (object storedRow in storedLines.Rows) {
                    storedLineId = ValueConverter.ToText(((System.Data.DataRow)storedRow)[StringTable.att(1043514087)]);
                    if (ValueConverter.IndexOfRow(entries, StringTable.att(1043514087), storedLineId) == -1) {
                        updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043513662));
                        updateBuilder.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), (object)storedLineId, string.Empty);
                        updateBuilder.EndBatch();
                    }
                }
            // Positional renumbering again: every submitted row advances the counter, whether or
            // not it queues a command.
            editLineNumber = 1;
            foreach (object editRow in entries.Rows) {
                editLineId = ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043527328)]);
                editSide = string.Empty;
                editDebit = ValueConverter.ToDecimal(((System.Data.DataRow)editRow)[StringTable.att(1043513979)]);
                editCredit = ValueConverter.ToDecimal(((System.Data.DataRow)editRow)[StringTable.att(1043513959)]);
                if (editDebit > editCredit) {
                    editSide = StringTable.att(1043513410);
                } else {
                    editSide = StringTable.att(1043513362);
                }

                editLineText = ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043514025)]);
                editLineCode = ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043513944)]);
                editLineAmount = ValueConverter.ToDecimal(((System.Data.DataRow)editRow)[StringTable.att(1043513866)]);
                // The flag column chooses update, insert or nothing, using the same two values as
                // the unchecked version.
                if (ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260))) {
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043513662));
                    updateBuilder.AddField(StringTable.att(1043514087), (object)editLineId);
                    updateBuilder.AddField(StringTable.att(1043514000), (object)editLineNumber);
                    updateBuilder.AddField(StringTable.att(1043514066), (object)editNumber);
                    updateBuilder.AddField(StringTable.att(1043513987), (object)editStatus);
                    updateBuilder.AddField(StringTable.att(1043514035), (object)editDate);
                    updateBuilder.AddField(StringTable.att(1043514045), (object)editHeaderTextA);
                    updateBuilder.AddField(StringTable.att(1043514025), (object)editLineText);
                    updateBuilder.AddField(StringTable.att(1043513944), (object)editLineCode);
                    updateBuilder.AddField(StringTable.att(1043513930), (object)editHeaderTextB);
                    updateBuilder.AddField(StringTable.att(1043513979), (object)editDebit);
                    updateBuilder.AddField(StringTable.att(1043513959), (object)editCredit);
                    updateBuilder.AddField(StringTable.att(1043513874), (object)editSide);
                    updateBuilder.AddField(StringTable.att(1043513885), (object)editHeaderAmount);
                    updateBuilder.AddField(StringTable.att(1043513866), (object)editLineAmount);
                    updateBuilder.AddField(StringTable.att(1043513909), (object)editHeaderCodeA);
                    updateBuilder.AddField(StringTable.att(1043513888), (object)editHeaderCodeB);
                    updateBuilder.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), (object)editLineId, string.Empty);
                    updateBuilder.EndBatch();
                } else if (ValueConverter.ToText(((System.Data.DataRow)editRow)[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240))) {
                    // The fresh id uses the edit number and the positional line number.
                    string newLineId = editNumber + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + editLineNumber.ToString();
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043513662));
                    updateBuilder.AddField(StringTable.att(1043514087), (object)newLineId);
                    updateBuilder.AddField(StringTable.att(1043514000), (object)editLineNumber);
                    updateBuilder.AddField(StringTable.att(1043514066), (object)editNumber);
                    updateBuilder.AddField(StringTable.att(1043513987), (object)editStatus);
                    updateBuilder.AddField(StringTable.att(1043514035), (object)editDate);
                    updateBuilder.AddField(StringTable.att(1043514045), (object)editHeaderTextA);
                    updateBuilder.AddField(StringTable.att(1043514025), (object)editLineText);
                    updateBuilder.AddField(StringTable.att(1043513944), (object)editLineCode);
                    updateBuilder.AddField(StringTable.att(1043513930), (object)editHeaderTextB);
                    updateBuilder.AddField(StringTable.att(1043513979), (object)editDebit);
                    updateBuilder.AddField(StringTable.att(1043513959), (object)editCredit);
                    updateBuilder.AddField(StringTable.att(1043513874), (object)editSide);
                    updateBuilder.AddField(StringTable.att(1043513885), (object)editHeaderAmount);
                    updateBuilder.AddField(StringTable.att(1043513866), (object)editLineAmount);
                    updateBuilder.AddField(StringTable.att(1043513909), (object)editHeaderCodeA);
                    updateBuilder.AddField(StringTable.att(1043513888), (object)editHeaderCodeB);
                    updateBuilder.EndBatch();
                }
                editLineNumber++;
            }
            string editError = string.Empty;
            // Deletes, updates and inserts run together in one Execute.
            int editResult = updateBuilder.Execute(out editError);
            updateBuilder = null;
            if (editResult == 0) {
                AuditLogger logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.AdjustmentType, StringTable.att(1043527284), string.Empty, editNumber, string.Empty, AuditLogger.SortOrder.Update, AccessChecker.bis, string.Empty, editAuditReference, AppConfig.SystemUserName, System.DateTime.Now);
                // Success returns the edit number after SecondaryKey.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, editNumber);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, editError);
            }
        }
        return result;
    }

    /// <summary>
    /// Deletes every stored line of each listed entry number, one entry at a time, and returns only
    /// the entries it could not remove. Access is checked with the Add posting mode before the
    /// request is decrypted. Each entry gets its own CommandBuilder and Execute, so a failure on
    /// one entry neither stops nor undoes the others. Each successful removal is logged on its own.
    /// </summary>
    public string MarkItemsProcessed(string request) {
        AccessChecker access = new AccessChecker();
        System.Data.DataTable failedItems;
        string entryNumber;
        System.Data.DataRow failedRow;
        int executeResult;
        string json;
        System.Data.DataSet response;
        RemoteInvoker invoker;
        string errorText;
        string accessMessage = string.Empty;
        // A denial returns the fixed prefix plus the checker's message, with no decryption or
        // database access.
        if (!access.HasAccess(StringTable.att(1043527272), AccessChecker.PostingMode.Add, out accessMessage))
            return StringTable.att(1043521496) + accessMessage;
        json = string.Empty;
        executeResult = -1;
        response = new System.Data.DataSet(StringTable.att(1043516645));
        invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        System.Data.DataSet requestSet = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
        // Unlike the other methods, the entry numbers come from a separate items table, one row
        // per entry.
        System.Data.DataTable itemsTable = requestSet.Tables[StringTable.att(1043527194)];
        // Failure table with three string columns: entry number, a flag, and the error text.
        failedItems = new System.Data.DataTable(StringTable.att(1043527177));
        failedItems.Columns.Add(StringTable.att(1043527229));
        failedItems.Columns.Add(StringTable.att(1043527249));
        failedItems.Columns.Add(StringTable.att(1043527210));
        foreach (object itemRow in itemsTable.Rows) {
            entryNumber = ValueConverter.ToText(((System.Data.DataRow)itemRow)[StringTable.att(1043516248)]);
            string auditReference = ValueConverter.ToText(((System.Data.DataRow)itemRow)[StringTable.att(1043527082)]);
            errorText = string.Empty;
            // An entry whose stored status equals the value that edit mode refuses is skipped with
            // a fixed message and result 5, so it lands in the failure table. FindStoredName
            // returns empty on a query error or an unknown number, so those entries go on to the
            // delete.
            if (FindStoredName(entryNumber).Equals(StringTable.att(1043513378))) {
                errorText = StringTable.att(1043527636);
                executeResult = 5;
            } else {
                CommandBuilder deleteBuilder = new CommandBuilder();
                deleteBuilder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043513662));
                // The condition is on the entry number column rather than the line id, so one
                // batch removes every line of that entry.
                deleteBuilder.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), (object)entryNumber, string.Empty);
                deleteBuilder.EndBatch();
                // executeResult is set on both branches in each pass, so no value leaks from the
                // previous entry.
                executeResult = deleteBuilder.Execute(out errorText);
            }

            // Success logs a Delete audit entry with the item's own audit reference and moves to
            // the next item, adding nothing to the failure table.
            if (executeResult == 0) {
                AuditLogger logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.AdjustmentType, StringTable.att(1043527583), string.Empty, entryNumber, string.Empty, AuditLogger.SortOrder.Delete, AccessChecker.bis, string.Empty, auditReference, AppConfig.SystemUserName, System.DateTime.Now);
                continue;
            }
            failedRow = failedItems.NewRow();
            failedRow[StringTable.att(1043527229)] = (object)entryNumber;
            // The flag column is set to 1 on every failed row.
            failedRow[StringTable.att(1043527249)] = (object)1;
            failedRow[StringTable.att(1043527210)] = (object)errorText;
            failedItems.Rows.Add(failedRow);
        }
        // Only failures are returned. When every entry is removed, the table is still present but
        // empty.
        response.Tables.Add(failedItems);
        json = Newtonsoft.Json.JsonConvert.SerializeObject((object)response, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Returns the value of the status column stored for an entry number, the same column the batch
    /// methods fill from the header status. MarkItemsProcessed compares it with the blocked value.
    /// A query error and a number with no rows both return the empty string, and with several rows
    /// the last row read wins.
    /// </summary>
    public string FindStoredName(string entryNumber) {
        string status = string.Empty;
        string query;
        System.Data.DataTable result;
        string errorText = string.Empty;
        query = string.Empty;
        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection);
        query = StringTable.att(1043527564);
        result = null;
        data.SQLCommand = query;
        // The entry number is bound as it is under the same parameter name the other single-record
        // reads use.
        data.AddParameter(StringTable.att(1043515707), entryNumber);
        // On error the error text is dropped and the empty string is returned, so callers cannot
        // tell a failed query from a missing entry.
        if (data.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043526704), ref result, out errorText, true) > 0)
            return string.Empty;
        foreach (object row in result.Rows)
            status = ValueConverter.ToText(((System.Data.DataRow)row)[StringTable.att(1043513987)]);
        return status;
    }
}
