/*
 * Handles encrypted requests against a header table and a line table that refers to it. Each
 * public method decrypts its payload with RemoteInvoker and reads its inputs from named
 * DataTables. It answers either with a fixed prefix followed by encrypted, indented JSON, or with
 * a status string built by TextConstants. GetPagedResult and LoadDetails only read. ImportRecords
 * and SyncRecords queue header, line and journal commands on one CommandBuilder, run them with a
 * single Execute, and log an audit entry on success. ValidateRecords deletes each listed record on
 * its own and reports the failures; the paging fields written by GetPagedResult are the only state
 * kept between calls.
 */
using obvimex;
internal sealed class RecordService
{
    /// <summary>
    /// Holds the page count computed by the latest GetPagedResult call on this instance. It is
    /// assigned there and nowhere else in this class.
    /// </summary>
    private long _pageCount;
    /// <summary>
    /// Zero-based page index from the latest GetPagedResult call, after clamping. It is a field
    /// rather than a local, so a request table with no rows leaves the index from the previous call
    /// on this instance in place.
    /// </summary>
    private int _pageIndex;

    /// <summary>
    /// Nothing to set up here: each method creates its own invoker, query objects and builders for
    /// the duration of the call.
    /// </summary>
    public RecordService()
    {
    }

    /// <summary>
    /// Reads a search text and page index, counts the matching rows, then fetches one page using
    /// the same filter and parameter values. The reply is the prefix from
    /// StringTable.Get(1043516894) plus the encrypted JSON of a DataSet holding a paging table and
    /// the page rows. If either query reports failure, the method returns only the fixed string
    /// from StringTable.Get(1043516722).
    /// </summary>
    public string GetPagedResult(string payload)
    {
        string dataQuery = string.Empty;
        System.Data.DataTable pageInfo;
        string searchText;
        long totalRows;
        long pageCount;
        System.Data.DataRow pageInfoRow;
        string countQuery = string.Empty;
        System.Data.DataTable queryResult;
        System.Data.DataSet output;
        string filterClause;
        string json = string.Empty;
        totalRows = 0L;
        pageCount = 0L;
        // Collects the tables sent back. The paging table is added first and the page rows second,
        // and Newtonsoft.Json writes the tables in that order.
        output = new System.Data.DataSet(StringTable.Get(1043516645));
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // The same RemoteInvoker that decrypts the request later encrypts the reply. Only the
        // table named by StringTable.Get(1043516561) is read from the parsed DataSet, so the
        // request must contain it for the loop below to run.
        System.Data.DataTable requestInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(payload, true)).Tables[StringTable.Get(1043516561)];
        searchText = string.Empty;
        // Each request row overwrites both values, so with several rows only the last counts. With
        // no rows, searchText stays empty and _pageIndex keeps whatever an earlier call left.
        foreach (System.Data.DataRow requestRow in requestInfo.Rows)
        {
            searchText = ValueConverter.ToText(requestRow[StringTable.Get(1043517217)]);
            _pageIndex = ValueConverter.ToInt(requestRow[StringTable.Get(1043515603)]);
        }

