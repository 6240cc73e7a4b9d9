/*
 * Serves paged lookups, record loading, saving and deleting for header records and their detail
 * rows, with each public method taking an encrypted request string. Each method decrypts the
 * request with RemoteInvoker, reads its parameters from a named table in the resulting DataSet,
 * and then works on the database through XData queries or a CommandBuilder that collects insert,
 * update and delete batches with journal lines and runs them in one Execute call. The read methods
 * and ExportErrorLog serialize their result DataSet to indented JSON, encrypt it, and prefix it
 * with a string-table value. The save methods instead return a key joined with an error or a
 * record number. The fields totalPages and pageIndex are written by BuildPagedJson and kept on the
 * instance, so a reused instance carries the last page index into its next call.
 */
using obvimex;
using System.Data;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using Pelvonor;
using System;
using System.Drawing.Imaging;
using Pelvonor.Database;
using Npgsql;
using obvimex.Utils;


/// <summary>
/// Each public method is self-contained and builds its own invoker, query objects and builder, so
/// the methods can be called in any order; only BuildPagedJson touches the two fields.
/// </summary>
sealed class PageQueryService2
{
	/// <summary>
	/// Receives the page count computed by the latest BuildPagedJson call on this instance; it
	/// starts at 0 until then.
	/// </summary>
	long totalPages = 0;
	/// <summary>
	/// Zero-based page index from the request. Because it is a field, a request whose parameter
	/// table has no rows leaves the value from the previous call on this instance, or 0 on a new
	/// instance.
	/// </summary>
	int pageIndex;
	
	public PageQueryService2()
	{

	}


	/// <summary>
	/// Counts the rows that match a keyword, derives the page count, clamps the requested page
	/// index and then fetches that one page. On success it returns a prefix plus encrypted JSON
	/// holding a paging table followed by the page rows; if either query fails it returns a fixed
	/// string-table value instead.
	/// </summary>
	public string BuildPagedJson ( string request )
	{
		// menangani data grid dengan paging
		string dataQuery = string.Empty ;
		string countQuery = string.Empty;
		string filterClause = string.Empty;
		string json = string.Empty;

		long recordCount = 0;
		long pageCount = 0;

		// The DataSet name becomes the root name in the serialized JSON that the caller reads.
		DataSet result = new DataSet( StringTable.Get(1043516645) );

		RemoteInvoker invoker = new RemoteInvoker( AppConfig.ServiceUrl );
		// The decrypted request must deserialize to a DataSet that contains this named parameter
		// table; the paging table built below reuses the same name.
		DataTable info = JsonConvert.DeserializeObject<DataSet>( invoker.DecryptText( request, true ) ).Tables[StringTable.Get(1043516561)];
		string keyword = string.Empty;
		// Each row overwrites the previous values, so with several rows the last row wins. With no
		// rows the keyword stays empty and pageIndex keeps its old value.
		foreach( DataRow row in info.Rows )
		{
			keyword = ValueConverter.ToText( row[StringTable.Get(1043517217)] );
			pageIndex = ValueConverter.ToInt( row[StringTable.Get(1043515603)] );
		}

		dataQuery = StringTable.Get(1043527726);
		countQuery = StringTable.Get(1043528041);
		filterClause = StringTable.Get(1043529167);
		// The same filter clause is appended to both queries, so the count and the page fetch see
		// the same set of rows.
		dataQuery += filterClause;
		countQuery += filterClause;

		XData countData = new XData( DatabaseContext.Connection );
		DataTable table = null;
		countData.SQLCommand = countQuery;
		// Both filter parameters get the keyword wrapped on each side by the same string-table
		// value. The page query below binds the identical pair so that its filter matches the
		// count.
		countData.AddParameter( StringTable.Get(1043529131), StringTable.Get(1043515688) + keyword + StringTable.Get(1043515688) );
		countData.AddParameter( StringTable.Get(1043529048), StringTable.Get(1043515688) + keyword + StringTable.Get(1043515688) );

		// A positive return from the query helper is treated as failure here. The method then
		// returns before anything is serialized or encrypted.
		if(countData.ExecuteSQLQueryToDataTable( StringTable.Get(1043516144), ref table, true ) > 0)
		{
			return StringTable.Get(1043516722);
		}

		// ambil jumlah data
		if(table.Rows.Count>0)
		{
			// The count is read from the first row of the count result; if that result has no
			// rows, recordCount stays 0 and so does the page count.
			recordCount = Convert.ToInt64( table.Rows[0][StringTable.Get(1043516129)] );
		}

		// menghitung jumlah page
		if(recordCount % AppConfig.PageSize == 0 )
		{
			// Ceiling division. For example, with 40 records and a page size of 20, the remainder
			// is 0 and the page count is 2. With 45 records the remainder is 5, so the count is 45
			// / 20 + 1 = 3. With 0 records the count is 0.
			pageCount = recordCount / AppConfig.PageSize ;
		}
		else
		{
			pageCount = recordCount / AppConfig.PageSize + 1 ;
		}

		// Kept on the instance; only the local pageCount is sent back to the caller.
		totalPages = pageCount;

		// validasi untuk posisi index
		if(  pageIndex + 1  > pageCount)
		{
			// An index past the last page falls back to the first page. With 3 pages, index 3
			// gives 4 > 3 and is reset to 0, while index 2 is kept. With 0 pages any non-negative
			// index resets to 0.
			pageIndex = 0;

		}

		// The reply's paging table has the request table's name and four columns: the keyword
		// (untyped, so string), the record count (long), the clamped page index (int) and the page
		// count (long). The client can therefore see the corrected index rather than the one it
		// asked for.
		DataTable paging = new DataTable( StringTable.Get(1043516561) );
		paging.Columns.Add( StringTable.Get(1043516141) );
		paging.Columns.Add( StringTable.Get(1043516056), typeof(long) );
		paging.Columns.Add( StringTable.Get(1043515603), typeof(int) );
		paging.Columns.Add( StringTable.Get(1043516041), typeof(long) );

		DataRow pagingRow = paging.NewRow();
		pagingRow[StringTable.Get(1043516141)] = keyword;
		pagingRow[StringTable.Get(1043516056)] = recordCount;
		pagingRow[StringTable.Get(1043515603)] = pageIndex;
		pagingRow[StringTable.Get(1043516041)] = pageCount;


		paging.Rows.Add(pagingRow);
		// The paging table is added before the page rows, so it is the first table in the result
		// and the data table is the second.
		result.Tables.Add(paging);

		dataQuery += StringTable.Get(1043529038);
		// The page size and the offset pageIndex * PageSize are spliced into the query text as
		// numbers between string-table fragments. For example, page index 2 with a page size of 20
		// inserts 20 and 40.
		dataQuery = dataQuery + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (pageIndex * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);

		XData pageData = new XData( DatabaseContext.Connection );
		// Reset so the second query fills a new table through the ref parameter instead of reusing
		// the count table.
		table = null;
		pageData.SQLCommand = dataQuery;
		pageData.AddParameter( StringTable.Get(1043529131), StringTable.Get(1043515688) + keyword + StringTable.Get(1043515688) );
		pageData.AddParameter( StringTable.Get(1043529048), StringTable.Get(1043515688) + keyword + StringTable.Get(1043515688) );

		// The failure return is the same as for the count query, so the caller cannot tell which
		// of the two queries failed.
		if(pageData.ExecuteSQLQueryToDataTable( StringTable.Get(1043515931), ref table, true ) > 0)
		{
			return StringTable.Get(1043516722);
		}

		// Whatever table the query helper returned through the ref parameter is added as the
		// second table.
		result.Tables.Add(table);

		// serialisasi
		json = JsonConvert.SerializeObject( result, Formatting.Indented );
		{
			// The JSON is encrypted with the same invoker that decrypted the request, and the
			// string-table prefix is prepended to the encrypted text.
			string encrypted = invoker.EncryptText( json, true );
			return StringTable.Get(1043516894) + encrypted;
		}
	}

