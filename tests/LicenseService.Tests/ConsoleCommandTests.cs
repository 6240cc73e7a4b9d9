using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

public class ConsoleCommandTests
{
    private static string Run(params string[] args)
    {
        TextWriter original = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            typeof(HttpService).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }

    private static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void EncryptCommandEncryptsEveryFileOfTheExtensionWithTheSettingsKey()
    {
        string dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(dir, "b.dat"), "other");

        Assert.Contains("Encrypt Target Direcotory All File Encryption Success.", Run("/c", dir, "txt"));

        string hex = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceSetup.ini"))
            .First(line => line.StartsWith("EncryptKey=")).Substring("EncryptKey=".Length);
        byte[] key = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        byte[] expected = new byte[12];
        BitConverter.GetBytes(5).CopyTo(expected, 0);
        System.Text.Encoding.ASCII.GetBytes("hello").CopyTo(expected, 4);
        XxteaCipher.Encrypt(expected, 4, 8, key);
        Assert.Equal(expected, File.ReadAllBytes(Path.Combine(dir, "a.txt")));
        Assert.Equal("other", File.ReadAllText(Path.Combine(dir, "b.dat")));
    }

    [Fact]
    public void EncryptCommandReportsMissingArgumentsAndFolder()
    {
        Assert.Equal("Encrypt Path Is Null !!" + Environment.NewLine, Run("/c", "only-a-path"));
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Contains("Config Initialize Failed. Directory Not Found : " + missing, Run("/c", missing, "txt"));
    }

    [Fact]
    public void DbCommandChecksEachDatabaseFileOfTheFolder()
    {
        string dir = TempDir();
        using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Path.Combine(dir, "good.db")))
        {
            connection.Open();
            new SQLiteCommand("CREATE TABLE t (x INTEGER)", connection).ExecuteNonQuery();
        }
        File.WriteAllText(Path.Combine(dir, "bad.db"), "this is not a database file at all, just text......................................................");

        string output = Run("/db", dir);
        Assert.Contains("good.db : ok", output);
        Assert.Contains("bad.db : ", output);
        Assert.DoesNotContain("bad.db : ok", output);
        Assert.Contains("DB Check : 2 File(s) In " + dir, output);
    }

    [Fact]
    public void DbCommandReportsAMissingFolderAndIgnoresAMissingPath()
    {
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Assert.Equal("DB Path Not Found : " + missing + Environment.NewLine, Run("/db", missing));
        Assert.Equal(string.Empty, Run("/db"));
    }

    [Fact]
    public void InstallCommandsReportFailureWithoutAServiceManager()
    {
        Assert.Contains("Service Install Failed.", Run("/i"));
        Assert.Contains("Service Uninstall Failed.", Run("/u"));
    }
}
