using System;
using System.Text;
using System.Collections;
using System.Data;
using Pelvonor.Database;
using XData = Pelvonor.Database.XData;

internal sealed class CommissionCalculator
{
    /*variables*/
    Pelvonor.Database.XData xData;
    string currentCode = string.Empty;

    public static int RateMode = 0;
    public static decimal UnitSize = 0;
    public static decimal BonusRate = 0;
    public static DateTime PeriodStart = new DateTime();
    public static DateTime PeriodEnd = new DateTime();
    public static DateTime PreviousStart = new DateTime();
    public static DateTime PreviousEnd = new DateTime();
    public static int DaysOffset = 0;
    public static string FirstTemplate = string.Empty;
    public static string SecondTemplate = string.Empty;
    public static string ThirdTemplate = string.Empty;
    public static string FourthTemplate = string.Empty;
    public static bool AllowEmptyCode = false;
    public static bool UseAltFlag = false;

    DateTime currentDate = DateTime.Today;
    Decimal unitAmount;

    public CommissionCalculator()
    {
        xData = new XData(DatabaseContext.Connection);
        LoadSettings();

        currentDate = DateTime.Today;
    }

    #region Variables_Methods
    public void LoadSettings()
    {
        xData = new XData(DatabaseContext.Connection);
        xData.SQLCommand = StringTable.att(1043477039);
        DataTable dtResult = null;

        if (xData.ExecuteSQLQueryToDataTable(StringTable.att(1043477491), ref dtResult, true) > 0)
            return;

        if (dtResult != null && dtResult.Rows.Count > 0)
        {
            DataRow row = dtResult.Rows[0];

            RateMode = ValueConverter.ToInt(row["Price_type"]);
            UnitSize = ValueConverter.ToDecimal(row["priceRate"]);

            PeriodStart = ValueConverter.ToDateTime(row["maxDate"]);
            PeriodEnd = ValueConverter.ToDateTime(row["minDate"]);
            PreviousStart = ValueConverter.ToDateTime(row["AfterDate"]);
            PreviousEnd = ValueConverter.ToDateTime(row["BeforeDate"]);

            BonusRate = ValueConverter.ToDecimal(row["decBoxRate"]);
            DaysOffset = ValueConverter.ToInt(row["holiday"]);

            FirstTemplate = ValueConverter.ToText(row["exo_1"]);
            SecondTemplate = ValueConverter.ToText(row["exo_2"]);
            ThirdTemplate = ValueConverter.ToText(row["exo_3"]);
            FourthTemplate = ValueConverter.ToText(row["exo_4"]);

            AllowEmptyCode = ValueConverter.ToBoolean(row["orSat"]);
            UseAltFlag = ValueConverter.ToBoolean(row["orSun"]);
        }
        dtResult = null;
    }

    private decimal LoadExcessRate(string itmclass)
    {
        DataTable dtResult;
        string result = string.Empty;
        decimal intexcess = 0;

        xData = new XData(DatabaseContext.Connection);
        xData.SQLCommand = "SELECT itmNum FROM Dv_ItemMaster WHERE itmcnum = @itmClass;";
        xData.AddParameter("@itmClass", itmclass);
        dtResult = null;

        if (xData.ExecuteSQLQueryToDataTable(StringTable.att(1043477412), ref dtResult, true) > 0)
            return intexcess;

        if (dtResult != null && dtResult.Rows.Count > 0)
            result = ValueConverter.ToText(dtResult.Rows[0]["itmNum"]);

        xData = new XData(DatabaseContext.Connection);
        xData.SQLCommand = "SELECT ETaxRate FROM Dv_EsItem WHERE ITMnum = @itmNum;";
        xData.AddParameter("@itmNum", result);
        dtResult = null;

        if (xData.ExecuteSQLQueryToDataTable(StringTable.att(1043477491), ref dtResult, true) > 0)
            return intexcess;

        if (dtResult != null && dtResult.Rows.Count > 0)
            intexcess = ValueConverter.ToDecimal(dtResult.Rows[0]["ETaxRate"]);

        return intexcess;
    }

