using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Cache;
using System.Net;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Linq;

//#incl ThreadGather.cs
//#incl Exceptions.cs
//#incl replyhandler.cs
//#incl SafeEvent.cs
//#incl Extensions.cs

namespace CT.Net
{
  public class WebManager : ReplyHandler, IDisposable
  {
    /// <summary>
    /// Shared across all instances and keyed by "signatureinfo@fullurl", so managers with an
    /// identical request signature share one in-flight Request. Always lock on this dictionary
    /// before reading or changing it.
    /// </summary>
    internal static Dictionary<string, Request> requests = new Dictionary<string, Request>();

    private uint retries = 0; // 0 means no automatic retries
    private uint maxage = 120;
    private bool started = false;
    private string fullurl = null;
    private string signatureinfo = null;
    /// <summary>
    /// When set, PushData encrypts the post body through this algorithm, and Start gives the
    /// request a unique signature so it is never merged with another.
    /// </summary>
    private SymmetricAlgorithm pv = null;
    public SymmetricAlgorithm PrivateAlg
    {
      get { return pv; }
      set
      {
        // Every configuration setter in this class applies the same rule: settings are accepted
        // only before Start and before disposal.
        if (!Configurable)
          throw new FatalException("WebManager cannot be reused after it  has been "
            + (started ? "started" : "disposed") + ". Create a new WebManager to execute a new web request.");
        pv = value;
      }
    }
    private RequestCacheLevel cachelevel = RequestCacheLevel.BypassCache;
    /// <summary>
    /// Never null. The OnError setter turns a null value back into Ignore, so DispatchError can
    /// call it without checking.
    /// </summary>
    private Action<Exception> onerror = new Action<Exception>(Ignore);
    public bool QuietError { get; set; }

    // Errors by default should be ignored during an async fetch.  Replacing this with a nonnull errorsubscriber will notify the user
    private static void Ignore(Exception ex) { }
    Timer inretry = null;

    static public WebManager.VerboseErrorHandler OnEveryError = null;
    static public Action<string> OnStart = null;
    static public Action<string> OnEnd = null;

    public delegate bool ARIProvider(string description, Exception lasterr);

    /// <summary>
    /// The default NoAsk always declines, so once RetryCount is used up a recoverable error is
    /// reported instead of being retried.
    /// </summary>
    public ARIProvider AskUserToRetry = NoAsk;

    /// <summary>
    /// Set under a lock on this manager by the first of a reply, an error or Cancel to deliver.
    /// After that, Cancel does nothing, a later reply or request error is dropped, and
    /// BindRequest will not re-bind.
    /// </summary>
    bool finishing = false;

    Action<Action> inmainthread = null;

    public WebManager() { }
    public WebManager(string iwhat) { what = iwhat; }

    public string FullUrl { get { return fullurl; } }

    public bool UnderWay { get { return started; } }

    public uint RetryCount
    {
      get { return retries; }
      set { if (Configurable) retries = value; }
    }

    string what = null;
    public string What
    {
      get
      {
        if (string.IsNullOrEmpty(what))
          return "Web request with URL " + FullUrl;
        else return what;
      }
    }

    string _url = null;
    public string Url { get { return _url; } set { if (!Configurable) return; _url = value; } }

    Dictionary<string, string> parameters = null;
    /// <summary>
    /// Provide an empty value to clear the setting.
    /// </summary>
    public void SetParam(string nm, string v)
    {
      if (nm == null) return;
      if (!Configurable)
        throw new FatalException("Parameters cannot be configured after WebManager has been " + (started ? "started" : "disposed"));
      // A null value removes the key. An empty string is stored and is later sent as an empty
      // query value.
      if (v == null)
      {
        if (parameters != null)
          parameters.Remove(nm);
      }
      else
      {
        if (parameters == null)
          parameters = new Dictionary<string, string>();
        parameters[nm] = v;
      }
    }

    MemoryStream topost = null;

