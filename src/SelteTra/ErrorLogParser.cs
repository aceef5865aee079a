/*
 * Reads fault definitions from two embedded XML resources and decodes a raw error-memory dump into
 * boot counters and fault records. IsSupported checks three things: both resources load, the
 * app-specific one carries an AppID attribute equal to the given ID, and each root has child
 * elements. LoadErrorCodes merges the two resources into one lookup by fault code. Parse turns a
 * byte array of at least 1024 bytes into a ParsedErrorLog. The class holds no state, so the
 * methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace SelteTra
{
    public static class ErrorLogParser
    {
        /// <summary>
        /// Bits of a record's flags byte; Parse keeps only records with FLAG_VALID set.
        /// </summary>
        public const byte FLAG_VALID = 0x01;
        public const byte FLAG_MULTIPLE = 0x02;
        public const byte FLAG_ALL = 0x04;

        const string ResErrors = "SelteTra.Files.errors.xml";
        const string ResCoreErrors = "SelteTra.Files.core_errors.xml";

        /// <summary>
        /// The first 16 bytes hold BootSlots 32-bit boot counters, followed by RecordCount records
        /// of RecordSize bytes each; a slot or counter of all ones counts as unwritten.
        /// </summary>
        const int BootSlots = 4;
        const int HeaderSize = 16;
        const int RecordSize = 16;
        const int RecordCount = 63;
        const uint Blank = 0xFFFFFFFF;

        public static bool IsSupported(ushort appId)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();

                using (var stream = asm.GetManifestResourceStream(ResErrors))
                {
                    if (stream == null) return false;
                    var root = XDocument.Load(stream).Root;
                    if (root == null) return false;

                    var attr = root.Attribute("AppID");
                    if (attr == null) return false;
                    if (ParseHexUInt16(attr.Value) != appId) return false;

                    if (!root.HasElements) return false;
                }

                using (var stream = asm.GetManifestResourceStream(ResCoreErrors))
                {
                    if (stream == null) return false;
                    var root = XDocument.Load(stream).Root;
                    if (root == null || !root.HasElements) return false;
                }

                return true;
            }
            catch
            {
                // Any failure, such as malformed XML or an AppID that is not valid hex, is
                // reported as not supported instead of being thrown.
                return false;
            }
        }

        public static Dictionary<byte, (string Name, string Description)> LoadErrorCodes(ushort appId)
        {
            var dict = new Dictionary<byte, (string, string)>();
            var asm = Assembly.GetExecutingAssembly();

            // Core codes load first and app-specific codes second, so an app entry with the same
            // ID overwrites the core one. A missing resource is skipped, while a malformed or
            // out-of-range ID throws from ParseHexByte.
            LoadFromStream(asm.GetManifestResourceStream(ResCoreErrors), dict);
            LoadFromStream(asm.GetManifestResourceStream(ResErrors), dict);

            return dict;
        }

        static void LoadFromStream(Stream stream, Dictionary<byte, (string, string)> dict)
        {
            if (stream == null) return;

            using (stream)
            {
                var root = XDocument.Load(stream).Root;
                if (root == null) return;

                foreach (var elem in root.Elements("Error"))
                {
                    var idAttr = elem.Attribute("ID");
                    if (idAttr == null) continue;

                    byte id = ParseHexByte(idAttr.Value);
                    string name = elem.Attribute("Name")?.Value ?? "";
                    string desc = elem.Attribute("Description")?.Value ?? "";
                    dict[id] = (name, desc);
                }
            }
        }

        /// <summary>
        /// Trims the value and drops an optional 0x or 0X prefix before hex parsing, so " 0x1F "
        /// gives 31, while "1FF" is too large for a byte and throws an OverflowException.
        /// </summary>
        static byte ParseHexByte(string value)
        {
            value = value.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
            return byte.Parse(value, System.Globalization.NumberStyles.HexNumber);
        }

        static ushort ParseHexUInt16(string value)
        {
            value = value.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
            return ushort.Parse(value, System.Globalization.NumberStyles.HexNumber);
        }

        public static ParsedErrorLog Parse(byte[] raw)
        {
            int expected = HeaderSize + (RecordCount * RecordSize); // 1024 bytes
            if (raw == null || raw.Length < expected)
                throw new ArgumentException($"Error memory data is too short ({raw?.Length} < {expected}).");

            uint currentBoot = Blank;
            // The current boot count is the largest written slot: slots FFFFFFFF, 5, 7, FFFFFFFF
            // give 7, and if every slot is blank it stays 0xFFFFFFFF. BitConverter reads each
            // value in the machine's byte order.
            for (int i = 0; i < BootSlots; i++)
            {
                uint v = BitConverter.ToUInt32(raw, i * 4);
                if (v == Blank) continue;
                if (currentBoot == Blank || v > currentBoot) currentBoot = v;
            }

            var records = new List<DtcRecord>();

            // Record n sits at 16 + (n-1)*16, so code 1 starts at 16 and code 63 at 1008, ending
            // exactly at 1024; bytes beyond that are ignored. A slot counts only if its first byte
            // repeats its own code and the valid bit is set, which drops erased or unused slots.
            for (byte code = 1; code <= RecordCount; code++)
            {
                int offset = HeaderSize + (code - 1) * RecordSize;
                byte recCode = raw[offset + 0];
                byte flags = raw[offset + 1];

                if (recCode != code) continue;
                if ((flags & FLAG_VALID) == 0) continue;

                // Record layout: byte 0 is the code, 1 the flags, 2 the count and 3 the per-boot
                // write count, followed by three 32-bit values at offsets 4, 8 and 12.
                records.Add(new DtcRecord
                {
                    Code = recCode,
                    Flags = flags,
                    Count = raw[offset + 2],
                    BootWriteCount = raw[offset + 3],
                    FirstBootCnt = BitConverter.ToUInt32(raw, offset + 4),
                    LastBootCnt = BitConverter.ToUInt32(raw, offset + 8),
                    Data = BitConverter.ToUInt32(raw, offset + 12),
                });
            }

            return new ParsedErrorLog { CurrentBoot = currentBoot, Records = records };
        }
    }

    /// <summary>The error memory as Parse reads it: the current boot count and the valid records.</summary>
    public class ParsedErrorLog
    {
        /// <summary>
        /// 0xFFFFFFFF when every header slot is blank.
        /// </summary>
        public uint CurrentBoot { get; set; }
        public List<DtcRecord> Records { get; set; } = new List<DtcRecord>();
    }

    /// <summary>One 16-byte fault record of the error memory.</summary>
    public class DtcRecord
    {
        public byte Code { get; set; }
        public byte Flags { get; set; }
        public byte Count { get; set; }
        public byte BootWriteCount { get; set; }
        public uint FirstBootCnt { get; set; }
        public uint LastBootCnt { get; set; }
        public uint Data { get; set; }
    }
}
