using System.Collections.Generic;

/// <summary>
/// 페이지 확장자, 파일 확장자별 MIME 형식, 서비스 DB 경로
/// </summary>
internal static class MimeRegistry
{
    public static string GDbFilePath = string.Empty;

    /// <summary>
    /// mainpage 로 처리하는 페이지 확장자
    /// </summary>
    public static string[] PageExtensions = { ".aspx" };

    public static Dictionary<string, string> MimeTypes = new Dictionary<string, string>
    {
        { ".htm", "text/html" },
        { ".html", "text/html" },
        { ".css", "text/css" },
        { ".js", "application/javascript" },
        { ".json", "application/json" },
        { ".txt", "text/plain" },
        { ".png", "image/png" },
        { ".jpg", "image/jpeg" },
        { ".gif", "image/gif" },
        { ".ico", "image/x-icon" },
    };
}
