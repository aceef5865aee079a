using System;
using System.Text;

namespace SelteTra
{
    /// <summary>
    /// The module's license counter, read through ReadExtraData. Bytes 0-7 hold the license block
    /// being counted (2-digit use count and 6-character serial), byte 8 the number of vehicles
    /// already coded with it.
    /// </summary>
    public class LicenseUsage
    {
        private const int CodedOffset = TokenCodec.ContextLength;

        public string Block { get; }
        public int Total => TokenCodec.UsesFromBlock(Block);
        /// <summary>Never below 0, even when the module coded more vehicles than the block grants.</summary>
        public int Remaining => Math.Max(0, Total - _coded);

        private readonly int _coded;

        private LicenseUsage(string block, int coded)
        {
            Block = block;
            _coded = coded;
        }

        /// <summary>
        /// Null when there is no counter: no data, too short, or no license block at its start.
        /// An erased counter reads 0xFF and so holds no block.
        /// </summary>
        public static LicenseUsage? TryParse(byte[]? data)
        {
            if (data == null || data.Length <= CodedOffset) return null;
            string text = Encoding.ASCII.GetString(data, 0, TokenCodec.ContextLength);
            if (!TokenCodec.TryNormalizeLicenseBlock(text, out string block, out _)) return null;
            return new LicenseUsage(block, data[CodedOffset]);
        }

        /// <summary>True for the license slot this counter belongs to.</summary>
        public bool Matches(TokenSlot slot)
        {
            return slot != null && slot.IsLicense && string.Equals(slot.Context, Block, StringComparison.Ordinal);
        }
    }
}
