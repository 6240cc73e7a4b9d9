/*
 * Decrypts a posted json batch and writes the sales document it holds, with its lines, stock
 * records, commission slots and journal entries, either as a new document or as a change to a
 * stored one. PostJsonBatch first requires two script calls to succeed, then parses the decrypted
 * text into a DataSet, reads the action, header and lines tables, and validates the lines. The add
 * branch inserts everything under a number that may be generated. The edit branch updates by the
 * original number, reverses removed lines and handles changed, added and unchanged lines. Both
 * branches queue every statement on one CommandBuilder, run it with a single Execute, write an
 * audit entry on success and return a keyed result text. They share class fields with the rest of
 * the partial class: receiptFormatter, pendingMessage, the slot rate, basis and mode fields filled
 * by AccumulateTotals, and slotOneAmount.
 */
using obvimex;
using System;
using System.Collections;
using System.Data;
using obvimex.Utils;
using Pelvonor.Database;

/// <summary>
/// Saves a posted sales document with its lines and commission entries
/// </summary>
internal sealed partial class CommissionReportService
{
  /// <summary>
  /// Decrypts a posted json batch and inserts or updates the document it holds
  /// </summary>
  /// <param name="payload">string: encrypted json data</param>
  /// <returns>string: the result text of the posting</returns>
  public string PostJsonBatch(string payload)
  {
    // result starts empty and is returned unchanged when the action value matches neither the add
    // nor the edit mode, so the caller then gets an empty string rather than an error text.
    string result = string.Empty;
    string errorText = string.Empty;
    // procedureName is passed to both script calls and to SequenceNumbering, so the procedure
    // checked here is the one that later builds generated document numbers.
    string procedureName = StringTable.Get(1043577607);

    // the database procedures must be in place before anything is posted
    ProcedureInvoker procedures = new ProcedureInvoker(DatabaseContext.Connection);
    // TryExecuteScript and TryRunScript get the same four arguments and each must return true; a
    // false from either one ends the call with the shared prefix text followed by the errorText it
    // reported, before the payload is even decrypted.
    if (!procedures.TryExecuteScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), procedureName, out errorText))
    {
      result = StringTable.Get(1043521496) + errorText;
      return result;
    }
    if (!procedures.TryRunScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), procedureName, out errorText))
    {
      result = StringTable.Get(1043521496) + errorText;
      return result;
    }

    // These four helpers are created up front and used by both branches; numbering only comes into
    // play in the add branch, when the header carries the placeholder document number.
    SequenceNumbering numbering = new SequenceNumbering(procedureName);
    JournalEntryWriter journal = new JournalEntryWriter();
    SalesRepository sales = new SalesRepository();
    BalanceAccumulator balances = new BalanceAccumulator();

    RemoteInvoker remote = new RemoteInvoker(AppConfig.ServiceUrl);
    // The payload is decrypted through a RemoteInvoker built on the configured service URL, and
    // the plain text is parsed as json into a DataSet whose tables are looked up by name below.
    ZALVATECJsonDataset json = new ZALVATECJsonDataset(remote.DecryptText(payload, true));
    DataSet data = json.ToDataset();

    DataTable actionTable = data.Tables[StringTable.Get(1043516561)];
    int action = -1;
    // Every row of the action table overwrites action, so with several rows the last one decides;
    // with no rows action stays -1 and matches neither mode.
    foreach (DataRow actionRow in actionTable.Rows)
    {
      action = ValueConverter.ToInt(actionRow[StringTable.Get(1043527120)]);
    }

    DataTable header = data.Tables[StringTable.Get(1043502037)];
    DataTable lines = data.Tables[StringTable.Get(1043496764)];
    // Header and lines must each hold at least one row; an empty table returns its own message,
    // and the header check runs first, so a batch missing both reports only the header message.
    if (header.Rows.Count == 0)
    {
      result = StringTable.Get(1043526532);
      return result;
    }
    if (lines.Rows.Count == 0)
    {
      result = StringTable.Get(1043527105);
      return result;
    }

    // ValidateRows runs twice over the lines with two different column keys; a non-empty text from
    // either call is returned as the result, and a failure in the first stops the second check.
    string validation = ValidateRows(lines, StringTable.Get(1043495124));
    if (validation != string.Empty)
    {
      result = validation;
      return result;
    }
    validation = ValidateRows(lines, StringTable.Get(1043495111));
    if (validation != string.Empty)
    {
      result = validation;
      return result;
    }

    // postedAt is taken once and passed to CalculateCommission in either branch, whereas the
    // stored timestamp fields and the line ids call DateTime.Now again at the moment each one is
    // built.
    DateTime postedAt = DateTime.Now;
    // receiptFormatter is a class field, replaced by a fresh calculator on every call and then
    // used by both branches when the commission value is added to the header.
    receiptFormatter = new CommissionCalculator();
    ArrayList rates = new ArrayList();
    // rates gets one RateEntry per posted line, in line order, holding product code, product group
    // and rate amount; the whole list is later handed to CalculateCommission together with the
    // customer code.
    foreach (DataRow rateRow in lines.Rows)
    {
      CommissionCalculator.RateEntry rate = new CommissionCalculator.RateEntry();
      rate.ProductCode = ValueConverter.ToText(rateRow[StringTable.Get(1043522190)]);
      rate.ProductGroup = ValueConverter.ToText(rateRow[StringTable.Get(1043522171)]);
      rate.RateAmount = ValueConverter.ToDecimal(rateRow[StringTable.Get(1043513866)]);
      rates.Add(rate);
    }

    // AccountLookup resolves account codes by key for the configured system user; most header
    // accounts come from it, while the payment account and, on edit, the third fee and fourth
    // accounts are read straight from the header row.
    AccountLookup accounts = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
    JsonQueryService query = new JsonQueryService(DatabaseContext.Connection);
    AccessChecker access = new AccessChecker();
    string accessError = string.Empty;

    // Only the add and edit modes do any work; each branch checks the access right for the same
    // key in its own posting mode and returns the shared prefix plus accessError when it is
    // refused.
    if (action == ValueConverter.AddMode)
    {
      // new document
      if (!access.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.Add, out accessError))
      {
        result = StringTable.Get(1043521496) + accessError;
        return result;
      }

      // Only the first header row is read; any further header rows are ignored.
      DataRow head = header.Rows[0];
      string documentNo = ValueConverter.ToText(head[StringTable.Get(1043516248)]);
      decimal paidAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043474062)]);
      string customerCode = ValueConverter.ToText(head[StringTable.Get(1043521571)]);
      // pendingMessage is a class field set from the header here and read by AccumulateTotals
      // below, so it must be assigned before that call.
      pendingMessage = ValueConverter.ToText(head[StringTable.Get(1043578825)]);
      // The balance check runs only for a positive paid amount: with paidAmount 0 it is skipped,
      // and with paidAmount 40 the posting stops when CompareBalance for the customer returns zero
      // or more.
      if (paidAmount > decimal.Zero && balances.CompareBalance(customerCode, paidAmount) >= 0)
      {
        result = StringTable.Get(1043578873);
        return result;
      }
      // When the trimmed document number equals the placeholder text from the table, a new number
      // is taken from SequenceNumbering; any other value is kept as posted.
      if (documentNo.Trim().Equals(StringTable.Get(1043527165)))
      {
        documentNo = numbering.BuildNumber();
      }
      XData lookup = new XData(DatabaseContext.Connection);
      // A FoundOnTable result of 1 means the number is already stored in the header table, so the
      // insert is refused with a message that embeds the number; the check also covers freshly
      // generated numbers.
      if (lookup.FoundOnTable(StringTable.Get(1043502037), StringTable.Get(1043516248), documentNo) == 1)
      {
        result = StringTable.Get(1043527146) + documentNo + StringTable.Get(1043527066);
        return result;
      }

      DateTime documentDate = ValueConverter.ToDateTime(head[StringTable.Get(1043514035)]);
      string warehouse = ValueConverter.ToText(head[StringTable.Get(1043529480)]);
      // Every account code is looked up before the command builder is opened, so these values are
      // fixed before any batch is queued.
      string extraAccount = accounts.GetAccountCode(StringTable.Get(1043578724));
      string linkedAccount = accounts.GetAccountCode(StringTable.Get(1043578649));
      string secondLinkedAccount = accounts.GetAccountCode(StringTable.Get(1043579329));
      string totalAccount = accounts.GetAccountCode(StringTable.Get(1043578636));
      string paidAccount = accounts.GetAccountCode(StringTable.Get(1043578663));
      string commissionAccount = accounts.GetAccountCode(StringTable.Get(1043577049));
      string commissionOffsetAccount = accounts.GetAccountCode(StringTable.Get(1043577075));
      string paymentAccount = ValueConverter.ToText(head[StringTable.Get(1043579271)]);
      string feeAccount = accounts.GetAccountCode(StringTable.Get(1043577065));
      string secondFeeAccount = accounts.GetAccountCode(StringTable.Get(1043576988));
      string thirdLinkedAccount = accounts.GetAccountCode(StringTable.Get(1043577613));
      string fourthLinkedAccount = accounts.GetAccountCode(StringTable.Get(1043577632));
      decimal paymentAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043579319)]);
      decimal feeAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043577750)]);
      decimal secondFeeAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043577735)]);
      string documentType = ValueConverter.ToText(head[StringTable.Get(1043521896)]);

      // AccumulateTotals updates the four rate, basis and rate-mode slot fields through its ref
      // arguments, reading pendingMessage and three other class fields; it must run before
      // ComputeSlotAmounts, and slotOneAmount is read only after both calls.
      query.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode,
                             ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate,
                             ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis,
                             ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);
      // ComputeSlotAmounts gets the lines and three header decimals; the second of them is the
      // same header figure later passed to WriteSlotResults.
      ComputeSlotAmounts(lines,
                         ValueConverter.ToDecimal(head[StringTable.Get(1043521967)]),
                         ValueConverter.ToDecimal(head[StringTable.Get(1043527896)]),
                         ValueConverter.ToDecimal(head[StringTable.Get(1043579198)]));

      string salesman = ValueConverter.ToText(head[StringTable.Get(1043521749)]);
      string note = ValueConverter.ToText(head[StringTable.Get(1043527082)]);

      // Every batch below, including those queued by the SalesRepository, BalanceAccumulator and
      // JournalEntryWriter helpers through the ref argument, goes onto this one builder, whose
      // transaction is opened before the first batch and which the single Execute call near the
      // end runs.
      CommandBuilder command = new CommandBuilder();
      command.BeginTransaction();
      // Each StartNamedBatch and EndBatch pair frames one statement; the AddField calls in between
      // name column and value, and several columns take their value from a header column with a
      // different key, so both keys must be kept in step when either changes.
      command.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043502037));
      command.AddField(StringTable.Get(1043514066), documentNo);
      command.AddField(StringTable.Get(1043529535), warehouse);
      command.AddField(StringTable.Get(1043495066), ValueConverter.ToText(head[StringTable.Get(1043495049)]));
      command.AddField(StringTable.Get(1043529518), documentDate);
      command.AddField(StringTable.Get(1043521749), salesman);
      command.AddField(StringTable.Get(1043521587), ValueConverter.ToText(head[StringTable.Get(1043521571)]));
      // On insert this optional text column is left out of the statement when the header value is
      // blank, whereas the two columns further down are written as null when blank.
      if (!ValueConverter.ToText(head[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
      {
        command.AddField(StringTable.Get(1043576901), ValueConverter.ToText(head[StringTable.Get(1043578825)]));
      }
      command.AddField(StringTable.Get(1043579206), ValueConverter.ToText(head[StringTable.Get(1043579206)]));
      command.AddField(StringTable.Get(1043513930), ValueConverter.ToText(head[StringTable.Get(1043513930)]));
      command.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(head[StringTable.Get(1043513885)]));
      command.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(head[StringTable.Get(1043521987)]));
      command.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(head[StringTable.Get(1043576949)]));
      command.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(head[StringTable.Get(1043527896)]));
      command.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]));
      command.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(head[StringTable.Get(1043579198)]));
      command.AddField(StringTable.Get(1043577750), ValueConverter.ToDecimal(head[StringTable.Get(1043577750)]));
      command.AddField(StringTable.Get(1043577735), ValueConverter.ToDecimal(head[StringTable.Get(1043577735)]));
      // A blank or whitespace-only header value is stored as null rather than as an empty string;
      // any other value is stored as read, untrimmed.
      if (!ValueConverter.ToText(head[StringTable.Get(1043577680)]).Trim().Equals(string.Empty))
      {
        command.AddField(StringTable.Get(1043577680), ValueConverter.ToText(head[StringTable.Get(1043577680)]));
      }
      else
      {
        command.AddField(StringTable.Get(1043577680), null);
      }
      if (!ValueConverter.ToText(head[StringTable.Get(1043577670)]).Trim().Equals(string.Empty))
      {
        command.AddField(StringTable.Get(1043577670), ValueConverter.ToText(head[StringTable.Get(1043577670)]));
      }
      else
      {
        command.AddField(StringTable.Get(1043577670), null);
      }
      command.AddField(StringTable.Get(1043577779), ValueConverter.ToText(head[StringTable.Get(1043577779)]));
      command.AddField(StringTable.Get(1043577763), ValueConverter.ToText(head[StringTable.Get(1043577763)]));
      command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]));
      command.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(head[StringTable.Get(1043521967)]));
      command.AddField(StringTable.Get(1043521790), ValueConverter.ToText(head[StringTable.Get(1043527881)]));
      // DateTime.Now is read here while the batch is being built, so it can differ slightly from
      // postedAt and from the line timestamps.
      command.AddField(StringTable.Get(1043526518), DateTime.Now);
      command.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(head[StringTable.Get(1043521866)]));
      command.AddField(StringTable.Get(1043527082), note);
      // The commission value is computed from postedAt, the customer code, a header amount and the
      // rates list built from all lines, and is stored as one header column.
      command.AddField(StringTable.Get(1043575696),
                       receiptFormatter.CalculateCommission(postedAt,
                                                            ValueConverter.ToText(head[StringTable.Get(1043521571)]),
                                                            ValueConverter.ToDecimal(head[StringTable.Get(1043521967)]),
                                                            rates));
      command.AddField(StringTable.Get(1043579587), extraAccount);
      command.AddField(StringTable.Get(1043579632), linkedAccount);
      command.AddField(StringTable.Get(1043579620), secondLinkedAccount);
      command.AddField(StringTable.Get(1043579534), totalAccount);
      command.AddField(StringTable.Get(1043579582), paymentAccount);
      command.AddField(StringTable.Get(1043579566), paidAccount);
      command.AddField(StringTable.Get(1043576936), commissionAccount);
      command.AddField(StringTable.Get(1043576856), commissionOffsetAccount);
      command.AddField(StringTable.Get(1043576844), feeAccount);
      command.AddField(StringTable.Get(1043576892), secondFeeAccount);
      command.AddField(StringTable.Get(1043576879), thirdLinkedAccount);
      command.AddField(StringTable.Get(1043577310), fourthLinkedAccount);
      command.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(head[StringTable.Get(1043475626)]));
      command.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(head[StringTable.Get(1043474062)]));
      command.AddField(StringTable.Get(1043521896), ValueConverter.ToText(head[StringTable.Get(1043521896)]));
      command.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(head[StringTable.Get(1043521814)]));
      // slotOneAmount is the class field read after the slot computation above; the same figure is
      // later written on both the commission and the commission offset account.
      command.AddField(StringTable.Get(1043577332), slotOneAmount);
      command.EndBatch();

      // lineNo starts at 0 and is raised before use, so the first line gets 1 and a document with
      // three lines numbers them 1, 2 and 3.
      int lineNo = 0;
      string stockAccount = ValueConverter.ToText(head[StringTable.Get(1043579206)]);
      string branchCode = ValueConverter.ToText(head[StringTable.Get(1043527441)]);
      foreach (DataRow line in lines.Rows)
      {
        lineNo++;
        // Each line id joins the document number, system user name, current ticks and line number
        // with the same separator; the line number keeps ids apart within one posting even when
        // two lines read the same tick count.
        string lineId = documentNo
                      + StringTable.Get(1043514111) + AppConfig.SystemUserName
                      + StringTable.Get(1043514111) + DateTime.Now.Ticks.ToString()
                      + StringTable.Get(1043514111) + lineNo.ToString();
        string productCode = ValueConverter.ToText(line[StringTable.Get(1043522190)]);
        string productGroup = ValueConverter.ToText(line[StringTable.Get(1043522120)]);
        decimal quantity = ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]);
        string lineSalesman = ValueConverter.ToText(line[StringTable.Get(1043521749)]);
        // The unit value comes from FetchScaledValue with a factor of one; it is stored on the
        // line and passed to the stock and dated records, so all three carry the same figure.
        decimal unitValue = sales.FetchScaledValue(productCode, productGroup, decimal.One, ref command);

        command.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
        command.AddField(StringTable.Get(1043514087), lineId);
        command.AddField(StringTable.Get(1043527925), lineNo);
        command.AddField(StringTable.Get(1043514066), documentNo);
        command.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
        command.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
        command.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043579485)]));
        command.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
        command.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
        command.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
        command.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(line[StringTable.Get(1043579400)]));
        command.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(line[StringTable.Get(1043579448)]));
        command.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(line[StringTable.Get(1043579432)]));
        command.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
        command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
        command.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
        command.AddField(StringTable.Get(1043527911), DateTime.Now);
        command.AddField(StringTable.Get(1043579422), ValueConverter.ToText(line[StringTable.Get(1043579422)]));
        command.AddField(StringTable.Get(1043495082), unitValue);
        command.EndBatch();

        // Transfer entries are queued with zero as the old quantity and the line amount as the new
        // one, which is how a fresh line differs from a changed line below.
        sales.QueueTransferEntries(ValueConverter.ToText(line[StringTable.Get(1043579422)]),
                                   stockAccount,
                                   ValueConverter.ToText(line[StringTable.Get(1043522239)]),
                                   ValueConverter.ToDecimal(line[StringTable.Get(1043579485)]),
                                   decimal.Zero,
                                   ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]),
                                   ref command);
        // The quantity is negated for the flagged stock record, so a line of 5 queues -5; removing
        // a line on edit queues the positive stored quantity instead.
        sales.QueueFlaggedRecord(productCode, warehouse, productGroup, decimal.MinusOne * quantity, unitValue, lineSalesman, false, ref command);
        // The dated record takes the generated lineId, the same id stored on the line row.
        sales.QueueDatedTypeRecord(lineId, documentNo, documentDate, branchCode, lineSalesman, warehouse,
                                   ValueConverter.ToText(line[StringTable.Get(1043522190)]),
                                   ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]),
                                   ValueConverter.ToText(line[StringTable.Get(1043522120)]),
                                   unitValue, ref command);
      }

      decimal extraAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043579198)]);
      // For the document type equal to this table text the extra amount is zeroed, so its journal
      // line below carries 0 instead of the header amount.
      if (documentType == StringTable.Get(1043578895))
      {
        extraAmount = decimal.Zero;
      }

      // journal entries of the new document
      int entryLine = 1;
      // SetFields fixes the document number, date, warehouse, type and reference used by every
      // later journal call, so it must come before them; a new document gets an empty reference.
      journal.SetFields(documentNo, documentDate, warehouse, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), string.Empty);
      // The four commission levels share the document type and two header amounts and differ in
      // level key and side text; each call advances entryLine by ref, so their order sets the
      // entry numbers that follow.
      ProcessCommissionLevel(documentNo, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      ProcessCommissionLevel(documentNo, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      ProcessCommissionLevel(documentNo, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      ProcessCommissionLevel(documentNo, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      // WriteSlotResults queues the slot results for the document number, using the same header
      // figure that ComputeSlotAmounts received.
      WriteSlotResults(documentNo, ValueConverter.ToDecimal(head[StringTable.Get(1043527896)]), ref command);

      // Each WriteAmountLine takes an account, one of the two side texts and an amount, and moves
      // entryLine on; the total goes on one side, the extra, payment, paid and fee amounts on the
      // other.
      journal.WriteAmountLine(totalAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ref entryLine, ref command);
      journal.WriteAmountLine(extraAccount, StringTable.Get(1043513410), extraAmount, ref entryLine, ref command);
      decimal paymentDeduction = ValueConverter.ToDecimal(head[StringTable.Get(1043577235)]);
      // On insert the deduction is subtracted when the paid amount is zero or less: paymentAmount
      // 100 with deduction 10 and paidAmount 0 gives 90, while paidAmount 25 keeps 100.
      if (paidAmount <= decimal.Zero)
      {
        paymentAmount -= paymentDeduction;
      }
      journal.WriteAmountLine(paymentAccount, StringTable.Get(1043513410), paymentAmount, ref entryLine, ref command);
      journal.WriteAmountLine(paidAccount, StringTable.Get(1043513410), paidAmount, ref entryLine, ref command);
      journal.WriteAmountLine(feeAccount, StringTable.Get(1043513410), feeAmount, ref entryLine, ref command);
      journal.WriteAmountLine(secondFeeAccount, StringTable.Get(1043513410), secondFeeAmount, ref entryLine, ref command);
      // The commission amount is written twice with the two different side texts, once to the
      // commission account and once to its offset account, so the pair adds the same figure on
      // each side.
      journal.WriteAmountLine(commissionAccount, StringTable.Get(1043513410), slotOneAmount, ref entryLine, ref command);
      journal.WriteAmountLine(commissionOffsetAccount, StringTable.Get(1043513362), slotOneAmount, ref entryLine, ref command);

      string executeError = string.Empty;
      // Execute runs all queued batches and returns 0 on success; the builder reference is cleared
      // afterwards and not reused.
      int executeResult = command.Execute(out executeError);
      command = null;
      if (executeResult == 0)
      {
        // The audit entry is written only after a successful run; a failed run returns the execute
        // error joined to its own key and writes no audit entry.
        AuditLogger audit = new AuditLogger();
        audit.WriteStatusEntry(AuditLogger.StatusCode.Success, salesman, StringTable.Get(1043577218), string.Empty, documentNo,
                               AuditLogger.SortOrder.Ascending, AccessChecker.CurrentUserName, string.Empty, note,
                               AppConfig.SystemUserName, DateTime.Now);
        // Success returns the secondary key joined with the final document number, which on insert
        // may be the generated one rather than the posted placeholder.
        result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
      }
      else
      {
        result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
      }
    }
    else if (action == ValueConverter.EditMode)
    {
      // changed document
      if (!access.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.Edit, out accessError))
      {
        result = StringTable.Get(1043521496) + accessError;
        return result;
      }

      DataRow head = header.Rows[0];
      string documentNo = ValueConverter.ToText(head[StringTable.Get(1043516248)]);
      // originalNo is the number the document is stored under and documentNo the number it carries
      // afterwards; the two differ when the document is renumbered.
      string originalNo = ValueConverter.ToText(head[StringTable.Get(1043526991)]);
      // forceRewrite makes unchanged lines rewrite their dated record even when the document
      // number stays the same.
      bool forceRewrite = ValueConverter.ToBoolean(head[StringTable.Get(1043495015)]);
      decimal paidAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043474062)]);
      string customerCode = ValueConverter.ToText(head[StringTable.Get(1043521571)]);
      pendingMessage = ValueConverter.ToText(head[StringTable.Get(1043578825)]);
      decimal feeAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043577750)]);
      decimal secondFeeAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043577735)]);
      decimal thirdFeeAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043577808)]);
      if (paidAmount > decimal.Zero && balances.CompareBalance(customerCode, paidAmount) >= 0)
      {
        result = StringTable.Get(1043578873);
        return result;
      }
      // A stored balance for the original number larger than the new paid amount stops the change:
      // a balance of 50 with paidAmount 40 is refused, while paidAmount 50 passes.
      if (balances.GetBalance(originalNo) > paidAmount)
      {
        result = StringTable.Get(1043577278);
        return result;
      }

      DateTime documentDate = ValueConverter.ToDateTime(head[StringTable.Get(1043514035)]);
      DateTime dueDate = ValueConverter.ToDateTime(head[StringTable.Get(1043578741)]);
      string warehouse = ValueConverter.ToText(head[StringTable.Get(1043529480)]);
      string reference = ValueConverter.ToText(head[StringTable.Get(1043514025)]);
      string extraAccount = accounts.GetAccountCode(StringTable.Get(1043578724));
      string linkedAccount = accounts.GetAccountCode(StringTable.Get(1043578649));
      string secondLinkedAccount = accounts.GetAccountCode(StringTable.Get(1043579329));
      string fifthLinkedAccount = accounts.GetAccountCode(StringTable.Get(1043587408));
      string totalAccount = accounts.GetAccountCode(StringTable.Get(1043578636));
      string paidAccount = accounts.GetAccountCode(StringTable.Get(1043578663));
      string commissionAccount = accounts.GetAccountCode(StringTable.Get(1043577049));
      string commissionOffsetAccount = accounts.GetAccountCode(StringTable.Get(1043577075));
      string paymentAccount = ValueConverter.ToText(head[StringTable.Get(1043579271)]);
      string feeAccount = accounts.GetAccountCode(StringTable.Get(1043577065));
      string secondFeeAccount = accounts.GetAccountCode(StringTable.Get(1043576988));
      // Unlike the add branch, the third fee and fourth accounts are read from the header row, so
      // they may be blank; blank values are stored as null below.
      string thirdFeeAccount = ValueConverter.ToText(head[StringTable.Get(1043576879)]);
      string fourthAccount = ValueConverter.ToText(head[StringTable.Get(1043577310)]);
      decimal paymentAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043579319)]);
      string documentType = ValueConverter.ToText(head[StringTable.Get(1043521896)]);

      query.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode,
                             ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate,
                             ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis,
                             ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);
      ComputeSlotAmounts(lines,
                         ValueConverter.ToDecimal(head[StringTable.Get(1043521967)]),
                         ValueConverter.ToDecimal(head[StringTable.Get(1043527896)]),
                         ValueConverter.ToDecimal(head[StringTable.Get(1043579198)]));

      string salesman = ValueConverter.ToText(head[StringTable.Get(1043521749)]);
      string note = ValueConverter.ToText(head[StringTable.Get(1043527082)]);

      CommandBuilder command = new CommandBuilder();
      command.BeginTransaction();
      command.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043502037));
      command.AddField(StringTable.Get(1043514066), documentNo);
      command.AddField(StringTable.Get(1043529535), warehouse);
      command.AddField(StringTable.Get(1043495066), ValueConverter.ToText(head[StringTable.Get(1043495049)]));
      command.AddField(StringTable.Get(1043529518), documentDate);
      command.AddField(StringTable.Get(1043521749), salesman);
      // The update also writes the due date, which the insert does not set.
      command.AddField(StringTable.Get(1043579223), dueDate);
      command.AddField(StringTable.Get(1043521587), ValueConverter.ToText(head[StringTable.Get(1043521571)]));
      if (!ValueConverter.ToText(head[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
      {
        command.AddField(StringTable.Get(1043576901), ValueConverter.ToText(head[StringTable.Get(1043578825)]));
      }
      else
      {
        command.AddField(StringTable.Get(1043576901), null);
      }
      command.AddField(StringTable.Get(1043579206), ValueConverter.ToText(head[StringTable.Get(1043579206)]));
      command.AddField(StringTable.Get(1043513930), ValueConverter.ToText(head[StringTable.Get(1043513930)]));
      command.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(head[StringTable.Get(1043513885)]));
      command.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(head[StringTable.Get(1043521987)]));
      command.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(head[StringTable.Get(1043576949)]));
      command.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(head[StringTable.Get(1043527896)]));
      command.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]));
      command.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(head[StringTable.Get(1043579198)]));
      command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]));
      command.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(head[StringTable.Get(1043521967)]));
      command.AddField(StringTable.Get(1043521886), ValueConverter.ToText(head[StringTable.Get(1043527881)]));
      command.AddField(StringTable.Get(1043526518), DateTime.Now);
      command.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(head[StringTable.Get(1043521866)]));
      command.AddField(StringTable.Get(1043577750), ValueConverter.ToDecimal(head[StringTable.Get(1043577750)]));
      command.AddField(StringTable.Get(1043577735), ValueConverter.ToDecimal(head[StringTable.Get(1043577735)]));
      command.AddField(StringTable.Get(1043577779), ValueConverter.ToText(head[StringTable.Get(1043577779)]));
      command.AddField(StringTable.Get(1043577763), ValueConverter.ToText(head[StringTable.Get(1043577763)]));
      // In the update these two text columns are written as read, even when blank, whereas the
      // insert stores null for blank values.
      command.AddField(StringTable.Get(1043577680), ValueConverter.ToText(head[StringTable.Get(1043577680)]));
      command.AddField(StringTable.Get(1043577670), ValueConverter.ToText(head[StringTable.Get(1043577670)]));
      command.AddField(StringTable.Get(1043579587), extraAccount);
      command.AddField(StringTable.Get(1043579632), linkedAccount);
      command.AddField(StringTable.Get(1043579620), secondLinkedAccount);
      command.AddField(StringTable.Get(1043579544), fifthLinkedAccount);
      command.AddField(StringTable.Get(1043579534), totalAccount);
      command.AddField(StringTable.Get(1043579582), paymentAccount);
      command.AddField(StringTable.Get(1043579566), paidAccount);
      command.AddField(StringTable.Get(1043576936), commissionAccount);
      command.AddField(StringTable.Get(1043576856), commissionOffsetAccount);
      command.AddField(StringTable.Get(1043576844), feeAccount);
      command.AddField(StringTable.Get(1043576892), secondFeeAccount);
      if (!thirdFeeAccount.Trim().Equals(string.Empty))
      {
        command.AddField(StringTable.Get(1043576879), thirdFeeAccount);
      }
      else
      {
        command.AddField(StringTable.Get(1043576879), null);
      }
      if (!fourthAccount.Trim().Equals(string.Empty))
      {
        command.AddField(StringTable.Get(1043577310), fourthAccount);
      }
      else
      {
        command.AddField(StringTable.Get(1043577310), null);
      }
      command.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(head[StringTable.Get(1043475626)]));
      command.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(head[StringTable.Get(1043474062)]));
      command.AddField(StringTable.Get(1043575696),
                       receiptFormatter.CalculateCommission(postedAt,
                                                            ValueConverter.ToText(head[StringTable.Get(1043521571)]),
                                                            ValueConverter.ToDecimal(head[StringTable.Get(1043521967)]),
                                                            rates));
      command.AddField(StringTable.Get(1043521896), ValueConverter.ToText(head[StringTable.Get(1043521896)]));
      command.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(head[StringTable.Get(1043521814)]));
      command.AddField(StringTable.Get(1043577332), slotOneAmount);
      // The update is matched on originalNo while the number column is set to documentNo, which is
      // what lets a renumbered document keep its row.
      command.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), originalNo, string.Empty);
      command.EndBatch();

      string stockAccount = ValueConverter.ToText(head[StringTable.Get(1043579206)]);
      string branchCode = ValueConverter.ToText(head[StringTable.Get(1043527441)]);

      // lines stored so far for the document
      XData existingQuery = new XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043571906) };
      // Stored lines are read by the original number before any posted line is compared; they
      // serve both to find removed lines and as the previous values of changed lines.
      existingQuery.AddParameter(StringTable.Get(1043515707), originalNo);
      DataTable existingLines = null;
      // A positive return from the query ends the call with the default key and the error text,
      // before command.Execute is reached.
      if (existingQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref existingLines, out errorText, true) > 0)
      {
        return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
      }

      // lines that are no longer posted are reversed and deleted
      if (existingLines != null)
      {
        foreach (DataRow existingLine in existingLines.Rows)
        {
          string existingId = ValueConverter.ToText(existingLine[StringTable.Get(1043514087)]);
          string existingSalesman = ValueConverter.ToText(existingLine[StringTable.Get(1043521749)]);
          decimal existingUnitValue = ValueConverter.ToDecimal(existingLine[StringTable.Get(1043495082)]);
          // A stored line counts as removed when its id is not found in the id column of the
          // posted lines.
          if (ValueConverter.IndexOfRow(lines, StringTable.Get(1043514087), existingId) == -1)
          {
            DataRow removedLine = ValueConverter.FindRow(existingLines, StringTable.Get(1043514087), existingId);
            decimal removedQuantity = ValueConverter.ToDecimal(removedLine[StringTable.Get(1043521770)]);
            // Reversal swaps the quantities used on insert: the stored quantity goes in as the old
            // value and zero as the new one.
            sales.QueueTransferEntries(ValueConverter.ToText(removedLine[StringTable.Get(1043579422)]),
                                       stockAccount,
                                       ValueConverter.ToText(existingLine[StringTable.Get(1043522190)]),
                                       ValueConverter.ToDecimal(removedLine[StringTable.Get(1043579485)]),
                                       removedQuantity,
                                       decimal.Zero,
                                       ref command);
            // The flagged record is queued with the positive stored quantity and stored unit
            // value, the opposite sign of the record queued when the line was added.
            sales.QueueFlaggedRecord(ValueConverter.ToText(existingLine[StringTable.Get(1043522190)]),
                                     warehouse,
                                     ValueConverter.ToText(existingLine[StringTable.Get(1043522120)]),
                                     ValueConverter.ToDecimal(existingLine[StringTable.Get(1043521770)]),
                                     existingUnitValue,
                                     existingSalesman,
                                     false,
                                     ref command);
            // The zeroed status record and the delete are queued after the stock entries on the
            // same builder, so the same Execute runs the line removal and its stock records.
            sales.QueueZeroedStatusRecord(existingId,
                                          ValueConverter.ToText(existingLine[StringTable.Get(1043514066)]),
                                          ValueConverter.ToText(existingLine[StringTable.Get(1043522190)]),
                                          ref command);
            command.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043496764));
            command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), existingId, string.Empty);
            command.EndBatch();
          }
        }
      }

      int lineNo = 1;
      foreach (DataRow line in lines.Rows)
      {
        // The id of a posted line is read from its own column and used both as the key into the
        // stored lines and as the update condition.
        string lineId = ValueConverter.ToText(line[StringTable.Get(1043527328)]);
        if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260)))
        {
          // changed line
          DataRow previous = ValueConverter.FindRow(existingLines, StringTable.Get(1043514087), lineId);
          string oldProduct = ValueConverter.ToText(previous[StringTable.Get(1043522190)]);
          string oldGroup = ValueConverter.ToText(previous[StringTable.Get(1043522120)]);
          string newGroup = ValueConverter.ToText(line[StringTable.Get(1043522120)]);
          decimal oldQuantity = ValueConverter.ToDecimal(previous[StringTable.Get(1043521770)]);
          decimal newQuantity = ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]);
          string lineSalesman = ValueConverter.ToText(line[StringTable.Get(1043521749)]);
          // Old and new unit values are compared below; the new one comes from the posted line
          // rather than from FetchScaledValue.
          decimal oldUnitValue = ValueConverter.ToDecimal(previous[StringTable.Get(1043495082)]);
          decimal newUnitValue = ValueConverter.ToDecimal(line[StringTable.Get(1043495082)]);

          command.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
          command.AddField(StringTable.Get(1043514087), lineId);
          command.AddField(StringTable.Get(1043514066), documentNo);
          command.AddField(StringTable.Get(1043527925), lineNo);
          command.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
          command.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
          command.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043582376)]));
          command.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
          command.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
          command.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
          command.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(line[StringTable.Get(1043579400)]));
          command.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(line[StringTable.Get(1043579448)]));
          command.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(line[StringTable.Get(1043579432)]));
          command.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
          command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
          command.AddField(StringTable.Get(1043526518), DateTime.Now);
          command.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
          command.AddField(StringTable.Get(1043495082), newUnitValue);
          command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
          command.EndBatch();

          // Transfer entries are queued with the old product and the new quantity given twice,
          // with the old quantity between them.
          sales.QueueTransferEntries(ValueConverter.ToText(previous[StringTable.Get(1043579422)]), stockAccount, oldProduct, newQuantity, oldQuantity, newQuantity, ref command);
          // The detail and dated records are queued only when quantity, group or unit value
          // changed: old quantity 3 and new 5 queue a record carrying 3 under the old values and
          // -5 under the new ones.
          if (oldQuantity != newQuantity || oldGroup != newGroup || oldUnitValue != newUnitValue)
          {
            sales.QueueFlaggedDetailRecord(oldProduct, warehouse, oldGroup, oldQuantity, oldUnitValue, warehouse, newGroup, decimal.MinusOne * newQuantity, newUnitValue, lineSalesman, false, ref command);
            sales.QueueDatedTypeRecord(ValueConverter.ToText(line[StringTable.Get(1043514087)]), documentNo, documentDate, branchCode, lineSalesman, warehouse,
                                       ValueConverter.ToText(line[StringTable.Get(1043522190)]),
                                       ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]),
                                       ValueConverter.ToText(line[StringTable.Get(1043522120)]),
                                       newUnitValue, ref command);
          }
        }
        else if (ValueConverter.ToText(line[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240)))
        {
          // added line
          string newLineId = documentNo
                           + StringTable.Get(1043514111) + AppConfig.SystemUserName
                           + StringTable.Get(1043514111) + DateTime.Now.Ticks.ToString()
                           + StringTable.Get(1043514111) + lineNo.ToString();
          // The added line's id is built like an insert id, with lineNo being its position among
          // all posted lines.
          string productCode = ValueConverter.ToText(line[StringTable.Get(1043522190)]);
          string productGroup = ValueConverter.ToText(line[StringTable.Get(1043522120)]);
          decimal quantity = ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]);
          string lineSalesman = ValueConverter.ToText(line[StringTable.Get(1043521749)]);
          // As on insert, the unit value is fetched from FetchScaledValue with a factor of one,
          // not read from the posted line.
          decimal unitValue = sales.FetchScaledValue(productCode, productGroup, decimal.One, ref command);

          command.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
          command.AddField(StringTable.Get(1043514087), newLineId);
          command.AddField(StringTable.Get(1043514066), documentNo);
          command.AddField(StringTable.Get(1043527925), lineNo);
          command.AddField(StringTable.Get(1043522190), ValueConverter.ToText(line[StringTable.Get(1043522239)]));
          command.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]));
          command.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(line[StringTable.Get(1043582376)]));
          command.AddField(StringTable.Get(1043522120), ValueConverter.ToText(line[StringTable.Get(1043522171)]));
          command.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(line[StringTable.Get(1043522066)]));
          command.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(line[StringTable.Get(1043522063)]));
          command.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(line[StringTable.Get(1043579400)]));
          command.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(line[StringTable.Get(1043579448)]));
          command.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(line[StringTable.Get(1043579432)]));
          command.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(line[StringTable.Get(1043522104)]));
          command.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(line[StringTable.Get(1043521932)]));
          command.AddField(StringTable.Get(1043522084), ValueConverter.ToText(line[StringTable.Get(1043522084)]));
          command.AddField(StringTable.Get(1043495082), unitValue);
          command.AddField(StringTable.Get(1043526518), DateTime.Now);
          command.EndBatch();

          // An added line queues its transfer entries and moves stock out by its negated quantity,
          // as on insert.
          sales.QueueTransferEntries(ValueConverter.ToText(line[StringTable.Get(1043579422)]), stockAccount, ValueConverter.ToText(line[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(line[StringTable.Get(1043582376)]), decimal.Zero, ValueConverter.ToDecimal(line[StringTable.Get(1043513866)]), ref command);
          sales.QueueFlaggedRecord(productCode, warehouse, productGroup, decimal.MinusOne * quantity, unitValue, lineSalesman, false, ref command);
          sales.QueueDatedTypeRecord(newLineId, documentNo, documentDate, branchCode, lineSalesman, warehouse,
                                     ValueConverter.ToText(line[StringTable.Get(1043522190)]),
                                     ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]),
                                     ValueConverter.ToText(line[StringTable.Get(1043522120)]),
                                     unitValue, ref command);
        }
        else
        {
          // unchanged line gets its new position and the document number
          command.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
          command.AddField(StringTable.Get(1043527925), lineNo);
          command.AddField(StringTable.Get(1043514066), documentNo);
          command.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), lineId, string.Empty);
          command.EndBatch();
          // The dated record of an unchanged line is rewritten only when the document number
          // changed or forceRewrite is set; otherwise only its position and number are updated.
          if (documentNo != originalNo || forceRewrite)
          {
            sales.QueueDatedTypeRecord(ValueConverter.ToText(line[StringTable.Get(1043514087)]), documentNo, documentDate, branchCode,
                                       ValueConverter.ToText(line[StringTable.Get(1043521749)]), warehouse,
                                       ValueConverter.ToText(line[StringTable.Get(1043522190)]),
                                       ValueConverter.ToDecimal(line[StringTable.Get(1043521770)]),
                                       ValueConverter.ToText(line[StringTable.Get(1043522120)]),
                                       ValueConverter.ToDecimal(line[StringTable.Get(1043495082)]),
                                       ref command);
          }
        }
        // lineNo rises for every posted line of any kind, so positions follow the order of the
        // posted table, starting at 1.
        lineNo++;
      }

      // The same document type zeroes the extra amount here as on insert.
      decimal extraAmount = ValueConverter.ToDecimal(head[StringTable.Get(1043579198)]);
      if (documentType == StringTable.Get(1043578895))
      {
        extraAmount = decimal.Zero;
      }
      // The balance stored for the original number is queued for clearing before any new journal
      // entry is written.
      balances.QueueBalanceClear(originalNo, ref command);

      // journal entries of the changed document
      int entryLine = 1;
      // On edit the header reference is passed to SetFields instead of an empty string.
      journal.SetFields(documentNo, documentDate, warehouse, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), reference);
      // The original number's postings are deleted before the new entry lines, inside the same
      // command, so the old entries and the new ones commit or fail together.
      journal.WriteTwoFieldRecord(originalNo, warehouse, ref command);
      ProcessCommissionLevel(documentNo, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      ProcessCommissionLevel(documentNo, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      ProcessCommissionLevel(documentNo, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      ProcessCommissionLevel(documentNo, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(head[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(head[StringTable.Get(1043579160)]), ref entryLine, ref journal, ref command);
      WriteSlotResults(documentNo, ValueConverter.ToDecimal(head[StringTable.Get(1043527896)]), ref command);

      journal.WriteAmountLine(totalAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(head[StringTable.Get(1043521932)]), ref entryLine, ref command);
      journal.WriteAmountLine(extraAccount, StringTable.Get(1043513410), extraAmount, ref entryLine, ref command);
      decimal paymentDeduction = ValueConverter.ToDecimal(head[StringTable.Get(1043577235)]);
      // On edit the deduction applies only when paidAmount is exactly zero; a negative paid amount
      // keeps the full payment amount, unlike on insert.
      if (paidAmount == decimal.Zero)
      {
        paymentAmount -= paymentDeduction;
      }
      journal.WriteAmountLine(paymentAccount, StringTable.Get(1043513410), paymentAmount, ref entryLine, ref command);
      journal.WriteAmountLine(paidAccount, StringTable.Get(1043513410), paidAmount, ref entryLine, ref command);
      journal.WriteAmountLine(feeAccount, StringTable.Get(1043513410), feeAmount, ref entryLine, ref command);
      journal.WriteAmountLine(secondFeeAccount, StringTable.Get(1043513410), secondFeeAmount, ref entryLine, ref command);
      // The third fee and fourth account lines come from header accounts and amounts; the fourth
      // amount is written with the same side text as the total.
      journal.WriteAmountLine(thirdFeeAccount, StringTable.Get(1043513410), thirdFeeAmount, ref entryLine, ref command);
      journal.WriteAmountLine(fourthAccount, StringTable.Get(1043513362), ValueConverter.ToDecimal(head[StringTable.Get(1043577792)]), ref entryLine, ref command);
      journal.WriteAmountLine(commissionAccount, StringTable.Get(1043513410), slotOneAmount, ref entryLine, ref command);
      journal.WriteAmountLine(commissionOffsetAccount, StringTable.Get(1043513362), slotOneAmount, ref entryLine, ref command);

      string executeError = string.Empty;
      // As on insert, a zero result counts as success and any other result returns the tertiary
      // key with executeError.
      int executeResult = command.Execute(out executeError);
      command = null;
      if (executeResult == 0)
      {
        AuditLogger audit = new AuditLogger();
        // The edit audit entry uses its own action text and the descending sort order, where the
        // insert uses ascending.
        audit.WriteStatusEntry(AuditLogger.StatusCode.Success, salesman, StringTable.Get(1043577848), string.Empty, documentNo,
                               AuditLogger.SortOrder.Descending, AccessChecker.CurrentUserName, string.Empty, note,
                               AppConfig.SystemUserName, DateTime.Now);
        result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, documentNo);
      }
      else
      {
        result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
      }
    }

    // Reached at the end of either branch or when no mode matched; every earlier failure has
    // already returned its own text.
    return result;
  }
}
