/*
 * Runs the SOLNOTECNarwal platform against StandInRobot instances on loopback ports and checks
 * what a host sees through callbacks and NarwalVacuum devices. Rig starts the robots, links the
 * platform to their addresses and waits until every vacuum has been added. Along the way it
 * gathers platform, robot and alert lines in queues. Tests drive a vacuum through programs, start,
 * stop, commands and modes, then poll with until for the resulting state or robot log lines.
 * Further tests cover a robot going away and returning, and relinking with fewer addresses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using NarwalRobotStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// The platform linked to stand-in robots started in-process, as a host links it.
	/// </summary>
	public sealed class Rig : IDisposable
	{
		/// <summary>
		/// Product key passed to each StandInRobot the rig starts.
		/// </summary>
		public const string cKey = "IO1260683";

		public readonly List<StandInRobot> robots = new List<StandInRobot>();
		public readonly SOLNOTECNarwal narwal = new SOLNOTECNarwal();
		/// <summary>
		/// Callbacks fill these from other threads, hence concurrent queues; added is a plain list,
		/// so every access to it takes a lock.
		/// </summary>
		public readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
		public readonly ConcurrentQueue<string> robotLog = new ConcurrentQueue<string>();
		public readonly ConcurrentQueue<string> alerts = new ConcurrentQueue<string>();
		public readonly List<NarwalVacuum> added = new List<NarwalVacuum>();

		public Rig(int count = 1)
		{
			for (int i = 0; i < count; i++)
			{
				// Each robot listens on a port that freePort has just found free.
				robots.Add(start(freePort()));
			}

			// Callbacks are set before Link so that adds and alerts raised while linking are not
			// missed.
			narwal.setConsole(log.Enqueue);
			narwal.onAdd = v => { lock (added) added.Add((NarwalVacuum)v); };
			narwal.onAlert = (v, text) => alerts.Enqueue(text);

			// Link takes a comma-separated list of host:port addresses. The rig requires
			// waitForRobots(30) to return an empty collection, then waits until one vacuum per
			// robot has been added.
			Assert.True(narwal.Link(string.Join(",", robots.Select(address))));
			Assert.Empty(narwal.waitForRobots(30));
			Assert.True(until(() => { lock (added) return added.Count == count; }));
		}

		/// <summary>
		/// The first vacuum added; with several robots, which one this is depends on the order of
		/// adds.
		/// </summary>
		public NarwalVacuum vacuum => added[0];

		public StandInRobot start(int port)
		{
			// Robot console lines go to robotLog, which heard searches by prefix.
			StandInRobot r = new StandInRobot(port, cKey) { onConsole = robotLog.Enqueue };
			// Start is waited on so the robot is listening before the platform links to it.
			r.Start().Wait();
			return r;
		}

		public static string address(StandInRobot r) => "127.0.0.1:" + r.port;

		public bool heard(string line) => until(() => robotLog.Any(l => l.StartsWith(line)));

		/// <summary>
		/// Checks ok, then the deadline, then sleeps 100 ms, so a condition met after any sleep
		/// still counts. It returns false instead of throwing, and callers assert on the result.
		/// </summary>
		public static bool until(Func<bool> ok, int seconds = 20)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			while (!ok())
			{
				if (DateTime.UtcNow > end) return false;
				Thread.Sleep(100);
			}

			return true;
		}

		private static int freePort()
		{
			// Binding to port 0 lets the OS pick a free loopback port, which is read and then
			// released for a robot to bind.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public void Dispose()
		{
			// The platform is disposed before the robots are stopped.
			narwal.Dispose();
			foreach (StandInRobot r in robots) r.Stop().Wait();
		}
	}

	public class PlatformTests
	{
		[Fact]
		public void LinkAddsEachRobotAsVacuumWithRooms()
		{
			using Rig rig = new Rig(2);
			// Sorting by length puts the plain name first; the other vacuum's name has its robot's
			// address appended.
			List<string> names = rig.added.Select(v => v.Name).OrderBy(n => n.Length).ToList();
			Assert.Equal("Narwal Z10 ULTRA", names[0]);
			Assert.StartsWith("Narwal Z10 ULTRA 127.0.0.1:", names[1]);
			// Whole Home comes first, then the map's rooms; two bedrooms become bedroom and
			// bedroom (2).
			Assert.Equal(new[] { "Whole Home", "bathroom", "bedroom", "bedroom (2)", "Kitchen", "Living Room" }, rig.vacuum.programs);
			Assert.Equal("Z10 ULTRA", rig.vacuum.Model);
			Assert.True(rig.vacuum.isAvailable);
		}

		[Fact]
		public void BroadcastsUpdateState()
		{
			using Rig rig = new Rig();
			ConcurrentQueue<int> batteries = new ConcurrentQueue<int>();
			// Each update records the battery. The test waits for a broadcast to raise it above
			// the starting value, while the status text stays Charging.
			rig.narwal.onUpdate = v => batteries.Enqueue(((NarwalVacuum)v).battery);
			int before = rig.vacuum.battery;
			Assert.True(Rig.until(() => batteries.Any(b => b > before)));
			Assert.Equal("Charging", rig.vacuum.statusText);
		}

		[Fact]
		public void StartCleansRoomWholeHomeAndResumes()
		{
			using Rig rig = new Rig();
			NarwalVacuum v = rig.vacuum;
			v.setProgram("Kitchen");
			v.setStart();
			Assert.True(Rig.until(() => v.statusText == "Cleaning Room"));
			// The plan sent for Kitchen is matched by the start of its logged payload.
			Assert.True(rig.heard("clean/plan/start {1: {1: 1, 2: {1: {1: 1, 2: 4}"));
			v.setCommand(NarwalVacuum.cPause);
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.paused));
			// After a pause, setStart sends task/resume in place of a new plan; after docking,
			// canStop turns false.
			v.setStart();
			Assert.True(rig.heard("task/resume"));
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.running));
			v.setCommand(NarwalVacuum.cDock);
			Assert.True(Rig.until(() => !v.canStop));
			v.setProgram(NarwalVacuum.cWholeHome);
			v.setStart();
			Assert.True(Rig.until(() => v.statusText == "Cleaning Home"));
		}

		[Fact]
		public void StopEndsTheRun()
		{
			using Rig rig = new Rig();
			NarwalVacuum v = rig.vacuum;
			v.setStart();
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.running));
			v.setStop();
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.finished && v.statusText == "Idle"));
			// Stop sends task/force_end, which is answered with 1, and the vacuum ends finished
			// with the text Idle.
			Assert.True(rig.heard("task/force_end {} -> 1"));
		}

		[Fact]
		public void CommandsReachTheRobot()
		{
			using Rig rig = new Rig();
			NarwalVacuum v = rig.vacuum;
			v.setCommand(NarwalVacuum.cWashMop);
			Assert.True(Rig.until(() => v.statusText == "Auto Washing Mop"));
			v.setCommand(NarwalVacuum.cEmptyBin);
			Assert.True(Rig.until(() => v.statusText == "Auto Emptying"));
			v.setStart();
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.running));
			v.setCommand(NarwalVacuum.cPause);
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.paused));
			v.setCommand(NarwalVacuum.cResume);
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.running));
			v.setCommand(NarwalVacuum.cLocate);
			Assert.True(rig.heard("common/yell {} -> 1"));
			v.setCommand(NarwalVacuum.cDock);
			// Once docked, the wash-mop command is enabled again.
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.finished && v.commands.Single(c => c.id == NarwalVacuum.cWashMop).enabled));
		}

		[Fact]
		public void ModesReachTheRobot()
		{
			using Rig rig = new Rig();
			NarwalVacuum v = rig.vacuum;
			// While idle, suction is not sent on its own; it appears in the plan payload at start,
			// whereas the clean mode change is sent at once. Water is pushed with set_mop_humidity
			// once running.
			v.setMode(NarwalVacuum.cSuction, "strong");
			v.setMode(NarwalVacuum.cCleanMode, "mopping only");
			Assert.True(rig.heard("clean/set_clean_mode {1: 2} -> 1"));
			v.setStart();
			Assert.True(rig.heard("clean/plan/start {1: {1: 1, 2: {1: {1: 1, 2: 1}, 2: {1: 5, 2: 2, 3: 2, 7: 1}"));
			Assert.True(Rig.until(() => v.status == SOLNOTECApplianceStatus.running));
			v.setMode(NarwalVacuum.cWater, "strong");
			Assert.True(rig.heard("clean/set_mop_humidity {1: 4} -> 1"));
			// modes lists name=value pairs in the order suction, water, cleanmode.
			Assert.Equal("suction=strong water=strong cleanmode=mopping only", string.Join(" ", v.modes));
		}

		[Fact]
		public void AlertsAreRaisedAndCleared()
		{
			using Rig rig = new Rig();
			// The robot raises an alert code that the platform turns into this text. Code 0 clears
			// it, and the alerts queue must hold only the one raise.
			rig.robots[0].alert(0x2020011);
			Assert.True(Rig.until(() => rig.alerts.Contains("Dust Bag Full, Please Empty")));
			Assert.EndsWith(": Dust Bag Full, Please Empty", rig.vacuum.statusText);
			rig.robots[0].alert(0);
			Assert.True(Rig.until(() => !rig.vacuum.statusText.Contains("Dust")));
			Assert.Single(rig.alerts);
		}

		[Fact]
		public async Task DroppedRobotGoesOfflineAndComesBack()
		{
			using Rig rig = new Rig();
			// The port is kept so that the restarted robot listens at the address the platform
			// already knows.
			int port = rig.robots[0].port;
			await rig.robots[0].Stop();
			Assert.True(Rig.until(() => rig.vacuum.status == SOLNOTECApplianceStatus.offline));
			rig.robots[0] = rig.start(port);
			// Reconnection is given 40 seconds instead of the default 20.
			Assert.True(Rig.until(() => rig.vacuum.isAvailable && rig.vacuum.status != SOLNOTECApplianceStatus.offline, 40));
		}

		[Fact]
		public void RelinkDropsRobotAndDisposeEnds()
		{
			using Rig rig = new Rig(2);
			// Relinking with only the first address keeps both devices, which are keyed by standin
			// plus port. The dropped robot's vacuum turns offline, and after Dispose isLinked is
			// false and Link refuses.
			Assert.True(rig.narwal.Link(Rig.address(rig.robots[0])));
			NarwalVacuum kept = rig.narwal.Devices["standin" + rig.robots[0].port];
			NarwalVacuum dropped = rig.narwal.Devices["standin" + rig.robots[1].port];
			Assert.Equal(SOLNOTECApplianceStatus.offline, dropped.status);
			Assert.True(kept.isAvailable);
			rig.narwal.Dispose();
			Assert.False(rig.narwal.isLinked);
			Assert.False(rig.narwal.Link(Rig.address(rig.robots[0])));
		}
	}
}
