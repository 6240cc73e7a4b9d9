using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class ServiceTests
{
    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Post(int port, string path, string body)
    {
        using (WebClient client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return client.UploadString("http://127.0.0.1:" + port + "/" + path, body);
        }
    }

    [Fact]
    public void ServiceStartsAndAnswersPageRequestsThroughMainpage()
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        File.WriteAllText(Path.Combine(baseDir, "test.aspx"), "page");
        File.WriteAllText(Path.Combine(baseDir, "test.txt"), "text");
        int port = FreePort();
        HttpService service = new HttpService(Path.Combine(baseDir, "db"), port);
        service.StartService();
        try
        {
            Assert.True(File.Exists(Path.Combine(baseDir, StringTable.Get(-814978081))));
            // An empty action gives mainpage's empty answer.
            Assert.Equal(string.Empty, Post(port, "test.aspx", "act=&data=x"));
            // An action that names no service gives the error text with the action.
            Assert.Equal(TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, "NoSuchService.Run"), Post(port, "test.aspx", "act=NoSuchService.Run"));
            // A file that is no page, a missing page, and a path out of the folder get the fixed reply.
            string fixedReply = StringTable.Get(-1171625448);
            Assert.Equal(fixedReply, Post(port, "test.txt", "act=x"));
            Assert.Equal(fixedReply, Post(port, "missing.aspx", "act=x"));
            Assert.Equal(fixedReply, Post(port, "..%2F" + Path.GetFileName(baseDir.TrimEnd('/')) + "%2Ftest.aspx", "act=x"));
        }
        finally
        {
            service.Stop();
        }
    }

    [Fact]
    public void ConsoleHostServesFilesOfTheProgramFolder()
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.txt"), "text");
        // The file is only read, so a reader that shares reading alone does not block it.
        FileStream reader = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.txt"), FileMode.Open, FileAccess.Read, FileShare.Read);
        int port = FreePort();
        AppConfig.ZALVATEC_LICENSE_SERIVCE_HTTP_PORT = port;
        new Thread(() => new HttpServer().Run()) { IsBackground = true }.Start();
        // The file is found in the program's folder whatever the working folder is.
        string workingFolder = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Path.GetTempPath();
        try
        {
            using (WebClient client = new WebClient())
            {
                string text = null;
                for (int tries = 0; text == null; tries++)
                {
                    try
                    {
                        text = client.DownloadString("http://127.0.0.1:" + port + "/host.txt");
                    }
                    catch (WebException) when (tries < 50)
                    {
                        Thread.Sleep(100);
                    }
                }
                Assert.Equal("text", text);
                Assert.Equal("text/plain", client.ResponseHeaders[HttpResponseHeader.ContentType]);
                // A missing file gets the fixed reply.
                Assert.Equal(StringTable.Get(-1171625261) + StringTable.Get(-1171625349), client.DownloadString("http://127.0.0.1:" + port + "/missing.txt"));
            }
        }
        finally
        {
            Environment.CurrentDirectory = workingFolder;
            reader.Close();
        }
    }
}