    internal System.Collections.Generic.Stack<IDisposable> needcleanup = new Stack<IDisposable>();
    /// <summary>
    /// Adds the supplied data to the end of the current posted data buffer. You can use it repeatedly
    /// to append data at the end (encryption techniques at least should work).
    /// </summary>
    public void AppendData(byte[] data)
    {
      if (!Configurable)
        throw new FatalException("Post Data cannot be configured after WebManager has been " + (started ? "started" : "disposed"));
      if (data == null || data.Length == 0) return;
      // The stream is pushed onto needcleanup so that FinalDispose disposes it whatever way the
      // request ends.
      if(topost == null)
      {
        topost = new MemoryStream();
        needcleanup.Push(topost);
      }
      topost.Write(data, 0, data.Length);
    }
    /// <summary>
    /// Adds the supplied data to the end of the current posted data buffer. You can use it repeatedly
    /// to append data at the end (encryption techniques at least should work).
    /// </summary>
    public void AppendData(string data)
    {
      if (data == null || data.Length == 0) return;
      AppendData(Encoding.UTF8.GetBytes(data));
    }
    /// <summary>
    /// Adds the supplied data to the end of the current posted data buffer. You can use it repeatedly
    /// to append data at the end (encryption techniques at least should work). Furthermore, it sets
    /// the content type header to the supplied value.
    /// </summary>
    public void AppendData(string data, string contenttype)
    {
      AppendData(data);
      SetHeader("Content-Type", contenttype);
    }
    /// <summary>
    /// Did data get posted so far?
    /// </summary>
    public bool HasPostData
    {
      get { return topost != null; }
    }

    internal void PushData(Stream onto)
    {
      if (topost == null) return;
      // The buffer's position sits at the end after writing, so it is rewound to send the whole
      // body. Pushing again, for example on a retry, resends it from the start.
      topost.Seek(0, SeekOrigin.Begin);
      if (PrivateAlg != null)
      {
        using (var cryptoStream = new CryptoStream(onto, PrivateAlg.CreateEncryptor(), CryptoStreamMode.Write))
        {
          CT.Extensions.MyCopyTo(topost, cryptoStream);
          // FlushFinalBlock writes the final padded block. Without it the encrypted body would be
          // cut short.
          cryptoStream.FlushFinalBlock();
        }
      }
      else CT.Extensions.MyCopyTo(topost, onto);
    }

    Dictionary<string, string> headers = null;
    /// <summary>
    /// Provide an empty value to clear.
    /// </summary>
    public void SetHeader(string nm, string v)
    {
      if (nm == null) return;
      if (!Configurable)
        throw new FatalException("Request headers cannot be configured after WebManager has been " + (started ? "started" : "disposed"));
      if (v == null)
      {
        if (headers != null)
          headers.Remove(nm);
      }
      else
      {
        if (headers == null)
          headers = new Dictionary<string, string>();
        headers[nm] = v;
      }
    }
    public string GetHeader(string nm)
    {
      if (nm == null || headers == null) return string.Empty;
      string ret;
      // A missing header and a null value both come back as string.Empty, which lets the signing
      // code append the result directly.
      if (!headers.TryGetValue(nm, out ret)) return string.Empty; else return ret ?? string.Empty;
    }

    /// <summary>Returns true if the configuration methods have been/will be honored.</summary>
    public bool Configurable
    {
      get
      {
        return !started && !disposed;
      }
    }

    Delegate __replyhandler = null;
    public Action<Exception> OnError
    {
      get { return onerror; }
      set
      {
        if (!Configurable) return;
        if (value == null) onerror = new Action<Exception>(Ignore);
        else onerror = value;
      }
    }

    /// <summary>
    /// If non-zero seconds are taken from the current time by this method then a test will be launched to retrieve
    /// a locally cached version of this resource, and if the result is less than the seconds old then the cached
    /// result will be used rather than contacting the site.
    /// 
    /// This could be useful if your application uses the same resources more than once. Of course you should clean
    /// the cache when deploying new versions of your app.
    /// </summary>
    public uint MaxAge
    {
      get { return maxage; }
      set
      {
        if (!Configurable)
          throw new FatalException("MaxAge cannot be configured after WebManager has been " + (started ? "started" : "disposed"));
        maxage = value;
      }
    }

    internal Delegate replyhandler
    {
      get { return __replyhandler; }
      private set
      {
        if (!Configurable) return;
        __replyhandler = value;
        // DelegateCode maps the handler type: 2 for bytes, 3 for string, 4 for XElement, and 0 for
        // none or any other type.
        if (value == null) DelegateCode = 0;
        else if (value is Action<byte[]>) DelegateCode = 2;
        else if (value is Action<string>) DelegateCode = 3;
        else if (value is Action<XElement>) DelegateCode = 4;
        else DelegateCode = 0;
      }
    }
    internal int DelegateCode { get; private set; }

