using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Runs an action on a thread-pool thread after the seconds given, and every so many seconds
	/// when it repeats. Dispose stops it, also from inside the action.
	/// </summary>
	public class SOLNOTECTimer : IDisposable
	{
		private readonly Action _action;
		private readonly Timer _timer;
		private volatile bool _disposed;

		/// <summary>
		/// With runNow set the action also runs once at once.
		/// </summary>
		public SOLNOTECTimer(Action action, int seconds, bool repeat, bool runNow)
		{
			_action = action;

			TimeSpan period = TimeSpan.FromSeconds(Math.Max(0, seconds));

			_timer = new Timer(run, null, period, repeat ? period : Timeout.InfiniteTimeSpan);

			if (runNow)
			{
				ThreadPool.QueueUserWorkItem(run);
			}
		}

		private void run(object state)
		{
			if (_disposed)
			{
				return;
			}

			try
			{
				_action?.Invoke();
			}
			catch
			{
				// A thread-pool thread has no one to tell; an exception here would end the program.
			}
		}

		public void Dispose()
		{
			_disposed = true;
			_timer.Dispose();
		}
	}
}