	/// <summary>
	/// Loads one record by its number as two tables, a header table first and a detail table
	/// second, and returns them as prefixed encrypted JSON. If either query fails it returns
	/// DefaultKey joined with the helper's error text.
	/// </summary>
	public string LoadRecordsJson( string request )
	{
		string query = string.Empty;
		string errorText = string.Empty;
		string json = string.Empty;
		DataTable table = null;

		// The root name matches the one BuildPagedJson uses, so both replies share the same JSON
		// shape at the top level.
		DataSet result = new DataSet( StringTable.Get(1043516645) );
		RemoteInvoker invoker = new RemoteInvoker( AppConfig.ServiceUrl );
		DataTable info = JsonConvert.DeserializeObject<DataSet>( invoker.DecryptText( request, true ) ).Tables[StringTable.Get(1043516561)];
		string recordNo = string.Empty;
		// The last row's record number wins; with no rows the number stays empty and both queries
		// run with an empty parameter.
		foreach( DataRow row in info.Rows )
		{
			recordNo = ValueConverter.ToText( row[StringTable.Get(1043516248)] );
		}

		// ambil data header
		query = StringTable.Get(1043528987);
		XData headerData = new XData( DatabaseContext.Connection );
		headerData.SQLCommand = query;
		// Both queries bind the same parameter name to the record number, so header and details
		// are selected by one key.
		headerData.AddParameter( StringTable.Get(1043529131), recordNo );
		// The ErrTxt variant also hands back the error message. On failure the method returns
		// before the detail query, so a partial result is never sent.
		if(headerData.ExecuteSQLQueryToDataTableErrTxt( StringTable.Get(1043529243), ref table, out errorText, true ) > 0)
		{
			return TextConstants.ConcatWithSeparator( TextConstants.DefaultKey, errorText );
		}
		result.Tables.Add(table);

		// ambil data detil
		query = StringTable.Get(1043529224);
		XData detailData = new XData( DatabaseContext.Connection );
		// Cleared because the header table object is already in the result set. Passing it by ref
		// again would otherwise let the detail query reuse or replace it.
		table = null;
		detailData.SQLCommand = query;
		detailData.AddParameter( StringTable.Get(1043529131), recordNo );
		if(detailData.ExecuteSQLQueryToDataTableErrTxt( StringTable.Get(1043529537), ref table, out errorText, true ) > 0)
		{
			return TextConstants.ConcatWithSeparator( TextConstants.DefaultKey, errorText );
		}
		// Each table carries the name given to the query helper, which is how the caller tells the
		// header table from the detail table.
		result.Tables.Add(table);

		// serialisasi
		json = JsonConvert.SerializeObject( result, Formatting.Indented );

		// enkripsi
		{
			// The reply uses the same prefix and encryption as BuildPagedJson.
			string encrypted = invoker.EncryptText( json, true );
			return StringTable.Get(1043516894) + encrypted;
		}
	}

