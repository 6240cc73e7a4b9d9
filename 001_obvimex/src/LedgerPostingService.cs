/*
 * Handles encrypted form requests for a ledger document. Each public entry point decrypts a JSON
 * dataset through RemoteInvoker and reads its input row. It then runs parameterised queries or
 * queues write batches into a CommandBuilder, serializes a result DataSet to indented JSON,
 * encrypts it and prefixes a looked-up marker. FetchPage pages a filtered list, the Load methods
 * return header and detail tables, and both Post methods share PostDocument, which queues header,
 * lines, journal lines and balance deltas into one command executed once. ValidateRecords reverses
 * and deletes each listed document in its own command and returns the failures, while only
 * FetchPage writes the two instance fields.
 */
using obvimex;
using System;
using System.Data;

internal sealed class LedgerPostingService
{
    #region fields

    /// <summary>
    /// Total page count from the most recent FetchPage call on this instance; it is written but not
    /// read back in this class.
    /// </summary>
    private long pages;
    /// <summary>
    /// Zero-based page index, kept as instance state: if a request carries no input row, FetchPage
    /// reuses the value left by the previous call on the same instance.
    /// </summary>
    private int currentpage;

    #endregion fields

    #region constructors

    public LedgerPostingService()
    {
    }

    #endregion constructors

    #region methods

    /// <summary>
    /// Counts the matching rows first, derives the page count, moves an out-of-range page back to
    /// the first page, then fetches that page. The response dataset holds the paging table first
    /// and the list table second. On a query failure it returns the separator-joined error text
    /// unencrypted.
    /// </summary>
    public string FetchPage(string jsonFormReceive)
    {
        /* define function variables */
        var lastMessage = string.Empty;
        var records = 0L;
        var totalpage = 0L;

        // Every response dataset in this class is created under this same looked-up name.
        var dsJSON = new DataSet(StringTable.Get(1043516645));

        /* read form receive */
        var codeScramble = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request must carry the named input table; it is looked up by name after decryption
        // and deserialization.
        var dtFormReceive = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(codeScramble.DecryptText(jsonFormReceive, true)).Tables[StringTable.Get(1043516561)];

        var jsonInputValue = string.Empty;
        // Each row overwrites the values, so with several rows the last one wins; with none, the
        // search value stays empty.
        foreach (DataRow drFormReceive in dtFormReceive.Rows)
        {
            /* read json input value and requested page */
            jsonInputValue = ValueConverter.ToText(drFormReceive[StringTable.Get(1043517217)]);
            // Treated as zero-based: the offset below is currentpage times the page size, and the
            // range check compares currentpage + 1 with the page count.
            currentpage = ValueConverter.ToInt(drFormReceive[StringTable.Get(1043515603)]);
        }

        /* list query and count query share the same filter */
        var sqlFilter = StringTable.Get(1043588183);
        // The count query and the list query are both built on this one filter, so the record
        // count matches the rows that paging walks through.
        sqlFilter += StringTable.Get(1043588506);
        var sqlQuery = StringTable.Get(1043593758) + sqlFilter;
        var sqlCountQuery = StringTable.Get(1043594092) + sqlFilter;

        /* execute query count */
        var xdCount = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable dtCount = null;
        xdCount.SQLCommand = sqlCountQuery;
        AddSearchParameters(xdCount, jsonInputValue);
        // A result above zero signals failure; the message is returned as plain text and is not
        // encrypted, unlike the success path.
        if (xdCount.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref dtCount, out lastMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, lastMessage);
        }

        // With no result row, records stays 0, which gives 0 pages below.
        if (dtCount.Rows.Count > 0)
        {
            records = Convert.ToInt64(dtCount.Rows[0][StringTable.Get(1043516129)]);
        }

        // Total pages
        if (records % AppConfig.PageSize == 0)
        {
            // Ceiling division: with a page size of 20, 40 records give 40 / 20 = 2 pages, while
            // 45 records leave a remainder of 5 and give 2 + 1 = 3 pages; 0 records give 0 pages.
            totalpage = records / AppConfig.PageSize;
        }
        else
        {
            totalpage = (records / AppConfig.PageSize) + 1;
        }

        pages = totalpage;

        // An index past the last page goes back to page 0, not to the last page. For example,
        // index 3 with 3 pages gives 3 + 1 > 3, so the index becomes 0; with 0 pages every index
        // becomes 0.
        if (currentpage + 1 > totalpage)
        {
            currentpage = 0;
        }

        /* paging information */
        var dtPaginate = new DataTable(StringTable.Get(1043516561));

        // The paging table takes the input table's name. Its one row echoes the search value and
        // reports the record count, the page index actually used and the page count.
        dtPaginate.Columns.Add(StringTable.Get(1043516141));
        dtPaginate.Columns.Add(StringTable.Get(1043516056), typeof(long));
        dtPaginate.Columns.Add(StringTable.Get(1043515603), typeof(int));
        dtPaginate.Columns.Add(StringTable.Get(1043516041), typeof(long));

        var drPaginate = dtPaginate.NewRow();
        drPaginate[StringTable.Get(1043516141)] = jsonInputValue;
        drPaginate[StringTable.Get(1043516056)] = records;
        drPaginate[StringTable.Get(1043515603)] = currentpage;
        drPaginate[StringTable.Get(1043516041)] = totalpage;

        dtPaginate.Rows.Add(drPaginate);

        dsJSON.Tables.Add(dtPaginate);

        /* build the page query */
        sqlQuery += StringTable.Get(1043588519);
        // Page size and offset are written into the query text as numbers, not as parameters. With
        // a page size of 20 and index 2 the offset is 40, so rows 41 to 60 are requested.
        sqlQuery = sqlQuery + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (currentpage * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);

