/*
 * Serves encrypted requests against a document table and its line table. Each public method
 * decrypts its payload with a RemoteInvoker and reads parameters from a named DataSet table. It
 * then either runs reads through XData or queues writes on one CommandBuilder transaction, and
 * returns an error string or a prefixed, re-encrypted JSON DataSet. GetPagedResult counts matching
 * rows before fetching one page, and keeps the page state in the two instance fields.
 * ImportDocumentLines validates with FindValidationError and then adds or edits a document with
 * its lines, stock records and journal lines in one transaction. SubmitBatchRows deletes documents
 * one batch each, using QueueLineReversals, while QueueTaxLines feeds journal lines into the
 * import batch.
 */
using obvimex;
using System;
using Pelvonor.Database;
using System.Data;
using Newtonsoft.Json;
using obvimex.Utils;

/// <summary>
/// One instance carries paging state between calls through its two fields; every other value lives
/// in locals of a single call.
/// </summary>
internal sealed class DocumentSyncService {
    /// <summary>
    /// Overwritten with the computed page total on every GetPagedResult call that gets past its
    /// count query.
    /// </summary>
    private long pageCount;

    /// <summary>
    /// Zero-based page number taken from the request. Because it is a field, a request table with
    /// no rows leaves the value from the previous call on this instance in place.
    /// </summary>
    private int pageIndex;

    public DocumentSyncService() {
    }

    /// <summary>
    /// Decrypts the request and takes the search text and page index from it. Runs a count query,
    /// derives the page total and clamps the index, then runs the data query with a size and offset
    /// appended. Returns a paging table plus the page rows as encrypted JSON. Either query failing
    /// returns TextConstants.DefaultKey joined with the error text, unencrypted.
    /// </summary>
    public string GetPagedResult(string payload) {
        string dataQuery = string.Empty;
        DataTable pagingTable;
        string searchText;
        DataRow pagingRow;
        long totalRows;
        long totalPages;
        string filterClause;
        string countQuery = string.Empty;
        DataTable resultTable;
        DataSet result = new DataSet(StringTable.att(1043516645));
        string errorText = string.Empty;
        decimal reserved = 0;
        string json = string.Empty;
        totalRows = 0;
        totalPages = 0;
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request must contain this named table: the DataTableCollection name indexer yields
        // null for an absent name, and the loop below depends on it.
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(payload, true)).Tables[StringTable.att(1043516561)];
        searchText = string.Empty;
        // Every row overwrites both values, so only the last request row counts.
        foreach (DataRow requestRow in requestTable.Rows) {
            searchText = ValueConverter.ToText(requestRow[StringTable.att(1043517217)]);
            pageIndex = ValueConverter.ToInt(requestRow[StringTable.att(1043515603)]);
        }

