using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SelteTra;
using SelteTra.Stubs;
using Xunit;

namespace SelteTra.Tests
{
    /// <summary>The loader's side of the protocol, run on the module stand-in.</summary>
    public class ModuleTests
    {
        private readonly SeltaVioModule _module = new SeltaVioModule();
        private readonly HIDBootloader _hbl = new HIDBootloader(_ => { });

        public ModuleTests()
        {
            _module.PlugIn();
        }

        /// <summary>Erase, flash and verify as MainWindow does for a v1 image.</summary>
        private void FlashAndVerify(string resource)
        {
            BB.versioninfo header = BB.GetVersioninfo(resource);
            Assert.NotEqual(header.crc, _hbl.ReadCRC(0x9D010200u, header.crcSize));
            Assert.True(_hbl.EraseFlash());
            var progress = new List<int>();
            Assert.True(_hbl.FlashHexFile(progress.Add, resource));
            // The progress callback has to end at 100 once the whole file is written.
            Assert.Equal(100, progress.Last());
            Assert.Equal(header.crc, _hbl.ReadCRC(0x9D010200u, header.crcSize));
        }

        /// <summary>The self test resets the module: it goes off the bus and comes back.</summary>
        private void ResetAndReconnect()
        {
            Assert.True(_hbl.StartSelfTest());
            // The device is closed before the reset so that the monitor's GetDevice polls open it
            // afresh.
            _hbl.CloseDevice();
            var monitor = new DeviceMonitor(_hbl.GetDevice);
            Assert.True(monitor.WaitForDeviceChange(false, CancellationToken.None, 5000));
            Assert.True(monitor.WaitForDeviceChange(true, CancellationToken.None, 5000));
        }

        [Fact]
        public void FlashesTheFirmware()
        {
            BB.versioninfo header = BB.GetVersioninfo(StartTests.AppHex);
            // The appID goes at byte 0 and the version name at byte 32 of the version block, so
            // ReadVersionInfo gives back the image's own header values.
            BitConverter.GetBytes(header.appID).CopyTo(_module.VersionInfo, 0);
            Encoding.ASCII.GetBytes(header.versionName).CopyTo(_module.VersionInfo, 32);
            _module.Otp = BB.GetOtpData(header);
            // Sets the one self-test byte that the final check needs in order to pass against the
            // image's required result.
            _module.SelfTestResult[4] = 0x01;

            Assert.True(_hbl.GetDevice());
            Assert.Equal(((byte)2, (byte)0), _hbl.ReadBootInfo());
            HIDBootloader.AppVersionInfo vi = _hbl.ReadVersionInfo();
            Assert.Equal((header.appID, header.versionName), (vi.AppId, vi.AppName));
            byte[] otp = _hbl.ReadOTP();
            Assert.Equal(128, otp.Length);
            Assert.Contains(otp, b => b != 0xFF);

            FlashAndVerify(StartTests.AppHex);
            ResetAndReconnect();
            Assert.True(BB.interpretSelfTestResult(_hbl.ReadSelfTestResult(), vi.RequiredSelftestResult).Item1);
        }

        [Fact]
        public void UpdatesA1xBootloader()
        {
            _module.BootloaderMajor = 1;
            Assert.True(_hbl.GetDevice());
            Assert.Equal(1, _hbl.ReadBootInfo()!.Value.major);

            FlashAndVerify(StartTests.UpdaterHex);
            ResetAndReconnect();
            Assert.Equal(2, _hbl.ReadBootInfo()!.Value.major);
        }

        [Fact]
        public void WritingSettingsKeepsTheUnlockCodes()
        {
            byte[] region = new byte[TokenCodec.RegionSize];
            TokenSlot single = new TokenSlot { FunctionId = 0x2001, Context = "NFA12345", Code = "72838411" };
            // Seeds the module's settings with one single-vehicle slot and one license slot.
            TokenCodec.WriteSlots(region, new[] { single, TokenTests.License() });
            _module.Settings = region;
            byte[] settings = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();

            Assert.True(_hbl.GetDevice());
            // BuildRegion merges 32 new settings bytes with the region read back; both slots must
            // come back formatted and in their original order.
            Assert.True(_hbl.WriteSettings(TokenCodec.BuildRegion(settings, _hbl.ReadSettings())));
            byte[] back = _hbl.ReadSettings();
            Assert.Equal(settings, back.Take(32));
            Assert.Equal(new[] { "2001-728384-11", TokenCodec.EntryExampleLicense },
                TokenCodec.ReadSlots(back).Select(TokenCodec.FormatEntry));

            // With 600 bytes of settings, the test expects ReadSlots to find no slot afterwards.
            Assert.True(_hbl.WriteSettings(TokenCodec.BuildRegion(new byte[600], back)));
            Assert.Empty(TokenCodec.ReadSlots(_hbl.ReadSettings()));
        }

        [Fact]
        public void ReadsAndClearsTheErrorLog()
        {
            _module.ErrorMemory = StartTests.ErrorMemoryWithRecord();
            Assert.True(_hbl.GetDevice());
            // ErrorMemoryWithRecord holds exactly one valid record, with code 3.
            Assert.Equal(3, Assert.Single(ErrorLogParser.Parse(_hbl.ReadErrorMemory()).Records).Code);

            Assert.True(_hbl.ClearErrorMemory());
            Assert.Empty(ErrorLogParser.Parse(_hbl.ReadErrorMemory()).Records);
        }

        [Fact]
        public void ReadsAndClearsTheLicenseCounter()
        {
            // Block "05ABC123" grants 5 uses and 1 is coded, so 5 - 1 = 4 remain.
            _module.ExtraData = TokenTests.Counter("05ABC123", 1);
            Assert.True(_hbl.GetDevice());
            LicenseUsage usage = LicenseUsage.TryParse(_hbl.ReadExtraData());
            Assert.True(usage.Matches(TokenTests.License()));
            Assert.Equal(4, usage.Remaining);

            Assert.True(_hbl.ClearExtraData());
            // Clearing blanks the counter to 0xFF, and an erased counter holds no block.
            Assert.Null(LicenseUsage.TryParse(_hbl.ReadExtraData()));
        }

        [Fact]
        public void RefusedReplyAndUnpluggedModule()
        {
            Assert.True(_hbl.GetDevice());
            // Only the next reply's CRC is inverted; Frame clears the flag, so the first read
            // fails and the second succeeds.
            _module.CorruptNextReply = true;
            Assert.Null(_hbl.ReadBootInfo());
            Assert.NotNull(_hbl.ReadBootInfo());

            _hbl.CloseDevice();
            _module.Unplug();
            Assert.False(_hbl.GetDevice());
        }
    }
}
