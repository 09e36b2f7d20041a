// Part of the SQL Server stand-in (see Program.cs): writes the TDS tokens of a response.
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

class TokenWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS

    readonly MemoryStream _stream = new();
    readonly BinaryWriter _out;

    public TokenWriter()
    {
        _out = new BinaryWriter(_stream, Encoding.Unicode);
    }

    public byte[] ToArray() => _stream.ToArray();

    public TokenWriter Byte(byte value) { _out.Write(value); return this; }
    public TokenWriter UShort(int value) { _out.Write((ushort)value); return this; }
    public TokenWriter Int(int value) { _out.Write(value); return this; }
    public TokenWriter Bytes(byte[] value) { _out.Write(value); return this; }
    public TokenWriter BVarChar(string value) { _out.Write((byte)value.Length); _out.Write(Encoding.Unicode.GetBytes(value)); return this; }
    public TokenWriter UsVarChar(string value) { UShort(value.Length); _out.Write(Encoding.Unicode.GetBytes(value)); return this; }

    /// <summary>ENVCHANGE with a new value and an empty old one.</summary>
    public void EnvChange(byte type, byte[] value, int length)
    {
        Byte(0xE3).UShort(value.Length + 3).Byte(type).Byte((byte)length).Bytes(value).Byte(0);
    }

    public void Error(int number, byte severity, string message)
    {
        Byte(0xAA).UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4).Int(number).Byte(1).Byte(severity).UsVarChar(message).BVarChar("").BVarChar("").Int(0);
    }

    public TokenWriter Done(byte token, ushort status, long rows)
    {
        Byte(token).UShort(status).UShort(0xC1);
        _out.Write(rows);
        return this;
    }

    /// <summary>
    /// COLMETADATA and ROW tokens: int, bigint, decimal (at the largest scale of its values), date
    /// and bit columns in their own types, all else as NVARCHAR text.
    /// </summary>
    public void Result(string[] names, Type[] types, List<object[]> rows)
    {
        var scales = new byte[types.Length];
        foreach (var row in rows)
            for (int i = 0; i < row.Length; i++)
                if (row[i] is decimal d)
                    scales[i] = Math.Max(scales[i], d.Scale);

        Byte(0x81).UShort(names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            Int(0).UShort(0x0001);
            if (types[i] == typeof(int) || types[i] == typeof(short)) Byte(0x26).Byte(4);
            else if (types[i] == typeof(long)) Byte(0x26).Byte(8);
            else if (types[i] == typeof(decimal)) Byte(0x6A).Byte(17).Byte(38).Byte(scales[i]);
            else if (types[i] == typeof(DateTime)) Byte(0x28);
            else if (types[i] == typeof(bool)) Byte(0x68).Byte(1);
            else Byte(0xE7).UShort(8000).Bytes(Collation);
            BVarChar(names[i]);
        }

        foreach (var row in rows)
        {
            Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                var value = row[i];
                bool isNull = value == null || value is DBNull;
                if (types[i] == typeof(int) || types[i] == typeof(short)) { if (isNull) Byte(0); else Byte(4).Int(Convert.ToInt32(value)); }
                else if (types[i] == typeof(long)) { if (isNull) Byte(0); else { Byte(8); _out.Write((long)value); } }
                else if (types[i] == typeof(decimal)) { if (isNull) Byte(0); else Decimal((decimal)value, scales[i]); }
                else if (types[i] == typeof(DateTime)) { if (isNull) Byte(0); else { var days = (int)((DateTime)value - DateTime.MinValue).TotalDays; Byte(3).UShort(days & 0xFFFF).Byte((byte)(days >> 16)); } }
                else if (types[i] == typeof(bool)) { if (isNull) Byte(0); else Byte(1).Byte((bool)value ? (byte)1 : (byte)0); }
                else if (isNull) UShort(0xFFFF);
                else { var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); UShort(2 * text.Length).Bytes(Encoding.Unicode.GetBytes(text)); }
            }
        }
    }

    /// <summary>DECIMALN value: sign, then the unscaled magnitude in 16 bytes, little-endian.</summary>
    void Decimal(decimal value, byte scale)
    {
        var bits = decimal.GetBits(value);
        var magnitude = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0])
            * BigInteger.Pow(10, scale - value.Scale);
        var bytes = new byte[16];
        magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
        Byte(17).Byte(value < 0 ? (byte)0 : (byte)1).Bytes(bytes);
    }
}
