/*
 * Answers a ledger voucher client whose requests and replies are encrypted JSON datasets. Each
 * reader decrypts the request through RemoteInvoker and reads its parameters from the last row of
 * a control table. It then runs parameterised queries and returns a success marker followed by the
 * encrypted, indented JSON of a result DataSet, or an unencrypted error string. SaveLedgerEntry
 * and DeleteLedgerEntries instead queue every insert, update, delete and balance change for a
 * voucher on one CommandBuilder transaction, run it with a single Execute, and write an audit
 * entry only when that returns zero. The private helpers take that builder by ref so their batches
 * join the same transaction. Instance state carries over between calls: m_maxPageNo holds the
 * requested page for the paging methods, and m_tbAccntDtlsOriginal must be loaded, from the
 * request or by ResetDetailTables plus a distribution, before AdjustDetailAmount,
 * PostDetailChanges or PostDistributedDetails read it.
 */
using obvimex;
#region using

using System;
using System.Data;

using obvimex.Utils;

using Newtonsoft.Json;

using Pelvonor.Database;

#endregion

/// <summary>
///     Ledger account and voucher entry services.
/// </summary>
internal sealed class LedgerService
{
    #region Fields

    /// <summary>
    ///     The total page count of the last paged query.
    /// </summary>
    private long m_totalPages;

    /// <summary>
    ///     The m_max page no.
    /// </summary>
    private int m_maxPageNo;

    /// <summary>
    ///     The deleted account details.
    /// </summary>
    private DataTable m_tbAccntDtlDeleted;

    /// <summary>
    ///     The m_tb account details.
    /// </summary>
    private DataTable m_tbAccntDtlsOriginal;

    /// <summary>
    ///     The default balance type.
    /// </summary>
    private string m_strDefaultBalType = StringTable.Get(1043513900);

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// </summary>
    public LedgerService()
    {

    }

    #endregion

    #region Methods

    /// <summary>
    ///     Recreates the account detail tables.
    /// </summary>
    private void ResetDetailTables()
    {
        // Rebuilds both detail tables with the same table name and the same five columns: a text
        // key, a DateTime, a text column and two Decimal columns. The first column is the account
        // key that PostDetailChanges matches with IndexOfRow. The last Decimal column is the
        // amount that PostDetailChanges, PostDistributedDetails and AdjustDetailAmount read and
        // change. Any table these fields held before, including one taken from a SaveLedgerEntry
        // request, is dropped, and code still holding the old reference keeps working on the old
        // table.
        this.m_tbAccntDtlsOriginal = null;
        this.m_tbAccntDtlsOriginal = new DataTable(StringTable.Get(1043592764));
        this.m_tbAccntDtlsOriginal.Columns.Add(StringTable.Get(1043592748));
        this.m_tbAccntDtlsOriginal.Columns.Add(StringTable.Get(1043529518), typeof(DateTime));
        this.m_tbAccntDtlsOriginal.Columns.Add(StringTable.Get(1043513930));
        this.m_tbAccntDtlsOriginal.Columns.Add(StringTable.Get(1043583307), typeof(Decimal));
        this.m_tbAccntDtlsOriginal.Columns.Add(StringTable.Get(1043593181), typeof(Decimal));


        // The second table gets exactly the same schema, so rows of either table have the same
        // shape.
        this.m_tbAccntDtlDeleted = null;
        this.m_tbAccntDtlDeleted = new DataTable(StringTable.Get(1043592764));
        this.m_tbAccntDtlDeleted.Columns.Add(StringTable.Get(1043592748));
        this.m_tbAccntDtlDeleted.Columns.Add(StringTable.Get(1043529518), typeof(DateTime));
        this.m_tbAccntDtlDeleted.Columns.Add(StringTable.Get(1043513930));
        this.m_tbAccntDtlDeleted.Columns.Add(StringTable.Get(1043583307), typeof(Decimal));
        this.m_tbAccntDtlDeleted.Columns.Add(StringTable.Get(1043593181), typeof(Decimal));
    }

