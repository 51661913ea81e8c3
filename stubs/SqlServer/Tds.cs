// Stands in for SQL Server: the TDS wire (MS-TDS 2.2.3 packets), a reader for client messages and a
// writer for the server's token stream (tabular result messages, split into packets of the agreed size).
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Packet types and token bytes used here (MS-TDS 2.2.3.1.1, 2.2.7).</summary>
static class Tds
{
	public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E,
		Login7 = 0x10, PreLogin = 0x12;
	public const byte StatusEom = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;
	public const byte TokColMetadata = 0x81, TokRow = 0xD1, TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF,
		TokError = 0xAA, TokEnvChange = 0xE3, TokLoginAck = 0xAD, TokReturnStatus = 0x79, TokReturnValue = 0xAC;
	public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
	public const ushort CmdSelect = 0xC1;
	/// <summary>SQL_Latin1_General_CP1_CI_AS (MS-TDS 2.2.5.1.2): LCID 0x0409, ignore case/kana/width, sort id 52 (code page 1252).</summary>
	public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	public static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
}

/// <summary>Reads whole client messages (all packets up to the one with EOM) and writes server packets.</summary>
sealed class TdsWire
{
	readonly Stream _stream;
	readonly ushort _spid;
	byte _packetId;
	public int PacketSize = 4096;

	public TdsWire(Stream stream, ushort spid) { _stream = stream; _spid = spid; }

	/// <summary>Next message from the client; false at end of stream.</summary>
	public bool ReadMessage(out byte type, out byte status, out byte[] payload)
	{
		type = 0; status = 0; payload = null;
		var body = new MemoryStream();
		var header = new byte[8];
		bool first = true;
		while (true)
		{
			if (!ReadExactly(header)) return false;
			int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
			if (length < 8) throw new IOException("bad TDS packet length");
			if (first) { type = header[0]; status = header[1]; first = false; }
			var data = new byte[length - 8];
			if (!ReadExactly(data)) return false;
			body.Write(data);
			if ((header[1] & Tds.StatusEom) != 0) break;
		}
		payload = body.ToArray();
		return true;
	}

	bool ReadExactly(byte[] buffer)
	{
		int read = 0;
		while (read < buffer.Length)
		{
			int n = _stream.Read(buffer, read, buffer.Length - read);
			if (n == 0) return false;
			read += n;
		}
		return true;
	}

	public void WritePacket(ReadOnlySpan<byte> data, bool eom)
	{
		var packet = new byte[data.Length + 8];
		packet[0] = Tds.Reply;
		packet[1] = eom ? Tds.StatusEom : (byte)0;
		BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
		BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), _spid);
		packet[6] = ++_packetId;
		data.CopyTo(packet.AsSpan(8));
		_stream.Write(packet);
		if (eom) _stream.Flush();
	}
}

/// <summary>Reads the little-endian fields of one client message.</summary>
sealed class PayloadReader
{
	readonly byte[] _b;
	public int Pos;
	public PayloadReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }
	public int Length => _b.Length;
	public bool AtEnd => Pos >= _b.Length;
	public byte Peek() => _b[Pos];
	public byte U8() => _b[Pos++];
	public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Pos)); Pos += 2; return v; }
	public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
	public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
	public byte[] Bytes(int n) { var v = _b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
	public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
	public string BVarChar() => Ucs2(U8());
	public string UsVarChar() => Ucs2(U16());

	/// <summary>A PLP value (MS-TDS 2.2.5.2.3): null for PLP NULL.</summary>
	public byte[] Plp()
	{
		if (U64() == ulong.MaxValue) return null;
		var ms = new MemoryStream();
		for (int n = I32(); n != 0; n = I32()) ms.Write(Bytes(n));
		return ms.ToArray();
	}

	/// <summary>Skips ALL_HEADERS (MS-TDS 2.2.5.3) at the start of batch, RPC and transaction-manager requests.</summary>
	public void SkipAllHeaders()
	{
		int total = BinaryPrimitives.ReadInt32LittleEndian(_b.AsSpan(Pos));
		if (total >= 4 && Pos + total <= _b.Length) Pos += total;
	}
}

/// <summary>Builds the server's token stream and sends it in packets as it grows.</summary>
sealed class TokenWriter
{
	readonly TdsWire _wire;
	readonly MemoryStream _buf = new();
	public TokenWriter(TdsWire wire) { _wire = wire; }

	public void U8(int v) => _buf.WriteByte((byte)v);
	public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); _buf.Write(s); }
	public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _buf.Write(s); }
	public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); _buf.Write(s); }
	public void Bytes(ReadOnlySpan<byte> b) => _buf.Write(b);
	public void Ucs2(string s) => _buf.Write(Encoding.Unicode.GetBytes(s));
	public void BVarChar(string s) { s = Clip(s, 255); U8(s.Length); Ucs2(s); }
	public void UsVarChar(string s) { s = Clip(s, 4000); U16(s.Length); Ucs2(s); }
	static string Clip(string s, int max) => (s ?? "").Length > max ? s.Substring(0, max) : s ?? "";

	public void Done(byte token, ushort status, ushort curCmd, long count)
	{
		U8(token); U16(status); U16(curCmd); I64(count);
	}

	public void EnvChange(byte type, string newValue, string oldValue)
	{
		U8(Tds.TokEnvChange); U16(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
		U8(type); BVarChar(newValue); BVarChar(oldValue);
	}

	public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
	{
		U8(Tds.TokEnvChange); U16(1 + 1 + newValue.Length + 1 + oldValue.Length);
		U8(type); U8(newValue.Length); Bytes(newValue); U8(oldValue.Length); Bytes(oldValue);
	}

	/// <summary>ERROR token (MS-TDS 2.2.7.10).</summary>
	public void Error(int number, byte state, byte severity, string message, string server, string proc, int line)
	{
		message = Clip(message, 4000); server = Clip(server, 128); proc = Clip(proc, 128);
		U8(Tds.TokError);
		U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + proc.Length * 2 + 4);
		I32(number); U8(state); U8(severity); UsVarChar(message); BVarChar(server); BVarChar(proc); I32(line);
	}

	/// <summary>Sends every full packet collected so far; with end, also the rest as the last packet.</summary>
	public void Flush(bool end)
	{
		int max = _wire.PacketSize - 8;
		byte[] data = _buf.GetBuffer();
		int len = (int)_buf.Length, pos = 0;
		while (len - pos > max || (end && len - pos == max))
		{
			_wire.WritePacket(data.AsSpan(pos, max), end && len - pos == max);
			pos += max;
		}
		if (end && pos < len || end && len == 0) { _wire.WritePacket(data.AsSpan(pos, len - pos), true); pos = len; }
		var rest = data.AsSpan(pos, len - pos).ToArray();
		_buf.SetLength(0);
		_buf.Write(rest);
	}

	/// <summary>Drops what has not been sent yet (a failed login answer is written from scratch).</summary>
	public void Discard() => _buf.SetLength(0);
}
