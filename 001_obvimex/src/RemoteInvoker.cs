using System.Security.Cryptography;

internal sealed class RemoteInvoker
{
    private bool hasIV;
    private bool hasKeyBytes;
    private byte[] keyBytes = null;

    private string keyword = string.Empty;
    private string ivValue = string.Empty;
    private int blockSize = 128;
    private PaddingMode paddingMode = PaddingMode.PKCS7;
    private string textValue = StringTable.att(1043465827);

    public RemoteInvoker()
    {
        hasIV = false;
    }

    public RemoteInvoker(string keyword)
    {
        this.keyword = keyword;
        hasIV = false;
    }

    public RemoteInvoker(byte[] byHost)
    {
        keyBytes = byHost;
        hasIV = false;
        hasKeyBytes = true;
    }

    public RemoteInvoker(string keyword, string IVValue)
    {
        this.keyword = keyword;
        ivValue = IVValue;
        hasIV = true;
    }

    #region  Library Methods

    #region 
    public void ApplyPadding(PaddingMode sym_padding_mode)
    {
        ResourceLoader.CreateInvoker().cdw(ResourceLoader.GetResourceStream(), "", new object[] { this, sym_padding_mode });
    }

    public void ApplyText(string value)
    {
        ResourceLoader.CreateInvoker().cdw(ResourceLoader.GetResourceStream(), "", new object[] { this, value });
    }

    public void ApplyBlockSize(int value)
    {
        ResourceLoader.CreateInvoker().cdw(ResourceLoader.GetResourceStream(), "", new object[] { this, value });
    }

    public void ApplyKeyText(string value)
    {
        ResourceLoader.CreateInvoker().cdw(ResourceLoader.GetResourceStream(), "", new object[] { this, value });
    }
    #endregion


    public string EncryptText(string value, bool isencrypt)
    {
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, value, isencrypt });
    }

    private string EncryptCore(string value, bool isencrypt)
    {
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, value, isencrypt });
    }

    public string DecryptText(string value, bool isencrypt)
    {
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, value, isencrypt });
    }

    private string DecryptCore(string value, bool isencrypt)
    {
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, value, isencrypt });
    }

    #region
    private byte[] TransformBytes(byte[] byEncrypt, byte[] keys)
    {
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, byEncrypt, keys });
    }

    private byte[] CopyBytes(byte[] byEncrypt, int intStart, int intLength)
    {
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, byEncrypt, intStart, intLength });
    }

    private string byte2hex(byte[] bytes)
    {
        return (string)ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, bytes });
    }

    private byte[] hex2byte(string strvalue)
    {
        return (byte[])ResourceLoader.CreateInvoker().axy(ResourceLoader.GetResourceStream(), "ea", new object[] { this, strvalue });
    }
    #endregion    
#endregion
}
