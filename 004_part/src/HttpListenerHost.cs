using System;
using System.Net;
using System.Text;
using System.Threading;

/// <summary>
/// HTTP 리스너: 요청마다 처리 함수가 돌려준 문자열을 UTF-8로 응답
/// </summary>
internal sealed class HttpListenerHost
{
    private readonly HttpListener mListener = new HttpListener();

    private readonly Func<HttpListenerRequest, string> mHandler;

    private Thread mThread;

    public HttpListenerHost(string[] prefixes, Func<HttpListenerRequest, string> handler)
    {
        foreach (string prefix in prefixes)
        {
            mListener.Prefixes.Add(prefix);
        }
        mHandler = handler;
    }

    public void Start()
    {
        mListener.Start();
        mThread = new Thread(Listen);
        mThread.IsBackground = true;
        mThread.Start();
    }

    public void Stop()
    {
        mListener.Close();
    }

    private void Listen()
    {
        while (mListener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = mListener.GetContext();
            }
            catch (Exception)
            {
                return;
            }

            string text;
            try
            {
                text = mHandler(context.Request);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                text = ex.Message;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
