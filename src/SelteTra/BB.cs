/*
 * Helpers for firmware metadata and device results. GetVersioninfo parses "@n:" lines from an
 * embedded text resource into a versioninfo. GetOtpData packs part of such a record into a
 * 128-byte block, and getInfoFromOtpData reads the same layout back into a display string.
 * interpretSelfTestResult turns an 8-byte self-test result and a 64-bit mask of required tests
 * into a pass flag and a readable failure report. The OTP read and write methods share one byte
 * layout: offsets 0–1 hold the app id, 2–4 the version, 5–68 the name, and 69–76 the timestamp.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace SelteTra;

internal static class BB
{
    /// <summary>
    /// Mutable value type filled one field at a time by GetVersioninfo; any key missing from the
    /// resource leaves its field at the default (0 or null).
    /// </summary>
    public struct versioninfo
    {
        public int major { get; set; }
        public int minor { get; set; }
        public int patch { get; set; }
        public string version { get; set; }
        public ushort appID { get; set; }
        public string versionName { get; set; }
        public ushort crc { get; set; }
        public uint crcSize { get; set; }
        // ---- v2 image header, from the @6..@9 lines ----
        public byte formatVersion { get; set; }   // 0/absent = v1, >=2 = v2
        public byte[] nonce { get; set; }          // 12-byte nonce
        public byte[] mac { get; set; }            // 16-byte MAC
        public byte keyId { get; set; }
        public uint releaseId { get; set; }
        public bool IsV2 { get { return formatVersion >= 2; } }
    }

    public static versioninfo GetVersioninfo(string resourceName)
    {
        versioninfo vi = new versioninfo();
        // A missing resource returns null here, and the StreamReader constructor then throws
        // ArgumentNullException.
        var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        string content;
        using (var reader = new StreamReader(resourceStream))
        {
            content = reader.ReadToEnd();
        }

        // Splitting on both CR and LF with empty entries removed handles LF and CRLF endings
        // alike. Lines with an unknown prefix are ignored, and a repeated key overwrites the
        // earlier value.
        foreach (var line in content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("@1:"))
            {
                // App id is hex text, so "1A2B" becomes 0x1A2B.
                vi.appID = Convert.ToUInt16(line.Substring(3).Trim(), 16);
            }
            else if (line.StartsWith("@2:"))
            {
                vi.version = line.Substring(3);
                // Expects at least three dot-separated parts, each parsed as a byte (0–255).
                // "2.10.3" gives major 2, minor 10 and patch 3; fewer parts throw
                // IndexOutOfRangeException.
                var versionParts = vi.version.Split('.');
                vi.major = byte.Parse(versionParts[0]);
                vi.minor = byte.Parse(versionParts[1]);
                vi.patch = byte.Parse(versionParts[2]);
            }
            else if (line.StartsWith("@3:"))
            {
                vi.versionName = line.Substring(3).Trim();
            }
            else if (line.StartsWith("@4:"))
            {
                vi.crc = Convert.ToUInt16(line.Substring(3).Trim(), 16);
            }
            else if (line.StartsWith("@5:"))
            {
                vi.crcSize = Convert.ToUInt32(line.Substring(3).Trim(), 16);
            }
            else if (line.StartsWith("@6:"))
            {
                // Format version: 0/absent = v1, >=2 = v2.
                vi.formatVersion = byte.Parse(line.Substring(3).Trim());
            }
            else if (line.StartsWith("@7:"))
            {
                // Nonce, hex
                vi.nonce = HexToBytes(line.Substring(3).Trim());
            }
            else if (line.StartsWith("@8:"))
            {
                // MAC, hex
                vi.mac = HexToBytes(line.Substring(3).Trim());
            }
            else if (line.StartsWith("@9:"))
            {
                // Key id (1 byte) followed by release id (u32), hex
                var v = line.Substring(3).Trim();
                // The value must hold at least 10 hex characters: 2 for the key id, then 8 for the
                // release id. For "05000000FF", keyId is 5 and releaseId is 0xFF (255).
                vi.keyId = Convert.ToByte(v.Substring(0, 2), 16);
                vi.releaseId = Convert.ToUInt32(v.Substring(2, 8), 16);
            }
        }
        return vi;
    }

    /// <summary>Decodes a hex string (even length) into bytes.</summary>
    public static byte[] HexToBytes(string hex)
    {
        // A null or odd-length string is rejected up front, because every byte needs exactly two
        // characters. Non-hex characters make Convert.ToByte throw FormatException.
        if (hex == null || (hex.Length % 2) != 0)
            throw new ArgumentException("Invalid hex string: " + hex);
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// Reads the block produced by GetOtpData. It needs at least 77 bytes (offset 69 plus 8
    /// timestamp bytes), and any trailing bytes are ignored.
    /// </summary>
    public static string getInfoFromOtpData(byte[] data)
    {
        if (data.Length < 77)
        {
            throw new ArgumentException("Invalid data length", nameof(data));
        }

        versioninfo vi = new versioninfo();
        // The app id is stored low byte first, so bytes 0x34, 0x12 give 0x1234.
        vi.appID = (ushort)(data[0] | (data[1] << 8));
        vi.major = data[2];
        vi.minor = data[3];
        vi.patch = data[4];

        byte[] versionNameBytes = new byte[64];
        Array.Copy(data, 5, versionNameBytes, 0, 64);
        // The name field is a fixed 64 bytes; trimming trailing NULs drops the zero padding that
        // GetOtpData writes after shorter names.
        vi.versionName = Encoding.ASCII.GetString(versionNameBytes).TrimEnd('\0');

        // Convert Unix timestamp (8 bytes, Big Endian) to DateTime
        byte[] unixTimestampBytes = new byte[8];
        Array.Copy(data, 69, unixTimestampBytes, 0, 8);
        // The timestamp is stored big-endian, but BitConverter uses host order, so the bytes are
        // reversed on little-endian hosts before conversion.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(unixTimestampBytes); // Convert from Big Endian if necessary
        }
        DateTimeOffset dateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToInt64(unixTimestampBytes, 0));

        // Get local date and time and format it
        var dateTime = dateTimeOffset.LocalDateTime.ToString("dd-MM-yyyy HH:mm:ss");

        // The time is shown in the local time zone, while GetOtpData records UTC seconds.
        return $"AppID: {vi.appID}\nVersion: {vi.major}.{vi.minor}.{vi.patch}\nName: {vi.versionName}\nTime: {dateTime}";
    }

    /// <summary>
    /// Builds the 128-byte OTP block: app id low byte first, the three version bytes, the name
    /// padded or truncated to 64 bytes, and the current UTC time as big-endian Unix seconds. Bytes
    /// 77–127 stay 0xFF. A null versionName makes Encoding.ASCII.GetBytes throw.
    /// </summary>
    public static byte[] GetOtpData(versioninfo vi)
    {
        // Starts zero-filled, so a name shorter than 64 bytes ends up NUL-padded. Non-ASCII
        // characters are encoded as '?'.
        byte[] data = new byte[64];
        byte[] versionNameBytes = Encoding.ASCII.GetBytes(vi.versionName);
        Array.Copy(versionNameBytes, data, Math.Min(versionNameBytes.Length, data.Length));

        byte[] unixTimestampBytes = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (BitConverter.IsLittleEndian)
            Array.Reverse(unixTimestampBytes); // Convert to Big Endian

        byte[] newData = new byte[128];
        // The unused tail of the block is filled with 0xFF.
        for (int i = 0; i < newData.Length; i++) newData[i] = 0xFF;

        newData[0] = (byte)(vi.appID & 0xFF);
        newData[1] = (byte)(vi.appID >> 8);
        // Only the low 8 bits of major, minor and patch are kept.
        newData[2] = (byte)vi.major;
        newData[3] = (byte)vi.minor;
        newData[4] = (byte)vi.patch;
        Array.Copy(data, 0, newData, 5, 64);
        Array.Copy(unixTimestampBytes, 0, newData, 69, 8);

        return newData;
    }

    /// <summary>
    /// Returns early with success when bit 0 of str[4] is set; only that path needs fewer than 8
    /// bytes. Otherwise it masks out tests that are not required and reports each required check
    /// that reads 0. In the failure report, a clear bit means a failed check.
    /// </summary>
    public static (bool, string) interpretSelfTestResult(byte[] str, UInt64 requiredSelftestResult)
    {
        string logstr = "";
        if ((str[4] & 0x01) == 0x01)
        {
            logstr += "Self test passed all required checks\n";
            return (true, logstr);
        }
        logstr += " ----- SELF TEST FAILED ----- \n";

        // BitConverter.GetBytes uses host byte order. The two 4-byte halves are then swapped into
        // maskByte, so mask bytes line up with str bytes in the layout this comparison expects.
        var mask = BitConverter.GetBytes(requiredSelftestResult);

        var maskByte = new byte[8];
        Array.Copy(mask, 4, maskByte, 0, 4);
        Array.Copy(mask, 0, maskByte, 4, 4);

        // Reading str at offset 4 requires str to hold at least 8 bytes on the failure path.
        var rawPart1st = BitConverter.ToUInt32(str, 0);
        var rawPart2nd = BitConverter.ToUInt32(str, 4);
        logstr += $"Raw self test result: {rawPart1st:X8} {rawPart2nd:X8}\n";

        var part1stMask = BitConverter.ToUInt32(maskByte, 0);
        var part2ndMask = BitConverter.ToUInt32(maskByte, 4);
        logstr += $"Tests required by current firmware: {part1stMask:X8} {part2ndMask:X8}\n";

        var criticalTests = new byte[8];
        for (int i = 0; i < 8; i++)
        {
            // ORing with the inverted mask forces every non-required bit to 1, so only required
            // bits that read 0 count as failures. For example, str 0xFE with mask 0x03 gives 0xFE
            // | 0xFC = 0xFE, and bit 0 is reported.
            criticalTests[i] = (byte)(str[i] | ~maskByte[i]);
        }

        var criticalTests1st = BitConverter.ToUInt32(criticalTests, 0);
        var criticalTests2nd = BitConverter.ToUInt32(criticalTests, 4);
        logstr += $"Critical tests result: {criticalTests1st:X8} {criticalTests2nd:X8}\n";

        logstr += "\r\nThe following critical issues were detected:\n";

        var part4th = criticalTests[3];
        var part3rd = criticalTests[2];
        var part2nd = criticalTests[1];
        // A byte of 255 means every required check in it passed, so its block of messages is
        // skipped.
        if (part4th != 255)
        {
            if ((part4th & 0x01 ) == 0) logstr += "[X] CAN A->B standard frames communication failed.\n";
            if ((part4th & 0x02) == 0) logstr += "[X] CAN A->B FD frames communication failed.\n";
            if ((part4th & 0x04) == 0) logstr += "[X] CAN B->A standard frames communication failed.\n";
            if ((part4th & 0x08) == 0) logstr += "[X] CAN B->A FD frames communication failed.\n";
            if ((part4th & 0x10) == 0) logstr += "[X] CAN C->D standard frames communication failed.\n";
            if ((part4th & 0x20) == 0) logstr += "[X] CAN C->D FD frames communication failed.\n";
            if ((part4th & 0x40) == 0) logstr += "[X] CAN D->C standard frames communication failed.\n";
            if ((part4th & 0x80) == 0) logstr += "[X] CAN D->C FD frames communication failed.\n";
        }

        if (part3rd != 255 || part2nd != 255)
        {
            var outDriverSomeSPIerror = (part3rd & 0x01) == 0;
            var outDriverNoInputVoltage = (part3rd & 0x02) == 0;
            var outDriverShort = (part3rd & 0x04) == 0;
            var outDriverNoRelayVoltage = (part3rd & 0x08) == 0;
            var linSimpleFail = (part3rd & 0x80) == 0;
            var linHeaderFail = (part3rd & 0x40) == 0;
            var linResponseFail = (part3rd & 0x20) == 0;

            // When all three LIN bits fail together, one summary line replaces the three separate
            // messages.
            if (linSimpleFail && linHeaderFail && linResponseFail)
            {
                logstr += "[X] All LIN communication failed.\n";
            }
            else
            {
                if (linSimpleFail) logstr += "[X] LIN simple M->S message test failed.\n";
                if (linHeaderFail) logstr += "[X] LIN response request message M->S failed.\n";
                if (linResponseFail) logstr += "[X] LIN response message S->M failed.\n";
            }
            // An SPI error takes precedence over the input-voltage and per-port checks. Those
            // results are only reported when the driver chip was reachable and powered.
            if (outDriverSomeSPIerror)
            {
                logstr += "[X] No SPI communication with the output driver chip.\n";
                logstr += "    Note: this sometimes happens if output driver VCC is missing.\n";
            }
            else if (outDriverNoInputVoltage)
            {
                logstr += "[X] No input voltage on output driver\n";
            }
            else
            {
                if ((part2nd & 0x01) == 0) logstr += "[X] Output port 1 current too low.\n";
                if ((part2nd & 0x02) == 0) logstr += "[X] Output port 1 current too high.\n";
                if ((part2nd & 0x04) == 0) logstr += "[X] Output port 2 current too low.\n";
                if ((part2nd & 0x08) == 0) logstr += "[X] Output port 2 current too high.\n";
                if ((part2nd & 0x10) == 0) logstr += "[X] Output port 3 current too low.\n";
                if ((part2nd & 0x20) == 0) logstr += "[X] Output port 3 current too high.\n";

                if (outDriverShort) logstr += "[X] There is a short between one or more output ports\n";
                if (outDriverNoRelayVoltage) logstr += "[X] No output voltage on the relay output (port 4)\n";

                if ((part2nd & 0x40) == 0) logstr += "[X] Relay control current too low (port 4).\n";
                if ((part2nd & 0x80) == 0) logstr += "[X] Relay control current too high (port 4).\n";
            }
        }
        logstr += " ----- end of self test results -----\n";
        // The failure path always returns false, even when no individual issue line was added.
        return (false, logstr);
    }
}
