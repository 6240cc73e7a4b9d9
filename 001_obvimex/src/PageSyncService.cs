/*
 * Handles encrypted requests. Each public method decrypts the incoming text with RemoteInvoker,
 * deserializes it into a DataSet, reads values from its tables and runs queries or command batches
 * against DatabaseContext.Connection. SyncPagesFromPayload pages through query results,
 * ExecuteDeleteRequest runs one parameterized query, ApplyPendingChange inserts or updates a
 * single row, and ProcessRows deletes rows one at a time and reports failures. All but
 * ApplyPendingChange serialize a result DataSet to indented JSON, encrypt it and prepend a fixed
 * prefix. ApplyPendingChange returns plain message strings instead.
 */
using obvimex;
using System;
using System.Data;

using Pelvonor.Database;
using Newtonsoft.Json;

sealed class PageSyncService
{
    /// <summary>
    /// total_count receives the last computed page count. current_page persists across calls on the
    /// same instance, so a request with no header rows reuses the previous page number.
    /// </summary>
    long total_count;
    int current_page;
    public PageSyncService()
    {


    }

    /// <summary>
    /// Returns one page of rows plus a one-row header table describing the paging. The page number
    /// comes from the request and wraps to 0 past the last page.
    /// </summary>
    public string SyncPagesFromPayload(string data)
    {
        string sql = string.Empty;
        string sqlDataCount = string.Empty;
        string backup_ID = string.Empty;
        string sqlAdd = string.Empty;
        long currentRecord = 0;
        long totalpage = 0;

        DataSet response = new DataSet(StringTable.Get(1043516645));
        
        DataSet dsCrypt = new DataSet();
        RemoteInvoker xdes = new RemoteInvoker(AppConfig.ServiceUrl);
        // Exceptions from decryption or deserialization are not caught in this method and reach
        // the caller.
        dsCrypt = JsonConvert.DeserializeObject<DataSet>(xdes.DecryptText(data, true));
        DataTable dtRecieved = dsCrypt.Tables[StringTable.Get(1043516561)];

        // When several header rows arrive, the last row's values win.
        foreach (DataRow rowHeader in dtRecieved.Rows)
        {
            backup_ID = ValueConverter.ToText(rowHeader[StringTable.Get(1043517217)]);
            current_page = ValueConverter.ToInt(rowHeader["current_page"]);
        }

        sql = StringTable.Get(1043480912);
        sqlDataCount = StringTable.Get(1043480832);
        sqlAdd = StringTable.Get(1043481282);
        // The same suffix is appended to both queries, so the count and the page use identical
        // filtering.
        sql += sqlAdd;
        sqlDataCount += sqlAdd;

        //untuk mendapatkan total record
        XData xdataTotalRecord = new XData(DatabaseContext.Connection);
        DataTable dtTotalRecord = null;
        xdataTotalRecord.SQLCommand = sqlDataCount;
        xdataTotalRecord.AddParameter("@tanggal_awal", "'" + backup_ID + "'");
        xdataTotalRecord.AddParameter("@tanggal_akhir", "'" + backup_ID + "'");
        // A result above zero is treated as failure and returns a fixed error string instead of an
        // encrypted response.
        if (xdataTotalRecord.ExecuteSQLQueryToDataTable("Rowheader", ref dtTotalRecord, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        if (dtTotalRecord.Rows.Count > 0)
        {
            // With no count row, currentRecord stays 0.
            currentRecord = Convert.ToInt64(dtTotalRecord.Rows[0]["jumlah"]);
        }

        // This is ceiling division. For example, 25 records with a page size of 10 give 2
        // remainder 5, so 3 pages, while 30 records give exactly 3.
        if (currentRecord % AppConfig.PageSize == 0)
        {
            totalpage = currentRecord / AppConfig.PageSize;
        }
        else
        {
            totalpage = (currentRecord / AppConfig.PageSize) + 1;
        }

        total_count = totalpage;

        // Pages are zero-based, so with 3 pages a requested page 3 wraps to 0. With no records,
        // totalpage is 0 and page 0 also lands here and stays 0.
        if (current_page + 1 > totalpage){
            //balik lagi buat current page nya
            current_page = 0;
        }

        //untuk table header. 1 row
        DataTable dtHeader = new DataTable(StringTable.Get(1043516561));
        dtHeader.Columns.Add("total_page");
        dtHeader.Columns.Add("total_record", typeof(long));
        dtHeader.Columns.Add("current_page", typeof(int));
        dtHeader.Columns.Add("total_page_value", typeof(long));
        
        DataRow dtHeaderRow = dtHeader.NewRow();
        // The column named total_page carries the received identifier, not a count;
        // total_page_value holds the count.
        dtHeaderRow["total_page"] = backup_ID;
        dtHeaderRow["total_record"] = currentRecord;
        dtHeaderRow["current_page"] = current_page;
        dtHeaderRow["total_page_value"] = totalpage;
        dtHeader.Rows.Add(dtHeaderRow);
        response.Tables.Add(dtHeader);
        sql += StringTable.Get(1043481270);
        // OFFSET is the zero-based page times the page size. For example, page 2 with size 10
        // skips 20 rows.
        sql = sql + " LIMIT " + AppConfig.PageSize.ToString() + " OFFSET " + (current_page * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);
        XData xData = new XData(DatabaseContext.Connection);
        DataTable dt = null;
        xData.SQLCommand = sql;
        xData.AddParameter("@tanggal_awal", "'" + backup_ID + "'");
        xData.AddParameter("@tanggal_akhir", "'" + backup_ID + "'");
        if (xData.ExecuteSQLQueryToDataTable("Items", ref dt, true) > 0)
        {
            return StringTable.Get(1043516722);
        }

        // The response holds the header table first and the rows table second.
        response.Tables.Add(dt);
        sql = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        string encJson = xdes.EncryptText(sql, true);
        return StringTable.Get(1043516894) + encJson;
    }

    /// <summary>
    /// Runs one stored query with the session value from the request's header table. It returns the
    /// rows in the same encrypted envelope as SyncPagesFromPayload.
    /// </summary>
    public string ExecuteDeleteRequest(string data)
    {
        string sql = string.Empty;

        DataSet response = new DataSet(StringTable.Get(1043516645));
        DataSet dsCrypt = new DataSet();
        RemoteInvoker xdes = new RemoteInvoker(AppConfig.ServiceUrl);
        dsCrypt = JsonConvert.DeserializeObject<DataSet>(xdes.DecryptText(data, true));
        DataTable dtRecieved = dsCrypt.Tables[StringTable.Get(1043516561)];

        string session_id = string.Empty;

        foreach (DataRow rowHeader in dtRecieved.Rows)
        {
            // The last header row wins; with no rows, the parameter gets an empty string.
            session_id = ValueConverter.ToText(rowHeader[StringTable.Get(1043514045)]);
        }

        sql = StringTable.Get(1043481171);
        XData xData = new XData(DatabaseContext.Connection);
        DataTable dt = null;
        xData.SQLCommand = sql;
        xData.AddParameter(StringTable.Get(1043498539), session_id);
        if (xData.ExecuteSQLQueryToDataTable(StringTable.Get(1043481096), ref dt, true) > 0)
        {
            return StringTable.Get(1043516722);
        }

        response.Tables.Add(dt);
        sql = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        string encJson = xdes.EncryptText(sql, true);
        return StringTable.Get(1043516894) + encJson;
    }

    /// <summary>
    /// Applies a single add or edit taken from the request's first item row and returns a message
    /// string. An operation that matches neither mode leaves the result empty.
    /// </summary>
    public string ApplyPendingChange(string data)
    {
        string result = string.Empty;

        RemoteInvoker xdes = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet dsCrypt = JsonConvert.DeserializeObject<DataSet>(xdes.DecryptText(data, true));
        DataTable dtRecieved = dsCrypt.Tables[StringTable.Get(1043516561)];

        // The value stays -1 when the header table has no rows, so neither branch runs.
        int operation = -1;

        foreach (DataRow rowHeader in dtRecieved.Rows)
        {
            operation = ValueConverter.ToInt(rowHeader[StringTable.Get(1043527120)]);
        }

        DataTable dtItems = dsCrypt.Tables[StringTable.Get(1043514045)];
        // An empty items table returns a fixed message before any database work.
        if (dtItems.Rows.Count == 0)
        {
            result = StringTable.Get(1043497367);
            return result;
        }

        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);

        if (operation == ValueConverter.AddMode)
        {
            // Only the first item row is used; any further rows are ignored.
            DataRow row = dtItems.Rows[0];
            string itemId = ValueConverter.ToText(row[StringTable.Get(1043514045)]);
            string description = ValueConverter.ToText(row[StringTable.Get(1043527082)]);

            XData xData = new XData(DatabaseContext.Connection);
            // A result of 1 means the id already exists. The insert is then skipped and a message
            // naming the id is returned.
            if (xData.FoundOnTable(StringTable.Get(1043509513), StringTable.Get(1043514045), itemId) == 1)
            {
                result = StringTable.Get(1043481144) + itemId + StringTable.Get(1043527066);
                return result;
            }

            CommandBuilder builder = new CommandBuilder();
            builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043509513));
            builder.AddField(StringTable.Get(1043514045), ValueConverter.ToText(row[StringTable.Get(1043514045)]));
            builder.AddField(StringTable.Get(1043481554), ValueConverter.ToText(row[StringTable.Get(1043481554)]));
            builder.EndBatch();

            string errorMessage = string.Empty;
            // Execute returning 0 means success, and only then is the audit entry written.
            // Otherwise the error text is appended to a failure message.
            if (builder.Execute(out errorMessage) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteActionEntry(AuditLogger.ActionKind.Data, itemId, StringTable.Get(1043481539), AuditLogger.SortOrder.Insert, AccessChecker.ModuleName, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
                result = StringTable.Get(1043497784);
            }
            else
            {
                result = StringTable.Get(1043500245) + errorMessage;
            }
        }
        else if (operation == ValueConverter.EditMode)
        {
            DataRow row = dtItems.Rows[0];
            string itemId = ValueConverter.ToText(row[StringTable.Get(1043514045)]);
            string originalId = ValueConverter.ToText(row[StringTable.Get(1043481584)]);
            string description = ValueConverter.ToText(row[StringTable.Get(1043527082)]);

            CommandBuilder builder = new CommandBuilder();
            builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043509513));
            builder.AddField(StringTable.Get(1043514045), ValueConverter.ToText(row[StringTable.Get(1043514045)]));
            builder.AddField(StringTable.Get(1043481554), ValueConverter.ToText(row[StringTable.Get(1043481554)]));
            // The condition matches on the original id, so the update can change the id itself
            // while still finding the old row.
            builder.AddCondition(StringTable.Get(1043514045), StringTable.Get(1043515119), originalId, string.Empty);
            builder.EndBatch();

