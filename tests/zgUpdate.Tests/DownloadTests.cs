/*
 * Tests the downloader against a local HTTP server, and the wait dialog against a short-lived
 * thread.
 */
namespace Jalmevik.Tests {
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Windows.Forms;
    using g;
    using Jalmevik.Forest;
    using Xunit;

    public class DownloadTests {
        [Fact]
        public void DownloadFileSavesOrAnswersFalse() {
            // Binding to port 0 lets the OS pick a free port, which is released again so
            // HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add(prefix);
            server.Start();
            // Answers each request with three bytes for /Tiger.zip and 404 for anything else.
            // IsBackground keeps the loop from holding the test process open.
            new Thread(() => {
                while (true) {
                    HttpListenerContext c = server.GetContext();
                    if (c.Request.Url.AbsolutePath == "/Tiger.zip")
                        c.Response.OutputStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    else
                        c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();

            string file = Path.GetTempFileName();
            Assert.True(n_httpobject.DownloadFile(prefix + "Tiger.zip", file));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
            // The 404 makes WebClient throw, so DownloadFile answers false.
            Assert.False(n_httpobject.DownloadFile(prefix + "Lion.zip", file));
            server.Stop();
        }

        [Fact]
        public void SplashClosesWhenThreadEnds() {
            Thread td = new Thread(() => Thread.Sleep(500));
            td.Start();
            w_splash window = new w_splash();
            window.Tag = td;
            // ShowDialog blocks until a 200 ms tick finds the 500 ms thread ended, then returns
            // OK.
            Assert.Equal(DialogResult.OK, window.ShowDialog());
            Assert.False(td.IsAlive);
        }
    }
}
