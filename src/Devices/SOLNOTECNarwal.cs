using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Platform for Narwal robot vacuums. Links to the robots at the addresses given, turns each robot
	/// that reports itself ready into a vacuum, and polls the robots for their state.
	/// </summary>
	public class SOLNOTECNarwal : SOLNOTECBaseActions
	{
		/// <summary>
		/// Guards robots, byAddress, unreported and Devices; robot callbacks arrive on other
		/// threads.
		/// </summary>
		private readonly object xLock							= new object();
		/// <summary>
		/// Keyed by the address as entered, ignoring case.
		/// </summary>
		private readonly Dictionary<string, NarwalRobot> robots	= new Dictionary<string, NarwalRobot>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Address to device id. It is filled only when a robot reports ready, so an address
		/// missing here marks a robot still waiting.
		/// </summary>
		private readonly Dictionary<string, string> byAddress	= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Ids of vacuums not yet reported through onAdd. While an id is here, onUpdate is held
		/// back for it.
		/// </summary>
		private readonly HashSet<string> unreported				= new HashSet<string>();

		private SOLNOTECPolling polling;
		private SOLNOTECTimer roomsTimer;
		private volatile bool stopping;

		/// <summary>
		/// Fires when a vacuum raises an alert, with its text.
		/// </summary>
		public Action<NarwalVacuum, string> onAlert;

		public SOLNOTECNarwal()
		{
		}

		public Dictionary<string, NarwalVacuum> Devices { get; private set; } = new Dictionary<string, NarwalVacuum>();

		public void setConsole(Action<string> console)
		{
			onConsole = console;
			onConsole?.Invoke("setConsole");

			lock (xLock)
			{
				foreach (NarwalRobot r in robots.Values)
				{
					r.onConsole = console;
				}

				foreach (NarwalVacuum v in Devices.Values)
				{
					v.onConsole = console;
				}
			}
		}

		/// <summary>
		/// Link to the robots given.
		/// </summary>
		public bool Link(string addresses)
		{
			onConsole?.Invoke("Link: " + addresses);

			if (stopping)
			{
				return false;
			}

			try
			{
				onBegin?.Invoke();

				// The addresses as entered, without duplicates or anything that cannot be an address

				List<string> addrs = (addresses ?? string.Empty)
						.Split(new char[]{ ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(a => a.Trim())
						.Where(a => a.Contains("."))
						.Distinct(StringComparer.OrdinalIgnoreCase)
						.ToList();

				bool linked = false;


				// Drop any robot that is no longer asked for, vacuums and all

				List<NarwalRobot> removed;

				lock (xLock)
				{
					// The robots dropped are gathered and taken out under the lock, but disposed
					// outside it, so their callbacks cannot block on xLock.
					List<string> gone = robots.Keys.Where(a => !addrs.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();
					removed = gone.Select(robotAt).ToList();

					foreach (string a in gone)
					{
						robots.Remove(a);
					}
				}

				foreach (NarwalRobot r in removed)
				{
					// Must be resolved before the byAddress entry is removed, since resolveDevice
					// looks the vacuum up through it.
					NarwalVacuum v = resolveDevice(r);

					lock (xLock)
					{
						byAddress.Remove(r.address);
					}

					r.Dispose();

					if (v != null)
					{
						v.setOnline(false);

						if (!isUnreported(v))
						{
							onUpdate?.Invoke(v);
						}
					}
				}


				// Link to the robots that are asked for that are not

				foreach (string a in addrs)
				{
					NarwalRobot r;

					lock (xLock)
					{
						if (stopping)
						{
							return false;
						}

						// A robot already linked counts as linked, so Link succeeds when nothing
						// changed.
						if (robots.ContainsKey(a))
						{
							linked = true;
							continue;
						}

						r = new NarwalRobot();

						r.onConsole		= onConsole;
						r.onException	= onException;

						r.onReady		= nrReady;
						r.onOnline		= nrOnline;
						r.onBroadcast	= nrBroadcast;

						// Stored before Link so that nrReady, which ignores robots not in the
						// dictionary, accepts a robot that reports ready at once.
						robots[a] = r;
					}

					// Linking runs outside the lock because it can take a while and can call back
					// into this class.
					if (r.Link(a))
					{
						linked = true;
					}
					else
					{
						onError?.Invoke("Link: " + a + " could not be linked to");

						lock (xLock)
						{
							robots.Remove(a);
						}

						r.Dispose();
					}
				}

				if (!linked)
				{
					onError?.Invoke("Link: none of the robots answered");
					return false;
				}

				isLinked	= true;
				isOnline	= true;


				// Report the vacuums that are still pending after a while, and start polling

				lock (xLock)
				{
					if (stopping)
					{
						return false;
					}

					roomsTimer?.Dispose();
					// One-shot after 30 seconds: it reports every vacuum still held in unreported,
					// whether or not its rooms ever came back.
					roomsTimer = new SOLNOTECTimer(roomsTimedOut, 30, false, false);

					polling?.Dispose();
					polling = new SOLNOTECPolling();

					polling.onTimedout = pollTimedOut;

					polling.Start(pollingSeconds);
				}

				return true;
			}
			catch (Exception ex)
			{
				onException?.Invoke("Link", ex);
				return false;
			}
		}

		/// <summary>
		/// Waits, at most the seconds given, until every robot has reported itself ready. Returns the
		/// addresses of the robots that have not.
		/// </summary>
		public List<string> waitForRobots(int seconds)
		{
			onConsole?.Invoke("waitForRobots: " + seconds.ToString());

			DateTime until = DateTime.UtcNow.AddSeconds(seconds);

			List<string> pending;

			while (true)
			{
				lock (xLock)
				{
					// Robots with no byAddress entry have not reported ready.
					pending = robots
							   .Where(isWaiting)
							   .Select(kv => kv.Value.address)
							   .ToList();
				}

				// Polls every half second; it returns early when everything is ready or the
				// platform is being disposed.
				if (pending.Count == 0 || stopping || DateTime.UtcNow >= until)
				{
					return pending;
				}

				Thread.Sleep(500);
			}
		}

		#region Robot event handling

		private void nrReady(NarwalRobot r)
		{
			onConsole?.Invoke("nrReady: " + r.address + " " + r.deviceId);

			NarwalVacuum v;

			lock (xLock)
			{
				// Ignores a robot that was dropped or disposed while its callback was pending.
				if (stopping || !robots.ContainsValue(r))
				{
					return;
				}

				byAddress[r.address] = r.deviceId;

				if (!Devices.TryGetValue(r.deviceId, out v))
				{
					// Carries the address when there is more than one robot of the same model

					string model = r.model.Length > 0 ? r.model : r.productKey;
					string name = "Narwal " + model;

					// When a second robot of the same model arrives, its address is appended to
					// the name so both names differ; the first keeps the plain name.
					if (Devices.Values.Any(x => x.Name == name))
					{
						name += " " + r.address;
					}

					v = new NarwalVacuum(r.deviceId, name, model);

					v.onConsole		= onConsole;
					v.onException	= onException;
					v.onAlert		= vAlert;

					Devices[r.deviceId] = v;
					unreported.Add(r.deviceId);
				}

				v.firmware	= r.firmware;
				v.productKey = r.productKey;

				// The vacuum's requests go through the robot that last reported ready with that
				// device id.
				v.request	= (topic, payload, seconds) => r.request(topic, payload, seconds);
				v.onCommanded = x =>	refreshSoon(r, v);
			}

			try
			{
				// Waits up to 15 seconds for the rooms. A null answer is only logged, and the
				// vacuum is still added.
				SOLNOTECProto pr = r.request(NarwalTopics.GetMap, null, 15);

				if (pr != null)
				{
					v.applyRooms(pr);
				}
				else
				{
					onConsole?.Invoke("Narwal " + v.Name + ", the app has not been opened");
				}

				refresh(r, v);
			}
			catch (Exception ex)
			{
				onException?.Invoke("nrReady", ex);
			}

			// Reports onAdd once. After that, unreported no longer holds the id, so the onUpdate
			// just below fires as well.
			reportAdd(v);

			if (!isUnreported(v))
			{
				onUpdate?.Invoke(v);
			}
		}

		/// <summary>
		/// Called when a robot goes online or offline. Only going offline is passed on.
		/// </summary>
		private void nrOnline(NarwalRobot r, bool onOff)
		{
			onConsole?.Invoke("nrOnline: " + r.address + " " + onOff.ToString());

			NarwalVacuum v = resolveDevice(r);
			// Coming online is left to nrReady; here only going offline is acted on.
			if (v == null || onOff)
			{
				return;
			}

			v.setOnline(false);

			if (!isUnreported(v))
			{
				onUpdate?.Invoke(v);
			}
		}

		/// <summary>
		/// Fires for each part of the status a robot reports about itself.
		/// </summary>
		private void nrBroadcast(NarwalRobot r, string topic, SOLNOTECProto payload)
		{
			NarwalVacuum v = resolveDevice(r);
			if (v == null)
			{
				return;
			}

			bool changed;

			// Only the base and working status topics change the vacuum; any other topic is dropped
			// without an update.
			if (topic == NarwalTopics.BaseStatus)
			{
				changed = v.applyBase(payload, true);
			}
			else if (topic == NarwalTopics.WorkingStatus)
			{
				changed = v.applyWorking(payload);
			}
			else
			{
				return;
			}

			if (changed && !isUnreported(v))
			{
				onUpdate?.Invoke(v);
			}
		}

		private bool refresh(NarwalRobot r, NarwalVacuum v)
		{
			onConsole?.Invoke("refresh: " + v.Name);

			if (stopping)
			{
				return false;
			}

			SOLNOTECProto pr = r.request(NarwalTopics.BaseStatus, null, 5);
			if (pr == null)
			{
				return false;
			}

			// The base state is read from field 2 of the answer; the awake flag is passed on with
			// it.
			if (v.applyBase(pr.message(2), r.isAwake) && !isUnreported(v))
			{
				onUpdate?.Invoke(v);
			}

			return true;
		}

		#endregion

		/// <summary>
		/// Rereads the state 3 seconds after a command. The timer disposes itself on its single
		/// run.
		/// </summary>
		private void refreshSoon(NarwalRobot r, NarwalVacuum v)
		{
			SOLNOTECTimer timer = null;

			timer = new SOLNOTECTimer(() =>
			{
				timer.Dispose();
				refresh(r, v);
			}, 3, false, false);
		}

		private void pollTimedOut()
		{
			onConsole?.Invoke("onTimedout");

			bool any = false;
			bool live = false;

			List<NarwalRobot> rs;

			lock (xLock)
			{
				rs = robots.Values.ToList();
			}

			foreach (NarwalRobot r in rs)
			{
				NarwalVacuum v = resolveDevice(r);
				if (v == null || !r.isOnline)
				{
					continue;
				}

				live = true;
				// An awake robot counts as answering without a request; only sleeping robots are
				// asked.
				any |= r.isAwake || refresh(r, v);
			}

			// Failed is reported only when some robot is online and none answered. With no robots
			// online, polling is left as it is.
			if (any)
			{
				polling?.Succeeded();
			}
			else if (live)
			{
				polling?.Failed();
			}
		}

		private void reportAdd(NarwalVacuum v)
		{
			lock (xLock)
			{
				// Remove returns true only the first time, so onAdd fires at most once for each
				// vacuum, whether from nrReady or the rooms timer.
				if (stopping || !unreported.Remove(v.ID))
				{
					return;
				}
			}

			onConsole?.Invoke("vComplete: " + v.Name);
			onAdd?.Invoke(v);
		}

		private bool isUnreported(NarwalVacuum v)
		{
			lock (xLock)
			{
				return unreported.Contains(v.ID);
			}
		}

		private NarwalVacuum resolveDevice(NarwalRobot r)
		{
			lock (xLock)
			{
				return byAddress.TryGetValue(r.address, out string id) && Devices.TryGetValue(id, out NarwalVacuum v)
						? v
						: null;
			}
		}

		private List<NarwalVacuum> vacuumList()
		{
			lock (xLock)
			{
				return Devices.Values.ToList();
			}
		}

		public override void Dispose()
		{
			onConsole?.Invoke("Dispose");

			List<NarwalRobot> rs;

			lock (xLock)
			{
				// Set under the lock before the robots are disposed, so callbacks that are still
				// running return early.
				stopping = true;

				roomsTimer?.Dispose();
				polling?.Dispose();

				rs = robots.Values.ToList();
				robots.Clear();
			}

			foreach (NarwalRobot r in rs)
			{
				r.Dispose();
			}

			base.Dispose();
		}

		/// <summary>
		/// Throws when the address is missing; it is called only with keys just read from robots
		/// under the lock.
		/// </summary>
		private NarwalRobot robotAt(string addr)
		{
			return robots[addr];
		}

		private void roomsTimedOut()
		{
			foreach (NarwalVacuum v in vacuumList())
			{
				reportAdd(v);
			}
		}

		private bool isWaiting(KeyValuePair<string, NarwalRobot> kv)
		{
			return !byAddress.ContainsKey(kv.Value.address);
		}

		private void vAlert(NarwalVacuum v, string txt)
		{
			onAlert?.Invoke(v, txt);
		}
	}
}