            string errorMessage = string.Empty;
            if (builder.Execute(out errorMessage) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteActionEntry(AuditLogger.ActionKind.Data, itemId, StringTable.Get(1043481568), AuditLogger.SortOrder.Update, AccessChecker.ModuleName, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
                result = StringTable.Get(1043497784);
            }
            else
            {
                result = StringTable.Get(1043500245) + errorMessage;
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes each item row by id, each with its own batch, so one failure doesn't stop the rest.
    /// The response holds only the failures table, so an empty table means every delete succeeded.
    /// </summary>
    public string ProcessRows(string data)
    {
        string sql = string.Empty;

        DataSet response = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker xdes = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet dsCrypt = JsonConvert.DeserializeObject<DataSet>(xdes.DecryptText(data, true));
        DataTable dtItems = dsCrypt.Tables[StringTable.Get(1043527194)];

        // These columns are added without a type, so they hold strings, and the flag 1 set below
        // is stored as text.
        DataTable dtFailed = new DataTable(StringTable.Get(1043527177));
        dtFailed.Columns.Add(StringTable.Get(1043514045));
        dtFailed.Columns.Add(StringTable.Get(1043527249));
        dtFailed.Columns.Add(StringTable.Get(1043527210));

        foreach (DataRow row in dtItems.Rows)
        {
            string itemId = ValueConverter.ToText(row[StringTable.Get(1043514045)]);
            string description = ValueConverter.ToText(row[StringTable.Get(1043527082)]);

            CommandBuilder builder = new CommandBuilder();
            builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043509513));
            builder.AddCondition(StringTable.Get(1043514045), StringTable.Get(1043515119), itemId, string.Empty);
            builder.EndBatch();

            string errorMessage = string.Empty;
            if (builder.Execute(out errorMessage) == 0)
            {
                AuditLogger logger = new AuditLogger();
                // Each successful delete gets its own audit entry.
                logger.WriteActionEntry(AuditLogger.ActionKind.Data, itemId, StringTable.Get(1043481495), AuditLogger.SortOrder.Delete, AccessChecker.ModuleName, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
            }
            else
            {
                DataRow failedRow = dtFailed.NewRow();
                failedRow[StringTable.Get(1043514045)] = itemId;
                failedRow[StringTable.Get(1043527249)] = 1;
                failedRow[StringTable.Get(1043527210)] = errorMessage;
                dtFailed.Rows.Add(failedRow);
            }
        }

        response.Tables.Add(dtFailed);
        sql = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
        string encJson = xdes.EncryptText(sql, true);
        return StringTable.Get(1043516894) + encJson;
    }
}
