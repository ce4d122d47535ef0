/*
 * Exercises TableLookupService in-process against a local Server, checking lookup results,
 * retries, caching, the diagnostic calls, and the event log entries each call writes. Cells and
 * Logged turn the service's XML and the TableLookup log into plain lists, so expectations can be
 * compared in order. Every test starts its own Server on a fresh port, so filtering the log by URL
 * keeps one test's entries apart from another's.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using dorvotor;
using table;
using Xunit;

namespace CT.Tests
{
    public class TableLookupServiceTests
    {
        /// <summary>
        /// Three lines of four comma-separated fields: a header row naming columns 70, 80 and 90,
        /// then rows keyed 660 and 700.
        /// </summary>
        const string Rates = "rate,70,80,90\n660,1.5,2.0,2.5\n700,1.0,1.25,1.75\n";
        readonly ITableLookupInterface svc = new TableLookupService();

        static TableLookupServiceTests()
        {
            // Runs once per process, so the event log for this run starts in a new folder and
            // entries from earlier runs never match.
            string folder = Path.Combine(Path.GetTempPath(), "ct-tests-eventlog-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        }

        /// <summary>
        /// The event ids of the TableLookup log's entries that name url.
        /// </summary>
        static List<long> Logged(string url)
        {
            using (EventLog log = new EventLog("TableLookup"))
                return log.Entries.Cast<EventLogEntry>().Where(e => e.Message.Contains(url)).Select(e => e.InstanceId).ToList();
        }

        static IEnumerable<string> Cells(string xml)
        {
            // Flattens each row and col pair into "row/col=value" in document order; for example,
            // the 700 row's 80 column becomes "700/80=1.25".
            return XElement.Parse(xml).Elements("row").SelectMany(r => r.Elements("col")
                .Select(c => r.Attribute("name").Value + "/" + c.Attribute("name").Value + "=" + c.Value));
        }

        [Fact]
        public void LookupGivesTheCellsWhoseHeadersMatch()
        {
            using (Server s = new Server())
            {
                s.Files["/rates.csv"] = Rates;
                s.Files["/bars.csv"] = "name|Low|High\r\nAlpha|1|2\r\n\r\nbeta|3,5|4";
                string url = s.Url + "rates.csv";
                Assert.Equal(new[] { "700/80=1.25" }, Cells(svc.Lookup(url, "700", "80", "=", "=")));
                // Keys match by number, so 700.0 and 8e1 find the same cell, and an empty compare
                // acts like "=".
                Assert.Equal(new[] { "700/80=1.25" }, Cells(svc.Lookup(url, "700.0", "8e1", "", "")));
                // Rows at or below 700 are 660 and 700, and columns above 80 leave only 90, which
                // gives two cells.
                Assert.Equal(new[] { "660/90=2.5", "700/90=1.75" }, Cells(svc.Lookup(url, "700", "80", "<=", ">")));
                Assert.Equal(new[] { "660/80=2.0", "660/90=2.5" }, Cells(svc.Lookup(url, "700", "80", "<", ">=")));
                Assert.Empty(Cells(svc.Lookup(url, "999", "80", "=", "=")));
                Assert.Equal("Unknown compare '~'.", XElement.Parse(svc.Lookup(url, "700", "80", "~", "=")).Element("error").Value);
                // The table uses pipes, CRLF lines and a blank line and still parses. BETA finds
                // beta whatever the case, both Low and High count as above a, and the comma in 3,5
                // stays part of the value.
                Assert.Equal(new[] { "beta/Low=3,5", "beta/High=4" }, Cells(svc.Lookup(s.Url + "bars.csv", "BETA", "a", "=", ">")));
                // Seven lookups write only one load entry, so the later lookups use the cached
                // table.
                Assert.Equal(new long[] { (long)LogCodes.SuccessfulFirstTimeLoad }, Logged(url));
            }
        }

        [Fact]
        public void TablesThatCannotBeLoadedGiveErrors()
        {
            using (Server s = new Server())
            {
                XElement x = XElement.Parse(svc.Lookup("ftp://127.0.0.1/rates.csv", "700", "80", "=", "="));
                Assert.Equal("Not an http or https URL: ftp://127.0.0.1/rates.csv", x.Element("error").Value);
                // A non-http scheme fails at once, with no retry.
                Assert.Equal(new long[] { (long)LogCodes.FirstTimeLoadFailureNoRetry }, Logged("ftp://127.0.0.1/rates.csv"));

                string url = s.Url + "missing.csv";
                x = XElement.Parse(svc.Lookup(url, "700", "80", "=", "="));
                Assert.Equal(url, x.Attribute("url").Value);
                Assert.Contains("404", x.Element("error").Value);
                // The 404 is fetched three times, which matches the two retrying entries and the
                // final too-many-retries entry.
                Assert.Equal(3, s.Requests);
                Assert.Equal(new long[] { (long)LogCodes.FirstTimeLoadFailureRetrying, (long)LogCodes.FirstTimeLoadFailureRetrying,
                    (long)LogCodes.FirstTimeLoadTooManyRetries }, Logged(url));
                Assert.StartsWith("ERROR: ", svc.LastModified("not a url"));
            }
        }

        [Fact]
        public void ALoadAfterAFailedAttemptIsAWarning()
        {
            using (Server s = new Server())
            {
                s.Files["/rates.csv"] = Rates;
                // The first request gets 500 and the retry succeeds, so the load is logged as a
                // warning after one retrying entry.
                s.Failures = 1;
                string url = s.Url + "rates.csv";
                Assert.Equal(Server.Modified, svc.LastModified(url));
                Assert.True(DateTime.Now - DateTime.Parse(svc.LastChecked(url)) < TimeSpan.FromMinutes(1));
                Assert.Equal(new long[] { (long)LogCodes.FirstTimeLoadFailureRetrying, (long)LogCodes.WarnFirstTimeLoad }, Logged(url));
            }
        }

        [Fact]
        public void FlushAllReloadsEveryTable()
        {
            using (Server s = new Server())
            {
                s.Files["/rates.csv"] = Rates;
                string url = s.Url + "rates.csv";
                Assert.Equal(new[] { "700/80=1.25" }, Cells(svc.Lookup(url, "700", "80", "=", "=")));
                s.Files["/rates.csv"] = Rates.Replace("1.25", "9.99");
                // The changed file is not seen until FlushAll, because the cached table is still
                // in use.
                Assert.Equal(new[] { "700/80=1.25" }, Cells(svc.Lookup(url, "700", "80", "=", "=")));
                Assert.Contains(url + ": reloaded", svc.FlushAll());
                Assert.Equal(new[] { "700/80=9.99" }, Cells(svc.Lookup(url, "700", "80", "=", "=")));
                Assert.Equal(new long[] { (long)LogCodes.SuccessfulFirstTimeLoad, (long)LogCodes.SuccessfulReload }, Logged(url));
                // 3 x 4 counts three lines, the header included, by four fields.
                Assert.Contains(url + " 3 x 4", svc.Summary);
            }
        }

        [Fact]
        public void TestLogDumpsEveryTable()
        {
            using (Server s = new Server())
            {
                s.Files["/rates.csv"] = Rates;
                string url = s.Url + "rates.csv";
                svc.Lookup(url, "0", "0", "=", "=");
                string msg = "dump of " + url;
                XElement x = XElement.Parse(svc.TestLog(msg));
                Assert.Equal(msg, x.Attribute("message").Value);
                Assert.Equal(svc.Version, x.Attribute("version").Value);
                XElement t = x.Elements("table").Single(e => e.Attribute("url").Value == url);
                // There are six cells: two data rows times three value columns.
                Assert.Equal(6, t.Descendants("col").Count());
                // The 0 is the entry that TestLog writes, and it matches because its message
                // contains the URL.
                Assert.Equal(new long[] { (long)LogCodes.SuccessfulFirstTimeLoad, 0 }, Logged(url));
            }
        }

        [Fact]
        public void TestAccessFetchesOutsideTheCache()
        {
            using (Server s = new Server())
            {
                s.Files["/rates.csv"] = Rates;
                string url = s.Url + "rates.csv";
                XElement x = XElement.Parse(svc.TestAccess(url));
                Assert.Equal("200: OK", x.Attribute("status").Value);
                // Rates is plain ASCII, so its character count equals its byte count.
                Assert.Equal(Rates.Length.ToString(), x.Attribute("bytes").Value);
                Assert.Equal(Server.Modified, x.Attribute("lastmodified").Value);
                Assert.NotNull(XElement.Parse(svc.TestAccess(s.Url + "missing")).Attribute("error"));
                // TestAccess logs nothing, unlike a load.
                Assert.Empty(Logged(url));

                svc.Lookup(url, "0", "0", "=", "=");
                StringWriter output = new StringWriter();
                TextWriter old = Console.Out;
                // TestAll writes to the console, so Console.Out is swapped for a buffer, and the
                // finally block restores it even if the call throws.
                Console.SetOut(output);
                try { svc.TestAll("Basic abc"); }
                finally { Console.SetOut(old); }
                Assert.Contains("<access url=\"" + url + "\" status=\"200: OK\"", output.ToString());
                // TestAll passes its argument on as the Authorization header of the requests it
                // makes.
                Assert.Equal("Basic abc", s.LastHeaders["Authorization"]);
            }
        }

        [Fact]
        public void LoadsSignalEveryHandle()
        {
            using (Server s = new Server())
            using (ManualResetEvent direct = new ManualResetEvent(false))
            using (ManualResetEvent byPointer = new ManualResetEvent(false))
            {
                s.Files["/rates.csv"] = Rates;
                // The handles are added to a second instance, yet a lookup through svc signals
                // both of them, whether added as a wait handle or as a raw pointer.
                INotifier notifier = new TableLookupService();
                notifier.AddHandle(direct);
                notifier.AddHandle(byPointer.SafeWaitHandle.DangerousGetHandle());
                svc.Lookup(s.Url + "rates.csv", "0", "0", "=", "=");
                // WaitOne(0) only checks whether the event is set, without blocking.
                Assert.True(direct.WaitOne(0));
                Assert.True(byPointer.WaitOne(0));
            }
        }

        [Fact]
        public void TableClientAnswersEachLine()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ct-tests-client-" + Guid.NewGuid());
            using (Server s = new Server())
            {
                s.Files["/rates.csv"] = Rates;
                string output;
                // The two spaces in the TestLog line are kept in the message, and an unknown
                // member name gets an error line instead of ending the run.
                Programs.Run("TableClient.exe", folder, "Lookup " + s.Url + "rates.csv 700 80 = =\nTestLog two  spaces\nNone\n", out output);
                Assert.Contains("<col name=\"80\">1.25</col>", output);
                Assert.Contains("<testlog message=\"two  spaces\"", output);
                Assert.Contains("No member named 'None'.", output);
                Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "eventlog", "TableLookup"), "*.log").Length);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UliComesFromULIServices()
        {
            // Pins the exact result for these fixed arguments.
            Assert.Equal("10Bx939c5543TqA1144M999143X38", svc.ULI("10Bx939c5543TqA1144M", "999143X"));
        }
    }
}
