/*
 * Serves CSV tables downloaded over HTTP or HTTPS and answers lookups on them as XML, filtering
 * data rows by their first cell and columns by their header. Tables are kept in a static cache
 * keyed by URL. Each member that reads or changes the cache or the handle list does so under the
 * one lock. Get loads a table with retries on first use and reloads it once it has aged past
 * MaxAge, keeping the old copy if that reload fails. Each Log call writes an event log entry and
 * then sets every wait handle registered through AddHandle.
 */
[assembly: System.EnterpriseServices.ApplicationName("CTTableLookupService")]
[assembly: System.EnterpriseServices.ApplicationActivation(System.EnterpriseServices.ActivationOption.Server)]

namespace dorvotor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.EnterpriseServices;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.Win32.SafeHandles;
    using CT;
    using CT.Net;
    using table;

    /// <summary>
    /// The table service: CSV tables fetched from URLs, cached, and looked up by row and column
    /// header. COM+ may create a new object for each call, so all state is static and guarded by
    /// one lock.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class TableLookupService : ServicedComponent, ITableLookupInterface, INotifier
    {
        /// <summary>
        /// A cached table: Rows holds the parsed CSV with the header row first, LastChecked is when
        /// Fetch last succeeded, and LastModified is the server's Last-Modified header, or empty
        /// when the response has none.
        /// </summary>
        class Table
        {
            public List<List<string>> Rows;
            public DateTime LastChecked;
            public string LastModified;
        }

        /// <summary>
        /// Guards tables and handles. Signal, reached from Log while the lock is already held,
        /// takes it again, which the C# lock allows on the same thread.
        /// </summary>
        static readonly object locker = new object();
        static Dictionary<string, Table> tables = new Dictionary<string, Table>();
        /// <summary>
        /// Events set by Signal after each log entry; entries are only ever added, never removed.
        /// </summary>
        static List<EventWaitHandle> handles = new List<EventWaitHandle>();

        /// <summary>
        /// With 3 attempts and 2000 ms between them, a first load that keeps failing sleeps twice,
        /// 4000 ms in all, before the third error is thrown.
        /// </summary>
        const int Attempts = 3;
        const int RetryDelayMS = 2000;
        // A cached table is fetched again once it is older than WebManager's default MaxAge.
        static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(new WebManager().MaxAge);

        /// <summary>
        /// COM+ calls this when an object is activated for a client; the log entry also signals
        /// every registered handle.
        /// </summary>
        protected override void Activate()
        {
            Log("Service activated.", EventLogEntryType.Information, LogCodes.ServiceActivated);
        }

        protected override void Deactivate()
        {
            Log("Service deactivated.", EventLogEntryType.Information, LogCodes.ServiceDeactivated);
        }

        /// <summary>
        /// The matchers are built before the lock is taken, so an unknown compare fails before any
        /// fetch. On any error the result is the bare table element with its url and an error
        /// child. For example, Lookup(url, "660", "70", "=", "&gt;=") gives the rows whose first
        /// cell is numerically 660 and, in each, the columns whose header is 70 or more.
        /// </summary>
        public string Lookup(string url, string rowval, string colval, string rowcompare, string colcompare)
        {
            XElement x = new XElement("table", new XAttribute("url", url ?? string.Empty));
            try
            {
                Func<string, bool> rowok = Matcher(rowcompare, rowval);
                Func<string, bool> colok = Matcher(colcompare, colval);
                lock (locker) x = TableXml(url, Get(url), rowok, colok);
            }
            catch (Exception ex)
            {
                x.Add(new XElement("error", ex.Message));
            }
            return x.ToString();
        }

        /// <summary>
        /// Goes through Get, so asking may itself load or reload the table; the time is in the RFC
        /// 1123 form produced by Text.
        /// </summary>
        public string LastChecked(string url)
        {
            try
            {
                lock (locker) return Text(Get(url).LastChecked);
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        public string LastModified(string url)
        {
            try
            {
                lock (locker) return Get(url).LastModified;
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Clears the cache and reloads every URL it held, once each with no retry. A URL whose
        /// reload fails is left out of the cache, so its next use goes through Get's first-time
        /// load with retries. The report has one line per URL.
        /// </summary>
        public string FlushAll()
        {
            StringBuilder sb = new StringBuilder();
            lock (locker)
            {
                List<string> urls = tables.Keys.ToList();
                tables.Clear();
                foreach (string url in urls)
                {
                    try
                    {
                        Reload(url);
                        sb.AppendLine(url + ": reloaded");
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine(url + ": ERROR: " + ex.Message);
                    }
                }
            }
            return sb.ToString();
        }

        public string Version
        {
            get { return typeof(TableLookupService).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// The column count is the length of the header row; the thread count is taken after the
        /// lock is released.
        /// </summary>
        public string Summary
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                lock (locker)
                {
                    sb.AppendLine("Tables cached: " + tables.Count);
                    foreach (KeyValuePair<string, Table> kvp in tables)
                        sb.AppendLine(kvp.Key + " " + kvp.Value.Rows.Count + " x " + Headers(kvp.Value).Count
                            + ", last checked " + Text(kvp.Value.LastChecked) + ", last modified " + kvp.Value.LastModified);
                }
                sb.AppendLine("Threads: " + ThreadGather.GetAllThreads().Count);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Logging msg also signals every handle. Each cached table is added in full, with no row
        /// or column filter and without being refreshed.
        /// </summary>
        public string TestLog(string msg)
        {
            XElement x = new XElement("testlog", new XAttribute("message", msg ?? string.Empty),
                new XAttribute("version", Version), new XAttribute("time", Text(DateTime.Now)));
            lock (locker)
            {
                Log(msg, EventLogEntryType.Information);
                foreach (KeyValuePair<string, Table> kvp in tables)
                    x.Add(TableXml(kvp.Key, kvp.Value, h => true, h => true));
            }
            return x.ToString();
        }

        /// <summary>
        /// The keys are copied under the lock and fetched outside it, so slow servers do not block
        /// other calls. Each fetch bypasses the cache, and the results go to this process's
        /// standard output, not back to the caller.
        /// </summary>
        public void TestAll(string authorization)
        {
            List<string> urls;
            lock (locker) urls = tables.Keys.ToList();
            foreach (string url in urls)
                Console.Out.WriteLine(Access(url, authorization));
        }

        /// <summary>
        /// Fetches once, without an Authorization header and without touching the cache.
        /// </summary>
        public string TestAccess(string url)
        {
            return Access(url, null).ToString();
        }

        public string ULI(string LEI, string LoanNumber)
        {
            return uli.ULIServices.ULI(LEI, LoanNumber);
        }

        /// <summary>
        /// Takes either an EventWaitHandle or a raw handle boxed as IntPtr. A raw handle is wrapped
        /// in a ManualResetEvent without taking ownership, so disposing the wrapper does not close
        /// the caller's handle. Any other object type makes the unboxing cast throw.
        /// </summary>
        public void AddHandle(object handle)
        {
            EventWaitHandle h = handle as EventWaitHandle;
            if (h == null)
            {
                h = new ManualResetEvent(false);
                h.SafeWaitHandle = new SafeWaitHandle((IntPtr)handle, false);
            }
            lock (locker) handles.Add(h);
        }

        /// <summary>
        /// Set leaves a manual-reset event signaled until its owner resets it.
        /// </summary>
        public void Signal()
        {
            lock (locker)
                foreach (EventWaitHandle h in handles)
                    h.Set();
        }

        /// <summary>
        /// Gives the table at url from the cache, loading it on first use and again once it is
        /// older than MaxAge. The caller holds the lock.
        /// </summary>
        Table Get(string url)
        {
            // Checked before the cache, so a non-HTTP URL is never cached or retried.
            if (!url.IsHttpUri())
            {
                string msg = "Not an http or https URL: " + url;
                Log(msg, EventLogEntryType.Error, LogCodes.FirstTimeLoadFailureNoRetry);
                throw new FatalException(msg);
            }
            Table t;
            if (tables.TryGetValue(url, out t))
            {
                // Within MaxAge the cached copy is given back without a request.
                if (DateTime.Now - t.LastChecked < MaxAge) return t;
                // A failed reload keeps the cached table, and the next use tries again.
                try { return Reload(url); }
                catch { return t; }
            }
            // First-time load. For example, a timeout on attempt 1 logs a retry warning, waits
            // 2000 ms and tries again; a third failure is logged and rethrown, and an
            // IFatalException is rethrown at once. Success on attempt 2 or 3 is logged as a
            // warning.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    t = tables[url] = Fetch(url);
                    if (attempt == 1)
                        Log("Loaded " + url, EventLogEntryType.Information, LogCodes.SuccessfulFirstTimeLoad);
                    else
                        Log("Loaded " + url + " on attempt " + attempt, EventLogEntryType.Warning, LogCodes.WarnFirstTimeLoad);
                    return t;
                }
                catch (Exception ex)
                {
                    string msg = "Load of " + url + " failed: " + ex.Message;
                    if (ex is IFatalException)
                    {
                        Log(msg, EventLogEntryType.Error, LogCodes.FirstTimeLoadFailureNoRetry);
                        throw;
                    }
                    if (attempt >= Attempts)
                    {
                        Log(msg, EventLogEntryType.Error, LogCodes.FirstTimeLoadTooManyRetries);
                        throw;
                    }
                    Log(msg, EventLogEntryType.Warning, LogCodes.FirstTimeLoadFailureRetrying);
                }
                // The sleep happens while the caller holds the lock, so every other call that
                // needs the lock waits too.
                Thread.Sleep(RetryDelayMS);
            }
        }

        /// <summary>
        /// One try only. A success replaces the cached table. A failure leaves the old entry in
        /// place, is logged with a code telling whether retrying could help, and is rethrown for
        /// Get or FlushAll to handle.
        /// </summary>
        Table Reload(string url)
        {
            try
            {
                Table t = tables[url] = Fetch(url);
                Log("Reloaded " + url, EventLogEntryType.Information, LogCodes.SuccessfulReload);
                return t;
            }
            catch (Exception ex)
            {
                Log("Reload of " + url + " failed: " + ex.Message, EventLogEntryType.Warning,
                    ex is IFatalException ? LogCodes.RefreshFailNoRetry : LogCodes.RefreshFailCouldRetry);
                throw;
            }
        }

        /// <summary>
        /// Uses a fresh WebManager for each fetch; LastChecked is set only when the download
        /// succeeds.
        /// </summary>
        static Table Fetch(string url)
        {
            WebManager wm = new WebManager() { Url = url };
            byte[] data = wm.FetchBytesOrThrow();
            return new Table()
            {
                Rows = Parse(data),
                LastChecked = DateTime.Now,
                LastModified = wm.ResponseHeaders[HttpResponseHeader.LastModified] ?? string.Empty
            };
        }

        /// <summary>
        /// Splits the CSV cells into rows at the null markers; a table with more bars than commas
        /// is read again with '|' as the separator.
        /// </summary>
        static List<List<string>> Parse(byte[] data)
        {
            // The first pass counts bars and commas as it parses. When bars outnumber commas, the
            // bytes are parsed again with '|' as the separator, so "rate|70\n660|1,5" gives the
            // rows [rate, 70] and [660, 1,5].
            CSV.Parser.Syntax syn = new CSV.Parser.Syntax();
            List<string> cells = CSV.Parser.Parse(new MemoryStream(data), syn);
            if (syn.barsseen > syn.commasseen)
                cells = CSV.Parser.Parse(new MemoryStream(data), new CSV.Parser.Syntax() { separator = '|' });

            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            // The extra null closes a last row that has no line end. Rows with no cells are
            // dropped, so every kept row has a first cell, which TableXml relies on for row[0].
            foreach (string cell in cells.Concat(new string[] { null }))
            {
                if (cell != null)
                {
                    row.Add(cell);
                    continue;
                }
                if (row.Count > 0) rows.Add(row);
                row = new List<string>();
            }
            return rows;
        }

        static List<string> Headers(Table t)
        {
            // An empty table gives an empty header list rather than null.
            return t.Rows.FirstOrDefault() ?? new List<string>();
        }

        /// <summary>
        /// The header row is skipped as data, and each row is named by its first cell. Columns run
        /// from 1 to one less than the shorter of the header and the row. So with headers [rate,
        /// 70, 80] and row [660, 1.5] only column 70 can appear, and cells past the header count
        /// are ignored.
        /// </summary>
        static XElement TableXml(string url, Table t, Func<string, bool> rowok, Func<string, bool> colok)
        {
            List<string> headers = Headers(t);
            XElement x = new XElement("table", new XAttribute("url", url),
                new XAttribute("lastchecked", Text(t.LastChecked)), new XAttribute("lastmodified", t.LastModified));
            foreach (List<string> row in t.Rows.Skip(1).Where(r => rowok(r[0])))
                x.Add(new XElement("row", new XAttribute("name", row[0]),
                    Enumerable.Range(1, Math.Min(headers.Count, row.Count) - 1).Where(c => colok(headers[c]))
                        .Select(c => new XElement("col", new XAttribute("name", headers[c]), row[c]))));
            return x;
        }

        /// <summary>
        /// Gives the test "header compare value": numeric when both sides are numbers, else
        /// case-insensitive text.
        /// </summary>
        static Func<string, bool> Matcher(string compare, string value)
        {
            // When both sides parse as numbers under the invariant culture they compare as
            // numbers, so "10" is greater than "9" and "070" equals "70". Otherwise the comparison
            // is ordinal and ignores case, so "Rate" equals "rate". The sign compares the header
            // against the value.
            Func<string, int> order = h =>
            {
                double a, b;
                if (double.TryParse(h, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                    return a.CompareTo(b);
                return string.Compare(h, value, StringComparison.OrdinalIgnoreCase);
            };
            // A null or empty compare means "="; any other unknown compare throws FatalException,
            // which Lookup reports as an error element.
            switch (string.IsNullOrEmpty(compare) ? "=" : compare)
            {
                case "=": return h => order(h) == 0;
                case "<": return h => order(h) < 0;
                case "<=": return h => order(h) <= 0;
                case ">": return h => order(h) > 0;
                case ">=": return h => order(h) >= 0;
            }
            throw new FatalException("Unknown compare '" + compare + "'.");
        }

        /// <summary>
        /// The elapsed time is read after the whole body has arrived. Status keeps only the text
        /// before the first carriage return, and any failure becomes an error attribute instead of
        /// an exception.
        /// </summary>
        static XElement Access(string url, string authorization)
        {
            XElement x = new XElement("access", new XAttribute("url", url ?? string.Empty));
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                WebManager wm = new WebManager() { Url = url };
                if (!string.IsNullOrEmpty(authorization))
                    wm.SetHeader("Authorization", authorization);
                byte[] data = wm.FetchBytesOrThrow();
                x.Add(new XAttribute("status", wm.Status.Split('\r')[0]), new XAttribute("milliseconds", sw.ElapsedMilliseconds),
                    new XAttribute("bytes", data.Length),
                    new XAttribute("lastmodified", wm.ResponseHeaders[HttpResponseHeader.LastModified] ?? string.Empty));
            }
            catch (Exception ex)
            {
                x.Add(new XAttribute("error", ex.Message));
            }
            return x;
        }

        /// <summary>
        /// Converts local time to UTC and writes it in the RFC 1123 "R" pattern.
        /// </summary>
        static string Text(DateTime t)
        {
            return t.ToUniversalTime().ToString("R");
        }

        /// <summary>
        /// Writes to the TableLookup log through the source dorvotor, then signals every handle. A
        /// failure never fails the call.
        /// </summary>
        void Log(string msg, EventLogEntryType type, LogCodes code = 0)
        {
            try
            {
                // Writes to the TableLookup log on the local machine under the source dorvotor,
                // with the code as the event ID. Any failure here, such as a missing source or
                // lacking rights, is swallowed.
                using (EventLog log = new EventLog("TableLookup", ".", "dorvotor"))
                    log.WriteEntry(msg, type, (int)code);
            }
            catch { }
            // Runs even when the entry could not be written.
            try { Signal(); }
            catch { }
        }
    }
}
