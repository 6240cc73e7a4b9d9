/*
 * Serves encrypted JSON requests against document header and line tables. Each public method
 * decrypts the request with RemoteInvoker into a DataSet and reads its parameter table. Queries go
 * straight through XData. Reads return the result DataSet as indented JSON, encrypted and
 * prefixed; writes return plain result text. Writes queue header, line, sale, flagged-stock and
 * journal batches on one CommandBuilder and run them in a single Execute, and an AuditLogger entry
 * is written only when Execute returns zero. The private helpers only queue work on the caller's
 * builder. PostPagedBatch stores its paging state in the two instance fields.
 */
using obvimex;
using System;
using System.Data;
using Pelvonor.Database;
using Newtonsoft.Json;
using obvimex.Utils;


#region DocumentPoster
/// <summary>
/// Instances keep paging state between calls, so one instance used for several PostPagedBatch calls
/// carries the page index from one call to the next.
/// </summary>
sealed class DocumentPoster {
 #region DocumentPoster field

 /// <summary>
 /// Page count computed by the most recent PostPagedBatch call, from the row count and
 /// AppConfig.PageSize.
 /// </summary>
 private Int64 pageMaxCount;
 /// <summary>
 /// Zero-based page index: PostPagedBatch multiplies it by the page size to get the row offset, and
 /// resets it to 0 when it points past the last page.
 /// </summary>
 private int pageCurr;

 #endregion DocumentPoster field

 #region DocumentPoster constructor

 /// <summary>
 /// Default constructor
 /// </summary>
 public DocumentPoster() {
 }
 #endregion DocumentPoster constructor

