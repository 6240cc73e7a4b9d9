/*
 * Serves one page of rows from a joined inquiry query, taking an encrypted JSON request and
 * returning an encrypted JSON reply. Each public method decrypts the request and reads its
 * customer key, start date, name filter and page pointer. It then runs a count query and a paged
 * query that share the same base text plus the name clause from BuildFilter. The names and page
 * pointer live in instance fields, so BuildFilter sees them only after a request has been read,
 * and calls on one instance share them. The reply holds a summary table followed by the page rows;
 * a database error returns an error string instead.
 */
using System;
using System.Xml;
using System.Data.Common;
using System.Data;
using Pelvonor.Database;
using Newtonsoft.Json;

sealed class ReportPager
{
    /// <summary>
    /// Holds the page count computed by the most recent load.
    /// </summary>
    private long totalPages = 0;
    /// <summary>
    /// Zero-based page number from the request; it is reset to 0 when it points past the last page
    /// and is multiplied by the page size to give the OFFSET.
    /// </summary>
    private int pageIndex = 0;
    /// <summary>
    /// Name values from the request; BuildFilter decides from them whether to filter, and both
    /// queries bind them as parameters.
    /// </summary>
    private String firstName = String.Empty;
    private String lastName = String.Empty;
    

    public ReportPager()
    {
        
    }
    #region Info
    /// <summary>
    /// Returns either the success prefix followed by the encrypted reply JSON, or the default key
    /// joined with the database error text.
    /// </summary>
    public string LoadPage(string as1)
    {
        string sql = String.Empty;
        string sqlcount = String.Empty;
        string filter = String.Empty;
        string json = String.Empty;
        long totalRows = 0;
        long pages = 0;
        decimal lscanTotal = 0;
        decimal ccTotal = 0;
        DataTable dt;
        DataRow dr;
        DataSet result = new DataSet("DmInfo");
        AccessChecker accessChecker = new AccessChecker();
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        // The decrypted text must be DataSet JSON containing a DmInfo table; if that table is
        // absent, dttable is null and the loop below throws.
        DataTable dttable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(as1, true)).Tables["DmInfo"];

        string CustomerKey = String.Empty;
        // The start date stays at the current time if the request table has no rows.
        DateTime dtFrom = DateTime.Now;
        // With several rows the last row's values win, since each pass overwrites them; with none,
        // the key stays empty while the names and page pointer keep whatever the previous call
        // left in the fields.
        foreach (DataRow dr1 in dttable.Rows)
        {
            CustomerKey = ValueConverter.ToText(dr1["CustomerKey"]);
            dtFrom = ValueConverter.ToDateTime(dr1["LastRequestDate"]);
            firstName = ValueConverter.ToText(dr1["INT_InfoFn"]);
            lastName = ValueConverter.ToText(dr1["INT_InfoLn"]);                
            pageIndex = ValueConverter.ToInt(dr1["DataTruncPagePointer"]);
        }

