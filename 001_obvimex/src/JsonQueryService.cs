/*
 * Handles requests that arrive as a string passed through RemoteInvoker.DecryptText and parsed
 * from JSON into a DataSet. Each handler reads its inputs from one named table; most keep the
 * values of the last row. It then runs a parameterized XData query and returns the result tables
 * as indented JSON, passed through EncryptText and put behind a fixed StringTable marker. Every
 * ExecuteSQLQueryToDataTable call here treats a positive return as failure and maps it to an error
 * string or code. Most methods use DatabaseContext.Connection, while the connection field is read
 * by LoadDetailTable and replaced, then closed and nulled, by OpenAndListNames and
 * ProcessConnectionRequest. Two static routines split amounts across rows using a per-id
 * accumulator table.
 */
using obvimex;
using System;
using System.Data;
using System.Reflection;
using System.Web.UI;
using Pelvonor.Database;

/// <summary>
/// Handlers create their own XData and RemoteInvoker on each call, so the only state an instance
/// carries between calls is the connection field.
/// </summary>
internal sealed class JsonQueryService
{
    /// <summary>
    /// Read only by LoadDetailTable, and so by AccumulateTotals. OpenAndListNames and
    /// ProcessConnectionRequest overwrite it with a connection they open themselves and set it to
    /// null when they finish or fail to open. After either of those runs, a detail load on the same
    /// instance sees a null field rather than the connection given at construction.
    /// </summary>
    private XConnection connection;

    /// <summary>
    /// The supplied connection is used only for detail loads; the other handlers ignore it and use
    /// DatabaseContext.Connection.
    /// </summary>
    public JsonQueryService(XConnection Conn)
    {
        this.connection = Conn;
    }

    /// <summary>
    /// Copies DatabaseContext.Connection once, at construction. If that property later returns a
    /// different object, the field still holds the earlier one.
    /// </summary>
    public JsonQueryService()
    {
        this.connection = DatabaseContext.Connection;
    }


