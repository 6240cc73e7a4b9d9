/*
 * Decrypts an incoming payload, parses it into a DataSet, and posts one document: a header row,
 * its lines and their ledger entries. The DataSet holds an RS table that picks the mode, a header
 * table and a lines table. After shared checks (two script steps, non-empty tables, two row
 * validations), the add or edit branch queues every insert, update and delete into one
 * CommandBuilder transaction and runs it once through Execute. Work moves through instance state,
 * so call order matters: receiptFormatter, pendingMessage, the slot rate, basis and mode fields,
 * and slotOneAmount are set here or by the slot helpers and read later by the header fields and
 * journal lines. TextOrNull turns blank text into a database null.
 */
using obvimex;
using System;
using System.Collections;
using System.Data;
using Pelvonor.Database;
using obvimex.Utils;

internal sealed partial class CommissionReportService
{
    /// <summary>
    /// Returns a message string, not an exception. Possible results: a StringTable error, the
    /// literal duplicate or wallet messages, a DefaultKey-prefixed query error, or, after Execute,
    /// the SecondaryKey-prefixed document number on success or the TertiaryKey-prefixed execution
    /// error. Every validation return happens before Execute, so a rejected payload leaves nothing
    /// written by this method's command batch.
    /// </summary>
    public string PostDataset(string payload)
    {
        // result stays empty unless one of the two mode branches assigns it. When the RS type
        // matches neither add nor edit mode, the method returns an empty string.
        String result = String.Empty;
        string errorText = string.Empty;
        string accessError = string.Empty;
        // The same key is passed to both script steps and later seeds SequenceNumbering, so all
        // three work against one sequence.
        string sequenceKey = StringTable.Get(1043577607);

        ProcedureInvoker invoker = new ProcedureInvoker(DatabaseContext.Connection);

        // The two script steps run in order with identical arguments. If the first fails, the
        // second never runs. Either failure returns the same StringTable prefix followed by the
        // invoker's error text, before the payload is even decrypted.
        if (!invoker.TryExecuteScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), sequenceKey, out errorText))
        {
            result = StringTable.Get(1043521496) + errorText;
            return result;
        }

        // Runs only after TryExecuteScript has succeeded. A failure here is reported in the same
        // format as the first step, so the caller cannot tell from the prefix which step failed.
        if (!invoker.TryRunScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), sequenceKey, out errorText))
        {
            result = StringTable.Get(1043521496) + errorText;
            return result;
        }

        // These helpers are created for both modes, but numbering is only used in add mode, and
        // only when the incoming document number is the placeholder value.
        SequenceNumbering numbering = new SequenceNumbering(sequenceKey);
        JournalEntryWriter journal = new JournalEntryWriter();
        SalesRepository sales = new SalesRepository();
        BalanceAccumulator balances = new BalanceAccumulator();

        // This empty DataSet is replaced by the result of ToDataset two lines below, so its name
        // does not carry into the parsed data.
        DataSet requestSet = new DataSet("RecordSetBody");
        RemoteInvoker remote = new RemoteInvoker(AppConfig.ServiceUrl);

        // DecryptText turns the encrypted payload back into JSON text, and the JSON dataset
        // wrapper converts that text into tables. A payload that fails to decrypt or parse stops
        // the method here, before any database work is queued.
        ZALVATECJsonDataset jsonDataset = new ZALVATECJsonDataset(remote.DecryptText(payload, true));
        requestSet = jsonDataset.ToDataset();

        // Starts at -1, a value that matches neither mode. The loop overwrites it for each RS row,
        // so with several rows the last row's Type decides the branch. With no rows it stays -1,
        // and the method returns the empty result.
        int transactionType = -1;
        DataTable dtRS = requestSet.Tables["RS"];
        foreach (DataRow dr in dtRS.Rows)
        {
            transactionType = ValueConverter.ToInt(dr["Type"]);
        }

        // Both branches read only Rows[0] of the header table. Every row of the lines table
        // becomes a rate entry and, in the branches, a line record.
        DataTable header = requestSet.Tables[StringTable.Get(1043502037)];
        DataTable lines = requestSet.Tables[StringTable.Get(1043496764)];

        // The header check comes first, so a payload with both tables empty gets the header
        // message. Each empty table has its own message.
        if (header.Rows.Count == 0)
        {
            return StringTable.Get(1043526532);
        }

        if (lines.Rows.Count == 0)
        {
            return StringTable.Get(1043527105);
        }

        // ValidateRows runs twice over the lines table, each time with a different column key. Any
        // non-empty text is treated as an error and returned as-is. Both passes must return an
        // empty string before the rate entries are built.
        string validation = ValidateRows(lines, StringTable.Get(1043495124));
        if (validation != string.Empty)
        {
            return validation;
        }

        validation = ValidateRows(lines, StringTable.Get(1043495111));
        if (validation != string.Empty)
        {
            return validation;
        }

        // Captured once, before either branch starts, and passed to CalculateCommission. The
        // commission therefore uses this instant rather than the time the batch executes.
        DateTime startTime = DateTime.Now;
        // receiptFormatter is an instance field. It is replaced on every call, and
        // CalculateCommission is later invoked on it when the header field is built.
        receiptFormatter = new CommissionCalculator();
        ArrayList rateEntries = new ArrayList();

        // Builds one RateEntry per line row from its product code, product group and rate columns.
        // The struct starts from default and is boxed into the ArrayList. The list is used only as
        // the last argument of CalculateCommission in both branches.
        foreach (DataRow rateRow in lines.Rows)
        {
            CommissionCalculator.RateEntry entry = default(CommissionCalculator.RateEntry);
            entry.ProductCode = ValueConverter.ToText(rateRow[StringTable.Get(1043522190)]);
            entry.ProductGroup = ValueConverter.ToText(rateRow[StringTable.Get(1043522171)]);
            entry.RateAmount = ValueConverter.ToDecimal(rateRow[StringTable.Get(1043513866)]);
            rateEntries.Add(entry);
        }

        // Account codes are resolved under the configured system user, not the userName in the
        // payload. The same lookup object serves both branches.
        AccountLookup accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        JsonQueryService queries = new JsonQueryService(DatabaseContext.Connection);
        AccessChecker access = new AccessChecker();

        if (transactionType == ValueConverter.AddMode)
        {
            // Add mode needs the Add posting right under this access key. A refusal returns the
            // shared error prefix plus the checker's message, and nothing is queued.
            if (!access.HasAccess(StringTable.Get(1043572181), AccessChecker.PostingMode.Add, out accessError))
            {
                return StringTable.Get(1043521496) + accessError;
            }

            DataRow row = header.Rows[0];

            string documentNo = ValueConverter.ToText(row[StringTable.Get(1043516248)]);
            decimal outstanding = ValueConverter.ToDecimal(row[StringTable.Get(1043474062)]);
            string walletCode = ValueConverter.ToText(row[StringTable.Get(1043521571)]);
            // pendingMessage is an instance field. It must be set here, before AccumulateTotals,
            // because that call receives it as its first argument.
            pendingMessage = ValueConverter.ToText(row[StringTable.Get(1043578825)]);

            // Rejects only when outstanding is positive and CompareBalance returns zero or more
            // for the wallet. For example, an outstanding of 0 or -5 skips the comparison
            // entirely, whatever the wallet holds.
            if (outstanding > decimal.Zero && balances.CompareBalance(walletCode, outstanding) >= 0)
            {
                return StringTable.Get(1043578873);
            }

            // A document number equal to the placeholder string, after trimming, is replaced with
            // a fresh number from the sequence. Any other value is kept as sent.
            if (documentNo.Trim().Equals(StringTable.Get(1043527165)))
            {
                documentNo = numbering.BuildNumber();
            }

            // The duplicate check runs after numbering, so a generated number is checked too. Only
            // a return of exactly 1 from FoundOnTable rejects; any other count lets posting
            // continue.
            XData xData = new XData(DatabaseContext.Connection);
            if (xData.FoundOnTable(StringTable.Get(1043502037), StringTable.Get(1043516248), documentNo) == 1)
            {
                return "Duplicate txn: " + documentNo + " found in the system.";
            }

            // By default the date comes from the payload. When the user also holds the ServerDate
            // right, it is replaced below by the date sales reads from the server. accessError is
            // overwritten by this check but not returned.
            DateTime documentDate = ValueConverter.ToDateTime(row[StringTable.Get(1043514035)]);

            if (access.HasAccess(StringTable.Get(1043572181), AccessChecker.PostingMode.ServerDate, out accessError))
            {
                // Set to server time
                documentDate = sales.ReadServerDate();
            }

            string warehouse = ValueConverter.ToText(row[StringTable.Get(1043529480)]);

            // Eight ledger accounts are looked up by fixed keys rather than taken from the
            // payload. Each one is both stored on the header row and used as the account of a
            // journal line later.
            string revenueAccount = accounts.GetAccountCode(StringTable.Get(1043578724));
            string conditionalAccount = accounts.GetAccountCode(StringTable.Get(1043578649));
            string conditionalOffsetAccount = accounts.GetAccountCode(StringTable.Get(1043579329));
            string feeAccount = accounts.GetAccountCode(StringTable.Get(1043587408));
            string debitAccount = accounts.GetAccountCode(StringTable.Get(1043578636));
            string outstandingAccount = accounts.GetAccountCode(StringTable.Get(1043578663));
            string slotCreditAccount = accounts.GetAccountCode(StringTable.Get(1043577049));
            string slotDebitAccount = accounts.GetAccountCode(StringTable.Get(1043577075));

            // These five accounts come from the payload header itself, so each posting can direct
            // them. They are written to the header and used for journal lines just like the
            // looked-up accounts.
            string mainAccount = ValueConverter.ToText(row[StringTable.Get(1043579271)]);
            string extraAccountA = ValueConverter.ToText(row[StringTable.Get(1043576844)]);
            string extraAccountB = ValueConverter.ToText(row[StringTable.Get(1043576892)]);
            string extraAccountC = ValueConverter.ToText(row[StringTable.Get(1043576879)]);
            string extraDebitAccount = ValueConverter.ToText(row[StringTable.Get(1043577310)]);

            decimal mainAmount = ValueConverter.ToDecimal(row[StringTable.Get(1043579319)]);
            decimal extraAmountA = ValueConverter.ToDecimal(row[StringTable.Get(1043577750)]);
            decimal extraAmountB = ValueConverter.ToDecimal(row[StringTable.Get(1043577735)]);

            decimal fee = ValueConverter.ToDecimal(row[StringTable.Get(1043579296)]);
            string revenueFlag = ValueConverter.ToText(row[StringTable.Get(1043521896)]);
            string typeCode = ValueConverter.ToText(row[StringTable.Get(1043527441)]);

            // The balance check runs for any non-zero fee, including a negative one. It asks for
            // the full fee against the wallet at this warehouse; zero skips it.
            if (fee != decimal.Zero && !sales.HasSufficientBalance(walletCode, fee, warehouse))
            {
                return "Digital wallet " + walletCode + " is not available for sub-ledger use.";
            }

            // Passes twelve instance fields by ref, four rates, four bases and four rate modes, so
            // whatever AccumulateTotals sets stays on the service instance. It runs before
            // ComputeSlotAmounts and before the header batch reads slotOneAmount, and that order
            // is kept in both branches.
            queries.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode,
                ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate,
                ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis,
                ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);

            // Receives the lines table and three header decimals. It runs after the slot fields
            // are filled and before any batch that writes slotOneAmount.
            ComputeSlotAmounts(lines, ValueConverter.ToDecimal(row[StringTable.Get(1043521967)]), ValueConverter.ToDecimal(row[StringTable.Get(1043527896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579198)]));

            string remarks = ValueConverter.ToText(row[StringTable.Get(1043521749)]);
            string userName = ValueConverter.ToText(row[StringTable.Get(1043527082)]);

            // Everything queued from here on runs only inside commands.Execute. No return
            // statement sits between BeginTransaction and Execute in this branch, so the whole
            // posting is attempted as one unit or reports one execution error.
            CommandBuilder commands = new CommandBuilder();
            commands.BeginTransaction();
            // Each StartNamedBatch is closed by its own EndBatch before the next one opens. Here
            // it opens the header insert into the table named by the same key used in the script
            // steps and the duplicate check.
            commands.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043502037));
            // This uses the possibly regenerated documentNo rather than the raw payload value, so
            // the stored row matches the number checked for duplicates.
            commands.AddField(StringTable.Get(1043514066), documentNo);
            commands.AddField(StringTable.Get(1043529535), warehouse);
            commands.AddField(StringTable.Get(1043495066), ValueConverter.ToText(row[StringTable.Get(1043495049)]));
            commands.AddField(StringTable.Get(1043529518), documentDate);
            commands.AddField(StringTable.Get(1043521749), remarks);
            commands.AddField(StringTable.Get(1043521587), ValueConverter.ToText(row[StringTable.Get(1043521571)]));

            // In add mode the pending-message column is only included when the payload value is
            // non-blank, so a blank value leaves it out of the insert entirely. The edit branch
            // instead always writes it through TextOrNull.
            if (!ValueConverter.ToText(row[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
            {
                commands.AddField(StringTable.Get(1043576901), ValueConverter.ToText(row[StringTable.Get(1043578825)]));
            }

            commands.AddField(StringTable.Get(1043579206), ValueConverter.ToText(row[StringTable.Get(1043579206)]));
            commands.AddField(StringTable.Get(1043513930), ValueConverter.ToText(row[StringTable.Get(1043513930)]));
            // Several target columns are filled from payload columns with different keys. When
            // adding a field, check both the target key and the source key rather than assuming
            // they match.
            commands.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(row[StringTable.Get(1043513885)]));
            commands.AddField(StringTable.Get(1043521743), ValueConverter.ToText(row[StringTable.Get(1043514025)]));
            commands.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(row[StringTable.Get(1043521987)]));
            commands.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(row[StringTable.Get(1043576949)]));
            commands.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(row[StringTable.Get(1043527896)]));
            commands.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]));
            commands.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(row[StringTable.Get(1043579198)]));
            commands.AddField(StringTable.Get(1043577750), ValueConverter.ToDecimal(row[StringTable.Get(1043577750)]));
            commands.AddField(StringTable.Get(1043577735), ValueConverter.ToDecimal(row[StringTable.Get(1043577735)]));
            // TextOrNull stores a null instead of an empty or whitespace-only string for these
            // optional text columns.
            commands.AddField(StringTable.Get(1043577680), TextOrNull(ValueConverter.ToText(row[StringTable.Get(1043577680)])));
            commands.AddField(StringTable.Get(1043577670), TextOrNull(ValueConverter.ToText(row[StringTable.Get(1043577670)])));
            commands.AddField(StringTable.Get(1043577779), ValueConverter.ToText(row[StringTable.Get(1043577779)]));
            commands.AddField(StringTable.Get(1043577763), ValueConverter.ToText(row[StringTable.Get(1043577763)]));
            commands.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]));
            commands.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(row[StringTable.Get(1043521967)]));
            commands.AddField(StringTable.Get(1043521790), ValueConverter.ToText(row[StringTable.Get(1043527881)]));
            // Stamped with the local time when the batch is queued, not when Execute runs.
            commands.AddField(StringTable.Get(1043526518), DateTime.Now);
            commands.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(row[StringTable.Get(1043521866)]));
            commands.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(row[StringTable.Get(1043579845)]));
            commands.AddField(StringTable.Get(1043527082), userName);
            // The commission value uses the startTime captured before validation, the wallet code,
            // one header decimal, and every line's rate entry. It is computed once while building
            // this field.
            commands.AddField(StringTable.Get(1043575696), receiptFormatter.CalculateCommission(startTime, ValueConverter.ToText(row[StringTable.Get(1043521571)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521967)]), rateEntries));
            commands.AddField(StringTable.Get(1043579587), revenueAccount);
            commands.AddField(StringTable.Get(1043579632), conditionalAccount);
            commands.AddField(StringTable.Get(1043579620), conditionalOffsetAccount);
            commands.AddField(StringTable.Get(1043579544), feeAccount);
            commands.AddField(StringTable.Get(1043579534), debitAccount);
            commands.AddField(StringTable.Get(1043579582), mainAccount);
            commands.AddField(StringTable.Get(1043579566), outstandingAccount);
            commands.AddField(StringTable.Get(1043576936), slotCreditAccount);
            commands.AddField(StringTable.Get(1043576856), slotDebitAccount);
            commands.AddField(StringTable.Get(1043576844), extraAccountA);
            commands.AddField(StringTable.Get(1043576892), extraAccountB);
            commands.AddField(StringTable.Get(1043576879), extraAccountC);
            commands.AddField(StringTable.Get(1043577310), extraDebitAccount);
            commands.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(row[StringTable.Get(1043579296)]));
            commands.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(row[StringTable.Get(1043475626)]));
            commands.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(row[StringTable.Get(1043474062)]));
            commands.AddField(StringTable.Get(1043577808), ValueConverter.ToDecimal(row[StringTable.Get(1043577808)]));
            commands.AddField(StringTable.Get(1043577721), TextOrNull(ValueConverter.ToText(row[StringTable.Get(1043577721)])));
            commands.AddField(StringTable.Get(1043577619), ValueConverter.ToText(row[StringTable.Get(1043577619)]));
            commands.AddField(StringTable.Get(1043521896), ValueConverter.ToText(row[StringTable.Get(1043521896)]));
            commands.AddField(StringTable.Get(1043577792), ValueConverter.ToDecimal(row[StringTable.Get(1043577792)]));
            commands.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(row[StringTable.Get(1043521814)]));
            // slotOneAmount is an instance field read after AccumulateTotals and
            // ComputeSlotAmounts. The same value feeds the two slot journal lines below.
            commands.AddField(StringTable.Get(1043577332), slotOneAmount);
            commands.EndBatch();

            // Starts at 0 and is incremented at the top of each pass, so the first line is
            // numbered 1.
            int lineNo = 0;
            string locationCode = ValueConverter.ToText(row[StringTable.Get(1043579206)]);
            string lineTypeCode = ValueConverter.ToText(row[StringTable.Get(1043527441)]);

            foreach (DataRow line in lines.Rows)
            {
                lineNo++;

                string lineKey = documentNo + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111)
                    + DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + lineNo.ToString();

                string productCode = ValueConverter.ToText(line[StringTable.Get(1043522190)]);
                string productGroup = ValueConverter.ToText(line[StringTable.Get(1043522120)]);
                decimal quantity = ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]);
                string lineRemarks = ValueConverter.ToText(line[StringTable.Get(1043521749)]);

                // Looks up the unit value with a factor of one. commands is passed by ref, so this
                // call can also queue its own batches into the same transaction.
                decimal unitValue = sales.FetchScaledValue(productCode, productGroup, decimal.One, ref commands);

                // Line insert into the lines table named by the same key used for the second
                // ValidateRows pass. The product column is read from a different line key than the
                // productCode above, and both values are used further down.
                commands.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
                commands.AddField(StringTable.Get(1043514087), lineKey);
                commands.AddField(StringTable.Get(1043527925), lineNo);
                commands.AddField(StringTable.Get(1043514066), documentNo);
                // Product and quantity here come from columns other than those read into
                // productCode and quantity above. The inventory calls below use those local
                // values, so the two sets should stay consistent in the payload.
                commands.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
                commands.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                commands.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043579485)]));
                commands.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
                commands.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
                commands.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
                commands.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(line[StringTable.Get(1043579400)]));
                commands.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(line[StringTable.Get(1043579448)]));
                commands.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(line[StringTable.Get(1043579432)]));
                commands.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
                commands.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                commands.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
                commands.AddField(StringTable.Get(1043527911), DateTime.Now);
                commands.AddField(StringTable.Get(1043579422), ValueConverter.ToText(line[StringTable.Get(1043579422)]));
                commands.AddField(StringTable.Get(1043495082), unitValue);
                commands.EndBatch();

                // Three side records per new line, all appended to the same transaction. Transfer
                // entries get zero as the prior quantity. The flagged record gets the negated
                // quantity, so a quantity of 5 is recorded as -5. The dated record is keyed by
                // this line's generated key.
                sales.QueueTransferEntries(ValueConverter.ToText(line[StringTable.Get(1043579422)]), locationCode, ValueConverter.ToText(line[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(line[StringTable.Get(1043579485)]), decimal.Zero, ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]), ref commands);
                sales.QueueFlaggedRecord(productCode, warehouse, productGroup, decimal.MinusOne * quantity, unitValue, lineRemarks, false, ref commands);
                sales.QueueDatedTypeRecord(lineKey, documentNo, documentDate, lineTypeCode, lineRemarks, warehouse, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), unitValue, ref commands);
            }

            // Fee ledger entries are queued only for a non-zero fee, matching the wallet check
            // above.
            if (fee != decimal.Zero)
            {
                sales.QueueAddEntry(documentNo, feeAccount, documentDate, typeCode, fee, walletCode, warehouse, StringTable.Get(1043577318), ref commands);
            }

            // Revenue defaults to a header decimal but is forced to zero when the revenue flag
            // equals one specific StringTable value. The revenue journal line then carries zero.
            decimal revenueAmount = ValueConverter.ToDecimal(row[StringTable.Get(1043579198)]);
            if (revenueFlag == StringTable.Get(1043578895))
            {
                revenueAmount = default(decimal);
            }

            // lineCounter is shared by ref across the commission levels and all journal writes, so
            // journal lines get one running sequence starting at 1.
            int lineCounter = 1;

            // SetFields must run before any journal write so each line carries this document
            // number, date and warehouse. Add mode passes an empty reference; edit mode passes the
            // payload reference.
            journal.SetFields(documentNo, documentDate, warehouse, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), string.Empty);

            // Four commission levels run in a fixed order, each with its own level key. The second
            // uses the other side marker from the rest. Every level receives the same revenue flag
            // and two header decimals and advances the shared lineCounter.
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);

            // Writes slot results for this document from one header decimal. It runs after the
            // commission levels, so its lines, if any, follow theirs in the journal.
            WriteSlotResults(documentNo, ValueConverter.ToDecimal(row[StringTable.Get(1043527896)]), ref commands);

            // Journal lines use two side markers: the debit-side key for the debit account and the
            // other for revenue and fee. A zero revenue amount, as forced above, is still passed
            // through.
            journal.WriteAmountLine(debitAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ref lineCounter, ref commands);
            journal.WriteAmountLine(revenueAccount, StringTable.Get(1043513410), revenueAmount, ref lineCounter, ref commands);
            journal.WriteAmountLine(feeAccount, StringTable.Get(1043513410), ValueConverter.ToDecimal(row[StringTable.Get(1043579296)]), ref lineCounter, ref commands);
            // The conditional account pair gets one amount and one boolean from the header. In add
            // mode this comes before the extra C and extra debit lines, which appear later in edit
            // mode, so lineCounter numbering differs between the modes.
            journal.WriteConditionalLines(conditionalAccount, conditionalOffsetAccount, StringTable.Get(1043513362), StringTable.Get(1043513410), ValueConverter.ToDecimal(row[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(row[StringTable.Get(1043521814)]), ref lineCounter, ref commands);
            journal.WriteAmountLine(extraAccountC, StringTable.Get(1043513410), ValueConverter.ToDecimal(row[StringTable.Get(1043577808)]), ref lineCounter, ref commands);
            journal.WriteAmountLine(extraDebitAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(row[StringTable.Get(1043577792)]), ref lineCounter, ref commands);

            // The deduction reduces the main amount only when outstanding is zero or negative. For
            // example, main 100, deduction 10 and outstanding 0 give 90; with outstanding 5 the
            // main line stays 100.
            decimal deduction = ValueConverter.ToDecimal(row[StringTable.Get(1043577235)]);
            if (outstanding <= decimal.Zero)
            {
                mainAmount -= deduction;
            }

            journal.WriteAmountLine(mainAccount, StringTable.Get(1043513410), mainAmount, ref lineCounter, ref commands);
            journal.WriteAmountLine(outstandingAccount, StringTable.Get(1043513410), outstanding, ref lineCounter, ref commands);
            journal.WriteAmountLine(extraAccountA, StringTable.Get(1043513410), extraAmountA, ref lineCounter, ref commands);
            journal.WriteAmountLine(extraAccountB, StringTable.Get(1043513410), extraAmountB, ref lineCounter, ref commands);
            // The slot credit and slot debit lines carry the same slotOneAmount on opposite sides,
            // so together they add nothing net to the entry.
            journal.WriteAmountLine(slotCreditAccount, StringTable.Get(1043513410), slotOneAmount, ref lineCounter, ref commands);
            journal.WriteAmountLine(slotDebitAccount, StringTable.Get(1043513362), slotOneAmount, ref lineCounter, ref commands);

            string executeError = string.Empty;
            // All queued batches run here in the order they were added. A return of 0 means
            // success; any other value fills executeError.
            int executeResult = commands.Execute(out executeError);

            if (executeResult == 0)
            {
                AuditLogger audit = new AuditLogger();
                // The audit entry is written only after a successful Execute, outside the command
                // transaction. Add mode uses ascending sort order; edit mode uses descending.
                audit.WriteStatusEntry(AuditLogger.StatusCode.Completed, remarks, StringTable.Get(1043577218), string.Empty, documentNo, AuditLogger.SortOrder.Ascending, AccessChecker.ModuleName, string.Empty, userName, AppConfig.SystemUserName, DateTime.Now);
                // On success the result is the success key joined with the final document number,
                // which may have been generated from the sequence above.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
            }
            else
            {
                // On failure only the execution error is returned, and no audit entry is written.
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        }
        else if (transactionType == ValueConverter.EditMode)
        {
            // Edit mode checks a different access key with the Edit posting mode. A refusal
            // returns before anything is queued.
            if (!access.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.Edit, out accessError))
            {
                return StringTable.Get(1043521496) + accessError;
            }

            DataRow row = header.Rows[0];

            string documentNo = ValueConverter.ToText(row[StringTable.Get(1043516248)]);
            // originalNo is the number currently stored and is used as the update condition and
            // for line lookups. documentNo is the number to store, so an edit can renumber a
            // document.
            string originalNo = ValueConverter.ToText(row[StringTable.Get(1043526991)]);
            bool forceRepost = ValueConverter.ToBoolean(row[StringTable.Get(1043495015)]);
            decimal outstanding = ValueConverter.ToDecimal(row[StringTable.Get(1043474062)]);
            string walletCode = ValueConverter.ToText(row[StringTable.Get(1043521571)]);
            pendingMessage = ValueConverter.ToText(row[StringTable.Get(1043578825)]);
            decimal extraAmountA = ValueConverter.ToDecimal(row[StringTable.Get(1043577750)]);
            decimal extraAmountB = ValueConverter.ToDecimal(row[StringTable.Get(1043577735)]);
            decimal extraAmountC = ValueConverter.ToDecimal(row[StringTable.Get(1043577808)]);

            // Same outstanding-versus-wallet rejection as add mode: it only applies when
            // outstanding is positive.
            if (outstanding > decimal.Zero && balances.CompareBalance(walletCode, outstanding) >= 0)
            {
                return StringTable.Get(1043578873);
            }

            // Rejects when the balance recorded for the original document exceeds the new
            // outstanding. For example, a balance of 50 with outstanding 30 is refused, while 30
            // against 30 passes.
            if (balances.GetBalance(originalNo) > outstanding)
            {
                return StringTable.Get(1043577278);
            }

            // Unlike add mode, edit mode never replaces the date with the server date. It also
            // reads a due date that only the update writes.
            DateTime documentDate = ValueConverter.ToDateTime(row[StringTable.Get(1043514035)]);
            DateTime dueDate = ValueConverter.ToDateTime(row[StringTable.Get(1043578741)]);
            string warehouse = ValueConverter.ToText(row[StringTable.Get(1043529480)]);
            string reference = ValueConverter.ToText(row[StringTable.Get(1043514025)]);

            string revenueAccount = accounts.GetAccountCode(StringTable.Get(1043578724));
            string conditionalAccount = accounts.GetAccountCode(StringTable.Get(1043578649));
            string conditionalOffsetAccount = accounts.GetAccountCode(StringTable.Get(1043579329));
            string feeAccount = accounts.GetAccountCode(StringTable.Get(1043587408));
            string debitAccount = accounts.GetAccountCode(StringTable.Get(1043578636));
            string outstandingAccount = accounts.GetAccountCode(StringTable.Get(1043578663));
            string slotCreditAccount = accounts.GetAccountCode(StringTable.Get(1043577049));
            string slotDebitAccount = accounts.GetAccountCode(StringTable.Get(1043577075));

            string mainAccount = ValueConverter.ToText(row[StringTable.Get(1043579271)]);
            string extraAccountA = ValueConverter.ToText(row[StringTable.Get(1043576844)]);
            string extraAccountB = ValueConverter.ToText(row[StringTable.Get(1043576892)]);
            string extraAccountC = ValueConverter.ToText(row[StringTable.Get(1043576879)]);
            string extraDebitAccount = ValueConverter.ToText(row[StringTable.Get(1043577310)]);

            decimal mainAmount = ValueConverter.ToDecimal(row[StringTable.Get(1043579319)]);
            string revenueFlag = ValueConverter.ToText(row[StringTable.Get(1043521896)]);
            decimal fee = ValueConverter.ToDecimal(row[StringTable.Get(1043579296)]);
            // The prior fee makes the wallet check incremental. For example, fee 120 over prior
            // 100 checks only 20 against the wallet, while fee 80 over prior 100 skips the check.
            decimal priorFee = ValueConverter.ToDecimal(row[StringTable.Get(1043593631)]);
            string typeCode = ValueConverter.ToText(row[StringTable.Get(1043527441)]);

            if (fee != decimal.Zero && fee > priorFee && !sales.HasSufficientBalance(walletCode, fee - priorFee, warehouse))
            {
                return "Digital wallet " + walletCode + " is not available for sub-ledger use.";
            }

            queries.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode,
                ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate,
                ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis,
                ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);

            ComputeSlotAmounts(lines, ValueConverter.ToDecimal(row[StringTable.Get(1043521967)]), ValueConverter.ToDecimal(row[StringTable.Get(1043527896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579198)]));

            string remarks = ValueConverter.ToText(row[StringTable.Get(1043521749)]);
            string userName = ValueConverter.ToText(row[StringTable.Get(1043527082)]);

            // One transaction again. The early return on a failed stored-line query below happens
            // after batches are queued but before Execute, so those batches never run.
            CommandBuilder commands = new CommandBuilder();
            commands.BeginTransaction();
            // The header update sets the document number column as a field and matches rows on
            // originalNo through the condition added at the end of this batch.
            commands.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043502037));
            commands.AddField(StringTable.Get(1043514066), documentNo);
            commands.AddField(StringTable.Get(1043529535), warehouse);
            commands.AddField(StringTable.Get(1043495066), ValueConverter.ToText(row[StringTable.Get(1043495049)]));
            commands.AddField(StringTable.Get(1043529518), documentDate);
            commands.AddField(StringTable.Get(1043521749), remarks);
            commands.AddField(StringTable.Get(1043579223), dueDate);
            commands.AddField(StringTable.Get(1043521587), ValueConverter.ToText(row[StringTable.Get(1043521571)]));
            // Always written through TextOrNull, so a blank pending message clears the stored
            // value instead of leaving the column out as the add insert does.
            commands.AddField(StringTable.Get(1043576901), TextOrNull(ValueConverter.ToText(row[StringTable.Get(1043578825)])));
            commands.AddField(StringTable.Get(1043579206), ValueConverter.ToText(row[StringTable.Get(1043579206)]));
            commands.AddField(StringTable.Get(1043513930), ValueConverter.ToText(row[StringTable.Get(1043513930)]));
            commands.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(row[StringTable.Get(1043513885)]));
            commands.AddField(StringTable.Get(1043521743), ValueConverter.ToText(row[StringTable.Get(1043514025)]));
            commands.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(row[StringTable.Get(1043521987)]));
            commands.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(row[StringTable.Get(1043576949)]));
            commands.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(row[StringTable.Get(1043527896)]));
            commands.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]));
            commands.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(row[StringTable.Get(1043579198)]));
            commands.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]));
            commands.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(row[StringTable.Get(1043521967)]));
            commands.AddField(StringTable.Get(1043521886), ValueConverter.ToText(row[StringTable.Get(1043527689)]));
            commands.AddField(StringTable.Get(1043526518), DateTime.Now);
            commands.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(row[StringTable.Get(1043521866)]));
            commands.AddField(StringTable.Get(1043577750), ValueConverter.ToDecimal(row[StringTable.Get(1043577750)]));
            commands.AddField(StringTable.Get(1043577735), ValueConverter.ToDecimal(row[StringTable.Get(1043577735)]));
            commands.AddField(StringTable.Get(1043577779), ValueConverter.ToText(row[StringTable.Get(1043577779)]));
            commands.AddField(StringTable.Get(1043577763), ValueConverter.ToText(row[StringTable.Get(1043577763)]));
            commands.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(row[StringTable.Get(1043579845)]));
            commands.AddField(StringTable.Get(1043577680), TextOrNull(ValueConverter.ToText(row[StringTable.Get(1043577680)])));
            commands.AddField(StringTable.Get(1043577670), TextOrNull(ValueConverter.ToText(row[StringTable.Get(1043577670)])));
            commands.AddField(StringTable.Get(1043579587), revenueAccount);
            commands.AddField(StringTable.Get(1043579632), conditionalAccount);
            commands.AddField(StringTable.Get(1043579620), conditionalOffsetAccount);
            commands.AddField(StringTable.Get(1043579544), feeAccount);
            commands.AddField(StringTable.Get(1043579534), debitAccount);
            commands.AddField(StringTable.Get(1043579582), mainAccount);
            commands.AddField(StringTable.Get(1043579566), outstandingAccount);
            commands.AddField(StringTable.Get(1043576936), slotCreditAccount);
            commands.AddField(StringTable.Get(1043576856), slotDebitAccount);
            commands.AddField(StringTable.Get(1043576844), extraAccountA);
            commands.AddField(StringTable.Get(1043576892), extraAccountB);
            commands.AddField(StringTable.Get(1043576879), TextOrNull(extraAccountC));

            // A blank extra debit account is written as an explicit null. Otherwise the untrimmed
            // value is stored.
            if (!extraDebitAccount.Trim().Equals(string.Empty))
            {
                commands.AddField(StringTable.Get(1043577310), extraDebitAccount);
            }
            else
            {
                commands.AddField(StringTable.Get(1043577310), null);
            }

            commands.AddField(StringTable.Get(1043577808), ValueConverter.ToDecimal(row[StringTable.Get(1043577808)]));
            commands.AddField(StringTable.Get(1043577721), TextOrNull(ValueConverter.ToText(row[StringTable.Get(1043577721)])));
            commands.AddField(StringTable.Get(1043577619), ValueConverter.ToText(row[StringTable.Get(1043577619)]));
            commands.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(row[StringTable.Get(1043579296)]));
            commands.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(row[StringTable.Get(1043475626)]));
            commands.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(row[StringTable.Get(1043474062)]));
            commands.AddField(StringTable.Get(1043575696), receiptFormatter.CalculateCommission(startTime, ValueConverter.ToText(row[StringTable.Get(1043521571)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521967)]), rateEntries));
            commands.AddField(StringTable.Get(1043521896), ValueConverter.ToText(row[StringTable.Get(1043521896)]));
            commands.AddField(StringTable.Get(1043577792), ValueConverter.ToDecimal(row[StringTable.Get(1043577792)]));
            commands.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(row[StringTable.Get(1043521814)]));
            commands.AddField(StringTable.Get(1043577332), slotOneAmount);
            // The update applies to rows whose document number column compares to originalNo under
            // the StringTable operator. The new documentNo is written as a field, which lets the
            // row be renumbered.
            commands.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), originalNo, string.Empty);
            commands.EndBatch();

            string locationCode = ValueConverter.ToText(row[StringTable.Get(1043579206)]);
            string lineTypeCode = ValueConverter.ToText(row[StringTable.Get(1043527441)]);

            // Loads the currently stored lines of the original document with a single parameter
            // bound to originalNo.
            XData lineQuery = new XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043571906) };
            lineQuery.AddParameter(StringTable.Get(1043515707), originalNo);

            DataTable storedLines = null;
            // Any positive return counts as failure and exits with the DefaultKey-prefixed error,
            // discarding everything queued so far.
            if (lineQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref storedLines, out errorText, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            }

            if (storedLines != null)
            {
                // A stored line whose key is missing from the incoming lines is removed. Its stock
                // effects are reversed: transfer entries move from the stored quantity to zero,
                // and the flagged record gets the stored quantity unnegated, offsetting the
                // negated quantity added at creation. A zeroed status record is queued, and the
                // line row is deleted.
                foreach (DataRow stored in storedLines.Rows)
                {
                    string storedKey = ValueConverter.ToText(stored[StringTable.Get(1043514087)]);
                    string storedRemarks = ValueConverter.ToText(stored[StringTable.Get(1043521749)]);
                    decimal storedValue = ValueConverter.ToDecimal(stored[StringTable.Get(1043495082)]);

                    if (ValueConverter.IndexOfRow(lines, StringTable.Get(1043514087), storedKey) == -1)
                    {
                        // FindRow searches the same storedLines table by the same key, so with
                        // unique keys it returns the row already held in stored.
                        DataRow match = ValueConverter.FindRow(storedLines, StringTable.Get(1043514087), storedKey);
                        decimal storedQuantity = ValueConverter.ToDecimal(match[StringTable.Get(1043521770)]);

                        sales.QueueTransferEntries(ValueConverter.ToText(match[StringTable.Get(1043579422)]), locationCode, ValueConverter.ToText(stored[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(match[StringTable.Get(1043579485)]), storedQuantity, decimal.Zero, ref commands);
                        sales.QueueFlaggedRecord(ValueConverter.ToText(stored[StringTable.Get(1043522190)]), warehouse, ValueConverter.ToText(stored[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(stored[StringTable.Get(1043521770)]), storedValue, storedRemarks, false, ref commands);
                        sales.QueueZeroedStatusRecord(storedKey, ValueConverter.ToText(stored[StringTable.Get(1043514066)]), ValueConverter.ToText(stored[StringTable.Get(1043522190)]), ref commands);

                        commands.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043496764));
                        commands.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), storedKey, string.Empty);
                        commands.EndBatch();
                    }
                }
            }

            // Starts at 1 and increments at the end of each pass, so every incoming line, whatever
            // its status, is renumbered in payload order.
            int lineNo = 1;

            foreach (DataRow line in lines.Rows)
            {
                // This key comes from a different column than the key compared in the deletion
                // pass and passed to QueueDatedTypeRecord below. It is used to find the stored row
                // and as the update condition.
                string lineKey = ValueConverter.ToText(line[StringTable.Get(1043527328)]);

                // A status column sorts each incoming line into three cases. One marker value
                // means an existing line that was changed, another means a new line, and any other
                // value is an unchanged line that only gets renumbered.
                if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260)))
                {
                    // The changed-line case expects its key to be among the stored lines, since
                    // every following read uses this stored row.
                    DataRow stored = ValueConverter.FindRow(storedLines, StringTable.Get(1043514087), lineKey);

                    string storedProduct = ValueConverter.ToText(stored[StringTable.Get(1043522190)]);
                    string storedGroup = ValueConverter.ToText(stored[StringTable.Get(1043522120)]);
                    string lineGroup = ValueConverter.ToText(line[StringTable.Get(1043522120)]);
                    decimal storedQuantity = ValueConverter.ToDecimal(stored[StringTable.Get(1043521770)]);
                    decimal lineQuantity = ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]);
                    string lineRemarks = ValueConverter.ToText(line[StringTable.Get(1043521749)]);
                    decimal storedValue = ValueConverter.ToDecimal(stored[StringTable.Get(1043495082)]);
                    decimal lineValue = ValueConverter.ToDecimal(line[StringTable.Get(1043495082)]);

                    commands.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
                    commands.AddField(StringTable.Get(1043514087), lineKey);
                    commands.AddField(StringTable.Get(1043514066), documentNo);
                    commands.AddField(StringTable.Get(1043527925), lineNo);
                    commands.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
                    commands.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    // Edit mode reads this column from a different key than add mode does for the
                    // same target column. Keep both in mind when changing the payload layout.
                    commands.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043582376)]));
                    commands.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
                    commands.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
                    commands.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
                    commands.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(line[StringTable.Get(1043579400)]));
                    commands.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(line[StringTable.Get(1043579448)]));
                    commands.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(line[StringTable.Get(1043579432)]));
                    commands.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
                    commands.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                    commands.AddField(StringTable.Get(1043526518), DateTime.Now);
                    commands.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
                    commands.AddField(StringTable.Get(1043495082), lineValue);
                    commands.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineKey, string.Empty);
                    commands.EndBatch();

                    // Transfer entries always run for a changed line. They get the stored product
                    // and location, with the stored quantity as prior and the incoming quantity as
                    // new.
                    sales.QueueTransferEntries(ValueConverter.ToText(stored[StringTable.Get(1043579422)]), locationCode, storedProduct, lineQuantity, storedQuantity, lineQuantity, ref commands);

                    // Inventory records are rewritten only when quantity, group or value changed.
                    // For example, stored 5 against incoming 5, with the same group and value,
                    // queues only the line update and the transfer entries.
                    if (storedQuantity != lineQuantity || storedGroup != lineGroup || storedValue != lineValue)
                    {
                        // One detail record carries the stored product, group, quantity and value
                        // together with the new group, value and negated new quantity, so reversal
                        // and reapplication go in a single record.
                        sales.QueueFlaggedDetailRecord(storedProduct, warehouse, storedGroup, storedQuantity, storedValue, warehouse, lineGroup, decimal.MinusOne * lineQuantity, lineValue, lineRemarks, false, ref commands);
                        sales.QueueDatedTypeRecord(ValueConverter.ToText(line[StringTable.Get(1043514087)]), documentNo, documentDate, lineTypeCode, lineRemarks, warehouse, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), lineValue, ref commands);
                    }
                }
                else if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240)))
                {
                    // New lines get keys in the same format as add mode, using this pass's line
                    // number. Their unit value comes from FetchScaledValue rather than the
                    // payload.
                    string newKey = documentNo + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111)
                        + DateTime.Now.Ticks.ToString() + StringTable.Get(1043514111) + lineNo.ToString();

                    string productCode = ValueConverter.ToText(line[StringTable.Get(1043522190)]);
                    string productGroup = ValueConverter.ToText(line[StringTable.Get(1043522120)]);
                    decimal quantity = ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]);
                    string lineRemarks = ValueConverter.ToText(line[StringTable.Get(1043521749)]);

                    decimal unitValue = sales.FetchScaledValue(productCode, productGroup, decimal.One, ref commands);

                    commands.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
                    commands.AddField(StringTable.Get(1043514087), newKey);
                    commands.AddField(StringTable.Get(1043514066), documentNo);
                    commands.AddField(StringTable.Get(1043527925), lineNo);
                    commands.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
                    commands.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
                    commands.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043582376)]));
                    commands.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
                    commands.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
                    commands.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
                    commands.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(line[StringTable.Get(1043579400)]));
                    commands.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(line[StringTable.Get(1043579448)]));
                    commands.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(line[StringTable.Get(1043579432)]));
                    commands.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
                    commands.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
                    commands.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
                    commands.AddField(StringTable.Get(1043495082), unitValue);
                    commands.AddField(StringTable.Get(1043526518), DateTime.Now);
                    commands.EndBatch();

                    // Queued the same way as in add mode: zero prior quantity, then a negated
                    // flagged quantity and a dated record under the new key.
                    sales.QueueTransferEntries(ValueConverter.ToText(line[StringTable.Get(1043579422)]), locationCode, ValueConverter.ToText(line[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(line[StringTable.Get(1043582376)]), decimal.Zero, ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]), ref commands);
                    sales.QueueFlaggedRecord(productCode, warehouse, productGroup, decimal.MinusOne * quantity, unitValue, lineRemarks, false, ref commands);
                    sales.QueueDatedTypeRecord(newKey, documentNo, documentDate, lineTypeCode, lineRemarks, warehouse, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), unitValue, ref commands);
                }
                else
                {
                    // An unchanged line is only renumbered and moved to documentNo. Its product,
                    // quantity and value are left as stored.
                    commands.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
                    commands.AddField(StringTable.Get(1043527925), lineNo);
                    commands.AddField(StringTable.Get(1043514066), documentNo);
                    commands.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineKey, string.Empty);
                    commands.EndBatch();

                    // The dated record is re-queued for an unchanged line only when the document
                    // was renumbered or the payload sets the force flag. Otherwise its existing
                    // record is kept.
                    if (documentNo != originalNo || forceRepost)
                    {
                        sales.QueueDatedTypeRecord(ValueConverter.ToText(line[StringTable.Get(1043514087)]), documentNo, documentDate, lineTypeCode, ValueConverter.ToText(line[StringTable.Get(1043521749)]), warehouse, ValueConverter.ToText(line[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]), ValueConverter.ToText(line[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(line[StringTable.Get(1043495082)]), ref commands);
                    }
                }

                // Increments for every incoming line, including unchanged ones, so numbering
                // follows the payload order.
                lineNo++;
            }

            // Ledger entries of the original document and type are removed. The fee entry, if any,
            // is then queued again under documentNo, so a renumbered document keeps only one fee
            // entry.
            sales.QueueRemoveEntries(originalNo, typeCode, ref commands);

            if (fee != decimal.Zero)
            {
                sales.QueueAddEntry(documentNo, feeAccount, documentDate, typeCode, fee, walletCode, warehouse, StringTable.Get(1043577318), ref commands);
            }

            // Same revenue rule as add mode: the flag value that zeroes revenue also zeroes the
            // revenue journal line.
            decimal revenueAmount = ValueConverter.ToDecimal(row[StringTable.Get(1043579198)]);
            if (revenueFlag == StringTable.Get(1043578895))
            {
                revenueAmount = default(decimal);
            }

            // The balance held for the original number is cleared inside the same transaction,
            // before the journal is rewritten.
            balances.QueueBalanceClear(originalNo, ref commands);

            int lineCounter = 1;

            // The reference is passed here, unlike add mode. WriteTwoFieldRecord uses originalNo,
            // so the original number is handed to the journal writer before any new lines are
            // written.
            journal.SetFields(documentNo, documentDate, warehouse, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), reference);
            journal.WriteTwoFieldRecord(originalNo, warehouse, ref commands);

            // Same four commission levels and side markers as add mode, continuing the shared
            // lineCounter from 1.
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(row[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(row[StringTable.Get(1043579160)]), ref lineCounter, ref journal, ref commands);

            WriteSlotResults(documentNo, ValueConverter.ToDecimal(row[StringTable.Get(1043527896)]), ref commands);

            journal.WriteAmountLine(debitAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(row[StringTable.Get(1043521932)]), ref lineCounter, ref commands);
            journal.WriteAmountLine(revenueAccount, StringTable.Get(1043513410), revenueAmount, ref lineCounter, ref commands);
            journal.WriteAmountLine(feeAccount, StringTable.Get(1043513410), ValueConverter.ToDecimal(row[StringTable.Get(1043579296)]), ref lineCounter, ref commands);
            journal.WriteConditionalLines(conditionalAccount, conditionalOffsetAccount, StringTable.Get(1043513362), StringTable.Get(1043513410), ValueConverter.ToDecimal(row[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(row[StringTable.Get(1043521814)]), ref lineCounter, ref commands);

            decimal deduction = ValueConverter.ToDecimal(row[StringTable.Get(1043577235)]);
            // In edit mode the deduction applies only when outstanding is exactly zero. A negative
            // outstanding keeps the full main amount, whereas add mode also deducts for negative
            // values.
            if (outstanding == decimal.Zero)
            {
                mainAmount -= deduction;
            }

            journal.WriteAmountLine(mainAccount, StringTable.Get(1043513410), mainAmount, ref lineCounter, ref commands);
            journal.WriteAmountLine(outstandingAccount, StringTable.Get(1043513410), outstanding, ref lineCounter, ref commands);
            journal.WriteAmountLine(extraAccountA, StringTable.Get(1043513410), extraAmountA, ref lineCounter, ref commands);
            journal.WriteAmountLine(extraAccountB, StringTable.Get(1043513410), extraAmountB, ref lineCounter, ref commands);
            // The extra C line uses the amount read at the start of the branch and, with the extra
            // debit line, is written after the extra A and B lines. This shifts their line numbers
            // compared with add mode.
            journal.WriteAmountLine(extraAccountC, StringTable.Get(1043513410), extraAmountC, ref lineCounter, ref commands);
            journal.WriteAmountLine(extraDebitAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(row[StringTable.Get(1043577792)]), ref lineCounter, ref commands);
            // As in add mode, the two slot lines carry the same slotOneAmount on opposite sides.
            journal.WriteAmountLine(slotCreditAccount, StringTable.Get(1043513410), slotOneAmount, ref lineCounter, ref commands);
            journal.WriteAmountLine(slotDebitAccount, StringTable.Get(1043513362), slotOneAmount, ref lineCounter, ref commands);

            string executeError = string.Empty;
            int executeResult = commands.Execute(out executeError);

            if (executeResult == 0)
            {
                AuditLogger audit = new AuditLogger();
                // Same audit call as add mode but with another StringTable activity key and
                // descending sort order. It still runs only after a successful Execute.
                audit.WriteStatusEntry(AuditLogger.StatusCode.Completed, remarks, StringTable.Get(1043577848), string.Empty, documentNo, AuditLogger.SortOrder.Descending, AccessChecker.ModuleName, string.Empty, userName, AppConfig.SystemUserName, DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
            }
            else
            {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        }

        // Reached after either branch, or with the empty initial value when the type matched
        // neither mode.
        return result;
    }

    /// <summary>
    /// Turns empty or whitespace-only text into null so optional columns are stored as database
    /// nulls. Any other text is returned unchanged, including its surrounding spaces. The value
    /// must not be null, because Trim is called on it.
    /// </summary>
    private static object TextOrNull(string value)
    {
        if (value.Trim().Equals(string.Empty))
        {
            return null;
        }

        return value;
    }
}