        {
            // Both sides of the account join are forced to the same collation, so the account
            // numbers compare under one rule.
            string joinCondition = " COLLATE utf8_general_ci = CS_Account_Mapping.AccountNo COLLATE utf8_general_ci ";
            sql = "select AccCode, TranDate, CS_DspBIRD.AccountNo, CS_DspBIRD.CitNo, CS_DspBIRD.CitNoEnd,  INT_InfoFn, INT_InfoLn, INT_InfoCompany, Profile, CS_DspBIRD.Comments, CS_Account_Mapping.BranchCode from CS_DspBIRD  LEFT JOIN CS_Account_Mapping ON CS_DspBIRD.AccountNo" + joinCondition + "left join NX_Status on StatNo = StatusNo where TranDate >= ?TranDate ";
            // The count query shares its FROM and WHERE with the page query, so its totals
            // describe exactly the rows being paged; the sums fall back to 0 when no rows match.
            sqlcount = "select count(*) as TOT, coalesce(sum(HaveLscans), 0) as LSCAN, coalesce(sum(HaveCC), 0) as CC from CS_DspBIRD LEFT JOIN CS_Account_Mapping ON CS_DspBIRD.AccountNo" + joinCondition + "left join NX_Status on StatNo = StatusNo where TranDate >= ?TranDate ";
            // The same clause is appended to both queries so that the count and the page cover the
            // same rows.
            filter = BuildFilter();
            sql = sql + filter;
            sqlcount = sqlcount + filter;

            Pelvonor.Database.XData Xdqry = new Pelvonor.Database.XData(DatabaseContext.Connection);

            String strErrTxt;
            dt = null;
            Xdqry.SQLCommand = sqlcount;

            Xdqry.AddParameter("?TranDate", dtFrom);
            // Both name parameters are bound even when the filter is empty and does not reference
            // them.
            Xdqry.AddParameter("?INT_InfoFn", firstName);
            Xdqry.AddParameter("?INT_InfoLn", lastName);

            // A positive return means failure, with the message in strErrTxt; the error goes back
            // to the caller instead of a reply.
            if (Xdqry.ExecuteSQLQueryToDataTableErrTxt("DspBIRD_INQ", ref dt, out strErrTxt, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, strErrTxt);

            }

            if (dt.Rows.Count > 0)
            {
                totalRows = Convert.ToInt64(dt.Rows[0]["TOT"]);
                lscanTotal = Convert.ToDecimal(dt.Rows[0]["LSCAN"]);
                ccTotal = Convert.ToDecimal(dt.Rows[0]["CC"]);
            }

            // Ceiling division: 45 rows with a page size of 20 gives 2 plus 1, so 3 pages; 40 rows
            // gives exactly 2; 0 rows gives 0.
            if (totalRows % AppConfig.PageSize == 0)
            {
                pages = totalRows / AppConfig.PageSize;                    
            }
            else
            {
                pages = (totalRows / AppConfig.PageSize) + 1;
                
            }


            totalPages = pages;

            // Valid pointers run from 0 to pages minus 1, so pointer 3 with 3 pages resets to 0;
            // with 0 pages any pointer resets to 0.
            if (pageIndex + 1 > pages)
            {
                pageIndex = 0;
            }

            // The summary table reuses the DmInfo name and echoes the corrected page pointer and
            // page count, so the caller can send the pointer back on its next request.
            dt = new DataTable("DmInfo");
            dt.Columns.Add("CustomerKey");
            dt.Columns.Add("TOTAL_ROWS", typeof(long));
            dt.Columns.Add("DataTruncPagePointer", typeof(int));
            dt.Columns.Add("DataTruncCount", typeof(long));
            dt.Columns.Add("LSCAN", typeof(decimal));
            dt.Columns.Add("CC", typeof(decimal));

            dr = dt.NewRow();
            dr["CustomerKey"] = CustomerKey;
            dr["TOTAL_ROWS"] = totalRows;
            dr["DataTruncPagePointer"] = pageIndex;
            dr["DataTruncCount"] = pages;
            dr["LSCAN"] = lscanTotal;
            dr["CC"] = ccTotal;

            dt.Rows.Add(dr);

            result.Tables.Add(dt);
            sql = sql + " order by height DESC";

            // With a page size of 20 and pointer 2, this appends limit 20 OFFSET 40.
            sql = sql + " limit " + AppConfig.PageSize.ToString() + " OFFSET " + (pageIndex * AppConfig.PageSize).ToString() + ";";


            // A fresh query object keeps the count query's parameters from carrying over, so the
            // same three values are bound again here.
            Pelvonor.Database.XData xd = new Pelvonor.Database.XData(DatabaseContext.Connection);
            dt = null;

            xd.SQLCommand = sql;
            xd.AddParameter("?TranDate", dtFrom);
            xd.AddParameter("?INT_InfoFn", firstName);
            xd.AddParameter("?INT_InfoLn", lastName);
            if (xd.ExecuteSQLQueryToDataTableErrTxt("DspBIRD_INQ", ref dt, out strErrTxt, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, strErrTxt);
            }
            else
            {
                result.Tables.Add(dt);


                // The reply JSON holds the summary table first and the page rows second.
                json = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);

                string asj = invoker.EncryptText(json, true);

                return TextConstants.SuccessPrefix + asj;
            }
        }
    }
    #endregion

    #region Mobile Info
    /// <summary>
    /// Runs the same steps as LoadPage against the mobile table, with identical request, reply and
    /// error formats.
    /// </summary>
    public string LoadPageAlternate(string as1)
    {
        string sql = String.Empty;
        string sqlcount = String.Empty;
        string filter = String.Empty;
        string json = String.Empty;
        long totalRows = 0;
        long pages = 0;
        decimal lscanTotal = 0;
        decimal ccTotal = 0;
        DataTable dt;
        DataRow dr;
        DataSet result = new DataSet("DmInfo");
        AccessChecker accessChecker = new AccessChecker();
        RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);

        DataTable dttable = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(as1, true)).Tables["DmInfo"];

        string CustomerKey = String.Empty;
        DateTime dtFrom = DateTime.Now;
        foreach (DataRow dr1 in dttable.Rows)
        {
            CustomerKey = ValueConverter.ToText(dr1["CustomerKey"]);
            dtFrom = ValueConverter.ToDateTime(dr1["LastRequestDate"]);
            firstName = ValueConverter.ToText(dr1["INT_InfoFn"]);
            lastName = ValueConverter.ToText(dr1["INT_InfoLn"]);                
            pageIndex = ValueConverter.ToInt(dr1["DataTruncPagePointer"]);
        }

        {
            string joinCondition = " COLLATE utf8_general_ci = CS_Account_Mapping.AccountNo COLLATE utf8_general_ci ";
            sql = "select AccCode, TranDate, CS_DspBirdMobile.AccountNO, CS_DspBirdMobile.CitNo, CS_DspBirdMobile.CitNoEnd,  INT_InfoFn, INT_InfoLn, INT_InfoCompany, Profile, CS_DspBIRDMobile.Comments, CS_Account_Mapping.BranchCode from CS_DspBIRDMobile LEFT JOIN CS_Account_Mapping ON CS_DspBirdMobile.AccountNo" + joinCondition + "left join NX_Status on StatNo = StatusNo where TranDate >= ?TranDate ";
            sqlcount = "select count(*) as TOT, coalesce(sum(HaveLscans), 0) as LSCAN, coalesce(sum(HaveCC), 0) as CC from CS_DspBIRDMobile LEFT JOIN CS_Account_Mapping ON CS_DspBirdMobile.AccountNo" + joinCondition + "left join NX_Status on StatNo = StatusNo where TranDate >= ?TranDate ";

            filter = BuildFilter();
            sql = sql + filter;
            sqlcount = sqlcount + filter;

            Pelvonor.Database.XData Xdqry = new Pelvonor.Database.XData(DatabaseContext.Connection);

            String strErrTxt;
            dt = null;
            Xdqry.SQLCommand = sqlcount;

            Xdqry.AddParameter("?TranDate", dtFrom);
            Xdqry.AddParameter("?INT_InfoFn", firstName);
            Xdqry.AddParameter("?INT_InfoLn", lastName);

            // A positive return means failure; the same error string format as in LoadPage goes
            // back to the caller.
            if (Xdqry.ExecuteSQLQueryToDataTableErrTxt("DspBIRD_INQ", ref dt, out strErrTxt, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, strErrTxt);

            }

            if (dt.Rows.Count > 0)
            {
                totalRows = Convert.ToInt64(dt.Rows[0]["TOT"]);
                lscanTotal = Convert.ToDecimal(dt.Rows[0]["LSCAN"]);
                ccTotal = Convert.ToDecimal(dt.Rows[0]["CC"]);
            }

            // Same ceiling division as in LoadPage: 45 rows at 20 per page gives 3 pages.
            if (totalRows % AppConfig.PageSize == 0)
            {
                pages = totalRows / AppConfig.PageSize;
            }
            else
            {
                pages = (totalRows / AppConfig.PageSize) + 1;

            }


            totalPages = pages;

            // A pointer at or past the page count falls back to the first page.
            if (pageIndex + 1 > pages)
            {
                pageIndex = 0;
            }

            dt = new DataTable("DmInfo");
            dt.Columns.Add("CustomerKey");
            dt.Columns.Add("TOTAL_ROWS", typeof(long));
            dt.Columns.Add("DataTruncPagePointer", typeof(int));
            dt.Columns.Add("DataTruncCount", typeof(long));
            dt.Columns.Add("LSCAN", typeof(decimal));
            dt.Columns.Add("CC", typeof(decimal));

            dr = dt.NewRow();
            dr["CustomerKey"] = CustomerKey;
            dr["TOTAL_ROWS"] = totalRows;
            dr["DataTruncPagePointer"] = pageIndex;
            dr["DataTruncCount"] = pages;
            dr["LSCAN"] = lscanTotal;
            dr["CC"] = ccTotal;

            dt.Rows.Add(dr);

            result.Tables.Add(dt);
            sql = sql + " order by height DESC";

            // The offset is the corrected pointer times the page size, so pointer 0 always starts
            // at the first row.
            sql = sql + " limit " + AppConfig.PageSize.ToString() + " OFFSET " + (pageIndex * AppConfig.PageSize).ToString() + ";";


            Pelvonor.Database.XData xd = new Pelvonor.Database.XData(DatabaseContext.Connection);
            dt = null;

            xd.SQLCommand = sql;
            xd.AddParameter("?TranDate", dtFrom);
            xd.AddParameter("?INT_InfoFn", firstName);
            xd.AddParameter("?INT_InfoLn", lastName);
            if (xd.ExecuteSQLQueryToDataTableErrTxt("DspBIRD_INQ", ref dt, out strErrTxt, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, strErrTxt);
            }
            else
            {
                // The page rows follow the summary table in the reply.
                result.Tables.Add(dt);


                json = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);

                string asj = invoker.EncryptText(json, true);

                return TextConstants.SuccessPrefix + asj;
            }
        }
    }
    #endregion

    /// <summary>
    /// Adds the name clause only when both names are non-blank after trimming; if either one is
    /// blank, no name filtering applies. The values are used as LIKE patterns, so any wildcards
    /// they contain take effect.
    /// </summary>
    private string BuildFilter()
    {           
        string str = string.Empty;
        {
            if (!firstName.Trim().Equals(string.Empty) && !lastName.Trim().Equals(string.Empty))
            {
                str += " and INT_InfoFN like ?INT_InfoFn and INT_InfoLN like ?INT_InfoLn";
            }
        }
        return str;
    }

    
}
