/*
 * Windows service that hosts the HTTP handler. The constructor stores the database path and the
 * requested port. OnStart reads and saves the configuration, puts those values into use, loads the
 * license key and starts an HttpListenerHost that answers each request through
 * GetRequestUrlString. StartService calls OnStart directly, so the same startup runs outside the
 * service control manager. A successful start creates a file in the base directory, and OnStop
 * writes an empty file there after stopping the host.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.ServiceProcess;

public sealed class HttpService : ServiceBase
{
    private string mDbFilePath;

    private int mPort;

    private int mRequestedPort;

    private HttpListenerHost mHttpThread;

    private IContainer components;

    private string mDbPath = string.Empty;

    /// <summary>
    /// 라이선스 서비스 서버 포트 
    /// </summary>
    public int GetPort()
    {
        // This returns 0 until OnStart has reached InitizlizeMainInstance, because the port is
        // only copied from the requested value there.
        return mPort;
    }

    public HttpService(string licenseDbPath, int port)
    {
        InitializeComponent();

        mDbPath = licenseDbPath;
        mRequestedPort = port;
    }

    private void InitizlizeMainInstance()
    {
        AppConfig.InitDbFieldInfoList();
        //DbPath 지정 
        MimeRegistry.GDbFilePath = mDbPath;
        mDbFilePath = mDbPath;
        //포트 적용
        mPort = mRequestedPort;
    }

    public void StartService()
    {
        // Null args are passed; OnStart never reads them.
        OnStart(null);
    }

    /// <summary>
    /// 서비스 시작 
    /// </summary>
    /// <param name="args"></param>
    protected override void OnStart(string[] args)
    {
        var returnMsg = string.Empty;

        ServiceSetup ci = new ServiceSetup();
        //설정 파일 읽어오기 블럭 시작 
        if (ci.InitConfigInfo(out returnMsg) != 0)
        {
            //설정파일 읽어오기 실패 시 로그 처리 후 서비스 종료 
            FileLogger.AppendLog(StringTable.Get(-814978061), returnMsg);
            // Returning here skips the path setup, the server start and the file creation.
            Stop();
            return;
        }
        ci.SaveConfigIni();
        //설정파일 읽어오기 블럭 끝 

        //Main DB 경로 적용 
        InitizlizeMainInstance();

        //HTTP 서버 가동
        StartHttpServer();

        // Create makes the file or truncates it to empty, and Dispose releases the handle it
        // opens.
        System.IO.File.Create(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            StringTable.Get(-814978081))).Dispose();
    }

    /// <summary>
    /// 서비스 종료 
    /// </summary>
    protected override void OnStop()
    {
        if (mHttpThread != null)
        {
            mHttpThread.Stop();
        }

        System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            StringTable.Get(-814978097)), string.Empty);
    }

    private void StartHttpServer()
    {
        new RemoteInvoker();
        DynamicInvoker hashHelper = new DynamicInvoker();

        AppConfig.ZALVATEC_LICENSE_CP_ID = KeyLoader.LoadKey(out AppConfig.license_cpuid, out AppConfig.license_keytype);
        // This is the same key loading and transform as HttpServer.Run, writing the shared
        // AppConfig fields.
        AppConfig.ZALVATEC_LICENSE_CP_ID = hashHelper.FormatText(AppConfig.ZALVATEC_LICENSE_CP_ID, AppConfig.LicenseSalt, 256, false);

        string[] arrUrl = new string[1];

        // The prefix is built from mPort, so InitizlizeMainInstance must run first; otherwise it
        // would use port 0.
        arrUrl[0] = $@"http://*:" + mPort.ToString() + @"/";

        mHttpThread = new HttpListenerHost(arrUrl, GetRequestUrlString);
        mHttpThread.Start();
    }

    private string GetRequestUrlString(HttpListenerRequest request)
    {
        // Leading slashes are removed, so "/status/x" becomes "status/x".
        string sRequest = request.Url.AbsolutePath.TrimStart('/');

        PageHandler httpProcess = new PageHandler();

        return httpProcess.RenderRequest(request, sRequest);
    }

    protected override void OnContinue()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region 구성 요소 디자이너에서 생성한 코드

    /// <summary> 
    /// 디자이너 지원에 필요한 메서드입니다. 
    /// 이 메서드의 내용을 코드 편집기로 수정하지 마십시오.
    /// </summary>
    private void InitializeComponent()
    {
        this.ServiceName = AppConfig.SERVICE_NAME;
    }

    #endregion 구성 요소 디자이너에서 생성한 코드
}
