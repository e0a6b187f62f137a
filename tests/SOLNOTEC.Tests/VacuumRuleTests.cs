/*
 * Tests NarwalVacuum rules with no network. Its request hook records each topic and payload and
 * answers with field 1 taken from the replies queue, or 1 when that queue is empty. Helpers build
 * work-status, alarm and room-map messages with SOLNOTECProtoWriter, and the tests feed these
 * through applyBase and applyRooms. Starts and mode pushes report their outcome on the console
 * later, so started polls for that line before reading the recorded calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// The vacuum's rules, with its request hook answered here as the platform's robot would.
	/// </summary>
	public class VacuumRuleTests
	{
		/// <summary>
		/// xUnit builds a new class instance per test, so each test gets a fresh vacuum with empty
		/// queues.
		/// </summary>
		private readonly NarwalVacuum v = new NarwalVacuum("id", "Narwal Test", "Z10");
		private readonly ConcurrentQueue<string> console = new ConcurrentQueue<string>();
		private readonly ConcurrentQueue<(string topic, byte[] payload)> calls = new ConcurrentQueue<(string, byte[])>();
		private readonly Queue<int> replies = new Queue<int>();

		public VacuumRuleTests()
		{
			v.onConsole = console.Enqueue;
			// The seconds argument is not used here.
			v.request = (topic, payload, seconds) =>
			{
				calls.Enqueue((topic, payload));
				return new SOLNOTECProto(new SOLNOTECProtoWriter().number(1, (ulong)(replies.Count > 0 ? replies.Dequeue() : 1)).toArray());
			};
		}

		/// <summary>
		/// state, paused, cleaning and phase go in fields 1, 2, 7 and 10 inside field 3, while
		/// device and task go in top-level fields 11 and 47.
		/// </summary>
		private static SOLNOTECProto work(int state, int paused = 0, int cleaning = 0, int phase = 0, int device = 0, int task = 0)
		{
			return new SOLNOTECProto(new SOLNOTECProtoWriter()
				.message(3, new SOLNOTECProtoWriter().number(1, (ulong)state).number(2, (ulong)paused).number(7, (ulong)cleaning).number(10, (ulong)phase))
				.number(11, (ulong)device).number(47, (ulong)task).toArray());
		}

		/// <summary>
		/// Puts the code in field 2 of field 1 within field 48, beside "robot text" in field 3,
		/// which the vacuum shows for a code it has no text for.
		/// </summary>
		private static SOLNOTECProto alarm(long code)
		{
			return new SOLNOTECProto(new SOLNOTECProtoWriter().message(48, new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().number(2, (ulong)code).text(3, "robot text"))).toArray());
		}

		private static SOLNOTECProto map(params SOLNOTECProtoWriter[] areas)
		{
			SOLNOTECProtoWriter rooms = new SOLNOTECProtoWriter();
			foreach (SOLNOTECProtoWriter a in areas) rooms.message(12, a);
			return new SOLNOTECProto(new SOLNOTECProtoWriter().message(2, rooms).toArray());
		}

		/// <summary>
		/// Room entry with id in field 1, type in 2, name in 3 and instance in 8; map nests the
		/// rooms as field 12 entries inside field 2.
		/// </summary>
		private static SOLNOTECProtoWriter room(int id, int type, string name = "", int instance = 1)
		{
			return new SOLNOTECProtoWriter().number(1, (ulong)id).number(2, (ulong)type).text(3, name).number(8, (ulong)instance);
		}

		/// <summary>
		/// Waits up to 5 seconds for a console line containing outcome, then takes a snapshot of
		/// the calls; the assert fails if no such line comes.
		/// </summary>
		private List<(string topic, byte[] payload)> started(string outcome)
		{
			Assert.True(Rig.until(() => console.Any(l => l.Contains(outcome)), 5));
			return calls.ToList();
		}

		/// <summary>
		/// Rows are state, paused, cleaning, phase, device, task, then expected status and text.
		/// State 3 reads running, Cleaning Home with device 1 and task 2, but idle, Cleaning with
		/// device 2 and task 0; state 0 gives unknown with empty text.
		/// </summary>
		[Theory]
		[InlineData(10, 0, 0, 0, 2, 0, SOLNOTECApplianceStatus.idle, "Charging")]
		[InlineData(14, 0, 0, 0, 2, 0, SOLNOTECApplianceStatus.idle, "Docked")]
		[InlineData(4, 0, 1, 1, 1, 2, SOLNOTECApplianceStatus.running, "Cleaning Home")]
		[InlineData(4, 0, 1, 2, 1, 2, SOLNOTECApplianceStatus.running, "Interrupted")]
		[InlineData(19, 0, 0, 0, 0, 0, SOLNOTECApplianceStatus.running, "Interrupted")]
		[InlineData(4, 1, 1, 1, 1, 2, SOLNOTECApplianceStatus.paused, "Paused")]
		[InlineData(3, 0, 0, 0, 1, 2, SOLNOTECApplianceStatus.running, "Cleaning Home")]
		[InlineData(3, 0, 0, 0, 2, 0, SOLNOTECApplianceStatus.idle, "Cleaning")]
		[InlineData(1, 0, 0, 0, 0, 0, SOLNOTECApplianceStatus.idle, "Idle")]
		[InlineData(1, 0, 0, 1, 0, 0, SOLNOTECApplianceStatus.idle, "Charging")]
		[InlineData(7, 0, 0, 0, 0, 0, SOLNOTECApplianceStatus.running, "Cleaning Home")]
		[InlineData(0, 0, 0, 0, 0, 0, SOLNOTECApplianceStatus.unknown, "")]
		public void DockedAwayAndStatusRules(int state, int paused, int cleaning, int phase, int device, int task, SOLNOTECApplianceStatus status, string text)
		{
			// applyBase returns true for each row here, and false for an empty message.
			Assert.True(v.applyBase(work(state, paused, cleaning, phase, device, task)));
			Assert.Equal(status, v.status);
			Assert.Equal(text, v.statusText);
		}

		[Fact]
		public void FinishedOfflineBatteryAndCommandsOnOffer()
		{
			// A new vacuum reads offline before any status arrives.
			Assert.Equal(SOLNOTECApplianceStatus.offline, v.status);
			v.applyBase(work(10, device: 2));
			Assert.True(v.commands.Single(c => c.id == NarwalVacuum.cWashMop).enabled);
			Assert.False(v.commands.Single(c => c.id == NarwalVacuum.cPause).enabled);
			v.applyBase(work(4, cleaning: 1, phase: 1));
			Assert.False(v.commands.Single(c => c.id == NarwalVacuum.cEmptyBin).enabled);
			Assert.True(v.commands.Single(c => c.id == NarwalVacuum.cPause).enabled);
			Assert.False(v.canStart);
			// State 1 right after a run gives finished, while on a fresh vacuum the theory above
			// expects idle.
			v.applyBase(work(1));
			Assert.Equal(SOLNOTECApplianceStatus.finished, v.status);

			// A float in field 2 sets the battery; the reading of 150 is not taken, so 55 remains.
			v.applyBase(new SOLNOTECProto(new byte[] { 0x15 }.Concat(BitConverter.GetBytes(55f)).ToArray()), false);
			v.applyBase(new SOLNOTECProto(new byte[] { 0x15 }.Concat(BitConverter.GetBytes(150f)).ToArray()), false);
			Assert.Equal(55, v.battery);
			Assert.False(v.applyBase(new SOLNOTECProto(null)));

			// setOnline(false) forces offline and turns canControl false.
			v.setOnline(false);
			Assert.Equal(SOLNOTECApplianceStatus.offline, v.status);
			Assert.False(v.canControl);
		}

		[Fact]
		public void AlertsFireOncePerCode()
		{
			List<string> raised = new List<string>();
			v.onAlert = (x, text) => raised.Add(text);
			// The same code twice raises one alert, and a different code applied with false raises
			// none.
			v.applyBase(alarm(0x2020011));
			v.applyBase(alarm(0x2020011));
			v.applyBase(alarm(0x1010032), false);
			Assert.Equal(new[] { "Dust Bag Full, Please Empty" }, raised);
			Assert.Equal("Dust Bag Full, Please Empty", v.statusText);
			// Code 0 clears the text. The same code afterwards raises again, and the unknown code
			// raises Other Error while showing the robot's own text.
			v.applyBase(alarm(0));
			Assert.Equal("", v.statusText);
			v.applyBase(alarm(0x2020011));
			v.applyBase(alarm(0x1234567));
			Assert.Equal("Other Error", v.lastAlert);
			Assert.Equal("robot text", v.statusText);
			// A code in field 1 of a top-level field 1 message also raises an alert, here Blade
			// Motor Error.
			v.applyBase(new SOLNOTECProto(new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().number(1, 0x1010032)).toArray()));
			Assert.Equal(new[] { "Dust Bag Full, Please Empty", "Dust Bag Full, Please Empty", "Other Error", "Blade Motor Error" }, raised);
		}

		[Fact]
		public void RoomsAreNamedFromTheMap()
		{
			v.productKey = "F06EX";
			// Id 0 is dropped. Unnamed type 2 reads bedroom, with instance 2 as bedroom (2); type
			// 1 reads office and type 99 reads unknown. A name clashing with another regardless of
			// case gets its id in brackets. Names sort ignoring case, after Whole Home.
			v.applyRooms(map(room(3, 3, "Kitchen"), room(9, 3, "kitchen"), room(4, 2), room(5, 2, "", 2), room(6, 99), room(0, 1, "Ghost"), room(8, 1)));
			Assert.Equal(new[] { "Whole Home", "bedroom", "bedroom (2)", "Kitchen", "kitchen (9)", "office", "unknown" }, v.programs);
			v.setProgram("office");
			// An unknown name is ignored, leaving office selected.
			v.setProgram("Attic");
			Assert.Equal("office", v.program);
			// An empty map keeps the 7 programs, while a map without the selected room resets the
			// program to Whole Home.
			v.applyRooms(map());
			Assert.Equal(7, v.programs.Count);
			v.applyRooms(map(room(3, 3, "Kitchen")));
			Assert.Equal(NarwalVacuum.cWholeHome, v.program);
		}

		[Fact]
		public void WholeHomeStartRetriesWithEveryRoom()
		{
			// With no map, a Whole Home start sends the fixed NarwalTopics.wholeHome payload
			// exactly once.
			v.setStart();
			Assert.Equal(NarwalTopics.wholeHome, started("clean/plan/start: done").Single().payload);
			calls.Clear();
			console.Clear();

			v.applyRooms(map(room(7, 2), room(3, 3, "Kitchen")));
			// A cNotApplicable reply makes the vacuum resend with every room listed: ids 3 then 7,
			// though the map lists 7 first, numbered 1 and 2 in field 3.
			replies.Enqueue(NarwalTopics.cNotApplicable);
			v.setStart();
			var sent = started("clean/plan/start: done");
			Assert.Equal(2, sent.Count);
			Assert.Equal(NarwalTopics.wholeHome, sent[0].payload);
			var targets = new SOLNOTECProto(sent[1].payload).message(1).messages(2);
			Assert.Equal(new[] { 3, 7 }, targets.Select(t => t.message(1).integer(2)));
			Assert.Equal(new[] { 1, 2 }, targets.Select(t => t.integer(3)));
			Assert.Equal("{1: 4, 2: 2, 3: 1, 7: 1}", targets[0].message(2).ToString());
		}

		[Fact]
		public void RoomStartFallsBackToLegacyLayout()
		{
			v.applyRooms(map(room(7, 2), room(3, 3, "Kitchen")));
			v.setProgram("Kitchen");
			// After a cNotApplicable reply, the room start is sent again with an added field 6 in
			// its settings.
			replies.Enqueue(NarwalTopics.cNotApplicable);
			v.setStart();
			var sent = started("clean/plan/start: done");
			Assert.Equal(3, new SOLNOTECProto(sent[0].payload).message(1).message(2).message(1).integer(2));
			Assert.Equal("{1: 3, 2: 2, 3: 1, 6: 1, 7: 1}", new SOLNOTECProto(sent[1].payload).message(1).message(2).ToString());
		}

		[Fact]
		public void StartWithoutRoomsOrWhilePaused()
		{
			// Without a room map, a room start only logs no room map and sends nothing.
			v.setMode(NarwalVacuum.cSuction, "strong");
			v.setStart();
			started("no room map");
			Assert.Empty(calls);

			// With a paused status, start sends Resume in place of a plan.
			v.applyBase(work(4, paused: 1, cleaning: 1));
			v.setStart();
			Assert.Equal(NarwalTopics.Resume, started("task/resume: done").Single().topic);
		}

		[Fact]
		public void ModesPushOnlyWhatTheRobotTakes()
		{
			// While idle, water changes are kept but not sent; only clean mode goes out, with
			// sweeping only encoded as 1.
			v.setMode(NarwalVacuum.cWater, "soaking");
			v.setMode(NarwalVacuum.cWater, "strong");
			v.setMode(NarwalVacuum.cCleanMode, "sweeping only");
			started(NarwalTopics.SetCleanMode + ": done");
			Assert.Equal(new[] { NarwalTopics.SetCleanMode }, calls.Select(c => c.topic));
			Assert.Equal(1, new SOLNOTECProto(calls.Single().payload).integer(1));

			// Once running, water medium is sent as 3.
			v.applyBase(work(4, cleaning: 1, phase: 1));
			v.setMode(NarwalVacuum.cWater, "medium");
			Assert.Equal(3, new SOLNOTECProto(started(NarwalTopics.SetHumidity + ": done").Last().payload).integer(1));
			// Suction was never set, so it reads moderate.
			Assert.Equal("suction=moderate water=medium cleanmode=sweeping only", string.Join(" ", v.modes));
		}
	}
}