    /// <summary>
    /// Routes a result from the shared Request by its runtime type. Exceptions go to DispatchError
    /// with recovery allowed. Objects of any other type are dropped, so the handler is never
    /// called.
    /// </summary>
    internal void DispatchOb(object o)
    {
      ThreadGather.Detect();
      if (o == null) return;

      Exception ex = o as Exception;
      if (ex != null)
      {
        DispatchError(ex, true);
        return;
      }

      string txt = o as string;
      if(txt != null)
      {
        this.Dispatch(txt);
        return;
      }

      byte[] dta = o as byte[];
      if (dta != null)
      {
        this.Dispatch(dta);
        return;
      }

      XElement xml = o as XElement;
      if (xml != null)
      {
        this.Dispatch(xml);
        return;
      }

      Stream strm = o as Stream;
      if(strm != null)
      {
        this.Dispatch(strm);
        // Memory streams are disposed once the handler has run. Any other stream stays owned by
        // the handler.
        if (strm is MemoryStream)
          strm.Dispose();
        return;
      }
    }

    internal void Dispatch<T>(T m) where T : class
    {
      // Setting this flag first stops a Cancel during the handler call from sending a second,
      // competing error.
      lock (this) { if (finishing) return; finishing = true; }
      try
      {
        Action<T> hndlr = replyhandler as Action<T>;
        // If the handler type does not match T, nothing is delivered and FinalDispose is skipped
        // here.
        if (hndlr == null) return;
        if (inmainthread != null)
          inmainthread(() => hndlr(m));
        else hndlr(m);
        // Disposal happens after the handler returns. If the handler throws, disposal happens in
        // DispatchError instead.
        FinalDispose();
      }
      catch (Exception ex)
      {
        DispatchError(ex, false);
      }
    }
  
    int secondstimo = 0;

    /// <summary>If your task will take longer than 30 seconds to complete then set the time out.
    /// The time-out is best set before your first web-request or in a static constructor before 
    /// preloading a number of resources.</summary>
    public TimeSpan TimeOut
    {
      get
      { if (secondstimo == 0) return TimeSpan.FromSeconds(30); else return TimeSpan.FromSeconds(secondstimo); }
      set
      {
        if (!Configurable)
          throw new FatalException("TimeOut cannot be configured after WebManager has been " + (started ? "started" : "disposed"));
        // guard - don't want to accidentally set it below 5 seconds or above 1000 seconds.
        double secs = value.TotalSeconds;
        // The value is clamped to 5..1000 seconds. For example, 2s becomes 5, 3600s becomes 1000,
        // and 12.6s rounds to 13.
        if (secs > 1000) secondstimo = 1000;
        else if (secs < 5) secondstimo = 5;
        else secondstimo = Convert.ToInt32(secs);
      }
    }
    /// <summary>
    /// If you are working with HEAD requests or even performing some kind of monitoring you need the 
    /// response headers from the resource. These aren't actually generatable when a client generates a cached
    /// response and the server comes back Not Modified. Nonetheless this property is often useful and so is automatically
    /// set during a web response if it hasn't been specified. Check for it in your error handler.
    /// </summary>
    public WebHeaderCollection ResponseHeaders { get; internal set; }
    /// <summary>
    /// Like the Response headers, the Status value is often useful and so it automatically set. Check for it in your error handler.
    /// </summary>
    public string Status { get; internal set; }

    Action<HttpWebRequest> beforesend = null;
    /// <summary>
    /// By default WebManager implements a cache mechanism supporting the MaxAge property for GET and HEAD
    /// requests where the accepted value is Revalidate (which makes use of HTTP's own caching).
    /// 
    /// If you need to diverge from this behaviour you may need to do your own making with headers. This
    /// property lets you do this -- but note that if a BeforeSend setter is present then the MaxAge will be ignored.
    /// 
    /// (In addition, passing a Stream reply handler will cause MaxAge to be ignored as well.)
    /// </summary>
    /// 
    public Action<HttpWebRequest> BeforeSend
    {
      get { return beforesend; }
      set
      {
        if (!Configurable)
          throw new FatalException("BeforeSend cannot be configured after WebManager has been " 
            + (started ? "started" : "disposed"));
        beforesend = value;
      }
    }

    Thread __avoidthread = null;
    public bool AvoidCurrentThread
    {
      get
      {
        if (__avoidthread == null) return false;
        return __avoidthread == Thread.CurrentThread;
      }
      private set
      {
        if (!value) __avoidthread = null;
        else __avoidthread = tobeavoided();
      }
    }