    /// <summary>
    /// Runs one query per request row. Each row supplies the command text and a value that is
    /// passed as the first argument of ExecuteSQLQueryToDataTable, where other methods pass a fixed
    /// StringTable name. Result tables are gathered into dsError in row order. The first failing
    /// row returns the fixed error string at once: tables gathered for earlier rows are discarded
    /// and later rows never run. With no rows, the reply is the serialized empty DataSet.
    /// </summary>
    public string ExecuteBatchQueries(string pa_strPsn_)
    {
        string strPdsk = string.Empty;
        string strSQL = string.Empty;
        // Given the same StringTable name that the other handlers give their reply DataSet.
        DataSet dsError = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        // Tables[name] returns null when the request lacks that table, so the request has to
        // contain it before the row loop can run.
        DataSet ds = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true));
        DataTable dt = ds.Tables[StringTable.att(1043516561)];
        string strLtID = string.Empty;
        foreach (DataRow dr in dt.Rows)
        {
            strLtID = ValueConverter.ToText(dr[StringTable.att(1043513544)]);
            strPdsk = ValueConverter.ToText(dr[StringTable.att(1043532607)]);
            // A new XData per row keeps each command text apart. It is built on
            // DatabaseContext.Connection, not on the instance field.
            XData Qdt = new XData(DatabaseContext.Connection);
            DataTable DtTbl = null;
            Qdt.SQLCommand = strPdsk;
            if (Qdt.ExecuteSQLQueryToDataTable(strLtID, ref DtTbl, true) > 0)
            {
                return StringTable.att(1043516722);
            }
            else
            {
                dsError.Tables.Add(DtTbl);
            }
        }
        strSQL = Newtonsoft.Json.JsonConvert.SerializeObject(dsError, Newtonsoft.Json.Formatting.Indented);
        string strResult = clsj.EncryptText(strSQL, true);
        return StringTable.att(1043516894) + strResult;
    }


    /// <summary>
    /// Returns 0 with all outputs zero and no query when the year argument is blank after trimming.
    /// Returns -1 when the query fails. Otherwise it returns 0 with the four amounts and the note
    /// read from the first row. A null year throws at Trim. If the query succeeds but leaves the
    /// table null, the result stays -1 and the outputs stay zero.
    /// </summary>
    public int GetBalanceSummary(string Thn_Ajrn_, string Bln_Msk_, out string strKet, out decimal decJumlahMsk, out decimal decJumlahKlr, out decimal decJumlahPMsk, out decimal decJumlahPklr)
    {
        DataTable dtTkinsdl;
        int intRslt = -1;

        // C# requires every out parameter to be assigned before any return. That is why the note
        // is cleared first and the amounts are zeroed both on the early exit and before the query.
        strKet = string.Empty;

        if (Thn_Ajrn_.Trim().Equals(string.Empty))
        {
            decJumlahMsk = 0;
            decJumlahKlr = 0;
            decJumlahPMsk = 0;
            decJumlahPklr = 0;
            intRslt = 0;
            return intRslt;
        }

        XData Qry = new XData(DatabaseContext.Connection)
        {
            SQLCommand = StringTable.att(1043565436),
        };
        Qry.AddParameter(StringTable.att(1043503529), Bln_Msk_);
        Qry.AddParameter(StringTable.att(1043483537), Thn_Ajrn_);

        dtTkinsdl = null;

        decJumlahMsk = 0;
        decJumlahKlr = 0;
        decJumlahPMsk = 0;
        decJumlahPklr = 0;

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dtTkinsdl, true) > 0)
        {
            return intRslt;
        }

        if (dtTkinsdl != null)
        {
            intRslt = 0;
            // Rows[0] is read without checking the row count, so a non-null result must hold at
            // least one row. Only that first row is used.
            DataRow row = dtTkinsdl.Rows[0];
            decJumlahMsk = ValueConverter.ToDecimal(row[StringTable.att(1043532584)]);
            decJumlahKlr = ValueConverter.ToDecimal(row[StringTable.att(1043543253)]);
            decJumlahPMsk = ValueConverter.ToDecimal(row[StringTable.att(1043543234)]);
            decJumlahPklr = ValueConverter.ToDecimal(row[StringTable.att(1043543247)]);
            strKet = ValueConverter.ToText(row[StringTable.att(1043527441)]);
        }
        dtTkinsdl = null;
        return intRslt;
    }

    /// <summary>
    /// Runs the detail query on the instance field, not on DatabaseContext.Connection, binding the
    /// year, the month and the two keys. On failure it returns -1 and leaves the out table null. On
    /// success it returns 0 and hands back the table the query produced.
    /// </summary>
    private int LoadDetailTable(string Thn_Ajrn_, string Bln_Msk_, string strPssn, string strId_Dfnv_, out DataTable pa_dtdkil)
    {
        string strSQL = string.Empty;
        int intRslt = -1;

        DataTable dtTkinsdtl = null;
        pa_dtdkil = null;

        strSQL = StringTable.att(1043543284);

        XData Qry = new XData(connection)
        {
            SQLCommand = strSQL,
        };

        Qry.AddParameter(StringTable.att(1043543511), Thn_Ajrn_);
        Qry.AddParameter(StringTable.att(1043543517), Bln_Msk_);
        Qry.AddParameter(StringTable.att(1043543499), strPssn);
        Qry.AddParameter(StringTable.att(1043543537), strId_Dfnv_);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dtTkinsdtl, true) > 0)
        {
            return intRslt;
        }
        else
        {
            pa_dtdkil = dtTkinsdtl;
            intRslt = 0;
        }
        return intRslt;
    }

    /// <summary>
    /// Zeroes all twelve ref outputs, loads the detail rows through LoadDetailTable, and files each
    /// row by a type code of 1 to 4 into one group of count, status and amount. Values are
    /// assigned, not added, so when two rows share a code the later row wins. Codes outside 1 to 4
    /// are ignored. The status picks the amount column: 1 takes the first, 2 the second, and any
    /// other status leaves the amount at whatever it last held.
    /// </summary>
    public void AccumulateTotals(string Thn_Ajrn_, string Bln_Msk_, string strPssn, string strId_Dfnv_, ref decimal decJm_wkt_msk, ref decimal decJm_wkt_klr, ref decimal decJm_wkt_knrr, ref decimal decJm_wkt_pnlnrn, ref int intJm_wkt_msk, ref int intJm_wkt_klr, ref int intJm_wkt_pn_msk, ref int intJm_wkt_pnlnrn, ref int intSt_JM, ref int intSt_JK, ref int intSt_JPM, ref int intSt_JPK)
    {
        DataTable dtTmpTkin = null;

        decJm_wkt_msk = 0;
        decJm_wkt_klr = 0;
        decJm_wkt_knrr = 0;
        decJm_wkt_pnlnrn = 0;
        intJm_wkt_msk = 0;
        intJm_wkt_klr = 0;
        intJm_wkt_pn_msk = 0;
        intJm_wkt_pnlnrn = 0;
        intSt_JM = 0;
        intSt_JK = 0;
        intSt_JPM = 0;
        intSt_JPK = 0;

        this.LoadDetailTable(Thn_Ajrn_, Bln_Msk_, strPssn, strId_Dfnv_, out dtTmpTkin);

        foreach (DataRow row in dtTmpTkin.Rows)
        {
            // Example: a row with code 2 and status 2 sets intJm_wkt_klr and intSt_JK from the
            // shared count and status columns and takes decJm_wkt_klr from the second amount
            // column. A row with code 2 and status 3 sets the count and status but leaves
            // decJm_wkt_klr unchanged.
            switch (ValueConverter.ToInt(row[StringTable.att(1043543551)]))
            {
                case 1:
                    intJm_wkt_msk = ValueConverter.ToInt(row[StringTable.att(1043494796)]);
                    intSt_JM = ValueConverter.ToInt(row[StringTable.att(1043494737)]);
                    if (intSt_JM == 1)
                    {
                        decJm_wkt_msk = ValueConverter.ToDecimal(row[StringTable.att(1043494775)]);
                    }
                    else if (intSt_JM == 2)
                    {
                        decJm_wkt_msk = ValueConverter.ToDecimal(row[StringTable.att(1043494672)]);
                    }

                    break;

                case 2:
                    intJm_wkt_klr = ValueConverter.ToInt(row[StringTable.att(1043494796)]);
                    intSt_JK = ValueConverter.ToInt(row[StringTable.att(1043494737)]);
                    if (intSt_JK == 1)
                    {
                        decJm_wkt_klr = ValueConverter.ToDecimal(row[StringTable.att(1043494775)]);
                    }
                    else if (intSt_JK == 2)
                    {
                        decJm_wkt_klr = ValueConverter.ToDecimal(row[StringTable.att(1043494672)]);
                    }

                    break;

                // Code 3 feeds decJm_wkt_knrr with its count in intJm_wkt_pn_msk. Code 4 feeds
                // decJm_wkt_pnlnrn with its count in intJm_wkt_pnlnrn.
                case 3:
                    intJm_wkt_pn_msk = ValueConverter.ToInt(row[StringTable.att(1043494796)]);
                    intSt_JPM = ValueConverter.ToInt(row[StringTable.att(1043494737)]);
                    if (intSt_JPM == 1)
                    {
                        decJm_wkt_knrr = ValueConverter.ToDecimal(row[StringTable.att(1043494775)]);
                    }
                    else if (intSt_JPM == 2)
                    {
                        decJm_wkt_knrr = ValueConverter.ToDecimal(row[StringTable.att(1043494672)]);
                    }

                    break;

                case 4:
                    intJm_wkt_pnlnrn = ValueConverter.ToInt(row[StringTable.att(1043494796)]);
                    intSt_JPK = ValueConverter.ToInt(row[StringTable.att(1043494737)]);
                    if (intSt_JPK == 1)
                    {
                        decJm_wkt_pnlnrn = ValueConverter.ToDecimal(row[StringTable.att(1043494775)]);
                    }
                    else if (intSt_JPK == 2)
                    {
                        decJm_wkt_pnlnrn = ValueConverter.ToDecimal(row[StringTable.att(1043494672)]);
                    }

                    break;
            }
        }
    }



    /// <summary>
    /// Opens a dedicated connection built from the AppConfig server settings. It lists one column
    /// from a query whose text includes AppConfig.ClientName and returns the values wrapped in
    /// fixed StringTable pieces as a plain string, with no EncryptText step. If opening fails, the
    /// connection is closed, the field is nulled and the driver's message is returned behind an
    /// error prefix.
    /// </summary>
    public string OpenAndListNames()
    {
        string strRslt = string.Empty;
        int intRslt;
        string strID_srfddbs = string.Empty;
        string varQry = string.Empty;

        strID_srfddbs = string.Empty;

        connection = new XConnection(StringTable.att(1043543524), AppConfig.ServerPath, AppConfig.ServerPort, AppConfig.ServerHost, AppConfig.RetryDelay, false);
        if (connection.OpenDB(out strRslt) != 0)
        {
            connection.CloseDB();
            connection = null;

            return StringTable.att(1043521496) + strRslt;
        }

        varQry = StringTable.att(1043543445) + AppConfig.ClientName + StringTable.att(1043543391);

        XData Qry = new XData(connection);
        DataTable dtTbl = null;
        Qry.SQLCommand = varQry;
        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043516670), ref dtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }

        strID_srfddbs = StringTable.att(1043543412);
        intRslt = 0;
        foreach (DataRow dr in dtTbl.Rows)
        {
            // Each row appends a leading piece, the column's text and a trailing piece; intRslt
            // counts the rows appended.
            strID_srfddbs = strID_srfddbs + StringTable.att(1043543402) + ValueConverter.ToText(dr[StringTable.att(1043543320)]) + StringTable.att(1043543307);
            intRslt++;
        }

        // With at least one row, the final character of the text, which is the last character of
        // the last trailing piece, is dropped. With three rows, three groups are appended and only
        // the final character of the third is removed. With no rows, a separate fixed piece is
        // appended instead.
        if (intRslt != 0)
        {
            strID_srfddbs = strID_srfddbs.Substring(0, strID_srfddbs.Length - 1);
        }
        else
        {
            strID_srfddbs += StringTable.att(1043543345);
        }

        // The closing piece is added in both cases. The connection is then closed and the field
        // set to null, which leaves the instance without a connection.
        strID_srfddbs += StringTable.att(1043543770);

        string strRslt_ = strID_srfddbs;

        connection.CloseDB();
        connection = null;

        return strRslt_;
    }


    /// <summary>
    /// Each iteration overwrites strRslt_, so the result is the named column of the last row
    /// returned. It is empty when the query fails or returns no rows. Convert.ToString turns a
    /// DBNull cell into an empty string.
    /// </summary>
    public string GetFirstStringValue(XConnection Conn)
    {
        string strRslt_ = string.Empty;
        XData Qry = new XData(Conn);
        Qry.SQLCommand = StringTable.att(1043521477);

        DataTable dtTbl = null;
        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043521505), ref dtTbl, true) > 0)
        {
            return strRslt_;
        }

        foreach (DataRow dr in dtTbl.Rows)
        {
            strRslt_ = Convert.ToString(dr[StringTable.att(1043521519)]);
        }

        return strRslt_;
    }


    /// <summary>
    /// Reads the entry assembly's version through reflection and wraps it between fixed StringTable
    /// pieces. It returns the text passed through EncryptText, behind the same marker the query
    /// handlers put on a successful reply. No database is used.
    /// </summary>
    public string BuildVersionPayload()
    {
        string strID_vrsApp = string.Empty;
        // GetEntryAssembly gives the process's startup assembly, so the version reported is the
        // host's and not necessarily this library's.
        string strVerssn = Assembly.GetEntryAssembly().GetName().Version.ToString();

        strID_vrsApp = StringTable.att(1043543745);
        strID_vrsApp = strID_vrsApp + StringTable.att(1043543794) + strVerssn + StringTable.att(1043543777);
        strID_vrsApp += StringTable.att(1043543770);

        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        string strResult = clsj.EncryptText(strID_vrsApp, true);
        return StringTable.att(1043516894) + strResult;
    }


    /// <summary>
    /// Opens a connection named by the request and replies with three values. The first is the
    /// string GetFirstStringValue returns on that connection. The second is the entry assembly's
    /// version. The third is a flag showing whether the version sent in the request equals the one
    /// the database returns for it. As in OpenAndListNames, the field is replaced by the new
    /// connection and nulled on exit.
    /// </summary>
    public string ProcessConnectionRequest(string pa_strPsn_)
    {
        string strRslt = string.Empty;
        string strSQL = string.Empty;
        string strResult = string.Empty;

        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        string strJson = clsj.DecryptText(pa_strPsn_, true);
        DataSet ds = new DataSet(StringTable.att(1043516645));
        DataTable dt = new DataTable(StringTable.att(1043516561));
        ds = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(strJson);
        dt = ds.Tables[StringTable.att(1043516561)];

        string strConn = string.Empty, strDbVer = string.Empty, strOldver = string.Empty, strFlag = StringTable.att(1043513665);

        // When the request has several rows, the last one supplies both the old version and the
        // connection value. With no rows, both stay empty and the connection is built from an
        // empty string.
        foreach (DataRow dr in dt.Rows)
        {
            strOldver = ValueConverter.ToText(dr[StringTable.att(1043529480)]);
            // Uses the same StringTable column key whose values OpenAndListNames lists.
            strConn = ValueConverter.ToText(dr[StringTable.att(1043543320)]);
        }

        connection = new XConnection(strConn, AppConfig.ServerPath, AppConfig.ServerPort, AppConfig.ServerHost, AppConfig.RetryDelay, false);
        if (connection.OpenDB(out strRslt) != 0)
        {
            connection.CloseDB();
            connection = null;
            return StringTable.att(1043521496) + strRslt;
        }

        string strID_srfddbs = GetFirstStringValue(connection);

        string strCrntVer = Assembly.GetEntryAssembly().GetName().Version.ToString();
        strSQL = StringTable.att(1043543785);

        XData Qry = new XData(connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043512880), strOldver);
        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043516670), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        // The last returned row supplies strDbVer; with no rows it stays empty.
        foreach (DataRow dr in DtTbl.Rows)
        {
            strDbVer = ValueConverter.ToText(dr[StringTable.att(1043529480)]);
        }

        // string.Equals compares ordinally and is case-sensitive. strFlag starts at one fixed
        // entry and switches to the other only on a match. An empty old version equals an empty
        // database result, so a request without a version whose query returns no rows still sets
        // the flag.
        if (strOldver.Equals(strDbVer))
        {
            strFlag = StringTable.att(1043517263);
        }

        strResult = StringTable.att(1043543745);
        strResult = strResult + StringTable.att(1043543633) + strID_srfddbs + StringTable.att(1043543616);
        strResult = strResult + StringTable.att(1043543794) + strCrntVer + StringTable.att(1043543616);
        strResult = strResult + StringTable.att(1043543631) + strFlag + StringTable.att(1043543678);
        strResult += StringTable.att(1043543770);
        string strRslt_ = clsj.EncryptText(strResult, true);

        strRslt_ = StringTable.att(1043516894) + strRslt_;

        // The reply is built and encrypted before the connection is closed and the field is
        // nulled.
        connection.CloseDB();
        connection = null;

        return strRslt_;
    }


    /// <summary>
    /// Reads one key from the last request row and binds it to a fixed query. It returns the result
    /// as a one-table DataSet in JSON, passed through EncryptText and behind the success marker. A
    /// request with no rows binds an empty string.
    /// </summary>
    public string ExportLookupTable(string pa_strPsn_)
    {
        string strID_UsrAPP_ = string.Empty;
        string strResult = string.Empty;
                
        DataSet ds = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
        string strID_dpk = string.Empty;

        foreach (DataRow row in dt.Rows)
        {
            strID_dpk = ValueConverter.ToText(row[StringTable.att(1043522239)]);
        }

        strID_UsrAPP_ = StringTable.att(1043543653);

        XData Qry = new XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strID_UsrAPP_;
        Qry.AddParameter(StringTable.att(1043498539), strID_dpk);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043493183), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        ds.Tables.Add(DtTbl);

        strResult = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt_ = clsj.EncryptText(strResult, true);
        return StringTable.att(1043516894) + strRslt_;
    }


    /// <summary>
    /// Binds four values from the last request row plus two fixed ones: a StringTable entry and the
    /// integer 1. The command runs through ExecuteSQLQueryToDataTable, so whatever table it yields
    /// is returned to the caller. With no request rows, the keys are empty strings and the amount
    /// is 0.
    /// </summary>
    public string SaveAmountRecord(string pa_strPsn_)
    {
        string strSQL = string.Empty;
        string strResult = string.Empty;
        
        DataSet ds = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
        string strID_dpk = string.Empty, strBkaid = string.Empty, strBsntID = string.Empty;
        decimal decJmAk;
        decJmAk = 0;
        foreach (DataRow row in dt.Rows)
        {
            strID_dpk = ValueConverter.ToText(row[StringTable.att(1043522239)]);
            strBkaid = ValueConverter.ToText(row[StringTable.att(1043544061)]);
            strBsntID = ValueConverter.ToText(row[StringTable.att(1043522171)]);
            decJmAk = ValueConverter.ToDecimal(row[StringTable.att(1043513866)]);
        }

        strSQL = StringTable.att(1043543953);
        XData Qry = new XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043500361), strID_dpk);
        Qry.AddParameter(StringTable.att(1043543907), strBkaid);
        Qry.AddParameter(StringTable.att(1043533274), strBsntID);
        Qry.AddParameter(StringTable.att(1043533252), decJmAk);
        Qry.AddParameter(StringTable.att(1043543830), StringTable.att(1043502856));
        Qry.AddParameter(StringTable.att(1043543819), 1);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043543860), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        ds.Tables.Add(DtTbl);

        strResult = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt_ = clsj.EncryptText(strResult, true);
        return StringTable.att(1043516894) + strRslt_;
    }


    /// <summary>
    /// Does a two-step lookup. The first query returns a type code for the key, and the code
    /// chooses the command text of the second query. Only the second query's table is sent back. An
    /// empty code is replaced by a default entry before the choice is made.
    /// </summary>
    public string LoadTypedRecords(string pa_strPsn_)
    {
        string strRslt = string.Empty;
        string strSQL = string.Empty;
        string strResult = string.Empty;
        
        DataSet ds = new DataSet(StringTable.att(1043516645));    
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
        
        string strID_pkj = string.Empty;
        foreach (DataRow row in dt.Rows)
        {
            strID_pkj = ValueConverter.ToText(row[StringTable.att(1043522239)]);
        }

        string strJstr = string.Empty;

        strSQL = StringTable.att(1043542226);
        strJstr = StringTable.att(1043497655);

        XData Qry = new XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043500361), strID_pkj);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043543860), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }

        foreach (DataRow row in DtTbl.Rows)
        {
            strJstr = ValueConverter.ToText(row[StringTable.att(1043497138)]);
        }

        strRslt = strJstr;
        // The checks run in order: the default entry, then one code, then an if/else pair for two
        // more codes, and a later match overwrites strSQL. If no check matches, strSQL still holds
        // the first query's text, which then runs again with the key bound under the second
        // parameter name.
        if (strRslt.Equals(string.Empty)) strRslt = StringTable.att(1043497655);
        if (strRslt.Equals(StringTable.att(1043497655)))
        {
            strSQL = StringTable.att(1043542171);
        }
        if (strRslt.Equals(StringTable.att(1043513370)))
        {
            strSQL = StringTable.att(1043542338);
        }
        if (strRslt.Equals(StringTable.att(1043513450)))
        {
            strSQL = StringTable.att(1043542810);
        }
        else if (strRslt.Equals(StringTable.att(1043513386)))
        {
            strSQL = StringTable.att(1043545602);
        }

        XData QryD = new XData(DatabaseContext.Connection);
        DataTable DtTblD = null;
        QryD.SQLCommand = strSQL;
        // The second query binds the same key under a different parameter name from the first.
        QryD.AddParameter(StringTable.att(1043503529), strID_pkj);

        if (QryD.ExecuteSQLQueryToDataTable(StringTable.att(1043500101), ref DtTblD, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        ds.Tables.Add(DtTblD);

        strResult = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt_ = clsj.EncryptText(strResult, true);

        return StringTable.att(1043516894) + strRslt_;
    }


    /// <summary>
    /// Works like LoadTypedRecords, but the first query's table is also returned. The reply DataSet
    /// therefore holds the lookup rows and then the rows of the chosen second query. An empty code
    /// gets no default, and a code that matches nothing leaves strSQL as the first query's text.
    /// The second query binds both the code and the key.
    /// </summary>
    public string LoadDocumentSet(string pa_strPsn_)
    {
        string strRslt = string.Empty;
        string strSQL = string.Empty;
        string strRslt_ = string.Empty;
                
        DataSet ds = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
        
        string strID_pkj = string.Empty;
        foreach (DataRow row in dt.Rows)
        {
            strID_pkj = ValueConverter.ToText(row[StringTable.att(1043522239)]);
        }

        string strJstr = string.Empty;

        strSQL = StringTable.att(1043544207);

        XData Qry = new XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043500361), strID_pkj);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043543860), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        // The last returned row's code drives the choice; an empty result leaves the code empty.
        foreach (DataRow row in DtTbl.Rows)
        {
            strJstr = ValueConverter.ToText(row[StringTable.att(1043497138)]);
        }

        ds.Tables.Add(DtTbl);

        strRslt = strJstr;
        if (strRslt.Equals(StringTable.att(1043513370)))
        {
            strSQL = StringTable.att(1043544170);
        }
        if (strRslt.Equals(StringTable.att(1043513450)))
        {
            strSQL = StringTable.att(1043544511);
        }
        else if (strRslt.Equals(StringTable.att(1043513386)))
        {
            strSQL = StringTable.att(1043544826);
        }

        XData QryD = new XData(DatabaseContext.Connection);
        DataTable DtTblD = null;
        QryD.SQLCommand = strSQL;
        QryD.AddParameter(StringTable.att(1043544600), strRslt);
        QryD.AddParameter(StringTable.att(1043503529), strID_pkj);

        if (QryD.ExecuteSQLQueryToDataTable(StringTable.att(1043500745), ref DtTblD, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        ds.Tables.Add(DtTblD);

        strRslt_ = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt__ = clsj.EncryptText(strRslt_, true);
        return StringTable.att(1043516894) + strRslt__;
    }


    /// <summary>
    /// Applies amounts from a detail table in one non-query call. When that call returns 0, it
    /// writes an audit entry and returns SecondaryKey joined with the key. The request is parsed by
    /// obvimex.Utils.ZALVATECJsonDataset instead of JsonConvert. It reads a header table for the
    /// key, mode and audit value, and a detail table of amounts. An exception returns TertiaryKey
    /// joined with its message. A non-zero return without an exception gives an empty string.
    /// </summary>
    public string ApplyAndAudit(string pa_strPsn_)
    {
        string strRslt = string.Empty;
        string strSQL = string.Empty;
        int intI;
        intI = 0;
        
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet DSET = new obvimex.Utils.ZALVATECJsonDataset(clsj.DecryptText(pa_strPsn_, true)).ToDataset();
        DataTable dt = DSET.Tables[StringTable.att(1043516561)];
        DataTable DTBE;
                
        string strHRD = string.Empty, strThn_Ajrn_ = string.Empty, strBln_Msk_ = string.Empty;
         
        foreach (DataRow row in dt.Rows)
        {
            strBln_Msk_ = ValueConverter.ToText(row[StringTable.att(1043522239)]);
            strHRD = ValueConverter.ToText(row[StringTable.att(1043500792)]);
            strThn_Ajrn_ = ValueConverter.ToText(row[StringTable.att(1043527082)]);
        }

        XData Qry = new XData(DatabaseContext.Connection);

        DTBE = DSET.Tables[StringTable.att(1043544586)];
            
        // When the mode equals the default entry, one fixed statement is used. The loop sets that
        // same text and adds an amount parameter and the key parameter for each detail row.
        if (strHRD.Equals(StringTable.att(1043497655)))
        {
            foreach (DataRow row in DTBE.Rows)
            {
                strSQL = StringTable.att(1043544634);
                Qry.SQLCommand = strSQL;
                Qry.AddParameter(StringTable.att(1043545062), ValueConverter.ToDecimal(row[StringTable.att(1043497618)]));
                Qry.AddParameter(StringTable.att(1043503529), strBln_Msk_);
            }
        }
        else
        {
            // Otherwise a batch is built, with each detail row appending one fragment whose
            // parameter names carry the row index. With two rows, the text gets fragments for
            // indexes 0 and 1. The binding loop below then adds an amount and a text value under
            // those same two suffixes.
            foreach (DataRow row in DTBE.Rows)
            {
                strSQL = strSQL + StringTable.att(1043544977) + intI.ToString() + StringTable.att(1043544994) + intI.ToString() + StringTable.att(1043544903);
                intI++;
            }

            Qry.SQLCommand = strSQL;

            // intI is reset so that the suffixes in the binding loop line up with those written
            // into the command text. Both loops walk DTBE in the same order.
            intI = 0;
            foreach (DataRow row in DTBE.Rows)
            {
                Qry.AddParameter(StringTable.att(1043545062) + intI.ToString(), ValueConverter.ToDecimal(row[StringTable.att(1043497618)]));
                Qry.AddParameter(StringTable.att(1043469472) + intI.ToString(), ValueConverter.ToText(row[StringTable.att(1043527328)]));
                intI++;
            }
            // The mode value is bound once and shared by every fragment in the batch.
            Qry.AddParameter(StringTable.att(1043544600), strHRD);
        }

        try
        {
            // Only a zero return counts as success. The audit entry records an update with the
            // header's audit value, AppConfig.SystemUserName and the current time.
            if (Qry.ExecuteSQLNonQuery() == 0)
            {
                AuditLogger clsda = new AuditLogger();
                clsda.WriteActionEntry(AuditLogger.ActionKind.Update, string.Empty, StringTable.att(1043544933), AuditLogger.SortOrder.Ascending, AccessChecker.bis, string.Empty, strThn_Ajrn_, AppConfig.SystemUserName, DateTime.Now);
                strRslt = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, strBln_Msk_);
            }
        }
        catch (Exception ex)
        {
            strRslt = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, ex.Message);
        }

        return strRslt;
    }


    /// <summary>
    /// Follows the same flow as ExportLookupTable but calls ExecuteSQLQueryToDataTableErrTxt. A
    /// failure therefore returns DefaultKey joined with the error text that call reports, instead
    /// of the fixed error string.
    /// </summary>
    public string RunQueryWithErrorText(string pa_strPsn_)
    {
        string strSQL = string.Empty;
        string strResult = string.Empty;
        
        DataSet ds = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
        
        string strIid_pgwi = string.Empty;
        foreach (DataRow row in dt.Rows)
        {
            strIid_pgwi = ValueConverter.ToText(row[StringTable.att(1043522239)]);
        }

        strSQL = StringTable.att(1043544861);

        XData Qry = new XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043503529), strIid_pgwi);

        string strErrT;
        if (Qry.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043559757), ref DtTbl, out strErrT, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, strErrT);
        }

        // Setting DtTbl to null clears only the local variable; the DataSet keeps its reference to
        // the table.
        ds.Tables.Add(DtTbl); DtTbl = null;

        strResult = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt_ = clsj.EncryptText(strResult, true);
        return StringTable.att(1043516894) + strRslt_;
    }

    /// <summary>
    /// Binds the request key, AppConfig.SystemUserName and the first day of the configured period.
    /// new DateTime throws ArgumentOutOfRangeException if FirstPeriod is outside 1 to 12 or
    /// PeriodYear is outside the range DateTime accepts.
    /// </summary>
    public string LoadMonthlyReport(string pa_strPsn_)
    {
        string strSQL = string.Empty;
        string strResult = string.Empty;

        DataSet ds = new DataSet(StringTable.att(1043516645));
        
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
        
        string strId_KryVrs = string.Empty;
        foreach (DataRow row in dt.Rows)
        {
            strId_KryVrs = ValueConverter.ToText(row[StringTable.att(1043522239)]);
        }

        DateTime dtDtMsk_ = new DateTime(AppConfig.PeriodYear, AppConfig.FirstPeriod, 1);

        strSQL = StringTable.att(1043539091);

        XData Qry = new XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043503529), strId_KryVrs);
        Qry.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        Qry.AddParameter(StringTable.att(1043524464), dtDtMsk_);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043539029), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        ds.Tables.Add(DtTbl);

        strResult = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt_ = clsj.EncryptText(strResult, true);
        return StringTable.att(1043516894) + strRslt_;
    }

    /// <summary>
    /// Adds an end date to the inputs of the monthly query. The start is the first day of the
    /// configured period, and the end comes from the last request row. If the request has no rows,
    /// the end falls back to DateTime.Now as read when the method starts.
    /// </summary>
    public string LoadDateRangeReport(string pa_strPsn_)
    {
        string strSQL = string.Empty;
        string strResult = string.Empty;
        
        DataSet ds = new DataSet(StringTable.att(1043516645));
        
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
                
        string strId_KryVrs = string.Empty;
        DateTime dtDtMsk_ = System.DateTime.Now;
        foreach (DataRow row in dt.Rows)
        {
            strId_KryVrs = ValueConverter.ToText(row[StringTable.att(1043522239)]);
            dtDtMsk_ = ValueConverter.ToDateTime(row[StringTable.att(1043502818)]);
        }

        DateTime dtDtscn = new DateTime(AppConfig.PeriodYear, AppConfig.FirstPeriod, 1);

        strSQL = StringTable.att(1043539013);

        XData Qry = new XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043503529), strId_KryVrs);
        Qry.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        Qry.AddParameter(StringTable.att(1043524464), dtDtscn);
        Qry.AddParameter(StringTable.att(1043525553), dtDtMsk_);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043539029), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }
        ds.Tables.Add(DtTbl);

        strResult = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt_ = clsj.EncryptText(strResult, true);
        return StringTable.att(1043516894) + strRslt_;
    }


    /// <summary>
    /// Reuses the caller's XData: each call replaces its command text and adds the id parameter
    /// before running. Returns 0 when the query fails or returns no rows, otherwise the first row's
    /// value.
    /// </summary>
    private static decimal GetBaseAmount(string strID_nMsk_, Pelvonor.Database.XData pa_clsQry_)
    {

        decimal decWkt = 0;
        pa_clsQry_.SQLCommand = StringTable.att(1043539006);
        pa_clsQry_.AddParameter(StringTable.att(1043539374), strID_nMsk_);
        DataTable dt = null;
        if (pa_clsQry_.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dt, true) > 0)
        {
            return decWkt;
        }

        if (dt != null
            && dt.Rows.Count > 0)
        {
            decWkt = ValueConverter.ToDecimal(dt.Rows[0][StringTable.att(1043557445)]);
        }
        dt = null;

        return decWkt;
    }
    
    /// <summary>
    /// Scans the rows for the given id in the order the query returns them. It reports the first
    /// row dated strictly before pa_dmskn, formatted with its number, date and key; a row dated
    /// exactly pa_dmskn does not count. Returns empty when the query fails or no row qualifies. The
    /// date is written with DateTime.ToString(), so its text follows the current culture.
    /// </summary>
    public string FindPriorEntry(string pa_IDMsk, DateTime pa_dmskn)
    {
        string resultString = string.Empty;
                        
        Pelvonor.Database.XData clsQry = new Pelvonor.Database.XData(DatabaseContext.Connection)
        {
            SQLCommand = StringTable.att(1043539290),
        };
        clsQry.AddParameter(StringTable.att(1043529131), pa_IDMsk);

        DataTable dt = null;
        if (clsQry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dt, true) > 0)
        {
            return resultString;
        }

        foreach (DataRow dr in dt.Rows)
        {
            DateTime dtsbln = ValueConverter.ToDateTime(dr[StringTable.att(1043514035)]);
            string strBnom = ValueConverter.ToText(dr[StringTable.att(1043522239)]);
            string strID_pkjbln = ValueConverter.ToText(dr[StringTable.att(1043516248)]);

            if (dtsbln < pa_dmskn)
            {
                resultString = StringTable.att(1043539558) + strBnom + StringTable.att(1043539918) + dtsbln.ToString() + StringTable.att(1043539946) + strID_pkjbln + StringTable.att(1043539779);
                return resultString;
            }
        }
        return resultString;
    }

    /// <summary>
    /// Returns false for null or empty input and for any character other than a letter, digit,
    /// underscore or dot. char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII.
    /// For example, a_b.1 passes while a b or a-b fails. The three callers run it before putting a
    /// request value into command text.
    /// </summary>
    private static bool IsSafeIdentifier(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        foreach (char c in value)
        {
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks a submission against existing records before answering. If IsFlagEnabled is true, a
    /// fixed reply ends the call. One specific pair of identifier and key consults three settings
    /// and may return a message built from them. Any other identifier selects a query whose text
    /// includes that identifier; every row marked true is compared with the request's two values.
    /// Passing every check returns the success marker over an empty serialized DataSet, because ds
    /// never receives a table.
    /// </summary>
    public string ValidateSubmission(string pa_strPsn_)
    {
        string strRstl, strSQL, strErrTxt;
        strRstl = string.Empty;
        strSQL = string.Empty;
        strErrTxt = string.Empty;
        
        DataSet ds = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];
        string strPrss = string.Empty, strId_dpk = string.Empty, strThBn = string.Empty;
        foreach (DataRow row in dt.Rows)
        {
            strPrss = ValueConverter.ToText(row[StringTable.att(1043539784)]);
            strId_dpk = ValueConverter.ToText(row[StringTable.att(1043516248)]);
            strThBn = ValueConverter.ToText(row[StringTable.att(1043515296)]);
            // Here strSQL holds a request value, not command text; it is compared with each row's
            // third column below.
            strSQL = ValueConverter.ToText(row[StringTable.att(1043539832)]);
        }
        
        if (IsFlagEnabled())
        {
            return StringTable.att(1043539816);
        }        

        if (strPrss == StringTable.att(1043501381) && strId_dpk == StringTable.att(1043498329))
        {
            string strRolesSotf = string.Empty;
            strRolesSotf = GetSettingValue(StringTable.att(1043538158));
            string strID_dk = GetSettingValue(StringTable.att(1043538055));
            string strID_thbn = GetSettingValue(StringTable.att(1043538110));
            // If the first setting differs from that entry, this branch goes on to the success
            // reply without running a query.
            if (strRolesSotf.Equals(StringTable.att(1043517263)))
            {
                return StringTable.att(1043538001) + strId_dpk + StringTable.att(1043537996) + strID_dk + StringTable.att(1043537953) + strID_thbn + StringTable.att(1043539779);
            }
        }
        else
        {
            // A rejected identifier returns strErrTxt, which is still empty; a failed query below
            // returns the same empty string.
            if (!IsSafeIdentifier(strPrss))
            {
                return strErrTxt;
            }

            strRstl = StringTable.att(1043538386) + strPrss + StringTable.att(1043538323);

            Pelvonor.Database.XData clsQry = new Pelvonor.Database.XData(DatabaseContext.Connection);
            clsQry.SQLCommand = strRstl;
            clsQry.AddParameter(StringTable.att(1043515707), strId_dpk);

            DataTable DtTbl = null;
            if (clsQry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref DtTbl, true) > 0)
            {
                return strErrTxt;
            }

            // Rows marked false are skipped, and the first row marked true decides. When its two
            // values equal the request's, the loop stops and the method goes on to success.
            // Otherwise a message naming the key and that row's values is returned. Example: with
            // rows (false, x, y) and (true, p, q), a request of p, q succeeds, while p, r returns
            // the message with p and q.
            foreach (DataRow dr in DtTbl.Rows)
            {
                bool boolAbs_ = ValueConverter.ToBoolean(dr[StringTable.att(1043538363)]);
                string strBulan = ValueConverter.ToText(dr[StringTable.att(1043538351)]);
                string strThn = ValueConverter.ToText(dr[StringTable.att(1043538241)]);
                if (boolAbs_ == true)
                {
                    if (strBulan.Equals(strThBn) && strThn.Equals(strSQL))
                    {
                        break;
                    }
                    else
                    {
                        return StringTable.att(1043538001) + strId_dpk + StringTable.att(1043537996) + strBulan + StringTable.att(1043537953) + strThn + StringTable.att(1043539779);
                    }
                }
            }
        }
        
        string strRslt_ = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
        string strRslt__ = clsj.EncryptText(strRslt_, true);

        return StringTable.att(1043516894) + strRslt__;
    }

    /// <summary>
    /// Returns true as soon as any returned row's value column equals the fixed entry. Returns
    /// false when the query fails or no row matches.
    /// </summary>
    private bool IsFlagEnabled()
    {
        Pelvonor.Database.XData clsQry = new Pelvonor.Database.XData(DatabaseContext.Connection);
        clsQry.SQLCommand = StringTable.att(1043538295);
        DataTable DtTbl = null;
        if (clsQry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref DtTbl, true) > 0)
        {
            return false;
        }

        foreach (DataRow dr in DtTbl.Rows)
        {
            if (ValueConverter.ToText(dr[StringTable.att(1043501362)]) == StringTable.att(1043517263))
            {
                return true;
            }

        }
        return false;
    }

    /// <summary>
    /// Looks up one setting by name and returns the first row's value column. Returns empty when
    /// the query fails or returns no rows. IsFlagEnabled reads the same column key.
    /// </summary>
    public string GetSettingValue(string nlii)
    {
        DataTable dt;
        string resultStr = string.Empty;
        Pelvonor.Database.XData clsQry = new Pelvonor.Database.XData(DatabaseContext.Connection)
        {
            SQLCommand = StringTable.att(1043538237),
        };
        clsQry.AddParameter(StringTable.att(1043516636), nlii);

        dt = null;
        if (clsQry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dt, true) > 0)
        {
            return resultStr;
        }

        if (dt != null
            && dt.Rows.Count > 0)
        {
            resultStr = ValueConverter.ToText(dt.Rows[0][StringTable.att(1043501362)]);
        }
        dt = null;

        return resultStr;
    }

    /// <summary>
    /// Runs a statement whose text includes the request's identifier and binds the key, the flag
    /// and two values. Returns an empty string on success and also when the identifier is rejected.
    /// Only a query failure returns the fixed error string.
    /// </summary>
    public string SaveFlagsAndExecute(string pa_strPsn_)
    {
        string strRstl, strSQL, strErrTxt;
        strRstl = string.Empty;
        strSQL = string.Empty;
        strErrTxt = string.Empty;

        bool boolAbs;
        boolAbs = true;

        Pelvonor.Database.XData clsQry = new Pelvonor.Database.XData(DatabaseContext.Connection);

        DataSet ds = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];

        string string_IDrbn = string.Empty, strID_dpkb = string.Empty, strThBn = string.Empty;
        // boolAbs comes from the last row, but the two values are taken only from rows whose flag
        // is true, so they hold the last true row's values. Example: rows (true, a, b) then
        // (false) give boolAbs false with a and b still bound. With no rows, boolAbs stays true
        // and both values stay empty.
        foreach (DataRow row in dt.Rows)
        {
            string_IDrbn = ValueConverter.ToText(row[StringTable.att(1043539784)]);
            strID_dpkb = ValueConverter.ToText(row[StringTable.att(1043516248)]);
            boolAbs = ValueConverter.ToBoolean(row[StringTable.att(1043527249)]);
            if (boolAbs)
            {
                strThBn = ValueConverter.ToText(row[StringTable.att(1043515296)]);
                strSQL = ValueConverter.ToText(row[StringTable.att(1043539832)]);
            }
        }

        if (!IsSafeIdentifier(string_IDrbn))
        {
            return strErrTxt;
        }

        strRstl = StringTable.att(1043519694) + string_IDrbn + StringTable.att(1043538684);
        clsQry.SQLCommand = strRstl;
        clsQry.AddParameter(StringTable.att(1043515707), strID_dpkb);
        clsQry.AddParameter(StringTable.att(1043538544), boolAbs);
        clsQry.AddParameter(StringTable.att(1043538530), strThBn);
        clsQry.AddParameter(StringTable.att(1043502566), strSQL);

        DataTable DtTbl = null;
        if (clsQry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref DtTbl, true) > 0)
        {
            strErrTxt = StringTable.att(1043516722);
        }

        return strErrTxt;
    }

    /// <summary>
    /// Reads the same request shape as SaveFlagsAndExecute but reports every outcome through
    /// TextConstants. Rejection or failure gives DefaultKey with a fixed message, and success gives
    /// SecondaryKey with the key. The identifier/key pair singled out in ValidateSubmission uses a
    /// separate statement that binds the flag as one of two fixed entries and does not bind the
    /// key. Other identifiers use the SaveFlagsAndExecute statement shape and bind the flag as a
    /// bool.
    /// </summary>
    public string SubmitOrUpdate(string pa_strPsn_)
    {
        Pelvonor.Database.XData clsQry = new Pelvonor.Database.XData(DatabaseContext.Connection);
        string strRstl = string.Empty;
        string strSQL = string.Empty;

        bool boolAbs;
        boolAbs = true;

        DataSet ds = new DataSet(StringTable.att(1043516645));
        RemoteInvoker clsj = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(clsj.DecryptText(pa_strPsn_, true)).Tables[StringTable.att(1043516561)];

        string strPrss = string.Empty, strId_dpk = string.Empty, strThBn = string.Empty, strKet = string.Empty;
        foreach (DataRow row in dt.Rows)
        {
            strPrss = ValueConverter.ToText(row[StringTable.att(1043539784)]);
            strId_dpk = ValueConverter.ToText(row[StringTable.att(1043516248)]);
            boolAbs = ValueConverter.ToBoolean(row[StringTable.att(1043527249)]);
            if (boolAbs)
            {
                strThBn = ValueConverter.ToText(row[StringTable.att(1043515296)]);
                strKet = ValueConverter.ToText(row[StringTable.att(1043539832)]);
            }
        }

        if (strPrss == StringTable.att(1043501381) && strId_dpk == StringTable.att(1043498329))
        {
            string strFlag = StringTable.att(1043513665);
            if (boolAbs)
            {
                strFlag = StringTable.att(1043517263);
            }

            // The three fixed pieces are joined into one command text before binding.
            strSQL = StringTable.att(1043538542);
            strSQL += StringTable.att(1043538883);
            strSQL += StringTable.att(1043538864);

            clsQry.SQLCommand = strSQL;
            clsQry.AddParameter(StringTable.att(1043538544), strFlag);
            clsQry.AddParameter(StringTable.att(1043538530), strThBn);
            clsQry.AddParameter(StringTable.att(1043502566), strKet);

            DataTable DtTbl = null;
            if (clsQry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref DtTbl, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, StringTable.att(1043538785));
            }
            return TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, strId_dpk);
        }

        if (!IsSafeIdentifier(strPrss))
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, StringTable.att(1043538785));
        }

        strRstl = StringTable.att(1043519694) + strPrss + StringTable.att(1043538684);
        clsQry.SQLCommand = strRstl;
        clsQry.AddParameter(StringTable.att(1043515707), strId_dpk);
        clsQry.AddParameter(StringTable.att(1043538544), boolAbs);
        clsQry.AddParameter(StringTable.att(1043538530), strThBn);
        clsQry.AddParameter(StringTable.att(1043502566), strKet);

        DataTable DtTbll = null;
        if (clsQry.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref DtTbll, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, StringTable.att(1043538785));
        }
        return TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, strId_dpk);

    }

    #region "Start Hitung Satuan Pegawai"
    /// <summary>
    /// Makes two passes over pa_dtTkin_, both skipping rows whose status equals one fixed entry.
    /// The first pass adds an accumulator row for each id not yet in refDtTkinDtl_stWkt. That row
    /// holds the id, an available total (GetBaseAmount plus the sum of matching pa_dtTkinDtl_
    /// amounts) and a used amount of 0. The second pass caps each row's allowance at what remains
    /// for its id and advances the used amount. Ids already present are not reset, so repeated
    /// calls continue from earlier usage.
    /// </summary>
    public static void DistributeAmounts(DataTable pa_dtTkin_, ref DataTable refDtTkinDtl_stWkt, DataTable pa_dtTkinDtl_, decimal pa_decDedMskWkt, decimal pa_decLbhLbhWkt, Pelvonor.Database.XData pa_clsQry_, string pa_str_IDFnv)
    {
        string strStatus, strIID;
        decimal decWkt;

        DataRow dRow;
        decimal decTtl, decPjg, decWktMsk2, decWktLbh, decWktMsk3;
        decWktMsk2 = 0;
        decWktLbh = 0;
        decWkt = 0;

        strStatus = string.Empty;
        strIID = string.Empty;
                
        DataRow[] drWkts;
        decimal decPjgMsk, decWktMsk4;
                
        // A null input table returns at once and leaves the accumulator unchanged.
        if (pa_dtTkin_ == null) return;
        
        foreach (DataRow dr in pa_dtTkin_.Rows)
        {
            strStatus = ValueConverter.ToText(dr[StringTable.att(1043468940)]);

            if (strStatus.Equals(StringTable.att(1043538715))) continue;

            strStatus = ValueConverter.ToText(dr[StringTable.att(1043468940)]);
            strIID = ValueConverter.ToText(dr[StringTable.att(1043595023)]);
            decWktMsk3 = GetBaseAmount(strIID, pa_clsQry_);
            // The filter puts the id between fixed pieces. An id that already has an accumulator
            // row, including a repeat within pa_dtTkin_, is left as it is.
            if (refDtTkinDtl_stWkt.Select(StringTable.att(1043595089) + strIID + StringTable.att(1043519236)).Length == 0)
            {
                drWkts = pa_dtTkinDtl_.Select(StringTable.att(1043595089) + strIID + StringTable.att(1043519236));
                decWktMsk4 = 0;
                if (drWkts.Length > 0)
                {
                    foreach (DataRow drWktMsk4 in drWkts) { decWktMsk4 = decWktMsk4 + ValueConverter.ToDecimal(drWktMsk4[StringTable.att(1043583307)]); }
                }

                dRow = refDtTkinDtl_stWkt.NewRow();
                dRow[StringTable.att(1043592748)] = strIID;
                dRow[StringTable.att(1043583307)] = decWktMsk3 + decWktMsk4;
                dRow[StringTable.att(1043593181)] = 0;
                refDtTkinDtl_stWkt.Rows.Add(dRow);                    
            }
        }

        // The second pass relies on the first having given every id an accumulator row. Rows are
        // handled in table order, so earlier rows for an id draw on the available total first.
        foreach (DataRow dr in pa_dtTkin_.Rows)
        {
            strStatus = ValueConverter.ToText(dr[StringTable.att(1043468940)]);

            if (strStatus.Equals(StringTable.att(1043538715))) continue;

            strIID = ValueConverter.ToText(dr[StringTable.att(1043595023)]);
            decWkt = ValueConverter.ToDecimal(dr[StringTable.att(1043538694)]);
            decTtl = ValueConverter.ToDecimal(dr[StringTable.att(1043516129)]);
            // decPjg is the total less pa_decDedMskWkt percent, plus pa_decLbhLbhWkt percent of
            // that reduced value. Example: a total of 200 with a deduction of 10 and an extra of 5
            // gives decWktLbh 180 and decPjg 189.
            decWktLbh = decTtl - ((pa_decDedMskWkt / 100) * decTtl);
            decPjg = decTtl - ((pa_decDedMskWkt / 100) * decTtl) + ((pa_decLbhLbhWkt / 100) * decWktLbh);

            foreach (DataRow row in refDtTkinDtl_stWkt.Select(StringTable.att(1043595089) + strIID + StringTable.att(1043519236)))
            {
                // Rows with this status add their own amount decWkt to the available total before
                // the cap is applied.
                if (strStatus.Equals(StringTable.att(1043527260)))
                {
                    decWktMsk2 = ValueConverter.ToDecimal(row[StringTable.att(1043583307)]) + decWkt;
                }
                else
                {
                    decWktMsk2 = ValueConverter.ToDecimal(row[StringTable.att(1043583307)]);
                }

                decPjgMsk = ValueConverter.ToDecimal(row[StringTable.att(1043593181)]);
                // Example with available 150, used 0 and decWkt 0: the allowance of 189 exceeds
                // 150, so the row gets 150 and used becomes 150. A later row for the same id then
                // has 0 left and gets 0. With the adding status and decWkt 20, available is 170;
                // the row gets 170 and used becomes 150, because decWkt is subtracted back.
                if (decPjg > decWktMsk2 - decPjgMsk)
                {
                    dr[StringTable.att(1043573404)] = decWktMsk2 - decPjgMsk;
                    row[StringTable.att(1043593181)] = decWktMsk2 - decWkt;
                }
                else
                {
                    dr[StringTable.att(1043573404)] = decPjg;
                    // Under the cap the full allowance is granted and used grows by it, less
                    // decWkt. For example, used 0, allowance 100 and decWkt 0 give used 100.
                    row[StringTable.att(1043593181)] = decPjgMsk + decPjg - decWkt;
                }
            }
        }
    }


    /// <summary>
    /// Performs the same lookup as GetBaseAmount with a different command text, binding the id
    /// under the same parameter name and reading the same column.
    /// </summary>
    private static decimal GetAlternateBaseAmount(string idDConbhvr, Pelvonor.Database.XData pa_clsQry_)
    {

        decimal decWkt = 0;
        pa_clsQry_.SQLCommand = StringTable.att(1043538746);
        pa_clsQry_.AddParameter(StringTable.att(1043539374), idDConbhvr);
        DataTable dt = null;
        if (pa_clsQry_.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dt, true) > 0)
        {
            return decWkt;
        }

        if (dt != null
            && dt.Rows.Count > 0)
        {
            decWkt = ValueConverter.ToDecimal(dt.Rows[0][StringTable.att(1043557445)]);
        }
        dt = null;

        return decWkt;
    }


    /// <summary>
    /// Applies the same two-pass capping as DistributeAmounts, taking the base from
    /// GetAlternateBaseAmount and using a different pair of columns. The amount added under the
    /// matching status is read from one column, and the granted allowance is written to another.
    /// The allowance formula is unchanged, so a total of 200 with deduction 10 and extra 5 again
    /// gives 189.
    /// </summary>
    public static void DistributeAmountsByRate(DataTable pa_dtTkin_, ref DataTable refDtTkinDtl_stWkt, DataTable pa_dtTkinDtl_, decimal pa_decDedMskWkt, decimal pa_decLbhLbhWkt, Pelvonor.Database.XData pa_clsQry_)
    {
        string strStatus, strIID;
        
        decimal decWktLbhemg = 0;
        decimal decTotWktH5ri, decPjg;

        DataRow dRow;
        decimal decWktMsk, decWktLbh;
        decWktLbh = 0;
        decPjg = 0;
        strStatus = string.Empty;
        strIID = string.Empty;
                
        DataRow[] drWkts;
        decimal decWktMsk4;

        if (pa_dtTkin_ == null) return;
        foreach (DataRow dr in pa_dtTkin_.Rows)
        {
            strStatus = ValueConverter.ToText(dr[StringTable.att(1043468940)]);

            if (strStatus.Equals(StringTable.att(1043538715))) continue;

            strStatus = ValueConverter.ToText(dr[StringTable.att(1043468940)]);
            strIID = ValueConverter.ToText(dr[StringTable.att(1043595023)]);
            decWktMsk = GetAlternateBaseAmount(strIID, pa_clsQry_);
            if (refDtTkinDtl_stWkt.Select(StringTable.att(1043595089) + strIID + StringTable.att(1043519236)).Length == 0)
            {
                drWkts = pa_dtTkinDtl_.Select(StringTable.att(1043595089) + strIID + StringTable.att(1043519236));
                decWktMsk4 = 0;
                if (drWkts.Length > 0)
                {
                    foreach (DataRow drWktMsk4 in drWkts)
                    {
                        decWktMsk4 = decWktMsk4 + ValueConverter.ToDecimal(drWktMsk4[StringTable.att(1043583307)]);
                    }
                }

                dRow = refDtTkinDtl_stWkt.NewRow();
                dRow[StringTable.att(1043592748)] = strIID;
                dRow[StringTable.att(1043583307)] = decWktMsk + decWktMsk4;
                dRow[StringTable.att(1043593181)] = 0;
                refDtTkinDtl_stWkt.Rows.Add(dRow);
            }
        }

        foreach (DataRow dr in pa_dtTkin_.Rows)
        {
            strStatus = ValueConverter.ToText(dr[StringTable.att(1043468940)]);

            if (strStatus.Equals(StringTable.att(1043538715))) continue;

            strIID = ValueConverter.ToText(dr[StringTable.att(1043595023)]);
            decTotWktH5ri = ValueConverter.ToDecimal(dr[StringTable.att(1043593283)]);
            decWktLbh = ValueConverter.ToDecimal(dr[StringTable.att(1043516129)]);
            decWktLbhemg = decWktLbh - ((pa_decDedMskWkt / 100) * decWktLbh);
            // decWktLbhemg is the reduced total, and decPjg adds pa_decLbhLbhWkt percent of it
            // back onto that reduced total.
            decPjg = decWktLbh - ((pa_decDedMskWkt / 100) * decWktLbh) + ((pa_decLbhLbhWkt / 100) * decWktLbhemg);

            foreach (DataRow row in refDtTkinDtl_stWkt.Select(StringTable.att(1043595089) + strIID + StringTable.att(1043519236)))
            {
                decimal decWktMsk2;
                if (strStatus.Equals(StringTable.att(1043527260)))
                {
                    decWktMsk2 = ValueConverter.ToDecimal(row[StringTable.att(1043583307)]) + decTotWktH5ri;
                }
                else
                {
                    decWktMsk2 = ValueConverter.ToDecimal(row[StringTable.att(1043583307)]);
                }

                decimal decPjgMsk = ValueConverter.ToDecimal(row[StringTable.att(1043593181)]);
                if (decPjg > decWktMsk2 - decPjgMsk)
                {
                    dr[StringTable.att(1043595070)] = decWktMsk2 - decPjgMsk;
                    // When capped, used becomes the available total less decTotWktH5ri, as
                    // DistributeAmounts does with decWkt.
                    row[StringTable.att(1043593181)] = decWktMsk2 - decTotWktH5ri;
                }
                else
                {
                    dr[StringTable.att(1043595070)] = decPjg;
                    row[StringTable.att(1043593181)] = decPjgMsk + decPjg - decTotWktH5ri;
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// A static form of the lookup handlers that binds the keys string directly. It returns
    /// indented JSON of a one-table DataSet without EncryptText and without the success marker,
    /// though a failure still returns the fixed error string.
    /// </summary>
    public static string ExportTableAsJson(string pa_strKeys)
    {
        string strSQL;
        DataSet dsSet = new DataSet(StringTable.att(1043516645));

        strSQL = StringTable.att(1043541162);

        Pelvonor.Database.XData Qry = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043500361), pa_strKeys);
        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043500101), ref DtTbl, true) > 0)
        {
            return StringTable.att(1043516722);
        }

        dsSet.Tables.Add(DtTbl);
        string strResult = Newtonsoft.Json.JsonConvert.SerializeObject(dsSet, Newtonsoft.Json.Formatting.Indented);
        return strResult;
    }

    /// <summary>
    /// Returns the raw table, or null when the query fails, so callers have to check for null
    /// before reading rows.
    /// </summary>
    public static DataTable QueryTableByKey(string key)
    {
        string strSQL;

        strSQL = StringTable.att(1043541467);

        Pelvonor.Database.XData Qry = new Pelvonor.Database.XData(DatabaseContext.Connection);
        DataTable DtTbl = null;
        Qry.SQLCommand = strSQL;
        Qry.AddParameter(StringTable.att(1043512929), key);

        if (Qry.ExecuteSQLQueryToDataTable(StringTable.att(1043482652), ref DtTbl, true) > 0)
        {
            return null;
        }

        return DtTbl;
    }
}
