/*
 * Checks that WebClientTimeOut applies TimeOut to its requests: a listener that accepts
 * connections but never answers must make DownloadString fail within seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SYDERA;
using Xunit;

namespace SYDERA.Tests
{
    public class WebClientTimeOutTests
    {
        [Fact]
        public void GivesUpOnAServerThatNeverAnswers()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                WebClientTimeOut client = new WebClientTimeOut();
                client.TimeOut = 300;
                // Without a proxy the request goes straight to the loopback listener.
                client.Proxy = null;
                Stopwatch sw = Stopwatch.StartNew();

                Assert.Throws<WebException>(() => client.DownloadString("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/!cDS"));
                // This is far below the default TimeOut of 100000 ms, so the 300 ms setting took
                // effect.
                Assert.True(sw.ElapsedMilliseconds < 5000);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
