/*
 * A manual-reset signal that can be awaited. Waiters await the current completion source's task,
 * Set completes it, and Reset swaps in a fresh one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
	public class AsyncManualResetEvent: IDisposable
	{
		volatile TaskCompletionSource<bool> Tcs = new TaskCompletionSource<bool>();

		public Task WaitAsync() { return Tcs.Task; }

        public void Set()
		{
			Tcs.TrySetResult(true);
		}

        public void Reset()
		{
			while (true)
			{
				var tcs = Tcs;
				// An unsignaled source is left in place. If another thread swapped it first, the
				// loop retries.
				if (!tcs.Task.IsCompleted ||
					Interlocked.CompareExchange(ref Tcs, new TaskCompletionSource<bool>(), tcs) == tcs)
					return;
			}
		}


		public void Dispose()
		{
			Tcs.TrySetCanceled();
		}
	}
}
