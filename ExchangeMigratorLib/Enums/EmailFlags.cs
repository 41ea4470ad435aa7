/*
 * Bit flags for IMAP message states and labels, one bit each from bit 0 to bit 18. Values combine
 * with bitwise OR; for example Seen | Flagged is 2 | 8 = 10, and Flags makes ToString list both
 * names.
 */
using System;

namespace Zaltavex.ExchangeMigratorLib.Enums
{
    [Flags]
    public enum EmailFlags
    {
	    cIMAPRecent = (1 << 0), 
	    cIMAPSeen = (1 << 1),
	    cIMAPAnswered = (1 << 2),
	    cIMAPFlagged = (1 << 3),
	    cIMAPDraft = (1 << 4),
	    cIMAPDeleted = (1 << 5),
	    cIMAPMDNSent = (1 << 6),
	    cIMAPForwarded = (1 << 7),
	    cIMAPReserved_ = (1 << 8),
	    cIMAPNonJunk = (1 << 9),
	    cIMAPJunk = (1 << 10),
	    cIMAPMDNRequired = (1 << 11),
	    cIMAPRedirected = (1 << 12),
	    cIMAPLabel1 = (1 << 13),
	    cIMAPLabel2 = (1 << 14),
	    cIMAPLabel3 = (1 << 15),
	    cIMAPLabel4 = (1 << 16),
	    cIMAPLabel5 = (1 << 17),
	    cIMAPLabel6 = (1 << 18),
    }
}
