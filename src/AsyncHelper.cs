using System;
using System.Threading.Tasks;

namespace MiteFen
{
	internal static class AsyncHelper
	{
		/// <summary>
		/// Runs a task to its end from the UI thread. The task runs on the thread pool so that it
		/// does not wait for the UI thread it is blocking; its exception reaches the caller.
		/// </summary>
		public static void RunSync(Func<Task> task)
		{
			Task.Run(task).GetAwaiter().GetResult();
		}
	}
}
