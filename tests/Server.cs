/*
 * Serves an in-memory map of paths to text over HTTP on a free loopback port, and records the last
 * request's method, body, query and headers so tests can check what a client sent. A background
 * thread accepts requests and hands each to the thread pool, where Serve records it under a lock,
 * waits DelayMS, then answers 500, 404 or the file with a fixed Last-Modified header.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CT.Tests
{
    /// <summary>
    /// Serves files from memory on 127.0.0.1, the only network the tests use. Answers 404 for an
    /// unknown path, and 500 while Failures is above zero.
    /// </summary>
    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        public const string Modified = "Wed, 21 Oct 2015 07:28:00 GMT";
        public int Requests, Failures, DelayMS;
        public string LastMethod, LastBody, LastQuery;
        public NameValueCollection LastHeaders;

        public Server()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so that
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                // Close in Dispose makes GetContext throw, and the empty catch turns that into the
                // end of this loop.
                try { while (true) ThreadPool.QueueUserWorkItem(Serve, listener.GetContext()); }
                catch { }
            }) { IsBackground = true }.Start();
        }

        void Serve(object o)
        {
            HttpListenerContext c = (HttpListenerContext)o;
            try
            {
                lock (this)
                {
                    Requests++;
                    LastMethod = c.Request.HttpMethod;
                    LastBody = new StreamReader(c.Request.InputStream).ReadToEnd();
                    LastQuery = c.Request.Url.Query;
                    LastHeaders = new NameValueCollection(c.Request.Headers);
                }
                Thread.Sleep(DelayMS);
                string body;
                // Each request lowers Failures by one: with Failures = 1 the first request takes
                // it to 0 and gets 500, and the next takes it to -1 and is served.
                if (Interlocked.Decrement(ref Failures) >= 0) c.Response.StatusCode = 500;
                else if (!Files.TryGetValue(c.Request.Url.AbsolutePath, out body)) c.Response.StatusCode = 404;
                else
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    c.Response.Headers.Add("Last-Modified", Modified);
                    c.Response.OutputStream.Write(data, 0, data.Length);
                }
                c.Response.Close();
            }
            catch { }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
