/*
 * Posts a document that arrives as encrypted JSON, either as a new record or as an edit of an
 * existing one, along with its detail rows, ledger entries and journal lines. The payload is
 * decrypted, turned into a DataSet, and a document-type value picks the insert or the edit branch.
 * Each branch runs its checks first and returns a message on the first failure. It then builds
 * every statement on one CommandBuilder transaction and runs them with a single Execute call,
 * followed by an audit entry on success. Instance fields such as runningTotal, receiptFormatter,
 * pendingMessage, the slot rate, basis and mode fields and slotOneAmount carry state between this
 * method and the helpers it calls, so the order of those calls matters.
 */
using obvimex;
using System;
using System.Collections;
using System.Data;
using Pelvonor.Database;
using obvimex.Utils;

sealed partial class CommissionReportService
{
	/// <summary>
	/// Returns a status string: an error text from whichever check failed first, or a key joined
	/// with the customer code on success, or a key joined with the execution error on failure.
	/// Nothing reaches Execute unless every earlier check passed.
	/// </summary>
	public String PostJournalFromJson(String pJSon)
	{
		// runningTotal is an instance field, so it is reset here to stop a previous call on the
		// same service instance from leaking its total into this one.
		runningTotal = 0;

		String sErr;
		String sRet = string.Empty;
		string sErrMsg = string.Empty;

		DataRow oRow = default(DataRow);

		JournalEntryWriter oCOA = default(JournalEntryWriter);
		AccountLookup oWH = default(AccountLookup);
		SalesRepository oLedgCOA = default(SalesRepository);

		string sDocNo = string.Empty;
		string sCustCode = string.Empty;
		string sOrigNo;
		DateTime dtPosting = default(DateTime);
		DateTime dValueDate;
		DateTime dQTDate;
		string sRemarks;
		decimal dNetAmt;
		string sField;
		decimal dValue = 0m;
		string sSBU;
		string sQTNo;
		string sArCode;
		decimal dEPayment;
		decimal dDeposit;
		decimal dBalance;
		decimal dAdjust;
		string sRefNo;
		string sLineRef;
		string sStoreCode;
		string sDepositAcc;
		string sBalanceAcc;
		string sTaxAcc;
		string sDebitAcc;
		string sCreditAcc;
		string sEPayAcc;
		string sDiscAcc;
		string sNetAcc;
		string sCommAcc;
		string sCommContraAcc;
		string sExtraAcc1;
		string sExtraAcc2;
		string sExtraAcc3;
		string sExtraAcc4;
		bool isCallong = false;
		CommandBuilder oPOS;
		CommandBuilder oTX;

		// The same series key goes to both script calls below and to SequenceNumbering, so script
		// setup and number generation work on one series.
		string serie = StringTable.Get(1043498218);

		ProcedureInvoker oProc = new ProcedureInvoker(DatabaseContext.Connection);
		// Both script steps must succeed before the payload is even decrypted. A false result
		// returns the shared error prefix joined with the message the call reported.
		if (false == oProc.TryExecuteScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), serie, out sErrMsg))
		{
			sRet = StringTable.Get(1043521496) + sErrMsg;
			return sRet;
		}
		// The second step runs only after the first succeeded and takes the same table, column,
		// reference and series arguments.
		if (false == oProc.TryRunScript(StringTable.Get(1043502037), StringTable.Get(1043516248), StringTable.Get(1043527441), serie, out sErrMsg))
		{
			sRet = StringTable.Get(1043521496) + sErrMsg;
			return sRet;
		}

		BalanceAccumulator oMath;
		// SequenceNumbering is created for both branches, but only the insert branch uses it, when
		// the incoming customer code equals a placeholder text.
		SequenceNumbering oLedger = new SequenceNumbering(serie);

		oCOA = new JournalEntryWriter();

		oLedgCOA = new SalesRepository();

		oMath = new BalanceAccumulator();

		RemoteInvoker oJD = new RemoteInvoker(AppConfig.ServiceUrl);

		// The payload is decrypted first and then parsed into a dataset, so the JSON text the
		// caller sends is never read in plain form.
		ZALVATECJsonDataset oIMKJ = new ZALVATECJsonDataset(oJD.DecryptText(pJSon, true));
		DataSet ds = oIMKJ.ToDataset();

		DataTable docheck1 = ds.Tables[StringTable.Get(1043516561)];

		// iDocType starts at -1 and the loop overwrites it for every row, so with several rows
		// only the last row's value counts. With no rows it stays -1; unless a mode constant
		// equals -1, neither branch runs and the method returns the empty sRet.
		int iDocType = -1;
		foreach (DataRow doc in docheck1.Rows)
		{
			iDocType = ValueConverter.ToInt(doc[StringTable.Get(1043527120)]);
		}

		DataTable dt_ARInvoice = ds.Tables[StringTable.Get(1043502037)];
		DataTable dt_ARInvoice_Details = ds.Tables[StringTable.Get(1043496764)];

		// The header table must hold at least one row because both branches read Rows[0] from it.
		// An empty header returns its own message before the detail table is checked.
		if (dt_ARInvoice.Rows.Count == 0)
		{
			sRet = StringTable.Get(1043526532);
			return sRet;
		}
		// An empty detail table is refused separately, so every posted document has at least one
		// line.
		if (dt_ARInvoice_Details.Rows.Count == 0)
		{
			sRet = StringTable.Get(1043527105);
			return sRet;
		}

		// ValidateRows is run on the detail table for two different column keys in turn. The first
		// non-empty message is returned as is, and the second check runs only when the first
		// passed.
		sErr = ValidateRows(dt_ARInvoice_Details, StringTable.Get(1043495124));
		if (sErr != string.Empty)
		{
			sRet = sErr;
			return sRet;
		}

		sErr = ValidateRows(dt_ARInvoice_Details, StringTable.Get(1043495111));
		if (sErr != string.Empty)
		{
			sRet = sErr;
			return sRet;
		}

		// dtPosting is taken once and passed to CalculateCommission in either branch. Other
		// timestamps below read DateTime.Now again at the moment they are added.
		dtPosting = System.DateTime.Now;
		// receiptFormatter is an instance field replaced on every call, so the commission
		// calculation never reuses a calculator from an earlier document.
		receiptFormatter = new CommissionCalculator();

		// Builds one rate entry per detail row, in row order, from each row's product code,
		// product group and rate amount. Both branches hand this list to CalculateCommission.
		ArrayList alWHRES = new ArrayList();
		foreach (DataRow oDetail in dt_ARInvoice_Details.Rows)
		{
			CommissionCalculator.RateEntry oRate = default(CommissionCalculator.RateEntry);
			oRate.ProductCode = ValueConverter.ToText(oDetail[StringTable.Get(1043522190)]);
			oRate.ProductGroup = ValueConverter.ToText(oDetail[StringTable.Get(1043522171)]);
			oRate.RateAmount = ValueConverter.ToDecimal(oDetail[StringTable.Get(1043513866)]);
			alWHRES.Add(oRate);
		}

		oWH = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);

		JsonQueryService priceFactor = new JsonQueryService(DatabaseContext.Connection);

		AccessChecker iSU = new AccessChecker();

		// Insert branch. It needs Create access on the posting area; a refusal returns the shared
		// prefix plus the reason from HasAccess.
		if (iDocType == ValueConverter.AddMode)
		{
			// Insert
			if (iSU.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.Create, out sErr) == false)
			{
				sRet = StringTable.Get(1043521496) + sErr;
				return sRet;
			}

			// Only the first header row is posted; any further header rows are ignored.
			oRow = dt_ARInvoice.Rows[0];

			sCustCode = ValueConverter.ToText(oRow[StringTable.Get(1043516248)]);
			dNetAmt = ValueConverter.ToDecimal(oRow[StringTable.Get(1043474062)]);

			String sErrTrx = ValueConverter.ToText(oRow[StringTable.Get(1043521571)]);
			pendingMessage = ValueConverter.ToText(oRow[StringTable.Get(1043578825)]);

			// The check runs only for a positive net amount, so a net of 0 or below always skips
			// it. sErrTrx is read from the same header column as sArCode further down.
			if ((dNetAmt > 0) && ((oMath.CompareBalance(sErrTrx, dNetAmt) >= 0)))
			{
				sRet = StringTable.Get(1043578873);
				return sRet;
			}

			// A customer code equal to the placeholder text is replaced by a freshly built number
			// before the duplicate check, so the check tests the number that will actually be
			// inserted.
			if (sCustCode.Trim().Equals(StringTable.Get(1043527165)))
			{
				sCustCode = oLedger.BuildNumber();
			}

			XData oXData2 = new XData(DatabaseContext.Connection);

			// A result of 1 means the code already exists in the header table. The insert is then
			// refused with a message that names the code.
			if (oXData2.FoundOnTable(StringTable.Get(1043502037), StringTable.Get(1043516248), sCustCode) == 1)
			{
				sErr = StringTable.Get(1043529490) + sCustCode + StringTable.Get(1043527066);
				sRet = sErr;
				return sRet;
			}

			dValueDate = ValueConverter.ToDateTime(oRow[StringTable.Get(1043514035)]);
			dQTDate = ValueConverter.ToDateTime(oRow[StringTable.Get(1043578741)]);
			sDocNo = ValueConverter.ToText(oRow[StringTable.Get(1043529480)]);
			sRemarks = ValueConverter.ToText(oRow[StringTable.Get(1043514025)]);

			// Most posting accounts are looked up by key through AccountLookup. The deposit and
			// balance accounts are taken from the header row itself.
			sTaxAcc = oWH.GetAccount(StringTable.Get(1043578724));
			sDebitAcc = oWH.GetAccount(StringTable.Get(1043578649));
			sCreditAcc = oWH.GetAccount(StringTable.Get(1043579329));
			sEPayAcc = oWH.GetAccount(StringTable.Get(1043587408));
			sDiscAcc = oWH.GetAccount(StringTable.Get(1043578636));
			sNetAcc = oWH.GetAccount(StringTable.Get(1043578663));
			sCommAcc = oWH.GetAccount(StringTable.Get(1043577049));
			sCommContraAcc = oWH.GetAccount(StringTable.Get(1043577075));
			sDepositAcc = ValueConverter.ToText(oRow[StringTable.Get(1043521908)]);
			sBalanceAcc = ValueConverter.ToText(oRow[StringTable.Get(1043579271)]);
			sExtraAcc1 = oWH.GetAccount(StringTable.Get(1043577065));
			sExtraAcc2 = oWH.GetAccount(StringTable.Get(1043576988));
			sExtraAcc3 = oWH.GetAccount(StringTable.Get(1043577010));
			sExtraAcc4 = oWH.GetAccount(StringTable.Get(1043576996));

			dDeposit = ValueConverter.ToDecimal(oRow[StringTable.Get(1043521717)]);
			dBalance = ValueConverter.ToDecimal(oRow[StringTable.Get(1043579319)]);
			sArCode = ValueConverter.ToText(oRow[StringTable.Get(1043521571)]);
			dEPayment = ValueConverter.ToDecimal(oRow[StringTable.Get(1043579296)]);
			sRefNo = ValueConverter.ToText(oRow[StringTable.Get(1043527441)]);
			sField = ValueConverter.ToText(oRow[StringTable.Get(1043521896)]);

			// A nonzero e-payment must be covered in full by the AR code's balance for this
			// document number. A zero e-payment skips the balance call.
			if (dEPayment != 0 && !oLedgCOA.HasSufficientBalance(sArCode, dEPayment, sDocNo))
			{
				sRet = StringTable.Get(1043473811) + sArCode + StringTable.Get(1043473800);
				return sRet;
			}

			// AccumulateTotals fills the slot rate, basis and mode fields by ref from the pending
			// message and the other field values. It runs before ComputeSlotAmounts and before the
			// header is built, because slotOneAmount is written into both the header and the
			// journal.
			priceFactor.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode, ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate, ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis, ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);

			// ComputeSlotAmounts receives the detail table and three header amounts. It must come
			// after AccumulateTotals and before slotOneAmount is read.
			ComputeSlotAmounts(dt_ARInvoice_Details, ValueConverter.ToDecimal(oRow[StringTable.Get(1043521967)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043527896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579198)]));

			sSBU = ValueConverter.ToText(oRow[StringTable.Get(1043521749)]);
			sQTNo = ValueConverter.ToText(oRow[StringTable.Get(1043527082)]);

			// Inserting into DocHeader
			//
			oPOS = new CommandBuilder();

			// Every batch below is built on oPOS inside this transaction and run together by the
			// single Execute call at the end of the branch.
			oPOS.BeginTransaction();

			oPOS.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043502037));
			oPOS.AddField(StringTable.Get(1043514066), sCustCode);
			oPOS.AddField(StringTable.Get(1043529535), sDocNo);
			oPOS.AddField(StringTable.Get(1043495066), ValueConverter.ToText(oRow[StringTable.Get(1043495049)]));
			oPOS.AddField(StringTable.Get(1043529518), dValueDate);
			oPOS.AddField(StringTable.Get(1043521749), sSBU);
			oPOS.AddField(StringTable.Get(1043579223), dQTDate);
			oPOS.AddField(StringTable.Get(1043521587), ValueConverter.ToText(oRow[StringTable.Get(1043521571)]));

			// The optional field is added only when the header value is non-blank; otherwise the
			// column is left out of the insert. The edit branch writes an explicit null in the
			// same case.
			if (!ValueConverter.ToText(oRow[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
			{
				oPOS.AddField(StringTable.Get(1043576901), ValueConverter.ToText(oRow[StringTable.Get(1043578825)]));
			}

			oPOS.AddField(StringTable.Get(1043579206), ValueConverter.ToText(oRow[StringTable.Get(1043579206)]));
			oPOS.AddField(StringTable.Get(1043513930), ValueConverter.ToText(oRow[StringTable.Get(1043513930)]));
			oPOS.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(oRow[StringTable.Get(1043513885)]));
			oPOS.AddField(StringTable.Get(1043521743), ValueConverter.ToText(oRow[StringTable.Get(1043514025)]));
			oPOS.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521987)]));
			oPOS.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(oRow[StringTable.Get(1043576949)]));
			oPOS.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(oRow[StringTable.Get(1043527896)]));
			oPOS.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]));
			oPOS.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579198)]));
			oPOS.AddField(StringTable.Get(1043521717), dDeposit);
			oPOS.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]));
			oPOS.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521967)]));
			oPOS.AddField(StringTable.Get(1043521790), ValueConverter.ToText(oRow[StringTable.Get(1043527881)]));
			oPOS.AddField(StringTable.Get(1043526518), System.DateTime.Now);
			oPOS.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521866)]));
			oPOS.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579845)]));
			oPOS.AddField(StringTable.Get(1043527082), sQTNo);
			// The commission column comes from CalculateCommission, using the posting time, the AR
			// code, one header amount and the rate list built from the detail rows.
			oPOS.AddField(StringTable.Get(1043575696), receiptFormatter.CalculateCommission(dtPosting, ValueConverter.ToText(oRow[StringTable.Get(1043521571)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521967)]), alWHRES));
			oPOS.AddField(StringTable.Get(1043579587), sTaxAcc);
			oPOS.AddField(StringTable.Get(1043579632), sDebitAcc);
			oPOS.AddField(StringTable.Get(1043579620), sCreditAcc);
			oPOS.AddField(StringTable.Get(1043579544), sEPayAcc);
			oPOS.AddField(StringTable.Get(1043579534), sDiscAcc);
			oPOS.AddField(StringTable.Get(1043579582), sBalanceAcc);
			oPOS.AddField(StringTable.Get(1043579566), sNetAcc);
			oPOS.AddField(StringTable.Get(1043576936), sCommAcc);
			oPOS.AddField(StringTable.Get(1043576856), sCommContraAcc);
			oPOS.AddField(StringTable.Get(1043576844), sExtraAcc1);
			oPOS.AddField(StringTable.Get(1043576892), sExtraAcc2);
			oPOS.AddField(StringTable.Get(1043576879), sExtraAcc3);
			oPOS.AddField(StringTable.Get(1043577310), sExtraAcc4);
			oPOS.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579296)]));
			oPOS.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(oRow[StringTable.Get(1043475626)]));
			oPOS.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(oRow[StringTable.Get(1043474062)]));
			oPOS.AddField(StringTable.Get(1043521908), sDepositAcc);
			oPOS.AddField(StringTable.Get(1043521896), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]));
			oPOS.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(oRow[StringTable.Get(1043521814)]));
			oPOS.AddField(StringTable.Get(1043577332), slotOneAmount);

			oPOS.EndBatch();

			// z numbers the detail lines from 1. It becomes both the stored line number and the
			// last part of each generated detail key.
			int z = 0;
			sStoreCode = ValueConverter.ToText(oRow[StringTable.Get(1043579206)]);
			sLineRef = ValueConverter.ToText(oRow[StringTable.Get(1043527441)]);
			foreach (DataRow oDR in dt_ARInvoice_Details.Rows)
			{
				z++;
				// The detail key joins the customer code, the system user name, the current tick
				// count and the line number with a separator. Rows written within one clock tick
				// share the tick part, so the trailing z is what keeps keys distinct, for example
				// ...|5 for the fifth line.
				string sSysNoDetail =
				sCustCode + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks + StringTable.Get(1043514111) + z;
				string sCode = ValueConverter.ToText(oDR[StringTable.Get(1043522190)]);
				string sDesc = ValueConverter.ToText(oDR[StringTable.Get(1043522120)]);
				decimal dQty = ValueConverter.ToDecimal(oDR[StringTable.Get(1043521770)]);
				string sLineSBU = ValueConverter.ToText(oDR[StringTable.Get(1043521749)]);
				decimal dAmount = ValueConverter.ToDecimal(oDR[StringTable.Get(1043495082)]);

				oPOS.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
				oPOS.AddField(StringTable.Get(1043514087), sSysNoDetail);
				oPOS.AddField(StringTable.Get(1043527925), z);
				oPOS.AddField(StringTable.Get(1043514066), sCustCode);
				oPOS.AddField(StringTable.Get(1043522190), ValueConverter.ToText(oDR[StringTable.Get(1043522239)]));
				oPOS.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(oDR[StringTable.Get(1043513866)]));
				oPOS.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579485)]));
				oPOS.AddField(StringTable.Get(1043522120), ValueConverter.ToText(oDR[StringTable.Get(1043522171)]));
				oPOS.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522066)]));
				oPOS.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522063)]));
				oPOS.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579400)]));
				oPOS.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579448)]));
				oPOS.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579432)]));
				oPOS.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522104)]));
				oPOS.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(oDR[StringTable.Get(1043521932)]));
				oPOS.AddField(StringTable.Get(1043522084), ValueConverter.ToText(oDR[StringTable.Get(1043522084)]));
				oPOS.AddField(StringTable.Get(1043527911), System.DateTime.Now);
				oPOS.AddField(StringTable.Get(1043579422), ValueConverter.ToText(oDR[StringTable.Get(1043579422)]));
				oPOS.AddField(StringTable.Get(1043495082), dAmount);
				oPOS.EndBatch();

				// Each detail line queues three ledger records on the same transaction. The
				// flagged record takes the quantity negated, so a quantity of 4 is recorded as -4.
				oLedgCOA.QueueTransferEntries(ValueConverter.ToText(oDR[StringTable.Get(1043579422)]), sStoreCode, ValueConverter.ToText(oDR[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579485)]), 0m, ValueConverter.ToDecimal(oDR[StringTable.Get(1043513866)]), ref oPOS);
				oLedgCOA.QueueFlaggedRecord(sCode, sDocNo, sDesc, -1m * dQty, dAmount, sLineSBU, false, ref oPOS);
				oLedgCOA.QueueDatedTypeRecord(sSysNoDetail, sCustCode, dValueDate, sLineRef, sLineSBU, sDocNo, ValueConverter.ToText(oDR[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(oDR[StringTable.Get(1043521770)]), ValueConverter.ToText(oDR[StringTable.Get(1043522120)]), dAmount, ref oPOS);
			}

			// The deposit rate record is queued only for a nonzero deposit.
			if (dDeposit != 0m)
			{
				oLedgCOA.QueueRateRecord(sStoreCode, dDeposit, ref oPOS);
			}

			// dValue is the header amount that is posted to the tax account below. It is forced to
			// 0 when the field value equals one specific text.
			dValue = ValueConverter.ToDecimal(oRow[StringTable.Get(1043579198)]);

			if (sField == StringTable.Get(1043578895))
			{
				dValue = 0;
			}

			// The e-payment entry is queued only for a nonzero amount and is tied to the AR code
			// and the document number.
			if (dEPayment != 0m)
			{
				oLedgCOA.QueueAddEntry(sCustCode, sEPayAcc, dValueDate, sRefNo, dEPayment, sArCode, sDocNo, StringTable.Get(1043577318), ref oPOS);
			}

			// iLevel starts at 1 and is passed by ref through every journal write, so each write
			// continues from the value the previous one left.
			int iLevel = 1;
			// SetFields sets the shared journal header: customer code, value date, document
			// number, the receivable type and a rate of 1.
			oCOA.SetFields(sCustCode, dValueDate, sDocNo, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, 1m, StringTable.Get(1043513673), sRemarks);
			// The four commission levels run in a fixed order with the same discount and amount
			// inputs. The second call uses the other side key from the first, third and fourth.
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oPOS);
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oPOS);
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oPOS);
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oPOS);
			WriteSlotResults(sCustCode, ValueConverter.ToDecimal(oRow[StringTable.Get(1043527896)]), ref oPOS);
			oCOA.WriteAmountLine(sDepositAcc, StringTable.Get(1043513410), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521717)]), ref iLevel, ref oPOS);
			oCOA.WriteAmountLine(sDiscAcc, StringTable.Get(1043513362), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ref iLevel, ref oPOS);
			oCOA.WriteAmountLine(sTaxAcc, StringTable.Get(1043513410), dValue, ref iLevel, ref oPOS);
			oCOA.WriteAmountLine(sEPayAcc, StringTable.Get(1043513410), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579296)]), ref iLevel, ref oPOS);
			// WriteConditionalLines gets both the debit and the credit account together with a
			// header flag and one header amount, so the choice between them is made inside that
			// call.
			oCOA.WriteConditionalLines(sDebitAcc, sCreditAcc, StringTable.Get(1043513362), StringTable.Get(1043513410), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(oRow[StringTable.Get(1043521814)]), ref iLevel, ref oPOS);

			dAdjust = ValueConverter.ToDecimal(oRow[StringTable.Get(1043577235)]);
			// In the insert branch the adjustment is taken off the balance when the net amount is
			// zero or negative. For example, a balance of 100, an adjustment of 20 and a net of
			// -10 post 80.
			if (dNetAmt <= 0m)
			{
				dBalance -= dAdjust;
			}
			oCOA.WriteAmountLine(sBalanceAcc, StringTable.Get(1043513410), dBalance, ref iLevel, ref oPOS);
			oCOA.WriteAmountLine(sNetAcc, StringTable.Get(1043513410), dNetAmt, ref iLevel, ref oPOS);
			// The same slotOneAmount is posted to the commission account and to its contra account
			// with opposite side keys, so the two lines offset each other.
			oCOA.WriteAmountLine(sCommAcc, StringTable.Get(1043513410), slotOneAmount, ref iLevel, ref oPOS);
			oCOA.WriteAmountLine(sCommContraAcc, StringTable.Get(1043513362), slotOneAmount, ref iLevel, ref oPOS);

			string sExecErr = string.Empty;
			// A result of 0 means the whole transaction ran; any other value comes back with the
			// error text in sExecErr. The builder reference is dropped either way.
			int iResult = oPOS.Execute(out sExecErr);
			oPOS = null;
			if (iResult == 0)
			{
				// Create new transaction now

				AuditLogger oTrans = new AuditLogger();

				// The audit entry is written only after a successful Execute and is separate from
				// that transaction. The insert branch passes Ascending and the edit branch passes
				// Descending.
				oTrans.WriteStatusEntry(AuditLogger.StatusCode.Posted, sSBU, StringTable.Get(1043577218), string.Empty, sCustCode,
					AuditLogger.SortOrder.Ascending, AccessChecker.StatusActive, string.Empty, sQTNo, AppConfig.SystemUserName, System.DateTime.Now);
				// On success the result is the secondary key joined with the customer code, which
				// tells the caller the code actually used when a new number was generated.
				sErr = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, sCustCode);
			}
			else
			{
				sErr = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, sExecErr);
			}

			sRet = sErr;
		}
		else if (iDocType == ValueConverter.EditMode)
		{
			// Edit branch. It needs Modify access; a refusal returns the shared prefix plus the
			// reason.
			if (iSU.HasAccess(StringTable.Get(1043478466), AccessChecker.PostingMode.Modify, out sErr) == false)
			{
				sRet = StringTable.Get(1043521496) + sErr;
				return sRet;
			}

			oRow = dt_ARInvoice.Rows[0];

			sCustCode = ValueConverter.ToText(oRow[StringTable.Get(1043516248)]);
			// sOrigNo is the stored code of the document being edited. It matches the header
			// update, the stored detail lookup, the removal of old entries and the balance clear,
			// while sCustCode may hold a new code.
			sOrigNo = ValueConverter.ToText(oRow[StringTable.Get(1043526991)]);
			// The flag forces dated records to be queued again for detail lines that are otherwise
			// unchanged.
			isCallong = ValueConverter.ToBoolean(oRow[StringTable.Get(1043495015)]);
			dNetAmt = ValueConverter.ToDecimal(oRow[StringTable.Get(1043474062)]);
			String sErrTrx = ValueConverter.ToText(oRow[StringTable.Get(1043521571)]);
			pendingMessage = ValueConverter.ToText(oRow[StringTable.Get(1043578825)]);

			if ((dNetAmt > 0) && ((oMath.CompareBalance(sErrTrx, dNetAmt) >= 0)))
			{
				sRet = StringTable.Get(1043578873);
				return sRet;
			}

			// The edit is refused when the stored balance of the original document code is larger than the
			// new net amount.
			if (oMath.GetBalance(sOrigNo) > dNetAmt)
			{
				sRet = StringTable.Get(1043577278);
				return sRet;
			}

			dValueDate = ValueConverter.ToDateTime(oRow[StringTable.Get(1043514035)]);
			dQTDate = ValueConverter.ToDateTime(oRow[StringTable.Get(1043578741)]);
			sDocNo = ValueConverter.ToText(oRow[StringTable.Get(1043529480)]);
			sRemarks = ValueConverter.ToText(oRow[StringTable.Get(1043514025)]);

			sTaxAcc = oWH.GetAccount(StringTable.Get(1043578724));
			sDebitAcc = oWH.GetAccount(StringTable.Get(1043578649));
			sCreditAcc = oWH.GetAccount(StringTable.Get(1043579329));
			sEPayAcc = oWH.GetAccount(StringTable.Get(1043587408));
			sDiscAcc = oWH.GetAccount(StringTable.Get(1043578636));
			sNetAcc = oWH.GetAccount(StringTable.Get(1043578663));
			sCommAcc = oWH.GetAccount(StringTable.Get(1043577049));
			sCommContraAcc = oWH.GetAccount(StringTable.Get(1043577075));
			sDepositAcc = ValueConverter.ToText(oRow[StringTable.Get(1043521908)]);
			sBalanceAcc = ValueConverter.ToText(oRow[StringTable.Get(1043579271)]);
			sExtraAcc1 = oWH.GetAccount(StringTable.Get(1043577065));
			sExtraAcc2 = oWH.GetAccount(StringTable.Get(1043576988));
			// Unlike the insert branch, the third and fourth extra accounts come from the header
			// row rather than from AccountLookup, and blank values are written as null below.
			sExtraAcc4 = ValueConverter.ToText(oRow[StringTable.Get(1043577310)]);
			sExtraAcc3 = ValueConverter.ToText(oRow[StringTable.Get(1043576879)]);

			dDeposit = ValueConverter.ToDecimal(oRow[StringTable.Get(1043521717)]);
			dBalance = ValueConverter.ToDecimal(oRow[StringTable.Get(1043579319)]);
			sArCode = ValueConverter.ToText(oRow[StringTable.Get(1043521571)]);
			dEPayment = ValueConverter.ToDecimal(oRow[StringTable.Get(1043579296)]);
			decimal margin = ValueConverter.ToDecimal(oRow[StringTable.Get(1043593631)]);
			sRefNo = ValueConverter.ToText(oRow[StringTable.Get(1043527441)]);
			sField = ValueConverter.ToText(oRow[StringTable.Get(1043521896)]);

			// Only the part of the e-payment above the margin is checked against the balance. For
			// example, an e-payment of 150 with a margin of 100 checks 50, while 80 with a margin
			// of 100 checks nothing.
			if (dEPayment != 0)
			{
				if (dEPayment > margin)
				{
					if (!oLedgCOA.HasSufficientBalance(sArCode, (dEPayment - margin), sDocNo))
					{
						sRet = StringTable.Get(1043473811) + sArCode + StringTable.Get(1043473800);
						return sRet;
					}
				}

			}

			priceFactor.AccumulateTotals(pendingMessage, fallbackLabel, lastStatus, defaultCode, ref slotOneRate, ref slotTwoRate, ref slotThreeRate, ref slotFourRate, ref slotOneBasis, ref slotTwoBasis, ref slotThreeBasis, ref slotFourBasis, ref slotOneRateMode, ref slotTwoRateMode, ref slotThreeRateMode, ref slotFourRateMode);

			ComputeSlotAmounts(dt_ARInvoice_Details, ValueConverter.ToDecimal(oRow[StringTable.Get(1043521967)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043527896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579198)]));

			sSBU = ValueConverter.ToText(oRow[StringTable.Get(1043521749)]);
			sQTNo = ValueConverter.ToText(oRow[StringTable.Get(1043527082)]);

			//Header
			oTX = new CommandBuilder();
			oTX.BeginTransaction();

			// The header is updated in place and matched on the original code at the end of the
			// batch. Because the code field is also set, an edit can move the document to a new
			// code.
			oTX.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043502037));
			oTX.AddField(StringTable.Get(1043514066), sCustCode);
			oTX.AddField(StringTable.Get(1043529535), sDocNo);
			oTX.AddField(StringTable.Get(1043495066), ValueConverter.ToText(oRow[StringTable.Get(1043495049)]));
			oTX.AddField(StringTable.Get(1043529518), dValueDate);
			oTX.AddField(StringTable.Get(1043521749), sSBU);
			oTX.AddField(StringTable.Get(1043579223), dQTDate);
			oTX.AddField(StringTable.Get(1043521587), ValueConverter.ToText(oRow[StringTable.Get(1043521571)]));

			if (!ValueConverter.ToText(oRow[StringTable.Get(1043578825)]).Trim().Equals(string.Empty))
			{
				oTX.AddField(StringTable.Get(1043576901), ValueConverter.ToText(oRow[StringTable.Get(1043578825)]));
			}
			else
			{
				// Writing an explicit null clears a value stored earlier, which leaving the field
				// out of an update would not do.
				oTX.AddField(StringTable.Get(1043576901), null);
			}

			oTX.AddField(StringTable.Get(1043579206), ValueConverter.ToText(oRow[StringTable.Get(1043579206)]));
			oTX.AddField(StringTable.Get(1043513930), ValueConverter.ToText(oRow[StringTable.Get(1043513930)]));
			oTX.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(oRow[StringTable.Get(1043513885)]));
			oTX.AddField(StringTable.Get(1043521743), ValueConverter.ToText(oRow[StringTable.Get(1043514025)]));
			oTX.AddField(StringTable.Get(1043522003), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521987)]));
			oTX.AddField(StringTable.Get(1043579253), ValueConverter.ToDecimal(oRow[StringTable.Get(1043576949)]));
			oTX.AddField(StringTable.Get(1043521943), ValueConverter.ToDecimal(oRow[StringTable.Get(1043527896)]));
			oTX.AddField(StringTable.Get(1043579240), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]));
			oTX.AddField(StringTable.Get(1043579198), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579198)]));
			oTX.AddField(StringTable.Get(1043521717), dDeposit);
			oTX.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]));
			oTX.AddField(StringTable.Get(1043521976), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521967)]));
			oTX.AddField(StringTable.Get(1043521886), ValueConverter.ToText(oRow[StringTable.Get(1043527881)]));
			oTX.AddField(StringTable.Get(1043526518), System.DateTime.Now);
			oTX.AddField(StringTable.Get(1043521866), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521866)]));
			oTX.AddField(StringTable.Get(1043579603), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579845)]));
			oTX.AddField(StringTable.Get(1043579587), sTaxAcc);
			oTX.AddField(StringTable.Get(1043579632), sDebitAcc);
			oTX.AddField(StringTable.Get(1043579620), sCreditAcc);
			oTX.AddField(StringTable.Get(1043579544), sEPayAcc);
			oTX.AddField(StringTable.Get(1043579534), sDiscAcc);
			oTX.AddField(StringTable.Get(1043579582), sBalanceAcc);
			oTX.AddField(StringTable.Get(1043579566), sNetAcc);
			oTX.AddField(StringTable.Get(1043576936), sCommAcc);
			oTX.AddField(StringTable.Get(1043576856), sCommContraAcc);
			oTX.AddField(StringTable.Get(1043576844), sExtraAcc1);
			oTX.AddField(StringTable.Get(1043576892), sExtraAcc2);

			if (!sExtraAcc3.Trim().Equals(string.Empty))
			{
				oTX.AddField(StringTable.Get(1043576879), sExtraAcc3);
			}
			else
			{
				oTX.AddField(StringTable.Get(1043576879), null);
			}

			if (!sExtraAcc4.Trim().Equals(string.Empty))
			{
				oTX.AddField(StringTable.Get(1043577310), sExtraAcc4);
			}
			else
			{
				oTX.AddField(StringTable.Get(1043577310), null);
			}

			oTX.AddField(StringTable.Get(1043579296), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579296)]));
			oTX.AddField(StringTable.Get(1043475626), ValueConverter.ToDecimal(oRow[StringTable.Get(1043475626)]));
			oTX.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(oRow[StringTable.Get(1043474062)]));
			oTX.AddField(StringTable.Get(1043521908), sDepositAcc);
			oTX.AddField(StringTable.Get(1043575696), receiptFormatter.CalculateCommission(dtPosting, ValueConverter.ToText(oRow[StringTable.Get(1043521571)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521967)]), alWHRES));
			oTX.AddField(StringTable.Get(1043521896), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]));
			oTX.AddField(StringTable.Get(1043521814), ValueConverter.ToBoolean(oRow[StringTable.Get(1043521814)]));
			oTX.AddField(StringTable.Get(1043577332), slotOneAmount);

			oTX.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), sOrigNo, string.Empty);
			oTX.EndBatch();

			//Detail
			sStoreCode = ValueConverter.ToText(oRow[StringTable.Get(1043579206)]);
			sLineRef = ValueConverter.ToText(oRow[StringTable.Get(1043527441)]);
			// Loads the stored detail rows of the original document with a parameterised query,
			// before any detail batch is queued. A result above 0 means the query failed and the
			// method returns the default key joined with the error text.
			XData oDQuery = new XData(DatabaseContext.Connection);
			oDQuery.SQLCommand = StringTable.Get(1043577567);
			oDQuery.AddParameter(StringTable.Get(1043515707), sOrigNo);
			DataTable dtDetail = null;
			if (oDQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref dtDetail, out sErrMsg, true) > 0)
			{
				return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, sErrMsg);
			}

			if (dtDetail != null)
			{
				// Stored lines whose key no longer appears in the incoming details are reversed
				// and deleted. The transfer uses the previous quantity as the old value and 0 as
				// the new one. The flagged record is given the positive quantity, the opposite
				// sign of what an insert records.
				foreach (DataRow oDel in dtDetail.Rows)
				{
					string sPONo = ValueConverter.ToText(oDel[StringTable.Get(1043514087)]);
					string sItemSBU = ValueConverter.ToText(oDel[StringTable.Get(1043521749)]);
					decimal dAmountChild = ValueConverter.ToDecimal(oDel[StringTable.Get(1043495082)]);

					if (ValueConverter.IndexOfRow(dt_ARInvoice_Details, StringTable.Get(1043514087), sPONo) == -1)
					{
						// The row is looked up again by key in the same stored table, and its
						// quantity and transfer columns are read from that match.
						DataRow dr = ValueConverter.FindRow(dtDetail, StringTable.Get(1043514087), sPONo);

						decimal dQtyPrev = ValueConverter.ToDecimal(dr[StringTable.Get(1043521770)]);

						oLedgCOA.QueueTransferEntries(ValueConverter.ToText(dr[StringTable.Get(1043579422)]), sStoreCode, ValueConverter.ToText(oDel[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(dr[StringTable.Get(1043579485)]), dQtyPrev, 0m, ref oTX);
						oLedgCOA.QueueFlaggedRecord(ValueConverter.ToText(oDel[StringTable.Get(1043522190)]), sDocNo, ValueConverter.ToText(oDel[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(oDel[StringTable.Get(1043521770)]), dAmountChild, sItemSBU, false, ref oTX);
						oLedgCOA.QueueZeroedStatusRecord(sPONo, ValueConverter.ToText(oDel[StringTable.Get(1043514066)]), ValueConverter.ToText(oDel[StringTable.Get(1043522190)]), ref oTX);

						oTX.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043496764));
						oTX.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), sPONo, string.Empty);

						oTX.EndBatch();
					}
				}


			}

			// j1 renumbers the incoming lines from 1 in their current order, so deleted lines
			// leave no gaps in the numbering.
			int j1 = 1;
			foreach (DataRow oDR in dt_ARInvoice_Details.Rows)
			{
				string sLineNo = ValueConverter.ToText(oDR[StringTable.Get(1043527328)]);

				// A status column on each incoming line picks the action: one value means a
				// changed line (update), another means a new line (insert), and anything else
				// means an unchanged line that is only renumbered.
				if (ValueConverter.ToText(oDR[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260)))
				{
					// A changed line must exist in the stored rows under its line key, since its
					// old code, description, quantity and amount are read from that stored row.
					DataRow drOld = ValueConverter.FindRow(dtDetail, StringTable.Get(1043514087), sLineNo);
					string sOldCode = ValueConverter.ToText(drOld[StringTable.Get(1043522190)]);
					string sOldDesc = ValueConverter.ToText(drOld[StringTable.Get(1043522120)]);
					string sNewDesc = ValueConverter.ToText(oDR[StringTable.Get(1043522120)]);
					decimal dOldQty = ValueConverter.ToDecimal(drOld[StringTable.Get(1043521770)]);
					decimal dNewQty = ValueConverter.ToDecimal(oDR[StringTable.Get(1043521770)]);
					string sLineSBU = ValueConverter.ToText(oDR[StringTable.Get(1043521749)]);
					decimal dNewAmount = ValueConverter.ToDecimal(oDR[StringTable.Get(1043495082)]);
					decimal dOldAmount = ValueConverter.ToDecimal(drOld[StringTable.Get(1043495082)]);

					oTX.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
					oTX.AddField(StringTable.Get(1043514087), sLineNo);
					oTX.AddField(StringTable.Get(1043514066), sCustCode);
					oTX.AddField(StringTable.Get(1043527925), j1);
					oTX.AddField(StringTable.Get(1043522190), ValueConverter.ToText(oDR[StringTable.Get(1043522239)]));
					oTX.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(oDR[StringTable.Get(1043513866)]));
					oTX.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(oDR[StringTable.Get(1043582376)]));
					oTX.AddField(StringTable.Get(1043522120), ValueConverter.ToText(oDR[StringTable.Get(1043522171)]));
					oTX.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522066)]));
					oTX.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522063)]));
					oTX.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579400)]));
					oTX.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579448)]));
					oTX.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579432)]));
					oTX.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522104)]));
					oTX.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(oDR[StringTable.Get(1043521932)]));
					oTX.AddField(StringTable.Get(1043526518), System.DateTime.Now);
					oTX.AddField(StringTable.Get(1043522084), ValueConverter.ToText(oDR[StringTable.Get(1043522084)]));
					oTX.AddField(StringTable.Get(1043495082), dNewAmount);
					oTX.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), sLineNo, string.Empty);
					oTX.EndBatch();

					// The transfer is given the new quantity, the old quantity and the new
					// quantity again, so the record can reflect the change between them.
					oLedgCOA.QueueTransferEntries(ValueConverter.ToText(drOld[StringTable.Get(1043579422)]), sStoreCode, sOldCode, dNewQty, dOldQty, dNewQty, ref oTX);

					// The ledger records are re-queued only when quantity, description or amount
					// actually changed. For example, a quantity going from 5 to 3 with the same
					// text and amount still triggers them.
					if (dOldQty != dNewQty || sOldDesc != sNewDesc || dOldAmount != dNewAmount)
					{
						oLedgCOA.QueueFlaggedDetailRecord(sOldCode, sDocNo, sOldDesc, dOldQty, dOldAmount, sDocNo, sNewDesc, -1m * dNewQty, dNewAmount, sLineSBU, false, ref oTX);
						oLedgCOA.QueueDatedTypeRecord(ValueConverter.ToText(oDR[StringTable.Get(1043514087)]), sCustCode, dValueDate, sLineRef, sLineSBU, sDocNo, ValueConverter.ToText(oDR[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(oDR[StringTable.Get(1043521770)]), ValueConverter.ToText(oDR[StringTable.Get(1043522120)]), dNewAmount, ref oTX);
					}
				}
				else if (ValueConverter.ToText(oDR[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240)))
				{
					// A new line gets a generated key built like the insert branch, with j1 as its
					// suffix.
					string sSysNoDetail = sCustCode + StringTable.Get(1043514111) + AppConfig.SystemUserName + StringTable.Get(1043514111) + System.DateTime.Now.Ticks + StringTable.Get(1043514111) + j1;

					string sCode = ValueConverter.ToText(oDR[StringTable.Get(1043522190)]);
					string sDesc = ValueConverter.ToText(oDR[StringTable.Get(1043522120)]);
					decimal dQty = ValueConverter.ToDecimal(oDR[StringTable.Get(1043521770)]);
					string sLineSBU = ValueConverter.ToText(oDR[StringTable.Get(1043521749)]);
					decimal dAmount = ValueConverter.ToDecimal(oDR[StringTable.Get(1043495082)]);

					oTX.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043496764));
					oTX.AddField(StringTable.Get(1043514087), sSysNoDetail);
					oTX.AddField(StringTable.Get(1043514066), sCustCode);
					oTX.AddField(StringTable.Get(1043527925), j1);
					oTX.AddField(StringTable.Get(1043522190), ValueConverter.ToText(oDR[StringTable.Get(1043522239)]));
					oTX.AddField(StringTable.Get(1043521770), ValueConverter.ToDecimal(oDR[StringTable.Get(1043513866)]));
					oTX.AddField(StringTable.Get(1043579485), ValueConverter.ToDecimal(oDR[StringTable.Get(1043582376)]));
					oTX.AddField(StringTable.Get(1043522120), ValueConverter.ToText(oDR[StringTable.Get(1043522171)]));
					oTX.AddField(StringTable.Get(1043522150), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522066)]));
					oTX.AddField(StringTable.Get(1043522078), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522063)]));
					oTX.AddField(StringTable.Get(1043579470), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579400)]));
					oTX.AddField(StringTable.Get(1043579518), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579448)]));
					oTX.AddField(StringTable.Get(1043579502), ValueConverter.ToDecimal(oDR[StringTable.Get(1043579432)]));
					oTX.AddField(StringTable.Get(1043516129), ValueConverter.ToDecimal(oDR[StringTable.Get(1043522104)]));
					oTX.AddField(StringTable.Get(1043521920), ValueConverter.ToDecimal(oDR[StringTable.Get(1043521932)]));
					oTX.AddField(StringTable.Get(1043522084), ValueConverter.ToText(oDR[StringTable.Get(1043522084)]));
					oTX.AddField(StringTable.Get(1043495082), dAmount);
					oTX.AddField(StringTable.Get(1043526518), System.DateTime.Now);
					oTX.EndBatch();

					oLedgCOA.QueueTransferEntries(ValueConverter.ToText(oDR[StringTable.Get(1043579422)]), sStoreCode, ValueConverter.ToText(oDR[StringTable.Get(1043522239)]), ValueConverter.ToDecimal(oDR[StringTable.Get(1043582376)]), 0m, ValueConverter.ToDecimal(oDR[StringTable.Get(1043513866)]), ref oTX);
					oLedgCOA.QueueFlaggedRecord(sCode, sDocNo, sDesc, -1m * dQty, dAmount, sLineSBU, false, ref oTX);
					oLedgCOA.QueueDatedTypeRecord(sSysNoDetail, sCustCode, dValueDate, sLineRef, sLineSBU, sDocNo, ValueConverter.ToText(oDR[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(oDR[StringTable.Get(1043521770)]), ValueConverter.ToText(oDR[StringTable.Get(1043522120)]), dAmount, ref oTX);
				}
				else
				{
					// An unchanged line only gets its new line number and current customer code
					// written.
					oTX.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043496764));
					oTX.AddField(StringTable.Get(1043527925), j1);
					oTX.AddField(StringTable.Get(1043514066), sCustCode);
					oTX.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), sLineNo, string.Empty);
					oTX.EndBatch();

					// The dated record is queued again when the document was moved to a new code
					// or the flag is set. Otherwise an unchanged line keeps its existing record.
					if (sCustCode != sOrigNo || isCallong)
					{
						oLedgCOA.QueueDatedTypeRecord(ValueConverter.ToText(oDR[StringTable.Get(1043514087)]), sCustCode, dValueDate, sLineRef, ValueConverter.ToText(oDR[StringTable.Get(1043521749)]), sDocNo, ValueConverter.ToText(oDR[StringTable.Get(1043522190)]), ValueConverter.ToDecimal(oDR[StringTable.Get(1043521770)]), ValueConverter.ToText(oDR[StringTable.Get(1043522120)]), ValueConverter.ToDecimal(oDR[StringTable.Get(1043495082)]), ref oTX);
					}
				}
				// j1 advances for every incoming line, whatever its status.
				j1++;
			}

			// For a nonzero deposit, the same store receives the new deposit negated and then
			// positive.
			if (dDeposit != 0m)
			{
				oLedgCOA.QueueRateRecord(sStoreCode, dDeposit * -1m, ref oTX);
				oLedgCOA.QueueRateRecord(sStoreCode, dDeposit, ref oTX);
			}

			// Entries for the original number and reference are removed before the new e-payment
			// entry is added, so re-posting an edit does not duplicate them.
			oLedgCOA.QueueRemoveEntries(sOrigNo, sRefNo, ref oTX);

			if (dEPayment != 0m)
			{
				oLedgCOA.QueueAddEntry(sCustCode, sEPayAcc, dValueDate, sRefNo, dEPayment, sArCode, sDocNo, StringTable.Get(1043577318), ref oTX);
			}

			dValue = ValueConverter.ToDecimal(oRow[StringTable.Get(1043579198)]);

			if (sField == StringTable.Get(1043578895))
			{
				dValue = 0;
			}

			// The stored balance of the original code is cleared on the same transaction, after
			// the balance check above had already read it.
			oMath.QueueBalanceClear(sOrigNo, ref oTX);

			int iLevel = 1;
			oCOA.SetFields(sCustCode, dValueDate, sDocNo, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, 1m, StringTable.Get(1043513673), sRemarks);
			// Only edit mode deletes the original number's postings before the commission levels,
			// which clears the earlier journal before the new lines are posted.
			oCOA.WriteTwoFieldRecord(sOrigNo, sDocNo, ref oTX);
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043495000), StringTable.Get(1043513362), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oTX);
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043495797), StringTable.Get(1043513410), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oTX);
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043490045), StringTable.Get(1043513362), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oTX);
			ProcessCommissionLevel(sCustCode, StringTable.Get(1043495712), StringTable.Get(1043513362), ValueConverter.ToText(oRow[StringTable.Get(1043521896)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579160)]), ref iLevel, ref oCOA, ref oTX);
			WriteSlotResults(sCustCode, ValueConverter.ToDecimal(oRow[StringTable.Get(1043527896)]), ref oTX);
			oCOA.WriteAmountLine(sDepositAcc, StringTable.Get(1043513410), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521717)]), ref iLevel, ref oTX);
			oCOA.WriteAmountLine(sDiscAcc, StringTable.Get(1043513362), ValueConverter.ToDecimal(oRow[StringTable.Get(1043521932)]), ref iLevel, ref oTX);
			oCOA.WriteAmountLine(sTaxAcc, StringTable.Get(1043513410), dValue, ref iLevel, ref oTX);
			oCOA.WriteAmountLine(sEPayAcc, StringTable.Get(1043513410), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579296)]), ref iLevel, ref oTX);
			oCOA.WriteConditionalLines(sDebitAcc, sCreditAcc, StringTable.Get(1043513362), StringTable.Get(1043513410), ValueConverter.ToDecimal(oRow[StringTable.Get(1043579845)]), ValueConverter.ToBoolean(oRow[StringTable.Get(1043521814)]), ref iLevel, ref oTX);

			dAdjust = ValueConverter.ToDecimal(oRow[StringTable.Get(1043577235)]);
			// Unlike the insert branch, the adjustment is taken off only when the net amount is
			// exactly zero. For example, a balance of 100, an adjustment of 20 and a net of -10
			// still post 100 here.
			if (dNetAmt == 0m)
			{
				dBalance -= dAdjust;
			}
			oCOA.WriteAmountLine(sBalanceAcc, StringTable.Get(1043513410), dBalance, ref iLevel, ref oTX);
			oCOA.WriteAmountLine(sNetAcc, StringTable.Get(1043513410), dNetAmt, ref iLevel, ref oTX);
			// These two lines are written only in the edit branch, using the extra accounts read
			// from the header row and two header amounts, on opposite sides.
			oCOA.WriteAmountLine(sExtraAcc3, StringTable.Get(1043513410), ValueConverter.ToDecimal(oRow[StringTable.Get(1043577808)]), ref iLevel, ref oTX);
			oCOA.WriteAmountLine(sExtraAcc4, StringTable.Get(1043513362), ValueConverter.ToDecimal(oRow[StringTable.Get(1043577792)]), ref iLevel, ref oTX);
			oCOA.WriteAmountLine(sCommAcc, StringTable.Get(1043513410), slotOneAmount, ref iLevel, ref oTX);
			oCOA.WriteAmountLine(sCommContraAcc, StringTable.Get(1043513362), slotOneAmount, ref iLevel, ref oTX);

			string sExecErr = string.Empty;
			// The whole edit, including the header update, detail deletes, inserts and updates,
			// ledger records and journal lines, runs in this one call; 0 means success.
			int iResult = oTX.Execute(out sExecErr);
			oTX = null;

			if (iResult == 0)
			{

				// Create new transaction now

				AuditLogger oTrans = new AuditLogger();

				// On success the audit entry uses its own type key and Descending order, then the
				// result carries the possibly new customer code.
				oTrans.WriteStatusEntry(AuditLogger.StatusCode.Posted, sSBU, StringTable.Get(1043577848), string.Empty, sCustCode,
				AuditLogger.SortOrder.Descending, AccessChecker.StatusActive, string.Empty, sQTNo, AppConfig.SystemUserName, System.DateTime.Now);
				sErr = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, sCustCode);
			}
			else
			{
				sErr = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, sExecErr);

			}

			sRet = sErr;
		}

		// Reached after either branch finishes, or with an empty string when the document type
		// matched neither mode.
		return sRet;
	}
}
