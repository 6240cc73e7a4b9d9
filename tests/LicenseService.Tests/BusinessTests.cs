using System;
using System.Data;
using System.IO;
using Xunit;

public class BusinessTests
{
    [Fact]
    public void PageRequestReachesTheNamedServiceInADatabaseSession()
    {
        TestDatabase.Create();
        string reply = new obvimex.mainpage().runpage(string.Empty, "act=LedgerService.GetAccountLedgerPage&data=x&token=t");
        // The service's request cannot be decrypted (the interpreter stand-in yields nothing), so
        // the service itself fails on it; the reply carries that failure.
        Assert.Equal(TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, new ArgumentNullException("value").Message), reply);
        Assert.Null(DatabaseContext.Connection);
    }

    [Fact]
    public void DispatcherReportsUnknownActionsAndSessionsThatCannotOpen()
    {
        Assert.Equal(TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, "LedgerService"), new obvimex.mainpage().runpage("LedgerService", "x", "t"));
        Assert.Equal(TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, "LedgerService.NoSuchMethod"), new obvimex.mainpage().runpage("LedgerService.NoSuchMethod", "x", "t"));

        TestDatabase.Create();
        AppConfig.UserNameText = "no_such_database";
        string reply = new obvimex.mainpage().runpage("LedgerService.GetAccountLedgerPage", "x", "t");
        Assert.StartsWith(TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, StringTable.att(1043521496)), reply);
        Assert.Contains("no_such_database", reply);
    }

    [Fact]
    public void DocumentNumberIsBuiltFromTheModuleSettingsAndTheCounter()
    {
        string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "docno_setting.sql"));
        string name = TestDatabase.Create(schema,
            "INSERT INTO docno_setting (module_code, company_code, sub_id, year_disc, disc_id, month_disc, year_sub_id, leading_zero_qty, next_no) VALUES ('SO', 'C1', 'SO', '-', '{YYYY}', '/', '{NO}', 4, 41)");
        TestDatabase.Open(name);
        AppConfig.SystemUserName = "C1";

        string number = new SequenceNumbering("SO").BuildNumber();
        Assert.Equal("SO-" + DateTime.Now.ToString("yyyy") + "/0042", number);
        DataTable row = null;
        Pelvonor.Database.XData data = new Pelvonor.Database.XData(DatabaseContext.Connection);
        data.SQLCommand = "SELECT next_no, last_no FROM docno_setting";
        data.ExecuteSQLQueryToDataTable("docno_setting", ref row, true);
        Assert.Equal(42L, row.Rows[0]["next_no"]);
        Assert.Equal(number, row.Rows[0]["last_no"]);
        DatabaseContext.CloseConnection();
    }

    [Fact]
    public void NetAmountCompoundsTheDeductionsAndRounds()
    {
        Assert.Equal(72.9m, NameMapper.ComputeNetAmount(2, 50, 10, 10, 10, 0));
        Assert.Equal(90m, NameMapper.ComputeNetAmount(2, 50, 10, 0, -5, 0));
        Assert.Equal(33.33m, NameMapper.ComputeNetAmount(1, 100, 0, 0, 0, 66.666m));
    }
}