        /* execute page query */
        var xdList = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable dtList = null;
        xdList.SQLCommand = sqlQuery;
        // Binds the same parameter set as the count query, because both queries share the filter.
        AddSearchParameters(xdList, jsonInputValue);
        if (xdList.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref dtList, out lastMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, lastMessage);
        }

        // The list table follows the paging table, so readers of the response expect that order.
        dsJSON.Tables.Add(dtList);

        var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(dsJSON, Newtonsoft.Json.Formatting.Indented);

        /* encrypt serialized result */
        var cryptStr = codeScramble.EncryptText(jsonStr, true);

        // Success responses are the looked-up marker followed by the encrypted JSON; the error
        // paths above return no marker.
        return StringTable.Get(1043516894) + cryptStr;
    }

    /// <summary>
    /// Same as LoadDocumentTotals except for the header query text passed in; the detail query is
    /// fixed inside LoadDocumentTables.
    /// </summary>
    public string LoadDocumentLines(string jsonFormReceive)
    {
        return LoadDocumentTables(jsonFormReceive, StringTable.Get(1043588464));
    }

    public string LoadDocumentTotals(string jsonFormReceive)
    {
        return LoadDocumentTables(jsonFormReceive, StringTable.Get(1043588932));
    }

    /// <summary>
    /// Runs one parameterised lookup, keyed by a single value from the input row, and returns its
    /// table encrypted.
    /// </summary>
    public string LoadReferenceTable(string jsonFormReceive)
    {
        /* define function variables */
        var lastMessage = string.Empty;

        var dsReference = new DataSet(StringTable.Get(1043516645));

        /* read form receive */
        var codeScramble = new RemoteInvoker(AppConfig.ServiceUrl);
        var dtFormReceive = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(codeScramble.DecryptText(jsonFormReceive, true)).Tables[StringTable.Get(1043516561)];

        var jsonInputValue = string.Empty;
        // The last input row wins; with no rows the lookup value stays empty.
        foreach (DataRow drFormReceive in dtFormReceive.Rows)
        {
            /* read json input value */
            jsonInputValue = ValueConverter.ToText(drFormReceive[StringTable.Get(1043521571)]);
        }

        var xdReference = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable dtReference = null;
        xdReference.SQLCommand = StringTable.Get(1043587226);
        xdReference.AddParameter(StringTable.Get(1043512929), jsonInputValue);
        // The query result is named with its own looked-up name, and on failure the error text
        // comes back unencrypted.
        if (xdReference.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043587468), ref dtReference, out lastMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, lastMessage);
        }

        dsReference.Tables.Add(dtReference);

        var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(dsReference, Newtonsoft.Json.Formatting.Indented);

        /* encrypt serialized result */
        var cryptStr = codeScramble.EncryptText(jsonStr, true);

        return StringTable.Get(1043516894) + cryptStr;
    }

    /// <summary>
    /// Posting without the extended rules: no server-date override, and only the base paid and
    /// closed statuses count.
    /// </summary>
    public string PostDocumentChanges(string jsonFormReceive)
    {
        return PostDocument(jsonFormReceive, StringTable.Get(1043587490), false, StringTable.Get(1043527881));
    }

    /// <summary>
    /// Posting with the extended rules. The server date can replace the document date when access
    /// allows it, and IsPaidStatus and IsClosedStatus each accept a second status.
    /// </summary>
    public string PostDocumentUpdates(string jsonFormReceive)
    {
        return PostDocument(jsonFormReceive, StringTable.Get(1043478418), true, StringTable.Get(1043527689));
    }

    /// <summary>
    /// Handles every listed document on its own. It queues removal of its sales entries, reversal
    /// of its detail balances, deletion of its detail and header rows and a journal record into a
    /// fresh command, then executes that command. Documents whose reversal query or execution fails
    /// are added to the failure table with flag 1 and the message. The response holds only that
    /// table, so an empty table means every document went through.
    /// </summary>
    public string ValidateRecords(string jsonFormReceive)
    {
        var sales = new SalesRepository();
        var dsResult = new DataSet(StringTable.Get(1043516645));

        /* read form receive */
        var codeScramble = new RemoteInvoker(AppConfig.ServiceUrl);
        var dsFormReceive = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(codeScramble.DecryptText(jsonFormReceive, true));
        // The records table is looked up by name; each row must supply the document id and the
        // audit note columns.
        var dtRecords = dsFormReceive.Tables[StringTable.Get(1043527194)];

        /* records that could not be removed */
        var dtFailed = new DataTable(StringTable.Get(1043527177));
        dtFailed.Columns.Add(StringTable.Get(1043516248));
        dtFailed.Columns.Add(StringTable.Get(1043527249));
        dtFailed.Columns.Add(StringTable.Get(1043527210));

        foreach (DataRow drRecord in dtRecords.Rows)
        {
            var documentId = ValueConverter.ToText(drRecord[StringTable.Get(1043516248)]);
            var systemKind = StringTable.Get(1043472868);
            var auditNote = ValueConverter.ToText(drRecord[StringTable.Get(1043527082)]);

            // A new command for each document keeps the queued work of one document out of the
            // next document's batch.
            var command = new CommandBuilder();
            // This is only queued; nothing reaches the database until Execute further down.
            sales.QueueRemoveEntries(documentId, systemKind, ref command);
            try
            {
                // ReverseDetailBalances throws InvalidOperationException when its query fails. The
                // document is then recorded as failed and its command is dropped without running,
                // so none of the steps already queued for it is applied.
                ReverseDetailBalances(documentId, ref command);
            }
            catch (InvalidOperationException ex)
            {
                var drSkipped = dtFailed.NewRow();
                drSkipped[StringTable.Get(1043516248)] = documentId;
                drSkipped[StringTable.Get(1043527249)] = 1;
                drSkipped[StringTable.Get(1043527210)] = ex.Message;
                dtFailed.Rows.Add(drSkipped);
                continue;
            }

            // Detail rows are deleted before header rows, and both by document id. These are the
            // same table names PostDocument uses for detail and header.
            command.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043588947));
            command.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), documentId, string.Empty);
            command.EndBatch();

            command.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043588415));
            command.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), documentId, string.Empty);
            command.EndBatch();

            var journal = new JournalEntryWriter();
            // The journal record is keyed by the document id together with the system user name.
            journal.WriteTwoFieldRecord(documentId, AppConfig.SystemUserName, ref command);

            var saveMessage = string.Empty;
            // Execute returns 0 on success; the audit entry is written only after the batch for
            // this document has succeeded.
            if (command.Execute(out saveMessage) == 0)
            {
                var audit = new AuditLogger();
                audit.WriteStatusEntry(AuditLogger.StatusCode.Transaction, systemKind, StringTable.Get(1043587952), string.Empty, documentId, AuditLogger.SortOrder.Delete, AccessChecker.CurrentUser, string.Empty, auditNote, AppConfig.SystemUserName, DateTime.Now);
            }
            else
            {
                // Execution failures share the failure table's layout with reversal failures:
                // document id, flag 1 and the save message.
                var drFailed = dtFailed.NewRow();
                drFailed[StringTable.Get(1043516248)] = documentId;
                drFailed[StringTable.Get(1043527249)] = 1;
                drFailed[StringTable.Get(1043527210)] = saveMessage;
                dtFailed.Rows.Add(drFailed);
            }
        }

        dsResult.Tables.Add(dtFailed);

        var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(dsResult, Newtonsoft.Json.Formatting.Indented);

        /* encrypt serialized result */
        var cryptStr = codeScramble.EncryptText(jsonStr, true);

        return StringTable.Get(1043516894) + cryptStr;
    }

    /// <summary>
    /// Loads the header with the caller's query and the detail with a fixed query, and binds the
    /// same single parameter to both. The header table is added before the detail table. Either
    /// query's failure returns the error text unencrypted, and no partial dataset is sent.
    /// </summary>
    private static string LoadDocumentTables(string jsonFormReceive, string headerQuery)
    {
        /* define function variables */
        var lastMessage = string.Empty;

        var dsDocument = new DataSet(StringTable.Get(1043516645));

        /* read form receive */
        var codeScramble = new RemoteInvoker(AppConfig.ServiceUrl);
        var dtFormReceive = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(codeScramble.DecryptText(jsonFormReceive, true)).Tables[StringTable.Get(1043516561)];

        var jsonInputValue = string.Empty;
        // The key column read here is the same column name PostDocument uses for the document id;
        // the last input row wins.
        foreach (DataRow drFormReceive in dtFormReceive.Rows)
        {
            /* read json input value */
            jsonInputValue = ValueConverter.ToText(drFormReceive[StringTable.Get(1043516248)]);
        }

        /* execute sql query for header */
        var xdHeader = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable dtHeader = null;
        xdHeader.SQLCommand = headerQuery;
        xdHeader.AddParameter(StringTable.Get(1043529131), jsonInputValue);
        // The result tables are named with the same header and detail table names that
        // PostDocument reads from an incoming request.
        if (xdHeader.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043588415), ref dtHeader, out lastMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, lastMessage);
        }

        dsDocument.Tables.Add(dtHeader);

        // The detail query is built from four text pieces concatenated in this order.
        var sqlQuery = StringTable.Get(1043588816);
        sqlQuery += StringTable.Get(1043588783);
        sqlQuery += StringTable.Get(1043588645);
        sqlQuery += StringTable.Get(1043589012);

        /* execute sql query for detail */
        var xdDetail = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable dtDetail = null;
        xdDetail.SQLCommand = sqlQuery;
        xdDetail.AddParameter(StringTable.Get(1043529131), jsonInputValue);
        if (xdDetail.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043588947), ref dtDetail, out lastMessage, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, lastMessage);
        }

        dsDocument.Tables.Add(dtDetail);

        var jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(dsDocument, Newtonsoft.Json.Formatting.Indented);

        /* encrypt serialized result */
        var cryptStr = codeScramble.EncryptText(jsonStr, true);

        return StringTable.Get(1043516894) + cryptStr;
    }

    /// <summary>
    /// Runs two preliminary invoker checks, then decrypts the request and reads the form mode. It
    /// rejects empty header or detail tables and branches into add or edit. Each branch checks
    /// access, then queues all of its writes into one CommandBuilder that is executed exactly once.
    /// A form mode that matches neither branch falls through and returns an empty string.
    /// </summary>
    private string PostDocument(string jsonFormReceive, string accessKey, bool extendedRules, string editRemarkSource)
    {
        var result = string.Empty;
        var lastMessage = string.Empty;
        var systemKind = StringTable.Get(1043472868);
        var headerTable = StringTable.Get(1043588415);
        var detailTable = StringTable.Get(1043588947);

        var invoker = new ProcedureInvoker(DatabaseContext.Connection);
        // Both invoker calls must succeed before the request is even decrypted; either failure
        // returns the looked-up prefix with the message.
        if (!invoker.TryExecuteScript(headerTable, StringTable.Get(1043516248), StringTable.Get(1043527441), systemKind, out lastMessage))
        {
            return StringTable.Get(1043521496) + lastMessage;
        }

        if (!invoker.TryRunScript(headerTable, StringTable.Get(1043516248), StringTable.Get(1043527441), systemKind, out lastMessage))
        {
            return StringTable.Get(1043521496) + lastMessage;
        }

        var numbering = new SequenceNumbering(systemKind);
        var journal = new JournalEntryWriter();
        var sales = new SalesRepository();

        /* read form receive */
        var codeScramble = new RemoteInvoker(AppConfig.ServiceUrl);
        // Unlike the other entry points, this one parses the request through ZALVATECJsonDataset
        // rather than deserializing it with Newtonsoft.
        var jsonDataset = new obvimex.Utils.ZALVATECJsonDataset(codeScramble.DecryptText(jsonFormReceive, true));
        var dsFormReceive = jsonDataset.ToDataset();

        // Stays -1 when the input table has no rows; the last row wins otherwise.
        var formStamp = -1;
        foreach (DataRow drFormReceive in dsFormReceive.Tables[StringTable.Get(1043516561)].Rows)
        {
            formStamp = ValueConverter.ToInt(drFormReceive[StringTable.Get(1043527120)]);
        }

        var dtHeader = dsFormReceive.Tables[headerTable];
        var dtDetail = dsFormReceive.Tables[detailTable];
        // Both emptiness checks run before any access check, and each returns its own looked-up
        // message.
        if (dtHeader.Rows.Count == 0)
        {
            return StringTable.Get(1043526532);
        }

        if (dtDetail.Rows.Count == 0)
        {
            return StringTable.Get(1043527105);
        }

        var accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        new JsonQueryService(DatabaseContext.Connection);
        // One accumulator collects every balance delta for this request and queues them into the
        // same command.
        var balances = new BalanceAccumulator();
        var access = new AccessChecker();
        var accessMessage = string.Empty;

        if (formStamp == ValueConverter.AddMode)
        {
            // Add mode needs Add access for the key chosen by the public caller.
            if (!access.HasAccess(accessKey, AccessChecker.PostingMode.Add, out accessMessage))
            {
                return StringTable.Get(1043521496) + accessMessage;
            }

            // Only the first header row is used, even if the table holds more.
            var drHeader = dtHeader.Rows[0];
            var documentId = ValueConverter.ToText(drHeader[StringTable.Get(1043516248)]);
            // A trimmed id equal to the looked-up placeholder text is replaced by a newly built
            // sequence number before the duplicate check.
            if (documentId.Trim().Equals(StringTable.Get(1043527165)))
            {
                documentId = numbering.BuildNumber();
            }

            var xdExisting = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // A FoundOnTable result of 1 means the id already exists; the request is rejected
            // before anything is queued.
            if (xdExisting.FoundOnTable(headerTable, StringTable.Get(1043516248), documentId) == 1)
            {
                return StringTable.Get(1043529490) + documentId + StringTable.Get(1043527066);
            }

            var documentDate = ValueConverter.ToDateTime(drHeader[StringTable.Get(1043514035)]);
            // Needs both the extended rules and ServerDate access; otherwise the date sent in the
            // header is kept.
            if (extendedRules && access.HasAccess(accessKey, AccessChecker.PostingMode.ServerDate, out accessMessage))
            {
                documentDate = sales.ReadServerDate();
            }

            var reference = ValueConverter.ToText(drHeader[StringTable.Get(1043529480)]);
            var remark = ValueConverter.ToText(drHeader[StringTable.Get(1043514025)]);
            var receivableAccount = accounts.GetAccountCode(StringTable.Get(1043473943));
            var paymentAccount = accounts.GetAccountCode(StringTable.Get(1043587408));
            var status = ValueConverter.ToText(drHeader[StringTable.Get(1043473858)]);
            var balanceKey = ValueConverter.ToText(drHeader[StringTable.Get(1043521571)]);
            var amount = ValueConverter.ToDecimal(drHeader[StringTable.Get(1043473906)]);
            var entryKind = ValueConverter.ToText(drHeader[StringTable.Get(1043527441)]);
            var auditKey = ValueConverter.ToText(drHeader[StringTable.Get(1043521749)]);
            var auditNote = ValueConverter.ToText(drHeader[StringTable.Get(1043527082)]);

            // A paid document must be covered by the available balance for its full amount before
            // any write is queued.
            if (IsPaidStatus(status, extendedRules) && !sales.HasSufficientBalance(balanceKey, amount, reference))
            {
                return StringTable.Get(1043473811) + balanceKey + StringTable.Get(1043473800);
            }

            // Header insert, line inserts, journal lines, balance deltas and the sales entry all
            // go into this command; nothing is written before Execute below.
            var command = new CommandBuilder();
            command.StartNamedBatch(CommandBuilder.CommandKind.Insert, headerTable);
            // The open flag is the inverse of the closed status; add mode takes the remark from a
            // fixed source column.
            AddHeaderFields(command, documentId, reference, documentDate, drHeader, StringTable.Get(1043521790), StringTable.Get(1043527881), receivableAccount, !IsClosedStatus(status, extendedRules));
            command.EndBatch();

            // The journal fields are set before any PostJournalLine call, because each call
            // receives this journal by reference.
            journal.SetFields(documentId, documentDate, reference, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), remark);

            // lineNumber is incremented before use, so the first row gets 1. postingIndex runs
            // through every line posting and on into the header posting.
            var lineNumber = 0;
            var postingIndex = 0;
            foreach (DataRow drDetail in dtDetail.Rows)
            {
                lineNumber++;
                var credit = ValueConverter.ToDecimal(drDetail[StringTable.Get(1043474121)]);
                var debit = ValueConverter.ToDecimal(drDetail[StringTable.Get(1043474175)]);
                // Every row uses up a line number, but only rows with a positive credit or debit
                // are stored. For example, rows with 0/0 and 50/0 store a single line, numbered 2.
                var lineId = BuildLineId(documentId, lineNumber);
                if (credit > decimal.Zero || debit > decimal.Zero)
                {
                    command.StartNamedBatch(CommandBuilder.CommandKind.Insert, detailTable);
                    AddDetailFields(command, lineId, documentId, drDetail);
                    command.EndBatch();

                    var lineReference = ValueConverter.ToText(drDetail[StringTable.Get(1043474094)]);
                    accounts.PostJournalLine(lineReference, debit, credit, StringTable.Get(1043513394), status, ref command, ref postingIndex, ref journal);
                    // A new line adds its debit and credit to the balances as they are, with no
                    // sign change.
                    balances.Accumulate(ValueConverter.ToText(drDetail[StringTable.Get(1043474157)]), ValueConverter.ToText(drDetail[StringTable.Get(1043521749)]), debit, credit, ref command);
                }
            }

            // The header posting uses the overload that takes the receivable account and two
            // header amounts; it comes after the lines, so postingIndex continues from them.
            accounts.PostJournalLine(ValueConverter.ToText(drHeader[StringTable.Get(1043473678)]), receivableAccount, amount, ValueConverter.ToDecimal(drHeader[StringTable.Get(1043473690)]), StringTable.Get(1043513394), status, ref command, ref postingIndex, ref journal);
            // A sales entry for the payment account is queued only when the status is paid and the
            // amount is non-zero.
            if (IsPaidStatus(status, extendedRules) && amount != decimal.Zero)
            {
                sales.QueueAddEntry(documentId, paymentAccount, documentDate, entryKind, amount, balanceKey, reference, StringTable.Get(1043587401), ref command);
            }

            var saveMessage = string.Empty;
            // Success writes a Create audit entry and returns the secondary key with the document
            // id; failure returns the tertiary key with the save message.
            if (command.Execute(out saveMessage) == 0)
            {
                var audit = new AuditLogger();
                audit.WriteStatusEntry(AuditLogger.StatusCode.Transaction, auditKey, StringTable.Get(1043587446), string.Empty, documentId, AuditLogger.SortOrder.Create, AccessChecker.CurrentUser, string.Empty, auditNote, AppConfig.SystemUserName, DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentId);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, saveMessage);
            }
        }
        else if (formStamp == ValueConverter.EditMode)
        {
            // Edit mode needs Edit access for the same key.
            if (!access.HasAccess(accessKey, AccessChecker.PostingMode.Edit, out accessMessage))
            {
                return StringTable.Get(1043521496) + accessMessage;
            }

            var drHeader = dtHeader.Rows[0];
            var documentId = ValueConverter.ToText(drHeader[StringTable.Get(1043516248)]);
            // originalId locates the stored header and lines; documentId is the value written, so
            // an edit can change the document id.
            var originalId = ValueConverter.ToText(drHeader[StringTable.Get(1043526991)]);
            var documentDate = ValueConverter.ToDateTime(drHeader[StringTable.Get(1043514035)]);
            var reference = ValueConverter.ToText(drHeader[StringTable.Get(1043529480)]);
            var remark = ValueConverter.ToText(drHeader[StringTable.Get(1043514025)]);
            var receivableAccount = accounts.GetAccountCode(StringTable.Get(1043473943));
            var paymentAccount = accounts.GetAccountCode(StringTable.Get(1043587408));
            var status = ValueConverter.ToText(drHeader[StringTable.Get(1043473858)]);
            var balanceKey = ValueConverter.ToText(drHeader[StringTable.Get(1043521571)]);
            var amount = ValueConverter.ToDecimal(drHeader[StringTable.Get(1043473906)]);
            var previousAmount = ValueConverter.ToDecimal(drHeader[StringTable.Get(1043473926)]);
            var entryKind = ValueConverter.ToText(drHeader[StringTable.Get(1043527441)]);
            var auditKey = ValueConverter.ToText(drHeader[StringTable.Get(1043521749)]);
            var auditNote = ValueConverter.ToText(drHeader[StringTable.Get(1043527082)]);

            // Only an increase is checked, and only for the difference. For example, a previous
            // amount of 100 and a new amount of 150 checks 50, while a new amount of 80 checks
            // nothing.
            if (IsPaidStatus(status, extendedRules) && amount > previousAmount && !sales.HasSufficientBalance(balanceKey, amount - previousAmount, reference))
            {
                return StringTable.Get(1043473811) + balanceKey + StringTable.Get(1043473800);
            }

            var command = new CommandBuilder();
            command.StartNamedBatch(CommandBuilder.CommandKind.Update, headerTable);
            // The update targets the row with originalId. The remark column and its source differ
            // from add mode, and the source is chosen by the public caller.
            AddHeaderFields(command, documentId, reference, documentDate, drHeader, StringTable.Get(1043521886), editRemarkSource, receivableAccount, !IsClosedStatus(status, extendedRules));
            command.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), originalId, string.Empty);
            command.EndBatch();

            /* read the lines stored so far */
            var xdStored = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043587350) };
            // Stored lines are read with the same query text and parameter name that
            // ReverseDetailBalances uses.
            xdStored.AddParameter(StringTable.Get(1043515707), originalId);
            DataTable dtStored = null;
            // An error here returns before Execute, so nothing queued so far is applied.
            if (xdStored.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref dtStored, out lastMessage, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, lastMessage);
            }

            /* remove stored lines that are no longer sent */
            if (dtStored != null)
            {
                // A stored line whose id is missing from the incoming detail is deleted and its
                // amounts are reversed. For example, a stored debit of 30 with credit 0
                // accumulates -30 and 0.
                foreach (DataRow drStored in dtStored.Rows)
                {
                    var storedLineId = ValueConverter.ToText(drStored[StringTable.Get(1043514087)]);
                    if (ValueConverter.IndexOfRow(dtDetail, StringTable.Get(1043514087), storedLineId) == -1)
                    {
                        var storedCredit = ValueConverter.ToDecimal(drStored[StringTable.Get(1043474121)]);
                        var storedDebit = ValueConverter.ToDecimal(drStored[StringTable.Get(1043474175)]);
                        command.StartNamedBatch(CommandBuilder.CommandKind.Delete, detailTable);
                        command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), storedLineId, string.Empty);
                        command.EndBatch();
                        balances.Accumulate(ValueConverter.ToText(drStored[StringTable.Get(1043474157)]), ValueConverter.ToText(drStored[StringTable.Get(1043521749)]), storedDebit * decimal.MinusOne, storedCredit * decimal.MinusOne, ref command);
                    }
                }
            }

            // The journal is set up, then the two-field record is written with originalId and
            // reference, before the line postings.
            journal.SetFields(documentId, documentDate, reference, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), remark);
            journal.WriteTwoFieldRecord(originalId, reference, ref command);

            // Starts at 1 and is incremented at the end of every row, so row n always gets number
            // n whatever its state.
            var lineNumber = 1;
            var postingIndex = 0;
            foreach (DataRow drDetail in dtDetail.Rows)
            {
                // For a changed row, this incoming record id is the line id used for the update
                // and for finding the stored row.
                var recordId = ValueConverter.ToText(drDetail[StringTable.Get(1043527328)]);
                var recordState = ValueConverter.ToText(drDetail[StringTable.Get(1043527249)]);
                var credit = ValueConverter.ToDecimal(drDetail[StringTable.Get(1043474121)]);
                var debit = ValueConverter.ToDecimal(drDetail[StringTable.Get(1043474175)]);
                var lineReference = ValueConverter.ToText(drDetail[StringTable.Get(1043474094)]);

                // A changed line reverses the stored amounts and applies the new ones, so only the
                // difference remains. For example, a stored debit of 40 and a new debit of 55 net
                // to +15 when the account is the same; if the account changed, the old account
                // gets -40 and the new one +55.
                if (recordState.Equals(StringTable.Get(1043527260)))
                {
                    /* changed line: post the difference to the stored line */
                    command.StartNamedBatch(CommandBuilder.CommandKind.Update, detailTable);
                    AddDetailFields(command, recordId, documentId, drDetail);
                    command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), recordId, string.Empty);
                    command.EndBatch();

                    // The previous values come from the stored row with the same line id, not from
                    // the incoming row.
                    var drPrevious = ValueConverter.FindRow(dtStored, StringTable.Get(1043514087), recordId);
                    accounts.PostJournalLine(lineReference, debit, credit, StringTable.Get(1043513394), status, ref command, ref postingIndex, ref journal);
                    balances.Accumulate(ValueConverter.ToText(drPrevious[StringTable.Get(1043474157)]), ValueConverter.ToText(drPrevious[StringTable.Get(1043521749)]), ValueConverter.ToDecimal(drPrevious[StringTable.Get(1043474175)]) * decimal.MinusOne, ValueConverter.ToDecimal(drPrevious[StringTable.Get(1043474121)]) * decimal.MinusOne, ref command);
                    balances.Accumulate(ValueConverter.ToText(drDetail[StringTable.Get(1043474157)]), ValueConverter.ToText(drDetail[StringTable.Get(1043521749)]), debit, credit, ref command);
                }
                else if (recordState.Equals(StringTable.Get(1043527240)))
                {
                    /* new line */
                    var lineId = BuildLineId(documentId, lineNumber);
                    // New lines get a freshly built id; a new line with zero credit and zero debit
                    // is neither stored nor posted.
                    if (credit > decimal.Zero || debit > decimal.Zero)
                    {
                        command.StartNamedBatch(CommandBuilder.CommandKind.Insert, detailTable);
                        AddDetailFields(command, lineId, documentId, drDetail);
                        command.EndBatch();

                        accounts.PostJournalLine(lineReference, debit, credit, StringTable.Get(1043513394), status, ref command, ref postingIndex, ref journal);
                        balances.Accumulate(ValueConverter.ToText(drDetail[StringTable.Get(1043474157)]), ValueConverter.ToText(drDetail[StringTable.Get(1043521749)]), debit, credit, ref command);
                    }
                }
                else
                {
                    // Rows in any other state are not written and do not move balances, but they
                    // still get a journal line, so the journal covers every incoming row.
                    accounts.PostJournalLine(lineReference, debit, credit, StringTable.Get(1043513394), status, ref command, ref postingIndex, ref journal);
                }

                lineNumber++;
            }

            // Header posting again comes after all the line postings, continuing the shared
            // postingIndex.
            accounts.PostJournalLine(ValueConverter.ToText(drHeader[StringTable.Get(1043473678)]), receivableAccount, amount, ValueConverter.ToDecimal(drHeader[StringTable.Get(1043473690)]), StringTable.Get(1043513394), status, ref command, ref postingIndex, ref journal);
            // Linked payments are posted only when the status is closed and the header's flag
            // column is true.
            if (IsClosedStatus(status, extendedRules) && ValueConverter.ToBoolean(drHeader[StringTable.Get(1043474136)]))
            {
                PostLinkedPayments(originalId, ref command, ref journal);
            }

            // The stored sales entries are removed under originalId and, if the document is still
            // paid with a non-zero amount, re-added under documentId, so the entry follows the new
            // amount and id.
            sales.QueueRemoveEntries(originalId, entryKind, ref command);
            if (IsPaidStatus(status, extendedRules) && amount != decimal.Zero)
            {
                sales.QueueAddEntry(documentId, paymentAccount, documentDate, entryKind, amount, balanceKey, reference, StringTable.Get(1043587401), ref command);
            }

            var saveMessage = string.Empty;
            // Same outcome handling as add mode, but the audit entry uses the Update sort order.
            if (command.Execute(out saveMessage) == 0)
            {
                var audit = new AuditLogger();
                audit.WriteStatusEntry(AuditLogger.StatusCode.Transaction, auditKey, StringTable.Get(1043587807), string.Empty, documentId, AuditLogger.SortOrder.Update, AccessChecker.CurrentUser, string.Empty, auditNote, AppConfig.SystemUserName, DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentId);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, saveMessage);
            }
        }

        // Still empty when the form mode matched neither add nor edit.
        return result;
    }

    /// <summary>
    /// Queries the lines linked to the document. Each line of either of two looked-up kinds is
    /// posted as a credit of its amount. If the flag on the last row is set, the header amount is
    /// posted as a debit under the matching kind. A failed query returns without queueing anything,
    /// and postingIndex here starts at 0, separate from the caller's counter.
    /// </summary>
    private void PostLinkedPayments(string documentId, ref CommandBuilder command, ref JournalEntryWriter journal)
    {
        var accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        var xdLines = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043587833) };
        xdLines.AddParameter(StringTable.Get(1043472437), documentId);

        DataTable dtLines = null;
        // This overload gives no error text; any result above zero just leaves the command as it
        // was.
        if (xdLines.ExecuteSQLQueryToDataTable(StringTable.Get(1043588947), ref dtLines, true) > 0)
        {
            return;
        }

        var postingIndex = 0;
        var headerAmount = decimal.Zero;
        var paymentKind = string.Empty;
        var headerAccount = string.Empty;
        var postHeader = false;
        // The header values are overwritten on each row, so the last row decides them; with no
        // rows postHeader stays false and nothing is posted for the header.
        foreach (DataRow drLine in dtLines.Rows)
        {
            var lineReference = ValueConverter.ToText(drLine[StringTable.Get(1043474094)]);
            var status = ValueConverter.ToText(drLine[StringTable.Get(1043473858)]);
            var lineAmount = ValueConverter.ToDecimal(drLine[StringTable.Get(1043472855)]);
            headerAccount = ValueConverter.ToText(drLine[StringTable.Get(1043473678)]);
            paymentKind = ValueConverter.ToText(drLine[StringTable.Get(1043472837)]);
            headerAmount = ValueConverter.ToDecimal(drLine[StringTable.Get(1043473906)]);
            postHeader = ValueConverter.ToBoolean(drLine[StringTable.Get(1043474136)]);

            // The second accepted kind is the same looked-up text that the rest of this class uses
            // as systemKind.
            if (paymentKind.Equals(StringTable.Get(1043473435)) || paymentKind.Equals(StringTable.Get(1043472868)))
            {
                // Each matching line is posted with zero debit and its line amount as credit.
                accounts.PostJournalLine(lineReference, decimal.Zero, lineAmount, StringTable.Get(1043513394), status, ref command, ref postingIndex, ref journal);
            }
        }

        if (postHeader)
        {
            // The matched kind is passed where the other postings pass a status; a last-row kind
            // that matches neither skips the header posting.
            if (paymentKind.Equals(StringTable.Get(1043473435)))
            {
                accounts.PostJournalLine(headerAccount, string.Empty, headerAmount, decimal.Zero, StringTable.Get(1043513394), StringTable.Get(1043473435), ref command, ref postingIndex, ref journal);
            }
            else if (paymentKind.Equals(StringTable.Get(1043472868)))
            {
                accounts.PostJournalLine(headerAccount, string.Empty, headerAmount, decimal.Zero, StringTable.Get(1043513394), StringTable.Get(1043472868), ref command, ref postingIndex, ref journal);
            }
        }
    }

    /// <summary>
    /// Loads the document's stored detail lines and queues a negated balance delta for each one
    /// into the caller's command. A query failure is raised as InvalidOperationException, which
    /// ValidateRecords catches per document; a null table queues nothing.
    /// </summary>
    private void ReverseDetailBalances(string documentId, ref CommandBuilder command)
    {
        var balances = new BalanceAccumulator();
        var xdLines = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043587350) };
        xdLines.AddParameter(StringTable.Get(1043515707), documentId);

        DataTable dtLines = null;
        var lastMessage = string.Empty;
        if (xdLines.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043588947), ref dtLines, out lastMessage, true) > 0)
        {
            throw new InvalidOperationException(lastMessage);
        }

        if (dtLines == null)
        {
            return;
        }

        foreach (DataRow drLine in dtLines.Rows)
        {
            var credit = ValueConverter.ToDecimal(drLine[StringTable.Get(1043474121)]);
            var debit = ValueConverter.ToDecimal(drLine[StringTable.Get(1043474175)]);
            var accountCode = ValueConverter.ToText(drLine[StringTable.Get(1043474157)]);
            var accountName = ValueConverter.ToText(drLine[StringTable.Get(1043521749)]);
            // Negating both amounts undoes the line's original effect; for example, debit 25 and
            // credit 0 accumulate -25 and 0.
            balances.Accumulate(accountCode, accountName, debit * decimal.MinusOne, credit * decimal.MinusOne, ref command);
        }
    }

    /// <summary>
    /// Wraps the search value in the looked-up wildcard on both sides and binds that one pattern to
    /// six parameter names, so every filtered column matches the same text. The seventh parameter
    /// is bound to the system user name instead.
    /// </summary>
    private static void AddSearchParameters(Pelvonor.Database.XData query, string searchValue)
    {
        var wildcard = StringTable.Get(1043515688);
        var pattern = wildcard + searchValue + wildcard;
        query.AddParameter(StringTable.Get(1043515707), pattern);
        query.AddParameter(StringTable.Get(1043512929), pattern);
        query.AddParameter(StringTable.Get(1043481226), pattern);
        query.AddParameter(StringTable.Get(1043529048), pattern);
        query.AddParameter(StringTable.Get(1043478991), pattern);
        query.AddParameter(StringTable.Get(1043526078), pattern);
        query.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
    }

    /// <summary>
    /// Adds the header columns in a fixed order. Several target columns take values from
    /// differently named source columns, the status goes through NameMapper.MapCodeA, and a current
    /// timestamp is added. The open flag uses the same column name that edit mode and
    /// PostLinkedPayments read back.
    /// </summary>
    private static void AddHeaderFields(CommandBuilder command, string documentId, string reference, DateTime documentDate, DataRow header, string remarkColumn, string remarkSource, string receivableAccount, bool isOpen)
    {
        command.AddField(StringTable.Get(1043514066), documentId);
        command.AddField(StringTable.Get(1043529535), reference);
        command.AddField(StringTable.Get(1043529518), documentDate);
        command.AddField(StringTable.Get(1043521749), ValueConverter.ToText(header[StringTable.Get(1043527441)]));
        command.AddField(StringTable.Get(1043521587), ValueConverter.ToText(header[StringTable.Get(1043521571)]));
        command.AddField(StringTable.Get(1043513930), ValueConverter.ToText(header[StringTable.Get(1043513930)]));
        command.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(header[StringTable.Get(1043513885)]));
        command.AddField(StringTable.Get(1043473783), ValueConverter.ToDecimal(header[StringTable.Get(1043473906)]));
        command.AddField(StringTable.Get(1043473766), ValueConverter.ToDecimal(header[StringTable.Get(1043473690)]));
        // The remark target column and its source column are chosen by the caller, so add and edit
        // can store the remark in different places.
        command.AddField(remarkColumn, ValueConverter.ToText(header[remarkSource]));
        command.AddField(StringTable.Get(1043526518), DateTime.Now);
        command.AddField(StringTable.Get(1043473678), ValueConverter.ToText(header[StringTable.Get(1043473678)]));
        command.AddField(StringTable.Get(1043473726), receivableAccount);
        command.AddField(StringTable.Get(1043473704), NameMapper.MapCodeA(ValueConverter.ToText(header[StringTable.Get(1043473858)])));
        command.AddField(StringTable.Get(1043476650), ValueConverter.ToText(header[StringTable.Get(1043476987)]));
        command.AddField(StringTable.Get(1043474136), isOpen);
        command.AddField(StringTable.Get(1043521743), ValueConverter.ToText(header[StringTable.Get(1043514025)]));
    }

    /// <summary>
    /// Copies the detail columns under the same names as the incoming row. The caller supplies the
    /// line id and document id, which lets an update keep the stored id, and a current timestamp is
    /// added.
    /// </summary>
    private static void AddDetailFields(CommandBuilder command, string lineId, string documentId, DataRow detail)
    {
        command.AddField(StringTable.Get(1043514087), lineId);
        command.AddField(StringTable.Get(1043514066), documentId);
        command.AddField(StringTable.Get(1043474157), ValueConverter.ToText(detail[StringTable.Get(1043474157)]));
        command.AddField(StringTable.Get(1043521749), ValueConverter.ToText(detail[StringTable.Get(1043521749)]));
        command.AddField(StringTable.Get(1043513930), ValueConverter.ToText(detail[StringTable.Get(1043513930)]));
        command.AddField(StringTable.Get(1043474076), ValueConverter.ToDecimal(detail[StringTable.Get(1043474076)]));
        command.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(detail[StringTable.Get(1043474062)]));
        command.AddField(StringTable.Get(1043474175), ValueConverter.ToDecimal(detail[StringTable.Get(1043474175)]));
        command.AddField(StringTable.Get(1043474110), ValueConverter.ToDecimal(detail[StringTable.Get(1043474110)]));
        command.AddField(StringTable.Get(1043474121), ValueConverter.ToDecimal(detail[StringTable.Get(1043474121)]));
        command.AddField(StringTable.Get(1043526518), DateTime.Now);
    }

    private static string BuildLineId(string documentId, int lineNumber)
    {
        var separator = StringTable.Get(1043514111);
        return string.Concat(documentId, separator, AppConfig.SystemUserName, separator, DateTime.Now.Ticks.ToString(), separator, lineNumber.ToString());
    }

    /// <summary>
    /// The base paid status always counts; the second status counts only under the extended rules.
    /// </summary>
    private static bool IsPaidStatus(string status, bool extendedRules)
    {
        return status.Equals(StringTable.Get(1043473889)) || (extendedRules && status.Equals(StringTable.Get(1043474334)));
    }

    /// <summary>
    /// Same pattern as IsPaidStatus: the base closed status always counts, and the second one only
    /// under the extended rules.
    /// </summary>
    private static bool IsClosedStatus(string status, bool extendedRules)
    {
        return status.Equals(StringTable.Get(1043517271)) || (extendedRules && status.Equals(StringTable.Get(1043517250)));
    }

    #endregion methods
}
