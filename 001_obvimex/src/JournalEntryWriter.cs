/*
 * Queues double-entry journal rows into a caller's CommandBuilder without executing them.
 * SetFields or SetFieldsDefaultStatus stores voucher-wide values in the private fields. Each Write
 * method then adds insert batches through AddOneLevelEntry, or delete batches on the same table.
 * Writers that add rows take the line counter by ref and advance it once per row, so several calls
 * share one numbering sequence for a voucher. Writing before SetFields uses the defaults, such as
 * an empty voucher id and DateTime.MinValue.
 */
using System;
using Pelvonor.Database;
using Npgsql;

internal sealed class JournalEntryWriter
{
    #region [ Constructors ]

    public JournalEntryWriter()
    {
    }

    #endregion

    #region [ Private Variables ]

    private DateTime _dt = new DateTime();
    private string _voucher = "";
    private string _description = "";
    private string _narration = "";
    private string _cashledger = "";
    private decimal _fromvalue = decimal.One;
    private string _reftype = StringTable.att(1043513673);

    /// <summary>
    /// Holds the TallyTranID given to SetFields; it becomes the BillName of every row except those
    /// from WriteAmountLinesWithTag.
    /// </summary>
    private string _nameoftb = "";

    #endregion

    #region [ Public Variables ]

    /// <summary>
    /// PagedReportService passes these markers as the AccountNo argument of SetFields:
    /// GeneralJournalType when adding and SalesJournalType when editing.
    /// </summary>
    public static readonly string SalesJournalType = StringTable.att(1043513716);
    public static readonly string ReceivableType = StringTable.att(1043513698);
    public static readonly string PaymentType = StringTable.att(1043513704);
    public static readonly string CreditNoteType = StringTable.att(1043513622);
    public static readonly string GeneralJournalType = StringTable.att(1043513628);
    public static readonly string AdjustmentType = StringTable.att(1043513610);
    public static readonly string TransferType = StringTable.att(1043513648);

    #endregion

    #region [ Public Methods ]

    /// <summary>
    /// AccountNo is stored in _description, which AddOneLevelEntry receives as VoucherType. Every
    /// later Write call uses these values until SetFields runs again.
    /// </summary>
    public void SetFields(string TableName
            , DateTime Dt, string Narration
            , string AccountNo, string CashLedger
            , decimal FromValue, string RefType, string TallyTranID)
    {
        _voucher = TableName;
        _dt = Dt;
        _description = AccountNo;
        _narration = Narration;
        _fromvalue = FromValue;
        _reftype = RefType;
        _cashledger = CashLedger;
        _nameoftb = TallyTranID;
    }

    /// <summary>
    /// Differs from SetFields only in resetting the reference type to its default marker instead of
    /// taking it from the caller.
    /// </summary>
    public void SetFieldsDefaultStatus(string TableName
            , DateTime Dt, string Narration
            , string AccountNo, string CashLedger
            , decimal FromValue, string TallyTranID)
    {
        _voucher = TableName;
        _dt = Dt;
        _description = AccountNo;
        _narration = Narration;
        _cashledger = CashLedger;
        _fromvalue = FromValue;
        _reftype = StringTable.att(1043513673);
        _nameoftb = TallyTranID;
    }

