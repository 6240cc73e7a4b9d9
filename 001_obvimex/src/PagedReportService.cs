/*
 * Serves encrypted JSON requests from a remote client against the database. Each public method
 * decrypts the request through RemoteInvoker, deserializes it into a DataSet and reads values from
 * named tables. It then runs queries through XData or queues writes in a CommandBuilder. Read
 * methods answer with an encrypted, prefixed JSON DataSet. SynchronizeRecords saves a header, its
 * details and journal lines in one executed batch, and CollectValidationErrors deletes records by
 * id. Query errors come back as unencrypted text joined to TextConstants.DefaultKey.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class PagedReportService
{
    #region [ Constructors ]

    public PagedReportService()
    {
        // Do Nothing
    }

    #endregion

    #region [ Public Variables ]
    /// <summary>
    /// _numpag receives the computed page count; _pagina holds the zero-based page to serve.
    /// </summary>
    private long _numpag;
    private int _pagina;


    #endregion

    #region [ Public Methods ]

    /// <summary>
    /// Returns one page of rows behind a header table that describes the paging.
    /// </summary>
    public string BuildPagedDataset(string Json)
    {
        string sSQL;
        string sCountSQL;
        DataTable dt = null;
        DataTable dtHeader;
        DataSet dsFinal;
        DataRow dr;
        string sError = string.Empty;
        string jsonString = string.Empty;

        sSQL = string.Empty;
        sCountSQL = string.Empty;
        long iTotalRecord = 0, iCount = 0;

        dsFinal = new DataSet(StringTable.att(1043516645));

        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        DataSet ds = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(Json, true));

        DataTable dtt = ds.Tables[StringTable.att(1043516561)];
        string sLastUniqID = string.Empty;

        // Only the last row's values survive. An empty table leaves the id empty and the page at
        // its earlier value, 0 on a new instance.
        foreach (DataRow d in dtt.Rows)
        {
            sLastUniqID = ValueConverter.ToText(d[StringTable.att(1043517217)]);
            _pagina = ValueConverter.ToInt(d[StringTable.att(1043515603)]);
        }

        string sAddNew1 = string.Empty;
        sSQL = StringTable.att(1043523043);
        sCountSQL = StringTable.att(1043522878);
        sAddNew1 = StringTable.att(1043523216);
        // Both queries get the same filter, so the count describes exactly the rows being paged.
        sSQL += sAddNew1;
        sCountSQL += sAddNew1;

        XData xdata = new XData(DatabaseContext.Connection);

        dt = null;
        xdata.SQLCommand = sCountSQL;
        // Both parameters receive the id wrapped on both sides in the same text.
        xdata.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + sLastUniqID + StringTable.att(1043515688));
        xdata.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + sLastUniqID + StringTable.att(1043515688));

        // A positive return counts as failure: the error text is returned at once, unencrypted and
        // without the success prefix.
        if (xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref dt, out sError, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sError);
        }

        // When the count query returns no rows, the total stays 0.
        if (dt.Rows.Count > 0)
        {
            iTotalRecord = Convert.ToInt64(dt.Rows[0][StringTable.att(1043516129)]);
        }

        // Ceiling division: with a page size of 20, 45 records give 2 full pages plus 1, so 3; 40
        // give 2; 0 give 0. A page size of 0 throws here.
        if (iTotalRecord % AppConfig.PageSize == 0)
            iCount = iTotalRecord / AppConfig.PageSize;
        else
            iCount = (iTotalRecord / AppConfig.PageSize) + 1;

        _numpag = iCount;

        // Out-of-range pages fall back to the first. With 3 pages, page 5 checks 6 > 3 and becomes
        // 0, while page 2 checks 3 > 3 and stays. With 0 pages any request becomes 0.
        if (_pagina + 1 > iCount)
            _pagina = 0;

        //datatable to give first page details
        dtHeader = new DataTable(StringTable.att(1043516561));
        // Reuses the request table's name and echoes the id, total, page actually served and page
        // count, so the client can see a reset.
        dtHeader.Columns.Add(StringTable.att(1043516141));
        dtHeader.Columns.Add(StringTable.att(1043516056), typeof(long));
        dtHeader.Columns.Add(StringTable.att(1043515603), typeof(int));
        dtHeader.Columns.Add(StringTable.att(1043516041), typeof(long));

        dr = dtHeader.NewRow();
        dr[StringTable.att(1043516141)] = sLastUniqID;
        dr[StringTable.att(1043516056)] = iTotalRecord;
        dr[StringTable.att(1043515603)] = _pagina;
        dr[StringTable.att(1043516041)] = iCount;
        dtHeader.Rows.Add(dr);

        dsFinal.Tables.Add(dtHeader);

        sSQL += StringTable.att(1043529038);

        // Page size, then an offset of page times size: page 2 with size 20 starts at row 40.
        sSQL = sSQL + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (_pagina * AppConfig.PageSize).ToString() + StringTable.att(1043521293);

        // A fresh XData is bound to the same two parameters for the page query.
        xdata = new XData(DatabaseContext.Connection);

        dt = null;
        xdata.SQLCommand = sSQL;
        xdata.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + sLastUniqID + StringTable.att(1043515688));
        xdata.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + sLastUniqID + StringTable.att(1043515688));

        if (xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref dt, out sError, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sError);
        }

        // The page rows follow the header as the second table.
        dsFinal.Tables.Add(dt);

        jsonString = JsonConvert.SerializeObject(dsFinal, Newtonsoft.Json.Formatting.Indented);

        // Only success answers are encrypted and prefixed; the error returns above are not.
        string SendToDevice = invoker.EncryptText(jsonString, true);

        return StringTable.att(1043516894) + SendToDevice;
    }

    /// <summary>
    /// Runs two queries on the same request value and returns both result tables, in that order, in
    /// one encrypted DataSet. The value is bound as given, without the wrapping that
    /// BuildPagedDataset adds.
    /// </summary>
    public string BuildLookupDataset(string Json)
    {
        string sSQL;
        DataTable dt;
        string sError = string.Empty;
        string jsonString = string.Empty;

        sSQL = string.Empty;
        DataSet dsFinal;

        dsFinal = new DataSet(StringTable.att(1043516645));

        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        DataSet ds = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(Json, true));

        DataTable dtt = ds.Tables[StringTable.att(1043516561)];
        string sTallyLoc = string.Empty;

        // With several rows, only the last one's value is used.
        foreach (DataRow d in dtt.Rows)
        {
            sTallyLoc = ValueConverter.ToText(d[StringTable.att(1043516248)]);
        }

        sSQL = StringTable.att(1043523148);

        XData xdata = new XData(DatabaseContext.Connection);
        dt = null;
        xdata.SQLCommand = sSQL;
        xdata.AddParameter(StringTable.att(1043529131), sTallyLoc);

        // This name is the one SynchronizeRecords reads its header table by; the second query uses
        // the name of its detail table.
        if (xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043529243), ref dt, out sError, true) > 0)
        {
            // A failure in either query returns at once, so no partial dataset is sent.
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sError);
        }

        dsFinal.Tables.Add(dt);

        sSQL = StringTable.att(1043523484);

        xdata = new XData(DatabaseContext.Connection);
        dt = null;
        xdata.SQLCommand = sSQL;
        xdata.AddParameter(StringTable.att(1043529131), sTallyLoc);

        if (xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043529537), ref dt, out sError, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sError);
        }

        dsFinal.Tables.Add(dt);

        jsonString = JsonConvert.SerializeObject(dsFinal, Newtonsoft.Json.Formatting.Indented);

        string SendToDevice = invoker.EncryptText(jsonString, true);

        return StringTable.att(1043516894) + SendToDevice;
    }

    /// <summary>
    /// Saves one header with its detail rows in add or edit mode and queues matching journal lines,
    /// all run by one IC.Execute call. Empty input and duplicate ids get plain status texts. A
    /// failed lookup of existing details returns a DefaultKey error. Execution gives SecondaryKey
    /// on success or TertiaryKey with its message. Any other mode returns an empty string.
    /// </summary>
    public string SynchronizeRecords(string Json)
    {
        CommandBuilder IC;
        DataRow drHeader;
        DataTable dtHeader, dtDetail, dtExisting;
        DataSet dsReq;
        JournalEntryWriter entry;
        string sResult = string.Empty;
        string sError = string.Empty;
        string RetMsg = string.Empty;
        string sUniqID;
        int iMode;

        SequenceNumbering numbering = new SequenceNumbering(StringTable.att(1043526557));
        entry = new JournalEntryWriter();

        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        dsReq = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(Json, true));

        DataTable dtt = dsReq.Tables[StringTable.att(1043516561)];
        // If the request table has no rows, this stays -1 and neither mode branch runs.
        iMode = -1;

        foreach (DataRow d in dtt.Rows)
        {
            iMode = ValueConverter.ToInt(d[StringTable.att(1043527120)]);
        }

        dtHeader = dsReq.Tables[StringTable.att(1043529243)];
        dtDetail = dsReq.Tables[StringTable.att(1043529537)];

        // Both tables need rows; each empty case has its own message and nothing is written.
        if (dtHeader.Rows.Count == 0)
        {
            return StringTable.att(1043526532);
        }
        if (dtDetail.Rows.Count == 0)
        {
            return StringTable.att(1043527105);
        }

        AccountLookup lookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);

        if (iMode == ValueConverter.AddMode)
        {
            // Only the first header row is used; further header rows are ignored.
            drHeader = dtHeader.Rows[0];
            sUniqID = ValueConverter.ToText(drHeader[StringTable.att(1043516248)]);

            // A header id equal to this marker after trimming is replaced by the next generated
            // number.
            if (sUniqID.Trim().Equals(StringTable.att(1043527165)))
            {
                sUniqID = numbering.BuildNumber();
            }

            XData xdata = new XData(DatabaseContext.Connection);
            // An id already on the header table stops the save before anything is queued.
            if (xdata.FoundOnTable(StringTable.att(1043529243), StringTable.att(1043516248), sUniqID) == 1)
            {
                return StringTable.att(1043527146) + sUniqID + StringTable.att(1043527066);
            }

            DateTime dtVoucher = ValueConverter.ToDateTime(drHeader[StringTable.att(1043514035)]);
            string sNarration = ValueConverter.ToText(drHeader[StringTable.att(1043529480)]);
            string sReference = ValueConverter.ToText(drHeader[StringTable.att(1043514025)]);
            string sLedger = ValueConverter.ToText(drHeader[StringTable.att(1043513944)]);
            decimal dAmount = ValueConverter.ToDecimal(drHeader[StringTable.att(1043513866)]);

            // Every insert below goes into this one builder and runs together at the end.
            IC = new CommandBuilder();

            IC.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043529243));
            IC.AddField(StringTable.att(1043514066), sUniqID);
            IC.AddField(StringTable.att(1043529535), sNarration);
            IC.AddField(StringTable.att(1043529518), dtVoucher);
            IC.AddField(StringTable.att(1043521749), ValueConverter.ToText(drHeader[StringTable.att(1043527441)]));
            IC.AddField(StringTable.att(1043513944), sLedger);
            IC.AddField(StringTable.att(1043513930), ValueConverter.ToText(drHeader[StringTable.att(1043513930)]));
            IC.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(drHeader[StringTable.att(1043513885)]));
            IC.AddField(StringTable.att(1043521743), ValueConverter.ToText(drHeader[StringTable.att(1043514025)]));
            IC.AddField(StringTable.att(1043513866), dAmount);
            IC.AddField(StringTable.att(1043527896), ValueConverter.ToDecimal(drHeader[StringTable.att(1043527896)]));
            IC.AddField(StringTable.att(1043521790), ValueConverter.ToText(drHeader[StringTable.att(1043527881)]));
            IC.AddField(StringTable.att(1043526518), DateTime.Now);
            IC.EndBatch();

            int iCountEntry = 1;

            // GeneralJournalType fills the voucher-type slot, and the header reference becomes the
            // BillName of every journal line.
            entry.SetFields(sUniqID, dtVoucher, sNarration, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), sReference);
            entry.WriteAmountLine(sLedger, StringTable.att(1043513410), dAmount, ref iCountEntry, ref IC);

            int iSerial = 0;

            foreach (DataRow drDetail in dtDetail.Rows)
            {
                iSerial++;

                // Joins voucher id, user name, clock ticks and serial, so detail rows created in
                // the same tick still differ.
                string sLineID = string.Concat(sUniqID, StringTable.att(1043514111), AppConfig.SystemUserName
                    , StringTable.att(1043514111), DateTime.Now.Ticks.ToString()
                    , StringTable.att(1043514111), iSerial.ToString());

                IC.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043529537));
                IC.AddField(StringTable.att(1043514087), sLineID);
                IC.AddField(StringTable.att(1043527925), iSerial);
                IC.AddField(StringTable.att(1043514066), sUniqID);
                IC.AddField(StringTable.att(1043513944), ValueConverter.ToText(drDetail[StringTable.att(1043513944)]));
                // These two values come from the header row, not the detail row, and are the same
                // on every detail row.
                IC.AddField(StringTable.att(1043513930), ValueConverter.ToText(drHeader[StringTable.att(1043513930)]));
                IC.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(drHeader[StringTable.att(1043513885)]));
                IC.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drDetail[StringTable.att(1043513866)]));
                IC.AddField(StringTable.att(1043527911), DateTime.Now);
                IC.EndBatch();

                entry.WriteAmountLine(ValueConverter.ToText(drDetail[StringTable.att(1043513944)]), StringTable.att(1043513362)
                    , ValueConverter.ToDecimal(drDetail[StringTable.att(1043513866)]), ref iCountEntry, ref IC);
            }

            RetMsg = string.Empty;
            // Zero means success; any other value means failure, with the reason in RetMsg.
            int iResult = IC.Execute(out RetMsg);

            if (iResult == 0)
                sResult = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            else
                sResult = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, RetMsg);
        }
        else if (iMode == ValueConverter.EditMode)
        {
            // Edit mode writes the new id while matching the header on the old id, so the voucher
            // id can change in the same save.
            drHeader = dtHeader.Rows[0];
            sUniqID = ValueConverter.ToText(drHeader[StringTable.att(1043516248)]);
            string sOldUniqID = ValueConverter.ToText(drHeader[StringTable.att(1043526991)]);
            DateTime dtVoucher = ValueConverter.ToDateTime(drHeader[StringTable.att(1043514035)]);
            string sNarration = ValueConverter.ToText(drHeader[StringTable.att(1043529480)]);
            string sReference = ValueConverter.ToText(drHeader[StringTable.att(1043514025)]);
            // The debit account comes from lookup.bkt with a fixed key, not from the request.
            string sAccount = lookup.bkt(StringTable.att(1043521685));
            string sContraLedger = ValueConverter.ToText(drHeader[StringTable.att(1043521669)]);
            decimal dAmount = ValueConverter.ToDecimal(drHeader[StringTable.att(1043521717)]);

            IC = new CommandBuilder();

            IC.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043521701));
            IC.AddField(StringTable.att(1043514066), sUniqID);
            IC.AddField(StringTable.att(1043529535), sNarration);
            IC.AddField(StringTable.att(1043521627), ValueConverter.ToText(drHeader[StringTable.att(1043521608)]));
            IC.AddField(StringTable.att(1043529518), dtVoucher);
            IC.AddField(StringTable.att(1043521749), ValueConverter.ToText(drHeader[StringTable.att(1043527441)]));
            IC.AddField(StringTable.att(1043521661), ValueConverter.ToText(drHeader[StringTable.att(1043521554)]));
            IC.AddField(StringTable.att(1043521543), ValueConverter.ToText(drHeader[StringTable.att(1043514045)]));
            IC.AddField(StringTable.att(1043521587), ValueConverter.ToText(drHeader[StringTable.att(1043521571)]));
            IC.AddField(StringTable.att(1043513930), ValueConverter.ToText(drHeader[StringTable.att(1043513930)]));
            IC.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(drHeader[StringTable.att(1043513885)]));
            IC.AddField(StringTable.att(1043521743), ValueConverter.ToText(drHeader[StringTable.att(1043514025)]));
            IC.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(drHeader[StringTable.att(1043521987)]));
            IC.AddField(StringTable.att(1043522035), ValueConverter.ToDecimal(drHeader[StringTable.att(1043522017)]));
            IC.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(drHeader[StringTable.att(1043527896)]));
            IC.AddField(StringTable.att(1043521717), dAmount);
            IC.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drHeader[StringTable.att(1043521932)]));
            IC.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(drHeader[StringTable.att(1043521967)]));
            IC.AddField(StringTable.att(1043521886), ValueConverter.ToText(drHeader[StringTable.att(1043527881)]));
            IC.AddField(StringTable.att(1043526518), DateTime.Now);
            IC.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(drHeader[StringTable.att(1043521866)]));
            IC.AddField(StringTable.att(1043521908), sAccount);
            IC.AddField(StringTable.att(1043521669), sContraLedger);
            IC.AddField(StringTable.att(1043521896), ValueConverter.ToText(drHeader[StringTable.att(1043521896)]));
            IC.AddField(StringTable.att(1043521814), false);
            IC.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), sOldUniqID, string.Empty);
            IC.EndBatch();

            // This query runs at once, before the queued commands. If it fails, the early return
            // drops everything queued so far.
            XData xdata = new XData(DatabaseContext.Connection) { SQLCommand = StringTable.att(1043521800) };
            xdata.AddParameter(StringTable.att(1043515707), sOldUniqID);

            dtExisting = null;
            if (xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref dtExisting, out sError, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sError);
            }

            if (dtExisting != null)
            {
                foreach (DataRow drExisting in dtExisting.Rows)
                {
                    string sExistingID = ValueConverter.ToText(drExisting[StringTable.att(1043514087)]);

                    // Queues a delete for each stored detail row whose id is absent from the
                    // incoming detail table.
                    if (ValueConverter.IndexOfRow(dtDetail, StringTable.att(1043514087), sExistingID) == -1)
                    {
                        IC.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043522200));
                        IC.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sExistingID, string.Empty);
                        IC.EndBatch();
                    }
                }
            }

            int iLine = 1;

            // iLine advances for every incoming row, so line numbers follow the incoming order: 1,
            // 2, 3 for three rows.
            foreach (DataRow drDetail in dtDetail.Rows)
            {
                string sDetailID = ValueConverter.ToText(drDetail[StringTable.att(1043527328)]);
                string sStatus = ValueConverter.ToText(drDetail[StringTable.att(1043527249)]);

                // One status updates a stored row in full under a fresh line id, and another
                // inserts a new row. Any other status only renumbers the row and points it at the
                // current voucher id.
                if (sStatus.Equals(StringTable.att(1043527260)))
                {
                    string sLineID = string.Concat(sUniqID, StringTable.att(1043514111), AppConfig.SystemUserName
                        , StringTable.att(1043514111), DateTime.Now.Ticks.ToString()
                        , StringTable.att(1043514111), iLine.ToString());

                    IC.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043522200));
                    IC.AddField(StringTable.att(1043514087), sLineID);
                    IC.AddField(StringTable.att(1043514066), sUniqID);
                    IC.AddField(StringTable.att(1043527925), iLine);
                    IC.AddField(StringTable.att(1043522190), ValueConverter.ToText(drDetail[StringTable.att(1043522239)]));
                    IC.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drDetail[StringTable.att(1043513866)]));
                    IC.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522136)]));
                    IC.AddField(StringTable.att(1043522120), ValueConverter.ToText(drDetail[StringTable.att(1043522171)]));
                    IC.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522066)]));
                    IC.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522063)]));
                    IC.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522104)]));
                    IC.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drDetail[StringTable.att(1043521932)]));
                    IC.AddField(StringTable.att(1043526518), DateTime.Now);
                    IC.AddField(StringTable.att(1043522084), ValueConverter.ToText(drDetail[StringTable.att(1043522084)]));
                    // Matches the row by its previous id while its id field is replaced with
                    // sLineID.
                    IC.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sDetailID, string.Empty);
                    IC.EndBatch();
                }
                else if (sStatus.Equals(StringTable.att(1043527240)))
                {
                    string sLineID = string.Concat(sUniqID, StringTable.att(1043514111), AppConfig.SystemUserName
                        , StringTable.att(1043514111), DateTime.Now.Ticks.ToString()
                        , StringTable.att(1043514111), iLine.ToString());

                    IC.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043522200));
                    IC.AddField(StringTable.att(1043514087), sLineID);
                    IC.AddField(StringTable.att(1043514066), sUniqID);
                    IC.AddField(StringTable.att(1043527925), iLine);
                    IC.AddField(StringTable.att(1043522190), ValueConverter.ToText(drDetail[StringTable.att(1043522239)]));
                    IC.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(drDetail[StringTable.att(1043513866)]));
                    IC.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522136)]));
                    IC.AddField(StringTable.att(1043522120), ValueConverter.ToText(drDetail[StringTable.att(1043522171)]));
                    IC.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522066)]));
                    IC.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522063)]));
                    IC.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(drDetail[StringTable.att(1043522104)]));
                    IC.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(drDetail[StringTable.att(1043521932)]));
                    IC.AddField(StringTable.att(1043522084), ValueConverter.ToText(drDetail[StringTable.att(1043522084)]));
                    IC.AddField(StringTable.att(1043526518), DateTime.Now);
                    IC.EndBatch();
                }
                else
                {
                    IC.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043522200));
                    IC.AddField(StringTable.att(1043527925), iLine);
                    IC.AddField(StringTable.att(1043514066), sUniqID);
                    IC.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), sDetailID, string.Empty);
                    IC.EndBatch();
                }

                iLine++;
            }

            int iCountEntry = 1;

            entry.SetFields(sUniqID, dtVoucher, sNarration, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), sReference);
            // Deletes journal rows for the old id and the incoming narration. It is queued ahead
            // of the new lines, which carry the same values when neither changed.
            entry.WriteTwoFieldRecord(sOldUniqID, sNarration, ref IC);
            // The edit journal is one pair: the looked-up account debited and the contra ledger
            // credited with the header amount, neither rounded nor checked for zero.
            entry.WriteAmountLines(sAccount, sContraLedger, dAmount, ref iCountEntry, ref IC);

            RetMsg = string.Empty;
            int iResult = IC.Execute(out RetMsg);

            if (iResult == 0)
                sResult = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            else
                sResult = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, RetMsg);
        }

        return sResult;
    }

    /// <summary>
    /// For each id in the request table, deletes its detail rows, header row and journal rows in a
    /// batch of its own, so one failing id does not stop the others. Only failures enter the
    /// response, each with the id, status 1 and the execute message. An all-success run returns an
    /// empty table, still encrypted and prefixed.
    /// </summary>
    public string CollectValidationErrors(string Json)
    {
        CommandBuilder IC;
        DataTable dtResp;
        DataRow drError;
        string sUniqID;
        string jsonString = string.Empty;

        DataSet dsFinal = new DataSet(StringTable.att(1043516645));

        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet dsReq = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(Json, true));

        DataTable dtt = dsReq.Tables[StringTable.att(1043527194)];

        dtResp = new DataTable(StringTable.att(1043527177));
        // Columns added without a type hold strings, so the status is stored as the text 1.
        dtResp.Columns.Add(StringTable.att(1043527229));
        dtResp.Columns.Add(StringTable.att(1043527249));
        dtResp.Columns.Add(StringTable.att(1043527210));

        foreach (DataRow d in dtt.Rows)
        {
            sUniqID = ValueConverter.ToText(d[StringTable.att(1043516248)]);

            IC = new CommandBuilder();

            IC.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043522200));
            IC.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), sUniqID, string.Empty);
            IC.EndBatch();

            IC.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043521701));
            IC.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), sUniqID, string.Empty);
            IC.EndBatch();

            JournalEntryWriter entry = new JournalEntryWriter();
            // Journal rows are matched on the id with the system user name in the narration slot.
            entry.WriteTwoFieldRecord(sUniqID, AppConfig.SystemUserName, ref IC);

            string RetMsg = string.Empty;
            int iResult = IC.Execute(out RetMsg);

            if (iResult != 0)
            {
                drError = dtResp.NewRow();
                drError[StringTable.att(1043527229)] = sUniqID;
                drError[StringTable.att(1043527249)] = 1;
                drError[StringTable.att(1043527210)] = RetMsg;
                dtResp.Rows.Add(drError);
            }
        }

        dsFinal.Tables.Add(dtResp);
        jsonString = JsonConvert.SerializeObject(dsFinal, Newtonsoft.Json.Formatting.Indented);

        string SendToDevice = invoker.EncryptText(jsonString, true);

        return StringTable.att(1043516894) + SendToDevice;
    }

    #endregion
}
