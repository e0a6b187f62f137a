// A STAND-IN for a Narwal robot vacuum, not the robot: the platform's own code is run against it
// as it would be against a robot on the local network. It listens on wss://127.0.0.1:PORT with a
// self-signed certificate made at start, answers the topics the platform asks from state of its
// own and broadcasts its status every two seconds once subscribed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using SOLNOTEC.Devices;
using SOLNOTEC.Support;

namespace NarwalRobotStandIn
{
	public class StandInRobot
	{
		private const string cDocked = "docked";
		private const string cCleaning = "cleaning";
		private const string cPaused = "paused";
		private const string cIdle = "idle";

		// The home: id, area type, name (empty for an unnamed room), instance of its type.
		private static readonly (int id, int type, string name, int instance)[] rooms =
		{
			(1, 1, "Living Room", 1), (2, 2, "", 1), (3, 2, "", 2), (4, 3, "Kitchen", 1), (6, 4, "", 1)
		};

		private readonly object gate = new object();
		private readonly Dictionary<WebSocket, SemaphoreSlim> clients = new Dictionary<WebSocket, SemaphoreSlim>();
		private readonly HashSet<WebSocket> subscribed = new HashSet<WebSocket>();
		private WebApplication app;
		private Timer ticker;

		private string state = cDocked;
		private float battery = 80;
		private int water = 1;
		private int cleanMode = 0;
		private long alarm;
		private DateTime washingUntil = DateTime.MinValue;
		private DateTime emptyingUntil = DateTime.MinValue;
		private int cleanSeconds;

		public int port { get; }
		public string productKey { get; }
		public string deviceId { get; }
		public string firmware { get; } = "1.0.0-standin";
		public Action<string> onConsole = Console.WriteLine;

		public StandInRobot(int port, string productKey = null)
		{
			this.port = port;
			this.productKey = productKey ?? NarwalTopics.productKeys[port % (NarwalTopics.productKeys.Length - 1)][0];
			this.deviceId = "standin" + port;
		}

		public async Task Start()
		{
			X509Certificate2 certificate;
			using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
			{
				CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
				using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
				{
					certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
				}
			}

			WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
			builder.Logging.SetMinimumLevel(LogLevel.Warning);
			builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));

			app = builder.Build();
			app.UseWebSockets();
			app.Run(serve);
			await app.StartAsync();

