using System;
using System.Data;
using Pelvonor.Database;
using Xunit;

public class DatabaseTests
{
    private const string Schema = "CREATE TABLE item (code varchar(10) PRIMARY KEY, name varchar(50), qty integer);"
        + "CREATE TABLE line (item_code varchar(10) REFERENCES item(code), n integer)";

    private static DataTable Query(XConnection connection, string sql)
    {
        XData data = new XData(connection);
        data.SQLCommand = sql;
        DataTable table = null;
        Assert.Equal(0, data.ExecuteSQLQueryToDataTable("result", ref table, true));
        return table;
    }

    [Fact]
    public void ConnectionOpensOnTheServerAndReportsAFailure()
    {
        XConnection connection = TestDatabase.Open(TestDatabase.Create());
        Assert.Equal(ConnectionState.Open, connection.DatabaseConnection.State);
        connection.CloseDB();
        Assert.Equal(ConnectionState.Closed, connection.DatabaseConnection.State);

        string message;
        XConnection missing = new XConnection("no_such_database", TestDatabase.User, TestDatabase.Password, TestDatabase.Host, TestDatabase.Port, false);
        Assert.Equal((int)DEX.ERR_CODES.EXC_POSTGRES_ERROR, missing.OpenDB(out message));
        Assert.Contains("no_such_database", message);

        // A connection string that is set is the one read back and opened.
        string text = "Host=" + TestDatabase.Host + ";Port=" + TestDatabase.Port + ";Username=" + TestDatabase.User + ";Password=" + TestDatabase.Password + ";Database=postgres";
        XConnection custom = new XConnection();
        custom.ConnectionString = text;
        Assert.Equal(text, custom.ConnectionString);
        Assert.Equal(0, custom.OpenDB());
        custom.CloseDB();
    }

    [Fact]
    public void FieldListsBuildInsertUpdateDeleteAndParameterisedQueries()
    {
        XConnection connection = TestDatabase.Open(TestDatabase.Create(Schema));

        XData insert = new XData(connection);
        insert.CreateCommand(XData.CommandType.InsertCommand, "item");
        insert.InsertValue("code", "A1");
        insert.InsertValue("name", "it's");
        insert.InsertValue("qty", 3);
        insert.ExecuteCommand();

        XData update = new XData(connection);
        update.CreateCommand(XData.CommandType.UpdateCommand, "item");
        update.UpdateValue("qty", 7);
        update.UpdateCondition("code", "=", "A1", string.Empty);
        update.ExecuteCommand();

        XData select = new XData(connection);
        select.SQLCommand = "SELECT name, qty FROM item WHERE code = @code";
        select.AddParameter("@code", "A1");
        DataTable table = null;
        Assert.Equal(0, select.ExecuteSQLQueryToDataTable("item", ref table, true));
        Assert.Equal("it's", table.Rows[0]["name"]);
        Assert.Equal(7, table.Rows[0]["qty"]);

        XData dated = new XData(connection);
        dated.SQLCommand = "SELECT @d + interval '1 day' AS d";
        dated.AddParameterDateTime("@d", new DateTime(2026, 1, 2));
        table = null;
        Assert.Equal(0, dated.ExecuteSQLQueryToDataTable("dated", ref table, true));
        Assert.Equal(new DateTime(2026, 1, 3), table.Rows[0]["d"]);

        Assert.Equal((int)PUBCON.DBFIND.FOUND, new XData(connection).FoundOnTable("item", "code", "A1"));
        Assert.Equal((int)PUBCON.DBFIND.NOT_FOUND, new XData(connection).FoundOnTable("item", "code", "B2"));

        XData delete = new XData(connection);
        delete.CreateCommand(XData.CommandType.DeleteCommand, "item");
        delete.UpdateCondition("code", "=", "A1", string.Empty);
        delete.ExecuteCommand();
        Assert.Equal(0, Query(connection, "SELECT * FROM item").Rows.Count);
    }

    [Fact]
    public void CommandBuilderRunsItsStatementOnItsOwnConnectionWithEachFieldAsAParameter()
    {
        TestDatabase.Open(TestDatabase.Create());
        string name = TestDatabase.Create("CREATE TABLE pair (code varchar(10), code_item varchar(10))");
        XConnection own = new XConnection(name, TestDatabase.User, TestDatabase.Password, TestDatabase.Host, TestDatabase.Port, false);
        Assert.Equal(0, own.OpenDB());
        CommandBuilder builder = new CommandBuilder(own);
        own.CloseDB();

        // A field named like the start of another keeps the other's placeholder whole.
        string mark = "@" + StringTable.att(1043520264);
        builder.StartNamedBatch(CommandBuilder.CommandKind.Execute, "pair");
        builder.SetFilter("INSERT INTO pair VALUES (" + mark + "code, " + mark + "code_item) --");
        builder.AddField("code", "A");
        builder.AddField("code_item", "B");
        builder.EndBatch();
        string message;
        Assert.Equal(0, builder.Execute(out message));
        DataTable table = Query(own, "SELECT code, code_item FROM pair");
        Assert.Equal("A", table.Rows[0]["code"]);
        Assert.Equal("B", table.Rows[0]["code_item"]);
        DatabaseContext.CloseConnection();
    }

    [Fact]
    public void UniqueAndForeignKeyViolationsBecomeTheirMessages()
    {
        XConnection connection = TestDatabase.Open(TestDatabase.Create(Schema, "INSERT INTO item VALUES ('A1', 'x', 1)", "INSERT INTO line VALUES ('A1', 1)"));

        XData insert = new XData(connection);
        insert.CreateCommand(XData.CommandType.InsertCommand, "item");
        insert.InsertValue("code", "A1");
        Assert.Equal(PUBCON.DATA_EXIST, Assert.Throws<XDBException>(() => insert.ExecuteCommand()).Message);

        XData delete = new XData(connection);
        delete.CreateCommand(XData.CommandType.DeleteCommand, "item");
        delete.UpdateCondition("code", "=", "A1", string.Empty);
        Assert.Equal(PUBCON.DATA_CANNOT_BE_DELETED, Assert.Throws<XDBException>(() => delete.ExecuteCommand()).Message);

        XData other = new XData(connection);
        other.CreateCommand(XData.CommandType.InsertCommand, "item");
        other.InsertValue("no_such_column", 1);
        Assert.Contains("no_such_column", Assert.Throws<XDBException>(() => other.ExecuteCommand()).Message);
    }
}
