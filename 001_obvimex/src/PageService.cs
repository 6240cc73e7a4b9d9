/*
 * Answers encrypted JSON requests against the database. Each public method decrypts its argument
 * with RemoteInvoker, deserializes it into a DataSet and reads its inputs from named tables,
 * taking the last row where a loop is used. Query results go back as indented JSON, encrypted
 * again and prefixed with a fixed marker. A nonzero return from a query ends the call with a fixed
 * error reply instead. basePages and maxPage are instance fields, so their values persist across
 * GetPage calls on the same object.
 */
using obvimex;
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class PageService
{
    /// <summary>
    /// Set to the page count computed by the most recent GetPage call.
    /// </summary>
    private long maxPage;
    /// <summary>
    /// Zero-based page index from the client. Because it is a field, it keeps the previous call's
    /// value when the request table has no rows.
    /// </summary>
    private int basePages;

    public string GetPage(string strJsonDecode)
    {
        string repserv = string.Empty;

        DataTable dtPaging;
        string docId;
        long countData, allPage;
        DataRow dr;
        string queAll = string.Empty;
        DataTable dt;

        countData = 0;
        allPage = 0;
        DataSet ds2 = new DataSet(StringTable.Get(1043516645));

        RemoteInvoker j = new RemoteInvoker(AppConfig.ServiceUrl);

        string req = j.DecryptText(strJsonDecode, true);

        DataTable dt1 = JsonConvert.DeserializeObject<DataSet>(req).Tables[StringTable.Get(1043516561)];

        //داده ارسالی
        docId = string.Empty;
        // If several rows arrive, the last one wins for both docId and basePages. With no rows,
        // docId stays empty.
        foreach (DataRow dr1 in dt1.Rows)
        {
            docId = ValueConverter.ToText(dr1[StringTable.Get(1043517217)]);
            basePages = ValueConverter.ToInt(dr1[StringTable.Get(1043515603)]);
        }

        //-----------------------------------------
        string add = string.Empty;
        repserv = StringTable.Get(1043493082);
        queAll = StringTable.Get(1043492987);
        add = StringTable.Get(1043492916);
        // The count query and the data query get the same suffix, so the total and the page
        // describe the same set of rows.
        repserv += add;
        queAll += add;

        XData xDataCount = new XData(DatabaseContext.Connection);
        dt = null;
        xDataCount.SQLCommand = queAll;
        // Both parameters get docId wrapped on each side by the same string. The data query below
        // binds them the same way.
        xDataCount.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + docId + StringTable.Get(1043515688));
        xDataCount.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + docId + StringTable.Get(1043515688));
        // dt is filled through ref. A nonzero return means failure and ends the call with the
        // fixed reply and no paging data.
        var countAll = xDataCount.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144), ref dt, true);
        if (countAll > 0)
        {
            return StringTable.Get(1043516722);
        }

        // With no rows, countData stays 0, so allPage becomes 0 and the page index is reset below.
        if (dt.Rows.Count > 0)
        {
            countData = Convert.ToInt64(dt.Rows[0][StringTable.Get(1043516129)]);
        }


        // Ceiling division. With PageSize 20, 40 rows give 40/20 = 2 pages, and 45 rows give
        // 45/20+1 = 3.
        if (countData % AppConfig.PageSize == 0)
        {
            allPage = countData / AppConfig.PageSize;
        }
        else
        {
            allPage = countData / AppConfig.PageSize + 1;
        }
        maxPage = allPage;
        // Because basePages is zero-based, it is valid only while basePages+1 <= allPage. Index 3
        // with 3 pages, or any index with no rows, falls back to the first page.
        if (basePages + 1 > allPage)
        {
            basePages = 0;
        }

        // The one-row summary carries docId, the total row count, the page index actually served
        // and the page count, so the client can see when its index was reset.
        dtPaging = new DataTable(StringTable.Get(1043516561));
        dtPaging.Columns.Add(StringTable.Get(1043516141));
        dtPaging.Columns.Add(StringTable.Get(1043516056), typeof(long));
        dtPaging.Columns.Add(StringTable.Get(1043515603), typeof(int));
        dtPaging.Columns.Add(StringTable.Get(1043516041), typeof(long));
        dr = dtPaging.NewRow();
        dr[StringTable.Get(1043516141)] = docId;
        dr[StringTable.Get(1043516056)] = countData;
        dr[StringTable.Get(1043515603)] = basePages;
        dr[StringTable.Get(1043516041)] = allPage;

        dtPaging.Rows.Add(dr);
        ds2.Tables.Add(dtPaging);
        //----Paging-----

        //--data-----
        ////---OutPut asnad----
        repserv += StringTable.Get(1043493366);
        // Appends the page size and an offset of basePages*PageSize rows. For example, index 2
        // with PageSize 20 skips 40 rows.
        repserv = repserv + StringTable.Get(1043525962) + AppConfig.PageSize + StringTable.Get(1043516075) + (basePages * AppConfig.PageSize) + StringTable.Get(1043521293);
        //-----
        XData xData = new XData(DatabaseContext.Connection);
        dt = null;
        xData.SQLCommand = repserv;
        xData.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + docId + StringTable.Get(1043515688));
        xData.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + docId + StringTable.Get(1043515688));
        var r1 = xData.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref dt, true);
        if (r1 > 0)
        {
            return StringTable.Get(1043516722);
        }
        // The page rows are added to the same DataSet after the paging summary table.
        ds2.Tables.Add(dt);

        string resultPaging = JsonConvert.SerializeObject(ds2, Newtonsoft.Json.Formatting.Indented);
        // Encrypts with the same RemoteInvoker that decrypted the request, then adds the fixed
        // marker in front.
        string resultPagingEncode = j.EncryptText(resultPaging, true);
        string result = StringTable.Get(1043516894) + resultPagingEncode;

        return result;
    }

    /// <summary>
    /// Runs one fixed parameterized query keyed on a value from the request. It returns the
    /// resulting table, encrypted, in the same reply format as GetPage.
    /// </summary>
    public string RemoveRecord(string strJsonDecode)
    {
        string empty = string.Empty;
        DataSet ds2 = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker j = new RemoteInvoker(AppConfig.ServiceUrl);

        string req = j.DecryptText(strJsonDecode, true);

        DataTable dt = JsonConvert.DeserializeObject<DataSet>(req).Tables[StringTable.Get(1043516561)];

        string docPageNumber = string.Empty;

        // The last row wins. Without rows, the parameter is the empty string.
        foreach (DataRow dr in dt.Rows)
        {
            docPageNumber = ValueConverter.ToText(dr[StringTable.Get(1043522171)]);
        }
        empty = StringTable.Get(1043493266);

        DataTable dt2 = null;
        XData xData = new XData(DatabaseContext.Connection);
        xData.SQLCommand = empty;
        xData.AddParameter(StringTable.Get(1043498539), docPageNumber);
        var asnad1 = xData.ExecuteSQLQueryToDataTable(StringTable.Get(1043493183), ref dt2, true);
        // A nonzero return means the query failed, and the fixed error reply is sent instead of
        // data.
        if (asnad1 > 0)
        {
            return StringTable.Get(1043516722);
        }
        ds2.Tables.Add(dt2);

        //----
        string result1 = JsonConvert.SerializeObject(ds2, Newtonsoft.Json.Formatting.Indented);
        string result3 = j.EncryptText(result1, true);
        string result2 = StringTable.Get(1043516894) + result3;

        return result2;
    }

    /// <summary>
    /// Inserts or updates one record, depending on the mode in the header table, and returns an
    /// unencrypted status text. Any other mode leaves the reply as the empty string.
    /// </summary>
    public string ProcessRequest(string strJsonDecode)
    {
        string response = string.Empty;
        RemoteInvoker j = new RemoteInvoker(AppConfig.ServiceUrl);

        DataSet request = JsonConvert.DeserializeObject<DataSet>(j.DecryptText(strJsonDecode, true));
        DataTable header = request.Tables[StringTable.Get(1043516561)];

        int mode = -1;
        // The mode comes from the last header row and stays -1 when the header table is empty.
        foreach (DataRow headerRow in header.Rows)
        {
            mode = ValueConverter.ToInt(headerRow[StringTable.Get(1043527120)]);
        }

        DataTable records = request.Tables[StringTable.Get(1043522171)];
        // Nothing is written when the records table is empty.
        if (records.Rows.Count == 0)
        {
            response = StringTable.Get(1043497367);
            return response;
        }

        // The instance is not kept; only its constructor runs.
        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);

        if (mode == ValueConverter.AddMode)
        {
            // Only the first record is used, even if more are sent.
            DataRow record = records.Rows[0];
            string code = ValueConverter.ToText(record[StringTable.Get(1043522171)]);
            string comment = ValueConverter.ToText(record[StringTable.Get(1043527082)]);

            XData xData = new XData(DatabaseContext.Connection);
            // A code already present in the table is rejected before any insert, with a message
            // that names that code.
            if (xData.FoundOnTable(StringTable.Get(1043493166), StringTable.Get(1043522171), code) == 1)
            {
                response = StringTable.Get(1043493569) + code + StringTable.Get(1043527066);
                return response;
            }

            CommandBuilder insertCommand = new CommandBuilder();
            insertCommand.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043493166));
            insertCommand.AddField(StringTable.Get(1043522171), ValueConverter.ToText(record[StringTable.Get(1043522171)]));
            insertCommand.AddField(StringTable.Get(1043493626), ValueConverter.ToText(record[StringTable.Get(1043493626)]));
            insertCommand.EndBatch();

            string error = string.Empty;
            // Execute returning 0 is success, and only then is an audit entry written.
            if (insertCommand.Execute(out error) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteActionEntry(AuditLogger.ActionKind.DataChange, code, StringTable.Get(1043493610), AuditLogger.SortOrder.Insert, AccessChecker.CurrentUserName, string.Empty, comment, AppConfig.SystemUserName, DateTime.Now);
                response = StringTable.Get(1043497784);
            }
            else
            {
                // The builder's error text is appended to the failure prefix.
                response = StringTable.Get(1043500245) + error;
            }
        }
        else if (mode == ValueConverter.EditMode)
        {
            DataRow record = records.Rows[0];
            string code = ValueConverter.ToText(record[StringTable.Get(1043522171)]);
            // The update finds the row by oldCode, so the key column itself can change to code.
            // Unlike the add path, no duplicate check is made.
            string oldCode = ValueConverter.ToText(record[StringTable.Get(1043493534)]);
            string comment = ValueConverter.ToText(record[StringTable.Get(1043527082)]);

            CommandBuilder updateCommand = new CommandBuilder();
            updateCommand.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043493166));
            updateCommand.AddField(StringTable.Get(1043522171), ValueConverter.ToText(record[StringTable.Get(1043522171)]));
            updateCommand.AddField(StringTable.Get(1043493626), ValueConverter.ToText(record[StringTable.Get(1043493626)]));
            updateCommand.AddCondition(StringTable.Get(1043522171), StringTable.Get(1043515119), oldCode, string.Empty);
            updateCommand.EndBatch();

            string error = string.Empty;
            if (updateCommand.Execute(out error) == 0)
            {
                AuditLogger logger = new AuditLogger();
                // The audit entry records the new code, not oldCode.
                logger.WriteActionEntry(AuditLogger.ActionKind.DataChange, code, StringTable.Get(1043493517), AuditLogger.SortOrder.Update, AccessChecker.CurrentUserName, string.Empty, comment, AppConfig.SystemUserName, DateTime.Now);
                response = StringTable.Get(1043497784);
            }
            else
            {
                response = StringTable.Get(1043500245) + error;
            }
        }
        return response;
    }

    /// <summary>
    /// Deletes each row of the request table by its key column, one batch per row. It returns only
    /// the rows whose delete failed, encrypted with the usual marker.
    /// </summary>
    public string ImportRecords(string strJsonDecode)
    {
        string response = string.Empty;
        DataSet resultSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker j = new RemoteInvoker(AppConfig.ServiceUrl);

        DataSet request = JsonConvert.DeserializeObject<DataSet>(j.DecryptText(strJsonDecode, true));
        DataTable records = request.Tables[StringTable.Get(1043527194)];

        DataTable failures = new DataTable(StringTable.Get(1043527177));
        failures.Columns.Add(StringTable.Get(1043522171));
        failures.Columns.Add(StringTable.Get(1043527249));
        failures.Columns.Add(StringTable.Get(1043527210));

        // A failed delete does not stop the loop, so later rows are still tried. An empty input
        // yields an empty failures table.
        foreach (DataRow record in records.Rows)
        {
            string code = ValueConverter.ToText(record[StringTable.Get(1043522171)]);
            string comment = ValueConverter.ToText(record[StringTable.Get(1043527082)]);

            CommandBuilder deleteCommand = new CommandBuilder();
            deleteCommand.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043493166));
            deleteCommand.AddCondition(StringTable.Get(1043522171), StringTable.Get(1043515119), code, string.Empty);
            deleteCommand.EndBatch();

            string error = string.Empty;
            // On success, an audit entry is written with that row's comment.
            if (deleteCommand.Execute(out error) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteActionEntry(AuditLogger.ActionKind.DataChange, code, StringTable.Get(1043493539), AuditLogger.SortOrder.Delete, AccessChecker.CurrentUserName, string.Empty, comment, AppConfig.SystemUserName, DateTime.Now);
            }
            else
            {
                // Each failure row holds the code, the value 1 and the builder's error text.
                DataRow failure = failures.NewRow();
                failure[StringTable.Get(1043522171)] = code;
                failure[StringTable.Get(1043527249)] = 1;
                failure[StringTable.Get(1043527210)] = error;
                failures.Rows.Add(failure);
            }
        }

        resultSet.Tables.Add(failures);
        response = JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);
        string encoded = j.EncryptText(response, true);
        return StringTable.Get(1043516894) + encoded;
    }
}
