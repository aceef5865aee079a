/*
 * Validates, formats and stores unlock codes that pair a hex function id with either an
 * 8-character VIN tail or an 8-character license block, using an 8-digit code whose last two
 * digits are a mod-97 check. Typed entries go through NormalizeCode and TryParseEntry, and
 * TypoCheck or TypoCheckContext then confirms the check digits. Accepted slots are kept as 32-byte
 * records in the upper 512 bytes of a 1024-byte settings region, which holds at most 16 slots.
 * BuildSlotRecord and ParseSlotRecord convert between TokenSlot and that record layout, WriteSlots
 * and ReadSlots handle the whole token area, and BuildRegion merges a settings blob with an
 * existing token area. SelfTest runs fixed vectors through all of these without hardware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelteTra
{
    public static class TokenCodec
    {
        /// <summary>
        /// Whole settings region. Bytes 0 to 511 hold the settings blob and bytes 512 to 1023 hold
        /// the token area, so MaxSlots works out to 512 / 32 = 16.
        /// </summary>
        public const int RegionSize = 1024;
        public const int TokenAreaOffset = 512;
        public const int TokenAreaLength = 512;
        public const int TokenSize = 32;
        public const int MaxSlots = TokenAreaLength / TokenSize;
        public const int ContextLength = 8;
        public const int Vin8Length = 8;
        public const int CodeLength = 8;
        public const int AuthDigits = 6;
        public const int FunctionDigits = 4;
        /// <summary>
        /// Stored in each slot's version byte. 0x01 means the context is a VIN tail and 0x02 means
        /// it is a license block.
        /// </summary>
        public const byte VersionSingle = 0x01;
        public const byte VersionMulti = 0x02;
        public const char WildcardChar = '?';
        /// <summary>
        /// Entry lengths after separators are stripped: 4 function + 8 code = 12, or 4 function + 8
        /// block + 8 code = 20.
        /// </summary>
        public const int EntryLength = 12;
        public const int EntryLengthLicense = 20;
        public const string EntryExample = "0010-123456-22";
        public const string EntryExampleLicense = "2081-05ABC123-738377-21";
        public const int LicenseSerialLength = 6;
        public const int LicenseMaxUses = 99;

        /// <summary>
        /// Slot record layout: magic at 0 to 3, version at 4, big-endian function id at 5 to 8,
        /// ASCII context at 9 to 16, ASCII code at 17 to 24 and flags at 25. Bytes 26 to 31 stay
        /// zero.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'U', (byte)'N', (byte)'L', (byte)'K' };
        private const int SlotMagicOffset = 0;
        private const int SlotVersionOffset = 4;
        private const int SlotFunctionOffset = 5;
        private const int SlotContextOffset = 9;
        private const int SlotCodeOffset = 17;
        private const int SlotFlagsOffset = 25;
        public const byte FlagPaused = 0x50;

        /// <summary>
        /// VIN tails may contain the '?' wildcard, but license blocks may not (IsBlockChar).
        /// </summary>
        public static bool IsVin8Char(char c)
        { return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == WildcardChar; }
        public static bool IsBlockChar(char c)
        { return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'); }

        public static bool TryNormalizeVin8(string vin, out string vin8, out string error)
        {
            vin8 = null;
            if (string.IsNullOrWhiteSpace(vin)) { error = "Enter a VIN."; return false; }
            string v = vin.Trim().ToUpperInvariant();
            // Keeps only the last 8 characters, so "1FTFW1RG5NFA12345" becomes "NFA12345". An
            // input shorter than 8 characters after trimming is rejected.
            if (v.Length > Vin8Length) v = v.Substring(v.Length - Vin8Length);
            if (v.Length < Vin8Length) { error = "VIN must be at least " + Vin8Length + " characters."; return false; }
            foreach (char c in v)
            {
                if (!IsVin8Char(c)) { error = "VIN contains an invalid character '" + c + "'."; return false; }
            }
            vin8 = v; error = null; return true;
        }

        public static bool TryNormalizeLicenseBlock(string block, out string normalized, out string error)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(block)) { error = "Enter the license block."; return false; }
            string v = block.Trim().ToUpperInvariant();
            if (v.Length != ContextLength) { error = "The license block must be " + ContextLength + " characters (2 digits + " + LicenseSerialLength + "-character serial)."; return false; }
            foreach (char c in v)
            {
                if (!IsBlockChar(c)) { error = "The license block contains an invalid character '" + c + "'."; return false; }
            }
            // The first two characters are the vehicle count, so "05ABC123" grants 5 uses and has
            // the serial "ABC123".
            if (v[0] < '0' || v[0] > '9' || v[1] < '0' || v[1] > '9')
            { error = "The license block must start with 2 digits (the number of vehicles)."; return false; }
            if (UsesFromBlock(v) == 0) { error = "A license must grant at least one vehicle."; return false; }
            normalized = v; error = null; return true;
        }

        public static int UsesFromBlock(string block)
        {
            if (block == null || block.Length != ContextLength) return 0;
            if (block[0] < '0' || block[0] > '9' || block[1] < '0' || block[1] > '9') return 0;
            // Two decimal digits can reach at most 99, so "00" yields 0. Callers treat 0 as an
            // invalid license.
            int uses = (block[0] - '0') * 10 + (block[1] - '0');
            return uses > LicenseMaxUses ? LicenseMaxUses : uses;
        }

        public static string NormalizeCode(string code)
        {
            // Strips only the separators space, dash, dot, tab and underscore. Other characters
            // stay and are rejected later by the length or digit checks. Case is not changed here.
            if (string.IsNullOrEmpty(code)) return string.Empty;
            StringBuilder sb = new StringBuilder(code.Length);
            foreach (char c in code)
            {
                if (c == ' ' || c == '-' || c == '.' || c == '\t' || c == '_') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static bool IsValidCode(string code)
        {
            if (code == null || code.Length != CodeLength) return false;
            foreach (char c in code) { if (c < '0' || c > '9') return false; }
            return true;
        }

        /// <summary>FFFF-AAAAAA-CC short form or the FFFF-LLLLLLLL-AAAAAA-CC license form.</summary>
        public static bool TryParseEntry(string text, out TokenEntry entry, out string error)
        {
            entry = null;
            // Uppercasing lets lower-case hex in the function block and lower-case letters in the
            // license block pass the later checks.
            string entryText = NormalizeCode(text ?? string.Empty).ToUpperInvariant();
            if (entryText.Length == 0) { error = "Enter the code."; return false; }
            if (entryText.Length != EntryLength && entryText.Length != EntryLengthLicense)
            {
                if (entryText.Length < EntryLength)
                    error = "The code looks like " + EntryExample + " (" + entryText.Length + " of " + EntryLength + " characters entered).";
                else
                    error = "The code looks like " + EntryExample + ", or " + EntryExampleLicense + " for a multi-vehicle license " +
                            "(" + entryText.Length + " characters entered, expected " + EntryLength + " or " + EntryLengthLicense + ").";
                return false;
            }
            string fnText = entryText.Substring(0, FunctionDigits);
            foreach (char c in fnText)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')))
                { error = "The first block must be " + FunctionDigits + " hex characters."; return false; }
            }
            // The 4 hex characters have already been checked, so Parse cannot fail here. The
            // result is 0 to 0xFFFF.
            uint fn = uint.Parse(fnText, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);
            bool isLicense = entryText.Length == EntryLengthLicense;
            string context = null;
            // For the 20-character form, "2081-05ABC123-738377-21" becomes "208105ABC12373837721":
            // function "2081", block "05ABC123", code "73837721". The short form leaves Context
            // null because the VIN is supplied separately.
            if (isLicense && !TryNormalizeLicenseBlock(entryText.Substring(FunctionDigits, ContextLength), out context, out error))
                return false;
            // The code is always the last 8 characters, whichever of the two forms was entered.
            string code = entryText.Substring(entryText.Length - CodeLength);
            if (!IsValidCode(code)) { error = "The last two blocks must be digits."; return false; }
            entry = new TokenEntry { FunctionId = fn, Version = isLicense ? VersionMulti : VersionSingle, Context = context, Code = code };
            error = null;
            return true;
        }

        public static string FormatEntry(uint functionId, byte version, string context, string code)
        {
            if (!IsValidCode(code)) return string.Empty;
            // Splits the code into 6 auth digits and 2 check digits, so "72838411" becomes
            // "728384-11".
            string block = code.Substring(0, AuthDigits) + "-" + code.Substring(AuthDigits);
            // Only multi-vehicle entries show the context. A VIN-based entry prints only the
            // function and code, whatever context it carries.
            if (version == VersionMulti && context != null)
                return string.Format("{0:X4}-{1}-{2}", functionId, context, block);
            return string.Format("{0:X4}-{1}", functionId, block);
        }

        public static string FormatEntry(TokenSlot slot)
        {
            return slot == null ? string.Empty : FormatEntry(slot.FunctionId, slot.Version, slot.Context, slot.Code);
        }

        /// <summary>
        /// Packs 4 big-endian function bytes, 8 context ASCII bytes and 6 auth ASCII bytes into 18
        /// bytes. It reads them as one base-256 number and reduces it mod 97 after each byte, so
        /// the value never exceeds 96*256+255. Callers must pass exactly 8 and 6 characters;
        /// TypoCheckContext ensures this.
        /// </summary>
        public static uint Mod97Residue(uint functionId, string context, string auth6)
        {
            byte[] input = new byte[FunctionDigits + ContextLength + AuthDigits];
            input[0] = (byte)(functionId >> 24);
            input[1] = (byte)(functionId >> 16);
            input[2] = (byte)(functionId >> 8);
            input[3] = (byte)functionId;
            Encoding.ASCII.GetBytes(context).CopyTo(input, 4);
            Encoding.ASCII.GetBytes(auth6).CopyTo(input, FunctionDigits + ContextLength);
            uint value = 0;
            foreach (byte b in input) value = (value * 256u + b) % 97u;
            return value;
        }

        public static bool TypoCheck(uint functionId, string vin, string code)
        {
            string vin8, ignored;
            // The VIN is cut to its last 8 characters first, so only the tail affects the check.
            if (!TryNormalizeVin8(vin, out vin8, out ignored)) return false;
            return TypoCheckContext(functionId, vin8, code);
        }

        public static bool TypoCheckContext(uint functionId, string context, string code)
        {
            if (!IsValidCode(code) || context == null || context.Length != ContextLength) return false;
            // The last two digits are the check value. Values 97 to 99 can never satisfy the
            // equation and are rejected outright.
            uint b = uint.Parse(code.Substring(AuthDigits, CodeLength - AuthDigits));
            if (b >= 97) return false;
            uint total = Mod97Residue(functionId, context, code.Substring(0, AuthDigits));
            // A code passes when the residue r followed by the two check digits is 1 mod 97. For r
            // = 0 the check digits must be 01. For r = 1, 100 mod 97 = 3, so they must be 95,
            // because 100 + 95 = 195 = 2*97 + 1.
            return (total * 100 + b) % 97 == 1;
        }

        public static byte[] BuildSlotRecord(TokenSlot slot)
        {
            // Checks only lengths, code digits and version. Context characters are not checked,
            // and the check digits are not verified, so a record can be written that
            // TypoCheckContext would reject.
            if (slot == null) throw new ArgumentNullException("slot");
            if (slot.Context == null || slot.Context.Length != ContextLength)
                throw new ArgumentException("Slot context must be exactly " + ContextLength + " characters.", "slot");
            if (!IsValidCode(slot.Code)) throw new ArgumentException("Slot code must be " + CodeLength + " decimal digits.", "slot");
            if (slot.Version != VersionSingle && slot.Version != VersionMulti)
                throw new ArgumentException("Unsupported slot version 0x" + slot.Version.ToString("X2") + ".", "slot");
            byte[] data = new byte[TokenSize];
            Array.Copy(Magic, 0, data, SlotMagicOffset, Magic.Length);
            data[SlotVersionOffset] = slot.Version;
            data[SlotFunctionOffset + 0] = (byte)(slot.FunctionId >> 24);
            data[SlotFunctionOffset + 1] = (byte)(slot.FunctionId >> 16);
            data[SlotFunctionOffset + 2] = (byte)(slot.FunctionId >> 8);
            data[SlotFunctionOffset + 3] = (byte)slot.FunctionId;
            Encoding.ASCII.GetBytes(slot.Context).CopyTo(data, SlotContextOffset);
            Encoding.ASCII.GetBytes(slot.Code).CopyTo(data, SlotCodeOffset);
            // A running slot leaves the flags byte at 0.
            if (slot.IsPaused) data[SlotFlagsOffset] = FlagPaused;
            return data;
        }

        public static TokenSlot ParseSlotRecord(byte[] data, int offset)
        {
            // Returns null instead of throwing, so ReadSlots can skip empty or damaged positions.
            if (data == null || offset < 0 || offset + TokenSize > data.Length) return null;
            for (int i = 0; i < Magic.Length; i++) { if (data[offset + i] != Magic[i]) return null; }
            byte version = data[offset + SlotVersionOffset];
            if (version != VersionSingle && version != VersionMulti) return null;
            uint fn = 0;
            for (int i = 0; i < FunctionDigits; i++) fn = (fn << 8) | data[offset + SlotFunctionOffset + i];
            string context = Encoding.ASCII.GetString(data, offset + SlotContextOffset, ContextLength);
            foreach (char c in context)
            {
                // VIN slots accept '?', but license slots need strict letters and digits.
                if (!(version == VersionMulti ? IsBlockChar(c) : IsVin8Char(c))) return null;
            }
            // UsesFromBlock returns 0 both for "00" and for a block not starting with two digits,
            // so this one test covers both cases.
            if (version == VersionMulti && UsesFromBlock(context) == 0) return null;
            string code = Encoding.ASCII.GetString(data, offset + SlotCodeOffset, CodeLength);
            if (!IsValidCode(code)) return null;
            // Any flags value other than 0x50 reads as running.
            return new TokenSlot
            {
                FunctionId = fn,
                Version = version,
                Context = context,
                Code = code,
                IsPaused = data[offset + SlotFlagsOffset] == FlagPaused
            };
        }

        public static bool IsValidRegion(byte[] region)
        { return region != null && region.Length == RegionSize; }

        public static bool IsSecondLicense(IEnumerable<TokenSlot> existing, TokenSlot candidate)
        {
            if (candidate == null || !candidate.IsLicense || existing == null) return false;
            // True when the candidate is a license and some existing license is not SameTarget
            // with it. Any non-license candidate gives false.
            return existing.Any(s => s != null && s.IsLicense && !s.SameTarget(candidate));
        }

        public static TokenSlot FindLicense(IEnumerable<TokenSlot> slots)
        {
            return slots == null ? null : slots.FirstOrDefault(s => s != null && s.IsLicense);
        }

        public static List<TokenSlot> ReadSlots(byte[] region)
        {
            List<TokenSlot> slots = new List<TokenSlot>();
            if (!IsValidRegion(region)) return slots;
            // Scans all 16 positions and drops invalid ones. The list is packed, so a list index
            // need not match the slot's position in the region.
            for (int i = 0; i < MaxSlots; i++)
            {
                TokenSlot slot = ParseSlotRecord(region, TokenAreaOffset + i * TokenSize);
                if (slot != null) slots.Add(slot);
            }
            return slots;
        }

        public static void WriteSlots(byte[] region, IEnumerable<TokenSlot> slots)
        {
            if (!IsValidRegion(region)) throw new ArgumentException("Settings region must be exactly " + RegionSize + " bytes.", "region");
            // Clears the whole token area first, so slots removed from the list do not survive. If
            // BuildSlotRecord throws, the area is left cleared, with only the slots before the
            // failing one written.
            Array.Clear(region, TokenAreaOffset, TokenAreaLength);
            int index = 0;
            foreach (TokenSlot slot in slots)
            {
                // Slots beyond the 16th are dropped without an error. A null entry makes
                // BuildSlotRecord throw.
                if (index >= MaxSlots) break;
                byte[] record = BuildSlotRecord(slot);
                Array.Copy(record, 0, region, TokenAreaOffset + index * TokenSize, TokenSize);
                index++;
            }
        }

        /// <summary>
        /// Returns a new 1024-byte region. For a 300-byte blob, bytes 0 to 299 come from the blob,
        /// 300 to 511 are zero and 512 to 1023 come from currentRegion. For a 700-byte blob, bytes
        /// 0 to 699 come from the blob and the rest are zero.
        /// </summary>
        public static byte[] BuildRegion(byte[] settingsBlob, byte[] currentRegion)
        {
            byte[] region = new byte[RegionSize];
            int length = settingsBlob == null ? 0 : Math.Min(settingsBlob.Length, RegionSize);
            // The old token area is kept only when the blob does not reach into it and
            // currentRegion has the right size. A null blob keeps the tokens but zeroes the
            // settings.
            if (length <= TokenAreaOffset && IsValidRegion(currentRegion))
                Buffer.BlockCopy(currentRegion, TokenAreaOffset, region, TokenAreaOffset, TokenAreaLength);
            if (length > 0) Buffer.BlockCopy(settingsBlob, 0, region, 0, length);
            return region;
        }

        /// <summary>
        /// Uses the same 512-byte limit that BuildRegion uses to decide whether existing tokens are
        /// kept.
        /// </summary>
        public static bool FitsBelowTokenArea(int settingsBlobLength)
        { return settingsBlobLength <= TokenAreaOffset; }

        /// <summary>Hardware-free reference vector check.</summary>
        public static string SelfTest()
        {
            // Returns null when every check passes. Otherwise it returns the failure texts joined
            // with "; ".
            List<string> failures = new List<string>();
            var vectors = new[]
            {
                new { Fn = (uint)0x0010, Code = "41945123" },
                new { Fn = (uint)0x0002, Code = "75505042" },
                new { Fn = (uint)0x2001, Code = "72838411" }
            };
            foreach (var v in vectors)
            {
                // The full VIN is reduced to "NFA12345" by TypoCheck. The negative cases that
                // follow change one input each: the function, the last VIN character, or the last
                // check digit.
                if (!TypoCheck(v.Fn, "1FTFW1RG5NFA12345", v.Code))
                    failures.Add("vector 0x" + v.Fn.ToString("X4") + "/" + v.Code + " rejected");
            }
            if (TypoCheck(0x0010, "1FTFW1RG5NFA12345", "72838411")) failures.Add("wrong function accepted");
            if (TypoCheck(0x2001, "1FTFW1RG5NFA12346", "72838411")) failures.Add("wrong VIN accepted");
            if (TypoCheck(0x2001, "1FTFW1RG5NFA12345", "72838410")) failures.Add("mistyped code accepted");
            if (!TypoCheckContext(0x2081, "05ABC123", "73837721")) failures.Add("license vector 0x2081/05ABC123/73837721 rejected");
            if (TypoCheckContext(0x2081, "05ABC124", "73837721")) failures.Add("wrong license block accepted");
            if (TypoCheckContext(0x2001, "05ABC123", "73837721")) failures.Add("wrong function on license accepted");

            TokenEntry entry; string error;
            if (!TryParseEntry("0010-419451-23", out entry, out error) || entry.FunctionId != 0x0010 || entry.Code != "41945123" || entry.IsLicense)
                failures.Add("single-VIN entry did not parse");
            if (!TryParseEntry("001041945123", out entry, out error) || entry.FunctionId != 0x0010) failures.Add("entry without separators did not parse");
            if (!TryParseEntry(EntryExampleLicense, out entry, out error) || !entry.IsLicense || entry.FunctionId != 0x2081 ||
                entry.Context != "05ABC123" || entry.Code != "73837721" || entry.LicenseUses != 5)
                failures.Add("license entry did not parse");
            if (TryParseEntry("0010-419451-2", out entry, out error)) failures.Add("short entry accepted");
            if (TryParseEntry("00G0-419451-23", out entry, out error)) failures.Add("non-hex function accepted");
            if (TryParseEntry("0010-41945A-23", out entry, out error)) failures.Add("non-digit code accepted");
            // Block "00…" gives zero uses and must be refused by TryNormalizeLicenseBlock.
            if (TryParseEntry("2081-00ABC123-738377-21", out entry, out error)) failures.Add("zero-use license accepted");

            // The context "NFA12345" passed for a single entry must not appear in the output.
            if (FormatEntry(0x2001, VersionSingle, "NFA12345", "72838411") != "2001-728384-11") failures.Add("single entry formatting wrong");
            if (FormatEntry(0x2081, VersionMulti, "05ABC123", "73837721") != EntryExampleLicense) failures.Add("license entry formatting wrong");

            // Slot round trip, wildcard single slot plus a license and a paused license.
            TokenSlot wildcard = new TokenSlot { FunctionId = 0x2001, Context = "NFA1????", Code = "12345678" };
            TokenSlot license = new TokenSlot { FunctionId = 0x2081, Version = VersionMulti, Context = "05ABC123", Code = "73837721" };
            byte[] region = new byte[RegionSize];
            WriteSlots(region, new[] { wildcard, license });
            List<TokenSlot> back = ReadSlots(region);
            if (back.Count != 2 || !back[0].SameTarget(wildcard) || back[0].Code != wildcard.Code) failures.Add("slot round trip failed");
            if (back.Count == 2 && (!back[1].IsLicense || back[1].LicenseUses != 5 || back[1].LicenseSerial != "ABC123"))
                failures.Add("license slot round trip failed");
            if (back.Count == 2 && (back[0].IsPaused || back[1].IsPaused)) failures.Add("slot read back as paused");
            // Paused licenses must survive the round trip with their use count intact.
            byte[] pausedRegion = new byte[RegionSize];
            WriteSlots(pausedRegion, new[] { license.WithPaused(true) });
            List<TokenSlot> pausedBack = ReadSlots(pausedRegion);
            if (pausedBack.Count != 1 || !pausedBack[0].IsPaused || pausedBack[0].LicenseSerial != "ABC123")
                failures.Add("paused slot round trip failed");
            // Any flags byte other than 0x50 reads as running.
            pausedRegion[SlotFlagsOffset + TokenAreaOffset] = 0xFF;
            pausedBack = ReadSlots(pausedRegion);
            if (pausedBack.Count != 1 || pausedBack[0].IsPaused) failures.Add("0xFF flags byte read as paused");
            return failures.Count == 0 ? null : string.Join("; ", failures);
        }
    }

    /// <summary>Outcome of a token import shown to the user.</summary>
    public class TokenImportResult
    {
        /// <summary>
        /// The accepted slots and the rejection reasons are two separate lists. TotalRows is their
        /// combined count, so each imported row should go into exactly one of them.
        /// </summary>
        public List<TokenSlot> Accepted { get; } = new List<TokenSlot>();
        public List<string> Rejected { get; } = new List<string>();
        public int TotalRows { get { return Accepted.Count + Rejected.Count; } }

        public string Summary(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            // The first line reads like "name: 3 of 5 token(s) accepted.", followed by one
            // indented line per rejection reason, if there are any.
            sb.AppendLine(fileName + ": " + Accepted.Count + " of " + TotalRows + " token(s) accepted.");
            if (Rejected.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Rejected:");
                foreach (string reason in Rejected) sb.AppendLine("  - " + reason);
            }
            return sb.ToString();
        }
    }
}