			ticker = new Timer(_ => tick(), null, 2000, 2000);
			onConsole?.Invoke("stand-in " + productKey + " " + NarwalTopics.modelName(productKey) + " " + deviceId + " on wss://127.0.0.1:" + port);
		}

		/// <summary>
		/// Drops every link at once, as a robot that is switched off does, and stops listening.
		/// </summary>
		public async Task Stop()
		{
			ticker?.Dispose();
			lock (gate)
			{
				foreach (WebSocket ws in clients.Keys)
				{
					ws.Abort();
				}
			}

			await app.StopAsync();
			await app.DisposeAsync();
			onConsole?.Invoke("stand-in stopped");
		}

		/// <summary>
		/// Ends when the stand-in is stopped, by Stop or by a stop signal such as Ctrl+C.
		/// </summary>
		public Task WaitForShutdown() => app.WaitForShutdownAsync();

		/// <summary>
		/// Puts an alarm into the base status; 0 clears it.
		/// </summary>
		public void alert(long code)
		{
			lock (gate)
			{
				alarm = code;
			}

			onConsole?.Invoke("alarm 0x" + code.ToString("x"));
		}

		private async Task serve(HttpContext context)
		{
			if (!context.WebSockets.IsWebSocketRequest)
			{
				context.Response.StatusCode = 400;
				return;
			}

			WebSocket ws = await context.WebSockets.AcceptWebSocketAsync();
			lock (gate)
			{
				clients[ws] = new SemaphoreSlim(1, 1);
			}

			onConsole?.Invoke("linked");

			byte[] buffer = new byte[65536];
			try
			{
				while (ws.State == WebSocketState.Open)
				{
					WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (r.MessageType == WebSocketMessageType.Close)
					{
						await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
						break;
					}

					NarwalFrame frame = NarwalFrame.parse(buffer.Take(r.Count).ToArray());
					if (frame != null)
					{
						await received(ws, frame);
					}
				}
			}
			catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
			{
			}

			lock (gate)
			{
				clients.Remove(ws);
				subscribed.Remove(ws);
			}

			onConsole?.Invoke("link ended");
		}

		private async Task received(WebSocket ws, NarwalFrame frame)
		{
			SOLNOTECProto m = frame.message();
			byte[] answer = null;
			string topic = frame.shortTopic;

			lock (gate)
			{
				switch (topic)
				{
					case NarwalTopics.DeviceInfo:
						// Only the question carrying its own product key draws an answer.
						if (frame.productKey == productKey)
						{
							answer = new SOLNOTECProtoWriter().text(1, productKey).text(2, deviceId).text(3, firmware).toArray();
						}
						break;

					case NarwalTopics.Subscribe:
						subscribed.Add(ws);
						break;

					case NarwalTopics.GetMap:
						SOLNOTECProtoWriter map = new SOLNOTECProtoWriter();
						foreach (var room in rooms)
						{
							map.message(12, new SOLNOTECProtoWriter().number(1, (ulong)room.id).number(2, (ulong)room.type).text(3, room.name).number(8, (ulong)room.instance));
						}
						answer = new SOLNOTECProtoWriter().message(2, map).toArray();
						break;

					case NarwalTopics.BaseStatus:
						answer = wrapped(2, baseStatus());
						break;

					default:
						int result = command(topic, m);
						if (result > 0)
						{
							onConsole?.Invoke(topic + " " + m + " -> " + result + ", " + state + ", water " + water + ", clean mode " + cleanMode);
							answer = new SOLNOTECProtoWriter().number(1, (ulong)result).toArray();
						}
						break;
				}
			}

			if (answer != null)
			{
				byte[] bytes = NarwalFrame.build(frame.topic, answer);
				bytes[2] = NarwalFrame.cAnswer;
				await send(ws, bytes);
			}
		}

		/// <summary>
		/// Carries out a command: 1 done, 3 busy when it does not fit the state, 0 for a topic that
		/// is no command.
		/// </summary>
		private int command(string topic, SOLNOTECProto m)
		{
			bool away = state != cDocked;
			switch (topic)
			{
				case NarwalTopics.Start:
					if (state == cCleaning || state == cPaused)
					{
						return NarwalTopics.cConflict;
					}

					state = cCleaning;
					cleanSeconds = 0;
					return NarwalTopics.cSuccess;

				case NarwalTopics.Pause:
					return change(state == cCleaning, cPaused);

				case NarwalTopics.Resume:
					return change(state == cPaused, cCleaning);

				case NarwalTopics.ForceEnd:
					return change(state == cCleaning || state == cPaused, cIdle);

				case NarwalTopics.Recall:
					return change(away, cDocked);

				case NarwalTopics.Yell:
					onConsole?.Invoke("beep beep");
					return NarwalTopics.cSuccess;

				case NarwalTopics.WashMop:
					if (away)
					{
						return NarwalTopics.cConflict;
					}

					washingUntil = DateTime.UtcNow.AddSeconds(6);
					return NarwalTopics.cSuccess;

				case NarwalTopics.EmptyBin:
					if (away)
					{
						return NarwalTopics.cConflict;
					}

					emptyingUntil = DateTime.UtcNow.AddSeconds(6);
					return NarwalTopics.cSuccess;

				case NarwalTopics.SetHumidity:
					water = m.integer(1);
					return NarwalTopics.cSuccess;

				case NarwalTopics.SetCleanMode:
					cleanMode = m.integer(1);
					return NarwalTopics.cSuccess;
			}

			return 0;
		}

		private int change(bool fits, string next)
		{
			if (!fits)
			{
				return NarwalTopics.cConflict;
			}

			state = next;
			return NarwalTopics.cSuccess;
		}

		/// <summary>
		/// Battery and working status move on; the subscribed links get the base and working status.
		/// </summary>
		private void tick()
		{
			byte[] home;
			byte[] work;
			List<WebSocket> to;

			lock (gate)
			{
				if (state == cCleaning)
				{
					battery = Math.Max(5, battery - 0.5f);
					cleanSeconds += 2;
				}
				else if (state == cDocked)
				{
					battery = Math.Min(100, battery + 1);
				}

				home = NarwalFrame.build("device/" + productKey + "/" + deviceId + "/" + NarwalTopics.BaseStatus, baseStatus());
				work = NarwalFrame.build("device/" + productKey + "/" + deviceId + "/" + NarwalTopics.WorkingStatus,
					concat(floats((1, cleanSeconds / 60f), (2, cleanSeconds / 5f)), new SOLNOTECProtoWriter().number(3, (ulong)cleanSeconds).toArray()));
				to = subscribed.ToList();
			}

			foreach (WebSocket ws in to)
			{
				_ = Task.Run(async () =>
				{
					await send(ws, home);
					await send(ws, work);
				});
			}
		}

		/// <summary>
		/// The base status: battery, work block, station signs, clean mode, robot id and alarms.
		/// </summary>
		private byte[] baseStatus()
		{
			lock (gate)
			{
				bool docked = state == cDocked;
				bool away = !docked;
				SOLNOTECProtoWriter work = new SOLNOTECProtoWriter()
					.number(1, (ulong)(state == cCleaning || state == cPaused ? 4 : docked ? (battery >= 100 ? 14 : 10) : 1))
					.number(2, state == cPaused ? 1ul : 0ul)
					.number(7, state == cCleaning || state == cPaused ? 1ul : 0ul)
					.number(10, state == cCleaning || state == cPaused ? 1ul : 0ul);

				SOLNOTECProtoWriter alarms = new SOLNOTECProtoWriter();
				if (alarm != 0)
				{
					alarms.message(1, new SOLNOTECProtoWriter().number(2, (ulong)alarm).text(3, "stand-in alarm 0x" + alarm.ToString("x")));
				}

				if (docked && DateTime.UtcNow < emptyingUntil)
				{
					alarms.message(1, new SOLNOTECProtoWriter().number(3, 1));
				}

				if (docked && DateTime.UtcNow < washingUntil)
				{
					alarms.message(1, new SOLNOTECProtoWriter().number(5, 1));
				}

				return concat(floats((2, battery)), new SOLNOTECProtoWriter()
					.message(3, work)
					.number(11, docked ? 2ul : 1ul)
					.number(47, away && state != cIdle ? 2ul : docked ? 1ul : 0ul)
					.number(29, (ulong)cleanMode)
					.number(41, 1)
					.message(48, alarms)
					.toArray());
			}
		}

		private async Task send(WebSocket ws, byte[] data)
		{
			SemaphoreSlim one;
			lock (gate)
			{
				if (!clients.TryGetValue(ws, out one))
				{
					return;
				}
			}

			await one.WaitAsync();
			try
			{
				if (ws.State == WebSocketState.Open)
				{
					await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None);
				}
			}
			catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
			{
			}
			finally
			{
				one.Release();
			}
		}

		// The project's writer has no 32-bit field, so floats, and a field around bytes that hold
		// them, are written here. Messages written apart join by concatenation.
		private static byte[] floats(params (int field, float value)[] values)
		{
			List<byte> b = new List<byte>();
			foreach (var (field, value) in values)
			{
				b.Add((byte)(field << 3 | SOLNOTECProto.cFixed32));
				b.AddRange(BitConverter.GetBytes(value));
			}

			return b.ToArray();
		}

		private static byte[] wrapped(int field, byte[] data)
		{
			List<byte> b = new List<byte> { (byte)(field << 3 | SOLNOTECProto.cLength) };
			ulong v = (ulong)data.Length;
			for (; v >= 0x80; v >>= 7)
			{
				b.Add((byte)(v | 0x80));
			}

			b.Add((byte)v);
			b.AddRange(data);
			return b.ToArray();
		}

		private static byte[] concat(params byte[][] parts)
		{
			return parts.SelectMany(p => p).ToArray();
		}
	}
}
