using obvimex;
using System;
using System.Data;

using Pelvonor.Database;
using XData = Pelvonor.Database.XData;

using Newtonsoft.Json;

internal sealed class ReportHandler
{
    private long totalPages;
    private int currentPage;

    public ReportHandler()
    {
    }

    public string BuildPagedReport(string rsp)
    {
        string strsql = string.Empty;
        string strcount = string.Empty;
        string strqry;

        DataSet ds;
        DataTable dtRespond;
        DataTable dtSend;
        DataRow dataRow;
        long rowCount;
        long pages;

        string cnum;
        string json = string.Empty;

        rowCount = 0;
        pages = 0;

        ds = new DataSet("ItminResp");

        RemoteInvoker dt = new RemoteInvoker(AppConfig.ServiceUrl);

        DataTable dtCurrent = JsonConvert.DeserializeObject<DataSet>(dt.DecryptText(rsp, true)).Tables["itminCrit"];
        cnum = string.Empty;
        foreach (DataRow rc in dtCurrent.Rows)
        {
            cnum = ValueConverter.ToText(rc["iminnum"]);
            currentPage = ValueConverter.ToInt(rc["Page"]);
        }

        strqry = string.Empty;
        strsql = StringTable.att(1043493456);
        strcount = StringTable.att(1043493477);
        strqry = StringTable.att(1043484300);
        strsql = strsql + strqry;
        strcount = strcount + strqry;

        XData xdata = new XData(DatabaseContext.Connection);
        dtRespond = null;

        xdata.SQLCommand = strcount;
        xdata.AddParameter(StringTable.att(1043481246), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043481226), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484567), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484545), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484557), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484605), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484591), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484504), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484489), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484534), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484512), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043516112), "'" + cnum + "'");

        if (xdata.ExecuteSQLQueryToDataTable("ItmMstr", ref dtRespond, true) > 0)
            return StringTable.att(1043516722);

        if (dtRespond.Rows.Count > 0)
            rowCount = Convert.ToInt64(dtRespond.Rows[0]["RowsCount"]);

        if (rowCount % AppConfig.PageSize == 0)
            pages = rowCount / AppConfig.PageSize;
        else
            pages = rowCount / AppConfig.PageSize + 1;

        totalPages = pages;

        if ((this.currentPage + 1) > pages)
            this.currentPage = 0;

        dtSend = new DataTable("itminCrit");
        dtSend.Columns.Add(StringTable.att(1043516141));
        dtSend.Columns.Add("TotalRecord", typeof(long));
        dtSend.Columns.Add("Page", typeof(int));
        dtSend.Columns.Add("TotalPages", typeof(long));
        dataRow = dtSend.NewRow();
        dataRow[StringTable.att(1043516141)] = cnum;
        dataRow["TotalRecord"] = rowCount;
        dataRow["Page"] = this.currentPage;
        dataRow["TotalPages"] = pages;
        dtSend.Rows.Add(dataRow);
        ds.Tables.Add(dtSend);

        strsql += StringTable.att(1043484435);
        strsql = strsql + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (this.currentPage * AppConfig.PageSize).ToString() + StringTable.att(1043521293);

        xdata = new XData(DatabaseContext.Connection);
        dtRespond = null;

        xdata.SQLCommand = strsql;
        xdata.AddParameter(StringTable.att(1043481246), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043481226), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484567), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484545), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484557), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484605), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484591), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484504), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484489), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484534), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043484512), "'" + cnum + "'");
        xdata.AddParameter(StringTable.att(1043516112), "'" + cnum + "'");

        if (xdata.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref dtRespond, true) > 0)
            return StringTable.att(1043516722);

        ds.Tables.Add(dtRespond);

        json = JsonConvert.SerializeObject(ds, Formatting.Indented);
        string result = dt.EncryptText(json, true);

        return StringTable.att(1043516894) + result;
    }

    public string ExecuteStatusUpdate(string rsp)
    {
        string strsql = string.Empty;
        string json = string.Empty;

        DataSet ds = new DataSet("ItminResp");

        RemoteInvoker dt = new RemoteInvoker(AppConfig.ServiceUrl);

        DataTable dtCurrent = JsonConvert.DeserializeObject<DataSet>(dt.DecryptText(rsp, true)).Tables["itminCrit"];
        string cnum = string.Empty;
        foreach (DataRow rc in dtCurrent.Rows)
        {
            cnum = ValueConverter.ToText(rc["itmcnum"]);
        }

        strsql = "SELECT * FROM Dv_ItemMaster WHERE itmcnum = @cnum;";

        XData xdata = new XData(DatabaseContext.Connection);
        DataTable dtRespond = null;

        xdata.SQLCommand = strsql;
        xdata.AddParameter("@cnum", cnum);

        if (xdata.ExecuteSQLQueryToDataTable(StringTable.att(1043493760), ref dtRespond, true) > 0)
            return StringTable.att(1043516722);

        ds.Tables.Add(dtRespond);

        json = JsonConvert.SerializeObject(ds, Formatting.Indented);
        string result = dt.EncryptText(json, true);

        return StringTable.att(1043516894) + result;
    }

    public string ProcessActionRows(string rsp)
    {
        string strRep = string.Empty;
        RemoteInvoker dt = new RemoteInvoker(AppConfig.ServiceUrl);
        DataRow dataRow;
        string saveCode;
        int flag;
        DataTable dtDetails;

        DataSet dsCurrent = JsonConvert.DeserializeObject<DataSet>(dt.DecryptText(rsp, true));
        DataTable dtCriteria = dsCurrent.Tables["itminCrit"];

        flag = -1;
        foreach (DataRow rc in dtCriteria.Rows)
        {
            flag = ValueConverter.ToInt(rc["flag"]);
        }

        dtDetails = dsCurrent.Tables["itminDet"];

        if (dtDetails.Rows.Count == 0)
        {
            strRep = "No record to save.";
            return strRep;
        }

        new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);

        SequenceNumberGenerator numberGenerator = new SequenceNumberGenerator(DatabaseContext.Connection, StringTable.att(1043493816));
        AccessChecker checker = new AccessChecker();
        string strAuth = string.Empty;

        if (flag == ValueConverter.AddMode)
        {
            if (!checker.HasAccess(StringTable.att(1043493799), AccessChecker.PostingMode.Add, out strAuth))
            {
                strRep = "Unauthorized Edit: " + strAuth;
                return strRep;
            }

            dataRow = dtDetails.Rows[0];

            saveCode = ValueConverter.ToText(dataRow["itmcnum"]);
            string remark = ValueConverter.ToText(dataRow[StringTable.att(1043527082)]);

            if (saveCode.Trim().Equals(StringTable.att(1043527165)))
                saveCode = numberGenerator.BuildNextNumber();

            XData xdata = new XData(DatabaseContext.Connection);

            if (xdata.FoundOnTable("Dv_ItemMaster", "itmcnum", saveCode) == 1)
            {
                strRep = StringTable.att(1043493719) + saveCode + StringTable.att(1043527066);
                return strRep;
            }

            CommandBuilder sqlins = new CommandBuilder();
            sqlins.StartNamedBatch(CommandBuilder.CommandKind.Insert, "Dv_ItemMaster");

            sqlins.AddField(StringTable.att(1043521749), StringTable.att(1043493816));
            sqlins.AddField(StringTable.att(1043483128), saveCode);
            sqlins.AddField(StringTable.att(1043483109), ValueConverter.ToText(dataRow[StringTable.att(1043483026)]));
            sqlins.AddField(StringTable.att(1043483039), ValueConverter.ToText(dataRow[StringTable.att(1043483018)]));
            sqlins.AddField(StringTable.att(1043483061), ValueConverter.ToText(dataRow[StringTable.att(1043483042)]));
            sqlins.AddField(StringTable.att(1043483055), ValueConverter.ToText(dataRow[StringTable.att(1043483055)]));
            sqlins.AddField(StringTable.att(1043482968), ValueConverter.ToText(dataRow[StringTable.att(1043482968)]));
            sqlins.AddField(StringTable.att(1043482954), ValueConverter.ToText(dataRow[StringTable.att(1043482954)]));
            sqlins.AddField(StringTable.att(1043513930), StringTable.att(1043502856));
            sqlins.AddField(StringTable.att(1043482997), 0);
            sqlins.AddField(StringTable.att(1043482986), 0);
            sqlins.AddField(StringTable.att(1043482910), 0);
            sqlins.AddField(StringTable.att(1043482941), string.Empty);
            sqlins.AddField(StringTable.att(1043482922), 0);
            sqlins.AddField(StringTable.att(1043483349), ValueConverter.ToText(dataRow[StringTable.att(1043483349)]));
            sqlins.AddField(StringTable.att(1043483334), 0);
            sqlins.AddField(StringTable.att(1043483381), 0);
            sqlins.EndBatch();

            string error = string.Empty;

            if (sqlins.Execute(out error) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteActionEntry(AuditLogger.ActionKind.ItemMaster, saveCode, StringTable.att(1043493710), AuditLogger.SortOrder.Added, AccessChecker.bis, string.Empty, remark, AppConfig.SystemUserName, DateTime.Now);
                strRep = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, saveCode);
            }
            else
            {
                strRep = StringTable.att(1043500245) + error;
            }
        }
        else if (flag == ValueConverter.EditMode)
        {
            if (!checker.HasAccess(StringTable.att(1043493799), AccessChecker.PostingMode.Edit, out strAuth))
            {
                strRep = "Unauthorized Edit: " + strAuth;
                return strRep;
            }

            dataRow = dtDetails.Rows[0];

            saveCode = ValueConverter.ToText(dataRow["itmcnum"]);
            string oldCode = ValueConverter.ToText(dataRow[StringTable.att(1043483322)]);
            string remark = ValueConverter.ToText(dataRow[StringTable.att(1043527082)]);

            CommandBuilder sqlupd = new CommandBuilder();
            sqlupd.StartNamedBatch(CommandBuilder.CommandKind.Update, "Dv_ItemMaster");

            sqlupd.AddField(StringTable.att(1043521749), StringTable.att(1043493816));
            sqlupd.AddField(StringTable.att(1043483128), saveCode);
            sqlupd.AddField(StringTable.att(1043483109), ValueConverter.ToText(dataRow[StringTable.att(1043483026)]));
            sqlupd.AddField(StringTable.att(1043483039), ValueConverter.ToText(dataRow[StringTable.att(1043483018)]));
            sqlupd.AddField(StringTable.att(1043483061), ValueConverter.ToText(dataRow[StringTable.att(1043483042)]));
            sqlupd.AddField(StringTable.att(1043483055), ValueConverter.ToText(dataRow[StringTable.att(1043483055)]));
            sqlupd.AddField(StringTable.att(1043482968), ValueConverter.ToText(dataRow[StringTable.att(1043482968)]));
            sqlupd.AddField(StringTable.att(1043482954), ValueConverter.ToText(dataRow[StringTable.att(1043482954)]));
            sqlupd.AddField(StringTable.att(1043483349), ValueConverter.ToText(dataRow[StringTable.att(1043483349)]));
            sqlupd.AddCondition(StringTable.att(1043483128), StringTable.att(1043515119), oldCode, string.Empty);
            sqlupd.EndBatch();

            string error = string.Empty;

            if (sqlupd.Execute(out error) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteActionEntry(AuditLogger.ActionKind.ItemMaster, saveCode, StringTable.att(1043493728), AuditLogger.SortOrder.Edited, AccessChecker.bis, string.Empty, remark, AppConfig.SystemUserName, DateTime.Now);
                strRep = StringTable.att(1043497784);
            }
            else
            {
                strRep = StringTable.att(1043500245) + error;
            }
        }

        return strRep;
    }

    public string CollectFailedRows(string rsp)
    {
        DataTable dtStatus;
        DataRow drow;
        string cnum;
        string json = string.Empty;

        DataSet ds = new DataSet("ItminResp");

        RemoteInvoker dt = new RemoteInvoker(AppConfig.ServiceUrl);

        DataSet dsCurrent = JsonConvert.DeserializeObject<DataSet>(dt.DecryptText(rsp, true));
        DataTable dtCriteria = dsCurrent.Tables["UpdCrit"];

        dtStatus = new DataTable(StringTable.att(1043527177));
        dtStatus.Columns.Add("StatusCode");
        dtStatus.Columns.Add("Status");
        dtStatus.Columns.Add("ErrorMessage");

        string strStatus;

        foreach (DataRow rc in dtCriteria.Rows)
        {
            cnum = ValueConverter.ToText(rc["itmcnum"]);
            string remark = ValueConverter.ToText(rc[StringTable.att(1043527082)]);

            CommandBuilder sqldel = new CommandBuilder();
            sqldel.StartNamedBatch(CommandBuilder.CommandKind.Delete, "Dv_ItemMaster");
            sqldel.AddCondition("itmcnum", StringTable.att(1043515119), cnum, string.Empty);
            sqldel.EndBatch();

            string error = string.Empty;

            if (sqldel.Execute(out error) == 0)
            {
                AuditLogger logger = new AuditLogger();
                logger.WriteActionEntry(AuditLogger.ActionKind.ItemMaster, cnum, StringTable.att(1043493652), AuditLogger.SortOrder.Deleted, AccessChecker.bis, string.Empty, remark, AppConfig.SystemUserName, DateTime.Now);
            }
            else
            {
                drow = dtStatus.NewRow();
                drow["StatusCode"] = cnum;
                drow["Status"] = 1;
                drow["ErrorMessage"] = error;
                dtStatus.Rows.Add(drow);
            }
        }

        ds.Tables.Add(dtStatus);

        json = JsonConvert.SerializeObject(ds, Formatting.Indented);
        strStatus = dt.EncryptText(json, true);

        return StringTable.att(1043516894) + strStatus;
    }
}
