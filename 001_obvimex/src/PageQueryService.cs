/*
 * Answers an encrypted paging request by decrypting it, parsing it as a JSON DataSet and reading a
 * date range, optional filters and a zero-based page number from its table. A count query returns
 * the total record count and four totals, which set the page count and clamp the page number; a
 * second query then fetches that page. The reply DataSet holds a one-row summary table and the
 * page rows, serialized to indented JSON, encrypted and prefixed. If either query fails, its error
 * text is returned instead. GetPageSliceJson runs the same steps with different SQL pieces around
 * the shared filter.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class PageQueryService
{
	/// <summary>
	/// Set from each count query's result; it holds the same page count that goes into the summary
	/// row.
	/// </summary>
	private long pageCount;

	private int pageNumber;

	/// <summary>
	/// These four filter values, like pageNumber, persist on the instance between calls and are
	/// read by BuildFilter, so each call assigns them before building the filter; if the request
	/// table has no rows, the previous call's values stay in force.
	/// </summary>
	private string logisticNo = string.Empty;

	private string serialNo = string.Empty;

	private string companyNo = string.Empty;

	private string accessToken = string.Empty;

	public PageQueryService()
	{
	}

	/// <summary>
	/// Returns the fixed prefix plus the encrypted JSON on success, or TextConstants.DefaultKey
	/// joined to the database error text, unencrypted, when a query fails.
	/// </summary>
	public string GetPageJson(string request)
	{
		// The checker is created and discarded; only its construction runs here.
		new AccessChecker();
		string selectSql = string.Empty;
		string countSql = string.Empty;
		string whereSql = string.Empty;
		string message = string.Empty;
		string json = string.Empty;
		long records = 0L;
		long pages = 0L;
		DataSet dataSet = new DataSet(StringTable.Get(1043516645));
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
		// The decrypted request must contain the named table; a missing table leaves initDT null
		// and the loop below throws.
		DataTable initDT = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
		decimal iDominoAmount = default(decimal);
		decimal iMexicanTrainAmount = default(decimal);
		decimal iDoubleZeroAmount = default(decimal);
		decimal iDoubleNineAmount = default(decimal);
		string layoutName = string.Empty;
		DateTime startDate = DateTime.Now;
		DateTime endDate = DateTime.Now;
		// Each row overwrites the same variables, so with several rows the last one wins; when
		// there are no rows the locals keep their defaults, the current time for both dates.
		foreach (DataRow dataRow in initDT.Rows)
		{
			layoutName = ValueConverter.ToText(dataRow[StringTable.Get(1043517217)]);
			startDate = ValueConverter.ToDateTime(dataRow[StringTable.Get(1043472787)]);
			endDate = ValueConverter.ToDateTime(dataRow[StringTable.Get(1043522341)]);
			logisticNo = ValueConverter.ToText(dataRow[StringTable.Get(1043472770)]);
			serialNo = ValueConverter.ToText(dataRow[StringTable.Get(1043472818)]);
			companyNo = ValueConverter.ToText(dataRow[StringTable.Get(1043472802)]);
			accessToken = ValueConverter.ToText(dataRow[StringTable.Get(1043472722)]);
			pageNumber = ValueConverter.ToInt(dataRow[StringTable.Get(1043515603)]);
		}
		DataTable dataTable;
		whereSql = string.Empty;
		selectSql = StringTable.Get(1043472706);
		countSql = StringTable.Get(1043473351);
		// The filter pieces come before the fixed clause, and the same where text is appended to
		// both the count and select statements so that both work on the same rows.
		whereSql = BuildFilter();
		whereSql += StringTable.Get(1043490595);
		selectSql += whereSql;
		countSql += whereSql;
		XData countQuery = new XData(DatabaseContext.Connection);
		dataTable = null;
		countQuery.SQLCommand = countSql;
		// All seven parameters are bound every time, even when BuildFilter left out the clauses
		// that use the filter values.
		countQuery.AddParameter(StringTable.Get(1043524464), startDate);
		countQuery.AddParameter(StringTable.Get(1043525553), endDate);
		countQuery.AddParameter(StringTable.Get(1043475680), logisticNo);
		countQuery.AddParameter(StringTable.Get(1043472437), serialNo);
		countQuery.AddParameter(StringTable.Get(1043475603), companyNo);
		countQuery.AddParameter(StringTable.Get(1043475613), accessToken);
		countQuery.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
		// A positive return signals failure; the message is returned at once, before any output is
		// built.
		if (countQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref dataTable, out message, true) > 0)
		{
			return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, message);
		}
		// With no count row, records and all four totals stay zero, which gives zero pages.
		if (dataTable.Rows.Count > 0)
		{
			records = Convert.ToInt64(dataTable.Rows[0][StringTable.Get(1043516129)]);
			iDominoAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043475599)]);
			iMexicanTrainAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043475641)]);
			iDoubleZeroAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043475626)]);
			iDoubleNineAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043474062)]);
		}
		// Ceiling division: 45 records at a page size of 20 leave remainder 5, so pages = 2 + 1 =
		// 3; 40 records give exactly 2.
		if (records % AppConfig.PageSize == 0)
		{
			pages = records / AppConfig.PageSize;
		}
		else
		{
			pages = records / AppConfig.PageSize + 1;
		}
		pageCount = pages;
		// Page numbers are zero-based; a number past the last page, such as 5 when there are 3
		// pages, resets to 0, and with zero pages every non-negative number resets to 0.
		if (pageNumber + 1 > pages)
		{
			pageNumber = 0;
		}
		// The summary table reuses the name the request table was read from and the same page
		// column name, so the reply mirrors the shape of the request.
		DataTable dataTable2 = new DataTable(StringTable.Get(1043516561));
		dataTable2.Columns.Add(StringTable.Get(1043516141));
		dataTable2.Columns.Add(StringTable.Get(1043516056), typeof(long));
		dataTable2.Columns.Add(StringTable.Get(1043515603), typeof(int));
		dataTable2.Columns.Add(StringTable.Get(1043516041), typeof(long));
		dataTable2.Columns.Add(StringTable.Get(1043522003), typeof(decimal));
		dataTable2.Columns.Add(StringTable.Get(1043521976), typeof(decimal));
		dataTable2.Columns.Add(StringTable.Get(1043475547), typeof(decimal));
		dataTable2.Columns.Add(StringTable.Get(1043475530), typeof(decimal));
		DataRow dataRow2 = dataTable2.NewRow();
		dataRow2[StringTable.Get(1043516141)] = layoutName;
		dataRow2[StringTable.Get(1043516056)] = records;
		// This is the clamped number, so the client learns which page was actually returned.
		dataRow2[StringTable.Get(1043515603)] = pageNumber;
		dataRow2[StringTable.Get(1043516041)] = pages;
		dataRow2[StringTable.Get(1043522003)] = iDominoAmount;
		dataRow2[StringTable.Get(1043521976)] = iMexicanTrainAmount;
		dataRow2[StringTable.Get(1043475547)] = iDoubleZeroAmount;
		dataRow2[StringTable.Get(1043475530)] = iDoubleNineAmount;
		dataTable2.Rows.Add(dataRow2);
		dataSet.Tables.Add(dataTable2);
		// The page size and the offset pageNumber * PageSize are spliced into the SQL as text,
		// while the other values stay bound parameters; page 2 at size 20 starts at row offset 40.
		selectSql += StringTable.Get(1043475576);
		selectSql = selectSql + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (pageNumber * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);
		// The page query must run after the count, because the offset depends on the clamped page
		// number.
		XData pageQuery = new XData(DatabaseContext.Connection);
		dataTable = null;
		pageQuery.SQLCommand = selectSql;
		pageQuery.AddParameter(StringTable.Get(1043524464), startDate);
		pageQuery.AddParameter(StringTable.Get(1043525553), endDate);
		pageQuery.AddParameter(StringTable.Get(1043475680), logisticNo);
		pageQuery.AddParameter(StringTable.Get(1043472437), serialNo);
		pageQuery.AddParameter(StringTable.Get(1043475603), companyNo);
		pageQuery.AddParameter(StringTable.Get(1043475613), accessToken);
		pageQuery.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
		if (pageQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref dataTable, out message, true) > 0)
		{
			return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, message);
		}
		dataSet.Tables.Add(dataTable);
		json = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
		string encrypted = invoker.EncryptText(json, true);
		// Success is marked by the fixed prefix in front of the ciphertext.
		return StringTable.Get(1043516894) + encrypted;
	}

	/// <summary>
	/// Same flow and reply as GetPageJson, but the row query starts from a separate base piece and
	/// takes an extra where piece, the count statement wraps that whole query between a prefix and
	/// a suffix, and a different piece comes before the paging clause.
	/// </summary>
	public string GetPageSliceJson(string request)
	{
		new AccessChecker();
		string fromSql = string.Empty;
		string whereSql = string.Empty;
		string countSql = string.Empty;
		string message = string.Empty;
		string json = string.Empty;
		long records = 0L;
		long pages = 0L;
		DataSet dataSet = new DataSet(StringTable.Get(1043516645));
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
		DataTable initDT = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
		decimal iDominoAmount = default(decimal);
		decimal iMexicanTrainAmount = default(decimal);
		decimal iDoubleZeroAmount = default(decimal);
		decimal iDoubleNineAmount = default(decimal);
		string layoutName = string.Empty;
		DateTime startDate = DateTime.Now;
		DateTime endDate = DateTime.Now;
		foreach (DataRow dataRow in initDT.Rows)
		{
			layoutName = ValueConverter.ToText(dataRow[StringTable.Get(1043517217)]);
			startDate = ValueConverter.ToDateTime(dataRow[StringTable.Get(1043472787)]);
			endDate = ValueConverter.ToDateTime(dataRow[StringTable.Get(1043522341)]);
			logisticNo = ValueConverter.ToText(dataRow[StringTable.Get(1043472770)]);
			serialNo = ValueConverter.ToText(dataRow[StringTable.Get(1043472818)]);
			companyNo = ValueConverter.ToText(dataRow[StringTable.Get(1043472802)]);
			accessToken = ValueConverter.ToText(dataRow[StringTable.Get(1043472722)]);
			pageNumber = ValueConverter.ToInt(dataRow[StringTable.Get(1043515603)]);
		}
		DataTable dataTable;
		whereSql = string.Empty;
		fromSql = StringTable.Get(1043475485);
		whereSql = BuildFilter();
		whereSql += StringTable.Get(1043490595);
		// This extra piece ends up in both the count and the page statement, because both are
		// built from fromSql.
		whereSql += StringTable.Get(1043475713);
		fromSql += whereSql;
		// Built around the filtered query, so the count is taken over the same base and filter as
		// the page query.
		countSql = StringTable.Get(1043476180) + fromSql + StringTable.Get(1043476064);
		XData countQuery = new XData(DatabaseContext.Connection);
		dataTable = null;
		countQuery.SQLCommand = countSql;
		countQuery.AddParameter(StringTable.Get(1043524464), startDate);
		countQuery.AddParameter(StringTable.Get(1043525553), endDate);
		countQuery.AddParameter(StringTable.Get(1043475680), logisticNo);
		countQuery.AddParameter(StringTable.Get(1043472437), serialNo);
		countQuery.AddParameter(StringTable.Get(1043475603), companyNo);
		countQuery.AddParameter(StringTable.Get(1043475613), accessToken);
		countQuery.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
		if (countQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref dataTable, out message, true) > 0)
		{
			return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, message);
		}
		if (dataTable.Rows.Count > 0)
		{
			records = Convert.ToInt64(dataTable.Rows[0][StringTable.Get(1043516129)]);
			iDominoAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043475599)]);
			iMexicanTrainAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043475641)]);
			iDoubleZeroAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043475626)]);
			iDoubleNineAmount = Convert.ToDecimal(dataTable.Rows[0][StringTable.Get(1043474062)]);
		}
		if (records % AppConfig.PageSize == 0)
		{
			pages = records / AppConfig.PageSize;
		}
		else
		{
			pages = records / AppConfig.PageSize + 1;
		}
		pageCount = pages;
		if (pageNumber + 1 > pages)
		{
			pageNumber = 0;
		}
		DataTable dataTable2 = new DataTable(StringTable.Get(1043516561));
		dataTable2.Columns.Add(StringTable.Get(1043516141));
		dataTable2.Columns.Add(StringTable.Get(1043516056), typeof(long));
		dataTable2.Columns.Add(StringTable.Get(1043515603), typeof(int));
		dataTable2.Columns.Add(StringTable.Get(1043516041), typeof(long));
		dataTable2.Columns.Add(StringTable.Get(1043522003), typeof(decimal));
		dataTable2.Columns.Add(StringTable.Get(1043521976), typeof(decimal));
		dataTable2.Columns.Add(StringTable.Get(1043475547), typeof(decimal));
		dataTable2.Columns.Add(StringTable.Get(1043475530), typeof(decimal));
		DataRow dataRow2 = dataTable2.NewRow();
		dataRow2[StringTable.Get(1043516141)] = layoutName;
		dataRow2[StringTable.Get(1043516056)] = records;
		dataRow2[StringTable.Get(1043515603)] = pageNumber;
		dataRow2[StringTable.Get(1043516041)] = pages;
		dataRow2[StringTable.Get(1043522003)] = iDominoAmount;
		dataRow2[StringTable.Get(1043521976)] = iMexicanTrainAmount;
		dataRow2[StringTable.Get(1043475547)] = iDoubleZeroAmount;
		dataRow2[StringTable.Get(1043475530)] = iDoubleNineAmount;
		dataTable2.Rows.Add(dataRow2);
		dataSet.Tables.Add(dataTable2);
		// The piece appended here differs from the one in GetPageJson; the paging clause after it
		// is the same.
		fromSql += StringTable.Get(1043475999);
		fromSql = fromSql + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (pageNumber * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);
		XData pageQuery = new XData(DatabaseContext.Connection);
		dataTable = null;
		pageQuery.SQLCommand = fromSql;
		pageQuery.AddParameter(StringTable.Get(1043524464), startDate);
		pageQuery.AddParameter(StringTable.Get(1043525553), endDate);
		pageQuery.AddParameter(StringTable.Get(1043475680), logisticNo);
		pageQuery.AddParameter(StringTable.Get(1043472437), serialNo);
		pageQuery.AddParameter(StringTable.Get(1043475603), companyNo);
		pageQuery.AddParameter(StringTable.Get(1043475613), accessToken);
		pageQuery.AddParameter(StringTable.Get(1043512880), AppConfig.SystemUserName);
		if (pageQuery.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref dataTable, out message, true) > 0)
		{
			return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, message);
		}
		dataSet.Tables.Add(dataTable);
		json = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
		string encrypted = invoker.EncryptText(json, true);
		return StringTable.Get(1043516894) + encrypted;
	}

	/// <summary>
	/// Adds each clause only when both of its values are non-blank after trimming; one blank value
	/// drops the pair, and with all four blank the filter is empty.
	/// </summary>
	private string BuildFilter()
	{
		string text = string.Empty;
		if (!logisticNo.Trim().Equals(string.Empty) && !serialNo.Trim().Equals(string.Empty))
		{
			text += StringTable.Get(1043476434);
		}
		// The pairs are independent: the company and token clause is added even if the first pair
		// was skipped.
		if (!companyNo.Trim().Equals(string.Empty) && !accessToken.Trim().Equals(string.Empty))
		{
			text += StringTable.Get(1043476371);
		}
		return text;
	}
}
