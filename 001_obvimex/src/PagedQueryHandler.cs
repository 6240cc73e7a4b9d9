/*
 * Turns encrypted request strings into database reads and writes, and returns either an encrypted
 * JSON DataSet behind a fixed prefix or a plain status text. Every public method first decrypts
 * the request through a RemoteInvoker built on AppConfig.ServiceUrl and reads its parameters from
 * a named table. The read methods run XData queries against DatabaseContext.Connection, and the
 * save and batch methods queue batches in a CommandBuilder and then check a single Execute call.
 * QueryTablesAsJson returns two keyed tables, and QueryPage returns one page of a view plus paging
 * figures. SaveEntry and SaveEntryWithCounter add or edit one header row and one detail row with
 * journal lines, and ProcessBatch deletes a list of entries and reports the ones that fail. Only
 * QueryPage leaves state behind, in the two instance fields.
 */
using obvimex;
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

/// <summary>
/// Each call builds its own XData, CommandBuilder and RemoteInvoker objects, so the two fields
/// below are the only values that carry over from one call to the next on the same instance.
/// </summary>
internal sealed class PagedQueryHandler
{
	/// <summary>
	/// Holds the page count worked out by the latest QueryPage call. It is written there and
	/// nowhere else in this class.
	/// </summary>
	private long totalPages;

	/// <summary>
	/// Zero-based page index. QueryPage takes it from the request and sets it back to 0 when it
	/// points past the last page. If a request has no parameter rows, the value from the previous
	/// call is kept.
	/// </summary>
	private int currentPage;

