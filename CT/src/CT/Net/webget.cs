/*
 * Request represents one HTTP call shared by one or more bound WebManagers, and the static queue
 * caps how many calls run at once. Begin either starts the call or parks it in rq. The first Begin
 * before setup triggers a one-time initialization off the calling thread (proxy, connection limit,
 * cache probe), and that step then releases the queued batch. When a call ends, ConsumeResult
 * frees its slot, starts waiting requests, copies status and headers to every bound manager, and
 * hands the body or error to a Buffet. Buffet reads the body once and dispatches it to each
 * manager in the form its DelegateCode asks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.EnterpriseServices;
using System.IO;
using System.Net;
using System.Net.Cache;
using CT;

namespace CT.Net
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class Request
	{
		/// <summary>
		/// Key of this call in WebManager.requests; ConsumeResult removes that entry when the call
		/// ends.
		/// </summary>
		public string mykey;
		/// <summary>
		/// _Begin builds the HTTP request from the first manager, and every manager with a positive
		/// DelegateCode gets the result.
		/// </summary>
		public List<WebManager> bound=new List<WebManager>();
		public HttpWebRequest r=null;
		
		/// <summary>
		/// ConsumeResult reads status and headers from this when it is an HttpWebResponse.
		/// </summary>
		public WebResponse spond=null;
		IAsyncResult iar=null;
		int maxseconds=0;

		/// <summary>
		/// The constructor and finalizer keep the instances count, so it falls only when the
		/// garbage collector finalizes a request.
		/// </summary>
		public Request(string mk) { mykey = mk;
		Interlocked.Increment(ref instances); }
		~Request() { Interlocked.Decrement(ref instances); }


		#region Programmatic Settings
		public static int instances=0;

		static int mowc = 10;
		public static int MaxOverlappingWebCalls
		{
			get { return mowc; }
			set
			{
				// Clamped to 1..30; e.g. 0 becomes 1 and 50 becomes 30.
				if (value < 1) mowc = 1; else if (value > 30) mowc = 30; else mowc = value;
			}
		}

		static int connectionlimit = 100;
		public static int ConnectionLimit
		{
			get { return connectionlimit; }
			set
			{
				if (initialized) 
					throw new FatalException("The connection limit cannot be set once CT.Net.Request has been initialized.");
				// Values below 100 are ignored, so the limit never drops under 100; e.g. setting
				// 50 leaves it unchanged.
				if (value < 100) return;
				connectionlimit = value;
			}
		}

		public enum CacheTestResult
		{
			UnTested=0,
			Failed=1,
			PassedPrelim=2,
			Passed=3
		}

		static CacheTestResult cacheworks = CacheTestResult.UnTested;
		/// <summary>
		/// Outside code can assign only Failed or Passed; TestCaching alone sets PassedPrelim.
		/// </summary>
		public static CacheTestResult CachingWorks { get { return cacheworks; } set { if (value == CacheTestResult.Failed || value == CacheTestResult.Passed) cacheworks = value; } }
		#endregion

		#region Request Queue
				
		/// <summary>
		/// rq holds requests waiting for a slot, callsout counts calls in flight, and initialized
		/// flips when setup ends; all three are changed only under lock(rq).
		/// </summary>
		public static List<Request> rq = new List<Request>();
		public static int callsout = 0;
		public static bool initialized = false;
		/// <summary>
		/// Runs once during setup, before the first queued batch starts; by default it configures
		/// the proxy and tests caching.
		/// </summary>
		public static Action OnFirstUse = ProxyInit;
		
		private static void ProxyInit() // we do this off the thread so as to not incur a performance penalty for the non-WebManager stuff which will initialize this library
		{
			// Applied once, on first use, which is why ConnectionLimit refuses changes after
			// initialization.
			System.Net.ServicePointManager.DefaultConnectionLimit = connectionlimit;
			IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();
			if (proxy != null)
				proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
			System.Net.WebRequest.DefaultWebProxy = proxy;

			TestCaching();
		}

		private static void TestCaching()
		{
			// A result set through CachingWorks skips the probe.
			if (cacheworks != CacheTestResult.UnTested) return;
			string cacheTestUrl = "https://www.w3.org";

			byte[] nocache = null;
			try
			{
				WebClient wc = new WebClient();
				wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
				using (wc) { nocache = wc.DownloadData(cacheTestUrl); }
			}
			catch {}
			/* Cache this regardless -- later request will be a guaranteed cache hit */
			if (nocache == null || nocache.Length == 0) return;

			// Failure is assumed until a CacheOnly fetch returns identical bytes, and even then
			// only PassedPrelim is recorded.
			cacheworks = CacheTestResult.Failed;

			try
			{
				byte[] withcache = null;
				WebClient wc = new WebClient();
				wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheOnly);
				using (wc) { withcache = wc.DownloadData(cacheTestUrl); }
				if (withcache != null && withcache.SequenceEqual(nocache)) cacheworks = CacheTestResult.PassedPrelim; /* Passed prelim */
			}
			catch {} /* Failed -- no cache */

		}

		private static void DispatchInit()
		{
			// Setup makes network calls, so a caller that is not a pool thread hands it to the
			// thread pool rather than blocking.
			if (!Thread.CurrentThread.IsThreadPoolThread)
				ThreadPool.QueueUserWorkItem((ign) => __DispatchInit(ign));
			else
				__DispatchInit(null);
		}

		private static void __DispatchInit(object ign)
		{
			ThreadGather.Detect();
			OnFirstUse();
			List<Request> ra;
			// initialized and the first batch's callsout are set together, so no concurrent Begin
			// can see initialized true while that batch is still uncounted.
			lock (rq) {
				initialized = true;
				ra = __ActivateRequests();
			}
			// Started outside the lock so their network work does not block threads waiting on rq.
			foreach (Request rr in ra) rr._Begin();
		}

		private static List<Request> __ActivateRequests()
		{
			// Takes free slots in FIFO order; e.g. mowc 10, callsout 7, 5 queued: 3 are removed
			// and callsout becomes 10.
			int rest = mowc - callsout;
			if (rest <= 0) return new List<Request>();
			rest = Math.Min(rest, rq.Count);
			List<Request> ra = rq.Take(rest).ToList();
			rq.RemoveRange(0, rest);
			callsout += rest;
			return ra;
		}

		/// <summary>
		/// Before setup, only the first queued request starts DispatchInit and later ones wait in
		/// rq; afterwards the call starts if a slot is free, else it queues. The chosen action runs
		/// after the lock is released.
		/// </summary>
		public void Begin(int altmax)
		{
			maxseconds = altmax;
			Action xaction=null;

			lock (rq)
			{
				if (!initialized)
				{
					rq.Add(this);
					if (rq.Count == 1) xaction=new Action(DispatchInit);
				}
				else
				{
					if (callsout >= mowc)
					{
						rq.Add(this);
					}
					else
					{
						callsout++;
						xaction = new Action(_Begin);
					}
				}				
			}
			if (xaction != null) xaction();
		}

		public void Kill()
		{
			lock (rq)
			{
				// A request still queued is simply removed and never reaches ConsumeResult; one
				// already started is aborted.
				if (rq.Remove(this)) return;
			}
			if (r == null) return;
			try { r.Abort(); } catch { }
		}
		#endregion

		private void _Begin()
		{
			r = null;

			try
			{
				WebManager wm = bound.First();
				// With no request, a response from generate is served synchronously; without one
				// the call is reported as a missing cache entry.
				r = wm.generate(maxseconds, out spond); // If this returns null, we need to know if we're in cache fail mode
				if (r == null)
				{
					if (spond != null) OnSyncResponse(spond);
					else ConsumeResult(new WebException("Cache entry too old", WebExceptionStatus.CacheEntryNotFound));
					return;
				}
				// With post data, PushData writes the body first and then asks for the response.
				if (wm.HasPostData)
				{
					iar = r.BeginGetRequestStream(PushData, r);
				}
				else
				 iar = r.BeginGetResponse(OnResponse, r);
			}
			catch (Exception ex)
			{
				ConsumeResult(ex);
			}
		}

		private void PushData(IAsyncResult scope)
		{
			ThreadGather.Detect();
			try
			{
				using (Stream postdata = r.EndGetRequestStream(scope)) 
				{

					WebManager wm = bound.FirstOrDefault();
					if (wm != null)
					{
						wm.PushData(postdata);
					}
				}
				iar = r.BeginGetResponse(OnResponse, r);
			}
			catch (Exception ex) { ConsumeResult(ex); }
		}

		private void OnSyncResponse(WebResponse ispond)
		{
		
			try
			{
				// Response and stream are disposed once ConsumeResult returns, so Buffet must read
				// the body before then.
				using (spond = ispond)
				using(Stream data = spond.GetResponseStream())
				{				
					ConsumeResult(data);
				}
			}
			catch (Exception ex) { ConsumeResult(ex); }
		}

		private void OnResponse(IAsyncResult scope)
		{
			ThreadGather.Detect();
			try
			{
				OnSyncResponse(r.EndGetResponse(scope));
			}
			catch (Exception ex) { ConsumeResult(ex); }
		}

		/// <summary>
		/// Reads the body at most once and caches it as bytes, string or XML, so several managers
		/// can share one read; a stored failure is also reported to every later manager.
		/// </summary>
		public class Buffet
		{
			Stream str;
			Exception singleex = null;

			bool streamread = false;
			byte[] asbytes = null;
			string asstring = null;
			System.Xml.Linq.XElement asxml = null;

			public Buffet(Stream istr,Exception sx)
			{
				str = istr;
				singleex = sx;
			}

			private void DoError(WebManager bi, bool direct)
			{
				// Only the direct (last) consumer may be called on this thread, and only if it
				// allows that; otherwise the error is queued to the pool.
				if (direct && !bi.AvoidCurrentThread) 
					bi.DispatchError(singleex,true);
				else
					ThreadPool.QueueUserWorkItem(bi.DispatchOb, singleex);
			}

			private bool UseStream(WebManager bi, bool direct)
			{
				// The stream can't be rewound, so a second read is refused with a fatal error.
				if (streamread) { singleex = new FatalException("Reply stream has already been processed in joint reply handler"); DoError(bi, direct); return false; }
				streamread = true;
				return true;
			}

			private bool UseArray(WebManager bi, bool direct)
			{
				if (asbytes != null) return true;
				if (!UseStream(bi,direct)) return false;

				try
				{
					using (var ms = new MemoryStream())
					{
						str.MyCopyTo(ms);
						asbytes = ms.ToArray();
					}
					return true;
				}
				catch (Exception ex) { singleex = ex; DoError(bi,direct); return false; }
			}

			private bool UseString(WebManager bi, bool direct)
			{
				if (asstring != null) return true;
				if (!UseArray(bi, direct)) return false;
				
				try
				{
					asstring = Encoding.UTF8.GetString(asbytes);
					// A byte-order mark left by decoding is dropped; e.g. bytes EF BB BF 3C decode
					// to U+FEFF then '<', giving "<".
					if (asstring.Length > 0) if (asstring[0] == '\xFEFF') asstring = asstring.Substring(1);
					return true;
				}
				catch(Exception ex) { singleex = new FatalException(ex); DoError(bi,direct); return false; }
			}

			private bool UseXml(WebManager bi, bool direct)
			{
				if (asxml != null) return true;
				try
				{
					// Without a string, the XML loads from the bytes with encoding detection;
					// otherwise the decoded string is parsed.
					if (asstring == null)
					{
						if (!UseArray(bi, direct)) return false;
						using (var ms = new MemoryStream(asbytes))
						using (var sr = new StreamReader(ms, Encoding.UTF8, true))
						asxml = System.Xml.Linq.XElement.Load(sr, System.Xml.Linq.LoadOptions.PreserveWhitespace);
						return true;
					}
					else
					{
						asxml = System.Xml.Linq.XElement.Parse(asstring, System.Xml.Linq.LoadOptions.PreserveWhitespace);
						return true;
					}
				}
				catch (Exception ex) { singleex = new FatalException(ex); DoError(bi,direct); return false; }
			}

			internal void Eat(WebManager bi, bool directdata)
			{                  // directdata was set if this stream will be thrown away
				if (singleex != null)  
				{ DoError(bi,directdata); return; }

				switch (bi.DelegateCode)
				{
					case 1:					// Stream
						if (!UseStream(bi,directdata)) return;
						// Stream delivery is refused, but the stream is still marked as read.
						singleex = new Exception("Requesting a direct stream result is no longer supported in WebManager");
                        DoError(bi, directdata);
						break;
					case 2:					// Byte[]
						if (!UseArray(bi, directdata)) return;
						// Only the last manager gets the shared array; earlier ones get a private
						// copy, so none can change another's data.
						if (directdata)
						{
							if (bi.AvoidCurrentThread) ThreadPool.QueueUserWorkItem(bi.DispatchOb, asbytes);
							else bi.Dispatch<byte[]>(asbytes);
						}
						else
						{
							byte[] copy=new byte[asbytes.Length];
							Array.Copy(asbytes, copy, asbytes.Length);
							ThreadPool.QueueUserWorkItem(bi.DispatchOb, copy);
						}
						break;
					case 3:				// String
						if (!UseString(bi,directdata)) return;
						// Strings are immutable, so every manager can share the same instance.
						if (directdata && !bi.AvoidCurrentThread) 
							bi.Dispatch<string>(asstring);
						else 
							ThreadPool.QueueUserWorkItem(bi.DispatchOb, asstring);
						break;
					case 4:			// Xml
						if (!UseXml(bi,directdata)) return;
						if (directdata)
						{
							if (bi.AvoidCurrentThread) ThreadPool.QueueUserWorkItem(bi.DispatchOb, asxml);
							else bi.Dispatch<System.Xml.Linq.XElement>(asxml);
						}
						else
						{
							// The copy constructor deep-copies the tree, so earlier managers
							// cannot alter the tree the last one receives.
							System.Xml.Linq.XElement copy = new System.Xml.Linq.XElement(asxml);
							ThreadPool.QueueUserWorkItem(bi.DispatchOb, copy);
						}
						break;
				}
			}
		}

		private void ConsumeResult(Object o)
		{
			//               1. Unregister ourself
			lock (WebManager.requests) { WebManager.requests.Remove(mykey); }

			List<Request> activate = null;
			lock (rq)       // 2. If there's anybody in the queue, activate as many requests as we need to hit our MOWC, free ourself to get more, then prepare to activate the queue outside of the lock
			{							// (yes, it would be cheaper to lock just a few places around the queue, but this makes the logic a lot clearer to the reader and makes it easier to modify) 
				callsout--;

				activate = __ActivateRequests();
			}
			foreach (Request rs in activate) rs._Begin();

			// (Graceful) System.Net.HttpWebResponse
			System.Net.HttpWebResponse hwr = spond as System.Net.HttpWebResponse;
			if (hwr != null)
			  foreach (WebManager wm in bound)
			  {
				wm.ResponseHeaders = hwr.Headers;
				wm.Status = ((int)hwr.StatusCode).ToString() + ": " + hwr.StatusCode.ToString() + "\r\n" + hwr.StatusDescription;
			  }
			
			Exception ex = o as Exception;
			Stream str = o as Stream;
			// Anything other than a Stream or Exception stops here, after the slot and headers are
			// handled.
			if (str==null && ex==null) return;
			// Sorting runs bytes before string before XML, so each later form reuses the buffered
			// bytes or string, and the direct consumer is the one with the highest code.
			List<WebManager> userq = bound.Where(t => t.DelegateCode > 0).OrderBy(t => t.DelegateCode).ToList();
			if (!userq.Any()) return;

			Buffet thebuffet = new Buffet(str, ex);
			foreach (WebManager item in userq.Take(userq.Count - 1))
			{
				thebuffet.Eat(item, false);
			}
			// Only the last consumer gets direct=true, since the buffered data is not used after
			// it.
			thebuffet.Eat(userq.Last(), true);

		}
	}


	// This Handle class is for interface with C Sharp. Only put stuff to make client usage easier in here, unless you want to expose internal stuff publicly
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public abstract class ReplyHandler
	{
		/// <summary>
		/// Subclasses define how a pending reply is cancelled.
		/// </summary>
		public abstract void Cancel();
	}

}
