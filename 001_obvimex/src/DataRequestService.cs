/*
 * Handles requests that arrive as encrypted JSON DataSets. Each public method decrypts the request
 * with a RemoteInvoker built from AppConfig.ServiceUrl, reads values from the request's rows, and
 * runs database work through XData or CommandBuilder. BuildPagedResult, RemoveRecord and
 * ProcessBatch return either a StringTable error text, or a StringTable prefix followed by an
 * encrypted JSON DataSet. ProcessAction adds or edits a record depending on a mode value and
 * returns plain StringTable text. Successful writes in ProcessAction and ProcessBatch are followed
 * by an AuditLogger entry.
 */
using obvimex;
using System;
using System.Data;
using Newtonsoft.Json;
using Pelvonor.Database;

internal sealed class DataRequestService
{
	/// <summary>
	/// Holds the page count worked out by the most recent BuildPagedResult call on this instance.
	/// </summary>
	private long maxPage;

	/// <summary>
	/// An instance field, so a request with no rows leaves the page number from the previous call
	/// on this instance in place.
	/// </summary>
	private int pageNo;

	public string BuildPagedResult(string request)
	{
		string text = string.Empty;
		long num = 0L;
		long num2 = 0L;
		DataSet dataSet = new DataSet(StringTable.Get(1043516645));
		RemoteInvoker cipher = new RemoteInvoker(AppConfig.ServiceUrl);
		DataTable dataTable = JsonConvert.DeserializeObject<DataSet>(cipher.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
		string text2 = string.Empty;
		// When there are several rows, the last row's values win. When there are none, text2 stays
		// at its initial value.
		foreach (DataRow dataRow in dataTable.Rows)
		{
			text2 = ValueConverter.ToText(dataRow[StringTable.Get(1043517217)]);
			this.pageNo = ValueConverter.ToInt(dataRow[StringTable.Get(1043515603)]);
		}
		string condition = string.Empty;
		text = StringTable.Get(1043481477);
		string text3 = StringTable.Get(1043481461);
		condition = StringTable.Get(1043481399);
		// The same condition is added to both the page query and the count query, so the total
		// count matches the rows being paged.
		text += condition;
		text3 += condition;
		XData xdata = new XData(DatabaseContext.Connection);
		DataTable resultTable = null;
		xdata.SQLCommand = text3;
		// The request value is wrapped in StringTable text on both sides and bound as a parameter
		// on both names. It is not placed into the SQL text.
		xdata.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + text2 + StringTable.Get(1043515688));
		xdata.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + text2 + StringTable.Get(1043515688));
		// A positive return value from ExecuteSQLQueryToDataTable is treated as failure and
		// produces the error text.
		if (xdata.ExecuteSQLQueryToDataTable(StringTable.Get(1043516144), ref resultTable, true) > 0)
		{
			return StringTable.Get(1043516722);
		}
		// If the count query returns no rows, num stays 0.
		if (resultTable.Rows.Count > 0)
		{
			num = System.Convert.ToInt64(resultTable.Rows[0][StringTable.Get(1043516129)]);
		}
		// Ceiling division by PageSize, which must be nonzero. For example, 25 rows with PageSize
		// 10 gives 2 + 1 = 3 pages, 20 rows gives 2, and 0 rows gives 0.
		if (num % AppConfig.PageSize == 0L)
		{
			num2 = num / AppConfig.PageSize;
		}
		else
		{
			num2 = num / AppConfig.PageSize + 1L;
		}
		this.maxPage = num2;
		// With 3 pages, page 3 gives 4 > 3 and resets to 0, while page 2 is kept. With 0 pages,
		// any page number of zero or more resets to 0. A negative page number is not reset.
		if (this.pageNo + 1 > num2)
		{
			this.pageNo = 0;
		}
		// The summary table holds the request value, total row count, page number and page count.
		// It is added to the DataSet before the result rows.
		DataTable dataTable2 = new DataTable(StringTable.Get(1043516561));
		dataTable2.Columns.Add(StringTable.Get(1043516141));
		dataTable2.Columns.Add(StringTable.Get(1043516056), typeof(long));
		dataTable2.Columns.Add(StringTable.Get(1043515603), typeof(int));
		dataTable2.Columns.Add(StringTable.Get(1043516041), typeof(long));
		DataRow dataRow2 = dataTable2.NewRow();
		dataRow2[StringTable.Get(1043516141)] = text2;
		dataRow2[StringTable.Get(1043516056)] = num;
		dataRow2[StringTable.Get(1043515603)] = this.pageNo;
		dataRow2[StringTable.Get(1043516041)] = num2;
		dataTable2.Rows.Add(dataRow2);
		dataSet.Tables.Add(dataTable2);
		text += StringTable.Get(1043483891);
		// The limit and offset are numbers written into the query text. For example, page 2 with
		// PageSize 10 gives an offset of 20.
		text = text + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (this.pageNo * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);
		XData xdata2 = new XData(DatabaseContext.Connection);
		// Cleared so the second query fills a new table rather than the count result.
		resultTable = null;
		xdata2.SQLCommand = text;
		xdata2.AddParameter(StringTable.Get(1043481246), StringTable.Get(1043515688) + text2 + StringTable.Get(1043515688));
		xdata2.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + text2 + StringTable.Get(1043515688));
		if (xdata2.ExecuteSQLQueryToDataTable(StringTable.Get(1043515931), ref resultTable, true) > 0)
		{
			return StringTable.Get(1043516722);
		}
		dataSet.Tables.Add(resultTable);
		string json = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
		string text4 = cipher.EncryptText(json, true);
		return StringTable.Get(1043516894) + text4;
	}

	/// <summary>
	/// Binds the key value from the last request row as the only parameter of a fixed StringTable
	/// command, then returns that command's result table encrypted.
	/// </summary>
	public string RemoveRecord(string request)
	{
		string text = string.Empty;
		string text2 = string.Empty;
		DataSet dataSet = new DataSet(StringTable.Get(1043516645));
		RemoteInvoker cipher = new RemoteInvoker(AppConfig.ServiceUrl);
		DataTable dataTable = JsonConvert.DeserializeObject<DataSet>(cipher.DecryptText(request, true)).Tables[StringTable.Get(1043516561)];
		string text3 = string.Empty;
		foreach (object obj in dataTable.Rows)
		{
			DataRow dataRow = (DataRow)obj;
			text3 = ValueConverter.ToText(dataRow[StringTable.Get(1043497235)]);
		}
		text = StringTable.Get(1043483880);
		XData xdata = new XData(DatabaseContext.Connection);
		DataTable resultTable = null;
		xdata.SQLCommand = text;
		xdata.AddParameter(StringTable.Get(1043498539), text3);
		if (xdata.ExecuteSQLQueryToDataTable(StringTable.Get(1043483717), ref resultTable, true) > 0)
		{
			return StringTable.Get(1043516722);
		}
		dataSet.Tables.Add(resultTable);
		text2 = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
		string text4 = cipher.EncryptText(text2, true);
		return StringTable.Get(1043516894) + text4;
	}

	public string ProcessAction(string request)
	{
		string text = string.Empty;
		RemoteInvoker cipher = new RemoteInvoker(AppConfig.ServiceUrl);
		DataSet dataSet = JsonConvert.DeserializeObject<DataSet>(cipher.DecryptText(request, true));
		DataTable dataTable = dataSet.Tables[StringTable.Get(1043516561)];
		// Starts at -1, so a request without mode rows matches neither branch unless one of those
		// constants is -1, and text keeps its initial value.
		int num = -1;
		foreach (object obj in dataTable.Rows)
		{
			DataRow dataRow = (DataRow)obj;
			num = ValueConverter.ToInt(dataRow[StringTable.Get(1043527120)]);
		}
		DataTable dataTable2 = dataSet.Tables[StringTable.Get(1043497235)];
		// An empty records table returns a message before any database access.
		if (dataTable2.Rows.Count == 0)
		{
			text = StringTable.Get(1043497367);
			return text;
		}
		new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
		if (num == ValueConverter.AddMode)
		{
			// Only the first row of the records table is used, both here and in the edit branch.
			DataRow dataRow = dataTable2.Rows[0];
			string code = ValueConverter.ToText(dataRow[StringTable.Get(1043497235)]);
			string text2 = ValueConverter.ToText(dataRow[StringTable.Get(1043527082)]);
			XData xdata = new XData(DatabaseContext.Connection);
			// A result of 1 from FoundOnTable means the code already exists. The insert is
			// skipped, and the returned message includes the code.
			if (xdata.FoundOnTable(StringTable.Get(1043509909), StringTable.Get(1043497235), code) == 1)
			{
				text = StringTable.Get(1043483765) + code + StringTable.Get(1043527066);
				return text;
			}
			CommandBuilder builder = new CommandBuilder();
			builder.StartNamedBatch(CommandBuilder.CommandKind.SQLInsert, StringTable.Get(1043509909));
			builder.AddField(StringTable.Get(1043497235), ValueConverter.ToText(dataRow[StringTable.Get(1043497235)]));
			builder.AddField(StringTable.Get(1043483759), ValueConverter.ToText(dataRow[StringTable.Get(1043483759)]));
			builder.EndBatch();
			string error = string.Empty;
			// Execute returning 0 counts as success. Only then is the audit entry written. On
			// failure, the error text is appended to the message.
			if (builder.Execute(out error) == 0)
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteActionEntry(AuditLogger.ActionKind.Insert, code, StringTable.Get(1043483672), AuditLogger.SortOrder.Add, AccessChecker.StationName, string.Empty, text2, AppConfig.SystemUserName, DateTime.Now);
				text = StringTable.Get(1043497784);
			}
			else
			{
				text = StringTable.Get(1043500245) + error;
			}
		}
		else if (num == ValueConverter.EditMode)
		{
			DataRow dataRow2 = dataTable2.Rows[0];
			string text3 = ValueConverter.ToText(dataRow2[StringTable.Get(1043497235)]);
			string text4 = ValueConverter.ToText(dataRow2[StringTable.Get(1043483661)]);
			string text5 = ValueConverter.ToText(dataRow2[StringTable.Get(1043527082)]);
			CommandBuilder builder2 = new CommandBuilder();
			builder2.StartNamedBatch(CommandBuilder.CommandKind.SQLUpdate, StringTable.Get(1043509909));
			builder2.AddField(StringTable.Get(1043497235), ValueConverter.ToText(dataRow2[StringTable.Get(1043497235)]));
			builder2.AddField(StringTable.Get(1043483759), ValueConverter.ToText(dataRow2[StringTable.Get(1043483759)]));
			// The update matches on the value from a separate column (text4) while setting the key
			// field from the key column, so an edit can change a record's key.
			builder2.AddCondition(StringTable.Get(1043497235), StringTable.Get(1043515119), text4, string.Empty);
			builder2.EndBatch();
			string error2 = string.Empty;
			if (builder2.Execute(out error2) == 0)
			{
				AuditLogger logger2 = new AuditLogger();
				logger2.WriteActionEntry(AuditLogger.ActionKind.Insert, text3, StringTable.Get(1043483709), AuditLogger.SortOrder.Edit, AccessChecker.StationName, string.Empty, text5, AppConfig.SystemUserName, DateTime.Now);
				text = StringTable.Get(1043497784);
			}
			else
			{
				text = StringTable.Get(1043500245) + error2;
			}
		}
		return text;
	}

	/// <summary>
	/// Each request row gets its own CommandBuilder and Execute call, so a failed row does not stop
	/// later rows. Successful rows produce only audit entries. Each failure becomes a row of key, 1
	/// and the error text, and the response holds only the failure table.
	/// </summary>
	public string ProcessBatch(string request)
	{
		string text = string.Empty;
		DataSet dataSet = new DataSet(StringTable.Get(1043516645));
		RemoteInvoker cipher = new RemoteInvoker(AppConfig.ServiceUrl);
		DataSet requestSet = JsonConvert.DeserializeObject<DataSet>(cipher.DecryptText(request, true));
		DataTable dataTable = requestSet.Tables[StringTable.Get(1043527194)];
		DataTable failedTable = new DataTable(StringTable.Get(1043527177));
		failedTable.Columns.Add(StringTable.Get(1043497235));
		failedTable.Columns.Add(StringTable.Get(1043527249));
		failedTable.Columns.Add(StringTable.Get(1043527210));
		foreach (object obj in dataTable.Rows)
		{
			DataRow dataRow = (DataRow)obj;
			string text2 = ValueConverter.ToText(dataRow[StringTable.Get(1043497235)]);
			string text3 = ValueConverter.ToText(dataRow[StringTable.Get(1043527082)]);
			CommandBuilder builder = new CommandBuilder();
			builder.StartNamedBatch(CommandBuilder.CommandKind.SQLDelete, StringTable.Get(1043509909));
			builder.AddCondition(StringTable.Get(1043497235), StringTable.Get(1043515119), text2, string.Empty);
			builder.EndBatch();
			string error = string.Empty;
			if (builder.Execute(out error) == 0)
			{
				AuditLogger logger = new AuditLogger();
				logger.WriteActionEntry(AuditLogger.ActionKind.Insert, text2, StringTable.Get(1043483692), AuditLogger.SortOrder.Delete, AccessChecker.StationName, string.Empty, text3, AppConfig.SystemUserName, DateTime.Now);
			}
			else
			{
				DataRow dataRow2 = failedTable.NewRow();
				dataRow2[StringTable.Get(1043497235)] = text2;
				dataRow2[StringTable.Get(1043527249)] = 1;
				dataRow2[StringTable.Get(1043527210)] = error;
				failedTable.Rows.Add(dataRow2);
			}
		}
		dataSet.Tables.Add(failedTable);
		text = JsonConvert.SerializeObject(dataSet, Formatting.Indented);
		string text4 = cipher.EncryptText(text, true);
		return StringTable.Get(1043516894) + text4;
	}
}
