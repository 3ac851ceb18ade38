/*
 * Tests AsynRequestHelper against an HttpListener in the same process. It listens on a loopback
 * port that the OS chose when a probe TcpListener bound port 0. The static constructor starts the
 * listener and an accept loop that serves each request on its own task. Serve answers by path. The
 * tests cover a plain GET, a POST body written through GetRequestStream, a timeout, cancelRequest
 * from another thread, and a non-HTTP request. The cancel test learns through the static held
 * event that the server received its request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AysnHelper;
using Xunit;

namespace BackEnd.Tests
{
    // One class, so xunit runs these tests one after another: the helper's dictionaries are static.
    public class AsynRequestHelperTests
    {
        private static readonly HttpListener listener = new HttpListener();
        private static readonly string baseUrl;
        /// <summary>
        /// Serve sets this when /hold arrives, so the cancel test aborts a request that is truly in
        /// flight. The test resets it first.
        /// </summary>
        private static readonly ManualResetEventSlim held = new ManualResetEventSlim();

        static AsynRequestHelperTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The probe is stopped only to free the port for the HttpListener.
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    // Each request gets its own task, so the 5 s /hold wait doesn't delay the /get
                    // that the cancel test sends on the same server.
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        // "/echo" answers with the request's body, "/hold" and "/slow" answer after 5 s, the rest "hello".
        private static async Task Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/hold")
            {
                // Set before the delay, so the test sees the request arrive while the answer is
                // still pending.
                held.Set();
            }
            if (path == "/hold" || path == "/slow")
            {
                await Task.Delay(5000);
            }
            // "/echo" reads the request body, so "posted text" comes back as "echo:posted text".
            string body = path == "/echo" ? "echo:" + new StreamReader(context.Request.InputStream).ReadToEnd() : "hello";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client has already gone.
            }
        }

        private static HttpWebRequest Create(string path)
        {
            return (HttpWebRequest)WebRequest.Create(baseUrl + path);
        }

        private static string ReadBody(WebResponse response)
        {
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void GetResponseReturnsTheServersAnswer()
        {
            Assert.Equal("hello", ReadBody(AsynRequestHelper.GetResponse(Create("get"))));
        }

        [Fact]
        public void BodyWrittenIntoGetRequestStreamReachesTheServer()
        {
            HttpWebRequest request = Create("echo");
            request.Method = "POST";
            byte[] body = Encoding.UTF8.GetBytes("posted text");
            request.ContentLength = body.Length;
            using (Stream stream = AsynRequestHelper.GetRequestStream(request))
            {
                stream.Write(body, 0, body.Length);
            }
            Assert.Equal("echo:posted text", ReadBody(AsynRequestHelper.GetResponse(request)));
        }

        [Fact]
        public void RequestEndsWithWebExceptionWhenTimeoutPasses()
        {
            HttpWebRequest request = Create("slow");
            // The server waits 5 s on "/slow", so only the 300 ms timeout can end the call within
            // the 3000 ms bound checked below.
            request.Timeout = 300;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Throws<WebException>(() => AsynRequestHelper.GetResponse(request));
            Assert.True(watch.ElapsedMilliseconds < 3000, "took " + watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void CancelRequestAbortsTheThreadsRequestAndWaitsForItsUnLock()
        {
            int workerId = 0;
            Exception caught = null;
            bool forceQuit = false;
            bool unlocked = false;
            string later = null;
            ManualResetEventSlim cancelReturned = new ManualResetEventSlim();
            // held is static; resetting it keeps a Set left over from earlier from passing the
            // wait below.
            held.Reset();
            Thread worker = new Thread(() =>
            {
                workerId = AppDomain.GetCurrentThreadId();
                AsynRequestHelper.Lock();
                try
                {
                    AsynRequestHelper.GetResponse(Create("hold"));
                }
                catch (Exception e)
                {
                    caught = e;
                }
                // Read after the aborted call and before UnLock, the window in which the flag
                // should be true.
                forceQuit = AsynRequestHelper.isForceQuit();
                // If cancelRequest returned without waiting for UnLock, this pause makes the check
                // of unlocked fail on the test thread.
                Thread.Sleep(300);
                Volatile.Write(ref unlocked, true);
                AsynRequestHelper.UnLock();
                // The next request starts only after cancelRequest has returned, to check that the
                // thread can still make requests once it is cancelled and unlocked.
                cancelReturned.Wait();
                try
                {
                    later = ReadBody(AsynRequestHelper.GetResponse(Create("get")));
                }
                catch (WebException e)
                {
                    later = e.Message;
                }
            });
            worker.Start();
            // Up to 5 s for the server to see /hold, so the cancel hits a request in flight.
            Assert.True(held.Wait(5000), "the server never got the request");

            // The test expects this call to block until the worker has called UnLock.
            AsynRequestHelper.cancelRequest(workerId);

            Assert.True(Volatile.Read(ref unlocked), "cancelRequest returned before the worker's UnLock");
            cancelReturned.Set();
            Assert.True(worker.Join(5000));
            Assert.IsType<WebException>(caught);
            Assert.True(forceQuit);
            Assert.Equal("hello", later);
            // The test's own thread never called Lock, so the flag must not show up here.
            Assert.False(AsynRequestHelper.isForceQuit());
        }

        [Fact]
        public void RequestThatIsNotHttpIsRefused()
        {
            // A file URI from the temp path yields a WebRequest that is not an HttpWebRequest, and
            // the helper is expected to reject it with an InvalidCastException.
            WebRequest request = WebRequest.Create(new Uri(Path.GetTempPath()));
            Assert.Throws<InvalidCastException>(() => AsynRequestHelper.GetResponse(request));
        }
    }
}
