using System;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A platform's poll: calls onTimedout every so many seconds until disposed. After a poll that
	/// failed the wait doubles, up to cMaxFactor times the seconds given, and a poll that succeeded
	/// brings it back.
	/// </summary>
	public class SOLNOTECPolling : IDisposable
	{
		public const int cMaxFactor			= 4;

		public Action onTimedout;

		private readonly object _lock		= new object();
		private SOLNOTECTimer _timer;
		private int _seconds;
		private int _wait;
		private bool _disposed;

		public void Start(int seconds)
		{
			lock (_lock)
			{
				_seconds = Math.Max(1, seconds);
				_wait = _seconds;
			}

			schedule();
		}

		/// <summary>
		/// The robots online did not answer: wait longer before the next poll.
		/// </summary>
		public void Failed()
		{
			lock (_lock)
			{
				_wait = Math.Min(_wait * 2, _seconds * cMaxFactor);
			}
		}

		public void Succeeded()
		{
			lock (_lock)
			{
				_wait = _seconds;
			}
		}

		private void schedule()
		{
			lock (_lock)
			{
				if (_disposed)
				{
					return;
				}

				_timer?.Dispose();
				_timer = new SOLNOTECTimer(poll, _wait, false, false);
			}
		}

		private void poll()
		{
			try
			{
				onTimedout?.Invoke();
			}
			finally
			{
				schedule();
			}
		}

		public void Dispose()
		{
			lock (_lock)
			{
				_disposed = true;
				_timer?.Dispose();
			}
		}
	}
}
