/*
 * Builds document numbers for one module code and the system user name from a stored setting row
 * and a stored running counter. BuildNumber drives the flow: it loads the settings, then resolves
 * each token field through ReplaceWithValue. The counter token makes GetDocNoCount increment and
 * persist the counter. BuildNumber then joins the resolved tokens with literal separator fields
 * and stores the result. The formatted counter is cached for the rest of that build, and NextVal
 * keeps the raw value for LogReset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Pelvonor.Database;

internal sealed class SequenceNumbering
{
    #region -- Variable --
    /// <summary>
    /// Each operation creates a fresh XData here and sets it back to null when done, so no command
    /// state carries over between calls.
    /// </summary>
    private XData appData;

    /// <summary>
    /// These hold the first row of the settings query; a failed or empty query leaves the values
    /// from any earlier build in place.
    /// </summary>
    private string SubID = string.Empty;
    private string DiscID = string.Empty;
    private string YearSubID = string.Empty;
    private string MonthSubID = string.Empty;
    private string DateSubID = string.Empty;
    private string YearDisc = string.Empty;
    private string MonthDisc = string.Empty;
    private string DateDisc = string.Empty;
    private string SPName = string.Empty;

    private int LeadingZeroQty;
    /// <summary>
    /// Holds the counter value last issued by GetDocNoCount, so LogReset can target that entry;
    /// LogReset then sets it back to 0.
    /// </summary>
    private long NextVal;
    private string Dept;

    /// <summary>
    /// Caches the formatted counter for one build, so the counter is incremented and stored at most
    /// once per BuildNumber even if several token fields name it.
    /// </summary>
    private string dbNoVsession = string.Empty;
    private string XModCode = string.Empty;
    #endregion

    #region -- Constructor --
    public SequenceNumbering(string AppModCode)
    {
        dbNoVsession = string.Empty;
        XModCode = AppModCode;
        LeadingZeroQty = 0;

    }
    #endregion

    #region -- Methods --
    /// <summary>
    /// A nonzero return from the query call is treated as failure and returns early, keeping
    /// whatever the setting fields held before.
    /// </summary>
    private void GetDocNoSetting()
    {
        DataTable dt = null;

        appData = new XData(DatabaseContext.Connection);
        appData.SQLCommand = SQLStatements.SQL_0126;

        appData.AddParameter(SQLStatements.SQL_0127, XModCode);
        appData.AddParameter(SQLStatements.SQL_0171, AppConfig.SystemUserName);

        if (appData.ExecuteSQLQueryToDataTable(SQLStatements.SQL_0095, ref dt, true) > 0)
        {
            return;
        }

        if (dt.Rows.Count > 0)
        {
            // Get settings
            SubID = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0128]);
            DiscID = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0129]);
            YearSubID = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0130]);
            MonthSubID = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0131]);
            DateSubID = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0132]);
            YearDisc = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0133]);
            MonthDisc = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0134]);
            DateDisc = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0135]);
            SPName = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0136]);
            Dept = ValueConverter.ToText(dt.Rows[0][SQLStatements.SQL_0137]);
            LeadingZeroQty = ValueConverter.ToInt(dt.Rows[0][SQLStatements.SQL_0138]);
        }

        dt = null;
        appData = null;

    }

    /// <summary>
    /// Repeats pstrStr piQty times. For example, "ab" with 3 gives "ababab", and 0 or a negative
    /// count gives an empty string.
    /// </summary>
    private string LeadingZero(string pstrStr, int piQty)
    {
        string strVal = string.Empty;

        for (int i = 1; i <= piQty; i++)
        {
            strVal += pstrStr;
        }
        return strVal;
    }

    private string GetDocNoCount()
    {
        if (!dbNoVsession.Equals(string.Empty))
            return dbNoVsession;

        long val = 0;

        appData = new XData(DatabaseContext.Connection);
        appData.SQLCommand = SQLStatements.SQL_0140;
        appData.AddParameter(SQLStatements.SQL_0127, XModCode);
        appData.AddParameter(SQLStatements.SQL_0171, AppConfig.SystemUserName);

        DataTable dt = null;
        // On failure this returns an empty string without caching it, so a later token in the same
        // build queries again.
        if (appData.ExecuteSQLQueryToDataTable(SQLStatements.SQL_0095, ref dt, true) > 0)
        {
            return string.Empty;
        }

        // With no counter row, val stays 0 and 0 is issued and written, not 1.
        if (dt.Rows.Count > 0)
        {
            val = ValueConverter.ToInt64(dt.Rows[0][SQLStatements.SQL_0141]);
            val++;
        }

        NextVal = val;

        // The update is keyed by module code and user name, the same keys used by the read above.
        appData.CreateCommand(XData.CommandType.UpdateCommand, SQLStatements.SQL_0142);
        appData.UpdateValue(SQLStatements.SQL_0141, val);
        appData.UpdateCondition(VariableStatement.sqlModuleCode, VariableStatement.sqlNumberic, XModCode, VariableStatement.sqlAnd);
        appData.UpdateCondition(VariableStatement.sqlCompanyCode, VariableStatement.sqlNumberic, AppConfig.SystemUserName, string.Empty);

        // A failed counter update is passed on to the caller, so the value is not issued without
        // being stored.
        try
        {
            appData.ExecuteCommand();
        }
        catch (Exception)
        {
            appData = null;
            throw;
        }

        appData = null;

        // A leading-zero quantity of zero or less leaves the number unpadded; otherwise the
        // repeated SQL_0143 text serves as a custom numeric format for val.
        if (LeadingZeroQty <= 0)
        {
            dbNoVsession = val.ToString();
        }
        else
        {
            dbNoVsession = val.ToString(LeadingZero(SQLStatements.SQL_0143, LeadingZeroQty));
        }

        return dbNoVsession;
    }

    /// <summary>
    /// Maps a setting value to its replacement: date parts of the current time, the counter, or the
    /// user name. Any other text is passed through literally.
    /// </summary>
    private string ReplaceWithValue(string strVar)
    {
        string rVal = string.Empty;

        if (strVar == SQLStatements.SQL_0144)
        {
            rVal = DateTime.Now.ToString(SQLStatements.SQL_0145);
        }
        else if (strVar == SQLStatements.SQL_0146)
        {
            rVal = DateTime.Now.ToString(SQLStatements.SQL_0147);
        }
        else if (strVar == SQLStatements.SQL_0148)
        {
            rVal = DateTime.Now.ToString(SQLStatements.SQL_0149);
        }
        else if (strVar == SQLStatements.SQL_0150)
        {
            // Each DateTime.Now call reads the clock separately, so the two parts are formatted
            // from two readings.
            rVal = DateTime.Now.ToString(SQLStatements.SQL_0145) + DateTime.Now.ToString(SQLStatements.SQL_0147);
        }
        else if (strVar == SQLStatements.SQL_0151)
        {
            //Get current next number
            rVal = GetDocNoCount();
        }
        else if (strVar == SQLStatements.SQL_0152)
        {
            rVal = AppConfig.SystemUserName;
        }
        else
        {
            rVal = strVar;
        }

        return rVal;
    }
    #endregion

    #region -- Public Methods --
    /// <summary>
    /// Clearing the cache and leading-zero quantity first makes each build fetch settings and a new
    /// counter value instead of reusing the previous build's.
    /// </summary>
    public string BuildNumber()
    {
        dbNoVsession = string.Empty;
        LeadingZeroQty = 0;

        GetDocNoSetting();

        string theValue = string.Empty;
        string strSubID = ReplaceWithValue(SubID);
        string strDiscID = ReplaceWithValue(DiscID);
        string strYearSubID = ReplaceWithValue(YearSubID);
        string strMonthSubID = ReplaceWithValue(MonthSubID);
        string strDateSubID = ReplaceWithValue(DateSubID);

        // Resolved tokens alternate with literal fields: SubID, YearDisc, DiscID, MonthDisc,
        // YearSubID, DateDisc, MonthSubID, SPName, DateSubID.
        theValue = strSubID + YearDisc + strDiscID + MonthDisc + strYearSubID + DateDisc + strMonthSubID + SPName + strDateSubID;

        appData = new XData(DatabaseContext.Connection);
        appData.CreateCommand(XData.CommandType.UpdateCommand, SQLStatements.SQL_0142);
        appData.UpdateValue(SQLStatements.SQL_0153, theValue);
        appData.UpdateCondition(VariableStatement.sqlModuleCode, VariableStatement.sqlNumberic, XModCode, VariableStatement.sqlAnd);
        appData.UpdateCondition(VariableStatement.sqlCompanyCode, VariableStatement.sqlNumberic, AppConfig.SystemUserName, string.Empty);
        appData.ExecuteCommand();
        appData = null;

        return theValue;
    }

    public void LogReset(string pstrANo)
    {
        string sqlSeqNoStat = string.Empty;
        string sqlSeqNo = string.Empty;

        sqlSeqNoStat = SQLStatements.SQL_0154;

        CommandBuilder rAppRout = new CommandBuilder();
        // Deletes the entry matching module code, user name and NextVal, so it only targets the
        // number from the preceding build.
        rAppRout.StartNamedBatch(CommandBuilder.CommandKind.Delete, SQLStatements.SQL_0155);
        rAppRout.SetFilter(sqlSeqNoStat);
        rAppRout.AddField(SQLStatements.SQL_0156, XModCode);
        rAppRout.AddField(VariableStatement.sqlCompanyCode, AppConfig.SystemUserName);
        rAppRout.AddField(SQLStatements.SQL_0158, NextVal);
        rAppRout.EndBatch();

        rAppRout.Execute(out sqlSeqNo);
        NextVal = 0;
    }

    /// <summary>
    /// Replaces the stored number only when it still equals strCurAppNo, so a mismatched current
    /// value updates no row.
    /// </summary>
    public void SaveValue(string strCurAppNo, string strNewAppNo)
    {
        appData = new XData(DatabaseContext.Connection);
        appData.CreateCommand(XData.CommandType.UpdateCommand, SQLStatements.SQL_0142);
        appData.UpdateValue(SQLStatements.SQL_0153, strNewAppNo);
        appData.UpdateCondition(SQLStatements.SQL_0153, VariableStatement.sqlNumberic, strCurAppNo, VariableStatement.sqlAnd);
        appData.UpdateCondition(VariableStatement.sqlModuleCode, VariableStatement.sqlNumberic, XModCode, VariableStatement.sqlAnd);
        appData.UpdateCondition(VariableStatement.sqlCompanyCode, VariableStatement.sqlNumberic, AppConfig.SystemUserName, string.Empty);
        appData.ExecuteCommand();
        appData = null;
    }

    /// <summary>
    /// Queues the same conditional update as SaveValue into the caller's batch instead of executing
    /// it; it runs only when the caller executes theAppRout.
    /// </summary>
    public void AppendSaveCommands(string strCurAppNo, string strNewAppNo, ref CommandBuilder theAppRout)
    {
        theAppRout.StartNamedBatch(CommandBuilder.CommandKind.Update, SQLStatements.SQL_0142);
        theAppRout.AddField(SQLStatements.SQL_0153, strNewAppNo);
        theAppRout.AddCondition(SQLStatements.SQL_0153, VariableStatement.sqlNumberic, strCurAppNo, VariableStatement.sqlAnd);
        theAppRout.AddCondition(VariableStatement.sqlModuleCode, VariableStatement.sqlNumberic, XModCode, VariableStatement.sqlAnd);
        theAppRout.AddCondition(VariableStatement.sqlCompanyCode, VariableStatement.sqlNumberic, AppConfig.SystemUserName, string.Empty);
        theAppRout.EndBatch();
    }

    /// <summary>
    /// For example, "AB-12-00" splits into three parts, the last of length 2, so three characters
    /// are removed, giving "AB-12". Text without a hyphen comes back unchanged.
    /// </summary>
    public string RemoveLastSegment(string AppNo)
    {
        string[] strSplit = AppNo.Split('-');
        if (strSplit.Length < 2)
            return AppNo;
        string newAppNo = AppNo.Remove(AppNo.Length - (strSplit[strSplit.Length - 1].Length + 1)); // Remove -00 part

        strSplit = null;

        return newAppNo;
    }

    #endregion
}