	/// <summary>
	/// Saves one header record with its detail rows, choosing insert or update by the mode value in
	/// the request. Validation failures return string-table messages. After Execute it returns
	/// SecondaryKey joined with empty text on success, or TertiaryKey joined with the error text. A
	/// mode other than add or edit leaves the result as an empty string.
	/// </summary>
	public string SaveChanges( string request )
	{
		string result = string.Empty;
		string errorText = string.Empty;
		// In this method BuildNumber is called only on the add path, when the incoming record
		// number equals the placeholder value.
		SequenceNumbering numbering = new SequenceNumbering( StringTable.Get(1043528387) );
		JournalEntryWriter journal = new JournalEntryWriter();

		RemoteInvoker invoker = new RemoteInvoker( AppConfig.ServiceUrl );
		// The decrypted text is turned into a DataSet through ZALVATECJsonDataset here, whereas
		// the read methods call JsonConvert directly.
		ZALVATECJsonDataset jsonDataset = new ZALVATECJsonDataset( invoker.DecryptText( request, true ) );
		DataSet data = jsonDataset.ToDataset();
		DataTable info = data.Tables[StringTable.Get(1043516561)];
		// The -1 default matches neither mode constant, so a request with no parameter rows falls
		// through both branches and returns an empty string.
		int mode = -1;
		foreach( DataRow row in info.Rows )
		{
			mode = ValueConverter.ToInt( row[StringTable.Get(1043527120)] );
		}

		DataTable header = data.Tables[StringTable.Get(1043529243)];
		DataTable details = data.Tables[StringTable.Get(1043529537)];
		// Both checks run before the permission check and before any database work, and a missing
		// header is reported before a missing detail.
		if( header.Rows.Count == 0 )
		{
			// tidak terdapat data di header
			return StringTable.Get(1043526532);
		}
		if( details.Rows.Count == 0 )
		{
			// tidak terdapat data di detil
			return StringTable.Get(1043527105);
		}

		new AccountLookup( DatabaseContext.Connection, AppConfig.SystemUserName );
		AccessChecker access = new AccessChecker();
		string accessMessage = string.Empty;

		if( mode == ValueConverter.AddMode )
		{
			// The add permission is checked before anything is queued. A denial returns a
			// string-table prefix followed by the checker's message.
			if( !access.HasAccess( StringTable.Get(1043528392), AccessChecker.PostingMode.Add, out accessMessage ) )
			{
				return StringTable.Get(1043521496) + accessMessage;
			}

			// Only the first header row is read; any extra header rows are ignored.
			DataRow head = header.Rows[0];
			string recordNo = ValueConverter.ToText( head[StringTable.Get(1043516248)] );
			string description = ValueConverter.ToText( head[StringTable.Get(1043527082)] );
			// When the trimmed number equals this string-table value, a fresh number is generated.
			// Any other value is used as given.
			if( recordNo.Trim().Equals( StringTable.Get(1043527165) ) )
			{
				recordNo = numbering.BuildNumber();
			}

			XData checkData = new XData( DatabaseContext.Connection );
			// FoundOnTable returning 1 means the number is already stored. The rejection message
			// places the number between two string-table fragments.
			if( checkData.FoundOnTable( StringTable.Get(1043529243), StringTable.Get(1043516248), recordNo ) == 1 )
			{
				return StringTable.Get(1043529490) + recordNo + StringTable.Get(1043527066);
			}

			DateTime entryDate = ValueConverter.ToDateTime( head[StringTable.Get(1043514035)] );
			string reference = ValueConverter.ToText( head[StringTable.Get(1043529480)] );
			string memo = ValueConverter.ToText( head[StringTable.Get(1043514025)] );
			string account = ValueConverter.ToText( head[StringTable.Get(1043513944)] );
			decimal amount = ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] );

