/*
 * Serves encrypted requests against one table of records: each public method decrypts the request
 * with RemoteInvoker, reads it as a JSON DataSet, and pulls its parameters from a named table. It
 * then runs queries through XData or commands through CommandBuilder. On success it returns a
 * looked-up prefix followed by the encrypted JSON of a result DataSet; on failure it returns a
 * looked-up message string instead. GetPagedData runs a count query and then a page query over the
 * same filter. SubmitApproval inserts or updates a single record depending on the requested mode,
 * and BatchProcessRecords deletes records one at a time and reports the ones that failed.
 */
using obvimex;
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

/// <summary>
/// Only GetPagedData uses the instance fields; the other methods work on locals alone, so they do
/// not depend on call order.
/// </summary>
sealed class PagedDataHandler
{
	/// <summary>
	/// Set by GetPagedData to the computed page total for the latest call.
	/// </summary>
	long pageCount;
	/// <summary>
	/// Zero-based page number taken from the request. Because it is a field, a request whose
	/// parameter table has no rows leaves the value from the previous call on this instance in
	/// place.
	/// </summary>
	int pageIndex;

	#region Constructors
	/// <summary>Class constructor.</summary>
	public PagedDataHandler() { }
	#endregion

	#region Methods

	/// <summary>Returns one page of the records of the requested day, with the paging details.</summary>
	public string GetPagedData(string request) {

		// str becomes the page query and sr1 the count query. Each starts from a different
		// looked-up text and both receive the same suffix further down.
		string str = string.Empty, sr1 = string.Empty;
		long rowCount = 0, pageTotal = 0;
		System.Data.DataTable dataTable;
		System.Data.DataRow dataRow;
		// Result container: it receives the paging-info table first and then the page rows.
		System.Data.DataSet dataSet = new System.Data.DataSet(StringTable.Get(1043516645));

		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);

		// The request must be encrypted text of a DataSet in JSON. The indexer returns null if no
		// table has the looked-up name, and the loop below then throws.
		System.Data.DataSet dss = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
		System.Data.DataTable dt = dss.Tables[StringTable.Get(1043516561)];

		string dayNum = string.Empty;


		// If there are several parameter rows, the last one wins. With no rows, dayNum stays
		// empty.
		foreach (System.Data.DataRow dr in dt.Rows)
		{
			dayNum = ValueConverter.ToText(dr[StringTable.Get(1043517217)]);
			pageIndex = ValueConverter.ToInt(dr[StringTable.Get(1043515603)]);
		}
		string scadacols = string.Empty;
		str = StringTable.Get(1043494633);
		sr1 = StringTable.Get(1043494590);


		// Appending the same suffix to both texts makes the count and the page cover exactly the
		// same rows.
		scadacols = StringTable.Get(1043484300);

		str += scadacols;
		sr1 += scadacols;

