/*
 * Imports one commission document that arrives as encrypted JSON and posts it through a single
 * command batch, either creating it or editing an existing one, depending on an action code
 * carried in the payload. Two preparation scripts must succeed first. The payload is then
 * decrypted and parsed into header, detail and action tables, checked, and turned into rate
 * entries for the commission calculation. The chosen branch checks access and balances, then
 * queues into one CommandBuilder the header row, the detail rows with their transfer, flagged and
 * dated records, the deposit and balance entries, and the journal lines, and runs them with one
 * Execute call. It relies on class fields (receiptFormatter, pendingMessage, the twelve slot rate,
 * basis and mode fields, and slotOneAmount): the slot fields go by ref to AccumulateTotals and
 * ComputeSlotAmounts runs right after, both before slotOneAmount is read.
 */
using obvimex;
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Pelvonor.Database;


internal sealed partial class CommissionReportService
{

    /// <summary>
    /// The result is always a string. On success it is the document number joined to
    /// TextConstants.SecondaryKey. A failed Execute gives the error text joined to TertiaryKey, and
    /// a failed line query in the edit path gives the error joined to DefaultKey. Each other
    /// rejection returns a fixed StringTable message, sometimes with an error or access text added.
    /// When the action code matches neither mode, no branch runs and the empty string set at the
    /// start is returned.
    /// </summary>
    public string ImportJson(string XDataJSON)
    {
        string JSONResult = string.Empty;
        string errorText = string.Empty;
        // Set only inside a branch, from a header amount that may then be forced to zero. It feeds
        // the journal line for amountAccount, while the header row itself stores the amount as
        // received.
        decimal adjustedAmount = 0;
        // The same key goes to both preparation scripts and to SequenceNumbering, so a generated
        // document number and the scripts work from one numbering key.
        string numberingKey = StringTable.Get(1043498218);

        // Both scripts run on the shared connection before the payload is decrypted. If either one
        // fails, nothing else is read or queued, and the caller gets the common error prefix
        // followed by the error text the invoker reported.
        ProcedureInvoker procedures = new ProcedureInvoker(DatabaseContext.Connection);
        if (!procedures.TryExecuteScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), numberingKey, out errorText))
        {
            JSONResult = StringTable.Get(1043521496) + errorText;
            return JSONResult;
        }
        // Takes exactly the same four arguments as the call above and runs only after that call
        // succeeds. Its failure returns the same prefix, so the caller cannot tell from the prefix
        // which of the two scripts failed.
        if (!procedures.TryRunScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), numberingKey, out errorText))
        {
            JSONResult = StringTable.Get(1043521496) + errorText;
            return JSONResult;
        }

        // These helpers are created once per call and shared by both branches. SequenceNumbering
        // is used only when the insert needs a generated number. RemoteInvoker serves here only to
        // decrypt the payload.
        SequenceNumbering numbering = new SequenceNumbering(numberingKey);
        JournalEntryWriter journal = new JournalEntryWriter();
        SalesRepository sales = new SalesRepository();
        BalanceAccumulator balances = new BalanceAccumulator();
        RemoteInvoker remote = new RemoteInvoker(AppConfig.ServiceUrl);
        // The payload is decrypted first, and the plain text is then parsed into the dataset
        // wrapper. Every table read below comes from this one DataSet.
        obvimex.Utils.ZALVATECJsonDataset dataJson = new obvimex.Utils.ZALVATECJsonDataset(remote.DecryptText(XDataJSON, true));
        DataSet RecieveDS = dataJson.ToDataset();

        DataTable actionTable = RecieveDS.Tables[StringTable.Get(1043516561)];
        // Starts at -1, and the loop overwrites it once per row, so when the action table has
        // several rows the last one decides the mode. An empty table leaves -1, so neither branch
        // runs unless one of the mode constants equals -1.
        int action = -1;
        foreach (DataRow actionRow in actionTable.Rows)
        {
            action = ValueConverter.ToInt(actionRow[StringTable.Get(1043527120)]);
        }

        // Header and detail are looked up by name. Only the first header row is read later; extra
        // header rows are ignored.
        DataTable recvHD = RecieveDS.Tables[StringTable.Get(1043502037)];
        DataTable recvDT = RecieveDS.Tables[StringTable.Get(1043496764)];

        // Start validation
        if (recvHD.Rows.Count == 0)
        {
            // An empty header or an empty detail table stops the import before the mode is
            // examined, and each returns its own fixed message with no prefix.
            JSONResult = StringTable.Get(1043526532);
            return JSONResult;
        }
        if (recvDT.Rows.Count == 0)
        {
            JSONResult = StringTable.Get(1043527105);
            return JSONResult;
        }
        // The detail rows are checked twice, each time against a different column key. The first
        // non-empty message is returned unchanged, and the second check runs only when the first
        // one passed.
        string validationMessage = ValidateRows(recvDT, StringTable.Get(1043495124));
        if (validationMessage != string.Empty)
        {
            JSONResult = validationMessage;
            return JSONResult;
        }
        validationMessage = ValidateRows(recvDT, StringTable.Get(1043495111));
        if (validationMessage != string.Empty)
        {
            JSONResult = validationMessage;
            return JSONResult;
        }

        // Captured once, before the mode is chosen, so CalculateCommission in either branch uses
        // this moment. The timestamp fields written into rows call DateTime.Now each time, so
        // those values can differ slightly from this one.
        DateTime calculationTime = DateTime.Now;
        // receiptFormatter is a class field that is replaced on every import, so no calculator
        // from an earlier call is reused.
        receiptFormatter = new CommissionCalculator();
        // Holds one RateEntry per detail row, in row order, boxed into the ArrayList. The whole
        // list is passed to CalculateCommission. For example, three detail rows give three entries
        // whatever mode is chosen.
        ArrayList rateEntries = new ArrayList();
        foreach (DataRow rateRow in recvDT.Rows)
        {
            // default() zeroes every field of the struct; only the product code, group and rate
            // amount are then filled from the row.
            CommissionCalculator.RateEntry entry = default(CommissionCalculator.RateEntry);
            entry.ProductCode = ValueConverter.ToText(rateRow[StringTable.Get(1043522190)]);
            entry.ProductGroup = ValueConverter.ToText(rateRow[StringTable.Get(1043522171)]);
            entry.RateAmount = ValueConverter.ToDecimal(rateRow[StringTable.Get(1043513866)]);
            rateEntries.Add(entry);
        }

        // Eight posting accounts come from AccountLookup by fixed keys. The rate, extra and four
        // charge accounts are read from the header instead. Both sets are written into the header
        // row and used again for the journal lines.
        AccountLookup accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        JsonQueryService queries = new JsonQueryService(DatabaseContext.Connection);
        AccessChecker access = new AccessChecker();
        string accessMessage = string.Empty;

        // Insert path: access check, advance and deposit checks, numbering and duplicate check,
        // then header, lines, side records and journal, all queued on one command and run together
        // at the end.
        if (action == ValueConverter.AddMode)
        {
            // Needs the Create posting permission. On refusal the access message is returned after
            // the common prefix, before any header value is read.
            if (!access.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.Create, out accessMessage))
            {
                JSONResult = StringTable.Get(1043521496) + accessMessage;
                return JSONResult;
            }
            // Only the first header row drives the document.
            DataRow header = recvHD.Rows[0];
            string documentNo = ValueConverter.ToText(header[StringTable.Get(1043516248)]);
            decimal advanceAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043474062)]);
            string customerCode = ValueConverter.ToText(header[StringTable.Get(1043521571)]);
            // pendingMessage is a class field. It has to be set here because AccumulateTotals
            // reads it further down.
            pendingMessage = ValueConverter.ToText(header[StringTable.Get(1043578825)]);
            // The balance comparison runs only when the advance is above zero. The import is
            // rejected when CompareBalance returns zero or more; for example, an advance of 0
            // skips the check entirely.
            if (advanceAmount > decimal.Zero && balances.CompareBalance(customerCode, advanceAmount) >= 0)
            {
                JSONResult = StringTable.Get(1043578873);
                return JSONResult;
            }
            // When the trimmed number equals the fixed marker string, a fresh number comes from
            // the sequence. The duplicate check that follows runs on the final number, so a
            // generated number is checked as well.
            if (documentNo.Trim().Equals(StringTable.Get(1043527165)))
            {
                documentNo = numbering.BuildNumber();
            }
            XData lookup = new XData(DatabaseContext.Connection);
            // A result of exactly 1 rejects the import with the number placed inside the message.
            // Any other result continues the insert.
            if (lookup.FoundOnTable(StringTable.Get(1043502037), StringTable.Get(1043516248), documentNo) == 1)
            {
                JSONResult = StringTable.Get(1043529490) + documentNo + StringTable.Get(1043527066);
                return JSONResult;
            }
            DateTime documentDate = ValueConverter.ToDateTime(header[StringTable.Get(1043514035)]);
            // A refusal here is not an error: the header date simply stays. When the permission is
            // granted, the server date replaces the date sent in the payload. The access message
            // written by this call is not returned.
            if (access.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.UseServerDate, out accessMessage))
            {
                documentDate = sales.ReadServerDate();
            }
            DateTime dueDate = ValueConverter.ToDateTime(header[StringTable.Get(1043578741)]);
            string branchCode = ValueConverter.ToText(header[StringTable.Get(1043529480)]);
            string description = ValueConverter.ToText(header[StringTable.Get(1043514025)]);
            string amountAccount = accounts.GetAccount(StringTable.Get(1043578724));
            string taxAccount = accounts.GetAccount(StringTable.Get(1043578649));
            string taxOffsetAccount = accounts.GetAccount(StringTable.Get(1043579329));
            string depositAccount = accounts.GetAccount(StringTable.Get(1043587408));
            string receivableAccount = accounts.GetAccount(StringTable.Get(1043578636));
            string advanceAccount = accounts.GetAccount(StringTable.Get(1043578663));
            string slotDebitAccount = accounts.GetAccount(StringTable.Get(1043577049));
            string slotCreditAccount = accounts.GetAccount(StringTable.Get(1043577075));
            string rateAccount = ValueConverter.ToText(header[StringTable.Get(1043521908)]);
            string extraAccount = ValueConverter.ToText(header[StringTable.Get(1043579271)]);
            string chargeAccount1 = ValueConverter.ToText(header[StringTable.Get(1043576844)]);
            string chargeAccount2 = ValueConverter.ToText(header[StringTable.Get(1043576892)]);
            string chargeAccount3 = ValueConverter.ToText(header[StringTable.Get(1043576879)]);
            string chargeAccount4 = ValueConverter.ToText(header[StringTable.Get(1043577310)]);
            decimal rateAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043521717)]);
            decimal extraAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579319)]);
            decimal chargeAmount1 = ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]);
            decimal chargeAmount2 = ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]);
            decimal depositAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579296)]);
            string documentType = ValueConverter.ToText(header[StringTable.Get(1043527441)]);
            string paymentMode = ValueConverter.ToText(header[StringTable.Get(1043521896)]);
            // Runs for any non-zero deposit, negative included, and checks the customer's balance
            // at the header branch. For example, a deposit of -50 still calls HasSufficientBalance
            // with -50.
            if (depositAmount != decimal.Zero && !sales.HasSufficientBalance(customerCode, depositAmount, branchCode))
            {
                JSONResult = StringTable.Get(1043473811) + customerCode + StringTable.Get(1043473800);
                return JSONResult;
            }
            // Reads pendingMessage and three other class fields, and receives the twelve slot
            // fields by ref so it can overwrite them. It must run before ComputeSlotAmounts and
            // before slotOneAmount is written to the header and the journal.
            queries.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode, ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate, ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis, ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);
            // Takes the detail table and three header amounts. slotOneAmount is read after this
            // call, both in the header row and in the pair of slot journal lines.
            ComputeSlotAmounts(recvDT, ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]), ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]));
            string referenceCode = ValueConverter.ToText(header[StringTable.Get(1043521749)]);
            string terminalCode = ValueConverter.ToText(header[StringTable.Get(1043527082)]);

            // One CommandBuilder collects every batch of this import: header, detail lines, side
            // records and journal lines. Nothing reaches the database until the single Execute
            // call near the end of the branch.
            CommandBuilder command = new CommandBuilder();
            command.BeginTransaction();
            // Every record follows the same sequence: StartNamedBatch, then AddField calls, then
            // EndBatch. Side records from the sales and journal helpers are queued only after a
            // batch has been closed.
            command.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043502037));
            // For several fields the key written differs from the key read from the header, so a
            // rename has to match the right side of each pair.
            command.AddField(StringTable.Get(1043514066), documentNo);
            command.AddField(StringTable.Get(1043529535), branchCode);
            command.AddField(StringTable.Get(1043495066), ValueConverter.ToText(header[StringTable.Get(1043495049)]));
            command.AddField(StringTable.Get(1043529518), documentDate);
            command.AddField(StringTable.Get(1043521749), referenceCode);
            command.AddField(StringTable.Get(1043579223), dueDate);
            command.AddField(StringTable.Get(1043521587), ValueConverter.ToText(header[StringTable.Get(1043521571)]));
            // When this value is blank, the field is left out of the insert entirely, whereas the
            // later optional fields are written as explicit nulls.
            if (!ValueConverter.ToText(header[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043576901), ValueConverter.ToText(header[StringTable.Get(1043578825)]));
            }
            command.AddField(StringTable.Get(1043579206), ValueConverter.ToText(header[StringTable.Get(1043579206)]));
            command.AddField(StringTable.Get(1043513930), ValueConverter.ToText(header[StringTable.Get(1043513930)]));
            command.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(header[StringTable.Get(1043513885)]));
            command.AddField(StringTable.Get(1043521743), ValueConverter.ToText(header[StringTable.Get(1043514025)]));
            command.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(header[StringTable.Get(1043521987)]));
            command.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(header[StringTable.Get(1043576949)]));
            command.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]));
            command.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]));
            command.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]));
            command.AddField(StringTable.Get(1043521717), rateAmount);
            command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]));
            command.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]));
            command.AddField(StringTable.Get(1043521790), ValueConverter.ToText(header[StringTable.Get(1043527881)]));
            // Stamped with the time the row is queued, not with calculationTime.
            command.AddField(StringTable.Get(1043526518), DateTime.Now);
            command.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(header[StringTable.Get(1043521866)]));
            command.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]));
            command.AddField(StringTable.Get(1043527082), terminalCode);
            // The commission is computed from the customer code, one header amount and every rate
            // entry, at the time captured before the branch.
            command.AddField(StringTable.Get(1043575696), receiptFormatter.CalculateCommission(calculationTime, ValueConverter.ToText(header[StringTable.Get(1043521571)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]), rateEntries));
            command.AddField(StringTable.Get(1043579587), amountAccount);
            command.AddField(StringTable.Get(1043579632), taxAccount);
            command.AddField(StringTable.Get(1043579620), taxOffsetAccount);
            command.AddField(StringTable.Get(1043579544), depositAccount);
            command.AddField(StringTable.Get(1043579534), receivableAccount);
            command.AddField(StringTable.Get(1043579582), extraAccount);
            command.AddField(StringTable.Get(1043579566), advanceAccount);
            command.AddField(StringTable.Get(1043576936), slotDebitAccount);
            command.AddField(StringTable.Get(1043576856), slotCreditAccount);
            command.AddField(StringTable.Get(1043576844), chargeAccount1);
            command.AddField(StringTable.Get(1043576892), chargeAccount2);
            command.AddField(StringTable.Get(1043576879), chargeAccount3);
            command.AddField(StringTable.Get(1043577310), chargeAccount4);
            command.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(header[StringTable.Get(1043579296)]));
            command.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(header[StringTable.Get(1043475626)]));
            command.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(header[StringTable.Get(1043474062)]));
            command.AddField(StringTable.Get(1043577750), ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]));
            command.AddField(StringTable.Get(1043577735), ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]));
            command.AddField(StringTable.Get(1043577779), ValueConverter.ToText(header[StringTable.Get(1043577779)]));
            command.AddField(StringTable.Get(1043577763), ValueConverter.ToText(header[StringTable.Get(1043577763)]));
            // A blank value is written as an explicit null rather than an empty string; the two
            // fields that follow are handled the same way.
            if (!ValueConverter.ToText(header[StringTable.Get(1043577680)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043577680), ValueConverter.ToText(header[StringTable.Get(1043577680)]));
            }
            else
            {
                command.AddField(StringTable.Get(1043577680), null);
            }
            if (!ValueConverter.ToText(header[StringTable.Get(1043577670)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043577670), ValueConverter.ToText(header[StringTable.Get(1043577670)]));
            }
            else
            {
                command.AddField(StringTable.Get(1043577670), null);
            }
            command.AddField(StringTable.Get(1043521908), rateAccount);
            if (!ValueConverter.ToText(header[StringTable.Get(1043577721)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043577721), ValueConverter.ToText(header[StringTable.Get(1043577721)]));
            }
            else
            {
                command.AddField(StringTable.Get(1043577721), null);
            }
            command.AddField(StringTable.Get(1043577808), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]));
            command.AddField(StringTable.Get(1043577619), ValueConverter.ToText(header[StringTable.Get(1043577619)]));
            command.AddField(StringTable.Get(1043521896), ValueConverter.ToText(header[StringTable.Get(1043521896)]));
            command.AddField(StringTable.Get(1043577792), ValueConverter.ToDecimal(header[StringTable.Get(1043577792)]));
            command.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]));
            // Uses the class field as left by AccumulateTotals and ComputeSlotAmounts above, the
            // same value later posted to the two slot journal lines.
            command.AddField(StringTable.Get(1043577332), slotOneAmount);
            command.EndBatch();

            // Starts at zero and is incremented at the top of the loop, so the first detail line
            // is number 1.
            int lineNo = 0;
            string locationCode = ValueConverter.ToText(header[StringTable.Get(1043579206)]);
            foreach (DataRow detail in recvDT.Rows)
            {
                lineNo++;
                string lineId = string.Concat(new string[]
                {
                    documentNo,
                    StringTable.Get(1043514111),
                    AppConfig.SystemUserName,
                    StringTable.Get(1043514111),
                    DateTime.Now.Ticks.ToString(),
                    StringTable.Get(1043514111),
                    lineNo.ToString()
                });
                string itemCode = ValueConverter.ToText(detail[StringTable.Get(1043522190)]);
                string unitCode = ValueConverter.ToText(detail[StringTable.Get(1043522120)]);
                decimal quantity = ValueConverter.ToDecimal(detail[StringTable.Get(1043521770)]);
                string lineReference = ValueConverter.ToText(detail[StringTable.Get(1043521749)]);
                decimal lineCost = ValueConverter.ToDecimal(detail[StringTable.Get(1043495082)]);
                // Some target fields take a different source column from the one read into the
                // locals above (the item and quantity fields, for example), so the locals and the
                // row may not carry the same values.
                command.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
                command.AddField(StringTable.Get(1043514087), lineId);
                command.AddField(StringTable.Get(1043527925), lineNo);
                command.AddField(StringTable.Get(1043514066), documentNo);
                command.AddField(StringTable.Get(1043522190), ValueConverter.ToText(detail[StringTable.Get(1043522239)]));
                command.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(detail[StringTable.Get(1043513866)]));
                command.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(detail[StringTable.Get(1043579485)]));
                command.AddField(StringTable.Get(1043522120), ValueConverter.ToText(detail[StringTable.Get(1043522171)]));
                command.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(detail[StringTable.Get(1043522066)]));
                command.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(detail[StringTable.Get(1043522063)]));
                command.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(detail[StringTable.Get(1043579400)]));
                command.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(detail[StringTable.Get(1043579448)]));
                command.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(detail[StringTable.Get(1043579432)]));
                command.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(detail[StringTable.Get(1043522104)]));
                command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(detail[StringTable.Get(1043521932)]));
                command.AddField(StringTable.Get(1043522084), ValueConverter.ToText(detail[StringTable.Get(1043522084)]));
                command.AddField(StringTable.Get(1043527911), DateTime.Now);
                command.AddField(StringTable.Get(1043579422), ValueConverter.ToText(detail[StringTable.Get(1043579422)]));
                command.AddField(StringTable.Get(1043495082), lineCost);
                command.EndBatch();
                // Three side records follow each line batch. Transfer entries get zero as the
                // fifth argument and the line amount as the sixth. The flagged record gets the
                // quantity negated, so 4 becomes -4. The dated record is keyed by the new line id.
                sales.QueueTransferEntries(ValueConverter.ToText(detail[StringTable.Get(1043579422)]), locationCode, ValueConverter.ToText(detail[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(detail[StringTable.Get(1043579485)]), decimal.Zero, ValueConverter.ToDecimal(detail[StringTable.Get(1043513866)]), ref command);
                sales.QueueFlaggedRecord(itemCode, branchCode, unitCode, decimal.MinusOne * quantity, lineCost, lineReference, false, ref command);
                sales.QueueDatedTypeRecord(lineId, documentNo, documentDate, documentType, lineReference, branchCode, ValueConverter.ToText(detail[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(detail[StringTable.Get(1043521770)]), ValueConverter.ToText(detail[StringTable.Get(1043522120)]), lineCost, ref command);
            }
            // A single rate record per document, queued only when the header rate amount is
            // non-zero.
            if (rateAmount != decimal.Zero)
            {
                sales.QueueRateRecord(locationCode, rateAmount, ref command);
            }
            // Starts from a header amount but becomes zero for one payment mode value. Only the
            // amountAccount journal line uses it; the header row keeps the original amount.
            adjustedAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]);
            if (paymentMode == StringTable.Get(1043578895))
            {
                adjustedAmount = 0;
            }
            if (depositAmount != decimal.Zero)
            {
                // The deposit entry is queued only for a non-zero deposit and is tagged with a
                // fixed label.
                sales.QueueAddEntry(documentNo, depositAccount, documentDate, documentType, depositAmount, customerCode, branchCode, StringTable.Get(1043577318), ref command);
            }

            // One counter shared by every journal write through ref, so line numbers continue
            // across calls in call order. Reordering these calls renumbers the journal lines.
            int journalLine = 1;
            // Called once, before any journal line is written. The writer then goes by ref to
            // ProcessCommissionLevel and writes the remaining lines itself.
            journal.SetFields(documentNo, documentDate, branchCode, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), description);
            // Four commission levels, each with its own level key and one of the two markers that
            // WriteAmountLine also takes. Only the second level uses the other marker. All four
            // receive the same payment mode and the same two header amounts.
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            // Writes the slot results for the document, using one header amount.
            WriteSlotResults(documentNo, ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]), ref command);
            // Each WriteAmountLine call takes an account, a marker and an amount, and advances
            // journalLine.
            journal.WriteAmountLine(rateAccount, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043521717)]), ref journalLine, ref command);
            journal.WriteAmountLine(receivableAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ref journalLine, ref command);
            journal.WriteAmountLine(amountAccount, StringTable.Get(1043513410), adjustedAmount, ref journalLine, ref command);
            journal.WriteAmountLine(depositAccount, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043579296)]), ref journalLine, ref command);
            journal.WriteConditionalLines(taxAccount, taxOffsetAccount, StringTable.Get(1043513362), StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]), ref journalLine, ref command);
            // The deduction is subtracted only when the advance is zero or negative. For example,
            // with extra 100 and deduction 30, an advance of 0 gives 70, while an advance of 50
            // leaves 100.
            decimal deductionAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043577235)]);
            if (advanceAmount <= decimal.Zero)
            {
                extraAmount -= deductionAmount;
            }
            journal.WriteAmountLine(extraAccount, StringTable.Get(1043513410), extraAmount, ref journalLine, ref command);
            journal.WriteAmountLine(advanceAccount, StringTable.Get(1043513410), advanceAmount, ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount1, StringTable.Get(1043513410), chargeAmount1, ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount2, StringTable.Get(1043513410), chargeAmount2, ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount3, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]), ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount4, StringTable.Get(1043513362), ValueConverter.ToDecimal(header[StringTable.Get(1043577792)]), ref journalLine, ref command);
            // The same slotOneAmount is posted twice, once to the debit slot account and once to
            // the credit slot account, under the two different markers.
            journal.WriteAmountLine(slotDebitAccount, StringTable.Get(1043513410), slotOneAmount, ref journalLine, ref command);
            journal.WriteAmountLine(slotCreditAccount, StringTable.Get(1043513362), slotOneAmount, ref journalLine, ref command);

            string executeError = string.Empty;
            // Every queued batch runs here, and a result of 0 is treated as success. Any other
            // result returns the error text and skips the audit entry.
            int executeResult = command.Execute(out executeError);
            command = null;
            if (executeResult == 0)
            {
                // The audit entry is written only after a successful Execute, so a failed posting
                // leaves no audit record.
                AuditLogger audit = new AuditLogger();
                audit.WriteStatusEntry(AuditLogger.StatusCode.Completed, referenceCode, StringTable.Get(1043577218), string.Empty, documentNo, AuditLogger.SortOrder.Ascending, AccessChecker.CurrentUser, string.Empty, terminalCode, AppConfig.SystemUserName, DateTime.Now);
                // The success result carries the final document number, which may be a newly
                // generated one.
                JSONResult = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
            }
            else
            {
                JSONResult = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        }
        else if (action == ValueConverter.EditMode)
        {
            // Edit path: needs the Edit permission. It rewrites the stored document found by its
            // original number, reconciles its lines, reverses and reposts side entries, and
            // rebuilds the journal.
            if (!access.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.Edit, out accessMessage))
            {
                JSONResult = StringTable.Get(1043521496) + accessMessage;
                return JSONResult;
            }
            DataRow header = recvHD.Rows[0];
            string documentNo = ValueConverter.ToText(header[StringTable.Get(1043516248)]);
            // The stored document is located by this original number, while documentNo is the
            // number written. When the two differ, the edit renumbers the document.
            string originalDocumentNo = ValueConverter.ToText(header[StringTable.Get(1043526991)]);
            // When set, unchanged lines have their dated records reposted even if the number stays
            // the same.
            bool forceRepost = ValueConverter.ToBoolean(header[StringTable.Get(1043495015)]);
            decimal advanceAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043474062)]);
            string customerCode = ValueConverter.ToText(header[StringTable.Get(1043521571)]);
            pendingMessage = ValueConverter.ToText(header[StringTable.Get(1043578825)]);
            if (advanceAmount > decimal.Zero && balances.CompareBalance(customerCode, advanceAmount) >= 0)
            {
                JSONResult = StringTable.Get(1043578873);
                return JSONResult;
            }
            // The import is rejected when the balance recorded under the original number exceeds
            // the new advance. For example, a balance of 300 with an advance of 200 is refused,
            // while 200 against 200 passes.
            if (balances.GetBalance(originalDocumentNo) > advanceAmount)
            {
                JSONResult = StringTable.Get(1043577278);
                return JSONResult;
            }
            // Unlike the insert, this path applies no server date, generates no number and runs no
            // duplicate check; the header date is used as sent.
            DateTime documentDate = ValueConverter.ToDateTime(header[StringTable.Get(1043514035)]);
            DateTime dueDate = ValueConverter.ToDateTime(header[StringTable.Get(1043578741)]);
            string branchCode = ValueConverter.ToText(header[StringTable.Get(1043529480)]);
            string description = ValueConverter.ToText(header[StringTable.Get(1043514025)]);
            string amountAccount = accounts.GetAccount(StringTable.Get(1043578724));
            string taxAccount = accounts.GetAccount(StringTable.Get(1043578649));
            string taxOffsetAccount = accounts.GetAccount(StringTable.Get(1043579329));
            string depositAccount = accounts.GetAccount(StringTable.Get(1043587408));
            string receivableAccount = accounts.GetAccount(StringTable.Get(1043578636));
            string advanceAccount = accounts.GetAccount(StringTable.Get(1043578663));
            string slotDebitAccount = accounts.GetAccount(StringTable.Get(1043577049));
            string slotCreditAccount = accounts.GetAccount(StringTable.Get(1043577075));
            string rateAccount = ValueConverter.ToText(header[StringTable.Get(1043521908)]);
            string extraAccount = ValueConverter.ToText(header[StringTable.Get(1043579271)]);
            string chargeAccount1 = ValueConverter.ToText(header[StringTable.Get(1043576844)]);
            string chargeAccount2 = ValueConverter.ToText(header[StringTable.Get(1043576892)]);
            string chargeAccount4 = ValueConverter.ToText(header[StringTable.Get(1043577310)]);
            string chargeAccount3 = ValueConverter.ToText(header[StringTable.Get(1043576879)]);
            decimal rateAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043521717)]);
            decimal extraAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579319)]);
            decimal chargeAmount1 = ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]);
            decimal chargeAmount2 = ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]);
            decimal depositAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579296)]);
            // Only the part of the deposit not already paid is checked. For example, a deposit of
            // 500 with 300 paid checks 200, and a deposit of 300 with 500 paid skips the check.
            decimal paidDeposit = ValueConverter.ToDecimal(header[StringTable.Get(1043593631)]);
            string documentType = ValueConverter.ToText(header[StringTable.Get(1043527441)]);
            string paymentMode = ValueConverter.ToText(header[StringTable.Get(1043521896)]);
            if (depositAmount != decimal.Zero && depositAmount > paidDeposit && !sales.HasSufficientBalance(customerCode, depositAmount - paidDeposit, branchCode))
            {
                JSONResult = StringTable.Get(1043473811) + customerCode + StringTable.Get(1043473800);
                return JSONResult;
            }
            queries.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode, ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate, ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis, ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);
            ComputeSlotAmounts(recvDT, ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]), ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]));
            string referenceCode = ValueConverter.ToText(header[StringTable.Get(1043521749)]);
            string terminalCode = ValueConverter.ToText(header[StringTable.Get(1043527082)]);

            CommandBuilder command = new CommandBuilder();
            command.BeginTransaction();
            // The header update is keyed on the original number, and the first field written is
            // the new number.
            command.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043502037));
            command.AddField(StringTable.Get(1043514066), documentNo);
            command.AddField(StringTable.Get(1043529535), branchCode);
            command.AddField(StringTable.Get(1043495066), ValueConverter.ToText(header[StringTable.Get(1043495049)]));
            command.AddField(StringTable.Get(1043529518), documentDate);
            command.AddField(StringTable.Get(1043521749), referenceCode);
            command.AddField(StringTable.Get(1043579223), dueDate);
            command.AddField(StringTable.Get(1043521587), ValueConverter.ToText(header[StringTable.Get(1043521571)]));
            // Unlike the insert, a blank value here writes null, so an edit clears what was stored
            // before.
            if (!ValueConverter.ToText(header[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043576901), ValueConverter.ToText(header[StringTable.Get(1043578825)]));
            }
            else
            {
                command.AddField(StringTable.Get(1043576901), null);
            }
            command.AddField(StringTable.Get(1043579206), ValueConverter.ToText(header[StringTable.Get(1043579206)]));
            command.AddField(StringTable.Get(1043513930), ValueConverter.ToText(header[StringTable.Get(1043513930)]));
            command.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(header[StringTable.Get(1043513885)]));
            command.AddField(StringTable.Get(1043521743), ValueConverter.ToText(header[StringTable.Get(1043514025)]));
            command.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(header[StringTable.Get(1043521987)]));
            command.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(header[StringTable.Get(1043576949)]));
            command.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]));
            command.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]));
            command.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]));
            command.AddField(StringTable.Get(1043521717), rateAmount);
            command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]));
            command.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]));
            command.AddField(StringTable.Get(1043521886), ValueConverter.ToText(header[StringTable.Get(1043527689)]));
            command.AddField(StringTable.Get(1043526518), DateTime.Now);
            command.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(header[StringTable.Get(1043521866)]));
            command.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]));
            command.AddField(StringTable.Get(1043579587), amountAccount);
            command.AddField(StringTable.Get(1043579632), taxAccount);
            command.AddField(StringTable.Get(1043579620), taxOffsetAccount);
            command.AddField(StringTable.Get(1043579544), depositAccount);
            command.AddField(StringTable.Get(1043579534), receivableAccount);
            command.AddField(StringTable.Get(1043579582), extraAccount);
            command.AddField(StringTable.Get(1043579566), advanceAccount);
            command.AddField(StringTable.Get(1043576936), slotDebitAccount);
            command.AddField(StringTable.Get(1043576856), slotCreditAccount);
            command.AddField(StringTable.Get(1043576844), chargeAccount1);
            command.AddField(StringTable.Get(1043576892), chargeAccount2);
            // Blank charge accounts 3 and 4 are written as null here, while the insert writes them
            // exactly as read.
            if (!chargeAccount3.Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043576879), chargeAccount3);
            }
            else
            {
                command.AddField(StringTable.Get(1043576879), null);
            }
            if (!chargeAccount4.Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043577310), chargeAccount4);
            }
            else
            {
                command.AddField(StringTable.Get(1043577310), null);
            }
            command.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(header[StringTable.Get(1043579296)]));
            command.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(header[StringTable.Get(1043475626)]));
            command.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(header[StringTable.Get(1043474062)]));
            command.AddField(StringTable.Get(1043577750), ValueConverter.ToDecimal(header[StringTable.Get(1043577750)]));
            command.AddField(StringTable.Get(1043577735), ValueConverter.ToDecimal(header[StringTable.Get(1043577735)]));
            command.AddField(StringTable.Get(1043577779), ValueConverter.ToText(header[StringTable.Get(1043577779)]));
            command.AddField(StringTable.Get(1043577763), ValueConverter.ToText(header[StringTable.Get(1043577763)]));
            if (!ValueConverter.ToText(header[StringTable.Get(1043577680)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043577680), ValueConverter.ToText(header[StringTable.Get(1043577680)]));
            }
            else
            {
                command.AddField(StringTable.Get(1043577680), null);
            }
            if (!ValueConverter.ToText(header[StringTable.Get(1043577670)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043577670), ValueConverter.ToText(header[StringTable.Get(1043577670)]));
            }
            else
            {
                command.AddField(StringTable.Get(1043577670), null);
            }
            command.AddField(StringTable.Get(1043521908), rateAccount);
            command.AddField(StringTable.Get(1043575696), receiptFormatter.CalculateCommission(calculationTime, ValueConverter.ToText(header[StringTable.Get(1043521571)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521967)]), rateEntries));
            command.AddField(StringTable.Get(1043577808), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]));
            if (!ValueConverter.ToText(header[StringTable.Get(1043577721)]).Trim().Equals(string.Empty))
            {
                command.AddField(StringTable.Get(1043577721), ValueConverter.ToText(header[StringTable.Get(1043577721)]));
            }
            else
            {
                command.AddField(StringTable.Get(1043577721), null);
            }
            command.AddField(StringTable.Get(1043577619), ValueConverter.ToText(header[StringTable.Get(1043577619)]));
            command.AddField(StringTable.Get(1043521896), ValueConverter.ToText(header[StringTable.Get(1043521896)]));
            command.AddField(StringTable.Get(1043577792), ValueConverter.ToDecimal(header[StringTable.Get(1043577792)]));
            command.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]));
            command.AddField(StringTable.Get(1043577332), slotOneAmount);
            // The condition matches the original number, so a renumbered header still updates the
            // right row.
            command.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), originalDocumentNo, string.Empty);
            command.EndBatch();

            string locationCode = ValueConverter.ToText(header[StringTable.Get(1043579206)]);
            // Loads the stored lines of the original document for the removal and change logic
            // that follows.
            XData query = new XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043577567) };
            query.AddParameter(StringTable.Get(1043515707), originalDocumentNo);
            DataTable existingLines = null;
            // A positive result counts as a failure. Execute is never reached on this return, so
            // the batches already queued are not run by this method.
            if (query.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref existingLines, out errorText, true) > 0)
            {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
            }
            // When no stored lines come back, the removal loop is skipped.
            if (existingLines != null)
            {
                foreach (DataRow existingLine in existingLines.Rows)
                {
                    string existingLineId = ValueConverter.ToText(existingLine[StringTable.Get(1043514087)]);
                    string existingReference = ValueConverter.ToText(existingLine[StringTable.Get(1043521749)]);
                    decimal existingCost = ValueConverter.ToDecimal(existingLine[StringTable.Get(1043495082)]);
                    // A stored line whose id does not appear in the received detail counts as
                    // removed: its side records are reversed, and then the row is deleted.
                    if (ValueConverter.IndexOfRow(recvDT, StringTable.Get(1043514087), existingLineId) == -1)
                    {
                        // Looks the same id up again in the stored lines, and the quantity and
                        // transfer values are read from that row.
                        DataRow matchedLine = ValueConverter.FindRow(existingLines, StringTable.Get(1043514087), existingLineId);
                        decimal matchedQuantity = ValueConverter.ToDecimal(matchedLine[StringTable.Get(1043521770)]);
                        // Transfer entries for a removed line get the stored quantity as the fifth
                        // argument and zero as the sixth. The flagged record uses the positive
                        // quantity, the opposite sign of the insert: a line inserted as -4 is
                        // removed with +4.
                        sales.QueueTransferEntries(ValueConverter.ToText(matchedLine[StringTable.Get(1043579422)]), locationCode, ValueConverter.ToText(existingLine[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(matchedLine[StringTable.Get(1043579485)]), matchedQuantity, decimal.Zero, ref command);
                        sales.QueueFlaggedRecord(ValueConverter.ToText(existingLine[StringTable.Get(1043522190)]), branchCode, ValueConverter.ToText(existingLine[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(existingLine[StringTable.Get(1043521770)]), existingCost, existingReference, false, ref command);
                        sales.QueueZeroedStatusRecord(existingLineId, ValueConverter.ToText(existingLine[StringTable.Get(1043514066)]), ValueConverter.ToText(existingLine[StringTable.Get(1043522190)]), ref command);
                        command.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043496764));
                        command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingLineId, string.Empty);
                        command.EndBatch();
                    }
                }
            }

            // Starts at 1 and is incremented at the end of each row, so kept, changed and new
            // lines get consecutive numbers in received order, whatever their stored numbers were.
            int lineNo = 1;
            foreach (DataRow detail in recvDT.Rows)
            {
                // The id is read from a different column than the one used to match removed lines
                // above.
                string lineId = ValueConverter.ToText(detail[StringTable.Get(1043527328)]);
                // A marker column picks the path: the first value updates a stored line, the
                // second inserts a new one, and any other value only renumbers the line.
                if (ValueConverter.ToText(detail[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260)))
                {
                    // The stored copy of the line supplies the previous item, unit, quantity and
                    // cost used for the comparison below.
                    DataRow previousLine = ValueConverter.FindRow(existingLines, StringTable.Get(1043514087), lineId);
                    string previousItem = ValueConverter.ToText(previousLine[StringTable.Get(1043522190)]);
                    string previousUnit = ValueConverter.ToText(previousLine[StringTable.Get(1043522120)]);
                    string newUnit = ValueConverter.ToText(detail[StringTable.Get(1043522120)]);
                    decimal previousQuantity = ValueConverter.ToDecimal(previousLine[StringTable.Get(1043521770)]);
                    decimal newQuantity = ValueConverter.ToDecimal(detail[StringTable.Get(1043521770)]);
                    string lineReference = ValueConverter.ToText(detail[StringTable.Get(1043521749)]);
                    decimal newCost = ValueConverter.ToDecimal(detail[StringTable.Get(1043495082)]);
                    decimal previousCost = ValueConverter.ToDecimal(previousLine[StringTable.Get(1043495082)]);
                    // Rewrites the line under its id, including the document number, so the line
                    // follows a renumbered header.
                    command.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
                    command.AddField(StringTable.Get(1043514087), lineId);
                    command.AddField(StringTable.Get(1043514066), documentNo);
                    command.AddField(StringTable.Get(1043527925), lineNo);
                    command.AddField(StringTable.Get(1043522190), ValueConverter.ToText(detail[StringTable.Get(1043522239)]));
                    command.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(detail[StringTable.Get(1043513866)]));
                    command.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(detail[StringTable.Get(1043582376)]));
                    command.AddField(StringTable.Get(1043522120), ValueConverter.ToText(detail[StringTable.Get(1043522171)]));
                    command.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(detail[StringTable.Get(1043522066)]));
                    command.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(detail[StringTable.Get(1043522063)]));
                    command.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(detail[StringTable.Get(1043579400)]));
                    command.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(detail[StringTable.Get(1043579448)]));
                    command.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(detail[StringTable.Get(1043579432)]));
                    command.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(detail[StringTable.Get(1043522104)]));
                    command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(detail[StringTable.Get(1043521932)]));
                    command.AddField(StringTable.Get(1043526518), DateTime.Now);
                    command.AddField(StringTable.Get(1043522084), ValueConverter.ToText(detail[StringTable.Get(1043522084)]));
                    command.AddField(StringTable.Get(1043495082), newCost);
                    command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
                    command.EndBatch();
                    // Unlike the insert and the removal, the transfer call here passes the new
                    // quantity, then the stored quantity, then the new quantity again.
                    sales.QueueTransferEntries(ValueConverter.ToText(previousLine[StringTable.Get(1043579422)]), locationCode, previousItem, newQuantity, previousQuantity, newQuantity, ref command);
                    // Flagged and dated records are reposted only when the quantity, unit or cost
                    // changed. For example, a quantity going from 4 to 6 triggers both calls,
                    // while identical values skip them.
                    if (previousQuantity != newQuantity || previousUnit != newUnit || previousCost != newCost)
                    {
                        // Receives the stored unit, quantity and cost, then the new unit, the
                        // negated new quantity and the new cost. A change from 4 to 6 therefore
                        // passes 4 and -6.
                        sales.QueueFlaggedDetailRecord(previousItem, branchCode, previousUnit, previousQuantity, previousCost, branchCode, newUnit, decimal.MinusOne * newQuantity, newCost, lineReference, false, ref command);
                        sales.QueueDatedTypeRecord(ValueConverter.ToText(detail[StringTable.Get(1043514087)]), documentNo, documentDate, documentType, lineReference, branchCode, ValueConverter.ToText(detail[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(detail[StringTable.Get(1043521770)]), ValueConverter.ToText(detail[StringTable.Get(1043522120)]), newCost, ref command);
                    }
                }
                else if (ValueConverter.ToText(detail[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240)))
                {
                    // Built the same way as in the insert path, using the running line number of
                    // this row.
                    string newLineId = string.Concat(new string[]
                    {
                        documentNo,
                        StringTable.Get(1043514111),
                        AppConfig.SystemUserName,
                        StringTable.Get(1043514111),
                        DateTime.Now.Ticks.ToString(),
                        StringTable.Get(1043514111),
                        lineNo.ToString()
                    });
                    string itemCode = ValueConverter.ToText(detail[StringTable.Get(1043522190)]);
                    string unitCode = ValueConverter.ToText(detail[StringTable.Get(1043522120)]);
                    decimal quantity = ValueConverter.ToDecimal(detail[StringTable.Get(1043521770)]);
                    string lineReference = ValueConverter.ToText(detail[StringTable.Get(1043521749)]);
                    decimal lineCost = ValueConverter.ToDecimal(detail[StringTable.Get(1043495082)]);
                    command.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
                    command.AddField(StringTable.Get(1043514087), newLineId);
                    command.AddField(StringTable.Get(1043514066), documentNo);
                    command.AddField(StringTable.Get(1043527925), lineNo);
                    command.AddField(StringTable.Get(1043522190), ValueConverter.ToText(detail[StringTable.Get(1043522239)]));
                    command.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(detail[StringTable.Get(1043513866)]));
                    command.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(detail[StringTable.Get(1043582376)]));
                    command.AddField(StringTable.Get(1043522120), ValueConverter.ToText(detail[StringTable.Get(1043522171)]));
                    command.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(detail[StringTable.Get(1043522066)]));
                    command.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(detail[StringTable.Get(1043522063)]));
                    command.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(detail[StringTable.Get(1043579400)]));
                    command.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(detail[StringTable.Get(1043579448)]));
                    command.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(detail[StringTable.Get(1043579432)]));
                    command.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(detail[StringTable.Get(1043522104)]));
                    command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(detail[StringTable.Get(1043521932)]));
                    command.AddField(StringTable.Get(1043522084), ValueConverter.ToText(detail[StringTable.Get(1043522084)]));
                    command.AddField(StringTable.Get(1043495082), lineCost);
                    command.AddField(StringTable.Get(1043526518), DateTime.Now);
                    command.EndBatch();
                    sales.QueueTransferEntries(ValueConverter.ToText(detail[StringTable.Get(1043579422)]), locationCode, ValueConverter.ToText(detail[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(detail[StringTable.Get(1043582376)]), decimal.Zero, ValueConverter.ToDecimal(detail[StringTable.Get(1043513866)]), ref command);
                    sales.QueueFlaggedRecord(itemCode, branchCode, unitCode, decimal.MinusOne * quantity, lineCost, lineReference, false, ref command);
                    sales.QueueDatedTypeRecord(newLineId, documentNo, documentDate, documentType, lineReference, branchCode, ValueConverter.ToText(detail[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(detail[StringTable.Get(1043521770)]), ValueConverter.ToText(detail[StringTable.Get(1043522120)]), lineCost, ref command);
                }
                else
                {
                    // A line left as it is keeps its fields; only its number and document number
                    // are rewritten.
                    command.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
                    command.AddField(StringTable.Get(1043527925), lineNo);
                    command.AddField(StringTable.Get(1043514066), documentNo);
                    command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
                    command.EndBatch();
                    // The dated record is reposted only when the document was renumbered or a
                    // repost was forced.
                    if (documentNo != originalDocumentNo || forceRepost)
                    {
                        sales.QueueDatedTypeRecord(ValueConverter.ToText(detail[StringTable.Get(1043514087)]), documentNo, documentDate, documentType, ValueConverter.ToText(detail[StringTable.Get(1043521749)]), branchCode, ValueConverter.ToText(detail[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(detail[StringTable.Get(1043521770)]), ValueConverter.ToText(detail[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(detail[StringTable.Get(1043495082)]), ref command);
                    }
                }
                lineNo++;
            }
            if (rateAmount != decimal.Zero)
            {
                // When non-zero, the rate amount is queued twice, negated and then positive. For
                // example, 150 queues -150 and then +150.
                sales.QueueRateRecord(locationCode, rateAmount * decimal.MinusOne, ref command);
                sales.QueueRateRecord(locationCode, rateAmount, ref command);
            }
            // Entries under the original number are removed before the deposit entry under the new
            // number is added, and both sit in the same command.
            sales.QueueRemoveEntries(originalDocumentNo, documentType, ref command);
            if (depositAmount != decimal.Zero)
            {
                sales.QueueAddEntry(documentNo, depositAccount, documentDate, documentType, depositAmount, customerCode, branchCode, StringTable.Get(1043577318), ref command);
            }
            adjustedAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043579198)]);
            if (paymentMode == StringTable.Get(1043578895))
            {
                adjustedAmount = 0;
            }
            // Clears the balance recorded under the original number within the same command, after
            // the deposit entry.
            balances.QueueBalanceClear(originalDocumentNo, ref command);

            int journalLine = 1;
            journal.SetFields(documentNo, documentDate, branchCode, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), description);
            // The update deletes the original number's postings before the level lines. The insert
            // branch does not call this.
            journal.WriteTwoFieldRecord(originalDocumentNo, branchCode, ref command);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            ProcessCommissionLevel(documentNo, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(header[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(header[StringTable.Get(1043579160)]), ref journalLine, ref journal, ref command);
            WriteSlotResults(documentNo, ValueConverter.ToDecimal(header[StringTable.Get(1043527896)]), ref command);
            journal.WriteAmountLine(rateAccount, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043521717)]), ref journalLine, ref command);
            journal.WriteAmountLine(receivableAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(header[StringTable.Get(1043521932)]), ref journalLine, ref command);
            journal.WriteAmountLine(amountAccount, StringTable.Get(1043513410), adjustedAmount, ref journalLine, ref command);
            journal.WriteAmountLine(depositAccount, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043579296)]), ref journalLine, ref command);
            journal.WriteConditionalLines(taxAccount, taxOffsetAccount, StringTable.Get(1043513362), StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(header[StringTable.Get(1043521814)]), ref journalLine, ref command);
            decimal deductionAmount = ValueConverter.ToDecimal(header[StringTable.Get(1043577235)]);
            // Here the deduction applies only when the advance is exactly zero. For example, with
            // extra 100 and deduction 30, an advance of -10 leaves 100.
            if (advanceAmount == decimal.Zero)
            {
                extraAmount -= deductionAmount;
            }
            journal.WriteAmountLine(extraAccount, StringTable.Get(1043513410), extraAmount, ref journalLine, ref command);
            journal.WriteAmountLine(advanceAccount, StringTable.Get(1043513410), advanceAmount, ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount1, StringTable.Get(1043513410), chargeAmount1, ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount2, StringTable.Get(1043513410), chargeAmount2, ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount3, StringTable.Get(1043513410), ValueConverter.ToDecimal(header[StringTable.Get(1043577808)]), ref journalLine, ref command);
            journal.WriteAmountLine(chargeAccount4, StringTable.Get(1043513362), ValueConverter.ToDecimal(header[StringTable.Get(1043577792)]), ref journalLine, ref command);
            journal.WriteAmountLine(slotDebitAccount, StringTable.Get(1043513410), slotOneAmount, ref journalLine, ref command);
            journal.WriteAmountLine(slotCreditAccount, StringTable.Get(1043513362), slotOneAmount, ref journalLine, ref command);

            string executeError = string.Empty;
            // Every queued batch runs here, and a result of 0 is treated as success, as in the
            // insert path.
            int executeResult = command.Execute(out executeError);
            command = null;
            if (executeResult == 0)
            {
                AuditLogger audit = new AuditLogger();
                // Uses its own text key and SortOrder.Descending, where the insert audit uses
                // Ascending.
                audit.WriteStatusEntry(AuditLogger.StatusCode.Completed, referenceCode, StringTable.Get(1043577848), string.Empty, documentNo, AuditLogger.SortOrder.Descending, AccessChecker.CurrentUser, string.Empty, terminalCode, AppConfig.SystemUserName, DateTime.Now);
                JSONResult = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
            }
            else
            {
                JSONResult = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
            }
        }
        // Reached by both branches and also when no mode matched, in which case it is still the
        // empty string from the start.
        return JSONResult;
    }
}
