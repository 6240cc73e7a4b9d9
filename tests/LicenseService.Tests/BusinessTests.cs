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

        // A counter update that the database refuses issues no number, as the next build would
        // read the old counter and issue the same one again.
        Pelvonor.Database.XData limit = new Pelvonor.Database.XData(DatabaseContext.Connection);
        limit.SQLCommand = "ALTER TABLE docno_setting ADD CHECK (next_no <= 42)";
        limit.ExecuteSQLNonQuery();
        Assert.Throws<Pelvonor.Database.XDBException>(() => new SequenceNumbering("SO").BuildNumber());
        DatabaseContext.CloseConnection();
    }

    [Fact]
    public void NetAmountCompoundsTheDeductionsAndRounds()
    {
        Assert.Equal(72.9m, NameMapper.ComputeNetAmount(2, 50, 10, 10, 10, 0));
        Assert.Equal(90m, NameMapper.ComputeNetAmount(2, 50, 10, 0, -5, 0));
        Assert.Equal(33.33m, NameMapper.ComputeNetAmount(1, 100, 0, 0, 0, 66.666m));
    }

    [Fact]
    public void CommissionFollowsTheRateModeInsideThePeriod()
    {
        TestDatabase.Open(TestDatabase.Create(
            "CREATE TABLE Dv_ItemMaster (itmcnum varchar(10), itmNum varchar(10))",
            "CREATE TABLE Dv_EsItem (ITMnum varchar(10), ETaxRate numeric)",
            "CREATE TABLE Dv_MasterTaxCategory (taxRate varchar(10), taxtype varchar(10), Rate integer)",
            "INSERT INTO Dv_ItemMaster VALUES ('CLS', 'N1')",
            "INSERT INTO Dv_EsItem VALUES ('N1', 40)",
            "INSERT INTO Dv_MasterTaxCategory VALUES ('R1', 'T1', 3), ('R2', 'T1', 5)"));
        CommissionCalculator calculator = new CommissionCalculator();
        CommissionCalculator.PeriodStart = new DateTime(2026, 1, 1);
        CommissionCalculator.PeriodEnd = new DateTime(2026, 1, 31);
        CommissionCalculator.UnitSize = 100;
        CommissionCalculator.BonusRate = 1.5m;
        CommissionCalculator.AllowEmptyCode = false;
        System.Collections.ArrayList rates = new System.Collections.ArrayList
        {
            new CommissionCalculator.RateEntry { ProductCode = "R1", ProductGroup = "T1", RateAmount = 2 },
            new CommissionCalculator.RateEntry { ProductCode = "R2", ProductGroup = "T1", RateAmount = 10 },
        };
        DateTime lastMoment = new DateTime(2026, 1, 31, 23, 59, 0);

        CommissionCalculator.RateMode = 1;
        Assert.Equal(2m, calculator.CalculateCommission(lastMoment, "CLS", 299, rates));
        Assert.Equal(0m, calculator.CalculateCommission(new DateTime(2026, 2, 1), "CLS", 299, rates));
        Assert.Equal(0m, calculator.CalculateCommission(lastMoment, AppConfig.NoteText, 299, rates));
        CommissionCalculator.RateMode = 2;
        Assert.Equal(3m, calculator.CalculateCommission(lastMoment, "CLS", 299, rates));
        CommissionCalculator.RateMode = 3;
        Assert.Equal(56m, calculator.CalculateCommission(lastMoment, "CLS", 299, rates));
        CommissionCalculator.RateMode = 4;
        Assert.Equal(7m, calculator.CalculateCommission(lastMoment, "CLS", 299, rates));
        DatabaseContext.CloseConnection();
    }
}
