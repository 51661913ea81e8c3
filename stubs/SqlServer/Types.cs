// Stands in for SQL Server: TDS data types both ways (MS-TDS 2.2.5.4-2.2.5.5): TYPE_INFO and values of
// RPC parameters into .NET values for MariaDB, and MariaDB result columns into nullable TDS column types.
using System.Buffers.Binary;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

/// <summary>A TDS TYPE_INFO: type byte, maximum length (0xFFFF = PLP for the USHORTLEN types), precision, scale, collation.</summary>
sealed class TypeInfo
{
	public byte Type;
	public int MaxLen;
	public byte Precision, Scale;
	public byte[] Collation;

	public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F, DecimalN = 0x6A, NumericN = 0x6C,
		NVarChar = 0xE7, NChar = 0xEF, BigVarChar = 0xA7, BigChar = 0xAF, BigVarBinary = 0xA5, BigBinary = 0xAD,
		Guid = 0x24, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B, Variant = 0x62,
		Text = 0x23, NText = 0x63, Image = 0x22, Xml = 0xF1;

	public static TypeInfo Of(byte type, int maxLen, byte precision = 0, byte scale = 0) =>
		new() { Type = type, MaxLen = maxLen, Precision = precision, Scale = scale };

	/// <summary>Length of the fixed-length types (MS-TDS 2.2.5.4.1), -1 for the others.</summary>
	static int FixedLength(byte type) => type switch
	{
		0x1F => 0, 0x30 or 0x32 => 1, 0x34 => 2, 0x38 or 0x3A or 0x3B or 0x7A => 4, 0x7F or 0x3C or 0x3D or 0x3E => 8, _ => -1,
	};

	bool IsPlp => Type == Xml || MaxLen == 0xFFFF && Type is NVarChar or NChar or BigVarChar or BigChar or BigVarBinary or BigBinary;