        filterClause = string.Empty;
        dataQuery = StringTable.att(1043493647);
        countQuery = StringTable.att(1043496130);
        // The filter text is built once and appended to both queries, so the count and the page
        // are taken over exactly the same rows.
        filterClause = StringTable.att(1043496075);
        filterClause += StringTable.att(1043496047);
        dataQuery += filterClause;
        countQuery += filterClause;
        XData countData = new XData(DatabaseContext.Connection);
        resultTable = null;
        countData.SQLCommand = countQuery;
        // The search text is wrapped on both sides with the same StringTable fragment and bound
        // under two parameter names. The page query below binds identical values, so both queries
        // see the same parameter set.
        countData.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        // A result above zero is treated as failure; the method stops before any paging data is
        // built.
        if (countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref resultTable, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        // With no count row, totalRows stays 0, which gives 0 pages below.
        if (resultTable.Rows.Count > 0) {
            totalRows = Convert.ToInt64(resultTable.Rows[0][StringTable.att(1043516129)]);
        }

        // Ceiling division by AppConfig.PageSize, which must be non-zero. With PageSize 20, 40
        // rows give 2 pages, 45 rows give 45/20 + 1 = 3 pages, and 0 rows give 0 pages.
        if (totalRows % AppConfig.PageSize == 0) {
            totalPages = totalRows / AppConfig.PageSize;
        } else {
            totalPages = (totalRows / AppConfig.PageSize) + 1;
        }

        pageCount = totalPages;
        // Resets an index that points past the last page. With 3 pages, index 3 gives 4 > 3 and
        // becomes 0, while index 2 stays. With 0 pages, every non-negative index becomes 0. A
        // negative index is not changed here.
        if ((pageIndex + 1) > totalPages) {
            pageIndex = 0;
        }

        // The paging table reuses the request table's name. Its first column is added without a
        // type, so it holds strings; the others are typed long or int.
        pagingTable = new DataTable(StringTable.att(1043516561));
        pagingTable.Columns.Add(StringTable.att(1043516141));
        pagingTable.Columns.Add(StringTable.att(1043516056), typeof(long));
        pagingTable.Columns.Add(StringTable.att(1043515603), typeof(int));
        pagingTable.Columns.Add(StringTable.att(1043516041), typeof(long));
        pagingTable.Columns.Add(StringTable.att(1043495999), typeof(long));
        pagingRow = pagingTable.NewRow();
        pagingRow[StringTable.att(1043516141)] = searchText;
        pagingRow[StringTable.att(1043516056)] = totalRows;
        pagingRow[StringTable.att(1043515603)] = pageIndex;
        pagingRow[StringTable.att(1043516041)] = totalPages;
        pagingRow[StringTable.att(1043495999)] = reserved;
        // The table always has exactly one row, and it is added to the response before the page
        // rows.
        pagingTable.Rows.Add(pagingRow);
        result.Tables.Add(pagingTable);

        dataQuery += StringTable.att(1043495983);
        // The offset is pageIndex times PageSize, spliced into the query text around StringTable
        // fragments. With PageSize 20 and pageIndex 2, the size is 20 and the offset is 40.
        dataQuery = dataQuery + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        XData pageData = new XData(DatabaseContext.Connection);
        // Cleared so the data query fills a fresh table instead of reusing the count result.
        resultTable = null;
        pageData.SQLCommand = dataQuery;
        pageData.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        if (pageData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref resultTable, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        // The response DataSet now holds the paging metadata table first and the page rows second.
        result.Tables.Add(resultTable);
        json = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        // Success is marked by this prefix before the ciphertext, while failures come from
        // TextConstants.ConcatWithSeparator.
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Loads one document's header rows and line rows by the document number found in the request.
    /// It adds an exported JSON value to each line row and returns both tables, encrypted. The mode
    /// value is read from the request but plays no part in the queries.
    /// </summary>
    public string ApplyChangeSet(string payload) {
        DataTable table;
        string query;
        DataSet result;
        string documentNo;
        string errorText = string.Empty;
        query = string.Empty;
        string json = string.Empty;
        result = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(payload, true)).Tables[StringTable.att(1043516561)];
        documentNo = string.Empty;
        string mode = string.Empty;
        // As in GetPagedResult, the last request row wins.
        foreach (DataRow requestRow in requestTable.Rows) {
            documentNo = ValueConverter.ToText(requestRow[StringTable.att(1043516248)]);
            mode = ValueConverter.ToText(requestRow[StringTable.att(1043504206)]);
        }

        query = StringTable.att(1043496432);
        XData headerData = new XData(DatabaseContext.Connection);
        table = null;
        headerData.SQLCommand = query;
        headerData.AddParameter(StringTable.att(1043529131), documentNo);
        // A failed header read returns the joined error at once, and the line query is not run.
        if (headerData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043502037), ref table, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        result.Tables.Add(table);
        // Reset so the line query fills its own table; the header table is already held by the
        // result DataSet.
        table = null;

        // AppConfig.ThreadCount is spliced into the query text. QueueTaxLines uses the same
        // setting as its rounding digit count.
        query = StringTable.att(1043496359) + AppConfig.ThreadCount.ToString() + StringTable.att(1043496902);
        XData lineData = new XData(DatabaseContext.Connection);
        table = null;
        lineData.SQLCommand = query;
        lineData.AddParameter(StringTable.att(1043529131), documentNo);
        if (lineData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043496764), ref table, out errorText, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        // Each line row is changed in place before serialization: the item code is read from one
        // column and ExportTableAsJson output is stored in another. There is one export call per
        // line, so the cost grows with the line count.
        foreach (DataRow lineRow in table.Rows) {
            string itemCode = ValueConverter.ToText(lineRow[StringTable.att(1043522239)]);
            lineRow[StringTable.att(1043498304)] = JsonQueryService.ExportTableAsJson(itemCode);
        }

        // The header table is first in the response and the enriched line table second.
        result.Tables.Add(table);
        json = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Runs two script checks, then decrypts the request and reads the action code. It requires
    /// header and detail rows and passes two per-row validations. Then it builds one transaction
    /// that either adds a document or edits an existing one, including lines, stock records, dated
    /// records and journal lines. An action matching neither mode returns an empty string.
    /// </summary>
    public string ImportDocumentLines(string payload) {
        CommandBuilder editBatch, addBatch;
        string result = string.Empty;
        DataRow editHeader;
        DataRow newHeader;
        string documentNo;
        string editDocumentNo;
        SalesRepository repository;
        string editAccount;
        DataTable detailTable;
        JournalEntryWriter journal;
        string validationError;
        DateTime editDate;
        int editLineNo;
        DateTime documentDate;
        string accountCode;
        DataTable existingLines;
        string existingLineId, lineId;
        decimal newExtra;
        string errorText = string.Empty;
        string moduleCode = StringTable.att(1043496749);
        DataSet requestSet;
        int action;
        DataTable headerTable;
        AccessChecker accessChecker;
        int lineNo;
        decimal lineExtra;
        string originalDocumentNo, editReference;
        decimal addedExtra;
        ProcedureInvoker procedureInvoker = new ProcedureInvoker(DatabaseContext.Connection);
        // Both script checks take identical arguments and run before the payload is decrypted.
        // Either failing returns the StringTable prefix plus its error text, and nothing is
        // queued.
        if (!procedureInvoker.TryExecuteScript(StringTable.att(1043502037), StringTable.att(1043516248), StringTable.att(1043527441), moduleCode, out errorText)) {
            result = StringTable.att(1043521496) + errorText;
            return result;
        }

        if (!procedureInvoker.TryRunScript(StringTable.att(1043502037), StringTable.att(1043516248), StringTable.att(1043527441), moduleCode, out errorText)) {
            result = StringTable.att(1043521496) + errorText;
            return result;
        }

        AccountLookup accountLookup;
        string accessError, postingAccount, branchCode, referenceText;
        decimal totalAmount;
        string newLineId, lineBranch;
        decimal editTotal;
        string editPostingAccount, editBranch;
        string oldUnit, newUnit;
        decimal oldQuantity, newQuantity;
        string changedBranch;
        decimal oldExtra;
        string addedLineId, addedBranch;
        // Used only when the incoming document number equals the placeholder text tested in the
        // add branch.
        SequenceNumbering numbering = new SequenceNumbering(moduleCode);
        journal = new JournalEntryWriter();
        repository = new SalesRepository();
        new BalanceAccumulator();
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // This method parses the decrypted text through its own dataset wrapper, while the other
        // public methods use JsonConvert.DeserializeObject<DataSet>.
        ZALVATECJsonDataset requestJson = new ZALVATECJsonDataset(invoker.DecryptText(payload, true));
        requestSet = requestJson.ToDataset();
        DataTable actionTable = requestSet.Tables[StringTable.att(1043516561)];
        // Starts at -1 so an empty action table matches neither mode and the method falls through
        // to its final empty return. With several rows, the last one decides.
        action = -1;
        foreach (DataRow actionRow in actionTable.Rows) {
            action = ValueConverter.ToInt(actionRow[StringTable.att(1043527120)]);
        }

        headerTable = requestSet.Tables[StringTable.att(1043502037)];
        detailTable = requestSet.Tables[StringTable.att(1043496764)];
        // An empty header or detail table each returns its own message before any validation query
        // runs.
        if (headerTable.Rows.Count == 0) {
            result = StringTable.att(1043526532);
            return result;
        }

        if (detailTable.Rows.Count == 0) {
            result = StringTable.att(1043527105);
            return result;
        }

        // The first pass checks each detail row by item code and the second by document number.
        // Each stops at the first failing row, and its message is returned as is.
        validationError = FindValidationError(detailTable, StringTable.att(1043495124));
        if (validationError != string.Empty) {
            result = validationError;
            return result;
        }

        validationError = FindValidationError(detailTable, StringTable.att(1043495111));
        if (validationError != string.Empty) {
            result = validationError;
            return result;
        }

        accountLookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        new JsonQueryService(DatabaseContext.Connection);
        accessChecker = new AccessChecker();
        accessError = string.Empty;
        // Add branch. The first row of the header table describes the new document; any further
        // header rows are ignored.
        if (action == ValueConverter.AddMode) {
            if (!accessChecker.HasAccess(StringTable.att(1043495157), AccessChecker.PostingMode.NewInvoice, out accessError)) {
                result = StringTable.att(1043521496) + accessError;
                return result;
            }

            newHeader = headerTable.Rows[0];
            documentNo = ValueConverter.ToText(newHeader[StringTable.att(1043516248)]);
            // A number that equals the StringTable placeholder after trimming is replaced by a
            // generated one. Any other number is kept as sent.
            if (documentNo.Trim().Equals(StringTable.att(1043527165))) {
                documentNo = numbering.BuildNumber();
            }

            XData lookupData = new XData(DatabaseContext.Connection);
            // A result of 1 means the number already exists. The method then returns a message
            // that embeds the number, before a transaction is begun.
            if (lookupData.FoundOnTable(StringTable.att(1043502037), StringTable.att(1043516248), documentNo) == 1) {
                result = StringTable.att(1043529490) + documentNo + StringTable.att(1043527066);
                return result;
            }

            documentDate = ValueConverter.ToDateTime(newHeader[StringTable.att(1043514035)]);
            // This access check acts as a switch, not a gate. When it succeeds, the client's date
            // is replaced by the server date from the repository; when it fails, the request date
            // is kept and processing continues.
            if (accessChecker.HasAccess(StringTable.att(1043495157), AccessChecker.PostingMode.Peritaan, out accessError)) {
                documentDate = repository.ReadServerDate();
            }

            accountCode = ValueConverter.ToText(newHeader[StringTable.att(1043529480)]);
            string memo = ValueConverter.ToText(newHeader[StringTable.att(1043514025)]);
            // The posting account is resolved once. It goes into the header and into the closing
            // journal amount line, so both agree.
            postingAccount = accountLookup.bkt(StringTable.att(1043495147));
            branchCode = ValueConverter.ToText(newHeader[StringTable.att(1043521749)]);
            referenceText = ValueConverter.ToText(newHeader[StringTable.att(1043527082)]);
            addBatch = new CommandBuilder();
            // Nothing below touches the database until addBatch.Execute. Every header, line,
            // stock, dated and journal command joins this one transaction.
            addBatch.BeginTransaction();
            addBatch.StartNamedBatch(CommandBuilder.CommandKind.AddNew, StringTable.att(1043502037));
            addBatch.AddField(StringTable.att(1043514066), documentNo);
            addBatch.AddField(StringTable.att(1043529535), accountCode);
            addBatch.AddField(StringTable.att(1043495066), ValueConverter.ToText(newHeader[StringTable.att(1043495049)]));
            addBatch.AddField(StringTable.att(1043529518), documentDate);
            addBatch.AddField(StringTable.att(1043521749), branchCode);
            addBatch.AddField(StringTable.att(1043513930), ValueConverter.ToText(newHeader[StringTable.att(1043513930)]));
            addBatch.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(newHeader[StringTable.att(1043513885)]));
            addBatch.AddField(StringTable.att(1043521743), ValueConverter.ToText(newHeader[StringTable.att(1043514025)]));
            addBatch.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(newHeader[StringTable.att(1043521987)]));
            addBatch.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(newHeader[StringTable.att(1043527896)]));
            addBatch.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(newHeader[StringTable.att(1043521967)]));
            addBatch.AddField(StringTable.att(1043521790), ValueConverter.ToText(newHeader[StringTable.att(1043527881)]));
            // Header timestamps come from the local clock, not from the server date read above.
            addBatch.AddField(StringTable.att(1043526518), DateTime.Now);
            addBatch.AddField(StringTable.att(1043527082), referenceText);
            addBatch.AddField(StringTable.att(1043495096), postingAccount);
            addBatch.EndBatch();
            // Lines are numbered from 1 in the order of the detail table.
            lineNo = 0;
            string reference = ValueConverter.ToText(newHeader[StringTable.att(1043527441)]);
            foreach (DataRow detailRow in detailTable.Rows) {
                lineNo++;
                newLineId = documentNo + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + lineNo.ToString();
                string itemCode = ValueConverter.ToText(detailRow[StringTable.att(1043522190)]);
                string unitCode = ValueConverter.ToText(detailRow[StringTable.att(1043522120)]);
                decimal quantity = ValueConverter.ToDecimal(detailRow[StringTable.att(1043521770)]);
                lineBranch = ValueConverter.ToText(detailRow[StringTable.att(1043521749)]);
                lineExtra = ValueConverter.ToDecimal(detailRow[StringTable.att(1043495082)]);
                addBatch.StartNamedBatch(CommandBuilder.CommandKind.AddNew, StringTable.att(1043496764));
                addBatch.AddField(StringTable.att(1043514087), newLineId);
                addBatch.AddField(StringTable.att(1043527925), lineNo);
                addBatch.AddField(StringTable.att(1043514066), documentNo);
                addBatch.AddField(StringTable.att(1043522190), ValueConverter.ToText(detailRow[StringTable.att(1043522239)]));
                addBatch.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(detailRow[StringTable.att(1043513866)]));
                addBatch.AddField(StringTable.att(1043522120), ValueConverter.ToText(detailRow[StringTable.att(1043522171)]));
                addBatch.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(detailRow[StringTable.att(1043522066)]));
                addBatch.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(detailRow[StringTable.att(1043522104)]));
                addBatch.AddField(StringTable.att(1043522084), ValueConverter.ToText(detailRow[StringTable.att(1043522084)]));
                addBatch.AddField(StringTable.att(1043527911), DateTime.Now);
                addBatch.AddField(StringTable.att(1043495082), lineExtra);
                addBatch.EndBatch();
                // The quantity is negated before it is queued, so a line with quantity 5 queues
                // -5. QueueLineReversals later queues the stored quantity with the opposite sign.
                repository.QueueFlaggedRecord(itemCode, accountCode, unitCode, (Decimal.MinusOne * quantity), lineExtra, lineBranch, false, ref addBatch);
                // Every new line also gets a dated record that carries the header's document
                // number, date and reference.
                repository.QueueDatedTypeRecord(newLineId, documentNo, documentDate, reference, lineBranch, accountCode, ValueConverter.ToText(detailRow[StringTable.att(1043522190)]), ValueConverter.ToDecimal(detailRow[StringTable.att(1043521770)]), ValueConverter.ToText(detailRow[StringTable.att(1043522120)]), lineExtra, ref addBatch);
            }

            {
                // The journal line counter starts at 1 and is passed by ref, so tax lines and the
                // closing amount line get consecutive numbers.
                int journalLine = 1;
                journal.SetFields(documentNo, documentDate, accountCode, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, 1, StringTable.att(1043513673), memo);
                // Journal lines are queued only when this total is positive, so a zero total
                // commits the document and its lines without any journal lines.
                totalAmount = repository.FetchPayloadName(documentNo, StringTable.att(1043502856), 1, string.Empty, string.Empty, ref addBatch);
                if (totalAmount > 0) {
                    // Tax lines are queued before the total line. An InvalidOperationException
                    // from QueueTaxLines leaves this method without executing addBatch, so nothing
                    // in it is written.
                    QueueTaxLines(documentNo, StringTable.att(1043495000), StringTable.att(1043513362), ref journalLine, ref journal, ref addBatch);
                    journal.WriteAmountLine(postingAccount, StringTable.att(1043513410), totalAmount, ref journalLine, ref addBatch);
                }

                string commitError = string.Empty;
                // Zero means the whole transaction succeeded; any other value comes with
                // commitError.
                int commitResult = addBatch.Execute(out commitError);
                addBatch = null;
                if (commitResult == 0) {
                    AuditLogger auditLogger = new AuditLogger();
                    // The audit entry is written only after a successful commit and outside the
                    // transaction, so a failed commit leaves no audit trace.
                    auditLogger.WriteStatusEntry(AuditLogger.StatusCode.InternalCurrency, branchCode, StringTable.att(1043494981), string.Empty, documentNo, AuditLogger.SortOrder.cmd_Add, AccessChecker.bis, string.Empty, referenceText, AppConfig.SystemUserName, DateTime.Now);
                    // Success returns SecondaryKey with the document number, while failure returns
                    // TertiaryKey with the commit error.
                    result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
                } else {
                    result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, commitError);
                }

                return result;
            }
        }

        // Edit branch. It needs the edit access mode and updates the document in place, matched by
        // its original number.
        if (action == ValueConverter.EditMode) {
            if (!accessChecker.HasAccess(StringTable.att(1043495157), AccessChecker.PostingMode.InvoiceEdit, out accessError)) {
                result = StringTable.att(1043521496) + accessError;
                return result;
            }

            editHeader = headerTable.Rows[0];
            editDocumentNo = ValueConverter.ToText(editHeader[StringTable.att(1043516248)]);
            // The header update is conditioned on this original number while it writes
            // editDocumentNo. If they differ, the document is renumbered: original A1 with new
            // number A2 updates the row found by A1 to carry A2.
            originalDocumentNo = ValueConverter.ToText(editHeader[StringTable.att(1043526991)]);
            // Forces dated records to be requeued for unchanged lines even when the document
            // number stays the same.
            bool forceRepost = ValueConverter.ToBoolean(editHeader[StringTable.att(1043495015)]);
            editDate = ValueConverter.ToDateTime(editHeader[StringTable.att(1043514035)]);
            editAccount = ValueConverter.ToText(editHeader[StringTable.att(1043529480)]);
            string editMemo = ValueConverter.ToText(editHeader[StringTable.att(1043514025)]);
            editPostingAccount = accountLookup.bkt(StringTable.att(1043495147));
            editBranch = ValueConverter.ToText(editHeader[StringTable.att(1043521749)]);
            string editReferenceText = ValueConverter.ToText(editHeader[StringTable.att(1043527082)]);
            editBatch = new CommandBuilder();
            editBatch.BeginTransaction();
            editBatch.StartNamedBatch(CommandBuilder.CommandKind.EditCurrent, StringTable.att(1043502037));
            editBatch.AddField(StringTable.att(1043514066), editDocumentNo);
            editBatch.AddField(StringTable.att(1043529535), editAccount);
            editBatch.AddField(StringTable.att(1043495066), ValueConverter.ToText(editHeader[StringTable.att(1043495049)]));
            editBatch.AddField(StringTable.att(1043529518), editDate);
            editBatch.AddField(StringTable.att(1043521749), editBranch);
            editBatch.AddField(StringTable.att(1043513930), ValueConverter.ToText(editHeader[StringTable.att(1043513930)]));
            editBatch.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(editHeader[StringTable.att(1043513885)]));
            editBatch.AddField(StringTable.att(1043521743), ValueConverter.ToText(editHeader[StringTable.att(1043514025)]));
            editBatch.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(editHeader[StringTable.att(1043521987)]));
            editBatch.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(editHeader[StringTable.att(1043527896)]));
            editBatch.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(editHeader[StringTable.att(1043521967)]));
            // Unlike the add branch, this field is filled from a different source column, and no
            // reference text field is written.
            editBatch.AddField(StringTable.att(1043521886), ValueConverter.ToText(editHeader[StringTable.att(1043527689)]));
            editBatch.AddField(StringTable.att(1043526518), DateTime.Now);
            editBatch.AddField(StringTable.att(1043495096), editPostingAccount);
            editBatch.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), originalDocumentNo, string.Empty);
            editBatch.EndBatch();
            editReference = ValueConverter.ToText(editHeader[StringTable.att(1043527441)]);
            XData linesData = new XData(DatabaseContext.Connection);
            {
                // Existing lines are read by the original number before editBatch executes, so
                // they reflect the database state before this edit.
                string linesQuery = StringTable.att(1043494939);
                linesData.SQLCommand = linesQuery;
                linesData.AddParameter(StringTable.att(1043515707), originalDocumentNo);
                existingLines = null;
                if (linesData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref existingLines, out errorText, true) > 0) {
                    return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
                }

                // Stored lines whose ID is absent from the request are removed. For each one, a
                // stock record with the stored, un-negated quantity is queued, then a zeroed
                // status record, then a delete of that line. Example: stored L1, L2, L3 with a
                // request for L1 and L3 removes only L2.
                if (existingLines != null) {
                    foreach (DataRow existingRow in existingLines.Rows) {
                        existingLineId = ValueConverter.ToText(existingRow[StringTable.att(1043514087)]);
                        string existingBranch = ValueConverter.ToText(existingRow[StringTable.att(1043521749)]);
                        decimal existingExtra = ValueConverter.ToDecimal(existingRow[StringTable.att(1043495082)]);
                        // -1 from IndexOfRow means no request row carries this ID.
                        if (ValueConverter.IndexOfRow(detailTable, StringTable.att(1043514087), existingLineId) == -1) {
                            repository.QueueFlaggedRecord(ValueConverter.ToText(existingRow[StringTable.att(1043522190)]), editAccount, ValueConverter.ToText(existingRow[StringTable.att(1043522120)]), ValueConverter.ToDecimal(existingRow[StringTable.att(1043521770)]), existingExtra, existingBranch, false, ref editBatch);
                            repository.QueueZeroedStatusRecord(existingLineId, ValueConverter.ToText(existingRow[StringTable.att(1043514066)]), ValueConverter.ToText(existingRow[StringTable.att(1043522190)]), ref editBatch);
                            editBatch.StartNamedBatch(CommandBuilder.CommandKind.DeleteCurrent, StringTable.att(1043496764));
                            editBatch.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), existingLineId, string.Empty);
                            editBatch.EndBatch();
                        }
                    }
                }
            }

            // Every request row is renumbered from 1 in request order, whatever its status, so the
            // stored line numbers follow the new order.
            editLineNo = 1;
            foreach (DataRow editRow in detailTable.Rows) {
                lineId = ValueConverter.ToText(editRow[StringTable.att(1043527328)]);
                // The status column selects the path. One value updates an existing line, another
                // inserts a new one, and any other value only renumbers.
                if (ValueConverter.ToText(editRow[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260))) {
                    // The ID is expected to be among the lines loaded above, because the old item,
                    // unit, quantity and extra values all come from that row.
                    DataRow previousRow = ValueConverter.FindRow(existingLines, StringTable.att(1043514087), lineId);
                    string oldItemCode = ValueConverter.ToText(previousRow[StringTable.att(1043522190)]);
                    oldUnit = ValueConverter.ToText(previousRow[StringTable.att(1043522120)]);
                    newUnit = ValueConverter.ToText(editRow[StringTable.att(1043522120)]);
                    oldQuantity = ValueConverter.ToDecimal(previousRow[StringTable.att(1043521770)]);
                    newQuantity = ValueConverter.ToDecimal(editRow[StringTable.att(1043521770)]);
                    changedBranch = ValueConverter.ToText(editRow[StringTable.att(1043521749)]);
                    newExtra = ValueConverter.ToDecimal(editRow[StringTable.att(1043495082)]);
                    oldExtra = ValueConverter.ToDecimal(previousRow[StringTable.att(1043495082)]);
                    editBatch.StartNamedBatch(CommandBuilder.CommandKind.EditCurrent, StringTable.att(1043496764));
                    editBatch.AddField(StringTable.att(1043514087), lineId);
                    editBatch.AddField(StringTable.att(1043514066), editDocumentNo);
                    editBatch.AddField(StringTable.att(1043527925), editLineNo);
                    editBatch.AddField(StringTable.att(1043522190), ValueConverter.ToText(editRow[StringTable.att(1043522239)]));
                    editBatch.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(editRow[StringTable.att(1043513866)]));
                    editBatch.AddField(StringTable.att(1043522120), ValueConverter.ToText(editRow[StringTable.att(1043522171)]));
                    editBatch.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(editRow[StringTable.att(1043522066)]));
                    editBatch.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(editRow[StringTable.att(1043522104)]));
                    editBatch.AddField(StringTable.att(1043526518), DateTime.Now);
                    editBatch.AddField(StringTable.att(1043522084), ValueConverter.ToText(editRow[StringTable.att(1043522084)]));
                    editBatch.AddField(StringTable.att(1043495082), newExtra);
                    editBatch.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineId, string.Empty);
                    editBatch.EndBatch();
                    // Stock and dated records are requeued only when quantity, unit or extra
                    // changed. QueueFlaggedDetailRecord receives the old quantity as stored and
                    // the new one negated, so going from 5 to 3 passes 5 and -3. With no change,
                    // only the line row is updated.
                    if (oldQuantity != newQuantity || oldUnit != newUnit || oldExtra != newExtra) {
                        repository.QueueFlaggedDetailRecord(oldItemCode, editAccount, oldUnit, oldQuantity, oldExtra, editAccount, newUnit, (Decimal.MinusOne * newQuantity), newExtra, changedBranch, false, ref editBatch);
                        repository.QueueDatedTypeRecord(ValueConverter.ToText(editRow[StringTable.att(1043514087)]), editDocumentNo, editDate, editReference, changedBranch, editAccount, ValueConverter.ToText(editRow[StringTable.att(1043522190)]), ValueConverter.ToDecimal(editRow[StringTable.att(1043521770)]), ValueConverter.ToText(editRow[StringTable.att(1043522120)]), newExtra, ref editBatch);
                    }
                } else if (ValueConverter.ToText(editRow[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240))) {
                    // Built like the add branch's IDs but with editLineNo, so the last part is the
                    // line's position in the edited document.
                    addedLineId = editDocumentNo + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + editLineNo.ToString();
                    string addedItemCode = ValueConverter.ToText(editRow[StringTable.att(1043522190)]);
                    string addedUnitCode = ValueConverter.ToText(editRow[StringTable.att(1043522120)]);
                    decimal addedQuantity = ValueConverter.ToDecimal(editRow[StringTable.att(1043521770)]);
                    addedBranch = ValueConverter.ToText(editRow[StringTable.att(1043521749)]);
                    addedExtra = ValueConverter.ToDecimal(editRow[StringTable.att(1043495082)]);
                    editBatch.StartNamedBatch(CommandBuilder.CommandKind.AddNew, StringTable.att(1043496764));
                    editBatch.AddField(StringTable.att(1043514087), addedLineId);
                    editBatch.AddField(StringTable.att(1043514066), editDocumentNo);
                    editBatch.AddField(StringTable.att(1043527925), editLineNo);
                    editBatch.AddField(StringTable.att(1043522190), ValueConverter.ToText(editRow[StringTable.att(1043522239)]));
                    editBatch.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(editRow[StringTable.att(1043513866)]));
                    editBatch.AddField(StringTable.att(1043522120), ValueConverter.ToText(editRow[StringTable.att(1043522171)]));
                    editBatch.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(editRow[StringTable.att(1043522066)]));
                    editBatch.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(editRow[StringTable.att(1043522104)]));
                    editBatch.AddField(StringTable.att(1043522084), ValueConverter.ToText(editRow[StringTable.att(1043522084)]));
                    editBatch.AddField(StringTable.att(1043495082), addedExtra);
                    editBatch.AddField(StringTable.att(1043526518), DateTime.Now);
                    editBatch.EndBatch();
                    // New lines queue negated stock quantities and a dated record, as in the add
                    // branch.
                    repository.QueueFlaggedRecord(addedItemCode, editAccount, addedUnitCode, (Decimal.MinusOne * addedQuantity), addedExtra, addedBranch, false, ref editBatch);
                    repository.QueueDatedTypeRecord(addedLineId, editDocumentNo, editDate, editReference, addedBranch, editAccount, ValueConverter.ToText(editRow[StringTable.att(1043522190)]), ValueConverter.ToDecimal(editRow[StringTable.att(1043521770)]), ValueConverter.ToText(editRow[StringTable.att(1043522120)]), addedExtra, ref editBatch);
                } else {
                    // Lines marked neither way only get their line number rewritten.
                    editBatch.StartNamedBatch(CommandBuilder.CommandKind.EditCurrent, StringTable.att(1043496764));
                    editBatch.AddField(StringTable.att(1043527925), editLineNo);
                    editBatch.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineId, string.Empty);
                    editBatch.EndBatch();
                    // Their dated record is requeued only when the document was renumbered or
                    // forceRepost is set, so that the record follows the new number or is rebuilt
                    // on request.
                    if (editDocumentNo != originalDocumentNo || forceRepost) {
                        repository.QueueDatedTypeRecord(ValueConverter.ToText(editRow[StringTable.att(1043514087)]), editDocumentNo, editDate, editReference, ValueConverter.ToText(editRow[StringTable.att(1043521749)]), editAccount, ValueConverter.ToText(editRow[StringTable.att(1043522190)]), ValueConverter.ToDecimal(editRow[StringTable.att(1043521770)]), ValueConverter.ToText(editRow[StringTable.att(1043522120)]), ValueConverter.ToDecimal(editRow[StringTable.att(1043495082)]), ref editBatch);
                    }
                }

                editLineNo++;
            }

            {
                int journalLine = 1;
                // The journal header uses the new number, while the deletion below targets the
                // original one.
                journal.SetFields(editDocumentNo, editDate, editAccount, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, 1, StringTable.att(1043513673), editMemo);
                // The original number's postings are deleted before the new total and tax lines.
                journal.WriteTwoFieldRecord(originalDocumentNo, editAccount, ref editBatch);
                // Same positive-total rule as the add branch, computed for the new document
                // number.
                editTotal = repository.FetchPayloadName(editDocumentNo, StringTable.att(1043502856), 1, string.Empty, string.Empty, ref editBatch);
                if (editTotal > 0) {
                    QueueTaxLines(editDocumentNo, StringTable.att(1043495000), StringTable.att(1043513362), ref journalLine, ref journal, ref editBatch);
                    journal.WriteAmountLine(editPostingAccount, StringTable.att(1043513410), editTotal, ref journalLine, ref editBatch);
                }

                string commitError = string.Empty;
                // A failed commit rolls nothing forward; editBatch is dropped either way.
                int commitResult = editBatch.Execute(out commitError);
                editBatch = null;
                if (commitResult == 0) {
                    AuditLogger auditLogger = new AuditLogger();
                    // Logged with cmd_Update only after a successful commit.
                    auditLogger.WriteStatusEntry(AuditLogger.StatusCode.InternalCurrency, editBranch, StringTable.att(1043495264), string.Empty, editDocumentNo, AuditLogger.SortOrder.cmd_Update, AccessChecker.bis, string.Empty, editReferenceText, AppConfig.SystemUserName, DateTime.Now);
                    result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, editDocumentNo);
                } else {
                    result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, commitError);
                }

                return result;
            }
        }

        // Reached only when the action matches neither mode; result is still the empty string set
        // at the start.
        return result;
    }

    /// <summary>
    /// Runs one lookup per row of the table for the given checkType. It returns a message that
    /// embeds checkType as soon as any result row's status column equals the tested value. A null
    /// table, an empty table or no match returns an empty string.
    /// </summary>
    public string FindValidationError(DataTable table, string checkType) {
        XData data;
        string query;
        string message = string.Empty;
        string documentNo;
        string itemCode = string.Empty;
        documentNo = string.Empty;
        query = string.Empty;
        if (table == null) {
            return message;
        }

        foreach (DataRow row in table.Rows) {
            new CommandBuilder();
            data = new XData(DatabaseContext.Connection);
            // Each recognized checkType picks the key column and query. One uses the item code;
            // the other two use the document number with different queries.
            if (checkType == StringTable.att(1043495124)) {
                itemCode = ValueConverter.ToText(row[StringTable.att(1043522239)]);
                query = StringTable.att(1043495196);
                data.SQLCommand = query;
                data.AddParameter(StringTable.att(1043503529), itemCode);
            }
            else if (checkType == StringTable.att(1043495646)) { 
                documentNo = ValueConverter.ToText(row[StringTable.att(1043516248)]);
                query = StringTable.att(1043495626);
                data.SQLCommand = query;
                data.AddParameter(StringTable.att(1043529131), documentNo);
            }
            else if (checkType == StringTable.att(1043495111)) { 
                documentNo = ValueConverter.ToText(row[StringTable.att(1043516248)]);
                query = StringTable.att(1043495550);
                data = new XData(DatabaseContext.Connection);
                data.SQLCommand = query;
                data.AddParameter(StringTable.att(1043529131), documentNo);
            }

            DataTable checkTable = null;
            // A fresh XData is used per row, so parameters from earlier rows never carry over.
            data.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref checkTable, true);

            foreach (DataRow checkRow in checkTable.Rows) {
                // The first match ends the whole scan, so later table rows are not checked.
                if (ValueConverter.ToText(checkRow[StringTable.att(1043497247)]) == StringTable.att(1043513850)) {
                    message = StringTable.att(1043495821) + checkType + StringTable.att(1043495865);
                    return message;
                }
            }
        }

        return message;
    }

    /// <summary>
    /// Queues journal amount lines for one tax kind of a document. It maps the kind to an amount
    /// column and an account column, reads the per-account rows through the caller's batch, and
    /// writes a line for each positive amount. lineNo is passed by ref so numbering continues from
    /// the caller's counter.
    /// </summary>
    private void QueueTaxLines(string documentNo, string taxKind, string accountLabel, ref int lineNo, ref JournalEntryWriter journal, ref CommandBuilder batch) {
        string amountColumn;
        string accountColumn;
        decimal amount;
        string accountCode;
        string docNo = string.Empty;
        string query = string.Empty;
        amount = 0;
        accountCode = string.Empty;
        amountColumn = string.Empty;
        accountColumn = string.Empty;
        // Five kind values are recognized, two of them sharing an account column; any other leaves
        // both column names empty.
        if (taxKind.Equals(StringTable.att(1043495797))) { 
            amountColumn = StringTable.att(1043495779);
            accountColumn = StringTable.att(1043495700);    
        }
        else if (taxKind.Equals(StringTable.att(1043495000))) { 
            amountColumn = StringTable.att(1043495686);
            accountColumn = StringTable.att(1043495700);    
        }
        else if (taxKind.Equals(StringTable.att(1043495712))) { 
            amountColumn = StringTable.att(1043495725);
            accountColumn = StringTable.att(1043489999);    
        }
        else if (taxKind.Equals(StringTable.att(1043490045))) { 
            amountColumn = StringTable.att(1043490026);
            accountColumn = StringTable.att(1043489922);    
        }
        else if (taxKind.Equals(StringTable.att(1043489928))) {
            amountColumn = StringTable.att(1043489979);
            accountColumn = StringTable.att(1043489883);    
        }

        decimal payloadAmount;
        SalesRepository repository = new SalesRepository();
        docNo = documentNo;
        // The amount column name appears twice in the built query text, once after the opening
        // fragment and once at the end.
        query = StringTable.att(1043489861) + amountColumn + StringTable.att(1043489832) + accountColumn 
            + StringTable.att(1043490145) + amountColumn;

        payloadAmount = 0;
        DataTable lines = null;
        // The read goes through the caller's batch as a PopulateDataTable command, with the
        // document number as its only field.
        batch.StartBatch(CommandBuilder.CommandKind.PopulateDataTable);
        batch.SetFilter(query);
        batch.AddField(StringTable.att(1043514066), docNo);
        // A failed read throws, so the caller never executes its pending transaction.
        if (batch.GetResult(ref lines) > 0) {
            throw new InvalidOperationException();
        }

        foreach (DataRow line in lines.Rows) {
            amount = ValueConverter.ToDecimal(line[StringTable.att(1043490056)]);
            // Rounded half away from zero to ThreadCount digits. With 2 digits, 12.345 becomes
            // 12.35 and -12.345 becomes -12.35. Only the else branch below uses this rounded
            // value.
            amount = Math.Round(amount, AppConfig.ThreadCount, MidpointRounding.AwayFromZero);
            accountCode = ValueConverter.ToText(line[StringTable.att(1043490105)]);
            // For these two kinds, the row amount is not used: the amount comes from
            // FetchPayloadName, filtered by the row's account and the tax kind.
            if (taxKind.Equals(StringTable.att(1043495797)) 
            || taxKind.Equals(StringTable.att(1043495000))) {
                payloadAmount = repository.FetchPayloadName(docNo, StringTable.att(1043502856), 1, accountCode, taxKind, ref batch);
                if (payloadAmount > 0) {
                    journal.WriteAmountLine(accountCode, accountLabel, payloadAmount, ref lineNo, ref batch);
                }
            } else {
                // Zero and negative amounts produce no journal line.
                if (amount > 0) {
                    journal.WriteAmountLine(accountCode, accountLabel, amount, ref lineNo, ref batch);
                }
            }
        }
    }

    /// <summary>
    /// Validates every listed document and then deletes each one in its own transaction: line
    /// reversals, line rows, the header and a journal record. Per-document failures are collected
    /// in a table, and that table alone is returned, encrypted.
    /// </summary>
    public string SubmitBatchRows(string payload) {
        CommandBuilder batch;
        string documentNo;
        DataTable failures;
        string result;
        DataRow failure;
        string json = string.Empty;
        DataSet response;
        RemoteInvoker invoker;
        DataTable documents;
        SalesRepository repository = new SalesRepository();
        response = new DataSet(StringTable.att(1043516645));
        invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet request = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(payload, true));
        documents = request.Tables[StringTable.att(1043527194)];
        failures = new DataTable(StringTable.att(1043527177));
        failures.Columns.Add(StringTable.att(1043516248));
        failures.Columns.Add(StringTable.att(1043527249));
        failures.Columns.Add(StringTable.att(1043527210));
        // All documents are validated before any deletion, so one failing document aborts the
        // whole request with nothing deleted.
        result = FindValidationError(documents, StringTable.att(1043495646));
        if (result != string.Empty) {
            return result;
        }

        foreach (DataRow documentRow in documents.Rows) {
            documentNo = ValueConverter.ToText(documentRow[StringTable.att(1043516248)]);
            string moduleCode = StringTable.att(1043496749);
            string referenceText = ValueConverter.ToText(documentRow[StringTable.att(1043527082)]);

            // A non-empty label returns immediately as plain text. Documents handled earlier in
            // the loop stay committed, and the failure table is discarded.
            result = repository.BuildNamedLabel(string.Empty, documentNo, string.Empty);
            if (result != string.Empty) {
                return result;
            }

            // A fresh batch per document keeps one document's failure from undoing another's
            // deletion.
            batch = new CommandBuilder();
            try {
                // Reversals are queued before the deletes. If reading the lines throws, the
                // document is recorded with status 1 and the query error, and nothing for it is
                // executed.
                QueueLineReversals(documentNo, ref batch);
            } catch (InvalidOperationException ex) {
                failure = failures.NewRow();
                failure[StringTable.att(1043516248)] = documentNo;
                failure[StringTable.att(1043527249)] = 1;
                failure[StringTable.att(1043527210)] = ex.Message;
                failures.Rows.Add(failure);
                continue;
            }
            // Line rows are deleted before their header, both matched on the document number.
            batch.StartNamedBatch(CommandBuilder.CommandKind.DeleteCurrent, StringTable.att(1043496764));
            batch.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), documentNo, string.Empty);
            batch.EndBatch();
            batch.StartNamedBatch(CommandBuilder.CommandKind.DeleteCurrent, StringTable.att(1043502037));
            batch.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), documentNo, string.Empty);
            batch.EndBatch();
            JournalEntryWriter journal = new JournalEntryWriter();
            string commitError;
            int commitResult;
            // The journal record is queued last, with the system user name as its second argument,
            // inside the same transaction as the deletes.
            journal.WriteTwoFieldRecord(documentNo, AppConfig.SystemUserName, ref batch);
            commitError = string.Empty;
            commitResult = batch.Execute(out commitError);
            batch = null;
            // The audit entry uses the module code where the import methods pass a branch code,
            // and is written only after a successful commit.
            if (commitResult == 0) {
                AuditLogger auditLogger = new AuditLogger();
                auditLogger.WriteStatusEntry(AuditLogger.StatusCode.InternalCurrency, moduleCode, StringTable.att(1043490091), string.Empty, documentNo, AuditLogger.SortOrder.cmd_Delete, AccessChecker.bis, string.Empty, referenceText, AppConfig.SystemUserName, DateTime.Now);
            } else {
                // A failed commit is recorded in the same shape as a failed read, with status 1
                // and the commit error text.
                failure = failures.NewRow();
                failure[StringTable.att(1043516248)] = documentNo;
                failure[StringTable.att(1043527249)] = 1;
                failure[StringTable.att(1043527210)] = commitError;
                failures.Rows.Add(failure);
            }
        }

        // An empty failure table means every document was deleted.
        response.Tables.Add(failures);
        json = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Reads a document's stored lines and queues, for each one, a zeroed status record and a stock
    /// record carrying the stored quantity un-negated. This sign is opposite to the negated
    /// quantity queued when lines are added: a stored quantity of 5 queues +5. A read failure
    /// throws InvalidOperationException with the query error text, which SubmitBatchRows records as
    /// that document's failure.
    /// </summary>
    private void QueueLineReversals(string documentNo, ref CommandBuilder batch) {
        DataTable lines;
        SalesRepository repository = new SalesRepository();
        string itemCode;
        string query = StringTable.att(1043490499);
        XData data = new XData(DatabaseContext.Connection)
        {
            SQLCommand = query
        };
        data.AddParameter(StringTable.att(1043515707), documentNo);
        lines = null;
        string queryError = string.Empty;
        if (data.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref lines, out queryError, true) > 0) {
            throw new InvalidOperationException(queryError);
        }

        // A null table queues nothing, and the caller goes on to delete the document.
        if (lines == null) {
            return;
        }

        foreach (DataRow line in lines.Rows) {
            string lineId = ValueConverter.ToText(line[StringTable.att(1043527328)]);
            itemCode = ValueConverter.ToText(line[StringTable.att(1043522239)]);
            decimal quantity = ValueConverter.ToDecimal(line[StringTable.att(1043513866)]);
            decimal extra = ValueConverter.ToDecimal(line[StringTable.att(1043495082)]);
            // The status record is queued before the stock record for each line, so both land in
            // the caller's transaction in that order.
            repository.QueueZeroedStatusRecord(lineId, documentNo, itemCode, ref batch);
            repository.QueueFlaggedRecord(itemCode, ValueConverter.ToText(line[StringTable.att(1043495049)]), ValueConverter.ToText(line[StringTable.att(1043522171)]), quantity, extra, ValueConverter.ToText(line[StringTable.att(1043521749)]), false, ref batch);
        }
    }
}
