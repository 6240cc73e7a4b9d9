/*
 * Handles encrypted JSON requests from a remote invoker: each public method decrypts the request
 * into a DataSet, reads its tables, queries or writes the database, and returns a string.
 * BuildPagedReport counts the matching rows, works out the page count, and returns one page of
 * rows together with a page-info table, encrypted and behind a prefix. The payment and settlement
 * handlers first run FindBlockingEntry over every entry. They then queue an adjustment insert,
 * sales records and journal lines (through PostDocumentLines) on one CommandBuilder transaction
 * and execute it once. SubmitBatchDocuments reverses each document's lines through
 * ReverseDocumentLines and executes one builder per document, collecting the failures. The two
 * fields are instance state that BuildPagedReport overwrites on each call.
 */
using obvimex;
using System;
using System.Data;
using Pelvonor.Database;
using Newtonsoft.Json;


internal sealed class PagedLedgerService
{
    /// <summary>
    /// Receives the page count computed by the most recent BuildPagedReport call.
    /// </summary>
    private long totalPages;
    /// <summary>
    /// Zero-based page index read from the request. Because it is a field, a request whose
    /// parameter table has no rows reuses the value left by the previous call on this instance.
    /// </summary>
    private int currentPage;


    // ══════════════ ENTRY: paged listing ═══════════════
    public string BuildPagedReport(string request)
    {
        var host = string.Empty;
        var pageSql = string.Empty;
        var countSql = string.Empty;
        var whereSql = string.Empty;
        var json = string.Empty;
        var errorText = string.Empty;
        var totalRows = 0L;
        var pageCount = 0L;
        // Collects the page-info table and then the page rows; the whole set is serialized as the
        // reply.
        var response = new DataSet(StringTable.Get(1043516645));
        // The same invoker decrypts the incoming request and encrypts the outgoing reply.
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        // ── Read parameters ──
        var parameters = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
        // If the parameter table has several rows, the last one wins. With no rows, host stays
        // empty and currentPage keeps its earlier value.
        foreach (DataRow parameterRow in parameters.Rows)
        {
            host = ValueConverter.ToText(parameterRow[StringTable.Get(1043517217)]);
            currentPage = ValueConverter.ToInt(parameterRow[StringTable.Get(1043515603)]);
        }

        // ── SQL ──
        pageSql = StringTable.Get(1043492663);
        countSql = StringTable.Get(1043490840);
        // One filter is appended to both the page statement and the count statement, so the count
        // and the page are taken over the same set of rows.
        whereSql = StringTable.Get(1043491190);
        pageSql += whereSql;
        countSql += whereSql;

        // ── Count ──
        var countQuery = new Pelvonor.Database.XData(DatabaseContext.Connection);
        // Shared by both queries and reset before the page query, so the page result never reuses
        // the count table.
        DataTable result = null;
        countQuery.SQLCommand = countSql;
        // The same host value, wrapped on both sides by one fixed string, is bound to four
        // parameters, plus the system user name. The page query binds the identical set, so its
        // rows match the count.
        countQuery.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        countQuery.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        countQuery.AddParameter(StringTable.Get(1043503438), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        countQuery.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        countQuery.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
        // A nonzero return means the count failed. The method then returns an error prefix plus
        // the database text, and no page info is built.
        if (countQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref result, out errorText, true) > 0)
            return StringTable.Get(1043516449) + errorText;

        // If the count query returns no rows, totalRows stays 0, which gives a page count of 0.
        if (result.Rows.Count > 0)
            totalRows = Convert.ToInt64(result.Rows[0][StringTable.Get(1043516129)]);

        // Calculate pages
        if (totalRows % AppConfig.PageSize == 0L)
            pageCount = totalRows / AppConfig.PageSize;
        else
            pageCount = totalRows / AppConfig.PageSize + 1L;

        // Ceiling division by the page size. With 45 rows and PageSize 20, 45 % 20 = 5, so 45 / 20
        // + 1 = 3 pages; 40 rows give exactly 2. A PageSize of zero makes the modulo throw
        // DivideByZeroException.
        totalPages = pageCount;

        // Pages are zero-based, so with 3 pages the valid indexes are 0 to 2. A request for page 3
        // gives 3 + 1 > 3 and falls back to page 0. With zero rows, pageCount is 0 and every page
        // falls back to 0.
        if (currentPage + 1 > pageCount)
            currentPage = 0;

        // ── Page information ──
        var pageInfo = new DataTable(StringTable.Get(1043516561));
        // The page-info table reuses the request parameter table's name. Its columns hold host as
        // text, the total row count, the current page and the page count.
        pageInfo.Columns.Add(StringTable.Get(1043516141));
        pageInfo.Columns.Add(StringTable.Get(1043516056), typeof(long));
        pageInfo.Columns.Add(StringTable.Get(1043515603), typeof(int));
        pageInfo.Columns.Add(StringTable.Get(1043516041), typeof(long));
        var pageRow = pageInfo.NewRow();
        pageRow[StringTable.Get(1043516141)] = host;
        pageRow[StringTable.Get(1043516056)] = totalRows;
        // Records currentPage after any fallback to 0, so the caller learns which page was
        // actually returned.
        pageRow[StringTable.Get(1043515603)] = currentPage;
        pageRow[StringTable.Get(1043516041)] = pageCount;
        pageInfo.Rows.Add(pageRow);
        // Added before the row table, so it comes first in the serialized reply.
        response.Tables.Add(pageInfo);

        // ── Requested page ──
        pageSql += StringTable.Get(1043491567);
        // Appends the page size and an offset of currentPage × PageSize to the statement. For page
        // 2 with PageSize 20, the values inserted are 20 and 40.
        pageSql = pageSql + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (currentPage * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);

        var pageQuery = new Pelvonor.Database.XData(DatabaseContext.Connection);
        result = null;
        pageQuery.SQLCommand = pageSql;
        pageQuery.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        pageQuery.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        pageQuery.AddParameter(StringTable.Get(1043503438), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        pageQuery.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + host + StringTable.Get(1043515688));
        pageQuery.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
        // A failure here returns a fixed message without the database error text, unlike the count
        // failure above.
        if (pageQuery.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref result, true) > 0)
            return StringTable.Get(1043516722);

