// The bits are those of the message file name flags (EmailFlags.cIMAPRecent/cIMAPSeen/cIMAPDraft).
using System;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    /// <summary>Flags of a message written into its file name on the target.</summary>
    [Flags]
    public enum MessageFlags
    {
        Recent = 1 << 0,
        Read = 1 << 1,
        /// <summary>
        /// Draft is bit 4 (0x10), not bit 2, so that it matches the file name bits.
        /// </summary>
        Draft = 1 << 4,
    }
}
