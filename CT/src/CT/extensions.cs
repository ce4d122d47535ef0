/*
 * Copies one stream into another in 81920-byte chunks until Read returns 0; neither stream is
 * closed.
 */
using System.Linq;
using System.IO;

namespace CT
{
	public static class Extensions
	{
		public static void MyCopyTo(this Stream from, Stream destination)
		{
			int count;
			byte[] buffer=new byte[81920];
			while((count=from.Read(buffer, 0, buffer.Length))!=0) destination.Write(buffer, 0, count);
		}
	}
}
