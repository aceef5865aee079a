/*
 * Tests TokenCodec's self test, LicenseUsage's parsing and matching, OtpAnchors' counting of free
 * anchors, and TokenFile.Load on list and JSON files. License() and Counter() also supply
 * ModuleTests with a license slot and a raw counter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SelteTra;
using Xunit;

namespace SelteTra.Tests
{
    public class TokenTests
    {
        internal const string Vin = "1FTFW1RG5NFA12345";

        internal static TokenSlot License()
        {
            // Builds the license slot from the codec's example license entry, so the slot's
            // context is "05ABC123".
            Assert.True(TokenCodec.TryParseEntry(TokenCodec.EntryExampleLicense, out TokenEntry e, out _));
            return new TokenSlot { FunctionId = e.FunctionId, Version = e.Version, Context = e.Context, Code = e.Code };
        }

        /// <summary>
        /// Gives 8 block bytes plus the coded count, 9 bytes in all, just long enough for TryParse,
        /// which needs more than 8.
        /// </summary>
        internal static byte[] Counter(string block, byte coded) => Encoding.ASCII.GetBytes(block).Append(coded).ToArray();

        [Fact]
        public void CodecPassesItsReferenceVectors()
        {
            Assert.Null(TokenCodec.SelfTest());
        }

        [Fact]
        public void LicenseCounterCountsDownAndBelongsToItsLicense()
        {
            LicenseUsage usage = LicenseUsage.TryParse(Counter("05ABC123", 2));
            // 5 uses minus 2 coded leaves 3.
            Assert.Equal(("05ABC123", 5, 3), (usage.Block, usage.Total, usage.Remaining));
            // 7 coded against 5 uses would be -2 and is clamped to 0.
            Assert.Equal(0, LicenseUsage.TryParse(Counter("05ABC123", 7)).Remaining);

            TokenSlot license = License();
            Assert.True(usage.Matches(license));
            Assert.False(usage.Matches(new TokenSlot { FunctionId = 0x2081, Version = TokenCodec.VersionMulti, Context = "05ABC124", Code = license.Code }));
            // The context matches, yet without VersionMulti the slot is not taken as a license, so
            // Matches is false.
            Assert.False(usage.Matches(new TokenSlot { FunctionId = 0x2081, Context = "05ABC123", Code = license.Code }));
        }

        [Fact]
        public void NoCounterInErasedOrShortData()
        {
            Assert.Null(LicenseUsage.TryParse(Enumerable.Repeat((byte)0xFF, 16).ToArray()));
            // Exactly 8 bytes lack the coded-count byte, so TryParse returns null.
            Assert.Null(LicenseUsage.TryParse(Encoding.ASCII.GetBytes("05ABC123")));
            Assert.Null(LicenseUsage.TryParse(null));
        }

        [Fact]
        public void AnchorSpaceCountsFreeAnchors()
        {
            // A fresh OTP from GetOtpData leaves all six anchors at 0xFF.
            byte[] otp = BB.GetOtpData(BB.GetVersioninfo(StartTests.AppHex));
            Assert.Equal(6, OtpAnchors.FreeSlots(otp));
            Assert.Equal("Anchor space : 6 of 6 anchors free.", OtpAnchors.Describe(otp));

            // Byte 80 spoils the first anchor (bytes 80-87) and byte 127 the last (bytes 120-127),
            // leaving 4 free.
            otp[80] = 0x00;
            otp[127] = 0x5A;
            Assert.Equal(4, OtpAnchors.FreeSlots(otp));
            Assert.False(OtpAnchors.IsExhausted(otp));

            // Zeroing 48 bytes from byte 80 covers all 6 anchors of 8 bytes each.
            Array.Clear(otp, 80, 48);
            Assert.True(OtpAnchors.IsExhausted(otp));
            Assert.Equal("Anchor space : all anchors are used.", OtpAnchors.Describe(otp));
        }

        [Fact]
        public void UnreadableAnchorSpace()
        {
            foreach (byte[] otp in new[] { null, new byte[77] })
            {
                Assert.False(OtpAnchors.IsUsable(otp));
                Assert.Equal(0, OtpAnchors.FreeSlots(otp));
                // An OTP that cannot be read is never reported as exhausted, so it stays distinct
                // from a full one.
                Assert.False(OtpAnchors.IsExhausted(otp));
                Assert.Equal("Anchor space : could not be read.", OtpAnchors.Describe(otp));
            }
        }

        /// <summary>
        /// Rows 1-3 are accepted: a function named in lower case, a hex ID, and a license with no
        /// VIN. Row 4 fails its check digits, row 5 names an unknown function, and row 6 is a
        /// single-vehicle code with no VIN.
        /// </summary>
        private static readonly string[][] Rows =
        {
            new[] { "speed display", Vin, "419451-23" },
            new[] { "0x0002", Vin, "755050-42" },
            new[] { "0x2081", "", "05ABC123-738377-21" },
            new[] { "0x2001", Vin, "728384-10" },
            new[] { "Wipers", Vin, "728384-11" },
            new[] { "0x2001", "", "728384-11" },
        };

        [Theory]
        [InlineData(TokenFileFormat.List, "line ", 3)]
        [InlineData(TokenFileFormat.Json, "token ", 1)]
        public void TokenFileAcceptsCheckedRowsAndNamesTheOthers(TokenFileFormat format, string row, int first)
        {
            var scheme = new TokenScheme { Uses = true };
            scheme.Functions.Add(new TokenFunction { Id = 0x0010, Name = "Speed display" });
            string path = Path.GetTempFileName();
            if (format == TokenFileFormat.List)
                File.WriteAllLines(path, new[] { "# function;vin;code", "" }.Concat(Rows.Select(r => string.Join(";", r))));
            else
                File.WriteAllText(path, JsonSerializer.Serialize(Rows.Select(r => new { function = r[0], vin = r[1], code = r[2] })));

            TokenImportResult result = TokenFile.Load(path, format, scheme.IdFor);
            File.Delete(path);

            Assert.Equal(new[] { "0010-419451-23", "0002-755050-42", TokenCodec.EntryExampleLicense },
                result.Accepted.Select(TokenCodec.FormatEntry));
            // A single-vehicle context is the VIN's last 8 characters; the license keeps its own
            // block.
            Assert.Equal(new[] { "NFA12345", "NFA12345", "05ABC123" }, result.Accepted.Select(s => s.Context));
            Assert.Equal(new[]
            {
                row + (first + 3) + ": check digits do not match.",
                row + (first + 4) + ": unknown function 'Wipers'.",
                row + (first + 5) + ": Enter a VIN.",
            }, result.Rejected);
        }

        [Fact]
        public void MalformedJsonThrows()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[{\"function\": ");
            // A truncated array must throw a JsonException or a type derived from it, before any
            // name lookup is made.
            Assert.ThrowsAny<JsonException>(() => TokenFile.Load(path, TokenFileFormat.Json, _ => null));
            File.Delete(path);
        }

        [Fact]
        public void FilterIndexPicksTheFormat()
        {
            // Only filter index 2 selects JSON; the indexes on either side of it select the list
            // format.
            Assert.Equal(
                new[] { TokenFileFormat.List, TokenFileFormat.Json, TokenFileFormat.List },
                new[] { 1, 2, 3 }.Select(TokenFile.FormatFromFilterIndex));
        }
    }
}
