using System;
using System.Configuration;
using System.IO;

/// <summary>
/// 라이선스 서비스 설정 (서비스 이름, HTTP 포트, 라이선스 정보, DB 경로)
/// </summary>
internal sealed partial class AppConfig
{
    public static string SERVICE_NAME = "LicenseService";

    /// <summary>
    /// 업무 DB 세션 설정: 실행 파일 설정(appSettings DbHost, DbPort, DbUser, DbPassword, DbName)이
    /// 있으면 그 값을 쓴다
    /// </summary>
    static AppConfig()
    {
        ServerHost = ConfigurationManager.AppSettings["DbHost"] ?? ServerHost;
        RetryDelay = int.Parse(ConfigurationManager.AppSettings["DbPort"] ?? RetryDelay.ToString());
        ServerPath = ConfigurationManager.AppSettings["DbUser"] ?? ServerPath;
        ServerPort = ConfigurationManager.AppSettings["DbPassword"] ?? ServerPort;
        UserNameText = ConfigurationManager.AppSettings["DbName"] ?? UserNameText;
    }

    /// <summary>
    /// HTTP 포트: 실행 파일 설정(appSettings "HttpPort"), 없으면 8080
    /// </summary>
    public static int ZALVATEC_LICENSE_SERIVCE_HTTP_PORT = int.Parse(ConfigurationManager.AppSettings["HttpPort"] ?? "8080");

    public static string ZALVATEC_LICENSE_CP_ID = string.Empty;

    public static string license_cpuid = string.Empty;

    public static string license_keytype = string.Empty;

    public static string LicenseSalt = string.Empty;

    /// <summary>
    /// 서비스 DB 폴더 준비
    /// </summary>
    public static void InitDbFieldInfoList()
    {
        Directory.CreateDirectory(GetDbDirectoryPath());
    }

    /// <summary>
    /// DB 폴더: 실행 파일 설정(appSettings "DbPath"), 없으면 실행 폴더의 db
    /// </summary>
    public static string GetDbDirectoryPath()
    {
        return ConfigurationManager.AppSettings["DbPath"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db");
    }
}
