/*
 * SalesRepository turns product, document and message requests into database commands whose text,
 * field names and column names all come from StringTable.Get by numeric key. Reads take one of two
 * paths: the caller's CommandBuilder (StartBatch, SetFilter, AddField, then GetResult into a
 * DataTable), or a new Pelvonor.Database.XData on DatabaseContext.Connection (SQLCommand,
 * AddParameter, then ExecuteSQLQueryToDataTable). Each Queue method takes the builder by ref and
 * adds work in one order: StartBatch or StartNamedBatch, then AddField or AddCondition calls, then
 * EndBatch. Several Queue calls can therefore build up on one shared builder. Price-based write
 * methods reduce the price by percentage discounts before queuing it. The message builders return
 * an empty string unless a query finds qualifying rows.
 */
using System;
using System.Data;

internal sealed partial class SalesRepository
{
    /// <summary>
    /// Connection held by the instance; each constructor sets it, either from the caller or from
    /// DatabaseContext.Connection. The methods below build their XData objects on
    /// DatabaseContext.Connection rather than on this field.
    /// </summary>
    private Pelvonor.Database.XConnection _conn;

    /// <summary>
    /// Stores the connection the caller passes, without checking it.
    /// </summary>
    public SalesRepository(Pelvonor.Database.XConnection conn)
    {
        _conn = conn;
    }

    /// <summary>
    /// Takes the shared DatabaseContext.Connection as read at construction time.
    /// </summary>
    public SalesRepository()
    {
        _conn = DatabaseContext.Connection;
    }

