using System;
using System.Net.Cache;
using System.EnterpriseServices;
using CT;

namespace CT.Net
{
	// This is an exception that should not be silenced
	public class FatalException : Exception, IFatalException
	{
		public FatalException(string s) : base(s) { }
		/// <summary>
		/// The inner exception is kept, and its message is prefixed so callers can tell a wrapped
		/// error.
		/// </summary>
		public FatalException(Exception ex) : base("Fatal error: " + ex.Message, ex) {}
	}
	
	/// <summary>
	/// Deriving from FatalException means a cancel is treated as an error that should not be
	/// silenced.
	/// </summary>
	public class CancelException : FatalException
	{
		public CancelException() : base("Request cancelled.") {}
	}
}