		XData xData = new XData(DatabaseContext.Connection);
		System.Data.DataTable dt2 = null;
		xData.SQLCommand = sr1;
		// Every parameter gets dayNum wrapped on both sides by the same looked-up string. The same
		// list of names is bound again for xData1, so both lists must stay in step with the shared
		// suffix.
		xData.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));

		xData.AddParameter(StringTable.Get(1043484567), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484545), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484557), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484605), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484591), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484504), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484489), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484534), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData.AddParameter(StringTable.Get(1043484512), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));

		xData.AddParameter(StringTable.Get(1043516112), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));

		// A nonzero return from ExecuteSQLQueryToDataTable is treated as failure, and a fixed
		// looked-up message is returned with no payload.
		if (xData.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144), ref dt2, true) > 0)
		{
			return StringTable.Get(1043516722);
		}

		// With no result row, rowCount stays 0, which yields a page total of 0.
		if (dt2.Rows.Count > 0)
		{
			rowCount = Convert.ToInt64(dt2.Rows[0][StringTable.Get(1043516129)]);
		}


		// Ceiling division. With PageSize 20, rowCount 45 gives 45 % 20 = 5, so pageTotal = 2 + 1
		// = 3; rowCount 40 gives 2; rowCount 0 gives 0. PageSize must be nonzero or the modulo
		// throws.
		if (rowCount % AppConfig.PageSize == 0)
		{
			pageTotal = rowCount / AppConfig.PageSize;
		}
		else
		{
			pageTotal = rowCount / AppConfig.PageSize + 1;
		}

		pageCount = pageTotal;

		// An index past the last page falls back to the first page. For example, pageTotal 3 and
		// pageIndex 3 gives 4 > 3, so the index becomes 0. When pageTotal is 0, every index
		// becomes 0.
		if (pageIndex + 1 > pageTotal)
		{
			pageIndex = 0;
		}

		// A one-row paging table that reuses the request table's name. It reports dayNum,
		// rowCount, the effective pageIndex and pageTotal, so the caller sees a reset index.
		dataTable = new System.Data.DataTable(StringTable.Get(1043516561));
		dataTable.Columns.Add(StringTable.Get(1043516141));
		dataTable.Columns.Add(StringTable.Get(1043516056), typeof(long));
		dataTable.Columns.Add(StringTable.Get(1043515603), typeof(int));
		dataTable.Columns.Add(StringTable.Get(1043516041), typeof(long));
		dataRow = dataTable.NewRow();
		dataRow[StringTable.Get(1043516141)] = dayNum;
		dataRow[StringTable.Get(1043516056)] = rowCount;
		dataRow[StringTable.Get(1043515603)] = pageIndex;
		dataRow[StringTable.Get(1043516041)] = pageTotal;
		dataTable.Rows.Add(dataRow);
		dataSet.Tables.Add(dataTable);


		str += StringTable.Get(1043484435);
		// Page size and offset are written into the query text. With PageSize 20 and pageIndex 2,
		// the offset is 40, so the page holds rows 41 to 60. The offset is computed as an int
		// product.
		str = str + StringTable.Get(1043525962)+ AppConfig.PageSize.ToString() + StringTable.Get(1043516075)+(pageIndex*AppConfig.PageSize).ToString()+ StringTable.Get(1043521293);

		// A separate XData instance runs the page query with the same parameter list as the count
		// query.
		XData xData1 = new XData(DatabaseContext.Connection);
		System.Data.DataTable dt3 = null;
		xData1.SQLCommand = str;
		xData1.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));

		xData1.AddParameter(StringTable.Get(1043484567), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484545), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484557), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484605), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484591), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484504), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484489), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484534), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));
		xData1.AddParameter(StringTable.Get(1043484512), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));

		xData1.AddParameter(StringTable.Get(1043516112), StringTable.Get(1043515688) + dayNum + StringTable.Get(1043515688));

		if (xData1.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref dt3, true) > 0)
		{
			return StringTable.Get(1043516722);
		}


		// The page table keeps whatever name the query helper gave it. That name must differ from
		// the paging table's, because a DataSet rejects two tables with the same name.
		dataSet.Tables.Add(dt3);

		string strJSON = string.Empty;
		// Serialization, encryption and the looked-up prefix follow the same pattern in every
		// method of this class.
		strJSON = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);
		string enc = invoker.EncryptText(strJSON, true);


		return (StringTable.Get(1043516894) +
			enc);
	}



	/// <summary>Returns the details of the requested record.</summary>
	public string GetRecordDetails(string request) {
		string srt = string.Empty;
		string pth = string.Empty;

		System.Data.DataSet dataSet = new System.Data.DataSet(StringTable.Get(1043516645));

		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);


		System.Data.DataSet dss = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
		// As in GetPagedData, a missing parameter table leaves dt null and the loop throws.
		System.Data.DataTable dt = dss.Tables[StringTable.Get(1043516561)];

		string scadaID = string.Empty;


		// The last row's id wins, and the id stays empty when there are no rows.
		foreach (System.Data.DataRow dr in dt.Rows)
		{
			scadaID = ValueConverter.ToText(dr[StringTable.Get(1043527229)]);
		}

		srt = StringTable.Get(1043494499);


		XData XData = new XData(DatabaseContext.Connection);
		System.Data.DataTable dt1 = null;
		XData.SQLCommand = srt;
		// The id is bound as it is, without the wrapping that GetPagedData applies to dayNum.
		XData.AddParameter(StringTable.Get(1043498539), scadaID);


		if (XData.ExecuteSQLQueryToDataTable(StringTable.Get(1043494873), ref dt1, true) > 0)
		{
			return StringTable.Get(1043516722);
		}

		// The reply holds only the details table from the query.
		dataSet.Tables.Add(dt1);

		string strJSON = string.Empty;
		strJSON = JsonConvert.SerializeObject(dataSet, Newtonsoft.Json.Formatting.Indented);
		string enc = invoker.EncryptText(strJSON, true);

		return (StringTable.Get(1043516894) +
			enc);

	}


	/// <summary>Adds or updates the received record, depending on the requested mode.</summary>
	public string SubmitApproval(string request) {
		string strJSON = string.Empty;
		System.Data.DataSet set1 = new System.Data.DataSet(StringTable.Get(1043516645));
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);

		System.Data.DataSet dss = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
		System.Data.DataTable dt = dss.Tables[StringTable.Get(1043516561)];

		// Stays -1 if the parameter table has no rows. A mode matching neither AddMode nor
		// EditMode leaves strJSON empty, so an empty string is returned.
		int operationMode = -1;

		foreach (System.Data.DataRow dr in dt.Rows)
		{
			operationMode = ValueConverter.ToInt(dr[StringTable.Get(1043527120)]);
		}

		System.Data.DataTable scadaArray = dss.Tables[StringTable.Get(1043494859)];
		// An empty record table returns a looked-up message before any database object is created.
		if (scadaArray.Rows.Count == 0)
		{
			strJSON = StringTable.Get(1043497367);
			return strJSON;
		}
		else
		{
			AccountLookup accountLookup = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);

			// Created for every nonempty request, but only the add path uses it, to generate new
			// ids.
			SequenceNumberGenerator generator = new SequenceNumberGenerator(DatabaseContext.Connection, StringTable.Get(1043494897));

			AccessChecker set = new AccessChecker();
			string msgx = string.Empty;


			System.Data.DataRow scadaRow;
			if (operationMode == ValueConverter.AddMode)
			{
				// Each mode checks its own permission, Insert here and Update below. A denial
				// returns a looked-up prefix plus the reason placed in msgx.
				if (!set.HasAccess(StringTable.Get(1043494904), AccessChecker.PostingMode.Insert, out  msgx))
				{
					strJSON = StringTable.Get(1043521496) + msgx;
					return strJSON;
				}

				// Only the first received row is processed; any further rows are ignored.
				scadaRow = scadaArray.Rows[0];
				string scadaID = ValueConverter.ToText(scadaRow[StringTable.Get(1043527229)]);
				string scadaIP = ValueConverter.ToText(scadaRow[StringTable.Get(1043527082)]);
				// When the trimmed id equals a looked-up placeholder, a new number is generated.
				// Otherwise the untrimmed id from the client is used.
				if (scadaID.Trim().Equals(StringTable.Get(1043527165)))
				{
					scadaID = generator.BuildNextNumber();
				}

				XData XData1 = new XData(DatabaseContext.Connection);
				// A result of exactly 1 from FoundOnTable means the id already exists. The request
				// is then rejected with a message embedding the id, and nothing is inserted.
				if (XData1.FoundOnTable(StringTable.Get(1043482652), StringTable.Get(1043527229), scadaID) == 1)
				{
					strJSON = StringTable.Get(1043494891) + scadaID + StringTable.Get(1043482665);
					return strJSON;
				}

				CommandBuilder builder = new CommandBuilder();
				// Builds the insert. The first field gets the same looked-up text the generator
				// was created with. Several fields are copied from the row, sometimes under a
				// different name, and the rest start at 0 or empty.
				builder.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043482652));
				builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043494897));
				builder.AddField(StringTable.Get(1043483128), scadaID);
				builder.AddField(StringTable.Get(1043483109), ValueConverter.ToText(scadaRow[StringTable.Get(1043483026)]));
				builder.AddField(StringTable.Get(1043483039), ValueConverter.ToText(scadaRow[StringTable.Get(1043483018)]));
				builder.AddField(StringTable.Get(1043483061), ValueConverter.ToText(scadaRow[StringTable.Get(1043483042)]));
				builder.AddField(StringTable.Get(1043483055), ValueConverter.ToText(scadaRow[StringTable.Get(1043483055)]));
				builder.AddField(StringTable.Get(1043482968), ValueConverter.ToText(scadaRow[StringTable.Get(1043482968)]));
				builder.AddField(StringTable.Get(1043482954), ValueConverter.ToText(scadaRow[StringTable.Get(1043482954)]));
				builder.AddField(StringTable.Get(1043513930), StringTable.Get(1043502856));
				builder.AddField(StringTable.Get(1043482997), 0);
				builder.AddField(StringTable.Get(1043482986), 0);
				builder.AddField(StringTable.Get(1043482910), 0);
				builder.AddField(StringTable.Get(1043482941), string.Empty);
				builder.AddField(StringTable.Get(1043482922), 0);
				builder.AddField(StringTable.Get(1043483334), 0);
				builder.AddField(StringTable.Get(1043483381), 0);
				builder.AddField(StringTable.Get(1043494812), ValueConverter.ToText(scadaRow[StringTable.Get(1043494796)]));
				builder.AddField(StringTable.Get(1043494844), ValueConverter.ToText(scadaRow[StringTable.Get(1043494737)]));
				builder.AddField(StringTable.Get(1043494726), ValueConverter.ToText(scadaRow[StringTable.Get(1043494775)]));
				builder.AddField(StringTable.Get(1043494752), ValueConverter.ToText(scadaRow[StringTable.Get(1043494672)]));
				builder.EndBatch();

				string val1 = string.Empty;
				// Execute returning 0 means success. Otherwise val1 carries the error text
				// appended to the failure message.
				if (builder.Execute(out val1) == 0)
				{

					AuditLogger logger = new AuditLogger();
					// The audit entry is written only after a successful insert. It records the
					// id, possibly a generated one, and the row's IP value.
					logger.WriteActionEntry(AuditLogger.ActionKind.Synchronize, scadaID, StringTable.Get(1043494656), AuditLogger.SortOrder.Added, AccessChecker.CurrentUser, string.Empty, scadaIP, AppConfig.SystemUserName, DateTime.Now);

					strJSON = StringTable.Get(1043497784);

				}
				else
				{
					strJSON = StringTable.Get(1043500245) + val1;
				}

			}
			else if (operationMode == ValueConverter.EditMode)
			{
				if (!set.HasAccess(StringTable.Get(1043494904), AccessChecker.PostingMode.Update, out  msgx))
				{
					strJSON = StringTable.Get(1043521496) + msgx;
					return strJSON;
				}

				scadaRow = scadaArray.Rows[0];
				// sidthard is the id value written to the record, while concide is the value the
				// update condition matches on. The row is located by concide, and its id column is
				// then set to sidthard's value.
				string sidthard = ValueConverter.ToText(scadaRow[StringTable.Get(1043527229)]);
				string concide = ValueConverter.ToText(scadaRow[StringTable.Get(1043483322)]);
				string scadaIP = ValueConverter.ToText(scadaRow[StringTable.Get(1043527082)]);

				CommandBuilder builder = new CommandBuilder();
				// Only fields taken from the row are written. Fields that the insert set to 0 or
				// empty keep their stored values.
				builder.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043482652));
				builder.AddField(StringTable.Get(1043521749), StringTable.Get(1043494897));
				builder.AddField(StringTable.Get(1043483128), ValueConverter.ToText(scadaRow[StringTable.Get(1043527229)]));
				builder.AddField(StringTable.Get(1043483109), ValueConverter.ToText(scadaRow[StringTable.Get(1043483026)]));
				builder.AddField(StringTable.Get(1043483039), ValueConverter.ToText(scadaRow[StringTable.Get(1043483018)]));
				builder.AddField(StringTable.Get(1043483061), ValueConverter.ToText(scadaRow[StringTable.Get(1043483042)]));
				builder.AddField(StringTable.Get(1043483055), ValueConverter.ToText(scadaRow[StringTable.Get(1043483055)]));
				builder.AddField(StringTable.Get(1043482968), ValueConverter.ToText(scadaRow[StringTable.Get(1043482968)]));
				builder.AddField(StringTable.Get(1043482954), ValueConverter.ToText(scadaRow[StringTable.Get(1043482954)]));
				builder.AddField(StringTable.Get(1043494812), ValueConverter.ToText(scadaRow[StringTable.Get(1043494796)]));
				builder.AddField(StringTable.Get(1043494844), ValueConverter.ToText(scadaRow[StringTable.Get(1043494737)]));
				builder.AddField(StringTable.Get(1043494726), ValueConverter.ToText(scadaRow[StringTable.Get(1043494775)]));
				builder.AddField(StringTable.Get(1043494752), ValueConverter.ToText(scadaRow[StringTable.Get(1043494672)]));
				// The update is restricted to rows whose id column matches concide, using the
				// looked-up comparison.
				builder.AddCondition(StringTable.Get(1043483128), StringTable.Get(1043515119), concide, string.Empty);
				builder.EndBatch();
				string val1 = string.Empty;


				if (builder.Execute(out val1) == 0)
				{

					AuditLogger logger = new AuditLogger();
					// The audit entry is keyed by the id value written, not by the one used to
					// find the row.
					logger.WriteActionEntry(AuditLogger.ActionKind.Synchronize, sidthard, StringTable.Get(1043494709), AuditLogger.SortOrder.Updated, AccessChecker.CurrentUser, string.Empty, scadaIP, AppConfig.SystemUserName, DateTime.Now);
					strJSON = StringTable.Get(1043497784);

				}
				else
				{
					strJSON = StringTable.Get(1043500245) + val1;
				}

			}

			return strJSON;
		}
	}

	#endregion



	/// <summary>Deletes the received records and returns those that could not be deleted.</summary>
	public string BatchProcessRecords(string request) {
		string strJSON = string.Empty;
		System.Data.DataSet resultSet = new System.Data.DataSet(StringTable.Get(1043516645));
		RemoteInvoker invoker = new RemoteInvoker(AppConfig.ServiceUrl);

		System.Data.DataSet dss = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Data.DataSet>(invoker.DecryptText(request, true));
		System.Data.DataTable dt = dss.Tables[StringTable.Get(1043516561)];
		// The rows table lists the records to delete. dt1 collects one row per failure: id, a flag
		// and the error text.
		System.Data.DataTable rows = dss.Tables[StringTable.Get(1043527194)];

		System.Data.DataTable dt1 = new System.Data.DataTable(StringTable.Get(1043527177));
		dt1.Columns.Add(StringTable.Get(1043522239));
		dt1.Columns.Add(StringTable.Get(1043527249));
		dt1.Columns.Add(StringTable.Get(1043527210));


		// Each record is deleted by its own command, so a failure on one row does not stop the
		// loop.
		foreach (System.Data.DataRow row in rows.Rows)
		{
			string sid = ValueConverter.ToText(row[StringTable.Get(1043527229)]);
			string scadaIP = ValueConverter.ToText(row[StringTable.Get(1043527082)]);


			CommandBuilder builder = new CommandBuilder();
			builder.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043482652));
			builder.AddCondition(StringTable.Get(1043527229), StringTable.Get(1043515119), sid, string.Empty);
			builder.EndBatch();
			string val1 = string.Empty;


			if (builder.Execute(out val1) == 0)
			{

				AuditLogger logger = new AuditLogger();
				logger.WriteActionEntry(AuditLogger.ActionKind.Synchronize, sid, StringTable.Get(1043494692), AuditLogger.SortOrder.Deleted, AccessChecker.CurrentUser, string.Empty, scadaIP, AppConfig.SystemUserName, DateTime.Now);

			}
			else
			{
				// A failed delete records its id, the flag 1 and the error text from Execute.
				System.Data.DataRow fail = dt1.NewRow();
				fail[StringTable.Get(1043522239)] = sid;
				fail[StringTable.Get(1043527249)] = 1;
				fail[StringTable.Get(1043527210)] = val1;
				dt1.Rows.Add(fail);

			}
		}

		// The reply holds only the failure table; an empty table means Execute returned 0 for
		// every row.
		resultSet.Tables.Add(dt1);
		strJSON = JsonConvert.SerializeObject(resultSet, Newtonsoft.Json.Formatting.Indented);
		string enc = invoker.EncryptText(strJSON, true);

		return (StringTable.Get(1043516894) +
			enc);

	}



}
