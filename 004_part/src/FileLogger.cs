using System;
using System.IO;

/// <summary>
/// 실행 폴더의 로그 파일에 한 줄씩 추가
/// </summary>
internal static class FileLogger
{
    public static void AppendLog(string fileName, string message)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
    }
}
