internal sealed partial class AppConfig
{
    public static byte[] KeyBytes;

    public static int FirstPeriod = 1;
    public static int PeriodYear = 2011;
    public static int PeriodMonth = 12;
    public static int EndYear = 2011;
    public static int EndPeriod = 1;
    public static string PrefixText = string.Empty;
    public static string ServerHost = StringTable.Get(1043514902);
    public static string ServerPath = StringTable.Get(1043502866);
    public static string ServerPort = StringTable.Get(1043502878);
    public static int RetryDelay = 5444;
    public static string ClientName = StringTable.Get(1043520103);
    public static string UserNameText = string.Empty;
    public static string PasswordText = string.Empty;
    public static string TokenText = string.Empty;
    public static string ServiceUrl = string.Empty;
    public static string HeaderText = string.Empty;
    public static string FooterText = string.Empty;
    public static string SystemUserName = string.Empty;
    public static string ErrorTitle = StringTable.Get(1043502856);
    public static string WarningTitle = StringTable.Get(1043513665);
    public static string InfoTitle = StringTable.Get(1043517263);
    public static string SuccessTitle = StringTable.Get(1043517263);
    public static string NoteText = string.Empty;
    public static string DefaultLabel = StringTable.Get(1043517263);
    public static string ActionLabel = StringTable.Get(1043517263);
    public static string StatusLabel = StringTable.Get(1043517263);
    public static string ResultLabel = StringTable.Get(1043517263);
    public static string MessageLabel = StringTable.Get(1043517263);
    public static string HintTitle = StringTable.Get(1043513665);
    public static string TraceText = string.Empty;
    public static int MaxRetries = 2;
    public static int BatchSize = 2;
    public static int ThreadCount = 2;
    public static int PageSize = 10;
    public static int MaxPageCount = 100;
    public static string ContactText = string.Empty;
    public static string AddressText = string.Empty;
    public static string RegionText = string.Empty;
    public static string CityText = string.Empty;
    public static string CountryText = string.Empty;
    public static string PostalText = string.Empty;
    public static string PhoneText = string.Empty;
    public static int BufferSize = 128;

    public static void RunPrimary()
    {
        ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), ",\"Eb!-7:&Z", null);
    }

    public static string RunQuery(string query)
    {
        object[] array = new object[1];
        array[0] = query;
        return (string)ResourceLoader.CreateInvoker().InvokeForResult(ResourceLoader.GetResourceStream(), "", array);
    }

    public static void RunCommand(string command)
    {
        object[] array = new object[1];
        array[0] = command;
        ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), "", array);
    }

    public static bool RunCheck(string check)
    {
        object[] array = new object[1];
        array[0] = check;
        return (bool)ResourceLoader.CreateInvoker().InvokeForResult(ResourceLoader.GetResourceStream(), "", array);
    }

    public static void RunSecondary()
    {
        ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), ",#BC*-7:&U", null);
    }
}
