/*
 * Console-mode server. Run prepares the configuration and the license key, then listens on the
 * configured port and handles each request on the same thread through PageHandler. The loop never
 * ends, and an exception from one request is swallowed so the next GetContext call still runs.
 */
using System;
using System.Net;

internal sealed class HttpServer
{
    private HttpListener httpListener;

    public HttpServer()
    {
    }

    public void Run()
    {
        AppConfig.InitDbFieldInfoList();
        // The instance is constructed only for its constructor's effects and is not kept.
        new RemoteInvoker();
        DynamicInvoker hashHelper = new DynamicInvoker();

        AppConfig.ZALVATEC_LICENSE_CP_ID = KeyLoader.LoadKey(out AppConfig.license_cpuid, out AppConfig.license_keytype);
        // Overwrites the loaded key with the FormatText result, so the field holds the transformed
        // value from here on.
        AppConfig.ZALVATEC_LICENSE_CP_ID = hashHelper.FormatText(AppConfig.ZALVATEC_LICENSE_CP_ID, AppConfig.LicenseSalt, 256, false);

        httpListener = new HttpListener();
        httpListener.Prefixes.Add($@"http://*:" + AppConfig.ZALVATEC_LICENSE_SERIVCE_HTTP_PORT.ToString() + @"/");
        httpListener.Start();

        while (true)
        {
            try
            {
                var context = httpListener.GetContext(); //클라이언트에서 오는 Response를 기다림.
                GetAsyncContext(context);
            }
            catch (Exception)
            {
            }
        }
    }

    private void GetAsyncContext(HttpListenerContext context)
    {
        string sRequest = context.Request.Url.AbsolutePath.TrimStart('/');

        PageHandler httpProcess = new PageHandler();
        // The context is passed by ref, so ServeFile may replace the context whose output stream
        // is closed below.
        httpProcess.ServeFile(ref context, sRequest);

        //클라이언트에게 Response보내기.
        context.Response.OutputStream.Close();
    }
}
