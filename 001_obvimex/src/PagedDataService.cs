/*
 * Serves encrypted requests that page through, load, save and delete records kept in a main table
 * with linked header and detail rows. Each public method that takes a request decrypts it with
 * RemoteInvoker, deserializes it with Json.NET into a DataSet and reads its parameters from a
 * named request table. Read methods run parameterized SQL through Pelvonor.Database.XData and
 * return the result DataSet serialized, encrypted and prefixed. Save methods run two procedure
 * checks and an AccessChecker test, queue batches on one CommandBuilder (private helpers add
 * header and detail batches), call Execute once and then write an audit entry.
 */
using obvimex;
using System;
using System.Data;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

/// <summary>
/// Only QueryPage and QueryPageDetailed read or write the instance fields, and only
/// QueryPageDetailed uses accessChecker. The load, save and import methods work with locals, their
/// own AccessChecker and their own CommandBuilder.
/// </summary>
internal sealed class PagedDataService
{
    /// <summary>
    /// Set from the page total of the latest count in QueryPage or QueryPageDetailed, so after a
    /// call it holds that call's total. For example, 45 rows at a page size of 20 give 3.
    /// </summary>
    private long pageCount;
    /// <summary>
    /// Zero-based page asked for by the client. The request loops assign it without resetting it
    /// first, so a request table with no rows keeps the value from the previous call on this
    /// instance. The count step later resets it to 0 when it points past the last page.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Created with the instance and used only by QueryPageDetailed for its two view checks. The
    /// save methods construct their own AccessChecker instead.
    /// </summary>
    private AccessChecker accessChecker = new AccessChecker();

    public PagedDataService()
    {
    }

    /// <summary>
    /// Returns one page of matching rows plus a one-row summary table. The steps run in a fixed
    /// order: decrypt and read the request, build the select and count SQL around the same where
    /// clause, run the count, derive the page total and clamp pageIndex, then append ordering plus
    /// limit and offset and run the page query. exactMatch picks the where fragment, the order
    /// fragment and the set of bound parameters together, so these must stay in step.
    /// </summary>
    public string QueryPage(string request, bool exactMatch)
    {
        // Locals are declared up front and most get neutral defaults below. A request without the
        // optional columns therefore produces empty filters and zero totals rather than unassigned
        // values.
        string searchText;
        string selectSql;
        string whereSql;
        Pelvonor.Database.XData countQuery;
        DataTable resultTable;
        Pelvonor.Database.XData pageQuery;
        string countSql;
        long totalRows;
        long totalPages;
        DataTable infoTable;
        string sortMode;
        string categoryFilter;
        DataSet resultSet;
        string json;
        RemoteInvoker invoker;
        // Filled by the count query's error output. When that query fails it is returned to the
        // caller after a fixed prefix.
        string errorText = string.Empty;
        selectSql = string.Empty;
        countSql = string.Empty;
        json = string.Empty;
        sortMode = string.Empty;
        categoryFilter = string.Empty;
        totalRows = 0L;
        totalPages = 0L;
        // A setting is read through DataAccess before the request is decrypted. Its value later
        // decides whether one extra where fragment is added.
        string lookupFlag = new DataAccess(DatabaseContext.Connection).LookupValue(StringTable.Get(1043504213));
        // Result container. The summary table is added first and the page rows second, and the
        // serialized JSON lists the tables in that order.
        resultSet = new DataSet(StringTable.Get(1043516645));
        invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // Decrypts the request and deserializes it with Json.NET, then picks the parameters table
        // by name; the summary table in the response reuses that name. A DataTableCollection name
        // lookup returns null when no table has that name, so the loop below would then throw.
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
        searchText = string.Empty;
        // Every row overwrites the same locals, so only the last row's values count. For example,
        // a table with two rows asking for pages 1 and 4 ends with pageIndex 4.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            searchText = ValueConverter.ToText(requestRow[StringTable.Get(1043517217)]);
            this.pageIndex = ValueConverter.ToInt(requestRow[StringTable.Get(1043515603)]);
            sortMode = ValueConverter.ToText(requestRow[StringTable.Get(1043504206)]);
            // The category column is optional. The DataRow indexer throws when the column is
            // missing, the empty catch swallows that, and categoryFilter stays empty, so no
            // category fragment is added.
            try
            {
                categoryFilter = ValueConverter.ToText(requestRow[StringTable.Get(1043504249)]);
            }
            catch (Exception)
            {
            }
        }

