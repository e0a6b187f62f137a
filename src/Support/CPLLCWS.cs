using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A websocket client for binary messages. Open connects in the background and retries a failed
	/// attempt with a growing delay until it opens, or until Close or Dispose.
	/// </summary>
	public class CPLLCWS : IDisposable
	{
		/// <summary>
		/// Connect through a handler of its own, which accepts the self-signed certificate that a
		/// device on the local network presents.
		/// </summary>
		public bool UseOwnClient			{ get; set; }
		/// <summary>
		/// Seconds one connect attempt may take.
		/// </summary>
		public int ConnectTimeout			{ get; set; } = 10;
		/// <summary>
		/// Seconds the delay between connect attempts grows to at most.
		/// </summary>
		public int MaxRetryDelay			{ get; set; } = 60;

		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onOpened;
		/// <summary>
		/// An open link ended, dropped or closed.
		/// </summary>
		public Action onClosed;
		public Action<string> onError;
		/// <summary>
		/// One call per binary message.
		/// </summary>
		public Action<byte[]> onBytesReceived;

		private readonly object _lock		= new object();
		private readonly SemaphoreSlim _sending = new SemaphoreSlim(1, 1);
		private Uri _url;
		private ClientWebSocket _socket;
		private CancellationTokenSource _stop;
		private volatile bool _disposed;

		public bool Connected
		{
			get { return _socket?.State == WebSocketState.Open; }
		}

		/// <summary>
		/// Keeps the address; false when it is not a ws or wss address.
		/// </summary>
		public bool Link(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || (u.Scheme != "ws" && u.Scheme != "wss"))
			{
				onError?.Invoke("Link: not a websocket address -> " + url);
				return false;
			}

			lock (_lock)
			{
				if (_disposed)
				{
					return false;
				}

				_url = u;
				return true;
			}
		}

		public void Open()
		{
			CancellationTokenSource stop;
			Uri url;

			lock (_lock)
			{
				if (_disposed || _url == null || _stop != null)
				{
					return;
				}

				stop = _stop = new CancellationTokenSource();
				url = _url;
			}

			Task.Run(() => run(url, stop.Token));
		}

		private async Task run(Uri url, CancellationToken token)
		{
			int delay = 1;

			while (!token.IsCancellationRequested)
			{
				ClientWebSocket ws = new ClientWebSocket();
				HttpMessageInvoker invoker = UseOwnClient
					? new HttpMessageInvoker(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true } })
					: null;

				try
				{
					using (CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
					{
						attempt.CancelAfter(TimeSpan.FromSeconds(ConnectTimeout));
						await ws.ConnectAsync(url, invoker, attempt.Token);
					}
				}
				catch (Exception ex)
				{
					ws.Dispose();
					invoker?.Dispose();

					if (token.IsCancellationRequested)
					{
						return;
					}

					onError?.Invoke("connect " + url + " failed, retrying in " + delay + " s: " + ex.Message);

					try
					{
						await Task.Delay(TimeSpan.FromSeconds(delay), token);
					}
					catch (OperationCanceledException)
					{
						return;
					}

					delay = Math.Min(delay * 2, Math.Max(1, MaxRetryDelay));
					continue;
				}

				lock (_lock)
				{
					if (!token.IsCancellationRequested)
					{
						_socket = ws;
					}
				}

				if (_socket == ws)
				{
					onConsole?.Invoke("CPLLCWS opened " + url);
					onOpened?.Invoke();

					await receive(ws, token);
				}

				ws.Dispose();
				invoker?.Dispose();

				if (_socket == ws && !_disposed)
				{
					onConsole?.Invoke("CPLLCWS closed " + url);
					onClosed?.Invoke();
				}

				return;
			}
		}

		private async Task receive(ClientWebSocket ws, CancellationToken token)
		{
			byte[] buffer = new byte[65536];

			try
			{
				while (ws.State == WebSocketState.Open)
				{
					using (MemoryStream message = new MemoryStream())
					{
						WebSocketReceiveResult r;

						do
						{
							r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
							message.Write(buffer, 0, r.Count);
						}
						while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);

						if (r.MessageType == WebSocketMessageType.Close)
						{
							if (ws.State == WebSocketState.CloseReceived)
							{
								await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
							}

							return;
						}

						if (r.MessageType == WebSocketMessageType.Binary)
						{
							try
							{
								onBytesReceived?.Invoke(message.ToArray());
							}
							catch (Exception ex)
							{
								onException?.Invoke("CPLLCWS onBytesReceived", ex);
							}
						}
						else
						{
							onConsole?.Invoke("CPLLCWS text message ignored, " + message.Length + " bytes");
						}
					}
				}
			}
			catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is IOException)
			{
				if (!token.IsCancellationRequested)
				{
					onError?.Invoke("link dropped: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Sends one binary message.
		/// </summary>
		public void SendBytes(byte[] data)
		{
			ClientWebSocket ws = _socket;
			if (ws == null || ws.State != WebSocketState.Open)
			{
				onError?.Invoke("SendBytes: not connected");
				return;
			}

			_sending.Wait();

			try
			{
				ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				onException?.Invoke("CPLLCWS SendBytes", ex);
			}
			finally
			{
				_sending.Release();
			}
		}

		/// <summary>
		/// Closes the link, or stops the attempts to open one. Every caller passes false: a closed
		/// client does not retry.
		/// </summary>
		public void Close(bool retry)
		{
			CancellationTokenSource stop;
			ClientWebSocket ws;

			lock (_lock)
			{
				stop = _stop;
				_stop = null;
				ws = _socket;
			}

			if (ws != null && ws.State == WebSocketState.Open && _sending.Wait(1000))
			{
				try
				{
					ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(1000);
				}
				catch (Exception)
				{
					// Closed from the other side meanwhile; the cancel below ends it either way.
				}
				finally
				{
					_sending.Release();
				}
			}

			stop?.Cancel();
		}

		public void Dispose()
		{
			_disposed = true;
			Close(false);
		}
	}
}