    /// <summary>
    /// Returns one page of ledger rows for an account, together with a control table that describes
    /// the paging. It counts the matching rows first, derives the page count, clamps the requested
    /// page, and then runs the data query with the page size and an offset written into its text.
    /// Both queries share the same filter text, so they receive the same five parameters in the
    /// same order. The reply dataset holds the control table first and the page table second.
    /// </summary>
    public string GetAccountLedgerPage(string json_string)
    {
        string errText = string.Empty;
        string strAccntCode = string.Empty;
        string strQry = string.Empty;
        string strCountQry = string.Empty;
        string return_value = string.Empty;

        long lNoOfRows = 0;
        long lMaxRows = 0;
        DataSet ds = new DataSet(StringTable.Get(1043516645));

        // The same RemoteInvoker decrypts the request here and encrypts the reply at the end.
        RemoteInvoker objLoDatabase = new RemoteInvoker(AppConfig.ServiceUrl);

        // Only the control table is read from the decrypted request; if the table is missing, the
        // indexer gives null and the foreach below throws.
        DataTable dtbl_ledger_data = JsonConvert.DeserializeObject<DataSet>(objLoDatabase.DecryptText(json_string, true)).Tables[StringTable.Get(1043516561)];
        string str_acct_number = string.Empty;
        // Each control row overwrites both values, so with several rows the last one wins. With no
        // rows the account stays empty and m_maxPageNo keeps whatever an earlier call on this
        // instance left in it.
        foreach (DataRow dr2 in dtbl_ledger_data.Rows)
        {
            str_acct_number = ValueConverter.ToText(dr2[StringTable.Get(1043517217)]);
            this.m_maxPageNo = ValueConverter.ToInt(dr2[StringTable.Get(1043515603)]);
        }

        strAccntCode = string.Empty;
        // The data query and the count query get the same three-part filter appended, which is why
        // the parameter lists below must stay identical for both.
        strQry = StringTable.Get(1043579964);
        strCountQry = StringTable.Get(1043580249);
        strAccntCode = StringTable.Get(1043580616);
        strAccntCode = strAccntCode + StringTable.Get(1043490595);
        strAccntCode = strAccntCode + StringTable.Get(1043593203);
        strQry += strAccntCode;
        strCountQry += strAccntCode;

        Pelvonor.Database.XData objXDS = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable dtblCounter = null;
        objXDS.SQLCommand = strCountQry;
        // The four filter parameters all receive the account number wrapped in the same
        // StringTable value on both sides; the fifth is the configured system user name.
        objXDS.AddParameter(StringTable.Get(1043529131), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS.AddParameter(StringTable.Get(1043479835), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS.AddParameter(StringTable.Get(1043580419), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);

        // A non-zero return means the count failed. The error goes back unencrypted, joined to
        // TextConstants.DefaultKey, and no page is built.
        if (objXDS.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref dtblCounter, out errText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errText);
        }

        // An empty count result leaves lNoOfRows at zero, which yields zero pages below.
        if (dtblCounter.Rows.Count > 0)
        {
            lNoOfRows = Convert.ToInt64(dtblCounter.Rows[0][StringTable.Get(1043516129)]);
        }

        // The page count is the ceiling of rows over page size: 40 rows at 20 per page give 2
        // pages, and 45 rows give 2 + 1 = 3. AppConfig.PageSize must be non-zero, because the
        // modulo throws DivideByZeroException otherwise.
        if (lNoOfRows % AppConfig.PageSize == 0)
        {
            lMaxRows = lNoOfRows / AppConfig.PageSize;
        }
        else
        {
            lMaxRows = lNoOfRows / AppConfig.PageSize + 1;
        }

        // m_totalPages keeps the page count on the instance after the reply has been built.
        this.m_totalPages = lMaxRows;
        // m_maxPageNo is a zero-based page index, so it is valid while index + 1 is at most the
        // page count. With 3 pages, index 2 is kept and index 3 or more falls back to 0. With 0
        // pages, any index resets to 0.
        if (this.m_maxPageNo + 1 > lMaxRows)
        {
            this.m_maxPageNo = 0;
        }

        // The control table echoes the account, the row count, the page index actually used and
        // the page count, so a page request clamped above comes back with the index really served.
        DataTable dtblPgCtrlT = new DataTable(StringTable.Get(1043516561));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043516141));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043516056), typeof(long));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043515603), typeof(int));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043516041), typeof(long));
        DataRow dr1 = dtblPgCtrlT.NewRow();
        dr1[StringTable.Get(1043516141)] = str_acct_number;
        dr1[StringTable.Get(1043516056)] = lNoOfRows;
        dr1[StringTable.Get(1043515603)] = m_maxPageNo;
        dr1[StringTable.Get(1043516041)] = lMaxRows;
        dtblPgCtrlT.Rows.Add(dr1);
        ds.Tables.Add(dtblPgCtrlT);

        // After one more suffix, the page size and then the offset, index × PageSize, are written
        // into the query text; for index 2 and size 20 the offset is 40.
        strQry += StringTable.Get(1043489009);
        strQry = strQry + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (m_maxPageNo * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);

        // A fresh XData runs the data query, and the parameters are added again in the same order
        // because the filter text is the one the count query used.
        Pelvonor.Database.XData objXDS1 = new Pelvonor.Database.XData(DatabaseContext.Connection);

        // dtblCounter is reused to receive the page rows; it is set to null so the ref argument
        // starts empty.
        dtblCounter = null;
        objXDS1.SQLCommand = strQry;
        objXDS1.AddParameter(StringTable.Get(1043529131), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS1.AddParameter(StringTable.Get(1043479835), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS1.AddParameter(StringTable.Get(1043580419), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS1.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + str_acct_number + StringTable.Get(1043515688));
        objXDS1.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);

        if (objXDS1.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref dtblCounter, out errText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errText);
        }

        ds.Tables.Add(dtblCounter);

        // Success replies are the StringTable marker followed by the encrypted JSON; the error
        // replies above carry no marker and are not encrypted.
        return_value = JsonConvert.SerializeObject(ds, Formatting.Indented);
        string return_value_enc = objLoDatabase.EncryptText(return_value, true);
        return StringTable.Get(1043516894) + return_value_enc;
    }

    /// <summary>
    /// Looks up the balance amount and balance type of one account for GetAccountDetails. Both
    /// outputs are reset before anything is read, so a caller that reuses the same variables across
    /// accounts never sees the previous account's values.
    /// </summary>
    private void GetAccountBalance(string p_strAcctNum, ref decimal p_dBalAmt, ref string p_strBalType)
    {
        Pelvonor.Database.XData objXDS = new Pelvonor.Database.XData(DatabaseContext.Connection);
        objXDS.SQLCommand = StringTable.Get(1043593104);
        objXDS.AddParameter(StringTable.Get(1043469878), p_strAcctNum);
        DataTable tb = null;
        string errText;

        // A failed query throws with its error text; an account without a row has no balance.
        if (objXDS.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref tb, out errText, true) > 0)
        {
            throw new InvalidOperationException(errText);
        }
        p_dBalAmt = decimal.Zero;
        p_strBalType = string.Empty;
        if (tb.Rows.Count == 0)
        {
            return;
        }
        // Only the first returned row is used; any further rows for the same account are ignored.
        DataRow dr = tb.Rows[0];
        p_dBalAmt = ValueConverter.ToDecimal(dr[StringTable.Get(1043513866)]);
        p_strBalType = ValueConverter.ToText(dr[StringTable.Get(1043522171)]);
    }

    /// <summary>
    /// Returns two result tables for the reference read from the request: one named like the
    /// voucher header table and one named like the lines table. The first is added to the reply as
    /// returned. The second gets two extra columns, filled per row through GetAccountBalance before
    /// it is added. A failed balance query throws InvalidOperationException out of this method
    /// instead of becoming an error reply.
    /// </summary>
    public string GetAccountDetails(string json_string)
    {
        DataTable dtblCounter;
        string strQry;
        int iRowIndex;
        DataSet ds;
        string str_acct_number;
        string errText = string.Empty;
        strQry = string.Empty;
        string return_value = string.Empty;

        ds = new DataSet(StringTable.Get(1043516645));

        RemoteInvoker objLoDatabase = new RemoteInvoker(AppConfig.ServiceUrl);

        DataTable dtbl_ledger_data = JsonConvert.DeserializeObject<DataSet>(objLoDatabase.DecryptText(json_string, true)).Tables[StringTable.Get(1043516561)];
        str_acct_number = string.Empty;
        // The key column read here differs from the one GetAccountLedgerPage reads, and again the
        // last control row wins.
        foreach (DataRow dr2 in dtbl_ledger_data.Rows)
        {
            str_acct_number = ValueConverter.ToText(dr2[StringTable.Get(1043516248)]);
        }

        strQry = StringTable.Get(1043580431);
        Pelvonor.Database.XData objXDS = new Pelvonor.Database.XData(DatabaseContext.Connection);
        dtblCounter = null;
        objXDS.SQLCommand = strQry;
        objXDS.AddParameter(StringTable.Get(1043529131), str_acct_number);
        if (objXDS.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043488832), ref dtblCounter, out errText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errText);
        }

        // After the first table is added, dtblCounter is cleared so it can receive the second
        // result.
        ds.Tables.Add(dtblCounter);
        dtblCounter = null;

        strQry = StringTable.Get(1043593054);
        Pelvonor.Database.XData objXDS1 = new Pelvonor.Database.XData(DatabaseContext.Connection);
        dtblCounter = null;
        objXDS1.SQLCommand = strQry;
        objXDS1.AddParameter(StringTable.Get(1043529131), str_acct_number);
        if (objXDS1.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043489061), ref dtblCounter, out errText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errText);
        }

        // The two added columns start as DBNull for every row. They are filled only for rows whose
        // link column is non-empty, so rows without a link keep DBNull in the reply.
        dtblCounter.Columns.Add(StringTable.Get(1043591304), typeof(string));
        dtblCounter.Columns.Add(StringTable.Get(1043591359), typeof(decimal));

        string str_bal_type = string.Empty;
        decimal bal_amt = 0;
        // iRowIndex tracks the position of dr3 so the row can be written through the Rows indexer.
        // It advances for every row, filled or not, to stay aligned with the foreach.
        iRowIndex = 0;
        foreach (DataRow dr3 in dtblCounter.Rows)
        {
            // GetAccountBalance resets bal_amt and str_bal_type on each call, so an account
            // without a balance row gets zero and an empty type instead of the previous line's
            // values.
            if (ValueConverter.ToText(dr3[StringTable.Get(1043591337)]) != string.Empty && ValueConverter.ToText(dr3[StringTable.Get(1043591337)]) != null)
            {
                GetAccountBalance(ValueConverter.ToText(dr3[StringTable.Get(1043591337)]), ref bal_amt, ref str_bal_type);
                dtblCounter.Rows[iRowIndex][StringTable.Get(1043591304)] = str_bal_type;
                dtblCounter.Rows[iRowIndex][StringTable.Get(1043591359)] = bal_amt;
            }
            iRowIndex++;
        }

        ds.Tables.Add(dtblCounter);
        return_value = JsonConvert.SerializeObject(ds, Formatting.Indented);
        string return_value_enc = objLoDatabase.EncryptText(return_value, true);
        return StringTable.Get(1043516894) + return_value_enc;
    }

    /// <summary>
    /// Pages through ledger entries filtered by the search fields in the request, using the same
    /// count-then-fetch scheme as GetAccountLedgerPage. The count query and the data query embed
    /// the same branch value and the same filter text, so their parameter lists must match,
    /// including the optional search-from parameter. Error replies differ from the other methods: a
    /// failed count returns its own StringTable prefix plus the error, and a failed page query
    /// returns a fixed text with no error detail.
    /// </summary>
    public string SearchLedgerEntries(string json_string)
    {
        Pelvonor.Database.XData objXDS, objXDS1;
        string str_search_from, strFilter, str_search_text;
        DataTable dtblPgCtrlT;
        string strQry;
        long lNoOfRows, lMaxRows;
        DataRow dr1;
        string strCountQry;
        DataTable dtblCounter;
        DataSet ds;
        string str_type_code, str_branch, str_search_to, str_status, str_ref_number;
        string str_order_flag = string.Empty;
        string return_value;
        RemoteInvoker objLoDatabase;
        string str_order;
        string errText = string.Empty;
        strQry = string.Empty;
        strCountQry = string.Empty;
        return_value = string.Empty;
        lNoOfRows = 0;
        lMaxRows = 0;
        ds = new DataSet(StringTable.Get(1043516645));
        objLoDatabase = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dtbl_ledger_data = JsonConvert.DeserializeObject<DataSet>(objLoDatabase.DecryptText(json_string, true)).Tables[StringTable.Get(1043516561)];
        str_search_text = string.Empty;
        str_type_code = string.Empty;
        str_branch = string.Empty;
        str_search_to = string.Empty;
        str_search_from = string.Empty;
        str_status = string.Empty;
        str_ref_number = string.Empty;
        // Nine search fields and the page index come from the control row; with several rows, the
        // last row's values are used for every field.
        foreach (DataRow dr2 in dtbl_ledger_data.Rows)
        {
            str_type_code = ValueConverter.ToText(dr2[StringTable.Get(1043591256)]);
            str_search_text = ValueConverter.ToText(dr2[StringTable.Get(1043517217)]);
            this.m_maxPageNo = ValueConverter.ToInt(dr2[StringTable.Get(1043515603)]);
            str_branch = ValueConverter.ToText(dr2[StringTable.Get(1043527441)]);
            str_search_to = ValueConverter.ToText(dr2[StringTable.Get(1043591241)]);
            str_search_from = ValueConverter.ToText(dr2[StringTable.Get(1043591287)]);
            str_status = ValueConverter.ToText(dr2[StringTable.Get(1043591267)]);
            str_ref_number = ValueConverter.ToText(dr2[StringTable.Get(1043514066)]);
            str_order_flag = ValueConverter.ToText(dr2[StringTable.Get(1043504206)]);
        }

        strFilter = string.Empty;
        str_order = string.Empty;
        // The order flag selects one of two ordering fragments; any value other than the compared
        // one, including an empty flag, takes the second.
        str_order = str_order_flag.Equals(StringTable.Get(1043513850)) ? StringTable.Get(1043488881) : StringTable.Get(1043521293);
        // The data query embeds the ordering fragment, AppConfig.ThreadCount twice and the branch
        // value in its text. The count query embeds only the branch, so both can share the filter
        // appended below.
        strQry = StringTable.Get(1043591272) + str_order + StringTable.Get(1043591548) + AppConfig.ThreadCount.ToString() + StringTable.Get(1043591752) + AppConfig.ThreadCount.ToString() + StringTable.Get(1043592149) + str_branch + StringTable.Get(1043591971);
        strCountQry = StringTable.Get(1043594470) + str_branch + StringTable.Get(1043591971);
        strFilter = StringTable.Get(1043594749);
        strFilter += StringTable.Get(1043594515);
        strFilter += StringTable.Get(1043594557);
        // The search-from clause is appended only when a value was sent, and each query adds the
        // matching parameter under the same test. The clause and its parameter must be added or
        // skipped together.
        if (str_search_from != null && str_search_from != string.Empty)
        {
            strFilter += StringTable.Get(1043594999);
        }
        strQry += strFilter;
        strCountQry += strFilter;

        objXDS = new Pelvonor.Database.XData(DatabaseContext.Connection);
        dtblCounter = null;
        objXDS.SQLCommand = strCountQry;
        // Three parameters take the search text wrapped in the same StringTable value on both
        // sides, and the reference-number parameter is wrapped the same way; type code, status and
        // search-to are passed as sent.
        objXDS.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + str_search_text + StringTable.Get(1043515688));
        objXDS.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + str_search_text + StringTable.Get(1043515688));
        objXDS.AddParameter(StringTable.Get(1043594907), StringTable.Get(1043515688) + str_search_text + StringTable.Get(1043515688));
        objXDS.AddParameter(StringTable.Get(1043512929), str_type_code);
        objXDS.AddParameter(StringTable.Get(1043516620), str_status);
        objXDS.AddParameter(StringTable.Get(1043512848), str_search_to);
        objXDS.AddParameter(StringTable.Get(1043515707), StringTable.Get(1043515688) + str_ref_number + StringTable.Get(1043515688));
        if (str_search_from != null && str_search_from != string.Empty)
        {
            objXDS.AddParameter(StringTable.Get(1043498056), str_search_from);
        }
        if (objXDS.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref dtblCounter, out errText, true) > 0)
        {
            return StringTable.Get(1043516449) + errText;
        }
        if (dtblCounter.Rows.Count > 0)
        {
            lNoOfRows = Convert.ToInt64(dtblCounter.Rows[0][StringTable.Get(1043516129)]);
        }
        objXDS = null;

        // This is the same ceiling division as in GetAccountLedgerPage: 41 matches at 20 per page
        // give 3 pages.
        if (lNoOfRows % AppConfig.PageSize == 0)
        {
            lMaxRows = lNoOfRows / AppConfig.PageSize;
        }
        else
        {
            lMaxRows = lNoOfRows / AppConfig.PageSize + 1;
        }

        this.m_totalPages = lMaxRows;
        // An index past the last page, such as 4 with 3 pages, resets to the first page.
        if (this.m_maxPageNo + 1 > lMaxRows)
        {
            this.m_maxPageNo = 0;
        }

        // The control row echoes the search text in the slot where GetAccountLedgerPage puts the
        // account number.
        dtblPgCtrlT = new DataTable(StringTable.Get(1043516561));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043516141));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043516056), typeof(long));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043515603), typeof(int));
        dtblPgCtrlT.Columns.Add(StringTable.Get(1043516041), typeof(long));
        dr1 = dtblPgCtrlT.NewRow();
        dr1[StringTable.Get(1043516141)] = str_search_text;
        dr1[StringTable.Get(1043516056)] = lNoOfRows;
        dr1[StringTable.Get(1043515603)] = m_maxPageNo;
        dr1[StringTable.Get(1043516041)] = lMaxRows;
        dtblPgCtrlT.Rows.Add(dr1);
        ds.Tables.Add(dtblPgCtrlT);

        // Unlike GetAccountLedgerPage, no extra suffix comes before the paging fragments, because
        // the ordering is already inside the query text.
        strQry = strQry + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (m_maxPageNo * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);

        objXDS1 = new Pelvonor.Database.XData(DatabaseContext.Connection);
        dtblCounter = null;
        objXDS1.SQLCommand = strQry;
        objXDS1.AddParameter(StringTable.Get(1043503529), StringTable.Get(1043515688) + str_search_text + StringTable.Get(1043515688));
        objXDS1.AddParameter(StringTable.Get(1043503449), StringTable.Get(1043515688) + str_search_text + StringTable.Get(1043515688));
        objXDS1.AddParameter(StringTable.Get(1043594907), StringTable.Get(1043515688) + str_search_text + StringTable.Get(1043515688));
        objXDS1.AddParameter(StringTable.Get(1043512929), str_type_code);
        objXDS1.AddParameter(StringTable.Get(1043516620), str_status);
        objXDS1.AddParameter(StringTable.Get(1043512848), str_search_to);
        objXDS1.AddParameter(StringTable.Get(1043515707), StringTable.Get(1043515688) + str_ref_number + StringTable.Get(1043515688));
        if (str_search_from != null && str_search_from != string.Empty)
        {
            objXDS1.AddParameter(StringTable.Get(1043498056), str_search_from);
        }
        // The page query runs without error text, so a failure returns only the fixed StringTable
        // reply.
        if (objXDS1.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref dtblCounter, true) > 0)
        {
            return StringTable.Get(1043516722);
        }

        ds.Tables.Add(dtblCounter);
        return_value = JsonConvert.SerializeObject(ds, Formatting.Indented);
        string return_value_enc = objLoDatabase.EncryptText(return_value, true);
        return StringTable.Get(1043516894) + return_value_enc;
    }

    /// <summary>
    /// Reads the stored amount for one pair of reference and detail account. It returns false and
    /// leaves p_bal_accnt_bal unchanged when the query fails, yields no table or yields no rows, so
    /// callers must use the value only on a true result. It queries through its own XData, not
    /// through the caller's CommandBuilder.
    /// </summary>
    private bool TryGetDetailBalance(string p_strRefNumber, string p_strDetailCode, ref decimal p_bal_accnt_bal)
    {
        bool is_found = false;
        Pelvonor.Database.XData objXData = new Pelvonor.Database.XData(DatabaseContext.Connection);
        objXData.SQLCommand = StringTable.Get(1043594891);
        objXData.AddParameter(StringTable.Get(1043594878), p_strRefNumber);
        objXData.AddParameter(StringTable.Get(1043594863), p_strDetailCode);
        DataTable dt_update = null;
        if (objXData.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref dt_update, true) > 0)
        {
            return is_found;
        }
        if (dt_update == null)
        {
            return is_found;
        }
        if (dt_update.Rows.Count > 0)
        {
            is_found = true;
            p_bal_accnt_bal = ValueConverter.ToDecimal(dt_update.Rows[0][StringTable.Get(1043594783)]);
        }
        return is_found;
    }

    /// <summary>
    /// Queues the stored per-account detail amounts for a reference after the voucher amount has
    /// been distributed across accounts. Each distributed row is compared with the amount
    /// TryGetDetailBalance finds. A missing pair is inserted and its full amount accumulated; an
    /// existing pair is updated and only the difference accumulated. Zero-amount rows are then
    /// deleted, so an account whose share drops to zero is updated to zero and removed in the same
    /// transaction.
    /// </summary>
    private void PostDistributedDetails(ref CommandBuilder p_ipLed, string p_strAcctNbr, DataTable p_dtbl, DataTable p_dtbl1, decimal p_dBalAmt, decimal p_dGlsmtAmt, string p_strBalType)
    {
        string str_accnt_number, str_ref_number;
        decimal memb_amts;
        string str_accnt_number1 = string.Empty;
        str_accnt_number = string.Empty;
        str_ref_number = string.Empty;
        string str_query = string.Empty;
        memb_amts = 0;
        BalanceAccumulator gnLed;
        Pelvonor.Database.XData objXDS;
        decimal dec_old_amt = 0;
        gnLed = new BalanceAccumulator();
        str_accnt_number1 = p_strAcctNbr;
        str_query = StringTable.Get(1043594762);

        DataTable dtbl3 = null;
        // The existing details are read through the caller's builder first. If that read fails,
        // the method returns before distributing or queuing anything, and the caller's other
        // batches still go to Execute.
        p_ipLed.StartBatch(CommandBuilder.CommandKind.Query);
        p_ipLed.SetFilter(str_query);
        p_ipLed.AddField(StringTable.Get(1043595206), str_accnt_number1);
        if (p_ipLed.GetResult(ref dtbl3) > 0)
        {
            return;
        }

        // ResetDetailTables replaces the fields, but p_dtbl1 is a separate reference to the table
        // the caller passed. The distribution below therefore works on that table, or on whatever
        // DistributeAmountsByRate hands back through its ref argument.
        ResetDetailTables();
        objXDS = new Pelvonor.Database.XData(DatabaseContext.Connection);
        JsonQueryService.DistributeAmountsByRate(p_dtbl, ref p_dtbl1, p_dtbl1, p_dBalAmt, p_dGlsmtAmt, objXDS);

        foreach (DataRow dr2 in p_dtbl1.Rows)
        {
            str_accnt_number = ValueConverter.ToText(dr2[StringTable.Get(1043592748)]);
            memb_amts = ValueConverter.ToDecimal(dr2[StringTable.Get(1043593181)]);
            str_ref_number = str_accnt_number1;

            // For example, stored 150 and new 200 accumulates +50 and updates the row to 200. No
            // stored row and new 200 accumulates +200 and inserts. Stored 150 and new 0
            // accumulates −150 and updates to 0. dec_old_amt keeps the previous pair's value when
            // no row is found, but it is read only in the found branch.
            if (!TryGetDetailBalance(str_ref_number, str_accnt_number, ref dec_old_amt))
            {
                gnLed.Accumulate(str_accnt_number, StringTable.Get(1043513900), memb_amts, decimal.Zero, ref p_ipLed);
                p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043595248));
                p_ipLed.AddField(StringTable.Get(1043595206), str_ref_number);
                p_ipLed.AddField(StringTable.Get(1043592748), str_accnt_number);
                p_ipLed.AddField(StringTable.Get(1043594783), memb_amts);
                p_ipLed.EndBatch();
            }
            else
            {
                gnLed.Accumulate(str_accnt_number, StringTable.Get(1043513900), memb_amts - dec_old_amt, decimal.Zero, ref p_ipLed);
                p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043595248));
                p_ipLed.AddField(StringTable.Get(1043594783), memb_amts);
                p_ipLed.AddCondition(StringTable.Get(1043595206), StringTable.Get(1043515119), str_ref_number, StringTable.Get(1043514048));
                p_ipLed.AddCondition(StringTable.Get(1043592748), StringTable.Get(1043515119), str_accnt_number, string.Empty);
                p_ipLed.EndBatch();
            }
        }

        // The delete condition names only the amount column and zero. It is queued after all
        // inserts and updates, so rows just set to zero are included.
        p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043595248));
        p_ipLed.AddCondition(StringTable.Get(1043594783), StringTable.Get(1043515119), 0, string.Empty);
        p_ipLed.EndBatch();
    }

    /// <summary>
    /// Brings the stored detail amounts for a reference in line with m_tbAccntDtlsOriginal and
    /// queues a balance change for each difference. Stored accounts missing from that table are
    /// reversed and deleted. Accounts present in it are inserted or updated by the same
    /// stored-amount comparison as PostDistributedDetails. For example, stored A 100 and B 50
    /// against sent A 120 and C 30 queue B −50 with a delete, A +20 with an update, and C +30 with
    /// an insert. m_tbAccntDtlsOriginal must be set before the call.
    /// </summary>
    private void PostDetailChanges(ref CommandBuilder p_ipLed, string p_str)
    {
        string str_accnt_number, str_ref_number;
        decimal memb_amts;
        string str_accnt_number1 = string.Empty;
        str_accnt_number = string.Empty;
        str_ref_number = string.Empty;
        BalanceAccumulator gnLed;
        string str_query = string.Empty;
        memb_amts = 0;
        DataTable dtbl3;
        decimal memb_amt_diff, dec_old_amt;
        dec_old_amt = 0;
        gnLed = new BalanceAccumulator();
        str_accnt_number1 = p_str;
        str_query = StringTable.Get(1043594762);
        dtbl3 = null;
        // Unlike in PostDistributedDetails, the result of this read drives the first loop; a
        // failed read returns before any change is queued.
        p_ipLed.StartBatch(CommandBuilder.CommandKind.Query);
        p_ipLed.SetFilter(str_query);
        p_ipLed.AddField(StringTable.Get(1043595206), str_accnt_number1);
        if (p_ipLed.GetResult(ref dtbl3) > 0)
        {
            return;
        }

        foreach (DataRow dr2 in dtbl3.Rows)
        {
            str_accnt_number = ValueConverter.ToText(dr2[StringTable.Get(1043592748)]);
            memb_amts = ValueConverter.ToDecimal(dr2[StringTable.Get(1043594783)]);
            str_ref_number = str_accnt_number1;
            // IndexOfRow returning −1 means the account no longer appears in the detail table, so
            // its whole stored amount is reversed by accumulating it times −1, and its row is
            // deleted.
            if (ValueConverter.IndexOfRow(this.m_tbAccntDtlsOriginal, StringTable.Get(1043592748), str_accnt_number) == -1)
            {
                gnLed.Accumulate(str_accnt_number, m_strDefaultBalType, memb_amts * decimal.MinusOne, decimal.Zero, ref p_ipLed);
                p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043595248));
                p_ipLed.AddCondition(StringTable.Get(1043595206), StringTable.Get(1043515119), str_ref_number, StringTable.Get(1043514048));
                p_ipLed.AddCondition(StringTable.Get(1043592748), StringTable.Get(1043515119), str_accnt_number, string.Empty);
                p_ipLed.EndBatch();
            }
        }

        // The second loop runs after the deletions are queued. It uses m_strDefaultBalType, which
        // holds the same StringTable value that the other helpers pass directly.
        foreach (DataRow dr3 in this.m_tbAccntDtlsOriginal.Rows)
        {
            str_accnt_number = ValueConverter.ToText(dr3[StringTable.Get(1043592748)]);
            memb_amts = ValueConverter.ToDecimal(dr3[StringTable.Get(1043593181)]);
            str_ref_number = str_accnt_number1;
            if (!TryGetDetailBalance(str_ref_number, str_accnt_number, ref dec_old_amt))
            {
                gnLed.Accumulate(str_accnt_number, m_strDefaultBalType, memb_amts, decimal.Zero, ref p_ipLed);
                p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043595248));
                p_ipLed.AddField(StringTable.Get(1043595206), str_ref_number);
                p_ipLed.AddField(StringTable.Get(1043592748), str_accnt_number);
                p_ipLed.AddField(StringTable.Get(1043594783), memb_amts);
                p_ipLed.EndBatch();
            }
            else
            {
                // Only the change is accumulated: a sent 80 against a stored 100 adds −20 and
                // updates the row to 80.
                memb_amt_diff = memb_amts - dec_old_amt;
                gnLed.Accumulate(str_accnt_number, m_strDefaultBalType, memb_amt_diff, decimal.Zero, ref p_ipLed);
                p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043595248));
                p_ipLed.AddField(StringTable.Get(1043594783), memb_amts);
                p_ipLed.AddCondition(StringTable.Get(1043595206), StringTable.Get(1043515119), str_ref_number, StringTable.Get(1043514048));
                p_ipLed.AddCondition(StringTable.Get(1043592748), StringTable.Get(1043515119), str_accnt_number, string.Empty);
                p_ipLed.EndBatch();
            }
        }

        // As in PostDistributedDetails, the trailing delete is keyed on a zero amount only, so
        // rows updated to zero above are dropped in the same transaction.
        p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043595248));
        p_ipLed.AddCondition(StringTable.Get(1043594783), StringTable.Get(1043515119), 0, string.Empty);
        p_ipLed.EndBatch();
    }

    /// <summary>
    /// Returns the stored detail rows of one reference read from the request's control table, in
    /// the same encrypted reply format as the other readers; a failed query returns the error
    /// joined to TextConstants.DefaultKey.
    /// </summary>
    public string GetDetailEntries(string json_string)
    {
        string strQry, return_value;
        DataSet ds;
        RemoteInvoker objLoDatabase;
        string str_ref_number;
        DataTable dtblCounter;
        string errText = string.Empty;
        strQry = string.Empty;
        return_value = string.Empty;
        ds = new DataSet(StringTable.Get(1043516645));
        objLoDatabase = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dtbl_ledger_data = JsonConvert.DeserializeObject<DataSet>(objLoDatabase.DecryptText(json_string, true)).Tables[StringTable.Get(1043516561)];
        str_ref_number = string.Empty;
        // With several control rows the last reference is used; with none, the query runs with an
        // empty reference.
        foreach (DataRow dr2 in dtbl_ledger_data.Rows)
        {
            str_ref_number = ValueConverter.ToText(dr2[StringTable.Get(1043516248)]);
        }

        strQry = StringTable.Get(1043595236);
        Pelvonor.Database.XData objXDS = new Pelvonor.Database.XData(DatabaseContext.Connection);
        dtblCounter = null;
        objXDS.SQLCommand = strQry;
        objXDS.AddParameter(StringTable.Get(1043595168), str_ref_number);
        if (objXDS.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043595248), ref dtblCounter, out errText, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errText);
        }

        ds.Tables.Add(dtblCounter);
        dtblCounter = null;
        return_value = JsonConvert.SerializeObject(ds, Formatting.Indented);
        string return_value_enc = objLoDatabase.EncryptText(return_value, true);
        return StringTable.Get(1043516894) + return_value_enc;
    }

    /// <summary>
    /// Adds the change in one line's detail amount to every row of m_tbAccntDtlsOriginal that
    /// matches the detail code. For example, a matching row holding 300, for a line now at 120 and
    /// formerly at 100, becomes 320. Insert paths pass an old amount of zero, so the full line
    /// amount is added. The code is concatenated into the DataTable.Select filter text, and a code
    /// that matches no row changes nothing.
    /// </summary>
    private void AdjustDetailAmount(string p_strDetailCode, decimal p_dNewAmt, decimal p_dOldAmt)
    {
        foreach (DataRow dr in this.m_tbAccntDtlsOriginal.Select(StringTable.Get(1043595089) + p_strDetailCode + StringTable.Get(1043519236)))
        {
            dr[StringTable.Get(1043593181)] = ValueConverter.ToDecimal(dr[StringTable.Get(1043593181)]) + (p_dNewAmt - p_dOldAmt);
        }
    }

    /// <summary>
    /// Writes one journal line for each positive amount that the category's query returns for a
    /// reference. The category picks a source table and a column that are written into the query
    /// text. The combined category reads the same table and column as the first category but
    /// replaces each row's account with AccountLookup.ResolveAccount for p_strType. p_iLineNo and
    /// p_journal are passed by ref so line numbering continues into the lines the caller writes
    /// next.
    /// </summary>
    private void WriteCategoryJournalLines(string p_strType, string p_strRefNumber, string p_strCategory, string p_strSide, string p_strTaxMode, decimal p_dDeduction, ref int p_iLineNo, ref JournalEntryWriter p_journal, ref CommandBuilder p_ipLed)
    {
        string str_table, str_column;
        decimal dec_amount;
        string str_accnt_code;
        string str_ref_number = string.Empty;
        string str_query = string.Empty;
        dec_amount = 0;
        str_accnt_code = string.Empty;
        str_table = string.Empty;
        str_column = string.Empty;
        // A category with no matching branch leaves the table and column empty, and the query is
        // then built with empty pieces.
        if (p_strCategory.Equals(StringTable.Get(1043495797)))
        {
            str_table = StringTable.Get(1043495779);
            str_column = StringTable.Get(1043495700);
        }
        else if (p_strCategory.Equals(StringTable.Get(1043495000)))
        {
            str_table = StringTable.Get(1043495686);
            str_column = StringTable.Get(1043495700);
        }
        else if (p_strCategory.Equals(StringTable.Get(1043495712)))
        {
            str_table = StringTable.Get(1043495725);
            str_column = StringTable.Get(1043489999);
        }
        else if (p_strCategory.Equals(StringTable.Get(1043490045)))
        {
            str_table = StringTable.Get(1043490026);
            str_column = StringTable.Get(1043489922);
        }
        else if (p_strCategory.Equals(StringTable.Get(1043489928)))
        {
            str_table = StringTable.Get(1043489979);
            str_column = StringTable.Get(1043489883);
        }
        else if (p_strCategory.Equals(StringTable.Get(1043489494)))
        {
            str_table = StringTable.Get(1043495779);
            str_column = StringTable.Get(1043495700);
        }

        new SalesRepository();
        AccountLookup objAccounts = new AccountLookup();
        str_ref_number = p_strRefNumber;
        // The query text is assembled from the chosen table and column around fixed StringTable
        // fragments; only the reference number is passed as a field.
        str_query = StringTable.Get(1043489474) + str_table + StringTable.Get(1043489445) + str_column + StringTable.Get(1043489790) + str_table;
        DataTable dtbl = null;
        p_ipLed.StartBatch(CommandBuilder.CommandKind.Query);
        p_ipLed.SetFilter(str_query);
        p_ipLed.AddField(StringTable.Get(1043514066), str_ref_number);
        // A failed select throws, so the caller never executes its pending transaction.
        if (p_ipLed.GetResult(ref dtbl) > 0)
        {
            throw new InvalidOperationException();
        }

        // Each row supplies its own amount and account, and lines are written in the order the
        // query returns the rows.
        foreach (DataRow dr in dtbl.Rows)
        {
            dec_amount = ValueConverter.ToDecimal(dr[StringTable.Get(1043490056)]);
            str_accnt_code = ValueConverter.ToText(dr[StringTable.Get(1043490105)]);
            if (p_strCategory.Equals(StringTable.Get(1043489494)))
            {
                str_accnt_code = objAccounts.ResolveAccount(p_strType);
            }
            // Zero and negative amounts produce no line.
            if (dec_amount > decimal.Zero)
            {
                decimal dec_deduction = p_dDeduction;
                // The deduction is subtracted only when both configured values match, and it is
                // taken from each positive row: rows of 500 and 300 with a deduction of 50 write
                // 450 and 250.
                if (AppConfig.WarningTitle.Equals(StringTable.Get(1043517263)) && p_strTaxMode.Equals(StringTable.Get(1043578895)))
                {
                    dec_amount -= dec_deduction;
                }
                p_journal.WriteAmountLine(str_accnt_code, p_strSide, dec_amount, ref p_iLineNo, ref p_ipLed);
            }
        }
    }

    /// <summary>
    /// Reverses the balance effect of one stored line during an edit, before that line is deleted.
    /// Each row found for the line key has its amount accumulated times −1 against its account, and
    /// if the lookup fails nothing is queued. A statement batch is then queued with the reference
    /// plus the account and amount left from the last row read, or with an empty account and zero
    /// when no rows were found.
    /// </summary>
    private void QueueLineReversal(string p_strLineKey, string p_strRefNumber, ref CommandBuilder p_ipLed)
    {
        string str_accnt_number = string.Empty;
        string str_query = string.Empty;
        decimal memb_amts;
        memb_amts = 0;
        BalanceAccumulator gnLed = new BalanceAccumulator();
        Pelvonor.Database.XData objXUPT = new Pelvonor.Database.XData(DatabaseContext.Connection);
        objXUPT.SQLCommand = StringTable.Get(1043595078);
        objXUPT.AddParameter(StringTable.Get(1043595038), p_strLineKey);
        DataTable dtbl3 = null;
        if (objXUPT.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref dtbl3, true) > 0)
        {
            return;
        }

        foreach (DataRow dr2 in dtbl3.Rows)
        {
            str_accnt_number = ValueConverter.ToText(dr2[StringTable.Get(1043595023)]);
            memb_amts = ValueConverter.ToDecimal(dr2[StringTable.Get(1043595070)]);
            gnLed.Accumulate(str_accnt_number, StringTable.Get(1043513900), memb_amts * decimal.MinusOne, decimal.Zero, ref p_ipLed);
        }

        str_query = StringTable.Get(1043595054);
        p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        p_ipLed.SetFilter(str_query);
        p_ipLed.AddField(StringTable.Get(1043595206), p_strRefNumber);
        p_ipLed.AddField(StringTable.Get(1043592748), str_accnt_number);
        p_ipLed.AddField(StringTable.Get(1043594783), memb_amts);
        p_ipLed.EndBatch();
    }

    /// <summary>
    /// Checks each row of p_tbl against the database and returns a message as soon as a query
    /// returns the compared status value. It returns an empty string when no row matches or p_tbl
    /// is null. p_str selects which column of the row is read and which query and parameter are
    /// used, and the message embeds p_str between two fixed texts. SaveLedgerEntry and
    /// DeleteLedgerEntries treat any non-empty result as a refusal and stop before opening a
    /// transaction.
    /// </summary>
    public string CheckRecordStatus(DataTable p_tbl, string p_str)
    {
        XData xdsUpd;
        string strQry;
        string NewAccount = string.Empty;
        string str_ref_number;
        string str_accnt_code = string.Empty;
        str_ref_number = string.Empty;
        strQry = string.Empty;
        if (p_tbl == null)
        {
            return NewAccount;
        }
        foreach (DataRow drNew in p_tbl.Rows)
        {
            new CommandBuilder();
            xdsUpd = new XData(DatabaseContext.Connection);

            // The first mode looks rows up by their account code; the other two look them up by
            // the reference-number column.
            if (p_str == StringTable.Get(1043495124))
            {
                str_accnt_code = ValueConverter.ToText(drNew[StringTable.Get(1043522239)]);
                strQry = StringTable.Get(1043495196);
                xdsUpd.SQLCommand = strQry;
                xdsUpd.AddParameter(StringTable.Get(1043503529), str_accnt_code);
            }
            else if (p_str == StringTable.Get(1043495646))
            {
                str_ref_number = ValueConverter.ToText(drNew[StringTable.Get(1043516248)]);
                strQry = StringTable.Get(1043492008);
                xdsUpd.SQLCommand = strQry;
                xdsUpd.AddParameter(StringTable.Get(1043529131), str_ref_number);
            }
            else if (p_str == StringTable.Get(1043495111))
            {
                str_ref_number = ValueConverter.ToText(drNew[StringTable.Get(1043516248)]);
                strQry = StringTable.Get(1043492316);
                xdsUpd = new XData(DatabaseContext.Connection);
                p_tbl = null;
                xdsUpd.SQLCommand = strQry;
                xdsUpd.AddParameter(StringTable.Get(1043529131), str_ref_number);
            }

            DataTable tb1 = null;
            xdsUpd.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tb1, true);
            foreach (DataRow dRow in tb1.Rows)
            {
                // The first matching status ends the whole check, so later rows of p_tbl are not
                // examined.
                if (ValueConverter.ToText(dRow[StringTable.Get(1043497247)]) == StringTable.Get(1043513850))
                {
                    NewAccount = StringTable.Get(1043495821) + p_str + StringTable.Get(1043495865);
                    return NewAccount;
                }
            }
        }
        return NewAccount;
    }

    /// <summary>
    /// Saves one voucher from the request inside a single CommandBuilder transaction, in add or
    /// edit mode as chosen by the control row's mode value. Both modes validate, write the header,
    /// write or reconcile the lines with their sales records, post the detail amounts in one of two
    /// distribution modes, queue the paid entry and write the journal. They then run Execute once
    /// and audit on success. Validation failures return a message before any transaction is opened.
    /// A mode value matching neither mode, including −1 when there are no control rows, returns an
    /// empty string with nothing written.
    /// </summary>
    public string SaveLedgerEntry(string json_string)
    {
        CommandBuilder ipLedEdit;
        DataRow drEditHeader;
        CommandBuilder ipLed;
        DataRow tbl_row_dtls;
        string displayMsg = string.Empty;
        SalesRepository objSales;
        string local_reference_number, edit_reference_number;
        JournalEntryWriter objJournal;
        AccountLookup objAccounts;
        DataTable tbl_lines;
        string errMsg = string.Empty;
        string str_module_code = StringTable.Get(1043514331);
        int edittagcg;
        DataTable tbl_header;

        ProcedureInvoker objInvoker = new ProcedureInvoker(DatabaseContext.Connection);
        // Two script checks run before the request is even decrypted; either failure returns its
        // error behind a fixed prefix.
        if (!objInvoker.TryExecuteScript(StringTable.Get(1043488832), StringTable.Get(1043516248), StringTable.Get(1043527441), str_module_code, out errMsg))
        {
            displayMsg = StringTable.Get(1043521496) + errMsg;
            return displayMsg;
        }
        if (!objInvoker.TryRunScript(StringTable.Get(1043488832), StringTable.Get(1043516248), StringTable.Get(1043527441), str_module_code, out errMsg))
        {
            displayMsg = StringTable.Get(1043521496) + errMsg;
            return displayMsg;
        }

        SequenceNumbering objNumbering = new SequenceNumbering(str_module_code);
        objJournal = new JournalEntryWriter();
        objSales = new SalesRepository();
        new BalanceAccumulator();
        new DataSet(StringTable.Get(1043516645));
        RemoteInvoker objLoDatabase = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request is decrypted and converted through a different dataset helper from the one
        // the readers use, which is JsonConvert directly.
        ZALVATECJsonDataset objZALVATECDataset1 = new ZALVATECJsonDataset(objLoDatabase.DecryptText(json_string, true));
        DataSet dsDatasetFromJson = objZALVATECDataset1.ToDataset();
        DataTable tbl = dsDatasetFromJson.Tables[StringTable.Get(1043516561)];
        edittagcg = -1;
        // The last control row decides the mode, and −1 remains when there are none.
        foreach (DataRow dr2 in tbl.Rows)
        {
            edittagcg = ValueConverter.ToInt(dr2[StringTable.Get(1043527120)]);
        }

        tbl_header = dsDatasetFromJson.Tables[StringTable.Get(1043488832)];
        tbl_lines = dsDatasetFromJson.Tables[StringTable.Get(1043489061)];
        // The incoming detail tables replace this instance's fields, so PostDetailChanges and
        // AdjustDetailAmount work on what the client sent unless ResetDetailTables replaces them
        // later.
        this.m_tbAccntDtlsOriginal = dsDatasetFromJson.Tables[StringTable.Get(1043592764)];
        this.m_tbAccntDtlDeleted = dsDatasetFromJson.Tables[StringTable.Get(1043593407)];
        // Two decimal columns are added to the request's lines table, and the second is read as
        // the old detail amount in the edit path. The lines table must be present and must not
        // already hold these names, because Columns.Add throws DuplicateNameException on a
        // repeated name.
        tbl_lines.Columns.Add(StringTable.Get(1043593388), typeof(decimal));
        tbl_lines.Columns.Add(StringTable.Get(1043593283), typeof(decimal));

        if (tbl_header.Rows.Count == 0)
        {
            displayMsg = StringTable.Get(1043526532);
            return displayMsg;
        }
        if (tbl_lines.Rows.Count == 0)
        {
            displayMsg = StringTable.Get(1043527105);
            return displayMsg;
        }

        // Both status checks run on the lines before any access check or write: the first reads
        // each line's account code, the second its reference-number column.
        string rsCheck = CheckRecordStatus(tbl_lines, StringTable.Get(1043495124));
        if (rsCheck != string.Empty)
        {
            displayMsg = rsCheck;
            return displayMsg;
        }
        rsCheck = CheckRecordStatus(tbl_lines, StringTable.Get(1043495111));
        if (rsCheck != string.Empty)
        {
            displayMsg = rsCheck;
            return displayMsg;
        }

        objAccounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        new JsonQueryService(DatabaseContext.Connection);
        AccessChecker objLoVoucher = new AccessChecker();
        string localErrMsg = string.Empty;

        // Add mode needs create access; edit mode further down needs modify access.
        if (edittagcg == ValueConverter.AddMode)
        {
            if (!objLoVoucher.HasAccess(StringTable.Get(1043478074), AccessChecker.PostingMode.Create, out localErrMsg))
            {
                displayMsg = StringTable.Get(1043521496) + localErrMsg;
                return displayMsg;
            }

            tbl_row_dtls = tbl_header.Rows[0];
            local_reference_number = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043516248)]);
            // A reference equal to the fixed placeholder value is replaced by the next number from
            // SequenceNumbering; any other value is used as sent.
            if (local_reference_number.Trim().Equals(StringTable.Get(1043527165)))
            {
                local_reference_number = objNumbering.BuildNumber();
            }

            Pelvonor.Database.XData objXDS = new Pelvonor.Database.XData(DatabaseContext.Connection);
            // A reference already on the header table stops the save with a message naming that
            // reference.
            if (objXDS.FoundOnTable(StringTable.Get(1043488832), StringTable.Get(1043516248), local_reference_number) == 1)
            {
                displayMsg = StringTable.Get(1043489641) + local_reference_number + StringTable.Get(1043489542);
                return displayMsg;
            }

            DateTime dtEntryDate = ValueConverter.ToDateTime(tbl_row_dtls[StringTable.Get(1043514035)]);
            string str_party_code = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043529480)]);
            string str_remarks = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043514025)]);
            string strAccnt1 = objAccounts.GetSettingAccount(StringTable.Get(1043593328));
            string strAccnt2 = objAccounts.GetSettingAccount(StringTable.Get(1043593319));
            string strAccnt3 = objAccounts.GetSettingAccount(StringTable.Get(1043579329));
            string strAccnt4 = objAccounts.GetSettingAccount(StringTable.Get(1043593236));
            string strAccnt5 = objAccounts.GetSettingAccount(StringTable.Get(1043593231));
            string strAccnt6 = objAccounts.GetSettingAccount(StringTable.Get(1043593276));
            string str_accnt_code = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043579271)]);
            decimal dec_accnt_amt = ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579319)]);
            ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521967)]);
            decimal dec_deduct_amt = ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521932)]);
            string str_pay_accnt = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521571)]);
            decimal dec_paid_amt = ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579296)]);
            string str_tsnc_type = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521749)]);
            string str_audit_note = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043527082)]);
            string str_dist_mode = ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043593680)]);
            ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579160)]);

            // The paying account's balance is checked only when something is paid, so a zero paid
            // amount skips the check.
            if (dec_paid_amt != decimal.Zero && !objSales.HasSufficientBalance(str_pay_accnt, dec_paid_amt, str_party_code))
            {
                displayMsg = StringTable.Get(1043473811) + str_pay_accnt + StringTable.Get(1043473800);
                return displayMsg;
            }

            // From here on, every change is queued on ipLed and nothing runs until Execute below;
            // a helper that throws, such as WriteCategoryJournalLines, ends the method before
            // Execute.
            ipLed = new CommandBuilder();
            ipLed.BeginTransaction();
            // The header insert takes most values straight from the header row, plus a
            // DateTime.Now stamp, the six setting accounts looked up above and the distribution
            // mode.
            ipLed.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043488832));
            ipLed.AddField(StringTable.Get(1043514066), local_reference_number);
            ipLed.AddField(StringTable.Get(1043529535), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043529535)]));
            ipLed.AddField(StringTable.Get(1043521627), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521627)]));
            ipLed.AddField(StringTable.Get(1043529518), ValueConverter.ToDateTime(tbl_row_dtls[StringTable.Get(1043529518)]));
            ipLed.AddField(StringTable.Get(1043521749), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521749)]));
            ipLed.AddField(StringTable.Get(1043521587), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521587)]));
            ipLed.AddField(StringTable.Get(1043492064), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043492064)]));
            ipLed.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521730)]));
            ipLed.AddField(StringTable.Get(1043521743), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521743)]));
            ipLed.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043522003)]));
            ipLed.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579253)]));
            ipLed.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521943)]));
            ipLed.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579160)]));
            ipLed.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579198)]));
            ipLed.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521920)]));
            ipLed.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579603)]));
            ipLed.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521976)]));
            ipLed.AddField(StringTable.Get(1043521790), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521790)]));
            ipLed.AddField(StringTable.Get(1043526518), DateTime.Now);
            ipLed.AddField(StringTable.Get(1043579587), strAccnt1);
            ipLed.AddField(StringTable.Get(1043579632), strAccnt2);
            ipLed.AddField(StringTable.Get(1043579620), strAccnt3);
            ipLed.AddField(StringTable.Get(1043579544), strAccnt4);
            ipLed.AddField(StringTable.Get(1043579534), strAccnt5);
            ipLed.AddField(StringTable.Get(1043579582), str_accnt_code);
            ipLed.AddField(StringTable.Get(1043579566), strAccnt6);
            ipLed.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579296)]));
            ipLed.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043475626)]));
            ipLed.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043474062)]));
            ipLed.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521866)]));
            ipLed.AddField(StringTable.Get(1043521896), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521896)]));
            ipLed.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(tbl_row_dtls[StringTable.Get(1043521814)]));
            ipLed.AddField(StringTable.Get(1043593664), str_dist_mode);
            ipLed.EndBatch();

            int dtl_indx = 0;
            // In any distribution mode other than the compared value, the detail table is rebuilt
            // empty and filled by DistributeAmountsByRate from the lines and the header amount. In
            // the compared mode, the detail table sent with the request is kept.
            if (str_dist_mode != StringTable.Get(1043513754))
            {
                ResetDetailTables();
                JsonQueryService.DistributeAmountsByRate(tbl_lines, ref this.m_tbAccntDtlsOriginal, this.m_tbAccntDtlsOriginal, decimal.Zero, ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521866)]), objXDS);
            }

            foreach (DataRow dr4 in tbl_lines.Rows)
            {
                dtl_indx++;
                // The line key joins the reference, the user, DateTime.Now.Ticks and the 1-based
                // line index with a separator. The index keeps keys distinct when two lines are
                // stamped in the same tick; the third line, for example, ends in 3.
                string str_line_key = local_reference_number + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + dtl_indx.ToString();
                string str_line_accnt = ValueConverter.ToText(dr4[StringTable.Get(1043522190)]);
                string str_line_side = ValueConverter.ToText(dr4[StringTable.Get(1043522120)]);
                decimal dec_line_amt = ValueConverter.ToDecimal(dr4[StringTable.Get(1043521770)]);
                string str_line_type = ValueConverter.ToText(dr4[StringTable.Get(1043521749)]);
                decimal dec_line_rate = ValueConverter.ToDecimal(dr4[StringTable.Get(1043495082)]);

                ipLed.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043489061));
                ipLed.AddField(StringTable.Get(1043514087), str_line_key);
                ipLed.AddField(StringTable.Get(1043527925), dtl_indx);
                ipLed.AddField(StringTable.Get(1043514066), local_reference_number);
                ipLed.AddField(StringTable.Get(1043522190), ValueConverter.ToText(dr4[StringTable.Get(1043522190)]));
                ipLed.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(dr4[StringTable.Get(1043521770)]));
                ipLed.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(dr4[StringTable.Get(1043579485)]));
                ipLed.AddField(StringTable.Get(1043522120), ValueConverter.ToText(dr4[StringTable.Get(1043522120)]));
                ipLed.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(dr4[StringTable.Get(1043522150)]));
                ipLed.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(dr4[StringTable.Get(1043522078)]));
                ipLed.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(dr4[StringTable.Get(1043516129)]));
                ipLed.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(dr4[StringTable.Get(1043521920)]));
                ipLed.AddField(StringTable.Get(1043526518), DateTime.Now);
                ipLed.AddField(StringTable.Get(1043579422), ValueConverter.ToText(dr4[StringTable.Get(1043579422)]));
                ipLed.AddField(StringTable.Get(1043522084), ValueConverter.ToText(dr4[StringTable.Get(1043522084)]));
                ipLed.AddField(StringTable.Get(1043495082), dec_line_rate);
                // In the compared distribution mode, the two detail link fields are stored empty;
                // otherwise they are copied from the line.
                if (str_dist_mode == StringTable.Get(1043513754))
                {
                    ipLed.AddField(StringTable.Get(1043595023), string.Empty);
                    ipLed.AddField(StringTable.Get(1043591337), string.Empty);
                }
                else
                {
                    ipLed.AddField(StringTable.Get(1043595023), ValueConverter.ToText(dr4[StringTable.Get(1043595023)]));
                    ipLed.AddField(StringTable.Get(1043591337), ValueConverter.ToText(dr4[StringTable.Get(1043591337)]));
                }
                ipLed.AddField(StringTable.Get(1043595070), ValueConverter.ToDecimal(dr4[StringTable.Get(1043595070)]));
                ipLed.EndBatch();

                // The line amount goes to QueueFlaggedRecord negated; when the edit path drops a
                // stored line, it passes that line's amount with the opposite sign.
                objSales.QueueFlaggedRecord(str_line_accnt, str_party_code, str_line_side, decimal.MinusOne * dec_line_amt, dec_line_rate, str_line_type, false, ref ipLed);
                if (str_dist_mode != StringTable.Get(1043513754))
                {
                    // Each line's detail amount is added in full, with an old amount of zero, to
                    // the matching row of the distributed detail table.
                    AdjustDetailAmount(ValueConverter.ToText(dr4[StringTable.Get(1043595023)]), ValueConverter.ToDecimal(dr4[StringTable.Get(1043595070)]), decimal.Zero);
                }
                if (str_dist_mode == StringTable.Get(1043513754))
                {
                    objSales.QueueDatedTypeRecord(str_line_key, local_reference_number, dtEntryDate, str_tsnc_type, ValueConverter.ToText(dr4[StringTable.Get(1043521749)]), str_party_code, ValueConverter.ToText(dr4[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(dr4[StringTable.Get(1043521770)]), ValueConverter.ToText(dr4[StringTable.Get(1043522120)]), dec_line_rate, ref ipLed);
                }
                else
                {
                    objSales.QueueLineRecord(str_line_key, local_reference_number, ValueConverter.ToText(dr4[StringTable.Get(1043591337)]), str_tsnc_type, str_party_code, ValueConverter.ToText(dr4[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(dr4[StringTable.Get(1043521770)]), ValueConverter.ToText(dr4[StringTable.Get(1043522120)]), dec_line_rate, ref ipLed);
                }
            }

            // Detail posting runs after all line batches are queued. The compared mode reconciles
            // against the detail table sent with the request; other modes reconcile against the
            // distributed one.
            if (str_dist_mode == StringTable.Get(1043513754))
            {
                PostDetailChanges(ref ipLed, local_reference_number);
            }
            else
            {
                PostDistributedDetails(ref ipLed, local_reference_number, tbl_lines, this.m_tbAccntDtlsOriginal, decimal.Zero, ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043521866)]), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521896)]));
            }

            // A paid entry is queued only for a non-zero paid amount, against the fourth setting
            // account.
            if (dec_paid_amt != decimal.Zero)
            {
                objSales.QueueAddEntry(local_reference_number, strAccnt4, dtEntryDate, str_tsnc_type, dec_paid_amt, str_pay_accnt, str_party_code, StringTable.Get(1043593719), ref ipLed);
            }

            // Journal lines are numbered from 1, and each write below receives journal_line by ref
            // so numbering continues across the category lines and the fixed lines.
            int journal_line = 1;
            objJournal.SetFields(local_reference_number, dtEntryDate, str_party_code, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), str_remarks);
            // Combined lookup mode writes the category lines on the same side as most of the fixed
            // lines below; the other mode uses another category on the side of the deduction line.
            if (AccountLookup.CurrentMode == AccountLookup.LookupMode.Combined)
            {
                WriteCategoryJournalLines(str_tsnc_type, local_reference_number, StringTable.Get(1043489494), StringTable.Get(1043513410), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521896)]), dec_deduct_amt, ref journal_line, ref objJournal, ref ipLed);
            }
            else
            {
                WriteCategoryJournalLines(str_tsnc_type, local_reference_number, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(tbl_row_dtls[StringTable.Get(1043521896)]), dec_deduct_amt, ref journal_line, ref objJournal, ref ipLed);
            }
            objJournal.WriteAmountLine(strAccnt5, StringTable.Get(1043513362), dec_deduct_amt, ref journal_line, ref ipLed);
            objJournal.WriteAmountLine(strAccnt1, StringTable.Get(1043513410), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579198)]), ref journal_line, ref ipLed);
            objJournal.WriteAmountLine(strAccnt4, StringTable.Get(1043513410), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579296)]), ref journal_line, ref ipLed);
            objJournal.WriteConditionalLines(strAccnt2, strAccnt3, StringTable.Get(1043513410), StringTable.Get(1043513362), ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(tbl_row_dtls[StringTable.Get(1043521814)]), ref journal_line, ref ipLed);
            decimal dec_extra_amt = ValueConverter.ToDecimal(tbl_row_dtls[StringTable.Get(1043474062)]);
            objJournal.WriteAmountLine(str_accnt_code, StringTable.Get(1043513410), dec_accnt_amt, ref journal_line, ref ipLed);
            objJournal.WriteAmountLine(strAccnt6, StringTable.Get(1043513410), dec_extra_amt, ref journal_line, ref ipLed);

            string errTxt = string.Empty;
            // Execute runs every queued batch of the transaction, and zero means success. Only
            // then is the audit entry written and the reference returned under
            // TextConstants.SecondaryKey; any other result returns the error text under
            // TextConstants.TertiaryKey.
            int exeResult = ipLed.Execute(out errTxt);
            ipLed = null;

            if (exeResult == 0)
            {
                AuditLogger objAudit = new AuditLogger();
                objAudit.WriteStatusEntry(AuditLogger.StatusCode.Completed, str_tsnc_type, StringTable.Get(1043593724), string.Empty, local_reference_number, AuditLogger.SortOrder.Added, AccessChecker.ModuleName, string.Empty, str_audit_note, AppConfig.SystemUserName, DateTime.Now);
                displayMsg = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, local_reference_number);
            }
            else
            {
                displayMsg = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errTxt);
            }
        }
        else if (edittagcg == ValueConverter.EditMode)
        {
            if (!objLoVoucher.HasAccess(StringTable.Get(1043478074), AccessChecker.PostingMode.Modify, out localErrMsg))
            {
                displayMsg = StringTable.Get(1043521496) + localErrMsg;
                return displayMsg;
            }

            drEditHeader = tbl_header.Rows[0];
            edit_reference_number = ValueConverter.ToText(drEditHeader[StringTable.Get(1043516248)]);
            // Edit mode updates the header row matched by the old reference, so the reference
            // itself can change: the new value is written to the key field while the condition
            // uses the old one.
            string str_old_reference = ValueConverter.ToText(drEditHeader[StringTable.Get(1043526991)]);
            DateTime dtEntryDate = ValueConverter.ToDateTime(drEditHeader[StringTable.Get(1043514035)]);
            string str_party_code = ValueConverter.ToText(drEditHeader[StringTable.Get(1043529480)]);
            string str_remarks = ValueConverter.ToText(drEditHeader[StringTable.Get(1043514025)]);
            string strAccnt1 = objAccounts.GetSettingAccount(StringTable.Get(1043593328));
            string strAccnt2 = objAccounts.GetSettingAccount(StringTable.Get(1043593319));
            string strAccnt3 = objAccounts.GetSettingAccount(StringTable.Get(1043579329));
            string strAccnt4 = objAccounts.GetSettingAccount(StringTable.Get(1043593236));
            string strAccnt5 = objAccounts.GetSettingAccount(StringTable.Get(1043593231));
            string strAccnt6 = objAccounts.GetSettingAccount(StringTable.Get(1043593276));
            string str_accnt_code = ValueConverter.ToText(drEditHeader[StringTable.Get(1043579271)]);
            decimal dec_accnt_amt = ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579319)]);
            ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521967)]);
            decimal dec_deduct_amt = ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521932)]);
            string str_pay_accnt = ValueConverter.ToText(drEditHeader[StringTable.Get(1043521571)]);
            decimal dec_paid_amt = ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579296)]);
            decimal dec_prev_paid_amt = ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043593631)]);
            string str_tsnc_type = ValueConverter.ToText(drEditHeader[StringTable.Get(1043521749)]);
            string str_audit_note = ValueConverter.ToText(drEditHeader[StringTable.Get(1043527082)]);
            string str_dist_mode = ValueConverter.ToText(drEditHeader[StringTable.Get(1043593680)]);

            // The paying account is checked only when the paid amount has grown: with 100 paid
            // before, 80 now skips the check, while 150 now checks for 150.
            if (dec_paid_amt != decimal.Zero && dec_paid_amt > dec_prev_paid_amt && !objSales.HasSufficientBalance(str_pay_accnt, dec_paid_amt, str_party_code))
            {
                displayMsg = StringTable.Get(1043473811) + str_pay_accnt + StringTable.Get(1043473800);
                return displayMsg;
            }

            ipLedEdit = new CommandBuilder();
            ipLedEdit.BeginTransaction();
            ipLedEdit.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043488832));
            ipLedEdit.AddField(StringTable.Get(1043514066), edit_reference_number);
            ipLedEdit.AddField(StringTable.Get(1043529535), ValueConverter.ToText(drEditHeader[StringTable.Get(1043529535)]));
            ipLedEdit.AddField(StringTable.Get(1043521627), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521627)]));
            ipLedEdit.AddField(StringTable.Get(1043529518), ValueConverter.ToDateTime(drEditHeader[StringTable.Get(1043529518)]));
            ipLedEdit.AddField(StringTable.Get(1043521749), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521749)]));
            ipLedEdit.AddField(StringTable.Get(1043521587), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521587)]));
            ipLedEdit.AddField(StringTable.Get(1043492064), ValueConverter.ToText(drEditHeader[StringTable.Get(1043492064)]));
            ipLedEdit.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521730)]));
            ipLedEdit.AddField(StringTable.Get(1043521743), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521743)]));
            ipLedEdit.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043522003)]));
            ipLedEdit.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579253)]));
            ipLedEdit.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521943)]));
            ipLedEdit.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579160)]));
            ipLedEdit.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579198)]));
            ipLedEdit.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521920)]));
            ipLedEdit.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579603)]));
            ipLedEdit.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521976)]));
            ipLedEdit.AddField(StringTable.Get(1043521790), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521790)]));
            ipLedEdit.AddField(StringTable.Get(1043526518), DateTime.Now);
            ipLedEdit.AddField(StringTable.Get(1043579587), strAccnt1);
            ipLedEdit.AddField(StringTable.Get(1043579632), strAccnt2);
            ipLedEdit.AddField(StringTable.Get(1043579620), strAccnt3);
            ipLedEdit.AddField(StringTable.Get(1043579544), strAccnt4);
            ipLedEdit.AddField(StringTable.Get(1043579534), strAccnt5);
            ipLedEdit.AddField(StringTable.Get(1043579582), str_accnt_code);
            ipLedEdit.AddField(StringTable.Get(1043579566), strAccnt6);
            ipLedEdit.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579296)]));
            ipLedEdit.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043475626)]));
            ipLedEdit.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043474062)]));
            ipLedEdit.AddField(StringTable.Get(1043593664), str_dist_mode);
            ipLedEdit.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521866)]));
            ipLedEdit.AddField(StringTable.Get(1043521896), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521896)]));
            ipLedEdit.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(drEditHeader[StringTable.Get(1043521814)]));
            ipLedEdit.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), str_old_reference, string.Empty);
            ipLedEdit.EndBatch();

            // xdsV serves the distribution call first and then the query for the stored lines of
            // the old reference.
            Pelvonor.Database.XData xdsV = new Pelvonor.Database.XData(DatabaseContext.Connection);
            if (str_dist_mode != StringTable.Get(1043513754))
            {
                ResetDetailTables();
                JsonQueryService.DistributeAmountsByRate(tbl_lines, ref this.m_tbAccntDtlsOriginal, this.m_tbAccntDtlsOriginal, decimal.Zero, ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521866)]), xdsV);
            }

            // The stored lines of the old reference are loaded so that dropped, changed and new
            // lines can be told apart; a failed load returns before Execute, so nothing queued so
            // far is run.
            xdsV.SQLCommand = StringTable.Get(1043593650);
            xdsV.AddParameter(StringTable.Get(1043515707), str_old_reference);
            DataTable tbl_voucher = null;
            if (xdsV.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref tbl_voucher, out errMsg, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errMsg);
            }

            if (tbl_voucher != null)
            {
                // A stored line whose key is absent from the request has been dropped. Its flagged
                // record is queued with the stored amount un-negated, its balance is reversed by
                // QueueLineReversal, a status record is queued according to the mode, and the line
                // itself is deleted.
                foreach (DataRow dr1 in tbl_voucher.Rows)
                {
                    string str_line_key = ValueConverter.ToText(dr1[StringTable.Get(1043514087)]);
                    if (ValueConverter.IndexOfRow(tbl_lines, StringTable.Get(1043514087), str_line_key) == -1)
                    {
                        ValueConverter.ToDecimal(ValueConverter.FindRow(tbl_voucher, StringTable.Get(1043514087), str_line_key)[StringTable.Get(1043521770)]);
                        string str_old_type = ValueConverter.ToText(dr1[StringTable.Get(1043521749)]);
                        decimal dec_old_rate = ValueConverter.ToDecimal(dr1[StringTable.Get(1043495082)]);
                        objSales.QueueFlaggedRecord(ValueConverter.ToText(dr1[StringTable.Get(1043522190)]), str_party_code, ValueConverter.ToText(dr1[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(dr1[StringTable.Get(1043521770)]), dec_old_rate, str_old_type, false, ref ipLedEdit);
                        QueueLineReversal(ValueConverter.ToText(dr1[StringTable.Get(1043514087)]), str_old_reference, ref ipLedEdit);
                        if (str_dist_mode == StringTable.Get(1043513754))
                        {
                            objSales.QueueZeroedStatusRecord(str_line_key, ValueConverter.ToText(dr1[StringTable.Get(1043514066)]), ValueConverter.ToText(dr1[StringTable.Get(1043522190)]), ref ipLedEdit);
                        }
                        else
                        {
                            objSales.QueueSimpleRecord(str_line_key, ValueConverter.ToText(dr1[StringTable.Get(1043514066)]), ValueConverter.ToText(dr1[StringTable.Get(1043591337)]), ValueConverter.ToText(dr1[StringTable.Get(1043522190)]), ref ipLedEdit);
                        }
                        ipLedEdit.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043489061));
                        ipLedEdit.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), str_line_key, string.Empty);
                        ipLedEdit.EndBatch();
                    }
                }
            }

            // maxDTLIndex renumbers every incoming line from 1 in request order, unchanged lines
            // included, so sequence numbers stay contiguous after deletions.
            int maxDTLIndex = 1;
            foreach (DataRow dr2 in tbl_lines.Rows)
            {
                string str22 = ValueConverter.ToText(dr2[StringTable.Get(1043527328)]);
                // The row's status column selects updated lines, new lines or, for any other
                // value, lines that only need renumbering and reattaching to the possibly new
                // reference.
                if (ValueConverter.ToText(dr2[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260)))
                {
                    DataRow dr3 = ValueConverter.FindRow(tbl_voucher, StringTable.Get(1043514087), str22);
                    ValueConverter.ToText(dr2[StringTable.Get(1043579422)]);
                    ValueConverter.ToText(dr3[StringTable.Get(1043522190)]);
                    string str_line_accnt = ValueConverter.ToText(dr2[StringTable.Get(1043522190)]);
                    ValueConverter.ToText(dr3[StringTable.Get(1043522120)]);
                    string str_line_side = ValueConverter.ToText(dr2[StringTable.Get(1043522120)]);
                    ValueConverter.ToDecimal(dr3[StringTable.Get(1043521770)]);
                    decimal dec_line_amt = ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]);
                    string str_line_type = ValueConverter.ToText(dr2[StringTable.Get(1043521749)]);
                    decimal dec_line_rate = ValueConverter.ToDecimal(dr2[StringTable.Get(1043495082)]);
                    ValueConverter.ToDecimal(dr3[StringTable.Get(1043495082)]);

                    ipLedEdit.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043489061));
                    ipLedEdit.AddField(StringTable.Get(1043514087), str22);
                    ipLedEdit.AddField(StringTable.Get(1043527925), maxDTLIndex);
                    ipLedEdit.AddField(StringTable.Get(1043514066), edit_reference_number);
                    ipLedEdit.AddField(StringTable.Get(1043522190), ValueConverter.ToText(dr2[StringTable.Get(1043522190)]));
                    ipLedEdit.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]));
                    ipLedEdit.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(dr2[StringTable.Get(1043579485)]));
                    ipLedEdit.AddField(StringTable.Get(1043522120), ValueConverter.ToText(dr2[StringTable.Get(1043522120)]));
                    ipLedEdit.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(dr2[StringTable.Get(1043522150)]));
                    ipLedEdit.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(dr2[StringTable.Get(1043522078)]));
                    ipLedEdit.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(dr2[StringTable.Get(1043516129)]));
                    ipLedEdit.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521920)]));
                    ipLedEdit.AddField(StringTable.Get(1043526518), DateTime.Now);
                    ipLedEdit.AddField(StringTable.Get(1043579422), ValueConverter.ToText(dr2[StringTable.Get(1043579422)]));
                    ipLedEdit.AddField(StringTable.Get(1043522084), ValueConverter.ToText(dr2[StringTable.Get(1043522084)]));
                    ipLedEdit.AddField(StringTable.Get(1043495082), dec_line_rate);
                    ipLedEdit.AddField(StringTable.Get(1043595023), ValueConverter.ToText(dr2[StringTable.Get(1043595023)]));
                    ipLedEdit.AddField(StringTable.Get(1043591337), ValueConverter.ToText(dr2[StringTable.Get(1043591337)]));
                    ipLedEdit.AddField(StringTable.Get(1043595070), ValueConverter.ToDecimal(dr2[StringTable.Get(1043595070)]));
                    // The update is matched on the line's existing key, which is also written back
                    // unchanged.
                    ipLedEdit.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), str22, string.Empty);
                    ipLedEdit.EndBatch();

                    objSales.QueueFlaggedRecord(str_line_accnt, str_party_code, str_line_side, decimal.MinusOne * dec_line_amt, dec_line_rate, str_line_type, false, ref ipLedEdit);
                    if (str_dist_mode != StringTable.Get(1043513754))
                    {
                        // Changed lines add their new detail amount minus the old one, read from
                        // the column added to the lines table earlier, to the matching detail row.
                        AdjustDetailAmount(ValueConverter.ToText(dr2[StringTable.Get(1043595023)]), ValueConverter.ToDecimal(dr2[StringTable.Get(1043595070)]), ValueConverter.ToDecimal(dr2[StringTable.Get(1043593283)]));
                    }
                    if (str_dist_mode == StringTable.Get(1043513754))
                    {
                        objSales.QueueDatedTypeRecord(ValueConverter.ToText(dr2[StringTable.Get(1043514087)]), edit_reference_number, dtEntryDate, str_tsnc_type, str_line_type, str_party_code, ValueConverter.ToText(dr2[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]), ValueConverter.ToText(dr2[StringTable.Get(1043522120)]), dec_line_rate, ref ipLedEdit);
                    }
                    else
                    {
                        objSales.QueueLineRecord(str22, edit_reference_number, ValueConverter.ToText(dr2[StringTable.Get(1043591337)]), str_tsnc_type, str_party_code, ValueConverter.ToText(dr2[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]), ValueConverter.ToText(dr2[StringTable.Get(1043522120)]), dec_line_rate, ref ipLedEdit);
                    }
                }
                else if (ValueConverter.ToText(dr2[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240)))
                {
                    // New lines get a fresh key built as in add mode but from maxDTLIndex, so the
                    // key's index part matches the line's sequence number.
                    string str_new_key = edit_reference_number + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + maxDTLIndex.ToString();
                    string str_line_accnt = ValueConverter.ToText(dr2[StringTable.Get(1043522190)]);
                    string str_line_side = ValueConverter.ToText(dr2[StringTable.Get(1043522120)]);
                    decimal dec_line_amt = ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]);
                    string str_line_type = ValueConverter.ToText(dr2[StringTable.Get(1043521749)]);
                    decimal dec_line_rate = ValueConverter.ToDecimal(dr2[StringTable.Get(1043495082)]);

                    ipLedEdit.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043489061));
                    ipLedEdit.AddField(StringTable.Get(1043514087), str_new_key);
                    ipLedEdit.AddField(StringTable.Get(1043527925), maxDTLIndex);
                    ipLedEdit.AddField(StringTable.Get(1043514066), edit_reference_number);
                    ipLedEdit.AddField(StringTable.Get(1043522190), ValueConverter.ToText(dr2[StringTable.Get(1043522190)]));
                    ipLedEdit.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]));
                    ipLedEdit.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(dr2[StringTable.Get(1043579485)]));
                    ipLedEdit.AddField(StringTable.Get(1043522120), ValueConverter.ToText(dr2[StringTable.Get(1043522120)]));
                    ipLedEdit.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(dr2[StringTable.Get(1043522150)]));
                    ipLedEdit.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(dr2[StringTable.Get(1043522078)]));
                    ipLedEdit.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(dr2[StringTable.Get(1043516129)]));
                    ipLedEdit.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521920)]));
                    ipLedEdit.AddField(StringTable.Get(1043526518), DateTime.Now);
                    ipLedEdit.AddField(StringTable.Get(1043522084), ValueConverter.ToText(dr2[StringTable.Get(1043522084)]));
                    ipLedEdit.EndBatch();

                    objSales.QueueFlaggedRecord(str_line_accnt, str_party_code, str_line_side, decimal.MinusOne * dec_line_amt, dec_line_rate, str_line_type, false, ref ipLedEdit);
                    if (str_dist_mode != StringTable.Get(1043513754))
                    {
                        // New lines add their full detail amount, as in add mode.
                        AdjustDetailAmount(ValueConverter.ToText(dr2[StringTable.Get(1043595023)]), ValueConverter.ToDecimal(dr2[StringTable.Get(1043595070)]), decimal.Zero);
                    }
                    if (str_dist_mode == StringTable.Get(1043513754))
                    {
                        objSales.QueueDatedTypeRecord(str_new_key, edit_reference_number, dtEntryDate, str_tsnc_type, str_line_type, str_party_code, ValueConverter.ToText(dr2[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]), ValueConverter.ToText(dr2[StringTable.Get(1043522120)]), dec_line_rate, ref ipLedEdit);
                    }
                    else
                    {
                        objSales.QueueLineRecord(str_new_key, edit_reference_number, ValueConverter.ToText(dr2[StringTable.Get(1043591337)]), str_tsnc_type, str_party_code, ValueConverter.ToText(dr2[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(dr2[StringTable.Get(1043521770)]), ValueConverter.ToText(dr2[StringTable.Get(1043522120)]), dec_line_rate, ref ipLedEdit);
                    }
                }
                else
                {
                    // Lines with any other status only get their sequence number and reference
                    // rewritten; their amounts and sales records stay as stored.
                    ipLedEdit.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043489061));
                    ipLedEdit.AddField(StringTable.Get(1043527925), maxDTLIndex);
                    ipLedEdit.AddField(StringTable.Get(1043514066), edit_reference_number);
                    ipLedEdit.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), str22, string.Empty);
                    ipLedEdit.EndBatch();
                }
                maxDTLIndex++;
            }

            if (str_dist_mode == StringTable.Get(1043513754))
            {
                // As in add mode, detail posting runs after every line batch and uses the edited
                // reference.
                PostDetailChanges(ref ipLedEdit, edit_reference_number);
            }
            else
            {
                PostDistributedDetails(ref ipLedEdit, edit_reference_number, tbl_lines, this.m_tbAccntDtlsOriginal, decimal.Zero, ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043521866)]), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521896)]));
            }

            // QueueRemoveEntries for the old reference is queued before the paid entry, if any, is
            // added under the edited reference.
            objSales.QueueRemoveEntries(str_old_reference, str_tsnc_type, ref ipLedEdit);
            if (dec_paid_amt != decimal.Zero)
            {
                objSales.QueueAddEntry(edit_reference_number, strAccnt4, dtEntryDate, str_tsnc_type, dec_paid_amt, str_pay_accnt, str_party_code, StringTable.Get(1043593719), ref ipLedEdit);
            }

            int journal_line = 1;
            objJournal.SetFields(edit_reference_number, dtEntryDate, str_party_code, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), str_remarks);
            // WriteTwoFieldRecord with the old reference and the party is queued before any new
            // journal line is written.
            objJournal.WriteTwoFieldRecord(str_old_reference, str_party_code, ref ipLedEdit);
            if (AccountLookup.CurrentMode == AccountLookup.LookupMode.Combined)
            {
                WriteCategoryJournalLines(str_tsnc_type, edit_reference_number, StringTable.Get(1043489494), StringTable.Get(1043513410), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521896)]), dec_deduct_amt, ref journal_line, ref objJournal, ref ipLedEdit);
            }
            else
            {
                WriteCategoryJournalLines(str_tsnc_type, edit_reference_number, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(drEditHeader[StringTable.Get(1043521896)]), dec_deduct_amt, ref journal_line, ref objJournal, ref ipLedEdit);
            }
            objJournal.WriteAmountLine(strAccnt5, StringTable.Get(1043513362), dec_deduct_amt, ref journal_line, ref ipLedEdit);
            objJournal.WriteAmountLine(strAccnt1, StringTable.Get(1043513410), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579198)]), ref journal_line, ref ipLedEdit);
            objJournal.WriteAmountLine(strAccnt4, StringTable.Get(1043513410), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579296)]), ref journal_line, ref ipLedEdit);
            objJournal.WriteConditionalLines(strAccnt2, strAccnt3, StringTable.Get(1043513410), StringTable.Get(1043513362), ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(drEditHeader[StringTable.Get(1043521814)]), ref journal_line, ref ipLedEdit);
            decimal dec_extra_amt = ValueConverter.ToDecimal(drEditHeader[StringTable.Get(1043474062)]);
            objJournal.WriteAmountLine(str_accnt_code, StringTable.Get(1043513410), dec_accnt_amt, ref journal_line, ref ipLedEdit);
            objJournal.WriteAmountLine(strAccnt6, StringTable.Get(1043513410), dec_extra_amt, ref journal_line, ref ipLedEdit);

            string errTxt = string.Empty;
            // Execute and audit handling is the same as in add mode, with the modified sort order
            // in the audit entry and the edited reference in the reply.
            int exeResult = ipLedEdit.Execute(out errTxt);
            ipLedEdit = null;

            if (exeResult == 0)
            {
                AuditLogger objAudit = new AuditLogger();
                objAudit.WriteStatusEntry(AuditLogger.StatusCode.Completed, str_tsnc_type, StringTable.Get(1043593886), string.Empty, edit_reference_number, AuditLogger.SortOrder.Modified, AccessChecker.ModuleName, string.Empty, str_audit_note, AppConfig.SystemUserName, DateTime.Now);
                displayMsg = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, edit_reference_number);
            }
            else
            {
                displayMsg = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errTxt);
            }
        }

        return displayMsg;
    }

    /// <summary>
    /// Deletes each listed voucher in its own transaction and returns the encrypted list of the
    /// ones that failed. A non-empty status check result refuses the whole request before anything
    /// is deleted. One entry's failure does not stop the others: it is added to the failed table
    /// with status 1 and its error text, while successes are audited, so an empty failed table
    /// means every entry was deleted.
    /// </summary>
    public string DeleteLedgerEntries(string json_string)
    {
        CommandBuilder ipLed;
        DataTable dtblFailed;
        string str_ref_number;
        DataRow drFailed;
        string return_value = string.Empty;
        DataSet ds = new DataSet(StringTable.Get(1043516645));
        RemoteInvoker objLoDatabase = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet dsDatasetFromJson = JsonConvert.DeserializeObject<DataSet>(objLoDatabase.DecryptText(json_string, true));
        DataTable tbl_entries = dsDatasetFromJson.Tables[StringTable.Get(1043527194)];
        // The failed table has reference, status and message columns, and it is returned even when
        // empty.
        dtblFailed = new DataTable(StringTable.Get(1043527177));
        dtblFailed.Columns.Add(StringTable.Get(1043516248));
        dtblFailed.Columns.Add(StringTable.Get(1043527249));
        dtblFailed.Columns.Add(StringTable.Get(1043527210));

        string rsCheck = CheckRecordStatus(tbl_entries, StringTable.Get(1043495646));
        if (rsCheck != string.Empty)
        {
            return rsCheck;
        }

        foreach (DataRow dr2 in tbl_entries.Rows)
        {
            str_ref_number = ValueConverter.ToText(dr2[StringTable.Get(1043516248)]);
            string str_module_code = StringTable.Get(1043514331);
            string str_audit_note = ValueConverter.ToText(dr2[StringTable.Get(1043527082)]);
            ipLed = new CommandBuilder();
            ipLed.BeginTransaction();
            // Detail balances are reversed and their rows queued for deletion first; the lines and
            // the header of the reference follow.
            QueueDetailRemoval(ref ipLed, str_ref_number);
            ipLed.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043489061));
            ipLed.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), str_ref_number, string.Empty);
            ipLed.EndBatch();
            ipLed.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043488832));
            ipLed.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), str_ref_number, string.Empty);
            ipLed.EndBatch();
            JournalEntryWriter objJournal = new JournalEntryWriter();
            // The journal record is written with the system user name in the place where the edit
            // path passes the party code.
            objJournal.WriteTwoFieldRecord(str_ref_number, AppConfig.SystemUserName, ref ipLed);
            string errTxt = string.Empty;
            int exeResult = ipLed.Execute(out errTxt);
            ipLed = null;
            if (exeResult == 0)
            {
                AuditLogger objAudit = new AuditLogger();
                objAudit.WriteStatusEntry(AuditLogger.StatusCode.Completed, str_module_code, StringTable.Get(1043593915), string.Empty, str_ref_number, AuditLogger.SortOrder.Removed, AccessChecker.ModuleName, string.Empty, str_audit_note, AppConfig.SystemUserName, DateTime.Now);
            }
            else
            {
                drFailed = dtblFailed.NewRow();
                drFailed[StringTable.Get(1043516248)] = str_ref_number;
                drFailed[StringTable.Get(1043527249)] = 1;
                drFailed[StringTable.Get(1043527210)] = errTxt;
                dtblFailed.Rows.Add(drFailed);
            }
        }

        ds.Tables.Add(dtblFailed);
        return_value = JsonConvert.SerializeObject(ds, Formatting.Indented);
        string return_value_enc = objLoDatabase.EncryptText(return_value, true);
        return StringTable.Get(1043516894) + return_value_enc;
    }

    /// <summary>
    /// Reverses every stored detail amount of a reference by accumulating it times −1 under the
    /// fixed balance type, then queues one delete of that reference's detail rows. If the read
    /// fails, nothing is queued here, but the caller still deletes the lines and the header.
    /// </summary>
    private void QueueDetailRemoval(ref CommandBuilder p_ipLed, string p_strRefNumber)
    {
        string str_accnt_number = string.Empty;
        string str_query = string.Empty;
        decimal memb_amts;
        memb_amts = 0;
        string str_bal_type = StringTable.Get(1043513900);
        BalanceAccumulator gnLed = new BalanceAccumulator();
        str_query = StringTable.Get(1043593815);
        DataTable dtbl3 = null;
        p_ipLed.StartBatch(CommandBuilder.CommandKind.Query);
        p_ipLed.SetFilter(str_query);
        p_ipLed.AddField(StringTable.Get(1043595206), p_strRefNumber);
        if (p_ipLed.GetResult(ref dtbl3) > 0)
        {
            return;
        }

        // For example, stored rows A 100 and B 40 accumulate −100 for A and −40 for B.
        foreach (DataRow dr2 in dtbl3.Rows)
        {
            str_accnt_number = ValueConverter.ToText(dr2[StringTable.Get(1043592748)]);
            memb_amts = ValueConverter.ToDecimal(dr2[StringTable.Get(1043594783)]);
            gnLed.Accumulate(str_accnt_number, str_bal_type, memb_amts * decimal.MinusOne, decimal.Zero, ref p_ipLed);
        }

        p_ipLed.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043595248));
        p_ipLed.AddCondition(StringTable.Get(1043593836), StringTable.Get(1043515119), p_strRefNumber, string.Empty);
        p_ipLed.EndBatch();
    }

    #endregion
}
