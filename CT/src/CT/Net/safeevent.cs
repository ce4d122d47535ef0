/*
 * Lets one thread publish a result (an exception, or a byte, string or XML payload) and wake any
 * waiting threads; each TrySet method stores its value before it signals.
 */
using System;
using System.Threading;
using System.Xml.Linq;

namespace CT.Net
{
	public class SafeEvent : IDisposable
	{
		ManualResetEvent h;

		public SafeEvent()
		{
			h = new ManualResetEvent(false);
		}

		public Exception Fired { get; private set; }
		public object Data { get; private set; }
		public string StringData { get { return Data as string; } }
		public byte[] RawData { get { return Data as byte[]; } }
		public XElement XData { get { return Data as XElement; } }

		public void TrySet()
		{
			ManualResetEvent h2 = h; if (h2 == null) return;
			try { h2.Set(); }
			catch (ObjectDisposedException) {}
		}

		public void TrySetFailed(Exception ex)
		{
			Fired = ex;
			TrySet();
		}

		public void TrySetBytes(byte[] b)
		{
			Data = b;
			TrySet();
		}

		public void TrySetString(string s)
		{
			Data = s;
			TrySet();
		}

		public void TrySetXml(XElement x)
		{
			Data = x;
			TrySet();
		}


		public bool WaitOne(TimeSpan span)
		{
			ManualResetEvent h2 = h; if (h2 == null) return false;
			return h2.WaitOne(span);
		}

		public void Dispose()
		{
			// Exchange lets only one caller close the handle; the other methods copy the field to
			// a local first, so after Dispose they do nothing, and WaitOne returns false.
			ManualResetEvent to = Interlocked.Exchange<ManualResetEvent>(ref h, null); if (to == null) return; to.Close();
		}
	}
}
