using System;
using System.Linq;

namespace SelteTra
{
    /// <summary>One dev-token slot to write: identity (version + context + code) plus a paused flag.</summary>
    public class TokenSlot
    {
        public uint FunctionId { get; set; }
        public byte Version { get; set; } = 1;

        /// <summary>The token context. For a license (Version 2) it is an 8-char block:
        /// a 2-char use count followed by the 6-char serial.</summary>
        public string Context { get; set; }

        public string Code { get; set; }
        public bool IsPaused { get; set; }

        /// <summary>True for a license token (Version 2).</summary>
        public bool IsLicense => Version == TokenCodec.VersionMulti;

        /// <summary>Remaining uses for a license, read from the context block; 0 if not a license.</summary>
        public int LicenseUses => IsLicense ? TokenCodec.UsesFromBlock(Context) : 0;

        /// <summary>The 6-char boot serial of a license, or null if not a license.</summary>
        public string LicenseSerial => (IsLicense && Context != null && Context.Length == 8)
            ? Context.Substring(2)
            : null;

        /// <summary>Count of '?' wildcard characters in the token context.</summary>
        public int WildcardCount => Context?.Count(c => c == '?') ?? 0;

        /// <summary>Copy with the paused flag replaced.</summary>
        public TokenSlot WithPaused(bool paused)
        {
            // Returns a new object, and the original is left unchanged.
            return new TokenSlot { FunctionId = FunctionId, Version = Version, Context = Context, Code = Code, IsPaused = paused };
        }

        /// <summary>True if the other slot targets the same function/version/context.</summary>
        public bool SameTarget(TokenSlot other)
        {
            // Code and IsPaused are not compared, so slots that differ only in those count as the
            // same target. Context comparison is case-sensitive, and two null contexts match.
            return other != null
                && other.FunctionId == FunctionId
                && other.Version == Version
                && string.Equals(other.Context, Context, StringComparison.Ordinal);
        }
    }
}