	/// <summary>
	/// Reads the key from the request, then runs two queries that both bind that key as the same
	/// parameter. Each result table is added to one DataSet in that order. If either query reports
	/// a failure, the error text is returned at once and nothing is encrypted. On success, the
	/// DataSet is returned as indented JSON, encrypted with the same invoker and put behind the
	/// fixed prefix.
	/// </summary>
	public string QueryTablesAsJson(string request)
	{
		string sql;
		DataTable table;
		string key;
		string errorText = string.Empty;
		sql = string.Empty;
		string json = string.Empty;
		DataSet result = new DataSet(StringTable.att(1043516645));
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
		// The decrypted text is parsed as a whole DataSet, and only the table with the parameter
		// name is used from it.
		DataTable parameters = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
		key = string.Empty;
		// If there are several rows, the value from the last row wins. If there are none, the key
		// stays empty and both queries still run with an empty parameter.
		foreach (DataRow row in parameters.Rows)
		{
			key = ValueConverter.ToText(row[StringTable.att(1043516248)]);
		}
		sql = StringTable.att(1043528987);
		XData headerData = new XData(DatabaseContext.Connection);
		// The table variable is set to null before each query because it is passed by ref to
		// receive that query's result.
		table = null;
		headerData.SQLCommand = sql;
		headerData.AddParameter(StringTable.att(1043529131), key);
		// A return value above zero counts as failure. The caller then gets
		// TextConstants.DefaultKey joined to the error text, not an encrypted payload.
		if (headerData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043529243), ref table, out errorText, true) > 0)
		{
			return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
		}
		result.Tables.Add(table);
		sql = StringTable.att(1043528380);
		XData detailData = new XData(DatabaseContext.Connection);
		// The variable is set to null again so the second query fills a new table. The first table
		// already belongs to the result DataSet.
		table = null;
		detailData.SQLCommand = sql;
		detailData.AddParameter(StringTable.att(1043529131), key);
		if (detailData.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043529537), ref table, out errorText, true) > 0)
		{
			return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errorText);
		}
		result.Tables.Add(table);
		// Both tables are serialized together, so the client gets them in the order they were
		// added.
		json = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
		string encrypted = invoker.EncryptText(json, true);
		return StringTable.att(1043516894) + encrypted;
	}

	/// <summary>
	/// Counts the rows that match the search text, works out the page count, and clamps the
	/// requested page. It then returns a paging-info table followed by that page's rows, encrypted
	/// like QueryTablesAsJson. The select text and the count text share one view name and one
	/// filter, so the count and the page always describe the same set of rows. Either query failing
	/// returns a fixed plain text instead.
	/// </summary>
	public string QueryPage(string request)
	{
		string viewName = StringTable.att(1043528597);
		string selectSql = string.Empty;
		string countSql = string.Empty;
		string json = string.Empty;
		long totalRows = 0L;
		long pageCount = 0L;
		DataSet result = new DataSet(StringTable.att(1043516645));
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
		DataTable parameters = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true)).Tables[StringTable.att(1043516561)];
		string searchText = string.Empty;
		// The last parameter row sets both the search text and the page. With no rows, the search
		// text stays empty and currentPage keeps its earlier value.
		foreach (DataRow row in parameters.Rows)
		{
			searchText = ValueConverter.ToText(row[StringTable.att(1043517217)]);
			currentPage = ValueConverter.ToInt(row[StringTable.att(1043515603)]);
		}
		string filter = string.Empty;
		selectSql = StringTable.att(1043528577) + viewName + StringTable.att(1043522804);
		countSql = StringTable.att(1043522786) + viewName + StringTable.att(1043522643);
		filter = StringTable.att(1043522648);
		// The same filter is appended to both statements so that the total used for paging matches
		// the rows the page query can return.
		selectSql += filter;
		countSql += filter;
		XData countData = new XData(DatabaseContext.Connection);
		DataTable queryTable = null;
		countData.SQLCommand = countSql;
		// The two filter parameters get the same value: the search text with the same fixed piece
		// added before and after it.
		countData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
		countData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
		if (countData.ExecuteSQLQueryToDataTable(StringTable.att(1043516144), ref queryTable, true) > 0)
		{
			return StringTable.att(1043516722);
		}
		// If the count query returns no rows, the total stays 0. That leads to zero pages and page
		// 0.
		if (queryTable.Rows.Count > 0)
		{
			totalRows = Convert.ToInt64(queryTable.Rows[0][StringTable.att(1043516129)]);
		}
		// This is ceiling division. With PageSize 20, a total of 40 gives 40/20 = 2 pages, a total
		// of 45 gives 45/20 + 1 = 3 pages, and a total of 0 gives 0 pages.
		if (totalRows % AppConfig.PageSize == 0L)
		{
			pageCount = totalRows / AppConfig.PageSize;
		}
		else
		{
			pageCount = totalRows / AppConfig.PageSize + 1;
		}
		totalPages = pageCount;
		// The page is zero-based, so with 3 pages the indexes 0 to 2 are kept and 3 or higher is
		// reset to 0. With 0 pages, every requested page becomes 0.
		if (currentPage + 1 > pageCount)
		{
			currentPage = 0;
		}
		// The paging-info table has the same name as the request's parameter table. It echoes the
		// search text, the total, the page after clamping, and the page count. The first column is
		// added without a type, so it is a string column.
		DataTable pageInfo = new DataTable(StringTable.att(1043516561));
		pageInfo.Columns.Add(StringTable.att(1043516141));
		pageInfo.Columns.Add(StringTable.att(1043516056), typeof(long));
		pageInfo.Columns.Add(StringTable.att(1043515603), typeof(int));
		pageInfo.Columns.Add(StringTable.att(1043516041), typeof(long));
		DataRow infoRow = pageInfo.NewRow();
		infoRow[StringTable.att(1043516141)] = searchText;
		infoRow[StringTable.att(1043516056)] = totalRows;
		infoRow[StringTable.att(1043515603)] = currentPage;
		infoRow[StringTable.att(1043516041)] = pageCount;
		pageInfo.Rows.Add(infoRow);
		result.Tables.Add(pageInfo);
		// The pieces appended here carry the page size and an offset as literal text. The offset
		// is currentPage times PageSize, so page 2 with a size of 20 gives an offset of 40.
		selectSql += StringTable.att(1043529038);
		selectSql = selectSql + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (currentPage * AppConfig.PageSize).ToString() + StringTable.att(1043521293);
		XData pageData = new XData(DatabaseContext.Connection);
		// The variable is set to null again so the page query fills a new table. The count table
		// is no longer needed.
		queryTable = null;
		pageData.SQLCommand = selectSql;
		// The page query gets the same two parameters as the count query, keeping the two results
		// consistent.
		pageData.AddParameter(StringTable.att(1043515707), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
		pageData.AddParameter(StringTable.att(1043516112), StringTable.att(1043515688) + searchText + StringTable.att(1043515688));
		if (pageData.ExecuteSQLQueryToDataTable(StringTable.att(1043515931), ref queryTable, true) > 0)
		{
			return StringTable.att(1043516722);
		}
		// The page rows come after the paging-info table in the returned DataSet.
		result.Tables.Add(queryTable);
		json = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
		string encrypted = invoker.EncryptText(json, true);
		return StringTable.att(1043516894) + encrypted;
	}

	/// <summary>
	/// Adds or edits one journal entry made of the first header row and the first detail row. The
	/// request is parsed with ZALVATECJsonDataset instead of JsonConvert. The parameter table gives
	/// the operation code, which selects the Add or Edit branch. Each branch checks access first,
	/// then queues header, detail and journal batches in one CommandBuilder and checks them with a
	/// single Execute call. It returns TextConstants.SecondaryKey joined to the number on success,
	/// or TertiaryKey joined to the error text on failure.
	/// </summary>
	public string SaveEntry(string request)
	{
		string result = string.Empty;
		SequenceNumbering numbering = new SequenceNumbering(StringTable.att(1043528597));
		JournalEntryWriter journal = new JournalEntryWriter();
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
		obvimex.Utils.ZALVATECJsonDataset jsonDataset = new obvimex.Utils.ZALVATECJsonDataset(invoker.DecryptText(request, true));
		DataSet source = jsonDataset.ToDataset();
		DataTable parameters = source.Tables[StringTable.att(1043516561)];
		int operation = -1;
		// The last parameter row wins. With no rows the code stays -1, and the method then reaches
		// the end with an empty result.
		foreach (DataRow row in parameters.Rows)
		{
			operation = ValueConverter.ToInt(row[StringTable.att(1043527120)]);
		}
		DataTable headerTable = source.Tables[StringTable.att(1043529243)];
		DataTable detailTable = source.Tables[StringTable.att(1043529537)];
		// Both tables must have at least one row before any access check or database work happens.
		// Each empty case returns its own fixed message.
		if (headerTable.Rows.Count == 0)
		{
			result = StringTable.att(1043526532);
			return result;
		}
		if (detailTable.Rows.Count == 0)
		{
			result = StringTable.att(1043527105);
			return result;
		}
		new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
		AccessChecker access = new AccessChecker();
		string denialReason = string.Empty;
		// In Add mode, access for the Add posting mode must be granted. If it is denied, the
		// reason is returned behind a fixed prefix and nothing is written.
		if (operation == ValueConverter.AddMode)
		{
			if (!access.HasAccess(StringTable.att(1043522617), AccessChecker.PostingMode.Add, out denialReason))
			{
				result = StringTable.att(1043521496) + denialReason;
				return result;
			}
			DataRow header = headerTable.Rows[0];
			DataRow detail = detailTable.Rows[0];
			string number = ValueConverter.ToText(header[StringTable.att(1043516248)]);
			string description = ValueConverter.ToText(header[StringTable.att(1043527082)]);
			// When the submitted number, trimmed, equals a fixed text, a new number is taken from
			// the SequenceNumbering built on the view name. The rest of the method uses that new
			// number, including the success result.
			if (number.Trim().Equals(StringTable.att(1043527165)))
			{
				number = numbering.BuildNumber();
			}
			XData lookup = new XData(DatabaseContext.Connection);
			// A result of 1 means the number is already on the header table. The method stops with
			// a message that embeds the number, before any batch is built.
			if (lookup.FoundOnTable(StringTable.att(1043529243), StringTable.att(1043516248), number) == 1)
			{
				result = StringTable.att(1043529490) + number + StringTable.att(1043527066);
				return result;
			}
			DateTime entryDate = ValueConverter.ToDateTime(header[StringTable.att(1043514035)]);
			string reference = ValueConverter.ToText(header[StringTable.att(1043529480)]);
			string journalText = ValueConverter.ToText(header[StringTable.att(1043514025)]);
			string headerAccount = ValueConverter.ToText(header[StringTable.att(1043513944)]);
			string detailAccount = ValueConverter.ToText(detail[StringTable.att(1043513944)]);
			decimal amount = ValueConverter.ToDecimal(header[StringTable.att(1043513866)]);
			// Each StartNamedBatch and EndBatch pair describes one command on a named table. Their
			// outcome is checked only once, at Execute below.
			CommandBuilder commands = new CommandBuilder();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Add, StringTable.att(1043529243));
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043529535), reference);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(header[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043529518), entryDate);
			commands.AddField(StringTable.att(1043527441), ValueConverter.ToText(header[StringTable.att(1043527441)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(header[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(header[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(header[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(header[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043527896), ValueConverter.ToDecimal(header[StringTable.att(1043527896)]));
			commands.AddField(StringTable.att(1043527881), ValueConverter.ToText(header[StringTable.att(1043527881)]));
			commands.AddField(StringTable.att(1043526518), DateTime.Now);
			commands.EndBatch();
			int lineNumber = 1;
			// The detail key joins the entry number, the system user name, the current tick count
			// and the line number with the same separator piece. The tick count makes repeated
			// adds of the same number produce different keys.
			string detailKey = number + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + lineNumber.ToString();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Add, StringTable.att(1043529537));
			commands.AddField(StringTable.att(1043514087), detailKey);
			commands.AddField(StringTable.att(1043527925), lineNumber);
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(detail[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(detail[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(detail[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(detail[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043527911), DateTime.Now);
			commands.EndBatch();
			// lineCounter is passed by ref to each WriteAmountLine call, so the journal lines
			// share one running count that starts at 1.
			int lineCounter = 1;
			// SetFields stores the values that the later journal writer calls use on this
			// instance, so it has to run before them.
			journal.SetFields(number, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), journalText);
			// Journal lines are written only for a positive header amount. A zero or negative
			// amount still saves the header and detail rows, but with no journal lines. The two
			// lines use the same amount, one on the header account and one on the detail account,
			// and differ in their second argument.
			if (amount > decimal.Zero)
			{
				journal.WriteAmountLine(headerAccount, StringTable.att(1043513362), amount, ref lineCounter, ref commands);
				journal.WriteAmountLine(detailAccount, StringTable.att(1043513410), amount, ref lineCounter, ref commands);
			}
			string errorText = string.Empty;
			// Execute returning 0 is the only success case. Only then is the audit entry written
			// with SortOrder.Added, and the result carries the number, which may be the generated
			// one.
			if (commands.Execute(out errorText) == 0)
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.att(1043522606), string.Empty, number, string.Empty, AuditLogger.SortOrder.Added, AccessChecker.bis, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
				result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, number);
			}
			else
			{
				result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
			}
		}
		else if (operation == ValueConverter.EditMode)
		{
			// The Edit branch checks Edit access. It neither generates a number nor checks for
			// duplicates, and its header batch writes one field that differs from the Add branch.
			if (!access.HasAccess(StringTable.att(1043522617), AccessChecker.PostingMode.Edit, out denialReason))
			{
				result = StringTable.att(1043521496) + denialReason;
				return result;
			}
			DataRow header = headerTable.Rows[0];
			DataRow detail = detailTable.Rows[0];
			string number = ValueConverter.ToText(header[StringTable.att(1043516248)]);
			// The original number is read separately so the header update can find the stored row
			// even when the number itself has changed.
			string originalNumber = ValueConverter.ToText(header[StringTable.att(1043526991)]);
			string description = ValueConverter.ToText(header[StringTable.att(1043527082)]);
			DateTime entryDate = ValueConverter.ToDateTime(header[StringTable.att(1043514035)]);
			string reference = ValueConverter.ToText(header[StringTable.att(1043529480)]);
			string journalText = ValueConverter.ToText(header[StringTable.att(1043514025)]);
			// The edit uses the detail key that the client sends back, not a newly built one, and
			// it sets the line number to 1.
			string detailKey = ValueConverter.ToText(detail[StringTable.att(1043514087)]);
			string headerAccount = ValueConverter.ToText(header[StringTable.att(1043513944)]);
			string detailAccount = ValueConverter.ToText(detail[StringTable.att(1043513944)]);
			decimal amount = ValueConverter.ToDecimal(header[StringTable.att(1043513866)]);
			CommandBuilder commands = new CommandBuilder();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Edit, StringTable.att(1043529243));
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043529535), reference);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(header[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043529518), entryDate);
			commands.AddField(StringTable.att(1043527441), ValueConverter.ToText(header[StringTable.att(1043527441)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(header[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(header[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(header[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(header[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043527896), ValueConverter.ToDecimal(header[StringTable.att(1043527896)]));
			commands.AddField(StringTable.att(1043527689), ValueConverter.ToText(header[StringTable.att(1043527689)]));
			commands.AddField(StringTable.att(1043526518), DateTime.Now);
			// The header update matches on the original number while writing the possibly new
			// number, so renaming an entry still updates the same row.
			commands.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), originalNumber, string.Empty);
			commands.EndBatch();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Edit, StringTable.att(1043529537));
			commands.AddField(StringTable.att(1043514087), detailKey);
			commands.AddField(StringTable.att(1043527925), 1);
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(detail[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(detail[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(detail[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(detail[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043527911), DateTime.Now);
			// The detail row is matched on its own key, and its number field is set to the current
			// header number.
			commands.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), detailKey, string.Empty);
			commands.EndBatch();
			int lineCounter = 1;
			journal.SetFields(number, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), journalText);
			// This record is queued with the original number and the reference before the new
			// amount lines are written. ProcessBatch makes the same call after its deletes.
			journal.WriteTwoFieldRecord(originalNumber, reference, ref commands);
			if (amount > decimal.Zero)
			{
				journal.WriteAmountLine(headerAccount, StringTable.att(1043513362), amount, ref lineCounter, ref commands);
				journal.WriteAmountLine(detailAccount, StringTable.att(1043513410), amount, ref lineCounter, ref commands);
			}
			string errorText = string.Empty;
			if (commands.Execute(out errorText) == 0)
			{
				AuditLogger logger = new AuditLogger();
				// The audit entry for an edit uses SortOrder.Edited. Otherwise it matches the Add
				// branch's entry.
				logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.att(1043522606), string.Empty, number, string.Empty, AuditLogger.SortOrder.Edited, AccessChecker.bis, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
				result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, number);
			}
			else
			{
				result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
			}
		}
		// Any operation code other than AddMode or EditMode returns the empty initial result.
		return result;
	}

	/// <summary>
	/// Follows SaveEntry step for step, with two differences in the Add branch. The
	/// duplicate-number message uses a different prefix. When the caller also holds the ServerDate
	/// posting mode, the entry date from the request is replaced with the date read through
	/// SalesRepository. The Edit branch is the same as in SaveEntry.
	/// </summary>
	public string SaveEntryWithCounter(string request)
	{
		string result = string.Empty;
		SequenceNumbering numbering = new SequenceNumbering(StringTable.att(1043528597));
		JournalEntryWriter journal = new JournalEntryWriter();
		SalesRepository sales = new SalesRepository();
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
		obvimex.Utils.ZALVATECJsonDataset jsonDataset = new obvimex.Utils.ZALVATECJsonDataset(invoker.DecryptText(request, true));
		DataSet source = jsonDataset.ToDataset();
		DataTable parameters = source.Tables[StringTable.att(1043516561)];
		int operation = -1;
		// The last parameter row sets the operation. With no rows it stays -1, and no branch runs.
		foreach (DataRow row in parameters.Rows)
		{
			operation = ValueConverter.ToInt(row[StringTable.att(1043527120)]);
		}
		DataTable headerTable = source.Tables[StringTable.att(1043529243)];
		DataTable detailTable = source.Tables[StringTable.att(1043529537)];
		// The empty-table checks come before the access check, as in SaveEntry.
		if (headerTable.Rows.Count == 0)
		{
			result = StringTable.att(1043526532);
			return result;
		}
		if (detailTable.Rows.Count == 0)
		{
			result = StringTable.att(1043527105);
			return result;
		}
		new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
		AccessChecker access = new AccessChecker();
		string denialReason = string.Empty;
		if (operation == ValueConverter.AddMode)
		{
			// Add access is checked before the number is generated or checked for duplicates.
			if (!access.HasAccess(StringTable.att(1043522617), AccessChecker.PostingMode.Add, out denialReason))
			{
				result = StringTable.att(1043521496) + denialReason;
				return result;
			}
			DataRow header = headerTable.Rows[0];
			DataRow detail = detailTable.Rows[0];
			string number = ValueConverter.ToText(header[StringTable.att(1043516248)]);
			string description = ValueConverter.ToText(header[StringTable.att(1043527082)]);
			// The same fixed text as in SaveEntry asks for a generated number.
			if (number.Trim().Equals(StringTable.att(1043527165)))
			{
				number = numbering.BuildNumber();
			}
			XData lookup = new XData(DatabaseContext.Connection);
			if (lookup.FoundOnTable(StringTable.att(1043529243), StringTable.att(1043516248), number) == 1)
			{
				// The duplicate message here starts with a different piece from SaveEntry's, but
				// it is still followed by the number.
				result = StringTable.att(1043527146) + number + StringTable.att(1043527066);
				return result;
			}
			DateTime entryDate = ValueConverter.ToDateTime(header[StringTable.att(1043514035)]);
			// This access check does not block the save. Granted, it swaps in the server date, and
			// the header field and the journal fields both use that date. Denied, it only keeps
			// the client's date, and the denial reason is not used.
			if (access.HasAccess(StringTable.att(1043522617), AccessChecker.PostingMode.ServerDate, out denialReason))
			{
				entryDate = sales.ReadServerDate();
			}
			string reference = ValueConverter.ToText(header[StringTable.att(1043529480)]);
			string journalText = ValueConverter.ToText(header[StringTable.att(1043514025)]);
			string headerAccount = ValueConverter.ToText(header[StringTable.att(1043513944)]);
			string detailAccount = ValueConverter.ToText(detail[StringTable.att(1043513944)]);
			decimal amount = ValueConverter.ToDecimal(header[StringTable.att(1043513866)]);
			CommandBuilder commands = new CommandBuilder();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Add, StringTable.att(1043529243));
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043529535), reference);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(header[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043529518), entryDate);
			commands.AddField(StringTable.att(1043527441), ValueConverter.ToText(header[StringTable.att(1043527441)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(header[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(header[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(header[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(header[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043527896), ValueConverter.ToDecimal(header[StringTable.att(1043527896)]));
			commands.AddField(StringTable.att(1043527881), ValueConverter.ToText(header[StringTable.att(1043527881)]));
			commands.AddField(StringTable.att(1043526518), DateTime.Now);
			commands.EndBatch();
			int lineNumber = 1;
			// The detail key is built the same way as in SaveEntry, so it differs on each call
			// because of the tick count.
			string detailKey = number + StringTable.att(1043514111) + AppConfig.SystemUserName + StringTable.att(1043514111) + DateTime.Now.Ticks.ToString() + StringTable.att(1043514111) + lineNumber.ToString();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Add, StringTable.att(1043529537));
			commands.AddField(StringTable.att(1043514087), detailKey);
			commands.AddField(StringTable.att(1043527925), lineNumber);
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(detail[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(detail[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(detail[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(detail[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043527911), DateTime.Now);
			commands.EndBatch();
			int lineCounter = 1;
			// The journal gets the entry date after any server-date swap, so the header and the
			// journal lines carry the same date.
			journal.SetFields(number, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), journalText);
			if (amount > decimal.Zero)
			{
				journal.WriteAmountLine(headerAccount, StringTable.att(1043513362), amount, ref lineCounter, ref commands);
				journal.WriteAmountLine(detailAccount, StringTable.att(1043513410), amount, ref lineCounter, ref commands);
			}
			string errorText = string.Empty;
			// Only a 0 from Execute leads to the audit entry and the success result that carries
			// the number.
			if (commands.Execute(out errorText) == 0)
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.att(1043522606), string.Empty, number, string.Empty, AuditLogger.SortOrder.Added, AccessChecker.bis, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
				result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, number);
			}
			else
			{
				result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
			}
		}
		else if (operation == ValueConverter.EditMode)
		{
			// The Edit branch has no server-date check, so an edited entry keeps the date from the
			// request.
			if (!access.HasAccess(StringTable.att(1043522617), AccessChecker.PostingMode.Edit, out denialReason))
			{
				result = StringTable.att(1043521496) + denialReason;
				return result;
			}
			DataRow header = headerTable.Rows[0];
			DataRow detail = detailTable.Rows[0];
			string number = ValueConverter.ToText(header[StringTable.att(1043516248)]);
			string originalNumber = ValueConverter.ToText(header[StringTable.att(1043526991)]);
			string description = ValueConverter.ToText(header[StringTable.att(1043527082)]);
			DateTime entryDate = ValueConverter.ToDateTime(header[StringTable.att(1043514035)]);
			string reference = ValueConverter.ToText(header[StringTable.att(1043529480)]);
			string journalText = ValueConverter.ToText(header[StringTable.att(1043514025)]);
			string detailKey = ValueConverter.ToText(detail[StringTable.att(1043514087)]);
			string headerAccount = ValueConverter.ToText(header[StringTable.att(1043513944)]);
			string detailAccount = ValueConverter.ToText(detail[StringTable.att(1043513944)]);
			decimal amount = ValueConverter.ToDecimal(header[StringTable.att(1043513866)]);
			CommandBuilder commands = new CommandBuilder();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Edit, StringTable.att(1043529243));
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043529535), reference);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(header[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043529518), entryDate);
			commands.AddField(StringTable.att(1043527441), ValueConverter.ToText(header[StringTable.att(1043527441)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(header[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(header[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(header[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(header[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043527896), ValueConverter.ToDecimal(header[StringTable.att(1043527896)]));
			commands.AddField(StringTable.att(1043527689), ValueConverter.ToText(header[StringTable.att(1043527689)]));
			commands.AddField(StringTable.att(1043526518), DateTime.Now);
			// The header row is matched on the original number, as in SaveEntry's edit.
			commands.AddCondition(StringTable.att(1043514066), StringTable.att(1043515119), originalNumber, string.Empty);
			commands.EndBatch();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Edit, StringTable.att(1043529537));
			commands.AddField(StringTable.att(1043514087), detailKey);
			commands.AddField(StringTable.att(1043527925), 1);
			commands.AddField(StringTable.att(1043514066), number);
			commands.AddField(StringTable.att(1043513944), ValueConverter.ToText(detail[StringTable.att(1043513944)]));
			commands.AddField(StringTable.att(1043513866), ValueConverter.ToDecimal(detail[StringTable.att(1043513866)]));
			commands.AddField(StringTable.att(1043513930), ValueConverter.ToText(detail[StringTable.att(1043513930)]));
			commands.AddField(StringTable.att(1043513885), ValueConverter.ToDecimal(detail[StringTable.att(1043513885)]));
			commands.AddField(StringTable.att(1043514025), ValueConverter.ToText(detail[StringTable.att(1043514025)]));
			commands.AddField(StringTable.att(1043527911), DateTime.Now);
			commands.AddCondition(StringTable.att(1043514087), StringTable.att(1043515119), detailKey, string.Empty);
			commands.EndBatch();
			int lineCounter = 1;
			journal.SetFields(number, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.att(1043513673), journalText);
			// The two-field record is queued with the original number before the amount lines, in
			// the same order as SaveEntry.
			journal.WriteTwoFieldRecord(originalNumber, reference, ref commands);
			if (amount > decimal.Zero)
			{
				journal.WriteAmountLine(headerAccount, StringTable.att(1043513362), amount, ref lineCounter, ref commands);
				journal.WriteAmountLine(detailAccount, StringTable.att(1043513410), amount, ref lineCounter, ref commands);
			}
			string errorText = string.Empty;
			if (commands.Execute(out errorText) == 0)
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.att(1043522606), string.Empty, number, string.Empty, AuditLogger.SortOrder.Edited, AccessChecker.bis, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
				result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, number);
			}
			else
			{
				result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errorText);
			}
		}
		// An unmatched operation code returns an empty string.
		return result;
	}

	/// <summary>
	/// Deletes each entry named in the request's entry table and returns only the failures,
	/// encrypted behind the fixed prefix. Each row gets its own CommandBuilder and its own Execute
	/// call, so one failed row does not stop the rows after it. A successful row is audited with
	/// SortOrder.Deleted. A failed row adds a row holding the number, the constant 1 and the error
	/// text.
	/// </summary>
	public string ProcessBatch(string request)
	{
		CommandBuilder commands;
		string json = string.Empty;
		DataSet result = new DataSet(StringTable.att(1043516645));
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);
		DataSet source = JsonConvert.DeserializeObject<DataSet>(invoker.DecryptText(request, true));
		DataTable entries = source.Tables[StringTable.att(1043527194)];
		// The three failure columns are added without a type, so they are string columns, and the
		// 1 stored below is kept as text.
		DataTable failures = new DataTable(StringTable.att(1043527177));
		failures.Columns.Add(StringTable.att(1043527229));
		failures.Columns.Add(StringTable.att(1043527249));
		failures.Columns.Add(StringTable.att(1043527210));
		foreach (DataRow row in entries.Rows)
		{
			string number = ValueConverter.ToText(row[StringTable.att(1043516248)]);
			string description = ValueConverter.ToText(row[StringTable.att(1043527082)]);
			// A new builder for each row keeps a failed row's commands out of the next row's
			// Execute.
			commands = new CommandBuilder();
			// The detail batch is queued before the header batch, and both match rows on the same
			// number.
			commands.StartNamedBatch(CommandBuilder.CommandKind.Del, StringTable.att(1043529537));
			commands.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), number, string.Empty);
			commands.EndBatch();
			commands.StartNamedBatch(CommandBuilder.CommandKind.Del, StringTable.att(1043529243));
			commands.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), number, string.Empty);
			commands.EndBatch();
			// The two-field record is written with the number and the system user name, after the
			// deletes in the same builder.
			new JournalEntryWriter().WriteTwoFieldRecord(number, AppConfig.SystemUserName, ref commands);
			string errorText = string.Empty;
			// 0 means the row's batches succeeded. Any other result is kept as a failure row and
			// does not go to the audit log.
			if (commands.Execute(out errorText) == 0)
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteResultEntry(AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.att(1043523012), string.Empty, number, string.Empty, AuditLogger.SortOrder.Deleted, AccessChecker.bis, string.Empty, description, AppConfig.SystemUserName, DateTime.Now);
			}
			else
			{
				DataRow failure = failures.NewRow();
				failure[StringTable.att(1043527229)] = number;
				failure[StringTable.att(1043527249)] = 1;
				failure[StringTable.att(1043527210)] = errorText;
				failures.Rows.Add(failure);
			}
		}
		// The failures table is added even when it is empty, so the client always gets a table. No
		// rows in it means every entry was deleted.
		result.Tables.Add(failures);
		json = JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
		string encrypted = invoker.EncryptText(json, true);
		return StringTable.att(1043516894) + encrypted;
	}
}
