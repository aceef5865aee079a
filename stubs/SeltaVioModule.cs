// Stand-in for the SeltaVio module on USB: the real device can't be had here.
// It answers the loader's framed HID commands from its own memory, and plugs itself into
// HidSharp's DeviceList.Local so that HIDBootloader finds it as it finds the module.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HidSharp;

namespace SelteTra.Stubs
{
    public class SeltaVioModule : HidDevice
    {
        private const byte SOH = 0x01, EOT = 0x04, DLE = 0x10;
        private static readonly ushort[] CrcTable =
        {
            0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50A5, 0x60C6, 0x70E7,
            0x8108, 0x9129, 0xA14A, 0xB16B, 0xC18C, 0xD1AD, 0xE1CE, 0xF1EF
        };

        /// <summary>Flash by physical address; a byte never written reads 0xFF.</summary>
        public readonly Dictionary<uint, byte> Flash = new Dictionary<uint, byte>();
        public byte[] VersionInfo = new byte[80];
        public byte[] Otp = Blank(128);
        public byte[] Settings = Blank(1024);
        public byte[] ErrorMemory = Blank(1024);
        public byte[] ExtraData = Blank(16);
        public byte[] Serial = new byte[16];
        public byte[] SelfTestResult = new byte[8];
        public byte BootloaderMajor = 2, BootloaderMinor = 0;
        /// <summary>Makes the CRC of the next reply wrong.</summary>
        public bool CorruptNextReply;

        private readonly StandInList _list;
        private volatile bool _pluggedIn;
        private uint _linearBase;

        public SeltaVioModule() { _list = new StandInList(this); }

        /// <summary>Puts the module on the bus: DeviceList.Local becomes a list that holds it.</summary>
        public void PlugIn()
        {
            typeof(DeviceList).GetProperty(nameof(DeviceList.Local))!.SetValue(null, _list);
            _pluggedIn = true;
        }

        public void Unplug() => _pluggedIn = false;

        private static byte[] Blank(int length) => Enumerable.Repeat((byte)0xFF, length).ToArray();

        public static ushort Crc(IEnumerable<byte> data)
        {
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc = (ushort)(CrcTable[((crc >> 12) ^ (b >> 4)) & 0xF] ^ (crc << 4));
                crc = (ushort)(CrcTable[((crc >> 12) ^ b) & 0xF] ^ (crc << 4));
            }
            return crc;
        }

        private byte ReadFlash(uint address) => Flash.TryGetValue(address & 0x1FFFFFFF, out byte b) ? b : (byte)0xFF;

        /// <summary>The data of the reply to one command, or null for no reply.</summary>
        private byte[] Execute(byte command, byte[] data)
        {
            switch (command)
            {
                case 0x01: return new[] { BootloaderMajor, BootloaderMinor };
                case 0x02: Flash.Clear(); return new byte[] { 0x01 };
                case 0x03: return Program(data) ? new byte[] { 0x01 } : null;
                case 0x04:
                    uint address = BitConverter.ToUInt32(data, 0), length = BitConverter.ToUInt32(data, 4);
                    ushort crc = Crc(Enumerable.Range(0, (int)length).Select(i => ReadFlash(address + (uint)i)));
                    return new[] { (byte)crc, (byte)(crc >> 8) };
                case 0x06: return VersionInfo;
                case 0x08: return Otp;
                case 0x0A: return Settings;
                case 0x0B: Settings = Blank(1024); Array.Copy(data, Settings, Math.Min(data.Length, 1024)); return new byte[] { 0x01 };
                case 0x0C: return ErrorMemory;
                case 0x0D: ErrorMemory = Blank(1024); return new byte[] { 0x01 };
                case 0x0E: return ExtraData;
                case 0x0F: ExtraData = Blank(ExtraData.Length); return new byte[] { 0x01 };
                case 0x10: Reset(); return new byte[] { 0x01 };
                case 0x11: return SelfTestResult;
                case 0x14: return Serial;
                default: return null;
            }
        }

        /// <summary>Writes a batch of Intel HEX records (length, address, type, data, checksum).</summary>
        private bool Program(byte[] records)
        {
            for (int i = 0; i + 5 <= records.Length; i += records[i] + 5)
            {
                int length = records[i];
                if (i + length + 5 > records.Length || records.Skip(i).Take(length + 5).Sum(b => b) % 256 != 0) return false;
                uint offset = (uint)(records[i + 1] << 8 | records[i + 2]);
                switch (records[i + 3])
                {
                    case 0x00:
                        for (int k = 0; k < length; k++) Flash[(_linearBase + offset + (uint)k) & 0x1FFFFFFF] = records[i + 4 + k];
                        break;
                    case 0x04: _linearBase = (uint)(records[i + 4] << 24 | records[i + 5] << 16); break;
                    case 0x01: _linearBase = 0; break;
                }
            }
            return true;
        }