        filterClause = string.Empty;
        // Each query starts from its own base text, and then both receive the identical filter
        // clause. The total from the count query therefore describes the same filtered set that
        // the page query later draws from.
        dataQuery = StringTable.Get(1043528922);
        countQuery = StringTable.Get(1043528725);
        filterClause = StringTable.Get(1043529167);
        dataQuery += filterClause;
        countQuery += filterClause;
        // Each query gets its own XData on the shared DatabaseContext.Connection, so the two
        // parameter lists are built separately.
        var countCommand = new Pelvonor.Database.XData(DatabaseContext.Connection);
        queryResult = null;
        countCommand.SQLCommand = countQuery;
        // Both parameters carry the same value: searchText with the string from
        // StringTable.Get(1043515688) added on both sides. For a search text of abc, the value is
        // that string, then abc, then that string again.
        countCommand.AddParameter(StringTable.Get(1043529131), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        countCommand.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        // A return value above zero counts as failure. The method then returns the fixed error
        // string at once and discards the partly built DataSet.
        if (countCommand.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144), ref queryResult, true) > 0)
        {
            return StringTable.Get(1043516722);
        }

        // When no row comes back, totalRows stays 0 and leads to zero pages below. Convert.ToInt64
        // requires the first row's count column to hold a value convertible to long.
        if (queryResult.Rows.Count > 0)
        {
            totalRows = System.Convert.ToInt64(queryResult.Rows[0][StringTable.Get(1043516129)]);
        }

        // This is ceiling division, and AppConfig.PageSize must not be zero. With a page size of
        // 20: 40 rows gives 40 % 20 == 0 and 2 pages; 45 rows gives 45 / 20 + 1 = 3 pages; 0 rows
        // gives 0 pages.
        if (totalRows % AppConfig.PageSize == 0L)
        {
            pageCount = totalRows / AppConfig.PageSize;
        }
        else
        {
            pageCount = (totalRows / AppConfig.PageSize) + 1L;
        }

        _pageCount = pageCount;
        // A page index beyond the last page falls back to the first page, not the last. With 3
        // pages, index 2 is kept because 2 + 1 > 3 is false, while index 3 becomes 0. With 0
        // pages, any non-negative index becomes 0.
        if (_pageIndex + 1 > pageCount)
        {
            _pageIndex = 0;
        }

        // The paging table reuses the request table's name. Its single row returns the search
        // text, the total row count, the clamped page index and the page count.
        pageInfo = new System.Data.DataTable(StringTable.Get(1043516561));
        pageInfo.Columns.Add(StringTable.Get(1043516141));
        // The count, index and page-count columns are typed, so they serialize as numbers. The
        // search-text column has no type given and so defaults to string.
        pageInfo.Columns.Add(StringTable.Get(1043516056), typeof(long));
        pageInfo.Columns.Add(StringTable.Get(1043515603), typeof(int));
        pageInfo.Columns.Add(StringTable.Get(1043516041), typeof(long));
        pageInfoRow = pageInfo.NewRow();
        pageInfoRow[StringTable.Get(1043516141)] = searchText;
        pageInfoRow[StringTable.Get(1043516056)] = totalRows;
        pageInfoRow[StringTable.Get(1043515603)] = _pageIndex;
        pageInfoRow[StringTable.Get(1043516041)] = pageCount;
        pageInfo.Rows.Add(pageInfoRow);
        output.Tables.Add(pageInfo);
        // The page query is finished only after clamping. A fixed clause is appended first, then
        // the page size and the offset are written in as literal numbers between fixed fragments.
        // The offset is _pageIndex * AppConfig.PageSize, so with a page size of 20, index 0 skips
        // 0 rows and index 2 skips 40.
        dataQuery += StringTable.Get(1043529038);
        dataQuery = dataQuery + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + ((_pageIndex * AppConfig.PageSize)).ToString() + StringTable.Get(1043521293);
        // This is a fresh XData, so both parameters are added again with the same values the count
        // query used.
        var dataCommand = new Pelvonor.Database.XData(DatabaseContext.Connection);
        queryResult = null;
        dataCommand.SQLCommand = dataQuery;
        dataCommand.AddParameter(StringTable.Get(1043529131), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        dataCommand.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        // The same failure rule applies as for the count query. On success, the page rows become
        // the second table in the reply.
        if (dataCommand.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref queryResult, true) > 0)
        {
            return StringTable.Get(1043516722);
        }

        output.Tables.Add(queryResult);
        // The reply is the fixed prefix directly followed by the ciphertext, with nothing between
        // them.
        json = Newtonsoft.Json.JsonConvert.SerializeObject(output, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encrypted;
    }

    /// <summary>
    /// Looks up one record by id and returns its header rows and its line rows as two tables, in
    /// the same prefixed, encrypted format as GetPagedResult. A failed query returns
    /// TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText), which carries the
    /// database's error text instead of a fixed message.
    /// </summary>
    public string LoadDetails(string payload)
    {
        string query;
        System.Data.DataTable table;
        System.Data.DataSet output;
        string recordId;
        string errorText = string.Empty;
        query = string.Empty;
        string json = string.Empty;
        output = new System.Data.DataSet(StringTable.Get(1043516645));
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        System.Data.DataTable requestInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(payload, true)).Tables[StringTable.Get(1043516561)];
        recordId = string.Empty;
        // The last request row wins. With no rows, recordId stays empty and both queries run with
        // an empty parameter value.
        foreach (System.Data.DataRow requestRow in requestInfo.Rows)
        {
            recordId = ValueConverter.ToText(requestRow[StringTable.Get(1043516248)]);
        }

        // The header and line queries use the same parameter name and record id.
        // ExecuteSQLQueryToDataTableErrTxt also passes back error text through its out parameter,
        // and that text is used in the failure reply.
        query = StringTable.Get(1043528987);
        var headerCommand = new Pelvonor.Database.XData(DatabaseContext.Connection);
        table = null;
        headerCommand.SQLCommand = query;
        headerCommand.AddParameter(StringTable.Get(1043529131), recordId);
        if (headerCommand.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043529243), ref table, out errorText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        // The header table goes in before the lines table, so the reply lists them in that order.
        // The variable is reset to null before the next query fills it.
        output.Tables.Add(table);
        table = null;
        query = StringTable.Get(1043529224);
        var linesCommand = new Pelvonor.Database.XData(DatabaseContext.Connection);
        table = null;
        linesCommand.SQLCommand = query;
        linesCommand.AddParameter(StringTable.Get(1043529131), recordId);
        // A failure here returns only the error string, and the header table already read is
        // dropped.
        if (linesCommand.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043529537), ref table, out errorText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
        }

        output.Tables.Add(table);
        // Serialized, encrypted and prefixed exactly as in GetPagedResult.
        json = Newtonsoft.Json.JsonConvert.SerializeObject(output, Newtonsoft.Json.Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encrypted;
    }

    /// <summary>
    /// Creates or edits one record, depending on the mode value in the request table. The header
    /// and line tables must be non-empty, and the caller must hold the posting permission for the
    /// chosen mode. Header rows, line rows and journal entries are queued on one CommandBuilder and
    /// sent by one Execute. Success logs an audit entry and returns
    /// ConcatWithSeparator(SecondaryKey, empty string); failure returns
    /// ConcatWithSeparator(TertiaryKey, error). A mode matching neither branch returns an empty
    /// string.
    /// </summary>
    public string ImportRecords(string payload)
    {
        CommandBuilder updateBuilder;
        CommandBuilder insertBuilder;
        System.Data.DataRow editHeader;
        string result = string.Empty;
        System.Data.DataRow newHeader;
        string newId;
        JournalEntryWriter journal;
        string editId;
        int editLineNumber;
        System.Data.DataTable lines;
        string remark;
        string editRemark;
        System.Data.DataSet request;
        int mode;
        System.Data.DataTable headers;
        int insertLineNumber;
        AccessChecker access;
        string accessMessage;
        System.DateTime entryDate;
        string description;
        decimal headerAmount;
        decimal lineAmount;
        string originalId;
        System.DateTime editDate;
        string editDescription;
        decimal editHeaderAmount;
        System.Data.DataTable existingLines;
        string existingLineId;
        decimal editLineAmount;
        string lineId;
        string errorText = string.Empty;
        // The numbering source is keyed by a fixed string. It is only asked for a number when the
        // incoming header id equals the value from StringTable.Get(1043527165).
        var numbering = new SequenceNumbering(StringTable.Get(1043529590));
        journal = new JournalEntryWriter();
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // This payload is parsed by ZALVATECJsonDataset rather than JsonConvert as in the read
        // methods. The request, header and line tables are then taken from the DataSet it
        // produces.
        var jsonDataset = new obvimex.Utils.ZALVATECJsonDataset(invoker.DecryptText(payload, true));
        request = jsonDataset.ToDataset();
        System.Data.DataTable requestInfo = request.Tables[StringTable.Get(1043516561)];
        // mode stays -1 when the request table has no rows. A value matching neither
        // ValueConverter.AddMode nor ValueConverter.EditMode runs no branch, and the empty result
        // is returned.
        mode = -1;
        foreach (System.Data.DataRow requestRow in requestInfo.Rows)
        {
            mode = ValueConverter.ToInt(requestRow[StringTable.Get(1043527120)]);
        }

        string insertError;
        string updateError;
        string updatedLineKey;
        string insertedLineKey;
        headers = request.Tables[StringTable.Get(1043529243)];
        lines = request.Tables[StringTable.Get(1043529537)];
        // Empty headers and empty lines are rejected with separate fixed messages, before any
        // permission check or database work. Headers are checked first, so a request missing both
        // gets the header message.
        if (headers.Rows.Count == 0)
        {
            result = StringTable.Get(1043526532);
            return result;
        }

        if (lines.Rows.Count == 0)
        {
            result = StringTable.Get(1043527105);
            return result;
        }

        // The AccountLookup instance is not kept. Only the work its constructor does with the
        // connection and the system user name takes effect.
        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        access = new AccessChecker();
        accessMessage = string.Empty;
        string newUserName;
        string accountCode;
        // Add mode requires the Add posting permission. A denial returns the prefix from
        // StringTable.Get(1043521496) followed by the message the checker supplied.
        if (mode == ValueConverter.AddMode)
        {
            if (!access.HasAccess(StringTable.Get(1043529571), AccessChecker.PostingMode.Add, out accessMessage))
            {
                result = StringTable.Get(1043521496) + accessMessage;
                return result;
            }

            // Only the first header row is used, and any further header rows are ignored. Every
            // line row, by contrast, is written.
            newHeader = headers.Rows[0];
            newId = ValueConverter.ToText(newHeader[StringTable.Get(1043516248)]);
            newUserName = ValueConverter.ToText(newHeader[StringTable.Get(1043527082)]);
            // Trim is applied only for the comparison. An id other than the special value is
            // stored exactly as received, surrounding spaces included.
            if (newId.Trim().Equals(StringTable.Get(1043527165)))
            {
                newId = numbering.BuildNumber();
            }

            var lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // A FoundOnTable result of 1 is treated as an existing id, and the method stops with a
            // message that places the id between two fixed strings. Any other result lets the
            // insert go ahead.
            if (lookup.FoundOnTable(StringTable.Get(1043529243), StringTable.Get(1043516248), newId) == 1)
            {
                result = StringTable.Get(1043529490) + newId + StringTable.Get(1043527066);
                return result;
            }

            entryDate = ValueConverter.ToDateTime(newHeader[StringTable.Get(1043514035)]);
            description = ValueConverter.ToText(newHeader[StringTable.Get(1043529480)]);
            remark = ValueConverter.ToText(newHeader[StringTable.Get(1043514025)]);
            accountCode = ValueConverter.ToText(newHeader[StringTable.Get(1043513944)]);
            headerAmount = ValueConverter.ToDecimal(newHeader[StringTable.Get(1043513866)]);
            // The header insert is the first batch on the builder, and each
            // StartNamedBatch/EndBatch pair encloses one statement. Field names are target
            // columns: the id is read from the row under one key and written under another.
            insertBuilder = new CommandBuilder();
            insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043529243));
            insertBuilder.AddField(StringTable.Get(1043514066), newId);
            insertBuilder.AddField(StringTable.Get(1043529535), description);
            insertBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(newHeader[StringTable.Get(1043513944)]));
            insertBuilder.AddField(StringTable.Get(1043529518), entryDate);
            insertBuilder.AddField(StringTable.Get(1043527441), ValueConverter.ToText(newHeader[StringTable.Get(1043527441)]));
            insertBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(newHeader[StringTable.Get(1043513930)]));
            insertBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(newHeader[StringTable.Get(1043513885)]));
            insertBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(newHeader[StringTable.Get(1043514025)]));
            insertBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(newHeader[StringTable.Get(1043513866)]));
            insertBuilder.AddField(StringTable.Get(1043527896), ValueConverter.ToDecimal(newHeader[StringTable.Get(1043527896)]));
            insertBuilder.AddField(StringTable.Get(1043527881), ValueConverter.ToText(newHeader[StringTable.Get(1043527881)]));
            // The modification time comes from the local clock of the machine running this code at
            // build time, not from the request.
            insertBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
            insertBuilder.EndBatch();
            // A single counter starting at 1 is passed by ref to every journal call for this
            // record. Any advance the writer makes after the header entry therefore carries into
            // the line entries.
            int journalLine = 1;
            journal.SetFields(newId, entryDate, description, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, 1m, StringTable.Get(1043513673), remark);
            // Only positive amounts produce journal lines: a zero or negative header amount still
            // writes the header row, but no journal entry. The header entry uses the tag from
            // StringTable.Get(1043513362), while line entries use StringTable.Get(1043513410).
            if (headerAmount > 0m)
            {
                journal.WriteAmountLinesWithTag(accountCode, StringTable.Get(1043513362), headerAmount, remark, ref journalLine, ref insertBuilder);
            }

            // Line numbers are 1-based: the counter starts at 0 and is incremented before use, so
            // the first line row gets 1.
            insertLineNumber = 0;
            foreach (System.Data.DataRow line in lines.Rows)
            {
                insertLineNumber++;
                lineAmount = ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]);
                remark = ValueConverter.ToText(line[StringTable.Get(1043514025)]);
                // The key joins the record id, the system user name, the current tick count and
                // the line number with one separator string. DateTime.Now can return the same
                // ticks for consecutive rows, so the trailing line number is what keeps keys
                // distinct within one request.
                string lineKey = newId + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + insertLineNumber.ToString();
                insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537));
                insertBuilder.AddField(StringTable.Get(1043514087), lineKey);
                insertBuilder.AddField(StringTable.Get(1043527925), insertLineNumber);
                insertBuilder.AddField(StringTable.Get(1043514066), newId);
                insertBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(line[StringTable.Get(1043513944)]));
                insertBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                insertBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(line[StringTable.Get(1043513930)]));
                insertBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(line[StringTable.Get(1043513885)]));
                insertBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(line[StringTable.Get(1043514025)]));
                insertBuilder.AddField(StringTable.Get(1043527911), System.DateTime.Now);
                insertBuilder.EndBatch();
                // A line's journal entry uses the account from that line rather than the header
                // account, and is skipped for non-positive amounts.
                if (lineAmount > 0m)
                {
                    journal.WriteAmountLinesWithTag(ValueConverter.ToText(line[StringTable.Get(1043513944)]), StringTable.Get(1043513410), lineAmount, remark, ref journalLine, ref insertBuilder);
                }
            }

            insertError = string.Empty;
            // The header insert, every line insert and every journal entry queued above go through
            // this one Execute. Only a status of 0 counts as success, and the builder is dropped
            // afterwards.
            int insertStatus = insertBuilder.Execute(out insertError);
            insertBuilder = null;
            if (insertStatus == 0)
            {
                // The audit entry uses the Create order, the module name and the record id, and
                // records both the user name from the header and the system user name.
                var logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043527825), string.Empty, newId, string.Empty, AuditLogger.SortOrder.Create, AccessChecker.ModuleName, string.Empty, newUserName, AppConfig.SystemUserName, System.DateTime.Now);
                // Success here carries an empty string after SecondaryKey, whereas SyncRecords
                // appends the record id.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, insertError);
            }
        }
        else if (mode == ValueConverter.EditMode)
        {
            // Edit mode requires the Edit posting permission, and a denial is reported in the same
            // format as in add mode.
            if (!access.HasAccess(StringTable.Get(1043529571), AccessChecker.PostingMode.Edit, out accessMessage))
            {
                result = StringTable.Get(1043521496) + accessMessage;
                return result;
            }

            editHeader = headers.Rows[0];
            editId = ValueConverter.ToText(editHeader[StringTable.Get(1043516248)]);
            // originalId locates the stored record, and editId is the value written, so an edit
            // can change the record's id. The header condition, the existing-line query and
            // WriteTwoFieldRecord all use originalId.
            originalId = ValueConverter.ToText(editHeader[StringTable.Get(1043526991)]);
            string editUserName = ValueConverter.ToText(editHeader[StringTable.Get(1043527082)]);
            editDate = ValueConverter.ToDateTime(editHeader[StringTable.Get(1043514035)]);
            editDescription = ValueConverter.ToText(editHeader[StringTable.Get(1043529480)]);
            editRemark = ValueConverter.ToText(editHeader[StringTable.Get(1043514025)]);
            string editAccountCode = ValueConverter.ToText(editHeader[StringTable.Get(1043513944)]);
            editHeaderAmount = ValueConverter.ToDecimal(editHeader[StringTable.Get(1043513866)]);
            updateBuilder = new CommandBuilder();
            // The header update sets the same columns as the add-mode insert. Its condition
            // compares the id column with originalId, using the operator string from
            // StringTable.Get(1043515119).
            updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043529243));
            updateBuilder.AddField(StringTable.Get(1043514066), editId);
            updateBuilder.AddField(StringTable.Get(1043529535), editDescription);
            updateBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(editHeader[StringTable.Get(1043513944)]));
            updateBuilder.AddField(StringTable.Get(1043529518), editDate);
            updateBuilder.AddField(StringTable.Get(1043527441), ValueConverter.ToText(editHeader[StringTable.Get(1043527441)]));
            updateBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(editHeader[StringTable.Get(1043513930)]));
            updateBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(editHeader[StringTable.Get(1043513885)]));
            updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(editHeader[StringTable.Get(1043514025)]));
            updateBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(editHeader[StringTable.Get(1043513866)]));
            updateBuilder.AddField(StringTable.Get(1043527896), ValueConverter.ToDecimal(editHeader[StringTable.Get(1043527896)]));
            updateBuilder.AddField(StringTable.Get(1043527881), ValueConverter.ToText(editHeader[StringTable.Get(1043527881)]));
            updateBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
            updateBuilder.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), originalId, string.Empty);
            updateBuilder.EndBatch();
            // The journal counter restarts at 1 for the edited record. WriteTwoFieldRecord
            // receives originalId and the new description, and is queued on the builder ahead of
            // any new journal lines.
            int journalLine = 1;
            journal.SetFields(editId, editDate, editDescription, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, 1m, StringTable.Get(1043513673), editRemark);
            journal.WriteTwoFieldRecord(originalId, editDescription, ref updateBuilder);
            if (editHeaderAmount > 0m)
            {
                journal.WriteAmountLinesWithTag(editAccountCode, StringTable.Get(1043513362), editHeaderAmount, editRemark, ref journalLine, ref updateBuilder);
            }

            // Stored lines are read by originalId before any line command is queued. If this read
            // fails, the method returns ConcatWithSeparator(DefaultKey, error), and Execute is
            // never called for the header update already queued.
            var existingCommand = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043527817) };
            existingCommand.AddParameter(StringTable.Get(1043515707), originalId);
            existingLines = null;
            if (existingCommand.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref existingLines, out errorText, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            }

            // Each stored line whose key is absent from the incoming lines (IndexOfRow returns -1)
            // gets a delete batch. For example, with stored keys K1, K2 and K3 and incoming K1 and
            // K3, only K2 is deleted. Deletes are queued ahead of the line updates and inserts.
            if (existingLines != null)
            {
                foreach (System.Data.DataRow existingLine in existingLines.Rows)
                {
                    existingLineId = ValueConverter.ToText(existingLine[StringTable.Get(1043514087)]);
                    if (ValueConverter.IndexOfRow(lines, StringTable.Get(1043514087), existingLineId) == -1)
                    {
                        updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043529537));
                        updateBuilder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingLineId, string.Empty);
                        updateBuilder.EndBatch();
                    }
                }
            }

            // Incoming lines are renumbered from 1 in table order, whatever numbers they had
            // before. Here the counter is incremented after each row, which gives the same 1-based
            // numbering as add mode.
            editLineNumber = 1;
            foreach (System.Data.DataRow line in lines.Rows)
            {
                editLineAmount = ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]);
                lineId = ValueConverter.ToText(line[StringTable.Get(1043527328)]);
                editRemark = ValueConverter.ToText(line[StringTable.Get(1043514025)]);
                // The status column decides the command. The value from
                // StringTable.Get(1043527260) rewrites the whole line with a new key, matched by
                // lineId. The value from StringTable.Get(1043527240) inserts a new line. Any other
                // value, including empty, only refreshes the line number and parent id.
                if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260)))
                {
                    // A rewritten line gets a key built the same way as in add mode. Its stored
                    // key therefore changes, while the condition still finds the row by its old
                    // lineId.
                    updatedLineKey = editId + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + editLineNumber.ToString();
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043529537));
                    updateBuilder.AddField(StringTable.Get(1043514087), updatedLineKey);
                    updateBuilder.AddField(StringTable.Get(1043527925), editLineNumber);
                    updateBuilder.AddField(StringTable.Get(1043514066), editId);
                    updateBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(line[StringTable.Get(1043513944)]));
                    updateBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    updateBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(line[StringTable.Get(1043513930)]));
                    updateBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(line[StringTable.Get(1043513885)]));
                    updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(line[StringTable.Get(1043514025)]));
                    updateBuilder.AddField(StringTable.Get(1043527911), System.DateTime.Now);
                    updateBuilder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
                    updateBuilder.EndBatch();
                }
                else if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240)))
                {
                    // A newly added line takes editId and the current line number in its key. It
                    // has no condition, since it is an insert.
                    insertedLineKey = editId + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + editLineNumber.ToString();
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537));
                    updateBuilder.AddField(StringTable.Get(1043514087), insertedLineKey);
                    updateBuilder.AddField(StringTable.Get(1043527925), editLineNumber);
                    updateBuilder.AddField(StringTable.Get(1043514066), editId);
                    updateBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(line[StringTable.Get(1043513944)]));
                    updateBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    updateBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(line[StringTable.Get(1043513930)]));
                    updateBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(line[StringTable.Get(1043513885)]));
                    updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(line[StringTable.Get(1043514025)]));
                    updateBuilder.AddField(StringTable.Get(1043527911), System.DateTime.Now);
                    updateBuilder.EndBatch();
                }
                else
                {
                    // Unchanged lines are still updated so that their line number follows the
                    // renumbering and their parent id follows any change of the record id.
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043529537));
                    updateBuilder.AddField(StringTable.Get(1043527925), editLineNumber);
                    updateBuilder.AddField(StringTable.Get(1043514066), editId);
                    updateBuilder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
                    updateBuilder.EndBatch();
                }

                // Every incoming line with a positive amount gets a journal entry, whatever its
                // status, unchanged lines included.
                if (editLineAmount > 0m)
                {
                    journal.WriteAmountLinesWithTag(ValueConverter.ToText(line[StringTable.Get(1043513944)]), StringTable.Get(1043513410), editLineAmount, editRemark, ref journalLine, ref updateBuilder);
                }

                editLineNumber++;
            }

            updateError = string.Empty;
            // The header update, journal commands, deletes and line commands all run through this
            // single Execute, and 0 means success.
            int updateStatus = updateBuilder.Execute(out updateError);
            updateBuilder = null;
            if (updateStatus == 0)
            {
                var logger = new AuditLogger();
                // The edit audit entry uses the Modify order and records editId, the id after the
                // edit.
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043527697), string.Empty, editId, string.Empty, AuditLogger.SortOrder.Modify, AccessChecker.ModuleName, string.Empty, editUserName, AppConfig.SystemUserName, System.DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, updateError);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs the same add and edit flow as ImportRecords, with these differences. In add mode, a
    /// caller holding the ServerDate permission gets the entry date from
    /// SalesRepository.ReadServerDate instead of the request. The duplicate-id message has its own
    /// leading string. Success returns the record id after SecondaryKey. In edit mode, one header
    /// column written differs from ImportRecords.
    /// </summary>
    public string SyncRecords(string payload)
    {
        CommandBuilder updateBuilder;
        CommandBuilder insertBuilder;
        System.Data.DataRow editHeader;
        string result = string.Empty;
        System.Data.DataRow newHeader;
        string newId;
        string editId;
        JournalEntryWriter journal;
        int editLineNumber;
        System.Data.DataTable lines;
        string remark;
        string editRemark;
        System.Data.DataSet request;
        int mode;
        System.Data.DataTable headers;
        AccessChecker access;
        System.DateTime entryDate;
        int insertLineNumber;
        string accessMessage;
        string description;
        decimal headerAmount;
        decimal lineAmount;
        string originalId;
        System.DateTime editDate;
        string editDescription;
        decimal editHeaderAmount;
        System.Data.DataTable existingLines;
        string existingLineId;
        decimal editLineAmount;
        string lineId;
        string errorText = string.Empty;
        var numbering = new SequenceNumbering(StringTable.Get(1043529590));
        journal = new JournalEntryWriter();
        // The repository is consulted only for the server date in add mode.
        var repository = new SalesRepository();
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // Parsing goes through ZALVATECJsonDataset, as in ImportRecords, and the mode, header and
        // line tables are read from the result.
        obvimex.Utils.ZALVATECJsonDataset jsonDataset = new obvimex.Utils.ZALVATECJsonDataset(invoker.DecryptText(payload, true));
        request = jsonDataset.ToDataset();
        System.Data.DataTable requestInfo = request.Tables[StringTable.Get(1043516561)];
        mode = -1;
        // The last request row sets the mode; with no rows it stays -1 and neither branch runs.
        foreach (System.Data.DataRow requestRow in requestInfo.Rows)
        {
            mode = ValueConverter.ToInt(requestRow[StringTable.Get(1043527120)]);
        }

        string insertError;
        string lineKey;
        string editUserName;
        string editAccountCode;
        string updateError;
        string updatedLineKey;
        string insertedLineKey;
        headers = request.Tables[StringTable.Get(1043529243)];
        lines = request.Tables[StringTable.Get(1043529537)];
        // Same empty-table checks as ImportRecords, in the same order and with the same messages.
        if (headers.Rows.Count == 0)
        {
            result = StringTable.Get(1043526532);
            return result;
        }

        if (lines.Rows.Count == 0)
        {
            result = StringTable.Get(1043527105);
            return result;
        }

        // As in ImportRecords, this AccountLookup is created and not kept.
        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        access = new AccessChecker();
        accessMessage = string.Empty;
        string newUserName;
        string accountCode;
        // Add mode checks the Add permission first and returns the prefixed checker message when
        // it is denied.
        if (mode == ValueConverter.AddMode)
        {
            if (!access.HasAccess(StringTable.Get(1043529571), AccessChecker.PostingMode.Add, out accessMessage))
            {
                result = StringTable.Get(1043521496) + accessMessage;
                return result;
            }

            newHeader = headers.Rows[0];
            newId = ValueConverter.ToText(newHeader[StringTable.Get(1043516248)]);
            newUserName = ValueConverter.ToText(newHeader[StringTable.Get(1043527082)]);
            // When the header id equals the special value, a generated number replaces it. Because
            // success returns the id, the caller learns the generated number from the reply.
            if (newId.Trim().Equals(StringTable.Get(1043527165)))
            {
                newId = numbering.BuildNumber();
            }

            var lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // The duplicate check works as in ImportRecords, but the message starts with the
            // string from StringTable.Get(1043527146).
            if (lookup.FoundOnTable(StringTable.Get(1043529243), StringTable.Get(1043516248), newId) == 1)
            {
                result = StringTable.Get(1043527146) + newId + StringTable.Get(1043527066);
                return result;
            }

            entryDate = ValueConverter.ToDateTime(newHeader[StringTable.Get(1043514035)]);
            // Lacking the ServerDate permission does not stop the insert; it only keeps the date
            // from the request, and accessMessage is simply overwritten. The chosen date feeds
            // both the header row and SetFields, so the header and journal carry the same date.
            if (access.HasAccess(StringTable.Get(1043529571), AccessChecker.PostingMode.ServerDate, out accessMessage))
            {
                entryDate = repository.ReadServerDate();
            }

            description = ValueConverter.ToText(newHeader[StringTable.Get(1043529480)]);
            remark = ValueConverter.ToText(newHeader[StringTable.Get(1043514025)]);
            accountCode = ValueConverter.ToText(newHeader[StringTable.Get(1043513944)]);
            headerAmount = ValueConverter.ToDecimal(newHeader[StringTable.Get(1043513866)]);
            // Batches are queued in a fixed order on one builder: the header insert, then the
            // header's journal entry, then each line insert followed by that line's journal entry.
            insertBuilder = new CommandBuilder();
            insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043529243));
            insertBuilder.AddField(StringTable.Get(1043514066), newId);
            insertBuilder.AddField(StringTable.Get(1043529535), description);
            insertBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(newHeader[StringTable.Get(1043513944)]));
            insertBuilder.AddField(StringTable.Get(1043529518), entryDate);
            insertBuilder.AddField(StringTable.Get(1043527441), ValueConverter.ToText(newHeader[StringTable.Get(1043527441)]));
            insertBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(newHeader[StringTable.Get(1043513930)]));
            insertBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(newHeader[StringTable.Get(1043513885)]));
            insertBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(newHeader[StringTable.Get(1043514025)]));
            insertBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(newHeader[StringTable.Get(1043513866)]));
            insertBuilder.AddField(StringTable.Get(1043527896), ValueConverter.ToDecimal(newHeader[StringTable.Get(1043527896)]));
            insertBuilder.AddField(StringTable.Get(1043527881), ValueConverter.ToText(newHeader[StringTable.Get(1043527881)]));
            insertBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
            insertBuilder.EndBatch();
            // The journal counter starts at 1 and is shared by ref with every journal call for
            // this record.
            int journalLine = 1;
            journal.SetFields(newId, entryDate, description, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, 1m, StringTable.Get(1043513673), remark);
            if (headerAmount > 0m)
            {
                journal.WriteAmountLinesWithTag(accountCode, StringTable.Get(1043513362), headerAmount, remark, ref journalLine, ref insertBuilder);
            }

            insertLineNumber = 0;
            // The counter is incremented before use, so the first line gets number 1.
            foreach (System.Data.DataRow line in lines.Rows)
            {
                insertLineNumber++;
                lineAmount = ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]);
                remark = ValueConverter.ToText(line[StringTable.Get(1043514025)]);
                // The line key is built as in ImportRecords: id, system user, ticks and line
                // number, with the line number keeping keys distinct when ticks repeat.
                lineKey = newId + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + insertLineNumber.ToString();
                insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537));
                insertBuilder.AddField(StringTable.Get(1043514087), lineKey);
                insertBuilder.AddField(StringTable.Get(1043527925), insertLineNumber);
                insertBuilder.AddField(StringTable.Get(1043514066), newId);
                insertBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(line[StringTable.Get(1043513944)]));
                insertBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                insertBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(line[StringTable.Get(1043513930)]));
                insertBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(line[StringTable.Get(1043513885)]));
                insertBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(line[StringTable.Get(1043514025)]));
                insertBuilder.AddField(StringTable.Get(1043527911), System.DateTime.Now);
                insertBuilder.EndBatch();
                if (lineAmount > 0m)
                {
                    journal.WriteAmountLinesWithTag(ValueConverter.ToText(line[StringTable.Get(1043513944)]), StringTable.Get(1043513410), lineAmount, remark, ref journalLine, ref insertBuilder);
                }
            }

            insertError = string.Empty;
            // Everything queued above is sent in this one call, and a status of 0 is the only
            // success.
            int insertStatus = insertBuilder.Execute(out insertError);
            insertBuilder = null;
            if (insertStatus == 0)
            {
                var logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043527825), string.Empty, newId, string.Empty, AuditLogger.SortOrder.Create, AccessChecker.ModuleName, string.Empty, newUserName, AppConfig.SystemUserName, System.DateTime.Now);
                // Success returns newId, which may be a generated number rather than the id the
                // request carried.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, newId);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, insertError);
            }
        }
        else if (mode == ValueConverter.EditMode)
        {
            // Edit mode needs the Edit permission, and a denial is reported as in add mode.
            if (!access.HasAccess(StringTable.Get(1043529571), AccessChecker.PostingMode.Edit, out accessMessage))
            {
                result = StringTable.Get(1043521496) + accessMessage;
                return result;
            }

            editHeader = headers.Rows[0];
            editId = ValueConverter.ToText(editHeader[StringTable.Get(1043516248)]);
            // originalId finds the stored record, while editId is written in its place, so the
            // record's id can change.
            originalId = ValueConverter.ToText(editHeader[StringTable.Get(1043526991)]);
            editUserName = ValueConverter.ToText(editHeader[StringTable.Get(1043527082)]);
            editDate = ValueConverter.ToDateTime(editHeader[StringTable.Get(1043514035)]);
            editDescription = ValueConverter.ToText(editHeader[StringTable.Get(1043529480)]);
            editRemark = ValueConverter.ToText(editHeader[StringTable.Get(1043514025)]);
            editAccountCode = ValueConverter.ToText(editHeader[StringTable.Get(1043513944)]);
            editHeaderAmount = ValueConverter.ToDecimal(editHeader[StringTable.Get(1043513866)]);
            // The header update is queued first on the builder and carries a condition on the id
            // column equal to originalId.
            updateBuilder = new CommandBuilder();
            updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043529243));
            updateBuilder.AddField(StringTable.Get(1043514066), editId);
            updateBuilder.AddField(StringTable.Get(1043529535), editDescription);
            updateBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(editHeader[StringTable.Get(1043513944)]));
            updateBuilder.AddField(StringTable.Get(1043529518), editDate);
            updateBuilder.AddField(StringTable.Get(1043527441), ValueConverter.ToText(editHeader[StringTable.Get(1043527441)]));
            updateBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(editHeader[StringTable.Get(1043513930)]));
            updateBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(editHeader[StringTable.Get(1043513885)]));
            updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(editHeader[StringTable.Get(1043514025)]));
            updateBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(editHeader[StringTable.Get(1043513866)]));
            updateBuilder.AddField(StringTable.Get(1043527896), ValueConverter.ToDecimal(editHeader[StringTable.Get(1043527896)]));
            // This position writes the column named by StringTable.Get(1043527689), read from the
            // header under the same name. In ImportRecords the matching position uses
            // StringTable.Get(1043527881).
            updateBuilder.AddField(StringTable.Get(1043527689), ValueConverter.ToText(editHeader[StringTable.Get(1043527689)]));
            updateBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
            updateBuilder.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), originalId, string.Empty);
            updateBuilder.EndBatch();
            int journalLine = 1;
            journal.SetFields(editId, editDate, editDescription, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, 1m, StringTable.Get(1043513673), editRemark);
            // WriteTwoFieldRecord receives originalId and the edited description, and is queued
            // before any new journal lines.
            journal.WriteTwoFieldRecord(originalId, editDescription, ref updateBuilder);
            if (editHeaderAmount > 0m)
            {
                journal.WriteAmountLinesWithTag(editAccountCode, StringTable.Get(1043513362), editHeaderAmount, editRemark, ref journalLine, ref updateBuilder);
            }

            // Stored lines are read by originalId. A failed read returns
            // ConcatWithSeparator(DefaultKey, error) before Execute is called.
            var existingCommand = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043527817) };
            existingCommand.AddParameter(StringTable.Get(1043515707), originalId);
            existingLines = null;
            if (existingCommand.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref existingLines, out errorText, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            }

            if (existingLines != null)
            {
                // Any stored line whose key is missing from the incoming lines is queued for
                // deletion ahead of the line updates and inserts.
                foreach (System.Data.DataRow existingLine in existingLines.Rows)
                {
                    existingLineId = ValueConverter.ToText(existingLine[StringTable.Get(1043514087)]);
                    if (ValueConverter.IndexOfRow(lines, StringTable.Get(1043514087), existingLineId) == -1)
                    {
                        updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043529537));
                        updateBuilder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingLineId, string.Empty);
                        updateBuilder.EndBatch();
                    }
                }
            }

            // Lines are renumbered from 1 in incoming order, and the counter is incremented at the
            // end of each pass.
            editLineNumber = 1;
            foreach (System.Data.DataRow line in lines.Rows)
            {
                editLineAmount = ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]);
                lineId = ValueConverter.ToText(line[StringTable.Get(1043527328)]);
                editRemark = ValueConverter.ToText(line[StringTable.Get(1043514025)]);
                // The status value picks one of three commands: a full rewrite with a new key, an
                // insert, or a renumbering update matched by lineId.
                if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260)))
                {
                    updatedLineKey = editId + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + editLineNumber.ToString();
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043529537));
                    updateBuilder.AddField(StringTable.Get(1043514087), updatedLineKey);
                    updateBuilder.AddField(StringTable.Get(1043527925), editLineNumber);
                    updateBuilder.AddField(StringTable.Get(1043514066), editId);
                    updateBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(line[StringTable.Get(1043513944)]));
                    updateBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    updateBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(line[StringTable.Get(1043513930)]));
                    updateBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(line[StringTable.Get(1043513885)]));
                    updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(line[StringTable.Get(1043514025)]));
                    updateBuilder.AddField(StringTable.Get(1043527911), System.DateTime.Now);
                    updateBuilder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
                    updateBuilder.EndBatch();
                }
                else if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240)))
                {
                    insertedLineKey = editId + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + editLineNumber.ToString();
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537));
                    updateBuilder.AddField(StringTable.Get(1043514087), insertedLineKey);
                    updateBuilder.AddField(StringTable.Get(1043527925), editLineNumber);
                    updateBuilder.AddField(StringTable.Get(1043514066), editId);
                    updateBuilder.AddField(StringTable.Get(1043513944), ValueConverter.ToText(line[StringTable.Get(1043513944)]));
                    updateBuilder.AddField(StringTable.Get(1043513866), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    updateBuilder.AddField(StringTable.Get(1043513930), ValueConverter.ToText(line[StringTable.Get(1043513930)]));
                    updateBuilder.AddField(StringTable.Get(1043513885), ValueConverter.ToDecimal(line[StringTable.Get(1043513885)]));
                    updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(line[StringTable.Get(1043514025)]));
                    updateBuilder.AddField(StringTable.Get(1043527911), System.DateTime.Now);
                    updateBuilder.EndBatch();
                }
                else
                {
                    // Lines with any other status still receive the new line number and editId.
                    updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043529537));
                    updateBuilder.AddField(StringTable.Get(1043527925), editLineNumber);
                    updateBuilder.AddField(StringTable.Get(1043514066), editId);
                    updateBuilder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
                    updateBuilder.EndBatch();
                }

                // A journal entry is queued for each line with a positive amount, whatever its
                // status.
                if (editLineAmount > 0m)
                {
                    journal.WriteAmountLinesWithTag(ValueConverter.ToText(line[StringTable.Get(1043513944)]), StringTable.Get(1043513410), editLineAmount, editRemark, ref journalLine, ref updateBuilder);
                }

                editLineNumber++;
            }

            updateError = string.Empty;
            // All queued commands for the edit run in this single Execute.
            int updateStatus = updateBuilder.Execute(out updateError);
            updateBuilder = null;
            if (updateStatus == 0)
            {
                var logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043527697), string.Empty, editId, string.Empty, AuditLogger.SortOrder.Modify, AccessChecker.ModuleName, string.Empty, editUserName, AppConfig.SystemUserName, System.DateTime.Now);
                // Success returns editId, the id as written, which differs from originalId when
                // the edit renamed the record.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, editId);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, updateError);
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes every record listed in the request. For each row it queues a delete of the lines and
    /// then the header matching the record id, plus a WriteTwoFieldRecord entry, and runs them with
    /// that record's own Execute. Records are handled one by one, so a failure neither stops the
    /// loop nor affects records already deleted. The encrypted reply holds a table listing only the
    /// failures.
    /// </summary>
    public string ValidateRecords(string payload)
    {
        CommandBuilder builder;
        System.Data.DataTable failures;
        string recordId;
        System.Data.DataRow failureRow;
        string json = string.Empty;
        System.Data.DataSet output = new System.Data.DataSet(StringTable.Get(1043516645));
        var invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // Parsed with JsonConvert, as in the read methods. The table named by
        // StringTable.Get(1043527194) must be present in the request.
        var request = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(payload, true));
        System.Data.DataTable records = request.Tables[StringTable.Get(1043527194)];
        // The failures table is returned even when it is empty. An empty table means each listed
        // record's Execute returned 0.
        failures = new System.Data.DataTable(StringTable.Get(1043527177));
        failures.Columns.Add(StringTable.Get(1043527229));
        failures.Columns.Add(StringTable.Get(1043527249));
        failures.Columns.Add(StringTable.Get(1043527210));
        string encrypted;
        foreach (System.Data.DataRow record in records.Rows)
        {
            recordId = ValueConverter.ToText(record[StringTable.Get(1043516248)]);
            var userName = ValueConverter.ToText(record[StringTable.Get(1043527082)]);
            // A new builder for each record keeps each record's deletes in their own Execute call.
            builder = new CommandBuilder();
            // Lines are queued before the header, and both deletes match the record-id column
            // using the operator string used elsewhere.
            builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043529537));
            builder.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), recordId, string.Empty);
            builder.EndBatch();
            builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043529243));
            builder.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), recordId, string.Empty);
            builder.EndBatch();
            // Each record gets a fresh JournalEntryWriter. Its WriteTwoFieldRecord call receives
            // the record id and the system user name rather than a description.
            JournalEntryWriter journal = new JournalEntryWriter();
            journal.WriteTwoFieldRecord(recordId, AppConfig.SystemUserName, ref builder);
            string errorText = string.Empty;
            // The deletes and the journal record for this one record go through this call, and 0
            // is success.
            int status = builder.Execute(out errorText);
            builder = null;
            // A successful deletion logs an audit entry with the Remove order and the user name
            // taken from the request row.
            if (status == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043527733), string.Empty, recordId, string.Empty, AuditLogger.SortOrder.Remove, AccessChecker.ModuleName, string.Empty, userName, AppConfig.SystemUserName, System.DateTime.Now);
            }
            else
            {
                // A failure row stores the record id, the literal 1 in the status column and the
                // error text returned by Execute.
                failureRow = failures.NewRow();
                failureRow[StringTable.Get(1043527229)] = recordId;
                failureRow[StringTable.Get(1043527249)] = 1;
                failureRow[StringTable.Get(1043527210)] = errorText;
                failures.Rows.Add(failureRow);
            }
        }

        // The reply holds only the failures table, prefixed and encrypted in the same way as the
        // other read replies.
        output.Tables.Add(failures);
        json = Newtonsoft.Json.JsonConvert.SerializeObject(output, Newtonsoft.Json.Formatting.Indented);
        encrypted = invoker.EncryptText(json, true);
        return StringTable.Get(1043516894) + encrypted;
    }
}
