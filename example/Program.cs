/*
 * Runs one HTTP request on a worker thread through AsynRequestHelper and prints its status and
 * body, and it can cancel the request from the main thread after a delay. Main parses the
 * arguments and starts the worker. The worker takes the helper's lock and calls Fetch, which sends
 * an optional POST body and reads the response while raising Downloading with the running byte
 * count. With --cancel-after, main waits until the worker holds the lock, sleeps, and calls
 * cancelRequest with the worker's thread id. Exit code is 0 on success, 1 on a WebException and 2
 * on missing URL.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using AysnHelper;
using FlickrNet;

namespace Example
{
    /// <summary>
    /// Fetches URL on a worker thread through AsynRequestHelper:
    /// dotnet run --project example -- URL [--data TEXT] [--timeout MS] [--cancel-after MS]
    /// </summary>
    class Program
    {
        static event DownloadingPictureEventHandler Downloading;

        /// <summary>
        /// A bare argument that is not a flag becomes the URL, and a later one replaces an earlier
        /// one. The value -1 for timeout and cancelAfter means the option was not given.
        /// </summary>
        static int Main(string[] args)
        {
            string url = null;
            string data = null;
            int timeout = -1;
            int cancelAfter = -1;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data": data = args[++i]; break;
                    case "--timeout": timeout = int.Parse(args[++i]); break;
                    case "--cancel-after": cancelAfter = int.Parse(args[++i]); break;
                    default: url = args[i]; break;
                }
            }
            if (url == null)
            {
                Console.Error.WriteLine("usage: Example URL [--data TEXT] [--timeout MS] [--cancel-after MS]");
                return 2;
            }

            // e.BytesRead gets the total read so far, not the size of one chunk: reads of 4096 and
            // 100 bytes print 4096 and then 4196.
            Downloading += (sender, e) => Console.WriteLine("read {0} bytes", e.BytesRead);

            int workerId = 0;
            int exitCode = 0;
            // Set only after the worker has stored workerId and called Lock, so main never cancels
            // an id of 0 or a thread that holds no lock.
            ManualResetEventSlim locked = new ManualResetEventSlim();
            Thread worker = new Thread(() =>
            {
                workerId = AppDomain.GetCurrentThreadId();
                AsynRequestHelper.Lock();
                locked.Set();
                exitCode = Fetch(url, data, timeout);
                // isForceQuit is printed only when a cancel was asked for; the tests expect it to
                // be true between a cancel and the UnLock.
                if (cancelAfter >= 0)
                {
                    Console.WriteLine("isForceQuit: {0}", AsynRequestHelper.isForceQuit());
                }
                AsynRequestHelper.UnLock();
            });
            worker.Start();

            if (cancelAfter >= 0)
            {
                locked.Wait();
                Thread.Sleep(cancelAfter);
                AsynRequestHelper.cancelRequest(workerId);
                Console.WriteLine("cancelRequest returned");
            }
            // exitCode is written by the worker, so it is read only after Join.
            worker.Join();
            return exitCode;
        }

        static int Fetch(string url, string data, int timeout)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // With -1 the request keeps its default timeout.
                if (timeout >= 0)
                {
                    request.Timeout = timeout;
                }
                if (data != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(data);
                    request.Method = "POST";
                    request.ContentType = "text/plain";
                    // ContentLength is set before the request stream is opened, and it matches the
                    // UTF-8 byte count, not the character count.
                    request.ContentLength = body.Length;
                    using (Stream stream = AsynRequestHelper.GetRequestStream(request))
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)AsynRequestHelper.GetResponse(request))
                using (Stream stream = response.GetResponseStream())
                {
                    Console.WriteLine();
                    MemoryStream content = new MemoryStream();
                    byte[] buffer = new byte[4096];
                    int read;
                    // Chunks collect in memory so that the whole body is decoded at once; a
                    // multi-byte UTF-8 character split across two reads then stays intact.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        content.Write(buffer, 0, read);
                        Downloading?.Invoke(null, new DownloadingPictureEventArgs(content.Length));
                    }
                    Console.WriteLine((int)response.StatusCode);
                    Console.WriteLine(Encoding.UTF8.GetString(content.ToArray()));
                }
                return 0;
            }
            catch (WebException e)
            {
                // A timeout or a cancel (the tests expect both to end as WebException) lands here.
                // The code prints the status, such as Timeout, and returns 1.
                Console.WriteLine();
                Console.WriteLine("{0}: {1}", e.Status, e.Message);
                return 1;
            }
        }
    }
}
