/*
 * Wraps WebClient form posts and a WinINet connectivity check. Each upload records its outcome in
 * instance fields. On success these hold the UTF-8 decoded response and status 0. On a
 * WebException they hold its message, which is also returned through the out parameter. The
 * getters only read those fields, so call them after an upload on the same instance.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

internal sealed partial class NetworkHelper
{
    private int statusCode;

    [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
    private static extern bool InternetGetConnectedState(out int flags, int reserved);

    private string responseText = string.Empty;
    private string errorMessage = string.Empty;

    public NetworkHelper()
    {
    }

    /// <summary>
    /// Uploads only ever assign StatusOk; no method here sets the other values.
    /// </summary>
    public static int StatusOk = 0;
    public static int StatusBadRequest = 400;
    public static int StatusUnauthorized = 401;
    public static int StatusMethodNotAllowed = 405;

    public static bool IsConnected()
    {
        int flags;
        // The connection flags are discarded; only the boolean result is returned.
        return InternetGetConnectedState(out flags, 0);
    }

    public string GetErrorMessage()
    {
        return errorMessage;
    }

    public int GetStatusCode()
    {
        return statusCode;
    }

    public string GetResponseText()
    {
        return responseText;
    }

    public bool UploadValues(string url, NameValueCollection values, out string error)
    {
        bool success = false;
        string message = string.Empty;
        using (WebClient client = new WebClient())
        {
            try
            {
                // Only WebException is caught. After a failure, statusCode and responseText keep
                // their earlier values, and any other exception reaches the caller.
                byte[] responseBytes = client.UploadValues(url, values);
                responseText = Encoding.UTF8.GetString(responseBytes);
                statusCode = StatusOk;
                success = true;
            }
            catch (WebException ex)
            {
                errorMessage = ex.Message;
                success = false;
                message = ex.Message;
            }
        }
        error = message;
        return success;
    }

    public bool UploadValuesWithTimeout(string url, NameValueCollection values, int timeout, out string error)
    {
        bool success = false;
        string message = string.Empty;
        using (TimeoutWebClient client = new TimeoutWebClient())
        {
            try
            {
                // Called before UploadValues, which builds its request through the GetWebRequest
                // override below.
                client.SetTimeout(timeout);
                byte[] responseBytes = client.UploadValues(url, values);
                responseText = Encoding.UTF8.GetString(responseBytes);
                statusCode = StatusOk;
                success = true;
            }
            catch (WebException ex)
            {
                errorMessage = ex.Message;
                success = false;
                message = ex.Message;
            }
        }
        error = message;
        return success;
    }

    private sealed partial class TimeoutWebClient : WebClient
    {
        private int timeout;

        public TimeoutWebClient()
        {
        }

        /// <summary>
        /// Applies the timeout field to every request this client creates, so it governs each
        /// UploadValues call.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = timeout;
            return request;
        }
    }
}
