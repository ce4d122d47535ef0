/*
 * Extension methods that test a URI's scheme; relative URIs count as having no scheme, so their
 * Scheme property is never read.
 */
using System;

namespace CT.Net
{
	public static class UriHelper
	{
		public static bool IsHttpUri(this string s)
		{
			try
			{
				Uri u = new Uri(s);
				return u.IsHttpUri();
			}
			catch { return false; }
		}

		public static bool IsHttpUri(this Uri u)
		{
			if (u.IsAbsoluteUri)
			{
				// Comparing the upper-cased scheme makes the test case-insensitive, so "Https"
				// also passes.
				if (u.Scheme.ToUpper() == "HTTP") return true;
				if (u.Scheme.ToUpper() == "HTTPS") return true;
			}
			return false;
		}

		public static string SafeScheme(this Uri u) { if (!u.IsAbsoluteUri) return "(no scheme in relative url)"; else return u.Scheme; }
		

		public static bool SchemeIs(this Uri u, string match)
		{
			string s = u.SafeScheme();
			return string.Compare(s, match, true) == 0;
		}
	}
}
