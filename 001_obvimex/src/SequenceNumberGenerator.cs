/*
 * Builds the next document number for one transaction type from three configured segments and two
 * separators. A segment equal to a marker string is replaced by the type's counter, which is read,
 * incremented and written back; any other segment is used as literal text. The counter is fetched
 * at most once per BuildNextNumber call and shared by every marker segment through currentCode.
 * The composed number is stored on the same settings row. ResetCounter later passes the last
 * counter value to a custom batch.
 */
using System;
using System.Data;

using Pelvonor.Database;

/// <summary>
/// 按设定的格式生成单据编号
/// </summary>
internal sealed class SequenceNumberGenerator
{
    /// <summary>
    /// dbMan is created fresh for each database step and set to null afterwards, so it holds no
    /// state between calls.
    /// </summary>
    private XData dbMan;
    //编码格式
    private string prefixFormat;
    private string middleFormat;
    private string suffixFormat;
    //分隔符
    private string firstSeparator;
    private string secondSeparator;
    //编码长度
    private int digitCount = 0;
    /// <summary>
    /// Holds the counter value from the last database read in GetNextSequence. ResetCounter passes
    /// it on and then clears it.
    /// </summary>
    private long currentSequence;
    private ValueConverter converter = new ValueConverter();
    /// <summary>
    /// 当前编码
    /// </summary>
    private string currentCode = string.Empty;

    /// <summary>
    /// Set once by the constructor and used as the key for every settings query and update.
    /// </summary>
    private string transactionNo = string.Empty;

    public SequenceNumberGenerator(XConnection cn, string transactionType)
    {
        currentCode = string.Empty;
        transactionNo = transactionType;
        digitCount = 0;
    }

    /// <summary>
    /// 获取当前编码的相关设置
    /// </summary>
    /// <returns></returns>
    private void LoadFormatSettings()
    {
        dbMan = new XData(DatabaseContext.Connection);

        dbMan.SQLCommand = StringTable.Get(1043478371);
        dbMan.AddParameter(StringTable.Get(1043478330), transactionNo);
        DataTable dataTable = null;
        // On a positive result code, or when no settings row exists, the format fields keep their
        // earlier values. On a first call these are null and add nothing to the concatenated
        // number. digitCount has already been reset to 0 by BuildNextNumber.
        if (dbMan.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref dataTable, true) > 0)
        {
            return;
        }

