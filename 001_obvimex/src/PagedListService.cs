/*
 * Handles encrypted requests against a record store. Each public method decrypts its string
 * argument with RemoteInvoker into a DataSet and reads parameter rows from it. It then runs
 * parameterised queries through Pelvonor.Database.XData, or queues commands on a CommandBuilder,
 * and answers with either an error text or a fixed StringTable prefix followed by encrypted,
 * indented JSON of a result DataSet. LoadPagedRecords, LoadRecordSet and ProcessNestedRecords only
 * read. The two ApplyTransactionBatch methods validate a master row and its detail rows, queue
 * master, line, stock, balance and journal commands on one builder and send them with a single
 * Execute. SyncRecords deletes listed documents one at a time; table, column, query and message
 * texts all come from StringTable.att by number.
 */
using obvimex;
using System;
using System.Data;
using Newtonsoft.Json;

/// <summary>
/// Builds its RemoteInvoker, XData, CommandBuilder, repository and journal objects fresh inside
/// each call from AppConfig and DatabaseContext.Connection. The two paging fields below are the
/// only state kept between calls, so one instance used by concurrent LoadPagedRecords calls shares
/// a single page number between them.
/// </summary>
internal sealed class PagedListService
{
    /// <summary>
    /// Page count computed by the most recent LoadPagedRecords call, for example 3 after a request
    /// over 45 records with a page size of 20.
    /// </summary>
    private long pagecount = 0;
    /// <summary>
    /// Zero-based page number taken from the request and clamped by LoadPagedRecords. Because it is
    /// a field and not a local, a request whose parameter table has no rows keeps the page number
    /// left by the previous call on this instance.
    /// </summary>
    private int pageno = 0;

    public PagedListService()
    {
    }

