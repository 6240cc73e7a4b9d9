/*
 * Answers an encrypted paging request with one page of rows. It decrypts the request into a
 * `DataSet` and reads search text, page index, a date and two filters from its request table. It
 * runs a count query to work out the number of pages and moves an out-of-range page index back to
 * 0. It then runs the page query with a row limit and offset and returns an info table plus the
 * rows as indented JSON, encrypted and prefixed. `QueryPage` and `QueryPageSized` follow the same
 * steps with the same parameters and differ only in their starting SQL. Both write the instance
 * fields, so one instance holds the state of its latest call.
 */
using System;
using System.Data;
using System.Xml;
using Pelvonor.Database;
using Newtonsoft.Json;
using System.Web;

internal sealed class PagedQuery
{
    /// <summary>
    /// Set to the page total computed by the latest successful count query.
    /// </summary>
    private long pageCount;
    /// <summary>
    /// Zero-based page requested. It is overwritten from the request row and reset to 0 when it
    /// points past the last page.
    /// </summary>
    private int pageIndex;

    public PagedQuery() { }

    public string QueryPage(string request)
    {
        string sql;
        DataTable infoTable;
        long total;
        long pages;
        string secondFilter;
        DataRow infoRow;
        string countSql;
        DataTable table;
        DataSet dataSet;
        string firstFilter;
        string search;
        DateTime date;
        string json;
        string condition;
        RemoteInvoker invoker;
        string errorText = string.Empty;
        sql = string.Empty;
        countSql = string.Empty;
        json = string.Empty;
        total = 0;
        pages = 0;
        dataSet = new DataSet(StringTable.att(1043516645));
        invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request is decrypted by `RemoteInvoker`, parsed by Json.NET into a `DataSet`, and
        // one table is picked by name. A missing table name gives null from the indexer.
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        search = string.Empty;
        secondFilter = string.Empty;
        firstFilter = string.Empty;
        date = DateTime.Now;

        // Only the last request row's values survive the loop. With no rows, the empty strings and
        // `DateTime.Now` set above stay, and `pageIndex` keeps whatever the field already held.
        foreach (DataRow requestRow in requestTable.Rows)
        {
            search = ValueConverter.ToText(requestRow[StringTable.att(1043517217)]);
            pageIndex = ValueConverter.ToInt(requestRow[StringTable.att(1043515603)]);
            date = ValueConverter.ToDateTime(requestRow[StringTable.att(1043509897)]);
            secondFilter = ValueConverter.ToText(requestRow[StringTable.att(1043521896)]);
            firstFilter = ValueConverter.ToText(requestRow[StringTable.att(1043509949)]);
        }

        condition = string.Empty;
        sql = StringTable.att(1043509929);
        countSql = StringTable.att(1043512559);
        // The same condition text is appended to both the count query and the page query, so the
        // total and the returned rows share one filter. Both queries must keep the same
        // placeholders.
        condition = StringTable.att(1043512817);
        condition = condition + StringTable.att(1043512610);
        sql = sql + condition;
        countSql = countSql + condition;
        table = null;
        XData countData = new XData(DatabaseContext.Connection);
        countData.SQLCommand = countSql;
        // The search text is wrapped on both sides by the same string and bound under five
        // parameter names, one for each placeholder that uses it. The nine parameters bound here
        // are bound again in the same order for the page query.
        countData.AddParameter(StringTable.att(1043503529), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043503449), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043503438), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043512908), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043512929), firstFilter);
        countData.AddParameter(StringTable.att(1043512848), secondFilter);
        countData.AddParameter(StringTable.att(1043512861), date);
        countData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);

        // A non-zero return from the execute call means failure. The error text is appended to a
        // prefix and returned without encryption.
        if (countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref table, out errorText, true) > 0)
        {
            return StringTable.att(1043516449) + errorText;
        }
        else
        {
            if (table.Rows.Count > 0)
            {
                // The total is read from the first row only. No rows leave it at 0, which gives 0
                // pages.
                total = Convert.ToInt64(table.Rows[0][StringTable.att(1043516129)]);
            }

            // Ceiling division: with `PageSize` 20, a total of 45 gives 45 % 20 = 5, so pages = 2
            // + 1 = 3; a total of 40 gives 2; a total of 0 gives 0.
            if ((total % AppConfig.PageSize) == 0)
            {
                pages = (total / AppConfig.PageSize);
            }
            else
            {
                pages = (total / AppConfig.PageSize) + 1;
            }

            pageCount = pages;

            // A page index past the last page falls back to the first page. For example, with 3
            // pages, index 3 gives 4 > 3 and becomes 0. With 0 pages, every index becomes 0.
            if ((pageIndex + 1) > pages)
            {
                pageIndex = 0;
            }
        }

        // The info table uses the request table's name, and its page-index column uses the same
        // key the request row was read with. It carries the search text, total, clamped page index
        // and page count.
        infoTable = new DataTable(StringTable.att(1043516561));
        infoTable.Columns.Add(StringTable.att(1043516141));
        infoTable.Columns.Add(StringTable.att(1043516056), typeof(long));
        infoTable.Columns.Add(StringTable.att(1043515603), typeof(int));
        infoTable.Columns.Add(StringTable.att(1043516041), typeof(long));
        infoRow = infoTable.NewRow();
        infoRow[StringTable.att(1043516141)] = search;
        infoRow[StringTable.att(1043516056)] = total;
        infoRow[StringTable.att(1043515603)] = pageIndex;
        infoRow[StringTable.att(1043516041)] = pages;
        infoTable.Rows.Add(infoRow);
        dataSet.Tables.Add(infoTable);

        sql = sql + StringTable.att(1043503486);
        // The limit and offset are appended as literal text after another fixed fragment:
        // `PageSize` rows starting at `pageIndex * PageSize`. For example, index 2 with size 20
        // gives offset 40. This must come after the clamp so the offset stays within the counted
        // rows.
        sql = sql + StringTable.att(1043525962) + AppConfig.PageSize.ToString()
            + StringTable.att(1043516075) + (pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        // A fresh `XData` runs the page query, so all nine parameters are bound on it again.
        XData pageData = new XData(DatabaseContext.Connection);
        table = null;
        pageData.SQLCommand = sql;
        pageData.AddParameter(StringTable.att(1043503529), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043503449), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043503438), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043512908), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043512929), firstFilter);
        pageData.AddParameter(StringTable.att(1043512848), secondFilter);
        pageData.AddParameter(StringTable.att(1043512861), date);
        pageData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);

        // A page-query failure returns a fixed string with no error text, unlike a count-query
        // failure.
        if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref table, true) > 0)
        {
            return StringTable.att(1043516722);
        }

        // The rows table is added after the info table, and the JSON holds both in that order.
        dataSet.Tables.Add(table);
        json = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);

        // The JSON is encrypted by the same invoker, with the same flag used to decrypt the
        // request, then prefixed.
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }

    /// <summary>
    /// Same steps as `QueryPage`; only the count SQL, the page SQL and the condition text differ.
    /// </summary>
    public string QueryPageSized(string request)
    {
        string sql;
        DataTable infoTable;
        long total;
        long pages;
        string secondFilter;
        DataRow infoRow;
        string countSql;
        DataTable table;
        DataSet dataSet;
        string firstFilter;
        string search;
        DateTime date;
        string json;
        string condition;
        RemoteInvoker invoker;
        string errorText = string.Empty;
        sql = string.Empty;
        countSql = string.Empty;
        json = string.Empty;
        total = 0;
        pages = 0;
        dataSet = new DataSet(StringTable.att(1043516645));
        invoker = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
        search = string.Empty;
        secondFilter = string.Empty;
        firstFilter = string.Empty;
        date = DateTime.Now;

        foreach (DataRow requestRow in requestTable.Rows)
        {
            search = ValueConverter.ToText(requestRow[StringTable.att(1043517217)]);
            pageIndex = ValueConverter.ToInt(requestRow[StringTable.att(1043515603)]);
            date = ValueConverter.ToDateTime(requestRow[StringTable.att(1043509897)]);
            secondFilter = ValueConverter.ToText(requestRow[StringTable.att(1043521896)]);
            firstFilter = ValueConverter.ToText(requestRow[StringTable.att(1043509949)]);
        }

        condition = string.Empty;
        // `AppConfig.ThreadCount` is converted to text and spliced between two fixed SQL
        // fragments, not bound as a parameter.
        sql = StringTable.att(1043512870) + AppConfig.ThreadCount.ToString() + StringTable.att(1043511454);
        countSql = StringTable.att(1043511785);
        condition = StringTable.att(1043512037);
        condition = condition + StringTable.att(1043511835);
        sql = sql + condition;
        countSql = countSql + condition;
        table = null;

        // The parameter list matches `QueryPage`, so a change to the placeholders in either
        // method's SQL needs the same change in both methods.
        XData countData = new XData(DatabaseContext.Connection);
        countData.SQLCommand = countSql;
        countData.AddParameter(StringTable.att(1043503529), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043503449), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043503438), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043512908), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        countData.AddParameter(StringTable.att(1043512929), firstFilter);
        countData.AddParameter(StringTable.att(1043512848), secondFilter);
        countData.AddParameter(StringTable.att(1043512861), date);
        countData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);

        // Same failure rule as the count query in `QueryPage`: a non-zero result returns the
        // prefixed error text unencrypted.
        if (countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref table, out errorText, true) > 0)
        {
            return StringTable.att(1043516449) + errorText;
        }
        else
        {
            if (table.Rows.Count > 0)
            {
                total = Convert.ToInt64(table.Rows[0][StringTable.att(1043516129)]);
            }

            // Same ceiling division: a total of 41 with `PageSize` 20 gives 3 pages.
            if ((total % AppConfig.PageSize) == 0)
            {
                pages = (total / AppConfig.PageSize);
            }
            else
            {
                pages = (total / AppConfig.PageSize) + 1;
            }

            pageCount = pages;

            // Same clamp: an index past the last page becomes 0.
            if ((pageIndex + 1) > pages)
            {
                pageIndex = 0;
            }
        }

        infoTable = new DataTable(StringTable.att(1043516561));
        infoTable.Columns.Add(StringTable.att(1043516141));
        infoTable.Columns.Add(StringTable.att(1043516056), typeof(long));
        infoTable.Columns.Add(StringTable.att(1043515603), typeof(int));
        infoTable.Columns.Add(StringTable.att(1043516041), typeof(long));
        infoRow = infoTable.NewRow();
        infoRow[StringTable.att(1043516141)] = search;
        infoRow[StringTable.att(1043516056)] = total;
        infoRow[StringTable.att(1043515603)] = pageIndex;
        infoRow[StringTable.att(1043516041)] = pages;
        infoTable.Rows.Add(infoRow);
        dataSet.Tables.Add(infoTable);

        sql = sql + StringTable.att(1043503486);
        // The offset uses the clamped index, so it never starts past the counted rows.
        sql = sql + StringTable.att(1043525962) + AppConfig.PageSize.ToString()
            + StringTable.att(1043516075) + (pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
        XData pageData = new XData(DatabaseContext.Connection);
        table = null;
        pageData.SQLCommand = sql;
        pageData.AddParameter(StringTable.att(1043503529), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043503449), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043503438), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043512908), StringTable.att(1043515688) + search + StringTable.att(1043515688));
        pageData.AddParameter(StringTable.att(1043512929), firstFilter);
        pageData.AddParameter(StringTable.att(1043512848), secondFilter);
        pageData.AddParameter(StringTable.att(1043512861), date);
        pageData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);

        // A failure here returns the same fixed string as in `QueryPage`.
        if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref table, true) > 0)
        {
            return StringTable.att(1043516722);
        }

        dataSet.Tables.Add(table);
        json = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);

        // The response is encrypted and prefixed as in `QueryPage`.
        string encrypted = invoker.EncryptText(json, true);
        return StringTable.att(1043516894) + encrypted;
    }
}
