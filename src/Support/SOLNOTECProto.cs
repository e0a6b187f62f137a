using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// One protocol-buffers message as read from the wire. A field read as the wrong kind, or
	/// absent, gives 0, false, an empty text or an empty message; when a field repeats, the last
	/// occurrence counts, except in messages().
	/// </summary>
	public class SOLNOTECProto
	{
		public const int cVarint			= 0;
		public const int cFixed64			= 1;
		public const int cLength			= 2;
		public const int cFixed32			= 5;

		/// <summary>
		/// The fields in the order they were read: the number, the wire type, the value of a
		/// numeric field and the bytes of a length-delimited one.
		/// </summary>
		public List<(int number, int wire, ulong value, byte[] data)> fields { get; } = new List<(int number, int wire, ulong value, byte[] data)>();

		/// <summary>
		/// Parses the bytes given; null gives an empty message. Throws FormatException when they do
		/// not parse.
		/// </summary>
		public SOLNOTECProto(byte[] data)
		{
			int p = 0;

			while (data != null && p < data.Length)
			{
				ulong key = varint(data, ref p);
				int wire = (int)(key & 7);

				if ((key >> 3) == 0 || (key >> 3) > int.MaxValue)
				{
					throw new FormatException("Field number -> " + (key >> 3));
				}

				int number = (int)(key >> 3);

				switch (wire)
				{
					case cVarint:
						fields.Add((number, wire, varint(data, ref p), null));
						break;

					case cFixed64:
						need(data, p, 8);
						fields.Add((number, wire, BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(p, 8)), null));
						p += 8;
						break;

					case cFixed32:
						need(data, p, 4);
						fields.Add((number, wire, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(p, 4)), null));
						p += 4;
						break;

					case cLength:
						ulong length = varint(data, ref p);
						if (length > (ulong)(data.Length - p))
						{
							throw new FormatException("Length " + length + " past the end at " + p);
						}

						fields.Add((number, wire, length, data.AsSpan(p, (int)length).ToArray()));
						p += (int)length;
						break;

					default:
						throw new FormatException("Wire type -> " + wire);
				}
			}
		}

		/// <summary>
		/// The message parsed, or null when the bytes do not parse.
		/// </summary>
		public static SOLNOTECProto tryParse(byte[] data)
		{
			try
			{
				return new SOLNOTECProto(data);
			}
			catch (FormatException)
			{
				return null;
			}
		}

		public bool has(int n)
		{
			return fields.Any(f => f.number == n);
		}

		/// <summary>
		/// The value of a varint, 64-bit or 32-bit field.
		/// </summary>
		public ulong number(int n)
		{
			int i = fields.FindLastIndex(f => f.number == n);

			return i < 0 || fields[i].wire == cLength ? 0 : fields[i].value;
		}

		public int integer(int n)
		{
			return (int)number(n);
		}

		public bool flag(int n)
		{
			return number(n) != 0;
		}

		/// <summary>
		/// A float from a 32-bit field, null when there is none.
		/// </summary>
		public float? single(int n)
		{
			int i = fields.FindLastIndex(f => f.number == n);

			return i < 0 || fields[i].wire != cFixed32 ? (float?)null : BitConverter.Int32BitsToSingle((int)fields[i].value);
		}

		/// <summary>
		/// The bytes of a length-delimited field, null when the field is absent or not
		/// length-delimited.
		/// </summary>
		public byte[] bytes(int n)
		{
			int i = fields.FindLastIndex(f => f.number == n);

			return i < 0 ? null : fields[i].data;
		}

		public string text(int n)
		{
			byte[] b = bytes(n);

			return b == null ? string.Empty : Encoding.UTF8.GetString(b);
		}

		/// <summary>
		/// The field parsed as a message; never null.
		/// </summary>
		public SOLNOTECProto message(int n)
		{
			return tryParse(bytes(n)) ?? new SOLNOTECProto(null);
		}

		/// <summary>
		/// Every occurrence of the field, each parsed as message() parses one.
		/// </summary>
		public List<SOLNOTECProto> messages(int n)
		{
			return fields.Where(f => f.number == n).Select(f => tryParse(f.data) ?? new SOLNOTECProto(null)).ToList();
		}

		/// <summary>
		/// One line such as {1: 5, 2: 97.5f, 3: "Kitchen", 4: {1: 2}}.
		/// </summary>
		public override string ToString()
		{
			return "{" + string.Join(", ", fields.Select(f => f.number + ": " + dump(f))) + "}";
		}

		private static string dump((int number, int wire, ulong value, byte[] data) f)
		{
			if (f.wire == cFixed32)
			{
				return BitConverter.Int32BitsToSingle((int)f.value) + "f";
			}

			if (f.wire != cLength)
			{
				return f.value.ToString();
			}

			string t = Encoding.UTF8.GetString(f.data);

			// Text first: a nested message almost always holds a byte below a space.
			if (!t.Any(c => char.IsControl(c) || c == '\uFFFD'))
			{
				return "\"" + t + "\"";
			}

			SOLNOTECProto m = tryParse(f.data);

			return m != null ? m.ToString() : "0x" + Convert.ToHexString(f.data);
		}

		private static ulong varint(byte[] data, ref int p)
		{
			ulong v = 0;

			for (int shift = 0; shift < 64; shift += 7)
			{
				need(data, p, 1);

				byte b = data[p++];
				v |= (ulong)(b & 0x7f) << shift;

				if ((b & 0x80) == 0)
				{
					return v;
				}
			}

			throw new FormatException("Varint longer than ten bytes at " + p);
		}

		private static void need(byte[] data, int p, int count)
		{
			if (data.Length - p < count)
			{
				throw new FormatException("Message ends at " + data.Length + ", " + count + " more bytes wanted at " + p);
			}
		}
	}
}
