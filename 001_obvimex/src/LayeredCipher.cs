using System.Security.Cryptography;

internal abstract class LayeredCipher
{
    private readonly SymmetricAlgorithm[] algorithms;

    public LayeredCipher(byte[] rgbKey, long iv)
        : this(rgbKey, LongToBytes(iv))
    {
    }

    public LayeredCipher(byte[] rgbKey, byte[] iv)
    {
        Pbkdf2KeyDerivation deriver = new Pbkdf2KeyDerivation(rgbKey, iv, 1);
        SymmetricAlgorithm[] layers = new SymmetricAlgorithm[5];
        for (int i = 0; i < 5; i++)
        {
            jk algorithm = new jk(new SymmetricAlgorithm[] { new ii() });
            algorithm.Key = deriver.GetBytes(algorithm.KeySize / 8);
            algorithm.IV = deriver.GetBytes(algorithm.bvv() / 8);
            layers[i] = algorithm;
        }
        this.algorithms = layers;
    }

    protected static int AlignToWord(int num)
    {
        return (((num + 3) / 4) * 4);
    }

    public static int GetPaddedLength(int len)
    {
        return AlignToWord(len + 4);
    }

    protected static byte[] LongToBytes(long num)
    {
        byte[] array = new byte[8];
        WriteInt64(num, array, 0);
        return array;
    }

    protected static void WriteInt64(long num, byte[] buffer, int offset)
    {
        buffer[offset] = (byte)num;
        buffer[offset + 1] = (byte)(num >> 8);
        buffer[offset + 2] = (byte)(num >> 0x10);
        buffer[offset + 3] = (byte)(num >> 0x18);
        buffer[offset + 4] = (byte)(num >> 0x20);
        buffer[offset + 5] = (byte)(num >> 40);
        buffer[offset + 6] = (byte)(num >> 0x30);
        buffer[offset + 7] = (byte)(num >> 0x38);
    }

    protected static int ReadInt32(byte[] buffer, int offset)
    {
        return (((buffer[offset] | (buffer[offset + 1] << 8)) | (buffer[offset + 2] << 0x10)) | (buffer[offset + 3] << 0x18));
    }

    protected static void WriteInt32(int num, byte[] buffer, int offset)
    {
        buffer[offset] = (byte)num;
        buffer[offset + 1] = (byte)(num >> 8);
        buffer[offset + 2] = (byte)(num >> 0x10);
        buffer[offset + 3] = (byte)(num >> 0x18);
    }

    protected byte[] ApplyLayers(byte[] data, bool encrypt)
    {
        if (encrypt)
        {
            foreach (SymmetricAlgorithm algorithm in this.algorithms)
            {
                if (encrypt)
                {
                    ICryptoTransform encryptor = algorithm.CreateEncryptor();
                    try
                    {
                        data = encryptor.TransformFinalBlock(data, 0, data.Length);
                    }
                    finally
                    {
                        if (encryptor != null)
                        {
                            encryptor.Dispose();
                        }
                    }
                }
                else
                {
                    ICryptoTransform decryptor = algorithm.CreateDecryptor();
                    try
                    {
                        data = decryptor.TransformFinalBlock(data, 0, data.Length);
                    }
                    finally
                    {
                        if (decryptor != null)
                        {
                            decryptor.Dispose();
                        }
                    }
                }
                encrypt = !encrypt;
            }
            return data;
        }
        for (int i = 4; i >= 0; i--)
        {
            SymmetricAlgorithm layer = this.algorithms[i];
            if (encrypt)
            {
                ICryptoTransform encryptor = layer.CreateEncryptor();
                try
                {
                    data = encryptor.TransformFinalBlock(data, 0, data.Length);
                }
                finally
                {
                    if (encryptor != null)
                    {
                        encryptor.Dispose();
                    }
                }
            }
            else
            {
                ICryptoTransform decryptor = layer.CreateDecryptor();
                try
                {
                    data = decryptor.TransformFinalBlock(data, 0, data.Length);
                }
                finally
                {
                    if (decryptor != null)
                    {
                        decryptor.Dispose();
                    }
                }
            }
            encrypt = !encrypt;
        }
        return data;
    }
}
