/*
 * Decrypts an encrypted JSON context, deserializes it into a DataSet and reads five identifiers
 * from its context table. The transaction, product and entry identifiers choose which string-table
 * fragments are joined into the SQL text, and the other identifiers are bound as parameters. XData
 * runs the query. On a reported error the error text is returned unencrypted; otherwise the result
 * table is serialized to indented JSON, encrypted with the same invoker and prefixed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Pelvonor.Database;
using Newtonsoft.Json;
using DataSet = System.Data.DataSet;

internal sealed class SqlJsonExporter
{
  public SqlJsonExporter()
  {
  }
  public string ExecuteJsonQuery(string ContextJson)
  {
    string sSQLCommand = string.Empty;
    string sErrorMessage = string.Empty, sContextJson = string.Empty;
    DataTable dtRecords = null;

    DataSet oDataSet = new DataSet(StringTable.Get(1043516645));

    RemoteInvoker oInvoker = new RemoteInvoker(AppConfig.ServiceUrl);

    #region Json code to Dataset

    // Decryption uses the same invoker and true flag as the EncryptText call that protects the
    // reply.
    DataSet oJsonDataSet = JsonConvert.DeserializeObject<DataSet>(oInvoker.DecryptText(ContextJson, true));

    DataTable dtContextInfo = oJsonDataSet.Tables[StringTable.Get(1043516561)];
    String sProdID = string.Empty, sDEIID = string.Empty,
         sTransID = string.Empty, sCDCID = string.Empty, sPDID = string.Empty;

    // Each row overwrites all five identifiers, so only the last row's values are used. With no
    // rows, they all stay empty strings.
    foreach (DataRow dr in dtContextInfo.Rows)
    {
      sProdID = ValueConverter.ToText(dr[StringTable.Get(1043549651)]);
      sDEIID = ValueConverter.ToText(dr[StringTable.Get(1043549635)]);
      sTransID = ValueConverter.ToText(dr[StringTable.Get(1043549685)]);
      sCDCID = ValueConverter.ToText(dr[StringTable.Get(1043593836)]);
      sPDID = ValueConverter.ToText(dr[StringTable.Get(1043521571)]);
    }
    #endregion

    #region Query Framing Section

    // The transaction identifier is tested against the same string-table entry as the first
    // product test. If no branch matches, nothing is appended and the command stays empty.
    if (sTransID == StringTable.Get(1043517263))
    {
      if (sProdID == StringTable.Get(1043517263))
      {
        sSQLCommand += StringTable.Get(1043549668);
        sSQLCommand += StringTable.Get(1043549560);
      }
      else if (sProdID == StringTable.Get(1043513754))
      {
        if (sDEIID == StringTable.Get(1043514331))
        {
          sSQLCommand += StringTable.Get(1043549668);
          sSQLCommand += StringTable.Get(1043549827);
        }
        else if (sDEIID == StringTable.Get(1043573066))
        {
          sSQLCommand += StringTable.Get(1043549668);
          sSQLCommand += StringTable.Get(1043549742);
        }
      }
    }
    else if (sProdID == StringTable.Get(1043517263))
    {
      // The three branches outside the transaction test start and end with the same fragments, so
      // a change to that shared opening or closing must be repeated in each branch.
      sSQLCommand += StringTable.Get(1043550051);
      sSQLCommand += StringTable.Get(1043549972);
      sSQLCommand += StringTable.Get(1043548347);
      sSQLCommand += StringTable.Get(1043548334);
      sSQLCommand += StringTable.Get(1043548626);
      sSQLCommand += StringTable.Get(1043549972);
      sSQLCommand += StringTable.Get(1043548637);
      sSQLCommand += StringTable.Get(1043548604);
      sSQLCommand += StringTable.Get(1043548473);
    }
    else if (sProdID == StringTable.Get(1043513754))
    {
      if (sDEIID == StringTable.Get(1043514331))
      {
        sSQLCommand += StringTable.Get(1043550051);
        sSQLCommand += StringTable.Get(1043549972);
        sSQLCommand += StringTable.Get(1043548347);
        sSQLCommand += StringTable.Get(1043548892);
        sSQLCommand += StringTable.Get(1043548626);
        sSQLCommand += StringTable.Get(1043549972);
        sSQLCommand += StringTable.Get(1043548637);
        sSQLCommand += StringTable.Get(1043548744);
        sSQLCommand += StringTable.Get(1043548473);
      }
      else if (sDEIID == StringTable.Get(1043573066))
      {
        sSQLCommand += StringTable.Get(1043550051);
        sSQLCommand += StringTable.Get(1043549133);
        sSQLCommand += StringTable.Get(1043549036);
        sSQLCommand += StringTable.Get(1043548935);
        sSQLCommand += StringTable.Get(1043548626);
        sSQLCommand += StringTable.Get(1043549133);
        sSQLCommand += StringTable.Get(1043559605);
        sSQLCommand += StringTable.Get(1043559450);
        sSQLCommand += StringTable.Get(1043548473);
      }
    }

    #endregion
    XData xdata = new XData(DatabaseContext.Connection);
    xdata.SQLCommand = sSQLCommand;
    // All three parameters are bound whichever branch built the command. The second parameter
    // takes a fixed string-table value, not one read from the context.
    xdata.AddParameter(StringTable.Get(1043512929), sPDID);
    xdata.AddParameter(StringTable.Get(1043479007), StringTable.Get(1043502856));
    xdata.AddParameter(StringTable.Get(1043594878), sCDCID);
    int iRetVal = xdata.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref dtRecords, out sErrorMessage, true);

    // Only a positive return code counts as failure. Zero or a negative code continues to the
    // success path.
    if (iRetVal > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sErrorMessage);
    }

    oDataSet.Tables.Add(dtRecords);

    sContextJson = JsonConvert.SerializeObject(oDataSet, Newtonsoft.Json.Formatting.Indented);
    sContextJson = oInvoker.EncryptText(sContextJson, true);
    // A successful reply is a string-table prefix followed by the encrypted JSON.
    return StringTable.Get(1043516894) + sContextJson;
  }
}