    /// <summary>
    /// Returns qty times a factor read from the first row of a builder query keyed by product and
    /// unit code. If the query gives no usable row, qty comes back unchanged, so callers get the
    /// input quantity rather than an error value. The builder passed by ref must be free to start a
    /// new batch, because StartBatch is called on it here.
    /// </summary>
    public decimal FetchScaledValue(string productCode, string unitCode, decimal qty, ref CommandBuilder ixconnect)
    {
        // Starting from qty is what makes "no row found" return the unscaled quantity.
        decimal ResultQty = qty;
        DataTable tblQr = null;
        string sqlcmd = StringTable.Get(1043557773);

        // The batch is started before the filter and the two key fields are added, and only then
        // is GetResult called; the fields fill the command set by SetFilter.
        ixconnect.StartBatch(CommandBuilder.CommandKind.Query);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043522190), productCode);
        ixconnect.AddField(StringTable.Get(1043522120), unitCode);

        // A zero or negative GetResult is the only path that reads the table; a positive value
        // skips to the fallback. The null check is still needed, because the table may be left
        // null even on this path.
        if (ixconnect.GetResult(ref tblQr) <= 0)
        {
            if (tblQr != null && tblQr.Rows.Count > 0)
            {
                // Only the first row counts. Example: a factor of 12 with qty 3 gives 36; a factor
                // of 0.5 with qty 3 gives 1.5.
                ResultQty = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043557711)]) * qty;
            }
        }
        tblQr = null;
        return ResultQty;
    }

    /// <summary>
    /// Reads one decimal from the first row of a builder query and rounds it to two places. The
    /// result is -1 when GetResult returns a positive value or the query finds no row. unitCode and
    /// qty are not passed to the query.
    /// </summary>
    public decimal FetchPayloadName(string productCode, string unitCode, decimal qty, string optNumber, string optMethod, ref CommandBuilder ixconnect)
    {
        DataTable tblQr = null;
        string sqlcmd = string.Empty;
        decimal ResultQty = decimal.MinusOne;

        // optNumber must not be null, because Equals is called on it. An empty optNumber selects
        // one fixed command text; any other value builds the text from optMethod.
        if (optNumber.Equals(string.Empty))
        {
            sqlcmd = StringTable.Get(1043557752);
        }
        else
        {
            string methodColumn = string.Empty;
            // Three optMethod values are recognised, and the first and third map to the same
            // column key. If optMethod matches none of them, methodColumn stays empty and that
            // empty text is joined into the command.
            if (optMethod.Equals(StringTable.Get(1043495000)))
            {
                methodColumn = StringTable.Get(1043495686);
            }
            else if (optMethod.Equals(StringTable.Get(1043495797)))
            {
                methodColumn = StringTable.Get(1043495779);
            }
            else if (optMethod.Equals(StringTable.Get(1043557958)))
            {
                methodColumn = StringTable.Get(1043495686);
            }
            // The chosen column text is inserted three times between fixed pieces, so all three
            // places in the command use the same column.
            sqlcmd = StringTable.Get(1043558006) + methodColumn + StringTable.Get(1043558350) + methodColumn + StringTable.Get(1043558260) + methodColumn;
        }

        ixconnect.StartBatch(CommandBuilder.CommandKind.Query);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043471115), productCode);
        ixconnect.AddField(StringTable.Get(1043558177), optNumber);

        // A positive GetResult returns -1 straight away, without touching tblQr.
        if (ixconnect.GetResult(ref tblQr) > 0)
        {
            return ResultQty;
        }
        if (tblQr.Rows.Count > 0)
        {
            ResultQty = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043556563)]);
        }
        // Math.Round on a decimal uses banker's rounding, so 2.345 becomes 2.34 and 2.355 becomes
        // 2.36. The -1 default passes through unchanged.
        ResultQty = System.Math.Round(ResultQty, 2);
        return ResultQty;
    }

    /// <summary>
    /// Like FetchPayloadName, but it always builds the method-dependent command, even when
    /// optNumber is empty. It uses a different middle piece of command text and a different key for
    /// the product field, and it returns the value without rounding; the default is again -1.
    /// </summary>
    public decimal FetchRate(string productCode, string unitCode, decimal qty, string optNumber, string optMethod, ref CommandBuilder ixconnect)
    {
        DataTable tblQr = null;
        string sqlcmd = string.Empty;
        decimal resultRate = decimal.MinusOne;
        string methodColumn = string.Empty;

        // optMethod must not be null. The column choice here does not depend on optNumber.
        if (optMethod.Equals(StringTable.Get(1043495000)))
        {
            methodColumn = StringTable.Get(1043495686);
        }
        else if (optMethod.Equals(StringTable.Get(1043495797)))
        {
            methodColumn = StringTable.Get(1043495779);
        }
        else if (optMethod.Equals(StringTable.Get(1043557958)))
        {
            methodColumn = StringTable.Get(1043495686);
        }
        // The middle fragment here differs from the one in FetchPayloadName, so the two methods
        // send different command text for the same optMethod.
        sqlcmd = StringTable.Get(1043558006) + methodColumn + StringTable.Get(1043556569) + methodColumn + StringTable.Get(1043558260) + methodColumn;

        ixconnect.StartBatch(CommandBuilder.CommandKind.Query);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043468958), productCode);
        ixconnect.AddField(StringTable.Get(1043558177), optNumber);

        // A positive GetResult gives -1, and so does an empty result table further down.
        if (ixconnect.GetResult(ref tblQr) > 0)
        {
            return resultRate;
        }
        if (tblQr.Rows.Count > 0)
        {
            // The value is returned exactly as converted, with no rounding.
            resultRate = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043556563)]);
        }
        return resultRate;
    }

    /// <summary>
    /// Checks whether the stored balance for a product at a location, minus qty, stays at or above
    /// zero. A failed query counts as sufficient.
    /// </summary>
    public bool HasSufficientBalance(string productCode, decimal qty, string locationCode)
    {
        bool isSufficient = true;
        decimal balance = decimal.Zero;
        DataTable tblRec = null;

        // The query runs on DatabaseContext.Connection through XData rather than through a
        // CommandBuilder, so it is not part of any batch the caller is building.
        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043556427) };
        data.AddParameter(StringTable.Get(1043557109), productCode);
        data.AddParameter(StringTable.Get(1043557099), locationCode);

        // A positive return from ExecuteSQLQueryToDataTable returns true at once, so a failed
        // lookup never blocks the caller.
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
        {
            isSufficient = true;
            return isSufficient;
        }
        // Each row overwrites balance, so only the last row's value counts. With no rows, balance
        // stays 0.
        foreach (DataRow row in tblRec.Rows)
        {
            balance = ValueConverter.ToDecimal(row[StringTable.Get(1043557012)]);
        }
        // Example: a balance of 5 and qty 8 give -3, so the result is false. A balance of 8 and
        // qty 8 give 0, which is still sufficient. With no rows, any qty above 0 gives false.
        if (balance - qty < decimal.Zero)
        {
            isSufficient = false;
        }
        tblRec = null;
        return isSufficient;
    }

    /// <summary>
    /// Queues a delete on one named table, matching both the document number and the item code.
    /// Always returns 0.
    /// </summary>
    public int QueueRemoveEntries(string documentNo, string itemCode, ref CommandBuilder ixconnect)
    {
        int result = 0;
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043556999));
        // Each condition passes a field key, a comparison key and a value. The first condition
        // adds a fourth argument that the last condition leaves empty; later delete methods follow
        // the same pattern.
        ixconnect.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), documentNo, StringTable.Get(1043514048));
        ixconnect.AddCondition(StringTable.Get(1043521749), StringTable.Get(1043515119), itemCode, string.Empty);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues an insert of one entry into the same named table that QueueRemoveEntries deletes
    /// from. Besides the caller's values, it writes one fixed StringTable value and the literal 1.
    /// Always returns 0.
    /// </summary>
    public int QueueAddEntry(string documentNo, string referenceNo, DateTime entryDate, string itemCode, decimal qty, string unitCode, string locationCode, string note, ref CommandBuilder ixconnect)
    {
        int result = 0;
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043556999));
        ixconnect.AddField(StringTable.Get(1043514066), documentNo);
        ixconnect.AddField(StringTable.Get(1043529535), locationCode);
        ixconnect.AddField(StringTable.Get(1043557048), referenceNo);
        ixconnect.AddField(StringTable.Get(1043529518), entryDate);
        // These two fields carry constants rather than inputs, so every queued entry gets the same
        // values for them.
        ixconnect.AddField(StringTable.Get(1043492064), StringTable.Get(1043502856));
        ixconnect.AddField(StringTable.Get(1043521730), 1);
        ixconnect.AddField(StringTable.Get(1043521749), itemCode);
        ixconnect.AddField(StringTable.Get(1043521770), qty);
        ixconnect.AddField(StringTable.Get(1043521587), unitCode);
        ixconnect.AddField(StringTable.Get(1043557032), note);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Returns the part of amount that a rate percentage adds on top of a base, but only when
    /// AppConfig.WarningTitle equals a fixed StringTable value; otherwise it returns 0.
    /// </summary>
    public decimal CalculateNetOfMarkupIfEnabled(decimal amount, decimal rate)
    {
        decimal result = decimal.Zero;
        decimal divisor = decimal.Zero;
        decimal hundred = new decimal(100);

        // AppConfig.WarningTitle must not be null, because Equals is called on it.
        if (AppConfig.WarningTitle.Equals(StringTable.Get(1043517263)))
        {
            if (rate > decimal.Zero)
            {
                divisor = hundred + rate;
                // The base is amount * 100 / (100 + rate), and the result is amount minus that
                // base. Example: amount 200 and rate 25 give divisor 125, then 100 / 125 = 0.8,
                // 0.8 * 200 = 160, and 200 - 160 = 40. The division runs first, so for rates whose
                // quotient does not terminate, the result can differ from the exact value in the
                // last decimal digits.
                result = amount - hundred / divisor * amount;
            }
            else
            {
                result = decimal.Zero;
            }
        }
        else
        {
            result = decimal.Zero;
        }
        return result;
    }

    /// <summary>
    /// Same calculation as CalculateNetOfMarkupIfEnabled without the configuration gate. A zero or
    /// negative rate returns 0.
    /// </summary>
    public decimal CalculateNetOfMarkup(decimal amount, decimal rate)
    {
        decimal result = decimal.Zero;
        decimal divisor = decimal.Zero;
        decimal hundred = new decimal(100);

        // The rate > 0 check also keeps divisor at 100 or more, so the division cannot be by zero.
        if (rate > decimal.Zero)
        {
            divisor = hundred + rate;
            result = amount - hundred / divisor * amount;
        }
        else
        {
            result = decimal.Zero;
        }
        return result;
    }

    /// <summary>
    /// Applies two percentage discounts to price in sequence and queues a statement that carries
    /// the discounted price with the document, line, item, unit and currency fields. Always returns
    /// -1, whatever the builder does.
    /// </summary>
    public int QueueSaleRecord(string documentNo, string lineNo, DateTime documentDate, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal price, decimal discPercent1, decimal discPercent2, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;
        decimal netPrice = decimal.Zero;

        // Each discount is applied to the price left after the previous one and rounded to two
        // places. Example: price 200, discount1 10 and discount2 5: 200 - round(20.00) = 180, then
        // 180 - round(9.00) = 171.
        netPrice = price - System.Math.Round(discPercent1 / new decimal(100) * price, 2);
        netPrice -= System.Math.Round(discPercent2 / new decimal(100) * netPrice, 2);

        sqlcmd = StringTable.Get(1043556954);
        // Unlike the named batches further down, this uses StartBatch with the Statement kind and
        // no name argument.
        ixconnect.StartBatch(CommandBuilder.CommandKind.Statement);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043557374), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        // Two fields come from AppConfig rather than the arguments, so changes to those settings
        // change what is written for every line.
        ixconnect.AddField(StringTable.Get(1043557301), AppConfig.ErrorTitle);
        ixconnect.AddField(StringTable.Get(1043557283), 1);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557243), netPrice);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Computes the net price through NameMapper.ComputeNetAmount with four discounts and a first
    /// argument of 1, then queues the same statement and fields as QueueSaleRecord. Always returns
    /// -1.
    /// </summary>
    public int QueueSaleRecordWithTax(string documentNo, string lineNo, DateTime documentDate, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal price, decimal discPercent1, decimal discPercent2, decimal discPercent3, decimal discPercent4, decimal taxRate, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;
        decimal netPrice = decimal.Zero;

        // The rounding uses AppConfig.ThreadCount as the number of decimal places. Math.Round
        // throws ArgumentOutOfRangeException unless that value is between 0 and 28.
        netPrice = System.Math.Round(NameMapper.ComputeNetAmount(decimal.One, price, discPercent1, discPercent2, discPercent3, discPercent4), AppConfig.ThreadCount);

        sqlcmd = StringTable.Get(1043556954);
        ixconnect.StartBatch(CommandBuilder.CommandKind.Statement);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043557374), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557301), AppConfig.ErrorTitle);
        ixconnect.AddField(StringTable.Get(1043557283), 1);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557243), netPrice);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Same price calculation and fields as QueueSaleRecordWithTax, but it uses a different command
    /// text and queues it as a named Statement batch.
    /// </summary>
    public int QueueSaleRecordWithTaxVariant(string documentNo, string lineNo, DateTime documentDate, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal price, decimal discPercent1, decimal discPercent2, decimal discPercent3, decimal discPercent4, decimal taxRate, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;
        decimal netPrice = decimal.Zero;

        netPrice = System.Math.Round(NameMapper.ComputeNetAmount(decimal.One, price, discPercent1, discPercent2, discPercent3, discPercent4), AppConfig.ThreadCount);

        sqlcmd = StringTable.Get(1043557126);
        // The batch name is a fixed StringTable value that most named Statement batches in this
        // class also use.
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043557374), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557301), AppConfig.ErrorTitle);
        ixconnect.AddField(StringTable.Get(1043557283), 1);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557243), netPrice);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues two statements: one writes totalQty minus usedQty for the item and unit, and one
    /// keyed only by the document number. A blank item code queues nothing and returns -1;
    /// otherwise it also returns -1.
    /// </summary>
    public int QueueTransferEntries(string itemCode, string documentNo, string unitCode, decimal limitQty, decimal usedQty, decimal totalQty, ref CommandBuilder ixconnect)
    {
        int result = -1;
        decimal remainQty = decimal.Zero;
        string sqlcmd = string.Empty;

        // itemCode must not be null. Whitespace-only codes count as blank here.
        if (itemCode.Trim().Equals(string.Empty))
        {
            return result;
        }

        // Example: totalQty 10 and usedQty 4 give remainQty 6. If usedQty exceeds totalQty, the
        // value is negative and is queued as is.
        remainQty = totalQty - usedQty;

        // The first batch is ended before the second starts, so the two statements are queued in
        // this order.
        sqlcmd = StringTable.Get(1043535011);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043534900), remainQty);
        ixconnect.AddField(StringTable.Get(1043514087), itemCode);
        ixconnect.AddField(StringTable.Get(1043522190), unitCode);
        ixconnect.EndBatch();

        // The second statement carries only the document number; nothing from the first statement
        // is passed into it.
        sqlcmd = StringTable.Get(1043534887);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043514066), documentNo);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues a delete on one named table, matched either by item code or by group code, together
    /// with the document number, depending on kind. Always returns -1.
    /// </summary>
    public int QueueRemovalByKind(string itemCode, string groupCode, string documentNo, LookupKind kind, ref CommandBuilder ixconnect)
    {
        int result = -1;
        if (kind == LookupKind.ByCode)
        {
            ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043535171));
            ixconnect.AddCondition(StringTable.Get(1043468958), StringTable.Get(1043515119), itemCode, StringTable.Get(1043514048));
            ixconnect.AddCondition(StringTable.Get(1043527441), StringTable.Get(1043515119), documentNo, string.Empty);
            ixconnect.EndBatch();
        }
        // The two checks are separate ifs, not else-if. Because kind holds one value, at most one
        // delete is queued, and a kind other than ByCode or ByGroup queues nothing.
        if (kind == LookupKind.ByGroup)
        {
            ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043535171));
            ixconnect.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), groupCode, StringTable.Get(1043514048));
            ixconnect.AddCondition(StringTable.Get(1043527441), StringTable.Get(1043515119), documentNo, string.Empty);
            ixconnect.EndBatch();
        }
        return result;
    }

    /// <summary>
    /// Same two-step rounded discounting as QueueSaleRecord, but it sends the command text used by
    /// QueueSaleRecordWithTaxVariant as a named batch. Always returns -1.
    /// </summary>
    public int QueueTaxedSaleRecord(string documentNo, string lineNo, DateTime documentDate, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal price, decimal discPercent1, decimal discPercent2, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;
        decimal netPrice = decimal.Zero;

        netPrice = price - System.Math.Round(discPercent1 / new decimal(100) * price, 2);
        netPrice -= System.Math.Round(discPercent2 / new decimal(100) * netPrice, 2);

        sqlcmd = StringTable.Get(1043557126);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043557374), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557301), AppConfig.ErrorTitle);
        ixconnect.AddField(StringTable.Get(1043557283), 1);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557243), netPrice);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues a named Statement with document, line, type, reference, item, unit, quantity,
    /// currency and rate, plus AppConfig.ThreadCount. No price is computed. Always returns -1.
    /// </summary>
    public int QueueLineRecord(string documentNo, string lineNo, string typeCode, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        sqlcmd = StringTable.Get(1043535217);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043535590), typeCode);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues a statement that also records a source document and line and a remark. The price is
    /// reduced by one percentage discount. Always returns -1.
    /// </summary>
    public int QueueDatedLineRecord(string sourceNo, string sourceLineNo, string documentNo, string lineNo, DateTime documentDate, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal price, decimal discPercent, decimal discAmount, string remark, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;
        decimal netPrice = decimal.Zero;

        // The discount is rounded to AppConfig.ThreadCount places, not to 2 as in QueueSaleRecord.
        // Example with 2 places: price 99.99 and discount 10 give round(9.999) = 10.00, so
        // netPrice is 89.99.
        netPrice = price - System.Math.Round(discPercent / new decimal(100) * price, AppConfig.ThreadCount);

        sqlcmd = StringTable.Get(1043535504);
        ixconnect.StartBatch(CommandBuilder.CommandKind.Statement);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535829), sourceNo);
        ixconnect.AddField(StringTable.Get(1043535818), sourceLineNo);
        ixconnect.AddField(StringTable.Get(1043557374), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        // This field gets a fixed StringTable value, whereas the sale-record methods put
        // AppConfig.ErrorTitle in it.
        ixconnect.AddField(StringTable.Get(1043557301), StringTable.Get(1043502856));
        ixconnect.AddField(StringTable.Get(1043557283), 1);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557243), netPrice);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043535867), remark);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues a named Statement with only the document number, line number, type code and unit
    /// code. Always returns -1.
    /// </summary>
    public int QueueSimpleRecord(string documentNo, string lineNo, string typeCode, string unitCode, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        sqlcmd = StringTable.Get(1043535850);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043535590), typeCode);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Chooses one of three queries from code and typeCode and totals three numeric columns over
    /// the rows. If any total is above zero, it runs a follow-up query for the last row's code and
    /// returns customMessage, or a formatted default when customMessage is blank. Otherwise it
    /// returns an empty string.
    /// </summary>
    public string BuildOutstandingMessage(string code, string name, string typeCode, string customMessage)
    {
        Pelvonor.Database.XData data;
        string result = string.Empty;
        string sqlcmd = string.Empty;
        DataTable tblRec;
        decimal total1 = decimal.Zero;
        decimal total2 = decimal.Zero;
        decimal total3 = decimal.Zero;

        // code, typeCode and customMessage must not be null. A blank code takes the first query
        // even when typeCode matches the special value.
        if (code.Trim().Equals(string.Empty))
        {
            sqlcmd = StringTable.Get(1043535698);
        }
        else if (!code.Trim().Equals(string.Empty) && typeCode.Equals(StringTable.Get(1043498211)))
        {
            sqlcmd = StringTable.Get(1043534074);
            // In this branch the separator and code are appended to name before it is bound, so
            // both the query parameter and any formatted default message use the extended name.
            name = name + StringTable.Get(1043533850) + code;
        }
        else
        {
            sqlcmd = StringTable.Get(1043533826);
        }

        data = new Pelvonor.Database.XData(DatabaseContext.Connection);
        data.SQLCommand = sqlcmd;
        data.AddParameter(StringTable.Get(1043469472), code);
        data.AddParameter(StringTable.Get(1043472437), name);
        data.AddParameter(StringTable.Get(1043526017), typeCode);

        string lastCode = string.Empty;
        tblRec = null;
        // A positive return from the first query ends the method with an empty string.
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
        {
            return result;
        }
        // Totals build up across all rows, while lastCode keeps only the final row's code. That
        // code keys the follow-up query.
        foreach (DataRow row in tblRec.Rows)
        {
            total1 += ValueConverter.ToDecimal(row[StringTable.Get(1043481060)]);
            total2 += ValueConverter.ToDecimal(row[StringTable.Get(1043534174)]);
            total3 += ValueConverter.ToDecimal(row[StringTable.Get(1043534152)]);
            lastCode = ValueConverter.ToText(row[StringTable.Get(1043527328)]);
            ValueConverter.ToText(row[StringTable.Get(1043516248)]);
        }

        result = string.Empty;
        // Example: totals of 0, 0 and 3 take this branch; totals of 0, -2 and 0 do not, and the
        // method returns an empty string.
        if (total1 > decimal.Zero || total2 > decimal.Zero || total3 > decimal.Zero)
        {
            sqlcmd = StringTable.Get(1043534201);
            data.SQLCommand = sqlcmd;
            // The same XData object is reused with new command text, and the code parameter is
            // added again with the last row's code.
            data.AddParameter(StringTable.Get(1043469472), lastCode);
            tblRec = null;
            if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
            {
                return result;
            }
            // The new column is filled for each row with NameMapper.MapCodeC applied to another
            // column's text.
            tblRec.Columns.Add(StringTable.Get(1043534453));
            foreach (DataRow row in tblRec.Rows)
            {
                row[StringTable.Get(1043534453)] = NameMapper.MapCodeC(ValueConverter.ToText(row[StringTable.Get(1043521749)]));
            }
            // customMessage wins whenever it has non-blank text; otherwise the StringTable format
            // string receives name.
            if (customMessage.Trim().Equals(string.Empty))
            {
                result = string.Format(StringTable.Get(1043534435), name);
            }
            else
            {
                result = customMessage;
            }
        }
        return result;
    }

    /// <summary>
    /// Runs a query keyed by code and period and compares two integer columns of its first row. It
    /// returns 2 when the first count is larger, 3 when there are no rows or no table, and -1 when
    /// the query fails or the first count is not larger.
    /// </summary>
    public int BuildSummaryMessage(string code, string period)
    {
        DataTable tblRec;
        int result = -1;
        string sqlcmd = string.Empty;

        sqlcmd = StringTable.Get(1043534811);
        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection);
        data.SQLCommand = sqlcmd;
        data.AddParameter(StringTable.Get(1043534655), code);
        data.AddParameter(StringTable.Get(1043534634), period);

        tblRec = null;
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
        {
            return result;
        }
        // Example: counts 5 and 3 give 2; counts 3 and 3, or 2 and 5, leave -1.
        if (tblRec != null && tblRec.Rows.Count > 0)
        {
            int firstCount = ValueConverter.ToInt(tblRec.Rows[0][StringTable.Get(1043537109)]);
            int secondCount = ValueConverter.ToInt(tblRec.Rows[0][StringTable.Get(1043537095)]);
            if (firstCount > secondCount)
            {
                result = 2;
            }
        }
        else
        {
            result = 3;
        }
        tblRec = null;
        return result;
    }

    /// <summary>
    /// Queues two deletes with the same document and item conditions on two different named tables,
    /// the first table before the second. Always returns 0.
    /// </summary>
    public int QueueRemovalPair(string documentNo, string itemCode, ref CommandBuilder ixconnect)
    {
        int result = 0;
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043537137));
        ixconnect.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), documentNo, StringTable.Get(1043514048));
        ixconnect.AddCondition(StringTable.Get(1043521749), StringTable.Get(1043515119), itemCode, string.Empty);
        ixconnect.EndBatch();

        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043537124));
        ixconnect.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), documentNo, StringTable.Get(1043514048));
        ixconnect.AddCondition(StringTable.Get(1043521749), StringTable.Get(1043515119), itemCode, string.Empty);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues a named Statement for a document line and unit with the status field set to 1.
    /// QueueZeroedStatusRecord sends the same command with 0.
    /// </summary>
    public int QueueStatusRecord(string documentNo, string lineNo, string unitCode, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        sqlcmd = StringTable.Get(1043537053);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043536961), 1);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Chooses one of two queries depending on whether code is blank and binds name and code. If
    /// any row comes back, it returns customMessage, or a default formatted with name when
    /// customMessage is blank; otherwise it returns an empty string.
    /// </summary>
    public string BuildNamedLabel(string code, string name, string customMessage)
    {
        string result = string.Empty;
        DataTable tblRec = null;
        string sqlcmd = string.Empty;

        // code must not be null. A non-blank code selects the first command text.
        if (!code.Trim().Equals(string.Empty))
        {
            sqlcmd = StringTable.Get(1043537009);
        }
        else
        {
            sqlcmd = StringTable.Get(1043537650);
        }

        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = sqlcmd };
        data.AddParameter(StringTable.Get(1043529131), name);
        data.AddParameter(StringTable.Get(1043469472), code);

        tblRec = null;
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
        {
            return result;
        }
        // A null table after a non-failing call returns an empty string, the same as a failed
        // query.
        if (tblRec == null)
        {
            result = string.Empty;
            return result;
        }

        result = string.Empty;
        // Each row gets a mapped value from NameMapper.MapCodeC written into a named column. The
        // message does not depend on those values, only on the table having rows.
        if (tblRec.Rows.Count > 0)
        {
            foreach (DataRow row in tblRec.Rows)
            {
                row[StringTable.Get(1043537776)] = NameMapper.MapCodeC(ValueConverter.ToText(row[StringTable.Get(1043521749)]));
            }
            if (customMessage.Trim().Equals(string.Empty))
            {
                result = string.Format(StringTable.Get(1043537790), name);
            }
            else
            {
                result = customMessage;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the command text from StringTable pieces in a fixed order, runs it with code as the
    /// only parameter, and, when rows return, adds a mapped column and returns customMessage or a
    /// default formatted with code.
    /// </summary>
    public string BuildSalesReport(string code, string customMessage)
    {
        string sqlcmd = string.Empty;
        string result = string.Empty;
        DataTable tblRec;
        string firstPart = StringTable.Get(1043536003);
        string secondPart = StringTable.Get(1043536059);
        string thirdPart = StringTable.Get(1043536045);

        // sqlcmd starts empty, so the first append is the whole start of the command. The three
        // parts defined above are each placed between a fixed leading and trailing piece, and
        // reordering these appends changes the command.
        sqlcmd += StringTable.Get(1043550051);
        sqlcmd = sqlcmd + StringTable.Get(1043535941) + firstPart + StringTable.Get(1043535913);
        sqlcmd += StringTable.Get(1043536345);
        sqlcmd += StringTable.Get(1043536211);
        sqlcmd += StringTable.Get(1043536235);
        sqlcmd = sqlcmd + StringTable.Get(1043536149) + secondPart + StringTable.Get(1043535913);
        sqlcmd += StringTable.Get(1043536607);
        sqlcmd = sqlcmd + StringTable.Get(1043536565) + thirdPart + StringTable.Get(1043536469);
        sqlcmd += StringTable.Get(1043536491);

        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = sqlcmd };
        data.AddParameter(StringTable.Get(1043536433), code);

        tblRec = null;
        // A failed query and a null table both end with an empty result.
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
        {
            return result;
        }
        if (tblRec == null)
        {
            result = string.Empty;
            return result;
        }
        if (tblRec.Rows.Count > 0)
        {
            // The column is added before the loop writes to it, so every row has a place for the
            // mapped value.
            tblRec.Columns.Add(StringTable.Get(1043537776));
            foreach (DataRow row in tblRec.Rows)
            {
                row[StringTable.Get(1043537776)] = NameMapper.MapCodeC(ValueConverter.ToText(row[StringTable.Get(1043521749)]));
            }
            if (customMessage.Trim().Equals(string.Empty))
            {
                result = string.Format(StringTable.Get(1043536423), code);
            }
            else
            {
                result = customMessage;
            }
        }
        return result;
    }

    /// <summary>
    /// Same flow as BuildSalesReport with a different sequence of command pieces and a different
    /// default format. The rows get their mapped value in the same column key as in
    /// BuildOutstandingMessage.
    /// </summary>
    public string BuildInventoryReport(string code, string customMessage)
    {
        string sqlcmd = string.Empty;
        string result = string.Empty;
        DataTable tblRec;
        string filterPart = StringTable.Get(1043536774);

        // The pieces are appended in this exact order, and one piece key appears twice, so its
        // text occurs at two places in the command.
        sqlcmd += StringTable.Get(1043550051);
        sqlcmd += StringTable.Get(1043536830);
        sqlcmd += StringTable.Get(1043536666);
        sqlcmd += StringTable.Get(1043530896);
        sqlcmd += StringTable.Get(1043475010);
        sqlcmd += StringTable.Get(1043530927);
        sqlcmd += StringTable.Get(1043530765);
        sqlcmd += StringTable.Get(1043530798);
        sqlcmd += StringTable.Get(1043531137);
        sqlcmd += StringTable.Get(1043531119);
        sqlcmd += StringTable.Get(1043475010);
        sqlcmd += StringTable.Get(1043531044);
        sqlcmd += StringTable.Get(1043531496);
        // The filter part goes between a fixed leading and trailing piece, in the same way as the
        // parts in BuildSalesReport.
        sqlcmd = sqlcmd + StringTable.Get(1043531334) + filterPart + StringTable.Get(1043531366);
        sqlcmd += StringTable.Get(1043531316);

        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = sqlcmd };
        data.AddParameter(StringTable.Get(1043536433), code);

        tblRec = null;
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
        {
            return result;
        }
        if (tblRec == null)
        {
            result = string.Empty;
            return result;
        }
        if (tblRec.Rows.Count > 0)
        {
            tblRec.Columns.Add(StringTable.Get(1043534453));
            foreach (DataRow row in tblRec.Rows)
            {
                row[StringTable.Get(1043534453)] = NameMapper.MapCodeC(ValueConverter.ToText(row[StringTable.Get(1043521749)]));
            }
            if (customMessage.Trim().Equals(string.Empty))
            {
                result = string.Format(StringTable.Get(1043531736), code);
            }
            else
            {
                result = customMessage;
            }
        }
        return result;
    }

    /// <summary>
    /// Queues a named Statement with document, item, unit, quantity, amount and the isActive flag,
    /// but only when the trimmed enabledFlag equals one of two fixed values. Otherwise it returns
    /// -1 with nothing queued; it also returns -1 after queuing.
    /// </summary>
    public int QueueFlaggedRecord(string documentNo, string itemCode, string unitCode, decimal qty, decimal amount, string enabledFlag, bool isActive, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        // enabledFlag must not be null. Trim means surrounding spaces do not stop a match, but
        // case and inner text must match exactly.
        if (!enabledFlag.Trim().Equals(StringTable.Get(1043517263)) && !enabledFlag.Trim().Equals(StringTable.Get(1043513730)))
        {
            return result;
        }

        sqlcmd = StringTable.Get(1043531710);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043522239), documentNo);
        ixconnect.AddField(StringTable.Get(1043513909), itemCode);
        ixconnect.AddField(StringTable.Get(1043522171), unitCode);
        ixconnect.AddField(StringTable.Get(1043564517), qty);
        ixconnect.AddField(StringTable.Get(1043500631), amount);
        // isActive is passed as a bool; how it is stored depends on the builder.
        ixconnect.AddField(StringTable.Get(1043531548), isActive);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Same flag gate as QueueFlaggedRecord, but it returns 0 on both paths and queues a different
    /// command that adds reference code, currency, price and rate.
    /// </summary>
    public int QueueFlaggedDetailRecord(string documentNo, string itemCode, string unitCode, decimal qty, decimal amount, string referenceCode, string currencyCode, decimal price, decimal rate, string enabledFlag, bool isActive, ref CommandBuilder ixconnect)
    {
        int result = 0;
        string sqlcmd = string.Empty;

        // Returning 0 here rather than -1 means the return value does not show whether anything
        // was queued.
        if (!enabledFlag.Trim().Equals(StringTable.Get(1043517263)) && !enabledFlag.Trim().Equals(StringTable.Get(1043513730)))
        {
            return result;
        }

        sqlcmd = StringTable.Get(1043531535);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043522239), documentNo);
        ixconnect.AddField(StringTable.Get(1043529914), itemCode);
        ixconnect.AddField(StringTable.Get(1043529899), unitCode);
        ixconnect.AddField(StringTable.Get(1043529812), qty);
        ixconnect.AddField(StringTable.Get(1043529792), amount);
        ixconnect.AddField(StringTable.Get(1043529843), referenceCode);
        ixconnect.AddField(StringTable.Get(1043529852), currencyCode);
        ixconnect.AddField(StringTable.Get(1043529837), price);
        ixconnect.AddField(StringTable.Get(1043529753), rate);
        ixconnect.AddField(StringTable.Get(1043529732), isActive);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Same as QueueFlaggedDetailRecord with an extra isTyped field and different field keys for
    /// the command and the isActive value. Returns 0 whether or not the flag matched.
    /// </summary>
    public int QueueFlaggedRecordWithType(string documentNo, string itemCode, string unitCode, decimal qty, decimal amount, bool isTyped, string referenceCode, string currencyCode, decimal price, decimal rate, string enabledFlag, bool isActive, ref CommandBuilder ixconnect)
    {
        int result = 0;
        string sqlcmd = string.Empty;

        if (!enabledFlag.Trim().Equals(StringTable.Get(1043517263)) && !enabledFlag.Trim().Equals(StringTable.Get(1043513730)))
        {
            return result;
        }

        sqlcmd = StringTable.Get(1043529776);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043522239), documentNo);
        ixconnect.AddField(StringTable.Get(1043529914), itemCode);
        ixconnect.AddField(StringTable.Get(1043529899), unitCode);
        ixconnect.AddField(StringTable.Get(1043529812), qty);
        ixconnect.AddField(StringTable.Get(1043529792), amount);
        ixconnect.AddField(StringTable.Get(1043530153), isTyped);
        ixconnect.AddField(StringTable.Get(1043529843), referenceCode);
        ixconnect.AddField(StringTable.Get(1043529852), currencyCode);
        ixconnect.AddField(StringTable.Get(1043529837), price);
        ixconnect.AddField(StringTable.Get(1043529753), rate);
        ixconnect.AddField(StringTable.Get(1043530068), isActive);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Flag-gated named Statement for a dated document line that writes AppConfig.MaxRetries and a
    /// status value of 0. Returns -1 on both paths. QueueDatedTypeRecordAlt is identical except
    /// that it sends 1.
    /// </summary>
    public int QueueDatedTypeRecord(string documentNo, string lineNo, DateTime documentDate, string itemCode, string enabledFlag, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        if (!enabledFlag.Trim().Equals(StringTable.Get(1043517263)) && !enabledFlag.Trim().Equals(StringTable.Get(1043513730)))
        {
            return result;
        }

        sqlcmd = StringTable.Get(1043530055);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        // This field gets AppConfig.MaxRetries, whereas the sale-record methods put
        // AppConfig.ThreadCount under the same key.
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.MaxRetries);
        ixconnect.AddField(StringTable.Get(1043536961), 0);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Same command choice as FetchPayloadName, fixed text for an empty optNumber and method-built
    /// text otherwise, but the value is returned without rounding. -1 means a failed query or no
    /// row.
    /// </summary>
    public decimal FetchRateFromTable(string productCode, string unitCode, decimal qty, string optNumber, string optMethod, ref CommandBuilder ixconnect)
    {
        DataTable tblQr = null;
        string sqlcmd = string.Empty;
        decimal resultRate = decimal.MinusOne;

        if (optNumber.Equals(string.Empty))
        {
            sqlcmd = StringTable.Get(1043557752);
        }
        else
        {
            string methodColumn = string.Empty;
            if (optMethod.Equals(StringTable.Get(1043495000)))
            {
                methodColumn = StringTable.Get(1043495686);
            }
            else if (optMethod.Equals(StringTable.Get(1043495797)))
            {
                methodColumn = StringTable.Get(1043495779);
            }
            else if (optMethod.Equals(StringTable.Get(1043557958)))
            {
                methodColumn = StringTable.Get(1043495686);
            }
            sqlcmd = StringTable.Get(1043558006) + methodColumn + StringTable.Get(1043558350) + methodColumn + StringTable.Get(1043558260) + methodColumn;
        }

        ixconnect.StartBatch(CommandBuilder.CommandKind.Query);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043471115), productCode);
        ixconnect.AddField(StringTable.Get(1043558177), optNumber);

        if (ixconnect.GetResult(ref tblQr) > 0)
        {
            return resultRate;
        }
        if (tblQr.Rows.Count > 0)
        {
            resultRate = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043556563)]);
        }
        return resultRate;
    }

    /// <summary>
    /// Identical to QueueDatedTypeRecord except that the status field is 1.
    /// </summary>
    public int QueueDatedTypeRecordAlt(string documentNo, string lineNo, DateTime documentDate, string itemCode, string enabledFlag, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        if (!enabledFlag.Trim().Equals(StringTable.Get(1043517263)) && !enabledFlag.Trim().Equals(StringTable.Get(1043513730)))
        {
            return result;
        }

        sqlcmd = StringTable.Get(1043530055);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.MaxRetries);
        ixconnect.AddField(StringTable.Get(1043536961), 1);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Builds the method-dependent command from the same pieces as FetchPayloadName even when
    /// optNumber is empty, and returns the first row's value unrounded, or -1 on failure or no
    /// rows.
    /// </summary>
    public decimal FetchRateAlternate(string productCode, string unitCode, decimal qty, string optNumber, string optMethod, ref CommandBuilder ixconnect)
    {
        DataTable tblQr = null;
        string sqlcmd = string.Empty;
        decimal resultRate = decimal.MinusOne;
        string methodColumn = string.Empty;

        if (optMethod.Equals(StringTable.Get(1043495000)))
        {
            methodColumn = StringTable.Get(1043495686);
        }
        else if (optMethod.Equals(StringTable.Get(1043495797)))
        {
            methodColumn = StringTable.Get(1043495779);
        }
        else if (optMethod.Equals(StringTable.Get(1043557958)))
        {
            methodColumn = StringTable.Get(1043495686);
        }
        sqlcmd = StringTable.Get(1043558006) + methodColumn + StringTable.Get(1043558350) + methodColumn + StringTable.Get(1043558260) + methodColumn;

        ixconnect.StartBatch(CommandBuilder.CommandKind.Query);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043471115), productCode);
        ixconnect.AddField(StringTable.Get(1043558177), optNumber);

        if (ixconnect.GetResult(ref tblQr) > 0)
        {
            return resultRate;
        }
        if (tblQr.Rows.Count > 0)
        {
            resultRate = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043556563)]);
        }
        return resultRate;
    }

    /// <summary>
    /// Queues a named Statement that writes rate for a document number. Rate is added before the
    /// document number here. Always returns 0.
    /// </summary>
    public int QueueRateRecord(string documentNo, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = 0;
        string sqlcmd = string.Empty;

        sqlcmd = StringTable.Get(1043530483);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043530324), rate);
        ixconnect.AddField(StringTable.Get(1043514066), documentNo);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Same command as QueueStatusRecord with the status field set to 0. Always returns -1.
    /// </summary>
    public int QueueZeroedStatusRecord(string documentNo, string lineNo, string unitCode, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        sqlcmd = StringTable.Get(1043537053);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043536961), 0);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Flag-gated named Statement for a document line with type, reference, item, unit, quantity,
    /// currency and rate, plus AppConfig.MaxRetries. Returns -1 whether or not anything was queued.
    /// </summary>
    public int QueueFullRecord(string documentNo, string lineNo, string typeCode, string itemCode, string enabledFlag, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        if (!enabledFlag.Trim().Equals(StringTable.Get(1043517263)) && !enabledFlag.Trim().Equals(StringTable.Get(1043513730)))
        {
            return result;
        }

        sqlcmd = StringTable.Get(1043530304);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043530699), typeCode);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.MaxRetries);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Applies one percentage discount rounded to AppConfig.ThreadCount places and queues an
    /// unnamed Statement batch with the sale-record fields. unusedAmount is not passed to the
    /// builder. Always returns -1.
    /// </summary>
    public int QueueSurchargeRecord(string documentNo, string lineNo, DateTime documentDate, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal price, decimal discPercent, decimal unusedAmount, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;
        decimal netPrice = decimal.Zero;

        netPrice = price - System.Math.Round(discPercent / new decimal(100) * price, AppConfig.ThreadCount);

        sqlcmd = StringTable.Get(1043530741);
        ixconnect.StartBatch(CommandBuilder.CommandKind.Statement);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043557374), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557301), AppConfig.ErrorTitle);
        ixconnect.AddField(StringTable.Get(1043557283), 1);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557243), netPrice);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Same price calculation and fields as QueueSurchargeRecord, but with a different command text
    /// sent as a named batch.
    /// </summary>
    public int QueueSurchargeRecordAlt(string documentNo, string lineNo, DateTime documentDate, string itemCode, string referenceCode, string unitCode, decimal qty, string currencyCode, decimal price, decimal discPercent, decimal unusedAmount, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;
        decimal netPrice = decimal.Zero;

        netPrice = price - System.Math.Round(discPercent / new decimal(100) * price, AppConfig.ThreadCount);

        sqlcmd = StringTable.Get(1043530502);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043557374), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043557274), referenceCode);
        ixconnect.AddField(StringTable.Get(1043557252), documentDate);
        ixconnect.AddField(StringTable.Get(1043493908), itemCode);
        ixconnect.AddField(StringTable.Get(1043557301), AppConfig.ErrorTitle);
        ixconnect.AddField(StringTable.Get(1043557283), 1);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043557215), qty);
        ixconnect.AddField(StringTable.Get(1043557193), currencyCode);
        ixconnect.AddField(StringTable.Get(1043557243), netPrice);
        ixconnect.AddField(StringTable.Get(1043557222), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues a named Statement with unit, quantity, reference, item and rate for a non-blank item
    /// code; a blank code returns 0 without queuing. documentNo is not passed to the builder.
    /// Returns 0 on both paths.
    /// </summary>
    public int QueueAmountRecord(string itemCode, string documentNo, string unitCode, decimal qty, string referenceCode, decimal rate, ref CommandBuilder ixconnect)
    {
        int result = 0;
        string sqlcmd = string.Empty;

        if (itemCode.Trim().Equals(string.Empty))
        {
            return result;
        }

        sqlcmd = StringTable.Get(1043532971);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.AddField(StringTable.Get(1043532811), qty);
        ixconnect.AddField(StringTable.Get(1043532852), referenceCode);
        ixconnect.AddField(StringTable.Get(1043532842), itemCode);
        ixconnect.AddField(StringTable.Get(1043557142), rate);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Queues a named Update on the table that QueueRemovalByKind deletes from, setting the
    /// effective date, a current timestamp and the group code where the item code matches. Returns
    /// nothing.
    /// </summary>
    public void QueueDateUpdate(DateTime effectiveDate, string itemCode, string groupCode, ref CommandBuilder ixconnect)
    {
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043535171));
        ixconnect.AddField(StringTable.Get(1043514035), effectiveDate);
        // DateTime.Now is the local clock of this machine at the time of queuing, not the database
        // server's time; ReadServerDate gives the server value.
        ixconnect.AddField(StringTable.Get(1043468913), DateTime.Now);
        ixconnect.AddField(StringTable.Get(1043516248), groupCode);
        ixconnect.AddCondition(StringTable.Get(1043468958), StringTable.Get(1043515119), itemCode, string.Empty);
        ixconnect.EndBatch();
    }

    /// <summary>
    /// Same scaling as FetchScaledValue, but it runs directly on DatabaseContext.Connection through
    /// XData, with its own parameter keys and qty as an extra parameter. On failure or no row it
    /// returns qty unchanged.
    /// </summary>
    public decimal FetchBalanceValue(string productCode, string unitCode, decimal qty)
    {
        decimal ResultQty = qty;
        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043557773) };
        data.AddParameter(StringTable.Get(1043500361), productCode);
        data.AddParameter(StringTable.Get(1043533274), unitCode);
        data.AddParameter(StringTable.Get(1043533252), qty);

        DataTable tblQr = null;
        // A positive return leaves qty unscaled, so the caller cannot tell a failed query from a
        // factor of 1.
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblQr, true) > 0)
        {
            return ResultQty;
        }
        if (tblQr != null && tblQr.Rows.Count > 0)
        {
            ResultQty = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043557711)]) * qty;
        }
        tblQr = null;
        return ResultQty;
    }

    /// <summary>
    /// XData counterpart of FetchPayloadName, with its own command pieces and parameter keys. The
    /// result is rounded to two places, and -1 means failure or no row.
    /// </summary>
    public decimal FetchNetRate(string productCode, string unitCode, decimal qty, string optNumber, string optMethod)
    {
        string methodColumn;
        decimal resultRate;
        Pelvonor.Database.XData data;
        string sqlcmd = string.Empty;

        resultRate = decimal.MinusOne;
        data = new Pelvonor.Database.XData(DatabaseContext.Connection);

        // optNumber and optMethod must not be null. An empty optNumber selects fixed command text
        // and skips the method mapping.
        if (optNumber.Equals(string.Empty))
        {
            sqlcmd = StringTable.Get(1043533302);
        }
        else
        {
            methodColumn = string.Empty;
            if (optMethod.Equals(StringTable.Get(1043495000)))
            {
                methodColumn = StringTable.Get(1043495686);
            }
            else if (optMethod.Equals(StringTable.Get(1043495797)))
            {
                methodColumn = StringTable.Get(1043495779);
            }
            else if (optMethod.Equals(StringTable.Get(1043557958)))
            {
                methodColumn = StringTable.Get(1043495686);
            }
            sqlcmd = StringTable.Get(1043533504) + methodColumn + StringTable.Get(1043533383) + methodColumn + StringTable.Get(1043533812) + methodColumn;
        }

        data.SQLCommand = sqlcmd;
        data.AddParameter(StringTable.Get(1043533734), productCode);
        data.AddParameter(StringTable.Get(1043533655), optNumber);

        DataTable tblQr = null;
        if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblQr, true) > 0)
        {
            return resultRate;
        }
        if (tblQr.Rows.Count > 0)
        {
            resultRate = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043556563)]);
        }
        // A positive execute result returns -1 before this point; otherwise the value, or the -1
        // default when there are no rows, is rounded with banker's rounding.
        resultRate = System.Math.Round(resultRate, 2);
        return resultRate;
    }

    /// <summary>
    /// Always builds the method-dependent command from its own pieces and returns the first row's
    /// value rounded to two places, or -1 when the query fails or finds no row.
    /// </summary>
    public decimal FetchTaxedRate(string productCode, string unitCode, decimal qty, string optNumber, string optMethod, ref CommandBuilder ixconnect)
    {
        DataTable tblQr;
        string sqlcmd = string.Empty;
        decimal resultRate = decimal.MinusOne;
        string methodColumn = string.Empty;

        if (optMethod.Equals(StringTable.Get(1043495000)))
        {
            methodColumn = StringTable.Get(1043495686);
        }
        else if (optMethod.Equals(StringTable.Get(1043495797)))
        {
            methodColumn = StringTable.Get(1043495779);
        }
        else if (optMethod.Equals(StringTable.Get(1043557958)))
        {
            methodColumn = StringTable.Get(1043495686);
        }
        sqlcmd = StringTable.Get(1043533632) + methodColumn + StringTable.Get(1043531992) + methodColumn + StringTable.Get(1043531846) + methodColumn;

        tblQr = null;
        ixconnect.StartBatch(CommandBuilder.CommandKind.Query);
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043471115), productCode);
        ixconnect.AddField(StringTable.Get(1043558177), optNumber);

        if (ixconnect.GetResult(ref tblQr) > 0)
        {
            return resultRate;
        }
        if (tblQr.Rows.Count > 0)
        {
            resultRate = ValueConverter.ToDecimal(tblQr.Rows[0][StringTable.Get(1043556563)]);
        }
        // Example: 7.125 rounds to 7.12, and 7.135 rounds to 7.14, under banker's rounding.
        resultRate = System.Math.Round(resultRate, 2);
        return resultRate;
    }

    /// <summary>
    /// Queues a named Statement with document, line, type and unit, using the same type-field key
    /// as QueueFullRecord. Always returns -1.
    /// </summary>
    public int QueueAmountRecordAlt(string documentNo, string lineNo, string typeCode, string unitCode, ref CommandBuilder ixconnect)
    {
        int result = -1;
        string sqlcmd = string.Empty;

        sqlcmd = StringTable.Get(1043531827);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        ixconnect.AddField(StringTable.Get(1043535611), documentNo);
        ixconnect.AddField(StringTable.Get(1043557359), lineNo);
        ixconnect.AddField(StringTable.Get(1043530699), typeCode);
        ixconnect.AddField(StringTable.Get(1043557295), unitCode);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Reads a date from the first row of a fixed query and falls back to the local DateTime.Now
    /// when no row returns.
    /// </summary>
    public DateTime ReadServerDate()
    {
        DateTime serverDate = DateTime.Now;
        DataTable tblRec = null;

        // The execute result is not checked; only whether tblRec holds a row decides which date
        // comes back.
        new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043532283) }.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true);
        if (tblRec != null && tblRec.Rows.Count > 0)
        {
            serverDate = ValueConverter.ToDateTime(tblRec.Rows[0][StringTable.Get(1043532191)]);
        }
        tblRec = null;
        return serverDate;
    }

    /// <summary>
    /// Reduces price by up to four compounding discounts, converts it with exchangeRate into
    /// totalAmount, and queues a named Statement with that total, the document, unit,
    /// AppConfig.ThreadCount and isActive. Always returns 0. currencyCode is not passed to the
    /// builder.
    /// </summary>
    public int QueueComputedRecord(string documentNo, string unitCode, decimal price, decimal discPercent1, decimal discPercent2, decimal discPercent3, decimal discPercent4, string currencyCode, decimal exchangeRate, bool isActive, ref CommandBuilder ixconnect)
    {
        int result = 0;
        decimal totalAmount = decimal.Zero;
        string sqlcmd = string.Empty;
        string conversionOperator = string.Empty;

        // Each positive discount applies to the already reduced price, with no rounding. Example:
        // price 100 with discounts 10 and 10 gives 90, then 81, not 80. Zero or negative discounts
        // are skipped.
        if (discPercent1 > decimal.Zero)
        {
            price -= discPercent1 / new decimal(100) * price;
        }
        if (discPercent2 > decimal.Zero)
        {
            price -= discPercent2 / new decimal(100) * price;
        }
        if (discPercent3 > decimal.Zero)
        {
            price -= discPercent3 / new decimal(100) * price;
        }
        if (discPercent4 > decimal.Zero)
        {
            price -= discPercent4 / new decimal(100) * price;
        }

        // conversionOperator is set to empty above and not reassigned, so this first branch runs
        // and totalAmount is price times exchangeRate. Example: 81 × 2 = 162. Very large products
        // throw OverflowException.
        if (conversionOperator.Equals(StringTable.Get(1043524359)) || conversionOperator.Equals(string.Empty))
        {
            totalAmount = price * exchangeRate;
        }
        else if (conversionOperator.Equals(StringTable.Get(1043524367)))
        {
            totalAmount = price / exchangeRate;
        }

        sqlcmd = StringTable.Get(1043532175);
        ixconnect.StartNamedBatch(CommandBuilder.CommandKind.Statement, StringTable.Get(1043524359));
        ixconnect.SetFilter(sqlcmd);
        // The unrounded total is queued; rounding, if any, is left to the builder or the command.
        ixconnect.AddField(StringTable.Get(1043532148), totalAmount);
        ixconnect.AddField(StringTable.Get(1043522239), documentNo);
        ixconnect.AddField(StringTable.Get(1043522171), unitCode);
        ixconnect.AddField(StringTable.Get(1043502205), AppConfig.ThreadCount);
        ixconnect.AddField(StringTable.Get(1043532131), isActive);
        ixconnect.EndBatch();
        return result;
    }

    /// <summary>
    /// Returns a warning text built around productCode when AppConfig.TraceText equals a fixed
    /// value and any returned row has a value at or below zero in one column. Otherwise it returns
    /// an empty string.
    /// </summary>
    public string BuildWarningText(string productCode)
    {
        DataTable tblRec;
        string result = string.Empty;

        // The comparison uses string ==, so a null TraceText simply fails the check without
        // throwing.
        if (AppConfig.TraceText == StringTable.Get(1043582111))
        {
            Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043532142) };
            data.AddParameter(StringTable.Get(1043503529), productCode);

            tblRec = null;
            if (data.ExecuteSQLQueryToDataTable(StringTable.Get(1043527350), ref tblRec, true) > 0)
            {
                return result;
            }
            // The loop stops at the first non-positive row, so the message is the same whether one
            // row or several qualify. Example: values 4, 0 and -1 stop at 0.
            foreach (DataRow row in tblRec.Rows)
            {
                if (ValueConverter.ToDecimal(row[StringTable.Get(1043532366)]) <= decimal.Zero)
                {
                    result = StringTable.Get(1043532413) + productCode + StringTable.Get(1043532302);
                    break;
                }
            }
        }
        return result;
    }
}