    /// <summary>
    /// Returns the thread whose blocking must be avoided. STA threads and dedicated threads are
    /// returned, but thread-pool threads give null, so they can start the request directly.
    /// </summary>
    Thread tobeavoided()
    {
      Thread tocomp = Thread.CurrentThread;
      if (tocomp == null) return tocomp;

      if (tocomp.GetApartmentState() == ApartmentState.STA) return tocomp;
      if (tocomp.IsThreadPoolThread) return null;
      return tocomp;
    }

    public void FetchBytes(Action<byte[]> got)
    {
      AvoidCurrentThread = true;
      replyhandler = got;
      Start();
    }

    public void Fetch(Action<string> got)
    {
      AvoidCurrentThread = true;
      replyhandler = got;
      Start();
    }

    public void FetchXml(Action<XElement> got)
    {
      AvoidCurrentThread = true;
      replyhandler = got;
      Start();
    }

    public byte[] FetchBytesOrThrow()
    {
      Exception rthr = null;
      byte[] ret = FetchBytes(ref rthr);
      if (rthr != null) throw rthr;
      return ret;
    }

    public byte[] FetchBytes(ref Exception err)
    {
      err = null;
      using (SafeEvent evt = new SafeEvent())
      {
        replyhandler = new Action<byte[]>(evt.TrySetBytes);
        OnError = new Action<Exception>(evt.TrySetFailed);

        // A non-pool or STA caller starts the request on the thread pool, so the caller can block
        // on the event without the start running on its own thread.
        if(tobeavoided()!=null)
          System.Threading.ThreadPool.QueueUserWorkItem(Start2, evt);
        else
          Start();

        // On timeout the request is not cancelled here; only the caller's wait ends. The error
        // goes only to OnEveryError, because OnError now points at the event.
        if (!evt.WaitOne(TimeOut))
        {
          err = new TimeoutException();
          OnAnyError(err, false);
          return null;
        }
        if (evt.Fired != null) err = evt.Fired;
        return evt.RawData;
      }
    }

    public string FetchOrThrow()
    {
      Exception rthr = null;
      string ret = Fetch(ref rthr);
      if (rthr != null) throw rthr;
      return ret;
    }

    public string Fetch(ref Exception iferr)
    {
      iferr = null;
      using(SafeEvent evt = new SafeEvent())
      {
        replyhandler = new Action<string>(evt.TrySetString);
        OnError = new Action<Exception>(evt.TrySetFailed);
        if (tobeavoided() != null)
          System.Threading.ThreadPool.QueueUserWorkItem(Start2, evt);
        else
          Start();
        if (!evt.WaitOne(TimeOut))
        {
          iferr = new TimeoutException();
          OnAnyError(iferr, false);
          return null;
        }
        if (evt.Fired != null) iferr = evt.Fired;
        // StringData is null when an error was set in evt.Fired.
        return evt.StringData; // null means there was an error passed in evt_fired
      }
    }

    public XElement FetchXmlOrThrow()
    {
      Exception rthr = null;
      XElement ret = FetchXml(ref rthr);
      if (rthr != null) throw rthr;
      return ret;
    }

    public XElement FetchXml(ref Exception exception)
    {
      exception = null;
      using (var handle = new SafeEvent())
      {
        replyhandler = new System.Action<XElement>(handle.TrySetXml);
        OnError = new Action<Exception>(handle.TrySetFailed);
        if(tobeavoided()!=null)
        {
          ThreadPool.QueueUserWorkItem(Start2, handle);
        }
        else
        {
          Start();
        }
        if (!handle.WaitOne(TimeOut))
        {
          exception = new TimeoutException();
          OnAnyError(exception, false);
          return null;
        }
        if (handle.Fired != null) exception = handle.Fired;
        return handle.XData;
      }
    }

    void OnAnyError(Exception ex, bool canretry)
    {
      if (OnEveryError == null) return;
      try
      {
        OnEveryError(ex, canretry, this);
      }
      catch { }
    }

    string verb = null;
    /// <summary>
    /// Defaults to GET normally, and POST only if post data has been added.
    /// </summary>
    public string Verb
    {
      get
      {
        // The default is POST as soon as any non-empty data has been appended, and GET otherwise.
        if (verb == null) return HasPostData ? "POST" : "GET";
        else return verb;
      }
      set
      {
        if (!Configurable) return;
        verb = value;
      }
    }

    /// <summary>
    /// This method stops all current and pending responses for this request, disposes hooked-in streams,
    /// and then passes a CancelException to the OnError method of the instance.
    /// 
    /// Has no effect if the web request has not started or if it has finished.
    /// </summary>
    public override void Cancel()
    {
      if (!started) return; // doesn't count
      if (disposed) return;
      lock (this) { if (finishing) return; finishing = true; }
      _Cancel(new CancelException());
    }