			// transaksi dimulai
			CommandBuilder command = new CommandBuilder();
			command.StartNamedBatch( CommandBuilder.CommandKind.Insert, StringTable.Get(1043529243) );
			command.AddField( StringTable.Get(1043514066), recordNo );
			command.AddField( StringTable.Get(1043529535), reference );
			command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( head[StringTable.Get(1043513944)] ) );
			command.AddField( StringTable.Get(1043529518), entryDate );
			command.AddField( StringTable.Get(1043527441), ValueConverter.ToText( head[StringTable.Get(1043527441)] ) );
			command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( head[StringTable.Get(1043513930)] ) );
			command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( head[StringTable.Get(1043513885)] ) );
			command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( head[StringTable.Get(1043514025)] ) );
			command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] ) );
			command.AddField( StringTable.Get(1043527896), ValueConverter.ToDecimal( head[StringTable.Get(1043527896)] ) );
			command.AddField( StringTable.Get(1043527881), ValueConverter.ToText( head[StringTable.Get(1043527881)] ) );
			// The modification timestamp uses the web server's local clock, not the entry date
			// from the request.
			command.AddField( StringTable.Get(1043526518), DateTime.Now );
			command.EndBatch();

			// lineNo is passed by ref, so each journal write advances it and numbering continues
			// from the header line into the detail lines.
			int lineNo = 1;
			// SetFields must run before any WriteAmountLinesWithTag call so that the shared
			// journal values (number, date, reference, type, rate, memo) are in place for every
			// line.
			journal.SetFields( recordNo, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), memo );
			// A header amount of zero or less queues no journal line, but the header row is still
			// inserted.
			if( amount > decimal.Zero )
			{
				journal.WriteAmountLinesWithTag( account, StringTable.Get(1043513410), amount, memo, ref lineNo, ref command );
			}

			// The counter starts at 0 and is incremented before use, so the first detail row gets
			// sequence 1.
			int sequence = 0;
			foreach( DataRow detail in details.Rows )
			{
				sequence++;
				decimal lineAmount = ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] );
				string lineMemo = ValueConverter.ToText( detail[StringTable.Get(1043514025)] );
				// The detail id joins the record number, the system user name, the current tick
				// count and the sequence with a separator. The sequence keeps ids distinct even
				// when two rows in the loop read the same tick count.
				string detailId = string.Concat( recordNo, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), sequence.ToString() );

				command.StartNamedBatch( CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537) );
				command.AddField( StringTable.Get(1043514087), detailId );
				command.AddField( StringTable.Get(1043527925), sequence );
				command.AddField( StringTable.Get(1043514066), recordNo );
				command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( detail[StringTable.Get(1043513944)] ) );
				command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] ) );
				command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( detail[StringTable.Get(1043513930)] ) );
				command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( detail[StringTable.Get(1043513885)] ) );
				command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( detail[StringTable.Get(1043514025)] ) );
				command.AddField( StringTable.Get(1043527911), DateTime.Now );
				command.EndBatch();

				// Journal lines are queued only for positive detail amounts, and the header and
				// detail lines carry different tag values. A detail row itself is inserted
				// whatever its amount.
				if( lineAmount > decimal.Zero )
				{
					journal.WriteAmountLinesWithTag( ValueConverter.ToText( detail[StringTable.Get(1043513944)] ), StringTable.Get(1043513362), lineAmount, lineMemo, ref lineNo, ref command );
				}
			}

			string executeError = string.Empty;
			// Execute returns a failure count and an error text, and 0 is treated as success.
			int failed = command.Execute( out executeError );
			if( failed == 0 )
			{
				AuditLogger logger = new AuditLogger();
				// The audit entry is written only after a successful Execute, with the Insert sort
				// order and the header description.
				logger.WriteResultEntry( AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043528440), string.Empty, recordNo, string.Empty, AuditLogger.SortOrder.Insert, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, DateTime.Now );
				// The reply carries no record number, so a number generated above is not reported
				// back to the caller by this method.
				result = TextConstants.ConcatWithSeparator( TextConstants.SecondaryKey, string.Empty );
			}
			else
			{
				result = TextConstants.ConcatWithSeparator( TextConstants.TertiaryKey, executeError );
			}
		}
		else if( mode == ValueConverter.EditMode )
		{
			// Edit mode needs the Edit permission and does not repeat the duplicate-number check
			// used when adding.
			if( !access.HasAccess( StringTable.Get(1043528392), AccessChecker.PostingMode.Edit, out accessMessage ) )
			{
				return StringTable.Get(1043521496) + accessMessage;
			}

			DataRow head = header.Rows[0];
			string recordNo = ValueConverter.ToText( head[StringTable.Get(1043516248)] );
			// The original number identifies the stored row. Matching the update on it lets the
			// record number itself be changed, with the new number written into the key column.
			string originalNo = ValueConverter.ToText( head[StringTable.Get(1043526991)] );
			string description = ValueConverter.ToText( head[StringTable.Get(1043527082)] );
			DateTime entryDate = ValueConverter.ToDateTime( head[StringTable.Get(1043514035)] );
			string reference = ValueConverter.ToText( head[StringTable.Get(1043529480)] );
			string memo = ValueConverter.ToText( head[StringTable.Get(1043514025)] );
			string account = ValueConverter.ToText( head[StringTable.Get(1043513944)] );
			decimal amount = ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] );

			// transaksi dimulai
			CommandBuilder command = new CommandBuilder();
			command.StartNamedBatch( CommandBuilder.CommandKind.Update, StringTable.Get(1043529243) );
			command.AddField( StringTable.Get(1043514066), recordNo );
			command.AddField( StringTable.Get(1043529535), reference );
			command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( head[StringTable.Get(1043513944)] ) );
			command.AddField( StringTable.Get(1043529518), entryDate );
			command.AddField( StringTable.Get(1043527441), ValueConverter.ToText( head[StringTable.Get(1043527441)] ) );
			command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( head[StringTable.Get(1043513930)] ) );
			command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( head[StringTable.Get(1043513885)] ) );
			command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( head[StringTable.Get(1043514025)] ) );
			command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] ) );
			command.AddField( StringTable.Get(1043527896), ValueConverter.ToDecimal( head[StringTable.Get(1043527896)] ) );
			command.AddField( StringTable.Get(1043527881), ValueConverter.ToText( head[StringTable.Get(1043527881)] ) );
			command.AddField( StringTable.Get(1043526518), DateTime.Now );
			// The update targets the row whose key equals the original number, not the possibly
			// changed recordNo.
			command.AddCondition( StringTable.Get(1043514066), StringTable.Get(1043515119), originalNo, string.Empty );
			command.EndBatch();

			int lineNo = 1;
			journal.SetFields( recordNo, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), memo );
			// Called with the original number and reference after SetFields, so its batch is
			// queued ahead of the new journal lines.
			journal.WriteTwoFieldRecord( originalNo, reference, ref command );
			if( amount > decimal.Zero )
			{
				journal.WriteAmountLinesWithTag( account, StringTable.Get(1043513410), amount, memo, ref lineNo, ref command );
			}

			// hapus detil yang tidak ada lagi
			XData existingData = new XData( DatabaseContext.Connection ) { SQLCommand = StringTable.Get(1043527817) };
			existingData.AddParameter( StringTable.Get(1043515707), originalNo );
			DataTable existing = null;
			// A failed lookup returns before Execute, so none of the batches queued so far are
			// run.
			if( existingData.ExecuteSQLQueryToDataTableErrTxt( StringTable.Get(1043527350), ref existing, out errorText, true ) > 0 )
			{
				return TextConstants.ConcatWithSeparator( TextConstants.DefaultKey, errorText );
			}
			if( existing != null )
			{
				foreach( DataRow row in existing.Rows )
				{
					string existingId = ValueConverter.ToText( row[StringTable.Get(1043514087)] );
					// IndexOfRow returning -1 means the stored id is absent from the incoming
					// details, and that stored row gets a delete batch.
					if( ValueConverter.IndexOfRow( details, StringTable.Get(1043514087), existingId ) == -1 )
					{
						command.StartNamedBatch( CommandBuilder.CommandKind.Delete, StringTable.Get(1043529537) );
						command.AddCondition( StringTable.Get(1043514087), StringTable.Get(1043515119), existingId, string.Empty );
						command.EndBatch();
					}
				}
			}

			// The counter starts at 1 and is incremented at the end of each pass, so the rows kept
			// are renumbered 1, 2, 3 in incoming order. For example, if row 2 of three was
			// removed, the old row 3 becomes sequence 2.
			int sequence = 1;
			foreach( DataRow detail in details.Rows )
			{
				decimal lineAmount = ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] );
				string detailId = ValueConverter.ToText( detail[StringTable.Get(1043527328)] );
				string lineMemo = ValueConverter.ToText( detail[StringTable.Get(1043514025)] );
				// The row-state text chooses the action. One string-table value gets a full
				// update, another gets an insert with a new id, and any other value only updates
				// the sequence of the existing row.
				string rowState = ValueConverter.ToText( detail[StringTable.Get(1043527249)] );

				if( rowState.Equals( StringTable.Get(1043527260) ) )
				{
					command.StartNamedBatch( CommandBuilder.CommandKind.Update, StringTable.Get(1043529537) );
					command.AddField( StringTable.Get(1043514087), detailId );
					command.AddField( StringTable.Get(1043527925), sequence );
					command.AddField( StringTable.Get(1043514066), recordNo );
					command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( detail[StringTable.Get(1043513944)] ) );
					command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] ) );
					command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( detail[StringTable.Get(1043513930)] ) );
					command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( detail[StringTable.Get(1043513885)] ) );
					command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( detail[StringTable.Get(1043514025)] ) );
					command.AddField( StringTable.Get(1043527911), DateTime.Now );
					command.AddCondition( StringTable.Get(1043514087), StringTable.Get(1043515119), detailId, string.Empty );
					command.EndBatch();
				}
				else if( rowState.Equals( StringTable.Get(1043527240) ) )
				{
					// New rows get an id in the same format as on the add path, using this pass's
					// sequence value.
					string newId = string.Concat( recordNo, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), sequence.ToString() );

					command.StartNamedBatch( CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537) );
					command.AddField( StringTable.Get(1043514087), newId );
					command.AddField( StringTable.Get(1043527925), sequence );
					command.AddField( StringTable.Get(1043514066), recordNo );
					command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( detail[StringTable.Get(1043513944)] ) );
					command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] ) );
					command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( detail[StringTable.Get(1043513930)] ) );
					command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( detail[StringTable.Get(1043513885)] ) );
					command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( detail[StringTable.Get(1043514025)] ) );
					command.AddField( StringTable.Get(1043527911), DateTime.Now );
					command.EndBatch();
				}
				else
				{
					// Unchanged rows keep their data; only their sequence is rewritten so the
					// numbering stays gapless after deletions.
					command.StartNamedBatch( CommandBuilder.CommandKind.Update, StringTable.Get(1043529537) );
					command.AddField( StringTable.Get(1043527925), sequence );
					command.AddCondition( StringTable.Get(1043514087), StringTable.Get(1043515119), detailId, string.Empty );
					command.EndBatch();
				}

				// Journal lines are rebuilt for every positive detail amount, whatever the row's
				// state.
				if( lineAmount > decimal.Zero )
				{
					journal.WriteAmountLinesWithTag( ValueConverter.ToText( detail[StringTable.Get(1043513944)] ), StringTable.Get(1043513362), lineAmount, lineMemo, ref lineNo, ref command );
				}
				sequence++;
			}

			string executeError = string.Empty;
			int failed = command.Execute( out executeError );
			if( failed == 0 )
			{
				AuditLogger logger = new AuditLogger();
				// Same audit call as the add path, but with a different action text and the Update
				// sort order.
				logger.WriteResultEntry( AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043528337), string.Empty, recordNo, string.Empty, AuditLogger.SortOrder.Update, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, DateTime.Now );
				// As on the add path, a success reply carries empty text rather than the record
				// number.
				result = TextConstants.ConcatWithSeparator( TextConstants.SecondaryKey, string.Empty );
			}
			else
			{
				result = TextConstants.ConcatWithSeparator( TextConstants.TertiaryKey, executeError );
			}
		}

		return result;
	}

	/// <summary>
	/// Follows SaveChanges step for step, with three differences. In add mode the entry date can be
	/// replaced by the server date, and a duplicate number uses a different message prefix. Both
	/// success replies append the record number, so the caller learns a generated number.
	/// </summary>
	public string SaveChangesWithState( string request )
	{
		string result = string.Empty;
		string errorText = string.Empty;
		SequenceNumbering numbering = new SequenceNumbering( StringTable.Get(1043528387) );
		JournalEntryWriter journal = new JournalEntryWriter();
		// The repository is used only to read the server date on the add path.
		SalesRepository repository = new SalesRepository();

		RemoteInvoker invoker = new RemoteInvoker( AppConfig.ServiceUrl );
		ZALVATECJsonDataset jsonDataset = new ZALVATECJsonDataset( invoker.DecryptText( request, true ) );
		DataSet data = jsonDataset.ToDataset();
		DataTable info = data.Tables[StringTable.Get(1043516561)];
		// As in SaveChanges, -1 matches neither mode, so an empty parameter table yields an empty
		// reply.
		int mode = -1;
		foreach( DataRow row in info.Rows )
		{
			mode = ValueConverter.ToInt( row[StringTable.Get(1043527120)] );
		}

		DataTable header = data.Tables[StringTable.Get(1043529243)];
		DataTable details = data.Tables[StringTable.Get(1043529537)];
		if( header.Rows.Count == 0 )
		{
			// tidak terdapat data di header
			return StringTable.Get(1043526532);
		}
		if( details.Rows.Count == 0 )
		{
			// tidak terdapat data di detil
			return StringTable.Get(1043527105);
		}

		new AccountLookup( DatabaseContext.Connection, AppConfig.SystemUserName );
		AccessChecker access = new AccessChecker();
		string accessMessage = string.Empty;

		if( mode == ValueConverter.AddMode )
		{
			// A denial returns here before any number is generated or checked.
			if( !access.HasAccess( StringTable.Get(1043528392), AccessChecker.PostingMode.Add, out accessMessage ) )
			{
				return StringTable.Get(1043521496) + accessMessage;
			}

			DataRow head = header.Rows[0];
			string recordNo = ValueConverter.ToText( head[StringTable.Get(1043516248)] );
			string description = ValueConverter.ToText( head[StringTable.Get(1043527082)] );
			if( recordNo.Trim().Equals( StringTable.Get(1043527165) ) )
			{
				// The generated number is what the success reply returns further down.
				recordNo = numbering.BuildNumber();
			}

			XData checkData = new XData( DatabaseContext.Connection );
			if( checkData.FoundOnTable( StringTable.Get(1043529243), StringTable.Get(1043516248), recordNo ) == 1 )
			{
				// This duplicate message uses a different prefix value from SaveChanges, while the
				// closing fragment is shared.
				return StringTable.Get(1043527146) + recordNo + StringTable.Get(1043527066);
			}

			DateTime entryDate = ValueConverter.ToDateTime( head[StringTable.Get(1043514035)] );
			// The permission result only selects the date source; a denial is not reported. The
			// replaced date feeds both the header row and the journal fields below.
			if( access.HasAccess( StringTable.Get(1043528392), AccessChecker.PostingMode.UseServerDate, out accessMessage ) )
			{
				entryDate = repository.ReadServerDate();
			}
			string reference = ValueConverter.ToText( head[StringTable.Get(1043529480)] );
			string memo = ValueConverter.ToText( head[StringTable.Get(1043514025)] );
			string account = ValueConverter.ToText( head[StringTable.Get(1043513944)] );
			decimal amount = ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] );

			// transaksi dimulai
			CommandBuilder command = new CommandBuilder();
			command.StartNamedBatch( CommandBuilder.CommandKind.Insert, StringTable.Get(1043529243) );
			command.AddField( StringTable.Get(1043514066), recordNo );
			command.AddField( StringTable.Get(1043529535), reference );
			command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( head[StringTable.Get(1043513944)] ) );
			command.AddField( StringTable.Get(1043529518), entryDate );
			command.AddField( StringTable.Get(1043527441), ValueConverter.ToText( head[StringTable.Get(1043527441)] ) );
			command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( head[StringTable.Get(1043513930)] ) );
			command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( head[StringTable.Get(1043513885)] ) );
			command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( head[StringTable.Get(1043514025)] ) );
			command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] ) );
			command.AddField( StringTable.Get(1043527896), ValueConverter.ToDecimal( head[StringTable.Get(1043527896)] ) );
			command.AddField( StringTable.Get(1043527881), ValueConverter.ToText( head[StringTable.Get(1043527881)] ) );
			command.AddField( StringTable.Get(1043526518), DateTime.Now );
			command.EndBatch();

			int lineNo = 1;
			// entryDate here may already be the server date, so the journal lines carry the same
			// date as the header.
			journal.SetFields( recordNo, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), memo );
			if( amount > decimal.Zero )
			{
				journal.WriteAmountLinesWithTag( account, StringTable.Get(1043513410), amount, memo, ref lineNo, ref command );
			}

			// Sequences start at 1 for the first detail, as in SaveChanges.
			int sequence = 0;
			foreach( DataRow detail in details.Rows )
			{
				sequence++;
				decimal lineAmount = ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] );
				string lineMemo = ValueConverter.ToText( detail[StringTable.Get(1043514025)] );
				// Same id format as SaveChanges: record number, user name, ticks and sequence
				// joined by the separator.
				string detailId = string.Concat( recordNo, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), sequence.ToString() );

				command.StartNamedBatch( CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537) );
				command.AddField( StringTable.Get(1043514087), detailId );
				command.AddField( StringTable.Get(1043527925), sequence );
				command.AddField( StringTable.Get(1043514066), recordNo );
				command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( detail[StringTable.Get(1043513944)] ) );
				command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] ) );
				command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( detail[StringTable.Get(1043513930)] ) );
				command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( detail[StringTable.Get(1043513885)] ) );
				command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( detail[StringTable.Get(1043514025)] ) );
				command.AddField( StringTable.Get(1043527911), DateTime.Now );
				command.EndBatch();

				if( lineAmount > decimal.Zero )
				{
					journal.WriteAmountLinesWithTag( ValueConverter.ToText( detail[StringTable.Get(1043513944)] ), StringTable.Get(1043513362), lineAmount, lineMemo, ref lineNo, ref command );
				}
			}

			string executeError = string.Empty;
			// One failure count covers the header, all details and all journal lines queued on
			// this builder.
			int failed = command.Execute( out executeError );
			if( failed == 0 )
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteResultEntry( AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043528440), string.Empty, recordNo, string.Empty, AuditLogger.SortOrder.Insert, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, DateTime.Now );
				// Unlike SaveChanges, the record number follows SecondaryKey, so a number
				// generated by BuildNumber reaches the client.
				result = TextConstants.ConcatWithSeparator( TextConstants.SecondaryKey, recordNo );
			}
			else
			{
				result = TextConstants.ConcatWithSeparator( TextConstants.TertiaryKey, executeError );
			}
		}
		else if( mode == ValueConverter.EditMode )
		{
			if( !access.HasAccess( StringTable.Get(1043528392), AccessChecker.PostingMode.Edit, out accessMessage ) )
			{
				return StringTable.Get(1043521496) + accessMessage;
			}

			DataRow head = header.Rows[0];
			string recordNo = ValueConverter.ToText( head[StringTable.Get(1043516248)] );
			// The edit path keeps the date from the request; the server-date permission is
			// consulted only when adding.
			string originalNo = ValueConverter.ToText( head[StringTable.Get(1043526991)] );
			string description = ValueConverter.ToText( head[StringTable.Get(1043527082)] );
			DateTime entryDate = ValueConverter.ToDateTime( head[StringTable.Get(1043514035)] );
			string reference = ValueConverter.ToText( head[StringTable.Get(1043529480)] );
			string memo = ValueConverter.ToText( head[StringTable.Get(1043514025)] );
			string account = ValueConverter.ToText( head[StringTable.Get(1043513944)] );
			decimal amount = ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] );

			// transaksi dimulai
			CommandBuilder command = new CommandBuilder();
			command.StartNamedBatch( CommandBuilder.CommandKind.Update, StringTable.Get(1043529243) );
			command.AddField( StringTable.Get(1043514066), recordNo );
			command.AddField( StringTable.Get(1043529535), reference );
			command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( head[StringTable.Get(1043513944)] ) );
			command.AddField( StringTable.Get(1043529518), entryDate );
			command.AddField( StringTable.Get(1043527441), ValueConverter.ToText( head[StringTable.Get(1043527441)] ) );
			command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( head[StringTable.Get(1043513930)] ) );
			command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( head[StringTable.Get(1043513885)] ) );
			command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( head[StringTable.Get(1043514025)] ) );
			command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( head[StringTable.Get(1043513866)] ) );
			command.AddField( StringTable.Get(1043527896), ValueConverter.ToDecimal( head[StringTable.Get(1043527896)] ) );
			command.AddField( StringTable.Get(1043527881), ValueConverter.ToText( head[StringTable.Get(1043527881)] ) );
			command.AddField( StringTable.Get(1043526518), DateTime.Now );
			// The update is matched on the original number so a renumbered record still finds its
			// stored row.
			command.AddCondition( StringTable.Get(1043514066), StringTable.Get(1043515119), originalNo, string.Empty );
			command.EndBatch();

			int lineNo = 1;
			journal.SetFields( recordNo, entryDate, reference, JournalEntryWriter.GeneralJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), memo );
			// As in SaveChanges, this call is queued after SetFields and before the amount lines.
			journal.WriteTwoFieldRecord( originalNo, reference, ref command );
			if( amount > decimal.Zero )
			{
				journal.WriteAmountLinesWithTag( account, StringTable.Get(1043513410), amount, memo, ref lineNo, ref command );
			}

			// hapus detil yang tidak ada lagi
			XData existingData = new XData( DatabaseContext.Connection ) { SQLCommand = StringTable.Get(1043527817) };
			existingData.AddParameter( StringTable.Get(1043515707), originalNo );
			DataTable existing = null;
			// A failed lookup of stored details returns the error without running the queued
			// batches.
			if( existingData.ExecuteSQLQueryToDataTableErrTxt( StringTable.Get(1043527350), ref existing, out errorText, true ) > 0 )
			{
				return TextConstants.ConcatWithSeparator( TextConstants.DefaultKey, errorText );
			}
			if( existing != null )
			{
				foreach( DataRow row in existing.Rows )
				{
					string existingId = ValueConverter.ToText( row[StringTable.Get(1043514087)] );
					// A stored detail id that is missing from the incoming rows gets a delete
					// batch.
					if( ValueConverter.IndexOfRow( details, StringTable.Get(1043514087), existingId ) == -1 )
					{
						command.StartNamedBatch( CommandBuilder.CommandKind.Delete, StringTable.Get(1043529537) );
						command.AddCondition( StringTable.Get(1043514087), StringTable.Get(1043515119), existingId, string.Empty );
						command.EndBatch();
					}
				}
			}

			// Renumbering starts at 1 and follows the incoming row order.
			int sequence = 1;
			foreach( DataRow detail in details.Rows )
			{
				decimal lineAmount = ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] );
				string detailId = ValueConverter.ToText( detail[StringTable.Get(1043527328)] );
				string lineMemo = ValueConverter.ToText( detail[StringTable.Get(1043514025)] );
				string rowState = ValueConverter.ToText( detail[StringTable.Get(1043527249)] );

				if( rowState.Equals( StringTable.Get(1043527260) ) )
				{
					command.StartNamedBatch( CommandBuilder.CommandKind.Update, StringTable.Get(1043529537) );
					command.AddField( StringTable.Get(1043514087), detailId );
					command.AddField( StringTable.Get(1043527925), sequence );
					command.AddField( StringTable.Get(1043514066), recordNo );
					command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( detail[StringTable.Get(1043513944)] ) );
					command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] ) );
					command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( detail[StringTable.Get(1043513930)] ) );
					command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( detail[StringTable.Get(1043513885)] ) );
					command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( detail[StringTable.Get(1043514025)] ) );
					command.AddField( StringTable.Get(1043527911), DateTime.Now );
					command.AddCondition( StringTable.Get(1043514087), StringTable.Get(1043515119), detailId, string.Empty );
					command.EndBatch();
				}
				else if( rowState.Equals( StringTable.Get(1043527240) ) )
				{
					string newId = string.Concat( recordNo, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), sequence.ToString() );

					command.StartNamedBatch( CommandBuilder.CommandKind.Insert, StringTable.Get(1043529537) );
					command.AddField( StringTable.Get(1043514087), newId );
					command.AddField( StringTable.Get(1043527925), sequence );
					command.AddField( StringTable.Get(1043514066), recordNo );
					command.AddField( StringTable.Get(1043513944), ValueConverter.ToText( detail[StringTable.Get(1043513944)] ) );
					command.AddField( StringTable.Get(1043513866), ValueConverter.ToDecimal( detail[StringTable.Get(1043513866)] ) );
					command.AddField( StringTable.Get(1043513930), ValueConverter.ToText( detail[StringTable.Get(1043513930)] ) );
					command.AddField( StringTable.Get(1043513885), ValueConverter.ToDecimal( detail[StringTable.Get(1043513885)] ) );
					command.AddField( StringTable.Get(1043514025), ValueConverter.ToText( detail[StringTable.Get(1043514025)] ) );
					command.AddField( StringTable.Get(1043527911), DateTime.Now );
					command.EndBatch();
				}
				else
				{
					// Rows in neither marked state only receive their new sequence.
					command.StartNamedBatch( CommandBuilder.CommandKind.Update, StringTable.Get(1043529537) );
					command.AddField( StringTable.Get(1043527925), sequence );
					command.AddCondition( StringTable.Get(1043514087), StringTable.Get(1043515119), detailId, string.Empty );
					command.EndBatch();
				}

				if( lineAmount > decimal.Zero )
				{
					journal.WriteAmountLinesWithTag( ValueConverter.ToText( detail[StringTable.Get(1043513944)] ), StringTable.Get(1043513362), lineAmount, lineMemo, ref lineNo, ref command );
				}
				sequence++;
			}

			string executeError = string.Empty;
			// Any non-zero failure count returns the executor's error text after TertiaryKey.
			int failed = command.Execute( out executeError );
			if( failed == 0 )
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteResultEntry( AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043528337), string.Empty, recordNo, string.Empty, AuditLogger.SortOrder.Update, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, DateTime.Now );
				// The record number is returned on edit success too, which may differ from the
				// original number.
				result = TextConstants.ConcatWithSeparator( TextConstants.SecondaryKey, recordNo );
			}
			else
			{
				result = TextConstants.ConcatWithSeparator( TextConstants.TertiaryKey, executeError );
			}
		}

		return result;
	}


	/// <summary>
	/// Deletes every record listed in the request. For each record it deletes the detail rows, then
	/// the header row, and queues a two-field journal record, executing each record on its own. It
	/// returns prefixed encrypted JSON with one table that lists the records whose execution
	/// failed.
	/// </summary>
	public string ExportErrorLog( string request )
	{
		string json = string.Empty;

		DataSet result = new DataSet( StringTable.Get(1043516645) );
		RemoteInvoker invoker = new RemoteInvoker( AppConfig.ServiceUrl );
		// Unlike the save methods, the request is deserialized directly with JsonConvert, and a
		// different table name holds the record list.
		DataSet data = JsonConvert.DeserializeObject<DataSet>( invoker.DecryptText( request, true ) );
		DataTable records = data.Tables[StringTable.Get(1043527194)];

		// The error table has three untyped columns: the record number, a status value (set to 1
		// for each failure) and the executor's error text.
		DataTable errors = new DataTable( StringTable.Get(1043527177) );
		errors.Columns.Add( StringTable.Get(1043527229) );
		errors.Columns.Add( StringTable.Get(1043527249) );
		errors.Columns.Add( StringTable.Get(1043527210) );

		// Each iteration is independent, so a failure on one record does not stop the deletion of
		// the next ones.
		foreach( DataRow row in records.Rows )
		{
			string recordNo = ValueConverter.ToText( row[StringTable.Get(1043516248)] );
			string description = ValueConverter.ToText( row[StringTable.Get(1043527082)] );

			// transaksi dimulai
			CommandBuilder command = new CommandBuilder();
			// The detail delete is queued before the header delete, and both are matched on the
			// same record number.
			command.StartNamedBatch( CommandBuilder.CommandKind.Delete, StringTable.Get(1043529537) );
			command.AddCondition( StringTable.Get(1043516248), StringTable.Get(1043515119), recordNo, string.Empty );
			command.EndBatch();
			command.StartNamedBatch( CommandBuilder.CommandKind.Delete, StringTable.Get(1043529243) );
			command.AddCondition( StringTable.Get(1043516248), StringTable.Get(1043515119), recordNo, string.Empty );
			command.EndBatch();

			JournalEntryWriter journal = new JournalEntryWriter();
			// Here the call receives the record number and the system user name, whereas the edit
			// paths pass the original number and the reference.
			journal.WriteTwoFieldRecord( recordNo, AppConfig.SystemUserName, ref command );

			string executeError = string.Empty;
			int failed = command.Execute( out executeError );
			if( failed == 0 )
			{
				AuditLogger logger = new AuditLogger();
				// Success writes an audit entry with the Delete sort order, and the record is not
				// added to the error table.
				logger.WriteResultEntry( AuditLogger.ResultKind.Success, JournalEntryWriter.GeneralJournalType, StringTable.Get(1043528330), string.Empty, recordNo, string.Empty, AuditLogger.SortOrder.Delete, AccessChecker.CurrentUser, string.Empty, description, AppConfig.SystemUserName, DateTime.Now );
			}
			else
			{
				// Only failed records produce a row, so an empty error table means every listed
				// record executed without failure or the list was empty.
				DataRow error = errors.NewRow();
				error[StringTable.Get(1043527229)] = recordNo;
				error[StringTable.Get(1043527249)] = 1;
				error[StringTable.Get(1043527210)] = executeError;
				errors.Rows.Add( error );
			}
		}

		// The error table is the only table in the reply, even when it has no rows.
		result.Tables.Add( errors );

		// serialisasi
		json = JsonConvert.SerializeObject( result, Formatting.Indented );

		// enkripsi
		{
			// Encryption and prefix match the read methods, so the caller decodes this reply the
			// same way.
			string encrypted = invoker.EncryptText( json, true );
			return StringTable.Get(1043516894) + encrypted;
		}
	}
  

}