        /// <summary>
        /// The self test resets the module: it drops off the bus for a moment. A 1.x bootloader
        /// starts the flashed updater instead, which leaves bootloader 2.0 behind.
        /// </summary>
        private void Reset()
        {
            if (BootloaderMajor < 2 && Flash.Count > 0) { BootloaderMajor = 2; BootloaderMinor = 0; }
            _pluggedIn = false;
            Task.Delay(500).ContinueWith(t => _pluggedIn = true);
        }

        /// <summary>SOH, the DLE-stuffed command, data and CRC (low byte first), EOT.</summary>
        private byte[] Frame(byte command, byte[] data)
        {
            var payload = new List<byte> { command };
            payload.AddRange(data);
            ushort crc = Crc(payload);
            if (CorruptNextReply) { crc ^= 0xFFFF; CorruptNextReply = false; }
            payload.Add((byte)crc);
            payload.Add((byte)(crc >> 8));
            var frame = new List<byte> { SOH };
            foreach (byte b in payload)
            {
                if (b == SOH || b == EOT || b == DLE) frame.Add(DLE);
                frame.Add(b);
            }
            frame.Add(EOT);
            return frame.ToArray();
        }

        public override string DevicePath => "standin://seltavio";
        public override int VendorID => 0x04D8;
        public override int ProductID => 0x003C;
        public override int ReleaseNumberBcd => 0x0100;
        public override int GetMaxInputReportLength() => 65;
        public override int GetMaxOutputReportLength() => 65;
        public override int GetMaxFeatureReportLength() => 0;
        public override string GetFileSystemName() => DevicePath;
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new StandInStream(this);

        private class StandInList : DeviceList
        {
            private readonly SeltaVioModule _module;
            public StandInList(SeltaVioModule module) { _module = module; }
            public override IEnumerable<Device> GetAllDevices() => _module._pluggedIn ? new Device[] { _module } : new Device[0];
            public override bool AreDriversBeingInstalled => false;
        }

        /// <summary>Takes the loader's 65-byte output reports and queues the module's replies as input reports.</summary>
        private class StandInStream : HidStream
        {
            private readonly SeltaVioModule _module;
            private readonly Queue<byte[]> _replies = new Queue<byte[]>();
            private readonly List<byte> _frame = new List<byte>();
            private bool _inFrame, _escaped;

            public StandInStream(SeltaVioModule module) : base(module) { _module = module; }

            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }

            /// <summary>
            /// Throws TimeoutException at once when no reply is queued and ignores ReadTimeout;
            /// HidSharp's HidStream waits up to ReadTimeout for a report before throwing.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_replies.Count == 0) throw new TimeoutException("The operation has timed out.");
                byte[] report = _replies.Dequeue();
                int n = Math.Min(count, report.Length);
                Array.Copy(report, 0, buffer, offset, n);
                return n;
            }

            /// <summary>
            /// The command is run and its reply is queued within Write itself, so the reply is
            /// already there for the next Read.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                // Byte 0 is the report id; the frame bytes follow.
                for (int i = offset + 1; i < offset + count; i++)
                {
                    byte b = buffer[i];
                    if (!_inFrame) { _inFrame = b == SOH; continue; }
                    if (!_escaped && b == DLE) { _escaped = true; continue; }
                    if (!_escaped && b == EOT) { _inFrame = false; Receive(); _frame.Clear(); continue; }
                    _escaped = false;
                    _frame.Add(b);
                }
            }

            private void Receive()
            {
                if (_frame.Count < 3) return;
                int body = _frame.Count - 2;
                if (Crc(_frame.Take(body)) != (ushort)(_frame[body] | _frame[body + 1] << 8)) return;
                byte[] reply = _module.Execute(_frame[0], _frame.Skip(1).Take(body - 1).ToArray());
                if (reply == null) return;
                byte[] frame = _module.Frame(_frame[0], reply);
                for (int pos = 0; pos < frame.Length; pos += 64)
                {
                    var report = new byte[65];
                    Array.Copy(frame, pos, report, 1, Math.Min(64, frame.Length - pos));
                    _replies.Enqueue(report);
                }
            }

            /// <summary>
            /// Feature reports throw NotSupportedException in this stub; HidSharp's HidStream sends
            /// them to the device.
            /// </summary>
            public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
