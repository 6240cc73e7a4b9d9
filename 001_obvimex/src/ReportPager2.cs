/*
 * Serves paged listings, single-record reads and record changes for a remote caller. Every public
 * method decrypts its request through RemoteInvoker into a JSON DataSet, reads parameters from a
 * named table and runs statements through XData or CommandBuilder. It answers with a fixed prefix
 * plus the encrypted JSON of a result DataSet, or with a fixed string when a query fails. The
 * three paging methods share one pattern: count rows with a filter, derive the page count from
 * AppConfig.MaxPageCount, clamp the requested page, then select that page with the same filter.
 * The pageIndex and pageCount fields are written by each paging call, so they hold the values of
 * the latest one.
 */
using obvimex;
using System;

using System.Data;

using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class ReportPager2
{
    public ReportPager2()
    {
    }

    /// <summary>
    /// Page total from the latest paging call, computed as a ceiling division of the row count by
    /// AppConfig.MaxPageCount.
    /// </summary>
    private long pageCount;

    /// <summary>
    /// Zero-based page requested by the caller. Each paging method overwrites it from the request
    /// and resets it to 0 when it points past the last page.
    /// </summary>
    private int pageIndex = 0;

    /// <summary>
    /// Builds one filter from the request, uses it for a count and a page select, and returns a
    /// one-row info table followed by the page of rows.
    /// </summary>
    public string LoadPagedRecords(string request)
    {
        string filter;
        string selectSql = string.Empty;
        XData countData;
        DataTable infoTable;
        string searchText, groupCode;
        XData pageData;
        long totalCount, pages;
        DataRow infoRow;
        DataTable resultTable;
        string countSql = string.Empty;
        string userRole, categoryCode, json = string.Empty;
        totalCount = 0;
        pages = 0;
        DataSet resultSet = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // The parameters come from the rows of this named table. A request without it yields null
        // here, and the loop below then throws.
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        searchText = string.Empty;
        groupCode = string.Empty;
        categoryCode = string.Empty;
        string firstOption = string.Empty;
        string secondOption = string.Empty;
        userRole = string.Empty;
        // With several rows only the last row's values are kept. With none, every text stays empty
        // and pageIndex keeps its value from any earlier call on this instance.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            groupCode = ValueConverter.ToText(requestRow[StringTable.att(1043516875)]);
            categoryCode = ValueConverter.ToText(requestRow[StringTable.att(1043527441)]);
            searchText = ValueConverter.ToText(requestRow[StringTable.att(1043517217)]);
            pageIndex = ValueConverter.ToInt(requestRow[StringTable.att(1043515603)]);
            firstOption = ValueConverter.ToText(requestRow[StringTable.att(1043527454)]);
            secondOption = ValueConverter.ToText(requestRow[StringTable.att(1043527437)]);
            userRole = ValueConverter.ToText(requestRow[StringTable.att(1043527487)]);
        }
        filter = string.Empty;
        selectSql = StringTable.att(1043527465);
        countSql = StringTable.att(1043525761);
        // This first fragment is always appended, and the option and role fragments follow it. The
        // filter grows only by concatenating fixed StringTable texts, never by request text.
        filter += StringTable.att(1043525699);
        if (firstOption.Equals(StringTable.att(1043517263)))
        {
            filter += StringTable.att(1043525638);
        }

        if (secondOption.Equals(StringTable.att(1043517263)))
        {
            filter += StringTable.att(1043525693);
        }

        // Role fragments apply only when a group code was sent. The first two roles share one
        // fragment, the third gets another, and a role matching none of them adds nothing.
        if (groupCode != string.Empty)
        {
            if (userRole.Equals(StringTable.att(1043515000)) || userRole.Equals(StringTable.att(1043514957)))
            {
                filter += StringTable.att(1043526104);
            }

            if (userRole.Equals(StringTable.att(1043514987)))
            {
                filter += StringTable.att(1043526141);
            }
        }

        // Count and select get the identical filter, so the row total and the pages cut from the
        // select agree.
        selectSql += filter;
        countSql += filter;
        {
            countData = new XData(DatabaseContext.Connection);
            {
                resultTable = null;
                countData.SQLCommand = countSql;
                countData.AddParameter(StringTable.att(1043526017), categoryCode);
                // The search text is wrapped on both sides with the same fixed string and bound
                // twice, under two parameter names, to the same value.
                countData.AddParameter(StringTable.att(1043526029), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                countData.AddParameter(StringTable.att(1043526078), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                // The group parameter is bound only when groupCode is non-empty, which is the only
                // case in which a group fragment can be in the filter.
                if (groupCode != string.Empty)
                {
                    countData.AddParameter(StringTable.att(1043516674), groupCode);
                }

                // A positive return from XData is treated as failure, and the caller gets the
                // fixed failure string instead of an encrypted reply.
                if (countData.ExecuteSQLQueryToDataTable(StringTable.att(1043516144), ref resultTable, true) > 0)
                {
                    return StringTable.att(1043516722);
                }

                // The total is read from the first row of the count result. An empty result leaves
                // it 0.
                if (resultTable.Rows.Count > 0)
                {
                    totalCount = Convert.ToInt64(resultTable.Rows[0][StringTable.att(1043516129)]);
                }

                countData = null;
                // Ceiling division: with a MaxPageCount of 20, 40 rows give 2 pages, 45 rows give
                // 45 / 20 + 1 = 3 pages, and 0 rows give 0 pages.
                if (totalCount % AppConfig.MaxPageCount == 0)
                {
                    pages = totalCount / AppConfig.MaxPageCount;
                }
                else
                {
                    pages = totalCount / AppConfig.MaxPageCount + 1;
                }

                pageCount = pages;
                // An index beyond the range falls back to the first page. With 3 pages, index 3
                // gives 3 + 1 > 3 and becomes 0, while index 2 stays. With 0 pages, index 0 also
                // takes this branch and stays 0.
                if (pageIndex + 1 > pages)
                {
                    pageIndex = 0;
                }

                // The info table reuses the request table's name and echoes the search text,
                // total, clamped page index and page count, so the caller learns which page it
                // actually got.
                infoTable = new DataTable(StringTable.att(1043516561));
                infoTable.Columns.Add(StringTable.att(1043516141));
                infoTable.Columns.Add(StringTable.att(1043516056), typeof(long));
                infoTable.Columns.Add(StringTable.att(1043515603), typeof(int));
                infoTable.Columns.Add(StringTable.att(1043516041), typeof(long));
                infoRow = infoTable.NewRow();
                infoRow[StringTable.att(1043516141)] = searchText;
                infoRow[StringTable.att(1043516056)] = totalCount;
                infoRow[StringTable.att(1043515603)] = pageIndex;
                infoRow[StringTable.att(1043516041)] = pages;
                infoTable.Rows.Add(infoRow);
                resultSet.Tables.Add(infoTable);
                // After a fixed fragment, page size and offset are appended as numbers. The offset
                // is pageIndex * MaxPageCount, for example 2 * 20 = 40. Both are integers, so only
                // digits enter the statement text here.
                selectSql += StringTable.att(1043526063);
                selectSql = selectSql + StringTable.att(1043525962) + AppConfig.MaxPageCount.ToString() + StringTable.att(1043516075)
                     + (pageIndex * AppConfig.MaxPageCount).ToString() + StringTable.att(1043521293);
                pageData = new XData(DatabaseContext.Connection);
                resultTable = null;
                pageData.SQLCommand = selectSql;
                // The page query binds the same parameters as the count query because it carries
                // the same filter.
                pageData.AddParameter(StringTable.att(1043526017), categoryCode);
                pageData.AddParameter(StringTable.att(1043526029), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                pageData.AddParameter(StringTable.att(1043526078), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                if (groupCode != string.Empty)
                {
                    pageData.AddParameter(StringTable.att(1043516674), groupCode);
                }

                // The page result is read under a different table name from the count result, and
                // it is this table that goes into the reply.
                if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref resultTable, true) > 0)
                {
                    return StringTable.att(1043516722);
                }

                // The reply DataSet holds the info table first and the page rows second.
                resultSet.Tables.Add(resultTable);
                json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
                {
                    // The JSON is encrypted with the same RemoteInvoker that decrypted the
                    // request, and the fixed prefix is prepended to the encrypted text.
                    string encrypted = invoker.EncryptText(json, true);
                    return StringTable.att(1043516894) + encrypted;
                }
            }
        }
    }

    /// <summary>
    /// Same flow as LoadPagedRecords, plus one boolean from the request that can force a group
    /// fragment regardless of role.
    /// </summary>
    public string LoadPagedRecordsFiltered(string request)
    {
        string filter;
        string selectSql = string.Empty;
        XData countData;
        DataTable infoTable;
        string searchText, groupCode;
        XData pageData;
        long totalCount, pages;
        DataRow infoRow;
        DataTable resultTable;
        string countSql = string.Empty;
        string userRole, categoryCode, json = string.Empty;
        bool restrictToGroup;
        totalCount = 0;
        pages = 0;
        DataSet resultSet = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        searchText = string.Empty;
        groupCode = string.Empty;
        categoryCode = string.Empty;
        string firstOption = string.Empty;
        string secondOption = string.Empty;
        userRole = string.Empty;
        restrictToGroup = false;
        foreach (DataRow requestRow in requestTable.Rows)
        {
            // Besides the seven values LoadPagedRecords reads, each row also supplies
            // restrictToGroup, which stays false when the table has no rows.
            groupCode = ValueConverter.ToText(requestRow[StringTable.att(1043516875)]);
            categoryCode = ValueConverter.ToText(requestRow[StringTable.att(1043527441)]);
            searchText = ValueConverter.ToText(requestRow[StringTable.att(1043517217)]);
            pageIndex = ValueConverter.ToInt(requestRow[StringTable.att(1043515603)]);
            firstOption = ValueConverter.ToText(requestRow[StringTable.att(1043527454)]);
            secondOption = ValueConverter.ToText(requestRow[StringTable.att(1043527437)]);
            userRole = ValueConverter.ToText(requestRow[StringTable.att(1043527487)]);
            restrictToGroup = ValueConverter.ToBoolean(requestRow[StringTable.att(1043526005)]);
        }

        filter = string.Empty;
        selectSql = StringTable.att(1043527465);
        countSql = StringTable.att(1043525761);
        filter += StringTable.att(1043525699);
        if (firstOption.Equals(StringTable.att(1043517263)))
        {
            filter += StringTable.att(1043525638);
        }

        if (secondOption.Equals(StringTable.att(1043517263)))
        {
            filter += StringTable.att(1043525693);
        }

        if (groupCode != string.Empty)
        {
            // With restrictToGroup set, the fragment otherwise appended only for the third role is
            // appended for any role. Without it, the role checks apply as in LoadPagedRecords.
            if (restrictToGroup)
            {
                filter += StringTable.att(1043526141);
            }
            else
            {
                if (userRole.Equals(StringTable.att(1043515000)) || userRole.Equals(StringTable.att(1043514957)))
                {
                    filter += StringTable.att(1043526104);
                }

                if (userRole.Equals(StringTable.att(1043514987)))
                {
                    filter += StringTable.att(1043526141);
                }
            }
        }

        selectSql += filter;
        countSql += filter;
        {
            countData = new XData(DatabaseContext.Connection);
            {
                resultTable = null;
                countData.SQLCommand = countSql;
                countData.AddParameter(StringTable.att(1043526017), categoryCode);
                countData.AddParameter(StringTable.att(1043526029), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                countData.AddParameter(StringTable.att(1043526078), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                // Binding follows groupCode alone, not restrictToGroup, so the parameter is
                // present in every case where a group fragment was appended.
                if (groupCode != string.Empty)
                {
                    countData.AddParameter(StringTable.att(1043516674), groupCode);
                }

                if (countData.ExecuteSQLQueryToDataTable(StringTable.att(1043516144), ref resultTable, true) > 0)
                {
                    return StringTable.att(1043516722);
                }

                if (resultTable.Rows.Count > 0)
                {
                    totalCount = Convert.ToInt64(resultTable.Rows[0][StringTable.att(1043516129)]);
                }

                countData = null;
                if (totalCount % AppConfig.MaxPageCount == 0)
                {
                    pages = totalCount / AppConfig.MaxPageCount;
                }
                else
                {
                    pages = totalCount / AppConfig.MaxPageCount + 1;
                }

                pageCount = pages;
                // Same clamping as in LoadPagedRecords: an index past the last page becomes 0.
                if (pageIndex + 1 > pages)
                {
                    pageIndex = 0;
                }

                infoTable = new DataTable(StringTable.att(1043516561));
                infoTable.Columns.Add(StringTable.att(1043516141));
                infoTable.Columns.Add(StringTable.att(1043516056), typeof(long));
                infoTable.Columns.Add(StringTable.att(1043515603), typeof(int));
                infoTable.Columns.Add(StringTable.att(1043516041), typeof(long));
                infoRow = infoTable.NewRow();
                infoRow[StringTable.att(1043516141)] = searchText;
                infoRow[StringTable.att(1043516056)] = totalCount;
                infoRow[StringTable.att(1043515603)] = pageIndex;
                infoRow[StringTable.att(1043516041)] = pages;
                infoTable.Rows.Add(infoRow);
                resultSet.Tables.Add(infoTable);
                selectSql += StringTable.att(1043526063);
                // The offset is computed after clamping, so a reset index yields offset 0.
                selectSql = selectSql + StringTable.att(1043525962) + AppConfig.MaxPageCount.ToString() + StringTable.att(1043516075)
                     + (pageIndex * AppConfig.MaxPageCount).ToString() + StringTable.att(1043521293);
                pageData = new XData(DatabaseContext.Connection);
                resultTable = null;
                pageData.SQLCommand = selectSql;
                pageData.AddParameter(StringTable.att(1043526017), categoryCode);
                pageData.AddParameter(StringTable.att(1043526029), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                pageData.AddParameter(StringTable.att(1043526078), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
                if (groupCode != string.Empty)
                {
                    pageData.AddParameter(StringTable.att(1043516674), groupCode);
                }

                if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref resultTable, true) > 0)
                {
                    return StringTable.att(1043516722);
                }

                resultSet.Tables.Add(resultTable);
                json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
                {
                    string encrypted = invoker.EncryptText(json, true);
                    return StringTable.att(1043516894) + encrypted;
                }
            }
        }
    }

    /// <summary>
    /// Pages through rows using only the caller's role. No parameters are bound to either
    /// statement, and the search text is only echoed back in the info row.
    /// </summary>
    public string LoadLastPage(string request)
    {
        string selectSql = string.Empty;
        DataTable infoTable;
        string countSql = string.Empty;
        long totalCount, pages;
        DataRow infoRow;
        string filter;
        DataTable resultTable;
        string json = string.Empty;
        DataSet resultSet;
        totalCount = 0;
        pages = 0;
        resultSet = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        string searchText = string.Empty;
        string userRole = string.Empty;
        // Only role, search text and page index are read; other request columns are ignored.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            userRole = ValueConverter.ToText(requestRow[StringTable.att(1043527487)]);
            searchText = ValueConverter.ToText(requestRow[StringTable.att(1043517217)]);
            pageIndex = ValueConverter.ToInt(requestRow[StringTable.att(1043515603)]);
        }

        filter = string.Empty;
        selectSql = StringTable.att(1043525989);
        countSql = StringTable.att(1043526361);
        // The third role switches both statements to different base texts and adds a fixed filter.
        // Any other role keeps the default texts with an empty filter.
        if (userRole.Equals(StringTable.att(1043514987)))
        {
            selectSql = StringTable.att(1043526278);
            countSql = StringTable.att(1043525761);
            filter += StringTable.att(1043526222);
        }

        selectSql += filter;
        countSql += filter;
        // The count runs before the select so that the page index can be clamped against the real
        // total.
        XData countData = new XData(DatabaseContext.Connection);
        resultTable = null;
        countData.SQLCommand = countSql;
        if (countData.ExecuteSQLQueryToDataTable(StringTable.att(1043516144), ref resultTable, true) > 0)
        {
            return StringTable.att(1043516722);
        }

        if (resultTable.Rows.Count > 0)
        {
            totalCount = Convert.ToInt64(resultTable.Rows[0][StringTable.att(1043516129)]);
        }

        // Same ceiling division as the other paging methods; for example, 41 rows at 20 per page
        // give 3 pages.
        if (totalCount % AppConfig.MaxPageCount == 0)
        {
            pages = totalCount / AppConfig.MaxPageCount;
        }
        else
        {
            pages = totalCount / AppConfig.MaxPageCount + 1;
        }

        pageCount = pages;
        // An out-of-range index is reset to 0 before it is written to the info row and used for
        // the offset.
        if (pageIndex + 1 > pages)
        {
            pageIndex = 0;
        }

        infoTable = new DataTable(StringTable.att(1043516561));
        infoTable.Columns.Add(StringTable.att(1043516141));
        infoTable.Columns.Add(StringTable.att(1043516056), typeof(long));
        infoTable.Columns.Add(StringTable.att(1043515603), typeof(int));
        infoTable.Columns.Add(StringTable.att(1043516041), typeof(long));
        infoRow = infoTable.NewRow();
        infoRow[StringTable.att(1043516141)] = searchText;
        infoRow[StringTable.att(1043516056)] = totalCount;
        infoRow[StringTable.att(1043515603)] = pageIndex;
        infoRow[StringTable.att(1043516041)] = pages;
        infoTable.Rows.Add(infoRow);
        resultSet.Tables.Add(infoTable);
        selectSql += StringTable.att(1043526063);
        selectSql = selectSql + StringTable.att(1043525962) + AppConfig.MaxPageCount.ToString() + StringTable.att(1043516075)
             + (pageIndex * AppConfig.MaxPageCount).ToString() + StringTable.att(1043521293);
        XData pageData = new XData(DatabaseContext.Connection);
        resultTable = null;
        pageData.SQLCommand = selectSql;
        if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref resultTable, true) > 0)
        {
            return StringTable.att(1043516722);
        }

        resultSet.Tables.Add(resultTable);
        json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
        {
            string encrypted = invoker.EncryptText(json, true);
            return StringTable.att(1043516894) + encrypted;
        }
    }

    /// <summary>
    /// Reads rows for one id sent in the request and returns them under the same table name that
    /// ProcessRequest reads its record table from.
    /// </summary>
    public string LoadRecordById(string request)
    {
        string selectSql = string.Empty;
        string json = string.Empty;
        DataSet resultSet = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        string recordId = string.Empty;
        // The last row's id is used. With no rows the id stays empty and is still bound.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            recordId = ValueConverter.ToText(requestRow[StringTable.att(1043513944)]);
        }

        selectSql = StringTable.att(1043526158);
        XData data = new XData(DatabaseContext.Connection);
        {
            DataTable recordTable = null;
            data.SQLCommand = selectSql;
            data.AddParameter(StringTable.att(1043526029), recordId);
            // The reply is built whenever the query reports no failure, whatever number of rows
            // came back.
            if (data.ExecuteSQLQueryToDataTable(StringTable.att(1043516429), ref recordTable, true) > 0)
            {
                return StringTable.att(1043516722);
            }

            resultSet.Tables.Add(recordTable);
            json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
            {
                string encrypted = invoker.EncryptText(json, true);
                return StringTable.att(1043516894) + encrypted;
            }
        }
    }

    /// <summary>
    /// Adds or edits one record, chosen by an action number in the request table, using the first
    /// row of the record table.
    /// </summary>
    public string ProcessRequest(string request)
    {
        DataRow recordRow;
        var result = string.Empty;

        new SequenceNumbering(StringTable.att(1043526557));
        new JournalEntryWriter();
        new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        DataTable requestTable = requestSet.Tables[StringTable.att(1043516561)];
        // action starts at -1 and takes the last request row's value. A value matching neither
        // AddMode nor EditMode leaves result empty, and that empty string is returned.
        int action = -1;
        foreach (DataRow requestRow in requestTable.Rows)
        {
            action = ValueConverter.ToInt(requestRow[StringTable.att(1043527120)]);
        }

        DataTable recordTable = requestSet.Tables[StringTable.att(1043516429)];
        // An empty record table stops the method with a fixed message before any lookup or write.
        if (recordTable.Rows.Count == 0)
        {
            result = StringTable.att(1043526532);
            return result;
        }

        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        if (action == ValueConverter.AddMode)
        {
            recordRow = recordTable.Rows[0];
            // operatorName is read only for the audit entry.
            string recordId = ValueConverter.ToText(recordRow[StringTable.att(1043513944)]);
            string operatorName = ValueConverter.ToText(recordRow[StringTable.att(1043527082)]);
            XData lookupData = new XData(DatabaseContext.Connection);
            // Adding first checks that the id is not already in the record table. A FoundOnTable
            // result of 1 returns a message built around the id and writes nothing.
            if (lookupData.FoundOnTable(StringTable.att(1043516429), StringTable.att(1043513944), recordId) == 1)
            {
                result = StringTable.att(1043526560) + recordId + StringTable.att(1043527066);
                return result;
            }

            ValueConverter.ToText(recordRow[StringTable.att(1043526484)]);
            ValueConverter.ToText(recordRow[StringTable.att(1043516875)]);
            ValueConverter.ToText(recordRow[StringTable.att(1043527441)]);
            ValueConverter.ToText(recordRow[StringTable.att(1043526468)]);
            ValueConverter.ToText(recordRow[StringTable.att(1043516916)]);
            CommandBuilder command = new CommandBuilder();
            // The batch sets the id, five values copied from the row, and the current time. An
            // Execute result of 0 is treated as success: only then are the audit entry and the
            // secondary key returned. Any other result returns the tertiary key joined with the
            // error text.
            command.StartNamedBatch(CommandBuilder.CommandKind.bqj, StringTable.att(1043516429));
            command.AddField(StringTable.att(1043513944), recordId);
            command.AddField(StringTable.att(1043526484), ValueConverter.ToText(recordRow[StringTable.att(1043526484)]));
            command.AddField(StringTable.att(1043516875), ValueConverter.ToText(recordRow[StringTable.att(1043516875)]));
            command.AddField(StringTable.att(1043527441), ValueConverter.ToText(recordRow[StringTable.att(1043527441)]));
            command.AddField(StringTable.att(1043526468), ValueConverter.ToText(recordRow[StringTable.att(1043526468)]));
            command.AddField(StringTable.att(1043516916), ValueConverter.ToText(recordRow[StringTable.att(1043516916)]));
            // Each write stamps the current local time into this last field.
            command.AddField(StringTable.att(1043526518), System.DateTime.Now);
            command.EndBatch();
            string errorText = string.Empty;
            if (command.Execute(out errorText) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.amm, JournalEntryWriter.AdjustmentType, StringTable.att(1043526496), string.Empty, recordId, string.Empty, AuditLogger.SortOrder.ame,
                    AccessChecker.bis, string.Empty, operatorName, AppConfig.SystemUserName, System.DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
            }
        }
        else if (action == ValueConverter.EditMode)
        {
            DataRow updateRow = recordTable.Rows[0];
            string recordId = ValueConverter.ToText(updateRow[StringTable.att(1043513944)]);
            // The condition below matches originalId while the id field is set to recordId, so one
            // edit can also change a record's id.
            string originalId = ValueConverter.ToText(updateRow[StringTable.att(1043526425)]);
            string operatorName = ValueConverter.ToText(updateRow[StringTable.att(1043527082)]);
            string firstValue = ValueConverter.ToText(updateRow[StringTable.att(1043526484)]);
            string groupCode = ValueConverter.ToText(updateRow[StringTable.att(1043516875)]);
            string categoryCode = ValueConverter.ToText(updateRow[StringTable.att(1043527441)]);
            string secondValue = ValueConverter.ToText(updateRow[StringTable.att(1043526468)]);
            string thirdValue = ValueConverter.ToText(updateRow[StringTable.att(1043516916)]);
            CommandBuilder command = new CommandBuilder();
            command.StartNamedBatch(CommandBuilder.CommandKind.bqk, StringTable.att(1043516429));
            command.AddField(StringTable.att(1043513944), recordId);
            command.AddField(StringTable.att(1043526484), firstValue);
            command.AddField(StringTable.att(1043516875), groupCode);
            command.AddField(StringTable.att(1043527441), categoryCode);
            command.AddField(StringTable.att(1043526468), secondValue);
            command.AddField(StringTable.att(1043516916), thirdValue);
            command.AddField(StringTable.att(1043526518), System.DateTime.Now);
            command.AddCondition(StringTable.att(1043513944), StringTable.att(1043515119), originalId, string.Empty);
            command.EndBatch();
            string errorText = string.Empty;
            // Edit results mirror the add branch. A result of 0 writes an audit entry with its own
            // sort order and returns the secondary key; otherwise the tertiary key is returned
            // with the error text.
            if (command.Execute(out errorText) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.amm, JournalEntryWriter.AdjustmentType, StringTable.att(1043526415), string.Empty, recordId, string.Empty, AuditLogger.SortOrder.amf,
                    AccessChecker.bis, string.Empty, operatorName, AppConfig.SystemUserName, System.DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs one conditioned command per row of the incoming table, keyed on each row's id, and
    /// reports only the failures.
    /// </summary>
    public string ProcessRecords(string request)
    {
        DataTable errorTable;
        DataRow errorRow;
        string recordId;
        string json = string.Empty;
        DataSet resultSet = new DataSet(StringTable.att(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        DataTable recordTable = requestSet.Tables[StringTable.att(1043527194)];
        // The error table's columns hold the failed id, a constant 1 and the error text. It is
        // added to the reply even when it is empty.
        errorTable = new DataTable(StringTable.att(1043527177));
        errorTable.Columns.Add(StringTable.att(1043527229));
        errorTable.Columns.Add(StringTable.att(1043527249));
        errorTable.Columns.Add(StringTable.att(1043527210));
        string encrypted;
        // A failing row does not stop the loop. Later rows are still processed, and nothing done
        // for earlier rows is undone here.
        foreach (DataRow recordRow in recordTable.Rows)
        {
            recordId = ValueConverter.ToText(recordRow[StringTable.att(1043513944)]);
            string operatorName = ValueConverter.ToText(recordRow[StringTable.att(1043527082)]);
            CommandBuilder command = new CommandBuilder();
            command.StartNamedBatch(CommandBuilder.CommandKind.bqm, StringTable.att(1043516429));
            // The condition matches on the row's id only, and the batch sets no fields.
            command.AddCondition(StringTable.att(1043513944), StringTable.att(1043515119), recordId, string.Empty);
            command.EndBatch();
            string errorText = string.Empty;
            if (command.Execute(out errorText) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteResultEntry(AuditLogger.ResultKind.amm, JournalEntryWriter.AdjustmentType, StringTable.att(1043526432), string.Empty, recordId, string.Empty, AuditLogger.SortOrder.ami,
                    AccessChecker.bis, string.Empty, operatorName, AppConfig.SystemUserName, System.DateTime.Now);
            }
            else
            {
                errorRow = errorTable.NewRow();
                errorRow[StringTable.att(1043527229)] = recordId;
                errorRow[StringTable.att(1043527249)] = 1;
                errorRow[StringTable.att(1043527210)] = errorText;
                errorTable.Rows.Add(errorRow);
            }
        }

        resultSet.Tables.Add(errorTable);
        json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
        {
            encrypted = invoker.EncryptText(json, true);
            return StringTable.att(1043516894) + encrypted;
        }
    }
}