        if (dataTable.Rows.Count > 0)
        {
            prefixFormat = ValueConverter.ToText(dataTable.Rows[0][StringTable.Get(1043478310)]);
            middleFormat = ValueConverter.ToText(dataTable.Rows[0][StringTable.Get(1043476690)]);
            suffixFormat = ValueConverter.ToText(dataTable.Rows[0][StringTable.Get(1043476702)]);
            firstSeparator = ValueConverter.ToText(dataTable.Rows[0][StringTable.Get(1043476682)]);
            secondSeparator = ValueConverter.ToText(dataTable.Rows[0][StringTable.Get(1043476727)]);
            digitCount = ValueConverter.ToInt(dataTable.Rows[0][StringTable.Get(1043476732)]);
        }
        dataTable = null;
        dbMan = null;
    }

    private string Repeat(string text, int count)
    {
        string result = string.Empty;
        // Concatenates text count times; a count of 0 or less gives the empty string.
        for (int index = 1; index <= count; index++)
        {
            result += text;
        }
        return result;
    }

    private string GetNextSequence()
    {
        // A cached value means an earlier marker segment in this BuildNextNumber call already took
        // a number, so every marker segment shares it.
        if (!currentCode.Equals(string.Empty))
        {
            return currentCode;
        }

        long num = 0;
        dbMan = new XData(DatabaseContext.Connection);
        dbMan.SQLCommand = StringTable.Get(1043476719);
        dbMan.AddParameter(StringTable.Get(1043478330), transactionNo);
        DataTable dataTable = null;

        // A positive result code returns an empty segment and leaves currentCode empty, so a later
        // marker segment runs the query again.
        if (dbMan.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref dataTable, true) > 0)
        {
            return string.Empty;
        }

        // With no row, the counter stays 0 and 0 is still written back. With a stored 41, the new
        // value is 42.
        if (dataTable.Rows.Count > 0)
        {
            num = ValueConverter.ToInt64(dataTable.Rows[0][StringTable.Get(1043476650)]);
            num = num + 1;
        }

        currentSequence = num;

        dbMan.CreateCommand(XData.CommandType.UpdateCommand, StringTable.Get(1043476566));
        dbMan.UpdateValue(StringTable.Get(1043476650), num);
        dbMan.UpdateCondition(StringTable.Get(1043476553), StringTable.Get(1043515119), transactionNo, string.Empty);

        try
        {
            dbMan.ExecuteCommand();
        }
        catch (Exception)
        {
            throw;
        }
        dbMan = null;

        // With no configured width, the number is printed plainly, e.g. 42. Otherwise, the
        // string-table entry repeated digitCount times serves as a custom numeric format string.
        if (digitCount <= 0)
        {
            currentCode = num.ToString();
        }
        else
        {
            currentCode = num.ToString(Repeat(StringTable.Get(1043513665), digitCount));
        }

        return currentCode;
    }

    private string ResolveSegment(string message)
    {
        string strMessage = string.Empty;
        if (message == StringTable.Get(1043476598))
        {
            strMessage = GetNextSequence();
        }
        else
        {
            strMessage = message;
        }
        return strMessage;
    }

    /// <summary>
    /// 生成下一个单据编号
    /// </summary>
    public string BuildNextNumber()
    {
        // Clearing currentCode forces a new counter read for this number. Clearing digitCount
        // makes a missing settings row fall back to plain formatting.
        currentCode = string.Empty;
        digitCount = 0;

        LoadFormatSettings();

        string strCode = string.Empty;

        string strCodePrefix = ResolveSegment(prefixFormat);
        string strCodeMiddle = ResolveSegment(middleFormat);
        string strCodeSuffix = ResolveSegment(suffixFormat);
        // For example, prefix "AB", a middle equal to the marker, an empty suffix, separators "-"
        // and counter 42 give "AB-42-".
        strCode = strCodePrefix + firstSeparator + strCodeMiddle + secondSeparator + strCodeSuffix;
        dbMan = new XData(DatabaseContext.Connection);
        dbMan.CreateCommand(XData.CommandType.UpdateCommand, StringTable.Get(1043476566));
        // The composed number is written to the same settings row, keyed by transactionNo.
        dbMan.UpdateValue(StringTable.Get(1043476578), strCode);
        dbMan.UpdateCondition(StringTable.Get(1043476553), StringTable.Get(1043515119), transactionNo, string.Empty);
        dbMan.ExecuteCommand();

        dbMan = null;
        return strCode;
    }

    /// <summary>
    /// 回写当前序号
    /// </summary>
    public void ResetCounter(string strExecSql)
    {
        string strMessage = string.Empty;
        string strBackMessage = string.Empty;

        strBackMessage = StringTable.Get(1043476588);
        CommandBuilder esClsSelfSQLClsDb = new CommandBuilder();
        // The custom batch uses a filter text from the string table and passes the transaction
        // type and currentSequence. Afterwards currentSequence is zeroed, so a repeated call
        // passes 0.
        esClsSelfSQLClsDb.StartNamedBatch(CommandBuilder.CommandKind.Custom, StringTable.Get(1043524359));
        esClsSelfSQLClsDb.SetFilter(strBackMessage);
        esClsSelfSQLClsDb.AddField(StringTable.Get(1043476942), transactionNo);
        esClsSelfSQLClsDb.AddField(StringTable.Get(1043476987), currentSequence);
        esClsSelfSQLClsDb.EndBatch();
        esClsSelfSQLClsDb.Execute(out strMessage);
        currentSequence = 0;
    }
}