	#region client -> stand-in
	public static TypeInfo Read(PayloadReader r)
	{
		var t = new TypeInfo { Type = r.U8() };
		int fixedLength = FixedLength(t.Type);
		if (fixedLength >= 0) { t.MaxLen = fixedLength; return t; }
		switch (t.Type)
		{
			case Guid: case IntN: case BitN: case FltN: case MoneyN: case DateTimeN: t.MaxLen = r.U8(); break;
			case 0x37: case 0x3F: case DecimalN: case NumericN: t.MaxLen = r.U8(); t.Precision = r.U8(); t.Scale = r.U8(); break;
			case DateN: break;
			case TimeN: case DateTime2N: case DateTimeOffsetN: t.Scale = r.U8(); break;
			case BigVarBinary: case BigBinary: t.MaxLen = r.U16(); break;
			case BigVarChar: case BigChar: case NVarChar: case NChar: t.MaxLen = r.U16(); t.Collation = r.Bytes(5); break;
			case Image: case Variant: t.MaxLen = r.I32(); break;
			case Text: case NText: t.MaxLen = r.I32(); t.Collation = r.Bytes(5); break;
			case Xml: if (r.U8() != 0) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); } break;
			// Table-valued and CLR user-defined parameters, which SQL Server accepts, are rejected
			// here with this exception.
			default: throw new NotSupportedException($"TDS type 0x{t.Type:X2} is not supported by the SQL Server stand-in");
		}
		return t;
	}

	/// <summary>Reads one value of this type: DBNull.Value for NULL.</summary>
	public object ReadValue(PayloadReader r)
	{
		byte[] data;
		int fixedLength = FixedLength(Type);
		if (fixedLength >= 0) data = r.Bytes(fixedLength);
		else if (IsPlp) data = r.Plp();
		else if (Type is BigVarBinary or BigBinary or BigVarChar or BigChar or NVarChar or NChar)
		{
			int n = r.U16();
			data = n == 0xFFFF ? null : r.Bytes(n);
		}
		else if (Type is Image or Text or NText or Variant)
		{
			int n = r.I32();
			data = n == -1 || n == 0 && Type == Variant ? null : r.Bytes(n);
		}
		else
		{
			int n = r.U8();
			data = n == 0 ? null : r.Bytes(n);
		}
		return data == null || Type == 0x1F ? DBNull.Value : Decode(data);
	}

	object Decode(byte[] d)
	{
		switch (Type)
		{
			case 0x32: case BitN: return d[0] != 0;
			case 0x30: case 0x34: case 0x38: case 0x7F: case IntN:
				return d.Length switch
				{
					1 => d[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(d), 4 => BinaryPrimitives.ReadInt32LittleEndian(d),
					_ => BinaryPrimitives.ReadInt64LittleEndian(d),
				};
			case 0x3B: case 0x3E: case FltN:
				return d.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(d) : BinaryPrimitives.ReadDoubleLittleEndian(d);
			case 0x3C: case 0x7A: case MoneyN:
				long money = d.Length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(d)
					: (long)BinaryPrimitives.ReadInt32LittleEndian(d) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4));
				return money / 10000m;
			case 0x3A: case 0x3D: case DateTimeN:
				if (d.Length == 4)
					return new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(d))
						.AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(2)));
				return new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(d))
					.AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)) * (TimeSpan.TicksPerSecond / 300.0)));
			case 0x37: case 0x3F: case DecimalN: case NumericN:
				var bits = new int[4];
				for (int i = 0; i < (d.Length - 1) / 4; i++) bits[i] = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(1 + 4 * i));
				var sd = new SqlDecimal(Math.Max(Precision, (byte)1), Scale, d[0] == 1, bits);
				try { return sd.Value; } catch (OverflowException) { return sd.ToString(); }
			case DateN: return DateFrom(d, 0);
			case TimeN: return TimeFrom(d, d.Length, Scale);
			case DateTime2N: return DateFrom(d, d.Length - 3).Add(TimeFrom(d, d.Length - 3, Scale));
			case DateTimeOffsetN:
				var utc = DateFrom(d, d.Length - 5).Add(TimeFrom(d, d.Length - 5, Scale));
				var offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(d.Length - 2)));
				return new DateTimeOffset(utc.Add(offset), offset);
			case Guid: return new Guid(d).ToString();
			case NVarChar: case NChar: case NText: case Xml: return Encoding.Unicode.GetString(d);
			case BigVarChar: case BigChar: case Text: return Tds.Ansi.GetString(d);
			case BigVarBinary: case BigBinary: case Image: return d;
			case Variant:
				// sql_variant (MS-TDS 2.2.5.5.4): base type, property byte count, properties, data
				var inner = new TypeInfo { Type = d[0] };
				int props = d[1];
				if (inner.Type is 0x37 or 0x3F or DecimalN or NumericN) { inner.Precision = d[2]; inner.Scale = d[3]; }
				else if (inner.Type is TimeN or DateTime2N or DateTimeOffsetN) inner.Scale = d[2];
				return inner.Decode(d.AsSpan(2 + props).ToArray());
			default: throw new NotSupportedException($"TDS type 0x{Type:X2} is not supported by the SQL Server stand-in");
		}
	}

	static DateTime DateFrom(byte[] d, int at) => new DateTime(1, 1, 1).AddDays(d[at] | d[at + 1] << 8 | d[at + 2] << 16);

	static TimeSpan TimeFrom(byte[] d, int length, int scale)
	{
		long units = 0;
		for (int i = length - 1; i >= 0; i--) units = units << 8 | d[i];
		for (int i = scale; i < 7; i++) units *= 10;
		return TimeSpan.FromTicks(units);
	}
	#endregion

	#region stand-in -> client
	/// <summary>The nullable type a RETURNVALUE uses for a parameter the client sent with this type.</summary>
	public TypeInfo ForReturn() => Type switch
	{
		0x30 or 0x34 or 0x38 or 0x7F => Of(IntN, MaxLen),
		0x32 => Of(BitN, 1),
		0x3B or 0x3E => Of(FltN, MaxLen),
		0x3A or 0x3D => Of(DateTimeN, MaxLen),
		0x37 or 0x3F => Of(DecimalN, 17, Precision, Scale),
		0x3C or 0x7A or MoneyN => Of(DecimalN, 17, 19, 4),
		DateN or DateTime2N or DateTimeOffsetN => Of(DateTimeN, 8),
		IntN or BitN or FltN or DateTimeN or DecimalN or NumericN or NVarChar or BigVarChar or BigVarBinary => this,
		NChar => Of(NVarChar, MaxLen), BigChar => Of(BigVarChar, MaxLen), BigBinary => Of(BigVarBinary, MaxLen),
		_ => Of(NVarChar, 0xFFFF),
	};

	/// <summary>The TDS column type for a MariaDB result column (always written as nullable).</summary>
	public static TypeInfo ForColumn(DbColumn column)
	{
		Type type = column.DataType ?? typeof(string);
		int size = column.ColumnSize ?? 0;
		if (type == typeof(bool)) return Of(BitN, 1);
		if (column is MySqlDbColumn my && my.ProviderType == MySqlDbType.Bit && size == 1) return Of(BitN, 1);
		if (type == typeof(sbyte) || type == typeof(byte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int))
			return Of(IntN, 4);
		if (type == typeof(uint) || type == typeof(long) || type == typeof(ulong)) return Of(IntN, 8);
		if (type == typeof(decimal))
		{
			byte precision = (byte)Math.Clamp(column.NumericPrecision ?? 38, 1, 38);
			return Of(DecimalN, 17, precision, (byte)Math.Clamp(column.NumericScale ?? 0, 0, precision));
		}
		if (type == typeof(double) || type == typeof(float)) return Of(FltN, 8);
		// Every DateTime or DateTimeOffset column goes out as the legacy datetime type, so
		// fractions round to 1/300 second, offsets are dropped and earlier dates are raised to the
		// lower bound in WriteValue; SQL Server sends date, datetime2 and datetimeoffset columns
		// with their own types.
		if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return Of(DateTimeN, 8);
		if (type == typeof(byte[])) return Of(BigVarBinary, size > 0 && size <= 8000 ? 8000 : 0xFFFF);
		// Every other column, TIME values read as TimeSpan among them, is sent as NVARCHAR text;
		// SQL Server sends varchar columns as non-Unicode text and time columns with the time
		// type.
		return Of(NVarChar, size > 0 && size <= 4000 ? 8000 : 0xFFFF);
	}

	public void WriteTypeInfo(TokenWriter w)
	{
		w.U8(Type);
		switch (Type)
		{
			case IntN: case BitN: case FltN: case DateTimeN: w.U8(MaxLen); break;
			case DecimalN: case NumericN: w.U8(17); w.U8(Precision); w.U8(Scale); break;
			case BigVarBinary: w.U16(MaxLen); break;
			case NVarChar: case BigVarChar: w.U16(MaxLen); w.Bytes(Collation ?? Tds.Collation); break;
			default: throw new InvalidOperationException($"cannot write TDS type 0x{Type:X2}");
		}
	}

	/// <summary>Writes a value of this (nullable) type, converting it from whatever MariaDB returned.</summary>
	public void WriteValue(TokenWriter w, object v)
	{
		bool isNull = v == null || v is DBNull;
		switch (Type)
		{
			case IntN:
				if (isNull) { w.U8(0); break; }
				long l = ToInt64(v);
				w.U8(MaxLen);
				for (int i = 0; i < MaxLen; i++) w.U8((int)(l >> (8 * i)));
				break;
			case BitN:
				if (isNull) w.U8(0); else { w.U8(1); w.U8(ToBoolean(v) ? 1 : 0); }
				break;
			case FltN:
				if (isNull) w.U8(0);
				else if (MaxLen == 4) { w.U8(4); w.I32(BitConverter.SingleToInt32Bits(Convert.ToSingle(ToDecimalOrDouble(v)))); }
				else { w.U8(8); w.I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(ToDecimalOrDouble(v)))); }
				break;
			case DateTimeN:
				if (isNull) { w.U8(0); break; }
				DateTime d = ToDateTime(v);
				if (d < new DateTime(1753, 1, 1)) d = new DateTime(1753, 1, 1);
				int days = (d.Date - new DateTime(1900, 1, 1)).Days;
				if (MaxLen == 4) { w.U8(4); w.U16(days); w.U16((int)(d - d.Date).TotalMinutes); break; }
				long ticks = Math.Min((long)Math.Round((d - d.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond), 300L * 86400 - 1);
				w.U8(8); w.I32(days); w.I32((int)ticks);
				break;
			case DecimalN: case NumericN:
				if (isNull) { w.U8(0); break; }
				var sd = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(ToDecimalOrDouble(v))), Precision, Scale);
				w.U8(17); w.U8(sd.IsPositive ? 1 : 0);
				foreach (int part in sd.Data) w.I32(part);
				break;
			case NVarChar: case BigVarChar: case BigVarBinary:
				byte[] bytes = isNull ? null
					: Type == BigVarBinary ? (v as byte[] ?? Encoding.UTF8.GetBytes(ToText(v)))
					: Type == NVarChar ? Encoding.Unicode.GetBytes(ToText(v)) : Tds.Ansi.GetBytes(ToText(v));
				if (MaxLen == 0xFFFF)
				{
					if (bytes == null) { w.I64(-1); break; }
					w.I64(bytes.Length);
					if (bytes.Length > 0) { w.I32(bytes.Length); w.Bytes(bytes); }
					w.I32(0);
				}
				else if (bytes == null) w.U16(0xFFFF);
				else
				{
					int n = Math.Min(bytes.Length, MaxLen) & (Type == NVarChar ? ~1 : ~0);
					w.U16(n); w.Bytes(bytes.AsSpan(0, n));
				}
				break;
			default: throw new InvalidOperationException($"cannot write TDS type 0x{Type:X2}");
		}
	}
	#endregion

	#region conversions of MariaDB values
	static object ToDecimalOrDouble(object v) => v switch
	{
		bool b => b ? 1m : 0m,
		string s => decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m
			: double.Parse(s, CultureInfo.InvariantCulture),
		byte[] b => ToDecimalOrDouble(Encoding.UTF8.GetString(b)),
		_ => v,
	};

	static long ToInt64(object v) => v switch
	{
		ulong u => unchecked((long)u),
		double or float => (long)Math.Truncate(Convert.ToDouble(v)),
		_ => (long)Math.Truncate(Convert.ToDecimal(ToDecimalOrDouble(v))),
	};

	static bool ToBoolean(object v) => v switch
	{
		bool b => b,
		string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) && m != 0,
		byte[] b => ToBoolean(Encoding.UTF8.GetString(b)),
		_ => Convert.ToDouble(v) != 0,
	};

	static DateTime ToDateTime(object v) => v switch
	{
		DateTime d => d,
		DateTimeOffset o => o.DateTime,
		byte[] b => DateTime.Parse(Encoding.UTF8.GetString(b), CultureInfo.InvariantCulture),
		_ => DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture),
	};

	static string ToText(object v) => v switch
	{
		string s => s,
		byte[] b => Encoding.UTF8.GetString(b),
		DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
		_ => Convert.ToString(v, CultureInfo.InvariantCulture),
	};
	#endregion
}
