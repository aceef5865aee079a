using System;

namespace SelteTra
{
    /// <summary>Model for one dev-token entry: target function, version, context and code.</summary>
    public class TokenEntry
    {
        /// <summary>The function ID this token targets.</summary>
        public uint FunctionId { get; set; }

        /// <summary>Token version; 2 marks a license token.</summary>
        public byte Version { get; set; }

        /// <summary>The token context block. For license tokens it carries the use count
        /// followed by the boot serial.</summary>
        public string Context { get; set; }

        /// <summary>The token code as a hex string.</summary>
        public string Code { get; set; }

        /// <summary>True for a license token (Version 2).</summary>
        public bool IsLicense => Version == TokenCodec.VersionMulti;

        /// <summary>Remaining uses for a license, read from the context block; 0 if not a license.</summary>
        public int LicenseUses => IsLicense ? TokenCodec.UsesFromBlock(Context) : 0;
    }
}
