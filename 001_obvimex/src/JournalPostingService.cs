/*
 * Handles encrypted JSON requests for a set of header records and their lines. Each public entry
 * point decrypts its payload with RemoteInvoker, reads its parameters from named tables, and then
 * does one of two things: it runs parameterized queries on DatabaseContext.Connection, or it
 * queues command batches on a CommandBuilder. It answers with a fixed prefix plus re-encrypted
 * JSON, or with a TextConstants error string. The read methods add one result table per query to a
 * single DataSet. The posting methods check scripts and access, queue the header, line and journal
 * batches, run them in one Execute, and write an audit entry only after a 0 result. Instance
 * fields carry paging and rate/mode/amount state between AccumulateTotals, CalculateAmounts and
 * the posting code, so values persist across calls on one instance.
 */
using obvimex;
using System;
using System.Data;

using Newtonsoft.Json;
using Pelvonor.Database;

using obvimex.Utils;


/// <summary>
/// Kept as an instance class because the fields below are written by one method and read by another
/// during a call, and whatever a call leaves in them stays there for the next call on the same
/// instance.
/// </summary>
internal sealed class JournalPostingService
{
  /// <summary>
  /// Page total from the last GetPagedRecords call; it is written there and not read by any method
  /// in this class.
  /// </summary>
  private long pageCount;

  /// <summary>
  /// Zero-based page requested by the caller. GetPagedRecords loads it from the request and resets
  /// it to 0 when it points past the last page.
  /// </summary>
  private int pageIndex;

  /// <summary>
  /// Computed amounts, one per slot, filled by CalculateAmounts. A slot whose mode is 0 keeps
  /// whatever value it already held. Of the four, only amount1 is written into the header rows by
  /// the posting methods.
  /// </summary>
  private decimal amount1;

  private decimal amount2;

  private decimal amount3;

  private decimal amount4;

  /// <summary>
  /// Mode per slot, filled by reference through AccumulateTotals. In CalculateAmounts, 2 computes
  /// the amount once from the header total, 1 accumulates it over the source rows, and 3 sums
  /// GetScaledValue per row. Any other non-zero value only clears the amount.
  /// </summary>
  private int mode1;

  private int mode2;

  private int mode3;

  private int mode4;

  /// <summary>
  /// Value type per slot. A value of 1 treats the rate as a percentage. In mode 2 any other value
  /// uses the rate as a flat amount. In mode 1 only a value of 2 adds the flat rate, and other
  /// values add nothing.
  /// </summary>
  private int valueType1;

  private int valueType2;

  private int valueType3;

  private int valueType4;

  /// <summary>
  /// Rates per slot, filled by reference through AccumulateTotals before CalculateAmounts reads
  /// them.
  /// </summary>
  private decimal rate1;

  private decimal rate2;

  private decimal rate3;

  private decimal rate4;

  /// <summary>
  /// Codes passed in as the first four arguments of AccumulateTotals. They start as empty strings
  /// and no method in this class assigns them.
  /// </summary>
  private string code1 = string.Empty;

  private string code2 = string.Empty;

  private string code3 = string.Empty;

  private string code4 = string.Empty;

  public JournalPostingService()
  {
  }

