/*
 * Answers encrypted requests from a remote caller. Each public method decrypts a JSON DataSet
 * parameter with RemoteInvoker and then does one of three things: reads a page of rows or a
 * document's header and line tables, saves a new or edited document with its dependent records, or
 * deletes listed documents after queuing reversal records. Read methods run SQL through gXData,
 * add the result tables to a DataSet, serialize it with Newtonsoft.Json, encrypt it with the same
 * invoker and put a StringTable prefix in front. Write methods queue batches on one CommandBuilder
 * that SalesRepository, JournalEntryWriter and the private helpers extend by ref, and nothing is
 * written until Execute runs. Errors return as TextConstants.ConcatWithSeparator text or a
 * StringTable prefix plus a message, without encryption.
 */
using obvimex;
using System;
using System.Data;
using gXData = Pelvonor.Database.XData;

internal sealed class PagedQueryBuilder
    {        
        /// <summary>
        /// Set by GetPagedRows to the page count it computed from the row total; no other shown
        /// method reads it.
        /// </summary>
        private long totalPages;
        /// <summary>
        /// Zero-based page index taken from the request in GetPagedRows. It lives on the instance,
        /// so if a request carries no parameter rows, the value left by the previous call on this
        /// instance is used.
        /// </summary>
        private int currentPage;

        /// <summary>
        /// Does no setup; GetPagedRows sets both fields itself.
        /// </summary>
        public PagedQueryBuilder()
        {
            
        }

        /// <summary>
        /// Returns one page of rows for a document, plus a paging-info table. It counts matching
        /// rows, derives the page count, moves an out-of-range page index back to 0, then runs the
        /// page query with a size and skip count, so the rows returned always match the page index
        /// reported. The response is a StringTable prefix followed by the encrypted JSON. A failed
        /// query returns the DefaultKey-joined error text instead, unencrypted.
        /// </summary>
        public string GetPagedRows(string parameter)
        {
            string pageQuery;
            System.Data.DataTable pageTable;
            string documentNumber, pagingFilter;
            long rowCount, pageCount;
            System.Data.DataRow pageRow;
            string countQuery;
            System.Data.DataTable result;
            System.Data.DataSet dataSet;
            string errorText = string.Empty;
            pageQuery = string.Empty;
            countQuery = string.Empty;
            string json = string.Empty;
            RemoteInvoker invoker;
            // StringTable text spliced into the shared filter below; ImportRecords and
            // BuildStatusReport read the same entry.
            string statusValue = StringTable.att(1043469165);
            rowCount = 0L;
            pageCount = 0L;
            // Every reply DataSet in this class is created under this same StringTable name.
            dataSet = new System.Data.DataSet(StringTable.att(1043516645));
            invoker = new RemoteInvoker(AppConfig.ServiceUrl);
            // get param
            System.Data.DataTable parameters = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(parameter, true)).Tables[StringTable.att(1043516561)];
            // Stays empty if the parameter table has no rows.
            documentNumber = string.Empty;
            // Each row overwrites both values, so only the last parameter row counts.
            foreach (System.Data.DataRow row in parameters.Rows)
            {
                documentNumber = ValueConverter.ToText(row[StringTable.att(1043517217)]);
                currentPage = ValueConverter.ToInt(row[StringTable.att(1043515603)]);
            }

            // get query
            pagingFilter = string.Empty;
            // The count and page queries start from different texts, but both get the same filter
            // appended next, so the total and the page cover the same rows.
            pageQuery = StringTable.att(1043469076);
            countQuery = StringTable.att(1043471589);
            pagingFilter += StringTable.att(1043471523);
            // statusValue goes into the SQL as text, not as a bound parameter.
            pagingFilter = pagingFilter + StringTable.att(1043471378) + statusValue + StringTable.att(1043519236);
            pageQuery += pagingFilter;
            countQuery += pagingFilter;

            gXData countData = new gXData(DatabaseContext.Connection);
            result = null;
            countData.SQLCommand = countQuery;
            // documentNumber is wrapped on both sides by the same StringTable text and bound twice
            // under two parameter names, once for each place the filter uses it.
            countData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + documentNumber + StringTable.att(1043515688));
            countData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + documentNumber + StringTable.att(1043515688));
            // A return value above 0 counts as failure. The method stops here, and nothing has
            // been added to the DataSet yet.
            if (countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref result, out errorText, true) > 0)
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);

            // An empty count result leaves rowCount at 0, which gives 0 pages below.
            if (result.Rows.Count > 0)
                rowCount = System.Convert.ToInt64(result.Rows[0][StringTable.att(1043516129)]);

            // Rounds the page count up. With PageSize 20, 40 rows give 40/20 = 2 pages, while 45
            // rows leave remainder 5 and give 45/20 + 1 = 2 + 1 = 3 pages.
            if (rowCount % AppConfig.PageSize == 0L)
                pageCount = rowCount / AppConfig.PageSize;
            else
                pageCount = rowCount / AppConfig.PageSize + 1L;

            // Recorded before the page index is checked; nothing later in this method changes it.
            totalPages = pageCount;

            // A page past the last one is reset to the first. With 3 pages, index 3 gives 3+1 > 3
            // and becomes 0, while index 2 stays. With 0 rows, index 0 gives 1 > 0 and stays 0.
            if (currentPage + 1 > pageCount)
            {
                currentPage = 0;
            }

            // set paging data
            pageTable = new System.Data.DataTable(StringTable.att(1043516561));
            // The info table shares the request table's name and is added to the DataSet first, so
            // it comes before the rows table in the JSON.
            pageTable.Columns.Add(StringTable.att(1043516141));
            pageTable.Columns.Add(StringTable.att(1043516056), typeof(long));
            pageTable.Columns.Add(StringTable.att(1043515603), typeof(int));
            pageTable.Columns.Add(StringTable.att(1043516041), typeof(long));
            pageRow = pageTable.NewRow();
            pageRow[StringTable.att(1043516141)] = documentNumber;
            pageRow[StringTable.att(1043516056)] = rowCount;
            // Stores the index after the reset above, so the caller sees the page actually
            // returned and not the one it asked for.
            pageRow[StringTable.att(1043515603)] = currentPage;
            // Total page count from the rounding above, for example 3 for 45 rows at 20 per page.
            pageRow[StringTable.att(1043516041)] = pageCount;
            pageTable.Rows.Add(pageRow);
            dataSet.Tables.Add(pageTable);

            pageQuery += StringTable.att(1043471367);
            // Page size and skip count are spliced into the SQL as text. The skip count is
            // currentPage times PageSize: page 2 at size 20 skips 40 rows.
            pageQuery = pageQuery + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (currentPage * AppConfig.PageSize).ToString() + StringTable.att(1043521293);

            gXData pageData = new gXData(DatabaseContext.Connection);
            result = null;
            pageData.SQLCommand = pageQuery;
            // Binds the same wrapped document number as the count query, but under the page
            // query's own two parameter names.
            pageData.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + documentNumber + StringTable.att(1043515688));
            pageData.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + documentNumber + StringTable.att(1043515688));
            // A failure here returns only the error; the paging table built above is dropped.
            if (pageData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref result, out errorText, true) > 0)
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);

            // Added after the paging table, so the reply holds the info table first and the rows
            // second.
            dataSet.Tables.Add(result);

            // serialize
            json = Newtonsoft.Json.JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);

            // encrypt
            string encrypted = invoker.EncryptText(json, true);

            // Success replies are this StringTable prefix plus the encrypted JSON; the error
            // replies above have neither.
            return StringTable.att(1043516894) + encrypted;
        }

        /// <summary>
        /// Returns a document's header rows and then its line rows as two tables in one encrypted
        /// DataSet. submitType chooses which of two SQL fragments goes into the line query. The
        /// first query that fails stops the method and returns its error text unencrypted.
        /// </summary>
        public string GetRelatedRecords(string parameter)
        {
            string query;
            System.Data.DataTable table;
            System.Data.DataSet dataSet;
            string documentNumber;
            string errorText = string.Empty;
            query = string.Empty;
            string json = string.Empty;
            dataSet = new System.Data.DataSet(StringTable.att(1043516645));
            // get param
            RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
            System.Data.DataTable parameters = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(parameter, true)).Tables[StringTable.att(1043516561)];
            documentNumber = string.Empty;
            string submitType = string.Empty;
            // As in GetPagedRows, the last parameter row sets both values.
            foreach (System.Data.DataRow row in parameters.Rows)
            {
                documentNumber = ValueConverter.ToText(row[StringTable.att(1043516248)]);
                submitType = ValueConverter.ToText(row[StringTable.att(1043504206)]);
            }

            query = StringTable.att(1043471407);
            gXData headerData = new gXData(DatabaseContext.Connection);
            table = null;
            headerData.SQLCommand = query;
            // Unlike the paging queries, the document number is bound here as it stands, with no
            // wrapping text.
            headerData.AddParameter(StringTable.att(1043515707), documentNumber);
            if (headerData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043471729), ref table, out errorText, true) > 0)
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            // The header table is added first and the line table second, so the caller can rely on
            // that order.
            dataSet.Tables.Add(table);

            // Reset so the next ref call starts from null, as the header query did, instead of
            // holding the header table already in the DataSet.
            table = null;
            // The StringTable entry compared here is the same one FindMatchingRecord looks for in
            // status rows. If they match one fragment is used, otherwise the other.
            string sourceFilter = submitType.Equals(StringTable.att(1043513850)) ? StringTable.att(1043488881) : StringTable.att(1043521293);
            // The chosen fragment is spliced between two fixed query parts as text.
            query = StringTable.att(1043471713) + sourceFilter + StringTable.att(1043472001);
            gXData detailData = new gXData(DatabaseContext.Connection);
            detailData.SQLCommand = query;
            detailData.AddParameter(StringTable.att(1043515707), documentNumber);
            if (detailData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043472347), ref table, out errorText, true) > 0)
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            dataSet.Tables.Add(table);

            // serialize
            json = Newtonsoft.Json.JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);

            // encrypt
            string encrypted = invoker.EncryptText(json, true);

            return StringTable.att(1043516894) + encrypted;
        }
        
        /// <summary>
        /// Looks up the stored status of each row's key and returns a message as soon as one status
        /// equals a given StringTable entry. An empty string means no row matched, and it is also
        /// the result for a null table. mode picks which column is read and which query and
        /// parameter are used, and it also appears inside the returned message.
        /// </summary>
        public string FindMatchingRecord(System.Data.DataTable rows, string mode)
        {
            gXData data;
            string query;
            string message = string.Empty;
            string journalNumber;
            string orderNumber = string.Empty;
            journalNumber = string.Empty;
            query = string.Empty;
            if (rows == null)
                return message;
            foreach (System.Data.DataRow row in rows.Rows)
            {
                // A new gXData per row, so each query carries only that row's single parameter.
                data = new gXData(DatabaseContext.Connection);
                // This mode reads the item column of each row, while the other two read the
                // journal column.
                if (mode == StringTable.att(1043495124))
                {
                    orderNumber = ValueConverter.ToText(row[StringTable.att(1043522239)]);
                    query = StringTable.att(1043495196);
                    data.SQLCommand = query;
                    data.AddParameter(StringTable.att(1043503529), orderNumber);
                }
                else if (mode == StringTable.att(1043495646))
                {
                    journalNumber = ValueConverter.ToText(row[StringTable.att(1043516248)]);
                    query = StringTable.att(1043472331);
                    data.SQLCommand = query;
                    data.AddParameter(StringTable.att(1043529131), journalNumber);
                }
                else if (mode == StringTable.att(1043495111))
                {
                    journalNumber = ValueConverter.ToText(row[StringTable.att(1043516248)]);
                    query = StringTable.att(1043472252);
                    data.SQLCommand = query;
                    data.AddParameter(StringTable.att(1043529131), journalNumber);
                }
                System.Data.DataTable statusTable = null;
                // The return code is not checked here, unlike the ErrTxt calls elsewhere.
                data.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref statusTable, true);
                foreach (System.Data.DataRow statusRow in statusTable.Rows)
                {
                    // The first matching status row ends the whole search, so later rows are never
                    // queried.
                    if (ValueConverter.ToText(statusRow[StringTable.att(1043497247)]) == StringTable.att(1043513850))
                    {
                        // The mode text sits between two fixed StringTable parts of the message.
                        message = StringTable.att(1043495821) + mode + StringTable.att(1043495865);
                        return message;
                    }
                }
            }
            return message;
        }

        /// <summary>
        /// Saves one document from the decrypted request, inserting it when the parameter mode
        /// equals AddMode and updating it when mode equals EditMode. Before building any command,
        /// two procedure checks, non-empty header and line tables, two FindMatchingRecord checks
        /// and an access check must pass. Each branch then queues header, line, repository, linked
        /// and journal records on one CommandBuilder and runs them in one Execute. If mode matches
        /// neither value, the result stays an empty string.
        /// </summary>
        public string ImportRecords(string parameter)
        {
            CommandBuilder updateCommand;
            string result = string.Empty;
            CommandBuilder insertCommand;
            string message;
            string errorText = string.Empty;
            string accountCode = string.Empty;
            string partnerAccount = string.Empty;
            // The same StringTable entry used for the paging filter, passed here to both procedure
            // checks and to the number generator.
            string statusValue = StringTable.att(1043469165);
            string accessMessage;

            ProcedureInvoker procedureInvoker = new ProcedureInvoker(DatabaseContext.Connection);
            // Both procedure calls take the same arguments and both must succeed; they run before
            // the parameter is even decrypted.
            if (!procedureInvoker.TryExecuteScript(StringTable.att(1043471729), StringTable.att(1043516248), StringTable.att(1043527441), statusValue, out errorText))
            {
                result = StringTable.att(1043521496) + errorText;
                return result;
            }
            // A failure here returns the same prefix-plus-error form as the first check.
            if (!procedureInvoker.TryRunScript(StringTable.att(1043471729), StringTable.att(1043516248), StringTable.att(1043527441), statusValue, out errorText))
            {
                result = StringTable.att(1043521496) + errorText;
                return result;
            }

            SequenceNumbering numbering = new SequenceNumbering(statusValue);
            JournalEntryWriter journalWriter = new JournalEntryWriter();
            SalesRepository repository = new SalesRepository();

            // get param
            RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
            // Parses through ZALVATECJsonDataset, whereas the other public methods deserialize
            // with JsonConvert directly.
            obvimex.Utils.ZALVATECJsonDataset jsonDataset = new obvimex.Utils.ZALVATECJsonDataset(invoker.DecryptText(parameter, true));
            System.Data.DataSet dataSet = jsonDataset.ToDataset();
            System.Data.DataTable parameters = dataSet.Tables[StringTable.att(1043516561)];
            // If the parameter table has no rows, mode stays -1. Unless that equals AddMode or
            // EditMode, no branch runs and an empty result comes back.
            int mode = -1;
            foreach (System.Data.DataRow row in parameters.Rows)
            {
                mode = ValueConverter.ToInt(row[StringTable.att(1043527120)]);
            }

            System.Data.DataTable headerTable = dataSet.Tables[StringTable.att(1043471729)];
            System.Data.DataTable detailTable = dataSet.Tables[StringTable.att(1043472347)];
            // Checked before any database lookup; without at least one header row and one line row
            // the method returns at once.
            if (headerTable.Rows.Count == 0)
            {
                result = StringTable.att(1043526532);
                return result;
            }
            if (detailTable.Rows.Count == 0)
            {
                result = StringTable.att(1043527105);
                return result;
            }

            // Each returned message goes back as it stands, without the error prefix used for
            // access failures.
            message = FindMatchingRecord(detailTable, StringTable.att(1043495124));
            if (message != string.Empty)
            {
                result = message;
                return result;
            }
            // Checks the journal-number column of the same rows, using the third query mode.
            message = FindMatchingRecord(detailTable, StringTable.att(1043495111));
            if (message != string.Empty)
            {
                result = message;
                return result;
            }

            // Built with the system user name; bkx is called on it for each account when HintTitle
            // matches.
            AccountLookup accountLookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
            AccessChecker accessChecker = new AccessChecker();
            accessMessage = string.Empty;

            // Insert path. Only the first header row is used, and each incoming line becomes a new
            // line row with a new id.
            if (mode == ValueConverter.AddMode)
            {
                // Checks the Create posting mode; a refusal returns the prefix plus the checker's
                // message.
                if (!accessChecker.HasAccess(StringTable.att(1043470519), AccessChecker.PostingMode.Create, out accessMessage))
                {
                    result = StringTable.att(1043521496) + accessMessage;
                    return result;
                }
                System.Data.DataRow header = headerTable.Rows[0];
                string docNumber = ValueConverter.ToText(header[StringTable.att(1043516248)]);
                // When the trimmed number equals this StringTable entry, numbering (created with
                // statusValue) builds a new one. That generated number is what the success reply
                // returns.
                if (docNumber.Trim().Equals(StringTable.att(1043527165)))
                {
                    docNumber = numbering.BuildNumber();
                }
                gXData lookupData = new gXData(DatabaseContext.Connection);
                // FoundOnTable returning 1 means the number already exists, so the insert is
                // refused before anything is queued.
                if (lookupData.FoundOnTable(StringTable.att(1043471729), StringTable.att(1043516248), docNumber) == 1)
                {
                    result = StringTable.att(1043529490) + docNumber + StringTable.att(1043527066);
                    return result;
                }
                DateTime docDate = ValueConverter.ToDateTime(header[StringTable.att(1043514035)]);
                // If the ServerDate mode is granted, the server's date replaces the date sent in
                // the header.
                if (accessChecker.HasAccess(StringTable.att(1043470519), AccessChecker.PostingMode.ServerDate, out accessMessage))
                {
                    docDate = repository.ReadServerDate();
                }
                string description = ValueConverter.ToText(header[StringTable.att(1043529480)]);
                string sourceAccount = ValueConverter.ToText(header[StringTable.att(1043495049)]);
                string targetAccount = ValueConverter.ToText(header[StringTable.att(1043521608)]);
                string reference = ValueConverter.ToText(header[StringTable.att(1043514025)]);
                string division = ValueConverter.ToText(header[StringTable.att(1043521749)]);
                string userName = ValueConverter.ToText(header[StringTable.att(1043527082)]);
                // With this HintTitle, both header accounts must map through bkx to non-empty
                // codes, or the import stops before any command is built.
                if (AppConfig.HintTitle == StringTable.att(1043517263))
                {
                    accountCode = accountLookup.bkx(sourceAccount);
                    partnerAccount = accountLookup.bkx(targetAccount);
                    if (accountCode.Equals(string.Empty) || partnerAccount.Equals(string.Empty))
                    {
                        message = StringTable.att(1043470507);
                        result = StringTable.att(1043521496) + message;
                        return result;
                    }
                }

                // Every later batch, including those queued by repository, QueueLinkedEntries and
                // journalWriter, goes into this one builder, and nothing runs until Execute.
                insertCommand = new CommandBuilder();
                insertCommand.BeginTransaction();
                insertCommand.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043471729));
                insertCommand.AddField(StringTable.att(1043514066), docNumber);
                insertCommand.AddField(StringTable.att(1043529535), description);
                insertCommand.AddField(StringTable.att(1043521627), ValueConverter.ToText(header[StringTable.att(1043521608)]));
                insertCommand.AddField(StringTable.att(1043495066), ValueConverter.ToText(header[StringTable.att(1043495049)]));
                insertCommand.AddField(StringTable.att(1043529518), docDate);
                insertCommand.AddField(StringTable.att(1043521749), division);
                insertCommand.AddField(StringTable.att(1043521743), ValueConverter.ToText(header[StringTable.att(1043514025)]));
                insertCommand.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(header[StringTable.att(1043521987)]));
                insertCommand.AddField(StringTable.att(1043521790), ValueConverter.ToText(header[StringTable.att(1043527881)]));
                // A server timestamp is stored rather than any time sent by the caller.
                insertCommand.AddField(StringTable.att(1043526518), System.DateTime.Now);
                insertCommand.AddField(StringTable.att(1043470436), false);
                insertCommand.AddField(StringTable.att(1043470363), null);
                if (AppConfig.HintTitle == StringTable.att(1043517263))
                {
                    // The partner account column is written only under the same HintTitle that
                    // required it to be non-empty above.
                    insertCommand.AddField(StringTable.att(1043470345), partnerAccount);
                }
                insertCommand.EndBatch();

                // Incremented before use, so the first line is numbered 1.
                int lineNumber = 0;
                foreach (System.Data.DataRow detail in detailTable.Rows)
                {
                    lineNumber++;
                    decimal rate = ValueConverter.ToDecimal(detail[StringTable.att(1043492152)]);
                    string lineType = ValueConverter.ToText(detail[StringTable.att(1043527441)]);
                    // The line id joins the document number, the system user, the current Ticks
                    // and the line number with one separator. Lines created in the same tick still
                    // get distinct ids because their line numbers differ.
                    string lineId = docNumber + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + lineNumber.ToString();
                    insertCommand.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043472347));
                    insertCommand.AddField(StringTable.att(1043514087), lineId);
                    insertCommand.AddField(StringTable.att(1043527925), lineNumber);
                    insertCommand.AddField(StringTable.att(1043514066), docNumber);
                    insertCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(detail[StringTable.att(1043522239)]));
                    insertCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]));
                    insertCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(detail[StringTable.att(1043522171)]));
                    insertCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(detail[StringTable.att(1043522084)]));
                    insertCommand.AddField(StringTable.att(1043495082), rate);
                    insertCommand.AddField(StringTable.att(1043527911), System.DateTime.Now);
                    insertCommand.EndBatch();
                    // Moves each line's quantity between accounts: a quantity of 5 is queued as -5
                    // on the source account and +5 on the target account, both with the line's
                    // rate.
                    repository.QueueFlaggedRecordWithType(ValueConverter.ToText(detail[StringTable.att(1043522239)]), sourceAccount, ValueConverter.ToText(detail[StringTable.att(1043522171)]), decimal.MinusOne * ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]), rate, true, targetAccount, ValueConverter.ToText(detail[StringTable.att(1043522171)]), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]), rate, lineType, false, ref insertCommand);
                    // Queues a dated record per line under the new line id and the resolved
                    // document date.
                    repository.QueueDatedTypeRecordAlt(lineId, docNumber, docDate, division, lineType, sourceAccount, ValueConverter.ToText(detail[StringTable.att(1043522239)]), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]), ValueConverter.ToText(detail[StringTable.att(1043522171)]), rate, ref insertCommand);
                }
                // Passes docNumber as both the new and the original number; in add mode
                // QueueLinkedEntries does not use the original number.
                QueueLinkedEntries(docNumber, docNumber, string.Empty, ref insertCommand, mode, docDate, division, targetAccount, detailTable, false);

                // Journal line counter; WriteLinkedAmounts raises it before each line, and it is
                // raised once more before the balance line.
                int entryLine = 1;
                if (AppConfig.HintTitle == StringTable.att(1043517263))
                {
                    // Reads the balance through the same builder before it is executed. Journal
                    // lines are written only when that balance is above zero.
                    decimal balance = repository.FetchRateFromTable(docNumber, StringTable.att(1043502856), decimal.One, string.Empty, string.Empty, ref insertCommand);
                    if (balance > decimal.Zero)
                    {
                        string headerReference = ValueConverter.ToText(header[StringTable.att(1043514025)]);
                        string creditAccount = partnerAccount;
                        // Header fields are set on the writer before the linked amount lines and
                        // the closing balance line are queued.
                        journalWriter.SetFields(docNumber, docDate, description, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), reference);
                        WriteLinkedAmounts(ref insertCommand, headerReference, StringTable.att(1043495000), StringTable.att(1043513362), docDate, docNumber, accountCode, ref entryLine, ref journalWriter);
                        entryLine++;
                        // The balance is queued last, against the partner account found by bkx.
                        journalWriter.WriteAmountLine(creditAccount, StringTable.att(1043513410), balance, ref entryLine, ref insertCommand);
                    }
                }

                string executeError = string.Empty;
                // Execute returns 0 on success. The builder is released right after either way.
                int executeResult = insertCommand.Execute(out executeError);
                insertCommand = null;
                if (executeResult == 0)
                {
                    // The audit entry is written only after a successful Execute, so a failed save
                    // leaves no audit trace.
                    AuditLogger logger = new AuditLogger();
                    logger.WriteStatusEntry(AuditLogger.StatusCode.Transaction, division, StringTable.att(1043470396), string.Empty, docNumber, AuditLogger.SortOrder.Create, AccessChecker.bis, string.Empty, userName, AppConfig.SystemUserName, System.DateTime.Now);
                    // Success returns SecondaryKey joined with the final number, which lets the
                    // caller learn a generated number.
                    result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, docNumber);
                }
                else
                {
                    // On failure the TertiaryKey-joined error is returned and no audit entry is
                    // written.
                    result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
                }
            }
            else if (mode == ValueConverter.EditMode)
            {
                // Update path. Lines stored for the old number but missing from the request are
                // reversed and deleted. Lines sent with one state value are updated and re-posted,
                // lines with another are inserted, and all other lines are only renumbered.
                if (!accessChecker.HasAccess(StringTable.att(1043470519), AccessChecker.PostingMode.Edit, out accessMessage))
                {
                    result = StringTable.att(1043521496) + accessMessage;
                    return result;
                }
                System.Data.DataRow header = headerTable.Rows[0];
                string sourceAccount = ValueConverter.ToText(header[StringTable.att(1043495049)]);
                // The old accounts are needed to reverse quantities posted under the previous
                // header.
                string oldSourceAccount = ValueConverter.ToText(header[StringTable.att(1043470810)]);
                string targetAccount = ValueConverter.ToText(header[StringTable.att(1043521608)]);
                string oldTargetAccount = ValueConverter.ToText(header[StringTable.att(1043470797)]);
                string headerReference = ValueConverter.ToText(header[StringTable.att(1043514025)]);
                // When true, dated and linked records are rewritten even if the document number
                // did not change.
                bool forceRelink = ValueConverter.ToBoolean(header[StringTable.att(1043495015)]);
                if (AppConfig.HintTitle == StringTable.att(1043517263))
                {
                    accountCode = accountLookup.bkx(sourceAccount);
                    partnerAccount = accountLookup.bkx(targetAccount);
                    if (accountCode.Equals(string.Empty) || partnerAccount.Equals(string.Empty))
                    {
                        message = StringTable.att(1043470507);
                        result = StringTable.att(1043521496) + message;
                        return result;
                    }
                }
                string docNumber = ValueConverter.ToText(header[StringTable.att(1043516248)]);
                string oldDocNumber = ValueConverter.ToText(header[StringTable.att(1043526991)]);
                // A number equal to this StringTable entry after trimming and upper-casing is
                // refused, with the number formatted into the message.
                if (docNumber.Trim().ToUpper() == StringTable.att(1043470822))
                {
                    result = string.Format(StringTable.att(1043470739), docNumber);
                    result = StringTable.att(1043521496) + result;
                    return result;
                }
                // Only a changed number is checked, and it must be free in both tables. The add
                // path checks a different column of the header table.
                if (!docNumber.Equals(oldDocNumber))
                {
                    gXData lookupData = new gXData(DatabaseContext.Connection);
                    if (lookupData.FoundOnTable(StringTable.att(1043471729), StringTable.att(1043514066), docNumber) == 1)
                    {
                        result = string.Format(StringTable.att(1043470764), docNumber);
                        result = StringTable.att(1043521496) + result;
                        return result;
                    }
                    if (lookupData.FoundOnTable(StringTable.att(1043513662), StringTable.att(1043514066), docNumber) == 1)
                    {
                        result = string.Format(StringTable.att(1043470764), docNumber);
                        result = StringTable.att(1043521496) + result;
                        return result;
                    }
                }
                DateTime docDate = ValueConverter.ToDateTime(header[StringTable.att(1043514035)]);
                string description = ValueConverter.ToText(header[StringTable.att(1043529480)]);
                string reference = ValueConverter.ToText(header[StringTable.att(1043514025)]);
                string division = ValueConverter.ToText(header[StringTable.att(1043521749)]);
                string userName = ValueConverter.ToText(header[StringTable.att(1043527082)]);

                updateCommand = new CommandBuilder();
                updateCommand.BeginTransaction();
                updateCommand.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043471729));
                updateCommand.AddField(StringTable.att(1043514066), docNumber);
                updateCommand.AddField(StringTable.att(1043529535), description);
                updateCommand.AddField(StringTable.att(1043521627), ValueConverter.ToText(header[StringTable.att(1043521608)]));
                updateCommand.AddField(StringTable.att(1043495066), ValueConverter.ToText(header[StringTable.att(1043495049)]));
                updateCommand.AddField(StringTable.att(1043529518), docDate);
                updateCommand.AddField(StringTable.att(1043521749), division);
                updateCommand.AddField(StringTable.att(1043521743), ValueConverter.ToText(header[StringTable.att(1043514025)]));
                updateCommand.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(header[StringTable.att(1043521987)]));
                updateCommand.AddField(StringTable.att(1043521886), ValueConverter.ToText(header[StringTable.att(1043527689)]));
                updateCommand.AddField(StringTable.att(1043526518), System.DateTime.Now);
                updateCommand.AddField(StringTable.att(1043470436), false);
                updateCommand.AddField(StringTable.att(1043470363), null);
                // One more field is set to null here than in the insert path.
                updateCommand.AddField(StringTable.att(1043470619), null);
                if (AppConfig.HintTitle == StringTable.att(1043517263))
                {
                    updateCommand.AddField(StringTable.att(1043470345), partnerAccount);
                }
                // The update matches on the old number, so a renamed document is still found under
                // its stored key while its new number is written.
                updateCommand.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), oldDocNumber, string.Empty);
                updateCommand.EndBatch();

                // Read directly, outside the builder, so it shows the lines stored before any
                // queued change runs.
                gXData existingData = new gXData(DatabaseContext.Connection) { SQLCommand = StringTable.att(1043470600) };
                existingData.AddParameter(StringTable.att(1043515707), oldDocNumber);
                System.Data.DataTable existingLines = null;
                // A read failure returns the DefaultKey-joined error, and nothing queued so far is
                // executed.
                if (existingData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref existingLines, out errorText, true) > 0)
                {
                    return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
                }

                // lines no longer sent are removed
                if (existingLines != null)
                {
                    foreach (System.Data.DataRow existing in existingLines.Rows)
                    {
                        string lineId = ValueConverter.ToText(existing[StringTable.att(1043514087)]);
                        // An existing line id that no request row carries is treated as removed.
                        if (ValueConverter.IndexOfRow(detailTable, StringTable.att(1043514087), lineId) == -1)
                        {
                            string item = ValueConverter.ToText(existing[StringTable.att(1043522190)]);
                            string unit = ValueConverter.ToText(existing[StringTable.att(1043522120)]);
                            decimal quantity = ValueConverter.ToDecimal(existing[StringTable.att(1043521770)]);
                            string lineDivision = ValueConverter.ToText(existing[StringTable.att(1043521749)]);
                            decimal rate = ValueConverter.ToDecimal(existing[StringTable.att(1043495082)]);
                            // Reverses the original posting for the old accounts: a stored
                            // quantity of 5 comes back as +5 on the old source account and -5 on
                            // the old target account.
                            repository.QueueFlaggedRecordWithType(item, oldSourceAccount, unit, quantity, rate, false, oldTargetAccount, unit, decimal.MinusOne * quantity, rate, lineDivision, false, ref updateCommand);
                            repository.QueueStatusRecord(lineId, ValueConverter.ToText(existing[StringTable.att(1043514066)]), item, ref updateCommand);
                            repository.QueueRemovalByKind(lineId, ValueConverter.ToText(existing[StringTable.att(1043514066)]), division, SalesRepository.LookupKind.Line, ref updateCommand);
                            // The line row itself is deleted after its status and removal records
                            // are queued.
                            updateCommand.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043472347));
                            updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineId, string.Empty);
                            updateCommand.EndBatch();
                        }
                    }
                }

                // Starts at 1, while the insert path starts at 0 and increments first.
                int lineNumber = 1;
                // If the existing-lines query returned null, no request line is processed at all.
                if (existingLines != null)
                {
                    foreach (System.Data.DataRow detail in detailTable.Rows)
                    {
                        // The id is read from a different column than the one used in the removal
                        // check above.
                        string lineId = ValueConverter.ToText(detail[StringTable.att(1043527328)]);
                        // The state values compared here are the same StringTable entries that
                        // GetPostingStatus looks for.
                        if (ValueConverter.ToText(detail[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260)))
                        {
                            decimal rate = ValueConverter.ToDecimal(detail[StringTable.att(1043492152)]);
                            // Looks up the stored row for this line; its unit, quantity and rate
                            // supply the old values to reverse.
                            System.Data.DataRow existing = ValueConverter.FindRow(existingLines, StringTable.att(1043514087), lineId);
                            string item = ValueConverter.ToText(detail[StringTable.att(1043522190)]);
                            string oldUnit = ValueConverter.ToText(existing[StringTable.att(1043522120)]);
                            string unit = ValueConverter.ToText(detail[StringTable.att(1043522120)]);
                            decimal oldQuantity = ValueConverter.ToDecimal(existing[StringTable.att(1043521770)]);
                            decimal quantity = ValueConverter.ToDecimal(detail[StringTable.att(1043521770)]);
                            string lineDivision = ValueConverter.ToText(detail[StringTable.att(1043521749)]);
                            decimal oldRate = ValueConverter.ToDecimal(existing[StringTable.att(1043495082)]);
                            updateCommand.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043472347));
                            updateCommand.AddField(StringTable.att(1043514087), lineId);
                            updateCommand.AddField(StringTable.att(1043514066), docNumber);
                            updateCommand.AddField(StringTable.att(1043527925), lineNumber);
                            updateCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(detail[StringTable.att(1043522190)]));
                            updateCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(detail[StringTable.att(1043521770)]));
                            updateCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(detail[StringTable.att(1043522120)]));
                            updateCommand.AddField(StringTable.att(1043526518), System.DateTime.Now);
                            updateCommand.AddField(StringTable.att(1043495082), rate);
                            updateCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(detail[StringTable.att(1043522084)]));
                            updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineId, string.Empty);
                            updateCommand.EndBatch();
                            // Source side: the old quantity goes back to the old source account
                            // and the new quantity comes off the new one. With old 5 and new 8
                            // this is +5 and then -8, a net -3 when the account is unchanged.
                            repository.QueueFlaggedRecordWithType(item, oldSourceAccount, oldUnit, oldQuantity, oldRate, false, sourceAccount, unit, decimal.MinusOne * quantity, rate, lineDivision, true, ref updateCommand);
                            // Target side, the mirror of the line above: -5 from the old target
                            // account and +8 to the new one, a net +3 for an unchanged account.
                            repository.QueueFlaggedRecordWithType(item, oldTargetAccount, oldUnit, decimal.MinusOne * oldQuantity, oldRate, false, targetAccount, unit, quantity, rate, lineDivision, false, ref updateCommand);
                            repository.QueueDatedTypeRecordAlt(ValueConverter.ToText(detail[StringTable.att(1043514087)]), docNumber, docDate, division, lineDivision, sourceAccount, ValueConverter.ToText(detail[StringTable.att(1043522190)]), quantity, ValueConverter.ToText(detail[StringTable.att(1043522120)]), rate, ref updateCommand);
                        }
                        else if (ValueConverter.ToText(detail[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240)))
                        {
                            // Incremented here and again after the branch, so an inserted line
                            // takes the next number and the counter then moves on by two. Starting
                            // at 1, a new first row gets 2 and the next row gets 3.
                            lineNumber++;
                            decimal rate = ValueConverter.ToDecimal(detail[StringTable.att(1043492152)]);
                            string lineType = ValueConverter.ToText(detail[StringTable.att(1043527441)]);
                            // Same id scheme as the insert path, built from the final document
                            // number.
                            string newLineId = docNumber + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + lineNumber.ToString();
                            updateCommand.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043472347));
                            updateCommand.AddField(StringTable.att(1043514087), newLineId);
                            updateCommand.AddField(StringTable.att(1043527925), lineNumber);
                            updateCommand.AddField(StringTable.att(1043514066), docNumber);
                            updateCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(detail[StringTable.att(1043522239)]));
                            updateCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]));
                            updateCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(detail[StringTable.att(1043522171)]));
                            updateCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(detail[StringTable.att(1043522084)]));
                            updateCommand.AddField(StringTable.att(1043495082), rate);
                            updateCommand.AddField(StringTable.att(1043527911), System.DateTime.Now);
                            updateCommand.EndBatch();
                            // Posted like a line on a new document: the quantity comes off the
                            // source account and goes onto the target account.
                            repository.QueueFlaggedRecordWithType(ValueConverter.ToText(detail[StringTable.att(1043522239)]), sourceAccount, ValueConverter.ToText(detail[StringTable.att(1043522171)]), decimal.MinusOne * ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]), rate, true, targetAccount, ValueConverter.ToText(detail[StringTable.att(1043522171)]), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]), rate, lineType, false, ref updateCommand);
                            repository.QueueDatedTypeRecordAlt(newLineId, docNumber, docDate, division, lineType, sourceAccount, ValueConverter.ToText(detail[StringTable.att(1043522239)]), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]), ValueConverter.ToText(detail[StringTable.att(1043522171)]), rate, ref updateCommand);
                        }
                        else
                        {
                            // Other lines only get their line number updated; their quantities are
                            // not re-posted.
                            string lineDivision = ValueConverter.ToText(detail[StringTable.att(1043521749)]);
                            decimal rate = ValueConverter.ToDecimal(detail[StringTable.att(1043495082)]);
                            updateCommand.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043472347));
                            updateCommand.AddField(StringTable.att(1043514087), lineId);
                            updateCommand.AddField(StringTable.att(1043527925), lineNumber);
                            updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineId, string.Empty);
                            updateCommand.EndBatch();
                            // Their dated record is re-queued only when the document was
                            // renumbered or forceRelink is set.
                            if (docNumber != oldDocNumber || forceRelink)
                            {
                                repository.QueueDatedTypeRecordAlt(ValueConverter.ToText(detail[StringTable.att(1043514087)]), docNumber, docDate, division, lineDivision, sourceAccount, ValueConverter.ToText(detail[StringTable.att(1043522190)]), ValueConverter.ToDecimal(detail[StringTable.att(1043521770)]), ValueConverter.ToText(detail[StringTable.att(1043522120)]), rate, ref updateCommand);
                            }
                        }
                        lineNumber++;
                    }
                }
                // The original number goes through as well, so removals and date updates can find
                // records still filed under it.
                QueueLinkedEntries(docNumber, oldDocNumber, string.Empty, ref updateCommand, mode, docDate, division, targetAccount, detailTable, forceRelink);

                int entryLine = 1;
                // The journal header is queued under the old number, before any new journal lines
                // for this save.
                journalWriter.WriteRecordHeader(oldDocNumber, ref updateCommand);
                if (AppConfig.HintTitle == StringTable.att(1043517263))
                {
                    // Same balance check as the insert path, read through the update builder
                    // before Execute.
                    decimal balance = repository.FetchRateFromTable(docNumber, StringTable.att(1043502856), decimal.One, string.Empty, string.Empty, ref updateCommand);
                    if (balance > decimal.Zero)
                    {
                        string creditReference = headerReference;
                        string creditAccount = partnerAccount;
                        journalWriter.SetFields(docNumber, docDate, description, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), reference);
                        WriteLinkedAmounts(ref updateCommand, creditReference, StringTable.att(1043495000), StringTable.att(1043513362), docDate, docNumber, accountCode, ref entryLine, ref journalWriter);
                        entryLine++;
                        journalWriter.WriteAmountLine(creditAccount, StringTable.att(1043513410), balance, ref entryLine, ref updateCommand);
                    }
                }

                string executeError = string.Empty;
                // Runs everything queued for the update in one call; the audit entry follows only
                // when this returns 0.
                int executeResult = updateCommand.Execute(out executeError);
                updateCommand = null;
                if (executeResult == 0)
                {
                    AuditLogger logger = new AuditLogger();
                    logger.WriteStatusEntry(AuditLogger.StatusCode.Transaction, division, StringTable.att(1043470946), string.Empty, docNumber, AuditLogger.SortOrder.Update, AccessChecker.bis, string.Empty, userName, AppConfig.SystemUserName, System.DateTime.Now);
                    result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, docNumber);
                }
                else
                {
                    result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
                }
            }
            return result;
        }

        /// <summary>
        /// Re-posts the records linked to a document. It queues a select on the same builder and
        /// reads the result at once with GetResult. A non-zero result or a null table returns
        /// without queuing anything, and the caller cannot tell that this happened. In add mode
        /// each link row gets a dated line record. In edit mode GetPostingStatus decides whether to
        /// remove and re-add the record, only add it, or leave it.
        /// </summary>
        private void QueueLinkedEntries(string documentNumber, string originalNumber, string unused, ref CommandBuilder command, int mode, System.DateTime documentDate, string division, string account, System.Data.DataTable detailTable, bool forceRelink)
        {
            SalesRepository repository;
            string lineId, item, unit, reference, sourceLine, targetLine;
            decimal linkedQuantity, quantity, scale;
            string query = string.Empty;
            repository = new SalesRepository();
            query = StringTable.att(1043470873);
            System.Data.DataTable links = null;
            // The select is queued on the builder that holds the pending writes, so its rows come
            // through the same builder as those writes.
            command.StartBatch(CommandBuilder.CommandKind.Select);
            command.SetFilter(query);
            command.AddField(StringTable.att(1043471115), documentNumber);
            if (command.GetResult(ref links) != 0)
                return;
            if (links == null)
                return;

            foreach (System.Data.DataRow link in links.Rows)
            {
                sourceLine = ValueConverter.ToText(link[StringTable.att(1043471157)]);
                targetLine = ValueConverter.ToText(link[StringTable.att(1043471146)]);
                lineId = ValueConverter.ToText(link[StringTable.att(1043527328)]);
                item = ValueConverter.ToText(link[StringTable.att(1043522239)]);
                linkedQuantity = ValueConverter.ToDecimal(link[StringTable.att(1043465422)]);
                quantity = ValueConverter.ToDecimal(link[StringTable.att(1043465468)]);
                unit = ValueConverter.ToText(link[StringTable.att(1043465363)]);
                reference = ValueConverter.ToText(link[StringTable.att(1043468958)]);
                // A scale factor for the row's item and unit, fetched through the same builder and
                // passed into the dated line record.
                scale = repository.FetchScaledValue(item, unit, decimal.One, ref command);
                if (mode == ValueConverter.AddMode)
                    repository.QueueDatedLineRecord(sourceLine, targetLine, lineId, documentNumber, documentDate, division, account, item, linkedQuantity, unit, quantity, decimal.Zero, decimal.Zero, reference, scale, ref command);
                else if (mode == ValueConverter.EditMode)
                {
                    // GetPostingStatus is given reference and documentNumber, but its result
                    // depends only on the request's line table, so every link row gets the same
                    // status.
                    int status = GetPostingStatus(reference, documentNumber, detailTable);
                    if (status == 1)
                    {
                        // For status 1, the record filed under the original number is removed
                        // before it is queued again under the current number and date.
                        repository.QueueRemovalByKind(lineId, originalNumber, division, SalesRepository.LookupKind.Line, ref command);
                        repository.QueueDatedLineRecord(sourceLine, targetLine, lineId, documentNumber, documentDate, division, account, item, linkedQuantity, unit, quantity, decimal.Zero, decimal.Zero, reference, scale, ref command);
                    }
                    else if (status == 2)
                    {
                        repository.QueueDatedLineRecord(sourceLine, targetLine, lineId, documentNumber, documentDate, division, account, item, linkedQuantity, unit, quantity, decimal.Zero, decimal.Zero, reference, scale, ref command);
                    }
                    // This date update runs whatever the status was, including 0 and -1.
                    if (documentNumber != originalNumber || forceRelink)
                    {
                        repository.QueueDateUpdate(documentDate, lineId, documentNumber, ref command);
                    }
                }
            }
        }

        /// <summary>
        /// Scans the request lines' state column. It returns -1 for a null or empty table, 0 when
        /// no row holds either state value, and otherwise 1 or 2 for the first matching row. For
        /// example, rows holding [other, second value, first value] give 2, because the second row
        /// matches first and ends the scan.
        /// </summary>
        private int GetPostingStatus(string reference, string documentNumber, System.Data.DataTable rows)
        {
            int status = -1;
            System.Data.DataTable table = rows;
            if (table == null)
                return status;
            if (table.Rows.Count == 0)
                return status;
            status = 0;
            foreach (System.Data.DataRow row in table.Rows)
            {
                string value = ValueConverter.ToText(row[StringTable.att(1043468940)]);
                if (value.Equals(StringTable.att(1043527260)))
                {
                    status = 1;
                    break;
                }
                if (value.Equals(StringTable.att(1043527240)))
                {
                    status = 2;
                    break;
                }
            }
            return status;
        }

        /// <summary>
        /// Writes one journal amount line per row of a linked table, chosen by documentType. Five
        /// type values map to a table and column pair, and an unmatched type leaves both names
        /// empty in the query. Rows are read through a select on the shared builder. Only two of
        /// the five types actually write lines, each line with an amount from FetchRateFromTable.
        /// lineNumber is raised before each line, and the caller keeps the raised value.
        /// </summary>
        private void WriteLinkedAmounts(ref CommandBuilder command, string reference, string documentType, string description, System.DateTime documentDate, string documentNumber, string account, ref int lineNumber, ref JournalEntryWriter writer)
        {
            string tableName, columnName, lineAccount;
            string number = string.Empty;
            string query = string.Empty;
            lineAccount = string.Empty;
            System.Data.DataTable rows;
            SalesRepository repository = new SalesRepository();
            tableName = string.Empty;
            columnName = string.Empty;
            if (documentType.Equals(StringTable.att(1043495797)))
            {
                tableName = StringTable.att(1043495779);
                columnName = StringTable.att(1043495700);
            }
            else if (documentType.Equals(StringTable.att(1043495000)))
            {
                tableName = StringTable.att(1043495686);
                columnName = StringTable.att(1043495700);
            }
            else if (documentType.Equals(StringTable.att(1043495712)))
            {
                tableName = StringTable.att(1043495725);
                columnName = StringTable.att(1043489999);
            }
            else if (documentType.Equals(StringTable.att(1043490045)))
            {
                tableName = StringTable.att(1043490026);
                columnName = StringTable.att(1043489922);
            }
            else if (documentType.Equals(StringTable.att(1043489928)))
            {
                tableName = StringTable.att(1043489979);
                columnName = StringTable.att(1043489883);
            }
            // Trimmed once; the same trimmed number is used for the select and every amount
            // lookup.
            number = documentNumber.Trim();
            // Table and column names are joined into the query text; only the document number is
            // bound as a field.
            query = StringTable.att(1043465345) + tableName + StringTable.att(1043465291) + columnName + StringTable.att(1043465601) + tableName;
            decimal amount;
            amount = default(decimal);
            rows = null;
            command.StartBatch(CommandBuilder.CommandKind.Select);
            command.SetFilter(query);
            command.AddField(StringTable.att(1043514066), number);
            // The GetResult return code is ignored. Only a null table ends the method early.
            command.GetResult(ref rows);
            if (rows == null)
                return;
            foreach (System.Data.DataRow row in rows.Rows)
            {
                lineAccount = ValueConverter.ToText(row[StringTable.att(1043490105)]);
                if (documentType.Equals(StringTable.att(1043495797)) || documentType.Equals(StringTable.att(1043495000)))
                {
                    amount = repository.FetchRateFromTable(number, StringTable.att(1043502856), decimal.One, lineAccount, documentType, ref command);
                    // For one type under this HintTitle, the account passed in replaces the row's
                    // own account. For the other type the row's account is kept.
                    if (AppConfig.HintTitle == StringTable.att(1043517263) && documentType.Equals(StringTable.att(1043495000)))
                    {
                        lineAccount = account;
                    }
                    lineNumber = lineNumber + 1;
                    writer.WriteAmountLine(lineAccount, description, amount, ref lineNumber, ref command);
                }
            }
        }

        /// <summary>
        /// Deletes each document listed in the request and reports failures in a status table. For
        /// each document it first asks BuildOutstandingMessage, and any non-empty message is
        /// returned at once, unencrypted, skipping the remaining documents and the report.
        /// Otherwise it queues reversal entries, line and header deletes, then executes. Only
        /// failed documents get a status row; the table is empty when every delete succeeds.
        /// </summary>
        public string BuildStatusReport(string parameter)
        {
            CommandBuilder command;
            string documentNumber;
            System.Data.DataTable statusTable;
            System.Data.DataRow statusRow;
            string executeError;
            string json = string.Empty;
            System.Data.DataSet resultSet = new System.Data.DataSet(StringTable.att(1043516645));
            // get param
            RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
            System.Data.DataSet dataSet = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(parameter, true));
            string division, message;
            JournalEntryWriter journalWriter = new JournalEntryWriter();
            SalesRepository repository = new SalesRepository();
            // The documents table name differs from the paging-parameter table used by the other
            // methods.
            System.Data.DataTable documents = dataSet.Tables[StringTable.att(1043527194)];
            statusTable = new System.Data.DataTable(StringTable.att(1043527177));
            statusTable.Columns.Add(StringTable.att(1043516248));
            statusTable.Columns.Add(StringTable.att(1043527249));
            statusTable.Columns.Add(StringTable.att(1043527210));
            executeError = string.Empty;
            string encrypted;
            foreach (System.Data.DataRow document in documents.Rows)
            {
                documentNumber = ValueConverter.ToText(document[StringTable.att(1043516248)]);
                // Every document uses the fixed StringTable division that ImportRecords passes to
                // its checks, not a value from the request.
                division = StringTable.att(1043469165);
                string userName = ValueConverter.ToText(document[StringTable.att(1043527082)]);
                message = repository.BuildOutstandingMessage(string.Empty, documentNumber, division, string.Empty);
                if (message != string.Empty)
                {
                    // Documents earlier in the list have already been executed when this return
                    // happens, so they stay deleted.
                    return message;
                }
                // A new builder per document, so one document's failure does not affect another's
                // Execute.
                command = new CommandBuilder();
                if (AppConfig.HintTitle == StringTable.att(1043517263))
                {
                    // Under this HintTitle, the journal header is queued before the reversal
                    // records.
                    journalWriter.WriteRecordHeader(documentNumber, ref command);
                }
                try
                {
                    // A query failure inside comes back as InvalidOperationException. That
                    // document is then reported with status 1 and skipped, and its queued commands
                    // are never executed.
                    QueueReversalEntries(documentNumber, ref command);
                }
                catch (InvalidOperationException ex)
                {
                    statusRow = statusTable.NewRow();
                    statusRow[StringTable.att(1043516248)] = documentNumber;
                    statusRow[StringTable.att(1043527249)] = 1;
                    statusRow[StringTable.att(1043527210)] = ex.Message;
                    statusTable.Rows.Add(statusRow);
                    continue;
                }
                // Lines are deleted before the header, both matched on the document number column.
                command.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043472347));
                command.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), documentNumber, string.Empty);
                command.EndBatch();
                command.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043471729));
                command.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), documentNumber, string.Empty);
                command.EndBatch();
                executeError = string.Empty;
                // Runs reversal records and deletes for this document in one call; the builder is
                // dropped after.
                int executeResult = command.Execute(out executeError);
                command = null;
                if (executeResult == 0)
                {
                    AuditLogger logger = new AuditLogger();
                    logger.WriteStatusEntry(AuditLogger.StatusCode.Transaction, division, StringTable.att(1043465647), string.Empty, documentNumber, AuditLogger.SortOrder.Delete, AccessChecker.bis, string.Empty, userName, AppConfig.SystemUserName, System.DateTime.Now);
                }
                else
                {
                    statusRow = statusTable.NewRow();
                    // The number column holds the document number with the error text appended,
                    // and the same error also fills the message column.
                    statusRow[StringTable.att(1043516248)] = documentNumber + executeError;
                    statusRow[StringTable.att(1043527249)] = 1;
                    statusRow[StringTable.att(1043527210)] = executeError;
                    statusTable.Rows.Add(statusRow);
                }
            }
            // Added even when empty, so the reply always carries the status table.
            resultSet.Tables.Add(statusTable);

            // serialize
            json = Newtonsoft.Json.JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);

            // encrypt
            encrypted = invoker.EncryptText(json, true);
            return StringTable.att(1043516894) + encrypted;
        }

        /// <summary>
        /// Queues reversal records for each stored line of a document on the caller's builder. The
        /// lines are read directly with gXData, and a failed read throws InvalidOperationException
        /// with the query's error text for the caller to catch. If the read returns null, nothing
        /// is queued.
        /// </summary>
        private void QueueReversalEntries(string documentNumber, ref CommandBuilder command)
        {
            System.Data.DataTable lines;
            SalesRepository repository = new SalesRepository();
            string unit;
            decimal quantity, rate;
            string query = StringTable.att(1043465542);
            gXData data = new gXData(DatabaseContext.Connection) { SQLCommand = query };
            data.AddParameter(StringTable.att(1043515707), documentNumber);
            lines = null;
            string queryError = string.Empty;
            if (data.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref lines, out queryError, true) > 0)
                throw new InvalidOperationException(queryError);
            if (lines == null)
                return;
            foreach (System.Data.DataRow line in lines.Rows)
            {
                string item = ValueConverter.ToText(line[StringTable.att(1043522190)]);
                unit = ValueConverter.ToText(line[StringTable.att(1043522120)]);
                quantity = ValueConverter.ToDecimal(line[StringTable.att(1043521770)]);
                string lineDivision = ValueConverter.ToText(line[StringTable.att(1043521749)]);
                string account = ValueConverter.ToText(line[StringTable.att(1043465807)]);
                string sourceAccount = ValueConverter.ToText(line[StringTable.att(1043495049)]);
                string targetAccount = ValueConverter.ToText(line[StringTable.att(1043521608)]);
                rate = ValueConverter.ToDecimal(line[StringTable.att(1043495082)]);
                // Each line queues a status record under its own line id and item.
                repository.QueueStatusRecord(ValueConverter.ToText(line[StringTable.att(1043527328)]), documentNumber, ValueConverter.ToText(line[StringTable.att(1043522239)]), ref command);
                // The header-kind removal uses the same document number on every line, so it is
                // queued once per line.
                repository.QueueRemovalByKind(string.Empty, documentNumber, account, SalesRepository.LookupKind.Header, ref command);
                // Reverses the line's quantity: a stored 5 is queued as +5 on the source account
                // and -5 on the target account, at the stored rate.
                repository.QueueFlaggedDetailRecord(item, sourceAccount, unit, quantity, rate, targetAccount, unit, decimal.MinusOne * quantity, rate, lineDivision, false, ref command);
            }
        }
    }