    public decimal CalculateCommission(DateTime ispdate, string itemclass, decimal amt, ArrayList aTaxList)
    {
        decimal intPrice = 0;
        DateTime minDate = PeriodStart;
        DateTime maxDate = PeriodEnd;
        currentCode = itemclass;

        maxDate = maxDate.AddDays(1).AddMilliseconds(-1);

        if (itemclass.Equals(AppConfig.NoteText) && !AllowEmptyCode)
            return 0;

        if (RateMode == 1)
        {
            if (ispdate >= minDate && ispdate <= maxDate)
            {
                intPrice = Math.Floor(amt / UnitSize);
                intPrice = Convert.ToInt32(intPrice);
            }
        }
        else if (RateMode == 2)
        {
            if (ispdate >= minDate && ispdate <= maxDate)
            {
                intPrice = Math.Floor(amt / UnitSize);
                intPrice = Convert.ToInt32(intPrice);
                intPrice *= BonusRate;
            }
        }
        else if (RateMode == 3)
        {
            if (ispdate >= minDate && ispdate <= maxDate)
            {
                foreach (RateEntry entry in aTaxList)
                {
                    string strTaxRate = entry.ProductCode;
                    string strTaxDesc = entry.ProductGroup;
                    decimal intTaxAmt = entry.RateAmount;
                    intPrice += CalculateUnitTotal(strTaxRate, strTaxDesc, intTaxAmt);
                }
            }
        }
        else if (RateMode == 4)
        {
            if (ispdate >= minDate && ispdate <= maxDate)
            {
                decimal expercount = LoadExcessRate(currentCode);

                if (expercount <= 0)
                {
                    intPrice = 0;
                }
                else
                {
                    intPrice = Math.Floor(amt / expercount);
                    intPrice = Convert.ToInt32(intPrice);
                }
            }
        }

        return intPrice;
    }

    public string RenderDefaultTemplate()
    {
        string strParam = string.Empty;

        currentDate = DateTime.Today;
        unitAmount = 10;
        currentCode = string.Empty;

        if (RateMode == 1)
            strParam = FirstTemplate;
        else if (RateMode == 2)
            strParam = SecondTemplate;
        else if (RateMode == 3)
            strParam = ThirdTemplate;
        else if (RateMode == 4)
            strParam = FourthTemplate;

        StringBuilder param = new StringBuilder(strParam);
        decimal amt = 200;

        param.Replace(StringTable.att(1043479763), ResolvePlaceholder(StringTable.att(1043479763)));
        param.Replace(StringTable.att(1043479775), amt.ToString(StringTable.att(1043513354)));
        param.Replace(StringTable.att(1043479755), ResolvePlaceholder(StringTable.att(1043479755)));
        param.Replace(StringTable.att(1043479799), ResolvePlaceholder(StringTable.att(1043479799)));
        param.Replace(StringTable.att(1043479779), ResolvePlaceholder(StringTable.att(1043479779)));
        param.Replace(StringTable.att(1043479791), ResolvePlaceholder(StringTable.att(1043479791)));
        param.Replace(StringTable.att(1043479707), ResolvePlaceholder(StringTable.att(1043479707)));

        return param.ToString();
    }

