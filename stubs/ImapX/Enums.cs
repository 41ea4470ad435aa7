// Stand-in for the ImapX fork's enums (ImapX.Enums): own code written from the callers in this repository; not the vendor's code.
using System;

namespace ImapX.Enums
{
    /// <summary>What a fetch asks the server for. None is 0 so that None|Flags|... means exactly those items.</summary>
    [Flags]
    public enum MessageFetchMode
    {
        None = 0,
        Flags = 1,
        InternalDate = 2,
        Size = 4,
        Headers = 8,
        GMailMessageId = 128,
        GMailThreadId = 256,
        GMailLabels = 512,
        References = 1024,
        ImplicitFlags = 2048,
        /// <summary>Flags, date, size, headers, structure and body (bits 16 and 32).</summary>
        Basic = 63,
        /// <summary>Basic and attachments (bit 64).</summary>
        Full = 127,
    }

    public enum FolderTreeBrowseMode
    {
        Lazy,
        Full,
        List
    }

    public enum ContentTransferEncoding
    {
        Unknown,
        SevenBit,
        EightBit,
        Binary,
        QuotedPrintable,
        Base64
    }
}

namespace ImapX.Flags
{
    // Imported by the callers (Items/Objects/IpmRssArticle.cs); nothing in it is used.
    internal static class FlagsNamespace
    {
    }
}
