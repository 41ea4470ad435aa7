using System.Collections.Generic;

namespace Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex
{
    /// <summary>
    /// A user's mail rules as read from the source (ExService) and written to the target (ZaltaVexClient).
    /// </summary>
    public class ZaltaVexContentFilter
    {
        /// <summary>Which part of a message a condition tests.</summary>
        public enum HeaderType
        {
            /// <summary>
            /// The values are fixed because Condition stores them as plain int.
            /// </summary>
            From = 0,
            Recipient = 1,
            Subject = 2,
            Body = 3,
            Attachment = 4,
            AnyHeader = 5,
            Priority = 6
        }

        /// <summary>How a condition compares. The source's condition (And) and exception (AndNot) kinds are the
        /// positive and negated equality; NotEmpty is a match of the pattern ".*".</summary>
        public enum ContainType
        {
            /// <summary>
            /// Each negated kind is its positive kind plus one, so even values are positive and odd
            /// ones negated.
            /// </summary>
            Is = 0,
            IsNot = 1,
            StartsWith = 2,
            NotStartsWith = 3,
            EndsWith = 4,
            NotEndsWith = 5,
            InCombinedAddressBooks = 6,
            NotInCombinedAddressBooks = 7,
            MatchesPattern = 8,
            NotMatchesPattern = 9,
            NameInAddressBook = 10,
            NotNameInAddressBook = 11,
            /// <summary>
            /// The aliases share values with the names above, so a switch cannot list both.
            /// </summary>
            And = Is,
            AndNot = IsNot,
            NotEmpty = MatchesPattern
        }

        public class Condition
        {
            /// <summary>A <see cref="HeaderType"/> value.</summary>
            public int HeaderType { get; set; }

            /// <summary>A <see cref="ContainType"/> value.</summary>
            public int ContainType { get; set; }

            public string Contain { get; set; }

            /// <summary>1 when joined to the previous condition with AND, 0 for OR.</summary>
            public int And { get; set; }
        }

        /// <summary>
        /// All fields are plain values with no checks; the condition list starts empty, not null.
        /// </summary>
        public class Filter
        {
            public int Active { get; set; }
            public string Title { get; set; }
            public int Delete { get; set; }
            public int Priority { get; set; }
            public int Flags { get; set; }
            public int Stop { get; set; }
            public string Forward { get; set; }
            public string MoveToFolder { get; set; }
            public string CopyToFolder { get; set; }
            public List<Condition> ConditionList { get; set; } = new List<Condition>();
        }

        /// <summary>
        /// Starts empty and is never null unless null is assigned.
        /// </summary>
        public List<Filter> FilterList { get; set; } = new List<Filter>();
    }

    /// <summary>
    /// The source's names of what a rule condition tests; each is the matching <see cref="ZaltaVexContentFilter.HeaderType"/>.
    /// </summary>
    public enum ZaltaVexRuleConditionType
    {
        /// <summary>
        /// Each value equals its HeaderType, so casting one to the other keeps the meaning:
        /// AttachmentCount becomes Attachment, both 4.
        /// </summary>
        Sender = ZaltaVexContentFilter.HeaderType.From,
        Recipient = ZaltaVexContentFilter.HeaderType.Recipient,
        Subject = ZaltaVexContentFilter.HeaderType.Subject,
        Body = ZaltaVexContentFilter.HeaderType.Body,
        AttachmentCount = ZaltaVexContentFilter.HeaderType.Attachment,
        Header = ZaltaVexContentFilter.HeaderType.AnyHeader,
        Priority = ZaltaVexContentFilter.HeaderType.Priority
    }
}
