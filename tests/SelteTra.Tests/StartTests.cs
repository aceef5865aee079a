/*
 * Checks the headers of the shipped hex images, the error-code lists for the firmware's app ID,
 * ErrorLogParser.Parse on error memories built in code, and DeviceMonitor's polling. It also
 * provides the image resource names and ErrorMemoryWithRecord used by ModuleTests and TokenTests.
 */
using System;
using System.Linq;
using System.Threading;
using SelteTra;
using Xunit;

namespace SelteTra.Tests
{
    public class StartTests
    {
        /// <summary>
        /// These are embedded resource names, read through BB.GetVersioninfo.
        /// </summary>
        internal const string AppHex = "SelteTra.Files.encrypted_output.hex";
        internal const string UpdaterHex = "SelteTra.Common.encrypted_BB_BL_Updater.hex";

        /// <summary>A blank 1024-byte error memory with boot slots 9 and 7 and one valid record, code 3.</summary>
        internal static byte[] ErrorMemoryWithRecord()
        {
            byte[] raw = Enumerable.Repeat((byte)0xFF, 1024).ToArray();
            // The two boot counters are 4-byte values in the machine's byte order, at bytes 0 and
            // 8; Parse is expected to report the higher one, 9.
            BitConverter.GetBytes(9u).CopyTo(raw, 0);
            BitConverter.GetBytes(7u).CopyTo(raw, 8);
            // Records are 16 bytes each and start at byte 16, so o = 16 + 2 * 16 = 48 is the
            // record at index 2.
            int o = 16 + 2 * 16;
            raw[o] = 3;
            raw[o + 1] = ErrorLogParser.FLAG_VALID | ErrorLogParser.FLAG_ALL;
            // In order, these bytes and words are the count 5, the boot write count 2, the first
            // boot 4, the last boot 8 and the data 0xABCD, as the Parse test reads them back.
            raw[o + 2] = 5;
            raw[o + 3] = 2;
            BitConverter.GetBytes(4u).CopyTo(raw, o + 4);
            BitConverter.GetBytes(8u).CopyTo(raw, o + 8);
            BitConverter.GetBytes(0xABCDu).CopyTo(raw, o + 12);
            return raw;
        }

        [Fact]
        public void ShippedImagesCarryTheirHeaders()
        {
            var app = BB.GetVersioninfo(AppHex);
            // The image header's crcSize of 0x30 is the length FlashAndVerify uses when it checks
            // the CRC.
            Assert.Equal((0x0A21, 1, 0, 0, "SeltaVio placeholder", 0x30u, false),
                (app.appID, app.major, app.minor, app.patch, app.versionName, app.crcSize, app.IsV2));
            var updater = BB.GetVersioninfo(UpdaterHex);
            Assert.Equal((0x0A21, "2.0.0", "SeltaVio bootloader updater placeholder", 0x20u, false),
                (updater.appID, updater.version, updater.versionName, updater.crcSize, updater.IsV2));
        }

        [Fact]
        public void ErrorListsBelongToTheFirmwareAndTheAppListWins()
        {
            ushort appId = BB.GetVersioninfo(AppHex).appID;
            Assert.True(ErrorLogParser.IsSupported(appId));
            // Any other app ID, such as the next one, has no error list.
            Assert.False(ErrorLogParser.IsSupported((ushort)(appId + 1)));

            var codes = ErrorLogParser.LoadErrorCodes(appId);
            Assert.Equal("Low supply voltage", codes[0x01].Name);
            Assert.Equal("Output overload", codes[0x03].Name);
            Assert.Equal("CAN timeout", codes[0x10].Name);
        }

        [Fact]
        public void ParseTakesTheHighestBootAndOnlyValidRecordsAtTheirPlace()
        {
            byte[] raw = ErrorMemoryWithRecord();
            // Code 4 lacks the valid flag; position 5 holds code 6.
            raw[16 + 3 * 16] = 4;
            raw[16 + 3 * 16 + 1] = ErrorLogParser.FLAG_MULTIPLE;
            raw[16 + 4 * 16] = 6;
            raw[16 + 4 * 16 + 1] = ErrorLogParser.FLAG_VALID;

            ParsedErrorLog log = ErrorLogParser.Parse(raw);

            Assert.Equal(9u, log.CurrentBoot);
            // Only code 3 is expected, so neither the unflagged code 4 nor the flagged code 6
            // after it is returned.
            DtcRecord r = Assert.Single(log.Records);
            // The flags set by ErrorMemoryWithRecord, FLAG_VALID | FLAG_ALL, must read back as
            // 0x05.
            Assert.Equal((3, 0x05, 5, 2, 4u, 8u, 0xABCDu),
                (r.Code, r.Flags, r.Count, r.BootWriteCount, r.FirstBootCnt, r.LastBootCnt, r.Data));
        }

        [Fact]
        public void ParseOfBlankOrShortMemory()
        {
            ParsedErrorLog blank = ErrorLogParser.Parse(Enumerable.Repeat((byte)0xFF, 1024).ToArray());
            // A blank memory's boot counter reads as 0xFFFFFFFF and it holds no records.
            Assert.Equal(0xFFFFFFFFu, blank.CurrentBoot);
            Assert.Empty(blank.Records);
            // One byte short of 1024 is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => ErrorLogParser.Parse(new byte[1023]));
        }

        [Fact]
        public void DeviceMonitorWaitsForTheStatus()
        {
            int polls = 0;
            // The poll returns true on its third call; a count of exactly 3 shows the monitor
            // stops at the first match.
            Assert.True(new DeviceMonitor(() => ++polls == 3).WaitForDeviceChange(true, CancellationToken.None, 5000));
            Assert.Equal(3, polls);
            // A status that never matches gives false once the 200 ms wait runs out.
            Assert.False(new DeviceMonitor(() => false).WaitForDeviceChange(true, CancellationToken.None, 200));
            // A token that is already cancelled gives false even with no timeout given.
            Assert.False(new DeviceMonitor(() => false).WaitForDeviceChange(true, new CancellationToken(true)));
        }
    }
}