    /// <summary>
    /// Returns one page of records with its paging data. It decrypts the request, runs a count
    /// query and then a page query that share the same filter tail and the same five parameters. It
    /// answers with the success prefix and encrypted JSON holding a parameter table (token, record
    /// count, page number, page count) followed by the page rows. A failed query instead returns
    /// TextConstants.DefaultKey joined with the error text, and nothing is encrypted.
    /// </summary>
    public string LoadPagedRecords(string iString)
    {
        string sTET=string.Empty, sErr=string.Empty, sWhere=string.Empty, sSQLX=string.Empty, sResult=string.Empty;
        long lRecCount=0, lPageCount=0;
        Pelvonor.Database.XData XTDB;
        DataTable pDt;
        // Response container. The parameter table is added first and the page rows second, so the
        // serialized JSON always lists them in that order.
        DataSet pDs = new DataSet(StringTable.att(1043516645));

        // ------------------------
        // CAPTURE PARAM FROM WEB
        RemoteInvoker zalvatec = new RemoteInvoker(AppConfig.ServiceUrl);
        // Decrypts the request and takes the parameter table by name. If that table is missing,
        // the DataTableCollection indexer returns null and the loop below throws
        // NullReferenceException.
        DataTable paramdt = JsonConvert.DeserializeObject<DataSet>(zalvatec.DecryptText(iString, true)).Tables[StringTable.att(1043516561)];
        string stoken = string.Empty;
        // With several parameter rows, the last row wins for both the token and the page number.
        // With none, the token stays empty and pageno keeps its previous value.
        foreach (DataRow drX in paramdt.Rows)
        {
            stoken = ValueConverter.ToText(drX[StringTable.att(1043517217)]);
            // The page number is zero-based: page 0 produces an offset of 0 in the page query
            // further down, and page 1 skips one full page.
            pageno = ValueConverter.ToInt(drX[StringTable.att(1043515603)]);
        }

        // ------------------------
        // GET RECORDSET
        sTET = StringTable.att(1043579964);
        sSQLX = StringTable.att(1043580249);
        // The count query and the page query start from different texts but both receive this same
        // three-part tail. That way they carry identical filter text and take the same parameter
        // set.
        sResult = StringTable.att(1043580616);
        sResult += StringTable.att(1043490595);
        sResult += StringTable.att(1043580542);
        sTET += sResult;
        sSQLX += sResult;
        // Each query uses its own XData instance, so the page query below has to add all five
        // parameters again rather than reuse these.
        XTDB = new Pelvonor.Database.XData(DatabaseContext.Connection);
        // pDt is filled through a ref argument by the execute call, so it is reset to null before
        // each query.
        pDt = null;
        XTDB.SQLCommand = sSQLX;
        // The same four parameter slots all receive the token wrapped on both sides by one
        // StringTable entry; the fifth parameter binds AppConfig.SystemUserName.
        XTDB.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043479835), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043580419), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        // A return above zero means the query failed. The error text goes back behind
        // TextConstants.DefaultKey, unencrypted and with no paging data.
        if (XTDB.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref pDt, out sErr, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sErr); }
        // Only the first row of the count result is read. An empty result leaves lRecCount at 0,
        // which then yields zero pages.
        if (pDt.Rows.Count > 0) lRecCount = System.Convert.ToInt64(pDt.Rows[0][StringTable.att(1043516129)]);
        // Ceiling division. With a page size of 20, 45 records give 45 % 20 = 5, so 45 / 20 + 1 =
        // 3 pages; 40 records divide evenly into exactly 2. Zero records give 0 pages. A page size
        // of 0 throws DivideByZeroException at the modulo.
        if (lRecCount % AppConfig.PageSize == 0) lPageCount = lRecCount / AppConfig.PageSize; else lPageCount = lRecCount / AppConfig.PageSize + 1;
        pagecount = lPageCount;
        // A requested page past the end falls back to the first page. With 3 pages, pageno 3 gives
        // 3 + 1 > 3 and becomes 0. With 0 pages every request lands here, so an empty result
        // always reports page 0.
        if (pageno + 1 > lPageCount) pageno = 0;

        // ------------------------
        // PREPARE PARAM FOR RETURN
        DataTable pDt2 = new DataTable(StringTable.att(1043516561));
        pDt2.Columns.Add(StringTable.att(1043516141));
        // Record count and page count are typed Int64 and the page number int, matching lRecCount,
        // lPageCount and pageno. The token column keeps the default string type.
        pDt2.Columns.Add(StringTable.att(1043516056), typeof(Int64));
        pDt2.Columns.Add(StringTable.att(1043515603), typeof(int));
        pDt2.Columns.Add(StringTable.att(1043516041), typeof(Int64));
        DataRow drP = pDt2.NewRow();
        drP[StringTable.att(1043516141)] = stoken;
        drP[StringTable.att(1043516056)] = lRecCount;
        // Sends back the clamped page number, so a request for a page beyond the end shows page 0
        // in the response together with the real page count.
        drP[StringTable.att(1043515603)] = pageno;
        drP[StringTable.att(1043516041)] = lPageCount;
        pDt2.Rows.Add(drP);
        pDs.Tables.Add(pDt2);
        // The page query is the shared tail plus two more StringTable pieces. The page size and
        // offset are then written into the SQL text as literal numbers rather than bound as
        // parameters.
        sTET += StringTable.att(1043489009);
        // The offset is pageno × PageSize: page 2 of 20-row pages skips 40 rows. Both numbers are
        // integers, from ValueConverter.ToInt and from configuration, not raw request text.
        sTET=sTET + StringTable.att(1043525962) + AppConfig.PageSize.ToString() +StringTable.att(1043516075) + (pageno * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        XTDB = new Pelvonor.Database.XData(DatabaseContext.Connection);
        pDt = null;
        XTDB.SQLCommand = sTET;
        XTDB.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043479835), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043580419), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + stoken + StringTable.att(1043515688));
        XTDB.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        // Same failure handling as the count query. On success the page rows become the second
        // table of the response.
        if (XTDB.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref pDt, out sErr, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sErr); }
        pDs.Tables.Add(pDt);
        // Indented Json.NET text of the whole DataSet is what gets encrypted; the local named
        // sWhere only carries this JSON.
        sWhere = JsonConvert.SerializeObject(pDs, Formatting.Indented); // Convert parameter into string
        string sResp = zalvatec.EncryptText(sWhere, true);
        // Success is the StringTable prefix shared by every read method, followed by the encrypted
        // JSON.
        return StringTable.att(1043516894) + sResp;
    }

    /// <summary>
    /// Returns two result sets for one document token, a master query and a detail query, each
    /// bound to the same single parameter. Both tables go into the response DataSet in that order
    /// and are encrypted behind the usual success prefix. If either query fails, the method returns
    /// DefaultKey with that query's error text and sends neither table.
    /// </summary>
    public string LoadRecordSet(string iString)
    {
        string psTmp = string.Empty;
        string psSQL = string.Empty;
        string psResult = string.Empty;

        // ------------------------
        // CAPTURE PARAM FROM WEB
        RemoteInvoker zalvatec = new RemoteInvoker(AppConfig.ServiceUrl);
        // Reads the token from a different column than LoadPagedRecords uses. With several
        // parameter rows the last is kept; with none the token stays empty and is still bound as
        // the parameter.
        DataTable drP = JsonConvert.DeserializeObject<DataSet>(zalvatec.DecryptText(iString, true)).Tables[StringTable.att(1043516561)];
        string sToken = string.Empty;
        foreach (DataRow drX in drP.Rows)
        {
            sToken = ValueConverter.ToText(drX[StringTable.att(1043516248)]);
        }

        // ------------------------
        // GET RECORDSET
        psSQL = StringTable.att(1043580431);
        Pelvonor.Database.XData xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable pDt = null;
        xdb.SQLCommand = psSQL;
        xdb.AddParameter(StringTable.att(1043529131), sToken);
        // The result table is named with the key that ApplyTransactionBatch reads as its master
        // table, so the response uses the same table names as a posting request.
        if (xdb.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043488832), ref pDt, out psResult, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, psResult); }

        DataSet pDs = new DataSet(StringTable.att(1043516645));
        pDs.Tables.Add(pDt);
        // Clearing the local does not remove the table already held by the DataSet; it only
        // readies the variable for the next ref call.
        pDt = null;

        psSQL = StringTable.att(1043580833);
        // A fresh XData is built for the detail query, so the token parameter is added again.
        xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
        pDt = null;
        xdb.SQLCommand = psSQL;
        xdb.AddParameter(StringTable.att(1043529131), sToken);
        // The detail table takes the name ApplyTransactionBatch reads as its details table.
        if (xdb.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043489061), ref pDt, out psResult, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, psResult); }
        pDs.Tables.Add(pDt);

        psTmp = JsonConvert.SerializeObject(pDs, Formatting.Indented); // Convert parameter into string
        string sResp = zalvatec.EncryptText(psTmp, true);
        return StringTable.att(1043516894) + sResp;
    }

    /// <summary>
    /// Builds a four-table response for a token, in this order: the master rows, a table fetched
    /// through JsonQueryService for a key on the master row, a lookup table filtered by a second
    /// master value, and the detail rows. Each detail row is enriched in place with JSON text from
    /// JsonQueryService before the whole set is serialized and encrypted. Any failing query returns
    /// DefaultKey with its error text instead.
    /// </summary>
    public string ProcessNestedRecords(string iString)
    {
        string psTmp = string.Empty;
        string psSQL = string.Empty;
        string psResult = string.Empty;

        DataSet pDs = new DataSet(StringTable.att(1043516645));

        // ------------------------
        // CAPTURE PARAM FROM WEB
        RemoteInvoker zalvatec = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request supplies the token and a second value. That second value later chooses which
        // of two WHERE fragments the detail query gets.
        DataTable drP = JsonConvert.DeserializeObject<DataSet>(zalvatec.DecryptText(iString, true)).Tables[StringTable.att(1043516561)];
        string sToken = string.Empty;
        string sItemsku = string.Empty;
        string sFound = string.Empty;
        // The last parameter row wins for both values; with no rows both stay empty.
        foreach (DataRow drX in drP.Rows)
        {
            sToken = ValueConverter.ToText(drX[StringTable.att(1043516248)]);
            sItemsku = ValueConverter.ToText(drX[StringTable.att(1043504206)]);
        }

        // ------------------------
        // GET RECORDSET
        psSQL = StringTable.att(1043580431);
        Pelvonor.Database.XData xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable pDt = null;
        xdb.SQLCommand = psSQL;
        xdb.AddParameter(StringTable.att(1043529131), sToken);
        // Same master query and table name as LoadRecordSet, bound to the same single token
        // parameter.
        if (xdb.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043488832), ref pDt, out psResult, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, psResult); }

        pDs.Tables.Add(pDt);

        DataTable pDtCustom = null;
        // Each master row overwrites sFound and pDtCustom. With several rows only the last row's
        // values survive, although QueryTableByKey is still called once for every row.
        foreach (DataRow dr in pDt.Rows)
        {
            sFound = ValueConverter.ToText(dr[StringTable.att(1043579021)]);
            pDtCustom = JsonQueryService.QueryTableByKey(ValueConverter.ToText(dr[StringTable.att(1043521571)]));
        }

        // With no master rows, or a null result from QueryTableByKey, an empty table is added in
        // its place. This keeps a successful response at four tables in the same order, and the
        // DataSet gives the unnamed table a default name when it is added.
        if (pDtCustom == null) pDtCustom = new DataTable();
        pDs.Tables.Add(pDtCustom);
        psSQL = StringTable.att(1043579068);
        pDt = null;
        xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
        xdb.SQLCommand = psSQL;
        // The lookup query binds sFound from the last master row, or an empty string when there
        // were no master rows.
        xdb.AddParameter(StringTable.att(1043472437), sFound);
        if (xdb.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043578905), ref pDt, out psResult, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, psResult); }
        pDs.Tables.Add(pDt);
        pDt = null;

        string sWhere = string.Empty;
        // When the request's second value equals one StringTable entry, one WHERE fragment is
        // spliced into the detail query; any other value, including an empty one, gets the other
        // fragment.
        if (sItemsku.Equals(StringTable.att(1043513850))) sWhere = StringTable.att(1043488881); else sWhere = StringTable.att(1043521293);
        // The detail query is assembled from a head, the chosen fragment and a tail. Only the
        // token is bound as a parameter.
        psSQL = StringTable.att(1043488872) + sWhere + StringTable.att(1043489243);
        xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
        pDt = null;
        xdb.SQLCommand = psSQL;
        xdb.AddParameter(StringTable.att(1043529131), sToken);
        // Detail rows are fetched under the same table name LoadRecordSet uses for its detail
        // table.
        if (xdb.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043489061), ref pDt, out psResult, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, psResult); }

        // Each detail row has one column overwritten with the JSON text that ExportTableAsJson
        // produces for another column's value, before the row is serialized.
        foreach (DataRow dr in pDt.Rows)
        {
            string sTmp = ValueConverter.ToText(dr[StringTable.att(1043522239)]);
            // The assignment goes through the DataRow indexer, which throws if the target column's
            // type cannot take the returned string.
            dr[StringTable.att(1043498304)] = JsonQueryService.ExportTableAsJson(sTmp);
        }

        pDs.Tables.Add(pDt);

        psTmp = JsonConvert.SerializeObject(pDs, Formatting.Indented); // Convert parameter into string
        string sResp = zalvatec.EncryptText(psTmp, true);
        return StringTable.att(1043516894) + sResp;
    }

    /// <summary>
    /// Queues journal lines for the account rows tied to one document. iType picks a pair of query
    /// fragments, which become the filter of a Select run through the caller's CommandBuilder with
    /// iDocKey as its field value. Each returned row with a positive amount becomes one
    /// WriteAmountLine on side iSide. iLineNo and pSQL are the caller's running line counter and
    /// pending batch, so these lines sit between the caller's other journal lines in the same
    /// queued work.
    /// </summary>
    private void processAccountLines(string iLocSKU, string iDocKey, string iType,
                                     string iSide, string iPayType, decimal iCash,
                                     ref int iLineNo, ref JournalEntryWriter hqp, ref CommandBuilder pSQL)
    {
        string sSQL, sSQLX;
        decimal dItemQty;
        string sFound;
        string psFld1 = string.Empty;
        string psFld2 = string.Empty;

        dItemQty=0;
        sFound = string.Empty;
        sSQL = string.Empty;
        sSQLX = string.Empty;
        // Six type values map onto five fragment pairs: the first and last types share one pair,
        // and the last type also swaps the account per row below. An unknown iType leaves both
        // fragments empty, so the filter is built from the fixed pieces alone.
        if (iType.Equals(StringTable.att(1043495797)))
        {
            sSQL = StringTable.att(1043495779);
            sSQLX = StringTable.att(1043495700);
        }
        else if (iType.Equals(StringTable.att(1043495000)))
        {
            sSQL = StringTable.att(1043495686);
            sSQLX = StringTable.att(1043495700);
        }
        else if (iType.Equals(StringTable.att(1043495712)))
        {
            sSQL = StringTable.att(1043495725);
            sSQLX = StringTable.att(1043489999);
        }
        else if (iType.Equals(StringTable.att(1043490045)))
        {
            sSQL = StringTable.att(1043490026);
            sSQLX = StringTable.att(1043489922);
        }
        else if (iType.Equals(StringTable.att(1043489928)))
        {
            sSQL = StringTable.att(1043489979);
            sSQLX = StringTable.att(1043489883);
        }
        else if (iType.Equals(StringTable.att(1043489494)))
        {
            sSQL = StringTable.att(1043495779);
            sSQLX = StringTable.att(1043495700);
        }

        psFld1 = iDocKey;
        // The filter text is a fixed prefix, sSQL, a middle piece, sSQLX, a further piece and sSQL
        // again, so the first fragment of the pair appears twice in it.
        psFld2 = StringTable.att(1043489474) + sSQL + StringTable.att(1043489445) + sSQLX + StringTable.att(1043489790) + sSQL;
        // Built with the parameterless constructor, unlike the AccountLookup the batch methods
        // create with a connection and user name. Only the per-row account replacement below uses
        // it.
        AccountLookup pAL = new AccountLookup();
        DataTable pDtX = null;
        // StartBatch reuses the caller's builder, which already holds the master and line commands
        // queued inside its transaction. The account rows are read through that builder, not
        // through a separate XData.
        pSQL.StartBatch(CommandBuilder.CommandKind.Select);
        pSQL.SetFilter(psFld2);
        pSQL.AddField(StringTable.att(1043514066), psFld1);
        // A failed lookup throws, so the caller never executes its pending transaction.
        if (pSQL.GetResult(ref pDtX) > 0) throw new InvalidOperationException();

        // Each row supplies an amount and an account. Rows whose amount is zero or negative write
        // nothing.
        foreach (DataRow drX in pDtX.Rows)
        {
            dItemQty = ValueConverter.ToDecimal(drX[StringTable.att(1043490056)]);
            sFound = ValueConverter.ToText(drX[StringTable.att(1043490105)]);

            // For the last type in the chain above, the account read from the row is discarded and
            // replaced by pAL.bks applied to the location value the caller passed.
            if (iType.Equals(StringTable.att(1043489494)))
                sFound = pAL.bks(iLocSKU);

            // The positive test comes before the cash deduction. An amount of 100 with iCash 30
            // writes 70, and an amount of 20 with iCash 30 passes the test, becomes −10 and is
            // still written.
            if (dItemQty > 0)
            {
                // The deduction needs both a matching pay type and a matching
                // AppConfig.WarningTitle. The callers zero their own cash line when WarningTitle
                // equals a different StringTable entry than the one tested here.
                if (iPayType.Equals(StringTable.att(1043578895)))
                {
                    if (AppConfig.WarningTitle.Equals(StringTable.att(1043517263)))
                        dItemQty -= iCash;
                }

                // WriteAmountLine shares the caller's iLineNo and pSQL by reference, so numbering
                // continues from the caller's header call and from earlier rows of this loop.
                hqp.WriteAmountLine(sFound, iSide, dItemQty, ref iLineNo, ref pSQL);
            }
        }
    }

    /// <summary>
    /// Checks rows one query at a time and returns a message for the first row whose check result
    /// carries the flagged value, or an empty string if none does. DataCol1 chooses which column of
    /// the row is read and which query runs, and it is also placed inside the message. A null table
    /// returns empty at once, and an empty table runs no query.
    /// </summary>
    public string FindBlockingError(DataTable pDt, string DataCol1)
    {
        Pelvonor.Database.XData xdb;
        string psSQL = string.Empty;
        string str1 = string.Empty;
        string sKey = string.Empty;
        string sItem = string.Empty;
        if (pDt == null) return str1;

        foreach (DataRow pDr in pDt.Rows)
        {
            // A new XData for each row means each row's query starts with only the single
            // parameter added for that row.
            xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // ApplyTransactionBatch passes the first and third mode values against detail rows:
            // the first reads an item column, the third a key column. SyncRecords passes the
            // second value against document rows, reading the key column.
            if (DataCol1 == StringTable.att(1043495124))
            {
                sItem = ValueConverter.ToText(pDr[StringTable.att(1043522239)]);
                psSQL = StringTable.att(1043495196);
                xdb.SQLCommand = psSQL;
                xdb.AddParameter(StringTable.att(1043503529), sItem);
            }
            else if (DataCol1 == StringTable.att(1043495646))
            {
                sKey = ValueConverter.ToText(pDr[StringTable.att(1043516248)]);
                psSQL = StringTable.att(1043492008);
                xdb.SQLCommand = psSQL;
                xdb.AddParameter(StringTable.att(1043529131), sKey);
            }
            else if (DataCol1 == StringTable.att(1043495111))
            {
                sKey = ValueConverter.ToText(pDr[StringTable.att(1043516248)]);
                psSQL = StringTable.att(1043492316);
                xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
                xdb.SQLCommand = psSQL;
                xdb.AddParameter(StringTable.att(1043529131), sKey);
            }

            DataTable pDtChk = null;
            xdb.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref pDtChk, true);
            // Only a check column equal to one StringTable entry stops the scan. If the second of
            // three rows is flagged, the message is returned after two queries and the third row
            // is never queried.
            foreach (DataRow drChk in pDtChk.Rows)
            {
                if (ValueConverter.ToText(drChk[StringTable.att(1043497247)]) == StringTable.att(1043513850))
                {
                    // The message is a prefix, the mode value that was passed in, then a suffix,
                    // so callers can return it directly as their error response.
                    str1 = StringTable.att(1043495821) + DataCol1 + StringTable.att(1043495865);
                    return str1;
                }
            }
        }

        // Reached when no row was flagged; an empty string tells the caller there is no blocking
        // row.
        return str1;
    }

    /// <summary>
    /// Posts one document from an encrypted request holding a parameter table, a one-row master
    /// table and a detail table. After two ProcedureInvoker checks and several validations that can
    /// return early, the parameter mode selects one of two paths. The add path inserts the master
    /// and every line. The edit path updates the master under its stored key, reverses removed
    /// lines and applies modified, new and unchanged lines. Both paths queue stock, balance and
    /// journal commands on one CommandBuilder and send them with one Execute, returning
    /// SecondaryKey with the key on success or TertiaryKey with Execute's text on failure.
    /// </summary>
    public string ApplyTransactionBatch(string iString)
    {
        string psTmp = string.Empty;
        string psResult = string.Empty;
        // Fixed document type code shared by both script checks and the number sequence below.
        string iUOM = StringTable.att(1043513900);

        ProcedureInvoker iH = new ProcedureInvoker(DatabaseContext.Connection);

        // Both ProcedureInvoker calls run before the request is even decrypted. If either returns
        // false, the call ends with a StringTable prefix plus the error text and nothing is
        // written.
        if (!iH.TryExecuteScript(StringTable.att(1043488832), StringTable.att(1043516248), StringTable.att(1043527441), iUOM, out psResult)) { psTmp = StringTable.att(1043521496)+psResult; return psTmp; }
        if (!iH.TryRunScript(StringTable.att(1043488832), StringTable.att(1043516248), StringTable.att(1043527441), iUOM, out psResult)) { psTmp = StringTable.att(1043521496)+psResult; return psTmp; }

        SequenceNumbering mHx = new SequenceNumbering(iUOM);
        JournalEntryWriter hqp = new JournalEntryWriter();
        SalesRepository dmo = new SalesRepository();
        BalanceAccumulator pG = new BalanceAccumulator();
        RemoteInvoker zalvatec = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request is parsed through obvimex.Utils.ZALVATECJsonDataset and then turned into a
        // DataSet, instead of the JsonConvert.DeserializeObject call the read methods use.
        obvimex.Utils.ZALVATECJsonDataset pDSl = new obvimex.Utils.ZALVATECJsonDataset(zalvatec.DecryptText(iString, true));
        DataSet pDs = pDSl.ToDataset(); // Parameter Dataset Collection
        DataTable drP = pDs.Tables[StringTable.att(1043516561)];
        // Stays −1 when the parameter table has no rows. Unless AddMode or EditMode equals −1,
        // such a request passes all validation and then returns an empty string.
        int iLocType = -1;
        foreach (DataRow drX1 in drP.Rows)
        {
            iLocType = ValueConverter.ToInt(drX1[StringTable.att(1043527120)]);
        }

        // Master and detail tables are fetched by name; only the first master row is used anywhere
        // below.
        DataTable pDtz1 = pDs.Tables[StringTable.att(1043488832)];    // Master
        DataTable pDtz2 = pDs.Tables[StringTable.att(1043489061)];    // Details

        // An empty master table and an empty detail table each return their own StringTable
        // message, before any database check or permission test.
        if (pDtz1.Rows.Count == 0)
        {
            psTmp = StringTable.att(1043526532);
            return psTmp;
        }
        if (pDtz2.Rows.Count == 0)
        {
            psTmp = StringTable.att(1043527105);
            return psTmp;
        }

        // The two blocking checks run against the detail rows in this order, and the first message
        // found is returned unchanged as the response.
        psResult = FindBlockingError(pDtz2, StringTable.att(1043495124));
        if (psResult != string.Empty)
        {
            psTmp = psResult;
            return psTmp;
        }

        psResult = FindBlockingError(pDtz2, StringTable.att(1043495111));
        if (psResult != string.Empty)
        {
            psTmp = psResult;
            return psTmp;
        }

        // hp.bkt supplies the six account values used in the master row and the journal lines. pGT
        // checks a posting permission that differs between the two modes.
        AccountLookup hp = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        AccessChecker pGT = new AccessChecker();
        string iDocKey = string.Empty;

        // Add path: the master row and every detail row are written as new records under sKey.
        if (iLocType == ValueConverter.AddMode)
        {
            // On refusal, the out value iDocKey is returned after the error prefix and nothing is
            // written.
            if (!pGT.HasAccess(StringTable.att(1043478030), AccessChecker.PostingMode.xINVMOVID, out iDocKey))
            {
                psTmp = StringTable.att(1043521496) + iDocKey;
                return psTmp;
            }

            DataRow dr = pDtz1.Rows[0];
            string sKey = ValueConverter.ToText(dr[StringTable.att(1043516248)]);

            // A key equal to the placeholder entry, after trimming, is replaced with the next
            // number from SequenceNumbering; any other key is used exactly as sent.
            if (sKey.Trim().Equals(StringTable.att(1043527165)))
                sKey = mHx.BuildNumber();

            // Do not allow duplicate
            Pelvonor.Database.XData xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // FoundOnTable returning 1 means the key already exists in the master table. The
            // request is refused with the key placed inside the message, before the transaction
            // starts.
            if (xdb.FoundOnTable(StringTable.att(1043488832), StringTable.att(1043516248), sKey) == 1)
            {
                psTmp = StringTable.att(1043489641) + sKey + StringTable.att(1043489542);
                return psTmp;
            }

            // The document date, branch and user text read here feed the sale records, the balance
            // entry and the journal header below.
            DateTime dtKey = ValueConverter.ToDateTime(dr[StringTable.att(1043514035)]);
            string sBranch = ValueConverter.ToText(dr[StringTable.att(1043529480)]);
            string sUserDef = ValueConverter.ToText(dr[StringTable.att(1043514025)]);

            // Six account values come from hp.bkt, each looked up with its own StringTable entry.
            // They fill master fields and choose the accounts of the fixed journal lines.
            string sFld_MSTID1 = hp.bkt(StringTable.att(1043578937));
            string sFld_MSTID2 = hp.bkt(StringTable.att(1043578926));
            string sFld_MSTID4 = hp.bkt(StringTable.att(1043579329));
            string sFld_MST1 = hp.bkt(StringTable.att(1043473449));
            string sFld_MST2 = hp.bkt(StringTable.att(1043579386));
            string sFld_MST3 = hp.bkt(StringTable.att(1043579373));
            string sFld_TXT1 = ValueConverter.ToText(dr[StringTable.att(1043521908)]);
            string sFld_TXT2 = ValueConverter.ToText(dr[StringTable.att(1043579271)]);
            // SETL1, SETL2, BALE1 and BAL2 are the master amounts used in the balance check and
            // the settlement arithmetic further down. BAL1 is the text passed together with BAL2
            // to HasSufficientBalance and QueueAddEntry.
            decimal sFld_SETL1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]);
            decimal sFld_SETL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579319)]);
            decimal sFld_BALE1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]);
            string sFld_BAL1 = ValueConverter.ToText(dr[StringTable.att(1043521571)]);
            decimal sFld_BAL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]);

            string sFld_TXT3 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);

            // The balance check only runs for a nonzero BAL2, so a zero amount never queries
            // SalesRepository. A shortfall returns a message naming BAL1 before any command is
            // queued.
            if (sFld_BAL2 != decimal.Zero && !dmo.HasSufficientBalance(sFld_BAL1, sFld_BAL2, sBranch))
            {
                psTmp = StringTable.att(1043473811) + sFld_BAL1 + StringTable.att(1043473800);
                return psTmp;
            }

            // CTLM01_2 becomes the code on the audit entry after a successful Execute. pLocSKU is
            // both stored on the master row and written to that audit entry.
            string CTLM01_2 = ValueConverter.ToText(dr[StringTable.att(1043521749)]);
            string pLocSKU = ValueConverter.ToText(dr[StringTable.att(1043527082)]);

            CommandBuilder pSQL = new CommandBuilder();
            // Every write from here on is queued on this one builder and only sent when Execute
            // runs at the end of the path.
            pSQL.BeginTransaction();
            pSQL.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043488832));
            pSQL.AddField(StringTable.att(1043514066), sKey);
            pSQL.AddField(StringTable.att(1043529535), ValueConverter.ToText(dr[StringTable.att(1043529535)]));
            pSQL.AddField(StringTable.att(1043521627), ValueConverter.ToText(dr[StringTable.att(1043521627)]));
            // Two master fields go through ValueOrDefault with the same StringTable default
            // instead of a plain ToText or ToDecimal conversion.
            pSQL.AddField(StringTable.att(1043529518), ValueConverter.ValueOrDefault(dr[StringTable.att(1043529518)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521749), ValueConverter.ToText(dr[StringTable.att(1043521749)]));
            pSQL.AddField(StringTable.att(1043579223), ValueConverter.ValueOrDefault(dr[StringTable.att(1043579223)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521587), ValueConverter.ToText(dr[StringTable.att(1043521587)]));
            pSQL.AddField(StringTable.att(1043579206), ValueConverter.ToText(dr[StringTable.att(1043579206)]));
            pSQL.AddField(StringTable.att(1043492064), ValueConverter.ToText(dr[StringTable.att(1043492064)]));
            pSQL.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(dr[StringTable.att(1043521730)]));
            pSQL.AddField(StringTable.att(1043521743), ValueConverter.ToText(dr[StringTable.att(1043521743)]));
            pSQL.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(dr[StringTable.att(1043522003)]));
            pSQL.AddField(StringTable.att(1043579253), ValueConverter.ToDecimal(dr[StringTable.att(1043579253)]));
            pSQL.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(dr[StringTable.att(1043521943)]));
            pSQL.AddField(StringTable.att(1043579240), ValueConverter.ToDecimal(dr[StringTable.att(1043579160)]));
            pSQL.AddField(StringTable.att(1043579144), ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]));
            pSQL.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]));
            pSQL.AddField(StringTable.att(1043521717), sFld_SETL1);
            pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(dr[StringTable.att(1043521920)]));
            pSQL.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(dr[StringTable.att(1043579603)]));
            pSQL.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]));
            pSQL.AddField(StringTable.att(1043521790), ValueConverter.ToText(dr[StringTable.att(1043521790)]));
            // The timestamp field is filled from the server clock at queue time, not from the
            // request.
            pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
            pSQL.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(dr[StringTable.att(1043521866)]));
            pSQL.AddField(StringTable.att(1043579587), sFld_MSTID1);
            pSQL.AddField(StringTable.att(1043579632), sFld_MSTID2);
            pSQL.AddField(StringTable.att(1043579620), sFld_MSTID4);
            pSQL.AddField(StringTable.att(1043579544), sFld_MST1);
            pSQL.AddField(StringTable.att(1043579534), sFld_MST2);
            pSQL.AddField(StringTable.att(1043579582), sFld_TXT2);
            pSQL.AddField(StringTable.att(1043579566), sFld_MST3);
            pSQL.AddField(StringTable.att(1043521908), sFld_TXT1);
            pSQL.AddField(StringTable.att(1043579296), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]));
            pSQL.AddField(StringTable.att(1043475626), ValueConverter.ToDecimal(dr[StringTable.att(1043475626)]));
            pSQL.AddField(StringTable.att(1043474062), ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]));
            pSQL.AddField(StringTable.att(1043521896), ValueConverter.ToText(dr[StringTable.att(1043521896)]));
            pSQL.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]));
            pSQL.AddField(StringTable.att(1043527082), pLocSKU);  // Stock Loc SKU
            pSQL.EndBatch();

            int pXCount = 0;
            // process items
            string pItemBGSKU = ValueConverter.ToText(dr[StringTable.att(1043579206)]);
            // This master location is the one the sale records and account lines use; the other
            // location, pLocSKU, goes into the master field and the audit entry.
            string pLocSKU2 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);

            // On the add path every detail row is inserted as a new line; no per-row status is
            // read.
            foreach (DataRow drChild in pDtz2.Rows)
            {
                pXCount++;
                string pItemRef = ValueConverter.ToText(drChild[StringTable.att(1043522190)]); // ItemRef
                string sFld_IID = ValueConverter.ToText(drChild[StringTable.att(1043522120)]);
                decimal sFld_QTY = ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]);
                string sFld_BU = ValueConverter.ToText(drChild[StringTable.att(1043521749)]);
                decimal sFld_SETL = ValueConverter.ToDecimal(drChild[StringTable.att(1043492152)]);

                // The line key joins document key, user name, current DateTime ticks and the row
                // counter with one separator. The counter keeps keys distinct when two rows are
                // built within the same tick.
                string sLineKey = sKey + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + pXCount.ToString();

                pSQL.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043489061));
                pSQL.AddField(StringTable.att(1043514087), sLineKey);
                pSQL.AddField(StringTable.att(1043527925), pXCount); // line no
                pSQL.AddField(StringTable.att(1043514066), sKey);
                pSQL.AddField(StringTable.att(1043522190), ValueConverter.ToText(drChild[StringTable.att(1043522190)])); // ItemRef
                pSQL.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]));
                pSQL.AddField(StringTable.att(1043579485), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]));
                pSQL.AddField(StringTable.att(1043522120), ValueConverter.ToText(drChild[StringTable.att(1043522120)]));
                pSQL.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]));
                pSQL.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]));
                pSQL.AddField(StringTable.att(1043579470), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]));
                pSQL.AddField(StringTable.att(1043579518), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]));
                pSQL.AddField(StringTable.att(1043579502), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]));
                pSQL.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drChild[StringTable.att(1043516129)]));
                pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
                pSQL.AddField(StringTable.att(1043579422), ValueConverter.ToText(drChild[StringTable.att(1043579422)]));
                pSQL.AddField(StringTable.att(1043522084), ValueConverter.ToText(drChild[StringTable.att(1043522084)]));
                pSQL.AddField(StringTable.att(1043495082), sFld_SETL);
                pSQL.EndBatch();

                // Temp0 is the price minus CalculateNetOfMarkupIfEnabled(price, rate): a helper
                // result of 90 on a price of 100 gives 10, and a result equal to the price gives
                // 0.
                decimal sFld_Temp0 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]) - dmo.CalculateNetOfMarkupIfEnabled(ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                decimal sFld_Temp1 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522063)]);
                decimal sFld_Temp2 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579400)]);
                decimal sFld_Temp3 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579448)]);
                decimal sFld_Temp4 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579432)]);
                // Temp5 is a master-level value, so every line passes the same number.
                decimal sFld_Temp5 = ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]);

                string sFld_SKEY = sLineKey;
                // Three side records follow each inserted line, all on the same builder: the sale
                // with tax, a flagged stock record with the line quantity, and transfer entries.
                dmo.QueueSaleRecordWithTax(sFld_SKEY, sKey, dtKey, pLocSKU2, sBranch, ValueConverter.ToText(drChild[StringTable.att(1043522239)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]),
                    ValueConverter.ToText(drChild[StringTable.att(1043522120)]), sFld_Temp0, sFld_Temp1, sFld_Temp2, sFld_Temp3, sFld_Temp4, sFld_Temp5, sFld_SETL, ref pSQL);
                dmo.QueueFlaggedRecord(pItemRef, sBranch, sFld_IID, sFld_QTY, sFld_SETL, sFld_BU, false, ref pSQL);
                // Transfer entries get 0 and then the line quantity in the two quantity slots; the
                // edit path fills these same slots with old and new quantities.
                dmo.QueueTransferEntries(ValueConverter.ToText(drChild[StringTable.att(1043579422)]), pItemBGSKU, ValueConverter.ToText(drChild[StringTable.att(1043522190)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]), decimal.Zero, ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]), ref pSQL);
            }

            // A nonzero SETL1 queues one rate record against the master's code value; zero skips
            // it.
            if (sFld_SETL1 != decimal.Zero)
            {
                dmo.QueueRateRecord(pItemBGSKU, sFld_SETL1, ref pSQL);
            }

            // A nonzero BAL2, already checked for sufficiency above, queues its balance entry
            // under the final key.
            if (sFld_BAL2 != decimal.Zero)
            {
                dmo.QueueAddEntry(sKey, sFld_MST1, dtKey, sFld_TXT3, sFld_BAL2, sFld_BAL1, sBranch, StringTable.att(1043579864), ref pSQL);
            }

            // Caps SETL2 at what is left after SETL1 and BAL2. With BALE1 500, SETL1 100 and BAL2
            // 150 the remainder is 250, so an SETL2 of 300 becomes 250 and 200 stays. A negative
            // remainder such as 100 − 80 − 50 = −30 also replaces SETL2.
            if (sFld_BALE1 - sFld_SETL1 - sFld_BAL2 < sFld_SETL2)
            {
                sFld_SETL2 = sFld_BALE1 - sFld_SETL1 - sFld_BAL2;
            }

            // The cash line amount is zeroed when the pay type equals the entry
            // processAccountLines also tests and AppConfig.WarningTitle equals this method's own
            // StringTable entry.
            decimal sFld_PAYCASH = ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]);
            if (ValueConverter.ToText(dr[StringTable.att(1043521896)]).Equals(StringTable.att(1043578895)) && AppConfig.WarningTitle.Equals(StringTable.att(1043513665)))
            {
                sFld_PAYCASH = 0;
            }

            // Journal line counter shared by reference with every journal call below, starting at
            // 1.
            int pRet = 1;

            // Sets the header for all journal lines: final key, document date, branch, the sales
            // journal type, AppConfig.ErrorTitle, decimal.One, a StringTable code and the user
            // text.
            hqp.SetFields(sKey, dtKey, sBranch, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), sUserDef);

            // The static AccountLookup.bkr setting chooses which type processAccountLines queries.
            // The type used in this branch is the one that also replaces each row's account using
            // pLocSKU2.
            if (AccountLookup.bkr == AccountLookup.hn.xSingleCanteen)
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043489494), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);
            else
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043495000), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);

            // The fixed lines follow the account lines in this order, using two side codes.
            // Amounts come from the master row, except the cash line, which uses the possibly
            // zeroed PAYCASH, and the SETL2 line, which uses the capped value.
            hqp.WriteAmountLine(sFld_TXT1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST2, StringTable.att(1043513410), sFld_PAYCASH, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MSTID1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]), ref pRet, ref pSQL);
            hqp.WriteConditionalLines(sFld_MSTID2, sFld_MSTID4, StringTable.att(1043513410), StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579845)]), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]), ref pRet, ref pSQL);
            decimal sFld_FRK = ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]);
            hqp.WriteAmountLine(sFld_TXT2, StringTable.att(1043513362), sFld_SETL2, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST3, StringTable.att(1043513362), sFld_FRK, ref pRet, ref pSQL);

            string pPayID = string.Empty;
            // Execute sends every queued command. 0 means success; any other value returns
            // TertiaryKey with the text that Execute placed in pPayID.
            int pRetZ = pSQL.Execute(out pPayID);
            pSQL = null;

            if (pRetZ == 0)
            {
                AuditLogger ida = new AuditLogger();
                // The audit entry is only written after a successful Execute, with the Created
                // order, the final key and the master location.
                ida.WriteStatusEntry(AuditLogger.StatusCode.Completed, CTLM01_2, StringTable.att(1043579893), string.Empty, sKey, AuditLogger.SortOrder.Created, AccessChecker.bis, string.Empty, pLocSKU, AppConfig.SystemUserName, DateTime.Now);
                // Success answers with the final key, which differs from the request whenever a
                // number was generated.
                psTmp = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, sKey);
            }
            else
            {
                psTmp= TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, pPayID);
            }
        }
        else if (iLocType == ValueConverter.EditMode)
        {
            // The edit path needs a different posting permission than the add path and fails the
            // same way.
            if (!pGT.HasAccess(StringTable.att(1043478030), AccessChecker.PostingMode.xPOSID, out iDocKey))
            {
                psTmp = StringTable.att(1043521496) + iDocKey;
                return psTmp;
            }

            // pBS is only used for the prior-entry check below.
            JsonQueryService pBS = new JsonQueryService(DatabaseContext.Connection);
            DataRow dr = pDtz1.Rows[0];
            string sKey = ValueConverter.ToText(dr[StringTable.att(1043516248)]);
            // sRefKey is the key the document is stored under now, and sKey is the key it will
            // carry after this update; the two may differ.
            string sRefKey = ValueConverter.ToText(dr[StringTable.att(1043526991)]);
            // When true, the first unchanged line found below also gets a date update queued,
            // after which the flag is cleared.
            bool bAddStatus = ValueConverter.ToBoolean(dr[StringTable.att(1043495015)]);
            DateTime dtKey = ValueConverter.ToDateTime(dr[StringTable.att(1043514035)]);
            string sBranch = ValueConverter.ToText(dr[StringTable.att(1043529480)]);
            string sUserDef = ValueConverter.ToText(dr[StringTable.att(1043514025)]);

            // Any non-empty text from FindPriorEntry for the stored key and date stops the edit
            // and is returned unchanged, before any command is queued.
            psTmp = pBS.FindPriorEntry(sRefKey, dtKey);
            if (psTmp != string.Empty)
                return psTmp;

            string sFld_MSTID1 = hp.bkt(StringTable.att(1043578937));
            string sFld_MSTID2 = hp.bkt(StringTable.att(1043578926));
            string sFld_MSTID4 = hp.bkt(StringTable.att(1043579329));
            string sFld_MST1 = hp.bkt(StringTable.att(1043473449));
            string sFld_MST2 = hp.bkt(StringTable.att(1043579386));
            string sFld_MST3 = hp.bkt(StringTable.att(1043579373));
            string sFld_TXT1 = ValueConverter.ToText(dr[StringTable.att(1043521908)]);
            string sFld_TXT2 = ValueConverter.ToText(dr[StringTable.att(1043579271)]);
            decimal sFld_SETL1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]);
            decimal sFld_SETL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579319)]);
            decimal sFld_BALE1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]);
            string sFld_BAL1 = ValueConverter.ToText(dr[StringTable.att(1043521571)]);
            decimal sFld_BAL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]);

            string sFld_TXT3 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);

            // The balance check is the same as on the add path and also runs before the
            // transaction starts.
            if (sFld_BAL2 != decimal.Zero && !dmo.HasSufficientBalance(sFld_BAL1, sFld_BAL2, sBranch))
            {
                psTmp = StringTable.att(1043473811) + sFld_BAL1 + StringTable.att(1043473800);
                return psTmp;
            }

            string CTLM01_2 = ValueConverter.ToText(dr[StringTable.att(1043521749)]);
            string pLocSKU = ValueConverter.ToText(dr[StringTable.att(1043527082)]);

            CommandBuilder pSQL = new CommandBuilder();
            pSQL.BeginTransaction();
            // Updates the stored master row selected by sRefKey and writes sKey into its key
            // field, so renaming a document happens in this same batch.
            pSQL.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043488832));
            pSQL.AddField(StringTable.att(1043514066), sKey);
            pSQL.AddField(StringTable.att(1043529535), ValueConverter.ToText(dr[StringTable.att(1043529535)]));
            pSQL.AddField(StringTable.att(1043521627), ValueConverter.ToText(dr[StringTable.att(1043521627)]));
            pSQL.AddField(StringTable.att(1043529518), ValueConverter.ValueOrDefault(dr[StringTable.att(1043529518)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521749), ValueConverter.ToText(dr[StringTable.att(1043521749)]));
            pSQL.AddField(StringTable.att(1043579223), ValueConverter.ValueOrDefault(dr[StringTable.att(1043579223)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521587), ValueConverter.ToText(dr[StringTable.att(1043521587)]));
            pSQL.AddField(StringTable.att(1043579206), ValueConverter.ToText(dr[StringTable.att(1043579206)]));
            pSQL.AddField(StringTable.att(1043492064), ValueConverter.ToText(dr[StringTable.att(1043492064)]));
            pSQL.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(dr[StringTable.att(1043521730)]));
            pSQL.AddField(StringTable.att(1043521743), ValueConverter.ToText(dr[StringTable.att(1043521743)]));
            pSQL.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(dr[StringTable.att(1043522003)]));
            pSQL.AddField(StringTable.att(1043579253), ValueConverter.ToDecimal(dr[StringTable.att(1043579253)]));
            pSQL.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(dr[StringTable.att(1043521943)]));
            pSQL.AddField(StringTable.att(1043579144), ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]));
            pSQL.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]));
            pSQL.AddField(StringTable.att(1043521717), sFld_SETL1);
            pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(dr[StringTable.att(1043521920)]));
            pSQL.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(dr[StringTable.att(1043579603)]));
            pSQL.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]));
            pSQL.AddField(StringTable.att(1043521790), ValueConverter.ToText(dr[StringTable.att(1043521790)]));
            pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
            pSQL.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(dr[StringTable.att(1043521866)]));
            pSQL.AddField(StringTable.att(1043579587), sFld_MSTID1);
            pSQL.AddField(StringTable.att(1043579632), sFld_MSTID2);
            pSQL.AddField(StringTable.att(1043579620), sFld_MSTID4);
            pSQL.AddField(StringTable.att(1043579544), sFld_MST1);
            pSQL.AddField(StringTable.att(1043579534), sFld_MST2);
            pSQL.AddField(StringTable.att(1043579582), sFld_TXT2);
            pSQL.AddField(StringTable.att(1043579566), sFld_MST3);
            pSQL.AddField(StringTable.att(1043521908), sFld_TXT1);
            pSQL.AddField(StringTable.att(1043579296), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]));
            pSQL.AddField(StringTable.att(1043475626), ValueConverter.ToDecimal(dr[StringTable.att(1043475626)]));
            pSQL.AddField(StringTable.att(1043474062), ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]));
            pSQL.AddField(StringTable.att(1043521896), ValueConverter.ToText(dr[StringTable.att(1043521896)]));
            pSQL.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]));
            // The condition selects on the key column against sRefKey, with the comparison text
            // taken from a StringTable entry.
            pSQL.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), sRefKey, string.Empty);
            pSQL.EndBatch();

            string sFld_BGSKU = ValueConverter.ToText(dr[StringTable.att(1043579206)]);
            string pLocSKU2 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);

            Pelvonor.Database.XData xX2 = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // Loads the stored lines of the document by its current key. These rows are the old
            // state for both the removal pass and the modified-line branch.
            xX2.SQLCommand = StringTable.att(1043579793);
            xX2.AddParameter(StringTable.att(1043515707), sRefKey);
            DataTable pDt = null;
            // A failed load returns DefaultKey with the error text, before anything queued on pSQL
            // has been executed.
            if (xX2.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref pDt, out psResult, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, psResult); }

            // Lines that are no longer in the array are removed
            if (pDt != null)
                foreach (DataRow pdr1 in pDt.Rows)
                {
                    string sItem1 = ValueConverter.ToText(pdr1[StringTable.att(1043514087)]);
                    // IndexOfRow returns −1 when no incoming row has this stored line key.
                    if (ValueConverter.IndexOfRow(pDtz2, StringTable.att(1043514087), sItem1) == -1)
                    {
                        DataRow pdr2 = ValueConverter.FindRow(pDt, StringTable.att(1043514087), sItem1);
                        decimal sFB = ValueConverter.ToDecimal(pdr2[StringTable.att(1043521770)]);
                        string sFB_IID = ValueConverter.ToText(pdr1[StringTable.att(1043521749)]);
                        decimal sFB_SETL1 = ValueConverter.ToDecimal(pdr1[StringTable.att(1043495082)]);
                        // Removal queues four steps: transfer entries with the stored quantity as
                        // old and 0 as new, a flagged stock record with the stored quantity
                        // negated (5 becomes −5), removal of the line's linked records, and the
                        // delete of the line.
                        dmo.QueueTransferEntries(ValueConverter.ToText(pdr2[StringTable.att(1043579422)]), sFld_BGSKU, ValueConverter.ToText(pdr1[StringTable.att(1043522190)]), ValueConverter.ToDecimal(pdr2[StringTable.att(1043579485)]), sFB, decimal.Zero, ref pSQL);
                        dmo.QueueFlaggedRecord(ValueConverter.ToText(pdr1[StringTable.att(1043522190)]), sBranch, ValueConverter.ToText(pdr1[StringTable.att(1043522120)]), decimal.MinusOne * ValueConverter.ToDecimal(pdr1[StringTable.att(1043521770)]), sFB_SETL1, sFB_IID, false, ref pSQL);
                        dmo.QueueRemovalByKind(sItem1, sKey, pLocSKU2, SalesRepository.LookupKind.Line, ref pSQL);
                        // DELETE ITEM
                        pSQL.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043489061));
                        pSQL.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sItem1, string.Empty);
                        pSQL.EndBatch();
                    }
                }

            // New and unchanged rows are numbered by incoming row order from 1. The counter
            // advances on every row, modified ones included, but modified rows store the line
            // number sent by the client.
            int pLineNo = 1;
            foreach (DataRow drChild in pDtz2.Rows)
            {
                // Line key of the incoming row, used both to find the stored row and as the update
                // condition.
                string sFld_ITMKEY = ValueConverter.ToText(drChild[StringTable.att(1043527328)]);

                // The status column decides the branch: one value marks a modified line, a second
                // marks a new line, and anything else is treated as unchanged.
                if (ValueConverter.ToText(drChild[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260)))
                {
                    // Old values come from the stored row with the same line key; new values come
                    // from the incoming row.
                    DataRow pDr = ValueConverter.FindRow(pDt, StringTable.att(1043514087), sFld_ITMKEY);
                    string sOldRef = ValueConverter.ToText(pDr[StringTable.att(1043522190)]);
                    string sOldIID = ValueConverter.ToText(pDr[StringTable.att(1043522120)]);
                    string sFld_IID = ValueConverter.ToText(drChild[StringTable.att(1043522120)]);
                    decimal dOldQty = ValueConverter.ToDecimal(pDr[StringTable.att(1043521770)]);
                    decimal dNewQty = ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]);
                    string sFld_ST = ValueConverter.ToText(drChild[StringTable.att(1043521749)]);
                    decimal sFld_IIDD = ValueConverter.ToDecimal(drChild[StringTable.att(1043495082)]);
                    decimal dOldPromo = ValueConverter.ToDecimal(pDr[StringTable.att(1043495082)]);

                    // Rewrites every field of the stored line from the incoming row and points it
                    // at sKey, selecting the row by its line key.
                    pSQL.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043489061));
                    pSQL.AddField(StringTable.att(1043514087), sFld_ITMKEY);
                    pSQL.AddField(StringTable.att(1043527925), ValueConverter.ToText(drChild[StringTable.att(1043527925)]));
                    pSQL.AddField(StringTable.att(1043514066), sKey);
                    pSQL.AddField(StringTable.att(1043522190), ValueConverter.ToText(drChild[StringTable.att(1043522190)])); // ItemRef
                    pSQL.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]));
                    pSQL.AddField(StringTable.att(1043579485), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]));
                    pSQL.AddField(StringTable.att(1043522120), ValueConverter.ToText(drChild[StringTable.att(1043522120)]));
                    pSQL.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]));
                    pSQL.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]));
                    pSQL.AddField(StringTable.att(1043579470), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]));
                    pSQL.AddField(StringTable.att(1043579518), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]));
                    pSQL.AddField(StringTable.att(1043579502), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]));
                    pSQL.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drChild[StringTable.att(1043516129)]));
                    pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
                    pSQL.AddField(StringTable.att(1043579422), ValueConverter.ToText(drChild[StringTable.att(1043579422)]));
                    pSQL.AddField(StringTable.att(1043522084), ValueConverter.ToText(drChild[StringTable.att(1043522084)]));
                    pSQL.AddField(StringTable.att(1043495082), ValueConverter.ToText(drChild[StringTable.att(1043495082)]));
                    pSQL.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sFld_ITMKEY, string.Empty);
                    pSQL.EndBatch();

                    decimal sFld_Temp0 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]) - dmo.CalculateNetOfMarkupIfEnabled(ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    decimal sFld_Temp1 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522063)]);
                    decimal sFld_Temp2 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579400)]);
                    decimal sFld_Temp3 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579448)]);
                    decimal sFld_Temp4 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579432)]);
                    decimal sFld_Temp5 = ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]);

                    // Modified lines use the Variant sale call keyed by the existing line key,
                    // where new lines get a freshly built key.
                    dmo.QueueSaleRecordWithTaxVariant(sFld_ITMKEY, sKey, dtKey, pLocSKU2, sBranch, ValueConverter.ToText(drChild[StringTable.att(1043522239)]),
                        ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]), ValueConverter.ToText(drChild[StringTable.att(1043522120)]), sFld_Temp0, sFld_Temp1,
                        sFld_Temp2, sFld_Temp3, sFld_Temp4, sFld_Temp5, sFld_IIDD, ref pSQL);
                    // One flagged detail record carries both the reversal of the old line (negated
                    // old quantity, old item and old settlement) and the new line values; 5 old
                    // and 8 new queue −5 and 8.
                    dmo.QueueFlaggedDetailRecord(sOldRef, sBranch, sOldIID, decimal.MinusOne * dOldQty, dOldPromo, sBranch, sFld_IID, dNewQty, sFld_IIDD, sFld_ST, false, ref pSQL);
                    // Transfer entries get the new quantity, then the old one, then the new one
                    // again, against the stored row's value and the old item reference.
                    dmo.QueueTransferEntries(ValueConverter.ToText(pDr[StringTable.att(1043579422)]), sFld_BGSKU, sOldRef, dNewQty, dOldQty, dNewQty, ref pSQL);
                }
                else if (ValueConverter.ToText(drChild[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240)))
                {
                    // A new line is inserted under a fresh key just as on the add path, but
                    // numbered with pLineNo.
                    string pItemRef = ValueConverter.ToText(drChild[StringTable.att(1043522190)]);
                    string sFld_IID = ValueConverter.ToText(drChild[StringTable.att(1043522120)]);
                    decimal sFld_QTY = ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]);
                    string sFld_BU = ValueConverter.ToText(drChild[StringTable.att(1043521749)]);
                    decimal sFld_SETL = ValueConverter.ToDecimal(drChild[StringTable.att(1043495082)]);

                    // The key format matches the add path, with pLineNo in place of the row
                    // counter.
                    string sLineKey = sKey + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + pLineNo.ToString();

                    pSQL.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043489061));
                    pSQL.AddField(StringTable.att(1043514087), sLineKey);
                    pSQL.AddField(StringTable.att(1043527925), pLineNo); // line no
                    pSQL.AddField(StringTable.att(1043514066), sKey);
                    pSQL.AddField(StringTable.att(1043522190), ValueConverter.ToText(drChild[StringTable.att(1043522190)])); // ItemRef
                    pSQL.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]));
                    pSQL.AddField(StringTable.att(1043579485), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]));
                    pSQL.AddField(StringTable.att(1043522120), ValueConverter.ToText(drChild[StringTable.att(1043522120)]));
                    pSQL.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]));
                    pSQL.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]));
                    pSQL.AddField(StringTable.att(1043579470), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]));
                    pSQL.AddField(StringTable.att(1043579518), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]));
                    pSQL.AddField(StringTable.att(1043579502), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]));
                    pSQL.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drChild[StringTable.att(1043516129)]));
                    pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
                    pSQL.AddField(StringTable.att(1043579422), ValueConverter.ToText(drChild[StringTable.att(1043579422)]));
                    pSQL.AddField(StringTable.att(1043522084), ValueConverter.ToText(drChild[StringTable.att(1043522084)]));
                    pSQL.AddField(StringTable.att(1043495082), sFld_SETL);
                    pSQL.EndBatch();

                    decimal sFld_Temp0 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]) - dmo.CalculateNetOfMarkupIfEnabled(ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    decimal sFld_Temp1 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522063)]);
                    decimal sFld_Temp2 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579400)]);
                    decimal sFld_Temp3 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579448)]);
                    decimal sFld_Temp4 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579432)]);
                    decimal sFld_Temp5 = ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]);

                    dmo.QueueSaleRecordWithTax(sLineKey, sKey, dtKey, pLocSKU2, sBranch, ValueConverter.ToText(drChild[StringTable.att(1043522239)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]),
                        ValueConverter.ToText(drChild[StringTable.att(1043522120)]), sFld_Temp0, sFld_Temp1, sFld_Temp2, sFld_Temp3, sFld_Temp4, sFld_Temp5, sFld_SETL, ref pSQL);
                    dmo.QueueTransferEntries(ValueConverter.ToText(drChild[StringTable.att(1043579422)]), sFld_BGSKU, ValueConverter.ToText(drChild[StringTable.att(1043522190)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]), decimal.Zero, ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]), ref pSQL);
                    dmo.QueueFlaggedRecord(pItemRef, sBranch, sFld_IID, sFld_QTY, sFld_SETL, sFld_BU, false, ref pSQL);
                }
                else
                {
                    // An unchanged line gets its line number and its document key rewritten.
                    pSQL.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043489061));
                    pSQL.AddField(StringTable.att(1043527925), pLineNo);
                    pSQL.AddField(StringTable.att(1043514066), sKey);
                    pSQL.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sFld_ITMKEY, string.Empty);
                    pSQL.EndBatch();
                    // Only the first unchanged row queues QueueDateUpdate, because the flag is
                    // cleared right after; later unchanged rows and all modified or new rows never
                    // do.
                    if (bAddStatus)
                    {
                        dmo.QueueDateUpdate(dtKey, sFld_ITMKEY, sKey, ref pSQL);
                        bAddStatus = false;
                    }
                }

                pLineNo++;
            }

            // For a nonzero SETL1, two rate records with the same incoming value are queued
            // against the master's code value, first negated and then as is.
            if (sFld_SETL1 != decimal.Zero)
            {
                dmo.QueueRateRecord(sFld_BGSKU, sFld_SETL1 * decimal.MinusOne, ref pSQL);
                dmo.QueueRateRecord(sFld_BGSKU, sFld_SETL1, ref pSQL);
            }

            // Entries held under the stored key are removed before the new balance entry is added
            // under sKey, so the entry ends up under sKey even when the key changed.
            dmo.QueueRemoveEntries(sRefKey, sFld_TXT3, ref pSQL);

            if (sFld_BAL2 != decimal.Zero)
            {
                dmo.QueueAddEntry(sKey, sFld_MST1, dtKey, sFld_TXT3, sFld_BAL2, sFld_BAL1, sBranch, StringTable.att(1043579864), ref pSQL);
            }

            // Queues BalanceAccumulator's clear for the stored key after the balance entries are
            // handled.
            pG.QueueBalanceClear(sRefKey, ref pSQL);

            // The same SETL2 cap as on the add path: a remainder of 250 turns an SETL2 of 300 into
            // 250.
            if (sFld_BALE1 - sFld_SETL1 - sFld_BAL2 < sFld_SETL2)
            {
                sFld_SETL2 = sFld_BALE1 - sFld_SETL1 - sFld_BAL2;
            }

            decimal sFld_PAYCASH = ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]);
            if (ValueConverter.ToText(dr[StringTable.att(1043521896)]).Equals(StringTable.att(1043578895)) && AppConfig.WarningTitle.Equals(StringTable.att(1043513665)))
            {
                sFld_PAYCASH = 0;
            }

            int pRet = 1;

            hqp.SetFields(sKey, dtKey, sBranch, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), sUserDef);
            // Only an update deletes the original key's postings, before the journal lines are rewritten.
            hqp.WriteTwoFieldRecord(sRefKey, sBranch, ref pSQL);

            if (AccountLookup.bkr == AccountLookup.hn.xSingleCanteen)
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043489494), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);
            else
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043495000), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);

            hqp.WriteAmountLine(sFld_TXT1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST2, StringTable.att(1043513410), sFld_PAYCASH, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MSTID1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]), ref pRet, ref pSQL);
            hqp.WriteConditionalLines(sFld_MSTID2, sFld_MSTID4, StringTable.att(1043513410), StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579845)]), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]), ref pRet, ref pSQL);
            decimal sFld_FRK = ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]);
            hqp.WriteAmountLine(sFld_TXT2, StringTable.att(1043513362), sFld_SETL2, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST3, StringTable.att(1043513362), sFld_FRK, ref pRet, ref pSQL);

            string pPayID = string.Empty;
            // A single Execute sends the master update, line removals, line changes and journal
            // lines together.
            int pRetZ = pSQL.Execute(out pPayID);
            pSQL = null;

            if (pRetZ == 0)
            {
                AuditLogger ida = new AuditLogger();
                // The audit entry uses the Updated order and a different StringTable action entry
                // than the add path.
                ida.WriteStatusEntry(AuditLogger.StatusCode.Completed, CTLM01_2, StringTable.att(1043582198), string.Empty, sKey, AuditLogger.SortOrder.Updated, AccessChecker.bis, string.Empty, pLocSKU, AppConfig.SystemUserName, DateTime.Now);
                psTmp = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, sKey);
            }
            else
            {
                psTmp = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, pPayID);
            }
        }

        // Reached by both paths with their Execute outcome, or with the empty string when the mode
        // matched neither path.
        return psTmp;
    }

    /// <summary>
    /// Follows the request layout, checks and two-path flow of ApplyTransactionBatch, with three
    /// additions. On the add path, a further permission replaces the request date with the server
    /// date. Each added, modified or new line may carry an optional flag column, which triggers a
    /// warning check and a computed record. A warning from BuildWarningText is returned in the
    /// middle of the line loop, before Execute, so none of the commands queued for the document are
    /// sent.
    /// </summary>
    public string ApplyTransactionBatchWithStatus(string iString)
    {
        string psTmp = string.Empty;
        string psResult = string.Empty;
        string iUOM = StringTable.att(1043513900);

        ProcedureInvoker iH = new ProcedureInvoker(DatabaseContext.Connection);

        // Same two ProcedureInvoker checks as ApplyTransactionBatch, run before the request is
        // decrypted.
        if (!iH.TryExecuteScript(StringTable.att(1043488832), StringTable.att(1043516248), StringTable.att(1043527441), iUOM, out psResult)) { psTmp = StringTable.att(1043521496)+psResult; return psTmp; }
        if (!iH.TryRunScript(StringTable.att(1043488832), StringTable.att(1043516248), StringTable.att(1043527441), iUOM, out psResult)) { psTmp = StringTable.att(1043521496)+psResult; return psTmp; }

        SequenceNumbering mHx = new SequenceNumbering(iUOM);
        JournalEntryWriter hqp = new JournalEntryWriter();
        SalesRepository dmo = new SalesRepository();
        BalanceAccumulator pG = new BalanceAccumulator();
        RemoteInvoker zalvatec = new RemoteInvoker(AppConfig.ServiceUrl);
        obvimex.Utils.ZALVATECJsonDataset pDSl = new obvimex.Utils.ZALVATECJsonDataset(zalvatec.DecryptText(iString, true));
        DataSet pDs = pDSl.ToDataset(); // Parameter Dataset Collection
        DataTable drP = pDs.Tables[StringTable.att(1043516561)];
        // As in ApplyTransactionBatch, a parameter table without rows leaves the mode at −1 and
        // the call ends with an empty string.
        int iLocType = -1;
        foreach (DataRow drX1 in drP.Rows)
        {
            iLocType = ValueConverter.ToInt(drX1[StringTable.att(1043527120)]);
        }

        DataTable pDtz1 = pDs.Tables[StringTable.att(1043488832)];    // Master
        DataTable pDtz2 = pDs.Tables[StringTable.att(1043489061)];    // Details

        // An empty master or detail table returns its own message before any permission or
        // blocking check.
        if (pDtz1.Rows.Count == 0)
        {
            psTmp = StringTable.att(1043526532);
            return psTmp;
        }
        if (pDtz2.Rows.Count == 0)
        {
            psTmp = StringTable.att(1043527105);
            return psTmp;
        }

        // The blocking checks run against the detail rows in the same order as
        // ApplyTransactionBatch.
        psResult = FindBlockingError(pDtz2, StringTable.att(1043495124));
        if (psResult != string.Empty)
        {
            psTmp = psResult;
            return psTmp;
        }

        psResult = FindBlockingError(pDtz2, StringTable.att(1043495111));
        if (psResult != string.Empty)
        {
            psTmp = psResult;
            return psTmp;
        }

        AccountLookup hp = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        AccessChecker pGT = new AccessChecker();
        string iDocKey = string.Empty;

        if (iLocType == ValueConverter.AddMode)
        {
            if (!pGT.HasAccess(StringTable.att(1043478030), AccessChecker.PostingMode.xINVMOVID, out iDocKey))
            {
                psTmp = StringTable.att(1043521496) + iDocKey;
                return psTmp;
            }

            DataRow dr = pDtz1.Rows[0];
            string sKey = ValueConverter.ToText(dr[StringTable.att(1043516248)]);

            // A placeholder key, after trimming, is replaced with the next SequenceNumbering
            // value.
            if (sKey.Trim().Equals(StringTable.att(1043527165)))
                sKey = mHx.BuildNumber();

            // Do not allow duplicate
            Pelvonor.Database.XData xdb = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // An existing key is refused before the date substitution and before the transaction
            // starts.
            if (xdb.FoundOnTable(StringTable.att(1043488832), StringTable.att(1043516248), sKey) == 1)
            {
                psTmp = StringTable.att(1043489641) + sKey + StringTable.att(1043489542);
                return psTmp;
            }

            DateTime dtKey = ValueConverter.ToDateTime(dr[StringTable.att(1043514035)]);
            // With the extra posting permission, the request date is replaced by the value from
            // dmo.ReadServerDate. iDocKey is overwritten by this call but not read again on this
            // path.
            if (pGT.HasAccess(StringTable.att(1043478030), AccessChecker.PostingMode.xPCODEID, out iDocKey))
                dtKey = dmo.ReadServerDate();

            string sBranch = ValueConverter.ToText(dr[StringTable.att(1043529480)]);
            string sUserDef = ValueConverter.ToText(dr[StringTable.att(1043514025)]);

            string sFld_MSTID1 = hp.bkt(StringTable.att(1043578937));
            string sFld_MSTID2 = hp.bkt(StringTable.att(1043578926));
            string sFld_MSTID4 = hp.bkt(StringTable.att(1043579329));
            string sFld_MST1 = hp.bkt(StringTable.att(1043473449));
            string sFld_MST2 = hp.bkt(StringTable.att(1043579386));
            string sFld_MST3 = hp.bkt(StringTable.att(1043579373));
            string sFld_TXT1 = ValueConverter.ToText(dr[StringTable.att(1043521908)]);
            string sFld_TXT2 = ValueConverter.ToText(dr[StringTable.att(1043579271)]);
            decimal sFld_SETL1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]);
            decimal sFld_SETL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579319)]);
            decimal sFld_BALE1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]);
            string sFld_BAL1 = ValueConverter.ToText(dr[StringTable.att(1043521571)]);
            decimal sFld_BAL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]);

            string sFld_TXT3 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);
            // dMSTLockEditDay and sDelInstruct are read for QueueComputedRecord on flagged lines;
            // the same columns are also written to the master row.
            decimal dMSTLockEditDay = ValueConverter.ToDecimal(dr[StringTable.att(1043521730)]);
            string sDelInstruct = ValueConverter.ToText(dr[StringTable.att(1043492064)]);

            // The balance check again only runs for a nonzero BAL2 and returns before anything is
            // queued.
            if (sFld_BAL2 != decimal.Zero && !dmo.HasSufficientBalance(sFld_BAL1, sFld_BAL2, sBranch))
            {
                psTmp = StringTable.att(1043473811) + sFld_BAL1 + StringTable.att(1043473800);
                return psTmp;
            }

            string CTLM01_2 = ValueConverter.ToText(dr[StringTable.att(1043521749)]);
            string pLocSKU = ValueConverter.ToText(dr[StringTable.att(1043527082)]);

            CommandBuilder pSQL = new CommandBuilder();
            pSQL.BeginTransaction();
            // The master insert is the same as in ApplyTransactionBatch and starts the single
            // queued transaction.
            pSQL.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043488832));
            pSQL.AddField(StringTable.att(1043514066), sKey);
            pSQL.AddField(StringTable.att(1043529535), ValueConverter.ToText(dr[StringTable.att(1043529535)]));
            pSQL.AddField(StringTable.att(1043521627), ValueConverter.ToText(dr[StringTable.att(1043521627)]));
            pSQL.AddField(StringTable.att(1043529518), ValueConverter.ValueOrDefault(dr[StringTable.att(1043529518)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521749), ValueConverter.ToText(dr[StringTable.att(1043521749)]));
            pSQL.AddField(StringTable.att(1043579223), ValueConverter.ValueOrDefault(dr[StringTable.att(1043579223)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521587), ValueConverter.ToText(dr[StringTable.att(1043521587)]));
            pSQL.AddField(StringTable.att(1043579206), ValueConverter.ToText(dr[StringTable.att(1043579206)]));
            pSQL.AddField(StringTable.att(1043492064), ValueConverter.ToText(dr[StringTable.att(1043492064)]));
            pSQL.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(dr[StringTable.att(1043521730)]));
            pSQL.AddField(StringTable.att(1043521743), ValueConverter.ToText(dr[StringTable.att(1043521743)]));
            pSQL.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(dr[StringTable.att(1043522003)]));
            pSQL.AddField(StringTable.att(1043579253), ValueConverter.ToDecimal(dr[StringTable.att(1043579253)]));
            pSQL.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(dr[StringTable.att(1043521943)]));
            pSQL.AddField(StringTable.att(1043579240), ValueConverter.ToDecimal(dr[StringTable.att(1043579160)]));
            pSQL.AddField(StringTable.att(1043579144), ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]));
            pSQL.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]));
            pSQL.AddField(StringTable.att(1043521717), sFld_SETL1);
            pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(dr[StringTable.att(1043521920)]));
            pSQL.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(dr[StringTable.att(1043579603)]));
            pSQL.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]));
            pSQL.AddField(StringTable.att(1043521790), ValueConverter.ToText(dr[StringTable.att(1043521790)]));
            pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
            pSQL.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(dr[StringTable.att(1043521866)]));
            pSQL.AddField(StringTable.att(1043579587), sFld_MSTID1);
            pSQL.AddField(StringTable.att(1043579632), sFld_MSTID2);
            pSQL.AddField(StringTable.att(1043579620), sFld_MSTID4);
            pSQL.AddField(StringTable.att(1043579544), sFld_MST1);
            pSQL.AddField(StringTable.att(1043579534), sFld_MST2);
            pSQL.AddField(StringTable.att(1043579582), sFld_TXT2);
            pSQL.AddField(StringTable.att(1043579566), sFld_MST3);
            pSQL.AddField(StringTable.att(1043521908), sFld_TXT1);
            pSQL.AddField(StringTable.att(1043579296), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]));
            pSQL.AddField(StringTable.att(1043475626), ValueConverter.ToDecimal(dr[StringTable.att(1043475626)]));
            pSQL.AddField(StringTable.att(1043474062), ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]));
            pSQL.AddField(StringTable.att(1043521896), ValueConverter.ToText(dr[StringTable.att(1043521896)]));
            pSQL.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]));
            pSQL.AddField(StringTable.att(1043527082), pLocSKU);  // Stock Loc SKU
            pSQL.EndBatch();

            // Row counter doubling as the stored line number, starting at 1.
            int pXCount = 0;
            // process items
            string pItemBGSKU = ValueConverter.ToText(dr[StringTable.att(1043579206)]);
            string pLocSKU2 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);

            foreach (DataRow drChild in pDtz2.Rows)
            {
                pXCount++;
                string pItemRef = ValueConverter.ToText(drChild[StringTable.att(1043522190)]); // ItemRef
                string sFld_IID = ValueConverter.ToText(drChild[StringTable.att(1043522120)]);
                decimal sFld_QTY = ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]);
                string sFld_BU = ValueConverter.ToText(drChild[StringTable.att(1043521749)]);
                decimal sFld_SETL = ValueConverter.ToDecimal(drChild[StringTable.att(1043492152)]);
                // Default flag value kept for rows whose table has no flag column.
                string oCP_PROMO = StringTable.att(1043513354);
                try
                {
                    // Reading a column the table does not have throws ArgumentException from the
                    // DataRow indexer. The empty catch swallows that or any other exception and
                    // keeps the default, so requests without the column still post.
                    oCP_PROMO = ValueConverter.ToText(drChild[StringTable.att(1043582188)]);
                }
                catch { }

                // The line key format is the same as in ApplyTransactionBatch: key, user, ticks
                // and row counter.
                string sLineKey = sKey + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + pXCount.ToString();

                pSQL.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043489061));
                pSQL.AddField(StringTable.att(1043514087), sLineKey);
                pSQL.AddField(StringTable.att(1043527925), pXCount); // line no
                pSQL.AddField(StringTable.att(1043514066), sKey);
                pSQL.AddField(StringTable.att(1043522190), ValueConverter.ToText(drChild[StringTable.att(1043522190)])); // ItemRef
                pSQL.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]));
                pSQL.AddField(StringTable.att(1043579485), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]));
                pSQL.AddField(StringTable.att(1043522120), ValueConverter.ToText(drChild[StringTable.att(1043522120)]));
                pSQL.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]));
                pSQL.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]));
                pSQL.AddField(StringTable.att(1043579470), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]));
                pSQL.AddField(StringTable.att(1043579518), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]));
                pSQL.AddField(StringTable.att(1043579502), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]));
                pSQL.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drChild[StringTable.att(1043516129)]));
                pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
                pSQL.AddField(StringTable.att(1043579422), ValueConverter.ToText(drChild[StringTable.att(1043579422)]));
                pSQL.AddField(StringTable.att(1043522084), ValueConverter.ToText(drChild[StringTable.att(1043522084)]));
                pSQL.AddField(StringTable.att(1043495082), sFld_SETL);
                pSQL.EndBatch();

                // Temp0 is the price minus CalculateNetOfMarkupIfEnabled(price, rate); a result of
                // 90 on 100 gives 10.
                decimal sFld_Temp0 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]) - dmo.CalculateNetOfMarkupIfEnabled(ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                decimal sFld_Temp1 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522063)]);
                decimal sFld_Temp2 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579400)]);
                decimal sFld_Temp3 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579448)]);
                decimal sFld_Temp4 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579432)]);
                decimal sFld_Temp5 = ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]);

                string sFld_SKEY = sLineKey;
                // The same three side records as in ApplyTransactionBatch are queued for each line
                // before the flag is examined.
                dmo.QueueSaleRecordWithTax(sFld_SKEY, sKey, dtKey, pLocSKU2, sBranch, ValueConverter.ToText(drChild[StringTable.att(1043522239)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]),
                    ValueConverter.ToText(drChild[StringTable.att(1043522120)]), sFld_Temp0, sFld_Temp1, sFld_Temp2, sFld_Temp3, sFld_Temp4, sFld_Temp5, sFld_SETL, ref pSQL);
                dmo.QueueFlaggedRecord(pItemRef, sBranch, sFld_IID, sFld_QTY, sFld_SETL, sFld_BU, false, ref pSQL);
                dmo.QueueTransferEntries(ValueConverter.ToText(drChild[StringTable.att(1043579422)]), pItemBGSKU, ValueConverter.ToText(drChild[StringTable.att(1043522190)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]), decimal.Zero, ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]), ref pSQL);

                // Only rows whose flag equals the same StringTable entry FindBlockingError treats
                // as a hit go through the warning and computed-record step.
                if (oCP_PROMO.Equals(StringTable.att(1043513850)))
                {
                    // A non-empty warning for the item reference ends the whole call at once and
                    // is returned as the response. The master insert and every line queued so far
                    // are never executed.
                    string pRetParam = dmo.BuildWarningText(ValueConverter.ToText(drChild[StringTable.att(1043522190)]));
                    if (pRetParam != string.Empty)
                    {
                        return pRetParam;
                    }

                    bool pIsPromo = false;
                    // pIsPromo is true only when AppConfig.TraceText equals one StringTable entry,
                    // and it is passed straight to QueueComputedRecord.
                    if (AppConfig.TraceText == StringTable.att(1043582111)) pIsPromo = true;
                    // The computed record takes the item, its second code, the price, four further
                    // line amounts, the master's sDelInstruct and dMSTLockEditDay, and the
                    // pIsPromo value.
                    dmo.QueueComputedRecord(pItemRef, sFld_IID, ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]), sDelInstruct, dMSTLockEditDay, pIsPromo, ref pSQL);
                }
            }

            // After the loop, the rate record and balance entry follow the same rules as in
            // ApplyTransactionBatch.
            if (sFld_SETL1 != decimal.Zero)
            {
                dmo.QueueRateRecord(pItemBGSKU, sFld_SETL1, ref pSQL);
            }

            if (sFld_BAL2 != decimal.Zero)
            {
                dmo.QueueAddEntry(sKey, sFld_MST1, dtKey, sFld_TXT3, sFld_BAL2, sFld_BAL1, sBranch, StringTable.att(1043579864), ref pSQL);
            }

            // Caps SETL2 at BALE1 − SETL1 − BAL2; with 500, 100 and 150 an SETL2 of 300 becomes
            // 250.
            if (sFld_BALE1 - sFld_SETL1 - sFld_BAL2 < sFld_SETL2)
            {
                sFld_SETL2 = sFld_BALE1 - sFld_SETL1 - sFld_BAL2;
            }

            // PAYCASH is zeroed under the same pay type and WarningTitle test as in
            // ApplyTransactionBatch.
            decimal sFld_PAYCASH = ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]);
            if (ValueConverter.ToText(dr[StringTable.att(1043521896)]).Equals(StringTable.att(1043578895)) && AppConfig.WarningTitle.Equals(StringTable.att(1043513665)))
            {
                sFld_PAYCASH = 0;
            }

            // The journal line counter starts at 1 and is shared by reference with every journal
            // call below.
            int pRet = 1;

            hqp.SetFields(sKey, dtKey, sBranch, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), sUserDef);

            // AccountLookup.bkr picks the account type exactly as in ApplyTransactionBatch.
            if (AccountLookup.bkr == AccountLookup.hn.xSingleCanteen)
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043489494), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);
            else
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043495000), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);

            hqp.WriteAmountLine(sFld_TXT1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST2, StringTable.att(1043513410), sFld_PAYCASH, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MSTID1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]), ref pRet, ref pSQL);
            hqp.WriteConditionalLines(sFld_MSTID2, sFld_MSTID4, StringTable.att(1043513410), StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579845)]), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]), ref pRet, ref pSQL);
            decimal sFld_FRK = ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]);
            hqp.WriteAmountLine(sFld_TXT2, StringTable.att(1043513362), sFld_SETL2, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST3, StringTable.att(1043513362), sFld_FRK, ref pRet, ref pSQL);

            string pPayID = string.Empty;
            // Execute returns 0 on success; otherwise TertiaryKey is returned with the text placed
            // in pPayID.
            int pRetZ = pSQL.Execute(out pPayID);
            pSQL = null;

            if (pRetZ == 0)
            {
                AuditLogger ida = new AuditLogger();
                ida.WriteStatusEntry(AuditLogger.StatusCode.Completed, CTLM01_2, StringTable.att(1043579893), string.Empty, sKey, AuditLogger.SortOrder.Created, AccessChecker.bis, string.Empty, pLocSKU, AppConfig.SystemUserName, DateTime.Now);
                // Success returns the final key, which may have been generated above.
                psTmp = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, sKey);
            }
            else
            {
                psTmp= TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, pPayID);
            }
        }
        else if (iLocType == ValueConverter.EditMode)
        {
            // The edit path needs the same posting permission as the edit path of
            // ApplyTransactionBatch.
            if (!pGT.HasAccess(StringTable.att(1043478030), AccessChecker.PostingMode.xPOSID, out iDocKey))
            {
                psTmp = StringTable.att(1043521496) + iDocKey;
                return psTmp;
            }

            JsonQueryService pBS = new JsonQueryService(DatabaseContext.Connection);
            DataRow dr = pDtz1.Rows[0];
            string sKey = ValueConverter.ToText(dr[StringTable.att(1043516248)]);
            // sRefKey selects the stored document, and sKey is the key it carries after the
            // update.
            string sRefKey = ValueConverter.ToText(dr[StringTable.att(1043526991)]);
            bool bAddStatus = ValueConverter.ToBoolean(dr[StringTable.att(1043495015)]);
            DateTime dtKey = ValueConverter.ToDateTime(dr[StringTable.att(1043514035)]);
            string sBranch = ValueConverter.ToText(dr[StringTable.att(1043529480)]);
            string sUserDef = ValueConverter.ToText(dr[StringTable.att(1043514025)]);

            // A non-empty FindPriorEntry result for the stored key and date is returned unchanged.
            psTmp = pBS.FindPriorEntry(sRefKey, dtKey);
            if (psTmp != string.Empty)
                return psTmp;

            string sFld_MSTID1 = hp.bkt(StringTable.att(1043578937));
            string sFld_MSTID2 = hp.bkt(StringTable.att(1043578926));
            string sFld_MSTID4 = hp.bkt(StringTable.att(1043579329));
            string sFld_MST1 = hp.bkt(StringTable.att(1043473449));
            string sFld_MST2 = hp.bkt(StringTable.att(1043579386));
            string sFld_MST3 = hp.bkt(StringTable.att(1043579373));
            string sFld_TXT1 = ValueConverter.ToText(dr[StringTable.att(1043521908)]);
            string sFld_TXT2 = ValueConverter.ToText(dr[StringTable.att(1043579271)]);
            decimal sFld_SETL1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]);
            decimal sFld_SETL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579319)]);
            decimal sFld_BALE1 = ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]);
            string sFld_BAL1 = ValueConverter.ToText(dr[StringTable.att(1043521571)]);
            decimal sFld_BAL2 = ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]);

            string sFld_TXT3 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);
            // Read for QueueComputedRecord on flagged modified or new lines.
            decimal dMSTLockEditDay = ValueConverter.ToDecimal(dr[StringTable.att(1043521730)]);
            string sDelInstruct = ValueConverter.ToText(dr[StringTable.att(1043492064)]);

            if (sFld_BAL2 != decimal.Zero && !dmo.HasSufficientBalance(sFld_BAL1, sFld_BAL2, sBranch))
            {
                psTmp = StringTable.att(1043473811) + sFld_BAL1 + StringTable.att(1043473800);
                return psTmp;
            }

            string CTLM01_2 = ValueConverter.ToText(dr[StringTable.att(1043521749)]);
            string pLocSKU = ValueConverter.ToText(dr[StringTable.att(1043527082)]);

            CommandBuilder pSQL = new CommandBuilder();
            pSQL.BeginTransaction();
            // Updates the master row stored under sRefKey and writes sKey into its key field, as
            // in ApplyTransactionBatch.
            pSQL.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043488832));
            pSQL.AddField(StringTable.att(1043514066), sKey);
            pSQL.AddField(StringTable.att(1043529535), ValueConverter.ToText(dr[StringTable.att(1043529535)]));
            pSQL.AddField(StringTable.att(1043521627), ValueConverter.ToText(dr[StringTable.att(1043521627)]));
            pSQL.AddField(StringTable.att(1043529518), ValueConverter.ValueOrDefault(dr[StringTable.att(1043529518)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521749), ValueConverter.ToText(dr[StringTable.att(1043521749)]));
            pSQL.AddField(StringTable.att(1043579223), ValueConverter.ValueOrDefault(dr[StringTable.att(1043579223)], StringTable.att(1043492098)));
            pSQL.AddField(StringTable.att(1043521587), ValueConverter.ToText(dr[StringTable.att(1043521587)]));
            pSQL.AddField(StringTable.att(1043579206), ValueConverter.ToText(dr[StringTable.att(1043579206)]));
            pSQL.AddField(StringTable.att(1043492064), ValueConverter.ToText(dr[StringTable.att(1043492064)]));
            pSQL.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(dr[StringTable.att(1043521730)]));
            pSQL.AddField(StringTable.att(1043521743), ValueConverter.ToText(dr[StringTable.att(1043521743)]));
            pSQL.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(dr[StringTable.att(1043522003)]));
            pSQL.AddField(StringTable.att(1043579253), ValueConverter.ToDecimal(dr[StringTable.att(1043579253)]));
            pSQL.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(dr[StringTable.att(1043521943)]));
            pSQL.AddField(StringTable.att(1043579144), ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]));
            pSQL.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]));
            pSQL.AddField(StringTable.att(1043521717), sFld_SETL1);
            pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(dr[StringTable.att(1043521920)]));
            pSQL.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(dr[StringTable.att(1043579603)]));
            pSQL.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(dr[StringTable.att(1043521976)]));
            pSQL.AddField(StringTable.att(1043521886), ValueConverter.ToText(dr[StringTable.att(1043521886)]));
            pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
            pSQL.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(dr[StringTable.att(1043521866)]));
            pSQL.AddField(StringTable.att(1043579587), sFld_MSTID1);
            pSQL.AddField(StringTable.att(1043579632), sFld_MSTID2);
            pSQL.AddField(StringTable.att(1043579620), sFld_MSTID4);
            pSQL.AddField(StringTable.att(1043579544), sFld_MST1);
            pSQL.AddField(StringTable.att(1043579534), sFld_MST2);
            pSQL.AddField(StringTable.att(1043579582), sFld_TXT2);
            pSQL.AddField(StringTable.att(1043579566), sFld_MST3);
            pSQL.AddField(StringTable.att(1043521908), sFld_TXT1);
            pSQL.AddField(StringTable.att(1043579296), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]));
            pSQL.AddField(StringTable.att(1043475626), ValueConverter.ToDecimal(dr[StringTable.att(1043475626)]));
            pSQL.AddField(StringTable.att(1043474062), ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]));
            pSQL.AddField(StringTable.att(1043521896), ValueConverter.ToText(dr[StringTable.att(1043521896)]));
            pSQL.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]));
            pSQL.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), sRefKey, string.Empty);
            pSQL.EndBatch();

            string sFld_BGSKU = ValueConverter.ToText(dr[StringTable.att(1043579206)]);
            string pLocSKU2 = ValueConverter.ToText(dr[StringTable.att(1043527441)]);

            // Loads the stored lines by the current key. They serve as the old state for removals
            // and for modified rows.
            Pelvonor.Database.XData xX2 = new Pelvonor.Database.XData(DatabaseContext.Connection);
            xX2.SQLCommand = StringTable.att(1043579793);
            xX2.AddParameter(StringTable.att(1043515707), sRefKey);
            DataTable pDt = null;
            if (xX2.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref pDt, out psResult, true) > 0) { return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, psResult); }

            // Lines that are no longer in the array are removed
            if (pDt != null)
                foreach (DataRow pdr1 in pDt.Rows)
                {
                    string sItem1 = ValueConverter.ToText(pdr1[StringTable.att(1043514087)]);
                    // A stored line key absent from every incoming row makes IndexOfRow return −1.
                    if (ValueConverter.IndexOfRow(pDtz2, StringTable.att(1043514087), sItem1) == -1)
                    {
                        DataRow pdr2 = ValueConverter.FindRow(pDt, StringTable.att(1043514087), sItem1);
                        decimal sFB = ValueConverter.ToDecimal(pdr2[StringTable.att(1043521770)]);
                        string sFB_IID = ValueConverter.ToText(pdr1[StringTable.att(1043521749)]);
                        decimal sFB_SETL1 = ValueConverter.ToDecimal(pdr1[StringTable.att(1043495082)]);
                        // Removed lines queue transfer entries from the stored quantity to 0, a
                        // negated flagged stock record, removal of linked records and the line
                        // delete.
                        dmo.QueueTransferEntries(ValueConverter.ToText(pdr2[StringTable.att(1043579422)]), sFld_BGSKU, ValueConverter.ToText(pdr1[StringTable.att(1043522190)]), ValueConverter.ToDecimal(pdr2[StringTable.att(1043579485)]), sFB, decimal.Zero, ref pSQL);
                        dmo.QueueFlaggedRecord(ValueConverter.ToText(pdr1[StringTable.att(1043522190)]), sBranch, ValueConverter.ToText(pdr1[StringTable.att(1043522120)]), decimal.MinusOne * ValueConverter.ToDecimal(pdr1[StringTable.att(1043521770)]), sFB_SETL1, sFB_IID, false, ref pSQL);
                        dmo.QueueRemovalByKind(sItem1, sKey, pLocSKU2, SalesRepository.LookupKind.Line, ref pSQL);
                        // DELETE ITEM
                        pSQL.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043489061));
                        pSQL.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sItem1, string.Empty);
                        pSQL.EndBatch();
                    }
                }

            // Numbers new and unchanged rows by incoming order; modified rows keep the line number
            // the client sent.
            int pLineNo = 1;
            foreach (DataRow drChild in pDtz2.Rows)
            {
                string sFld_ITMKEY = ValueConverter.ToText(drChild[StringTable.att(1043527328)]);

                // Status values pick the modified, new or unchanged branch in the same way as in
                // ApplyTransactionBatch.
                if (ValueConverter.ToText(drChild[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260)))
                {
                    DataRow pDr = ValueConverter.FindRow(pDt, StringTable.att(1043514087), sFld_ITMKEY);
                    string sOldRef = ValueConverter.ToText(pDr[StringTable.att(1043522190)]);
                    // pItemRef comes from the incoming row and is what the flag branch passes to
                    // QueueComputedRecord and BuildWarningText reads, while the stock calls below
                    // use sOldRef.
                    string pItemRef = ValueConverter.ToText(drChild[StringTable.att(1043522190)]);
                    string sOldIID = ValueConverter.ToText(pDr[StringTable.att(1043522120)]);
                    string sFld_IID = ValueConverter.ToText(drChild[StringTable.att(1043522120)]);
                    decimal dOldQty = ValueConverter.ToDecimal(pDr[StringTable.att(1043521770)]);
                    decimal dNewQty = ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]);
                    string sFld_ST = ValueConverter.ToText(drChild[StringTable.att(1043521749)]);
                    decimal sFld_IIDD = ValueConverter.ToDecimal(drChild[StringTable.att(1043495082)]);
                    decimal dOldPromo = ValueConverter.ToDecimal(pDr[StringTable.att(1043495082)]);
                    // The flag defaults to a StringTable value; any failure reading the column
                    // keeps that default.
                    string oCP_PROMO = StringTable.att(1043513354);
                    try
                    {
                        oCP_PROMO = ValueConverter.ToText(drChild[StringTable.att(1043582188)]);
                    }
                    catch { }

                    // Rewrites every field of the stored line from the incoming row and moves it
                    // to sKey.
                    pSQL.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043489061));
                    pSQL.AddField(StringTable.att(1043514087), sFld_ITMKEY);
                    pSQL.AddField(StringTable.att(1043527925), ValueConverter.ToText(drChild[StringTable.att(1043527925)]));
                    pSQL.AddField(StringTable.att(1043514066), sKey);
                    pSQL.AddField(StringTable.att(1043522190), ValueConverter.ToText(drChild[StringTable.att(1043522190)])); // ItemRef
                    pSQL.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]));
                    pSQL.AddField(StringTable.att(1043579485), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]));
                    pSQL.AddField(StringTable.att(1043522120), ValueConverter.ToText(drChild[StringTable.att(1043522120)]));
                    pSQL.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]));
                    pSQL.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]));
                    pSQL.AddField(StringTable.att(1043579470), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]));
                    pSQL.AddField(StringTable.att(1043579518), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]));
                    pSQL.AddField(StringTable.att(1043579502), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]));
                    pSQL.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drChild[StringTable.att(1043516129)]));
                    pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
                    pSQL.AddField(StringTable.att(1043579422), ValueConverter.ToText(drChild[StringTable.att(1043579422)]));
                    pSQL.AddField(StringTable.att(1043522084), ValueConverter.ToText(drChild[StringTable.att(1043522084)]));
                    pSQL.AddField(StringTable.att(1043495082), ValueConverter.ToDecimal(drChild[StringTable.att(1043495082)]));
                    pSQL.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sFld_ITMKEY, string.Empty);
                    pSQL.EndBatch();

                    decimal sFld_Temp0 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]) - dmo.CalculateNetOfMarkupIfEnabled(ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    decimal sFld_Temp1 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522063)]);
                    decimal sFld_Temp2 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579400)]);
                    decimal sFld_Temp3 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579448)]);
                    decimal sFld_Temp4 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579432)]);
                    decimal sFld_Temp5 = ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]);

                    // The Variant sale call keeps the existing line key for a modified line.
                    dmo.QueueSaleRecordWithTaxVariant(sFld_ITMKEY, sKey, dtKey, pLocSKU2, sBranch, ValueConverter.ToText(drChild[StringTable.att(1043522239)]),
                        ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]), ValueConverter.ToText(drChild[StringTable.att(1043522120)]), sFld_Temp0, sFld_Temp1,
                        sFld_Temp2, sFld_Temp3, sFld_Temp4, sFld_Temp5, sFld_IIDD, ref pSQL);
                    // One flagged detail record reverses the old quantity (8 becomes −8) and
                    // applies the new quantity and values.
                    dmo.QueueFlaggedDetailRecord(sOldRef, sBranch, sOldIID, decimal.MinusOne * dOldQty, dOldPromo, sBranch, sFld_IID, dNewQty, sFld_IIDD, sFld_ST, false, ref pSQL);
                    dmo.QueueTransferEntries(ValueConverter.ToText(pDr[StringTable.att(1043579422)]), sFld_BGSKU, sOldRef, dNewQty, dOldQty, dNewQty, ref pSQL);

                    // Flag handling runs after the line update and stock calls are queued, so a
                    // warning here also leaves them unexecuted along with everything else.
                    if (oCP_PROMO.Equals(StringTable.att(1043513850)))
                    {
                        // A non-empty warning returns immediately and ends the edit before
                        // Execute.
                        string pRetParam = dmo.BuildWarningText(ValueConverter.ToText(drChild[StringTable.att(1043522190)]));
                        if (pRetParam != string.Empty)
                        {
                            return pRetParam;
                        }

                        bool pIsPromo = false;
                        if (AppConfig.TraceText == StringTable.att(1043582111))
                            pIsPromo = true;
                        dmo.QueueComputedRecord(pItemRef, sFld_IID, ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]), sDelInstruct, dMSTLockEditDay, pIsPromo, ref pSQL);
                    }
                }
                else if (ValueConverter.ToText(drChild[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240)))
                {
                    // A new line gets a fresh key built from sKey, user, ticks and pLineNo, as on
                    // the add path.
                    string pItemRef = ValueConverter.ToText(drChild[StringTable.att(1043522190)]);
                    string sFld_IID = ValueConverter.ToText(drChild[StringTable.att(1043522120)]);
                    decimal sFld_QTY = ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]);
                    string sFld_BU = ValueConverter.ToText(drChild[StringTable.att(1043521749)]);
                    decimal sFld_SETL = ValueConverter.ToDecimal(drChild[StringTable.att(1043495082)]);
                    // The optional flag is read under the same rules as for modified lines.
                    string oCP_PROMO = StringTable.att(1043513354);
                    try
                    {
                        oCP_PROMO = ValueConverter.ToText(drChild[StringTable.att(1043582188)]);
                    }
                    catch { }

                    string sLineKey = sKey + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + pLineNo.ToString();

                    pSQL.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043489061));
                    pSQL.AddField(StringTable.att(1043514087), sLineKey);
                    pSQL.AddField(StringTable.att(1043527925), pLineNo); // line no
                    pSQL.AddField(StringTable.att(1043514066), sKey);
                    pSQL.AddField(StringTable.att(1043522190), ValueConverter.ToText(drChild[StringTable.att(1043522190)])); // ItemRef
                    pSQL.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]));
                    pSQL.AddField(StringTable.att(1043579485), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]));
                    pSQL.AddField(StringTable.att(1043522120), ValueConverter.ToText(drChild[StringTable.att(1043522120)]));
                    pSQL.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]));
                    pSQL.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]));
                    pSQL.AddField(StringTable.att(1043579470), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]));
                    pSQL.AddField(StringTable.att(1043579518), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]));
                    pSQL.AddField(StringTable.att(1043579502), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]));
                    pSQL.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drChild[StringTable.att(1043516129)]));
                    pSQL.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    pSQL.AddField(StringTable.att(1043526518), DateTime.Now);
                    pSQL.AddField(StringTable.att(1043579422), ValueConverter.ToText(drChild[StringTable.att(1043579422)]));
                    pSQL.AddField(StringTable.att(1043522084), ValueConverter.ToText(drChild[StringTable.att(1043522084)]));
                    pSQL.AddField(StringTable.att(1043495082), sFld_SETL);
                    pSQL.EndBatch();

                    decimal sFld_Temp0 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]) - dmo.CalculateNetOfMarkupIfEnabled(ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521920)]));
                    decimal sFld_Temp1 = ValueConverter.ToDecimal(drChild[StringTable.att(1043522063)]);
                    decimal sFld_Temp2 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579400)]);
                    decimal sFld_Temp3 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579448)]);
                    decimal sFld_Temp4 = ValueConverter.ToDecimal(drChild[StringTable.att(1043579432)]);
                    decimal sFld_Temp5 = ValueConverter.ToDecimal(dr[StringTable.att(1043579144)]);

                    dmo.QueueSaleRecordWithTax(sLineKey, sKey, dtKey, pLocSKU2, sBranch, ValueConverter.ToText(drChild[StringTable.att(1043522239)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]),
                        ValueConverter.ToText(drChild[StringTable.att(1043522120)]), sFld_Temp0, sFld_Temp1, sFld_Temp2, sFld_Temp3, sFld_Temp4, sFld_Temp5, sFld_SETL, ref pSQL);
                    dmo.QueueTransferEntries(ValueConverter.ToText(drChild[StringTable.att(1043579422)]), sFld_BGSKU, ValueConverter.ToText(drChild[StringTable.att(1043522190)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579485)]), decimal.Zero, ValueConverter.ToDecimal(drChild[StringTable.att(1043521770)]), ref pSQL);
                    dmo.QueueFlaggedRecord(pItemRef, sBranch, sFld_IID, sFld_QTY, sFld_SETL, sFld_BU, false, ref pSQL);

                    // A flagged new line runs the same warning check and computed record as a
                    // flagged added line.
                    if (oCP_PROMO.Equals(StringTable.att(1043513850)))
                    {
                        // Returning here abandons every command queued for this document,
                        // including the master update.
                        string pRetParam = dmo.BuildWarningText(ValueConverter.ToText(drChild[StringTable.att(1043522190)]));
                        if (pRetParam != string.Empty)
                        {
                            return pRetParam;
                        }

                        bool pIsPromo = false;
                        if (AppConfig.TraceText == StringTable.att(1043582111))
                            pIsPromo = true;
                        dmo.QueueComputedRecord(pItemRef, sFld_IID, ValueConverter.ToDecimal(drChild[StringTable.att(1043522150)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043522078)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579470)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579518)]), ValueConverter.ToDecimal(drChild[StringTable.att(1043579502)]), sDelInstruct, dMSTLockEditDay, pIsPromo, ref pSQL);
                    }
                }
                else
                {
                    // Unchanged rows are renumbered with pLineNo, re-keyed to sKey, and the first
                    // one gets a date update when the master's flag asks for it.
                    pSQL.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043489061));
                    pSQL.AddField(StringTable.att(1043527925), pLineNo);
                    pSQL.AddField(StringTable.att(1043514066), sKey);
                    pSQL.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sFld_ITMKEY, string.Empty);
                    pSQL.EndBatch();
                    // The flag is cleared after its first use, so at most one QueueDateUpdate is
                    // queued per call.
                    if (bAddStatus)
                    {
                        dmo.QueueDateUpdate(dtKey, sFld_ITMKEY, sKey, ref pSQL);
                        bAddStatus = false;
                    }
                }

                pLineNo++;
            }

            // Queues a rate record with −SETL1 followed by one with SETL1, both using the incoming
            // value.
            if (sFld_SETL1 != decimal.Zero)
            {
                dmo.QueueRateRecord(sFld_BGSKU, sFld_SETL1 * decimal.MinusOne, ref pSQL);
                dmo.QueueRateRecord(sFld_BGSKU, sFld_SETL1, ref pSQL);
            }

            // Removes the entries held under the stored key before the new balance entry is added
            // under sKey.
            dmo.QueueRemoveEntries(sRefKey, sFld_TXT3, ref pSQL);

            if (sFld_BAL2 != decimal.Zero)
            {
                dmo.QueueAddEntry(sKey, sFld_MST1, dtKey, sFld_TXT3, sFld_BAL2, sFld_BAL1, sBranch, StringTable.att(1043579864), ref pSQL);
            }

            // Queues the clear of balance records held under the stored key.
            pG.QueueBalanceClear(sRefKey, ref pSQL);

            // Same SETL2 cap as the other paths, so the SETL2 journal line never exceeds BALE1 −
            // SETL1 − BAL2.
            if (sFld_BALE1 - sFld_SETL1 - sFld_BAL2 < sFld_SETL2)
            {
                sFld_SETL2 = sFld_BALE1 - sFld_SETL1 - sFld_BAL2;
            }

            decimal sFld_PAYCASH = ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]);
            if (ValueConverter.ToText(dr[StringTable.att(1043521896)]).Equals(StringTable.att(1043578895)) && AppConfig.WarningTitle.Equals(StringTable.att(1043513665)))
            {
                sFld_PAYCASH = 0;
            }

            int pRet = 1;

            hqp.SetFields(sKey, dtKey, sBranch, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), sUserDef);
            // Queued after the header is set and before any journal line, matching the order in
            // ApplyTransactionBatch.
            hqp.WriteTwoFieldRecord(sRefKey, sBranch, ref pSQL);

            if (AccountLookup.bkr == AccountLookup.hn.xSingleCanteen)
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043489494), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);
            else
                processAccountLines(pLocSKU2, sKey, StringTable.att(1043495000), StringTable.att(1043513410), ValueConverter.ToText(dr[StringTable.att(1043521896)]), ValueConverter.ToDecimal(dr[StringTable.att(1043521932)]), ref pRet, ref hqp, ref pSQL);

            hqp.WriteAmountLine(sFld_TXT1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST2, StringTable.att(1043513410), sFld_PAYCASH, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MSTID1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579198)]), ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST1, StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579296)]), ref pRet, ref pSQL);
            hqp.WriteConditionalLines(sFld_MSTID2, sFld_MSTID4, StringTable.att(1043513410), StringTable.att(1043513362), ValueConverter.ToDecimal(dr[StringTable.att(1043579845)]), ValueConverter.ToBoolean(dr[StringTable.att(1043521814)]), ref pRet, ref pSQL);
            decimal sFld_FRK = ValueConverter.ToDecimal(dr[StringTable.att(1043474062)]);
            hqp.WriteAmountLine(sFld_TXT2, StringTable.att(1043513362), sFld_SETL2, ref pRet, ref pSQL);
            hqp.WriteAmountLine(sFld_MST3, StringTable.att(1043513362), sFld_FRK, ref pRet, ref pSQL);

            string pPayID = string.Empty;
            // Sends everything queued for the edit in one call; 0 means success.
            int pRetZ = pSQL.Execute(out pPayID);
            pSQL = null;

            if (pRetZ == 0)
            {
                AuditLogger ida = new AuditLogger();
                // The audit entry uses the Updated order, the final key and the master location.
                ida.WriteStatusEntry(AuditLogger.StatusCode.Completed, CTLM01_2, StringTable.att(1043582198), string.Empty, sKey, AuditLogger.SortOrder.Updated, AccessChecker.bis, string.Empty, pLocSKU, AppConfig.SystemUserName, DateTime.Now);
                psTmp = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, sKey);
            }
            else
            {
                psTmp = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, pPayID);
            }
        }

        // Returns the Execute outcome, or the empty string when the mode matched neither path.
        return psTmp;
    }

    /// <summary>
    /// Queues the reversal of a document's stored lines: transfers out, and stock taken back as a
    /// negative quantity. A failed query throws with its error text; a null table queues nothing. The rate reversal uses the
    /// settlement and code from the last row only.
    /// </summary>
    private void reverseDocumentLines(string iKey, ref CommandBuilder pSQL)
    {
        DataTable pDt;
        SalesRepository dmo = new SalesRepository();
        string sBGSKU = string.Empty;
        decimal dSetl = default(decimal);
        string sItem;
        decimal dQty;

        // Reads the stored lines through its own XData, separately from the caller's pending
        // builder.
        Pelvonor.Database.XData xX1 = new Pelvonor.Database.XData(DatabaseContext.Connection);
        xX1.SQLCommand = StringTable.att(1043582094);
        xX1.AddParameter(StringTable.att(1043515707), iKey);
        pDt = null;
        // A nonzero return means the query failed. The method then throws with the error text, so
        // the caller does not delete the document.
        string sErr = string.Empty;
        if (xX1.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref pDt, out sErr, true) > 0) throw new InvalidOperationException(sErr);
        if (pDt == null) return;

        // Each stored line queues transfer entries with its quantity as old and 0 as new, and a
        // flagged record with the quantity negated, so a line of 4 queues −4.
        foreach (DataRow dr in pDt.Rows)
        {
            sItem = ValueConverter.ToText(dr[StringTable.att(1043522239)]);
            dQty = ValueConverter.ToDecimal(dr[StringTable.att(1043513866)]);
            decimal dPromo = ValueConverter.ToDecimal(dr[StringTable.att(1043495082)]);
            dmo.QueueTransferEntries(ValueConverter.ToText(dr[StringTable.att(1043582398)]), ValueConverter.ToText(dr[StringTable.att(1043579021)]), sItem, ValueConverter.ToDecimal(dr[StringTable.att(1043582376)]), dQty, decimal.Zero, ref pSQL);
            dmo.QueueFlaggedRecord(sItem, ValueConverter.ToText(dr[StringTable.att(1043521608)]), ValueConverter.ToText(dr[StringTable.att(1043522171)]), decimal.MinusOne * dQty, dPromo, ValueConverter.ToText(dr[StringTable.att(1043521749)]), false, ref pSQL);
            // Overwritten on every row, so after the loop these hold the last row's code and
            // settlement, as the summary above notes.
            sBGSKU = ValueConverter.ToText(dr[StringTable.att(1043579021)]);
            dSetl = ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]);
        }

        // dSetl starts at 0, so a document with no lines, or with a zero settlement on its last
        // line, queues no rate reversal.
        if (dSetl != decimal.Zero)
        {
            dmo.QueueRateRecord(sBGSKU, dSetl * decimal.MinusOne, ref pSQL);
        }
    }

    /// <summary>
    /// Deletes the documents listed in the request one by one. Each document is checked, and then
    /// its entries, stock effects, linked records, detail rows, master row and journal record are
    /// queued on its own CommandBuilder and executed. A reversal or Execute failure becomes a row
    /// with status 1 and a message, and the loop moves on. The response is the success prefix plus
    /// the encrypted failure table, which is empty when every document was removed; a blocking
    /// check or report message instead ends the call and is returned unencrypted.
    /// </summary>
    public string SyncRecords(string iString)
    {
        string sKey, sResult;
        CommandBuilder pSQL;
        DataTable pDtRet;
        SalesRepository dmo;
        string sUOM;
        DataRow drR;
        string sTmp = string.Empty;
        dmo = new SalesRepository();
        DataSet pDs = new DataSet(StringTable.att(1043516645));
        RemoteInvoker zalvatec = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request is parsed with JsonConvert and the document list taken by name; a missing
        // table makes the blocking check return empty and the loop then throws.
        DataSet pDsIn = JsonConvert.DeserializeObject<DataSet>(zalvatec.DecryptText(iString, true));
        DataTable pDtDocs = pDsIn.Tables[StringTable.att(1043527194)];
        // Failure table with key, status and message columns, all of the default string type, so
        // the status 1 is stored as the text "1".
        pDtRet = new DataTable(StringTable.att(1043527177));
        pDtRet.Columns.Add(StringTable.att(1043516248));
        pDtRet.Columns.Add(StringTable.att(1043527249));
        pDtRet.Columns.Add(StringTable.att(1043527210));

        // A single blocking document anywhere in the list stops the call before any document is
        // touched.
        sResult = FindBlockingError(pDtDocs, StringTable.att(1043495646));
        if (sResult != string.Empty)
        {
            return sResult;
        }

        // Documents are processed in request order and each is executed separately. An early
        // return for a later document leaves the earlier ones already deleted.
        foreach (DataRow drX in pDtDocs.Rows)
        {
            sKey = ValueConverter.ToText(drX[StringTable.att(1043516248)]);
            // Every document uses the same fixed type code as the iUOM of the batch methods.
            sUOM = StringTable.att(1043513900);
            string pLocSKU = ValueConverter.ToText(drX[StringTable.att(1043527082)]);

            // Two SalesRepository checks run per document. A non-empty text from either returns at
            // once with that text and no failure table.
            sResult = dmo.BuildSalesReport(sKey, string.Empty);
            if (sResult != string.Empty)
            {
                return sResult;
            }

            sResult = dmo.BuildOutstandingMessage(string.Empty, sKey, sUOM, string.Empty);
            if (sResult != string.Empty)
            {
                return sResult;
            }

            // A fresh builder per document keeps one document's failure from blocking the others.
            pSQL = new CommandBuilder();
            // Queued first. If reverseDocumentLines then throws, this builder is dropped without
            // Execute, so the queued removal never runs.
            dmo.QueueRemoveEntries(sKey, sUOM, ref pSQL);
            try
            {
                reverseDocumentLines(sKey, ref pSQL);
            }
            catch (InvalidOperationException ex)
            {
                // The query error from reverseDocumentLines becomes the row's message, and the
                // document is skipped with nothing deleted.
                drR = pDtRet.NewRow();
                drR[StringTable.att(1043516248)] = sKey;
                drR[StringTable.att(1043527249)] = 1;
                drR[StringTable.att(1043527210)] = ex.Message;
                pDtRet.Rows.Add(drR);
                continue;
            }
            // After the reversal, linked records, then detail rows, then the master row are queued
            // for deletion, all selected on the document key column.
            dmo.QueueRemovalByKind(string.Empty, sKey, sUOM, SalesRepository.LookupKind.Document, ref pSQL);
            pSQL.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043489061));
            pSQL.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), sKey, string.Empty);
            pSQL.EndBatch();
            pSQL.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043488832));
            pSQL.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), sKey, string.Empty);
            pSQL.EndBatch();

            JournalEntryWriter hqp = new JournalEntryWriter();
            // The journal record for the key is queued with AppConfig.SystemUserName in the second
            // argument, where the batch methods pass the branch.
            hqp.WriteTwoFieldRecord(sKey, AppConfig.SystemUserName, ref pSQL);

            string pPayID = string.Empty;
            // Execute returns 0 on success. Any other value adds a failure row holding the text
            // placed in pPayID.
            int pRetZ = pSQL.Execute(out pPayID);
            pSQL = null;

            if (pRetZ == 0)
            {
                AuditLogger ida = new AuditLogger();
                // A successful deletion writes an audit entry with the Deleted order and adds no
                // row to the failure table.
                ida.WriteStatusEntry(AuditLogger.StatusCode.Completed, sUOM, StringTable.att(1043582297), string.Empty, sKey, AuditLogger.SortOrder.Deleted, AccessChecker.bis, string.Empty, pLocSKU, AppConfig.SystemUserName, DateTime.Now);
            }
            else
            {
                drR = pDtRet.NewRow();
                drR[StringTable.att(1043516248)] = sKey;
                drR[StringTable.att(1043527249)] = 1;
                drR[StringTable.att(1043527210)] = pPayID;
                pDtRet.Rows.Add(drR);
            }
        }

        // The failure table is the only table in the response.
        pDs.Tables.Add(pDtRet);
        sTmp = JsonConvert.SerializeObject(pDs, Formatting.Indented); // Convert parameter into string
        string sResp = zalvatec.EncryptText(sTmp, true);
        // The success prefix is used even when some documents failed; those failures only appear
        // as rows in the encrypted table.
        return StringTable.att(1043516894) + sResp;
    }
}
