using System;

/// <summary>
/// Every member forwards its arguments to a routine loaded from the resource stream, picked by the
/// short key string. The instance goes first in args, and the result is cast to the type the caller
/// expects.
/// </summary>
internal sealed class ServiceProxy
{
    private byte[] buffer;
    private byte[,] grid;

    public ServiceProxy()
    {
        // The constructor runs the loaded Initialize routine, so merely creating an instance
        // already depends on the resource stream being present.
        this.Initialize();
    }

    private static readonly Random random = new Random();

    private static readonly object syncRoot = new object();

    /// <summary>
    /// Static, so no instance goes into args; the returned object must unbox to int or the cast
    /// throws.
    /// </summary>
    public static int CallIntPair(int minSeed, int maxSeed)
    {
        var args = new object[] { minSeed, maxSeed };
        // Each call builds a new invoker and opens the resource stream again; nothing is cached
        // between calls.
        return (int)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",((LV-7:(J", args);
    }

    public void Initialize()
    {
        var args = new object[] { this };
        ResourceLoader.CreateInvoker().cdw(ResourceLoader.GetResourceStream(), ",#BC*-7:(=", args);
    }

    public string EncryptText(string text, string keyPath, int seed, bool decodeFromBase64)
    {
        var args = new object[] { this, text, keyPath, seed, decodeFromBase64 };
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",1dq\\-7:(I", args);
    }

    public string EncryptBytes(string text, byte[] key, int size, bool decodeFromBase64)
    {
        var args = new object[] { this, text, key, size, decodeFromBase64 };
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",244`-7:(!", args);
    }

    private string TransformBytes(string value, byte[] key, int size, bool decodeFromBase64)
    {
        var args = new object[] { this, value, key, size, decodeFromBase64 };
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",\"`t$-7:((", args);
    }

    public string TransformText(string text, string key, int size, bool decodeFromBase64)
    {
        var args = new object[] { this, text, key, size, decodeFromBase64 };
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",%r)B-7:'l", args);
    }

    public string StoreBytes(string text, byte[] key, int seed, bool decodeFromBase64)
    {
        var args = new object[] { this, text, key, seed, decodeFromBase64 };
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",'tFU-7:(/", args);
    }

    private string RestoreBytes(string text, byte[] key, int size, bool decodeFromBase64)
    {
        var args = new object[] { this, text, key, size, decodeFromBase64 };
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",)[Qe-7:(2", args);
    }

    private byte[] ApplyKeyParts(byte[] inputBytes, object[] key)
    {
        var args = new object[] { this, inputBytes, key };
        // This key string matches the one used by StoreBytes; both calls go to the same entry,
        // with different argument lists.
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",'tFU-7:(t", args);
    }

    private object[] SplitKey(byte[] key)
    {
        var args = new object[] { this, key };
        return (object[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",#07(,UXiH", args);
    }

    private byte[] ApplySeed(byte[] inputBytes, int seed)
    {
        var args = new object[] { this, inputBytes, seed };
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",5*-&,UXiD", args);
    }

    private byte[] ApplyKey(byte[] inputBytes, byte[] key)
    {
        var args = new object[] { this, inputBytes, key };
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",(^p\\,UXiC", args);
    }

    private byte[] Slice(byte[] bytes, int offset, int length)
    {
        var args = new object[] { this, bytes, offset, length };
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",+Kc!,UXiF", args);
    }

    private int[,] FillGrid(int[,] outputBytes, int length)
    {
        var args = new object[] { this, outputBytes, length };
        return (int[,])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",$,m1,UXiE", args);
    }

    private int[,] ScrambleGrid(int[,] outputBytes, int length)
    {
        var args = new object[] { this, outputBytes, length };
        return (int[,])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",,ZP,,UXiP", args);
    }

    private int[,] SampleGrid(int[,] outputBytes, int length)
    {
        var args = new object[] { this, outputBytes, length };
        return (int[,])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",\"j%%,UXiQ", args);
    }

    private int[,] CopyGrid(int[,] inputBytes, int[,] outputBytes, int outputSize, int length)
    {
        var args = new object[] { this, inputBytes, outputBytes, outputSize, length };
        return (int[,])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",.A[<,UXiL", args);
    }

    private int[,] CopyGridFromObjects(int[,] inputBytes, object[] outputBytes, int outputSize, int length)
    {
        var args = new object[] { this, inputBytes, outputBytes, outputSize, length };
        return (int[,])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",$5s2,UXiK", args);
    }

    private int[] PassThrough(int[] bytes)
    {
        var args = new object[] { this, bytes };
        return (int[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",#oa/,UXiN", args);
    }

    private int[] MaskValues(int[] bytes)
    {
        var args = new object[] { this, bytes };
        // Mask and unmask differ only in their key strings; the pair is expected to invert each
        // other.
        return (int[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "+pK/5-7:&a", args);
    }

    private int[] UnmaskValues(int[] bytes)
    {
        var args = new object[] { this, bytes };
        return (int[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",3L'l-7:&a", args);
    }

    private string ToHex(byte[] bytes)
    {
        var args = new object[] { this, bytes };
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "+u18a-7:&]", args);
    }

    private byte[] FromHex(string input)
    {
        var args = new object[] { this, input };
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), ",5E?)-7:&]", args);
    }
}
