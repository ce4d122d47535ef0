/*
 * xUnit tests for the helpers the service builds on: the ULI builder, the CSV parser, a
 * BigInteger, URL extensions, WebManager and ThreadGather. Each WebManager test starts a local
 * Server, sets Files to map a path to the body it serves, and uses DelayMS, Failures, Requests and
 * the Last values to shape responses and check what arrived. Fetches either block through the
 * OrThrow methods or run with callbacks, and waits on them are bounded by events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Numerics;
using System.Text;
using System.Threading;
using CT;
using CT.Net;
using CSV;
using uli;
using Xunit;

namespace CT.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// A 20-character LEI in mixed case, which ULI accepts as given.
        /// </summary>
        const string LEI = "10Bx939c5543TqA1144M";

        [Fact]
        public void UliAppendsCheckDigitsOrReportsTheFault()
        {
            // The ULI is the LEI, then the loan number, then two check digits, and "07" shows a
            // single digit padded with a zero. Faults come back as text starting with "ERROR:"
            // rather than as exceptions: an empty or wrong-length LEI, a dash in the loan number,
            // or a 24-character loan number.
            Assert.Equal("10Bx939c5543TqA1144M999143X38", ULIServices.ULI(LEI, "999143X"));
            Assert.Equal("10Bx939c5543TqA1144M3207", ULIServices.ULI(LEI, "32"));
            Assert.Equal("ERROR: The provided LEI is empty", ULIServices.ULI("", "1"));
            Assert.StartsWith("ERROR: The provided LEI is of incorrect length 3.", ULIServices.ULI("ABC", "1"));
            Assert.StartsWith("ERROR: The provided Loan Number contains invalid", ULIServices.ULI(LEI, "12-3"));
            Assert.StartsWith("ERROR: The provided Loan Number is too long", ULIServices.ULI(LEI, new string('1', 24)));
        }

        /// <summary>
        /// ASCII bytes in a memory stream, the same way TableLookupService.Parse feeds the parser.
        /// </summary>
        static List<string> Parse(string text, Parser.Syntax syn)
        {
            return Parser.Parse(new MemoryStream(Encoding.ASCII.GetBytes(text)), syn);
        }

        [Fact]
        public void CsvParsesQuotesLineEndsAndBars()
        {
            // A null marks each line end, and "\r\n" counts as one line end. Doubled quotes inside
            // quotes give one quote, a quoted comma stays in its cell, and a trailing comma gives
            // an empty cell.
            Assert.Equal(new[] { "a", "say \"hi\"", null, "b,c", "", null },
                Parse("a,\"say \"\"hi\"\"\"\r\n\"b,c\",\r\n", new Parser.Syntax()));

            Parser.Syntax bars = new Parser.Syntax() { separator = '|' };
            // With '|' as the separator, a comma is plain text, and input without a final line end
            // gets no closing null. Both characters are still counted, which is what
            // TableLookupService compares.
            Assert.Equal(new[] { "rate", "70", null, "660", "1,5" }, Parse("rate|70\n660|1,5", bars));
            Assert.Equal(2, bars.barsseen);
            Assert.Equal(1, bars.commasseen);
        }

        [Fact]
        public void BigIntegerParsesDividesAndPrints()
        {
            BigInteger n = BigInteger.Parse("1234567890123456789012345678901234567890");
            Assert.Equal("1234567890123456789012345678901234567890", n.ToString());
            Assert.Equal(28u, n % 97);
            Assert.Equal(2241632293u, n % 4294967291);
            // Parsing stops at the first non-digit, so "12a3" gives 12.
            Assert.Equal("12", BigInteger.Parse("12a3").ToString());
        }

        [Fact]
        public void UriHelperTellsHttpUrls()
        {
            // The scheme check ignores case and gives false, not an exception, for null or for
            // text that is not a URL.
            Assert.True("http://a/b".IsHttpUri());
            Assert.True("HTTPS://a".IsHttpUri());
            Assert.False("ftp://a/b".IsHttpUri());
            Assert.False("not a url".IsHttpUri());
            Assert.False(((string)null).IsHttpUri());
            // Reading Scheme on a relative Uri throws, so SafeScheme returns placeholder text
            // instead.
            Assert.Equal("(no scheme in relative url)", new Uri("a/b", UriKind.Relative).SafeScheme());
            Assert.True(new Uri("HTTP://a").SchemeIs("http"));
        }

        [Fact]
        public void WebManagerGivesStringBytesAndXml()
        {
            using (Server s = new Server())
            {
                // Files maps a request path to the body the server returns for it.
                s.Files["/a.xml"] = "<a>hi</a>";
                Assert.Equal("<a>hi</a>", new WebManager() { Url = s.Url + "a.xml" }.FetchOrThrow());
                // A new manager is used for each call, since a manager that has finished a fetch
                // refuses another, as tested below; the bytes are the UTF-8 body.
                Assert.Equal(Encoding.UTF8.GetBytes("<a>hi</a>"), new WebManager() { Url = s.Url + "a.xml" }.FetchBytesOrThrow());
                Assert.Equal("hi", new WebManager() { Url = s.Url + "a.xml" }.FetchXmlOrThrow().Value);
            }
        }

        [Fact]
        public void WebManagerPostsDataWithParametersAndHeaders()
        {
            using (Server s = new Server())
            {
                s.Files["/p"] = "ok";
                WebManager wm = new WebManager() { Url = s.Url + "p" };
                // Parameters go into the query sorted by name, with a space written as %20.
                // AppendData turns the request into a POST with that body and content type.
                wm.SetParam("b", "x y");
                wm.SetParam("a", "1");
                wm.SetHeader("X-Mark", "yes");
                wm.AppendData("payload", "text/plain");
                Assert.Equal("ok", wm.FetchOrThrow());
                Assert.Equal("POST", s.LastMethod);
                Assert.Equal("payload", s.LastBody);
                Assert.Equal("?a=1&b=x%20y", s.LastQuery);
                Assert.Equal("yes", s.LastHeaders["X-Mark"]);
                Assert.Equal("text/plain", s.LastHeaders["Content-Type"]);
            }
        }

        [Fact]
        public void WebManagerErrorsReachTheCaller()
        {
            using (Server s = new Server())
            {
                WebManager wm = new WebManager() { Url = s.Url + "missing" };
                // A 404 reaches the caller as a WebException carrying the response, and Status
                // names the failure.
                WebException ex = Assert.Throws<WebException>(() => wm.FetchOrThrow());
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
                Assert.Equal("ProtocolError", wm.Status);
            }

            // Called from a thread outside the pool, Start runs on the pool.
            Exception got = null;
            // A manager with no URL fails with FatalException, and the exception reaches the
            // thread that called it.
            Thread t = new Thread(() => { try { new WebManager().FetchOrThrow(); } catch (Exception e) { got = e; } });
            t.Start();
            t.Join();
            Assert.IsType<FatalException>(got);
            Assert.Equal("A URL has not been defined for the operation.", got.Message);

            // A manager that has finished a fetch refuses a second one.
            using (Server s = new Server())
            {
                s.Files["/once"] = "x";
                WebManager used = new WebManager() { Url = s.Url + "once", TimeOut = TimeSpan.FromSeconds(5) };
                used.FetchOrThrow();
                // The second fetch runs on another thread, and got is overwritten by the refusal.
                t = new Thread(() => { try { used.FetchOrThrow(); } catch (Exception e) { got = e; } });
                t.Start();
                t.Join();
            }
            Assert.IsType<FatalException>(got);
            Assert.StartsWith("WebManager cannot be reused", got.Message);
        }

        [Fact]
        public void WebManagerCancelGivesCancelException()
        {
            using (Server s = new Server())
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                s.Files["/slow"] = "x";
                // The 2000 ms delay keeps the request open when Cancel is called, so OnError
                // receives a CancelException. done is set by either callback, and the wait is
                // bounded to 10 seconds.
                s.DelayMS = 2000;
                Exception got = null;
                WebManager wm = new WebManager() { Url = s.Url + "slow", OnError = e => { got = e; done.Set(); } };
                wm.Fetch(x => done.Set());
                wm.Cancel();
                Assert.True(done.WaitOne(10000));
                Assert.IsType<CancelException>(got);
            }
        }

        [Fact]
        public void WebManagerRetriesAFailure()
        {
            using (Server s = new Server())
            {
                s.Files["/r"] = "ok";
                // The server fails its first request and RetryCount 1 allows one more, so two
                // requests arrive and the second gives the body.
                s.Failures = 1;
                Assert.Equal("ok", new WebManager() { Url = s.Url + "r", RetryCount = 1 }.FetchOrThrow());
                Assert.Equal(2, s.Requests);
            }
        }

        [Fact]
        public void WebManagersOnOneUrlShareOneRequest()
        {
            using (Server s = new Server())
            using (CountdownEvent done = new CountdownEvent(2))
            {
                s.Files["/m"] = "shared";
                // The 500 ms delay keeps the first request open while the second manager starts,
                // yet both callbacks get the body from a single request counted by the server. got
                // is locked because the callbacks may run on different threads.
                s.DelayMS = 500;
                List<string> got = new List<string>();
                for (int i = 0; i < 2; i++)
                    new WebManager() { Url = s.Url + "m" }.Fetch(x => { lock (got) got.Add(x); done.Signal(); });
                Assert.True(done.Wait(10000));
                Assert.Equal(new[] { "shared", "shared" }, got);
                Assert.Equal(1, s.Requests);
            }
        }

        [Fact]
        public void ThreadGatherListsAThreadAfterAFetch()
        {
            using (Server s = new Server())
            {
                s.Files["/t"] = "x";
                new WebManager() { Url = s.Url + "t" }.FetchOrThrow();
                // Only checks that the list is not empty, not which threads it holds.
                Assert.NotEmpty(ThreadGather.GetAllThreads());
            }
        }
    }
}
