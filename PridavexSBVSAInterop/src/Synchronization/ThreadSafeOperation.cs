/*
 * Runs delegates one at a time under a single static lock, so all operations passed to Run exclude
 * one another.
 */
using System;

namespace Pridavex.SB.VSAInterop.Synchronization
{
	public class ThreadSafeOperation
	{
		public delegate void Operation();
		
		private static object s_lockObject;
		
		static ThreadSafeOperation()
		{
			s_lockObject = new Object();
		}
		
		public static void Run( ThreadSafeOperation.Operation operation )
		{
			lock( s_lockObject )
			{
				operation();
			}
		}
	}
}
