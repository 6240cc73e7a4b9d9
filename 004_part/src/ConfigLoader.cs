using System;
using System.Data.SQLite;
using System.IO;

/// <summary>
/// /db 명령: DB 폴더의 SQLite DB 파일(*.db)을 하나씩 열어 무결성 검사 결과를 출력
/// </summary>
internal sealed class ConfigLoader
{
    public void CheckSystemConfig(string dbPath)
    {
        if (!Directory.Exists(dbPath))
        {
            Console.WriteLine(@"DB Path Not Found : " + dbPath);
            return;
        }

        string[] files = Directory.GetFiles(dbPath, "*.db");
        foreach (string file in files)
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file + ";FailIfMissing=True"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand("PRAGMA integrity_check", connection))
                    {
                        Console.WriteLine(Path.GetFileName(file) + @" : " + command.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(Path.GetFileName(file) + @" : " + ex.Message);
            }
        }
        Console.WriteLine(@"DB Check : " + files.Length + @" File(s) In " + dbPath);
    }
}