    /// <summary>
    /// Queues a delete of journal rows matching the stored voucher id and narration, so SetFields
    /// must come first. WriteTwoFieldRecord does the same with explicit values.
    /// </summary>
    public void WriteFooter(ref CommandBuilder IC)
    {
        IC.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043513662));
        IC.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), _voucher, StringTable.att(1043514048));
        IC.AddCondition(StringTable.att(1043514060), StringTable.att(1043515119), _narration, string.Empty);

        IC.EndBatch();
    }

    /// <summary>
    /// Matches on voucher id alone, so every journal row for TableName is removed whatever its
    /// narration.
    /// </summary>
    public void WriteRecordHeader(string TableName, ref CommandBuilder IC)
    {
        IC.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043513662));
        IC.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), TableName, string.Empty);

        IC.EndBatch();
    }

    public void WriteTwoFieldRecord(string TableName, string Narration, ref CommandBuilder IC)
    {
        IC.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043513662));
        IC.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), TableName, StringTable.att(1043514048));
        IC.AddCondition(StringTable.att(1043514060), StringTable.att(1043515119), Narration, string.Empty);

        IC.EndBatch();
    }

    /// <summary>
    /// Writes a balanced pair: Amt as the debit of DebitLedger and the credit of CreditLedger.
    /// Unlike WriteAmountLine it neither rounds nor skips non-positive amounts. With iCountEntry at
    /// 1, the rows get 1 and 2 and the counter returns as 3.
    /// </summary>
    public void WriteAmountLines(string DebitLedger, string CreditLedger, decimal Amt, ref int iCountEntry, ref CommandBuilder IC)
    {
        AddOneLevelEntry(iCountEntry, _voucher
                        , StringTable.att(1043513378), _dt, _reftype, _nameoftb
                        , DebitLedger, StringTable.att(1043513410)
                        , Amt, 0, _narration, _cashledger, _fromvalue, _description, ref IC);
        iCountEntry++;

        AddOneLevelEntry(iCountEntry, _voucher
                        , StringTable.att(1043513378), _dt, _reftype, _nameoftb
                        , CreditLedger, StringTable.att(1043513362)
                        , 0, Amt, _narration, _cashledger, _fromvalue, _description, ref IC);
        iCountEntry++;
    }

    public void WriteAmountLine(string LedgerAccount, string From, decimal Amt
        , ref int iCountEntry, ref CommandBuilder IC)
    {
        decimal dramt = 0, cramt = 0;
        // Decimal Math.Round uses banker's rounding to AppConfig.ThreadCount places, which must
        // lie in 0 to 28. With 2 places, 2.345 becomes 2.34 and 0.004 becomes 0, which the next
        // check skips.
        Amt = Math.Round(Amt, AppConfig.ThreadCount);

        // A zero or negative amount writes nothing and leaves the counter unchanged.
        if (Amt > 0)
        {
            // Only the exact marker that WriteAmountLines uses for its debit row makes this a
            // debit. Any other From value, even one differing only in case, becomes a credit, and
            // a null From throws.
            if (From.Equals(StringTable.att(1043513410)))
            {
                dramt = Amt;
                cramt = 0;
            }
            else
            {
                dramt = 0;
                cramt = Amt;
            }

            AddOneLevelEntry(iCountEntry, _voucher, StringTable.att(1043513378)
                , _dt, _reftype, _nameoftb, LedgerAccount, From
                , dramt, cramt, _narration, _cashledger, _fromvalue, _description, ref IC);
            iCountEntry++;
        }
    }

    /// <summary>
    /// Same as WriteAmountLine but without rounding, and the row's BillName is the argument instead
    /// of the stored reference.
    /// </summary>
    public void WriteAmountLinesWithTag(string LedgerAccount, string From, decimal Amt, string BillName
        , ref int iCountEntry, ref CommandBuilder IC)
    {
        decimal dramt = 0, cramt = 0;

        if (Amt > 0)
        {
            if (From.Equals(StringTable.att(1043513410)))
            {
                dramt = Amt;
                cramt = 0;
            }
            else
            {
                dramt = 0;
                cramt = Amt;
            }

            AddOneLevelEntry(iCountEntry, _voucher, StringTable.att(1043513378)
                , _dt, _reftype, BillName, LedgerAccount, From
                , dramt, cramt, _narration, _cashledger, _fromvalue, _description, ref IC);
            iCountEntry++;
        }
    }

    /// <summary>
    /// Writes a line for LedgerAccount and, unless SingleEntry is set, a second line for
    /// ContraLedger with the same rounded amount. Opposite markers in From and ContraFrom give a
    /// balanced pair; equal markers put both lines on the same side.
    /// </summary>
    public void WriteConditionalLines(string LedgerAccount, string ContraLedger, string From, string ContraFrom
        , decimal Amt, bool SingleEntry, ref int iCountEntry, ref CommandBuilder IC)
    {
        decimal dramt = 0, cramt = 0;
        Amt = Math.Round(Amt, AppConfig.ThreadCount);

        if (Amt > 0)
        {
            if (From.Equals(StringTable.att(1043513410)))
            {
                dramt = Amt;
                cramt = 0;
            }
            else
            {
                dramt = 0;
                cramt = Amt;
            }

            AddOneLevelEntry(iCountEntry, _voucher, StringTable.att(1043513378)
                , _dt, _reftype, _nameoftb, LedgerAccount, From
                , dramt, cramt, _narration, _cashledger, _fromvalue, _description, ref IC);
            iCountEntry++;

            // Single-entry mode stops here with the counter advanced by one.
            if (SingleEntry)
                return;

            // The debit or credit side of the second line comes from ContraFrom, and the marker
            // stored on that row is ContraFrom as well.
            if (ContraFrom.Equals(StringTable.att(1043513410)))
            {
                dramt = Amt;
                cramt = 0;
            }
            else
            {
                dramt = 0;
                cramt = Amt;
            }

            AddOneLevelEntry(iCountEntry, _voucher, StringTable.att(1043513378)
                , _dt, _reftype, _nameoftb, ContraLedger, ContraFrom
                , dramt, cramt, _narration, _cashledger, _fromvalue, _description, ref IC);
            iCountEntry++;
        }
    }

    public void Reset()
    {
    }

    public void ClearState()
    {
    }

    #endregion

    #region [ Private Methods ]

    /// <summary>
    /// Queues one insert into the table the delete methods target. Every shown caller leaves one
    /// amount side at zero, so the DrAmt + CrAmt column equals the line amount: debit 150 and
    /// credit 0 store 150.
    /// </summary>
    private void AddOneLevelEntry(int UniqueCounterNo
        , string TableName, string ProcedureName
        , DateTime Dt, string RefType, string BillName
        , string LedgerAccount, string DrCr, decimal DrAmt, decimal CrAmt
        , string Narration, string CashLedger, decimal FromValue, string VoucherType
        , ref CommandBuilder IC)
    {

        // Joins voucher id, clock ticks, ledger and counter. The counter keeps ids distinct when
        // two rows for one ledger fall in the same tick.
        string UniqID = TableName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + LedgerAccount + StringTable.att(1043514111) + UniqueCounterNo.ToString();

        IC.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043513662));

        IC.AddField(StringTable.att(1043514087), UniqID);
        IC.AddField(StringTable.att(1043514000), UniqueCounterNo);
        IC.AddField(StringTable.att(1043514066), TableName);
        IC.AddField(StringTable.att(1043513987), ProcedureName);
        IC.AddField(StringTable.att(1043514035), Dt);
        IC.AddField(StringTable.att(1043514045), RefType);
        IC.AddField(StringTable.att(1043514025), BillName);
        IC.AddField(StringTable.att(1043513944), LedgerAccount);
        IC.AddField(StringTable.att(1043513930), CashLedger);
        IC.AddField(StringTable.att(1043513979), DrAmt);
        IC.AddField(StringTable.att(1043513959), CrAmt);
        IC.AddField(StringTable.att(1043513874), DrCr);
        IC.AddField(StringTable.att(1043513885), FromValue);

        IC.AddField(StringTable.att(1043513866), DrAmt + CrAmt);
        IC.AddField(StringTable.att(1043513909), Narration);
        IC.AddField(StringTable.att(1043513888), VoucherType);

        IC.EndBatch();
    }

    #endregion
}