        // whereSql collects the filter fragments that both the select and the count statement
        // receive.
        whereSql = string.Empty;
        {
            string sortColumn;
            // sortMode is compared with one StringTable value. A match selects one column
            // fragment, and anything else, including an empty sortMode, selects the other.
            sortColumn = sortMode.Equals(StringTable.Get(1043513850)) ? StringTable.Get(1043504234) : StringTable.Get(1043521293);
            // The select text is assembled from fixed fragments, with AppConfig.BatchSize, the
            // chosen sort fragment and AppConfig.SystemUserName inserted into the SQL text itself.
            selectSql = StringTable.Get(1043504128) + AppConfig.BatchSize.ToString() + StringTable.Get(1043504399) + sortColumn + StringTable.Get(1043504446) + AppConfig.SystemUserName + StringTable.Get(1043504809);
            // The same configuration test is repeated for the count SQL, so both statements
            // receive the same extra fragment and their texts stay parallel.
            if (AppConfig.SuccessTitle == StringTable.Get(1043517263))
            {
                selectSql = selectSql + StringTable.Get(1043504661);
            }
            // The count SQL starts from its own prefix. It shares the SystemUserName insertion
            // and, below, the whole where clause with the select, so the total reflects the same
            // filter as the page.
            countSql = StringTable.Get(1043504678) + AppConfig.SystemUserName + StringTable.Get(1043505036);
            if (AppConfig.SuccessTitle == StringTable.Get(1043517263))
            {
                countSql = countSql + StringTable.Get(1043504661);
            }
            // The setting read at the top adds a fixed where fragment when it equals one
            // StringTable value. Any other value, including an empty one, adds nothing.
            if (lookupFlag.Equals(StringTable.Get(1043517263)))
            {
                whereSql = whereSql + StringTable.Get(1043503313);
            }
            if (!categoryFilter.Equals(string.Empty))
            {
                // The category text goes into the SQL itself, between two fragments, after
                // EscapeLiteral doubles every apostrophe; for example, it's becomes it''s. Unlike
                // the search text, it is not bound as a parameter.
                whereSql = whereSql + StringTable.Get(1043503353) + EscapeLiteral(categoryFilter) + StringTable.Get(1043503258);
            }
            // The where fragment chosen here refers to the parameters bound below: the exact form
            // uses two and the other form four. Changing a fragment means changing the
            // AddParameter calls of both queries as well.
            if (!exactMatch)
            {
                whereSql = whereSql + StringTable.Get(1043503232);
            }
            else
            {
                whereSql = whereSql + StringTable.Get(1043503583);
            }
            // The where clause is appended to both statements after their configuration fragments.
            // Ordering is added only to the select, later.
            selectSql = selectSql + whereSql;
            countSql = countSql + whereSql;
            // A new XData is used for each statement, so the parameters must be added to the count
            // query here and again to the page query.
            countQuery = new Pelvonor.Database.XData(DatabaseContext.Connection);
            resultTable = null;
            countQuery.SQLCommand = countSql;
            // Exact matching binds the lower-cased search text under two names. The non-exact
            // branch keeps the text's case and wraps it in the same StringTable fragment on both
            // sides under four names; for text ab and wrapper w, each value is wabw.
            if (exactMatch)
            {
                countQuery.AddParameter(StringTable.Get(1043503529), searchText.ToLower());
                countQuery.AddParameter(StringTable.Get(1043503449), searchText.ToLower());
            }
            else
            {
                countQuery.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
                countQuery.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
                countQuery.AddParameter(StringTable.Get(1043503438), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
                countQuery.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            }
            // A result above zero is treated as failure. The response is then a fixed prefix
            // followed by the error text, and nothing is encrypted.
            if (countQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref resultTable, out errorText, true) > 0)
            {
                return (StringTable.Get(1043516449) + errorText);
            }
            // With no rows the total stays 0, which later gives 0 pages and forces pageIndex to 0.
            if (resultTable.Rows.Count > 0)
            {
                // Convert.ToInt64 accepts whichever numeric type the provider returns for the
                // count, but throws when the value is DBNull.
                totalRows = System.Convert.ToInt64(resultTable.Rows[0][StringTable.Get(1043516129)]);
            }
            countQuery = null;
            // Ceiling division of totalRows by AppConfig.PageSize. With a page size of 20, 40 rows
            // give 2 pages and 45 rows give 45 / 20 + 1 = 3. A page size of 0 makes the modulo
            // throw DivideByZeroException.
            if ((totalRows % ((long)AppConfig.PageSize)) == 0L)
            {
                totalPages = totalRows / ((long)AppConfig.PageSize);
            }
            else
            {
                totalPages = (totalRows / ((long)AppConfig.PageSize)) + 1L;
            }
            // Stored on the instance; the response itself carries totalPages in the summary row.
            this.pageCount = totalPages;

            // Clamps an out-of-range page back to the first page, not to the last. With 3 pages,
            // index 2 stays, while index 3 gives 4 > 3 and becomes 0. With 0 pages, any index of 0
            // or more resets to 0.
            if ((this.pageIndex + 1) > totalPages)
            {
                this.pageIndex = 0;
            }
            // The summary table reuses the request table's name, and its page index column uses
            // the same key the index was read from.
            infoTable = new DataTable(StringTable.Get(1043516561));
            infoTable.Columns.Add(StringTable.Get(1043516141));
            // The two totals are typed long and the page index int, so they serialize as numbers.
            // The search text and sort mode columns default to string.
            infoTable.Columns.Add(StringTable.Get(1043516056), typeof(long));
            infoTable.Columns.Add(StringTable.Get(1043515603), typeof(int));
            infoTable.Columns.Add(StringTable.Get(1043516041), typeof(long));
            infoTable.Columns.Add(StringTable.Get(1043504206));
            // One summary row per response, filled from this call's final values.
            DataRow infoRow = infoTable.NewRow();
            infoRow[StringTable.Get(1043516141)] = searchText;
            infoRow[StringTable.Get(1043516056)] = totalRows;
            // Writes the possibly clamped index rather than the requested one, so the reply states
            // which page was actually returned.
            infoRow[StringTable.Get(1043515603)] = this.pageIndex;
            infoRow[StringTable.Get(1043516041)] = totalPages;
            infoRow[StringTable.Get(1043504206)] = sortMode;
            infoTable.Rows.Add(infoRow);
            resultSet.Tables.Add(infoTable);
            // The order fragment depends on exactMatch in the same way as the where fragment.
            // QueryPage has no client-chosen sort column.
            if (!exactMatch)
            {
                selectSql = selectSql + StringTable.Get(1043503486);
            }
            else
            {
                selectSql = selectSql + StringTable.Get(1043503367);
            }
            // Appends the page size and the row offset pageIndex * PageSize, computed in int
            // arithmetic. A page size of 20 and pageIndex 2 give an offset of 40, which skips the
            // first two pages.
            selectSql = selectSql + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + ((this.pageIndex * AppConfig.PageSize)).ToString() + StringTable.Get(1043521293);
            // The page query repeats every parameter of the count query, because it is a separate
            // XData with its own parameter list.
            pageQuery = new Pelvonor.Database.XData(DatabaseContext.Connection);
            resultTable = null;
            pageQuery.SQLCommand = selectSql;
            if (exactMatch)
            {
                pageQuery.AddParameter(StringTable.Get(1043503529), searchText.ToLower());
                pageQuery.AddParameter(StringTable.Get(1043503449), searchText.ToLower());
            }
            else
            {
                pageQuery.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
                pageQuery.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
                pageQuery.AddParameter(StringTable.Get(1043503438), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
                pageQuery.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            }
            // A failure here returns a fixed failure string without the database error, unlike the
            // count step. The summary table already built is dropped together with the result set.
            if (pageQuery.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref resultTable, true) > 0)
            {
                return StringTable.Get(1043516722);
            }
            resultSet.Tables.Add(resultTable);
            // The set is serialized with indentation and encrypted with the same RemoteInvoker
            // that decrypted the request. A fixed prefix marks the reply as a success,
            // distinguishing it from the failure strings.
            json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
            string encrypted = invoker.EncryptText(json, true);
            return ((StringTable.Get(1043516894) + encrypted));
        }
    }

    /// <summary>
    /// Extended paging query that keeps QueryPage's order of steps. It also reads a view type,
    /// restriction settings, group and type filters and an optional client sort. It asks
    /// AccessChecker for two view permissions, which change the selected columns and are returned
    /// in the summary row. For two view types it fills one column of each result row with exported
    /// JSON.
    /// </summary>
    public string QueryPageDetailed(string request, bool exactMatch)
    {
        string selectSql;
        string searchText;
        string whereSql;
        Pelvonor.Database.XData countQuery;
        DataTable resultTable;
        Pelvonor.Database.XData pageQuery;
        string viewType;
        string countSql;
        string groupFilter, typeFilter;
        long totalRows;
        long totalPages;
        string extraColumns;
        DataTable infoTable;
        string sortMode, categoryFilter;
        bool restricted;
        string restrictionType, sortField;
        DataSet resultSet;
        string json, sortDirection;
        RemoteInvoker invoker;
        bool canViewAll, canViewOwn;
        string sortColumn;
        // Receives the count query's error text when that query fails.
        string errorText = string.Empty;
        selectSql = string.Empty;
        countSql = string.Empty;
        json = string.Empty;
        sortMode = string.Empty;
        categoryFilter = string.Empty;
        viewType = string.Empty;
        restricted = false;
        restrictionType = string.Empty;
        sortField = string.Empty;
        sortDirection = string.Empty;
        totalRows = 0L;
        totalPages = 0L;
        string lookupFlag = new DataAccess(DatabaseContext.Connection).LookupValue(StringTable.Get(1043504213));
        resultSet = new DataSet(StringTable.Get(1043516645));
        invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
        // All filters and sort settings start empty and restricted starts false, so missing
        // optional columns leave neutral values.
        searchText = string.Empty;
        groupFilter = string.Empty;
        typeFilter = string.Empty;
        // The last row wins, as in QueryPage. The first four reads sit outside any try, so a
        // request without the view type column throws instead of defaulting.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            searchText = ValueConverter.ToText(requestRow[StringTable.Get(1043517217)]);
            this.pageIndex = ValueConverter.ToInt(requestRow[StringTable.Get(1043515603)]);
            sortMode = ValueConverter.ToText(requestRow[StringTable.Get(1043504206)]);
            viewType = ValueConverter.ToText(requestRow[StringTable.Get(1043503828)]);
            // The restriction columns are optional. If the first read succeeds and the second
            // column is missing, restricted keeps its new value while restrictionType stays empty,
            // which then allows only the narrower column set.
            try
            {
                restricted = ValueConverter.ToBoolean(requestRow[StringTable.Get(1043503812)]);
                restrictionType = ValueConverter.ToText(requestRow[StringTable.Get(1043503842)]);
            }
            catch (Exception)
            {
            }
            // These six reads share one try, so the first missing column stops the rest. For
            // example, if only the group column is missing, categoryFilter is set but typeFilter,
            // sortField and sortDirection stay empty.
            try
            {
                categoryFilter = ValueConverter.ToText(requestRow[StringTable.Get(1043504249)]);
                groupFilter = ValueConverter.ToText(requestRow[StringTable.Get(1043503762)]);
                typeFilter = ValueConverter.ToText(requestRow[StringTable.Get(1043503747)]);
                // The converted value is discarded. The read still matters: a missing column
                // throws here and skips the sort field and direction reads.
                ValueConverter.ToText(requestRow[StringTable.Get(1043503756)]);
                sortField = ValueConverter.ToText(requestRow[StringTable.Get(1043503805)]);
                sortDirection = ValueConverter.ToText(requestRow[StringTable.Get(1043503789)]);
            }
            catch (Exception)
            {
            }
        }

        // Shared out target for both permission checks; the first call's message is overwritten by
        // the second.
        string permissionMessage = string.Empty;
        extraColumns = string.Empty;
        // Both checks use the View posting mode against two different StringTable keys. Their
        // results choose the extra column fragment and are echoed in the summary row.
        canViewAll = this.accessChecker.HasAccess(StringTable.Get(1043503710), AccessChecker.PostingMode.View, out permissionMessage);
        canViewOwn = this.accessChecker.HasAccess(StringTable.Get(1043503694), AccessChecker.PostingMode.View, out permissionMessage);
        // Picks the extra column fragment placed after the sort column. Restricted requests start
        // narrow and widen only when restrictionType matches one of two values and canViewAll is
        // true. Unrestricted requests widen when canViewOwn is true. For example, a restricted
        // request with a non-matching type stays narrow even if both permissions hold.
        if (restricted)
        {
            extraColumns = StringTable.Get(1043503712);
            if ((restrictionType.Equals(StringTable.Get(1043513900)) || restrictionType.Equals(StringTable.Get(1043526557))) && canViewAll)
            {
                extraColumns = StringTable.Get(1043503640);
            }
        }
        else
        {
            extraColumns = StringTable.Get(1043503712);
            if (canViewOwn)
            {
                extraColumns = StringTable.Get(1043503640);
            }
        }
        whereSql = string.Empty;
        sortColumn = string.Empty;
        // Same two-way choice of sort column as in QueryPage.
        sortColumn = sortMode.Equals(StringTable.Get(1043513850)) ? StringTable.Get(1043504234) : StringTable.Get(1043521293);
        // The select prefix differs from QueryPage's, and extraColumns directly follows
        // sortColumn, so the fragment chosen above controls which columns come back.
        selectSql = StringTable.Get(1043503661) + AppConfig.BatchSize.ToString() + StringTable.Get(1043504399) + sortColumn + extraColumns + StringTable.Get(1043504446) + AppConfig.SystemUserName + StringTable.Get(1043504809);
        // Besides the configuration test, one view type also adds the extra fragment, again to
        // both statements so they stay parallel.
        if (AppConfig.SuccessTitle == StringTable.Get(1043517263) || viewType.Equals(StringTable.Get(1043498211)))
        {
            selectSql = selectSql + StringTable.Get(1043504661);
        }
        countSql = StringTable.Get(1043504678) + AppConfig.SystemUserName + StringTable.Get(1043505036);
        if (AppConfig.SuccessTitle == StringTable.Get(1043517263) || viewType.Equals(StringTable.Get(1043498211)))
        {
            countSql = countSql + StringTable.Get(1043504661);
        }
        // Adds the fixed where fragment when the stored setting matches, or when the request is
        // restricted and the view type is one of three values. && binds tighter than ||, and the
        // inner parentheses group the three view checks.
        if (lookupFlag.Equals(StringTable.Get(1043517263)) || restricted && ((viewType.Equals(StringTable.Get(1043498218)) || viewType.Equals(StringTable.Get(1043498211)) || viewType.Equals(StringTable.Get(1043513900)))))
        {
            whereSql = whereSql + StringTable.Get(1043503313);
        }
        // Category handling is the same as in QueryPage: the escaped text goes into the SQL
        // between two fragments.
        if (!categoryFilter.Equals(string.Empty))
        {
            whereSql = whereSql + StringTable.Get(1043503353) + EscapeLiteral(categoryFilter) + StringTable.Get(1043503258);
        }
        // The group and type filters add fixed fragments whose values are bound as parameters
        // later. A fragment added here without its matching AddParameter in both queries would
        // leave a placeholder unbound.
        if (!groupFilter.Equals(string.Empty))
        {
            whereSql = whereSql + StringTable.Get(1043498129);
        }
        if (!typeFilter.Equals(string.Empty))
        {
            whereSql = whereSql + StringTable.Get(1043498171);
        }
        // Same exact and non-exact where fragments as in QueryPage, appended after the optional
        // filters.
        if (!exactMatch)
        {
            whereSql = whereSql + StringTable.Get(1043503232);
        }
        else
        {
            whereSql = whereSql + StringTable.Get(1043503583);
        }
        selectSql = selectSql + whereSql;
        countSql = countSql + whereSql;
        countQuery = new Pelvonor.Database.XData(DatabaseContext.Connection);
        resultTable = null;
        countQuery.SQLCommand = countSql;
        if (exactMatch)
        {
            countQuery.AddParameter(StringTable.Get(1043503529), searchText.ToLower());
            countQuery.AddParameter(StringTable.Get(1043503449), searchText.ToLower());
        }
        else
        {
            countQuery.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            countQuery.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            countQuery.AddParameter(StringTable.Get(1043503438), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            countQuery.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        }
        // Filter parameters are bound only when their fragments were added, using exactly the same
        // empty-string tests as the where clause.
        if (!groupFilter.Equals(string.Empty))
        {
            countQuery.AddParameter(StringTable.Get(1043498077), groupFilter);
        }
        if (!typeFilter.Equals(string.Empty))
        {
            countQuery.AddParameter(StringTable.Get(1043498056), typeFilter);
        }
        // On failure the reply is the prefix plus the error text, as in QueryPage.
        if (countQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref resultTable, out errorText, true) > 0)
        {
            return (StringTable.Get(1043516449) + errorText);
        }
        if (resultTable.Rows.Count > 0)
        {
            totalRows = System.Convert.ToInt64(resultTable.Rows[0][StringTable.Get(1043516129)]);
        }
        countQuery = null;
        // Same ceiling division and clamp as in QueryPage: 0 rows give 0 pages and index 0.
        if ((totalRows % ((long)AppConfig.PageSize)) == 0L)
        {
            totalPages = totalRows / ((long)AppConfig.PageSize);
        }
        else
        {
            totalPages = (totalRows / ((long)AppConfig.PageSize)) + 1L;
        }
        this.pageCount = totalPages;

        if ((this.pageIndex + 1) > totalPages)
        {
            this.pageIndex = 0;
        }
        // The summary table has QueryPage's five columns plus two more, which hold the permission
        // results computed before the queries.
        infoTable = new DataTable(StringTable.Get(1043516561));
        infoTable.Columns.Add(StringTable.Get(1043516141));
        infoTable.Columns.Add(StringTable.Get(1043516056), typeof(long));
        infoTable.Columns.Add(StringTable.Get(1043515603), typeof(int));
        infoTable.Columns.Add(StringTable.Get(1043516041), typeof(long));
        infoTable.Columns.Add(StringTable.Get(1043504206));
        infoTable.Columns.Add(StringTable.Get(1043498107));
        infoTable.Columns.Add(StringTable.Get(1043498085));

        DataRow infoRow = infoTable.NewRow();
        infoRow[StringTable.Get(1043516141)] = searchText;
        infoRow[StringTable.Get(1043516056)] = totalRows;
        infoRow[StringTable.Get(1043515603)] = this.pageIndex;
        infoRow[StringTable.Get(1043516041)] = totalPages;
        infoRow[StringTable.Get(1043504206)] = sortMode;
        infoRow[StringTable.Get(1043498085)] = canViewOwn;
        infoRow[StringTable.Get(1043498107)] = canViewAll;
        infoTable.Rows.Add(infoRow);
        resultSet.Tables.Add(infoTable);

        // Exact matches use one fixed order fragment. Other searches use a default fragment when
        // sortField is empty; otherwise they use the client's field and direction after
        // SanitizeIdentifier strips everything but letters, digits, underscore, dot and double
        // quote. For example, a direction of desc; becomes desc.
        if (!exactMatch)
        {
            if (sortField == string.Empty)
            {
                selectSql = selectSql + StringTable.Get(1043498011);
            }
            else
            {
                selectSql = selectSql + StringTable.Get(1043498457) + SanitizeIdentifier(sortField) + StringTable.Get(1043521293) + SanitizeIdentifier(sortDirection) + StringTable.Get(1043498440);
            }
        }
        else
        {
            selectSql = selectSql + StringTable.Get(1043498478);
        }
        // Limit and offset are appended after the ordering, with the same offset arithmetic as in
        // QueryPage.
        selectSql = selectSql + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + ((this.pageIndex * AppConfig.PageSize)).ToString() + StringTable.Get(1043521293);
        // A separate XData again, so the search and filter parameters are all bound a second time
        // below.
        pageQuery = new Pelvonor.Database.XData(DatabaseContext.Connection);
        resultTable = null;
        pageQuery.SQLCommand = selectSql;
        if (exactMatch)
        {
            pageQuery.AddParameter(StringTable.Get(1043503529), searchText.ToLower());
            pageQuery.AddParameter(StringTable.Get(1043503449), searchText.ToLower());
        }
        else
        {
            pageQuery.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            pageQuery.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            pageQuery.AddParameter(StringTable.Get(1043503438), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
            pageQuery.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + searchText + StringTable.Get(1043515688));
        }
        if (!groupFilter.Equals(string.Empty))
        {
            pageQuery.AddParameter(StringTable.Get(1043498077), groupFilter);
        }
        if (!typeFilter.Equals(string.Empty))
        {
            pageQuery.AddParameter(StringTable.Get(1043498056), typeFilter);
        }
        // A page query failure returns the fixed failure string before any row is modified.
        if (pageQuery.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref resultTable, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        // For two view types, each returned row gets one column overwritten with
        // JsonQueryService.ExportTableAsJson of that row's code. The result table must already
        // contain that column, because DataRow throws on an unknown column name.
        if (viewType.Equals(StringTable.Get(1043513900)) || viewType.Equals(StringTable.Get(1043498329)))
        {
            foreach (DataRow resultRow in resultTable.Rows)
            {
                string rowCode = ValueConverter.ToText(resultRow[StringTable.Get(1043522239)]);
                resultRow[StringTable.Get(1043498304)] = JsonQueryService.ExportTableAsJson(rowCode);
            }
        }
        // The rows, including any JSON columns filled above, are added after the summary table.
        resultSet.Tables.Add(resultTable);
        json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return ((StringTable.Get(1043516894) + encrypted));
    }

    /// <summary>
    /// Loads rows for one code. The code comes from the last request row and is bound as the only
    /// parameter of a fixed statement. The resulting table is returned encrypted after the success
    /// prefix, or a fixed failure string is returned when the query fails.
    /// </summary>
    public string LoadLookupRows(string request)
    {
        string code;
        string sql = string.Empty;
        string json = string.Empty;
        DataSet resultSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        DataTable requestTable = requestSet.Tables[StringTable.Get(1043516561)];
        code = string.Empty;
        foreach (DataRow requestRow in requestTable.Rows)
        {
            // The last row wins. An empty request table leaves the code empty, and the query still
            // runs with it.
            code = ValueConverter.ToText(requestRow[StringTable.Get(1043522239)]);
        }
        sql = StringTable.Get(1043498352);
        Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable resultTable = null;
        query.SQLCommand = sql;
        query.AddParameter(StringTable.Get(1043498539), code);
        if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043498967), ref resultTable, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        resultSet.Tables.Add(resultTable);
        json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return ((StringTable.Get(1043516894) + encrypted));
    }

    /// <summary>
    /// Loads a record and its child rows. It runs a fixed statement for the requested code, takes
    /// the kind column from the last returned row, and asks LoadChildTable for a second table
    /// chosen by that kind. The record table is first in the response and the child table, when
    /// present, second.
    /// </summary>
    public string LoadWithChildren(string request)
    {
        string code;
        DataSet resultSet;
        DataTable requestTable;
        string sql = string.Empty;
        string json = string.Empty;
        resultSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        requestTable = requestSet.Tables[StringTable.Get(1043516561)];
        code = string.Empty;
        foreach (DataRow requestRow in requestTable.Rows)
        {
            code = ValueConverter.ToText(requestRow[StringTable.Get(1043522239)]);
        }
        sql = StringTable.Get(1043498944);
        Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable resultTable = null;
        query.SQLCommand = sql;
        query.AddParameter(StringTable.Get(1043498539), code);
        if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043498967), ref resultTable, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        resultSet.Tables.Add(resultTable);
        string kind = string.Empty;
        // With several rows the last kind wins. With none, kind stays empty and LoadChildTable
        // receives an empty kind, which matches none of its branches.
        foreach (DataRow resultRow in resultTable.Rows)
        {
            kind = ValueConverter.ToText(resultRow[StringTable.Get(1043497138)]);
        }
        // LoadChildTable does not check its query's status and returns whatever table it received,
        // so this null check decides whether a second table appears.
        DataTable childTable = this.LoadChildTable(kind, code);
        if (childTable != null)
        {
            resultSet.Tables.Add(childTable);
        }
        json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return ((StringTable.Get(1043516894) + encrypted));
    }

    /// <summary>
    /// Same flow as LoadLookupRows with a different statement, but serialized without indentation,
    /// which gives a shorter JSON string before encryption.
    /// </summary>
    public string LoadCompact(string request)
    {
        DataTable requestTable;
        string code;
        DataSet resultSet;
        string sql = string.Empty;
        string json = string.Empty;
        resultSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        requestTable = requestSet.Tables[StringTable.Get(1043516561)];
        code = string.Empty;
        foreach (DataRow requestRow in requestTable.Rows)
        {
            code = ValueConverter.ToText(requestRow[StringTable.Get(1043522239)]);
        }
        sql = StringTable.Get(1043497124);
        Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable resultTable = null;
        query.SQLCommand = sql;
        query.AddParameter(StringTable.Get(1043498539), code);
        if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043498967), ref resultTable, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        resultSet.Tables.Add(resultTable);
        json = JsonConvert.SerializeObject(resultSet, Formatting.None);
        string encrypted = invoker.EncryptText(json, true);
        return ((StringTable.Get(1043516894) + encrypted));
    }

    /// <summary>
    /// Saves one main record from the first row of the entry table, in the add or edit mode given
    /// by the request. The steps are two procedure checks, decryption, the mode read, a required
    /// entry row and a permission check for that mode. It then queues the record batch and the
    /// related batches from WriteHeaderRows (plus UpdateDetailKeys when editing) on one
    /// CommandBuilder, executes once and writes an audit entry on success.
    /// </summary>
    public string SaveEntry(string request)
    {
        CommandBuilder insertBuilder;
        CommandBuilder updateBuilder;
        string message = string.Empty;
        DataRow insertRow;
        DataRow updateRow;
        AccountLookup accountLookup;
        int mode;
        DataTable entryTable;
        string code;
        string checkError = string.Empty;
        // Built on the shared DatabaseContext connection; its two checks gate the whole save.
        ProcedureInvoker procedureInvoker = new ProcedureInvoker(DatabaseContext.Connection);
        // Both procedure checks run on the same table and column keys before the request is
        // decrypted. Either one failing returns a fixed prefix followed by its error.
        if (!procedureInvoker.TryExecuteQuery(StringTable.Get(1043498967), StringTable.Get(1043522239), out checkError))
        {
            message = StringTable.Get(1043521496) + checkError;
            return message;
        }
        if (!procedureInvoker.TryRunQuery(StringTable.Get(1043498967), StringTable.Get(1043522239), out checkError))
        {
            message = StringTable.Get(1043521496) + checkError;
            return message;
        }
        RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(request, true));
        DataTable requestTable = requestSet.Tables[StringTable.Get(1043516561)];
        // -1 is the default when the request table has no rows. Unless the mode equals AddMode or
        // EditMode, the method falls through and returns an empty message.
        mode = -1;
        foreach (DataRow requestRow in requestTable.Rows)
        {
            mode = ValueConverter.ToInt(requestRow[StringTable.Get(1043527120)]);
        }
        // A missing entry table gives null here, and the Rows access then throws. An empty one
        // returns a fixed message.
        entryTable = requestSet.Tables[StringTable.Get(1043497450)];
        if (entryTable.Rows.Count == 0)
        {
            message = StringTable.Get(1043497367);
            return message;
        }
        // AccountLookup is built for the configured system user name and supplies the account code
        // columns of a new record.
        accountLookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        AccessChecker checker = new AccessChecker();
        string permissionMessage = string.Empty;
        // Add branch: requires Add permission for a fixed key, rejects a code already on the main
        // table, then inserts the record.
        if (mode == ValueConverter.AddMode)
        {
            if (!checker.HasAccess(StringTable.Get(1043497354), AccessChecker.PostingMode.Add, out permissionMessage))
            {
                message = (StringTable.Get(1043521496) + permissionMessage);
                return message;
            }
            // Only the first entry row is saved; WriteHeaderRows also reads just that row.
            insertRow = entryTable.Rows[0];
            code = ValueConverter.ToText(insertRow[StringTable.Get(1043522239)]);
            Pelvonor.Database.XData lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // FoundOnTable returning 1 means the code is already present. The reply then embeds
            // the code between two fixed strings and nothing is queued; any other return goes on
            // to the insert.
            if (lookup.FoundOnTable(StringTable.Get(1043498967), StringTable.Get(1043522239), code) == 1)
            {
                message = (StringTable.Get(1043527146) + code + StringTable.Get(1043527066));
                return message;
            }
            // The converted value is discarded, but the read still throws if the column is
            // missing, before any batch is started.
            ValueConverter.ToText(insertRow[StringTable.Get(1043521749)]);
            string description = ValueConverter.ToText(insertRow[StringTable.Get(1043527082)]);
            insertBuilder = new CommandBuilder();
            // Each write is a named batch: StartNamedBatch gives the kind and table, AddField
            // calls supply the columns, and EndBatch closes the batch so the next one can start on
            // the same builder.
            insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043498967));
            // Several fields take their value from a request column whose key differs from the key
            // of the column they write. Each source key and target key pair must be kept together
            // when editing.
            insertBuilder.AddField(StringTable.Get(1043521749), ValueConverter.ToText(insertRow[StringTable.Get(1043527441)]));
            insertBuilder.AddField(StringTable.Get(1043522190), ValueConverter.ToText(insertRow[StringTable.Get(1043522239)]));
            insertBuilder.AddField(StringTable.Get(1043497398), ValueConverter.ToText(insertRow[StringTable.Get(1043497383)]));
            insertBuilder.AddField(StringTable.Get(1043521543), ValueConverter.ToText(insertRow[StringTable.Get(1043514045)]));
            insertBuilder.AddField(StringTable.Get(1043497296), ValueConverter.ToText(insertRow[StringTable.Get(1043497310)]));
            // Both save branches stamp the configured system user name and AppConfig.ErrorTitle
            // into fixed columns on every write of the record.
            insertBuilder.AddField(StringTable.Get(1043497284), AppConfig.SystemUserName);
            insertBuilder.AddField(StringTable.Get(1043513930), AppConfig.ErrorTitle);
            insertBuilder.AddField(StringTable.Get(1043497329), StringTable.Get(1043513850));
            // This value goes through NameMapper.ToAlias before storage. SaveEntryWithDetails
            // stores the same column as sent.
            insertBuilder.AddField(StringTable.Get(1043497312), NameMapper.ToAlias(ValueConverter.ToText(insertRow[StringTable.Get(1043497312)])));
            string remarks = ValueConverter.ToText(insertRow[StringTable.Get(1043497235)]);
            // Whitespace-only remarks are stored as DBNull. Other remarks are stored as sent,
            // without trimming.
            if (!remarks.Trim().Equals(string.Empty))
            {
                insertBuilder.AddField(StringTable.Get(1043497235), remarks);
            }
            else
            {
                insertBuilder.AddField(StringTable.Get(1043497235), DBNull.Value);
            }
            // Two columns get the same fixed StringTable value on insert. The edit branch does not
            // set them, so an update leaves what the insert wrote.
            insertBuilder.AddField(StringTable.Get(1043497247), StringTable.Get(1043513354));
            insertBuilder.AddField(StringTable.Get(1043497226), StringTable.Get(1043513354));
            insertBuilder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(insertRow[StringTable.Get(1043522171)]));
            insertBuilder.AddField(StringTable.Get(1043497273), 0);
            insertBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(insertRow[StringTable.Get(1043514025)]));
            // The date field is written only when the flag column converts to 1. Otherwise it is
            // left out of the batch, so an insert gives it no value and an update keeps the stored
            // date.
            if (ValueConverter.ToInt(insertRow[StringTable.Get(1043497259)]) == 1)
            {
                insertBuilder.AddField(StringTable.Get(1043497686), ValueConverter.ToDateTime(insertRow[StringTable.Get(1043497665)]));
            }
            insertBuilder.AddField(StringTable.Get(1043497676), ValueConverter.ToDecimal(insertRow[StringTable.Get(1043497676)]));
            insertBuilder.AddField(StringTable.Get(1043497699), ValueConverter.ToDecimal(insertRow[StringTable.Get(1043497618)]));
            insertBuilder.AddField(StringTable.Get(1043497602), 0);
            // The kind is fixed to the StringTable value that WriteDetailRows treats as the
            // single-header case; SaveEntry itself writes headers through WriteHeaderRows.
            insertBuilder.AddField(StringTable.Get(1043497138), StringTable.Get(1043497655));
            // Eight account columns are filled from AccountLookup.GetAccountCode, each with its
            // own StringTable key. Only the insert sets them, so edits leave them as stored.
            insertBuilder.AddField(StringTable.Get(1043497663), accountLookup.GetAccountCode(StringTable.Get(1043497641)));
            insertBuilder.AddField(StringTable.Get(1043497566), accountLookup.GetAccountCode(StringTable.Get(1043497585)));
            insertBuilder.AddField(StringTable.Get(1043497573), accountLookup.GetAccountCode(StringTable.Get(1043497496)));
            insertBuilder.AddField(StringTable.Get(1043497484), accountLookup.GetAccountCode(StringTable.Get(1043497533)));
            insertBuilder.AddField(StringTable.Get(1043497937), accountLookup.GetAccountCode(StringTable.Get(1043497930)));
            insertBuilder.AddField(StringTable.Get(1043497958), accountLookup.GetAccountCode(StringTable.Get(1043497887)));
            insertBuilder.AddField(StringTable.Get(1043497909), accountLookup.GetAccountCode(StringTable.Get(1043497901)));
            insertBuilder.AddField(StringTable.Get(1043497801), accountLookup.GetAccountCode(StringTable.Get(1043497852)));
            insertBuilder.AddField(StringTable.Get(1043497748), 0);
            // Local time from DateTime.Now. The edit branch refreshes the same column.
            insertBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
            insertBuilder.EndBatch();
            // Queued after the record's EndBatch and before Execute, so the header batches run in
            // the same Execute call, after the record batch. The helper's return code is not
            // checked, so batches it queued before a failed lookup still run.
            this.WriteHeaderRows(ref insertBuilder, mode, entryTable);
            string executeError = string.Empty;
            // Execute runs all queued batches and reports any error through the out string; 0 is
            // treated as success. The builder reference is then cleared.
            int result = insertBuilder.Execute(out executeError);
            insertBuilder = null;
            // Success writes an audit entry with the Insert sort order, the current user and the
            // description read earlier, then returns a fixed success text. Failure returns a
            // prefix plus the error and writes no audit entry.
            if (result == 0)
            {
                AuditLogger auditLogger = new AuditLogger();
                auditLogger.WriteActionEntry(AuditLogger.ActionKind.Record, code, StringTable.Get(1043497738), AuditLogger.SortOrder.Insert, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, System.DateTime.Now);
                message = StringTable.Get(1043497784);
            }
            else
            {
                message = StringTable.Get(1043500245) + executeError;
            }
            return message;
        }
        // Only EditMode continues. Any other value, including the -1 default, returns the still
        // empty message.
        if (mode != ValueConverter.EditMode)
        {
            return message;
        }
        if (!checker.HasAccess(StringTable.Get(1043497354), AccessChecker.PostingMode.Edit, out permissionMessage))
        {
            message = StringTable.Get(1043521496) + permissionMessage;
            return message;
        }
        // The row carries both the new code and the code it had before editing. The update matches
        // on the original, so a record can be renamed: original A1 with new A2 updates the row
        // whose code is A1 and sets its code to A2.
        updateRow = entryTable.Rows[0];
        string updateCode = ValueConverter.ToText(updateRow[StringTable.Get(1043522239)]);
        string originalCode = ValueConverter.ToText(updateRow[StringTable.Get(1043500257)]);
        ValueConverter.ToText(updateRow[StringTable.Get(1043521749)]);
        string updateDescription = ValueConverter.ToText(updateRow[StringTable.Get(1043527082)]);
        // Update batch on the same table as the add branch. Columns that only the insert sets,
        // such as the account codes, are absent here.
        updateBuilder = new CommandBuilder();
        updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043498967));
        updateBuilder.AddField(StringTable.Get(1043522190), ValueConverter.ToText(updateRow[StringTable.Get(1043522239)]));
        updateBuilder.AddField(StringTable.Get(1043497398), ValueConverter.ToText(updateRow[StringTable.Get(1043497383)]));
        updateBuilder.AddField(StringTable.Get(1043521543), ValueConverter.ToText(updateRow[StringTable.Get(1043514045)]));
        updateBuilder.AddField(StringTable.Get(1043497296), ValueConverter.ToText(updateRow[StringTable.Get(1043497310)]));
        updateBuilder.AddField(StringTable.Get(1043497284), AppConfig.SystemUserName);
        updateBuilder.AddField(StringTable.Get(1043513930), AppConfig.ErrorTitle);
        updateBuilder.AddField(StringTable.Get(1043497312), NameMapper.ToAlias(ValueConverter.ToText(updateRow[StringTable.Get(1043497312)])));
        string updateRemarks = ValueConverter.ToText(updateRow[StringTable.Get(1043497235)]);
        if (!updateRemarks.Trim().Equals(string.Empty))
        {
            updateBuilder.AddField(StringTable.Get(1043497235), updateRemarks);
        }
        else
        {
            updateBuilder.AddField(StringTable.Get(1043497235), DBNull.Value);
        }
        updateBuilder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(updateRow[StringTable.Get(1043522171)]));
        updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(updateRow[StringTable.Get(1043514025)]));
        // Same optional date rule as on insert: without the flag, the stored date is untouched.
        if (ValueConverter.ToInt(updateRow[StringTable.Get(1043497259)]) == 1)
        {
            updateBuilder.AddField(StringTable.Get(1043497686), ValueConverter.ToDateTime(updateRow[StringTable.Get(1043497665)]));
        }
        updateBuilder.AddField(StringTable.Get(1043497676), ValueConverter.ToDecimal(updateRow[StringTable.Get(1043497676)]));
        updateBuilder.AddField(StringTable.Get(1043497699), ValueConverter.ToDecimal(updateRow[StringTable.Get(1043497618)]));
        updateBuilder.AddField(StringTable.Get(1043497602), 0);
        updateBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
        // A single condition that compares the code column with the original code through a fixed
        // operator string, with an empty fourth argument.
        updateBuilder.AddCondition(StringTable.Get(1043522190), StringTable.Get(1043515119), originalCode, string.Empty);
        updateBuilder.EndBatch();
        // WriteHeaderRows queues the header update and, if the code changed, re-keys the old
        // header rows. UpdateDetailKeys then re-keys the detail rows found under the original
        // code. Both read the database now, before Execute, so they see the rows as stored before
        // this save.
        this.WriteHeaderRows(ref updateBuilder, mode, entryTable);
        this.UpdateDetailKeys(ref updateBuilder, mode, entryTable);
        string updateError = string.Empty;
        int updateResult = updateBuilder.Execute(out updateError);
        updateBuilder = null;
        // Same result handling as the add branch, with the Update sort order and the new code in
        // the audit entry.
        if (updateResult == 0)
        {
            AuditLogger auditLogger = new AuditLogger();
            auditLogger.WriteActionEntry(AuditLogger.ActionKind.Record, updateCode, StringTable.Get(1043500182), AuditLogger.SortOrder.Update, AccessChecker.CurrentUser, string.Empty, updateDescription, AppConfig.SystemUserName, System.DateTime.Now);
            message = StringTable.Get(1043497784);
        }
        else
        {
            message = StringTable.Get(1043500245) + updateError;
        }
        return message;
    }

    /// <summary>
    /// Saves a main record together with its detail rows. It runs the same checks and record batch
    /// as SaveEntry, but takes the kind from the request and does not apply NameMapper.
    /// WriteDetailRows queues the related rows from the detail and removed tables. Success returns
    /// TextConstants.SecondaryKey joined with the code, and failure returns TertiaryKey joined with
    /// the error.
    /// </summary>
    public string SaveEntryWithDetails(string request)
    {
        CommandBuilder insertBuilder;
        CommandBuilder updateBuilder;
        string message = string.Empty;
        DataRow insertRow;
        DataRow updateRow;
        AccountLookup accountLookup;
        int mode;
        string code;
        DataTable entryTable;
        string checkError = string.Empty;
        ProcedureInvoker procedureInvoker = new ProcedureInvoker(DatabaseContext.Connection);
        if (!procedureInvoker.TryExecuteQuery(StringTable.Get(1043498967), StringTable.Get(1043522239), out checkError))
        {
            message = StringTable.Get(1043521496) + checkError;
            return message;
        }
        if (!procedureInvoker.TryRunQuery(StringTable.Get(1043498967), StringTable.Get(1043522239), out checkError))
        {
            message = StringTable.Get(1043521496) + checkError;
            return message;
        }
        RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(request, true));
        DataTable requestTable = requestSet.Tables[StringTable.Get(1043516561)];
        mode = -1;
        foreach (DataRow requestRow in requestTable.Rows)
        {
            mode = ValueConverter.ToInt(requestRow[StringTable.Get(1043527120)]);
        }
        entryTable = requestSet.Tables[StringTable.Get(1043497450)];
        // Either table may be null when absent. WriteDetailRows reads them only when the kind is
        // not the single-header value, because that case returns before its loops.
        DataTable detailTable = requestSet.Tables[StringTable.Get(1043500166)];
        DataTable removedTable = requestSet.Tables[StringTable.Get(1043500215)];
        if (entryTable.Rows.Count == 0)
        {
            message = StringTable.Get(1043497367);
            return message;
        }
        accountLookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        AccessChecker checker = new AccessChecker();
        string permissionMessage = string.Empty;
        if (mode == ValueConverter.AddMode)
        {
            if (!checker.HasAccess(StringTable.Get(1043497354), AccessChecker.PostingMode.Add, out permissionMessage))
            {
                message = StringTable.Get(1043521496) + permissionMessage;
                return message;
            }
            insertRow = entryTable.Rows[0];
            code = ValueConverter.ToText(insertRow[StringTable.Get(1043522239)]);
            Pelvonor.Database.XData lookup = new Pelvonor.Database.XData(DatabaseContext.Connection);
            if (lookup.FoundOnTable(StringTable.Get(1043498967), StringTable.Get(1043522239), code) == 1)
            {
                message = (StringTable.Get(1043527146) + code + StringTable.Get(1043527066));
                return message;
            }
            // The request's kind is stored on the record, and it decides in WriteDetailRows which
            // detail layout is written.
            string kind = ValueConverter.ToText(insertRow[StringTable.Get(1043497138)]);
            ValueConverter.ToText(insertRow[StringTable.Get(1043521749)]);
            string description = ValueConverter.ToText(insertRow[StringTable.Get(1043527082)]);
            insertBuilder = new CommandBuilder();
            insertBuilder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043498967));
            insertBuilder.AddField(StringTable.Get(1043521749), ValueConverter.ToText(insertRow[StringTable.Get(1043527441)]));
            insertBuilder.AddField(StringTable.Get(1043522190), ValueConverter.ToText(insertRow[StringTable.Get(1043522239)]));
            insertBuilder.AddField(StringTable.Get(1043497398), ValueConverter.ToText(insertRow[StringTable.Get(1043497383)]));
            insertBuilder.AddField(StringTable.Get(1043521543), ValueConverter.ToText(insertRow[StringTable.Get(1043514045)]));
            insertBuilder.AddField(StringTable.Get(1043497296), ValueConverter.ToText(insertRow[StringTable.Get(1043497310)]));
            insertBuilder.AddField(StringTable.Get(1043497284), AppConfig.SystemUserName);
            insertBuilder.AddField(StringTable.Get(1043513930), AppConfig.ErrorTitle);
            insertBuilder.AddField(StringTable.Get(1043497329), StringTable.Get(1043513850));
            // Stored as sent; no NameMapper.ToAlias step here.
            insertBuilder.AddField(StringTable.Get(1043497312), ValueConverter.ToText(insertRow[StringTable.Get(1043497312)]));
            string remarks = ValueConverter.ToText(insertRow[StringTable.Get(1043497235)]);
            if (!remarks.Trim().Equals(string.Empty))
            {
                insertBuilder.AddField(StringTable.Get(1043497235), remarks);
            }
            else
            {
                insertBuilder.AddField(StringTable.Get(1043497235), DBNull.Value);
            }
            insertBuilder.AddField(StringTable.Get(1043497247), StringTable.Get(1043513354));
            insertBuilder.AddField(StringTable.Get(1043497226), StringTable.Get(1043513354));
            insertBuilder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(insertRow[StringTable.Get(1043522171)]));
            insertBuilder.AddField(StringTable.Get(1043497273), 0);
            insertBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(insertRow[StringTable.Get(1043514025)]));
            if (ValueConverter.ToInt(insertRow[StringTable.Get(1043497259)]) == 1)
            {
                insertBuilder.AddField(StringTable.Get(1043497686), ValueConverter.ToDateTime(insertRow[StringTable.Get(1043497665)]));
            }
            insertBuilder.AddField(StringTable.Get(1043497676), ValueConverter.ToDecimal(insertRow[StringTable.Get(1043497676)]));
            insertBuilder.AddField(StringTable.Get(1043497699), ValueConverter.ToDecimal(insertRow[StringTable.Get(1043497618)]));
            insertBuilder.AddField(StringTable.Get(1043497602), 0);
            // The request's kind is written on insert, whereas SaveEntry writes a fixed kind.
            insertBuilder.AddField(StringTable.Get(1043497138), kind);
            insertBuilder.AddField(StringTable.Get(1043497663), accountLookup.GetAccountCode(StringTable.Get(1043497641)));
            insertBuilder.AddField(StringTable.Get(1043497566), accountLookup.GetAccountCode(StringTable.Get(1043497585)));
            insertBuilder.AddField(StringTable.Get(1043497573), accountLookup.GetAccountCode(StringTable.Get(1043497496)));
            insertBuilder.AddField(StringTable.Get(1043497484), accountLookup.GetAccountCode(StringTable.Get(1043497533)));
            insertBuilder.AddField(StringTable.Get(1043497937), accountLookup.GetAccountCode(StringTable.Get(1043497930)));
            insertBuilder.AddField(StringTable.Get(1043497958), accountLookup.GetAccountCode(StringTable.Get(1043497887)));
            insertBuilder.AddField(StringTable.Get(1043497909), accountLookup.GetAccountCode(StringTable.Get(1043497901)));
            insertBuilder.AddField(StringTable.Get(1043497801), accountLookup.GetAccountCode(StringTable.Get(1043497852)));
            insertBuilder.AddField(StringTable.Get(1043497748), 0);
            insertBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
            insertBuilder.EndBatch();
            // On insert the original code is passed as empty, while the edit branch passes the
            // code read from the row. The re-key steps compare the new code with this value.
            this.WriteDetailRows(ref insertBuilder, mode, entryTable, detailTable, removedTable, code, string.Empty, kind);
            string executeError = string.Empty;
            int result = insertBuilder.Execute(out executeError);
            insertBuilder = null;
            if (result == 0)
            {
                AuditLogger auditLogger = new AuditLogger();
                auditLogger.WriteActionEntry(AuditLogger.ActionKind.Record, code, StringTable.Get(1043497738), AuditLogger.SortOrder.Insert, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, System.DateTime.Now);
                // The reply joins TextConstants keys with the code or the error instead of using
                // the fixed texts SaveEntry returns.
                message = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, code);
            }
            else
            {
                message = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
            return message;
        }
        if (mode != ValueConverter.EditMode)
        {
            return message;
        }
        if (!checker.HasAccess(StringTable.Get(1043497354), AccessChecker.PostingMode.Edit, out permissionMessage))
        {
            message = StringTable.Get(1043521496) + permissionMessage;
            return message;
        }
        updateRow = entryTable.Rows[0];
        string updateCode = ValueConverter.ToText(updateRow[StringTable.Get(1043522239)]);
        string originalCode = ValueConverter.ToText(updateRow[StringTable.Get(1043500257)]);
        // The kind is read from the row and written on update, so it also steers WriteDetailRows
        // for this edit.
        string updateKind = ValueConverter.ToText(updateRow[StringTable.Get(1043497138)]);
        ValueConverter.ToText(updateRow[StringTable.Get(1043521749)]);
        string updateDescription = ValueConverter.ToText(updateRow[StringTable.Get(1043527082)]);
        updateBuilder = new CommandBuilder();
        updateBuilder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043498967));
        updateBuilder.AddField(StringTable.Get(1043522190), ValueConverter.ToText(updateRow[StringTable.Get(1043522239)]));
        updateBuilder.AddField(StringTable.Get(1043497398), ValueConverter.ToText(updateRow[StringTable.Get(1043497383)]));
        updateBuilder.AddField(StringTable.Get(1043521543), ValueConverter.ToText(updateRow[StringTable.Get(1043514045)]));
        updateBuilder.AddField(StringTable.Get(1043497296), ValueConverter.ToText(updateRow[StringTable.Get(1043497310)]));
        updateBuilder.AddField(StringTable.Get(1043497284), AppConfig.SystemUserName);
        updateBuilder.AddField(StringTable.Get(1043513930), AppConfig.ErrorTitle);
        updateBuilder.AddField(StringTable.Get(1043497312), ValueConverter.ToText(updateRow[StringTable.Get(1043497312)]));
        string updateRemarks = ValueConverter.ToText(updateRow[StringTable.Get(1043497235)]);
        if (!updateRemarks.Trim().Equals(string.Empty))
        {
            updateBuilder.AddField(StringTable.Get(1043497235), updateRemarks);
        }
        else
        {
            updateBuilder.AddField(StringTable.Get(1043497235), DBNull.Value);
        }
        updateBuilder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(updateRow[StringTable.Get(1043522171)]));
        updateBuilder.AddField(StringTable.Get(1043514025), ValueConverter.ToText(updateRow[StringTable.Get(1043514025)]));
        if (ValueConverter.ToInt(updateRow[StringTable.Get(1043497259)]) == 1)
        {
            updateBuilder.AddField(StringTable.Get(1043497686), ValueConverter.ToDateTime(updateRow[StringTable.Get(1043497665)]));
        }
        updateBuilder.AddField(StringTable.Get(1043497676), ValueConverter.ToDecimal(updateRow[StringTable.Get(1043497676)]));
        updateBuilder.AddField(StringTable.Get(1043497699), ValueConverter.ToDecimal(updateRow[StringTable.Get(1043497618)]));
        updateBuilder.AddField(StringTable.Get(1043497602), 0);
        updateBuilder.AddField(StringTable.Get(1043497138), updateKind);
        updateBuilder.AddField(StringTable.Get(1043526518), System.DateTime.Now);
        updateBuilder.AddCondition(StringTable.Get(1043522190), StringTable.Get(1043515119), originalCode, string.Empty);
        updateBuilder.EndBatch();
        // Both codes are passed so that the detail helpers can queue re-keying of rows stored
        // under the original code.
        this.WriteDetailRows(ref updateBuilder, mode, entryTable, detailTable, removedTable, updateCode, originalCode, updateKind);
        string updateError = string.Empty;
        int updateResult = updateBuilder.Execute(out updateError);
        updateBuilder = null;
        if (updateResult == 0)
        {
            AuditLogger auditLogger = new AuditLogger();
            auditLogger.WriteActionEntry(AuditLogger.ActionKind.Record, updateCode, StringTable.Get(1043500182), AuditLogger.SortOrder.Update, AccessChecker.CurrentUser, string.Empty, updateDescription, AppConfig.SystemUserName, System.DateTime.Now);
            message = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, updateCode);
        }
        else
        {
            message = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, updateError);
        }
        return message;
    }

    /// <summary>
    /// Queues the header row for the record in the first entry row: an insert with a fresh key in
    /// add mode, otherwise an update matched on the row's previous key. When the code differs from
    /// the original, it also re-keys every header row stored under the original code. Returns 2 for
    /// an empty entry table, -1 when that lookup fails and 0 otherwise; batches already queued stay
    /// on the builder either way.
    /// </summary>
    private int WriteHeaderRows(ref CommandBuilder builder, int mode, DataTable entryTable)
    {
        DataRow row;
        string code;
        string originalCode;
        int result;
        string headerKey = string.Empty;
        result = -1;
        if (entryTable.Rows.Count == 0)
        {
            return 2;
        }
        row = entryTable.Rows[0];
        code = ValueConverter.ToText(row[StringTable.Get(1043522239)]);
        originalCode = string.Empty;
        // The previous header key sent by the client. Only the update path uses it, as its match
        // condition.
        string originalKey = ValueConverter.ToText(row[StringTable.Get(1043500203)]);
        if (mode == ValueConverter.AddMode)
        {
            // Setting originalCode to code in add mode makes the re-key block below skip.
            originalCode = code;
            // The key is SystemUserName, a separator, the code, a separator, the DateTime.Now
            // ticks and a fixed suffix. For user u, code C1 and ticks 100 it reads u + sep + C1 +
            // sep + 100 + suffix, so keys built at different moments differ.
            string[] keyParts = new string[6];
            keyParts[0] = AppConfig.SystemUserName;
            keyParts[1] = StringTable.Get(1043514111);
            keyParts[2] = code;
            keyParts[3] = StringTable.Get(1043514111);
            keyParts[4] = DateTime.Now.Ticks.ToString();
            keyParts[5] = StringTable.Get(1043500126);
            headerKey = string.Concat(keyParts);
            // Header insert on its own table, queued after the record batch on the same builder.
            builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500101));
            builder.AddField(StringTable.Get(1043514087), headerKey);
            builder.AddField(StringTable.Get(1043522190), code);
            builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(row[StringTable.Get(1043522171)]));
            builder.AddField(StringTable.Get(1043500157), ValueConverter.ToDecimal(row[StringTable.Get(1043500138)]));
            // This field is written as 1 for the header row, on both insert and update.
            builder.AddField(StringTable.Get(1043500055), 1);
            string note = ValueConverter.ToText(row[StringTable.Get(1043500038)]);
            // Note text is trimmed before storage, and blank notes become DBNull.
            if (!note.Trim().Equals(string.Empty))
            {
                builder.AddField(StringTable.Get(1043500084), note.Trim());
            }
            else
            {
                builder.AddField(StringTable.Get(1043500084), DBNull.Value);
            }
            builder.AddField(StringTable.Get(1043500074), ValueConverter.ToDecimal(row[StringTable.Get(1043497676)]));
            builder.AddField(StringTable.Get(1043500505), ValueConverter.ToDecimal(row[StringTable.Get(1043500495)]));
            // The status column gets a fixed value. The update path also matches on that value, so
            // only header rows holding it are updated.
            builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513410));
            builder.AddField(StringTable.Get(1043526518), DateTime.Now);
            builder.EndBatch();
        }
        else
        {
            originalCode = ValueConverter.ToText(row[StringTable.Get(1043500257)]);
            string[] keyParts = new string[6];
            keyParts[0] = AppConfig.SystemUserName;
            keyParts[1] = StringTable.Get(1043514111);
            keyParts[2] = code;
            keyParts[3] = StringTable.Get(1043514111);
            keyParts[4] = DateTime.Now.Ticks.ToString();
            keyParts[5] = StringTable.Get(1043500126);
            string updateKey = string.Concat(keyParts);
            // The update sets a fresh key, built the same way as on insert, in place of the
            // previous key matched below.
            builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500101));
            builder.AddField(StringTable.Get(1043522190), code);
            builder.AddField(StringTable.Get(1043514087), updateKey);
            builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(row[StringTable.Get(1043522171)]));
            builder.AddField(StringTable.Get(1043500157), ValueConverter.ToDecimal(row[StringTable.Get(1043500138)]));
            builder.AddField(StringTable.Get(1043500055), 1);
            string note = ValueConverter.ToText(row[StringTable.Get(1043500038)]);
            if (!note.Trim().Equals(string.Empty))
            {
                builder.AddField(StringTable.Get(1043500084), note.Trim());
            }
            else
            {
                builder.AddField(StringTable.Get(1043500084), DBNull.Value);
            }
            builder.AddField(StringTable.Get(1043500074), ValueConverter.ToDecimal(row[StringTable.Get(1043497676)]));
            builder.AddField(StringTable.Get(1043500505), ValueConverter.ToDecimal(row[StringTable.Get(1043500495)]));
            builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513410));
            builder.AddField(StringTable.Get(1043526518), DateTime.Now);
            // Two conditions: the key column must equal the previous key, joined to the next
            // condition by a non-empty fourth argument, and the status column must equal the fixed
            // value written above.
            builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), originalKey, StringTable.Get(1043514048));
            builder.AddCondition(StringTable.Get(1043521749), StringTable.Get(1043515119), StringTable.Get(1043513410), string.Empty);
            builder.EndBatch();
        }
        // Renaming: reads the header rows stored under the original code and queues an update per
        // row that gives it a new key built from the new code.
        if (!code.Equals(originalCode))
        {
            string sql = StringTable.Get(1043500541);
            Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection)
            {
                SQLCommand = sql
            };
            query.AddParameter(StringTable.Get(1043500361), originalCode);
            DataTable existingRows = null;
            // On lookup failure -1 is returned, but the header batch queued above remains on the
            // builder.
            if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043500101), ref existingRows, true) > 0)
            {
                return result;
            }
            int counter = 0;
            // counter starts at 1 for the first row and is appended to the key, so rows handled
            // within the same clock tick still get distinct keys. Three rows get suffixes 1, 2 and
            // 3.
            foreach (DataRow existingRow in existingRows.Rows)
            {
                counter++;
                string[] rowKeyParts = new string[7];
                rowKeyParts[0] = AppConfig.SystemUserName;
                rowKeyParts[1] = StringTable.Get(1043514111);
                rowKeyParts[2] = code;
                rowKeyParts[3] = StringTable.Get(1043514111);
                rowKeyParts[4] = DateTime.Now.Ticks.ToString();
                rowKeyParts[5] = StringTable.Get(1043514111);
                rowKeyParts[6] = counter.ToString();
                string rowKey = string.Concat(rowKeyParts);
                // Each old header row is matched by its stored key and given the new key; its
                // other columns are left as stored.
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500101));
                builder.AddField(StringTable.Get(1043527328), rowKey);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), ValueConverter.ToText(existingRow[StringTable.Get(1043527328)]), string.Empty);
                builder.EndBatch();
            }
        }
        result = 0;
        return result;
    }

    /// <summary>
    /// Edit-time helper. When the code changed, it reads the detail rows stored under the original
    /// code and queues an update per row. The update replaces the row's key with one built from the
    /// new code, the row's item code and, depending on detail type, its quantity or price. Returns
    /// 2 for no entry rows, -1 on lookup failure and 0 otherwise.
    /// </summary>
    private int UpdateDetailKeys(ref CommandBuilder builder, int mode, DataTable entryTable)
    {
        string newKey;
        string code;
        int result;
        string itemCode;
        string detailKey = string.Empty;
        newKey = string.Empty;
        result = -1;
        if (entryTable.Rows.Count == 0)
        {
            return 2;
        }
        DataRow row = entryTable.Rows[0];
        code = ValueConverter.ToText(row[StringTable.Get(1043522239)]);
        string originalCode = ValueConverter.ToText(row[StringTable.Get(1043500257)]);
        if (!code.Equals(originalCode))
        {
            Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection)
            {
                SQLCommand = StringTable.Get(1043500409)
            };
            query.AddParameter(StringTable.Get(1043503529), originalCode);
            DataTable details = null;
            if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043500745), ref details, true) > 0)
            {
                return result;
            }
            foreach (DataRow detail in details.Rows)
            {
                detailKey = ValueConverter.ToText(detail[StringTable.Get(1043527328)]);
                string detailType = ValueConverter.ToText(detail[StringTable.Get(1043500792)]);
                itemCode = ValueConverter.ToText(detail[StringTable.Get(1043522171)]);
                decimal quantity = ValueConverter.ToDecimal(detail[StringTable.Get(1043500779)]);
                decimal price = ValueConverter.ToDecimal(detail[StringTable.Get(1043500695)]);
                // Three key layouts by detail type, each placed after the trimmed new code and a
                // type-specific fragment. One adds only the item code, one adds the quantity and
                // item code, and one adds the price and item code.
                if (detailType.Equals(StringTable.Get(1043513386)))
                {
                    newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code.Trim() + StringTable.Get(1043500679) + itemCode;
                }
                else if (detailType.Equals(StringTable.Get(1043513370)))
                {
                    // decimal.ToString() with no format uses the current culture, so a quantity of
                    // 2.5 is written with that culture's decimal separator.
                    newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code.Trim() + StringTable.Get(1043500685) + quantity.ToString() + StringTable.Get(1043514111) + itemCode;
                }
                else if (detailType.Equals(StringTable.Get(1043513450)))
                {
                    newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code.Trim() + StringTable.Get(1043500731) + price.ToString() + StringTable.Get(1043514111) + itemCode;
                }
                // One update per detail row, matched on its current key.
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                builder.AddField(StringTable.Get(1043527328), newKey);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), detailKey, string.Empty);
                builder.EndBatch();
            }
        }
        result = 0;
        return result;
    }

    /// <summary>
    /// Queues related rows for SaveEntryWithDetails. For the single-header kind it writes one
    /// header row from the entry row and returns at once. Otherwise it walks the detail table,
    /// writing a header row for each new or changed line followed by the kind's detail rows. It
    /// then re-keys rows under the original code and deletes the rows listed in the removed table.
    /// Always returns 0.
    /// </summary>
    private int WriteDetailRows(ref CommandBuilder builder, int mode, DataTable entryTable, DataTable detailTable, DataTable removedTable, string code, string originalCode, string kind)
    {
        string rowKey;
        string newKey;
        DataRow headerRow;
        string existingKey1, existingKey2, existingKey3, existingKey4, existingKey5, existingKey6;
        string newKey2, newKey3, newKey4, newKey5, newKey6;
        string slotType;
        string amountType;
        decimal amount1, amount2, amount3, amount4;
        decimal quantity;
        int lineNo;
        string rowState;
        rowState = string.Empty;
        rowKey = string.Empty;
        newKey = string.Empty;
        // Callers check that the entry table is not empty before calling, so Rows[0] exists.
        headerRow = entryTable.Rows[0];

        // Single-header kind: the same add and update header batches as WriteHeaderRows, without
        // re-keying and without reading the detail and removed tables.
        if (kind.Equals(StringTable.Get(1043497655)))
        {
            if (mode == ValueConverter.AddMode)
            {
                string[] keyParts = new string[6];
                keyParts[0] = AppConfig.SystemUserName;
                keyParts[1] = StringTable.Get(1043514111);
                keyParts[2] = code;
                keyParts[3] = StringTable.Get(1043514111);
                keyParts[4] = DateTime.Now.Ticks.ToString();
                keyParts[5] = StringTable.Get(1043500126);
                rowKey = string.Concat(keyParts);
                builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500101));
                builder.AddField(StringTable.Get(1043514087), rowKey);
                builder.AddField(StringTable.Get(1043522190), code);
                builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(headerRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500157), ValueConverter.ToDecimal(headerRow[StringTable.Get(1043500138)]));
                builder.AddField(StringTable.Get(1043500055), 1);
                if (!ValueConverter.ToText(headerRow[StringTable.Get(1043500705)]).Equals(string.Empty))
                {
                    builder.AddField(StringTable.Get(1043500084), ValueConverter.ToText(headerRow[StringTable.Get(1043500038)]));
                }
                else
                {
                    builder.AddField(StringTable.Get(1043500084), DBNull.Value);
                }
                builder.AddField(StringTable.Get(1043500074), ValueConverter.ToDecimal(headerRow[StringTable.Get(1043497676)]));
                builder.AddField(StringTable.Get(1043500505), ValueConverter.ToDecimal(headerRow[StringTable.Get(1043500495)]));
                builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513410));
                builder.AddField(StringTable.Get(1043526518), DateTime.Now);
                builder.EndBatch();
            }
            else
            {
                string[] keyParts = new string[6];
                keyParts[0] = AppConfig.SystemUserName;
                keyParts[1] = StringTable.Get(1043514111);
                keyParts[2] = code;
                keyParts[3] = StringTable.Get(1043514111);
                keyParts[4] = DateTime.Now.Ticks.ToString();
                keyParts[5] = StringTable.Get(1043500126);
                newKey = string.Concat(keyParts);
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500101));
                builder.AddField(StringTable.Get(1043522190), code);
                builder.AddField(StringTable.Get(1043514087), newKey);
                builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(headerRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500157), ValueConverter.ToDecimal(headerRow[StringTable.Get(1043500138)]));
                builder.AddField(StringTable.Get(1043500055), 1);
                if (!ValueConverter.ToText(headerRow[StringTable.Get(1043500084)]).Equals(string.Empty))
                {
                    builder.AddField(StringTable.Get(1043500084), ValueConverter.ToText(headerRow[StringTable.Get(1043500038)]));
                }
                else
                {
                    builder.AddField(StringTable.Get(1043500084), DBNull.Value);
                }
                builder.AddField(StringTable.Get(1043500074), ValueConverter.ToDecimal(headerRow[StringTable.Get(1043497676)]));
                builder.AddField(StringTable.Get(1043500505), ValueConverter.ToDecimal(headerRow[StringTable.Get(1043500495)]));
                builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513410));
                builder.AddField(StringTable.Get(1043526518), DateTime.Now);
                // Unlike WriteHeaderRows, this update matches on the previous key alone.
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), ValueConverter.ToText(headerRow[StringTable.Get(1043500203)]), string.Empty);
                builder.EndBatch();
            }
            return 0;
        }
        // lineNo counts every detail row whatever its state, so the number follows the row's
        // position. Among three rows where the second is unchanged, the written keys end in 1 and
        // 3.
        lineNo = 0;
        foreach (DataRow detailRow in detailTable.Rows)
        {
            quantity = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500631)]);
            rowState = ValueConverter.ToText(detailRow[StringTable.Get(1043527249)]);
            lineNo++;
            // The state decides the header write: one value inserts, another updates the row
            // matched on its previous key. Any other state writes no header but still reaches the
            // kind-specific detail writes below.
            if (rowState.Equals(StringTable.Get(1043527240)))
            {
                string[] keyParts = new string[7];
                keyParts[0] = AppConfig.SystemUserName;
                keyParts[1] = StringTable.Get(1043514111);
                keyParts[2] = code;
                keyParts[3] = StringTable.Get(1043514111);
                keyParts[4] = DateTime.Now.Ticks.ToString();
                keyParts[5] = StringTable.Get(1043514111);
                keyParts[6] = lineNo.ToString();
                rowKey = string.Concat(keyParts);
                builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500101));
                builder.AddField(StringTable.Get(1043514087), rowKey);
                builder.AddField(StringTable.Get(1043522190), code);
                builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500157), ValueConverter.ToInt(detailRow[StringTable.Get(1043500138)]));
                // On insert a blank note leaves the field out of the batch; the update path below
                // writes DBNull instead.
                if (!ValueConverter.ToText(detailRow[StringTable.Get(1043500084)]).Trim().Equals(string.Empty))
                {
                    builder.AddField(StringTable.Get(1043500084), ValueConverter.ToText(detailRow[StringTable.Get(1043500038)]));
                }
                builder.AddField(StringTable.Get(1043500055), quantity);
                builder.AddField(StringTable.Get(1043500074), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043497676)]));
                builder.AddField(StringTable.Get(1043500505), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500495)]));
                // The status is one value only when the quantity is exactly 1 and a marker column
                // equals a fixed value. For example, quantity 2 always gets the other status.
                if (quantity == decimal.One && ValueConverter.ToText(detailRow[StringTable.Get(1043500608)]) == StringTable.Get(1043500663))
                {
                    builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513410));
                }
                else
                {
                    builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513362));
                }
                builder.AddField(StringTable.Get(1043526518), DateTime.Now);
                builder.EndBatch();
            }
            else if (rowState.Equals(StringTable.Get(1043527260)))
            {
                string[] keyParts = new string[7];
                keyParts[0] = AppConfig.SystemUserName;
                keyParts[1] = StringTable.Get(1043514111);
                keyParts[2] = code;
                keyParts[3] = StringTable.Get(1043514111);
                keyParts[4] = DateTime.Now.Ticks.ToString();
                keyParts[5] = StringTable.Get(1043514111);
                keyParts[6] = lineNo.ToString();
                rowKey = string.Concat(keyParts);
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500101));
                builder.AddField(StringTable.Get(1043514087), rowKey);
                builder.AddField(StringTable.Get(1043522190), code);
                builder.AddField(StringTable.Get(1043522120), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500157), ValueConverter.ToInt(detailRow[StringTable.Get(1043500138)]));
                builder.AddField(StringTable.Get(1043500055), quantity);
                if (!ValueConverter.ToText(detailRow[StringTable.Get(1043500038)]).Trim().Equals(string.Empty))
                {
                    builder.AddField(StringTable.Get(1043500084), ValueConverter.ToText(detailRow[StringTable.Get(1043500038)]));
                }
                else
                {
                    builder.AddField(StringTable.Get(1043500084), DBNull.Value);
                }
                builder.AddField(StringTable.Get(1043500074), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043497676)]));
                builder.AddField(StringTable.Get(1043500505), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500495)]));
                if (quantity == decimal.One && ValueConverter.ToText(detailRow[StringTable.Get(1043500608)]) == StringTable.Get(1043500663))
                {
                    builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513410));
                }
                else
                {
                    builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043513362));
                }
                builder.AddField(StringTable.Get(1043526518), DateTime.Now);
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), ValueConverter.ToText(detailRow[StringTable.Get(1043500203)]), string.Empty);
                builder.EndBatch();
            }
            // Kind with a single detail row per line. An empty stored key inserts a row keyed by
            // the code and item code. Otherwise the stored row is updated to that key, so a
            // renamed code or item also renames the key.
            if (kind.Equals(StringTable.Get(1043513386)))
            {
                // The stored key is trimmed, so a key made only of spaces counts as absent and
                // leads to an insert.
                rowKey = ValueConverter.ToText(detailRow[StringTable.Get(1043500644)]).Trim();
                if (rowKey.Equals(string.Empty))
                {
                    rowKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043500679) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), rowKey);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500792), StringTable.Get(1043513386));
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500553)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500597)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
                else
                {
                    newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043500679) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                    rowKey = ValueConverter.ToText(detailRow[StringTable.Get(1043500644)]);
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500792), StringTable.Get(1043513386));
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500553)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500597)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), rowKey, string.Empty);
                    builder.EndBatch();
                }
            }
            // Kind with six slots per line. Each slot has its own stored-key column and its own
            // pair of value columns, and is written with its slot number 1 to 6. Each slot inserts
            // when its stored key is empty and updates otherwise, so six batches are queued per
            // line.
            if (kind.Equals(StringTable.Get(1043513370)))
            {
                existingKey1 = ValueConverter.ToText(detailRow[StringTable.Get(1043500644)]).Trim();
                existingKey2 = ValueConverter.ToText(detailRow[StringTable.Get(1043500582)]).Trim();
                existingKey3 = ValueConverter.ToText(detailRow[StringTable.Get(1043501012)]).Trim();
                existingKey4 = ValueConverter.ToText(detailRow[StringTable.Get(1043501002)]).Trim();
                existingKey5 = ValueConverter.ToText(detailRow[StringTable.Get(1043501048)]).Trim();
                existingKey6 = ValueConverter.ToText(detailRow[StringTable.Get(1043501038)]).Trim();
                slotType = StringTable.Get(1043513370);
                // The six keys differ only by a slot-specific fragment before the item code; the
                // code and item complete each one.
                newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + slotType + StringTable.Get(1043500956) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                newKey2 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + slotType + StringTable.Get(1043500938) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                newKey3 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + slotType + StringTable.Get(1043500976) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                newKey4 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + slotType + StringTable.Get(1043500990) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                newKey5 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + slotType + StringTable.Get(1043500964) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                newKey6 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + slotType + StringTable.Get(1043500882) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
                if (existingKey1.Equals(string.Empty))
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 1);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500553)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500597)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
                else
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 1);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500553)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500597)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey1, string.Empty);
                    builder.EndBatch();
                }
                if (existingKey2.Equals(string.Empty))
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey2);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 2);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500888)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500868)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
                else
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey2);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 2);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500888)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500868)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey2, string.Empty);
                    builder.EndBatch();
                }
                if (existingKey3.Equals(string.Empty))
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey3);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 3);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500917)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500897)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
                else
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey3);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 3);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500917)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500897)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey3, string.Empty);
                    builder.EndBatch();
                }
                if (existingKey4.Equals(string.Empty))
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey4);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 4);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500818)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500830)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
                else
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey4);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 4);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500818)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500830)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey4, string.Empty);
                    builder.EndBatch();
                }
                if (existingKey5.Equals(string.Empty))
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey5);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 5);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500815)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500859)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
                else
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey5);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 5);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500815)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500859)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey5, string.Empty);
                    builder.EndBatch();
                }
                if (existingKey6.Equals(string.Empty))
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey6);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 6);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500836)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043499216)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
                else
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey6);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500779), 6);
                    builder.AddField(StringTable.Get(1043500792), slotType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500836)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043499216)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey6, string.Empty);
                    builder.EndBatch();
                }
            }
            // Only the four-amount kind continues past here; the other kinds move on to the next
            // detail row.
            if (!kind.Equals(StringTable.Get(1043513450)))
            {
                continue;
            }
            // Four amount slots, which reuse the value column pairs of the first four slots above.
            // A slot with no stored key inserts only when its amount is above 0. A slot with a
            // stored key is deleted when the amount is 0 or less and updated otherwise. Example:
            // amount 0 with no key queues nothing, 5 with no key inserts, and 0 with a key
            // deletes.
            existingKey1 = ValueConverter.ToText(detailRow[StringTable.Get(1043500644)]).Trim();
            existingKey2 = ValueConverter.ToText(detailRow[StringTable.Get(1043500582)]).Trim();
            existingKey3 = ValueConverter.ToText(detailRow[StringTable.Get(1043501012)]).Trim();
            existingKey4 = ValueConverter.ToText(detailRow[StringTable.Get(1043501002)]).Trim();
            amount1 = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043499201)]);
            amount2 = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043499251)]);
            amount3 = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043499261)]);
            amount4 = ValueConverter.ToDecimal(detailRow[StringTable.Get(1043499247)]);
            amountType = StringTable.Get(1043513450);
            // The amount, formatted with a fixed format string, is part of the key, so changing an
            // amount also changes the key written on update.
            newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + amountType + StringTable.Get(1043514111) + amount1.ToString(StringTable.Get(1043499161)) + StringTable.Get(1043514111) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
            newKey2 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + amountType + StringTable.Get(1043514111) + amount2.ToString(StringTable.Get(1043499161)) + StringTable.Get(1043514111) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
            newKey3 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + amountType + StringTable.Get(1043514111) + amount3.ToString(StringTable.Get(1043499161)) + StringTable.Get(1043514111) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
            newKey4 = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + amountType + StringTable.Get(1043514111) + amount4.ToString(StringTable.Get(1043499161)) + StringTable.Get(1043514111) + ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]);
            if (existingKey1.Equals(string.Empty))
            {
                if (amount1 > decimal.Zero)
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500695), amount1);
                    builder.AddField(StringTable.Get(1043500792), amountType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500553)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500597)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
            }
            else if (amount1 <= decimal.Zero)
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingKey1, string.Empty);
                builder.EndBatch();
            }
            else
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                builder.AddField(StringTable.Get(1043527328), newKey);
                builder.AddField(StringTable.Get(1043522239), code);
                builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500695), amount1);
                builder.AddField(StringTable.Get(1043500792), amountType);
                builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500553)]));
                builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500597)]));
                builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey1, string.Empty);
                builder.EndBatch();
            }
            if (existingKey2.Equals(string.Empty))
            {
                if (amount2 > decimal.Zero)
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey2);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500695), amount2);
                    builder.AddField(StringTable.Get(1043500792), amountType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500888)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500868)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
            }
            else if (amount2 <= decimal.Zero)
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingKey2, string.Empty);
                builder.EndBatch();
            }
            else
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                builder.AddField(StringTable.Get(1043527328), newKey2);
                builder.AddField(StringTable.Get(1043522239), code);
                builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500695), amount2);
                builder.AddField(StringTable.Get(1043500792), amountType);
                builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500888)]));
                builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500868)]));
                builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey2, string.Empty);
                builder.EndBatch();
            }
            if (existingKey3.Equals(string.Empty))
            {
                if (amount3 > decimal.Zero)
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey3);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500695), amount3);
                    builder.AddField(StringTable.Get(1043500792), amountType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500917)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500897)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
            }
            else if (amount3 <= decimal.Zero)
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingKey3, string.Empty);
                builder.EndBatch();
            }
            else
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                builder.AddField(StringTable.Get(1043527328), newKey3);
                builder.AddField(StringTable.Get(1043522239), code);
                builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500695), amount3);
                builder.AddField(StringTable.Get(1043500792), amountType);
                builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500917)]));
                builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500897)]));
                builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey3, string.Empty);
                builder.EndBatch();
            }
            if (existingKey4.Equals(string.Empty))
            {
                if (amount4 > decimal.Zero)
                {
                    builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043500745));
                    builder.AddField(StringTable.Get(1043527328), newKey4);
                    builder.AddField(StringTable.Get(1043522239), code);
                    builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                    builder.AddField(StringTable.Get(1043500695), amount4);
                    builder.AddField(StringTable.Get(1043500792), amountType);
                    builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500818)]));
                    builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500830)]));
                    builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                    builder.EndBatch();
                }
            }
            else if (amount4 <= decimal.Zero)
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingKey4, string.Empty);
                builder.EndBatch();
            }
            else
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                builder.AddField(StringTable.Get(1043527328), newKey4);
                builder.AddField(StringTable.Get(1043522239), code);
                builder.AddField(StringTable.Get(1043522171), ValueConverter.ToText(detailRow[StringTable.Get(1043522171)]));
                builder.AddField(StringTable.Get(1043500695), amount4);
                builder.AddField(StringTable.Get(1043500792), amountType);
                builder.AddField(StringTable.Get(1043500570), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500818)]));
                builder.AddField(StringTable.Get(1043497618), ValueConverter.ToDecimal(detailRow[StringTable.Get(1043500830)]));
                builder.AddField(StringTable.Get(1043527911), DateTime.Now);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey4, string.Empty);
                builder.EndBatch();
            }
        }
        // Re-keying runs after all line batches and before the removals. Both helpers queue
        // nothing when code equals originalCode, and the fixed kind passed here selects the first
        // statement of RekeyDetails.
        this.RekeyDetails(ref builder, StringTable.Get(1043515667), code, originalCode);
        this.RekeyHeaders(ref builder, code, originalCode);
        // Each removed row may name one header key and up to four detail keys, and each non-blank
        // key queues its own delete. A row with only a header key removes just that header.
        foreach (DataRow removedRow in removedTable.Rows)
        {
            string removedHeaderKey = string.Empty;
            string removedKey1 = string.Empty;
            string removedKey2 = string.Empty;
            string removedKey3 = string.Empty;
            string removedKey4 = string.Empty;
            // Keys are read from fixed columns of the removed row; keys that are blank after
            // trimming are skipped below.
            removedHeaderKey = ValueConverter.ToText(removedRow[StringTable.Get(1043500203)]);
            removedKey1 = ValueConverter.ToText(removedRow[StringTable.Get(1043500644)]);
            removedKey2 = ValueConverter.ToText(removedRow[StringTable.Get(1043500582)]);
            removedKey3 = ValueConverter.ToText(removedRow[StringTable.Get(1043501012)]);
            removedKey4 = ValueConverter.ToText(removedRow[StringTable.Get(1043501002)]);

            if (!removedHeaderKey.Trim().Equals(string.Empty))
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500101));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), removedHeaderKey, string.Empty);
                builder.EndBatch();
            }
            if (!removedKey1.Trim().Equals(string.Empty))
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), removedKey1, string.Empty);
                builder.EndBatch();
            }
            if (!removedKey2.Trim().Equals(string.Empty))
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), removedKey2, string.Empty);
                builder.EndBatch();
            }
            if (!removedKey3.Trim().Equals(string.Empty))
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), removedKey3, string.Empty);
                builder.EndBatch();
            }
            if (!removedKey4.Trim().Equals(string.Empty))
            {
                builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043500745));
                builder.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), removedKey4, string.Empty);
                builder.EndBatch();
            }
        }
        return 0;
    }

    /// <summary>
    /// Re-keys the detail rows of a renamed record. It reads the rows stored under originalCode
    /// with a statement chosen by kind, then queues an update per row. Each new key is built from
    /// the new code, the item code and, by detail type, the quantity or the formatted price.
    /// Returns -1 on lookup failure and 0 otherwise, including when the codes match and nothing is
    /// done.
    /// </summary>
    private int RekeyDetails(ref CommandBuilder builder, string kind, string code, string originalCode)
    {
        string newKey;
        string sql = string.Empty;
        int result;
        string existingKey = string.Empty;
        newKey = string.Empty;
        result = -1;
        if (!code.Equals(originalCode))
        {
            // kind is trimmed before the comparison; any other value uses the alternative
            // statement.
            if (kind.Trim().Equals(StringTable.Get(1043515667)))
            {
                sql = StringTable.Get(1043500409);
            }
            else
            {
                sql = StringTable.Get(1043499141);
            }
            Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection)
            {
                SQLCommand = sql
            };
            query.AddParameter(StringTable.Get(1043503529), originalCode);
            // kind is bound as a second parameter for both statements.
            query.AddParameter(StringTable.Get(1043499058), kind);
            DataTable details = null;
            if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043500745), ref details, true) > 0)
            {
                return result;
            }
            // An empty result queues nothing, and 0 is returned.
            foreach (DataRow detail in details.Rows)
            {
                existingKey = ValueConverter.ToText(detail[StringTable.Get(1043527328)]);
                string detailType = ValueConverter.ToText(detail[StringTable.Get(1043500792)]);
                string itemCode = ValueConverter.ToText(detail[StringTable.Get(1043522171)]);
                decimal quantity = ValueConverter.ToDecimal(detail[StringTable.Get(1043500779)]);
                decimal price = ValueConverter.ToDecimal(detail[StringTable.Get(1043500695)]);
                if (detailType.Equals(StringTable.Get(1043513386)))
                {
                    newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043500679) + itemCode;
                }
                else if (detailType.Equals(StringTable.Get(1043513370)))
                {
                    newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043500685) + quantity.ToString() + StringTable.Get(1043514111) + itemCode;
                }
                else if (detailType.Equals(StringTable.Get(1043513450)))
                {
                    // The price is formatted with the same format string used for the amount keys
                    // in WriteDetailRows.
                    newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043500731) + price.ToString(StringTable.Get(1043499161)) + StringTable.Get(1043514111) + itemCode;
                }
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500745));
                builder.AddField(StringTable.Get(1043527328), newKey);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), existingKey, string.Empty);
                builder.EndBatch();
            }
        }
        result = 0;
        return result;
    }

    /// <summary>
    /// Gives every header row stored under originalCode a new key made of SystemUserName, the code,
    /// the current ticks and a running counter, joined by the fixed separator. Does nothing when
    /// the codes match; returns -1 on lookup failure and 0 otherwise.
    /// </summary>
    private int RekeyHeaders(ref CommandBuilder builder, string code, string originalCode)
    {
        int result;
        int counter;
        Pelvonor.Database.XData query;
        DataTable headers = null;
        string sql = string.Empty;
        result = -1;
        counter = 0;
        if (!code.Equals(originalCode))
        {
            // The lookup binds only originalCode.
            sql = StringTable.Get(1043499041);
            query = new Pelvonor.Database.XData(DatabaseContext.Connection)
            {
                SQLCommand = sql
            };
            query.AddParameter(StringTable.Get(1043500361), originalCode);
            headers = null;
            if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043500101), ref headers, true) > 0)
            {
                return result;
            }
            counter = 0;
            foreach (DataRow header in headers.Rows)
            {
                counter++;
                // Ticks are read for each row and the counter starts at 1. For ticks 100 and two
                // rows, the keys end 100 + sep + 1 and 100 + sep + 2 even if the clock has not
                // moved.
                string newKey = AppConfig.SystemUserName + StringTable.Get(1043514111) + code + StringTable.Get(1043514111) + System.DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + counter.ToString();
                builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043500101));
                builder.AddField(StringTable.Get(1043527328), newKey);
                builder.AddCondition(StringTable.Get(1043527328), StringTable.Get(1043515119), ValueConverter.ToText(header[StringTable.Get(1043527328)]), string.Empty);
                builder.EndBatch();
            }
        }
        result = 0;
        return result;
    }

    /// <summary>
    /// Chooses the child statement from kind: the single-header kind and one detail kind share a
    /// statement, and the other two kinds have their own. An unmatched kind leaves the SQL text
    /// empty. The execute status is not checked, and the table is returned as the call left it,
    /// possibly null.
    /// </summary>
    private DataTable LoadChildTable(string kind, string code)
    {
        DataTable table;
        string sql = string.Empty;
        if (kind.Equals(StringTable.Get(1043497655)) || kind.Equals(StringTable.Get(1043513386)))
        {
            sql = StringTable.Get(1043499422);
        }
        else if (kind.Equals(StringTable.Get(1043513370)))
        {
            sql = StringTable.Get(1043499563);
        }
        else if (kind.Equals(StringTable.Get(1043513450)))
        {
            sql = StringTable.Get(1043510535);
        }
        Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection)
        {
            SQLCommand = sql
        };
        query.AddParameter(StringTable.Get(1043500361), code);
        table = null;
        query.ExecuteSQLQueryToDataTable(StringTable.Get(1043500101), ref table, true);
        return table;
    }

    /// <summary>
    /// Deletes each code listed in the request from the main table, with one CommandBuilder and one
    /// Execute per code, so one failure does not stop the others. Each successful delete writes a
    /// Delete audit entry. Each failure adds a row with the code, a state of 1 and the error to a
    /// table, which is the only table returned.
    /// </summary>
    public string ImportCodes(string request)
    {
        string code;
        DataTable failedTable;
        DataRow failedRow;
        string json = string.Empty;
        DataSet resultSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
        DataTable codeTable = requestSet.Tables[StringTable.Get(1043527194)];
        // The failure table starts empty, so a reply with no rows in it means every delete
        // succeeded.
        failedTable = new DataTable(StringTable.Get(1043527177));
        failedTable.Columns.Add(StringTable.Get(1043522239));
        failedTable.Columns.Add(StringTable.Get(1043527249));
        failedTable.Columns.Add(StringTable.Get(1043527210));
        foreach (DataRow codeRow in codeTable.Rows)
        {
            code = ValueConverter.ToText(codeRow[StringTable.Get(1043527229)]);
            // The linked code is looked up before the delete, while the record still exists.
            string linkedCode = this.FindLinkedCode(code);
            string description = ValueConverter.ToText(codeRow[StringTable.Get(1043527082)]);
            CommandBuilder builder = new CommandBuilder();
            builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043498967));
            builder.AddCondition(StringTable.Get(1043522239), StringTable.Get(1043515119), code, string.Empty);
            builder.EndBatch();

            string executeError = string.Empty;
            // An Execute status of 0 is success for this code alone.
            if (builder.Execute(out executeError) == 0)
            {
                this.ReleaseLinkedCode(linkedCode);
                AuditLogger auditLogger = new AuditLogger();
                auditLogger.WriteActionEntry(AuditLogger.ActionKind.Record, code, StringTable.Get(1043509650), AuditLogger.SortOrder.Delete, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, System.DateTime.Now);
            }
            else
            {
                failedRow = failedTable.NewRow();
                failedRow[StringTable.Get(1043522239)] = code;
                failedRow[StringTable.Get(1043527249)] = 1;
                failedRow[StringTable.Get(1043527210)] = executeError;
                failedTable.Rows.Add(failedRow);
            }
        }
        // Only the failure table is returned; codes that were deleted are not listed.
        resultSet.Tables.Add(failedTable);
        json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return ((StringTable.Get(1043516894) + encrypted));
    }

    /// <summary>
    /// Returns the linked value from the last row of a lookup for the code. A non-zero execute
    /// status or no rows gives an empty string.
    /// </summary>
    private string FindLinkedCode(string code)
    {
        string linkedCode = string.Empty;
        string value = string.Empty;
        string sql = StringTable.Get(1043509633);
        Pelvonor.Database.XData query = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable table = null;
        query.SQLCommand = sql;
        query.AddParameter(StringTable.Get(1043498539), code);
        // Here any non-zero status counts as failure, not only values above zero.
        if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043498967), ref table, true) != 0)
        {
            return linkedCode;
        }
        // When several rows match, the last row's value wins.
        foreach (DataRow row in table.Rows)
        {
            value = ValueConverter.ToText(row[StringTable.Get(1043509622)]);
        }
        linkedCode = value;
        return linkedCode;
    }

    private void ReleaseLinkedCode(string linkedCode)
    {
    }

    /// <summary>
    /// Loads three reference tables with parameterless statements, reusing one XData by swapping
    /// its SQLCommand. The tables appear in the response in query order. Any failure returns the
    /// fixed failure string and drops the tables already loaded.
    /// </summary>
    public string LoadLookupTables()
    {
        string sql = string.Empty;
        Pelvonor.Database.XData query;
        DataTable table;
        DataSet resultSet;
        string json = string.Empty;
        resultSet = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        sql = StringTable.Get(1043509604);
        table = null;
        query = new Pelvonor.Database.XData(DatabaseContext.Connection);
        query.SQLCommand = sql;
        if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043509513), ref table, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        // Each table is added right after its own query succeeds.
        resultSet.Tables.Add(table);
        table = null;
        sql = StringTable.Get(1043509565);
        query.SQLCommand = sql;
        if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043501673), ref table, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        resultSet.Tables.Add(table);
        table = null;
        sql = StringTable.Get(1043510000);
        query.SQLCommand = sql;
        if (query.ExecuteSQLQueryToDataTable(StringTable.Get(1043509909), ref table, true) > 0)
        {
            return StringTable.Get(1043516722);
        }
        resultSet.Tables.Add(table);

        json = JsonConvert.SerializeObject(resultSet, Formatting.Indented);
        string encrypted = invoker.EncryptText(json, true);
        return ((StringTable.Get(1043516894) + encrypted));
    }

    /// <summary>
    /// Doubles each apostrophe so the value can sit inside a quoted SQL literal; null gives an
    /// empty string. Example: it's becomes it''s.
    /// </summary>
    private static string EscapeLiteral(string value)
    {
        return value == null ? string.Empty : value.Replace("'", "''");
    }

    /// <summary>
    /// Removes every character except ASCII letters, digits, underscore, dot and double quote; null
    /// gives an empty string. Example: Name DESC becomes NameDESC, so any separator between a field
    /// and its direction comes from the fixed fragments placed around them.
    /// </summary>
    private static string SanitizeIdentifier(string value)
    {
        return value == null ? string.Empty : Regex.Replace(value, "[^A-Za-z0-9_.\"]", string.Empty);
    }
}
