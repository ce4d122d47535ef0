using System;
using System.EnterpriseServices;
using CT;

namespace CT.Net
{
	public class ExampleInit
	{
		public ExampleInit()
		{
			// The value is clamped to the range 1 to 30.
			Request.MaxOverlappingWebCalls = 10;         /*  Limit simultaneous calls in progress to 10 */
			// This must run before the first request starts, or the setter throws. Values below
			// 100 are ignored.
			Request.ConnectionLimit = 200;               /*  Limit simultaneous connections to remote servers to 200 */
		}

		public void Use()
		{
			// Revalidate means a cached copy may be used only after the server confirms it is
			// current.
			WebManager wb = new WebManager() { CacheLevel = System.Net.Cache.RequestCacheLevel.Revalidate,
			                                 RetryCount = 2, TimeOut = TimeSpan.FromSeconds(50) };     /*  Allow up to 2 retries for this one, 50-second timeout */
			wb.Url = "http://www.sample-site.example";
			string result = wb.FetchOrThrow();
		}
	}
}