  /// <summary>
  /// Returns one page of rows plus a paging summary. A count query and a data query share the same
  /// filter text and parameters. The count fixes how many pages exist, and the data query is then
  /// given PageSize and pageIndex * PageSize. A query error returns the DefaultKey error text
  /// unencrypted. Success returns a fixed prefix plus the encrypted JSON of a DataSet holding the
  /// info table and the page table.
  /// </summary>
  public string GetPagedRecords(string payload)
  {
    string filterClause;
    string reportDate;
    string dataQuery;
    DataTable infoTable;
    long recordCount;
    long pages;
    DataRow infoRow;
    string countQuery;
    DataTable resultTable;
    DataSet resultSet;
    string outlet;
    string errorText = string.Empty;
    dataQuery = string.Empty;
    countQuery = string.Empty;
    string json = string.Empty;
    // Default report type for a request with no rows; it decides below whether the two extra
    // filter fragments are appended.
    string reportType = StringTable.att(1043513665);
    recordCount = 0L;
    pages = 0L;
    resultSet = new DataSet(StringTable.att(1043516645));
    // The same RemoteInvoker decrypts the request and later encrypts the response.
    RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
    // The request must contain a table under this name. The DataSet table indexer returns null for
    // an unknown name, so the loop below would have no table to walk.
    DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true)).Tables[StringTable.att(1043516561)];
    reportDate = string.Empty;
    outlet = string.Empty;
    // Each row overwrites all four values, so with several rows only the last one counts. With no
    // rows the defaults set above stay in place.
    foreach (DataRow row in requestTable.Rows)
    {
      reportType = ValueConverter.ToText(row[StringTable.att(1043582323)]);
      reportDate = ValueConverter.ToText(row[StringTable.att(1043517217)]);
      outlet = ValueConverter.ToText(row[StringTable.att(1043582305)]);
      // Stored in the field rather than a local because the clamp and the offset below both read
      // and update the field.
      this.pageIndex = ValueConverter.ToInt(row[StringTable.att(1043515603)]);
    }
    // The filter is built once and appended to both queries, so the count covers exactly the rows
    // the data query can page through.
    filterClause = string.Empty;
    dataQuery = StringTable.att(1043551640);
    countQuery = StringTable.att(1043551945);
    filterClause = StringTable.att(1043582948);
    filterClause = string.Concat(filterClause, StringTable.att(1043582731));
    filterClause = string.Concat(filterClause, StringTable.att(1043551842));
    // Only this report type narrows the filter with two more fragments. Any other value, including
    // the default, uses just the three base fragments.
    if (reportType.Equals(StringTable.att(1043517263)))
    {
      filterClause = string.Concat(filterClause, StringTable.att(1043581152));
      filterClause = string.Concat(filterClause, StringTable.att(1043551748));
    }
    dataQuery = string.Concat(dataQuery, filterClause);
    countQuery = string.Concat(countQuery, filterClause);
    // Each query gets its own XData with its own command text and parameter set, which is why the
    // same six parameters are added again for the data query below.
    XData countData = new XData(DatabaseContext.Connection);
    resultTable = null;
    countData.SQLCommand = countQuery;
    countData.AddParameter(StringTable.att(1043581011), outlet);
    // The report date is bound under four parameter names, each time wrapped on both sides by the
    // same fixed text, so the filter can refer to it in four places.
    countData.AddParameter(StringTable.att(1043529131), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    countData.AddParameter(StringTable.att(1043479835), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    countData.AddParameter(StringTable.att(1043580419), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    countData.AddParameter(StringTable.att(1043529048), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    countData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
    // A result greater than 0 is treated as failure. The method stops here and returns errorText
    // after the DefaultKey prefix instead of encrypted JSON.
    if (countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref resultTable, out errorText, true) > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
    }
    // An empty count result leaves recordCount at 0, which gives zero pages below.
    if (resultTable.Rows.Count > 0)
    {
      // The count is read by column name from the first row and converted to long.
      recordCount = Convert.ToInt64(resultTable.Rows[0][StringTable.att(1043516129)]);
    }
    // Ceiling division of records by page size. For example, 45 records with PageSize 20 give 45 %
    // 20 = 5, so pages = 2 + 1 = 3. Exactly 40 records give 40 / 20 = 2 pages.
    if (recordCount % AppConfig.PageSize == 0L)
    {
      pages = recordCount / AppConfig.PageSize;
    }
    else
    {
      pages = recordCount / AppConfig.PageSize + 1L;
    }
    this.pageCount = pages;
    // Clamps an out-of-range page back to the first. With 3 pages, a pageIndex of 3 gives 3 + 1 =
    // 4 > 3, so it becomes 0. With zero records pages is 0, so any index of 0 or more resets to 0.
    if (this.pageIndex + 1 > pages)
    {
      this.pageIndex = 0;
    }
    // The info table reuses the request table's name. It reports the date, the record count, the
    // clamped page index and the page count, so the caller can see when its requested page was
    // replaced.
    infoTable = new DataTable(StringTable.att(1043516561));
    infoTable.Columns.Add(StringTable.att(1043516141));
    infoTable.Columns.Add(StringTable.att(1043516056), typeof(long));
    infoTable.Columns.Add(StringTable.att(1043515603), typeof(int));
    infoTable.Columns.Add(StringTable.att(1043516041), typeof(long));
    infoRow = infoTable.NewRow();
    infoRow[StringTable.att(1043516141)] = reportDate;
    infoRow[StringTable.att(1043516056)] = recordCount;
    infoRow[StringTable.att(1043515603)] = this.pageIndex;
    infoRow[StringTable.att(1043516041)] = pages;
    infoTable.Rows.Add(infoRow);
    resultSet.Tables.Add(infoTable);
    // Only the data query gets this trailing fragment and the size and position values; the count
    // query above ran on the filter alone.
    dataQuery = string.Concat(dataQuery, StringTable.att(1043580995));
    // PageSize and pageIndex * PageSize are written into the command text as numbers rather than
    // bound as parameters. With pageIndex 2 and PageSize 20, the second number is 40.
    dataQuery = string.Concat(new string[] { dataQuery, StringTable.att(1043525962), AppConfig.PageSize.ToString(), StringTable.att(1043516075), (this.pageIndex * AppConfig.PageSize).ToString(), StringTable.att(1043521293) });
    XData pageData = new XData(DatabaseContext.Connection);
    // Resetting resultTable makes the page query fill a new table instead of the count result.
    resultTable = null;
    pageData.SQLCommand = dataQuery;
    pageData.AddParameter(StringTable.att(1043581011), outlet);
    pageData.AddParameter(StringTable.att(1043529131), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    pageData.AddParameter(StringTable.att(1043479835), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    pageData.AddParameter(StringTable.att(1043580419), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    pageData.AddParameter(StringTable.att(1043529048), string.Concat(StringTable.att(1043515688), reportDate, StringTable.att(1043515688)));
    pageData.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
    if (pageData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref resultTable, out errorText, true) > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
    }
    // Added after the info table, so the JSON lists the summary first and the page rows second.
    resultSet.Tables.Add(resultTable);
    // The whole DataSet is serialized as indented JSON, encrypted, and returned after a fixed
    // marker.
    json = JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);
    {
      string encrypted = remoteInvoker.EncryptText(json, true);
      return string.Concat(StringTable.att(1043516894), encrypted);
    }
  }

  /// <summary>
  /// Looks up one product code and returns two result tables, each from its own query with the same
  /// bound code. If either query fails, the method returns the DefaultKey error text at once,
  /// unencrypted, and drops any table already read.
  /// </summary>
  public string GetLookupData(string payload)
  {
    string query;
    DataTable resultTable;
    DataSet resultSet;
    string productCode;
    string errorText = string.Empty;
    query = string.Empty;
    string json = string.Empty;
    resultSet = new DataSet(StringTable.att(1043516645));
    RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
    // Decrypts with JsonConvert, like GetPagedRecords, and takes the parameter table by name.
    DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true)).Tables[StringTable.att(1043516561)];
    productCode = string.Empty;
    // The last request row wins. With no rows the code stays empty and both queries run with an
    // empty value.
    foreach (DataRow row in requestTable.Rows)
    {
      productCode = ValueConverter.ToText(row[StringTable.att(1043516248)]);
    }
    query = StringTable.att(1043552211);
    XData actionData = new XData(DatabaseContext.Connection);
    resultTable = null;
    actionData.SQLCommand = query;
    actionData.AddParameter(StringTable.att(1043529131), productCode);
    // A result above 0 means failure; nothing is added to resultSet in that case.
    if (actionData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043521701), ref resultTable, out errorText, true) > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
    }
    resultSet.Tables.Add(resultTable);
    // The first table now belongs to resultSet, so resultTable is cleared before the second query
    // fills a new one.
    resultTable = null;
    query = StringTable.att(1043550317);
    XData elementData = new XData(DatabaseContext.Connection);
    resultTable = null;
    elementData.SQLCommand = query;
    elementData.AddParameter(StringTable.att(1043529131), productCode);
    if (elementData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043522200), ref resultTable, out errorText, true) > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
    }
    resultSet.Tables.Add(resultTable);
    json = JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);
    {
      string encrypted = remoteInvoker.EncryptText(json, true);
      return string.Concat(StringTable.att(1043516894), encrypted);
    }
  }

  /// <summary>
  /// Builds four result tables for one product code. The first holds actions, each row given an
  /// amount. The second comes from a table whose name is chosen by the outlet value. The third
  /// holds elements for the last action code found. The third query depends on the first, because
  /// actionCode is read from the first result's rows.
  /// </summary>
  public string GetDetailedData(string payload)
  {
    DataTable resultTable;
    string query;
    DataSet resultSet;
    string productCode;
    string errorText = string.Empty;
    query = string.Empty;
    string json = string.Empty;
    resultSet = new DataSet(StringTable.att(1043516645));
    RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
    DataTable requestTable = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true)).Tables[StringTable.att(1043516561)];
    productCode = string.Empty;
    string outlet = string.Empty;
    // Both values come from the last request row; with no rows both stay empty.
    foreach (DataRow row in requestTable.Rows)
    {
      productCode = ValueConverter.ToText(row[StringTable.att(1043516248)]);
      outlet = ValueConverter.ToText(row[StringTable.att(1043504206)]);
    }
    query = StringTable.att(1043550574);
    XData actionData = new XData(DatabaseContext.Connection);
    resultTable = null;
    actionData.SQLCommand = query;
    actionData.AddParameter(StringTable.att(1043529131), productCode);
    // A failure here returns before any table is added or any amount is looked up.
    if (actionData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043521701), ref resultTable, out errorText, true) > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
    }
    string actionCode = string.Empty;
    // Each action row gets the same amount, because GetAmountByReference is called with the
    // product code and not with a value from the row. The column must already exist in the result,
    // or the row indexer throws. actionCode keeps only the last row's value and stays empty when
    // the query returns no rows.
    foreach (DataRow actionRow in resultTable.Rows)
    {
      actionCode = ValueConverter.ToText(actionRow[StringTable.att(1043521571)]);
      // Each call runs a separate database query, so n action rows cost n extra round trips for
      // the same value.
      actionRow[StringTable.att(1043551090)] = this.GetAmountByReference(productCode);
    }
    resultSet.Tables.Add(resultTable);
    resultTable = null;
    // The outlet value picks which of two name fragments goes into the query text. Any outlet
    // other than the compared value takes the second fragment.
    string tableName = (outlet.Equals(StringTable.att(1043513850)) ? StringTable.att(1043488881) : StringTable.att(1043521293));
    // The chosen name becomes part of the SQL text, between two fixed fragments, while the product
    // code is still bound as a parameter.
    query = string.Concat(StringTable.att(1043551072), tableName, StringTable.att(1043553483));
    XData flagData = new XData(DatabaseContext.Connection);
    resultTable = null;
    flagData.SQLCommand = query;
    flagData.AddParameter(StringTable.att(1043529131), productCode);
    if (flagData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043522200), ref resultTable, out errorText, true) > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
    }
    // The second table is added even when it has no rows.
    resultSet.Tables.Add(resultTable);
    query = StringTable.att(1043577931);
    XData elementData = new XData(DatabaseContext.Connection);
    resultTable = null;
    elementData.SQLCommand = query;
    // Bound to the last action code from the first query, so this table covers a single action
    // even when several were returned.
    elementData.AddParameter(StringTable.att(1043483537), actionCode);
    if (elementData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043482652), ref resultTable, out errorText, true) > 0)
    {
      return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
    }
    resultSet.Tables.Add(resultTable);
    json = JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);
    {
      string encrypted = remoteInvoker.EncryptText(json, true);
      return string.Concat(StringTable.att(1043516894), encrypted);
    }
  }

  /// <summary>
  /// Returns the decimal from the last row of a lookup by reference. It returns 0 when the
  /// reference is empty or no row matches. The empty check skips the database query entirely.
  /// </summary>
  public decimal GetAmountByReference(string reference)
  {
    decimal total;
    total = new decimal();
    // Only an exact empty string takes this shortcut; a string of spaces still goes to the query.
    if (reference == string.Empty)
    {
      total = new decimal();
      return total;
    }
    string query = StringTable.att(1043553319);
    XData xData = new XData(DatabaseContext.Connection);
    DataTable dataTable = null;
    xData.SQLCommand = query;
    xData.AddParameter(StringTable.att(1043472437), reference);
    xData.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dataTable, true);
    // Each row overwrites total, so the result is the last row's value and not a sum.
    foreach (DataRow row in dataTable.Rows)
    {
      total = ValueConverter.ToDecimal(row[StringTable.att(1043553667)]);
    }
    return total;
  }

  /// <summary>
  /// Fills amount1 to amount4 from the rates, modes and value types that AccumulateTotals left in
  /// the fields. It works in three passes: clear every slot with a non-zero mode, compute mode 2
  /// slots from totalPrice, then walk sourceTable for modes 1 and 3. The posting methods pass the
  /// header table and a header value, so the rows walked are header rows.
  /// </summary>
  private void CalculateAmounts(DataTable sourceTable, decimal totalPrice)
  {
    // Clearing first makes the mode 1 and mode 3 sums start from zero. A slot with mode 0 is
    // skipped and keeps any amount left from an earlier call on this instance.
    if (this.mode1 != 0)
    {
      this.amount1 = new decimal();
    }
    if (this.mode2 != 0)
    {
      this.amount2 = new decimal();
    }
    if (this.mode3 != 0)
    {
      this.amount3 = new decimal();
    }
    if (this.mode4 != 0)
    {
      this.amount4 = new decimal();
    }
    // Mode 2 is computed once from totalPrice. With rate1 = 10, valueType1 = 1 and a total of 250,
    // the amount is 10 / 100 * 250 = 25. With any other value type it is just 10.
    if (this.mode1 == 2)
    {
      if (this.valueType1 == 1)
      {
        this.amount1 = this.rate1 / new decimal(100) * totalPrice;
      }
      else
      {
        this.amount1 = this.rate1;
      }
    }
    if (this.mode2 == 2)
    {
      if (this.valueType2 == 1)
      {
        this.amount2 = this.rate2 / new decimal(100) * totalPrice;
      }
      else
      {
        this.amount2 = this.rate2;
      }
    }
    if (this.mode3 == 2)
    {
      if (this.valueType3 == 1)
      {
        this.amount3 = this.rate3 / new decimal(100) * totalPrice;
      }
      else
      {
        this.amount3 = this.rate3;
      }
    }
    if (this.mode4 == 2)
    {
      if (this.valueType4 == 1)
      {
        this.amount4 = this.rate4 / new decimal(100) * totalPrice;
      }
      else
      {
        this.amount4 = this.rate4;
      }
    }
    // Mode 2 amounts are already final here, so a null table still leaves them set; only the
    // per-row modes need rows.
    if (sourceTable == null)
    {
      return;
    }
    // Mode 1 accumulates per row. Value type 1 adds the rate as a percent of the row's value
    // column. Value type 2 adds the flat rate once per row, and other value types add nothing. For
    // example, rate 5, value type 2 and three rows give 5 + 5 + 5 = 15.
    foreach (DataRow row in sourceTable.Rows)
    {
      if (this.mode1 == 1)
      {
        if (this.valueType1 == 1)
        {
          // With rate 10 and row values 100 and 50, the slot ends at 10 + 5 = 15.
          this.amount1 += this.rate1 / new decimal(100) * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
        }
        else if (this.valueType1 == 2)
        {
          this.amount1 += this.rate1;
        }
      }
      if (this.mode2 == 1)
      {
        if (this.valueType2 == 1)
        {
          this.amount2 += this.rate2 / new decimal(100) * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
        }
        else if (this.valueType2 == 2)
        {
          this.amount2 += this.rate2;
        }
      }
      if (this.mode3 == 1)
      {
        if (this.valueType3 == 1)
        {
          this.amount3 += this.rate3 / new decimal(100) * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
        }
        else if (this.valueType3 == 2)
        {
          this.amount3 += this.rate3;
        }
      }
      if (this.mode4 == 1)
      {
        if (this.valueType4 == 1)
        {
          this.amount4 += this.rate4 / new decimal(100) * ValueConverter.ToDecimal(row[StringTable.att(1043516129)]);
        }
        else if (this.valueType4 == 2)
        {
          this.amount4 += this.rate4;
        }
      }
      // Mode 3 adds GetScaledValue for each row, using the row's two code columns and its quantity
      // column. That costs one database query per row for each slot in this mode.
      if (this.mode1 == 3)
      {
        this.amount1 += this.GetScaledValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
      }
      if (this.mode2 == 3)
      {
        this.amount2 += this.GetScaledValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
      }
      if (this.mode3 == 3)
      {
        this.amount3 += this.GetScaledValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
      }
      if (this.mode4 == 3)
      {
        this.amount4 += this.GetScaledValue(ValueConverter.ToText(row[StringTable.att(1043522239)]), ValueConverter.ToText(row[StringTable.att(1043522171)]), ValueConverter.ToDecimal(row[StringTable.att(1043513866)]));
      }
    }
  }

  /// <summary>
  /// Looks up a price by the two codes and multiplies it by quantity. With several rows the last
  /// row's price is used; with none the price stays 0, so the result is 0. For example, a price of
  /// 12.5 and a quantity of 4 return 50.
  /// </summary>
  public decimal GetScaledValue(string productCode, string actionCode, decimal quantity)
  {
    CommandBuilder commandBuilder = new CommandBuilder();
    XData xData = new XData(DatabaseContext.Connection)
    {
      SQLCommand = StringTable.att(1043578184)
    };
    // Both codes are bound as parameters, not written into the command text.
    xData.AddParameter(StringTable.att(1043503529), productCode);
    xData.AddParameter(StringTable.att(1043480242), actionCode);
    DataTable dataTable = null;
    xData.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref dataTable, true);
    decimal price = new decimal();
    foreach (DataRow row in dataTable.Rows)
    {
      price = ValueConverter.ToDecimal(row[StringTable.att(1043500495)]);
    }
    // Decimal multiplication, so the result keeps the scale of its inputs rather than being
    // rounded here.
    return price * quantity;
  }

  /// <summary>
  /// Adds a new record or edits an existing one from an encrypted dataset holding a header table
  /// and a line table, chosen by a transaction type in the info table. All header, line and journal
  /// writes are queued as batches on one CommandBuilder and run by a single Execute. The audit
  /// entry is written only when Execute returns 0. A transaction type matching neither AddMode nor
  /// EditMode returns the empty string.
  /// </summary>
  public string PostJournalFromJson(string payload)
  {
    CommandBuilder updateCommand;
    CommandBuilder insertCommand;
    DataRow editRow;
    DataRow addRow;
    string result = string.Empty;
    string code;
    string editCode;
    AccountLookup accountLookup;
    JournalEntryWriter journalWriter;
    DataTable headerTable;
    int sequence;
    DataTable lineTable;
    string errorText = string.Empty;
    string actionName = StringTable.att(1043553672);
    DataSet requestSet;
    int transactionType;
    decimal grandTotal;
    int lineNumber;
    decimal editGrandTotal;
    string lineCode;
    ProcedureInvoker procedureInvoker = new ProcedureInvoker(DatabaseContext.Connection);
    // Both script calls must succeed before the payload is decrypted. Either failure returns its
    // error text after a fixed prefix.
    if (!procedureInvoker.TryExecuteScript(StringTable.att(1043521701), StringTable.att(1043516248), StringTable.att(1043527441), actionName, out errorText))
    {
      result = string.Concat(StringTable.att(1043521496), errorText);
      return result;
    }
    if (!procedureInvoker.TryRunScript(StringTable.att(1043521701), StringTable.att(1043516248), StringTable.att(1043527441), actionName, out errorText))
    {
      result = string.Concat(StringTable.att(1043521496), errorText);
      return result;
    }
    JsonQueryService queryService;
    AccessChecker accessChecker;
    string accessMessage;
    DateTime recordDate;
    string customer;
    string serverTime;
    string description;
    string originalCode;
    DateTime editDate;
    string editCustomer;
    string editServerTime;
    string editDescription;
    DataTable existingLines;
    string existingLineCode;
    decimal editLineAmount;
    // Built up front from the action name; it is used only when the add path needs a generated
    // code.
    SequenceNumbering sequenceNumbering = new SequenceNumbering(actionName);
    journalWriter = new JournalEntryWriter();
    RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
    // The decrypted text goes through the JSON dataset wrapper rather than JsonConvert, as used in
    // the read methods; the tables are then taken by name.
    ZALVATECJsonDataset jsonDataset = new ZALVATECJsonDataset(remoteInvoker.DecryptText(payload, true));
    requestSet = jsonDataset.ToDataset();
    DataTable infoTable = requestSet.Tables[StringTable.att(1043516561)];
    // Stays -1 when the info table has no rows, which skips both branches below and returns an
    // empty string.
    transactionType = -1;
    foreach (DataRow infoRow in infoTable.Rows)
    {
      transactionType = ValueConverter.ToInt(infoRow[StringTable.att(1043527120)]);
    }
    string executeError;
    decimal lineAmount;
    string newLineCode;
    string editExecuteError;
    string reference;
    string auditUser;
    string auditStore;
    string editReference;
    string editAuditUser;
    string editAuditStore;
    string editNewLineCode;
    // Header and lines come from two named tables of the same request set.
    headerTable = requestSet.Tables[StringTable.att(1043521701)];
    lineTable = requestSet.Tables[StringTable.att(1043522200)];
    // Both tables must have rows. These checks run before the access check and any database work,
    // and each returns its own fixed message.
    if (headerTable.Rows.Count == 0)
    {
      result = StringTable.att(1043526532);
      return result;
    }
    if (lineTable.Rows.Count == 0)
    {
      result = StringTable.att(1043527105);
      return result;
    }
    // These helpers are created only after the request passes the empty-table checks.
    accountLookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
    queryService = new JsonQueryService(DatabaseContext.Connection);
    accessChecker = new AccessChecker();
    accessMessage = string.Empty;
    // Add path: requires Insert access, then resolves the code and checks it before anything is
    // queued.
    if (transactionType == ValueConverter.AddMode)
    {
      if (!accessChecker.HasAccess(StringTable.att(1043478122), AccessChecker.PostingMode.Insert, out accessMessage))
      {
        result = string.Concat(StringTable.att(1043521496), accessMessage);
        return result;
      }
      // Only the first header row is posted. Extra header rows are not inserted, but
      // CalculateAmounts still walks them, since it receives the whole header table.
      addRow = headerTable.Rows[0];
      code = ValueConverter.ToText(addRow[StringTable.att(1043516248)]);
      // When the trimmed code equals the fixed marker value, a new number comes from
      // SequenceNumbering; otherwise the caller's code is used as given.
      if (code.Trim().Equals(StringTable.att(1043527165)))
      {
        code = sequenceNumbering.BuildNumber();
      }
      XData checkData = new XData(DatabaseContext.Connection);
      // A result of 1 means the code is already in the header table. The method then returns a
      // message with the code embedded instead of inserting a duplicate.
      if (checkData.FoundOnTable(StringTable.att(1043521701), StringTable.att(1043516248), code) == 1)
      {
        result = string.Concat(StringTable.att(1043529490), code, StringTable.att(1043527066));
        return result;
      }
      recordDate = ValueConverter.ToDateTime(addRow[StringTable.att(1043514035)]);
      customer = ValueConverter.ToText(addRow[StringTable.att(1043529480)]);
      reference = ValueConverter.ToText(addRow[StringTable.att(1043514025)]);
      // Three lookups through accountLookup.bkt. Only the first result is kept, as serverTime; the
      // other two return values are discarded.
      serverTime = accountLookup.bkt(StringTable.att(1043553719));
      accountLookup.bkt(StringTable.att(1043578649));
      accountLookup.bkt(StringTable.att(1043579329));
      description = ValueConverter.ToText(addRow[StringTable.att(1043521669)]);
      grandTotal = ValueConverter.ToDecimal(addRow[StringTable.att(1043521717)]);
      // The user and store values are kept for the audit entry after a successful Execute.
      auditUser = ValueConverter.ToText(addRow[StringTable.att(1043521749)]);
      auditStore = ValueConverter.ToText(addRow[StringTable.att(1043527082)]);
      // Fills the rate, mode and value-type fields by reference from the four code fields. This
      // must come before CalculateAmounts, which reads them.
      queryService.AccumulateTotals(this.code1, this.code2, this.code3, this.code4, ref this.rate1, ref this.rate2, ref this.rate3, ref this.rate4, ref this.mode1, ref this.mode2, ref this.mode3, ref this.mode4, ref this.valueType1, ref this.valueType2, ref this.valueType3, ref this.valueType4);
      // The header value passed as totalPrice is read from the same source column as one of the
      // inserted fields below, and the resulting amount1 is stored in the header's last field.
      this.CalculateAmounts(headerTable, ValueConverter.ToDecimal(addRow[StringTable.att(1043521967)]));
      insertCommand = new CommandBuilder();
      // Opens the header batch. Each AddField pairs a target column with a value from the first
      // header row, and EndBatch closes it.
      insertCommand.StartNamedBatch(CommandBuilder.CommandKind.INSERT, StringTable.att(1043521701));
      insertCommand.AddField(StringTable.att(1043514066), code);
      insertCommand.AddField(StringTable.att(1043529535), customer);
      insertCommand.AddField(StringTable.att(1043521627), ValueConverter.ToText(addRow[StringTable.att(1043521608)]));
      insertCommand.AddField(StringTable.att(1043529518), recordDate);
      insertCommand.AddField(StringTable.att(1043521749), ValueConverter.ToText(addRow[StringTable.att(1043527441)]));
      insertCommand.AddField(StringTable.att(1043521661), ValueConverter.ToText(addRow[StringTable.att(1043521554)]));
      insertCommand.AddField(StringTable.att(1043521543), ValueConverter.ToText(addRow[StringTable.att(1043514045)]));
      insertCommand.AddField(StringTable.att(1043521587), ValueConverter.ToText(addRow[StringTable.att(1043521571)]));
      // The optional field is added only when the source has non-blank text, so otherwise it is
      // left out of the insert. The edit path writes null instead.
      if (!ValueConverter.ToText(addRow[StringTable.att(1043578825)]).Trim().Equals(string.Empty))
      {
        insertCommand.AddField(StringTable.att(1043576901), ValueConverter.ToText(addRow[StringTable.att(1043578825)]));
      }
      insertCommand.AddField(StringTable.att(1043513930), ValueConverter.ToText(addRow[StringTable.att(1043513930)]));
      insertCommand.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(addRow[StringTable.att(1043513885)]));
      insertCommand.AddField(StringTable.att(1043521743), ValueConverter.ToText(addRow[StringTable.att(1043514025)]));
      insertCommand.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(addRow[StringTable.att(1043521987)]));
      insertCommand.AddField(StringTable.att(1043522035), ValueConverter.ToDecimal(addRow[StringTable.att(1043522017)]));
      insertCommand.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(addRow[StringTable.att(1043527896)]));
      insertCommand.AddField(StringTable.att(1043579240), ValueConverter.ToDecimal(addRow[StringTable.att(1043579160)]));
      insertCommand.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(addRow[StringTable.att(1043579198)]));
      // The grand total read above goes in both here and, when positive, into the journal amount
      // lines.
      insertCommand.AddField(StringTable.att(1043521717), grandTotal);
      insertCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(addRow[StringTable.att(1043521932)]));
      insertCommand.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(addRow[StringTable.att(1043521967)]));
      insertCommand.AddField(StringTable.att(1043521790), ValueConverter.ToText(addRow[StringTable.att(1043527881)]));
      // Stamped with the local clock at queue time, independent of the record date.
      insertCommand.AddField(StringTable.att(1043526518), DateTime.Now);
      insertCommand.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(addRow[StringTable.att(1043521866)]));
      insertCommand.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(addRow[StringTable.att(1043579845)]));
      insertCommand.AddField(StringTable.att(1043521908), serverTime);
      insertCommand.AddField(StringTable.att(1043521669), description);
      insertCommand.AddField(StringTable.att(1043521896), ValueConverter.ToText(addRow[StringTable.att(1043521896)]));
      insertCommand.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(addRow[StringTable.att(1043521814)]));
      insertCommand.AddField(StringTable.att(1043577332), this.amount1);
      insertCommand.EndBatch();
      // Line numbers restart at 1 on each call and follow the order of lineTable rows.
      lineNumber = 0;
      foreach (DataRow lineRow in lineTable.Rows)
      {
        lineNumber++;
        lineAmount = ValueConverter.ToDecimal(lineRow[StringTable.att(1043492152)]);
        // The line key joins the record code, the system user name, the current tick count and the
        // line number with a fixed separator. The line number keeps keys distinct even when
        // several lines are built within the same tick.
        newLineCode = string.Concat(new string[] { code, StringTable.att(1043514111), AppConfig.SystemUserName, StringTable.att(1043514111), DateTime.Now.Ticks.ToString(), StringTable.att(1043514111), lineNumber.ToString() });
        // Line inserts go on the same builder as the header, so they run together with it in the
        // single Execute below.
        insertCommand.StartNamedBatch(CommandBuilder.CommandKind.INSERT, StringTable.att(1043522200));
        insertCommand.AddField(StringTable.att(1043514087), newLineCode);
        insertCommand.AddField(StringTable.att(1043527925), lineNumber);
        insertCommand.AddField(StringTable.att(1043514066), code);
        insertCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(lineRow[StringTable.att(1043522239)]));
        insertCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(lineRow[StringTable.att(1043513866)]));
        insertCommand.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522136)]));
        insertCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(lineRow[StringTable.att(1043522171)]));
        insertCommand.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522066)]));
        insertCommand.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522063)]));
        insertCommand.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522104)]));
        insertCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(lineRow[StringTable.att(1043521932)]));
        insertCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(lineRow[StringTable.att(1043522084)]));
        insertCommand.AddField(StringTable.att(1043495082), lineAmount);
        insertCommand.AddField(StringTable.att(1043527911), DateTime.Now);
        insertCommand.EndBatch();
      }
      int journalCounter = 1;
      // Primes the journal writer with the record's code, date, customer and reference before it
      // appends its own batches to insertCommand.
      journalWriter.SetFields(code, recordDate, customer, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), reference);
      // Amount lines are queued only for a positive grand total. A zero or negative total posts
      // the header and lines without them.
      if (grandTotal > decimal.Zero)
      {
        // Passed by reference so the writer can add batches to the same builder and advance
        // journalCounter from 1.
        journalWriter.WriteAmountLines(description, serverTime, grandTotal, ref journalCounter, ref insertCommand);
      }
      executeError = string.Empty;
      // Runs every queued batch in one call; 0 means success. The builder is dropped right after,
      // so it is not reused.
      int executeResult = insertCommand.Execute(out executeError);
      insertCommand = null;
      // Success writes the add audit entry and returns the SecondaryKey form with the code, so the
      // caller also learns a generated number. Failure returns the TertiaryKey form with the
      // database error and writes no audit entry.
      if (executeResult == 0)
      {
        AuditLogger auditLogger = new AuditLogger();
        auditLogger.WriteStatusEntry(AuditLogger.StatusCode.RECORDDATA, auditUser, StringTable.att(1043553703), string.Empty, code, AuditLogger.SortOrder.KEADD, AccessChecker.bis, string.Empty, auditStore, AppConfig.SystemUserName, DateTime.Now);
        result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, code);
      }
      else
      {
        result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
      }
    }
    else if (transactionType == ValueConverter.EditMode)
    {
      // Edit path: requires Update access. Unlike the add path, the code is neither generated nor
      // checked for duplicates.
      if (!accessChecker.HasAccess(StringTable.att(1043478122), AccessChecker.PostingMode.Update, out accessMessage))
      {
        result = string.Concat(StringTable.att(1043521496), accessMessage);
        return result;
      }
      editRow = headerTable.Rows[0];
      editCode = ValueConverter.ToText(editRow[StringTable.att(1043516248)]);
      // originalCode is matched in every WHERE condition and in the existing-lines lookup, while
      // editCode is written as the new value. An edit can therefore change the record's code.
      originalCode = ValueConverter.ToText(editRow[StringTable.att(1043526991)]);
      editDate = ValueConverter.ToDateTime(editRow[StringTable.att(1043514035)]);
      editCustomer = ValueConverter.ToText(editRow[StringTable.att(1043529480)]);
      editReference = ValueConverter.ToText(editRow[StringTable.att(1043514025)]);
      // Same three bkt lookups as the add path; only the first result is kept.
      editServerTime = accountLookup.bkt(StringTable.att(1043553719));
      editDescription = ValueConverter.ToText(editRow[StringTable.att(1043521669)]);
      accountLookup.bkt(StringTable.att(1043578649));
      accountLookup.bkt(StringTable.att(1043579329));
      editGrandTotal = ValueConverter.ToDecimal(editRow[StringTable.att(1043521717)]);
      editAuditUser = ValueConverter.ToText(editRow[StringTable.att(1043521749)]);
      editAuditStore = ValueConverter.ToText(editRow[StringTable.att(1043527082)]);
      // Same rate and mode refresh as the add path, so amount1 reflects the current settings at
      // edit time.
      queryService.AccumulateTotals(this.code1, this.code2, this.code3, this.code4, ref this.rate1, ref this.rate2, ref this.rate3, ref this.rate4, ref this.mode1, ref this.mode2, ref this.mode3, ref this.mode4, ref this.valueType1, ref this.valueType2, ref this.valueType3, ref this.valueType4);
      this.CalculateAmounts(headerTable, ValueConverter.ToDecimal(editRow[StringTable.att(1043521967)]));
      updateCommand = new CommandBuilder();
      updateCommand.StartNamedBatch(CommandBuilder.CommandKind.UPDATE, StringTable.att(1043521701));
      updateCommand.AddField(StringTable.att(1043514066), editCode);
      updateCommand.AddField(StringTable.att(1043529535), editCustomer);
      updateCommand.AddField(StringTable.att(1043521627), ValueConverter.ToText(editRow[StringTable.att(1043521608)]));
      updateCommand.AddField(StringTable.att(1043529518), editDate);
      updateCommand.AddField(StringTable.att(1043521749), ValueConverter.ToText(editRow[StringTable.att(1043527441)]));
      updateCommand.AddField(StringTable.att(1043521661), ValueConverter.ToText(editRow[StringTable.att(1043521554)]));
      updateCommand.AddField(StringTable.att(1043521543), ValueConverter.ToText(editRow[StringTable.att(1043514045)]));
      updateCommand.AddField(StringTable.att(1043521587), ValueConverter.ToText(editRow[StringTable.att(1043521571)]));
      if (!ValueConverter.ToText(editRow[StringTable.att(1043578825)]).Trim().Equals(string.Empty))
      {
        updateCommand.AddField(StringTable.att(1043576901), ValueConverter.ToText(editRow[StringTable.att(1043578825)]));
      }
      else
      {
        // Blank source text writes null into the optional field, clearing any earlier value; the
        // add path omits the field instead.
        updateCommand.AddField(StringTable.att(1043576901), null);
      }
      updateCommand.AddField(StringTable.att(1043513930), ValueConverter.ToText(editRow[StringTable.att(1043513930)]));
      updateCommand.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(editRow[StringTable.att(1043513885)]));
      updateCommand.AddField(StringTable.att(1043521743), ValueConverter.ToText(editRow[StringTable.att(1043514025)]));
      updateCommand.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(editRow[StringTable.att(1043521987)]));
      updateCommand.AddField(StringTable.att(1043522035), ValueConverter.ToDecimal(editRow[StringTable.att(1043522017)]));
      updateCommand.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(editRow[StringTable.att(1043527896)]));
      updateCommand.AddField(StringTable.att(1043579240), ValueConverter.ToDecimal(editRow[StringTable.att(1043579160)]));
      updateCommand.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(editRow[StringTable.att(1043579198)]));
      updateCommand.AddField(StringTable.att(1043521717), editGrandTotal);
      updateCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(editRow[StringTable.att(1043521932)]));
      updateCommand.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(editRow[StringTable.att(1043521967)]));
      updateCommand.AddField(StringTable.att(1043521886), ValueConverter.ToText(editRow[StringTable.att(1043527881)]));
      updateCommand.AddField(StringTable.att(1043526518), DateTime.Now);
      updateCommand.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(editRow[StringTable.att(1043521866)]));
      updateCommand.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(editRow[StringTable.att(1043579845)]));
      updateCommand.AddField(StringTable.att(1043521908), editServerTime);
      updateCommand.AddField(StringTable.att(1043521669), editDescription);
      updateCommand.AddField(StringTable.att(1043521896), ValueConverter.ToText(editRow[StringTable.att(1043521896)]));
      updateCommand.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(editRow[StringTable.att(1043521814)]));
      updateCommand.AddField(StringTable.att(1043577332), this.amount1);
      // The header update is matched on originalCode, not on editCode.
      updateCommand.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), originalCode, string.Empty);
      updateCommand.EndBatch();
      XData existingData = new XData(DatabaseContext.Connection)
      {
        SQLCommand = StringTable.att(1043521800)
      };
      // Existing lines are looked up under the old code, so a renamed record still finds its
      // current lines.
      existingData.AddParameter(StringTable.att(1043515707), originalCode);
      existingLines = null;
      // If this query fails, the method returns before Execute, so none of the batches queued so
      // far run.
      if (existingData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref existingLines, out errorText, true) > 0)
      {
        return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
      }
      // Existing lines whose key is missing from lineTable are queued for deletion; lines the
      // caller still sends are kept.
      if (existingLines != null)
      {
        foreach (DataRow existingRow in existingLines.Rows)
        {
          existingLineCode = ValueConverter.ToText(existingRow[StringTable.att(1043514087)]);
          if (ValueConverter.IndexOfRow(lineTable, StringTable.att(1043514087), existingLineCode) == -1)
          {
            updateCommand.StartNamedBatch(CommandBuilder.CommandKind.DELETE, StringTable.att(1043522200));
            updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), existingLineCode, string.Empty);
            updateCommand.EndBatch();
          }
        }
      }
      // sequence counts every incoming line in lineTable order, whatever its state, so all lines
      // are renumbered 1, 2, 3 and so on.
      sequence = 1;
      foreach (DataRow lineRow in lineTable.Rows)
      {
        // The key used for the update conditions is read from a different column than the one the
        // delete check above searches.
        lineCode = ValueConverter.ToText(lineRow[StringTable.att(1043527328)]);
        editLineAmount = ValueConverter.ToDecimal(lineRow[StringTable.att(1043492152)]);
        // A state column picks the action for each line. One value rewrites the whole line under
        // its own key, another inserts it under a newly built key, and any other value only
        // renumbers the existing line.
        if (ValueConverter.ToText(lineRow[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260)))
        {
          updateCommand.StartNamedBatch(CommandBuilder.CommandKind.UPDATE, StringTable.att(1043522200));
          updateCommand.AddField(StringTable.att(1043514087), lineCode);
          updateCommand.AddField(StringTable.att(1043514066), editCode);
          updateCommand.AddField(StringTable.att(1043527925), sequence);
          updateCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(lineRow[StringTable.att(1043522239)]));
          updateCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(lineRow[StringTable.att(1043513866)]));
          updateCommand.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522136)]));
          updateCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(lineRow[StringTable.att(1043522171)]));
          updateCommand.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522066)]));
          updateCommand.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522063)]));
          updateCommand.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522104)]));
          updateCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(lineRow[StringTable.att(1043521932)]));
          updateCommand.AddField(StringTable.att(1043526518), DateTime.Now);
          updateCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(lineRow[StringTable.att(1043522084)]));
          updateCommand.AddField(StringTable.att(1043495082), editLineAmount);
          // The condition uses the line's own key, while editCode is written as its parent code,
          // so lines follow a renamed header.
          updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineCode, string.Empty);
          updateCommand.EndBatch();
        }
        else if (ValueConverter.ToText(lineRow[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240)))
        {
          // New line keys use the same format as the add path but end with sequence; a new line at
          // position 2 ends with 2.
          editNewLineCode = string.Concat(new string[] { editCode, StringTable.att(1043514111), AppConfig.SystemUserName, StringTable.att(1043514111), DateTime.Now.Ticks.ToString(), StringTable.att(1043514111), sequence.ToString() });
          updateCommand.StartNamedBatch(CommandBuilder.CommandKind.INSERT, StringTable.att(1043522200));
          updateCommand.AddField(StringTable.att(1043514087), editNewLineCode);
          updateCommand.AddField(StringTable.att(1043514066), editCode);
          updateCommand.AddField(StringTable.att(1043527925), sequence);
          updateCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(lineRow[StringTable.att(1043522239)]));
          updateCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(lineRow[StringTable.att(1043513866)]));
          updateCommand.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522136)]));
          updateCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(lineRow[StringTable.att(1043522171)]));
          updateCommand.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522066)]));
          updateCommand.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522063)]));
          updateCommand.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522104)]));
          updateCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(lineRow[StringTable.att(1043521932)]));
          updateCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(lineRow[StringTable.att(1043522084)]));
          updateCommand.AddField(StringTable.att(1043495082), editLineAmount);
          updateCommand.AddField(StringTable.att(1043526518), DateTime.Now);
          updateCommand.EndBatch();
        }
        else
        {
          // Untouched lines still get a batch, so their position follows their order in the
          // request.
          updateCommand.StartNamedBatch(CommandBuilder.CommandKind.UPDATE, StringTable.att(1043522200));
          updateCommand.AddField(StringTable.att(1043527925), sequence);
          updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineCode, string.Empty);
          updateCommand.EndBatch();
        }
        sequence++;
      }
      // The journal counter starts at 1 for each edit.
      int editJournalCounter = 1;
      journalWriter.SetFields(editCode, editDate, editCustomer, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), editReference);
      // Queued before the amount lines, keyed by originalCode and the customer, so it runs in the
      // same Execute as the header and line changes.
      journalWriter.WriteTwoFieldRecord(originalCode, editCustomer, ref updateCommand);
      if (editGrandTotal > decimal.Zero)
      {
        journalWriter.WriteAmountLines(editDescription, editServerTime, editGrandTotal, ref editJournalCounter, ref updateCommand);
      }
      editExecuteError = string.Empty;
      int editExecuteResult = updateCommand.Execute(out editExecuteError);
      updateCommand = null;
      // On success the edit audit entry is written and editCode is returned, which may differ from
      // originalCode.
      if (editExecuteResult == 0)
      {
        AuditLogger auditLogger = new AuditLogger();
        auditLogger.WriteStatusEntry(AuditLogger.StatusCode.RECORDDATA, editAuditUser, StringTable.att(1043553600), string.Empty, editCode, AuditLogger.SortOrder.KEDIT, AccessChecker.bis, string.Empty, editAuditStore, AppConfig.SystemUserName, DateTime.Now);
        result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, editCode);
      }
      else
      {
        result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, editExecuteError);
      }
    }
    return result;
  }

  /// <summary>
  /// Same flow as PostJournalFromJson, with two differences. On the add path, the record date is
  /// replaced by the server date when the caller has UseServerDate access. On the edit path, one
  /// header field is read from a different source column.
  /// </summary>
  public string PostJournalWithCurrentDate(string payload)
  {
    CommandBuilder updateCommand;
    CommandBuilder insertCommand;
    DataRow editRow;
    DataRow addRow;
    string result = string.Empty;
    string code;
    string editCode;
    AccountLookup accountLookup;
    JournalEntryWriter journalWriter;
    DataTable headerTable;
    int sequence;
    DataTable lineTable;
    string errorText = string.Empty;
    string actionName = StringTable.att(1043553672);
    DataSet requestSet;
    int transactionType;
    AccessChecker accessChecker;
    DateTime recordDate;
    decimal grandTotal;
    int lineNumber;
    decimal editGrandTotal;
    string lineCode;
    ProcedureInvoker procedureInvoker = new ProcedureInvoker(DatabaseContext.Connection);
    // The same two script calls guard this method before the payload is decrypted.
    if (!procedureInvoker.TryExecuteScript(StringTable.att(1043521701), StringTable.att(1043516248), StringTable.att(1043527441), actionName, out errorText))
    {
      result = string.Concat(StringTable.att(1043521496), errorText);
      return result;
    }
    if (!procedureInvoker.TryRunScript(StringTable.att(1043521701), StringTable.att(1043516248), StringTable.att(1043527441), actionName, out errorText))
    {
      result = string.Concat(StringTable.att(1043521496), errorText);
      return result;
    }
    JsonQueryService queryService;
    string accessMessage;
    string customer;
    string serverTime;
    string description;
    string originalCode;
    DateTime editDate;
    string editCustomer;
    string editServerTime;
    string editDescription;
    DataTable existingLines;
    string existingLineCode;
    decimal editLineAmount;
    SequenceNumbering sequenceNumbering = new SequenceNumbering(actionName);
    journalWriter = new JournalEntryWriter();
    // Used only to read the server date on the add path.
    SalesRepository salesRepository = new SalesRepository();
    RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
    ZALVATECJsonDataset jsonDataset = new ZALVATECJsonDataset(remoteInvoker.DecryptText(payload, true));
    requestSet = jsonDataset.ToDataset();
    DataTable infoTable = requestSet.Tables[StringTable.att(1043516561)];
    // Stays -1 when the info table has no rows, and then an empty string is returned.
    transactionType = -1;
    foreach (DataRow infoRow in infoTable.Rows)
    {
      transactionType = ValueConverter.ToInt(infoRow[StringTable.att(1043527120)]);
    }
    string executeError;
    decimal lineAmount;
    string newLineCode;
    string editExecuteError;
    string reference;
    string auditUser;
    string auditStore;
    string editReference;
    string editAuditUser;
    string editAuditStore;
    string editNewLineCode;
    headerTable = requestSet.Tables[StringTable.att(1043521701)];
    lineTable = requestSet.Tables[StringTable.att(1043522200)];
    // The same empty-table checks and fixed messages as the other posting method.
    if (headerTable.Rows.Count == 0)
    {
      result = StringTable.att(1043526532);
      return result;
    }
    if (lineTable.Rows.Count == 0)
    {
      result = StringTable.att(1043527105);
      return result;
    }
    accountLookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
    queryService = new JsonQueryService(DatabaseContext.Connection);
    accessChecker = new AccessChecker();
    accessMessage = string.Empty;
    if (transactionType == ValueConverter.AddMode)
    {
      // Add path: Insert access first, then code resolution and the duplicate check, as before.
      if (!accessChecker.HasAccess(StringTable.att(1043478122), AccessChecker.PostingMode.Insert, out accessMessage))
      {
        result = string.Concat(StringTable.att(1043521496), accessMessage);
        return result;
      }
      addRow = headerTable.Rows[0];
      code = ValueConverter.ToText(addRow[StringTable.att(1043516248)]);
      if (code.Trim().Equals(StringTable.att(1043527165)))
      {
        // A code equal to the marker value is replaced by the next number.
        code = sequenceNumbering.BuildNumber();
      }
      XData checkData = new XData(DatabaseContext.Connection);
      // An existing code stops the add with the same embedded-code message.
      if (checkData.FoundOnTable(StringTable.att(1043521701), StringTable.att(1043516248), code) == 1)
      {
        result = string.Concat(StringTable.att(1043529490), code, StringTable.att(1043527066));
        return result;
      }
      recordDate = ValueConverter.ToDateTime(addRow[StringTable.att(1043514035)]);
      // This check only chooses the date source. A denial does not stop the post; it just keeps
      // the date sent in the request.
      if (accessChecker.HasAccess(StringTable.att(1043478122), AccessChecker.PostingMode.UseServerDate, out accessMessage))
      {
        // The server date then also feeds the journal writer through SetFields below, so header
        // and journal use the same date.
        recordDate = salesRepository.ReadServerDate();
      }
      customer = ValueConverter.ToText(addRow[StringTable.att(1043529480)]);
      reference = ValueConverter.ToText(addRow[StringTable.att(1043514025)]);
      serverTime = accountLookup.bkt(StringTable.att(1043553719));
      accountLookup.bkt(StringTable.att(1043578649));
      accountLookup.bkt(StringTable.att(1043579329));
      description = ValueConverter.ToText(addRow[StringTable.att(1043521669)]);
      grandTotal = ValueConverter.ToDecimal(addRow[StringTable.att(1043521717)]);
      auditUser = ValueConverter.ToText(addRow[StringTable.att(1043521749)]);
      auditStore = ValueConverter.ToText(addRow[StringTable.att(1043527082)]);
      // Must run before CalculateAmounts, as in the other posting method.
      queryService.AccumulateTotals(this.code1, this.code2, this.code3, this.code4, ref this.rate1, ref this.rate2, ref this.rate3, ref this.rate4, ref this.mode1, ref this.mode2, ref this.mode3, ref this.mode4, ref this.valueType1, ref this.valueType2, ref this.valueType3, ref this.valueType4);
      this.CalculateAmounts(headerTable, ValueConverter.ToDecimal(addRow[StringTable.att(1043521967)]));
      insertCommand = new CommandBuilder();
      insertCommand.StartNamedBatch(CommandBuilder.CommandKind.INSERT, StringTable.att(1043521701));
      insertCommand.AddField(StringTable.att(1043514066), code);
      insertCommand.AddField(StringTable.att(1043529535), customer);
      insertCommand.AddField(StringTable.att(1043521627), ValueConverter.ToText(addRow[StringTable.att(1043521608)]));
      insertCommand.AddField(StringTable.att(1043529518), recordDate);
      insertCommand.AddField(StringTable.att(1043521749), ValueConverter.ToText(addRow[StringTable.att(1043527441)]));
      insertCommand.AddField(StringTable.att(1043521661), ValueConverter.ToText(addRow[StringTable.att(1043521554)]));
      insertCommand.AddField(StringTable.att(1043521543), ValueConverter.ToText(addRow[StringTable.att(1043514045)]));
      insertCommand.AddField(StringTable.att(1043521587), ValueConverter.ToText(addRow[StringTable.att(1043521571)]));
      if (!ValueConverter.ToText(addRow[StringTable.att(1043578825)]).Trim().Equals(string.Empty))
      {
        insertCommand.AddField(StringTable.att(1043576901), ValueConverter.ToText(addRow[StringTable.att(1043578825)]));
      }
      insertCommand.AddField(StringTable.att(1043513930), ValueConverter.ToText(addRow[StringTable.att(1043513930)]));
      insertCommand.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(addRow[StringTable.att(1043513885)]));
      insertCommand.AddField(StringTable.att(1043521743), ValueConverter.ToText(addRow[StringTable.att(1043514025)]));
      insertCommand.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(addRow[StringTable.att(1043521987)]));
      insertCommand.AddField(StringTable.att(1043522035), ValueConverter.ToDecimal(addRow[StringTable.att(1043522017)]));
      insertCommand.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(addRow[StringTable.att(1043527896)]));
      insertCommand.AddField(StringTable.att(1043579240), ValueConverter.ToDecimal(addRow[StringTable.att(1043579160)]));
      insertCommand.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(addRow[StringTable.att(1043579198)]));
      insertCommand.AddField(StringTable.att(1043521717), grandTotal);
      insertCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(addRow[StringTable.att(1043521932)]));
      insertCommand.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(addRow[StringTable.att(1043521967)]));
      insertCommand.AddField(StringTable.att(1043521790), ValueConverter.ToText(addRow[StringTable.att(1043527881)]));
      insertCommand.AddField(StringTable.att(1043526518), DateTime.Now);
      insertCommand.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(addRow[StringTable.att(1043521866)]));
      insertCommand.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(addRow[StringTable.att(1043579845)]));
      insertCommand.AddField(StringTable.att(1043521908), serverTime);
      insertCommand.AddField(StringTable.att(1043521669), description);
      insertCommand.AddField(StringTable.att(1043521896), ValueConverter.ToText(addRow[StringTable.att(1043521896)]));
      insertCommand.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(addRow[StringTable.att(1043521814)]));
      insertCommand.AddField(StringTable.att(1043577332), this.amount1);
      insertCommand.EndBatch();
      lineNumber = 0;
      foreach (DataRow lineRow in lineTable.Rows)
      {
        lineNumber++;
        lineAmount = ValueConverter.ToDecimal(lineRow[StringTable.att(1043492152)]);
        // Line keys again combine code, user, ticks and the line number.
        newLineCode = string.Concat(new string[] { code, StringTable.att(1043514111), AppConfig.SystemUserName, StringTable.att(1043514111), DateTime.Now.Ticks.ToString(), StringTable.att(1043514111), lineNumber.ToString() });
        insertCommand.StartNamedBatch(CommandBuilder.CommandKind.INSERT, StringTable.att(1043522200));
        insertCommand.AddField(StringTable.att(1043514087), newLineCode);
        insertCommand.AddField(StringTable.att(1043527925), lineNumber);
        insertCommand.AddField(StringTable.att(1043514066), code);
        insertCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(lineRow[StringTable.att(1043522239)]));
        insertCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(lineRow[StringTable.att(1043513866)]));
        insertCommand.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522136)]));
        insertCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(lineRow[StringTable.att(1043522171)]));
        insertCommand.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522066)]));
        insertCommand.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522063)]));
        insertCommand.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522104)]));
        insertCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(lineRow[StringTable.att(1043521932)]));
        insertCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(lineRow[StringTable.att(1043522084)]));
        insertCommand.AddField(StringTable.att(1043495082), lineAmount);
        insertCommand.AddField(StringTable.att(1043527911), DateTime.Now);
        insertCommand.EndBatch();
      }
      int journalCounter = 1;
      journalWriter.SetFields(code, recordDate, customer, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), reference);
      if (grandTotal > decimal.Zero)
      {
        // Amount lines are queued only for a positive grand total, sharing insertCommand.
        journalWriter.WriteAmountLines(description, serverTime, grandTotal, ref journalCounter, ref insertCommand);
      }
      executeError = string.Empty;
      // One Execute runs the header, lines and journal batches together.
      int executeResult = insertCommand.Execute(out executeError);
      insertCommand = null;
      if (executeResult == 0)
      {
        AuditLogger auditLogger = new AuditLogger();
        auditLogger.WriteStatusEntry(AuditLogger.StatusCode.RECORDDATA, auditUser, StringTable.att(1043553703), string.Empty, code, AuditLogger.SortOrder.KEADD, AccessChecker.bis, string.Empty, auditStore, AppConfig.SystemUserName, DateTime.Now);
        result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, code);
      }
      else
      {
        result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, executeError);
      }
    }
    else if (transactionType == ValueConverter.EditMode)
    {
      // Edit path: Update access is required; no server-date substitution happens here.
      if (!accessChecker.HasAccess(StringTable.att(1043478122), AccessChecker.PostingMode.Update, out accessMessage))
      {
        result = string.Concat(StringTable.att(1043521496), accessMessage);
        return result;
      }
      editRow = headerTable.Rows[0];
      editCode = ValueConverter.ToText(editRow[StringTable.att(1043516248)]);
      // As before, originalCode drives the conditions while editCode is the value written.
      originalCode = ValueConverter.ToText(editRow[StringTable.att(1043526991)]);
      editDate = ValueConverter.ToDateTime(editRow[StringTable.att(1043514035)]);
      editCustomer = ValueConverter.ToText(editRow[StringTable.att(1043529480)]);
      editReference = ValueConverter.ToText(editRow[StringTable.att(1043514025)]);
      editServerTime = accountLookup.bkt(StringTable.att(1043553719));
      editDescription = ValueConverter.ToText(editRow[StringTable.att(1043521669)]);
      accountLookup.bkt(StringTable.att(1043578649));
      accountLookup.bkt(StringTable.att(1043579329));
      editGrandTotal = ValueConverter.ToDecimal(editRow[StringTable.att(1043521717)]);
      editAuditUser = ValueConverter.ToText(editRow[StringTable.att(1043521749)]);
      editAuditStore = ValueConverter.ToText(editRow[StringTable.att(1043527082)]);
      queryService.AccumulateTotals(this.code1, this.code2, this.code3, this.code4, ref this.rate1, ref this.rate2, ref this.rate3, ref this.rate4, ref this.mode1, ref this.mode2, ref this.mode3, ref this.mode4, ref this.valueType1, ref this.valueType2, ref this.valueType3, ref this.valueType4);
      this.CalculateAmounts(headerTable, ValueConverter.ToDecimal(editRow[StringTable.att(1043521967)]));
      updateCommand = new CommandBuilder();
      updateCommand.StartNamedBatch(CommandBuilder.CommandKind.UPDATE, StringTable.att(1043521701));
      updateCommand.AddField(StringTable.att(1043514066), editCode);
      updateCommand.AddField(StringTable.att(1043529535), editCustomer);
      updateCommand.AddField(StringTable.att(1043521627), ValueConverter.ToText(editRow[StringTable.att(1043521608)]));
      updateCommand.AddField(StringTable.att(1043529518), editDate);
      updateCommand.AddField(StringTable.att(1043521749), ValueConverter.ToText(editRow[StringTable.att(1043527441)]));
      updateCommand.AddField(StringTable.att(1043521661), ValueConverter.ToText(editRow[StringTable.att(1043521554)]));
      updateCommand.AddField(StringTable.att(1043521543), ValueConverter.ToText(editRow[StringTable.att(1043514045)]));
      updateCommand.AddField(StringTable.att(1043521587), ValueConverter.ToText(editRow[StringTable.att(1043521571)]));
      if (!ValueConverter.ToText(editRow[StringTable.att(1043578825)]).Trim().Equals(string.Empty))
      {
        updateCommand.AddField(StringTable.att(1043576901), ValueConverter.ToText(editRow[StringTable.att(1043578825)]));
      }
      else
      {
        // Blank source text clears the optional field with null.
        updateCommand.AddField(StringTable.att(1043576901), null);
      }
      updateCommand.AddField(StringTable.att(1043513930), ValueConverter.ToText(editRow[StringTable.att(1043513930)]));
      updateCommand.AddField(StringTable.att(1043521730), ValueConverter.ToDecimal(editRow[StringTable.att(1043513885)]));
      updateCommand.AddField(StringTable.att(1043521743), ValueConverter.ToText(editRow[StringTable.att(1043514025)]));
      updateCommand.AddField(StringTable.att(1043522003), ValueConverter.ToDecimal(editRow[StringTable.att(1043521987)]));
      updateCommand.AddField(StringTable.att(1043522035), ValueConverter.ToDecimal(editRow[StringTable.att(1043522017)]));
      updateCommand.AddField(StringTable.att(1043521943), ValueConverter.ToDecimal(editRow[StringTable.att(1043527896)]));
      updateCommand.AddField(StringTable.att(1043579240), ValueConverter.ToDecimal(editRow[StringTable.att(1043579160)]));
      updateCommand.AddField(StringTable.att(1043579198), ValueConverter.ToDecimal(editRow[StringTable.att(1043579198)]));
      updateCommand.AddField(StringTable.att(1043521717), editGrandTotal);
      updateCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(editRow[StringTable.att(1043521932)]));
      updateCommand.AddField(StringTable.att(1043521976), ValueConverter.ToDecimal(editRow[StringTable.att(1043521967)]));
      // This source column differs from the one PostJournalFromJson reads for the same header
      // field.
      updateCommand.AddField(StringTable.att(1043521886), ValueConverter.ToText(editRow[StringTable.att(1043527689)]));
      updateCommand.AddField(StringTable.att(1043526518), DateTime.Now);
      updateCommand.AddField(StringTable.att(1043521866), ValueConverter.ToDecimal(editRow[StringTable.att(1043521866)]));
      updateCommand.AddField(StringTable.att(1043579603), ValueConverter.ToDecimal(editRow[StringTable.att(1043579845)]));
      updateCommand.AddField(StringTable.att(1043521908), editServerTime);
      updateCommand.AddField(StringTable.att(1043521669), editDescription);
      updateCommand.AddField(StringTable.att(1043521896), ValueConverter.ToText(editRow[StringTable.att(1043521896)]));
      updateCommand.AddField(StringTable.att(1043521814), ValueConverter.ToBoolean(editRow[StringTable.att(1043521814)]));
      updateCommand.AddField(StringTable.att(1043577332), this.amount1);
      // The header update is matched on the old code.
      updateCommand.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), originalCode, string.Empty);
      updateCommand.EndBatch();
      XData existingData = new XData(DatabaseContext.Connection)
      {
        SQLCommand = StringTable.att(1043521800)
      };
      existingData.AddParameter(StringTable.att(1043515707), originalCode);
      existingLines = null;
      // A failed lookup returns before any queued batch runs.
      if (existingData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref existingLines, out errorText, true) > 0)
      {
        return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
      }
      if (existingLines != null)
      {
        foreach (DataRow existingRow in existingLines.Rows)
        {
          existingLineCode = ValueConverter.ToText(existingRow[StringTable.att(1043514087)]);
          // Existing lines not found among the incoming ones are queued for deletion.
          if (ValueConverter.IndexOfRow(lineTable, StringTable.att(1043514087), existingLineCode) == -1)
          {
            updateCommand.StartNamedBatch(CommandBuilder.CommandKind.DELETE, StringTable.att(1043522200));
            updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), existingLineCode, string.Empty);
            updateCommand.EndBatch();
          }
        }
      }
      // Every incoming line is renumbered from 1 in request order.
      sequence = 1;
      foreach (DataRow lineRow in lineTable.Rows)
      {
        lineCode = ValueConverter.ToText(lineRow[StringTable.att(1043527328)]);
        editLineAmount = ValueConverter.ToDecimal(lineRow[StringTable.att(1043492152)]);
        // The state column chooses a full update, an insert with a new key, or a renumber-only
        // update.
        if (ValueConverter.ToText(lineRow[StringTable.att(1043527249)]).Equals(StringTable.att(1043527260)))
        {
          updateCommand.StartNamedBatch(CommandBuilder.CommandKind.UPDATE, StringTable.att(1043522200));
          updateCommand.AddField(StringTable.att(1043514087), lineCode);
          updateCommand.AddField(StringTable.att(1043514066), editCode);
          updateCommand.AddField(StringTable.att(1043527925), sequence);
          updateCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(lineRow[StringTable.att(1043522239)]));
          updateCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(lineRow[StringTable.att(1043513866)]));
          updateCommand.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522136)]));
          updateCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(lineRow[StringTable.att(1043522171)]));
          updateCommand.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522066)]));
          updateCommand.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522063)]));
          updateCommand.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522104)]));
          updateCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(lineRow[StringTable.att(1043521932)]));
          updateCommand.AddField(StringTable.att(1043526518), DateTime.Now);
          updateCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(lineRow[StringTable.att(1043522084)]));
          updateCommand.AddField(StringTable.att(1043495082), editLineAmount);
          updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineCode, string.Empty);
          updateCommand.EndBatch();
        }
        else if (ValueConverter.ToText(lineRow[StringTable.att(1043527249)]).Equals(StringTable.att(1043527240)))
        {
          // New keys end with the line's sequence position.
          editNewLineCode = string.Concat(new string[] { editCode, StringTable.att(1043514111), AppConfig.SystemUserName, StringTable.att(1043514111), DateTime.Now.Ticks.ToString(), StringTable.att(1043514111), sequence.ToString() });
          updateCommand.StartNamedBatch(CommandBuilder.CommandKind.INSERT, StringTable.att(1043522200));
          updateCommand.AddField(StringTable.att(1043514087), editNewLineCode);
          updateCommand.AddField(StringTable.att(1043514066), editCode);
          updateCommand.AddField(StringTable.att(1043527925), sequence);
          updateCommand.AddField(StringTable.att(1043522190), ValueConverter.ToText(lineRow[StringTable.att(1043522239)]));
          updateCommand.AddField(StringTable.att(1043521770), ValueConverter.ToDecimal(lineRow[StringTable.att(1043513866)]));
          updateCommand.AddField(StringTable.att(1043522216), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522136)]));
          updateCommand.AddField(StringTable.att(1043522120), ValueConverter.ToText(lineRow[StringTable.att(1043522171)]));
          updateCommand.AddField(StringTable.att(1043522150), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522066)]));
          updateCommand.AddField(StringTable.att(1043522078), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522063)]));
          updateCommand.AddField(StringTable.att(1043516129), ValueConverter.ToDecimal(lineRow[StringTable.att(1043522104)]));
          updateCommand.AddField(StringTable.att(1043521920), ValueConverter.ToDecimal(lineRow[StringTable.att(1043521932)]));
          updateCommand.AddField(StringTable.att(1043522084), ValueConverter.ToText(lineRow[StringTable.att(1043522084)]));
          updateCommand.AddField(StringTable.att(1043495082), editLineAmount);
          updateCommand.AddField(StringTable.att(1043526518), DateTime.Now);
          updateCommand.EndBatch();
        }
        else
        {
          updateCommand.StartNamedBatch(CommandBuilder.CommandKind.UPDATE, StringTable.att(1043522200));
          updateCommand.AddField(StringTable.att(1043527925), sequence);
          updateCommand.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), lineCode, string.Empty);
          updateCommand.EndBatch();
        }
        sequence++;
      }
      int editJournalCounter = 1;
      journalWriter.SetFields(editCode, editDate, editCustomer, JournalEntryWriter.ReceivableType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), editReference);
      // Queued with the old code before any amount lines, in the same command.
      journalWriter.WriteTwoFieldRecord(originalCode, editCustomer, ref updateCommand);
      if (editGrandTotal > decimal.Zero)
      {
        journalWriter.WriteAmountLines(editDescription, editServerTime, editGrandTotal, ref editJournalCounter, ref updateCommand);
      }
      editExecuteError = string.Empty;
      // All edit batches run in this one Execute; 0 means success.
      int editExecuteResult = updateCommand.Execute(out editExecuteError);
      updateCommand = null;
      if (editExecuteResult == 0)
      {
        AuditLogger auditLogger = new AuditLogger();
        auditLogger.WriteStatusEntry(AuditLogger.StatusCode.RECORDDATA, editAuditUser, StringTable.att(1043553600), string.Empty, editCode, AuditLogger.SortOrder.KEDIT, AccessChecker.bis, string.Empty, editAuditStore, AppConfig.SystemUserName, DateTime.Now);
        result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, editCode);
      }
      else
      {
        result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, editExecuteError);
      }
    }
    return result;
  }

  /// <summary>
  /// Deletes each requested record, lines first and then the header, and queues a journal record
  /// for it. It runs one Execute per record, so one failure does not stop the rest. Failed codes
  /// are collected with a fixed flag of 1 and the error text. The encrypted failure table is
  /// returned even when it is empty.
  /// </summary>
  public string PostEntriesReportFailures(string payload)
  {
    CommandBuilder command;
    DataTable failureTable;
    string code;
    DataRow failureRow;
    string json = string.Empty;
    DataSet resultSet = new DataSet(StringTable.att(1043516645));
    RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
    DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true));
    DataTable recordTable = requestSet.Tables[StringTable.att(1043527194)];
    // Three columns: the code, a flag set to 1 on failure, and the error text.
    failureTable = new DataTable(StringTable.att(1043527177));
    failureTable.Columns.Add(StringTable.att(1043516248));
    failureTable.Columns.Add(StringTable.att(1043527249));
    failureTable.Columns.Add(StringTable.att(1043527210));
    // With no record rows nothing is deleted and an empty failure table is returned.
    foreach (DataRow row in recordTable.Rows)
    {
      code = ValueConverter.ToText(row[StringTable.att(1043516248)]);
      string actionName = StringTable.att(1043553672);
      string store = ValueConverter.ToText(row[StringTable.att(1043527082)]);
      command = new CommandBuilder();
      // Lines are deleted before the header within the same command.
      command.StartNamedBatch(CommandBuilder.CommandKind.DELETE, StringTable.att(1043522200));
      command.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), code, string.Empty);
      command.EndBatch();
      command.StartNamedBatch(CommandBuilder.CommandKind.DELETE, StringTable.att(1043521701));
      command.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), code, string.Empty);
      command.EndBatch();
      JournalEntryWriter journalWriter = new JournalEntryWriter();
      // Queued on the same command so it runs in the same Execute as the deletes, with the system
      // user name as the second value.
      journalWriter.WriteTwoFieldRecord(code, AppConfig.SystemUserName, ref command);
      string executeError = string.Empty;
      // Each record gets its own command and Execute, so a failure affects only this code.
      int executeResult = command.Execute(out executeError);
      command = null;
      if (executeResult == 0)
      {
        AuditLogger auditLogger = new AuditLogger();
        // actionName fills the first text argument of the audit entry, the same position where the
        // posting methods pass the user read from the header.
        auditLogger.WriteStatusEntry(AuditLogger.StatusCode.RECORDDATA, actionName, StringTable.att(1043553635), string.Empty, code, AuditLogger.SortOrder.KEDELETE, AccessChecker.bis, string.Empty, store, AppConfig.SystemUserName, DateTime.Now);
      }
      else
      {
        // The failure is recorded and the loop moves on to the next code.
        failureRow = failureTable.NewRow();
        failureRow[StringTable.att(1043516248)] = code;
        failureRow[StringTable.att(1043527249)] = 1;
        failureRow[StringTable.att(1043527210)] = executeError;
        failureTable.Rows.Add(failureRow);
      }
    }
    resultSet.Tables.Add(failureTable);
    json = JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);
    {
      string encrypted = remoteInvoker.EncryptText(json, true);
      return string.Concat(StringTable.att(1043516894), encrypted);
    }
  }

  /// <summary>
  /// Like PostEntriesReportFailures, but a code is deleted only when a per-code query returns a
  /// value of 0 or less; otherwise it is reported as failed with a fixed message. A query error
  /// ends the whole call, and codes handled earlier in the loop stay deleted.
  /// </summary>
  public string PostEntriesWithBalanceCheck(string payload)
  {
    CommandBuilder command;
    DataTable failureTable;
    string code;
    int executeResult;
    string executeError;
    DataRow failureRow;
    XData countData;
    string json = string.Empty;
    executeResult = -1;
    DataSet resultSet = new DataSet(StringTable.att(1043516645));
    RemoteInvoker remoteInvoker = new RemoteInvoker(AppConfig.ServiceUrl);
    DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(remoteInvoker.DecryptText(payload, true));
    DataTable recordTable = requestSet.Tables[StringTable.att(1043527194)];
    failureTable = new DataTable(StringTable.att(1043527177));
    failureTable.Columns.Add(StringTable.att(1043516248));
    failureTable.Columns.Add(StringTable.att(1043527249));
    failureTable.Columns.Add(StringTable.att(1043527210));
    // One XData instance serves every record; its command text is set again and a parameter is
    // added on each pass.
    countData = new XData(DatabaseContext.Connection);
    string queryError = string.Empty;
    executeError = string.Empty;
    DataTable countTable;
    decimal count;
    count = new decimal();
    string encrypted;
    foreach (DataRow row in recordTable.Rows)
    {
      code = ValueConverter.ToText(row[StringTable.att(1043516248)]);
      string actionName = StringTable.att(1043553672);
      string store = ValueConverter.ToText(row[StringTable.att(1043527082)]);
      queryError = string.Empty;
      executeError = string.Empty;
      // Reset per record, so a code with no query rows counts as 0 and is deleted.
      count = new decimal();
      countData.SQLCommand = StringTable.att(1043592864);
      countData.AddParameter(StringTable.att(1043515707), code);
      countTable = null;
      executeResult = countData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043527350), ref countTable, out queryError, true);
      // A query error returns the DefaultKey error text unencrypted, and the remaining records are
      // not processed.
      if (executeResult > 0)
      {
        return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, queryError);
      }
      // The last row's value decides. For example, a value of 3 blocks deletion, while 0 or a
      // negative value allows it.
      foreach (DataRow countRow in countTable.Rows)
      {
        count = ValueConverter.ToDecimal(countRow[StringTable.att(1043522017)]);
      }
      command = new CommandBuilder();
      if (count <= decimal.Zero)
      {
        // Lines before header, then the journal record, all in one command, as in
        // PostEntriesReportFailures.
        command.StartNamedBatch(CommandBuilder.CommandKind.DELETE, StringTable.att(1043522200));
        command.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), code, string.Empty);
        command.EndBatch();
        command.StartNamedBatch(CommandBuilder.CommandKind.DELETE, StringTable.att(1043521701));
        command.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), code, string.Empty);
        command.EndBatch();
        JournalEntryWriter journalWriter = new JournalEntryWriter();
        journalWriter.WriteTwoFieldRecord(code, AppConfig.SystemUserName, ref command);
        // executeResult now holds this record's Execute result, replacing the query result.
        executeResult = command.Execute(out executeError);
        command = null;
      }
      else
      {
        // Setting -1 sends the record into the failure branch below with the fixed message instead
        // of a database error.
        executeResult = -1;
        executeError = StringTable.att(1043592812);
      }
      // Both a failed Execute and a blocked code reach the failure row; only a real delete with
      // result 0 is audited.
      if (executeResult == 0)
      {
        AuditLogger auditLogger = new AuditLogger();
        auditLogger.WriteStatusEntry(AuditLogger.StatusCode.RECORDDATA, actionName, StringTable.att(1043553635), string.Empty, code, AuditLogger.SortOrder.KEDELETE, AccessChecker.bis, string.Empty, store, AppConfig.SystemUserName, DateTime.Now);
      }
      else
      {
        failureRow = failureTable.NewRow();
        failureRow[StringTable.att(1043516248)] = code;
        failureRow[StringTable.att(1043527249)] = 1;
        failureRow[StringTable.att(1043527210)] = executeError;
        failureTable.Rows.Add(failureRow);
      }
    }
    // The failure table lists blocked codes and codes whose Execute failed, and is returned
    // encrypted after the fixed prefix.
    resultSet.Tables.Add(failureTable);
    json = JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);
    {
      encrypted = remoteInvoker.EncryptText(json, true);
      return string.Concat(StringTable.att(1043516894), encrypted);
    }
  }
}