        // The page rows become the second table in the reply.
        response.Tables.Add(result);

        // Serialize result and encrypt
        json = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        // The indented JSON is encrypted and returned behind a prefix that differs from the ones
        // used on the error returns.
        var encrypted = invoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encrypted;
    }

    // ══════════════ JOURNAL LINES ═══════════════
    private void PostDocumentLines(string documentId, string documentKind, string account, string movementType, DateTime postingDate,
                                   string counterAccount, ref int lineNumber, ref JournalEntryWriter journal, ref CommandBuilder commands)
    {
        // Sums the positive-side amounts or fetched rates across all lines, and that sum is posted
        // as one counter line at the end.
        var total = default(decimal);
        var amount = default(decimal);
        var rate = default(decimal);
        var tableName = string.Empty;
        var keyColumn = string.Empty;
        var lineAccount = string.Empty;
        var balanceColumn = string.Empty;
        var sql = string.Empty;
        DataTable lines = null;
        var sales = new SalesRepository();

        // documentKind selects the source table and key column from five known kinds, and the
        // first two kinds share a key column. An unmatched kind leaves both names empty, and the
        // select is built with them empty.
        if (documentKind.Equals(StringTable.Get(1043495797)))
        {
            tableName = StringTable.Get(1043495779);
            keyColumn = StringTable.Get(1043495700);
        }
        else if (documentKind.Equals(StringTable.Get(1043495000)))
        {
            tableName = StringTable.Get(1043495686);
            keyColumn = StringTable.Get(1043495700);
        }
        else if (documentKind.Equals(StringTable.Get(1043495712)))
        {
            tableName = StringTable.Get(1043495725);
            keyColumn = StringTable.Get(1043489999);
        }
        else if (documentKind.Equals(StringTable.Get(1043490045)))
        {
            tableName = StringTable.Get(1043490026);
            keyColumn = StringTable.Get(1043489922);
        }
        else if (documentKind.Equals(StringTable.Get(1043489928)))
        {
            tableName = StringTable.Get(1043489979);
            keyColumn = StringTable.Get(1043489883);
        }

        // ── Movement type ──
        if (movementType.Equals(StringTable.Get(1043491515)))
            balanceColumn = StringTable.Get(1043491491);
        else
            balanceColumn = StringTable.Get(1043491496);

        // The select joins tableName, keyColumn and balanceColumn, where balanceColumn is one of
        // two columns chosen by movementType. The document id is bound as a field rather than
        // concatenated into the statement.
        sql = StringTable.Get(1043491413) + tableName + StringTable.Get(1043491328) + keyColumn + StringTable.Get(1043491664) + balanceColumn + StringTable.Get(1043491704) + tableName;
        // The read goes through the caller's builder, passed by reference, rather than through a
        // separate query object.
        commands.StartBatch(CommandBuilder.CommandKind.Select);
        commands.SetFilter(sql);
        commands.AddField(StringTable.Get(1043514066), documentId);
        // A nonzero result means the read failed. It throws, so the caller never executes its
        // pending transaction.
        if (commands.GetResult(ref lines) > 0)
            throw new InvalidOperationException();

        // In the first movement type, each line with a positive amount is posted against its own
        // account, while total adds every amount. For amounts 50, -10 and 30, lines of 50 and 30
        // are written and total is 70.
        if (movementType.Equals(StringTable.Get(1043491515)))
        {
            foreach (DataRow line in lines.Rows)
            {
                amount = ValueConverter.ToDecimal(line[StringTable.Get(1043490056)]);
                lineAccount = ValueConverter.ToText(line[StringTable.Get(1043490105)]);
                if (amount > decimal.Zero)
                    journal.WriteAmountLine(lineAccount, account, amount, ref lineNumber, ref commands);
                total += amount;
            }

            // Switches account between two fixed values so the counter line lands on the other
            // side. Any account not equal to the first value becomes the first value.
            if (account.Equals(StringTable.Get(1043513410)))
                account = StringTable.Get(1043513362);
            else
                account = StringTable.Get(1043513410);

            if (total > decimal.Zero)
            {
                // The single counter line uses counterAccount and the summed total. lineNumber and
                // commands are shared by reference with every write in this method and with the
                // caller.
                journal.WriteAmountLine(counterAccount, account, total, ref lineNumber, ref commands);
                return;
            }
        }
        else
        {
            // Cleared once before the loop, not on each line.
            rate = default(decimal);
            foreach (DataRow line in lines.Rows)
            {
                amount = ValueConverter.ToDecimal(line[StringTable.Get(1043490056)]);
                lineAccount = ValueConverter.ToText(line[StringTable.Get(1043490105)]);
                // Only the first two document kinds fetch a rate and post it, using the fetched
                // rate rather than the line amount. For other kinds no line is written, and total
                // grows by whatever rate currently holds, which is zero when no rate was fetched.
                if (documentKind.Equals(StringTable.Get(1043495797)) || documentKind.Equals(StringTable.Get(1043495000)))
                {
                    rate = sales.FetchRate(documentId, StringTable.Get(1043502856), decimal.One, lineAccount, documentKind, ref commands);
                    if (rate > decimal.Zero)
                        journal.WriteAmountLine(lineAccount, account, rate, ref lineNumber, ref commands);
                }
                total += rate;
            }

            // The same account switch as in the first branch, applied before posting the counter
            // line.
            if (account.Equals(StringTable.Get(1043513410)))
                account = StringTable.Get(1043513362);
            else
                account = StringTable.Get(1043513410);

            if (total > decimal.Zero)
                journal.WriteAmountLine(counterAccount, account, total, ref lineNumber, ref commands);
        }
    }

    // ══════════════ BLOCKING ENTRIES ═══════════════
    public string FindBlockingEntry(DataTable entries, string mode)
    {
        // Returns an empty string when no entry is blocked, otherwise a message built around mode;
        // callers compare the result with string.Empty.
        Pelvonor.Database.XData query;
        var status = string.Empty;
        var message = string.Empty;
        var documentId = string.Empty;
        var paymentId = string.Empty;
        var sql = string.Empty;

        // A null table counts as nothing blocked.
        if (entries == null)
            return message;

        foreach (DataRow entry in entries.Rows)
        {
            new CommandBuilder();
            query = new Pelvonor.Database.XData(DatabaseContext.Connection);

            // mode selects which column and statement are used. The first mode reads the document
            // id column, and the second reads the payment column. Any other mode leaves the query
            // without a statement.
            if (mode == StringTable.Get(1043495124))
            {
                documentId = ValueConverter.ToText(entry[StringTable.Get(1043522239)]);
                sql = StringTable.Get(1043495196);
                query.SQLCommand = sql;
                query.AddParameter(StringTable.Get(1043503529), documentId);
            }
            else if (mode == StringTable.Get(1043495646))
            {
                paymentId = ValueConverter.ToText(entry[StringTable.Get(1043527328)]);
                sql = StringTable.Get(1043491584);
                query.SQLCommand = sql;
                query.AddParameter(StringTable.Get(1043469472), paymentId);
            }

            DataTable result = null;
            // The execute return code is not checked; only the rows returned are inspected.
            query.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref result, true);
            // status keeps the value from the last row. If an entry's query returns no rows,
            // status carries over from the previous entry.
            foreach (DataRow statusRow in result.Rows)
                status = ValueConverter.ToText(statusRow[StringTable.Get(1043497247)]);

            // The scan stops at the first entry whose status equals the fixed blocking value, so
            // entries after it are not checked.
            if (status == StringTable.Get(1043513850))
            {
                message = StringTable.Get(1043495821) + mode + StringTable.Get(1043495865);
                return message;
            }
        }
        return message;
    }

    // ══════════════ PAYMENT REQUEST ═══════════════
    public string ProcessPaymentRequest(string request)
    {
        CommandBuilder commands;
        var message = string.Empty;
        DataRow entryRow;
        string documentId, entryKey, productId, userName, entryType, reference, dateLabel, accountCode;
        decimal quantity, previousValue, newValue;
        DateTime entryDate, recordDate;
        // A fixed source name, passed to the sale record and the dated-type record.
        var sourceName = StringTable.Get(1043498211);
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        // ── Read request ──
        var data = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        var parameters = data.Tables[StringTable.Get(1043516561)];
        // Starts at -1, and the last parameter row wins. With no rows, mode stays -1, and unless
        // that equals ActiveValue the method returns an empty message without writing anything.
        var mode = -1;
        foreach (DataRow parameterRow in parameters.Rows)
            mode = ValueConverter.ToInt(parameterRow[StringTable.Get(1043527120)]);

        var entries = data.Tables[StringTable.Get(1043469392)];
        // An empty entries table returns a fixed message before any database access.
        if (entries.Rows.Count == 0)
        {
            message = StringTable.Get(1043497367);
            return message;
        }

        // ── Validate entries ──
        var blocking = FindBlockingEntry(entries, StringTable.Get(1043495124));
        // Every entry is checked in document mode, and any blocking message is returned before
        // anything is queued.
        if (blocking != string.Empty)
        {
            message = blocking;
            return message;
        }

        var accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        new AccessChecker();
        var sales = new SalesRepository();
        var journal = new JournalEntryWriter();
        // One account code, fetched by a fixed key, is stored on the adjustment record and later
        // used as the counter account for the journal lines.
        accountCode = accounts.GetAccount(StringTable.Get(1043469383));

        // Only ActiveValue mode does any work; every other mode returns the empty message.
        if (mode == ValueConverter.ActiveValue)
        {
            // Only the first entry row is processed, even though the blocking check covered all
            // rows.
            entryRow = entries.Rows[0];
            entryKey = string.Empty;
            documentId = ValueConverter.ToText(entryRow[StringTable.Get(1043522239)]);
            quantity = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043469430)]);
            previousValue = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043469413)]);
            newValue = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043469334)]);
            productId = ValueConverter.ToText(entryRow[StringTable.Get(1043522171)]);
            entryType = ValueConverter.ToText(entryRow[StringTable.Get(1043527441)]);
            reference = ValueConverter.ToText(entryRow[StringTable.Get(1043527082)]);
            userName = AppConfig.SystemUserName;
            recordDate = ValueConverter.ToDateTime(entryRow[StringTable.Get(1043514035)]);
            // dateLabel is a fixed prefix plus the formatted record date. The payment path uses
            // the request's date as given.
            dateLabel = StringTable.Get(1043469312) + recordDate.ToString(StringTable.Get(1043469362));
            entryDate = recordDate;

            var lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // A result of 1 means the document already has a row with the blocking status, so the
            // request is rejected before anything is built.
            if (lookup.FoundOnTable(StringTable.Get(1043498967), StringTable.Get(1043522239), documentId, StringTable.Get(1043497247), StringTable.Get(1043513850)) == 1)
            {
                message = StringTable.Get(1043527146) + documentId + StringTable.Get(1043469347);
                return message;
            }

            // Equal old and new values leave nothing to adjust, so the method returns a
            // document-specific message.
            if (previousValue == newValue)
            {
                message = StringTable.Get(1043527146) + documentId + StringTable.Get(1043469795);
                return message;
            }

            // Only one entry type proceeds; every other type returns a fixed message.
            if (entryType.Equals(StringTable.Get(1043517263)))
            {
                // Always true at this point, because the equal case already returned.
                if (previousValue != newValue)
                {
                    // The key joins documentId, the current clock ticks, the user and the
                    // reference with a separator, so repeated calls for one document get different
                    // keys. The same key links the adjustment record, the sales records, the
                    // journal and the audit entry.
                    entryKey = documentId + StringTable.Get(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + userName + StringTable.Get(1043514111) + reference;

                    // ── Adjustment record ──
                    commands = new CommandBuilder();
                    // Everything from here on is only queued until Execute runs it as one
                    // transaction.
                    commands.BeginTransaction();
                    commands.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043469742));
                    commands.AddField(StringTable.Get(1043514087), entryKey);
                    commands.AddField(StringTable.Get(1043469633), dateLabel);
                    commands.AddField(StringTable.Get(1043529518), entryDate);
                    commands.AddField(StringTable.Get(1043522190), documentId);
                    commands.AddField(StringTable.Get(1043529480), userName);
                    commands.AddField(StringTable.Get(1043522171), productId);
                    commands.AddField(StringTable.Get(1043469683), newValue);
                    commands.AddField(StringTable.Get(1043469413), previousValue);
                    commands.AddField(StringTable.Get(1043469430), quantity);
                    commands.AddField(StringTable.Get(1043522066), ValueConverter.ToDecimal(entryRow[StringTable.Get(1043497676)]));
                    // The stored total is |quantity| × price. For example, quantity -3 at price
                    // 12.50 stores 37.50, while the quantity field keeps its sign.
                    commands.AddField(StringTable.Get(1043522104), Math.Abs(quantity) * ValueConverter.ToDecimal(entryRow[StringTable.Get(1043497676)]));
                    commands.AddField(StringTable.Get(1043513944), accountCode);
                    commands.AddField(StringTable.Get(1043527082), reference);
                    commands.AddField(StringTable.Get(1043521790), AccessChecker.CurrentUser);
                    commands.AddField(StringTable.Get(1043526518), DateTime.Now);
                    commands.AddField(StringTable.Get(1043495082), 1);
                    commands.EndBatch();

                    var description = StringTable.Get(1043469666) + documentId + StringTable.Get(1043520154) + dateLabel;
                    // The sign of quantity picks the path. Positive queues a sale record and a
                    // flagged record, then posts with the first account value and first movement
                    // type. Negative queues a flagged record and a dated-type record, then posts
                    // with the second account value and the other movement type. Zero queues only
                    // the adjustment record.
                    if (quantity > decimal.Zero)
                    {
                        var price = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043497676)]);
                        var discount = default(decimal);
                        var tax = default(decimal);
                        // Discount and tax are zero, and the factor argument is one.
                        sales.QueueSaleRecord(entryKey, dateLabel, entryDate, sourceName, userName, documentId, quantity, productId, price, discount, tax, decimal.One, ref commands);
                        sales.QueueFlaggedRecord(documentId, userName, productId, quantity, decimal.One, entryType, false, ref commands);
                        var lineNumber = 1;
                        // The journal header fields are set before PostDocumentLines writes lines
                        // through this same writer, and line numbering starts at 1.
                        journal.SetFields(entryKey, recordDate, userName, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), description);
                        PostDocumentLines(entryKey, StringTable.Get(1043495000), StringTable.Get(1043513410), StringTable.Get(1043491515), entryDate, accountCode, ref lineNumber, ref journal, ref commands);
                    }
                    else if (quantity < decimal.Zero)
                    {
                        // The flagged record receives the signed quantity, while the dated-type
                        // record receives its absolute value.
                        sales.QueueFlaggedRecord(documentId, userName, productId, quantity, decimal.One, entryType, false, ref commands);
                        sales.QueueDatedTypeRecord(entryKey, dateLabel, entryDate, sourceName, entryType, userName, documentId, Math.Abs(quantity), productId, decimal.One, ref commands);
                        var lineNumber = 1;
                        journal.SetFields(entryKey, recordDate, userName, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), description);
                        PostDocumentLines(entryKey, StringTable.Get(1043495000), StringTable.Get(1043513362), StringTable.Get(1043497655), entryDate, accountCode, ref lineNumber, ref journal, ref commands);
                    }

                    // ── Execute transaction ──
                    var errorText = string.Empty;
                    // Runs every queued command; zero means success. The builder is dropped
                    // afterwards either way.
                    var failed = commands.Execute(out errorText);
                    commands = null;
                    if (failed == 0)
                    {
                        var audit = new AuditLogger();
                        // The audit entry is written only after a successful execute, and is keyed
                        // by entryKey and the reference.
                        audit.WriteStatusEntry(AuditLogger.StatusCode.Applied, string.Empty, StringTable.Get(1043469587), entryKey, string.Empty,
                                               AuditLogger.SortOrder.None, AccessChecker.CurrentUser, string.Empty, reference, AppConfig.SystemUserName, DateTime.Now);
                        message = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
                    }
                    else
                    {
                        // On failure, the reply carries the database error text after a separator.
                        message = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
                    }
                }
            }
            else
            {
                message = StringTable.Get(1043469581);
                return message;
            }
        }
        // Returns the empty message when mode was not ActiveValue.
        return message;
    }

    // ══════════════ SETTLEMENT REQUEST ═══════════════
    public string ProcessSettlementRequest(string request)
    {
        // Follows the same steps as ProcessPaymentRequest, except that the posting date can be
        // replaced by the server's date.
        CommandBuilder commands;
        var message = string.Empty;
        DataRow entryRow;
        string documentId, entryKey, productId, userName, entryType, reference, dateLabel, accountCode;
        decimal quantity, previousValue, newValue;
        DateTime entryDate, recordDate;
        var sourceName = StringTable.Get(1043498211);
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        // ── Read request ──
        var data = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        var parameters = data.Tables[StringTable.Get(1043516561)];
        var mode = -1;
        foreach (DataRow parameterRow in parameters.Rows)
            mode = ValueConverter.ToInt(parameterRow[StringTable.Get(1043527120)]);

        var entries = data.Tables[StringTable.Get(1043469392)];
        if (entries.Rows.Count == 0)
        {
            message = StringTable.Get(1043497367);
            return message;
        }

        // ── Validate entries ──
        var blocking = FindBlockingEntry(entries, StringTable.Get(1043495124));
        if (blocking != string.Empty)
        {
            message = blocking;
            return message;
        }

        var accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        var checker = new AccessChecker();
        var sales = new SalesRepository();
        var journal = new JournalEntryWriter();
        accountCode = accounts.GetAccount(StringTable.Get(1043469383));

        if (mode == ValueConverter.ActiveValue)
        {
            entryRow = entries.Rows[0];
            entryKey = string.Empty;
            documentId = ValueConverter.ToText(entryRow[StringTable.Get(1043522239)]);
            quantity = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043469430)]);
            previousValue = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043469413)]);
            newValue = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043469334)]);
            productId = ValueConverter.ToText(entryRow[StringTable.Get(1043522171)]);
            entryType = ValueConverter.ToText(entryRow[StringTable.Get(1043527441)]);
            reference = ValueConverter.ToText(entryRow[StringTable.Get(1043527082)]);
            userName = AppConfig.SystemUserName;
            recordDate = ValueConverter.ToDateTime(entryRow[StringTable.Get(1043514035)]);

            // Post at the server's date when so configured
            var permissionText = string.Empty;
            // When the access check passes for the server-date posting mode, the request's date is
            // replaced by the server date. This happens before dateLabel and entryDate are
            // derived, so every queued record and journal line uses it.
            if (checker.HasAccess(StringTable.Get(1043470067), AccessChecker.PostingMode.UseServerDate, out permissionText))
                recordDate = sales.ReadServerDate();

            dateLabel = StringTable.Get(1043469312) + recordDate.ToString(StringTable.Get(1043469362));
            entryDate = recordDate;

            var lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // A result of 1 means the document already has a row with the blocking status, so the
            // request is rejected before anything is queued.
            if (lookup.FoundOnTable(StringTable.Get(1043498967), StringTable.Get(1043522239), documentId, StringTable.Get(1043497247), StringTable.Get(1043513850)) == 1)
            {
                message = StringTable.Get(1043527146) + documentId + StringTable.Get(1043469347);
                return message;
            }

            if (previousValue == newValue)
            {
                message = StringTable.Get(1043527146) + documentId + StringTable.Get(1043469795);
                return message;
            }

            if (entryType.Equals(StringTable.Get(1043517263)))
            {
                if (previousValue != newValue)
                {
                    // The key includes the current ticks, so each call produces a new key even for
                    // the same document and reference.
                    entryKey = documentId + StringTable.Get(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + userName + StringTable.Get(1043514111) + reference;

                    // ── Adjustment record ──
                    commands = new CommandBuilder();
                    commands.BeginTransaction();
                    commands.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043469742));
                    commands.AddField(StringTable.Get(1043514087), entryKey);
                    commands.AddField(StringTable.Get(1043469633), dateLabel);
                    commands.AddField(StringTable.Get(1043529518), entryDate);
                    commands.AddField(StringTable.Get(1043522190), documentId);
                    commands.AddField(StringTable.Get(1043529480), userName);
                    commands.AddField(StringTable.Get(1043522171), productId);
                    commands.AddField(StringTable.Get(1043469683), newValue);
                    commands.AddField(StringTable.Get(1043469413), previousValue);
                    commands.AddField(StringTable.Get(1043469430), quantity);
                    commands.AddField(StringTable.Get(1043522066), ValueConverter.ToDecimal(entryRow[StringTable.Get(1043497676)]));
                    // The stored total is |quantity| × price, so it is non-negative whatever the
                    // sign of quantity.
                    commands.AddField(StringTable.Get(1043522104), Math.Abs(quantity) * ValueConverter.ToDecimal(entryRow[StringTable.Get(1043497676)]));
                    commands.AddField(StringTable.Get(1043513944), accountCode);
                    commands.AddField(StringTable.Get(1043527082), reference);
                    commands.AddField(StringTable.Get(1043521790), AccessChecker.CurrentUser);
                    commands.AddField(StringTable.Get(1043526518), DateTime.Now);
                    commands.AddField(StringTable.Get(1043495082), 1);
                    commands.EndBatch();

                    var description = StringTable.Get(1043469666) + documentId + StringTable.Get(1043520154) + dateLabel;
                    // A positive quantity posts with the first account value and movement type; a
                    // negative quantity posts with the second ones; zero queues only the
                    // adjustment record.
                    if (quantity > decimal.Zero)
                    {
                        var price = ValueConverter.ToDecimal(entryRow[StringTable.Get(1043497676)]);
                        var discount = default(decimal);
                        var tax = default(decimal);
                        sales.QueueSaleRecord(entryKey, dateLabel, entryDate, sourceName, userName, documentId, quantity, productId, price, discount, tax, decimal.One, ref commands);
                        sales.QueueFlaggedRecord(documentId, userName, productId, quantity, decimal.One, entryType, false, ref commands);
                        var lineNumber = 1;
                        journal.SetFields(entryKey, recordDate, userName, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), description);
                        PostDocumentLines(entryKey, StringTable.Get(1043495000), StringTable.Get(1043513410), StringTable.Get(1043491515), entryDate, accountCode, ref lineNumber, ref journal, ref commands);
                    }
                    else if (quantity < decimal.Zero)
                    {
                        sales.QueueFlaggedRecord(documentId, userName, productId, quantity, decimal.One, entryType, false, ref commands);
                        sales.QueueDatedTypeRecord(entryKey, dateLabel, entryDate, sourceName, entryType, userName, documentId, Math.Abs(quantity), productId, decimal.One, ref commands);
                        var lineNumber = 1;
                        journal.SetFields(entryKey, recordDate, userName, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), description);
                        PostDocumentLines(entryKey, StringTable.Get(1043495000), StringTable.Get(1043513362), StringTable.Get(1043497655), entryDate, accountCode, ref lineNumber, ref journal, ref commands);
                    }

                    // ── Execute transaction ──
                    var errorText = string.Empty;
                    // Executes the single transaction. An exception thrown earlier by
                    // PostDocumentLines leaves the method before this point.
                    var failed = commands.Execute(out errorText);
                    commands = null;
                    if (failed == 0)
                    {
                        var audit = new AuditLogger();
                        audit.WriteStatusEntry(AuditLogger.StatusCode.Applied, string.Empty, StringTable.Get(1043469587), entryKey, string.Empty,
                                               AuditLogger.SortOrder.None, AccessChecker.CurrentUser, string.Empty, reference, AppConfig.SystemUserName, DateTime.Now);
                        message = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
                    }
                    else
                    {
                        message = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
                    }
                }
            }
            else
            {
                message = StringTable.Get(1043469581);
                return message;
            }
        }
        return message;
    }

    // ══════════════ DOCUMENT REVERSAL ═══════════════
    private string ReverseDocumentLines(string documentId, ref CommandBuilder commands)
    {
        // Returns an empty string when every line was queued, otherwise a message. It only queues
        // on the caller's builder and never executes it.
        var message = string.Empty;
        var sales = new SalesRepository();
        decimal quantity;
        DataTable lines;
        string ownerId, lineId, checkResult;

        var sql = StringTable.Get(1043470049);
        var query = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = sql };
        query.AddParameter(StringTable.Get(1043469878), documentId);

        lines = null;
        var errorText = string.Empty;
        // A query failure returns an error prefix plus the database text, which the caller treats
        // as a reason to stop.
        if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref lines, out errorText, true) > 0)
            return StringTable.Get(1043516449) + errorText;
        // A null table queues nothing and returns the empty message.
        if (lines == null)
            return message;

        foreach (DataRow line in lines.Rows)
        {
            ownerId = ValueConverter.ToText(line[StringTable.Get(1043502790)]);
            lineId = ValueConverter.ToText(line[StringTable.Get(1043522239)]);
            var productId = ValueConverter.ToText(line[StringTable.Get(1043522171)]);
            quantity = ValueConverter.ToDecimal(line[StringTable.Get(1043469430)]);

            // Lines with a positive quantity are checked first. A non-empty result aborts the
            // whole document, and the caller then returns without executing the records already
            // queued for earlier lines.
            if (quantity > decimal.Zero)
            {
                checkResult = sales.BuildOutstandingMessage(documentId, ownerId, StringTable.Get(1043498211), string.Empty);
                if (checkResult != string.Empty)
                {
                    message = checkResult;
                    return message;
                }
            }

            // Queues a flagged record with the quantity negated to reverse the line: a quantity of
            // 4 is written as -4.
            sales.QueueFlaggedRecord(lineId, ValueConverter.ToText(line[StringTable.Get(1043529480)]), productId,
                                     decimal.MinusOne * quantity, decimal.One,
                                     ValueConverter.ToText(line[StringTable.Get(1043527441)]), false, ref commands);

            // Positive lines also queue a removal of the outgoing kind, and negative lines queue a
            // zeroed-status record; zero lines get only the negated flagged record.
            if (quantity > decimal.Zero)
            {
                sales.QueueRemovalByKind(documentId, ownerId, StringTable.Get(1043498211), SalesRepository.LookupKind.Outgoing, ref commands);
            }
            else if (quantity < decimal.Zero)
            {
                sales.QueueZeroedStatusRecord(documentId, ownerId, lineId, ref commands);
            }
        }

        lines = null;
        return message;
    }

    // ══════════════ BATCH SUBMISSION ═══════════════
    public string SubmitBatchDocuments(string request)
    {
        var message = string.Empty;
        var json = string.Empty;
        CommandBuilder commands;
        string documentId;
        DataRow failedRow;
        new SalesRepository();
        var response = new DataSet(StringTable.Get(1043516645));
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        // ── Read request ──
        var data = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        // The documents table is both validated and iterated; its rows are keyed by a different
        // column from the one FindBlockingEntry reads in this mode.
        var documents = data.Tables[StringTable.Get(1043527194)];

        // Failed documents table
        var failures = new DataTable(StringTable.Get(1043527177));
        // Three columns per failed document: its id, a flag set to 1, and the database error text.
        failures.Columns.Add(StringTable.Get(1043527328));
        failures.Columns.Add(StringTable.Get(1043527249));
        failures.Columns.Add(StringTable.Get(1043527210));

        // Validate
        message = FindBlockingEntry(documents, StringTable.Get(1043495646));
        // A blocked document rejects the whole batch before any processing, and the message is
        // returned unencrypted.
        if (message != string.Empty)
            return message;

        // Process each document
        foreach (DataRow document in documents.Rows)
        {
            documentId = ValueConverter.ToText(document[StringTable.Get(1043514087)]);
            // A fresh builder for each document means each document succeeds or fails on its own.
            commands = new CommandBuilder();
            // A reversal message stops the batch and is returned unencrypted. Documents executed
            // earlier in the loop stay committed.
            message = ReverseDocumentLines(documentId, ref commands);
            if (message != string.Empty)
                return message;

            var journal = new JournalEntryWriter();
            journal.WriteTwoFieldRecord(documentId, AppConfig.SystemUserName, ref commands);

            // The update condition matches documentId against the key field of the same table the
            // payment and settlement handlers insert adjustment records into.
            commands.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043469742));
            commands.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), documentId, string.Empty);
            commands.EndBatch();

            var errorText = string.Empty;
            var failed = commands.Execute(out errorText);
            commands = null;

            // A failure is recorded and the loop moves on to the next document.
            if (failed != 0)
            {
                failedRow = failures.NewRow();
                failedRow[StringTable.Get(1043527328)] = documentId;
                failedRow[StringTable.Get(1043527249)] = 1;
                failedRow[StringTable.Get(1043527210)] = errorText;
                failures.Rows.Add(failedRow);
            }
        }
        // The reply holds only the failures table, which is empty when every document executed.
        response.Tables.Add(failures);

        // Serialize and encrypt
        json = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        // The serialized reply is encrypted and returned behind the same prefix that
        // BuildPagedReport uses on success.
        var encrypted = invoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encrypted;
    }
}
