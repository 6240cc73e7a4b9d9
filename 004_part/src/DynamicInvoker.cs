/*
 * Forwards every call to an invoker obtained from ResourceLoader. Each method boxes its arguments,
 * usually with the instance first, into an object array. It passes that array with the resource
 * stream and a name string to Invoke or InvokeVoid, then casts the returned object to its own
 * return type. A new invoker and stream are requested on every call, and no method does any work
 * beyond that. The constructor runs Initialize, so creating an instance already makes one invoker
 * call.
 */
using System;

internal sealed class DynamicInvoker
{
    private byte[] mData;
    private byte[,] mTable;

    public DynamicInvoker()
    {
        // This runs on every construction, so each new instance passes itself to the invoker
        // before any other method is used.
        Initialize();
    }

    private static readonly Random Rand = new Random();
    private static readonly object SyncRoot = new object();

    /// <summary>
    /// Being static, this passes no instance, only the two bounds boxed in the order min, max.
    /// </summary>
    public static int InvokeIntPair(int min, int max)
    {
        object[] args = new object[] { min, max };
        // Unboxing to int throws NullReferenceException for a null result and InvalidCastException
        // for a boxed value of another type.
        return (int)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    public void Initialize()
    {
        object[] args = new object[] { this };
        // The only call that uses InvokeVoid and a non-empty name.
        ResourceLoader.CreateInvoker().InvokeVoid(ResourceLoader.GetResourceStream(), "b0.kGcHga[", args);
    }
    /// <summary>
    /// HttpServer.Run and HttpService.StartHttpServer call this with the loaded license key,
    /// AppConfig.LicenseSalt, 256 and false, and store the result back into the same AppConfig
    /// field.
    /// </summary>
    public string FormatText(string ssValues, string fattySqlData, int indexValue, bool constEqual)
    {
        object[] args = new object[] { this, ssValues, fattySqlData, indexValue, constEqual };
        // The string cast passes a null result through and throws InvalidCastException for a
        // non-string result; the same holds for every string-returning method here.
        return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    /// <summary>
    /// The byte array itself, not a copy, goes into the argument list, so the invoker sees the
    /// caller's array.
    /// </summary>
    public string FormatBytes(string ssValues, byte[] fattySqlData, int indexValue, bool constEqual)
    {
        object[] args = new object[] { this, ssValues, fattySqlData, indexValue, constEqual };
        return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private string ProcessBytes(string ssValues, byte[] fattySqlData, int indexValue, bool constEqual)
    {
        object[] args = new object[] { this, ssValues, fattySqlData, indexValue, constEqual };
        return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    public string ProcessText(string ssValues, string fattySqlData, int indexValue, bool constEqual)
    {
        object[] args = new object[] { this, ssValues, fattySqlData, indexValue, constEqual };
        return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    public string ConvertBytes(string ssValues, byte[] fattySqlData, int indexValue, bool constEqual)
    {
        object[] args = new object[] { this, ssValues, fattySqlData, indexValue, constEqual };
        return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private string TransformBytes(string ssValues, byte[] fattySqlData, int indexValue, bool constEqual)
    {
        object[] args = new object[] { this, ssValues, fattySqlData, indexValue, constEqual };
        return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private byte[] PackValues(byte[] ssValues, object[] fattySqlData)
    {
        object[] args = new object[] { this, ssValues, fattySqlData };
        return (byte[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private object[] UnpackValues(byte[] ssValues)
    {
        object[] args = new object[] { this, ssValues };
        return (object[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    /// <summary>
    /// The three MixBytes overloads differ only in their trailing parameters, and each passes its
    /// own number of arguments to the invoker.
    /// </summary>
    private byte[] MixBytes(byte[] ssValues, int steadyHash)
    {
        object[] args = new object[] { this, ssValues, steadyHash };
        return (byte[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private byte[] MixBytes(byte[] ssValues, byte[] setValues)
    {
        object[] args = new object[] { this, ssValues, setValues };
        return (byte[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private byte[] MixBytes(byte[] ssValues, int steadyHash, int bigInt)
    {
        object[] args = new object[] { this, ssValues, steadyHash, bigInt };
        return (byte[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    /// <summary>
    /// The matrix goes into the argument list as a reference, so the invoker receives the same
    /// int[,] the caller holds.
    /// </summary>
    private int[,] ProcessMatrix(int[,] ssValues, int steadyHash)
    {
        object[] args = new object[] { this, ssValues, steadyHash };
        return (int[,])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private int[,] AdjustMatrix(int[,] ssValues, int steadyHash)
    {
        object[] args = new object[] { this, ssValues, steadyHash };
        return (int[,])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private int[,] ShiftMatrix(int[,] ssValues, int steadyHash)
    {
        object[] args = new object[] { this, ssValues, steadyHash };
        return (int[,])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    /// <summary>
    /// The two CombineMatrix overloads differ only in whether the second argument is an int matrix
    /// or an object array.
    /// </summary>
    private int[,] CombineMatrix(int[,] ssValues, int[,] steadyHashh, int gcData, int sqlData)
    {
        object[] args = new object[] { this, ssValues, steadyHashh, gcData, sqlData };
        return (int[,])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private int[,] CombineMatrix(int[,] ssValues, object[] steadyHashh, int gcData, int sqlData)
    {
        object[] args = new object[] { this, ssValues, steadyHashh, gcData, sqlData };
        return (int[,])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private int[] ProcessArray(int[] ssValues)
    {
        object[] args = new object[] { this, ssValues };
        return (int[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private int[] AdjustArray(int[] ssValues)
    {
        object[] args = new object[] { this, ssValues };
        return (int[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private int[] ShiftArray(int[] ssValues)
    {
        object[] args = new object[] { this, ssValues };
        return (int[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private string BytesToText(byte[] ssValues)
    {
        object[] args = new object[] { this, ssValues };
        return (string)ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
    private byte[] TextToBytes(string _ssValues)
    {
        object[] args = new object[] { this, _ssValues };
        return (byte[])ResourceLoader.CreateInvoker().Invoke(ResourceLoader.GetResourceStream(), String.Empty, args);
    }
}
