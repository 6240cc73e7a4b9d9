using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// 서비스 설정 파일 (실행 폴더의 ServiceSetup.ini, 한 줄에 이름=값)
/// </summary>
internal sealed class ServiceSetup
{
    private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceSetup.ini");

    private readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

    /// <summary>
    /// 설정 파일 읽기. 파일 암호화 키(EncryptKey)가 없으면 새로 만든다. 성공 0, 실패 1
    /// </summary>
    public int InitConfigInfo(out string returnMsg)
    {
        returnMsg = string.Empty;
        try
        {
            if (File.Exists(ConfigPath))
            {
                foreach (string line in File.ReadAllLines(ConfigPath))
                {
                    int index = line.IndexOf('=');
                    if (index > 0)
                    {
                        mValues[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                    }
                }
            }
            if (!mValues.ContainsKey("EncryptKey"))
            {
                byte[] key = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(key);
                }
                mValues["EncryptKey"] = BitConverter.ToString(key).Replace("-", string.Empty);
            }
            return 0;
        }
        catch (Exception ex)
        {
            returnMsg = ex.Message;
            return 1;
        }
    }

    public void SaveConfigIni()
    {
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, string> item in mValues)
        {
            lines.Add(item.Key + "=" + item.Value);
        }
        File.WriteAllLines(ConfigPath, lines);
    }

    /// <summary>
    /// 폴더 안의 확장자가 같은 모든 파일을 설정의 키로 암호화 (XXTEA).
    /// 파일 = 원래 길이(4바이트) + 4바이트 단위(최소 8바이트)로 0을 채운 암호문
    /// </summary>
    public bool EncryPath(string targetPath, string extension, out string returnMsg)
    {
        returnMsg = string.Empty;
        if (!Directory.Exists(targetPath))
        {
            returnMsg = "Directory Not Found : " + targetPath;
            return false;
        }

        string hex = mValues["EncryptKey"];
        byte[] key = new byte[hex.Length / 2];
        for (int i = 0; i < key.Length; i++)
        {
            key[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }

        string pattern = "*" + (extension.StartsWith(".") ? extension : "." + extension);
        foreach (string file in Directory.GetFiles(targetPath, pattern))
        {
            try
            {
                byte[] data = File.ReadAllBytes(file);
                byte[] buffer = new byte[4 + Math.Max(8, (data.Length + 3) / 4 * 4)];
                BitConverter.GetBytes(data.Length).CopyTo(buffer, 0);
                data.CopyTo(buffer, 4);
                XxteaCipher.Encrypt(buffer, 4, buffer.Length - 4, key);
                File.WriteAllBytes(file, buffer);
            }
            catch (Exception ex)
            {
                returnMsg = file + " : " + ex.Message;
                return false;
            }
        }
        return true;
    }
}
