/// <summary>
/// Turns byte blocks into fixed-size output through a padding helper, forwards argument arrays to
/// an invoker built over an embedded resource stream, wraps enum values that can be converted from
/// several numeric value kinds, and builds PostgreSQL statements batch by batch. BlockPadding
/// derives header and trailer lengths from the context's bit count, and PaddedTransform reads them
/// once and then runs create, finish and write in that order. Each ProcedureInvoker call gets a new
/// AssemblyMarker from ResourceLoader, which shares one FieldDefinitions instance across the
/// process and one resource stream per thread. CommandBuilder expects StartBatch or
/// StartNamedBatch, then AddField or AddCondition, then EndBatch for each batch, and finally
/// Execute or GetResult; in Transaction mode each batch runs as it ends and Execute commits or
/// rolls back, otherwise the joined SQL of all batches runs as one command. CipherSettings holds
/// five mutable integers compared by value.
/// </summary>
internal sealed class BlockPadding {
    private BlockContext context;
    private int keyBits;
    private int headerLength;
    private int trailerLength;
    public BlockPadding() {
    }
    /// <summary>
    /// Must run before FinishBlock, because that method reads the stored context. The bit count
    /// from context.bzl().ceg() sets both lengths, and the direction decides which one gets the
    /// extra byte. For example, 1024 bits when encrypting gives header 127 and trailer 128, and
    /// when decrypting gives header 128 and trailer 127.
    /// </summary>
    public void Configure(bool forEncryption, BlockContext blockContext) {
        context = blockContext;
        keyBits = context.bzl().ceg();
        this.SetHeaderLength(ComputeHeaderLength(keyBits, forEncryption));
        this.SetTrailerLength(ComputeTrailerLength(keyBits, forEncryption));
    }
    public int GetHeaderLength() {
        return headerLength;
    }
    private void SetHeaderLength(int length) {
        headerLength = length;
    }
    public int GetTrailerLength() {
        return trailerLength;
    }
    private void SetTrailerLength(int length) {
        trailerLength = length;
    }
    /// <summary>
    /// Decryption rounds bits up to whole bytes, (bits + 7) / 8, while encryption uses (bits - 1) /
    /// 8, which is one byte less whenever bits is a multiple of 8. For 2048 bits that gives 256
    /// against 255.
    /// </summary>
    private static int ComputeHeaderLength(int bits, bool forEncryption) {
        if (!forEncryption) {
            return (bits + 7) / 8;
        }
        return (bits - 1) / 8;
    }
    /// <summary>
    /// Mirrors ComputeHeaderLength with the two directions swapped, so for any bit count the
    /// trailer length of one direction equals the header length of the other.
    /// </summary>
    private static int ComputeTrailerLength(int bits, bool forEncryption) {
        if (!forEncryption) {
            return (bits - 1) / 8;
        }
        return (bits + 7) / 8;
    }
    /// <summary>
    /// Wraps the caller's slice in a BlockBuffer and does no length check here; the constant 1 is
    /// passed through as it stands.
    /// </summary>
    public BlockBuffer CreateBlock(byte[] input, int offset, int length) {
        return new BlockBuffer(1, input, offset, length);
    }
    /// <summary>
    /// Left-pads with zero bytes so the written block always fills exactly the trailer length. For
    /// example, with trailer 128 and block.bhm() returning 126, two zero bytes are cleared at
    /// offset and the block is written from offset + 2. If bhm() exceeds the trailer length, the
    /// padding is negative and Array.Clear throws. The output array must hold offset plus trailer
    /// length bytes, and the return value is always the trailer length.
    /// </summary>
    public int WriteBlock(BlockBuffer block, byte[] output, int offset) {
        int padding = this.GetTrailerLength() - block.bhm();
        System.Array.Clear(output, offset, padding);
        offset += padding;
        block.bhj(output, offset);
        return this.GetTrailerLength();
    }
    /// <summary>
    /// Passes the block through bhj together with values taken from the context set in Configure,
    /// and returns the BlockBuffer that bhj produces.
    /// </summary>
    public BlockBuffer FinishBlock(BlockBuffer block) {
        return block.bhj(context.lk(), context.bzl());
    }
}
/// <summary>
/// Fixes its block sizes at construction, so changing the padding afterwards would not change what
/// GetInputBlockSize and GetOutputBlockSize report.
/// </summary>
internal sealed class PaddedTransform : IBlockTransform {
    private BlockPadding padding;
    private readonly int inputBlockSize;
    private readonly int outputBlockSize;
    /// <summary>
    /// The input size is the padding's header length and the output size its trailer length, so
    /// when encrypting the input block is one byte shorter than the output whenever the bit count
    /// is a multiple of 8.
    /// </summary>
    public PaddedTransform(bool forEncryption, BlockContext context) {
        padding = new BlockPadding();
        padding.Configure(forEncryption, context);
        inputBlockSize = padding.GetHeaderLength();
        outputBlockSize = padding.GetTrailerLength();
    }
    public int GetInputBlockSize() {
        return inputBlockSize;
    }
    public int GetOutputBlockSize() {
        return outputBlockSize;
    }
    /// <summary>
    /// Runs create, finish and write in order, and returns the number of bytes written, which
    /// equals GetOutputBlockSize; the random argument is not read here.
    /// </summary>
    public int TransformBlock(byte[] input, int inputOffset, int length, byte[] output, int outputOffset, System.Security.Cryptography.RandomNumberGenerator random) {
        BlockBuffer block = padding.CreateBlock(input, inputOffset, length);
        BlockBuffer result = padding.FinishBlock(block);
        return padding.WriteBlock(result, output, outputOffset);
    }
}
internal sealed class ProcedureInvoker {
    private Pelvonor.Database.XConnection connection;
    private Pelvonor.Database.XData data;
    public ProcedureInvoker(Pelvonor.Database.XConnection xConnection) {
        connection = xConnection;
    }
    /// <summary>
    /// Packs this instance, the four strings and an empty result slot into a six-element array, and
    /// the invoker fills that slot. The bool result is unboxed from axy's return value, so a null
    /// or non-bool return throws.
    /// </summary>
    public bool TryExecuteScript(string first, string second, string third, string fourth, out string message) {
        object[] args = new object[6];
        args[0] = this;
        args[1] = first;
        args[2] = second;
        args[3] = third;
        args[4] = fourth;
        args[5] = null;
        // A new invoker is built on every call, while the stream comes from the per-thread cache
        // in ResourceLoader.
        AssemblyMarker invoker = ResourceLoader.CreateInvoker();
        System.IO.Stream stream = ResourceLoader.GetResourceStream();
        try {
            return (bool)invoker.axy(stream, "", args);
        } finally {
            message = (string)args[5];
        }
    }
    /// <summary>
    /// Same calling pattern with a four-element array: this, two strings, and the message slot at
    /// index 3.
    /// </summary>
    public bool TryExecuteQuery(string first, string second, out string message) {
        object[] args = new object[4];
        args[0] = this;
        args[1] = first;
        args[2] = second;
        args[3] = null;
        AssemblyMarker invoker = ResourceLoader.CreateInvoker();
        System.IO.Stream stream = ResourceLoader.GetResourceStream();
        try {
            return (bool)invoker.axy(stream, "", args);
        } finally {
            message = (string)args[3];
        }
    }
    /// <summary>
    /// Passes only this and one result slot, so the invoker receives a two-element array and
    /// reports through index 1.
    /// </summary>
    public bool TryReadValue(out string result) {
        object[] args = new object[2];
        args[0] = this;
        args[1] = null;
        AssemblyMarker invoker = ResourceLoader.CreateInvoker();
        System.IO.Stream stream = ResourceLoader.GetResourceStream();
        try {
            return (bool)invoker.axy(stream, "", args);
        } finally {
            result = (string)args[1];
        }
    }
    /// <summary>
    /// Builds the same six-element layout as TryExecuteScript, with the message read back from
    /// index 5.
    /// </summary>
    public bool TryRunScript(string first, string second, string third, string fourth, out string message) {
        object[] args = new object[6];
        args[0] = this;
        args[1] = first;
        args[2] = second;
        args[3] = third;
        args[4] = fourth;
        args[5] = null;
        AssemblyMarker invoker = ResourceLoader.CreateInvoker();
        System.IO.Stream stream = ResourceLoader.GetResourceStream();
        try {
            return (bool)invoker.axy(stream, "", args);
        } finally {
            message = (string)args[5];
        }
    }
    /// <summary>
    /// Builds the same four-element layout as TryExecuteQuery, with the message read back from
    /// index 3.
    /// </summary>
    public bool TryRunQuery(string first, string second, out string message) {
        object[] args = new object[4];
        args[0] = this;
        args[1] = first;
        args[2] = second;
        args[3] = null;
        AssemblyMarker invoker = ResourceLoader.CreateInvoker();
        System.IO.Stream stream = ResourceLoader.GetResourceStream();
        try {
            return (bool)invoker.axy(stream, "", args);
        } finally {
            message = (string)args[3];
        }
    }
}
internal sealed class TextConstants {
    public TextConstants() {
    }
    /// <summary>
    /// Prefix of a successful reply.
    /// </summary>
    public static readonly string SuccessPrefix = "00";
    /// <summary>
    /// Resolved once from StringTable when the type is first used, and shared as static read-only
    /// values.
    /// </summary>
    public static readonly string DefaultKey = StringTable.att(1043388101);
    public static readonly string SecondaryKey = StringTable.att(1043388135);
    public static readonly string TertiaryKey = StringTable.att(1043388061);
    /// <summary>
    /// Joins the two strings with a separator taken from StringTable, so a null on either side is
    /// concatenated as empty text.
    /// </summary>
    public static string ConcatWithSeparator(string left, string right) {
        return left + StringTable.att(1043388071) + right;
    }
}
internal sealed class EnumValue : ValueBase {
    private System.Enum enumValue;
    /// <summary>
    /// Passes kind code 10 to the base class; CopyFrom treats a source of kind 10 as another
    /// EnumValue. This constructor leaves the value null, so GetValue returns null and SetObject or
    /// CopyFrom fail until a value is set.
    /// </summary>
    public EnumValue() : base(10) {
    }
    public EnumValue(System.Enum initial) : this() {
        // A null argument is replaced by Fallback.Value, so the stored enum type then becomes
        // Fallback and later conversions target that type.
        enumValue = initial ?? (System.Enum)EnumValue.Fallback.Value;
    }
    public System.Enum GetValue() {
        return enumValue;
    }
    /// <summary>
    /// Rejects null, so once a value is set it stays non-null and GetType calls in the conversions
    /// are always possible.
    /// </summary>
    public void SetValue(System.Enum newValue) {
        if (newValue == null) {
            throw new System.ArgumentException();
        }
        enumValue = newValue;
    }
    public override object GetObject() {
        return GetValue();
    }
    /// <summary>
    /// Parses value.ToString() against the current enum type, so both member names and numeric
    /// strings are accepted, and a numeric string yields that number even when no member has it. A
    /// null value or an unset current value throws.
    /// </summary>
    public override void SetObject(object value) {
        SetValue((System.Enum)System.Enum.Parse(GetValue().GetType(), value.ToString()));
    }
    /// <summary>
    /// Copies the tag first, then converts the source by its kind code while keeping this
    /// instance's enum type; each case casts the source to the holder type matching that code. An
    /// unknown kind throws ArgumentOutOfRangeException after the tag has already been copied.
    /// </summary>
    public override ValueBase CopyFrom(ValueBase source) {
        this.SetTag(source.GetTag());
        int typeCode = source.GetKind();
        switch (typeCode) {
        case 10:
            System.Type enumType = enumValue.GetType();
            System.Enum other = ((EnumValue)source).GetValue();
            // A source enum of the same type is stored directly; any other enum type is converted
            // through Enum.ToObject into this instance's type.
            if (other.GetType() == enumType) {
                SetValue(other);
            } else {
                SetValue((System.Enum)System.Enum.ToObject(enumType, other));
            }
            break;
        case 8:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((ShortValue)source).GetValue()));
            break;
        case 20:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((CounterValue)source).GetValue()));
            break;
        case 11:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((NumericValue)source).Value()));
            break;
        case 14:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((UShortVariant)source).GetValue()));
            break;
        case 7:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((UIntValue)source).Value()));
            break;
        case 12:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((UInt64Holder)source).ReadValue()));
            break;
        case 22:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((SByteValue)source).GetValue()));
            break;
        case 25:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((IntegerValue)source).GetValue()));
            break;
        case 26:
            SetValue((System.Enum)System.Enum.ToObject(enumValue.GetType(), ((ValueHolder2)source).ReadValue()));
            break;
        default:
            throw new System.ArgumentOutOfRangeException();
        }
        return this;
    }
    /// <summary>
    /// Builds the copy through the initial-value constructor, so a null value would become
    /// Fallback.Value in the copy, and then carries the tag across.
    /// </summary>
    public override ValueBase Clone() {
        EnumValue copy = new EnumValue(enumValue);
        copy.SetTag(GetTag());
        return copy;
    }
    /// <summary>
    /// Zero-valued enum used only as the substitute when the constructor receives null.
    /// </summary>
    private enum Fallback : int {
        Value = 0,
    }
}
internal sealed partial class CommandBuilder {
    private Npgsql.NpgsqlConnection connection;
    private Npgsql.NpgsqlCommand command;
    private Npgsql.NpgsqlTransaction transaction;
    /// <summary>
    /// Set by StartNamedBatch, and decides which builder EndBatch calls.
    /// </summary>
    private CommandBuilder.CommandKind commandKind;
    private Pelvonor.Database.XConnection xConnection;
    private string tableName;
    /// <summary>
    /// Accumulates the SQL of every ended batch in order; in Direct mode Execute runs the whole
    /// text as one command.
    /// </summary>
    private System.Text.StringBuilder sqlText;
    /// <summary>
    /// fieldNames and fieldValues are parallel lists that AddField keeps the same length, and the
    /// builders index both by the same position.
    /// </summary>
    private System.Collections.ArrayList fieldNames;
    private System.Collections.ArrayList fieldValues;
    /// <summary>
    /// Parallel name and value lists for command parameters. In Direct mode they accumulate across
    /// batches for the final combined command; in Transaction mode each builder clears them so that
    /// only its own batch is bound.
    /// </summary>
    private System.Collections.ArrayList parameterNames;
    private System.Collections.ArrayList parameterValues;
    /// <summary>
    /// Four parallel lists filled together by AddCondition, one entry per condition, used by
    /// BuildUpdate and BuildDelete.
    /// </summary>
    private System.Collections.ArrayList conditionFields;
    private System.Collections.ArrayList conditionValues;
    private System.Collections.ArrayList conditionOperators;
    private System.Collections.ArrayList conditionJoins;
    private System.Data.DataTable resultTable;
    /// <summary>
    /// Appended to every parameter name so that the same field used in different batches gets
    /// distinct parameter names within one combined command; EndBatch increments it.
    /// </summary>
    private int batchIndex;
    /// <summary>
    /// Counts failures of batches run in Transaction mode; once non-zero, later batches are skipped
    /// and Execute rolls back.
    /// </summary>
    private int errorCount;
    private System.Text.StringBuilder errorMessages;
    /// <summary>
    /// Direct runs everything at Execute; Transaction runs each batch as it ends and commits or
    /// rolls back at Execute.
    /// </summary>
    public CommandBuilder.TransactionMode transactionState;
    /// <summary>
    /// Holds caller-supplied SQL for Execute, Procedure and Query batches; EndBatch resets it to
    /// empty.
    /// </summary>
    private string filter = string.Empty;
    /// <summary>
    /// Stays -1 unless a Query batch runs, which sets 0 on success, 1 on failure and 2 when skipped
    /// because of earlier errors.
    /// </summary>
    private int resultCode = -1;
    /// <summary>
    /// Without a global connection it returns early, leaving xConnection null, so the public
    /// methods that check it do nothing and Execute returns 2.
    /// </summary>
    public CommandBuilder() {
        if (DatabaseContext.Connection == null) {
            return;
        }
        xConnection = DatabaseContext.Connection;
        connection = DatabaseContext.Connection.DatabaseConnection;
        sqlText = null;
        batchIndex = 0;
        sqlText = new System.Text.StringBuilder();
        parameterNames = new System.Collections.ArrayList();
        parameterValues = new System.Collections.ArrayList();
        errorCount = 0;
        resultCode = -1;
        errorMessages = new System.Text.StringBuilder();
        transactionState = CommandBuilder.TransactionMode.Direct;
    }
    /// <summary>
    /// Dereferences the argument at once, so it must not be null.
    /// </summary>
    public CommandBuilder(Pelvonor.Database.XConnection databaseConnection) {
        xConnection = databaseConnection;
        connection = databaseConnection.DatabaseConnection;
        sqlText = null;
        batchIndex = 0;
        sqlText = new System.Text.StringBuilder();
        parameterNames = new System.Collections.ArrayList();
        parameterValues = new System.Collections.ArrayList();
        errorCount = 0;
        resultCode = -1;
        errorMessages = new System.Text.StringBuilder();
        transactionState = CommandBuilder.TransactionMode.Direct;
    }
    public void SetTransactionState(CommandBuilder.TransactionMode mode) {
        transactionState = mode;
    }
    /// <summary>
    /// Switches to Transaction mode before starting the transaction, so the batches ended
    /// afterwards run immediately. The connection is not opened here, so it must already be open.
    /// </summary>
    public void BeginTransaction() {
        if (xConnection == null) {
            return;
        }
        SetTransactionState(CommandBuilder.TransactionMode.Transaction);
        transaction = connection.BeginTransaction();
    }
    public void StartBatch(CommandBuilder.CommandKind kind) {
        StartNamedBatch(kind, string.Empty);
    }
    /// <summary>
    /// Resets every per-batch list and the result code; AddField, AddCondition and EndBatch depend
    /// on these lists, so this call must come first for each batch.
    /// </summary>
    public void StartNamedBatch(CommandBuilder.CommandKind kind, string table) {
        if (xConnection == null) {
            return;
        }
        resultCode = -1;
        commandKind = kind;
        fieldValues = new System.Collections.ArrayList();
        fieldNames = new System.Collections.ArrayList();
        conditionFields = new System.Collections.ArrayList();
        conditionValues = new System.Collections.ArrayList();
        conditionOperators = new System.Collections.ArrayList();
        conditionJoins = new System.Collections.ArrayList();
        tableName = table;
    }
    private void AddParameter(string name, object value) {
        parameterNames.Add(name);
        parameterValues.Add(value);
    }
    private void ClearParameters() {
        parameterNames.Clear();
        parameterValues.Clear();
    }
    private int ParameterCount() {
        return parameterNames.Count;
    }
    public void AddField(string name, object value) {
        if (xConnection == null) {
            return;
        }
        fieldNames.Add(name);
        fieldValues.Add(value);
    }
    /// <summary>
    /// Records a condition only for Update and Delete batches and silently drops it for any other
    /// kind; the four values stay aligned by position.
    /// </summary>
    public void AddCondition(string field, string comparison, object value, string join) {
        if (commandKind != CommandBuilder.CommandKind.Update && commandKind != CommandBuilder.CommandKind.Delete) {
            return;
        }
        conditionFields.Add(field);
        conditionOperators.Add(comparison);
        conditionValues.Add(value);
        conditionJoins.Add(join);
    }
    public void SetFilter(string text) {
        filter = text;
    }
    /// <summary>
    /// Ends the current batch first, so a Query batch runs here. resultTable is not reset between
    /// batches, so after a non-query batch the table from an earlier query is returned together
    /// with result code -1.
    /// </summary>
    public int GetResult(ref System.Data.DataTable table) {
        EndBatch();
        table = resultTable;
        return resultCode;
    }
    /// <summary>
    /// In Transaction mode each builder also runs its statement before returning the text. The
    /// per-batch lists are nulled afterwards, so AddField or AddCondition before the next
    /// StartNamedBatch would throw. A kind not handled by the switch appends empty text but still
    /// advances batchIndex.
    /// </summary>
    public void EndBatch() {
        if (xConnection == null) {
            return;
        }
        string sql = string.Empty;
        switch (commandKind) {
        case CommandBuilder.CommandKind.Insert:
            sql = BuildInsert();
            break;
        case CommandBuilder.CommandKind.Update:
            sql = BuildUpdate();
            break;
        case CommandBuilder.CommandKind.Delete:
            sql = BuildDelete();
            break;
        case CommandBuilder.CommandKind.Execute:
        case CommandBuilder.CommandKind.Procedure:
            sql = BuildCommand();
            break;
        case CommandBuilder.CommandKind.Query:
            sql = BuildQuery();
            break;
        }
        sqlText.Append(sql);
        fieldValues = null;
        fieldNames = null;
        conditionFields = null;
        conditionValues = null;
        conditionOperators = null;
        conditionJoins = null;
        filter = string.Empty;
        batchIndex++;
    }
    /// <summary>
    /// Returns 2 without a connection. In Direct mode it returns -1 with an empty message when
    /// opening fails, 0 on success, and 11 or 10 depending on the error text. In Transaction mode
    /// it returns 0 after a commit, or 1 with the collected error messages after a rollback. Any
    /// other mode returns -1.
    /// </summary>
    public int Execute(out string message) {
        string error;
        int result = -1;
        string text = string.Empty;
        if (xConnection == null) {
            message = StringTable.att(1043514843);
            return 2;
        }
        if (transactionState == CommandBuilder.TransactionMode.Direct) {
            if (connection.State != System.Data.ConnectionState.Open) {
                // The connection reference is read again after OpenDB, so the command uses the
                // connection object that xConnection holds once it has been opened.
                int openResult = xConnection.OpenDB();
                connection = xConnection.DatabaseConnection;
                if (openResult != 0) {
                    message = text;
                    return result;
                }
            }
            int index;
            string sql = string.Empty;
            command = new Npgsql.NpgsqlCommand();
            command.Connection = connection;
            sql = sqlText.ToString();
            command.CommandText = sql;
            // Binds every parameter collected by all batches; the batchIndex suffixes keep their
            // names apart.
            for (index = 0; index < ParameterCount(); index++) {
                command.Parameters.AddWithValue(parameterNames[index].ToString(), parameterValues[index]);
            }
            try {
                command.ExecuteNonQuery();
                sqlText = null;
                fieldValues = null;
                fieldNames = null;
                result = 0;
            } catch (Npgsql.NpgsqlException ex) {
                error = ex.Message;
                text = error;
                // When the message is at least 34 characters and the text after its first 34
                // characters equals one of the known messages, the prefix is stripped so that the
                // comparison below matches.
                if (error.Length >= 34 && error.Remove(0, 34).Equals(StringTable.att(1043514865))) {
                    error = error.Remove(0, 34);
                }
                if (error.Equals(StringTable.att(1043514783)) || error.Equals(StringTable.att(1043514815)) || error.Equals(StringTable.att(1043514865))) {
                    result = 11;
                } else {
                    result = 10;
                }
            }
        } else if (transactionState == CommandBuilder.TransactionMode.Transaction) {
            if (errorCount > 0) {
                transaction.Rollback();
                text = errorMessages.ToString();
                result = 1;
            } else {
                transaction.Commit();
                text = string.Empty;
                result = 0;
            }
        }
        message = text;
        return result;
    }
    /// <summary>
    /// Builds the column list and a matching placeholder list, with each placeholder made of a
    /// prefix, the field name, an infix and batchIndex, then fills the format with table, columns
    /// and placeholders. For fields a and b in batch 2, both placeholders end in 2, and the
    /// parameters added below use exactly the same names.
    /// </summary>
    private string BuildInsert() {
        int index;
        string columns, values;
        int count, parameterIndex, commandIndex;
        string sql;
        Npgsql.NpgsqlCommand insertCommand;
        string format = StringTable.att(1043514715);
        sql = string.Empty;
        columns = string.Empty;
        values = string.Empty;
        count = 0;
        count = fieldNames.Count;
        for (index = 0; index < count; index++) {
            if (index + 1 < count) {
                columns = columns + fieldNames[index]?.ToString() + StringTable.att(1043518051);
                values = values + StringTable.att(1043520264) + fieldNames[index]?.ToString() + StringTable.att(1043514720) + batchIndex.ToString() + StringTable.att(1043518051);
            } else {
                columns += fieldNames[index]?.ToString();
                values = values + StringTable.att(1043520264) + fieldNames[index]?.ToString() + StringTable.att(1043514720) + batchIndex.ToString();
            }
        }
        sql = string.Format(format, tableName, columns, values);
        if (transactionState == CommandBuilder.TransactionMode.Transaction) {
            ClearParameters();
        }
        count = fieldValues.Count;
        // The loop runs over fieldValues.Count but reads fieldNames at the same index, which
        // relies on AddField keeping both lists the same length.
        for (parameterIndex = 0; parameterIndex < count; parameterIndex++) {
            AddParameter(StringTable.att(1043520264) + fieldNames[parameterIndex]?.ToString() + StringTable.att(1043514720) + batchIndex.ToString(), fieldValues[parameterIndex]);
        }
        // Runs immediately only in Transaction mode and only while no earlier batch failed; a
        // database error is counted and recorded rather than thrown.
        if (transactionState == CommandBuilder.TransactionMode.Transaction && errorCount == 0) {
            insertCommand = new Npgsql.NpgsqlCommand(sql, connection);
            for (commandIndex = 0; commandIndex < ParameterCount(); commandIndex++) {
                insertCommand.Parameters.AddWithValue(parameterNames[commandIndex].ToString(), parameterValues[commandIndex]);
            }
            try {
                insertCommand.ExecuteNonQuery();
            } catch (Npgsql.NpgsqlException ex) {
                errorCount++;
                errorMessages.Append(ex.Message + System.Environment.NewLine);
            }
            insertCommand = null;
        }
        return sql;
    }
    /// <summary>
    /// Builds one assignment per field and one clause per condition, where each condition
    /// placeholder carries conditionIndex followed by batchIndex, so condition 0 in batch 3 ends in
    /// 03. The parameter names added below are built from the same parts.
    /// </summary>
    private string BuildUpdate() {
        int count, fieldIndex, conditionIndex;
        string assignments, conditions;
        int parameterIndex, conditionParameterIndex, commandIndex;
        string sql;
        Npgsql.NpgsqlCommand updateCommand;
        string format = StringTable.att(1043514732);
        assignments = string.Empty;
        conditions = string.Empty;
        sql = string.Empty;
        count = 0;
        count = fieldNames.Count;
        for (fieldIndex = 0; fieldIndex < count; fieldIndex++) {
            if (fieldIndex + 1 < count) {
                assignments = assignments + fieldNames[fieldIndex]?.ToString() + StringTable.att(1043520304) + fieldNames[fieldIndex]?.ToString() + StringTable.att(1043514678) + batchIndex.ToString() + StringTable.att(1043518051);
            } else {
                assignments = assignments + fieldNames[fieldIndex]?.ToString() + StringTable.att(1043520304) + fieldNames[fieldIndex]?.ToString() + StringTable.att(1043514678) + batchIndex.ToString() + StringTable.att(1043521293);
            }
        }
        count = conditionFields.Count;
        for (conditionIndex = 0; conditionIndex < count; conditionIndex++) {
            // Every condition, including the last, is followed by its join text, so the join value
            // given for the final condition also lands in the SQL.
            conditions = conditions + conditionFields[conditionIndex]?.ToString() + StringTable.att(1043521293) + conditionOperators[conditionIndex]?.ToString() + StringTable.att(1043520317) + conditionFields[conditionIndex]?.ToString() + StringTable.att(1043514658) + conditionIndex.ToString() + batchIndex.ToString() + StringTable.att(1043521293) + conditionJoins[conditionIndex]?.ToString() + StringTable.att(1043521293);
        }
        // With no conditions, a fixed text from StringTable replaces the clause, so the format
        // never receives blank conditions.
        if (conditions.Trim().Equals(string.Empty)) {
            conditions = StringTable.att(1043521340);
        }
        sql = string.Format(format, tableName, assignments, conditions);
        if (transactionState == CommandBuilder.TransactionMode.Transaction) {
            ClearParameters();
        }
        count = fieldValues.Count;
        for (parameterIndex = 0; parameterIndex < count; parameterIndex++) {
            AddParameter(StringTable.att(1043520264) + fieldNames[parameterIndex]?.ToString() + StringTable.att(1043514678) + batchIndex.ToString(), fieldValues[parameterIndex]);
        }
        count = conditionFields.Count;
        for (conditionParameterIndex = 0; conditionParameterIndex < count; conditionParameterIndex++) {
            AddParameter(StringTable.att(1043520264) + conditionFields[conditionParameterIndex]?.ToString() + StringTable.att(1043514658) + conditionParameterIndex.ToString() + batchIndex.ToString(), conditionValues[conditionParameterIndex]);
        }
        if (transactionState == CommandBuilder.TransactionMode.Transaction && errorCount == 0) {
            updateCommand = new Npgsql.NpgsqlCommand(sql, connection);
            for (commandIndex = 0; commandIndex < ParameterCount(); commandIndex++) {
                updateCommand.Parameters.AddWithValue(parameterNames[commandIndex].ToString(), parameterValues[commandIndex]);
            }
            try {
                updateCommand.ExecuteNonQuery();
            } catch (Npgsql.NpgsqlException ex) {
                errorCount++;
                errorMessages.Append(ex.Message + System.Environment.NewLine);
            }
            updateCommand = null;
        }
        return sql;
    }
    /// <summary>
    /// Same pattern as BuildUpdate without assignments. The condition placeholder here joins field
    /// name, condition index and batchIndex with no infix between them, and the parameter names
    /// below use the same parts.
    /// </summary>
    private string BuildDelete() {
        int conditionIndex;
        string conditions;
        int parameterIndex, commandIndex, count;
        string sql;
        Npgsql.NpgsqlCommand deleteCommand;
        string format = StringTable.att(1043514670);
        conditions = string.Empty;
        sql = string.Empty;
        count = 0;
        count = conditionFields.Count;
        for (conditionIndex = 0; conditionIndex < count; conditionIndex++) {
            conditions = conditions + conditionFields[conditionIndex]?.ToString() + StringTable.att(1043521293) + conditionOperators[conditionIndex]?.ToString() + StringTable.att(1043520317) + conditionFields[conditionIndex]?.ToString() + conditionIndex.ToString() + batchIndex.ToString() + StringTable.att(1043521293) + conditionJoins[conditionIndex]?.ToString() + StringTable.att(1043521293);
        }
        if (conditions.Trim().Equals(string.Empty)) {
            conditions = StringTable.att(1043521340);
        }
        sql = string.Format(format, tableName, conditions);
        if (transactionState == CommandBuilder.TransactionMode.Transaction) {
            ClearParameters();
        }
        count = conditionFields.Count;
        for (parameterIndex = 0; parameterIndex < count; parameterIndex++) {
            AddParameter(StringTable.att(1043520264) + conditionFields[parameterIndex]?.ToString() + parameterIndex.ToString() + batchIndex.ToString(), conditionValues[parameterIndex]);
        }
        if (transactionState == CommandBuilder.TransactionMode.Transaction && errorCount == 0) {
            deleteCommand = new Npgsql.NpgsqlCommand(sql, connection);
            for (commandIndex = 0; commandIndex < ParameterCount(); commandIndex++) {
                deleteCommand.Parameters.AddWithValue(parameterNames[commandIndex].ToString(), parameterValues[commandIndex]);
            }
            try {
                deleteCommand.ExecuteNonQuery();
            } catch (Npgsql.NpgsqlException ex) {
                errorCount++;
                errorMessages.Append(ex.Message + System.Environment.NewLine);
            }
            deleteCommand = null;
        }
        return sql;
    }
    /// <summary>
    /// Treats the caller's filter text as the statement and renames each placeholder made of a
    /// prefix and a field name to include the infix and batchIndex, matching the parameter names
    /// added below. The (?!\w) lookahead stops field id from rewriting the placeholder of field
    /// idx, and the match evaluator inserts its result literally, so $ in a name is not read as a
    /// substitution.
    /// </summary>
    private string BuildCommand() {
        int parameterIndex, commandIndex;
        string sql = filter + StringTable.att(1043519784);
        int count, fieldIndex;
        string placeholder = string.Empty;
        count = 0;
        count = fieldNames.Count;
        for (fieldIndex = 0; fieldIndex < count; fieldIndex++) {
            placeholder = StringTable.att(1043520264) + fieldNames[fieldIndex].ToString();
            sql = System.Text.RegularExpressions.Regex.Replace(sql, System.Text.RegularExpressions.Regex.Escape(placeholder) + @"(?!\w)", match => placeholder + StringTable.att(1043515123) + batchIndex.ToString());
        }
        // As in the other builders, Transaction mode binds only this batch's parameters, while
        // Direct mode keeps accumulating them for Execute.
        if (transactionState == CommandBuilder.TransactionMode.Transaction) {
            ClearParameters();
        }
        count = fieldValues.Count;
        for (parameterIndex = 0; parameterIndex < count; parameterIndex++) {
            AddParameter(StringTable.att(1043520264) + fieldNames[parameterIndex]?.ToString() + StringTable.att(1043515123) + batchIndex.ToString(), fieldValues[parameterIndex]);
        }
        if (transactionState == CommandBuilder.TransactionMode.Transaction && errorCount == 0) {
            Npgsql.NpgsqlCommand executeCommand = new Npgsql.NpgsqlCommand(sql, connection);
            for (commandIndex = 0; commandIndex < ParameterCount(); commandIndex++) {
                executeCommand.Parameters.AddWithValue(parameterNames[commandIndex].ToString(), parameterValues[commandIndex]);
            }
            try {
                executeCommand.ExecuteNonQuery();
            } catch (Npgsql.NpgsqlException ex) {
                errorCount++;
                errorMessages.Append(ex.Message + System.Environment.NewLine);
            }
            executeCommand = null;
        }
        return sql;
    }
    /// <summary>
    /// Skips the query and sets result code 2 when any earlier batch has failed. Otherwise it
    /// rewrites placeholders as BuildCommand does and runs the query immediately in either mode,
    /// filling a new table.
    /// </summary>
    private string BuildQuery() {
        if (errorCount != 0) {
            resultCode = 2;
            return string.Empty;
        }
        int parameterIndex, commandIndex;
        string sql = filter + StringTable.att(1043519784);
        int count;
        System.Data.DataTable table;
        int fieldIndex;
        string placeholder = string.Empty;
        count = 0;
        resultCode = -1;
        count = fieldNames.Count;
        for (fieldIndex = 0; fieldIndex < count; fieldIndex++) {
            placeholder = StringTable.att(1043520264) + fieldNames[fieldIndex].ToString();
            sql = System.Text.RegularExpressions.Regex.Replace(sql, System.Text.RegularExpressions.Regex.Escape(placeholder) + @"(?!\w)", match => placeholder + StringTable.att(1043515123) + batchIndex.ToString());
        }
        // Parameters are cleared here in every mode, so the query binds only its own values.
        ClearParameters();
        count = fieldValues.Count;
        for (parameterIndex = 0; parameterIndex < count; parameterIndex++) {
            AddParameter(StringTable.att(1043520264) + fieldNames[parameterIndex]?.ToString() + StringTable.att(1043515123) + batchIndex.ToString(), fieldValues[parameterIndex]);
        }
        Npgsql.NpgsqlCommand queryCommand = new Npgsql.NpgsqlCommand(sql, connection);
        for (commandIndex = 0; commandIndex < ParameterCount(); commandIndex++) {
            queryCommand.Parameters.AddWithValue(parameterNames[commandIndex].ToString(), parameterValues[commandIndex]);
        }
        table = new System.Data.DataTable(StringTable.att(1043515135));
        table.Columns.Clear();
        table.Clear();
        Npgsql.NpgsqlDataAdapter adapter = new Npgsql.NpgsqlDataAdapter(queryCommand);
        // Only NpgsqlException is caught; it sets result code 1 and counts toward errorCount, so a
        // later Execute in Transaction mode rolls back.
        try {
            adapter.Fill(table);
            resultCode = 0;
        } catch (Npgsql.NpgsqlException ex) {
            errorCount++;
            errorMessages.Append(ex.Message + System.Environment.NewLine);
            resultCode = 1;
        }
        queryCommand = null;
        adapter.Dispose();
        adapter = null;
        resultTable = null;
        // The result table is replaced by a copy of the filled table, or of an empty one when
        // filling failed.
        resultTable = table.Copy();
        return sql;
    }
}
internal static class ResourceLoader {
    /// <summary>
    /// Created once on first use and shared by every invoker; the Synchronized attribute on
    /// CreateInvoker serializes that first creation.
    /// </summary>
    private static FieldDefinitions definitions;
    [System.ThreadStatic]
    private static System.IO.Stream resourceStream;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static AssemblyMarker CreateInvoker() {
        if (definitions == null) {
            definitions = new FieldDefinitions();
        }
        return new AssemblyMarker(definitions);
    }
    public static string GetResourceKey() {
        return StringTable.att(1043518971);
    }
    /// <summary>
    /// Wraps the embedded manifest resource with an empty byte array and the key from
    /// GetResourceKey, and caches the resulting stream per thread; later calls on the same thread
    /// return the same stream object.
    /// </summary>
    public static System.IO.Stream GetResourceStream() {
        if (resourceStream == null) {
            resourceStream = StreamFactory.CreateDecryptingStream(typeof(ResourceLoader).Assembly.GetManifestResourceStream("25d3d8b621804b710c8d69d542c0b72b"), new byte[]{}, GetResourceKey());
        }
        return resourceStream;
    }
}
internal sealed class CipherSettings : System.IEquatable<CipherSettings> {
    /// <summary>
    /// The default values of all five settings; every new instance starts with them.
    /// </summary>
    private int firstParameter = 255;
    private int secondParameter = 12;
    private int thirdParameter = 96;
    private int fourthParameter = 10;
    private int fifthParameter = 4;
    public CipherSettings() {
    }
    /// <summary>
    /// One shared instance returned by GetDefault; the class is mutable, so setters called on it
    /// change what every later GetDefault caller sees.
    /// </summary>
    private static readonly CipherSettings defaultSettings = new CipherSettings();
    public int GetFirstParameter() {
        return firstParameter;
    }
    public void SetFirstParameter(int value) {
        firstParameter = value;
    }
    public int GetSecondParameter() {
        return secondParameter;
    }
    public void SetSecondParameter(int value) {
        secondParameter = value;
    }
    public int GetThirdParameter() {
        return thirdParameter;
    }
    public void SetThirdParameter(int value) {
        thirdParameter = value;
    }
    public int GetFourthParameter() {
        return fourthParameter;
    }
    public void SetFourthParameter(int value) {
        fourthParameter = value;
    }
    public int GetFifthParameter() {
        return fifthParameter;
    }
    public void SetFifthParameter(int value) {
        fifthParameter = value;
    }
    public static CipherSettings GetDefault() {
        return defaultSettings;
    }
    public override bool Equals(object obj) {
        return AreEqual(this, obj as CipherSettings);
    }
    public bool Equals(CipherSettings other) {
        return AreEqual(this, other);
    }
    /// <summary>
    /// The reference check returns true when both arguments are null or the same object; otherwise
    /// all five values must match.
    /// </summary>
    public static bool AreEqual(CipherSettings left, CipherSettings right) {
        if ((object)left == (object)right) {
            return true;
        }
        if (left == null || right == null) {
            return false;
        }
        return left.GetFirstParameter() == right.GetFirstParameter() && left.GetSecondParameter() == right.GetSecondParameter() && left.GetThirdParameter() == right.GetThirdParameter() && left.GetFourthParameter() == right.GetFourthParameter() && left.GetFifthParameter() == right.GetFifthParameter();
    }
    /// <summary>
    /// Combines all five values with a fixed seed and multiplier, wrapping on overflow in the
    /// default unchecked context. The hash changes when a setter runs, so an instance should not be
    /// mutated while it is a key in a hashed collection.
    /// </summary>
    public override int GetHashCode() {
        return ((((-8832819 + this.GetFirstParameter().GetHashCode()) * -1521134295 + GetSecondParameter().GetHashCode()) * -1521134295 + GetThirdParameter().GetHashCode()) * -1521134295 + GetFourthParameter().GetHashCode()) * -1521134295 + GetFifthParameter().GetHashCode();
    }
}
