/*
 * Exercises the protobuf-style wire layer and its frames. SOLNOTECProtoWriter builds fields,
 * NarwalFrame.build wraps them with a topic, and NarwalFrame.parse and SOLNOTECProto read them
 * back. The tests cover round trips, fixed-width fields, reads of a field as the wrong kind, and
 * malformed bytes that must be refused. They also check NarwalTopics helpers and
 * NarwalRobot.result, which turns a reply into a result code.
 */
using System;
using System.Linq;
using System.Text;

using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class MessageTests
	{
		[Fact]
		public void FrameAndMessageRoundTrip()
		{
			// Field 4 is written twice to test repeated messages, and field 5 holds ulong.MaxValue
			// to show how an out-of-int value reads back.
			byte[] payload = new SOLNOTECProtoWriter()
				.number(1, 300).text(3, "Kitchen")
				.message(4, new SOLNOTECProtoWriter().number(1, 7))
				.message(4, new SOLNOTECProtoWriter().number(1, 8))
				.number(5, ulong.MaxValue).toArray();
			byte[] data = NarwalFrame.build("device/KEY/ID/status/working_status", payload);
			// The fourth byte, 35, equals the length of the 35-character topic; the third byte is
			// the broadcast marker.
			Assert.Equal(new byte[] { 1, 37, NarwalFrame.cBroadcast, 35 }, data.Take(4));

			NarwalFrame f = NarwalFrame.parse(data);
			Assert.False(f.isAnswer);
			// The second and third slash segments become productKey and deviceId, and shortTopic
			// keeps what follows the third slash.
			Assert.Equal("status/working_status", f.shortTopic);
			Assert.Equal("KEY", f.productKey);
			Assert.Equal("ID", f.deviceId);

			SOLNOTECProto m = f.message();
			Assert.Equal(300, m.integer(1));
			Assert.Equal("Kitchen", m.text(3));
			// message(4) returns the last repeated entry (8), while messages(4) returns every
			// entry in order (7, 8).
			Assert.Equal(8, m.message(4).integer(1));
			Assert.Equal(new[] { 7, 8 }, m.messages(4).Select(x => x.integer(1)));
			Assert.Equal(ulong.MaxValue, m.number(5));
			// number keeps the full unsigned value, while integer reads the same bits as a signed
			// value, so ulong.MaxValue comes back as -1.
			Assert.Equal(-1, m.integer(5));
			// Fields print in stored order, with strings quoted and nested messages in braces, and
			// a repeated field number is printed once per occurrence.
			Assert.Equal("{1: 300, 3: \"Kitchen\", 4: {1: 7}, 4: {1: 8}, 5: 18446744073709551615}", m.ToString());

			// Setting only the third byte to the answer marker flips isAnswer.
			data[2] = NarwalFrame.cAnswer;
			Assert.True(NarwalFrame.parse(data).isAnswer);
		}

		[Fact]
		public void ProtoReadsFixedFieldsAndWrongKinds()
		{
			// 2: fixed32 97.5f, 3: fixed64 5, 4: varint 1
			byte[] data = new byte[] { 0x15 }.Concat(BitConverter.GetBytes(97.5f))
				.Concat(new byte[] { 0x19, 5, 0, 0, 0, 0, 0, 0, 0, 0x20, 1 }).ToArray();
			SOLNOTECProto m = new SOLNOTECProto(data);
			// The fixed32 field reads as a float through single, and the fixed64 field reads as
			// its unsigned value through number.
			Assert.Equal(97.5f, m.single(2));
			Assert.Equal(5ul, m.number(3));
			Assert.True(m.flag(4));
			// Reading varint field 4 as another kind does not throw: single and bytes give null,
			// text gives an empty string, and message gives no fields. The missing field 9 gives 0
			// or null.
			Assert.Null(m.single(4));
			Assert.Null(m.bytes(4));
			Assert.Equal("", m.text(4));
			Assert.Empty(m.message(4).fields);
			Assert.False(m.has(9));
			Assert.Equal(0, m.integer(9));
			Assert.Null(m.single(9));

			SOLNOTECProto t = new SOLNOTECProto(new SOLNOTECProtoWriter().text(1, "abc").toArray());
			// A length-delimited text field read as a number gives 0 and read as a message gives
			// no fields; null input yields an empty message.
			Assert.Equal(0ul, t.number(1));
			Assert.Empty(t.message(1).fields);
			Assert.Empty(new SOLNOTECProto(null).fields);
		}

		[Theory]
		[InlineData(new byte[] { 0x08 })]                // varint cut short
		[InlineData(new byte[] { 0x0a, 0x05, 0x01 })]    // length past the end
		[InlineData(new byte[] { 0x0b })]                // wire type 3
		[InlineData(new byte[] { 0x00, 0x01 })]          // field 0
		[InlineData(new byte[] { 0x15, 0x00, 0x00 })]    // 32-bit cut short
		[InlineData(new byte[] { 0x08, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x01 })] // varint too long
		public void ProtoRejectsBrokenBytes(byte[] data)
		{
			// Each broken input makes tryParse return null and makes the constructor throw
			// FormatException, but a frame carrying it still parses and its message() has no
			// fields.
			Assert.Null(SOLNOTECProto.tryParse(data));
			Assert.Throws<FormatException>(() => new SOLNOTECProto(data));
			Assert.Empty(NarwalFrame.parse(NarwalFrame.build("a/b/c/d", data)).message().fields);
		}

		[Fact]
		public void FrameRejectsWhatIsNoFrame()
		{
			byte[] good = NarwalFrame.build("a/b/c/d", new byte[] { 8, 1 });
			Assert.Null(NarwalFrame.parse(null));
			// Refused as frames: three bytes, a first byte other than 1, and a third byte of 7 in
			// place of a marker.
			Assert.Null(NarwalFrame.parse(new byte[] { 1, 2, 34 }));
			Assert.Null(NarwalFrame.parse(new byte[] { 2 }.Concat(good.Skip(1)).ToArray()));
			Assert.Null(NarwalFrame.parse(good.Take(2).Concat(new byte[] { 7 }).Concat(good.Skip(3)).ToArray()));
			// "a/b/c/d" is 7 characters, so 4 header bytes plus 7 makes 11. Cutting to 6 bytes
			// fails, and cutting to exactly 11 parses with an empty payload.
			Assert.Null(NarwalFrame.parse(good.Take(6).ToArray()));
			Assert.Empty(NarwalFrame.parse(good.Take(11).ToArray()).payload);
			// build throws ArgumentException for an empty topic and for a 254-character one.
			Assert.Throws<ArgumentException>(() => NarwalFrame.build("", null));
			Assert.Throws<ArgumentException>(() => NarwalFrame.build(new string('t', 254), null));
			// With only three segments, shortTopic keeps the whole topic while productKey and
			// deviceId still come from the second and third segments.
			NarwalFrame shortTopic = NarwalFrame.parse(NarwalFrame.build("a/b/c", null));
			Assert.Equal("a/b/c", shortTopic.shortTopic);
			Assert.Equal("b", shortTopic.productKey);
			Assert.Equal("c", shortTopic.deviceId);
		}

		[Fact]
		public void TopicsModelsSubscriptionAndResults()
		{
			// One known product key maps to a model name, and the other two keys give an empty
			// string.
			Assert.Equal("Z10 Pro", NarwalTopics.modelName("IO2773049"));
			Assert.Equal("", NarwalTopics.modelName("IO1262783"));
			Assert.Equal("", NarwalTopics.modelName("nothing"));

			// subscription() holds one field-1 entry per broadcast topic, in order, each with the
			// topic in field 1 and cSubscribeSeconds in field 2.
			SOLNOTECProto s = new SOLNOTECProto(NarwalTopics.subscription());
			Assert.Equal(NarwalTopics.broadcasts, s.messages(1).Select(m => m.text(1)));
			Assert.All(s.messages(1), m => Assert.Equal(NarwalTopics.cSubscribeSeconds, m.integer(2)));

			// result gives 0 for null and for an empty reply. A top-level field 1 of 3 gives
			// cConflict, and a nested message in field 1 gives cSuccess.
			Assert.Equal(0, NarwalRobot.result(null));
			Assert.Equal(NarwalTopics.cConflict, NarwalRobot.result(new SOLNOTECProto(new SOLNOTECProtoWriter().number(1, 3).toArray())));
			Assert.Equal(NarwalTopics.cSuccess, NarwalRobot.result(new SOLNOTECProto(new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().number(2, 9)).toArray())));
			Assert.Equal(0, NarwalRobot.result(new SOLNOTECProto(null)));
		}
	}
}