    public string RenderTemplate(DateTime dtloc, decimal priceax, string itemClass)
    {
        string strParam = string.Empty;

        currentDate = dtloc;
        unitAmount = priceax;
        currentCode = itemClass;

        if (itemClass.Equals(AppConfig.NoteText) && !AllowEmptyCode)
            return string.Empty;

        if (RateMode == 1)
            strParam = FirstTemplate;
        else if (RateMode == 2)
            strParam = SecondTemplate;
        else if (RateMode == 3)
            strParam = ThirdTemplate;
        else if (RateMode == 4)
            strParam = FourthTemplate;

        StringBuilder param = new StringBuilder(strParam);

        param.Replace(StringTable.att(1043479763), ResolvePlaceholder(StringTable.att(1043479763)));
        param.Replace(StringTable.att(1043479775), ResolvePlaceholder(StringTable.att(1043479775)));
        param.Replace(StringTable.att(1043479755), ResolvePlaceholder(StringTable.att(1043479755)));
        param.Replace(StringTable.att(1043479799), ResolvePlaceholder(StringTable.att(1043479799)));
        param.Replace(StringTable.att(1043479779), ResolvePlaceholder(StringTable.att(1043479779)));
        param.Replace(StringTable.att(1043479791), ResolvePlaceholder(StringTable.att(1043479791)));
        param.Replace(StringTable.att(1043479707), ResolvePlaceholder(StringTable.att(1043479707)));

        return param.ToString();
    }

    private string ResolvePlaceholder(string code)
    {
        string result = string.Empty;

        if (code == StringTable.att(1043479763))
            result = unitAmount.ToString(StringTable.att(1043499161));
        else if (code == StringTable.att(1043479775))
            result = LoadHolidayCount().ToString(StringTable.att(1043499161));
        else if (code == StringTable.att(1043479755))
            result = PreviousStart.ToString(StringTable.att(1043479687));
        else if (code == StringTable.att(1043479799))
            result = PreviousEnd.ToString(StringTable.att(1043479687));
        else if (code == StringTable.att(1043479779))
            result = currentDate.AddDays(DaysOffset).ToString(StringTable.att(1043479687));
        else if (code == StringTable.att(1043479791))
            result = PeriodStart.ToString(StringTable.att(1043479687));
        else if (code == StringTable.att(1043479707))
            result = PeriodEnd.ToString(StringTable.att(1043479687));

        return result;
    }

    private decimal LoadHolidayCount()
    {
        DataTable dtExOper;
        string strsql;
        decimal holidayCount = 0;

        DateTime periodDate = new DateTime(AppConfig.PeriodYear, AppConfig.FirstPeriod, 1);

        strsql = string.Empty;
        strsql = StringTable.att(1043479734);

        xData = new XData(DatabaseContext.Connection);
        xData.SQLCommand = strsql;
        xData.AddParameter("@hcat", currentCode);
        xData.AddParameter("@year1", currentDate);
        xData.AddParameter("@year2", periodDate);

        dtExOper = null;
        if (xData.ExecuteSQLQueryToDataTable(StringTable.att(1043477491), ref dtExOper, true) > 0)
            return 0;

        foreach (DataRow dtrow in dtExOper.Rows)
        {
            holidayCount = ValueConverter.ToDecimal(dtrow["expr1"]);
        }

        dtExOper = null;

        return holidayCount;
    }

    public decimal CalculateUnitTotal(string taxRate, string taxType, decimal tTotals)
    {
        new CommandBuilder();

        XData hconnection = new XData(DatabaseContext.Connection);
        hconnection.SQLCommand = "SELECT Rate,TaxType FROM Dv_MasterTaxCategory WHERE taxRate = @taxRate AND taxtype = @taxType;";
        hconnection.AddParameter("@taxRate", taxRate);
        hconnection.AddParameter("@taxType", taxType);

        DataTable dtTaxMstr = null;
        hconnection.ExecuteSQLQueryToDataTable("TaxMstr", ref dtTaxMstr, true);

        int intRate = 0;
        foreach (DataRow dtrow in dtTaxMstr.Rows)
        {
            intRate = ValueConverter.ToInt(dtrow["Rate"]);
        }

        return intRate * tTotals;
    }
    #endregion

    public struct RateEntry
    {
        public string ProductCode;
        public string ProductGroup;
        public decimal RateAmount;
    }
}
