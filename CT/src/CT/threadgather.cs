/*
 * Keeps a registry of threads that ran library code, keyed by managed thread id and held weakly so
 * it never keeps a thread alive; Detect records a thread and GetAllThreads returns the live ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace CT
{
	public static class ThreadGather
	{
		static Dictionary<int,WeakReference> threadlist=new Dictionary<int, WeakReference>();

		public static List<Thread> GetAllThreads()
		{
			List<Thread> threads=new List<Thread>();
			Monitor.Enter(threadlist);
			try
			{
				List<KeyValuePair<int, WeakReference>> entries = threadlist.ToList();
				foreach(KeyValuePair<int,WeakReference> kvp in entries)
				{
					// Dead or collected entries are pruned while listing; looping over a ToList
					// snapshot lets Remove run inside the loop.
					if (!kvp.Value.IsAlive) { threadlist.Remove(kvp.Key); continue; }
					Thread t=kvp.Value.Target as Thread;

					if (t == null) { threadlist.Remove(kvp.Key); continue; }
					if (!t.IsAlive) { threadlist.Remove(kvp.Key); continue; }
					threads.Add(t);
				}
				return threads;

			}
			finally { Monitor.Exit(threadlist); }
		}

		public static void Detect()
		{
			Detect(Thread.CurrentThread);
		}


		public static void Detect(Thread c)
		{
			Monitor.Enter(threadlist);
			try { threadlist[c.ManagedThreadId] = new WeakReference(c); }
			finally { Monitor.Exit(threadlist); }
		}

	}
}
