// Stand-in for HslCommunication.Profinet.Siemens.SiemensS7Net (the library is not served here).
// No socket is opened: each client talks to an in-memory S7 device, one per IP address and port,
// whose M, I, Q and DB areas hold what was written, big-endian as on an S7 CPU, strings as S7
// STRING (two length bytes, then the characters); memory never written reads as zero. Calls
// before ConnectServer or after ConnectClose fail.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace HslCommunication.Profinet.Siemens
{
    public enum SiemensPLCS
    {
        S1200 = 1,
        S300 = 2,
        S400 = 3,
        S1500 = 4,
        S200Smart = 5
    }

    public class SiemensS7Net
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte[]>> Devices = new();
        /// <summary>
        /// Only M, I, Q and DBn addresses parse here, and others fail with code -2; the real
        /// library also accepts areas such as V, T and C.
        /// </summary>
        private static readonly Regex AddressPattern = new(
            @"^(?:(?<area>[MIQ])|(?<area>DB\d+)\.(?:DB[XBWD])?)(?<byte>\d+)(?:\.(?<bit>[0-7]))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private ConcurrentDictionary<string, byte[]>? _memory;

        public SiemensS7Net(SiemensPLCS siemens) => PlcType = siemens;

        /// <summary>
        /// PlcType, Rack and Slot are only stored in this stub, while the real client uses them in
        /// its S7 connection handshake.
        /// </summary>
        public SiemensPLCS PlcType { get; }
        public string IpAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 102;
        public byte Rack { get; set; }
        public byte Slot { get; set; }
        /// <summary>
        /// Both timeouts are ignored here because no socket is opened; the real client applies them
        /// to connecting and to waiting for replies.
        /// </summary>
        public int ConnectTimeOut { get; set; } = 10000;
        public int ReceiveTimeOut { get; set; } = 5000;

        public OperateResult ConnectServer()
        {
            if (string.IsNullOrWhiteSpace(IpAddress))
                return new OperateResult(-1, "IP address is empty");
            _memory = Devices.GetOrAdd($"{IpAddress}:{Port}", _ => new ConcurrentDictionary<string, byte[]>());
            return OperateResult.CreateSuccessResult();
        }

        public OperateResult ConnectClose()
        {
            _memory = null;
            return OperateResult.CreateSuccessResult();
        }

        public OperateResult<byte[]> Read(string address, ushort length) => Access(address, length, null);

        public OperateResult Write(string address, byte[] value) => Access(address, value.Length, value);

        public OperateResult<bool> ReadBool(string address)
        {
            var location = Parse(address);
            if (location == null) return new OperateResult<bool>(-2, $"Address not supported: {address}");
            var read = Read(address, 1);
            if (!read.IsSuccess) return new OperateResult<bool>(read.ErrorCode, read.Message);
            return OperateResult.CreateSuccessResult((read.Content[0] & (1 << location.Value.Bit)) != 0);
        }

        public OperateResult Write(string address, bool value)
        {
            var location = Parse(address);
            if (location == null) return new OperateResult(-2, $"Address not supported: {address}");
            var read = Read(address, 1);
            if (!read.IsSuccess) return read;
            var mask = (byte)(1 << location.Value.Bit);
            // The real client writes the single bit in one request, whereas this stub reads the
            // whole byte and writes it back with the bit changed.
            return Write(address, new[] { (byte)(value ? read.Content[0] | mask : read.Content[0] & ~mask) });
        }

        public OperateResult<byte> ReadByte(string address) => Convert(Read(address, 1), b => b[0]);
        public OperateResult<short> ReadInt16(string address) => Convert(Read(address, 2), b => BinaryPrimitives.ReadInt16BigEndian(b));
        public OperateResult<ushort> ReadUInt16(string address) => Convert(Read(address, 2), b => BinaryPrimitives.ReadUInt16BigEndian(b));
        public OperateResult<int> ReadInt32(string address) => Convert(Read(address, 4), b => BinaryPrimitives.ReadInt32BigEndian(b));
        public OperateResult<uint> ReadUInt32(string address) => Convert(Read(address, 4), b => BinaryPrimitives.ReadUInt32BigEndian(b));
        public OperateResult<float> ReadFloat(string address) => Convert(Read(address, 4), b => BinaryPrimitives.ReadSingleBigEndian(b));
        public OperateResult<double> ReadDouble(string address) => Convert(Read(address, 8), b => BinaryPrimitives.ReadDoubleBigEndian(b));
        /// <summary>An S7 STRING: its maximum length, its current length, then the characters.</summary>
        public OperateResult<string> ReadString(string address)
        {
            var header = Read(address, 2);
            if (!header.IsSuccess) return new OperateResult<string>(header.ErrorCode, header.Message);
            return Convert(Read(address, (ushort)(2 + header.Content[1])), b => Encoding.ASCII.GetString(b, 2, b.Length - 2));
        }

        public OperateResult Write(string address, byte value) => Write(address, new[] { value });
        public OperateResult Write(string address, short value) => Write(address, Bytes(2, b => BinaryPrimitives.WriteInt16BigEndian(b, value)));
        public OperateResult Write(string address, ushort value) => Write(address, Bytes(2, b => BinaryPrimitives.WriteUInt16BigEndian(b, value)));
        public OperateResult Write(string address, int value) => Write(address, Bytes(4, b => BinaryPrimitives.WriteInt32BigEndian(b, value)));
        public OperateResult Write(string address, uint value) => Write(address, Bytes(4, b => BinaryPrimitives.WriteUInt32BigEndian(b, value)));
        public OperateResult Write(string address, float value) => Write(address, Bytes(4, b => BinaryPrimitives.WriteSingleBigEndian(b, value)));
        public OperateResult Write(string address, double value) => Write(address, Bytes(8, b => BinaryPrimitives.WriteDoubleBigEndian(b, value)));
        public OperateResult Write(string address, string value) => Write(address, [254, (byte)value.Length, .. Encoding.ASCII.GetBytes(value)]);

        private static byte[] Bytes(int size, Action<byte[]> fill)
        {
            var bytes = new byte[size];
            fill(bytes);
            return bytes;
        }

        private static OperateResult<T> Convert<T>(OperateResult<byte[]> read, Func<byte[], T> convert)
            => read.IsSuccess ? OperateResult.CreateSuccessResult(convert(read.Content)) : new OperateResult<T>(read.ErrorCode, read.Message);

        private static (string Area, int Byte, int Bit)? Parse(string address)
        {
            var match = AddressPattern.Match(address ?? string.Empty);
            if (!match.Success) return null;
            return (match.Groups["area"].Value.ToUpperInvariant(), int.Parse(match.Groups["byte"].Value),
                match.Groups["bit"].Success ? int.Parse(match.Groups["bit"].Value) : 0);
        }

        /// <summary>Reads (data null) or writes the bytes at an address, growing the area as needed.</summary>
        private OperateResult<byte[]> Access(string address, int length, byte[]? data)
        {
            var memory = _memory;
            if (memory == null) return new OperateResult<byte[]>(-1, "Not connected to the PLC");
            var location = Parse(address);
            if (location == null) return new OperateResult<byte[]>(-2, $"Address not supported: {address}");
            var (area, start, _) = location.Value;
            lock (memory)
            {
                var bytes = memory.GetOrAdd(area, _ => Array.Empty<byte>());
                // Any offset succeeds here by growing the area with zeros: a 4-byte read at
                // DB1.DBD10 on an empty area makes it 14 bytes. A real PLC refuses addresses
                // outside its data blocks.
                if (bytes.Length < start + length)
                {
                    Array.Resize(ref bytes, start + length);
                    memory[area] = bytes;
                }
                if (data != null)
                {
                    data.CopyTo(bytes, start);
                    return OperateResult.CreateSuccessResult(Array.Empty<byte>());
                }
                return OperateResult.CreateSuccessResult(bytes.AsSpan(start, length).ToArray());
            }
        }
    }
}
