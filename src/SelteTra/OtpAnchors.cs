using System.Linq;

namespace SelteTra
{
    /// <summary>
    /// The anchor space of the module's 128-byte OTP. Bytes 0-76 hold the production record
    /// (BB.GetOtpData); six 8-byte anchors follow at bytes 80-127. An anchor is free while all its
    /// bytes read 0xFF.
    /// </summary>
    public static class OtpAnchors
    {
        public const int OtpLength = 128;
        public const int AnchorOffset = 80;
        public const int AnchorSize = 8;
        public const int AnchorCount = 6;

        public static bool IsUsable(byte[]? otp)
        {
            return otp != null && otp.Length == OtpLength;
        }

        public static int FreeSlots(byte[]? otp)
        {
            if (!IsUsable(otp)) return 0;
            return Enumerable.Range(0, AnchorCount)
                .Count(i => otp!.Skip(AnchorOffset + i * AnchorSize).Take(AnchorSize).All(b => b == 0xFF));
        }

        public static bool IsExhausted(byte[]? otp)
        {
            return IsUsable(otp) && FreeSlots(otp) == 0;
        }

        public static string Describe(byte[]? otp)
        {
            if (!IsUsable(otp)) return "Anchor space : could not be read.";
            if (IsExhausted(otp)) return "Anchor space : all anchors are used.";
            return $"Anchor space : {FreeSlots(otp)} of {AnchorCount} anchors free.";
        }
    }
}
