using System;
using System.Text;

using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// One frame as exchanged with a Narwal robot: a type byte, a length byte, a kind byte that tells a
	/// broadcast from an answer, the topic length, the topic and the payload.
	/// </summary>
	public class NarwalFrame
	{
		public const byte cType				= 1;
		public const byte cBroadcast		= 34;
		public const byte cAnswer			= 42;

		public string topic					{ get; private set; } = string.Empty;
		public byte[] payload				{ get; private set; } = new byte[0];
		/// <summary>
		/// True when the frame answers a request.
		/// </summary>
		public bool isAnswer				{ get; private set; } = false;

		public NarwalFrame()
		{
		}

		/// <summary>
		/// The topic without its first three parts.
		/// </summary>
		public string shortTopic
		{
			// For example "a/b/c/d/e" gives "d/e".
			get
			{
				string[] s = topic.Split(new char[]{ '/' });
				if (s.Length < 4)
				{
					return topic;
				}

				return string.Join("/", s, 3, s.Length - 3);
			}
		}

		/// <summary>
		/// The second part of the topic.
		/// </summary>
		public string productKey
		{
			get
			{
				string[] s = topic.Split(new char[]{ '/' });
				if (s.Length < 3)
				{
					return string.Empty;
				}

				return s[1];
			}
		}

		/// <summary>
		/// The third part of the topic.
		/// </summary>
		public string deviceId
		{
			get
			{
				string[] s = topic.Split(new char[]{ '/' });
				if (s.Length < 3)
				{
					return string.Empty;
				}

				return s[2];
			}
		}

		/// <summary>
		/// Parses one frame from the bytes given, null when they do not hold a whole broadcast or answer.
		/// </summary>
		public static NarwalFrame parse(byte[] data)
		{
			if (data == null || data.Length < 4)
			{
				return null;
			}

			// data[1] is not checked, and any payload length is accepted.
			if (data[0] != cType || (data[2] != cBroadcast && data[2] != cAnswer))
			{
				return null;
			}

			// The topic length is a single byte, so a topic is at most 255 bytes.
			byte l = data[3];
			if (data.Length < 4 + l)
			{
				return null;
			}

			try
			{
				NarwalFrame f = new NarwalFrame();

				f.topic = Encoding.UTF8.GetString(data, 4, l);
				f.isAnswer = data[2] == cAnswer;
				// Everything after the topic is payload; it may be empty.
				f.payload = new byte[data.Length - 4 - l];

				Buffer.BlockCopy(data, 4 + l, f.payload, 0, f.payload.Length);

				return f;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Builds a broadcast frame for the topic and payload given.
		/// </summary>
		public static byte[] build(string topic, byte[] payload)
		{
			byte[] t = Encoding.UTF8.GetBytes(topic ?? string.Empty);
			// Capped at 253 so that the length plus 2, stored in byte 1, still fits in a byte: 253
			// + 2 = 255.
			if (t.Length == 0 || t.Length > 253)
			{
				throw new ArgumentException("Topic length -> " + t.Length);
			}

			payload = payload ?? new byte[0];

			byte[] b = new byte[4 + t.Length + payload.Length];

			b[0] = cType;
			// For a 10-byte topic the header is 1, 12, 34, 10.
			b[1] = (byte)(t.Length + 2);
			b[2] = cBroadcast;
			b[3] = (byte)t.Length;

			Buffer.BlockCopy(t, 0, b, 4, t.Length);
			Buffer.BlockCopy(payload, 0, b, 4 + t.Length, payload.Length);

			return b;
		}

		/// <summary>
		/// The payload parsed, or an empty message when it does not parse.
		/// </summary>
		public SOLNOTECProto message()
		{
			// Never returns null, so callers need no check.
			return SOLNOTECProto.tryParse(payload) ?? new SOLNOTECProto(null);
		}
	}
}