    void PassError(object o)
    {
      ThreadGather.Detect();
      DispatchError(o as Exception, false);
    }

    void _Cancel(Exception thrown)
    {
      // The retry timer is stopped first, so a pending retry cannot re-bind this manager after it
      // has been unbound.
      SimpleStop();
      string signature = signatureinfo + "@" + fullurl;

      Request req = null;
      bool cancelit = false;
      lock (requests)
      {
        if (requests.TryGetValue(signature, out req))
        {
          if (req.bound.Remove(this))
          {
            // The shared Request is killed only when this was its last bound manager. Other
            // managers merged into it keep waiting.
            cancelit = !req.bound.Any();
            if (cancelit) requests.Remove(signature);
          }
        }
      }
      // Kill is called outside the lock so that the dictionary is not held during teardown.
      if (cancelit) req.Kill();

      // When the current thread must not run callbacks, the error is sent from the thread pool
      // instead.
      if (AvoidCurrentThread)
        System.Threading.ThreadPool.QueueUserWorkItem(PassError, thrown);
      else
        DispatchError(thrown, false);
    }

    bool disposed = false;
    /// <summary>
    /// See notes on Cancel for what this is all about. Don't waste time calling both Cancel and Dispose; Cancel
    /// is sufficient.
    /// </summary>
    public void Dispose()
    {
      if (disposed) return;

      // A started manager goes through _Cancel, so it is unbound from the shared request and its
      // OnError receives the FatalException.
      if (started)
      {
        _Cancel(new FatalException("Manual disposal should only be used on a WebManager that hasn't started a web request. A request in progress should be Cancel()'d to release its resources."));
      }
      else FinalDispose();
    }
    void FinalDispose()
    {
      // Runs at most once. Both the reply path and the error path reach it.
      if (disposed) return;
      disposed = true;
      if (started && what != null && OnEnd != null)
        OnEnd(what);
      while (needcleanup.Any())
      {
        IDisposable toc = needcleanup.Pop();
        try { toc.Dispose(); } catch { }
      }
      topost = null;
      AvoidCurrentThread = false;
    }

    /// <summary>
    /// Signs the request for blob storage with a shared key. Call it after the URL, parameters, headers
    /// and post data have been configured.
    /// </summary>
    public void AddBlobStorageAuth(string account, string key)
    {
      if (string.IsNullOrEmpty(account))
        throw new FatalException("AddBlobStorageAuth requires a non-empty account name");
      if (string.IsNullOrEmpty(key))
        throw new FatalException("AddBlobStorageAuth requires a non-empty key");
      if (string.IsNullOrEmpty(Url))
        throw new FatalException("AddBlobStorageAuth requires a URL to be established first");

      string path;
      try
      {
        path = new Uri(Url).AbsolutePath;
      }
      catch
      {
        throw new FatalException("AddBlobStorageAuth requires a valid URL to be established first");
      }

      byte[] secret;
      try
      {
        secret = Convert.FromBase64String(key);
      }
      catch
      {
        throw new FatalException("The key is not encoded validly as base64");
      }

      // Any earlier Authorization value is cleared so it cannot leak into the headers or the
      // string that gets signed.
      SetHeader("Authorization", null);

      string version = GetHeader("x-ms-version");
      if (string.IsNullOrEmpty(version))
        SetHeader("x-ms-version", version = "2009-09-19");

      string length = GetHeader("Content-Length");
      if (string.IsNullOrEmpty(length))
      {
        // With no post data the length is "0". The string comparison below works only because the
        // version is in yyyy-mm-dd form.
        long size = topost != null ? topost.Length : 0;
        SetHeader("Content-Length", length = size.ToString());
      }
      // newer service versions expect an empty length line for empty bodies
      if (length == "0" && string.Compare(version, "2015-02-21") >= 0)
        length = string.Empty;

      // The date is set before the x-ms- headers are collected, so it becomes part of the
      // signature.
      SetHeader("x-ms-date", DateTime.UtcNow.ToString("R"));

      // The string to sign is: the verb, eleven standard header lines (empty when absent), the
      // x-ms- headers sorted and lowercased, then "/account/path", then each sorted parameter on
      // its own line. Changing this order breaks the signature.
      var tosign = new StringBuilder();
      tosign.Append(Verb).Append('\n');
      tosign.Append(GetHeader("Content-Encoding")).Append('\n');
      tosign.Append(GetHeader("Content-Language")).Append('\n');
      tosign.Append(length).Append('\n');
      foreach (var nm in new[] { "Content-MD5", "Content-Type", "Date", "If-Modified-Since", "If-Match",
        "If-None-Match", "If-Unmodified-Since", "Range" })
        tosign.Append(GetHeader(nm)).Append('\n');

      if (headers != null)
      {
        // The ordinal prefix match is case-sensitive, so an "X-MS-..." key is sent but left out of
        // the signature.
        var mskeys = headers.Keys.Where(t => t.StartsWith("x-ms-")).OrderBy(k => k).ToList();
        foreach (var nm in mskeys)
          tosign.Append(nm.ToLower()).Append(':').Append(headers[nm]).Append('\n');
      }

      tosign.Append('/').Append(account).Append(path);
      if (parameters != null)
      {
        var pkeys = parameters.Keys.OrderBy(k => k).ToList();
        foreach (var nm in pkeys)
          tosign.Append('\n').Append(nm).Append(':').Append(parameters[nm]);
      }

      using (var hmac = new HMACSHA256(secret))
      {
        byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(tosign.ToString()));
        SetHeader("Authorization", "SharedKey " + account + ":" + Convert.ToBase64String(hash));
      }
    }

