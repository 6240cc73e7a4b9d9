/*
 * Wraps a System.Data.SQLite connection in three paths: direct SQL text that is run at once, a
 * single prepared command with named parameters, and a batch that builds several INSERT, UPDATE or
 * DELETE statements into one command text. For a batch, call ResetBuffers, then BeginBatch,
 * AddColumnValue or AddReference, and EndBatch once per statement, and finally ExecuteBatch.
 * EndBatch appends the statement's SQL, records its parameter names and values, and increments
 * batchIndex. The index is part of each parameter name, so the same column can appear in several
 * statements of one command. Methods report errors as integer codes plus an out message rather
 * than throwing.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;

// ReSharper disable once CheckNamespace
internal sealed class SqliteDatabase
{
    private string path = string.Empty;
    public SQLiteConnection Connection;
    private string sqlText = string.Empty;
    public SQLiteCommand Command;
    private ArrayList columnNames;
    private ArrayList columnValues;
    private ArrayList parameterNames;
    private ArrayList parameterValues;
    private ArrayList conditionColumns;
    private ArrayList conditionValues;
    private ArrayList conditionOperators;
    private ArrayList conditionJoins;
    private StringBuilder batchSql;
    private string tableName = string.Empty;
    private BatchKind batchKind;
    private int longTimeout = 7200000;
    private int shortTimeout = 60000;
    private bool useShortTimeout;
    private byte[] password;
    private bool hasPassword;
    private int batchIndex;

    public SqliteDatabase()
    {
        this.parameterNames = new ArrayList();
        this.parameterValues = new ArrayList();
    }

    public SqliteDatabase(string path)
    {
        this.path = path;
        this.parameterNames = new ArrayList();
        this.parameterValues = new ArrayList();
    }

    public void SetPasswordBytes(byte[] password)
    {
        this.hasPassword = true;
        this.password = password;
    }

    public void SetPath(string path)
    {
        this.path = path;
    }

    public int Open2(out string error)
    {
        int num = -1;
        error = string.Empty;
        try
        {
            // The connection string is the path wrapped in two StringTable pieces. The password is
            // applied before Open because SetPassword acts on a connection that is not yet open.
            // Returns 0 on success, or 1 with the exception message after a StringTable prefix.
            this.Connection = new SQLiteConnection(StringTable.Get(1522315460) + this.path + StringTable.Get(1522315497));
            if (this.hasPassword)
            {
                this.Connection.SetPassword(this.password);
            }
            this.Connection.Open();
            num = 0;
        }
        catch (Exception exception)
        {
            num = 1;
            error = StringTable.Get(1522315507) + exception.Message;
        }

        return num;
    }

    public int CreateDatabase(string path)
    {
        int num = -1;
        // An existing file is deleted first, so the database always starts empty; returns 2 if the
        // delete throws, without changing path or Connection.
        if (File.Exists(path))
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                num = 2;
                return num;
            }
        }

        this.path = path;
        try
        {
            // Uses a different connection-string suffix than Open2. Returns 1 on any open failure
            // and keeps no message.
            this.Connection = new SQLiteConnection(StringTable.Get(1522315460) + this.path + StringTable.Get(1522315304));
            if (this.hasPassword)
            {
                this.Connection.SetPassword(this.password);
            }
            this.Connection.Open();
            num = 0;
        }
        catch (Exception)
        {
            num = 1;
        }

        return num;
    }

    /// <summary>
    /// Must run before each new batch: ExecuteBatch sets batchSql to null on success, and EndBatch
    /// nulls the column and condition lists. This also clears the parameters collected so far and
    /// restarts batchIndex at 0.
    /// </summary>
    public void ResetBuffers()
    {
        this.columnNames = new ArrayList();
        this.columnValues = new ArrayList();
        this.parameterNames = new ArrayList();
        this.parameterValues = new ArrayList();
        this.conditionColumns = new ArrayList();
        this.conditionValues = new ArrayList();
        this.conditionOperators = new ArrayList();
        this.conditionJoins = new ArrayList();
        this.batchSql = null;
        this.batchIndex = 0;
        this.batchSql = new StringBuilder();
    }

    /// <summary>
    /// The command uses whatever Connection holds when this is called. The timeout is longTimeout
    /// unless useShortTimeout is true. Parameters then go straight onto Command through
    /// AddParameter, not into the batch lists.
    /// </summary>
    public void PrepareCommand(string sql)
    {
        this.sqlText = sql;
        this.Command = new SQLiteCommand();
        this.Command.Connection = this.Connection;
        this.Command.CommandText = this.GetSqlText();
        if (this.useShortTimeout)
        {
            this.Command.CommandTimeout = this.shortTimeout;
            return;
        }
        this.Command.CommandTimeout = this.longTimeout;
    }

    public string GetSqlText()
    {
        return this.sqlText;
    }

    public void AddParameter(string name, object value)
    {
        this.Command.Parameters.AddWithValue(name, value);
    }

    private void AddBatchParameter(string name, object value)
    {
        this.parameterNames.Add(name);
        this.parameterValues.Add(value);
    }

    private int GetBatchParameterCount()
    {
        return this.parameterNames.Count;
    }

    /// <summary>
    /// Ignored when no connection is open. Otherwise it adds to the current statement's lists,
    /// which exist only between BeginBatch and EndBatch.
    /// </summary>
    public void AddColumnValue(string column, object value)
    {
        if (this.Connection == null)
        {
            return;
        }
        this.columnNames.Add(column);
        this.columnValues.Add(value);
    }

    public void AddReference(string column, string comparison, object value, string join)
    {
        if (this.Connection == null)
        {
            return;
        }
        // Conditions are recorded only for Update and Delete statements; for Insert the call does
        // nothing.
        if (this.batchKind != BatchKind.Update && this.batchKind != BatchKind.Delete)
        {
            return;
        }
        this.conditionColumns.Add(column);
        this.conditionOperators.Add(comparison);
        this.conditionValues.Add(value);
        this.conditionJoins.Add(join);
    }

    /// <summary>
    /// Starts one statement of a batch. Call ResetBuffers first. The column and condition lists are
    /// recreated here for each statement.
    /// </summary>
    public void BeginBatch(BatchKind kind, string table)
    {
        if (this.Connection == null)
        {
            return;
        }
        this.batchKind = kind;
        this.columnNames = new ArrayList();
        this.columnValues = new ArrayList();
        this.conditionColumns = new ArrayList();
        this.conditionValues = new ArrayList();
        this.conditionOperators = new ArrayList();
        this.conditionJoins = new ArrayList();
        this.tableName = table;
    }

    /// <summary>
    /// Builds the SQL for the current kind, appends it to batchSql, and registers its parameters as
    /// a side effect of the builders. It then drops the per-statement lists and advances
    /// batchIndex. The next statement therefore needs BeginBatch, and its parameter names will not
    /// match those already added.
    /// </summary>
    public void EndBatch()
    {
        if (this.Connection == null)
        {
            return;
        }
        string text = string.Empty;
        switch (this.batchKind)
        {
            case BatchKind.Insert:
                text = this.BuildInsertSql();
                break;
            case BatchKind.Delete:
                text = this.BuildConditionSql(BatchVariant.Delete);
                break;
            case BatchKind.Update:
                text = this.BuildUpdateSql();
                break;
        }

        this.batchSql.Append(text);
        this.columnValues = null;
        this.columnNames = null;
        this.conditionColumns = null;
        this.conditionValues = null;
        this.conditionOperators = null;
        this.conditionJoins = null;
        this.batchIndex++;
    }

    private string BuildInsertSql()
    {
        // The template is filled with three values: the table, the column list and the list of
        // parameter names. A separator follows every item except the last. Example: columns A and
        // B in statement 2 give "A<sep>B", and two names, each built from A or B with the suffix
        // 2.
        string text = StringTable.Get(1522315317);
        string result = string.Empty;
        string text2 = string.Empty;
        string text3 = string.Empty;
        int num = 0;
        num = this.columnNames.Count;
        for (int i = 0; i < num; i++)
        {
            if (i + 1 < num)
            {
                text2 = text2 + this.columnNames[i] + StringTable.Get(1522308520);
                text3 = text3 + StringTable.Get(1522315374) + this.columnNames[i] + StringTable.Get(1522315366) + this.batchIndex + StringTable.Get(1522308520);
            }
            else
            {
                text2 += this.columnNames[i];
                text3 = text3 + StringTable.Get(1522315374) + this.columnNames[i] + StringTable.Get(1522315366) + this.batchIndex;
            }
        }

        result = string.Format(text, this.tableName, text2, text3);
        num = this.columnValues.Count;
        for (int j = 0; j < num; j++)
        {
            // The names registered here are built the same way as those written into the SQL text,
            // so each placeholder gets its value from columnValues in the same order.
            this.AddBatchParameter(StringTable.Get(1522315374) + this.columnNames[j] + StringTable.Get(1522315366) + this.batchIndex, this.columnValues[j]);
        }

        return result;
    }

    private string BuildUpdateSql()
    {
        string text = StringTable.Get(1522315378);
        string text2 = string.Empty;
        string text3 = string.Empty;
        string result = string.Empty;
        int num = 0;
        num = this.columnNames.Count;
        for (int i = 0; i < num; i++)
        {
            if (i + 1 < num)
            {
                // Each SET item pairs a column with a parameter name ending in batchIndex. The
                // last item ends with a different StringTable piece than the separator used
                // between items.
                text2 = text2 + this.columnNames[i] + StringTable.Get(1522315688) + this.columnNames[i] + StringTable.Get(1522315685) + this.batchIndex + StringTable.Get(1522308520);
            }
            else
            {
                text2 = text2 + this.columnNames[i] + StringTable.Get(1522315688) + this.columnNames[i] + StringTable.Get(1522315685) + this.batchIndex + StringTable.Get(1522307038);
            }
        }

        num = this.conditionColumns.Count;
        for (int j = 0; j < num; j++)
        {
            // Every condition, including the last, is followed by its own join text, so the
            // caller's join strings decide how the clauses connect. Condition names append j and
            // then batchIndex with no separator; for example, condition 0 in statement 3 ends in
            // "03".
            text3 = text3 + this.conditionColumns[j] + StringTable.Get(1522307038) + this.conditionOperators[j] + StringTable.Get(1522315697) + this.conditionColumns[j] + StringTable.Get(1522315720) + j + this.batchIndex + StringTable.Get(1522307038) + this.conditionJoins[j] + StringTable.Get(1522307038);
        }

        // With no conditions, the clause is replaced by a fixed StringTable text rather than left
        // empty.
        if (text3.Trim().Equals(string.Empty))
        {
            text3 = StringTable.Get(1522315716);
        }

        result = string.Format(text, this.tableName, text2, text3);
        num = this.columnNames.Count;
        for (int k = 0; k < num; k++)
        {
            // SET parameters are registered with the infix used in the SET text, and condition
            // parameters with the condition infix. This keeps the two name sets apart even when a
            // column is both set and tested.
            this.AddBatchParameter(StringTable.Get(1522315374) + this.columnNames[k] + StringTable.Get(1522315685) + this.batchIndex, this.columnValues[k]);
        }

        num = this.conditionColumns.Count;
        for (int l = 0; l < num; l++)
        {
            this.AddBatchParameter(StringTable.Get(1522315374) + this.conditionColumns[l] + StringTable.Get(1522315720) + l + this.batchIndex, this.conditionValues[l]);
        }

        return result;
    }

    /// <summary>
    /// Only the Delete variant is reached from EndBatch. A variant other than Select or Delete
    /// leaves the template empty, so string.Format returns an empty string.
    /// </summary>
    private string BuildConditionSql(BatchVariant variant)
    {
        int num = 0;
        string text2;
        int num2;
        string text = text2 = string.Empty;
        if (variant == BatchVariant.Select)
        {
            text = StringTable.Get(1522315731);
        }
        else if (variant == BatchVariant.Delete)
        {
            text = StringTable.Get(1522315770);
        }

        text2 = string.Empty;
        string result = string.Empty;
        num2 = 0;
        // Exceptions while building the clause are swallowed. The method then falls back to the
        // fixed no-condition text below.
        try
        {
            num2 = this.conditionColumns.Count;
            for (num = 0; num < num2; num++)
            {
                text2 = text2 + this.conditionColumns[num] + StringTable.Get(1522307038) + this.conditionOperators[num] + StringTable.Get(1522315697) + this.conditionColumns[num] + num + this.batchIndex + StringTable.Get(1522307038) + this.conditionJoins[num] + StringTable.Get(1522307038);
            }
        }
        catch (Exception)
        {
        }

        if (text2.Trim().Equals(string.Empty))
        {
            text2 = StringTable.Get(1522315716);
        }

        result = string.Format(text, this.tableName, text2);
        try
        {
            num2 = this.conditionColumns.Count;
            for (int i = 0; i < num2; i++)
            {
                // Parameter names use the shared prefix followed by column, index and batchIndex.
                // Errors here are also swallowed, so some values may never be registered.
                this.AddBatchParameter(StringTable.Get(1522315374) + this.conditionColumns[i] + i + this.batchIndex, this.conditionValues[i]);
            }
        }
        catch (Exception)
        {
        }

        return result;
    }

    public int FillTable(string tableName, ref DataTable table, out string error)
    {
        int result = -1;
        error = string.Empty;
        var dataTable = new DataTable(tableName);
        dataTable.Columns.Clear();
        dataTable.Clear();
        // Runs the command set by PrepareCommand. Afterwards Command is set to null, so the next
        // query needs a new PrepareCommand. The out table is assigned even after a failure, which
        // returns 10 with the message.
        var sqLiteDataAdapter = new SQLiteDataAdapter(this.Command);
        try
        {
            sqLiteDataAdapter.Fill(dataTable);
            result = 0;
        }
        catch (Exception ex)
        {
            result = 10;
            error = ex.Message;
        }

        this.Command = null;
        table = dataTable;
        sqLiteDataAdapter.Dispose();
        sqLiteDataAdapter = null;
        return result;
    }

    public int ExecuteBatch(out string error)
    {
        int result = -1;
        string value = string.Empty;
        // Without a connection, returns -1 and an empty message and runs nothing.
        if (this.Connection == null)
        {
            error = value;
            return result;
        }
        string commandText = string.Empty;
        this.Command = new SQLiteCommand();
        this.Command.Connection = this.Connection;
        commandText = this.batchSql.ToString();
        this.Command.CommandText = commandText;
        // Every parameter collected since the last ResetBuffers is attached to the single combined
        // command in the order it was added.
        for (int i = 0; i < this.GetBatchParameterCount(); i++)
        {
            this.Command.Parameters.AddWithValue(this.parameterNames[i].ToString(), this.parameterValues[i]);
        }

        try
        {
            // Only SQLiteException is caught and mapped to 11. Other exception types propagate to
            // the caller. On success batchSql becomes null, so another batch requires
            // ResetBuffers.
            this.Command.ExecuteNonQuery();
            this.batchSql = null;
            this.columnValues = null;
            this.columnNames = null;
            result = 0;
        }
        catch (SQLiteException ex)
        {
            value = ex.Message;
            result = 11;
        }

        error = value;
        return result;
    }

    public int ReadResult(out DataTable table, out string error)
    {
        int num = -1;
        string empty = string.Empty;
        var dataTable = new DataTable();
        try
        {
            // Reads from the existing Command and leaves it set, unlike FillTable. On error it
            // returns 1 and an empty table.
            SQLiteDataReader sqLiteDataReader = this.Command.ExecuteReader();
            dataTable.Load(sqLiteDataReader);
            sqLiteDataReader.Close();
            num = 0;
        }
        catch (Exception ex)
        {
            num = 1;
            empty = ex.Message;
        }

        table = dataTable;
        error = empty;
        return num;
    }

    /// <summary>
    /// Errors are swallowed, so a failed query is indistinguishable from one that returns no rows;
    /// QueryTableWithError gives the code and message instead.
    /// </summary>
    public DataTable QueryTable(string sql)
    {
        var dataTable = new DataTable(StringTable.Get(1522315551));
        var sqLiteCommand = new SQLiteCommand(this.Connection);
        sqLiteCommand.CommandText = sql;
        try
        {
            SQLiteDataReader sqLiteDataReader = sqLiteCommand.ExecuteReader();
            dataTable.Load(sqLiteDataReader);
            sqLiteDataReader.Close();
        }
        catch (Exception)
        {
        }

        return dataTable;
    }

    public DataTable QueryTableWithError(string sql, out string error, out int result)
    {
        var dataTable = new DataTable(StringTable.Get(1522315551));
        string empty = string.Empty;
        int num = -1;
        var sqLiteCommand = new SQLiteCommand(this.Connection);
        sqLiteCommand.CommandText = sql;
        try
        {
            SQLiteDataReader sqLiteDataReader = sqLiteCommand.ExecuteReader();
            dataTable.Load(sqLiteDataReader);
            sqLiteDataReader.Close();
            num = 0;
        }
        catch (Exception ex)
        {
            num = 1;
            empty = ex.Message;
        }

        result = num;
        error = empty;
        return dataTable;
    }

    /// <summary>
    /// Runs the SQL text as given, with no parameters; returns 0 on success or 1 with the exception
    /// message.
    /// </summary>
    public int ExecuteStatement(string sql, out string error)
    {
        int num = -1;
        error = string.Empty;
        var sqLiteCommand = new SQLiteCommand(this.Connection);
        sqLiteCommand.CommandText = sql;
        try
        {
            sqLiteCommand.ExecuteNonQuery();
            num = 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            num = 1;
        }

        return num;
    }

    public void Close2()
    {
        try
        {
            // Closes and releases only an open connection. Any exception is swallowed, including
            // the one thrown when Connection is already null.
            if (this.Connection.State == ConnectionState.Open)
            {
                this.Connection.Close();
                this.Connection.Dispose();
                this.Connection = null;
            }
        }
        catch (Exception)
        {
        }
    }

    internal enum BatchKind
    {
        Insert = 0,
        Delete = 1,
        Update = 2
    }

    internal enum BatchVariant
    {
        Delete = 0,
        Select = 1
    }
}
