/*
 * Talks to a bootloader over USB HID. GetDevice opens the first device with the fixed vendor and
 * product ids and must succeed first; otherwise every send and read fails on the null stream. Each
 * command is framed by BuildFrame as SOH, the DLE-escaped command, data and CRC, then EOT.
 * SendFrame splits the frame into 64-byte reports. ReadResponse reassembles reports until an
 * unescaped EOT, unescapes the bytes, checks the echoed command and CRC, and returns only the data
 * bytes. The higher-level methods each pair one command byte with its reply. FlashHexFile streams
 * an embedded hex resource in batches, and the version-info methods marshal the fixed-layout
 * AppVersionInfo to and from raw bytes.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
namespace SelteTra
{
    /// <summary>
    /// Holds one open HID stream in a field, so calls on an instance go through that stream one
    /// request-and-reply pair at a time.
    /// </summary>
    public class HIDBootloader
{
    /// <summary>
    /// With Pack = 1 the marshalled layout is 2+1+1+1+1+18+8+48 = 80 bytes with no gaps. The field
    /// order here fixes the byte offsets that the device's raw version record is mapped onto.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AppVersionInfo
    {
        public ushort AppId;             // 2 bytes (UInt16)
        public byte VersionYear;         // 1 byte (Byte)
        public byte VersionWeekNr;       // 1 byte (Byte)
        public byte VersionBuild;        // 1 byte (Byte)
        [MarshalAs(UnmanagedType.U1)]
        public bool NeedIo;              // 1 byte (Boolean)
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] Padding;           // 18 bytes
        public UInt64 RequiredSelftestResult; // 8 bytes (UInt64)
        /// <summary>
        /// AppName is marshalled as a fixed 48-byte character field, not a pointer, so the struct
        /// size stays constant.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = APPNAME_MAX_LEN)]
        public string AppName;           // 48 bytes
    }

    private const int VendorId = 0x04D8;
    private const int ProductId = 0x003C;

    private HidDevice bl;
    private HidStream stream;
    private Action<string> logAction;

    public HIDBootloader(Action<string> logAction)
    {
        this.logAction = logAction;
    }

    private void Log(string message)
    {
        logAction?.Invoke(message);
    }

    public bool GetDevice()
    {
        // Only the first matching device is used when several are attached.
        var dev = DeviceList.Local.GetHidDevices(VendorId, ProductId).FirstOrDefault();
        if (dev == null)
        {
            return false;
        }

        bl = dev;
        try
        {
            // If opening fails, bl is still set but stream keeps its previous value, which is null
            // unless an earlier call opened one.
            stream = dev.Open();
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    public void CloseDevice()
    {
        stream?.Close();
        stream = null;
    }

    /// <summary>
    /// Returns false when no stream is open or a write throws. The error is logged rather than
    /// rethrown.
    /// </summary>
    public bool SendFrame(byte command, byte[] data = null)
    {
        if (stream is null)
        {
            Log("Device stream is not open.");
            return false;
        }

        try
        {
            var toSend = BuildFrame(command, data);
            var offset = 0;

            while (offset < toSend.Length)
            {
                // Each HID report is 65 bytes: byte 0 stays 0 as the report id and bytes 1–64
                // carry frame data. The last report is zero-padded, so a 100-byte frame goes out
                // as reports carrying 64 and 36 bytes.
                var report = new byte[65];
                var toWrite = Math.Min(toSend.Length - offset, 64);
                Array.Copy(toSend, offset, report, 1, toWrite);
                stream.Write(report, 0, report.Length);
                offset += toWrite;
            }

            return true;
        }
        catch (Exception ex)
        {
            Log("Error sending frame: " + ex.Message);
            return false;
        }
    }

    private const byte SOH = 0x01;
    private const byte EOT = 0x04;
    private const byte DLE = 0x10;

    /// <summary>
    /// Sixteen-entry lookup table; CalculateCRC indexes it by 4-bit values, so each data byte costs
    /// two lookups.
    /// </summary>
    private static readonly ushort[] crc_table = new ushort[]
    {
        0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50A5, 0x60C6, 0x70E7,
        0x8108, 0x9129, 0xA14A, 0xB16B, 0xC18C, 0xD1AD, 0xE1CE, 0xF1EF
    };
    /// <summary>
    /// The CRC covers the command and data before escaping and is appended low byte first. Escaping
    /// then also applies to the CRC bytes, and SOH and EOT are added last so they are never
    /// escaped.
    /// </summary>
    private byte[] BuildFrame(byte command, byte[] data)
    {
        var payload = new List<byte>();
        payload.Add(command);
        if (data != null)
        {
            payload.AddRange(data);
        }

        var crc = CalculateCRC(payload);
        payload.Add((byte)(crc & 0xFF));
        payload.Add((byte)(crc >> 8));

        // Handle DLE stuffing
        for (int i = 0; i < payload.Count; i++)
        {
            if (payload[i] == SOH || payload[i] == EOT || payload[i] == DLE)
            {
                // Insert(i++, DLE) places the escape and moves i onto the original byte, and the
                // loop's own i++ steps past it, so each byte is escaped once. For example, payload
                // 01 10 becomes 10 01 10 10, framed as 01 10 01 10 10 04.
                payload.Insert(i++, DLE);
            }
        }

        payload.Insert(0, SOH);
        payload.Add(EOT);

        return payload.ToArray();
    }

    /// <summary>
    /// Starts from 0 and folds in the high nibble, then the low nibble, of each byte. An empty list
    /// gives 0. ReadResponse runs the same routine over the unescaped command and data to check
    /// replies.
    /// </summary>
    private ushort CalculateCRC(List<byte> data)
    {
        ushort crc = 0;

        for (int j = 0; j < data.Count; j++)
        {
            uint Crc_index = (uint)((crc >> 12) ^ (data[j] >> 4));
            crc = (ushort)(crc_table[Crc_index & 0xF] ^ (crc << 4));
            Crc_index = (uint)((crc >> 12) ^ (data[j]));
            crc = (ushort)(crc_table[Crc_index & 0xF] ^ (crc << 4));
        }
        return crc;
    }

    public byte[] ReadResponse(byte cmdExpected)
    {
        if (stream is null)
        {
            Log("Device stream is not open.");
            return null;
        }

        try
        {
            // The reassembly buffer is a fixed 2048 bytes. Data beyond it makes Array.Copy throw,
            // which the outer catch turns into "Device disconnected".
            var responseBufferGrowing = new byte[2048];

            var usedResponseBytes = 0;
            var latestEot = 0;

            var endFlagFound = false;
            var posEotAccepted = 0;
            try
            {
                
                while (!endFlagFound)
                {
                    var responseBytes = new byte[65];
                    var i= stream.Read(responseBytes, 0, responseBytes.Length);
                    // Byte 0 of each incoming report is the report id and is dropped, so i - 1
                    // payload bytes are appended.
                    Array.Copy(responseBytes, 1, responseBufferGrowing, usedResponseBytes, i - 1);
                    usedResponseBytes += (i - 1);

                    var searchPos = latestEot;
                    while (true) 
                    {
                        var eotPos = Array.IndexOf(responseBufferGrowing, EOT, searchPos);
                        if (eotPos == -1)
                        {
                            latestEot = usedResponseBytes;
                            break;
                        }

                        var dleCount = 0;
                        // Counts consecutive DLEs just before the EOT. An odd count means the EOT
                        // itself is escaped data; an even count, including zero, means it ends the
                        // frame. So 10 04 continues the search, while 10 10 04 is an escaped DLE
                        // followed by a real end.
                        for (var k = eotPos - 1; k >= 0 && responseBufferGrowing[k] == DLE; k--)
                        {
                            dleCount++;
                        }

                        if (dleCount % 2 == 0)
                        {
                            endFlagFound = true;
                            posEotAccepted = eotPos;
                            break;
                        }
                        else
                        {
                            searchPos = eotPos + 1;
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                // Timeout is expected
            }
            if (usedResponseBytes < 16)
            {
                Log("No response received.");
                return null;
            }

            // Take stops before the accepted EOT and Skip drops the leading SOH. When no EOT was
            // accepted, posEotAccepted is 0 and the list is empty.
            var response = responseBufferGrowing.Take(posEotAccepted).Skip(1).ToList();
            // DLE removal
            for (int j = 0; j < response.Count; j++)
            {
                if(response[j] == DLE)
                {
                    // After removing an escape, j++ skips the byte that moved into position j, so
                    // an escaped DLE (10 10) keeps one DLE.
                    response.RemoveAt(j);
                }
            }

            // No accepted EOT leaves the list empty; a frame needs the command and the two CRC bytes.
            if (response.Count < 3)
            {
                Log("Invalid response received.");
                return null;
            }

            var receivedCommand = response[0];
            // The CRC arrives low byte first, matching how BuildFrame appends it.
            var receivedCRC = (ushort)((response[response.Count - 1] << 8) | response[response.Count - 2]);
            response.RemoveRange(response.Count - 2, 2);
            var calculatedCRC = CalculateCRC(response);
            // The command byte is part of the CRC, so it is removed only after the CRC has been
            // calculated.
            response.RemoveAt(0); // Remove command byte

            if (receivedCommand != cmdExpected || receivedCRC != calculatedCRC)
            {
                Log("Invalid response received.");
                return null;
            }

            return response.ToArray();
        }
        catch (Exception ex)
        {
            Log("Error reading response: " + ex.Message);
            // Any unexpected error, including the buffer overflow above, reaches callers as a
            // generic exception rather than a null result.
            throw new Exception("Device disconnected");
        }
    }

    /// <summary>
    /// Returns the first two reply bytes as the bootloader's major and minor version, or null if
    /// sending fails or the reply is short or invalid.
    /// </summary>
    public (byte major, byte minor)? ReadBootInfo()
    {
        if (!SendFrame(0x01))
        {
            return null;
        }

        var response = ReadResponse(0x01);
        if (response is null || response.Length < 2)
        {
            Log("Invalid response for ReadBootInfo.");
            return null;
        }

        byte majorVersion = response[0];
        byte minorVersion = response[1];

        Log($"Bootloader Version: {majorVersion}.{minorVersion}");

        return (majorVersion, minorVersion);
    }

    /// <summary>
    /// Any valid 0x02 reply counts as success; its content is not inspected.
    /// </summary>
    public bool EraseFlash()
    {
        SendFrame(0x02);
        var response = ReadResponse(0x02);
        if (response is null)
        {
            return false;
        }

        return true;
    }
    private const byte CMD_CRYPTO_BEGIN = 0x15;
    private const byte CMD_VERIFY_IMAGE = 0x16;
    public const uint AppImageBase = 0x9D010000;
    private byte[] responseLengtVariable = new byte[] { 6, 8, 10, 12, 14 };
    private const int APPNAME_MAX_LEN = 48;

    /// <summary>
    /// Sends the CryptoBegin (0x15) command with the format version, key id, release id, image base,
    /// image length, nonce and MAC of the firmware image. Returns true only when the device responds 0x01.
    /// </summary>
    internal bool CryptoBegin(BB.versioninfo vi, uint imageBase, uint imageLen)
    {
        // Lengths are checked here because the device expects the nonce and MAC at fixed offsets
        // within the payload.
        if (vi.nonce == null || vi.nonce.Length != 12 || vi.mac == null || vi.mac.Length != 16)
        {
            Log("CryptoBegin: missing/invalid nonce or MAC in the firmware header.");
            return false;
        }
        var payload = new List<byte>();
        payload.Add(vi.formatVersion);
        payload.Add(vi.keyId);
        payload.AddRange(BitConverter.GetBytes(vi.releaseId));
        payload.AddRange(BitConverter.GetBytes(imageBase));
        payload.AddRange(BitConverter.GetBytes(imageLen));
        payload.AddRange(vi.nonce);
        payload.AddRange(vi.mac);

        if (!SendFrame(CMD_CRYPTO_BEGIN, payload.ToArray()))
        {
            return false;
        }
        var response = ReadResponse(CMD_CRYPTO_BEGIN);
        if (response == null || response.Length < 1)
        {
            return false;
        }
        return response[0] == 0x01;
    }

    /// <summary>
    /// Sends the VerifyImage (0x16) command. Returns true only when the device responds 0x01.
    /// </summary>
    public bool VerifyImage()
    {
        if (!SendFrame(CMD_VERIFY_IMAGE))
        {
            return false;
        }
        var response = ReadResponse(CMD_VERIFY_IMAGE);
        if (response == null || response.Length < 1)
        {
            return false;
        }
        return response[0] == 0x01;
    }
    /// <summary>
    /// Sends one record as a 0x03 frame without reading a reply. Records over 512 bytes are
    /// refused. FlashHexFile sends its larger batches directly and reads a reply for each.
    /// </summary>
    public bool ProgramFlash(byte[] hexRecord)
    {
        if (hexRecord is null || hexRecord.Length > 512)
        {
            Log("Hex record is null or exceeds maximum allowed size.");
            return false;
        }

        return SendFrame(0x03, hexRecord);
    }

    /// <summary>
    /// The address and length go out as 4 bytes each in host byte order. The reply CRC is read low
    /// byte first. Failure throws instead of returning a sentinel value.
    /// </summary>
    public ushort ReadCRC(uint address, uint length)
    {
        var data = new byte[8];
        Array.Copy(BitConverter.GetBytes(address), 0, data, 0, 4);
        Array.Copy(BitConverter.GetBytes(length), 0, data, 4, 4);

        SendFrame(0x04, data);
        var response = ReadResponse(0x04);
        if (response is null || response.Length < 2)
        {
            throw new Exception("Failed to read CRC");
        }
        ushort crc = (ushort)(response[0] & 0xFF);
        crc = (ushort)(crc | (response[1] << 8));
        return crc;
    }

    /// <summary>
    /// Only sends the command; no reply is read.
    /// </summary>
    public bool JumpToApplication()
    {
        return SendFrame(0x05);
    }

    /// <summary>
    /// Shared by the EEPROM and OTP read commands. A reply shorter than 3 bytes throws, so callers
    /// get either data or an exception.
    /// </summary>
    private byte[] readEeprom(byte command)
    {
        SendFrame(command);
        var res = ReadResponse(command);
        if (res is null || res.Length < 3)
        {
            throw new Exception($"Invalid response for readEeprom command {command}");
        }
        return res;
    }

    /// <summary>
    /// The first reply byte is a status, and only 0x01 counts as a full write.
    /// </summary>
    private bool writeEeprom(byte command, byte[] data)
    {
        SendFrame(command, data);
        var res = ReadResponse(command);
        if (res is null || res.Length < 1)
        {
            Log($"Invalid response for WriteEeprom command : {command}");
            return false;
        }

        if (res[0] != 0x01)
        {
            Log($"Could not write all data for WriteEeprom command : {command}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the decoded bytes of the next line that starts with ':' and has an even number of
    /// hex digits after it. Other lines are skipped, and null marks the end of the stream. Record
    /// checksums are not checked here, and non-hex text throws FormatException.
    /// </summary>
    private byte[] ReadNextHexLine(StreamReader reader)
    {
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.StartsWith(":"))
            {
                var hexLine = line.Substring(1);
                if (hexLine.Length % 2 == 0)
                {
                    var result = new byte[hexLine.Length / 2];
                    for (int i = 0; i < hexLine.Length; i += 2)
                    {
                        result[i / 2] = Convert.ToByte(hexLine.Substring(i, 2), 16);
                    }
                    return result;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// Compares every field; AppName by string value and Padding element by element.
    /// </summary>
    public static bool CompareVI(AppVersionInfo VI1, AppVersionInfo VI2)
    {
        return VI1.AppId == VI2.AppId &&
               VI1.VersionYear == VI2.VersionYear &&
               VI1.VersionWeekNr == VI2.VersionWeekNr &&
               VI1.VersionBuild == VI2.VersionBuild &&
               VI1.NeedIo == VI2.NeedIo &&
               VI1.RequiredSelftestResult == VI2.RequiredSelftestResult &&
               VI1.AppName == VI2.AppName &&
               VI1.Padding.SequenceEqual(VI2.Padding);
    }
        
    public AppVersionInfo ReadVersionInfo()
    {
        var rawData = ReadVersionInfoRaw();
        var handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
        try
        {
            // The marshaller reads the struct's full packed size from the start of the buffer, so
            // the raw reply must follow the AppVersionInfo byte layout.
            return (AppVersionInfo)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(AppVersionInfo));
        }
        finally
        {
            handle.Free();
        }
    }

    public bool WriteVersionInfo(AppVersionInfo versionInfo)
    {
        // The buffer is sized to the marshalled struct, so the device receives exactly the packed
        // 80-byte layout.
        var rawData = new byte[Marshal.SizeOf(typeof(AppVersionInfo))];
        var handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
        try
        {
            Marshal.StructureToPtr(versionInfo, handle.AddrOfPinnedObject(), false);
        }
        finally
        {
            handle.Free();
        }
        return WriteVersionInfoRaw(rawData);
    }



    public byte[] ReadVersionInfoRaw()
    {
        return readEeprom(0x06);
    }

    public bool WriteVersionInfoRaw(byte[] data)
    {
        return writeEeprom(0x07, data);
    }

    public byte[] ReadOTP()
    {
        return readEeprom(0x08);
    }

    public bool WriteOTP(byte[] data)
    {
        return writeEeprom(0x09, data);
    }

    public byte[] ReadSettings()
    {
        return readEeprom(0x0A);
    }

    public bool WriteSettings(byte[] data)
    {
        return writeEeprom(0x0B, data);
    }

    public byte[] ReadErrorMemory()
    {
        return readEeprom(0x0C);
    }

    public bool ClearErrorMemory()
    {
        SendFrame(0x0D);
        var res = ReadResponse(0x0D);
        if (res is null || res.Length < 1)
        {
            return false;
        }
        return res[0] == 0x01;
    }

    public byte[] ReadExtraData()
    {
        return readEeprom(0x0E);
    }

    public bool ClearExtraData()
    {
        SendFrame(0x0F);
        var res = ReadResponse(0x0F);
        if (res is null || res.Length < 1)
        {
            return false;
        }
        return res[0] == 0x01;
    }

    public bool StartSelfTest()
    {
        SendFrame(0x10);
        var res = ReadResponse(0x10);
        if (res is null || res.Length < 1)
        {
            return false;
        }
        return res[0] == 0x01;
    }


    public byte[] ReadSelfTestResult()
    {
        SendFrame(0x11);
        var res = ReadResponse(0x11);
        // Unlike readEeprom, this and the following readers return an empty array on failure
        // instead of throwing.
        if (res is null || res.Length < 1)
        {
            return [];
        }
        return res;
    }

    public byte[] ReadAppID()
    {
        SendFrame(0x12);
        var res = ReadResponse(0x12);
        if (res is null || res.Length < 1)
        {
            return [];
        }
        return res;
    }

    public byte[] ReadDidSelfTest()
    {
        SendFrame(0x13);
        var res = ReadResponse(0x13);
        if (res is null || res.Length < 1)
        {
            return [];
        }
        return res;
    }
    public byte[] ReadReserved()
    {
        SendFrame(0x14);
        var res = ReadResponse(0x14);
        if (res is null || res.Length < 1)
        {
            return [];
        }
        return res;
    }

    /// <summary>
    /// Reads the whole embedded hex resource, then sends its decoded records in batched 0x03
    /// frames, waiting for a reply after each. Returns false on a missing resource, a failed batch,
    /// or any exception, which is logged.
    /// </summary>
    public bool FlashHexFile(Action<int> reportProgress, string resourceName)
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                Log($"Resource '{resourceName}' not found.");
                return false;
            }
            using var reader = new StreamReader(stream);

            // Pre-read all lines to calculate total progress steps.
            var lines = new List<byte[]>();
            byte[] bytes;
            // Reading every record first gives the total needed for percentage progress.
            while ((bytes = ReadNextHexLine(reader)) != null)
            {
                lines.Add(bytes);
            }

            var totalItems = lines.Count;
            var processedItems = 0;

            // Records are batched into frames of up to BatchMaxBytes bytes.
            var batch = new List<byte>(1864);
            // Returns true for an empty batch. Otherwise success depends only on a valid reply to
            // the 0x03 frame. The batch is cleared in both outcomes.
            Func<bool> flushBatch = () =>
            {
                if (batch.Count == 0)
                {
                    return true;
                }
                SendFrame(0x03, batch.ToArray());
                var res = ReadResponse(0x03);
                batch.Clear();
                return res != null;
            };

            const int BatchMaxBytes = 1800;

            foreach (var line in lines)
            {
                // A batch is flushed only when it is non-empty and the next record would push it
                // past 1800 bytes. For example, 1790 bytes plus a 21-byte record gives 1811, so
                // the 1790 bytes are sent first. A single record larger than the limit is still
                // sent alone.
                if (batch.Count > 0 && batch.Count + line.Length > BatchMaxBytes)
                {
                    if (!flushBatch())
                    {
                        return false;
                    }
                }

                batch.AddRange(line);
                processedItems++;

                if (totalItems > 0)
                {
                    // Progress counts records added to a batch, so it reaches 100 before the final
                    // flush has been sent.
                    reportProgress((int)((processedItems * 100.0) / totalItems));
                }
            }

            // The final partial batch is sent here, and its result decides the return value.
            return flushBatch();
        }
        catch (Exception ex)
        {
            Log("Failed to flash hex: " + ex.Message);
            return false;
        }
    }

}
}