    /// <summary>
    /// Removes a locally cached copy of the resource. Returns false if there was nothing to remove or it failed.
    /// </summary>
    public static bool KillCaching(string url)
    {
      if (string.IsNullOrEmpty(url)) return false;
      try
      {
        // The first HEAD uses CacheOnly and throws if there is no cached copy, which returns
        // false. The second HEAD uses NoCacheNoStore to replace the cached entry.
        WebRequest req = WebRequest.Create(url);
        if (req == null) return false;
        req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheOnly);
        req.Method = "HEAD";
        using (req.GetResponse()) { }

        req = WebRequest.Create(url);
        req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        req.Method = "HEAD";
        using (req.GetResponse()) { }
        return true;
      }
      catch
      {
        return false;
      }
    }

    void Start()
    {
      if (!Configurable)
        throw new FatalException("WebManager cannot be reused after it  has been "
          + (started?"started":"disposed") + ". Create a new WebManager to execute a new web request.");
      if (replyhandler == null) throw new FatalException("A handler has not been defined for the operation.");


      if (string.IsNullOrEmpty(_url))
        throw new FatalException("A URL has not been defined for the operation.");

      // Set before binding, so from here on every setter refuses changes.
      started = true;
      if (what != null && OnStart != null)
        OnStart(what);

      // complete url first
      fullurl = _url;
      if (parameters != null)
      {
        string divch = "?";
        // A URL that already ends in "?" takes the first parameter directly. If it already has a
        // query, "&" is used instead.
        if (fullurl.EndsWith("?"))
          divch = string.Empty;
        else if (fullurl.Contains("?"))
          divch = "&";
        else divch = "?";
        // parameters aren't added to the header pool because some of them may change but not have any
        // bearing on the result, especially in the case of cache busting.
        var keys = parameters.Keys.ToList();
        // The keys are sorted so that equal parameter sets give the same fullurl and can be merged
        // as one request.
        keys.Sort();
        foreach (var v in keys)
        {
          fullurl += divch + v + "=" + Uri.EscapeDataString(parameters[v]);
          divch = "&";
        }
      }

      // Baselines are needed to remove ambiguity, especially in situations where multiple web requests are in progress
      // for the same url
      if (Verb == "GET" && !(replyhandler is Action<Stream>) && BeforeSend == null && PrivateAlg == null)
      {
        if (headers != null)
        {
          signatureinfo = string.Join("\r\n", (from t in headers orderby t.Key select t.Key + ":" + t.Value).ToArray());
        }
        else signatureinfo = string.Empty;
        // The cache level is part of the key, so otherwise-identical requests with different cache
        // policies are not merged.
        signatureinfo += "\r\nCache=" + cachelevel.ToString();
      }
      else
        signatureinfo = System.Guid.NewGuid().ToString();

      BindRequest();
    }

    void Start2(object evt)
    {
      ThreadGather.Detect();
      // A refused start goes to the waiting caller's event, as it would have been thrown to a
      // caller that starts the request itself.
      try { Start(); }
      catch (Exception ex) { ((SafeEvent)evt).TrySetFailed(ex); }
    }

    /// <summary>
    /// You can use a CacheLevel of Revalidate to limit server requests to those where the remote site reports the resource was modified.
    /// (RequestCacheLevel.Default does revalidation too, but is stricter in that it doesn't emit a request to the server if the resource isn't
    /// older than 24 hours). Alternatively, if you just want to limit server load, but don't need guaranteed freshness,
    /// then use CacheIfAvailable.
    /// 
    /// If you don't set any cache level then this value will be implicitly set to BypassCache.
    /// 
    /// *If* MaxAge has been set (on this web manager) then it will override the CacheLevel for GET and HEAD requests only, using
    /// this in effect:
    /// 
    /// Revalidate mode. Clients regard cached resources as fresh until a certain "freshness limit" is reached. 
    /// After that, the client checks with the server to see if the content is still valid. The client can, at any time, 
    /// supersede this setting by requesting that the server send the resource again.
    /// </summary>
    public RequestCacheLevel CacheLevel
    {
      get { return cachelevel; }
      set
      {
        if (!Configurable)
          throw new FatalException("Cache level cannot be configured after WebManager has been " + (started?"started":"disposed"));
        cachelevel = value;
      }
    }

    HttpWebRequest simple(int gentimeoutseconds)
    {
      var ret = System.Net.WebRequest.Create(fullurl) as HttpWebRequest;
      if (ret == null) throw new Exception("Unable to create a web request for '" + fullurl + "'");

      ret.Method = Verb;
      if (headers != null)
      {
        foreach (var v in headers)
        {
          switch (v.Key)
          {
            case "Accept":
              ret.Accept = v.Value;
              break;
            case "Content-Length":
              {
                long clv;
                if (!long.TryParse(v.Value, out clv)) throw new FatalException("Content-Length value not a long integer: " + v.Value);
                ret.ContentLength = clv;
                break;
              }
            case "Content-Type":
              ret.ContentType = v.Value;
              break;
            case "Expect":
              ret.Expect = v.Value;
              break;
            case "If-Modified-Since":
              {
                DateTime dt;
                if (!DateTime.TryParse(v.Value, out dt)) throw new FatalException("If-Modified-Since value not a datetime: " + v.Value);
                ret.IfModifiedSince = dt;
                break;
              }
            case "User-Agent":
              ret.UserAgent = v.Value;
              break;
            default:
              ret.Headers.Add(v.Key, v.Value);
              break;
          }
        }
      }

      ret.CachePolicy = new System.Net.Cache.RequestCachePolicy(cachelevel);

      // Zero or negative keeps the HttpWebRequest default timeouts. Otherwise the timeout is in
      // milliseconds; for example, 30 gives 30000.
      if (gentimeoutseconds > 0) ret.ReadWriteTimeout = ret.Timeout = 1000 * gentimeoutseconds;

      return ret;
    }

    public TimeSpan Age { get; set; }

    /// <returns>The request to send, or null if the cached response passed in alt should be used instead.</returns>
    internal HttpWebRequest generate(int gentimeoutseconds, out WebResponse alt)
    {
      alt = null;
      // CacheOnly must be served from the local cache. It fails early when the cache self-test has
      // not passed.
      bool mustcache = cachelevel == RequestCacheLevel.CacheOnly;
      if (mustcache && Request.CachingWorks != Request.CacheTestResult.Passed && Request.CachingWorks != Request.CacheTestResult.PassedPrelim)
      {
        throw new WebException("Web caching is unavailable in this environment", WebExceptionStatus.CacheEntryNotFound);
      }

      HttpWebRequest ret = simple(gentimeoutseconds);

      // First handle BeforeSend because if it's set then we're not allowed to use the cache at all
      if (BeforeSend != null)
        BeforeSend(ret);
      // All other code here is predicated on BeforeSend not being set because we don't want to mess with the expectations of
      // a user (i.e. they may have made use of lastmod)
      else if (((((Verb == "GET" || Verb == "HEAD") && maxage > 0 && cachelevel == RequestCacheLevel.Revalidate) && cachelevel != RequestCacheLevel.Default)
          || cachelevel == RequestCacheLevel.CacheIfAvailable) || mustcache)
      {
        // A separate CacheOnly probe checks for a local copy without touching the server.
        HttpWebRequest lookup = simple(gentimeoutseconds);
        lookup.CachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheOnly);
        try
        {
          HttpWebResponse cached = lookup.GetResponse() as HttpWebResponse;
          string dt = cached.Headers[HttpResponseHeader.Date];
          DateTime then;
          if (!string.IsNullOrEmpty(dt) && DateTime.TryParse(dt, out then))
          {
            DateTime now = DateTime.Now;
            // Age uses local time against the parsed Date header. For example, with a maxage of
            // 120, a response dated 100s ago is reused, while one dated 130s ago is fetched again.
            Age = now - then;
            // if the difference in time is less than the maxage, then use the cache (...otherwise fetch it fresh, below)
            if (then.AddSeconds(maxage) >= now)
            {
              alt = cached;
              return null; // returning null indicates the cached version is "here", no fresh needed at all
            }
          }
          cached.Close();
          // With CacheOnly, a stale or undated cached copy returns null with alt unset.
          if (mustcache) return null;
          // A stale copy is revalidated instead of bypassed, so an unchanged resource can be
          // answered by a not-modified reply.
          ret.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Revalidate);
        }
        catch
        {
          // Only CacheOnly treats a missing cached copy as an error. Every other level falls back
          // to the live request.
          if (mustcache) throw;
        }
      }
      return ret;
    }
    void BindRequest()
    {
      // Also guards against a retry timer that fires after delivery or disposal.
      if (finishing || disposed) return;

      string signature = signatureinfo + "@" + fullurl;
      bool start = false;
      Request req = null;
      lock (requests)
      {
        if (!requests.TryGetValue(signature, out req))
        {
          start = true;
          requests[signature] = req = new Request(signature);
        }
        req.bound.Add(this);
      }

      // Only the manager that created the entry begins the network work. Later managers just wait
      // on the same Request.
      if (start)
        req.Begin(secondstimo);
    }

    const int DefaultRetryDelayMS = 2000;

    void SimpleAfter(int milli, Action doit)
    {
      TimerCallback cb = (object act) =>
      {
        // The timer is taken out of inretry, stopped and released before the action runs, so the
        // action may schedule a new timer into inretry. If SimpleStop took it first, the retry was
        // cancelled and the action is not run.
        Timer t = Interlocked.Exchange(ref inretry, null);
        if (t == null) return;
        t.Change(Timeout.Infinite, Timeout.Infinite);
        t.Dispose();
        ((Action) act)();
      };
      inretry = new Timer(cb, doit, milli, Timeout.Infinite);
    }
    void SimpleStop()
    {
      Timer t = Interlocked.Exchange(ref inretry, null);
      if (t == null) return;
      try
      {
        t.Change(Timeout.Infinite, Timeout.Infinite);
        t.Dispose();
      }
      catch { }
    }

    private static bool NoAsk(string description, Exception fault) { return false; }

    /// <summary>
    /// Per-WebManager method to call when there is a web error, if defined. Defined delegates are called synchronously on
    /// the UI or main thread so run quickly.
    /// </summary>
    public delegate void VerboseErrorHandler(Exception ex, bool canretry, WebManager man);

    public Action<Action> InMainThread { get { return inmainthread; } set { if (!Configurable) return; inmainthread = value; } }

    internal void DispatchError(Exception ex, bool allowrecovery)
    {
      OnAnyError(ex, allowrecovery);
      // Only errors that come from the shared request, where allowrecovery is true, can be
      // retried. Fatal exceptions never are.
      if (allowrecovery && IsRecoverable(ex))
      {
        if (retries != 0)
        {
          retries--;
          // Each automatic retry re-binds after 2 seconds. With a RetryCount of 3, up to four
          // attempts are made before the user is asked.
          SimpleAfter(DefaultRetryDelayMS, BindRequest);
          return;
        }
        if (AskUserToRetry(What, ex))
        {
          BindRequest();
          return;
        }
      }
      // well, if it's a web exception we can fill in a status value
      WebException wex = ex as WebException;
      if (wex != null)
      {
        try
        {
          Status = wex.Status.ToString();
        }
        catch { }
        try
        {
          var resp = wex.Response;
          if (resp != null)
          {
            ResponseHeaders = resp.Headers;
          }
        }
        catch { }
      }      
      // A manager in this state can no longer be cancelled, and an error from the request after
      // a Cancel is dropped. The finally block disposes it even if onerror throws.
      lock (this) { if (allowrecovery && finishing) return; finishing = true; }
      try
      {
        if (onerror == null) return;
        if (InMainThread != null)
          InMainThread(() => onerror(ex));
        else
          onerror(ex);

      }
      catch { }
      finally
      {
        FinalDispose();
      }
    }

    static bool IsRecoverable(Exception ex)
    {
      // Any exception that is not marked IFatalException counts as recoverable, including a null
      // one.
      if (ex is IFatalException) return false;
      return true;
    }
  }
}
