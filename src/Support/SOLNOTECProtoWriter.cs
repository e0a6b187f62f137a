/*
 * Builds one protocol-buffers message in a memory stream. Each public call appends a field key,
 * which is the field number shifted left three bits and or-ed with the wire type, followed by the
 * value, and returns the writer so calls chain. message copies the inner writer's bytes at the
 * time of the call, so later writes to the inner writer do not reach the parent.
 */
using System.IO;
using System.Text;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Writes one protocol-buffers message, field by field, in the order the calls come.
	/// </summary>
	public class SOLNOTECProtoWriter
	{
		private readonly MemoryStream _data = new MemoryStream();

		/// <summary>
		/// A varint field.
		/// </summary>
		public SOLNOTECProtoWriter number(int field, ulong value)
		{
			varint((ulong)field << 3 | SOLNOTECProto.cVarint);
			varint(value);
			return this;
		}

		public SOLNOTECProtoWriter text(int field, string value)
		{
			// A null value is written as an empty field, not skipped.
			return bytes(field, Encoding.UTF8.GetBytes(value ?? string.Empty));
		}

		public SOLNOTECProtoWriter message(int field, SOLNOTECProtoWriter value)
		{
			return bytes(field, value.toArray());
		}

		public byte[] toArray()
		{
			return _data.ToArray();
		}

		private SOLNOTECProtoWriter bytes(int field, byte[] value)
		{
			varint((ulong)field << 3 | SOLNOTECProto.cLength);
			varint((ulong)value.Length);
			_data.Write(value, 0, value.Length);
			return this;
		}

		private void varint(ulong value)
		{
			while (value >= 0x80)
			{
				// Seven bits go into each byte, lowest first, with the high bit set on every byte
				// but the last; 300 gives 0xAC 0x02.
				_data.WriteByte((byte)(value | 0x80));
				value >>= 7;
			}

			_data.WriteByte((byte)value);
		}
	}
}