 #region DocumentPoster method
 /// <summary>
 /// Returns one page of documents that match the search text of the request
 /// </summary>
 /// <param name="pass_parameter">encrypted request</param>
 /// <returns>encrypted result</returns>
 public string PostPagedBatch(string pass_parameter) {
  string _whereClause;
  string _strQuery;
  string _countQuery;
  string _strErr = String.Empty;

  _whereClause = String.Empty;
  _strQuery = String.Empty;
  _countQuery = String.Empty;

  Int64 _iRow;
  Int64 _iPageMax;

  _iRow = 0;
  _iPageMax = 0;

  RemoteInvoker _obj;
  decimal _cSaleSearchDueAmount;
  DataSet _dsResult;
  string _json = String.Empty;

  _cSaleSearchDueAmount = 0;

  // The result DataSet gets two tables: first a one-row paging table, then the page of rows found.
  _dsResult = new DataSet(StringTable.att(1043516645));
  // The same RemoteInvoker decrypts the request here and encrypts the reply at the end, so both
  // use the same service URL.
  _obj = new RemoteInvoker(AppConfig.ServiceUrl);
  //get parameter from json request
  DataTable _dtPass = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(_obj.DecryptText(pass_parameter, true)).Tables[StringTable.att(1043516561)];

  string _searchText = String.Empty;
  // Only the last row of the parameter table takes effect. With no rows the search text stays
  // empty, and pageCurr keeps whatever value the previous call on this instance left in it.
  foreach (DataRow _dr in _dtPass.Rows) {
   _searchText = ValueConverter.ToText(_dr[StringTable.att(1043517217)]);
   pageCurr = ValueConverter.ToInt(_dr[StringTable.att(1043515603)]);
  }

  // The count query and the data query get the same where clause, built from two StringTable
  // parts, so the count matches the rows that are paged. The paging suffix is added to the data
  // query only, further down.
  _strQuery = StringTable.att(1043490755);
  _countQuery = StringTable.att(1043490710);
  _whereClause = StringTable.att(1043490655);
  _whereClause += StringTable.att(1043490595);
  _strQuery += _whereClause;
  _countQuery += _whereClause;

  Pelvonor.Database.XData _cxCNT = new Pelvonor.Database.XData(DatabaseContext.Connection);
  DataTable _dtCNT;
  _dtCNT = null;
  _cxCNT.SQLCommand = _countQuery;
  // The search text is wrapped on both sides by the same StringTable value and bound as a
  // parameter, under two names. The data query binds the same three parameters, so both commands
  // filter identically.
  _cxCNT.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + _searchText + StringTable.att(1043515688));
  _cxCNT.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + _searchText + StringTable.att(1043515688));
  _cxCNT.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);

  // A positive return from the query means failure. The error text is returned joined to
  // DefaultKey, unencrypted and without the reply prefix.
  if (_cxCNT.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref _dtCNT, out _strErr, true) > 0) {
   return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, _strErr);
  }

  // The row count comes from a named column of the first result row. With no rows it stays 0,
  // which makes the page count 0.
  if (_dtCNT.Rows.Count > 0) {
   _iRow = Convert.ToInt64(_dtCNT.Rows[0][StringTable.att(1043516129)]);
  }
  //calculate total page
  if (_iRow % AppConfig.PageSize == 0) {
   _iPageMax = _iRow / AppConfig.PageSize;
  }
  else {
   _iPageMax = _iRow / AppConfig.PageSize + 1;
  }
  pageMaxCount = _iPageMax;

  // Clamps the requested page into range. With 3 pages, index 3 gives 4 > 3 and resets to 0, while
  // index 2 stays. With 0 pages every index resets to 0. A negative index is not changed by this
  // check.
  if (pageCurr + 1 > _iPageMax) {
   pageCurr = 0;
  }

  DataTable _dtPConf;
  // The paging table reuses the request's parameter table name. It echoes the search text, row
  // count, page index and page count back to the caller, plus an amount that is always written as
  // zero here.
  _dtPConf = new DataTable(StringTable.att(1043516561));
  _dtPConf.Columns.Add(StringTable.att(1043516141));
  _dtPConf.Columns.Add(StringTable.att(1043516056), typeof(Int64));
  _dtPConf.Columns.Add(StringTable.att(1043515603), typeof(int));
  _dtPConf.Columns.Add(StringTable.att(1043516041), typeof(Int64));
  _dtPConf.Columns.Add(StringTable.att(1043495999), typeof(Int64));

  DataRow _drPConf = _dtPConf.NewRow();
  _drPConf[StringTable.att(1043516141)] = _searchText;
  _drPConf[StringTable.att(1043516056)] = _iRow;
  _drPConf[StringTable.att(1043515603)] = pageCurr;
  _drPConf[StringTable.att(1043516041)] = _iPageMax;
  _drPConf[StringTable.att(1043495999)] = _cSaleSearchDueAmount;
  _dtPConf.Rows.Add(_drPConf);
  _dsResult.Tables.Add(_dtPConf);
  //check on the db
  _strQuery += StringTable.att(1043489009);
  // Appends the page size and the row offset as literal numbers around fixed StringTable
  // fragments. Page index 2 at size 20 gives offset 40. The search text stays a bound parameter.
  _strQuery = _strQuery + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (pageCurr * AppConfig.PageSize).ToString() + StringTable.att(1043521293);

  Pelvonor.Database.XData _cxSAL = new Pelvonor.Database.XData(DatabaseContext.Connection);
  DataTable _dtSAL;
  _dtSAL = null;
  _cxSAL.SQLCommand = _strQuery;
  _cxSAL.AddParameter(StringTable.att(1043529131), StringTable.att(1043515688) + _searchText + StringTable.att(1043515688));
  _cxSAL.AddParameter(StringTable.att(1043529048), StringTable.att(1043515688) + _searchText + StringTable.att(1043515688));
  _cxSAL.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);

  if (_cxSAL.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref _dtSAL, out _strErr, true) > 0) {
   return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, _strErr);
  }

  _dsResult.Tables.Add(_dtSAL);
  // The whole DataSet, including the paging table, is serialized with Json.NET before encryption.
  // The reply is the fixed prefix plus the encrypted text.
  _json = Newtonsoft.Json.JsonConvert.SerializeObject(_dsResult, Newtonsoft.Json.Formatting.Indented);

  {
   string _strJSON = _obj.EncryptText(_json, true);
   return StringTable.att(1043516894) + _strJSON;
  }
 }


 /// <summary>
 /// Returns the header and the lines of one document
 /// </summary>
 /// <param name="pass_parameter">encrypted request</param>
 /// <returns>encrypted result</returns>
 public string ApplyLineUpdates(string pass_parameter)
 {
  DataTable _dtSAL;
  string _strErr = String.Empty;
  string _strQuery;
  string _docNo;
  string _qryType;
  string _strJSON = String.Empty;
  DataSet _dsResult;

  // Reads one document and returns two tables: the header rows first, then the line rows.
  _dsResult = new DataSet(StringTable.att(1043516645));
  RemoteInvoker _obj = new RemoteInvoker(AppConfig.ServiceUrl);
  DataTable _dtPass = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(_obj.DecryptText(pass_parameter, true)).Tables[StringTable.att(1043516561)];
  _docNo = String.Empty;
  _qryType = String.Empty;
  // Only the last parameter row counts. The document number and the query type both default to
  // empty when the table has no rows.
  foreach (DataRow _dr in _dtPass.Rows) {
   _docNo = ValueConverter.ToText(_dr[StringTable.att(1043516248)]);
   _qryType = ValueConverter.ToText(_dr[StringTable.att(1043504206)]);
  }

  _strQuery = StringTable.att(1043488922);
  Pelvonor.Database.XData _cxHD = new Pelvonor.Database.XData(DatabaseContext.Connection);
  _dtSAL = null;
  _cxHD.SQLCommand = _strQuery;
  _cxHD.AddParameter(StringTable.att(1043529131), _docNo);
  // The header query binds only the document number. A positive return means failure and sends
  // back the DefaultKey error text, unencrypted.
  if (_cxHD.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043488832), ref _dtSAL, out _strErr, true) > 0)
  {
   return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, _strErr);
  }
  _dsResult.Tables.Add(_dtSAL);

  // When the query type equals a fixed StringTable value, one ordering fragment is spliced into
  // the line query; otherwise another fragment is used.
  string _orderClause = _qryType.Equals(StringTable.att(1043513850)) ? StringTable.att(1043488881) : StringTable.att(1043521293);
  _strQuery = StringTable.att(1043488872) + _orderClause + StringTable.att(1043489243);
  Pelvonor.Database.XData _cxSAL = new Pelvonor.Database.XData(DatabaseContext.Connection);
  // Cleared again so the header table, already added to the result, is not handed by reference
  // into the line query.
  _dtSAL = null;
  _cxSAL.SQLCommand = _strQuery;
  _cxSAL.AddParameter(StringTable.att(1043529131), _docNo);
  if (_cxSAL.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043489061), ref _dtSAL, out _strErr, true) > 0)
  {
   return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, _strErr);
  }

  // Makes one JsonQueryService.ExportTableAsJson call per line row, keyed by that row's good code,
  // and writes the JSON text into a column of the row. The line query must return that column, or
  // the assignment throws.
  foreach (DataRow _dr in _dtSAL.Rows) {
   string _goodCode = ValueConverter.ToText(_dr[StringTable.att(1043522239)]);
   _dr[StringTable.att(1043498304)] = JsonQueryService.ExportTableAsJson(_goodCode);
  }

  _dsResult.Tables.Add(_dtSAL);
  // Header and line tables are serialized together, then encrypted and prefixed like
  // PostPagedBatch's reply.
  _strJSON = Newtonsoft.Json.JsonConvert.SerializeObject(_dsResult, Newtonsoft.Json.Formatting.Indented);

  {
   string _strJSON2 = _obj.EncryptText(_strJSON, true);
   return StringTable.att(1043516894) + _strJSON2;
  }
 }

 /// <summary>
 /// Writes one journal line for each positive amount found for the document
 /// </summary>
 /// <param name="t_partnerCode"></param>
 /// <param name="t_docNo"></param>
 /// <param name="t_docType"></param>
 /// <param name="t_side"></param>
 /// <param name="t_lineNo"></param>
 /// <param name="t_writer"></param>
 /// <param name="iParam"></param>
 private void WriteTypeAmountLines(string t_partnerCode, string t_docNo, string t_docType, string t_side,
   ref int t_lineNo, ref JournalEntryWriter t_writer, ref CommandBuilder iParam) {
  // Queues journal amount lines for one document. It picks a source table and key column from the
  // document type and runs a select, keyed by the document number, through the caller's
  // CommandBuilder. Then it sends each positive amount to the JournalEntryWriter. Every caller in
  // this class passes the same document type, the one matched by the second branch, and calls
  // SetFields on the writer first.
  string _tableName, _keyColumn, _account;
  string _docNo = string.Empty;
  string _strQry = string.Empty;
  decimal _fAmount;

  _fAmount = 0;
  _account = string.Empty;
  _tableName = string.Empty;
  _keyColumn = string.Empty;

  // Six document types map to a table and key column. The first and sixth types share the same
  // mapping. A type matching none leaves both names empty, so the query is built with empty table
  // and column names.
  if (t_docType.Equals(StringTable.att(1043495797))) {
   _tableName = StringTable.att(1043495779);
   _keyColumn = StringTable.att(1043495700);
  }
  else if (t_docType.Equals(StringTable.att(1043495000))) {
   _tableName = StringTable.att(1043495686);
   _keyColumn = StringTable.att(1043495700);
  }
  else if (t_docType.Equals(StringTable.att(1043495712))) {
   _tableName = StringTable.att(1043495725);
   _keyColumn = StringTable.att(1043489999);
  }
  else if (t_docType.Equals(StringTable.att(1043490045))) {
   _tableName = StringTable.att(1043490026);
   _keyColumn = StringTable.att(1043489922);
  }
  else if (t_docType.Equals(StringTable.att(1043489928))) {
   _tableName = StringTable.att(1043489979);
   _keyColumn = StringTable.att(1043489883);
  }
  else if (t_docType.Equals(StringTable.att(1043489494))) {
   _tableName = StringTable.att(1043495779);
   _keyColumn = StringTable.att(1043495700);
  }
  _docNo = t_docNo;
  // The table and key-column names are spliced into the query text. The document number is
  // supplied as a field of the select batch.
  _strQry = StringTable.att(1043489474) + _tableName + StringTable.att(1043489445) + _keyColumn + StringTable.att(1043489790) + _tableName;

  // Built without arguments, unlike the posting methods. It is used only to replace the account
  // for the sixth document type.
  AccountLookup _clhm = new AccountLookup();
  DataTable _dt = null;
  // The select runs on the caller's builder and returns its rows at once through GetResult, before
  // the caller's Execute. The queued writes therefore do not affect what this reads.
  iParam.StartBatch(CommandBuilder.CommandKind.Select);
  iParam.SetFilter(_strQry);
  iParam.AddField(StringTable.att(1043514066), _docNo);
  // A failed select throws, so the caller never executes its pending transaction.
  if (iParam.GetResult(ref _dt) > 0) {
   throw new InvalidOperationException();
  }

  // Every row gives an amount and an account. Rows with zero or negative amounts are skipped. For
  // the sixth type the account comes from bks with the partner code passed in; the posting methods
  // pass their customer code there.
  foreach (DataRow _dr in _dt.Rows) {
   _fAmount = ValueConverter.ToDecimal(_dr[StringTable.att(1043490056)]);
   _account = ValueConverter.ToText(_dr[StringTable.att(1043490105)]);
   if (t_docType.Equals(StringTable.att(1043489494))) {
    _account = _clhm.bks(t_partnerCode);
   }
   if (_fAmount > decimal.Zero) {
    // The line counter and the builder are passed on by reference, so any change the writer makes
    // reaches the caller's next WriteAmountLine call.
    t_writer.WriteAmountLine(_account, t_side, _fAmount, ref t_lineNo, ref iParam);
   }
  }
 }

 /// <summary>
 /// Saves a new invoice with its lines
 /// </summary>
 /// <param name="pass_parameter">encrypted request</param>
 /// <returns>result text</returns>
 public string PostInvoice(string pass_parameter) {
  CommandBuilder _iParam;
  string _ret = string.Empty;
  DataRow _drHead;
  string _strDocNo, _account;
  SalesRepository _clak;
  DataSet _dsPass;
  DataTable _dtJH, _dtJD;
  string _partnerCode;
  int _lineCount;
  decimal _rate;
  JournalEntryWriter _cldn;
  int _reqMode;
  DateTime _docDate;
  decimal _fAmount;
  string _customerCode, _goodGroup, _unit, _lineKey;

  // Uses the same numbering key string as PostDocument's _numberKey.
  SequenceNumbering _chx = new SequenceNumbering(StringTable.att(1043489669));
  _cldn = new JournalEntryWriter();
  _clak = new SalesRepository();
  new BalanceAccumulator();
  RemoteInvoker _obj = new RemoteInvoker(AppConfig.ServiceUrl);
  // The request is parsed with Json.NET here, whereas PostDocument parses it with
  // ZALVATECJsonDataset.
  _dsPass = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(_obj.DecryptText(pass_parameter, true));
  DataTable _dtPass = _dsPass.Tables[StringTable.att(1043516561)];
  // Stays -1 when the parameter table has no rows. Any mode other than AddMode skips all writing
  // and returns the header and line count text built below.
  _reqMode = -1;
  foreach (DataRow _dr in _dtPass.Rows) {
   _reqMode = ValueConverter.ToInt(_dr[StringTable.att(1043527120)]);
  }

  _dtJH = _dsPass.Tables[StringTable.att(1043488832)];
  _dtJD = _dsPass.Tables[StringTable.att(1043489061)];
  // An empty header table or line table returns its own message before any database work.
  if (_dtJH.Rows.Count == 0) {
   _ret = StringTable.att(1043526532);
   return _ret;
  }
  if (_dtJD.Rows.Count == 0) {
   _ret = StringTable.att(1043527105);
   return _ret;
  }
  // This count text is the return value only when the mode is not AddMode; the add branch
  // overwrites it.
  _ret = StringTable.att(1043489603) + _dtJH.Rows.Count.ToString() + StringTable.att(1043521293) + _dtJD.Rows.Count.ToString();

  AccountLookup _clhm = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
  if (_reqMode == ValueConverter.AddMode) {
   // Only the first header row is posted. Any further header rows are ignored.
   _drHead = _dtJH.Rows[0];
   _strDocNo = ValueConverter.ToText(_drHead[StringTable.att(1043516248)]);
   string _auditKey = ValueConverter.ToText(_drHead[StringTable.att(1043521749)]);
   string _remark = ValueConverter.ToText(_drHead[StringTable.att(1043527082)]);
   // A document number equal to a fixed StringTable value, after trimming, is replaced by a newly
   // built sequence number.
   if (_strDocNo.Trim().Equals(StringTable.att(1043527165))) {
    _strDocNo = _chx.BuildNumber();
   }
   Pelvonor.Database.XData _cxFound = new Pelvonor.Database.XData(DatabaseContext.Connection);
   // A result of 1 means the number already exists in the header table. The method then returns a
   // message containing the number and writes nothing.
   if (_cxFound.FoundOnTable(StringTable.att(1043488832), StringTable.att(1043516248), _strDocNo) == 1) {
    _ret = StringTable.att(1043489641) + _strDocNo + StringTable.att(1043489542);
    return _ret;
   }
   _docDate = ValueConverter.ToDateTime(_drHead[StringTable.att(1043514035)]);
   _partnerCode = ValueConverter.ToText(_drHead[StringTable.att(1043529480)]);
   string _memo = ValueConverter.ToText(_drHead[StringTable.att(1043514025)]);
   // bkt with a fixed key gives the account that is stored on the header and used for the counter
   // journal line.
   _account = _clhm.bkt(StringTable.att(1043492035));
   _fAmount = ValueConverter.ToDecimal(_drHead[StringTable.att(1043521976)]);

   _iParam = new CommandBuilder();
   // The transaction starts before the first batch. Every batch queued below runs only at the
   // single Execute call.
   _iParam.BeginTransaction();
   _iParam.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043488832));
   _iParam.AddField(StringTable.att(1043514066), _strDocNo);
   _iParam.AddField(StringTable.att(1043529535), ValueConverter.ToText(_drHead[StringTable.att(1043529535)]));
   _iParam.AddField(StringTable.att(1043521627), ValueConverter.ToText(_drHead[StringTable.att(1043521627)]));
   _iParam.AddField(StringTable.att(1043529518), ValueConverter.ToDateTime(_drHead[StringTable.att(1043529518)]));
   _iParam.AddField(StringTable.att(1043521749), ValueConverter.ToText(_drHead[StringTable.att(1043521749)]));
   _iParam.AddField(StringTable.att(1043492064), ValueConverter.ToText(_drHead[StringTable.att(1043492064)]));
   _iParam.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521730)]));
   _iParam.AddField(StringTable.att(1043521743), ValueConverter.ToText(_drHead[StringTable.att(1043521743)]));
   _iParam.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(_drHead[StringTable.att(1043522003)]));
   _iParam.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521943)]));
   _iParam.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521976)]));
   _iParam.AddField(StringTable.att(1043521790), ValueConverter.ToText(_drHead[StringTable.att(1043521790)]));
   _iParam.AddField(StringTable.att(1043526518), DateTime.Now);
   _iParam.AddField(StringTable.att(1043495096), _account);
   _iParam.EndBatch();

   // Starts at 0 and is incremented before use, so lines are numbered from 1.
   _lineCount = 0;
   _customerCode = ValueConverter.ToText(_drHead[StringTable.att(1043527441)]);
   foreach (DataRow _drd in _dtJD.Rows) {
    _lineCount++;
    _goodGroup = ValueConverter.ToText(_drd[StringTable.att(1043522190)]);
    _unit = ValueConverter.ToText(_drd[StringTable.att(1043522120)]);
    decimal _qty = ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]);
    string _lineAuditKey = ValueConverter.ToText(_drd[StringTable.att(1043521749)]);
    // The rate is fetched through the builder from the good group and unit, with a value of one.
    // PostDocument takes the rate from the request line instead.
    _rate = _clak.FetchScaledValue(_goodGroup, _unit, decimal.One, ref _iParam);
    // The line key joins the document number, user name, clock ticks and line count with a fixed
    // separator. The count keeps keys distinct within one call even when two rows read the same
    // tick value.
    _lineKey = _strDocNo + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + _lineCount.ToString();
    _iParam.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043489061));
    _iParam.AddField(StringTable.att(1043514087), _lineKey);
    _iParam.AddField(StringTable.att(1043527925), _lineCount);
    _iParam.AddField(StringTable.att(1043514066), _strDocNo);
    _iParam.AddField(StringTable.att(1043522190), ValueConverter.ToText(_drd[StringTable.att(1043522190)]));
    _iParam.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]));
    _iParam.AddField(StringTable.att(1043522120), ValueConverter.ToText(_drd[StringTable.att(1043522120)]));
    _iParam.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]));
    _iParam.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(_drd[StringTable.att(1043516129)]));
    _iParam.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(_drd[StringTable.att(1043521920)]));
    _iParam.AddField(StringTable.att(1043526518), DateTime.Now);
    _iParam.AddField(StringTable.att(1043522084), ValueConverter.ToText(_drd[StringTable.att(1043522084)]));
    _iParam.AddField(StringTable.att(1043495082), _rate);
    _iParam.EndBatch();
    decimal _price = ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]);
    // The sale record and the flagged stock record are queued on the same builder, so they commit
    // or fail together with the line inserts.
    _clak.QueueSaleRecord(_lineKey, _strDocNo, _docDate, _customerCode, _partnerCode, ValueConverter.ToText(_drd[StringTable.att(1043522239)]), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]), ValueConverter.ToText(_drd[StringTable.att(1043522120)]), _price, decimal.Zero, decimal.Zero, _rate, ref _iParam);
    _clak.QueueFlaggedRecord(_goodGroup, _partnerCode, _unit, _qty, _rate, _lineAuditKey, false, ref _iParam);
   }

   int _lineNo = 1;
   // SetFields must come before any amount line. Journal line numbers start at 1.
   _cldn.SetFields(_strDocNo, _docDate, _partnerCode, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), _memo);
   // The journal is written only for a positive header amount. Type amount lines go on one side,
   // then one line with the full header amount on the other side against the bkt account.
   if (Convert.ToDecimal(_fAmount) > decimal.Zero) {
    WriteTypeAmountLines(_customerCode, _strDocNo, StringTable.att(1043495000), StringTable.att(1043513410), ref _lineNo, ref _cldn, ref _iParam);
    _cldn.WriteAmountLine(_account, StringTable.att(1043513362), _fAmount, ref _lineNo, ref _iParam);
   }
   string t_errTxt = string.Empty;
   // Zero means every queued batch succeeded. Otherwise t_errTxt carries the error and is returned
   // joined to TertiaryKey.
   int i_rtc = _iParam.Execute(out t_errTxt);
   _iParam = null;
   // The audit entry is written only after a successful Execute. This method returns SecondaryKey
   // with empty text, while PostDocument returns the document number there.
   if (i_rtc == 0) {
    AuditLogger _log = new AuditLogger();
    _log.WriteStatusEntry(AuditLogger.StatusCode.Success, _auditKey, StringTable.att(1043491981), string.Empty, _strDocNo, AuditLogger.SortOrder.Insert,
      AccessChecker.bis, string.Empty, _remark, AppConfig.SystemUserName, DateTime.Now);
    _ret = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
   }
   else {
    _ret = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, t_errTxt);
   }
  }
  return _ret;
 }

 /// <summary>
 /// Returns a message when a row of the table is already used, otherwise an empty string
 /// </summary>
 /// <param name="t_dt"></param>
 /// <param name="t_kind"></param>
 /// <returns></returns>
 public string FindDuplicateValue(DataTable t_dt, string t_kind) {
  // Runs one query per row, chosen by t_kind, and returns a message naming the kind as soon as any
  // found row has a marker column equal to a fixed value. A null table gives an empty string.
  // Later rows are not checked once a match is found.
  Pelvonor.Database.XData _cx;
  string _strQry;
  string _ret = string.Empty;
  string _strDocNo;
  string _goodCode = string.Empty;
  _strDocNo = string.Empty;
  _strQry = string.Empty;
  if (t_dt == null) {
   return _ret;
  }
  foreach (DataRow _dr in t_dt.Rows) {
   // A new XData for each row, so parameters bound for one row are not carried into the next row's
   // query.
   _cx = new Pelvonor.Database.XData(DatabaseContext.Connection);
   // Each of the three kinds reads a different key from the row: the good code for the first kind,
   // the document number for the other two.
   if (t_kind == StringTable.att(1043495124)) {
    _goodCode = ValueConverter.ToText(_dr[StringTable.att(1043522239)]);
    _strQry = StringTable.att(1043495196);
    _cx.SQLCommand = _strQry;
    _cx.AddParameter(StringTable.att(1043503529), _goodCode);
   }
   else if (t_kind == StringTable.att(1043495646)) {
    _strDocNo = ValueConverter.ToText(_dr[StringTable.att(1043516248)]);
    _strQry = StringTable.att(1043492008);
    _cx.SQLCommand = _strQry;
    _cx.AddParameter(StringTable.att(1043529131), _strDocNo);
   }
   else if (t_kind == StringTable.att(1043495111)) {
    _strDocNo = ValueConverter.ToText(_dr[StringTable.att(1043516248)]);
    _strQry = StringTable.att(1043492316);
    _cx.SQLCommand = _strQry;
    _cx.AddParameter(StringTable.att(1043529131), _strDocNo);
   }
   DataTable _dtFound = null;
   _cx.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref _dtFound, true);
   foreach (DataRow _drFound in _dtFound.Rows) {
    // The first found row whose marker column equals the fixed value ends the whole check.
    if (ValueConverter.ToText(_drFound[StringTable.att(1043497247)]) == StringTable.att(1043513850)) {
     _ret = StringTable.att(1043495821) + t_kind + StringTable.att(1043495865);
     return _ret;
    }
   }
  }
  return _ret;
 }

 /// <summary>
 /// Saves a new document or the changes of an existing one
 /// </summary>
 /// <param name="pass_parameter">encrypted request</param>
 /// <returns>result text</returns>
 public string PostDocument(string pass_parameter) {
  string _ret = string.Empty;
  string _strErr = string.Empty;
  // The same key string goes to both script calls and to the sequence numbering below.
  string _numberKey = StringTable.att(1043489669);
  string _checkMsg;
  int _reqMode;
  DataSet _dsPass;
  DataTable _dtJH, _dtJD;
  AccountLookup _clhm;
  AccessChecker _access;
  string _accessMsg;

  ProcedureInvoker _invoker = new ProcedureInvoker(DatabaseContext.Connection);
  // Both scripts run against the header table with its document-number and customer columns,
  // before the request is even decrypted. If either one fails, the method returns the error with a
  // fixed prefix and posts nothing.
  if (!_invoker.TryExecuteScript(StringTable.att(1043488832), StringTable.att(1043516248), StringTable.att(1043527441), _numberKey, out _strErr)) {
   _ret = StringTable.att(1043521496) + _strErr;
   return _ret;
  }
  if (!_invoker.TryRunScript(StringTable.att(1043488832), StringTable.att(1043516248), StringTable.att(1043527441), _numberKey, out _strErr)) {
   _ret = StringTable.att(1043521496) + _strErr;
   return _ret;
  }

  SequenceNumbering _chx = new SequenceNumbering(_numberKey);
  JournalEntryWriter _cldn = new JournalEntryWriter();
  SalesRepository _clak = new SalesRepository();
  new BalanceAccumulator();
  RemoteInvoker _obj = new RemoteInvoker(AppConfig.ServiceUrl);
  // Parses the decrypted text with ZALVATECJsonDataset rather than Json.NET.
  ZALVATECJsonDataset _jsonDs = new ZALVATECJsonDataset(_obj.DecryptText(pass_parameter, true));
  _dsPass = _jsonDs.ToDataset();
  DataTable _dtPass = _dsPass.Tables[StringTable.att(1043516561)];
  // Stays -1 when there are no parameter rows. A mode that is neither AddMode nor EditMode falls
  // through both branches and returns an empty string.
  _reqMode = -1;
  foreach (DataRow _dr in _dtPass.Rows) {
   _reqMode = ValueConverter.ToInt(_dr[StringTable.att(1043527120)]);
  }

  _dtJH = _dsPass.Tables[StringTable.att(1043488832)];
  _dtJD = _dsPass.Tables[StringTable.att(1043489061)];
  if (_dtJH.Rows.Count == 0) {
   _ret = StringTable.att(1043526532);
   return _ret;
  }
  if (_dtJD.Rows.Count == 0) {
   _ret = StringTable.att(1043527105);
   return _ret;
  }
  // Both duplicate checks run on the request lines before the mode is read. The first non-empty
  // message is returned unchanged, and nothing is written.
  _checkMsg = FindDuplicateValue(_dtJD, StringTable.att(1043495124));
  if (_checkMsg != string.Empty) {
   _ret = _checkMsg;
   return _ret;
  }
  _checkMsg = FindDuplicateValue(_dtJD, StringTable.att(1043495111));
  if (_checkMsg != string.Empty) {
   _ret = _checkMsg;
   return _ret;
  }

  _clhm = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
  _access = new AccessChecker();
  _accessMsg = string.Empty;

  if (_reqMode == ValueConverter.AddMode) {
   //new document
   if (!_access.HasAccess(StringTable.att(1043492115), AccessChecker.PostingMode.Create, out _accessMsg)) {
    _ret = StringTable.att(1043521496) + _accessMsg;
    return _ret;
   }
   DataRow _drHead = _dtJH.Rows[0];
   string _strDocNo = ValueConverter.ToText(_drHead[StringTable.att(1043516248)]);
   // A document number equal to a fixed StringTable value, after trimming, is replaced by a newly
   // built sequence number, the same rule PostInvoice uses.
   if (_strDocNo.Trim().Equals(StringTable.att(1043527165))) {
    _strDocNo = _chx.BuildNumber();
   }
   Pelvonor.Database.XData _cxFound = new Pelvonor.Database.XData(DatabaseContext.Connection);
   // A result of 1 means the number already exists in the header table. The method then returns a
   // message containing the number and writes nothing.
   if (_cxFound.FoundOnTable(StringTable.att(1043488832), StringTable.att(1043516248), _strDocNo) == 1) {
    _ret = StringTable.att(1043489641) + _strDocNo + StringTable.att(1043489542);
    return _ret;
   }
   DateTime _docDate = ValueConverter.ToDateTime(_drHead[StringTable.att(1043514035)]);
   // When the ServerDate right is granted, the request date is replaced by the date read from the
   // server. Sale records and the journal then use that date.
   if (_access.HasAccess(StringTable.att(1043492115), AccessChecker.PostingMode.ServerDate, out _accessMsg)) {
    _docDate = _clak.ReadServerDate();
   }
   string _partnerCode = ValueConverter.ToText(_drHead[StringTable.att(1043529480)]);
   string _memo = ValueConverter.ToText(_drHead[StringTable.att(1043514025)]);
   string _account = _clhm.bkt(StringTable.att(1043492035));
   decimal _fAmount = ValueConverter.ToDecimal(_drHead[StringTable.att(1043521976)]);
   string _auditKey = ValueConverter.ToText(_drHead[StringTable.att(1043521749)]);
   string _remark = ValueConverter.ToText(_drHead[StringTable.att(1043527082)]);

   CommandBuilder _iParam = new CommandBuilder();
   _iParam.BeginTransaction();
   _iParam.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043488832));
   _iParam.AddField(StringTable.att(1043514066), _strDocNo);
   _iParam.AddField(StringTable.att(1043529535), ValueConverter.ToText(_drHead[StringTable.att(1043529535)]));
   _iParam.AddField(StringTable.att(1043521627), ValueConverter.ToText(_drHead[StringTable.att(1043521627)]));
   // Unlike PostInvoice, this field falls back to a fixed default through ValueOrDefault instead
   // of a DateTime conversion.
   _iParam.AddField(StringTable.att(1043529518), ValueConverter.ValueOrDefault(_drHead[StringTable.att(1043529518)], StringTable.att(1043492098)));
   _iParam.AddField(StringTable.att(1043521749), ValueConverter.ToText(_drHead[StringTable.att(1043521749)]));
   _iParam.AddField(StringTable.att(1043492064), ValueConverter.ToText(_drHead[StringTable.att(1043492064)]));
   _iParam.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521730)]));
   _iParam.AddField(StringTable.att(1043521743), ValueConverter.ToText(_drHead[StringTable.att(1043521743)]));
   _iParam.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(_drHead[StringTable.att(1043522003)]));
   _iParam.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521943)]));
   _iParam.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521976)]));
   _iParam.AddField(StringTable.att(1043495096), _account);
   _iParam.AddField(StringTable.att(1043521790), ValueConverter.ToText(_drHead[StringTable.att(1043521790)]));
   _iParam.AddField(StringTable.att(1043526518), DateTime.Now);
   _iParam.AddField(StringTable.att(1043527082), _remark);
   _iParam.EndBatch();

   int _lineCount = 0;
   string _customerCode = ValueConverter.ToText(_drHead[StringTable.att(1043527441)]);
   foreach (DataRow _drd in _dtJD.Rows) {
    _lineCount++;
    string _goodGroup = ValueConverter.ToText(_drd[StringTable.att(1043522190)]);
    string _unit = ValueConverter.ToText(_drd[StringTable.att(1043522120)]);
    decimal _qty = ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]);
    string _lineAuditKey = ValueConverter.ToText(_drd[StringTable.att(1043521749)]);
    // The rate is taken from a request line column, not looked up as PostInvoice does.
    decimal _rate = ValueConverter.ToDecimal(_drd[StringTable.att(1043492152)]);
    // Line keys have the same form as in PostInvoice: document number, user, ticks and line count,
    // joined by a fixed separator.
    string _lineKey = _strDocNo + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + _lineCount.ToString();
    _iParam.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043489061));
    _iParam.AddField(StringTable.att(1043514087), _lineKey);
    _iParam.AddField(StringTable.att(1043527925), _lineCount);
    _iParam.AddField(StringTable.att(1043514066), _strDocNo);
    _iParam.AddField(StringTable.att(1043522190), ValueConverter.ToText(_drd[StringTable.att(1043522190)]));
    _iParam.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]));
    _iParam.AddField(StringTable.att(1043522120), ValueConverter.ToText(_drd[StringTable.att(1043522120)]));
    _iParam.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]));
    _iParam.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(_drd[StringTable.att(1043516129)]));
    _iParam.AddField(StringTable.att(1043526518), DateTime.Now);
    _iParam.AddField(StringTable.att(1043522084), ValueConverter.ToText(_drd[StringTable.att(1043522084)]));
    _iParam.AddField(StringTable.att(1043495082), _rate);
    _iParam.EndBatch();
    decimal _price = ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]);
    _clak.QueueSaleRecord(_lineKey, _strDocNo, _docDate, _customerCode, _partnerCode, ValueConverter.ToText(_drd[StringTable.att(1043522239)]), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]), ValueConverter.ToText(_drd[StringTable.att(1043522120)]), _price, decimal.Zero, decimal.Zero, _rate, ref _iParam);
    _clak.QueueFlaggedRecord(_goodGroup, _partnerCode, _unit, _qty, _rate, _lineAuditKey, false, ref _iParam);
   }

   int _lineNo = 1;
   _cldn.SetFields(_strDocNo, _docDate, _partnerCode, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), _memo);
   // Journal lines follow the same rule as PostInvoice: only a positive header amount writes type
   // lines and the counter account line.
   if (Convert.ToDecimal(_fAmount) > decimal.Zero) {
    WriteTypeAmountLines(_customerCode, _strDocNo, StringTable.att(1043495000), StringTable.att(1043513410), ref _lineNo, ref _cldn, ref _iParam);
    _cldn.WriteAmountLine(_account, StringTable.att(1043513362), _fAmount, ref _lineNo, ref _iParam);
   }
   string t_errTxt = string.Empty;
   int i_rtc = _iParam.Execute(out t_errTxt);
   _iParam = null;
   if (i_rtc == 0) {
    AuditLogger _log = new AuditLogger();
    _log.WriteStatusEntry(AuditLogger.StatusCode.Success, _auditKey, StringTable.att(1043491981), string.Empty, _strDocNo, AuditLogger.SortOrder.Insert,
      AccessChecker.bis, string.Empty, _remark, AppConfig.SystemUserName, DateTime.Now);
    // On success the reply carries the document number, which may be a newly generated one.
    _ret = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, _strDocNo);
   }
   else {
    _ret = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, t_errTxt);
   }
  }
  else if (_reqMode == ValueConverter.EditMode) {
   //changed document
   if (!_access.HasAccess(StringTable.att(1043492115), AccessChecker.PostingMode.Edit, out _accessMsg)) {
    _ret = StringTable.att(1043521496) + _accessMsg;
    return _ret;
   }
   JsonQueryService _query = new JsonQueryService(DatabaseContext.Connection);
   DataRow _drHead = _dtJH.Rows[0];
   string _strDocNo = ValueConverter.ToText(_drHead[StringTable.att(1043516248)]);
   // The original number locates the stored header and lines. The new number in the
   // document-number field is written into them, so an edit can renumber the document.
   string _orgDocNo = ValueConverter.ToText(_drHead[StringTable.att(1043526991)]);
   bool _statusPending = ValueConverter.ToBoolean(_drHead[StringTable.att(1043495015)]);
   DateTime _docDate = ValueConverter.ToDateTime(_drHead[StringTable.att(1043514035)]);
   string _partnerCode = ValueConverter.ToText(_drHead[StringTable.att(1043529480)]);
   string _memo = ValueConverter.ToText(_drHead[StringTable.att(1043514025)]);
   // A non-empty result from FindPriorEntry for the original number and date is returned as is,
   // before anything is queued.
   _ret = _query.FindPriorEntry(_orgDocNo, _docDate);
   if (_ret != string.Empty) {
    return _ret;
   }
   string _account = _clhm.bkt(StringTable.att(1043492035));
   decimal _fAmount = ValueConverter.ToDecimal(_drHead[StringTable.att(1043521976)]);
   string _auditKey = ValueConverter.ToText(_drHead[StringTable.att(1043521749)]);
   string _remark = ValueConverter.ToText(_drHead[StringTable.att(1043527082)]);

   CommandBuilder _iParam = new CommandBuilder();
   _iParam.BeginTransaction();
   _iParam.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043488832));
   _iParam.AddField(StringTable.att(1043514066), _strDocNo);
   _iParam.AddField(StringTable.att(1043529535), ValueConverter.ToText(_drHead[StringTable.att(1043529535)]));
   _iParam.AddField(StringTable.att(1043521627), ValueConverter.ToText(_drHead[StringTable.att(1043521627)]));
   _iParam.AddField(StringTable.att(1043529518), ValueConverter.ValueOrDefault(_drHead[StringTable.att(1043529518)], StringTable.att(1043492098)));
   _iParam.AddField(StringTable.att(1043521749), ValueConverter.ToText(_drHead[StringTable.att(1043521749)]));
   _iParam.AddField(StringTable.att(1043492064), ValueConverter.ToText(_drHead[StringTable.att(1043492064)]));
   _iParam.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521730)]));
   _iParam.AddField(StringTable.att(1043521743), ValueConverter.ToText(_drHead[StringTable.att(1043521743)]));
   _iParam.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(_drHead[StringTable.att(1043522003)]));
   _iParam.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521943)]));
   _iParam.AddField(StringTable.att(1043495096), _account);
   _iParam.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(_drHead[StringTable.att(1043521976)]));
   _iParam.AddField(StringTable.att(1043521886), ValueConverter.ToText(_drHead[StringTable.att(1043521886)]));
   _iParam.AddField(StringTable.att(1043526518), DateTime.Now);
   // The update matches the header by the original number, not by the new one.
   _iParam.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), _orgDocNo, string.Empty);
   _iParam.EndBatch();

   string _customerCode = ValueConverter.ToText(_drHead[StringTable.att(1043527441)]);
   // The stored lines are loaded by the original number. If this fails, the method returns before
   // Execute, so none of the batches queued so far run.
   Pelvonor.Database.XData _cxOld = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = StringTable.att(1043492142) };
   _cxOld.AddParameter(StringTable.att(1043515707), _orgDocNo);
   DataTable _dtOld = null;
   if (_cxOld.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref _dtOld, out _strErr, true) > 0) {
    return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, _strErr);
   }

   //lines that are no longer sent are reversed and removed
   if (_dtOld != null) {
    foreach (DataRow _drOld in _dtOld.Rows) {
     string _oldLineKey = ValueConverter.ToText(_drOld[StringTable.att(1043514087)]);
     // A stored line whose key is not among the request lines' keys gets three queued steps: a
     // flagged record with the negated quantity (stored 5 gives -5), removal of its related
     // records, and deletion of the line row.
     if (ValueConverter.IndexOfRow(_dtJD, StringTable.att(1043514087), _oldLineKey) == -1) {
      string _oldAuditKey = ValueConverter.ToText(_drOld[StringTable.att(1043521749)]);
      decimal _oldRate = ValueConverter.ToDecimal(_drOld[StringTable.att(1043495082)]);
      _clak.QueueFlaggedRecord(ValueConverter.ToText(_drOld[StringTable.att(1043522190)]), _partnerCode, ValueConverter.ToText(_drOld[StringTable.att(1043522120)]), decimal.MinusOne * ValueConverter.ToDecimal(_drOld[StringTable.att(1043521770)]), _oldRate, _oldAuditKey, false, ref _iParam);
      _clak.QueueRemovalByKind(_oldLineKey, _strDocNo, _customerCode, SalesRepository.LookupKind.Line, ref _iParam);
      _iParam.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043489061));
      _iParam.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), _oldLineKey, string.Empty);
      _iParam.EndBatch();
     }
    }
   }

   // Starts at 1 and is incremented at the end of every pass, unchanged rows included, so the kept
   // lines are renumbered 1, 2, 3 in request order.
   int _lineCount = 1;
   foreach (DataRow _drd in _dtJD.Rows) {
    string _lineKey = ValueConverter.ToText(_drd[StringTable.att(1043527328)]);
    // A status column picks the case. One fixed value marks a changed line and another an added
    // line; anything else is treated as unchanged.
    if (ValueConverter.ToText(_drd[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260))) {
     //changed line
     DataRow _drOld = ValueConverter.FindRow(_dtOld, StringTable.att(1043514087), _lineKey);
     string _oldGoodGroup = ValueConverter.ToText(_drOld[StringTable.att(1043522190)]);
     string _oldUnit = ValueConverter.ToText(_drOld[StringTable.att(1043522120)]);
     string _newUnit = ValueConverter.ToText(_drd[StringTable.att(1043522120)]);
     decimal _oldQty = ValueConverter.ToDecimal(_drOld[StringTable.att(1043521770)]);
     decimal _newQty = ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]);
     string _lineAuditKey = ValueConverter.ToText(_drd[StringTable.att(1043521749)]);
     decimal _newRate = ValueConverter.ToDecimal(_drd[StringTable.att(1043495082)]);
     decimal _oldRate = ValueConverter.ToDecimal(_drOld[StringTable.att(1043495082)]);
     _iParam.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043489061));
     _iParam.AddField(StringTable.att(1043514087), _lineKey);
     _iParam.AddField(StringTable.att(1043527925), ValueConverter.ToText(_drd[StringTable.att(1043527925)]));
     _iParam.AddField(StringTable.att(1043514066), _strDocNo);
     _iParam.AddField(StringTable.att(1043522190), ValueConverter.ToText(_drd[StringTable.att(1043522190)]));
     _iParam.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]));
     _iParam.AddField(StringTable.att(1043522120), ValueConverter.ToText(_drd[StringTable.att(1043522120)]));
     _iParam.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]));
     _iParam.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(_drd[StringTable.att(1043516129)]));
     _iParam.AddField(StringTable.att(1043526518), DateTime.Now);
     _iParam.AddField(StringTable.att(1043522084), ValueConverter.ToText(_drd[StringTable.att(1043522084)]));
     _iParam.AddField(StringTable.att(1043495082), ValueConverter.ToDecimal(_drd[StringTable.att(1043495082)]));
     _iParam.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), _lineKey, string.Empty);
     _iParam.EndBatch();
     decimal _price = ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]);
     // Changed lines queue QueueTaxedSaleRecord, while added lines queue QueueSaleRecord.
     _clak.QueueTaxedSaleRecord(_lineKey, _strDocNo, _docDate, _customerCode, _partnerCode, ValueConverter.ToText(_drd[StringTable.att(1043522239)]), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]), ValueConverter.ToText(_drd[StringTable.att(1043522120)]), _price, decimal.Zero, decimal.Zero, _newRate, ref _iParam);
     // Reverses the old stock and books the new stock in one call. An old quantity of 5 and a new
     // one of 8 pass -5 with the old group, unit and rate, and 8 with the new unit and rate.
     _clak.QueueFlaggedDetailRecord(_oldGoodGroup, _partnerCode, _oldUnit, decimal.MinusOne * _oldQty, _oldRate, _partnerCode, _newUnit, _newQty, _newRate, _lineAuditKey, false, ref _iParam);
    }
    else if (ValueConverter.ToText(_drd[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240))) {
     //added line
     string _goodGroup = ValueConverter.ToText(_drd[StringTable.att(1043522190)]);
     string _unit = ValueConverter.ToText(_drd[StringTable.att(1043522120)]);
     decimal _qty = ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]);
     string _lineAuditKey = ValueConverter.ToText(_drd[StringTable.att(1043521749)]);
     decimal _rate = ValueConverter.ToDecimal(_drd[StringTable.att(1043495082)]);
     // Added lines get a new key of the same form as in the add branch, using the running line
     // count.
     string _newLineKey = _strDocNo + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + _lineCount.ToString();
     _iParam.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.att(1043489061));
     _iParam.AddField(StringTable.att(1043514087), _newLineKey);
     _iParam.AddField(StringTable.att(1043527925), _lineCount);
     _iParam.AddField(StringTable.att(1043514066), _strDocNo);
     _iParam.AddField(StringTable.att(1043522190), ValueConverter.ToText(_drd[StringTable.att(1043522190)]));
     _iParam.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]));
     _iParam.AddField(StringTable.att(1043522120), ValueConverter.ToText(_drd[StringTable.att(1043522120)]));
     _iParam.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]));
     _iParam.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(_drd[StringTable.att(1043516129)]));
     _iParam.AddField(StringTable.att(1043526518), DateTime.Now);
     _iParam.AddField(StringTable.att(1043522084), ValueConverter.ToText(_drd[StringTable.att(1043522084)]));
     _iParam.AddField(StringTable.att(1043495082), _rate);
     _iParam.EndBatch();
     decimal _price = ValueConverter.ToDecimal(_drd[StringTable.att(1043522150)]);
     _clak.QueueSaleRecord(_newLineKey, _strDocNo, _docDate, _customerCode, _partnerCode, ValueConverter.ToText(_drd[StringTable.att(1043522239)]), ValueConverter.ToDecimal(_drd[StringTable.att(1043521770)]), ValueConverter.ToText(_drd[StringTable.att(1043522120)]), _price, decimal.Zero, decimal.Zero, _rate, ref _iParam);
     _clak.QueueFlaggedRecord(_goodGroup, _partnerCode, _unit, _qty, _rate, _lineAuditKey, false, ref _iParam);
    }
    else {
     //unchanged line, the line number and the document number are renewed
     _iParam.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043489061));
     _iParam.AddField(StringTable.att(1043527925), _lineCount);
     _iParam.AddField(StringTable.att(1043514066), _strDocNo);
     _iParam.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), _lineKey, string.Empty);
     _iParam.EndBatch();
     // The date update is queued only for the first unchanged line, because the flag is cleared
     // right after. At most one such update happens per call.
     if (_statusPending) {
      _clak.QueueDateUpdate(_docDate, _lineKey, _strDocNo, ref _iParam);
      _statusPending = false;
     }
    }
    _lineCount++;
   }

   int _lineNo = 1;
   _cldn.SetFields(_strDocNo, _docDate, _partnerCode, JournalEntryWriter.PaymentType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), _memo);
   // Queued with the original number and the partner before the new journal lines. The delete path
   // also calls WriteTwoFieldRecord, there with the user name.
   _cldn.WriteTwoFieldRecord(_orgDocNo, _partnerCode, ref _iParam);
   if (Convert.ToDecimal(_fAmount) > decimal.Zero) {
    WriteTypeAmountLines(_customerCode, _strDocNo, StringTable.att(1043495000), StringTable.att(1043513410), ref _lineNo, ref _cldn, ref _iParam);
    _cldn.WriteAmountLine(_account, StringTable.att(1043513362), _fAmount, ref _lineNo, ref _iParam);
   }
   string t_errTxt = string.Empty;
   int i_rtc = _iParam.Execute(out t_errTxt);
   _iParam = null;
   // On success the audit entry records an update with its own action text, and the reply carries
   // the possibly new document number.
   if (i_rtc == 0) {
    AuditLogger _log = new AuditLogger();
    _log.WriteStatusEntry(AuditLogger.StatusCode.Success, _auditKey, StringTable.att(1043492377), string.Empty, _strDocNo, AuditLogger.SortOrder.Update,
      AccessChecker.bis, string.Empty, _remark, AppConfig.SystemUserName, DateTime.Now);
    _ret = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, _strDocNo);
   }
   else {
    _ret = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, t_errTxt);
   }
  }
  return _ret;
 }

 /// <summary>
 /// Queues the reversal of the stock quantities of a document
 /// </summary>
 /// <param name="t_DocumentNo"></param>
 /// <param name="iParam"></param>
 private void QueueStockReversal(string t_DocumentNo, ref CommandBuilder iParam) {
  // Queues a negated flagged stock record for each row stored for the document; a quantity of 4 is
  // queued as -4. A failed query or a null table queues nothing and returns silently, so the
  // caller's deletion still goes ahead.
  DataTable _dt;
  SalesRepository _clak = new SalesRepository();
  string _strQry = StringTable.att(1043492406);
  Pelvonor.Database.XData _cx = new Pelvonor.Database.XData(DatabaseContext.Connection) { SQLCommand = _strQry };
  _cx.AddParameter(StringTable.att(1043515707), t_DocumentNo);
  _dt = null;
  // The rows are read at once through XData, before the caller's Execute deletes them.
  if (_cx.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref _dt, true) > 0) {
   return;
  }
  if (_dt == null) {
   return;
  }
  foreach (DataRow _dr in _dt.Rows) {
   string _refGoodCode = ValueConverter.ToText(_dr[StringTable.att(1043522239)]);
   decimal _fQty = ValueConverter.ToDecimal(_dr[StringTable.att(1043513866)]);
   decimal _rate = ValueConverter.ToDecimal(_dr[StringTable.att(1043495082)]);
   _clak.QueueFlaggedRecord(_refGoodCode, ValueConverter.ToText(_dr[StringTable.att(1043521608)]), ValueConverter.ToText(_dr[StringTable.att(1043522171)]), decimal.MinusOne * _fQty, _rate, ValueConverter.ToText(_dr[StringTable.att(1043521749)]), false, ref iParam);
  }
 }

 /// <summary>
 /// Deletes the requested documents and returns those that failed
 /// </summary>
 /// <param name="pass_parameter">encrypted request</param>
 /// <returns>encrypted result</returns>
 public string ImportLedgerRecords(string pass_parameter) {
  string _strDocNo;
  CommandBuilder _iParam;
  DataTable _dtErr;
  string _ret;
  DataRow _drErr;
  string _numberKey;
  string _json = string.Empty;
  SalesRepository _clak = new SalesRepository();
  // The reply holds one table listing the documents whose deletion failed, with number, status and
  // error text.
  DataSet _dsResult = new DataSet(StringTable.att(1043516645));
  RemoteInvoker _obj = new RemoteInvoker(AppConfig.ServiceUrl);
  DataSet _dsPass = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(_obj.DecryptText(pass_parameter, true));
  DataTable _dtDoc = _dsPass.Tables[StringTable.att(1043527194)];
  _dtErr = new DataTable(StringTable.att(1043527177));
  _dtErr.Columns.Add(StringTable.att(1043516248));
  _dtErr.Columns.Add(StringTable.att(1043527249));
  _dtErr.Columns.Add(StringTable.att(1043527210));
  // The duplicate check uses the third kind on the document rows. Any message is returned
  // unencrypted, before any document is touched.
  _ret = FindDuplicateValue(_dtDoc, StringTable.att(1043495646));
  if (_ret != string.Empty) {
   return _ret;
  }
  // Each document gets its own builder and its own Execute. A failure on one is recorded and the
  // loop goes on, but a non-empty outstanding message returns at once, and the documents already
  // processed stay deleted.
  foreach (DataRow _dr in _dtDoc.Rows) {
   _strDocNo = ValueConverter.ToText(_dr[StringTable.att(1043516248)]);
   _numberKey = StringTable.att(1043489669);
   string _remark = ValueConverter.ToText(_dr[StringTable.att(1043527082)]);
   _ret = _clak.BuildOutstandingMessage(string.Empty, _strDocNo, _numberKey, string.Empty);
   if (_ret != string.Empty) {
    return _ret;
   }
   _iParam = new CommandBuilder();
   // Order of queued work: stock reversal, then removal of related records by document, then the
   // line rows, and the header row last.
   QueueStockReversal(_strDocNo, ref _iParam);
   _clak.QueueRemovalByKind(string.Empty, _strDocNo, _numberKey, SalesRepository.LookupKind.Document, ref _iParam);
   _iParam.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043489061));
   _iParam.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), _strDocNo, string.Empty);
   _iParam.EndBatch();
   _iParam.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043488832));
   _iParam.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), _strDocNo, string.Empty);
   _iParam.EndBatch();
   JournalEntryWriter _cldn = new JournalEntryWriter();
   // WriteTwoFieldRecord is queued with the document number and the user name, in the same Execute
   // as the deletes.
   _cldn.WriteTwoFieldRecord(_strDocNo, AppConfig.SystemUserName, ref _iParam);
   string t_errTxt = string.Empty;
   int i_rtc = _iParam.Execute(out t_errTxt);
   _iParam = null;
   // Success writes a delete audit entry keyed by the numbering key. Failure adds an error row
   // with status 1 and the Execute error text.
   if (i_rtc == 0) {
    AuditLogger _log = new AuditLogger();
    _log.WriteStatusEntry(AuditLogger.StatusCode.Success, _numberKey, StringTable.att(1043492638), string.Empty, _strDocNo, AuditLogger.SortOrder.Delete,
      AccessChecker.bis, string.Empty, _remark, AppConfig.SystemUserName, DateTime.Now);
   }
   else {
    _drErr = _dtErr.NewRow();
    _drErr[StringTable.att(1043516248)] = _strDocNo;
    _drErr[StringTable.att(1043527249)] = 1;
    _drErr[StringTable.att(1043527210)] = t_errTxt;
    _dtErr.Rows.Add(_drErr);
   }
  }
  // Only the error table is returned. It is empty when every document was deleted, and it is
  // encrypted and prefixed like the other read replies.
  _dsResult.Tables.Add(_dtErr);
  _json = Newtonsoft.Json.JsonConvert.SerializeObject(_dsResult, Newtonsoft.Json.Formatting.Indented);
  {
   string _strJSON = _obj.EncryptText(_json, true);
   return StringTable.att(1043516894) + _strJSON;
  }
 }

 #endregion DocumentPoster method
}
#endregion DocumentPoster
